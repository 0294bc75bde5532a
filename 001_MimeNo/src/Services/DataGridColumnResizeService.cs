/*
 * Adds drag, double-click and right-click width editing to WPF DataGrid columns, with one State
 * per grid held in a weak table keyed by the grid and also listed in a weakly referenced list used
 * to reset every table at once. Attach wires a grid's handlers and context-menu items a single
 * time. Header mouse events use ResizeTarget to find the column whose edge is under the pointer. A
 * drag snapshots that column's width, applies new widths through DataGridLayoutService as the
 * pointer moves, and restores the snapshot if the drag is cancelled. Per-table width preferences
 * are stored under a key built from the column's type, header and binding path, plus an ordinal
 * among columns sharing that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace MimeNo.Services;

/// <summary>Live table-scoped Excel-style width editing plus header/right-click picker fallback.</summary>
public static class DataGridColumnResizeService
{
    public static void Attach(DataGrid grid)
    {
        // A second Attach for the same grid returns here, so handlers and menu items are never
        // added twice.
        if (States.TryGetValue(grid, out _)) return;
        var state = new State(grid);
        States.Add(grid, state);
        // Live can be touched from any thread, so it is guarded by Gate; references whose State
        // was collected are pruned on each attach so the list does not grow with dead grids.
        lock (Gate)
        {
            Live.RemoveAll(reference => !reference.TryGetTarget(out _));
            Live.Add(new WeakReference<State>(state));
        }
    }
    /// <summary>
    /// Pixel width of the grip zone at each header edge: in a 100-wide header, x &lt;= 8 is the
    /// leading edge and x &gt;= 92 the trailing edge.
    /// </summary>
    public const double EdgeWidth = 8;
    /// <summary>
    /// The table holds each State only while its grid is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, State> States = new();
    private static readonly List<WeakReference<State>> Live = [];
    private static readonly object Gate = new();

    private sealed class State
    {
        public State(DataGrid grid)
        {
            Grid = grid;
            // The final true lets these handlers run even when a header or cell has already marked
            // the event handled.
            grid.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MouseDown), true);
            grid.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(MouseUp), true);
            grid.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove), true);
            grid.AddHandler(UIElement.QueryCursorEvent, new QueryCursorEventHandler(QueryCursor), true);
            grid.PreviewKeyDown += KeyDown;
            // Losing capture or unloading mid-drag cancels, returning the column to its pre-drag
            // width.
            grid.LostMouseCapture += (_, _) => FinishDrag(cancel: true);
            grid.Unloaded += (_, _) => FinishDrag(cancel: true);
            grid.Columns.CollectionChanged += (_, _) =>
            {
                // A removed dragged column ends the drag, and a removed menu column is forgotten
                // so menu commands cannot act on it.
                if (_dragColumn is not null && !grid.Columns.Contains(_dragColumn)) FinishDrag(cancel: true);
                if (_menuColumn is not null && !grid.Columns.Contains(_menuColumn)) _menuColumn = null;
            };

            // An existing context menu is extended rather than replaced, with a separator before
            // the added items.
            var menu = grid.ContextMenu ?? new ContextMenu();
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            _setWidth = new MenuItem { Header = "Column width…" };
            _autoSize = new MenuItem { Header = "Auto-size this column" };
            _resetColumn = new MenuItem { Header = "Reset this column width" };
            var resetTable = new MenuItem { Header = "Reset all column widths in this table" };
            _setWidth.Click += (_, _) =>
            {
                var column = _menuColumn;
                // The column is checked again here because the menu may outlive it.
                if (column is null || !grid.Columns.Contains(column)) return;
                var current = column.ActualWidth;
                var picked = ColumnResizeUi.AskWidth(grid, column.Header?.ToString() ?? "Column",
                    current, DataGridLayoutService.ManualFloor(column));
                if (picked is { } width) DataGridLayoutService.SetUserWidth(grid, column, new DataGridLength(width));
            };
            _autoSize.Click += (_, _) =>
            {
                var column = _menuColumn;
                if (column is not null) AutoSize(column);
            };
            _resetColumn.Click += (_, _) =>
            {
                var column = _menuColumn;
                if (column is not null) DataGridLayoutService.ResetWidth(grid, column);
            };
            resetTable.Click += (_, _) => ResetTable();
            menu.Items.Add(_setWidth);
            menu.Items.Add(_autoSize);
            menu.Items.Add(_resetColumn);
            menu.Items.Add(resetTable);
            grid.ContextMenu = menu;
            // Right-click records the column under the pointer before the menu opens; a
            // pointer-opened menu then keeps this value.
            grid.PreviewMouseRightButtonDown += (_, e) => _menuColumn = MenuTarget(e.OriginalSource as DependencyObject);
            grid.ContextMenuOpening += (_, e) =>
            {
                // Keyboard/App-key requests use (-1,-1); do not retain stale right-click context.
                if (e.CursorLeft < 0 && e.CursorTop < 0) _menuColumn = MenuTarget(e.OriginalSource as DependencyObject);
                else _menuColumn ??= MenuTarget(e.OriginalSource as DependencyObject);
                // Commands that need a column are disabled when none could be resolved.
                var available = _menuColumn is not null && grid.Columns.Contains(_menuColumn);
                _setWidth.IsEnabled = _autoSize.IsEnabled = _resetColumn.IsEnabled = available;
            };
        }
        public DataGrid Grid { get; }
        public Dictionary<string, DataGridLength> Preferences { get; } = new(StringComparer.Ordinal);
        private DataGridColumn? _dragColumn;
        private DataGridLayoutService.WidthSnapshot? _before;
        private double _originX;
        private double _originWidth;
        private DataGridColumn? _menuColumn;
        private readonly MenuItem _setWidth;
        private readonly MenuItem _autoSize;
        private readonly MenuItem _resetColumn;
        /// <summary>
        /// Prefers the clicked header's column, then the clicked cell's column, then the grid's
        /// current column.
        /// </summary>
        private DataGridColumn? MenuTarget(DependencyObject? source)
        {
            var header = ColumnResizeUi.Ancestor<DataGridColumnHeader>(source)?.Column;
            return header ?? ColumnResizeUi.Ancestor<DataGridCell>(source)?.Column ?? Grid.CurrentColumn;
        }
        private DataGridColumn? EdgeTarget(MouseEventArgs e)
        {
            if (ColumnResizeUi.Ancestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject) is { } header)
                return ResizeTarget(Grid, header, e.GetPosition(header).X);
            return null;
        }
        private void MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses inside an edge zone of an enabled grid are taken; all others pass
            // through to the DataGrid.
            if (!Grid.IsEnabled || EdgeTarget(e) is not { } column) return;
            e.Handled = true;
            // A double-click on an edge auto-sizes instead of starting a drag.
            if (e.ClickCount == 2) { AutoSize(column); return; }
            // If capture fails, the press is still consumed but no drag begins.
            if (!Grid.CaptureMouse()) return;
            _before = DataGridLayoutService.CaptureWidth(Grid, column);
            _dragColumn = column;
            _originX = e.GetPosition(Grid).X;
            // The start width is raised to the manual floor, so the first move measures from a
            // width the clamp below would allow.
            _originWidth = Math.Max(DataGridLayoutService.ManualFloor(column), column.ActualWidth);
            DataGridLayoutService.SetUserWidth(Grid, column, new DataGridLength(_originWidth));
            Grid.Focus();
        }
        private void MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragColumn is not { } column) return;
            // A move with the button already up commits the drag, covering a release that never
            // reached MouseUp.
            if (e.LeftButton != MouseButtonState.Pressed) { FinishDrag(cancel: false); return; }
            // Pointer coordinates are already mirrored for RTL tables, so moving outward widens in both.
            var direction = 1;
            // Width follows total pointer travel from the press: origin width 200, press at x=500,
            // pointer now at 530 gives 230, then clamped between the floor and ManualMaximumWidth.
            var next = _originWidth + direction * (e.GetPosition(Grid).X - _originX);
            if (double.IsFinite(next))
                DataGridLayoutService.SetUserWidth(Grid, column,
                    new DataGridLength(Math.Clamp(next, DataGridLayoutService.ManualFloor(column), DataGridLayoutService.ManualMaximumWidth)));
            e.Handled = true;
        }
        private void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragColumn is null) return;
            FinishDrag(cancel: false);
            e.Handled = true;
        }
        private void QueryCursor(object sender, QueryCursorEventArgs e)
        {
            // The resize cursor shows throughout a drag and while hovering over any edge zone.
            if (_dragColumn is null && EdgeTarget(e) is null) return;
            e.Cursor = Cursors.SizeWE;
            e.Handled = true;
        }
        private void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape || _dragColumn is null) return;
            FinishDrag(cancel: true);
            e.Handled = true;
        }
        /// <summary>
        /// Fields are cleared before capture is released, because ReleaseMouseCapture raises
        /// LostMouseCapture, which calls FinishDrag(cancel: true) again; finding no drag column,
        /// that nested call restores nothing.
        /// </summary>
        private void FinishDrag(bool cancel)
        {
            var column = _dragColumn;
            var before = _before;
            _dragColumn = null;
            _before = null;
            if (cancel && column is not null && before is not null)
                DataGridLayoutService.RestoreWidth(Grid, column, before);
            if (column is not null && Grid.IsMouseCaptured) Grid.ReleaseMouseCapture();
        }
        private void AutoSize(DataGridColumn column)
        {
            // A pixel width of at least the floor is applied first, then Auto, both through
            // SetUserWidth.
            DataGridLayoutService.SetUserWidth(Grid, column, new DataGridLength(Math.Max(column.ActualWidth, DataGridLayoutService.ManualFloor(column))));
            DataGridLayoutService.SetUserWidth(Grid, column, DataGridLength.Auto);
        }
        public void ResetTable()
        {
            // Any drag in progress is cancelled first, so a later mouse move cannot reapply a
            // dragged width over the reset.
            FinishDrag(cancel: true);
            DataGridLayoutService.ResetWidths(Grid);
        }
    }
    public static bool TryGetPreference(DataGrid grid, DataGridColumn column, out DataGridLength width)
    {
        width = default;
        // Returns false with a default width when the grid was never attached or has no entry for
        // this column.
        return States.TryGetValue(grid, out var state) && state.Preferences.TryGetValue(Key(grid, column), out width);
    }
    public static void RememberPreference(DataGrid grid, DataGridColumn column, DataGridLength width)
    {
        // Storing a preference attaches the grid if needed, so a State exists to hold it.
        Attach(grid);
        if (States.TryGetValue(grid, out var state))
            state.Preferences[Key(grid, column)] = width;
    }
    public static void ForgetPreference(DataGrid grid, DataGridColumn column)
    {
        if (States.TryGetValue(grid, out var state))
            state.Preferences.Remove(Key(grid, column));
    }
    public static void ClearPreferences(DataGrid grid)
    {
        if (States.TryGetValue(grid, out var state))
            state.Preferences.Clear();
    }
    public static void ResetAllWidths()
    {
        // The list is copied under the lock and the resets run outside it, since they may dispatch
        // to other threads.
        WeakReference<State>[] references;
        lock (Gate)
        {
            Live.RemoveAll(reference => !reference.TryGetTarget(out _));
            references = Live.ToArray();
        }
        foreach (var reference in references)
        {
            if (!reference.TryGetTarget(out var state)) continue;
            // Each grid is reset on its own dispatcher, synchronously if already there, otherwise
            // queued unless that dispatcher is shutting down.
            if (state.Grid.Dispatcher.CheckAccess()) state.ResetTable();
            else if (!state.Grid.Dispatcher.HasShutdownStarted) state.Grid.Dispatcher.BeginInvoke(state.ResetTable);
        }
    }
    private static string Key(DataGrid grid, DataGridColumn column)
    {
        var baseKey = BaseKey(column);
        // The ordinal counts earlier columns with the same base key: two identical "Name" text
        // columns get ordinals 0 and 1.
        var ordinal = grid.Columns.TakeWhile(c => !ReferenceEquals(c, column)).Count(c => BaseKey(c) == baseKey);
        return $"{baseKey}\u001F{ordinal}";
    }
    private static string BaseKey(DataGridColumn column)
    {
        var binding = column switch
        {
            DataGridBoundColumn bound => bound.Binding as Binding,
            DataGridComboBoxColumn combo => combo.SelectedItemBinding as Binding,
            _ => null
        };
        // The path comes from the column's binding when it has one, otherwise from SortMemberPath,
        // otherwise it is empty.
        var path = binding is not null ? binding.Path?.Path ?? "" : column.SortMemberPath ?? "";
        return $"{column.GetType().Name}\u001F{column.Header}\u001F{path}";
    }
    /// <summary>Visible column whose right edge is dragged, matching Excel semantics.
    /// Interior edges resize their owner; the final edge resizes the last column while
    /// preserving surplus as right filler.</summary>
    public static DataGridColumn? ResizeTarget(DataGrid grid, DataGridColumnHeader header, double x)
    {
        // Headers from a different grid, including a nested one, and disabled headers never
        // resize.
        if (ColumnResizeUi.Ancestor<DataGrid>(header) != grid || !header.IsEnabled) return null;
        var visible = grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray();
        // In a right-to-left table the header coordinates are already mirrored, so the edge tests
        // are the same on both sides.
        var leadingEdge = x <= EdgeWidth;
        var trailingEdge = x >= header.ActualWidth - EdgeWidth;
        // A header with no column, the filler after the last column, resizes the last visible
        // column from its leading edge.
        if (header.Column is null)
            return leadingEdge ? visible.LastOrDefault() : null;
        if (!grid.Columns.Contains(header.Column)) return null;
        // A trailing edge resizes its own column; a leading edge resizes the previous visible
        // column by DisplayIndex, and the first column's leading edge resizes nothing.
        if (trailingEdge) return header.Column;
        if (!leadingEdge) return null;
        var index = Array.IndexOf(visible, header.Column);
        return index <= 0 ? null : visible[index - 1];
    }
}
