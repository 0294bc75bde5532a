/*
 * Builds the portfolio-level explanation section for this partial class. It covers the risk
 * margin, the balance sheet and own-funds bridge, the SCR with free surplus and solvency ratio,
 * and then the MCR and eligible own funds. It also has a helper that explains capital for one
 * qualifying-mortgage detail row. Every step registers cells on one shared ExplanationBuilder
 * under string keys. Later formulas refer to earlier cells by key through {n} placeholders, so the
 * build order is fixed. Each displayed value comes from the calculation summary or results; the
 * formula strings only show how that value is made up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns null unless the row is a Type 2 qualifying residential mortgage and a matching
    /// exposure is found. Otherwise it returns the key of a capital cell: loss given default times
    /// the cell under stressKey. The caller must already have built the exposureKey and stressKey
    /// cells, because both are used only as formula references. Example: a loan of 100 on property
    /// worth 110 gives LGD = max(0, 100 − 0.8 × 110) = 12, and a 15% stress gives 1.8.
    /// </summary>
    private static string QualifyingMortgageRowCapital(
        ExplanationBuilder b,
        ScrDetailRow row,
        ExplanationContext context,
        string exposureKey,
        string stressKey,
        string rule)
    {
        if (!Same(row.Category, "Type 2 — qualifying residential mortgage")) return null;
        // A row matches an exposure when the names are the same and the loan value equals the row
        // exposure within max(1e-6, 1e-9 × |exposure|). For an exposure of 1,000,000,000 the
        // tolerance is 1; for small amounts it is 1e-6. If several exposures match, FirstOrDefault
        // takes the first one.
        var mortgage = AlvirioQualifyingMortgages.Exposures(context.Run, context.Results.Assets)
            .FirstOrDefault(x => Same(x.Name, row.Item) && Math.Abs(x.LoanValue - row.Exposure) <= Math.Max(1e-6, Math.Abs(row.Exposure) * 1e-9));
        if (mortgage == null) return null;
        var property = b.Input("alvirio.dr.qm.property", "Risk-adjusted property value", mortgage.PropertyValue, ExplanationFormat.Amount,
            Plain(mortgage.PropertySource) + ", in reporting currency", Regulation.Alvirio.CounterpartyLgd);
        var shareCell = b.Input("alvirio.dr.qm.share", "Share of the property value recognised", 0.80d, ExplanationFormat.Percent,
            "Art 192(2): 80% of the risk-adjusted value of the mortgage", Regulation.Alvirio.CounterpartyLgd);
        // The value shown is row.Base. The formula references the exposure cell, the fixed 80%
        // share and the property value, and MAX(0, …) keeps LGD from going negative when the
        // property covers the loan.
        var lgd = Derive(b, "alvirio.dr.qm.lgd", "Loss given default", row.Base, "MAX(0,{0}-{1}*{2})",
            new[] { exposureKey, shareCell, property }, ExplanationFormat.Amount, "max(0, loan − 80% × property value)",
            "Drill-down: loss given default", Regulation.Alvirio.CounterpartyMortgage);
        return Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}*{1}", new[] { lgd, stressKey },
            ExplanationFormat.Amount, "Loss given default × 15%", rule, Regulation.Alvirio.CounterpartyType2, new[] { "Capital" });
    }

    /// <summary>
    /// The whole section is requested through context.GetOrAdd under the key "ALVIRIO|portfolio",
    /// with BuildPortfolio passed as the factory instead of being called directly.
    /// </summary>
    private static ExplanationSection PortfolioSection(ExplanationContext context)
    {
        return context.GetOrAdd("ALVIRIO|portfolio", () => BuildPortfolio(context));
    }

    private static ExplanationSection BuildPortfolio(ExplanationContext context)
    {
        var s = context.Results.Summary;
        // The mode flag selects which result cells the total SCR maps to. It is also passed into
        // the market, basic, operational and adjustment steps, and it decides whether the
        // standard-formula comparison cell is added.
        var standardFormula = s.CapitalModelMode == CapitalModelMode.StandardFormula;
        var b = NewBuilder(context);

        // The steps run in order because each one reads cells built before it: the market cell
        // feeds basic SCR, basic feeds operational risk, and both feed the adjustments. The risk
        // margin comes first because total liabilities refer to the "alvirio.rm" key.
        AddRiskMargin(b, context);
        // The returned own-funds key feeds free surplus, the solvency ratio and eligible own funds
        // further down.
        var ownFunds = AddOwnFunds(b, s);
        var marketCell = AddMarket(b, context, standardFormula);
        var basicCell = AddBasic(b, context, marketCell, standardFormula);
        var operatorCell = AddOperational(b, context, basicCell, standardFormula);
        var adjustmentCells = AddAdjustments(b, context, basicCell, operatorCell, standardFormula);

        b.Group("Solvency capital requirement", "SCR = basic SCR + operational risk − adjustments (Directive Art 103), then free surplus and the solvency ratio.");
        // The SCR cell shows s.TotalScr, and its formula subtracts both loss-absorbing
        // adjustments. Example: basic 100 + operational 10 − TP 5 − DT 8 = 97. If the adjustments
        // were larger than basic plus operational, MAX(0, …) would give 0.
        var scr = Derive(b, "alvirio.scr", "Solvency capital requirement (SCR)", s.TotalScr, "MAX(0,{0}+{1}-{2}-{3})",
            new[] { basicCell, operatorCell, adjustmentCells.TpKey, adjustmentCells.DtKey }, ExplanationFormat.Amount, "Basic SCR + operational risk − LAC TP − LAC DT, not below zero",
            CapitalModelSource(context, "Total"), Regulation.Alvirio.Scr, standardFormula ? TotalScrCellsStandardFormula : TotalScrCells);

        // The comparison cell is only added when a capital model is in use. It feeds no formula
        // and just maps to the reference metric.
        if (!standardFormula)
        {
            b.Input("alvirio.scr.sf", "Standard formula SCR (for comparison)",
                s.StandardFormulaTotalScr, ExplanationFormat.Amount,
                "Standard formula calculation kept alongside the capital model result",
                Regulation.Alvirio.Scr, null, "", default, new[] { "Summary.StandardFormulaTotalScr", "Metric:Standard formula SCR (reference)" });
        }
        // Free surplus = own funds − SCR, for example 150 − 100 = 50. Own funds are taken before
        // tier limits here.
        Derive(b, "alvirio.surplus", "Free surplus", s.FreeSurplus, "{0}-{1}", new[] { ownFunds, scr }, ExplanationFormat.Amount,
            "Own funds − SCR", "Own funds less SCR", Regulation.Alvirio.OwnFunds, new[] { "Summary.FreeSurplus", "Metric:Free surplus" });
        // The ratio cell is derived only when the summary carries a ratio value. Otherwise the
        // same key is marked not applicable, with the reason from RatioReason and the same target
        // cells. Example: 150 ÷ 100 = 1.5.
        if (s.EffectiveSolvencyRatio is double ratioValue)
        {
            Derive(b, "alvirio.ratio", "Solvency ratio", ratioValue, "{0}/{1}", new[] { ownFunds, scr }, ExplanationFormat.Ratio,
                "Own funds ÷ SCR", "Own funds (before tier limits) ÷ SCR", Regulation.Alvirio.Scr, new[] { "Summary.EffectiveSolvencyRatio", "Summary.SolvencyRatio", "Metric:Solvency ratio" },
                s.OwnFundsTieringApplied
                    ? "Own funds before tier limits; the ratio on eligible own funds (Art 82) is shown under Eligible own funds."
                    : "Tier limits and eligibility (Art 82) are not applied to own funds: no tier amounts are supplied.");
        }
        else
        {
            b.NotApplicable("alvirio.ratio", "Solvency ratio", RatioReason(s), ExplanationFormat.Ratio, Regulation.Alvirio.Scr,
                new[] { "Summary.EffectiveSolvencyRatio", "Summary.SolvencyRatio", "Metric:Solvency ratio" });
        }
        // The group is closed with the SCR before the MCR step runs. The MCR step needs the SCR
        // key, and eligible own funds needs own funds, SCR and the MCR key, so these three calls
        // must stay in this order.
        b.GroupResult(scr);
        var mcrCell = AddMinimumCapitalRequirement(b, context, scr);
        AddEligibleOwnFunds(b, context, ownFunds, scr, mcrCell);
        b.Headline(scr);
        // The summary sentence reads the summary figures directly, not the cells. When there is no
        // ratio it ends with "ratio not available."
        b.Summary($"Solvency II SCR {Money(s.TotalScr)} {b.Currency} ({Plain(ModeWords(s.CapitalModelMode))}): basic SCR {Money(s.BasicScr)} + operational risk {Money(s.OperationalRisk)} − adjustments {Money(s.TotalAdjustments)}. " +
                  $"Own funds {Money(s.OwnFundsProxy)} {b.Currency}; " + (s.EffectiveSolvencyRatio is double ratio
                      ? "ratio " + ExplanationValueFormatter.Format(ratio, ExplanationFormat.Ratio) + "."
            : "ratio not available."));

        return b.Build();
    }

    /// <summary>
    /// Builds the risk-margin group and ends it with the total under the key "alvirio.rm", which
    /// AddOwnFunds refers to. Only year 0 is fully derived from parameter cells. Later years enter
    /// either one by one or in ten-year blocks, depending on how many rows there are.
    /// </summary>
    private static void AddRiskMargin(ExplanationBuilder b, ExplanationContext context)
    {
        var rm = context.Results.RiskMargin;
        var s = context.Results.Summary;
        b.Group("Risk margin", "Risk margin = cost of capital × Σ SCR(t) × taper(t) ÷ (1 + r(t+1))^(t+1): the SCR of the reference " +
                               "undertaking runs off year by year, is reduced by the taper max(lambda^t; floor) where the regime applies one, " +
                               "and is discounted at the risk-free rate (Art 37–39). Part of technical provisions, not of the SCR.");
        var coc = b.Input("alvirio.rm.coc", "Cost-of-capital rate", rm.CostOfCapitalRate, ExplanationFormat.Percent,
            "Scalar parameters: \"RiskMarginCostOfCapitalRate\" (default 4% UK, 4.75% EU)", Regulation.Alvirio.RiskMargin);
        // The starting SCR is split into a life key and a non-life key, which the year-0
        // projections reference.
        var startScr = AddRiskMarginStartScr(b, context);
        var lifeScr0 = startScr.Life;
        var nonLifeScr0 = startScr.NonLife;
        b.Input("alvirio.rm.liferunoff", "Life SCR run-off per year", rm.LifeRunoffRate, ExplanationFormat.Percent,
            "Scalar parameters: \"RiskMarginLifeScrRunoffRate\" (default 10%)");
        b.Input("alvirio.rm.nonliferunoff", "Non-life SCR run-off per year", rm.NonLifeRunoffRate, ExplanationFormat.Percent,
            "Scalar parameters: \"RiskMarginNonLifeScrRunoffRate\" (default 20%)");
        AddRiskMarginHorizon(b, rm);
        var contributions = new List<string>();

        string total;
        // Year 0 is derived only when rows exist. With no rows, the contribution list stays empty
        // and the total formula becomes "0".
        if (rm.Rows.Count > 0)
        {
            var y0 = rm.Rows[0];
            var life0 = Derive(b, "alvirio.rm.y0.life", "Year 0: projected life SCR", y0.ProjectedLifeScr, "{0}", new[] { lifeScr0 }, ExplanationFormat.Amount,
                "Life SCR at the start (year 0: no run-off yet)", "Life SCR at the start × (1 − run-off)^year", Regulation.Alvirio.RiskMargin, null,
                "Later years: × (1 − " + PercentText(rm.LifeRunoffRate) + ") per year (table).");
            // At year 0, lambda^0 = 1, so the taper is the larger of 1 and the floor. It refers to
            // the floor key "alvirio.rm.lifetaperfloor", which has to be defined elsewhere, here by
            // the horizon step.
            var taper0 = Derive(b, "alvirio.rm.y0.lifetaper", "Year 0: life taper", y0.LifeTaper, "MAX({0},1)",
                new[] { "alvirio.rm.lifetaperfloor" }, ExplanationFormat.Percent, "Taper floor or lambda^0 = 1, whichever is larger",
                "Taper rate^year, not below the floor", Regulation.Alvirio.RiskMargin);
            var nonLife0 = Derive(b, "alvirio.rm.y0.nonlife", "Year 0: projected non-life SCR", y0.ProjectedNonLifeScr, "{0}", new[] { nonLifeScr0 }, ExplanationFormat.Amount,
                "Non-life SCR at the start (year 0: no run-off yet)", "Non-life SCR at the start × (1 − run-off)^year", Regulation.Alvirio.RiskMargin, null,
                "Later years: × (1 − " + PercentText(rm.NonLifeRunoffRate) + ") per year (table).");
            var taperNonLife0 = Derive(b, "alvirio.rm.y0.nonlifetaper", "Year 0: non-life taper", y0.NonLifeTaper, "MAX({0},1)",
                new[] { "alvirio.rm.nonlifetaperfloor" }, ExplanationFormat.Percent, "Taper floor or lambda^0 = 1, whichever is larger",
                "Taper rate^year, not below the floor", Regulation.Alvirio.RiskMargin);
            var rate0 = b.Input("alvirio.rm.y0.rate", "Year 0: risk-free rate (1 year)", y0.DiscountRate, ExplanationFormat.Rate,
                "Base risk-free curve of the reporting currency", Regulation.Valuation.RiskFreeRates);
            // The discount period is Year + 1 but never below 1, so year 0 is discounted over one
            // year.
            var time0 = b.Input("alvirio.rm.y0.time", "Year 0: discount period", Math.Max(1, y0.Year + 1), ExplanationFormat.Years,
                "Year + 1");
            // Year-0 contribution = CoC × (life × life taper + non-life × non-life taper) ÷ (1 +
            // rate)^period. Example: 0.04 × (100 × 1 + 50 × 1) ÷ 1.03^1 = 6 ÷ 1.03 ≈ 5.83.
            // MAX(0.000001, 1 + rate) keeps the base of the power positive when a rate is −100% or
            // lower.
            contributions.Add(Derive(b, "alvirio.rm.y0", "Year 0 contribution", y0.TotalContribution, "{0}*({1}*{2}+{3}*{4})/POWER(MAX(0.000001,1+{5}),{6})",
                new[] { coc, life0, taper0, nonLife0, taperNonLife0, rate0, time0 }, ExplanationFormat.Amount,
                "Cost of capital × tapered projected SCR ÷ (1 + rate)^(year + 1)", "Risk margin contribution of year 0", Regulation.Alvirio.RiskMargin));
        }

        // The table shows at most MaxTableRows projection years, even when the sum below covers
        // more years.
        b.Table(new ExplanationTable
        {
            Title = "Risk margin by projection year",
            Columns = new[]
            {
                new ExplanationTableColumn("Year", ExplanationFormat.Count),
                new ExplanationTableColumn("Projected life SCR", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Projected non-life SCR", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Life taper", ExplanationFormat.Percent),
                new ExplanationTableColumn("Non-life taper", ExplanationFormat.Percent),
                new ExplanationTableColumn("Risk-free rate", ExplanationFormat.Rate),
                new ExplanationTableColumn("Contribution", ExplanationFormat.Amount, b.Currency)
            },
            Rows = rm.Rows.Take(MaxTableRows).Select(r => TableRow((double)r.Year, r.ProjectedLifeScr, r.ProjectedNonLifeScr, r.LifeTaper, r.NonLifeTaper, r.DiscountRate,
                r.TotalContribution)).ToList()
        });
        string[] riskMarginTotalCells = { "Summary.RiskMargin", "RiskMargin.RiskMargin", "Metric:Risk margin" };
        // With few enough rows, each later year becomes its own input cell. The loop starts at 1
        // because year 0 is already in the list as a derived cell.
        if (rm.Rows.Count <= MaxSumItems)
        {
            for (var i = 1; i < rm.Rows.Count; i++)
            {
                contributions.Add(b.Input("alvirio.rm.y" + i.ToString(Inv), "Year " + rm.Rows[i].Year.ToString(Inv) + " contribution",
                    rm.Rows[i].TotalContribution, ExplanationFormat.Amount,
                    "Cost of capital × tapered projected SCR ÷ (1 + rate)^(year + 1) (table)", Regulation.Alvirio.RiskMargin));
            }
            // The displayed total is s.RiskMargin, and the formula is the plus-joined sum of every
            // contribution key.
            total = Derive(b, "alvirio.rm", "Risk margin", s.RiskMargin, contributions.Count == 0 ? "0" : Placeholders(contributions.Count, "+"), contributions, ExplanationFormat.Amount,
                "Sum of the yearly contributions", "Risk margin (sum of the yearly contributions in the table)", Regulation.Alvirio.RiskMargin, riskMarginTotalCells);
        }
        else
        {
            // With more rows than MaxSumItems, the total sums one input per block of up to ten
            // rows, and each block takes its values from the table rows. Keys use the starting
            // index. Example: 25 rows give blocks 0, 10 and 20, holding 10, 10 and 5 years.
            var blocks = new List<string>();
            for (var i = 0; i < rm.Rows.Count; i += 10)
            {
                var block = rm.Rows.Skip(i).Take(10).ToList();
                blocks.Add(b.Input("alvirio.rm.block" + i.ToString(Inv), "Years " + block[0].Year.ToString(Inv) + " to " + block[block.Count - 1].Year.ToString(Inv) + ": contributions",
                    block.Sum(x => x.TotalContribution), ExplanationFormat.Amount,
                    "Sum of the yearly contributions of years " + block[0].Year.ToString(Inv) + " to " + block[block.Count - 1].Year.ToString(Inv) + " (table)", Regulation.Alvirio.RiskMargin));
            }
            total = Derive(b, "alvirio.rm", "Risk margin", s.RiskMargin, Placeholders(blocks.Count, "+"), blocks, ExplanationFormat.Amount,
                "Sum of the yearly contributions, in ten-year blocks", "Risk margin (sum of the yearly contributions in the table)", Regulation.Alvirio.RiskMargin, riskMarginTotalCells);
        }
        // The risk margins on the upward and downward shocked curves are inputs only. They do not
        // feed the total and just map to their result cells.
        b.Input("alvirio.rm.up", "Risk margin on the upward-shocked curve", rm.InterestUpRiskMargin, ExplanationFormat.Amount,
            "Yearly contributions discounted on the upward-shocked risk-free curve (sum)", Regulation.Alvirio.RiskMargin, null, "", default, new[] { "RiskMargin.InterestUpRiskMargin" });
        b.Input("alvirio.rm.down", "Risk margin on the downward-shocked curve", rm.InterestDownRiskMargin, ExplanationFormat.Amount,
            "Yearly contributions discounted on the downward-shocked risk-free curve (sum)", Regulation.Alvirio.RiskMargin, null, "", default, new[] { "RiskMargin.InterestDownRiskMargin" });
        b.GroupResult(total);
    }

    /// <summary>
    /// Builds the balance-sheet group and returns the key of own funds before tier limits. Total
    /// liabilities reference the risk-margin key, so AddRiskMargin must run first.
    /// </summary>
    private static string AddOwnFunds(ExplanationBuilder b, CalculationSummary s)
    {
        b.Group("Balance sheet and own funds", "Assets less liabilities (including the risk margin), plus the own-funds bridge (Directive Art 75, Art 88).");
        var assets = b.Input("alvirio.bs.assets", "Total assets", s.TotalAssets, ExplanationFormat.Amount,
            "Valuation: physical assets + positive derivative values + financing assets + reinsurers' share of the best estimates", Regulation.Valuation.MarketValue);
        var bel = b.Input("alvirio.bs.bel", "Best estimate liabilities", s.BestEstimateLiabilities, ExplanationFormat.Amount,
            "Valuation: liability cashflows discounted at the risk-free rate", Regulation.Valuation.BestEstimate);
        var other = b.Input("alvirio.bs.other", "Other liabilities", s.OtherLiabilities, ExplanationFormat.Amount,
            "Other liabilities tab: amount × exchange rate");
        var derivative = b.Input("alvirio.bs.derivatives", "Negative derivative values", s.DerivativeLiabilities, ExplanationFormat.Amount,
            "Derivatives with a negative value (absolute amount)");
        var financing = b.Input("alvirio.bs.financing", "Financing liabilities", s.FinancingLiabilities, ExplanationFormat.Amount,
            "Repo and other negative financing balances");
        // The simplification note is attached only when a positive transitional deduction is
        // supplied.
        var tmtp = b.Input("alvirio.bs.tmtp", "Transitional deduction from technical provisions", s.TransitionalTechnicalProvisionsDeduction,
            ExplanationFormat.Amount, "Scalar parameters: \"TransitionalTechnicalProvisionsDeduction\" (default 0; not above best estimate + risk margin)",
            Regulation.Alvirio.TransitionalTechnicalProvisions, null,
            s.TransitionalTechnicalProvisionsDeduction > 0 ? "Simplified: a supplied amount that reduces technical provisions and raises own funds; the SCR is not recalculated for it." : string.Empty,
            default, new[] { "Summary.TransitionalTechnicalProvisionsDeduction" });
        // "alvirio.rm" is referenced by key, so the risk margin group must already have been built
        // with that key.
        var totalLiabilities = Derive(b, "alvirio.bs.liabilities", "Total liabilities", s.TotalLiabilities, "{0}+{1}+{2}+{3}+{4}-{5}",
            new[] { bel, "alvirio.rm", other, derivative, financing, tmtp }, ExplanationFormat.Amount,
            "Best estimate + risk margin + other + derivative + financing liabilities − transitional deduction", "Total liabilities including the risk margin", Regulation.Alvirio.OwnFunds, new[] { "Summary.TotalLiabilities", "Metric:Total liabilities valuation" });
        // Excess = total assets − total liabilities. It is also the start of the bridge's running
        // totals.
        var excess = Derive(b, "alvirio.bs.excess", "Excess of assets over liabilities", s.ExcessAssetsOverLiabilities, "{0}-{1}",
            new[] { assets, totalLiabilities }, ExplanationFormat.Amount,
            "Total assets − total liabilities", "Excess of assets over liabilities", Regulation.Alvirio.OwnFunds, new[] { "Summary.ExcessAssetsOverLiabilities", "Metric:Excess of assets over liabilities", "BridgeRunning:Excess of assets over liabilities" });

        // Each tuple holds the key, the label, the signed amount, the source text and the target
        // cells. Deductions are negated so that every item can be added. The bridge loop pairs
        // these items with bridgeLabels by index, so both arrays must stay in the same order.
        var bridgeItems = new[]
        {
            ("alvirio.bs.sub", "Qualifying subordinated own funds", s.QualifyingSubordinatedOwnFunds, "Scalar parameters: \"QualifyingSubordinatedOwnFunds\"", new[] { "Metric:Qualifying subordinated own funds", "BridgeImpact:Qualifying subordinated own funds" }),
            ("alvirio.bs.fd", "Foreseeable distributions (deducted)", -s.ForeseeableDistributionsDeduction, "Scalar parameters: \"ForeseeableDistributionsDeduction\" (deducted)", new[] { "Metric:Foreseeable distributions deduction", "BridgeImpact:Foreseeable dividends / distributions" }),
            ("alvirio.bs.group", "Group and non-available deductions", -s.GroupOwnFundsDeductions, "Scalar parameters: \"GroupOwnFundsDeductions\" (deducted)", new[] { "Metric:Group / non-available / D&A deductions", "BridgeImpact:Group / non-available / D&A deductions" }),
            ("alvirio.bs.nonsii", "Own funds of other regulated entities", s.NonSolvencyIiRegulatedEntityOwnFunds, "Scalar parameters: \"NonSolvencyIiRegulatedEntityOwnFunds\"", new[] { "Metric:Non-Solvency II regulated entity own funds", "BridgeImpact:Non-Solvency II regulated entities" }),
            ("alvirio.bs.residual", "Other bridge residual", s.OtherOwnFundsBridgeResidual, "Scalar parameters: \"OtherOwnFundsBridgeResidual\"", s.UsesExplicitOwnFundsBridge ? new[] { "Metric:Other own-funds bridge residual", "BridgeImpact:Other / rounding residual" } : new[] { "BridgeImpact:Other / rounding residual" })
        };

        var bridgeCells = new List<string>();
        foreach (var item in bridgeItems)
        {
            // Bridge item cells are created in both modes. Only the explicit-bridge branch sums
            // them.
            bridgeCells.Add(b.Input(item.Item1, item.Item2, item.Item3, ExplanationFormat.Amount, item.Item4,
                Regulation.Alvirio.OwnFunds, null, "", default, item.Item5));
        }

        string[] adjustmentTotalCells =
        {
            "Summary.OtherOwnFundsAdjustment", "Metric:Total own-funds bridge adjustment", "Metric:Legacy aggregate own-funds adjustment",
            "BridgeImpact:Legacy aggregate own-funds adjustment"
        };
        string adjustment;
        // With an explicit bridge, the adjustment is the sum of all five items. A chain of running
        // cells then steps from the excess to own funds, one item at a time.
        if (s.UsesExplicitOwnFundsBridge)
        {
            adjustment = Derive(b, "alvirio.bs.adjustment", "Own-funds bridge adjustment", s.OtherOwnFundsAdjustment, Placeholders(bridgeCells.Count, "+"), bridgeCells,
                ExplanationFormat.Amount, "Sum of the bridge items", "Own-funds bridge adjustment", Regulation.Alvirio.OwnFunds, adjustmentTotalCells);
            string[] bridgeLabels =
            {
                "Qualifying subordinated own funds", "Foreseeable dividends / distributions", "Group / non-available / D&A deductions",
                "Non-Solvency II regulated entities", "Other / rounding residual"
            };
            var previous = excess;
            // Each running value adds one item amount to the summary excess. Each running formula
            // adds the bridge cell to the previous running cell. Example: excess 200, subordinated
            // +20 gives 220, then distributions −15 gives 205.
            var running = s.ExcessAssetsOverLiabilities;
            for (var i = 0; i < bridgeCells.Count; i++)
            {
                running += bridgeItems[i].Item3;
                previous = b.Calc("alvirio.bs.run" + i.ToString(Inv), Clip("Own funds after: " + bridgeLabels[i], MaxSumItems), running, "{0}+{1}",
                    new[] { previous, bridgeCells[i] }, ExplanationFormat.Amount, "Previous total + bridge item", Regulation.Alvirio.OwnFunds, null, "", default,
                    new[] { "BridgeRunning:" + bridgeLabels[i] });
            }
        }
        else
        {
            // In single-amount mode the adjustment is one supplied input. One running cell shows
            // excess + adjustment, and the bridge items above take no part in it.
            adjustment = b.Input("alvirio.bs.adjustment", "Own-funds adjustment (single amount)", s.OtherOwnFundsAdjustment, ExplanationFormat.Amount,
                "Scalar parameters: \"OtherOwnFundsAdjustment\" (the bridge items above are not used)", Regulation.Alvirio.OwnFunds, null, "", default, adjustmentTotalCells);
            b.Calc("alvirio.bs.run.legacy", "Own funds after the adjustment", s.ExcessAssetsOverLiabilities + s.OtherOwnFundsAdjustment, "{0}+{1}",
                new[] { excess, adjustment }, ExplanationFormat.Amount, "Excess + adjustment", Regulation.Alvirio.OwnFunds, null, "", default,
                new[] { "BridgeRunning:Legacy aggregate own-funds adjustment" });
        }

        // Own funds = excess + adjustment, for example 200 + 10 = 210. The note says whether tier
        // limits are shown later or not applied at all.
        var of = Derive(b, "alvirio.of", "Own funds (before tier limits)", s.OwnFundsProxy, "{0}+{1}",
            new[] { excess, adjustment }, ExplanationFormat.Amount, "Excess of assets over liabilities + bridge adjustment",
            "Own funds before tier limits", Regulation.Alvirio.OwnFunds, new[] { "Summary.OwnFundsProxy", "Metric:Own funds (before tiering limits)", "BridgeRunning:Own funds (before tiering limits)" },
            s.OwnFundsTieringApplied ? "Before the tier limits; the eligible amounts (Art 82) are shown under Eligible own funds."
                : "Tier limits and eligibility (Art 82) are not applied: no tier amounts are supplied.");
        b.GroupResult(of);
        return of;
    }
}
