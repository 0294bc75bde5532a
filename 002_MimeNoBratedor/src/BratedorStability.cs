using System.Collections.Concurrent;

using MimeNo;

namespace MimeNo.Bratedor;

/// <summary>
/// A bounded portfolio accepted by a training-only near-optimality criterion.
/// Its validation fields are supplied as supporting evidence and never redefine
/// the near-optimal set or the reconstructed macro-zone allocation ranges.
/// </summary>
public sealed record NearbyPortfolio(string Id, double[] Weights, double TrainingObjective,
    double ObjectiveDelta, double TrainingViolation, bool TrainingFeasible, bool NearOptimal,
    Evaluation Validation, double? ValidationObjective, double? ValidationViolation, bool? ValidationFeasible);

/// <summary>
/// Validation-supported admissible interval for one asset. A deliberately
/// simple min/max operator keeps the reported interpretation transparent;
/// more sophisticated density or cluster estimators are possible extensions,
/// not hidden inputs to the current output.
/// </summary>
public sealed record AllocationRange(string AssetId, double AnchorWeight,
    double TrainingMinimum, double TrainingMaximum, double? ValidationMinimum, double? ValidationMaximum);

/// <summary>
/// Complete stability certificate for one fitted BRATEDOR. Candidates and training
/// ranges do not mention the validation sample; validation appears only as
/// auxiliary evidence attached to an already-determined set.
/// </summary>
public sealed record StabilityStudy(string Policy, NearbyPortfolio[] Candidates,
    AllocationRange[] Ranges, int TrainingAccepted, int ValidationAccepted,
    double ObjectiveTolerance, double PerturbationRadius);
