
/*
 * Bundles one liability input with its snapshot, conversion rate, scenario label and collected
 * per-regime metrics.
 */
namespace MimeNo.Models;

public sealed record OtherLiabilityInvestigation(
    ItemCalculationSnapshot CalculationSnapshot,
    OtherLiabilityInput Input,
    double FxRateToBase,
    string ActiveScenarioLabel)
{
    /// <summary>
    /// Computed on each read, not stored: amount 200 at rate 1.1 gives 220.
    /// </summary>
    public double BaseCurrencyAmount =>
        Input.Amount * FxRateToBase;

    public List<OtherLiabilityInvestigationMetric> Metrics { get; } = new();
}

public sealed record OtherLiabilityInvestigationMetric(
    string Regime,
    string Measure,
    double? Value,
    string Unit,
    string Basis);
