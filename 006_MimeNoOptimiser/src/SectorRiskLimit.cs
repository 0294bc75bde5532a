namespace MimeNo.Optimiser;

/// <summary>
/// Report-13 sector risk limit.
/// </summary>
/// <param name="Id">Risk limit ID.</param>
/// <param name="Enabled">Enable/disable flag.</param>
/// <param name="Metric">VaR or ES.</param>
/// <param name="Alpha">Cumulative confidence.</param>
/// <param name="HorizonDays">Calendar-day horizon.</param>
/// <param name="UpperBase">Upper limit in Base Currency.</param>
/// <param name="Description">Optional description.</param>
/// <param name="ExcelRow">Source row.</param>
public sealed record SectorRiskLimit(
    string Id,
    bool Enabled,
    string Metric,
    double Alpha,
    double HorizonDays,
    double UpperBase,
    string Description = "",
    int ExcelRow = 0);
