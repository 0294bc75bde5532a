namespace MimeNo.Optimiser;

/// <summary>
/// Report-12 sector volatility definition.
/// </summary>
/// <param name="Id">Sector ID.</param>
/// <param name="AnnualVolatility">Annual sector standard deviation.</param>
/// <param name="Description">Optional description.</param>
/// <param name="ExcelRow">Source row.</param>
public sealed record SectorDefinition(
    string Id,
    double AnnualVolatility,
    string Description = "",
    int ExcelRow = 0);
