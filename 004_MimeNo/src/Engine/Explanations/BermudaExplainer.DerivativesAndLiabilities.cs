/*
 * Builds the step-by-step explanation of the Bermuda BSCR charges for a single derivative,
 * securities financing transaction or liability, using the result row already computed for it in
 * ctx.Results.BermudaBscr. Each section method follows the same order. It looks up the row and
 * returns a Missing section if there is none. It then writes a summary and a classification group
 * holding the base value, adds one group per charge module, and finishes with a subtotal or item
 * total used as the headline, plus an issue when the status is not Complete. The reference
 * returned for the base value is passed into later steps so their formulas can cite it. Shared
 * helpers such as InterestGroup, CurrencyGroup, AddRevaluationEvidence and ItemTotal render the
 * groups common to all three item types.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explanations for the Bermuda BSCR charges of derivatives, securities financing
/// transactions and liabilities.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The explained BMA charges of one derivative: credit spread, equity, interest
    /// rate, currency and concentration charges and its subtotal.
    /// </summary>
    private static ExplanationSection DerivativeSection(string id, ExplanationContext ctx)
    {
        // The whole Bermuda result is kept here, not just the derivative list, because
        // ConcentrationGroup needs it further down.
        var derivativeResults = ctx.Results.BermudaBscr;
        // Ids are matched with BermudaExplanationSupport.Same; if several rows match, only the
        // first is explained.
        var row = derivativeResults.Derivatives.FirstOrDefault(x => BermudaExplanationSupport.Same(x.DerivativeId, id));
        var builder = NewBuilder(ctx);
        if (row is null)
        {
            // Without a result row nothing else is built, so no groups appear for an id the engine
            // did not process.
            return Missing(builder, ctx, "Derivative", id);
        }

        // The input contract can be null; it is read only for the protection direction, and a null
        // contract is treated as protection bought.
        var contract = ctx.Run.Derivatives.FirstOrDefault(x => BermudaExplanationSupport.Same(x.Id, id));
        // Falls back to the id when the name is blank or whitespace, so the summary always names
        // the item.
        var representation = string.IsNullOrWhiteSpace(row.DerivativeName) ? row.DerivativeId : row.DerivativeName;
        builder.Summary($"{representation} ({row.DerivativeType}). Charges here are this derivative's own; the Bermuda BSCR results page combines them across the portfolio.");

        builder.Group("Classification and value", "Derivative type, BMA treatment and the value the stresses start from.");
        builder.Text("bscr.class.type", "Derivative type", row.DerivativeType, "Derivatives tab");
        builder.Text("bscr.class.mitigating", "Recognised as risk-mitigating", row.RiskMitigating ? "Yes (BMA item override)" : "No", "BMA item override on the BMA sheet; the Solvency II risk-mitigation flag is not used for Bermuda");
        // The rating step is added only when the row has a rating; unrated rows skip it here even
        // though the credit spread group below falls back to rating 8.
        if (row.BscrRating is { } derivativeRating)
        {
            builder.Text("bscr.class.rating", "BSCR rating", derivativeRating.ToString(CultureInfo.InvariantCulture), "Underlying credit quality step + 1 (8 when unrated), or a BMA item override");
        }

        builder.Text("bscr.class.status", "Calculation status", BermudaExplanationSupport.Status(row.Status));
        // baseRef is the label that later formulas cite, for example the equity loss "{0}-{1}" and
        // the interest rate group.
        var baseRef = builder.Input("bscr.base", "Base value", row.BaseValue, ExplanationFormat.Amount, "Balance-sheet value of the derivative (shared valuation, Derivatives tab), in " + builder.Currency, null, null, "", null, ["BaseValue"]);

        var fiRef = Regulation.Bscr.CreditDerivatives;
        builder.Group("Fixed income investment risk (C_fi) — credit spread", "Credit derivatives are revalued with the spread widened and narrowed; the larger loss is the charge.");
        // Three outcomes: not a credit derivative, a credit derivative whose revaluation failed
        // (charge is null), or the full widening and narrowing steps.
        if (!row.FixedIncomeApplicable)
        {
            builder.NotApplicable("bscr.cds.charge", FixedIncomeModule, "Not a credit derivative, so there is no credit spread charge.", ExplanationFormat.Amount, fiRef, ["FixedIncomeCharge"]);
        }
        else if (row.FixedIncomeCharge is null)
        {
            builder.NotApplicable("bscr.cds.charge", FixedIncomeModule, "Not calculated: the credit spread revaluation of this derivative failed.", ExplanationFormat.Amount, fiRef, ["FixedIncomeCharge"]);
        }
        else
        {
            // A missing rating becomes 8, and the result is clamped to 0..8 so it is a valid index
            // into CreditSpreadUpBps, which must hold at least nine entries; for example, a rating
            // of 11 is shown as 8.
            var rating = Math.Clamp(row.BscrRating ?? 8, 0, 8);
            // The comparison ignores case; any other text, or a missing contract, counts as
            // protection bought. The flag changes only the wording of the two loss steps, not the
            // figures, which come from the row.
            var sellProtection = contract is not null && contract.ProtectionDirection.Equals("Sell Protection", StringComparison.OrdinalIgnoreCase);
            builder.Input("bscr.cds.up.value", "Value after spread widening", row.CreditSpreadUpValue, ExplanationFormat.Amount, $"Revalued with the credit spread widened by {CreditSpreadUpBps[rating].ToString("0", CultureInfo.InvariantCulture)} bp (BSCR rating {rating.ToString(CultureInfo.InvariantCulture)}) on the BMA base curve", fiRef);
            // At rating 0 the spread is not narrowed, so the text changes while the value is still
            // taken from the row.
            builder.Input("bscr.cds.down.value", "Value after spread narrowing", row.CreditSpreadDownValue, ExplanationFormat.Amount, rating == 0 ? "Rating 0: the spread is not narrowed" : "Revalued with the credit spread reduced to 25% of its current level", fiRef);
            var upLoss = builder.Input("bscr.cds.up.loss", "Loss under spread widening", row.CreditSpreadUpContribution, ExplanationFormat.Amount, sellProtection ? "Value before the stress − value after widening (protection sold: signed)" : "Value before the stress − value after widening, not below zero (protection bought)", fiRef);
            var downLoss = builder.Input("bscr.cds.down.loss", "Loss under spread narrowing", row.CreditSpreadDownContribution, ExplanationFormat.Amount, sellProtection ? "Value before the stress − value after narrowing (protection sold: signed)" : "Value before the stress − value after narrowing, not below zero (protection bought)", fiRef);
            // The charge is the row's own value, shown as MAX(0, up loss, down loss); for example,
            // losses of 120 and −40 give 120, and two negative losses give 0.
            builder.Calc("bscr.cds.charge", "Fixed income charge (credit spread)", row.FixedIncomeCharge, "MAX(0,{0},{1})", [upLoss, downLoss], ExplanationFormat.Amount, "Larger of the two losses, not below zero", fiRef, null, "", null, ["FixedIncomeCharge"]);
            builder.Text("bscr.cds.binding", "Binding stress", BermudaExplanationSupport.Direction(row.CreditSpreadBindingDirection));
        }

        var eqRef = Regulation.Bscr.Equity;
        builder.Group("Equity investment risk (C_eq)", "Equity-like derivatives: loss when the underlying price falls by the prescribed equity shock.");
        // Four outcomes: not equity-like, revaluation failed, no equity factor (shown as a single
        // step), or the full loss calculation.
        if (!row.EquityApplicable)
        {
            builder.NotApplicable("bscr.eq.charge", EquityModule, "Not equity-like (the underlying is not equity, property, infrastructure or commodity), so there is no equity charge.", ExplanationFormat.Amount, eqRef, ["EquityCharge"]);
        }
        else if (row.EquityCharge is null)
        {
            builder.NotApplicable("bscr.eq.charge", EquityModule, "Not calculated: the equity revaluation of this derivative failed.", ExplanationFormat.Amount, eqRef, ["EquityCharge"]);
        }
        else if (row.EquityFactor is null)
        {
            // A charge exists but there is no factor, so there is nothing to multiply; the step
            // simply shows the row's charge.
            builder.Input("bscr.eq.charge", EquityModule, row.EquityCharge, ExplanationFormat.Amount, "No equity delta (for example zero notional or expired), so the equity charge is zero", eqRef, null, "", null, ["EquityCharge"]);
        }
        else
        {
            builder.Text("bscr.eq.category", "Equity category", row.EquityCategory, ClassificationSource(ctx, "Derivative", id, "underlying type and name on the Derivatives tab"));
            var shock = builder.Input("bscr.eq.factor", "Equity shock", row.EquityFactor, ExplanationFormat.Percent, "Prescribed factor for " + row.EquityCategory, eqRef);
            var exposure = builder.Input("bscr.eq.exposure", "Underlying exposure (delta)", row.UnderlyingExposure, ExplanationFormat.Amount, "Delta-equivalent underlying exposure from the derivative valuation");
            string lossLabel;
            // The contract revaluation path is used only when the row is flagged for it and a
            // stressed value exists; otherwise the loss is shown as delta exposure times the
            // shock.
            if (row.EquityUsesContractRevaluation && row.EquityStressedValue is not null)
            {
                var stressed = builder.Input("bscr.eq.stressed", "Value with the underlying price shocked", row.EquityStressedValue, ExplanationFormat.Amount, "Contract revalued with the underlying price reduced by the equity shock");
                // The loss is computed here from the row's values; for example, a base of 1,000
                // and a shocked value of 700 give 300. It is not checked against the row's
                // EquityCharge used below.
                lossLabel = builder.Calc("bscr.eq.loss", "Loss under the equity shock", row.BaseValue - row.EquityStressedValue.Value, "{0}-{1}", [baseRef, stressed], ExplanationFormat.Amount, "Base value − shocked value", eqRef);
            }
            else
            {
                // Delta approximation; for example, an exposure of 2,000 with a shock of 0.35
                // gives a loss of 700.
                lossLabel = builder.Calc("bscr.eq.loss", "Loss under the equity shock", row.UnderlyingExposure * row.EquityFactor.Value, "{0}*{1}", [exposure, shock], ExplanationFormat.Amount, "Underlying exposure × equity shock", eqRef);
            }

            // For a risk-mitigating derivative, a negative loss (a gain) stays as it is, for
            // example −50; otherwise it is floored, so MAX(0, −50) = 0.
            builder.Calc("bscr.eq.charge", EquityModule, row.EquityCharge, row.RiskMitigating ? "{0}" : "MAX(0,{0})", [lossLabel], ExplanationFormat.Amount, row.RiskMitigating ? "Loss (a gain is kept: recognised as risk-mitigating)" : "Loss, not below zero", eqRef, null, "", null, ["EquityCharge"]);
            EquityTypes(builder, row.EquityType1Charge, row.EquityType2Charge, row.EquityType3Charge, row.EquityType4Charge);
        }

        // The false flag marks a non-liability item; SftSection passes false too and
        // LiabilitySection passes true. The last argument is the portfolio note, which depends on
        // the risk-mitigating flag.
        InterestGroup(
            builder,
            baseRef,
            row.BaseValue,
            row.InterestBaseValue,
            row.InterestApplicable,
            row.InterestDownValue,
            row.InterestUpValue,
            row.InterestDownLoss,
            row.InterestUpLoss,
            row.InterestRateCharge,
            false,
            "Derivative revalued on the BMA downward-shock curves of its currencies",
            "Derivative revalued on the BMA upward-shock curves of its currencies",
            "Not calculated: complete BMA base, down and up curves are needed for every currency of this derivative (BMA curves on the BMA sheet), or its revaluation failed.",
            "Not interest-rate sensitive (not an interest rate, bond or credit derivative), so there is no interest rate charge.",
            row.RiskMitigating
                ? "In the portfolio total this derivative's signed losses are kept, so a gain offsets other items."
                : "In the portfolio total a gain on this derivative is not recognised (not risk-mitigating), so only losses count.");
        // The revaluation evidence starts from the interest base value when there is one,
        // otherwise from the balance-sheet base value.
        AddRevaluationEvidence(builder, ctx, row.InterestBaseValue ?? row.BaseValue);
        DerivativeCurrencyGroup(builder, row);
        ConcentrationGroup(builder, derivativeResults, "Derivative", row.DerivativeId, row.ConcentrationApplicable, row.ConcentrationCharge, row.ConcentrationExposure, row.ConcentrationEffectiveFactor);

        // SubtotalGroup may return null, in which case the headline falls back to the base value.
        var status = SubtotalGroup(builder, row.Status, row.DisplaySubtotal);
        builder.Headline(status ?? baseRef);
        // Any status other than Complete adds an issue, so a partial derivative is flagged even
        // though some of its charges are shown.
        if (row.Status != BermudaCalculationStatus.Complete)
        {
            builder.Issue("At least one Bermuda charge for this derivative could not be calculated; see the steps marked not available.");
        }

        return builder.Build();
    }

    /// <summary>
    /// Shows the derivative's gross FX sensitivity: not applicable when the charge is null, a
    /// single step when there are no components or too many, otherwise one step per currency
    /// followed by a sum.
    /// </summary>
    private static void DerivativeCurrencyGroup(ExplanationBuilder b, BermudaDerivativeChargeResult row)
    {
        var currencyRef = Regulation.Bscr.Currency;
        b.Group("Currency risk (C_currency)", "Each foreign-currency exposure × the BMA shock for that currency; currency capital is netted per currency on the Bermuda BSCR results page.");
        var components = row.CurrencyComponents;
        // A null charge ends the group early, with no table, whatever components are present.
        if (row.CurrencyCharge is null)
        {
            b.NotApplicable("bscr.fx.charge", "FX sensitivity (before netting)", "Not calculated for this derivative.", ExplanationFormat.Amount, currencyRef, ["CurrencyCharge"]);
            return;
        }

        // With no components the charge is shown as a plain input and no table is added.
        if (components.Count == 0)
        {
            b.Input("bscr.fx.charge", "FX sensitivity (before netting)", row.CurrencyCharge, ExplanationFormat.Amount, "No foreign-currency exposure in this derivative", currencyRef, null, "", null, ["CurrencyCharge"]);
            return;
        }
        else if (components.Count > MaxComponentSteps)
        {
            // Above MaxComponentSteps, one summary step replaces the per-currency steps; the table
            // below still lists every component.
            b.Input("bscr.fx.charge", "FX sensitivity (before netting)", row.CurrencyCharge, ExplanationFormat.Amount, $"Sum of |exposure| × shock over the {BermudaExplanationSupport.Count(components.Count)} currency exposures in the table", currencyRef, null, "", null, ["CurrencyCharge"]);
        }
        else
        {
            // Collects the label of each currency step so that the final Sum can refer to all of
            // them.
            var labels = new List<string>();
            for (var i = 0; i < components.Count; i++)
            {
                var component = components[i];
                var code = BermudaExplanationSupport.Code(component.Currency);
                // Step keys are numbered from 1, giving bscr.fx.part1, bscr.fx.part2 and so on, in
                // the order of the components list.
                var key = "bscr.fx.part" + (i + 1).ToString(CultureInfo.InvariantCulture);
                var exposure = b.Input(key + ".exposure", code + " exposure", component.Exposure, ExplanationFormat.Amount, "Signed " + code + " exposure of the derivative, converted to " + b.Currency);
                var shock = b.Input(key + ".shock", code + " shock", component.Shock, ExplanationFormat.Percent, ShockSource(code, b.Currency, component.Shock), currencyRef);
                // The sign of the exposure is dropped; for example, an exposure of −500 with a
                // shock of 0.25 gives a sensitivity of 125.
                labels.Add(b.Calc(key, code + " FX sensitivity", component.GrossSensitivity, "ABS({0})*{1}", [exposure, shock], ExplanationFormat.Amount, "|Exposure| × shock", currencyRef));
            }

            // The total shown is row.CurrencyCharge, not a sum recomputed here from the component
            // values.
            b.Sum("bscr.fx.charge", "FX sensitivity (before netting)", row.CurrencyCharge, labels, ExplanationFormat.Amount, "Sum over the derivative's currencies", currencyRef, "Line sensitivity only; the Bermuda BSCR results page nets exposures per currency.", ["CurrencyCharge"]);
        }

        // This table is reached from both the summary and the per-currency branches, because the
        // two early returns come before it.
        b.Table(BermudaExplanationSupport.Table(
            "Currency exposures",
            [
                new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Shock", ExplanationFormat.Percent),
                new ExplanationTableColumn("FX sensitivity", ExplanationFormat.Amount, b.Currency)
            ],
            components.Select(c => new object?[] { BermudaExplanationSupport.Code(c.Currency), c.Exposure, c.Shock, c.GrossSensitivity }),
            components.Count));
    }

    /// <summary>
    /// The explained BMA interest rate and currency charges of one securities
    /// financing transaction: base value, the interest rate charge from the BMA
    /// downward and upward stresses of its currency, and the currency charge.
    /// </summary>
    private static ExplanationSection SftSection(string id, ExplanationContext ctx)
    {
        // Same lookup pattern as for derivatives; the first matching transaction id wins.
        var row = ctx.Results.BermudaBscr.SecuritiesFinancingTransactions.FirstOrDefault(x => BermudaExplanationSupport.Same(x.TransactionId, id));
        var builder = NewBuilder(ctx);
        if (row is null)
        {
            return Missing(builder, ctx, "SFT", id);
        }

        var representation = string.IsNullOrWhiteSpace(row.TransactionName) ? row.TransactionId : row.TransactionName;
        builder.Summary($"{representation}: Bermuda BSCR interest rate and currency charges on the financing transaction. The Bermuda BSCR results page combines them across the portfolio.");

        builder.Group("Classification and value", "The transaction's value, from which the stresses start.");
        builder.Text("bscr.class.status", "Calculation status", BermudaExplanationSupport.Status(row.Status));
        var baseRef = builder.Input("bscr.base", "Base value", row.BaseValue, ExplanationFormat.Amount, "Balance-sheet value of the financing transaction (shared valuation, Securities financing tab), in " + builder.Currency, null, null, "", null, ["BaseValue"]);
        // No portfolio note is passed, so InterestGroup receives an empty string for it.
        InterestGroup(
            builder,
            baseRef,
            row.BaseValue,
            row.InterestBaseValue,
            row.InterestApplicable,
            row.InterestDownValue,
            row.InterestUpValue,
            row.InterestDownLoss,
            row.InterestUpLoss,
            row.InterestRateCharge,
            false,
            "Transaction revalued on the BMA downward-shock curve for " + BermudaExplanationSupport.Code(row.Currency),
            "Transaction revalued on the BMA upward-shock curve for " + BermudaExplanationSupport.Code(row.Currency),
            "Not calculated: complete BMA base, down and up curves for " + BermudaExplanationSupport.Code(row.Currency) + " are needed (BMA curves on the BMA sheet), or the revaluation failed.",
            "Not interest-rate sensitive.",
            string.Empty);
        // Evidence uses the same fallback as for derivatives: the interest base value first, then
        // the base value.
        AddRevaluationEvidence(builder, ctx, row.InterestBaseValue ?? row.BaseValue);
        // The liability note is added only for a strictly negative base value; for example, −200
        // gets the note and 0 does not.
        CurrencyGroup(builder, baseRef, row.CurrencyShock, row.CurrencyCharge, row.Currency, row.BaseValue < 0D ? "A negative value is treated as a liability in the currency netting on the Bermuda BSCR results page." : string.Empty);

        // The item total is named by the two charge fields; an SFT has no equity or concentration
        // charge.
        var status = ItemTotal(builder, ["InterestRateCharge", "CurrencyCharge"], row.Status);
        builder.Headline(status ?? baseRef);
        if (row.Status != BermudaCalculationStatus.Complete)
        {
            // Only the interest rate charge is named here, although the check is on the overall
            // status.
            builder.Issue("The interest rate charge for this transaction could not be calculated; see the steps marked not available.");
        }

        return builder.Build();
    }

    /// <summary>
    /// The explained BMA charges of one liability: equity charges stay blank for
    /// unit-linked, participating and option-bearing liabilities (not modelled),
    /// followed by the interest rate and currency charges. <paramref name="other"/>
    /// selects between liabilities and other liabilities.
    /// </summary>
    private static ExplanationSection LiabilitySection(string id, ExplanationContext ctx, bool other)
    {
        // Matching on IsOtherLiability as well as the id keeps a liability and an other liability
        // that share an id apart.
        var row = ctx.Results.BermudaBscr.Liabilities.FirstOrDefault(x => BermudaExplanationSupport.Same(x.LiabilityId, id) && x.IsOtherLiability == other);
        var builder = NewBuilder(ctx);
        // The module name is used only for the Missing section when no row is found.
        var module = other ? "OtherLiability" : "Liability";
        if (row is null)
        {
            return Missing(builder, ctx, module, id);
        }

        var representation = string.IsNullOrWhiteSpace(row.LiabilityName) ? row.LiabilityId : row.LiabilityName;
        // The kind is lower-cased for the sentence, while the classification step below shows it
        // unchanged.
        builder.Summary($"{representation} ({row.LiabilityKind.ToLowerInvariant()}): Bermuda BSCR market-risk charges on the liability. The Bermuda BSCR results page combines them across the portfolio.");

        builder.Group("Classification and value", "Liability kind and the value the stresses start from.");
        builder.Text("bscr.class.kind", "Liability kind", row.LiabilityKind);
        builder.Text("bscr.class.status", "Calculation status", BermudaExplanationSupport.Status(row.Status));
        // The input record is looked up only for other liabilities, so ordinary liabilities always
        // take the plain base value step.
        var otherLiability = other ? ctx.Run.OtherLiabilities.FirstOrDefault(x => BermudaExplanationSupport.Same(x.Id, id)) : null;
        string baseRef;
        // The amount × FX breakdown is shown only when the input record is found and a rate to the
        // reporting currency exists; otherwise the base value is a single input step.
        if (otherLiability is not null && FxConverter.TryRate(ctx.Run, otherLiability.Currency, ctx.Run.ReportingCurrency, out var baseRate))
        {
            var code = BermudaExplanationSupport.Code(otherLiability.Currency);
            var amountRef = builder.Input("bscr.base.amount", "Amount", otherLiability.Amount, ExplanationFormat.Amount, "Other liabilities tab: Amount", null, code);
            var rateRef = builder.Input("bscr.base.fx", "FX rate " + code + " to " + builder.Currency, baseRate, ExplanationFormat.Factor, "FX Rates tab");
            // The value displayed is row.BaseValue, with amount and rate as the formula's
            // references; for example, 1,000 at a rate of 1.10 would read 1,100.
            baseRef = BermudaExplanationSupport.CalcOrInput(
                builder,
                "bscr.base",
                "Base value",
                row.BaseValue,
                "{0}*{1}",
                [amountRef, rateRef],
                ExplanationFormat.Amount,
                "Amount × FX rate",
                "Other liabilities tab",
                null,
                ["BaseValue"]);
        }
        else
        {
            baseRef = builder.Input("bscr.base", other ? "Base value" : "Base value (best estimate liability)", row.BaseValue, ExplanationFormat.Amount, other ? "Other liability amount converted to " + builder.Currency : "Best estimate liability from the shared valuation (Liabilities tab), net of the reinsurers' share; the currency charge applies to it", null, null, "", null, ["BaseValue"]);
        }

        var equityRef = Regulation.Bscr.Equity;
        builder.Group("Equity investment risk (C_eq)", "Equity stress on liabilities whose value depends on equity markets.");
        // An applicable liability with a null charge is the unmodelled case and is marked not
        // available; a zero charge or a non-applicable liability falls through to the plain input.
        if (row.EquityApplicable && row.EquityCharge is null)
        {
            builder.NotApplicable("bscr.eq.charge", EquityModule, "Blank: the equity stress of unit-linked, participating or option-bearing liabilities is not modelled for Bermuda, so equity risk is incomplete.", ExplanationFormat.Amount, equityRef, ["EquityCharge"]);
        }
        else
        {
            builder.Input("bscr.eq.charge", EquityModule, row.EquityCharge, ExplanationFormat.Amount, row.EquityApplicable ? "Equity charge on the liability" : "Not equity-sensitive, so the equity charge is zero", equityRef, null, "", null, ["EquityCharge"]);
        }

        // The true flag marks a liability, in contrast to the false passed for derivatives and
        // SFTs. The texts differ because other liabilities are valued from projected run-off
        // cashflows, while ordinary liabilities are revalued directly.
        InterestGroup(
            builder,
            baseRef,
            row.BaseValue,
            row.InterestBaseValue,
            row.InterestApplicable,
            row.InterestDownValue,
            row.InterestUpValue,
            row.InterestDownLoss,
            row.InterestUpLoss,
            row.InterestRateCharge,
            true,
            other
                ? "Run-off cashflows of this liability discounted on the BMA downward-shock curve for " + BermudaExplanationSupport.Code(row.Currency) + ", scaled to the carrying amount"
                : "Liability revalued on the BMA downward-shock curve for " + BermudaExplanationSupport.Code(row.Currency),
            other
                ? "Run-off cashflows of this liability discounted on the BMA upward-shock curve for " + BermudaExplanationSupport.Code(row.Currency) + ", scaled to the carrying amount"
                : "Liability revalued on the BMA upward-shock curve for " + BermudaExplanationSupport.Code(row.Currency),
            other
                ? "Not calculated: the liability has no projectable run-off (maturity, coupon or run-off rate) or complete BMA curves for " + BermudaExplanationSupport.Code(row.Currency) + " are missing."
                : "Not calculated: complete BMA base, down and up curves for " + BermudaExplanationSupport.Code(row.Currency) + " are needed (BMA curves on the BMA sheet), or the revaluation failed.",
            "Not interest-rate sensitive (no maturity, coupon, run-off or financial-debt category), so the interest rate charge is zero.",
            string.Empty);
        AddRevaluationEvidence(builder, ctx, row.InterestBaseValue ?? row.BaseValue);
        // No extra note is passed here, unlike the negative-value note for SFTs.
        CurrencyGroup(builder, baseRef, row.CurrencyShock, row.CurrencyCharge, row.Currency);

        // Insurance links are added only for ordinary liabilities, never for other liabilities.
        if (!other)
        {
            InsuranceLinks(builder, ctx, row.LiabilityId);
        }

        // The item total covers equity, interest rate and currency charges, so a blank equity
        // charge affects the status shown here.
        var status = ItemTotal(builder, ["EquityCharge", "InterestRateCharge", "CurrencyCharge"], row.Status);
        builder.Headline(status ?? baseRef);
        if (row.Status != BermudaCalculationStatus.Complete)
        {
            builder.Issue("At least one Bermuda charge for this liability could not be calculated; see the steps marked not available.");
        }

        return builder.Build();
    }
}
