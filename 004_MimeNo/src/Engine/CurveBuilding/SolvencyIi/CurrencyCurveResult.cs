/*
 * Pairs one currency's resolved curve parameters with the ordered list of its curve points.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record CurrencyCurveResult(ResolvedCurveParameters Parameters, IReadOnlyList<AlvirioCurvePoint> Curve);
