/*
 * Runs a packaged-build smoke test: it imports a workbook given on the command line, calculates
 * it, and shows the main window and each editor and investigation window off-screen. Every
 * assertion goes through Check, which only records a named pass or fail, so one failed condition
 * does not stop the run. Only an exception ends it early. A trace listener collects WPF binding
 * errors while the test runs, and each distinct one becomes a failed check. Run then writes all
 * results as indented JSON to the report path and returns 0 only if no check failed.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo;

/// <summary>
/// A deliberately small, headless-friendly WPF launch audit for the packaged executable. It imports
/// an external workbook and calculates it. It then opens the main window, the editors and the
/// investigation windows off-screen. This exercises the compiled XAML, bindings, resources, dynamic
/// tabs and DataGrid columns of the visible executable without any user interaction.
/// </summary>
internal static class WindowsPackageSmokeTest
{
    /// <summary>
    /// One shared options instance is reused by every WriteReport call, so serializer metadata is
    /// not rebuilt on each write.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Receives WPF data-binding trace output for the length of Run and keeps only the messages
    /// that match known binding-failure patterns.
    /// </summary>
    private sealed class BindingFailureTraceListener : TraceListener
    {
        /// <summary>
        /// Holds the pieces of a message that arrive through Write until WriteLine ends the entry.
        /// </summary>
        private readonly StringBuilder _current = new();
        internal List<string> CriticalMessages { get; } = [];

        /// <summary>
        /// Only buffers the text. A message sent in several Write calls is matched as one entry
        /// when WriteLine arrives.
        /// </summary>
        public override void Write(string? message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                _current.Append(message);
            }
        }

        public override void WriteLine(string? message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                _current.Append(message);
            }

            // Ends the current entry and clears the buffer first, so the next message starts empty
            // even if this one is ignored.
            var entry = _current.ToString();
            _current.Clear();
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            // WPF reports these binding failures only as trace messages. Treat them as the
            // release failure.
            if (entry.Contains("TwoWay or OneWayToSource binding cannot work on the read-only property", StringComparison.OrdinalIgnoreCase)
                || entry.Contains("BindingExpression path error", StringComparison.OrdinalIgnoreCase)
                || entry.Contains("property not found on", StringComparison.OrdinalIgnoreCase)
                || entry.Contains("Cannot convert source type", StringComparison.OrdinalIgnoreCase))
            {
                // The entry is trimmed before storing, so identical messages compare equal in the
                // Distinct pass in Run.
                CriticalMessages.Add(entry.Trim());
            }
        }
    }

    /// <summary>
    /// Becomes the JSON report. Its properties are serialized under their own names, and the
    /// nullable ratio is written as null when the engine gives none.
    /// </summary>
    private sealed class PackageSmokeReport
    {
        public bool Success { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
        public string ExecutableDirectory { get; set; } = string.Empty;
        public string Runtime { get; set; } = string.Empty;
        public string OperatingSystem { get; set; } = string.Empty;
        public string InputWorkbook { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public double? SolvencyRatio { get; set; }
        public List<PackageSmokeCheck> Checks { get; set; } = [];
    }

    private sealed class PackageSmokeCheck
    {
        public string Name { get; set; } = string.Empty;
        public bool Passed { get; set; }
        public string Detail { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns the process exit code: 0 when every recorded check passed, and 1 for any failed
    /// check or any exception.
    /// </summary>
    public static int Run(string requestedReportPath, string? requestedWorkbookPath = null)
    {
        // The report path is worked out before the try block, so the catch block can still write a
        // report even when the setup fails.
        var reportPath = ResolveReportPath(requestedReportPath);
        var report = new PackageSmokeReport
        {
            StartedUtc = DateTime.UtcNow,
            ExecutableDirectory = AppContext.BaseDirectory,
            Runtime = RuntimeInformation.FrameworkDescription,
            OperatingSystem = RuntimeInformation.OSDescription
        };
        var bindingFailures = new BindingFailureTraceListener();
        // Setting the switch to Error lets Error-level binding traces reach the listener that is
        // added next.
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingFailures);
        try
        {
            // The smoke workbook is supplied externally. No workbook is inferred from the
            // package directory.
            var requested = requestedWorkbookPath;
            // A missing path is recorded as a failure first. With a null path, GetFullPath then
            // throws, and the catch block writes that failure together with the exception.
            Check(!string.IsNullOrWhiteSpace(requested), report, "External smoke workbook path was supplied", "Use --smoke-workbook with one of the separately downloaded examples.");
            var workbookPath = Path.GetFullPath(requested!);
            report.InputWorkbook = workbookPath;
            Check(File.Exists(workbookPath), report, "Requested smoke workbook exists", workbookPath);

            var excel = new ExcelWorkbookService();
            var imported = excel.Import(workbookPath);
            // Keep the package smoke independent from the example files' business values. It only
            // asserts that the loaded workbook imports and drives the regulatory views.
            Check(imported.Assets.Count > 0, report, "Sample workbook imports assets", imported.Assets.Count.ToString(CultureInfo.InvariantCulture));
            // Each count check only needs at least one row, for example three liabilities gives
            // detail "3". It never compares against expected business values.
            Check(imported.Liabilities.Count > 0, report, "Sample workbook imports liabilities", imported.Liabilities.Count.ToString(CultureInfo.InvariantCulture));
            Check(imported.Derivatives.Count > 0, report, "Sample workbook imports derivatives", imported.Derivatives.Count.ToString(CultureInfo.InvariantCulture));
            // SFTs are optional, so their count is always recorded as passed, only for
            // information.
            Check(true, report, "Sample workbook SFT count recorded", imported.SecuritiesFinancingTransactions.Count.ToString(CultureInfo.InvariantCulture));

            var calculator = new MimeNo.Engine.SolvencyCalculationEngine();
            var snapshot = calculator.Calculate(imported, null);
            // G17 prints the full round-trip precision, so a value such as NaN or Infinity shows
            // up exactly in the detail.
            Check(double.IsFinite(snapshot.Summary.TotalAssets), report, "Total assets are finite", snapshot.Summary.TotalAssets.ToString("G17", CultureInfo.InvariantCulture));
            Check(double.IsFinite(snapshot.Summary.TotalScr), report, "Total SCR is finite", snapshot.Summary.TotalScr.ToString("G17", CultureInfo.InvariantCulture));
            report.SolvencyRatio = snapshot.Summary.EffectiveSolvencyRatio;
            // The status text is the detail, so the report explains why the ratio is missing when
            // HasValue is false.
            Check(report.SolvencyRatio.HasValue, report, "Effective Solvency II ratio is available", snapshot.Summary.SolvencyRatioStatus);

            // Regulatory investigations use dedicated scenario and base valuation runs rather
            // than the GUI snapshot.
            var scenarioRun = calculator.PrepareScenarioRun(imported);
            var baseValuationRun = calculator.PrepareBaseValuationRun(imported);
            // First throws when every asset is look-through only, or when the ID is missing from a
            // prepared run. That exception ends the test through the catch block.
            var investigableAsset = imported.Assets.First(x => !x.LookThroughOnly);
            // IDs are matched case-insensitively in the scenario and base runs, because these are
            // separate asset lists built from the same import.
            var scenarioAsset = scenarioRun.Assets.First(x => x.Id.Equals(investigableAsset.Id, StringComparison.OrdinalIgnoreCase));
            var baseAsset = baseValuationRun.Assets.First(x => x.Id.Equals(investigableAsset.Id, StringComparison.OrdinalIgnoreCase));
            var investigableLiability = imported.Liabilities.First();
            var scenarioLiability = scenarioRun.Liabilities.First(x => x.Id.Equals(investigableLiability.Id, StringComparison.OrdinalIgnoreCase));
            var investigableDerivative = imported.Derivatives.First();
            // FirstOrDefault gives null for a workbook without SFTs, and the SFT windows below are
            // then replaced by passing not-applicable checks.
            var investigableSft = imported.SecuritiesFinancingTransactions.FirstOrDefault();

            var mainWindow = new MainWindow();
            var mainWindowTitle = mainWindow.Title;
            // Either the raw build title or its localized form is accepted, so the check holds
            // whatever UI language is active.
            Check(mainWindowTitle == MimeNo.Services.RuntimeBuildIdentity.WindowTitle(typeof(MainWindow).Assembly)
                || mainWindowTitle == MimeNo.Localization.Localizer.Translate(MimeNo.Services.RuntimeBuildIdentity.WindowTitle(typeof(MainWindow).Assembly)),
                report, "Main window identifies the loaded SCR Calculator release", mainWindow.Title);
            Check(typeof(App).Assembly.GetName().Name == "SCRCalculator", report, "Published executable uses the SCRCalculator binary identity",
                typeof(App).Assembly.GetName().Name ?? "(null)");
            // The view model is needed for every later step, so a missing one throws instead of
            // being recorded as a failed check.
            var mainViewModel = mainWindow.DataContext as MainViewModel
                ?? throw new InvalidOperationException("MainWindow.DataContext is not MainViewModel.");

            // The workbook's ICS inputs must be visible after import, not silently replaced by
            // Solvency II data on the ICS tab.
            var workbookIcsInputCounts = new[]
            {
                imported.IcsCurves.Count,
                imported.IcsAssetClassifications.Count,
                imported.IcsRiskChargeInputs.Count,
                imported.IcsOperationalRiskInputs.Count,
                imported.IcsCapitalResources.Count,
                imported.IcsBalanceSheetInputs.Count,
                imported.IcsCurrencyStresses.Count
            };
            // Counts are taken before and after loading, so the next check can compare what the
            // workbook held with what the view model shows.
            mainViewModel.LoadImportedRun(imported, "Published-package smoke test");
            var visibleIcsInputCounts = new[]
            {
                mainViewModel.IcsCurves.Count,
                mainViewModel.IcsAssetClassifications.Count,
                mainViewModel.IcsRiskChargeInputs.Count,
                mainViewModel.IcsOperationalRiskInputs.Count,
                mainViewModel.IcsCapitalResources.Count,
                mainViewModel.IcsBalanceSheetInputs.Count,
                mainViewModel.IcsCurrencyStresses.Count
            };
            // Each pair must satisfy shown >= workbook. With workbook 3/0/2/0/0/0/1, a view
            // showing 3/0/2/0/0/0/1 or more passes, while 2 curves instead of 3 fails.
            Check(visibleIcsInputCounts.Zip(workbookIcsInputCounts).All(x => x.First >= x.Second), report,
                "The workbook's ICS inputs are shown after import",
                $"shown {string.Join('/', visibleIcsInputCounts)}, in the workbook {string.Join('/', workbookIcsInputCounts)}");
            // All ICS input collections are cleared and then seeded with a minimal known set, so
            // the ICS checks below depend only on these rows and not on the workbook.
            mainViewModel.IcsCurves.Clear();
            mainViewModel.IcsAssetClassifications.Clear();
            mainViewModel.IcsRiskChargeInputs.Clear();
            mainViewModel.IcsOperationalRiskInputs.Clear();
            mainViewModel.IcsCapitalResources.Clear();
            mainViewModel.IcsBalanceSheetInputs.Clear();
            mainViewModel.IcsCurrencyStresses.Clear();
            mainViewModel.InsuranceCapitalStandardEnabled = true;
            mainViewModel.IcsCurves.Add(new IcsCurvePoint
            {
                Currency = imported.ReportingCurrency,
                CurveType = IcsCurveType.RFR,
                Bucket = IcsLiabilityBucket.General,
                TenorYears = 1,
                Rate = 0.03,
                Source = "Package smoke"
            });
            mainViewModel.IcsAssetClassifications.Add(new IcsAssetClassificationInput { AssetId = investigableAsset.Id, CreditExposureClass = "Corporate", Source = "Package smoke" });
            mainViewModel.IcsRiskChargeInputs.Add(new IcsRiskChargeInput { Module = "Life", Amount = 1, Source = "Package smoke" });
            mainViewModel.IcsOperationalRiskInputs.Add(new IcsOperationalRiskInput { Region = "Total", Source = "Package smoke" });
            mainViewModel.IcsCapitalResources.Add(new IcsCapitalResourceInput { Name = "Common equity", Tier = "Tier 1", EligibleAmount = 100, Source = "Package smoke" });
            // The balance-sheet figures come from the current Solvency II summary. Other
            // liabilities add the other, derivative and financing liability totals.
            var mavAssets = mainViewModel.Summary.TotalAssets;
            var currentEstimate = mainViewModel.Summary.BestEstimateLiabilities;
            var otherLiabilities = mainViewModel.Summary.OtherLiabilities + mainViewModel.Summary.DerivativeLiabilities
                + mainViewModel.Summary.FinancingLiabilities;
            mainViewModel.AddIcsBalanceSheetInput();
            // Single throws unless adding to the cleared collection produced exactly one row.
            var consolidatedBalance = mainViewModel.IcsBalanceSheetInputs.Single();
            consolidatedBalance.MavAssets = mavAssets; consolidatedBalance.CurrentEstimate = currentEstimate;
            consolidatedBalance.OtherLiabilities = otherLiabilities;
            consolidatedBalance.Source = "Package smoke";
            mainViewModel.AddIcsBalanceSheetInput();
            var entityBalance = mainViewModel.IcsBalanceSheetInputs.Last();
            // The first row added must default to the consolidated scope and the second to "Entity
            // 2".
            Check(consolidatedBalance.Scope == "Consolidated IAIG" && entityBalance.Scope == "Entity 2", report,
                "ICS balance-sheet add defaults prefer one consolidated scope and permit additional entity rows");
            // Removing the entity row leaves one balance-sheet input, which is what the snapshot
            // check after Recalculate expects.
            mainViewModel.RemoveIcsBalanceSheetInput(entityBalance);
            mainViewModel.IcsCurrencyStresses.Add(new IcsCurrencyStressInput { ReportingCurrency = imported.ReportingCurrency, ForeignCurrency = "USD", Stress = 0.25, Source = "Package smoke" });
            mainViewModel.Recalculate();
            // The component grid's row count must equal the total number of components across all
            // modules, for example modules with 4 and 3 components need 7 rows.
            Check(mainViewModel.IcsChargeComponents.Count == mainViewModel.IcsModules.Sum(x => x.Components.Count), report,
                "ICS Dashboard component rows match the module package");
            Check(mainViewModel.IcsSummary.HasCapitalRatioBalanceSheet && mainViewModel.Snapshot().IcsBalanceSheetInputs.Count == 1, report,
                "Governed ICS balance-sheet inputs survive the ViewModel snapshot and unlock the balance-sheet ratio gate");

            // Opening the main window also selects every tab, and then records whether each listed
            // named element can be found.
            OpenAndClose(mainWindow, report,
                "ActionToolbar", "NewRunButton", "OpenWorkbookButton", "WorkbookContextPanel", "RecalculateButton", "SaveRunButton", "ExportResultsButton",
                "AdvancedSolvencyIiTab", "AdvancedIcsTab", "AlvirioInterestCurveSection", "IcsInterestCurveSection", "CurveMatrixGrid", "AlvirioCurveMatrixGrid",
                "AlvirioCurveLongGrid", "IcsCurveMatrixGrid", "IcsCurveLongGrid", "IcsParametersTab", "InsuranceCapitalStandardMetricsToggle",
                "IcsDashboardSection", "IcsModulesGrid", "IcsComponentsGrid", "IcsCoverageIssuesGrid", "IcsSensitivityTab", "IcsProjectionNotice",
                "IcsAssetChargesGrid", "IcsLiabilityChargesGrid", "IcsDerivativeChargesGrid", "IcsSftChargesGrid", "IcsAssetClassificationsGrid",
                "IcsRiskChargeInputsGrid", "IcsOperationalRiskInputsGrid", "IcsBalanceSheetInputsGrid", "IcsCapitalResourcesGrid", "IcsCurrencyStressesGrid",
                "AssetsGrid", "LiabilitiesGrid", "FundsGrid", "FundHoldingsGrid", "FundConstituentScrGrid", "FundAllocationsGrid",
                "SecuritisationPoolsGrid", "SecuritisationTranchesGrid", "SecuritisationDealsGrid", "SecuritiesFinancingTransactionsGrid",
                "DerivativesGrid", "ScrComponentsGrid", "RatingMappingsGrid");
            Check(mainViewModel.Assets.Count == imported.Assets.Count, report, "MainViewModel loads all assets", mainViewModel.Assets.Count.ToString(CultureInfo.InvariantCulture));
            Check(mainViewModel.Liabilities.Count == imported.Liabilities.Count, report, "MainViewModel loads all liabilities", mainViewModel.Liabilities.Count.ToString(CultureInfo.InvariantCulture));
            // A column with no header is read as an empty string, so Contains never meets a null.
            var liabilityHeaders = ((System.Windows.Controls.DataGrid)(mainWindow.FindName("LiabilitiesGrid")
                ?? throw new InvalidOperationException("MainWindow is missing LiabilitiesGrid."))).Columns.Select(x => x.Header?.ToString() ?? string.Empty).ToArray();
            Check(!liabilityHeaders.Contains("Fund ID"), report, "Liabilities grid has no AssetInput-only FundId binding");
            Check(!liabilityHeaders.Contains("LT only"), report, "Liabilities grid has no AssetInput-only LookThroughOnly binding");

            // Both header actions must keep the theme's control height, and import progress must
            // disable the toolbar through its binding rather than replacing it.
            var newRunButton = (System.Windows.Controls.Button)(mainWindow.FindName("NewRunButton")
                ?? throw new InvalidOperationException("MainWindow is missing NewRunButton."));
            var openWorkbookButton = (System.Windows.Controls.Button)(mainWindow.FindName("OpenWorkbookButton")
                ?? throw new InvalidOperationException("MainWindow is missing OpenWorkbookButton."));
            // Application.Current can be null, and then the expected height is NaN. Any comparison
            // with NaN is false, so both height checks fail instead of throwing.
            var controlHeightResource = System.Windows.Application.Current?.TryFindResource("ControlHeight");
            var expectedControlHeight = controlHeightResource is double themedHeight ? themedHeight : double.NaN;
            // Heights are compared within 1e-8 instead of with ==, because they are doubles.
            Check(Math.Abs(newRunButton.Height - expectedControlHeight) < 0.00000001
                && Math.Abs(openWorkbookButton.Height - newRunButton.Height) < 0.00000001, report,
                $"Header action buttons keep the theme's control height after workbook import",
                $"{newRunButton.Height} and {openWorkbookButton.Height}; the theme's control height is {expectedControlHeight}");
            var actionToolbarElement = (System.Windows.Controls.WrapPanel)(mainWindow.FindName("ActionToolbar")
                ?? throw new InvalidOperationException("MainWindow is missing ActionToolbar."));
            mainViewModel.SetImportInProgress(true);
            // Invoking an empty action at DataBind priority returns only after queued binding work
            // has run, so IsEnabled shows the new import state.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new System.Action(() => { }));
            Check(!actionToolbarElement.IsEnabled, report, "Import disables toolbar without replacing its binding");
            mainViewModel.SetImportInProgress(false);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new System.Action(() => { }));
            Check(actionToolbarElement.IsEnabled
                && Math.Abs(openWorkbookButton.Height - expectedControlHeight) < 0.00000001,
                report, "Toolbar binding and the buttons' height survive the end of import progress");

            // Solvency II and ICS use the same curve-definition workflow, but their curve
            // sections must not blend.
            var solvencyCurveGrid = (System.Windows.Controls.DataGrid)(mainWindow.FindName("CurveMatrixGrid")
                ?? throw new InvalidOperationException("MainWindow is missing CurveMatrixGrid."));
            var solvencyEditorGrid = (System.Windows.Controls.DataGrid)(mainWindow.FindName("AlvirioCurveMatrixGrid")
                ?? throw new InvalidOperationException("MainWindow is missing AlvirioCurveMatrixGrid."));
            // Cast checks every row's type, and All is true for an empty grid. The check therefore
            // only fails when a curve of another type has got into the section.
            Check(solvencyCurveGrid.ItemsSource.Cast<CurveSeriesMatrixRow>().All(x => x.CurveType == CurveType.MarketSwap), report,
                "Shared curve section contains only market-swap curves");
            Check(solvencyEditorGrid.ItemsSource.Cast<CurveSeriesMatrixRow>().All(x => x.CurveType is CurveType.RFR or CurveType.RFRVA), report,
                "Solvency II curve section contains only RFR/RFRVA curves");
            var dedicatedIcsRows = ((System.Windows.Controls.DataGrid)(mainWindow.FindName("IcsCurveMatrixGrid")
                ?? throw new InvalidOperationException("MainWindow is missing IcsCurveMatrixGrid."))).ItemsSource.Cast<object>().Count();
            // Only one ICS curve point was seeded after clearing, so the dedicated ICS grid must
            // show exactly one row.
            Check(dedicatedIcsRows == 1, report, "ICS curve section contains the dedicated ICS curve series");
            // Each regulatory flag is switched off on its own, and the other must stay on. The ICS
            // flag is turned back on because later steps expect it enabled.
            mainViewModel.SolvencyIiEnabled = false;
            Check(mainViewModel.InsuranceCapitalStandardEnabled, report, "Solvency II toggle does not disable ICS");
            mainViewModel.SolvencyIiEnabled = true;
            mainViewModel.InsuranceCapitalStandardEnabled = false;
            Check(mainViewModel.SolvencyIiEnabled, report, "ICS toggle does not disable Solvency II");
            mainViewModel.InsuranceCapitalStandardEnabled = true;

            OpenAndClose(new AssetEditorWindow(investigableAsset, imported.Assets, false, imported.ReportingCurrency, imported.FxRates, imported.ValuationDate, imported.SecuritisationPools, imported.SecuritisationTranches, imported.RatingMappings, imported.Funds, imported),
                report);
            OpenAndClose(new LiabilityEditorWindow(investigableLiability, imported.Liabilities, false, imported.ReportingCurrency, imported.FxRates, null), report);
            OpenAndClose(new DerivativeEditorWindow(investigableDerivative, imported.Derivatives, imported, false), report);
            // Without SFT rows, a passing not-applicable check is recorded instead of opening the
            // SFT editor.
            if (investigableSft is not null)
            {
                OpenAndClose(new SecuritiesFinancingTransactionEditorWindow(investigableSft, imported.SecuritiesFinancingTransactions, imported, false), report);
            }
            else
            {
                Check(true, report, "SFT editor exercise not applicable to this workbook", "No SFT rows");
            }
            // The investigation window gets both the scenario and base-valuation copies of the
            // chosen asset, along with the imported original.
            OpenAndClose(new AssetInvestigationWindow(scenarioRun, scenarioAsset, baseValuationRun, baseAsset, investigableAsset, calculator.InvestigateAsset(imported, investigableAsset), excel, calculator), report,
                "FixedIncomePricingPanel");
            OpenAndClose(new LiabilityInvestigationWindow(scenarioRun, scenarioLiability, calculator.InvestigateLiability(imported, investigableLiability), excel), report);
            OpenAndClose(new DerivativeInvestigationWindow(imported, investigableDerivative, calculator.InvestigateDerivative(imported, investigableDerivative), excel), report);
            if (investigableSft is not null)
            {
                OpenAndClose(new SecuritiesFinancingTransactionInvestigationWindow(imported, investigableSft, calculator.InvestigateSecuritiesFinancingTransaction(imported, investigableSft), excel), report);
            }
            else
            {
                Check(true, report, "SFT investigation exercise not applicable to this workbook", "No SFT rows");
            }
            OpenAndClose(new ScrDrilldownWindow(imported, calculator.InvestigateScr(imported, "Market"), excel), report,
                "CorrelationHost", "ContributionHost");
            // Only the cash flows owned by the chosen asset go to the suite, matched on owner type
            // and ID case-insensitively.
            OpenAndClose(new CashflowSuiteWindow(imported, "Asset", investigableAsset.Id, investigableAsset.Name, imported.Cashflows.Where(x => x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) && x.OwnerId.Equals(investigableAsset.Id, StringComparison.OrdinalIgnoreCase))), report,
                "CashflowGrid");
            OpenAndClose(new AppearanceWindow(), report,
                "FontFamilyCombo", "FontSizeCombo", "ThemeCombo");
            OpenAndClose(new CashflowExportWindow(), report,
                "FrequencyComboBox", "AmountBasisComboBox");

            // A new run keeps both independent regulatory selections but clears the input model.
            mainViewModel.SolvencyIiEnabled = false;
            mainViewModel.InsuranceCapitalStandardEnabled = true;
            mainViewModel.NewRun();
            Check(!mainViewModel.SolvencyIiEnabled && mainViewModel.InsuranceCapitalStandardEnabled,
                report, "New Run preserves both independent regulatory selections");
            Check(mainViewModel.IcsBalanceSheetInputs.Count == 0,
                report, "New Run clears governed ICS balance-sheet inputs with the rest of the input model");
            Check(Math.Abs(newRunButton.Height - expectedControlHeight) < 0.00000001
                && Math.Abs(openWorkbookButton.Height - newRunButton.Height) < 0.00000001, report,
                "Header action buttons keep the theme's control height after New Run");

            // Each distinct binding message becomes its own failed check, so the report shows the
            // exact trace text.
            foreach (var trace in bindingFailures.CriticalMessages.Distinct())
            {
                report.Checks.Add(new PackageSmokeCheck { Name = "WPF binding trace", Passed = false, Detail = trace });
            }

            // This count includes duplicates, but it only decides pass or fail, so repeats do not
            // change the result.
            Check(bindingFailures.CriticalMessages.Count == 0, report, "No critical WPF binding failures");

            // Names are de-duplicated because several binding-trace checks share the same name.
            var failedChecks = report.Checks.Where(x => !x.Passed).Select(x => x.Name).Distinct().ToList();
            report.Success = failedChecks.Count == 0;
            if (!report.Success)
            {
                report.Error = $"Checks that failed: {string.Join("; ", failedChecks)}";
            }

            report.CompletedUtc = DateTime.UtcNow;
            WriteReport(reportPath, report);
            return report.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            report.Success = false;
            report.CompletedUtc = DateTime.UtcNow;
            var failedChecks = report.Checks.Where(x => !x.Passed).Select(x => x.Name).Distinct().ToList();
            // Failed checks recorded before the exception come first in the error text, followed
            // by the full exception including its stack trace.
            report.Error = $"{(failedChecks.Count > 0 ? $"Checks that failed before this: {string.Join("; ", failedChecks)}{Environment.NewLine}" : string.Empty)}{ex}";
            // A failure while writing the report is swallowed, so the method still returns 1
            // instead of throwing out of Run.
            try { WriteReport(reportPath, report); } catch { }
            return 1;
        }
        finally
        {
            // Removing the listener stops it from collecting binding traces after the test. It
            // runs on success, on failure and on an exception.
            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingFailures);
        }
    }

    /// <summary>
    /// Shows a window without blocking and lets it settle. It then builds every tab and checks each
    /// required name, and always closes the window, even when a step throws.
    /// </summary>
    private static void OpenAndClose(System.Windows.Window window, PackageSmokeReport report, params string[] requiredNames)
    {
        try
        {
            // Keep this WPF surface non-activating, off-screen and off-taskbar so validating the
            // package does not flash windows over the user's current desktop.
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // The -20000 coordinates with manual startup placement put the window far outside any
            // normal monitor layout while still running full layout.
            window.Left = -20000;
            window.Top = -20000;
            // Show() rather than ShowDialog(), so the smoke test never waits for user interaction.
            window.Show();
            window.UpdateLayout();
            // Waiting for ApplicationIdle drains the pending layout, render and binding work
            // before the tabs are exercised.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));

            ExerciseTabControls(window);
            foreach (var name in requiredNames)
            {
                Check(window.FindName(name) is not null, report, $"{window.GetType().Name} contains {name}");
            }
            // Reached only when nothing above threw. An exception skips this check, closes the
            // window in the finally block and ends the run through Run's catch block.
            Check(true, report, $"{window.GetType().Name} opens and lays out");
        }
        finally
        {
            // A window that failed during Show may never have become visible, so Close is called
            // only when it is visible.
            if (window.IsVisible)
            {
                window.Close();
            }
            // Draining the dispatcher after closing lets close-time binding and unload work run
            // before the next window opens.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
        }
    }

    /// <summary>
    /// Selects every tab of each reachable TabControl so that lazily created tab content is built,
    /// then restores the original selection. The visual tree is searched again after each pass,
    /// because selecting a tab can create further tab controls.
    /// </summary>
    private static void ExerciseTabControls(DependencyObject root)
    {
        // The processed set is shared by the whole recursive walk, so each TabControl is exercised
        // only once, even when it is found again from an outer tab.
        var processed = new HashSet<System.Windows.Controls.TabControl>();
        ExerciseReachableTabControls(root, processed);
    }

    private static void ExerciseReachableTabControls(DependencyObject root, HashSet<System.Windows.Controls.TabControl> processed)
    {
        // The visual tree is searched again from the root on each pass and takes the first
        // TabControl not yet processed. Tab controls created by an earlier selection are found
        // this way.
        while (FindVisualChildren<System.Windows.Controls.TabControl>(root).FirstOrDefault(x => !processed.Contains(x)) is { } tabControl)
        {
            processed.Add(tabControl);
            // More than 100 tab controls stops the walk with an exception. OpenAndClose closes the
            // window, and Run records that exception.
            if (processed.Count > 100)
            {
                throw new InvalidOperationException("More than 100 dynamic TabControl instances were discovered during the WPF smoke test.");
            }

            // A SelectedIndex of -1, meaning no selection, is not restored, because the range
            // check below excludes it.
            var selected = tabControl.SelectedIndex;
            for (var index = 0; index < tabControl.Items.Count; index++)
            {
                tabControl.SelectedIndex = index;
                tabControl.UpdateLayout();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
                // After each selection, only the selected tab control's subtree is searched, so
                // tab controls inside the newly built content are exercised at once.
                ExerciseReachableTabControls(tabControl, processed);
            }

            if (selected >= 0 && selected < tabControl.Items.Count)
            {
                tabControl.SelectedIndex = selected;
                tabControl.UpdateLayout();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
            }
        }
    }

    /// <summary>
    /// Walks the visual tree lazily, depth-first, parent before children. The root itself is never
    /// returned, and matches nested inside a match are also returned.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        // The child count is read again on each pass, so the walk sees the visual tree as it is at
        // that moment.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Only records a result and never throws. Pass or fail is decided at the end of Run from all
    /// the recorded checks.
    /// </summary>
    private static void Check(bool condition, PackageSmokeReport report, string name, string detail = "")
    {
        report.Checks.Add(new PackageSmokeCheck { Name = name, Passed = condition, Detail = detail });
    }

    /// <summary>
    /// A blank path writes to the temp folder under a file name with a hyphen-free GUID, so
    /// separate runs do not overwrite each other.
    /// </summary>
    private static string ResolveReportPath(string requested) =>
        !string.IsNullOrWhiteSpace(requested)
            ? Path.GetFullPath(requested)
            : Path.Combine(Path.GetTempPath(), $"SCRCalculator-smoke-{Guid.NewGuid():N}.json");

    private static void WriteReport(string path, PackageSmokeReport report)
    {
        // GetDirectoryName gives null or empty for a root path, so the directory is created only
        // when there is one. CreateDirectory does nothing if it already exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites any existing file at the path with the indented report.
        File.WriteAllText(path, JsonSerializer.Serialize(report, IndentedJson));
    }
}
