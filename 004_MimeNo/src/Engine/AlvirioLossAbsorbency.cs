/*
 * Builds, for one run, the loss-absorbing parts of linked liabilities and turns stresses into
 * changes of technical provisions. Prepare gathers three sets: participating blocks projected
 * under the base, up and down curves with their backing holdings, unit-linked blocks that carry a
 * guaranteed benefit, and unit-valued ids from the profile. It then runs the life shocks once over
 * the participating blocks. AssetStress, InterestStress and NetCurrencyExposures read these stored
 * sets and projections, and every block amount is multiplied by the block's Fx. All state is
 * filled in Prepare and only read afterwards.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

internal sealed partial class AlvirioLossAbsorbency
{
    /// <summary>
    /// Returned when Solvency II is off. Its lists are empty, so both stress methods return (0, 0)
    /// and NetCurrencyExposures returns a copy of gross.
    /// </summary>
    internal static readonly AlvirioLossAbsorbency None = new AlvirioLossAbsorbency(null!, AlvirioLinkedLiabilityProfile.None);

    private readonly RunModel _run;
    private readonly AlvirioLinkedLiabilityProfile _profile;
    /// <summary>
    /// Participating blocks, with their projections stored so later stresses need no base
    /// re-projection.
    /// </summary>
    private readonly List<Participating> _participating = new();
    private readonly List<Guarantee> _guarantees = new();
    /// <summary>
    /// Ids valued on units, each kept only when the profile's effective linked amount is above
    /// 1e-12.
    /// </summary>
    private readonly List<(string Id, double Effective)> _units = new();

    /// <summary>
    /// One entry per participating block whose life projections all succeeded, in the same order as
    /// LifeNet.
    /// </summary>
    public List<OtherScrModuleEngine.ModelledLifeLosses> LifeGross { get; } = new();

    public List<OtherScrModuleEngine.ModelledLifeLosses> LifeNet { get; } = new();

    private AlvirioLossAbsorbency(RunModel run, AlvirioLinkedLiabilityProfile profile)
    {
        _run = run;
        _profile = profile;
    }

    /// <summary>
    /// Summed in base currency: for example, 100 at Fx 1.2 plus 50 at Fx 1 gives 170.
    /// </summary>
    public double FutureDiscretionaryBenefits => _participating.Sum(b => b.Base.FutureDiscretionaryBenefits * b.Fx);

    public bool HasParticipating => _participating.Count > 0;

    /// <summary>
    /// Each participating block is valued here on its own terms and carried to base, together with its backing holdings.
    /// Unit-linked blocks with a guaranteed benefit keep their guarantee values; the units of unit-linked business stay
    /// on the profile's closed-form test.
    /// </summary>
    public static AlvirioLossAbsorbency Prepare(RunModel run, CalculationPackage package, AlvirioLinkedLiabilityProfile profile)
    {
        // The profile is not checked here; a null profile fails later when its liabilities are
        // read.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run))
            return None;

        var b = new AlvirioLossAbsorbency(run, profile);
        // Ids match case-insensitively, and the first input wins when an id is repeated.
        var byId = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var result in package.Liabilities)
        {
            // Results without a matching input, or whose input does not use component terms, are
            // skipped.
            if (!byId.TryGetValue(result.Id, out var input) || !LiabilityCashflowBasis.UsesComponentTerms(input))
                continue;
            var kind = LiabilityProductModel.KindOf(input.InsuranceTerms);
            // A rate that is NaN, infinite, zero or negative falls back to 1, so the amounts are
            // taken as they stand.
            var fx = double.IsFinite(result.FxRateToBase) && result.FxRateToBase > 0d ? result.FxRateToBase : 1d;

            // Each block's projections run before its Add, so a block that throws one of these
            // three exception types is dropped whole rather than stored half-built. Other
            // exceptions propagate.
            try
            {
                if (kind == LiabilityProductModel.Kind.Participating)
                {
                    // Assets marked only for look-through are excluded. An empty set becomes null,
                    // which ScaleOf and NetCurrencyExposures read as the whole portfolio.
                    var hold = run.Assets
                        .Where(a => !a.LookThroughOnly && a.LinkedLiabilityId.Equals(input.Id, StringComparison.OrdinalIgnoreCase))
                        .Select(a => a.Id)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    b._participating.Add(new Participating
                    {
                        Input = input,
                        Result = result,
                        Fx = fx,
                        Base = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Base).Linked,
                        Up = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Up).Linked,
                        Down = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Down).Linked,
                        Holdings = hold.Count > 0 ? hold : null,
                    });
                }
                else if (kind == LiabilityProductModel.Kind.UnitLinked && input.InsuranceTerms.GuaranteedBenefitPerPolicy > 0d)
                {
                    // A guarantee is kept only when the profile has the same id with an effective
                    // amount above 1e-12, because UnitsScale divides by that amount.
                    var unit = profile.Liabilities.FirstOrDefault(x => x.Id.Equals(input.Id, StringComparison.OrdinalIgnoreCase));
                    if (unit is not null && unit.EffectiveLinkedAmount > 1e-12)
                        b._guarantees.Add(new Guarantee
                        {
                            Input = input,
                            Fx = fx,
                            Effective = unit.EffectiveLinkedAmount,
                            Base = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Base).Linked.GuaranteeValue,
                            Up = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Up).Linked.GuaranteeValue,
                            Down = LiabilityProductModel.ProjectLinked(run, input, CurveScenario.Down).Linked.GuaranteeValue,
                        });
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
            {
            }
        }

        // A second pass over the profile, independent of the package results, picks the ids whose
        // input is valued on units.
        foreach (var unit in profile.Liabilities)
        {
            if (!byId.TryGetValue(unit.Id, out var input) || !LiabilityProductModel.ValuedOnUnits(input))
                continue;
            if (unit.EffectiveLinkedAmount > 1e-12)
                b._units.Add((unit.Id, unit.EffectiveLinkedAmount));
        }

        // Runs last because it reads the filled participating list.
        b.Life();
        return b;
    }

    /// <summary>
    /// The scale of a block's asset share under a stress, driven by the holdings. Scaling the asset share
    /// by the fall in the backing value carries that stress to the participating technical provision on the block's own
    /// terms, the scale floored at zero.
    /// </summary>
    private static double ScaleOf(Participating b, IEnumerable<AssetResult> assets, Func<AssetResult, double> loss)
    {
        // Worked example: holdings with base values 120 and 80 losing 30 and 20 give backing 200,
        // fall 50 and a scale of 0.75. A fall of 250 floors the scale at 0, and a backing at or
        // below 1e-12 gives 1, which leaves the block unchanged.
        double backing = 0d, fall = 0d;
        // With Holdings null, every asset counts.
        foreach (var a in assets.Where(a => b.Holdings is null || b.Holdings.Contains(a.Id)))
        {
            var basis = double.IsFinite(a.BaseValue) ? a.BaseValue : 0d;
            var unitLoss = loss(a);
            backing += basis;
            fall += double.IsFinite(unitLoss) ? unitLoss : 0d;
        }
        return backing > 1e-12 ? Math.Max(0d, 1d - fall / backing) : 1d;
    }

    /// <summary>A unit-linked grant's cover re-read at the shocked backing, floored at zero, relative to its terms.</summary>
    private double UnitsScale(string id, double effective, IEnumerable<AssetResult> assets, Func<AssetResult, double> loss, bool equity)
    {
        // The profile supplies the lost cover, from its equity offset or its other offset. For
        // example, an effective amount of 100 and 30 lost give 0.7.
        var lost = equity ? _profile.EquityOffsetOf(id, assets, loss) : _profile.OtherOffsetOf(id, assets, loss);
        return effective > 1e-12 ? Math.Max(0d, 1d - lost / effective) : 1d;
    }

    /// <summary>
    /// The guarantee value in a scenario: the stored value when the backing is unscaled, otherwise re-projected
    /// at the scaled backing.
    /// </summary>
    private double GuaranteeAt(Guarantee g, CurveScenario scenario, double scale) =>
        Math.Abs(scale - 1d) < 1e-12
            ? scenario switch
            {
                CurveScenario.Up => g.Up,
                CurveScenario.Down => g.Down,
                _ => g.Base,
            }
            : LiabilityProductModel.ProjectLinked(_run, g.Input, scenario, scale).Linked.GuaranteeValue;

    /// <summary>
    /// The change in guarantee cost and the implied change in technical provisions, including the terminal bonus
    /// of participating blocks, under an asset stress.
    /// </summary>
    public (double NetLinkedTechnicalProvisionLoss, double NetDeferredTaxGuaranteeCashflowLoss) AssetStress(IReadOnlyList<AssetResult> assets, Func<AssetResult, double> loss, bool equity)
    {
        double change = 0d, implied = 0d;
        // Only blocks with an asset share react. Their terminal bonus is re-read at the backing's
        // scale, and the fall from the base terminal bonus is added to the implied change only.
        foreach (var b in _participating.Where(b => b.HasAssetShare))
            implied += b.Fx * (b.Base.TerminalBonusAt(ScaleOf(b, assets, loss)) - b.Base.TerminalBonus);
        foreach (var g in _guarantees)
        {
            var scale = UnitsScale(g.Input.Id, g.Effective, assets, loss, equity);
            // A scale of 1 returns the stored base value, so an unhit guarantee adds exactly zero;
            // any other scale re-projects. Guarantees feed both totals.
            var delta = g.Fx * (GuaranteeAt(g, CurveScenario.Base, scale) - g.Base);
            change += delta;
            implied += delta;
        }
        return (change, implied);
    }

    /// <summary>
    /// The change in technical provisions and the implied change under an interest rate stress: the future
    /// discretionary benefits of each participating block, the unit-linked offsets and the guarantee cost.
    /// </summary>
    public (double NetLinkedTechnicalProvisionLoss, double NetDeferredTaxGuaranteeCashflowLoss) InterestStress(CurveScenario direction, IReadOnlyList<AssetResult> assets)
    {
        // Change holds the technical provision movement and implied holds the amount used for
        // deferred tax; the loops below feed them differently.
        double change = 0d, implied = 0d;
        foreach (var b in _participating)
        {
            var t = direction == CurveScenario.Up ? b.Up : b.Down;
            // The fixed base future discretionary benefits less what the stressed curve leaves as
            // terminal bonus plus participation. For example, 100 − 60 − 30 = 10, times Fx.
            change += b.Fx * (b.Base.FutureDiscretionaryBenefits - t.TerminalBonus - t.FutureParticipation);
            // The stressed-curve terminal bonus at the backing scale under the same rate shock,
            // less the unscaled stressed terminal bonus.
            if (b.HasAssetShare)
                implied += b.Fx * (t.TerminalBonusAt(ScaleOf(b, assets, a => a.BaseValue - (direction == CurveScenario.Up ? a.InterestUpValue : a.InterestDownValue))) - t.TerminalBonus);
        }
        foreach (var (id, _) in _units)
        {
            // The profile's offset lost under the rate shock lowers both totals, subtracted as
            // returned with no Fx factor.
            var lost = _profile.OtherOffsetOf(id, assets, a => a.BaseValue - (direction == CurveScenario.Up ? a.InterestUpValue : a.InterestDownValue));
            change -= lost;
            implied -= lost;
        }
        foreach (var g in _guarantees)
        {
            var scale = UnitsScale(g.Input.Id, g.Effective, assets, a => a.BaseValue - (direction == CurveScenario.Up ? a.InterestUpValue : a.InterestDownValue), equity: false);
            // Both sides use the stressed curve, so only the backing's scale moves the guarantee;
            // the curve's own effect sits in neither total.
            var delta = g.Fx * (GuaranteeAt(g, direction, scale) - GuaranteeAt(g, direction, 1d));
            change += delta;
            implied += delta;
        }
        return (change, implied);
    }

    /// <summary>The currency book after each block's bonus relief has been moved to its own currency.</summary>
    public Dictionary<string, double> NetCurrencyExposures(IReadOnlyDictionary<string, double> gross, IReadOnlyList<AssetResult> assets, double fxStress)
    {
        // A case-insensitive copy, so the caller's book is not changed.
        var net = new Dictionary<string, double>(gross, StringComparer.OrdinalIgnoreCase);
        // A stress at or below 1e-12 returns the copy unchanged and keeps the division by fxStress
        // below well defined.
        if (fxStress <= 1e-12) return net;
        foreach (var b in _participating.Where(b => b.HasAssetShare))
        {
            // Assets with look-through exposures contribute each exposure's currency; all other
            // assets contribute their own currency and base value.
            var detail = assets.Where(a => b.Holdings is null || b.Holdings.Contains(a.Id))
                .SelectMany(a => a.LookThroughExposures.Count > 0
                    ? a.LookThroughExposures.Select(e => (e.Currency, e.BaseValue))
                    : new[] { (a.Currency, a.BaseValue) })
                .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseValue), StringComparer.OrdinalIgnoreCase);
            var total = detail.Values.Sum();
            // A block with no positive total backing is skipped, since each currency's share
            // divides by the total.
            if (total <= 1e-12) continue;
            foreach (var (currency, value) in detail)
            {
                // The reporting currency carries no FX shock, and a value that is zero, negative
                // or NaN moves nothing.
                if (currency.Equals(_run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) || !(value > 0d))
                    continue;
                // Worked example: stress 0.25, currency value 40, total 100 gives a scale of 0.9.
                // If the terminal bonus then falls by 5 at Fx 1, moved is 5 / 0.25 = 20, the
                // exposure equal to that relief.
                var moved = -(b.Fx * (b.Base.TerminalBonusAt(1d - fxStress * value / total) - b.Base.TerminalBonus)) / fxStress;
                // Only positive relief is moved, from the asset currency to the block's result
                // currency.
                if (moved <= 1e-12) continue;
                net[currency] = net.GetValueOrDefault(currency) - moved;
                net[b.Result.Currency] = net.GetValueOrDefault(b.Result.Currency) + moved;
            }
        }
        return net;
    }

    /// <summary>
    /// The life underwriting shocks applied to each participating block, in the order of the modelled losses.
    /// </summary>
    internal static IReadOnlyList<(string Id, LiabilityProductModel.Shock Shock)> LifeShocks { get; } = new[]
    {
        ("Mortality", new LiabilityProductModel.Shock { Mortality = 1.15d }),
        ("Longevity", new LiabilityProductModel.Shock { Mortality = 0.8d }),
        ("Expense", new LiabilityProductModel.Shock { Expense = 1.1d, ExpenseInflationAddition = 0.01d }),
        ("Lapse up", new LiabilityProductModel.Shock { Lapse = x => Math.Min(1d, 1.5d * x) }),
        ("Lapse down", new LiabilityProductModel.Shock { Lapse = x => Math.Max(0.5d * x, x - 0.2d) }),
        ("Mass lapse", new LiabilityProductModel.Shock { MassLapse = 0.4d }),
        ("Catastrophe", new LiabilityProductModel.Shock { FirstYearMortalityAddition = 0.0015d }),
    };

    /// <summary>
    /// Projects each participating block under every life shock and records the losses with the future
    /// discretionary benefits fixed (gross) and varying (net). Art 137(1)–(2).
    /// </summary>
    private void Life()
    {
        foreach (var block in _participating)
        {
            try
            {
                // The base projection is rerun and priced here so the shocked present values
                // compare with a base priced the same way.
                var projB = LiabilityProductModel.ProjectLinked(_run, block.Input, CurveScenario.Base);
                var pvB = LiabilityProductModel.PresentValue(_run, block.Input, projB, CurveScenario.Base);
                var fdb = block.Base.FutureDiscretionaryBenefits;
                var gross = new double[LifeShocks.Count];
                var net = new double[LifeShocks.Count];
                for (var k = 0; k < LifeShocks.Count; k++)
                {
                    var projS = LiabilityProductModel.ProjectLinked(_run, block.Input, CurveScenario.Base, shock: LifeShocks[k].Shock);
                    var pvS = LiabilityProductModel.PresentValue(_run, block.Input, projS, CurveScenario.Base);
                    var d = projS.Linked;
                    // Net lets the bonus respond: the loss is the rise in present value, floored
                    // at 0 and converted by Fx.
                    net[k] = Math.Max(0d, pvS - pvB) * block.Fx;
                    // Gross holds the bonus at base: the shocked terminal bonus and participation
                    // are removed and the base future discretionary benefits are added back. For
                    // example, pvB 1000, pvS 1050, terminal bonus 70, participation 20, fdb 100
                    // give gross 60 against net 50.
                    gross[k] = Math.Max(0d, pvS - d.TerminalBonus - d.FutureParticipation + fdb - pvB) * block.Fx;
                }
                // Both lists are added only after all seven shocks succeed, which keeps LifeGross
                // and LifeNet aligned.
                LifeGross.Add(Losses(block, gross, "with the future discretionary benefits fixed"));
                LifeNet.Add(Losses(block, net, "with the future discretionary benefits varying"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
            {
            }
        }
    }

    /// <summary>
    /// Passes the seven losses positionally in LifeShocks order and falls back to the id when the
    /// name is empty.
    /// </summary>
    private static OtherScrModuleEngine.ModelledLifeLosses Losses(Participating block, double[] x, string basis) =>
        new(block.Input.Name.Length > 0 ? block.Input.Name : block.Input.Id,
            block.Result.BaseBel,
            x[0], x[1], x[2], x[3], x[4], x[5], x[6],
            $"{block.Input.Id}: participating block valued on its policy terms; stresses of Art 137–143 on its projection, {basis}.");

    private sealed partial class Participating
    {
        public required LiabilityInput Input { get; init; }
        public required LiabilityResult Result { get; init; }
        public required double Fx { get; init; }
        /// <summary>
        /// Linked details of the unshocked projection under each curve; the readers multiply them
        /// by Fx.
        /// </summary>
        public required LiabilityProductModel.LinkedDetail Base { get; init; }
        public required LiabilityProductModel.LinkedDetail Up { get; init; }
        public required LiabilityProductModel.LinkedDetail Down { get; init; }
        /// <summary>Null for the whole portfolio.</summary>
        public HashSet<string>? Holdings { get; init; }
        /// <summary>Whether the block's bonuses follow an asset share, so that its backing carries
        /// asset stresses to its terminal bonus.</summary>
        public bool HasAssetShare => Base.AssetSharePerPolicy is not null;
    }

    /// <summary>
    /// GuaranteedBenefits is the best estimate less the converted future discretionary benefits.
    /// AssetShare scales the per-policy share by the policy count and Fx, and stays null without an
    /// asset share.
    /// </summary>
    public List<AlvirioLossAbsorbencyBlock> Blocks() =>
        _participating.Select(b => new AlvirioLossAbsorbencyBlock
        {
            Id = b.Input.Id,
            Name = b.Input.Name,
            Currency = b.Result.Currency,
            BestEstimate = b.Result.BaseBel,
            FutureDiscretionaryBenefits = b.Base.FutureDiscretionaryBenefits * b.Fx,
            GuaranteedBenefits = b.Result.BaseBel - b.Base.FutureDiscretionaryBenefits * b.Fx,
            AssetShare = b.Base.AssetSharePerPolicy * b.Input.InsuranceTerms.PolicyCount * b.Fx,
            FutureParticipation = b.Base.FutureParticipation * b.Fx,
            TerminalBonus = b.Base.TerminalBonus * b.Fx,
            Backing = !b.HasAssetShare ? "No asset share"
                : b.Holdings is null ? "Whole portfolio, pro rata"
                : $"Marked holdings ({b.Holdings.Count})",
        }).ToList();

    /// <summary>
    /// A unit-linked guarantee: the values stored per curve are at an unscaled backing, and
    /// Effective is the denominator that UnitsScale uses.
    /// </summary>
    private sealed class Guarantee
    {
        public required LiabilityInput Input { get; init; }
        public required double Fx { get; init; }
        public required double Effective { get; init; }
        public required double Base { get; init; }
        public required double Up { get; init; }
        public required double Down { get; init; }
    }
}
