/*
 * Wires the main view model, the module pages and the curve-builder buttons together when the
 * window is built, and swallows user input while the view model reports it is busy. Closing runs
 * in two stages. OnClosing checks the busy state, then the unsaved-changes prompt, then the
 * BRATEDOR page, and only then sets _isClosing and unhooks handlers. OnClosed disposes the module
 * view models one guarded step at a time. View-model property changes are routed to chart redraws,
 * asset rating columns, regime visibility and data-view rebuilds, mostly queued at background
 * dispatcher priority. Curve buttons share handlers that read the regime from the sender's tag and
 * hand load, reload, build, adopt, clear and export requests to the view model, reporting failures
 * in message boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using MimeNo.Controls;
using MimeNo.Engine;
using MimeNo.Help;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.Services.Optimiser;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    private readonly ExcelWorkbookService _excel = new();
    private readonly SolvencyCalculationEngine _engine = new();
    /// <summary>
    /// Cleared in Vm_PropertyChanged whenever any of the five position collections is replaced, so
    /// a selection never points into a collection that is gone.
    /// </summary>
    private readonly LineItemSelection _lineItemSelection = new();
    /// <summary>
    /// Ordinal keys, so lookups are case-sensitive; cleared together with _lineItemSelection
    /// whenever a position collection changes.
    /// </summary>
    private readonly Dictionary<string, string> _investigationOrigins = new(StringComparer.Ordinal);

    public MainWindow(MainViewModel viewModel)
    {
        // Assigned before InitializeComponent and before any handler is hooked, since every
        // handler below reads _vm.
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        Title = RuntimeBuildIdentity.WindowTitle(typeof(MainWindow).Assembly);
        DataContext = _vm;
        _vm.PropertyChanged += Vm_PropertyChanged;
        SbaView.ViewModel.PropertyChanged += SbaViewModel_PropertyChanged;
        // The optimiser pulls the run through this delegate on demand and gets a clone of a
        // snapshot, not the live run.
        OptimiserView.ViewModel.RunProvider = OptimiserRunCopy;
        OptimiserView.ViewModel.OpenWhatIfRunRequested += OptimiserView_OpenWhatIfRunRequested;
        InitialiseModuleWindows();
        // The matching adjustment page gets its own provider, which has a different emptiness rule
        // from the optimiser's.
        MatchingAdjustmentPage.ViewModel.RunProvider = MatchingAdjustmentRunCopy;
        MatchingAdjustmentPage.ViewModel.UseMaRequested += MatchingAdjustment_UseMaRequested;
        MatchingAdjustmentPage.ViewModel.TableRequested += MatchingAdjustment_TableRequested;
        RegisterHeaderShortcuts();
        UserGuideHelp.Register();
        // All six preview and context-menu events share one handler that marks the event handled
        // while _vm.IsBusy is true. Keys, text, clicks and wheel are therefore stopped at the
        // window before any control sees them.
        PreviewKeyDown += BlockInputWhileBusy;
        PreviewTextInput += BlockInputWhileBusy;
        PreviewMouseDown += BlockInputWhileBusy;
        PreviewMouseUp += BlockInputWhileBusy;
        PreviewMouseWheel += BlockInputWhileBusy;
        ContextMenuOpening += BlockInputWhileBusy;
        // This subscription is removed in OnClosed.
        AppearanceService.ThemeChanged += AppearanceThemeChanged;
    }

    /// <summary>
    /// Returns null only when the run has neither assets nor liabilities. For example, 0 assets and
    /// 3 liabilities still yields a copy.
    /// </summary>
    private RunModel? OptimiserRunCopy()
    {
        var run = _vm.Snapshot();
        // The snapshot is cloned, so changes the optimiser makes to its copy do not reach the view
        // model's run.
        return run.Assets.Count == 0 && run.Liabilities.Count == 0
            ? null
            : RunModelCloning.Clone(run, "The run could not be copied for the portfolio optimiser.");
    }

    /// <summary>
    /// Unlike the optimiser copy, liabilities do not count here. A run with liabilities but no
    /// assets yields null.
    /// </summary>
    private RunModel? MatchingAdjustmentRunCopy()
    {
        var run = _vm.Snapshot();
        return run.Assets.Count == 0
            ? null
            : RunModelCloning.Clone(run, "The run could not be copied for the matching adjustment.");
    }

    private void MatchingAdjustment_TableRequested(
        object? sender, MatchingAdjustmentTableRequest request)
        => _vm.SetFundamentalSpreads(request.Rows, request.Source);

    /// <summary>
    /// An async void event handler. Nothing runs while the view model disallows interaction.
    /// </summary>
    private async void MatchingAdjustment_UseMaRequested(
        object? sender, MatchingAdjustmentUseRequest request)
    {
        if (!_vm.IsInteractionEnabled)
        {
            return;
        }
        // The question defaults to No, so pressing Enter does not apply the adjustment.
        var ok = MessageBox.Show(this,
            MatchingAdjustmentViewModel.UseMaQuestion(request),
            "Matching adjustment", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No);
        // The || short-circuits, so ApplyMatchingAdjustment runs only after a Yes. A return of
        // zero stops here without recalculating.
        if (ok != MessageBoxResult.Yes
            || _vm.ApplyMatchingAdjustment(request.Report, request.Basis) == 0)
        {
            return;
        }
        // The recalculation is awaited first, so the page's analysis runs against the recalculated
        // run.
        await RecalculateInBackgroundAsync();
        await MatchingAdjustmentPage.ViewModel.AnalyseAsync();
    }

    private void OptimiserView_OpenWhatIfRunRequested(object? sender, OptimiserWhatIfResult whatIf)
    {
        // Loading the what-if replaces the current run, so the unsaved-changes prompt must pass
        // first. Returning false from it abandons the load.
        if (!_vm.IsInteractionEnabled || !ConfirmUnsavedChanges())
        {
            return;
        }
        var run = whatIf.Rebalanced.Run;
        // The suffix marks the run as an optimiser result. For example, "Base" becomes "Base
        // (optimiser what-if)".
        run.RunName = whatIf.RunName + " (optimiser what-if)";
        _vm.LoadOptimiserWhatIf(run, whatIf.After);
        // The what-if did not come from a workbook, so the supporting workbook path and the
        // workbook context are cleared before the new context is shown.
        _supportingInputWorkbookPath = null;
        ClearWorkbookContext();
        ShowInputContext(run.RunName, "Portfolio optimiser what-if of \"" + whatIf.RunName + "\" (not saved)",
            "\uE81C");
        RenderDashboardCharts();
        InitializeHumanReadableDataViews();
        RefreshAssetRatingColumns();
        // Both module pages are told the run changed, so their next RunProvider call sees the
        // what-if run.
        OptimiserView.ViewModel.RunChanged();
        MatchingAdjustmentPage.ViewModel.RunChanged();
        MainTabs.SelectedItem = OverviewTab;
    }

    private void AppearanceThemeChanged(object? sender, EventArgs e)
    {
        // The theme event may be raised off the UI thread. The handler then re-posts itself to the
        // dispatcher and returns, and the second call passes the check and redraws.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => AppearanceThemeChanged(sender, e));
            return;
        }
        RenderDashboardCharts();
    }

    /// <summary>
    /// Passes straight through to the view model; the window keeps no copy.
    /// </summary>
    public bool RunLongWorkInBackground
    {
        get => _vm.RunLongWorkInBackground;
        set => _vm.RunLongWorkInBackground = value;
    }

    /// <summary>
    /// Shared by mouse, key, text and context-menu events through their common RoutedEventArgs
    /// base.
    /// </summary>
    private void BlockInputWhileBusy(object sender, RoutedEventArgs e)
    {
        if (_vm.IsBusy)
        {
            e.Handled = true;
        }
    }

    public bool PromptForUnsavedChanges { get; set; }

    /// <summary>
    /// The run's changes are saved, discarded, or the action is cancelled.
    /// </summary>
    /// <returns>False when the action should be cancelled.</returns>
    private bool ConfirmUnsavedChanges()
    {
        // No prompt is shown, and the action continues, when prompting is off, when dispatcher
        // shutdown has begun, or when the run has no unsaved changes.
        if (!PromptForUnsavedChanges || Dispatcher.HasShutdownStarted || !_vm.HasUnsavedChanges)
        {
            return true;
        }

        // Clears any override cursor, such as a wait cursor, so it does not sit over the dialog.
        Mouse.OverrideCursor = null;
        var answer = MessageBox.Show(this,
            UserPrompts.SaveChangesQuestion(_vm.RunName)
            + "\n\nThe inputs were changed since the run was opened or last saved."
            + " Yes saves the run (Save run), No discards the changes, Cancel goes back.",
            "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        // The default button is Cancel, so closing the dialog or pressing Escape keeps the caller
        // from going on.
        if (answer == MessageBoxResult.Cancel)
        {
            return false;
        }
        if (answer == MessageBoxResult.No)
        {
            return true;
        }

        try
        {
            // Yes saves before continuing. If the save throws, false is returned, so the caller
            // cancels and the user can retry or pick No.
            _vm.SaveRun(null);
            return true;
        }
        catch (Exception ex)
        {
            // Write may return null; the message then leaves out the log location.
            var log = AppErrorLog.Write("Saving the run before continuing", ex);
            MessageBox.Show(this,
                "The run could not be saved: " + AppErrorLog.ShortMessage(ex)
                + ". Nothing was discarded; choose No to continue without saving."
                + (log is null ? string.Empty : "\n\nThe details were saved to " + log + "."),
                "Save run", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only checked when prompting is on. Closing while busy is refused and reported, and the
        // unsaved-changes prompt is not shown.
        if (!_isClosing && PromptForUnsavedChanges && _vm.IsBusy)
        {
            e.Cancel = true;
            _vm.ReportCloseWhileBusy();
            return;
        }
        // Every check is skipped once _isClosing is set, so a second Closing pass after the first
        // has passed does not prompt again.
        if (!_isClosing && !ConfirmUnsavedChanges())
        {
            e.Cancel = true;
            return;
        }
        // The BRATEDOR page is asked only after the unsaved-changes prompt has passed, so cancelling
        // there leaves the run's save or discard choice already made.
        if (!_isClosing && !BratedorView.ConfirmClose())
        {
            e.Cancel = true;
            return;
        }

        // Set before handlers are unhooked, so Vm_PropertyChanged and SbaViewModel_PropertyChanged
        // ignore late notifications from here on.
        _isClosing = true;
        // Nothing below is allowed to keep the window from closing; an exception is
        // written to the error log instead.
        try
        {
            BringModulePagesBack();
            _vm.PropertyChanged -= Vm_PropertyChanged;
            SbaView.ViewModel.PropertyChanged -= SbaViewModel_PropertyChanged;
            OptimiserView.ViewModel.OpenWhatIfRunRequested -= OptimiserView_OpenWhatIfRunRequested;
            MatchingAdjustmentPage.ViewModel.UseMaRequested -= MatchingAdjustment_UseMaRequested;
            MatchingAdjustmentPage.ViewModel.TableRequested -= MatchingAdjustment_TableRequested;
            _vm.PrepareForShutdown();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppErrorLog.Write("Closing the window (it closed anyway)", ex);
        }
        // Reached whether or not the cleanup above threw, so the base Closing event still fires.
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Each step is wrapped separately, so a failing Dispose does not skip the steps after it.
        // Removing Vm_PropertyChanged again is harmless, because removing a handler that is not
        // attached does nothing.
        CleanUp(() => AppearanceService.ThemeChanged -= AppearanceThemeChanged);
        CleanUp(() => _vm.PropertyChanged -= Vm_PropertyChanged);
        CleanUp(SbaView.ViewModel.Dispose);
        CleanUp(OptimiserView.ViewModel.Dispose);
        CleanUp(BratedorView.ViewModel.Dispose);
        CleanUp(UserGuideWindow.CloseAll);
        CleanUp(MatchingAdjustmentPage.ViewModel.Dispose);
        base.OnClosed(e);
    }

    /// <summary>
    /// Logs any failure except OutOfMemoryException and returns normally, so the caller's next step
    /// always runs.
    /// </summary>
    private static void CleanUp(Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppErrorLog.Write("Closing the window (it closed anyway)", ex);
        }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The licence is shown first, then the charts, data views, rating columns and regime
        // visibility are drawn for the initial run.
        ShowLicence();
        RenderDashboardCharts();
        InitializeHumanReadableDataViews();
        RefreshAssetRatingColumns();
        UpdateRegulatoryUiVisibility();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Notifications arriving after closing began are ignored, because the views they would
        // refresh are being torn down.
        if (_isClosing)
        {
            return;
        }
        // The ifs are not chained with else, so one name can trigger several reactions. Assets,
        // for example, clears the selection here and also queues a rating-column refresh below.
        if (e.PropertyName is nameof(MainViewModel.Assets)
            or nameof(MainViewModel.Liabilities) or nameof(MainViewModel.Derivatives)
            or nameof(MainViewModel.OtherLiabilities)
            or nameof(MainViewModel.SecuritiesFinancingTransactions))
        {
            _lineItemSelection.Clear();
            _investigationOrigins.Clear();
        }
        if (e.PropertyName == nameof(MainViewModel.Summary))
        {
            // Summary both schedules a coalesced chart render and queues the rating columns.
            ScheduleChartRender();

            // Background priority runs below layout and render, so the refresh waits until pending
            // bindings have updated the grid.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshAssetRatingColumns);
        }
        if (e.PropertyName is nameof(MainViewModel.IcsSummary)
            or nameof(MainViewModel.MctSummary) or nameof(MainViewModel.SstSummary)
            or nameof(MainViewModel.SamSummary) or nameof(MainViewModel.BermudaBscrSummary)
            or nameof(MainViewModel.NaicRbcSummary) or nameof(MainViewModel.LicatSummary)
            or nameof(MainViewModel.CrossSummary) or nameof(MainViewModel.LagicSummary)
            or nameof(MainViewModel.SandPSummary) or nameof(MainViewModel.HkRbcSummary)
            or nameof(MainViewModel.SgRbcSummary))
        {
            ScheduleChartRender();
        }
        if (e.PropertyName == nameof(MainViewModel.Assets))
        {
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshAssetRatingColumns);
        }
        if (e.PropertyName == nameof(MainViewModel.SelectedCurveBuildChartSeries))
        {
            // Skipped when the chart element is null.
            CurveBuildChartElement?.SetSeries(_vm.SelectedCurveBuildTitle, _vm.SelectedCurveBuildChartSeries);
        }
        if (e.PropertyName is nameof(MainViewModel.SolvencyIiEnabled)
            or nameof(MainViewModel.InsuranceCapitalStandardEnabled)
            or nameof(MainViewModel.BermudaBscrEnabled) or nameof(MainViewModel.NaicRbcEnabled)
            or nameof(MainViewModel.LicatEnabled) or nameof(MainViewModel.CrossEnabled)
            or nameof(MainViewModel.LagicEnabled) or nameof(MainViewModel.SandPEnabled)
            or nameof(MainViewModel.HkRbcEnabled) or nameof(MainViewModel.SgRbcEnabled)
            or nameof(MainViewModel.MctEnabled) or nameof(MainViewModel.SstEnabled)
            or nameof(MainViewModel.SamEnabled) or nameof(MainViewModel.JapanEsrEnabled)
            or nameof(MainViewModel.KoreaKicsEnabled) or nameof(MainViewModel.TaiwanIcsEnabled)
            or nameof(MainViewModel.IcsFamilyEnabled))
        {
            // Any regime toggle changes which tabs and panels are visible; the update is queued
            // rather than run inside the notification.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, UpdateRegulatoryUiVisibility);
        }
        if (e.PropertyName is nameof(MainViewModel.Curves) or nameof(MainViewModel.IcsCurves)
            or nameof(MainViewModel.Cashflows) or nameof(MainViewModel.OtherScrInputs)
            or nameof(MainViewModel.InflationCurves) or nameof(MainViewModel.InflationIndexData))
        {
            // Curve, cashflow and inflation input changes rebuild the readable data views once the
            // dispatcher is idle.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, InitializeHumanReadableDataViews);
        }
    }

    private void SbaViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Result and HasResult are forwarded. Both may fire for one result, so
        // ApplyBermudaSbaResult can run twice with the same value.
        if (_isClosing || e.PropertyName is not (nameof(BermudaSbaViewModel.Result)
            or nameof(BermudaSbaViewModel.HasResult)))
        {
            return;
        }

        _vm.ApplyBermudaSbaResult(SbaView.ViewModel.Result);
    }

    private void DashboardChart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleChartRender();
    }

    /// <summary>
    /// Coalesces redraws. For example, a resize and three summary changes before the dispatcher
    /// reaches Background priority produce one render.
    /// </summary>
    private void ScheduleChartRender()
    {
        if (_chartRenderScheduled)
        {
            return;
        }
        _chartRenderScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is reset before rendering, so a change raised during the render schedules
            // another pass instead of being lost.
            _chartRenderScheduled = false;
            RenderDashboardCharts();
        });
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Visibility is recomputed on every selection change, including ones bubbling up from
        // nested selectors.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, UpdateRegulatoryUiVisibility);
        // SelectionChanged bubbles from combo boxes and lists inside the tabs. Checking
        // OriginalSource limits the refresh to MainTabs' own tab switches.
        if (ReferenceEquals(e.OriginalSource, MainTabs)
            && e.AddedItems.Contains(RegulatoryParametersTab)
            && _vm.IsInteractionEnabled)
        {
            _vm.RefreshRegimeParameters();
        }
        if (ReferenceEquals(e.OriginalSource, MainTabs)
            && e.AddedItems.Contains(CurveBuilderTab)
            && _vm.IsInteractionEnabled)
        {
            _vm.RefreshCurveBuildOverview();
        }
    }

    private void RegimeParameters_Edited(object sender, EventArgs e)
    {
        if (_isClosing || !_vm.IsInteractionEnabled)
        {
            return;
        }
        _vm.RegimeParametersEdited();
    }

    /// <summary>Each regime's curve buttons carry its <see cref="CurveSources"/> key as tag.</summary>
    private static CurveBuildRegime RegimeOf(object? sender)
        => sender is FrameworkElement { Tag: string key }
           && CurveSources.TryParseRegime(key, out var regime)
            ? regime
            : CurveBuildRegime.SolvencyII;

    /// <summary>
    /// The regime comes from the clicked button's tag; an untagged or unknown tag falls back to
    /// Solvency II.
    /// </summary>
    private void BrowseCurveData_Click(object? sender, RoutedEventArgs e)
    {
        var regime = RegimeOf(sender);
        var label = CurveSources.RegimeLabel(regime);
        var dialog = DialogText.Localized(new OpenFileDialog
        {
            Title = "Select the " + label + " curve data workbook",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*",
            InitialDirectory = GetInitialWorkbookDirectory()
        });
        // ShowDialog returns a nullable bool; false and null both mean the dialog was cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        LoadCurveData(regime, dialog.FileName);
    }

    private void ReloadCurveData_Click(object? sender, RoutedEventArgs e)
    {
        var regime = RegimeOf(sender);
        // With no curve data workbook for this regime there is nothing to reload, so the user is
        // pointed to Browse or Load.
        if (string.IsNullOrWhiteSpace(_vm.CurveDataWorkbookPathAsGiven(regime)))
        {
            MessageBox.Show(this, "No curve data workbook is loaded for "
                + CurveSources.RegimeLabel(regime) + ". Use Browse… or Load curve data… "
                + "(step 3).", "Reload curve data", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!_vm.ReloadCurveData(regime, _lastImportedWorkbookPath, out var warning))
        {
            MessageBox.Show(this, "The " + CurveSources.RegimeLabel(regime)
                + " curve data could not be reloaded. " + warning, "Reload curve data", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // A successful reload is followed straight away by a rebuild of the same regime, as
        // LoadCurveData does.
        BuildCurves(regime);
    }

    private void LoadCurveData(CurveBuildRegime regime, string path)
    {
        var label = CurveSources.RegimeLabel(regime);
        // On failure the view model's warning text is appended to the message, and no build is
        // attempted.
        if (!_vm.LoadCurveData(regime, path, _lastImportedWorkbookPath, out var warning))
        {
            MessageBox.Show(this, "The " + label + " curve data workbook could not be loaded. "
                + warning, "Load curve data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BuildCurves(regime);
    }

    private void BuildCurves_Click(object? sender, RoutedEventArgs e)
        => BuildCurves(RegimeOf(sender));

    /// <summary>
    /// Shared by the build button, load and reload. It does nothing while interaction is disabled
    /// and shows the view model's message only on failure.
    /// </summary>
    private void BuildCurves(CurveBuildRegime regime)
    {
        if (!_vm.IsInteractionEnabled)
        {
            return;
        }
        if (!_vm.BuildCurves(regime, out var message))
        {
            MessageBox.Show(this, message, "Build " + CurveSources.RegimeLabel(regime) + " curves", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void AdoptBuiltCurves_Click(object? sender, RoutedEventArgs e)
    {
        var regime = RegimeOf(sender);
        var label = CurveSources.RegimeLabel(regime);
        // Only OK adopts; Cancel or closing the dialog leaves the supplied curves in place.
        if (MessageBox.Show(this, "Replace the supplied " + label + " curves of the same keys "
                + "in the tables with the built curves, and set the source to Supplied? "
                + "The supplied curves they replace are lost when the run is saved.",
                "Adopt built " + label + " curves",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            _vm.AdoptBuiltCurves(regime);
        }
    }

    private void ClearCurveData_Click(object? sender, RoutedEventArgs e)
    {
        var regime = RegimeOf(sender);
        // Only OK removes the regime's curve data and build; the run then falls back to its
        // supplied curves.
        if (MessageBox.Show(this, "Remove the " + CurveSources.RegimeLabel(regime) + " curve data "
                + "and its build from this run? The supplied curves are then used.",
                "Remove curve data",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            _vm.ClearCurveData(regime);
        }
    }

    private void ExportCurveBuildReport_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Title = "Export curve build report",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(_vm.RunName)}_CurveBuild_{System.DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            InitialDirectory = GetInitialWorkbookDirectory()
        });
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Only IO, access and invalid-operation failures are shown as warnings; any other
            // exception propagates to the caller.
            _vm.ExportCurveBuildReport(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, "Export curve build report",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportCurvesForInputWorkbooks_Click(object? sender, RoutedEventArgs e)
    {
        if (!_vm.IsInteractionEnabled)
        {
            return;
        }
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Title = "Export curves for input workbooks",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = BuiltCurvesWorkbook.FileName(_vm.RunName, System.DateTime.Now),
            InitialDirectory = GetInitialWorkbookDirectory()
        });
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        BuiltCurvesExport export;
        try
        {
            // On one of the three caught failures the method returns before the summary, so export
            // is never used unassigned.
            export = _vm.ExportCurvesForInputWorkbooks(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, "Export curves for input workbooks",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The skipped section is added only when at least one curve was not written in full.
        if (MessageBox.Show(this, $"Written to {dialog.FileName}: {export.Curves} curves — "
                + string.Join("; ", export.ByRegime) + "."
                + (export.Skipped.Count == 0 ? string.Empty
                    : "\n\nNot written in full: " + string.Join(" ", export.Skipped))
                + "\n\nTo use them in an input workbook: on the BuiltCurves sheet select all "
                + "(Ctrl+A) and copy (Ctrl+C); in the input workbook add a sheet, click its "
                + "cell A1 and paste (Ctrl+V); save. When the workbook is opened its curves "
                + "replace the workbook's curves of the same keys; the import review lists "
                + "them. The HowToUse sheet has the details (for Solvency II: set Regime to "
                + "the curves' basis).\n\nOpen it in Excel now?",
                "Export curves for input workbooks", MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            OpenInExcel(dialog.FileName);
        }
    }

    private void CreateCurveDataWorkbook_Click(object? sender, RoutedEventArgs e)
    {
        if (!_vm.IsInteractionEnabled)
        {
            return;
        }
        // The dialog starts from the regimes present in the run. Zero selected regimes is treated
        // like a cancel.
        var choice = new CurveDataWorkbookWindow(_vm.CurveBuildRegimesInRun) { Owner = this };
        if (choice.ShowDialog() != true || choice.SelectedRegimes.Count == 0)
        {
            return;
        }
        var regimes = choice.SelectedRegimes;
        var blank = choice.BlankRates;
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Title = "Create curve data workbook",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = CurveDataWorkbookWindow.SuggestedFileName(regimes, blank),
            InitialDirectory = GetInitialWorkbookDirectory()
        });
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var path = dialog.FileName;
        try
        {
            _vm.CreateCurveDataWorkbook(path, regimes, blank);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            MessageBox.Show(this, ex.Message, "Create curve data workbook", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // The sheet count reported is computed from the chosen regimes, not read back from the
        // written file.
        var sheets = CurveDataWorkbookWindow.Sheets(regimes);
        var written = $"Written to {path}: {sheets.Count} sheets for "
                      + string.Join(", ", regimes.Select(CurveSources.RegimeLabel))
                      + ". It opens on a StartHere sheet: which sheets each regime needs, "
                      + "the workflow and what market data goes where.";
        // A blank workbook has nothing to build yet, so the user is only offered to open it in
        // Excel, not to load it.
        if (blank)
        {
            if (MessageBox.Show(this, written
                    + "\n\nThe market rates are blank: enter each market curve once on "
                    + "MarketCurves, then each regime's own inputs on its sheets, save it and "
                    + "use Load curve data… (step 3).\n\nOpen it in Excel now?",
                    "Create curve data workbook", MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenInExcel(path);
            }
            return;
        }
        // With no positions to value, the message warns that loaded curves cannot feed a
        // calculation until an input workbook is opened.
        var noWorkbook = !_vm.HasPositionsToValue;
        if (MessageBox.Show(this, written
                + " Use it as a template: replace the example numbers with your market data."
                + (noWorkbook
                    ? "\n\nNo input workbook is open. The curves can be built and compared here, "
                    + "but to use them in a calculation open the input workbook first and load "
                    + "the curve data into it (opening a workbook starts a new run)."
                    : string.Empty)
                + "\n\nLoad it into this run now (and build its regimes)?",
                "Create curve data workbook", MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            // The Curve builder tab is selected before loading, so its results are in view when
            // the load and build finish.
            MainTabs.SelectedItem = CurveBuilderTab;
            LoadCurveDataWorkbooks(new[] { path });
        }
    }

    private void OpenInExcel(string path)
    {
        try
        {
            // UseShellExecute must be true to open a document through its file association; on
            // .NET Core and later it defaults to false.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            MessageBox.Show(this, path + " could not be opened: " + ex.Message,
                "Open curve data workbook", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
