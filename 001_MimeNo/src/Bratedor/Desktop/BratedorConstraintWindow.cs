/*
 * Builds a WPF rule editor in code, binding each control by property name through BratedorUi.Bind
 * to one BratedorConstraintEditorModel, which holds all state: the rule list, the edited rule, the
 * preview, the status and the checking flag. Selecting a table row sets the model's SelectedRule
 * index, and the fields below edit that rule until "Add / update rule" calls CommitRule. Check and
 * Apply await CheckAsync, and a successful apply closes the dialog with DialogResult true. The
 * window listens to model changes to recolour the preview and to lock itself while a check runs,
 * and stops listening only when a close actually goes ahead.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MimeNo.ViewModels;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// Asset groups and portfolio mandate editor. Each rule is a row of the table and
    /// the selected rule is edited below it. Assets are chosen from the offered
    /// choices or through the asset filter dialog. Apply validates the whole input
    /// and replaces the draft's Constraints and AdvancedConstraints worksheets.
    /// </summary>
    public sealed class BratedorConstraintWindow : Window
    {
        /// <summary>
        /// The single source of state; every binding and handler reads or writes this model rather
        /// than the controls.
        /// </summary>
        private readonly BratedorConstraintEditorModel _model;
        /// <summary>
        /// Set only after a successful apply, so that OnClosing skips the discard prompt for the
        /// close that DialogResult triggers.
        /// </summary>
        private bool _closingApproved;
        /// <summary>
        /// Kept as a field because UpdatePreviewColour swaps its foreground brush after
        /// construction.
        /// </summary>
        private readonly TextBlock _preview = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
        };

        public BratedorConstraintWindow(BratedorConstraintEditorModel model)
        {
            _model = model ?? throw new System.ArgumentNullException(nameof(model));
            // The model asks yes/no questions through this delegate; only OK counts as yes, so
            // Cancel or closing the box gives false.
            _model.Confirm = (message, title) => MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question) == MessageBoxResult.OK;
            Title = "Asset groups and mandate constraints";
            BratedorUi.Style(this, 1210, 830);
            MinWidth = 940;
            MinHeight = 650;

            var root = new Grid { Margin = new Thickness(16) };
            // Row 0 takes all spare height and scrolls; row 1 is sized to the footer, so the
            // status and the main buttons stay visible however long the form grows.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scroll = new StackPanel();
            // With horizontal scrolling off, the WrapPanels get the viewport width and wrap their
            // fields instead of widening the content.
            root.Children.Add(new ScrollViewer
            {
                Content = scroll,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });
            scroll.Children.Add(BratedorUi.Secondary(model.Summary));
            scroll.Children.Add(BratedorUi.Heading("Portfolio rules"));
            // The grid is read-only; rows are changed only through the editor below and the
            // model's commit and delete calls.
            var rules = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                Height = 220,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                ItemsSource = model.Rules,
            };
            BratedorUi.AutomationName(rules, "Portfolio rules");
            foreach (var (header, path, width) in new (string Header, string Path, double Width)[]
            {
                ("Name", nameof(BratedorRuleRow.Name), 200),
                ("Enabled", nameof(BratedorRuleRow.Enabled), 70),
                ("Type", nameof(BratedorRuleRow.Type), 95),
                ("Selection", nameof(BratedorRuleRow.Selection), 280),
                ("Metric", nameof(BratedorRuleRow.Metric), 120),
                ("Aggregation", nameof(BratedorRuleRow.Aggregation), 120),
                ("Minimum", "Minimum", 80),
                ("Maximum", "Maximum", 80),
                ("Relationship", nameof(BratedorRuleRow.Relationship), 300),
            })
            {
                // Each column binds one way to a property path on the row objects; "Minimum" and
                // "Maximum" are written as plain strings, so renaming those members would leave
                // the columns silently blank.
                rules.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.OneWay },
                    Width = new DataGridLength(width),
                });
            }
            // The model tracks the chosen rule as a row position, because the binding targets
            // SelectedIndex and not SelectedItem.
            rules.SetBinding(
                Selector.SelectedIndexProperty,
                BratedorUi.Bind(model, nameof(model.SelectedRule)));
            scroll.Children.Add(rules);

            scroll.Children.Add(BratedorUi.Heading("Edit selected rule"));
            scroll.Children.Add(BratedorUi.Secondary(
                "Group / sector weight limits the NAV weight of the selected assets. Numeric metric limits a metric of the Assets worksheet, such as duration: as its contribution to NAV (the sum of weight × metric) or as the average within the selected sleeve (that sum divided by the sleeve's weight, which must be at least the minimum sleeve weight). Relative weight relationship compares two selections: weight(left) relation multiplier × weight(right) + offset. Weights are decimals of NAV (0.25 is 25%). Rules apply to target weights; holdings drift between rebalances."));
            var editor = new WrapPanel();
            editor.Children.Add(BratedorUi.Field(
                "Rule name",
                Text(nameof(model.Name)),
                400));
            editor.Children.Add(BratedorUi.Field(
                "Rule type",
                Combo(BratedorConstraintEditorModel.RuleTypes, nameof(model.TypeIndex), true),
                400));
            editor.Children.Add(BratedorUi.Field(
                "Left / selected assets",
                AssetPicker(nameof(model.SelectionChoices), nameof(model.Left), false),
                400,
                "The assets the rule measures. Choose a group, an asset or Filter… " +
                    "to combine Assets columns."));
            // The right-hand picker is enabled only while the rule type is a relationship, as in
            // this example: weight(left) ≤ 2 × weight(right) + 0.02.
            var rightPicker = AssetPicker(nameof(model.RightChoices), nameof(model.Right), true);
            Bind(rightPicker, nameof(model.IsRelationship));
            editor.Children.Add(BratedorUi.Field(
                "Right-hand assets",
                rightPicker,
                400,
                "The assets on the right of a relative weight relationship."));
            var metric = Combo(model.Metrics, nameof(model.Metric), false);
            Bind(metric, nameof(model.IsMetric));
            editor.Children.Add(BratedorUi.Field(
                "Numeric metric",
                metric,
                400,
                "A numeric Assets column, such as duration_years. Blank values are not treated as zero."));
            // The aggregation is held as an index into Aggregations, so the order of that list
            // must match what the model expects.
            var aggregation = Combo(
                BratedorConstraintEditorModel.Aggregations,
                nameof(model.AggregationIndex),
                true);
            Bind(aggregation, nameof(model.IsMetric));
            editor.Children.Add(BratedorUi.Field(
                "Metric denominator",
                aggregation,
                400,
                "Contribution to portfolio NAV: the sum of weight × metric. " +
                    "Average within selected sleeve: that sum divided by the selected assets' total weight."));
            // Each bound pairs a value box, enabled by CanEdit…, with a checkbox bound to Use…;
            // see the Bound method below.
            editor.Children.Add(Bound(
                "Lower bound",
                nameof(model.Minimum),
                nameof(model.UseMinimum),
                nameof(model.CanEditMinimum),
                "Enable lower bound"));
            editor.Children.Add(Bound(
                "Upper bound",
                nameof(model.Maximum),
                nameof(model.UseMaximum),
                nameof(model.CanEditMaximum),
                "Enable upper bound"));
            scroll.Children.Add(editor);
            var relation = new WrapPanel();
            var relationship = Combo(
                BratedorConstraintEditorModel.Relations,
                nameof(model.RelationIndex),
                true);
            Bind(relationship, nameof(model.IsRelationship));
            relation.Children.Add(BratedorUi.Field("Relationship", relationship, 180));
            // Each tuple's When path drives the field's IsEnabled, so multiplier and offset are
            // editable only for relationships and the sleeve floor only for sleeve averages.
            foreach (var (caption, path, when, help) in new (string Caption, string Path, string When, string Help)[]
            {
                ("Right multiplier", nameof(model.Multiplier), nameof(model.IsRelationship), "0 to 1000."),
                ("Offset (NAV fraction)", nameof(model.Offset), nameof(model.IsRelationship), "Added to the right-hand side; 0.02 is 2% of NAV."),
                (
                    "Minimum sleeve weight",
                    nameof(model.SleeveFloor),
                    nameof(model.IsAverage),
                    "A sleeve average needs a strictly positive sleeve weight: " +
                        "the selected assets together must hold at least this share of NAV."),
            })
            {
                var field = Text(path);
                Bind(field, when);
                relation.Children.Add(BratedorUi.Field(caption, field, 180, help));
            }
            scroll.Children.Add(relation);
            var commands = new WrapPanel();
            var enabled = new CheckBox
            {
                Content = "Enabled",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 6),
            };
            enabled.SetBinding(
                ToggleButton.IsCheckedProperty,
                BratedorUi.Bind(model, nameof(model.Enabled)));
            commands.Children.Add(enabled);
            commands.Children.Add(BratedorUi.Command("Add / update rule", (_, _) => Commit(), true));
            commands.Children.Add(BratedorUi.Command("New rule", (_, _) => model.StartNewRule()));
            var delete = BratedorUi.Command("Delete selected", (_, _) => model.DeleteRule());
            // Delete is enabled only while an existing rule is being edited, so a new, uncommitted
            // rule cannot trigger it.
            Bind(delete, nameof(model.IsEditingExisting));
            commands.Children.Add(delete);
            scroll.Children.Add(commands);
            // The preview is one way; the model composes the text and the window only recolours
            // it.
            _preview.SetBinding(TextBlock.TextProperty, BratedorUi.Bind(model, nameof(model.Preview), System.Windows.Data.BindingMode.OneWay));
            BratedorUi.AutomationName(_preview, "Rule preview");
            scroll.Children.Add(_preview);
            var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            Grid.SetRow(footer, 1);
            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 24,
            };
            status.SetBinding(TextBlock.TextProperty, BratedorUi.Bind(model, nameof(model.Status), System.Windows.Data.BindingMode.OneWay));
            footer.Children.Add(status);
            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The handler is an async lambda; while CheckAsync runs, the model's IsChecking flag
            // disables the window through ModelChanged, which stops a second check or an Apply
            // from starting.
            buttons.Children.Add(BratedorUi.Command(
                "Check feasibility",
                async (_, _) => await Check(false),
                false,
                "Validate the whole input with these rules: the mandate projection must find a feasible allocation."));
            buttons.Children.Add(BratedorUi.Command(
                "Apply to inputs",
                async (_, _) => await Check(true),
                true,
                "Check, then replace the draft's Constraints and AdvancedConstraints worksheets with this rule list " +
                    "(Undo on Inputs reverses it)."));
            buttons.Children.Add(BratedorUi.Command("Close", (_, _) => Close()));
            footer.Children.Add(buttons);
            root.Children.Add(footer);

            Content = root;
            // Subscribed last, once every control exists; OnClosing removes the handler when the
            // window really closes.
            model.PropertyChanged += ModelChanged;
            // ModelChanged reacts only to later changes, so the starting error state needs this
            // explicit call.
            UpdatePreviewColour();

            TextBox Text(string path)
            {
                var box = new TextBox();
                box.SetBinding(TextBox.TextProperty, BratedorUi.Bind(model, path));
                return box;
            }

            // If items is a string, it is taken as a model property path and bound one way; any
            // other value is used as a fixed item list. index chooses between binding
            // SelectedIndex and SelectedItem.
            ComboBox Combo(object items, string path, bool index, string? display = null)
            {
                var combo = new ComboBox { DisplayMemberPath = display };
                if (items is string source)
                    combo.SetBinding(ItemsControl.ItemsSourceProperty, BratedorUi.Bind(model, source, System.Windows.Data.BindingMode.OneWay));
                else
                    combo.ItemsSource = (System.Collections.IEnumerable)items;
                combo.SetBinding(
                    index ? Selector.SelectedIndexProperty : Selector.SelectedItemProperty,
                    BratedorUi.Bind(model, path));
                return combo;
            }

            // IsEnabled bindings are one way: the model decides availability and the control never
            // writes back.
            void Bind(FrameworkElement element, string path) =>
                element.SetBinding(IsEnabledProperty, BratedorUi.Bind(model, path, System.Windows.Data.BindingMode.OneWay));
        }

        /// <summary>
        /// A combo box over the given choices, with a "Filter…" button that opens the
        /// asset filter dialog and uses the selection chosen there.
        /// </summary>
        private Grid AssetPicker(string choices, string selected, bool right)
        {
            // Star column for the combo box and auto column for the button, so the combo takes
            // whatever width the button leaves.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };
            var list = new ComboBox();
            list.SetBinding(ItemsControl.ItemsSourceProperty, BratedorUi.Bind(_model, choices, System.Windows.Data.BindingMode.OneWay));
            list.SetBinding(Selector.SelectedItemProperty, BratedorUi.Bind(_model, selected));
            var filter = new Button
            {
                Content = "Filter…",
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(10, 0, 10, 0),
            };
            // A resource reference, not a one-time lookup, so the button restyles if the resource
            // is replaced at run time.
            filter.SetResourceReference(StyleProperty, "DefaultButtonStyle");
            filter.Click += (_, _) =>
            {
                // The current selection is passed in so that the dialog opens on it; a null result
                // means the dialog was dismissed, and the model is left unchanged.
                var existing = right ? _model.Right.Selection : _model.Left.Selection;
                var chosen = BratedorAssetFilterWindow.Choose(this, _model.Catalog, existing);
                if (chosen is null)
                    return;
                if (right)
                    _model.SetRight(chosen);
                else
                    _model.SetLeft(chosen);
            };
            Grid.SetColumn(filter, 1);
            grid.Children.Add(list);
            grid.Children.Add(filter);
            return grid;
        }

        private StackPanel Bound(
            string caption,
            string value,
            string use,
            string canEdit,
            string check)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var box = new TextBox { Width = 180 };
            box.SetBinding(TextBox.TextProperty, BratedorUi.Bind(_model, value));
            box.SetBinding(IsEnabledProperty, BratedorUi.Bind(_model, canEdit, System.Windows.Data.BindingMode.OneWay));
            var enabled = new CheckBox
            {
                Content = check,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(10, 0, 0, 12),
            };
            enabled.SetBinding(ToggleButton.IsCheckedProperty, BratedorUi.Bind(_model, use));
            // A single CanUseBounds flag gates both the lower and upper checkboxes, while each
            // value box has its own CanEdit… flag.
            enabled.SetBinding(IsEnabledProperty, BratedorUi.Bind(_model, nameof(_model.CanUseBounds), System.Windows.Data.BindingMode.OneWay));
            panel.Children.Add(BratedorUi.Field(caption, box, 180, "A decimal NAV weight or metric value; 5% is 0.05."));
            panel.Children.Add(enabled);
            return panel;
        }

        private void ModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only two property names matter here; every other change reaches the controls through
            // their bindings.
            if (e.PropertyName == nameof(_model.PreviewIsError))
                UpdatePreviewColour();
            // Nothing in this window may be changed (or Applied) while a check runs.
            if (e.PropertyName == nameof(_model.IsChecking))
                IsEnabled = !_model.IsChecking;
        }

        private void UpdatePreviewColour()
        {
            // The brush keys are resolved as resource references, so the colour follows theme
            // changes as well as the error flag.
            _preview.SetResourceReference(
                TextBlock.ForegroundProperty,
                _model.PreviewIsError ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush");
        }

        private void Commit()
        {
            // CommitRule returns null on success and a message otherwise; the error box is only
            // shown, and the rule stays in the editor for correction.
            var error = _model.CommitRule();
            if (error is not null)
                MessageBox.Show(this, error, "Constraint could not be added", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async System.Threading.Tasks.Task Check(bool apply)
        {
            // For apply false, success changes nothing in the window; the result shows up only
            // through the model's Status binding.
            var error = await _model.CheckAsync(apply);
            if (error is not null)
                MessageBox.Show(this, error, "Input validation", MessageBoxButton.OK, MessageBoxImage.Error);
            else if (apply && _model.AppliedSheets is not null)
            {
                // The flag must be set before DialogResult, because setting DialogResult closes
                // the window at once and runs OnClosing. This needs the window to have been opened
                // with ShowDialog.
                _closingApproved = true;
                DialogResult = true;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A running check keeps the window open until it ends.
            if (_model.IsChecking)
            {
                // Cancelling closes from every source, including the title bar and Close, so the
                // check's result is never lost while it is still running.
                e.Cancel = true;
                return;
            }

            // The prompt appears only when no apply has approved the close and the model reports
            // unapplied changes; any answer other than OK keeps the window open.
            if (!_closingApproved && _model.HasUnappliedChanges &&
                MessageBox.Show(
                    this,
                    "Discard constraint changes that have not been applied to Inputs?",
                    "Unsaved constraints",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
            }
            // The handler is removed only when the close goes ahead, so after a cancelled close
            // the window still recolours the preview and locks during checks.
            if (!e.Cancel)
                _model.PropertyChanged -= ModelChanged;
            base.OnClosing(e);
        }
    }
}
