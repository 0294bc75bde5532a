/*
 * Holds the result of one weight-search run; the convergence flags come from matching the
 * Termination text.
 */
namespace MimeNo.Bratedor;

/// <summary>One start/objective evaluation of a weight search.</summary>
public sealed record SearchRun(int StartIndex, double[] StartWeights, double[] Weights, double Value, double Violation, int Evaluations, int Passes, double FinalStep, string Termination, SearchPass[] Trace, string? ObjectiveBasis = null)
{
    public const string ConvergedTermination = "Step tolerance reached";
    public const string LimitTermination = "Iteration limit";
    public bool StepReached => Termination == ConvergedTermination;
    public bool Converged => StepReached;
    /// <summary>
    /// This is the objective up to three passes back minus the last pass's objective. With 6 passes
    /// it is Trace[2] minus Trace[5], and with fewer than two passes it is 0.
    /// </summary>
    public double RecentImprovement => Trace.Length < 2
        ? 0
        : Trace[Math.Max(0, Trace.Length - 4)].Objective - Trace[^1].Objective;
}
