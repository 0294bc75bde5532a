namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// The zero rate grid an ALVIRIO run starts from, with notes on how that grid was got.
/// </summary>
public sealed class AlvirioMarketZeros
{
    public List<MarketCurvePoint> Market { get; } = new();
    public List<LlfrMarketPoint> Llfr { get; } = new();
    public List<string> Notes { get; } = new();

    /// <summary>Describes how the grid was produced.</summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Null by default; this is the only member whose default is not an empty value.
    /// </summary>
    public string? EndsBeforeFsp { get; set; }
}
