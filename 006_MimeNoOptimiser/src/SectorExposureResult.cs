namespace MimeNo.Optimiser;

/// <summary>
/// Sector exposure and volatility calculation.
/// </summary>
/// <param name="Sector">Report-12 sector.</param>
/// <param name="MarketValueBase">Base-currency sector market value.</param>
/// <param name="BetaExposureBase">Model beta × sector market value.</param>
/// <param name="AnnualVolatility">Report-12 sector volatility.</param>
public sealed record SectorExposureResult(
    string Sector,
    double MarketValueBase,
    double BetaExposureBase,
    double AnnualVolatility);
