namespace MimeNo.Bratedor;

/// <summary>
/// Canonical result of a policy search: either the reference policy, a found
/// policy, or a diversified portfolio.
/// </summary>
public sealed record Policy(
    string Name,
    double[] Weights,
    string Status,
    double? RiskAversion,
    double? TrainingObjective,
    int Evaluations,
    double TrainingViolation,
    bool TrainingFeasible,
    SearchRun[]? Searches = null,
    string? ObjectiveMode = null,
    string? UncertaintyMode = null,
    string Method = "baseline",
    IAllocationController? Controller = null,
    string? FrontierPerspective = null,
    string? FrontierRisk = null,
    double? FrontierTarget = null,
    int? FrontierHorizon = null,
    string? FrontierEndpoint = null);
