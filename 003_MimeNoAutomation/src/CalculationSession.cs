using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeNo.Automation.Results;
using MimeNo.Engine;
using MimeNo.Engine.Bermuda;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.Explanations;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.Services.BermudaSba;

namespace MimeNo.Automation;

/// <summary>
/// One calculation session: a run, its results, and what can be said about them.
///
/// The session opens a workbook, a saved run, or a run in memory; calculates; edits
/// positions, regimes, scenarios and curves; and writes the results.
///
/// A session is single-user: one program driving it, one question at a time.
/// </summary>
public sealed class CalculationSession
{
    private readonly SolvencyCalculationEngine _engine = new();
    private readonly List<ResultCheck> _importChecks;
    private readonly List<string> _notes = new();
    private readonly Dictionary<string, (ProjectionScenarioPackage Package, string InputsJson)> _projections =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<object> _placed = new(ReferenceEqualityComparer.Instance);

    private ResultSource _source;
    private CalculationPackage? _results;
    private DateTime _calculatedAtUtc;
    private long _durationMs;

    private SensitivityPackage? _sensitivity;
    private string? _sensitivityInputsJson;
    private BermudaSbaResultPackage? _sba;
    private SbaWorkbookSnapshot? _sbaSnapshot;

    private CalculationSession(
        RunModel run,
        ResultSource source,
        IEnumerable<ResultCheck> checks,
        RegimeDefaultOutcome? defaults,
        WorkbookImportDiagnostics? diagnostics)
    {
        Run = run;
        run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
        run.CurveBuild ??= new CurveBuildInputs();
        _source = source;
        _importChecks = checks.ToList();
        RegimeDefaults = defaults;
        Diagnostics = diagnostics;
    }

    // --- Opening ---------------------------------------------------------------

    /// <summary>Open a workbook, check it, apply its default regimes and calculate.</summary>
    public static CalculationSession OpenWorkbook(string path, SessionOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Surrounding quotes are stripped, so a path pasted with quotes still opens.
        string full = Path.GetFullPath(path.Trim().Trim('"'));
        if (!File.Exists(full))
        {
            throw new FileNotFoundException($"There is no workbook {full}.", full);
        }

        // The digest is taken before reading, so the result source names the exact bytes opened.
        string digest = Sha256(full);
        WorkbookImportResult imported = WorkbookOpener.Read(full);

        var checks = imported.Diagnostics.Issues.Select(Check).ToList();
        if (!imported.CanContinue || imported.Run is null)
        {
            throw new WorkbookCheckException(imported.Diagnostics.BuildFailureMessage(), checks);
        }

        RunModel run = imported.Run;

        // The regimes the workbook states are overridden by anything the caller chose.
        RegimeDefaultOutcome switched = WorkbookOpener.ApplyRegimeDefaults(run, imported.StatedRegimes, options?.RegimeDefaults);

        var session = new CalculationSession(
            run,
            new ResultSource { Kind = "workbook", File = Path.GetFileName(full), Sha256 = digest },
            checks,
            switched,
            imported.Diagnostics)
        {
            SourcePath = full,
        };

        // Choose the scenario and bucket before calculating, so the base and the chosen
        // scenario are calculated once, deliberately, rather than twice.
        bool scenarioTouched = session.ApplyChoices(options);

        // The watch starts after import and regime switching, so the duration recorded is the
        // calculation alone.
        var watch = Stopwatch.StartNew();
        // When the caller's choices touched the regimes, null is passed instead of the switched
        // outcome. The switches already set on the run then stand as they are and are not
        // re-applied over the caller's set.
        OpenedCalculation opened = WorkbookOpener.Calculate(run, scenarioTouched ? null : switched, session._engine);
        session.SetResults(opened.Package, watch);

        if (opened.NotCalculated.Count > 0)
        {
            // The outcome records which defaulted regimes the workbook could not calculate, and
            // why.
            session.RegimeDefaults = switched with
            {
                NotCalculated = opened.NotCalculated,
                NotCalculatedReason = opened.Reason,
            };
            session.Note($"Switched off again because this workbook could not calculate them: {string.Join(", ", opened.NotCalculated.Select(r => RegimeCatalog.Get(r).Name))} ({opened.Reason.Trim()}).");
        }
        // Regimes left waiting are reported but not calculated until switched on.
        if (switched.Waiting.Count > 0)
        {
            session.Note($"Large workbook: {string.Join(", ", switched.Waiting.Select(r => RegimeCatalog.Get(r).Name))} wait (the default regimes add them); switch them on to calculate them.");
        }

        return session;
    }

    /// <summary>Open a saved run (the JSON a RunRepository loads). The regimes it holds are the ones it was saved with.</summary>
    public static CalculationSession OpenSavedRun(string path, SessionOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path.Trim().Trim('"'));
        if (!File.Exists(full))
        {
            throw new FileNotFoundException($"There is no saved run {full}.", full);
        }

        string digest = Sha256(full);
        // The repository is rooted at the file's own folder, which is not null for a full path to
        // an existing file.
        var session = new CalculationSession(
            new RunRepository(Path.GetDirectoryName(full)!).Load(full),
            new ResultSource { Kind = "saved-run", File = Path.GetFileName(full), Sha256 = digest },
            [],
            null,
            null)
        {
            SourcePath = full,
        };

        session.ApplyChoices(options);
        session.Calculate();
        return session;
    }

    /// <summary>Open a workbook or a saved run, whichever the file is. The extension is the whole test.</summary>
    public static CalculationSession Open(string path, SessionOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Anything not ending in .json, in any case, is read as a workbook.
        return Path.GetExtension(path.Trim().Trim('"')).Equals(".json", StringComparison.OrdinalIgnoreCase)
            ? OpenSavedRun(path, options)
            : OpenWorkbook(path, options);
    }

    /// <summary>Apply the caller's choices; true when a choice changed something the calculation uses.</summary>
    private bool ApplyChoices(SessionOptions? options)
    {
        if (options is null)
        {
            return false;
        }

        bool changed = false;

        if (options.Regimes is { } regimes)
        {
            // Regimes the caller names are switched on, and everything else off: the caller
            // chose the whole set, not an addition to the workbook's. The SBA is not one of
            // them: it is run on its own.
            HashSet<RegimeOverlay> chosen = regimes
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Where(r => !r.Equals("sba", StringComparison.OrdinalIgnoreCase))
                .Select(RegimeCatalog.Get)
                .Select(r => r.Overlay)
                .ToHashSet();

            foreach (RegimeInfo regime in RegimeCatalog.All)
            {
                // Every catalog regime is set, so those the caller left out are switched off.
                RegimeDefaultPolicy.Set(Run.RegulatoryCalculations!, regime.Overlay, chosen.Contains(regime.Overlay));
            }
            if (RegimeDefaults is { } outcome)
            {
                // The caller chose the whole set, so no regime is left waiting for the defaults.
                RegimeDefaults = outcome with { Waiting = [] };
            }
            // Only a regime choice returns true. A scenario or bucket choice alone leaves the
            // default regime outcome to be applied.
            changed = true;
        }

        if (options.Scenario is not null || options.KeyRateBucket is not null)
        {
            // A bucket given without a scenario keeps the current scenario, which is Base when
            // none is set.
            string scenario = string.IsNullOrWhiteSpace(options.Scenario) ? Scenario : FindScenario(options.Scenario!);
            Run.ActiveScenario = scenario;
            if (options.KeyRateBucket is { } bucket)
            {
                // A blank bucket clears the choice instead of failing to resolve.
                Run.ActiveKeyRateBucket = bucket.Trim().Length == 0 ? string.Empty : FindKeyRateBucket(bucket);
            }
        }

        return changed;
    }

    /// <summary>
    /// Wrap a run that was built in memory (a test constructs one rather than reading a
    /// workbook). Nothing is calculated; call Calculate.
    /// </summary>
    public static CalculationSession FromRun(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return new CalculationSession(run, new ResultSource { Kind = "new" }, [], null, null);
    }

    private static ResultCheck Check(WorkbookImportIssue issue) => new()
    {
        Severity = issue.Severity.ToString(),
        Source = "import",
        Sheet = string.IsNullOrWhiteSpace(issue.Tab) ? issue.Sheet : issue.Tab,
        Location = string.IsNullOrWhiteSpace(issue.TabLocation) ? issue.Location : issue.TabLocation,
        Message = issue.DisplayMessage,
        SuggestedAction = string.IsNullOrWhiteSpace(issue.SuggestedAction) ? null : issue.SuggestedAction,
    };

    private static string Sha256(string path)
    {
        // Shared read, write and delete let the hash be taken while the workbook is open
        // elsewhere.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    // --- The calculation -------------------------------------------------------

    /// <summary>The current inputs.</summary>
    public RunModel Run { get; }

    /// <summary>Where the session was opened from.</summary>
    public string? SourcePath { get; private init; }

    /// <summary>What the workbook held, where it was read. Null for a run made in code.</summary>
    public WorkbookImportDiagnostics? Diagnostics { get; }

    /// <summary>The switches for the regimes, and which of them the workbook could not calculate. Null for a run made in code.</summary>
    public RegimeDefaultOutcome? RegimeDefaults { get; private set; }

    /// <summary>The current calculation.</summary>
    public CalculationPackage? Results => _results;

    /// <summary>False after the inputs change: the outputs no longer describe the inputs.</summary>
    public bool ResultsAreCurrent { get; private set; }

    /// <summary>True when the inputs have changed since the session was opened.</summary>
    public bool IsEdited { get; private set; }

    /// <summary>Notes accumulated over the session.</summary>
    public IReadOnlyList<string> Notes => _notes;

    /// <summary>What the workbook said when it was opened.</summary>
    public IReadOnlyList<ResultCheck> ImportChecks => _importChecks;

    private void Note(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            _notes.Add(text.Trim());
        }
    }

    /// <summary>The inputs changed: the results no longer describe them.</summary>
    private void Changed()
    {
        IsEdited = true;
        ResultsAreCurrent = false;
        // The source keeps its kind, file and digest, and gains the edited flag. The results
        // source then still names its origin but says it was changed.
        _source = new ResultSource { Kind = _source.Kind, File = _source.File, Sha256 = _source.Sha256, Edited = true };
    }

    private void SetResults(CalculationPackage package, Stopwatch watch)
    {
        _results = package;
        _durationMs = watch.ElapsedMilliseconds;
        _calculatedAtUtc = DateTime.UtcNow;
        ResultsAreCurrent = true;
        // Every new result is relinked, because the SBA link is held on the run that was
        // calculated.
        LinkSba();
    }

    private CalculationPackage RequireResults() =>
        _results ?? throw new InvalidOperationException("Nothing has been calculated yet: call Calculate first.");

    /// <summary>Calculate the inputs as they stand, and make the results part of the session.</summary>
    public CalculationPackage Calculate()
    {
        var watch = Stopwatch.StartNew();
        CalculationPackage package = RunCalculator.CalculateLive(Run, _engine);
        SetResults(package, watch);
        return package;
    }

    // --- Regimes ---------------------------------------------------------------

    /// <summary>Which regimes are on, using the names RegimeCatalog gives them.</summary>
    public bool IsOn(string regime) => RegimeCatalog.IsOn(Run, RegimeCatalog.Get(regime));

    /// <summary>The regimes that are on.</summary>
    public IReadOnlyList<string> RegimesOn => RegimeCatalog.OnIds(Run);

    /// <summary>
    /// Switch a regime on or off. When the shown results are current, the change is
    /// recalculated so the results go on answering the session's questions.
    /// </summary>
    public RegimeSwitchPath SetRegime(string regime, bool on)
    {
        RegimeInfo info = RegimeCatalog.Get(regime);
        (RegimeSwitchPath path, CalculationPackage? reopened) = RegimeSwitch.Apply(
            Run, ResultsAreCurrent ? _results : null, info.Overlay, on,
            run =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                CalculationPackage fresh = RunCalculator.CalculateLive(run, _engine);
                // The duration is taken from the recalculation only; the time stamp is set below
                // when a package comes back.
                _durationMs = watch.ElapsedMilliseconds;
                return fresh;
            });

        if (path == RegimeSwitchPath.Unchanged)
        {
            return path;
        }

        // ResultsAreCurrent is left alone here. When RegimeSwitch gives no package, the flags
        // follow from what it did to the results.
        IsEdited = true;
        _source = new ResultSource { Kind = _source.Kind, File = _source.File, Sha256 = _source.Sha256, Edited = true };

        if (reopened is not null)
        {
            _results = reopened;
            _calculatedAtUtc = DateTime.UtcNow;
            ResultsAreCurrent = true;
            LinkSba();
        }

        // Switching a regime on takes it off the list of regimes waiting to be calculated.
        if (on && RegimeDefaults is { } outcome && outcome.Waiting.Contains(info.Overlay))
        {
            RegimeDefaults = outcome with { Waiting = outcome.Waiting.Where(w => w != info.Overlay).ToList() };
        }

        return path;
    }

    // --- Scenario and bucket ---------------------------------------------------

    /// <summary>The scenario the next calculation takes.</summary>
    public string Scenario => string.IsNullOrWhiteSpace(Run.ActiveScenario) ? "Base" : Run.ActiveScenario!;

    /// <summary>The bucket a key-rate calculation takes; empty taken together.</summary>
    public string KeyRateBucket => Run.ActiveKeyRateBucket ?? string.Empty;

    /// <summary>Every scenario a run can be calculated for, base first.</summary>
    public IReadOnlyList<string> Scenarios
    {
        get
        {
            // The standard scenarios come first, then one tailored scenario per tailored market
            // stress id, in stress order.
            return [.. CashflowScenarios.Standard, .. (Run.TailoredMarketStresses ?? []).Select(s => s.Id).Select(CashflowScenarios.Tailored)];
        }
    }

    /// <summary>The buckets a key-rate calculation can take, in bucket order.</summary>
    public IReadOnlyList<string> KeyRateBuckets =>
        (Run.KeyRateBuckets ?? []).OrderBy(b => b.FromYears).Select(b => b.Name).ToList();

    /// <summary>Resolve a scenario the caller named to its exact name; throws when there is no such scenario.</summary>
    public string FindScenario(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string name = text.Trim();
        // The exact, case-insensitive match is tried first. Two scenarios that collapse to the
        // same loose name would otherwise make the loose match depend on list order.
        return Scenarios.FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? Scenarios.FirstOrDefault(s => LooseName(s) == LooseName(name))
               ?? throw new ArgumentException($"Unknown scenario '{text}'. Use one of: {string.Join(", ", Scenarios)}.", nameof(text));
    }

    /// <summary>Resolve a bucket the caller named to its exact name; throws when there is no such bucket.</summary>
    public string FindKeyRateBucket(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The same two-step match as FindScenario: exact first, then loose.
        return KeyRateBuckets.FirstOrDefault(b => b.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? KeyRateBuckets.FirstOrDefault(b => LooseName(b) == LooseName(text))
               ?? throw new ArgumentException($"Unknown key-rate bucket '{text}'. Use one of: {string.Join(", ", KeyRateBuckets)}.", nameof(text));
    }

    /// <summary>
    /// The lower-cased letters and digits of a name, with a sign before a digit and any
    /// colon, so a name matches however its spaces and punctuation were typed.
    /// </summary>
    internal static string LooseName(string text)
    {
        // Example: "Rates +50 bp" and "rates+50bp" both become "rates+50bp", and "0 : 1" becomes
        // "0:1". A sign is kept only before a digit, so "Up-Down" becomes "updown".
        StringBuilder letters = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsLetterOrDigit(c))
            {
                letters.Append(char.ToLowerInvariant(c));
            }
            else if ((c is '+' or '-') && i + 1 < text.Length && char.IsDigit(text[i + 1]))
            {
                letters.Append(c);
            }
            else if (c == ':')
            {
                // Bucket labels such as “0:1”.
                letters.Append(c);
            }
        }
        return letters.ToString();
    }

    /// <summary>Calculate with a given scenario (and bucket) and leave it active.</summary>
    public CalculationPackage SetScenario(string scenario, string? keyRateBucket = null)
    {
        string name = string.IsNullOrWhiteSpace(scenario) ? "Base" : FindScenario(scenario);
        string bucket = keyRateBucket?.Trim() ?? string.Empty;
        // Only a key-rate scenario resolves the bucket, so an unknown bucket name under another
        // scenario does not throw.
        if (CashflowScenarios.IsKeyRate(name) && bucket.Length > 0)
        {
            bucket = FindKeyRateBucket(bucket);
        }

        // The previous values are kept so that a failed calculation leaves the scenario and bucket
        // as they were, and the next calculation does not take a half-set choice.
        string previousScenario = Run.ActiveScenario!;
        string previousBucket = Run.ActiveKeyRateBucket!;

        Run.ActiveScenario = name;
        // The bucket changes only when the scenario is a key-rate one and the caller passed a
        // bucket. An empty string clears it; a null, or a non-key-rate scenario, keeps the
        // previous bucket. For example, SetScenario("Base", "0:1") keeps whatever bucket was
        // active.
        Run.ActiveKeyRateBucket = CashflowScenarios.IsKeyRate(name) && keyRateBucket is not null
            ? bucket
            : previousBucket;

        try
        {
            return Calculate();
        }
        catch
        {
            Run.ActiveScenario = previousScenario;
            Run.ActiveKeyRateBucket = previousBucket;
            throw;
        }
    }

    // --- Positions -------------------------------------------------------------

    /// <summary>The ids of one kind of position in the run.</summary>
    public IReadOnlyList<string> ItemIds(LineItemKind kind) => kind switch
    {
        LineItemKind.Asset => Run.Assets.Select(x => x.Id).ToList(),
        LineItemKind.Liability => Run.Liabilities.Select(x => x.Id).ToList(),
        LineItemKind.Derivative => Run.Derivatives.Select(x => x.Id).ToList(),
        LineItemKind.Sft => Run.SecuritiesFinancingTransactions.Select(x => x.Id).ToList(),
        LineItemKind.OtherLiability => Run.OtherLiabilities.Select(x => x.Id).ToList(),
        _ => throw new ArgumentException($"{kind} items are not edited here.", nameof(kind)),
    };

    /// <summary>The name and type of each field of a kind of item — the vocabulary Update works in.</summary>
    public static IReadOnlyList<(string Name, Type Type)> Fields(LineItemKind kind) => FieldEditor.Fields(InputType(kind));

    /// <summary>A copy of one item; changing the copy does nothing until it is passed to Replace.</summary>
    public object? Item(LineItemKind kind, string id) => kind switch
    {
        LineItemKind.Asset => FieldEditor.Clone(Find(Run.Assets, id, x => x.Id, "asset")),
        LineItemKind.Liability => FieldEditor.Clone(Find(Run.Liabilities, id, x => x.Id, "liability")),
        LineItemKind.Derivative => FieldEditor.Clone(Find(Run.Derivatives, id, x => x.Id, "derivative")),
        LineItemKind.Sft => FieldEditor.Clone(Find(Run.SecuritiesFinancingTransactions, id, x => x.Id, "securities financing transaction")),
        _ => throw new ArgumentException($"{kind} items are not edited here.", nameof(kind)),
    };

    /// <summary>Change named fields of one position, check the result, and recalculate.</summary>
    public CalculationPackage? Update(LineItemKind kind, string id, IReadOnlyDictionary<string, object?> changes, bool recalculate = true)
        => UpdateMany(kind, [new(id, changes)], recalculate);

    /// <summary>Change fields of several positions of one kind, check them together, and recalculate once.</summary>
    public CalculationPackage? UpdateMany(LineItemKind kind, IEnumerable<(string Id, IReadOnlyDictionary<string, object?> Changes)> updates, bool recalculate = true)
    {
        ArgumentNullException.ThrowIfNull(updates);

        var drafts = new List<(string? OriginalId, object Draft)>();
        foreach (var (id, changes) in updates)
        {
            ArgumentNullException.ThrowIfNull(changes);
            // Item returns a clone, so field edits touch only the draft until Commit puts it in
            // place.
            object draft = Item(kind, id)!;
            foreach (var (field, value) in changes)
            {
                try
                {
                    FieldEditor.SetValue(draft, field, value);
                }
                catch (FormatException ex)
                {
                    // A value that does not fit its field is reported as a failed check of that position.
                    throw new PositionCheckException($"{Label(kind)} {id}", [ex.Message]);
                }
            }
            drafts.Add((id, draft));
        }

        return Commit(kind, drafts, recalculate);
    }

    /// <summary>Apply changes read from a CSV: the first column is the id, the others are field names.</summary>
    public int UpdateFromCsv(LineItemKind kind, string csvPath, bool recalculate = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(csvPath);
        var rows = CsvRows(File.ReadAllText(csvPath));
        if (rows.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(csvPath)} is empty: the first row names the columns (Id, then fields).");
        }

        var header = rows[0].Select(h => h.Trim()).ToList();
        if (header.Count == 0 || !header[0].Equals("Id", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The first column of {Path.GetFileName(csvPath)} must be Id.");
        }

        var updates = new List<(string, IReadOnlyDictionary<string, object?>)>();
        // Rows with every cell empty are skipped, such as a trailing blank line.
        foreach (var row in rows.Skip(1).Where(r => r.Any(c => c.Length > 0)))
        {
            var changes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Cells beyond the header are ignored, and short rows simply set fewer fields.
            for (int i = 1; i < header.Count && i < row.Count; i++)
            {
                // An empty cell means "leave this field", not "clear it". A value can't be blanked
                // from a CSV.
                if (row[i].Length > 0) changes[header[i]] = row[i];
            }
            updates.Add((row[0].Trim(), changes));
        }

        UpdateMany(kind, updates, recalculate);
        // The count includes rows with no changed fields, since each still names a position.
        return updates.Count;
    }

    /// <summary>Parse csv text into rows of cells; quoted cells, line breaks inside a quoted cell and doubled quotes are handled.</summary>
    private static List<List<string>> CsvRows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted cell is one literal quote; skip its partner.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(c);
                }
            }
            else
            {
                switch (c)
                {
                    case '"':
                        // A quote opens quoting anywhere in an unquoted cell, and text before it
                        // is kept. For example, ab"c,d" reads as one cell "abc,d".
                        quoted = true;
                        break;
                    case ',':
                        row.Add(cell.ToString());
                        cell.Clear();
                        break;
                    case '\n':
                        row.Add(cell.ToString());
                        cell.Clear();
                        rows.Add(row);
                        row = new List<string>();
                        break;
                    // Carriage returns are dropped outside quotes, so CRLF and LF files parse
                    // alike. Inside quotes they are kept.
                    case '\r':
                        break;
                    default:
                        // A byte-order mark is dropped only as the very first character.
                        if (c != '\uFEFF' || i > 0)
                        {
                            cell.Append(c);
                        }
                        break;
                }
            }
        }

        // This takes a last row that lacks a final newline. A file ending in a newline adds no
        // empty row.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Replace an existing item by another of the same kind, check it, and recalculate.</summary>
    public CalculationPackage? Replace(LineItemKind kind, string id, object replacement, bool recalculate = true)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // Called for its throw only, so an unknown id fails before the replacement is copied or
        // checked.
        Item(kind, id); // throws when the id is unknown
        // The replacement is cloned, so the caller's object can change afterwards without touching
        // the run.
        return Commit(kind, [(id, Copy(kind, replacement))], recalculate);
    }

    /// <summary>Add a new item, check it, and recalculate.</summary>
    public CalculationPackage? Add(LineItemKind kind, object item, bool recalculate = true)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Commit(kind, [(null, Copy(kind, item))], recalculate);
    }

    /// <summary>Remove one position, with any explicit cashflows that belong to it.</summary>
    public CalculationPackage? Remove(LineItemKind kind, string id, bool recalculate = true)
    {
        switch (kind)
        {
            case LineItemKind.Asset:
                var asset = Find(Run.Assets, id, x => x.Id, "asset");
                Run.Assets.Remove(asset);
                // An asset's explicit cashflows go with it; derivatives and financing transactions
                // own none here.
                Run.Cashflows.RemoveAll(c => IsOwner(c, "Asset", asset.Id));
                break;
            case LineItemKind.Liability:
                var liability = Find(Run.Liabilities, id, x => x.Id, "liability");
                Run.Liabilities.Remove(liability);
                Run.Cashflows.RemoveAll(c => IsOwner(c, "Liability", liability.Id));
                break;
            case LineItemKind.Derivative:
                Run.Derivatives.Remove(Find(Run.Derivatives, id, x => x.Id, "derivative"));
                break;
            case LineItemKind.Sft:
                Run.SecuritiesFinancingTransactions.Remove(Find(Run.SecuritiesFinancingTransactions, id, x => x.Id, "securities financing transaction"));
                break;
            default:
                throw new ArgumentException($"{kind} items are not edited here.", nameof(kind));
        }

        Changed();
        return recalculate ? Calculate() : null;
    }

    /// <summary>Put drafts in place, checking the whole picture as it will stand.</summary>
    private CalculationPackage? Commit(LineItemKind kind, List<(string? OriginalId, object Draft)> drafts, bool recalculate)
    {
        // A credit derivative's legs are kept in step before it is checked.
        foreach (DerivativeInput credit in drafts.Select(d => d.Draft).OfType<DerivativeInput>().Where(d => d.IsCreditDerivative))
        {
            PositionChecks.SyncCdsLegs(credit);
        }

        var problems = new List<string>();
        foreach (var (originalId, draft) in drafts)
        {
            IReadOnlyList<string> found = CheckDraft(kind, draft, originalId, drafts);
            if (found.Count > 0)
            {
                problems.Add($"{Label(kind)} {originalId ?? IdOf(draft)}: {string.Join(" ", found)}");
            }
        }

        // Nothing is put in place until every draft has passed, so a batch either lands whole or
        // leaves the run untouched.
        if (problems.Count > 0)
        {
            throw new PositionCheckException(
                drafts.Count == 1 ? $"{Label(kind)} {drafts[0].OriginalId ?? IdOf(drafts[0].Draft)}" : $"{drafts.Count} {Label(kind).ToLowerInvariant()} edits",
                problems);
        }

        // Drafts are put in the order given, after all checks pass.
        _placed.Clear();
        foreach (var (originalId, draft) in drafts)
        {
            Put(kind, originalId, draft);
        }

        Changed();
        return recalculate ? Calculate() : null;
    }

    /// <summary>The problems with one draft, checked against the run as it will stand with the whole batch in place.</summary>
    private IReadOnlyList<string> CheckDraft(LineItemKind kind, object draft, string? originalId, IReadOnlyList<(string? OriginalId, object Draft)> batch)
    {
        // The other drafts of this batch will be in the run too.
        var others = batch.Where(x => x.Draft != draft).ToList();
        switch (draft)
        {
            case AssetInput asset:
                AssetCheckContext assetContext = AssetCheckContext.For(Run, originalId);
                return PositionChecks.Asset(asset, assetContext with { Existing = AsWillBe(Run.Assets, others, x => x.Id, originalId) });
            case LiabilityInput liability:
                LiabilityCheckContext liabilityContext = LiabilityCheckContext.For(Run, originalId);
                return PositionChecks.Liability(liability, liabilityContext with { Existing = AsWillBe(Run.Liabilities, others, x => x.Id, originalId) });
            case DerivativeInput derivative:
                return PositionChecks.Derivative(derivative, new TradeCheckContext<DerivativeInput>(AsWillBe(Run.Derivatives, others, x => x.Id, originalId), originalId, Run));
            case SecuritiesFinancingTransactionInput repo:
                return PositionChecks.SecuritiesFinancingTransaction(repo, new TradeCheckContext<SecuritiesFinancingTransactionInput>(AsWillBe(Run.SecuritiesFinancingTransactions, others, x => x.Id, originalId), originalId, Run));
            default:
                throw new ArgumentException($"A {draft.GetType().Name} is not a {Label(kind).ToLowerInvariant()}.", nameof(draft));
        }
    }

    /// <summary>
    /// Builds the list a draft is checked against. Items that other drafts replace are dropped, and
    /// those drafts are added. The draft under check, and the original it replaces, are handled by
    /// the check context through originalId. Example: with A and B both renamed, checking A sees
    /// B's draft rather than the old B.
    /// </summary>
    private static List<T> AsWillBe<T>(IEnumerable<T> current, IReadOnlyList<(string? OriginalId, object Draft)> others, Func<T, string> id, string? originalId)
    {
        // Only replacements remove an original; added drafts (null id) just join the list.
        var replaced = others.Where(o => o.OriginalId is not null).Select(o => o.OriginalId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = current.Where(x => !replaced.Contains(id(x))).ToList();
        result.AddRange(others.Select(o => o.Draft).OfType<T>());
        return result;
    }

    private void Put(LineItemKind kind, string? originalId, object draft)
    {
        switch (draft)
        {
            case AssetInput asset:
                PutItem(Run.Assets, asset, originalId, x => x.Id, owner: "Asset");
                break;
            case LiabilityInput liability:
                PutItem(Run.Liabilities, liability, originalId, x => x.Id, owner: "Liability");
                break;
            case DerivativeInput derivative:
                PutItem(Run.Derivatives, derivative, originalId, x => x.Id, owner: null);
                break;
            case SecuritiesFinancingTransactionInput repo:
                PutItem(Run.SecuritiesFinancingTransactions, repo, originalId, x => x.Id, owner: null);
                break;
            default:
                throw new ArgumentException($"A {draft.GetType().Name} is not a {Label(kind).ToLowerInvariant()}.", nameof(draft));
        }
    }

    private void PutItem<T>(List<T> items, T item, string? originalId, Func<T, string> id, string? owner)
    {
        if (originalId is null)
        {
            items.Add(item);
            return;
        }

        // Ids match case-insensitively here, in Find, and in IsOwner, so "abc" and "ABC" are the
        // same position.
        int index = items.FindIndex(x => !_placed.Contains(x!) && id(x).Equals(originalId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new KeyNotFoundException($"There is no item with id '{originalId}' in the run.");
        }
        items[index] = item;
        _placed.Add(item!);

        // An explicit cashflow is owned by the item it belongs to: carry it with the item.
        if (owner is not null && !originalId.Equals(id(item), StringComparison.OrdinalIgnoreCase))
        {
            // Matching uses the old id, so this must run after the replacement and before any
            // other rename in the same batch reuses that id.
            foreach (var cashflow in Run.Cashflows.Where(c => IsOwner(c, owner, originalId) && !_placed.Contains(c)))
            {
                cashflow.OwnerId = id(item);
                _placed.Add(cashflow);
            }
        }
    }

    private static bool IsOwner(ExplicitCashflowInput cashflow, string ownerType, string ownerId) =>
        cashflow.OwnerType.Equals(ownerType, StringComparison.OrdinalIgnoreCase)
        && cashflow.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase);

    private static object? Copy(LineItemKind kind, object item) => kind switch
    {
        LineItemKind.Asset when item is AssetInput asset => FieldEditor.Clone(asset),
        LineItemKind.Liability when item is LiabilityInput liability => FieldEditor.Clone(liability),
        LineItemKind.Derivative when item is DerivativeInput derivative => FieldEditor.Clone(derivative),
        LineItemKind.Sft when item is SecuritiesFinancingTransactionInput repo => FieldEditor.Clone(repo),
        _ => throw new ArgumentException($"A {item.GetType().Name} is not a {Label(kind).ToLowerInvariant()}.", nameof(item)),
    };

    /// <summary>The input type of a kind of item — what Fields reports.</summary>
    private static Type InputType(LineItemKind kind) => kind switch
    {
        LineItemKind.Asset => typeof(AssetInput),
        LineItemKind.Liability => typeof(LiabilityInput),
        LineItemKind.Derivative => typeof(DerivativeInput),
        LineItemKind.Sft => typeof(SecuritiesFinancingTransactionInput),
        _ => throw new ArgumentException($"{kind} items are not edited here.", nameof(kind)),
    };

    private static string IdOf(object draft) => draft switch
    {
        AssetInput x => x.Id,
        LiabilityInput x => x.Id,
        DerivativeInput x => x.Id,
        SecuritiesFinancingTransactionInput x => x.Id,
        _ => string.Empty,
    };

    private static string Label(LineItemKind kind) => kind switch
    {
        LineItemKind.Asset => "Asset",
        LineItemKind.Liability => "Liability",
        LineItemKind.Derivative => "Derivative",
        LineItemKind.Sft => "Securities financing transaction",
        LineItemKind.OtherLiability => "Other liability",
        _ => kind.ToString(),
    };

    private static T Find<T>(IEnumerable<T> items, string id, Func<T, string> key, string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return items.FirstOrDefault(x => key(x).Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? throw new KeyNotFoundException($"There is no {kind} with id '{id}' in the run.");
    }

    // --- Curve data and the built curves ----------------------------------------

    /// <summary>
    /// Load curve data from a workbook into the run, and build the curves of each regime
    /// it holds when asked. Where built curves are in use and the run has positions, the
    /// result is calculated again.
    /// </summary>
    public IReadOnlyList<string> LoadCurveData(string path, bool build = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        RunModel loaded = new();
        var lines = new Dictionary<CurveBuildRegime, List<string>>();
        List<string> report = [];

        CurveWorkbookTaken taken;
        bool rebuild;
        try
        {
            CurveDataLoadResult result = ExcelWorkbookService.LoadCurveData(loaded, CurveBuildInputs.Regimes, path, SourcePath, lines);
            taken = CurveBuildOperations.TakeLoadedWorkbook(Run, loaded, path, SourcePath, result, lines);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A read failure becomes a report line and a note, not an exception, and the run is
            // left as loaded so far.
            string unreadable = Path.GetFileName(path.Trim().Trim('"'));
            report.Add($"{unreadable}: could not be read. {ex.Message}");
            _notes.AddRange(report);
            return report;
        }

        report.Add(taken.Line);
        // If built curves were already in use, new data changes the result even when nothing is
        // rebuilt.
        rebuild = taken.BuiltCurvesWereInUse;

        if (taken.Regimes.Count > 0)
        {
            Changed();
        }

        if (build)
        {
            foreach (CurveBuildRegime regime in taken.Regimes)
            {
                // The flags are ORed, so one regime on a built source is enough to recalculate.
                rebuild |= BuildOne(regime, report);
            }
        }

        _notes.AddRange(report);
        // A run with no positions has nothing to recalculate, so it skips the calculation.
        if (rebuild && HasPositions)
        {
            Calculate();
        }
        return report;
    }

    /// <summary>
    /// Build the curves for the loaded curve data, or for one regime. Takes effect when the
    /// built source is used.
    /// </summary>
    public IReadOnlyList<string> BuildCurves(CurveBuildRegime? regime = null)
    {
        List<string> report = [];
        // Without a regime, only regimes with loaded data are built.
        List<CurveBuildRegime> regimes = regime is { } one ? [one] : CurveBuildInputs.Regimes.Where(r => Run.CurveBuild.Get(r).HasData).ToList();
        if (regimes.Count == 0)
        {
            report.Add("No curve data workbook is loaded. Load one first.");
        }

        bool rebuild = false;
        foreach (CurveBuildRegime each in regimes)
        {
            rebuild |= BuildOne(each, report);
        }

        _notes.AddRange(report);
        if (rebuild && HasPositions)
        {
            Calculate();
        }
        return report;
    }

    /// <summary>Build one regime's curves into its build section; true when its source is a built one.</summary>
    private bool BuildOne(CurveBuildRegime regime, List<string> lines)
    {
        CurveBuildRegimeInputs section = Run.CurveBuild.Get(regime);
        if (!section.HasData)
        {
            lines.Add(CurveBuildOperations.BuildLine(regime, section, recorded: false, built: false, "No " + section.Label + " curve data workbook is loaded."));
            return false;
        }

        var report = new List<string>();
        CurveBuildOutcome outcome;
        try
        {
            // The build runs on a market copy, so a failed build leaves the run's curves
            // untouched.
            outcome = CurveBuildOperations.Build(CurveBuildOperations.MarketCopy(Run), section, report);
        }
        catch (Exception ex) when (CurveBuildOperations.IsBuildFailure(ex))
        {
            lines.Add(CurveBuildOperations.BuildLine(regime, section, recorded: false, built: false, "The " + section.Label + " curves could not be built: " + ex.Message));
            return false;
        }
        section.Result = outcome;

        // The volatility adjustment link follows the Solvency II curve choice.
        if (regime == CurveBuildRegime.SolvencyII)
        {
            MimeNo.Engine.CurveBuilding.CurveBuildService.LinkVolatilityAdjustmentIfChosen(Run, report);
        }

        Changed();
        string built = CurveBuildOperations.Describe(section, outcome, report);
        lines.Add(CurveBuildOperations.BuildLine(regime, section, recorded: true, built: CurveBuildOperations.IsBuilt(outcome), built));
        // True only when the regime's source is a build, because a supplied source means the new
        // build doesn't change the calculation.
        return section.Source != CurveSource.Supplied;
    }

    /// <summary>Use the built curves of every regime that has them.</summary>
    public string UseBuiltCurves()
    {
        CurveSourceChange change = CurveBuildOperations.UseBuiltForAll(Run);
        var notes = new List<string>();
        if (change.Switched.Contains(Run.CurveBuild.SolvencyII.Label))
        {
            // The volatility adjustment link follows the Solvency II curve choice.
            MimeNo.Engine.CurveBuilding.CurveBuildService.LinkVolatilityAdjustmentIfChosen(Run, notes);
        }
        string text = notes.Count > 0 ? change.Text + " " + string.Join(" ", notes) : change.Text;
        Note(text);

        if (change.NeedsRecalculation)
        {
            Changed();
            if (HasPositions)
            {
                Calculate();
            }
        }
        return text;
    }

    /// <summary>Use every supplied curve table, including the Solvency II one.</summary>
    public string UseSuppliedCurves()
    {
        CurveSourceChange change = CurveBuildOperations.UseSuppliedForAll(Run);
        Note(change.Text);
        if (change.Switched.Count > 0)
        {
            Changed();
        }

        if (change.NeedsRecalculation && HasPositions)
        {
            Calculate();
        }
        return change.Text;
    }

    /// <summary>Set the source one regime uses: Supplied or an independently Calculated build. Built base with generated stresses is a Solvency II curve source only.</summary>
    public void SetCurveSource(CurveBuildRegime regime, CurveSource source)
    {
        CurveBuildRegimeInputs section = Run.CurveBuild.Get(regime);
        if (section.Source == source)
        {
            return;
        }
        // The check comes after the no-change return, so setting GeneratedBase again on Solvency
        // II is a no-op.
        if (source == CurveSource.BuiltBaseGeneratedStresses && regime != CurveBuildRegime.SolvencyII)
        {
            throw new ArgumentException("Built base with generated stresses is a Solvency II curve source.", nameof(source));
        }

        bool wasBuilt = section.UsesBuiltCurves;
        section.Source = source;

        // The volatility adjustment link follows the Solvency II source being on a build.
        // A regime other than Solvency II is never linked, so leaves its link untouched.
        if (regime == CurveBuildRegime.SolvencyII && source != CurveSource.Supplied)
        {
            MimeNo.Engine.CurveBuilding.CurveBuildService.LinkVolatilityAdjustmentIfChosen(Run, null);
        }

        Changed();
        // Recalculates when either the old or the new source used built curves. A switch between
        // two unused sources changes nothing calculated.
        if (wasBuilt || section.UsesBuiltCurves)
        {
            if (HasPositions)
            {
                Calculate();
            }
        }
    }

    /// <summary>Adopt one regime's built curves into the tables as supplied data, and stop using the build.</summary>
    public string AdoptBuiltCurves(CurveBuildRegime regime)
    {
        CurveBuildRegimeInputs section = Run.CurveBuild.Get(regime);

        // Make the modelled tables match the current source, so the completed-and-used
        // state is tested against what the run would actually calculate with.
        CurveBuildSelection.Apply(Run, curvesAreOwn: false);
        if (!section.UsesBuiltCurves || !CurveBuildSelection.UsesBuiltCurves(Run, regime))
        {
            throw new InvalidOperationException(
                section.Source == CurveSource.Supplied
                    ? $"Nothing to adopt: the {section.Label} source is Supplied curves. Choose a built source first."
                    : !section.UsesBuiltCurves
                        ? $"Nothing to adopt: there is no completed {section.Label} build."
                        : $"Nothing to adopt: the built {section.Label} curves are not in use (the run's curve basis may differ from the build's).");
        }

        CurveBuildSelection.AdoptBuiltCurves(Run, regime);

        string text = $"The built {section.Label} curves are now the supplied curves of the tables; the source is Supplied.";
        Note(text);
        Changed();
        if (HasPositions)
        {
            // Still the same curves; this re-reads them as supplied data and recalculates.
            Calculate();
        }
        return text;
    }

    /// <summary>Remove one regime's loaded curve data and build; it falls back to its supplied curves.</summary>
    public void ClearCurveData(CurveBuildRegime regime)
    {
        CurveBuildRegimeInputs section = Run.CurveBuild.Get(regime);
        // The return is true when the removed build was in use, which is the only case that
        // changes results.
        bool used = CurveBuildOperations.ClearData(section);
        Note($"The {section.Label} curve data and build were removed; the supplied curves are used.");
        Changed();
        if (used && HasPositions)
        {
            Calculate();
        }
    }

    /// <summary>
    /// Other liabilities count as positions here even though they are not edited through this
    /// class.
    /// </summary>
    private bool HasPositions =>
        Run.Assets.Count + Run.Liabilities.Count + Run.Derivatives.Count
        + Run.SecuritiesFinancingTransactions.Count + Run.OtherLiabilities.Count > 0;

    // --- Sensitivities ---------------------------------------------------------

    /// <summary>The last sensitivity analysis of this session, or null.</summary>
    public SensitivityPackage? Sensitivity => _sensitivity;

    /// <summary>
    /// Run the sensitivity analysis for the current inputs. A copy of the inputs is taken
    /// first, so the session's own inputs and results do not move.
    /// </summary>
    public SensitivityPackage RunSensitivities(
        SensitivityRunOptions? options = null,
        IProgress<SensitivityProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Curve selection is applied first, so the serialized copy carries the tables the current
        // source gives.
        CurveBuildSelection.Apply(Run, curvesAreOwn: false);

        // A JSON round trip gives a deep copy, and this same text is kept to reproduce the inputs
        // for the workbook export.
        string json = JsonSerializer.Serialize(Run);
        RunModel copy = JsonSerializer.Deserialize<RunModel>(json) ?? throw new InvalidDataException("Could not copy the inputs for the sensitivities.");
        SensitivityRunOptions choice = options is null
            ? SensitivityRunOptions.CreateDefault(copy)
            : JsonSerializer.Deserialize<SensitivityRunOptions>(JsonSerializer.Serialize(options))
                ?? throw new InvalidDataException("Could not copy the sensitivity selection.");

        // A fresh engine keeps the sensitivity run apart from the session's engine state.
        SensitivityPackage package = new SolvencyCalculationEngine().CalculateSensitivity(copy, choice, progress, cancellationToken);
        _sensitivity = package;
        _sensitivityInputsJson = json;
        return package;
    }

    /// <summary>The projection scenarios the run defines.</summary>
    public IReadOnlyList<string> ProjectionScenarioIds =>
        (Run.ProjectionScenarios ?? []).Select(s => s.ScenarioId).ToList();

    /// <summary>Every projection scenario package of this session, by scenario id.</summary>
    public IReadOnlyDictionary<string, ProjectionScenarioPackage> Projections =>
        _projections.ToDictionary(x => x.Key, x => x.Value.Package, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Calculate one projection scenario for the current inputs. A copy of the inputs is
    /// taken first, so the session's own inputs and results do not move; projections are
    /// kept per scenario and written out by <see cref="ExportProjectionWorkbook"/>.
    /// </summary>
    public ProjectionScenarioPackage Project(
        string scenarioId,
        Action<ProjectionScenarioProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scenarioId);
        CurveBuildSelection.Apply(Run, curvesAreOwn: false);

        string json = JsonSerializer.Serialize(Run);
        RunModel copy = JsonSerializer.Deserialize<RunModel>(json) ?? throw new InvalidDataException("Could not copy the inputs for the projection.");

        var package = new ProjectionScenarioEngine().Calculate(copy, scenarioId.Trim(), progress, cancellationToken);
        // The key is the trimmed id in a case-insensitive map, so rerunning a scenario replaces
        // its earlier package and inputs.
        _projections[scenarioId.Trim()] = (package, json);
        return package;
    }

    // --- The Bermuda SBA -------------------------------------------------------

    /// <summary>The last SBA result of this session, or null.</summary>
    public BermudaSbaResultPackage? Sba => _sba;

    /// <summary>
    /// Read the SBA sheets of a workbook and run the calibration. The workbook is
    /// named, or the session's own workbook when it was opened from one. The result is
    /// linked to the Bermuda BSCR when that regime is on.
    /// </summary>
    public BermudaSbaResultPackage RunSba(string? workbookPath = null, IProgress<SbaProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only a session opened from a workbook falls back to its own file; saved runs and
        // in-memory runs must name one.
        string? path = workbookPath ?? (_source.Kind == "workbook" ? SourcePath : null);
        if (path is null)
        {
            throw new InvalidOperationException("Name the workbook with the SBA sheets: the session was not opened from a workbook.");
        }

        var loader = new BermudaSbaDesktopService();
        SbaWorkbookSnapshot snapshot = loader.Load(Path.GetFullPath(path), cancellationToken);
        BermudaSbaResultPackage result = loader.Calculate(snapshot, cancellationToken, progress);
        // The snapshot and result are kept together so the export writes the pair that was
        // calculated.
        _sbaSnapshot = snapshot;
        _sba = result;

        LinkSba();
        return result;
    }

    /// <summary>Write the SBA outputs as one package.</summary>
    public void ExportSba(string zipPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        if (_sba is null || _sbaSnapshot is null)
        {
            throw new InvalidOperationException("The SBA has not been run: call RunSba first.");
        }

        new BermudaSbaDesktopService().Export(zipPath, _sbaSnapshot, _sba, CancellationToken.None);
    }

    /// <summary>
    /// The SBA result the current inputs use: none under a stress the SBA was not
    /// calibrated for, none when the regime is off, none before one has run.
    /// </summary>
    private BermudaSbaResultPackage? LinkedSba =>
        _sba is { Status: "Converged" }
        && _results?.ScenarioRun is null
        && _results is not null
        && IsOn("bscr")
            ? _sba
            : null;

    private void LinkSba()
    {
        // Nothing to link before both an SBA run and a calculation exist, or while the Bermuda
        // BSCR is off. This is called after every new calculation and after every SBA run, so
        // whichever comes second makes the link.
        if (_sba is null || _results is null || !IsOn("bscr"))
        {
            return;
        }

        // A stressed calculation carries its own scenario run, and the SBA result is linked to
        // that run, not the base inputs. LinkedSba yields null in that case, so a stressed run is
        // linked without the SBA.
        RunModel run = _results.ScenarioRun ?? Run;
        try
        {
            // LinkedSba is null unless the SBA converged, the results are for the base scenario
            // and the BSCR is on. Passing null links the BSCR without an SBA result.
            BermudaBscrEngine.ApplySbaResult(run, _results, LinkedSba);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            // Where the result cannot be linked, the BSCR is linked without it, and the note says why.
            BermudaSbaLink.Apply(run, _results.BermudaBscr.Summary, null);
            Note($"The SBA result could not be linked to the Bermuda BSCR: {ex.Message}");
        }
    }

    // --- Explanations ----------------------------------------------------------

    /// <summary>
    /// What an explanation runs against: the results the session holds, and — where
    /// they are the current inputs' and the BSCR is on — the SBA the base run uses.
    /// </summary>
    public ExplanationContext ExplanationContext(string? regime = null)
    {
        CalculationPackage package = RequireResults();

        // Only these three regimes restate the package on their own basis; any other name, or
        // none, uses it as calculated.
        string? basis = RegimeCatalog.Find(regime)?.Overlay switch
        {
            RegimeOverlay.JapanEsr => "ESR",
            RegimeOverlay.KoreaKics => "KICS",
            RegimeOverlay.TaiwanIcs => "TWICS",
            _ => null,
        };
        if (basis is not null)
        {
            package = ItemReports.OnIcsBasis(package, basis);
        }

        // The SBA joins only base results with the BSCR on. Unlike LinkedSba, this does not
        // require convergence.
        BermudaSbaResultPackage? sba = package.ScenarioRun is null && IsOn("bscr") ? _sba : null;
        return new ExplanationContext(package.ScenarioRun ?? Run, package, sba, _engine);
    }

    /// <summary>The calculation of one position.</summary>
    public object? Investigate(LineItemKind kind, string id)
    {
        // Curve selection is applied so the investigation calculates with the current source's
        // tables.
        CurveBuildSelection.Apply(Run, curvesAreOwn: false);
        return ItemReports.Investigate(Run, kind, id, _engine);
    }

    /// <summary>What the calculation says about one position.</summary>
    public ItemExplanation Explain(LineItemKind kind, string id, string? regime = null)
    {
        object? detail = Investigate(kind, id);
        // Without results, the explanation is prepared with no context instead of throwing.
        return ItemReports.Explain(detail, _results is null ? null : ExplanationContext(regime), _engine);
    }

    /// <summary>The same as plain text.</summary>
    public string ExplainText(LineItemKind kind, string id, string? regime = null) =>
        ItemReports.Text(Explain(kind, id, regime));

    /// <summary>Write the calculation of one position, with its explanation, as a report.</summary>
    public void ExportItemReport(LineItemKind kind, string id, string path, string? regime = null)
    {
        // The report is written even when the explanation cannot be prepared.
        object? detail = Investigate(kind, id);
        ItemExplanation? explanation;
        try
        {
            explanation = ItemReports.Explain(detail, _results is null ? null : ExplanationContext(regime), _engine);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Note($"The explanation of {id} could not be prepared for its report ({ex.Message}); the report builds it from its own calculation.");
            explanation = null;
        }
        ItemReports.ExportReport(path, detail, explanation, null);
    }

    // --- Writing results -------------------------------------------------------

    /// <summary>Everything the session's results say, as one result set.</summary>
    public ResultSet ResultSet(bool includeSensitivities = false, bool includeProjections = false)
    {
        CalculationPackage package = RequireResults();

        var checks = _importChecks.ToList();
        checks.AddRange(_notes.Select(n => new ResultCheck { Severity = "Information", Source = "session", Message = n }));
        // A stale result set still writes, but carries a warning.
        if (!ResultsAreCurrent)
        {
            checks.Add(new ResultCheck { Severity = "Warning", Source = "session", Message = "The inputs changed after these results were calculated.", SuggestedAction = "Recalculate." });
        }

        var context = new ResultSetContext
        {
            Source = _source,
            CalculatedAtUtc = _calculatedAtUtc,
            DurationMs = _durationMs,
            Checks = checks,
            UsesDemoInputs = Diagnostics?.UsesDemoInputs ?? false,
        };

        return ResultSetBuilder.Build(
            Run,
            package,
            context,
            includeSensitivities ? _sensitivity : null,
            includeProjections ? _projections.Values.Select(p => p.Package).ToList() : null,
            _sba);
    }

    /// <summary>Write the results to a folder.</summary>
    public IReadOnlyList<string> WriteResults(string folder, bool csv = true, bool includeSensitivities = false, bool includeProjections = false) =>
        ResultSetWriter.Write(ResultSet(includeSensitivities, includeProjections), folder, csv);

    /// <summary>Write the results workbook: the inputs as they stand now and the results.</summary>
    public void ExportResultsWorkbook(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        CalculationPackage package = RequireResults();
        // The workbook gets the run as the engine prepares it for the active scenario, not the raw
        // inputs.
        RunModel exportRun = _engine.PrepareScenarioRun(Run);
        new ExcelWorkbookService().ExportResults(path, exportRun, package);
    }

    /// <summary>Write the last sensitivity analysis as the sensitivity workbook; throws when none has run.</summary>
    public void ExportSensitivityWorkbook(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        SensitivityPackage package = _sensitivity ?? throw new InvalidOperationException("No sensitivities have been run: call RunSensitivities first.");
        RunModel inputs = JsonSerializer.Deserialize<RunModel>(_sensitivityInputsJson!) ?? throw new InvalidDataException("Could not read the inputs of the sensitivities.");
        new ExcelWorkbookService().ExportSensitivity(path, inputs, package,
            stale: IsEdited && !string.Equals(_sensitivityInputsJson, JsonSerializer.Serialize(Run), StringComparison.Ordinal));
    }

    /// <summary>Write one projection scenario as a workbook; throws when the scenario has not run.</summary>
    public void ExportProjectionWorkbook(string scenarioId, string path, string cashflowFrequency = "Annual")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A null id looks up the empty key, which never holds a projection, so it reports "not
        // run".
        if (!_projections.TryGetValue(scenarioId?.Trim() ?? string.Empty, out var held))
        {
            throw new InvalidOperationException($"The projection '{scenarioId}' has not been run: call Project first.");
        }
        RunModel inputs = JsonSerializer.Deserialize<RunModel>(held.InputsJson) ?? throw new InvalidDataException("Could not read the inputs of the projection.");
        new ExcelWorkbookService().ExportProjection(path, inputs, held.Package, cashflowFrequency);
    }

    /// <summary>Export the matrix of asset cash flows over time.</summary>
    public void ExportAssetCashflowMatrix(string path, AssetCashflowExportFrequency frequency = AssetCashflowExportFrequency.Yearly, AssetCashflowAmountBasis amountBasis = AssetCashflowAmountBasis.LocalCurrency)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        CurveBuildSelection.Apply(Run, curvesAreOwn: false);

        string json = JsonSerializer.Serialize(Run);
        RunModel copy = JsonSerializer.Deserialize<RunModel>(json) ?? throw new InvalidDataException("Could not copy the inputs.");
        AssetCashflowProjectionPackage package = new SolvencyCalculationEngine().BuildAssetCashflowProjection(copy, null, true, null);
        new ExcelWorkbookService().ExportAssetCashflowMatrix(path, package, frequency, amountBasis);
    }

    /// <summary>Save the current inputs as a JSON run.</summary>
    public void SaveRun(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        string? folder = Path.GetDirectoryName(full);
        // A bare file name has no folder, and the file is written in the current directory.
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        // The tables are applied to the current source before saving, so the saved run holds the
        // curves it would calculate with.
        CurveBuildSelection.Apply(Run, curvesAreOwn: false);
        File.WriteAllText(full, JsonSerializer.Serialize(Run, SavedRunJson));
    }

    private static readonly JsonSerializerOptions SavedRunJson = new() { WriteIndented = true };
}
