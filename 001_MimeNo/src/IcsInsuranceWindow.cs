/*
 * Builds a WPF editor window whose tabs show data grids bound directly to the insurance
 * collections on the shared MainViewModel, so every cell edit and row deletion changes the open
 * run at once. Table reads each row type's public properties by reflection and picks a checkbox,
 * drop-down or text column for each one, with read-only tables used for audit and reference data.
 * Each toolbar action first calls Commit to flush pending grid edits, and stops if any editable
 * grid rejects its input. Calculate asks the view model to recalculate, the exports write
 * ClosedXML workbooks, and import reads a workbook into a throwaway RunModel and then replaces
 * only the sections present in that file.
 */
using MimeNo.Controls;
using MimeNo.Engine.Ics;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace MimeNo;

/// <summary>Full editor for reference-grade ICS insurance inputs on the open run.</summary>
public sealed class IcsInsuranceWindow : Window
{
    /// <summary>
    /// Owns every collection shown here; the grids bind to these live instances, so nothing is
    /// staged and closing the window keeps all edits.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Every grid built by Table is recorded here so Commit can flush the editable ones before any
    /// action; read-only grids are skipped there.
    /// </summary>
    private readonly List<DataGrid> _tables = [];
    /// <summary>
    /// Single status line shared by all actions; each action overwrites it with its success text or
    /// the exception message.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        Margin = new Thickness(8),
        TextWrapping = TextWrapping.Wrap
    };

    public IcsInsuranceWindow(MainViewModel vm)
    {
        // A null view model fails here, before any tab tries to bind to its collections.
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        Title = "ICS insurance risks — inputs, factors and audit";
        Width = 1220;
        Height = 820;
        MinWidth = 780;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference rather than a direct lookup, so the style is resolved when the
        // window joins the resource tree.
        SetResourceReference(StyleProperty, "AppWindowStyle");

        // Toolbar and status are docked before the tabs are added, because the DockPanel lets its
        // last child fill the remaining space.
        var root = new DockPanel { Margin = new Thickness(10) };
        var toolbar = new WrapPanel();
        toolbar.Children.Add(ActionButton("Calculate / refresh audit", Calculate));
        toolbar.Children.Add(ActionButton("Import insurance inputs…", ImportInputs));
        toolbar.Children.Add(ActionButton("Export insurance inputs…", ExportInputs));
        toolbar.Children.Add(ActionButton("Export insurance audit…", ExportAudit));
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        var tabs = new TabControl();
        tabs.Items.Add(Guide());
        // The live view-model collection is passed as the grid source, so added rows go straight
        // into the run.
        tabs.Items.Add(Table("Routing & scope", _vm.IcsInsuranceSettings,
            "Opt in separately for Life, NonLife, Catastrophe and Market. Detailed inputs REPLACE the capital rows entered for that module. Tick ScopeComplete only when the entire module is represented. ManagementActions holds the group-wide initial FDB limit in reporting currency."));
        // Life has three related tables, so they get their own nested tab control under one Life
        // tab.
        var lifeTabs = new TabControl();
        lifeTabs.Items.Add(Table("Groups", _vm.IcsLifeGroups,
            "One homogeneous risk group and jurisdiction per row. Annual is the supported deterministic active/disabled/dead/lapsed model; use ScenarioValues for complex products, dynamic option behaviour or non-proportional treaties. Source must identify assumptions, runoff and limitations. LiabilityId links the HRG to the common liability assignment; it is not an exposure allocation. Bucket is kept for older workbooks; the shared assignment takes precedence."));
        lifeTabs.Items.Add(Table("Annual projection", _vm.IcsLifeProjection,
            "One row for each year 1..N. Amounts are per policy, in the group currency; rates are DECIMAL probabilities (0.01 = 1%). Benefits at year-end, premiums at year-start; Expense is a reporting-date unit amount inflated cumulatively. Use zero explicitly where not applicable."));
        lifeTabs.Items.Add(Table("External scenario NAVs", _vm.IcsLifeScenarios,
            "Exactly nine Base/stress NAV rows per ScenarioValues group. These are signed net asset values, NOT capital charges. The external model must apply Tables 7–12, all relevant options, homogeneous adverse-policy scope and action costs. Four bases are gross/no actions; net/no actions; net/non-FDB actions; net/all actions. Base net NAVs must agree."));
        tabs.Items.Add(new TabItem { Header = "Life", Content = lifeTabs });
        tabs.Items.Add(Table("Non-life exposures", _vm.IcsNonLifeExposures,
            "Select the exact Table 14 SegmentId for the risk jurisdiction; see Reference tables. Currency conversion precedes pooling. Rows for the same regional segment are pooled before max(earned, to-be-earned) and diversification. Mortgage/credit insurance is transferred once to RealEstate/Credit, not retained in ordinary Non-life. Do not enter held mortgage loans here."));
        var catTabs = new TabControl();
        catTabs.Items.Add(Table("Scenarios / exposures", _vm.IcsCatastropheInputs,
            "Seven explicit components: Natural, TerrorProperty, TerrorPeople, Pandemic, Mortgage, TradeCredit, Surety. Use NoExposure with evidence for absent components. AnnualStatistics means ONE global annual aggregate distribution (not separate peril quantiles). ScenarioLoss retains the external model and its assumptions. TerrorPeople requires a note addressing the literal L2-193 wording; no outer-band disability assumption is inferred."));
        catTabs.Items.Add(Table("Natural-cat safeguards", _vm.IcsCatSafeguards,
            "Seven separately documented L2-202 safeguards: 1 scope, 2 validation, 3 senior sign-off, 4 statistical quality, 5 use/governance, 6 documentation, 7 non-modelled sources. Confirmation records that each safeguard is documented."));
        tabs.Items.Add(new TabItem { Header = "Catastrophe", Content = catTabs });
        tabs.Items.Add(Table("Recoveries", _vm.IcsInsuranceRecoveries,
            "Pre-management-action scenario recovery profiles by Life/Catastrophe, component, connected reinsurer group and RC (0 = explicit unrated). Reconcile to component gross/net differences. The diversified total recoverable is allocated using these profiles, then Table 23 is applied with the supplied effective maturity. Never duplicate these contingent exposures in existing manual credit totals."));
        tabs.Items.Add(Table("Market bases", _vm.IcsMarketBases,
            "Seven rows: InterestRate, NdsrUp, NdsrDown, Equity, RealEstate, Currency, Concentration. NativeNoActions confirms there are no further actions or behavioural responses and uses the app's own revaluation, with its limitations; leave its amount cells blank. ScenarioValues supplies FULL externally revalued sub-risk results on three action bases. Exclude the Non-life mortgage transfer—it is added separately. Market/Total is ignored only when detailed Market is selected."));
        tabs.Items.Add(Table("Real-estate liability scope", _vm.IcsRealEstateScope,
            "One optional portfolio assessment (AsOfDate as yyyy-MM-dd). Confirm no property-sensitive insurance/other liabilities only with evidence for the full perimeter. Otherwise keep this unconfirmed and supply FULL RealEstate ScenarioValues on all three Market bases. Direct property assets can have Complete asset-side calculations while this portfolio scope remains Partial."));
        tabs.Items.Add(Table("Shared liability assignments", _vm.IcsLiabilityAssignments,
            "One explicit Liability or HRG assignment per row. Linked HRGs use the same currency/bucket/curve-set as the common liability. Source, allocation EvidenceReference and run-matching ISO AsOfDate are required. Explicit General mappings calculate with IsConfirmed FALSE. Middle/Top require checked eligibility and IsConfirmed TRUE. Missing curves and conflicts remain errors. Mapping status is separate from confirmation and cashflow-model coverage. The curve sets are built outside the app."));
        // The trailing true makes the table read-only: no add/delete, one-way bindings, numeric
        // formatting and no remove button.
        tabs.Items.Add(Table("Native market coverage", _vm.IcsMarketCoverageRows,
            "Coverage of each component by the app's own calculation, before total or paired external replacements. Liability scope is separate from direct property price-stress completion. A no-action confirmation does not make up for another missing input.", true));
        tabs.Items.Add(Table("Asset look-through audit", _vm.IcsLookThroughAuditRows,
            "Owned underlying exposures, not additional holdings. Weights are multiplied through the validated Full Holdings graph, then priced/scaled by wrapper NAV once. Signed interest/NDSR directions and underlying currencies survive; equity is diversified at portfolio segment level, not separately in each wrapper. Source/evidence must establish the complete unleveraged long-only cash-asset perimeter.", true));
        tabs.Items.Add(Table("Calculation audit", _vm.IcsInsuranceAuditRows,
            "Run Calculate after editing. This audit separates the app's own annual valuation, external scenario results, factors, aggregation, transfers and validation. Amounts are in reporting currency except labelled raw local NAV inputs. A partial module gives no complete capital ratio.", true));
        var references = new TabControl();
        // Reference tables show static calibration rows from the engine and are always read-only.
        references.Items.Add(Table("Geography", IcsGeography2024.ReferenceRows,
            "Table 5 as adopted in December 2024. The United Kingdom remains in the published EEA/Switzerland group. Table 14 calibration section and diversification region are deliberately separate. For unlisted emerging countries use their full name, not an unrecognised abbreviation.", true));
        references.Items.Add(Table("Non-life factors", IcsNonLifeFactors2024.Rows,
            "All 215 Table 14 segment rows; the ID selects this exact jurisdiction/line/category pair. Values are final factors, not ALVIRIO sigmas—no universal multiplier of three is applied.", true));
        references.Items.Add(Table("Life stresses", IcsLifeCalibration2024.ReferenceRows,
            "Tables 7–12 and L2-153/163; percentages stress the underlying assumptions before NAV revaluation. Original term—not remaining term—selects short/long morbidity factors.", true));
        tabs.Items.Add(new TabItem { Header = "Reference tables", Content = references });
        root.Children.Add(tabs);
        Content = root;
        // Initial guidance; it stays until the first action replaces it.
        _status.Text = "Edits apply to the current open run. Save the run from the main window to keep them. Input export is a supplemental insurance workbook, not a replacement for the full holdings workbook.";
    }

    /// <summary>
    /// Wraps a parameterless action as a click handler; sender and event arguments are ignored.
    /// </summary>
    private static Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 5, 10, 5) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Shared factory for wrapped, padded help paragraphs used by the guide and above each table.
    /// </summary>
    private static TextBlock Text(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(8)
    };

    /// <summary>Step-by-step working instructions for the insurance tabs.</summary>
    private static TabItem Guide()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("START WITH ROUTING, THEN EXPOSURES — ICS INSURANCE RISKS"));
        panel.Children.Add(Text("1. Select the modules to calculate from detailed inputs in Routing & scope; the other modules keep their capital rows. Tick ScopeComplete only when the module covers the whole business perimeter."));
        panel.Children.Add(Text("2. For Life, identify homogeneous groups and choose Annual or ScenarioValues—not both. The annual model regenerates cashflows under mortality, longevity, morbidity, lapse and expense assumptions. It is not a general policy administration model. Complex products retain their externally calculated Base/stress NAVs; the selection and aggregation are done here."));
        panel.Children.Add(Text("3. For Non-life, use the jurisdiction and exact Table 14 SegmentId with net earned/to-be-earned premiums and current estimate. Similar-to-non-life health belongs here; similar-to-life health belongs in Life. Rate/probability fields use decimal fractions. Currency codes require supplied direct or inverse FX; there is no parity fallback."));
        panel.Children.Add(Text("4. Catastrophe accepts documented global annual statistics and external scenario-model results; it also computes simple pandemic exposures, property damage bands and surety ranking. Review all seven components, the seven natural-cat safeguards and recovery allocations. The app does not derive a catastrophe model from a single quantile."));
        panel.Children.Add(Text("5. Market bases retain the correct Table 16 matrix. Paired external scenario results support policyholder behaviour and management actions rather than inferring them from a total BEL. The initial-FDB cap is applied once after Table 34 diversification, using an explicit ManagementActions settings row."));
        panel.Children.Add(Text("6. Calculate and inspect the audit. Partial data stays Partial even if some numerical results are available. A Credit/Total override replaces the app's own credit and contingent insurance charges; reconcile it with the full external total. Fixed concentration denominators and older benchmark sheets also need reconciling."));
        panel.Children.Add(Text("Imported supplemental inputs replace only the insurance sections present in that file. They do not add holdings or change ALVIRIO inputs. Edits and row deletions apply at once; closing the window does not undo them. Save the run in the main window to keep them. Export inputs to keep a reusable values-only insurance input master."));
        return new TabItem
        {
            Header = "Start here",
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
    }

    // Conventional ICS names and abbreviations should remain readable instead of
    // being generated as unhelpful single-letter spaced text.
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    { "ID", "ICS", "NDSR", "MOCE", "LTV", "DSCR", "BEL", "FX", "RC", "FDB", "HRG", "LOB", "PCR", "CE" };

    /// <summary>
    /// Turns a property name into a column header by splitting camel case, keeping known acronyms
    /// upper-case, keeping the first word as written and lower-casing the rest; for example
    /// "AfterNonFdbActions" becomes "After non FDB actions" and "CurveSetId" becomes "Curve set
    /// ID".
    /// </summary>
    internal static string HeaderText(string property)
    {
        // The first split point falls between a lower-case letter or digit and a capital; the
        // second falls inside a capital run just before a capitalised word, so "FXRate" splits
        // into "FX" and "Rate". Empty pieces are dropped.
        var words = System.Text.RegularExpressions.Regex.Split(
            property, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")
            .Where(x => x.Length > 0).ToArray();
        // The acronym match ignores case, so "Id" or "Ndsr" from the source name is printed as
        // "ID" or "NDSR".
        for (var i = 0; i < words.Length; i++)
            words[i] = Acronyms.Contains(words[i])
                ? words[i].ToUpperInvariant() : i == 0 ? words[i] : words[i].ToLowerInvariant();
        return string.Join(' ', words);
    }

    /// <summary>
    /// Header tooltip text keyed only by property name, so the same text appears for that name in
    /// every table; any other name returns null and its header gets no tooltip.
    /// </summary>
    private static string? ColumnHelp(string property) => property switch
    {
        "Exposure" => "Amount to which the risk factor applies.",
        "ReserveExposure" => "Reserve amount used for the risk charge.",
        "Factor" => "Factor applied to the exposure.",
        "ReserveFactor" => "Factor applied to reserve exposure.",
        "BaseValue" => "Value before the selected stress.",
        "StressedValue" => "Value after the selected stress.",
        "GrossCharge" => "Risk charge before management actions and recoveries.",
        "WithoutActions" => "Risk charge before management actions.",
        "AfterNonFdbActions" => "Risk charge after actions other than changes to future discretionary benefits.",
        "WithAllActions" => "Risk charge after all management actions.",
        "SegmentId" => "Insurance business segment used to select the risk factors.",
        "Portfolio" => "Portfolio to which this input applies.",
        "CurveSetId" => "Discount-curve set for this portfolio.",
        "Bucket" => "Liability spread-adjustment bucket: General, Middle or Top.",
        _ => null
    };

    /// <summary>
    /// Builds one tab: help text, an optional remove button, and a grid whose columns come from T's
    /// properties rather than from AutoGenerateColumns, so editors, formats, widths and tooltips
    /// can be chosen per property.
    /// </summary>
    private TabItem Table<T>(string title, IEnumerable<T> rows, string help, bool readOnly = false)
    {
        var table = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            IsReadOnly = readOnly,
            CanUserAddRows = !readOnly,
            CanUserDeleteRows = !readOnly,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            FrozenColumnCount = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinColumnWidth = 120,
            EnableColumnVirtualization = true,
            EnableRowVirtualization = true
        };
        // Indexers are excluded because a grid column cannot bind to them; ordering by metadata
        // token gives a stable column order, which GetProperties alone does not promise.
        foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken))
        {
            // Nullable types are unwrapped so bool? gets a checkbox and a nullable enum gets a
            // drop-down, just like the plain types.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Two-way only when both the table is editable and the property has a setter. Values
            // are pushed when the cell loses focus, and invariant culture means "0.01" parses as
            // one hundredth on any user locale.
            var binding = new Binding(property.Name)
            {
                Mode = readOnly || !property.CanWrite ? BindingMode.OneWay : BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                ValidatesOnExceptions = true,
                ValidatesOnDataErrors = true,
                ConverterCulture = CultureInfo.InvariantCulture
            };
            DataGridColumn column;
            // String drop-down values depend on the row type name, so they are looked up before
            // the editor is chosen.
            var allowed = Choices(typeof(T), property.Name);
            // Booleans are checked first and get a checkbox even in read-only tables; enums and
            // string choices get drop-downs only when the table is editable.
            if (type == typeof(bool))
                column = new DataGridCheckBoxColumn { Binding = binding };
            else if (!readOnly && type.IsEnum)
                column = new DataGridComboBoxColumn { ItemsSource = Enum.GetValues(type), SelectedItemBinding = binding };
            else if (!readOnly && property.Name == "SegmentId")
                // Supported jurisdiction-specific Table 14 rows make IDs discoverable
                // and prevent unchecked-free-text combinations from validating.
                column = new DataGridComboBoxColumn
                {
                    ItemsSource = IcsNonLifeFactors2024.Rows.Select(x => new Choice(x.SegmentId, $"{x.SegmentId} | {x.Section} | {x.Segment}")).ToArray(),
                    SelectedValuePath = nameof(Choice.Value),
                    DisplayMemberPath = nameof(Choice.Label),
                    SelectedValueBinding = binding
                };
            else if (!readOnly && allowed is not null)
                column = new DataGridComboBoxColumn { ItemsSource = allowed, SelectedItemBinding = binding };
            else
            {
                // Read-only doubles get four decimals: names containing "Factor" use percent
                // format, so with the invariant culture 0.0125 shows as "1.2500 %", while others
                // use number format, so 1234.5 shows as "1,234.5000".
                if (readOnly && type == typeof(double))
                    binding.StringFormat = property.Name.Contains("Factor", StringComparison.Ordinal)
                        ? "P4" : "N4";
                // Audit-row numbers are not read straight from the property. A path-less binding
                // hands the whole row to the converter, with the property name as its parameter,
                // and keeps the format chosen above.
                if (readOnly && typeof(T) == typeof(IcsInsuranceAuditRow) && type == typeof(double))
                {
                    binding = new Binding
                    {
                        Converter = new IcsResultValueConverter(),
                        ConverterParameter = property.Name,
                        Mode = BindingMode.OneWay,
                        StringFormat = binding.StringFormat,
                        TargetNullValue = ""
                    };
                }
                // Fallback editor for every other type: a plain text column whose typed text goes
                // through the binding's conversion and validation.
                column = new DataGridTextColumn { Binding = binding, SortMemberPath = property.Name };
            }
            // Visible column names must not depend on source-property abbreviations.
            var toolTip = ColumnHelp(property.Name);
            // The header comes from HeaderText, so renaming a property also changes the visible
            // column name.
            column.Header = HeaderText(property.Name);
            // Sorting uses the property name, which keeps sorting working on converter columns
            // whose binding has no path.
            column.SortMemberPath = property.Name;
            // Read-only per column as well, so a property without a setter cannot be typed into
            // even in an editable table.
            column.IsReadOnly = readOnly || !property.CanWrite;
            // Free-text columns are wider so evidence and notes stay readable, and the SegmentId
            // drop-down is widest because its labels join three fields.
            column.MinWidth = property.Name is "Note" or "Source" or "Evidence" or "Method" ? 300 : 120;
            column.Width = new DataGridLength(property.Name is "Note" or "Source" or "Evidence" ? 400 :
                property.Name == "SegmentId" ? 420 : 180);
            // The new header style is based on the app's existing header style, if found, so the
            // theme is kept and only the tooltip is added.
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as Style);
            headerStyle.Setters.Add(new Setter(ToolTipService.ToolTipProperty, toolTip));
            column.HeaderStyle = headerStyle;
            table.Columns.Add(column);
        }
        // Registration must happen for every table, or Commit would not flush its pending edits.
        _tables.Add(table);
        // Gives screen readers a distinct name for each grid, taken from the tab title.
        AutomationProperties.SetName(table, title + " table");
        var dock = new DockPanel();
        var top = new StackPanel();
        top.Children.Add(Text(help));
        // The remove button is offered only for editable tables whose source supports non-generic
        // IList removal.
        if (!readOnly && rows is IList list)
        {
            var remove = ActionButton("Remove selected rows", () =>
            {
                // Pending edits are committed first; if a cell fails conversion, nothing is
                // removed.
                if (!Commit()) return;
                // Keeps only selected items that are members of the collection, which drops
                // anything else the grid may list, such as its blank new-row placeholder; ToArray
                // fixes the set before any removal changes the selection.
                var selected = table.SelectedItems.Cast<object>()
                    .Where(list.Contains).ToArray();
                // The user confirms the count and table title; cancelling leaves the collection
                // untouched.
                if (!UserPrompts.ConfirmRemoval(this, selected.Length, title)) return;
                // Removing from the source collection is what updates the grid and the run; there
                // is no undo.
                foreach (var item in selected) list.Remove(item);
            });
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(remove, "Remove selected rows from " + title);
            top.Children.Add(remove);
        }
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        // Both workspace and table IDs are built from the tab title, so two tables with the same
        // title would share an ID.
        dock.Children.Add(new ScrollableWorkspace
        {
            WorkspaceId = "Insurance." + title,
            Content = new ResizableTableHost { TableId = "Insurance." + title, Content = table }
        });
        return new TabItem { Header = title, Content = dock };
    }

    /// <summary>
    /// String drop-down lists keyed by the row type's short name and property name; a pair not
    /// listed here returns null and gets a plain text column instead.
    /// </summary>
    private static string[]? Choices(Type type, string property) => (type.Name, property) switch
    {
        ("IcsInsuranceSettingsInput", "Module") => ["Life", "NonLife", "Catastrophe", "Market", "ManagementActions"],
        ("IcsLifeGroupInput", "ProjectionMode") => ["Annual", "ScenarioValues"],
        ("IcsLifeGroupInput", "MorbidityModel") => ["Inception", "RecoveryOnly", "Payments"],
        ("IcsLifeScenarioInput", "Scenario") => IcsLifeCalibration2024.Scenarios,
        ("IcsCatastropheInput", "Component") => ["Natural", "TerrorProperty", "TerrorPeople", "Pandemic", "Mortgage", "TradeCredit", "Surety"],
        ("IcsCatastropheInput", "Method") => ["AnnualStatistics", "ScenarioLoss", "PandemicExposure", "PropertyBands", "NoExposure"],
        ("IcsInsuranceRecoveryInput", "Module") => ["Life", "Catastrophe"],
        ("IcsMarketBasisInput", "SubRisk") => IcsInsuranceIntegration.MarketSubRisks,
        ("IcsMarketBasisInput", "Method") => ["NativeNoActions", "ScenarioValues"],
        _ => null
    };

    /// <summary>
    /// Flushes the current cell and then the current row of each editable grid; returns false at
    /// the first grid that refuses, leaving later grids uncommitted and the caller expected to
    /// stop.
    /// </summary>
    private bool Commit()
    {
        // A failed uncommitted cell or row must not be silently discarded when the
        // run is then calculated or exported.
        foreach (var table in _tables.Where(x => !x.IsReadOnly))
            if (!table.CommitEdit(DataGridEditingUnit.Cell, true) || !table.CommitEdit(DataGridEditingUnit.Row, true))
            {
                _status.Text = "Correct the highlighted input conversion error before calculating or exporting.";
                return false;
            }
        return true;
    }

    /// <summary>
    /// Recalculates from the committed collections; the view model's own status is shown first,
    /// with guidance appended.
    /// </summary>
    private void Calculate()
    {
        if (!Commit()) return;
        _vm.Recalculate();
        _status.Text = _vm.Status + "  Inspect Calculation audit and main coverage diagnostics. Save the main run to retain changes.";
    }

    /// <summary>
    /// Writes a values-only snapshot of the current inputs to a new workbook, compacts its layout,
    /// then saves it to the chosen path.
    /// </summary>
    private void ExportInputs()
    {
        if (!Commit()) return;
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = "ICS_Insurance_Inputs.xlsx"
        });
        // ShowDialog returns a nullable bool, so both cancel (false) and no result (null) end the
        // action here.
        if (dialog.ShowDialog(this) != true) return;
        // Any exception while building or saving is shown by TryAction instead of escaping the
        // click handler.
        TryAction(() =>
        {
            using var wb = new XLWorkbook();
            IcsInsuranceWorkbook.WriteInputs(wb, _vm.Snapshot());
            IcsWorkbookLayout.CompactInputs(wb);
            wb.SaveAs(dialog.FileName);
        }, "Supplemental insurance inputs exported. Keep the full holdings input master separately.");
    }

    /// <summary>
    /// Exports whatever audit and charge collections the last Calculate left in the view model; it
    /// does not recalculate, so edits made since then are not reflected.
    /// </summary>
    private void ExportAudit()
    {
        if (!Commit()) return;
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = "ICS_Insurance_Audit.xlsx"
        });
        if (dialog.ShowDialog(this) != true) return;
        TryAction(() =>
        {
            using var wb = new XLWorkbook();
            // Each collection is copied into a new list when the package is built, so the workbook
            // is written from this fixed copy.
            IcsInsuranceWorkbook.WriteAudit(wb, new IcsCalculationPackage
            {
                InsuranceAudit = [.. _vm.IcsInsuranceAuditRows],
                Assets = [.. _vm.IcsAssetCharges],
                Liabilities = [.. _vm.IcsLiabilityCharges],
                MarketCoverage = [.. _vm.IcsMarketCoverageRows],
                AssetLookThroughAudit = [.. _vm.IcsLookThroughAuditRows]
            });
            // Layout compaction, licence stamping and translation all change the in-memory
            // workbook, so they must run before SaveAs.
            IcsWorkbookLayout.CompactAudit(wb);
            LicenceStamp.Apply(wb);
            WorkbookTranslator.Translate(wb);
            wb.SaveAs(dialog.FileName);
        }, "Last calculated insurance audit exported; editing inputs does not recalculate an old audit automatically.");
    }

    /// <summary>
    /// Reads a supplemental workbook into a throwaway RunModel and, after confirmation, replaces
    /// each current-run section whose sheet is present; sections whose sheets are absent are left
    /// as they are.
    /// </summary>
    private void ImportInputs()
    {
        if (!Commit()) return;
        var dialog = DialogText.Localized(new OpenFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx" });
        if (dialog.ShowDialog(this) != true) return;
        TryAction(() =>
        {
            using var book = new XLWorkbook(dialog.FileName);
            // Sections are expanded before the sheet-name check, so the check and Import both see
            // the expanded layout.
            IcsInsuranceWorkbook.ExpandInputSections(book);
            // Only sheet names the workbook class recognises count; unknown sheets are ignored
            // and, if none match, the import throws here before anything is read.
            var available = IcsInsuranceWorkbook.SheetNames.Where(x => book.TryGetWorksheet(x, out var _)).ToArray();
            if (available.Length == 0) throw new InvalidOperationException("No recognised insurance input sections found.");
            // Parsing into a separate model means an exception from Import leaves the open run
            // unchanged, because nothing is replaced until after the prompt.
            var temp = new RunModel();
            IcsInsuranceWorkbook.Import(book, temp);
            // The prompt lists the exact sections to be replaced; Cancel returns from the lambda
            // without replacing anything.
            if (MessageBox.Show(this, "Replace these current-run insurance sections?\n\n" +
                string.Join(", ", available) + "\n\nOther inputs are preserved. This is a live edit, not a merge of duplicate rows.",
                "Import insurance inputs", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Each present section replaces its whole collection; rows are not merged, so the file
            // must hold the full set for that section.
            if (available.Contains("ICSInsuranceSettings")) Replace(_vm.IcsInsuranceSettings, temp.IcsInsuranceSettings);
            if (available.Contains("ICSLifeGroups")) Replace(_vm.IcsLifeGroups, temp.IcsLifeGroups);
            if (available.Contains("ICSLifeProjection")) Replace(_vm.IcsLifeProjection, temp.IcsLifeProjection);
            if (available.Contains("ICSLifeScenarios")) Replace(_vm.IcsLifeScenarios, temp.IcsLifeScenarios);
            if (available.Contains("ICSNonLifeExposures")) Replace(_vm.IcsNonLifeExposures, temp.IcsNonLifeExposures);
            if (available.Contains("ICSCatastropheInputs")) Replace(_vm.IcsCatastropheInputs, temp.IcsCatastropheInputs);
            if (available.Contains("ICSCatSafeguards")) Replace(_vm.IcsCatSafeguards, temp.IcsCatSafeguards);
            if (available.Contains("ICSInsuranceRecoveries")) Replace(_vm.IcsInsuranceRecoveries, temp.IcsInsuranceRecoveries);
            if (available.Contains("ICSMarketBases")) Replace(_vm.IcsMarketBases, temp.IcsMarketBases);
            if (available.Contains("ICSRealEstateScope")) Replace(_vm.IcsRealEstateScope, temp.IcsRealEstateScope);
            if (available.Contains("ICSLiabilityAssignments")) Replace(_vm.IcsLiabilityAssignments, temp.IcsLiabilityAssignments);
        }, "Insurance inputs read. Calculate to refresh results and review their scope before saving the run.");
    }

    /// <summary>
    /// Clears and refills the existing collection rather than assigning a new one, so grids bound
    /// to this instance keep showing the current run.
    /// </summary>
    private static void Replace<T>(System.Collections.ObjectModel.ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var x in source) target.Add(x);
    }

    /// <summary>
    /// Shows the success text only when the action returns without throwing; on an exception its
    /// message goes to the status line and to a warning box.
    /// </summary>
    private void TryAction(Action action, string success)
    {
        try { action(); _status.Text = success; }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Insurance inputs", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Drop-down item for SegmentId: Value is what gets stored and Label is what is shown.
    /// </summary>
    private sealed record Choice(string Value, string Label);
}
