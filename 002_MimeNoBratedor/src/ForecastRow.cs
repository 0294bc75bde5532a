namespace MimeNo.Bratedor;

/// <summary>One estimate of an asset's return for a method and month, with prior, posterior and uncertainty.
/// Basis names the evidence class.</summary>
public sealed record ForecastRow(string Method, string Asset, int Month, double Prior, double Posterior,
    double MeanUncertainty, string Basis);
