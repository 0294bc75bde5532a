/*
 * Describes how a calculated result is explained, through a regulatory citation, the operands and
 * steps of a calculation, and tables. Values are turned into text by ExplanationValueFormatter,
 * and an ExplanationStep builds its calculation line from its formula, expression and operands,
 * falling back to its source when it is an input.
 */
namespace MimeNo.Models;

public sealed record RegulationReference(string Regime, string Citation, string Title)
{
    /// <summary>
    /// A blank title leaves the citation on its own, with no trailing dash.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Title) ? Citation : $"{Citation} — {Title}";

    public override string ToString() => Display;
}

public sealed record ExplanationOperand(
    string StepKey,
    string Label,
    double? Value,
    ExplanationFormat Format,
    string Unit,
    string? Text = null)
{
    public string DisplayValue => ExplanationValueFormatter.Format(Value, Format, Unit, Text);
}

public sealed class ExplanationStep
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public double? Value { get; init; }
    public string? Text { get; init; }
    public ExplanationFormat Format { get; init; }
    public string Unit { get; init; } = string.Empty;
    public string? Formula { get; init; }
    public string? Expression { get; init; }
    public IReadOnlyList<ExplanationOperand> Operands { get; init; } = [];
    public string Source { get; init; } = string.Empty;
    public RegulationReference? Reference { get; init; }
    public string Note { get; init; } = string.Empty;
    public ExplanationStatus Status { get; init; }
    public IReadOnlyList<string> CellKeys { get; init; } = [];

    /// <summary>
    /// A step without an expression counts as an input, and Substituted and CalculationText follow
    /// the same test.
    /// </summary>
    public bool IsInput => Expression is null;
    public string DisplayValue => ExplanationValueFormatter.Format(Value, Format, Unit, Text);
    /// <summary>
    /// Gives an empty string, not null, when no reference is set.
    /// </summary>
    public string? ReferenceText => Reference?.Display ?? string.Empty;
    public string StatusText => ExplanationValueFormatter.StatusText(Status);
    public string Substituted => Expression is null
        ? string.Empty
        : ExplanationValueFormatter.Substitute(Expression, Operands);

    public string CalculationText
    {
        get
        {
            // Inputs show their source, or "Input" if there is none; computed steps show "Formula:
            // substitution", or whichever of the two is non-blank, and the blank substitution when
            // both are blank.
            if (Expression is null)
            {
                return string.IsNullOrWhiteSpace(Source) ? "Input" : Source;
            }
            var substituted = Substituted;
            if (string.IsNullOrWhiteSpace(Formula))
            {
                return substituted;
            }
            return string.IsNullOrWhiteSpace(substituted) ? Formula! : $"{Formula}: {substituted}";
        }
    }
}

public sealed record ExplanationTableColumn(string Header, ExplanationFormat Format, string Unit = "");

public sealed class ExplanationTable
{
    public string Title { get; init; } = string.Empty;
    public IReadOnlyList<ExplanationTableColumn> Columns { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<object>> Rows { get; init; } = [];
    public string Note { get; init; } = string.Empty;
}
