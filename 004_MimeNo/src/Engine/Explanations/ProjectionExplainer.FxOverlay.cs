/*
 * Builds the step-by-step explanation of one stored FX overlay projection row. Each figure is
 * rebuilt from the overlay's enabled policy, the row's own fields and the latest earlier row of
 * the same overlay and scenario. The section runs from the FX multiplier and exposure, through the
 * target, actual and synthetic hedges, to the period P&L and costs, the cumulative result and the
 * total balance-sheet adjustment, which is the headline. Steps go onto one builder as inputs or as
 * formulas over the ids of earlier steps, so each step has to be added before any formula that
 * refers to it.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Derives the shared FX overlay projection: for each overlay, currency pair and projection date, the hedge positions at that date,
/// the hedge result and costs of the period since the previous date, and the adjustment made to the projected balance sheet.
/// The FX rate is fixed at the spot rate and only the FX overlay path moves, so the FX impact is the explained object.
/// </summary>
public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Returns the section for one row; package supplies the other projection rows and may be null,
    /// and ctx supplies the run's overlay policies.
    /// </summary>
    private static ExplanationSection BuildFxSection(
        FxOverlayProjectionStepResult row,
        ProjectionScenarioPackage? package,
        ExplanationContext ctx)
    {
        // Every later Input, Calc and Derive call returns a node id; formulas refer to these ids
        // by position, as {0}, {1} and so on, in the order of the id array passed with them.
        var b = NewProjectionBuilder(package, ctx);

        // Policy terms that drive the decomposition.
        var policy = ctx.Run.FxOverlayPolicies?.LastOrDefault(x => x.Enabled && Same(x.OverlayId, row.OverlayId));

        // Previous projection date for the same overlay and scenario.
        var projectionRows = package?.FxOverlayProjection is { Count: > 0 } carried
            ? carried
            : package?.Years.SelectMany(x => x.FxOverlayProjection ?? []).ToList() ?? [];
        // Takes the latest earlier row of the same overlay and scenario: only rows whose year is
        // below this row's by more than 1e-9 count, sorted by year, last one kept. The reference
        // check and the tolerance stop this row, or a row at the same year, from becoming its own
        // predecessor; with years 0, 0.5 and 1, the row at 1 gets the row at 0.5.
        var previous = projectionRows
            .Where(x => !ReferenceEquals(x, row) && Same(x.OverlayId, row.OverlayId) && Same(x.ScenarioId, row.ScenarioId)
                        && x.ProjectionYear < row.ProjectionYear - 1e-9)
            .OrderBy(x => x.ProjectionYear)
            .LastOrDefault();
        // With a package, a row is first when no earlier row exists; without one there is nothing
        // to search, so the row is first only when its year is zero within 1e-9.
        var isFirstProjectionDate = package is not null ? previous is null : row.ProjectionYear <= 1e-9;
        // In this mode the synthetic hedge needed is shown as zero instead of target minus actual.
        var onlyActualTrades = policy is not null && Same(policy.ModellingMode, "Actual trades only");
        var yearsLabel = Years(row.ProjectionYear);

        b.Summary($"FX overlay '{row.OverlayId}' at projection year {yearsLabel}: the hedge position, the hedge result and costs of the period, and the adjustment made to the projected balance sheet.");

        // FX rate.
        b.Group("FX rate and exposure", "The shared projection keeps FX at the opening spot rate; the FX overlay retranslates the earmarked exposure with the projected FX path.");
        // A multiplier of 1 means no FX move since the opening spot rate; the P&L and translation
        // steps below divide by it.
        var fxM = b.Input("fx.multiplier", "FX multiplier", row.FxMultiplier, ExplanationFormat.Factor,
            "Projection FX paths of this scenario and currency pair, interpolated to this year (1.0000 when no path is entered)", cells: new[] { "FxMultiplier" });
        // Backed out of stored fields as residual minus actual minus synthetic, the reverse of the
        // residual step further down. With residual 250, actual −500 and synthetic −300, the
        // unhedged exposure is 1050.
        var unhedged = b.Input("fx.physical", "Unhedged FX exposure at the projected rate", row.ResidualExposureBase - row.AllocatedActualHedgeBase - row.SyntheticHedgeBase, ExplanationFormat.Amount,
            "Earmarked foreign-currency assets less matched liabilities from the projection lines at this date × FX multiplier");

        // Hedge position at the date.
        var target = b.Input("fx.target", "Target hedge", row.TargetHedgeBase, ExplanationFormat.Amount,
            "Earmarked exposure at this date × target hedge ratio × FX multiplier, as a hedge position (negative = foreign currency sold)", cells: new[] { "TargetHedgeBase" });
        var actual = b.Input("fx.actual", "Actual hedge", row.AllocatedActualHedgeBase, ExplanationFormat.Amount,
            "Entered FX derivatives linked to this overlay and still live at this date: signed notional × opening FX rate × FX multiplier", cells: new[] { "AllocatedActualHedgeBase" });

        b.Group("Hedge position", "Synthetic hedges top up the actual hedges towards the target and are rebalanced on the policy's schedule.");
        // Hedges are signed, so a target of −800 and an actual hedge of −500 need a synthetic
        // hedge of −300.
        var desired = onlyActualTrades
            ? b.Input("fx.desired", "Synthetic hedge needed", 0, ExplanationFormat.Amount,
                "Policy mode 'Actual trades only': no synthetic hedge is added")
            : b.Calc("fx.desired", "Synthetic hedge needed",
                row.TargetHedgeBase - row.AllocatedActualHedgeBase,
                "{0}-{1}", new[] { target, actual }, ExplanationFormat.Amount,
                note: "Target hedge − actual hedge");

        // Without a previous row, the opening synthetic hedge is recovered as this row's synthetic
        // hedge less its rebalance, so that opening plus rebalance gives back the stored synthetic
        // hedge.
        var synBefore = previous is not null
            ? b.Input("fx.synthetic.before", "Synthetic hedge before this date", previous.SyntheticHedgeBase, ExplanationFormat.Amount,
                $"'Synthetic hedge' of this overlay at year {Years(previous.ProjectionYear)}")
            : b.Input("fx.synthetic.before", "Synthetic hedge before this date", row.SyntheticHedgeBase - row.RebalanceAmountBase, ExplanationFormat.Amount,
                isFirstProjectionDate ? "Opening synthetic top-up of the FX overlay at the valuation date (FX overlay window)" : "Synthetic hedge of this overlay at the previous projection date");
        string rebalance;
        // Amounts within 1e-9 of zero count as no rebalance. A nonzero rebalance is explained as
        // needed minus held: needed −300 and held −200 give −100.
        if (Math.Abs(row.RebalanceAmountBase) > 1e-9)
        {
            rebalance = Derive(b, "fx.rebalance", "Rebalance", row.RebalanceAmountBase, "{0}-{1}", new[] { desired, synBefore },
                "Synthetic hedge needed − synthetic hedge before this date",
                fallbackSource: "Change in the synthetic hedge at this date",
                cells: new[] { "RebalanceAmountBase" });
        }
        else
        {
            // A zero rebalance is shown as stored, together with the possible reasons; the
            // threshold and frequency are quoted only when a policy was found.
            rebalance = b.Input("fx.rebalance", "Rebalance", row.RebalanceAmountBase, ExplanationFormat.Amount,
                policy is null
                    ? "No change to the synthetic hedge at this date"
                    : $"No change to the synthetic hedge at this date: no gap, a gap below the policy threshold ({Pct(policy.RebalanceThreshold)} of the exposure) or not a rebalance month (every {policy.RebalanceFrequencyMonths} months)",
                cells: new[] { "RebalanceAmountBase" });
        }
        // Continuing the example, −200 held plus a −100 rebalance gives a synthetic hedge of −300.
        var synthetic = Derive(b, "fx.synthetic", "Synthetic hedge", row.SyntheticHedgeBase, "{0}+{1}", new[] { synBefore, rebalance },
            "Synthetic hedge before this date + rebalance",
            fallbackSource: "Synthetic hedge held after this date's rebalance",
            cells: new[] { "SyntheticHedgeBase" });

        // With the earlier numbers, 1050 − 500 − 300 gives 250, the stored value the unhedged step
        // was backed out of.
        Derive(b, "fx.residual", "Residual FX exposure", row.ResidualExposureBase, "{0}+{1}+{2}", new[] { unhedged, actual, synthetic },
            "Unhedged exposure + actual hedge + synthetic hedge",
            fallbackSource: "Residual FX exposure after the hedges",
            cells: new[] { "ResidualExposureBase" });

        // Result and cost of the period.
        b.Group("Result for the period", isFirstProjectionDate
            ? "First projection date: the FX rate has not moved yet, so there is no hedge P&L; only the set-up cost of the opening synthetic hedge applies."
            : "Hedge P&L on the hedges held since the previous date, less trading, roll, basis and collateral funding costs.");
        // These stay null when there is neither a previous row nor a first date, which happens
        // with no package and a year above zero; the P&L and cost steps then show stored amounts.
        string? years = null;
        string? multiplierBefore = null;
        string? actualBefore = null;
        var previousYears = 0d;
        if (previous is not null)
        {
            // The period length is the year gap to the previous row, e.g. 1.0 − 0.5 = 0.5 years;
            // it also feeds the roll, basis and collateral costs below.
            previousYears = row.ProjectionYear - previous.ProjectionYear;
            years = b.Input("fx.years", "Years since the previous date", previousYears, ExplanationFormat.Years, $"Year {yearsLabel} − year {Years(previous.ProjectionYear)}");
            multiplierBefore = b.Input("fx.multiplier.before", "FX multiplier at the previous date", previous.FxMultiplier, ExplanationFormat.Factor, $"'FX multiplier' of this overlay at year {Years(previous.ProjectionYear)}");
            actualBefore = b.Input("fx.actual.before", "Actual hedge at the previous date", previous.AllocatedActualHedgeBase, ExplanationFormat.Amount, $"'Actual hedge' of this overlay at year {Years(previous.ProjectionYear)}");
        }
        else if (isFirstProjectionDate)
        {
            // At the first projection date the FX rate has not moved (the projection starts at the valuation date): no earlier period.
            years = b.Input("fx.years", "Years since the previous date", 0, ExplanationFormat.Years, "First projection date: no earlier period");
            // Reusing this date's multiplier and actual hedge makes the P&L factor fxM ÷ fxM − 1
            // come to zero, which matches the first-date statement that no hedge P&L arises.
            multiplierBefore = fxM;
            actualBefore = actual;
        }

        // Hedges held over the period earn P&L from the FX move since the previous date. Without a previous date to
        // compare against, the stored amount is shown.
        string pnl;
        if (multiplierBefore is null || actualBefore is null)
        {
            pnl = b.Input("fx.pnl", "Hedge P&L", row.HedgePnlBase, ExplanationFormat.Amount,
                "Hedges held over the period × FX return since the previous date", cells: new[] { "HedgePnlBase" });
        }
        else
        {
            // Uses the hedges held going into the period. With −500 actual and −200 synthetic
            // held, and the multiplier moving from 1.00 to 1.05, the P&L is −700 × 0.05 = −35.
            pnl = Derive(b, "fx.pnl", "Hedge P&L", row.HedgePnlBase, "({0}+{1})*({2}/{3}-1)", new[] { actualBefore, synBefore, fxM, multiplierBefore },
                "(Actual + synthetic hedge held over the period) × (FX multiplier ÷ previous multiplier − 1)",
                fallbackSource: "Hedge P&L over the period",
                cells: new[] { "HedgePnlBase" });
        }
        string? tradeCost = null;
        string? basisCost = null;
        string? collateralCost = null;
        string? trade = null;
        // Re-derive the policy terms from the current run when available so the proof tree explains the stored result.
        if (policy is not null && years is not null)
        {
            // Cost formulas need both a policy and a period length. At the first date the period
            // is 0 years, so rolls, basis and collateral come to zero and only the rebalance is
            // charged a trade cost.
            trade = b.Input("fx.policy.trade", "Trade cost", policy.TransactionCostBp, ExplanationFormat.Number, "FX overlay policy 'Trade cost bp'", unit: "bp");
            var tenor = b.Input("fx.policy.tenor", "Hedge tenor", policy.HedgeTenorMonths, ExplanationFormat.Count, "FX overlay policy 'Tenor months'", unit: "months");
            // Rolls can be fractional: 0.5 years with a 3-month tenor give 0.5 × 12 ÷ 3 = 2. A
            // tenor of zero or less gives no rolls.
            var rolls = b.Calc("fx.rolls", "Hedge rolls in the period",
                policy.HedgeTenorMonths <= 0 ? 0d : previousYears * 12d / policy.HedgeTenorMonths, "IF({1}<=0,0,{0}*12/{1})", new[] { years, tenor }, ExplanationFormat.Number, note: "Years × 12 ÷ tenor months");
            // Both the rebalance and each roll of the synthetic hedge are charged. With rebalance
            // −100, synthetic −300, 2 rolls and 5 bp, the cost is (100 + 600) × 5 ÷ 10000 = 0.35.
            // A negative trade cost is floored at zero.
            tradeCost = Derive(b, "fx.cost.trade", "Transaction and roll cost", row.TransactionAndRollCostBase, "(ABS({0})+ABS({1})*{2})*MAX(0,{3})/10000", new[] { rebalance, synthetic, rolls, trade },
                "(|rebalance| + |synthetic hedge| × rolls) × trade cost",
                fallbackSource: "Trading and roll cost of the synthetic hedges in the period",
                cells: new[] { "TransactionAndRollCostBase" });
            var basis = b.Input("fx.policy.basis", "Cross-currency basis", policy.CrossCurrencyBasisBp, ExplanationFormat.Number, "FX overlay policy 'XCCY basis bp'", unit: "bp");
            // Charged on the synthetic hedge only, and the basis is not floored: 300 × 20 bp × 0.5
            // years = 0.3.
            basisCost = Derive(b, "fx.cost.basis", "Basis cost", row.BasisCarryCostBase, "ABS({0})*{1}/10000*{2}", new[] { synthetic, basis, years },
                "|Synthetic hedge| × cross-currency basis × years",
                fallbackSource: "Cross-currency basis cost of the synthetic hedges in the period",
                cells: new[] { "BasisCarryCostBase" });
            var haircut = b.Input("fx.policy.haircut", "Collateral haircut", policy.CollateralHaircut, ExplanationFormat.Percent, "FX overlay policy 'Collateral haircut'");
            var funding = b.Input("fx.policy.funding", "Collateral funding spread", policy.CollateralFundingSpreadBp, ExplanationFormat.Number, "FX overlay policy 'Funding spread bp'", unit: "bp");
            // The haircut is clamped to 0..1 and the spread is floored at zero. The base is the
            // net of the actual and synthetic hedges, so hedges of opposite sign offset each other
            // before the charge.
            collateralCost = Derive(b, "fx.cost.collateral", "Collateral funding cost", row.CollateralFundingCostBase, "ABS({0}+{1})*MIN(MAX({2},0),1)*MAX(0,{3})/10000*{4}", new[] { actual, synthetic, haircut, funding, years },
                "|Actual + synthetic hedge| × haircut × funding spread × years",
                fallbackSource: "Collateral funding cost of the hedges in the period",
                cells: new[] { "CollateralFundingCostBase" });
        }
        else
        {
            // Without a policy or a period length, the costs are shown as stored, with the formula
            // given only in words.
            tradeCost = b.Input("fx.cost.trade", "Transaction and roll cost", row.TransactionAndRollCostBase, ExplanationFormat.Amount, "(|rebalance| + |synthetic hedge| × rolls in the period) × policy trade cost", cells: new[] { "TransactionAndRollCostBase" });
            basisCost = b.Input("fx.cost.basis", "Basis cost", row.BasisCarryCostBase, ExplanationFormat.Amount, "|Synthetic hedge| × policy cross-currency basis × years in the period", cells: new[] { "BasisCarryCostBase" });
            collateralCost = b.Input("fx.cost.collateral", "Collateral funding cost", row.CollateralFundingCostBase, ExplanationFormat.Amount, "|Actual + synthetic hedge| × policy haircut × funding spread × years in the period", cells: new[] { "CollateralFundingCostBase" });
        }

        // All three costs reduce the result: a P&L of −35 less costs of 0.35, 0.3 and 0.1 gives
        // −35.75.
        var net = Derive(b, "fx.net", "Net overlay result for the period", row.NetOverlayResultBase, "{0}-{1}-{2}-{3}", new[] { pnl, tradeCost, basisCost, collateralCost },
            "Hedge P&L − transaction and roll cost − basis cost − collateral funding cost",
            fallbackSource: "Net overlay result for the period",
            cells: new[] { "NetOverlayResultBase" });

        string cumulativeBefore;
        string cumulative;
        // Rolled forward from the previous row's stored cumulative value, not summed again over
        // all periods.
        if (previous is not null)
        {
            cumulativeBefore = b.Input("fx.cumulative.before", "Cumulative result at the previous date", previous.CumulativeOverlayResultBase, ExplanationFormat.Amount, $"'Cumulative overlay' of this overlay at year {Years(previous.ProjectionYear)}");
            cumulative = Derive(b, "fx.cumulative", "Cumulative overlay result", row.CumulativeOverlayResultBase, "{0}+{1}", new[] { cumulativeBefore, net },
                "Previous cumulative result + result of the period",
                fallbackSource: "Cumulative hedge result less costs to date",
                cells: new[] { "CumulativeOverlayResultBase" });
        }
        else if (isFirstProjectionDate && policy is not null && trade is not null)
        {
            // At the first projection date the period result is zero and only the set-up cost of the opening synthetic hedge applies.
            var setupCost = b.Calc("fx.setup", "Set-up cost of the opening synthetic hedge", Math.Abs(row.SyntheticHedgeBase - row.RebalanceAmountBase) * Math.Max(0, policy.TransactionCostBp) / 10000,
                "ABS({0})*MAX(0,{1})/10000", new[] { synBefore, trade }, ExplanationFormat.Amount, note: "|Opening synthetic hedge| × trade cost");
            // The opening synthetic hedge is charged once at the trade cost, e.g. |−200| × 5 bp =
            // 0.1, and this is subtracted from the first period's result. The check on trade holds
            // whenever a policy exists at the first date, because years is set there.
            cumulative = Derive(b, "fx.cumulative", "Cumulative overlay result", row.CumulativeOverlayResultBase, "{0}-{1}", new[] { net, setupCost },
                "Result of the first period − set-up cost of the opening synthetic hedge",
                fallbackSource: "Cumulative hedge result less costs to date",
                cells: new[] { "CumulativeOverlayResultBase" });
        }
        else
        {
            // Reached at the first date without a policy, or with no package and a later year; the
            // stored cumulative is shown.
            cumulative = b.Input("fx.cumulative", "Cumulative overlay result", row.CumulativeOverlayResultBase, ExplanationFormat.Amount, "Net overlay results of all periods to date less the set-up cost of the opening synthetic hedge", cells: new[] { "CumulativeOverlayResultBase" });
        }

        // The unhedged exposure is stated at the projected rate, so it is divided by the
        // multiplier to return it to the opening rate before the move is applied: 1050 ÷ 1.05 ×
        // 0.05 = 50.
        var translation = Derive(b, "fx.translation", "Physical FX translation", row.PhysicalFxTranslationBase, "{0}/{1}*({1}-1)", new[] { unhedged, fxM },
            "Exposure at the opening rate × (FX multiplier − 1)",
            fallbackSource: "Retranslation of the earmarked foreign-currency assets and liabilities",
            cells: new[] { "PhysicalFxTranslationBase" });

        // Combines the retranslation of the unhedged exposure with the hedge result to date; with
        // a previous cumulative of zero, 50 + (−35.75) gives 14.25.
        var total = Derive(b, "fx.total", "Total balance-sheet adjustment", row.TotalProjectionAdjustmentBase, "{0}+{1}", new[] { translation, cumulative },
            "Physical FX translation + cumulative overlay result",
            fallbackSource: "Adjustment made to the projected balance sheet at this date",
            cells: new[] { "TotalProjectionAdjustmentBase" },
            note: "Foreign assets and BEL are retranslated and the hedge result is held as a cash-like asset in the projected balance sheet.");
        b.Headline(total);

        return b.Build();
    }
}
