/*
 * Drives the main window's header commands. It enables or disables the header menu items, with
 * tooltips explaining why, and binds keyboard shortcuts to the same click handlers. It also runs
 * the TPT import and the results export. A TPT import uses the chosen report files and the open
 * workbook as a template: it converts them on a worker into a new input workbook, re-imports and
 * calculates that workbook, and tries to write the SCR contribution fields. It then loads the run
 * into the view model and reports the reconciliation checks. BeginImportProgress and
 * EndImportProgress bracket each long job on the shared progress panel, and SetImportProgressAsync
 * moves the bar in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MimeNo.Controls;
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace MimeNo
{
    public partial class MainWindow : Window, MimeNo.Help.IUserGuideHost
    {
        // Non-resizing header-menu items are disabled (with an explanation) rather than hidden,
        // so menus keep a constant size and position as the state changes.
        private void UpdateHeaderMenuStates()
        {
            // The TPT holds no assumptions, so it can only enrich a workbook already open: curves,
            // parameters and assumptions come from that workbook.
            var hasSupportingWorkbook = !string.IsNullOrWhiteSpace(_supportingInputWorkbookPath) && File.Exists(_supportingInputWorkbookPath);
            // LicenceTooltip gives null when the licence allows the feature and otherwise the text
            // explaining the block. That text takes precedence over the workbook hint in the
            // tooltip.
            var tptBlock = LicenceTooltip(MimeNo.Licensing.LicenceFeature.Tpt);
            ImportTptMenuItem.IsEnabled = hasSupportingWorkbook && tptBlock is null;
            ImportTptMenuItem.ToolTip = tptBlock ?? (hasSupportingWorkbook
                ? $"Converts a TPT v7 or v6 holdings report into an input workbook and opens it, with the curves, parameters and assumptions of {Path.GetFileName(_supportingInputWorkbookPath)}."
                : "Open a calculator workbook first: a TPT report holds the holdings but not the curves, parameters and assumptions, which come from the open workbook.");

            // Batch import needs only the licence, not an open workbook.
            var batchBlock = LicenceTooltip(MimeNo.Licensing.LicenceFeature.Batch);
            BatchImportTestMenuItem.IsEnabled = batchBlock is null;
            BatchImportTestMenuItem.ToolTip = batchBlock
                ?? "Opens a group of workbooks one after another without loading them, and saves every import error, warning and note (and, if chosen, each regime's result) as one text report.";

            // Results and cashflow exports use different view model tests: results need any
            // calculation inputs, while cashflows need at least one asset.
            ExportResultsMenuItem.IsEnabled = _vm.HasCalculationInputs;
            ExportResultsMenuItem.ToolTip = _vm.HasCalculationInputs
                ? "Valuations and the results of every switched-on regime, one page per regime, with live calculation sheets."
                : "Nothing to export yet: open a workbook or add positions first.";

            ExportCashflowsMenuItem.IsEnabled = _vm.HasAssets;
            ExportCashflowsMenuItem.ToolTip = _vm.HasAssets
                ? "One sheet of line-level asset cashflows by day, week, month, quarter or year."
                : "No assets yet: open a workbook or add assets first.";
        }

        /// <summary>
        /// Recomputing the states each time a header menu opens keeps them current without tracking
        /// every change that could affect them.
        /// </summary>
        private void HeaderMenu_Opened(object sender, RoutedEventArgs e) =>
            UpdateHeaderMenuStates();

        // Switch straight to the Saved Runs tab (snapshots and reports) from the header bar.
        private void ShowSavedRuns_Click(object sender, RoutedEventArgs e) =>
            MainTabs.SelectedItem = SavedRunsTab;

        // Keyboard shortcuts for the header commands, so that F5 recalculates from anywhere
        // rather than only once the focus is inside the menu.
        private void RegisterHeaderShortcuts()
        {
            // The three ApplicationCommands bring their own standard gestures, so none is passed
            // here; the custom commands get theirs below. Only recalculation and export also wait
            // for calculation inputs.
            AddShortcut(ApplicationCommands.Open, ImportExcel_Click);
            AddShortcut(ApplicationCommands.New, NewRun_Click);
            AddShortcut(ApplicationCommands.Save, SaveRun_Click);
            AddShortcut(SaveCopyCommand, SaveAsNew_Click, new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            AddShortcut(RecalculateCommand, Recalculate_Click, new KeyGesture(Key.F5), needsInputs: true);
            AddShortcut(ExportResultsCommand, ExportResults_Click, new KeyGesture(Key.E, ModifierKeys.Control), needsInputs: true);
        }

        // Commits a pending cell and row edit in the focused table, so that a shortcut
        // works on the value just typed.
        private static void CommitFocusedTableEdit()
        {
            // Starts from the keyboard focus and climbs the tree to the first DataGrid; when the
            // focus is not inside a grid, nothing is committed.
            var element = Keyboard.FocusedElement as DependencyObject;
            while (element is not null)
            {
                if (element is DataGrid grid)
                {
                    // The cell is committed before the row, so the row commit includes the value
                    // still held in the cell editor.
                    grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    return;
                }
                // Visual and Visual3D parents come from the visual tree; other elements, such as
                // text content elements, have no visual parent and are followed through the
                // logical tree instead.
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
        }

        // A shortcut (and the button's action) for a header item, disabled while
        // interaction is off or, for the calculation items, until there is something
        // to calculate.
        private void AddShortcut(
            System.Windows.Input.RoutedCommand command,
            System.Windows.RoutedEventHandler handler,
            System.Windows.Input.KeyGesture? gesture = null,
            bool needsInputs = false)
        {
            CommandBindings.Add(new System.Windows.Input.CommandBinding(
                command,
                (_, e) =>
                {
                    // Marking the event handled stops it from reaching other bindings. The pending
                    // table edit is committed first so the handler sees the value just typed.
                    e.Handled = true;
                    CommitFocusedTableEdit();
                    // The click handler is reused with the window as sender and an empty
                    // RoutedEventArgs.
                    handler(this, new());
                },
                (_, e) =>
                {
                    // WPF queries this whenever command states are re-evaluated, so the shortcut
                    // and any bound control turn off together. With needsInputs false, the only
                    // test is whether interaction is on.
                    e.CanExecute = _vm.IsInteractionEnabled && (!needsInputs || _vm.HasCalculationInputs);
                    e.Handled = true;
                }));
            // Commands given no gesture keep whatever gestures the command itself already defines.
            if (gesture is not null)
                InputBindings.Add(new System.Windows.Input.KeyBinding(command, gesture));
        }

        /// <summary>
        /// An async void event handler: every exception from the awaited steps is caught inside, so
        /// none escapes to the dispatcher.
        /// </summary>
        private async void ImportTpt_Click(object sender, RoutedEventArgs e)
        {
            // The licence and the supporting workbook are checked again at the click, since the
            // workbook file may have been removed after the menu state was set.
            if (!LicenceAllows(MimeNo.Licensing.LicenceFeature.Tpt)) return;
            if (string.IsNullOrWhiteSpace(_supportingInputWorkbookPath)
                || !File.Exists(_supportingInputWorkbookPath))
            {
                MessageBox.Show(
                    this,
                    "A TPT report contains holdings and instrument data but not the complete curves, stresses, correlations and supporting assumptions. Import a normal SCR Calculator workbook first; it will be used as the supporting template for the TPT conversion.",
                    "Supporting workbook required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // If the user declines to discard unsaved changes, the import ends before any file
            // dialog appears.
            if (!ConfirmUnsavedChanges()) return;

            var openDialog = new OpenFileDialog
            {
                Filter = "TPT reports (*.xlsx, *.csv)|*.xlsx;*.xlsm;*.csv;*.txt|Excel workbooks (*.xlsx)|*.xlsx;*.xlsm|Text files (*.csv)|*.csv;*.txt",
                Title = "Select the TPT report (and the TPT reports of funds it holds, for look-through)",
                Multiselect = true
            };

            OpenFileDialog Localized(OpenFileDialog dialog) => Services.DialogText.Localized(dialog);

            // Multiselect lets the user pick the main report together with the reports of the
            // funds it holds. FileName is the first chosen file and names the output.
            if (Localized(openDialog).ShowDialog(this) != true) return;

            string[] sourcePaths = openDialog.FileNames;
            string templatePath = _supportingInputWorkbookPath;
            string supportingAssumptionsDescription = $"current imported workbook ({Path.GetFileName(templatePath)})";
            // With three files and a first file named Fund A.xlsx, the stem is Fund A_with_funds
            // and the suggested name becomes Fund A_with_funds_SCRCalculator_Input.xlsx.
            string defaultInputName = MakeSafeFileStem(Path.GetFileNameWithoutExtension(openDialog.FileName))
                + (sourcePaths.Length > 1 ? "_with_funds" : string.Empty);

            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = defaultInputName + "_SCRCalculator_Input.xlsx",
                Title = "Save converted SCR Calculator asset-only input workbook",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };
            SaveFileDialog LocalizedSave(SaveFileDialog dialog) => Services.DialogText.Localized(dialog);
            // Both dialogs are shown before any work starts, so cancelling either one leaves the
            // current run untouched.
            if (LocalizedSave(saveDialog).ShowDialog(this) != true) return;

            MainViewModel.BusyScope? tptBusy = null;
            try
            {
                // The bar moves through 8, 58, 75, 95 and 100 per cent across the conversion,
                // re-import, calculation, completion and load stages.
                BeginImportProgress("Reading and converting TPT report…", 8);
                // The busy scope's size is the chosen files' total size in kilobytes, capped at
                // int.MaxValue. For example, two files of 1,572,864 bytes each give 3,072.
                tptBusy = _vm.BeginBusy("tpt", sourcePaths.Length > 1
                    ? $"Reading and converting {sourcePaths.Length} TPT reports…"
                    : "Reading and converting the TPT report…",
                    size: (int)Math.Min(int.MaxValue, sourcePaths.Sum(path => new FileInfo(path).Length) / 1024L));
                // The conversion runs on a worker so the window stays responsive; its summary
                // keeps the report's layout, in which the completion step below writes the SCR
                // contribution fields.
                var summary = await Task.Run(() => TptWorkbookAdapter.Convert(sourcePaths, templatePath, saveDialog.FileName, new TptImportOptions()));
                await SetImportProgressAsync("Reading the converted workbook…", 58);
                tptBusy.Update("Reading the converted workbook…");
                // The run is built from the saved workbook through the normal Excel import, not
                // from the conversion summary.
                var converted = await Task.Run(() => _excel.Import(saveDialog.FileName));
                // Before calculating, the run's regime switches are replaced by those currently
                // set in the window.
                ApplyCurrentRegulatorySelections(converted);
                await SetImportProgressAsync("Calculating converted asset portfolio…", 75);
                tptBusy.Update("Calculating the converted portfolio…");
                // Uses the single-argument overload, which returns the package from
                // WorkbookOpener.CalculateOrExplain.
                var package = await Task.Run(() => CalculateImportedPackage(converted));

                // Work out, in the package just computed, each line's SCR contribution in the
                // report's own calculation groups, and write the completed report:
                // the conversion can then be checked line by line against the report's components.
                // A failure here never blocks the conversion itself, which has already succeeded.
                tptBusy.Update("Calculating the TPT SCR contribution fields…");
                TptScrReconciliationResult? scrCheck = null;
                TptScrFieldsResult? scrFields = null;
                string scrCheckError = string.Empty;
                try
                {
                    var scrSource = summary.Source;
                    // A completed report path is made only when the summary carries a source. If
                    // that file already exists, UniqueFilePath gives a numbered name instead of
                    // overwriting it.
                    var completedPath = scrSource is null ? null : UniqueFilePath(TptWorkbookAdapter.DefaultScrFieldsPath(scrSource, saveDialog.FileName));
                    var completion = await Task.Run(() =>
                        TptScrReconciliation.CompleteWorkbook(saveDialog.FileName, converted, package, summary.Source, completedPath));
                    scrCheck = completion.Reconciliation;
                    scrFields = completion.Fields;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Any failure other than running out of memory is kept as text and shown in
                    // the final message rather than aborting the import.
                    scrCheckError = ex.Message;
                }

                await SetImportProgressAsync("Updating results and checks…", 95);
                tptBusy.Update("Updating the results pages…");
                // Yielding at Background priority lets pending rendering, such as the progress
                // panel, run before the heavier load on the UI thread.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // Loading deliberately does nothing to the regimes: the checkboxes and the
                // studies keep the customer's standing selection rather than the run's.
                _vm.LoadImportedRun(converted, package, Path.GetFileName(saveDialog.FileName),
                    regimesFromWorkbook: false);
                // The optimiser and matching adjustment pages are told the run changed only after
                // the new run is loaded into the view model.
                OptimiserView.ViewModel.RunChanged();
                MatchingAdjustmentPage.ViewModel.RunChanged();
                // Falls back to the first chosen file when the summary has no source path.
                var sourceName = Path.GetFileName(string.IsNullOrWhiteSpace(summary.SourcePath) ? openDialog.FileName : summary.SourcePath);
                var treeDetail = summary.FundReports > 0 ? $" with {summary.FundReports} fund report(s)" : string.Empty;
                ShowInputContext(Path.GetFileName(saveDialog.FileName),
                    $"Converted from {sourceName}{treeDetail} • curves and assumptions from {Path.GetFileName(templatePath)}",
                    "\uE8A5");
                RenderDashboardCharts();
                InitializeHumanReadableDataViews();
                RefreshAssetRatingColumns();
                await SetImportProgressAsync("TPT import complete", 100);
                tptBusy.Complete();
                tptBusy.Dispose();
                // Reports other than v7 are labelled with their detected version in compatibility
                // mode.
                var standard = summary.IsVersion7 ? "TPT v7" : $"{summary.SourceVersion} compatibility mode";
                // The net asset position is gross assets less reinsurance recoverables, derivative
                // liabilities and financing liabilities. For example, 100 - 0 - 2 - 3 = 95;
                // against a reported NAV of 96, the position difference is -1.
                var assetOnlyNav = package.Summary.TotalAssets
                    - package.Summary.ReinsuranceRecoverables
                    - package.Summary.DerivativeLiabilities
                    - package.Summary.FinancingLiabilities;
                var positionDifference = assetOnlyNav - summary.ReportedNav;
                var scrBenchmarkBase = Math.Abs(summary.ReportedNav);
                var solvencyIiOverlayActive = package.Summary.SolvencyIiCalculated;
                // The ratio is taken only when the Solvency II overlay ran and the reported NAV is
                // not essentially zero. Otherwise it stays 0, and no geometry review can be
                // raised.
                var solvencyRatio = solvencyIiOverlayActive && scrBenchmarkBase > 1e-8
                    ? package.Summary.TotalScr / scrBenchmarkBase : 0;
                // The NAV tolerance is half a per cent of the absolute reported NAV, but at least
                // 1. For example, a NAV of 1,000,000 gives 5,000, and a NAV of 100 gives 1.
                var referenceDisplayTolerance = Math.Max(1, scrBenchmarkBase * 0.005);
                // A Total SCR above three times the reported NAV is flagged. For example, an SCR
                // of 3,500,000 on a NAV of 1,000,000 gives a ratio of 3.5, which raises the
                // review.
                var navGeometryReviewRequired = solvencyIiOverlayActive
                    && scrBenchmarkBase > 1e-8
                    && solvencyRatio > 3.0;
                var navReconciliationReviewRequired = Math.Abs(positionDifference) > referenceDisplayTolerance;
                // Sub-module differences count only when the reconciliation has both reported and
                // calculated figures.
                var scrReconciliationReviewRequired = scrCheck is { Reported: true, Calculated: true }
                    && scrCheck.ReviewCount > 0;
                var reviewRequired = navGeometryReviewRequired || navReconciliationReviewRequired || scrReconciliationReviewRequired;
                var geometryNote = navGeometryReviewRequired
                    ? $"• Total SCR is {solvencyRatio:N2}× reported NAV, which is unusually high. Review the TPT Derivative Groups exposure columns and instrument mappings.\n"
                    : string.Empty;
                var reconciliationNote = navReconciliationReviewRequired
                    ? $"• Model net asset position differs from reported NAV by {positionDifference:N2} {summary.ReportingCurrency}. Review valuation calibration and proxy warnings.\n"
                    : string.Empty;
                // scrCheck cannot be null here, because the flag above required it to match the
                // pattern.
                var scrReconciliationNote = scrReconciliationReviewRequired
                    ? $"• {scrCheck!.ReviewCount} SCR sub-module(s) differ from the report's own contributions. Review the TPT SCR Reconciliation and TPT SCR by Line sheets.\n"
                    : string.Empty;
                var reviewMessage = reviewRequired
                    ? "\n\nREVIEW REQUIRED:\n" + geometryNote + reconciliationNote + scrReconciliationNote
                    : string.Empty;
                // The fund lines appear only when at least one fund was looked through or kept on
                // its reported allocation.
                var fundDetail = summary.FundsLookedThrough + summary.FundsOnAllocation == 0 ? string.Empty :
                    $"Funds looked through (own TPT report): {summary.FundsLookedThrough:N0} ({summary.LookThroughHoldings:N0} holdings)\n" +
                    $"Funds on their reported allocation or type 2 equity: {summary.FundsOnAllocation:N0}\n";
                // Without a reconciliation, this is either empty or the captured error. With one,
                // it joins three parts: the field summary if calculated, the completed report path
                // with its field 11 flag, and the reconciliation summary if the report had its own
                // figures.
                var scrMessage = scrCheck is null
                    ? (string.IsNullOrWhiteSpace(scrCheckError)
                        ? string.Empty
                        : $"The SCR contribution fields could not be calculated: {scrCheckError}\n")
                    : ((scrFields is { Calculated: true } ? scrFields.Summary + "\n" : string.Empty)
                       + (scrFields?.OutputPath is { } scrFieldsPath
                          ? $"Report with the SCR fields (field 11 = {(scrFields.Complete ? "Y" : "N")}):\n{scrFieldsPath}\n"
                          : string.Empty)
                       + (scrCheck.Reported ? scrCheck.Summary + "\n" : string.Empty));
                // Without the Solvency II overlay, no SCR figures are shown, only a note that they
                // were not calculated.
                var solvencyReportMessage = solvencyIiOverlayActive
                    ? $"Total SCR: {package.Summary.TotalScr:N2} {summary.ReportingCurrency}\nSCR / |reported NAV|: {solvencyRatio:N2}×\n"
                    : "Solvency II overlay: disabled — SCR and other Solvency II capital metrics were not calculated.\n";
                // The information icon is used only when there are no audit warnings and none of
                // the three review flags is raised; otherwise the warning icon is shown.
                MessageBox.Show(this,
                    $"TPT conversion, workbook checks and asset-only calculation completed.\n\n" +
                    $"Source: {sourceName}\n" +
                    $"Detected standard: {standard}\n" +
                    $"Supporting assumptions: {supportingAssumptionsDescription}\n" +
                    $"Assets: {summary.AssetCount:N0}\n" +
                    fundDetail +
                    $"Derivative source rows: {summary.DerivativeSourceRows:N0}\n" +
                    $"Derivative contracts: {summary.DerivativeContractCount:N0}\n" +
                    $"Source NAV reconciliation difference: {summary.NavDifference:N2} {summary.ReportingCurrency}\n" +
                    $"Model gross assets: {package.Summary.TotalAssets:N2} {summary.ReportingCurrency}\n" +
                    $"Model derivative liabilities: {package.Summary.DerivativeLiabilities:N2} {summary.ReportingCurrency}\n" +
                    $"Model net asset position: {assetOnlyNav:N2} {summary.ReportingCurrency}\n" +
                    $"Model net asset / source NAV difference: {positionDifference:N2} {summary.ReportingCurrency}\n" +
                    solvencyReportMessage +
                    scrMessage +
                    $"Audit warnings: {summary.WarningCount:N0}\n\n" +
                    $"Saved input workbook:\n{saveDialog.FileName}\n\n" +
                    "The TPT Import Summary, TPT Line Audit and TPT Derivative Groups worksheets show how each holding was converted; TPT SCR Fields gives each line's SCR contribution fields." +
                    reviewMessage,
                    "TPT import complete",
                    MessageBoxButton.OK,
                    summary.WarningCount == 0 && !navGeometryReviewRequired && !navReconciliationReviewRequired && !scrReconciliationReviewRequired
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                tptBusy?.Dispose();
                // Errors from the conversion, re-import, calculation or load all end here, with
                // the exception's message shown.
                MessageBox.Show(this,
                    "The TPT report was not committed to the current run.\n\n" + ex.Message,
                    "TPT import failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                tptBusy?.Dispose();
                // The progress panel and wait cursor are reset however the import ends.
                EndImportProgress();
            }
        }

        /// <summary>
        /// Creates the regulatory settings when missing, so the view model can apply its regime
        /// defaults for the stated overlays to the run.
        /// </summary>
        private RegimeDefaultOutcome UseWorkbookRegulatorySelections(MimeNo.Models.RunModel run, IReadOnlySet<MimeNo.Services.RegimeOverlay> stated)
        {
            run.RegulatoryCalculations ??= new();
            return _vm.ApplyRegimeDefaults(run, stated);
        }

        public bool UseSavedRegimeDefaults
        {
            get => _useSavedRegimeDefaults;
            // This is init-only, so the saved defaults are applied once, at construction; defaults
            // changed later are saved again.
            init
            {
                _useSavedRegimeDefaults = value;
                // When set, the run starts from the customer's saved default regimes.
                if (value) _vm.UseRegimeDefaults(RegimeDefaultsStore.Load(), persist: true);
            }
        }

        private void SaveRegimeDefaults_Click(object sender, RoutedEventArgs e)
        {
            _vm.SaveCurrentRegimesAsDefaults();
        }

        private async void CalculateWaitingRegimes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _vm.CalculateWaitingRegimesAsync();
                if (_isClosing)
                {
                    // The window is closing: there is nothing left to show.
                    return;
                }
                UpdateRegulatoryUiVisibility();
                RenderDashboardCharts();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // AppErrorLog.Write gives the log path or null; the message mentions the file only
                // when one was written.
                var log = AppErrorLog.Write("Calculating the waiting regimes", exception);
                MessageBox.Show(this,
                    "The waiting regimes could not be calculated: " + AppErrorLog.ShortMessage(exception) + "." +
                    (log is null ? string.Empty : "\n\nThe details were saved to " + log + "."),
                    "Default regimes", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ApplyCurrentRegulatorySelections(RunModel run)
        {
            // Creates the settings when missing, then copies each regime switch from the view
            // model, overwriting whatever the imported workbook stated.
            run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            run.RegulatoryCalculations.SolvencyII = _vm.SolvencyIiEnabled;
            run.RegulatoryCalculations.InsuranceCapitalStandard = _vm.InsuranceCapitalStandardEnabled;
            run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = _vm.BermudaBscrEnabled;
            run.RegulatoryCalculations.NaicRiskBasedCapital = _vm.NaicRbcEnabled;
            run.RegulatoryCalculations.CanadaLicat = _vm.LicatEnabled;
            run.RegulatoryCalculations.CanadaMct = _vm.MctEnabled;
            run.RegulatoryCalculations.ChinaCross = _vm.CrossEnabled;
            run.RegulatoryCalculations.AustraliaLagic = _vm.LagicEnabled;
            run.RegulatoryCalculations.JapanEsr = _vm.JapanEsrEnabled;
            run.RegulatoryCalculations.KoreaKics = _vm.KoreaKicsEnabled;
            run.RegulatoryCalculations.TaiwanIcs = _vm.TaiwanIcsEnabled;
            run.RegulatoryCalculations.HongKongRbc = _vm.HkRbcEnabled;
            run.RegulatoryCalculations.SingaporeRbc = _vm.SgRbcEnabled;
            run.RegulatoryCalculations.SwissSst = _vm.SstEnabled;
            run.RegulatoryCalculations.SouthAfricaSam = _vm.SamEnabled;
            run.RegulatoryCalculations.SandPCapital = _vm.SandPEnabled;
        }

        private (CalculationPackage Package, IReadOnlyList<MimeNo.Services.RegimeOverlay> Outstanding, string OutstandingReason) CalculateImportedPackage(
            RunModel run, MimeNo.Services.RegimeDefaultOutcome defaults)
        {
            // Returns the package together with the regimes that were not calculated and the
            // reason given for them.
            var result = MimeNo.Automation.WorkbookOpener.Calculate(run, defaults, _engine);
            return (result.Package, result.NotCalculated, result.Reason);
        }

        private MimeNo.Models.CalculationPackage CalculateImportedPackage(MimeNo.Models.RunModel run)
            => MimeNo.Automation.WorkbookOpener.CalculateOrExplain(run, _engine);

        private void BeginImportProgress(string message, double value)
        {
            // Marks the view model as importing and shows the shared panel. The wait cursor
            // applies to the whole application until EndImportProgress clears it.
            _vm.SetImportInProgress(true);
            ImportProgressText.Text = message;
            // Values are clamped to the bar's range, so a call with 120 on a 0 to 100 bar shows
            // 100.
            ImportProgressBar.Value = Math.Clamp(value, ImportProgressBar.Minimum, ImportProgressBar.Maximum);
            ImportProgressPanel.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        private async Task SetImportProgressAsync(string message, double value)
        {
            ImportProgressText.Text = message;
            ImportProgressBar.Value = Math.Clamp(value, ImportProgressBar.Minimum, ImportProgressBar.Maximum);
            // Task.Yield hands control back to the dispatcher before the caller continues, giving
            // the new text and value a chance to update.
            await Task.Yield();
        }

        private void EndImportProgress()
        {
            // Undoes every change BeginImportProgress made, including the view model's import
            // flag.
            Mouse.OverrideCursor = null;
            ImportProgressPanel.Visibility = Visibility.Collapsed;
            ImportProgressBar.Value = 0;
            ImportProgressText.Text = string.Empty;
            _vm.SetImportInProgress(false);
        }

        private static string UniqueFilePath(string path)
        {
            // Returns the path unchanged when no file exists there. Otherwise it tries numbered
            // names from 2 upward, keeping folder and extension: Report.xlsx, then Report
            // (2).xlsx, then Report (3).xlsx.
            if (!File.Exists(path)) return path;
            var directory = Path.GetDirectoryName(path) ?? string.Empty;
            var stem = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var number = 2; ; number++)
            {
                var candidate = Path.Combine(directory, $"{stem} ({number}){extension}");
                if (!File.Exists(candidate)) return candidate;
            }
        }

        private static string MakeSafeFileStem(string? value)
        {
            // Replaces each character invalid in file names with an underscore, then trims; for
            // example, A/B gives A_B. Null, empty or all-whitespace input gives TPT_Portfolio.
            var invalid = Path.GetInvalidFileNameChars().ToHashSet();
            var safe = new string((value ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(safe) ? "TPT_Portfolio" : safe;
        }

        private async void ExportResults_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = $"{SafeFileName(_vm.RunName)}-results.xlsx",
                Title = "Export insurance capital model calculation results"
            };
            SaveFileDialog Localized(SaveFileDialog value) => Services.DialogText.Localized(value);
            // Cancelling the dialog ends the export before any recalculation or busy state starts.
            if (Localized(dialog).ShowDialog(this) != true) return;

            try
            {
                string snapshotJson;
                var path = dialog.FileName;
                using (var busy = _vm.BeginBusy("export-results", "Exporting results to Excel…"))
                {
                    // The live run is recalculated before the snapshot of its inputs is taken.
                    await RecalculateInBackgroundAsync();
                    // A snapshot of the current inputs taken on the main thread, computed and
                    // exported on a worker from a detached copy; serialising isn't free, but it
                    // keeps the live model out of the background thread entirely.
                    snapshotJson = JsonSerializer.Serialize(_vm.Snapshot());
                    // The worker deserialises its own RunModel and creates its own engine and
                    // workbook service, so no object it touches is shared with the window.
                    await RunInBackgroundAsync("Exporting results to Excel…", () =>
                    {
                        var run = DetachedRun(snapshotJson);
                        var engine = new SolvencyCalculationEngine();
                        var package = engine.Calculate(run);
                        // The export receives the scenario run prepared by the engine, not the raw
                        // run, together with the calculated package.
                        var scenarioRun = engine.PrepareScenarioRun(run);
                        new ExcelWorkbookService().ExportResults(path, scenarioRun, package);
                    });
                    // Complete is reached only if the worker returned without throwing; the using
                    // disposes the scope either way.
                    busy.Complete();
                }
                MessageBox.Show(this, $"Results, capital aggregation and full cashflow detail exported to:\n{path}", "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in recalculation, snapshot, calculation or writing is shown with its
                // message, and no completion message appears.
                MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task<bool> RecalculateInBackgroundAsync()
        {
            // The wait cursor is cleared in finally even if recalculation throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try { return await _vm.RecalculateAsync(); }
            finally { Mouse.OverrideCursor = null; }
        }

        private async Task RunInBackgroundAsync(string message, Action work)
        {
            // Reuses the import progress panel, starting at 0, and switches it to indeterminate.
            BeginImportProgress(message, 0);
            ImportProgressBar.IsIndeterminate = true;
            // No percentage for these: the work is a single step, so the bar just has to
            // say it is still working.
            using var busy = _vm.BeginBusy(message, message);
            try
            {
                await Task.Run(work);
                // The busy scope is marked complete only on success; the using disposes it either
                // way.
                busy.Complete();
            }
            finally
            {
                // Indeterminate mode is turned off before the shared panel is reset, so the next
                // import shows a normal percentage bar.
                ImportProgressBar.IsIndeterminate = false;
                EndImportProgress();
            }
        }

        // A deep copy of the current run for the worker to work from. Throws if the
        // snapshot cannot be re-read.
        private static RunModel DetachedRun(string snapshotJson) =>
            JsonSerializer.Deserialize<RunModel>(snapshotJson)
            ?? throw new InvalidDataException("Could not create a detached copy of the inputs for the export.");
    }
}
