namespace MimeNo.Bratedor;

/// <summary>
/// One mesh-search pass: the poll step at which it ran, the step it announced
/// as next, the best objective reached and the smallest violation seen.
/// </summary>
public sealed record SearchPass(
    int Pass,
    double PollStep,
    double NextStep,
    double Objective,
    double Violation,
    int Evaluations,
    bool Improved,
    double RequiredImprovement = 0d);
