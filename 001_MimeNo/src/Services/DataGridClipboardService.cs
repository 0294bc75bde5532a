/*
 * Adds copy, paste and Excel-export behaviour to any DataGrid that sets the attached Enabled
 * property. Enabling hooks three grid events, and the first Loaded event builds a context menu,
 * guarded by a private per-grid flag. Copy, the whole-table copy, the cell copy and the export all
 * read each value through GetColumnValue and format it through FormatForDisplay. For result-mask
 * columns, the grid's own copy output is replaced with the same values. Paste parses tab-separated
 * clipboard text, writes each field into the bound item by reflection along the column's binding
 * path, then commits, refreshes the grid and queues a recalculation on the window's MainViewModel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using MimeNo.ViewModels;
using MimeNo.Licensing;

namespace MimeNo.Services
{
    public static class DataGridClipboardService
    {
        /// <summary>
        /// Defaults to false; only a DataGrid reacts to it. WPF runs the change callback only when
        /// the effective value actually changes, so setting true twice cannot subscribe the
        /// handlers twice.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(DataGridClipboardService),
                new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Per-grid flag recording that the menu items were added. Loaded can fire again when a
        /// grid re-enters the tree, and without this flag each firing would append another full set
        /// of items.
        /// </summary>
        private static readonly DependencyProperty MenuInstalledProperty =
            DependencyProperty.RegisterAttached(
                "MenuInstalled",
                typeof(bool),
                typeof(DataGridClipboardService),
                new PropertyMetadata(false));

        public static bool GetEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnabledProperty);
        }

        public static void SetEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(EnabledProperty, value);
        }

        /// <summary>
        /// The handlers are static methods, so the same delegates are added on true and removed on
        /// false. Turning the property off detaches these three events only; the menu built on
        /// Loaded stays on the grid.
        /// </summary>
        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid)
                return;

            if ((bool)e.NewValue)
            {
                grid.Loaded      += Grid_Loaded;
                grid.PreviewKeyDown += Grid_PreviewKeyDown;
                grid.CopyingRowClipboardContent += Grid_CopyingRowClipboardContent;
            }
            else
            {
                grid.Loaded      -= Grid_Loaded;
                grid.PreviewKeyDown -= Grid_PreviewKeyDown;
                grid.CopyingRowClipboardContent -= Grid_CopyingRowClipboardContent;
            }
        }

        /// <summary>
        /// The menu is built on Loaded rather than when the property is set, so it sees any
        /// ContextMenu already assigned in markup before it is extended.
        /// </summary>
        private static void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DataGrid grid)
                return;
            if ((bool)grid.GetValue(MenuInstalledProperty))
                return;

            InstallContextMenu(grid);
            grid.SetValue(MenuInstalledProperty, true);
        }

        /// <summary>
        /// Extends an existing ContextMenu instead of replacing it. A separator is added first only
        /// when that menu already has items, so a grid without a menu does not start with a
        /// separator.
        /// </summary>
        private static void InstallContextMenu(DataGrid grid)
        {
            var menu = grid.ContextMenu ?? new ContextMenu();
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());

            var copyCell = new MenuItem { Header = "Copy selected row(s)\tCtrl+C" };
            copyCell.Click += (_, _) => CopySelection(grid);
            menu.Items.Add(copyCell);

            var copyCurrentCell = new MenuItem { Header = "Copy current cell" };
            copyCurrentCell.Click += (_, _) => CopyCurrentCell(grid);
            menu.Items.Add(copyCurrentCell);

            // Shared by the right-click handler, the opening handler, the Closed handler and the
            // tooltip item's Click. It holds the cell the menu was opened on, and each grid gets
            // its own copy through the closure.
            DataGridCell? tooltipCell = null;
            var copyTooltip = new MenuItem { Header = "Copy tooltip", Visibility = Visibility.Collapsed };
            copyTooltip.Click += (_, _) => CopyCalculationTooltip(grid, tooltipCell);
            menu.Items.Add(copyTooltip);

            // A right-click records the cell under the pointer. The original source can be an
            // inner text element, so FindAncestor climbs to the enclosing DataGridCell.
            grid.PreviewMouseRightButtonDown += (_, args) =>
                tooltipCell = FindAncestor<DataGridCell>(args.OriginalSource as DependencyObject);

            grid.ContextMenuOpening += (_, args) =>
            {
                // When the menu opens from the keyboard there was no right-click, so the cell is
                // looked up from the opening event's source instead. The item is shown and enabled
                // only when that cell has an explanation.
                tooltipCell ??= FindAncestor<DataGridCell>(args.OriginalSource as DependencyObject);
                bool hasTooltip = tooltipCell is not null && HasCalculationTooltip(tooltipCell);
                copyTooltip.Visibility = hasTooltip ? Visibility.Visible : Visibility.Collapsed;
                copyTooltip.IsEnabled = hasTooltip;
            };
            // Clearing on close stops a later keyboard-opened menu from reusing the cell from an
            // earlier right-click.
            menu.Closed += (_, _) => tooltipCell = null;

            var copyAll = new MenuItem { Header = "Copy whole table (with headers)" };
            copyAll.Click += (_, _) => CopyWholeTable(grid);
            menu.Items.Add(copyAll);

            var paste = new MenuItem { Header = "Paste into selected cell\tCtrl+V" };
            // CanPaste is checked again at click time because the clipboard or the current cell
            // may have changed since the menu opened.
            paste.Click += (_, _) => { if (CanPaste(grid)) Paste(grid); };
            menu.Items.Add(paste);

            menu.Items.Add(new Separator());

            var download = new MenuItem { Header = "Download displayed table to Excel…" };
            download.Click += (_, _) => DownloadTable(grid);
            menu.Items.Add(download);

            grid.ContextMenu = menu;
        }

        /// <summary>
        /// Handles Ctrl+V in the preview phase, before the grid's own key handling. The modifier
        /// test uses HasFlag, so combinations that include Ctrl, such as Ctrl+Shift+V, also match.
        /// </summary>
        private static void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not DataGrid grid || e.Key != Key.V || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return;

            // When a TextBox or ComboBox editor has focus, the key is left alone so paste works
            // normally inside the cell being edited.
            if (Keyboard.FocusedElement is TextBox or ComboBox)
                return;

            if (!CanPaste(grid))
                return;

            Paste(grid);
            // The event is marked handled only after a paste runs; in every other case Ctrl+V
            // keeps its normal routing.
            e.Handled = true;
        }

        /// <summary>
        /// Requires an editable grid, a current item, a current column and text on the clipboard.
        /// Any exception from the clipboard query counts as having nothing to paste.
        /// </summary>
        private static bool CanPaste(DataGrid grid)
        {
            if (grid.IsReadOnly || grid.CurrentItem is null || grid.CurrentColumn is null)
                return false;

            try
            {
                return Clipboard.ContainsText();
            }
            catch
            {
                return false;
            }
        }

        private static void CopySelection(DataGrid grid)
        {
            try
            {
                // Runs the grid's built-in Copy command, which copies the selection in the grid's
                // ClipboardCopyMode and raises CopyingRowClipboardContent. The handler below then
                // swaps in the masked values.
                ApplicationCommands.Copy.Execute(null, grid);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Copy failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void CopyCurrentCell(DataGrid grid)
        {
            try
            {
                if (grid.CurrentItem is null || grid.CurrentColumn is null)
                    return;

                // Uses the same value lookup and formatting as the whole-table copy, so the cell
                // text matches what export and table copy produce. A null value copies an empty
                // string.
                Clipboard.SetText(FormatForDisplay(GetColumnValue(grid, grid.CurrentColumn, grid.CurrentItem),
                    GetBinding(grid.CurrentColumn)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Copy failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static bool HasCalculationTooltip(DataGridCell cell) =>
            CellExplanationService.HasExplanation(cell);

        private static string CalculationTooltipText(DataGridCell cell) =>
            CellExplanationService.GetText(cell);

        private static void CopyCalculationTooltip(DataGrid grid, DataGridCell? cell)
        {
            try
            {
                // The cell is the one captured when the menu opened. When it has no explanation,
                // or its text is blank, nothing is copied and the clipboard is left unchanged.
                if (cell is null || !HasCalculationTooltip(cell))
                    return;
                var text = CalculationTooltipText(cell);
                if (string.IsNullOrWhiteSpace(text))
                    return;
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Copy tooltip failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies every data item, not just the selection, in view order across the visible
        /// columns. The first line is the headers, and each later line holds one item's formatted
        /// values separated by tabs.
        /// </summary>
        private static void CopyWholeTable(DataGrid grid)
        {
            try
            {
                var columns = DisplayedColumns(grid);
                var builder = new StringBuilder();
                builder.AppendLine(string.Join('\t', columns.Select(HeaderText)));
                foreach (var item in DataItems(grid))
                {
                    builder.AppendLine(string.Join('\t', columns.Select(c =>
                        EscapeClipboard(FormatForDisplay(GetColumnValue(grid, c, item), GetBinding(c))))));
                }
                // AppendLine leaves a line break after the last row, and it is trimmed off. For
                // example, one header row "A\tB" plus a row with values 1 and 2 becomes exactly
                // two lines with no trailing break.
                Clipboard.SetText(builder.ToString().TrimEnd('\r', '\n'));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Copy failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pastes a rectangular block with its top-left field at the current cell. Rows and columns
        /// that would fall past the last item or the last visible column are dropped, and no new
        /// rows are created.
        /// </summary>
        private static void Paste(DataGrid grid)
        {
            try
            {
                if (!CanPaste(grid))
                    return;

                var text = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text) || grid.CurrentItem is null || grid.CurrentColumn is null)
                    return;

                var rows = ParseClipboard(text);
                if (rows.Count == 0)
                    return;

                var columns = DisplayedColumns(grid);
                // Both indexes are positions in the displayed order. The row is matched by
                // reference against the filtered item list, so a current item outside that list
                // (such as the new-item placeholder) stops the paste.
                var startColumn = columns.FindIndex(c => c == grid.CurrentColumn);
                var items = DataItems(grid).ToList();
                var startRow = items.FindIndex(x => ReferenceEquals(x, grid.CurrentItem));
                if (startColumn < 0 || startRow < 0)
                    return;

                // A first clipboard row equal to the target headers is treated as a header line,
                // so a table copied with headers can be pasted back without writing header text
                // into the data.
                if (LooksLikeHeaderRow(rows[0], columns, startColumn))
                    rows.RemoveAt(0);

                int written = 0;
                // Example: with five visible columns, the current cell in column index 1 and a
                // six-field clipboard row, columnOffset runs 0 to 3 and writes indexes 1 to 4; the
                // last two fields are ignored.
                for (int rowOffset = 0; rowOffset < rows.Count && startRow + rowOffset < items.Count; rowOffset++)
                {
                    for (int columnOffset = 0; columnOffset < rows[rowOffset].Count && startColumn + columnOffset < columns.Count; columnOffset++)
                    {
                        var column = columns[startColumn + columnOffset];
                        // A read-only column, or one whose binding is OneWay, still uses up its
                        // clipboard field, so the fields after it stay aligned with their columns.
                        // MultiBinding columns get a OneWay binding from GetBinding and are
                        // skipped here.
                        if (column.IsReadOnly || GetBinding(column)?.Mode == BindingMode.OneWay)
                            continue;
                        // A conversion error throws out of both loops to the message box. Cells
                        // already set keep their new values, and the commit, refresh and
                        // recalculation below do not run.
                        if (SetColumnValue(column, items[startRow + rowOffset], rows[rowOffset][columnOffset]))
                            written++;
                    }
                }

                // Values were written straight to the items by reflection, so any pending cell or
                // row edit is committed first and then the items are refreshed so every row is
                // read again.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                grid.Items.Refresh();
                if (written > 0 &&
                    Window.GetWindow(grid)?.DataContext is MainViewModel vm)
                {
                    // Recalculation is queued on the dispatcher rather than called inline. It runs
                    // only when at least one field was written and the window's DataContext is a
                    // MainViewModel.
                    grid.Dispatcher.BeginInvoke(new Action(vm.Recalculate));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Paste failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void DownloadTable(DataGrid grid)
        {
            try
            {
                // The suggested file name includes the grid's Name when it has one, and
                // SafeFileName replaces any characters that are not allowed in file names.
                var defaultName = string.IsNullOrWhiteSpace(grid.Name)
                    ? "SCRCalculator-table.xlsx"
                    : $"SCRCalculator-{grid.Name}.xlsx";
                var dialog = new SaveFileDialog
                {
                    Filter = "Excel workbook (*.xlsx)|*.xlsx",
                    FileName = SafeFileName(defaultName),
                    Title = "Download displayed table"
                };
                // ShowDialog returns a nullable bool, so both a false and a null result mean
                // nothing is written.
                if (DialogText.Localized(dialog).ShowDialog(Window.GetWindow(grid)) != true)
                    return;

                var columns = DisplayedColumns(grid);
                using var workbook = new XLWorkbook();
                var sheet = workbook.Worksheets.Add("Table");
                // ClosedXML cells and columns are 1-based, so column index n goes to sheet column
                // n + 1 and the headers go in row 1.
                for (int column = 0; column < columns.Count; column++)
                    sheet.Cell(1, column + 1).Value = HeaderText(columns[column]);
                // Math.Max keeps the header range at least one cell wide, even when no column is
                // visible.
                var header = sheet.Range(1, 1, 1, Math.Max(1, columns.Count));
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#404040");
                header.Style.Font.FontColor = XLColor.White;
                header.Style.Font.Bold = true;

                int row = 2;
                foreach (var item in DataItems(grid))
                {
                    for (int column = 0; column < columns.Count; column++)
                    {
                        // The export writes raw typed values instead of formatted text, so Excel
                        // keeps numbers and dates as numbers and dates. The column number format
                        // supplies the display.
                        var value = GetColumnValue(grid, columns[column], item);
                        SetExcelValue(sheet.Cell(row, column + 1), value);
                        // The format depends only on the column, so this sets the same column-wide
                        // style once for every row.
                        ApplyExcelNumberFormat(sheet.Column(column + 1), GetBinding(columns[column]));
                    }
                    row++;
                }

                for (int column = 0; column < columns.Count; column++)
                {
                    // A column with a blank header and no binding is treated as a visual spacer:
                    // it is narrowed and shaded instead of sized to its contents.
                    bool spacer = string.IsNullOrWhiteSpace(HeaderText(columns[column])) && GetBinding(columns[column]) is null;
                    if (spacer)
                    {
                        sheet.Column(column + 1).Width = 5;
                        sheet.Column(column + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E2F3");
                    }
                    else
                    {
                        sheet.Column(column + 1).AdjustToContents();
                        // Auto-fitted widths are capped at 42 so one long text value cannot make a
                        // column very wide.
                        if (sheet.Column(column + 1).Width > 42) sheet.Column(column + 1).Width = 42;
                    }
                }

                sheet.SheetView.FreezeRows(1);
                // RangeUsed returns null when the sheet has no used cells, hence the null check
                // before styling.
                var used = sheet.RangeUsed();
                if (used is not null) used.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // These run on the finished sheet, after layout and before saving, so their
                // changes are part of the saved file.
                LicenceStamp.Apply(workbook);
                WorkbookTranslator.Translate(workbook);
                workbook.SaveAs(dialog.FileName);
                MessageBox.Show(
                    Window.GetWindow(grid),
                    $"Displayed table exported to:\n{dialog.FileName}",
                    "Export complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(grid),
                    ex.Message,
                    "Export failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only columns whose Visibility is Visible are included, so both Hidden and Collapsed
        /// columns are left out. Sorting by DisplayIndex follows the on-screen order after the user
        /// reorders columns, not the declaration order.
        /// </summary>
        private static List<DataGridColumn> DisplayedColumns(DataGrid grid) =>
            grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();

        /// <summary>
        /// Enumerates the grid's view in its current sort and filter order. Group objects and the
        /// new-item placeholder row are skipped, so only real data items remain.
        /// </summary>
        private static IEnumerable<object> DataItems(DataGrid grid) =>
            grid.Items.Cast<object>().Where(x => x is not CollectionViewGroup && x != CollectionView.NewItemPlaceholder);

        /// <summary>
        /// A non-string header, such as a content element, contributes its ToString text. A null
        /// header gives an empty string, which the spacer test relies on.
        /// </summary>
        private static string HeaderText(DataGridColumn column) => column.Header?.ToString() ?? string.Empty;

        /// <summary>
        /// Picks the binding whose Path and StringFormat drive reading, writing and formatting. A
        /// ClipboardContentBinding comes first; then a MultiBinding column; then a bound column's
        /// plain Binding; then, for a combo column, its SelectedItem, SelectedValue and Text
        /// bindings, in that order. Template columns get null.
        /// </summary>
        private static Binding? GetBinding(DataGridColumn column)
        {
            if (column.ClipboardContentBinding is Binding clipboardBinding)
                return clipboardBinding;
            if (column is DataGridBoundColumn { Binding: MultiBinding scrBinding })
            {
                // The MultiBinding is replaced by a new binding that has no Path and carries only
                // a format: P1 for the percentage converter, otherwise the MultiBinding's own
                // StringFormat. It is OneWay, so paste skips these columns.
                return new Binding
                {
                    Mode = BindingMode.OneWay,
                    StringFormat = scrBinding.Converter is ScrPercentageConverter
                        ? "P1"
                        : scrBinding.StringFormat
                };
            }
            return column switch
            {
                DataGridBoundColumn { Binding: Binding binding } => binding,
                DataGridComboBoxColumn combo => combo.SelectedItemBinding as Binding ??
                                                combo.SelectedValueBinding as Binding ??
                                                combo.TextBinding as Binding,
                _ => null
            };
        }

        /// <summary>
        /// True for the columns that GetColumnValue computes itself rather than read from a binding
        /// path. These are the same converter cases it handles.
        /// </summary>
        private static bool UsesResultMask(DataGridColumn column) =>
            column is DataGridBoundColumn { Binding: Binding { Converter: IcsResultValueConverter } } ||
            column is DataGridBoundColumn { Binding: MultiBinding { Converter: ScrResultValueConverter or ScrPercentageConverter } };

        // Copy/paste/export bypass the result mask unless we substitute the
        // displayed value here. Text columns are unaffected.
        private static void Grid_CopyingRowClipboardContent(
            object? sender,
            DataGridRowClipboardEventArgs args)
        {
            // The header row and unmasked columns keep the grid's own clipboard content. Only
            // masked cells are rebuilt, using the same value and format path as the menu copies.
            if (sender is not DataGrid grid || args.IsColumnHeadersRow)
                return;

            for (int index = 0; index < args.ClipboardRowContent.Count; index++)
            {
                var cell = args.ClipboardRowContent[index];
                if (!UsesResultMask(cell.Column))
                    continue;

                args.ClipboardRowContent[index] = new DataGridClipboardCellContent(
                    cell.Item,
                    cell.Column,
                    FormatForDisplay(
                        GetColumnValue(grid, cell.Column, cell.Item),
                        GetBinding(cell.Column)));
            }
        }

        /// <summary>
        /// Reads a cell's underlying value without going through the binding's converter.
        /// Result-mask columns are computed directly, and all other columns follow their binding
        /// Path by reflection.
        /// </summary>
        private static object? GetColumnValue(DataGrid grid, DataGridColumn column, object item)
        {
            if (column is DataGridBoundColumn { Binding: Binding
                { Converter: IcsResultValueConverter } binding })
            {
                // For this converter, the value path lives in ConverterParameter, not in the
                // binding Path. A non-string parameter yields null.
                return binding.ConverterParameter is not string parameterPath
                    ? null
                    : IcsValueDetails.Value(item, parameterPath);
            }

            if (column is DataGridBoundColumn { Binding: MultiBinding
                { Converter: ScrResultValueConverter or ScrPercentageConverter } multiBinding })
            {
                var viewModel = grid.DataContext as MainViewModel;
                // When the view model reports no result for the item, the value is null, which
                // formats to an empty string and clears the cell in the export.
                if (viewModel is null || !viewModel.HasScrResult(item))
                    return null;

                // The first binding of the MultiBinding is the numerator, and a missing path or a
                // non-finite double yields null. The value-converter case returns the numerator as
                // it is.
                if (multiBinding.Bindings.FirstOrDefault() is not Binding numeratorBinding ||
                    numeratorBinding.Path?.Path is not string numeratorPath)
                {
                    return null;
                }

                var numeratorValue = GetPathValue(item, numeratorPath);
                if (numeratorValue is not double numerator || !double.IsFinite(numerator))
                    return null;

                if (multiBinding.Converter is ScrResultValueConverter)
                    return numerator;
                if (multiBinding.Bindings.ElementAtOrDefault(1) is not Binding denominatorBinding ||
                    denominatorBinding.Path?.Path is not string denominatorPath)
                {
                    return null;
                }

                var denominatorValue = GetPathValue(item, denominatorPath);
                // A denominator that is missing, not finite or within 1e-12 of zero yields null
                // instead of a huge or infinite ratio.
                if (denominatorValue is not double denominator ||
                    !double.IsFinite(denominator) ||
                    Math.Abs(denominator) <= 0.000000000001d)
                {
                    return null;
                }

                // The ratio divides by the magnitude of the denominator, so its sign follows the
                // numerator. Example: numerator 30 and denominator -120 give 0.25, which the P1
                // format from GetBinding shows as 25.0% in en-US.
                var ratio = numerator / Math.Abs(denominator);
                return double.IsFinite(ratio) ? ratio : null;
            }

            var path = GetBinding(column)?.Path?.Path;
            return string.IsNullOrEmpty(path) ? null : GetPathValue(item, path);
        }

        /// <summary>
        /// Walks the segments from SplitPath using public instance properties only. A "[key]"
        /// segment calls a string-parameter indexer named Item with the key. Any missing property
        /// or indexer, or a null along the way, yields null.
        /// </summary>
        private static object? GetPathValue(object? current, string path)
        {
            if (current is null)
                return null;
            foreach (var segment in SplitPath(path))
            {
                if (current is null)
                    return null;
                if (segment.StartsWith('[') && segment.EndsWith(']'))
                {
                    var key = segment[1..^1];
                    current = current.GetType().GetProperty("Item", new[] { typeof(string) })?.GetValue(current, new object[] { key });
                }
                else
                {
                    current = current.GetType().GetProperty(segment, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(current);
                }
            }
            return current;
        }

        /// <summary>
        /// Returns false when the column has no binding path, which includes the format-only
        /// binding built for MultiBinding columns.
        /// </summary>
        private static bool SetColumnValue(DataGridColumn column, object item, string text)
        {
            var path = GetBinding(column)?.Path?.Path;
            if (string.IsNullOrEmpty(path))
                return false;

            return SetPathValue(item, path, text);
        }

        /// <summary>
        /// Every segment before the last must be a plain property; an indexer there makes the call
        /// return false. The last segment may be a property or a string indexer, and it must be
        /// writable. It returns true as soon as the value is set, even when the value did not
        /// change.
        /// </summary>
        private static bool SetPathValue(object root, string path, string text)
        {
            var segments = SplitPath(path).ToList();
            if (segments.Count == 0)
                return false;

            object? current = root;
            for (int i = 0; i < segments.Count - 1; i++)
            {
                if (current is null)
                    return false;
                var segment = segments[i];
                if (segment.StartsWith('[') && segment.EndsWith(']'))
                    return false;
                current = current.GetType().GetProperty(segment, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(current);
            }
            if (current is null)
                return false;

            var last = segments[^1];
            if (last.StartsWith('[') && last.EndsWith(']'))
            {
                var key = last[1..^1];
                var indexer = current.GetType().GetProperty("Item", new[] { typeof(string) });
                if (indexer is null || !indexer.CanWrite)
                    return false;
                // ConvertText can throw on bad input. The exception reaches Paste's message box,
                // and the target is left as it was.
                indexer.SetValue(current, ConvertText(text, indexer.PropertyType), new object[] { key });
                return true;
            }

            var property = current.GetType().GetProperty(last, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property is null || !property.CanWrite)
                return false;
            property.SetValue(current, ConvertText(text, property.PropertyType));
            return true;
        }

        /// <summary>
        /// Splits a binding path on dots outside brackets, and each bracketed part becomes a
        /// segment of its own with its brackets kept. Example: "Results[Total].Amount" gives
        /// "Results", "[Total]" and "Amount".
        /// </summary>
        private static IEnumerable<string> SplitPath(string path)
        {
            var sb = new StringBuilder();
            int bracketDepth = 0;
            foreach (var ch in path)
            {
                if (ch == '[')
                {
                    if (bracketDepth == 0 && sb.Length > 0)
                    {
                        yield return sb.ToString();
                        sb.Clear();
                    }
                    bracketDepth++;
                }
                if (ch == ']') bracketDepth--;
                if (ch == '.' && bracketDepth == 0)
                {
                    if (sb.Length > 0)
                    {
                        yield return sb.ToString();
                        sb.Clear();
                    }
                    continue;
                }
                sb.Append(ch);
            }
            if (sb.Length > 0)
                yield return sb.ToString();
        }

        /// <summary>
        /// Turns pasted text into the target type. Blank text gives null for nullable and reference
        /// types and the default value for other value types, so 0 or false. A string target gets
        /// the untrimmed text.
        /// </summary>
        private static object? ConvertText(string text, Type targetType)
        {
            var underlying = Nullable.GetUnderlyingType(targetType);
            var type = underlying ?? targetType;
            var trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                if (underlying is not null || !type.IsValueType)
                    return null;
                return Activator.CreateInstance(type);
            }
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
            {
                if (bool.TryParse(trimmed, out var boolean))
                    return boolean;
                // Besides what bool.TryParse accepts, only these exact spellings are mapped; any
                // other text throws.
                if (trimmed is "1" or "Y" or "YES" or "Yes" or "yes")
                    return true;
                if (trimmed is "0" or "N" or "NO" or "No" or "no")
                    return false;
                throw new FormatException($"'{text}' is not a valid TRUE/FALSE value.");
            }
            // The match is case-insensitive, and Enum.Parse also accepts the numeric value as
            // text.
            if (type.IsEnum)
                return Enum.Parse(type, trimmed, true);
            if (type == typeof(DateTime))
            {
                if (DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) ||
                    DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return date;
                throw new FormatException($"'{text}' is not a valid date.");
            }
            // A trailing percent sign is stripped for every type that reaches this point. The
            // value is divided by 100 only for floating-point and decimal targets, so "12.5%"
            // becomes 0.125.
            bool percent = trimmed.EndsWith('%');
            if (percent) trimmed = trimmed[..^1].Trim();
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                // The invariant culture, without thousands, is tried first so a dot decimal is never
                // read as grouping; then the current culture, whose NumberStyles.Any allows thousands
                // separators and currency symbols; then invariant with comma groups.
                if (!double.TryParse(trimmed, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number) &&
                    !double.TryParse(trimmed, NumberStyles.Any, CultureInfo.CurrentCulture, out number) &&
                    !double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                    throw new FormatException($"'{text}' is not a valid number.");
                if (percent) number /= 100d;
                // Decimal targets are parsed as double and then cast.
                return type == typeof(float)
                    ? (float)number
                    : type == typeof(decimal)
                        ? (decimal)number
                        : number;
            }
            // Any other type, such as int, is converted from the trimmed text using the current
            // culture.
            return Convert.ChangeType(trimmed, type, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Climbs from the element to the first ancestor of type T. Visuals use the visual parent,
        /// and other elements, such as a text Run, use the logical parent because they have no
        /// visual parent.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? origin) where T : DependencyObject
        {
            while (origin is not null)
            {
                if (origin is T match) return match;
                origin = origin is Visual || origin is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(origin)
                    : LogicalTreeHelper.GetParent(origin);
            }
            return null;
        }

        private static List<List<string>> ParseClipboard(string text)
        {
            // Line endings are normalised and trailing breaks are removed, so text ending with a
            // line break does not add an empty last row. Empty fields and blank lines in the
            // middle are kept as empty strings.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n')
                .Split('\n')
                .Select(line => line.Split('\t').ToList())
                .ToList();
        }

        /// <summary>
        /// Counts as a header row only if every field, trimmed and compared without case, equals
        /// the header of the column it would land in. A row wider than the remaining visible
        /// columns never counts.
        /// </summary>
        private static bool LooksLikeHeaderRow(List<string> row, List<DataGridColumn> columns, int startColumn)
        {
            if (row.Count == 0 || startColumn + row.Count > columns.Count)
                return false;
            for (int i = 0; i < row.Count; i++)
            {
                if (!string.Equals(row[i].Trim(), HeaderText(columns[startColumn + i]).Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        private static string EscapeClipboard(string text) =>
            // Tabs and newlines are column/row separators; neutralise them.
            text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>
        /// Applies the binding's StringFormat in the current culture. A bare specifier such as "N2"
        /// is wrapped as "{0:N2}", while a full pattern containing "{0" is used as it is. A format
        /// that throws falls back to the type-based cases below. A null value gives an empty
        /// string.
        /// </summary>
        private static string FormatForDisplay(object? value, Binding? binding)
        {
            if (value is null)
                return string.Empty;
            var format = binding?.StringFormat;
            if (!string.IsNullOrWhiteSpace(format))
            {
                try
                {
                    var pattern = format.Contains("{0", StringComparison.Ordinal) ? format : "{0:" + format + "}";
                    return string.Format(CultureInfo.CurrentCulture, pattern, value);
                }
                catch
                {
                    // Fall through to the general formatter.
                }
            }
            // Without a format, dates become yyyy-MM-dd, doubles use G15, floats use G9, and any
            // other value uses its culture-aware string.
            return value switch
            {
                DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                double d    => d.ToString("G15", CultureInfo.CurrentCulture),
                float f     => f.ToString("G9",  CultureInfo.CurrentCulture),
                decimal m   => m.ToString(CultureInfo.CurrentCulture),
                _           => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
            };
        }

        /// <summary>
        /// Sets a typed value so Excel stores numbers, dates and booleans natively. Enums are
        /// written as their names. Null clears only the contents, so the cell's style stays. Any
        /// other type is written as its culture-aware string.
        /// </summary>
        private static void SetExcelValue(IXLCell cell, object? value)
        {
            switch (value)
            {
                case null:
                    cell.Clear(XLClearOptions.Contents);
                    break;
                case string s:
                    cell.Value = s;
                    break;
                case bool b:
                    cell.Value = b;
                    break;
                case DateTime date:
                    cell.Value = date;
                    break;
                case byte b:
                    cell.Value = b;
                    break;
                case short s:
                    cell.Value = s;
                    break;
                case int i:
                    cell.Value = i;
                    break;
                case long l:
                    cell.Value = l;
                    break;
                case float f:
                    cell.Value = f;
                    break;
                case double d:
                    cell.Value = d;
                    break;
                case decimal m:
                    cell.Value = m;
                    break;
                case Enum e:
                    cell.Value = e.ToString();
                    break;
                default:
                    cell.Value = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Chooses the Excel format by whether the StringFormat contains a letter: P or p first,
        /// then N or n, then yyyy; when none matches, nothing is set. A P1 grid format therefore
        /// exports with two decimals as 0.00%.
        /// </summary>
        private static void ApplyExcelNumberFormat(IXLColumn column, Binding? binding)
        {
            var format = binding?.StringFormat ?? string.Empty;
            if (format.Contains('P', StringComparison.OrdinalIgnoreCase))
                column.Style.NumberFormat.Format = "0.00%";
            else if (format.Contains('N', StringComparison.OrdinalIgnoreCase))
                column.Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);-";
            else if (format.Contains("yyyy", StringComparison.OrdinalIgnoreCase))
                column.Style.DateFormat.Format = "yyyy-mm-dd";
        }

        private static string SafeFileName(string name)
        {
            // Each character that is invalid in a file name is replaced with '-', so the dialog
            // gets a usable default name.
            foreach (char ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '-');
            return name;
        }
    }
}
