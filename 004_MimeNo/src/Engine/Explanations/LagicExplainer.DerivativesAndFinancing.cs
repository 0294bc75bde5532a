/*
 * Builds explanation sections for LAGIC result rows: other liabilities, derivatives and securities
 * financing transactions, with fund sections memoised in the shared context. Each section method
 * reads what it needs from the ExplanationContext (package, citations, factor book, inputs) and
 * fills a fresh ExplanationBuilder. It adds a summary, grouped inputs and derived steps, the
 * rate-change rows, a Cover call for the row type, and a headline, then builds. Derived steps
 * refer to earlier steps through the keys those steps return, so an input must be recorded before
 * any formula that names it.
 */
using MimeNo.Engine.Australia;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Explanations;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// LAGIC's explanations: the default and equity stresses of derivatives and financing
/// transactions, the other liabilities' rate stresses, and each fund's section.
/// </summary>
public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>A fund's section, memoised per fund.</summary>
    private static ExplanationSection FundSection(LagicFundResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd("LAGIC|fund|" + row.Fund, () => BuildFund(row, ctx));

    /// <summary>An Other Liabilities row: no insurance risk; its balance sheet value enters the
    /// real interest rate, inflation and currency stresses of its fund.</summary>
    private static ExplanationSection OtherLiabilitySection(LagicLiabilityChargeResult row, ExplanationContext ctx)
    {
        Regulation.Lagic.Citations c = Refs(ctx);
        ExplanationBuilder b = NewBuilder(ctx);
        // The summary names the fund because that fund's real interest, inflation and currency
        // stresses are where this liability's value counts.
        b.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; in the real interest rate, inflation and currency stresses of {row.Fund}.");
        b.Group("Other liability", "");
        // The returned key is kept so the balance sheet value, not a charge, becomes the headline
        // at the end.
        string charge = b.Input("lagic.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount,
            "Other Liabilities tab amount × FX", cells: ["BestEstimate", "NetCentralEstimate"]);
        // The three not-applicable lists use distinct key prefixes (na., nb., nc.) so keys from
        // the general, life and shared insurance cells stay apart while every such cell still gets
        // an entry.
        NotApplicable(b, "lagic.o.na.", "Other liability: no insurance risk.", GeneralLiabilityCells);
        NotApplicable(b, "lagic.o.nb.", "Other liability: no insurance risk.", LifeLiabilityCells);
        NotApplicable(b, "lagic.o.nc.", "Other liability: no insurance risk.",
        [
            ("CededShare", "Ceded share", ExplanationFormat.Percent),
            ("InsuranceRiskCharge", "Insurance risk charge", ExplanationFormat.Amount),
            ("GrossPremium12m", "Gross premium, last 12 months", ExplanationFormat.Amount),
            ("GrossPremiumPrior12m", "Gross premium, the 12 months before", ExplanationFormat.Amount),
            ("ReinsuranceAsset", "Reinsurance asset", ExplanationFormat.Amount),
            ("ReinsuranceDefaultFactor", "Reinsurance default factor", ExplanationFormat.Percent),
            ("ReinsuranceDefaultCharge", "Reinsurance default charge", ExplanationFormat.Amount),
            ("IlliquidityPremiumGain", "Illiquidity premium offset", ExplanationFormat.Amount),
        ]);
        // The liability carries no charge of its own, so its four rate changes are the only stress
        // figures shown for it.
        RateChanges(b, "lagic.o.", row.RealInterestUpChange, row.RealInterestDownChange,
            row.InflationUpChange, row.InflationDownChange, "Change in the liability's value", c);
        Cover(b, typeof(LagicLiabilityChargeResult));
        // Headlining the value rather than a charge follows from the row having no insurance risk.
        b.Headline(charge);
        return b.Build();
    }

    /// <summary>A derivative: the default stress on the counterparty's grade and collateral, and,
    /// for an equity derivative, the equity delta loss.</summary>
    private static ExplanationSection DerivativeSection(LagicDerivativeChargeResult row, ExplanationContext ctx)
    {
        LagicCalculationPackage pkg = Package(ctx);
        // The life flag picks the citation set, decides whether the fund is shown, and is passed
        // to the factor and equity-fall lookups.
        bool lagic = IsLife(ctx);
        Regulation.Lagic.Citations c = Regulation.Lagic.For(lagic);
        CanadaFactorBook book = Book(ctx);
        LagicInputs inputs = Inputs(ctx);

        ExplanationBuilder b = NewBuilder(ctx);
        b.Summary($"LAGIC default and equity stresses of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}).");

        b.Group($"Default stress ({c.Default.Citation})",
            "Positive fair value less collateral × the default factor of the counterparty grade; exchange-traded and centrally cleared contracts have none.");
        b.Text("lagic.d.counterparty", "Counterparty", row.Counterparty, "Derivatives tab");
        b.Text("lagic.d.grade", "Counterparty grade", GradeText(row.Grade), row.GradeSource);
        if (lagic)
        {
            // Only the life variant shows the fund.
            b.Text("lagic.d.fund", "Fund", row.Fund, "LAGIC_Fund (blank = Statutory fund 1)");
        }

        string mv = b.Input("lagic.d.mv", "Fair value", row.MarketValue, ExplanationFormat.Amount,
            "Shared valuation of the derivative", cells: ["MarketValue"]);
        string collateral = b.Input("lagic.d.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            "LAGIC_Collateral, else the eligible ICS collateral after haircut",
            reference: c.Default, cells: ["Collateral"]);
        // Both MAX calls matter: fair value 100 and collateral 30 give 70, while fair value −20
        // becomes 0 first, 0 − 30 = −30 is then floored to 0, so negative fair values and excess
        // collateral never create a negative exposure.
        string exposure = CanadaExplainerSupport.Derive(b, "lagic.d.exposure", "Exposure", row.Exposure,
            "MAX(0,MAX(0,{0})-{1})", [mv, collateral], "Positive fair value − collateral, not below zero",
            "Exposure", ExplanationFormat.Amount, c.Default, ["Exposure"]);
        string charge;
        // A null default factor takes the else branch, where the charge is shown as given instead
        // of derived.
        if (row.DefaultFactor is { } dfRow)
        {
            double df = dfRow;
            // A contract counts as cleared only when the factor is exactly zero and the note
            // mentions "centrally cleared" in any letter case; a zero factor without that note
            // still shows the grade and looked-up factor.
            bool cleared = df == 0.0 && row.Note.Contains("centrally cleared", StringComparison.OrdinalIgnoreCase);
            // The source text pairs the grade with the factor-book value, so a reader can check
            // the row's factor against the book.
            string factor = b.Input("lagic.d.factor", "Default factor", df, ExplanationFormat.Percent,
                cleared ? "Exchange-traded or centrally cleared: no default stress" : GradeText(row.Grade)
                    + ": " + FactorText(pkg, LagicFactors.Default(book, lagic, row.Grade, false), ExplanationFormat.Percent),
                c.Default, cells: ["DefaultFactor"]);
            // For example, exposure 70 × default factor 2% gives a default charge of 1.4.
            charge = CanadaExplainerSupport.Derive(b, "lagic.d.default", "Default charge", row.DefaultCharge,
                "{0}*{1}", [exposure, factor], "Exposure × default factor", "Default charge",
                ExplanationFormat.Amount, c.Default, ["DefaultCharge"]);
        }
        else
        {
            // The factor cell is still explained as not applicable so it is not left without an
            // entry.
            b.NotApplicable("lagic.d.factor", "Default factor", "No default factor.", ExplanationFormat.Percent,
                c.Default, ["DefaultFactor"]);
            charge = b.Input("lagic.d.default", "Default charge", row.DefaultCharge, ExplanationFormat.Amount,
                "No default factor", c.Default, cells: ["DefaultCharge"]);
        }
        // The group result is whichever charge key the branch produced, derived or given.
        b.GroupResult(charge);

        b.Group($"Equity stress ({c.Equity.Citation})",
            "Equity derivatives: the delta-equivalent position × the listed equity fall; a short position offsets the stress. The volatility stress is not modelled.");
        // Values within 1e-9 of zero count as zero, so float noise does not trigger the equity
        // derivation; a nonzero delta or a nonzero loss alone is enough to show it.
        if (Math.Abs(row.EquityDelta) > 1e-9 || Math.Abs(row.EquityLoss) > 1e-9)
        {
            string position = b.Input("lagic.d.eq.position", "Delta-equivalent equity position",
                row.EquityDelta, ExplanationFormat.Amount,
                "Underlying delta exposure of the shared valuation", c.Equity, cells: ["EquityDelta"]);
            // The fall step is built here so its key can feed the loss formula on the next step.
            string fall = EquityFallStep(b, "lagic.d.eq.", EquityFallValue(pkg, book, inputs, lagic, true), true, pkg, book, inputs, lagic, c.Equity, []);
            // For example, a delta of 500 and a fall of 30% give a loss of 150; a negative (short)
            // delta gives a negative loss, which is how a short position offsets the stress.
            CanadaExplainerSupport.Derive(b, "lagic.d.eq.loss", "Equity loss", row.EquityLoss,
                "{0}*{1}", [position, fall], "Delta × listed equity fall", "Equity loss",
                ExplanationFormat.Amount, c.Equity, ["EquityLoss"]);
        }
        else
        {
            // Both cells are still recorded with the same reason so the equity columns are
            // explained even when there is no position.
            b.Input("lagic.d.eq.position", "Delta-equivalent equity position", row.EquityDelta,
                ExplanationFormat.Amount, "No equity delta position (not an equity derivative, or a zero delta).",
                c.Equity, cells: ["EquityDelta"]);
            b.Input("lagic.d.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount,
                "No equity delta position (not an equity derivative, or a zero delta).",
                c.Equity, cells: ["EquityLoss"]);
        }

        // Rate changes are recorded for every derivative, whichever branches were taken above.
        RateChanges(b, "lagic.d.", row.RealInterestUpChange, row.RealInterestDownChange,
            row.InflationUpChange, row.InflationDownChange, "Change in the derivative's value", c);
        // A non-blank note is surfaced as an issue on the section as well as feeding the cleared
        // check above.
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            b.Issue(row.Note);
        }

        Cover(b, typeof(LagicDerivativeChargeResult));
        // The headline is the default charge, so the equity loss never becomes the headline.
        b.Headline(charge);
        return b.Build();
    }

    /// <summary>A securities financing transaction: the default stress on the counterparty's
    /// grade and the collateral held.</summary>
    private static ExplanationSection FinancingSection(LagicSftChargeResult row, ExplanationContext ctx)
    {
        LagicCalculationPackage pkg = Package(ctx);
        bool lagic = IsLife(ctx);
        Regulation.Lagic.Citations c = Regulation.Lagic.For(lagic);
        CanadaFactorBook book = Book(ctx);

        ExplanationBuilder b = NewBuilder(ctx);
        b.Summary($"LAGIC default stress of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}).");
        // The group description is the row's own note, unlike the fixed text used for derivatives.
        b.Group($"Default stress ({c.Default.Citation})", row.Note);
        b.Text("lagic.s.counterparty", "Counterparty", row.Counterparty, "Securities Financing tab");
        b.Text("lagic.s.grade", "Counterparty grade", GradeText(row.Grade), row.GradeSource);
        if (lagic)
        {
            b.Text("lagic.s.fund", "Fund", row.Fund, "LAGIC_Fund (blank = Statutory fund 1)");
        }

        b.Input("lagic.s.asset", "Asset value", row.AssetValue, ExplanationFormat.Amount,
            "Shared valuation", cells: ["AssetValue"]);
        b.Input("lagic.s.liability", "Liability value", row.LiabilityValue, ExplanationFormat.Amount,
            "Shared valuation", cells: ["LiabilityValue"]);
        string gross = b.Input("lagic.s.gross", "Gross counterparty exposure", row.GrossExposure,
            ExplanationFormat.Amount, "Shared valuation: cash or securities due from the counterparty",
            c.Default, cells: ["GrossExposure"]);
        // Collateral here includes what the insurer owes the counterparty, so under a repo the
        // cash to repay reduces the exposure.
        string collateral = b.Input("lagic.s.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            "LAGIC_Collateral, else the collateral held after haircut plus what the insurer owes the counterparty under the transaction (the cash to repay under a repo)",
            c.Default, cells: ["Collateral"]);
        // One MAX is enough because gross exposure is taken as is: gross 200 and collateral 250
        // give 0, gross 200 and collateral 50 give 150.
        string net = CanadaExplainerSupport.Derive(b, "lagic.s.net", "Net exposure", row.NetExposure,
            "MAX(0,{0}-{1})", [gross, collateral], "Gross exposure − collateral, not below zero",
            "Net exposure", ExplanationFormat.Amount, c.Default, ["NetExposure"]);
        string factor = b.Input("lagic.s.factor", "Default factor", row.DefaultFactor, ExplanationFormat.Percent,
            GradeText(row.Grade) + ": " + FactorText(pkg, LagicFactors.Default(book, lagic, row.Grade, false), ExplanationFormat.Percent),
            c.Default, cells: ["DefaultFactor"]);
        // For example, net exposure 150 × default factor 1% gives a default charge of 1.5.
        string charge = CanadaExplainerSupport.Derive(b, "lagic.s.charge", "Default charge", row.DefaultCharge,
            "{0}*{1}", [net, factor], "Net exposure × default factor", "Default charge",
            ExplanationFormat.Amount, c.Default, ["DefaultCharge"]);
        b.GroupResult(charge);
        RateChanges(b, "lagic.s.", row.RealInterestUpChange, row.RealInterestDownChange,
            row.InflationUpChange, row.InflationDownChange, "Change in the trade's value", c);
        Cover(b, typeof(LagicSftChargeResult));
        // As with derivatives, the default charge is the headline and the rate changes sit below
        // it.
        b.Headline(charge);
        return b.Build();
    }
}
