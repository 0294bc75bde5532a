/*
 * Builds explanation sections for two kinds of item: a fund's look-through holding and a
 * liability. Each section is assembled on one ExplanationBuilder, group by group. Later steps name
 * earlier ones either by the key an earlier call returned or by its literal key string, so a step
 * must be added before anything that refers to it. Each risk charge is re-derived with a formula
 * template from shocked values, next to the engine's own figure, and the cell names tie the step
 * to result columns. The charges are then combined into a standalone market charge, which becomes
 * the headline of the section.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

// Solvency II explainability. Item steps re-derive the engine's published market risk charges of
// look-through holdings and liabilities from their shocked values and named inputs.
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Explains one look-through row of a fund. Every percent step divides by the owned exposure,
    /// so the "alvirio.c.exposure" input is added first and its literal key is reused throughout.
    /// The charges come from the row, and the shocked interest values come from the exposure record
    /// e.
    /// </summary>
    private static ExplanationSection BuildConstituent(
        FundConstituentScrRow row, AssetResult fund, FundLookThroughExposure e, ExplanationContext context)
    {
        var b = NewBuilder(context);
        // The display name falls back to the trimmed ReferenceId when ReferenceName is null, empty
        // or blank. It is used only in the summary, where it is clipped to 50 characters.
        var name = string.IsNullOrWhiteSpace(row.ReferenceName) ? row.ReferenceId.Trim() : row.ReferenceName.Trim();

        // A group opened here collects the steps added after it until the next Group call, so the
        // order of calls decides where each step appears.
        b.Group("Look-through holding", "The fund's value is split over its holdings by weight; each owned share is charged as if held directly (Art 84).");
        b.Text("alvirio.c.fund", "Fund holding", fund.Id.Trim(), "Assets tab: fund holding");
        // Only the text changes between a direct holding and an allocation bucket. Both cases are
        // explained with the same steps below.
        b.Text("alvirio.c.representation", "Representation",
            row.IsActualAsset ? "Actual holding (full look-through)" : "Allocation bucket (grouped or target allocation)",
            "Fund holdings or fund allocations tab", Regulation.Alvirio.LookThrough);
        // BaseValue is the owned share of the fund, which is the base for every loss and
        // percentage in this section.
        b.Input("alvirio.c.exposure", "Owned exposure", row.BaseValue, ExplanationFormat.Amount,
            "Fund value × holding weight", Regulation.Alvirio.LookThrough);

        // Interest rate risk.
        b.Group("Interest rate risk", "The owned share revalued with the shocked curves; the charge is the larger loss (Art 165).");
        // The shocked values are taken as given. The description tells the reader how each was
        // produced: by revaluing an actual holding, or by applying an exponential duration
        // approximation to an allocation bucket.
        var upValue = b.Input("alvirio.c.ir.upvalue", "Value after the upward shock", e.InterestUpValue, ExplanationFormat.Amount,
            row.IsActualAsset ? "Owned share of the holding's value after the upward shock" : "Allocation value × exp(−duration × upward rate change)", Regulation.Alvirio.InterestUp);
        var downValue = b.Input("alvirio.c.ir.downvalue", "Value after the downward shock", e.InterestDownValue, ExplanationFormat.Amount,
            row.IsActualAsset ? "Owned share of the holding's value after the downward shock" : "Allocation value × exp(−duration × downward rate change)", Regulation.Alvirio.InterestDown);
        // In the template, {0} is the exposure key and {1} is the shocked value. For example, an
        // exposure of 1,000 with an up value of 960 gives MAX(0,40) = 40.
        var upLoss = Derive(b, "alvirio.c.ir.up", "Loss under the upward shock", row.InterestUpLoss, "MAX(0,{0}-{1})",
            ["alvirio.c.exposure", upValue], ExplanationFormat.Amount, "Value − value after the shock, not below zero",
            "Up loss of the holding", Regulation.Alvirio.InterestUp, ["InterestUpLoss"]);
        // With the same exposure of 1,000 and a down value of 1,010, the result is MAX(0,−10) = 0.
        // A gain under a shock never becomes a negative loss.
        var downLoss = Derive(b, "alvirio.c.ir.down", "Loss under the downward shock", row.InterestDownLoss, "MAX(0,{0}-{1})",
            ["alvirio.c.exposure", downValue], ExplanationFormat.Amount, "Value − value after the shock, not below zero",
            "Down loss of the holding", Regulation.Alvirio.InterestDown, ["InterestDownLoss"]);
        // Following the example above, MAX(40,0) gives an interest charge of 40. The two cell
        // names let the step be found under either result column name.
        var irScr = Derive(b, "alvirio.c.ir", "Interest rate charge", row.InterestScr, "MAX({0},{1})",
            [upLoss, downLoss], ExplanationFormat.Amount, "Larger of the up and down losses",
            "Interest rate charge of the holding", Regulation.Alvirio.Interest, ["InterestScr", "Interest"]);
        // The percent step receives the key of the charge and the key of the exposure.
        // "|exposure|" in its label shows that the base is taken as an absolute value.
        PercentStep(b, "alvirio.c.ir.pct", "Interest rate charge as % of |exposure|", irScr, "alvirio.c.exposure", "owned exposure",
            ["InterestScrPercent", "InterestPercent"]);

        // Spread risk.
        b.Group("Spread risk", "Owned exposure × the holding's spread factor (Art 176).");
        // The factor is recovered by dividing the engine's spread charge by the exposure: 45 on an
        // exposure of 1,000 gives 4.5%. Exposures within 1e-12 of zero give null instead, which
        // avoids a division by zero.
        var spreadFactor = Math.Abs(row.BaseValue) <= 1e-12 ? (double?)null : row.SpreadScr / row.BaseValue;
        // Both branches use the step key "alvirio.c.sp", so the percent step and the standalone
        // combination find the spread charge whichever branch is taken.
        var spreadScr = spreadFactor == null
            ? b.Input("alvirio.c.sp", "Spread charge", row.SpreadScr, ExplanationFormat.Amount, "Spread charge of the look-through holding",
                Regulation.Alvirio.SpreadBonds, cells: ["SpreadScr", "Spread"])
            : Derive(b, "alvirio.c.sp", "Spread charge", row.SpreadScr, "{0}*{1}",
                ["alvirio.c.exposure", b.Input("alvirio.c.sp.factor", "Spread factor of the holding", spreadFactor, ExplanationFormat.Percent,
                    row.IsActualAsset ? "The holding's own spread charge ÷ its value (factor for its rating and duration)" : "Spread factor table for the allocation's rating, CQS and modified duration", Regulation.Alvirio.SpreadBonds)],
                ExplanationFormat.Amount, "Owned exposure × spread factor",
                "Spread charge of the holding", Regulation.Alvirio.SpreadBonds, ["SpreadScr", "Spread"]);
        // This step reads the spread charge through the key "alvirio.c.sp", which both branches
        // above produce.
        PercentStep(b, "alvirio.c.sp.pct", "Spread charge as % of |exposure|", spreadScr, "alvirio.c.exposure", "owned exposure",
            ["SpreadScrPercent", "SpreadPercent"]);

        // Equity risk.
        b.Group("Equity risk", "Type 1 and type 2 charges combined at 75% correlation (Art 168–169).");
        // The type 1 and type 2 charges are inputs from the row. Only their combination is derived
        // here.
        var t1 = b.Input("alvirio.c.eq.t1", "Type 1 equity charge", row.EquityType1Scr, ExplanationFormat.Amount,
            "Owned type 1 exposure × type 1 stress (long-term share at 22%)", Regulation.Alvirio.EquityStandard);
        var t2 = b.Input("alvirio.c.eq.t2", "Type 2 equity charge", row.EquityType2Scr, ExplanationFormat.Amount,
            "Owned type 2 exposure × type 2 stress (long-term share at 22%)", Regulation.Alvirio.EquityStandard);
        // The correlation is read from the run through AlternativeInvestmentEngine, so the
        // explanation uses the same value as the run's equity aggregation.
        var corr = b.Input("alvirio.c.eq.rho", "Correlation between type 1 and type 2", AlternativeInvestmentEngine.Type1Type2Correlation(context.Run),
            ExplanationFormat.Factor, CorrelationSource, Regulation.Alvirio.Equity);
        // EquityExpression and EquityFormula are shared with the other explainers, and the
        // operands are passed in the order type 1, type 2, correlation.
        var eqScr = Derive(b, "alvirio.c.eq", "Equity charge", row.EquityScr, EquityExpression,
            [t1, t2, corr], ExplanationFormat.Amount, EquityFormula,
            "Equity charge of the holding", Regulation.Alvirio.Equity, ["EquityScr", "Equity"]);
        // The long-term equity charge is shown for reference only. It is not an operand of any
        // derived step, so it is not counted twice on top of the type 1 and type 2 charges.
        b.Input("alvirio.c.eq.lte", "Long-term equity charge (included)", row.LongTermEquityScr, ExplanationFormat.Amount,
            "Long-term equity exposure × 22%; already inside the type 1 and type 2 charges", Regulation.Alvirio.LongTermEquity);
        PercentStep(b, "alvirio.c.eq.pct", "Equity charge as % of |exposure|", eqScr, "alvirio.c.exposure", "owned exposure",
            ["EquityScrPercent", "EquityPercent"]);

        // Property risk.
        b.Group("Property risk", "Owned property exposure × property stress (Art 174).");
        // Scalar is given the parameter name and 0.25. The step is added even when the holding has
        // no property exposure, so its key always exists.
        var prStress = b.Input("alvirio.c.pr.stress", "Property stress", Scalar(context, "PropertyStress", 0.25), ExplanationFormat.Percent, PropertyStressSource, Regulation.Alvirio.Property);
        // The formula is shown only when AssetClass contains "property", ignoring case. Otherwise
        // the engine's PropertyScr is shown as a plain input under the same key and cells.
        var prScr = row.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase)
            ? Derive(b, "alvirio.c.pr", "Property charge", row.PropertyScr, "{0}*{1}",
                ["alvirio.c.exposure", prStress], ExplanationFormat.Amount, "Owned exposure × property stress",
                "Property charge of the holding", Regulation.Alvirio.Property, ["PropertyScr", "Property"])
            : b.Input("alvirio.c.pr", "Property charge", row.PropertyScr, ExplanationFormat.Amount,
                "No property exposure in this holding", Regulation.Alvirio.Property, cells: ["PropertyScr", "Property"]);
        PercentStep(b, "alvirio.c.pr.pct", "Property charge as % of |exposure|", prScr, "alvirio.c.exposure", "owned exposure",
            ["PropertyScrPercent", "PropertyPercent"]);

        // Currency risk.
        b.Group("Currency risk", "Gross loss under a 25% currency move, before the portfolio nets positions by currency (Art 188).");
        // The stress input is always added, even for a holding in the reporting currency, which
        // keeps the set of keys the same for every row.
        var fxStress = b.Input("alvirio.c.fx.stress", "Currency stress", Scalar(context, "FxStress", 0.25), ExplanationFormat.Percent, FxStressSource, Regulation.Alvirio.Currency);
        // When Same reports that the holding's currency matches the reporting currency, the
        // engine's gross amount is shown as an input. Otherwise the charge is derived from the
        // absolute exposure: an exposure of −200 at 25% gives 50, because a short position loses
        // too.
        var fxScr = Same(row.Currency, context.Run.ReportingCurrency)
            ? b.Input("alvirio.c.fx", "Currency charge (gross)", row.FxScrGross, ExplanationFormat.Amount,
                "Held in the reporting currency " + b.Currency + ": no currency risk", Regulation.Alvirio.Currency, cells: ["FxScrGross", "FX"])
            : Derive(b, "alvirio.c.fx", "Currency charge (gross)", row.FxScrGross, "ABS({0})*{1}",
                ["alvirio.c.exposure", fxStress], ExplanationFormat.Amount, "|Owned exposure| × currency stress",
                "Gross currency charge of the holding", Regulation.Alvirio.Currency, ["FxScrGross", "FX"]);
        PercentStep(b, "alvirio.c.fx.pct", "Currency charge as % of |exposure|", fxScr, "alvirio.c.exposure", "owned exposure",
            ["FxScrGrossPercent", "FXPercent"]);

        // Concentration risk: measured at portfolio level.
        AddConcentration(b, fund.Id, row.ConcentrationScr, context, ["ConcentrationScr", "Concentration"],
            "alvirio.c.exposure", ["ConcentrationScrPercent", "ConcentrationPercent"], row.ReferenceId);

        // Standalone market charge — the holding's charges combined at the official correlations.
        b.Group("Standalone market charge", "The holding's charges combined with the market correlation matrix (Art 164); concentration is measured at portfolio level and is not included here.");
        // The binding direction is chosen from the row's engine losses, not from the re-derived
        // steps. A tie counts as "Up".
        var binding = row.InterestUpLoss >= row.InterestDownLoss ? "Up" : "Down";
        // Each pair gives a charge key and its position in the market correlation: interest 0,
        // equity 1, property 2, spread 3, currency 4. Concentration is left out, as the group text
        // states.
        var standaloneMarket = AddStandalone(b, "alvirio.c.market", context, binding,
            [(irScr, 0), (eqScr, 1), (prScr, 2), (spreadScr, 3), (fxScr, 4)],
            row.StandaloneMarketScr, ["StandaloneMarketScr", "StandaloneMarket"]);
        PercentStep(b, "alvirio.c.market.pct", "Standalone market charge as % of |exposure|", standaloneMarket, "alvirio.c.exposure",
            "owned exposure", ["StandaloneMarketScrPercent", "StandaloneMarketPercent"]);

        // The headline is the standalone market charge, not any single risk charge.
        b.Headline(standaloneMarket);
        b.Summary(
            $"Look-through holding {Clip(name, 50)} of fund holding {fund.Id.Trim()}: owned exposure {Money(row.BaseValue)} {b.Currency}; " +
            $"standalone market charge {Money(row.StandaloneMarketScr)} {b.Currency}.");
        // Any constituent key this builder did not emit is added under the "alvirio.c.other." prefix,
        // so every expected cell key exists for each holding.
        return EnsureCells(b.Build(), ConstituentKeys, "alvirio.c.other.");
    }

    /// <summary>
    /// Explains one liability. Losses arise when the best estimate rises, so the sign in each loss
    /// formula is the reverse of the one used for assets.
    /// </summary>
    private static ExplanationSection LiabilitySection(LiabilityInput input, LiabilityResult result, ExplanationContext context)
    {
        // The per-risk breakdown is fetched once and is used both for the loss figures and for the
        // engine's standalone total further down.
        var breakdown = context.Engine.LiabilityScrBreakdown(context.Run, input, result);
        var b = NewBuilder(context);
        var code = Code(result.Currency);

        // The group text explains why the interest losses below subtract the base best estimate
        // from the shocked one, rather than the other way round.
        b.Group("Item and value", "A liability loses when its best estimate increases.");
        b.Text("alvirio.l.class", "Liability class", result.LiabilityClass, "Liabilities tab: class");
        b.Input("alvirio.l.bel", "Best estimate liability in reporting currency", result.BaseBel, ExplanationFormat.Amount,
            "Valuation: cashflows discounted at the risk-free rate (see the Valuation section)", Regulation.Valuation.BestEstimate);

        // Interest rate risk.
        b.Group("Interest rate risk", "The best estimate is recalculated with the shocked risk-free curves; the charge is the larger increase (Art 165–167).");
        // When no "Interest" entry exists, the up and down figures are passed as null. The
        // interest charge then falls back to result.InterestScr.
        var intBreakdown = breakdown.FirstOrDefault(x => x.Key == "Interest");
        // The exchange rate is added once and is then used by both the up and down conversions.
        var fx = b.Input("alvirio.l.fx", "Exchange rate to reporting currency", result.FxRateToBase, ExplanationFormat.Factor,
            FxSource(code, b.Currency));
        // The local values carry the liability's currency code, which turns into the reporting
        // currency after multiplying by the rate.
        var upLocal = b.Input("alvirio.l.ir.up.local", "Local best estimate after the upward shock", result.LocalInterestUpBel, ExplanationFormat.Amount,
            "Cashflows discounted on the upward-shocked risk-free curve", Regulation.Alvirio.InterestUp, code);
        var downLocal = b.Input("alvirio.l.ir.down.local", "Local best estimate after the downward shock", result.LocalInterestDownBel, ExplanationFormat.Amount,
            "Cashflows discounted on the downward-shocked risk-free curve", Regulation.Alvirio.InterestDown, code);
        // Both shocked best estimates use the same rate: a local 500 at a rate of 1.2 gives 600.
        var upBel = Derive(b, "alvirio.l.ir.upvalue", "Best estimate after the upward shock", result.InterestUpBel, "{0}*{1}",
            [upLocal, fx], ExplanationFormat.Amount, "Local value × exchange rate",
            "Best estimate after the upward shock", Regulation.Alvirio.InterestUp);
        var downBel = Derive(b, "alvirio.l.ir.downvalue", "Best estimate after the downward shock", result.InterestDownBel, "{0}*{1}",
            [downLocal, fx], ExplanationFormat.Amount, "Local value × exchange rate",
            "Best estimate after the downward shock", Regulation.Alvirio.InterestDown);
        // The operand order is reversed compared with assets. A best estimate of 1,000 that rises
        // to 1,030 gives MAX(0,1030−1000) = 30.
        var upLoss = Derive(b, "alvirio.l.ir.up", "Loss under the upward shock", intBreakdown?.UpLoss, "MAX(0,{0}-{1})",
            [upBel, "alvirio.l.bel"], ExplanationFormat.Amount, "Best estimate after the shock − best estimate, not below zero",
            "Up loss of this liability", Regulation.Alvirio.InterestUp, ["ScrInterestUpLoss"]);
        var downLoss = Derive(b, "alvirio.l.ir.down", "Loss under the downward shock", intBreakdown?.DownLoss, "MAX(0,{0}-{1})",
            [downBel, "alvirio.l.bel"], ExplanationFormat.Amount, "Best estimate after the shock − best estimate, not below zero",
            "Down loss of this liability", Regulation.Alvirio.InterestDown, ["ScrInterestDownLoss"]);
        // The note names the direction taken from result.BindingDirection and warns that the item
        // figure can differ from the portfolio charge, because the portfolio revalues all items
        // together.
        var irScr = Derive(b, "alvirio.l.ir", "Interest rate charge", intBreakdown?.Capital ?? result.InterestScr, "MAX({0},{1})",
            [upLoss, downLoss], ExplanationFormat.Amount, "Larger of the up and down losses",
            "Interest rate charge of this liability", Regulation.Alvirio.Interest, ["ScrInterest", "Interest"],
            note: $"The {DirectionWords(result.BindingDirection)} shock binds. Item amount: the portfolio charge revalues all items together.");
        PercentStep(b, "alvirio.l.ir.pct", "Interest rate charge as % of |best estimate|", irScr, "alvirio.l.bel", "best estimate",
            ["ScrInterestPercent", "InterestPercent"]);
        // The shocked curve source is added inside the interest group, before the group result is
        // set.
        AddShockedCurveSource(b, context, result.Currency, "alvirio.l.ir.curves");
        b.GroupResult(irScr);

        // Currency risk.
        b.Group("Currency risk", "Gross loss under a 25% currency move, before the portfolio nets positions by currency (Art 188).");
        // When no "FX" entry exists, the charge shown is 0 in both branches.
        var fxBreakdown = breakdown.FirstOrDefault(x => x.Key == "FX");
        var stressBps = b.Input("alvirio.l.fx.stress", "Currency stress", Scalar(context, "FxStress", 0.25), ExplanationFormat.Percent, FxStressSource, Regulation.Alvirio.Currency);
        // Same decides the branch on the input's currency. A foreign-currency liability of 800 at
        // 25% gives a gross charge of 200.
        var fxCharge = Same(input.Currency, context.Run.ReportingCurrency)
            ? b.Input("alvirio.l.fx.charge", "Currency charge (gross)", fxBreakdown?.Capital ?? 0, ExplanationFormat.Amount,
                "Held in the reporting currency " + b.Currency + ": no currency risk", Regulation.Alvirio.Currency, cells: ["ScrFx", "FX"])
            : Derive(b, "alvirio.l.fx.charge", "Currency charge (gross)", fxBreakdown?.Capital ?? 0, "ABS({0})*{1}",
                ["alvirio.l.bel", stressBps], ExplanationFormat.Amount, "|Best estimate| × currency stress",
                "Gross currency charge of this liability", Regulation.Alvirio.Currency, ["ScrFx", "FX"],
                note: "Gross item amount: the portfolio charge nets liabilities against assets in the same currency.");
        PercentStep(b, "alvirio.l.fx.pct", "Currency charge as % of |best estimate|", fxCharge, "alvirio.l.bel", "best estimate",
            ["ScrFxPercent", "FXPercent"]);
        // GroupResult marks the currency charge as the result of this group, as it does for the
        // interest charge above.
        b.GroupResult(fxCharge);

        // These calls run between the currency group and the standalone group, so any groups they
        // open appear in that position in the section.
        AddLinkedLiabilityMarketShare(b, input, context);
        // The "alvirio.l.bel" key is passed in, so the matching adjustment offset can subtract
        // from the same best estimate step.
        AddMatchingAdjustmentSpreadStress(b, result, context, "alvirio.l.bel");

        // Standalone market charge.
        b.Group("Standalone market charge", "Interest and currency charges combined with the market correlation matrix (Art 164).");
        // Only interest (position 0) and currency (position 4) enter the shown combination. The
        // engine's figure is computed from the whole breakdown with the same binding direction.
        var standaloneMarket = AddStandalone(b, "alvirio.l.market", context, result.BindingDirection,
            [(irScr, 0), (fxCharge, 4)],
            context.Engine.StandaloneMarketScr(context.Run, breakdown, result.BindingDirection), ["ScrStandaloneMarket", "StandaloneMarket"]);
        PercentStep(b, "alvirio.l.market.pct", "Standalone market charge as % of |best estimate|", standaloneMarket, "alvirio.l.bel",
            "best estimate", ["ScrStandaloneMarketPercent", "StandaloneMarketPercent"]);
        // The summary reads values back from the builder and prints 0 for any key that has no
        // value.
        b.Headline(standaloneMarket);
        b.Summary(
            $"Standalone Solvency II market charge of this liability: {Money(ValueOf(b, standaloneMarket) ?? 0)} {b.Currency} " +
            $"(interest {Money(ValueOf(b, irScr) ?? 0)}, currency {Money(ValueOf(b, fxCharge) ?? 0)}). " +
            $"Underwriting risks are calculated at portfolio level from the underwriting stress inputs.");
        return b.Build();
    }

    /// <summary>
    /// Adds matching adjustment steps for a liability. The first matching adjustment stress
    /// portfolio whose LiabilityIds contain the liability's id, compared without regard to case, is
    /// used.
    /// </summary>
    private static void AddMatchingAdjustmentSpreadStress(
        ExplanationBuilder b, LiabilityResult result, ExplanationContext context, string belKey)
    {
        var portfolio = context.Results.MatchingAdjustmentStress
            .FirstOrDefault(p => p.LiabilityIds.Contains(result.Id, StringComparer.OrdinalIgnoreCase));
        // Outside any portfolio, a liability with a matching adjustment of exactly zero gets no
        // group at all.
        if (portfolio == null)
        {
            if (Math.Abs(result.MatchingAdjustmentBp) <= 0)
                return;
            // When the liability has a non-zero adjustment but no portfolio, the group is still
            // added. The change, stressed best estimate and offset keys are emitted as not
            // applicable, so the same cells exist as in the portfolio branch.
            b.Group("Matching adjustment", "The matching adjustment of a liability outside a matching adjustment portfolio does not move in the spread risk scenario.");
            b.Input("alvirio.l.ma", "Matching adjustment", result.MatchingAdjustmentBp, ExplanationFormat.Number, "Liabilities tab: \"ALVIRIO_MatchingAdjustmentBp\"", Regulation.Valuation.MatchingAdjustment, "bp",
                cells: ["MatchingAdjustmentBp"]);
            b.NotApplicable(
                "alvirio.l.ma.change", "Matching adjustment change in the spread risk scenario",
                "Not in a matching adjustment portfolio with assets (Liabilities and Assets tabs: \"MA_Portfolio\")",
                ExplanationFormat.Number, Regulation.Alvirio.SpreadMatchingAdjustment, ["MatchingAdjustmentSpreadStressChangeBp"]);
            b.NotApplicable(
                "alvirio.l.ma.bel", "Best estimate in the spread risk scenario",
                "Not in a matching adjustment portfolio with assets (Liabilities and Assets tabs: \"MA_Portfolio\")",
                ExplanationFormat.Amount, Regulation.Alvirio.SpreadMatchingAdjustment, ["SpreadStressBel"]);
            b.NotApplicable(
                "alvirio.l.ma.offset", "Offset to the spread losses",
                "Not in a matching adjustment portfolio with assets (Liabilities and Assets tabs: \"MA_Portfolio\")",
                ExplanationFormat.Amount, Regulation.Alvirio.SpreadMatchingAdjustment, ["MatchingAdjustmentSpreadOffset"]);
            return;
        }

        // The portfolio name is put into the group text, so the reader can find the assets that
        // drive the spread scenario.
        b.Group("Spread risk: matching adjustment", $"In the spread risk scenario the assets of MA portfolio {portfolio.Portfolio} lose value and its matching adjustment rises by their spread increases less the share added to their fundamental spreads, so the best estimate falls and offsets part of the loss.");
        // The scenario note is appended only when the scenario change is non-zero. The value is
        // formatted with at most two decimals.
        b.Input("alvirio.l.ma", "Matching adjustment", result.MatchingAdjustmentBp, ExplanationFormat.Number,
            "Liabilities tab: \"ALVIRIO_MatchingAdjustmentBp\""
                + (Math.Abs(result.MatchingAdjustmentScenarioChangeBp) > 0
                    ? $", with {result.MatchingAdjustmentScenarioChangeBp:0.##} bp from the scenario's move of the portfolio's asset spreads"
                    : string.Empty),
            Regulation.Valuation.MatchingAdjustment, "bp", cells: ["MatchingAdjustmentBp"]);
        // Only assets flagged Included are counted. When there are none, the description says that
        // there is no change.
        var includedAssets = portfolio.Assets.Where(a => a.Included).ToList();
        b.Input("alvirio.l.ma.change", "Matching adjustment change in the spread risk scenario",
            result.MatchingAdjustmentSpreadStressChangeBp, ExplanationFormat.Number,
            includedAssets.Count == 0
                ? "No asset of the portfolio counts: no change"
                : $"Σ weight × (1 − reduction factor) × spread increase ÷ Σ weight over {includedAssets.Count} asset(s) of the portfolio; the spread increase is the " +
                  "asset's spread stress factor ÷ its spread duration, the weight its market value × spread duration, the reduction factor 45%, 50%, 60% and 75% for credit quality steps 0 to 3 and 100% otherwise" +
                  (portfolio.HighlyPredictableCapApplied ? "; the part of the highly predictable assets capped" : string.Empty),
            Regulation.Alvirio.SpreadMatchingAdjustment, "bp", cells: ["MatchingAdjustmentSpreadStressChangeBp"]);
        // The stressed best estimate is an input. Its key is kept for the offset formula below.
        var stressKey = b.Input("alvirio.l.ma.bel", "Best estimate in the spread risk scenario", result.SpreadStressBel,
            ExplanationFormat.Amount,
            "Valuation cash flows discounted at the risk-free rate plus the matching adjustment plus its change",
            Regulation.Alvirio.SpreadMatchingAdjustment, cells: ["SpreadStressBel"]);
        var shareKey = b.Input("alvirio.l.ma.share", "Reinsurers' share", result.ReinsuranceShare, ExplanationFormat.Percent,
            "Ceded share of the quota share, surplus or facultative treaty (the reinsurance asset falls with the best estimate)",
            Regulation.Valuation.BestEstimate);
        // The template uses the base best estimate, the stressed best estimate and the reinsurers'
        // share, in that order. A base of 1,000, a stressed value of 980 and a share of 30% give
        // (1000−980)×(1−0.3) = 14.
        var offsetKey = Derive(b, "alvirio.l.ma.offset", "Offset to the spread losses", result.MatchingAdjustmentSpreadOffset, "({0}-{1})*(1-{2})",
            [belKey, stressKey, shareKey], ExplanationFormat.Amount, "(Best estimate − best estimate in the spread risk scenario) × (1 − reinsurers' share)",
            "Fall of the best estimate in the spread risk scenario", Regulation.Alvirio.SpreadMatchingAdjustment,
            ["MatchingAdjustmentSpreadOffset"], note: "Deducted from the spread losses of the assets in the portfolio spread charge.");
        // The offset becomes the result of the matching adjustment group. Its note says that it is
        // deducted from the portfolio's spread losses.
        b.GroupResult(offsetKey);
    }
}
