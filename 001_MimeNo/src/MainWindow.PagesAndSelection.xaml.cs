using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MimeNo.Help;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    private const string AllOtherScrItems = "(all)";

    // The colours of the regime balance-sheet charts, from the theme's chart colours.
    private static Color ChartAssets => ChartPalette.Assets;
    private static Color ChartBestEstimate => ChartPalette.Liabilities;
    private static Color ChartMargin => ChartPalette.Margin;
    private static Color ChartOther => ChartPalette.Other;
    private static Color ChartCapital => ChartPalette.Capital;
    private static Brush ChartCapitalText => ChartPalette.Solid(ChartPalette.Capital);

    /// <summary>The name of the page on screen: the header of the innermost selected tab.</summary>
    internal string CurrentPageName
    {
        get
        {
            var name = string.Empty;
            for (var tab = MainTabs.SelectedItem as TabItem; tab is not null; tab = InnerTabs(tab)?.SelectedItem as TabItem)
                name = tab.Header?.ToString() ?? name;
            return name;
        }
    }

    /// <summary>The first tab control within an element's logical children, depth first.</summary>
    private static TabControl? InnerTabs(DependencyObject element) =>
        LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>()
            .Select(child => child as TabControl ?? InnerTabs(child))
            .FirstOrDefault(tabs => tabs is not null);

    /// <summary>The step the window is busy with, or null when it is idle.</summary>
    internal string? BusyStepTitle => _vm.IsBusy ? _vm.BusyTitle : null;

    /// <summary>
    /// The capture mode (a documentation run driven from outside): opens the workbook when one is
    /// named, and reports its progress as the window's UI Automation status, Working then Ready.
    /// </summary>
    internal async Task StartCaptureAsync(string? workbook)
    {
        AutomationProperties.SetItemStatus(this, CaptureOptions.Working);
        if (workbook is not null)
            await ImportWorkbookFromPathAsync(workbook);
        AutomationProperties.SetItemStatus(this, CaptureOptions.Ready);
    }

    /// <summary>Opens the run saved when SCR Calculator last closed unexpectedly.</summary>
    internal void OpenRecoveredRun(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        _vm.LoadSavedRun(new SavedRunInfo(name, path, File.GetLastWriteTimeUtc(path)));
        OptimiserView.ViewModel.RunChanged();
        MatchingAdjustmentPage.ViewModel.RunChanged();
        ShowInputContext(name, "Inputs saved when SCR Calculator last closed", "\uE81C");
    }

    /// <summary>Saves the current inputs as a recovered run; the path, or null when there is nothing to save.</summary>
    internal string? SaveRecoveryCopy(DateTime time) => _vm.SaveRecoveryCopy(time);

    /// <summary>After an unexpected error the window is made usable again before the report is shown.</summary>
    internal void RecoverAfterUnexpectedError()
    {
        _vm.ReleaseStaleInteractionLocks();
        EndImportProgress();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The optimiser and strategic-allocation pages can each move into a window of their own and
    /// back, when their page asks to.
    /// </summary>
    private void InitialiseModuleWindows()
    {
        _optimiserHost = new ModulePageHost(this, OptimiserPageFrame, OptimiserView, OptimiserAwayNote,
            "Portfolio optimiser", OptimiserView.ShowUserGuide, OptimiserView.ShowInOwnWindow);
        _bratedorHost = new ModulePageHost(this, BratedorPageFrame, BratedorView, BratedorAwayNote,
            "Strategic allocation", BratedorView.ShowUserGuide, BratedorView.ShowInOwnWindow);
        OptimiserView.WindowToggleRequested += (_, _) => _optimiserHost.Toggle();
        BratedorView.WindowToggleRequested += (_, _) => _bratedorHost.Toggle();
    }

    private void BringModulePagesBack()
    {
        _optimiserHost?.BringBack();
        _bratedorHost?.BringBack();
    }

    /// <summary>The host of a module page's tab; null for any other tab.</summary>
    private ModulePageHost? ModuleHostOf(object? tab) =>
        ReferenceEquals(tab, PortfolioOptimiserTab) ? _optimiserHost
        : ReferenceEquals(tab, StrategicAllocationTab) ? _bratedorHost
        : null;

    /// <summary>Shows a module page: its tab here, or its own window when it is there.</summary>
    private void ShowModulePage(ModulePageHost? host, TabItem tab)
    {
        tab.IsSelected = true;
        host?.Activate();
    }

    /// <summary>
    /// True when the run has more positions than the licence in force calculates: the person is
    /// told, and the workbook is kept as a supporting workbook instead of becoming the run.
    /// </summary>
    private bool OpenedOverPositionLimit(RunModel run, string fileName)
    {
        var licence = LicenceContext.Current;
        var positions = RegimeDefaultPolicy.Positions(run);
        if (licence.MaxPositions is not { } limit || positions <= limit) return false;
        MessageBox.Show(this,
            $"{fileName} has {positions:N0} positions; the {licence.PlanName} licence calculates at most {limit:N0}. "
            + "The current run is not changed: the workbook is kept as a supporting workbook (curves, securitisation pools, rating mappings). "
            + "The Account window shows what your licence includes.",
            "Position limit", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// A row chosen in any item table becomes the selection of its scope (the Assets, Liabilities,
    /// Derivatives, SFT, Securitisation, Funds or FundConstituents buttons), with the regime of
    /// the table it was chosen in, so the investigation opens on that regime.
    /// </summary>
    private void ItemGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not DataGrid grid || LineItemIdentity.FromRow(grid.SelectedItem) is not { } identity) return;
        var path = BindingOperations.GetBinding(grid, ItemsControl.ItemsSourceProperty)?.Path?.Path ?? string.Empty;
        var scope = identity.Kind switch
        {
            LineItemKind.FundDefinition => "Funds",
            LineItemKind.SyntheticFundExposure => "FundConstituents",
            _ when path.Contains("Fund", StringComparison.Ordinal) => "FundConstituents",
            _ when path.Contains("Securitisation", StringComparison.Ordinal) => "Securitisation",
            LineItemKind.Asset => "Assets",
            LineItemKind.Derivative => "Derivatives",
            LineItemKind.Sft => "SFT",
            _ => "Liabilities",
        };
        if (!_lineItemSelection.Select(scope, grid.SelectedItem)) return;
        var regime = ProjectionColumnRegime(path);
        if (regime.Length > 0) _investigationOrigins[scope] = regime == "BMA" ? "BSCR" : regime;
        else _investigationOrigins.Remove(scope);
    }

    /// <summary>The regime of the table the scope's selection was made in; null for the default tab.</summary>
    private string? InvestigationOrigin(string scope) =>
        _investigationOrigins.TryGetValue(scope, out var regime) ? regime : null;

    /// <summary>The scope's selected input item, or null after telling the person why there is none.</summary>
    private object? ResolveSelectedItem(string scope, string title)
    {
        var item = _lineItemSelection.Resolve(scope, _vm.Assets, _vm.Liabilities, _vm.Derivatives,
            _vm.SecuritiesFinancingTransactions, _vm.OtherLiabilities, out var issue);
        if (item is null)
            MessageBox.Show(this, issue, title, MessageBoxButton.OK, MessageBoxImage.Information);
        return item;
    }

    private T? ResolveSelectedItem<T>(string scope, string title) where T : class
    {
        var item = ResolveSelectedItem(scope, title);
        if (item is null or T) return item as T;
        MessageBox.Show(this, "The selected row is not an item of this table. Select the item again.",
            title, MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    /// <summary>
    /// Investigates the scope's selection in the window of its kind; an other liability, which has
    /// no investigation window, gets its calculation report.
    /// </summary>
    private void OpenScopedInvestigation(string scope)
    {
        var origin = InvestigationOrigin(scope);
        switch (ResolveSelectedItem(scope, "Investigation"))
        {
            case AssetInput asset: OpenAssetInvestigation(asset, origin); break;
            case LiabilityInput liability: OpenLiabilityInvestigation(liability, origin); break;
            case DerivativeInput derivative: OpenDerivativeInvestigation(derivative, origin); break;
            case SecuritiesFinancingTransactionInput transaction: OpenSecuritiesFinancingTransactionInvestigation(transaction, origin); break;
            case OtherLiabilityInput other: DownloadOtherLiabilityDetail(other); break;
        }
    }

    /// <summary>Writes an other liability's calculation report, with the enabled regimes' explanations.</summary>
    private async void DownloadOtherLiabilityDetail(OtherLiabilityInput selected)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(selected.Name)}-other-liability-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        }.Localized();
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateOtherLiability(run, selected));
            var explanation = ReportExplanation(investigation);
            var path = dialog.FileName;
            await RunInBackgroundAsync("Writing the other liability calculation report…", () =>
                OtherLiabilityCalculationReport.Export(path, investigation, explanation));
        }
        catch (Exception ex)
        { MessageBox.Show(this, ex.Message, "Other liability detail export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Draws each regime's balance sheet and risk charts (or the note that it has no result yet).</summary>
    private void RenderRegimeCharts()
    {
        DrawIcsCharts();
        DrawBermudaCharts();
        DrawNaicCharts();
        DrawLicatCharts();
        DrawMctCharts();
        DrawCrossCharts();
        DrawLagicCharts();
        DrawHkRbcCharts();
        DrawSgRbcCharts();
        DrawSstCharts();
        DrawSamCharts();
        DrawSandPCharts();
    }

    /// <summary>
    /// The explicit cash flows as a matrix: a row per owner, scenario and key-rate bucket, a column
    /// per payment date or time. Solvency II's InterestUp and InterestDown flows are left out while
    /// Solvency II is off.
    /// </summary>
    private void RebuildCashflowMatrix()
    {
        var cashflows = _vm.Cashflows.Where(x => _vm.SolvencyIiEnabled || !IsSolvencyIiSpecificCashflow(x)).ToList();
        var keys = cashflows.Select(CashflowSeriesMatrixRow.TimeKey).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => CashflowSeriesMatrixRow.SortTimeKey(key, _vm.ValuationDate)).ToList();
        var rows = cashflows
            .GroupBy(x => (x.OwnerType, x.OwnerId, x.Scenario, x.KeyRateBucket))
            .OrderBy(g => g.Key.OwnerType).ThenBy(g => g.Key.OwnerId).ThenBy(g => g.Key.Scenario).ThenBy(g => g.Key.KeyRateBucket)
            .Select(g => new CashflowSeriesMatrixRow(_vm.Cashflows, g.Key.OwnerType, g.Key.OwnerId, g.Key.Scenario, g.Key.KeyRateBucket, g))
            .ToList();
        CashflowMatrixGrid.Columns.Clear();
        CashflowMatrixGrid.Columns.Add(ReadOnlyColumn("Owner type", nameof(CashflowSeriesMatrixRow.OwnerType), 95));
        CashflowMatrixGrid.Columns.Add(ReadOnlyColumn("Owner", nameof(CashflowSeriesMatrixRow.OwnerId), 110));
        CashflowMatrixGrid.Columns.Add(ReadOnlyColumn("Scenario", nameof(CashflowSeriesMatrixRow.Scenario), 110));
        CashflowMatrixGrid.Columns.Add(ReadOnlyColumn("Key-rate bucket", nameof(CashflowSeriesMatrixRow.KeyRateBucket), 110));
        foreach (var key in keys)
            CashflowMatrixGrid.Columns.Add(new DataGridTextColumn
            {
                Header = CashflowSeriesMatrixRow.DisplayTimeKey(key),
                Binding = new Binding($"[{key}]") { StringFormat = "N2" },
                Width = 95
            });
        CashflowMatrixGrid.ItemsSource = rows;
    }

    /// <summary>The regimes and modules the other SCR items can be filtered by; a choice still offered is kept.</summary>
    private void RefreshOtherScrFilterLists()
    {
        _refreshingOtherScrFilters = true;
        try
        {
            SetOtherScrFilter(OtherScrRegimeFilter, _vm.OtherScrInputs.Select(x => x.Regime.ToString()));
            SetOtherScrFilter(OtherScrModuleFilter, _vm.OtherScrInputs.Select(x => x.Module));
        }
        finally
        {
            _refreshingOtherScrFilters = false;
        }
    }

    private static void SetOtherScrFilter(ComboBox filter, IEnumerable<string> values)
    {
        var chosen = filter.SelectedItem as string;
        var items = values.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Prepend(AllOtherScrItems).ToList();
        filter.ItemsSource = items;
        filter.SelectedItem = chosen is not null && items.Contains(chosen) ? chosen : AllOtherScrItems;
    }

    private void OtherScrFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_refreshingOtherScrFilters) RebuildOtherScrMatrix();
    }

    /// <summary>
    /// The other SCR items of the chosen regime and module as a matrix: a row per item, a column per
    /// field.
    /// </summary>
    private void RebuildOtherScrMatrix()
    {
        static bool Chosen(ComboBox filter, string value) =>
            filter.SelectedItem is not string choice || choice == AllOtherScrItems
            || choice.Equals(value, StringComparison.OrdinalIgnoreCase);
        var inputs = _vm.OtherScrInputs
            .Where(x => Chosen(OtherScrRegimeFilter, x.Regime.ToString()) && Chosen(OtherScrModuleFilter, x.Module)).ToList();
        var fields = inputs.Select(x => x.Field).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rows = inputs
            .GroupBy(x => (x.Regime, x.Module, x.Group, x.Item))
            .Select(g => new OtherScrSeriesMatrixRow(_vm.OtherScrInputs, g.Key.Regime, g.Key.Module, g.Key.Group, g.Key.Item, g))
            .ToList();
        OtherScrMatrixGrid.Columns.Clear();
        OtherScrMatrixGrid.Columns.Add(ReadOnlyColumn("Regime", nameof(OtherScrSeriesMatrixRow.Regime), 90));
        OtherScrMatrixGrid.Columns.Add(ReadOnlyColumn("Module", nameof(OtherScrSeriesMatrixRow.Module), 120));
        OtherScrMatrixGrid.Columns.Add(ReadOnlyColumn("Group", nameof(OtherScrSeriesMatrixRow.Group), 120));
        OtherScrMatrixGrid.Columns.Add(ReadOnlyColumn("Item", nameof(OtherScrSeriesMatrixRow.ItemName), 140));
        foreach (var field in fields)
            OtherScrMatrixGrid.Columns.Add(new DataGridTextColumn { Header = field, Binding = new Binding($"[{field}]"), Width = 110 });
        OtherScrMatrixGrid.ItemsSource = rows;
    }
}
