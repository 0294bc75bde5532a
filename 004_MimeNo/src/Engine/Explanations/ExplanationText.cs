/*
 * Turns explanation models into plain text: a multi-line hover tooltip for one step, and a full
 * outline of a whole section for copying. Tooltip collects lines in a list and joins them with
 * '\n', while Section writes through a StringBuilder. Neither method keeps state; both read only
 * the step or section they are given. A step with no value stops early and shows a note or status
 * text instead of a formula and operands.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Plain-text rendering of explanations for tooltips, copy, and the Investigate tree.</summary>
public static class ExplanationText
{
    /// <summary>
    /// Limits operand lines in a tooltip. With 11 operands, 8 are listed, then one line reads "… 3
    /// more input(s)".
    /// </summary>
    private const int MaxOperandLines = 8;
    /// <summary>
    /// Maximum length of the substituted-formula line, counting the ellipsis that Clip adds.
    /// </summary>
    private const int MaxFormulaLength = 420;

    /// <summary>
    /// Hover tooltip.
    /// A calculated step shows its formula and inputs; an input shows its source; anything else
    /// explains why there is no value rather than showing a zero.
    /// </summary>
    public static string Tooltip(CellExplanation explanation)
    {
        ArgumentNullException.ThrowIfNull(explanation);
        return Tooltip(explanation.Step, explanation.Section);
    }

    /// <summary>
    /// <paramref name="section"/> resolves operand keys to their own steps so an operand that is an
    /// input can be shown with its source.
    /// </summary>
    public static string Tooltip(ExplanationStep step, ExplanationSection? section)
    {
        ArgumentNullException.ThrowIfNull(step);

        var lines = new List<string> { $"{step.Label}: {step.DisplayValue}" };

        // Not-applicable and unavailable steps return here, so they never show a formula, operands
        // or the partial-inputs hint. A note takes precedence over the generic status text.
        if (step.Status is ExplanationStatus.NotApplicable or ExplanationStatus.Unavailable)
        {
            if (!string.IsNullOrWhiteSpace(step.Note))
                lines.Add(step.Note);
            else
                lines.Add(ExplanationValueFormatter.StatusText(step.Status) + ".");
            AddReference(lines, step);
            return string.Join('\n', lines);
        }

        if (step.IsInput)
        {
            if (!string.IsNullOrWhiteSpace(step.Source))
                lines.Add("Source: " + step.Source);
        }
        else
        {
            var substituted = step.Substituted;
            // A formula that is only whitespace counts as absent; any other formula is shown
            // trimmed.
            var formula = string.IsNullOrWhiteSpace(step.Formula) ? null : step.Formula.Trim();
            if (formula is not null)
                lines.Add(formula);
            if (!string.IsNullOrWhiteSpace(substituted))
                lines.Add(Clip("= " + substituted + " = " + step.DisplayValue, MaxFormulaLength));

            var shown = 0;
            foreach (var operand in step.Operands)
            {
                // The limit is checked before an operand is added, so exactly 8 operands produce
                // no overflow line; only a ninth triggers it.
                if (shown == MaxOperandLines)
                {
                    lines.Add($"  … {step.Operands.Count - shown} more input(s) — see Investigate.");
                    break;
                }

                // When there is no section, or no matching step is found, the operand line gets no
                // source suffix.
                var origin = section?.Find(operand.StepKey);
                // The suffix appears only when the operand's own step is an input with a non-empty
                // source.
                var from = origin is { IsInput: true, Source: { Length: > 0 } source } ? " — " + source : string.Empty;
                lines.Add($"  {operand.Label}: {operand.DisplayValue}{from}");
                shown++;
            }

            if (!string.IsNullOrWhiteSpace(step.Source))
                lines.Add("Source: " + step.Source);
        }

        AddReference(lines, step);

        if (!string.IsNullOrWhiteSpace(step.Note))
            lines.Add(step.Note);
        // The generic hint is added only when there is no note, so a partial step never shows
        // both.
        if (step.Status == ExplanationStatus.Partial && string.IsNullOrWhiteSpace(step.Note))
            lines.Add("Some inputs were not available; see Investigate for details.");

        return string.Join('\n', lines);
    }

    /// <summary>Full plain-text rendering of a section, for the "copy as text" action.</summary>
    public static string Section(ExplanationSection section)
    {
        ArgumentNullException.ThrowIfNull(section);

        var builder = new System.Text.StringBuilder();
        // The headline's label and value are appended to the title line only when a headline
        // exists.
        builder.AppendLine(section.Title + (section.Headline is { } headline
            ? " — " + headline.Label + ": " + headline.DisplayValue
            : string.Empty));
        if (!string.IsNullOrWhiteSpace(section.Summary))
            builder.AppendLine(section.Summary);

        foreach (var group in section.Groups)
        {
            builder.AppendLine();
            builder.AppendLine(group.Title + (group.Result is { } result ? ": " + result.DisplayValue : string.Empty));
            foreach (var step in group.Steps)
            {
                builder.Append("  ").Append(step.Label).Append(": ").Append(step.DisplayValue);
                // A calculated step shows its calculation text and an input shows its source,
                // never both.
                if (!step.IsInput && !string.IsNullOrWhiteSpace(step.CalculationText))
                    builder.Append("  [").Append(step.CalculationText).Append(']');
                else if (step.IsInput && !string.IsNullOrWhiteSpace(step.Source))
                    builder.Append("  [").Append(step.Source).Append(']');
                if (step.Reference is not null)
                    builder.Append("  (").Append(step.Reference.Citation).Append(')');
                builder.AppendLine();
            }
        }

        if (section.Issues.Count > 0)
        {
            builder.AppendLine();
            foreach (var issue in section.Issues)
                builder.Append("• ").AppendLine(issue);
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static void AddReference(List<string> lines, ExplanationStep step)
    {
        if (step.Reference is not null)
            lines.Add("Rule: " + step.Reference.Display);
    }

    private static string Clip(string text, int length)
    {
        // The result is exactly the limit in length: 500 characters clipped to 420 become 419
        // characters plus "…".
        return text.Length > length ? text[..(length - 1)] + "…" : text;
    }
}
