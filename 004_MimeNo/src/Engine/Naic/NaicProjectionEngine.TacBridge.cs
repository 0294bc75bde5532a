/*
 * Rebuilds NAIC total adjusted capital (TAC) from formula-specific capital lines, checks the
 * result against reported figures, and runs the Life trend test on projected TAC. CalculatePcTac
 * and CalculateHealthTac turn a map of line amounts into a ProjectedTacBridge holding total TAC,
 * sensitivity TAC, TAC excluding company DTAs, and a three-part split of the total.
 * TrySetOpeningTacContributions picks the formula, checks the opening lines, builds the bridge,
 * and matches it to the opening package before writing the split onto the row. Validation helpers
 * report through a bool plus a message or an issues list, and audit rows are added through
 * AddFormulaAudit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>NAIC projection: statutory ledger ties and formula-specific capital-line amounts.</summary>
public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Builds the P/C bridge. The deemed liability subtracts eight discount lines and adds the
    /// subsidiary AVR, the dividend-credit share of the subsidiary dividend liability, and the
    /// non-admitted affiliate carrying value. Capital notes are credited up to capitalNoteLimit ×
    /// (pre-credit TAC − surplus notes) − surplus notes, floored at zero. For example, with a limit
    /// of 0.5, pre-credit TAC of 1000 and surplus notes of 100, the limit term is 0.5 × 900 − 100 =
    /// 350 before R. The credit is then the smaller of that term and the capital notes before
    /// limitation.
    /// </summary>
    private static ProjectedTacBridge CalculatePcTac(
        Dictionary<NaicPcCapitalLineType, double> amounts,
        double dividendCredit,
        double capitalNoteLimit)
    {
        // The indexer throws KeyNotFoundException for any line type that is missing from amounts,
        // so callers must supply every line this method reads.
        double A(NaicPcCapitalLineType type) => amounts[type];
        var deemedLiability = -A(NaicPcCapitalLineType.NonTabularDiscountLosses)
            - A(NaicPcCapitalLineType.NonTabularDiscountExpenses)
            - A(NaicPcCapitalLineType.MedicalLossTabularDiscount)
            - A(NaicPcCapitalLineType.MedicalExpenseTabularDiscount)
            - A(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountLosses)
            - A(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountExpenses)
            - A(NaicPcCapitalLineType.SubsidiaryMedicalLossTabularDiscount)
            - A(NaicPcCapitalLineType.SubsidiaryMedicalExpenseTabularDiscount)
            + A(NaicPcCapitalLineType.SubsidiaryAssetValuationReserve)
            + dividendCredit * A(NaicPcCapitalLineType.SubsidiaryDividendLiability)
            + A(NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue);
        var beforeCredit = R(A(NaicPcCapitalLineType.CapitalAndSurplus) + deemedLiability);
        var surplusNotes = A(NaicPcCapitalLineType.SurplusNotes);
        // The Max(0, …) stops a surplus-note-heavy position from producing a negative limit. The
        // Min then caps the credit at the notes actually held.
        var capitalNoteCredit = Math.Min(
            R(Math.Max(0, capitalNoteLimit * (beforeCredit - surplusNotes) - surplusNotes)),
            A(NaicPcCapitalLineType.CapitalNotesBeforeLimitation));
        var total = R(beforeCredit + capitalNoteCredit);
        var capitalAndSurplusContribution = R(A(NaicPcCapitalLineType.CapitalAndSurplus));
        var otherContribution = R(deemedLiability + capitalNoteCredit);
        // The arguments are, in order: total TAC, sensitivity TAC, ex-DTA TAC, the capital and
        // surplus part, the other part, and the remainder. Sensitivity TAC nets DTAs and DTLs for
        // both company and subsidiary, while ex-DTA TAC removes only the company DTA. The
        // remainder holds whatever difference R leaves between the total and the sum of the two
        // parts.
        return new ProjectedTacBridge(
            total,
            R(total - A(NaicPcCapitalLineType.DeferredTaxAssetCompany)
                + A(NaicPcCapitalLineType.DeferredTaxLiabilityCompany)
                - A(NaicPcCapitalLineType.DeferredTaxAssetSubsidiary)
                + A(NaicPcCapitalLineType.DeferredTaxLiabilitySubsidiary)),
            R(total - A(NaicPcCapitalLineType.DeferredTaxAssetCompany)),
            capitalAndSurplusContribution,
            otherContribution,
            R(total - capitalAndSurplusContribution - otherContribution));
    }

    /// <summary>
    /// The Health bridge has no capital-note credit and a shorter deemed liability. The other part
    /// is therefore R(deemedLiability) and, unlike P/C, includes no capital-note credit.
    /// </summary>
    private static ProjectedTacBridge CalculateHealthTac(Dictionary<NaicHealthCapitalLineType, double> amounts, double dividendCredit)
    {
        double A(NaicHealthCapitalLineType type) => amounts[type];
        var deemedLiability = A(NaicHealthCapitalLineType.LifeSubsidiaryAssetValuationReserve)
            + dividendCredit * A(NaicHealthCapitalLineType.LifeSubsidiaryDividendLiability)
            - A(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryTabularDiscounts)
            - A(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryNonTabularDiscounts)
            + A(NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue);
        var total = R(A(NaicHealthCapitalLineType.CapitalAndSurplus) + deemedLiability);
        var capitalAndSurplusContribution = R(A(NaicHealthCapitalLineType.CapitalAndSurplus));
        var otherContribution = R(deemedLiability);
        return new ProjectedTacBridge(
            total,
            R(total - A(NaicHealthCapitalLineType.DeferredTaxAssetCompany)
                + A(NaicHealthCapitalLineType.DeferredTaxLiabilityCompany)
                - A(NaicHealthCapitalLineType.DeferredTaxAssetSubsidiary)
                + A(NaicHealthCapitalLineType.DeferredTaxLiabilitySubsidiary)),
            R(total - A(NaicHealthCapitalLineType.DeferredTaxAssetCompany)),
            capitalAndSurplusContribution,
            otherContribution,
            R(total - capitalAndSurplusContribution - otherContribution));
    }

    private static bool TryReconcileLifeAggregateBridge(
        LifeProjectionCompanyRecords records,
        ProjectedTacBridge bridge,
        out string message)
    {
        // Each of the three figures must be within records.Tolerance, inclusive. A NaN difference
        // fails its comparison, so it counts as not reconciled.
        var reconciled = Math.Abs(records.SameSourceTotalAdjustedCapital - bridge.TotalAdjustedCapital) <= records.Tolerance
            && Math.Abs(records.SameSourceSensitivityTotalAdjustedCapital - bridge.SensitivityTotalAdjustedCapital) <= records.Tolerance
            && Math.Abs(records.SameSourceTotalAdjustedCapitalExcludingDeferredTaxAssets - bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets) <= records.Tolerance;
        message = reconciled ? string.Empty
            : "Projected aggregate LR033 TAC, sensitivity TAC and ex-DTA TAC do not reconcile to the authoritative detailed capital-line bridge.";
        return reconciled;
    }

    /// <summary>
    /// Applies the LR035 trend test and reports any trigger through triggered and actionLevel. It
    /// returns false only when the test applies but cannot be computed; in that case a Partial
    /// audit row is written.
    /// </summary>
    private static bool TryApplyLifeTrend(
        NaicProjectionCapitalInput input,
        double acl,
        double tac,
        double companyActionLevelRbc,
        double trendApplicabilityRbc,
        double trendTriggerRbc,
        string baseActionLevel,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        ICollection<NaicProjectionFormulaComponentResult> auditRows,
        out bool triggered,
        out string actionLevel,
        out string message)
    {
        triggered = false;
        actionLevel = baseActionLevel;
        // The test applies only when ACL is positive and TAC lies in [company action level, trend
        // applicability). A NaN ACL fails acl > 0 and so falls into the not-applicable branch.
        if (!(acl > 0 && tac >= companyActionLevelRbc && tac < trendApplicabilityRbc))
        {
            message = string.Empty;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR035:TREND-TEST",
                NaicProjectionMethod.DirectAmount, null, 0d, NaicCalculationStatus.Complete, input.Source,
                "LR035 trend test is not applicable at the projected TAC/ACL level.");
            return true;
        }
        var prior = new[]
        {
            input.FirstPriorYearTotalAdjustedCapital,
            input.FirstPriorYearAuthorizedControlLevelRbc,
            input.ThirdPriorYearTotalAdjustedCapital,
            input.ThirdPriorYearAuthorizedControlLevelRbc
        };
        // The null-forgiving reads below rely on this check rejecting the prior-year values.
        // Matching source and control names, compared after trimming and ignoring case, also block
        // the test.
        if (!IndependentSources(input.Source, input.ControlSource) || prior.Any(x => !ValidFinite(x)) ||
            input.FirstPriorYearAuthorizedControlLevelRbc < 0 || input.ThirdPriorYearAuthorizedControlLevelRbc < 0)
        {
            message = "LR035 trend applies; direct first- and third-prior-year TAC/ACL amounts and sourced company records are required.";
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR035:TREND-TEST",
                NaicProjectionMethod.DirectAmount, null, null, NaicCalculationStatus.Partial, input.Source, message);
            return false;
        }
        // Example: TAC 300 and ACL 100 give a projected margin of 200. A first-prior margin of 260
        // gives a loss of 60. A third-prior margin of 350 gives (350 − 200) / 3 = 50. The
        // shortfall is the larger value, 60, so TAC after trend is R(240).
        var projectedMargin = tac - acl;
        var firstPriorMargin = R(input.FirstPriorYearTotalAdjustedCapital!.Value - input.FirstPriorYearAuthorizedControlLevelRbc!.Value);
        var thirdPriorMargin = R(input.ThirdPriorYearTotalAdjustedCapital!.Value - input.ThirdPriorYearAuthorizedControlLevelRbc!.Value);
        var firstPriorTermLoss = Math.Max(0d, firstPriorMargin - projectedMargin);
        // The third-prior-year drop is averaged over three years. Both losses are floored at zero,
        // so an improving margin never raises TAC.
        var averageThirdPriorTermLoss = Math.Max(0d, (thirdPriorMargin - projectedMargin) / 3d);
        var trendMarginShortfall = R(Math.Max(firstPriorTermLoss, averageThirdPriorTermLoss));
        var tacAfterTrend = R(tac - trendMarginShortfall);
        // Huge inputs can still overflow the subtractions, so every intermediate value is checked
        // before it is used in the trigger comparison.
        if (new[] { projectedMargin, firstPriorMargin, thirdPriorMargin, firstPriorTermLoss,
            averageThirdPriorTermLoss, trendMarginShortfall, tacAfterTrend }
            .Any(x => !double.IsFinite(x)))
        {
            message = "LR035 trend arithmetic produced a non-finite margin or adjusted TAC.";
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR035:TREND-TEST",
                NaicProjectionMethod.DirectAmount, null, null, NaicCalculationStatus.Partial, input.Source, message);
            return false;
        }
        // The comparison is strict, so TAC after trend equal to the trigger level does not
        // trigger. Without a trigger, actionLevel keeps the base level passed in.
        triggered = tacAfterTrend < trendTriggerRbc;
        if (triggered) actionLevel = "Company Action Level (trend test)";
        message = string.Empty;
        AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR035:TREND-TEST",
            NaicProjectionMethod.DirectAmount, null, tacAfterTrend, NaicCalculationStatus.Complete, input.Source,
            triggered ? "LR035 projected trend test triggered the company action level."
                      : "LR035 projected trend test did not trigger an action level.");
        return true;
    }

    /// <summary>
    /// Recomputes the opening bridge from the opening package's capital lines and checks it against
    /// the package's own whole-dollar TAC figures. Only on success does it write the three
    /// contributions onto the row; any failure leaves them unchanged.
    /// </summary>
    private static bool TrySetOpeningTacContributions(
        RunModel run,
        NaicRbcFormulaType formulaType,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        out string message)
    {
        // Headroom is checked before any line work, so a non-finite opening headroom fails fast
        // with its own message.
        if (!ValidFinite(row.NaicTacAclHeadroom))
        {
            message = "The opening TAC less ACL headroom is non-finite.";
            return false;
        }
        ProjectedTacBridge bridge;
        double openingTac;
        double openingSensitivityTac;
        double openingExclusionTac;
        if (formulaType == NaicRbcFormulaType.PropertyCasualty)
        {
            // Incomplete or non-finite lines are filtered out first, so they count as missing. The
            // check then requires as many groups as the enum has values, each holding exactly one
            // row. A duplicated line type fails even if both amounts agree.
            var groups = (opening.PropertyCasualtyCapitalLines ?? [])
                .Where(x => x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount))
                .GroupBy(x => x.LineType).ToList();
            if (groups.Count != Enum.GetValues<NaicPcCapitalLineType>().Length || groups.Any(x => x.Count() != 1))
            {
                message = "The opening P/C TAC bridge requires one complete finite amount for every capital line.";
                return false;
            }
            // Constants are read only after the lines pass. On failure the message comes from
            // TryPcProjectionConstants.
            if (!TryPcProjectionConstants(run, out var pcConstants, out message)) return false;
            bridge = CalculatePcTac(groups.ToDictionary(x => x.Key, x => x.Single().Amount!.Value), pcConstants.DividendCredit, pcConstants.CapitalNoteLimit);
            openingTac = opening.PropertyCasualtyCapital.TotalAdjustedCapital;
            openingSensitivityTac = opening.PropertyCasualtyCapital.SensitivityTotalAdjustedCapital;
            openingExclusionTac = opening.PropertyCasualtyCapital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        }
        else if (formulaType == NaicRbcFormulaType.Health)
        {
            var groups = (opening.HealthCapitalLines ?? [])
                .Where(x => x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount))
                .GroupBy(x => x.LineType).ToList();
            if (groups.Count != Enum.GetValues<NaicHealthCapitalLineType>().Length || groups.Any(x => x.Count() != 1))
            {
                message = "The opening Health TAC bridge requires one complete finite amount for every capital line.";
                return false;
            }
            if (!TryHealthProjectionConstants(run, out var healthConstants, out message)) return false;
            bridge = CalculateHealthTac(groups.ToDictionary(x => x.Key, x => x.Single().Amount!.Value), healthConstants.DividendCredit);
            openingTac = opening.HealthCapital.TotalAdjustedCapital;
            openingSensitivityTac = opening.HealthCapital.SensitivityTotalAdjustedCapital;
            openingExclusionTac = opening.HealthCapital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        }
        else
        {
            // Every formula type other than P/C and Health takes this Life path. Note that Life
            // sensitivity TAC is read from TaxSensitivityTotalAdjustedCapital.
            var groups = (opening.CapitalLines ?? [])
                .Where(x => x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount))
                .GroupBy(x => x.LineType).ToList();
            if (groups.Count != Enum.GetValues<NaicCapitalLineType>().Length || groups.Any(x => x.Count() != 1))
            {
                message = "The opening Life TAC bridge requires one complete finite amount for every capital line.";
                return false;
            }
            if (!TryConstants(run, out var constants, out message)) return false;
            bridge = CalculateLifeTac(groups.ToDictionary(x => x.Key, x => x.Single().Amount!.Value), constants.DividendCredit, constants.CapitalNoteLimit);
            openingTac = opening.Capital.TotalAdjustedCapital;
            openingSensitivityTac = opening.Capital.TaxSensitivityTotalAdjustedCapital;
            openingExclusionTac = opening.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        }
        // The recomputed total, sensitivity and ex-DTA figures must each be within an absolute
        // 0.01 of the opening package, and every value involved must be finite.
        if (!TacBridgeFinite(bridge) ||
            !double.IsFinite(openingTac) || !double.IsFinite(openingSensitivityTac) || !double.IsFinite(openingExclusionTac) ||
            Math.Abs(bridge.TotalAdjustedCapital - openingTac) > 0.01 ||
            Math.Abs(bridge.SensitivityTotalAdjustedCapital - openingSensitivityTac) > 0.01 ||
            Math.Abs(bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets - openingExclusionTac) > 0.01)
        {
            message = "The recalculated opening formula bridge does not exactly reconcile to the whole-dollar opening TAC results.";
            return false;
        }
        row.NaicTacCapitalAndSurplusContribution = bridge.CapitalAndSurplusContribution;
        row.NaicTacOtherAdjustmentsContribution = bridge.OtherAdjustmentsContribution;
        row.NaicTacRoundingContribution = bridge.RoundingContribution;
        message = string.Empty;
        return true;
    }

    private static bool TacBridgeFinite(ProjectedTacBridge bridge) => AllFinite(bridge.TotalAdjustedCapital,
        bridge.SensitivityTotalAdjustedCapital, bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets,
        bridge.CapitalAndSurplusContribution, bridge.OtherAdjustmentsContribution, bridge.RoundingContribution);

    /// <summary>
    /// Resolves one projected capital-line amount. ScaleOpening multiplies the opening amount by
    /// the supplied factor; any other defined method uses the supplied value as-is. On failure,
    /// amount stays 0.
    /// </summary>
    private static bool TryResolveCapitalLine(
        NaicProjectionMethod method,
        double? supplied,
        double opening,
        string source,
        bool signedDirectAmount,
        out double amount,
        out string message)
    {
        amount = 0;
        // A negative scale is always rejected. A negative direct amount is accepted only when
        // signedDirectAmount is set.
        if (!Enum.IsDefined(method) || !ValidFinite(supplied) || string.IsNullOrWhiteSpace(source) ||
            (method == NaicProjectionMethod.ScaleOpening && supplied < 0) ||
            (method == NaicProjectionMethod.DirectAmount && !signedDirectAmount && supplied < 0))
        {
            message = "A finite permitted amount/scale and source are required; only capital and surplus may be signed.";
            return false;
        }
        amount = method == NaicProjectionMethod.ScaleOpening ? opening * supplied!.Value : supplied!.Value;
        // The sign rule is checked again after scaling. For example, a scale of 1.1 on an opening
        // amount of −50 gives −55, which is rejected unless the line is signed. An overflowing
        // product fails the finite check.
        if (!double.IsFinite(amount) || !signedDirectAmount && amount < 0)
        {
            message = "The resolved capital-line amount is not finite or violates the line sign rule.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Appends one issue for each tie whose actual value is missing, non-finite, or further than
    /// tolerance from the expected value. An invalid tolerance adds a single issue and skips every
    /// tie.
    /// </summary>
    private static void ValidateStatutoryTies(
        ProjectionScenarioYearResult row,
        double tolerance,
        IEnumerable<(string Description, double Expected, double? Actual)> ties,
        List<string> issues)
    {
        if (!double.IsFinite(tolerance) || tolerance < 0)
        {
            issues.Add("The projected TAC bridge tolerance must be finite and non-negative.");
            return;
        }
        foreach (var tie in ties)
        {
            if (!tie.Actual.HasValue || !double.IsFinite(tie.Actual.Value) || Math.Abs(tie.Expected - tie.Actual.Value) > tolerance)
                issues.Add($"Projected {tie.Description} does not tie to the projected statutory ledger within tolerance.");
        }
    }

    /// <summary>
    /// With no issues, writes a Complete row carrying tac. Otherwise it writes a Partial row with
    /// no value and the joined issue text.
    /// </summary>
    private static void AddBridgeControlAudit(
        ICollection<NaicProjectionFormulaComponentResult> auditRows,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcFormulaType formulaType,
        string code,
        List<string> issues,
        double tac) => AddFormulaAudit(auditRows, scenario, row, formulaType, code,
            NaicProjectionMethod.DirectAmount, null, issues.Count == 0 ? tac : null,
            issues.Count == 0 ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial,
            "Projected statutory ledger and formula-specific capital lines",
            issues.Count == 0 ? "Formula-specific capital sources reconcile to the projected statutory ledger." : JoinIssues(issues));

    private static void ValidateLineSet(int suppliedCount, int requiredCount, string form, List<string> issues)
    {
        if (suppliedCount != requiredCount)
            issues.Add($"{form} requires exactly {requiredCount} scenario/year capital rows; {suppliedCount} were supplied.");
    }

    /// <summary>
    /// Both names must be non-blank and differ after trimming, ignoring case. For example, " Ledger
    /// " and "ledger" count as the same source.
    /// </summary>
    private static bool IndependentSources(string? source, string? controlSource) =>
        !string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(controlSource) &&
        !source.Trim().Equals(controlSource.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first six issues are joined, separated by single spaces. Any further issues are
    /// dropped from the message.
    /// </summary>
    private static string JoinIssues(IEnumerable<string> issues) => string.Join(" ", issues.Take(6));

    /// <summary>
    /// Rounds to five decimal places, with midpoints moving away from zero. Because doubles are
    /// binary, a value that prints as a midpoint may not be stored exactly as one.
    /// </summary>
    private static double Round5Projection(double value) => Math.Round(value, 5, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Passes fresh lists for formula audit, statutory line and capital change results, along with
    /// a null final argument. The caller has no reference to those lists, so only auditRows shows
    /// the results.
    /// </summary>
    public void Populate(RunModel run, ProjectionScenarioInput scenario, ProjectionScenarioYearResult row, NaicRbcCalculationPackage opening,
        ICollection<NaicProjectionComponentResult> auditRows) =>
        Populate(run, scenario, row, opening, auditRows,
            new List<NaicProjectionFormulaComponentResult>(),
            new List<NaicProjectionStatutoryLineResult>(),
            new List<NaicProjectionCapitalChangeResult>(),
            null);
}
