namespace MimeNo.Services.Optimiser;

/// <summary>An asset the run left out of the optimiser, with its market value and the reason.</summary>
public sealed record OptimiserExcludedAsset(string AssetId, string Name, string AssetClass, double BaseValue, string Reason);
