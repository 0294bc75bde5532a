namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>One market quote, as the regulatory curve bootstraps read it.</summary>
public sealed class RegMarketQuote
{
    public string CurveId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double MaturityYears { get; set; }
    public string Instrument { get; set; } = string.Empty;
    /// <summary>One of <see cref="RegulatoryQuoteTypes"/>'s stored values.</summary>
    public string QuoteType { get; set; } = RegulatoryQuoteTypes.ParSemiAnnual;
    public double Rate { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>One benchmark spread or default cost row: a value by table, rating and maturity, in bp.</summary>
public sealed class RegTableValue
{
    public string TableId { get; set; } = string.Empty;
    public string Rating { get; set; } = string.Empty;
    public double MaturityYears { get; set; }
    /// <summary>
    /// Values are in basis points, not decimals: 150 means 1.5%.
    /// </summary>
    public double ValueBps { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>One weight of a regulatory spread: a rating, within a named weight set.</summary>
public sealed class RegWeight
{
    public string WeightSetId { get; set; } = string.Empty;
    public string Rating { get; set; } = string.Empty;
    /// <summary>
    /// How shares should add up is not checked here; that is left to whichever code reads the
    /// weight set.
    /// </summary>
    public double Weight { get; set; }
}

/// <summary>One shock row: the UP/DOWN rule of a yield curve's rate by maturity.</summary>
public sealed class RegShockRow
{
    public string TableId { get; set; } = string.Empty;
    public double MaturityYears { get; set; }
    /// <summary>The relative coefficient of the UP case.</summary>
    public double UpRelative { get; set; }
    /// <summary>Basis points added in the UP case.</summary>
    public double UpAbsoluteBps { get; set; }
    /// <summary>The relative coefficient of the DOWN case.</summary>
    public double DownRelative { get; set; }
    /// <summary>Basis points added in the DOWN case.</summary>
    public double DownAbsoluteBps { get; set; }
    /// <summary>The lowest value the DOWN case may produce.</summary>
    public double? DownFloor { get; set; }
}
