/*
 * Declares two positional records that only carry sample arrays and evaluation results between
 * other code, with no logic or checks.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// AssetGain and SurplusChange default to null when omitted, and record equality compares every
/// array here by reference, not by contents.
/// </summary>
public sealed record ObjectiveSamples(double[] Surplus, double[] Peak, double[] Utility, double[] GoalScore, double[] Probabilities, double[]? AssetGain = null, double[]? SurplusChange = null);

/// <summary>
/// Only Metrics, Bands, WorstGap and WorstUnpaid are required; every later member defaults to null,
/// except DecisionViolation, which defaults to zero.
/// </summary>
public sealed record Evaluation(ModelMetric[] Metrics, BandRow[] Bands, double WorstGap, double WorstUnpaid, double[][]? PeakLosses = null,
    ObjectiveSamples[]? Outcomes = null, GoalMetric[]? Goals = null, DecisionBand[]? Decisions = null,
    double DecisionViolation = 0, double[]? MeanWeights = null, double[][]? Probabilities = null,
    RiskProfile[]? RiskProfiles = null, LifecycleMetric[]? LifecycleMetrics = null, FanBandRow[]? FanBands = null,
    AllocationMean[]? MeanAllocations = null);
