namespace MimeNo.Optimiser;

/// <summary>
/// Report-13 calculated risk result for one sector risk limit.
/// </summary>
/// <param name="Id">Risk limit ID.</param>
/// <param name="Metric">Risk metric.</param>
/// <param name="Confidence">One-sided confidence level.</param>
/// <param name="HorizonDays">Calendar-day horizon.</param>
/// <param name="StandardDeviationBase">Base standard deviation.</param>
/// <param name="RiskBase">Expected shortfall or VaR.</param>
/// <param name="UpperBase">Configured upper limit.</param>
/// <param name="ViolationBase">Calculated risk minus upper limit.</param>
/// <param name="Status">PASS/FAIL/DISABLED.</param>
public sealed record SectorRiskResult(
    string Id,
    string Metric,
    double Confidence,
    double HorizonDays,
    double StandardDeviationBase,
    double RiskBase,
    double UpperBase,
    double ViolationBase,
    string Status);
