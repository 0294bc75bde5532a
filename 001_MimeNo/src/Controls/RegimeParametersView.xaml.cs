using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MimeNo.Services;

namespace MimeNo.Controls;

/// <summary>
/// The live editing grid behind the regime parameter tabs. A settings section is shown with fixed columns;
/// every other section generates its columns from the properties of its rows.
///
/// Live editing: editing a cell, deleting a row or finishing an added row raises <see cref="Edited"/>, and the
/// host recalculates. Edited fires once, after the edit has committed and only when a value really changed.
/// </summary>
public partial class RegimeParametersView : UserControl
{
    /// <summary>The regime sections to show, in tab order (<see cref="ObservableCollection{T}"/> of <see cref="RegimeParameterSection"/>).</summary>
    public static readonly DependencyProperty SectionsProperty =
        DependencyProperty.Register(nameof(Sections), typeof(IEnumerable), typeof(RegimeParametersView),
            new PropertyMetadata(null, (d, _) => ((RegimeParametersView)d).Refresh()));

    private readonly SettingEditorSelector _settingEditors;
    private RegimeParameterSection? _current;
    private INotifyCollectionChanged? _watchedRows;
    private object? _newItem;
    private bool _rowChanged;
    private bool _editedQueued;

    public RegimeParametersView()
    {
        InitializeComponent();
        _settingEditors = new SettingEditorSelector(
            (DataTemplate)Resources["SettingTextEditor"]!,
            (DataTemplate)Resources["SettingChoiceEditor"]!);
    }

    public IEnumerable? Sections
    {
        get => (IEnumerable?)GetValue(SectionsProperty);
        set => SetValue(SectionsProperty, value);
    }

    /// <summary>
    /// Fires when the regime parameters were validly edited: a committed cell change, a deleted row or a
    /// finished added row. Not on every intermediate change, and not twice for one committed value.
    /// </summary>
    public event EventHandler? Edited;

    /// <summary>The tab currently shown, or null when the run has no regime parameters.</summary>
    public RegimeParameterSection? CurrentSection => _current;

    /// <summary>Ends an edit still in progress so its row is validated before the run is saved.</summary>
    public void CommitPendingEdit()
    {
        // If the row does not validate, the edit is thrown away rather than left open, so the grid
        // never stays in editing mode with an invalid row.
        if (!SectionGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            SectionGrid.CancelEdit(DataGridEditingUnit.Row);
        }
    }

    /// <summary>Ends a pending edit when the view is hidden.</summary>
    private void View_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only hiding commits; showing the view again has no pending edit to end.
        if (e.NewValue is bool visible && !visible)
        {
            CommitPendingEdit();
        }
    }

    /// <summary>Rebuilds the tab list, keeping the selection when its regime is still there.</summary>
    private void Refresh()
    {
        // The rows being swapped out must not recalculate again.
        CommitPendingEdit();
        var previous = _current?.Title;

        // Anything in Sections that is not a RegimeParameterSection is ignored, and a null
        // Sections gives an empty tab list.
        var populated = Sections?.OfType<RegimeParameterSection>().ToList() ?? new List<RegimeParameterSection>();
        // A settings section is always listed, as is one that accepts new rows, so its first row
        // can still be added while it is empty.
        var visible = ShowEmptyCheckBox.IsChecked == true
            ? populated
            : populated.Where(s => s.Kind == RegimeParameterSectionKind.Settings || !s.IsEmpty || s.CanAddRows).ToList();
        SectionList.ItemsSource = visible;
        // Regimes are matched by title, so a rebuilt list of new section objects keeps the same
        // tab selected; otherwise the first tab is taken.
        var selected = visible.FirstOrDefault(s => s.Title == previous) ?? visible.FirstOrDefault();
        if (SectionList.SelectedItem == selected)
        {
            // SelectionChanged would not fire to load the tab again.
            Show(selected);
        }
        else
        {
            SectionList.SelectedItem = selected;
        }
        // With no tab selected, either branch above may not have cleared the grid, so the empty
        // state is shown explicitly.
        if (selected == null)
        {
            Show(null);
        }
    }

    private void ShowEmpty_Changed(object sender, RoutedEventArgs e) => Refresh();

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Show(SectionList.SelectedItem as RegimeParameterSection);

    private void Show(RegimeParameterSection? section)
    {
        // Commits before unhooking, so a pending edit on the outgoing rows is still reported
        // against them.
        CommitPendingEdit();
        if (_watchedRows != null)
        {
            _watchedRows.CollectionChanged -= Rows_CollectionChanged;
        }
        // Per-tab edit state is reset so a new-row marker or changed flag never carries over to
        // another section.
        _watchedRows = null;
        _newItem = null;
        _rowChanged = false;
        _current = section;

        // ItemsSource is cleared before the columns so the grid does not regenerate columns for
        // the old rows.
        SectionGrid.ItemsSource = null;
        SectionGrid.Columns.Clear();
        // Auto-generation is switched on only after the columns are cleared and only for
        // non-settings sections; the settings columns are fixed.
        SectionGrid.AutoGenerateColumns = false;
        if (section == null)
        {
            SectionTitle.Text = string.Empty;
            SectionDescription.Text = "This regime has no parameters in the current run.";
            SectionHint.Text = string.Empty;
            return;
        }

        SectionTitle.Text = section.Title;
        SectionDescription.Text = section.Description;
        SectionHint.Text = !section.Editable
            ? "Read only: the result of the last calculation."
            : section.CanAddRows
                ? "Edit a cell, add a row in the last line, or select rows and press Delete. The run is recalculated after each change; save the run to keep it. Esc cancels an edit."
                : "Edit a cell to change the input; the run is recalculated after each change. Save the run to keep it. Esc cancels an edit.";

        SectionGrid.IsReadOnly = !section.Editable;
        SectionGrid.CanUserAddRows = section.CanAddRows;
        // Deleting is allowed exactly where adding is, so a read-only-shaped section never loses
        // rows.
        SectionGrid.CanUserDeleteRows = section.CanAddRows;
        if (section.Kind == RegimeParameterSectionKind.Settings)
        {
            AddSettingColumns();
        }
        else
        {
            SectionGrid.AutoGenerateColumns = true;
        }
        SectionGrid.ItemsSource = section.Rows;
        if (section.Rows is INotifyCollectionChanged watched)
        {
            _watchedRows = watched;
            watched.CollectionChanged += Rows_CollectionChanged;
        }
    }

    /// <summary>A settings list is one row per input; its value column's editor is either a text box or a drop-down.</summary>
    private void AddSettingColumns()
    {
        SectionGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Setting",
            Binding = new Binding(nameof(RegimeSettingRow.Setting)),
            IsReadOnly = true,
            Width = 240,
        });
        SectionGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Value",
            CellTemplate = (DataTemplate)Resources["SettingValueTemplate"]!,
            CellEditingTemplateSelector = _settingEditors,
            SortMemberPath = nameof(RegimeSettingRow.Value),
            Width = 260,
        });
        SectionGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Type",
            Binding = new Binding(nameof(RegimeSettingRow.TypeName)),
            IsReadOnly = true,
            Width = 150,
        });
        SectionGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Input name",
            Binding = new Binding(nameof(RegimeSettingRow.Key)),
            IsReadOnly = true,
            Width = 220,
        });
    }

    private void SectionGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var section = _current;
        // Complex types and properties marked JsonIgnore get no column.
        if (section == null ||
            !RegimeParameterCatalog.IsSimple(e.PropertyType) ||
            (e.PropertyDescriptor as PropertyDescriptor)?.Attributes[typeof(JsonIgnoreAttribute)] is JsonIgnoreAttribute)
        {
            e.Cancel = true;
            return;
        }

        var name = RegimeParameterCatalog.Humanize(e.PropertyName);
        // A column is read-only when the section is, or when its property has no setter.
        var readOnly = !section.Editable || (e.PropertyDescriptor as PropertyDescriptor)?.IsReadOnly == true;
        if (section.Choices.TryGetValue(e.PropertyName, out var choices))
        {
            e.Column = ChoiceColumn(name, e.PropertyName, choices, readOnly);
            return;
        }

        // A value that does not parse is an error the grid marks on the cell.
        e.Column.Header = name;
        e.Column.IsReadOnly = readOnly;
        e.Column.SortMemberPath = e.PropertyName;
        // Nullable types are unwrapped only to decide whether a converter is needed; the converter
        // still gets the declared type so it can parse into a nullable.
        var target = Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType;
        if (e.Column is DataGridTextColumn text &&
            text.Binding is Binding binding)
        {
            if (target != typeof(string))
            {
                binding.Converter = new ParameterTextConverter(e.PropertyType, name);
            }
            // A parse exception from the converter becomes a validation error on the cell instead
            // of escaping the grid.
            binding.ValidatesOnExceptions = true;
        }
    }

    /// <summary>An editable drop-down that still lets the value keep text outside the suggested list.</summary>
    private static DataGridTemplateColumn ChoiceColumn(string header, string path, IReadOnlyList<string> choices, bool readOnly)
    {
        var display = new FrameworkElementFactory(typeof(TextBlock));
        display.SetBinding(TextBlock.TextProperty, new Binding(path));
        display.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        display.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var column = new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate { VisualTree = display },
            SortMemberPath = path,
            IsReadOnly = readOnly,
            Width = 220,
        };
        if (!readOnly)
        {
            var editor = new FrameworkElementFactory(typeof(ComboBox));
            editor.SetValue(ComboBox.IsEditableProperty, true);
            // The ComboBox is editable, so the list only suggests values and any typed text still
            // binds back.
            editor.SetValue(ItemsControl.ItemsSourceProperty, choices);
            editor.SetBinding(ComboBox.TextProperty,
                new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, ValidatesOnExceptions = true });
            column.CellEditingTemplate = new DataTemplate { VisualTree = editor };
        }
        return column;
    }

    /// <summary>Shows a parameter value as text and parses the typed text back into the parameter's type.</summary>
    private sealed class ParameterTextConverter(Type type, string name) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => RegimeParameterCatalog.Format(value);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => RegimeParameterCatalog.Parse(value as string, type, name);
    }

    /// <summary>The settings list offers a drop-down only for a setting with choices; every other value is plain text.</summary>
    private sealed class SettingEditorSelector(DataTemplate text, DataTemplate choice) : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
            => item is RegimeSettingRow { HasChoices: true } ? choice : text;
    }

    private void SectionGrid_InitializingNewItem(object? sender, InitializingNewItemEventArgs e) => _newItem = e.NewItem;

    /// <summary>
    /// Records whether a committed cell edit changed its row. Template-editor columns push their explicit
    /// bindings here, and a value that does not validate cancels the edit; other columns are checked once
    /// the grid has written the value.
    /// </summary>
    private void SectionGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || _current is not { Editable: true })
        {
            return;
        }

        var row = e.Row.Item;
        // SortMemberPath is set on every column built here, so it doubles as the property path for
        // comparing before and after.
        string? path = e.Column.SortMemberPath;
        var before = Read(row, path);
        if (e.Column is DataGridTemplateColumn)
        {
            // The editor's explicit bindings push its value into the row.
            foreach (var expression in ExplicitBindings(e.EditingElement))
            {
                expression.UpdateSource();
                if (expression.HasError)
                {
                    // Cancelling keeps the cell in edit with its error instead of committing a
                    // value that failed to parse.
                    e.Cancel = true;
                    return;
                }
            }
        }
        else
        {
            // A text column writes its value only after this event returns, so the comparison
            // waits for the dispatcher.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!Equals(before, Read(row, path)))
                {
                    _rowChanged = true;
                }
            });
            return;
        }
        if (!Equals(before, Read(row, path)))
        {
            _rowChanged = true;
        }
    }

    /// <summary>
    /// A committed new row, or a committed or cancelled row that had a changed cell, is an edit. Checked once
    /// the grid has finished with the row.
    /// </summary>
    private void SectionGrid_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e)
    {
        if (_current is not { Editable: true })
        {
            return;
        }
        // Captured now because the deferred check runs after the grid may have reset the row's
        // state.
        var isNew = e.Row.Item == _newItem;
        var commit = e.EditAction == DataGridEditAction.Commit;
        // Deferred to Background so it runs after the deferred cell checks queued at the same
        // priority, which set _rowChanged.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // A committed new row counts even without changes; a cancelled new row never counts,
            // since the grid drops it.
            if (commit
                ? isNew || _rowChanged
                : !isNew && _rowChanged)
            {
                QueueEdited();
            }
            _rowChanged = false;
            if (isNew && commit)
            {
                _newItem = null;
            }
        });
    }

    /// <summary>A deleted row is an edit, unless it is the new row that was never finished.</summary>
    private void Rows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Remove || _current is not { Editable: true })
        {
            return;
        }
        // Removing the unfinished new row is the grid undoing an add, not a user delete, so no
        // recalculation.
        if (_newItem != null && e.OldItems?.Contains(_newItem) == true)
        {
            _newItem = null;
        }
        else
        {
            QueueEdited();
        }
    }

    /// <summary>
    /// One notification per edit, deferred past the grid so the host recalculates after the edit has ended.
    /// </summary>
    private void QueueEdited()
    {
        // Several triggers within one dispatcher pass, such as a multi-row delete, collapse into
        // one Edited.
        if (_editedQueued)
        {
            return;
        }
        _editedQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Cleared before raising so a handler that causes another edit can queue a further
            // notification.
            _editedQueued = false;
            Edited?.Invoke(this, EventArgs.Empty);
        });
    }

    private static object? Read(object? item, string? path)
        => item != null && !string.IsNullOrEmpty(path)
            ? item.GetType().GetProperty(path)?.GetValue(item)
            : null;

    /// <summary>The bindings under the element that update their source only explicitly.</summary>
    private static IEnumerable<BindingExpression> ExplicitBindings(DependencyObject? root)
    {
        if (root == null)
        {
            yield break;
        }
        foreach (var property in new[]
                 {
                     TextBox.TextProperty,
                     ComboBox.TextProperty,
                     Selector.SelectedItemProperty,
                 })
        {
            var expression = BindingOperations.GetBindingExpression(root, property);
            if (expression != null && expression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.Explicit)
            {
                yield return expression;
            }
        }
        // Recurses through the whole visual tree because the editing element may be a container
        // around the bound control.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            foreach (var expression in ExplicitBindings(VisualTreeHelper.GetChild(root, i)))
            {
                yield return expression;
            }
        }
    }
}
