/*
 * Part of the main window's view model. Switching a regulatory regime on or off (LAGIC, LICAT,
 * MCT, C-ROSS) stores the flag in the run's settings and clears sensitivity and projection
 * results. It then either recalculates only that regime against the last calculation package or
 * blanks that regime's results. Regime results are copied from engine packages into bound
 * collections, and any change to `_lastCalculationPackage` drops the cached explanation context. A
 * stack of busy scopes drives the busy title, a delayed overlay and timing estimates.
 * `RunLongWork` runs heavy work on the thread pool while a nested dispatcher frame keeps the
 * window responsive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.Explanations;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Created on first use by StartBusyTimer; its first tick comes after BusyOverlayDelay and
    /// later ticks come every second.
    /// </summary>
    private DispatcherTimer? _busyTimer;
    /// <summary>
    /// Created lazily by the BusyTimings getter, so it reflects RunLongWorkInBackground as it stood
    /// at first access.
    /// </summary>
    private BusyTimings? _busyTimings;
    private bool _isBusyOverlayVisible;
    private readonly IRegimeActivationService _regimeActivationService;
    /// <summary>
    /// While true, the regime toggle setters only store the flag and clear sensitivity and
    /// projection results; they skip InvalidateRegimeActivation and skip recalculating or clearing
    /// the regime's results.
    /// </summary>
    private bool _deferRegimeRecalculation;
    private bool _isRegimeActivationInProgress;
    private int _regimeActivationVersion;
    private BermudaSbaResultPackage? _latestBermudaSbaResult;
    /// <summary>
    /// The shared calculation that regime-only recalculations write into and that explanations
    /// read; null means no shared balance sheet exists yet, and a non-null ScenarioRun marks a
    /// scenario result.
    /// </summary>
    private CalculationPackage? _lastCalculationPackage;
    /// <summary>
    /// Cache behind ExplanationContext, reset by InvalidateExplanations whenever a regime package
    /// in _lastCalculationPackage is replaced.
    /// </summary>
    private ExplanationContext? _explanationContext;
    /// <summary>
    /// Passed into each new ExplanationContext alongside the last calculation package.
    /// </summary>
    private BermudaSbaResultPackage? _explanationSbaResult;
    private bool _isScenarioCalculationInProgress;
    private bool _isImportInProgress;
    private int _scenarioCalculationVersion;
    private bool _isSensitivityCalculationInProgress;
    private int _sensitivityCalculationVersion;
    private bool _isProjectionCalculationInProgress;
    private double _projectionProgressValue;
    private double _projectionWorkProgressValue;
    private System.DateTime _projectionStartedAt;
    private readonly System.Windows.Threading.DispatcherTimer _projectionElapsedTimer;
    private int _projectionCalculationVersion;
    private System.Threading.CancellationTokenSource? _projectionCancellation;
    private System.Threading.Tasks.Task? _projectionWorker;
    private string? _projectionBatchInputsJson;
    private bool _projectionEngineFailed;
    private int _recalculationVersion;
    private bool _isRecalculationInProgress;
    private string? _savedInputFingerprint;
    private bool _isSecuritisationRecalculationRequired;
    private TailoredMarketStressInput _selectedTailoredMarketStress;
    private bool _statusIsError;

    public const string ProjectionClearedNotice = "Inputs changed — projection results cleared; run the projection again.";
    public const string ProjectionStoppedNotice = "Inputs changed while the projection was running — the projection was stopped and its results cleared; run the projection again.";
    public const string ProjectionRecalculatedNotice = "Projection results cleared because the balance sheet was recalculated; run the projection again.";

    private int _inlineRecalculations;
    private bool _recalculationRequestedMeanwhile;

    public const string MarketOriginCurveData = "Curve data workbook";
    public const string MarketOriginRun = "This run's market swap curves";

    private RegulatoryCurveBuildView _bermudaCurveBuild;
    private RegulatoryCurveBuildView _licatCurveBuild;
    private RegulatoryCurveBuildView _mctCurveBuild;
    private RegulatoryCurveBuildView _naicCurveBuild;
    private RegulatoryCurveBuildView _crossCurveBuild;
    private RegulatoryCurveBuildView _lagicCurveBuild;
    private RegulatoryCurveBuildView _hkRbcCurveBuild;
    private RegulatoryCurveBuildView _sgRbcCurveBuild;
    private RegulatoryCurveBuildView _sstCurveBuild;
    private RegulatoryCurveBuildView _samCurveBuild;
    private CurveBuildCurveComparison? _selectedCurveBuildCurve;

    public const string NoPositionsCurveNote = "No input workbook is open, so nothing was recalculated. The curve data belongs to the run: open the input workbook first, then load the curve data into it (or name the curve data workbook in its Settings, CurveDataWorkbook).";

    private bool _persistRegimeDefaults;
    private RegimeDefaultOutcome _lastRegimeDefaultOutcome;
    private CancellationTokenSource? _sensitivityCancellation;
    private double _sensitivityProgressValue;
    private string? _sensitivitySnapshotJson;
    private bool _isSensitivityResultStale;
    private Task? _sensitivityWorker;

    /// <summary>
    /// What the explanation windows explain: the current run and its last calculation (with the
    /// SBA result the Bermuda figures used), built on first use after each calculation; null before
    /// any.
    /// </summary>
    public ExplanationContext? ExplanationContext => _lastCalculationPackage is null
        ? null
        : _explanationContext ??= new ExplanationContext(_run, _lastCalculationPackage, _explanationSbaResult, _engine);

    /// <summary>Drops the explanation context, so the next explanation is built from the new results.</summary>
    private void InvalidateExplanations() => _explanationContext = null;

    /// <summary>
    /// Toggles Australia LAGIC; the getter reads false when the run has no regulatory settings at
    /// all.
    /// </summary>
    public bool LagicEnabled
    {
        get => _run.RegulatoryCalculations?.AustraliaLagic ?? false;
        set
        {
            // Settings are created before the comparison so the flag can be stored even on a run
            // that had none.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.AustraliaLagic == value)
            {
                // Setting the current value again does nothing, so no results are cleared and
                // nothing is recalculated.
                return;
            }

            // Regime activation is invalidated before the flag changes, and only when not
            // deferred.
            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }

            _run.RegulatoryCalculations.AustraliaLagic = value;
            // These three run even when recalculation is deferred, so any toggle discards
            // sensitivity results, their run selection and projection results.
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(LagicEnabled));
            // The status text is computed from LagicEnabled, so it is raised together with it.
            RaisePropertyChanged(nameof(LagicSectionStatus));
            // Turning on recalculates LAGIC (or everything, see RecalculateLagicOnly); turning off
            // empties the LAGIC results and stores the empty package in the last calculation.
            if (!_deferRegimeRecalculation)
            {
                if (value)
                {
                    RecalculateLagicOnly();
                }
                else
                {
                    ClearLagicResults();
                }
            }
        }
    }

    /// <summary>
    /// Switches between two fixed texts on LagicEnabled; the setter raises its change.
    /// </summary>
    public string LagicSectionStatus => LagicEnabled
        ? "Australia LAGIC enabled — calculated from the shared valuation, the LAGIC_ columns on the Assets list and its derivative and financing details and on the Liabilities list, the LAGIC tab (settings, items, factor overrides) and the built-in APRA factors of GPS 110–118 (general insurers, Level 1) or LPS 110–118 (life companies, by statutory fund). Blank values use documented defaults, each listed under LAGIC checks."
        : "Australia LAGIC is switched off on the Overview page — shared valuation remains active and LAGIC calculations are skipped.";

    /// <summary>
    /// On base results the inner note is empty; ResultsScenarioNote receives the scenario text only
    /// when IsScenarioResult is true.
    /// </summary>
    public string LagicScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "The prescribed capital amount and the capital base are recalculated on the scenario balance sheet. Amounts entered on the LAGIC tab (capital instruments, deductions, concentration and stress items) stay as entered."
        : string.Empty);

    /// <summary>
    /// The setter also raises LagicIsLife and LagicIsGeneral, because both read
    /// _lagicSummary.CompanyType.
    /// </summary>
    public LagicSummary LagicSummary
    {
        get => _lagicSummary;
        private set
        {
            _lagicSummary = value;
            RaisePropertyChanged(nameof(LagicSummary));
            RaisePropertyChanged(nameof(LagicIsLife));
            RaisePropertyChanged(nameof(LagicIsGeneral));
        }
    }

    /// <summary>
    /// Case-insensitive match, so "life" and "LIFE" both count; a null or other company type makes
    /// both LagicIsLife and LagicIsGeneral false.
    /// </summary>
    public bool LagicIsLife => string.Equals(_lagicSummary.CompanyType,
        "Life", StringComparison.OrdinalIgnoreCase);
    public bool LagicIsGeneral => string.Equals(_lagicSummary.CompanyType,
        "General", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Raised by PublishLagic after LagicClassResults is refilled, since the collection change
    /// alone does not notify this property.
    /// </summary>
    public bool LagicHasClasses => LagicClassResults.Count > 0;

    /// <summary>
    /// Replaced as a whole by RefreshLagicParameters, which detaches the old sections first.
    /// </summary>
    public IReadOnlyList<RegimeParameterSection> LagicParameterSections
    {
        get => _lagicParameterSections;
        private set
        {
            _lagicParameterSections = value;
            RaisePropertyChanged(nameof(LagicParameterSections));
        }
    }

    /// <summary>
    /// Pushes one LAGIC package into every bound LAGIC collection and the summary; used for real
    /// results and, with an empty package, for clearing the display.
    /// </summary>
    private void PublishLagic(LagicCalculationPackage lagic)
    {
        LagicSummary = lagic.Summary;
        // Factors fall back to an empty list when the package has none; the other lists are passed
        // through as the package holds them.
        ReplaceCollection(_lagicFactorsUsed, lagic.Factors ?? new List<CanadaFactorUsed>());
        ReplaceCollection(LagicAssetCharges, lagic.Assets);
        ReplaceCollection(LagicLiabilityCharges, lagic.Liabilities);
        ReplaceCollection(LagicDerivativeCharges, lagic.Derivatives);
        ReplaceCollection(LagicSftCharges, lagic.SecuritiesFinancingTransactions);
        ReplaceCollection(LagicFundResults, lagic.Funds);
        ReplaceCollection(LagicStressResults, lagic.Stresses);
        ReplaceCollection(LagicClassResults, lagic.Classes);
        ReplaceCollection(LagicCurrencyPositions, lagic.CurrencyPositions);
        ReplaceCollection(LagicConcentrationResults, lagic.Concentrations);
        ReplaceCollection(LagicComponentResults, lagic.Components);
        ReplaceCollection(LagicCapitalLineResults, lagic.CapitalLines);
        ReplaceCollection(LagicCoverageIssues, lagic.CoverageIssues);
        RaisePropertyChanged(nameof(LagicHasClasses));
    }

    /// <summary>
    /// A calculation without LAGIC output is published as an empty package, which blanks the LAGIC
    /// tab instead of leaving stale figures.
    /// </summary>
    private void ApplyLagicResults(CalculationPackage package) =>
        PublishLagic(package.Lagic ?? new LagicCalculationPackage());

    /// <summary>
    /// Clears only what is displayed; unlike ClearLagicResults it leaves _lastCalculationPackage
    /// untouched and sets no status.
    /// </summary>
    private void ClearLagicOutputs() => PublishLagic(new LagicCalculationPackage());

    /// <summary>
    /// Stores the new LAGIC package in the shared calculation before publishing, so explanations
    /// built afterwards see it; requires a prior calculation.
    /// </summary>
    private void ApplyLagicPackage(LagicCalculationPackage lagic)
    {
        if (_lastCalculationPackage is null)
        {
            throw new InvalidOperationException("No shared balance sheet is available.");
        }
        _lastCalculationPackage.Lagic = lagic;
        InvalidateExplanations();
        PublishLagic(lagic);
    }

    /// <summary>
    /// Writes an empty package into the last calculation when one exists, so explanations no longer
    /// show LAGIC figures, then blanks the display.
    /// </summary>
    private void ClearLagicResults()
    {
        InvalidateExplanations();
        var package = new LagicCalculationPackage();
        if (_lastCalculationPackage is not null)
        {
            _lastCalculationPackage.Lagic = package;
        }
        PublishLagic(package);
        Status = "Australia LAGIC overlay disabled.";
    }

    /// <summary>
    /// Shortcut that recalculates only LAGIC on the existing shared valuation; with no calculation
    /// yet, or when the last one was a scenario run, it falls back to a full Recalculate.
    /// </summary>
    private void RecalculateLagicOnly()
    {
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            Recalculate();
            return;
        }
        try
        {
            // If CalculateLagic throws, ApplyLagicPackage is never reached and the previous LAGIC
            // results stay in place; only the status shows the error.
            ApplyLagicPackage(_engine.CalculateLagic(Snapshot(), _lastCalculationPackage));
            // The time uses the current culture's long time pattern.
            Status = WithProjectionNotice($"Australia LAGIC calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            Status = "Australia LAGIC calculation error: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies the run's LAGIC input lists into new editable collections, creating LagicInputs on
    /// the run when absent; a null list becomes an empty collection, and factors-used is emptied.
    /// </summary>
    private void LoadLagicParameterLists()
    {
        var lagic = _run.Lagic ??= new LagicInputs();
        // Each call builds new collection objects, so sections built over the old ones must be
        // rebuilt through RefreshLagicParameters to see them.
        _lagicFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(
            lagic.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
        _lagicAssetLines = new ObservableCollection<LagicAssetLineInput>(
            lagic.Assets ?? new List<LagicAssetLineInput>());
        _lagicLiabilityLines = new ObservableCollection<LagicLiabilityLineInput>(
            lagic.Liabilities ?? new List<LagicLiabilityLineInput>());
        _lagicTradeLines = new ObservableCollection<LagicTradeLineInput>(
            lagic.Trades ?? new List<LagicTradeLineInput>());
        _lagicFactorsUsed.Clear();
    }

    /// <summary>
    /// Reverse of LoadLagicParameterLists: edits made in the bound collections reach the run only
    /// when this copies them back as new lists.
    /// </summary>
    private void WriteLagicParameterLists()
    {
        var lagic = _run.Lagic ??= new LagicInputs();
        lagic.FactorOverrides = _lagicFactorOverrides.ToList();
        lagic.Assets = _lagicAssetLines.ToList();
        lagic.Liabilities = _lagicLiabilityLines.ToList();
        lagic.Trades = _lagicTradeLines.ToList();
    }

    /// <summary>
    /// Rebuilds the LAGIC parameter sections over the current editable collections; old sections
    /// are detached first so they stop reacting to the collections they were bound to.
    /// </summary>
    private void RefreshLagicParameters(RunModel run)
    {
        foreach (var section in _lagicParameterSections)
        {
            section.Detach();
        }
        // The LAGIC sections reuse the Canadian parameter-list shape, with an empty region list in
        // the first slot.
        LagicParameterSections = RegimeParameterCatalog.Lagic(
            run,
            new CanadaParameterLists(
                new List<LicatRegionInput>(),
                _lagicFactorOverrides,
                _lagicAssetLines,
                _lagicLiabilityLines,
                _lagicTradeLines),
            _lagicFactorsUsed);
    }

    /// <summary>
    /// Chooses both whether RunLongWork uses the thread pool and whether the busy overlay timer
    /// runs; it also picks the timing file path on first access to BusyTimings.
    /// </summary>
    public bool RunLongWorkInBackground { get; set; }

    public BusyTimings BusyTimings
    {
        // Background mode stores timings at BusyTimings.DefaultPath; otherwise the path is null.
        get => _busyTimings ??= new BusyTimings(RunLongWorkInBackground ? BusyTimings.DefaultPath : null);
        // Null is rejected so the lazy getter never has to rebuild a replaced instance.
        set => _busyTimings = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// True while any busy scope is open, including nested ones.
    /// </summary>
    public bool IsBusy => _busyScopes.Count > 0;

    public bool IsBusyOverlayVisible
    {
        get => _isBusyOverlayVisible;
        private set => SetProperty(ref _isBusyOverlayVisible, value, nameof(IsBusyOverlayVisible));
    }

    /// <summary>
    /// Title and detail come from the most recently opened scope, so a nested step's text replaces
    /// the outer one until it ends.
    /// </summary>
    public string BusyTitle => _busyScopes.Count != 0 ? _busyScopes[^1].Title : string.Empty;

    public string BusyDetail => _busyScopes.Count != 0 ? _busyScopes[^1].Detail : string.Empty;

    public string BusyTimingText
    {
        get => _busyTimingText;
        private set => SetProperty(ref _busyTimingText, value, nameof(BusyTimingText));
    }

    /// <summary>
    /// Used as the default size of a busy scope, which BusyTimings uses to scale its estimates.
    /// </summary>
    public int PositionCount =>
        Assets.Count + Liabilities.Count + Derivatives.Count + SecuritiesFinancingTransactions.Count;

    /// <summary>
    /// Opens a busy scope. Only the first scope of a nesting estimates time, resets the timing
    /// text, starts the overlay timer and raises IsBusy; nested scopes only change the title and
    /// detail.
    /// </summary>
    public BusyScope BeginBusy(string key, string title, string? detail = null, int? size = null)
    {
        var scope = new BusyScope(this, key, title, detail ?? string.Empty, size ?? PositionCount);
        _busyScopes.Add(scope);
        if (_busyScopes.Count == 1)
        {
            scope.Estimate = BusyTimings.Estimate(key, scope.Size);
            BusyTimingText = BusyTimings.TimingText(TimeSpan.Zero, scope.Estimate);
            StartBusyTimer();
            RaisePropertyChanged(nameof(IsBusy));
        }
        RaiseBusyTextChanged();
        return scope;
    }

    /// <summary>
    /// Closes a scope; a scope that is no longer in the list (already ended) returns at once, so
    /// ending twice is harmless.
    /// </summary>
    private void EndBusy(BusyScope scope)
    {
        if (!_busyScopes.Remove(scope))
        {
            return;
        }
        // Timing is recorded only for a completed scope whose removal empties the list; a scope
        // ended after an exception, without Complete, records nothing.
        if (scope.Completed && _busyScopes.Count == 0)
        {
            BusyTimings.Record(scope.Key, scope.Elapsed.TotalSeconds, scope.Size);
        }
        // When the last scope ends, the timer stops and the overlay and timing text are cleared
        // even if the overlay never appeared.
        if (_busyScopes.Count == 0)
        {
            _busyTimer?.Stop();
            IsBusyOverlayVisible = false;
            BusyTimingText = string.Empty;
            RaisePropertyChanged(nameof(IsBusy));
        }
        RaiseBusyTextChanged();
    }

    private void RaiseBusyTextChanged()
    {
        RaisePropertyChanged(nameof(BusyTitle));
        RaisePropertyChanged(nameof(BusyDetail));
    }

    /// <summary>
    /// Does nothing in foreground mode, so no overlay ever appears there; otherwise the timer is
    /// created once and restarted at the initial delay.
    /// </summary>
    private void StartBusyTimer()
    {
        if (!RunLongWorkInBackground)
        {
            return;
        }
        if (_busyTimer is null)
        {
            _busyTimer = new DispatcherTimer(DispatcherPriority.Normal);
            _busyTimer.Tick += BusyTimer_Tick;
        }
        // The first tick waits BusyOverlayDelay, so work that ends sooner never shows the overlay.
        _busyTimer.Interval = BusyOverlayDelay;
        _busyTimer.Start();
    }

    /// <summary>
    /// On the first tick with work still open, the overlay appears and the interval drops to one
    /// second; every tick refreshes the timing text from the outermost scope's elapsed time and
    /// estimate.
    /// </summary>
    private void BusyTimer_Tick(object? sender, EventArgs e)
    {
        // A tick arriving after the last scope ended just stops the timer.
        if (_busyScopes.Count == 0)
        {
            _busyTimer?.Stop();
            return;
        }
        if (!IsBusyOverlayVisible)
        {
            IsBusyOverlayVisible = true;
            if (_busyTimer is not null)
            {
                _busyTimer.Interval = TimeSpan.FromSeconds(1);
            }
        }
        var outer = _busyScopes[0];
        BusyTimingText = BusyTimings.TimingText(outer.Elapsed, outer.Estimate);
    }

    /// <summary>
    /// Runs work inside a busy scope and returns its result.
    /// </summary>
    internal T RunLongWork<T>(string key, string title, Func<T> work, string? detail = null)
    {
        using var scope = BeginBusy(key, title, detail);
        // Without background mode, or on a thread with no dispatcher, the work runs inline and
        // blocks the caller.
        if (!RunLongWorkInBackground || Dispatcher.FromThread(Thread.CurrentThread) is null)
        {
            var direct = work();
            scope.Complete();
            return direct;
        }

        // The work runs on the thread pool while this thread pumps a nested dispatcher frame, so
        // the window keeps repainting and handling input; other UI handlers can run during the
        // work.
        var task = Task.Run(work);
        // A task that already finished skips the frame entirely.
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the pool thread as the task ends and sets the frame's
            // Continue flag to false, letting PushFrame return.
            task.ContinueWith(
                _ => frame.Continue = false,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            try
            {
                Dispatcher.PushFrame(frame);
            }
            catch (InvalidOperationException)
            {
                // If the dispatcher refuses a nested frame, the thread blocks on the task instead.
                task.Wait();
            }
        }

        // GetResult rethrows the work's own exception rather than an AggregateException; Complete
        // is then skipped, so no timing is recorded for a failed run.
        var result = task.GetAwaiter().GetResult();
        scope.Complete();
        return result;
    }

    /// <summary>
    /// Adapts an action to the generic overload by returning null.
    /// </summary>
    internal void RunLongWork(string key, string title, Action work, string? detail = null) =>
        RunLongWork<object?>(key, title, () =>
        {
            work();
            return null;
        }, detail);

    internal void ReportCloseWhileBusy()
    {
        // Trailing ellipses and periods are trimmed so the sentence reads cleanly:
        // "Recalculating…" gives "Still working: Recalculating. Close the window again when it has
        // finished."
        Status = "Still working: " + BusyTitle.TrimEnd('…', '.') + ". Close the window again when it has finished.";
    }

    /// <summary>
    /// Same toggle pattern as LagicEnabled, with LICAT recalculated through
    /// RecalculateCanadaOnly(true).
    /// </summary>
    public bool LicatEnabled
    {
        get => _run.RegulatoryCalculations?.CanadaLicat ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.CanadaLicat == value)
            {
                return;
            }

            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }

            _run.RegulatoryCalculations.CanadaLicat = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(LicatEnabled));
            RaisePropertyChanged(nameof(LicatSectionStatus));
            if (!_deferRegimeRecalculation)
            {
                if (value)
                {
                    RecalculateCanadaOnly(true);
                }
                else
                {
                    ClearLicatResults();
                }
            }
        }
    }

    /// <summary>
    /// Same toggle pattern as LicatEnabled, with MCT recalculated through
    /// RecalculateCanadaOnly(false).
    /// </summary>
    public bool MctEnabled
    {
        get => _run.RegulatoryCalculations?.CanadaMct ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.CanadaMct == value)
            {
                return;
            }

            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }

            _run.RegulatoryCalculations.CanadaMct = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(MctEnabled));
            RaisePropertyChanged(nameof(MctSectionStatus));
            if (!_deferRegimeRecalculation)
            {
                if (value)
                {
                    RecalculateCanadaOnly(false);
                }
                else
                {
                    ClearMctResults();
                }
            }
        }
    }

    /// <summary>
    /// Fixed texts chosen by LicatEnabled and raised by its setter.
    /// </summary>
    public string LicatSectionStatus => LicatEnabled
        ? "Canada LICAT 2025 enabled — calculated from the shared valuation, the LICAT_ columns on the Assets list and its derivative and financing details and on the Liabilities list, the LICAT tab (capital items, regions, factor overrides) and the built-in LICAT 2025 factors. Blank values use documented defaults, each listed under LICAT checks."
        : "Canada LICAT is switched off on the Overview page — shared valuation remains active and LICAT calculations are skipped.";

    /// <summary>
    /// Fixed texts chosen by MctEnabled and raised by its setter.
    /// </summary>
    public string MctSectionStatus => MctEnabled
        ? "Canada MCT enabled — calculated from the shared valuation, the MCT_ columns on the Assets list and its derivative and financing details and on the Liabilities list, the MCT tab (capital items, factor overrides) and the built-in MCT factors. Life business is outside the MCT. Blank values use documented defaults, each listed under MCT checks."
        : "Canada MCT is switched off on the Overview page — shared valuation remains active and MCT calculations are skipped.";

    /// <summary>
    /// On base results the inner note is empty; the scenario text is passed only when
    /// IsScenarioResult is true.
    /// </summary>
    public string LicatScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "The requirement and available capital are recalculated on the scenario balance sheet. Amounts entered on the LICAT tab (capital instruments, deductions, operational-risk volumes) stay as entered."
        : string.Empty);

    /// <summary>
    /// On base results the inner note is empty; the scenario text is passed only when
    /// IsScenarioResult is true.
    /// </summary>
    public string MctScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "The minimum capital required and capital available are recalculated on the scenario balance sheet. Amounts entered on the MCT tab (capital instruments, deductions, earthquake and premium volumes) stay as entered."
        : string.Empty);

    /// <summary>
    /// Raised on replacement only; the summary object itself does not notify.
    /// </summary>
    public LicatSummary LicatSummary
    {
        get => _licatSummary;
        private set
        {
            _licatSummary = value;
            RaisePropertyChanged(nameof(LicatSummary));
        }
    }

    public MctSummary MctSummary
    {
        get => _mctSummary;
        private set
        {
            _mctSummary = value;
            RaisePropertyChanged(nameof(MctSummary));
        }
    }

    /// <summary>
    /// Publishes LICAT and MCT together from a full calculation; unlike LAGIC there is no empty
    /// fallback, so both packages are used as the calculation holds them.
    /// </summary>
    private void ApplyCanadaResults(CalculationPackage package)
    {
        PublishLicat(package.Licat);
        PublishMct(package.Mct);
    }

    /// <summary>
    /// Passes only the LICAT package to the shared Canadian factors publisher, with null in the MCT
    /// slot.
    /// </summary>
    private void PublishLicat(LicatCalculationPackage licat)
    {
        LicatSummary = licat.Summary;
        PublishCanadaFactors(licat, null);
        ReplaceCollection(LicatAssetCharges, licat.Assets);
        ReplaceCollection(LicatLiabilityCharges, licat.Liabilities);
        ReplaceCollection(LicatDerivativeCharges, licat.Derivatives);
        ReplaceCollection(LicatSftCharges, licat.SecuritiesFinancingTransactions);
        ReplaceCollection(LicatRegionResults, licat.Regions);
        ReplaceCollection(LicatInterestScenarioResults, licat.InterestScenarios);
        ReplaceCollection(LicatCurrencyPositions, licat.CurrencyPositions);
        ReplaceCollection(LicatComponentResults, licat.Components);
        ReplaceCollection(LicatCapitalLineResults, licat.CapitalLines);
        ReplaceCollection(LicatOperationalRiskLineResults, licat.OperationalRiskLines);
        ReplaceCollection(LicatCoverageIssues, licat.CoverageIssues);
    }

    /// <summary>
    /// Mirror of PublishLicat, passing null in the LICAT slot of the factors publisher.
    /// </summary>
    private void PublishMct(MctCalculationPackage mct)
    {
        MctSummary = mct.Summary;
        PublishCanadaFactors(null, mct);
        ReplaceCollection(MctAssetCharges, mct.Assets);
        ReplaceCollection(MctLiabilityCharges, mct.Liabilities);
        ReplaceCollection(MctDerivativeCharges, mct.Derivatives);
        ReplaceCollection(MctSftCharges, mct.SecuritiesFinancingTransactions);
        ReplaceCollection(MctCurrencyPositions, mct.CurrencyPositions);
        ReplaceCollection(MctComponentResults, mct.Components);
        ReplaceCollection(MctCapitalLineResults, mct.CapitalLines);
        ReplaceCollection(MctOperationalRiskLineResults, mct.OperationalRiskLines);
        ReplaceCollection(MctCoverageIssues, mct.CoverageIssues);
    }

    /// <summary>
    /// Blanks both Canadian displays without touching _lastCalculationPackage.
    /// </summary>
    private void ClearCanadaOutputs()
    {
        PublishLicat(new LicatCalculationPackage());
        PublishMct(new MctCalculationPackage());
    }

    /// <summary>
    /// Stores the LICAT package in the shared calculation, drops cached explanations, then
    /// publishes; requires a prior calculation.
    /// </summary>
    private void ApplyLicatPackage(LicatCalculationPackage licat)
    {
        if (_lastCalculationPackage is null)
        {
            throw new InvalidOperationException("No shared balance sheet is available.");
        }
        _lastCalculationPackage.Licat = licat;
        InvalidateExplanations();
        PublishLicat(licat);
    }

    /// <summary>
    /// Stores the MCT package in the shared calculation, drops cached explanations, then publishes;
    /// requires a prior calculation.
    /// </summary>
    private void ApplyMctPackage(MctCalculationPackage mct)
    {
        if (_lastCalculationPackage is null)
        {
            throw new InvalidOperationException("No shared balance sheet is available.");
        }
        _lastCalculationPackage.Mct = mct;
        InvalidateExplanations();
        PublishMct(mct);
    }

    /// <summary>
    /// Writes an empty LICAT package into the last calculation when one exists, then blanks the
    /// display.
    /// </summary>
    private void ClearLicatResults()
    {
        InvalidateExplanations();
        var package = new LicatCalculationPackage();
        if (_lastCalculationPackage is not null)
        {
            _lastCalculationPackage.Licat = package;
        }
        PublishLicat(package);
        Status = "Canada LICAT overlay disabled.";
    }

    /// <summary>
    /// Writes an empty MCT package into the last calculation when one exists, then blanks the
    /// display.
    /// </summary>
    private void ClearMctResults()
    {
        InvalidateExplanations();
        var package = new MctCalculationPackage();
        if (_lastCalculationPackage is not null)
        {
            _lastCalculationPackage.Mct = package;
        }
        PublishMct(package);
        Status = "Canada MCT overlay disabled.";
    }

    /// <summary>
    /// The flag picks the regime: true for LICAT, false for MCT. With no calculation yet, or a
    /// scenario result, it runs a full Recalculate instead; otherwise only that regime is
    /// recalculated on the shared valuation.
    /// </summary>
    private void RecalculateCanadaOnly(bool licat)
    {
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            Recalculate();
            return;
        }
        var regime = licat ? "Canada LICAT" : "Canada MCT";
        try
        {
            if (licat)
            {
                ApplyLicatPackage(_engine.CalculateLicat(Snapshot(), _lastCalculationPackage));
            }
            else
            {
                ApplyMctPackage(_engine.CalculateMct(Snapshot(), _lastCalculationPackage));
            }
            Status = WithProjectionNotice($"{regime} calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            Status = regime + " calculation error: " + ex.Message;
        }
    }

    /// <summary>
    /// Same toggle pattern as LagicEnabled, with C-ROSS recalculated through RecalculateCrossOnly
    /// and cleared through ClearCrossResults.
    /// </summary>
    public bool CrossEnabled
    {
        get => _run.RegulatoryCalculations?.ChinaCross ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.ChinaCross == value)
            {
                return;
            }

            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }

            _run.RegulatoryCalculations.ChinaCross = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(CrossEnabled));
            RaisePropertyChanged(nameof(CrossSectionStatus));
            if (!_deferRegimeRecalculation)
            {
                if (value)
                {
                    RecalculateCrossOnly();
                }
                else
                {
                    ClearCrossResults();
                }
            }
        }
    }

    /// <summary>
    /// Fixed texts chosen by CrossEnabled and raised by its setter.
    /// </summary>
    public string CrossSectionStatus => CrossEnabled
        ? "China C-ROSS II enabled — calculated from the shared valuation, the CROSS_ columns on the Assets list and its derivative and financing details and on the Liabilities list, the CROSS tab (settings, capital items, factor overrides) and the built-in Phase II factors with the 2023 and 2025 NFRA notices. Blank values use documented defaults, each listed under C-ROSS checks."
        : "China C-ROSS is switched off on the Overview page — shared valuation remains active and C-ROSS calculations are skipped.";

    /// <summary>
    /// On base results the inner note is empty; the scenario text is passed only when
    /// IsScenarioResult is true.
    /// </summary>
    public string CrossScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "The minimum capital and actual capital are recalculated on the scenario balance sheet. Amounts entered on the CROSS tab (SARMRA score, catastrophe risk, capital instruments, future policy profits) stay as entered."
        : string.Empty);

    /// <summary>
    /// Raised on replacement only; the summary object itself does not notify.
    /// </summary>
    public CrossSummary CrossSummary
    {
        get => _crossSummary;
        private set
        {
            _crossSummary = value;
            RaisePropertyChanged(nameof(CrossSummary));
        }
    }

    /// <summary>
    /// Replaced as a whole rather than edited, so bindings rebuild from the new list.
    /// </summary>
    public IReadOnlyList<RegimeParameterSection> CrossParameterSections
    {
        get => _crossParameterSections;
        private set
        {
            _crossParameterSections = value;
            RaisePropertyChanged(nameof(CrossParameterSections));
        }
    }
}
