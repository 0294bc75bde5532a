using MimeNo;

namespace MimeNo.Engine;

// Participating savings ("Participating savings"), unit-linked ("Unit-linked
// business") and indexed annuity blocks. The linked blocks are valued from
// deterministic expected cash flows, one line per projection year, discounted on
// the regime's RFR curve; participation and the guarantee are costed in closed form.
//
//   · Participating: an account earning max(guarantee, participation ×
//     fund return), with asset-share terminal bonuses in good years.
//   · Unit-linked: units, growing each year at the fund's return less its
//     charges; the insurer returns them on exit. A death guarantee, when one
//     exists, is a put on the units.
internal static class LiabilityProductModel
{
    // Mortality is certain in the year a life reaches this age.
    internal const double MaximumAge = 120;

    // The indexation volatility used when the terms give none.
    internal const double DefaultInflationVolatility = 0.01;

    // The volatilities assumed for the fund when its risk is not given, in terms
    // of its equity share: a bond fund 6%, an equity fund 18%, linear between.
    internal const double BondFundVolatility = 0.06, EquityFundVolatility = 0.18;

    // A life that starts the year at 119 or older dies in it.
    internal static bool AtMaximumAge(double ageAtStart) => ageAtStart >= 118.999999999;

    internal enum Kind { None, IndexedAnnuity, Participating, UnitLinked }

    // Which model a block is, from its product archetype and the fields it carries.
    internal static Kind KindOf(MimeNo.Models.InsuranceLiabilityTermsInput? t)
    {
        if (t is null) return Kind.None;
        // A missing archetype reads as empty and matches no kind.
        var archetype = (t.ProductArchetype ?? string.Empty).Trim();
        // A participating block needs an account to be valued here.
        if (Eq(archetype, "Participating savings") && t.AccountValuePerPolicy > 0) return Kind.Participating;
        // A unit-linked block needs a fund: its own units or the holdings that back it.
        if (Eq(archetype, "Unit-linked business") && (t.UnitLinkedFundValuePerPolicy > 0 || t.FundFromHoldings))
            return Kind.UnitLinked;
        if (Eq(archetype, "Immediate annuity") || Eq(archetype, "Deferred annuity"))
        {
            // An annuity with an indexation index is an indexed pension.
            if (!string.IsNullOrWhiteSpace(t.IndexationIndex)) return Kind.IndexedAnnuity;
        }
        return Kind.None;
    }

    internal static bool IsLinked(MimeNo.Models.InsuranceLiabilityTermsInput? t) => KindOf(t) is Kind.Participating or Kind.UnitLinked;

    // A unit-linked block on its own component terms.
    internal static bool ValuedOnUnits(MimeNo.Models.LiabilityInput l) =>
        KindOf(l.InsuranceTerms) == Kind.UnitLinked && LiabilityCashflowBasis.UsesComponentTerms(l);

    // A participating block on its own component terms whose fund comes from the
    // holdings that back it or from a valid asset share.
    internal static bool HasAssetShare(MimeNo.Models.LiabilityInput l) =>
        KindOf(l.InsuranceTerms) == Kind.Participating && LiabilityCashflowBasis.UsesComponentTerms(l)
            && (l.InsuranceTerms.FundFromHoldings || (l.InsuranceTerms.AssetSharePerPolicy is { } as0 && double.IsFinite(as0) && as0 >= 0));

    // Volatility of a fund return: an explicit non-negative figure wins; otherwise
    // the equity-share line above.
    internal static double FundVolatility(MimeNo.Models.InsuranceLiabilityTermsInput t) =>
        FundVolatility(t, t.FundEquityShare);

    internal static double FundVolatility(MimeNo.Models.InsuranceLiabilityTermsInput t, double equityShare)
    {
        if (t.FundVolatility is { } v && double.IsFinite(v) && v >= 0) return v;
        var share = Math.Clamp(double.IsFinite(equityShare) ? equityShare : 0, 0, 1);
        // The volatility is linear in the equity share. A share of 0.5 gives 6% + 12% × 0.5 = 12%,
        // and a non-finite share counts as a bond fund.
        return BondFundVolatility + (EquityFundVolatility - BondFundVolatility) * share;
    }

    // The assets that back a block, in the block's currency, with their equity
    // share. Taken from the run's cached base funds when it has them.
    internal static Holdings? HoldingsOf(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        // Once the base funds are cached, they are the only source, and a block missing from the
        // cache has no holdings.
        if (run.LinkedFundsAtBase is { } atBase) return atBase.GetValueOrDefault(l.Id);
        // Assets held only for look-through are never counted as backing.
        var backing = run.Assets.Where(a => !a.LookThroughOnly && Eq(a.LinkedLiabilityId, l.Id)).ToList();
        if (backing.Count == 0) return null;
        double value = 0, equity = 0;
        foreach (var asset in backing)
        {
            double marketValue = SolvencyCalculationEngine.EffectiveMarketValue(asset);
            if (!double.IsFinite(marketValue)) continue;
            // A backing holding that cannot be converted fails the whole block rather than being
            // quietly dropped.
            if (!FxConverter.TryRate(run, asset.Currency, l.Currency, out var rate) || !(rate > 0) || !double.IsFinite(rate))
                throw new InvalidOperationException($"No exchange rate from {asset.Currency} to {l.Currency} for the holding {asset.Id} that backs the block.");
            value += marketValue * rate;
            equity += marketValue * rate * EquityShareOf(run, asset);
        }
        // The equity share is a value-weighted average, clamped to [0, 1]. A zero total gives no
        // equity.
        return new Holdings(value, value > 1e-12 ? Math.Clamp(equity / value, 0, 1) : 0, backing.Select(a => a.Id).ToList());
    }

    // The backing holdings of every liability at the base valuation.
    internal static Dictionary<string, Holdings> FundsAtBase(MimeNo.Models.RunModel run)
    {
        var funds = new Dictionary<string, Holdings>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in run.Liabilities)
        {
            // A liability id seen twice is valued once, and the first one wins. The comparison
            // ignores case.
            if (funds.ContainsKey(l.Id)) continue;
            try
            {
                if (HoldingsOf(run, l) is { } holdings) funds[l.Id] = holdings;
            }
            catch (InvalidOperationException)
            {
                // A block whose holdings cannot be converted is left out.
            }
        }
        return funds;
    }

    // The equity share of one asset: a fund's looked through, anything else by its kind.
    internal static double EquityShareOf(MimeNo.Models.RunModel run, MimeNo.Models.AssetInput a)
    {
        if (a.IsFund && run.Funds.FirstOrDefault(f => Eq(f.FundId, a.FundId)) is { } fund)
            return FundEquityShare(run, fund, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return EquityLike(MimeNo.Models.InvestmentKinds.Of(a)) ? 1 : 0;
    }

    private static double FundEquityShare(MimeNo.Models.RunModel run, MimeNo.Models.FundInput fund, HashSet<string> open)
    {
        var kind = MimeNo.Models.InvestmentKinds.OfFundType(fund.FundType);
        // A fund whose type maps to a kind takes that kind outright, without looking through.
        if (kind.Length > 0) return EquityLike(kind) ? 1 : 0;
        // Nesting deeper than four funds, or a fund that holds itself, counts as no equity.
        if (open.Count >= 4 || !open.Add(fund.FundId)) return 0;
        try
        {
            var parts = new List<(double Equity, double Weight)>();
            if (fund.LookThroughMode == "Full Holdings")
            {
                foreach (var holding in run.FundHoldings.Where(h => Eq(h.FundId, fund.FundId) && h.Weight > 0))
                {
                    if (Eq(holding.ReferenceType, "Fund"))
                    {
                        var inner = run.Funds.FirstOrDefault(f => Eq(f.FundId, holding.ReferenceId));
                        parts.Add((inner is null ? 0 : FundEquityShare(run, inner, open), holding.Weight));
                    }
                    else
                    {
                        var asset = run.Assets.FirstOrDefault(x => Eq(x.Id, holding.ReferenceId));
                        parts.Add((asset is not null && EquityLike(MimeNo.Models.InvestmentKinds.Of(asset)) ? 1 : 0, holding.Weight));
                    }
                }
            }
            else
            {
                parts.AddRange(run.FundAllocations.Where(x => Eq(x.FundId, fund.FundId) && x.Weight > 0)
                    .Select(x => (EquityLike(MimeNo.Models.InvestmentKinds.OfAllocation(x.AssetClass, fund.FundType)) ? 1.0 : 0.0, x.Weight)));
            }
            double weight = parts.Sum(x => x.Weight);
            // Weights are normalised, so they need not sum to 1.
            return weight > 1e-12 ? parts.Sum(x => x.Equity * x.Weight) / weight : 0;
        }
        finally
        {
            open.Remove(fund.FundId);
        }
    }

    private static bool EquityLike(string kind) =>
        kind is "Equity" or "Infrastructure equity" or "Private equity" or "Hedge fund" or "Commodity" or "Other alternative";

    // The block's fund. When FundFromHoldings is set it is derived from the
    // holdings that back it — their value per policy, as the asset share of a
    // participating block and as the units of a unit-linked one — with their
    // equity share. Otherwise the liability's own per-policy units, asset share
    // and equity share.
    internal static Fund FundOf(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        var t = l.InsuranceTerms;
        var holdings = HoldingsOf(run, l);
        // PolicyCount is the divisor for the fund value per policy.
        var perPolicy = double.IsFinite(t.PolicyCount) && t.PolicyCount > 0 ? t.PolicyCount : double.NaN;
        if (t.FundFromHoldings)
        {
            if (holdings is null)
                throw new InvalidOperationException("FundFromHoldings is TRUE but no holding on the Assets tab names the block in LinkedLiabilityId.");
            if (!(holdings.Value > 0)) throw new InvalidOperationException("The holdings that back the block have no positive value.");
            if (!double.IsFinite(perPolicy)) throw new InvalidOperationException("A positive PolicyCount is required.");
            var derived = holdings.Value / perPolicy;
            // A participating block takes the derived value as its asset share with no units,
            // while a unit-linked block takes it as units with no asset share.
            return KindOf(t) == Kind.Participating
                ? new Fund(0, derived, holdings.EquityShare, holdings)
                : new Fund(derived, default, holdings.EquityShare, holdings);
        }
        var share = t.AssetSharePerPolicy is { } assetShare && double.IsFinite(assetShare) && assetShare >= 0
            ? assetShare : (double?)null;
        return new Fund(t.UnitLinkedFundValuePerPolicy, share,
            Math.Clamp(double.IsFinite(t.FundEquityShare) ? t.FundEquityShare : 0, 0, 1), holdings);
    }

    // A block whose fund cannot be derived falls back on its own FundEquityShare.
    internal static double EquityShare(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        try { return FundOf(run, l).EquityShare; }
        catch (InvalidOperationException) { return Math.Clamp(double.IsFinite(l.InsuranceTerms.FundEquityShare) ? l.InsuranceTerms.FundEquityShare : 0, 0, 1); }
    }

    internal static double ParticipationRate(MimeNo.Models.InsuranceLiabilityTermsInput t) =>
        t.ParticipationRate is { } p && double.IsFinite(p) ? Math.Max(0, p) : 1;

    internal static double InflationVolatility(MimeNo.Models.InsuranceLiabilityTermsInput t) =>
        t.InflationVolatility is { } v && double.IsFinite(v) ? Math.Max(0, v) : DefaultInflationVolatility;

    // E[rate] for a normal rate with the given mean and sd, limited below and
    // above. E[max(f, r)] = mean + E[(f − r)⁺], and for r normal
    // E[(f − r)⁺] = (f − mean)·Φ((f − mean)/σ) + σ·φ((f − mean)/σ) exactly, so a
    // floor is priced in closed form and a cap the same way.
    internal static double ExpectedLimited(double mean, double? floor, double? cap, double sd)
    {
        // When the standard deviation is zero the rate is certain, so the floor and cap simply
        // clip the mean. This branch also keeps the z-scores from dividing by zero.
        if (!(sd > 1e-12))
        {
            var r = mean;
            if (floor is { } lo) r = Math.Max(r, lo);
            if (cap is { } hi) r = Math.Min(r, hi);
            return r;
        }
        double expected = mean;
        // E[max(f, r)] = mean + E[(f − r)⁺] for a normal r. The floor term is that normal put,
        // priced exactly.
        if (floor is { } f) { double z = (f - mean) / sd; expected += (f - mean) * NormalCdf(z) + sd * NormalPdf(z); }
        // A cap works by symmetry: E[min(r, c)] = mean − E[(r − c)⁺], with z measured from the cap
        // down to the mean.
        if (cap is { } c) { double z = (mean - c) / sd; expected -= (mean - c) * NormalCdf(z) + sd * NormalPdf(z); }
        return expected;
    }

    // The participating account's expected credit for one year:
    // E[max(g, p·i_fund)] = g + p·E[(r − g/p)⁺], with the fund's gross return
    // lognormal around the forward risk-free rate with volatility sigma, priced
    // in closed form as forward·Φ(d₁) − (1+g/p)·Φ(d₂).
    internal static double ExpectedCredit(double forward, double guaranteed, double participation, double sigma)
    {
        // When participation is zero the fund return never reaches the account, so the credit is
        // just the guarantee. This also avoids dividing by zero below.
        if (!(participation > 1e-12)) return guaranteed;
        // Dividing the guarantee by participation turns max(g, p·r) into g + p·(r − g/p)⁺, a call
        // on the fund return struck at g/p. With g = 2% and p = 0.9, the strike is about 2.22%.
        double g0 = guaranteed / participation;
        double spread = 1 + forward, gross = 1 + g0;
        // With no volatility, or a strike at or below −100%, the option is worth only its
        // intrinsic value. For example, with a forward of 3%, g = 2%, p = 0.9 and σ = 0, the bonus
        // is 1.03 − 1.0222 = 0.0078 and the credit is 0.02 + 0.9 × 0.0078 ≈ 2.70%.
        double bonus = !(sigma > 1e-12) || gross <= 0
            ? Math.Max(0, spread - gross)
            : spread * NormalCdf((Math.Log(spread / gross) + 0.5 * sigma * sigma) / sigma) // d₁
              - gross * NormalCdf((Math.Log(spread / gross) - 0.5 * sigma * sigma) / sigma); // d₂
        // The bonus is floored at zero so rounding in the CDF can never push the credit under the
        // guarantee.
        return guaranteed + participation * Math.Max(0, bonus);
    }

    private static double NormalPdf(double z) => Math.Exp(-0.5 * z * z) / Math.Sqrt(2 * Math.PI);

    // The standard normal CDF by a rational approximation.
    internal static double NormalCdf(double x)
    {
        double ax = Math.Abs(x);
        // Beyond |x| = 37 the tail is below what a double can hold next to 1, so the result is
        // returned as exactly 0 or 1.
        if (ax > 37) return x > 0 ? 1 : 0;
        double e = Math.Exp(-ax * ax / 2);
        double tail;
        // Below this |x| the tail comes from a ratio of polynomials times the Gaussian factor.
        // Above it, a continued fraction is used for the far tail.
        if (ax < 7.07106781186547)
        {
            double n = 0.0352624965998911 * ax + 0.700383064443688;
            n = n * ax + 6.37396220353165; n = n * ax + 33.912866078383; n = n * ax + 112.079291497871;
            n = n * ax + 221.213596169931; n = n * ax + 220.206867912376;
            double d = 0.0883883476483184 * ax + 1.75566716318264;
            d = d * ax + 16.064177579207; d = d * ax + 86.7807322029461; d = d * ax + 296.564248779674;
            d = d * ax + 637.333633378831; d = d * ax + 793.826512519948; d = d * ax + 440.413735824752;
            tail = e * n / d;
        }
        else
        {
            double t = ax + 0.65;
            t = ax + 4 / t; t = ax + 3 / t; t = ax + 2 / t; t = ax + 1 / t;
            tail = e / t / 2.506628274631;
        }
        // Only the upper tail is computed. The lower side follows from the symmetry Φ(−x) = 1 −
        // Φ(x).
        return x > 0 ? 1 - tail : tail;
    }

    // The forward rate for year t from the run's RFR curve in the block's
    // regime and currency; year 0 and earlier discount at 1.
    internal static Func<int, double> Forwards(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l, MimeNo.Models.CurveScenario scenario)
    {
        var curves = new CurveSet(run.Curves, false);
        // Year 0 and earlier discount at exactly 1, which makes forward(1) the plain one-year spot
        // rate.
        double Disc(int year) => year > 0 ? Math.Pow(1 + curves.Rate(run.Regime, l.Currency, MimeNo.Models.CurveType.RFR, scenario, year), -year) : 1;
        // A missing curve fails here rather than on first use.
        _ = Disc(1);
        var cache = new Dictionary<int, double>();
        // A year's forward rate is the ratio of two consecutive discount factors less one. With
        // spot rates of 2% at year 1 and 3% at year 2, forward(2) = 1.03² / 1.02 − 1 ≈ 4.01%.
        // Values are cached per year because the projection asks for the same years again and
        // again.
        return year => cache.TryGetValue(year, out var v) ? v : cache[year] = Disc(year - 1) / Disc(year) - 1;
    }

    // The scenario name the inflation curves are keyed on.
    internal static string CashflowScenarioOf(MimeNo.Models.CurveScenario scenario) => scenario switch
    {
        MimeNo.Models.CurveScenario.Up => "InterestUp",
        MimeNo.Models.CurveScenario.Down => "InterestDown",
        _ => "Base",
    };

    // The expected increase of an indexed pension at each anniversary, and the
    // running product of those increases.
    internal sealed class Indexation
    {
        private readonly double[] _increase;
        public Indexation(double[] increase, string note) { _increase = increase; Note = note; }
        public string Note { get; }
        /// <summary>
        /// An anniversary past the array repeats the last year's increase, and an empty array gives
        /// no increase. This lets Factor run beyond the projected horizon.
        /// </summary>
        public double Increase(int anniversary) =>
            anniversary >= 1 && anniversary <= _increase.Length ? _increase[anniversary - 1]
                : _increase.Length == 0 ? 0 : _increase[^1];
        // The factor a pension has reached by the given time: one increase for
        // every whole year passed.
        public double Factor(double start)
        {
            // The small tolerance stops a start time that falls a hair short of a whole year from
            // losing that year's increase. With increases of 2% and 3%, Factor(2.5) = 1.02 × 1.03
            // = 1.0506.
            int worked = (int)Math.Floor(start + 1e-10);
            double f = 1;
            for (int y = 1; y <= worked; y++) f *= 1 + Increase(y);
            return f;
        }
    }

    internal static Indexation IndexationOf(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l, MimeNo.Models.CurveScenario scenario, int years)
    {
        var t = l.InsuranceTerms;
        var index = InflationCurveResolver.NormalizeIndex(t.IndexationIndex);
        double vol = InflationVolatility(t);
        double? floor = t.IndexationFloor is { } fl && double.IsFinite(fl) ? fl : null;
        double? cap = t.IndexationCap is { } ca && double.IsFinite(ca) ? ca : null;
        // At least one increase is always held, so Increase never indexes an empty array for a
        // zero-year request.
        var increase = new double[Math.Max(1, years)];
        string source;
        try
        {
            // The index level at each anniversary in the liability's currency;
            // a year's inflation is the ratio of two consecutive levels.
            var name = CashflowScenarioOf(scenario);
            double Level(int year) => year > 0 ? Math.Pow(1 + InflationCurveResolver.Rate(run, l.Currency, index, name, year), year) : 1;
            var resolution = InflationCurveResolver.Resolve(run, l.Currency, index, name);
            for (int t2 = 1; t2 <= increase.Length; t2++)
                increase[t2 - 1] = ExpectedLimited(Level(t2) / Level(t2 - 1) - 1, floor, cap, vol * Math.Sqrt(t2));
            source =
                $"Increases follow {index} on the {resolution.ResolvedCurrency} inflation curve ({resolution.ResolvedScenario})"
                + (resolution.Note.Length > 0 ? "; " + resolution.Note : string.Empty) + ".";
        }
        catch (InvalidOperationException)
        {
            for (int t2 = 1; t2 <= increase.Length; t2++)
                increase[t2 - 1] = ExpectedLimited(l.AnnualEscalation, floor, cap, vol * Math.Sqrt(t2));
            source = $"The run has no {index} inflation curve: the year's inflation is taken as the AnnualEscalation of {l.AnnualEscalation:P2}.";
        }
        return new Indexation(increase, source + $" Each year's inflation{Band(floor, cap)}, with a volatility of {vol:P2} × √year.");
        static string Band(double? floor, double? cap) => (floor, cap) switch
        {
            ({ } lo, { } hi) => $" limited to {lo:P2}–{hi:P2}",
            ({ } lo, _) => $" with a floor of {lo:P2}",
            (_, { } hi) => $" with a cap of {hi:P2}",
            _ => string.Empty,
        };
    }

    // The expected cash flows of a participating or unit-linked block, one line
    // per projection year after a time-0 line. The account (or the units) grown
    // at the forward rates is carried at time 0; each later line pays the year's
    // deaths, surrenders and maturities, expenses and the next premium, less the
    // part of them already carried. fundScale scales the fund (units or asset
    // share); shock stresses the decrements and expenses.
    internal static MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Result ProjectLinked(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l,
        MimeNo.Models.CurveScenario scenario, double fundScale = 1, Shock? shock = null)
    {
        shock ??= Shock.None;
        var t = l.InsuranceTerms;
        var kind = KindOf(t);
        if (kind is not (Kind.Participating or Kind.UnitLinked))
            throw new InvalidOperationException("Not a participating or unit-linked block.");
        ValidateLinked(l, kind);
        if (!double.IsFinite(fundScale) || fundScale < 0)
            throw new InvalidOperationException("The fund scale must be finite and not negative.");
        var fund = FundOf(run, l);
        var forward = Forwards(run, l, scenario);
        int years = Math.Max(1, t.ProjectionYears);
        // A boundary is measured in years from the valuation date. A missing boundary gives NaN,
        // which means no premiums at all, because PremiumAt requires a finite boundary.
        double boundary = t.ContractBoundaryDate is { } cb ? Math.Max(0, (cb.Date - run.ValuationDate.Date).TotalDays / 365.25) : double.NaN;
        double surrender = Math.Clamp(t.SurrenderValuePercent, 0, 1);
        var (survive, deaths, lapses, exits) = Decrements(t, years, shock);
        // Mass lapses leave at time 0. Decrements has already taken them out of the opening
        // policies, so here they are counted only for the time-0 line.
        double massLapses = t.PolicyCount * Math.Clamp(shock.MassLapse, 0, 1);
        bool unitLinked = kind == Kind.UnitLinked;
        // The charge is capped at 99.9% so the unit growth factor (1 + rate)(1 − charge) stays
        // positive.
        double charge = unitLinked ? Math.Clamp(t.UnitLinkedAnnualChargeRate, 0, 0.999) : 0;
        // A premium is due at the start of any year that begins before the boundary. A boundary of
        // 2.5 years gives premiums in years 1, 2 and 3.
        bool PremiumAt(int year) => t.PremiumPerPolicy > 0 && double.IsFinite(boundary) && year - 1 < boundary - 1e-10;
        // What a premium paid at the start of the given year buys for every later
        // exit, net of the charges the units pay until then.
        double Bought(int from)
        {
            double sum = 0;
            for (int year = from; year <= years; year++)
                sum += exits[year] * (unitLinked ? Math.Pow(1 - charge, year - from + 1) : 1);
            return sum;
        }
        double guaranteed = t.GuaranteedRate;
        double participation = ParticipationRate(t);
        double sigma = FundVolatility(t, fund.EquityShare);
        double start = unitLinked ? fund.UnitsPerPolicy * fundScale : t.AccountValuePerPolicy;
        double? assetShare = unitLinked ? null : fund.AssetSharePerPolicy * fundScale;
        double deathGuarantee = unitLinked ? Math.Max(0, t.GuaranteedBenefitPerPolicy) : 0;
        double carried = 0;
        // The surrendering share of the mass lapses is counted in the exits first, so the terminal
        // bonus is spread over them too.
        double exitPolicies = massLapses * surrender;
        for (int year = 1; year <= years; year++)
        {
            // The carried value is each year's exits times the starting fund. For units it is net
            // of the charges they pay until exit. A participating account is carried without
            // growth, since its growth at the forward rate discounts back to the same value on any
            // curve.
            carried += exits[year] * start * (unitLinked ? Math.Pow(1 - charge, year) : 1);
            exitPolicies += exits[year];
        }

        var result = new MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Result
        {
            Method = unitLinked
                ? "Units at their value, charges inside the units; expense, premium and death-benefit cash flows"
                : "Account credited with max(guarantee, participation × fund return) each year; guarantee and participation cash flows",
        };
        var fromHoldings = t.FundFromHoldings ? " (the holdings that back the block)" : string.Empty;
        result.Assumptions = unitLinked
            ? $"Units of {start:N2} per policy{fromHoldings} grow at the forward risk-free rates less a charge of {charge:P2} a year; paid on death"
                + (deathGuarantee > 0 ? $" (at least {deathGuarantee:N2}, valued as a put on the units with a volatility of {sigma:P2})" : string.Empty)
                + $", {surrender:P0} on surrender and in full after {years} years. The units at the valuation date less the charges they will pay are carried at time 0 ({carried:N0}); they move with the fund, not with interest rates."
            : $"Account of {start:N2} per policy credited each year with max({guaranteed:P2}, {participation:P0} × the fund's return), the return lognormal with mean the forward risk-free rate and volatility {sigma:P2}; paid on death, {surrender:P0} on surrender and in full after {years} years. The account grown at the forward rates is carried at time 0 ({carried:N0}); the guarantee and participation are cash flows of the years they are credited."
                + (assetShare is { } aps
                    ? $" Asset share {aps:N2} per policy{fromHoldings}: {participation:P0} of its surplus over the account is a terminal bonus carried at time 0, a shortfall cuts the discretionary benefits down to the guaranteed ones."
                    : string.Empty);

        var discount = new double[years + 1];
        discount[0] = 1;
        // These discount factors come from the same forward rates used to grow the account. This
        // is what lets the grown account and the carried time-0 value offset exactly.
        for (int year = 1; year <= years; year++) discount[year] = discount[year - 1] / (1 + forward(year));

        var account = new double[years + 1];
        var forwardRate = new double[years + 1];
        var credited = new double[years + 1];
        var charges = new double[years + 1];
        var put = new double[years + 1];
        var grown = new double[years + 1];
        double value = start, atForward = start, atGuarantee = start;
        double pvAccount = 0, pvGuaranteed = 0, guaranteeValue = 0;
        for (int year = 1; year <= years; year++)
        {
            if (PremiumAt(year))
            {
                value += t.PremiumPerPolicy;
                atForward += t.PremiumPerPolicy;
                atGuarantee += t.PremiumPerPolicy;
            }
            double rate = forward(year);
            double credit = unitLinked ? (1 + rate) * (1 - charge) - 1 : ExpectedCredit(rate, guaranteed, participation, sigma);
            // The charge is taken on the units after a year's growth at the forward rate, so it
            // matches (1 + rate)(1 − charge).
            charges[year] = value * (1 + rate) * charge;
            value *= 1 + credit;
            // For units the forward-grown path is the units themselves, which makes
            // GuaranteeAndParticipation zero. A participating account's forward path is kept apart
            // so the credit above the forward rate can be isolated.
            atForward = unitLinked ? value : atForward * (1 + rate);
            atGuarantee *= 1 + guaranteed;
            account[year] = value;
            forwardRate[year] = rate;
            credited[year] = credit;
            grown[year] = atForward;
            // The death guarantee is a put on the units, with a volatility that widens with √year
            // to the date of death.
            put[year] = deathGuarantee > 0 ? Put(value, deathGuarantee, sigma * Math.Sqrt(year)) : 0;
            pvAccount += exits[year] * value * discount[year];
            pvGuaranteed += exits[year] * atGuarantee * discount[year];
            // The guarantee's value counts deaths only, because surrenders and maturities pay the
            // units alone.
            guaranteeValue += deaths[year] * put[year] * discount[year];
        }

        var detail = new LinkedDetail
        {
            Kind = kind,
            StartPerPolicy = start,
            ExitPolicies = exitPolicies,
            Participation = participation,
            AssetSharePerPolicy = assetShare,
            FutureParticipation = unitLinked ? 0 : pvAccount - pvGuaranteed,
            Units = unitLinked ? carried : 0,
            GuaranteeValue = guaranteeValue,
        };
        // TerminalBonusAt caps a shortfall at the future participation, so the detail is built
        // first without a bonus. The result is then rebuilt with the bonus filled in.
        double terminalBonus = detail.TerminalBonusAt(1);
        result.Linked = new LinkedDetail
        {
            Kind = detail.Kind,
            StartPerPolicy = detail.StartPerPolicy,
            ExitPolicies = detail.ExitPolicies,
            Participation = detail.Participation,
            AssetSharePerPolicy = detail.AssetSharePerPolicy,
            FutureParticipation = detail.FutureParticipation,
            TerminalBonus = terminalBonus,
            Units = detail.Units,
            GuaranteeValue = detail.GuaranteeValue,
        };
        // The terminal bonus is shared equally over every exiting policy, including the
        // surrendering mass lapses. With no exits it is zero.
        double bonusPerExit = exitPolicies > 1e-12 ? terminalBonus / exitPolicies : 0;

        var points = new List<MimeNo.Models.IcsLiabilityProjectionPoint>();
        for (int year = 1; year <= years; year++)
        {
            // Closing policies are the opening ones less deaths and lapses, floored at zero so
            // rounding cannot leave negative lives.
            double closing = Math.Max(0, survive[year] - deaths[year] - lapses[year]);
            // Expenses and charges are taken on the mid-year count, the average of the opening and
            // closing policies.
            double exposure = (survive[year] + closing) * 0.5;
            double expenses = exposure * t.ExpensePerPolicy * shock.Expense
                * Math.Pow(1 + t.ExpenseInflationRate + shock.ExpenseInflationAddition, year - 1);
            // The bonus per exit is a time-0 amount. Dividing by the year's discount factor rolls
            // it forward, so the amount paid in that year discounts back to the same figure.
            double bonus = bonusPerExit / discount[year];
            double payout = account[year] + bonus;
            double deathBenefits = deaths[year] * (payout + put[year]);
            double surrenders = lapses[year] * surrender * payout;
            // Every survivor of the last year matures and is paid in full.
            double maturity = year == years ? closing * payout : 0;
            // The next year's premium falls on this line, since the end of one year is the start
            // of the next. It is paid by the lives that open that next year.
            double premiums = year < years && PremiumAt(year + 1) ? t.PremiumPerPolicy * survive[year + 1] : 0;
            points.Add(new MimeNo.Models.IcsLiabilityProjectionPoint
            {
                LiabilityId = l.Id,
                Currency = l.Currency,
                TimeYears = year,
                OpeningPolicies = survive[year],
                ClosingPolicies = year == years ? 0 : closing,
                Deaths = deaths[year],
                Lapses = lapses[year],
                DeathBenefits = deathBenefits,
                Surrenders = surrenders,
                SurvivalBenefits = maturity,
                Expenses = expenses,
                Premiums = premiums,
                LinkedAdjustment = -exits[year] * (grown[year] + bonus) + (premiums > 0 ? t.PremiumPerPolicy * Bought(year + 1) : 0),
                AccountValuePerPolicy = account[year],
                ForwardRate = forwardRate[year],
                CreditedRate = credited[year],
                Charges = unitLinked ? exposure * charges[year] : 0,
                GuaranteeAndParticipation = unitLinked ? 0 : exits[year] * (account[year] - grown[year]),
                TerminalBonusPerPolicy = bonus,
            });
        }

        double firstPremium = PremiumAt(1) ? t.PremiumPerPolicy * survive[1] : 0;
        // Mass lapses surrender at time 0 on the starting fund plus their share of the terminal
        // bonus.
        double massSurrenders = massLapses * surrender * (start + bonusPerExit);
        result.Points.Add(new MimeNo.Models.IcsLiabilityProjectionPoint
        {
            LiabilityId = l.Id,
            Currency = l.Currency,
            TimeYears = 0,
            OpeningPolicies = t.PolicyCount,
            ClosingPolicies = t.PolicyCount - massLapses,
            Lapses = massLapses,
            Premiums = firstPremium,
            Surrenders = massSurrenders,
            LinkedAdjustment = carried + (firstPremium > 0 ? t.PremiumPerPolicy * Bought(1) : 0) + terminalBonus - massLapses * surrender * bonusPerExit,
            AccountValuePerPolicy = start,
            TerminalBonusPerPolicy = bonusPerExit,
        });
        result.Points.AddRange(points);
        foreach (var point in result.Points)
        {
            // Any non-finite flow aborts the projection rather than leaking NaN into the present
            // value.
            if (!double.IsFinite(point.GrossOutflow)) throw new InvalidOperationException("Non-finite expected cash flow.");
            result.Cashflows.Add(new MimeNo.Models.Cashflow(point.TimeYears, point.GrossOutflow));
        }
        result.ClosingPolicies = 0;
        if (string.IsNullOrWhiteSpace(t.ModellingNotes))
        {
            // Without modelling notes, the result is marked incomplete for both base and stress.
            result.BaseModelComplete = result.StressModelComplete = false;
            result.Note += " The projection basis must be documented in the LiabilityModellingNotes field.";
        }
        result.Assumptions = result.Assumptions + " Source/basis: " + t.ModellingNotes;
        return result;
    }

    // A lognormal put on the forward at the given strike.
    internal static double Put(double forward, double strike, double sd)
    {
        if (!(strike > 0)) return 0;
        // When the forward is not positive the units are worthless, so the put is worth the full
        // strike.
        if (!(forward > 0)) return strike - Math.Max(0, forward);
        if (!(sd > 1e-12)) return Math.Max(0, strike - forward);
        double d1 = (Math.Log(forward / strike) + 0.5 * sd * sd) / sd;
        double d2 = d1 - sd;
        return Math.Max(0, strike * NormalCdf(-d2) - forward * NormalCdf(-d1));
    }

    // A projection's cash flows discounted at the block's forward rates, each
    // at its nearest whole year.
    internal static double PresentValue(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l,
        MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Result projection, MimeNo.Models.CurveScenario scenario)
    {
        var forward = Forwards(run, l, scenario);
        var discount = new List<double> { 1 };
        double present = 0;
        foreach (var cashflow in projection.Cashflows)
        {
            // Each flow is discounted at its nearest whole year. The discount list is extended
            // only as far as the latest flow needs.
            int year = (int)Math.Round(cashflow.TimeYears);
            while (discount.Count <= year) discount.Add(discount[^1] / (1 + forward(discount.Count)));
            present += cashflow.Amount * discount[year];
        }
        return present;
    }

    internal sealed class LinkedDetail
    {
        public Kind Kind { get; init; }
        public double StartPerPolicy { get; init; }
        public double ExitPolicies { get; init; }
        public double Participation { get; init; }
        public double? AssetSharePerPolicy { get; init; }
        public double FutureParticipation { get; init; }
        public double TerminalBonus { get; init; }
        public double Units { get; init; }
        public double GuaranteeValue { get; init; }
        // The discretionary part of a participating block's benefits: future
        // participation plus the terminal bonus, never below zero.
        public double FutureDiscretionaryBenefits => Kind == Kind.Participating
            ? Math.Max(0, FutureParticipation + TerminalBonus) : 0;
        // The participating share of the asset share's surplus over the account
        // for every exit; a shortfall cuts no deeper than the future participation.
        public double TerminalBonusAt(double fundScale) => Kind == Kind.Participating && AssetSharePerPolicy is { } aps
            ? Math.Max(Participation * (fundScale * aps - StartPerPolicy) * ExitPolicies, -FutureParticipation)
            : 0;
    }

    // Opening policies, deaths, lapses and exits per projection year. Exits are
    // the deaths, the surrendering share of the lapses and, in the last year,
    // every survivor.
    static (double[] survive, double[] deaths, double[] lapses, double[] exits) Decrements(MimeNo.Models.InsuranceLiabilityTermsInput t, int years, Shock? shock = null)
    {
        shock ??= Shock.None;
        double surrender = Math.Clamp(t.SurrenderValuePercent, 0, 1);
        var survive = new double[years + 1];
        var deaths = new double[years + 1];
        var lapses = new double[years + 1];
        var exits = new double[years + 1];
        // Mass lapses are removed before the first year's decrements.
        double alive = t.PolicyCount * (1 - Math.Clamp(shock.MassLapse, 0, 1));
        double lapse = Math.Clamp(shock.Lapse(Math.Clamp(t.LapseRate, 0, 1)), 0, 1);
        for (int year = 1; year <= years; year++)
        {
            survive[year] = alive;
            double age = t.InitialAverageAge + year - 1;
            // Base mortality is reduced by the improvements each year and raised 6% for every year
            // of age above 60. A life at 65 in year 1 runs at 1.06⁵ ≈ 1.34 times the base rate. At
            // the maximum age, death is certain.
            double mortality = AtMaximumAge(age) ? 1 : Math.Clamp(
                t.MortalityRate * Math.Pow(1 - t.AnnualMortalityImprovement - t.LongevityImprovement, year - 1)
                * Math.Pow(1.06, Math.Max(0, age - 60)) * shock.Mortality
                + (year == 1 ? shock.FirstYearMortalityAddition : 0), 0, 1);
            deaths[year] = alive * mortality;
            // Lapses act only on those who survive the year's mortality.
            lapses[year] = (alive - deaths[year]) * lapse;
            alive = Math.Max(0, alive - deaths[year] - lapses[year]);
            // Lapses leave the exits only through their surrender share. The unpaid share releases
            // nothing.
            exits[year] = deaths[year] + lapses[year] * surrender + (year == years ? alive : 0);
        }
        return (survive, deaths, lapses, exits);
    }

    static double[] Exits(MimeNo.Models.InsuranceLiabilityTermsInput t, int years) => Decrements(t, years).exits;

    // The inputs the linked projection needs, checked.
    static void ValidateLinked(MimeNo.Models.LiabilityInput l, Kind kind)
    {
        var t = l.InsuranceTerms;
        // The 1-to-200 range bounds every array this class sizes from the term.
        if (t.ProjectionYears is < 1 or > 200) throw new InvalidOperationException("ProjectionYears (the term to maturity) must be 1 to 200.");
        if (!double.IsFinite(t.PolicyCount) || t.PolicyCount <= 0) throw new InvalidOperationException("A positive PolicyCount is required.");
        if (new[] { t.MortalityRate, t.LapseRate, t.SurrenderValuePercent, t.AnnualMortalityImprovement, t.LongevityImprovement, t.FundEquityShare }
            .Any(x => !double.IsFinite(x) || x < 0 || x > 1)
            || t.AnnualMortalityImprovement + t.LongevityImprovement >= 1)
            throw new InvalidOperationException("Rates and shares must be between 0 and 1.");
        if (!double.IsFinite(t.InitialAverageAge) || t.InitialAverageAge < 0 || t.InitialAverageAge > 130)
            throw new InvalidOperationException("InitialAverageAge must be an age from 0 to 130.");
        if (new[] { t.ExpensePerPolicy, t.PremiumPerPolicy, t.GuaranteedBenefitPerPolicy }.Any(x => !double.IsFinite(x) || x < 0))
            throw new InvalidOperationException("Expenses, premiums and benefits must be finite and not negative.");
        if (t.AssetSharePerPolicy is { } as0 && (!double.IsFinite(as0) || as0 < 0))
            throw new InvalidOperationException("AssetSharePerPolicy must not be negative.");
        if (kind == Kind.Participating)
        {
            if (!double.IsFinite(t.GuaranteedRate) || t.GuaranteedRate <= -1) throw new InvalidOperationException("GuaranteedRate must be above −100%.");
            if (t.ParticipationRate is { } p && (!double.IsFinite(p) || p < 0)) throw new InvalidOperationException("ParticipationRate must not be negative.");
            if (t.FundVolatility is { } v && (!double.IsFinite(v) || v < 0)) throw new InvalidOperationException("FundVolatility must not be negative.");
        }
        else if (!double.IsFinite(t.UnitLinkedAnnualChargeRate) || t.UnitLinkedAnnualChargeRate is < 0 or >= 1)
            throw new InvalidOperationException("UnitLinkedAnnualChargeRate must be from 0 to below 100%.");
    }

    // Gives the block's unlabelled valuation rows the event type and note of the
    // matching line of its own projection.
    internal static void LabelRows(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l,
        IList<MimeNo.Models.LiabilityValuationRow> rows)
    {
        if (!LiabilityCashflowBasis.UsesComponentTerms(l)) return;
        var kind = KindOf(l.InsuranceTerms);
        if (kind == Kind.None) return;
        MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Result projection;
        try { projection = MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Prepare(run, l, MimeNo.Models.CurveScenario.Base); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException) { return; }
        bool linked = kind == Kind.UnitLinked;
        foreach (var row in rows)
        {
            // Rows that already carry an event type are kept as they are.
            if (!string.IsNullOrEmpty(row.EventType)) continue;
            // A row matches a projection line on its time to within a tiny tolerance, to absorb
            // rounding in stored times.
            var point = projection.Points.FirstOrDefault(p => Math.Abs(p.TimeYears - row.TimeYears) < 1e-8);
            if (point is null) continue;
            if (kind == Kind.IndexedAnnuity)
            {
                row.EventType = "Indexed pension";
                row.ValuationNote = $"Pensions {point.SurvivalBenefits:N2}, surrenders {point.Surrenders:N2}, "
                    + $"expenses {point.Expenses:N2}, premiums {point.Premiums:N2}."
                    + (point.IndexationRate != 0 ? $" Expected increase at this anniversary {point.IndexationRate:P2}." : string.Empty);
                continue;
            }
            double benefits = point.DeathBenefits + point.Surrenders + point.SurvivalBenefits;
            if (point.TimeYears <= 1e-12)
            {
                row.EventType = linked ? "Units at the valuation date" : "Account at the valuation date";
                var ld = projection.Linked;
                row.ValuationNote = (linked
                        ? $"The units of {point.AccountValuePerPolicy:N2} per policy, less the charges they will pay, carried at their value: "
                            + "they move with the fund, not with interest rates."
                        : $"The account of {point.AccountValuePerPolicy:N2} per policy grown at the forward risk-free rates, carried at its "
                            + "value: it is worth the same on any curve.")
                    + (point.Premiums > 0 ? $" The premium of {point.Premiums:N2} received now, less the account it buys." : string.Empty)
                    + (!linked && ld?.AssetSharePerPolicy is { } aps ? $" Asset share {aps:N2} per policy: terminal bonus {ld.TerminalBonus:N2}"
                          + (ld.TerminalBonus <= -ld.FutureParticipation + 1e-9 && ld.FutureParticipation > 0 ? " (the cut is limited to the future participation)" : "")
                          + "." : string.Empty)
                    + (ld is { Kind: Kind.Participating } ? $" Future discretionary benefits {ld.FutureDiscretionaryBenefits:N2} (future participation {ld.FutureParticipation:N2})." : string.Empty)
                    + (ld is { Kind: Kind.UnitLinked } && ld.GuaranteeValue > 0 ? $" Death benefit guarantee above the units {ld.GuaranteeValue:N2} (a put on the units)." : string.Empty);
            }
            else
            {
                row.EventType = $"Year {point.TimeYears:0}";
                row.ValuationNote =
                    $"Benefits {benefits:N2}, expenses {point.Expenses:N2}"
                    + (point.Premiums > 0 ? $", next premium {point.Premiums:N2}" : string.Empty)
                    + $"; less the account they pay out, already carried at time 0 ({-point.LinkedAdjustment:N2})."
                    + (linked
                        ? $" Units per policy {point.AccountValuePerPolicy:N2}; growth at the forward rate {point.ForwardRate:P2} less the charge."
                        : $" Account per policy {point.AccountValuePerPolicy:N2}; credited {point.CreditedRate:P2} against the forward rate {point.ForwardRate:P2}; "
                          + $"guarantee and participation {point.GuaranteeAndParticipation:N2}.");
            }
        }
    }

    // The block's nominal cash flows per projection time, net of the linked
    // adjustment; null when the block is not linked on its own component terms
    // or cannot be projected.
    internal static List<(double TimeYears, double Amount)>? NominalCashflows(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        if (!IsLinked(l.InsuranceTerms)
            || !LiabilityCashflowBasis.UsesComponentTerms(l)) return null;
        // The linked adjustment is backed out, which leaves the cash flows the block actually pays
        // and receives.
        try { return ProjectLinked(run, l, MimeNo.Models.CurveScenario.Base).Points.Select(p => (p.TimeYears, p.GrossOutflow - p.LinkedAdjustment)).ToList(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException) { return null; }
    }

    // The terminal bonus of a participating block per exiting policy, or 0.
    internal static double TerminalBonusPerExit(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        if (KindOf(l.InsuranceTerms) != Kind.Participating || !LiabilityCashflowBasis.UsesComponentTerms(l)) return 0;
        try
        {
            var detail = ProjectLinked(run, l, MimeNo.Models.CurveScenario.Base, 1).Linked;
            return detail is { ExitPolicies: > 1e-12 } ? detail.TerminalBonus / detail.ExitPolicies : 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException) { return 0; }
    }

    // The account (or units) per policy at each anniversary, premiums added up
    // to the contract boundary and grown at the forward rates: a unit-linked
    // block's net of its charge, a participating block's at its expected credit.
    internal static double[] AccountPath(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l, int years)
    {
        var t = l.InsuranceTerms;
        var kind = KindOf(t);
        var path = new double[Math.Max(1, years) + 1];
        bool linked = kind == Kind.UnitLinked;
        if (kind is not Kind.Participating and not Kind.UnitLinked) return path;

        Fund derived;
        try { derived = FundOf(run, l); }
        catch (InvalidOperationException) { derived = new(t.UnitLinkedFundValuePerPolicy, default, t.FundEquityShare, null); }
        path[0] = linked ? derived.UnitsPerPolicy : t.AccountValuePerPolicy;
        Func<int, double> forward;
        try { forward = Forwards(run, l, MimeNo.Models.CurveScenario.Base); }
        catch (InvalidOperationException) { forward = _ => 0; }
        // Premiums are paid only up to the contract boundary.
        double boundary = t.ContractBoundaryDate is { } cb ? Math.Max(0, (cb.Date - run.ValuationDate.Date).TotalDays / 365.25) : double.NaN;
        double charge = linked ? Math.Clamp(t.UnitLinkedAnnualChargeRate, 0, 0.999) : 0;
        double account = path[0];
        for (int year = 1; year < path.Length; year++)
        {
            if (t.PremiumPerPolicy > 0 && double.IsFinite(boundary) && year - 1 < boundary - 1e-10) account += t.PremiumPerPolicy;
            double gross = forward(year);
            // A unit-linked block's units grow at the forward rate net of the
            // annual charge on the units the policy holds.
            account *= linked ? (1 + gross) * (1 - charge)
                : 1 + ExpectedCredit(gross, t.GuaranteedRate, ParticipationRate(t), FundVolatility(t, derived.EquityShare));
            path[year] = account;
        }
        return path;
    }

    // The value of a unit-linked block's units over all its exits, net of the
    // charges they pay until then; 0 for any other block or bad inputs.
    internal static double LinkedUnits(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
    {
        if (KindOf(l.InsuranceTerms) != Kind.UnitLinked || !LiabilityCashflowBasis.UsesComponentTerms(l)) return 0;
        try
        {
            var t = l.InsuranceTerms;
            ValidateLinked(l, Kind.UnitLinked);
            int years = Math.Max(1, t.ProjectionYears);
            var exits = Exits(t, years);
            double charge = Math.Clamp(t.UnitLinkedAnnualChargeRate, 0, 0.999);
            double valuePerPolicy = FundOf(run, l).UnitsPerPolicy;
            double units = 0;
            for (int year = 1; year <= years; year++)
                units += exits[year] * valuePerPolicy * Math.Pow(1 - charge, year);
            // A non-finite or negative sum is reported as 0.
            return double.IsFinite(units) ? Math.Max(0, units) : 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException) { return 0; }
    }

    private static bool Eq(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    internal sealed record Holdings(double Value, double EquityShare, IReadOnlyList<string> Ids);

    internal sealed record Fund(double UnitsPerPolicy, double? AssetSharePerPolicy, double EquityShare, Holdings? Holdings);

    internal sealed record Shock
    {
        public double Mortality { get; init; } = 1;
        public double FirstYearMortalityAddition { get; init; }
        public Func<double, double> Lapse { get; init; } = x => x;
        public double MassLapse { get; init; }
        public double Expense { get; init; } = 1;
        public double ExpenseInflationAddition { get; init; }

        public static readonly Shock None = new();
    }

    // The account, guaranteed and indexation paths of a model-valued block.
    internal sealed class RegimePaths
    {
        private readonly double[] _account, _guaranteed;
        private readonly Indexation? _indexation;
        private RegimePaths(Kind kind, double[] account, double[] guaranteed, Indexation? indexation)
        { Kind = kind; _account = account; _guaranteed = guaranteed; _indexation = indexation; }
        public Kind Kind { get; }
        public bool Participating => Kind == Kind.Participating;
        public bool UnitLinked => Kind == Kind.UnitLinked;
        public bool Indexed => _indexation is not null;
        public double Pension(double initial, double start, double escalated) =>
            _indexation is { } idx ? initial * idx.Factor(start) : escalated;
        public double Account(double time) => At(_account, time);
        public double Guaranteed(double time) => At(_guaranteed, time);
        // Between anniversaries the path is interpolated geometrically, or
        // linearly where a value is not positive; past the last it holds flat.
        static double At(double[] path, double time)
        {
            if (path.Length == 0) return 0;
            int year = (int)Math.Floor(Math.Max(0, time) + 1e-10);
            // Past the last anniversary the path stays flat.
            if (year >= path.Length - 1) return path[^1];
            double f = Math.Max(0, time) - year;
            if (f <= 1e-10) return path[year];
            // Between anniversaries the path is geometric: 100 to 110 gives 100 × 1.1^0.5 ≈ 104.88
            // at half a year. Where a value is not positive, a straight line is used instead.
            return !(path[year] > 0) || !(path[year + 1] > 0)
                ? path[year] + (path[year + 1] - path[year]) * f
                : path[year] * Math.Pow(path[year + 1] / path[year], f);
        }

        // An indexed pension's indexation; a participating block's account with
        // the terminal bonus and the account grown at the guarantee; a
        // unit-linked block's units for both. Null for a block not valued on its
        // own component terms.
        public static RegimePaths? Of(MimeNo.Models.RunModel run, MimeNo.Models.LiabilityInput l)
        {
            var t = l.InsuranceTerms;
            var kind = KindOf(t);
            if (kind == Kind.None || !LiabilityCashflowBasis.UsesComponentTerms(l)) return null;
            // The term is clamped to 1 to 200 here too, because this path skips the validation.
            int years = Math.Max(1, Math.Min(200, t.ProjectionYears));
            if (kind == Kind.IndexedAnnuity)
            {
                return new RegimePaths(kind, Array.Empty<double>(), Array.Empty<double>(),
                    IndexationOf(run, l, MimeNo.Models.CurveScenario.Base, years + 1));
            }
            var account = AccountPath(run, l, years);
            var guaranteed = new double[account.Length];
            guaranteed[0] = account[0];
            if (kind == Kind.Participating)
            {
                double premiumTime = t.ContractBoundaryDate is { } cb ? Math.Max(0, (cb.Date - run.ValuationDate.Date).TotalDays / 365.25) : double.NaN;
                for (int year = 1; year < guaranteed.Length; year++)
                {
                    double path = guaranteed[year - 1];
                    if (t.PremiumPerPolicy > 0 && double.IsFinite(premiumTime) && year - 1 < premiumTime - 1e-10) path += t.PremiumPerPolicy;
                    guaranteed[year] = path * (1 + t.GuaranteedRate);
                }
                // The terminal bonus per exit, grown at the forward rates, is added
                // to the account, which never falls below the guaranteed path.
                double bonus = TerminalBonusPerExit(run, l);
                if (bonus != 0)
                {
                    Func<int, double> forward;
                    try { forward = Forwards(run, l, MimeNo.Models.CurveScenario.Base); }
                    catch (InvalidOperationException) { forward = _ => 0; }
                    double factor = 1;
                    for (int year = 0; year < account.Length; year++)
                    {
                        if (year > 0) factor *= 1 + forward(year);
                        // Adding the forward-grown bonus may cut the account, but never below the
                        // guaranteed path.
                        account[year] = Math.Max(guaranteed[year], account[year] + bonus * factor);
                    }
                }
            }
            else Array.Copy(account, guaranteed, account.Length);
            return new RegimePaths(kind, account, guaranteed, null);
        }
    }
}
