/*
 * Declares four immutable positional records that AlvirioCurveData stores in its lists: rate
 * shocks by maturity, yearly cashflows per run, keyed yield curve points, and government/corporate
 * exposure mixes per run and scope.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    public sealed record InterestRateShockInput(
        string DataSetId,
        int MaturityYears,
        double UpRelative,
        double UpAbsolute,
        double DownRelative,
        double DownAbsolute,
        double DownFloor);

    public sealed record CashflowInput(
        string RunId,
        CashflowType CashflowType,
        int Year,
        double Amount);

    public sealed record YieldCurvePoint(
        string DataSetId,
        string Key,
        double MaturityYears,
        double Yield);

    public sealed record PortfolioMixInput(
        string RunId,
        ScopeType Scope,
        double GovernmentExposure,
        double CorporateExposure);
}
