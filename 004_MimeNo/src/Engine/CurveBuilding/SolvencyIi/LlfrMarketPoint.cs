
/*
 * Immutable basic zero rate at one maturity, used as an LLFR input.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record LlfrMarketPoint(
    string DataSetId,
    string Currency,
    double MaturityYears,
    double BasicZeroRate);
