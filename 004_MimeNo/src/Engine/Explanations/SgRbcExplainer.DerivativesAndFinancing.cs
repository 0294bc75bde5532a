/*
 * Builds explanation sections for three kinds of SG RBC result rows: other liabilities,
 * derivatives and securities financing transactions; a fund section is also looked up per fund on
 * the context. Each builder follows the same order. It creates a builder from the context and
 * writes a summary, then adds groups of input and derived cells, whose returned cell references
 * feed later formulas. It then marks cells that do not apply, adds the interest rate up and down
 * changes, calls Cover with the row's result type, sets the headline cell and builds. Derived
 * cells carry the engine's computed value from the row next to a formula over the earlier cells,
 * so both the number and its make-up are shown.
 */
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>5.10 — other liabilities: no insurance risk; the fund's mismatch charge carries it.</summary>
    private static ExplanationSection OtherLiabilitySection(SgRbcLiabilityChargeResult row, ExplanationContext ctx)
    {
        // A fresh builder per call; nothing is shared between sections except what the context
        // holds.
        var b = NewBuilder(ctx);
        b.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; in the interest rate and foreign currency mismatch risks of {PortfolioText(row.Fund, row.Portfolio)}.");
        b.Group("Other liability", "");
        // The cell reference is kept so it can be made the headline after every other cell is
        // added; the final array names result properties tied to this cell.
        var headline = b.Input("sg.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount, "Other Liabilities tab amount × FX", null, null, "", null, ["BestEstimate", "PolicyBestEstimate", "NetBestEstimate", "PolicyLiability"]);

        b.Text("sg.o.fund", "Insurance fund", row.InsuranceFund, row.ClassSource, Regulation.SgRbc.AdjustedFunds);
        // The three NotApplicable calls list cells that other kinds of liability carry, so this
        // explanation shows them as not applicable instead of leaving them out; each call has its
        // own prefix, keeping the keys of the three sets apart.
        NotApplicable(b, "sg.o.na.", "Other liability: no insurance risk.", LifeLiabilityCells);
        NotApplicable(b, "sg.o.nb.", "Other liability: no insurance risk.", GeneralLiabilityCells);
        NotApplicable(b, "sg.o.nc.", "Other liability: no insurance risk.", ("CededShare", "Ceded share", ExplanationFormat.Percent), ("Pad", "PAD", ExplanationFormat.Amount),
            ("ReinsurersShare", "Reinsurers' share", ExplanationFormat.Amount), ("MatchingAdjustment", "Matching adjustment", ExplanationFormat.Rate),
            ("IpEligible", "Illiquidity premium applies", ExplanationFormat.Text), ("LiabilityDuration", "Liability duration", ExplanationFormat.Years),
            ("MaPrime", "Modified MA (MA′)", ExplanationFormat.Rate), ("MaPrimeChange", "Fall with the modified MA", ExplanationFormat.Amount),
            ("GrossPremium12m", "GP1", ExplanationFormat.Amount), ("GrossPremiumPrior12m", "GP0", ExplanationFormat.Amount),
            ("GrossPolicyLiability", "Gross policy liability", ExplanationFormat.Amount), ("ReinsuranceFactor", "Reinsurer's charge", ExplanationFormat.Percent),
            ("ReinsuranceAdjustment", "Reinsurance adjustment", ExplanationFormat.Amount));

        // Every section in this file ends its cells with the interest rate up and down changes of
        // its row.
        RateChanges(b, "sg.o.", row.InterestUpChange, row.InterestDownChange, "Change in the liability's value");
        Cover(b, typeof(SgRbcLiabilityChargeResult));
        b.Headline(headline);
        return b.Build(null);
    }

    /// <summary>
    /// 5.11 — counterparty default risk (4.3.6.4) plus equity investment risk (4.3.2.3, for an
    /// equity derivative).
    /// </summary>
    private static ExplanationSection DerivativeSection(SgRbcDerivativeChargeResult row, ExplanationContext ctx)
    {
        // The factor package, the book and the tab inputs are read once here and reused by the
        // factor rows and the equity group below.
        var package = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // The source derivative may not be found for the row's id; then cleared stays false and
        // the credit exposure factor falls to the plain input branch.
        var derivative = ctx.Run.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        bool cleared = derivative is not null && CanadaCommon.CentrallyCleared(derivative);
        var b = NewBuilder(ctx);
        b.Summary($"SG RBC 2 counterparty default and equity risk of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}), {PortfolioText(row.Fund, row.Portfolio)}.");

        b.Group("Counterparty default risk (4.3.6.4, Appendix 4H)", "(Replacement cost + notional × the credit exposure factor − collateral) × the Table 4H charge of the counterparty's class; exchange-traded and centrally cleared contracts have none.");
        b.Text("sg.d.counterparty", "Counterparty", row.Counterparty, "Derivatives tab");
        b.Text("sg.d.class", "Counterparty risk class", ClassText(row.CounterpartyClass), row.ClassSource, Regulation.SgRbc.Counterparty);
        b.Text("sg.d.portfolio", "Adjusted fund and portfolio", row.Fund + " — " + row.Portfolio,
            "SGRBC_Fund and SGRBC_MaPortfolio on the Derivatives tab", Regulation.SgRbc.Portfolios);
        var market = b.Input("sg.d.mv", "Fair value", row.MarketValue, ExplanationFormat.Amount,
            "Shared valuation of the derivative", null, null, "", null, ["MarketValue"]);
        // Replacement cost is recomputed here from the fair value: a value of −50 gives 0, a value
        // of 120 gives 120.
        var rc = CanadaExplainerSupport.Derive(b, "sg.d.rc", "Replacement cost", Math.Max(0D, row.MarketValue),
            "MAX(0,{0})", [market], "Positive fair value", "Replacement cost", ExplanationFormat.Amount, Regulation.SgRbc.DerivativeCounterparty);
        var notional = b.Input("sg.d.notional", "Notional", row.Notional, ExplanationFormat.Amount,
            "Derivatives tab notional in the reporting currency", Regulation.SgRbc.DerivativeCounterparty, null, "", null, ["Notional"]);
        // Defaults to one year so that, when no maturity is worked out in the branch below, the
        // time discount factor is 1.
        double years = 1D;
        string cefCell;
        // A factor row with its table lookup is shown only when the engine produced a factor, the
        // derivative was found and it is not cleared.
        if (row.CreditExposureFactor is { } cefRaw && derivative is not null && !cleared)
        {
            var category = CanadaCommon.AddOnCategory(derivative);
            years = CanadaCommon.MaturityYears(ctx.Run, derivative.MaturityDate, derivative.MaturityYears);
            // The label prefix names the add-on category and the maturity with at most one
            // decimal, so 2.46 years shows as "2.5 years to maturity: ".
            cefCell = FactorRow(b, "sg.d.cef", "Credit exposure factor", cefRaw, package,
                SgRbcFactors.CreditExposureFactor(book, category, years),
                Regulation.SgRbc.DerivativeCounterparty, [nameof(SgRbcDerivativeChargeResult.CreditExposureFactor)],
                $"{category}, {years.ToString("0.#", CanadaExplainerSupport.Inv)} years to maturity: ");
        }
        else
        {
            // With no factor on the row the cell shows 0; the source text says whether that is
            // because the contract is cleared or because there is no factor.
            cefCell = b.Input("sg.d.cef", "Credit exposure factor", row.CreditExposureFactor ?? 0D, ExplanationFormat.Percent,
                cleared ? "Exchange-traded or centrally cleared: no counterparty exposure (4.3.6.4(a))" : "No credit exposure factor",
                Regulation.SgRbc.DerivativeCounterparty, null, "", null, [nameof(SgRbcDerivativeChargeResult.CreditExposureFactor)]);
        }
        var collateralCell = b.Input("sg.d.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            "SGRBC_Collateral (acceptable collateral after haircuts, Appendix 4F), else the eligible ICS collateral after haircut", Regulation.SgRbc.DerivativeCounterparty, null, "", null, [nameof(SgRbcDerivativeChargeResult.Collateral)]);

        // The value comes from the row, the formula from the four cells: replacement cost 100,
        // notional 1,000, factor 5% and collateral 80 give 100 + 50 − 80 = 70; with collateral 200
        // the sum is −50 and the floor gives 0.
        var exposure = CanadaExplainerSupport.Derive(b, "sg.d.exposure", "Credit equivalent amount", row.Exposure,
            "MAX(0,{0}+{1}*{2}-{3})", [rc, notional, cefCell, collateralCell],
            "Replacement cost + notional × credit exposure factor − collateral, not below zero",
            "Credit equivalent amount", ExplanationFormat.Amount, Regulation.SgRbc.DerivativeCounterparty, [nameof(SgRbcDerivativeChargeResult.Exposure)]);

        string charge;
        // A null default factor on the row means no charge, handled in the else branch.
        if (row.DefaultFactor is { } factorRaw)
        {
            // For a cleared contract the row's factor is shown as a plain input labelled as no
            // charge, without the table lookup.
            var factor = cleared
                ? b.Input("sg.d.factor", "Counterparty default charge", factorRaw, ExplanationFormat.Percent, "Exchange-traded or centrally cleared: no charge", Regulation.SgRbc.DerivativeCounterparty, null, "", null, [nameof(SgRbcDerivativeChargeResult.DefaultFactor)])
                : FactorRow(b, "sg.d.factor", "Counterparty default charge", factorRaw, package,
                    SgRbcFactors.DefaultFactor(book, row.CounterpartyClass),
                    Regulation.SgRbc.Counterparty, [nameof(SgRbcDerivativeChargeResult.DefaultFactor)],
                    $"{ClassText(row.CounterpartyClass)}: ");
            // Only maturities under one year are discounted; at one year or more, and whenever no
            // maturity was worked out, the factor is 1.
            double tdf = years < 1D ? SgRbcFactors.TimeDiscountFactor(years) : 1D;
            var tdfCell = b.Input("sg.d.tdf", "Time discount factor", tdf, ExplanationFormat.Factor,
                years < 1D ? "√(T ÷ 52), T the remaining weeks rounded up (4.3.1.3A)" : "One year or more to run: 1", Regulation.SgRbc.TimeDiscount);
            // With exposure 70, a 2% charge and a factor of 1 the charge is 70 × 0.02 × 1 = 1.4.
            charge = CanadaExplainerSupport.Derive(b, "sg.d.charge", "Counterparty default charge", row.DefaultCharge,
                "{0}*{1}*{2}", [exposure, factor, tdfCell], "Exposure × charge × time discount factor", "Counterparty default charge", ExplanationFormat.Amount,
                Regulation.SgRbc.DerivativeCounterparty, [nameof(SgRbcDerivativeChargeResult.DefaultCharge)]);
        }
        else
        {
            // The factor and charge cells are still written, so the same keys exist in both
            // branches.
            b.NotApplicable("sg.d.factor", "Counterparty default charge", "No charge.", ExplanationFormat.Percent, Regulation.SgRbc.Counterparty, [nameof(SgRbcDerivativeChargeResult.DefaultFactor)]);
            charge = b.Input("sg.d.charge", "Counterparty default charge", row.DefaultCharge, ExplanationFormat.Amount,
                "No charge", Regulation.SgRbc.Counterparty, null, "", null, [nameof(SgRbcDerivativeChargeResult.DefaultCharge)]);
        }
        // The group's result is the counterparty charge cell from whichever branch ran.
        b.GroupResult(charge);

        // The equity group is always added, whether or not the derivative has an equity position.
        b.Group("Equity investment risk (4.3.2.3)", "Equity derivatives: the notional equity position × the segment A stress with the MXWO counter-cyclical adjustment; a short position offsets segment A.");
        // Values within 1E-9 of zero count as no position; a non-zero delta or a non-zero loss
        // alone is enough to show the full trace.
        if (Math.Abs(row.EquityDelta) > 1E-9 || Math.Abs(row.EquityLoss) > 1E-9)
        {
            var delta = b.Input("sg.d.eq.delta", "Notional equity position", row.EquityDelta, ExplanationFormat.Amount,
                "Underlying delta exposure of the shared valuation", Regulation.SgRbc.EquityDerivatives, null, "", null, [nameof(SgRbcDerivativeChargeResult.EquityDelta)]);
            var @base = Factor(b, "sg.d.eq.base", "Stress of segment A", package, SgRbcFactors.EquitySegmentA(book),
                Regulation.SgRbc.Equity, ExplanationFormat.Percent);
            // The MXWO return may be missing from the inputs; it is passed through as is, and the
            // source text then reports an adjustment of 0.
            var mxwo = inputs.Item("MxwoYoyReturn");
            double cca = SgRbcFactors.Cca(book, "MXWO", mxwo);
            var ccaCell = b.Input("sg.d.eq.cca", "Counter-cyclical adjustment (MXWO)", cca, ExplanationFormat.Percent,
                mxwo is { } m ? $"MXWO rolling average year-on-year return {Pc(m)} (SGRBC tab, MxwoYoyReturn) against the Table 4D-IV thresholds" : "No MxwoYoyReturn on the SGRBC tab: 0",
                Regulation.SgRbc.Cca);
            // The stress is recomputed from the package's segment A factor plus the adjustment,
            // while the loss below takes the row's value: a 40% stress, a −5% adjustment and a
            // delta of 1,000 give 35% and 350.
            var stress = CanadaExplainerSupport.Derive(b, "sg.d.eq.stress", "Equity stress", FactorValue(package, SgRbcFactors.EquitySegmentA(book)) + cca,
                "{0}+{1}", [@base, ccaCell], "Segment A stress + counter-cyclical adjustment", "Equity stress", ExplanationFormat.Percent, Regulation.SgRbc.Equity);
            CanadaExplainerSupport.Derive(b, "sg.d.eq.loss", "Equity charge in segment A", row.EquityLoss,
                "{0}*{1}", [delta, stress], "Notional position × stress", "Equity charge in segment A", ExplanationFormat.Amount,
                Regulation.SgRbc.EquityDerivatives, [nameof(SgRbcDerivativeChargeResult.EquityLoss)]);
        }
        else
        {
            // Both cells are written with the row's values and a no-position note, keeping the
            // keys present when the trace is skipped.
            b.Input("sg.d.eq.delta", "Notional equity position", row.EquityDelta, ExplanationFormat.Amount, "No equity position (not an equity derivative, or a zero delta).", Regulation.SgRbc.EquityDerivatives, null, "", null, [nameof(SgRbcDerivativeChargeResult.EquityDelta)]);
            b.Input("sg.d.eq.loss", "Equity charge in segment A", row.EquityLoss, ExplanationFormat.Amount, "No equity position (not an equity derivative, or a zero delta).", Regulation.SgRbc.EquityDerivatives, null, "", null, [nameof(SgRbcDerivativeChargeResult.EquityLoss)]);
        }
        RateChanges(b, "sg.d.", row.InterestUpChange, row.InterestDownChange, "Change in the derivative's value");
        // A non-blank note on the row is raised as an issue on the section.
        if (!string.IsNullOrWhiteSpace(row.Note)) b.Issue(row.Note);
        Cover(b, typeof(SgRbcDerivativeChargeResult));
        // The headline is the counterparty default charge, not the equity charge.
        b.Headline(charge);
        return b.Build(null);
    }

    /// <summary>5.12 — counterparty default risk of a financing transaction (4.3.6.3).</summary>
    private static ExplanationSection FinancingSection(SgRbcSftChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        b.Summary($"SG RBC 2 counterparty default risk of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}), {PortfolioText(row.Fund, row.Portfolio)}.");

        // The group's description is the row's own note rather than fixed text.
        b.Group("Counterparty default risk (4.3.6, Appendix 4F)", row.Note);
        b.Text("sg.s.counterparty", "Counterparty", row.Counterparty, "Securities Financing tab");
        b.Text("sg.s.class", "Counterparty risk class", ClassText(row.CounterpartyClass), row.ClassSource, Regulation.SgRbc.Counterparty);
        b.Text("sg.s.portfolio", "Adjusted fund and portfolio", row.Fund + " — " + row.Portfolio,
            "SGRBC_Fund and SGRBC_MaPortfolio on the Securities Financing tab", Regulation.SgRbc.Portfolios);
        // Asset and liability values are shown for reference only; no formula below uses them, and
        // the gross exposure is taken as its own input.
        b.Input("sg.s.asset", "Asset value", row.AssetValue, ExplanationFormat.Amount, "Shared valuation", null, null, "", null, ["AssetValue"]);
        b.Input("sg.s.liability", "Liability value", row.LiabilityValue, ExplanationFormat.Amount, "Shared valuation", null, null, "", null, ["LiabilityValue"]);
        var gross = b.Input("sg.s.gross", "Gross counterparty exposure", row.GrossExposure, ExplanationFormat.Amount,
            "Shared valuation: cash or securities due from the counterparty, not below zero", Regulation.SgRbc.Counterparty, null, "", null, ["GrossExposure"]);
        var collateral = b.Input("sg.s.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            "SGRBC_Collateral (acceptable collateral after haircuts, Appendix 4F), else the collateral held after haircut plus what the insurer owes the counterparty under the transaction (the cash to repay under a repo)", Regulation.SgRbc.Counterparty, null, "", null, ["Collateral"]);
        // Gross 500 and collateral 450 give 50; collateral of 600 gives −100, floored to 0.
        var net = CanadaExplainerSupport.Derive(b, "sg.s.net", "Net exposure", row.NetExposure,
            "MAX(0,{0}-{1})", [gross, collateral], "Gross exposure − collateral, not below zero", "Net exposure",
            ExplanationFormat.Amount, Regulation.SgRbc.Counterparty, [nameof(SgRbcSftChargeResult.NetExposure)]);
        // Unlike derivatives, financing transactions always get a table factor row, with no
        // cleared branch and no time discount factor.
        var factor = FactorRow(b, "sg.s.factor", "Counterparty default charge", row.DefaultFactor, package,
            SgRbcFactors.DefaultFactor(book, row.CounterpartyClass),
            Regulation.SgRbc.Counterparty, [nameof(SgRbcSftChargeResult.DefaultFactor)],
            $"{ClassText(row.CounterpartyClass)}: ");
        // A net exposure of 50 at a 2% charge gives 1.
        var charge = CanadaExplainerSupport.Derive(b, "sg.s.charge", "Counterparty default charge", row.DefaultCharge,
            "{0}*{1}", [net, factor], "Net exposure × charge", "Counterparty default charge", ExplanationFormat.Amount,
            Regulation.SgRbc.Counterparty, [nameof(SgRbcSftChargeResult.DefaultCharge)]);
        // Both the group result and the headline are the same charge cell.
        b.GroupResult(charge);
        RateChanges(b, "sg.s.", row.InterestUpChange, row.InterestDownChange, "Change in the trade's value");
        Cover(b, typeof(SgRbcSftChargeResult));
        b.Headline(charge);
        // Built with no extra argument, as in the other two sections.
        return b.Build(null);
    }

    /// <summary>5.5 — notional fund result.</summary>
    private static ExplanationSection FundSection(SgRbcFundResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"SGRBC|fund|{row.Fund}", () => BuildFund(row, ctx));
}
