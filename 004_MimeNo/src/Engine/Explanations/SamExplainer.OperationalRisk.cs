/*
 * Builds the explanation tree for the SAM operational risk charge. Liability blocks are split into
 * investment business (linked, market-related, other) and the rest, and the rest is split again
 * into life and non-life. Premium-based and provision-based amounts are built from builder input
 * and factor nodes, the larger is taken and capped at a share of the BSCR, and a per-category
 * investment charge is added. An OperationalRisk item replaces that formula. Each node call
 * returns a reference string that later Derive calls list as children, and the {n} placeholders in
 * their formulas index that list, so the order of children matters.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// p prefixes every node id, and bscr is the reference of an already built BSCR node. The
    /// method returns the reference of the final node, which is also set as the group's result.
    /// </summary>
    private static string OperationalSteps(ExplanationBuilder b, string p, SamSummary s, SamCalculationPackage package, CanadaFactorBook book, SamInputs inputs, string bscr)
    {
        var liabilities = package.Liabilities.Where(static l => (InvestmentCategory)l.InvestmentCategory is not (InvestmentCategory.Linked or InvestmentCategory.MarketRelated or InvestmentCategory.Other)).ToList();
        // Business must equal "Life" exactly. Any other value, including null, is counted as
        // non-life on the next line.
        var life = liabilities.Where(static l => l.Business == "Life").ToList();
        var nonLife = liabilities.Where(static l => l.Business != "Life").ToList();
        var investment = package.Liabilities.Where(static l => (InvestmentCategory)l.InvestmentCategory is InvestmentCategory.Linked or InvestmentCategory.MarketRelated or InvestmentCategory.Other).ToList();
        b.Group("Operational risk (FSI 4.4)", "Op = max(Op_premiums, Op_provisions), at most 30% of the BSCR, plus the requirement of the investment business by category.");

        var lifePremium = b.Input(p + "earn.life", "Earned premiums — life (Earn_life)", life.Sum(static l => l.EarnedPremium12m), ExplanationFormat.Amount,
            $"Σ of {life.Count} life block(s) other than investment business: SAM_EarnedPremium12m, else PolicyCount × PremiumPerPolicy", Regulation.Sam.Operational);
        var nonLifePremium = b.Input(p + "earn.nl", "Earned premiums — non-life (Earn_NL)", nonLife.Sum(static l => l.EarnedPremium12m), ExplanationFormat.Amount,
            $"Σ of {nonLife.Count} non-life block(s): SAM_EarnedPremium12m, else SAM_NetPremiumLast12m grossed up by the ceded share", Regulation.Sam.Operational);
        var factorLife = Factor(b, p + "f.life", "Factor on the life earned premiums", package, SamFactors.OpPremiumLife(book), Regulation.Sam.Operational, ExplanationFormat.Percent);
        var factorNl = Factor(b, p + "f.nl", "Factor on the non-life earned premiums", package, SamFactors.OpPremiumNonLife(book), Regulation.Sam.Operational, ExplanationFormat.Percent);
        // Growth is null when no block carries a prior-year premium, and then no growth terms are
        // added. Blocks with current 100/prior 80 and current 50/no prior give 80 + 50 = 130.
        var priorLife = Growth(life);
        var priorNl = Growth(nonLife);
        // Placeholders {0}–{3} in premiumFormula point at these four children in this order.
        var premiumKids = new List<string> { factorLife, lifePremium, factorNl, nonLifePremium };
        var premiumFormula = "{0}*MAX(0,{1})+{2}*MAX(0,{3})";
        var premiumText = "4% × Earn_life + 3% × Earn_NL";
        // The growth factor is added only when at least one side has prior premiums, so it always
        // sits at index 4 whenever a growth term uses {4}.
        if (priorLife is not null || priorNl is not null)
        {
            var factorGrowth = Factor(b, p + "f.growth", "Growth threshold on the prior earned premiums", package, SamFactors.OpGrowth(book), Regulation.Sam.Operational, ExplanationFormat.Factor);
            premiumKids.Add(factorGrowth);
            if (priorLife is { } pl)
            {
                premiumKids.Add(b.Input(p + "prior.life", "Prior year's earned premiums — life (pEarn_life)", pl, ExplanationFormat.Amount, "Σ of SAM_EarnedPremiumPrior12m (a block without it counts its current premium: no growth — model assumption)", Regulation.Sam.Operational));
                // Count - 1 is read after the Add, so it points at the node just appended. With
                // only a life prior, that is {5}.
                premiumFormula += "+MAX(0,{0}*({1}-{4}*{" + (premiumKids.Count - 1) + "}))";
                premiumText += " + max(0, 4% × (Earn_life − 1.2 × pEarn_life))";
            }
            if (priorNl is { } pn)
            {
                premiumKids.Add(b.Input(p + "prior.nl", "Prior year's earned premiums — non-life (pEarn_NL)", pn, ExplanationFormat.Amount, "Σ of SAM_EarnedPremiumPrior12m (a block without it counts its current premium: no growth — model assumption)", Regulation.Sam.Operational));
                // This takes index 5 when only the non-life prior exists, and 6 when both exist,
                // e.g. "+MAX(0,{2}*({3}-{4}*{6}))".
                premiumFormula += "+MAX(0,{2}*({3}-{4}*{" + (premiumKids.Count - 1) + "}))";
                premiumText += " + max(0, 3% × (Earn_NL − 1.2 × pEarn_NL))";
            }
        }

        // The shown value comes from the summary's OperationalPremiums; cells ties the node to
        // that summary cell.
        var premium = CanadaExplainerSupport.Derive(b, p + "prem", "Op_premiums", s.OperationalPremiums,
            premiumFormula, premiumKids, premiumText + " (FSI 4.4 5.2)", "Op_premiums", ExplanationFormat.Amount, Regulation.Sam.Operational,
            cells: new[] { "OperationalPremiums" });
        var lifeProvisions = b.Input(p + "tp.life", "Technical provisions — life (TP_life)", life.Sum(static l => l.BestEstimate), ExplanationFormat.Amount,
            "Σ of the life blocks' best estimate other than investment business", Regulation.Sam.Operational);
        var nonLifeProvisions = b.Input(p + "tp.nl", "Technical provisions — non-life (TP_NL)", nonLife.Sum(static l => l.BestEstimate), ExplanationFormat.Amount,
            "Σ of the non-life blocks' best estimate", Regulation.Sam.Operational);
        var factorTpLife = Factor(b, p + "f.tplife", "Factor on the life technical provisions", package, SamFactors.OpProvisionsLife(book), Regulation.Sam.Operational, ExplanationFormat.Percent);
        var factorTpNl = Factor(b, p + "f.tpnl", "Factor on the non-life technical provisions", package, SamFactors.OpProvisionsNonLife(book), Regulation.Sam.Operational, ExplanationFormat.Percent);
        // Negative provision totals contribute nothing because of the MAX(0, ·) around each sum.
        var provisions = CanadaExplainerSupport.Derive(b, p + "prov", "Op_provisions", s.OperationalProvisions,
            "{0}*MAX(0,{1})+{2}*MAX(0,{3})", new[] { factorTpLife, lifeProvisions, factorTpNl, nonLifeProvisions },
            "0.45% × TP_life + 3% × TP_NL (FSI 4.4 5.5)", "Op_provisions", ExplanationFormat.Amount, Regulation.Sam.Operational,
            cells: new[] { "OperationalProvisions" });

        var formula = CanadaExplainerSupport.Derive(b, p + "formula", "Op", s.OperationalFormula,
            "MAX({0},{1})", new[] { premium, provisions }, "max(Op_premiums, Op_provisions)", "Op", ExplanationFormat.Amount, Regulation.Sam.Operational,
            cells: new[] { "OperationalFormula" });
        // The cap node's own reference is not kept; the final formula rebuilds the cap from
        // factorCap and bscr directly.
        var factorCap = Factor(b, p + "f.cap", "Cap: share of the BSCR", package, SamFactors.OpCap(book), Regulation.Sam.Operational, ExplanationFormat.Percent);
        CanadaExplainerSupport.Derive(b, p + "cap", "Cap of the operational risk", s.OperationalCap,
            "{0}*{1}", new[] { factorCap, bscr }, "30% × BSCR (FSI 4.4 4.5)", "Cap of the operational risk", ExplanationFormat.Amount, Regulation.Sam.Operational,
            cells: new[] { "OperationalCap" });

        string investmentRef;
        if (investment.Count > 0)
        {
            // The investment expense rate is read as a plain value and used only in the
            // per-category description text.
            var rate = FactorValue(package, SamFactors.OpInvestmentExpense(book));
            var categories = new List<string>();
            // Groups are keyed by the raw int and ordered ascending, so nodes appear linked (1),
            // market-related (2), then other (3), with ids such as p + "inv.1".
            foreach (var group in investment.GroupBy(static l => l.InvestmentCategory).OrderBy(static g => g.Key))
            {
                var kind = group.Key switch { (int)InvestmentCategory.Linked => "linked", (int)InvestmentCategory.MarketRelated => "market-related", _ => "other investment" };
                // The node value is the category's summed InvestmentExpenses. The description
                // shows the rate, those expenses and the summed AssetsUnderManagement.
                categories.Add(b.Input(p + "inv." + group.Key, $"OpInvestment — category {group.Key} ({kind})", group.Sum(static l => l.InvestmentExpenses), ExplanationFormat.Amount,
                    $"max({Pc(rate)} × expenses {CanadaExplainerSupport.Amount(group.Sum(static l => l.InvestmentExpenses))}, OpAUM on assets under management {CanadaExplainerSupport.Amount(group.Sum(static l => l.AssetsUnderManagement))} by the rand bands)", Regulation.Sam.OperationalInvestment));
            }
            // The formula built by Plus combines the category nodes, in the order added, into the
            // summary's OperationalInvestment.
            investmentRef = CanadaExplainerSupport.Derive(b, p + "inv", "OpInvestment", s.OperationalInvestment,
                CanadaExplainerSupport.Plus(categories.Count), categories, "Σ over the investment business categories (FSI 4.4 6.1)", "OpInvestment", ExplanationFormat.Amount, Regulation.Sam.OperationalInvestment,
                cells: new[] { "OperationalInvestment" });
        }
        else
        {
            // Both branches use the id p + "inv" and the same cell, so the final formula's
            // investmentRef resolves the same way with or without investment business.
            investmentRef = b.Input(p + "inv", "OpInvestment", s.OperationalInvestment, ExplanationFormat.Amount,
                "No investment business (linked, market-related or other investment products): 0", Regulation.Sam.OperationalInvestment, cells: new[] { "OperationalInvestment" });
        }

        var references = new[] { "OperationalRisk", "Component:Operational" };
        // All the nodes above are built either way. When the OperationalRisk item exists, the
        // result becomes an input node showing the summary value, and the formula tree remains
        // only as context.
        var result = inputs.Item("OperationalRisk") is { } replacement
            ? b.Input(p + "op", "Operational risk (SCR_Op)", s.OperationalRisk, ExplanationFormat.Amount,
                $"SAM tab, Items, OperationalRisk ({CanadaExplainerSupport.Amount(replacement)}, not below zero) replaces the formula", Regulation.Sam.Operational, cells: references)
            : CanadaExplainerSupport.Derive(b, p + "op", "Operational risk (SCR_Op)", s.OperationalRisk,
                "MIN(MAX(0,{0}),MAX(0,{1})*MAX(0,{2}))+MAX(0,{3})", new[] { formula, factorCap, bscr, investmentRef },
                "min(Op, 30% × BSCR) + OpInvestment (FSI 4.4 4.5)", "Operational risk", ExplanationFormat.Amount, Regulation.Sam.Operational, cells: references);

        // The capped flag and its explanation come straight from the summary, not from comparing
        // the nodes here.
        b.Text(p + "capped", "Operational risk capped", YesNo(s.OperationalCapped),
            s.OperationalCapped ? "Op is above 30% of the BSCR: the cap applies" : "Op is within 30% of the BSCR", Regulation.Sam.Operational, "", new[] { "OperationalCapped" });
        b.Text(p + "source", "Operational risk basis", s.OperationalSource,
            "The FSI 4.4 formula, or the OperationalRisk item", Regulation.Sam.Operational, "", new[] { "OperationalSource" });
        // The group result is set before returning so the group displays the same node the caller
        // receives.
        b.GroupResult(result);
        return result;
    }

    /// <summary>The investment business categories of SAM_InvestmentCategory (0: not investment business).</summary>
    private enum InvestmentCategory { None, Linked, MarketRelated, Other }

    /// <summary>
    /// The prior year's earned premiums of the blocks, a block without SAM_EarnedPremiumPrior12m
    /// counting its current premium; null when no block gives one.
    /// </summary>
    private static double? Growth(List<SamLiabilityChargeResult> blocks)
        => blocks.Any(static l => l.EarnedPremiumPrior12m is not null)
            ? blocks.Sum(static l => l.EarnedPremiumPrior12m ?? l.EarnedPremium12m)
            : null;
}
