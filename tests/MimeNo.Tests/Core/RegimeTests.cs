/*
 * Each test switches one or more regimes on for the small GBP run, optionally changes its inputs,
 * calculates the package and checks one rule. The rule is either a charge on the 500 of listed
 * equity E1 or a fixed amount converted into GBP. Most tests then check that the summary ratio
 * equals capital over requirement. Calculate applies the regime switches before the input changes,
 * and AddRatesToGbp supplies the FX rates that conversions into the GBP reporting currency read.
 */
using MimeNo.Models;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// Each regime switched on alone through RegulatoryCalculations on the small run returns its
/// ratio (its capital over its requirement) and shows one of its rules in the figures: the factor
/// it puts on the 500 of listed equity, or a fixed amount converted at the run's rate.
/// </summary>
public class RegimeTests
{
    /// <summary>
    /// Both values must be present before the comparison, so a figure the engine left null fails on
    /// NotNull instead of being compared; the tolerance is absolute.
    /// </summary>
    private static void Close(double? expected, double? actual, double tolerance = 1e-9)
    {
        Assert.NotNull(expected);
        Assert.NotNull(actual);
        Assert.Equal(expected.Value, actual.Value, tolerance);
    }

    /// <summary>
    /// The input changes run after SmallRun.Build, so they can add to or overwrite the small run's
    /// defaults before it is calculated; a null inputs callback leaves the run as built.
    /// </summary>
    private static CalculationPackage Calculate(Action<RegulatoryCalculationSettings> regimes, Action<RunModel>? inputs = null)
    {
        var run = SmallRun.Build(regimes);
        inputs?.Invoke(run);
        return SmallRun.Calculate(run);
    }

    /// <summary>
    /// Each pair adds one rate into GBP, the small run's reporting currency; ("AUD", 0.5) means one
    /// AUD converts to 0.5 GBP.
    /// </summary>
    private static void AddRatesToGbp(RunModel run, params (string Currency, double Rate)[] rates)
    {
        foreach (var (currency, rate) in rates)
            run.FxRates.Add(new FxRateInput { FromCurrency = currency, ToCurrency = "GBP", Rate = rate });
    }

    [Fact]
    public void IcsAndItsLocalBasesChargeOtherEquity49Percent()
    {
        var package = Calculate(x => x.InsuranceCapitalStandard = x.JapanEsr = x.KoreaKics = x.TaiwanIcs = true, run =>
        {
            // An approved balance sheet, the net assets as capital, and sourced totals for the
            // modules the run has no detailed inputs for.
            run.IcsBalanceSheetInputs.Add(new IcsBalanceSheetInput { MavAssets = 1500, CurrentEstimate = 1100, Source = "Test" });
            run.IcsCapitalResources.Add(new IcsCapitalResourceInput { Name = "Net assets", Tier = IcsCapitalTiers.Tier1Unlimited, MavNetAssetsResidual = true, Source = "Test" });
            // The zero amounts are still entered, so every module has a sourced total even where
            // its charge is nothing.
            foreach (var (module, amount) in new[] { ("Life", 60d), ("NonLife", 0d), ("Catastrophe", 0d), ("Operational", 10d), ("NonInsurance", 0d), ("TaxEffect", 0d) })
                run.IcsRiskChargeInputs.Add(new IcsRiskChargeInput { Module = module, Amount = amount, Source = "Test" });
        });

        // All four bases are computed from the same inputs, so each must carry its own basis label
        // and give the same 0.49 × 500 = 245 on E1.
        foreach (var (basis, ics) in new[] { ("ICS", package.InsuranceCapitalStandard), ("ESR", package.JapanEsr), ("KICS", package.KoreaKics), ("TWICS", package.TaiwanIcs) })
        {
            var summary = ics.Summary;
            Assert.Equal(basis, summary.Basis);
            Close(0.49 * 500, ics.Assets.Single(x => x.AssetId == "E1").EquityCharge);
            Assert.True(summary.PrescribedCapitalRequirement > 0);
            Close(summary.EligibleCapitalResources / summary.PrescribedCapitalRequirement, summary.DisplayCapitalRatio);
        }
    }

    [Fact]
    public void NaicChargesPublicCommonStock30Percent()
    {
        // LineItems mode makes NAIC charge each asset line, which gives E1 its own charge of 0.30
        // × 500 = 150.
        var naic = Calculate(x => x.NaicRiskBasedCapital = true, run => run.NaicRbcSettings.InputMode = NaicInputMode.LineItems).NaicRiskBasedCapital;

        Close(0.30 * 500, naic.Assets.Single(x => x.AssetId == "E1").Charge);
        Assert.True(naic.Summary.AuthorizedControlLevelRbc > 0);
        Close(naic.Summary.TotalAdjustedCapital / naic.Summary.AuthorizedControlLevelRbc, naic.Summary.TotalAdjustedCapitalRatio);
    }

    [Fact]
    public void BermudaChargesListedEquity35Percent()
    {
        var bermuda = Calculate(x => x.BermudaSolvencyCapitalRequirement = true).BermudaBscr;

        // 0.35 × 500 = 175 on the equity, and the same 175 is checked for LICAT and Singapore
        // below.
        Close(0.35 * 500, bermuda.Assets.Single(x => x.AssetId == "E1").EquityCharge);
        Assert.True(bermuda.Summary.EffectiveCapitalRequirement > 0);
        Close(bermuda.Summary.EligibleCapital / bermuda.Summary.EffectiveCapitalRequirement, bermuda.Summary.SolvencyRatio);
    }

    [Fact]
    public void LicatChargesListedDevelopedMarketEquity35Percent()
    {
        var licat = Calculate(x => x.CanadaLicat = true).Licat;

        Close(0.35 * 500, licat.Assets.Single(x => x.AssetId == "E1").MarketCharge);
        Assert.True(licat.Summary.BaseSolvencyBuffer > 0);
        Close(licat.Summary.TotalCapitalResources / licat.Summary.BaseSolvencyBuffer, licat.Summary.TotalRatio);
    }

    [Fact]
    public void LicatAddsTheCsmBackToReachGrossTier1()
    {
        // A CSM of 100 makes the check meaningful: with no CSM, subtracting it and adding it back
        // would leave every figure unchanged.
        var licat = Calculate(x => x.CanadaLicat = true, run => run.Licat.Items["ContractualServiceMargin"] = 100).Licat.Summary;

        // Equity is net assets less the risk adjustment and the CSM; Gross Tier 1 adds the CSM back.
        Close(licat.NetAssets - licat.RiskAdjustment, licat.GrossTier1);
    }

    [Fact]
    public void MctChargesCommonShares30Percent()
    {
        var mct = Calculate(x => x.CanadaMct = true).Mct;

        // 0.30 × 500 = 150, the same figure CROSS expects on its overseas listed equity.
        Close(0.30 * 500, mct.Assets.Single(x => x.AssetId == "E1").MarketCharge);
        Assert.True(mct.Summary.MinimumCapitalRequired > 0);
        Close(mct.Summary.CapitalAvailable / mct.Summary.MinimumCapitalRequired, mct.Summary.MctRatio);
    }

    [Fact]
    public void CrossChargesOverseasListedEquity30Percent()
    {
        var cross = Calculate(x => x.ChinaCross = true).Cross;

        Close(0.30 * 500, cross.Assets.Single(x => x.AssetId == "E1").MarketCharge);
        Assert.True(cross.Summary.MinimumCapital > 0);
        Close(cross.Summary.ActualCapital / cross.Summary.MinimumCapital, cross.Summary.ComprehensiveRatio);
    }

    [Fact]
    public void LagicFloorsThePcaAtAud10MillionAtTheRunsRate()
    {
        // With one AUD at 0.5 GBP, the AUD 10,000,000 floor becomes 5,000,000 GBP.
        var lagic = Calculate(x => x.AustraliaLagic = true, run => AddRatesToGbp(run, ("AUD", 0.5))).Lagic.Summary;

        Close(10_000_000 * 0.5, lagic.MinimumPca);
        // The PCA is the larger of the pre-floor amount and the floor, so this holds whichever of
        // the two binds on the small run.
        Close(Math.Max(lagic.PcaBeforeFloor, lagic.MinimumPca), lagic.PrescribedCapitalAmount);
        Close(lagic.CapitalBase / lagic.PrescribedCapitalAmount, lagic.PcaCoverage);
    }

    [Fact]
    public void HkRbcChargesListedDevelopedMarketEquity40Percent()
    {
        var hk = Calculate(x => x.HongKongRbc = true).HkRbc;

        // 0.40 × 500 = 200 of equity loss.
        Close(0.40 * 500, hk.Assets.Single(x => x.AssetId == "E1").EquityLoss);
        Assert.True(hk.Summary.PrescribedCapitalAmount > 0);
        Close(hk.Summary.CapitalBase / hk.Summary.PrescribedCapitalAmount, hk.Summary.SolvencyRatio);
    }

    [Fact]
    public void HkRbcFilesAPartnershipLiabilityUnderGeneralLiabilityNotShips()
    {
        var hk = Calculate(x => x.HongKongRbc = true, run => run.Liabilities.Add(new LiabilityInput
        {
            Id = "G1", Name = "Partnership liability", LiabilityClass = "Non-life claims provision", Currency = "GBP",
            BaseBel = 100, ProjectionTermYears = 5, InitialAnnualCashflow = 20, AnnualRunoff = 0
        })).HkRbc;

        // The expected line name is matched as an exact string, including its dash.
        Assert.Equal("General liability — other liability", hk.Liabilities.Single(x => x.LiabilityId == "G1").Line);
    }

    [Fact]
    public void SgRbcChargesSegmentAEquity35Percent()
    {
        var sg = Calculate(x => x.SingaporeRbc = true).SgRbc;

        Close(0.35 * 500, sg.Assets.Single(x => x.AssetId == "E1").EquityLoss);
        Assert.True(sg.Summary.TotalRiskRequirement > 0);
        Close(sg.Summary.FinancialResources / sg.Summary.TotalRiskRequirement, sg.Summary.CapitalAdequacyRatio);
    }

    [Fact]
    public void SgRbcRevaluesALiabilityAtItsMatchingAdjustment()
    {
        // Each call calculates a whole run with the annuity L1 given the matching adjustment, and
        // reads L1's change under the interest-up shock; .Value fails if that change is null.
        double UpChange(double? matchingAdjustment) => Calculate(x => x.SingaporeRbc = true, run => run.SgRbc.Liabilities.Add(
                new SgRbcLiabilityLineInput { LiabilityId = "L1", MaPortfolio = "MA portfolio 1", MatchingAdjustment = matchingAdjustment }))
            .SgRbc.Liabilities.Single(x => x.LiabilityId == "L1").InterestUpChange!.Value;

        // A 1% matching adjustment discounts the annuity at a higher rate, so the same 100 bp rise
        // moves its value less than without one.
        Assert.True(Math.Abs(UpChange(0.01)) < Math.Abs(UpChange(null)) - 1);
    }

    [Fact]
    public void SstAddsTheLifeRunOffCostOfChf15MillionAtTheRunsRate()
    {
        // CHF 15,000,000 at 0.9 is 13,500,000 GBP; the 1,500 of assets is 1,666.67 CHF, whose
        // 0.075% is 1.25 CHF or 1.125 GBP, so the expected run-off difference is 13,500,001.125.
        var sst = Calculate(x => x.SwissSst = true, run => AddRatesToGbp(run, ("CHF", 0.9), ("EUR", 0.85), ("USD", 0.75), ("JPY", 0.005))).Sst.Summary;

        // A life company's run-off cost: CHF 15 million plus 0.075% of the assets in CHF.
        Close(0.9 * (15_000_000 + 0.00075 * 1500 / 0.9), sst.RunOffDifference, 1e-6);
        // Target capital includes the run-off difference plus other amounts, so it must be
        // strictly larger than it.
        Assert.True(sst.TargetCapital > sst.RunOffDifference);
        Close(sst.Rtk / sst.TargetCapital, sst.SstRatio);
    }

    [Fact]
    public void SamChargesGlobalEquity39Percent()
    {
        var sam = Calculate(x => x.SouthAfricaSam = true).Sam;

        // 0.39 × 500 = 195 of equity loss.
        Close(0.39 * 500, sam.Assets.Single(x => x.AssetId == "E1").EquityLoss);
        Assert.True(sam.Summary.Scr > 0);
        Close(sam.Summary.EligibleOwnFundsScr / sam.Summary.Scr, sam.Summary.ScrCoverRatio);
    }

    [Fact]
    public void SamShocksOnlyTheCurrenciesOtherThanTheRand()
    {
        var sam = Calculate(x => x.SouthAfricaSam = true, run =>
        {
            AddRatesToGbp(run, ("ZAR", 0.05));
            // A rand asset is added so that ZAR is held, and the check is not passed merely by ZAR
            // being absent from the run.
            run.Assets.Add(new AssetInput { Id = "C1", Name = "Rand deposit", AssetClass = "Cash", Currency = "ZAR", MarketValue = 20_000, InterestRateSensitive = false, AutoCalibrateSpread = false, SpreadTreatment = "No spread treatment" });
        }).Sam;

        // GBP stays among the shocked positions, so the result is not an empty list of currency
        // positions.
        Assert.DoesNotContain(sam.CurrencyPositions, x => x.Currency == "ZAR");
        Assert.Contains(sam.CurrencyPositions, x => x.Currency == "GBP");
    }

    [Fact]
    public void SamTakesAnAdjustmentForDeferredTaxesEnteredAsANegativeAmount()
    {
        var sam = Calculate(x => x.SouthAfricaSam = true, run => run.Sam.Items["AdjustmentDeferredTaxes"] = -50).Sam.Summary;

        Close(-50, sam.AdjustmentDeferredTaxes);
        // The SCR is the shock less 50, floored at zero; a shock of 300 gives 250 and a shock of
        // 30 gives 0.
        Close(Math.Max(0, sam.ScrShock - 50), sam.Scr);
    }

    [Fact]
    public void SandPChargesGroup1ListedEquityAtEachConfidenceLevel()
    {
        var sandP = Calculate(x => x.SandPCapital = true).SandP;

        var equity = sandP.Charges.Single(x => x.Id == "E1");
        // One factor per confidence level in order, giving 275, 250, 225 and 200 on the equity at
        // levels 0 to 3.
        double[] factors = [0.55, 0.50, 0.45, 0.40];
        for (var level = 0; level < factors.Length; level++)
        {
            Close(factors[level] * 500, equity.Requirement[level]);
            Close(sandP.Summary.TotalAdjustedCapital / sandP.Summary.TotalRequirement[level], sandP.Summary.Ratio[level]);
        }
    }

    [Fact]
    public void SstAddsALifeMvmProfileShorterThan50YearsToTheModelledDrivers()
    {
        // Each profile gets its own full calculation, in which the small run's annuity is
        // projected by insurance components and given a longevity addition and an MVM profile of
        // its own.
        double MvmLife(double[] profile) => Calculate(x => x.SwissSst = true, run =>
        {
            AddRatesToGbp(run, ("CHF", 0.9), ("EUR", 0.85), ("USD", 0.75), ("JPY", 0.005));
            run.Liabilities[0].InsuranceTerms = new() { ProjectionMode = "Insurance component projection", ProductArchetype = "Immediate annuity", PolicyCount = 100, InitialAverageAge = 70, GuaranteedBenefitPerPolicy = 1000 };
            run.Sst.Items["LifeAdditionLongevity"] = 50_000;
            run.Sst.Profiles.Add(new() { Name = "LifeMvm.Longevity", Values = profile });
        }).Sst.Summary.MvmLife;

        // A one-year profile adds to year 0 only, as the same profile padded with zeros does.
        Close(MvmLife([1000, .. new double[49]]), MvmLife([1000]), 1e-6);
    }

    [Fact]
    public void SgRbcLimitsUnsecuredLoansInAggregate()
    {
        // Two unsecured loans of 4 million, each within the 5 million floor of the limits, exceed
        // the aggregate limit together by 3 million.
        var sg = Calculate(x => x.SingaporeRbc = true, run =>
        {
            // Separate borrowers keep each loan within its own single-name limit, so only the
            // aggregate limit can be exceeded.
            foreach (var id in new[] { "U1", "U2" })
                run.Assets.Add(new AssetInput { Id = id, Name = "Loan", Issuer = "Borrower " + id, AssetClass = "Direct loan / mortgage", LoanCollateralType = "Unsecured", Currency = "GBP", MarketValue = 4_000_000, Notional = 4_000_000, CouponRate = 0.04, MaturityDate = new DateTime(2030, 12, 31) });
        }).SgRbc;

        // The concentration row is found by the prefix of its limit label; Single fails if no row
        // or more than one row matches, and the tolerance is 1.
        Close(3_000_000, sg.Concentrations.Single(x => x.Limit.StartsWith("(3)(b)")).Excess, 1);
    }

    [Fact]
    public void SgRbcCountsTheParticipatingFundsAllowanceInTheCompanyFinancialResources()
    {
        // The annuity puts the main fund in the non-participating fund; the entered allowance
        // goes to the participating fund of the second liability.
        var sg = Calculate(x => x.SingaporeRbc = true, run =>
        {
            run.Liabilities.Add(new LiabilityInput { Id = "P1", Name = "Par", LiabilityClass = "Life annuities", Currency = "GBP", BaseBel = 600, ProjectionTermYears = 20, InitialAnnualCashflow = 50, AnnualRunoff = 0.05 });
            run.SgRbc.Liabilities.Add(new SgRbcLiabilityLineInput { LiabilityId = "P1", Fund = "SIF — Participating" });
            run.SgRbc.Items["NonGuaranteedBenefitsAllowance"] = 40;
        }).SgRbc.Summary;

        // The entered allowance of 40 is reported unchanged in the company's financial resources.
        Close(40, sg.NonGuaranteedBenefitsAllowance);
    }

    [Fact]
    public void SgRbcLimitsTheForeignCurrencyExposureOfASingaporeFund()
    {
        // Against the Singapore dollar, 20 million of sterling bonds (five issuers, each within its
        // own limit) are an exposure of 18 million after the 10% threshold, 10 million above 40%
        // of the fund.
        var sg = Calculate(x => x.SingaporeRbc = true, run =>
        {
            foreach (var id in new[] { "K1", "K2", "K3", "K4", "K5" })
                run.Assets.Add(new AssetInput { Id = id, Name = "Bond", Issuer = "Issuer " + id, AssetClass = "Corporate bond", Currency = "GBP", MarketValue = 4_000_000, Notional = 4_000_000, CouponRate = 0.04, MaturityDate = new DateTime(2030, 12, 31), Cqs = 2 });
        }).SgRbc;

        // The limit row is found by its "(5)" label prefix, and the tolerance of 1,000 allows for
        // the rounding in the 10 million expected.
        Close(10_000_000, sg.Concentrations.Single(x => x.Limit.StartsWith("(5)")).Excess, 1_000);
    }
}
