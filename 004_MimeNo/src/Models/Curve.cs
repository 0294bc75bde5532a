using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>The curve types a component needs, by regime.</summary>
public enum CurveType
{
    /// <summary>Risk-free rate (RFR).</summary>
    RFR,

    /// <summary>RFR plus the volatility adjustment (RFRVA).</summary>
    RFRVA,

    /// <summary>Market-swap curve.</summary>
    MarketSwap
}

/// <summary>A curve scenario.</summary>
public enum CurveScenario { Base, Up, Down }

/// <summary>The ICS curve types.</summary>
public enum IcsCurveType
{
    /// <summary>
    /// Each interest stress comes in two sets, one on the relevant curve and one on the RFR curve.
    /// </summary>
    RFR,
    Relevant,
    /// <summary>The relevant curve shifted up 1bp.</summary>
    RelevantPlus1Bp,
    Valuation,
    NdsrUp,
    NdsrDown,
    InterestMeanReversion,
    InterestUp,
    InterestDown,
    RfrInterestMeanReversion,
    RfrInterestUp,
    RfrInterestDown,
}

/// <summary>Source of a curve the engine uses.</summary>
public enum CurveSource
{
    /// <summary>
    /// Supplied is the default value.
    /// </summary>
    Supplied,
    Built,
    /// <summary>
    /// Only the base curve is built and the stressed curves are generated from it.
    /// </summary>
    BuiltBaseGeneratedStresses
}

/// <summary>The market curve's origin: the loaded curve data or a run.</summary>
public enum MarketCurveOrigin
{
    /// <summary>
    /// CurveData is the default value.
    /// </summary>
    CurveData,
    Run
}
