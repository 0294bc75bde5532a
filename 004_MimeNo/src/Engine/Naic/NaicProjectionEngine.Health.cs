/*
 * Projects the Health risk-based-capital formula for one scenario-year row and records an audit
 * row for each component or check it resolves. Opening rows copy the annual Health result from the
 * opening package. Later rows do the following in order: resolve H0-H4 from scenario-year inputs,
 * then company records, constants, the row's control tolerance and the capital lines, then compute
 * covariance, operational risk, ACL RBC, ratios and action level. On any failure in a later year,
 * the row is marked partial through SetPartial and the method returns before any projected Health
 * field is written. Audit rows go into the caller's collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Fills one result row for the Health formula. It needs opening.Summary, and it needs
    /// opening.HealthComponents to hold at most one entry per component. An opening row also needs
    /// that collection to hold every component, or the source lookup throws.
    /// </summary>
    private static void PopulateHealth(
        RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ICollection<NaicProjectionFormulaComponentResult> auditRows)
    {
        // Snapshot of the opening H0-H4 amounts. Opening rows audit it directly, and ScaleOpening
        // inputs use it as the base that the input value multiplies.
        var opening0 = new Dictionary<NaicHealthRiskComponent, double>
        {
            [NaicHealthRiskComponent.H0] = opening.Summary.HealthH0,
            [NaicHealthRiskComponent.H1] = opening.Summary.HealthH1,
            [NaicHealthRiskComponent.H2] = opening.Summary.HealthH2,
            [NaicHealthRiskComponent.H3] = opening.Summary.HealthH3,
            [NaicHealthRiskComponent.H4] = opening.Summary.HealthH4
        };
        // ToDictionary throws on a duplicate RiskComponent. This map is built for every year, not
        // only for the opening row.
        Dictionary<NaicHealthRiskComponent, string> openingSources = (opening.HealthComponents ?? []).ToDictionary(x => x.RiskComponent, x => x.Source);
        // A row counts as the opening row when its step is zero or its projection year is within
        // 1e-10 of zero.
        if (row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10)
        {
            foreach (KeyValuePair<NaicHealthRiskComponent, double> item in opening0)
            {
                // For opening rows, the input and projected amounts are both the opening value.
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, item.Key.ToString(), NaicProjectionMethod.DirectAmount, item.Value, item.Value, NaicCalculationStatus.Complete, openingSources[item.Key], "Opening annual-formula result.");
            }
            CopyHealthOpening(row, opening);
            // If the opening TAC contributions fail, the row is marked partial, but the opening
            // values copied just above stay in place.
            if (!TrySetOpeningTacContributions(run, NaicRbcFormulaType.Health, row, opening, out string openingTacIssue))
            {
                SetPartial(row, [openingTacIssue]);
            }
            return;
        }
        // Issues accumulate across all components instead of stopping at the first one, so a
        // single partial row lists every missing, duplicate or invalid component.
        List<string> issues = [];
        Dictionary<NaicHealthRiskComponent, double> projected = [];
        // The scenario id is matched case-insensitively, and the year is matched through
        // SameProjectionYear.
        List<NaicHealthProjectionComponentInput> components = (run.NaicHealthProjectionComponents ?? []).Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) && SameProjectionYear(x.ProjectionYear, row.ProjectionYear)).ToList();
        // The total-count check also catches rows with undefined enum values. For example, one
        // valid row per defined component plus one undefined row gives a count one too high, so an
        // issue is added even though each defined component matches once.
        if (components.Count != Enum.GetValues<NaicHealthRiskComponent>().Length || components.Any(x => !Enum.IsDefined(x.RiskComponent))) issues.Add("Health projection requires exactly one valid scenario/year row for each H0-H4 component and no undefined component rows.");
        foreach (NaicHealthRiskComponent component in Enum.GetValues<NaicHealthRiskComponent>())
        {
            List<NaicHealthProjectionComponentInput> matching = components.Where(x => x.RiskComponent == component).ToList();
            // Zero matches and several matches are reported differently. The audit row carries the
            // default method and null amounts because no single input can be chosen.
            if (matching.Count != 1)
            {
                string issue = matching.Count == 0 ? $"Missing {component} projection row." : $"Duplicate {component} projection rows.";
                issues.Add(issue);
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, component.ToString(), default, null, null, NaicCalculationStatus.Partial, string.Empty, issue);
                continue;
            }
            NaicHealthProjectionComponentInput input = matching[0];
            // A failed resolution is audited with its input value but no projected amount, and the
            // loop moves on to the next component.
            if (!TryResolveNonNegative(input.Method, input.Value, opening0[component], input.Source, out double amount, out string message))
            {
                issues.Add($"{component}: {message}");
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, component.ToString(), input.Method, input.Value, null, NaicCalculationStatus.Partial, input.Source, message);
                continue;
            }
            projected[component] = amount;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, component.ToString(), input.Method, input.Value, amount, NaicCalculationStatus.Complete, input.Source, input.Method == NaicProjectionMethod.ScaleOpening ? "Opening component scaled." : "Direct projected statutory component.");
        }
        // Exactly one company-record/control row must exist per scenario and projection year,
        // using the same matching rules as the component rows.
        List<NaicHealthProjectionFormulaInput> companyInputs = (run.NaicHealthProjectionFormula ?? []).Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) && SameProjectionYear(x.ProjectionYear, row.ProjectionYear)).ToList();
        if (companyInputs.Count != 1) issues.Add(companyInputs.Count == 0 ? "Missing projected Health company-record/control row." : "Duplicate projected Health company-record/control rows.");
        // Any component or company-row issue stops the method here, before company records,
        // constants or capital lines are resolved.
        if (issues.Count != 0 || projected.Count != Enum.GetValues<NaicHealthRiskComponent>().Length || companyInputs.Count != 1) { SetPartial(row, issues); return; }
        NaicHealthProjectionFormulaInput formulaInput = companyInputs[0];
        if (!TryResolveHealthCompanyRecords(run, opening, formulaInput, out var company, out string companyMessage)) { issues.Add(companyMessage); AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR025/XR027:COMPANY-RECORDS", formulaInput.Method, null, null, NaicCalculationStatus.Partial, formulaInput.Source, companyMessage); SetPartial(row, issues); return; }
        if (!TryHealthProjectionConstants(run, out var constants, out string ratesMessage)) { issues.Add(ratesMessage); SetPartial(row, issues); return; }
        if (!ValidFinite(row.NaicStatutoryControlTolerance)) { issues.Add("Projected statutory control tolerance is unavailable or non-finite."); SetPartial(row, issues); return; }
        // The capital-line resolution receives the row's statutory tolerance and the audit
        // collection, so it can add its own audit rows before this method computes anything.
        if (!TryResolveHealthCapitalLines(run, scenario, row, opening, constants, row.NaicStatutoryControlTolerance!.Value, auditRows, out var capital, out string capitalIssue)) { issues.Add(capitalIssue); SetPartial(row, issues); return; }
        AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR025/XR027:COMPANY-RECORDS", formulaInput.Method, null, company.CombinedRatio, NaicCalculationStatus.Complete, formulaInput.Source, "Projected C-4a offset and combined ratio resolved from sourced company records; independent controls use separate provenance.");
        // Amount before operational risk: H0 plus the square root of the sum of squares of H1 to
        // H4, rounded by R. For example, H0=100, H1=30, H2=40, H3=0 and H4=0 give 100+√2500 = 150.
        double aboveCovariance = R(projected[NaicHealthRiskComponent.H0] + Math.Sqrt(projected[NaicHealthRiskComponent.H1] * projected[NaicHealthRiskComponent.H1] + projected[NaicHealthRiskComponent.H2] * projected[NaicHealthRiskComponent.H2] + projected[NaicHealthRiskComponent.H3] * projected[NaicHealthRiskComponent.H3] + projected[NaicHealthRiskComponent.H4] * projected[NaicHealthRiskComponent.H4]));
        double grossOperationalRisk = R(aboveCovariance * constants.OperationalRisk);
        // The subsidiary C-4a offset reduces gross operational risk and is floored at zero. For
        // example, with 150 and a 0.03 rate, gross is 4.5, so an offset of 10 leaves net 0.
        double netOperationalRisk = R(Math.Max(0d, grossOperationalRisk - company.SubsidiaryC4aOffset));
        // ACL RBC applies the multiplier to the before-operational-risk amount plus net
        // operational risk. Each intermediate value is rounded by R before it feeds the next one.
        double aclRbc = R((aboveCovariance + netOperationalRisk) * constants.AclMultiplier);
        // The three ratios are null when ACL RBC is zero or negative, so no division occurs. All
        // three share the same ACL denominator.
        double? ratio = aclRbc > 0d ? capital.TotalAdjustedCapital / aclRbc : null;
        double? sensitivityRatio = aclRbc > 0d ? capital.SensitivityTotalAdjustedCapital / aclRbc : null;
        double? exDtaRatio = aclRbc > 0d ? capital.TotalAdjustedCapitalExcludingDeferredTaxAssets / aclRbc : null;
        double headroom = R(capital.TotalAdjustedCapital - aclRbc);
        // The MCL, RAL and CAL thresholds are each ACL RBC times their constant, and they feed
        // ClassifyActionLevel.
        double mcl = R(aclRbc * constants.Mcl), ral = R(aclRbc * constants.Ral), cal = R(aclRbc * constants.Cal);
        // Finiteness is checked before the independent controls, so a non-finite result is
        // reported as an arithmetic problem and not as a reconciliation miss.
        if (!TacBridgeFinite(capital) || !AllFinite(aboveCovariance, grossOperationalRisk, netOperationalRisk, aclRbc, headroom, company.CombinedRatio, mcl, ral, cal) || !NullableFinite(ratio) || !NullableFinite(sensitivityRatio) || !NullableFinite(exDtaRatio)) { AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR025/XR026:DERIVED-OUTPUTS", NaicProjectionMethod.DirectAmount, null, null, NaicCalculationStatus.Partial, formulaInput.Source, "Projected XR025/XR026 formula arithmetic produced a non-finite primary or sensitivity output."); SetPartial(row, ["Projected XR025/XR026 formula arithmetic produced a non-finite primary or sensitivity output."]); return; }
        // This comparison uses the tolerance on the company record, not the row's statutory
        // control tolerance. The failure audit cites the control source instead of the formula
        // source.
        if (!ControlsPass(company.ExpectedAuthorizedControlLevelRbc, company.ExpectedTotalAdjustedCapital, company.Tolerance, aclRbc, capital.TotalAdjustedCapital)) { AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR025/XR026:INDEPENDENT-CONTROL", NaicProjectionMethod.DirectAmount, company.ExpectedTotalAdjustedCapital, null, NaicCalculationStatus.Partial, formulaInput.ControlSource, "Projected XR025 ACL RBC or XR026 TAC does not reconcile to the independent controls."); SetPartial(row, ["Projected XR025 ACL RBC or XR026 TAC does not reconcile to the independent controls."]); return; }
        AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR025/XR026:INDEPENDENT-CONTROL", NaicProjectionMethod.DirectAmount, company.ExpectedTotalAdjustedCapital, capital.TotalAdjustedCapital, NaicCalculationStatus.Complete, formulaInput.ControlSource, "Projected ACL RBC and detailed-line TAC reconcile to independently sourced controls.");
        // Projected values are written to the row only after every check above has passed.
        row.NaicHealthH0 = projected[NaicHealthRiskComponent.H0]; row.NaicHealthH1 = projected[NaicHealthRiskComponent.H1]; row.NaicHealthH2 = projected[NaicHealthRiskComponent.H2]; row.NaicHealthH3 = projected[NaicHealthRiskComponent.H3]; row.NaicHealthH4 = projected[NaicHealthRiskComponent.H4];
        row.NaicRbcAfterCovarianceBeforeOperationalRisk = aboveCovariance; row.NaicGrossOperationalRisk = grossOperationalRisk; row.NaicNetOperationalRisk = netOperationalRisk;
        row.NaicSubsidiaryOperationalRiskOffset = company.SubsidiaryC4aOffset; row.NaicAuthorizedControlLevelRbc = aclRbc;
        row.NaicTotalAdjustedCapital = capital.TotalAdjustedCapital; row.NaicCapitalRatio = ratio;
        // The tax-sensitivity view reuses the primary ACL RBC, so only its TAC and ratio differ
        // from the primary figures.
        row.NaicTaxSensitivityAuthorizedControlLevelRbc = aclRbc; row.NaicTaxSensitivityTotalAdjustedCapital = capital.SensitivityTotalAdjustedCapital; row.NaicTaxSensitivityCapitalRatio = sensitivityRatio;
        row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = capital.TotalAdjustedCapitalExcludingDeferredTaxAssets; row.NaicExDtaCapitalRatio = exDtaRatio;
        row.NaicTacAclHeadroom = headroom; row.NaicTacCapitalAndSurplusContribution = capital.CapitalAndSurplusContribution; row.NaicTacOtherAdjustmentsContribution = capital.OtherAdjustmentsContribution; row.NaicTacRoundingContribution = capital.RoundingContribution; row.NaicCombinedRatio = company.CombinedRatio;
        // The trend test fires only when a ratio exists, it lies in [TrendLower, TrendUpper), and
        // the combined ratio strictly exceeds the trigger. A null ratio gives false.
        row.NaicTrendTestTriggered = ratio is not null && ratio.Value >= constants.TrendLower && ratio.Value < constants.TrendUpper && company.CombinedRatio > constants.CombinedRatioTrigger;
        // A triggered trend test overrides the level from ClassifyActionLevel.
        string action = ClassifyActionLevel(capital.TotalAdjustedCapital, aclRbc, mcl, ral, cal); row.NaicActionLevel = row.NaicTrendTestTriggered == true ? "Company Action Level - Trend Test" : action;
        row.NaicProjectionCoverageStatus = "Complete";
        row.NaicProjectionCoverageNote = $"Projected on the {run.NaicRbcSettings.FormulaYear} Health formula (XR025-XR027) from the NAIC projection inputs: H0-H4 components, XR026 capital lines and company records.";
    }
    /// <summary>
    /// Property/Casualty counterpart of the Health opening copy. It takes R0-R5 and Rcat from the
    /// summary and takes the C-4a offset from the property/casualty capital block.
    /// </summary>
    private static void CopyPcOpening(ProjectionScenarioYearResult row, NaicRbcCalculationPackage opening) { NaicRbcSummary s = opening.Summary; row.NaicPcR0 = s.PcR0; row.NaicPcR1 = s.PcR1; row.NaicPcR2 = s.PcR2; row.NaicPcR3 = s.PcR3; row.NaicPcR4 = s.PcR4; row.NaicPcR5 = s.PcR5; row.NaicPcRcat = s.PcRcat; CopyCommonOpening(row, s); row.NaicSubsidiaryOperationalRiskOffset = opening.PropertyCasualtyCapital.SubsidiaryC4aOffset; row.NaicCombinedRatio = s.PcCombinedRatio; row.NaicTrendTestTriggered = s.PcTrendTestTriggered; row.NaicProjectionCoverageStatus = "T0 — Complete"; row.NaicProjectionCoverageNote = $"Opening {s.FormulaYear} Property / Casualty annual RBC result."; }
    /// <summary>
    /// Copies the opening annual Health result onto a T0 row, taking the C-4a offset from the
    /// Health capital block and the combined ratio and trend flag from the summary.
    /// </summary>
    private static void CopyHealthOpening(ProjectionScenarioYearResult row, NaicRbcCalculationPackage opening) { NaicRbcSummary s = opening.Summary; row.NaicHealthH0 = s.HealthH0; row.NaicHealthH1 = s.HealthH1; row.NaicHealthH2 = s.HealthH2; row.NaicHealthH3 = s.HealthH3; row.NaicHealthH4 = s.HealthH4; CopyCommonOpening(row, s); row.NaicSubsidiaryOperationalRiskOffset = opening.HealthCapital.SubsidiaryC4aOffset; row.NaicCombinedRatio = s.HealthCombinedRatio; row.NaicTrendTestTriggered = s.HealthTrendTestTriggered; row.NaicProjectionCoverageStatus = "T0 — Complete"; row.NaicProjectionCoverageNote = $"Opening {s.FormulaYear} Health annual RBC result."; }
    /// <summary>
    /// Copies the figures shared by both formulas. Headroom is recomputed from summary TAC minus
    /// ACL and rounded by R, not read from the summary.
    /// </summary>
    private static void CopyCommonOpening(ProjectionScenarioYearResult row, NaicRbcSummary s) { row.NaicRbcAfterCovarianceBeforeOperationalRisk = s.RbcAfterCovarianceBeforeOperationalRisk; row.NaicGrossOperationalRisk = s.GrossOperationalRisk; row.NaicNetOperationalRisk = s.NetOperationalRisk; row.NaicAuthorizedControlLevelRbc = s.AuthorizedControlLevelRbc; row.NaicTotalAdjustedCapital = s.TotalAdjustedCapital; row.NaicCapitalRatio = s.TotalAdjustedCapitalRatio; row.NaicActionLevel = s.ActionLevel; row.NaicTaxSensitivityAuthorizedControlLevelRbc = s.TaxSensitivityAuthorizedControlLevelRbc; row.NaicTaxSensitivityTotalAdjustedCapital = s.TaxSensitivityTotalAdjustedCapital; row.NaicTaxSensitivityCapitalRatio = s.TaxSensitivityTotalAdjustedCapitalRatio; row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = s.TotalAdjustedCapitalExcludingDeferredTaxAssets; row.NaicExDtaCapitalRatio = s.ExDtaAuthorizedControlLevelRatio; row.NaicTacAclHeadroom = R(s.TotalAdjustedCapital - s.AuthorizedControlLevelRbc); }
    /// <summary>
    /// Validates and resolves one projected component. The method must be defined, the value
    /// present, finite and non-negative, and the source non-blank. ScaleOpening multiplies the
    /// opening amount by the value (opening 200, value 1.05 gives 210); any other defined method
    /// uses the value directly. The result is rechecked after R.
    /// </summary>
    private static bool TryResolveNonNegative(NaicProjectionMethod method, double? value, double opening, string source, out double amount, out string message)
    {
        // The out amount is zero on every failure path, so callers must rely on the return value.
        amount = 0;
        if (!Enum.IsDefined(method) || value is null || !double.IsFinite(value.Value) || value.Value < 0 || string.IsNullOrWhiteSpace(source))
        {
            message = "A finite non-negative value and source are required.";
            return false;
        }
        amount = R(method == NaicProjectionMethod.ScaleOpening ? opening * value.Value : value.Value);
        if (!double.IsFinite(amount) || amount < 0)
        {
            message = "The resolved projected component is non-finite or negative.";
            return false;
        }
        message = string.Empty;
        return true;
    }
    /// <summary>
    /// Passes only when both expected values are present and finite, the tolerance is finite and
    /// non-negative, and both absolute differences are within it, inclusive. For example, with
    /// tolerance 0.5 and expected ACL 100, an ACL of 100.4 passes and 100.6 fails.
    /// </summary>
    private static bool ControlsPass(double? expectedAcl, double? expectedTac, double tolerance, double acl, double tac)
    {
        return expectedAcl is not null && expectedTac is not null && double.IsFinite(expectedAcl.Value) && double.IsFinite(expectedTac.Value) && double.IsFinite(tolerance) && tolerance >= 0 && Math.Abs(acl - expectedAcl.Value) <= tolerance && Math.Abs(tac - expectedTac.Value) <= tolerance;
    }
    /// <summary>
    /// Appends one audit record stamped with the row's scenario id, projection year and projection
    /// date. Null input or projected amounts mark values that could not be resolved.
    /// </summary>
    private static void AddFormulaAudit(ICollection<NaicProjectionFormulaComponentResult> rows, ProjectionScenarioInput scenario, ProjectionScenarioYearResult row, NaicRbcFormulaType formulaType, string component, NaicProjectionMethod method, double? input, double? projected, NaicCalculationStatus status, string source, string note) => rows.Add(new()
    {
        ScenarioId = scenario.ScenarioId,
        ProjectionYear = row.ProjectionYear,
        ProjectionDate = row.ProjectionDate,
        FormulaType = formulaType,
        ComponentCode = component,
        Method = method,
        InputValue = input,
        ProjectedAmount = projected,
        Status = status,
        Source = source,
        CoverageNote = note
    });
}
