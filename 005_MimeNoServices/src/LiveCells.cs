namespace MimeNo.Services;

/// <summary>
/// Resolves the cell references a regenerated formula needs straight from the output workbook.
/// </summary>
sealed class LiveCells
{
    private readonly string _sheet;
    private readonly IReadOnlyDictionary<string, int> _steps;
    private readonly IReadOnlyDictionary<string, LiveTableLayout> _tables;
    private readonly LiveRegistry? _registry;

    internal LiveCells(string sheet,
        IReadOnlyDictionary<string, int> steps,
        IReadOnlyDictionary<string, LiveTableLayout> tables,
        LiveRegistry? registry)
        => (_sheet, _steps, _tables, _registry) = (sheet, steps, tables, registry);

    /// <summary>The cell beside a Step input's label.</summary>
    internal string? Step(string key) => _steps.TryGetValue(key, out var row) ? $"B{row}" : null;

    /// <summary>A data cell of a table; (0, 0) is the first data row's first data column.</summary>
    internal string? Cell(string table, int row, int column)
    {
        // Rows outside the table's data give null rather than an address in the header, total or
        // footer rows.
        if (!_tables.TryGetValue(table, out var layout) || row < 0 || row >= layout.Rows) return null;
        return $"{LiveTableLayout.Column(column)}{layout.FirstRow + row}";
    }

    /// <summary>A table's data column, first data row to last.</summary>
    internal string? Column(string table, int column)
    {
        // An empty table has no range to name, so null is returned instead of a reversed range
        // such as B5:B4.
        if (!_tables.TryGetValue(table, out var layout) || layout.Rows <= 0) return null;
        return $"{LiveTableLayout.Column(column)}{layout.FirstRow}:{LiveTableLayout.Column(column)}{layout.FirstRow + layout.Rows - 1}";
    }

    /// <summary>A block of a table: data columns <paramref name="first"/> through <paramref name="last"/> (0-based), every data row.</summary>
    internal string? Block(string table, int first, int last)
    {
        // A reversed column span gives null; with FirstRow 5 and 3 rows, Block(t, 0, 4) is the
        // range from row 5 to row 7.
        if (!_tables.TryGetValue(table, out var layout) || layout.Rows <= 0 || first > last) return null;
        return $"{LiveTableLayout.Column(first)}{layout.FirstRow}:{LiveTableLayout.Column(last)}{layout.FirstRow + layout.Rows - 1}";
    }

    /// <summary>
    /// A rate read off a table's rate curves at a time: a VLOOKUP over the table's block
    /// interpolates along the curve's gradient, and where the lookup misses it falls back to the
    /// curve's first data cell.
    /// </summary>
    internal string? Rate(string table, int curve, string time)
    {
        // Curves are numbered from 1 up to Slopes; data column 0 holds the times, so curve 0 would
        // look up the time itself.
        if (!_tables.TryGetValue(table, out var layout) || layout.Slopes < curve || curve < 1) return null;
        // The block spans the time column, Slopes rate columns and Slopes gradient columns, 2 *
        // Slopes + 1 columns in all, since the VLOOKUP reaches column curve + Slopes + 1.
        var block = Block(table, 0, 2 * layout.Slopes);
        // The fallback is the curve's value in the first data row, used when the time lies before
        // the first time in the table.
        var query = Cell(table, 0, curve);
        if (block is null || query is null) return null;
        var lookup = $"VLOOKUP({time},{block},";
        // With Slopes 2 and curve 1 this reads column 2 for the rate, column 1 for the tabulated
        // time and column 4 for the gradient: rate + (time - tabulated time) * gradient.
        return $"IFERROR({lookup}{curve + 1})+({time}-{lookup}1))*{lookup}{curve + layout.Slopes + 1}),{query})";
    }

    /// <summary>A data column's cell in the table's total row.</summary>
    internal string? Total(string table, int column)
    {
        // Zero or a negative TotalRow means the table has no total row.
        if (!_tables.TryGetValue(table, out var layout) || layout.TotalRow <= 0) return null;
        return $"{LiveTableLayout.Column(column)}{layout.TotalRow}";
    }

    /// <summary>A table's bottom footer by its name: its single-value footer's value cell.</summary>
    internal string? Footer(string table, string name)
        => _tables.TryGetValue(table, out var layout) && layout.Footers.TryGetValue(name, out var row)
            ? $"B{row}"
            : null;

    /// <summary>
    /// A step input on another sheet of this workbook - a sister regime's step input the formula
    /// folds into its own.
    /// </summary>
    internal string? Other(string regime, string key) => _registry?.Step(regime, key);

    /// <summary>A data cell of a table on the registry's given regime's sheet; (0, 0) is the first data row's first data column.</summary>
    internal string? OtherCell(string regime, string table, int row, int column)
    {
        // Without a registry every cross-sheet reference is null.
        LiveTableLayout? layout = _registry?.Table(regime, table);
        if (layout is null || row < 0 || row >= layout.Rows) return null;
        // The sheet name is quoted by the registry so names with spaces or punctuation still form
        // a valid reference.
        return $"{LiveRegistry.Quote(layout.Sheet)}!{LiveTableLayout.Column(column)}{layout.FirstRow + row}";
    }

    /// <summary>A table's total cell on the registry's given regime's sheet.</summary>
    internal string? OtherTotal(string regime, string table, int column)
    {
        LiveTableLayout? layout = _registry?.Table(regime, table);
        if (layout is null || layout.TotalRow <= 0) return null;
        return $"{LiveRegistry.Quote(layout.Sheet)}!{LiveTableLayout.Column(column)}{layout.TotalRow}";
    }

    internal string Sheet => _sheet;

    /// <summary>
    /// Round-trip notation: every double the formulas embed as text Excel parses to the exact same double.
    /// </summary>
    internal static string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
