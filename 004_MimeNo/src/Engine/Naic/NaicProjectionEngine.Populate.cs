/*
 * Fills one scenario/year projection row with NAIC RBC outputs and appends audit records to the
 * supplied collections. The method checks that the overlay is enabled and that the opening package
 * is valid. It then lets the statutory engine populate statutory lines and hands Property/Casualty
 * and Health formulas to their own handlers. Life/Fraternal rows are handled here: the opening
 * year copies the opening result, and later years resolve per-component and capital inputs,
 * reconcile them and derive ACL, ratios and action level. Every exit except the disabled one ends
 * with AddCapitalChange, which receives priorRow and the audit collection capitalChanges.
 */
using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Updates row in place and only adds to the audit collections; priorRow is passed only to
    /// AddCapitalChange. Failures never throw past the null checks; they set a Partial or
    /// Unavailable coverage status with a note instead.
    /// </summary>
    public void Populate(
        RunModel run, ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row, NaicRbcCalculationPackage opening,
        ICollection<NaicProjectionComponentResult> auditRows,
        ICollection<NaicProjectionFormulaComponentResult> formulaAuditRows,
        ICollection<NaicProjectionStatutoryLineResult> statutoryAuditRows,
        ICollection<NaicProjectionCapitalChangeResult> capitalChanges,
        ProjectionScenarioYearResult? priorRow = null)
    {
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(scenario); ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(opening); ArgumentNullException.ThrowIfNull(auditRows); ArgumentNullException.ThrowIfNull(formulaAuditRows);
        ArgumentNullException.ThrowIfNull(statutoryAuditRows); ArgumentNullException.ThrowIfNull(capitalChanges);
        var formulaType = run.NaicRbcSettings?.FormulaType ?? NaicRbcFormulaType.LifeFraternal;
        // When the overlay is off, outputs are cleared and the method returns without recording a
        // capital change, unlike every other exit.
        if (!SolvencyCalculationEngine.IsNaicRbcEnabled(run))
        {
            ClearFormulaOutputs(row); row.NaicProjectionCoverageStatus = "Disabled"; row.NaicProjectionCoverageNote = "US NAIC RBC overlay is disabled for this run."; return;
        }
        // TryValidateOpening assigns formulaType through its out parameter, so every later branch
        // and each AddCapitalChange call uses the formula type it resolved. On failure, the
        // opening step is labelled "T0 — Partial" and later steps "Unavailable".
        if (!TryValidateOpening(run, opening, out formulaType, out var openingError))
        {
            ClearFormulaOutputs(row); row.NaicProjectionCoverageStatus = row.Step == 0 ? "T0 — Partial" : "Unavailable";
            row.NaicProjectionCoverageNote = openingError; AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return;
        }
        row.NaicFormulaType = NaicRbcFormulaTypes.Display(formulaType);
        // Statutory lines are populated before any formula work. If that fails, the statutory
        // engine's own note becomes the single partial reason.
        if (!_statutoryEngine.Populate(run, scenario, row, opening, statutoryAuditRows))
        { SetPartial(row, new List<string> { row.NaicStatutoryProjectionNote }); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        // Property/Casualty and Health return after their own handlers; only Life/Fraternal
        // continues past this point.
        if (formulaType == NaicRbcFormulaType.PropertyCasualty)
        { PopulatePropertyCasualty(run, scenario, row, opening, formulaAuditRows); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        if (formulaType == NaicRbcFormulaType.Health)
        { PopulateHealth(run, scenario, row, opening, formulaAuditRows); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        // Grouping by RiskComponent lets the next check require exactly one opening row per enum
        // value. For example, two C1 rows produce a group of size 2 and fail, and a missing C3
        // makes the group count one short.
        var openingGroups = opening.Components.GroupBy(x => x.RiskComponent).ToDictionary(x => x.Key, x => x.ToList());
        if (openingGroups.Count != Enum.GetValues<NaicRiskComponent>().Length || openingGroups.Any(x => x.Value.Count != 1))
        { ClearFormulaOutputs(row); row.NaicProjectionCoverageStatus = row.Step == 0 ? "T0 — Partial" : "Unavailable"; row.NaicProjectionCoverageNote = "The opening NAIC result must contain exactly one row for each of the nine Life RBC components."; AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        var openingByComponent = openingGroups.ToDictionary(x => x.Key, x => x.Value[0]);
        // The opening year is recognised by Step 0 or by a projection year within 1e-10 of zero.
        // Each component is audited as DirectAmount, with the opening values used as both input
        // and resolved amount.
        if (row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10)
        {
            foreach (var component in Enum.GetValues<NaicRiskComponent>())
            {
                var original = openingByComponent[component];
                AddAudit(auditRows, scenario, row, component, NaicProjectionMethod.DirectAmount,
                    original.PreTaxAmount, original.TaxEffect, original.PreTaxAmount, original.TaxEffect, original.PostTaxAmount,
                    NaicCalculationStatus.Complete, original.Source, "Opening annual-formula result.");
            }
            CopyOpening(row, opening);
            // Coverage is marked complete only after the opening TAC contributions are set;
            // otherwise the row is Partial with the returned message.
            if (!TrySetOpeningTacContributions(run, formulaType, row, opening, out var tacError))
            { SetPartial(row, new List<string> { tacError }); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
            row.NaicProjectionCoverageStatus = "T0 — Complete";
            row.NaicProjectionCoverageNote = $"Opening {opening.Summary.FormulaYear} Life / Fraternal annual RBC result.";
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return;
        }
        // Errors are collected rather than returned at the first failure, so one Partial note can
        // list every missing, duplicate or invalid component and capital row together.
        var projectedPostTax = new Dictionary<NaicRiskComponent, (double PreTax, double TaxEffect, double PostTax)>(); var blockingErrors = new List<string>();
        // Inputs are matched by scenario id, ignoring case, and by SameProjectionYear. A null
        // input list is treated as empty, so each component then reports as missing.
        var inputs = (run.NaicProjectionComponents is null
                ? new List<NaicProjectionComponentInput>()
                : run.NaicProjectionComponents.Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) && SameProjectionYear(x.ProjectionYear, row.ProjectionYear)).ToList());
        // This overall check adds one general message on top of the per-component messages below.
        // It also catches rows whose RiskComponent is not a defined enum value, which the
        // per-component loop would never see.
        if (inputs.Count != Enum.GetValues<NaicRiskComponent>().Length || inputs.Any(x => !Enum.IsDefined(x.RiskComponent)))
            blockingErrors.Add("Life projection requires exactly one valid scenario/year row for each C0-C4b component and no undefined component rows.");
        foreach (var component in Enum.GetValues<NaicRiskComponent>())
        {
            var matches = inputs.Where(x => x.RiskComponent == component).ToList();
            // A missing or duplicate component still gets a Partial audit row with null values,
            // and the loop moves on to the next component.
            if (matches.Count != 1) { var inputError = matches.Count == 0 ? $"Missing {component} projection row." : $"Duplicate {component} projection rows."; blockingErrors.Add(inputError); AddAudit(auditRows, scenario, row, component, NaicProjectionMethod.ScaleOpening, null, null, null, null, null, NaicCalculationStatus.Partial, string.Empty, inputError); continue; }
            var input = matches[0]; var original = openingByComponent[component];
            if (!TryResolveComponent(input, original, out var projectedPreTax, out var projectedTaxEffect, out var error)) { blockingErrors.Add($"{component}: {error}"); AddAudit(auditRows, scenario, row, component, input.Method, input.PreTaxValue, input.TaxEffectValue, null, null, null, NaicCalculationStatus.Partial, input.Source, error); continue; }
            // Post-tax is pre-tax minus tax effect, rounded by R. For example, a pre-tax amount of
            // 100 with a tax effect of 21 gives 79. TryResolveComponent keeps the tax effect at or
            // below pre-tax, so this value is never negative.
            var projectedAfterTax = R(projectedPreTax - projectedTaxEffect);
            projectedPostTax[component] = (projectedPreTax, projectedTaxEffect, projectedAfterTax);
            AddAudit(auditRows, scenario, row, component, input.Method, input.PreTaxValue, input.TaxEffectValue, projectedPreTax, projectedTaxEffect, projectedAfterTax, NaicCalculationStatus.Complete, input.Source, input.Method == NaicProjectionMethod.ScaleOpening ? "Opening pre-tax amount and tax effect scaled independently." : "Direct projected statutory pre-tax amount and tax effect.");
        }
        // Exactly one projected capital row must match the scenario and year; zero and duplicate
        // rows each get their own message.
        var capitalInputs = (run.NaicProjectionCapital is null
                ? new List<NaicProjectionCapitalInput>()
                : run.NaicProjectionCapital.Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) && SameProjectionYear(x.ProjectionYear, row.ProjectionYear)).ToList());
        if (capitalInputs.Count != 1) blockingErrors.Add(capitalInputs.Count == 0 ? "Missing projected capital row." : "Duplicate projected capital rows.");
        // The count check on projectedPostTax repeats the component checks, so a row can never go
        // on with an incomplete component map.
        if (blockingErrors.Count > 0 || projectedPostTax.Count != Enum.GetValues<NaicRiskComponent>().Length || capitalInputs.Count != 1)
        { SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        var capitalInput = capitalInputs[0];
        // Life company records, constants, a finite control tolerance and the detailed capital
        // lines are resolved in that order. Each step stops at its first failure and adds its
        // message to the collected errors.
        if (!TryResolveLifeCompanyRecords(capitalInput, opening, out var lifeCompany, out var lifeCompanyError))
        { blockingErrors.Add(lifeCompanyError); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        if (!TryConstants(run, out var constants, out var constantError)) { blockingErrors.Add(constantError); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        if (!ValidFinite(row.NaicStatutoryControlTolerance))
        { blockingErrors.Add("Projected statutory control tolerance is unavailable or non-finite."); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        if (!TryResolveLifeCapitalLines(run, scenario, row, opening, constants, row.NaicStatutoryControlTolerance!.Value, formulaAuditRows,
                out var projectedTac, out var capitalLineError))
        { blockingErrors.Add(capitalLineError); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return; }
        // The aggregate TAC figures from the capital input must reconcile to the detailed LR033
        // bridge. The audit row is written in both outcomes; only the passing one carries the
        // resolved TAC.
        if (!TryReconcileLifeAggregateBridge(lifeCompany, projectedTac, out var aggregateBridgeError))
        {
            AddFormulaAudit(
                formulaAuditRows,
                scenario,
                row,
                NaicRbcFormulaType.LifeFraternal,
                "LR033:AGGREGATE-RECONCILIATION",
                capitalInput.Method,
                capitalInput.TotalAdjustedCapitalValue,
                null,
                NaicCalculationStatus.Partial,
                capitalInput.Source,
                aggregateBridgeError);
            blockingErrors.Add(aggregateBridgeError); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return;
        }
        AddFormulaAudit(
            formulaAuditRows,
            scenario,
            row,
            NaicRbcFormulaType.LifeFraternal,
            "LR033:AGGREGATE-RECONCILIATION",
            capitalInput.Method,
            capitalInput.TotalAdjustedCapitalValue,
            projectedTac.TotalAdjustedCapital,
            NaicCalculationStatus.Complete,
            capitalInput.Source,
            $"Same-source aggregate TAC, sensitivity TAC and ex-DTA TAC reconcile to the detailed LR033 bridge.");
        // Two component maps are built: post-tax amounts drive the primary ACL, and pre-tax
        // amounts drive the tax-sensitivity ACL.
        var c0 = projectedPostTax.ToDictionary(x => x.Key, x => x.Value.PostTax);
        var componentCapital = projectedPostTax.ToDictionary(x => x.Key, x => x.Value.PreTax);
        // Gross operational risk is the post-covariance RBC multiplied by the OperationalRisk
        // constant.
        var rbcBeforeCovariance = Covariance(c0); var grossOperationalRisk = R(rbcBeforeCovariance * constants.OperationalRisk);
        // Net C4a is the gross operational risk less the post-tax C4a amount and the subsidiary
        // offset, floored at zero. For example, gross 30, C4a 20 and offset 5 give 5; an offset of
        // 15 gives 0.
        var c4a = R(Math.Max(0, grossOperationalRisk - (c0.GetValueOrDefault(NaicRiskComponent.C4a) + lifeCompany!.SubsidiaryC4aOffset)));
        var primaryShortfall = R(lifeCompany.PrimarySecurityShortfall * constants.PrimarySecurityMultiplier);
        var acl = R(rbcBeforeCovariance + c4a + primaryShortfall);
        // This product is the value stored as NaicAuthorizedControlLevelRbc. The ratios, headroom
        // and control levels below are all derived from it.
        var aclBeforeCovariance = R(acl * constants.AuthorizedControlLevel);
        var sensitivityRbcBeforeCovariance = Covariance(componentCapital);
        // The sensitivity ACL applies the AuthorizedControlLevel constant straight to the pre-tax
        // covariance result. It adds no operational risk or primary security shortfall.
        var sensitivityAcl = R(sensitivityRbcBeforeCovariance * constants.AuthorizedControlLevel);
        // Ratios are null when the ACL is zero or negative, which avoids division by zero. For
        // example, TAC 500 over ACL 200 gives 2.5.
        var ratio = aclBeforeCovariance > 0 ? projectedTac.TotalAdjustedCapital / aclBeforeCovariance : (double?)null;
        var sensitivityRatio = sensitivityAcl > 0 ? projectedTac.SensitivityTotalAdjustedCapital / sensitivityAcl : (double?)null;
        var exDtaRatio = aclBeforeCovariance > 0 ? projectedTac.TotalAdjustedCapitalExcludingDeferredTaxAssets / aclBeforeCovariance : (double?)null;
        var tacHeadroom = R(projectedTac.TotalAdjustedCapital - aclBeforeCovariance);
        // The mandatory, regulatory and company action thresholds are rounded multiples of the
        // ACL. The two trend values on the next line are left unrounded.
        var mandatory = R(aclBeforeCovariance * constants.MandatoryControlLevel); var action = R(aclBeforeCovariance * constants.RegulatoryActionLevel); var company = R(aclBeforeCovariance * constants.CompanyActionLevel);
        var trendApplicability = aclBeforeCovariance * constants.TrendApplicability; var trendTrigger = aclBeforeCovariance * constants.TrendTrigger;
        // Every derived value must be finite before anything is written to the row. Null ratios
        // pass the check, because only present values are tested.
        if (!TacBridgeFinite(projectedTac) ||
            !AllFinite(rbcBeforeCovariance, grossOperationalRisk, c4a, primaryShortfall, acl, aclBeforeCovariance, sensitivityRbcBeforeCovariance, sensitivityAcl, tacHeadroom, mandatory, action, company, trendApplicability, trendTrigger) ||
            !NullableFinite(ratio) || !NullableFinite(sensitivityRatio) || !NullableFinite(exDtaRatio))
        {
            AddFormulaAudit(formulaAuditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR031/LR033:DERIVED-OUTPUTS",
                NaicProjectionMethod.DirectAmount, null, null, NaicCalculationStatus.Partial, capitalInput.Source, "Projected LR031/LR033 formula arithmetic produced a non-finite primary or sensitivity output.");
            blockingErrors.Add("Projected LR031/LR033 formula arithmetic produced a non-finite primary or sensitivity output.");
            SetPartial(row, blockingErrors);
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }
        // The computed ACL and TAC are compared with independently sourced expected values within
        // the life company's tolerance. A mismatch blocks the row and records a Partial audit row
        // under ControlSource.
        if (!ControlsPass(
            lifeCompany.ExpectedAuthorizedControlLevelRbc,
            lifeCompany.ExpectedTotalAdjustedCapital,
            lifeCompany.Tolerance,
            aclBeforeCovariance,
            projectedTac.TotalAdjustedCapital))
        {
            AddFormulaAudit(formulaAuditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR031/LR033:INDEPENDENT-CONTROL",
                NaicProjectionMethod.DirectAmount, lifeCompany.ExpectedTotalAdjustedCapital, null, NaicCalculationStatus.Partial,
                capitalInput.ControlSource, "Projected LR031 ACL RBC or LR033 TAC does not reconcile to the independent controls.");
            blockingErrors.Add("Projected LR031 ACL RBC or LR033 TAC does not reconcile to the independent controls.");
            SetPartial(row, blockingErrors);
            AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
            return;
        }
        AddFormulaAudit(formulaAuditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR031/LR033:INDEPENDENT-CONTROL",
            NaicProjectionMethod.DirectAmount, lifeCompany.ExpectedTotalAdjustedCapital, projectedTac.TotalAdjustedCapital,
            NaicCalculationStatus.Complete, capitalInput.ControlSource, "Projected ACL RBC and detailed-line TAC reconcile to independently sourced controls.");
        // ClassifyActionLevel works from TAC against the thresholds. The level stored on the row
        // is triggeredLevel from TryApplyLifeTrend, which may differ from this initial
        // classification.
        var actionLevel = ClassifyActionLevel(projectedTac.TotalAdjustedCapital, aclBeforeCovariance, mandatory, action, company);
        if (!TryApplyLifeTrend(capitalInput, aclBeforeCovariance, projectedTac.TotalAdjustedCapital, company, trendApplicability, trendTrigger, actionLevel,
                scenario, row, formulaAuditRows, out var trendTriggered, out var triggeredLevel, out var trendError))
        {
            blockingErrors.Add(trendError); SetPartial(row, blockingErrors); AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges); return;
        }
        // Row outputs are assigned only here, after every validation, reconciliation, control and
        // trend step has succeeded.
        SetComponentValues(row, c0); row.NaicRbcAfterCovarianceBeforeOperationalRisk = rbcBeforeCovariance; row.NaicGrossOperationalRisk = grossOperationalRisk; row.NaicNetOperationalRisk = c4a;
        row.NaicPrimarySecurityShortfallAdjustment = primaryShortfall; row.NaicSubsidiaryOperationalRiskOffset = lifeCompany.SubsidiaryC4aOffset;
        row.NaicAuthorizedControlLevelRbc = aclBeforeCovariance; row.NaicTotalAdjustedCapital = projectedTac.TotalAdjustedCapital; row.NaicCapitalRatio = ratio;
        row.NaicActionLevel = triggeredLevel; row.NaicTrendTestTriggered = trendTriggered; row.NaicTaxSensitivityCapitalRatio = sensitivityRatio; row.NaicExDtaCapitalRatio = exDtaRatio;
        row.NaicProjectionCoverageStatus = "Complete"; row.NaicProjectionCoverageNote = "Projected on the " + run.NaicRbcSettings!.FormulaYear + ' ' + "Life / Fraternal formula from the NAIC projection inputs (component and capital-line assumptions per scenario and year).";
        row.NaicTaxSensitivityAuthorizedControlLevelRbc = sensitivityAcl;
        row.NaicTaxSensitivityTotalAdjustedCapital = projectedTac.SensitivityTotalAdjustedCapital;
        row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = projectedTac.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        row.NaicTacAclHeadroom = tacHeadroom;
        row.NaicTacCapitalAndSurplusContribution = projectedTac.CapitalAndSurplusContribution;
        row.NaicTacOtherAdjustmentsContribution = projectedTac.OtherAdjustmentsContribution;
        row.NaicTacRoundingContribution = projectedTac.RoundingContribution;
        AddCapitalChange(scenario, row, priorRow, formulaType, capitalChanges);
    }
    /// <summary>
    /// Turns one projection input into a pre-tax amount and tax effect. ScaleOpening multiplies the
    /// opening amounts by the input factors, and any other defined method uses the input values
    /// directly. For example, an opening pre-tax of 200 and tax effect of 40 with factors 1.1 give
    /// 220 and 44.
    /// </summary>
    private static bool TryResolveComponent(NaicProjectionComponentInput input, NaicComponentResult opening, out double preTax, out double taxEffect, out string message)
    {
        // Both outputs are zeroed first, so a failed call returns 0 for each along with its
        // message.
        preTax = 0; taxEffect = 0;
        // The method must be a defined enum value and the source must not be blank. Both input
        // values must pass ValidNonNegative before they are used.
        if (!Enum.IsDefined(input.Method) || string.IsNullOrWhiteSpace(input.Source) || !ValidNonNegative(input.PreTaxValue) || !ValidNonNegative(input.TaxEffectValue))
        { message = "PreTaxValue, TaxEffectValue and source are required and must be finite and non-negative."; return false; }
        preTax = input.Method == NaicProjectionMethod.ScaleOpening ? R(opening.PreTaxAmount * input.PreTaxValue!.Value) : R(input.PreTaxValue!.Value);
        taxEffect = input.Method == NaicProjectionMethod.ScaleOpening ? R(opening.TaxEffect * input.TaxEffectValue!.Value) : R(input.TaxEffectValue!.Value);
        // This second check catches results that become infinite or negative after scaling, even
        // when the inputs themselves passed validation.
        if (!double.IsFinite(preTax) || !double.IsFinite(taxEffect) || preTax < 0 || taxEffect < 0)
        { message = "The resolved pre-tax amount or tax effect is non-finite or negative."; return false; }
        // Keeping the tax effect at or below pre-tax keeps the post-tax amount computed in
        // Populate at zero or above.
        if (taxEffect > preTax) { message = "Projected tax effect cannot exceed the projected pre-tax component."; return false; }
        message = string.Empty; return true;
    }
}
