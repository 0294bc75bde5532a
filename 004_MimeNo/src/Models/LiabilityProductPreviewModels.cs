namespace MimeNo.Models;

/// <summary>
/// UI-neutral row model for preview grids. Uses formatted strings and
/// doubles.
/// </summary>
public sealed record LiabilityProductPreviewRow(
    int Year,
    double Policies,
    string Amount,
    double Cashflow);

/// <summary>
/// Selectable product; records compare by all four fields, so equal keys with different labels
/// differ.
/// </summary>
public sealed record LiabilityProductChoice(
    string Key,
    string Label,
    string Archetype,
    string Description)
{
    /// <summary>
    /// Controls that display items via ToString show the label.
    /// </summary>
    public override string ToString() => Label;
}
