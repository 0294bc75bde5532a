using System.Collections;

namespace MimeNo.Services;

/// <summary>
/// One tab of a regime's parameters: a Settings list (one <see cref="RegimeSettingRow"/> per
/// input) or a table whose columns are the simple properties of <paramref name="RowType"/>.
/// The rows are the run's own objects, so an edit changes the run.
/// </summary>
/// <param name="Rows">The rows, edited in place.</param>
/// <param name="RowType">The type whose properties give the table's columns.</param>
/// <param name="Editable">Whether cells may be edited; false for the results of a calculation.</param>
/// <param name="CanAddRows">Whether rows may be added and deleted.</param>
public sealed record RegimeParameterSection(
    string Title,
    string Description,
    IList Rows,
    Type RowType,
    RegimeParameterSectionKind Kind,
    bool Editable,
    bool CanAddRows)
{
    /// <summary>The values a column offers, by property name; a column without an entry is typed freely.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Choices { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>True when the section has no rows.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// Cuts the section's setting and item rows off the run they were built over: a value written
    /// to them afterwards (an edit still being committed while the sections are replaced) is
    /// ignored, so the old run is not changed and nothing is recalculated.
    /// </summary>
    public void Detach()
    {
        foreach (var row in Rows)
        {
            switch (row)
            {
                case RegimeSettingRow setting: setting.Detach(); break;
                case CanadaCapitalItemRow item: item.Detach(); break;
            }
        }
    }
}
