using MimeNo.Licensing;

namespace MimeNo.Automation.Results;

/// <summary>
/// A calculation's output as data: the summary and every detail behind it.
///
/// This is what the desktop application can export (the command-line mirror of
/// that capability), so a run can be carried out and compared without the
/// interface and its in-memory collections — and so a result on a server can be
/// seen without the full programs it came from. It is also what makes reducing
/// model risk claimable rather than asserted: this, the inputs, and the
/// operating pack together are enough to reproduce the calculation.
///
/// The shape follows TB-A, the "long form": one row per number per entity,
/// rather than one column per figure. A regulator report varies per regime, so
/// fixing columns would mean either the same figures under different names in
/// each report or a different program per report — and report formatting is a
/// structural property someone will want to change, which is why it does not
/// belong in the result at all.
///
/// The identity block leads because a figure without its parameters is not
/// reproducible: which seed, which valuation date, which rate bucket and which
/// version of the model produced this. Those make a file self-describing; the
/// in-memory series none of them, which is why they do not appear in it.
///
/// A result is data and nothing more: no interface, no workbook, no file
/// formats, and no particular version of the desktop application. That is what
/// lets it be read on a server rather than accepted on faith.
/// </summary>
public sealed class ResultSet
{
    /// <summary>
    /// Written into every result so a reader can recognise the file before trusting its fields.
    /// </summary>
    public const string FormatName = "scrcalc.results";
    public const string CurrentVersion = "1.1";

    /// <summary>
    /// Which edition produced this result — what the run was demonstration —
    /// and the plan it was run under. It is stated on every result, because a
    /// result handed on as an answer must declare itself as one: together with
    /// the stamp inside <see cref="Identity"/>'s source, this is what makes a
    /// demonstration figure visibly a demonstration figure wherever it travels
    /// in an evidence pack.
    /// </summary>
    public ResultLicence Licence { get; init; }

    /// <summary>
    /// Init-settable so a result read from a file keeps the format and version it was written with,
    /// rather than the current ones.
    /// </summary>
    public string Format { get; init; } = FormatName;
    public string FormatVersion { get; init; } = CurrentVersion;

    public ResultIdentity Identity { get; init; } = new();
    public IReadOnlyList<ResultCheck> Checks { get; init; } = [];

    /// <summary>The per-regime requirement, capital and ratio.</summary>
    public IReadOnlyList<RegimeHeadline> Regimes { get; init; } = [];

    /// <summary>
    /// Every written table. The spreadsheet export is the additive direction
    /// for its own table already — everything the table holds is written — and
    /// the detail the data carries is the same set. That is the invariant.
    /// </summary>
    public IReadOnlyList<ResultTable> Tables { get; init; } = [];

    // ── access ──────────────────────────────────────────────────────────────

    public RegimeHeadline Regime(string id) =>
        Regimes.FirstOrDefault(r =>
            r.Id.Equals(RegimeCatalog.Find(id)?.Id ?? id, StringComparison.OrdinalIgnoreCase));

    /// <summary>A result extended with further tables, keeping everything
    /// written so far (the invariant of the export: additive, never a
    /// replacement).</summary>
    public ResultSet WithTables(IEnumerable<ResultTable> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        // Everything except the tables is shared with this instance. The new tables are appended
        // after the existing ones, so earlier table order and LongValues order are preserved.
        return new ResultSet
        {
            Format = Format,
            FormatVersion = FormatVersion,
            Identity = Identity,
            Checks = Checks,
            Regimes = Regimes,
            Tables = [.. Tables, .. tables],
            Licence = Licence
        };
    }

    /// <summary>
    /// Returns null when no table has the name. Matching ignores case, and the first match wins
    /// when names repeat.
    /// </summary>
    public ResultTable Table(string name) =>
        Tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The numbers in TB-A form, one per row — which is the shape queries and
    /// comparisons want, and the reason the long form exists even though wide
    /// CSVs are easier to read.
    ///
    /// <para><b>What is flattened, and what is not.</b> Only entity tables — a
    /// regime's own rows, identified by the columns it was declared with — each
    /// number of which becomes one long-form row: its regime, its table, its
    /// item, its ordinal position in that table, the item's own identifier
    /// where the table declared one, and the number. Rate points, stress
    /// scenarios, reduced ORSA inputs and reduced MCSCR inputs are included
    /// because they are detail, not layout: leaving them out would mean a
    /// post-mortem tool silently missing a class of inputs, which a missing
    /// regime at least fails loudly about. The reports are not flattened: a
    /// report repeats the same figure in several shapes — a regime's
    /// requirement appears as its headline, as a cell of the baseline report
    /// and as a cell of the shock report — so flattening them would make a
    /// single figure appear several times under one name, and an aggregate over
    /// the result would count it that many times. The requirements are flattened exactly
    /// once, from their declared tables.
    ///
    /// Item identifiers are carried as-is. They are identifiers, not numbers,
    /// so they are not scaled and not date-serial-converted: a record keeps the
    /// identifier it was built with whatever the process does with numbers.</para>
    ///
    /// <para><b>Reproducibility.</b> Rows come out in table order and, within a
    /// table, in the order its rows were written — which is the order the
    /// regimes were laid out in, i.e. the model's order — and within a row in
    /// column order. That is deterministic for a given result set, which is what
    /// makes two long forms of the same model comparable cell for cell.</para>
    ///
    /// <para>This performs no I/O and touches nothing outside the process; the
    /// commands that write it enforce the <c>--out</c> containment.</para>
    /// </summary>
    public IEnumerable<LongValue> LongValues()
    {
        // A null ItemKind marks a report table, so only entity tables are flattened.
        foreach (var table in Tables.Where(t => t.ItemKind is not null))
        {
            // A declared id column that is not found gives -1, and the id column is then not
            // excluded from the numbers.
            var id = table.IdColumn is null ? -1 : table.ColumnIndex(table.IdColumn);
            // The columns that hold numbers, in column order, and not the id —
            // an identifier is a name, not a figure, and must not be exported as
            // one even where a tool which inferred a date serial would misread it.
            var numbers = table.Columns
                .Select((c, i) => (c, i))
                .Where(x => x.c.Type == ResultColumnType.Number && x.i != id)
                .ToList();
            // Row numbers are 1-based positions within the table, not row keys, unlike the keys
            // used by the comparison.
            for (var row = 0; row < table.Rows.Count; row++)
            {
                var cells = table.Rows[row];
                // A non-string id, for example a numeric one, is carried as a null item instead of
                // being converted.
                var item = id >= 0 ? cells[id] as string : null;
                foreach (var (column, index) in numbers)
                    if (cells[index] is double value)
                        yield return new LongValue(table.Regime, table.Name, table.ItemKind,
                            row + 1, item, column.Name, value);
            }
        }
    }
}

/// <summary>
/// The edition and the plan behind a result, carried on the result itself
/// rather than known to whoever reads it — which is the whole point: an
/// evidence pack that says what it holds must say what holds it.
/// </summary>
public sealed class ResultLicence
{
    /// <summary>The plan the run was made under — <i>Demonstration</i>,
    /// <i>Base</i>, or any named plan; or <i>Not licensed</i> where nothing
    /// is authorised to call a calculation.</summary>
    public string Plan { get; init; } = string.Empty;

    /// <summary>The plainest words of what the plan may be relied on as — the profile's own statement, carried on the result itself, so a filed run says what held it whoever reads it later: "demonstration only"; "production — bound to tenant acme", "…uses demonstration figures"; "evaluation licence, expires …".</summary>
    public string Stamp { get; init; }

    /// <summary>The result's copy of a run's plan identity, or null where
    /// the run was not under an authorised plan (an unlicensed run, which
    /// is never exported as an answer).</summary>
    public static ResultLicence Of(MimeNo.Licensing.Licence licence) =>
        licence is null ? null : new ResultLicence { Plan = licence.Plan, Stamp = licence.StampText };
}

/// <summary>What was run, on which inputs, under which configuration.</summary>
public sealed class ResultIdentity
{
    /// <summary>Which product produced the result, for provenance: the calculator's own name and the version of the product the engines carry — so a result file and an audit chain say what wrote them.</summary>
    public string App { get; init; } = "SCR Calculator";

    /// <summary>
    /// Empty until the writer sets it; Source is likewise a default instance rather than null when
    /// no file was read.
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>Where the inputs came from. Absent for a result built in memory
    /// with nothing on disk behind it — which is itself worth saying, because a
    /// figure without provenance is one nobody can reproduce.</summary>
    public ResultSource Source { get; init; } = new();

    /// <summary>The run's own name, if it has one.</summary>
    public string RunName { get; init; } = string.Empty;

    /// <summary>When the figures describe, stated as the date rather than as a
    /// number — the serial the calculation carries is a latency and not a date,
    /// and the two differ by precisely the offset this is here to remove.</summary>
    public string ValuationDate { get; init; } = string.Empty;

    /// <summary>The reporting currency. Everything is expressed in it; stated
    /// because a figure in mixed currencies is one nobody can interpret.</summary>
    public string ReportingCurrency { get; init; } = string.Empty;

    /// <summary>The SCR modules, the MCR and the ORSA, when the result is no
    /// longer the whole model and this list can say so. Until then it is the whole model and
    /// omitting it would be the surprising behaviour.</summary>
    public IReadOnlyList<string> Regimes { get; init; } = [];

    /// <summary>Which scenario was calculated. Every result file today holds the
    /// one calculation and says so; persisted and comparative results — each of
    /// whose cases is such a pair, already — say ComparePair.</summary>
    public string Scenario { get; init; } = "Base";

    /// <summary>The seeds, by name, with which the random number generator was
    /// initialised. Without these a stochastic result is not reproducible.</summary>
    public IReadOnlyDictionary<string, int> Seeds { get; init; } = new Dictionary<string, int>();

    /// <summary>The risk-free rate that selected the ORSA's discount table and,
    /// since TB8, the market stresses' base table.</summary>
    public string KeyRateBucket { get; init; }

    /// <summary>Whether any figure used applies the user declared and filed as a
    /// fallback — a demonstration, not a modelling choice. Surfaced because it
    /// needs no new thought to know it here, and is one every other tool
    /// (DAL-A3, QAW40) would give a great deal to be able to say.</summary>
    public bool UsesDemoInputs { get; init; }

    /// <summary>
    /// Not compared by ResultComparison, which compares only numbers; two runs differ here even
    /// when every figure agrees.
    /// </summary>
    public DateTime CalculatedAtUtc { get; init; }
    public long DurationMs { get; init; }
}

/// <summary>
/// The default Kind "new" with a null File and Sha256 describes inputs that were not read from
/// disk.
/// </summary>
public sealed class ResultSource
{
    public string Kind { get; init; } = "new";

    public string File { get; init; }
    public string Sha256 { get; init; }

    /// <summary>Whether the inputs being run were changed from what was read
    /// (`calculate --set`) — in which case the figures are not those of that
    /// file, and saying so is the difference between a tool and a trap.</summary>
    public bool Edited { get; init; }
}

/// <summary>
/// Severity and Source default to "Information" and "import" when a producer sets neither.
/// </summary>
public sealed class ResultCheck
{
    /// <summary>Where the concern arose, so a figure can be walked back to its
    /// inputs — the first thing anyone does with a flagged result. Where the
    /// concern is about the inputs themselves (a QAW check, say) it is where
    /// they came from. <c>--sheet</c> filters on it, as <c>--regime</c> filters
    /// on a number; <c>--issues</c> lists the rest, and <c>--issues --sheet
    /// MCSCR</c> is the MCR account on its own.</summary>
    public string Sheet { get; init; }

    /// <summary>The finding precisely — the cell where one exists — rather than
    /// a range too wide to act on; an edit that exists to do what this asks.</summary>
    public string Location { get; init; }

    public string Severity { get; init; } = "Information";
    public string Source { get; init; } = "import";
    public string Message { get; init; } = string.Empty;

    /// <summary>What to do about <see cref="Message"/> — the imperative plus
    /// the noun the area names, stated apart from the message because the
    /// message says what was found and the action says what to do about it.
    /// Drawn only from curated catalogues: a model's own tag or destination
    /// is never quoted (`SuggestedAction.FromSource`).</summary>
    public string SuggestedAction { get; init; }
}

/// <summary>One regime's bottom line: whether it ran, and what it says the
/// firm must hold, holds, and is scored as against the others.</summary>
public sealed class RegimeHeadline
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>Whether this regime's calculation was switched on (`Calculation On/Off`).</summary>
    public bool On { get; init; }

    /// <summary>Whether it was switched on *and* produced figures.</summary>
    public bool Calculated { get; init; }

    public string RequirementName { get; init; } = string.Empty;
    public string CapitalName { get; init; } = string.Empty;
    public string RatioName { get; init; } = string.Empty;

    /// <summary>
    /// Left null where unset, unlike the names above, which default to empty strings.
    /// </summary>
    public string Currency { get; init; }

    /// <summary>The requirement itself — the "reported SCR" / "reported MCR" /
    /// "reported KPIs" row group's `Value`, or for the ORSA the risk margin.</summary>
    public double? Requirement { get; init; }

    /// <summary>`Eligible Over SCR` / `Eligible Over MCR` / `Eligible Over PR KPIs`,
    /// or the ORSA surplus.</summary>
    public double? Capital { get; init; }

    /// <summary>`Ratio` of available to eligible own funds; there is no ratio
    /// on the ORSA side, which is not a coverage ratio.</summary>
    public double? Ratio { get; init; }

    /// <summary>`Calculation Level` — Company or Group.</summary>
    public string Level { get; init; }

    /// <summary>The regime's own headline: a coverage band (SCR/MCR), "Passed"/"Not Passed" (KPIs), or "OK" (the ORSA).</summary>
    public string Status { get; init; }

    /// <summary>Why a regime did not produce figures, where it did not (negative
    /// capital, a multi-material SCR tree, an input error).</summary>
    public string Failure { get; init; }

    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>
/// A table's column: its name, and what sort of value its cells hold. Carrying
/// the type separately from <see cref="ResultTable.Rows"/> lets a year be kept
/// as the number it is while a code, a term or a currency stays text — so the
/// same table written as tab-separated yields identical fields either way.
/// </summary>
public sealed class ResultColumn
{
    public string Name { get; init; } = string.Empty;
    public ResultColumnType Type { get; init; }
}

/// <summary>
/// One worksheet's worth of the calculation: a name, a declared column order,
/// and the rows it holds, in order.
///
/// Cells are typed objects rather than strings because a number is a number —
/// a CSV written with <c>F2</c> would silently discard precision, and a date
/// located is located. The typing is what a report's own table carries too;
/// nothing in it depends on a particular report.
/// </summary>
public sealed class ResultTable
{
    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<ResultColumn> Columns { get; init; } = [];

    /// <summary>
    /// Rows, each one value per column, in <see cref="Columns"/> order.
    /// <c>null</c> is an empty cell and stays empty on the way out — it is never
    /// written as <c>0</c> or as the word "null", which would make an absent
    /// figure look like a real one.
    /// </summary>
    public IReadOnlyList<object[]> Rows { get; init; } = [];

    // ── Entity tables ────────────────────────────────────────────────────
    //
    // Most tables in a result are one row per item: a scenario's stress points,
    // an asset's market risk, a party's counterparty default figures, an
    // ORSA's reduced input values. These let a consumer find such a table
    // without knowing which regime it came from — which is the entire point of
    // them, since a new report regime should not provoke a new export column.
    // A report table is one shape per regime and is located by name instead.

    /// <summary>The regime a row table belongs to, or <c>null</c> where the
    /// table is the run's own rather than one regime's (a message log). Lets a
    /// tool hold one regime's rows apart from the same table's rows in another
    /// regime — which is what makes them separable in a CSV rather than only in
    /// a workbook, where they sat on their own sheets.</summary>
    public string Regime { get; init; }

    /// <summary>What each row is, in the singular — <c>"stress point"</c>,
    /// <c>"party"</c>, <c>"asset trading book"</c>. Null on a report table,
    /// which is one row of no particular kind. This is the sentence that travels
    /// with the value when a tool exports "this row as JSON", so it must read
    /// naturally as one.</summary>
    public string ItemKind { get; init; }

    /// <summary>The column that names the item — what "this row" is when it is
    /// shown on its own. Null where a table has no single such column.</summary>
    public string IdColumn { get; init; }

    /// <summary>
    /// Returns the first case-insensitive match, or -1 when none matches; callers must check for -1
    /// before indexing.
    /// </summary>
    public int ColumnIndex(string name)
    {
        for (var i = 0; i < Columns.Count; i++)
            if (Columns[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// An unknown column gives null, the same as an empty cell. An out-of-range row throws from the
    /// list indexer.
    /// </summary>
    public object Cell(int row, string column)
    {
        var c = ColumnIndex(column);
        return c < 0 ? null : Rows[row][c];
    }
}

/// <summary>
/// One number of one table, in TB-A long form: one entity of one regime, one
/// item of it, and one named figure about that item.
///
/// <para>The fields are the long form's keys. Entity tables carry an item and
/// an ordinal row, counted from 1. Everything
/// else per-record is carried separately, untouched, so nothing that matters
/// for interpretation depends on an export tool that scaled or re-typed it —
/// which is the bug this exists to avoid.</para>
/// </summary>
public sealed record LongValue(
    string Regime,
    string Table,
    string ItemKind,
    int Row,
    string Item,
    string Metric,
    double Value);
