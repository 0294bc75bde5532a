using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MimeNo.Optimiser;
using MimeNo.Optimiser.Desktop;
using MimeNo.Bratedor;
using System.Collections;
using MimeNo.Bratedor.Desktop;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo.Controls;

/// <summary>
/// The strategic asset allocation tab. One workbook in, one workbook out: the results
/// section carries the ordinary model narratives/tables/charts plus the extra research.
/// </summary>
public partial class StrategicAllocationView : UserControl
{
    /// <summary>Everything the tab shows and does.</summary>
    public StrategicAllocationViewModel ViewModel { get; }

    /// <summary>Floating hint for the allocation sheets.</summary>
    private const string AllocationHint =
        "Hover a segment or legend entry for its allocation figures.";

    /// <summary>Floating hint of the funding chart, whose fan lines are scenario
    /// percentiles and not confidence intervals.</summary>
    private const string FundingHint =
        "Fan lines are scenario percentiles (1, 5, 20, 50, 80, 95 and 99), "
        + "not confidence intervals for a mean. Hover a month for its figures.";

    /// <summary>The sheet last bound to <see cref="SheetGrid"/>, so rebinding only
    /// happens when <see cref="StrategicAllocationViewModel.Sheet"/> is a different one.</summary>
    private BratedorInputSheet? _shownSheet;

    /// <summary>The grid <see cref="_shownSheet"/> is shown in.</summary>
    private DataGrid? _sheetGrid;

    /// <summary>
    /// Set while a rebind of the sheet grid is queued, so several Sheet changes raised in one burst
    /// give only one ShowSheet on the dispatcher.
    /// </summary>
    private bool _sheetPending;

    /// <summary>Which orientation the two chart views (and the allocation charts and
    /// tables) are arranged in, null until measured, so a resize only rearranges the
    /// grids when the width actually crosses the threshold.</summary>
    private bool? _chartsWide;

    /// <summary>
    /// The allocation pair's orientation, tracked apart from the charts because it switches at 850
    /// rather than 1000.
    /// </summary>
    private bool? _allocationWide;

    /// <summary>The grid each results table was rendered as, cached so switching
    /// between tables keeps its scroll position and column widths.</summary>
    private readonly ConditionalWeakTable<BratedorTable, DataGrid> _tableGrids = new();

    public StrategicAllocationView()
    {
        InitializeComponent();
        ViewModel = new StrategicAllocationViewModel();
        DataContext = ViewModel;
        ViewModel.CommitEdits = CommitSheetEdit;
        ViewModel.Confirm = Confirm;
        ViewModel.SectionRequested += (_, section) => ShowSection(section);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        foreach (var (page, host) in TablePages)
        {
            page.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(BratedorTablePage.Current)) ShowTable(page, host);
            };
        }

        GuideView.UseTopics(StrategicAllocationViewModel.GuideTopics
            .Select(t => new HelpTopic(t.Id, t.Title, t.Content))
            .ToArray(),
            "No matching topics. Try CVaR, frontier, objective, liabilities, glidepath or validation.");

        // Both chart views select policies and report their hover detail.
        foreach (var host in new[] { MainChartHost, CompanionChartHost })
        {
            host.Chart.PolicySelected += (_, index) => ViewModel.SelectedPolicy = index;
            host.Chart.DetailChanged += (_, text) => ChartDetailText.Text = string.IsNullOrWhiteSpace(text)
                ? "Hover for exact values. Click a comparison point or bar to select its policy. "
                  + "On line and scatter charts: wheel to zoom, drag to pan, double-click or Home "
                  + "to reset. Arrow keys inspect items; Enter selects; Ctrl+C copies the chart."
                : text;
        }

        AllocationChartHost.Chart.DetailChanged += (_, text) => AllocationDetailText.Text =
            string.IsNullOrWhiteSpace(text) ? AllocationHint : text.Replace("\n", " · ", StringComparison.Ordinal);

        FundingChartHost.Chart.DetailChanged += (_, text) => FundingDetailText.Text =
            string.IsNullOrWhiteSpace(text) ? FundingHint : text.Replace("\n", " · ", StringComparison.Ordinal);

        foreach (var grid in new[] { GroupWeightsGrid, AssetWeightsGrid })
        {
            AddHeaderTips(grid);
        }

        // Wide layout puts both views side by side, narrow layout one above the other;
        // measured against the width available to the page.
        SizeChanged += (_, _) => ArrangePairs();
        Loaded += (_, _) => ArrangePairs();
        // Forced so the grids have rows or columns before the first layout. At that point
        // _chartsWide is null, but forcing it does not rely on that.
        ArrangePairs(force: true);
    }

    /// <summary>The window that owns the application's dialogs.</summary>
    private Window? Owner
    {
        get => Window.GetWindow(this);
    }

    /// <summary><see cref="BratedorTablePage"/>s paired with the host that shows them, which
    /// rebuilds that page's grid of rows whenever the page changes.</summary>
    private IEnumerable<(BratedorTablePage Page, ContentControl Host)> TablePages
    {
        get => [
            (ViewModel.RiskPage, RiskTableHost),
            (ViewModel.ModelPage, ModelTableHost),
            (ViewModel.ReviewPage, ReviewTableHost),
            (ViewModel.MethodsPage, MethodsTableHost),
        ];
    }

    // --- responsive layout ---
    /// <summary>A pair of views sits side by side when there is room for both in the
    /// area available to the page, and one above the other when there is not.</summary>
    private void ArrangePairs(bool force = false)
    {
        // The 32 allows for the page grid's margin of 16 on each side. Before layout, ActualWidth
        // is 0 and the page is treated as 1200 wide, which counts as wide for both pairs.
        double width = ActualWidth > 0 ? ActualWidth - 32 : 1200;
        bool wide = width >= 1000;
        if (force || _chartsWide != wide)
        {
            _chartsWide = wide;
            Arrange(ChartPair, MainChartHost, CompanionChartHost,
                wide, new GridLength(65, GridUnitType.Star), new GridLength(35, GridUnitType.Star));
        }

        // The allocation chart and its weight tables switch at a narrower width.
        bool allocationWide = width >= 850;
        if (force || _allocationWide != allocationWide)
        {
            _allocationWide = allocationWide;
            Arrange(AllocationPair, AllocationChartHost, AllocationTables,
                allocationWide, new GridLength(46, GridUnitType.Star),
                new GridLength(54, GridUnitType.Star));
        }
    }

    /// <summary>Rebuilds the two-view grid: the views side by side in one row, or one
    /// above the other, with a gap between them.</summary>
    private static void Arrange(Grid grid, UIElement first, UIElement second, bool wide,
                                GridLength firstSize, GridLength secondSize)
    {
        // Both definition sets are cleared, because leaving the old ones would keep the previous
        // orientation's tracks. The 12-pixel middle track is the gap, so the second view always
        // goes in index 2.
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (wide)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = firstSize });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = secondSize });
            Grid.SetRow(first, 0);
            Grid.SetColumn(first, 0);
            Grid.SetRow(second, 0);
            Grid.SetColumn(second, 2);
        }
        else
        {
            // The MinHeight of 320 keeps each stacked view usable. In a short area the pair
            // overflows rather than squashing the charts.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 320 });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 320 });
            Grid.SetRow(first, 0);
            Grid.SetColumn(first, 0);
            Grid.SetRow(second, 2);
            Grid.SetColumn(second, 0);
        }
    }

    /// <summary>Brings one section to the front, as the view model requests.</summary>
    private void ShowSection(BratedorSection section)
    {
        // Any section not listed, including values added later, falls back to the guide.
        Sections.SelectedItem = section switch
        {
            BratedorSection.Inputs => InputsSection,
            BratedorSection.RunStudy => RunSection,
            BratedorSection.Frontier => FrontierSection,
            BratedorSection.Allocations => AllocationsSection,
            BratedorSection.Overview => OverviewSection,
            BratedorSection.Risk => RiskSection,
            BratedorSection.ModelResults => ModelSection,
            BratedorSection.Review => ReviewSection,
            BratedorSection.Methods => MethodsSection,
            BratedorSection.Validation => ValidationSection,
            _ => GuideSection,
        };
    }

    /// <summary>Follows the view model's sheet, busy state and charts.</summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(StrategicAllocationViewModel.Sheet):
                ScheduleSheet();
                break;
            case nameof(StrategicAllocationViewModel.IsBusy):
                if (_sheetGrid != null && _shownSheet != null)
                {
                    // The grid is editable only while the sheet itself allows it and no study or
                    // read is running. Here it is kept in step with IsBusy, and SheetGrid applies
                    // the same rule when it builds the grid.
                    _sheetGrid.IsReadOnly = _shownSheet.IsReadOnly || ViewModel.IsBusy;
                }
                break;
            case nameof(StrategicAllocationViewModel.MainChart):
            case nameof(StrategicAllocationViewModel.CompanionChart):
                // New charts drop any hover detail left from the previous ones, so the generic
                // hint is put back.
                ChartDetailText.Text =
                    "Hover for exact values. Click a comparison point or bar to select its policy. "
                    + "On line and scatter charts: wheel to zoom, drag to pan, double-click or Home "
                    + "to reset. Arrow keys inspect items; Enter selects; Ctrl+C copies the chart.";
                break;
        }
    }

    // --- dialogs, owned by the window ---
    private MessageBoxResult Show(string text, string caption,
                                  MessageBoxButton buttons, MessageBoxImage image,
                                  MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var owner = Owner;
        // Without an owning window, for example before the view is shown, the box is shown unowned
        // rather than failing.
        return owner == null
            ? MessageBox.Show(text, caption, buttons, image, defaultResult)
            : MessageBox.Show(owner, text, caption, buttons, image, defaultResult);
    }

    /// <summary>
    /// The default button is No, so pressing Enter never confirms.
    /// </summary>
    private bool Confirm(string message, string title) =>
        Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question,
             MessageBoxResult.No) == MessageBoxResult.Yes;

    private void Inform(string message, string title = "Strategic asset allocation") =>
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Asks what to do with edited inputs the user is about to leave or
    /// discard. Saving resolves to the session's own workbook (see
    /// <see cref="StrategicAllocationViewModel.SaveInputsAsync"/>).</summary>
    private async Task<bool> ResolveUnsavedAsync()
    {
        if (!ViewModel.IsDirty)
        {
            return true;
        }
        // YesNoCancel: Yes saves, No discards, and Cancel or closing the box stays. Only Cancel
        // returns false here, and the dialog's close button maps to Cancel.
        var choice = Show(
            "Save your edited inputs before leaving this workbook?",
            "Unsaved inputs", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return choice switch
        {
            MessageBoxResult.Cancel => false,
            MessageBoxResult.No => true,   // Discard
            _ => await ViewModel.SaveInputsAsync(null),
        };
    }

    /// <summary>Opens or creates the session workbook (used by the window at start),
    /// subject to the same unsaved-edits question as every other way of leaving.</summary>
    public async Task OpenWorkbookAsync(string path)
    {
        // CanOpen is checked before the question, so no save prompt appears when opening is not
        // allowed anyway.
        if (ViewModel.CanOpen && await ResolveUnsavedAsync())
        {
            await ViewModel.OpenAsync(path);
        }
    }

    /// <summary>Window close: stop a study or a read in progress, and never lose typed
    /// edits silently.</summary>
    public bool ConfirmClose()
    {
        if (ViewModel.IsBusy)
        {
            if (Show("A strategic asset allocation study is in progress. Stop it and close? "
                     + "No results workbook is written.",
                     "Strategic asset allocation", MessageBoxButton.YesNo,
                     MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return false;
            }
            // Cancel only asks the study to stop. The close goes ahead without waiting for the
            // running task.
            ViewModel.Cancel();
        }
        // Edits are not saved here. The only choices are to close and lose them, or to stay.
        return !ViewModel.IsDirty
               || Show("The strategic asset allocation inputs have unsaved edits. Close without saving them?",
                       "Unsaved inputs", MessageBoxButton.YesNo,
                       MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Null for a missing path, so callers leave the dialog's own starting folder in place.
    /// </summary>
    private static string? Folder(string? path) =>
        !string.IsNullOrEmpty(path) ? Path.GetDirectoryName(path) : null;

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!await ResolveUnsavedAsync())
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Open a strategic asset allocation workbook",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            CheckFileExists = true,
        };
        var folder = Folder(ViewModel.InputPath);
        if (folder != null)
        {
            dialog.InitialDirectory = folder;
        }
        if (DialogText.Localized(dialog).ShowDialog(Owner) == true)
        {
            await ViewModel.OpenAsync(dialog.FileName);
        }
    }

    private async void CreateExample_Click(object sender, RoutedEventArgs e)
    {
        if (!await ResolveUnsavedAsync())
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Create the example study workbook",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = "BRATEDOR_Example.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Folder(ViewModel.InputPath)
                               ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (DialogText.Localized(dialog).ShowDialog(Owner) == true)
        {
            await ViewModel.CreateExampleAsync(dialog.FileName);
        }
    }

    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Unlike opening another workbook, a reload offers no save. Confirming throws the edits
        // away.
        if (ViewModel.IsDirty
            && !Confirm("Discard your input edits and read the workbook again from its file?",
                "Reload workbook"))
        {
            return;
        }
        await ViewModel.ReloadAsync();
    }

    private async void SaveInputs_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.SaveInputsAsync(null);

    private async void SaveInputsAs_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the inputs as",
            Filter = "Excel input workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(ViewModel.InputPath) + "_Edited.xlsx",
        };
        var folder = Folder(ViewModel.InputPath);
        if (folder != null)
        {
            dialog.InitialDirectory = folder;
        }
        if (DialogText.Localized(dialog).ShowDialog(Owner) == true)
        {
            await ViewModel.SaveInputsAsync(dialog.FileName);
        }
    }

    /// <summary>The welcome panel's way to Step 2: the input workbook is ready (correct
    /// it first if validation found anything), so only the run settings stand between
    /// the user and a run.</summary>
    private void RunSetup_Click(object sender, RoutedEventArgs e) =>
        Sections.SelectedItem = RunSection;

    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        if (await ViewModel.ValidateAsync())
        {
            Sections.SelectedItem = ValidationSection;
        }
    }

    private string? ChooseOutputFile(string title)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileName(ViewModel.OutputPath),
        };
        var folder = Folder(ViewModel.OutputPath);
        if (folder != null)
        {
            dialog.InitialDirectory = folder;
        }
        return DialogText.Localized(dialog).ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // The open editor's value is written back first, since the study reads the sheet and an
        // uncommitted edit would be missing from it.
        if (!CommitSheetEdit())
        {
            // An edit the grid could not commit would be left out of the run.
            ViewModel.ReportStatus("Correct the highlighted cell, or press Esc to cancel the edit, before running.");
            return;
        }
        string? destination = ChooseOutputFile("Run the study and save its results as");
        if (destination != null)
        {
            await ViewModel.RunAsync(destination);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the path to the shell, which opens the file with the program
            // registered for .xlsx.
            Process.Start(new ProcessStartInfo(ViewModel.OutputPath) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                          or InvalidOperationException or FileNotFoundException)
        {
            ViewModel.ReportStatus("The results workbook could not be opened: "
                                   + exception.Message);
        }
    }

    private void ChooseOutput_Click(object sender, RoutedEventArgs e)
    {
        string? destination = ChooseOutputFile("Save the study results as");
        if (destination != null)
        {
            ViewModel.ChooseOutput(destination);
        }
    }

    // --- guide ---
    /// <summary>Opens the guide on its search.</summary>
    public void ShowUserGuide() => ShowGuide();

    /// <summary>Opens the guide, optionally on a particular topic.</summary>
    private void ShowGuide(string? topic = null)
    {
        Sections.SelectedItem = GuideSection;
        if (topic == null)
        {
            GuideView.FocusSearch();
        }
        else
        {
            GuideView.ShowTopic(topic);
        }
    }

    private void OpenGuide_Click(object sender, RoutedEventArgs e) => ShowGuide();

    /// <summary>Asks the window to move the whole page between the main window and a
    /// window of its own.</summary>
    public event EventHandler? WindowToggleRequested;

    private void ToggleWindow_Click(object sender, RoutedEventArgs e) =>
        WindowToggleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Switches the button's words to say what it will do next.</summary>
    public void ShowInOwnWindow(bool ownWindow)
    {
        WindowButton.Content = ownWindow ? "Back to main window" : "Open in new window";
        WindowButton.ToolTip = ownWindow
            ? "Put this page back in the main window and close this window. Work in progress carries on."
            : "Move this page into a window of its own, to use it beside the main window (on a second "
              + "screen, say). Closing that window brings it back.";
    }
    /// <summary>Opens the guide on the chosen objective's own topic.</summary>
    private void MethodGuide_Click(object sender, RoutedEventArgs e) =>
        ShowGuide(ViewModel.MethodGuide);

    /// <summary>F1 opens the guide; Ctrl+F on the Inputs section goes to the find box.</summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            ShowGuide();
            e.Handled = true;
        }
        else if (e.Key == Key.F
                 && Keyboard.Modifiers == ModifierKeys.Control
                 && Sections.SelectedItem == InputsSection)
        {
            FindBox.Focus();
            FindBox.SelectAll();
            e.Handled = true;
        }
    }

#region input workbook

    private void ScheduleSheet()
    {
        if (_sheetPending)
        {
            return;
        }
        _sheetPending = true;
        // Behind the edit that raised it, so the handler that has not finished yet
        // does not rebind the grid out from under itself.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowSheet));
    }

    private void ShowSheet()
    {
        // Cleared first, so a Sheet change raised during this rebind queues another pass instead
        // of being lost.
        _sheetPending = false;
        var sheet = ViewModel.Sheet;
        // The same sheet instance keeps its grid, so its scroll position, selection and any open
        // edit stay where they are.
        if (ReferenceEquals(sheet, _shownSheet))
        {
            return;
        }
        _shownSheet = sheet;
        // A null sheet clears the host, and a null _sheetGrid makes CommitSheetEdit and Find do
        // nothing.
        _sheetGrid = sheet == null ? null : SheetGrid(sheet);
        SheetHost.Content = _sheetGrid;
    }

    /// <summary>The workbook's rows as a virtualised grid of text cells
    /// (the workbook's fixed widths are <see cref="BratedorSheetColumn.Width"/> values).</summary>
    private DataGrid SheetGrid(BratedorInputSheet sheet)
    {
        // The read-only state is fixed here at creation and then kept in step by the IsBusy
        // handler.
        var grid = new DataGrid
        {
            IsReadOnly = sheet.IsReadOnly || ViewModel.IsBusy,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            HeadersVisibility = DataGridHeadersVisibility.All,
            RowHeaderWidth = 56,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            ItemsSource = sheet.Rows,
        };
        // The automation name tells screen readers which worksheet the grid shows.
        AutomationProperties.SetName(grid, sheet.Name + " worksheet");
        foreach (var column in sheet.Columns)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = column.Title,
                Width = new DataGridLength(column.Width),
                MinWidth = 40,
                CellTemplate = DisplayTemplate(column.Index),
                CellEditingTemplate = EditTemplate(column.Index),
                ClipboardContentBinding = new Binding(CellPath(column.Index) + "Text")
                {
                    Mode = BindingMode.OneWay,
                },
                HeaderStyle = column.ToolTip.Length > 0 ? HeaderTip(column.ToolTip) : null,
            });
        }

        // On the Settings and Assets sheets the first column stays in view.
        if (sheet.Name is "Settings" or "Assets" && grid.Columns.Count > 1)
        {
            grid.FrozenColumnCount = 1;
        }
        // Row headers show the worksheet's own row numbers.
        grid.LoadingRow += (_, e) => e.Row.Header = (e.Row.Item as BratedorSheetRow)?.ExcelRow
            .ToString(CultureInfo.CurrentCulture);
        grid.CurrentCellChanged += (_, _) => DescribeCurrent(grid);
        grid.PreparingCellForEdit += SheetGrid_PreparingCellForEdit;
        grid.CellEditEnding += SheetGrid_CellEditEnding;
        grid.PreviewKeyDown += SheetGrid_PreviewKeyDown;
        return grid;
    }

    /// <summary>"Cells[12]." — the binding path of column <c>Index</c> on a
    /// <see cref="BratedorSheetRow"/>.</summary>
    private static string CellPath(int column) =>
        "Cells[" + column.ToString(CultureInfo.InvariantCulture) + "].";

    /// <summary>One cell of an input sheet, read-only: its text, coloured in the error
    /// colours when its value is one (the tooltip has the reason).</summary>
    private static DataTemplate DisplayTemplate(int column)
    {
        string cell = CellPath(column);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.PaddingProperty, new Thickness(4, 1, 4, 1));
        text.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetBinding(TextBlock.TextProperty,
            new Binding(cell + "Text") { Mode = BindingMode.OneWay });
        text.SetBinding(FrameworkElement.ToolTipProperty,
            new Binding(cell + "Error") { Mode = BindingMode.OneWay });

        var style = new Style(typeof(TextBlock));
        var highlight = new DataTrigger
        {
            Binding = new Binding(cell + "HasError"),
            Value = true,
        };
        // Dynamic resources, so the error colours follow a theme change without rebuilding the
        // grid.
        highlight.Setters.Add(new Setter(TextBlock.ForegroundProperty,
            new DynamicResourceExtension("SystemFillColorCriticalBrush")));
        highlight.Setters.Add(new Setter(TextBlock.BackgroundProperty,
            new DynamicResourceExtension("SystemFillColorCriticalBackgroundBrush")));
        style.Triggers.Add(highlight);
        text.SetValue(FrameworkElement.StyleProperty, style);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>Edit mode of one cell: the TextBox over the workbook value, or the
    /// dropdown over its choices, swapped by a converter. Both write back only when
    /// the edit is committed.</summary>
    private static DataTemplate EditTemplate(int column)
    {
        string cell = CellPath(column);
        // Both editors sit in one Grid and the converter makes only one visible. IsText and
        // HasChoices are expected to be exclusive, and Editor prefers the combo if both are shown.
        var booleans = new BooleanToVisibilityConverter();
        var layout = new FrameworkElementFactory(typeof(Grid));

        var text = new FrameworkElementFactory(typeof(TextBox));
        text.SetBinding(TextBox.TextProperty,
            new Binding(cell + "Text")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
            });
        text.SetBinding(UIElement.VisibilityProperty,
            new Binding(cell + "IsText") { Converter = booleans });
        layout.AppendChild(text);

        var choices = new FrameworkElementFactory(typeof(ComboBox));
        choices.SetBinding(ItemsControl.ItemsSourceProperty,
            new Binding(cell + "Choices") { Mode = BindingMode.OneWay });
        choices.SetBinding(Selector.SelectedItemProperty,
            new Binding(cell + "Text")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
            });
        choices.SetBinding(UIElement.VisibilityProperty,
            new Binding(cell + "HasChoices") { Converter = booleans });
        layout.AppendChild(choices);

        return new DataTemplate { VisualTree = layout };
    }

    private Style HeaderTip(string tip)
    {
        // Based on the theme's header style, so adding a tooltip keeps the themed look. It is
        // sealed because the same instance may be shared by columns.
        var style = new Style(typeof(DataGridColumnHeader), TryFindResource(typeof(DataGridColumnHeader)) as Style);
        style.Setters.Add(new Setter(ToolTipProperty, tip));
        style.Seal();
        return style;
    }

    private void AddHeaderTips(DataGrid grid)
    {
        foreach (var col in grid.Columns)
        {
            string name = col.Header?.ToString() ?? "";
            // The weight grids' own headers have fixed texts, and any other header is looked up by
            // name. An empty text adds no tooltip.
            string tip = name switch
            {
                "Target NAV" => "Signed target weight as a share of net asset value. Negative cash is borrowing.",
                "Active weight" => "Target NAV weight minus reference weight.",
                "Funded share" => BratedorExplanations.Column("positive_funded_share"),
                "Bounds" => "PASS when the target lies within the asset's [lb, ub] mandate bounds.",
                "Assets" => "The number of asset classes in the group (all members, including zero weights).",
                _ => BratedorExplanations.Column(name),
            };
            if (tip.Length > 0)
            {
                col.HeaderStyle = HeaderTip(tip);
            }
        }
    }

#endregion

#region editing cells

    /// <summary>The visible input of a cell's editing template: its dropdown when
    /// shown, else its text box.</summary>
    private static Control? Editor(FrameworkElement editingElement)
    {
        // ApplyTemplate builds the content of the template before its children are inspected. The
        // first child is expected to be the Grid made by EditTemplate.
        editingElement.ApplyTemplate();
        if (VisualTreeHelper.GetChildrenCount(editingElement) == 0
            || VisualTreeHelper.GetChild(editingElement, 0) is not Panel panel)
        {
            return null;
        }
        // A hidden combo is passed over, so a text cell always gets its TextBox.
        return panel.Children.OfType<ComboBox>()
                   .FirstOrDefault(c => c.Visibility == Visibility.Visible)
               ?? (Control?)panel.Children.OfType<TextBox>().FirstOrDefault();
    }

    /// <summary>Entering a cell starts editing its value, as a spreadsheet does.
    /// Typed characters land in the opened TextBox (preselected otherwise), and a
    /// dropdown opens on its own.</summary>
    private void SheetGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        var typed = e.EditingEventArgs as TextCompositionEventArgs;
        // Open runs now if the editor exists, or later, at Loaded priority, once the template is
        // realised.
        void Open()
        {
            switch (Editor(e.EditingElement))
            {
                case TextBox text:
                    text.Focus();
                    // A typed character starts the edit, and it replaces the old value instead of
                    // being lost, just as typing over a spreadsheet cell does.
                    if (typed is { Text.Length: > 0 })
                    {
                        text.Text = typed.Text;
                        text.CaretIndex = text.Text.Length;
                    }
                    else
                    {
                        text.SelectAll();
                    }
                    break;
                case ComboBox choices:
                    choices.Focus();
                    choices.IsDropDownOpen = true;
                    break;
            }
        }

        if (Editor(e.EditingElement) != null)
        {
            Open();
        }
        else
        {
            // The editing template is not built yet; try again once it is loaded.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)Open);
        }
    }

    /// <summary>Writes a committed edit into the sheet, and reports a value the sheet
    /// did not apply. A cancelled edit writes nothing.</summary>
    private void SheetGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
        {
            return;
        }
        switch (Editor(e.EditingElement))
        {
            // The sheet is written here, before the grid leaves edit mode. After that the editor
            // and its binding are gone.
            case TextBox { } text when BindingOperations.GetBindingExpression(text, TextBox.TextProperty)
                is { } expression:
                expression.UpdateSource();
                break;
            case ComboBox choices when BindingOperations.GetBindingExpression(
                choices, Selector.SelectedItemProperty) is { } expression:
                expression.UpdateSource();
                break;
        }

        // The column's position in the grid is used as the sheet column index. This holds only
        // while the grid columns match sheet.Columns one for one, which is why column reordering
        // is switched off.
        if (e.Row.Item is BratedorSheetRow row
            && sender is DataGrid grid
            && grid.Columns.IndexOf(e.Column) is var position and >= 0
            && position < row.Cells.Count
            && row.Cells[position].Error is { } problem)
        {
            // The cell's Error after the write shows that the sheet rejected the value. Its Text
            // is what the user typed.
            ViewModel.ReportStatus(String.Concat(row.Cells[position].Text, " was not applied: ", problem));
        }
    }

    /// <summary>The cell as (worksheet row, sheet column), or null without one.</summary>
    private static (int Row, int Column)? CurrentCell(DataGrid grid)
    {
        if (grid.CurrentCell.Item is not BratedorSheetRow row || grid.CurrentCell.Column is not { } column)
        {
            return null;
        }
        return (row.Index, grid.Columns.IndexOf(column));
    }

    /// <summary>Commits an open cell edit, then its row, before anything reads the
    /// sheet. Returns whether the grid accepted the commit.</summary>
    private bool CommitSheetEdit()
    {
        if (_sheetGrid is not { } grid)
        {
            return true;
        }
        // The cell edit is committed before the row. A failure in either, for example an invalid
        // cell, returns false and leaves the edit open.
        return grid.CommitEdit(DataGridEditingUnit.Cell, true)
               && grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>What is current on the grid, described for the status lines.</summary>
    private void DescribeCurrent(DataGrid grid)
    {
        if (CurrentCell(grid) is var (row, column))
        {
            ViewModel.DescribeCell(row, column);
        }
    }

    // --- spreadsheet keys ---
    private void SheetGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+V pastes from the current cell and Ctrl+Z undoes the last edit; inside
        // an open text editor the keys stay the editor's own.
        if (sender is not DataGrid grid
            || Keyboard.FocusedElement is TextBox
            || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.V:
            {
                e.Handled = true;
                // The paste starts at the current cell. The view model spreads the clipboard text
                // from there and reports any problem.
                if (CurrentCell(grid) is not var (row, column))
                {
                    ViewModel.ReportStatus("Select the top-left cell of the paste first.");
                    return;
                }
                string text;
                try
                {
                    // The clipboard may be held by another process, in which case reading it
                    // throws a COMException.
                    text = Clipboard.GetText();
                }
                catch (COMException exception)
                {
                    ViewModel.ReportStatus("The clipboard could not be read: " + exception.Message);
                    return;
                }
                var problem = ViewModel.Paste(row, column, text);
                if (problem != null)
                {
                    Inform(problem, "Paste");
                }
                break;
            }
            case Key.Z:
                e.Handled = true;
                if (ViewModel.Undo() is { } note)
                {
                    ViewModel.ReportStatus(note);
                }
                break;
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Undo() is { } note)
        {
            Inform(note, "Undo");
        }
    }

    // --- find ---
    /// <summary>Looks for the query from the current cell, then scrolls to the hit
    /// and selects it.</summary>
    private void Find(bool advance)
    {
        if (_sheetGrid is not { } grid)
        {
            return;
        }

        (int Row, int Column) from = CurrentCell(grid) ?? (1, -1);
        if (ViewModel.FindNext(FindBox.Text, from.Item1, from.Item2, advance) is not var (row, column))
        {
            return;
        }
        if (ViewModel.Sheet is not { } sheet)
        {
            return;
        }
        // FindNext returns 1-based row indices, so 1 is subtracted to get the row's position in
        // sheet.Rows.
        var target = sheet.Rows[row - 1];
        var zone = grid.Columns[column];
        grid.ScrollIntoView(target, zone);
        grid.CurrentCell = new DataGridCellInfo(target, zone);
        grid.SelectedCells.Clear();
        grid.SelectedCells.Add(grid.CurrentCell);
    }

    private void Find_TextChanged(object sender, TextChangedEventArgs e) => Find(advance: false);

    private void Find_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        Find(advance: true);
    }

    // --- structure ---
    /// <summary>Reports a structural edit that was declined; success needs no words,
    /// since the sheet shows what happened.</summary>
    private void Mutated(string? problem, string title)
    {
        if (problem != null)
        {
            Inform(problem, title);
        }
    }

    private void AddRow_Click(object sender, RoutedEventArgs e) =>
        Mutated(ViewModel.AddRow(), "Add row");

    /// <summary>Deletes the rows of every selected cell (or row header).</summary>
    private void DeleteRows_Click(object sender, RoutedEventArgs e)
    {
        if (_sheetGrid is not { } grid)
        {
            return;
        }
        // Several cells in one row count as a single row, and a row header selection gives every
        // cell of that row.
        int[] rows = grid.SelectedCells
            .Select(c => c.Item)
            .OfType<BratedorSheetRow>()
            .Select(r => r.Index)
            .Distinct()
            .ToArray();
        if (rows.Length == 0)
        {
            Inform("Select cells or row headers of the rows to delete.", "Delete rows");
            return;
        }
        Mutated(ViewModel.DeleteRows(rows), "Delete rows");
    }

    private void AddColumn_Click(object sender, RoutedEventArgs e)
    {
        if (BratedorPromptWindow.Ask(Owner, "Add input column", "Column name", "") is { } name)
        {
            Mutated(ViewModel.AddColumn(name), "Add column");
        }
    }

    private void RenameColumn_Click(object sender, RoutedEventArgs e)
    {
        // Column here is the grid position, used directly as the index into sheet.Columns.
        if (_sheetGrid is not { } grid || CurrentCell(grid) is not var (_, column) || ViewModel.Sheet is not { } sheet)
        {
            Inform("Select a cell of the column to rename.", "Rename column");
            return;
        }
        if (BratedorPromptWindow.Ask(Owner, "Rename input column", "Column name",
                sheet.Columns[column].Header) is { } name)
        {
            Mutated(ViewModel.RenameColumn(column, name), "Rename column");
        }
    }

    private void DeleteColumn_Click(object sender, RoutedEventArgs e)
    {
        if (_sheetGrid is not { } grid || CurrentCell(grid) is not var (_, column))
        {
            Inform("Select a cell of the column to delete.", "Delete column");
            return;
        }
        Mutated(ViewModel.DeleteColumn(column), "Delete column");
    }

    private void AddSheet_Click(object sender, RoutedEventArgs e)
    {
        if (OptionalSheetPicker.SelectedItem is not string name)
        {
            return;
        }
        Mutated(ViewModel.AddOptionalSheet(name), "Add worksheet");
    }
#endregion

#region asset groups & mandate constraints

    /// <summary>Edits the workbook's asset groups and mandate constraints in a window
    /// of their own, and applies the sheets it hands back.</summary>
    private void EditConstraints_Click(object sender, RoutedEventArgs e)
    {
        var editor = ViewModel.OpenConstraintEditor(out string? reason);
        if (editor == null)
        {
            if (reason != null)
            {
                Inform(reason, "Asset groups and mandate constraints");
            }
            return;
        }
        var window = new BratedorConstraintWindow(editor) { Owner = Owner };
        // Sheets are applied only when the dialog was accepted and the editor produced them.
        // Closing or cancelling changes nothing.
        if (window.ShowDialog() == true
            && editor.AppliedSheets is { } sheets)
        {
            Mutated(ViewModel.ApplyConstraints(sheets), "Asset groups and mandate constraints");
        }
    }

#endregion

#region results narratives

    /// <summary>Shows a page's current table, rebuilding the grid when the page
    /// changed the table (the rows are new instances).</summary>
    private void ShowTable(BratedorTablePage page, ContentControl host) =>
        host.Content = page.Current is { } table ? TableGrid(table) : null;

    /// <summary>The read-only grid of a results table, built once per table.</summary>
    private DataGrid TableGrid(BratedorTable table)
    {
        // A cached grid keeps its scroll position and column widths. The table is weakly keyed, so
        // once a page drops a table its grid can be collected with it.
        if (_tableGrids.TryGetValue(table, out DataGrid? cached))
        {
            return cached;
        }

        var grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            ColumnWidth = DataGridLength.Auto,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            CanUserAddRows = false,
        };
        AutomationProperties.SetName(grid, table.Label);
        // Bound per column through the view's property descriptors, each formatted by
        // its column's own format.
        var columns = ((ITypedList)table.Table.DefaultView).GetItemProperties(null);
        foreach (var column in table.Columns)
        {
            // A listed column the DataTable does not hold is skipped rather than shown empty.
            var property = columns.Find(column.Name, ignoreCase: false);
            if (property == null)
            {
                continue;
            }

            var binding = new Binding
            {
                Path = new PropertyPath("(0)", property),
                Mode = BindingMode.OneWay,
                Converter = new BratedorCellFormat(column.Format),
            };
            var styled = new DataGridTextColumn
            {
                Header = column.Name,
                Binding = binding,
                SortMemberPath = column.Name,
                IsReadOnly = true,
            };
            if (column.IsNumber)
            {
                styled.ElementStyle = (Style)FindResource("BratedorNumber");
            }
            if (column.ToolTip.Length > 0)
            {
                styled.HeaderStyle = HeaderTip(column.ToolTip);
            }
            grid.Columns.Add(styled);
        }

        // The leading label columns (policy, model, sample, anchor_policy) are counted only while
        // they run unbroken from the left. A label column after any other column is not frozen.
        var labels = table.Columns.TakeWhile(c => c.Name is "policy"
                                                        or "model" or "sample" or "anchor_policy");
        // At least one column is always left unfrozen so the grid can still scroll sideways. For
        // example, four label columns in a four-column table freeze only three, and a one-column
        // table freezes none.
        grid.FrozenColumnCount = Math.Min(labels.Count(), Math.Max(0, grid.Columns.Count - 1));
        grid.ItemsSource = table.Table.DefaultView;
        // Stored only after the columns and ItemsSource are in place, so a cached grid is always
        // complete.
        _tableGrids.Add(table, grid);
        return grid;
    }
#endregion

#region chart actions

    private void ResetView_Click(object sender, RoutedEventArgs e)
    {
        MainChartHost.Chart.ResetView();
        CompanionChartHost.Chart.ResetView();
    }

    private void CopyChart_Click(object sender, RoutedEventArgs e) => MainChartHost.Chart.CopyChart();

    /// <summary>Opens a chart in its own window, selecting the same policy here when
    /// one is picked there.</summary>
    private void Expand(bool companion)
    {
        // The dialog is handed a getter as well as the chart, so it picks up the chart again after
        // a selection changes it.
        var window = new BratedorChartWindow(companion ? ViewModel.CompanionChart : ViewModel.MainChart,
            false,
            index => ViewModel.SelectedPolicy = index,
            () => companion ? ViewModel.CompanionChart : ViewModel.MainChart)
        {
            Owner = Owner,
        };
        window.ShowDialog();
    }

    private void ExpandChart_Click(object sender, RoutedEventArgs e) => Expand(false);

    private void ExpandCompanion_Click(object sender, RoutedEventArgs e) => Expand(true);

    private void ShowWeights_Click(object sender, RoutedEventArgs e)
    {
        Sections.SelectedItem = AllocationsSection;
    }
#endregion
}
