/*
 * Code-behind for a WPF control that fronts the optimiser view model. Button clicks and file
 * dialogs are forwarded to view model methods. Result grids get their columns by reflection over
 * row types. Imported input datasets and editable scenario pages are shown as DataGrids that are
 * built on first display and then cached per object. View model events can arrive off the UI
 * thread, so they are marshalled to the dispatcher. `_loading`, set through `Quietly`, makes
 * selection and filter handlers ignore changes the code makes itself. Editor actions first commit
 * any pending cell edit and stop if that fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MimeNo.Optimiser;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo.Controls
{
    public partial class PortfolioOptimiserView : System.Windows.Controls.UserControl
    {
        // Display-only acronym table, applied to each word of a column header.
        private static readonly Dictionary<string, string> Acronyms =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = "ID", ["fx"] = "FX", ["oas"] = "OAS", ["cvar"] = "CVaR", ["var"] = "VaR",
                ["pv"] = "PV", ["ytw"] = "YTW", ["dv01"] = "DV01", ["bp"] = "bp", ["mip"] = "MIP",
                ["sha256"] = "SHA256", ["isin"] = "ISIN",
            };

        /// <summary>
        /// Shared by every open and save dialog, so only .xlsx workbooks are offered.
        /// </summary>
        const string WorkbookFilter = "Excel workbooks (*.xlsx)|*.xlsx";

        /// <summary>
        /// First entry of every group filter list; when it is selected, rows of every group pass
        /// the filter.
        /// </summary>
        const string AllGroups = "All groups";

        /// <summary>
        /// Texts taken from the XAML in the constructor and put back when there is no workspace or
        /// no dataset to show.
        /// </summary>
        readonly string _defaultEditorHelp;
        readonly string _defaultInputCaption;
        readonly string _defaultInputNote;
        /// <summary>
        /// Maps each checkbox column of the editor grids to the cell field it toggles; the mouse
        /// and Space handlers use it to recognise a checkbox column. It is cleared together with
        /// `_editorGrids` when a new workspace is shown.
        /// </summary>
        readonly Dictionary<DataGridColumn, string> _booleanColumns = [];

        // Rendered editor tables are kept per page: switching pages shows an existing
        // DataGrid instead of building its columns and templates again.
        readonly Dictionary<EditorPage, (DataGrid Grid, ListCollectionView View)> _editorGrids = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Each imported dataset, keyed by reference, keeps its built grid and its DataTable; the
        /// whole cache is dropped when the dataset list is replaced.
        /// </summary>
        readonly Dictionary<InputDataset, (DataGrid Grid, DataTable Table)> _inputGrids = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Workspace whose pages are on screen; a repeated EditorPages notification for the same
        /// instance does not rebuild anything.
        /// </summary>
        ScenarioWorkspace? _shownWorkspace;
        /// <summary>
        /// Dataset list instance on screen, compared by reference in the property change handler.
        /// </summary>
        IReadOnlyList<InputDataset>? _shownDatasets;
        /// <summary>
        /// Collection view of the page on screen; `RefreshEditor` sets its filter and grouping.
        /// </summary>
        ListCollectionView? _editorView;
        /// <summary>
        /// Page currently hosted; the page list snaps back to it when a pending edit cannot be
        /// committed.
        /// </summary>
        EditorPage? _displayedPage;
        /// <summary>
        /// Table of the selected dataset, whose RowFilter the search box drives; null when nothing
        /// is shown or the build failed.
        /// </summary>
        DataTable? _inputTable;
        /// <summary>
        /// True while `Quietly` runs; handlers check it to ignore selection and text changes made
        /// by code.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Last folder used by a dialog or an opened workbook; `InitialFolder` tries it first.
        /// </summary>
        string? _folder;
        /// <summary>
        /// Lazily built shared cell styles, see `NumberCell` and `WrappedCell`.
        /// </summary>
        static Style? _numberCell, _wrappedCell;

        /// <summary>
        /// The editor grid now in the host, or null when no page is shown.
        /// </summary>
        DataGrid? EditorGrid => EditorHost.Content as DataGrid;
        /// <summary>
        /// Calls `ViewModel.Tick` once a second, but only while the view model is busy and the
        /// control is loaded.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

        public PortfolioOptimiserViewModel ViewModel { get; } = new();

        public PortfolioOptimiserView()
        {
            InitializeComponent();
            DataContext = ViewModel;
            // Captured before anything replaces these texts, so they can be restored later.
            _defaultEditorHelp = EditorHelp.Text;
            _defaultInputCaption = InputCaption.Text;
            _defaultInputNote = InputNote.Text;
            // The bulk cap target list comes from the view model and starts on its first choice.
            BulkCapField.ItemsSource = PortfolioOptimiserViewModel.CapChoices;
            BulkCapField.SelectedIndex = 0;

            // Result grids take one column per public property of their row type; the validation
            // and assumption grids share the `Issue` columns.
            AddColumns(ValidationGrid, typeof(Issue));
            AddColumns(AssumptionsGrid, typeof(Issue));
            AddColumns(ChangesGrid, typeof(ScenarioChange));
            AddColumns(HoldingsGrid, typeof(HoldingResult));
            AddColumns(ConstraintGrid, typeof(ConstraintResult));
            AddColumns(SectorRiskGrid, typeof(SectorRiskResult));
            AddColumns(CashGrid, typeof(CashResult));
            AddColumns(FutureGrid, typeof(FutureTradeResult));
            AddColumns(CurrencyCashGrid, typeof(CurrencyCashResult));
            AddColumns(SwapGrid, typeof(SwapHoldingResult));
            AddColumns(SwapCashGrid, typeof(SwapCashflowResult));
            AddColumns(ExposureGrid, typeof(ExposureResult));
            AddColumns(StressGrid, typeof(StressResult));
            AddColumns(ShadowPriceGrid, typeof(ShadowPriceResult));
            AddColumns(MatchingProfileGrid, typeof(MatchingPeriodResult));

            // Lets the view model ask the view to commit the cell being edited before it acts; it
            // gets false when the value cannot be committed.
            ViewModel.CommitEdits = TryCommitEditor;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Section requests can be raised from any thread, so they run on the dispatcher.
            ViewModel.SectionRequested += (_, section) => OnUiThread(() => Show(section));
            ViewModel.LogChanged += ViewModel_LogChanged;

            // The timer lifecycle is split three ways: Loaded starts it only for a run already in
            // progress, Unloaded stops it, and the IsBusy change handler covers runs that start or
            // end while the control is shown.
            _timer.Tick += (_, _) => ViewModel.Tick();
            Loaded += (_, _) => { if (ViewModel.IsBusy) _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
            // With no page displayed, this hides the position and constraint tools and disables
            // the enable/disable buttons.
            UpdateEditorTools();
        }

        public async Task OpenWorkbookAsync(string path, bool proposal)
        {
            // Remembers the workbook's folder so later dialogs open there.
            _folder = Path.GetDirectoryName(path);
            await ViewModel.OpenWorkbookAsync(path, proposal);
        }

        /// <summary>
        /// Restores the previous flag value instead of clearing it. Nested calls, such as the page
        /// selection raised inside `ShowWorkspace`, therefore leave the outer call still quiet.
        /// </summary>
        void Quietly(Action action)
        {
            bool wasLoading = _loading;
            _loading = true;
            try { action(); }
            finally { _loading = wasLoading; }
        }

        void OnUiThread(Action action)
        {
            // On the UI thread the action runs at once; otherwise it is queued with BeginInvoke
            // and the caller does not wait.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Re-posts the same event to the dispatcher, so everything below runs on the UI
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => ViewModel_PropertyChanged(sender, e));
                return;
            }
            switch (e.PropertyName)
            {
                // Pages are rebuilt only when the workspace object itself has changed.
                case nameof(ViewModel.EditorPages) when !ReferenceEquals(ViewModel.Workspace, _shownWorkspace):
                    ShowWorkspace();
                    break;
                case nameof(ViewModel.Datasets) when !ReferenceEquals(ViewModel.Datasets, _shownDatasets):
                    ShowDatasets();
                    break;
                case nameof(ViewModel.IsBusy):
                    // The timer starts only if the control is loaded (Loaded starts it otherwise).
                    // When a run ends, one last Tick is made after stopping the timer.
                    if (ViewModel.IsBusy) { if (!_timer.IsEnabled && IsLoaded) _timer.Start(); }
                    else if (_timer.IsEnabled) { _timer.Stop(); ViewModel.Tick(); }
                    UpdateConstraintActions();
                    break;
            }
        }

        void ViewModel_LogChanged(object? sender, OptimiserLogEventArgs e) => OnUiThread(() =>
        {
            // A null line is the signal to clear the log; any other line is appended, and the box
            // scrolls only while FollowLog is checked.
            if (e.Line is null) { LogBox.Clear(); return; }
            LogBox.AppendText(e.Line + Environment.NewLine);
            if (FollowLog.IsChecked == true) LogBox.ScrollToEnd();
        });

        void Show(OptimiserSection section)
        {
            // Each section maps to an outer tab and, for most, an inner tab inside it; run log,
            // calendar tools and guide are outer tabs only.
            switch (section)
            {
                case OptimiserSection.ImportedInputs: Select(InputsSection, InputViews, ImportedInputsView); break;
                case OptimiserSection.Validation: Select(InputsSection, InputViews, ValidationView); break;
                case OptimiserSection.Assumptions: Select(InputsSection, InputViews, AssumptionsView); break;
                case OptimiserSection.ScenarioSettings: Select(ScenarioSection, ScenarioViews, ScenarioSettingsView); break;
                case OptimiserSection.Changes: Select(ScenarioSection, ScenarioViews, ChangesView); break;
                case OptimiserSection.Portfolio: Select(ResultsSection, ResultViews, PortfolioView); break;
                case OptimiserSection.ConstraintResults: Select(ResultsSection, ResultViews, ConstraintResultsView); break;
                case OptimiserSection.ShadowPrices: Select(ResultsSection, ResultViews, ShadowPricesView); break;
                case OptimiserSection.LiabilityMatching: Select(ResultsSection, ResultViews, LiabilityMatchingView); break;
                case OptimiserSection.SbaCheck: Select(RegimeSection, RegimeViews, SbaCheckView); break;
                case OptimiserSection.RegimeComparison: Select(RegimeSection, RegimeViews, RegimeComparisonView); break;
                case OptimiserSection.ProposedTrades: Select(RegimeSection, RegimeViews, ProposedTradesView); break;
                case OptimiserSection.RunLog: Sections.SelectedItem = RunLogSection; break;
                case OptimiserSection.CalendarTools: Sections.SelectedItem = ToolsSection; break;
                case OptimiserSection.UserGuide: Sections.SelectedItem = GuideSection; break;
            }
        }

        /// <summary>
        /// The inner tab is chosen before the outer one, so the outer tab's selection handler
        /// already sees the right inner view.
        /// </summary>
        void Select(TabItem section, TabControl views, TabItem view) { views.SelectedItem = view; Sections.SelectedItem = section; }

        void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors, so only events raised by
            // `Sections` itself count. The null checks cover calls made before those named
            // elements are assigned.
            if (!ReferenceEquals(e.Source, Sections) || ScenarioViews is null || ChangesView is null) return;
            // Changes are refreshed only when the scenario section is showing its Changes view.
            if (ReferenceEquals(Sections.SelectedItem, ScenarioSection) && ReferenceEquals(ScenarioViews.SelectedItem, ChangesView)) RefreshChanges();
        }

        void ScenarioViews_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, ScenarioViews) || ChangesView is null) return;
            if (ReferenceEquals(ScenarioViews.SelectedItem, ChangesView)) RefreshChanges();
        }

        void RefreshChanges()
        {
            // Skipped during quiet updates and when no workspace is loaded.
            if (_loading || ViewModel.Workspace is null) return;
            ViewModel.RefreshChanges();
        }

        // --- File dialogs ----------------------------------------------------

        Window? Owner => Window.GetWindow(this);

        /// <summary>
        /// Folder order is: the last used folder, then the view model's output folder, then My
        /// Documents.
        /// </summary>
        string InitialFolder()
        {
            if (Directory.Exists(_folder)) return _folder!;
            if (Directory.Exists(ViewModel.OutputFolder)) return ViewModel.OutputFolder;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Returns null when the user cancels. Otherwise it returns the chosen path and remembers
        /// its folder for the next dialog.
        /// </summary>
        string? SaveAs(string title, string suggested)
        {
            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = WorkbookFilter,
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = suggested,
                InitialDirectory = InitialFolder(),
            }.Localized();
            if (dialog.ShowDialog(Owner) != true) return null;
            _folder = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// Like `SaveAs`, but only an existing single file can be picked.
        /// </summary>
        string? OpenFile(string title)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = WorkbookFilter,
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = InitialFolder(),
            }.Localized();
            if (dialog.ShowDialog(Owner) != true) return null;
            _folder = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// Each file action does nothing when the dialog is cancelled.
        /// </summary>
        async void Import_Click(object sender, RoutedEventArgs e)
        { if (OpenFile("Import an optimiser input workbook") is { } path) await ViewModel.ImportAsync(path); }

        async void BuildFromRun_Click(object sender, RoutedEventArgs e)
        {
            if (SaveAs("Save the optimiser inputs built from the current run", PortfolioOptimiserViewModel.SuggestedName("FromRun")) is { } path) await ViewModel.BuildFromRunAsync(path, null);
        }

        async void CreateExample_Click(object sender, RoutedEventArgs e)
        {
            if (SaveAs("Save the optimiser example workbook", PortfolioOptimiserViewModel.SuggestedName("Example")) is { } path) await ViewModel.CreateExampleAsync(path);
        }

        async void CreateTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (SaveAs("Save the optimiser input template", PortfolioOptimiserViewModel.SuggestedName("Template")) is { } path) await ViewModel.CreateTemplateAsync(path);
        }

        async void Reload_Click(object sender, RoutedEventArgs e) => await ViewModel.ReloadAsync();

        void OutputFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose the output folder for result workbooks",
                InitialDirectory = InitialFolder(),
            }.Localized();
            if (dialog.ShowDialog(Owner) == true) ViewModel.OutputFolder = dialog.FolderName;
        }

        // --- Scenario --------------------------------------------------------

        void Reset_Click(object sender, RoutedEventArgs e)
        {
            // The reset must not resurrect a half-typed cell.
            CancelEditor();
            ViewModel.ResetScenario();
        }

        async void Check_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckAsync();
        async void Optimise_Click(object sender, RoutedEventArgs e) => await ViewModel.OptimiseAsync();
        void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.CancelRun();

        void OpenOutput_Click(object sender, RoutedEventArgs e)
        {
            var path = ViewModel.OutputPath;
            // An empty or missing output path does nothing. Otherwise the shell opens the workbook
            // with its associated program.
            if (path.Length == 0 || !File.Exists(path)) return;
            // Only these three exception types become a status message; any other exception
            // propagates.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            { ViewModel.ReportStatus("The output workbook could not be opened: " + ex.Message); }
        }

        void ViewPortfolio_Click(object sender, RoutedEventArgs e) => Show(OptimiserSection.Portfolio);

        // --- Regimes -----------------------------------------------------------

        async void WhatIf_Click(object sender, RoutedEventArgs e) => await ViewModel.WhatIfAsync();

        async void LoadProposal_Click(object sender, RoutedEventArgs e)
        { if (OpenFile("Load a saved proposal (an optimiser result workbook)") is { } path) await ViewModel.LoadSavedProposalAsync(path); }

        async void SaveWhatIf_Click(object sender, RoutedEventArgs e)
        { if (SaveAs("Save the what-if comparison", PortfolioOptimiserViewModel.SuggestedName("WhatIf")) is { } path) await ViewModel.SaveWhatIfAsync(path); }

        void OpenWhatIfRun_Click(object sender, RoutedEventArgs e) => ViewModel.OpenWhatIfAsRun();

        async void SbaCheck_Click(object sender, RoutedEventArgs e)
        { if (OpenFile("Choose the controlled Bermuda SBA workbook") is { } path) await ViewModel.SbaCheckAsync(path); }

        // --- Tools ---------------------------------------------------------------

        async void GenerateCalendar_Click(object sender, RoutedEventArgs e)
        {
            // Months are parsed in the current culture and must lie in 1 to 1200, so "0" or "abc"
            // reports a status message instead of opening the dialog.
            if (!int.TryParse(ViewModel.CalendarMonths, NumberStyles.Integer, CultureInfo.CurrentCulture, out var months) || months is < 1 or > 1200)
            { ViewModel.ReportStatus("Enter 1 to 1200 horizon months."); return; }
            // The suggested name comes from the input workbook: an input of Book.xlsx suggests
            // Book_Calendar.xlsx.
            if (SaveAs("Save the calendar copy (a new workbook)", Path.GetFileNameWithoutExtension(ViewModel.InputPath) + "_Calendar.xlsx") is { } path) await ViewModel.GenerateCalendarAsync(path);
        }

        async void RefreshLadders_Click(object sender, RoutedEventArgs e)
        { if (SaveAs("Save the swap-ladder copy (a new workbook)", Path.GetFileNameWithoutExtension(ViewModel.InputPath) + "_Ladders.xlsx") is { } path) await ViewModel.RefreshLaddersAsync(path); }

        // --- Guide ---------------------------------------------------------------

        /// <summary>Opens the user guide.</summary>
        public void ShowUserGuide() => OpenGuide();

        void OpenGuide()
        {
            // After switching to the guide tab, focus moves to its search box.
            Show(OptimiserSection.UserGuide);
            GuideView.FocusSearch();
        }

        void OpenGuide_Click(object sender, RoutedEventArgs e) => OpenGuide();

        // --- Window --------------------------------------------------------------

        /// <summary>
        /// Raised when the page should move between the main window and a window of its own.
        /// </summary>
        public event EventHandler? WindowToggleRequested;

        void ToggleWindow_Click(object sender, RoutedEventArgs e) => WindowToggleRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Reflects where the optimiser is showing, so the button always offers what it will
        /// actually do next.
        /// </summary>
        public void ShowInOwnWindow(bool ownWindow)
        {
            WindowButton.Content = ownWindow ? "Back to main window" : "Open in new window";
            WindowButton.ToolTip = ownWindow
                ? "Put this page back in the main window and close this window. Work in progress carries on."
                : "Move this page into a window of its own, to use it beside the main window (on a second screen, say). Closing that window brings it back.";
        }

        /// <summary>Opens the guide at the constraint builder topic.</summary>
        void ConstraintHelp_Click(object sender, RoutedEventArgs e)
        {
            Show(OptimiserSection.UserGuide);
            // Opens the guide tab at the "constraint-builder" topic instead of focusing the search
            // box.
            GuideView.ShowTopic("constraint-builder");
        }

        /// <summary>
        /// F1 goes to the guide from anywhere in this page.
        /// </summary>
        void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only F1 with no modifier keys counts. Marking it handled in the tunnelling phase
            // stops it from reaching controls inside the page.
            if (e.Key != Key.F1 || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            OpenGuide();
        }

        // --- Imported input tables ------------------------------------------

        void ShowDatasets()
        {
            // The cached grids belong to the old list, so they are discarded. Clearing the search
            // box raises TextChanged, but `FilterInputs` does nothing while `_inputTable` is null.
            _shownDatasets = ViewModel.Datasets;
            _inputTable = null;
            ImportedHost.Content = null;
            _inputGrids.Clear();
            InputSearch.Clear();
            if (_shownDatasets.Count == 0)
            {
                InputDatasets.ItemsSource = null;
                InputCaption.Text = _defaultInputCaption;
                InputNote.Text = _defaultInputNote;
                return;
            }
            // Datasets are listed grouped by their Group. "Bonds" is preselected if present,
            // otherwise the first dataset, and that selection builds and shows its table.
            var grouped = new ListCollectionView(_shownDatasets.ToList());
            grouped.GroupDescriptions.Add(new PropertyGroupDescription(nameof(InputDataset.Group)));
            InputDatasets.ItemsSource = grouped;
            InputDatasets.SelectedItem = _shownDatasets.FirstOrDefault(d => d.Name == "Bonds") ?? _shownDatasets[0];
        }

        void InputDatasets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (InputDatasets.SelectedItem is not InputDataset dataset) return;
            try
            {
                // Building a table is the slow step, so each built table is kept.
                if (!_inputGrids.TryGetValue(dataset, out var built))
                {
                    // Building happens only the first time a dataset is shown; later selections
                    // reuse the cached grid and table.
                    var table = dataset.Build();
                    built = (InputGrid(table, dataset.Name), table);
                    _inputGrids[dataset] = built;
                }
                _inputTable = built.Table;
                ImportedHost.Content = built.Grid;
                // Example caption: a Bonds table of 12345 rows reads "Bonds — 12,345 rows" in an
                // English culture.
                InputCaption.Text = $"{dataset.Name} — {_inputTable.Rows.Count:N0} rows";
                InputNote.Text = dataset.Note;
                // The current search text is applied to the newly shown table as well.
                FilterInputs();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                InputCaption.Text = dataset.Name;
                InputNote.Text = "Could not display this table: " + ex.Message;
                ImportedHost.Content = null;
                _inputTable = null;
            }
        }

        /// <summary>
        /// Builds a read-only grid with columns only for table columns that the DataView exposes as
        /// properties. The column named by the table's "SearchColumn" extended property is skipped.
        /// </summary>
        static DataGrid InputGrid(DataTable table, string name)
        {
            var grid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                ColumnWidth = DataGridLength.Auto,
            };
            AutomationProperties.SetName(grid, name);
            var searched = table.ExtendedProperties["SearchColumn"]?.ToString();
            var bound = ((ITypedList)table.DefaultView).GetItemProperties(null);
            foreach (DataColumn column in table.Columns)
            {
                if (column.ColumnName == searched) continue; // only the search index uses this
                if (bound.Find(column.ColumnName, false) is { } property)
                    grid.Columns.Add(Column(column.Caption, column.ColumnName, new PropertyPath("(0)", property), column.DataType));
            }
            grid.ItemsSource = table.DefaultView;
            return grid;
        }

        static DataGridColumn Column(string header, string sortPath, PropertyPath path, Type type)
        {
            // Bool and nullable bool become read-only checkbox columns; every other type becomes a
            // text column formatted by `FormatColumn`.
            var binding = new Binding { Path = path, Mode = BindingMode.OneWay };
            if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(bool))
                return new DataGridCheckBoxColumn { Header = header, Binding = binding, IsReadOnly = true, SortMemberPath = sortPath };
            var text = new DataGridTextColumn { Header = header, Binding = binding, IsReadOnly = true, SortMemberPath = sortPath };
            FormatColumn(text, type);
            return text;
        }

        void InputSearch_TextChanged(object sender, TextChangedEventArgs e) => FilterInputs();

        void FilterInputs()
        {
            if (_inputTable is null) return;
            // Quoting and wildcard escaping for the row filter.
            var needle = string.Concat(InputSearch.Text.Trim().Select(c => c switch
            {
                '\'' => "''",
                '[' => "[[]",
                ']' => "[]]",
                '*' => "[*]",
                '%' => "[%]",
                _ => c.ToString(),
            }));
            // An empty search clears the filter and shows every row.
            _inputTable.DefaultView.RowFilter = needle.Length == 0
                ? ""
                : "[" + _inputTable.ExtendedProperties["SearchColumn"] + "] LIKE '%" + needle + "%'";
        }

        // --- Columns ---------------------------------------------------------

        static void AddColumns(DataGrid grid, Type rows)
        {
            // Takes public instance properties that are not indexers, in the order reflection
            // returns them, with humanised headers and sorting by property name.
            foreach (var property in rows.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                         .Where(p => p.GetIndexParameters().Length == 0))
            {
                var column = Column(Humanise(property.Name), property.Name, new PropertyPath(property.Name), property.PropertyType);
                // A property named Message, in any row type, gets a star-width wrapping column at
                // least 360 wide.
                if (property.Name == nameof(Issue.Message) && column is DataGridTextColumn text)
                {
                    text.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    text.MinWidth = 360;
                    text.ElementStyle = WrappedCell;
                }
                grid.Columns.Add(column);
            }
        }

        // --- Display names ---------------------------------------------------

        internal static string Humanise(string name)
        {
            // Names that already contain an underscore or a space are returned unchanged.
            if (string.IsNullOrWhiteSpace(name) || name.Contains('_') || name.Contains(' ')) return name;
            // Splits where a lowercase letter or digit meets a capital, and where a capital run
            // meets a capital followed by lowercase. MaxOASSpread becomes Max, OAS, Spread, and
            // then "Max OAS spread".
            var parts = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                // Words in the acronym table take its spelling. Later words are lowercased unless
                // they are all capitals or digits and longer than one character; the first word
                // keeps its case.
                if (Acronyms.TryGetValue(parts[i], out var acronym)) parts[i] = acronym;
                else if (i > 0 && !(parts[i].Length > 1 && parts[i].All(c => char.IsUpper(c) || char.IsDigit(c))))
                    parts[i] = parts[i].ToLowerInvariant();
            }
            return string.Join(' ', parts);
        }

        static Style NumberCell
        {
            get
            {
                // Built once and based on the default DataGrid text style, so that style's other
                // setters are kept. It is sealed so the shared instance cannot be changed.
                if (_numberCell is not null) return _numberCell;
                var style = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle)
                { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
                style.Seal();
                return _numberCell = style;
            }
        }

        static Style WrappedCell
        {
            get
            {
                if (_wrappedCell is not null) return _wrappedCell;
                // Same scheme as `NumberCell`, but it wraps long text instead of right-aligning
                // it.
                var style = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle)
                { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } };
                style.Seal();
                return _wrappedCell = style;
            }
        }

        static void FormatColumn(DataGridColumn column, Type type)
        {
            if (column is not DataGridTextColumn text || text.Binding is not Binding binding) return;
            var value = Nullable.GetUnderlyingType(type) ?? type;
            // Dates show as yyyy-MM-dd. Floating values get thousands separators and up to six
            // decimals, e.g. 1234.5 as 1,234.5 and 0.1234567 as 0.123457. Integers are only
            // right-aligned, and other types are left as they are.
            if (value == typeof(DateTime)) binding.StringFormat = "yyyy-MM-dd";
            else if (value == typeof(double) || value == typeof(decimal) || value == typeof(float))
            { binding.StringFormat = "#,##0.######"; text.ElementStyle = NumberCell; }
            else if (value == typeof(int) || value == typeof(long)) text.ElementStyle = NumberCell;
        }

        // --- Editable pages ----------------------------------------------------

        void ShowWorkspace()
        {
            // Runs quietly so the cascade of selection and text changes is ignored. Setting
            // SelectedIndex to 0 still builds the first page, because `_displayedPage` was
            // cleared, and the commit check is skipped because the old grid is being discarded.
            Quietly(() =>
            {
                // Any edit in the old grid is cancelled before the grid is thrown away.
                CancelEditor();
                _displayedPage = null;          // the old table is being thrown away
                _editorView = null;
                EditorHost.Content = null;
                _editorGrids.Clear();
                _booleanColumns.Clear();
                EditorSearch.Clear();
                AttributeFilter.ItemsSource = null;
                _shownWorkspace = ViewModel.Workspace;
                EditorPages.ItemsSource = _shownWorkspace?.Pages;
                if (_shownWorkspace is not null) EditorPages.SelectedIndex = 0;
            });
            if (_shownWorkspace is null) EditorHelp.Text = _defaultEditorHelp;
            UpdateEditorTools();
        }

        void EditorPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EditorPages.SelectedItem is not EditorPage page) return;
            // When the pending edit cannot be committed, the page does not change.
            if (!_loading && !TryCommitEditor())
            {
                // Snap the highlight back to the page still on screen.
                Quietly(() => EditorPages.SelectedItem = _displayedPage);
                ViewModel.ReportStatus("Correct the highlighted value, or press Esc to cancel the edit, before changing the settings table.");
                return;
            }
            // Reselecting the page already shown does nothing.
            if (ReferenceEquals(page, _displayedPage)) return;
            _displayedPage = page;
            // Each page's grid is built on first visit and cached until the workspace changes.
            if (!_editorGrids.TryGetValue(page, out var built))
            {
                built = EditorTable(page);
                _editorGrids[page] = built;
            }
            _editorView = built.View;
            EditorHost.Content = built.Grid;
            EditorHelp.Text = page.Instructions;
            Quietly(() =>
            {
                EditorSearch.Clear();
                // The plain group list is a starting point; `RefreshEditor` replaces it when the
                // position grouping gives different choices.
                AttributeFilter.ItemsSource = page.Rows.Select(r => r.Group).Distinct().Order().Prepend(AllGroups).ToArray();
                AttributeFilter.SelectedIndex = 0;
            });
            UpdateEditorTools();
            RefreshEditor();
        }

        (DataGrid Grid, ListCollectionView View) EditorTable(EditorPage page)
        {
            // Users can edit cells but cannot sort, reorder, add or delete. Selection is by whole
            // rows, which the bulk cap and constraint removal use.
            var grid = new DataGrid
            {
                IsReadOnly = false,
                AutoGenerateColumns = false,
                CanUserSortColumns = false,
                CanUserReorderColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = false,
                MinColumnWidth = 40,
                ColumnWidth = DataGridLength.SizeToHeader,
                RowStyle = (Style)FindResource("EditorRowStyle"),
            };
            DataGridAppearanceService.SetEnabled(grid, false);
            // Keeps row virtualization working while the view is grouped.
            VirtualizingPanel.SetIsVirtualizingWhenGrouping(grid, true);
            AutomationProperties.SetName(grid, page.Title);
            grid.GroupStyle.Add((GroupStyle)FindResource("EditorGroups"));

            foreach (var column in page.Columns)
            {
                // A column becomes a checkbox when the first row's cell of that name is Boolean.
                // On an empty page, only a column named Enabled does.
                if (page.Rows.Count > 0 ? page.Rows[0].Cells[column.Name].Kind == CellKind.Boolean : column.Name == "Enabled")
                {
                    // The same template serves display and editing, so the checkbox looks and
                    // behaves the same either way.
                    var editing = BooleanTemplate(column.Name, column.Editable);
                    var checkbox = new DataGridTemplateColumn
                    {
                        Header = column.Header,
                        Width = column.Width,
                        IsReadOnly = !column.Editable,
                        CellTemplate = editing,
                        CellEditingTemplate = editing,
                    };
                    grid.Columns.Add(checkbox);
                    _booleanColumns[checkbox] = column.Name;
                }
                else
                {
                    grid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = column.Header,
                        Width = column.Width,
                        IsReadOnly = !column.Editable,
                        SortMemberPath = "Cells[" + column.Name + "].Text",
                        CellTemplate = DisplayTemplate(column.Name),
                        CellEditingTemplate = EditTemplate(column.Name),
                    });
                }
            }
            var view = new ListCollectionView(page.Rows);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(EditorRow.Group)));
            grid.ItemsSource = view;
            // Handlers are attached once per grid, since each grid is cached for its page.
            grid.SelectionChanged += EditorGrid_SelectionChanged;
            grid.PreviewMouseLeftButtonDown += EditorGrid_PreviewMouseLeftButtonDown;
            grid.PreviewKeyDown += EditorGrid_PreviewKeyDown;
            return (grid, view);
        }

        void UpdateEditorTools()
        {
            var key = _displayedPage?.Key;
            // Position grouping and bulk cap tools appear only on the Positions page, and the
            // constraint actions only on the Constraints page.
            PositionGrouping.Visibility = key == "Positions" ? Visibility.Visible : Visibility.Collapsed;
            BulkCapPanel.Visibility = PositionGrouping.Visibility;
            ConstraintActions.Visibility = key == "Constraints" ? Visibility.Visible : Visibility.Collapsed;
            // The enable/disable buttons work only when some row has an Enabled or Selected cell.
            var hasToggle = _displayedPage?.Rows.Any(r => r.Cells.ContainsKey("Enabled") || r.Cells.ContainsKey("Selected")) == true;
            EnableVisibleButton.IsEnabled = hasToggle;
            DisableVisibleButton.IsEnabled = hasToggle;
            UpdateConstraintActions();
        }

        void CancelEditor()
        {
            var grid = EditorGrid;
            if (grid is null) return;
            // The cell edit is cancelled before the row edit, so the typed value is discarded at
            // both levels.
            grid.CancelEdit(DataGridEditingUnit.Cell);
            grid.CancelEdit(DataGridEditingUnit.Row);
        }

        bool TryCommitEditor()
        {
            var grid = EditorGrid;
            // True when no grid is shown. The cell is committed before the row, and a failed cell
            // commit skips the row commit and leaves the edit open.
            return grid is null || (grid.CommitEdit(DataGridEditingUnit.Cell, true) && grid.CommitEdit(DataGridEditingUnit.Row, true));
        }

        bool CommitEditor()
        {
            // Same as `TryCommitEditor`, but a failure is also reported to the user.
            if (TryCommitEditor()) return true;
            ViewModel.ReportStatus("Correct the highlighted value, or press Esc to cancel the edit, before continuing.");
            return false;
        }

        static DataTemplate DisplayTemplate(string field)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.PaddingProperty, new Thickness(2, 1, 2, 1));
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // Binds through the row's `Cells` indexer, e.g. Cells[Max].Text for a field named Max.
            text.SetBinding(TextBlock.TextProperty, new Binding("Cells[" + field + "].Text"));
            return new DataTemplate { VisualTree = text };
        }

        static DataTemplate BooleanTemplate(string field, bool editable)
        {
            var box = new FrameworkElementFactory(typeof(CheckBox));
            box.SetResourceReference(StyleProperty, "DataGridCheckBoxEditingElementStyle");
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(IsEnabledProperty, editable);
            // Two-way with PropertyChanged, so a click writes Checked to the cell at once.
            // Editability is fixed per column rather than per cell.
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Cells[" + field + "].Checked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return new DataTemplate { VisualTree = box };
        }

        // One template serves every editable column: the choice list comes from the cell,
        // so no column needs its own ItemsSource.
        static DataTemplate EditTemplate(string field)
        {
            // A text box and a combo box share one Grid cell. The cell's IsText and HasChoices
            // flags pick which one is visible.
            var host = new FrameworkElementFactory(typeof(Grid));
            var cell = "Cells[" + field + "].";

            var text = new FrameworkElementFactory(typeof(TextBox));
            // ValidatesOnDataErrors reports the cell's data errors on the text box as the user
            // types.
            text.SetBinding(TextBox.TextProperty, new Binding(cell + "Text") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnDataErrors = true });
            text.SetBinding(TextBox.IsReadOnlyProperty, new Binding(cell + "ReadOnly"));
            text.SetBinding(VisibilityProperty, new Binding(cell + "IsText") { Converter = new BooleanToVisibilityConverter() });
            host.AppendChild(text);

            var combo = new FrameworkElementFactory(typeof(ComboBox));
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(cell + "Choices"));
            // The chosen item is written back to the same Text property the text box edits.
            combo.SetBinding(Selector.SelectedItemProperty, new Binding(cell + "Text") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            combo.SetBinding(IsEnabledProperty, new Binding(cell + "Editable"));
            combo.SetBinding(VisibilityProperty, new Binding(cell + "HasChoices") { Converter = new BooleanToVisibilityConverter() });
            host.AppendChild(combo);

            return new DataTemplate { VisualTree = host };
        }

        void EditorGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element to its DataGridCell. The logical parent is used
            // where an element is not a Visual, such as text runs.
            while (source is not null && source is not DataGridCell)
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            if (sender is not DataGrid grid || source is not DataGridCell cell) return;
            // Only editable checkbox columns are handled; all other clicks keep the grid's normal
            // behaviour.
            if (cell.DataContext is not EditorRow row || !_booleanColumns.TryGetValue(cell.Column, out var field) || cell.Column.IsReadOnly) return;
            // Handled before the checkbox sees the click, so one click toggles exactly once, even
            // on a row that is not yet selected.
            e.Handled = true;
            // A pending edit elsewhere must commit before the toggle; if it cannot, the click is
            // swallowed.
            if (!CommitEditor()) return;
            grid.SelectedItem = row;
            grid.CurrentCell = new DataGridCellInfo(row, cell.Column);
            cell.Focus();
            row.Cells[field].Checked = !row.Cells[field].Checked;
        }

        void EditorGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not DataGrid grid) return;
            var current = grid.CurrentCell;
            // Plain Space on the current cell of an editable checkbox column toggles it, after any
            // pending edit commits.
            if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None || current.Column is null) return;
            if (current.Item is not EditorRow row || !_booleanColumns.TryGetValue(current.Column, out var field) || current.Column.IsReadOnly) return;
            e.Handled = true;
            if (CommitEditor()) row.Cells[field].Checked = !row.Cells[field].Checked;
        }

        /// <summary>
        /// Ignored while code is changing the filter controls.
        /// </summary>
        void EditorFilter_Changed(object sender, RoutedEventArgs e) { if (!_loading) RefreshEditor(); }

        void RefreshEditor()
        {
            // Nothing changes while a pending edit cannot be committed.
            if (_editorView is null || _displayedPage is not { } page || !TryCommitEditor()) return;
            var positions = page.Key == "Positions";
            // On the Positions page the grouping index picks the key: 1 is currency, 2 is country,
            // and anything else is sector. Other pages use the row's Group.
            var grouping = PositionGrouping.SelectedIndex;
            var choices = page.Rows.Select(row => positions ? grouping switch
            {
                1 => row.Currency,
                2 => row.Country,
                _ => row.Sector,
            } : row.Group).Distinct().Order().Prepend(AllGroups).ToArray();
            // Choices come from all rows of the page. They are replaced, and reset to all groups,
            // only when they differ from the list already shown, so a normal filter change keeps
            // the user's pick.
            if (AttributeFilter.ItemsSource is not string[] current || !current.SequenceEqual(choices))
                Quietly(() => { AttributeFilter.ItemsSource = choices; AttributeFilter.SelectedIndex = 0; });
            var group = AttributeFilter.SelectedItem?.ToString() ?? AllGroups;
            var search = EditorSearch.Text.Trim();
            // The filter captures the group and search text as they are now. A row passes when its
            // group matches and any cell contains the search text, ignoring case, so "usd" matches
            // "USD".
            _editorView.Filter = value => value is EditorRow row
                && (group == AllGroups || (positions ? grouping switch { 1 => row.Currency, 2 => row.Country, _ => row.Sector } : row.Group) == group)
                && (search.Length == 0 || row.Cells.Values.Any(c => c.Text.Contains(search, StringComparison.OrdinalIgnoreCase)));
            _editorView.GroupDescriptions.Clear();
            // The grouping follows the same key as the filter, so the row groups match the filter
            // choices.
            _editorView.GroupDescriptions.Add(new PropertyGroupDescription(positions
                ? grouping switch { 1 => nameof(EditorRow.Currency), 2 => nameof(EditorRow.Country), _ => nameof(EditorRow.Sector) }
                : nameof(EditorRow.Group)));
            _editorView.Refresh();
        }

        void EnableVisible_Click(object sender, RoutedEventArgs e) => ToggleRows(true);
        void DisableVisible_Click(object sender, RoutedEventArgs e) => ToggleRows(false);

        void ToggleRows(bool enabled)
        {
            if (_editorView is null || !CommitEditor()) return;
            var count = 0;
            // Enumerating the view yields only rows that pass the current filter, so only visible
            // rows change.
            foreach (EditorRow row in _editorView)
            {
                // Enabled is preferred over Selected. Rows with neither are skipped and not
                // counted.
                var flag = row.Cells.ContainsKey("Enabled") ? "Enabled" : "Selected";
                if (!row.Cells.TryGetValue(flag, out var cell)) continue;
                cell.Checked = enabled;
                count++;
            }
            _editorView.Refresh();
            ViewModel.ReportStatus((enabled ? "Enabled " : "Disabled ") + count.ToString("N0", CultureInfo.CurrentCulture) + " visible row(s).");
        }

        void ApplyBulkCap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!TryCommitEditor()) throw new InvalidDataException("Finish editing the current row first.");
                // The typed value is parsed by a temporary Number cell, so it is read the same way
                // as a value typed into the grid. Parse failures end up in the catch below.
                var parsed = new EditCell(0d, CellKind.Number, () => { }, null) { Text = BulkCapValue.Text }.Number()!.Value;
                // Negative caps are refused for every field, and a zero cap is also refused for
                // Max.
                if (parsed < 0) throw new InvalidDataException("A nominal cap must be nonnegative.");
                var field = BulkCapField.SelectedValue?.ToString() ?? "Max";
                var rows = EditorGrid?.SelectedItems.OfType<EditorRow>().ToArray() ?? [];
                if (field == "Max" && parsed == 0)
                    throw new InvalidDataException("Maximum nominal must be positive. Clear Selected to require zero final holding.");
                if (rows.Length == 0) throw new InvalidDataException("Select one or more bond rows first.");
                foreach (var row in rows)
                {
                    // Each selected row gets the cap written as round-trip text in the current
                    // culture, through the cell's Text like a typed edit.
                    row.Cells[field].Text = parsed.ToString("R", CultureInfo.CurrentCulture);
                }
                ViewModel.ReportStatus("Updated " + rows.Length.ToString("N0", CultureInfo.CurrentCulture) + " selected bond rows.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ViewModel.ReportStatus(ex.Message); }
        }

        void AddConstraint_Click(object sender, RoutedEventArgs e)
        {
            var workspace = ViewModel.Workspace;
            if (workspace is null || !ViewModel.CanEditScenario) return;
            try
            {
                // The builder dialog receives the captured scenario, the next free constraint ID,
                // the last successful result and the existing IDs.
                var scenario = ViewModel.CaptureScenario();
                var builder = new MimeNo.Optimiser.Desktop.ConstraintBuilderWindow(
                    scenario, workspace.NextConstraintId(), ViewModel.LastSuccessfulResult, workspace.ConstraintIds)
                    { Owner = Owner };
                if (builder.ShowDialog() != true || builder.Constraint is null) return;
                workspace.AddConstraint(builder.Constraint);
                // Search and group filter are reset quietly, so the new row is not hidden by them.
                Quietly(() =>
                {
                    EditorSearch.Clear();
                    AttributeFilter.SelectedIndex = 0;
                });
                EditorPages.Items.Refresh();
                RefreshEditor();
                // The new row is found by its ID on the Constraints page, then selected and
                // scrolled into view.
                var added = workspace.Pages.Single(p => p.Key == "Constraints").Rows
                                     .First(r => r.Id == builder.Constraint.Id);
                if (EditorGrid is { } grid)
                {
                    grid.SelectedItem = added;
                    grid.ScrollIntoView(added);
                }
                UpdateConstraintActions();
                ViewModel.ReportStatus("Added " + builder.Constraint.Id + ". Review its bounds or add another constraint.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ViewModel.ReportStatus(ex.Message); }
        }

        void RemoveConstraints_Click(object sender, RoutedEventArgs e)
        {
            // Works only on the Constraints page, for an editable scenario, after any pending edit
            // commits.
            if (ViewModel.Workspace is not { } workspace || !ViewModel.CanEditScenario || _displayedPage?.Key != "Constraints") return;
            if (EditorGrid is not { } grid || !CommitEditor()) return;
            var remove = grid.SelectedItems.OfType<EditorRow>().ToArray();
            // The count comes from the workspace and includes grouped buckets, so it can exceed
            // the number of selected rows.
            var count = workspace.RemoveConstraints(remove);
            EditorPages.Items.Refresh();
            RefreshEditor();
            UpdateConstraintActions();
            ViewModel.ReportStatus($"Removed {count} rule(s) from this scenario, including their grouped buckets. Undo removal restores the last selection.");
        }

        void UndoConstraintRemoval_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.Workspace is not { } workspace || !ViewModel.CanEditScenario || !CommitEditor()) return;
            // The workspace restores the last removed selection; the page list and view are
            // refreshed to show it.
            var restored = workspace.UndoConstraintRemoval();
            EditorPages.Items.Refresh();
            RefreshEditor();
            UpdateConstraintActions();
            ViewModel.ReportStatus($"Restored {restored} rule(s) with their previous settings.");
        }

        void EditorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConstraintActions();

        void UpdateConstraintActions()
        {
            // Counts distinct row Index values, so rows sharing an Index count once. For example,
            // three selected rows where two share Index 4 give "Remove selected rules (2)".
            var selected = _displayedPage?.Key == "Constraints"
                ? EditorGrid?.SelectedItems.OfType<EditorRow>().Select(row => row.Index).Distinct().Count() ?? 0
                : 0;
            RemoveConstraintButton.IsEnabled = selected > 0;
            RemoveConstraintButton.Content = selected == 0 ? "Remove selected rules" : $"Remove selected rules ({selected})";
            // Undo is enabled only while the workspace reports a removal it can restore.
            UndoConstraintButton.IsEnabled = ViewModel.Workspace?.CanUndoConstraintRemoval == true;
        }
    }
}
