using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using MimeNo.Infrastructure;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

/// <summary>One table tab of the long-form output: a selectable set of named tables, a filter, and a running summary.</summary>
/// <remarks>
/// The drop-down is built from the tables the latest run wrote, in the order of the tab's catalogue, so a table a run
/// leaves empty -- or does not write -- never shows. The description beside each entry comes from
/// <see cref="MimeNo.Bratedor.BratedorExplanations"/>, keyed by the table's name.
/// </remarks>
public sealed class BratedorTablePage : INotifyPropertyChanged
{
    /// <summary>The tables this tab can show, in the order they should be offered, as (name, label).</summary>
    private readonly (string Name, string Label)[] _catalogue;

    private BratedorTableChoice? _selected;
    private Dictionary<string, BratedorTable> _tables = new(StringComparer.Ordinal);
    private IReadOnlyList<BratedorTableChoice> _choices = Array.Empty<BratedorTableChoice>();

    /// <summary>A tab named <paramref name="name"/> that can show the listed tables, in order.</summary>
    public BratedorTablePage(string name, params (string Name, string Label)[] catalogue)
    {
        Name = name;
        _catalogue = catalogue;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The tab's heading.</summary>
    public string Name { get; }

    /// <summary>Every table this tab knows, whether or not the latest run wrote it.</summary>
    public IReadOnlyList<(string Name, string Label)> Catalogue => _catalogue;

    /// <summary>The drop-down's entries, one per table the latest run wrote rows to.</summary>
    public IReadOnlyList<BratedorTableChoice> Choices
    {
        get => _choices;
        private set { _choices = value; Raise(); }
    }

    /// <summary>The table the tab is showing, or null when the run produced none of them.</summary>
    public BratedorTableChoice? Selected
    {
        get => _selected;
        set
        {
            // The check is on reference equality, so a new choice with the same key still counts
            // as a change and refreshes the view.
            if (_selected == value) return;
            _selected = value;
            Raise(); Raise(nameof(Current)); Raise(nameof(Summary));
        }
    }

    /// <summary>The table the selection names.</summary>
    public BratedorTable? Current => _selected is not null && _tables.TryGetValue(_selected.Key, out BratedorTable? table) ? table : null;

    /// <summary>Every loaded table, for the tab's one shared filter to cover.</summary>
    public IReadOnlyCollection<BratedorTable> Tables => _tables.Values;

    /// <summary>A one-line account of what is showing, for the tab's foot.</summary>
    public string Summary
    {
        get
        {
            BratedorTable? t = Current;
            // An empty text with choices present means something is loaded but nothing is
            // selected; the prompt shows only when nothing is loaded.
            if (t == null) return _choices.Count == 0 ? "Run a study to see these tables." : "";
            // The "x of y" form appears only when a filter actually hides rows; a filter that
            // keeps every row reads as a plain count.
            string scope = t.IsFiltered && t.VisibleRows != t.TotalRows
                ? $"{t.VisibleRows.ToString("N0", CultureInfo.CurrentCulture)} of {t.TotalRows.ToString("N0", CultureInfo.CurrentCulture)} rows (the selected policy and model)"
                : $"{t.TotalRows.ToString("N0", CultureInfo.CurrentCulture)} rows";
            return $"{(t.Description.Length > 0 ? t.Description + " " : "")}{scope}.";
        }
    }

    /// <summary>Show the tables the latest run wrote, dropping any earlier run's.</summary>
    /// <param name="sheets">Every sheet the run wrote; sheets this tab does not own -- or that hold no rows -- are skipped.</param>
    internal void Load(IEnumerable<SheetData> sheets)
    {
        // Two sheets with the same name make ToDictionary throw, so a run must write each sheet
        // name at most once.
        Dictionary<string, SheetData> written = sheets.ToDictionary(s => s.Name, StringComparer.Ordinal);
        // Captured before the reset so the same table stays selected across runs when the new run
        // still writes it.
        string? previous = _selected?.Key;
        // A fresh dictionary, not a cleared one, so nothing of the earlier run's tables survives
        // into Current or Tables.
        _tables = new Dictionary<string, BratedorTable>(StringComparer.Ordinal);
        var choices = new List<BratedorTableChoice>();
        foreach ((string name, string label) in _catalogue)
        {
            // A sheet with no rows is skipped, so it gets neither a table nor a drop-down entry.
            if (!written.TryGetValue(name, out SheetData? sheet) || sheet.Rows.Count == 0) continue;
            _tables[name] = new BratedorTable(sheet, label);
            choices.Add(new BratedorTableChoice(name, label, BratedorExplanations.Table(name)));
        }
        // Cleared first so the Selected setter below always sees a change and raises Current and
        // Summary, even when the same key comes back with a new table.
        _selected = null;
        Choices = choices;
        // Falls back to the first entry when the previous table is gone, and to null when the run
        // wrote none of this tab's tables.
        Selected = choices.FirstOrDefault(c => c.Key == previous) ?? choices.FirstOrDefault();
    }

    /// <summary>Drop every table, leaving the tab as it stands before any run.</summary>
    internal void Clear()
    {
        _tables = new Dictionary<string, BratedorTable>(StringComparer.Ordinal);
        // The field is set directly, so the Raise calls below are needed to tell bindings that the
        // selection has gone.
        _selected = null;
        Choices = Array.Empty<BratedorTableChoice>();
        Raise(nameof(Selected)); Raise(nameof(Current)); Raise(nameof(Summary));
    }

    /// <summary>Apply one policy and model filter to every loaded table, as they share one drop-down.</summary>
    internal void Filter(string? policy, string? model)
    {
        // Every table gets filtered, not just the one showing, so switching tables keeps the same
        // policy and model filter.
        foreach (BratedorTable table in _tables.Values) table.Filter(policy, model);
        Raise(nameof(Summary));
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
