/*
 * Validates sourced health component lines and rolls them up into per-component totals, then
 * checks each total against an independent control. CalculateHealthComponentLines produces the
 * accepted amounts keyed by line type. CalculateHealthComponents then sums those amounts by the
 * component each type maps to. Both methods add a result row per input to the package, record
 * issues there and return false on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    private static bool CalculateHealthComponentLines(RunModel run, NaicRbcCalculationPackage package, out Dictionary<NaicHealthComponentLineType, double> amounts)
    {
        amounts = new Dictionary<NaicHealthComponentLineType, double>();
        var lines = (run.NaicHealthComponentLines ?? new()).ToList();
        // Duplicate ids are matched after trimming and ignoring case, so "A1" and " a1" both fail.
        // Blank ids are left out here but fail the later check anyway.
        var duplicateIds = lines.Where(x => !string.IsNullOrWhiteSpace(x.LineId)).GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // byType counts every line of a type, invalid ones included, so two lines of one type both
        // fail even if one is otherwise well formed.
        var byType = lines.GroupBy(x => x.LineType).ToDictionary(x => x.Key, x => x.ToList());
        bool passed = true;
        foreach (var line in lines)
        {
            var result = new NaicHealthComponentLineResult { LineId = line.LineId, LineType = line.LineType, RiskComponent = HealthComponent(line.LineType), ScheduleCode = line.ScheduleCode, StatementLine = line.StatementLine, Amount = line.Amount, Source = line.Source };
            package.HealthComponentLines.Add(result);
            // Amount must pass FiniteNonNegative here before Amount!.Value is read below.
            bool valid = !string.IsNullOrWhiteSpace(line.LineId) && !duplicateIds.Contains(line.LineId.Trim()) && byType[line.LineType].Count == 1 && !string.IsNullOrWhiteSpace(line.ScheduleCode) && !string.IsNullOrWhiteSpace(line.StatementLine) && FiniteNonNegative(line.Amount) && !string.IsNullOrWhiteSpace(line.Source);
            // A rejected line keeps its result row, marked Partial, so the package still lists
            // every input.
            if (!valid) { result.Status = NaicCalculationStatus.Partial; result.CoverageNote = "LineId, unique LineType, XR schedule/line reference, non-negative amount and source are required."; AddIssue(package, line.LineId, "Health component line", result.CoverageNote); passed = false; continue; }
            result.Status = NaicCalculationStatus.Complete; result.CoverageNote = "Sourced XR024/XR025 component line accepted."; amounts[line.LineType] = line.Amount!.Value;
        }
        // A type supplied only as invalid lines counts as present here, because those lines
        // already raised their own issue above.
        foreach (var missing in RequiredHealthComponentLines.Where(x => !byType.ContainsKey(x)))
        {
            AddGlobalIssue(package, "Health component line", $"Required XR024/XR025 line '{missing}' was not supplied.");
            passed = false;
        }
        // Passing every check is not enough on its own: the number of accepted amounts must also
        // equal the number of required line types.
        return passed && amounts.Count == RequiredHealthComponentLines.Length;
    }

    private static bool CalculateHealthComponents(RunModel run, NaicRbcCalculationPackage package, IReadOnlyDictionary<NaicHealthComponentLineType, double> lineAmounts, out Dictionary<NaicHealthRiskComponent, double> components)
    {
        // Each required component starts as the rounded sum of accepted amounts whose line type
        // maps to it. A component with no accepted lines gets R(0).
        components = RequiredHealthComponents.ToDictionary(component => component, component => R(lineAmounts.Where(x => HealthComponent(x.Key) == component).Sum(x => x.Value)));
        var grouped = (run.NaicHealthComponentControls ?? new()).ToList().GroupBy(x => x.RiskComponent).ToDictionary(x => x.Key, x => x.ToList());
        bool passed = true;
        foreach (var component in RequiredHealthComponents)
        {
            grouped.TryGetValue(component, out var rows);
            // When a component has two control rows, input stays null, so neither row is used.
            var input = rows?.Count == 1 ? rows[0] : null;
            bool controlReady = input is not null && FiniteNonNegative(input.ExpectedAmount) && double.IsFinite(input.Tolerance) && input.Tolerance >= 0 && !string.IsNullOrWhiteSpace(input.Source);
            var result = new NaicHealthComponentResult { RiskComponent = component, Amount = components[component], ExpectedAmount = input?.ExpectedAmount, Tolerance = input?.Tolerance ?? 0, Source = input?.Source ?? string.Empty };
            // With no control rows at all, a line-item package passes without reconciliation. Any
            // other package falls through to the failure branch.
            if (rows is not { Count: > 0 } && IsLineItemPackage(package))
            {
                result.Passed = true;
                result.Source = "Derived from Assets/Liabilities NAIC_ columns";
                result.Message = "Calculated from line items; no independent component control supplied (optional).";
            }
            else if (controlReady)
            {
                result.Difference = result.Amount - input!.ExpectedAmount!.Value;
                // For example, amount 100.4 against expected 100 gives a difference of 0.4, which
                // passes with tolerance 0.5 and fails with tolerance 0.3.
                result.Passed = Math.Abs(result.Difference) <= input.Tolerance;
                result.Message = result.Passed ? "Calculated component reconciles to the independent XR025 control." : "Calculated component does not reconcile to the independent XR025 control.";
            }
            else
            {
                // The message tells apart three cases: no rows, duplicated rows, and a single row
                // that is incomplete.
                result.Message = rows is not { Count: > 0 } ? "Exactly one sourced component control is required." : rows.Count != 1 ? "The component control is duplicated." : "ExpectedAmount, non-negative tolerance and source are required.";
            }
            package.HealthComponents.Add(result);
            if (!result.Passed) { AddIssue(package, component.ToString(), "Health component control", result.Message); passed = false; }
        }
        return passed;
    }
}
