/*
 * Builds the explanation pages for one derivative and for one securities financing transaction.
 * Each page writes inputs and derived steps into an ExplanationBuilder under string keys, and each
 * risk group ends with the key of its charge. Later formulas refer to those keys, so a key has to
 * be written before any formula names it. The amounts shown come from the engine's per-item
 * breakdown rows or the item's result, and the formula beside each amount shows how it follows
 * from earlier steps. The risk charges are then combined into a standalone market charge, which
 * becomes the headline and the summary figure.
 */
namespace MimeNo.Engine.Explanations;

using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;
using static MimeNo.Engine.Explanations.Regulation;

public sealed partial class AlvirioExplainer
{
    /// <summary>
    /// Builds the explanation page for one derivative. The order of steps matters: later formulas
    /// refer to keys such as "alvirio.d.value", which must already exist in the builder.
    /// </summary>
    private static ExplanationSection DerivativeSection(
        DerivativeInput input, DerivativeResult result, ExplanationContext context)
    {
        // The engine's component rows for this derivative; steps below look up rows by Key
        // ("Interest", "FX") or through Capital by component name, and a missing row makes the
        // reported amount null or falls back as written at each use.
        var rows = context.Engine.DerivativeScrBreakdown(context.Run, input, result);
        var b = NewBuilder(context);

        // This opening group only lists the item, so unlike the risk groups below it is not closed
        // with GroupResult.
        b.Group("Item and value", "Derivatives are revalued under each stress; a loss is a fall in value.");
        b.Text("alvirio.d.type", "Derivative type", input.DerivativeType,
            "Derivatives tab: type", null);
        b.Text("alvirio.d.cic", "Regulatory category", Plain(input.RegulatoryCicLabel),
            "Derivative type mapped to its CIC category");
        // Every loss formula and every percent step in this section uses "alvirio.d.value" as its
        // first argument, so it must be written here before any of them.
        b.Input("alvirio.d.value", "Market value in reporting currency", result.BaseValue,
            ExplanationFormat.Amount, "Valuation: contract value (see the Valuation section)",
            Valuation.MarketValue);

        // ----- interest rate risk --------------------------------------------
        b.Group("Interest rate risk",
            "The contract is revalued with the shocked curves; the charge is the larger loss (Art 165–167).");
        // FirstOrDefault yields null when the engine produced no interest row; the up and down
        // loss steps then carry null, and the charge falls back to result.InterestScr.
        var irRow = rows.FirstOrDefault(x => x.Key == "Interest");
        var irUpValue = b.Input("alvirio.d.ir.upvalue", "Value after the upward shock", result.InterestUpValue,
            ExplanationFormat.Amount, "Contract cashflows projected and discounted with the upward-shocked curves", Alvirio.InterestUp);
        var irDownValue = b.Input("alvirio.d.ir.downvalue", "Value after the downward shock", result.InterestDownValue,
            ExplanationFormat.Amount, "Contract cashflows projected and discounted with the downward-shocked curves", Alvirio.InterestDown);
        // {0} is the contract value and {1} the value after the shock, so a value of 1,000 falling
        // to 940 gives a loss of 60, while a rise to 1,050 gives 0 rather than −50.
        var irUp = Derive(b, "alvirio.d.ir.up", "Loss under the upward shock", irRow?.UpLoss,
            "MAX(0,{0}-{1})", new[] { "alvirio.d.value", irUpValue }, ExplanationFormat.Amount,
            "Value − value after the shock, not below zero", "Up loss of this derivative",
            Alvirio.InterestUp, new[] { "ScrInterestUpLoss" });
        var irDown = Derive(b, "alvirio.d.ir.down", "Loss under the downward shock", irRow?.DownLoss,
            "MAX(0,{0}-{1})", new[] { "alvirio.d.value", irDownValue }, ExplanationFormat.Amount,
            "Value − value after the shock, not below zero", "Down loss of this derivative",
            Alvirio.InterestDown, new[] { "ScrInterestDownLoss" });
        // The charge is the larger of the two loss keys; with an up loss of 60 and a down loss of
        // 0 it is 60, and BindingDirection supplies the words for which shock binds.
        var irKey = Derive(b, "alvirio.d.ir", "Interest rate charge", irRow?.Capital ?? result.InterestScr,
            "MAX({0},{1})", new[] { irUp, irDown }, ExplanationFormat.Amount,
            "Larger of the up and down losses", "Interest rate charge of this derivative", Alvirio.Interest,
            new[] { "ScrInterest", "Interest" },
            "The " + DirectionWords(result.BindingDirection) + " shock binds. A hedge gain offsets losses of other items in the portfolio charge.");
        // Expresses the interest charge relative to the absolute contract value, so a
        // negative-valued contract still gives a percentage with the charge's sign.
        PercentStep(b, "alvirio.d.ir.pct", "Interest rate charge as % of |value|", irKey,
            "alvirio.d.value", "value", new[] { "ScrInterestPercent", "InterestPercent" });
        b.GroupResult(irKey);

        // ----- currency risk ---------------------------------------------------
        b.Group("Currency risk",
            "Gross loss under a 25% move of each foreign currency leg, before the portfolio nets positions by currency (Art 188).");
        var fxRow = rows.FirstOrDefault(x => x.Key == "FX");
        // The stress value is read through Scalar under the "FxStress" name and is the multiplier
        // in the gross currency charge below.
        var fxStress = b.Input("alvirio.d.fx.stress", "Currency stress", Scalar(context, "FxStress", 0.25),
            ExplanationFormat.Percent, FxStressSource, Alvirio.Currency);
        // Legs in the reporting currency are skipped, the rest are grouped by currency code
        // ignoring case, and each group is netted before taking the absolute value; USD legs of
        // +300 and −120 give one source of 180.
        var exposureSources = result.CurrencyExposures
            .Where(x => !Same(x.Currency, context.Run.ReportingCurrency))
            .GroupBy(x => Code(x.Currency), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Clip($"|Net {g.Key} leg value|", MaxSumItems),
                          Math.Abs(g.Sum(x => x.BaseCurrencyExposure))))
            .ToList();
        // The gross exposure is the sum of those per-currency absolute amounts, shown next to the
        // engine's BaseExposure for the FX row, which is null when that row is missing.
        var fxExposure = SumItems(b, "alvirio.d.fx.exposure", "Gross foreign-currency exposure",
            fxRow?.BaseExposure, exposureSources,
            "Absolute sum of the discounted leg values in that currency (reporting currency)", "Sum over foreign currencies",
            Alvirio.Currency, null, "", "Items included");
        // With exposure 180 and stress 0.25 the formula gives 45; when there is no FX row the
        // reported amount is 0.
        var fxKey = Derive(b, "alvirio.d.fx", "Currency charge (gross)", fxRow?.Capital ?? 0,
            "{0}*{1}", new[] { fxExposure, fxStress }, ExplanationFormat.Amount,
            "Exposure × currency stress", "Gross currency charge of this derivative", Alvirio.Currency,
            new[] { "ScrFx", "FX" },
            "Gross item amount: the portfolio charge nets derivative legs against assets and liabilities by currency.");
        PercentStep(b, "alvirio.d.fx.pct", "Currency charge as % of |value|", fxKey,
            "alvirio.d.value", "value", new[] { "ScrFxPercent", "FXPercent" });
        // The table is added only when legs exist; it lists every leg unnetted, including
        // reporting-currency legs, and stops after MaxTableRows rows.
        if (result.CurrencyExposures.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Leg values by currency",
                Columns = new[]
                {
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text, ""),
                    new ExplanationTableColumn("Discounted value", ExplanationFormat.Amount, b.Currency)
                },
                Rows = result.CurrencyExposures.Take(MaxTableRows)
                    .Select(x => TableRow(Code(x.Currency), x.BaseCurrencyExposure)).ToList()
            });
        }
        b.GroupResult(fxKey);

        // ----- derivative-specific additions ----------------------------------
        var spread = AddCreditDerivativeSpread(b, input, result, rows, "alvirio.d.value");
        // Returns the equity, property and underlying spread charge keys; the underlying spread
        // key is empty when no such charge was built.
        var ustress = AddUnderlyingStresses(b, input, result, rows, "alvirio.d.value");
        // Each charge key is paired with its index in the market correlation matrix: 0 interest, 1
        // equity, 2 property, 3 spread, 4 currency. The spread slot takes the Article 179 key for
        // credit derivatives or when no underlying spread charge exists, otherwise the underlying
        // spread key.
        var diversificationArgs = new List<(string, int)>
        {
            (irKey, 0),
            (ustress.EquityKey, 1),
            (ustress.PropertyKey, 2),
            (input.IsCreditDerivative || ustress.UnderlyingSpreadKey.Length == 0
                ? spread : ustress.UnderlyingSpreadKey, 3),
            (fxKey, 4)
        };

        // ----- standalone market charge ----------------------------------------
        b.Group("Standalone market charge",
            "The derivative's charges combined with the market correlation matrix (Art 164).");
        // The combined charge is shown against the engine's standalone market amount for the same
        // rows and binding direction.
        var markets = AddStandalone(b, "alvirio.d.market", context, result.BindingDirection,
            diversificationArgs,
            context.Engine.StandaloneMarketScr(context.Run, rows, result.BindingDirection),
            new[] { "ScrStandaloneMarket", "StandaloneMarket" });
        // Percent steps only reference keys, so this one must follow the standalone step that
        // writes "markets".
        PercentStep(b, "alvirio.d.market.pct", "Standalone market charge as % of |value|", markets,
            "alvirio.d.value", "value", new[] { "ScrStandaloneMarketPercent", "StandaloneMarketPercent" });

        // ----- counterparty risk of the contract (per counterparty) ------------
        AddDerivativeCounterparty(b, input, context);

        // The headline points at the standalone charge, and the summary reads its value back from
        // the builder, printing 0 if none is found.
        b.Headline(markets);
        b.Summary($"Standalone Solvency II market charge of this derivative: {Money(ValueOf(b, markets) ?? 0)} {b.Currency}. "
                  + "Counterparty default risk of derivatives is calculated by counterparty in the counterparty module (Art 189–202).");
        return b.Build();
    }

    /// <summary>
    /// Counterparty default risk of the contract: the exposure of the counterparty whose contracts
    /// include this derivative (by its id), with its formula factors.
    /// </summary>
    private static void AddDerivativeCounterparty(
        ExplanationBuilder b, DerivativeInput input, ExplanationContext context)
    {
        // The counterparty results list may be absent, which gives null; otherwise the first
        // exposure whose contract ids contain this derivative's id, ignoring case, is used even if
        // several match.
        var exposure = context.Results.AlvirioDerivativeCounterparty?.FirstOrDefault(
            x => x.DerivativeIds.Contains(input.Id, StringComparer.OrdinalIgnoreCase));
        if (exposure is null)
        {
            // With no matching exposure the counterparty group is left out entirely, and the
            // section ends with the market charge.
            return;
        }

        b.Group("Counterparty default risk",
            "The counterparty's contracts form a type 1 exposure of the counterparty module (Art 189, 192).");
        // The source text names every contract in the exposure, not just this derivative, because
        // the amounts below are for the whole counterparty.
        b.Text("alvirio.d.cp.name", "Counterparty", exposure.Counterparty,
            "Derivatives tab: counterparty; contracts " + string.Join(", ", exposure.DerivativeIds));
        b.Input("alvirio.d.cp.value", "Value of the counterparty's contracts",
            exposure.DerivativeValue, ExplanationFormat.Amount, "Sum of the contracts' values (Art 75)");
        // The risk-mitigating effect is the fall in market SCR that the counterparty's contracts
        // bring, floored at zero as the source text states.
        b.Input("alvirio.d.cp.rm", "Risk-mitigating effect (RM_fin)", exposure.RiskMitigatingEffect,
            ExplanationFormat.Amount,
            "Market SCR without the netting set's contracts − market SCR, not below zero",
            Alvirio.CounterpartyRiskMitigation);
        b.Input("alvirio.d.cp.collateral", "Collateral held", exposure.CollateralValue,
            ExplanationFormat.Amount, "ALVIRIO_CollateralValue, else ICS_CollateralValueBase");
        // The loss-given-default source is the exposure's netting set description rather than a
        // fixed text.
        b.Input("alvirio.d.cp.lgd", "Loss-given-default", exposure.LossGivenDefault, ExplanationFormat.Amount,
            exposure.NettingSets, Alvirio.CounterpartyLgd);
        // The source combines the credit quality with where that quality came from, so the reader
        // can see which rating fed the probability.
        b.Input("alvirio.d.cp.pd", "Probability of default", exposure.ProbabilityOfDefault,
            ExplanationFormat.Percent, $"{exposure.CreditQuality} ({exposure.CreditQualitySource})", Alvirio.CounterpartyPd);
    }

    /// <summary>
    /// Article 179 spread charge of a credit derivative: gross losses under the reference-spread widening
    /// and a 75% spread tightening, the higher one being the charge.
    /// </summary>
    private static string AddCreditDerivativeSpread(
        ExplanationBuilder b,
        DerivativeInput input,
        DerivativeResult result,
        IReadOnlyList<ItemScrComponentRow> rows,
        string mtmKey)
    {
        // The group is written for every derivative, so the spread keys and their cell names exist
        // whether or not the contract is a credit derivative.
        b.Group("Credit derivative spread risk",
            "Higher of the losses under an absolute spread widening and a 75% relative spread tightening (Art 179).");
        // For other derivatives, zero inputs stand in under the same keys and cell names that the
        // credit case writes, and the percent step is marked not applicable instead of dividing a
        // zero charge.
        if (!input.IsCreditDerivative)
        {
            b.Input("alvirio.d.cds.up", "Loss under the spread widening", 0, ExplanationFormat.Amount,
                "Not a credit derivative: no Article 179 charge", Alvirio.SpreadCreditDerivatives,
                null, "", null, new[] { "ScrCdsSpreadUpLoss" });
            b.Input("alvirio.d.cds.down", "Loss under the spread tightening", 0, ExplanationFormat.Amount,
                "Not a credit derivative: no Article 179 charge", Alvirio.SpreadCreditDerivatives,
                null, "", null, new[] { "ScrCdsSpreadDownLoss" });
            var na = b.Input("alvirio.d.cds", "Credit derivative spread charge", 0, ExplanationFormat.Amount,
                "Not a credit derivative: no Article 179 charge", Alvirio.SpreadCreditDerivatives,
                null, "", null, new[] { "ScrCdsSpread", "Spread" });
            b.NotApplicable("alvirio.d.cds.pct", "Credit derivative spread charge as % of |value|",
                "Not a credit derivative.", ExplanationFormat.Percent, null, new[]
                {
                    "ScrCdsSpreadPercent",
                    "SpreadPercent"
                });
            // Returns the zero charge key; the caller uses it in the spread slot when the
            // underlying spread key is empty.
            return na;
        }

        // Both revalued amounts are written as inputs first, because the two loss formulas below
        // name these keys.
        var wideKey = b.Input("alvirio.d.cds.widenvalue", "Value after the spread widening", result.CreditSpreadWideningValue,
            ExplanationFormat.Amount,
            "Contract revalued with the reference spreads widened by the Article 179 amount", Alvirio.SpreadCreditDerivatives);
        var tightenKey = b.Input("alvirio.d.cds.tightenvalue", "Value after the spread tightening", result.CreditSpreadTighteningValue,
            ExplanationFormat.Amount,
            "Contract revalued with the reference spreads reduced by 75%", Alvirio.SpreadCreditDerivatives);
        // With a value of 200 and 170 after widening, the widening loss is 30; a tightening value
        // of 215 gives a tightening loss of 0, so the charge is 30.
        var widenLoss = Derive(b, "alvirio.d.cds.up", "Loss under the spread widening", result.CreditSpreadWideningLoss,
            "MAX(0,{0}-{1})", new[] { mtmKey, wideKey }, ExplanationFormat.Amount,
            "Value − value after widening, not below zero", "Widening loss of this credit derivative",
            Alvirio.SpreadCreditDerivatives, new[] { "ScrCdsSpreadUpLoss" });
        var tightenLoss = Derive(b, "alvirio.d.cds.down", "Loss under the spread tightening", result.CreditSpreadTighteningLoss,
            "MAX(0,{0}-{1})", new[] { mtmKey, tightenKey }, ExplanationFormat.Amount,
            "Value − value after tightening, not below zero", "Tightening loss of this credit derivative",
            Alvirio.SpreadCreditDerivatives, new[] { "ScrCdsSpreadDownLoss" });
        // The engine's reported spread charge for this item, used as the shown amount whether the
        // charge is exempt or derived.
        var capital = Capital(rows, "Spread");
        string charge;
        // An "Exempt" binding direction, matched ignoring case, shows the charge as a plain input
        // with no formula; the flag picks the Article 179(3) wording over the Article 180 wording.
        if (string.Equals(result.CreditSpreadBindingDirection, "Exempt", StringComparison.OrdinalIgnoreCase))
        {
            charge = b.Input("alvirio.d.cds", "Credit derivative spread charge",
                capital, ExplanationFormat.Amount,
                result.CreditSpreadRiskMitigationExempt
                    ? "Nil: held as part of a risk-mitigation policy with immaterial basis risk (Art 179(3))"
                    : "Nil: the reference exposures are exempt bonds or loans (Art 180)",
                Alvirio.SpreadCreditDerivatives, null, "", null, new[] { "ScrCdsSpread", "Spread" });
        }
        else
        {
            // Otherwise the charge is the larger of the two loss keys, shown against the engine's
            // spread amount.
            charge = Derive(b, "alvirio.d.cds", "Credit derivative spread charge", capital,
                "MAX({0},{1})", new[] { widenLoss, tightenLoss }, ExplanationFormat.Amount,
                "Larger of the widening and tightening losses", "Credit derivative spread charge",
                Alvirio.SpreadCreditDerivatives, new[] { "ScrCdsSpread", "Spread" },
                "Added to the portfolio spread charge (Art 175).");
        }

        // Runs on whichever key was chosen above, so exempt and derived charges both get a
        // percentage.
        PercentStep(b, "alvirio.d.cds.pct", "Credit derivative spread charge as % of |value|", charge,
            mtmKey, "value", new[] { "ScrCdsSpreadPercent", "SpreadPercent" });
        b.GroupResult(charge);
        return charge;
    }

    /// <summary>
    /// Records signed stressed losses for the equity, property and underlying spread stresses and
    /// derives floored charges from them; the returned keys feed the correlation slots 1, 2 and 3
    /// in the caller.
    /// </summary>
    private static (string EquityKey, string PropertyKey, string UnderlyingSpreadKey) AddUnderlyingStresses(
        ExplanationBuilder b,
        DerivativeInput input,
        DerivativeResult result,
        IReadOnlyList<ItemScrComponentRow> rows,
        string mtmKey)
    {
        b.Group("Equity, property and underlying spread stresses",
            "Contract revalued under the equity (Art 169), property (Art 174) and underlying spread stresses; a negative loss is a hedge gain.");
        // For contracts without a broader underlying, the loss goes in directly as an input with
        // no stressed value. Otherwise the stressed value is written under key + ".value" and the
        // loss is derived as value minus stressed value without a floor; 500 rising to 520 under
        // the stress gives −20, a hedge gain.
        string Signed(string key, string label, double stressedValue, double loss, string cell, string what, RegulationReference reference)
        {
            if (!input.IsBroaderDerivative)
            {
                return b.Input(key, label, loss, ExplanationFormat.Amount,
                    "No " + what + " underlying: value unchanged by the " + what + " stress", reference,
                    null, "", null, new[] { cell });
            }

            var stressedKey = b.Input(key + ".value", Clip("Value after the " + what + " stress", MaxSumItems),
                stressedValue, ExplanationFormat.Amount,
                "Contract revalued with its underlying under the " + what + " stress", reference);
            return Derive(b, key, label, loss, "{0}-{1}", new[] { mtmKey, stressedKey }, ExplanationFormat.Amount,
                "Value − value after the stress (can be negative)", "Signed " + what + " loss of this derivative",
                reference, new[] { cell },
                "A negative amount is a hedge gain used only in the portfolio total.");
        }

        // The type 2 flag changes only the label and wording; the key and cell name stay the same.
        var equityKey = Signed("alvirio.d.eq.signed", result.EquityStressIsType2 ? "Signed type 2 equity loss" : "Signed equity loss",
            result.EquityStressValue, result.EquityStressLoss, "ScrEquitySignedLoss",
            result.EquityStressIsType2 ? "type 2 equity" : "equity", Alvirio.EquityStandard);
        var propertyKey = Signed("alvirio.d.pr.signed", "Signed property loss", result.PropertyStressValue,
            result.PropertyStressLoss, "ScrPropertySignedLoss", "property", Alvirio.Property);
        var spreadKey = Signed("alvirio.d.us.signed", "Signed underlying spread loss", result.UnderlyingSpreadWideningValue,
            result.UnderlyingSpreadWideningLoss, "ScrUnderlyingSpreadSignedLoss", "spread", Alvirio.Spread);

        // Operational equity charge (floored at zero) and property charge from the engine's component charges.
        var equityCapital = Capital(rows, "Equity");
        // The MAX(0,{0}) formula is used only when the contract has a broader underlying and its
        // equity loss exceeds 1e-10 in size, so tiny residues count as no loss; a signed loss of
        // −20 shows 0 and one of 35 shows 35. In every case the shown amount is the engine's
        // Equity component.
        var equity = Derive(b, "alvirio.d.eq", "Equity charge", equityCapital,
            input.IsBroaderDerivative && Math.Abs(result.EquityStressLoss) > 1e-10 ? "MAX(0,{0})" : "0",
            input.IsBroaderDerivative && Math.Abs(result.EquityStressLoss) > 1e-10 ? new[] { equityKey } : Array.Empty<string>(),
            ExplanationFormat.Amount,
            input.IsBroaderDerivative && Math.Abs(result.EquityStressLoss) > 1e-10 ? "Signed loss, not below zero"
                : "No equity stress loss",
            $"Equity charge of this derivative", Alvirio.Equity);
        var propertyCapital = Capital(rows, "Property");
        // Follows the same rule as the equity charge, using the property loss and the engine's
        // Property component.
        var property = Derive(b, "alvirio.d.pr", "Property charge", propertyCapital,
            input.IsBroaderDerivative && Math.Abs(result.PropertyStressLoss) > 1e-10 ? "MAX(0,{0})" : "0",
            input.IsBroaderDerivative && Math.Abs(result.PropertyStressLoss) > 1e-10 ? new[] { propertyKey } : Array.Empty<string>(),
            ExplanationFormat.Amount,
            input.IsBroaderDerivative && Math.Abs(result.PropertyStressLoss) > 1e-10 ? "Signed loss, not below zero"
                : "No property stress loss",
            "Property charge of this derivative", Alvirio.Property);

        // Stays empty unless the contract has a broader underlying, is not a credit derivative and
        // has a non-negligible underlying spread loss; the caller treats the empty key as "use the
        // Article 179 key instead".
        string underlying = "";
        if (input.IsBroaderDerivative && !input.IsCreditDerivative && Math.Abs(result.UnderlyingSpreadWideningLoss) > 1e-10)
        {
            // This reads the same "Spread" component as the credit derivative charge; the two
            // cases never apply to the same contract because credit derivatives are excluded here.
            underlying = Derive(b, "alvirio.d.us", "Underlying spread charge", Capital(rows, "Spread"),
                "MAX(0,{0})", new[] { spreadKey }, ExplanationFormat.Amount,
                "Signed loss, not below zero", "Underlying spread charge of this derivative", Alvirio.Spread);
        }

        return (equity, property, underlying);
    }

    /// <summary>
    /// Builds the page for a securities financing transaction: interest and currency charges on the
    /// financing cashflows, the counterparty group, and a standalone market charge from only those
    /// two risks.
    /// </summary>
    private static ExplanationSection SftSection(
        SecuritiesFinancingTransactionInput input,
        SecuritiesFinancingTransactionResult result,
        ExplanationContext context)
    {
        var rows = context.Engine.SecuritiesFinancingTransactionScrBreakdown(context.Run, input, result);
        var b = NewBuilder(context);

        b.Group("Item and value", "The financing cashflows are revalued; the securities transferred keep their own market risk.");
        b.Text("alvirio.s.type", "Transaction type", input.TransactionType, "Securities financing tab: type");
        // The value is signed, so a negative amount is possible; the currency charge takes its
        // absolute value and the percent steps divide by its absolute value.
        b.Input("alvirio.s.value", "Signed value in reporting currency", result.BaseValue, ExplanationFormat.Amount,
            "Valuation: financing cashflows discounted, adjusted to the carrying value when supplied (see the Valuation section)",
            Valuation.MarketValue);

        b.Group("Interest rate risk",
            "Financing cashflows revalued with the shocked curves; the charge is the larger loss (Art 165–167).");
        var irUpValue = b.Input("alvirio.s.ir.upvalue", "Value after the upward shock", result.InterestUpValue,
            ExplanationFormat.Amount, "Financing cashflows projected and discounted with the upward-shocked curves", Alvirio.InterestUp);
        var irDownValue = b.Input("alvirio.s.ir.downvalue", "Value after the downward shock", result.InterestDownValue,
            ExplanationFormat.Amount, "Financing cashflows projected and discounted with the downward-shocked curves", Alvirio.InterestDown);
        // The losses and the charge come straight from the transaction result, not from the
        // breakdown rows as in the derivative section.
        var irUp = Derive(b, "alvirio.s.ir.up", "Loss under the upward shock", result.InterestUpLoss,
            "MAX(0,{0}-{1})", new[] { "alvirio.s.value", irUpValue }, ExplanationFormat.Amount,
            "Value − value after the shock, not below zero", "Up loss of this transaction",
            Alvirio.InterestUp, new[] { "ScrInterestUpLoss" });
        var irDown = Derive(b, "alvirio.s.ir.down", "Loss under the downward shock", result.InterestDownLoss,
            "MAX(0,{0}-{1})", new[] { "alvirio.s.value", irDownValue }, ExplanationFormat.Amount,
            "Value − value after the shock, not below zero", "Down loss of this transaction",
            Alvirio.InterestDown, new[] { "ScrInterestDownLoss" });
        // The charge is the larger of the two loss keys; the note names the binding shock from
        // BindingDirection.
        var irKey = Derive(b, "alvirio.s.ir", "Interest rate charge", result.InterestScr,
            "MAX({0},{1})", new[] { irUp, irDown }, ExplanationFormat.Amount,
            "Larger of the up and down losses", "Interest rate charge of this transaction",
            Alvirio.Interest, new[] { "ScrInterest", "Interest" },
            "The " + DirectionWords(result.BindingDirection) + " shock binds.");
        PercentStep(b, "alvirio.s.ir.pct", "Interest rate charge as % of |value|", irKey,
            "alvirio.s.value", "value", new[] { "ScrInterestPercent", "InterestPercent" });
        b.GroupResult(irKey);

        b.Group("Currency risk",
            "Gross loss under a 25% currency move of the financing balance, before netting (Art 188).");
        var fxStress = b.Input("alvirio.s.fx.stress", "Currency stress", Scalar(context, "FxStress", 0.25),
            ExplanationFormat.Percent, FxStressSource, Alvirio.Currency);
        var fxCapital = Capital(rows, "FX");
        // A transaction in the reporting currency gets the engine's FX amount as a plain input
        // with no formula. Any other currency derives |value| × stress, so a value of −400 with
        // stress 0.25 gives 100.
        var fxKey = Same(input.Currency, context.Run.ReportingCurrency)
            ? b.Input("alvirio.s.fx", "Currency charge (gross)", fxCapital, ExplanationFormat.Amount,
                "In the reporting currency " + b.Currency + ": no currency risk", Alvirio.Currency,
                null, "", null, new[] { "ScrFx", "FX" })
            : Derive(b, "alvirio.s.fx", "Currency charge (gross)", fxCapital,
                "ABS({0})*{1}", new[] { "alvirio.s.value", fxStress }, ExplanationFormat.Amount,
                "|Value| × currency stress", "Gross currency charge of this transaction",
                Alvirio.Currency, new[] { "ScrFx", "FX" });
        PercentStep(b, "alvirio.s.fx.pct", "Currency charge as % of |value|", fxKey,
            "alvirio.s.value", "value", new[] { "ScrFxPercent", "FXPercent" });
        b.GroupResult(fxKey);

        // The counterparty group comes before the market group. It refers to "alvirio.s.value", which
        // was written in the first group.
        AddSftCounterparty(b, input, result, context, "alvirio.s.value");

        b.Group("Standalone market charge",
            "Interest and currency charges combined with the market correlation matrix (Art 164).");
        // Only the interest slot 0 and the currency slot 4 are filled, and no cell names are
        // passed for the combined charge.
        var markets = AddStandalone(b, "alvirio.s.market", context, result.BindingDirection,
            new[] { (irKey, 0), (fxKey, 4) },
            context.Engine.StandaloneMarketScr(context.Run, rows, result.BindingDirection),
            Array.Empty<string>());
        b.Headline(markets);
        // The summary adds the result's indicative counterparty charge, which is stated as being
        // before portfolio aggregation and is not part of the headline.
        b.Summary($"Standalone Solvency II market charge of this transaction: {Money(ValueOf(b, markets) ?? 0)} {b.Currency}; "
                  + $"indicative counterparty default charge {Money(result.IndicativeCounterpartyCapital)} {b.Currency} (before portfolio aggregation).");
        return b.Build();
    }
}
