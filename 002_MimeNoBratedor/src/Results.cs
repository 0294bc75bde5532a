namespace MimeNo.Bratedor;

/// <summary>One month of the cross-simulation fan (percentiles across simulations).</summary>
public sealed record BandRow(
    string Model, int Month,
    double Asset05, double Asset50, double Asset95,
    double Liability50,
    double? Funding05, double? Funding50, double? Funding95,
    double Surplus05, double Surplus50, double Surplus95);

/// <summary>A goal evaluated at a given month on a basis: its target and its probability.</summary>
public sealed record GoalMetric(string Model, string Goal, int Month, string Basis, double Target, double Probability);

/// <summary>The per-asset minimum/mean/maximum band at a month.</summary>
public sealed record DecisionBand(string Model, int Month, string Asset, double Minimum, double Mean, double Maximum);

/// <summary>One month of a model's fan: asset, funding and surplus values and the probability that funding is available.</summary>
public sealed record FanBandRow(
    string Model, int Month,
    double[] Assets, double?[] Funding, double[] Surplus,
    double FundingAvailableProbability);

/// <summary>One month of a model's allocation means: the mean asset-class weights.</summary>
public sealed record AllocationMean(string Model, int Month, double[] Weights);
