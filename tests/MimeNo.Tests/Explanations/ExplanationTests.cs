/*
 * Builds one calculated run with thirteen regimes switched on and checks the explanations the
 * registry gives for it. The first two tests share that run through a static field. One test
 * requires each asset and liability to have a section per regime whose steps validate. Another
 * reads every double property of the result rows for five regimes by reflection and compares it
 * with the value the explaining step states. The NAIC test builds its own small run in line-item
 * mode, so it does not depend on the shared run.
 */
using MimeNo.Engine;
using MimeNo.Engine.Explanations;
using MimeNo.Models;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Explanations;

/// <summary>
/// The explanations of a run with every regime switched on but Solvency II (whose standard
/// formula needs the whole Other SCR template): each regime explains each item, every step that
/// states a value recomputes from its operands, and a result cell is explained by the step that
/// states the cell's own value.
/// </summary>
public class ExplanationTests
{
    /// <summary>
    /// This is computed once when the class is first used and then shared by the first two tests,
    /// so those tests must only read the run and context and never change them.
    /// </summary>
    private static readonly (RunModel Run, ExplanationContext Context) Calculated = Calculate();

    private static (RunModel, ExplanationContext) Calculate()
    {
        var run = new RunModel { ReportingCurrency = "GBP", ValuationDate = new DateTime(2025, 12, 31) };
        // This gives 2 currencies × 3 curve types × 3 scenarios × 6 tenors = 108 flat curve
        // points. Base is 0.035, Up is 0.045 and Down is 0.025, and every point is tagged with the
        // run's default Regime.
        foreach (var currency in new[] { "GBP", "USD" })
            foreach (var type in new[] { CurveType.RFR, CurveType.RFRVA, CurveType.MarketSwap })
                foreach (var (scenario, shift) in new[] { (CurveScenario.Base, 0), (CurveScenario.Up, 0.01), (CurveScenario.Down, -0.01) })
                    foreach (var tenor in new[] { 1d, 5, 10, 20, 30, 50 })
                        run.Curves.Add(new CurvePoint { Regime = run.Regime, Currency = currency, CurveType = type, Scenario = scenario, TenorYears = tenor, Rate = 0.035 + shift });
        // A2 is the only item outside sterling, so a USD to GBP rate is the only conversion the
        // run needs.
        run.FxRates.Add(new FxRateInput { FromCurrency = "USD", ToCurrency = "GBP", Rate = 0.8 });
        // There is one asset per class, and each has the same 1000 market value, 1000 notional, 4%
        // coupon and maturity, so the sections differ only by asset class.
        foreach (var (id, assetClass, currency) in new[] { ("A1", "Corporate bond", "GBP"), ("A2", "Sovereign bond", "USD"), ("A3", "Equity", "GBP"), ("A4", "Property", "GBP"), ("A5", "Cash / deposit", "GBP") })
            run.Assets.Add(new AssetInput { Id = id, Name = assetClass, AssetClass = assetClass, Currency = currency, MarketValue = 1000, Notional = 1000, CouponRate = 0.04, MaturityDate = new DateTime(2032, 6, 30) });
        foreach (var (id, liabilityClass) in new[] { ("L1", "Life annuities"), ("L2", "Non-Life") })
            run.Liabilities.Add(new LiabilityInput { Id = id, Name = liabilityClass, LiabilityClass = liabilityClass, Currency = "GBP", BaseBel = 1200, ProjectionTermYears = 30, InitialAnnualCashflow = 80, AnnualRunoff = 0.05 });
        run.RegulatoryCalculations = new RegulatoryCalculationSettings
        {
            SolvencyII = false, InsuranceCapitalStandard = true, BermudaSolvencyCapitalRequirement = true, NaicRiskBasedCapital = true,
            CanadaLicat = true, CanadaMct = true, ChinaCross = true, AustraliaLagic = true, JapanEsr = true, KoreaKics = true, TaiwanIcs = true,
            HongKongRbc = true, SingaporeRbc = true, SwissSst = true, SouthAfricaSam = true, SandPCapital = true,
        };
        var engine = new SolvencyCalculationEngine();
        // The context keeps the inputs, the calculated package and the engine together so the
        // registry can look up results and recompute steps.
        return (run, new ExplanationContext(run, engine.Calculate(run), null, engine));
    }

    [Fact]
    public void EveryRegimeExplainsEachItemWithStepsThatRecompute()
    {
        var (run, context) = Calculated;
        // These are the five assets followed by the two liabilities, seven items in all, each as a
        // (kind, id, name) tuple for ExplainItem.
        var items = run.Assets.Select(x => (LineItemKind.Asset, x.Id, x.Name))
            .Concat(run.Liabilities.Select(x => (LineItemKind.Liability, x.Id, x.Name)));
        foreach (var (kind, id, name) in items)
        {
            var explanation = ExplanationRegistry.ExplainItem(kind, id, name, "GBP", context);

            // Superset lets the explanation carry extra sections, such as SBA, but each of these
            // thirteen keys must be present.
            Assert.Superset(new HashSet<string> { "VAL", "ICS", "BSCR", "NAIC", "LICAT", "MCT", "CROSS", "LAGIC", "HKRBC", "SGRBC", "SST", "SAM", "SANDP" },
                explanation.Sections.Select(x => x.RegimeKey).ToHashSet());
            // The SBA is run on its own tab, so it alone has nothing to explain here.
            Assert.All(explanation.Sections.Where(x => x.RegimeKey != "SBA"), x => Assert.NotEqual(ExplanationStatus.Unavailable, x.Status));
            // Validate returns a list of problems, and an empty list means each step that states a
            // value recomputes it from its operands.
            Assert.All(explanation.Sections, x => Assert.Empty(x.Validate()));
        }
    }

    [Fact]
    public void AResultCellIsExplainedByTheStepThatStatesItsValue()
    {
        var (_, context) = Calculated;
        var results = context.Results;
        // Only these ten row collections are scanned. They are typed as object because the
        // registry and the reflection below work on any row type.
        IEnumerable<object> rows =
        [
            .. results.Cross.Assets, .. results.Cross.Liabilities, .. results.Lagic.Assets, .. results.Lagic.Liabilities,
            .. results.HkRbc.Assets, .. results.HkRbc.Liabilities, .. results.SgRbc.Assets, .. results.SgRbc.Liabilities,
            .. results.Sam.Assets, .. results.Sam.Liabilities,
        ];
        var explained = 0;
        foreach (var row in rows)
            foreach (var property in row.GetType().GetProperties().Where(x => x.PropertyType == typeof(double)))
            {
                // A cell is skipped when it has no explanation or when its step states no value,
                // so only cells with a stated value are counted and compared.
                if (ExplanationRegistry.ExplainCell(row, property.Name, context) is not { Step.Value: { } stated }) continue;
                explained++;
                var value = (double)property.GetValue(row)!;
                // The tolerance is relative and has a floor. For a value of 2500 it allows 0.0025,
                // and for 0.3 it allows 1e-6.
                Assert.True(Math.Abs(stated - value) <= 1e-6 * Math.Max(1, Math.Abs(value)),
                    $"{row.GetType().Name}.{property.Name} is {value}, its step states {stated}");
            }
        // This stops the test passing with nothing checked, which would happen if ExplainCell
        // returned nothing for every cell.
        Assert.True(explained > 100);
    }

    [Fact]
    public void NaicComponentsAreExplainedByTheirOwnLines()
    {
        // Line items give C-1o and C-1cs charges and tax lines for the bond and the equity, and
        // C-2 and C-3a formula lines; each component's steps recompute from its own lines.
        var run = SmallRun.Build(x => x.NaicRiskBasedCapital = true);
        // In line-item mode the NAIC components are built from their own lines, so their
        // explanations have lines to recompute from.
        run.NaicRbcSettings.InputMode = NaicInputMode.LineItems;
        var engine = new SolvencyCalculationEngine();
        var context = new ExplanationContext(run, engine.Calculate(run), null, engine);

        Assert.All(context.Results.NaicRiskBasedCapital.Components,
            x => Assert.Empty(ExplanationRegistry.ExplainCell(x, "PostTaxAmount", context)!.Section.Validate()));
    }
}
