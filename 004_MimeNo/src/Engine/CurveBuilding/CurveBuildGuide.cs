/*
 * Plain text records for a curve-building guide: rows naming market data and where it is entered,
 * per-sheet rows carrying one text column per regime, and per-regime overview rows. They hold no
 * logic beyond picking the column for a regime and naming a row's regime.
 */
namespace MimeNo.Engine.CurveBuilding;

public sealed record CurveBuildMarketDataGuideRow(
    string MarketData,
    string UsedBy,
    string WhereToEnterIt);

public sealed record CurveDataSheetGuideRow(
    string Sheet,
    string Section,
    string Holds,
    string SolvencyII,
    string Ics,
    string Bermuda,
    string Licat,
    string Mct,
    string Naic,
    string Cross,
    string Lagic,
    string HkRbc,
    string SgRbc,
    string Sst,
    string Sam)
{
    /// <summary>
    /// Maps each of the twelve listed regimes to its own column; any other value, such as an
    /// integer cast to the enum, yields an empty string instead of throwing.
    /// </summary>
    public string For(Models.CurveBuildRegime regime) => regime switch
    {
        Models.CurveBuildRegime.SolvencyII => SolvencyII,
        Models.CurveBuildRegime.Ics => Ics,
        Models.CurveBuildRegime.Bermuda => Bermuda,
        Models.CurveBuildRegime.Licat => Licat,
        Models.CurveBuildRegime.Mct => Mct,
        Models.CurveBuildRegime.Naic => Naic,
        Models.CurveBuildRegime.Cross => Cross,
        Models.CurveBuildRegime.Lagic => Lagic,
        Models.CurveBuildRegime.HkRbc => HkRbc,
        Models.CurveBuildRegime.SgRbc => SgRbc,
        Models.CurveBuildRegime.Sst => Sst,
        Models.CurveBuildRegime.Sam => Sam,
        _ => string.Empty,
    };
}

public sealed record CurveBuildOverviewRow(
    Models.CurveBuildRegime Regime,
    string Title,
    bool RegimeOn,
    string InThisRun,
    string Workbook,
    string Sheets,
    string RunKeys,
    string DataKeys,
    string BuiltKeys,
    string MissingKeys,
    string CurvesUsed,
    string NextStep,
    bool HasWorkbook)
{
    /// <summary>
    /// The enum member's name, so Regime Licat gives "Licat"; a value with no named member gives
    /// its digits.
    /// </summary>
    public string Tag => Regime.ToString();
}
