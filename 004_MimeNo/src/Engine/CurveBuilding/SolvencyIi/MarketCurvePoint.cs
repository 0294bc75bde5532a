
/*
 * Immutable basic zero rate at one maturity, used as a market curve input.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record MarketCurvePoint(
    string DataSetId,
    string Currency,
    double MaturityYears,
    double BasicZeroRate);
