using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The Excel deliverable.
/// </summary>
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private sealed partial record WorkTerm(string Key, string Label, object Value, string Format);

    /// <summary>
    /// Keeps contract terms in insertion order, which is also their row order in the rendered
    /// table.
    /// </summary>
    private sealed class WorkTermList
    {
        private readonly List<WorkTerm> _terms = new();

        internal IReadOnlyList<WorkTerm> Items => _terms;

        internal WorkTermList Add(string key, string label, object value, string format)
        {
            _terms.Add(new WorkTerm(key, label, value, format));
            // Returning the list lets calls be chained in the order the rows should appear.
            return this;
        }

        internal WorkTermList Amount(string key, string label, double value) => Add(key, label, value, "#,##0.00");

        internal WorkTermList Rate(string key, string label, double value) => Add(key, label, value, "0.000%");

        internal WorkTermList Number(string key, string label, double value) => Add(key, label, value, "General");

        /// <summary>
        /// The time of day is dropped so the cell holds a whole-day serial.
        /// </summary>
        internal WorkTermList Date(string key, string label, DateTime value) => Add(key, label, value.Date, DateFormat);

        internal bool Has(string key) => _terms.Any(t => t.Key == key);

        internal double Value(string key)
        {
            // First throws when the key is absent, so call Has beforehand for optional terms; with
            // duplicate keys the earliest entry wins.
            object raw = _terms.First(t => t.Key == key).Value;
            // Dates become OLE Automation serials so they can be compared or combined with
            // amounts; any other value type yields NaN rather than failing.
            return raw switch
            {
                DateTime date => date.ToOADate(),
                double value => value,
                int value => value,
                _ => double.NaN
            };
        }

        internal string Cell(LiveCells x, string key)
        {
            // Duplicate keys resolve to the first match, the same entry Value reads.
            int index = _terms.FindIndex(t => t.Key == key);
            // The index doubles as the table row, so terms must not be reordered or removed after
            // a cell reference is handed out; a missing key gives null.
            return index < 0 ? null : x.Cell(WorkTerms, index, 1);
        }

        internal LiveTable Table(string anchor, string title, string note) => new(
            WorkTerms,
            anchor,
            title,
            new[]
            {
                new LiveColumn("Contract term", ExplanationFormat.Text),
                new LiveColumn("Value", ExplanationFormat.Text)
            },
            _terms.Count,
            (i, c) => c == 0 ? LiveCell.Of(_terms[i].Label) : new LiveCell(_terms[i].Value, NumberFormat: _terms[i].Format))
        {
            Note = note
        };
    }

    /// <summary>
    /// The Excel column contract: the fixed header, how the value is
    /// presented, its formula and its number, as one unit.
    /// </summary>
    private sealed class WorkColumn
    {
        internal required string Header { get; init; }

        /// <summary>
        /// How the column's value is presented.
        /// </summary>
        internal ExplanationFormat Format { get; init; }

        /// <summary>
        /// The display unit. Empty where the column has no unit to show.
        /// </summary>
        internal string Unit { get; init; } = string.Empty;

        internal bool Date { get; init; }

        /// <summary>
        /// The Excel expression for one column's worth of values.
        /// </summary>
        internal Func<LiveCells, int, string> Formula { get; init; }

        /// <summary>
        /// The value computed for a row.
        /// </summary>
        internal Func<int, Func<int, int, double>, double> Value { get; init; }

        /// <summary>The value shown for one cash application, when it helps.</summary>
        internal Func<int, double?> Application { get; init; }

        /// <summary>
        /// True where the amount is taken as it stands for the given row.
        /// </summary>
        internal Func<int, bool> Plain { get; init; }

        /// <summary>
        /// True where the movement is measured backward.
        /// </summary>
        internal bool Backward { get; init; }
    }
}
