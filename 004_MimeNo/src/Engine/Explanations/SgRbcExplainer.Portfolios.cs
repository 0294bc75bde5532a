/*
 * Builds the explanation section for one Singapore RBC portfolio result row by rebuilding its
 * diversified C1 and C2 figure step by step on an explanation builder: life risk, policy liability
 * risk, C1, the market-related requirements, counterparty default, C2 and finally the square-root
 * total. Each Input or Derive call returns a step key, and later Derive calls name those keys as
 * the operands of their formulas, so the steps must be recorded in this order. The row supplies
 * every result value. The package's life, market, asset, derivative and financing tables, filtered
 * to the row's fund and portfolio, supply the breakdowns, and the row's value is shown as a plain
 * input where no breakdown is found. A second member caches market risk sections under a composite
 * key.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    public sealed partial class SgRbcExplainer
    {
        /// <summary>
        /// The row's stored figures are passed into every step, and Derive gets a formula template
        /// whose {0}, {1} … placeholders stand for the step keys in the list that follows it. The
        /// trailing name arrays tie steps to properties of SgRbcPortfolioResult, the type later
        /// handed to Cover.
        /// </summary>
        private static Models.ExplanationSection BuildPortfolio(
            SgRbcPortfolioResult row, ExplanationContext ctx)
        {
            var pkg = Package(ctx);
            var book = Book(ctx);
            var inputs = Inputs(ctx);
            var b = NewBuilder(ctx);

            // The summary quotes the row's own Diversified value, the same figure the final step
            // at the end reproduces.
            b.Summary($"√(C1² + C2²) of {PortfolioText(row.Fund, row.Portfolio)}: {CanadaExplainerSupport.Amount(row.Diversified)}.");

            b.Group(CanadaExplainerSupport.Clip(row.Fund + " — " + row.Portfolio, 80),
                "A non-diversifiable portfolio: its own C1, C2 and dominant interest rate scenario group (4.1.2–4.1.3, 4.3.1.5).");
            b.Input("sg.p.order", "Row", row.Order, ExplanationFormat.Count,
                "By adjusted fund; the rest of the fund first, then the MA portfolios by name", Regulation.SgRbc.Portfolios, null, "", null, ["Order"]);
            b.Text("sg.p.ma", "MA portfolio", YesNo(row.IsMaPortfolio),
                "SGRBC_MaPortfolio on the item rows names the MA portfolio; blank = the rest of the fund", Regulation.SgRbc.Portfolios, "", ["IsMaPortfolio"]);
            b.Text("sg.p.group", "Scenario group", row.ScenarioGroup,
                "The insurer, a participating fund or the MA portfolio itself (4.3.1.5)", Regulation.SgRbc.DominantScenario, "", ["ScenarioGroup"]);
            b.Text("sg.p.direction", "Dominant interest rate scenario", row.Direction,
                "The direction with the higher aggregated loss of the scenario group (4.3.1.5)", Regulation.SgRbc.DominantScenario, "", ["Direction"]);
            b.Input("sg.p.assets", "Assets", row.Assets, ExplanationFormat.Amount,
                "Σ of the portfolio's assets (positive balance sheet values)", Regulation.SgRbc.Portfolios, null, "", null, ["Assets"]);
            b.Input("sg.p.policy", "Policy liabilities", row.PolicyLiabilities, ExplanationFormat.Amount,
                "Σ of the portfolio's policy liabilities net of reinsurance with the PAD", Regulation.SgRbc.PolicyLiabilities, null, "", null, ["PolicyLiabilities"]);

            // Life rows are matched by exact fund and portfolio equality. An empty match switches
            // the whole C1 life part to the zero-input branch below.
            var life = pkg.LifeRisks.Where(x => x.Fund == row.Fund && x.Portfolio == row.Portfolio).ToList();
            b.Group("C1 — life insurance risk of the portfolio (4.2.7, 4.2.26–4.2.28)",
                life.Count > 0 ? "The nine risks summed over the portfolio's HRGs, combined with Table 4B, less the PAD." : "No life business modelled in this portfolio.");
            string lifeDiversified;
            if (life.Count > 0)
            {
                var lifeRisks = new List<string>();
                // Index i lines up LifeNames, SgRbcFactors.LifeRisks and LifeReference, so these
                // must keep the same nine-entry order. The label upper-cases the first letter of
                // the name, so "abc" becomes "Abc risk". A risk with no rows in the portfolio sums
                // to 0.
                for (var i = 0; i < 9; i++)
                {
                    lifeRisks.Add(b.Input($"sg.p.l.{i}", $"{char.ToUpperInvariant(LifeNames[i][0])}{LifeNames[i].Substring(1)} risk",
                        life.Where(x => x.Risk == SgRbcFactors.LifeRisks[i]).Sum(x => x.Amount), ExplanationFormat.Amount,
                        "Life risks table: Σ over the portfolio's HRGs", LifeReference(i), null, "", null, null));
                }
                // The undiversified sum is recorded for display only; its key is not used by any
                // later formula.
                CanadaExplainerSupport.Derive(b, "sg.p.l.undiv", "Life risks undiversified", row.LifeUndiversified,
                    CanadaExplainerSupport.Plus(9), lifeRisks, "Sum of the nine life risks", "Life risks undiversified",
                    ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk, ["LifeUndiversified"], "", null);
                SgRbcFactors.LifeCorrelation(book);
                // The list starts with the nine risk keys, and the correlation step keys are
                // appended after them. The quadratic formula's placeholders therefore see the
                // risks first, in the same order as the loop.
                var lifeSteps = new List<string>(lifeRisks);
                lifeSteps.AddRange(CorrelationSteps(b, "sg.p.l.rho.", pkg, book, LifeFactorKeys, LifeNames, "Life.Correlation", Regulation.SgRbc.LifeRisk));
                lifeDiversified = CanadaExplainerSupport.Derive(b, "sg.p.l.div", "Diversified C1 for life business", row.LifeDiversified,
                    QuadraticExpression(9), lifeSteps, "√(Σ ρ × Life × Life) over the nine life risks (Table 4B)", "Diversified C1 for life business",
                    ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk, ["LifeDiversified"],
                    FactorsNote(pkg, ["Life.Correlation."], "the Table 4B correlations"), null);
            }
            else
            {
                // Both branches record the same keys, sg.p.l.undiv and sg.p.l.div, so
                // lifeDiversified feeds the policy liability step the same way whether or not life
                // business exists.
                b.Input("sg.p.l.undiv", "Life risks undiversified", row.LifeUndiversified, ExplanationFormat.Amount,
                    "No life block modelled in this portfolio: 0", Regulation.SgRbc.LifeRisk, null, "", null, ["LifeUndiversified"]);
                lifeDiversified = b.Input("sg.p.l.div", "Diversified C1 for life business", row.LifeDiversified, ExplanationFormat.Amount,
                    "No life block modelled in this portfolio: 0", Regulation.SgRbc.LifeRisk, null, "", null, ["LifeDiversified"]);
            }

            var pad = b.Input("sg.p.pad", "PAD of the modelled life policies", row.Pad, ExplanationFormat.Amount,
                "Σ of the modelled blocks' PAD (SGRBC_Pad, else PadRate × the net best estimate)", Regulation.SgRbc.Pad, null, "", null, ["Pad"]);
            string policyLiabilityRisk;
            // When the inputs give LifeInsuranceRiskRequirement as a number, the row's spread-out
            // value is shown as is. Otherwise it is derived from diversified C1 less PAD, floored
            // at zero: 500 − 120 gives 380, and 100 − 150 gives 0.
            if (inputs.Item("LifeInsuranceRiskRequirement") is not double)
            {
                policyLiabilityRisk = CanadaExplainerSupport.Derive(b, "sg.p.plr", "Policy liability risk requirement", row.PolicyLiabilityRisk,
                    "MAX(0,{0}-{1})", [lifeDiversified, pad], "max(diversified C1 − PAD, 0) (4.2.7)", "Policy liability risk requirement",
                    ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilityRisk, ["PolicyLiabilityRisk"], "", null);
            }
            else
            {
                policyLiabilityRisk = b.Input("sg.p.plr", "Policy liability risk requirement", row.PolicyLiabilityRisk, ExplanationFormat.Amount,
                    "SGRBC tab, Items, LifeInsuranceRiskRequirement, spread over the portfolios by the modelled amounts",
                    Regulation.SgRbc.PolicyLiabilityRisk, null, "", null, ["PolicyLiabilityRisk"]);
            }

            b.Group("C1 requirement of the portfolio (4.2.29–4.2.38)", "");
            var generalExcludingAh = b.Input("sg.p.genex", "C1 general excluding accident and health", row.GeneralExcludingAh, ExplanationFormat.Amount,
                "Σ of the premium and claim liability risk of the portfolio's volatility categories, less the A&H part (General business table)",
                Regulation.SgRbc.GeneralRisk, null, "", null, ["GeneralExcludingAh"]);
            var generalAh = b.Input("sg.p.genah", "C1 general accident and health", row.GeneralAh, ExplanationFormat.Amount,
                "The personal accident and health share of the premium and claim liability risk (General business table)",
                Regulation.SgRbc.LifeGeneral, null, "", null, ["GeneralAh"]);
            b.Text("sg.p.diversified", "Life and general diversified", YesNo(row.LifeGeneralDiversified),
                row.LifeGeneralDiversified
                    ? "Life and general business in the portfolio, fungible capital (LifeGeneralDiversification TRUE), not a participating fund or an MA portfolio (4.2.36–4.2.38)"
                    : "Added: no general (or no life) business, a participating fund or an MA portfolio, or LifeGeneralDiversification FALSE",
                Regulation.SgRbc.LifeGeneral, "", ["LifeGeneralDiversified"]);
            // The row flag picks the formula, and each term is floored at zero first. With life
            // 300, general excluding A&H 400 and A&H 50, the diversified form gives √(300² + 400²)
            // + 50 = 550, while the added form gives 750.
            var c1 = row.LifeGeneralDiversified
                ? CanadaExplainerSupport.Derive(b, "sg.p.c1", "C1 requirement", row.C1, "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)+MAX(0,{2})",
                    [policyLiabilityRisk, generalExcludingAh, generalAh], "√(C1 life² + C1 general excluding A&H²) + C1 A&H (4.2.36)", "C1 requirement",
                    ExplanationFormat.Amount, Regulation.SgRbc.LifeGeneral, ["C1"], "", null)
                : CanadaExplainerSupport.Derive(b, "sg.p.c1", "C1 requirement", row.C1, "MAX(0,{0})+MAX(0,{1})+MAX(0,{2})",
                    [policyLiabilityRisk, generalExcludingAh, generalAh], "C1 life + C1 general", "C1 requirement",
                    ExplanationFormat.Amount, Regulation.SgRbc.LifeGeneral, ["C1"], "", null);
            b.GroupResult(c1);

            // Only the exact text "Down" selects Table 4C-II; any other direction reads as upward.
            // The same test is passed to MarketAggregate below.
            b.Group("C2 requirement of the portfolio (4.3.1)",
                "Market-related requirements with Table " + (row.Direction == "Down" ? "4C-II (downward" : "4C-I (upward") + " interest rate scenario), counterparty default and miscellaneous.");
            var equity = EquitySteps(b, "sg.p.eq.", row.Fund, row.Portfolio, row.Equity, pkg, book,
                "Equity investment risk requirement", "Equity investment risk requirement (Portfolios table)", ["Equity"]);

            // FirstOrDefault takes only the first interest rate row for this fund, portfolio and
            // dominant direction; any further matching rows are ignored.
            var interest = pkg.MarketRisks.FirstOrDefault(x => x.Fund == row.Fund && x.Portfolio == row.Portfolio
                                                               && x.Risk == "Interest rate" && x.Direction == row.Direction);
            string interestRate;
            if (interest != null)
            {
                var assetChange = b.Input("sg.p.ir.asset", "Asset change, rates " + row.Direction.ToLowerInvariant(), interest.AssetChange, ExplanationFormat.Amount,
                    "Σ of the portfolio's assets (× the share counted), derivatives and financing trades revalued (Market risk table)",
                    Regulation.SgRbc.InterestRate, null, "", null, null);
                var liabilityChange = b.Input("sg.p.ir.liability", "Liability change, rates " + row.Direction.ToLowerInvariant(), interest.LiabilityChange, ExplanationFormat.Amount,
                    "Σ of the portfolio's liabilities revalued, net of the ceded share (Market risk table)",
                    Regulation.SgRbc.InterestRate, null, "", null, null);
                // The asset change is subtracted from the liability change and floored at zero. An
                // asset change of −200 with a liability change of −150 gives −150 − (−200) = 50.
                interestRate = CanadaExplainerSupport.Derive(b, "sg.p.ir", "Interest rate mismatch risk requirement", row.InterestRate,
                    "MAX(0,{1}-{0})", [assetChange, liabilityChange], "Liability change − asset change in the dominant scenario, not below zero",
                    "Interest rate mismatch risk requirement", ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, ["InterestRate"], "", null);
            }
            else
            {
                interestRate = b.Input("sg.p.ir", "Interest rate mismatch risk requirement", row.InterestRate, ExplanationFormat.Amount,
                    "Market risk table", Regulation.SgRbc.InterestRate, null, "", null, ["InterestRate"]);
            }

            // Unlike the interest rate lookup, the credit spread row is matched without a
            // direction.
            var spread = pkg.MarketRisks.FirstOrDefault(x => x.Fund == row.Fund && x.Portfolio == row.Portfolio && x.Risk == "Credit spread");
            string creditSpread;
            if (spread != null)
            {
                // The asset change is negated so that a fall in value shows as a positive loss; an
                // AssetChange of −80 shows as 80.
                var spreadLosses = b.Input("sg.p.cs.assets", "Credit spread losses of the debt securities", -spread.AssetChange, ExplanationFormat.Amount,
                    "Σ of the holdings' credit spread loss × the share counted", Regulation.SgRbc.CreditSpread, null, "", null, null);
                var maChange = b.Input("sg.p.cs.ma", "Change in the liabilities with the modified MA", spread.LiabilityChange, ExplanationFormat.Amount,
                    row.IsMaPortfolio ? "Σ of the liabilities' fall when MA′ is added to their discount rate (4.3.3.4)" : "Not an MA portfolio: 0",
                    Regulation.SgRbc.MaPrime, null, "", null, null);
                // The losses and the liability change are added, then floored at zero: 80 + (−30)
                // gives 50, while 20 + (−30) gives 0.
                creditSpread = CanadaExplainerSupport.Derive(b, "sg.p.cs", "Credit spread risk requirement", row.CreditSpread,
                    "MAX(0,{0}+{1})", [spreadLosses, maChange], "Credit spread losses + the liabilities' change, not below zero",
                    "Credit spread risk requirement", ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread, ["CreditSpread"], "", null);
            }
            else
            {
                creditSpread = b.Input("sg.p.cs", "Credit spread risk requirement", row.CreditSpread, ExplanationFormat.Amount,
                    "Market risk table", Regulation.SgRbc.CreditSpread, null, "", null, ["CreditSpread"]);
            }

            var property = b.Input("sg.p.pr", "Property investment risk requirement", row.Property, ExplanationFormat.Amount,
                "Σ of the portfolio's property losses × the share counted", Regulation.SgRbc.Property, null, "", null, ["Property"]);
            // Only the exact fund name "Outside the insurance funds" selects the no-requirement
            // explanation; the value shown is the row's own in both cases.
            var currency = b.Input("sg.p.fx", "Foreign currency mismatch risk requirement", row.Currency, ExplanationFormat.Amount,
                row.Fund == "Outside the insurance funds"
                    ? "Outside the insurance funds: no foreign currency mismatch requirement (4.3.5.3(b))"
                    : "12% × max(0, max(Σ net long, Σ net short) − 10% / 20% of the portfolio's assets) (Market risk table, Foreign currency row)",
                Regulation.SgRbc.Currency, null, "", null, ["Currency"]);
            // This sum is recorded for display only. MarketAggregate receives the five component
            // keys directly, in the same order.
            CanadaExplainerSupport.Derive(b, "sg.p.undiv", "Market-related requirements undiversified", row.MarketUndiversified,
                "{0}+{1}+{2}+{3}+{4}", [equity, interestRate, creditSpread, property, currency], "Sum of the five market-related requirements",
                "Market-related requirements undiversified", ExplanationFormat.Amount, Regulation.SgRbc.MarketRisk, ["MarketUndiversified"], "", null);
            var market = MarketAggregate(b, "sg.p.", [equity, interestRate, creditSpread, property, currency], row.Direction != "Down",
                row.Market, pkg, book, "Market-related C2 requirement (Portfolios table)", ["Market"]);

            // The three components are summed from the package tables through InPortfolio rather
            // than read from the row, so together they may differ from row.Counterparty. Assets
            // contribute DefaultLoss × C2Share per row.
            var counterparties = new List<string>
            {
                b.Input("sg.p.cp.assets", "Assets",
                    pkg.Assets.Where(x => InPortfolio(row.Fund, row.Portfolio, x.Fund, x.Portfolio)).Sum(x => x.DefaultLoss * x.C2Share),
                    ExplanationFormat.Amount, "Σ of the portfolio's Assets rows: exposure × class charge (× the time discount factor) × the share counted",
                    Regulation.SgRbc.Counterparty, null, "", null, null),
                b.Input("sg.p.cp.derivatives", "Derivatives",
                    pkg.Derivatives.Where(x => InPortfolio(row.Fund, row.Portfolio, x.Fund, x.Portfolio)).Sum(x => x.DefaultCharge),
                    ExplanationFormat.Amount, "Σ of the portfolio's derivatives' counterparty default charges",
                    Regulation.SgRbc.DerivativeCounterparty, null, "", null, null),
                b.Input("sg.p.cp.sfts", "Securities financing trades",
                    pkg.SecuritiesFinancingTransactions.Where(x => InPortfolio(row.Fund, row.Portfolio, x.Fund, x.Portfolio)).Sum(x => x.DefaultCharge),
                    ExplanationFormat.Amount, "Σ of the portfolio's financing trades' counterparty default charges",
                    Regulation.SgRbc.Counterparty, null, "", null, null),
            };
            // The recorded values are read back by key, and a missing step or a null value counts
            // as 0.
            var charged = counterparties.Sum(k => b.Get(k)?.Value ?? 0);
            // Any excess of the row's figure over the charged components beyond 1e-06 becomes an
            // extra "other" step. With a row value of 1000 and 940 charged, 60 is added and the
            // sum uses four terms. A shortfall, or a gap of 1e-06 or less, adds nothing and keeps
            // three terms.
            if (row.Counterparty - charged > 1e-06)
            {
                counterparties.Add(b.Input("sg.p.cp.other", "Other counterparty exposures", row.Counterparty - charged, ExplanationFormat.Amount,
                    "SGRBC tab, OtherCounterpartyExposure × the charge of OtherCounterpartyClass (in the rest of the main fund)",
                    Regulation.SgRbc.Counterparty, null, "", null, null));
            }
            // Plus takes the current list length, so the formula matches whether three or four
            // components were recorded.
            var counterparty = CanadaExplainerSupport.Derive(b, "sg.p.cp", "Counterparty default risk requirement", row.Counterparty,
                CanadaExplainerSupport.Plus(counterparties.Count), counterparties, "Sum of the exposures' charges",
                "Counterparty default risk requirement (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.Counterparty, ["Counterparty"], "", null);
            var miscellaneous = b.Input("sg.p.misc", "Miscellaneous risk requirement", row.Miscellaneous, ExplanationFormat.Amount,
                "Σ of the portfolio's miscellaneous losses × the share counted", Regulation.SgRbc.Miscellaneous, null, "", null, ["Miscellaneous"]);
            // C2 combines the miscellaneous, market and counterparty keys from the steps above;
            // the row's C2 value is passed for the result.
            var c2 = C2Aggregate(b, "sg.p.", miscellaneous, market, counterparty, row.C2, pkg, book, "C2 requirement (Portfolios table)", ["C2"]);
            b.GroupResult(c2);

            b.Group("Diversified C1 and C2 (4.1.2)", "");
            // Both terms are floored at zero before squaring: C1 300 and C2 400 give √(90000 +
            // 160000) = 500.
            var total = CanadaExplainerSupport.Derive(b, "sg.p.total", "Diversified C1 and C2", row.Diversified,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)", [c1, c2], "√(C1² + C2²)", "Diversified C1 and C2",
                ExplanationFormat.Amount, Regulation.SgRbc.Portfolios, ["Diversified"], "", null);
            b.GroupResult(total);

            // A blank or whitespace-only note adds no issue.
            if (!string.IsNullOrWhiteSpace(row.Note))
                b.Issue(row.Note);
            // Cover, the headline and Build come after every step, so the headline refers to the
            // final total key.
            Cover(b, typeof(SgRbcPortfolioResult));
            b.Headline(total);
            return b.Build(null);
        }

        /// <summary>
        /// Sections are cached in the context under a key made of fund, portfolio, risk and
        /// direction. Rows that share all four values get one section, and BuildMarketRisk runs
        /// only when that key is absent.
        /// </summary>
        private static Models.ExplanationSection MarketRiskSection(SgRbcMarketRiskResult row, ExplanationContext ctx) =>
            ctx.GetOrAdd($"SGRBC|market|{row.Fund}|{row.Portfolio}|{row.Risk}|{row.Direction}", () => BuildMarketRisk(row, ctx));
    }
}
