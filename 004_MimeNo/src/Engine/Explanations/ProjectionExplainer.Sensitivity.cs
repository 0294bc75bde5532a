/*
 * Turns one sensitivity scenario result row into an explanation section, walking through the
 * scenario balance sheet, own funds, SCR, volatility adjustment, FX overlay and collateral
 * liquidity in that order, then appending the regime comparison and choosing a headline. Each
 * Input or Derive call returns a key, and later Derive calls list those keys as operands, so the
 * entries form a traceable chain from inputs to totals. Base-scenario figures that the row does
 * not store are rebuilt by subtracting the row's change from its scenario value. The row's
 * SolvencyIiCalculated flag picks, group by group, between real entries and NotApplicable entries
 * that reuse the same keys and cell names.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains a projection, including each sensitivity scenario's rerun result.
/// </summary>
public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Builds and returns the section for one scenario row. Keys and cell names are the same in the
    /// Solvency II on and off branches, so a lookup by cell finds an entry either way, only with a
    /// different content.
    /// </summary>
    private static ExplanationSection BuildSensitivitySection(SensitivityScenarioResult row, ExplanationContext ctx)
    {
        // The builder is created with the section code and title and the context's reporting
        // currency, and every entry below is added to it in order.
        var b = new ExplanationBuilder(SensitivityCode, SensitivityTitle, ctx.ReportingCurrency);
        // The scenario label combines the scenario and its key-rate bucket and is used only in the
        // summary text.
        string scenarioText = ScenarioText(row.Scenario, row.KeyRateBucket);
        // This one flag decides which branch runs in the own-funds, SCR and volatility adjustment
        // groups below.
        bool alvirio = row.SolvencyIiCalculated;

        b.Summary($"Scenario '{scenarioText}': the balance sheet and, when Solvency II is on, the SCR are recalculated under the scenario at the valuation date. Changes are against the Base scenario of the same sensitivity run.");

        // --- Balance sheet under the scenario ------------------------------------------------------
        b.Group("Balance sheet under the scenario",
            "Every asset, liability, derivative and securities financing transaction is revalued under the scenario.");

        // The returned key is what later Derive calls reference as an operand; the value itself
        // comes straight from the row.
        var sPhysical = b.Input("sens.physical", "Physical assets", row.PhysicalAssets,
            source: "Investments and cash revalued under the scenario");

        var sDerivAssets = b.Input("sens.derivative.assets", "Derivative assets", row.DerivativeAssets,
            source: "Positive derivative values under the scenario");

        var sFsAssets = b.Input("sens.sft.assets", "Securities financing assets", row.FinancingAssets,
            source: "Positive securities financing values under the scenario");

        var sReinsurance = b.Input("sens.reinsurance", "Reinsurers' share of the best estimates", row.ReinsuranceRecoverables,
            source: "Best estimates under the scenario × the ceded share of each quota share, surplus or facultative treaty");

        // The placeholders {0}..{3} refer to the operand keys by position, so the formula text and
        // the key list must stay in the same order. The value shown is the row's stored
        // TotalAssets, passed in beside the formula.
        var sTotalAssets = Derive(b, "sens.assets", "Total assets", row.TotalAssets,
            "{0}+{1}+{2}+{3}", [sPhysical, sDerivAssets, sFsAssets, sReinsurance],
            "Physical + derivative + securities financing assets + reinsurers' share",
            "Total assets under the scenario",
            cells: ["TotalAssets"]);

        // The only balance sheet input tied to a valuation reference, taken from the context
        // rather than from the regulation references.
        var sBel = b.Input("sens.bel", "Liability cash-flow PV (BEL)", row.BestEstimateLiabilities,
            reference: ctx.ValuationReferences.BestEstimate,
            source: "Liability cash flows discounted under the scenario's curve (with the volatility adjustment where it applies)",
            cells: ["BestEstimateLiabilities"]);
        var sOther = b.Input("sens.other", "Other liabilities", row.OtherLiabilities,
            source: "Other liabilities under the scenario",
            cells: ["OtherLiabilities"]);
        var sDerivLiab = b.Input("sens.derivative.liabilities", "Derivative liabilities", row.DerivativeLiabilities,
            source: "Negative derivative values under the scenario",
            cells: ["DerivativeLiabilities"]);
        var sFsLiab = b.Input("sens.sft.liabilities", "Securities financing liabilities", row.FinancingLiabilities,
            source: "Negative securities financing values under the scenario",
            cells: ["FinancingLiabilities"]);

        // Valuation liabilities hold no risk margin; the risk margin and transitional deduction
        // are added later, and only when Solvency II is on.
        var sValLiabilities = Derive(b, "sens.valuation.liabilities", "Valuation liabilities", row.ValuationLiabilities,
            "{0}+{1}+{2}+{3}", [sBel, sOther, sDerivLiab, sFsLiab],
            "BEL + other + derivative + securities financing liabilities",
            "Valuation liabilities under the scenario",
            cells: ["ValuationLiabilities"]);
        // Example: total assets 1,000 and valuation liabilities 900 give valuation net assets of
        // 100.
        var sValNet = Derive(b, "sens.valuation.net", "Valuation net assets", row.ValuationNetAssets,
            "{0}-{1}", [sTotalAssets, sValLiabilities],
            "Total assets − valuation liabilities", "Valuation net assets under the scenario",
            cells: ["ValuationNetAssets"]);
        // The Base value is not stored on the row but rebuilt as scenario minus change: scenario
        // 100 with a change of −30 gives a Base of 130. This holds only while the row's change is
        // scenario minus Base, which the next entry states.
        var sValNetBase = b.Input("sens.valuation.net.base", "Base-scenario valuation net assets",
            row.ValuationNetAssets - row.ValuationNetAssetsChange,
            source: "Valuation net assets of the Base scenario, calculated at the start of the same sensitivity run");
        // The returned key is not kept; this entry is only shown and is not an operand of anything
        // later.
        Derive(b, "sens.valuation.change", "Net-assets change", row.ValuationNetAssetsChange,
            "{0}-{1}", [sValNet, sValNetBase],
            "Scenario valuation net assets − Base valuation net assets",
            "Change in valuation net assets against the Base scenario",
            cells: ["ValuationNetAssetsChange"]);

        // --- Solvency II own funds under the scenario ----------------------------------------------
        b.Group("Solvency II own funds under the scenario",
            alvirio ? "Own funds before tier limits: total assets − liabilities including the risk margin + own-funds adjustments."
                : "Solvency II is off: there is no risk margin and no own-funds adjustment.");
        // Filled in by both branches; the SCR group uses it as the numerator for free surplus and
        // both ratios.
        string sOwnFunds;
        if (alvirio)
        {
            // Risk margin is only an entry here; it enters the Solvency II liabilities through the
            // formula below.
            var sRiskMargin = b.Input("sens.rm", "Risk margin", row.RiskMargin,
                reference: Regulation.Alvirio.RiskMargin,
                source: "Risk margin recalculated under the scenario (same method as the Solvency II results)",
                cells: ["RiskMargin"]);
            // Subtracted in the liabilities formula below, so a larger deduction lowers
            // liabilities and raises own funds.
            var sTtd = b.Input("sens.ttd", "Transitional deduction from technical provisions",
                row.TransitionalTechnicalProvisionsDeduction,
                reference: Regulation.Alvirio.OwnFunds,
                source: "Transitional deduction of the run (Solvency II parameters), capped at best estimate + risk margin; as on the Solvency II results page");
            // Example: valuation liabilities 900, risk margin 40 and transitional deduction 10
            // give Solvency II liabilities of 930.
            var sLiabilities = Derive(b, "sens.liabilities", "Solvency II total liabilities", row.TotalLiabilities,
                "{0}+{1}-{2}", [sValLiabilities, sRiskMargin, sTtd],
                "Valuation liabilities + risk margin − transitional deduction",
                "Solvency II liabilities under the scenario",
                cells: ["TotalLiabilities"]);
            // Added, not subtracted, in the own-funds formula; a deduction therefore has to arrive
            // here as a negative amount.
            var sAdjust = b.Input("sens.of.adjustment", "Own-funds adjustments", row.OtherOwnFundsAdjustment,
                reference: Regulation.Alvirio.OwnFunds,
                source: "Own-funds bridge of the Solvency II results (subordinated debt, deductions and other items)");
            // Example: total assets 1,000, Solvency II liabilities 930 and adjustments 5 give own
            // funds of 75. This is the only Derive in the section given the OwnFunds regulation
            // reference explicitly.
            sOwnFunds = Derive(b, "sens.of", "Own funds (before tiering)", row.OwnFunds,
                "{0}-{1}+{2}", [sTotalAssets, sLiabilities, sAdjust],
                "Total assets − Solvency II total liabilities + own-funds adjustments",
                "Own funds under the scenario",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, cells: ["OwnFunds"]);
            // Rebuilt the same way as the Base net assets: own funds 75 with a change of −20 gives
            // a Base of 95.
            var sOwnFundsBase = b.Input("sens.of.base", "Base-scenario own funds", row.OwnFunds - row.OwnFundsChange,
                reference: Regulation.Alvirio.OwnFunds,
                source: "Own funds of the Base scenario, calculated at the start of the same sensitivity run");
            Derive(b, "sens.of.change", "Own-funds change", row.OwnFundsChange,
                "{0}-{1}", [sOwnFunds, sOwnFundsBase],
                "Scenario own funds − Base own funds",
                "Change in own funds against the Base scenario",
                cells: ["OwnFundsChange"]);
        }
        else
        {
            // Kept under the same key and cell as the Solvency II branch so the RiskMargin cell
            // still resolves to an explanation.
            b.NotApplicable("sens.rm", "Risk margin", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.RiskMargin, ["RiskMargin"]);
            // With Solvency II off, total liabilities are the valuation liabilities alone, a
            // one-operand formula.
            var sLiabilities = Derive(b, "sens.liabilities", "Total liabilities", row.TotalLiabilities,
                "{0}", [sValLiabilities],
                "Valuation liabilities (no risk margin: Solvency II is off)",
                "Total liabilities under the scenario",
                cells: ["TotalLiabilities"]);
            // Uses the same key as own funds in the other branch, so selecting the OwnFunds cell
            // still reaches an entry; its value then equals the valuation net assets.
            sOwnFunds = Derive(b, "sens.of", "Net assets (Solvency II off)", row.OwnFunds,
                "{0}-{1}", [sTotalAssets, sLiabilities],
                "Total assets − total liabilities", "Net assets under the scenario",
                cells: ["OwnFunds"],
                note: "With Solvency II off this equals the valuation net assets.");
            // No Base own funds are rebuilt in this branch, so the change is shown as not
            // applicable rather than derived.
            b.NotApplicable("sens.of.change", "Own-funds change", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, ["OwnFundsChange"]);
        }

        // --- Solvency II capital: SCR and its modules ------------------------------------------------
        b.Group("Solvency II capital under the scenario",
            alvirio ? "The Solvency II capital calculation is rerun on the scenario balance sheet."
                : "Solvency II is off, so no SCR is calculated.");
        if (alvirio)
        {
            // Shown for reference only: it is not an operand of the SCR formula, being already
            // contained in the Basic SCR.
            var sMarket = b.Input("sens.market", "Market risk SCR", row.ScenarioMarketScr,
                reference: Regulation.Alvirio.MarketModule,
                source: "Market risk module recalculated under the scenario",
                cells: ["ScenarioMarketScr"]);
            var sBscr = b.Input("sens.bscr", "Basic SCR", row.ScenarioBasicScr,
                reference: Regulation.Alvirio.Bscr,
                source: "Basic SCR recalculated under the scenario (all modules combined with the correlation matrix)",
                cells: ["ScenarioBasicScr"]);
            var sOpRisk = b.Input("sens.op", "Operational risk", row.ScenarioOperationalRisk,
                reference: Regulation.Alvirio.OperationalRisk,
                source: "Operational risk recalculated under the scenario",
                cells: ["ScenarioOperationalRisk"]);
            // Both loss absorbency amounts enter the SCR formula as positive values that are
            // subtracted.
            var sLacTp = b.Input("sens.lactp", "Loss absorbency of technical provisions", row.ScenarioLacTp,
                reference: Regulation.Alvirio.LossAbsorbency,
                source: "Adjustment for the loss-absorbing capacity of technical provisions under the scenario",
                cells: ["ScenarioLacTp"]);
            var sLacDt = b.Input("sens.lacdt", "Loss absorbency of deferred taxes", row.ScenarioLacDt,
                reference: Regulation.Alvirio.LossAbsorbency,
                source: "Adjustment for the loss-absorbing capacity of deferred taxes under the scenario",
                cells: ["ScenarioLacDt"]);
            // Example: Basic SCR 500, operational risk 30, loss absorbency 40 and 60 give 430; if
            // the adjustments exceeded 530, the floor gives 0. The value shown is the row's
            // ScenarioTotalScr, which the description says can come from another capital model, so
            // it need not equal the formula.
            var sScr = Derive(b, "sens.scr", "Scenario SCR", row.ScenarioTotalScr,
                "MAX(0,{0}+{1}-{2}-{3})", [sBscr, sOpRisk, sLacTp, sLacDt],
                "Basic SCR + operational risk − loss absorbency adjustments, not below zero",
                "SCR of the capital model for this scenario (partial internal model or external capital amounts where they apply)",
                ExplanationFormat.Amount, Regulation.Alvirio.Scr, cells: ["ScenarioTotalScr"]);
            // An empty or whitespace-only method on the row is shown as Standard Formula.
            b.Text("sens.scr.method", "SCR method",
                string.IsNullOrWhiteSpace(row.ScenarioScrMethod) ? "Standard Formula" : row.ScenarioScrMethod,
                source: "Capital model setting of the run (Regulatory parameters → Solvency II)",
                cells: ["ScenarioScrMethod"]);
            // Unlike the Base net assets and Base own funds, the Base SCR is read from the row and
            // not rebuilt from a change.
            var sScrBase = b.Input("sens.scr.base", "Base SCR", row.BaseScr,
                reference: Regulation.Alvirio.Scr,
                source: "SCR of the Base scenario, calculated at the start of the same sensitivity run",
                cells: ["BaseScr"]);
            // Example: scenario SCR 430 against a Base SCR of 400 gives a change of 30.
            Derive(b, "sens.scr.change", "SCR change", row.ScenarioScrChange,
                "{0}-{1}", [sScr, sScrBase],
                "Scenario SCR − Base SCR", "Change in SCR against the Base scenario",
                cells: ["ScenarioScrChange"]);
            // No floor is applied, so free surplus can be negative: own funds 75 against an SCR of
            // 430 gives −355.
            Derive(b, "sens.surplus", "Free surplus", row.FreeSurplus,
                "{0}-{1}", [sOwnFunds, sScr],
                "Own funds − scenario SCR", "Own funds in excess of the scenario SCR",
                cells: ["FreeSurplus"]);

            // The ratio is nullable on the row; a value is derived as own funds over scenario SCR,
            // for example 150 ÷ 100 = 1.5, and a null gives a not-applicable entry with the same
            // key and cells.
            if (row.EffectiveDashboardSolvencyRatio is { } ratio)
                Derive(b, "sens.ratio", "Solvency ratio", ratio,
                    "{0}/{1}", [sOwnFunds, sScr],
                    "Own funds ÷ scenario SCR", "Solvency ratio under the scenario",
                    ExplanationFormat.Ratio, cells: ["DashboardSolvencyRatioDisplay", "DashboardSolvencyRatio"],
                    note: "Directly comparable with the Solvency II results page when this scenario is chosen at the top of the window.");
            else
                b.NotApplicable("sens.ratio", "Solvency ratio",
                    "No ratio: the scenario SCR is not positive or the balance sheet lacks an asset or a liability side.",
                    ExplanationFormat.Ratio, cells: ["DashboardSolvencyRatioDisplay", "DashboardSolvencyRatio"]);

            // Same pattern with the Base SCR as denominator, so scenario own funds 150 over a Base
            // SCR of 120 gives 1.25.
            if (row.EffectiveSolvencyRatioAtBaseScr is { } ratioBase)
                Derive(b, "sens.ratio.base", "Valuation-only ratio (Base SCR)", ratioBase,
                    "{0}/{1}", [sOwnFunds, sScrBase],
                    "Own funds ÷ Base SCR", "Scenario own funds over the Base SCR",
                    ExplanationFormat.Ratio, cells: ["SolvencyRatioAtBaseScrDisplay", "SolvencyRatioAtBaseScr"],
                    note: "Holds capital at the Base SCR so that only the valuation effect of the scenario shows.");
            else
                b.NotApplicable("sens.ratio.base", "Valuation-only ratio (Base SCR)",
                    "No ratio: the Base SCR is not positive or the balance sheet lacks an asset or a liability side.",
                    ExplanationFormat.Ratio, cells: ["SolvencyRatioAtBaseScrDisplay", "SolvencyRatioAtBaseScr"]);
        }
        else
        {
            // Every SCR-group key of the Solvency II branch is repeated here as not applicable, so
            // each of those cells still resolves.
            b.NotApplicable("sens.market", "Market risk SCR", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.MarketModule, ["ScenarioMarketScr"]);
            b.NotApplicable("sens.bscr", "Basic SCR", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.Bscr, ["ScenarioBasicScr"]);
            b.NotApplicable("sens.op", "Operational risk", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.OperationalRisk, ["ScenarioOperationalRisk"]);
            b.NotApplicable("sens.lactp", "Loss absorbency of technical provisions", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.LossAbsorbency, ["ScenarioLacTp"]);
            b.NotApplicable("sens.lacdt", "Loss absorbency of deferred taxes", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.LossAbsorbency, ["ScenarioLacDt"]);
            b.NotApplicable("sens.scr", "Scenario SCR", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.Scr, ["ScenarioTotalScr"]);
            // The method is text, so it is marked with the Text format and no regulation
            // reference.
            b.NotApplicable("sens.scr.method", "SCR method", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Text, null, ["ScenarioScrMethod"]);
            b.NotApplicable("sens.scr.base", "Base SCR", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, Regulation.Alvirio.Scr, ["BaseScr"]);
            b.NotApplicable("sens.scr.change", "SCR change", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, null, ["ScenarioScrChange"]);
            b.NotApplicable("sens.surplus", "Free surplus", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Amount, null, ["FreeSurplus"]);
            b.NotApplicable("sens.ratio", "Solvency ratio", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Ratio, null, ["DashboardSolvencyRatioDisplay", "DashboardSolvencyRatio"]);
            b.NotApplicable("sens.ratio.base", "Valuation-only ratio (Base SCR)", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Ratio, null, ["SolvencyRatioAtBaseScrDisplay", "SolvencyRatioAtBaseScr"]);
        }

        // --- Volatility adjustment under the scenario ------------------------------------------------
        b.Group("Volatility adjustment", "");
        if (alvirio)
        {
            // The VA is shown in basis points with the Number format; here the format and source
            // are passed by position rather than by name.
            var sVa = b.Input("sens.va", "Volatility adjustment", row.VolatilityAdjustmentBp,
                ExplanationFormat.Number,
                "VA of the reporting currency under this scenario: the scenario's spread shock moves the VA (zero when no VA is set up)",
                Regulation.Valuation.VolatilityAdjustment, unit: "bp",
                cells: ["VolatilityAdjustmentBp"]);
            // Base VA is rebuilt as scenario minus change, e.g. 25 bp − 5 bp = 20 bp. No cells are
            // given, so no grid cell maps to this entry.
            var sVaBase = b.Input("sens.va.base", "Base-scenario volatility adjustment",
                row.VolatilityAdjustmentBp - row.VolatilityAdjustmentChangeBp,
                ExplanationFormat.Number,
                "VA of the reporting currency in the Base scenario",
                Regulation.Valuation.VolatilityAdjustment, unit: "bp");
            Derive(b, "sens.va.change", "VA change", row.VolatilityAdjustmentChangeBp,
                "{0}-{1}", [sVa, sVaBase],
                "Scenario VA − Base VA", "Change in the VA against the Base scenario",
                ExplanationFormat.Number, cells: ["VolatilityAdjustmentChangeBp"], unit: "bp");
        }
        else
        {
            // Only the VA and its change get not-applicable entries; the off branch has no Base VA
            // entry at all.
            b.NotApplicable("sens.va", "Volatility adjustment", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Number, Regulation.Valuation.VolatilityAdjustment, ["VolatilityAdjustmentBp"]);
            b.NotApplicable("sens.va.change", "VA change", "Not calculated: Solvency II was switched off for the sensitivity run.",
                ExplanationFormat.Number, Regulation.Valuation.VolatilityAdjustment, ["VolatilityAdjustmentChangeBp"]);
        }

        // --- FX overlay under the scenario ---------------------------------------------------------
        b.Group("FX overlay",
            "Hedges are set on the pre-stress balance sheet and carried into the scenario; totals over all enabled FX overlay policies.");
        // Signed amount: a negative target means foreign currency sold, and the synthetic and
        // residual lines below keep that sign.
        var sFxTarget = b.Input("sens.fx.target", "FX overlay target hedge", row.FxOverlayTargetHedgeBase,
            source: "Earmarked foreign-currency exposure × target hedge ratio, summed over the FX overlay policies (negative = foreign currency sold)",
            cells: ["FxOverlayTargetHedgeBase"]);
        var sFxActual = b.Input("sens.fx.actual", "FX actual hedge", row.FxOverlayActualHedgeBase,
            source: "Entered FX derivatives linked to the FX overlay policies",
            cells: ["FxOverlayActualHedgeBase"]);
        // Example: target −100 and actual −70 give a synthetic top-up of −30.
        var sFxSynthetic = Derive(b, "sens.fx.synthetic", "FX synthetic top-up", row.FxOverlaySyntheticTopUpBase,
            "{0}-{1}", [sFxTarget, sFxActual],
            "Target hedge − actual hedge",
            "Sum of the policies' synthetic top-ups (zero for policies set to actual trades only)",
            cells: ["FxOverlaySyntheticTopUpBase"]);
        // The unhedged exposure is backed out from the stored residual so the sum in the next
        // entry returns the residual exactly: residual 20, actual −70 and synthetic −30 give 120,
        // and 120 − 70 − 30 = 20.
        var sFxPhysical = b.Input("sens.fx.physical", "Unhedged FX exposure",
            row.FxOverlayResidualExposureBase - row.FxOverlayActualHedgeBase - row.FxOverlaySyntheticTopUpBase,
            source: "Earmarked foreign-currency assets less matched liabilities of the FX overlay policies");
        Derive(b, "sens.fx.residual", "FX residual exposure", row.FxOverlayResidualExposureBase,
            "{0}+{1}+{2}", [sFxPhysical, sFxActual, sFxSynthetic],
            "Unhedged exposure + actual hedge + synthetic top-up",
            "Residual FX exposure after the hedges",
            cells: ["FxOverlayResidualExposureBase"]);

        // --- Collateral calls and liquid assets, under the scenario --------------------------------
        b.Group("Collateral calls and liquid assets",
            "The collateral the company must post in the scenario against the liquid assets it can post. Calls in its favour and collateral received are not counted.");
        // Only falls in value count, netted per counterparty, so this amount is never reduced by a
        // gain elsewhere.
        var sCallDerivatives = b.Input("sens.liq.derivatives", "Derivative margin calls", row.CollateralCallDerivatives,
            source: "Fall in value of each counterparty's derivatives under the scenario, netted within the counterparty (a gain is not a call)",
            cells: ["CollateralCallDerivatives"]);
        var sCallFinancing = b.Input("sens.liq.financing", "Repo and securities-loan calls", row.CollateralCallFinancing,
            source: "Fall in value of the securities transferred under repos and sell-buy backs, revalued with their linked underlying asset, and the cash to return under securities loans against cash (× the target collateralisation)",
            cells: ["CollateralCallFinancing"]);
        var sCallFunds = b.Input("sens.liq.funds", "Levered fund calls", row.CollateralCallFunds,
            source: "Fall in value of each fund that borrows (with negative look-through rows), paid in to restore its leverage",
            cells: ["CollateralCallFunds"]);
        // Example: derivative calls 50, financing calls 30 and fund calls 20 give calls of 100.
        var sCalls = Derive(b, "sens.liq.calls", "Collateral calls", row.CollateralCalls,
            "{0}+{1}+{2}", [sCallDerivatives, sCallFinancing, sCallFunds],
            "Derivative + repo and securities-loan + levered fund calls",
            "Collateral to post in the scenario",
            cells: ["CollateralCalls"]);
        var sLiquid = b.Input("sens.liq.assets", "Liquid assets after haircuts", row.LiquidAssets,
            source: "Cash and government bonds of credit quality step 0 or 1 at their scenario values, less the part transferred under repos and loans, the bonds after the haircut on government collateral (a Solvency II scalar parameter, 3% by default)",
            cells: ["LiquidAssets"]);
        // Can be negative when calls exceed liquid assets: 80 of liquid assets against 100 of
        // calls leaves −20.
        Derive(b, "sens.liq.headroom", "Liquidity headroom", row.LiquidityHeadroom,
            "{0}-{1}", [sLiquid, sCalls],
            "Liquid assets after haircuts − collateral calls",
            "Liquid assets left after the calls",
            cells: ["LiquidityHeadroom"]);
        // Present only for parallel rate rises. Example: a 100 bp rise, Base liquid assets 500,
        // calls 200 and a fall in liquid assets of 50 give 100 × 500 ÷ 250 = 200 bp.
        if (row.RateRiseCoveredBp is { } rateRiseCovered)
            b.Input("sens.liq.covered", "Parallel rate rise covered", rateRiseCovered,
                ExplanationFormat.Number,
                "Rise of this scenario × Base liquid assets ÷ (calls + fall of the liquid assets): the parallel rise whose calls the Base liquid assets would just meet, scaling this scenario linearly",
                unit: "bp", cells: ["RateRiseCoveredBp"]);
        else
            b.NotApplicable("sens.liq.covered", "Parallel rate rise covered", "Given for a parallel rate rise only",
                ExplanationFormat.Amount, cells: ["RateRiseCoveredBp"]);

        // --- Regime comparison
        AddRegimeSensitivity(b, row, ctx);

        // The headline is the scenario SCR when Solvency II is on and the change in valuation net
        // assets when it is off; the search runs after the regime comparison has been added.
        var sectionForHeadline = b.Section.FindByCell(alvirio ? "ScenarioTotalScr" : "ValuationNetAssetsChange");
        // If no entry carries that cell, the total assets key is used as the headline instead.
        b.Headline(sectionForHeadline?.Key ?? sTotalAssets);
        // The builder assembles the entries added above, in the order added, into the returned
        // section.
        return b.Build();
    }
}
