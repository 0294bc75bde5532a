namespace MimeNo.Models;

/// <summary>
/// Scalar inputs to the market stress scenarios: spread, equity, interest-rate volatility and FX
/// shock magnitudes, plus an optional government-AAA volatility-adjustment reference share.
/// </summary>
public sealed class MarketStressSettings
{
    /// <summary>Credit-spread widening, in basis points. Default 100 bp.</summary>
    public double CreditSpreadWideningBp { get; set; } = 100;

    /// <summary>Credit-spread narrowing magnitude, in basis points. Default 50 bp.</summary>
    public double CreditSpreadNarrowingBp { get; set; } = 50;

    /// <summary>Government-AAA spread widening, in basis points. Default 50 bp.</summary>
    public double GovernmentAaaSpreadWideningBp { get; set; } = 50;

    /// <summary>Spread widening for government bonds rated AA and lower, in basis points. Default 50 bp.</summary>
    public double GovernmentOtherSpreadWideningBp { get; set; } = 50;

    /// <summary>Corporate spread widening, in basis points. Default 50 bp.</summary>
    public double CorporateSpreadWideningBp { get; set; } = 50;

    /// <summary>Mortgage spread widening, in basis points. Default 25 bp.</summary>
    public double MortgageSpreadWideningBp { get; set; } = 25;

    /// <summary>
    /// Equity-down shock magnitude in percent (positive value, e.g. 25.0 means −25 %). Default 25 %.
    /// </summary>
    public double EquityDownPercent { get; set; } = 25;

    /// <summary>
    /// Equity-volatility up shock magnitude in vol points (e.g. 10.0 means +10 vol points). Default 10.
    /// </summary>
    public double EquityVolatilityUpPoints { get; set; } = 10;

    /// <summary>
    /// Optional government-AAA volatility-adjustment reference share. <c>null</c> means no value is set.
    /// </summary>
    public double? GovernmentAaaVaReferenceShare { get; set; }

    /// <summary>Interest-rate volatility up shock magnitude in vol points. Default 10.</summary>
    public double InterestRateVolatilityUpPoints { get; set; } = 10;

    /// <summary>FX-up shock magnitude in percent. Default 10 %.</summary>
    public double FxUpPercent { get; set; } = 10;

    /// <summary>FX-down shock magnitude in percent. Default 10 %.</summary>
    public double FxDownPercent { get; set; } = 10;
}
