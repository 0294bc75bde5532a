/*
 * Attaches drag-to-resize dividers to the columns of a WPF Grid marked with the Enabled attached
 * property, keeping a State per grid in a weak table keyed by that grid so tables can be collected
 * without unregistering. Turning Enabled on creates the State and builds grips; turning it off
 * resets widths, removes the grips and drops the State. Width changes from a drag, an arrow key or
 * the context menu go into State.SetWidth, which clamps the value and either stores it for that
 * table or, when ShareAcrossItems is set, hands it to a SharedWidths session that applies it to
 * every enabled table under the same ItemsControl. A weak list of live States lets ResetAllWidths
 * reach every table, running each reset on that grid's dispatcher.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Input;

namespace MimeNo.Services;

/// <summary>
/// Lets finance columns be widened without rewriting every table template, while preserving star sizing on first load.
/// </summary>
public static class GridColumnResizeService
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(GridColumnResizeService),
            new PropertyMetadata(false, EnabledChanged));

    public static readonly DependencyProperty ShareAcrossItemsProperty =
        DependencyProperty.RegisterAttached(
            "ShareAcrossItems",
            typeof(bool),
            typeof(GridColumnResizeService),
            new PropertyMetadata(false));

    /// <summary>
    /// Keyed weakly by grid, so an entry disappears with its Grid and does not keep a discarded
    /// table alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Grid, State> States = new();
    /// <summary>
    /// One shared width session per ItemsControl, created the first time a sharing table loads
    /// inside it.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemsControl, SharedWidths> Shared = new();
    /// <summary>
    /// Only changed under Gate; weak references let collected States drop out, and dead entries are
    /// pruned on each registration and in ResetAllWidths.
    /// </summary>
    private static readonly List<WeakReference<State>> Live = [];
    private static readonly object Gate = new();

    public static bool GetEnabled(DependencyObject obj) => obj.GetValue(EnabledProperty) is true;
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    public static bool GetShareAcrossItems(DependencyObject obj) => obj.GetValue(ShareAcrossItemsProperty) is true;

    public static void SetShareAcrossItems(DependencyObject obj, bool value) =>
        obj.SetValue(ShareAcrossItemsProperty, value);

    /// <summary>
    /// Only a Grid reacts. Setting false disposes the State, which returns every column to its
    /// designed width before the State is forgotten; a later true starts a fresh State that records
    /// the columns again.
    /// </summary>
    private static void EnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not Grid grid) return;
        if (e.NewValue is true)
        {
            Refresh(grid);
            return;
        }

        if (States.TryGetValue(grid, out var state))
        {
            state.Dispose();
            States.Remove(grid);
        }
    }

    public static void Refresh(Grid grid)
    {
        // For a grid that was never enabled this is a no-op, so callers can invoke it freely.
        if (!GetEnabled(grid)) return;
        if (!States.TryGetValue(grid, out var state))
        {
            state = new State(grid);
            States.Add(grid, state);
            // ResetAllWidths reads Live and handles grids owned by other dispatcher threads, so
            // the list is only changed under Gate.
            lock (Gate)
            {
                Live.RemoveAll(reference => !reference.TryGetTarget(out _));
                Live.Add(new(state));
            }
        }
        // Runs on every call, not only on creation, so columns added or replaced since the last
        // call get grips and stored widths are reapplied.
        state.Refresh();
    }

    public static void SetWidth(Grid grid, int index, double width)
    {
        if (!double.IsFinite(width)) return;
        // Enabling makes sure a State exists; when Enabled was already true the change callback
        // does not run, hence the explicit Refresh before the width is applied.
        SetEnabled(grid, true);
        Refresh(grid);
        if (States.TryGetValue(grid, out var state)) state.SetWidth(index, width);
    }

    public static void ResetColumn(Grid grid, int index)
    {
        // Does nothing for a grid with no State, such as one never enabled.
        if (States.TryGetValue(grid, out var state)) state.ResetColumn(index);
    }

    public static void ResetWidths(Grid grid)
    {
        if (States.TryGetValue(grid, out var state)) state.ResetTable();
    }

    /// <summary>Reset the in-session widths of every live resizable table without rebuilding any view.</summary>
    public static void ResetAllWidths()
    {
        // References are copied under the lock and reset outside it, so no UI work runs while Gate
        // is held.
        WeakReference<State>[] references;
        lock (Gate)
        {
            Live.RemoveAll(reference => !reference.TryGetTarget(out _));
            references = [.. Live];
        }

        foreach (var reference in references)
        {
            if (!reference.TryGetTarget(out var state)) continue;
            var grid = state.Grid;
            // A grid owned by another thread is reset asynchronously on its own dispatcher; when
            // that dispatcher is shutting down the table is skipped.
            if (grid.Dispatcher.CheckAccess()) Reset();
            else if (!grid.Dispatcher.HasShutdownStarted) grid.Dispatcher.BeginInvoke(Reset);

            void Reset()
            {
                // Enabled is checked when the reset actually runs, since a queued reset may arrive
                // after the table was disabled.
                if (GetEnabled(grid)) state.ResetTable();
            }
        }
    }

    private static double Scale
    {
        get
        {
            // Falls back to 12 when the resource is missing or not a double.
            double fontSize = Application.Current?.Resources["AppFontSize"] is double value ? value : 12d;
            // Ratio to a 12-point baseline, never below 1: an AppFontSize of 15 gives 1.25, while
            // 10 gives 1 rather than 0.83.
            return Math.Max(1d, fontSize / 12d);
        }
    }

    /// <summary>
    /// Designed state of one column: its width when first seen (possibly star) and its minimum
    /// divided by the Scale in force then.
    /// </summary>
    private sealed record Original(ColumnDefinition Column, GridLength Width, double DesignMinimum);

    /// <summary>
    /// Column widths are presentation state, so linked result tables can share one table-scoped session
    /// without leaking the setting across unrelated tables that merely share a ViewModel.
    /// </summary>
    private sealed class SharedWidths
    {
        /// <summary>
        /// Weak members, so a table discarded from the ItemsControl is not kept alive by the shared
        /// session.
        /// </summary>
        private readonly List<WeakReference<State>> _members = [];
        public Dictionary<int, double> Values { get; } = [];

        public void Add(State state)
        {
            _members.RemoveAll(reference => !reference.TryGetTarget(out _));
            // Registering the same State twice, as when a table loads again, keeps a single entry.
            if (!_members.Any(reference => reference.TryGetTarget(out var member) && member == state))
                _members.Add(new WeakReference<State>(state));
        }

        /// <summary>
        /// Null removes the shared width, so member tables return to their designed widths.
        /// </summary>
        public void Set(int index, double? width)
        {
            if (width is { } value) Values[index] = value;
            else Values.Remove(index);

            // Iterates a copy; a member whose grid is disabled skips this update, but its entry
            // stays in Values.
            foreach (var reference in _members.ToArray())
            {
                if (!reference.TryGetTarget(out var state) || !GetEnabled(state.Grid)) continue;
                state.Apply(index, width);
            }
        }
    }

    private sealed class State : IDisposable
    {
        public Grid Grid { get; }
        private Original[] _originals = [];
        private readonly List<Thumb> _grips = [];
        private readonly Dictionary<int, double> _userWidths = new();
        private SharedWidths? _shared;
        /// <summary>
        /// -1 means no drag in progress; the drag fields below only matter while this holds a
        /// column index.
        /// </summary>
        private int _dragIndex = -1;
        private double _originX;
        private double _originWidth;
        /// <summary>
        /// Stored width of the dragged column at drag start, or null if it had none, so a cancelled
        /// drag can put it back.
        /// </summary>
        private double? _before;
        private FrameworkElement? _dragRoot;
        private bool _disposed;

        public State(Grid grid)
        {
            Grid = grid;
            grid.Loaded += Loaded;
            grid.Unloaded += Unloaded;
        }

        private void Loaded(object sender, RoutedEventArgs e)
        {
            // Sharing is resolved only on load, by walking up from the grid's parent to an
            // ItemsControl; until then, or with no such ancestor, widths go to this table's own
            // dictionary.
            if (GetShareAcrossItems(Grid)
                && ColumnResizeUi.Ancestor<ItemsControl>(ColumnResizeUi.Parent(Grid)) is { } collection
                && (_shared = Shared.GetValue(collection, _ => new SharedWidths())) is { } shared)
                shared.Add(this);
            Refresh();
        }

        /// <summary>
        /// Unloading only stops a drag in progress; stored widths and grips stay, and Loaded
        /// reapplies them.
        /// </summary>
        private void Unloaded(object sender, RoutedEventArgs e) => CancelDrag();

        public void Refresh()
        {
            if (_disposed) return;
            // Rebuild when the columns changed in count or identity, or when any grip is no longer
            // among the grid's children.
            if (_originals.Length != Grid.ColumnDefinitions.Count
                || !_originals.Select(x => x.Column).SequenceEqual(Grid.ColumnDefinitions.Cast<ColumnDefinition>())
                || _grips.Any(grip => !Grid.Children.Contains(grip)))
            {
                CancelDrag();
                foreach (var stale in _grips) Grid.Children.Remove(stale);
                _grips.Clear();
                // Design minimums are stored divided by the current scale so a reset can multiply
                // by the scale in force at that time.
                // Columns already recorded keep their designed width and minimum, since their
                // current values may be user widths.
                var previous = _originals;
                _originals = [.. Grid.ColumnDefinitions.Cast<ColumnDefinition>()
                    .Select(column => previous.FirstOrDefault(x => x.Column == column)
                        ?? new Original(column, column.Width, column.MinWidth / Scale))];
                // Column overflow now clips; the explicit divider drag remains available.
                foreach (var child in Grid.Children.OfType<FrameworkElement>())
                    if (Grid.GetColumnSpan(child) == 1) child.ClipToBounds = true;
                // Grips are added after the clipping pass, so they keep their default clipping.
                for (var i = 0; i < _originals.Length; i++) AddGrip(i);
            }

            // Reapplies every stored width after a rebuild or reload; the shared session takes
            // precedence over the table's own dictionary when present.
            foreach (var item in _shared?.Values ?? _userWidths)
            {
                var (index, width) = item;
                Apply(index, width);
            }
        }

        private static ControlTemplate GripTemplate()
        {
            // Keep a visible but compact divider affordance in both light and dark mode.
            var visual = new FrameworkElementFactory(typeof(Border));
            // A transparent background makes the whole 8-pixel thumb hit-testable, not only its
            // 1-pixel border line.
            visual.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // Resource reference, so the border brush follows theme changes at runtime.
            visual.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
            visual.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0));
            return new ControlTemplate(typeof(Thumb)) { VisualTree = visual };
        }

        private void AddGrip(int index)
        {
            // Sits on the trailing edge of its column, the left edge in right-to-left layout, in
            // row 0 and above other content at Z-index 100.
            var grip = new Thumb
            {
                Width = 8, MinWidth = 0, HorizontalAlignment = Grid.FlowDirection == FlowDirection.RightToLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch, Cursor = Cursors.SizeWE, Focusable = true,
                Template = GripTemplate(), Tag = "TableColumnDivider",
                ToolTip = "Drag to resize. Double-click to reset; right-click to enter a width.",
            };
            // Automation name uses a 1-based column number.
            AutomationProperties.SetName(grip, $"Resize table column {index + 1}");
            Grid.SetColumn(grip, index);
            Grid.SetRow(grip, 0);
            Panel.SetZIndex(grip, 100);
            grip.DragStarted += (_, e) =>
            {
                _dragIndex = index;
                // Positions are taken relative to the window, which does not move as the column
                // widens, so each delta is the total pointer travel since drag start.
                _dragRoot = (FrameworkElement?)Window.GetWindow(Grid) ?? Grid;
                _originX = Mouse.GetPosition(_dragRoot).X;
                // Starting from ActualWidth turns a star or auto column into a pixel width equal
                // to its rendered size.
                _originWidth = _originals[index].Column.ActualWidth;
                _before = (_shared?.Values ?? _userWidths).TryGetValue(index, out var existing) ? existing : null;
                grip.Focus(); e.Handled = true;
            };
            grip.DragDelta += (_, e) =>
            {
                if (_dragIndex == index && _dragRoot is not null)
                {
                    var delta = Mouse.GetPosition(_dragRoot).X - _originX;
                    // A column 120 wide dragged 30 pixels right becomes 150; in right-to-left
                    // layout the same movement gives 90. SetWidth then clamps to 40 to 10000.
                    SetWidth(index, _originWidth + (Grid.FlowDirection == FlowDirection.RightToLeft ? -delta : delta));
                }

                e.Handled = true;
            };
            grip.DragCompleted += (_, e) =>
            {
                // A cancelled drag must not retain a transient width the user
                // abandoned before the gesture ended.
                if (e.Canceled && _dragIndex == index) Restore(index, _before);
                // Drag fields are cleared whether the drag finished or was cancelled.
                _dragIndex = -1; _dragRoot = null; _before = null; e.Handled = true;
            };
            grip.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Only the second click of a double-click resets; a single press goes on to the
                // thumb and can start a drag.
                if (e.ClickCount != 2) return;
                ResetColumn(index);
                e.Handled = true;
            };
            grip.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && grip.IsDragging)
                {
                    // Cancelling raises DragCompleted with Canceled set, which restores the width
                    // held from drag start.
                    grip.CancelDrag();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Home)
                {
                    if (grip.IsDragging) grip.CancelDrag();
                    ResetColumn(index);
                    e.Handled = true;
                    return;
                }

                if (e.Key is not Key.Left and not Key.Right) return;
                // Arrow keys move 10 pixels, or 40 with Shift; from an actual width of 100,
                // Shift+Right gives 140, or 60 in right-to-left layout.
                var step = (e.Key == Key.Right ? 1 : -1) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 40 : 10);
                SetWidth(index, _originals[index].Column.ActualWidth + (Grid.FlowDirection == FlowDirection.RightToLeft ? -step : step));
                e.Handled = true;
            };
            var width = new MenuItem { Header = "Column width…" };
            width.Click += (_, __) =>
            {
                // The entered value goes through SetWidth, so it is clamped like a dragged width.
                if (ColumnResizeUi.AskWidth(Grid, $"Column {index + 1}",
                    _originals[index].Column.ActualWidth, 40d) is { } chosen)
                    SetWidth(index, chosen);
            };
            var reset = new MenuItem { Header = "Reset this column width" };
            reset.Click += (_, __) => ResetColumn(index);
            var all = new MenuItem { Header = "Reset all column widths in this table" };
            all.Click += (_, __) => ResetTable();
            grip.ContextMenu = new ContextMenu { Items = { width, reset, all } };
            Grid.Children.Add(grip); _grips.Add(grip);
        }

        public void SetWidth(int index, double width)
        {
            // Out-of-range indexes and NaN or infinite widths are ignored rather than thrown on.
            if (index < 0 || index >= _originals.Length || !double.IsFinite(width)) return;
            width = Math.Clamp(width, 40, 10000);
            // In shared mode the value is applied through the session, which also updates this
            // table while it is enabled.
            if (_shared is not null) { _shared.Set(index, width); return; }
            _userWidths[index] = width;
            Apply(index, width);
        }

        public void Apply(int index, double? width)
        {
            if (index < 0 || index >= _originals.Length) return;
            var original = _originals[index];
            // MaxWidth is lifted so an existing cap on the column cannot stop it reaching the user
            // width.
            original.Column.MaxWidth = double.PositiveInfinity;
            // A user width gets a fixed minimum of 40; a reset restores the design minimum times
            // the current Scale, so a 50-pixel minimum recorded at Scale 1.25 (stored as 40) comes
            // back as 40 at Scale 1.
            original.Column.MinWidth = width is null ? original.DesignMinimum * Scale : 40;
            // Null restores the designed GridLength, so a star column becomes star again.
            original.Column.Width = width is { } value ? new(value) : original.Width;
        }

        private void Restore(int index, double? width)
        {
            // Mirrors SetWidth without clamping, because the value is either null or a width that
            // was clamped when stored.
            if (_shared is not null) _shared.Set(index, width);
            else
            {
                if (width is { } value) _userWidths[index] = value;
                else _userWidths.Remove(index);
                Apply(index, width);
            }
        }

        public void ResetColumn(int index) => Restore(index, null);

        public void ResetTable()
        {
            // Cancelling first matters: a cancel restores the pre-drag width, and doing it after
            // the loop would undo the reset of that column.
            CancelDrag();
            // In shared mode each reset goes through the session, so every enabled table in the
            // same ItemsControl also returns to designed widths.
            for (var i = 0; i < _originals.Length; i++) ResetColumn(i);
        }

        private void CancelDrag()
        {
            // Each cancelled grip raises DragCompleted and restores its earlier width; the fields
            // are then cleared even when no grip was dragging.
            foreach (var grip in _grips) if (grip.IsDragging) grip.CancelDrag();
            _dragIndex = -1; _dragRoot = null; _before = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Columns return to their designed widths before the grips are removed, so a disabled
            // table shows its designed layout.
            ResetTable();
            _disposed = true;
            Grid.Loaded -= Loaded;
            Grid.Unloaded -= Unloaded;
            foreach (var grip in _grips) Grid.Children.Remove(grip);
            _grips.Clear();
        }
    }
}
