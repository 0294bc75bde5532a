/*
 * Backs the scenario workspace's editable tables. A page holds its columns and a list of rows, and
 * each row holds one cell per column, keyed by column name. Every cell in a row shares the row's
 * change callback. Each cell keeps three things: the typed text, the last value that parsed, and
 * any parse error. It raises property-change events so a bound grid redraws, and reports its error
 * through IDataErrorInfo. Callers read values back through the row's T, B, N and Optional helpers,
 * which throw while a cell's text is rejected.
 */
using System.ComponentModel;
using System.Globalization;

namespace MimeNo.Optimiser;

/// <summary>One column of an editor page: the row cell it shows, its header, whether it is edited, its width.</summary>
public sealed record EditorColumn(string Name, string Header, bool Editable, double Width);

/// <summary>One editable table of the scenario workspace, with its columns and rows.</summary>
public sealed class EditorPage(string key, string title, string instructions, IReadOnlyList<EditorColumn> columns)
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Instructions { get; } = instructions;
    public IReadOnlyList<EditorColumn> Columns { get; } = columns;
    public List<EditorRow> Rows { get; } = new();
}

/// <summary>
/// One row of an editor page. Index is the position of the edited item in its source list; the
/// cells are keyed by column name.
/// </summary>
public sealed class EditorRow(int index, string id, string group, Action changed, string bucket = "ALL", bool isNew = false)
{
    public int Index { get; } = index;
    public string Id { get; } = id;
    public string Group { get; } = group;
    public string Bucket { get; } = bucket;
    public bool IsNew { get; } = isNew;
    /// <summary>
    /// Keyed by column name; adding a second cell under the same name replaces the first.
    /// </summary>
    public Dictionary<string, EditCell> Cells { get; } = new();

    /// <summary>Grouping attributes of the positions page, read from its cells.</summary>
    public string Sector => Cells.TryGetValue("Sector", out var c) ? c.Text : "";
    public string Currency => Cells.TryGetValue("Currency", out var c) ? c.Text : "";
    public string Country => Cells.TryGetValue("Country", out var c) ? c.Text : "";

    /// <summary>
    /// Each cell gets the row's changed callback, so an edit in any cell notifies the same action;
    /// returns the row so calls can be chained.
    /// </summary>
    public EditorRow Add(string name, object? value, CellKind kind = CellKind.Text, string[]? choices = null)
    {
        Cells[name] = new EditCell(value, kind, changed, choices);
        return this;
    }

    /// <summary>
    /// The dictionary indexer throws when the row has no cell of that name; T trims the stored
    /// text, and B is true only for a boolean true value.
    /// </summary>
    public string T(string name) => Cells[name].Text.Trim();
    public bool B(string name) => Cells[name].Checked;
    public double? Optional(string name) => Cells[name].Number();
    /// <summary>
    /// A blank optional cell yields null here and so throws with the column name; a rejected text
    /// throws the cell's own error from Number.
    /// </summary>
    public double N(string name) => Cells[name].Number() ?? throw new InvalidDataException($"{name} needs a value.");
}

/// <summary>
/// One edited value. The typed text is parsed by the cell's kind (percentages accept 20% or
/// 0.20); a rejected text stays visible with its error until it is corrected.
/// </summary>
public sealed class EditCell : INotifyPropertyChanged, IDataErrorInfo
{
    private readonly Action _changed;
    private object? _value;
    private string _text;
    private string? _error;

    public EditCell(object? value, CellKind kind, Action changed, string[]? choices = null)
    {
        Kind = kind;
        _changed = changed;
        Choices = choices ?? [];
        // Numeric kinds store any non-string convertible value as a double, so an int 5 becomes
        // 5.0. This lets Number's "as double?" find it and lets Equals match later parsed doubles.
        _value = kind is CellKind.Number or CellKind.OptionalNumber or CellKind.Fraction or CellKind.OptionalFraction && value is IConvertible and not string
            ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
        _text = Format(_value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public CellKind Kind { get; }
    public IReadOnlyList<string> Choices { get; }
    public bool HasChoices => Choices.Count > 0;
    public bool IsText => Choices.Count == 0;
    public bool Editable { get; set; } = true;
    public bool ReadOnly => !Editable;

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            // Retyping the same text re-parses only while an error stands, so a correction that
            // restores the earlier text still clears the error.
            if (value == _text && _error is null) return;
            _text = value;
            _error = Parse(value.Trim(), out var parsed);
            // The callback fires only for a valid text whose value differs; a rejected text keeps
            // the last good value, though Number throws until corrected.
            if (_error is null && !Equals(parsed, _value)) { _value = parsed; _changed(); }
            // Checked is raised too, because typing Yes or No into a Boolean cell changes it.
            Raise(nameof(Text)); Raise(nameof(Error)); Raise(nameof(Checked));
        }
    }

    public bool Checked
    {
        get => _value is true;
        set
        {
            if (value == Checked) return;
            // Ticking replaces any rejected text with Yes or No and clears its error.
            _value = value; _text = Format(value); _error = null;
            _changed();
            Raise(nameof(Checked)); Raise(nameof(Text)); Raise(nameof(Error));
        }
    }

    public string Error => _error ?? "";
    /// <summary>
    /// Only the Text column reports an error to the binding; any other name gets an empty string.
    /// </summary>
    string IDataErrorInfo.this[string columnName] => columnName == nameof(Text) ? Error : "";

    /// <summary>The numeric value, null when an optional cell is blank; a rejected text throws its error.</summary>
    public double? Number() => _error is not null ? throw new InvalidDataException(_error) : _value as double?;

    /// <summary>The date value, null when blank; a rejected text throws its error.</summary>
    public DateTime? Date() => _error is not null ? throw new InvalidDataException(_error) : _value as DateTime?;

    /// <summary>
    /// Fractions show as percentages: 0.2 becomes 20, shown as "20%". Rounding to 10 places keeps a
    /// product with noise in its last binary digits short. Numbers use the current culture; dates
    /// use the invariant yyyy-MM-dd form.
    /// </summary>
    private string Format(object? value) => value switch
    {
        null => "",
        bool b => b ? "Yes" : "No",
        DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        double f when Kind is CellKind.Fraction or CellKind.OptionalFraction => Math.Round(f * 100, 10).ToString(CultureInfo.CurrentCulture) + "%",
        double n => n.ToString(CultureInfo.CurrentCulture),
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "",
    };

    private string? Parse(string text, out object? value)
    {
        value = null;
        // Dates count as optional, so a blank date parses to null without error.
        bool optional = Kind is CellKind.OptionalNumber or CellKind.OptionalFraction or CellKind.Date;
        switch (Kind)
        {
            case CellKind.Text:
                value = text;
                // Choices match case-insensitively. The typed text, not the listed spelling,
                // becomes the value.
                return HasChoices && !Choices.Contains(text, StringComparer.OrdinalIgnoreCase) ? "Choose one of: " + string.Join(", ", Choices) + "." : null;
            case CellKind.Boolean:
                // Accepts Yes/True/1 and No/False/0 in any case; a blank is rejected.
                if (text.ToUpperInvariant() is "YES" or "TRUE" or "1") value = true;
                else if (text.ToUpperInvariant() is "NO" or "FALSE" or "0") value = false;
                else return "Enter Yes or No.";
                return null;
            default:
                if (text.Length == 0) return optional ? null : "Enter a value.";
                if (Kind == CellKind.Date)
                {
                    // Parsed in the current culture; the time of day is dropped.
                    if (!DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)) return "Enter a date such as 2026-12-31.";
                    value = date.Date;
                    return null;
                }
                // Only fraction kinds accept a trailing %. "20%" parses as 20 and is divided to
                // 0.2. "0.20" stays 0.2, but "20" stays 20. On a plain number cell, "5%" fails to
                // parse.
                bool fraction = Kind is CellKind.Fraction or CellKind.OptionalFraction, percent = fraction && text.EndsWith('%');
                // Thousands separators are allowed; NaN and infinities are rejected.
                if (!double.TryParse(percent ? text[..^1] : text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var number) || !double.IsFinite(number))
                    return fraction ? "Enter a percentage such as 20% or a fraction such as 0.20." : "Enter a number.";
                value = percent ? number / 100 : number;
                return null;
        }
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
