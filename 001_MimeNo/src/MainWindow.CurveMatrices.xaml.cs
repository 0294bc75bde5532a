/*
 * Builds the wide curve grids for rate, ICS and inflation curves, and keeps the matching long
 * grids (one curve point per row) sorted. Each wide grid gets one read-only column per series key,
 * then one editable column per distinct tenor, bound two-way to an indexer on the row object.
 * After a cell edit the view model recalculates. After a long-grid row edit the matching wide grid
 * is rebuilt first, then the long grids are re-sorted, then the model recalculates. All of these
 * follow-up steps are queued at background dispatcher priority. CurveSortSequence drives the order
 * of both the rate-curve wide grid and the long grids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MimeNo.Engine.Ics;
using MimeNo.Help;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.ViewModels;

namespace MimeNo
{
    public partial class MainWindow : Window, IUserGuideHost
    {
        /// <summary>
        /// Each distinct regime, upper-cased currency, curve type and scenario becomes one row. The
        /// tenor columns are the union of tenors across all points, so every row gets a column for
        /// every tenor in the set.
        /// </summary>
        private void PopulateCurveMatrix(DataGrid grid, IEnumerable<CurvePoint> curves, string basisHeader)
        {
            if (grid == null) return;

            var curvePoints = curves.ToList();
            // Distinct tenors in ascending order. For example, points at 10, 1, 5 and 1 years give
            // the columns 1, 5 and 10.
            var tenors = curvePoints.Select(x => x.TenorYears).Distinct().OrderBy(x => x).ToList();
            // Upper-casing the currency merges "eur" and "EUR" points into one row.
            var rows = curvePoints
                .GroupBy(x => new { x.Regime, Currency = x.Currency.ToUpperInvariant(), x.CurveType, x.Scenario })
                .Select(g => new CurveSeriesMatrixRow(g.Key.Regime, g.Key.Currency, g.Key.CurveType, g.Key.Scenario, g))
                .ToList();

            IOrderedEnumerable<CurveSeriesMatrixRow>? ordered = null;
            // Tenor is skipped because it is a column axis here, not a row key.
            foreach (var key in CurveSortSequence().Where(x => !x.Equals("Tenor", StringComparison.OrdinalIgnoreCase)))
            {
                // Enum keys become zero-padded two-digit numbers, so an ordinal string comparison
                // keeps numeric order: 2 becomes "02" and sorts before "10", whereas unpadded "2"
                // would sort after "10". This holds for enum values 0 to 99.
                Func<CurveSeriesMatrixRow, string> keySelector = key switch
                {
                    "Currency" => x => x.Currency,
                    "CurveType" => x => ((int)x.CurveType).ToString("D2", CultureInfo.InvariantCulture),
                    "Scenario" => x => ((int)x.Scenario).ToString("D2", CultureInfo.InvariantCulture),
                    _ => x => ((int)x.Regime).ToString("D2", CultureInfo.InvariantCulture)
                };

                // The first key starts the ordering and each later key only breaks ties.
                ordered = ordered == null
                    ? rows.OrderBy(keySelector, StringComparer.OrdinalIgnoreCase)
                    : ordered.ThenBy(keySelector, StringComparer.OrdinalIgnoreCase);
            }

            // If the sequence held nothing but Tenor, no ordering was built, and the rows fall
            // back to regime order.
            var orderedRows = (ordered ?? rows.OrderBy(x => x.Regime)).ToList();
            grid.Columns.Clear();
            // The caller supplies the header for the regime column, so the same builder serves
            // grids that label that basis differently.
            grid.Columns.Add(ReadOnlyColumn(basisHeader, nameof(MimeNo.Models.CurveSeriesMatrixRow.Regime), 105));
            grid.Columns.Add(ReadOnlyColumn("Currency", nameof(MimeNo.Models.CurveSeriesMatrixRow.Currency), 80));
            grid.Columns.Add(ReadOnlyColumn("Curve type", nameof(MimeNo.Models.CurveSeriesMatrixRow.CurveType), 115));
            grid.Columns.Add(ReadOnlyColumn("Scenario", nameof(MimeNo.Models.CurveSeriesMatrixRow.Scenario), 90));

            foreach (var tenor in tenors)
            {
                // The binding path uses the same TenorKey that the row indexer is keyed by. The
                // header shows up to two decimals, so 0.5 gives "0.5y (%)" and 10 gives "10y (%)";
                // cells show four decimals.
                var key = CurveSeriesMatrixRow.TenorKey(tenor);
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{tenor:0.##}y (%)",
                    Binding = new Binding($"[{key}]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                        StringFormat = "0.0000"
                    },
                    Width = 78
                });
            }

            // ItemsSource is assigned only after the column set is complete.
            grid.ItemsSource = orderedRows;
        }

        /// <summary>
        /// A new CollectionViewSource is created on each call, and the filter is attached to its
        /// view over _vm.Curves. Only points accepted by the include predicate appear in the grid.
        /// </summary>
        private void BindCurveLongGrid(DataGrid grid, Func<CurvePoint, bool> include)
        {
            if (grid == null) return;
            var view = new CollectionViewSource { Source = _vm.Curves };
            view.Filter += (_, e) => e.Accepted = e.Item is CurvePoint p && include(p);
            grid.ItemsSource = view.View;
        }

        private void ApplyCurveLongSort()
        {
            ApplyCurveLongSort(CurveLongGrid);
            ApplyCurveLongSort(AlvirioCurveLongGrid);
            ApplyIcsCurveLongSort();
        }

        /// <summary>
        /// When ItemsSource is already a collection view, such as the filtered view from
        /// BindCurveLongGrid, GetDefaultView returns that view. DeferRefresh makes the clear and
        /// every added description produce a single refresh at the end of the using block. Unlike
        /// the wide grid, Tenor is a sort key here, and any unrecognised key falls back to Regime.
        /// </summary>
        private void ApplyCurveLongSort(DataGrid grid)
        {
            if (grid?.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (!view.CanSort) return;
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                foreach (var key in CurveSortSequence())
                {
                    view.SortDescriptions.Add(new SortDescription(key switch
                    {
                        "Currency" => nameof(CurvePoint.Currency),
                        "CurveType" => nameof(CurvePoint.CurveType),
                        "Scenario" => nameof(CurvePoint.Scenario),
                        "Tenor" => nameof(CurvePoint.TenorYears),
                        _ => nameof(CurvePoint.Regime)
                    }, ListSortDirection.Ascending));
                }
            }
        }

        /// <summary>
        /// Column for the series-key fields, which identify a row and are not edited.
        /// </summary>
        private static DataGridTextColumn ReadOnlyColumn(string header, string path, double width)
            => new()
            {
                Header = header,
                Binding = new Binding(path),
                IsReadOnly = true,
                Width = width
            };

        /// <summary>
        /// Recalculate is queued rather than called directly, because CellEditEnding fires before
        /// the edited value is pushed to its source. Running it at background priority lets the
        /// commit finish first.
        /// </summary>
        private void CurveMatrixGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(_vm.Recalculate), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Order matters here. The wide grid is rebuilt from the committed points, the long grids
        /// are re-sorted so the edited row moves into place, and only then does the model
        /// recalculate.
        /// </summary>
        private void CurveLongGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RebuildCurveMatrix();
                ApplyCurveLongSort();
                _vm.Recalculate();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// ICS rows are keyed by trimmed, upper-cased currency, curve type, bucket and the curve
        /// set id after IcsCurveSet.NormalizeId. Points whose ids normalise to the same value
        /// therefore share a row. Row order is fixed rather than taken from CurveSortSequence.
        /// </summary>
        private void PopulateIcsCurveMatrix()
        {
            if (IcsCurveMatrixGrid == null) return;

            var tenors = _vm.IcsCurves.Select(x => x.TenorYears).Distinct().OrderBy(x => x).ToList();
            var rows = _vm.IcsCurves
                .GroupBy(x => new
                {
                    Currency = x.Currency.Trim().ToUpperInvariant(),
                    x.CurveType,
                    x.Bucket,
                    CurveSetId = IcsCurveSet.NormalizeId(x.CurveSetId)
                })
                .OrderBy(g => g.Key.Currency)
                .ThenBy(g => g.Key.CurveType)
                .ThenBy(g => g.Key.Bucket)
                .ThenBy(g => g.Key.CurveSetId)
                .Select(g => new IcsCurveSeriesMatrixRow(
                    g.Key.Currency,
                    g.Key.CurveType,
                    g.Key.Bucket,
                    g.Key.CurveSetId,
                    g))
                .ToList();

            IcsCurveMatrixGrid.Columns.Clear();
            IcsCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Currency", nameof(IcsCurveSeriesMatrixRow.Currency), 80));
            IcsCurveMatrixGrid.Columns.Add(ReadOnlyColumn("ICS curve type", nameof(IcsCurveSeriesMatrixRow.CurveType), 145));
            IcsCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Liability bucket", nameof(IcsCurveSeriesMatrixRow.Bucket), 115));
            IcsCurveMatrixGrid.Columns.Add(ReadOnlyColumn("External curve set", nameof(IcsCurveSeriesMatrixRow.CurveSetId), 165));

            foreach (var tenor in tenors)
            {
                // The shared TenorKey keeps ICS column paths in the same form as the rate-curve
                // grid.
                var key = CurveSeriesMatrixRow.TenorKey(tenor);
                IcsCurveMatrixGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{tenor:0.##}y (%)",
                    Binding = new Binding($"[{key}]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                        StringFormat = "0.0000"
                    },
                    Width = 78
                });
            }

            IcsCurveMatrixGrid.ItemsSource = rows;
        }

        /// <summary>
        /// The ICS long grid always sorts by the same five keys, ascending, ending with tenor.
        /// </summary>
        private void ApplyIcsCurveLongSort()
        {
            if (IcsCurveLongGrid?.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(IcsCurveLongGrid.ItemsSource);
            if (!view.CanSort) return;
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                foreach (var key in new[] { nameof(IcsCurvePoint.Currency), nameof(IcsCurvePoint.CurveType), nameof(IcsCurvePoint.Bucket), nameof(IcsCurvePoint.CurveSetId), nameof(IcsCurvePoint.TenorYears) })
                    view.SortDescriptions.Add(new SortDescription(key, ListSortDirection.Ascending));
            }
        }

        private void IcsCurveMatrixGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(_vm.Recalculate), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Same deferred sequence as the rate-curve long grid, applied to the ICS grids.
        /// </summary>
        private void IcsCurveLongGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PopulateIcsCurveMatrix();
                ApplyIcsCurveLongSort();
                _vm.Recalculate();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshInflationCurveMatrix_Click(object sender, RoutedEventArgs e) => RebuildInflationCurveMatrix();

        /// <summary>
        /// Inflation rows are keyed by regime, upper-cased currency, upper-cased index type and
        /// scenario.
        /// </summary>
        private void RebuildInflationCurveMatrix()
        {
            if (InflationCurveMatrixGrid == null) return;

            var tenors = _vm.InflationCurves.Select(x => x.TenorYears).Distinct().OrderBy(x => x).ToList();
            // Maps each standard scenario name, ignoring case, to its position in
            // CashflowScenarios.Standard. ToDictionary requires those names to be distinct
            // ignoring case.
            var scenarioRank = CashflowScenarios.Standard
                .Select((x, i) => new { x, i })
                .ToDictionary(x => x.x, x => x.i, StringComparer.OrdinalIgnoreCase);

            var rows = _vm.InflationCurves
                .GroupBy(x => new { x.Regime, Currency = x.Currency.ToUpperInvariant(), Index = x.IndexType.ToUpperInvariant(), x.Scenario })
                .OrderBy(g => g.Key.Regime)
                .ThenBy(g => g.Key.Currency)
                .ThenBy(g => g.Key.Index)
                .ThenBy(g => scenarioRank.TryGetValue(g.Key.Scenario, out var i) ? i : int.MaxValue)
                .ThenBy(g => g.Key.Scenario)
                .Select(g => new InflationCurveSeriesMatrixRow(g.Key.Regime, g.Key.Currency, g.Key.Index, g.Key.Scenario, g))
                .ToList();

            InflationCurveMatrixGrid.Columns.Clear();
            InflationCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Regime", nameof(InflationCurveSeriesMatrixRow.Regime), 105));
            InflationCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Currency", nameof(InflationCurveSeriesMatrixRow.Currency), 80));
            InflationCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Index", nameof(InflationCurveSeriesMatrixRow.IndexType), 80));
            InflationCurveMatrixGrid.Columns.Add(ReadOnlyColumn("Scenario", nameof(InflationCurveSeriesMatrixRow.Scenario), 120));

            foreach (var tenor in tenors)
            {
                var key = CurveSeriesMatrixRow.TenorKey(tenor);
                InflationCurveMatrixGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{tenor:0.##}y (%)",
                    Binding = new Binding($"[{key}]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                        StringFormat = "0.0000"
                    },
                    Width = 78
                });
            }

            InflationCurveMatrixGrid.ItemsSource = rows;
        }

        private void InflationCurveMatrixGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(_vm.Recalculate), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the inflation wide grid and recalculates, without re-sorting any long grid.
        /// </summary>
        private void InflationCurveLongGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RebuildInflationCurveMatrix();
                _vm.Recalculate();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The inflation input grid has no derived wide grid, so a committed row only triggers the
        /// deferred recalculation.
        /// </summary>
        private void InflationInputGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(_vm.Recalculate), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshCashflowMatrix_Click(object sender, RoutedEventArgs e) => RebuildCashflowMatrix();

        /// <summary>
        /// True only when the scenario name is "InterestUp" or "InterestDown", compared ignoring
        /// case.
        /// </summary>
        private static bool IsSolvencyIiSpecificCashflow(ExplicitCashflowInput input)
            => input.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
               || input.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase);
    }
}
