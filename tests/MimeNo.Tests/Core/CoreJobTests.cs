/*
 * Runs the engine's non-core jobs on the small test run, each called the way the program calls it.
 * The jobs are the matching adjustment analysis, a two-year projection, and a sensitivity run
 * carrying LICAT. Further tests cover a day-count spelling, accrual from a stale reconciled coupon
 * period, the SST object catalogue's JSON round trip of non-finite numbers, and the FX overlay's
 * projected translation. Each test builds its run through SmallRun.Build, whose callback switches
 * regimes on.
 */
using MimeNo.Engine;
using MimeNo.Engine.MatchingAdjustment;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// The core's other jobs on the small run: the matching adjustment analysis, a projection
/// scenario and a sensitivity run, each through the engine as the program calls it.
/// </summary>
public class CoreJobTests
{
    [Fact]
    public void TheMatchingAdjustmentIsTheBondsSpreadLessItsFundamentalSpread()
    {
        var run = SmallRun.Build(_ => { });
        // Putting bond B1 and the single liability in the same portfolio MA1 is what makes the
        // analysis include the bond.
        run.Assets.Single(x => x.Id == "B1").MaPortfolio = "MA1";
        run.Liabilities.Single().MaPortfolio = "MA1";
        var engine = new SolvencyCalculationEngine();
        var package = engine.Calculate(run);
        var projection = engine.BuildAssetCashflowProjection(run, package.Assets.ToDictionary(x => x.Id));

        var report = MatchingAdjustmentAnalysis.Build(run, package, projection);

        var bond = report.Bonds.Single();
        // Checked on both the UK and EU bases; the status text is the failure message.
        foreach (var result in new[] { bond.Uk, bond.Eu })
        {
            Assert.True(result.Included, result.Status);
            // The fundamental spread: default plus downgrade cost, at least 35% of the long-term average spread.
            Assert.Equal(Math.Max(result.ProbabilityOfDefaultBp!.Value + result.CostOfDowngradeBp!.Value, 0.35 * result.LongTermAverageSpreadBp!.Value), result.FundamentalSpreadBp!.Value, 1e-9);
            // The MA spread is the spread less the fundamental spread: for example, 150 bp less 40
            // bp gives 110 bp.
            Assert.Equal(result.SpreadBp!.Value - result.FundamentalSpreadBp.Value, result.MaSpreadBp!.Value, 1e-9);
            var portfolio = report.Portfolio(result.Basis, "MA1")!;
            // With one bond, the portfolio's MA is that bond's MA spread.
            Assert.Equal(result.MaSpreadBp.Value, portfolio.MaBp!.Value, 1e-9);
            // The best estimate at risk-free equals the liability's base BEL. The benefit is that
            // figure less the best estimate with the MA, and must be positive.
            Assert.Equal(package.Liabilities.Single().BaseBel, portfolio.BestEstimateAtRiskFree, 1e-6);
            Assert.Equal(portfolio.BestEstimateAtRiskFree - portfolio.BestEstimateWithMa!.Value, portfolio.MaBenefit!.Value, 1e-9);
            Assert.True(portfolio.MaBenefit > 0);
        }
    }

    [Fact]
    public void WithoutAnMaPortfolioTheIllustrationShowsTheBondsMatchingAdjustment()
    {
        var run = SmallRun.Build(_ => { });
        var engine = new SolvencyCalculationEngine();
        var package = engine.Calculate(run);
        var projection = engine.BuildAssetCashflowProjection(run, package.Assets.ToDictionary(x => x.Id));

        var report = MatchingAdjustmentAnalysis.Build(run, package, projection);

        var bond = report.Bonds.Single();
        foreach (var result in new[] { bond.Uk, bond.Eu })
        {
            // Without a shared portfolio the bond is excluded, yet each basis keeps an
            // illustration portfolio showing its MA.
            Assert.False(result.Included, result.Status);
            var illustration = report.Portfolios.Single(x => x.Basis == result.Basis && x.IsIllustration);
            Assert.Equal(result.MaSpreadBp!.Value, illustration.MaBp!.Value, 1e-9);
        }
    }

    [Fact]
    public void AProjectionRollsTheCashYearByYearAndRecalculatesTheRegimes()
    {
        // LICAT is switched on so the projection recalculates it at each projected date.
        var run = SmallRun.Build(x => x.CanadaLicat = true);
        // Two annual steps give steps 0, 1 and 2, with step 0 on the valuation date.
        run.ProjectionScenarios.Add(new ProjectionScenarioInput { ScenarioId = "P1", ProjectionYears = 2, TimeStepMonths = 12 });

        var projection = new ProjectionScenarioEngine().Calculate(run, "P1");

        Assert.Equal([0, 1, 2], projection.Years.Select(x => x.Step));
        Assert.Equal(1500, projection.Years[0].TotalAssets, 1e-6);
        foreach (var year in projection.Years)
        {
            Assert.Equal(run.ValuationDate.AddYears(year.Step), year.ProjectionDate);
            Assert.Equal(year.TotalAssets - year.TotalLiabilities, year.NetAssets, 1e-9);
            // The cash roll: opening cash with its interest, the coupons in and the annuity out,
            // then rebalanced to the ending cash.
            Assert.Equal(year.OpeningBankBalance + year.MoneyMarketInterest + year.AssetCashflow - year.LiabilityOutgo, year.NetCashBeforeRebalancing, 1e-9);
            Assert.Equal(year.NetCashBeforeRebalancing + year.Sales - year.Purchases, year.EndingCash, 1e-9);
        }
        // The annuity runs off 5% a year and escalates 2%.
        Assert.Equal([80, 80 * 0.95 * 1.02], projection.Years.Take(2).Select(x => Math.Round(x.LiabilityOutgo, 9)));
        // LICAT is recalculated at each projected date on the projected balance sheet.
        foreach (var year in projection.Years.Skip(1))
        {
            Assert.StartsWith("Projected", year.LicatProjectionStatus);
            Assert.Equal(year.NetAssets, year.LicatProjectedCapitalResources!.Value, 1e-9);
            Assert.Equal(year.LicatProjectedCapitalResources.Value / year.LicatProjectedBaseSolvencyBuffer!.Value, year.LicatProjectedTotalRatio!.Value, 1e-9);
        }
    }

    [Fact]
    public void ASensitivityRunRevaluesEachLineUnderItsShockAndCarriesTheRegimes()
    {
        var run = SmallRun.Build(x => x.CanadaLicat = true);
        var basePackage = SmallRun.Calculate(run);
        var options = new SensitivityRunOptions { Scenarios = { new() { Scenario = "Parallel+100bp" }, new() { Scenario = "Equity down" } } };
        // The same run valued on base curves 100 bp up, the bond at the spread solved on the base curves.
        var shifted = SmallRun.Build(_ => { });
        foreach (var point in shifted.Curves.Where(x => x.Scenario == CurveScenario.Base))
            point.Rate += 0.01;
        var shiftedBond = shifted.Assets.Single(x => x.Id == "B1");
        shiftedBond.AutoCalibrateSpread = false;
        // The bond keeps the spread solved on the base curves; otherwise recalibration would
        // absorb the 100 bp move.
        shiftedBond.ValuationSpread = basePackage.Assets.Single(x => x.Id == "B1").SolvedValuationSpread;
        var moved = SmallRun.Calculate(shifted);

        var sensitivity = new SolvencyCalculationEngine().CalculateSensitivity(run, options);

        Assert.Empty(sensitivity.Errors);
        Assert.Equal(2, sensitivity.Scenarios.Count);
        foreach (var scenario in sensitivity.Scenarios)
        {
            var lines = sensitivity.Lines.Where(x => x.Scenario == scenario.Scenario).ToList();
            // The net-assets change is the asset changes less the liability changes.
            Assert.Equal(lines.Where(x => x.OwnerType == "Asset").Sum(x => x.Change) - lines.Where(x => x.OwnerType == "Liability").Sum(x => x.Change), scenario.ValuationNetAssetsChange, 1e-9);
            // A switched-on regime is carried on each scenario beside its base figures.
            Assert.True(scenario.LicatCalculated);
            Assert.Equal(scenario.LicatCapitalResources!.Value / scenario.LicatBaseSolvencyBuffer!.Value, scenario.LicatTotalRatio!.Value, 1e-9);
            // Each scenario carries the base package's LICAT ratio unchanged.
            Assert.Equal(basePackage.Licat.Summary.TotalRatio!.Value, scenario.LicatBaseTotalRatio!.Value, 1e-9);
            if (scenario.Scenario.StartsWith("Equity down", StringComparison.Ordinal))
            {
                // The equity falls by the run's equity shock; nothing else moves.
                Assert.Equal(-run.MarketStressSettings.EquityDownPercent / 100 * 500, lines.Single(x => x.OwnerId == "E1").Change, 1e-9);
                Assert.All(lines.Where(x => x.OwnerId != "E1"), x => Assert.Equal(0, x.Change, 1e-9));
            }
            else
            {
                Assert.Equal(moved.Assets.Single(x => x.Id == "B1").BaseValue, lines.Single(x => x.OwnerId == "B1").ScenarioValue, 1e-6);
                Assert.Equal(moved.Liabilities.Single().BaseBel, lines.Single(x => x.OwnerId == "L1").ScenarioValue, 1e-6);
                Assert.Equal(0, lines.Single(x => x.OwnerId == "E1").Change, 1e-9);
            }
        }
    }

    [Fact]
    public void ActualOver365FixedInItsLongSpellingCountsDaysOver365()
    {
        var start = new DateTime(2024, 1, 1);
        var end = new DateTime(2024, 7, 1);

        // 1 Jan to 1 Jul 2024 is 182 days, since 2024 is a leap year, so the expected fraction is
        // 182/365.
        Assert.Equal((end - start).TotalDays / 365.0, DayCountConventionEngine.YearFraction(start, end, "Actual/365 Fixed"), 1e-12);
    }

    [Fact]
    public void AStoredAccrualStartFromAnEarlierCouponPeriodAccruesFromThePreviousCoupon()
    {
        // A local function yields identical fresh bonds, so one can be reconciled while the other
        // stays untouched.
        AssetInput Bond() => new() { Id = "B", AssetClass = "Government bond", Currency = "GBP", CouponRate = 0.04, CouponFrequency = 2, MaturityDate = new DateTime(2030, 6, 30), DayCountConvention = "ACT/365F", DirtyPricePer100 = 100 };
        var bond = Bond();
        // Reconciled at the end of 2025, which stores that period's accrual start and next coupon.
        FixedIncomeQuoteEngine.ReconcileInPlace(bond, new DateTime(2025, 12, 31));

        // By this date the stored accrual start is out of date. The reconciled bond must still
        // accrue like the fresh one, from the previous coupon.
        var later = new DateTime(2026, 9, 30);
        Assert.Equal(FixedIncomeQuoteEngine.Calculate(Bond(), later).AccruedInterestPer100,
            FixedIncomeQuoteEngine.Calculate(bond, later).AccruedInterestPer100, 1e-12);
    }

    [Fact]
    public void TheSstObjectCatalogueReadsBackANonFiniteScalarAndCellAsNumbers()
    {
        var input = new SstModelInput();
        input.Objects["x"] = double.NaN;
        input.Objects["t"] = new List<SstRow> { new() { ["v"] = double.PositiveInfinity } };
        var stream = new MemoryStream();
        // The using block disposes the writer, flushing it before the stream's bytes are read.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream)) SstToolkitJson.WriteObjects(writer, input);
        var read = new SstModelInput();
        SstToolkitJson.ReadObjects(System.Text.Json.JsonDocument.Parse(stream.ToArray()).RootElement, read);

        // Non-finite values must read back as doubles, not as strings.
        Assert.Equal(double.NaN, Assert.IsType<double>(read.Objects["x"]));
        Assert.Equal(double.PositiveInfinity, Assert.IsType<double>(read.Table("t")[0]["v"]));
    }

    [Fact]
    public void TheFxOverlayProjectionTranslatesWhatAPolicyLeavesOfItsCurrency()
    {
        var run = SmallRun.Build(_ => { });
        run.FxOverlayPolicies.Add(new() { OverlayId = "O1", SourceCurrency = "USD", HedgeCurrency = "GBP", IncludeNaturalLiabilityOffset = false });
        // Only U1 is allocated to the policy, and the natural liability offset is off.
        run.FxOverlayAllocations.Add(new() { OverlayId = "O1", AssetId = "U1" });
        run.ProjectionFxPaths.Add(new() { Currency = "USD", ProjectionYear = 1, ShockPercent = 0.1 });
        var package = new ProjectionScenarioPackage
        {
            Years = { new() { Step = 1, ProjectionYear = 1 } },
            AssetLines = { new() { Step = 1, ProjectionYear = 1, AssetId = "U1", Currency = "USD", MarketValue = 100 }, new() { Step = 1, ProjectionYear = 1, AssetId = "U2", Currency = "USD", MarketValue = 50 } },
            LiabilityLines = { new() { Step = 1, ProjectionYear = 1, LiabilityId = "UL", Currency = "USD", BaseBel = 80 } }
        };

        // The second argument is passed as null.
        MimeNo.Core.Engine.FxOverlayRuntimeBridge.AttachProjectionResult(run, null, package);

        // The policy translates its allocated 100 by 10%; the other 50 of assets and the 80 of
        // liabilities, outside its allocation and offset, are translated as unhedged.
        var year = package.Years.Single();
        // Unhedged translation at 10%: 50 × 0.1 = 5 on U2 and 80 × 0.1 = 8 on UL.
        Assert.Equal(5, year.UnhedgedFxAssetTranslation, 1e-9);
        Assert.Equal(8, year.UnhedgedFxLiabilityTranslation, 1e-9);
        // 15 matches 10% of the 150 of USD assets across U1 and U2.
        Assert.Equal(15, year.PhysicalAssets, 1e-9);
    }
}
