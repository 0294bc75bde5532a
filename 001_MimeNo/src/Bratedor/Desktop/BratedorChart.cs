using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// Draws a study chart: the scene that <see cref="BratedorChartLayout"/> builds for the chart
    /// specification, at the element's size. Hovering reports the detail of the item under the
    /// pointer; a click on a policy's point or bar selects that policy. Line, scatter and stacked
    /// charts zoom with the wheel and pan by dragging; a double-click or Home resets the view. The
    /// arrow keys step through the items, Enter selects the inspected one and Ctrl+C copies the
    /// chart as a picture.
    /// </summary>
    public sealed class BratedorChart : FrameworkElement, IDrawsText
    {
        /// <summary>
        /// Starts as the empty chart, so measuring and drawing work before Show is first called.
        /// </summary>
        private ChartSpec _spec = BratedorChartLayout.Empty;
        private bool _donut;
        /// <summary>
        /// Null means the full view; only a pan or a zoom sets it.
        /// </summary>
        private BratedorPlotRange? _viewport;
        private BratedorChartScene? _scene;
        private string? _activeKey;
        /// <summary>
        /// -1 means no item has been stepped to yet. The first Right or Down then goes to item 0,
        /// and the first Left or Up to the last item.
        /// </summary>
        private int _inspected = -1;
        private Point? _dragStart;
        /// <summary>
        /// The range in force when the drag began. Each move pans from it by the whole offset since
        /// the press, so offsets do not pile up across moves.
        /// </summary>
        private BratedorPlotRange? _dragRange;

        public BratedorChart()
        {
            Focusable = true;
            FocusVisualStyle = null;
            // Keeps zoomed or panned drawing inside the element.
            ClipToBounds = true;
        }

        /// <summary>The policy of a clicked (or Enter-selected) point or bar.</summary>
        public event EventHandler<int>? PolicySelected;

        /// <summary>The detail of the item under the pointer, or empty when there is none.</summary>
        public event EventHandler<string>? DetailChanged;

        private BratedorChartKind Kind => _donut ? BratedorChartKind.Donut : BratedorChartLayout.KindOf(_spec);

        /// <summary>Shows a chart; a new chart starts at its full view.</summary>
        public void Show(ChartSpec? spec, bool donut)
        {
            _spec = spec ?? BratedorChartLayout.Empty;
            _donut = donut;
            // A new chart drops the zoom, the stepped item and the highlight of the old one.
            _viewport = null;
            _inspected = -1;
            // Raises DetailChanged with empty text when an item was highlighted.
            SetActive(null);
            // The preferred height depends on the spec and the kind, so the layout is measured
            // again.
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>Back to the full view of the chart.</summary>
        public void ResetView()
        {
            _viewport = null;
            InvalidateVisual();
        }

        /// <summary>Copies the chart, as drawn, to the clipboard as a picture.</summary>
        public void CopyChart()
        {
            // There is nothing to copy before the element has been laid out at a size of at least
            // one unit.
            if (ActualWidth < 1 || ActualHeight < 1) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The pixel size is the layout size times the display scale: 400 wide at 150% gives
            // 600 pixels. Rounding up keeps the last partial pixel.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(this);
            // The clipboard can be held by another process, and the call then throws
            // ExternalException. That case is shown as a warning.
            try { Clipboard.SetImage(bitmap); }
            catch (System.Runtime.InteropServices.ExternalException error)
            {
                MessageBox.Show(Window.GetWindow(this)!, "The chart could not be copied to the clipboard: " + error.Message,
                    "Copy chart", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // A chart is as tall as its layout asks for at the width it gets, so a host that
            // scrolls shows all of it.
            var width = double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width;
            return new Size(width, BratedorChartLayout.PreferredHeight(_spec, Kind, width));
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(ChartPalette.Surface, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The scene is rebuilt on every render at the current size, view and highlight. Hover,
            // click and keyboard stepping all read this last-built scene.
            _scene = BratedorChartLayout.Build(_spec, Kind, ActualWidth, ActualHeight, _viewport, MeasureText, _activeKey);
            var clipped = false;
            foreach (var shape in _scene.Shapes)
            {
                switch (shape)
                {
                    case BratedorClip clip:
                        // A new clip replaces the one in force, so the old one is popped first. A
                        // clip without bounds just ends clipping.
                        if (clipped) dc.Pop();
                        clipped = clip.Bounds is { } bounds;
                        if (clip.Bounds is { } b) dc.PushClip(new RectangleGeometry(ToRect(b)));
                        break;
                    case BratedorText text: DrawText(dc, text); break;
                    case BratedorLine line:
                        dc.DrawLine(Pen(line.Stroke, line.Thickness, line.Dashed, line.Dotted), ToPoint(line.From), ToPoint(line.To));
                        break;
                    case BratedorBox box:
                        dc.DrawRectangle(box.Fill is { } fill ? Brush(fill) : null,
                            box.Stroke is { } stroke ? Pen(stroke, box.Thickness, false, box.Dotted) : null, ToRect(box.Bounds));
                        break;
                    case BratedorEllipse ellipse:
                        dc.DrawEllipse(ellipse.Fill is { } disc ? Brush(disc) : null,
                            ellipse.Stroke is { } outline ? Pen(outline, ellipse.Thickness) : null,
                            ToPoint(ellipse.Centre), ellipse.Radius, ellipse.Radius);
                        break;
                    case BratedorPolygon polygon:
                        dc.DrawGeometry(Brush(polygon.Fill), polygon.Stroke is { } edge ? Pen(edge, polygon.Thickness) : null,
                            Path(polygon.Points, closed: true));
                        break;
                    case BratedorPolyline polyline:
                        dc.DrawGeometry(null, Pen(polyline.Stroke, polyline.Thickness, polyline.Dashed), Path(polyline.Points, closed: false));
                        break;
                    case BratedorWedge wedge:
                        dc.DrawGeometry(Brush(wedge.Fill), Pen(wedge.Separator, 1.5), Wedge(wedge));
                        break;
                }
            }
            // Pops the last clip, so every push is matched.
            if (clipped) dc.Pop();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var position = e.GetPosition(this);
            // Pans only while the left button is still down after a press that started a drag; any
            // other move is a hover.
            if (_dragStart is { } start && _dragRange is { } range && _scene?.Plot is { } plot && e.LeftButton == MouseButtonState.Pressed)
            {
                _viewport = BratedorChartLayout.Pan(range, plot, position.X - start.X, position.Y - start.Y);
                InvalidateVisual();
                return;
            }
            // At gives null over empty space, which clears the detail and the highlight.
            SetActive(_scene?.At(new BratedorPoint(position.X, position.Y)));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the drag, so a later move does not pan from a stale press point.
            _dragStart = null;
            SetActive(null);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            // The first press of a double-click has already run as a single press.
            if (e.ClickCount == 2)
            {
                ResetView();
                return;
            }
            var position = e.GetPosition(this);
            // Only a hit with a policy selects. Other hits fall through and may start a pan.
            if (_scene?.At(new BratedorPoint(position.X, position.Y)) is { Policy: int policy })
            {
                PolicySelected?.Invoke(this, policy);
                return;
            }
            // A press elsewhere on a zoomable chart starts a pan from the view in force.
            if (BratedorChartLayout.IsZoomable(Kind) && _scene?.Range is { } range)
            {
                _dragStart = position;
                _dragRange = range;
                // Capture keeps move and release events arriving while the pointer is outside the
                // element.
                CaptureMouse();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // _dragRange is left as it is; without _dragStart it is never read.
            _dragStart = null;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Returns without marking the event handled, so a scrolling host still scrolls on
            // charts that do not zoom, or before a scene is drawn.
            if (!BratedorChartLayout.IsZoomable(Kind) || _scene?.Plot is not { } plot || _scene.Range is not { } range) return;
            var position = e.GetPosition(this);
            // Wheel forward zooms in about the pointer; a zoom too deep or too wide keeps the view.
            if (BratedorChartLayout.Zoom(range, plot, new BratedorPoint(position.X, position.Y), e.Delta > 0 ? 0.8 : 1.25) is { } zoomed)
            {
                _viewport = zoomed;
                InvalidateVisual();
            }
            // Marked handled even when the zoom is refused, so the host does not scroll instead.
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The hits of the last drawn scene, or an empty list when nothing has been drawn.
            var hits = _scene?.Hits ?? new List<BratedorChartHit>();
            switch (e.Key)
            {
                case Key.Home:
                    ResetView();
                    break;
                // Catches Ctrl on its own only; Ctrl+Shift+C is not caught.
                case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
                    CopyChart();
                    break;
                case Key.Left or Key.Up when hits.Count > 0:
                    // Wraps backwards: with 5 hits, a step from 0 or -1 goes to 4.
                    _inspected = _inspected <= 0 ? hits.Count - 1 : _inspected - 1;
                    SetActive(hits[_inspected]);
                    break;
                case Key.Right or Key.Down when hits.Count > 0:
                    // Wraps forwards: with 5 hits, a step from 4 goes to 0, and from -1 it also
                    // goes to 0.
                    _inspected = (_inspected + 1) % hits.Count;
                    SetActive(hits[_inspected]);
                    break;
                // The bounds check matters because the scene may have been rebuilt with fewer hits
                // since the item was stepped to.
                case Key.Enter when _inspected >= 0 && _inspected < hits.Count && hits[_inspected].Policy is int policy:
                    PolicySelected?.Invoke(this, policy);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void SetActive(BratedorChartHit? hit)
        {
            // The same key means no event and no redraw. Null equals null, so repeated moves over
            // empty space do nothing.
            if (hit?.Key == _activeKey) return;
            _activeKey = hit?.Key;
            DetailChanged?.Invoke(this, hit?.Detail ?? string.Empty);
            // The active key goes into the scene build, so the highlight needs a redraw.
            InvalidateVisual();
        }

        /// <summary>
        /// Uses the element's own pixels-per-dip, so measured widths match the drawn text at any
        /// display scale.
        /// </summary>
        private FormattedText Format(string text, double size, bool bold, Brush brush) =>
            new(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(ChartPalette.FontFamily, FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                ChartPalette.TextSize(size), brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>
        /// Counts trailing spaces, so a label ending in spaces is not measured short.
        /// </summary>
        private double MeasureText(string text, double size, bool bold) => Format(text, size, bold, ChartPalette.Text).WidthIncludingTrailingWhitespace;

        private void DrawText(DrawingContext dc, BratedorText text)
        {
            if (string.IsNullOrEmpty(text.Text)) return;
            var formatted = Format(text.Text, text.Size, text.Bold, Brush(text.Paint));
            // Keeps both limits at one or more, so a zero or inverted box still constrains the
            // text.
            formatted.MaxTextWidth = Math.Max(1, text.Bounds.Width);
            formatted.MaxTextHeight = Math.Max(1, text.Bounds.Height);
            formatted.Trimming = TextTrimming.CharacterEllipsis;
            // Text that may not wrap is kept to one line and ends in an ellipsis when it is too
            // wide.
            if (!text.Wrap) formatted.MaxLineCount = 1;
            formatted.TextAlignment = text.Align switch
            {
                BratedorTextAlign.Centre => TextAlignment.Center,
                BratedorTextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            };
            // Centres the text vertically when Middle is set. Text taller than its box starts at
            // the box top rather than above it.
            var y = text.Middle ? text.Bounds.Y + Math.Max(0, (text.Bounds.Height - formatted.Height) / 2) : text.Bounds.Y;
            dc.DrawText(formatted, new Point(text.Bounds.X, y));
        }

        private static Color Colour(BratedorPaint paint)
        {
            static Color Of(Brush brush) => brush is SolidColorBrush solid ? solid.Color : Colors.Gray;
            var palette = ChartPalette.Categorical();
            // The default arm picks a categorical colour by index, wrapped so that negative
            // indexes stay in range: with 8 colours, -1 gives ((-1 % 8) + 8) % 8 = 7. Selected is
            // the second series colour at alpha 40 of 255.
            var colour = paint.Ink switch
            {
                BratedorInk.Ink => Of(ChartPalette.Text),
                BratedorInk.Muted => Of(ChartPalette.MutedText),
                BratedorInk.Grid => Of(ChartPalette.GridLine),
                BratedorInk.Zero or BratedorInk.Reference => Of(ChartPalette.Axis),
                BratedorInk.Failed => Of(ChartPalette.Critical),
                BratedorInk.Surface or BratedorInk.LabelBackground or BratedorInk.Halo => Of(ChartPalette.Surface),
                BratedorInk.Selected => Color.FromArgb(40, ChartPalette.Series(1).R, ChartPalette.Series(1).G, ChartPalette.Series(1).B),
                BratedorInk.ReferenceBar => ChartPalette.Other,
                _ => palette[((paint.Index % palette.Count) + palette.Count) % palette.Count],
            };
            // The paint's alpha scales the colour's own alpha: a colour with alpha 200 and a paint
            // alpha of 128 gives 200 × 128 / 255 ≈ 100.
            return paint.Alpha == 255 ? colour : Color.FromArgb((byte)(colour.A * paint.Alpha / 255), colour.R, colour.G, colour.B);
        }

        private static Brush Brush(BratedorPaint paint) => ChartPalette.Solid(Colour(paint));

        private static Pen Pen(BratedorPaint paint, double thickness, bool dashed = false, bool dotted = false) =>
            new(Brush(paint), thickness) { DashStyle = dashed ? DashStyles.Dash : dotted ? DashStyles.Dot : DashStyles.Solid };

        private static Point ToPoint(BratedorPoint point) => new(point.X, point.Y);

        /// <summary>
        /// Negative sizes are clamped to zero because WPF's Rect rejects a negative width or
        /// height.
        /// </summary>
        private static Rect ToRect(BratedorRect rect) => new(rect.X, rect.Y, Math.Max(0, rect.Width), Math.Max(0, rect.Height));

        private static StreamGeometry Path(IReadOnlyList<BratedorPoint> points, bool closed)
        {
            var geometry = new StreamGeometry();
            // An empty list gives an empty geometry, since a figure needs a start point.
            if (points.Count > 0)
            {
                using var context = geometry.Open();
                // Closed figures are also filled; open ones are neither.
                context.BeginFigure(ToPoint(points[0]), closed, closed);
                for (var index = 1; index < points.Count; index++) context.LineTo(ToPoint(points[index]), true, true);
            }
            // Freezing makes the geometry read-only, which skips change tracking for a shape
            // rebuilt on every render.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// A ring sector: angles in degrees, clockwise on screen from the positive x axis. A full
        /// turn is drawn as two halves, since an arc cannot end where it starts.
        /// </summary>
        private static Geometry Wedge(BratedorWedge wedge)
        {
            // Just under 360, so a full turn that came out slightly short from rounding is still
            // drawn as a ring.
            if (wedge.Sweep >= 359.999)
            {
                var centre = ToPoint(wedge.Centre);
                // A full ring is the outer disc with the inner disc cut out.
                return new CombinedGeometry(GeometryCombineMode.Exclude,
                    new EllipseGeometry(centre, wedge.Outer, wedge.Outer), new EllipseGeometry(centre, wedge.Inner, wedge.Inner));
            }
            // Screen y grows downward, so increasing angles run clockwise: 90 degrees points
            // straight down.
            Point At(double radius, double degrees) => new(wedge.Centre.X + radius * Math.Cos(degrees * Math.PI / 180),
                wedge.Centre.Y + radius * Math.Sin(degrees * Math.PI / 180));
            var end = wedge.Start + wedge.Sweep;
            // ArcTo takes the shorter way round unless the arc is marked large, so a sweep past
            // 180 degrees needs the flag.
            var large = wedge.Sweep > 180;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(At(wedge.Outer, wedge.Start), true, true);
                context.ArcTo(At(wedge.Outer, end), new Size(wedge.Outer, wedge.Outer), 0, large, SweepDirection.Clockwise, true, true);
                context.LineTo(At(wedge.Inner, end), true, true);
                // The inner arc runs back from the end angle to the start in the opposite
                // direction, which closes the sector.
                context.ArcTo(At(wedge.Inner, wedge.Start), new Size(wedge.Inner, wedge.Inner), 0, large, SweepDirection.Counterclockwise, true, true);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
