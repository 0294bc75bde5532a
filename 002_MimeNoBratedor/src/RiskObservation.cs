namespace MimeNo.Bratedor;

/// <summary>
/// One real, share-normalized path-ratio observation for an indexation tranche.
/// It is intentionally <b>independent of the data source</b>: every producer feeds
/// the same dense observation table, so every estimator shares one structure
/// regardless of origin -- asset and surplus share-growth ratios, their peak-deficit
/// trajectories and the asset/liability funding ratio.
/// </summary>
public readonly record struct RiskObservation(
    double AssetGain, double SurplusGain,
    double AssetDrawdown, double SurplusDrawdown,
    double AssetPeakDeficit, double SurplusPeakDeficit,
    double RealAssets, double RealSurplus,
    /// <summary>
    /// Real assets over real liabilities at the moment the path's running peak
    /// (<c>SurplusPeakDeficit</c>) was reached -- left-continuous, so the value
    /// at <c>t</c> depends only on information <c>F_{t⁻}</c>. One per building
    /// block, which gives every estimator and the scenario bridge a shared,
    /// state-dependent risk axis.
    /// </summary>
    double FundingRatio);
