namespace MimeNo.Bratedor;

/// <summary>
/// What a controller knows at a rebalance date: the month, the ledger's assets, arrears and
/// financing arrears, the liability value and CPI, the seven economic states, the drifted weights,
/// last month's equity log return (momentum) and each asset's summed log return since month 0.
/// </summary>
public sealed record RebalanceObservation(
    int Month, double Assets, double Arrears, double Liability, double Cpi, double[] State,
    double[] CurrentWeights, double Momentum, double[] CumulativeLogReturns, double FinancingArrears)
{
    /// <summary>Assets less unpaid financing, as the ledger reports them.</summary>
    public double NetAssets => Assets - FinancingArrears;
}
