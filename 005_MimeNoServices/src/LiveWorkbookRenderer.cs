using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The typed description a schedule or input sheet offers the live writer (§8.1): its tables, its derived value formulas,
/// what stays blank and the run's choices.
/// </summary>
internal sealed class SectionPlan
{
    /// <summary>The report's tables, in sheet order.</summary>
    internal List<LiveTable> Tables { get; } = new();

    /// <summary>Named custom value formulas.</summary>
    internal Dictionary<string, Func<LiveCells, string>> Formulas { get; } = new(StringComparer.Ordinal);

    /// <summary>Paths cells may reference that are intentionally left blank.</summary>
    internal HashSet<string> Omit { get; } = new(StringComparer.Ordinal);

    /// <summary>Path fragments the live resolver substitutes with equivalent inputs.</summary>
    internal Dictionary<string, string> Aliases { get; } = new(StringComparer.Ordinal);

    /// <summary>Tables a run omits outright (e.g. a no-default schedule builds no default-period sections at all).</summary>
    internal HashSet<string> OmitTables { get; } = new(StringComparer.Ordinal);

    /// <summary>Notes by structural anchor.</summary>
    internal Dictionary<string, string> Notes { get; } = new(StringComparer.Ordinal);

    /// <summary>Run choices keyed by structural anchor.</summary>
    internal Dictionary<string, ReportChoice> Choices { get; } = new(StringComparer.Ordinal);

    /// <summary>Custom display labels by path fragment (a path's leading segment, e.g. <c>PRA_NO_MATURITY</c>) — the view
    /// text only, never the underlying code.</summary>
    internal Dictionary<string, string> Labels { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Notes, Choices and Labels are not checked, so a plan holding only those still counts as
    /// empty.
    /// </summary>
    internal bool IsEmpty => Tables.Count == 0 && Formulas.Count == 0 && Omit.Count == 0 && OmitTables.Count == 0 && Aliases.Count == 0;
}

/// <summary>One column of a <see cref="LiveTable"/>.</summary>
internal sealed record LiveColumn(string Header, ExplanationFormat Format, string Unit = "", bool Sum = false, bool Input = false, bool Date = false);

/// <summary>
/// A cell's content: its composed <paramref name="Value"/>, an optional workbook <paramref name="Formula"/>
/// (returns the expression this cell's value follows; null emits the value alone) and
/// an optional <paramref name="NumberFormat"/>.
/// </summary>
internal readonly record struct LiveCell(object? Value, Func<LiveCells, string?>? Formula = null, string? NumberFormat = null)
{
    /// <summary>A constant value.</summary>
    internal static LiveCell Of(object? value) => new(value);

    /// <summary>A value computed by a formula, with a composed fallback value.</summary>
    internal static LiveCell Calc(Func<LiveCells, string?> formula, object? fallback = null) => new(fallback, formula);

    /// <summary>An entered input: it keeps its composed value and carries a formula that yields none.</summary>
    internal static LiveCell Entered(object? value) => new(value, _ => null);
}

/// <summary>
/// A <see cref="LiveTable"/>'s total row entry: a named, labelled, formatted value derived by a workbook formula, with an
/// optional composed <paramref name="Fallback"/> and <paramref name="Note"/>.
/// </summary>
internal sealed record LiveFooter(string Name, string Label, ExplanationFormat Format, Func<LiveCells, string> Formula, object? Fallback = null, string Note = "");

/// <summary>A report table on a live sheet: a title above a header row, one row of cells per record.</summary>
internal sealed class LiveTable
{
    internal LiveTable(string name, string anchor, string title, IReadOnlyList<LiveColumn> columns, int rows, Func<int, int, LiveCell> cell)
    {
        Name = name;
        Anchor = anchor;
        Title = title;
        Columns = columns;
        Rows = rows;
        Cell = cell;
    }

    internal string Name { get; }
    internal string Anchor { get; }
    internal string Title { get; }
    internal IReadOnlyList<LiveColumn> Columns { get; }
    internal int Rows { get; }
    /// <summary>
    /// Column 0 is the key; the value columns start at 1.
    /// </summary>
    internal Func<int, int, LiveCell> Cell { get; } // (row, column), column 0 = key

    /// <summary>Derived totals (no total row if empty).</summary>
    internal List<LiveFooter> Footers { get; } = new();

    /// <summary>Optional note below the table.</summary>
    internal string Note { get; init; } = string.Empty;

    /// <summary>How many value columns gained a following <c>Slope per year</c> column — zero for a table without
    /// slopes.</summary>
    internal int Slopes { get; init; }

    /// <summary>Appends a <c>Slope per year</c> column for every value column: row i's slope is
    /// <c>=(NEXT-NOW)/(NEXTKEY-NOWKEY)</c>, with the keys taken from column 0. The last row, and a row whose keys are
    /// missing or equal, gets a constant <c>0</c>. A table without value columns or rows, or one that already has
    /// slopes, is returned unchanged.</summary>
    internal static LiveTable WithSlopes(LiveTable curve)
    {
        ArgumentNullException.ThrowIfNull(curve);
        int curves = curve.Columns.Count - 1; // column 0 is the key; the rest are value columns
        // Slopes > 0 stops a second call from adding slope columns to slope columns; a table with
        // no rows or only a key column is returned as is.
        if (curves < 1 || curve.Slopes > 0 || curve.Rows < 1) return curve;
        string name = curve.Name;
        List<LiveColumn> columns = curve.Columns.Concat(curve.Columns.Skip(1).Select(c => new LiveColumn(
            curves == 1 ? "Slope per year" : "Slope per year: " + char.ToLowerInvariant(c.Header[0]) + c.Header[1..],
            ExplanationFormat.Rate))).ToList();
        double? KeyValue(int row, int column)
        {
            LiveCell cell = curve.Cell(row, column);
            // Only a finite double counts as a key or value; strings, null and NaN or infinity
            // count as missing.
            return cell.Value is double v && double.IsFinite(v) ? v : null;
        }

        LiveTable result = new(name, curve.Anchor, curve.Title, columns, curve.Rows,
            (i, c) =>
            {
                if (c <= curves)
                {
                    return curve.Cell(i, c); // the key and the curve's own values unchanged
                }
                // Slope columns follow all value columns in the same order, so with V value
                // columns the slope at column c belongs to value column c-V. Example: V=2, columns
                // 0..4; column 3 pairs with 1 and column 4 with 2.
                int rate = c - curves; // the value column this slope belongs to (1..V)
                // No next row, a missing key, or equal keys clamp to 0.
                if (i == curve.Rows - 1
                    || KeyValue(i + 1, 0) is not double nextKey || KeyValue(i, 0) is not double nowKey
                    || Math.Abs(nextKey - nowKey) < 1e-12)
                {
                    return LiveCell.Of(0d);
                }
                // The slope formula mirrors the composed fallback: (NEXT - NOW) / (NEXTKEY - NOWKEY).
                double? nextValue = KeyValue(i + 1, rate);
                double? nowValue = KeyValue(i, rate);
                // Both values must be finite doubles; otherwise the fallback stays null while the
                // formula may still be written. Example: keys 1 and 3, values 0.02 and 0.03 give
                // (0.03-0.02)/(3-1)=0.005.
                double? fallback = nextValue is double nv && nowValue is double n ? (nv - n) / (nextKey - nowKey) : null;
                return LiveCell.Calc(x =>
                {
                    // If any of the four cells cannot be referenced the formula returns null, so
                    // the cell keeps only its composed fallback.
                    string? next = x.Cell(name, i + 1, rate), now = x.Cell(name, i, rate);
                    string? nextK = x.Cell(name, i + 1, 0), nowK = x.Cell(name, i, 0);
                    // The keys come from column 0 and the values from the matching value column of
                    // the same table, always row i against row i+1.
                    return next is null || now is null || nextK is null || nowK is null ? null : $"({next}-{now})/({nextK}-{nowK})";
                }, fallback);
            }) { Note = (curve.Note + " The slope is the change in the rate per year to the next tenor (none after the last tenor, where the rate stays flat).").Trim(), Slopes = curves };
        // The footers are copied unchanged; their formulas address the table by name, and the
        // slope columns sit after every original column.
        result.Footers.AddRange(curve.Footers);
        return result;
    }
}

/// <summary>
/// Where a <see cref="LiveTable"/> landed on its sheet (1-based): <paramref name="FirstRow"/> is its row-0 header,
/// <paramref name="TotalRow"/> its footer row (0 if it has none), <paramref name="Footers"/> footer names by column
/// (0 = key) and <paramref name="Slopes"/> the value columns that gained slope columns (0 for a table without slopes).
/// </summary>
internal sealed record LiveTableLayout(string Sheet, int FirstRow, int Rows, int TotalRow, IReadOnlyDictionary<string, int> Footers, int Slopes = 0)
{
    /// <summary>The A1 column letter for a 0-based column (0 A, 1 B, … 26 AA).</summary>
    internal static string Column(int column)
    {
        // Bijective base-26: there is no zero digit, so n is shifted to 1-based and each step
        // takes (n-1)%26. Example: column 26 gives n=27, r=0 ('A'), n=(27-0-1)/26=1, then r=0
        // ('A'), so "AA"; column 25 gives n=26, r=25 ('Z'), n=0, so "Z".
        int n = column + 1;
        string letters = string.Empty;
        while (n > 0)
        {
            int r = (n - 1) % 26;
            letters = (char)('A' + r) + letters;
            n = (n - r - 1) / 26;
        }
        return letters;
    }
}

/// <summary>
/// Maps a schedule's rendered steps and tables to their sheet coordinates, so a cell can refer to the picker cell of a
/// step — e.g. <c>='Data'!B12</c>.
/// </summary>
internal sealed class LiveRegistry
{
    /// <summary>
    /// Regimes match case-insensitively, while step and table keys match exactly.
    /// </summary>
    private readonly Dictionary<string, (string Sheet, Dictionary<string, int> Steps, Dictionary<string, LiveTableLayout> Tables)> _sheets
        = new(StringComparer.OrdinalIgnoreCase);

    internal void Add(string regime, string sheet, IReadOnlyDictionary<string, int> steps, IReadOnlyDictionary<string, LiveTableLayout> tables)
        => _sheets[regime] = (sheet, new(steps, StringComparer.Ordinal), new(tables, StringComparer.Ordinal));

    /// <summary>A rendered composition step's picker cell, as a sheet-qualified cell reference; null when absent.</summary>
    internal string? Step(string regime, string key)
        => _sheets.TryGetValue(regime, out var sheet) && sheet.Steps.TryGetValue(key, out int row) ? $"{Quote(sheet.Sheet)}!B{row}" : null;

    /// <summary>The layout of a section's live table, or null.</summary>
    internal LiveTableLayout? Table(string regime, string name)
        => _sheets.TryGetValue(regime, out var sheet) && sheet.Tables.TryGetValue(name, out var layout) ? layout : null;

    /// <summary>An Excel sheet-qualifier for <paramref name="sheet"/>, always single-quoted.</summary>
    internal static string Quote(string sheet) => "'" + sheet.Replace("'", "''", StringComparison.Ordinal) + "'";
}
