namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>
/// One risk loading, naming a factor, its scale and a factor id.
/// </summary>
public sealed record SstRiskLoading(string Factor, double Scale, string FactorId);

/// <summary>Source key, row, and original-sheet metadata for one instrument.</summary>
public sealed record SstInstrumentSource(string Keyword, int Row, string Currency, int? Time, string Label,
    string Rating, string Name);
