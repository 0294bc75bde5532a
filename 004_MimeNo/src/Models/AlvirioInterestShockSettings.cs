/*
 * Holds the run-level options for generating interest-rate shock curves, with Method defaulting to
 * the 2015 regulation key, and the records of the generated curves. Each generated series carries
 * its currency, regime, curve type and scenario, the parameters noted for it, and a list of tenor
 * points.
 */
namespace MimeNo.Models;

/// <summary>
/// Run-level settings for generating ALVIRIO interest-rate shock curves.
/// </summary>
public sealed class AlvirioInterestShockSettings
{
    /// <summary>Generate shock curves even without explicit series entries.</summary>
    public bool GenerateAlways { get; set; }

    /// <summary>Method identifier; see <see cref="AlvirioInterestShockMethods"/>.</summary>
    public string Method { get; set; } = AlvirioInterestShockMethods.DelegatedRegulation2015;

    /// <summary>Unrecognised user-supplied method label.</summary>
    public string UnrecognisedMethod { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, and each entry describes one generated curve.
    /// </summary>
    public List<AlvirioGeneratedShockSeries> GeneratedSeries { get; set; } = new();
}

public sealed class AlvirioGeneratedShockSeries
{
    public string Currency { get; set; } = string.Empty;
    public Regime Regime { get; set; }
    public CurveType CurveType { get; set; }
    public CurveScenario Scenario { get; set; }
    /// <summary>
    /// Records whether a supplied curve was replaced by this generated one.
    /// </summary>
    public bool ReplacedSupplied { get; set; }
    public string Method { get; set; } = string.Empty;
    public string TableSource { get; set; } = string.Empty;
    public double MinimumUpIncrease { get; set; }
    public bool VolatilityAdjustmentHeldConstant { get; set; }
    public int FspYears { get; set; }
    public double StressedUfr { get; set; }
    public double UfrStressBps { get; set; }
    public double StressedLlfr { get; set; }
    public double Alpha { get; set; }
    public List<AlvirioGeneratedShockPoint> Points { get; set; } = new();
    public string Note { get; set; } = string.Empty;
    /// <summary>Origin of the LLFR input.</summary>
    public string LlfrInputSource { get; set; } = string.Empty;
}

/// <summary>
/// One tenor of a generated curve, holding the base rate, factor and absolute shock, then the
/// shocked basic rate, volatility adjustment and final shocked rate.
/// </summary>
public sealed class AlvirioGeneratedShockPoint
{
    public double TenorYears { get; set; }
    public double BaseRate { get; set; }
    public double Factor { get; set; }
    public double AbsoluteShock { get; set; }
    /// <summary>
    /// Null means no floor is recorded for this tenor.
    /// </summary>
    public double? Floor { get; set; }
    /// <summary>
    /// Marks a tenor recorded as extrapolated rather than taken directly.
    /// </summary>
    public bool Extrapolated { get; set; }
    public double ShockedBasicRate { get; set; }
    public double VolatilityAdjustment { get; set; }
    public double ShockedRate { get; set; }
}
