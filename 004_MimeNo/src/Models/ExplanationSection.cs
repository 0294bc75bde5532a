/*
 * Holds one regime's explanation as groups of steps and answers lookups over them. Steps flattens
 * the groups in order, and Find, FindByCell and Headline each return the first matching step, so a
 * duplicated key resolves to its earliest occurrence. Validate walks the same flattened order and
 * checks keys and labels, and that each operand points to an earlier step. It also checks that
 * each step's expression, evaluated by ExplanationExpression with its operand values, reproduces
 * the stated value within tolerance.
 */
using System.Globalization;

namespace MimeNo.Models;

/// <summary>
/// The auditable record of how one regime turned its inputs into one answer: the ordered
/// steps plus where the number came from and how complete it is. A section knows its own
/// answer (<see cref="HeadlineKey"/>) and checks itself (<see cref="Validate"/>).
/// </summary>
public sealed class ExplanationSection
{
    public string RegimeKey { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string ReportingCurrency { get; init; } = string.Empty;

    public ExplanationStatus Status { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<ExplanationGroup> Groups { get; } = new();
    public List<string> Issues { get; } = new();

    /// <summary>Key of the step whose value this section reports; null while nothing is
    /// reported yet.</summary>
    public string? HeadlineKey { get; set; }

    public IEnumerable<ExplanationStep> Steps => Groups.SelectMany(x => x.Steps);

    public ExplanationStep? Headline => HeadlineKey is null ? null : Find(HeadlineKey);
    public string HeadlineLabel => Headline?.Label ?? string.Empty;
    public string HeadlineDisplay => Headline?.DisplayValue ?? string.Empty;
    public string HeadlineText => string.IsNullOrEmpty(HeadlineDisplay) ? string.Empty : $": {HeadlineDisplay}";
    public string StatusText => ExplanationValueFormatter.StatusText(Status);
    public bool HasIssues => Issues.Count > 0;
    public string IssuesText => string.Join(Environment.NewLine, Issues.Select(x => "• " + x));

    /// <summary>Every regulatory source the calculation relied on.</summary>
    public IReadOnlyList<RegulationReference> References => Steps.Select(x => x.Reference)
        .OfType<RegulationReference>().Distinct().ToList();

    public ExplanationStep? Find(string key) => Steps.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.Ordinal));

    /// <summary>The step that states a spreadsheet cell's value (case-insensitive).</summary>
    public ExplanationStep? FindByCell(string? cellKey)
    {
        return string.IsNullOrWhiteSpace(cellKey)
            ? null
            : Steps.FirstOrDefault(x => x.CellKeys.Any(k => string.Equals(k, cellKey, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Checks keys, labels and operand references, and that every stated value can
    /// be recomputed from its operands.</summary>
    public IReadOnlyList<string> Validate(double relativeTolerance = 1e-6, double absoluteTolerance = 1e-6)
    {
        var problems = new List<string>();
        // Filled while walking the steps, so at each step it holds only earlier keys. An operand
        // naming a later step, or the step itself, is reported.
        var byKey = new Dictionary<string, ExplanationStep>(StringComparer.Ordinal);
        foreach (var step in Steps)
        {
            if (string.IsNullOrWhiteSpace(step.Key)) problems.Add($"{Title}: a step has no key ({step.Label}).");
            else if (!byKey.TryAdd(step.Key, step)) problems.Add($"{Title}: duplicate step key '{step.Key}'.");
            if (step.Key.Contains('#')) problems.Add($"{Title}: step key '{step.Key}' was renamed because its key was used twice.");
            if (string.IsNullOrWhiteSpace(step.Label)) problems.Add($"{Title}: step '{step.Key}' has no label.");

            if (step.Expression is null) continue;
            foreach (var operand in step.Operands)
                if (!byKey.ContainsKey(operand.StepKey) || operand.StepKey == step.Key)
                    problems.Add($"{Title}: step '{step.Key}' refers to '{operand.StepKey}', which is not an earlier step.");

            // A false result with a null error means an operand value was null. The step is then
            // skipped without a problem, since its value cannot be checked.
            if (!ExplanationExpression.TryEvaluate(step.Expression, step.Operands.Select(x => x.Value).ToArray(), out var recomputed, out var parseError))
            {
                if (parseError is not null) problems.Add($"{Title}: step '{step.Key}' expression '{step.Expression}': {parseError}");
                continue;
            }

            // The parser throws on any out-of-range placeholder it reaches, so this loop catches
            // the ones it skipped, such as those inside quoted text.
            foreach (var placeholder in ExplanationExpression.Placeholders(step.Expression))
                if (placeholder >= step.Operands.Count)
                    problems.Add($"{Title}: step '{step.Key}' uses {{{placeholder}}} but has {step.Operands.Count} operand(s).");

            // Relies on the enum's order: only statuses at or before Partial are compared with the
            // recomputed value.
            if (step.Value is { } stated && step.Status <= ExplanationStatus.Partial)
            {
                if (!double.IsFinite(recomputed))
                {
                    problems.Add($"{Title}: step '{step.Key}' states a value but '{step.Expression}' is undefined for its operands.");
                    continue;
                }

                // Takes the larger of an absolute floor and a relative band. For 1,000,000 against
                // 1,000,000.5 the band is about 1.0, so the 0.5 gap passes; for values below 1 the
                // 1e-6 floor governs.
                var tolerance = Math.Max(absoluteTolerance, relativeTolerance * Math.Max(Math.Abs(stated), Math.Abs(recomputed)));
                if (Math.Abs(stated - recomputed) > tolerance)
                    problems.Add($"{Title}: step '{step.Key}' states {stated.ToString("R", CultureInfo.InvariantCulture)} but '{step.Expression}' gives {recomputed.ToString("R", CultureInfo.InvariantCulture)}.");
            }
        }

        // Checked after the loop, so the headline may be any step, wherever it sits.
        if (HeadlineKey is not null && !byKey.ContainsKey(HeadlineKey))
            problems.Add($"{Title}: headline '{HeadlineKey}' is not a step.");
        return problems;
    }
}
