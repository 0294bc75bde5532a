/*
 * Bundles one model's risk statistics for a month and perspective into an immutable record, with
 * nullable members where a value may be absent.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// Record equality compares the three TailEstimate arrays by reference, not by contents.
/// </summary>
public sealed record RiskProfile(
    string Model,
    int Month,
    string Perspective,
    double Normalizer,
    double MeanGain,
    double StandardDeviation,
    double DownsideDeviation,
    double? Omega,
    double? MeanToDownside,
    double MeanRealWealth,
    double WealthP05,
    double WealthP005,
    double LossProbability,
    double MeanDrawdown,
    double MeanPeakDeficit,
    double FundingAvailableProbability,
    double? FundingP05,
    double? FundingP005,
    double EffectivePaths,
    int Paths,
    TailEstimate[] LossTails,
    TailEstimate[] DrawdownTails,
    TailEstimate[] DeficitTails);
