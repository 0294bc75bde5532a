/*
 * Turns a serialisable ChartSpec into an ordered list of shapes and pointer hit regions for bar,
 * scatter, series, stacked-area or donut charts. It also supplies sizing, tick placement, number
 * formatting and zoom and pan arithmetic. Callers pick a kind with KindOf, size the control with
 * PreferredHeight, then call Build with a viewport or null. Build draws the title block and hands
 * the plot to a private Builder created per call. The scatter, series and stacked drawers first
 * call Prepare, which fixes the plot rectangle and data range that Map, Axes and the hit regions
 * read. Zoom and Pan map pointer gestures over that rectangle to a new range that can be passed
 * back as the viewport.
 */
using System.Globalization;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

public static class BratedorChartLayout
{
    public const string EnlargeMessage = "Enlarge this chart to see its axes and values.";
    /// <summary>
    /// The property builds a new spec on every read, so no caller can change a shared instance. Its
    /// EmptyMessage is the text that Builder.Empty draws.
    /// </summary>
    public static ChartSpec Empty => new("Study charts", "Run a study to explore the results.", "", "", ChartScale.Number, ChartScale.Number)
    { EmptyMessage = "Open a workbook, validate it, then run and save results." };

    /// <summary>The drawing required by a serialisable chart specification.</summary>
    public static BratedorChartKind KindOf(ChartSpec spec) => spec.Stacks.Length > 0 ? BratedorChartKind.StackedArea : spec.Points.Length > 0 ? BratedorChartKind.Scatter : spec.Series.Length > 0 ? BratedorChartKind.Series : BratedorChartKind.Bar;

    /// <summary>
    /// Bars and donut compute their geometry from the data and never read the viewport, so only
    /// these three kinds respond to a zoomed or panned range.
    /// </summary>
    public static bool IsZoomable(BratedorChartKind kind) => kind is BratedorChartKind.Scatter or BratedorChartKind.Series or BratedorChartKind.StackedArea;

    /// <summary>
    /// Bar charts get 36 px per row plus 200 px for the header, ticks and labels, with a floor of
    /// 300. Five bars give 380, and two bars give the floor of 300. Series and stacked charts add
    /// 18 px per estimated legend row.
    /// </summary>
    public static double PreferredHeight(ChartSpec spec, BratedorChartKind kind, double width) => kind switch
    {
        BratedorChartKind.Bar => Math.Max(300, spec.Bars.Length * 36 + 200),
        BratedorChartKind.Scatter => 420,
        BratedorChartKind.Series => 300 + 18 * SeriesLegendRows(spec, width),
        BratedorChartKind.StackedArea => 350 + 18 * StackLegendRows(spec, width),
        BratedorChartKind.Donut => 480,
        _ => 300
    };

    /// <summary>
    /// Estimates the legend row count as 8 px per name character plus 46 px per entry, divided by
    /// the usable width (width − 40, at least 250). Three 10-character names take 378 px; at width
    /// 400 that is 378/360, which rounds up to 2 rows. The result is never below 1, even with no
    /// series. Builder.Series wraps its legend by measured text width, not by this estimate.
    /// </summary>
    private static int SeriesLegendRows(ChartSpec spec, double width) => Math.Max(1, (int)Math.Ceiling(spec.Series.Sum(static s => s.Name.Length * 8 + 46) / Math.Max(250, width - 40)));

    /// <summary>
    /// Uses the same estimate with 32 px per entry, then adds one row. A stack legend that fits on
    /// one line therefore still reserves two rows.
    /// </summary>
    private static int StackLegendRows(ChartSpec spec, double width) => Math.Max(1, (int)Math.Ceiling(spec.Stacks.Sum(static s => s.Name.Length * 8 + 32) / Math.Max(250, width - 40)) + 1);

    /// <summary>
    /// The left margin of 88 px holds the y tick labels that Axes places between x = 2 and plot.X −
    /// 10, and the top of 100 px clears the title, subtitle and y label. The series base height of
    /// 183 already allows for one legend row, so only extra rows are subtracted. The stacked chart
    /// subtracts every row and keeps a 96 px right margin for its right-axis labels. Sizes are
    /// clamped to at least 1 px.
    /// </summary>
    public static BratedorRect PlotArea(ChartSpec spec, BratedorChartKind kind, double width, double height) => kind switch
    {
        BratedorChartKind.Series => new(88, 100, Math.Max(1, width - 119), Math.Max(1, height - 183 - 18 * (SeriesLegendRows(spec, width) - 1))),
        BratedorChartKind.StackedArea => new(78, 108, Math.Max(1, width - 174), Math.Max(1, height - 190 - 18 * StackLegendRows(spec, width))),
        _ => new(88, 100, Math.Max(1, width - 119), Math.Max(1, height - 183))
    };

    /// <summary>
    /// Non-finite values read "Unavailable". Percent and month scales skip the k/M/B shortening. In
    /// en-US, 0.125 on a percent scale gives 12.5% in compact form and 12.50% otherwise. In compact
    /// form, 2,500,000 gives 2.5M, and values of 1e12 or more switch to exponent notation. Money
    /// uses group separators with no decimals.
    /// </summary>
    public static string Number(double v, ChartScale scale, bool compact = false)
    {
        if (!double.IsFinite(v)) return "Unavailable";
        if (scale == ChartScale.Percent) return v.ToString(compact ? "0.#%" : "P2", Culture);
        if (scale == ChartScale.Months) return v.ToString("0.#", Culture);
        if (compact)
        {
            var a = Math.Abs(v);
            if (a >= 1e12) return v.ToString("0.##e+0", Culture);
            if (a >= 1e9) return (v / 1e9).ToString("0.##", Culture) + "B";
            if (a >= 1e6) return (v / 1e6).ToString("0.##", Culture) + "M";
            if (a >= 1000) return (v / 1000).ToString("0.##", Culture) + "k";
        }
        return v.ToString(scale == ChartScale.Money ? "N0" : "0.##", Culture);
    }

    /// <summary>
    /// Picks round tick values by dividing the span by 5 and rounding that step up to 1, 2, 5 or 10
    /// times a power of ten. For min 0 and max 0.37, raw is 0.074, the exponent 0.01 and the
    /// fraction 7.4, so the step is 0.1 and the ticks are 0, 0.1, 0.2, 0.3. A zero, negative or
    /// non-finite span yields no ticks.
    /// </summary>
    public static IEnumerable<double> Ticks(double min, double max)
    {
        var raw = (max - min) / 5.0;
        if (!double.IsFinite(raw) || raw <= 0) yield break;
        var exponent = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var fraction = raw / exponent;
        var step = (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * exponent;
        // Starts at the first multiple of the step at or above min, so tick labels land on round
        // values.
        var start = Math.Ceiling(min / step) * step;
        // The rounded step is never smaller than a fifth of the span, so at most six ticks
        // normally fit. The cap of 12 bounds the loop regardless.
        for (var index = 0; index < 12; index++)
        {
            var value = start + index * step;
            // The small tolerance keeps a tick that equals max but overshoots it by floating-point
            // error.
            if (value > max + step * 1e-9) break;
            // Snaps residue such as 1e-17 to exactly 0, so the label reads 0 rather than a tiny
            // number.
            yield return Math.Abs(value) < step * 1e-10 ? 0 : value;
        }
    }

    /// <summary>
    /// A normal span is widened by 8% on each side, so 10..20 becomes 9.2..20.8. An empty span is
    /// padded by 5% of |low| with a minimum of 1, so 0..0 becomes −1..1.
    /// </summary>
    private static (double Low, double High) Expand(double low, double high)
    {
        if (high <= low)
        {
            var pad = Math.Max(1, Math.Abs(low) * 0.05);
            return (low - pad, high + pad);
        }
        var extra = (high - low) * 0.08;
        return (low - extra, high + extra);
    }

    /// <summary>
    /// This is the range used when no viewport is given. Bars and donut never read it, so they get
    /// a unit range.
    /// </summary>
    public static BratedorPlotRange FullRange(ChartSpec spec, BratedorChartKind kind) => kind switch
    {
        BratedorChartKind.Scatter => Scatter(spec),
        BratedorChartKind.Series => Series(spec),
        BratedorChartKind.StackedArea => Stack(spec),
        _ => new(0, 1, 0, 1)
    };

    /// <summary>
    /// The x axis always reaches 0 and any reference value, while y fits the finite points. Here
    /// FixedMinimum replaces the lower x bound, whereas Series applies it to y.
    /// </summary>
    private static BratedorPlotRange Scatter(ChartSpec spec)
    {
        var p = spec.Points.Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y)).ToArray();
        if (p.Length == 0) return new(0, 1, 0, 1);
        var maxX = p.Max(point => point.X);
        if (spec.Reference is { } reference) maxX = Math.Max(maxX, reference);
        var x = PaddedRange(Math.Min(0, p.Min(point => point.X)), maxX, spec.XScale);
        var y = PaddedRange(p.Min(point => point.Y), p.Max(point => point.Y), spec.YScale);
        return new(spec.FixedMinimum ?? x.Low, x.High, y.Low, y.High);
    }

    /// <summary>
    /// Only samples with a finite centre and a finite X count. With a Horizon the x axis runs from
    /// 0 to the Horizon. Without one it covers the data plus 0 and reaches at least 1, so X values
    /// 1..12 give 0..12. The x span is unpadded, while y covers the band bounds, falling back to
    /// the centre, and the reference.
    /// </summary>
    private static BratedorPlotRange Series(ChartSpec spec)
    {
        var samples = spec.Series.SelectMany(s => s.Samples).Where(s => s.Centre is { } value && double.IsFinite(value) && double.IsFinite(s.X)).ToArray();
        if (samples.Length == 0) return new(0, 1, 0, 1);
        var high = spec.Horizon ?? Math.Max(1.0, samples.Max(s => s.X));
        var low = spec.Horizon is null ? Math.Min(0, samples.Min(s => s.X)) : 0;
        // Centre is non-null here because the filter above kept only samples with a finite centre.
        var min = samples.Min(s => s.Lower is { } lo && double.IsFinite(lo) ? lo : s.Centre!.Value);
        var max = samples.Max(s => s.Upper is { } up && double.IsFinite(up) ? up : s.Centre!.Value);
        if (spec.Reference is { } reference)
        {
            min = Math.Min(min, reference);
            max = Math.Max(max, reference);
        }
        var y = Expand(min, max);
        var x = Expand(low, high);
        // The padded value is used only when the span is empty. A Horizon of 0 gives Expand(0, 0)
        // = (−1, 1), so x runs from 0 to 1.
        var xHigh = high > low ? high : x.High;
        return new(low, xHigh, spec.FixedMinimum ?? y.Low, spec.FixedMaximum ?? y.High);
    }

    /// <summary>
    /// The y range is always 0..1 whatever the stacked totals, and x is padded by 8%. Samples are
    /// not filtered for finiteness here.
    /// </summary>
    private static BratedorPlotRange Stack(ChartSpec spec)
    {
        var samples = spec.Stacks.SelectMany(s => s.Samples).ToArray();
        if (samples.Length == 0) return new(0, 1, 0, 1);
        var x = Expand(samples.Min(s => s.X), samples.Max(s => s.X));
        return new(x.Low, x.High, 0, 1);
    }

    /// <summary>
    /// Keeps the data point under the cursor fixed on screen while scaling the span by the factor;
    /// a factor below 1 zooms in. With range 0..10, the cursor 25% across and factor 0.5, the
    /// centre is 2.5 and the new width 5, giving 1.25..6.25 with 2.5 still 25% across. Y fractions
    /// count up from the plot bottom because screen y grows downward.
    /// </summary>
    public static BratedorPlotRange? Zoom(BratedorPlotRange r, BratedorRect plot, BratedorPoint cursor, double factor)
    {
        var fractionX = (cursor.X - plot.X) / plot.Width;
        var fractionY = (plot.Bottom - cursor.Y) / plot.Height;
        var centreX = r.X0 + fractionX * (r.X1 - r.X0);
        var centreY = r.Y0 + fractionY * (r.Y1 - r.Y0);
        var width = (r.X1 - r.X0) * factor;
        var height = (r.Y1 - r.Y0) * factor;
        // Returns null when the span would shrink below about 1e-9 (or 1e-12 of the centre's
        // magnitude) or becomes non-finite, so the caller can keep its current range.
        if (width < Math.Max(1e-9, Math.Abs(centreX) * 1e-12) || height < Math.Max(1e-9, Math.Abs(centreY) * 1e-12) || !double.IsFinite(width + height)) return null;
        return new(centreX - fractionX * width, centreX + (1 - fractionX) * width, centreY - fractionY * height, centreY + (1 - fractionY) * height);
    }

    /// <summary>
    /// Converts a pixel drag into data units. Dragging right subtracts from x so the content
    /// follows the pointer, and y is added because screen y is inverted. With a 500 px plot showing
    /// 0..10, a 50 px drag right gives −1..9.
    /// </summary>
    public static BratedorPlotRange Pan(BratedorPlotRange start, BratedorRect plot, double dx, double dy)
    {
        var x = dx / plot.Width * (start.X1 - start.X0);
        var y = dy / plot.Height * (start.Y1 - start.Y0);
        return new(start.X0 - x, start.X1 - x, start.Y0 + y, start.Y1 + y);
    }

    /// <summary>
    /// Below 230×180 px only the title, subtitle and an enlarge notice are drawn and no hit regions
    /// are made. An unknown kind gets just the title block.
    /// </summary>
    public static BratedorChartScene Build(ChartSpec spec, BratedorChartKind kind, double width, double height, BratedorPlotRange? viewport, BratedorTextMeasure measure, string? activeKey = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var scene = new BratedorChartScene();
        var shapes = scene.Shapes;
        shapes.Add(new BratedorText(spec.Title, new BratedorRect(16, 12, Math.Max(1, width - 32), 23), 16, Ink, true));
        shapes.Add(new BratedorText(spec.Subtitle, new BratedorRect(16, 39, Math.Max(1, width - 32), 36), 11, Muted, false, BratedorTextAlign.Left, false, true));
        if (width < 230 || height < 180)
        {
            shapes.Add(new BratedorText(EnlargeMessage, new BratedorRect(16, 85, Math.Max(1, width - 32), 60), 11, Muted, false, BratedorTextAlign.Left, false, true));
        }
        else
        {
            var builder = new Builder(spec, kind, width, height, viewport, measure, scene);
            switch (kind)
            {
                case BratedorChartKind.Bar: builder.Bars(); break;
                case BratedorChartKind.Scatter: builder.Scatter(); break;
                case BratedorChartKind.Series: builder.Series(); break;
                case BratedorChartKind.StackedArea: builder.Stacked(); break;
                case BratedorChartKind.Donut: builder.Donut(); break;
            }
        }
        // Outlines the hit whose key equals activeKey. LastOrDefault takes the most recently added
        // match when keys repeat, and the outline is added last so it draws above every other
        // shape.
        var active = scene.Hits.LastOrDefault(h => h.Key == activeKey);
        if (active is not null) shapes.Add(new BratedorBox(active.Bounds.Inflate(2), null, Ink, 1.2, true));
        return scene;
    }

    /// <summary>
    /// Read once when the type is initialised, so later changes to the current culture do not
    /// affect chart text.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    private static readonly BratedorPaint Ink = new(BratedorInk.Ink, 0, 255);
    private static readonly BratedorPaint Muted = new(BratedorInk.Muted, 0, 255);
    private static readonly BratedorPaint GridPaint = new(BratedorInk.Grid, 0, 255);
    private static readonly BratedorPaint ReferencePaint = new(BratedorInk.Reference, 0, 255);
    private static readonly BratedorPaint Failed = new(BratedorInk.Failed, 0, 255);

    internal static (double Low, double High) PaddedRange(double low, double high, ChartScale scale)
    {
        if (high > low) return Expand(low, high);
        var pad = scale == ChartScale.Percent ? Math.Max(0.0025, Math.Abs(low) * 0.05) : Math.Max(1, Math.Abs(low) * 0.05);
        return (low - pad, high + pad);
    }

    /// <summary>
    /// Holds one Build call's inputs and writes into its scene. The plot and range fields stay
    /// unset until Prepare runs.
    /// </summary>
    private sealed class Builder
    {
        private ChartSpec spec;
        private BratedorChartKind kind;
        private double width, height;
        private BratedorPlotRange? viewport;
        private BratedorTextMeasure measure;
        private BratedorChartScene scene;
        private BratedorRect plot;
        private BratedorPlotRange range;

        public Builder(ChartSpec spec, BratedorChartKind kind, double width, double height, BratedorPlotRange? viewport, BratedorTextMeasure measure, BratedorChartScene scene)
        {
            this.spec = spec;
            this.kind = kind;
            this.width = width;
            this.height = height;
            this.viewport = viewport;
            this.measure = measure;
            this.scene = scene;
        }

        /// <summary>
        /// Shapes are drawn in the order they are appended, so later entries cover earlier ones.
        /// </summary>
        private List<BratedorShape> S => scene.Shapes;

        /// <summary>
        /// The optional predicate lets a hit test more precisely than its bounding rectangle; Donut
        /// uses it for wedge shapes.
        /// </summary>
        private void Hit(BratedorRect bounds, string key, string detail, int? policy = null, Func<BratedorPoint, bool>? contains = null) =>
            scene.Hits.Add(new BratedorChartHit(bounds, key, detail, policy, contains));

        private void Empty() => S.Add(new BratedorText(spec.EmptyMessage, new BratedorRect(20, 105, Math.Max(1, width - 40), Math.Max(1, height - 125)), 13, Muted, false, BratedorTextAlign.Left, false, true));

        private static BratedorPaint Palette(int index, byte alpha = 255) => new(BratedorInk.Palette, index, alpha);

        private static BratedorPaint Allocation(int index, byte alpha = 255) => new(BratedorInk.Allocation, index, alpha);

        /// <summary>
        /// Draws horizontal bars with a horizontal value axis. The axis always includes 0, every
        /// finite lower bound, upper bound, comparison and the reference. Unless FixedMaximum is
        /// set, 10% headroom is added on the right.
        /// </summary>
        public void Bars()
        {
            var bars = spec.Bars.Where(b => double.IsFinite(b.Value)).ToArray();
            if (bars.Length == 0) { Empty(); return; }
            var min = spec.FixedMinimum ?? Math.Min(0d, bars.Min(b => Math.Min(b.Value, b.Lower is { } lo && double.IsFinite(lo) ? lo : b.Value)));
            var max = spec.FixedMaximum ?? Math.Max(0d, bars.Max(b => Math.Max(b.Value, Math.Max(b.Comparison ?? b.Value, b.Upper is { } up && double.IsFinite(up) ? up : b.Value))));
            if (spec.Reference is { } reference)
            {
                min = Math.Min(min, reference);
                max = Math.Max(max, reference);
            }
            // Keeps Sx from dividing by zero when every value and bound is equal.
            if (max <= min) max = min + 1;
            if (spec.FixedMaximum is null) max += (max - min) * 0.1;
            // The label column takes 30% of the width, clamped to 140..300 px. The last 96 px hold
            // the value text drawn at plot.Right + 8.
            var left = Math.Clamp(width * 0.3, 140, 300);
            var right = width - 96;
            var top = 106.0;
            var plot = new BratedorRect(left, top, Math.Max(1, right - left), bars.Length * 36);
            var bottom = top + bars.Length * 36;
            var hasIntervals = bars.Any(b => b.Lower is not null && b.Upper is not null);
            // The hint depends on the data. Intervals take priority over comparison markers, and
            // the circle/square wording matches the markers drawn below.
            S.Add(new BratedorText(hasIntervals ? "Coloured: target · grey: reference" : bars.Any(b => b.Comparison is not null) ? "Circle: passes both mandates · square: at least one fails" : "Hover a bar for its values and definitions", new BratedorRect(16, 81, Math.Max(1, width - 32), 18), 11, Muted));
            foreach (var tick in Ticks(min, max))
            {
                var x = Sx(tick);
                S.Add(new BratedorLine(new(x, plot.Y), new(x, bottom), GridPaint));
                S.Add(new BratedorText(Number(tick, spec.XScale, true), new BratedorRect(x - 37, bottom + 9, 74, 18), 11, Muted, false, BratedorTextAlign.Centre));
            }
            // Draws the zero line after the grid so it stays visible over the tick lines.
            S.Add(new BratedorLine(new(Sx(0), plot.Y), new(Sx(0), bottom), new BratedorPaint(BratedorInk.Zero, 0, 255)));
            for (var index = 0; index < bars.Length; index++)
            {
                var bar = bars[index];
                var y = plot.Y + index * 36;
                var rowBounds = new BratedorRect(8, y - 1, width - 16, 35);
                if (bar.Selected) S.Add(new BratedorBox(rowBounds, new BratedorPaint(BratedorInk.Selected, 0, 255)));
                var fill = bar.Feasible ? Palette(bar.ColorIndex) : Failed;
                S.Add(new BratedorText(bar.Label, new BratedorRect(25, y, Math.Max(1, plot.X - 33), 34), 12, Ink, false, BratedorTextAlign.Left, true));
                if (bar.PolicyIndex is not null)
                {
                    if (bar.Feasible) S.Add(new BratedorEllipse(new(12.5, y + 16.5), 3.5, fill));
                    else S.Add(new BratedorBox(new(9, y + 13, 7, 7), fill));
                }
                var x = Sx(bar.Value);
                var zero = Sx(0);
                // The bar runs from zero to the value on either side. It is 10 px tall rather than
                // 16 when any bar has an interval, leaving room for the whisker at y + 17. The
                // minimum width of 1 px keeps a zero value visible.
                S.Add(new BratedorBox(new(Math.Min(zero, x), y + 9, Math.Max(1, Math.Abs(x - zero)), hasIntervals ? 10 : 16), fill));
                if (bar.Comparison is { } comparison)
                {
                    var comparisonX = Sx(comparison);
                    S.Add(new BratedorBox(new(Math.Min(zero, comparisonX), y + 23, Math.Max(1, Math.Abs(comparisonX - zero)), 6), new BratedorPaint(BratedorInk.ReferenceBar, 0, 255)));
                }
                // The whisker is drawn only when both bounds are finite, although hasIntervals
                // counts any non-null pair.
                if (bar.Lower is { } lowerValue && bar.Upper is { } rightValue && double.IsFinite(lowerValue) && double.IsFinite(rightValue))
                {
                    S.Add(new BratedorLine(new(Sx(lowerValue), y + 17), new(Sx(rightValue), y + 17), Ink, 1.5));
                    S.Add(new BratedorLine(new(Sx(lowerValue), y + 12), new(Sx(lowerValue), y + 22), Ink, 1.5));
                    S.Add(new BratedorLine(new(Sx(rightValue), y + 12), new(Sx(rightValue), y + 22), Ink, 1.5));
                }
                S.Add(new BratedorText(Number(bar.Value, spec.XScale), new BratedorRect(plot.Right + 8, y + 9, 82, 20), 12, Ink));
                // The hit covers the whole row, label included, not just the bar.
                Hit(rowBounds, bar.Key, bar.Detail, bar.PolicyIndex);
            }
            if (spec.Reference is { } referenceValue)
            {
                var x = Sx(referenceValue);
                S.Add(new BratedorLine(new(x, plot.Y), new(x, bottom), ReferencePaint, 1.5, true));
                // Clamps the label's left edge inside the plot. Math.Max stops the clamp's upper
                // limit from falling below plot.X on narrow plots, since Math.Clamp throws when
                // min exceeds max.
                S.Add(new BratedorText(spec.ReferenceLabel + " " + Number(referenceValue, spec.XScale), new BratedorRect(Math.Clamp(x - 70, plot.X, Math.Max(plot.X, plot.Right - 140)), bottom + 32, 220, 18), 11, ReferencePaint));
            }
            S.Add(new BratedorText(spec.XLabel, new BratedorRect(plot.X, bottom + 53, plot.Width, 28), 11, Muted, false, BratedorTextAlign.Centre, false, true));

            // Maps linearly from min..max onto the plot width. Values beyond a fixed minimum or
            // maximum are not clamped.
            double Sx(double value) => plot.X + (value - min) / (max - min) * plot.Width;
        }

        /// <summary>
        /// Scatter, Series and Stacked must call this first, because Map, Axes and the hit
        /// placement read plot and range. Storing both in the scene keeps the geometry used for
        /// drawing with the result.
        /// </summary>
        private void Prepare()
        {
            plot = BratedorChartLayout.PlotArea(spec, kind, width, height);
            range = viewport ?? BratedorChartLayout.FullRange(spec, kind);
            scene.Plot = plot;
            scene.Range = range;
        }

        /// <summary>
        /// Converts data to pixels with y inverted. With range 0..10, plot X 88 and width 400, x =
        /// 5 maps to 288. Clamping the fraction to ±1e4 keeps far-off points at bounded coordinates
        /// when zoomed in.
        /// </summary>
        private BratedorPoint Map(double x, double y)
        {
            var r = range;
            return new(plot.X + Math.Clamp((x - r.X0) / (r.X1 - r.X0), -1e4, 1e4) * plot.Width,
                plot.Bottom - Math.Clamp((y - r.Y0) / (r.Y1 - r.Y0), -1e4, 1e4) * plot.Height);
        }

        /// <summary>
        /// Ticks come from the current range, so the grid and labels follow zoom and pan. Y labels
        /// sit right-aligned in the left margin, and x labels are centred under each tick.
        /// </summary>
        private void Axes()
        {
            var r = range;
            S.Add(new BratedorText(spec.YLabel, new BratedorRect(plot.X, 80, plot.Width, 18), 11, Muted));
            foreach (var y in Ticks(r.Y0, r.Y1))
            {
                var p = Map(r.X0, y);
                S.Add(new BratedorLine(new(plot.X, p.Y), new(plot.Right, p.Y), GridPaint));
                S.Add(new BratedorText(Number(y, spec.YScale, true), new BratedorRect(2, p.Y - 7, plot.X - 10, 18), 11, Muted, false, BratedorTextAlign.Right));
            }
            foreach (var x in Ticks(r.X0, r.X1))
            {
                var p = Map(x, r.Y0);
                S.Add(new BratedorLine(new(p.X, plot.Y), new(p.X, plot.Bottom), GridPaint));
                S.Add(new BratedorText(Number(x, spec.XScale, true), new BratedorRect(p.X - 35, plot.Bottom + 8, 70, 18), 11, Muted, false, BratedorTextAlign.Centre));
            }
            S.Add(new BratedorText(spec.XLabel, new BratedorRect(plot.X, plot.Bottom + 29, plot.Width, 20), 11, Muted, false, BratedorTextAlign.Centre));
        }

        public void Scatter()
        {
            Prepare();
            // Ordering by Selected puts selected points last. They draw on top, and their hits
            // come after the others.
            var points = spec.Points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).OrderBy(p => p.Selected).ToArray();
            if (points.Length == 0) { Empty(); return; }
            Axes();
            // The clip pair confines reference lines, series lines and markers to the plot; the
            // minimum-risk annotation is added after clipping ends.
            S.Add(new BratedorClip(plot));
            if (spec.Reference is { } reference)
            {
                var x = Map(reference, range.Y0).X;
                S.Add(new BratedorLine(new(x, plot.Y), new(x, plot.Bottom), ReferencePaint, 1.5, true));
            }
            foreach (var series in spec.Series)
            {
                var coordinates = series.Samples.Where(p => p.Centre is { } v && double.IsFinite(v)).Select(p => Map(p.X, p.Centre!.Value)).ToArray();
                if (coordinates.Length > 1) S.Add(new BratedorPolyline(coordinates, Palette(series.ColorIndex), 2.5));
            }
            // Asset-class names are labelled only when there are at most 15 asset points; beyond
            // that, only the diamonds are drawn.
            var assetPoints = points.Count(p => p.AssetClass) <= 15;
            foreach (var point in points)
            {
                var q = Map(point.X, point.Y);
                // Points mapped outside the plot get neither a marker nor a hit region.
                if (!plot.Contains(q)) continue;
                var size = point.Selected ? 7 : point.Highlight ? 6 : 5;
                var fill = point.Feasible ? Palette(point.ColorIndex) : Failed;
                var stroke = point.Selected ? 2 : point.Highlight ? 1.8 : 1;
                var rect = new BratedorRect(q.X - size, q.Y - size, size * 2, size * 2);
                if (point.AssetClass)
                {
                    S.Add(new BratedorPolygon(new[] { new BratedorPoint(q.X, q.Y - size - 1), new(q.X + size + 1, q.Y), new(q.X, q.Y + size + 1), new(q.X - size - 1, q.Y) }, fill, Ink, stroke));
                    if (assetPoints) S.Add(new BratedorText(point.Key.Replace("Asset class: ", ""), new BratedorRect(q.X + 8, q.Y + 3, 200, 14), 9, Muted));
                }
                else if (point.Feasible) S.Add(new BratedorEllipse(q, size, fill, Ink, stroke));
                else S.Add(new BratedorBox(rect, fill, Ink, stroke));
                // A negative PolicyIndex is passed as null, so the hit carries no policy.
                Hit(rect.Inflate(5), point.Key, point.Detail, point.PolicyIndex < 0 ? null : point.PolicyIndex);
            }
            S.Add(new BratedorClip(null));
            var minimum = points.FirstOrDefault(p => p.MinimumRisk);
            if (minimum is not null)
            {
                var q = Map(minimum.X, minimum.Y);
                if (plot.Contains(q))
                {
                    S.Add(new BratedorLine(q, new(q.X, plot.Bottom), Palette(0), 1, false, true));
                    S.Add(new BratedorEllipse(q, 10, null, Palette(0), 2.5));
                    // Risk and return are formatted as P2 whatever the axis scales.
                    var lines = new[] { "Minimum risk found", "Risk " + minimum.X.ToString("P2", Culture) + " · return " + minimum.Y.ToString("P2", Culture) };
                    var w = lines.Max(l => measure(l, 10, false)) + 2;
                    const double h = 28;
                    // Places the label box up and to the right of the point, then clamps it inside
                    // the plot. Math.Max guards the clamp when the plot is narrower or shorter
                    // than the box.
                    var x = Math.Clamp(q.X + 14, plot.X, Math.Max(plot.X, plot.Right - w - 8));
                    var y = Math.Clamp(q.Y - h - 14, plot.Y, Math.Max(plot.Y, plot.Bottom - h - 8));
                    S.Add(new BratedorBox(new(x - 4, y - 3, w + 8, h + 6), new BratedorPaint(BratedorInk.LabelBackground, 0, 255)));
                    S.Add(new BratedorText(lines[0], new BratedorRect(x, y, w, h / 2), 10, Ink));
                    S.Add(new BratedorText(lines[1], new BratedorRect(x, y + h / 2, w, h / 2), 10, Ink));
                }
            }
            S.Add(new BratedorText((spec.Series.Length > 0 ? spec.Series[0].Name : "Frozen candidate points") + (points.Any(p => p.AssetClass) ? " · diamonds: standalone asset classes" : "") + " · click portfolio points to select", new BratedorRect(16, plot.Bottom + 54, Math.Max(1, width - 32), 22), 11, Muted));
        }

        /// <summary>
        /// Yields maximal finite runs; gaps remain visible without being joined.
        /// </summary>
        private static IEnumerable<ChartSample[]> Segments(ChartSeries series)
        {
            var segment = new List<ChartSample>();
            foreach (var sample in series.Samples)
            {
                // A sample with a non-finite centre or X ends the current run and is dropped.
                // Centres 1, NaN, 2, 3 yield [1] and [2, 3], and consecutive gaps yield no empty
                // runs.
                if (sample.Centre is { } c && double.IsFinite(c) && double.IsFinite(sample.X)) { segment.Add(sample); continue; }
                if (segment.Count > 0) { yield return segment.ToArray(); segment.Clear(); }
            }
            if (segment.Count > 0) yield return segment.ToArray();
        }

        /// <summary>
        /// In step mode each sample first gets a point at the previous value, giving a
        /// horizontal-then-vertical stair. Samples (0, 1) and (1, 3) become (0, 1), (1, 1), (1, 3).
        /// </summary>
        private BratedorPoint[] Coordinates(ChartSample[] samples, Func<ChartSample, double> value, bool step)
        {
            var points = new List<BratedorPoint>();
            for (var index = 0; index < samples.Length; index++)
            {
                if (step && index > 0) points.Add(Map(samples[index].X, value(samples[index - 1])));
                points.Add(Map(samples[index].X, value(samples[index])));
            }
            return points.ToArray();
        }

        public void Series()
        {
            Prepare();
            // The empty test checks only for a finite centre. A series whose X values are all
            // non-finite still passes, but Segments then yields nothing for it.
            if (!spec.Series.Any(s => s.Samples.Any(p => p.Centre is { } v && double.IsFinite(v)))) { Empty(); return; }
            Axes();
            S.Add(new BratedorClip(plot));
            if (spec.Reference is { } reference)
            {
                // The reference is a horizontal line at that y value, unlike the vertical line in
                // Scatter.
                var y = Map(range.X0, reference).Y;
                S.Add(new BratedorLine(new(plot.X, y), new(plot.Right, y), ReferencePaint, 1.5, true));
            }
            foreach (var series in spec.Series)
            {
                var paint = Palette(series.ColorIndex);
                var thickness = series.Dashed ? 1.5 : 2.8;
                foreach (var sample in Segments(series))
                {
                    // The band is filled only when every sample in the run has finite bounds.
                    // Upper points run forward and lower points run backward, closing one polygon
                    // at alpha 40.
                    if (series.Envelope && !series.Discrete && sample.Length > 1 && sample.All(p => p.Lower is { } a && double.IsFinite(a) && p.Upper is { } b && double.IsFinite(b)))
                    {
                        var upper = Coordinates(sample, p => p.Upper!.Value, series.Step);
                        var lower = Coordinates(sample, p => p.Lower!.Value, series.Step);
                        S.Add(new BratedorPolygon(upper.Concat(lower.Reverse()).ToArray(), Palette(series.ColorIndex, 40)));
                    }
                    var points = Coordinates(sample, p => p.Centre!.Value, series.Step);
                    if (points.Length > 1 && !series.Discrete) S.Add(new BratedorPolyline(points, paint, thickness, series.Dashed));
                    foreach (var q in sample)
                    {
                        var p = Map(q.X, q.Centre!.Value);
                        if (!plot.Contains(p)) continue;
                        if (series.Discrete && q.Lower is { } low && q.Upper is { } high)
                        {
                            var lowY = Map(q.X, low).Y;
                            var highY = Map(q.X, high).Y;
                            S.Add(new BratedorLine(new(p.X, lowY), new(p.X, highY), paint, thickness, series.Dashed, false));
                            S.Add(new BratedorLine(new(p.X - 4, lowY), new(p.X + 4, lowY), paint, thickness, false, false));
                            S.Add(new BratedorLine(new(p.X - 4, highY), new(p.X + 4, highY), paint, thickness, false, false));
                        }
                        // Dots are drawn only for runs of 24 samples or fewer, or for discrete
                        // series, to keep dense lines readable.
                        if (sample.Length <= 24 || series.Discrete) S.Add(new BratedorEllipse(p, 3, paint));
                        // Without shared hover, each sample gets a 16 px full-height column keyed
                        // by series and X.
                        if (!spec.SharedHover) Hit(new BratedorRect(p.X - 8, plot.Y, 16, plot.Height), series.Name + " / " + q.X.ToString(Culture), q.Detail + "\nSeries: " + series.Name);
                    }
                }
            }

            if (spec.SharedHover)
            {
                // Keeps one stop per distinct X that has detail text; the first sample at that X
                // supplies the detail. Samples with empty detail are skipped.
                var stops = spec.Series.SelectMany(x => x.Samples).Where(x => double.IsFinite(x.X) && x.Detail.Length > 0)
                    .GroupBy(x => x.X).OrderBy(x => x.Key).Select(x => x.First()).ToArray();
                for (var index = 0; index < stops.Length; index++)
                {
                    var x = Map(stops[index].X, range.Y0).X;
                    // Each stop's column runs between the midpoints to its neighbours and is
                    // clipped to the plot. For stops at pixels 100, 140 and 200, the middle column
                    // spans 120..170.
                    var left = index == 0 ? plot.X : (Map(stops[index - 1].X, range.Y0).X + x) / 2;
                    var right = index == stops.Length - 1 ? plot.Right : (Map(stops[index + 1].X, range.Y0).X + x) / 2;
                    left = Math.Max(plot.X, left);
                    right = Math.Min(plot.Right, right);
                    if (right > left) Hit(new BratedorRect(left, plot.Y, right - left, plot.Height), "Month / " + stops[index].X.ToString(Culture), stops[index].Detail);
                }
            }
            S.Add(new BratedorClip(null));
            var legendLeft = 16.0;
            var legendY = plot.Bottom + 54;
            foreach (var line in spec.Series)
            {
                // Wraps the legend by measured width. Each entry takes the text width plus 46 px,
                // which covers the 24 px swatch offset and the spacing, and each new row is 18 px
                // lower.
                var labelWidth = measure(line.Name, 11, false) + 46;
                if (legendLeft + labelWidth > width - 20)
                {
                    legendLeft = 16;
                    legendY += 18;
                }
                S.Add(new BratedorLine(new(legendLeft, legendY + 8), new(legendLeft + 18, legendY + 8), Palette(line.ColorIndex), 2.5, line.Dashed, false));
                S.Add(new BratedorText(line.Name, new BratedorRect(legendLeft + 24, legendY, labelWidth, 18), 11, Muted));
                legendLeft += labelWidth;
            }
            if (spec.Reference is { } referenceValue)
            {
                // The reference note sits one row below the last legend row.
                S.Add(new BratedorText("Dashed: " + spec.ReferenceLabel + " " + Number(referenceValue, spec.YScale), new BratedorRect(16, legendY + 18, Math.Max(1, width - 30), 25), 11, ReferencePaint));
            }
        }

        /// <summary>
        /// Fits the right axis to the finite RightSeries centres. A flat series is padded by 10% of
        /// |low|, at least 0.001, so 0.05..0.05 becomes 0.045..0.055. With no values the range is
        /// 0..1.
        /// </summary>
        private (double Low, double High) RiskRange()
        {
            var values = spec.RightSeries.SelectMany(s => s.Samples).Where(s => s.Centre is { } value && double.IsFinite(value)).Select(s => s.Centre!.Value).ToArray();
            if (values.Length == 0) return (0, 1);
            var low = values.Min();
            var high = values.Max();
            return high - low < 1e-9 ? (low - Math.Max(.001, Math.Abs(low) * .1), high + Math.Max(.001, Math.Abs(low) * .1)) : Expand(low, high);
        }

        public void Stacked()
        {
            Prepare();
            // The first stack's sample count sets the number of columns that every stack is
            // accumulated over.
            if (spec.Stacks.Length == 0 || spec.Stacks[0].Samples.Length == 0) { Empty(); return; }
            Axes();
            S.Add(new BratedorClip(plot));
            var n = spec.Stacks[0].Samples.Length;
            var lower = new double[n];
            foreach (var st in spec.Stacks)
            {
                // Each stack's top edge is the running total plus its centre. Null centres and
                // missing samples add 0, so the first stack sits on the bottom.
                var upper = lower.Select((v, i) => v + (i < st.Samples.Length && st.Samples[i].Centre is { } value ? value : 0)).ToArray();
                var count = Math.Min(n, st.Samples.Length);
                // Mirrors Coordinates, including the stair points for step stacks, but reads
                // values from the cumulative arrays by index.
                BratedorPoint[] curve(double[] values)
                {
                    var list = new List<BratedorPoint>();
                    for (var i = 0; i < count; i++)
                    {
                        if (st.Step && i > 0) list.Add(Map(st.Samples[i].X, values[i - 1]));
                        list.Add(Map(st.Samples[i].X, values[i]));
                    }
                    return list.ToArray();
                }
                if (count > 1)
                {
                    // The band runs forward along the top edge and back along the previous stack's
                    // edge, so bands touch without gaps.
                    S.Add(new BratedorPolygon(curve(upper).Concat(curve(lower).Reverse()).ToArray(), Allocation(st.ColorIndex, 235)));
                    S.Add(new BratedorPolyline(curve(upper), Allocation(st.ColorIndex), .9));
                }
                else if (count == 1)
                {
                    // A lone sample cannot form a band, so it is drawn as a 32 px wide column from
                    // its lower edge to its upper edge.
                    var x = Map(st.Samples[0].X, 0).X;
                    var y = Map(st.Samples[0].X, upper[0]).Y;
                    var baseline = Map(st.Samples[0].X, lower[0]).Y;
                    S.Add(new BratedorBox(new(x - 16, y, 32, Math.Max(0, baseline - y)), Allocation(st.ColorIndex, 235)));
                }
                for (var i = 0; i < count; i++)
                {
                    var x = Map(st.Samples[i].X, 0).X;
                    var top = Map(st.Samples[i].X, upper[i]).Y;
                    var bottom = Map(st.Samples[i].X, lower[i]).Y;
                    // Each hit spans the stack's own band at that X, with a minimum height of 4 px
                    // so thin layers can still be pointed at.
                    var hit = new BratedorRect(x - 8, top, 16, Math.Max(4, bottom - top));
                    Hit(hit, st.Name + " / " + st.Samples[i].X.ToString(Culture), st.Name + " · " + st.Samples[i].Centre?.ToString("P2", Culture) + "\n" + st.Samples[i].Detail, st.Samples[i].PolicyIndex);
                }
                // Passes this stack's top edge on as the next stack's baseline.
                lower = upper;
            }
            var risk = RiskRange();
            // X uses the shared range, but y uses the risk range against the right axis. Unlike
            // Map, this is not clamped.
            BratedorPoint P(ChartSample s) => new(Map(s.X, 0).X, plot.Bottom - (s.Centre!.Value - risk.Item1) / (risk.Item2 - risk.Item1) * plot.Height);
            foreach (var line in spec.RightSeries)
            {
                var valid = line.Samples.Where(x => x.Centre is { } value && double.IsFinite(value)).ToArray();
                var coordinates = valid.Select(P).ToArray();
                if (coordinates.Length > 1)
                {
                    // The wide halo drawn first keeps the risk line readable over the filled
                    // bands.
                    S.Add(new BratedorPolyline(coordinates, new BratedorPaint(BratedorInk.Halo, 0, 230), 5.5));
                    S.Add(new BratedorPolyline(coordinates, Ink, 2.7));
                }
                foreach (var sample in valid)
                {
                    var point = P(sample);
                    S.Add(new BratedorEllipse(point, 3, Ink));
                    var hit = new BratedorRect(point.X - 8, point.Y - 8, 16, 16);
                    Hit(hit, line.Name + " / " + sample.X.ToString(Culture), line.Name + " · " + sample.Centre?.ToString("P3", Culture) + "\n" + sample.Detail, sample.PolicyIndex);
                }
            }
            S.Add(new BratedorClip(null));
            S.Add(new BratedorText("Right: " + spec.RightLabel, new BratedorRect(plot.X, 90, plot.Width, 18), 10, Ink));
            // Right-axis ticks use the risk range and are positioned with the same formula as P.
            foreach (var tick in Ticks(risk.Low, risk.High))
            {
                var y = plot.Bottom - (tick - risk.Low) / (risk.High - risk.Low) * plot.Height;
                S.Add(new BratedorText(Number(tick, spec.RightScale, true), new BratedorRect(plot.Right + 6, y - 7, 86, 18), 10, Ink));
            }
            var legendLeft = 16.0;
            var legendY = plot.Bottom + 53;
            foreach (var stack in spec.Stacks)
            {
                var labelWidth = measure(stack.Name, 10, false) + 28;
                if (legendLeft + labelWidth > width - 20)
                {
                    legendLeft = 16;
                    legendY += 18;
                }
                S.Add(new BratedorBox(new(legendLeft, legendY + 3, 10, 10), Allocation(stack.ColorIndex)));
                S.Add(new BratedorText(stack.Name, new BratedorRect(legendLeft + 15, legendY, labelWidth, 16), 10, Muted));
                legendLeft += labelWidth;
            }
            legendY += 20;
            S.Add(new BratedorText("Dark line: risk on the right axis · the funded mix normalises positive holdings; NAV weights and borrowing are in the details", new BratedorRect(16, legendY, Math.Max(1, width - 30), 32), 10, Muted, false, BratedorTextAlign.Left, false, true));
        }

        /// <summary>
        /// Keeps finite values above 1e-12, largest first. Up to six groups are shown as they are.
        /// With more than six, the top five stay and the rest merge into "Other groups" with colour
        /// index 15, so eight groups become five plus one merged wedge.
        /// </summary>
        public void Donut()
        {
            var bars = spec.Bars.Where(b => double.IsFinite(b.Value) && b.Value > 1e-12).OrderByDescending(b => b.Value).ToArray();
            if (bars.Length == 0) { Empty(); return; }
            var visible = bars.Take(5).ToList();
            if (bars.Length > 6)
            {
                var rest = bars.Skip(5).ToArray();
                visible.Add(new ChartBar("Other groups", "Other groups", rest.Sum(b => b.Value), "Other groups · positive funded share\n" + string.Join("\n\n", rest.Select(b => b.Detail)), 15));
            }
            else if (bars.Length == 6) visible.Add(bars[5]);
            // The legend uses two columns with 25 px rows, plus 24 px of spacing.
            var legendHeight = Math.Ceiling(visible.Count / 2.0) * 25 + 24;
            // The diameter is limited by the width and by the height left after the 90 px header,
            // the legend and spacing, with a floor of 40 px.
            var diameter = Math.Max(40, Math.Min(width - 48, height - 110 - legendHeight));
            var ring = new BratedorRect((width - diameter) / 2, 90, diameter, diameter);
            var centre = new BratedorPoint(ring.X + ring.Width / 2, ring.Y + ring.Height / 2);
            var outer = diameter / 2;
            var inner = outer * 0.64;
            var total = visible.Sum(b => b.Value);
            // Starts at −90°, which points up in screen coordinates, and adds each sweep in turn.
            var angle = -90.0;
            foreach (var bar in visible)
            {
                var start = angle;
                // Sweeps are shares of the visible total, so the ring always closes at 360° even
                // when the values do not sum to 1.
                var sweep = bar.Value / total * 360;
                S.Add(new BratedorWedge(centre, outer, inner, start, sweep, Allocation(bar.ColorIndex), new BratedorPaint(BratedorInk.Surface, 0, 255)));
                Hit(ring, bar.Key, bar.Detail, null, p =>
                {
                    var dx = p.X - centre.X;
                    var dy = p.Y - centre.Y;
                    var radius = Math.Sqrt(dx * dx + dy * dy);
                    // Adding 720 before the modulo keeps the angle from the wedge start within
                    // 0..360. A pointer at 170° against a start of −90° gives 260, and one at
                    // −170° against a start of 90° gives 100.
                    var delta = ((Math.Atan2(dy, dx) * 180 / Math.PI - start) + 720) % 360;
                    return radius >= inner && radius <= outer && delta <= sweep;
                });
                angle += sweep;
            }
            S.Add(new BratedorText("100%", new BratedorRect(centre.X - inner, centre.Y - 26, inner * 2, 42), Math.Clamp(diameter * 0.095, 18, 30), Ink, true, BratedorTextAlign.Centre));
            S.Add(new BratedorText("Positive funded mix", new BratedorRect(centre.X - inner, centre.Y + 14, inner * 2, 32), 11, Muted, false, BratedorTextAlign.Centre));
            var legendTop = ring.Bottom + 20;
            var column = (width - 36) / 2;
            for (var index = 0; index < visible.Count; index++)
            {
                var bar = visible[index];
                var x = 18 + index % 2 * column;
                var y = legendTop + index / 2 * 25;
                S.Add(new BratedorEllipse(new(x + 4.5, y + 9.5), 4.5, Allocation(bar.ColorIndex)));
                S.Add(new BratedorText(bar.Label, new BratedorRect(x + 16, y + 1, Math.Max(1, column - 72), 20), 11, Ink));
                // Prints the group's own value as a percentage, not its share of the visible
                // total.
                S.Add(new BratedorText(bar.Value.ToString("P1", Culture), new BratedorRect(x + column - 54, y + 1, 50, 20), 11, Ink, false, BratedorTextAlign.Right));
                // The legend row reuses the wedge's key and is added after the wedges, so Build
                // outlines the legend row for an active key.
                Hit(new BratedorRect(x, y, column, 23), bar.Key, bar.Detail);
            }
            S.Add(new BratedorText("NAV weights and borrowing are in the tables", new BratedorRect(16, legendTop + Math.Ceiling(visible.Count / 2.0) * 25 + 4, Math.Max(1, width - 32), 20), 11, Muted, false, BratedorTextAlign.Centre));
        }
    }
}
