/*
 * Builds explanation sections for two kinds of Singapore RBC result rows: market risk rows and
 * life risk rows. Each builder gets the package and book from the context and starts a new
 * builder. It adds a summary, a group, inputs and factors, derives or takes one figure as the
 * headline, and then calls Cover and Build. Market rows choose their chapter and texts by the
 * exact risk name, and equity and foreign currency have their own derivations. Life sections are
 * cached under a fund, portfolio and risk key, and each lists its HRGs' stresses either as summed
 * named inputs or as one plain amount.
 */
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    private static ExplanationSection BuildMarketRisk(SgRbcMarketRiskResult row, ExplanationContext ctx)
    {
        var p = Package(ctx);
        var b = Book(ctx);
        var x = NewBuilder(ctx);
        // With an empty Direction the label is just the risk; otherwise a Direction of "Up" on
        // "Interest rate" gives "Interest rate (up)".
        var direction = row.Direction.Length == 0 ? row.Risk : row.Risk + " (" + row.Direction.ToLowerInvariant() + ")";
        // Matching is on the exact risk text, so any name not listed takes the general market risk
        // chapter.
        var chapter = row.Risk switch
        {
            "Interest rate" => Regulation.SgRbc.InterestRate,
            "Credit spread" => Regulation.SgRbc.CreditSpread,
            "Equity" => Regulation.SgRbc.Equity,
            "Property" => Regulation.SgRbc.Property,
            "Foreign currency" => Regulation.SgRbc.Currency,
            _ => Regulation.SgRbc.MarketRisk
        };
        x.Summary($"{direction} requirement of {PortfolioText(row.Fund, row.Portfolio)}: {CanadaExplainerSupport.Amount(row.Loss)}.");
        x.Group(CanadaExplainerSupport.Clip($"{direction} — {row.Fund} — {row.Portfolio}", 80), row.Note);
        x.Input("sg.mr.order", "Row", row.Order, ExplanationFormat.Number, "Order of the market rows: portfolio by portfolio, risk by risk", Regulation.SgRbc.MarketRisk, cells: ["Order"]);
        // Both texts only describe the two inputs below. The default branch serves foreign
        // currency and any unlisted risk.
        var(assetText, liabilityText) = row.Risk switch
        {
            "Interest rate" => (
                "Change in the value of the portfolio's assets (× the share counted), derivatives and financing trades on the adjusted curves",
                "Change in the portfolio's liabilities (net of the ceded share, the IP or MA kept) on the adjusted curves"),
            "Credit spread" => (
                "−Σ of the holdings' credit spread losses × the share counted",
                "Σ of the liabilities' change when the modified MA is added to their discount rate (MA portfolios, 4.3.3.4)"),
            "Equity" => (
                "−Σ of the segment charges (A, A′, B, B′) of the holdings and the equity derivatives",
                "No liability change in this scenario"),
            "Property" => (
                "−Σ of the property losses × the share counted",
                "No liability change in this scenario"),
            _ => (
                "−the foreign currency mismatch requirement of the portfolio",
                "No liability change in this scenario (the liabilities are in the net open positions)")
        };
        var asset = x.Input("sg.mr.asset", "Change in the assets", row.AssetChange, ExplanationFormat.Amount, assetText, chapter, cells: ["AssetChange"]);
        var liability = x.Input("sg.mr.liability", "Change in the liabilities", row.LiabilityChange, ExplanationFormat.Amount, liabilityText, chapter, cells: ["LiabilityChange"]);
        // Holds the step id that becomes the headline. In the general branch the loss is liability
        // change − asset change, not below zero: an asset change of −40 and a liability change of
        // +10 give max(0, 10 − (−40)) = 50.
        string loss;
        // Equity hands its derivation to EquitySteps under the "sg.mr.eq." key prefix. The asset
        // and liability inputs above still appear as context.
        if (row.Risk == "Equity")
            loss = EquitySteps(x, "sg.mr.eq.", row.Fund, row.Portfolio, row.Loss, p, b, "Equity investment risk requirement", "Equity investment risk requirement of the portfolio", cells: ["Loss"]);
        else if (row.Risk == "Foreign currency" && row.Fund != "Outside the insurance funds")
        {
            // Only foreign currency rows inside the insurance funds are derived from net open
            // positions. "Outside the insurance funds" takes the general formula.
            var positions = p.CurrencyPositions.Where(x => x.Fund == row.Fund && x.Portfolio == row.Portfolio).ToList();
            // The table appears only when the portfolio has positions. With none, both sums below
            // are zero, so the exposure works out to zero.
            if (positions.Count > 0)
                x.Table(new ExplanationTable { Title = "Net open positions of the portfolio", Columns = new[] { new ExplanationTableColumn("Currency", ExplanationFormat.Text), new ExplanationTableColumn("Net open position", ExplanationFormat.Amount, x.Currency) }, Rows = CanadaExplainerSupport.Rows(positions, c => new object[] { c.Currency, c.NetOpenPosition }), Note = "Net open position = assets − liabilities + derivative positions in each currency other than " + p.Summary.HomeCurrency + " (4.3.5.4)." });
            var longs = x.Input("sg.mr.fx.long", "Σ net long positions", positions.Where(x => x.NetOpenPosition > 0).Sum(x => x.NetOpenPosition), ExplanationFormat.Amount, "Currency table", Regulation.SgRbc.Currency);
            // The short sum is negated to give a positive size: positions of +50, −80 and +20 give
            // longs 70 and shorts 80.
            var shorts = x.Input("sg.mr.fx.short", "Σ net short positions", -positions.Where(x => x.NetOpenPosition < 0).Sum(x => x.NetOpenPosition), ExplanationFormat.Amount, "Currency table", Regulation.SgRbc.Currency);
            // Only the funds "OIF-Par" and "OIF-Others" take the offshore threshold.
            var offshore = row.Fund is "OIF-Par" or "OIF-Others";
            var threshold = Factor(x, "sg.mr.fx.threshold", offshore ? "Threshold: offshore insurance fund" : "Threshold: Singapore insurance fund", p, SgRbcFactors.CurrencyThreshold(b, offshore), Regulation.SgRbc.Currency, ExplanationFormat.Percent);
            // Excludes the reinsurers' share category, counts negative balance values as zero and
            // removes the unit reserve share. A value of 100 with a share of 0.25 counts as 75.
            var basis = x.Input("sg.mr.fx.base", "Assets of the portfolio", p.Assets.Where(x => InPortfolio(row.Fund, row.Portfolio, x.Fund, x.Portfolio) && x.Category != "Reinsurers' share of policy liabilities").Sum(x => Math.Max(0, x.BalanceSheetValue) * (1 - x.UnitReserveShare)), ExplanationFormat.Amount, "Σ of the portfolio's assets (positive values, without the reinsurers' share and the unit reserve backing)", Regulation.SgRbc.Currency);
            // A step that cannot be read counts as zero. For example, longs 70, shorts 80, a
            // threshold of 10% and assets of 500 give max(0, 80 − 50) = 30.
            var exposure = x.Calc("sg.mr.fx.exposure", "Foreign currency risk exposure", Math.Max(0, Math.Max(x.Get(longs)?.Value ?? 0, x.Get(shorts)?.Value ?? 0) - (x.Get(threshold)?.Value ?? 0) * (x.Get(basis)?.Value ?? 0)), "MAX(0,MAX({0},{1})-{2}*{3})", new[] { longs, shorts, threshold, basis }, ExplanationFormat.Amount, "max(Σ long, Σ short) − threshold × assets, not below zero (4.3.5.6–4.3.5.7)", Regulation.SgRbc.Currency);
            var factor = Factor(x, "sg.mr.fx.factor", "Foreign currency mismatch factor", p, SgRbcFactors.CurrencyFactor(b), Regulation.SgRbc.Currency, ExplanationFormat.Percent);
            // The row's Loss is checked against factor × exposure: a factor of 0.12 on an exposure
            // of 30 gives 3.6.
            loss = CanadaExplainerSupport.Derive(x, "sg.mr.loss", "Loss", row.Loss, "{0}*{1}", new[] { factor, exposure }, "12% × the foreign currency risk exposure (4.3.5.3(a))", "Foreign currency mismatch requirement", ExplanationFormat.Amount, Regulation.SgRbc.Currency, cells: ["Loss"]);
        }
        else
            loss = CanadaExplainerSupport.Derive(x, "sg.mr.loss", "Loss", row.Loss, "MAX(0,{1}-{0})", new[] { asset, liability }, "Fall in net assets: liability change − asset change, not below zero", "Loss of the scenario", ExplanationFormat.Amount, chapter, cells: ["Loss"]);
        // The note wording depends on whether the row is the interest rate risk.
        x.Text("sg.mr.used", "Used in the aggregation", YesNo(row.UsedInAggregation), row.Risk == "Interest rate" ? "The dominant scenario of the portfolio's group is used (4.3.1.5)" : "Every market-related requirement other than the interest rate direction not used", Regulation.SgRbc.DominantScenario, cells: ["UsedInAggregation"]);
        // Cover gets the result type before the loss step is made the headline and the section is
        // built.
        Cover(x, typeof(SgRbcMarketRiskResult));
        x.Headline(loss);
        return x.Build();
    }

    // A cached section, keyed by fund, portfolio and risk, so that a workbook of thousands
    // of life HRGs works out each section once.
    private static ExplanationSection LifeRiskSection(SgRbcLifeRiskResult row, ExplanationContext ctx) => ctx.GetOrAdd($"SGRBC|life|{row.Fund}|{row.Portfolio}|{row.Risk}", () =>
    {
        var p = Package(ctx);
        var b = Book(ctx);
        var x = NewBuilder(ctx);
        // IndexOf returns −1 for a risk not in LifeRisks, and the clamp turns that into 0. Such a
        // risk is then handled like the first entry, with the mortality factor case.
        var index = Math.Max(0, SgRbcFactors.LifeRisks.ToList().IndexOf(row.Risk));
        var reference = LifeReference(index);
        // These life liabilities of the same fund and portfolio, minus those IsOther flags, are
        // the HRGs that are tabled and summed.
        var rows = p.Liabilities.Where(r => !IsOther(r) && r.Business == "Life" && r.Fund == row.Fund && r.Portfolio == row.Portfolio).ToList();
        x.Summary($"{row.Risk} risk of {PortfolioText(row.Fund, row.Portfolio)}: {CanadaExplainerSupport.Amount(row.Amount)}.");
        // Index 8 gets the conversion of options text and has no case in the factor switch below.
        x.Group(CanadaExplainerSupport.Clip($"{row.Risk} — {row.Fund} — {row.Portfolio}", 80), index == 8 ? "The conversion of options risk entered for each block (SGRBC_ConversionOptionRisk), summed over the portfolio's HRGs." : "Each HRG: the liability after the shock − before it, × scale × FX, not below zero (4.2.19); summed over the portfolio's HRGs (4.2.26).");
        x.Input("sg.lr.order", "Row", row.Order, ExplanationFormat.Number, "Order of the life risk rows: portfolio by portfolio, risk by risk", Regulation.SgRbc.LifeRisk, cells: ["Order"]);
        x.Input("sg.lr.blocks", "Blocks", row.Blocks, ExplanationFormat.Number, "Life blocks of the portfolio in the C1 life requirement", reference, cells: ["Blocks"]);
        // Only the factors of this risk type are shown.
        switch (index)
        {
            case 0: Factor(x, "sg.lr.f", "Rise in the mortality rates", p, SgRbcFactors.Mortality(b), reference, ExplanationFormat.Percent); break;
            case 1: Factor(x, "sg.lr.f", "Fall in the mortality rates", p, SgRbcFactors.Longevity(b), reference, ExplanationFormat.Percent); break;
            case 2: Factor(x, "sg.lr.f", "Rise in the disability rates", p, SgRbcFactors.Disability(b), reference, ExplanationFormat.Percent); break;
            // Dread disease and the other insured events (case 4) read two factors each by key
            // through UsedFactor, one under "sg.lr.f" and one under "sg.lr.f2". They do not use
            // SgRbcFactors with the book.
            case 3: UsedFactor(x, "sg.lr.f", "Rise in the dread disease rates, premium rates guaranteed", p, "Life.DreadDisease.Guaranteed", reference, ExplanationFormat.Percent); UsedFactor(x, "sg.lr.f2", "Rise in the dread disease rates, premium rates not guaranteed", p, "Life.DreadDisease.NotGuaranteed", reference, ExplanationFormat.Percent); break;
            case 4: UsedFactor(x, "sg.lr.f", "Rise in the other insured events rates, premium rates guaranteed", p, "Life.OtherInsuredEvents.Guaranteed", reference, ExplanationFormat.Percent); UsedFactor(x, "sg.lr.f2", "Rise in the other insured events rates, premium rates not guaranteed", p, "Life.OtherInsuredEvents.NotGuaranteed", reference, ExplanationFormat.Percent); break;
            case 5: Factor(x, "sg.lr.f", "Addition to the rate of dying over the next year", p, SgRbcFactors.Catastrophe(b), reference, ExplanationFormat.Factor); break;
            case 6: Factor(x, "sg.lr.f", "Rise in expenses, first year", p, SgRbcFactors.ExpenseFirstYear(b), reference, ExplanationFormat.Percent); Factor(x, "sg.lr.f2", "Rise in expenses, thereafter", p, SgRbcFactors.ExpenseLater(b), reference, ExplanationFormat.Percent); break;
            // Lapse is the only risk with three factors. The keys f, f2 and f3 keep the three
            // apart.
            case 7: Factor(x, "sg.lr.f", "Rise and fall in the lapse rates", p, SgRbcFactors.Lapse(b), reference, ExplanationFormat.Percent); Factor(x, "sg.lr.f2", "Mass lapse, individual business", p, SgRbcFactors.MassLapse(b, false), reference, ExplanationFormat.Percent); Factor(x, "sg.lr.f3", "Mass lapse, group business", p, SgRbcFactors.MassLapse(b, true), reference, ExplanationFormat.Percent); break;
        }
        // Take(30) shows only the first 30 HRGs, whatever the block count.
        if (rows.Count > 0)
            // A workbook of thousands of HRGs does not create a table of thousands of rows;
            // the Σ over the portfolio stays the single check.
            x.Table(new ExplanationTable { Title = "HRGs of the portfolio", Columns = new[] { new ExplanationTableColumn("Block", ExplanationFormat.Text), new ExplanationTableColumn("Requirement", ExplanationFormat.Amount, x.Currency) }, Rows = CanadaExplainerSupport.Rows(rows.Take(30), r => new object[] { (r.LiabilityId + " " + r.Name).Trim(), LifeStress(r, index) }), Note = index == 7 ? "Each HRG's lapse requirement is the highest of lapse up, lapse down and the mass lapse (4.2.21)." : "Each HRG's requirement, not below zero." });
        // A required amount can be the Σ of fewer than 30 blocks, or of several thousand.
        // Each block gets a named input only when that Σ is still readable.
        var values = rows.Where(r => Math.Abs(LifeStress(r, index)) > 1e-12).ToList();
        // HRGs whose stress is within 1e-12 of zero are dropped first. When 1 to 30 remain, each
        // becomes input sg.lr.b{i}, and row.Amount is derived as their sum: stresses of 12, 0 and
        // 5 give b0 = 12 and b1 = 5, a sum of two terms. When none or more than 30 remain,
        // row.Amount is shown as a single input.
        var loss = values.Count is > 0 and <= 30
            ? CanadaExplainerSupport.Derive(x, "sg.lr.amount", "Requirement of the portfolio", row.Amount, CanadaExplainerSupport.Plus(values.Count), values.Select((r, i) => x.Input($"sg.lr.b{i}", CanadaExplainerSupport.Clip(r.LiabilityId + " " + r.Name, 60), LifeStress(r, index), ExplanationFormat.Amount, "The block's requirement (Liabilities results)", reference)).ToList(), "Σ over the HRGs", "Σ over the portfolio's HRGs", ExplanationFormat.Amount, reference, cells: ["Amount"])
            : x.Input("sg.lr.amount", "Requirement of the portfolio", row.Amount, ExplanationFormat.Amount, $"Σ over the portfolio's {row.Blocks} HRG(s) (Liabilities results)", reference, cells: ["Amount"]);
        // A note is raised as an issue only when it has non-blank text.
        if (!string.IsNullOrWhiteSpace(row.Note)) x.Issue(row.Note);
        // Same closing order as the market section: Cover, then the headline, then Build.
        Cover(x, typeof(SgRbcLifeRiskResult));
        x.Headline(loss);
        return x.Build();
    });
}
