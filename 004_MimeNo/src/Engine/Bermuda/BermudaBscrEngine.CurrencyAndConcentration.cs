/*
 * Computes the currency-risk summary and the concentration charge for the Bermuda BSCR output, and
 * builds the base-scenario run used for interest revaluation. ApplyCurrencySummary combines the
 * portfolio currency risk with a gross sum of row-level currency charges. RefreshCurrencyRisk
 * reruns that summary on an existing output and then the market aggregation. ApplyConcentration
 * turns asset, look-through and derivative exposures into fragments, ranks issuer groups by
 * charge, records every group in the workpapers and charges only the top ten on the output rows.
 * CalculateBermudaFullCurveRevaluation values interest-sensitive items on the run produced by
 * CreateInterestRevaluationRun, skipping currencies without curve coverage.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

public sealed partial class BermudaBscrEngine
{
    private static void ApplyCurrencySummary(RunModel run, BermudaBscrCalculationPackage output)
    {
        var s = output.Summary;
        // The out value is used only when the portfolio calculation reports success; otherwise the
        // headline risk is forced to 0 and the warning feeds the dashboard note below.
        s.CurrencyRiskAvailable = TryPortfolioCurrencyRisk(run, output, out var value, out var warning);
        s.CurrencyRisk = s.CurrencyRiskAvailable ? value : 0;
        s.CurrencyRiskHasCalculatedRows = s.CurrencyRiskAvailable;
        // Gathers the currency charge of every applicable asset, liability, derivative and
        // securities financing row, including rows whose charge is null.
        var all = output.Assets.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge)
            .Concat(output.Liabilities.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge))
            .Concat(output.Derivatives.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge))
            .Concat(output.SecuritiesFinancingTransactions.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge))
            .ToArray();
        // Only non-null finite charges count; any applicable row left out marks the gross figure
        // as partial.
        var defined = all.Where(x => x.HasValue && double.IsFinite(x!.Value)).ToArray();
        s.GrossCurrencySensitivityIsPartial = defined.Length != all.Length;
        // With no applicable rows the gross is 0; with applicable rows but none defined it is
        // null. Otherwise negative charges are floored at zero, so charges of 5, -3 and 2 give 7.
        s.GrossCurrencySensitivity = defined.Length == 0
            ? (all.Length == 0 ? 0 : null)
            : defined.Sum(x => Math.Max(0, x!.Value));
        // A sum of finite values can still overflow to infinity; that case is reported as null and
        // partial.
        if (s.GrossCurrencySensitivity is { } grossValue && !double.IsFinite(grossValue))
        {
            s.GrossCurrencySensitivity = null;
            s.GrossCurrencySensitivityIsPartial = true;
        }
        // When available, the note names the fallback factor, or reports no net shortfall when the
        // risk is about zero but gross sensitivity is positive (a null gross compares false). When
        // unavailable, the warning is extended if a pre-allocation FX stress amount exists.
        s.CurrencyRiskDashboardNote = s.CurrencyRiskAvailable
            ? (s.CurrencyRiskDetails.FallbackFactorUsed
                ? "Fallback 10% capital-allocation factor: enter the ECR history or a factor on the BMA sheet"
                : (s.CurrencyRisk <= 1e-12 && s.GrossCurrencySensitivity > 1e-12 ? "No net currency shortfall" : string.Empty))
            : warning + (s.NetFxStressBeforeProxy is not null
                ? " The displayed amount is the calculated FX stress before capital allocation, not final currency BSCR."
                : "");
    }

    /// <summary>
    /// Reruns the currency summary and then the market aggregation on an already calculated output,
    /// in that order. A reporting currency that differs from the stored one, compared
    /// case-insensitively, is refused with an exception.
    /// </summary>
    public static void RefreshCurrencyRisk(RunModel run, BermudaBscrCalculationPackage output)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(output);
        if (!string.Equals(run.ReportingCurrency, output.Summary.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Reporting currency changed; run a full calculation before refreshing proxy inputs.");
        ApplyCurrencySummary(run, output);
        AggregateMarketSummary(output.Summary);
    }

    /// <summary>
    /// Builds concentration fragments of owner, group, category, rating, value and factor from
    /// assets and derivatives, ranks groups by total charge, and writes the results to the
    /// workpapers and output rows.
    /// </summary>
    private static void ApplyConcentration(
        RunModel run,
        CalculationPackage shared,
        CalculationPackage valuation,
        BermudaBscrCalculationPackage output,
        IReadOnlyDictionary<string, BermudaItemOverrideInput> overrides)
    {
        var fragments = new List<ConcentrationFragment>();
        // Valuation results are matched to run items by id case-insensitively; duplicate ids make
        // ToDictionary throw.
        var assetsById = valuation.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var item in run.Assets.Where(x => !x.LookThroughOnly))
        {
            // An override with Include set to false drops the asset; otherwise the override,
            // possibly null, is passed on to classification below.
            if (TryOverride(overrides, "Asset", item.Id, out var ov) && ov.Include == false) continue;
            // Assets without a valuation result or with a non-positive base value contribute
            // nothing.
            if (!assetsById.TryGetValue(item.Id, out var result) || result.BaseValue <= 0) continue;
            // A fund is split into its look-through holdings unless the override classifies it
            // whole or it is a rated money market fund; each positive holding then forms its own
            // fragment.
            if (item.IsFund && result.LookThroughExposures.Count > 0 && !ClassifiesWhole(ov) && !RatedMoneyMarketFund(run, item, result))
            {
                foreach (var look in result.LookThroughExposures.Where(x => x.BaseValue > 0))
                {
                    var c = ClassifyFundExposure(look);
                    if (!c.ConcentrationEligible || c.Factor <= 0) continue;
                    // The group falls back from issuer group to issuer, reference name and
                    // reference id; a holding with none of these is dropped.
                    var group = FirstNonBlank(look.IssuerGroup, look.Issuer, look.ReferenceName, look.ReferenceId);
                    if (!string.IsNullOrWhiteSpace(group)) fragments.Add(new("Asset", item.Id, group, c.AssetCategory, c.BscrRating, look.BaseValue, c.Factor));
                }
                continue;
            }
            var classification = ClassifyAsset(run, item, result, ov);
            // Only eligible classifications with a positive factor take part.
            if (!classification.ConcentrationEligible || classification.Factor <= 0) continue;
            // An override group takes precedence, then issuer group, issuer, name and finally the
            // asset id.
            var directGroup = FirstNonBlank(ov?.ConcentrationGroup, item.IssuerGroup, item.Issuer, item.Name, item.Id);
            if (!string.IsNullOrWhiteSpace(directGroup))
                fragments.Add(new("Asset", item.Id, directGroup, classification.AssetCategory, classification.BscrRating, result.BaseValue, classification.Factor));
        }

        var derivativesById = valuation.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var item in run.Derivatives)
        {
            if (!derivativesById.TryGetValue(item.Id, out var result)) continue;
            if (TryOverride(overrides, "Derivative", item.Id, out var ov) && ov.Include == false) continue;
            // Exposures at or below 1e-12 are treated as none and skipped.
            var counterparty = DerivativeCounterpartyExposure(run, item, result.BaseValue);
            if (counterparty.Exposure <= 1e-12) continue;
            var group = FirstNonBlank(ov?.ConcentrationGroup, counterparty.Group, item.Name, item.Id);
            // Derivative fragments use a fixed counterparty category and the corporate factor for
            // the counterparty rating.
            if (!string.IsNullOrWhiteSpace(group)) fragments.Add(new("Derivative", item.Id, group, DerivativeCounterpartyCategory, counterparty.Rating, counterparty.Exposure, CorporateFactor(counterparty.Rating)));
        }

        // Groups are merged case-insensitively; the total is the sum of floored value times
        // floored factor, so 100 at 0.02 plus 50 at 0.04 gives 4. The index is taken before
        // sorting, and OrderByDescending is stable, so tied totals keep first-seen order.
        var groups = fragments.GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
            .Select((g, ord) => new { Group = g.Key, Total = g.Sum(x => Math.Max(0, x.Value) * Math.Max(0, x.Factor)), Rows = g.ToList(), EnumerationOrder = ord })
            .OrderByDescending(x => x.Total).ToList();
        // Only the ten largest groups are charged; topSet selects their fragments further down.
        var top = groups.Take(10).ToList();
        var topSet = top.Select(x => x.Group).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every group goes to the workpapers with its 1-based rank, but the charged contribution
        // is nonzero only for ranks 1 to 10.
        for (var rank = 0; rank < groups.Count; rank++)
            foreach (var f in groups[rank].Rows)
                output.ConcentrationWorkpapers.Add(new(f.OwnerKind, f.OwnerId, f.Group, f.Category, f.Rating, f.Value, f.Factor, groups[rank].Total, rank + 1, rank < 10, rank < 10 ? Math.Max(0, f.Value) * Math.Max(0, f.Factor) : 0, groups[rank].EnumerationOrder));

        // Charge, exposure, flag and effective factor are reset first, so the sums below start
        // from zero and rows outside the top ten show no charge.
        foreach (var item in output.Assets)
        {
            item.IsTopTenConcentrationGroup = false;
            item.ConcentrationCharge = 0;
            item.ConcentrationExposure = 0;
            item.ConcentrationEffectiveFactor = null;
        }
        foreach (var item in output.Derivatives)
        {
            item.IsTopTenConcentrationGroup = false;
            item.ConcentrationCharge = 0;
            item.ConcentrationExposure = 0;
            item.ConcentrationEffectiveFactor = null;
        }
        // One owner may have several fragments, such as a fund with many look-through holdings, so
        // exposure and charge accumulate and the last fragment's group is the one kept.
        foreach (var f in fragments.Where(x => topSet.Contains(x.Group)))
        {
            var contribution = Math.Max(0, f.Value) * Math.Max(0, f.Factor);
            if (f.OwnerKind == "Asset")
            {
                // Rows are found by exact id equality; a fragment with no matching row is ignored.
                var asset = output.Assets.FirstOrDefault(x => x.AssetId == f.OwnerId);
                if (asset is not null)
                {
                    asset.ConcentrationGroup = f.Group;
                    asset.IsTopTenConcentrationGroup = true;
                    asset.ConcentrationExposure = (asset.ConcentrationExposure ?? 0) + Math.Max(0, f.Value);
                    asset.ConcentrationCharge = (asset.ConcentrationCharge ?? 0) + contribution;
                    asset.ConcentrationTooltip = "Top-10 counterparty exposure × applicable Bermuda factor.";
                }
            }
            else
            {
                var derivative = output.Derivatives.FirstOrDefault(x => x.DerivativeId == f.OwnerId);
                if (derivative is not null)
                {
                    derivative.ConcentrationGroup = f.Group;
                    derivative.IsTopTenConcentrationGroup = true;
                    derivative.ConcentrationExposure = (derivative.ConcentrationExposure ?? 0) + Math.Max(0, f.Value);
                    derivative.ConcentrationCharge = (derivative.ConcentrationCharge ?? 0) + contribution;
                    derivative.ConcentrationTooltip = "Top-10 counterparty exposure (positive value less collateral) × applicable Bermuda factor.";
                }
            }
        }
        foreach (var row in output.Assets)
        {
            // The effective factor is the exposure-weighted factor: exposure 150 with charge 4
            // gives about 0.0267. Rows without top-ten exposure keep null.
            if (row.ConcentrationExposure > 1e-12) row.ConcentrationEffectiveFactor = row.ConcentrationCharge / row.ConcentrationExposure;
            if (row.ConcentrationApplicable) row.ConcentrationCharge ??= 0;
        }
        foreach (var row in output.Derivatives)
        {
            if (row.ConcentrationExposure > 1e-12) row.ConcentrationEffectiveFactor = row.ConcentrationCharge / row.ConcentrationExposure;
            if (row.ConcentrationApplicable) row.ConcentrationCharge ??= 0;
        }
    }

    /// <summary>
    /// Revalues interest-sensitive assets, liabilities, derivatives and securities financing
    /// transactions on the revaluation run, only for currencies marked covered. Items whose
    /// calculation throws are left out of the result.
    /// </summary>
    private static CalculationPackage CalculateBermudaFullCurveRevaluation(
        RunModel run,
        CalculationPackage shared,
        IReadOnlyDictionary<string, bool> curveCoverage)
    {
        var revaluationRun = CreateInterestRevaluationRun(run, shared, curveCoverage);
        var curves = new CurveSet(revaluationRun.Curves, true);
        var spread = new SpreadRiskCalculator(revaluationRun.SpreadParameters);
        var output = new CalculationPackage();
        // Look-through-only assets and assets that AssetRequiresInterest rejects are not revalued;
        // a currency missing from curveCoverage counts as uncovered.
        foreach (var item in revaluationRun.Assets.Where(x => !x.LookThroughOnly && AssetRequiresInterest(x)))
        {
            if (!curveCoverage.GetValueOrDefault(Norm(item.Currency))) continue;
            try { output.Assets.Add(SolvencyCalculationEngine.CalculateAsset(revaluationRun, item, curves, spread)); }
            catch { }
        }
        foreach (var item in revaluationRun.Liabilities)
        {
            if (!curveCoverage.GetValueOrDefault(Norm(item.Currency))) continue;
            try { output.Liabilities.Add(SolvencyCalculationEngine.CalculateLiabilityForRegulatoryRevaluation(revaluationRun, item, curves)); }
            catch { }
        }
        foreach (var item in revaluationRun.Derivatives.Where(DerivativeRequiresInterest))
        {
            // A derivative is revalued only when it has at least one non-blank currency and every
            // one of its distinct normalised currencies is covered.
            var currencies = DerivativeCurrencies(item).Where(x => !string.IsNullOrWhiteSpace(x)).Select(Norm).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (currencies.Count == 0 || currencies.Any(x => !curveCoverage.GetValueOrDefault(x))) continue;
            try { output.Derivatives.Add(DerivativeValuation.Calculate(revaluationRun, item, curves)); }
            catch { }
        }
        foreach (var item in revaluationRun.SecuritiesFinancingTransactions)
        {
            if (!curveCoverage.GetValueOrDefault(Norm(item.Currency))) continue;
            try { output.SecuritiesFinancingTransactions.Add(SecuritiesFinancingTransactionEngine.Calculate(revaluationRun, item, curves)); }
            catch { }
        }
        return output;
    }

    /// <summary>
    /// Builds a base-scenario interest revaluation run with Solvency II as the only
    /// regulatory calculation, matching adjustments cleared and interest-scenario
    /// cashflows removed.
    /// </summary>
    internal static RunModel CreateInterestRevaluationRun(
        RunModel run,
        CalculationPackage shared,
        IReadOnlyDictionary<string, bool>? curveCoverage = null)
    {
        // Without a coverage map, one is built from the currencies RequiredInterestCurrencies
        // reports for the run.
        curveCoverage ??= BuildCurveCoverage(run, RequiredInterestCurrencies(run));
        // All edits below are made to the object DeepClone returns.
        var revaluationRun = DeepClone(run);
        revaluationRun.ActiveScenario = "Base";
        revaluationRun.UseVa = false;
        // The run-level UseVa is off, and per liability it is set only where the currency is in
        // the standard-approach set.
        var standardCurrencies = StandardApproachCurrencies(run, curveCoverage);
        foreach (var liability in revaluationRun.Liabilities)
        {
            liability.UseVa = standardCurrencies.Contains(Norm(liability.Currency));
            liability.MatchingAdjustmentBp = null;
        }
        revaluationRun.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
        revaluationRun.RegulatoryCalculations.SolvencyII = true;
        revaluationRun.RegulatoryCalculations.InsuranceCapitalStandard = false;
        revaluationRun.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = false;
        revaluationRun.RegulatoryCalculations.CanadaLicat = false;
        revaluationRun.RegulatoryCalculations.CanadaMct = false;
        revaluationRun.RegulatoryCalculations.ChinaCross = false;
        revaluationRun.RegulatoryCalculations.AustraliaLagic = false;
        revaluationRun.RegulatoryCalculations.JapanEsr = false;
        revaluationRun.RegulatoryCalculations.KoreaKics = false;
        revaluationRun.RegulatoryCalculations.TaiwanIcs = false;
        revaluationRun.RegulatoryCalculations.HongKongRbc = false;
        revaluationRun.RegulatoryCalculations.SingaporeRbc = false;
        revaluationRun.RegulatoryCalculations.SwissSst = false;
        revaluationRun.RegulatoryCalculations.SouthAfricaSam = false;
        revaluationRun.RegulatoryCalculations.SandPCapital = false;
        // Cashflows tagged InterestUp or InterestDown, in any case, are dropped.
        revaluationRun.Cashflows = revaluationRun.Cashflows.Where(x =>
                !x.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
                && !x.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Fix each asset's valuation spread at the spread solved in the shared
        // calculation instead of recalibrating it.
        var sharedAssetsById = shared.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var asset in revaluationRun.Assets)
        {
            if (!sharedAssetsById.TryGetValue(asset.Id, out var sharedAsset)) continue;
            asset.ValuationSpread = sharedAsset.SolvedValuationSpread;
            asset.AutoCalibrateSpread = false;
        }

        // Curves are built last, from the edited clone and the coverage map, and replace the
        // clone's curve set.
        var revaluationCurves = BuildBermudaInterestCurvePoints(revaluationRun, curveCoverage);
        revaluationRun.Curves = revaluationCurves;
        return revaluationRun;
    }

}
