using System.Windows;
using System.Windows.Media;

namespace MimeNo.Services;

/// <summary>
/// The colours, text size and font the charts are drawn with, read from the theme's "Chart…"
/// colours at every use, so a chart redrawn after an appearance change follows the new theme. A
/// colour the theme lacks falls back to its light-theme value.
/// </summary>
public static class ChartPalette
{
    private static readonly FontFamily DefaultFont = new("Segoe UI");

    /// <summary>Fluent's body size, which the chart text sizes are written for.</summary>
    private const double BodySize = 14;

    public static Color Assets => Themed("ChartSeriesAssets", 0x2A, 0x78, 0xD6);
    public static Color DerivativeAssets => Themed("ChartSeriesDerivativeAssets", 0x1B, 0xAF, 0x7A);
    public static Color FinancingAssets => Themed("ChartSeriesFinancingAssets", 0x6B, 0x5F, 0xD3);
    public static Color Liabilities => Themed("ChartSeriesLiabilities", 0xEB, 0x68, 0x34);
    public static Color Margin => Themed("ChartSeriesMargin", 0xE8, 0xA3, 0x3C);
    public static Color Other => Themed("ChartSeriesOther", 0x8A, 0x8F, 0x98);
    public static Color DerivativeLiabilities => Themed("ChartSeriesDerivativeLiabilities", 0xC2, 0x3B, 0x6E);
    public static Color FinancingLiabilities => Themed("ChartSeriesFinancingLiabilities", 0xA0, 0x52, 0x2D);
    public static Color Capital => Themed("ChartSeriesCapital", 0x2E, 0x8B, 0x57);
    public static Color SecondaryCapital => Themed("ChartSeriesSecondaryCapital", 0x7F, 0xB7, 0x7E);

    public static Brush Text => Solid(Themed("ChartText", 0x1B, 0x1B, 0x1B));
    public static Brush MutedText => Solid(Themed("ChartMutedText", 0x61, 0x61, 0x61));
    public static Brush Axis => Solid(Themed("ChartAxis", 0x8A, 0x8A, 0x8A));
    public static Brush GridLine => Solid(Themed("ChartGridLine", 0xE5, 0xE5, 0xE5));
    public static Brush Surface => Solid(Themed("ChartSurface", 0xFF, 0xFF, 0xFF));

    /// <summary>Warnings drawn on a chart, such as a negative capital amount.</summary>
    public static Brush Critical => Solid(Themed("SystemFillColorCritical", 0xC4, 0x2B, 0x1C));

    /// <summary>The font of the app's appearance settings.</summary>
    public static FontFamily FontFamily => Application.Current?.TryFindResource("AppFontFamily") as FontFamily ?? DefaultFont;

    /// <summary>The eight colours for series without a colour of their own, in order.</summary>
    public static IReadOnlyList<Color> Categorical() =>
    [
        Themed("ChartSeries1", 0x2A, 0x78, 0xD6), Themed("ChartSeries2", 0xEB, 0x68, 0x34),
        Themed("ChartSeries3", 0x1B, 0xAF, 0x7A), Themed("ChartSeries4", 0x6B, 0x5F, 0xD3),
        Themed("ChartSeries5", 0xE8, 0xA3, 0x3C), Themed("ChartSeries6", 0xC2, 0x3B, 0x6E),
        Themed("ChartSeries7", 0x0E, 0x9A, 0xA7), Themed("ChartSeries8", 0x8A, 0x8F, 0x98),
    ];

    /// <summary>The n-th categorical colour, counting from 1; past the eighth the colours repeat.</summary>
    public static Color Series(int number)
    {
        var colours = Categorical();
        return colours[((number - 1) % colours.Count + colours.Count) % colours.Count];
    }

    /// <summary>A frozen brush of the colour, safe to share between drawings.</summary>
    public static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Black or white, whichever contrasts more with the fill (WCAG relative luminance), for a label
    /// drawn on a coloured segment.
    /// </summary>
    public static Brush LabelOn(Color fill)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Linear(fill.R) + 0.7152 * Linear(fill.G) + 0.0722 * Linear(fill.B);
        return (luminance + 0.05) / 0.05 >= 1.05 / (luminance + 0.05) ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// A chart text size, written for the 14-point body text, scaled to the body size of the
    /// appearance settings: 12 stays 12 at 14 and becomes 15.4 at 18.
    /// </summary>
    public static double TextSize(double size)
    {
        var body = Application.Current?.TryFindResource("AppFontSize") is double chosen && chosen > 0 ? chosen : BodySize;
        return Math.Round(size * body / BodySize, 1);
    }

    private static Color Themed(string key, byte red, byte green, byte blue) =>
        Application.Current?.TryFindResource(key) is Color color ? color : Color.FromRgb(red, green, blue);
}
