using System;
using System.Linq;

namespace MimeNo.Automation.Results;

/// <summary>
/// Changes in the regime roll call between two runs.
/// </summary>
public sealed record RegimeMovement(
    string Regime,
    string Name,
    bool OnA,
    bool OnB,
    double? RequirementA,
    double? RequirementB,
    double? CapitalA,
    double? CapitalB,
    double? RatioA,
    double? RatioB,
    string StatusA,
    string StatusB)
{
    /// <summary>
    /// Lifted arithmetic: null whenever either run lacks the regime or the value.
    /// </summary>
    public double? RequirementChange => RequirementB - RequirementA;
    public double? CapitalChange => CapitalB - CapitalA;
    public double? RatioChange => RatioB - RatioA;
}

/// <summary>
/// One aligned figure of the two statutory reports.
/// </summary>
public sealed record FigureMovement(
    string Table,
    string? Regime,
    string ItemKind,
    string Row,
    string Item,
    string Metric,
    double? A,
    double? B)
{
    public double? Change => B - A;

    /// <summary>
    /// |B − A| / max(|A|, |B|): 0 when the run did not move it, 1 when it vanished or
    /// appeared. Null when there is nothing to compare — but a genuine zero beside a
    /// genuine non-zero figure is 1, not null.
    /// </summary>
    public double? RelativeChange
    {
        get
        {
            // A figure missing from either run yields null rather than 1, so appearing or
            // vanishing only scores 1 when both sides hold a number.
            if (A is not { } a || B is not { } b) return null;
            var scale = Math.Max(Math.Abs(a), Math.Abs(b));

            // Both figures zero gives scale 0, so the result is null, not 0. Example: A = 0, B = 5
            // gives 5 / 5 = 1; A = 4, B = 5 gives 1 / 5 = 0.2.
            return scale > 0 ? Math.Abs(b - a) / scale : null;
        }
    }
}
