/*
 * Records for a lifecycle glide path: GlideStage sets the objective, risk multiplier and optional
 * limits from a start month, and LifecycleMetric reports one model's rewards and risk over a month
 * span.
 */
namespace MimeNo.Bratedor;

public sealed record GlideStage(
    int StartMonth,
    string ObjectiveMode,
    double RiskMultiplier,
    double ObjectiveWeight,
    double? MinimumExpectedGain = null,
    double? MaximumLossCvar = null,
    double? FundingTarget = null);

public sealed record LifecycleMetric(
    string Model,
    int StartMonth,
    int EndMonth,
    string ObjectiveMode,
    double MeanReward,
    double RobustReward,
    double Risk,
    double MeanGain,
    double LossCvar,
    double FundingTarget);
