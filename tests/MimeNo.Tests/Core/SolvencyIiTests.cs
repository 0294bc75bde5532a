using MimeNo.Engine;
using MimeNo.Engine.Explanations;
using MimeNo.Models;
using MimeNo.Models.BuiltIn;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// The Solvency II standard formula on the small run, worked by hand from its own rules: the
/// market sub-modules, their correlation, the basic SCR, operational risk and the SCR.
/// </summary>
public class SolvencyIiTests
{
    internal static RunModel SolvencyIiRun()
    {
        var run = SmallRun.Build(x => x.SolvencyII = true);
        BuiltInTables.CompleteSpreadParameters(run.SpreadParameters);
        // The Other SCR template's counterparty rows, with no exposures.
        void Add(string group, string item, string field, double value) =>
            run.OtherScrInputs.Add(new OtherScrInput { Regime = run.Regime, Module = "Counterparty", Group = group, Item = item, Field = field, Value = value });
        foreach (var item in new[] { "Reinsurer A", "Bank A", "Derivative counterparty", "Intermediary balance", "Mortgage provider guarantee" })
        {
            Add("Type 1", item, "CQS", 1);
            Add("Type 1", item, "ExposureAtDefault", 0);
            Add("Type 1", item, "CollateralRecoverables", 0);
        }
        Add("PD Mapping", "CQS 1", "PD", 0.0001);
        foreach (var item in new[] { "Policyholder receivables", "Intermediary receivables", "Other receivables" })
        {
            Add("Type 2", item, "Balance", 0);
            Add("Type 2", item, "PastDueOver3Months", 0);
        }
        Add("Correlation", "Type1|Type2", "Correlation", 0.75);
        // Underwriting losses by portfolio: only a longevity loss on the annuities.
        run.UnderwritingStressInputs.Add(new UnderwritingStressInput { Module = "Life", Portfolio = "Annuities", GrossBel = 1200, LongevityLoss = 60 });
        run.UnderwritingStressInputs.Add(new UnderwritingStressInput { Module = "Health", Portfolio = "None" });
        run.UnderwritingStressInputs.Add(new UnderwritingStressInput { Module = "NonLife", Portfolio = "None" });
        run.ScalarParameters.Add(new ScalarParameter { Regime = run.Regime, Name = "EquitySymmetricAdjustment", Value = 0.02 });
        run.ScalarParameters.Add(new ScalarParameter { Regime = run.Regime, Name = "LifeTechnicalProvisions", Value = 1000 });
        return run;
    }

    [Fact]
    public void TheScrFollowsTheStandardFormula()
    {
        var package = SmallRun.Calculate(SolvencyIiRun());
        var summary = package.Summary;
        var bond = package.Assets.Single(x => x.Id == "B1");
        var totalAssets = package.Assets.Sum(x => x.BaseValue);

        // Interest (Art 165): the larger fall in assets less liabilities under the up and down curves.
        double NetAssets(Func<AssetResult, double> asset, Func<LiabilityResult, double> liability) =>
            package.Assets.Sum(asset) - package.Liabilities.Sum(liability);
        var baseNet = NetAssets(x => x.BaseValue, x => x.BaseBel);
        var upLoss = Math.Max(0, baseNet - NetAssets(x => x.InterestUpValue, x => x.InterestUpBel));
        var downLoss = Math.Max(0, baseNet - NetAssets(x => x.InterestDownValue, x => x.InterestDownBel));
        var interest = Math.Max(upLoss, downLoss);
        // Equity (Art 169): a listed type 1 equity falls by 39% plus the symmetric adjustment.
        var equity = (0.39 + 0.02) * 500;
        // Spread (Art 176): CQS 2 with a duration up to 5 years takes 1.4% per year of duration.
        var spread = 0.014 * bond.SpreadRiskDuration * bond.BaseValue;
        // Concentration (Art 182-187): each name's excess over 3% of the assets at 21% (CQS 2),
        // the names combined as the root of the sum of squares.
        var concentration = Math.Sqrt(package.Assets.Sum(x => Math.Pow(Math.Max(0, x.BaseValue - 0.03 * totalAssets) * 0.21, 2)));
        // Market (Art 164): interest correlates 0.5 with equity and spread when the down shock
        // binds (0 when up binds), equity with spread 0.75, concentration with nothing.
        var rho = downLoss > upLoss ? 0.5 : 0;
        var market = Math.Sqrt(interest * interest + equity * equity + spread * spread + concentration * concentration
            + 2 * rho * interest * (equity + spread) + 2 * 0.75 * equity * spread);
        // BSCR (Annex IV): market and life correlate 0.25; no counterparty, health or non-life risk.
        var life = 60d;
        var bscr = Math.Sqrt(market * market + life * life + 2 * 0.25 * market * life);
        // Operational (Art 204): 0.45% of the life technical provisions, at most 30% of the BSCR.
        var operational = Math.Min(0.0045 * 1000, 0.3 * bscr);

        Assert.Equal(interest, summary.InterestScr, 1e-9);
        Assert.Equal(equity, summary.EquityScr, 1e-9);
        Assert.Equal(spread, summary.SpreadScr, 1e-9);
        Assert.Equal(concentration, summary.ConcentrationScr, 1e-9);
        Assert.Equal(market, summary.MarketScr, 1e-9);
        Assert.Equal(life, summary.LifeUwScr, 1e-9);
        Assert.Equal(bscr, summary.BasicScr, 1e-9);
        Assert.Equal(bscr + operational, summary.TotalScr, 1e-9);
        Assert.Equal(summary.OwnFundsProxy / summary.TotalScr, summary.EffectiveSolvencyRatio!.Value, 1e-12);
    }

    [Fact]
    public void OfTwoRatingsTheOneGivingTheWorseCqsIsUsedEvenWhenItsNotchIsBetter()
    {
        var run = SmallRun.Build(_ => { });
        // This source's own mapping puts A+ in CQS 3; A- from the other source takes the built-in CQS 2.
        run.RatingMappings.Add(new RatingMappingInput { Source = "Fitch", Rating = "A+", Cqs = 3 });
        var bond = run.Assets.Single(x => x.Id == "B1");
        bond.Ratings.Add(new AssetRatingInput { Source = "Fitch", Rating = "A+" });
        bond.Ratings.Add(new AssetRatingInput { Source = "S&P", Rating = "A-" });

        var derived = RatingCreditQualityEngine.Derive(run, bond);

        // Art 4(4): of two assessments, the one generating the higher capital requirement.
        Assert.Equal(3, derived.Cqs);
        Assert.Equal("Fitch", derived.Source);
    }

    [Fact]
    public void ASpreadTreatmentTypedInAnotherCaseReadsTheSameTable()
    {
        var run = SolvencyIiRun();
        var spread = new SpreadRiskCalculator(run.SpreadParameters);
        double Stress(string treatment) => spread.Calculate(new AssetInput { Id = "R1", AssetClass = "Corporate bond", Currency = "GBP", Cqs = 5, SpreadTreatment = treatment }, Regime.UK, 7).Stress;

        // A regional authority reads the CQS 2 table whatever its own step: 5.5% + 0.6% a year past 5 years.
        Assert.Equal(0.055 + 2 * 0.006, Stress("Regional/local authority (CQS2 table)"), 1e-12);
        Assert.Equal(Stress("Regional/local authority (CQS2 table)"), Stress("regional/local authority (cqs2 table)"), 1e-12);
    }

    [Fact]
    public void AnItemExplanationStatesTheItemsChargesInStepsThatRecompute()
    {
        var run = SolvencyIiRun();
        var engine = new SolvencyCalculationEngine();
        var package = engine.Calculate(run);
        var equity = package.Assets.Single(x => x.Id == "E1");

        var explanation = ExplanationRegistry.ExplainItem(LineItemKind.Asset, "E1", "Equity", "GBP", new ExplanationContext(run, package, null, engine));

        var section = explanation.Section("ALVIRIO")!;
        Assert.Equal(0.41, section.Find("alvirio.eq.s1")!.Value!.Value, 1e-12);
        Assert.Equal(equity.EquityType1Scr, section.Find("alvirio.eq")!.Value!.Value, 1e-9);
        Assert.Equal(equity.StandaloneMarketScr, section.Headline!.Value!.Value, 1e-9);
        Assert.Empty(section.Validate());
    }
}
