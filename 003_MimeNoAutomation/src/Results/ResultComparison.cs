using System.Globalization;

namespace MimeNo.Automation.Results;

/// <summary>
/// Differences between two result sets, by number.
///
/// This compares what a calculation <i>produced</i> — a version of the model
/// against another, or against a baseline — and shows no version of its own.
/// It does not compare models: mapping one input against another is the job of
/// the model comparison, and this is the check that should run after it. The
/// two are complementary. If they disagree — an input is named different but
/// the results are identical — that is an argument over description, not over
/// the model, and it is worth stopping to ask which it was.
/// </summary>
/// <remarks>
/// <para>
/// Two result sets are compared number by number. Each long-form row contains
/// one number of one table for one entity of one regime, so the two sides are
/// matched on that ordered key plus the table and metric names. Text and dates
/// are never compared: a result carries its own identity on every side, and
/// two runs of the same model never share a run name or a time of day.
/// </para>
/// <para>
/// Entity order is an input order, so reordering the input must not read as
/// every figure having moved. The record is located by the identifier the
/// table was declared with when it carries one, and by position otherwise.
/// </para>
/// <para>
/// Tables existing on only one side still appear: a figure on one side and
/// absent on the other is worth hearing about.
/// </para>
/// </remarks>
public sealed class ResultComparison
{
    /// <summary>Columns of the two per-regime summaries, in order.</summary>
    public static readonly string[] RegimeColumns = [
        "regime", "name", "onA", "onB",
        "requirementA", "requirementB", "requirementChange",
        "capitalA",     "capitalB",     "capitalChange",
        "ratioA",       "ratioB",       "ratioChange",
        "statusA",      "statusB"];

    /// <summary>Columns of the figure-level differences, in order.</summary>
    public static readonly string[] FigureColumns = [
        "table", "regime", "itemKind", "row", "item", "metric",
        "a", "b", "change", "relativeChange"];

    /// <summary>
    /// The reference side's identity, copied from the first result set passed to Compare.
    /// </summary>
    public required ResultIdentity A { get; init; }
    public required ResultIdentity B { get; init; }

    /// <summary>The largest difference that is not reported.</summary>
    public double Tolerance { get; init; }

    /// <summary>How many figures were compared, including those unchanged.</summary>
    public int FiguresCompared { get; init; }

    /// <summary>
    /// One entry per regime id found on either side, in the order the ids first appear: A's
    /// regimes, then any only B has.
    /// </summary>
    public IReadOnlyList<RegimeMovement> Regimes { get; init; } = [];
    /// <summary>
    /// Sorted by absolute change, largest first; a figure present on one side only has no change
    /// and sorts ahead of every numeric movement.
    /// </summary>
    public IReadOnlyList<FigureMovement> Figures { get; init; } = [];

    /// <summary>True when nothing differs beyond tolerance.</summary>
    public bool Same => Regimes.All(r =>
        !Moved(r.RequirementA, r.RequirementB, Tolerance) &&
        !Moved(r.CapitalA, r.CapitalB, Tolerance) &&
        !Moved(r.RatioA, r.RatioB, Tolerance) &&
        r.OnA == r.OnB) &&
        Figures.All(f => !Moved(f.A, f.B, Tolerance));

    /// <summary>
    /// Compares two result sets figure by figure.
    /// </summary>
    /// <param name="a">The reference — the earlier model, or the baseline.</param>
    /// <param name="b">The candidate — the later model.</param>
    /// <param name="tolerance">Differences at or below this are not reported.</param>
    /// <param name="all">
    /// Whether to report every compared figure, including those that have not
    /// moved. Off by default, because the answer to "what changed" is the
    /// movements and not the model's thousands of untouched cells.
    /// </param>
    public static ResultComparison Compare(ResultSet a, ResultSet b,
        double tolerance = 1e-9, bool all = false)
    {
        // Both sides are required; an empty result set is allowed and simply contributes no
        // regimes and no figures.
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Negative, NaN and infinite tolerances are rejected, because Moved multiplies by the
        // tolerance and NaN or infinity would make every comparison false.
        if (tolerance < 0 || !double.IsFinite(tolerance))
            throw new ArgumentOutOfRangeException(nameof(tolerance),
                "The tolerance is a number of 0 or more.");

        // ── Per-regime headlines, in catalogue order ─────────────────────
        // Read from the summaries rather than the long form, because "on" is
        // not a number in it and an input's name may still be what changed.
        var regimes = RegimeCatalogIds(a, b)
            .Select(id =>
            {
                // Either lookup may return null when a regime exists on one side only; the
                // headline then reads as off, with null figures, on that side.
                var x = a.Regime(id);
                var y = b.Regime(id);
                // The name prefers A's, then B's, then the bare id. The status falls back to the
                // failure text, so a regime that failed still shows why.
                return new RegimeMovement(
                    id, x?.Name ?? y?.Name ?? id,
                    x?.On ?? false, y?.On ?? false,
                    x?.Requirement, y?.Requirement,
                    x?.Capital, y?.Capital,
                    x?.Ratio, y?.Ratio,
                    x?.Status ?? x?.Failure, y?.Status ?? y?.Failure);
            })
            .ToList();

        // ── Every entity number, by key ──────────────────────────────────
        var left = Numbers(a);
        // Each side is keyed independently, so the keys match across sides only where table name,
        // regime, row key and column name agree exactly (ordinal comparison).
        var right = Numbers(b);

        // Figures only; the regime headlines above are compared separately through Same.
        var figures = new List<FigureMovement>();
        // The union keeps figures present on one side only. The count of this list is
        // FiguresCompared, so unchanged figures are counted even when they are not reported.
        var keys = left.Keys.Union(right.Keys, StringComparer.Ordinal).ToList();
        foreach (var key in keys)
        {
            // A missing key leaves a default tuple whose Key is null; that null, not the value,
            // marks the side as absent, since the default value is 0.
            left.TryGetValue(key, out var from);
            right.TryGetValue(key, out var to);
            // At least one side always has the key, because the key came from one of the two maps.
            var identity = from.Key ?? to.Key;
            var movement = new FigureMovement(
                identity.Table, identity.Regime, identity.ItemKind,
                identity.Row, identity.Item, identity.Metric,
                from.Key is null ? null : from.Value,
                to.Key is null ? null : to.Value);
            // A figure missing on either side always counts as moved, so one-sided figures are
            // reported whatever the tolerance.
            if (all || Moved(movement.A, movement.B, tolerance))
                figures.Add(movement);
        }

        // Figures is sorted before it is stored. With equal magnitude the table name breaks the
        // tie; the order within a table keeps enumeration order.
        return new ResultComparison
        {
            A = a.Identity,
            B = b.Identity,
            Tolerance = tolerance,
            Regimes = regimes,
            Figures = figures
                .OrderByDescending(f => f.Change is double c ? Math.Abs(c) : double.MaxValue)
                .ThenBy(f => f.Table, StringComparer.Ordinal)
                .ToList(),
            FiguresCompared = keys.Count
        };
    }

    /// <summary>
    /// Whether two values differ by more than the tolerance, measured both in
    /// absolute terms and relative to their size. Either is enough: a small
    /// figure moving a lot matters, and so does a large figure moving a little.
    /// </summary>
    public static bool Moved(double? a, double? b, double tolerance)
    {
        // Both absent counts as unchanged, so a regime without a ratio on either side does not
        // register as a movement.
        if (a is null && b is null) return false;
        if (a is not { } x || b is not { } y) return true;
        // The threshold scales with the larger magnitude but never falls below the absolute
        // tolerance. With tolerance 1e-9: 0.5 against 0.5000000005 uses a scale of 1, so the gap
        // 5e-10 has not moved; 1e9 against 1e9 + 0.5 allows 1.0, so it has not moved either.
        return Math.Abs(y - x) > tolerance * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
    }

    /// <summary>
    /// Values come out in the same order as RegimeColumns; the two lists must be changed together.
    /// </summary>
    public IEnumerable<object?[]> RegimeRows() => Regimes.Select(r => new object?[] {
        r.Regime, r.Name, r.OnA, r.OnB,
        r.RequirementA, r.RequirementB, r.RequirementChange,
        r.CapitalA, r.CapitalB, r.CapitalChange,
        r.RatioA, r.RatioB, r.RatioChange,
        r.StatusA, r.StatusB });

    /// <summary>
    /// Values come out in the same order as FigureColumns; the two lists must be changed together.
    /// </summary>
    public IEnumerable<object?[]> FigureRows() => Figures.Select(f => new object?[] {
        f.Table, f.Regime, f.ItemKind, f.Row, f.Item, f.Metric,
        f.A, f.B, f.Change, f.RelativeChange });

    // ── internals ──────────────────────────────────────────────────────────

    private static IEnumerable<string> RegimeCatalogIds(ResultSet a, ResultSet b) =>
        a.Regimes.Select(r => r.Id).Concat(b.Regimes.Select(r => r.Id)).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// The key's parts are carried so the output can name the figure. Matching uses the flattened
    /// string key, which leaves out ItemKind.
    /// </summary>
    private sealed record CellKey(string Table, string? Regime, string? ItemKind,
                                  string Row, string? Item, string Metric);

    /// <summary>
    /// This scans every table, including report tables without an item kind, unlike LongValues.
    /// </summary>
    private static Dictionary<string, (CellKey Key, double Value)> Numbers(ResultSet results)
    {
        // A later cell with the same flattened key overwrites an earlier one. This can happen when
        // two tables share both a name and a regime.
        var map = new Dictionary<string, (CellKey, double)>(StringComparer.Ordinal);
        foreach (var table in results.Tables)
        {
            // The index is -1 when no id column is declared or when the declared name matches no
            // column; rows are then keyed by position.
            var idIndex = table.IdColumn is null ? -1 : table.ColumnIndex(table.IdColumn);
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var r = 0; r < table.Rows.Count; r++)
            {
                var cells = table.Rows[r];
                string? item = null;
                string key;
                // An empty or null id falls back to the 1-based row position, so such rows are
                // matched by order rather than by identity.
                if (idIndex >= 0 && idIndex < cells.Length && cells[idIndex] is { } raw &&
                    Convert.ToString(raw, CultureInfo.InvariantCulture) is { Length: > 0 } id)
                {
                    item = id;
                    // Repeated ids are numbered in order of appearance: the first "X" keys as "X",
                    // the second as "X#2", the third as "X#3". Duplicates therefore still match by
                    // order among themselves.
                    var seen = occurrences.GetValueOrDefault(id) + 1;
                    occurrences[id] = seen;
                    key = seen == 1 ? id : id + "#" + seen.ToString(CultureInfo.InvariantCulture);
                }
                else key = (r + 1).ToString(CultureInfo.InvariantCulture);

                // A row shorter than its columns is read only as far as it goes; a longer row's
                // extra cells are ignored.
                for (var c = 0; c < table.Columns.Count && c < cells.Length; c++)
                {
                    // Only finite doubles are compared. Text, dates, integers boxed as other
                    // types, NaN and infinities are skipped, so they never count as a figure.
                    if (cells[c] is not double value || !double.IsFinite(value)) continue;
                    var ck = new CellKey(table.Name, table.Regime, table.ItemKind,
                                         key, item, table.Columns[c].Name);
                    // The unit-separator character joins the parts so that a name containing an
                    // ordinary separator cannot run into the next part.
                    map[$"{table.Name}\u001F{table.Regime}\u001F{key}\u001F{table.Columns[c].Name}"] = (ck, value);
                }
            }
        }
        return map;
    }
}
