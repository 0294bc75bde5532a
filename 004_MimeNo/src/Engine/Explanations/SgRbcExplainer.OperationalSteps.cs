/*
 * Turns the Singapore RBC calculation package and fund results into nested explanation steps on an
 * ExplanationBuilder. Each helper records inputs and factors, then returns the string id of a
 * derived step, which callers pass as an operand to further Derive calls. Equity segments feed the
 * equity figure, five market requirements feed the market aggregate, and misc, market and
 * counterparty ids feed C2. Operational risk needs the id of the fund's diversified C1 and C2 step
 * to be built first, because its cap is derived from that step. Step keys are built from a
 * caller-given prefix plus fixed suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the Singapore RBC formula documentation: every consolidated figure by its own
/// calculation, and each one behind that — the factors by name, the aggregation by the
/// instrument's correlations, the operational risk and the liquidity adjustment by part —
/// down to the inputs under the aggregation key.
/// </summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>The per-fund figures of the Funds table behind a grand total.</summary>
    private static string ByFund(ExplanationBuilder b, string key, string label, double total,
        IEnumerable<SgRbcFundResult> funds, Func<SgRbcFundResult, double> value, string what,
        RegulationReference reference, IReadOnlyList<string>? cells = null, string note = "")
    {
        var addends = new List<string>();
        var n = 0;
        foreach (var f in funds)
        {
            var v = value(f);
            // Near-zero fund values are skipped, and n only advances for kept funds, so the keys
            // stay contiguous (f0, f1, …) whatever funds are dropped.
            if (Math.Abs(v) < 1e-12) continue;
            addends.Add(b.Input($"{key}.f{n++}", CanadaExplainerSupport.Clip(label + " — " + f.Fund, 90), v,
                ExplanationFormat.Amount, what + " of " + FundText(f.Fund) + " (Funds table)", reference));
        }
        // With no addends, the grand total becomes a plain input rather than a zero-term sum;
        // otherwise Plus builds an n-term sum over the per-fund ids in the order kept.
        return addends.Count == 0
            ? b.Input(key, label, total, ExplanationFormat.Amount,
                "No fund carries an amount: 0 (" + what + ")", reference, note: note, cells: cells)
            : CanadaExplainerSupport.Derive(b, key, label, total, CanadaExplainerSupport.Plus(addends.Count),
                addends, "Σ over the funds: " + what, "Σ over the funds (Funds table): " + what,
                ExplanationFormat.Amount, reference, cells, note);
    }

    /// <summary>The Funds-table market segments of the holdings behind one fund.</summary>
    private static (double A, double AP, double B, double BP) Segments(
        SgRbcCalculationPackage package, string fund, string? portfolio)
    {
        // Every asset segment charge is weighted by the holding's C2Share, so a holding counted at
        // 40% adds 0.4 × its charge to each segment.
        double a = 0, ap = 0, b = 0, bp = 0;
        foreach (var x in package.Assets.Where(x => InPortfolio(fund, portfolio, x.Fund, x.Portfolio)))
        {
            a += x.EquityChargeA * x.C2Share; ap += x.EquityChargeAPrime * x.C2Share;
            b += x.EquityChargeB * x.C2Share; bp += x.EquityChargeBPrime * x.C2Share;
        }
        // Equity derivatives add their EquityLoss to segment A alone, unweighted; A′, B and B′
        // come only from assets.
        foreach (var x in package.Derivatives.Where(x => InPortfolio(fund, portfolio, x.Fund, x.Portfolio)))
            a += x.EquityLoss;
        return (a, ap, b, bp);
    }

    /// <summary>
    /// Builds the equity requirement from the four segment sums and the two segment correlations,
    /// and returns the id of the derived total.
    /// </summary>
    private static string EquitySteps(ExplanationBuilder b, string p, string fund, string portfolio,
        double value, SgRbcCalculationPackage package, CanadaFactorBook book,
        string label, string fallback, IReadOnlyList<string>? cells)
    {
        // The segment B sum is named bb so it does not shadow the builder b.
        var (a, ap, bb, bp) = Segments(package, fund, portfolio);
        var iA = b.Input(p + "a", "Segment A: equities listed in developed markets (with the equity derivatives)",
            a, ExplanationFormat.Amount, "Σ of the holdings' segment A charge × the share counted + the equity "
            + "derivatives' notional position × the segment A stress", Regulation.SgRbc.Equity);
        var iAp = b.Input(p + "ap", "Segment A′: qualifying infrastructure, developed markets", ap,
            ExplanationFormat.Amount, "Σ of the holdings' segment A′ charge × the share counted", Regulation.SgRbc.Equity);
        var iB = b.Input(p + "b", "Segment B: other equities (and collective investment schemes)",
            bb, ExplanationFormat.Amount, "Σ of the holdings' segment B charge × the share counted",
            Regulation.SgRbc.Equity);
        var iBp = b.Input(p + "bp", "Segment B′: qualifying infrastructure, other markets", bp,
            ExplanationFormat.Amount, "Σ of the holdings' segment B′ charge × the share counted", Regulation.SgRbc.Equity);
        var rhoA = Factor(b, p + "rhoa", "Correlation segment A – A′", package,
            SgRbcFactors.EquityCorrelationA(book), Regulation.SgRbc.Equity, ExplanationFormat.Factor);
        var rhoB = Factor(b, p + "rhob", "Correlation segment B – B′", package,
            SgRbcFactors.EquityCorrelationB(book), Regulation.SgRbc.Equity, ExplanationFormat.Factor);
        // Placeholders {0}–{5} follow the operand list: A, A′, B, B′, ρA, ρB. Each segment is
        // floored at zero before the two square roots are added. For example, A=30, A′=40, ρA=0.5
        // gives √(900+1600+1200)=60.83, and B=10, B′=0 adds 10, for 70.83.
        return CanadaExplainerSupport.Derive(b, p + "total", label, value,
            "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{4}*MAX(0,{0})*MAX(0,{1}))+SQRT(MAX(0,{2})^2+MAX(0,{3})^2+2*{5}*MAX(0,{2})*MAX(0,{3}))",
            [iA, iAp, iB, iBp, rhoA, rhoB],
            "√(A² + A′² + 2ρ·A·A′) + √(B² + B′² + 2ρ·B·B′), each segment not below zero", fallback,
            ExplanationFormat.Amount, Regulation.SgRbc.Equity, cells,
            FactorsNote(package, ["Market.Equity.", "Market.Cis."], "the equity stresses"));
    }
    /// <summary>The aggregation formula of the five market-related requirements, by name.</summary>
    private static string MarketAggregate(ExplanationBuilder b, string p, IReadOnlyList<string> five, bool up,
        double value, SgRbcCalculationPackage package, CanadaFactorBook book, string fallback,
        IReadOnlyList<string>? cells)
    {
        SgRbcFactors.MarketCorrelation(book, up);
        // The five requirement ids come first in the operand list, and the ids returned by
        // CorrelationSteps follow them; QuadraticExpression(5) indexes into this combined list.
        var all = new List<string>(five);
        all.AddRange(CorrelationSteps(
            b,
            p + "rho.",
            package,
            book,
            SgRbcFactors.MarketRisks,
            MarketNames,
            "Market.Correlation." + (up ? "Up" : "Down"),
            Regulation.SgRbc.MarketRisk));
        // The up flag picks both the correlation prefix (Up/Down) and the table named in the
        // description (4C-I or 4C-II), so the two stay consistent.
        return CanadaExplainerSupport.Derive(b, p + "market", "Market-related C2 requirement", value,
            QuadraticExpression(5), all, "√(Σ ρ × M × M) over the five market-related requirements, "
            + "Table " + (up ? "4C-I (upward" : "4C-II (downward") + " interest rate scenario)", fallback,
            ExplanationFormat.Amount, Regulation.SgRbc.MarketRisk, cells,
            FactorsNote(package, ["Market.Correlation."], "the Table 4C correlations"));
    }
    /// <summary>The fixed-correlation aggregation of the miscellaneous, market and counterparty parts.</summary>
    private static string C2Aggregate(ExplanationBuilder b, string p, string misc, string market,
        string counterparty, double value, SgRbcCalculationPackage package, CanadaFactorBook book,
        string fallback, IReadOnlyList<string>? cells)
    {
        // The market-default correlation is the only factor of this aggregation; misc is added
        // outside the square root and so carries no correlation.
        var rho = Factor(b, p + "rho.md", "Correlation market – counterparty default (Corr m,d)", package,
            SgRbcFactors.MarketDefaultCorrelation(book), Regulation.SgRbc.C2, ExplanationFormat.Factor);
        // With misc 10, market 30, counterparty 40 and ρ 0.5, the value traced is 10 +
        // √(900+1600+2×0.5×30×40) = 10 + 60.83 = 70.83.
        return CanadaExplainerSupport.Derive(b, p + "c2", "C2 requirement", value,
            "MAX(0,{0})+SQRT(MAX(0,{1})^2+MAX(0,{2})^2+2*{3}*MAX(0,{1})*MAX(0,{2}))",
            [misc, market, counterparty, rho],
            "C2 misc + √(C2 market² + C2 default² + 2 × 0.5 × C2 market × C2 default)",
            fallback, ExplanationFormat.Amount, Regulation.SgRbc.C2, cells);
    }
    /// <summary>The part of the fund's operational risk that one insurance fund contributes.</summary>
    private static string OperationalSteps(ExplanationBuilder b, string p, SgRbcFundResult fund, string diversified,
        SgRbcCalculationPackage package, CanadaFactorBook book, SgRbcInputs inputs,
        IReadOnlyList<string>? formulaCells, IReadOnlyList<string>? capCells, IReadOnlyList<string>? cells)
    {
        // Only non-other liabilities of this fund count; each distinct InsuranceFund among them
        // gets its own formula step.
        var blocks = package.Liabilities.Where(x => !IsOther(x) && x.Fund == fund.Fund).ToList();
        // Insurance funds follow their position in the catalog list. A name missing from the
        // catalog gets IndexOf −1 and sorts ahead of catalogued ones, keeping its encounter order.
        var insurers = blocks.Select(x => x.InsuranceFund).Distinct(StringComparer.Ordinal)
            .OrderBy(x => SgRbcItemCatalog.Funds.ToList().IndexOf(x)).ToList();
        var premiumFactor = SgRbcFactors.OperationalPremium(book);
        var liabilityFactor = SgRbcFactors.OperationalLiability(book);
        var per = new List<string>();
        // Keys use the index i in this sorted list, so adding or removing an insurance fund shifts
        // the keys of those after it.
        for (var i = 0; i < insurers.Count; i++)
        {
            var block = blocks.Where(x => x.InsuranceFund == insurers[i]).ToList();
            var name = CanadaExplainerSupport.Clip(insurers[i], 40);
            var gp1 = b.Input($"{p}{i}.gp1", name + ": GP1, gross premium of the last 12 months",
                block.Sum(x => x.GrossPremium12m), ExplanationFormat.Amount,
                $"Σ of {block.Count} block(s): SGRBC_GrossPremium12m, else PolicyCount × PremiumPerPolicy (gross of reinsurance)",
                Regulation.SgRbc.Operational);
            var liab = b.Input($"{p}{i}.gpl", name + ": policy liability gross of reinsurance",
                block.Sum(x => x.GrossPolicyLiability), ExplanationFormat.Amount,
                "Σ of SGRBC_GrossPolicyLiability, else the policy liability plus the reinsurers' share "
                + "(a participating block: its minimum condition liability)", Regulation.SgRbc.Operational);
            var pf = Factor(b, $"{p}{i}.pf", name + ": premium factor", package,
                premiumFactor, Regulation.SgRbc.Operational, ExplanationFormat.Percent);
            var lf = Factor(b, $"{p}{i}.lf", name + ": liability factor", package,
                liabilityFactor, Regulation.SgRbc.Operational, ExplanationFormat.Percent);
            // The growth branch is taken when any block has a matching input liability whose
            // prior-12-month premium is present and finite; other blocks in the group still
            // contribute their GrossPremiumPrior12m to the sum.
            var grows = block.Any(x => inputs.Liabilities.Any(l => Same(l.LiabilityId, x.LiabilityId)
                && l.GrossPremiumPrior12m is { } v && double.IsFinite(v)));
            var gp1Sum = block.Sum(x => x.GrossPremium12m);
            var pll0Sum = block.Sum(x => x.GrossPolicyLiability);
            string formula;
            if (grows)
            {
                var gp0Sum = block.Sum(x => x.GrossPremiumPrior12m);
                var gp0 = b.Input($"{p}{i}.gp0", name + ": GP0, gross premium of the 12 months before",
                    gp0Sum, ExplanationFormat.Amount,
                    "Σ of SGRBC_GrossPremiumPrior12m", Regulation.SgRbc.Operational);
                var gf = Factor(b, $"{p}{i}.gf", name + ": premium growth factor", package,
                    SgRbcFactors.OperationalGrowth(book), Regulation.SgRbc.Operational, ExplanationFormat.Percent);
                var th = Factor(b, $"{p}{i}.th", name + ": premium growth threshold", package,
                    SgRbcFactors.OperationalGrowthThreshold(book), Regulation.SgRbc.Operational, ExplanationFormat.Percent);
                // The step's value comes from SgRbcEngine.OperationalFormula with the book's
                // factor values, while the Derive expression below only documents it. Operands map
                // as pf {0}, GP1 {1}, gf {2}, GP0 {3}, threshold {4}, lf {5}, liability {6}.
                var sub = SgRbcEngine.OperationalFormula(
                    gp1Sum, gp0Sum, pll0Sum,
                    FactorValue(package, premiumFactor),
                    FactorValue(package, SgRbcFactors.OperationalGrowth(book)),
                    FactorValue(package, SgRbcFactors.OperationalGrowthThreshold(book)),
                    FactorValue(package, liabilityFactor));
                // With the factors in the description, GP1=1000, GP0=800 and a liability of
                // 50,000: growth part 4% × ((1000−800)−160)=1.6, premium part 40+1.6=41.6,
                // liability part 250, so the result is 250.
                formula = CanadaExplainerSupport.Derive(b, $"{p}{i}.amount", name + ": operational risk formula",
                    sub, "MAX({0}*MAX(0,{1})+MAX(0,{2}*((MAX(0,{1})-MAX(0,{3}))-{4}*MAX(0,{3}))),{5}*MAX(0,{6}))",
                    [pf, gp1, gf, gp0, th, lf, liab],
                    "max(4% × GP1 + max(0, 4% × ((GP1 − GP0) − 20% × GP0)), 0.5% × the gross policy liability)",
                    "Operational risk formula of the insurance fund", ExplanationFormat.Amount,
                    Regulation.SgRbc.Operational);
            }
            else
            {
                // With no prior premium, GP0 is passed as null and the growth factor and threshold
                // as 0, leaving only the premium and liability parts.
                var sub = SgRbcEngine.OperationalFormula(gp1Sum, null, pll0Sum,
                    FactorValue(package, premiumFactor), 0,
                    0, FactorValue(package, liabilityFactor));
                formula = CanadaExplainerSupport.Derive(b, $"{p}{i}.amount", name + ": operational risk formula",
                    sub, "MAX({0}*MAX(0,{1}),{2}*MAX(0,{3}))", [pf, gp1, lf, liab],
                    "max(4% × GP1, 0.5% × the gross policy liability); no GP0, so no premium growth part",
                    "Operational risk formula of the insurance fund", ExplanationFormat.Amount,
                    Regulation.SgRbc.Operational);
            }
            per.Add(formula);
        }
        // A fund with no non-other liabilities records its Funds-table formula value as a plain
        // input; otherwise the value is the sum of the per-insurance-fund formula ids.
        var scope = per.Count == 0
            ? b.Input(p + "formula", "Operational risk formula", fund.OperationalRiskFormula,
                ExplanationFormat.Amount, "No insurance liabilities in the fund: 0", Regulation.SgRbc.Operational,
                note: "", cells: formulaCells)
            : CanadaExplainerSupport.Derive(b, p + "formula", "Operational risk formula",
                fund.OperationalRiskFormula, CanadaExplainerSupport.Plus(per.Count), per,
                "Σ over the insurance funds within the adjusted fund (4.4.3)",
                "Operational risk formula (Funds table)", ExplanationFormat.Amount,
                Regulation.SgRbc.Operational, formulaCells);

        // The cap factor applies to the diversified id received from the caller, floored at zero;
        // for example 10% × 2000 gives a cap of 200.
        var f = Factor(b, p + "capshare", "Cap: share of the diversified C1 and C2", package,
            SgRbcFactors.OperationalCap(book), Regulation.SgRbc.Operational, ExplanationFormat.Percent);
        var cap = CanadaExplainerSupport.Derive(b, p + "cap", "Cap of the operational risk", fund.OperationalRiskCap,
            "{0}*MAX(0,{1})", [f, diversified],
            "10% × the fund's diversified C1 and C2 (4.4.2(a)(ii))",
            "Cap of the operational risk (Funds table)", ExplanationFormat.Amount, Regulation.SgRbc.Operational,
            capCells);
        // The requirement is the formula clamped to the range 0 to cap: a formula of 250 against a
        // cap of 200 gives 200, and a negative formula gives 0.
        return CanadaExplainerSupport.Derive(b, p + "orr", "Operational risk requirement",
            fund.OperationalRisk, "MAX(0,MIN({0},{1}))", [scope, cap],
            "The lower of the formula and the cap, not below zero (4.4.2)",
            "Operational risk requirement (Funds table)", ExplanationFormat.Amount,
            Regulation.SgRbc.Operational, cells,
            FactorsNote(package, ["Operational."], "the operational risk factors"));
    }
    /// <summary>
    /// Fetches the summary section from the context under the fixed key "SGRBC|summary", passing
    /// BuildSummary as the factory that GetOrAdd uses to produce it.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) => ctx.GetOrAdd("SGRBC|summary", () => BuildSummary(ctx));
}
