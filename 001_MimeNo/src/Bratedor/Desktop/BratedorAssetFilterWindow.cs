using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// Builds an asset selection from the catalog: for each grouping column, the values to keep.
    /// A column with none or all of its values ticked places no restriction; the columns combine
    /// with AND. The assets the selection keeps are counted as the boxes change.
    /// </summary>
    public sealed class BratedorAssetFilterWindow : Window
    {
        private readonly AssetCatalog _catalog;
        private readonly List<(string Column, List<(string Value, CheckBox Box)> Values)> _columns = [];
        private readonly TextBlock _preview = BratedorUi.Secondary(string.Empty);

        private BratedorAssetFilterWindow(AssetCatalog catalog, AssetSelection existing)
        {
            _catalog = catalog;
            Title = "Filter assets";
            BratedorUi.Style(this, 760, 620);
            var scroll = new StackPanel();
            // The asset_id column comes after the grouping columns, so single assets can be picked
            // as well. It is headed "Assets" and shows asset labels rather than ids.
            foreach (var column in catalog.GroupingColumns.Append("asset_id"))
            {
                // Values already in the existing selection start ticked. A column without a term
                // starts with nothing ticked, which places no restriction.
                var chosen = existing.Terms.FirstOrDefault(t => t.Column == column)?.Values ?? [];
                var boxes = new WrapPanel();
                var values = new List<(string, CheckBox)>();
                foreach (var value in catalog.Values(column))
                {
                    // An id with no matching asset shows the id itself.
                    var label = column == "asset_id"
                        ? catalog.Assets.FirstOrDefault(a => a.Id == value)?.Label ?? value
                        : value;
                    var box = new CheckBox { Content = label, IsChecked = chosen.Contains(value), Margin = new Thickness(0, 0, 14, 6) };
                    box.Checked += (_, _) => Preview();
                    box.Unchecked += (_, _) => Preview();
                    boxes.Children.Add(box);
                    values.Add((value, box));
                }
                // A column with no values gets no heading and no entry in _columns, so Selection
                // never makes a term for it.
                if (values.Count == 0) continue;
                scroll.Children.Add(BratedorUi.Heading(column == "asset_id" ? "Assets" : column));
                scroll.Children.Add(boxes);
                _columns.Add((column, values));
            }

            var commands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = BratedorUi.Command("Use this selection", (_, _) => DialogResult = true, primary: true);
            ok.IsDefault = true;
            var cancel = BratedorUi.Command("Cancel", (_, _) => DialogResult = false);
            cancel.IsCancel = true;
            commands.Children.Add(BratedorUi.Command("Clear", (_, _) => Clear()));
            commands.Children.Add(ok);
            commands.Children.Add(cancel);

            var root = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(commands, Dock.Bottom);
            DockPanel.SetDock(_preview, Dock.Bottom);
            root.Children.Add(commands);
            root.Children.Add(_preview);
            root.Children.Add(new ScrollViewer { Content = scroll, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            // Runs once after the boxes exist, so the count shows before any box changes.
            Preview();
        }

        /// <summary>The ticked values as a selection: a term for each column partly ticked.</summary>
        private AssetSelection Selection => new([.. _columns
            .Select(c => (c.Column, Ticked: c.Values.Where(v => v.Box.IsChecked == true).Select(v => v.Value).ToArray(), c.Values.Count))
            .Where(c => c.Ticked.Length > 0 && c.Ticked.Length < c.Count)
            .Select(c => new SelectionTerm(c.Column, c.Ticked))]);

        private void Clear()
        {
            // Each box that was ticked raises Unchecked, which reruns Preview. Afterwards no
            // column is restricted, so every asset counts.
            foreach (var (_, values) in _columns)
                foreach (var (_, box) in values) box.IsChecked = false;
        }

        private void Preview()
        {
            var selection = Selection;
            _preview.Text = $"{_catalog.Describe(selection)}: {_catalog.Select(selection).Length} of {_catalog.Assets.Length} assets.";
        }

        /// <summary>The selection the person builds, starting from the existing one; null when cancelled.</summary>
        public static AssetSelection? Choose(Window owner, AssetCatalog catalog, AssetSelection existing)
        {
            var window = new BratedorAssetFilterWindow(catalog, existing) { Owner = owner };
            // The boxes keep their state after the dialog closes, so Selection is read from them
            // here. Only a true result counts; any other close gives null.
            return window.ShowDialog() == true ? window.Selection : null;
        }
    }
}
