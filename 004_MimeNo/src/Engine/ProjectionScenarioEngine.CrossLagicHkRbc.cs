/*
 * Three solvency regimes, China C-ROSS, Australia LAGIC and Hong Kong RBC, are each handled by a
 * pair of methods: one rescales that regime's inputs on a projected run model for a later date,
 * and the other writes the regime's calculated outcome, or the reason there is none, onto one
 * projection year row. The Prepare methods change the projected model in place and read the source
 * model only for its valuation date. Each builds a per-liability run-off share from the projected
 * liability cash flows and scales the liability lines by it. The Populate methods take an
 * already-built calculation package and copy its figures, status and a note onto the row.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Scales the C-ROSS items that follow the best estimate, removes the opening-only items and
    /// runs each liability line off by its cash-flow share; nothing here recalculates capital.
    /// </summary>
    private static void PrepareProjectedCrossInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var cross = projected.Cross;
        if (cross == null)
        {
            // No China C-ROSS inputs for this run: nothing to project.
            return;
        }

        // Clamps the best-estimate scale to the range 0 to 5, and uses 1 (no change) when it is
        // NaN or infinite: 1.08 stays 1.08, 7 becomes 5, -0.2 becomes 0.
        var safeScale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;
        foreach (var key in CrossItemsFollowingBestEstimate)
        {
            // A key that is missing or holds null is left as it is, and so is a non-finite opening
            // value, so only finite numbers are rescaled.
            if (cross.Items.TryGetValue(key, out var openingValue) && openingValue.HasValue)
            {
                var safeOpening = openingValue.GetValueOrDefault();
                if (double.IsFinite(safeOpening))
                {
                    cross.Items[key] = safeOpening * safeScale;
                }
            }
        }

        // Removing a key that is not present does nothing, so this loop is harmless when the
        // opening-only items were never entered.
        foreach (var key in CrossItemsOpeningOnly)
        {
            cross.Items.Remove(key);
        }

        // Each liability line runs off with the share of its projected liability cash flows still
        // to be paid at this date; a line without cash flows follows the best-estimate scale.
        var opening = source.ValuationDate.Date;
        // Cash flows are grouped by liability id ignoring case. The basis is the absolute cash
        // flow paid after the opening valuation date, and the remainder is the part paid strictly
        // after asOf. Absolute values keep inflows and outflows from cancelling. Example: 100 paid
        // in each of years 1, 2 and 3, with asOf just after the first payment, gives 200 / 300 =
        // 0.667. A group with no flows after the opening date gives 0, not the best-estimate
        // scale.
        var cashNeeded = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var basis = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                    var projectedRemaining = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                    return basis > 1e-12 ? projectedRemaining / basis : 0d;
                },
                StringComparer.OrdinalIgnoreCase);

        foreach (var line in cross.Liabilities)
        {
            // The line's id is trimmed, and a null id becomes empty before the case-insensitive
            // lookup. Only a line with no matching cash-flow group falls back to the clamped
            // best-estimate scale.
            var share = cashNeeded.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var runOff) ? runOff : safeScale;
            // Null premiums and reserves stay null rather than becoming zero.
            if (line.Premium12m is { } premium)
            {
                line.Premium12m = premium * share;
            }

            if (line.ClaimsReserve is { } reserve)
            {
                line.ClaimsReserve = reserve * share;
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: disabled, then not projected, then unavailable, then
    /// calculated. The first match sets the row's status and note and returns. The year-0 row (Step
    /// 0) never takes the not-projected branch, so it shows the opening result even when projection
    /// is off.
    /// </summary>
    private static void PopulateCrossProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        CrossCalculationPackage? result,
        string failure)
    {
        if (!enabled)
        {
            row.CrossProjectionStatus = "Disabled";
            row.CrossProjectionNote = "China C-ROSS is switched off for this run.";
            return;
        }

        if (!project && row.Step > 0)
        {
            // The opening result sits on the year-0 row.
            row.CrossProjectionStatus = "Not projected";
            row.CrossProjectionNote = "C-ROSS is not recalculated at later dates; the opening result is on the year-0 row. "
                + "Set ProjectCROSS to TRUE on the CROSS tab to recalculate it at each date.";
            return;
        }

        if (result == null || !result.Summary.Calculated)
        {
            row.CrossProjectionStatus = "Unavailable";
            // A non-blank failure message wins. Otherwise the summary's own status text is used
            // when the package exists and that text is non-empty, and otherwise a generic line is
            // used.
            row.CrossProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The C-ROSS calculation did not run at this date."
                : "The C-ROSS calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        // The minimum capital, actual capital and the two ratios are passed through FiniteOrNull;
        // a missing ratio stays null without that call.
        row.CrossProjectedMinimumCapital = FiniteOrNull(summary.MinimumCapital);
        row.CrossProjectedActualCapital = FiniteOrNull(summary.ActualCapital);
        row.CrossProjectedCoreRatio = summary.CoreRatio is { } coreRatio ? FiniteOrNull(coreRatio) : null;
        row.CrossProjectedComprehensiveRatio = summary.ComprehensiveRatio is { } comprehensiveRatio ? FiniteOrNull(comprehensiveRatio) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        // The summary status is compared against CanadaCalculationStatus, and the Complete and
        // Partial flags are passed to StatusText; the label prefix separates the opening row from
        // projected rows.
        row.CrossProjectionStatus = label + " — " + StatusText(
            summary.Status == CanadaCalculationStatus.Complete,
            summary.Status == CanadaCalculationStatus.Partial);
        // The note joins a basis sentence chosen by step, the displayed core and comprehensive
        // ratios, and a count of coverage issues whose severity is anything but "Information"
        // (ignoring case), formatted with thousands separators.
        row.CrossProjectionNote = (row.Step == 0
            ? "Opening C-ROSS result on the opening balance sheet (the C-ROSS results page basis). "
            : "Recalculated on the projected positions and liabilities; the CROSS_ premiums and claims reserves run off with each liability's cash flows, the risk margin, catastrophe risk and future policy profits "
              + "follow the projected best estimate, and the SARMRA score, capital instruments and deductions are held at their opening value. ")
            + $"Core ratio {summary.CoreRatioDisplay}, comprehensive ratio {summary.ComprehensiveRatioDisplay}; "
            + $"coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Applies the same steps as the C-ROSS preparation to the LAGIC inputs, but scales six
    /// nullable fields on each liability line instead of two.
    /// </summary>
    private static void PrepareProjectedLagicInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var lagic = projected.Lagic;
        if (lagic == null)
        {
            // No Australia LAGIC inputs for this run: nothing to project.
            return;
        }

        // Same clamp as C-ROSS: a non-finite scale becomes 1, and a finite one is held between 0
        // and 5.
        var safeScale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;
        foreach (var key in LagicItemsFollowingBestEstimate)
        {
            if (lagic.Items.TryGetValue(key, out var openingValue) && openingValue.HasValue)
            {
                var safeOpening = openingValue.GetValueOrDefault();
                if (double.IsFinite(safeOpening))
                {
                    lagic.Items[key] = safeOpening * safeScale;
                }
            }
        }

        // Removing the opening-only items means the LAGIC calculation at a projected date no
        // longer sees them.
        foreach (var key in LagicItemsOpeningOnly)
        {
            lagic.Items.Remove(key);
        }

        // Each liability line runs off with the share of its projected liability cash flows still
        // to be paid at this date; a line without cash flows follows the best-estimate scale.
        var opening = source.ValuationDate.Date;
        // Run-off share per liability is the absolute cash flow paid after asOf divided by that
        // paid after the opening date, or 0 when that basis is effectively zero (not above 1e-12).
        var cashNeeded = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var basis = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                    var projectedRemaining = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                    return basis > 1e-12 ? projectedRemaining / basis : 0d;
                },
                StringComparer.OrdinalIgnoreCase);

        foreach (var line in lagic.Liabilities)
        {
            // Unmatched or id-less lines use the clamped best-estimate scale; a matched line with
            // a zero share has all its scaled fields go to zero.
            var share = cashNeeded.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var runOff) ? runOff : safeScale;
            // The risk margin, MNWP, both premium windows, the prior liability and the payments
            // are multiplied by the same share; null fields are skipped.
            if (line.RiskMargin is { } margin)
            {
                line.RiskMargin = margin * share;
            }

            if (line.Mnwp is { } mnwp)
            {
                line.Mnwp = mnwp * share;
            }

            if (line.GrossPremium12m is { } premium)
            {
                line.GrossPremium12m = premium * share;
            }

            if (line.GrossPremiumPrior12m is { } priorPremium)
            {
                line.GrossPremiumPrior12m = priorPremium * share;
            }

            if (line.PriorLiability is { } priorLiability)
            {
                line.PriorLiability = priorLiability * share;
            }

            if (line.Payments12m is { } payments)
            {
                line.Payments12m = payments * share;
            }
        }
    }

    /// <summary>
    /// Fills the LAGIC columns of one row with the same check order as the C-ROSS version:
    /// disabled, not projected after year 0, unavailable, then calculated.
    /// </summary>
    private static void PopulateLagicProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        LagicCalculationPackage? result,
        string failure)
    {
        if (!enabled)
        {
            row.LagicProjectionStatus = "Disabled";
            row.LagicProjectionNote = "Australia LAGIC is switched off for this run.";
            return;
        }

        if (!project && row.Step > 0)
        {
            // The opening result sits on the year-0 row.
            row.LagicProjectionStatus = "Not projected";
            row.LagicProjectionNote = "LAGIC is not recalculated at later dates; the opening result is on the year-0 row. "
                + "Set ProjectLAGIC to TRUE on the LAGIC tab to recalculate it at each date.";
            return;
        }

        if (result == null || !result.Summary.Calculated)
        {
            row.LagicProjectionStatus = "Unavailable";
            // A non-blank failure message is shown in preference to the summary status text, and
            // the generic sentence is used when neither exists.
            row.LagicProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The LAGIC calculation did not run at this date."
                : "The LAGIC calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        // PCA, capital base and CET1 are always passed through FiniteOrNull, while PCA coverage
        // goes through it only when present and otherwise stays null.
        row.LagicProjectedPca = FiniteOrNull(summary.PrescribedCapitalAmount);
        row.LagicProjectedCapitalBase = FiniteOrNull(summary.CapitalBase);
        row.LagicProjectedCet1 = FiniteOrNull(summary.CommonEquityTier1);
        row.LagicProjectedCoverage = summary.PcaCoverage is { } pcaCoverage ? FiniteOrNull(pcaCoverage) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        row.LagicProjectionStatus = label + " — " + StatusText(
            summary.Status == CanadaCalculationStatus.Complete,
            summary.Status == CanadaCalculationStatus.Partial);
        // The note names what was run off, scaled or held for projected rows, then adds the
        // displayed PCA and CET1 coverage and the count of non-Information coverage issues.
        row.LagicProjectionNote = (row.Step == 0
            ? "Opening LAGIC result on the opening balance sheet (the Australia LAGIC results page basis). "
            : "Recalculated on the projected positions and liabilities; the LAGIC_ risk margins, premiums and payments run off with each liability's cash flows, the liability adjustment and the GPS 116 items "
              + "follow the projected best estimate, and capital instruments, deductions and the supervisory adjustment are held at their opening value. ")
            + $"PCA coverage {summary.PcaCoverageDisplay}, CET1 coverage {summary.Cet1CoverageDisplay}; "
            + $"coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Prepares the HK RBC inputs for a projected date. On top of the best-estimate scaling,
    /// opening-only removal and liability run-off, it also drops date-dependent items and scales
    /// the catastrophe exposures.
    /// </summary>
    private static void PrepareProjectedHkRbcInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var rbc = projected.HkRbc;
        if (rbc == null)
        {
            // No Hong Kong RBC inputs for this run: nothing to project.
            return;
        }

        // Same clamp as the other regimes; this one scale also drives the catastrophe exposures
        // below.
        var safeScale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;
        foreach (var key in HkRbcItemsFollowingBestEstimate)
        {
            if (rbc.Items.TryGetValue(key, out var openingValue) && openingValue.HasValue)
            {
                var safeOpening = openingValue.GetValueOrDefault();
                if (double.IsFinite(safeOpening))
                {
                    rbc.Items[key] = safeOpening * safeScale;
                }
            }
        }

        foreach (var key in HkRbcItemsOpeningOnly)
        {
            rbc.Items.Remove(key);
        }

        // The premium-growth items apply at the valuation date only, so they are suppressed at
        // any later projected date.
        if (asOf.Date > source.ValuationDate.Date)
        {
            // These are removed only when asOf falls on a later calendar day than the valuation
            // date, so a projection step on the valuation date itself keeps them.
            foreach (var key in HkRbcPremiumGrowthItems)
            {
                rbc.Items.Remove(key);
            }
        }

        // The transitional market-risk reduction is dropped only strictly after
        // HkRbcTransitionalEnd, and kept on that date itself.
        if (asOf.Date > HkRbcTransitionalEnd)
        {
            rbc.Items.Remove("TransitionalMarketRiskReduction");
        }

        // Catastrophe exposures and their recoveries are scaled by the best-estimate shock.
        foreach (var line in rbc.CatastropheExposures)
        {
            // The exposure is always scaled; recoveries are scaled only when present, so a null
            // stays null. Example: exposure 1,000 with a scale of 0.9 becomes 900.
            line.Exposure *= safeScale;
            if (line.Recoveries is { } recoveries)
            {
                line.Recoveries = recoveries * safeScale;
            }
        }

        // Each liability line runs off with the share of its projected liability cash flows still
        // to be paid at this date; a line without cash flows follows the best-estimate scale.
        var opening = source.ValuationDate.Date;
        // The run-off share is the remaining absolute cash flow after asOf over that after the
        // opening date, and 0 when the basis is not above 1e-12.
        var cashNeeded = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var basis = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                    var projectedRemaining = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                    return basis > 1e-12 ? projectedRemaining / basis : 0d;
                },
                StringComparer.OrdinalIgnoreCase);

        foreach (var line in rbc.Liabilities)
        {
            // The MOCE, net premium, 12-month gross premium and average liability are scaled by
            // the matched share, or by the clamped best-estimate scale when there is no match.
            var share = cashNeeded.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var runOff) ? runOff : safeScale;
            if (line.Moce is { } moce)
            {
                line.Moce = moce * share;
            }

            if (line.NetPremium is { } netPremium)
            {
                line.NetPremium = netPremium * share;
            }

            if (line.GrossPremium12m is { } grossPremium)
            {
                line.GrossPremium12m = grossPremium * share;
            }

            if (line.AverageLiability is { } average)
            {
                line.AverageLiability = average * share;
            }
        }
    }

    /// <summary>
    /// Fills the HK RBC columns of one row, checking in order for disabled, not projected after
    /// year 0, unavailable, then calculated.
    /// </summary>
    private static void PopulateHkRbcProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        HkRbcCalculationPackage? result,
        string failure)
    {
        if (!enabled)
        {
            row.HkRbcProjectionStatus = "Disabled";
            row.HkRbcProjectionNote = "Hong Kong RBC is switched off for this run.";
            return;
        }

        if (!project && row.Step > 0)
        {
            // The opening result sits on the year-0 row.
            row.HkRbcProjectionStatus = "Not projected";
            row.HkRbcProjectionNote = "HK RBC is not recalculated at later dates; the opening result is on the year-0 row. "
                + "Set ProjectHKRBC to TRUE on the HKRBC tab to recalculate it at each date.";
            return;
        }

        if (result == null || !result.Summary.Calculated)
        {
            row.HkRbcProjectionStatus = "Unavailable";
            // The failure message takes priority, then any non-empty summary status text, then the
            // generic sentence.
            row.HkRbcProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The HK RBC calculation did not run at this date."
                : "The HK RBC calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        // PCA, MCA and capital base go through FiniteOrNull, and the solvency ratio does only when
        // it has a value.
        row.HkRbcProjectedPca = FiniteOrNull(summary.PrescribedCapitalAmount);
        row.HkRbcProjectedMca = FiniteOrNull(summary.MinimumCapitalAmount);
        row.HkRbcProjectedCapitalBase = FiniteOrNull(summary.CapitalBase);
        row.HkRbcProjectedSolvencyRatio = summary.SolvencyRatio is { } solvencyRatio ? FiniteOrNull(solvencyRatio) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        row.HkRbcProjectionStatus = label + " — " + StatusText(
            summary.Status == CanadaCalculationStatus.Complete,
            summary.Status == CanadaCalculationStatus.Partial);
        // For projected rows, any rules basis other than exactly "2026" is shown as 2024 rules.
        // The note ends with the solvency ratio, the intervention level and the count of coverage
        // issues that are not Information.
        row.HkRbcProjectionNote = (row.Step == 0
            ? "Opening HK RBC result on the opening balance sheet (the Hong Kong RBC results page basis). "
            : "Recalculated on the projected positions and liabilities (" + (result.Summary.RulesBasis == "2026" ? "2026" : "2024")
              + " rules); the HKRBC_ MOCE and premiums run off with each liability's cash flows, the valuation adjustment and "
              + "catastrophe inputs follow the projected best estimate, and capital instruments and deductions are held at their "
              + "opening value. ")
            + $"Solvency ratio {summary.SolvencyRatioDisplay} ({summary.InterventionLevel}); "
            + $"coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }
}
