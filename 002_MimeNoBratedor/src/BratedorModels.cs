using System.Text.Json.Serialization;

namespace MimeNo.Bratedor;

/// <summary>Workbook content attached to the current BRATEDOR sheet.</summary>
public enum BratedorWorkbookKind
{
    /// <summary>
    /// None is first, so it takes the value zero and is what a default or uninitialized field
    /// holds.
    /// </summary>
    None,
    Input,
    Results
}
/// <summary>Display scale for a chart instance.</summary>
public enum ChartScale { Number, Percent, Money, Months }

/// <summary>Chart views available for BRATEDOR results.</summary>
public enum ChartView
{
    /// <summary>
    /// Members take implicit values in declaration order, so inserting or reordering views shifts
    /// the number of every later member wherever views are kept as numbers.
    /// </summary>
    PortfolioComparison, FundingPaths, Allocation, TailRisk, Goals, AdaptiveTargets,
    RiskContributions, Stress, Forecasts, EfficientFrontier, TailProfile, Objective,
    AllocationFrontier, LifecycleAllocation
}

/// <summary>Path quantity shown by path-fan charts.</summary>
public enum PathMeasure { FundingRatio, NominalAssets, RealSurplus }

/// <summary>Chooses target weights at a rebalance point.</summary>
public interface IAllocationController
{
    /// <summary>Display name of the controller.</summary>
    string Name { get; }

    /// <summary>Returns the target weights for the observed state.</summary>
    double[] Decide(RebalanceObservation observation, System.Threading.CancellationToken cancellation = default);
}
