using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Keeps unit-linked policy value tracking each scenario, anchored at the base calculation.</summary>
internal static class ScenarioLinkedLiabilities
{
    /// <summary>
    /// Whether anything in the model responds to investment returns through policyholder value: a linked
    /// liability, an asset-share product, or a liability the reporting identification treats as linked.
    /// A model with none produces identical figures under every scenario.
    /// </summary>
    public static bool Applies(RunModel run)
    {
        if (AlvirioLinkedLiabilities.AnyLinked(run) || run.Liabilities.Any(LiabilityProductModel.HasAssetShare)) return true;
        var identification = new Identification(run);
        return run.Liabilities.Any(x => identification.LinkedShare(x) > 0d);
    }

    public static bool MovesWithRates(RunModel run) =>
        run.Liabilities.Any(x => LiabilityProductModel.ValuedOnUnits(x) || LiabilityProductModel.HasAssetShare(x));

    /// <summary>The identification the reserve path is anchored to, when there is one to anchor to.</summary>
    /// <remarks>
    /// Combines the unit anchor taken from the reporting identification with the per-liability asset-share
    /// backing; asset-share entries are added to an existing unit anchor, or form an anchor of their own.
    /// </remarks>
    public static ScenarioLinkedUnitsAnchor? Anchor(RunModel run, CalculationPackage basePackage)
    {
        var anchor = UnitsAnchor(run, basePackage);
        var assetShares = AssetShares(run, basePackage);
        if (assetShares.Count == 0) return anchor;
        if (anchor is null) return new() { AssetShares = assetShares };
        // Asset-share entries overwrite any unit-anchor entry with the same liability id.
        foreach (var (id, share) in assetShares) anchor.AssetShares[id] = share;
        return anchor;
    }

    /// <summary>
    /// The asset-share scenarios the reporting identification does not cover.
    /// </summary>
    /// <remarks>
    /// Keyed per liability rather than drawn as one pooled share: each liability keeps the holdings linked to it
    /// (or every holding when none is linked), the backing those holdings had in the base calculation, and the
    /// exchange rate at that point.
    /// </remarks>
    private static Dictionary<string, (HashSet<string>? Holdings, double Backing, double Rate)> AssetShares(
        RunModel run, CalculationPackage basePackage)
    {
        var shares = new Dictionary<string, (HashSet<string>?, double, double)>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in run.Liabilities.Where(LiabilityProductModel.HasAssetShare))
        {
            // The first entry for a liability id wins. Liabilities with no usable positive rate to
            // the reporting currency get no anchor and are never re-priced.
            if (shares.ContainsKey(liability.Id)
                || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0d) continue;
            var declared = run.Assets.Where(a => !a.LookThroughOnly
                && a.LinkedLiabilityId.Equals(liability.Id, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Null means every holding backs the liability, because Backing treats null as no
            // filter.
            var holdings = declared.Count > 0 ? declared : null;
            var backing = Backing(basePackage.Assets, holdings);
            // A backing too small to divide by is skipped, so Apply never divides by near zero.
            if (backing > 1e-12) shares[liability.Id] = (holdings, backing, rate);
        }
        return shares;
    }

    private static double Backing(IEnumerable<AssetResult> assets, HashSet<string>? holdings) =>
        assets.Where(a => holdings is null || holdings.Contains(a.Id))
            .Sum(a => double.IsFinite(a.BaseValue) ? a.BaseValue : 0d);

    private static ScenarioLinkedUnitsAnchor? UnitsAnchor(RunModel run, CalculationPackage basePackage)
    {
        var identification = new Identification(run);
        // With nothing identified as linked and no linked liabilities, there is no unit anchor at
        // all.
        if (!run.Liabilities.Any(x => identification.LinkedShare(x) > 0d) && !AlvirioLinkedLiabilities.AnyLinked(run)) return null;
        var reported = basePackage.Assets
            .Select(a => (a.Id, Unit: identification.UnitShare(a.Id)))
            .Where(x => x.Unit is > 0)
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Unit!.Value, StringComparer.OrdinalIgnoreCase);
        var blocks = AlvirioLinkedLiabilities.Blocks(run, basePackage.Liabilities, identification.LinkedShare, reported);
        if (blocks.Count == 0) return null;
        // Where any block has members, the book is measured and allocated holding by holding against each
        // holding's own base value. Otherwise the pooled allocation is used, anchored by the reported unit
        // shares, or by every holding in full when none is reported.
        if (blocks.Any(b => b.Holdings is not null)) return ByBlock(run, basePackage, blocks, reported);
        var shares = reported.Count > 0 ? reported : basePackage.Assets
            .GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, _ => 1d, StringComparer.OrdinalIgnoreCase);
        var baseSegregated = AlvirioLinkedLiabilities.Allocate(run, basePackage.Liabilities, Units(basePackage.Assets, shares), identification.LinkedShare);
        // An inactive base allocation leaves no anchor, so scenarios keep the base figures.
        if (!baseSegregated.Active) return null;
        var liabilities = new Dictionary<string, (double Amount, double Rate)>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in baseSegregated.Liabilities)
        {
            // Duplicate ids keep their first amount, and an unusable rate drops the liability from
            // re-pricing.
            if (liabilities.ContainsKey(liability.Id)
                || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0) continue;
            liabilities[liability.Id] = (liability.EffectiveLinkedAmount, rate);
        }
        return new()
        {
            UnitShares = shares,
            BaseUnits = Units(basePackage.Assets, shares),
            Liabilities = liabilities,
            Identified = reported.Count > 0,
        };
    }

    /// <summary>
    /// Anchors the reserve per member holding rather than through one pooled share for the whole bucket.
    /// </summary>
    /// <remarks>
    /// Each holding's share blends the block weight on its equity-linked part with the weight on the rest of
    /// its base value, so every liability is held on its own shares of the holdings behind it.
    /// </remarks>
    private static ScenarioLinkedUnitsAnchor? ByBlock(
        RunModel run, CalculationPackage basePackage, IReadOnlyList<AlvirioLinkedLiabilities.Block> blocks,
        Dictionary<string, double> identified)
    {
        var baseSegregated = AlvirioLinkedLiabilities.AllocateByHoldings(blocks, basePackage.Assets,
            identified.Count > 0 ? identified : null);
        if (!baseSegregated.Active) return null;
        var assets = basePackage.Assets.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var blockUnits = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        var liabilities = new Dictionary<string, (double Amount, double Rate)>(StringComparer.OrdinalIgnoreCase);
        var unitShares = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in baseSegregated.Liabilities)
        {
            if (liabilities.ContainsKey(liability.Id)
                || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0) continue;
            var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var (assetId, (withBlock, withoutAttributed)) in liability.Weights)
            {
                if (!assets.TryGetValue(assetId, out var asset)) continue;
                var value = double.IsFinite(asset.BaseValue) ? Math.Max(0d, asset.BaseValue) : 0d;
                if (value <= 1e-15) continue;
                var linked = asset.EquityType1Exposure + asset.EquityType2Exposure;
                // Clamping keeps the linked part between 0 and the holding's value, so the blend
                // stays a weighted average of the two weights.
                var linkedValue = double.IsFinite(linked) ? Math.Clamp(linked, 0d, value) : 0d;
                // Blends the block weight on the equity-linked part with the other weight on the
                // rest. Example: value 100, linked 40, weights 0.8 and 0.5: (0.8×40 + 0.5×60)/100
                // = 0.62.
                var share = (withBlock * linkedValue + withoutAttributed * (value - linkedValue)) / value;
                if (share <= 0) continue;
                weights[assetId] = share;
                // The pooled unit share is set to 1 to mark the holding as part of the book; the
                // actual weighting sits in blockUnits.
                unitShares[assetId] = 1d;
            }
            blockUnits[liability.Id] = weights;
            liabilities[liability.Id] = (liability.EffectiveLinkedAmount, rate);
        }
        return new()
        {
            UnitShares = unitShares,
            BaseUnits = baseSegregated.Liabilities.Sum(x => x.EffectiveLinkedAmount),
            Liabilities = liabilities,
            Identified = identified.Count > 0,
            BlockUnits = blockUnits,
            ValuedOnUnits = run.Liabilities.Where(LiabilityProductModel.ValuedOnUnits).Select(x => x.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
        };
    }

    public static double Units(
        IEnumerable<AssetResult> assets,
        IReadOnlyDictionary<string, double> shares)
        => assets.Sum(a => shares.TryGetValue(a.Id, out var share) && double.IsFinite(a.BaseValue)
            ? share * Math.Max(0d, a.BaseValue) : 0d);

    public static void Apply(RunModel run, IReadOnlyList<AssetResult> scenarioAssets)
    {
        var anchor = run.ScenarioLinkedUnits;
        if (anchor is null) return;
        foreach (var liability in run.Liabilities)
        {
            // Only liabilities with an asset-share anchor and a positive rate are priced here. The
            // others keep whatever change they already had.
            if (!anchor.AssetShares.TryGetValue(liability.Id, out var tile)
                || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0) continue;
            try
            {
                // Scenario backing over base backing, each first divided by its own exchange rate.
                // Example: base backing 200 at rate 2 gives 100; scenario backing 330 at rate 3
                // gives 110; the ratio is 1.1. A base backing of zero never reaches here, because
                // AssetShares keeps only entries above 1e-12.
                var backing = (Backing(scenarioAssets, tile.Holdings) / rate) / (tile.Backing / tile.Rate);
                var detail = LiabilityProductModel.ProjectLinked(run, liability, CurveScenario.Base, 1)
                    .Linked!;
                // Only the terminal bonus responds to the backing ratio. The change is taken
                // against the unshocked terminal bonus, so a ratio of 1 gives no change.
                var change = detail.TerminalBonusAt(Math.Max(0d, backing)) - detail.TerminalBonus;
                liability.ScenarioUnitsChange = double.IsFinite(change) ? change : 0d;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
            {
                liability.ScenarioUnitsChange = 0d;
            }
        }
        // Asset-share changes are already written above. With no unit base left to divide by, the
        // unit re-pricing stops here.
        if (anchor.BaseUnits <= 1e-12) return;
        // Block members are priced holding by holding, each on its own anchored share. Liabilities valued on
        // units follow the scenario assets; the others use the non-rate scenario assets when present. Each is
        // netted against its own start value, so the base point's value equals its starting value.
        if (anchor.BlockUnits is { } blockUnits)
        {
            foreach (var liability in run.Liabilities)
            {
                if (!anchor.Liabilities.TryGetValue(liability.Id, out var intro)
                    || !blockUnits.TryGetValue(liability.Id, out var shares)
                    || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0) continue;
                var holdings = anchor.ValuedOnUnits.Contains(liability.Id)
                    ? scenarioAssets : (anchor.NonRateScenarioAssets ?? scenarioAssets);
                // The start value is restated at today's rate: amount × current rate / base rate.
                // Example: amount 100 at base rate 1.2 and rate now 1.5 gives 125. Scenario units
                // of 130 then give a change of 5, which becomes 5 / 1.5 ≈ 3.33 in liability
                // currency.
                var change = Units(holdings, shares) - intro.Amount * rate / intro.Rate;
                liability.ScenarioUnitsChange = double.IsFinite(change) ? change / rate : 0d;
            }
            return;
        }
        // Ratio of scenario unit value to base unit value. Example: base units 500 and scenario
        // units 550 give 1.1. Precomputed non-rate units take precedence when present.
        var movement = (anchor.NonRateScenarioUnits ?? Units(scenarioAssets, anchor.UnitShares)) / anchor.BaseUnits;
        if (!double.IsFinite(movement)) return;
        foreach (var liability in run.Liabilities)
        {
            if (!anchor.Liabilities.TryGetValue(liability.Id, out var introduced)
                || !FxConverter.TryRate(run, liability.Currency, run.ReportingCurrency, out var rate) || rate <= 0) continue;
            // The movement less the pure exchange effect, scaled by the base amount. Example:
            // amount 100, movement 1.1, rate unchanged: 100 × (1.1 − 1) = 10, then divided by the
            // rate.
            var change = introduced.Amount * (movement - rate / introduced.Rate);
            liability.ScenarioUnitsChange = double.IsFinite(change) ? change / rate : 0d;
        }
    }

    private sealed class Identification
    {
        private readonly HashSet<string> _linkedBlocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _unitShares = new(StringComparer.OrdinalIgnoreCase);
        public Identification(RunModel run)
        {
            // Each reporting framework may flag a liability as linked. Any single flag is enough.
            foreach (var row in run.Sam?.Liabilities ?? [])
                if (SamItemCatalog.NormalizeProduct(row.Product) == "Linked") _linkedBlocks.Add(row.LiabilityId);
            foreach (var row in run.Sst?.Liabilities ?? [])
                if (SstItemCatalog.NormalizeBusiness(row.Business) == "Life — unit-linked") _linkedBlocks.Add(row.LiabilityId);
            foreach (var row in run.SgRbc?.Liabilities ?? [])
                if (SgRbcItemCatalog.IsInvestmentLinkedFund(SgRbcItemCatalog.NormalizeFund(row.Fund))) _linkedBlocks.Add(row.LiabilityId);
            foreach (var row in run.Cross?.Liabilities ?? [])
                if (CrossItemCatalog.NormalizeAccount(row.Account) == "Unit-linked") _linkedBlocks.Add(row.LiabilityId);
            foreach (var asset in run.SgRbc?.Assets ?? [])
                if (SgRbcItemCatalog.IsInvestmentLinkedFund(SgRbcItemCatalog.NormalizeFund(asset.Fund))) _unitShares[asset.AssetId] = 1;
            foreach (var asset in run.Sst?.Assets ?? [])
                if (SstItemCatalog.NormalizeAssetTreatment(asset.Treatment) == "Unit-linked backing") _unitShares[asset.AssetId] = 1;
            foreach (var asset in run.Cross?.Assets ?? [])
                if (CrossItemCatalog.NormalizeAccount(asset.Account) == "Unit-linked") _unitShares[asset.AssetId] = 1;
            // Explicit fractional shares are read last, so they override the all-or-nothing flags
            // set above for the same asset. Values are clamped to the range 0 to 1.
            foreach (var asset in run.Sam?.Assets ?? [])
                if (asset.PolicyholderShare is { } share && double.IsFinite(share)) _unitShares[asset.AssetId] = Math.Clamp(share, 0, 1);
            foreach (var asset in run.SgRbc?.Assets ?? [])
                if (asset.UnitReserveShare is { } share && double.IsFinite(share)) _unitShares[asset.AssetId] = Math.Clamp(share, 0, 1);
        }
        /// <summary>
        /// An explicit market sensitivity wins, clamped to the range 0 to 1. Otherwise a flagged
        /// liability counts as fully linked, unless it is valued on units.
        /// </summary>
        public double LinkedShare(LiabilityInput liability) => liability.AlvirioMarketSensitivity > 0
            ? Math.Clamp(liability.AlvirioMarketSensitivity, 0, 1)
            : !LiabilityProductModel.ValuedOnUnits(liability) && _linkedBlocks.Contains(liability.Id) ? 1d : 0d;
        public double? UnitShare(string assetId) => _unitShares.TryGetValue(assetId, out var share) ? share : null;
    }
}
