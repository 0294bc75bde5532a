/*
 * Adjusts the Singapore RBC 2, South Africa SAM and S&P capital-model inputs to a projection date,
 * and writes each regime's results onto a year row. Each Prepare method changes the projected run
 * model in place. Items that follow the best estimate are scaled by a clamped best-estimate ratio.
 * Opening-only items are removed. Liability-line amounts are multiplied by a per-liability close
 * factor taken from the projected cash flows. Each Populate method sets one status and note for
 * its regime, checking in this order: switched off, not projected after year 0, no calculated
 * result, then copying the calculated figures.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SandP;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Works on projected.SgRbc in place. source is read only for its valuation date, which marks
    /// the opening. If the projected run has no SG RBC inputs, nothing changes.
    /// </summary>
    private static void PrepareProjectedSgRbcInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var inputs = projected.SgRbc;
        if (inputs is null)
        {
            return;
        }

        // A NaN or infinite ratio falls back to 1, so the items are left as loaded. Finite ratios
        // are held to 0..5: 1.2 stays 1.2, 7 becomes 5 and -0.3 becomes 0.
        var scale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;

        foreach (var id in SgRbcItemsFollowingBestEstimate)
        {
            // Only ids already present with a finite, non-null amount are rescaled. Missing ids
            // are not added, and null or non-finite amounts are left as they are.
            if (inputs.Items.TryGetValue(id, out var value) && value is { } amount && double.IsFinite(amount))
            {
                inputs.Items[id] = amount * scale;
            }
        }

        foreach (var id in SgRbcItemsOpeningOnly)
        {
            inputs.Items.Remove(id);
        }

        // Close factor per liability: the share of the opening best estimate liability still outstanding at
        // the projection date, from the undiscounted cash-flow totals.
        var opening = source.ValuationDate.Date;
        // Grouping and lookup both ignore case, so differently cased ids share one factor. Flows
        // dated on or before the opening are excluded, and absolute values are summed, so outflows
        // and inflows count alike. Example: opening 31 Dec, later flows of 40, -30 and 30, of
        // which only the 30 falls after asOf, give 30/100 = 0.3. A group whose later flows sum to
        // 1e-12 or less gets 0, which zeroes that liability's amounts.
        var closeFactors = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                var openingTotal = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                var outstanding = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                return openingTotal > 1e-12 ? outstanding / openingTotal : 0d;
            }, StringComparer.OrdinalIgnoreCase);

        foreach (var line in inputs.Liabilities)
        {
            // The line's id is trimmed and a null id is looked up as an empty string. A line with
            // no matching cash-flow group falls back to the best-estimate ratio instead of its own
            // run-off.
            var close = closeFactors.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var factor) ? factor : scale;
            if (line.Pad is { } pad)
            {
                // Every amount below is scaled the same way, and an amount that is null stays null
                // rather than becoming zero.
                line.Pad = pad * close;
            }

            if (line.SurrenderValue is { } surrenderValue)
            {
                line.SurrenderValue = surrenderValue * close;
            }

            if (line.ConversionOptionRisk is { } conversionOptionRisk)
            {
                line.ConversionOptionRisk = conversionOptionRisk * close;
            }

            if (line.MinimumConditionLiability is { } minimumCondition)
            {
                line.MinimumConditionLiability = minimumCondition * close;
            }

            if (line.UnexpiredRiskReserve is { } unexpiredRiskReserve)
            {
                line.UnexpiredRiskReserve = unexpiredRiskReserve * close;
            }

            if (line.UnearnedPremiumReserve is { } unearnedPremiumReserve)
            {
                line.UnearnedPremiumReserve = unearnedPremiumReserve * close;
            }

            if (line.GrossPremium12m is { } grossPremium)
            {
                line.GrossPremium12m = grossPremium * close;
            }

            if (line.GrossPolicyLiability is { } grossPolicyLiability)
            {
                line.GrossPolicyLiability = grossPolicyLiability * close;
            }

            // A loaded prior-period premium is a point-in-time fact about the opening balance sheet; once the
            // projection date has moved past T0 it would be comparing the wrong two periods.
            if (asOf.Date > opening)
            {
                // Cleared only when asOf falls on a later calendar day than the opening. At T0 the
                // loaded value is kept.
                line.GrossPremiumPrior12m = null;
            }
        }
    }

    /// <summary>
    /// Writes the projected-year SG RBC 2 summary onto a year row. The calculation runs once on the
    /// projected positions and liabilities at the date being recalculated: T0 is this view's opening result.
    /// </summary>
    private static void PopulateSgRbcProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        SgRbcCalculationPackage? result,
        string? failure)
    {
        // The checks are ordered: a disabled regime reports Disabled even when a result or failure
        // was passed in.
        if (!enabled)
        {
            row.SgRbcProjectionStatus = "Disabled";
            row.SgRbcProjectionNote = "Singapore RBC 2 is switched off for this run.";
            return;
        }

        // Step 0 always passes this check, so the year-0 row gets the opening result even when
        // projection is off.
        if (!project && row.Step > 0)
        {
            row.SgRbcProjectionStatus = "Not projected";
            row.SgRbcProjectionNote = "SG RBC 2 is not recalculated at later dates; the opening result is on the year-0 row. Set ProjectSGRBC to TRUE on the SGRBC tab to recalculate it at each date.";
            return;
        }

        // The note prefers the failure message. If there is none, it uses the summary's own
        // non-empty status text, then a generic sentence. Example: a failure of "timeout" gives
        // "…failed: timeout" whatever the summary says.
        if (result is null || !result.Summary.Calculated)
        {
            row.SgRbcProjectionStatus = "Unavailable";
            row.SgRbcProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } status
                    ? status
                    : "The SG RBC 2 calculation did not run at this date."
                : "The SG RBC 2 calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        row.SgRbcProjectedTrr = FiniteOrNull(summary.TotalRiskRequirement);
        row.SgRbcProjectedMcr = FiniteOrNull(summary.MinimumCapitalRequirement);
        row.SgRbcProjectedFinancialResources = FiniteOrNull(summary.FinancialResources);
        // CAR is nullable in the summary; a missing ratio stays null on the row.
        row.SgRbcProjectedCar = summary.CapitalAdequacyRatio is { } car ? FiniteOrNull(car) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        // The label is "T0" on step 0 and "Projected" otherwise. StatusText receives two flags
        // from the shared CanadaCalculationStatus: Complete and Partial.
        row.SgRbcProjectionStatus = label + " — " + StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial);
        // The opening wording is used only on step 0. The issue count leaves out issues whose
        // severity is "Information", in any case, and is formatted with thousands separators.
        row.SgRbcProjectionNote = $"{(row.Step == 0 ? "Opening SG RBC 2 result on the opening balance sheet (the Singapore RBC 2 results page basis). " : "Recalculated on the projected positions and liabilities; the SGRBC_ PADs, reserves and premiums run off with each liability's cash flows, the valuation adjustment and supplied C1 amounts follow the projected best estimate, and capital instruments and the financial resource adjustment items are held at their opening value. ")}CAR {summary.CapitalAdequacyRatioDisplay} ({summary.InterventionLevel}); coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Follows the same steps as the SG RBC preparation, on projected.Sam and the SAM item lists
    /// and liability fields. It returns without change when the projected run has no SAM inputs.
    /// </summary>
    private static void PrepareProjectedSamInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var inputs = projected.Sam;
        if (inputs is null)
        {
            return;
        }

        // NaN or infinity gives 1; finite values are held between 0 and 5.
        var scale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;

        foreach (var id in SamItemsFollowingBestEstimate)
        {
            // Present, finite amounts are rescaled; absent ids are not created.
            if (inputs.Items.TryGetValue(id, out var value) && value is { } amount && double.IsFinite(amount))
            {
                inputs.Items[id] = amount * scale;
            }
        }

        foreach (var id in SamItemsOpeningOnly)
        {
            inputs.Items.Remove(id);
        }

        // Close factor per liability: the share of the opening best estimate liability still outstanding at
        // the projection date, from the undiscounted cash-flow totals.
        var opening = source.ValuationDate.Date;
        // Same close factor as for SG RBC: later absolute cash flows after asOf divided by those
        // after the opening, with 0 when the opening total is 1e-12 or less.
        var closeFactors = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                var openingTotal = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                var outstanding = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                return openingTotal > 1e-12 ? outstanding / openingTotal : 0d;
            }, StringComparer.OrdinalIgnoreCase);

        foreach (var line in inputs.Liabilities)
        {
            // A trimmed id that matches no group falls back to the clamped best-estimate ratio.
            var close = closeFactors.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var factor) ? factor : scale;
            if (line.SurrenderValue is { } surrenderValue)
            {
                // Only non-null amounts are scaled, so blanks remain blank.
                line.SurrenderValue = surrenderValue * close;
            }

            if (line.CapitalAtRisk is { } capitalAtRisk)
            {
                line.CapitalAtRisk = capitalAtRisk * close;
            }

            if (line.Expenses12m is { } expenses)
            {
                line.Expenses12m = expenses * close;
            }

            if (line.AssetsUnderManagement is { } assetsUnderManagement)
            {
                line.AssetsUnderManagement = assetsUnderManagement * close;
            }

            if (line.EarnedPremium12m is { } earnedPremium)
            {
                line.EarnedPremium12m = earnedPremium * close;
            }

            if (line.NetPremiumNext12m is { } netPremiumNext)
            {
                line.NetPremiumNext12m = netPremiumNext * close;
            }

            if (line.NetPremiumLast12m is { } netPremiumLast)
            {
                line.NetPremiumLast12m = netPremiumLast * close;
            }

            if (line.FuturePremiumExisting is { } futureExisting)
            {
                line.FuturePremiumExisting = futureExisting * close;
            }

            if (line.FuturePremiumFuture is { } futureFuture)
            {
                line.FuturePremiumFuture = futureFuture * close;
            }

            if (line.CatMethod2Premium is { } catMethod2Premium)
            {
                line.CatMethod2Premium = catMethod2Premium * close;
            }

            // A loaded prior-period premium is a point-in-time fact about the opening balance sheet; once the
            // projection date has moved past T0 it would be comparing the wrong two periods.
            if (asOf.Date > opening)
            {
                // Kept on the T0 date and cleared at any later calendar date.
                line.EarnedPremiumPrior12m = null;
            }
        }
    }

    /// <summary>
    /// Writes the projected-year SAM summary onto a year row. The calculation runs once on the projected
    /// positions and liabilities at the date being recalculated: T0 is this view's opening result.
    /// </summary>
    private static void PopulateSamProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        SamCalculationPackage? result,
        string? failure)
    {
        // Switched off takes precedence over any result or failure supplied.
        if (!enabled)
        {
            row.SamProjectionStatus = "Disabled";
            row.SamProjectionNote = "South Africa SAM is switched off for this run.";
            return;
        }

        // Year 0 always continues, so the opening SAM result is written even when ProjectSAM is
        // off.
        if (!project && row.Step > 0)
        {
            row.SamProjectionStatus = "Not projected";
            row.SamProjectionNote = "SAM is not recalculated at later dates; the opening result is on the year-0 row. Set ProjectSAM to TRUE on the SAM tab to recalculate it at each date.";
            return;
        }

        if (result is null || !result.Summary.Calculated)
        {
            row.SamProjectionStatus = "Unavailable";
            // An explicit failure message wins over the summary's status text, which in turn wins
            // over the generic sentence.
            row.SamProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } status
                    ? status
                    : "The SAM calculation did not run at this date."
                : "The SAM calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        row.SamProjectedScr = FiniteOrNull(summary.Scr);
        row.SamProjectedMcr = FiniteOrNull(summary.MinimumCapitalRequirement);
        row.SamProjectedEligibleOwnFunds = FiniteOrNull(summary.EligibleOwnFundsScr);
        // A null SCR cover ratio in the summary leaves the row value null.
        row.SamProjectedScrCover = summary.ScrCoverRatio is { } cover ? FiniteOrNull(cover) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        // Uses the same CanadaCalculationStatus values and StatusText helper as the other regimes.
        row.SamProjectionStatus = label + " — " + StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial);
        // The note's first sentence depends on the step. The trailing count excludes "Information"
        // issues, compared without regard to case.
        row.SamProjectionNote = $"{(row.Step == 0 ? "Opening SAM result on the opening balance sheet (the South Africa SAM results page basis). " : "Recalculated on the projected positions and liabilities; the SAM_ premiums, capital at risk and expenses run off with each liability's cash flows, the valuation adjustment and supplied requirements follow the projected best estimate, and the capital items are held at their opening value. ")}SCR cover {summary.ScrCoverRatioDisplay} ({summary.InterventionLevel}); coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Same pattern on projected.SandP. In addition, non-life lines are scaled by the best-estimate
    /// ratio rather than by a cash-flow close factor.
    /// </summary>
    private static void PrepareProjectedSandPInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var inputs = projected.SandP;
        if (inputs is null)
        {
            return;
        }

        // Non-finite ratios become 1; finite ones are held between 0 and 5.
        var scale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;

        // Items with no liability behind them follow the projected best-estimate headline.
        foreach (var id in SandPItemsFollowingBestEstimate)
        {
            if (inputs.Items.TryGetValue(id, out var value) && value is { } amount && double.IsFinite(amount))
            {
                inputs.Items[id] = amount * scale;
            }
        }

        // These ids are dropped, so a later-date calculation does not reuse opening-only figures.
        foreach (var id in SandPItemsOpeningOnly)
        {
            inputs.Items.Remove(id);
        }

        // Each non-life line is multiplied by the ratio unconditionally, with no null check. This
        // happens even at T0 if the ratio is not 1.
        foreach (var line in inputs.NonLifeLines)
        {
            line.NetPremium *= scale;
            line.NetReserves *= scale;
        }

        // Close factor per liability: the share of the opening best estimate liability still outstanding at
        // the projection date, from the undiscounted cash-flow totals, so the liability-line amounts below
        // run off with the cash flows.
        var opening = source.ValuationDate.Date;
        // Close factor example: later flows totalling 200 after the opening and 50 after asOf give
        // 0.25. A liability with no flows after the opening gets 0.
        var closeFactors = liabilityCashflows
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                var openingTotal = g.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
                var outstanding = g.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
                return openingTotal > 1e-12 ? outstanding / openingTotal : 0d;
            }, StringComparer.OrdinalIgnoreCase);

        foreach (var line in inputs.Liabilities)
        {
            // Trimmed-id lookup; an unmatched or null id uses the clamped best-estimate ratio.
            var close = closeFactors.TryGetValue(line.LiabilityId?.Trim() ?? string.Empty, out var factor) ? factor : scale;
            // Null amounts are skipped and stay null; present ones are multiplied by the same
            // factor.
            if (line.NetPremium is { } netPremium)
            {
                line.NetPremium = netPremium * close;
            }

            if (line.NetReserves is { } netReserves)
            {
                line.NetReserves = netReserves * close;
            }

            if (line.NetAmountAtRisk is { } netAmountAtRisk)
            {
                line.NetAmountAtRisk = netAmountAtRisk * close;
            }

            if (line.Claims is { } claims)
            {
                line.Claims = claims * close;
            }

            if (line.ClaimReserves is { } claimReserves)
            {
                line.ClaimReserves = claimReserves * close;
            }

            if (line.ReinsuranceRecoverable is { } reinsuranceRecoverable)
            {
                line.ReinsuranceRecoverable = reinsuranceRecoverable * close;
            }
        }
    }

    /// <summary>
    /// Writes the projected-year S&P summary onto a year row. The calculation runs once on the projected
    /// positions and liabilities at the date being recalculated: T0 is this view's opening result.
    /// </summary>
    private static void PopulateSandPProjection(
        ProjectionScenarioYearResult row,
        RunModel run,
        bool enabled,
        bool project,
        SandPCalculationPackage? result,
        string? failure)
    {
        // Disabled is reported first, whatever result or failure is passed.
        if (!enabled)
        {
            row.SandPProjectionStatus = "Disabled";
            row.SandPProjectionNote = "The S&P capital model is switched off for this run.";
            return;
        }

        // Only later steps are stopped here, so year 0 still shows the opening S&P result.
        if (!project && row.Step > 0)
        {
            row.SandPProjectionStatus = "Not projected";
            row.SandPProjectionNote = "The S&P capital model is not recalculated at later dates; the opening result is on the year-0 row. Set ProjectSP to TRUE on the S&P tab to recalculate it at each date.";
            return;
        }

        if (result is null || !result.Summary.Calculated)
        {
            row.SandPProjectionStatus = "Unavailable";
            // The failure text takes precedence, then the summary's status text, then a fixed
            // sentence.
            row.SandPProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } status
                    ? status
                    : "The S&P calculation did not run at this date."
                : "The S&P calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        // The four requirement levels are copied separately, moderate through extreme.
        row.SandPProjectedRequirement = FiniteOrNull(summary.TotalRequirement.Moderate);
        row.SandPProjectedSubstantialRequirement = FiniteOrNull(summary.TotalRequirement.Substantial);
        row.SandPProjectedSevereRequirement = FiniteOrNull(summary.TotalRequirement.Severe);
        row.SandPProjectedExtremeRequirement = FiniteOrNull(summary.TotalRequirement.Extreme);
        row.SandPProjectedTotalAdjustedCapital = FiniteOrNull(summary.TotalAdjustedCapital);
        // Both ratios are read only when the list holds exactly four entries. Index 3 is shown as
        // the 99.5% ratio and index 0 as the 99.99% ratio. Any other count leaves both null.
        row.SandPProjectedRatio = summary.Ratio.Count == 4 && summary.Ratio[3] is { } ratio99_5 ? FiniteOrNull(ratio99_5) : null;
        row.SandPProjectedExtremeRatio = summary.Ratio.Count == 4 && summary.Ratio[0] is { } ratio99_99 ? FiniteOrNull(ratio99_99) : null;
        row.SandPProjectedCategory = summary.CapitalCategoryName;
        // The run argument is used only here. The factor book is built from the run's S&P
        // overrides, or from an empty list when the run has no S&P inputs.
        var (ratio99Shortfall, extreme99Shortfall) = MimeNo.Engine.SandP.SandPFactors.CategoryShortfalls(new CanadaFactorBook("S&P", run.SandP?.FactorOverrides ?? new List<CanadaFactorOverrideInput>()));
        // The two shortfalls are stored together with the summary's breach-risk value as one
        // tuple.
        row.SandPCategoryBasis = (ratio99Shortfall, extreme99Shortfall, summary.RegulatoryBreachRisk);
        var label = row.Step == 0 ? "T0" : "Projected";
        row.SandPProjectionStatus = label + " — " + StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial);
        // On later steps the note describes how each input group was carried forward. It closes
        // with both ratios, the category, and a count of issues other than "Information".
        row.SandPProjectionNote = $"{(row.Step == 0 ? "Opening S&P result on the opening balance sheet (the S&P capital model results page basis). " : "Recalculated on the projected positions and liabilities; the SP_ premiums, reserves and net amounts at risk run off with each liability's cash flows, the catastrophe, product-specific and value-in-force amounts follow the projected best estimate, TAC starts from the projected net assets and the TAC adjustments are held at their opening value. ")}Capital ratio {summary.RatioDisplay(3)} at 99.5% and {summary.RatioDisplay(0)} at 99.99%; capital and earnings {summary.CapitalCategoryName} (indicative); coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }
}
