/*
 * Builds the explanation section for one fund row of the Singapore RBC results. It writes a
 * summary and the fund's attributes, a table of its portfolios, the derivation of the fund's total
 * risk requirement from C1, C2, the diversified figure and operational risk, then the surplus, the
 * financial resources, the fund solvency ratio and its 100% and 50% checks. Each Input, Derive and
 * ByPortfolio call returns a string that later formula templates take as an operand in place of
 * {0}, {1} and so on. Steps therefore run in dependency order: C1 and C2, then diversified, then
 * operational risk, the TRR and finally the ratio. Portfolio sections are cached in the context,
 * keyed by fund and portfolio.
 */
namespace MimeNo.Engine.Explanations;

using System;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>
/// Explains the Singapore RBC: the adjusted funds against the fund solvency
/// ratio, each non-diversifiable portfolio with its C1/C2 requirements.
/// </summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Package, book and inputs come from the context and feed the operational risk steps; the
    /// valuation adjustment is looked up in the inputs.
    /// </summary>
    private static ExplanationSection BuildFund(SgRbcFundResult row, ExplanationContext ctx)
    {
        var p = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // The outside-the-funds row is recognised only by this exact fund name, so any other
        // spelling is treated as an insurance fund.
        bool outside = row.Fund == "Outside the insurance funds";
        // Selects the package portfolios whose fund matches this row exactly; this may be empty,
        // and the table and the diversified step both depend on its count.
        var rows = p.Portfolios.Where(x => x.Fund == row.Fund).ToList();
        var builder = NewBuilder(ctx);
        // The summary for the outside row leaves out the solvency ratio, because that row has
        // none.
        builder.Summary(outside
            ? $"TRR of the assets and liabilities outside the insurance funds: {CanadaExplainerSupport.Amount(row.Trr)}."
            : $"TRR of {FundText(row.Fund)}: {CanadaExplainerSupport.Amount(row.Trr)}; fund solvency ratio {row.FundSolvencyRatioDisplay}.");
        builder.Group(CanadaExplainerSupport.Clip(row.Fund, 80),
            "TRR of the fund = Σ over its non-diversifiable portfolios of √(C1² + C2²) + the operational risk requirement (4.1.4); its financial resources and fund solvency ratio (5.1(a), 2.1.3).");
        builder.Input("sg.f.order", "Row", row.Order, ExplanationFormat.Count,
            "SIF-Par, OIF-Par, SIF-Others, OIF-Others, then outside the insurance funds",
            Regulation.SgRbc.AdjustedFunds, cells: new[] { "Order" });
        builder.Text("sg.f.par", "Participating fund", YesNo(row.IsParticipating),
            "SIF-Par and OIF-Par are the participating funds (excluded from the CET1 and Tier 1 ratios, 5.7)",
            Regulation.SgRbc.AdjustedFunds, "", ["IsParticipating"]);
        builder.Text("sg.f.funds", "Insurance funds", row.InsuranceFunds, "The insurance funds of the item rows in the adjusted fund (regulation 4(11))",
            Regulation.SgRbc.AdjustedFunds, "", null);
        builder.Input("sg.f.portfolios", "Portfolios", row.Portfolios, ExplanationFormat.Count,
            "The rest of the fund and each MA portfolio (Portfolios table)", Regulation.SgRbc.Portfolios, cells: new[] { "Portfolios" });
        builder.Text("sg.f.incompany", "In the insurer's TRR", YesNo(row.InCompanyTrr),
            row.InCompanyTrr ? "Every adjusted fund, and the rows outside the insurance funds of an insurer incorporated in Singapore (4.1.5)"
                             : "Outside the insurance funds of an insurer incorporated outside Singapore: not in the TRR (4.1.5(b))",
            Regulation.SgRbc.Trr, "", ["InCompanyTrr"]);
        // The portfolio table appears only when at least one portfolio matches, so a fund with no
        // portfolios gets no empty table.
        if (rows.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Portfolios of the fund",
                Columns = [new ExplanationTableColumn("Portfolio", ExplanationFormat.Text),
                           new ExplanationTableColumn("C1", ExplanationFormat.Amount, builder.Currency),
                           new ExplanationTableColumn("C2", ExplanationFormat.Amount, builder.Currency),
                           new ExplanationTableColumn("√(C1² + C2²)", ExplanationFormat.Amount, builder.Currency)],
                Rows = CanadaExplainerSupport.Rows(rows, x => [x.Portfolio, x.C1, x.C2, x.Diversified]),
                Note = "Each MA portfolio is non-diversifiable from the other portfolios (4.1.3).",
            });
        }
        builder.Group("Total risk requirement of the fund (4.1.4, 4.4)");
        // C1 and C2 are broken down by portfolio from the matched rows, and the references they
        // return feed the single-portfolio diversified formula.
        string c1 = ByPortfolio(builder, "sg.f.c1", "C1", row.C1, rows, x => x.C1, "C1 requirement",
            Regulation.SgRbc.LifeGeneral, ["C1"]);
        string c2 = ByPortfolio(builder, "sg.f.c2", "C2", row.C2, rows, x => x.C2, "C2 requirement",
            Regulation.SgRbc.C2, ["C2"]);
        // With exactly one portfolio, the diversified figure is derived directly from C1 and C2,
        // with negatives floored at zero: C1 = 30 and C2 = 40 give √(900 + 1600) = 50. With zero
        // or several portfolios, it is shown as a per-portfolio sum instead, because √(C1² + C2²)
        // of the fund totals is not the sum of the per-portfolio roots.
        string diversified = rows.Count == 1
            ? CanadaExplainerSupport.Derive(builder, "sg.f.div", "Diversified C1 and C2", row.DiversifiedC1C2, "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)", [c1, c2],
                "√(C1² + C2²) (4.1.2)", "Σ over the portfolios of √(C1² + C2²) (Portfolios table)", reference: Regulation.SgRbc.Portfolios,
                cells: ["DiversifiedC1C2"])
            : ByPortfolio(builder, "sg.f.div", "Diversified C1 and C2", row.DiversifiedC1C2, rows, x => x.Diversified, "√(C1² + C2²)",
                Regulation.SgRbc.Portfolios, ["DiversifiedC1C2"]);
        // Operational risk is built on the diversified reference, so the diversified figure must
        // be derived first; the three cell lists name the formula, cap and result cells.
        string operational = OperationalSteps(builder, "sg.f.op.", row, diversified, p, book, inputs,
            ["OperationalRiskFormula"], ["OperationalRiskCap"], ["OperationalRisk"]);
        // The capped flag is taken from the row as computed and is not re-derived here.
        builder.Text("sg.f.op.capped", "Operational risk capped", YesNo(row.OperationalRiskCapped),
            row.OperationalRiskCapped ? "The formula is above 10% of the diversified C1 and C2" : "The formula is below the cap",
            Regulation.SgRbc.Operational, "", ["OperationalRiskCapped"]);
        // The TRR is shown as diversified plus operational risk only when the fund counts in the
        // insurer's TRR; otherwise the stored value is shown as a plain input with the 4.1.5(b)
        // reason.
        string trr = row.InCompanyTrr
            ? CanadaExplainerSupport.Derive(builder, "sg.f.trr", "Total risk requirement of the fund", row.Trr, "{0}+{1}", [diversified, operational],
                "Diversified C1 and C2 + operational risk (4.1.4)", "Total risk requirement of the fund", reference: Regulation.SgRbc.Trr,
                cells: ["Trr"])
            : builder.Input("sg.f.trr", "Total risk requirement of the fund", row.Trr, ExplanationFormat.Amount,
                "Outside the insurance funds of an insurer incorporated outside Singapore: not in the TRR (4.1.5(b))",
                Regulation.SgRbc.Trr, cells: new[] { "Trr" });
        // Closes the TRR group with the TRR reference as its result.
        builder.GroupResult(trr);
        // The group note is picked in order: outside first, then participating, then every other
        // fund.
        builder.Group("Financial resources of the fund (5.1(a), Appendix 5E)",
            outside ? "The assets and liabilities outside the insurance funds have no fund solvency ratio: their capital is in Tier 1 (5.2(c))."
                    : row.IsParticipating ? "A participating fund: the balance of its surplus account plus the regulatory adjustment."
                    : "The surplus of the fund plus the regulatory adjustment, less the reinsurance, financial resource and asset concentration adjustments.");
        string assets = builder.Input("sg.f.assets", "Assets", row.Assets, ExplanationFormat.Amount,
            "Σ of the fund's Assets rows (without the reinsurers' share rows), the derivatives' positive values and the financing assets",
            Regulation.SgRbc.FinancialResources, cells: new[] { "Assets" });
        string liabilities = builder.Input("sg.f.policy", "Policy liabilities", row.PolicyLiabilities, ExplanationFormat.Amount,
            "Σ of the fund's policy liabilities net of reinsurance with the PAD", Regulation.SgRbc.PolicyLiabilities, cells: new[] { "PolicyLiabilities" });
        string other = builder.Input("sg.f.other", "Other liabilities", row.OtherLiabilities, ExplanationFormat.Amount,
            "Σ of the fund's Other Liabilities rows (SGRBC_Fund), the derivatives' negative values and the financing liabilities",
            Regulation.SgRbc.FinancialResources, cells: new[] { "OtherLiabilities" });
        string surplus;
        // The four-term surplus formula is used only when the ValuationAdjustment item is a number
        // that is not effectively zero and assets − policy − other − adjustment reproduces the
        // stored surplus within a relative tolerance of 1e-6 (with a floor of 1). Example: assets
        // 1000, policy 600, other 100 and adjustment 50 match a surplus of 250. With a stored
        // surplus of 300 the gap of 50 is far above 3e-4, so the three-term formula is used.
        if (inputs.Item("ValuationAdjustment") is double adjustment && Math.Abs(adjustment) > 1e-9
            && Math.Abs(row.Assets - row.PolicyLiabilities - row.OtherLiabilities - adjustment - row.Surplus)
            <= 1e-6 * Math.Max(1, Math.Abs(row.Surplus)))
        {
            // This input carries no cell list, unlike the other inputs in this section.
            string valuation = builder.Input("sg.f.valuation", "Valuation adjustment", adjustment, ExplanationFormat.Amount,
                "SGRBC tab, Items, ValuationAdjustment (held in the main fund)", Regulation.SgRbc.PolicyLiabilities);
            surplus = CanadaExplainerSupport.Derive(builder, "sg.f.surplus", "Surplus of the fund", row.Surplus, "{0}-{1}-{2}-{3}",
                [assets, liabilities, other, valuation], "Assets − policy liabilities − other liabilities − valuation adjustment",
                "Surplus of the fund", reference: Regulation.SgRbc.FundSurplus, cells: ["Surplus"]);
        }
        else
        {
            // Used when there is no adjustment, the adjustment is zero, or subtracting it would
            // not reproduce the stored surplus.
            surplus = CanadaExplainerSupport.Derive(builder, "sg.f.surplus", "Surplus of the fund", row.Surplus, "{0}-{1}-{2}",
                [assets, liabilities, other], "Assets − policy liabilities − other liabilities", "Surplus of the fund",
                reference: Regulation.SgRbc.FundSurplus, cells: ["Surplus"]);
        }
        // The regulatory, reinsurance, financial resource and concentration adjustments are shown
        // for every fund row, whichever resources formula follows.
        string regulatory = builder.Input("sg.f.regulatory", "Regulatory adjustment", row.RegulatoryAdjustment, ExplanationFormat.Amount,
            "Allowance for provision for non-guaranteed benefits (participating funds) + allowance for negative reserves of the fund",
            Regulation.SgRbc.RegulatoryAdjustment, cells: new[] { "RegulatoryAdjustment" });
        string reinsurance = builder.Input("sg.f.ra", "Reinsurance adjustment", row.ReinsuranceAdjustment, ExplanationFormat.Amount,
            "Σ of the fund's reinsurance adjustments (Appendix 5E D)", Regulation.SgRbc.ReinsuranceAdjustment, cells: new[] { "ReinsuranceAdjustment" });
        string financialResource = builder.Input("sg.f.fra", "Financial resource adjustment", row.FinancialResourceAdjustment, ExplanationFormat.Amount,
            "Deducted assets and related corporation exposures of the fund; the SGRBC tab items in the main fund (Appendix 5E E)",
            Regulation.SgRbc.FinancialResourceAdjustment, cells: new[] { "FinancialResourceAdjustment" });
        string concentration = builder.Input("sg.f.aca", "Adjustment for asset concentration", row.AssetConcentrationAdjustment, ExplanationFormat.Amount,
            "The fund's assets above the concentration limits (Concentration table)", Regulation.SgRbc.AssetConcentration, cells: new[] { "AssetConcentrationAdjustment" });
        string resources;
        // The outside row takes its financial resources as a plain input, because it has no fund
        // resources formula.
        if (outside)
        {
            resources = builder.Input("sg.f.fr", "Financial resources of the fund", row.FinancialResources, ExplanationFormat.Amount,
                "Outside the insurance funds: no fund financial resources (the capital outside the funds counts in Tier 1)",
                Regulation.SgRbc.FinancialResources, cells: new[] { "FinancialResources" });
        }
        else if (row.IsParticipating)
        {
            // A participating fund adds only the regulatory adjustment to its surplus account; the
            // three deductions do not apply to it.
            resources = CanadaExplainerSupport.Derive(builder, "sg.f.fr", "Financial resources of the fund", row.FinancialResources, "{0}+{1}",
                [surplus, regulatory], "Surplus account + regulatory adjustment (5.1(a)(i))", "Financial resources of the fund",
                reference: Regulation.SgRbc.FinancialResources, cells: ["FinancialResources"]);
        }
        else
        {
            // Non-participating funds deduct all three adjustments: surplus 250, regulatory 20,
            // reinsurance 10, financial resource 5 and concentration 5 give 250.
            resources = CanadaExplainerSupport.Derive(builder, "sg.f.fr", "Financial resources of the fund", row.FinancialResources, "{0}+{1}-{2}-{3}-{4}",
                [surplus, regulatory, reinsurance, financialResource, concentration],
                "Surplus + regulatory adjustment − reinsurance, financial resource and asset concentration adjustments (5.1(a)(ii))",
                "Financial resources of the fund", reference: Regulation.SgRbc.FinancialResources, cells: ["FinancialResources"]);
        }
        // The ratio is derived as resources ÷ TRR only when the row carries a computed ratio, so
        // no division is set out for rows without one.
        if (row.FundSolvencyRatio is double ratio)
        {
            CanadaExplainerSupport.Derive(builder, "sg.f.fsr", "Fund solvency ratio", ratio, "{0}/{1}", [resources, trr],
                "Financial resources ÷ TRR of the fund (2.1.3)", "Fund solvency ratio", ExplanationFormat.Ratio,
                Regulation.SgRbc.FundSolvency, cells: ["FundSolvencyRatio", "FundSolvencyRatioDisplay"]);
        }
        else
        {
            // The reason is chosen by the outside flag alone; any other row without a ratio is
            // explained as having no TRR.
            builder.NotApplicable("sg.f.fsr", "Fund solvency ratio",
                outside ? "Outside the insurance funds: no fund solvency ratio." : "The fund has no TRR.",
                ExplanationFormat.Ratio, Regulation.SgRbc.FundSolvency, cells: ["FundSolvencyRatio", "FundSolvencyRatioDisplay"]);
        }
        // The PCR and MCR outcomes come from the row's precomputed flags, with the displayed ratio
        // as their note.
        builder.Text("sg.f.pcr", "Fund solvency ratio at least 100%", MetText(row.MeetsPcr),
            "Fund solvency ratio " + row.FundSolvencyRatioDisplay, Regulation.SgRbc.FundSolvency, "", ["MeetsPcr"]);
        builder.Text("sg.f.mcr", "Fund solvency ratio at least 50% (MCR)", MetText(row.MeetsMcr),
            "Fund solvency ratio " + row.FundSolvencyRatioDisplay, Regulation.SgRbc.Mcr, "", ["MeetsMcr"]);
        // A row note is raised as an issue only when it has visible text.
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            builder.Issue(row.Note);
        }
        Cover(builder, typeof(SgRbcFundResult));
        // The fund's TRR, not its ratio, is the section headline.
        builder.Headline(trr);
        return builder.Build();
    }

    /// <summary>
    /// The cache key joins fund and portfolio with '|', so a repeated request for the same
    /// portfolio in one context reuses the section built the first time.
    /// </summary>
    private static ExplanationSection PortfolioSection(SgRbcPortfolioResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"SGRBC|portfolio|{row.Fund}|{row.Portfolio}", () => BuildPortfolio(row, ctx));
}
