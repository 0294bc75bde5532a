using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>
/// One constraint to report on: the rule, where to read it, and what it means.
/// </summary>
/// <remarks>
/// <see cref="Actual"/> receives the solution's asset holdings and returns the quantity the
/// rule applies to, or <c>null</c> when it cannot be computed from the solution.
/// </remarks>
public sealed class ReportDefinition
{
    /// <summary>The constraint to evaluate.</summary>
    public required ConstraintRule Rule { get; init; }

    /// <summary>Reporting group shown on the constraints sheet.</summary>
    public string Group { get; init; } = "ALL";

    /// <summary>The units the quantity is reported in.</summary>
    public string Units { get; init; } = "";

    /// <summary>The solution's quantity the rule applies to, or <c>null</c> if not derivable.</summary>
    public required Func<double[], double?> Actual { get; init; }

    /// <summary>
    /// The width of the band around the rule's target, computed from the solution; null when
    /// the rule has none.
    /// </summary>
    public Func<double[], double>? Tolerance { get; init; }
}
