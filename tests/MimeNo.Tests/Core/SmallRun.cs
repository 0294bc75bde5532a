using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Tests.Core;

/// <summary>
/// The small GBP run the core tests calculate: flat 3.5% risk-free, VA and swap curves with
/// ±100 bp up and down curves, a 5-year 4% corporate bond (CQS 2, 1,000), a listed equity (500)
/// and a 30-year annuity, with only the regimes the test switches on.
/// </summary>
internal static class SmallRun
{
    public static RunModel Build(Action<RegulatoryCalculationSettings> regimes)
    {
        var run = new RunModel { ReportingCurrency = "GBP", ValuationDate = new DateTime(2025, 12, 31) };
        foreach (var type in new[] { CurveType.RFR, CurveType.RFRVA, CurveType.MarketSwap })
            foreach (var (scenario, shift) in new[] { (CurveScenario.Base, 0), (CurveScenario.Up, 0.01), (CurveScenario.Down, -0.01) })
                foreach (var tenor in new[] { 1d, 5, 10, 20, 30, 50 })
                    run.Curves.Add(new CurvePoint { Regime = run.Regime, Currency = "GBP", CurveType = type, Scenario = scenario, TenorYears = tenor, Rate = 0.035 + shift });
        run.Assets.Add(new AssetInput { Id = "B1", Name = "Bond", AssetClass = "Corporate bond", Currency = "GBP", MarketValue = 1000, Notional = 1000, CouponRate = 0.04, MaturityDate = new DateTime(2030, 12, 31), Cqs = 2 });
        // As the asset editor sets an equity: no interest sensitivity and no spread treatment.
        run.Assets.Add(new AssetInput { Id = "E1", Name = "Equity", AssetClass = "Equity", Currency = "GBP", MarketValue = 500, Cqs = 2, InterestRateSensitive = false, AutoCalibrateSpread = false, SpreadTreatment = "No spread treatment" });
        run.Liabilities.Add(new LiabilityInput { Id = "L1", Name = "Annuity", LiabilityClass = "Life annuities", Currency = "GBP", BaseBel = 1200, ProjectionTermYears = 30, InitialAnnualCashflow = 80, AnnualRunoff = 0.05 });
        run.Sst.Settings.Simulations = 10_000;
        run.RegulatoryCalculations = new RegulatoryCalculationSettings { SolvencyII = false };
        regimes(run.RegulatoryCalculations);
        return run;
    }

    public static CalculationPackage Calculate(RunModel run) => new SolvencyCalculationEngine().Calculate(run);
}
