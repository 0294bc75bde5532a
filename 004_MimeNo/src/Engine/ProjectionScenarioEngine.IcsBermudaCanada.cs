using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Solvency II discount basis adjustment at the projection date. It is the present value of our share of the
    /// future liability cashflows on the projected risk-free curve, less the same value with the basis spread added.
    /// The TVOG basis effect per liability is taken off, and the policyholder-linked asset adjustment is added.
    /// </summary>
    private static double SolvencyIiDiscountBasisAdjustment(SolvencyIiDiscountBasis basis, ProjectionCurveSurface surface, IEnumerable<ProjectedLiabilityCashflow> liabilityCashflows, DateTime asOf, double dynamicVaSpreadShockBp, double policyholderLinkedAssets, double sharedLinkedRatio, double solvencyIiLinkedRatio)
    {
        // The policyholder-linked adjustment is added even when the basis has no spread. It
        // applies only when the assets are positive and both ratios are positive. For example, 100
        // of assets with a shared ratio of 0.6 and a Solvency II ratio of 0.5 gives 100 × 0.1 =
        // 10.
        double policyholderAdjustment = policyholderLinkedAssets > 1e-12 && sharedLinkedRatio > 0 && solvencyIiLinkedRatio > 0
            ? policyholderLinkedAssets * (sharedLinkedRatio - solvencyIiLinkedRatio) : 0;
        // Without a basis adjustment, only the policyholder-linked part is returned and the
        // cashflows are not read.
        if (!basis.HasAdjustment) return policyholderAdjustment;
        double valuationYear = ProjectionYear(surface.ValuationDate, asOf);
        double adjustment = 0;
        foreach (var cashflow in liabilityCashflows)
        {
            // Cashflows paid on or before the projection date no longer carry a discount
            // difference.
            if (cashflow.PaymentDate <= asOf) continue;
            // Policyholder-linked cashflows carry no Solvency II discount basis adjustment.
            if (ProjectionAssetPools.IsPolicyholderLinked(cashflow.ProjectionPool)) continue;
            // The term is floored at one day so that a cashflow due on the next day still has a
            // positive term. For example, 730.5 days gives 2 years.
            double years = Math.Max(1d / 365.25, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
            double spread = basis.Spread(cashflow.LiabilityId, cashflow.Currency, years, dynamicVaSpreadShockBp);
            // A zero spread makes both discount factors equal, so the curve lookup is skipped.
            if (spread == 0) continue;
            double riskFreeRate = surface.ProjectedRfr(cashflow.Currency, valuationYear, years, out _);
            // Our share only: the reinsured portion is excluded.
            adjustment += cashflow.LocalCashflow * cashflow.Fx * (1 - cashflow.ReinsuranceShare)
                          * (DiscountFactor(riskFreeRate, years) - DiscountFactor(riskFreeRate + spread, years));
        }
        // The companion TVOG basis effect: per liability and share-weighted, scaled by the ratio of the present
        // value at this date to the expected present value at the valuation date (clamped to [0, 5]).
        foreach (var entry in basis.TvogReporting)
        {
            // The haircut starts at 1, so it stays 1 when no cashflow matches the liability.
            double riskFreePv = 0, expectedPv = 0, haircut = 1;
            foreach (var cashflow in liabilityCashflows)
            {
                // The cashflow's liability id is trimmed and compared without regard to case.
                if (!string.Equals(cashflow.LiabilityId?.Trim(), entry.Key, StringComparison.OrdinalIgnoreCase)) continue;
                // Policyholder-linked cashflows are left out of the TVOG offset.
                if (ProjectionAssetPools.IsPolicyholderLinked(cashflow.ProjectionPool)) continue;
                haircut = 1 - cashflow.ReinsuranceShare;
                if (cashflow.PaymentDate > asOf)
                {
                    double years = Math.Max(1d / 365.25, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
                    riskFreePv += cashflow.LocalCashflow * cashflow.Fx * DiscountFactor(surface.ProjectedRfr(cashflow.Currency, valuationYear, years, out _), years);
                }
                // Here the test is against the valuation date rather than the projection date, so
                // cashflows already paid by the projection date stay in the expected value. The
                // ratio therefore falls as the liability runs off. For example, a ratio of 0.8
                // with a TVOG entry of 50 and a haircut of 0.9 takes off 36.
                if (cashflow.PaymentDate > surface.ValuationDate)
                {
                    double years = Math.Max(1d / 365.25, (cashflow.PaymentDate - surface.ValuationDate).TotalDays / 365.25);
                    // Expected-rate discounting from the valuation date on the year-0 curve.
                    expectedPv += cashflow.LocalCashflow * cashflow.Fx * DiscountFactor(surface.ProjectedRfr(cashflow.Currency, 0, years, out _), years);
                }
            }
            // With no expected present value the offset is skipped, which avoids a division by
            // zero.
            if (expectedPv > 1e-12)
                adjustment -= entry.Value * haircut * Math.Clamp(riskFreePv / expectedPv, 0.0, 5.0);
        }
        return adjustment + policyholderAdjustment;
    }

    private static void PrepareProjectedIcsInputs(RunModel projected, RunModel source, ProjectionCurveSurface surface, DateTime asOf, double belScale)
    {
        // The projection year is counted from the source valuation date, the same base the surface
        // uses.
        double projectionYear = ProjectionYear(source.ValuationDate, asOf);
        DateTime openingDate = source.ValuationDate.Date;
        var openingCurves = new CurveSet(source.Curves, false);
        foreach (var point in projected.IcsCurves)
        {
            // When there is no opening curve for the currency, the point keeps its supplied rate.
            double? shift = RiskFreeShift(openingCurves, source.Regime, surface, point.Currency, projectionYear, point.TenorYears);
            if (shift.HasValue) point.Rate += shift.Value;
            // Only points dated at the opening date are redated. Any other date is kept.
            if (point.AsOfDate?.Date == openingDate) point.AsOfDate = asOf.Date;
        }
        foreach (var row in projected.IcsLiabilityAssignments)
            row.AsOfDate = RedatedText(row.AsOfDate, openingDate, asOf);
        foreach (var row in projected.IcsInsuranceSettings)
            row.AsOfDate = RedatedText(row.AsOfDate, openingDate, asOf);
        foreach (var row in projected.IcsRealEstateScope)
            row.AsOfDate = RedatedText(row.AsOfDate, openingDate, asOf);

        // Credit charge detail as-of dates follow the projection date, the same rule as the liability
        // assignments: any detail dated at the opening date is moved to the projection date.
        foreach (var derivative in projected.Derivatives)
            if (derivative.IcsCredit?.AsOfDate?.Date == openingDate)
                derivative.IcsCredit.AsOfDate = asOf.Date;

        // The supplied Life, non-life and catastrophe charge inputs scale with the BEL movement;
        // the factor is clamped to [0, 5] and is 1 when the scale is not finite.
        double belFactor = double.IsFinite(belScale) ? Math.Clamp(belScale, 0, 5) : 1;
        // Only the Life, non-life and catastrophe modules scale; every other supplied module stays
        // at its opening amount. For example, a scale of 1.2 turns 100 into 120, a scale of 7 is
        // capped at 5, and a NaN scale leaves the amount unchanged.
        foreach (var charge in projected.IcsRiskChargeInputs.Where(x => IcsModuleKeys.Is(x.Module, "Life")
                                                                        || IcsModuleKeys.Is(x.Module, "NonLife")
                                                                        || IcsModuleKeys.Is(x.Module, "Catastrophe")))
            charge.Amount *= belFactor;
    }

    private static void PrepareProjectedBermudaInputs(RunModel projected, RunModel source, ProjectionCurveSurface surface, DateTime asOf)
    {
        double projectionYear = ProjectionYear(source.ValuationDate, asOf);
        // The Bermuda risk-free curves carry the same yield move as the projected risk-free curve relative to the
        // opening balance sheet.
        var openingCurves = new CurveSet(source.Curves, false);
        foreach (var point in projected.BermudaCurves)
        {
            double? shift = RiskFreeShift(openingCurves, source.Regime, surface, point.Currency, projectionYear, point.TenorYears);
            if (shift.HasValue) point.Rate += shift.Value;
        }
    }

    /// <summary>Moves a regime's own curve set by the projected risk-free curve; stressed curves are rebuilt
    /// from the moved curves.</summary>
    private static void PrepareProjectedRegimeCurves(RunModel projected, RunModel source, ProjectionCurveSurface surface, DateTime asOf)
    {
        // There is nothing to move when the regime has no curves of its own.
        if (projected.RegimeCurves == null || projected.RegimeCurves.Count == 0) return;
        double projectionYear = ProjectionYear(source.ValuationDate, asOf);
        var openingCurves = new CurveSet(source.Curves, false);
        // This set is built before any base point is moved. The stressed curves are then rebuilt
        // from it together with a set built after the move.
        var projectedSet = new RegimeCurveSet(projected.RegimeCurves);
        // Stressed curves are captured here and left out of the shift loop. They are only rebuilt,
        // so they never take the risk-free move twice.
        var stressedProjected = projected.RegimeCurves.Where(RegimeCurveSet.IsHkRbcStressedCurve).ToList();
        // Spread curves are not shifted, because a risk-free move leaves a spread unchanged.
        foreach (var point in projected.RegimeCurves.Where(p => !RegimeCurveTypes.IsSpread(RegimeCurveTypes.Normalize(p.Regime, p.CurveType))
                                                                && !RegimeCurveSet.IsHkRbcStressedCurve(p)))
        {
            // The first currency candidate with an opening curve gives the shift.
            double? shift = RegimeCurveSet.CurrencyCandidates(point)
                .Select(c => RiskFreeShift(openingCurves, source.Regime, surface, c, projectionYear, point.TenorYears))
                .FirstOrDefault(x => x.HasValue);
            // A point stays as built when no currency candidate has an opening curve.
            if (shift.HasValue) point.Rate += shift.Value;
        }
        if (stressedProjected.Count > 0)
            CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.MoveStressedCurves(
                stressedProjected, projectedSet, new RegimeCurveSet(projected.RegimeCurves), projected.HkRbc?.FactorOverrides);
    }

    /// <summary>The yield move relative to the opening curve set of the projected curve's own currency; null when the
    /// opening balance sheet has no such curve, in which case the projected value stands as built.</summary>
    private static double? RiskFreeShift(CurveSet openingCurves, Regime regime, ProjectionCurveSurface surface, string currency, double projectionYear, double tenorYears)
    {
        // The tenor is floored at one day, the same floor used for cashflow terms.
        double tenor = Math.Max(1d / 365.25, tenorYears);
        try
        {
            // A missing opening curve surfaces as InvalidOperationException, which is turned into
            // null below.
            double atOpeningBalanceSheet = openingCurves.Rate(regime, currency,
                Models.CurveType.RFR, Models.CurveScenario.Base, tenor);
            return surface.ProjectedRfr(currency, projectionYear, tenor, out _) - atOpeningBalanceSheet;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Blank text is returned as is, and null becomes empty. Unparseable text is kept unchanged.
    /// </summary>
    private static string RedatedText(string text, DateTime openingDate, DateTime asOf) =>
        string.IsNullOrWhiteSpace(text) ? text ?? string.Empty
        : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
          && parsed.Date == openingDate ? DateText(asOf) : text;

    private static void PopulateProjectedIcs(ProjectionScenarioYearResult row, IcsCalculationPackage opening, IcsCalculationPackage? projected, ProjectionScenarioYearResult? openingRow, string failure, List<string> suppliedChargeProblems)
    {
        var openingSummary = opening.Summary;
        // Any missing piece makes the whole ICS row unavailable. The note prefers the failure
        // message, then the opening state.
        if (projected == null || !projected.Summary.Calculated || !openingSummary.Calculated || openingRow == null)
        {
            row.IcsProjectionCoverageStatus = "Unavailable";
            row.IcsProjectionCoverageNote = !string.IsNullOrWhiteSpace(failure)
                ? "The ICS recalculation at this date failed: " + failure
                : !openingSummary.Calculated ? "The opening ICS calculation did not run, so ICS is not projected." : "The ICS recalculation did not run at this date.";
            return;
        }

        var summary = projected.Summary;
        // The current estimate scales the opening summary by the ratio of the projected to the opening liability
        // current estimates; without an opening total it moves by the change in BEL instead.
        double baseBestEstimate = opening.Liabilities.Sum(x => x.CurrentEstimate);
        double scenarioBestEstimate = projected.Liabilities.Sum(x => x.CurrentEstimate);
        // For example, an opening summary current estimate of 900 with liability totals of 1000 at
        // opening and 1100 projected gives 990. With a zero opening total it moves by the BEL
        // change instead.
        double currentEstimate = Math.Abs(baseBestEstimate) > 1e-9 && double.IsFinite(scenarioBestEstimate)
            ? openingSummary.CurrentEstimate * scenarioBestEstimate / baseBestEstimate
            : openingSummary.CurrentEstimate + (row.BestEstimateLiabilities - openingRow.BestEstimateLiabilities);
        // MAV assets move by the change in total assets on the projection rows, not by a
        // recalculated MAV.
        double mavAssets = openingSummary.MavAssets + (row.TotalAssets - openingRow.TotalAssets);
        double otherLiabilities = openingSummary.OtherLiabilities + (row.OtherLiabilities + row.DerivativeLiabilities + row.FinancingLiabilities)
                                  - (openingRow.OtherLiabilities + openingRow.DerivativeLiabilities + openingRow.FinancingLiabilities);
        // The MOCE comes from the recalculation at this date; it is not rolled from the opening
        // value.
        double moce = summary.Moce;
        double mavLiabilities = currentEstimate + moce + otherLiabilities;
        double mavNetAssets = mavAssets - mavLiabilities;

        row.IcsMavAssets = FiniteOrNull(mavAssets);
        row.IcsCurrentEstimate = FiniteOrNull(currentEstimate);
        row.IcsMoce = FiniteOrNull(moce);
        row.IcsMavLiabilities = FiniteOrNull(mavLiabilities);
        row.IcsPrescribedCapitalRequirement = FiniteOrNull(summary.PrescribedCapitalRequirement);
        // Capital resources exist only when the opening run had explicit resources. Otherwise they
        // stay null, so no ratio is possible.
        row.IcsEligibleCapitalResources = openingSummary.HasExplicitCapitalResources
            ? FiniteOrNull(openingSummary.EligibleCapitalResources + (mavNetAssets - openingSummary.MavNetAssets))
            : null;
        bool indicativeAllowed = InsuranceCapitalStandardEngine.ModulesAllowIndicativeRatio(projected.Modules, suppliedChargeProblems);
        // An effective ratio needs an effective opening ratio, a complete status and no partial
        // balance sheet estimates.
        bool usesEffectiveRatio = openingSummary.HasEffectiveCapitalRatio && summary.Status == IcsCalculationStatus.Complete && !summary.BalanceSheetEstimatesPartial;
        bool usesIndicativeRatio = !usesEffectiveRatio
            && (openingSummary.HasEffectiveCapitalRatio || openingSummary.HasIndicativeCapitalRatio)
            && indicativeAllowed;
        // The ratio also needs capital resources and a positive requirement. For example, 150 over
        // 100 gives 1.5.
        row.IcsCapitalRatio = (usesEffectiveRatio || usesIndicativeRatio) && row.IcsEligibleCapitalResources is double r && summary.PrescribedCapitalRequirement > 1e-12
            ? r / summary.PrescribedCapitalRequirement
            : null;
        row.IcsCapitalRatioBasis = row.IcsCapitalRatio == null ? "" : usesEffectiveRatio ? "Effective" : "Indicative";
        row.IcsProjectionCoverageStatus = "Projected — " + StatusText(summary.Status == IcsCalculationStatus.Complete, summary.Status == IcsCalculationStatus.Partial)
                                          + (row.IcsCapitalRatioBasis == "Indicative" ? "; indicative ratio" : string.Empty);
        int scenarioIssues = projected.CoverageIssues.Count;
        // This flags Life inputs lost at this date. A stochastic Life module was complete at
        // opening, is not complete now, and the insurance audit names the Life scenarios or
        // components.
        bool insuranceSettingsLost = opening.Modules.Any(m => IsStochasticLifeModule(m) && m.Status == IcsCalculationStatus.Complete)
                                     && projected.Modules.Any(m => IsStochasticLifeModule(m) && m.Status != IcsCalculationStatus.Complete)
                                     && projected.InsuranceAudit.Any(a => a.Area == "Life scenarios" || a.Area == "Life components");
        row.IcsProjectionCoverageNote = (row.IcsCapitalRatio == null
            ? openingSummary.HasEffectiveCapitalRatio || openingSummary.HasIndicativeCapitalRatio
              ? indicativeAllowed
                ? row.IcsEligibleCapitalResources == null
                  ? "No ratio at this date: the capital resources are not available. "
                  : "No ratio at this date: the prescribed capital requirement is not positive. "
                : $"No ratio at this date: {summary.IncompletePcrModules} partial (only market and credit risk may be partial for an indicative ratio{(suppliedChargeProblems.Count > 0 ? ", and no supplied charge may need correcting" : string.Empty)}). "
                  + (insuranceSettingsLost ? "The detailed Life inputs (HRG schedules and supplied current estimates) are stated at the opening date and are not rolled forward, so groups that do not reconcile at this date are left out of the Life charge. " : string.Empty)
              : "No ratio: the opening ICS calculation has no effective or indicative ratio. "
            : string.Empty)
            + "Recalculated at this date on the projected positions and liabilities. Capital resources = opening capital resources + change in MAV net assets; supplied module totals other than insurance, the tax effect and the capital-resource bridge are held at the opening value. "
            + string.Create(CultureInfo.InvariantCulture, $"Coverage issues at this date: {scenarioIssues:N0}.");
    }

    private static string StatusText(bool complete, bool partial) => !complete ? (partial ? "Partial" : "Not calculated") : "Complete";

    private static void PopulateBermudaProjection(ProjectionScenarioYearResult row, bool bermudaEnabled, bool project, BermudaBscrCalculationPackage? result, string failure, BermudaBscrCalculationPackage? opening, ProjectionScenarioYearResult? openingRow)
    {
        if (!bermudaEnabled)
        {
            row.BermudaProjectionStatus = "Disabled";
            row.BermudaProjectionNote = "Bermuda BSCR is switched off for this run.";
            return;
        }
        // The year-0 row is still filled when projection is off, so the opening result always
        // shows.
        if (!project && row.Step > 0)
        {
            row.BermudaProjectionStatus = "Not projected";
            row.BermudaProjectionNote = "Bermuda is not recalculated at later dates; the opening result is on the year-0 row. Turn on the scenario setting 'Project BSCR' to recalculate it at each date.";
            return;
        }
        if (result == null)
        {
            row.BermudaProjectionStatus = "Unavailable";
            row.BermudaProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? "The Bermuda calculation did not run at this date."
                : "The Bermuda calculation at this date failed: " + failure;
            return;
        }
        var summary = result.Summary;
        row.BermudaProjectedMarketRisk = summary.DisplayDashboardMarketRisk is double marketRisk ? FiniteOrNull(marketRisk) : null;
        row.BermudaProjectedCapitalRequirement = summary.EffectiveCapitalRequirement is double requirement ? FiniteOrNull(requirement) : null;
        // After year 0, supplied eligible capital (directly or as tiered capital) is carried forward from the
        // opening amount by the change in net assets.
        bool eligibleFromEbs = !summary.EligibleCapitalIsUserSupplied && summary.Capital.TieringApplied && summary.Capital.Tier1Supplied;
        // Supplied eligible capital is carried forward only after year 0. At year 0 the calculated
        // summary value stands.
        bool suppliedEligibleHolds = row.Step > 0 && (summary.EligibleCapitalIsUserSupplied || eligibleFromEbs);
        double? eligibleCapital = summary.EligibleCapital;
        // For example, opening eligible capital of 500 with net assets moving from 1000 to 1200
        // gives 700. It is null when the opening result or the opening row is missing.
        if (suppliedEligibleHolds) eligibleCapital = opening?.Summary.EligibleCapital is double o && openingRow != null
            ? o + (row.NetAssets - openingRow.NetAssets) : null;
        row.BermudaProjectedEligibleCapital = eligibleCapital is double eligible ? FiniteOrNull(eligible) : null;
        row.BermudaProjectedSolvencyRatio = row.BermudaProjectedEligibleCapital is double capital
                                            && row.BermudaProjectedCapitalRequirement is double required && required > 1e-12
            ? capital / required
            : null;
        row.BermudaProjectedRatioLabel = summary.SolvencyRatioLabel;
        row.BermudaProjectionStatus = (row.Step == 0 ? "T0" : "Projected") + " — "
                                      + StatusText(summary.Status == BermudaCalculationStatus.Complete, summary.Status == BermudaCalculationStatus.Partial);
        string eligibleNote = suppliedEligibleHolds
            ? eligibleFromEbs
                ? "Eligible capital = the supplied tier capital after the tier limits at year 0 + the change in net assets since year 0. "
                : "Eligible capital = the supplied opening eligible capital + the change in net assets since year 0. "
            : summary.EligibleCapitalFromEbs
                ? "Eligible capital is the economic balance sheet available capital at this date. "
                : summary.EligibleCapitalIsUserSupplied ? "Eligible capital is the supplied amount. "
                : eligibleFromEbs ? "Eligible capital is the supplied tier capital after the tier limits. "
                : "Eligible capital is the net assets at this date (a proxy). ";
        string requirementNote = summary.UsesCompleteEcr
            ? (summary.FullEcrIsConstructed
                ? "The requirement is the constructed ECR (indicative), held at its opening amount. "
                : "The requirement is the supplied ECR, held at its opening amount. ")
            : $"Requirement at this date: {summary.EffectiveCapitalRequirementLabel}. ";
        row.BermudaProjectionNote = (row.Step == 0
                ? "Opening Bermuda result on the opening balance sheet (the Bermuda results page basis). "
                : "Recalculated on the projected positions with the Bermuda curves moved by the projected risk-free curve; insurance risk inputs are held at their opening values and the scenario-based approach is not re-run. ")
            + (summary.MarketRiskAvailable ? string.Empty : "Only the supported line items are in the market-risk subtotal. ")
            + requirementNote + eligibleNote;
    }

    private static void PrepareProjectedCanadaInputs(RunModel projected, RunModel source, List<ProjectedLiabilityCashflow> liabilityCashflows, DateTime asOf, double belScale)
    {
        // This is the same clamp as for ICS. A NaN scale becomes 1, and 7 becomes 5.
        double scale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0, 5) : 1;
        void FollowBestEstimate(Dictionary<string, double?>? items, string[] keys)
        {
            if (items == null) return;
            // Only keys present with a finite value are scaled; missing keys are not added.
            foreach (var key in keys)
                if (items.TryGetValue(key, out var value) && value is double v && double.IsFinite(v))
                    items[key] = v * scale;
            // The expected year-0 results describe the opening date only.
            foreach (var key in CanadaItemsOpeningOnly) items.Remove(key);
        }

        if (projected.Licat != null) FollowBestEstimate(projected.Licat.Items, LicatItemsFollowingBestEstimate);
        if (projected.Mct is { } mct)
        {
            FollowBestEstimate(mct.Items, MctItemsFollowingBestEstimate);
            // MCT liability lines scale by their own liability's movement, with the portfolio BEL scale
            // as the fallback for lines without projected cashflows.
            Dictionary<string, double> scaleByLiabilityId = liabilityCashflows
                .Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId))
                .GroupBy(x => x.LiabilityId!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, RowScale, StringComparer.OrdinalIgnoreCase);
            foreach (var row in mct.Liabilities)
            {
                // The liability id is trimmed before lookup. A null id, or one without cashflows,
                // uses the portfolio scale.
                double rowScale = scaleByLiabilityId.TryGetValue(row.LiabilityId?.Trim() ?? string.Empty, out double s) ? s : scale;
                if (row.IncurredClaims is double ic) row.IncurredClaims = ic * rowScale;
                if (row.UnexpiredCoverage is double uc) row.UnexpiredCoverage = uc * rowScale;
                if (row.PremiumsReceived12m is double pr) row.PremiumsReceived12m = pr * rowScale;
            }
        }

        // RowScale: the liability's own BEL movement per unit of its opening magnitude, with the
        // portfolio BEL scale as the fallback when there is no opening value to ratio against.
        double RowScale(IGrouping<string, ProjectedLiabilityCashflow> g)
        {
            var curves = new CurveSet(source.Curves);
            // Our share after reinsurance of the flows paid after a date, discounted to it on the
            // source curves.
            double Value(DateTime from) => g.Where(x => x.PaymentDate > from).Sum(x =>
            {
                var years = Math.Max(1d / 365.25, (x.PaymentDate - from).TotalDays / 365.25);
                return x.LocalCashflow * x.Fx * (1 - x.ReinsuranceShare)
                    * DiscountFactor(curves.Rate(source.Regime, x.Currency, CurveType.RFR, CurveScenario.Base, years), years);
            });
            // The opening value is discounted from the source valuation date; the value at this
            // date from this date.
            double before = Value(source.ValuationDate);
            double after = Value(asOf);
            // A zero or negative opening value falls back to the portfolio scale, which avoids
            // dividing by zero or flipping the sign.
            return before > 1e-9 ? after / before : scale;
        }
    }
}
