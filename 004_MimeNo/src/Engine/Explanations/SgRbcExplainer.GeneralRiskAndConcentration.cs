/*
 * Builds explanation sections for three kinds of Singapore RBC result rows: the general business
 * premium and claim liability risk of one volatility category, a net open currency position, and
 * the excess over an asset concentration limit. Each section method asks the ExplanationContext
 * for a section under a string key built from the row. Inside the factory it fills a builder with
 * a summary, a group, input rows, derived rows and a headline, then builds the section. The
 * figures shown are taken from the result row. The package and factor book read from the context
 * supply the liability table, factor provenance and the concentration minimum. ConcentrationFactor
 * serves only the concentration section, turning a limit label into the factor that backs its
 * share.
 */
using System;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class
    SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    ///     One C1 General requirement row: the premium and claim liability risk of one general-business
    ///     volatility category of one fund. The blocks are the fund's general business liability rows of
    ///     the category; each factor comes from the factor book for the volatility category.
    /// </summary>
    private static ExplanationSection GeneralRiskSection(
        SgRbcGeneralRiskResult row, ExplanationContext ctx)
    {
        // The key joins order, fund, portfolio and volatility category, so rows that differ in any
        // of them get their own section from the factory below.
        return ctx.GetOrAdd(
            $"SGRBC|general|{row.Order}|{row.Fund}|{row.Portfolio}|{row.VolatilityCategory}",
            () =>
            {
                var package = Package(ctx);
                var book = Book(ctx);
                Inputs(ctx);
                var b = NewBuilder(ctx);
                // The filter keeps the general business rows that are not classed as other and
                // that match the result row on fund, portfolio, volatility category and insurance
                // fund. These are the same blocks the row's Blocks count describes.
                var liabilities = package.Liabilities
                    .Where(x => !IsOther(x) && x.Business == "General"
                                        && x.Fund == row.Fund && x.Portfolio == row.Portfolio
                                        && x.VolatilityCategory == row.VolatilityCategory
                                        && x.InsuranceFund == row.InsuranceFund)
                    .ToList();
                // The category name is lower-cased only in the summary sentence; the group title
                // below keeps it as given.
                b.Summary(
                    $"General business of {row.Fund}, {row.VolatilityCategory.ToLowerInvariant()} " +
                    $"volatility: premium liability risk {CanadaExplainerSupport.Amount(row.PremiumRisk)}, " +
                    $"claim liability risk {CanadaExplainerSupport.Amount(row.ClaimRisk)}.");
                // The group title is clipped to 80 characters, and the row's own note becomes the
                // group's description.
                b.Group(
                    CanadaExplainerSupport.Clip(row.Fund + " — " + row.VolatilityCategory + " volatility", 80),
                    row.Note);
                b.Input("sg.gr.order", "Row", row.Order, ExplanationFormat.Count,
                    "Order of the general business rows: fund by fund, category by category",
                    Regulation.SgRbc.GeneralRisk, null, "", null, ["Order"]);
                b.Input("sg.gr.blocks", "Blocks", row.Blocks, ExplanationFormat.Count,
                    $"General business Liabilities rows of the category ({row.Lines})",
                    Regulation.SgRbc.VolatilityCategory, null, "", null, ["Blocks"]);
                b.Text("sg.gr.ah", "Accident and health only", YesNo(row.AccidentAndHealth),
                    "True when every line of the category is personal accident or health " +
                    "(kept apart in the life–general diversification, 4.2.36)",
                    Regulation.SgRbc.LifeGeneral, "", ["AccidentAndHealth"]);
                // The block table is added only when at least one liability row matched. It lists
                // at most the first 30 rows in their package order.
                if (liabilities.Count > 0)
                {
                    b.Table(new ExplanationTable
                    {
                        Title = "Blocks of the category",
                        Columns =
                        [
                            new ExplanationTableColumn("Block", ExplanationFormat.Text),
                            new ExplanationTableColumn("Line", ExplanationFormat.Text),
                            new ExplanationTableColumn("Component", ExplanationFormat.Text),
                            new ExplanationTableColumn("URR", ExplanationFormat.Amount, b.Currency),
                            new ExplanationTableColumn("Premium liability", ExplanationFormat.Amount,
                                b.Currency),
                            new ExplanationTableColumn("Claim liabilities", ExplanationFormat.Amount,
                                b.Currency)
                        ],
                        Rows = CanadaExplainerSupport.Rows(liabilities.Take(30), x => new object[]
                        {
                            (x.LiabilityId + " " + x.Name).Trim(), x.Line, x.Component,
                            x.UnexpiredRiskReserve, x.PremiumLiability, x.ClaimLiabilities
                        }),
                        Note =
                            "Claim liability rows with SGRBC_MaximumLossProvided are left out of the claim liability risk (4.2.33)."
                    });
                }

                // URR, premium liabilities and claim liabilities are kept as row handles so the
                // derived rows below can refer to them by position.
                var urr = b.Input("sg.gr.urr", "Unexpired risk reserves", row.UnexpiredRiskReserve,
                    ExplanationFormat.Amount,
                    "Σ of the premium liability rows' URR (net of reinsurance, with the PAD)",
                    Regulation.SgRbc.PremiumLiability, null, "", null, ["UnexpiredRiskReserve"]);
                var pl = b.Input("sg.gr.pl", "Premium liabilities", row.PremiumLiability,
                    ExplanationFormat.Amount,
                    "Σ of the premium liability rows' max(UPR, URR) (regulation 19(1)(a))",
                    Regulation.SgRbc.PremiumLiability, null, "", null, ["PremiumLiability"]);
                var cl = b.Input("sg.gr.cl", "Claim liabilities", row.ClaimLiabilities,
                    ExplanationFormat.Amount,
                    "Σ of the claim liability rows' net best estimate + PAD (without the rows whose maximum loss is provided for)",
                    Regulation.SgRbc.ClaimLiabilities, null, "", null, ["ClaimLiabilities"]);
                // FactorRow shows the factor stored on the result row next to the matching
                // factor-book entry for this volatility category, prefixed with the category name.
                var premiumFactor = FactorRow(b, "sg.gr.pf", "Premium liability risk factor",
                    row.PremiumFactor, package,
                    SgRbcFactors.PremiumLiabilityFactor(book, row.VolatilityCategory),
                    Regulation.SgRbc.PremiumLiabilityRisk, ["PremiumFactor"],
                    row.VolatilityCategory + " volatility: ", ExplanationFormat.Percent);
                var claimFactor = FactorRow(b, "sg.gr.cf", "Claim liability risk factor", row.ClaimFactor,
                    package, SgRbcFactors.ClaimLiabilityFactor(book, row.VolatilityCategory),
                    Regulation.SgRbc.ClaimLiabilityRisk, ["ClaimFactor"],
                    row.VolatilityCategory + " volatility: ", ExplanationFormat.Percent);
                // The value shown is row.PremiumRisk. In the formula, {0} is the premium factor,
                // {1} the URR and {2} the premium liabilities, in the order of the array. For
                // example, factor 1.5, URR 100 and premium liabilities 120 give max(0, 150 − 120)
                // = 30; premium liabilities of 150 or more would give 0.
                var premiumRisk = CanadaExplainerSupport.Derive(b, "sg.gr.prem",
                    "Premium liability risk requirement", row.PremiumRisk,
                    "MAX(0,{0}*{1}-{2})",
                    [premiumFactor, urr, pl],
                    "max(factor × URR − premium liabilities, 0) (4.2.31)",
                    "Premium liability risk requirement", ExplanationFormat.Amount,
                    Regulation.SgRbc.PremiumLiabilityRisk, ["PremiumRisk"]);
                // The claim liabilities stand both as the base and as the amount subtracted, so
                // {1} appears twice. For example, factor 1.2 and CL 200 give max(0, 240 − 200) =
                // 40; any factor of 1 or less yields 0.
                var claimRisk = CanadaExplainerSupport.Derive(b, "sg.gr.claim",
                    "Claim liability risk requirement", row.ClaimRisk,
                    "MAX(0,{0}*{1}-{1})",
                    [claimFactor, cl],
                    "max(factor × CL − CL, 0) (4.2.33)",
                    "Claim liability risk requirement", ExplanationFormat.Amount,
                    Regulation.SgRbc.ClaimLiabilityRisk, ["ClaimRisk"]);
                // The total is summed here from the two row values rather than read from a stored
                // field, so it always equals the two derived rows added together.
                var total = CanadaExplainerSupport.Derive(b, "sg.gr.total", "C1 general of the category",
                    row.PremiumRisk + row.ClaimRisk, "{0}+{1}",
                    [premiumRisk, claimRisk],
                    "Premium + claim liability risk",
                    "C1 general of the category", ExplanationFormat.Amount,
                    Regulation.SgRbc.GeneralRisk);
                Cover(b, typeof(SgRbcGeneralRiskResult));
                // The section's headline figure is the category total, not either of the two risk
                // components.
                b.Headline(total);
                return b.Build();
            });
    }

    /// <summary>
    /// Explains one net open currency position of a fund's portfolio. The home currency comes from
    /// the package summary and appears only in the summary text.
    /// </summary>
    private static ExplanationSection CurrencyPositionSection(
        SgRbcCurrencyPositionResult row, ExplanationContext ctx)
    {
        // The key has no order part, so rows are told apart only by fund, portfolio and currency.
        return ctx.GetOrAdd(
            $"SGRBC|currency|{row.Fund}|{row.Portfolio}|{row.Currency}",
            () =>
            {
                var home = Package(ctx).Summary.HomeCurrency;
                var b = NewBuilder(ctx);
                b.Summary($"Net open position in {row.Currency} against {home} of " +
                          $"{PortfolioText(row.Fund, row.Portfolio)}.");
                // The group description restates the rule for the requirement. The requirement
                // itself is not derived in this section; only the net open position is.
                b.Group(row.Currency + " position",
                    "Net open position = assets − liabilities + derivative positions in the currency " +
                    "(4.3.5.4–4.3.5.5); the requirement is 12% of the portfolio's foreign currency risk " +
                    "exposure, max(Σ long, Σ short) less 10% (Singapore) or 20% (offshore) of its assets " +
                    "(Market risk table).");
                // Assets, liabilities and derivatives are taken as given from the row. The
                // descriptions record what the calculation counted in each.
                var assets = b.Input("sg.fx.assets", "Assets", row.Assets, ExplanationFormat.Amount,
                    "Assets in the currency (funds by their look-through currencies; gold as its own " +
                    "currency) × the share not backing unit reserves, and financing assets; no non-standard, " +
                    "deducted or reinsurers' share rows",
                    Regulation.SgRbc.Currency, null, "", null, ["Assets"]);
                var liabilities = b.Input("sg.fx.liabilities", "Liabilities", row.Liabilities,
                    ExplanationFormat.Amount,
                    "Policy liabilities net of the ceded share (an investment-linked fund's non-unit part), " +
                    "other liabilities and financing liabilities in the currency",
                    Regulation.SgRbc.Currency, null, "", null, ["Liabilities"]);
                var derivatives = b.Input("sg.fx.derivatives", "Derivatives", row.Derivatives,
                    ExplanationFormat.Amount, "Currency exposure of the derivatives",
                    Regulation.SgRbc.Currency, null, "", null, ["Derivatives"]);
                // {0} is assets, {1} liabilities and {2} derivatives. For example, assets 500,
                // liabilities 300 and derivatives −50 give 500 − 300 − 50 = 150. A negative result
                // means liabilities and short derivative positions outweigh the assets in that
                // currency.
                var net = CanadaExplainerSupport.Derive(b, "sg.fx.net", "Net open position",
                    row.NetOpenPosition, "{0}-{1}+{2}", [assets, liabilities, derivatives],
                    "Assets − liabilities + derivatives", "Net open position", ExplanationFormat.Amount,
                    Regulation.SgRbc.Currency, ["NetOpenPosition"]);
                Cover(b, typeof(SgRbcCurrencyPositionResult));
                b.Headline(net);
                return b.Build();
            });
    }

    /// <summary>
    /// Explains one exceeded concentration limit of a fund: the base, the limit amount, the
    /// exposure and the excess that results.
    /// </summary>
    private static ExplanationSection ConcentrationSection(
        SgRbcConcentrationResult row, ExplanationContext ctx)
    {
        // The key includes the subject, so two counterparties breaching the same limit in the same
        // fund get separate sections.
        return ctx.GetOrAdd(
            $"SGRBC|concentration|{row.Order}|{row.Fund}|{row.Limit}|{row.Subject}",
            () =>
            {
                var package = Package(ctx);
                var book = Book(ctx);
                var b = NewBuilder(ctx);
                // The subject is put in parentheses only when it is not blank; otherwise the
                // summary names the limit alone.
                b.Summary(
                    $"Concentration limit {row.Limit}{(string.IsNullOrWhiteSpace(row.Subject) ? string.Empty : " (" + row.Subject + ")")} " +
                    $"in {row.Fund}: excess {CanadaExplainerSupport.Amount(row.Excess)}.");
                // When the row has no note, a fixed description of how the excess is treated is
                // used instead.
                b.Group(
                    CanadaExplainerSupport.Clip(row.Limit + " — " + row.Fund, 80),
                    string.IsNullOrWhiteSpace(row.Note)
                        ? "The exposure above the limit is deducted from the financial resources and left out of C2 (Appendix 5E F, 4.1.8)."
                        : row.Note);
                b.Input("sg.cn.order", "Row", row.Order, ExplanationFormat.Count,
                    "Order of the limits exceeded: fund by fund, Table 2-I then 2-II",
                    Regulation.SgRbc.AssetConcentration, null, "", null, ["Order"]);
                // The base is kept in @base because the share branch multiplies it by the limit
                // share.
                var @base = b.Input("sg.cn.base", "Total assets less the reinsurers' share", row.Base,
                    ExplanationFormat.Amount,
                    "Σ of the fund's Assets rows with a positive value, without the reinsurers' share rows " +
                    "and the unit reserve backing (paragraphs 16–16A)",
                    Regulation.SgRbc.AssetConcentration, null, "", null, ["Base"]);
                string limitAmount;
                // A positive share marks a limit expressed as a share of the assets. A share of
                // zero or less takes the absolute-limit branch, where the limit amount is shown as
                // given.
                if (row.LimitShare > 0)
                {
                    // When the limit label matches no known prefix, ConcentrationFactor returns
                    // null and the share is shown as a plain input without book provenance.
                    var amountFactor = ConcentrationFactor(book, row.Limit);
                    var share = amountFactor is null
                        ? b.Input("sg.cn.share", "Limit (share of the assets)", row.LimitShare,
                            ExplanationFormat.Percent, "Table 2-I", Regulation.SgRbc.AssetConcentration,
                            null, "", null, ["LimitShare"])
                        : FactorRow(b, "sg.cn.share", "Limit (share of the assets)", row.LimitShare,
                            package, amountFactor, Regulation.SgRbc.AssetConcentration,
                            ["LimitShare"], "", ExplanationFormat.Percent);
                    // The concentration minimum is held in the book in SGD. It is scaled by the
                    // ratio of the package's minimum financial resources to the book's SGD
                    // minimum. For example, a book minimum of 10, a package minimum of 15 and a
                    // book concentration minimum of 4 give a scale of 1.5 and a smallest limit of
                    // 6. A book minimum of zero or less leaves the scale at 1, which avoids
                    // dividing by zero.
                    var minimum = FactorValue(package, SgRbcFactors.MinimumFinancialResourcesSgd(book));
                    var minimumScale = minimum > 0 ? package.Summary.MinimumFinancialResources / minimum : 1d;
                    var lowestLimit = b.Input("sg.cn.minimum", "Smallest limit",
                        FactorValue(package, SgRbcFactors.ConcentrationMinimumSgd(book)) * minimumScale,
                        ExplanationFormat.Amount,
                        "$5 million in the reporting currency (paragraph 17B)",
                        Regulation.SgRbc.AssetConcentration);
                    // {0} is the share, {1} the base and {2} the smallest limit. For example,
                    // share 0.1 and base 800 give 80, which is raised to a smallest limit of 100.
                    limitAmount = CanadaExplainerSupport.Derive(b, "sg.cn.limit", "Limit amount",
                        row.LimitAmount, "MAX({0}*{1},{2})", [share, @base, lowestLimit],
                        "Share × assets, at least $5 million", "Limit amount",
                        ExplanationFormat.Amount, Regulation.SgRbc.AssetConcentration, ["LimitAmount"]);
                }
                else
                {
                    // The share row is still shown here, with the row's value, so both branches
                    // expose the same sg.cn.share entry.
                    b.Input("sg.cn.share", "Limit (share of the assets)", row.LimitShare,
                        ExplanationFormat.Percent, "An absolute limit (Table 2-II): no share",
                        Regulation.SgRbc.AssetConcentration, null, "", null, ["LimitShare"]);
                    // The limit amount comes straight from the row. Its description is the row's
                    // note when there is one, otherwise the table name. The factors note draws on
                    // the general fund concentration factors.
                    limitAmount = b.Input("sg.cn.limit", "Limit amount", row.LimitAmount,
                        ExplanationFormat.Amount,
                        string.IsNullOrWhiteSpace(row.Note) ? "Table 2-II" : row.Note,
                        Regulation.SgRbc.AssetConcentration, null,
                        FactorsNote(package, new[] { "Concentration.GeneralFund." },
                            "the claim liability share"), null, ["LimitAmount"]);
                }

                var exposure = b.Input("sg.cn.exposure", "Exposure", row.Exposure,
                    ExplanationFormat.Amount,
                    "Σ of the assets the limit applies to (positive values, without the unit reserve backing)",
                    Regulation.SgRbc.AssetConcentration, null, "", null, ["Exposure"]);
                // {0} is the exposure and {1} the limit amount from whichever branch ran. For
                // example, exposure 130 against a limit of 100 gives 30, and an exposure at or
                // below the limit gives 0.
                var excess = CanadaExplainerSupport.Derive(b, "sg.cn.excess", "Excess over the limit",
                    row.Excess, "MAX(0,{0}-{1})", [exposure, limitAmount],
                    "Exposure − limit, not below zero", "Excess over the limit", ExplanationFormat.Amount,
                    Regulation.SgRbc.AssetConcentration, ["Excess"]);
                Cover(b, typeof(SgRbcConcentrationResult));
                b.Headline(excess);
                return b.Build();
            });
    }

    /// <summary>The book factor a Table 2 limit is multiplied by; null for a limit with no share factor.</summary>
    private static CanadaFactor? ConcentrationFactor(CanadaFactorBook book, string limit)
    {
        // A null label is treated as empty, which matches no case and returns null. Matching is an
        // ordinal, case-sensitive prefix test on the paragraph reference at the start of the
        // label, so the text after it does not matter.
        switch (limit ?? string.Empty)
        {
            // The four (1) cases use the same counterparty factor lookup and differ only in the
            // counterparty class passed.
            case var text when text.StartsWith("(1)(a)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCounterparty(book,
                    "Government, statutory board or investment-grade sovereign");
            case var text when text.StartsWith("(1)(b)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCounterparty(book, "Approved financial institution");
            case var text when text.StartsWith("(1)(c)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCounterparty(book, "Listed company");
            case var text when text.StartsWith("(1)(d)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCounterparty(book, "Unlisted company");
            case var text when text.StartsWith("(2)(a)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationListedEquity(book);
            case var text when text.StartsWith("(2)(b)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationUnlistedEquity(book);
            case var text when text.StartsWith("(2)(c)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationUnlistedEquityAggregate(book);
            case var text when text.StartsWith("(2)(d)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCis(book);
            case var text when text.StartsWith("(3)(a)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationUnsecuredLoan(book);
            case var text when text.StartsWith("(3)(b)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationUnsecuredLoans(book);
            // The bare "(4)", "(5)" and "(6)" prefixes cannot match any "(1)", "(2)" or "(3)"
            // label, so the order of the cases does not change the result.
            case var text when text.StartsWith("(4)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationProperty(book);
            case var text when text.StartsWith("(5)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationCurrency(book);
            case var text when text.StartsWith("(6)", StringComparison.Ordinal):
                return SgRbcFactors.ConcentrationMiscellaneous(book);
            // Any other label, including an absolute Table 2-II limit, has no share factor here.
            default:
                return null;
        }
    }
}
