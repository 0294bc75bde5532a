using MimeNo;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// The ALVIRIO treatment of linked liabilities. The linked portion of the liabilities
/// (policies with a market sensitivity and no explicit asset share, or policies
/// valued on units) and the assets backing it are identified and reported here,
/// and are never folded into the balance sheet, so that a fall in the backing
/// assets is not counted twice in the solvency capital requirement.
/// </summary>
public static class AlvirioLinkedLiabilities
{
    public static AlvirioLinkedLiabilityProfile Profile(RunModel run, CalculationPackage package)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);

        // Inert: ALVIRIO engine off, or nothing linked. The result object reports None.
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run) || !AnyLinked(run)) return AlvirioLinkedLiabilityProfile.None;

        // When every block falls back to the whole portfolio pro rata, the pooled
        // allocation over the total asset base is used instead of the per-holding
        // one. Policies with an explicit asset share do not enter this allocation.
        var blocks = Blocks(run, package.Liabilities, x => x.AlvirioMarketSensitivity, null);
        // The pooled path is taken only when every block is pro rata with no unit-derived amount.
        // A single block that is marked, regime-identified or unit-valued switches the whole
        // profile to the per-holding allocation. When there are no blocks at all, All is true, so
        // the pooled path is taken.
        if (blocks.All(b => b.Rule == "Whole portfolio, pro rata" && !b.Amount.HasValue))
        {
            // Non-finite asset values count as zero and negative ones are floored at zero, so they
            // cannot shrink the base.
            var total = package.Assets.Sum(a => double.IsFinite(a.BaseValue) ? Math.Max(0, a.BaseValue) : 0);
            return Allocate(run, package.Liabilities, total);
        }
        return AllocateByHoldings(blocks, package.Assets, null);
    }

    internal static bool AnyLinked(RunModel run) => run.Liabilities.Any(x => (x.AlvirioMarketSensitivity > 0 && !LiabilityProductModel.HasAssetShare(x)) || LiabilityProductModel.ValuedOnUnits(x));

    internal static AlvirioLinkedLiabilityProfile Allocate(RunModel run, IEnumerable<LiabilityResult> liabilities, double assetBase, Func<LiabilityInput, double>? marketSensitivity = null)
    {
        marketSensitivity ??= x => x.AlvirioMarketSensitivity;
        if (run.Liabilities.All(x => marketSensitivity(x) <= 0)) return AlvirioLinkedLiabilityProfile.None;
        // Only policies WITHOUT an explicit asset share join the fund mix.
        var inputs = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var values = new List<(LiabilityResult Result, double Sensitivity, double Amount)>();
        foreach (var liability in liabilities)
        {
            if (!inputs.TryGetValue(liability.Id, out var input) || LiabilityProductModel.HasAssetShare(input)) continue;
            var sensitivity = Math.Clamp(marketSensitivity(input), 0d, 1d);
            if (sensitivity <= 0) continue;
            if (!double.IsFinite(liability.BaseBel) || liability.BaseBel <= 0) continue;

            values.Add((liability, sensitivity, liability.BaseBel * sensitivity));
        }

        var pool = values.Sum(x => x.Amount);
        // A pool or base this small yields None rather than a division by a near-zero number.
        if (pool <= 1e-12 || !double.IsFinite(assetBase) || assetBase <= 1e-12) return AlvirioLinkedLiabilityProfile.None;

        var passThrough = Math.Min(1d, pool / assetBase);
        // This works out to min(1, assetBase / pool), so the backed amounts never add up to more
        // than the asset base. For example, a pool of 120 over a base of 100 gives a pass-through
        // of 1 and a scale of 100/120, so the backed amounts total 100. A pool of 50 over a base
        // of 100 gives a pass-through of 0.5 and a scale of 1, so each liability is fully backed.
        var scale = passThrough * assetBase / pool;
        return new AlvirioLinkedLiabilityProfile
        {
            AssetBase = assetBase,
            LinkedAmount = pool,
            PassThrough = passThrough,
            Liabilities = values.Select(x => new AlvirioLinkedLiability(x.Result.Id, x.Result.Name, x.Result.Currency, x.Result.BaseBel, x.Sensitivity, x.Amount, x.Amount * scale)).ToList(),
        };
    }

    internal sealed record Block(LiabilityResult Result, double Sensitivity, double? Amount, string Rule,
        double EquityShare, IReadOnlyDictionary<string, double>? Holdings)
    {
        /// <summary>
        /// A unit-derived amount, when present, wins over BaseBel × Sensitivity.
        /// </summary>
        public double LinkedAmount => Amount ?? Result.BaseBel * Sensitivity;
    }

    internal static List<Block> Blocks(RunModel run, IEnumerable<LiabilityResult> liabilities, Func<LiabilityInput, double> marketSensitivity, IReadOnlyDictionary<string, double>? regimeUnits)
    {
        var inputs = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Every holding marked against a liability gets weight 1, so the block's amount is spread
        // over them in proportion to their units.
        var marked = run.Assets.Where(a => !string.IsNullOrWhiteSpace(a.LinkedLiabilityId))
            .GroupBy(a => a.LinkedLiabilityId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<string, double>)g.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, _ => 1d, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var blocks = new List<Block>();
        foreach (var l in liabilities)
        {
            if (!inputs.TryGetValue(l.Id, out var input) || !double.IsFinite(l.BaseBel)
                || LiabilityProductModel.HasAssetShare(input)) continue;
            var sensitivity = Math.Clamp(marketSensitivity(input), 0d, 1d);
            double? modelled = null;
            bool unitValued = LiabilityProductModel.ValuedOnUnits(input);
            if (sensitivity <= 0)
            {
                // A product valued on units with no market sensitivity passes its
                // linked units through directly, converted to the reporting currency.
                if (!unitValued) continue;
                var units = LiabilityProductModel.LinkedUnits(run, input);
                // The negated checks also reject NaN units and NaN rates, as well as zero or
                // negative ones.
                if (!(units > 0) || !FxConverter.TryRate(run, input.Currency, run.ReportingCurrency, out var u) || !(u > 0)) continue;
                modelled = units * u;
                // The sensitivity becomes the share of the best estimate that the units cover. For
                // example, 80 units at a rate of 1.25 give 100, and over a BaseBel of 200 that is
                // a sensitivity of 0.5. A zero BaseBel is treated as fully linked.
                sensitivity = l.BaseBel > 1e-12 ? Math.Clamp(modelled.Value / l.BaseBel, 0d, 1d) : 1d;
            }
            else if (l.BaseBel <= 0) continue;
            var mixEquity = unitValued ? LiabilityProductModel.EquityShare(run, input)
                : Math.Clamp(double.IsFinite(input.InsuranceTerms.FundEquityShare) ? input.InsuranceTerms.FundEquityShare : 0d, 0d, 1d);
            // Holdings marked against the liability come first, then the units the
            // regime identifies, then the fund mix, else the whole portfolio pro rata.
            if (marked.TryGetValue(l.Id, out var holdings))
                blocks.Add(new Block(l, sensitivity, modelled, "Marked holdings", mixEquity, holdings));
            else if (regimeUnits is { Count: > 0 })
                blocks.Add(new Block(l, sensitivity, modelled, "Units identified by the regime columns", mixEquity, regimeUnits));
            else if (unitValued)
                blocks.Add(new Block(l, sensitivity, modelled, "Fund mix", mixEquity, null));
            else
                blocks.Add(new Block(l, sensitivity, modelled, "Whole portfolio, pro rata", mixEquity, null));
        }

        return blocks;
    }

    internal static AlvirioLinkedLiabilityProfile AllocateByHoldings(IReadOnlyList<Block> blocks, IEnumerable<AssetResult> assets, IReadOnlyDictionary<string, double>? capacityShare)
    {
        var parts = new Dictionary<string, (double Units, double Equity, double Other)>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            // For a duplicate asset id, the first record wins, so its units are not counted twice.
            if (parts.ContainsKey(asset.Id)) continue;
            var units = double.IsFinite(asset.BaseValue) ? Math.Max(0d, asset.BaseValue) : 0d;
            var equity = asset.EquityType1Exposure + asset.EquityType2Exposure;
            // Equity is capped at the holding's units, so the other part is never negative.
            var eq = double.IsFinite(equity) ? Math.Clamp(equity, 0d, units) : 0d;
            parts[asset.Id] = (units, eq, units - eq);
        }

        var totalUnits = parts.Values.Sum(x => x.Units);
        if (blocks.Count == 0 || totalUnits <= 1e-12) return AlvirioLinkedLiabilityProfile.None;

        var equityPool = parts.Values.Sum(x => x.Equity);
        var otherPool = parts.Values.Sum(x => x.Other);
        // This is the fraction of each ask on a holding that the holding can meet. If 150 is asked
        // of a pool holding 100, every ask on it gets 100/150 ≈ 0.667. An ask at or below
        // capacity, or one that is effectively zero, is met in full, which also avoids dividing by
        // zero.
        static double Scale(double asked, double capacity) => asked <= capacity || asked <= 1e-15 ? 1d : capacity / asked;
        // Each block asks for equity and other units from the holdings; where the
        // total asked of a holding exceeds what it has, every ask on it is scaled
        // down in proportion.
        var asked = new List<Dictionary<string, (double Equity, double Other)>>();
        foreach (var block in blocks)
        {
            var amount = block.LinkedAmount;
            var ask = new Dictionary<string, (double Equity, double Other)>(StringComparer.OrdinalIgnoreCase);
            // Spread the block's amount over the weighted holdings, each split into
            // its equity and other units.
            void Add(IEnumerable<KeyValuePair<string, double>> weights, double total)
            {
                if (total <= 1e-12) return;
                foreach (var (id, w) in weights)
                {
                    if (!parts.TryGetValue(id, out var part) || w <= 0) continue;
                    var equity = amount * w * part.Equity / total;
                    var other = amount * w * part.Other / total;
                    ask[id] = (ask.GetValueOrDefault(id).Equity + equity, ask.GetValueOrDefault(id).Other + other);
                }
            }

            switch (block.Rule)
            {
                // If Holdings is null, these rules fall through to the default whole-portfolio
                // split.
                case "Marked holdings" when block.Holdings != null:
                case "Units identified by the regime columns" when block.Holdings != null:
                {
                    var held = block.Holdings.Where(x => parts.ContainsKey(x.Key) && x.Value > 0).ToList();
                    // Weighting by units makes Add hand out exactly the block's amount across the
                    // held holdings. Each holding's equity and other shares then follow its own
                    // mix.
                    var heldUnits = held.Sum(x => x.Value * parts[x.Key].Units);
                    if (heldUnits > 1e-12) Add(held, heldUnits);
                    // Held units nowhere in the portfolio: the model's own split.
                    else Add(parts.Keys.Select(id => new KeyValuePair<string, double>(id, 1d)), totalUnits);
                    break;
                }
                case "Fund mix":
                {
                    // The product's fund mix: its equity share spread over the equity
                    // pool and the rest over the other pool, each in proportion to
                    // what a holding holds.
                    var equityWeight = equityPool > 1e-12 ? block.EquityShare : 0d;
                    var otherWeight = otherPool > 1e-12 ? 1d - block.EquityShare : 0d;
                    // When the equity share points only at an empty pool, all of the amount goes
                    // to whichever pool exists. Otherwise, dividing by the total below
                    // renormalises the weights. For example, an equity share of 0.6 with no equity
                    // pool leaves 0.4 of weight, which becomes the whole amount on the other pool.
                    if (equityWeight + otherWeight <= 1e-12)
                    {
                        equityWeight = equityPool > 1e-12 ? 1 : 0;
                        otherWeight = 1 - equityWeight;
                    }
                    var total = equityWeight + otherWeight;
                    foreach (var (id, part) in parts)
                    {
                        // Each holding receives its proportion of the pool. Summed over holdings,
                        // the asks come to the block's amount whenever both weighted pools are
                        // non-empty.
                        var equity = equityPool > 1e-12 ? amount * equityWeight / total * part.Equity / equityPool : 0;
                        var other = otherPool > 1e-12 ? amount * otherWeight / total * part.Other / otherPool : 0;
                        if (equity > 0 || other > 0) ask[id] = (equity, other);
                    }
                    break;
                }
                default:
                    Add(parts.Keys.Select(id => new KeyValuePair<string, double>(id, 1d)), totalUnits);
                    break;
            }

            asked.Add(ask);
        }

        var equityAsked = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var otherAsked = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // All blocks' asks must be totalled per holding before any block is scaled, because the
        // scale depends on the total asked of a holding and not on one block alone.
        foreach (var ask in asked)
            foreach (var (id, value) in ask)
            {
                equityAsked[id] = equityAsked.GetValueOrDefault(id) + value.Equity;
                otherAsked[id] = otherAsked.GetValueOrDefault(id) + value.Other;
            }
        var coveredEquity = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var coveredOther = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var liabilities = new List<AlvirioLinkedLiability>();
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var weights = new Dictionary<string, (double Equity, double Other)>(StringComparer.OrdinalIgnoreCase);
            double backed = 0;
            foreach (var (id, a) in asked[i])
            {
                var part = parts[id];
                // capacityShare, clamped to 0..1, limits how much of a holding's equity pool may
                // back linked liabilities. Holdings not listed in it offer their full pool.
                double coveredE = a.Equity * Scale(equityAsked[id], part.Equity * (capacityShare != null && capacityShare.TryGetValue(id, out var share) ? Math.Clamp(share, 0d, 1d) : 1d));
                double coveredO = a.Other * Scale(otherAsked[id], part.Other * (capacityShare != null && capacityShare.TryGetValue(id, out var share2) ? Math.Clamp(share2, 0d, 1d) : 1d));
                backed += coveredE + coveredO;
                // The weights are kept as fractions of each holding's equity and other pools, not
                // as amounts. That lets the currency split rebuild the backed cash from the asset
                // values.
                double equityPer = part.Equity > 1e-15 ? coveredE / part.Equity : 0;
                double otherPer = part.Other > 1e-15 ? coveredO / part.Other : 0;
                // Holdings this block cannot draw on are left out of its weights and out of the
                // covered totals.
                if (equityPer <= 0 && otherPer <= 0) continue;
                weights[id] = (equityPer, otherPer); coveredEquity[id] = coveredEquity.GetValueOrDefault(id) + equityPer; coveredOther[id] = coveredOther.GetValueOrDefault(id) + otherPer;
            }
            liabilities.Add(new AlvirioLinkedLiability(block.Result.Id, block.Result.Name, block.Result.Currency, block.Result.BaseBel,
                block.Sensitivity, block.LinkedAmount, backed) { Backing = block.Rule, EquityShare = block.EquityShare, Weights = weights });
        }

        var linked = liabilities.Sum(x => x.EffectiveLinkedAmount);
        // If nothing is effectively linked, None is returned, so the currency split falls back to
        // the plain per-liability amounts.
        if (linked <= 1e-12) return AlvirioLinkedLiabilityProfile.None;
        return new AlvirioLinkedLiabilityProfile
        {
            AssetBase = totalUnits,
            LinkedAmount = liabilities.Sum(x => x.LinkedAmount),
            PassThrough = Math.Min(1d, linked / totalUnits),
            Liabilities = liabilities,
            Uniform = false,
            CoveredEquity = coveredEquity,
            CoveredOther = coveredOther,
        };
    }

    /// <summary>Void linked amounts over the reporting liability cashflows, in
    /// their own currency, retaining any non-linked portion.</summary>
    public static IEnumerable<(string Currency, double Amount)> LiabilityCurrencyAmounts(RunModel run, CalculationPackage package,
        IReadOnlyDictionary<string, double> assetByCurrency)
    {
        // Each liability keeps its non-linked amount in its own currency; the
        // voided amount is carried over the currencies of the assets backing it.
        var profile = Profile(run, package);
        var assetTotal = assetByCurrency.Values.Sum();
        // When inactive, or when there are no assets to carry voided cash, every liability reports
        // its best estimate net of reinsurance in its own currency.
        if (!profile.Active || assetTotal <= 1e-12)
        {
            foreach (var l in package.Liabilities)
                yield return (l.Currency, l.BaseBel - l.ReinsuranceRecoverable);
            yield break;
        }
        var linked = profile.Liabilities.ToDictionary(x => x.Id, x => x, StringComparer.OrdinalIgnoreCase);
        var assets = profile.Uniform ? null : package.Assets.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var l in package.Liabilities)
        {
            if (!linked.TryGetValue(l.Id, out var item) || item.EffectiveLinkedAmount <= 0)
            {
                yield return (l.Currency, l.BaseBel - l.ReinsuranceRecoverable);
                continue;
            }
            var voided = item.EffectiveLinkedAmount;
            // Only the voided part leaves the liability's currency. The rest stays where it is.
            yield return (l.Currency, l.BaseBel - l.ReinsuranceRecoverable - voided);
            if (assets == null)
            {
                // The pooled-market fallback has no exposure split to carry.
                foreach (var asset in assetByCurrency)
                    yield return (asset.Key, voided * asset.Value / assetTotal);
                continue;
            }
            // Each holding's equity pool is void by the equity content of what it
            // backs and its other units by the rest: the exposure folds then carry
            // the voided cash under the split the run itself reports.
            foreach (var (id, weight) in item.Weights)
            {
                if (!assets.TryGetValue(id, out var asset)) continue;
                var units = double.IsFinite(asset.BaseValue) ? Math.Max(0d, asset.BaseValue) : 0d;
                var equity = asset.EquityType1Exposure + asset.EquityType2Exposure;
                var eq = double.IsFinite(equity) ? Math.Clamp(equity, 0d, units) : 0d;
                // This rebuilds coveredE + coveredO only while units and eq are derived exactly as
                // in AllocateByHoldings. If either derivation changes alone, the voided cash
                // drifts from the backed amount.
                double backed = weight.OwnEquity * eq + weight.OtherEquity * (units - eq);
                if (backed <= 0) continue;
                // The voided amount over the fund's own exposure currencies, in
                // proportion; a holding without reported exposures voids in its own
                // currency.
                var exposures = asset.LookThroughExposures.Where(e => e.BaseValue > 0).ToList();
                double exposureTotal = exposures.Sum(e => e.BaseValue);
                // Only positive exposures count. A holding with none reports the backed cash in
                // its own currency.
                if (exposures.Count == 0 || exposureTotal <= 1e-12) { yield return (asset.Currency, backed); continue; }
                foreach (var e in exposures)
                    yield return (e.Currency, backed * e.BaseValue / exposureTotal);
            }
        }
    }

    /// <summary>The fraction of the linked pools a linked liability voids under
    /// the holdings-based allocation.</summary>
    public static double Share(AlvirioLinkedLiabilityProfile profile, string liabilityId)
    {
        // This returns 0 when nothing is effectively linked or when the id is not in the profile.
        // Otherwise the shares of all linked liabilities sum to 1.
        var total = profile.Liabilities.Sum(x => x.EffectiveLinkedAmount);
        if (total <= 1e-12) return 0;
        var record = profile.Liabilities.FirstOrDefault(x => x.Id.Equals(liabilityId, StringComparison.OrdinalIgnoreCase));
        return record == null ? 0 : record.EffectiveLinkedAmount / total;
    }
}
