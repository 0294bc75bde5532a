/*
 * Projects one scenario year of the property/casualty RBC result onto a row and appends a trace of
 * each step to the caller's audit collection. At step zero or projection year zero, it copies the
 * opening R0-Rcat components and TAC contributions onto the row. For any other year, it resolves
 * each component from exactly one projection row per scenario and year, then resolves the company
 * records, the constants, the control tolerance and the PR029 capital lines. From these it
 * computes the covariance total, operational risk, ACL, the three capital ratios, the action
 * thresholds and the trend flag. Any failure marks the row partial through SetPartial and returns
 * before projected values are written, so a row is either fully projected or partial.
 */
using System.Collections;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Deterministic annual-formula projection layer over a separately calculated statutory opening basis.
/// </summary>
public sealed partial class NaicProjectionEngine
{
    private const string OperationalRiskKey = "L-LR031-OPERATIONAL-RISK";
    private const string PrimarySecurityMultiplierKey = "L-LR031-PRIMARY-SECURITY-MULTIPLIER";
    private const string AuthorizedControlLevelKey = "L-LR031-ACL-MULTIPLIER";
    private const string MandatoryControlLevelKey = "L-LR035-MCL-MULTIPLIER";
    private const string RegulatoryActionLevelKey = "L-LR035-RAL-MULTIPLIER";
    private const string CompanyActionLevelKey = "L-LR035-CAL-MULTIPLIER";
    private const string TrendApplicabilityKey = "L-LR035-TREND-APPLICABILITY";
    private const string TrendTriggerKey = "L-LR035-TREND-TRIGGER";
    private const string ProjectionDividendCreditKey = "L-LR033-DIVIDEND-CREDIT";
    private const string ProjectionCapitalNoteLimitKey = "L-LR033-CAPITAL-NOTE-LIMIT";

    private static void PopulatePropertyCasualty(
        RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ICollection<NaicProjectionFormulaComponentResult> auditRows)
    {
        // Opening component values keyed by component. The opening path audits each one, and
        // TryResolveNonNegative uses them as the base that ScaleOpening inputs multiply.
        var openingByComponent = new Dictionary<NaicPcRiskComponent, double>
        {
            [NaicPcRiskComponent.R0] = opening.Summary.PcR0,
            [NaicPcRiskComponent.R1] = opening.Summary.PcR1,
            [NaicPcRiskComponent.R2] = opening.Summary.PcR2,
            [NaicPcRiskComponent.R3] = opening.Summary.PcR3,
            [NaicPcRiskComponent.R4] = opening.Summary.PcR4,
            [NaicPcRiskComponent.R5] = opening.Summary.PcR5,
            [NaicPcRiskComponent.Rcat] = opening.Summary.PcRcat
        };
        // ToDictionary throws if two opening entries share a component. If a component has no
        // entry, for example because the list is null and so empty, the source lookup on the
        // opening path throws.
        var openingSources = (opening.PropertyCasualtyComponents ?? [])
            .ToDictionary(x => x.RiskComponent, x => x.Source);

        // Either condition selects the opening copy. The tolerance treats a floating year such as
        // 1e-12 as year zero even when Step is 3.
        if (row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10)
        {
            foreach (var kvp in openingByComponent)
            {
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, kvp.Key.ToString(),
                    NaicProjectionMethod.DirectAmount, kvp.Value, kvp.Value, NaicCalculationStatus.Complete,
                    openingSources[kvp.Key], "Opening annual-formula result.");
            }

            CopyPcOpening(row, opening);
            // A failed TAC contribution step keeps the opening components already copied and only
            // adds the error. When the Try method returns false, the error is non-null.
            if (!TrySetOpeningTacContributions(run, NaicRbcFormulaType.PropertyCasualty, row, opening, out var openingTacError))
                SetPartial(row, [openingTacError!]);
            return;
        }

        var issues = new List<string>();
        var projectedByComponent = new Dictionary<NaicPcRiskComponent, double>();
        // Scenario ids match case-insensitively. Years are compared through SameProjectionYear
        // rather than exact equality.
        var componentInputs = (run.NaicPcProjectionComponents ?? [])
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) &&
                        SameProjectionYear(x.ProjectionYear, row.ProjectionYear))
            .ToList();
        // The count check alone misses a duplicate paired with a missing component: with R3 twice
        // and R5 absent, the count is still full. The loop below reports both cases, and this
        // check adds extra rows and undefined enum values.
        if (componentInputs.Count != Enum.GetValues<NaicPcRiskComponent>().Length ||
            componentInputs.Any(x => !Enum.IsDefined(x.RiskComponent)))
        {
            issues.Add("P/C projection requires exactly one valid scenario/year row for each R0-Rcat component and no undefined component rows.");
        }

        foreach (var component in Enum.GetValues<NaicPcRiskComponent>())
        {
            var candidates = componentInputs.Where(x => x.RiskComponent == component).ToList();
            if (candidates.Count != 1)
            {
                // Missing and duplicate components are audited with the default method, no values
                // and an empty source. The loop keeps going, so every component gets an audit
                // entry.
                var missing = candidates.Count == 0
                    ? $"Missing {component} projection row."
                    : $"Duplicate {component} projection rows.";
                issues.Add(missing);
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, component.ToString(),
                    default, null, null, NaicCalculationStatus.Partial, string.Empty, missing);
                continue;
            }

            var input = candidates[0];
            // ScaleOpening inputs scale the opening component, and other methods take the value directly.
            // A negative or unresolvable result is recorded, and the loop moves on so all errors
            // collect together.
            if (!TryResolveNonNegative(input.Method, input.Value, openingByComponent[component], input.Source,
                out var projected, out var error))
            {
                issues.Add($"{component}: {error}");
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, component.ToString(),
                    input.Method, input.Value, null, NaicCalculationStatus.Partial, input.Source, error!);
                continue;
            }

            projectedByComponent[component] = projected;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, component.ToString(),
                input.Method, input.Value, projected, NaicCalculationStatus.Complete, input.Source,
                input.Method == NaicProjectionMethod.ScaleOpening ? "Opening component scaled." : "Direct projected statutory component.");
        }

        // Exactly one company-record/control row must exist for the scenario year. A duplicate is
        // an error, not a first match.
        var formulaInputs = (run.NaicPcProjectionFormula ?? [])
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase) &&
                        SameProjectionYear(x.ProjectionYear, row.ProjectionYear))
            .ToList();
        if (formulaInputs.Count != 1)
            issues.Add(formulaInputs.Count == 0
                ? "Missing projected P/C company-record/control row."
                : "Duplicate projected P/C company-record/control rows.");

        // The component count is checked again as well as issues. This means any gap stops the run
        // before company records, and only the per-component audit entries are written.
        if (issues.Count > 0 || projectedByComponent.Count != Enum.GetValues<NaicPcRiskComponent>().Length ||
            formulaInputs.Count != 1)
        {
            SetPartial(row, issues);
            return;
        }

        var formulaInput = formulaInputs[0];
        // A company-record failure gets its own audit entry, then ends the row as partial along
        // with any earlier issues.
        if (!TryResolvePcCompanyRecords(run, opening, formulaInput, out var company, out var companyError))
        {
            issues.Add(companyError!);
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR032/PR033:COMPANY-RECORDS",
                formulaInput.Method, null, null, NaicCalculationStatus.Partial, formulaInput.Source, companyError!);
            SetPartial(row, issues);
            return;
        }

        if (!TryPcProjectionConstants(run, out var constants, out var constantError))
        {
            issues.Add(constantError!);
            SetPartial(row, issues);
            return;
        }

        // The tolerance is read from the row, so it must already be set before this method runs.
        // This check makes the null-forgiving Value below sound.
        if (!ValidFinite(row.NaicStatutoryControlTolerance))
        {
            issues.Add("Projected statutory control tolerance is unavailable or non-finite.");
            SetPartial(row, issues);
            return;
        }

        // The capital lines supply total adjusted capital, its tax-sensitivity and ex-DTA
        // variants, and the TAC contributions. The call may add its own audit rows.
        if (!TryResolvePcCapitalLines(run, scenario, row, opening, constants, row.NaicStatutoryControlTolerance!.Value,
            auditRows, out var inputs, out var lineError))
        {
            issues.Add(lineError!);
            SetPartial(row, issues);
            return;
        }

        AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR032/PR033:COMPANY-RECORDS",
            formulaInput.Method, null, company.CombinedRatio, NaicCalculationStatus.Complete, formulaInput.Source,
            "Projected C-4a offset and combined ratio resolved from sourced company records; independent controls use separate provenance.");

        // Despite the name, this holds R0 plus the square root of the sum of squares of R1 through
        // Rcat. For example, R0 = 10, R1 = 3, R2 = 4 and the rest zero gives 10 + 5 = 15 before R
        // is applied.
        var sumSquares = R(projectedByComponent[NaicPcRiskComponent.R0] +
                         Math.Sqrt(projectedByComponent[NaicPcRiskComponent.R1] * projectedByComponent[NaicPcRiskComponent.R1] +
                                   projectedByComponent[NaicPcRiskComponent.R2] * projectedByComponent[NaicPcRiskComponent.R2] +
                                   projectedByComponent[NaicPcRiskComponent.R3] * projectedByComponent[NaicPcRiskComponent.R3] +
                                   projectedByComponent[NaicPcRiskComponent.R4] * projectedByComponent[NaicPcRiskComponent.R4] +
                                   projectedByComponent[NaicPcRiskComponent.R5] * projectedByComponent[NaicPcRiskComponent.R5] +
                                   projectedByComponent[NaicPcRiskComponent.Rcat] * projectedByComponent[NaicPcRiskComponent.Rcat]));
        // Net operational risk is gross minus the subsidiary C-4a offset, floored at zero. For
        // example, 15 × 0.03 = 0.45 gross, and an offset of 0.6 gives a net of 0 rather than
        // −0.15.
        var operational = R(sumSquares * constants.OperationalRisk);
        var net = R(Math.Max(0.0, operational - company.SubsidiaryC4aOffset));
        // ACL adds net operational risk to the covariance total before the multiplier. All three
        // ratios are null when ACL is zero or negative, so no division by zero happens.
        var acl = R((sumSquares + net) * constants.AclMultiplier);
        var capitalRatio = acl > 0 ? inputs.TotalAdjustedCapital / acl : (double?)null;
        var taxSensitivityCapitalRatio = acl > 0 ? inputs.SensitivityTotalAdjustedCapital / acl : (double?)null;
        var exDtaCapitalRatio = acl > 0 ? inputs.TotalAdjustedCapitalExcludingDeferredTaxAssets / acl : (double?)null;
        // Headroom is TAC minus ACL and is negative when capital falls short of ACL.
        var headroom = R(inputs.TotalAdjustedCapital - acl);
        var mcl = R(acl * constants.Mcl);
        var ral = R(acl * constants.Ral);
        var cal = R(acl * constants.Cal);
        // Every derived value is checked before any of them is written. A single NaN or infinity,
        // even in a sensitivity ratio, rejects the whole year.
        if (!TacBridgeFinite(inputs) ||
            !AllFinite(sumSquares, operational, net, acl, headroom, company.CombinedRatio, mcl, ral, cal) ||
            !NullableFinite(capitalRatio) ||
            !NullableFinite(taxSensitivityCapitalRatio) || !NullableFinite(exDtaCapitalRatio))
        {
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR032/PR029:DERIVED-OUTPUTS",
                NaicProjectionMethod.DirectAmount, null, null, NaicCalculationStatus.Partial, formulaInput.Source,
                "Projected PR032/PR029 formula arithmetic produced a non-finite primary or sensitivity output.");
            SetPartial(row, ["Projected PR032/PR029 formula arithmetic produced a non-finite primary or sensitivity output."]);
            return;
        }

        // The computed ACL and detailed-line TAC must both reconcile to the independently sourced
        // expected values within the company tolerance. The audit entry uses ControlSource rather
        // than Source.
        if (!ControlsPass(company.ExpectedAuthorizedControlLevelRbc, company.ExpectedTotalAdjustedCapital,
            company.Tolerance, acl, inputs.TotalAdjustedCapital))
        {
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR032/PR029:INDEPENDENT-CONTROL",
                NaicProjectionMethod.DirectAmount, company.ExpectedTotalAdjustedCapital, null,
                NaicCalculationStatus.Partial, formulaInput.ControlSource, "Projected PR032 ACL RBC or PR029 TAC does not reconcile to the independent controls.");
            SetPartial(row, ["Projected PR032 ACL RBC or PR029 TAC does not reconcile to the independent controls."]);
            return;
        }

        AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR032/PR029:INDEPENDENT-CONTROL",
            NaicProjectionMethod.DirectAmount, company.ExpectedTotalAdjustedCapital, inputs.TotalAdjustedCapital,
            NaicCalculationStatus.Complete, formulaInput.ControlSource,
            "Projected ACL RBC and detailed-line TAC reconcile to independently sourced controls.");

        // These writes run only after every resolution, finiteness and control check has passed.
        row.NaicPcR0 = projectedByComponent[NaicPcRiskComponent.R0];
        row.NaicPcR1 = projectedByComponent[NaicPcRiskComponent.R1];
        row.NaicPcR2 = projectedByComponent[NaicPcRiskComponent.R2];
        row.NaicPcR3 = projectedByComponent[NaicPcRiskComponent.R3];
        row.NaicPcR4 = projectedByComponent[NaicPcRiskComponent.R4];
        row.NaicPcR5 = projectedByComponent[NaicPcRiskComponent.R5];
        row.NaicPcRcat = projectedByComponent[NaicPcRiskComponent.Rcat];
        row.NaicRbcAfterCovarianceBeforeOperationalRisk = sumSquares;
        row.NaicGrossOperationalRisk = operational;
        row.NaicNetOperationalRisk = net;
        row.NaicSubsidiaryOperationalRiskOffset = company.SubsidiaryC4aOffset;
        row.NaicAuthorizedControlLevelRbc = acl;
        row.NaicTotalAdjustedCapital = inputs.TotalAdjustedCapital;
        row.NaicCapitalRatio = capitalRatio;
        // The tax-sensitivity case reuses the primary ACL, so only its TAC and ratio differ from
        // the primary figures.
        row.NaicTaxSensitivityAuthorizedControlLevelRbc = acl;
        row.NaicTaxSensitivityTotalAdjustedCapital = inputs.SensitivityTotalAdjustedCapital;
        row.NaicTaxSensitivityCapitalRatio = taxSensitivityCapitalRatio;
        row.NaicTotalAdjustedCapitalExcludingDeferredTaxAssets = inputs.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        row.NaicExDtaCapitalRatio = exDtaCapitalRatio;
        row.NaicTacAclHeadroom = headroom;
        row.NaicTacCapitalAndSurplusContribution = inputs.CapitalAndSurplusContribution;
        row.NaicTacOtherAdjustmentsContribution = inputs.OtherAdjustmentsContribution;
        row.NaicTacRoundingContribution = inputs.RoundingContribution;
        row.NaicCombinedRatio = company.CombinedRatio;
        // The trend test needs a capital ratio within the inclusive band and a combined ratio
        // strictly above the trigger. For example, a band of 2.0–3.0, a ratio of 2.5 and a
        // combined ratio of 1.05 against 0.95 triggers it. A null ratio never triggers.
        row.NaicTrendTestTriggered = capitalRatio.HasValue && capitalRatio.Value >= constants.TrendLower &&
            capitalRatio.Value <= constants.TrendUpper && company.CombinedRatio > constants.CombinedRatioTrigger;
        // ClassifyActionLevel compares TAC with ACL and the MCL, RAL and CAL thresholds derived
        // above.
        var coreActionLevel = ClassifyActionLevel(inputs.TotalAdjustedCapital, acl, mcl, ral, cal);
        // When the trend test triggers, its label replaces the level from ClassifyActionLevel, whatever
        // that level was.
        row.NaicActionLevel = row.NaicTrendTestTriggered.GetValueOrDefault()
            ? "Company Action Level - Trend Test"
            : coreActionLevel;
        // A Complete status is reached only on this path. Every earlier return leaves the status
        // to SetPartial or the opening copy.
        row.NaicProjectionCoverageStatus = "Complete";
        row.NaicProjectionCoverageNote = $"Projected on the {run.NaicRbcSettings.FormulaYear} Property / Casualty formula (PR032-PR034) from the NAIC projection inputs: R0-Rcat components, PR029 capital lines and company records.";
    }
}
