/*
 * Fills one projection-year row with NAIC RBC outputs taken from a recalculated calculation
 * package, or marks the row partial or unavailable with a reason. PopulateDerived is the entry
 * point. It runs the statutory step, checks the package status, branches on formula type to write
 * audit rows and copy amounts, sets the TAC contributions, and finally sets the coverage status.
 * Every failure goes through SetPartial, which first wipes all formula outputs so no stale numbers
 * survive. Each path ends in AddCapitalChange, which reads the previous row's coverage status, so
 * rows must be populated in date order. TryConstants separately loads the ten numeric constants
 * from the selected factor pack.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Keeps the ordinary statutory-projection path and the NAIC line-item path separate.
/// The NAIC branch re-runs the existing formula-year factor selection and component aggregation
/// for each projected statement year; it does not grow or discount the opening RBC amount.
/// </summary>
public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Loads the ten required constants from the factor pack the run selects. Keys are trimmed and
    /// matched case-insensitively, and the pack id is compared through SameFactorPack.
    /// With no selected pack the id is an empty string.
    /// </summary>
    private static bool TryConstants(
        RunModel run,
        out ProjectionConstants constants,
        out string message)
    {
        // Out parameters must be assigned before the early false return, so on failure all ten
        // constants come back as the default (zero) values.
        constants = default;
        // A null settings object or null pack id becomes an empty string. Factors are then kept
        // only where SameFactorPack matches that empty id.
        var selectedPack = run.NaicRbcSettings?.FactorPackId ?? string.Empty;
        // Keys are trimmed and compared case-insensitively, so " ACL " and "acl" fall into one
        // group. Every matching row stays in the list handed to TryRequiredNumeric. GroupBy with
        // the same comparer yields unique keys, so ToDictionary cannot hit a duplicate.
        var factors = (run.NaicFormulaFactors ?? [])
            .Where(x => SameFactorPack(x.FactorPackId, selectedPack.Trim()))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);

        // The non-short-circuit & runs every lookup even after one fails. With && the later out
        // variables would not be definitely assigned for the constructor call below.
        var ok =
            TryRequiredNumeric(factors, OperationalRiskKey, out var operationalRiskCap) &
            TryRequiredNumeric(factors, PrimarySecurityMultiplierKey, out var primarySecurityMultiplier) &
            TryRequiredNumeric(factors, AuthorizedControlLevelKey, out var authorizedControlLevelMultiplier) &
            TryRequiredNumeric(factors, MandatoryControlLevelKey, out var mandatoryControlLevelMultiplier) &
            TryRequiredNumeric(factors, RegulatoryActionLevelKey, out var regulatoryActionLevelMultiplier) &
            TryRequiredNumeric(factors, CompanyActionLevelKey, out var companyActionLevelMultiplier) &
            TryRequiredNumeric(factors, TrendApplicabilityKey, out var trendApplicabilityRatio) &
            TryRequiredNumeric(factors, TrendTriggerKey, out var trendTriggerDecline) &
            TryRequiredNumeric(factors, ProjectionDividendCreditKey, out var dividendCreditMultiplier) &
            TryRequiredNumeric(factors, ProjectionCapitalNoteLimitKey, out var capitalNoteLimitRatio);

        if (!ok)
        {
            // One combined message is returned whichever constant or constants failed.
            message = "The selected NAIC factor table must contain one sourced LR031/LR033/LR035 constant for operational risk, primary-security shortfall, ACL, action levels, trend test, dividend credit and capital-note limitation.";
            return false;
        }

        // Values are passed by position, so they must stay in the constructor's parameter order;
        // two swapped doubles would still compile.
        constants = new(
            operationalRiskCap,
            primarySecurityMultiplier,
            authorizedControlLevelMultiplier,
            mandatoryControlLevelMultiplier,
            regulatoryActionLevelMultiplier,
            companyActionLevelMultiplier,
            trendApplicabilityRatio,
            trendTriggerDecline,
            dividendCreditMultiplier,
            capitalNoteLimitRatio);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Copies a Life-formula package onto the row. From PopulateDerived this runs only after each
    /// risk component was checked to have exactly one row, so the ToDictionary below sees no
    /// duplicate keys.
    /// </summary>
    private static void CopyOpening(
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening)
    {
        SetComponentValues(
            row,
            opening.Components.ToDictionary(x => x.RiskComponent, x => x.PostTaxAmount));
        row.NaicRbcAfterCovarianceBeforeOperationalRisk = opening.Capital.RbcAfterCovarianceBeforeOperationalRisk;
        row.NaicGrossOperationalRisk = opening.Capital.GrossOperationalRisk;
        row.NaicNetOperationalRisk = opening.Capital.NetOperationalRisk;
        row.NaicPrimarySecurityShortfallAdjustment = opening.Capital.PrimarySecurityShortfallAdjustment;
        row.NaicSubsidiaryOperationalRiskOffset = opening.Capital.SubsidiaryC4aOffset;
        row.NaicAuthorizedControlLevelRbc = opening.Capital.AuthorizedControlLevelRbc;
        row.NaicTotalAdjustedCapital = opening.Capital.TotalAdjustedCapital;
        row.NaicCapitalRatio = opening.ActionLevel.TotalAdjustedCapitalRatio;
        row.NaicActionLevel = opening.ActionLevel.ActionLevel;
        row.NaicTrendTestTriggered = opening.ActionLevel.TrendTestTriggered;
        row.NaicTaxSensitivityCapitalRatio = opening.ActionLevel.TaxSensitivityTotalAdjustedCapitalRatio;
        row.NaicExDtaCapitalRatio = opening.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio;
        row.NaicTaxSensitivityAuthorizedControlLevelRbc = opening.Capital.TaxSensitivityAuthorizedControlLevelRbc;
        row.NaicTaxSensitivityTotalAdjustedCapital = opening.Capital.TaxSensitivityTotalAdjustedCapital;
        row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = opening.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        // Headroom is rounded to a whole amount. For example, TAC 1500.5 less ACL 1000 gives
        // 500.5, which R rounds to 501.
        row.NaicTacAclHeadroom = R(opening.Capital.TotalAdjustedCapital - opening.Capital.AuthorizedControlLevelRbc);
    }

    private static void SetComponentValues(
        ProjectionScenarioYearResult row,
        IReadOnlyDictionary<NaicRiskComponent, double> values)
    {
        // GetValueOrDefault turns a missing component into 0 rather than null, so every component
        // field set here holds a number.
        row.NaicC0PostTax = values.GetValueOrDefault(NaicRiskComponent.C0);
        row.NaicC1oPostTax = values.GetValueOrDefault(NaicRiskComponent.C1o);
        row.NaicC1csPostTax = values.GetValueOrDefault(NaicRiskComponent.C1cs);
        row.NaicC2PostTax = values.GetValueOrDefault(NaicRiskComponent.C2);
        row.NaicC3aPostTax = values.GetValueOrDefault(NaicRiskComponent.C3a);
        row.NaicC3bPostTax = values.GetValueOrDefault(NaicRiskComponent.C3b);
        row.NaicC3cPostTax = values.GetValueOrDefault(NaicRiskComponent.C3c);
        row.NaicC4aPostTax = values.GetValueOrDefault(NaicRiskComponent.C4a);
        row.NaicC4bPostTax = values.GetValueOrDefault(NaicRiskComponent.C4b);
    }

    /// <summary>
    /// Used for every failure after a package exists. The wipe comes first, so values copied
    /// earlier in PopulateDerived do not remain beside a partial status.
    /// </summary>
    private static void SetPartial(ProjectionScenarioYearResult row, List<string> issues)
    {
        ClearFormulaOutputs(row);

        // This is the same opening-row test used in PopulateDerived and AddCapitalChange. The
        // tolerance also treats a near-zero floating projection year as year 0.
        row.NaicProjectionCoverageStatus = row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10
            ? "T0 — Partial"
            : "Partial";

        // Only the first four issues are shown. With six issues the note is those four joined by
        // spaces plus " (+2 more)". With four or fewer the suffix is empty.
        var display = issues.Take(4).ToList();
        var suffix = issues.Count > display.Count
            ? $" (+{issues.Count - display.Count} more)"
            : string.Empty;

        row.NaicProjectionCoverageNote = string.Join(" ", display) + suffix;
    }

    /// <summary>
    /// Nulls the Life, P&amp;C and Health component outputs and the capital results. The coverage
    /// status, the note and the statutory capital-and-surplus fields are left for the caller.
    /// </summary>
    private static void ClearFormulaOutputs(ProjectionScenarioYearResult row)
    {
        row.NaicC0PostTax = null;
        row.NaicC1oPostTax = null;
        row.NaicC1csPostTax = null;
        row.NaicC2PostTax = null;
        row.NaicC3aPostTax = null;
        row.NaicC3bPostTax = null;
        row.NaicC3cPostTax = null;
        row.NaicC4aPostTax = null;
        row.NaicC4bPostTax = null;
        row.NaicPcR0 = null;
        row.NaicPcR1 = null;
        row.NaicPcR2 = null;
        row.NaicPcR3 = null;
        row.NaicPcR4 = null;
        row.NaicPcR5 = null;
        row.NaicPcRcat = null;
        row.NaicHealthH0 = null;
        row.NaicHealthH1 = null;
        row.NaicHealthH2 = null;
        row.NaicHealthH3 = null;
        row.NaicHealthH4 = null;
        row.NaicRbcAfterCovarianceBeforeOperationalRisk = null;
        row.NaicGrossOperationalRisk = null;
        row.NaicNetOperationalRisk = null;
        row.NaicPrimarySecurityShortfallAdjustment = null;
        row.NaicSubsidiaryOperationalRiskOffset = null;
        row.NaicAuthorizedControlLevelRbc = null;
        row.NaicTotalAdjustedCapital = null;
        row.NaicCapitalRatio = null;
        // The action level gets text instead of null. It matches what ClassifyActionLevel returns
        // when ACL is not positive.
        row.NaicActionLevel = "Not calculated";
        row.NaicTaxSensitivityCapitalRatio = null;
        row.NaicExDtaCapitalRatio = null;
        row.NaicTaxSensitivityAuthorizedControlLevelRbc = null;
        row.NaicTaxSensitivityTotalAdjustedCapital = null;
        row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = null;
        row.NaicTacAclHeadroom = null;
        row.NaicTacCapitalAndSurplusContribution = null;
        row.NaicTacOtherAdjustmentsContribution = null;
        row.NaicTacRoundingContribution = null;
        row.NaicCombinedRatio = null;
        row.NaicTrendTestTriggered = null;
    }

    /// <summary>
    /// Appends one component audit row. The scenario id and the projection year and date come from
    /// the scenario and row arguments, not from the component.
    /// </summary>
    private static void AddAudit(
        ICollection<NaicProjectionComponentResult> rows,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult year,
        NaicRiskComponent component,
        NaicProjectionMethod method,
        double? inputPreTax,
        double? inputTax,
        double? projectedPreTax,
        double? projectedTax,
        double? projectedPostTax,
        NaicCalculationStatus status,
        string source,
        string note)
    {
        rows.Add(new NaicProjectionComponentResult
        {
            ScenarioId = scenario.ScenarioId,
            ProjectionYear = year.ProjectionYear,
            ProjectionDate = year.ProjectionDate,
            RiskComponent = component,
            Method = method,
            InputPreTaxValue = inputPreTax,
            InputTaxEffectValue = inputTax,
            ProjectedPreTaxAmount = projectedPreTax,
            ProjectedTaxEffect = projectedTax,
            ProjectedPostTaxAmount = projectedPostTax,
            Status = status,
            Source = source,
            CoverageNote = note
        });
    }

    /// <summary>
    /// Returns C0 + C4a + √((C1o+C3a)² + (C1cs+C3c)² + C2² + C3b² + C4b²), with any missing
    /// component counted as 0. For example, C0=10, C4a=5, C1o=30, C3a=10 and C2=30 give 15 +
    /// √(1600+900) = 65.
    /// </summary>
    private static double Covariance(IReadOnlyDictionary<NaicRiskComponent, double> values)
    {
        var c0 = values.GetValueOrDefault(NaicRiskComponent.C0);
        var c1o = values.GetValueOrDefault(NaicRiskComponent.C1o);
        var c1cs = values.GetValueOrDefault(NaicRiskComponent.C1cs);
        var c2 = values.GetValueOrDefault(NaicRiskComponent.C2);
        var c3a = values.GetValueOrDefault(NaicRiskComponent.C3a);
        var c3b = values.GetValueOrDefault(NaicRiskComponent.C3b);
        var c3c = values.GetValueOrDefault(NaicRiskComponent.C3c);
        var c4a = values.GetValueOrDefault(NaicRiskComponent.C4a);
        var c4b = values.GetValueOrDefault(NaicRiskComponent.C4b);
        var radicand =
            Math.Pow(c1o + c3a, 2) +
            Math.Pow(c1cs + c3c, 2) +
            Math.Pow(c2, 2) +
            Math.Pow(c3b, 2) +
            Math.Pow(c4b, 2);
        return R(c0 + c4a + Math.Sqrt(Math.Max(0, radicand)));
    }

    /// <summary>
    /// Thresholds are checked from the mandatory level upward, and the first match wins. With ACL
    /// 100, mandatory 70, regulatory 150 and company 200, a TAC of 120 passes the first two checks
    /// and returns "Regulatory Action Level".
    /// </summary>
    private static string ClassifyActionLevel(
        double tac,
        double acl,
        double mandatoryControlLevelRbc,
        double regulatoryActionLevelRbc,
        double companyActionLevelRbc)
    {
        // A zero or negative ACL gives no classification, whatever the TAC.
        if (acl <= 0)
        {
            return "Not calculated";
        }
        if (tac < mandatoryControlLevelRbc)
        {
            return "Mandatory Control Level";
        }
        if (tac < acl)
        {
            return "Authorized Control Level";
        }
        if (tac < regulatoryActionLevelRbc)
        {
            return "Regulatory Action Level";
        }
        return tac < companyActionLevelRbc ? "Company Action Level" : "No action level";
    }

    /// <summary>
    /// The capital movement from the previous projection date of the scenario to this row: each
    /// item as opening, closing and closing − opening, and the TAC change less its three
    /// contribution changes as the reconciliation difference (zero when the bridge closes). Year 0,
    /// or a row without a previous one, compares the row with itself. Without a complete result at
    /// both dates no change is given.
    /// </summary>
    private static void AddCapitalChange(
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        ProjectionScenarioYearResult? priorRow,
        NaicRbcFormulaType formulaType,
        ICollection<NaicProjectionCapitalChangeResult> capitalChanges)
    {
        // An opening row, or a row with no prior row, is compared with itself. Every change then
        // comes out as zero.
        var opening = row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10 || priorRow is null ? row : priorRow;
        // Both labels count, so an opening row that finished can act as the start of the bridge.
        static bool Complete(ProjectionScenarioYearResult r) => r.NaicProjectionCoverageStatus is "Complete" or "T0 — Complete";
        var change = new NaicProjectionCapitalChangeResult
        {
            ScenarioId = scenario.ScenarioId,
            ProjectionYear = row.ProjectionYear,
            ProjectionDate = row.ProjectionDate,
            FormulaType = formulaType
        };
        // Unless both rows finished with a finite TAC, a partial record is still added, so each
        // call adds exactly one record.
        if (!Complete(row) || !Complete(opening) || !ValidFinite(row.NaicTotalAdjustedCapital) || !ValidFinite(opening.NaicTotalAdjustedCapital))
        {
            change.Status = NaicCalculationStatus.Partial;
            change.CoverageNote = "No capital change: a complete NAIC result is needed at both dates.";
            capitalChanges.Add(change);
            return;
        }

        // Gives null when either side is missing, rather than treating the missing side as zero.
        static double? Change(double? from, double? to) => from.HasValue && to.HasValue ? to.Value - from.Value : null;
        change.OpeningStatutoryCapitalAndSurplus = opening.NaicStatutoryCapitalAndSurplus;
        change.ClosingStatutoryCapitalAndSurplus = row.NaicStatutoryCapitalAndSurplus;
        change.StatutoryCapitalAndSurplusChange = Change(opening.NaicStatutoryCapitalAndSurplus, row.NaicStatutoryCapitalAndSurplus);
        change.OpeningTacCapitalAndSurplusContribution = opening.NaicTacCapitalAndSurplusContribution;
        change.ClosingTacCapitalAndSurplusContribution = row.NaicTacCapitalAndSurplusContribution;
        change.TacCapitalAndSurplusContributionChange = Change(opening.NaicTacCapitalAndSurplusContribution, row.NaicTacCapitalAndSurplusContribution);
        change.OpeningOtherTacAdjustments = opening.NaicTacOtherAdjustmentsContribution;
        change.ClosingOtherTacAdjustments = row.NaicTacOtherAdjustmentsContribution;
        change.OtherTacAdjustmentsChange = Change(opening.NaicTacOtherAdjustmentsContribution, row.NaicTacOtherAdjustmentsContribution);
        change.OpeningTacRoundingContribution = opening.NaicTacRoundingContribution;
        change.ClosingTacRoundingContribution = row.NaicTacRoundingContribution;
        change.TacRoundingContributionChange = Change(opening.NaicTacRoundingContribution, row.NaicTacRoundingContribution);
        change.OpeningTotalAdjustedCapital = opening.NaicTotalAdjustedCapital;
        change.ClosingTotalAdjustedCapital = row.NaicTotalAdjustedCapital;
        change.TotalAdjustedCapitalChange = Change(opening.NaicTotalAdjustedCapital, row.NaicTotalAdjustedCapital);
        change.OpeningAuthorizedControlLevelRbc = opening.NaicAuthorizedControlLevelRbc;
        change.ClosingAuthorizedControlLevelRbc = row.NaicAuthorizedControlLevelRbc;
        change.AuthorizedControlLevelRbcChange = Change(opening.NaicAuthorizedControlLevelRbc, row.NaicAuthorizedControlLevelRbc);
        change.OpeningCapitalRatio = opening.NaicCapitalRatio;
        change.ClosingCapitalRatio = row.NaicCapitalRatio;
        change.CapitalRatioChange = Change(opening.NaicCapitalRatio, row.NaicCapitalRatio);
        // TAC is finite on both sides here, so only the contribution changes can be null, and they
        // count as 0. For example, a TAC change of +200 less +150, +45 and +3 leaves a difference
        // of 2.
        change.ReconciliationDifference = change.TotalAdjustedCapitalChange
            - (change.TacCapitalAndSurplusContributionChange ?? 0) - (change.OtherTacAdjustmentsChange ?? 0) - (change.TacRoundingContributionChange ?? 0);
        change.Status = NaicCalculationStatus.Complete;
        // This reference check is true only when the opening selection above picked the row
        // itself.
        change.CoverageNote = ReferenceEquals(opening, row)
            ? "Opening date compared with itself: every change is zero."
            : "Closing less the previous projection date of the scenario.";
        capitalChanges.Add(change);
    }

    /// <summary>
    /// Compares years within 1e-9, so 1.0 and 1.0000000001 count as the same year.
    /// </summary>
    private static bool SameProjectionYear(double left, double right)
    {
        return Math.Abs(left - right) <= 1e-9;
    }

    /// <summary>
    /// Null, NaN and both infinities all fail.
    /// </summary>
    private static bool ValidFinite(double? value) => value is { } x && double.IsFinite(x);
    private static bool ValidNonNegative(double? value) => ValidFinite(value) && value.Value >= 0;
    /// <summary>
    /// Rounds to whole units with midpoints away from zero: 2.5 becomes 3 and −2.5 becomes −3,
    /// where banker's rounding would give 2 and −2.
    /// </summary>
    private static double R(double value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The package and priorRow may be null, the other references may not. Each return path calls
    /// AddCapitalChange exactly once, so every call adds one capital-change record.
    /// </summary>
    internal void PopulateDerived(
        RunModel workingRun,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage? package,
        string? unavailableMessage,
        ICollection<NaicProjectionComponentResult> auditRows,
        ICollection<NaicProjectionFormulaComponentResult> formulaAuditRows,
        ICollection<NaicProjectionStatutoryLineResult> statutoryAuditRows,
        ICollection<NaicProjectionCapitalChangeResult> capitalChanges,
        ProjectionScenarioYearResult? priorRow)
    {
        ArgumentNullException.ThrowIfNull(workingRun);
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(auditRows);
        ArgumentNullException.ThrowIfNull(formulaAuditRows);
        ArgumentNullException.ThrowIfNull(statutoryAuditRows);
        ArgumentNullException.ThrowIfNull(capitalChanges);
        var isOpening = row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10;
        // The formula type is taken from the package if there is one, then from the run settings,
        // and otherwise defaults to life/fraternal.
        var formulaType = package?.Summary.FormulaType
            ?? workingRun.NaicRbcSettings?.FormulaType
            ?? NaicRbcFormulaType.LifeFraternal;
        row.NaicFormulaType = NaicRbcFormulaTypes.Display(formulaType);
        // With no package, an opening row is labelled "T0 — Partial" and any later row
        // "Unavailable". A blank message is replaced with a generic note.
        if (package is null)
        {
            ClearFormulaOutputs(row);
            row.NaicProjectionCoverageStatus = isOpening ? "T0 — Partial" : "Unavailable";
            row.NaicProjectionCoverageNote = string.IsNullOrWhiteSpace(unavailableMessage)
                ? "The NAIC line-item result could not be recalculated for this projection date."
                : unavailableMessage;
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }
        // The statutory line step runs before any formula values are copied. If it fails, the
        // statutory projection note on the row becomes the single issue.
        if (!NaicProjectionStatutoryEngine.PopulateDerived(
            scenario,
            row,
            package,
            statutoryAuditRows))
        {
            SetPartial(row, [row.NaicStatutoryProjectionNote]);
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }
        if (package.Summary.Status != NaicCalculationStatus.Complete)
        {
            // Informational issues are dropped and each remaining one is prefixed with its area
            // when it has one. Exact duplicates are removed in order, so repeated messages count
            // once toward the "+n more" total.
            var issues = package.CoverageIssues
                .Where(x => !x.IsInformational)
                .Select(x => string.IsNullOrWhiteSpace(x.Area) ? x.Message : x.Area + ": " + x.Message)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // A non-complete package with no usable issue text still gets a note naming its
            // formula type and status.
            if (issues.Count == 0)
            {
                issues.Add($"The recalculated {NaicRbcFormulaTypes.Display(formulaType)} result is {package.Summary.Status}.");
            }
            SetPartial(row, issues);
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }
        // This text becomes the note on every audit row written below.
        var basis = isOpening
            ? "Opening annual result calculated from the line items."
            : "Recalculated from the projected line items on the opening formula-year basis.";

        // P&C and Health write formula audit rows. Every other formula type, including the
        // life/fraternal default, takes the nine-component branch.
        switch (formulaType)
        {
            case NaicRbcFormulaType.PropertyCasualty:
                foreach (var x in package.PropertyCasualtyComponents)
                {
                    AddFormulaAudit(
                        formulaAuditRows,
                        scenario,
                        row,
                        formulaType,
                        x.RiskComponent.ToString(),
                        NaicProjectionMethod.DirectAmount,
                        null,
                        x.Amount,
                        NaicCalculationStatus.Complete,
                        x.Source,
                        basis);
                }
                CopyPcOpening(row, package);
                break;
            case NaicRbcFormulaType.Health:
                foreach (var x in package.HealthComponents)
                {
                    AddFormulaAudit(
                        formulaAuditRows,
                        scenario,
                        row,
                        formulaType,
                        x.RiskComponent.ToString(),
                        NaicProjectionMethod.DirectAmount,
                        null,
                        x.Amount,
                        NaicCalculationStatus.Complete,
                        x.Source,
                        basis);
                }
                CopyHealthOpening(row, package);
                break;
            default:
            {
                var byComponent = package.Components
                    .GroupBy(x => x.RiskComponent)
                    .ToDictionary(x => x.Key, x => x.ToList());
                // The component count must equal the enum's value count, and each group must hold
                // exactly one row. Otherwise the row is partial and no component audit rows are
                // written.
                if (byComponent.Count != Enum.GetValues<NaicRiskComponent>().Length ||
                    byComponent.Any(x => x.Value.Count != 1))
                {
                    SetPartial(row, ["The recalculated Life result must contain exactly one row for each of the nine RBC components."]);
                    AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
                    return;
                }
                foreach (var component in Enum.GetValues<NaicRiskComponent>())
                {
                    var x = byComponent[component][0];
                    AddAudit(
                        auditRows,
                        scenario,
                        row,
                        component,
                        NaicProjectionMethod.DirectAmount,
                        null,
                        null,
                        x.PreTaxAmount,
                        x.TaxEffect,
                        x.PostTaxAmount,
                        NaicCalculationStatus.Complete,
                        x.Source,
                        basis);
                }
                CopyOpening(row, package);
                break;
            }
        }

        // If this fails, SetPartial clears the amounts just copied above, although any audit rows
        // already added stay in the collections.
        if (!TrySetOpeningTacContributions(
            workingRun,
            formulaType,
            row,
            package,
            out var tacMessage))
        {
            SetPartial(row, [tacMessage]);
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }

        var summary = package.Summary;
        row.NaicProjectionCoverageStatus = isOpening
            ? "T0 — Complete"
            : "Complete";
        // Invariant culture fixes the number format; a default count of 1234 always prints as
        // "1,234".
        row.NaicProjectionCoverageNote = isOpening
            ? string.Create(CultureInfo.InvariantCulture, $"Opening {summary.FormulaYear} {NaicRbcFormulaTypes.Display(formulaType)} RBC derived from line items ({summary.DefaultedValueCount:N0} documented default(s)).")
            : string.Create(CultureInfo.InvariantCulture, $"Recalculated on the {summary.FormulaYear} {NaicRbcFormulaTypes.Display(formulaType)} formula from the projected positions and liabilities.");
        // This runs after the final status is set, so the completeness check inside
        // AddCapitalChange sees this row as complete.
        AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
    }
}
