using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// What reading a workbook as curve data found: the kind of workbook it is
/// (<see cref="CurveDataWorkbookKind.Unknown"/> for an input workbook that is not a curve data
/// workbook), the regimes whose curve data was loaded, and the regimes it has no sheets for.
/// </summary>
public sealed record CurveDataLoadResult(
    CurveDataWorkbookKind Kind,
    IReadOnlyList<CurveBuildRegime> Loaded,
    IReadOnlyList<CurveBuildRegime> Absent);
