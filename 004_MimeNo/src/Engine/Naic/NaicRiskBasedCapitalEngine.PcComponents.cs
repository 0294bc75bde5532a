/*
 * Validates the supplied property/casualty component lines, then builds the R0 to R5 and Rcat risk
 * components from them and checks each component against an independent control.
 * CalculatePcComponentLines returns one accepted amount per line type, and CalculatePcComponents
 * reads those amounts by type, so it expects the output of a successful first call. Both methods
 * add a result row per input or component to the package, report problems through AddIssue or
 * AddGlobalIssue, and return false when anything fails.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic
{
    public sealed partial class NaicRiskBasedCapitalEngine
    {
        private static bool CalculatePcComponentLines(RunModel run, NaicRbcCalculationPackage package,
            out Dictionary<NaicPcComponentLineType, double> amounts)
        {
            amounts = new Dictionary<NaicPcComponentLineType, double>();
            // A null collection is treated as empty, so each required line type is later reported
            // as not supplied.
            var lines = (run.NaicPcComponentLines ?? new System.Collections.ObjectModel.ObservableCollection<NaicPcComponentLineInput>()).ToList();
            // Ids are trimmed and compared case-insensitively, and blank ids are left out; for
            // example "A1" and " a1 " count as the same id, and both lines are rejected.
            var duplicateIds = lines.Where(x => !string.IsNullOrWhiteSpace(x.LineId))
                .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Lines are grouped by LineType so that a type given more than once can be rejected
            // for every line that carries it.
            var byType = lines.GroupBy(x => x.LineType).ToDictionary(x => x.Key, x => x.ToList());
            var passed = true;
            foreach (var item in lines)
            {
                // The result row is added before validation, so every input line appears in the
                // package whether it is accepted or not.
                var result = new NaicPcComponentLineResult
                {
                    LineId = item.LineId, LineType = item.LineType, ScheduleCode = item.ScheduleCode,
                    StatementLine = item.StatementLine, Amount = item.Amount, Source = item.Source
                };
                package.PropertyCasualtyComponentLines.Add(result);
                // This is true only when exactly one line carries this LineType.
                var duplicateType = byType[item.LineType].Count == 1;
                if (!string.IsNullOrWhiteSpace(item.LineId) && !duplicateIds.Contains(item.LineId.Trim()) && duplicateType
                    && !string.IsNullOrWhiteSpace(item.ScheduleCode) && !string.IsNullOrWhiteSpace(item.StatementLine)
                    && FiniteNonNegative(item.Amount) && !string.IsNullOrWhiteSpace(item.Source))
                {
                    result.Status = NaicCalculationStatus.Complete;
                    result.CoverageNote = "Sourced PR030-PR032 or PR027 line accepted.";
                    // Only accepted lines reach the amounts dictionary, and at most one line per
                    // type can be accepted.
                    amounts[item.LineType] = item.Amount!.Value;
                }
                else
                {
                    result.Status = NaicCalculationStatus.Partial;
                    result.CoverageNote = "LineId, unique LineType, schedule/line reference, non-negative amount and source are required.";
                    AddIssue(package, item.LineId, "P/C component line", result.CoverageNote);
                    passed = false;
                }
            }
            // This catches only types with no line at all; types whose lines were rejected were
            // already reported in the loop above.
            foreach (var required in RequiredPcComponentLines.Where(x => !byType.ContainsKey(x)))
            {
                AddGlobalIssue(package, "P/C component line", $"Required P/C component line '{required}' was not supplied.");
                passed = false;
            }
            // Success needs every line to pass and the number of accepted amounts to equal the
            // number of required line types.
            return passed && amounts.Count == RequiredPcComponentLines.Length;
        }

        private static bool CalculatePcComponents(RunModel run, NaicRbcCalculationPackage package,
            PcConstants constants, Dictionary<NaicPcComponentLineType, double> lines,
            double reserveRisk, double premiumRisk, out Dictionary<NaicPcRiskComponent, double> components)
        {
            components = new Dictionary<NaicPcRiskComponent, double>();
            var reinsurance = R(lines[NaicPcComponentLineType.ReinsuranceRecoverableRbc] * constants.ReinsuranceAllocation);
            var fullyToR3 = reserveRisk > lines[NaicPcComponentLineType.OtherCreditRbc] + reinsurance;
            var r3Share = reinsurance + (fullyToR3 ? 0d : reinsurance);
            var r4Share = fullyToR3 ? reinsurance : 0d;
            // Indexing throws KeyNotFoundException for any absent line type, so the lines
            // dictionary should come from a successful CalculatePcComponentLines.
            components[NaicPcRiskComponent.R0] = R(lines[NaicPcComponentLineType.R0Total]);
            components[NaicPcRiskComponent.R1] = R(lines[NaicPcComponentLineType.R1Total]);
            components[NaicPcRiskComponent.R2] = R(lines[NaicPcComponentLineType.R2Total]);
            components[NaicPcRiskComponent.R3] = R(lines[NaicPcComponentLineType.OtherCreditRbc] + r3Share + lines[NaicPcComponentLineType.HealthCreditRisk]);
            components[NaicPcRiskComponent.R4] = R(r4Share + reserveRisk + lines[NaicPcComponentLineType.ExcessivePremiumGrowthReserve] + lines[NaicPcComponentLineType.AccidentHealthClaimsReserve]);
            components[NaicPcRiskComponent.R5] = R(premiumRisk + lines[NaicPcComponentLineType.ExcessivePremiumGrowthWrittenPremium] + lines[NaicPcComponentLineType.NetHealthPremiumRbc] + lines[NaicPcComponentLineType.HealthStabilizationReserve]);
            components[NaicPcRiskComponent.Rcat] = R(lines[NaicPcComponentLineType.CatastropheRisk]);
            var controls = (run.NaicPcComponentControls ?? new System.Collections.ObjectModel.ObservableCollection<NaicPcComponentControlInput>()).ToList();
            // Controls are grouped per risk component so that a component with no control and one
            // with duplicate controls can be told apart below.
            var controlsByComponent = controls.GroupBy(x => x.RiskComponent).ToDictionary(x => x.Key, x => x.ToList());
            bool passed = true;
            foreach (var component in RequiredPcComponents)
            {
                controlsByComponent.TryGetValue(component, out var supplied);
                // A control is used only when exactly one is supplied; none or duplicates leave it
                // null.
                var control = supplied?.Count == 1 ? supplied[0] : null;
                var validControl = control is not null && FiniteNonNegative(control.ExpectedAmount)
                    && double.IsFinite(control.Tolerance) && control.Tolerance >= 0 && !string.IsNullOrWhiteSpace(control.Source);
                var result = new NaicPcComponentResult
                {
                    RiskComponent = component, Amount = components[component],
                    ExpectedAmount = control?.ExpectedAmount, Tolerance = control?.Tolerance ?? 0, Source = control?.Source ?? string.Empty
                };
                // In a line-item package a missing independent control is optional:
                // the calculated component is accepted as is. A supplied control
                // must still be valid and reconcile.
                if ((supplied is null || supplied.Count == 0) && IsLineItemPackage(package))
                {
                    // The Source is replaced here because no control exists to supply one.
                    result.Passed = true;
                    result.Source = "Derived from Assets/Liabilities NAIC_ columns";
                    result.Message = "Calculated from line items; no independent component control supplied (optional).";
                }
                else if (validControl)
                {
                    // For example, with Amount 105, ExpectedAmount 100 and Tolerance 5, the
                    // difference is 5 and passes because the limit is inclusive; a tolerance of 4
                    // would fail.
                    result.Difference = result.Amount - control!.ExpectedAmount!.Value;
                    result.Passed = Math.Abs(result.Difference) <= control.Tolerance;
                    result.Message = result.Passed ? "Calculated component reconciles to the independent PR030-PR032 control." : "Calculated component does not reconcile to the independent PR030-PR032 control.";
                }
                else
                {
                    result.Passed = false;
                    // The message is chosen in order: no control, then more than one control, then
                    // a single control with an invalid amount, tolerance or source.
                    result.Message = supplied is null || supplied.Count == 0 ? "Exactly one sourced component control is required." : supplied.Count != 1 ? "The component control is duplicated." : "ExpectedAmount, non-negative tolerance and source are required.";
                }
                package.PropertyCasualtyComponents.Add(result);
                if (!result.Passed)
                {
                    // The issue is keyed by the component's enum name, because controls have no
                    // line id.
                    AddIssue(package, component.ToString(), "P/C component control", result.Message);
                    passed = false;
                }
            }
            package.PropertyCasualtyCapital.ReinsuranceRbcAllocatedToR3 = r3Share;
            package.PropertyCasualtyCapital.ReinsuranceRbcAllocatedToR4 = r4Share;
            // The components dictionary is filled even when this returns false, so callers get the
            // amounts along with the failure.
            return passed;
        }
    }
}
