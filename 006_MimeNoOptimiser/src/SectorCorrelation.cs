namespace MimeNo.Optimiser;

/// <summary>
/// Report-12 sector correlation pair.
/// </summary>
/// <param name="Sector1">First sector.</param>
/// <param name="Sector2">Second sector.</param>
/// <param name="Correlation">Configured correlation.</param>
public sealed record SectorCorrelation(
    string Sector1,
    string Sector2,
    double Correlation);
