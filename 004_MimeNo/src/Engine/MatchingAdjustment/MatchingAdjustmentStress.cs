/*
 * Computes how the matching adjustment (MA) of each MA portfolio moves when asset spreads widen,
 * with portfolios formed by grouping liabilities on their portfolio name. ApplyScenarioMove turns
 * per-asset scenario spread shocks into one MA change per portfolio. It adds that change to each
 * liability in the portfolio and records it in run.ScenarioMatchingAdjustmentChanges.
 * ApplySpreadStress later reads those records, derives a spread-stress MA change from each asset's
 * spread stress and reduction factor, and revalues the liabilities at the raised rate to report
 * the best estimate offset. Both paths use Portfolios for membership, Exclusion for eligibility
 * and Combine for the weighted average and the cap on highly predictable assets.
 */
using MimeNo.Models;

namespace MimeNo.Engine.MatchingAdjustment;

public static class MatchingAdjustmentStress
{
    /// <summary>
    /// Indexed by credit quality step 0 to 6. The MA change is (1 - factor) times the spread
    /// increase, so steps 4 to 6, at 1.00, give no MA change.
    /// </summary>
    private static readonly double[] Factors = [0.45, 0.50, 0.60, 0.75, 1.00, 1.00, 1.00];

    public const string ScenarioScalar = "MatchingAdjustmentInScenarios";

    /// <summary>
    /// Checks are taken in order and the first match wins. A step outside 0 to 6 counts as unrated,
    /// and unrated assets take 1.00 unless an infrastructure rule matched first.
    /// </summary>
    public static (double Factor, string Rule) ReductionFactor(int cqs, string? spreadTreatment)
    {
        string treatment = (spreadTreatment ?? string.Empty).Trim();
        bool rated = cqs >= 0 && cqs <= 6;

        if (treatment.StartsWith("Qualifying infrastructure project", StringComparison.OrdinalIgnoreCase))
        {
            return (1.00, "Qualifying infrastructure asset: 100%");
        }

        // An infrastructure corporate asset rated at any step other than 3 falls through to the
        // table below.
        if (treatment.StartsWith("Qualifying infrastructure corporate", StringComparison.OrdinalIgnoreCase) && (cqs == 3 || !rated))
        {
            return (1.00, "Qualifying infrastructure corporate asset at credit quality step 3: 100%");
        }

        if (!rated)
        {
            return (1.00, "No credit assessment by a nominated ECAI: 100%");
        }

        // Example: cqs 2 gives (0.60, "Credit quality step 2: 60%").
        return (Factors[cqs], $"Credit quality step {cqs}: {Factors[cqs] * 100.0:0}%");
    }

    public static string BasisOf(RunModel run)
    {
        // Any non-default Regime value counts as EU. The UK basis is the only one that applies the
        // highly predictable cap in Combine.
        return run.Regime != default(Regime) ? "EU" : "UK";
    }

    public static bool MovesInScenarios(RunModel run)
    {
        double? switch_ = SolvencyIiCapitalRules.OptionalScalar(run, ScenarioScalar);
        // A missing scalar leaves the MA moving; only a value of zero, within 1e-12, switches it
        // off.
        return switch_ == null || Math.Abs(switch_.Value) > 1e-12;
    }

    /// <summary>
    /// Returns the first reason that applies, or null when the asset counts toward the portfolio's
    /// MA. The order of the checks decides which reason is shown.
    /// </summary>
    public static string? Exclusion(AssetInput asset, AssetResult result, string basis)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(result);
        if (asset.IsFund || asset.LookThroughOnly)
        {
            return "Held through a fund.";
        }

        if (!InputCatalog.IsFixedIncomeAsset(asset.AssetClass))
        {
            return "Not a fixed-income asset.";
        }

        if (asset.IsFloating)
        {
            return "Floating-rate: an MA portfolio needs fixed cash flows.";
        }

        // The negated comparison also excludes a NaN value.
        if (!(result.BaseValue > 0.0))
        {
            return "No positive market value.";
        }

        // Under the EU basis, highly predictable assets never reach Combine, so the cap there has
        // nothing to act on.
        if (basis == "EU" && asset.MaHighlyPredictable)
        {
            return "Highly predictable cash flows: not eligible under the EU rules.";
        }

        return null;
    }

    public readonly record struct Contribution(double Weight, double ChangeBp, bool HighlyPredictable);

    public static (double ChangeBp, bool Capped) Combine(IReadOnlyCollection<Contribution> contributions, string basis, double cap)
    {
        ArgumentNullException.ThrowIfNull(contributions);
        // Negative weights count as zero, both here and in the sums below.
        double totalWeight = contributions.Sum(x => Math.Max(0.0, x.Weight));
        if (!(totalWeight > 0.0))
        {
            return (0.0, false);
        }

        double withReduction = contributions.Where(x => !x.HighlyPredictable).Sum(x => Math.Max(0.0, x.Weight) * x.ChangeBp);
        double reduced = contributions.Where(x => x.HighlyPredictable).Sum(x => Math.Max(0.0, x.Weight) * x.ChangeBp);
        bool capped = false;
        if (basis == "UK" && reduced > 0.0 && cap < 1.0)
        {
            // Limits the highly predictable part of the numerator to the share cap of the total.
            // Example: cap 0.10 and withReduction 90 give a ceiling of 0.10 / 0.90 × 90 = 10, so a
            // reduced value of 25 becomes 10, which is 10% of 100.
            double ceiling = Math.Max(0.0, cap / (1.0 - cap) * Math.Max(0.0, withReduction));
            if (reduced > ceiling + 1e-12)
            {
                reduced = ceiling;
                capped = true;
            }
        }

        // The divisor keeps the full weight of the highly predictable assets even when their
        // contribution was capped.
        return ((withReduction + reduced) / totalWeight, capped);
    }

    internal sealed record Members(string Name, List<(AssetInput Asset, AssetResult Result)> Assets, List<LiabilityInput> Liabilities);

    internal static List<Members> Portfolios(RunModel run, IReadOnlyList<AssetResult> assets)
    {
        // When asset ids repeat, ignoring case, the first result wins.
        Dictionary<string, AssetResult> results = assets.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Only liabilities with a portfolio name and a non-zero MA rate form portfolios, so a
        // group of assets with no such liability is never returned. Portfolios come back sorted by
        // name, and assets without a result are left out.
        return run.Liabilities.Where(l => l.MaPortfolio.Length > 0 && SolvencyIiCapitalRules.MatchingAdjustmentRate(run, l) != 0.0).GroupBy(l => l.MaPortfolio, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => new Members(g.First().MaPortfolio, [.. run.Assets.Where(a => a.MaPortfolio.Equals(g.Key, StringComparison.OrdinalIgnoreCase) && results.ContainsKey(a.Id)).Select(a => (a, results[a.Id]))], [.. g])).ToList();
    }

    internal static double Cap(RunModel run)
    {
        // Falls back to 0.10 when no cap is given, or when the value is NaN or infinite. Other
        // values are clamped to 0 to 1.
        double cap = run.MatchingAdjustment?.HighlyPredictableBenefitCap ?? 0.10;
        return double.IsFinite(cap) ? Math.Clamp(cap, 0.0, 1.0) : 0.10;
    }

    internal static void ApplyScenarioMove(RunModel run, IReadOnlyList<AssetResult> assets)
    {
        ArgumentNullException.ThrowIfNull(run);
        Dictionary<string, double>? shocks = run.ScenarioSpreadShocks;
        // A non-null change map means the move was already applied. Returning early keeps a second
        // call from adding the change to MatchingAdjustmentBp twice.
        if (run.ScenarioMatchingAdjustmentChanges != null || shocks == null || shocks.Count == 0)
        {
            return;
        }

        // The map is set before the enable checks, so a disabled run is also marked as done and
        // ends with an empty map.
        run.ScenarioMatchingAdjustmentChanges = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run) || !MovesInScenarios(run))
        {
            return;
        }

        string basis = BasisOf(run);
        double cap = Cap(run);
        foreach (Members portfolio in Portfolios(run, assets))
        {
            List<Contribution> contributions = [];
            foreach ((AssetInput input, AssetResult result) in portfolio.Assets)
            {
                if (Exclusion(input, result, basis) != null)
                {
                    continue;
                }

                // Shocks are stored as decimals and converted to basis points here. An asset with
                // no shock contributes zero but still adds its weight.
                double shockBp = shocks.TryGetValue(input.Id, out double value) ? value * 10000.0 : 0.0;
                // Under the EU basis, spread shocks on steps 4 to 6 do not pass into the MA.
                if (basis == "EU" && result.Cqs is >= 4 and <= 6)
                {
                    shockBp = 0.0;
                }

                // No reduction factor is applied here; the whole scenario shock is averaged,
                // weighted by value times spread duration.
                contributions.Add(new Contribution(result.BaseValue * Math.Max(0.0, result.SpreadRiskDuration), shockBp, input.MaHighlyPredictable));
            }

            double change = Combine(contributions, basis, cap).ChangeBp;
            if (Math.Abs(change) < 1e-12)
            {
                continue;
            }

            foreach (LiabilityInput liability in portfolio.Liabilities)
            {
                // A null MA counts as zero before the change is added.
                liability.MatchingAdjustmentBp = (liability.MatchingAdjustmentBp ?? 0.0) + change;
                run.ScenarioMatchingAdjustmentChanges[liability.Id] = change;
            }
        }
    }

    /// <summary>
    /// Builds a row for every asset, including excluded ones, but only included assets feed
    /// Combine. The returned count is the number of included assets.
    /// </summary>
    public static (List<MatchingAdjustmentStressAssetRow> Rows, int IncludedCount, double ChangeBp, bool Capped) SpreadStressChange(IEnumerable<(AssetInput Input, AssetResult Result)> assets, string basis, double cap, IReadOnlyDictionary<string, double>? scenarioShocks = null)
    {
        ArgumentNullException.ThrowIfNull(assets);
        List<MatchingAdjustmentStressAssetRow> rows = [];
        List<Contribution> contributions = [];
        foreach ((AssetInput input, AssetResult result) in assets)
        {
            string? exclusion = Exclusion(input, result, basis);
            double durationYears = Math.Max(0.0, result.SpreadRiskDuration);
            double stress = Math.Max(0.0, result.SpreadStress);
            // Example: a stress of 0.05 over a duration of 5 years gives 0.01, or 100 bp. A zero
            // duration gives 0.
            double increaseBp = durationYears > 1e-9 ? stress / durationYears * 10000.0 : 0.0;
            (double factor, string rule) = ReductionFactor(result.Cqs, input.SpreadTreatment);
            // With step 1 (factor 0.50), that 100 bp increase becomes a 50 bp MA change.
            double changeBp = (1.0 - factor) * increaseBp;
            double weight = Math.Max(0.0, result.BaseValue) * durationYears;
            if (exclusion == null)
            {
                contributions.Add(new Contribution(weight, changeBp, input.MaHighlyPredictable));
            }

            rows.Add(new MatchingAdjustmentStressAssetRow
            {
                AssetId = input.Id,
                Name = string.IsNullOrWhiteSpace(input.Name) ? input.Id : input.Name,
                Cqs = result.Cqs,
                SpreadTreatment = input.SpreadTreatment,
                HighlyPredictable = input.MaHighlyPredictable,
                Included = exclusion == null,
                MarketValue = result.BaseValue,
                SpreadDuration = durationYears,
                Weight = exclusion == null ? weight : 0.0,
                StressFactor = stress,
                SpreadIncreaseBp = increaseBp,
                ReductionFactor = factor,
                ReductionFactorRule = rule,
                MaChangeBp = changeBp,
                ScenarioSpreadChangeBp = scenarioShocks != null && scenarioShocks.TryGetValue(input.Id, out double appliedShock) ? appliedShock * 10000.0 : 0.0,
                Note = exclusion ?? string.Empty
            });
        }

        (double change, bool capped) = Combine(contributions, basis, cap);
        return (rows, contributions.Count, change, capped);
    }

    internal static List<MatchingAdjustmentStressResult> ApplySpreadStress(RunModel run, CalculationPackage package, CurveSet? curves)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        // When liability ids repeat, the first input wins.
        Dictionary<string, LiabilityInput> liabilitiesById = run.Liabilities.GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double>? scenarioChanges = run.ScenarioMatchingAdjustmentChanges;
        double changeBpWeighted = 0.0, weightSum = 0.0;
        foreach (LiabilityResult liability in package.Liabilities)
        {
            if (!liabilitiesById.TryGetValue(liability.Id, out LiabilityInput? input))
            {
                continue;
            }

            liability.MaPortfolio = input.MaPortfolio;
            liability.MatchingAdjustmentBp = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, input) * 10000.0;
            // Reads the changes that ApplyScenarioMove stored. If it has not run, every change is
            // zero.
            liability.MatchingAdjustmentScenarioChangeBp = scenarioChanges != null && scenarioChanges.TryGetValue(liability.Id, out double change) ? change : 0.0;
            if (Math.Abs(liability.MatchingAdjustmentScenarioChangeBp) > 0.0)
            {
                // The summary change is a weighted average over the liabilities that moved, each
                // weighted by the absolute value of its base best estimate.
                changeBpWeighted += Math.Abs(liability.BaseBel) * liability.MatchingAdjustmentScenarioChangeBp;
                weightSum += Math.Abs(liability.BaseBel);
            }
        }

        package.Summary.MatchingAdjustmentScenarioChangeBp = weightSum > 0.0 ? changeBpWeighted / weightSum : 0.0;
        List<MatchingAdjustmentStressResult> results = [];
        // The summary scenario change above is still set for disabled runs; only the spread-stress
        // part is skipped.
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run))
        {
            package.Summary.MatchingAdjustmentSpreadOffset = 0.0;
            return results;
        }

        string basis = BasisOf(run);
        double cap = Cap(run);
        var liabilityResults = package.Liabilities.GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (Members portfolio in Portfolios(run, package.Assets))
        {
            var notes = new List<string>();
            (List<MatchingAdjustmentStressAssetRow> rows, int included, double changeBp, bool capped) = SpreadStressChange(portfolio.Assets, basis, cap, run.ScenarioSpreadShocks);
            if (included == 0)
            {
                // The first message covers a portfolio with no assets at all; the second covers
                // one where every asset was excluded.
                notes.Add(portfolio.Assets.Count == 0 ? "No assets of the portfolio (MA_Portfolio on the Assets tab): its matching adjustment does not move in the spread risk scenario." : "No asset of the portfolio counts (see the assets): its matching adjustment does not move in the spread risk scenario.");
            }

            if (capped)
            {
                notes.Add("The change from assets with highly predictable cash flows is limited by the cap on their share of the matching adjustment benefit.");
            }

            double best = 0.0, stressBest = 0.0, offset = 0.0;
            double rateWeighted = 0.0, scenarioWeighted = 0.0, denominator = 0.0;
            List<string> ids = [];
            foreach (LiabilityInput input in portfolio.Liabilities)
            {
                if (!liabilityResults.TryGetValue(input.Id, out LiabilityResult? result))
                {
                    continue;
                }

                ids.Add(input.Id);
                double ratePerYear = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, input);
                double valueChange = 0.0;
                // A zero change skips both present value calls and leaves valueChange at 0.
                if (Math.Abs(changeBp) > 1e-12)
                {
                    List<Cashflow> cashflows = SolvencyCalculationEngine.BaseLiabilityCashflows(run, input);
                    double fx = result.FxRateToBase;
                    double basePv = PresentValue.LiabilityPv(cashflows, curves!, run.Regime, input.Currency, false, CurveScenario.Base, ratePerYear) * fx;
                    double shockPv = PresentValue.LiabilityPv(cashflows, curves!, run.Regime, input.Currency, false, CurveScenario.Base, ratePerYear + changeBp / 10000.0) * fx;
                    // Both values are discounted at the same rate except for the added MA change,
                    // and both are converted at the liability's FX rate. A wider MA lowers the
                    // present value, so a positive change gives a positive valueChange.
                    valueChange = basePv - shockPv;
                }

                // Only the share not covered by reinsurance counts toward the offset; the share is
                // clamped to 0 to 1.
                double offsetNetRi = valueChange * (1.0 - Math.Clamp(result.ReinsuranceShare, 0.0, 1.0));
                result.MatchingAdjustmentSpreadStressChangeBp = changeBp;
                result.SpreadStressBel = result.BaseBel - valueChange;
                result.MatchingAdjustmentSpreadOffset = offsetNetRi;
                best += result.BaseBel;
                stressBest += result.SpreadStressBel;
                offset += offsetNetRi;
                // Uses the MatchingAdjustmentBp and scenario change set on the same results in the
                // first loop, so that loop must run first.
                rateWeighted += Math.Abs(result.BaseBel) * result.MatchingAdjustmentBp;
                scenarioWeighted += Math.Abs(result.BaseBel) * result.MatchingAdjustmentScenarioChangeBp;
                denominator += Math.Abs(result.BaseBel);
            }

            results.Add(new MatchingAdjustmentStressResult
            {
                Portfolio = portfolio.Name,
                Basis = basis,
                AssetCount = portfolio.Assets.Count,
                IncludedAssetCount = included,
                LiabilityCount = ids.Count,
                AssetValue = portfolio.Assets.Where(x => Exclusion(x.Asset, x.Result, basis) == null).Sum(x => x.Result.BaseValue),
                AssetSpreadLoss = portfolio.Assets.Sum(x => x.Result.SpreadScr),
                MaBp = denominator > 0.0 ? rateWeighted / denominator : 0.0,
                ScenarioChangeBp = denominator > 0.0 ? scenarioWeighted / denominator : 0.0,
                SpreadStressChangeBp = changeBp,
                HighlyPredictableCapApplied = capped,
                BestEstimate = best,
                SpreadStressBestEstimate = stressBest,
                Offset = offset,
                Assets = rows,
                LiabilityIds = ids,
                Notes = notes
            });
        }

        package.Summary.MatchingAdjustmentSpreadOffset = results.Sum(x => x.Offset);
        // Returns one result per portfolio from Portfolios; the summary offset is the sum of their
        // net offsets.
        return results;
    }
}
