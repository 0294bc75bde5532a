using System.ComponentModel;
using System.Data;
using System.Globalization;
using MimeNo.Infrastructure;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

/// <summary>One editable column of the workbook ledger keeps Excel's index and header.</summary>
public sealed record BratedorSheetColumn(int Index, string Header, string Title, double Width, string ToolTip);

/// <summary>One workbook row displayed with its Excel row number.</summary>
public sealed class BratedorSheetRow
{
    public BratedorSheetRow(int index, IReadOnlyList<BratedorSheetCell> cells)
    {
        Index = index;
        Cells = cells;
    }

    /// <summary>Zero-based data index; +1 is Excel's row number.</summary>
    public int Index { get; }

    /// <summary>Excel's row number.</summary>
    public int ExcelRow => Index + 1;

    /// <summary>Cells in column order.</summary>
    public IReadOnlyList<BratedorSheetCell> Cells { get; }
}

/// <summary>One workbook cell. Errors are binding metadata, not a dialog each.</summary>
public sealed class BratedorSheetCell : INotifyPropertyChanged, IDataErrorInfo
{
    private readonly BratedorInputSheet _sheet;
    private string _text;
    private string _error;

    internal BratedorSheetCell(BratedorInputSheet sheet, int row, int column, string text, IReadOnlyList<string> choices)
    {
        _sheet = sheet;
        Row = row;
        Column = column;
        _text = text;
        Choices = choices;
    }

    /// <summary>Raised after the typed value is normalised or rejected.</summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Zero-based data row.</summary>
    public int Row { get; }

    /// <summary>Zero-based column.</summary>
    public int Column { get; }

    /// <summary>Workbook-supported choices, in display order.</summary>
    public IReadOnlyList<string> Choices { get; }

    /// <summary>True for cells backed by a workbook list.</summary>
    public bool HasChoices => Choices.Count > 0;

    /// <summary>True for ordinary typed cells.</summary>
    public bool IsText => Choices.Count == 0;

    /// <summary>True when the current job may change the cell.</summary>
    public bool IsEditable => !_sheet.IsReadOnly;

    /// <summary>Convenience inverse for XAML.</summary>
    public bool IsReadOnly => _sheet.IsReadOnly;

    /// <summary>
    /// Normalised value shown by the cell. Writing commits against the workbook's own
    /// header and then stores the normalised value, or the typed one when it is rejected,
    /// so the ledger does not drift from the file it represents.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            // Retyping the same value is a no-op only when the cell holds no error; with an error,
            // the same text is committed again so the error can clear.
            if (value == _text && _error is null) return;
            // A read-only sheet still raises Text so the binding rereads the unchanged value and
            // drops what the user typed.
            if (_sheet.IsReadOnly) { Raise(nameof(Text)); return; }

            var result = _sheet.Commit(this, value);
            // On rejection the typed text stays visible next to its error, so the user can correct
            // it instead of losing it.
            _text = result.Error is null ? result.Text : value;
            _error = result.Error;
            // Error and HasError are raised after Text so templates bound to them refresh along
            // with the value.
            Raise(nameof(Text));
            Raise(nameof(Error));
            Raise(nameof(HasError));
        }
    }

    /// <summary>Validation failure for a rejected value.</summary>
    public string Error => _error;

    /// <summary>True when this cell could not satisfy BRATEDOR.xlsm's workbook column.</summary>
    public bool HasError => _error is not null;

    string IDataErrorInfo.Error => _error ?? "";

    /// <summary>
    /// Only the Text property reports an error; WPF validation asks by property name.
    /// </summary>
    string IDataErrorInfo.this[string columnName] => columnName == nameof(Text) ? (_error ?? "") : "";

    /// <summary>
    /// Used to load a value from the workbook without committing it, so any error is cleared
    /// without validation.
    /// </summary>
    internal void Reset(string text)
    {
        _text = text;
        _error = null;
        Raise(nameof(Text));
        Raise(nameof(Error));
        Raise(nameof(HasError));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Result of committing one ledger cell.</summary>
public readonly record struct BratedorCellCommit(string Text, string Error);

/// <summary>
/// One editable sheet of the static portfolio workbook. The values are bound to the
/// form BRATEDOR.xlsm contains, so the users stop re-entering numbers into a second place.
/// </summary>
public sealed class BratedorInputSheet
{
    private readonly Func<int, int, string, BratedorCellCommit> _commit;

    internal BratedorInputSheet(
        string name,
        IReadOnlyList<BratedorSheetColumn> columns,
        Func<BratedorInputSheet, IReadOnlyList<BratedorSheetRow>> rows,
        bool readOnly,
        long revision,
        Func<int, int, string, BratedorCellCommit> commit)
    {
        Name = name;
        Columns = columns;
        IsReadOnly = readOnly;
        Revision = revision;
        _commit = commit;
        // Rows are built last so every cell created by the callback gets a sheet whose name,
        // columns, read-only flag and commit delegate are already set.
        Rows = rows(this);
    }

    /// <summary>Workbook sheet name.</summary>
    public string Name { get; }

    /// <summary>Columns in workbook order.</summary>
    public IReadOnlyList<BratedorSheetColumn> Columns { get; }

    /// <summary>Rows in workbook order.</summary>
    public IReadOnlyList<BratedorSheetRow> Rows { get; }

    /// <summary>True while another workbook job owns the static inputs.</summary>
    public bool IsReadOnly { get; }

    /// <summary>Change count, so an observer can ignore a stale command result.</summary>
    public long Revision { get; }

    /// <summary>Status text for the window.</summary>
    public string Detail => $"{Name} · {Rows.Count.ToString("N0", CultureInfo.CurrentCulture)} data rows · {Columns.Count} columns." +
        (IsReadOnly ? " Read only." : " Row numbers match Excel.");

    /// <summary>Cells rejected by workbook validation.</summary>
    public IEnumerable<BratedorSheetCell> Errors => Rows.SelectMany(r => r.Cells).Where(c => c.HasError);

    /// <summary>
    /// The delegate receives zero-based row and column and returns either the normalised text or an
    /// error.
    /// </summary>
    internal BratedorCellCommit Commit(BratedorSheetCell cell, string text) => _commit(cell.Row, cell.Column, text);

    /// <summary>The cell at a bound coordinates pair.</summary>
    public BratedorSheetCell Cell(int row, int column) =>
        row is >= 1 && row <= Rows.Count && column >= 0 && column < Columns.Count ? Rows[row - 1].Cells[column] : null;

    /// <summary>Excel's spreadsheet column letter.</summary>
    public static string ColumnLetters(int column)
    {
        var text = "";
        // Bijective base 26 with no zero digit: column 0 gives "A", 25 gives "Z", 26 gives "AA"
        // (index 27 makes 'A', then (27-1)/26 = 1 makes another 'A').
        for (var index = column + 1; index > 0; index = (index - 1) / 26)
        {
            var letter = (char)('A' + ((index - 1) % 26));
            text = letter + text;
        }
        return text;
    }
}

/// <summary>A view formatting contract for one exact BRATEDOR.xlsm column.</summary>
public sealed record BratedorTableColumn(string Name, string Format, string ToolTip, bool IsNumber);

/// <summary>A policy or model selectable in a workbook results table.</summary>
public sealed record BratedorTableChoice(string Key, string Label, string Description);

/// <summary>
/// One BRATEDOR.xlsm result table as a rich data view. The DataTable is the workbook's sheet,
/// cell-for-cell, including its column names and section labels, so the user reads the
/// same table the case study draws in a chart rather than a second summary. Policy and
/// model filters use DataView, but no row is copied out of the workbook.
/// </summary>
public sealed class BratedorTable
{
    private readonly string _policyColumn;
    private readonly string _modelColumn;

    public BratedorTable(SheetData sheet, string label = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        Key = sheet.Name;
        Label = label ?? sheet.Name;
        Description = BratedorExplanations.Table(sheet.Name);

        // Blank headers are named by their 1-based position, for example "column3", so every
        // column has a usable name.
        var header = sheet.Rows.Count > 0
            ? sheet.Rows[0].Select((h, i) => Convert.ToString(h, CultureInfo.InvariantCulture) is { Length: > 0 } text ? text : "column" + (i + 1)).ToArray()
            : [];
        // Column names drive DataTable lookup; a workbook's merged or duplicate headers would
        // collide, so the rich view disambiguates without changing the header the user reads.
        var taken = new List<string>();
        foreach (var raw in header.ToArray())
        {
            var name = raw;
            // Keeps the first use of a name and suffixes later clashes, compared ignoring case as
            // DataTable column lookup does; headers "risk", "risk", "Risk" become "risk", "risk
            // (2)" and "Risk (3)".
            for (var suffix = 2; taken.Contains(name, StringComparer.OrdinalIgnoreCase); suffix++) name = raw + " (" + suffix + ")";
            taken.Add(name);
        }
        var rows = sheet.Rows.Skip(1).ToArray();

        Table = new DataTable(sheet.Name) { Locale = CultureInfo.InvariantCulture };
        var columns = new List<BratedorTableColumn>();
        for (var c = 0; c < taken.Count; c++)
        {
            // Short rows count as missing values, and empty strings are ignored when the type is
            // inferred.
            var cells = rows.Select(r => c < r.Length ? r[c] : null).Where(v => v is not null and not string { Length: 0 }).ToArray();
            // A blank column is typed as text; a column mixing text and other values stays object.
            var numeric = cells.Length > 0 && cells.All(IsNumber);
            // All() on an empty set is true, so a column with no values at all becomes a string
            // column.
            var text = cells.All(v => v is string);
            // Numeric wins over text; anything else, including formula columns, stays object so no
            // value is forced into a type it does not fit.
            var type = numeric ? typeof(double) : text ? typeof(string) : typeof(object);
            Table.Columns.Add(taken[c], type);

            columns.Add(new BratedorTableColumn(taken[c], Format(sheet.Name, taken[c]), BratedorExplanations.Column(taken[c]), numeric));
        }
        Columns = columns;

        // Load mode suspends notifications and index upkeep while rows are added; EndLoadData must
        // follow even for an empty sheet.
        Table.BeginLoadData();
        foreach (var row in rows)
        {
            var values = new object[taken.Count];
            for (var c = 0; c < taken.Count; c++)
            {
                object raw = c < row.Length ? row[c] : null;
                // A formula keeps its cached result; the DataTable never recalculates the
                // workbook, exactly as the saved file never recalculates its dependencies.
                values[c] = raw switch
                {
                    null => DBNull.Value,
                    string { Length: 0 } => DBNull.Value,
                    FormulaCell cell => cell.CachedValue,
                    _ when Table.Columns[c].DataType == typeof(double) => Convert.ToDouble(raw, CultureInfo.InvariantCulture),
                    DateTime date => date,
                    _ when Table.Columns[c].DataType == typeof(string) => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "",
                    _ => raw,
                };
            }
            Table.Rows.Add(values);
        }
        Table.EndLoadData();
        // Marks the loaded rows as unchanged so the table starts with no pending edits.
        Table.AcceptChanges();

        // Filter keys are descriptors, never the risk measure itself, so a workbook that
        // renames 'weight' cannot mistake a number for a selectable row.
        _policyColumn = taken.FirstOrDefault(n => n == "policy" && Table.Columns[n].DataType == typeof(string));
        _modelColumn = taken.FirstOrDefault(n => n == "model" && Table.Columns[n].DataType == typeof(string));
        TotalRows = Table.Rows.Count;
    }

    /// <summary>Stable query key, the workbook sheet name.</summary>
    public string Key { get; }

    /// <summary>User-facing title.</summary>
    public string Label { get; }

    /// <summary>What this table measures.</summary>
    public string Description { get; }

    /// <summary>The workbook sheet, column names and all.</summary>
    public DataTable Table { get; }

    /// <summary>Columns with their formatting contract.</summary>
    public IReadOnlyList<BratedorTableColumn> Columns { get; }

    /// <summary>Rows in the whole workbook sheet.</summary>
    public int TotalRows { get; }

    /// <summary>Rows after filters.</summary>
    public int VisibleRows => Table.DefaultView.Count;

    /// <summary>True when this sheet can be restricted by policy or model.</summary>
    public bool IsFiltered => _policyColumn is not null || _modelColumn is not null;

    /// <summary>Apply policy and model filters to this table only.</summary>
    public void Filter(string policy, string model)
    {
        var terms = new List<string>();
        if (_policyColumn is not null && policy is not null)
            terms.Add("[" + _policyColumn + "] = '" + policy.Replace("'", "''", StringComparison.Ordinal) + "'");
        if (_modelColumn is not null && model is not null)
            terms.Add("[" + _modelColumn + "] = '" + model.Replace("'", "''", StringComparison.Ordinal) + "'");
        // No terms give an empty expression, which shows every row.
        var expression = string.Join(" AND ", terms);
        // Setting RowFilter rebuilds the view, so it is assigned only when the expression changes.
        if (Table.DefaultView.RowFilter != expression) Table.DefaultView.RowFilter = expression;
    }

    /// <summary>One workbook cell, by sheet row (0-based) and column name.</summary>
    public object Value(int row, string column)
    {
        // The row index counts within DefaultView, so it follows the current filter. DBNull is
        // returned as null for callers.
        var value = Table.DefaultView[row][column];
        return value is DBNull ? null : value;
    }

    private static bool IsNumber(object value) => value is double or float or int or long or decimal or short or byte;

    private static readonly string[] MoneyColumnWords = ["money", "wealth", "costs", "arrears", "nominal_net_assets_p", "real_surplus_p"];

    /// <summary>Display format for one workbook column.</summary>
    public static string Format(string sheet, string name) =>
        MoneyColumnWords.Any(k => name.Contains(k, StringComparison.Ordinal)) ? "N2"
        : name is "mean_gain_to_downside" || name.StartsWith("omega", StringComparison.Ordinal) ? "0.######"
        : (sheet == "RiskBudgetChecks" && name is "limit" or "actual" or "slack") || name is "training_risk" or "validation_risk" or "mean_peak_checkpoint_deficit" ? "P3"
        : !name.Contains("paths", StringComparison.Ordinal) && !name.Contains("normalizer", StringComparison.Ordinal)
            && (name.Contains("weight", StringComparison.Ordinal) && name != "objective_weight"
                || name.Contains("cvar", StringComparison.Ordinal)
                || name.Contains("normalized", StringComparison.Ordinal)
                || name.Contains("probability", StringComparison.Ordinal)
                || name.Contains("mean_gain", StringComparison.Ordinal)
                || name.Contains("standard_deviation", StringComparison.Ordinal)
                || name.Contains("downside_deviation", StringComparison.Ordinal)
                || name.Contains("drawdown", StringComparison.Ordinal)
                || name is "confidence"
                || name is "expected_gain" or "gain_slack" or "min_expected_gain"
                || name.Contains("funded_share", StringComparison.Ordinal)
                || name.StartsWith("loss_var", StringComparison.Ordinal)
                || (sheet == "AllocationFrontier" && name == "risk")
                || name == "delta_sd"
                || name.StartsWith("delta_loss_var", StringComparison.Ordinal))
            ? "P3"
        : name.Contains("objective", StringComparison.Ordinal) || name.Contains("violation", StringComparison.Ordinal) || name.Contains("step", StringComparison.Ordinal) ? "0.000000"
        : "0.######";
}

/// <summary>
/// One stress scenario offered for the sensitivity run; every option starts selected.
/// </summary>
public sealed class SensitivityScenarioOption : ObservableObject
{
    private bool _isSelected = true;

    public SensitivityScenarioOption(string scenario, string label, string description)
    {
        Scenario = scenario;
        Label = label;
        Description = description;
    }
    public string Scenario { get; }
    public string Label { get; }
    public string Description { get; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
