/*
 * Two view models for editing asset-allocation constraints over a workbook snapshot.
 * BratedorConstraintEditorModel loads rules from the legacy and advanced constraint sheets into
 * one list. It edits one rule at a time through form properties and re-validates and previews the
 * draft after every edit. Committed rules are written into a copy of the source sheets, which
 * CheckAsync validates from a temporary file and, on apply, exposes as AppliedSheets. The flags
 * _refreshing, _dirty and _listChanged decide whether a field change counts as a user edit and
 * whether there is work still to add or apply. BratedorAssetFilterModel builds an AssetSelection
 * from column/value terms and refreshes the filter descriptions and matching assets after each
 * change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

public sealed partial class BratedorConstraintEditorModel : INotifyPropertyChanged
{
    /// <summary>
    /// Positions in these lists are the meaning of TypeIndex, AggregationIndex and RelationIndex:
    /// Draft maps type 0/1/2 to "weight"/"metric"/"relationship" and reads
    /// Relations[_relationIndex] directly, so reordering any list changes stored rules.
    /// </summary>
    public static IReadOnlyList<string> RuleTypes { get; } = ["Group / sector weight", "Numeric metric / duration", "Relative weight relationship"];
    public static IReadOnlyList<string> Aggregations { get; } = ["Contribution to portfolio NAV", "Average within selected sleeve"];
    public static IReadOnlyList<string> Relations { get; } = [">=", "<=", "="];

    private readonly Dictionary<string, SheetData> _source;
    private readonly List<AllocationRule> _rules = [];
    /// <summary>
    /// _refreshing marks bulk assignment, during which field changes are not edits and SelectedRule
    /// ignores the view. _dirty means the form holds edits not yet committed to _rules.
    /// _listChanged means _rules differs from the last applied draft.
    /// </summary>
    private bool _refreshing, _dirty, _listChanged, _checking;
    /// <summary>
    /// Index into _rules of the rule open in the form, or -1 while drafting a new rule.
    /// </summary>
    private int _editing = -1;
    private string _name = "", _minimum = "0", _maximum = "1", _multiplier = "1", _offset = "0", _sleeveFloor = "0.01";
    private bool _enabled = true, _useMinimum, _useMaximum = true;
    private int _typeIndex, _aggregationIndex, _relationIndex;
    private string _metric;
    private BratedorSelectionChoice _left, _right;
    private string _preview = "", _status = "";
    private bool _previewIsError;
    private int _selectedRule = -1;

    public BratedorConstraintEditorModel(byte[] snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _source = ExcelWorkbook.ReadBytes(snapshot);
        if (!_source.TryGetValue("Assets", out var assets))
            throw new InputException("Missing Assets worksheet.");
        Catalog = AssetCatalog.Inspect(assets);
        // Legacy rules come first, then advanced ones, so the list keeps that order; both sheets
        // feed the same list and are later written back as one advanced sheet.
        _rules.AddRange(AllocationRules.Legacy(_source, Catalog));
        _rules.AddRange(AllocationRules.Read(_source, Catalog));
        // A name present in both sheets, e.g. "Rule 1" twice, gives 1 distinct name against a
        // count of 2 and rejects the whole snapshot.
        if (_rules.Select(r => r.Name).Distinct().Count() != _rules.Count)
            throw new InputException("Constraint names must be unique across both constraint worksheets.");
        // Two separate collections, because Choose can append a custom selection to either side
        // without it appearing on the other.
        SelectionChoices = [.. BaseChoices(Catalog)];
        RightChoices = [.. BaseChoices(Catalog)];
        // Index 0 is always the "All assets" entry yielded first by BaseChoices, so it exists even
        // for an empty catalog.
        _left = SelectionChoices[0]; _right = RightChoices[0];
        Metrics = Catalog.NumericColumns;
        // Prefers duration_years, otherwise the first numeric column, otherwise null when the
        // catalog has no numeric metrics.
        _metric = Metrics.Contains("duration_years") ? "duration_years" : Metrics.Count > 0 ? Metrics[0] : null;
        Summary = $"{Catalog.Assets.Length} assets · {Catalog.GroupingColumns.Length} classification columns · {Catalog.NumericColumns.Length} numeric metrics. Weights are decimals; duration is in years.";
        // NewRule reads SelectionChoices, RightChoices and Metrics, so it must run after they are
        // set; RefreshList runs first so the default name "Rule N" counts the loaded rules.
        RefreshList();
        NewRule();
    }

    /// <summary>
    /// Captured once when the type initializes, so a later change of the thread culture does not
    /// affect parsing or formatting here.
    /// </summary>
    static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    public ObservableCollection<BratedorRuleRow> Rules { get; } = [];
    /// <summary>
    /// Takes (message, title) and returns false to cancel. With no callback set, the null result is
    /// not false, so the discard proceeds without asking.
    /// </summary>
    public Func<string, string, bool> Confirm { get; set; }
    public event PropertyChangedEventHandler PropertyChanged;
    public AssetCatalog Catalog { get; }
    public string Summary { get; }
    public IReadOnlyList<string> Metrics { get; }
    public ObservableCollection<BratedorSelectionChoice> SelectionChoices { get; }
    public ObservableCollection<BratedorSelectionChoice> RightChoices { get; }
    public Dictionary<string, SheetData> AppliedSheets { get; private set; }
    public bool HasUnappliedChanges => _dirty || _listChanged;
    public bool IsChecking
    {
        get => _checking;
        private set => Set(ref _checking, value);
    }
    public bool IsEditingExisting => _editing >= 0;
    public string Name { get => _name; set => Edit(ref _name, value ?? ""); }
    public bool Enabled { get => _enabled; set => Edit(ref _enabled, value); }
    /// <summary>
    /// Clamping keeps the index inside RuleTypes, so Draft's array lookup cannot go out of range.
    /// </summary>
    public int TypeIndex { get => _typeIndex; set => Edit(ref _typeIndex, Math.Clamp(value, 0, 2)); }
    /// <summary>
    /// Null assignments are ignored, so Draft can always read _left.Selection.
    /// </summary>
    public BratedorSelectionChoice Left { get => _left; set { if (value != null) Edit(ref _left, value); } }
    public BratedorSelectionChoice Right { get => _right; set { if (value != null) Edit(ref _right, value); } }
    public string Metric { get => _metric; set => Edit(ref _metric, value); }
    public int AggregationIndex { get => _aggregationIndex; set => Edit(ref _aggregationIndex, Math.Clamp(value, 0, 1)); }
    public bool UseMinimum { get => _useMinimum; set => Edit(ref _useMinimum, value); }
    public string Minimum { get => _minimum; set => Edit(ref _minimum, value ?? ""); }
    public bool UseMaximum { get => _useMaximum; set => Edit(ref _useMaximum, value); }
    public string Maximum { get => _maximum; set => Edit(ref _maximum, value ?? ""); }
    public int RelationIndex { get => _relationIndex; set => Edit(ref _relationIndex, Math.Clamp(value, 0, 2)); }
    public string Multiplier { get => _multiplier; set => Edit(ref _multiplier, value ?? ""); }
    public string Offset { get => _offset; set => Edit(ref _offset, value ?? ""); }
    public string SleeveFloor { get => _sleeveFloor; set => Edit(ref _sleeveFloor, value ?? ""); }

    /// <summary>
    /// These derived flags have no setters of their own; RefreshPreview raises them after every
    /// field change.
    /// </summary>
    public bool IsMetric => _typeIndex == 1;
    public bool IsRelationship => _typeIndex == 2;
    public bool IsAverage => IsMetric && _aggregationIndex == 1;
    public bool CanUseBounds => !IsRelationship;
    public bool CanEditMinimum => !IsRelationship && _useMinimum;
    public bool CanEditMaximum => !IsRelationship && _useMaximum;
    public string Preview { get => _preview; private set => Set(ref _preview, value); }
    public bool PreviewIsError
    {
        get => _previewIsError;
        private set => Set(ref _previewIsError, value);
    }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public int SelectedRule
    {
        get => _selectedRule;
        set
        {
            // While _refreshing, RefreshList is rebuilding Rules and any selection change pushed
            // by the view must not open a rule.
            if (_refreshing || value == _selectedRule)
                return;
            if (value < 0 || value >= _rules.Count)
            {
                Set(ref _selectedRule, -1);
                return;
            }
            if (_dirty && Confirm?.Invoke("Discard the unadded edits and open the selected rule?", "Unapplied rule") == false)
            {
                // The user kept the edits; re-raising without changing the field lets the view
                // return its selection to the old row.
                Raise(nameof(SelectedRule));
                return;
            }
            Set(ref _selectedRule, value);
            LoadRule(value);
        }
    }

    /// <summary>
    /// Order: "All assets"; a combined fixed-income choice only when some asset's kind is
    /// government or credit; every value of every grouping column, with asset_group first, sector
    /// second and the rest in catalog order (OrderBy is stable); then each single asset.
    /// </summary>
    static IEnumerable<BratedorSelectionChoice> BaseChoices(AssetCatalog catalog)
    {
        yield return new("All assets", AssetSelection.All);
        if (catalog.Assets.Any(a => a.Attributes["kind"] is "government" or "credit"))
        {
            yield return new("Fixed income (government + credit)", AssetSelection.In("kind",
                [.. catalog.Values("kind").Where(k => k is "government" or "credit")]));
        }
        foreach (var column in catalog.GroupingColumns.OrderBy(c => c == "asset_group" ? 0 : c == "sector" ? 1 : 2))
            foreach (var value in catalog.Values(column))
                yield return new($"{column}: {value}", AssetSelection.In(column, value));
        foreach (var asset in catalog.Assets)
            yield return new($"Asset: {asset.Label}", AssetSelection.In("asset_id", asset.Id));
    }

    public static BratedorSelectionChoice Choose(ObservableCollection<BratedorSelectionChoice> choices, AssetCatalog catalog,
        AssetSelection selection)
    {
        // The result is discarded. An exception raised here leaves choices unchanged, which
        // LoadRule relies on to refuse a rule.
        catalog.Select(selection);
        var description = catalog.Describe(selection);
        // Matching is by description text, so an equivalent selection reuses the listed entry
        // instead of adding a duplicate.
        var existing = choices.FirstOrDefault(c => catalog.Describe(c.Selection) == description);
        if (existing != null)
            return existing;
        var choice = new BratedorSelectionChoice(description, selection);
        choices.Add(choice);
        return choice;
    }

    public void SetLeft(AssetSelection selection) => Left = Choose(SelectionChoices, Catalog, selection);

    public void SetRight(AssetSelection selection) => Right = Choose(RightChoices, Catalog, selection);

    /// <summary>
    /// Parses with the current culture first, then invariant. Float style has no thousands
    /// separator, so under a comma-decimal culture "0.5" fails the first parse and is read
    /// invariantly as 0.5, while "0,5" parses as 0.5 directly. Infinity and NaN are rejected. The
    /// result is never null on return.
    /// </summary>
    private static double? Number(string text, string field, double min, double max)
    {
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, Culture, out var value)
            && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            || !double.IsFinite(value))
        {
            throw new InputException($"{field}: enter a number.");
        }
        if (value < min || value > max)
            throw new InputException($"{field}: enter a value from {min.ToString("G6", Culture)} to {max.ToString("G6", Culture)}.");
        return value;
    }

    /// <summary>
    /// Uses the same ranges as the Number calls in Draft, so any rule LoadRule accepts can be
    /// drafted again unchanged.
    /// </summary>
    internal static void CheckRange(double value, double min, double max)
    {
        if (value < min || value > max)
            throw new InputException("An existing constraint exceeds the editor's supported number range; edit that workbook value first.");
    }

    /// <summary>
    /// Builds the rule from form text without calling Validate; callers validate. Multiplier,
    /// offset and sleeve floor are parsed for every type, so invalid text in a hidden field still
    /// blocks a weight rule. Bounds are dropped for relationships or when unchecked.
    /// </summary>
    public AllocationRule Draft()
    {
        var type = new[] { "weight", "metric", "relationship" }[_typeIndex];
        var minimum = type != "relationship" && _useMinimum ? Number(_minimum, "Lower bound", -1_000_000, 1_000_000) : null;
        var maximum = type != "relationship" && _useMaximum ? Number(_maximum, "Upper bound", -1_000_000, 1_000_000) : null;
        var multiplier = Number(_multiplier, "Right multiplier", 0, 1_000)!.Value;
        var offset = Number(_offset, "Offset", -100, 100)!.Value;
        var sleeveFloor = Number(_sleeveFloor, "Minimum sleeve weight", 0.000001, 5)!.Value;
        return new AllocationRule(_name.Trim(), _enabled, type, _left.Selection,
            type == "metric" ? _metric ?? "" : "",
            type == "metric" && _aggregationIndex == 1 ? "selected_average" : "nav",
            minimum, maximum, Relations[_relationIndex], multiplier,
            type == "relationship" ? _right.Selection : null, offset, sleeveFloor);
    }

    /// <summary>
    /// Derived flags are raised first because the edit that triggered this may have changed the
    /// type or aggregation.
    /// </summary>
    private void RefreshPreview()
    {
        Raise(nameof(IsMetric)); Raise(nameof(IsRelationship)); Raise(nameof(IsAverage));
        Raise(nameof(CanUseBounds)); Raise(nameof(CanEditMinimum)); Raise(nameof(CanEditMaximum));
        try
        {
            var rule = Draft();
            AllocationRules.Validate(rule, Catalog);
            var group = Catalog.Select(rule.Left);
            // For example, a weight rule with no lower bound and a maximum of 1 previews as "NAV
            // weight of <selection>: [unbounded, 1]".
            var kind = !IsRelationship
                ? $"{(IsMetric ? rule.Metric + " · " + (IsAverage ? "sleeve average" : "NAV contribution") : "NAV weight")} of {Catalog.Describe(rule.Left)}: [{rule.Minimum?.ToString("G6", Culture) ?? "unbounded"}, {rule.Maximum?.ToString("G6", Culture) ?? "unbounded"}]"
                : $"weight({Catalog.Describe(rule.Left)}) {rule.Relation} {rule.Multiplier.ToString("G6", Culture)} × weight({Catalog.Describe(rule.Right!)}) + {rule.Offset.ToString("G6", Culture)}";
            // The sleeve floor uses percent format, so 0.01 shows as 1.000 percent in the current
            // culture's style.
            Preview = $"{group.Length} left-side assets · {kind}{(IsAverage ? ". Selected sleeve weight >= " + rule.MinimumSelectedWeight.ToString("P3", Culture) + "." : "")}";
            PreviewIsError = false;
        }
        catch (InputException exception)
        {
            Preview = exception.Message;
            PreviewIsError = true;
        }
    }

    /// <summary>
    /// Fields are assigned directly under _refreshing, so there is no per-field preview or dirty
    /// marking. RaiseFields notifies them once, and _dirty is cleared last so a fresh form counts
    /// as unedited.
    /// </summary>
    public void NewRule()
    {
        _refreshing = true;
        try
        {
            _editing = -1;
            // The name is passed explicitly because the caller name here would be NewRule.
            Set(ref _selectedRule, -1, nameof(SelectedRule));
            // With 3 rules the default is "Rule 4"; that name can already be taken, and CommitRule
            // then rejects it.
            _name = "Rule " + (_rules.Count + 1); _enabled = true; _typeIndex = 0;
            _left = SelectionChoices[0]; _right = RightChoices[0];
            _useMinimum = false; _useMaximum = true; _minimum = Format(0); _maximum = Format(1);
            _relationIndex = 0; _multiplier = Format(1); _offset = Format(0);
            _aggregationIndex = 0; _sleeveFloor = Format(0.01);
            _metric = Metrics.Contains("duration_years") ? "duration_years" : Metrics.Count > 0 ? Metrics[0] : null;
        }
        finally { _refreshing = false; }
        RaiseFields(); RefreshPreview(); _dirty = false; Raise(nameof(IsEditingExisting));
    }

    /// <summary>
    /// Opens a rule of the list in the editor. As in NewRule, the fields are assigned inside the
    /// _refreshing block and notified at once, so loading a rule is not an edit. A rule the editor
    /// cannot show (a number outside its ranges, or a selection the catalog refuses) is not opened:
    /// the status says why and a new rule starts instead.
    /// </summary>
    private void LoadRule(int index)
    {
        var rule = _rules[index];
        try
        {
            // Every check and both Choose calls run before any field is touched, so a refused rule
            // leaves the form as it was until NewRule resets it.
            if (rule.Minimum is double minimum) CheckRange(minimum, -1_000_000, 1_000_000);
            if (rule.Maximum is double maximum) CheckRange(maximum, -1_000_000, 1_000_000);
            CheckRange(rule.Multiplier, 0, 1_000);
            CheckRange(rule.Offset, -100, 100);
            CheckRange(rule.MinimumSelectedWeight, 0.000001, 5);
            var left = Choose(SelectionChoices, Catalog, rule.Left);
            var right = rule.Right is null ? RightChoices[0] : Choose(RightChoices, Catalog, rule.Right);
            _refreshing = true;
            try
            {
                _editing = index;
                _name = rule.Name; _enabled = rule.Enabled;
                _typeIndex = rule.Type switch { "metric" => 1, "relationship" => 2, _ => 0 };
                _left = left; _right = right;
                // An empty metric keeps the form's current metric, so switching the type to metric
                // later still shows a column.
                if (rule.Metric.Length > 0) _metric = rule.Metric;
                _aggregationIndex = rule.Aggregation == "selected_average" ? 1 : 0;
                _useMinimum = rule.Minimum is not null; _minimum = Format(rule.Minimum ?? 0);
                _useMaximum = rule.Maximum is not null; _maximum = Format(rule.Maximum ?? 1);
                // An unknown relation text gives IndexOf -1, which maps to index 0 (">=").
                _relationIndex = Math.Max(0, Relations.ToList().IndexOf(rule.Relation));
                _multiplier = Format(rule.Multiplier); _offset = Format(rule.Offset); _sleeveFloor = Format(rule.MinimumSelectedWeight);
            }
            finally { _refreshing = false; }
        }
        catch (InputException exception)
        {
            // NewRule runs first because it resets the form but not Status, so the message set
            // afterwards stays visible.
            NewRule();
            Status = exception.Message;
            return;
        }
        RaiseFields(); RefreshPreview(); _dirty = false; Raise(nameof(IsEditingExisting));
    }

    /// <summary>
    /// Returns false only when the user declines to discard uncommitted edits.
    /// </summary>
    public bool StartNewRule()
    {
        if (_dirty && Confirm?.Invoke("Discard the unadded edits?", "Unapplied rule") == false)
            return false;
        NewRule();
        return true;
    }

    /// <summary>
    /// G6 keeps six significant digits: a stored 0.1234567 loads as "0.123457" and is parsed back
    /// as that value on commit.
    /// </summary>
    static string Format(double value) => value.ToString("G6", Culture);

    /// <summary>
    /// Returns null on success or the validation message. The name check skips the rule being
    /// edited, so keeping its own name is allowed. The 100-rule cap applies only to additions.
    /// </summary>
    public string CommitRule()
    {
        try
        {
            var rule = Draft();
            AllocationRules.Validate(rule, Catalog);
            if (_rules.Where((_, i) => i != _editing).Any(r => r.Name == rule.Name))
                throw new InputException("Choose a unique rule name.");
            if (_editing < 0)
            {
                if (_rules.Count >= 100)
                    throw new InputException("Use at most 100 rules.");
                _rules.Add(rule);
            }
            else
                _rules[_editing] = rule;
            // The form resets to a new rule after each commit; the change is not yet in any
            // workbook, which _listChanged records.
            _dirty = false; _listChanged = true; RefreshList(); NewRule();
            Status = "Rule added. Apply to inputs to update the workbook draft.";
            Raise(nameof(HasUnappliedChanges));
            return null;
        }
        catch (InputException exception) { return exception.Message; }
    }

    public void DeleteRule()
    {
        // Only a rule opened from the list can be deleted; a new draft has nothing to remove.
        if (_editing < 0)
            return;
        _rules.RemoveAt(_editing);
        _dirty = false; _listChanged = true; RefreshList(); NewRule();
        Status = "Rule deleted. Apply to inputs to update the workbook draft.";
        Raise(nameof(HasUnappliedChanges));
    }

    /// <summary>
    /// Rebuilds every display row from _rules. Bounds are formatted invariantly, while the
    /// relationship column uses the current culture.
    /// </summary>
    private void RefreshList()
    {
        _refreshing = true;
        try
        {
            Rules.Clear();
            foreach (var rule in _rules)
            {
                Rules.Add(new(rule.Name, rule.Enabled ? "Yes" : "No", rule.Type, Catalog.Describe(rule.Left),
                    rule.Metric, rule.Aggregation, rule.Minimum?.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    rule.Maximum?.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    rule.Type == "relationship" ? $"{rule.Relation} {rule.Multiplier.ToString("G6", Culture)} × {Catalog.Describe(rule.Right!)} + {rule.Offset.ToString("G6", Culture)}" : ""));
            }
            // Assigned directly, then raised outside the block, so the view clears its selection
            // without the setter opening a rule.
            _selectedRule = -1;
        }
        finally { _refreshing = false; }
        Raise(nameof(SelectedRule));
    }

    public Dictionary<string, SheetData> DraftWorkbook()
    {
        // A new dictionary over the same sheet objects; only the two constraint sheets are
        // replaced.
        var result = new Dictionary<string, SheetData>(_source, StringComparer.Ordinal);
        // The legacy sheet is reduced to its header row because its rules were read into _rules
        // and are written to AdvancedConstraints with the rest.
        result["Constraints"] = new("Constraints", [new object[] { "name", "asset_ids", "min_weight", "max_weight" }]);
        result["AdvancedConstraints"] = AllocationRules.Sheet(_rules);
        return result;
    }

    /// <summary>
    /// Returns null on success or an error message. Applying happens only after validation
    /// succeeds, and AppliedSheets then holds the exact dictionary that was validated.
    /// </summary>
    public async Task<string> CheckAsync(bool apply)
    {
        if (_dirty)
            return "Add / update the edited rule before checking or applying.";
        // The "N" GUID format gives 32 hex digits without hyphens, so each check writes its own
        // file name.
        var temporary = Path.Combine(Path.GetTempPath(), "BratedorMandate_" + Guid.NewGuid().ToString("N") + ".xlsx");
        var draft = DraftWorkbook();
        IsChecking = true;
        try
        {
            // Writing and validating run on the thread pool; ConfigureAwait(true) resumes on the
            // captured context before Status and the change notifications are raised.
            var input = await Task.Run(() =>
            {
                ExcelWorkbook.WriteAtomic(temporary, draft.Values);
                return StudyService.Validate(temporary);
            }).ConfigureAwait(true);
            Status = $"Projection check passed for {input.GroupLimits.Length} linear limits.";
            if (apply)
            {
                AppliedSheets = draft;
                _listChanged = false;
                Raise(nameof(HasUnappliedChanges));
            }
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status = "Review the reported input or constraint errors.";
            return exception.Message;
        }
        finally
        {
            // Deletion failures from IO or access errors are ignored so they cannot replace the
            // check's result; IsChecking is cleared on every path.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            IsChecking = false;
        }
    }

    /// <summary>
    /// The setter path for editable fields. The view is always notified. Outside _refreshing, a
    /// real change marks the form dirty and re-runs the preview. Assigning an equal value does
    /// nothing, so re-typing the same text is not an edit.
    /// </summary>
    void Edit<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Raise(name);
        if (_refreshing)
            return;
        _dirty = true;
        RefreshPreview();
        Raise(nameof(HasUnappliedChanges));
    }

    /// <summary>
    /// Notification-only assignment for state that never counts as a user edit.
    /// </summary>
    void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Raise(name);
    }

    /// <summary>
    /// Must list every property backed by Edit, since bulk loads assign the fields directly and
    /// rely on this to update the view.
    /// </summary>
    void RaiseFields() { foreach (var name in new[] {
            nameof(Name), nameof(Enabled), nameof(TypeIndex), nameof(Left), nameof(Right), nameof(Metric), nameof(AggregationIndex), nameof(UseMinimum),
            nameof(Minimum), nameof(UseMaximum), nameof(Maximum), nameof(RelationIndex), nameof(Multiplier), nameof(Offset), nameof(SleeveFloor) }) Raise(name); }

    private void Raise([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class BratedorAssetFilterModel : INotifyPropertyChanged
{
    readonly List<SelectionTerm> _terms;
    string _column; string _matches = "", _preview = "";
    public ObservableCollection<string> Filters { get; } = [];
    public event PropertyChangedEventHandler PropertyChanged;
    public AssetCatalog Catalog { get; }
    public IReadOnlyList<string> Columns { get; }
    /// <summary>
    /// Values depends on the column, so it is raised with it.
    /// </summary>
    public string Column { get => _column; set { if (_column == value) return; _column = value; Raise(); Raise(nameof(Values)); } }
    public IReadOnlyList<string> Values => _column is null ? [] : Catalog.Values(_column);
    public string Matches
    {
        get => _matches;
        private set { _matches = value; Raise(); }
    }
    public string Preview
    {
        get => _preview;
        private set { _preview = value; Raise(); }
    }
    public IReadOnlyList<SelectionTerm> Terms => _terms;

    public BratedorAssetFilterModel(AssetCatalog catalog, AssetSelection original)
    {
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // The terms are copied into a new list, so editing here does not change the list behind
        // the original selection; a null original starts from All's terms.
        _terms = [.. (original ?? AssetSelection.All).Terms];
        Columns = catalog.Columns;
        _column = Columns.Contains("asset_group") ? "asset_group" : Columns.Count > 0 ? Columns[0] : null;
        Refresh();
    }

    public SelectionTerm Term(int index) => _terms[index];

    /// <summary>
    /// Returns null on success or a message. A valid replace index overwrites that term; an
    /// out-of-range one appends instead.
    /// </summary>
    public string Apply(IReadOnlyCollection<string> values, int? replace = null)
    {
        if (_column is null || values.Count == 0)
            return "Choose at least one value.";
        if (replace is null && _terms.Count >= 12)
            return "Use at most 12 filters.";
        var term = new SelectionTerm(_column, [.. values]);
        if (replace is int index && index >= 0 && index < _terms.Count)
            _terms[index] = term;
        else
            _terms.Add(term);
        Refresh();
        return null;
    }

    public void Remove(int index)
    {
        if (index >= 0 && index < _terms.Count)
        {
            _terms.RemoveAt(index);
            Refresh();
        }
    }

    public void Clear() { _terms.Clear(); Refresh(); }

    /// <summary>
    /// Select is called to validate the combined terms; failure returns the message instead of
    /// throwing.
    /// </summary>
    public (AssetSelection Selection, string Error) Result()
    {
        try
        {
            var selection = new AssetSelection([.. _terms]);
            Catalog.Select(selection);
            return (selection, null);
        }
        catch (InputException exception) { return (null, exception.Message); }
    }

    /// <summary>
    /// Each term is described on its own by wrapping it in a one-term selection. The full selection
    /// then lists matches one per line as "Label [Id]", and three matches preview as "3 assets
    /// selected." followed by the description.
    /// </summary>
    private void Refresh()
    {
        Filters.Clear();
        foreach (var term in _terms)
            Filters.Add(Catalog.Describe(new([term])));
        try
        {
            var selection = new AssetSelection([.. _terms]);
            var group = Catalog.Select(selection);
            Matches = string.Join(Environment.NewLine, group.Select(i => Catalog.Assets[i].Label + " [" + Catalog.Assets[i].Id + "]"));
            Preview = $"{group.Length} assets selected. {Catalog.Describe(selection)}";
        }
        catch (InputException exception)
        {
            Matches = "No matching assets.";
            Preview = exception.Message;
        }
    }

    private void Raise([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
