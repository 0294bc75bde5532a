using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// Holds one study chart on a page: it draws the chart specification it is given (bound to
    /// <see cref="Spec"/>), as a ring chart when <see cref="Donut"/> is set, and scrolls when the
    /// chart is taller than its place.
    /// </summary>
    public sealed class BratedorChartHost : Border
    {
        public static readonly DependencyProperty SpecProperty = DependencyProperty.Register(
            nameof(Spec), typeof(ChartSpec), typeof(BratedorChartHost),
            new PropertyMetadata(null, (d, _) => ((BratedorChartHost)d).ShowChart()));

        public static readonly DependencyProperty DonutProperty = DependencyProperty.Register(
            nameof(Donut), typeof(bool), typeof(BratedorChartHost),
            new PropertyMetadata(false, (d, _) => ((BratedorChartHost)d).ShowChart()));

        public BratedorChartHost()
        {
            Child = new ScrollViewer
            {
                Content = Chart,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
        }

        /// <summary>The chart itself, with its selection and hover events and its commands.</summary>
        public BratedorChart Chart { get; } = new();

        public ChartSpec? Spec
        {
            get => (ChartSpec?)GetValue(SpecProperty);
            set => SetValue(SpecProperty, value);
        }

        public bool Donut
        {
            get => (bool)GetValue(DonutProperty);
            set => SetValue(DonutProperty, value);
        }

        private void ShowChart() => Chart.Show(Spec, Donut);
    }
}
