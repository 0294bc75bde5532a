/*
 * Lets a ResizableTableHost grow or shrink by trading height with its layout neighbours. Walking
 * up logical, then visual, parents, it looks for a Grid where the host's row and another row both
 * hold visible hosts, or else a DockPanel where the host's pane is docked Top or Bottom beside a
 * fill child. Grid resizes move pixels between the two rows as star weights, and the first-seen
 * heights are kept per grid for ResetRows. Dock layouts only cap the height so the fill keeps its
 * required space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MimeNo.Controls;

namespace MimeNo.Services;

internal static class TableHeightLayout
{
    /// <summary>
    /// First-seen row heights per grid, held weakly; GetValue adds an entry only when the grid has
    /// none, so the defaults are never overwritten.
    /// </summary>
    private static readonly ConditionalWeakTable<Grid, RowDefaults> Defaults = new();

    /// <summary>
    /// Top edge when the donor row lies above the target or the pane docks at the bottom; also
    /// records the grid's defaults before any resize can change them.
    /// </summary>
    internal static bool UseTopEdge(ResizableTableHost host)
    {
        if (FindRows(host) is { } rows)
        {
            Defaults.GetValue(rows.Grid, grid => new RowDefaults(grid));
            return rows.Donor < rows.Target;
        }

        return FindDock(host) is { Dock: Dock.Bottom };
    }

    /// <summary>
    /// Available height minus the fill's required height and any visible Top or Bottom children
    /// after the pane, never below 0; e.g. 800 available, a fill needing 112 and a 40-high bar give
    /// 648.
    /// </summary>
    internal static double MeasureMaximum(ResizableTableHost host, double available)
    {
        if (FindDock(host) is not { } dock)
            return available;

        var passedPane = false;
        var trailing = 0.0;
        foreach (UIElement child in dock.Panel.Children)
        {
            if (ReferenceEquals(child, dock.Pane))
            {
                passedPane = true;
                continue;
            }

            if (!passedPane || ReferenceEquals(child, dock.Fill) || child.Visibility == Visibility.Collapsed)
                continue;

            var childDock = DockPanel.GetDock(child);
            if (childDock is Dock.Bottom or Dock.Top)
                trailing += child.DesiredSize.Height;
        }

        return Math.Max(0, available - RequiredPaneHeight(dock.Fill) - trailing);
    }

    /// <summary>
    /// Tightest of MaximumTableHeight and a finite AvailableHeight; in a dock, also the visible
    /// table height plus the fill's room beyond its required height.
    /// </summary>
    internal static double LocalMaximum(ResizableTableHost host)
    {
        var maximum = host.MaximumTableHeight;
        if (double.IsFinite(host.AvailableHeight))
            maximum = Math.Min(maximum, Math.Max(0, host.AvailableHeight));

        if (FindDock(host) is { } dock)
        {
            var fillHeight = dock.Fill.ActualHeight;
            var requiredFill = RequiredPaneHeight(dock.Fill);
            maximum = Math.Min(maximum, host.VisibleTableHeight + Math.Max(0, fillHeight - requiredFill));
        }

        return maximum;
    }

    internal static bool TryResizeRows(ResizableTableHost host, double requestedHeight)
    {
        if (FindRows(host) is not { } rows)
            return false;

        var grid = rows.Grid;
        var rowDefinitions = grid.RowDefinitions;
        Defaults.GetValue(grid, grid => new RowDefaults(grid));

        var target = rowDefinitions[rows.Target];
        var donor = rowDefinitions[rows.Donor];
        // Row space beyond the table, which turns table limits into row limits; e.g. a 300 row
        // holding a 250 table gives 50.
        var targetChrome = Math.Max(0, target.ActualHeight - host.VisibleTableHeight);
        var delta = TableHeightMath.SharedRowDelta(
            requestedHeight - host.VisibleTableHeight,
            target.ActualHeight,
            donor.ActualHeight,
            Math.Max(target.MinHeight, targetChrome + host.ResizeMinimum),
            Math.Max(donor.MinHeight, RequiredRowHeight(grid, rows.Donor)),
            Math.Min(target.MaxHeight, targetChrome + host.MaximumTableHeight),
            donor.MaxHeight);
        // Sub-pixel changes count as handled without touching any row.
        if (Math.Abs(delta) < .01)
            return true;

        // Star rows become stars weighted by their current pixels, so the other rows keep their
        // size; the .001 floor keeps every weight positive.
        var heights = rowDefinitions.Select(row => row.ActualHeight).ToArray();
        heights[rows.Target] += delta;
        heights[rows.Donor] -= delta;
        for (var i = 0; i < rowDefinitions.Count; i++)
        {
            if (rowDefinitions[i].Height.IsStar || i == rows.Target || i == rows.Donor)
                rowDefinitions[i].SetCurrentValue(RowDefinition.HeightProperty, new GridLength(Math.Max(.001, heights[i]), GridUnitType.Star));
        }
        host.SetCurrentValue(ResizableTableHost.RequestedHeightProperty, double.NaN);
        return true;
    }

    /// <summary>
    /// Undo action for the current row heights; a no-op when there is no row group.
    /// </summary>
    internal static Action CaptureRows(ResizableTableHost host)
    {
        if (FindRows(host) is not { } group)
            return () => { };

        var heights = group.Grid.RowDefinitions.Select(row => row.Height).ToArray();
        return () => Restore(group.Grid, heights);
    }

    internal static void ResetRows(ResizableTableHost host)
    {
        if (FindRows(host) is { } rows && Defaults.TryGetValue(rows.Grid, out var defaults))
            Restore(rows.Grid, defaults.Heights);
    }

    private static void Restore(Grid grid, GridLength[] heights)
    {
        // Only indices present in both are set, so a changed row count does not throw.
        for (var i = 0; i < Math.Min(grid.RowDefinitions.Count, heights.Length); i++)
            grid.RowDefinitions[i].SetCurrentValue(RowDefinition.HeightProperty, heights[i]);
    }

    /// <summary>
    /// The search stops at a TabControl, Window or ScrollViewer; hosts with a design height never
    /// qualify.
    /// </summary>
    private static RowGroup? FindRows(ResizableTableHost host)
    {
        if (host.HasDesignHeight)
            return null;

        DependencyObject? previous = host;
        for (var parent = Parent(previous); parent is not null; parent = Parent(parent))
        {
            if (parent is TabControl or Window or ScrollViewer)
                break;

            // Needs a grid not built by a template, with two or more rows, and the ancestor in a
            // single non-Auto row.
            if (parent is Grid { TemplatedParent: null } grid && grid.RowDefinitions.Count >= 2 &&
                previous is UIElement child && grid.Children.Contains(child) &&
                Grid.GetRowSpan(child) == 1)
            {
                var row = Grid.GetRow(child);
                if (row < grid.RowDefinitions.Count && !grid.RowDefinitions[row].Height.IsAuto)
                {
                    // Distinct, ascending non-Auto rows with a visible single-row child holding a
                    // host that has no design height.
                    var rows = grid.Children.OfType<FrameworkElement>()
                        .Where(element => element.Visibility != Visibility.Collapsed && Grid.GetRowSpan(element) == 1)
                        .Where(element => VisibleHosts(element).Any(table => !table.HasDesignHeight))
                        .Select(Grid.GetRow)
                        .Distinct()
                        .Where(index => index < grid.RowDefinitions.Count && !grid.RowDefinitions[index].Height.IsAuto)
                        .OrderBy(index => index)
                        .ToArray();

                    // The nearest row below wins, else the nearest above: rows {0,2,4} with target
                    // 2 give 4, and target 4 gives 2.
                    var donor = rows.Where(index => index > row).DefaultIfEmpty(-1).First();
                    if (donor < 0)
                        donor = rows.Where(index => index < row).DefaultIfEmpty(-1).Last();

                    if (donor >= 0)
                        return new(grid, row, donor);
                }
            }

            previous = parent;
        }

        return null;
    }

    /// <summary>
    /// The fill is the panel's last child and must contain a visible host; the pane is the host's
    /// ancestor, docked Top or Bottom.
    /// </summary>
    private static DockGroup? FindDock(ResizableTableHost host)
    {
        DependencyObject? previous = host;
        for (var parent = Parent(previous); parent is not null; parent = Parent(parent))
        {
            if (parent is TabControl or Window or ScrollViewer)
                break;

            if (parent is DockPanel { TemplatedParent: null, LastChildFill: true } panel &&
                panel.Children.Count >= 2 && previous is FrameworkElement pane &&
                panel.Children.Contains(pane) &&
                panel.Children[^1] is FrameworkElement fill && !ReferenceEquals(fill, pane))
            {
                var dock = DockPanel.GetDock(pane);
                if (dock is Dock.Bottom or Dock.Top &&
                    VisibleHosts(fill).Any())
                {
                    return new(panel, pane, fill, dock);
                }
            }

            previous = parent;
        }

        return null;
    }

    /// <summary>
    /// 112 when the row has no visible single-row child.
    /// </summary>
    private static double RequiredRowHeight(Grid grid, int row) =>
        grid.Children.OfType<FrameworkElement>()
            .Where(child => Grid.GetRow(child) == row && Grid.GetRowSpan(child) == 1 && child.Visibility != Visibility.Collapsed)
            .Select(RequiredPaneHeight)
            .DefaultIfEmpty(112)
            .Max();

    /// <summary>
    /// Pane height outside each table plus its ResizeMinimum, the largest wins; e.g. pane 300,
    /// table 250 and minimum 60 need 110. With no table of positive visible height, or a null pane,
    /// it is 112.
    /// </summary>
    private static double RequiredPaneHeight(FrameworkElement? pane)
    {
        var hosts = VisibleHosts(pane).Where(table => table.VisibleTableHeight > 0).ToArray();
        return hosts.Length == 0
            ? 112
            : hosts.Max(table => Math.Max(0, pane!.ActualHeight - table.ActualHeight) + table.ResizeMinimum);
    }

    /// <summary>
    /// Stops at collapsed elements, at a host without searching inside it, and at a DataGrid; of a
    /// TabControl only the selected content is searched.
    /// </summary>
    private static IEnumerable<ResizableTableHost> VisibleHosts(DependencyObject? root)
    {
        if (root is UIElement { Visibility: Visibility.Collapsed })
            yield break;
        if (root is ResizableTableHost host)
        {
            yield return host;
            yield break;
        }
        if (root is DataGrid)
            yield break;

        switch (root)
        {
            case Panel panel:
                foreach (DependencyObject child in panel.Children.OfType<DependencyObject>())
                    foreach (var item in VisibleHosts(child))
                        yield return item;
                break;
            case Decorator { Child: DependencyObject child }:
                foreach (var item in VisibleHosts(child))
                    yield return item;
                break;
            case TabControl { SelectedContent: DependencyObject selected }:
                foreach (var item in VisibleHosts(selected))
                    yield return item;
                break;
            case ContentControl { Content: DependencyObject content }:
                foreach (var item in VisibleHosts(content))
                    yield return item;
                break;
            case ContentPresenter { Content: DependencyObject content }:
                foreach (var item in VisibleHosts(content))
                    yield return item;
                break;
        }
    }

    /// <summary>
    /// The visual parent is the fallback for elements without a logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject child) =>
        LogicalTreeHelper.GetParent(child) ?? (child is Visual ? VisualTreeHelper.GetParent(child) : null);
    /// <summary>
    /// Target holds the host; Donor is the row that gives or takes the height.
    /// </summary>
    private sealed record RowGroup(Grid Grid, int Target, int Donor);
    private sealed record DockGroup(DockPanel Panel, FrameworkElement Pane, FrameworkElement Fill, Dock Dock);
    private sealed class RowDefaults
    {
        public RowDefaults(Grid grid) =>
            Heights = grid.RowDefinitions.Select(row => row.Height).ToArray();

        public GridLength[] Heights { get; }
    }
}
