/*
 * These tests build yield curves with CurveBuildService.Build from the shared demo data book and
 * check the outcome for Solvency II, ICS, every regulatory regime the book has data for, and
 * LICAT's report of missing regions. Each test starts from a fresh EUR run on the book's valuation
 * date and attaches one regime's data to it. It then builds that regime and asserts on the
 * outcome's curves and issues, or on the workflow row the build leaves on the run.
 */
using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// Curve building through CurveBuildService from the example curve data book
/// (<see cref="CurveDataBookDemo"/>): Solvency II, ICS and every regulatory regime it serves.
/// </summary>
public class CurveBuildingTests
{
    /// <summary>
    /// Created once for the class and read by every test, so each test only takes data from it and
    /// sets that data on its own run.
    /// </summary>
    private static readonly CurveDataBook Book = CurveDataBookDemo.Create();

    /// <summary>
    /// Each call gives a new run, so data set by one test never reaches another; the ! and .Value
    /// make a book without a valuation date fail here.
    /// </summary>
    private static RunModel Run() => new() { ReportingCurrency = "EUR", ValuationDate = Book.ValuationDate!.Value, Regime = Regime.EUPostReform };

    [Fact]
    public void SolvencyIiExtrapolatesFromTheFirstSmoothingPointTowardsTheUfr()
    {
        var run = Run();
        run.CurveBuild.SolvencyII.Data = Book.SolvencyIiData([]);

        var outcome = CurveBuildService.Build(run, CurveBuildRegime.SolvencyII)!;

        Assert.False(outcome.HasErrors);
        var parameters = outcome.SolvencyIiFor("EUR")!.CurveParameters;
        var spot = outcome.SolvencyIiCurves.Where(x => x.Currency == "EUR" && x.CurveType == CurveType.RFR && x.Scenario == CurveScenario.Base)
            .ToDictionary(x => x.TenorYears, x => x.Rate);
        // Turns an annually compounded spot rate into a continuous log discount factor, ln DF(t) =
        // -t ln(1 + r); at r = 3% and t = 1 that is about -0.02956. The lookup throws if FspYears
        // + h is not a built tenor, so each horizon must be a curve point.
        double LogDiscount(double t) => -t * Math.Log(1 + spot[t]);
        // Over h years past the FSP the average continuous forward is
        // UFR + (LLFR - UFR) (1 - e^(-ah)) / (ah).
        foreach (var h in new[] { 1, 10, 40, 100 })
            Assert.Equal(parameters.UfrContinuous + (parameters.LlfrContinuous - parameters.UfrContinuous) * (1 - Math.Exp(-parameters.Alpha * h)) / (parameters.Alpha * h),
                (LogDiscount(parameters.FspYears) - LogDiscount(parameters.FspYears + h)) / h, 1e-12);
    }

    [Fact]
    public void IcsFitsTheMarketLessTheCraAndBuildsAPortfoliosRelevantCurves()
    {
        var run = Run();
        var data = Book.IcsData([])!;
        // The euro and its General-bucket portfolio alone keep the build short.
        foreach (var rows in data.Tables.Values)
            rows.RemoveAll(r => r.S("currency", "EUR") != "EUR" || r.S("portfolioId", "EUR-GEN") != "EUR-GEN");
        data.Tables["portfolios"].RemoveAll(r => r.S("id") != "EUR-GEN");
        data.Tables["assetCashflows"].RemoveAll(r => !r.S("assetId").StartsWith("EUR-GEN-", StringComparison.Ordinal));
        run.CurveBuild.Ics.Data = data;

        var outcome = CurveBuildService.Build(run, CurveBuildRegime.Ics)!;

        Assert.False(outcome.HasErrors, string.Join(" ", outcome.Issues.Where(x => x.IsError).Select(x => x.Message)));
        // Single fails the test when a curve point is absent or duplicated; the risk-free ICS
        // curve carries an empty curve-set id.
        double Rate(IcsCurveType type, string set, double tenor) => outcome.IcsCurves.Single(x => x.CurveType == type && x.CurveSetId == set && x.TenorYears == tenor).Rate;
        // Dividing by 10,000 turns basis points into a rate, so 10 bp becomes 0.001, which is
        // subtracted from each market quote.
        var cra = data.Rows("currencies").Single().N("craBps") / 10_000;
        foreach (var quote in data.Rows("market"))
            Assert.Equal(quote.N("rate") - cra, Rate(IcsCurveType.RFR, string.Empty, quote.N("tenor")), 1e-12);
        // The relevant curve 1 bp up, for the portfolio's sensitivities, to the last observed term.
        foreach (var tenor in new[] { 1, 10, 30 })
            Assert.Equal(0.0001, Rate(IcsCurveType.RelevantPlus1Bp, "EUR-GEN", tenor) - Rate(IcsCurveType.Relevant, "EUR-GEN", tenor), 1e-9);
    }

    [Fact]
    public void EveryRegulatoryRegimeBuildsItsCurves()
    {
        // Only regimes the book has data for are built, so a regime missing from the book is
        // skipped rather than failing.
        foreach (var regime in CurveBuildInputs.RegulatoryRegimes.Where(Book.Has))
        {
            var run = Run();
            run.CurveBuild.Regulatory(regime)!.Data = Book.RegulatoryData(regime);

            var outcome = CurveBuildService.Build(run, regime)!;

            // The message names the regime and joins its error texts, so a failure shows which
            // regime broke and why.
            Assert.False(outcome.HasErrors, $"{regime}: {string.Join(" ", outcome.Issues.Where(x => x.IsError).Select(x => x.Message))}");
            Assert.True(outcome.HasCurves, regime.ToString());
        }
    }

    [Fact]
    public void LicatListsARegionWithoutABuiltCurveAsMissingButNotOtherLocations()
    {
        var run = Run();
        var data = Book.RegulatoryData(CurveBuildRegime.Licat);
        // Dropping Japan's LICAT rows leaves that region without a built curve while every other
        // region keeps its data.
        data.Licat = data.Licat.Where(x => x.Region != "Japan").ToList();
        run.CurveBuild.Licat.Data = data;
        // Three assets in EUR, JPY and AUD give the check one currency whose region has no curve
        // and two that do.
        foreach (var currency in new[] { "EUR", "JPY", "AUD" })
            run.Assets.Add(new AssetInput { Id = currency, Currency = currency, MarketValue = 100 });

        CurveBuildService.Build(run, CurveBuildRegime.Licat);

        // Other locations (AUD) stay on their own currency's curve; Japan has no built curve.
        Assert.Equal("Japan", CurveBuildWorkflow.Row(run, CurveBuildRegime.Licat).MissingKeys);
    }
}
