/*
 * Holds a curve comparison: a summary with the largest difference and 10Y rates, plus per-tenor
 * rows that compute their own basis-point difference.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Engine.CurveBuilding;

public sealed class CurveBuildCurveComparison
{
    public bool HasSuppliedCurve { get; init; }

    public double? LargestDifferenceBp { get; init; }

    public double? LargestDifferenceTenor { get; init; }

    public double? SuppliedRate10Y { get; init; }

    public double? BuiltRate10Y { get; init; }

    public string Regime { get; init; } = string.Empty;

    public string Curve { get; init; } = string.Empty;

    public string Used { get; init; } = string.Empty;

    public string Note { get; init; } = string.Empty;

    public IReadOnlyList<CurveBuildTenorComparison> Tenors { get; init; } = Array.Empty<CurveBuildTenorComparison>();
}

public sealed class CurveBuildTenorComparison
{
    public double TenorYears { get; init; }

    public double? Supplied { get; init; }

    public double? Built { get; init; }

    public double? Used { get; init; }

    /// <summary>
    /// Built minus supplied, scaled to basis points, e.g. supplied 0.0350 and built 0.0362 give
    /// about 12 bp; null if either rate is missing.
    /// </summary>
    public double? DifferenceBp => Supplied is double a && Built is double b
        ? (b - a) * 10000d
        : null;
}
