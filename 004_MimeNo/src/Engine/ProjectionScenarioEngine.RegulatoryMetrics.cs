/*
 * Fills each projection step's regulatory and per-liability figures for the scenario engine,
 * writing into the year row, the package's liability lines and the asset positions passed in.
 * Liability lines combine remaining projected cashflows with the matching lines of an ALVIRIO
 * calculation package, and cashflow ids with no source liability become new-business lines.
 * Projected Solvency II capital comes from rebuilding a run and recalculating it through the
 * valuation engine, with cancellation checked inside every progress callback. Eligible own funds
 * and the ratio then combine the row's balance sheet with the projected summary and an own-funds
 * bridge scaled from the base reference. Fund positions are repriced for curve moves using
 * look-through durations, and each position stores the projection year it was last priced at, so
 * every call measures only the move since the previous call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    // ---------------------------------------------------------------------
    // Per-liability projected cashflow detail.
    // ---------------------------------------------------------------------

    private static void AddProjectionLiabilityLineSnapshot(
        ProjectionScenarioPackage package,
        ProjectionScenarioInput scenario,
        RunModel sourceRun,
        Dictionary<string, List<ProjectedLiabilityCashflow>> cashflowsById,
        ProjectionCurveSurface surface,
        DateTime asOf,
        DateTime? nextDate,
        double policyholderLinkedBel,
        double sourceLinkedBelTotal,
        CalculationPackage? alvirioPackage)
    {
        // A null ALVIRIO package yields an empty lookup, so every line reports SolvencyIiCalculated
        // false and zero interest figures. Ids match case-insensitively; a duplicate id in the
        // package throws from ToDictionary.
        var lineLookup = alvirioPackage?.Liabilities.ToDictionary(
            x => x.Id,
            StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, LiabilityResult>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive set of source ids; the second loop uses it to tell source liabilities
        // apart from projected new business.
        var sourceLiabilityIds = sourceRun.Liabilities
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every source liability gets a line, even when it has no cashflows left, so line counts
        // per step stay stable for the source book.
        foreach (var liability in sourceRun.Liabilities)
        {
            // A missing or null cashflow list is treated as empty, which gives zero count, zero
            // term and zero outgo rather than an exception.
            if (!cashflowsById.TryGetValue(liability.Id, out var rawFlows) || rawFlows is null)
                rawFlows = new List<ProjectedLiabilityCashflow>();

            // Only payments strictly after the projection date remain, so a payment falling
            // exactly on asOf counts as already paid.
            var flows = rawFlows.Where(x => x.PaymentDate > asOf).ToList();
            // alvirioLine stays null when the package has no line for this id, which drives the
            // false and zero Solvency II fields below.
            lineLookup.TryGetValue(liability.Id, out var alvirioLine);
            var linked = IsPolicyholderLinkedLiability(liability);
            double basePv;
            // Linked liabilities take a share of the projected policyholder-linked BEL instead of
            // discounting their own flows. This path needs a positive projected total and a source
            // total above 1e-12; otherwise the line falls back to discounting its flows.
            if (linked && policyholderLinkedBel > 0d && sourceLinkedBelTotal > 1e-12)
            {
                // Source BEL converted to the reporting currency and floored at zero, so a
                // negative source BEL gets no share of the linked total.
                var sourceFxBel = Math.Max(0d, liability.BaseBel
                    * FxConverter.Rate(sourceRun, liability.Currency, sourceRun.ReportingCurrency));
                // Pro-rata share: a projected linked BEL of 900, a source total of 1000 and this
                // liability's 250 give 900 × 250 / 1000 = 225.
                basePv = policyholderLinkedBel * sourceFxBel / sourceLinkedBelTotal;
            }
            else
            {
                // With no remaining flows the PV is zero without calling LiabilityPv.
                basePv = flows.Count == 0
                    ? 0d
                    : LiabilityPv(surface, flows, asOf);
            }
            // With no remaining flows the final payment is asOf itself, so the term below comes
            // out as zero. Otherwise it is the last remaining flow's date; for example, 730.5 days
            // ahead gives 730.5 / 365.25 = 2.0 years.
            var finalPayment = flows.Count == 0 ? asOf : flows[^1].PaymentDate;
            // Outgo due up to the next projection date, summed as LocalCashflow × Fx for each
            // flow. When there is no next date the outgo is zero.
            var nextOutgo = nextDate is null ? 0d : flows.Where(x => x.PaymentDate > asOf && x.PaymentDate <= nextDate.Value).Sum(x => x.LocalCashflow * x.Fx);
            // The pool is read from the unfiltered list, so a liability whose flows are all paid
            // still keeps its pool. A default is chosen only when there are no flows at all.
            var pool = rawFlows.FirstOrDefault()?.ProjectionPool
                ?? (linked ? "Unit-linked / separate account" : "Technical liabilities");

            package.LiabilityLines.Add(new ProjectionLiabilityLineResult
            {
                ScenarioId = scenario.ScenarioId,
                ScenarioName = scenario.Name,
                Step = package.Years.Count - 1,
                ProjectionYear = ProjectionYear(surface.ValuationDate, asOf),
                ProjectionDate = asOf,
                LiabilityId = liability.Id,
                Name = liability.Name,
                LiabilityClass = liability.LiabilityClass,
                Currency = liability.Currency,
                ProjectionPool = pool,
                IsPolicyholderLinked = linked,
                BaseBel = basePv,
                RemainingCashflowCount = flows.Count,
                RemainingTermYears = Math.Max(0d, (finalPayment - asOf).TotalDays / 365.25),
                NextOutgo = nextOutgo,
                SolvencyIiCalculated = alvirioLine is not null,
                SolvencyIiBel = alvirioLine?.BaseBel,
                InterestUpBel = alvirioLine?.InterestUpBel ?? 0d,
                InterestDownBel = alvirioLine?.InterestDownBel ?? 0d,
                InterestScr = alvirioLine?.InterestScr ?? 0d,
                BindingDirection = alvirioLine?.BindingDirection ?? string.Empty,
                PvWeightedDuration = alvirioLine?.PvWeightedDuration ?? 0d
            });
        }

        // Cashflows without a source liability are projected new business.
        foreach (var (liabilityId, rawFlows) in cashflowsById)
        {
            // Ids already reported as source liabilities are skipped, and the match ignores case.
            if (sourceLiabilityIds.Contains(liabilityId)) continue;

            var flows = rawFlows.Where(x => x.PaymentDate > asOf).ToList();
            // Unlike source liabilities, a new-business id with no flows after asOf produces no
            // line at all.
            if (flows.Count == 0) continue;
            // Currency and pool below come from the first remaining flow, and BEL is always
            // discounted, because new business is never treated as policyholder-linked.
            lineLookup.TryGetValue(liabilityId, out var alvirioLine);

            package.LiabilityLines.Add(new ProjectionLiabilityLineResult
            {
                ScenarioId = scenario.ScenarioId,
                ScenarioName = scenario.Name,
                Step = package.Years.Count - 1,
                ProjectionYear = ProjectionYear(surface.ValuationDate, asOf),
                ProjectionDate = asOf,
                LiabilityId = liabilityId,
                Name = $"Projected new business {liabilityId}",
                LiabilityClass = "Projected new business",
                Currency = flows[0].Currency,
                ProjectionPool = flows[0].ProjectionPool,
                IsPolicyholderLinked = false,
                BaseBel = LiabilityPv(surface, flows, asOf),
                RemainingCashflowCount = flows.Count,
                RemainingTermYears = Math.Max(0d, (flows[^1].PaymentDate - asOf).TotalDays / 365.25),
                NextOutgo = nextDate is null ? 0d : flows.Where(x => x.PaymentDate <= nextDate.Value).Sum(x => x.LocalCashflow * x.Fx),
                SolvencyIiCalculated = alvirioLine is not null,
                SolvencyIiBel = alvirioLine?.BaseBel,
                InterestUpBel = alvirioLine?.InterestUpBel ?? 0d,
                InterestDownBel = alvirioLine?.InterestDownBel ?? 0d,
                InterestScr = alvirioLine?.InterestScr ?? 0d,
                BindingDirection = alvirioLine?.BindingDirection ?? string.Empty,
                PvWeightedDuration = alvirioLine?.PvWeightedDuration ?? 0d,
            });
        }
    }

    // ---------------------------------------------------------------------
    // Fixed-income metrics sampled at the projection date.
    // ---------------------------------------------------------------------

    private const double FixedIncomePositionEpsilon = 1e-10;

    /// <summary>
    /// Writes market value, spread and maturity for fixed income on the row. A position's value is
    /// floored at zero, and any value not above 1e-10 is dropped from every total.
    /// </summary>
    private static void PopulateFixedIncomeMetrics(ProjectionScenarioYearResult row, List<ProjectedAssetPosition> positions, ProjectionCurveSurface surface, DateTime asOf)
    {
        // Each tuple keeps the value computed once at asOf, so the spread and maturity weightings
        // reuse it instead of revaluing the position.
        var fixedIncome = positions.Where(x => x.IsFixedIncome).Select(x => (Position: x, Value: Math.Max(0d, x.Value(surface, asOf)))).Where(x => x.Value > FixedIncomePositionEpsilon).ToList();
        row.FixedIncomeMarketValue = fixedIncome.Sum(x => x.Value);
        // With no fixed income the weighted spread and maturity are left as they were, which
        // avoids dividing by zero.
        if (row.FixedIncomeMarketValue <= 1e-12) return;
        // Value-weighted spread in basis points: values 60 and 40 with spreads 0.01 and 0.02 give
        // (60×100 + 40×200) / 100 = 140 bp.
        row.FixedIncomeWeightedSpreadBp = fixedIncome.Sum(x => x.Value * x.Position.Spread * 10000d) / row.FixedIncomeMarketValue;
        row.FixedIncomeWeightedRemainingMaturity = fixedIncome.Sum(x => x.Value * x.Position.RemainingMaturityYears(asOf)) / row.FixedIncomeMarketValue;
    }

    /// <summary>
    /// Sets the ICS status, the note and, for the opening row only, the ICS figures. The checks run
    /// in a fixed order: disabled, then step, then whether the opening calculation ran.
    /// </summary>
    private static void PopulateIcsProjectionCoverage(
        ProjectionScenarioYearResult row,
        bool enabled,
        IcsCalculationPackage openingPackage)
    {
        if (!enabled)
        {
            row.IcsProjectionCoverageStatus = "Disabled";
            row.IcsProjectionCoverageNote = "ICS overlay is disabled for this run.";
            return;
        }
        // Only the opening row carries an ICS result. Rows t>0 show
        // "Unavailable": there is no adopted forward PCR / MOCE / own-fund
        // methodology behind any projected position.
        if (row.Step != 0)
        {
            row.IcsProjectionCoverageStatus = "Unavailable";
            row.IcsProjectionCoverageNote =
                "Forward ICS is not calculated: no adopted forward PCR, MOCE, " +
                "balance-sheet attestation or eligible-capital-resources " +
                "methodology is configured.";
            return;
        }

        // Every ICS figure below comes from the opening package summary, whatever the row's date.
        var s = openingPackage.Summary;
        if (!s.Calculated)
        {
            row.IcsProjectionCoverageStatus = "Not calculated";
            row.IcsProjectionCoverageNote = "The opening ICS calculation did not run.";
            return;
        }

        row.IcsMavAssets = FiniteOrNull(s.MavAssets);
        row.IcsCurrentEstimate = FiniteOrNull(s.CurrentEstimate);
        row.IcsMoce = FiniteOrNull(s.Moce);
        row.IcsMavLiabilities = FiniteOrNull(s.MavLiabilities);
        // Eligible capital resources are shown only when they were explicitly supplied; otherwise
        // the field stays null instead of showing a derived value.
        row.IcsEligibleCapitalResources = s.HasExplicitCapitalResources
            ? FiniteOrNull(s.EligibleCapitalResources)
            : null;
        row.IcsPrescribedCapitalRequirement = FiniteOrNull(s.PrescribedCapitalRequirement);
        row.IcsCapitalRatio = s.DisplayCapitalRatio;
        // The ratio basis is blank whenever no ratio is displayed, so a basis label never appears
        // beside an empty ratio.
        row.IcsCapitalRatioBasis = row.IcsCapitalRatio is null
            ? string.Empty
            : IcsRatioBases.Of(s);
        // The status is chosen in order: effective ratio, then indicative ratio, then a complete
        // PCR without a ratio, then the raw status.
        row.IcsProjectionCoverageStatus = s.HasEffectiveCapitalRatio
            ? "T0 — Complete"
            : s.HasIndicativeCapitalRatio
                ? $"T0 — {s.Status}; indicative ratio"
                : s.Status == IcsCalculationStatus.Complete
                    ? "T0 — PCR complete; ratio N/A"
                    : $"T0 — {s.Status}";
        // Counts every coverage issue in the opening package; nothing filters them by severity
        // here.
        var criticalIssues = openingPackage.CoverageIssues.Count;
        row.IcsProjectionCoverageNote =
            $"Opening ICS result; {s.CapitalRatioStatus}. " +
            $"Coverage issues: {criticalIssues:N0}. Future rows are not projected ICS results.";
    }

    // NaN and +/-Infinity both become null, so bindings render a
    // non-finite value as empty text instead of a wrong 0.
    private static double? FiniteOrNull(double value) =>
        double.IsFinite(value) ? value : null;

    /// <summary>
    /// Builds a projected regulatory run for one step and recalculates it in place, passing
    /// progress and cancellation down through three callbacks: asset progress, phase changes and
    /// liability detail.
    /// </summary>
    private CalculationPackage CalculateProjectedRegulatoryPackage(
        ProjectedRunTemplate template,
        RunModel sourceRun,
        ProjectionCurveSurface surface,
        List<ProjectedAssetPosition> positions,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        List<ProjectedOtherLiabilityPosition> otherLiabilityPositions,
        DateTime asOf,
        double cashBalance,
        ProjectionScenarioYearResult row,
        double baseBel,
        RegulatoryOverlays overlays,
        double dynamicVaSpreadShockBp,
        CalculationSummary baseReference,
        Action<ProjectionScenarioProgress>? progress,
        ProjectionScenarioInput scenario,
        double projectionYear,
        int step,
        int totalSteps,
        CancellationToken cancellationToken,
        ProjectedLiabilityBasis? liabilityBasis = null)
    {
        // Derivatives and securities financing are included only as the scenario asks, and an
        // optional liability basis passes straight through to the builder.
        var scr = BuildProjectedSolvencyIiRun(
            template,
            sourceRun,
            surface,
            positions,
            liabilityCashflows,
            otherLiabilityPositions,
            asOf,
            cashBalance,
            row,
            baseBel,
            overlays,
            dynamicVaSpreadShockBp,
            includeDerivatives: scenario.IncludeDerivatives,
            includeSft: scenario.IncludeSft,
            liabilityBasis);

        // Checked once before the expensive recalculation starts. The callbacks below check again,
        // so a cancellation during the run surfaces from inside the engine.
        cancellationToken.ThrowIfCancellationRequested();
        // The label depends only on whether the Solvency II overlay is on, and it prefixes every
        // phase message.
        var phaseLabel = overlays.SolvencyIi ? "Recalculating projected ALVIRIO SCR" : "Recalculating projected regulatory capital";
        var result = _valuationEngine.CalculateProjectedBaseStateInPlace(
            scr,
            baseReference,
            // Asset progress is throttled through ShouldReportWorkProgress.
            (completed, total) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The asset count is reported only when ShouldReportWorkProgress allows it, but
                // cancellation is still checked on every callback.
                if (ShouldReportWorkProgress(completed, total))
                    ReportProgress(
                        progress,
                        scenario,
                        projectionYear,
                        step,
                        totalSteps,
                        overlays.SolvencyIi
                            ? $"Recalculating projected ALVIRIO SCR — assets {completed:N0} / {total:N0}"
                            : $"Recalculating projected regulatory capital — assets {completed:N0} / {total:N0}",
                        completed,
                        total,
                        "assets");
            },
            phase =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(
                    progress,
                    scenario,
                    projectionYear,
                    step,
                    totalSteps,
                    $"{phaseLabel} — {phase}");
            },
            (completed, total, detail) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!ShouldReportWorkProgress(completed, total)) return;
                // Only the detail "liability cashflow scan" (ignoring case) is reported as
                // cashflow rows; any other detail text is reported as liabilities.
                if (detail.Equals("liability cashflow scan", StringComparison.OrdinalIgnoreCase))
                    ReportProgress(
                        progress,
                        scenario,
                        projectionYear,
                        step,
                        totalSteps,
                        $"ALVIRIO SCR — liability cashflows {completed:N0} / {total:N0}",
                        completed,
                        total,
                        "cashflow rows");
                else
                    ReportProgress(
                        progress,
                        scenario,
                        projectionYear,
                        step,
                        totalSteps,
                        $"ALVIRIO SCR — liabilities {completed:N0} / {total:N0}",
                        completed,
                        total,
                        "liabilities");
            });

        return result;
    }

    /// <summary>
    /// Writes the Solvency II figures to the row. When there is a projected package and the step is
    /// past the opening, own funds are rebuilt from the row's own balance sheet rather than taken
    /// from the package.
    /// </summary>
    private static void PopulateProjectedSolvencyIiMetrics(
        ProjectionScenarioYearResult row,
        CalculationPackage? projectedPackage,
        CalculationSummary baseReference,
        RunModel sourceRun,
        List<ProjectedOtherLiabilityPosition> otherLiabilityPositions,
        ProjectionScenarioInput scenario,
        double discountBasisAdjustment,
        double dynamicVaSpreadShockBp)
    {
        // The opening step, or a step with no projected package, copies the base reference. On
        // this path the discount adjustment and transitional deduction fields are not written.
        if (row.Step == 0 || projectedPackage is null)
        {
            row.SolvencyIiRiskMargin = baseReference.RiskMargin;
            row.SolvencyIiScr = baseReference.TotalScr;
            row.SolvencyIiEligibleOwnFunds = baseReference.OwnFundsProxy;
            row.SolvencyIiOwnFundsBridge = baseReference.OtherOwnFundsAdjustment;
            row.SolvencyIiSolvencyRatio = baseReference.EffectiveSolvencyRatio;
            return;
        }

        var projectedSummary = projectedPackage.Summary;
        // When scaling is on, the bridge follows growth in total assets: base 1000 and projected
        // 1200 give a scale of 1.2.
        var genericScale = scenario.ScaleRegulatoryOwnFundsBridgeWithBalanceSheet
            ? ProjectedBalanceSheetScale(projectedSummary.TotalAssets, baseReference.TotalAssets)
            : 1d;
        // Source subordinated debt in the reporting currency, picked out by the name and category
        // test in IsSubordinatedLiability.
        var sourceSubordinatedReporting = sourceRun.OtherLiabilities
            .Where(IsSubordinatedLiability)
            .Sum(x => x.Amount * FxConverter.Rate(sourceRun, x.Currency, sourceRun.ReportingCurrency));
        var projectedSubordinatedReporting = otherLiabilityPositions.Where(x => x.IsSubordinated).Sum(x => x.ValueReporting);
        // With linking on and source sub-debt present, qualifying sub-debt follows projected
        // sub-debt: 100 growing to 130 gives a scale of 1.3, capped between 0 and 5. Otherwise it
        // falls back to the generic scale.
        var subordinatedScale = scenario.LinkQualifyingSubDebtToProjectedSubDebt && sourceSubordinatedReporting > 1e-12
            ? Math.Clamp(projectedSubordinatedReporting / sourceSubordinatedReporting, 0d, 5d)
            : genericScale;
        var projectedBridge = ProjectOwnFundsBridge(baseReference, genericScale, subordinatedScale, scenario.LinkQualifyingSubDebtToProjectedSubDebt);
        var transitionalDeduction = projectedSummary.TransitionalTechnicalProvisionsDeduction;
        // A non-finite basis adjustment counts as zero, so it cannot turn own funds into NaN.
        var alvirioDiscountAdjustment = double.IsFinite(discountBasisAdjustment) ? discountBasisAdjustment : 0d;
        // Own funds are assets less liabilities and the projected risk margin, with the
        // transitional deduction, the bridge and the basis adjustment added back.
        var eligibleOwnFunds = row.TotalAssets - row.TotalLiabilities - projectedSummary.RiskMargin + transitionalDeduction + projectedBridge + alvirioDiscountAdjustment;
        // Optional parts of the note appear only when they are non-zero, using thresholds of 0 and
        // 1e-9.
        row.Notes = AppendProjectionNote(
            row.Notes,
            $"ALVIRIO OF bridge: {projectedBridge:N0} (generic scale {genericScale:P1}; qualifying sub-debt scale {subordinatedScale:P1})" +
            (transitionalDeduction > 0d ? $"; transitional deduction from technical provisions {transitionalDeduction:N0}" : string.Empty) +
            (Math.Abs(alvirioDiscountAdjustment) > 1e-9 ? $"; Solvency II basis adjustment to BEL (volatility/matching adjustment, supplied TVOG) {alvirioDiscountAdjustment:N0}" : string.Empty) +
            // Disclose the spread path applied at this projection date.
            (Math.Abs(dynamicVaSpreadShockBp) > 1e-9 ? $"; spread path at this date {dynamicVaSpreadShockBp:0.#} bp" : string.Empty));
        row.SolvencyIiRiskMargin = projectedSummary.RiskMargin;
        row.SolvencyIiScr = projectedSummary.TotalScr;
        row.SolvencyIiEligibleOwnFunds = eligibleOwnFunds;
        row.SolvencyIiOwnFundsBridge = projectedBridge;
        row.SolvencyIiDiscountBasisAdjustment = alvirioDiscountAdjustment;
        row.SolvencyIiTransitionalDeduction = transitionalDeduction;
        // A ratio is given only when both the base and the projected summaries carry a
        // solvency-ratio balance sheet and SCR exceeds 1e-12; otherwise it is null.
        row.SolvencyIiSolvencyRatio = baseReference.HasSolvencyRatioBalanceSheet
                                          && projectedSummary.HasSolvencyRatioBalanceSheet
                                          && projectedSummary.TotalScr > 1e-12
            ? eligibleOwnFunds / projectedSummary.TotalScr
            : null;
    }

    /// <summary>
    /// The ratio of projected to base gross assets, clamped to [0, 5]; for example, 6000 / 1000
    /// gives 5. A base at or below 1e-12 gives a neutral 1.
    /// </summary>
    private static double ProjectedBalanceSheetScale(double projectedGrossAssets, double baseGrossAssets)
    {
        if (baseGrossAssets <= 1e-12) return 1d;
        return Math.Clamp(projectedGrossAssets / baseGrossAssets, 0d, 5d);
    }

    /// <summary>
    /// Both scales are clamped to [0, 5] again here, so callers cannot push the bridge past five
    /// times its base.
    /// </summary>
    private static double ProjectOwnFundsBridge(
        CalculationSummary baseReference,
        double genericScale,
        double subordinatedScale,
        bool linkQualifyingSubDebt)
    {
        genericScale = Math.Clamp(genericScale, 0d, 5d);
        subordinatedScale = Math.Clamp(subordinatedScale, 0d, 5d);
        // Without an explicit bridge, the single base adjustment is scaled as one amount.
        if (!baseReference.UsesExplicitOwnFundsBridge)
            return baseReference.OtherOwnFundsAdjustment * genericScale;

        // With an explicit bridge, only qualifying sub-debt may follow the sub-debt scale. For
        // example, with generic 1.1, sub-debt scale 1.3 and linking on, 100 of sub-debt gives 130,
        // while the other components use 1.1.
        var qualifyingScale = linkQualifyingSubDebt ? subordinatedScale : genericScale;
        return baseReference.QualifyingSubordinatedOwnFunds * qualifyingScale
            - baseReference.ForeseeableDistributionsDeduction * genericScale
            - baseReference.GroupOwnFundsDeductions * genericScale
            + baseReference.NonSolvencyIiRegulatedEntityOwnFunds * genericScale
            + baseReference.OtherOwnFundsBridgeResidual * genericScale;
    }

    /// <summary>
    /// Matches "subordinat" anywhere in the category or name, ignoring case, so it covers
    /// "subordinated" and "subordination". A null field is treated as empty.
    /// </summary>
    private static bool IsSubordinatedLiability(OtherLiabilityInput input) =>
        (input.Category ?? string.Empty).Contains("subordinat", StringComparison.OrdinalIgnoreCase)
        || (input.Name ?? string.Empty).Contains("subordinat", StringComparison.OrdinalIgnoreCase);

    private static string AppendProjectionNote(string existing, string note)
    {
        // Blank or whitespace notes are replaced rather than joined, so a note never starts with
        // "; ".
        return string.IsNullOrWhiteSpace(existing) ? note : $"{existing}; {note}";
    }

    /// <summary>
    /// Values from 0 to 6 pass through; anything outside that range becomes 9. For example, -1 and
    /// 7 both give 9, and 3 stays 3.
    /// </summary>
    private static int NormalizeProjectedAlvirioCqs(int cqs) => cqs is < 0 or > 6 ? 9 : cqs;

    /// <summary>
    /// Look-through profile of a fund on the given curves, or null when the
    /// profile is empty or cannot be built.
    /// </summary>
    private static List<FundLookThroughExposure>? FundProfileOrNull(
        RunModel run,
        string fundId,
        CurveSet curves,
        SpreadRiskCalculator spread)
    {
        // Only the four listed exception types become null; any other exception still propagates
        // to the caller.
        try
        {
            // A new case-insensitive set is passed on each call, so nothing carries between
            // separate profile builds. An empty profile is returned as null, just like a failed
            // one.
            var profile = FundLookThroughValuation.Profile(run, fundId, curves, spread, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return profile.Count > 0 ? profile : null;
        }
        catch (Exception exception) when (
            exception is System.IO.InvalidDataException or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            // A malformed look-through must never abort a projection.
            return null;
        }
    }

    /// <summary>
    /// Reprices non-fixed-income fund positions with a look-through profile for the curve move
    /// since their last repricing. It changes each position's carry value and FundRateYear, and
    /// returns the total change in carry.
    /// </summary>
    private static double RevalueFundsForCurveMoves(
        List<ProjectedAssetPosition> positions,
        ProjectionCurveSurface surface,
        DateTime asOf)
    {
        var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
        var carryDelta = 0d;
        foreach (var position in positions)
        {
            if (position.IsFixedIncome)
                continue;
            var profile = position.FundProfile;
            if (profile is null || profile.Count == 0)
                continue;

            var previousYear = position.FundRateYear;
            // The year is recorded before the carry and factor checks, so even a skipped position
            // moves on. A later call then measures only the move since this one.
            position.FundRateYear = projectionYear;
            // A repeat call for the same year makes no further change, so repricing is not applied
            // twice.
            if (previousYear.HasValue && Math.Abs(projectionYear - previousYear.Value) <= 1e-12)
                continue;

            var carry = position.CarryValueReporting;
            if (carry <= 1e-12)
                continue;

            // On the first repricing previousYear is null, so the move is measured from zero
            // deviation against the rolled base curve.
            var moveFactor = FundCurveMoveFactor(profile, surface, previousYear, projectionYear);
            if (!double.IsFinite(moveFactor) || Math.Abs(moveFactor - 1d) <= 1e-15)
                continue;

            // The repriced carry is floored at zero. For example, a carry of 100 with factor 0.97
            // becomes 97 and adds −3 to the returned delta.
            position.CarryValueReporting = Math.Max(0d, carry * moveFactor);
            carryDelta += position.CarryValueReporting - carry;
        }
        return carryDelta;
    }

    /// <summary>
    /// The scenario's move of the risk-free rate at a projection year and tenor: the projected
    /// rate less the base curve rolled forward to that year (the curve shock, or the direct
    /// curve's difference from the base path).
    /// </summary>
    private static double CurveDeviation(ProjectionCurveSurface surface, string currency, double projectionYear, double tenorYears)
        => surface.ProjectedRfr(currency, projectionYear, tenorYears, out _) - surface.RolledBaseRfr(currency, projectionYear, tenorYears);

    /// <summary>
    /// Constituent-weighted repricing factor for a rate move from
    /// <paramref name="fromYear"/> to <paramref name="toYear"/> on the
    /// projection curve surface: a rate rise lowers the factor below one.
    /// Only rate-sensitive constituents contribute; the others keep their
    /// value.
    /// </summary>
    internal static double FundCurveMoveFactor(
        IReadOnlyList<FundLookThroughExposure> profile,
        ProjectionCurveSurface surface,
        double? fromYear,
        double toYear)
    {
        var factor = 1d;
        foreach (var exposure in profile)
        {
            // Zero or non-finite weights and rate-insensitive constituents are skipped and keep
            // their value in the factor.
            if (exposure.Weight == 0d || !double.IsFinite(exposure.Weight) || !IsRateSensitiveConstituent(exposure))
                continue;
            // Effective duration is preferred; modified duration is used only when effective is
            // not positive.
            var duration = exposure.EffectiveDuration > 0d
                ? exposure.EffectiveDuration
                : exposure.ModifiedDuration;
            if (duration <= 0d)
                continue;

            // The curve tenor is floored at a quarter year, but the exponent below still uses the
            // unfloored duration.
            var durationYears = Math.Max(0.25, duration);
            var toDeviation = CurveDeviation(surface, exposure.Currency, toYear, durationYears);
            var fromDeviation = fromYear is null
                ? 0d
                : CurveDeviation(surface, exposure.Currency, fromYear.Value, durationYears);
            var rateMove = toDeviation - fromDeviation;
            // Each term adds weight × (e^(−duration × move) − 1). For example, weight 0.6,
            // duration 5 and a +1% move give 0.6 × (e^−0.05 − 1) ≈ −0.029, so the factor is about
            // 0.971.
            factor += exposure.Weight * (Math.Exp(-duration * rateMove) - 1d);
        }
        // A non-finite total falls back to 1, leaving the value unchanged, and a negative total is
        // floored at zero.
        return double.IsFinite(factor) ? Math.Max(0d, factor) : 1d;
    }

    /// <summary>
    /// A constituent with equity exposure is never rate-sensitive. A fixed
    /// income constituent always is; any other constituent is when it is
    /// not equity (equity release aside), property or real estate and
    /// carries a duration.
    /// </summary>
    private static bool IsRateSensitiveConstituent(FundLookThroughExposure exposure)
    {
        // Any equity type 1 or type 2 exposure above 1e-12 rules out rate sensitivity before the
        // asset class is checked.
        if (exposure.EquityType1Exposure + exposure.EquityType2Exposure > 1e-12)
            return false;
        var assetClass = exposure.AssetClass ?? string.Empty;
        if (InputCatalog.IsFixedIncomeAsset(assetClass))
            return true;
        // && binds tighter than ||, so the equity-release exclusion applies only to the equity
        // test. "Equity release" is therefore not equity-like, while "Private equity" and any
        // "property" class are.
        var isEquityLike = assetClass.Contains("equity", StringComparison.OrdinalIgnoreCase)
            && !assetClass.Contains("equity release", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("property", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("real estate", StringComparison.OrdinalIgnoreCase);
        return !isEquityLike
            && (exposure.ModifiedDuration > 0d || exposure.EffectiveDuration > 0d);
    }

}
