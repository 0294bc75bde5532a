/*
 * Previews or edits the cashflow schedule of one asset or liability in a run. At construction it
 * reads the owner's valuation source from the run. In generated mode it fills Rows from the
 * calculation engine's projection and makes the grid read-only. In explicit mode it loads clones
 * of the supplied rows for editing. Every added row goes through AddRowInternal, which stamps the
 * owner fields and subscribes to property changes, so each edit re-runs validation and refreshes
 * ValidationText. Rows and Outcome hold the result once Convert, Save or Revert sets DialogResult
 * to true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;

namespace MimeNo;

/// <summary>
/// Professional, scenario-aware cashflow workbench.
///
/// Contractual instruments open as a read-only generated ALM projection.
/// Explicit schedules replace that generated model only after the user deliberately converts the
/// item or saves an already-converted schedule. Clear and Revert actions make the ownership change
/// unmistakable instead of silently deleting hidden cashflows.
/// </summary>
public partial class CashflowSuiteWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Source of the valuation date, key-rate buckets and the asset and liability lists used for
    /// lookup, defaults and validation.
    /// </summary>
    private readonly RunModel _run;
    private readonly string _ownerType;
    private readonly string _ownerId;
    private readonly string _ownerName;
    /// <summary>
    /// Fixed at construction, so the mode never changes while the window is open; converting or
    /// reverting closes the dialog instead.
    /// </summary>
    private readonly bool _isGeneratedMode;
    private string _validationText = string.Empty;
    /// <summary>
    /// Message from the last failed generated projection, or empty when it succeeded; only
    /// UpdateValidationText reads it, in generated mode.
    /// </summary>
    private string _previewError = string.Empty;

    /// <summary>
    /// Grid-bound working set; rows are always fresh clones, so edits never touch the objects
    /// passed in or returned by the engine.
    /// </summary>
    public ObservableCollection<ExplicitCashflowInput> Rows { get; } = new();

    public CashflowSuiteWindow(
        RunModel run,
        string ownerType,
        string ownerId,
        string ownerName,
        IEnumerable<ExplicitCashflowInput> existing)
    {
        InitializeComponent();
        _run = run;
        _ownerType = ownerType;
        _ownerId = ownerId;
        _ownerName = ownerName;
        // Mode comes from the owner's stored valuation source, and an unknown owner falls back to
        // Generated.
        _isGeneratedMode = CashflowSpecificationTypes.IsGenerated(ValuationCashflowSource);
        DataContext = this;

        // In generated mode the existing explicit rows are ignored and only the engine projection
        // is shown.
        if (_isGeneratedMode)
            ReloadGeneratedPreview();
        else
            foreach (ExplicitCashflowInput row in existing)
                AddRowInternal(Clone(row));

        // Runs after the rows are loaded, because the generated-mode status text depends on
        // _previewError and the row count.
        ConfigureMode();
        UpdateValidationText();
    }

    public IReadOnlyList<string> Scenarios => InputCatalog.CashflowScenarioValues;

    /// <summary>
    /// Ordered by FromYears and rebuilt on every access, so it always reflects the run's current
    /// buckets.
    /// </summary>
    public IReadOnlyList<string> BucketNames =>
        _run.KeyRateBuckets
            .OrderBy(x => x.FromYears)
            .Select(x => x.Name)
            .ToList();

    /// <summary>
    /// The leading empty entry lets a row carry no bucket, which is the value non-key-rate rows
    /// use.
    /// </summary>
    public IReadOnlyList<string> BucketNamesWithBlank => new[] { string.Empty }.Concat(BucketNames).ToList();

    public string Header => _isGeneratedMode
        ? $"Generated cashflows — {_ownerName}"
        : $"Explicit cashflow override — {_ownerName}";

    public string IntroText => _isGeneratedMode
        ? "This is a read-only projection from the same instrument model used for valuation. Base, Interest-Up and Interest-Down cashflows are shown where available."
        : "The explicit schedule replaces the generated instrument cashflows for valuation. Base cashflows are required; scenario schedules are optional overrides.";

    public string ModeStatusText => _isGeneratedMode
        ? "Valuation source: Generated. The generated cashflows are used."
        : "Valuation source: Explicit schedule. This schedule replaces the generated cashflows.";

    public string UsageText => _isGeneratedMode
        ? "Use Convert to explicit schedule only when an external or irregular schedule should replace the generated cashflows. Equity, property and opaque growth assets normally use liquidity realisation assumptions rather than contractual cashflows."
        : "Enter one row per payment date. TimeYears is optional and, when positive, takes precedence over PaymentDate. Scenario schedules are needed only when the cashflow amounts themselves change under that scenario.";

    public string ValidationText
    {
        get => _validationText;
        private set { _validationText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValidationText))); }
    }

    public CashflowSuiteOutcome Outcome { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Owner ids match ignoring case; any owner type other than Asset is looked up among the
    /// liabilities, and a missing owner or null source reads as Generated.
    /// </summary>
    private string ValuationCashflowSource =>
        _ownerType.Equals("Asset", StringComparison.OrdinalIgnoreCase)
            ? _run.Assets.FirstOrDefault(x => x.Id.Equals(_ownerId, StringComparison.OrdinalIgnoreCase))?.ValuationCashflowSource ?? "Generated"
            : _run.Liabilities.FirstOrDefault(x => x.Id.Equals(_ownerId, StringComparison.OrdinalIgnoreCase))?.ValuationCashflowSource ?? "Generated";

    private void ConfigureMode()
    {
        GeneratedToolbar.Visibility = _isGeneratedMode ? Visibility.Visible : Visibility.Collapsed;
        ExplicitToolbar.Visibility = _isGeneratedMode ? Visibility.Collapsed : Visibility.Visible;
        SaveButton.Visibility = _isGeneratedMode ? Visibility.Collapsed : Visibility.Visible;
        RevertButton.Visibility = _isGeneratedMode ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Content = _isGeneratedMode ? "Close" : "Cancel";
        CashflowGrid.IsReadOnly = _isGeneratedMode;
        ValidationTextBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            _isGeneratedMode ? "TextFillColorSecondaryBrush" : "SystemFillColorCriticalBrush");
        ModeBanner.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
            _isGeneratedMode ? "SystemFillColorAttentionBackgroundBrush" : "SystemFillColorCautionBackgroundBrush");
    }

    /// <summary>
    /// Rows are cleared before the engine call, so a throwing projection leaves an empty grid with
    /// its message kept for the status line.
    /// </summary>
    private void ReloadGeneratedPreview()
    {
        _previewError = string.Empty;
        ClearRows();
        try
        {
            var engine = new SolvencyCalculationEngine();
            foreach (ExplicitCashflowInput cashflow in engine.BuildGeneratedCashflowSuite(_run, _ownerType, _ownerId))
                AddRowInternal(Clone(cashflow));
        }
        catch (Exception ex)
        {
            _previewError = ex.Message;
        }
    }

    private void RefreshGenerated_Click(object sender, RoutedEventArgs e)
    {
        ReloadGeneratedPreview();
        UpdateValidationText();
    }

    /// <summary>
    /// Only Base rows are taken, sorted by effective time; the scenario previews are deliberately
    /// left behind.
    /// </summary>
    private void ConvertToExplicit_Click(object sender, RoutedEventArgs e)
    {
        var generated = Rows
            .Where(x => x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
            .OrderBy(EffectiveTime)
            .Select(Clone)
            .ToList();
        // An empty Base projection leaves nothing to convert, so the window stays open in
        // generated mode.
        if (generated.Count == 0)
        {
            MessageBox.Show(this,
                "The instrument model does not produce contractual cashflows for this item. For equity, property, opaque funds and other growth assets, use the liquidity/ALM realisation assumptions instead.",
                "No generated contractual cashflows",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this,
                "Convert this item to an explicit schedule?\n\nThe current generated Base cashflows will be copied. Prepayment, call/put exercise, PIK, default/recovery, catastrophe-trigger and securitisation-waterfall behaviour will no longer update automatically. The read-only Interest-Up/Down preview is not copied; add scenario overrides only when the cashflow amounts themselves should differ.\n\nContinue?",
                "Convert to explicit cashflow schedule",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The grid is replaced only after the user confirms, so declining leaves the preview
        // untouched.
        ClearRows();
        foreach (ExplicitCashflowInput cashflow in generated)
        {
            cashflow.Scenario = "Base";
            // Converted rows become plain Base rows with no bucket, whatever the engine supplied.
            cashflow.KeyRateBucket = string.Empty;
            cashflow.Note = $"Converted from the generated model on {DateTime.Now:yyyy-MM-dd HH:mm}. {cashflow.Note}";
            AddRowInternal(cashflow);
        }
        Outcome = CashflowSuiteOutcome.ConvertedToExplicitSchedule;
        // Setting DialogResult closes the window with the converted rows in Rows.
        DialogResult = true;
    }

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        // The new row's TimeYears of 1 makes its effective time 1 whatever PaymentDate says, since
        // positive TimeYears takes precedence.
        AddRowInternal(new ExplicitCashflowInput
        {
            OwnerType = _ownerType,
            OwnerId = _ownerId,
            Scenario = "Base",
            PaymentDate = _run.ValuationDate.AddYears(1),
            TimeYears = 1,
            Amount = 0
        });
        UpdateValidationText();
    }

    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        // A row with several selected cells appears once per cell, hence Distinct; with no cell
        // selection the current or selected item is used.
        var selected = CashflowGrid.SelectedCells.Select(x => x.Item).OfType<ExplicitCashflowInput>().Distinct().ToList();
        if (selected.Count == 0 && (CashflowGrid.CurrentItem as ExplicitCashflowInput ?? CashflowGrid.SelectedItem as ExplicitCashflowInput) is ExplicitCashflowInput current)
            selected.Add(current);
        foreach (ExplicitCashflowInput row in selected)
        {
            // Unsubscribing before removal stops a detached row from triggering validation later.
            row.PropertyChanged -= Row_PropertyChanged;
            Rows.Remove(row);
        }
        UpdateValidationText();
    }

    private void CopyBase_Click(object sender, RoutedEventArgs e)
    {
        // Base is the copy source, so choosing it (or nothing) does nothing.
        if (ScenarioCombo.SelectedItem is not string scenario || scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)) return;
        // Only key-rate scenarios carry a bucket; every other scenario uses the empty bucket.
        string bucket = CashflowScenarios.IsKeyRate(scenario)
            ? BucketCombo.SelectedItem as string ?? string.Empty
            : string.Empty;
        if (CashflowScenarios.IsKeyRate(scenario) && string.IsNullOrWhiteSpace(bucket))
        {
            MessageBox.Show(this, "Choose a key-rate bucket before copying Base.", "Explicit cashflow schedule", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rows already held for the same scenario and bucket are dropped first, so copying twice
        // does not create the duplicate keys ValidateRows rejects.
        foreach (var stale in Rows.Where(x => x.Scenario.Equals(scenario, StringComparison.OrdinalIgnoreCase) &&
                                              x.KeyRateBucket.Equals(bucket, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            stale.PropertyChanged -= Row_PropertyChanged;
            Rows.Remove(stale);
        }

        // The snapshot via ToList is needed because AddRowInternal adds to Rows inside this loop.
        foreach (ExplicitCashflowInput baseRow in Rows.Where(x => x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            ExplicitCashflowInput copy = Clone(baseRow);
            copy.Scenario = scenario;
            copy.KeyRateBucket = bucket;
            copy.Note = "Copied from Base — edit only where scenario cashflows differ";
            AddRowInternal(copy);
        }
        UpdateValidationText();
    }

    private void ClearScenario_Click(object sender, RoutedEventArgs e)
    {
        if (ScenarioCombo.SelectedItem is not string scenario || scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)) return;
        string bucket = CashflowScenarios.IsKeyRate(scenario)
            ? BucketCombo.SelectedItem as string ?? string.Empty
            : string.Empty;
        // Unlike CopyBase, a key-rate scenario with no bucket chosen clears that scenario's rows
        // in every bucket.
        foreach (var row in Rows.Where(x => x.Scenario.Equals(scenario, StringComparison.OrdinalIgnoreCase) &&
                                            (string.IsNullOrEmpty(bucket) || x.KeyRateBucket.Equals(bucket, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            row.PropertyChanged -= Row_PropertyChanged;
            Rows.Remove(row);
        }
        UpdateValidationText();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var errors = ValidateRows();
        if (errors.Count > 0)
        {
            // The status line shows the first three errors; the message box lists all of them.
            ValidationText = string.Join("  ", errors.Take(3));
            MessageBox.Show(this, string.Join(Environment.NewLine, errors), "Explicit cashflow validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Outcome = CashflowSuiteOutcome.SavedExplicitSchedule;
        DialogResult = true;
    }

    private void RevertToGenerated_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Return this item to its generated model and remove the explicit schedule? This cannot be undone after the run is saved.",
                "Return to generated model",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Rows are emptied so the outcome carries no explicit schedule.
        ClearRows();
        Outcome = CashflowSuiteOutcome.RevertedToGeneratedModel;
        DialogResult = true;
    }

    /// <summary>
    /// Returns human-readable errors; generated mode never has any, and an empty grid reports only
    /// one error.
    /// </summary>
    private List<string> ValidateRows()
    {
        var errors = new List<string>();
        if (_isGeneratedMode) return errors;
        if (Rows.Count == 0)
        {
            errors.Add("No explicit cashflows have been entered.");
            return errors;
        }
        if (!Rows.Any(x => x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)))
            errors.Add("An explicit schedule requires at least one Base cashflow row.");

        foreach (ExplicitCashflowInput row in Rows)
        {
            // The scenario must match a catalog value exactly, because list Contains uses default
            // string equality here.
            if (!Scenarios.Contains(row.Scenario)) errors.Add($"Unknown scenario: {row.Scenario}.");
            // A row with neither positive TimeYears nor a date after the valuation date has
            // effective time 0 and fails here.
            if (EffectiveTime(row) <= 0d) errors.Add("Each cashflow needs positive TimeYears or a payment date after the valuation date.");
            if (CashflowScenarios.IsKeyRate(row.Scenario) && !BucketNames.Contains(row.KeyRateBucket))
                errors.Add("Key-rate scenario rows require a valid key-rate bucket.");
        }

        // Rows clash when scenario, bucket and effective time rounded to 8 decimals agree,
        // ignoring case; two Base rows with TimeYears 2 and no bucket both key as Base||2. Groups
        // at time 0 are skipped because rule 281 already reports them.
        var duplicateKeys = Rows
            .GroupBy(x => $"{x.Scenario}|{x.KeyRateBucket}|{Math.Round(EffectiveTime(x), 8)}", StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1 && EffectiveTime(g.First()) > 0d)
            .Take(3)
            .ToList();
        if (duplicateKeys.Count > 0)
            errors.Add("Duplicate scenario / bucket / payment-time keys exist; combine them into one total cashflow row per time point.");

        // Distinct collapses the per-row messages repeated across many rows into one entry each.
        return errors.Distinct().ToList();
    }

    /// <summary>
    /// Positive TimeYears wins; otherwise the day difference from the valuation date is divided by
    /// 365.25 and floored at 0. A payment 730 days after valuation gives 730 / 365.25 ≈ 1.99863; a
    /// missing date gives 0.
    /// </summary>
    private double EffectiveTime(ExplicitCashflowInput row)
    {
        if (row.TimeYears > 0d) return row.TimeYears;
        if (!row.PaymentDate.HasValue) return 0d;
        return Math.Max(0d, (row.PaymentDate.Value.Date - _run.ValuationDate.Date).TotalDays / 365.25);
    }

    /// <summary>
    /// Owner fields are overwritten so every row belongs to this window's owner, whatever the
    /// source row said.
    /// </summary>
    private void AddRowInternal(ExplicitCashflowInput row)
    {
        row.OwnerType = _ownerType;
        row.OwnerId = _ownerId;
        // Removing before adding keeps exactly one handler per row, even if the row was already
        // subscribed.
        row.PropertyChanged -= Row_PropertyChanged;
        row.PropertyChanged += Row_PropertyChanged;
        Rows.Add(row);
    }

    /// <summary>
    /// Detaches every handler before clearing, matching the per-row removals in the delete and
    /// clear actions.
    /// </summary>
    private void ClearRows()
    {
        foreach (ExplicitCashflowInput row in Rows)
            row.PropertyChanged -= Row_PropertyChanged;
        Rows.Clear();
    }

    /// <summary>
    /// Any property edit on any row re-validates the whole schedule.
    /// </summary>
    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateValidationText();

    /// <summary>
    /// Generated mode reports the preview state (failure, empty or row count); explicit mode shows
    /// the first two validation errors or a row count when valid.
    /// </summary>
    private void UpdateValidationText()
    {
        if (_isGeneratedMode)
        {
            if (!string.IsNullOrWhiteSpace(_previewError))
                ValidationText = "Generated preview failed: " + _previewError;
            else if (Rows.Count == 0)
                ValidationText = "The instrument model has no contractual cashflow schedule for this item.";
            else
                ValidationText = $"Read-only generated projection — {Rows.Count} row(s) across Base and interest scenarios.";
            return;
        }
        List<string> errors = ValidateRows();
        ValidationText = errors.Count == 0
            ? $"Valid explicit cashflow schedule — {Rows.Count} row(s)."
            : string.Join("  ", errors.Take(2));
    }

    /// <summary>
    /// Copies the eight settable fields into a new instance, so later edits to the copy never reach
    /// the source row.
    /// </summary>
    private static ExplicitCashflowInput Clone(ExplicitCashflowInput x) => new()
    {
        OwnerType = x.OwnerType,
        OwnerId = x.OwnerId,
        Scenario = x.Scenario,
        KeyRateBucket = x.KeyRateBucket,
        PaymentDate = x.PaymentDate,
        TimeYears = x.TimeYears,
        Amount = x.Amount,
        Note = x.Note
    };
}
