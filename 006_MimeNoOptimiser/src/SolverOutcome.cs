namespace MimeNo.Optimiser;

/// <summary>
/// Values holds one entry per model variable in index order; RowDuals follows the Rows order.
/// </summary>
public sealed record SolverOutcome(
    string Status,
    bool HasSolution,
    bool ProvenOptimal,
    double[]? Values,
    double Objective,
    double Seconds,
    double? MipGap,          // null if gap unavailable
    string Solver,
    string SolverVersion,
    double[]? RowDuals = null,      // per-row constraint duals
    double[]? ColumnDuals = null);  // per-variable reduced costs
