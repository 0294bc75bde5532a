/*
 * Edits the run's projection credit-spread and equity/property shock lists through two grids bound
 * straight to those lists, so every cell edit writes into the run. Rows are grouped by the
 * Scenario ID typed or chosen in the editable combo, whose choices are read by reflection from the
 * run's ProjectionScenarios collection. The buttons add a node for the current ID, delete the
 * selected rows on both tabs, apply the PRA LIST 2025 preset, or clone a scenario under a new ID
 * and seed it with one node of each kind. After each change to a list, the matching grid is
 * refreshed explicitly and, where scenarios change, the ID list is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MimeNo.Controls;
using MimeNo.Models;

namespace MimeNo;

/// <summary>
/// Builds its whole layout in code, with no XAML: an info bar, a scenario bar, and a tab control
/// holding the two grids.
/// </summary>
public sealed class ProjectionMarketScenarioWindow : Window
{
    /// <summary>
    /// Fixed choice lists for the grids' combo columns; the defaults set in AddSpread and AddEquity
    /// ("All credit", "Additive shock", "Linear", "All equity", "Level shock") are entries of these
    /// lists.
    /// </summary>
    private static readonly string[] SpreadShockTargets = ["All credit", "Corporate / other non-sovereign", "Corporate", "Government / sovereign", "Mortgage", "Securitisation", "FI CIU", "Unit-linked / separate account"];
    private static readonly string[] SpreadShockModes = ["Additive shock", "Absolute target spread"];
    private static readonly string[] InterpolationModes = ["Linear", "Step"];
    private static readonly string[] EquityShockTargets = ["All equity", "All property", "Commercial property", "Residential property", "Type 1 equity", "Type 2 equity", "Listed equity", "Participations", "Equity CIU", "Unit-linked / separate account"];
    private static readonly string[] EquityShockModes = ["Level shock", "Return adjustment", "Level + return"];
    /// <summary>
    /// The caller's run model; the window edits its shock lists and scenario collection in place
    /// rather than working on a copy.
    /// </summary>
    private readonly RunModel _run;
    private readonly DataGrid _spreadGrid;
    private readonly DataGrid _equityGrid;
    private readonly ComboBox _scenario;
    public ProjectionMarketScenarioWindow(RunModel run)
    {
        // Empty lists replace null ones before the grids bind to them, since AddSpread, AddEquity
        // and DeleteSelected call Add, Remove and [^1] on these lists with no null check.
        _run = run ?? throw new ArgumentNullException(nameof(run)); if (_run.ProjectionSpreadShocks is null) _run.ProjectionSpreadShocks = []; if (_run.ProjectionEquityShocks is null) _run.ProjectionEquityShocks = [];
        Title = "Projected market paths / combined scenarios"; Width = 1520; Height = 820; MinWidth = 1100; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner; SetResourceReference(StyleProperty, "AppWindowStyle");
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var intro = new TextBlock { Text = "Attach sparse interest-rate, credit-spread/default/downgrade and equity/property paths to the same Scenario ID to create a combined projection scenario. Values are interpolated between nodes and held outside the supplied range.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) }; DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
        var workflow = new Border { Margin = new Thickness(0, 0, 0, 8) };
        workflow.SetResourceReference(StyleProperty, "InfoBarBorderStyle");
        DockPanel.SetDock(workflow, Dock.Top);
        root.Children.Add(workflow);

        var finder = new Grid();
        finder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        finder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        workflow.Child = finder;

        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = "Combined scenario builder", FontWeight = FontWeights.SemiBold });
        var combinedHint = new TextBlock { Text = "Clone the selected scenario, or add the PRA LIST 2025 Section A core preset, then inspect/edit all market-path nodes using the same Scenario ID.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 12, 0) };
        combinedHint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        left.Children.Add(combinedHint);
        finder.Children.Add(left);

        var combinedActions = new StackPanel { Orientation = Orientation.Horizontal };
        combinedActions.Children.Add(Button("Add PRA LIST 2025 core", (_, __) => AddPraList2025Core(), 180, prominent: true));
        combinedActions.Children.Add(Button("Create combined scenario...", (_, __) => AddCombinedScenario(), 190));
        Grid.SetColumn(combinedActions, 1);
        finder.Children.Add(combinedActions);

        var scenarioBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(scenarioBar, Dock.Top);
        root.Children.Add(scenarioBar);
        scenarioBar.Children.Add(new TextBlock { Text = "Edit path nodes for Scenario ID:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), FontWeight = FontWeights.SemiBold });
        _scenario = new ComboBox { Width = 300, IsEditable = true, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) };
        // Must run after _scenario is created, because it fills that combo's ItemsSource and may
        // select the first ID.
        RefreshScenarioIds(); scenarioBar.Children.Add(_scenario);
        scenarioBar.Children.Add(Button("Add spread node", (_, __) => AddSpread(), 125)); scenarioBar.Children.Add(Button("Add equity/property node", (_, __) => AddEquity(), 165)); scenarioBar.Children.Add(Button("Delete selected", (_, __) => DeleteSelected(), 120)); scenarioBar.Children.Add(Button("Close", (_, __) => Close(), 90));
        var tabs = new TabControl(); root.Children.Add(tabs);
        // Names are set before Wrap is called on the next lines, because Wrap builds its layout
        // IDs from grid.Name.
        _spreadGrid = BuildSpreadGrid(); _spreadGrid.Name = "SpreadPathGrid"; _equityGrid = BuildEquityGrid(); _equityGrid.Name = "EquityPropertyPathGrid";
        tabs.Items.Add(new TabItem { Header = "Credit / spread path", Content = Wrap(_spreadGrid, "Spread shocks are in basis points. Optional downgrade/default/recovery/rebalancing fields describe cumulative stressed credit states; matching components are combined by target and CQS/CIC filters. Percentage columns are typed as percentages (20 = 20%) and stored as decimals.") });
        tabs.Items.Add(new TabItem { Header = "Equity / property path", Content = Wrap(_equityGrid, "Shock % is a cumulative market level relative to the normal deterministic path, typed as a percentage (-30 = -30%) and stored as a decimal. The same level-path mechanism supports equities and residential/commercial property.") });
    }
    /// <summary>
    /// Puts a note above the grid and hosts it in a resizable table inside a scrollable workspace;
    /// both hosts get the same ID, e.g. "ProjectionMarketScenario.SpreadPathGrid".
    /// </summary>
    private static ScrollableWorkspace Wrap(DataGrid grid, string note)
    {
        var p = new DockPanel();
        var hint = new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
        DockPanel.SetDock(hint, Dock.Top);
        p.Children.Add(hint);
        p.Children.Add(new ResizableTableHost
        {
            TableId = $"ProjectionMarketScenario.{grid.Name}",
            Content = grid
        });

        return new ScrollableWorkspace
        {
            WorkspaceId = $"ProjectionMarketScenario.{grid.Name}",
            Content = p
        };
    }
    /// <summary>
    /// Creates a button with a minimum width and a right margin, and attaches the handler;
    /// prominent buttons take the AccentButtonStyle resource instead of the default style.
    /// </summary>
    private static Button Button(string text, RoutedEventHandler action, double width, bool prominent = false)
    {
        var b = new Button { Content = text, MinWidth = width, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
        if (prominent) b.SetResourceReference(StyleProperty, "AccentButtonStyle");
        b.Click += action;
        return b;
    }
    /// <summary>
    /// Reads the combo's text rather than its SelectedItem, so a typed ID that is not in the list
    /// still counts; blank or whitespace gives an empty string, which the add methods reject.
    /// </summary>
    private string SelectedScenarioId => Convert.ToString(_scenario.Text)?.Trim() ?? string.Empty;
    /// <summary>
    /// Collects ScenarioId (or Id) from each scenario, drops blanks and case-insensitive
    /// duplicates, then sorts; e.g. "b", "B", "a", "" become "a", "b". The first ID is selected
    /// only when the combo text is blank, so a typed ID is kept.
    /// </summary>
    private void RefreshScenarioIds() { var ids = ScenarioObjects().Select(x => GetText(x, "ScenarioId", "Id")).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray(); _scenario.ItemsSource = ids; if (ids.Length > 0 && string.IsNullOrWhiteSpace(_scenario.Text)) _scenario.SelectedIndex = 0; }
    /// <summary>
    /// Yields nothing when the run has no readable ProjectionScenarios member or that member is not
    /// enumerable.
    /// </summary>
    private System.Collections.Generic.IEnumerable<object> ScenarioObjects() => Get(_run, "ProjectionScenarios") is IEnumerable e ? e.Cast<object>() : [];
    private DataGrid BuildSpreadGrid()
    {
        // The run's list is the ItemsSource itself, so grid edits change the run directly.
        var g = GridBase(); g.ItemsSource = _run.ProjectionSpreadShocks;
        AddText(g, "Scenario ID", nameof(ProjectionSpreadShockInput.ScenarioId), 150); AddText(g, "Component ID", nameof(ProjectionSpreadShockInput.ComponentId), 140); AddCheck(g, "Enabled", nameof(ProjectionSpreadShockInput.Enabled), 65); AddNumber(g, "Year", nameof(ProjectionSpreadShockInput.ProjectionYear), 70, "0.##"); AddCombo(g, "Target", nameof(ProjectionSpreadShockInput.Target), SpreadShockTargets, 210); AddCombo(g, "Mode", nameof(ProjectionSpreadShockInput.ShockMode), SpreadShockModes, 150); AddNumber(g, "Spread (bp)", nameof(ProjectionSpreadShockInput.SpreadBp), 90, "0.0"); AddPercent(g, "Downgrade %", nameof(ProjectionSpreadShockInput.DowngradeShare), 95); AddNumber(g, "CQS steps", nameof(ProjectionSpreadShockInput.DowngradeCqsSteps), 75, "0"); AddNumber(g, "Downgraded spread (bp)", nameof(ProjectionSpreadShockInput.DowngradedSpreadBp), 135, "0.0"); AddPercent(g, "Default %", nameof(ProjectionSpreadShockInput.DefaultRate), 85); AddPercent(g, "Recovery %", nameof(ProjectionSpreadShockInput.RecoveryRate), 85); AddPercent(g, "Rebalanced %", nameof(ProjectionSpreadShockInput.RebalancedShare), 95); AddNumber(g, "Rebal. diff (bp)", nameof(ProjectionSpreadShockInput.RebalancingSpreadDifferentialBp), 105, "0.0"); AddText(g, "Currency", nameof(ProjectionSpreadShockInput.Currency), 75); AddNumber(g, "CQS from", nameof(ProjectionSpreadShockInput.CqsFrom), 75, "0"); AddNumber(g, "CQS to", nameof(ProjectionSpreadShockInput.CqsTo), 70, "0"); AddNumber(g, "CIC from", nameof(ProjectionSpreadShockInput.CicFrom), 75, "0"); AddNumber(g, "CIC to", nameof(ProjectionSpreadShockInput.CicTo), 70, "0"); AddCombo(g, "Interpolation", nameof(ProjectionSpreadShockInput.Interpolation), InterpolationModes, 100); AddText(g, "Notes", nameof(ProjectionSpreadShockInput.Notes), 280);
        return g;
    }
    private DataGrid BuildEquityGrid()
    {
        var g = GridBase(); g.ItemsSource = _run.ProjectionEquityShocks;
        AddText(g, "Scenario ID", nameof(ProjectionEquityShockInput.ScenarioId), 150); AddText(g, "Component ID", nameof(ProjectionEquityShockInput.ComponentId), 140); AddCheck(g, "Enabled", nameof(ProjectionEquityShockInput.Enabled), 65); AddNumber(g, "Year", nameof(ProjectionEquityShockInput.ProjectionYear), 70, "0.##"); AddCombo(g, "Target", nameof(ProjectionEquityShockInput.Target), EquityShockTargets, 190); AddCombo(g, "Mode", nameof(ProjectionEquityShockInput.ShockMode), EquityShockModes, 145); AddPercent(g, "Shock %", nameof(ProjectionEquityShockInput.ShockPercent), 90); AddNumber(g, "Return adj. (bp)", nameof(ProjectionEquityShockInput.ReturnAdjustmentBp), 110, "0.0"); AddText(g, "Currency", nameof(ProjectionEquityShockInput.Currency), 75); AddNumber(g, "CIC from", nameof(ProjectionEquityShockInput.CicFrom), 75, "0"); AddNumber(g, "CIC to", nameof(ProjectionEquityShockInput.CicTo), 70, "0"); AddCombo(g, "Interpolation", nameof(ProjectionEquityShockInput.Interpolation), InterpolationModes, 100); AddText(g, "Notes", nameof(ProjectionEquityShockInput.Notes), 300);
        return g;
    }
    /// <summary>
    /// Users cannot add or delete rows in the grid itself; rows come only from the buttons. The two
    /// frozen columns are Scenario ID and Component ID, the first two columns added.
    /// </summary>
    private static DataGrid GridBase() => new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, HorizontalScrollBarVisibility = ScrollBarVisibility.Visible, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FrozenColumnCount = 2 };
    /// <summary>
    /// Text cells push each keystroke to the model.
    /// </summary>
    private static void AddText(DataGrid g, string h, string p,double w){g.Columns.Add(new DataGridTextColumn{Header=h,Binding=new System.Windows.Data.Binding(p){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},Width=w});}
    /// <summary>
    /// Numeric cells commit only when the cell loses focus, so partial text such as "-" or "1." is
    /// not converted on each keystroke; StringFormat affects display only, e.g. "0.##" shows 0.5 as
    /// "0.5" and 1 as "1".
    /// </summary>
    private static void AddNumber(DataGrid g,string h,string p,double w,string f){g.Columns.Add(new DataGridTextColumn{Header=h,Binding=new System.Windows.Data.Binding(p){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.LostFocus,StringFormat=f},Width=w});}
    /// <summary>
    /// The tab notes tell users these cells are entered as percentages and stored as decimals; the
    /// conversion is done by PercentShareConverter.Instance.
    /// </summary>
    private static void AddPercent(DataGrid g, string h, string p, double w) => g.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus, Converter = PercentShareConverter.Instance }, Width = w });
    private static void AddCheck(DataGrid g,string h,string p,double w){g.Columns.Add(new DataGridCheckBoxColumn{Header=h,Binding=new System.Windows.Data.Binding(p){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},Width=w});}
    /// <summary>
    /// SelectedItemBinding stores the chosen string itself, so a stored value must match one of the
    /// items to show as selected.
    /// </summary>
    private static void AddCombo(DataGrid g,string h,string p,IEnumerable<string> items,double w){g.Columns.Add(new DataGridComboBoxColumn{Header=h,SelectedItemBinding=new System.Windows.Data.Binding(p){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},ItemsSource=items,Width=w});}
    /// <summary>
    /// The new row gets the current ID and a component ID made from the last five digits of the
    /// clock ticks, e.g. ticks ending 0042 give "SPREAD-00042". The grid is then refreshed and
    /// scrolled to the last list entry, which is the row just added.
    /// </summary>
    private void AddSpread(){var id=SelectedScenarioId;if(id.Length==0){MessageBox.Show(this,"Choose or type a Scenario ID first.");return;} _run.ProjectionSpreadShocks.Add(new ProjectionSpreadShockInput{ScenarioId=id,ComponentId="SPREAD-"+(DateTime.Now.Ticks%100000).ToString("00000", CultureInfo.InvariantCulture),Enabled=true,ProjectionYear=0,Target="All credit",ShockMode="Additive shock",Interpolation="Linear"});_spreadGrid.Items.Refresh();_spreadGrid.ScrollIntoView(_run.ProjectionSpreadShocks[^1]);}
    /// <summary>
    /// Same steps as AddSpread, for the equity/property list and with equity defaults.
    /// </summary>
    private void AddEquity(){var id=SelectedScenarioId;if(id.Length==0){MessageBox.Show(this,"Choose or type a Scenario ID first.");return;} _run.ProjectionEquityShocks.Add(new ProjectionEquityShockInput{ScenarioId=id,ComponentId="EQUITY-"+(DateTime.Now.Ticks%100000).ToString("00000", CultureInfo.InvariantCulture),Enabled=true,ProjectionYear=0,Target="All equity",ShockMode="Level shock",Interpolation="Linear"});_equityGrid.Items.Refresh();_equityGrid.ScrollIntoView(_run.ProjectionEquityShocks[^1]);}
    /// <summary>
    /// Each selection is copied to an array before removal, since removing items from the source
    /// changes SelectedItems while it is being read. Selected rows on both tabs are deleted,
    /// including the tab that is not visible.
    /// </summary>
    private void DeleteSelected(){foreach(var x in _spreadGrid.SelectedItems.Cast<ProjectionSpreadShockInput>().ToArray())_run.ProjectionSpreadShocks.Remove(x);foreach(var x in _equityGrid.SelectedItems.Cast<ProjectionEquityShockInput>().ToArray())_run.ProjectionEquityShocks.Remove(x);_spreadGrid.Items.Refresh();_equityGrid.Items.Refresh();}

    private void AddPraList2025Core()
    {
        // The preset is given the whole run, so afterwards the scenario IDs are rebuilt and both
        // grids are refreshed.
        var scenario = MimeNo.Models.PraList2025ProjectionPreset.AddOrReplace(_run);
        RefreshScenarioIds();
        // Setting the text after the refresh selects the preset's ID for the node buttons.
        _scenario.Text = scenario.ScenarioId;
        _spreadGrid.Items.Refresh();
        _equityGrid.Items.Refresh();
        MessageBox.Show(this,
            "PRA LIST 2025 Section A core has been added/replaced. The projection uses 0.0Y / 0.5Y / 1.0Y as viewing milestones for Stages 1 / 2 / 3; the PRA specification applies all stages as instantaneous stresses to the 31-Dec-2024 balance sheet. Review the preset notes for modelling limitations.",
            "PRA LIST 2025 core", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AddCombinedScenario()
    {
        // Clones the scenario whose ID matches the combo text, ignoring case; when none matches,
        // the first scenario is cloned instead.
        var source = ScenarioObjects().FirstOrDefault(x => string.Equals(GetText(x, "ScenarioId", "Id"), SelectedScenarioId, StringComparison.OrdinalIgnoreCase)) ?? ScenarioObjects().FirstOrDefault();
        if (source is null) { MessageBox.Show(this, "No projection scenario is available to clone."); return; }
        var dialog = new ScenarioNameDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // A blank ID cancels quietly, with no message.
        var id = dialog.ScenarioId.Trim(); if (id.Length == 0) return;
        // Duplicate IDs are checked ignoring case, the same way RefreshScenarioIds deduplicates
        // them.
        if (ScenarioObjects().Any(x => string.Equals(GetText(x, "ScenarioId", "Id"), id, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(this, "That Scenario ID already exists."); return; }
        // The clone is built with the source's own runtime type, then every public readable and
        // writable non-indexer property is copied across; a property whose get or set throws is
        // skipped and keeps the clone's default.
        var clone = Activator.CreateInstance(source.GetType())!;
        foreach (var p in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            try { p.SetValue(clone, p.GetValue(source)); } catch { }
        // The new ID is written to ScenarioId, or to Id if that fails; a blank dialog name falls
        // back to the ID.
        SetText(clone, id, "ScenarioId", "Id"); SetText(clone, dialog.ScenarioName.Trim().Length > 0 ? dialog.ScenarioName.Trim() : id, "Name");
        // The clone is added only when the scenario collection implements IList; otherwise the
        // user is told and no path nodes are seeded.
        if (Get(_run, "ProjectionScenarios") is IList list) list.Add(clone); else { MessageBox.Show(this, "Projection scenario collection is not editable."); return; }
        RefreshScenarioIds(); _scenario.Text = id;
        // Runs after _scenario.Text is set to the new ID, so the seeded spread and equity nodes
        // carry that ID.
        AddSpread(); AddEquity();
    }

    /// <summary>
    /// Looks up a property first and then a field, public or not and ignoring case; a getter that
    /// throws falls through to the field lookup, and null means nothing was found or readable.
    /// </summary>
    private static object? Get(object o, string name)
    {
        var property = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
        if (property is not null)
        {
            try { return property.GetValue(o); } catch { }
        }

        var field = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
        if (field is not null)
        {
            try { return field.GetValue(o); } catch { }
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-null value among the names, formatted with the current culture and
    /// trimmed; a non-null value that is blank still returns empty without trying later names.
    /// </summary>
    private static string GetText(object o, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Get(o, name);
            if (value is not null) return Convert.ToString(value, CultureInfo.CurrentCulture)?.Trim() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Writes only to properties, not fields, stopping at the first one that accepts the string; a
    /// setter that throws, for example on a non-string property, moves on to the next name.
    /// </summary>
    private static void SetText(object o, string value, params string[] names)
    {
        foreach (var name in names)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (p?.CanWrite == true) { try { p.SetValue(o, value); } catch { continue; } break; }
        }
    }
}
