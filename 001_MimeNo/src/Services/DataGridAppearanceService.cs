/*
 * Turns the Enabled attached property into a live hook: when it is set true on a DataGrid, the
 * grid is restyled now and again on each Loaded or column-collection change. Restyling copies the
 * application's AppFontSize and AppFontFamily onto the grid and its text columns, swaps default
 * check-box styles for the app's, then hands the grid to DataGridLayoutService. A weak table keeps
 * one subscription per grid, and a list of weak references lets RefreshAllRegisteredGrids reach
 * every registered grid on its own dispatcher.
 */
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Services
{
    public static class DataGridAppearanceService
    {
        private static readonly ConditionalWeakTable<DataGrid, Subscription> Subscriptions = new();
        /// <summary>
        /// Entries stay when a grid is disabled and are dropped only once the grid is collected;
        /// Refresh rechecks Enabled, so disabled grids are left as they are.
        /// </summary>
        private static readonly List<WeakReference<DataGrid>> RegisteredGrids = new();

        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(DataGridAppearanceService),
                new PropertyMetadata(false, EnabledChanged));

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        private static void EnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid) return;

            if (e.NewValue is true)
            {
                // Guards against subscribing twice when true is set again, while the grid is still
                // restyled each time.
                if (!Subscriptions.TryGetValue(grid, out _))
                {
                    Subscriptions.Add(grid, new Subscription(grid));
                    lock (RegisteredGrids) RegisteredGrids.Add(new WeakReference<DataGrid>(grid));
                }
                Apply(grid);
            }
            else if (Subscriptions.TryGetValue(grid, out var subscription))
            {
                // Unhooks the events only; the grid keeps whatever fonts and styles were last
                // applied.
                subscription.Dispose();
                Subscriptions.Remove(grid);
            }
        }

        public static void RefreshAllRegisteredGrids()
        {
            // Walks backwards so RemoveAt on a collected entry does not shift the entries still to
            // visit; the lock matches the one taken while registering.
            lock (RegisteredGrids)
            for (int i = RegisteredGrids.Count - 1; i >= 0; i--)
            {
                if (!RegisteredGrids[i].TryGetTarget(out var grid))
                {
                    RegisteredGrids.RemoveAt(i);
                    continue;
                }

                // A grid owned by another thread is refreshed asynchronously through its
                // dispatcher, and skipped if that dispatcher is shutting down.
                if (grid.Dispatcher.CheckAccess())
                    Refresh(grid);
                else if (!grid.Dispatcher.HasShutdownStarted)
                    grid.Dispatcher.BeginInvoke(() => Refresh(grid));
            }
        }

        private static void Refresh(DataGrid grid)
        {
            if (GetEnabled(grid)) Apply(grid);
        }

        private static void Apply(DataGrid grid)
        {
            var resources = Application.Current?.Resources;
            if (resources is not null)
            {
                // A missing or non-double resource falls back to the grid's current value, so that
                // setting is left unchanged.
                double fontSize = resources["AppFontSize"] is double size
                    ? size
                    : grid.FontSize;
                var fontFamily = resources["AppFontFamily"] as System.Windows.Media.FontFamily
                    ?? grid.FontFamily;
                grid.FontSize = fontSize;
                grid.FontFamily = fontFamily;

                foreach (var column in grid.Columns)
                {
                    if (column is DataGridCheckBoxColumn checkBoxColumn)
                    {
                        // Only a null or WPF default style is replaced, so a style set on the
                        // column itself survives; if the app style is not found, the current style
                        // is kept.
                        if (checkBoxColumn.ElementStyle == null || checkBoxColumn.ElementStyle == DataGridCheckBoxColumn.DefaultElementStyle)
                        {
                            checkBoxColumn.ElementStyle = Application.Current?.TryFindResource("DataGridCheckBoxElementStyle") as Style ?? checkBoxColumn.ElementStyle;
                        }

                        if (checkBoxColumn.EditingElementStyle == null || checkBoxColumn.EditingElementStyle == DataGridCheckBoxColumn.DefaultEditingElementStyle)
                        {
                            checkBoxColumn.EditingElementStyle = Application.Current?.TryFindResource("DataGridCheckBoxEditingElementStyle") as Style ?? checkBoxColumn.EditingElementStyle;
                        }
                    }
                    else if (column is DataGridTextColumn textColumn)
                    {
                        textColumn.FontSize = fontSize;
                        textColumn.FontFamily = fontFamily;
                    }
                }
            }

            // Runs even without an Application, so layout is applied whether or not fonts were.
            DataGridLayoutService.Apply(grid);
        }

        private sealed class Subscription : IDisposable
        {
            private readonly DataGrid _grid;
            private bool _disposed;

            /// <summary>
            /// The events hold this object and it holds the grid; ConditionalWeakTable still lets
            /// both be collected together with the grid.
            /// </summary>
            public Subscription(DataGrid grid)
            {
                _grid = grid;
                _grid.Loaded += GridLoaded;
                _grid.Columns.CollectionChanged += ColumnsChanged;
            }

            private void GridLoaded(object sender, RoutedEventArgs e) => Apply(_grid);

            private void ColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Apply(_grid);

            public void Dispose()
            {
                // Makes repeated Dispose calls harmless, so handlers are removed once.
                if (_disposed) return;
                _disposed = true;
                _grid.Loaded -= GridLoaded;
                _grid.Columns.CollectionChanged -= ColumnsChanged;
            }
        }
    }
}
