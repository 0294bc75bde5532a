/*
 * Runs the main window's workbook commands: adding release workbooks to curve data, loading and
 * rebuilding curves, opening input workbooks from a dialog, the example window or a drag and drop,
 * and keeping the workbook summary panel and tab selection consistent. Every import goes through
 * ImportWorkbookFromPathAsync. It sends optimiser and strategic allocation workbooks to their own
 * pages, reads the workbook off the UI thread, and lets the user review any check findings. It
 * then calculates the run off the UI thread, loads it into the view model and refreshes the
 * dependent pages. Three fields tie the handlers together. _lastImportedWorkbookPath seeds dialog
 * folders and curve-data lookups, _lastImportDiagnostics backs the review button, and
 * _supportingInputWorkbookPath feeds the Bermuda SBA page. Most commands return immediately when
 * the view model reports interaction disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Win32;

#region Usings
using CoreEngine = global::MimeNo.Engine;
using System.Windows.Threading;
using MimeNo.Models;
using MimeNo.Help;
using MimeNo.Services;
using MimeNo.Services.Optimiser;
using MimeNo.Bratedor;
using MimeNo.ViewModels;
#endregion

namespace MimeNo
{
    public partial class MainWindow : Window, IUserGuideHost
    {
        // ----------------------------------------------------------------- curve data

        private void AddEiopaFilesToCurveData_Click(object sender, RoutedEventArgs e)
        {
            // Returns before any dialog opens while the view model reports interaction disabled.
            if (!_vm.IsInteractionEnabled) return;

            // Three dialogs run in sequence: the base curve data workbook, the release workbooks,
            // then the output path. Cancelling any one of them ends the command before anything is
            // written.
            var baseDialog = DialogText.Localized(new OpenFileDialog
            {
                Title = "Choose the curve data workbook to put EIOPA's parameters in",
                Filter = "Excel workbooks (*.xlsx)|*.xlsx",
                CheckFileExists = true,
                InitialDirectory = GetInitialWorkbookDirectory()
            });
            if (baseDialog.ShowDialog(this) != true) return;
            // The later dialogs open in the base workbook's folder. If GetDirectoryName yields
            // null, they fall back to the last imported workbook's folder, which may itself be
            // null.
            var folder = Path.GetDirectoryName(baseDialog.FileName) ?? GetInitialWorkbookDirectory();

            var releaseDialog = DialogText.Localized(new OpenFileDialog
            {
                Title = "Choose EIOPA's parameter and representative portfolio workbooks",
                Filter = "Excel workbooks (*.xlsx)|*.xlsx",
                Multiselect = true,
                CheckFileExists = true,
                InitialDirectory = folder
            });
            // Several release workbooks can be chosen. An empty selection is treated the same as
            // cancelling.
            if (releaseDialog.ShowDialog(this) != true || releaseDialog.FileNames.Length == 0) return;

            // The suggested name is derived from the base workbook, so "Curves.xlsx" proposes
            // "Curves (EIOPA).xlsx" in the same folder rather than the base file itself.
            var output = DialogText.Localized(new SaveFileDialog
            {
                Title = "Save the curve data workbook with EIOPA's parameters",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = Path.GetFileNameWithoutExtension(baseDialog.FileName) + " (EIOPA).xlsx",
                InitialDirectory = folder
            });
            if (output.ShowDialog(this) != true) return;

            IReadOnlyList<string> written;
            // Only the listed exception types become a warning box showing the exception's
            // message. Any other exception leaves the click handler unhandled.
            try
            {
                written = _vm.AddEiopaFilesToCurveData(baseDialog.FileName, releaseDialog.FileNames, output.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException or ArgumentException or FormatException)
            {
                MessageBox.Show(this, ex.Message, "Add EIOPA's parameters", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each written entry becomes a bullet, so entries "A" and "B" read "• A\n• B". Only a
            // Yes answer goes on to load the new file.
            if (MessageBox.Show(this,
                    $"Written to {output.FileName}:\n\n• {string.Join("\n• ", written)}\n\n" +
                    "Load it into this run now (and build its regimes)?",
                    "Add EIOPA's parameters", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }
            // Switches to the curve builder page first, because the load report that follows
            // points the user to the table on that page.
            MainTabs.SelectedItem = CurveBuilderTab;
            // Reuses the shared load path with just the new output file. That method checks the
            // interaction flag again.
            LoadCurveDataWorkbooks(new[] { output.FileName });
        }

        /// <summary>
        /// Has no interaction check of its own; LoadCurveDataWorkbooks applies it after the dialog
        /// closes.
        /// </summary>
        private void LoadCurveDataWorkbooks_Click(object sender, RoutedEventArgs e)
        {
            var dialog = DialogText.Localized(new OpenFileDialog
            {
                Title = "Load curve data — select the curve data workbook (or workbooks of an earlier release)",
                Filter = "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                Multiselect = true,
                CheckFileExists = true,
                InitialDirectory = GetInitialWorkbookDirectory()
            });
            if (dialog.ShowDialog(this) == true) LoadCurveDataWorkbooks(dialog.FileNames);
        }

        private void LoadCurveDataWorkbooks(string[] paths)
        {
            // Guard shared by both callers. An empty path array returns silently, without a report
            // box.
            if (!_vm.IsInteractionEnabled || paths.Length == 0) return;
            var report = _vm.LoadCurveDataWorkbooks(paths, _lastImportedWorkbookPath);
            // The report's AnyLoaded flag chooses both the extra sentence about the curve builder
            // table and the icon: information when something loaded, warning otherwise.
            MessageBox.Show(this,
                report.Text + (report.AnyLoaded ? "\n\nThe table on the Curve builder page shows, for every regime, " +
                               "what is built and the next step." : string.Empty),
                "Load curve data", MessageBoxButton.OK,
                report.AnyLoaded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void ReloadAndBuildAllCurves_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.IsInteractionEnabled) return;
            // No file dialog is shown. The view model works from its current state together with
            // the last imported workbook path, and the same AnyLoaded rule picks the icon.
            var report = _vm.ReloadAndBuildAllCurves(_lastImportedWorkbookPath);
            MessageBox.Show(this, report.Text, "Reload and build all", MessageBoxButton.OK,
                report.AnyLoaded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void UseBuiltCurves_Click(object sender, RoutedEventArgs e)
        {
            // This button and the next ignore clicks silently while interaction is disabled; no
            // message is shown.
            if (_vm.IsInteractionEnabled) _vm.UseBuiltCurvesForAll();
        }

        private void UseSuppliedCurves_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.IsInteractionEnabled) _vm.UseSuppliedCurvesForAll();
        }

        private void OpenCurveDataWorkbook_Click(object sender, RoutedEventArgs e)
        {
            // The regime is taken from the clicked element, so one handler serves every regime
            // row.
            var regime = RegimeOf(sender);
            var path = _vm.CurveDataWorkbookFullPath(regime, _lastImportedWorkbookPath);
            // An empty path means no workbook is known for the regime, while a non-empty path that
            // no longer exists on disk means a missing file. Each case gets its own message and
            // Excel is not opened.
            if (path.Length == 0 || !File.Exists(path))
            {
                MessageBox.Show(this,
                    path.Length == 0
                        ? "No curve data workbook is loaded for " + CurveSources.RegimeLabel(regime) +
                          ". Use Create curve data workbook… (step 1) or Load curve data… (step 3)."
                        : "The file " + path + " does not exist.",
                    "Open curve data workbook", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenInExcel(path);
        }

        private void OpenMarketSwapCurves_Click(object sender, RoutedEventArgs e)
        {
            // Navigation is two-level: the outer market data tab must be selected before its inner
            // interest curves view.
            MainTabs.SelectedItem = MarketDataTab;
            MarketDataViews.SelectedItem = InterestCurvesTab;
        }

        private void TestBatchImport_Click(object sender, RoutedEventArgs e)
        {
            // LicenceAllows decides whether the batch feature is available, and a false result
            // ends the command here.
            if (!LicenceAllows(MimeNo.Licensing.LicenceFeature.Batch)) return;

            // The test window is modal and owned by this window. It starts in the last imported
            // workbook's folder, which may be null.
            var window = new BatchImportTestWindow(GetInitialWorkbookDirectory())
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void OpenNavigationPage_Click(object sender, RoutedEventArgs e)
        {
            // The target page name comes from the sender's Tag and is resolved with FindName. The
            // page is selected only if it is a TabItem and currently Visible, so a navigation link
            // never brings forward a hidden page.
            if (sender is FrameworkElement { Tag: string pageName } &&
                FindName(pageName) is TabItem page &&
                page.Visibility == Visibility.Visible)
            {
                MainTabs.SelectedItem = page;
            }
        }

        private void OpenIcsResults_Click(object sender, RoutedEventArgs e)
        {
            // Each of the four ICS-family handlers preselects its basis only when the view model
            // offers it among IcsFamilyChoices. It then delegates to the shared navigation with
            // the same sender, so that sender's Tag decides the page.
            if (_vm.IcsFamilyChoices.Contains(Engine.Ics.IcsBasis.Ics.Name))
                _vm.SelectedIcsFamilyBasis = Engine.Ics.IcsBasis.Ics.Name;
            OpenNavigationPage_Click(sender, e);
        }

        private void OpenEsrResults_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.IcsFamilyChoices.Contains(Engine.Ics.IcsBasis.JapanEsr.Name))
                _vm.SelectedIcsFamilyBasis = Engine.Ics.IcsBasis.JapanEsr.Name;
            OpenNavigationPage_Click(sender, e);
        }

        private void OpenKicsResults_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.IcsFamilyChoices.Contains(Engine.Ics.IcsBasis.KoreaKics.Name))
                _vm.SelectedIcsFamilyBasis = Engine.Ics.IcsBasis.KoreaKics.Name;
            OpenNavigationPage_Click(sender, e);
        }

        private void OpenTwIcsResults_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.IcsFamilyChoices.Contains(Engine.Ics.IcsBasis.TaiwanIcs.Name))
                _vm.SelectedIcsFamilyBasis = Engine.Ics.IcsBasis.TaiwanIcs.Name;
            OpenNavigationPage_Click(sender, e);
        }

        private void ShowVisibleTabs()
        {
            // Walks a fixed list of tab controls, skipping any that are null.
            foreach (var tabControl in new[] { MainTabs, AssetHoldingsViews, AssetFundViews, AssetSecuritisationViews,
                AssetSftViews, AssetDerivativeViews, LiabilityViews, RegulatoryParameterTabs, IcsResultViews,
                SensitivityViews, ProjectionViews })
            {
                if (tabControl is null)
                {
                    continue;
                }

                // A selection is corrected only when nothing is selected or the selected page is
                // not shown; a valid selection is left alone. For example, if the selected first
                // page becomes hidden and the second is shown, the second becomes selected.
                if (tabControl.SelectedItem is not TabItem selected || !IsShownPage(selected))
                {
                    var first = tabControl.Items.OfType<TabItem>().FirstOrDefault(IsShownPage);
                    // When no page in the control is shown, leave it deselected instead of
                    // displaying an empty header strip. Programmatic navigation can still
                    // select a page explicitly and make the control visible again.
                    if (first is not null)
                    {
                        tabControl.SelectedItem = first;
                    }
                    else if (tabControl.SelectedIndex >= 0)
                    {
                        // Checking SelectedIndex first avoids reassigning -1 to a control that is
                        // already deselected.
                        tabControl.SelectedIndex = -1;
                    }
                }
            }
        }

        /// <summary>
        /// A page counts as shown only when it is both Visible and Focusable, so a visible but
        /// non-focusable tab is passed over.
        /// </summary>
        private static bool IsShownPage(TabItem tab) => tab.Visibility == Visibility.Visible && tab.Focusable;

        private void NewRun_Click(object sender, RoutedEventArgs e)
        {
            // Stops without changing anything if the user does not confirm discarding unsaved
            // changes.
            if (!ConfirmUnsavedChanges()) return;
            _vm.NewRun();
            // Clearing the parked supporting workbook stops OpenBermudaSba from handing the
            // previous run's file to the SBA page.
            _supportingInputWorkbookPath = null;
            // The view model is reset first, then the dependent pages are refreshed against the
            // new run. ClearWorkbookContext comes last and also clears the SBA workbook, the last
            // diagnostics and the last imported path.
            OptimiserView.ViewModel.RunChanged();
            MatchingAdjustmentPage.ViewModel.RunChanged();
            RenderDashboardCharts();
            InitializeHumanReadableDataViews();
            RefreshAssetRatingColumns();
            ClearWorkbookContext();
        }

        private async void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the curve dialogs, this one is localised only when it is shown, and its
            // initial folder is set only when a non-blank folder is known.
            var dialog = new OpenFileDialog
            {
                Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*",
                Title = "Open insurance capital input workbook",
                CheckFileExists = true,
                Multiselect = false
            };

            var initialDirectory = GetInitialWorkbookDirectory();
            if (!string.IsNullOrWhiteSpace(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            // From the reading step onward, the import method reports its own failures in a
            // message box, so awaiting it in this async void handler does not normally surface
            // read or calculation errors here.
            if (dialog.Localized().ShowDialog(this) == true)
                await ImportWorkbookFromPathAsync(dialog.FileName);
        }

        private async void GenerateExampleWorkbooks_Click(object sender, RoutedEventArgs e)
        {
            // The window receives the remembered example folder. Its Folder is kept afterwards
            // even when the window is cancelled, and a null Folder keeps the previous value.
            var window = new ExampleWorkbooksWindow(_exampleWorkbookFolder) { Owner = this };
            var result = window.ShowDialog();
            _exampleWorkbookFolder = window.Folder ?? _exampleWorkbookFolder;
            // Imports only when the window closed with OK and named a workbook to open.
            if (result != true || string.IsNullOrWhiteSpace(window.WorkbookToOpen))
            {
                return;
            }

            await ImportWorkbookFromPathAsync(window.WorkbookToOpen);
        }

        private async Task ImportWorkbookFromPathAsync(string path)
        {
            // Checks run in a fixed order: interaction, extension, optimiser detection, allocation
            // detection, the unsaved-changes prompt, then the import itself. The detection
            // branches return before ConfirmUnsavedChanges, so opening an optimiser or allocation
            // workbook never asks about or alters the current run.
            if (!_vm.IsInteractionEnabled)
            {
                return;
            }

            // Only the extension is checked, without case sensitivity, so "Book.XLSX" passes while
            // a ".xls" file gets this message.
            if (!IsSupportedWorkbook(path))
            {
                MessageBox.Show(
                    this,
                    "Select an .xlsx or .xlsm workbook.",
                    "Unsupported workbook",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The portfolio optimiser has its own input and output workbook formats.
            // Open it rather than telling the user to drag it onto this pane.
            var optimiserKind = OptimiserWorkbookDetection.Detect(path);
            if (optimiserKind != OptimiserWorkbookKind.None)
            {
                // The flag is true only for an optimiser output workbook (a proposal), and it is passed to
                // OpenWorkbookAsync as its second argument.
                var input = optimiserKind == OptimiserWorkbookKind.Output;
                // The wording follows the flag: true produces the proposal (output) text, false
                // the input text.
                if (MessageBox.Show(
                        this,
                        (input
                            ? "This is a portfolio optimiser output workbook (a proposal)"
                            : "This is a portfolio optimiser input workbook")
                        + ", not an input workbook of the regulatory model. The current run is not changed.\n\n"
                        + "Open it on the Portfolio optimiser page?",
                        "Portfolio optimiser workbook",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    ShowModulePage(_optimiserHost, PortfolioOptimiserTab);
                    await OptimiserView.OpenWorkbookAsync(path, input);
                }
                return;
            }

            // So does the strategic asset allocation module.
            var bratedorKind = BratedorWorkbookDetection.Detect(path);
            // A results workbook is only described to the user; nothing is opened or loaded.
            if (bratedorKind == BratedorWorkbookKind.Results)
            {
                MessageBox.Show(
                    this,
                    "This is a strategic asset allocation results workbook, not an input workbook of the regulatory "
                    + "model or of the study. Open it in Excel to review the saved results.",
                    "Strategic asset allocation results",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (bratedorKind == BratedorWorkbookKind.Input)
            {
                if (MessageBox.Show(
                        this,
                        "This is a strategic asset allocation input workbook, not an input workbook of the regulatory "
                        + "model. The current run is not changed.\n\n"
                        + "Open it on the Strategic asset allocation page?",
                        "Strategic asset allocation workbook",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    ShowModulePage(_bratedorHost, StrategicAllocationTab);
                    await BratedorView.OpenWorkbookAsync(path);
                }
                return;
            }

            // Reached only for workbooks that neither detector recognised.
            if (!ConfirmUnsavedChanges()) return;

            try
            {
                // Progress advances 8, 68, 94 and 100. The finally block's EndImportProgress runs
                // on every exit, including a cancelled review and a parked position-limit
                // workbook.
                BeginImportProgress("Reading input workbook…", 8);
                // The busy note's size is the file length in whole kilobytes, clamped so the cast
                // cannot overflow; 5,000,000 bytes gives 4882.
                var fileSizeKilobytes = (int)Math.Min(
                    int.MaxValue,
                    new FileInfo(path).Length / 1024);
                WorkbookImportResult importResult;
                using (var reading = _vm.BeginBusy(
                    "import-read",
                    "Reading " + Path.GetFileName(path) + "…",
                    detail: null,
                    size: fileSizeKilobytes))
                {
                    // Reading runs on the thread pool so the window stays responsive. The result
                    // carries the run, the diagnostics and the regimes stated in the workbook.
                    importResult = await Task.Run(() => _excel.ImportWithDiagnostics(path));
                    // Complete is reached only when the read returns; a throwing read skips it and
                    // goes straight to the catch.
                    reading.Complete();
                }

                // The review window appears only when the checks found errors or warnings. A clean
                // read continues without asking.
                if (importResult.Diagnostics.HasErrors || importResult.Diagnostics.HasWarnings)
                {
                    // The cursor override is cleared while the modal review is open and set back
                    // to the wait cursor afterwards, because the import continues.
                    Mouse.OverrideCursor = null;
                    var reviewWindow = new WorkbookImportReviewWindow(importResult.Diagnostics) { Owner = this };
                    var imported = reviewWindow.ShowDialog() == true;
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (!imported)
                    {
                        // Cancelled with problems found: keep the review available from
                        // the main window even though nothing was imported.
                        if (importResult.Diagnostics.HasErrors)
                        {
                            // Only a review with errors keeps its diagnostics and path. Cancelling
                            // a warnings-only review leaves the previous workbook context as it
                            // was.
                            _lastImportDiagnostics = importResult.Diagnostics;
                            _lastImportedWorkbookPath = path;
                            UpdateWorkbookContext(path, importResult.Diagnostics);
                        }
                        return;
                    }
                }

                // Even after the review is accepted, a null Run stops the import. The
                // InvalidDataException carries the diagnostics' failure message, and
                // ImportFailureMessage shows that message as is.
                var run = importResult.Run
                    ?? throw new InvalidDataException(importResult.Diagnostics.BuildFailureMessage());
                // Stored only once a run exists, so the review button and later dialog folders now
                // follow this workbook.
                _lastImportDiagnostics = importResult.Diagnostics;
                _lastImportedWorkbookPath = path;

                // Regime selections stated in the workbook are applied.
                var regimeDefaults = UseWorkbookRegulatorySelections(run, importResult.StatedRegimes);

                // A file opened over the position limit is a supporting workbook,
                // not a drop-in replacement: it is parked instead of loaded.
                if (OpenedOverPositionLimit(run, Path.GetFileName(path)))
                {
                    // The parked workbook is kept for the SBA page and shown in the context panel,
                    // but the run is not loaded and the current results stay.
                    _supportingInputWorkbookPath = path;
                    UpdateWorkbookContext(path, importResult.Diagnostics);
                    return;
                }

                // The busy size is the total number of records to calculate, for example 100
                // assets + 40 liabilities + 5 derivatives + 3 financing transactions = 148.
                using (var calculating = _vm.BeginBusy(
                    "import-calculate",
                    "Calculating the imported run…",
                    detail: null,
                    size: run.Assets.Count + run.Liabilities.Count + run.Derivatives.Count
                        + run.SecuritiesFinancingTransactions.Count))
                {
                    await SetImportProgressAsync("Calculating imported run…", 68);
                    // Calculation runs on the thread pool. Besides the package, it returns the
                    // regimes that could not be calculated and the reason.
                    var packageResult = await Task.Run(() => CalculateImportedPackage(run, regimeDefaults));
                    var package = packageResult.Package;
                    var outstanding = packageResult.Outstanding;
                    var outstandingReason = packageResult.OutstandingReason;

                    // Any regime that could not be calculated is recorded with the reason.
                    if (outstanding.Count > 0)
                    {
                        // The with expression copies the defaults and replaces only the two
                        // not-calculated fields. When nothing is outstanding, the defaults pass
                        // through unchanged.
                        regimeDefaults = regimeDefaults with { NotCalculated = outstanding, NotCalculatedReason = outstandingReason };
                    }

                    await SetImportProgressAsync("Updating results…", 94);
                    calculating.Update("Updating the results pages…");
                    // Yield a frame at background priority so the busy note can paint
                    // before the dispatcher is occupied laying out the result pages.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    // The refresh calls after the load mirror NewRun's sequence. The SBA page is
                    // also handed this workbook, which is kept as the supporting workbook as well.
                    _vm.LoadImportedRun(run, package, Path.GetFileName(path), regimesFromWorkbook: true, regimeDefaults);
                    _supportingInputWorkbookPath = path;
                    SbaView.ViewModel.SetWorkbook(path);
                    OptimiserView.ViewModel.RunChanged();
                    MatchingAdjustmentPage.ViewModel.RunChanged();
                    RenderDashboardCharts();
                    InitializeHumanReadableDataViews();
                    RefreshAssetRatingColumns();
                    calculating.Complete();
                }

                await SetImportProgressAsync("Import complete", 100);
                // Updated only after a successful calculation and load.
                UpdateWorkbookContext(path, importResult.Diagnostics);
            }
            catch (Exception ex)
            {
                // Clears the wait cursor so the error box is not shown under it. The failure is
                // logged first so the message can name the log file, and an empty log path simply
                // omits that sentence.
                Mouse.OverrideCursor = null;
                var logPath = AppErrorLog.Write("Opening workbook " + path, ex, null, false);
                MessageBox.Show(
                    this,
                    ImportFailureMessage(ex, logPath),
                    "Import failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, on failure, and on every return inside the try block.
                EndImportProgress();
            }
        }

        /// <summary>
        /// The text shown when a workbook's import fails. Known, user-facing
        /// reasons are shown as they are; anything unexpected gets the generic
        /// message and pointer to the error log.
        /// </summary>
        internal static string ImportFailureMessage(Exception exception, string logPath)
        {
            // The log sentence is appended only when a non-blank log path is given.
            var logClause = string.IsNullOrWhiteSpace(logPath)
                ? string.Empty
                : "\n\nThe technical details were saved to " + logPath + ".";
            // Only these three exception types are shown with their own message. For example, an
            // InvalidDataException saying "Sheet missing" with log "err.log" shows that text, a
            // blank line, then the saved-to sentence. Any other exception, such as a
            // NullReferenceException, gets the generic text instead.
            var userFacingReason = exception is InvalidDataException or IOException or UnauthorizedAccessException;
            return userFacingReason
                ? exception.Message + logClause
                : "The workbook could not be opened because of an unexpected problem while reading it. "
                  + "Check that it is an SCR Calculator input workbook saved from Excel (.xlsx or .xlsm) and "
                  + "try again. Your current inputs are unchanged." + logClause;
        }

        private static bool IsSupportedWorkbook(string path)
        {
            // GetExtension includes the leading dot, so "book.XLSM" passes while "book.xls" and a
            // path with no extension fail.
            var extension = Path.GetExtension(path);
            return extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        private string GetInitialWorkbookDirectory()
        {
            // A folder is offered only when the last imported workbook still exists. Otherwise
            // null is returned, which leaves the dialogs at their default folder.
            var sourcePath = _lastImportedWorkbookPath;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return null;
            }

            return Path.GetDirectoryName(sourcePath);
        }

        private void MainWindow_PreviewDragOver(object sender, DragEventArgs e)
        {
            // The effect defaults to None and becomes Copy only for exactly one supported workbook
            // while interaction is enabled. Marking the preview handled keeps this decision final.
            e.Effects = DragDropEffects.None;
            if (_vm.IsInteractionEnabled
                && e.Data.GetDataPresent(DataFormats.FileDrop)
                && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths
                && IsSupportedWorkbook(paths[0]))
            {
                e.Effects = DragDropEffects.Copy;
            }
            e.Handled = true;
        }

        private async void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // Marked handled before any check. Interaction is checked again because its state may
            // change between drag-over and drop.
            e.Handled = true;
            if (!_vm.IsInteractionEnabled)
            {
                return;
            }

            // Several files or non-file data get this message. A single file with an unsupported
            // extension is passed on and rejected inside ImportWorkbookFromPathAsync with its own
            // message.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)
                || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } paths)
            {
                MessageBox.Show(
                    this,
                    "Drop one .xlsx or .xlsm input workbook at a time.",
                    "Open workbook",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            await ImportWorkbookFromPathAsync(paths[0]);
        }

        private void ReviewWorkbookChecks_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to review before the first import, after NewRun, or after
            // ShowInputContext.
            if (_lastImportDiagnostics is null)
            {
                return;
            }

            // Opened with reviewOnly set, and the dialog result is ignored, so this handler never
            // imports anything.
            var window = new WorkbookImportReviewWindow(_lastImportDiagnostics, reviewOnly: true)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void UpdateWorkbookContext(string path, WorkbookImportDiagnostics diagnostics)
        {
            // Swaps the empty hint for the context panel and shows the file name, with the full
            // path as tooltip.
            WorkbookEmptyHint.Visibility = Visibility.Collapsed;
            WorkbookContextPanel.Visibility = Visibility.Visible;
            WorkbookContextIcon.Text = "\uE8A5";
            WorkbookContextFileText.Text = Path.GetFileName(path);
            WorkbookContextFileText.ToolTip = path;
            WorkbookContextMetaText.Text = diagnostics.RecordSummary + " • " + diagnostics.WorkbookSummary;
            // The badge reports the most severe state, so errors outrank warnings, and a count of
            // one drops the plural: 1 gives "1 error", 3 gives "3 warnings".
            WorkbookContextBadge.Text = diagnostics.HasErrors
                ? $"{diagnostics.ErrorCount} error{(diagnostics.ErrorCount == 1 ? string.Empty : "s")}"
                : diagnostics.HasWarnings
                    ? $"{diagnostics.WarningCount} warning{(diagnostics.WarningCount == 1 ? string.Empty : "s")}"
                    : "Checks passed";
            // The review button is rendered in the status tone of the checks.
            ReviewWorkbookChecksButton.Tag = diagnostics.HasErrors ? "Error"
                : diagnostics.HasWarnings ? "Warning"
                : "Passed";
            // Uses the same three-way choice as the badge text and the button tone, so all three
            // stay in step.
            WorkbookContextBadgeIcon.Text = diagnostics.HasErrors ? "\uE783"
                : diagnostics.HasWarnings ? "\uE7BA"
                : "\uE73E";
            // Always shown here, because a diagnostics object exists for this workbook.
            ReviewWorkbookChecksButton.Visibility = Visibility.Visible;
        }

        private void OpenBermudaSba_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while Bermuda BSCR is disabled in the view model.
            if (!_vm.BermudaBscrEnabled) return;
            MainTabs.SelectedItem = BermudaSbaTab;
            // A workbook already set on the SBA page takes priority. The supporting workbook is
            // handed over only when the page has none and a path is parked or loaded.
            if (string.IsNullOrWhiteSpace(SbaView.ViewModel.WorkbookPath)
                && !string.IsNullOrWhiteSpace(_supportingInputWorkbookPath))
            {
                SbaView.ViewModel.SetWorkbook(_supportingInputWorkbookPath);
            }
        }

        private void ShowInputContext(string title, string detail, string glyph)
        {
            // Clears the stored diagnostics and hides the review button so the panel can describe
            // a non-workbook input without offering stale checks. _lastImportedWorkbookPath is
            // left as it was, so dialog folders still follow it.
            _lastImportDiagnostics = null;
            WorkbookEmptyHint.Visibility = Visibility.Collapsed;
            WorkbookContextPanel.Visibility = Visibility.Visible;
            WorkbookContextIcon.Text = glyph;
            WorkbookContextFileText.Text = title;
            WorkbookContextFileText.ToolTip = title;
            WorkbookContextMetaText.Text = detail;
            ReviewWorkbookChecksButton.Visibility = Visibility.Collapsed;
        }

        private void ClearWorkbookContext()
        {
            // Passing null with disable clears the SBA workbook and returns that page to its
            // default, switched off.
            SbaView.ViewModel.SetWorkbook(null, disable: true);
            // After these lines, GetInitialWorkbookDirectory returns null and the review handler
            // has nothing to show.
            _lastImportDiagnostics = null;
            _lastImportedWorkbookPath = null;
            WorkbookContextPanel.Visibility = Visibility.Collapsed;
            ReviewWorkbookChecksButton.Visibility = Visibility.Collapsed;
            WorkbookEmptyHint.Visibility = Visibility.Visible;
        }

        private void OpenHeaderMenu_Click(object sender, RoutedEventArgs e)
        {
            // Only an element that carries a context menu can open one.
            if (sender is not FrameworkElement { ContextMenu: { } menu })
            {
                return;
            }

            // Menu item states are refreshed before the menu opens, so it never shows stale
            // enabled states.
            UpdateHeaderMenuStates();
            // The menu is anchored below the sender unless the sibling just before it in the same
            // panel is a Button. For example, as the third child with a Button second, it drops
            // under that Button, while as the first child (index 0) it stays on the sender.
            UIElement placement = sender as FrameworkElement;
            if (((FrameworkElement)sender).Parent is Panel { } panel)
            {
                var ownIndex = panel.Children.IndexOf((FrameworkElement)sender);
                if (ownIndex > 0 && panel.Children[ownIndex - 1] is Button anchorButton)
                {
                    placement = anchorButton;
                }
            }

            menu.PlacementTarget = placement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
