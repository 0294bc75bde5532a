using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// A study chart enlarged in a window of its own. Picking a policy there selects it on the
    /// page, and the chart is then read again, so it shows the new selection.
    /// </summary>
    public sealed class BratedorChartWindow : Window
    {
        private readonly BratedorChartHost _host = new();

        public BratedorChartWindow(ChartSpec spec, bool donut, Action<int> selectPolicy, Func<ChartSpec> currentChart)
        {
            Title = string.IsNullOrWhiteSpace(spec.Title) ? "Study chart" : spec.Title;
            BratedorUi.Style(this, 1100, 780);
            MinWidth = 480;
            MinHeight = 360;
            _host.Donut = donut;
            _host.Spec = spec;

            var detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Margin = new Thickness(0, 8, 0, 8) };
            _host.Chart.DetailChanged += (_, text) => detail.Text = text;
            _host.Chart.PolicySelected += (_, index) =>
            {
                selectPolicy(index);
                _host.Spec = currentChart();
            };

            var commands = new WrapPanel();
            commands.Children.Add(BratedorUi.Command("Reset view", (_, _) => _host.Chart.ResetView()));
            commands.Children.Add(BratedorUi.Command("Copy chart", (_, _) => _host.Chart.CopyChart()));
            commands.Children.Add(BratedorUi.Command("Close", (_, _) => Close(), primary: true));

            var root = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(commands, Dock.Bottom);
            DockPanel.SetDock(detail, Dock.Bottom);
            root.Children.Add(commands);
            root.Children.Add(detail);
            root.Children.Add(_host);
            Content = root;
            Loaded += (_, _) => _host.Chart.Focus();
        }
    }
}
