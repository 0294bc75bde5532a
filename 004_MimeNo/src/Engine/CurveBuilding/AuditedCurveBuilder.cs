/*
 * Output shapes of curve building: each row holds one built curve's regime, identifying strings,
 * optional as-of date and tenor/rate points, while notes record per-regime warning or non-warning
 * messages with an optional action.
 */
using MimeNo.Models;
namespace MimeNo.Engine.CurveBuilding;

public sealed class BuiltCurveRow
{
    public CurveBuildRegime Regime { get; set; }

    public string Key { get; set; } = string.Empty;

    public string CurveType { get; set; } = string.Empty;

    public string Scenario { get; set; } = string.Empty;

    public string Bucket { get; set; } = string.Empty;

    public string CurveSet { get; set; } = string.Empty;

    public string Basis { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public DateTime? AsOfDate { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can append nodes without a null check.
    /// </summary>
    public List<BuiltCurveNode> Points { get; set; } = [];
}

public readonly record struct BuiltCurveNode(double TenorYears, double Rate);

public sealed record BuiltCurvesNote(CurveBuildRegime Regime, bool IsWarning, string Message, string Action = "");
