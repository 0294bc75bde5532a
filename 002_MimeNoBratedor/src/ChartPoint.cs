namespace MimeNo.Bratedor;

/// <summary>
/// One point of a scatter overlay.
/// </summary>
/// <param name="Key">Stable identifier used as the swatch-click key.</param>
/// <param name="X">Horizontal coordinate.</param>
/// <param name="Y">Vertical coordinate.</param>
/// <param name="Detail">Verification figures rendered as the popup detail.</param>
/// <param name="PolicyIndex">Policy this point identifies; meaningful for policy swatches only.</param>
/// <param name="Feasible">Whether the portfolio is feasible.</param>
/// <param name="Selected">Whether this portfolio is a chosen profile.</param>
/// <param name="ColorIndex">Zero-based policy colour index; meaningful for policy swatches only.</param>
/// <param name="Highlight">Whether this portfolio is drawn highlighted.</param>
/// <param name="AssetClass">Whether this swatch is an asset class rather than a policy normal.</param>
/// <param name="MinimumRisk">Whether this marker is the minimum-risk portfolio of its set.</param>
public sealed record ChartPoint(string Key, double X, double Y, string Detail,
    int PolicyIndex, bool Feasible, bool Selected, int ColorIndex = 0,
    bool Highlight = false, bool AssetClass = false, bool MinimumRisk = false);

/// <summary>
/// One plotted sample of a chart series.
/// </summary>
/// <param name="X">Horizontal coordinate, in chart units.</param>
/// <param name="Centre">Plotted value; may be absent.</param>
/// <param name="Lower">Lower band boundary; may be absent.</param>
/// <param name="Upper">Upper band boundary; may be absent.</param>
/// <param name="Detail">Verification figures rendered as the popup detail.</param>
/// <param name="PolicyIndex">Policy this sample identifies; may be absent.</param>
public sealed record ChartSample(double X, double? Centre,
    double? Lower = null, double? Upper = null, string Detail = "",
    int? PolicyIndex = null);

/// <summary>
/// A named series for a line chart.
/// </summary>
/// <param name="Name">Series label.</param>
/// <param name="Samples">Samples of the series.</param>
/// <param name="ColorIndex">Zero-based colour index.</param>
/// <param name="Step">Connect samples as a step path rather than a straight line.</param>
/// <param name="Envelope">Draw <see cref="ChartSample.Lower"/>/<see cref="ChartSample.Upper"/> as a shaded band.</param>
/// <param name="Discrete">Draw one marker per sample and no connecting path.</param>
/// <param name="Dashed">Draw the series dashed.</param>
public sealed record ChartSeries(string Name, ChartSample[] Samples,
    int ColorIndex = 0, bool Step = false, bool Envelope = false, bool Discrete = false,
    bool Dashed = false);

/// <summary>
/// A stacked-area series.
/// </summary>
/// <param name="Name">Series label.</param>
/// <param name="Samples">Samples of the series.</param>
/// <param name="ColorIndex">Zero-based fill colour index.</param>
/// <param name="Step">Connect samples as a step path rather than a straight line.</param>
public sealed record ChartStack(string Name, ChartSample[] Samples,
    int ColorIndex = 0, bool Step = false);
