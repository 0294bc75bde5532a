namespace MimeNo.Models;

/// <summary>
/// How one line item reached its number, under each solvency regime, together with the
/// context it was run in - currencies, valuation date and scenario.
/// </summary>
public sealed class ItemExplanation
{
    public string Id   { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public LineItemKind Kind { get; init; }

    public string LocalCurrency     { get; init; } = string.Empty;
    public string ReportingCurrency { get; init; } = string.Empty;
    public DateTime ValuationDate   { get; init; }
    public string Scenario          { get; init; } = string.Empty;
    public List<ExplanationSection> Sections { get; } = new();

    /// <summary>
    /// Regime keys are matched case-insensitively here, unlike step keys, which are matched
    /// ordinally.
    /// </summary>
    public ExplanationSection? Section(string regimeKey)
        => Sections.FirstOrDefault(x => string.Equals(x.RegimeKey, regimeKey, StringComparison.OrdinalIgnoreCase));
}
