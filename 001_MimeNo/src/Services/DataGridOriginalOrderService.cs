/*
 * Adds an opt-in "#" column that numbers each row by the order in which its item first appeared in
 * the grid's ItemsSource. Setting the attached Enabled property hooks the grid's Loaded event, and
 * each load creates or reuses a GridState. The first load inserts the index column and subscribes
 * to sorting. The sequence numbers are kept per item reference and rebuilt whenever the
 * ItemsSource instance changes or the source raises a Reset. Clicking the "#" header replaces any
 * sort with a comparer over those numbers, and sorting any other column removes that comparer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MimeNo.Services;

public static class DataGridOriginalOrderService
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(DataGridOriginalOrderService),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly ConditionalWeakTable<DataGrid, GridState> States = new();

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Loaded can fire several times; Attach is written to run repeatedly, and the IsLoaded
        // check covers grids enabled after they are already on screen.
        if ((bool)e.NewValue)
        {
            grid.Loaded += Grid_Loaded;
            if (grid.IsLoaded) Attach(grid);
        }
        else
        {
            grid.Loaded -= Grid_Loaded;
            if (States.TryGetValue(grid, out var state)) state.Detach();
        }
    }

    private static void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid grid) Attach(grid);
    }

    private static void Attach(DataGrid grid)
    {
        States.GetValue(grid, static g => new GridState(g)).Attach();
    }

    private sealed class GridState
    {
        private readonly DataGrid _grid;
        private object? _itemsSource;
        private INotifyCollectionChanged? _observableSource;
        private bool _attached;
        /// <summary>
        /// Keyed by reference, so items that override Equals still get separate numbers, and the
        /// same instance listed twice keeps its first number.
        /// </summary>
        private readonly Dictionary<object, long> _sequence =
            new(ReferenceEqualityComparer.Instance);
        private long _nextSequence = 1;

        public GridState(DataGrid grid) => _grid = grid;

        public DataGridTextColumn? IndexColumn { get; private set; }

        public void Attach()
        {
            // The guard keeps repeated Loaded events from inserting a second index column, while
            // the source check below still runs every time.
            if (!_attached)
            {
                IndexColumn = BuildIndexColumn();
                _grid.Columns.Insert(0, IndexColumn);
                _grid.Sorting += Grid_Sorting;
                _attached = true;
            }
            EnsureCurrentSource();
        }

        public void Detach()
        {
            if (!_attached) return;
            _grid.Sorting -= Grid_Sorting;
            if (_grid.Columns.Contains(IndexColumn)) _grid.Columns.Remove(IndexColumn);
            UnsubscribeSource();
            _attached = false;
        }

        /// <summary>
        /// Items not seen before get the next number on demand; null maps to 0 and so sorts before
        /// every real item.
        /// </summary>
        public long SequenceFor(object? item)
        {
            EnsureCurrentSource();
            if (item is null) return 0;
            if (!_sequence.TryGetValue(item, out var sequence))
            {
                sequence = _nextSequence++;
                _sequence[item] = sequence;
            }
            return sequence;
        }

        public void EnsureCurrentSource()
        {
            var source = _grid.ItemsSource;
            // Sequence numbers are reset only when a different source object is assigned; content
            // changes come through CollectionChanged instead.
            if (ReferenceEquals(_itemsSource, source)) return;

            UnsubscribeSource();
            _itemsSource = source;
            _sequence.Clear();
            _nextSequence = 1;
            if (source is not null)
                foreach (var item in source)
                    if (item is not null && !_sequence.ContainsKey(item)) _sequence[item] = _nextSequence++;

            if (source is INotifyCollectionChanged observable)
            {
                _observableSource = observable;
                _observableSource.CollectionChanged += Source_CollectionChanged;
            }
        }

        /// <summary>
        /// Reset renumbers from 1 in current enumeration order. Other actions only number newly
        /// added items, so removals leave gaps and moved items keep their numbers.
        /// </summary>
        private void Source_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var source = _grid.ItemsSource;
                _sequence.Clear();
                _nextSequence = 1;
                if (source is not null)
                    foreach (var item in source)
                        if (item is not null && !_sequence.ContainsKey(item)) _sequence[item] = _nextSequence++;
                return;
            }
            if (e.NewItems is not null)
                foreach (var item in e.NewItems)
                    if (item is not null && !_sequence.ContainsKey(item)) _sequence[item] = _nextSequence++;
        }

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            EnsureCurrentSource();
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_grid.ItemsSource);
            if (ReferenceEquals(e.Column, IndexColumn))
            {
                // Handling the event stops the DataGrid's own sort, so this code must clear the
                // other columns' sort arrows and the view's sort descriptions itself.
                e.Handled = true;
                foreach (var column in _grid.Columns) column.SortDirection = null;
                view.SortDescriptions.Clear();
                // Only a ListCollectionView accepts a custom comparer; other views are just
                // refreshed without being ordered by sequence.
                if (view is ListCollectionView listView)
                    listView.CustomSort = new OriginalSequenceComparer(this);
                else
                    view.Refresh();
                IndexColumn!.SortDirection = ListSortDirection.Ascending;
            }
            else if (view is ListCollectionView listView && listView.CustomSort is OriginalSequenceComparer)
            {
                listView.CustomSort = null;
            }
        }

        private static DataGridTextColumn BuildIndexColumn()
        {
            var multi = new MultiBinding { Mode = BindingMode.OneWay, Converter = OriginalSequenceConverter.Instance };
            multi.Bindings.Add(new Binding("."));
            // The second binding finds the host DataGrid so the converter can look up that grid's
            // state.
            multi.Bindings.Add(new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) });
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            return new DataGridTextColumn
            {
                Header = "#",
                Binding = multi,
                Width = new DataGridLength(44),
                MinWidth = 36,
                MaxWidth = 60,
                IsReadOnly = true,
                CanUserSort = true,
                ElementStyle = style
            };
        }

        private void UnsubscribeSource()
        {
            if (_observableSource is not null)
                _observableSource.CollectionChanged -= Source_CollectionChanged;
            _observableSource = null;
            // Clearing the remembered source makes the next EnsureCurrentSource treat the source
            // as new and renumber it, for example after a detach followed by an attach.
            _itemsSource = null;
        }
    }

    private sealed class OriginalSequenceComparer : IComparer
    {
        private GridState state;

        public OriginalSequenceComparer(GridState state) => this.state = state;

        public int Compare(object? x, object? y)
            => state.SequenceFor(x).CompareTo(state.SequenceFor(y));
    }

    private sealed class OriginalSequenceConverter : IMultiValueConverter
    {
        public static readonly OriginalSequenceConverter Instance = new();
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Shows nothing when there is no item, no host grid, or no state for the grid;
            // values[1] is the DataGrid supplied by the ancestor binding.
            if (values.Length < 2 || values[0] is null || values[1] is not DataGrid grid) return string.Empty;
            return States.TryGetValue(grid, out var state)
                ? state.SequenceFor(values[0]).ToString(CultureInfo.CurrentCulture)
                : string.Empty;
        }
        /// <summary>
        /// The index binding is OneWay, so this is never used to write values back.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException("Original-order index is display-only.");
    }
}
