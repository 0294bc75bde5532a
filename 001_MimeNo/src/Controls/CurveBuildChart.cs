/*
 * Draws one or more X/Y line series, with X as maturity in years and Y as a rate shown as a
 * percentage. SetSeries stores the data and requests a repaint. OnRender drops non-finite points,
 * sorts by X, and computes the plot rectangle and axis bounds into fields. Those fields are read
 * back by Project and by the mouse-move tooltip, so hover results reflect the most recent render.
 * Theme changes and resizes also trigger a repaint, and the three fixed colours are swapped for
 * theme series colours at draw time.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MimeNo.Localization;
using MimeNo.Services;

namespace MimeNo.Controls;

public sealed record CurveBuildChartSeries(
    string Name,
    Color Color,
    IReadOnlyList<(double X, double Y)> Points,
    bool Emphasis = false,
    bool Dashed = false);

/// <summary>Read-only X/Y chart used by the curve comparison workflows.</summary>
public sealed class CurveBuildChart : FrameworkElement, IDrawsText {
    /// <summary>
    /// These colours act as markers that Themed matches by exact equality; any other colour is
    /// drawn as given.
    /// </summary>
    public static readonly Color SuppliedColor = Color.FromRgb(42, 120, 214);
    public static readonly Color BuiltColor = Color.FromRgb(235, 104, 52);
    public static readonly Color UsedColor = Color.FromRgb(27, 175, 122);
    /// <summary>Map the widget's fixed data colors to theme role colors.</summary>
    private static Color Themed(Color color) {
        if (color == SuppliedColor)
            return ChartPalette.Series(1);
        if (color == BuiltColor)
            return ChartPalette.Series(2);
        return color == UsedColor
            ? ChartPalette.Series(3)
            : color;
    }
    private IReadOnlyList<CurveBuildChartSeries> _series = Array.Empty<CurveBuildChartSeries>();
    private string _title = string.Empty;
    /// <summary>
    /// Written only by OnRender and read by Project and Inspect; the tooltip maps the mouse
    /// position using whatever bounds the last render left here.
    /// </summary>
    private Rect _plot;
    private double _minX;
    private double _maxX;
    private double _minY;
    private double _maxY;

    public CurveBuildChart() {
        SnapsToDevicePixels = true;
        MouseMove += Inspect;
        MouseLeave += (_, _) => ToolTip = null;
        SizeChanged += (_, _) => InvalidateVisual();
        // Repaint on an appearance change so the retained drawing follows the theme.
        Loaded += (_, _) => AppearanceService.ThemeChanged += ThemeChanged;
        // Detaching on Unloaded keeps the static ThemeChanged event from holding the control after
        // it leaves the visual tree.
        Unloaded += (_, _) => AppearanceService.ThemeChanged -= ThemeChanged;
    }

    private void ThemeChanged(object? sender, EventArgs e) => InvalidateVisual();

    public void SetSeries(string title, IReadOnlyList<CurveBuildChartSeries> series) {
        // Null arguments become empty values, and any open tooltip is cleared because its values
        // belong to the old data.
        _title = title ?? string.Empty;
        _series = series ?? Array.Empty<CurveBuildChartSeries>();
        ToolTip = null;
        InvalidateVisual();
    }

    private void Text(
        DrawingContext dc,
        string value,
        double x,
        double y,
        double size = 12,
        Brush? brush = null,
        bool bold = false) {
        var text = new FormattedText(
            Localizer.Translate(value),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                ChartPalette.FontFamily,
                FontStyles.Normal,
                bold
                    ? FontWeights.SemiBold
                    : FontWeights.Normal,
                FontStretches.Normal),
            ChartPalette.TextSize(size), brush ?? ChartPalette.MutedText, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(x, y));
    }

    /// <summary>
    /// Maps data to pixels, flipping Y because screen Y grows downward; the 1e-12 floor prevents
    /// division by zero on a collapsed range. Example: Left 70, Width 200, X range 0..10, x=5 gives
    /// 70+5*200/10=170.
    /// </summary>
    private Point Project(double x, double y) => new(
        _plot.Left + (x - _minX) * _plot.Width / Math.Max(1e-12, _maxX - _minX),
        _plot.Bottom - (y - _minY) * _plot.Height / Math.Max(1e-12, _maxY - _minY));

    protected override void OnRender(DrawingContext drawingContext) {
        base.OnRender(drawingContext);
        var dc = drawingContext;
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 101×111 pixels nothing is drawn, not even the background.
        if (width <= 100 || height <= 110) return;
        dc.DrawRectangle(ChartPalette.Surface, null, new Rect(0, 0, width, height));

        // Sorting makes each polyline run left to right and makes Points[^1] the largest X in a
        // series.
        var series = _series
            .Select(s => s with {
                Points = s.Points
                    .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
                    .OrderBy(p => p.X)
                    .ToList()
            })
            .Where(s => s.Points.Count > 0)
            .ToList();
        if (series.Count == 0) {
            Text(dc, "Select a curve in the comparison above to chart it.", 25, 35, 13);
            return;
        }
        // The left margin of 70 px holds the Y labels and the top margin of 44 px holds the title
        // and legend; 92 = 70 + 22 right and 84 = 44 + 40 bottom.
        _plot = new Rect(70, 44, Math.Max(1, width - 92), Math.Max(1, height - 84));
        _minX = 0;
        // The X axis always starts at zero and spans at least 1; for example, a largest maturity
        // of 30 gives ticks every 5 years.
        _maxX = Math.Max(1, series.Max(s => s.Points[^1].X));
        _minY = series.Min(s => s.Points.Min(p => p.Y));
        _maxY = series.Max(s => s.Points.Max(p => p.Y));
        // Pads the Y range by 12%, with a floor of 0.0005, so a flat series still has height.
        // Example: a range of 0.02..0.04 gives a pad of 0.0024 and an axis of 0.0176..0.0424.
        var pad = Math.Max(0.0005, (_maxY - _minY) * 0.12);
        _minY -= pad;
        _maxY += pad;
        var gridPen = new Pen(ChartPalette.GridLine, 1);
        var axisPen = new Pen(ChartPalette.Axis, 1);
        for (var i = 0; i <= 5; i++) {
            var value = _minY + i * (_maxY - _minY) / 5;
            var y = Project(_minX, value).Y;
            dc.DrawLine(gridPen, new Point(_plot.Left, y), new Point(_plot.Right, y));
            Text(dc, value.ToString("0.00%", CultureInfo.CurrentCulture), 3, y - 8);
        }
        for (var i = 0; i <= 6; i++) {
            var value = i * _maxX / 6;
            var x = Project(value, _minY).X;
            dc.DrawLine(gridPen, new Point(x, _plot.Top), new Point(x, _plot.Bottom));
            Text(dc, value.ToString("0.#", CultureInfo.CurrentCulture), x - 10, _plot.Bottom + 6);
        }
        dc.DrawLine(axisPen, new Point(_plot.Left, _plot.Top), new Point(_plot.Left, _plot.Bottom));
        dc.DrawLine(axisPen, new Point(_plot.Left, _plot.Bottom), new Point(_plot.Right, _plot.Bottom));
        Text(dc, "Maturity (years)", Math.Max(_plot.Left, _plot.Right - 110), _plot.Bottom + 22);
        if (_title.Length > 0) Text(dc, _title, _plot.Left, 2, 12, ChartPalette.Text, true);
        var legendX = _plot.Left;
        foreach (var item in series) {
            // Fixed data colours map to the theme's series colours.
            var pen = new Pen(ChartPalette.Solid(Themed(item.Color)), item.Emphasis ? 2.5 : 1.8);
            if (item.Dashed) pen.DashStyle = DashStyles.Dash;
            pen.Freeze();
            dc.DrawLine(pen, new Point(legendX, 30), new Point(legendX + 20, 30));
            Text(dc, item.Name, legendX + 25, 22, 12, ChartPalette.Text);
            // The legend advances by name length × 7 + 36 px, with a minimum of 70 px; "Built"
            // gives 71 px.
            legendX += Math.Max(70, item.Name.Length * 7 + 36);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open()) {
                context.BeginFigure(Project(item.Points[0].X, item.Points[0].Y), false, false);
                for (var i = 1; i < item.Points.Count; i++) context.LineTo(Project(item.Points[i].X, item.Points[i].Y), true, false);
            }
            geometry.Freeze();
            // Clipping keeps line segments that fall outside the plot, such as negative
            // maturities, from drawing over the labels.
            dc.PushClip(new RectangleGeometry(_plot));
            dc.DrawGeometry(null, pen, geometry);
            dc.Pop();
        }
    }

    private void Inspect(object sender, MouseEventArgs e) {
        // Show all supplied/built/used values at the hovered maturity.
        var point = e.GetPosition(this);
        if (_series.Count == 0 || !_plot.Contains(point)) {
            ToolTip = null;
            return;
        }

        // This inverts Project's X mapping; with the example above, a mouse X of 170 gives a
        // maturity of 5.
        var x = _minX + (point.X - _plot.Left) * (_maxX - _minX) / Math.Max(1e-12, _plot.Width);
        var lines = new List<string>();
        double? maturity = null;
        foreach (var item in _series) {
            if (item.Points.Count == 0) continue;
            // MinBy compares only X distance and keeps the first point when distances tie.
            var nearest = item.Points.MinBy(p => Math.Abs(p.X - x));
            // This value is used only to detect whether any series added a line; it stays null
            // when every series is empty.
            maturity ??= nearest.X;
            lines.Add($"{item.Name}: {nearest.Y:0.0000%} at {nearest.X:0.##}Y");
        }
        var tip = maturity is null
            ? null
            : string.Join(Environment.NewLine, lines);
        // Assigning only when the text changes avoids resetting the tooltip on every mouse move
        // over the same point.
        if (!Equals(ToolTip as string, tip)) ToolTip = tip;
    }
}
