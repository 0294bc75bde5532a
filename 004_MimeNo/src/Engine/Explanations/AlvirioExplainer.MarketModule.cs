/*
 * Explains the market-risk charge of a Solvency II calculation. It traces the interest, spread,
 * equity and property charges from item-level inputs to the figures on the calculation summary,
 * then combines them with the currency and concentration charges through the market correlation
 * matrix. `AddMarket` registers inputs with the builder, and each `Input` or `Derive` call returns
 * a cell name. Later formulas refer to those names through `{n}` placeholders, so every cell must
 * be created before a formula uses it. The linked-liability profile is built once, ahead of the
 * spread, equity and property steps, because its share cells decide which formula each of those
 * steps uses. The binding interest direction recorded on the summary selects the correlation
 * matrix used at the end.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Solvency II explanations. Formulas cite the Delegated Act (2015/35) and
/// every input <see cref="ExplanationBuilder.Input" /> names is a title already on the screen it quotes.
/// </summary>
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the whole market group and returns the cell that closes it. With `sf` true, the
    /// aggregated standard-formula cell is the result and is titled plainly "Market risk".
    /// Otherwise the aggregate is marked "(standard formula)", and a separate input quoting
    /// `summary.MarketScr` becomes the result.
    /// </summary>
    private static string AddMarket(ExplanationBuilder b, ExplanationContext context, bool sf)
    {
        // The summary holds every charge each `Derive` call checks its formula against; the
        // package holds the item lists summed into the inputs.
        CalculationSummary summary = context.Results.Summary;
        CalculationPackage results = context.Results;
        RunModel run = context.Run;
        // The market module reads the charges written on the summary: the binding-direction
        // interest charge, the equity charges and the property charges.

        b.Group("Market risk", "Six sub-modules combined with the market correlation matrix; the binding interest direction selects the matrix (Art 164).");

        // The interest rate inputs are the portfolio's net value before and after the shock:
        // each item keeps its own sign and a reinsurer's share of a liability counts for +1.
        // Any input a sheet prints is quoted by its title, and an input the sheet does not print
        // carries its construction, so no reader has to open the source to learn what was summed.
        double netValue = results.Assets.Sum(a => a.BaseValue) - results.Liabilities.Sum(l => l.BaseBel - l.ReinsuranceRecoverable) + results.Derivatives.Sum(x => x.BaseValue) + results.SecuritiesFinancingTransactions.Sum(x => x.BaseValue);
        // Built the same way as the base net value but from the up-shocked values. Example base:
        // assets 100, best estimate 80 with a reinsurers' share of 10, derivatives 5 and financing
        // 0 give 100 − (80 − 10) + 5 = 35.
        double netValueUp = results.Assets.Sum(a => a.InterestUpValue) - results.Liabilities.Sum(l => l.InterestUpBel - l.ReinsuranceRecoverableUp) + results.Derivatives.Sum(x => x.InterestUpValue) + results.SecuritiesFinancingTransactions.Sum(x => x.InterestUpValue);
        double netValueDown = results.Assets.Sum(a => a.InterestDownValue) - results.Liabilities.Sum(l => l.InterestDownBel - l.ReinsuranceRecoverableDown) + results.Derivatives.Sum(x => x.InterestDownValue) + results.SecuritiesFinancingTransactions.Sum(x => x.InterestDownValue);
        // The returned string is the cell name that the two loss formulas below reference as
        // `{0}`.
        string RIR_BaseValue = b.Input("alvirio.p.ir.base", "Assets less liabilities before the shock", netValue, ExplanationFormat.Amount, "Assets + derivatives + financing − best estimate liabilities net of the reinsurers' share (item values)", Regulation.Alvirio.Interest);
        string RIR_NetValueUp = b.Input("alvirio.p.ir.upvalue", "Assets less liabilities after the upward shock", netValueUp, ExplanationFormat.Amount, "Every item revalued with the upward-shocked curves", Regulation.Alvirio.InterestUp);
        string RIR_NetValueDown = b.Input("alvirio.p.ir.downvalue", "Assets less liabilities after the downward shock", netValueDown, ExplanationFormat.Amount, "Every item revalued with the downward-shocked curves", Regulation.Alvirio.InterestDown);
        // Placeholders index the cell-name array. With a base of 35 and an up value of 30 the loss
        // is 5; an up value of 40 would give MAX(0,−5) = 0.
        string RIR_Up = Derive(b, "alvirio.p.ir.up", "Loss under the upward shock", summary.InterestUpLoss, "MAX(0,{0}-{1})", new[] { RIR_BaseValue, RIR_NetValueUp }, ExplanationFormat.Amount,
                "Net value − net value after the shock, not below zero", "Portfolio up loss", Regulation.Alvirio.InterestUp, new[] { "Summary.InterestUpLoss" });
        // The same floor at zero applies, so a shock that raises the net value never produces a
        // negative loss.
        string RIR_Down = Derive(b, "alvirio.p.ir.down", "Loss under the downward shock", summary.InterestDownLoss, "MAX(0,{0}-{1})", new[] { RIR_BaseValue, RIR_NetValueDown }, ExplanationFormat.Amount,
                "Net value − net value after the shock, not below zero", "Portfolio down loss", Regulation.Alvirio.InterestDown, new[] { "Summary.InterestDownLoss" });
        // With an up loss of 5 and a down loss of 3 the charge is 5. The note then names the up
        // shock as binding, using the direction stored on the summary rather than recomputing it.
        string RIR = Derive(b, "alvirio.p.ir", "Interest rate risk", summary.InterestScr, "MAX({0},{1})", [RIR_Up, RIR_Down], ExplanationFormat.Amount,
                "Larger of the up and down losses", "Portfolio interest rate charge", Regulation.Alvirio.Interest, new[] { "Summary.InterestScr" },
                "The " + DirectionWords(summary.InterestBindingDirection) + " shock binds; it also selects the correlation matrix.");
        // Called only after the interest charge cell exists.
        AddGeneratedInterestShocks(b, context);

        // A linked liability's assets back the loss where they fall, so the loss the other way round
        // is lost too and a symmetric stress cancels. The asset-side charges fall by the share of
        // their own basis those liabilities' assets hold: an equity charge by the shares of equity,
        // the market charges by the other assets. Only where the assets differ; `LinkedShare` is
        // then the equity-weighted (equity) or net-value-weighted (other) share of the basis.
        AlvirioLinkedLiabilityProfile linked = AlvirioLinkedLiabilities.Profile(run, results);
        // All four share cells start null, and a null cell later selects the formula variant
        // without a linked-liability term. They stay null when the profile is inactive.
        string LinkedShareCell = null, LinkedShareCellEq1 = null, LinkedShareCellEq2 = null, LinkedShareCellPr = null;
        // Non-uniform case: each charge type gets its own share, computed as the offset on that
        // charge divided by the total of that charge through `Ratio`.
        if (linked.Active && !linked.Uniform)
        {
            // The spread share uses the other-asset offset. Offsets of 20 on spread charges of 80
            // give 25%; a zero total gives 0% instead of dividing by zero.
            LinkedShareCell = b.Input("alvirio.p.linked.sp", "Share of the asset spread charges borne by linked liabilities",
                    Ratio(linked.OtherOffset(results.Assets, a => a.SpreadScr), results.Assets.Sum(a => a.SpreadScr)), ExplanationFormat.Percent,
                    "Σ over the assets of the share of their equity part (equity charges) or other part (spread and property charges) that backs the linked liabilities × their charge, ÷ the charges. Fund mix: a unit-linked fund's equity share is backed by the equity holdings and the rest by the other holdings; holdings marked with a liability's id back that liability.",
                    Regulation.Alvirio.MarketModule);
            // Where the assets differ the share is the asset-weighted ratio the simulation applies
            // per asset; a fund's other holdings back the liability only where they are marked with
            // its id, so "fund mix" decides how far that reaches.
            LinkedShareCellEq1 = b.Input("alvirio.p.linked.eq1", "Share of the asset type 1 equity charges borne by linked liabilities", Ratio(linked.EquityOffset(results.Assets, a => a.EquityType1Scr), results.Assets.Sum(a => a.EquityType1Scr)), ExplanationFormat.Percent,
                "Σ over the assets of the share of their equity part (equity charges) or other part (spread and property charges) that backs the linked liabilities × their charge, ÷ the charges. Fund mix: a unit-linked fund's equity share is backed by the equity holdings and the rest by the other holdings; holdings marked with a liability's id back that liability.",
                Regulation.Alvirio.MarketModule);
            // Type 2 charges use the equity-part offset, like type 1, but are summed over the type
            // 2 charges.
            LinkedShareCellEq2 = b.Input("alvirio.p.linked.eq2", "Share of the asset type 2 equity charges borne by linked liabilities", Ratio(linked.EquityOffset(results.Assets, a => a.EquityType2Scr), results.Assets.Sum(a => a.EquityType2Scr)), ExplanationFormat.Percent,
                "Σ over the assets of the share of their equity part (equity charges) or other part (spread and property charges) that backs the linked liabilities × their charge, ÷ the charges. Fund mix: a unit-linked fund's equity share is backed by the equity holdings and the rest by the other holdings; holdings marked with a liability's id back that liability.",
                Regulation.Alvirio.MarketModule);
            // Property uses the other-asset offset, like spread, but is weighted by the property
            // charges.
            LinkedShareCellPr = b.Input("alvirio.p.linked.pr", "Share of the asset property charges borne by linked liabilities", Ratio(linked.OtherOffset(results.Assets, a => a.PropertyScr), results.Assets.Sum(a => a.PropertyScr)), ExplanationFormat.Percent,
                "Σ over the assets of the share of their equity part (equity charges) or other part (spread and property charges) that backs the linked liabilities × their charge, ÷ the charges. Fund mix: a unit-linked fund's equity share is backed by the equity holdings and the rest by the other holdings; holdings marked with a liability's id back that liability.",
                Regulation.Alvirio.MarketModule);
        }
        else if (linked.Active)
        {
            // Uniform case: a single pass-through share, built from the linked amount and the
            // asset base, serves every charge type.
            string numerator = b.Input("alvirio.p.linked.amount", "Liabilities moving with their assets", linked.LinkedAmount, ExplanationFormat.Amount,
                "Σ best estimate × market sensitivity (Liabilities tab: \"ALVIRIO_MarketSensitivity\")", Regulation.Alvirio.MarketModule);
            string denominator = b.Input("alvirio.p.linked.assets", "Assets backing the liabilities", linked.AssetBase, ExplanationFormat.Amount,
                "Positive values of the assets; simplification: the linked share is backed pro rata by the whole portfolio", Regulation.Alvirio.MarketModule);
            // The share is capped at 100%. Linked liabilities of 60 over assets of 200 give 30%;
            // linked liabilities of 250 over the same assets give 100%.
            string linkedShare = Derive(b, "alvirio.p.linked", "Share of asset losses passed to liabilities", linked.PassThrough, "MIN(1,{0}/{1})", [numerator, denominator], ExplanationFormat.Percent,
                "Linked liabilities ÷ assets, at most 100%", "Share of the asset-side equity, property, spread and currency losses borne by the linked liabilities",
                Regulation.Alvirio.MarketModule);
            // All four share cells point to the same cell, so the spread, equity and property
            // formulas each reference one shared share.
            LinkedShareCellEq1 = linkedShare;
            LinkedShareCellEq2 = linkedShare;
            LinkedShareCellPr = linkedShare;
            LinkedShareCell = linkedShare;
        }

        // This sum is the `{0}` term that the linked share multiplies in the linked spread
        // variants.
        string assetSpread = b.Input("alvirio.p.sp.assets", "Spread charges of assets", results.Assets.Sum(a => a.SpreadScr), ExplanationFormat.Amount,
                "Sum of the asset spread charges (Assets grid, ALVIRIO spread SCR)", Regulation.Alvirio.SpreadBonds);
        // Credit derivatives are quoted from the summary's Article 179 total rather than summed
        // here, so none of them appears in the signed sum that follows.
        string derivativesSpread = b.Input("alvirio.p.sp.cds", "Credit derivative spread charges", summary.CreditDerivativeSpreadScr, ExplanationFormat.Amount,
                "Sum of the Article 179 charges of credit derivatives", Regulation.Alvirio.SpreadCreditDerivatives, cells: new[] { "Summary.CreditDerivativeSpreadScr" });
        // Only non-credit derivatives enter this signed sum, so the two derivative terms do not
        // overlap. A gain is negative here and lowers the spread charge.
        string otherDerivativesSpread = b.Input("alvirio.p.sp.other", "Signed spread losses of other derivatives", results.Derivatives.Where(d => !DerivativeCatalog.IsCreditDerivative(d.DerivativeType)).Sum(d => d.UnderlyingSpreadWideningLoss),
                ExplanationFormat.Amount, "Other derivatives revalued with their underlying spread widened (a gain reduces the total)", Regulation.Alvirio.Spread);
        // Four spread formulas are possible, chosen by whether a linked share and a matching
        // adjustment offset exist. Example: assets 100, share 25%, credit derivatives 10, other
        // derivatives −5 and offset 20 give MAX(0,100−25−20+10−5) = 60.
        string matchingAdjustmentOffset = null;
        // The offset cell is created only when there are matching adjustment portfolios; otherwise
        // it stays null and the variants without it are chosen.
        if (results.MatchingAdjustmentStress.Count > 0)
        {
            // The portfolio count is written into the description, so the text matches the number
            // of stressed portfolios.
            matchingAdjustmentOffset = b.Input("alvirio.p.sp.ma", "Matching adjustment offset", summary.MatchingAdjustmentSpreadOffset, ExplanationFormat.Amount,
                $"Fall of the best estimates of the {results.MatchingAdjustmentStress.Count} matching adjustment portfolio(s) in the spread risk scenario, " +
                "net of the reinsurers' share (Liability Results)", Regulation.Alvirio.SpreadMatchingAdjustment, cells: new[] { "Summary.MatchingAdjustmentSpreadOffset" });
        }
        // The asset-side charges net of the linked share first, then the liability-side offset.
        string SP = LinkedShareCell is null
            ? matchingAdjustmentOffset is null
                ? Derive(b, "alvirio.p.sp", "Spread risk", summary.SpreadScr, "MAX(0,{0}+{1}+{2})", [assetSpread, derivativesSpread, otherDerivativesSpread], ExplanationFormat.Amount,
                    "Sum of the spread charges, not below zero", "Portfolio spread charge", Regulation.Alvirio.Spread, new[] { "Summary.SpreadScr" })
                : Derive(b, "alvirio.p.sp", "Spread risk", summary.SpreadScr, "MAX(0,{0}-{3}+{1}+{2})", [assetSpread, derivativesSpread, otherDerivativesSpread, matchingAdjustmentOffset],
                    ExplanationFormat.Amount, "Asset charges less the matching adjustment offset, plus derivative charges, not below zero", "Portfolio spread charge", Regulation.Alvirio.Spread, new[] { "Summary.SpreadScr" })
            : matchingAdjustmentOffset is null
                ? Derive(b, "alvirio.p.sp", "Spread risk", summary.SpreadScr, "MAX(0,{0}-{3}*{0}+{1}+{2})", [assetSpread, derivativesSpread, otherDerivativesSpread, LinkedShareCell],
                    ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities, plus derivative charges, not below zero", "Portfolio spread charge", Regulation.Alvirio.Spread, new[] { "Summary.SpreadScr" })
                : Derive(b, "alvirio.p.sp", "Spread risk", summary.SpreadScr, "MAX(0,{0}-{3}*{0}-{4}+{1}+{2})", [assetSpread, derivativesSpread, otherDerivativesSpread, LinkedShareCell, matchingAdjustmentOffset],
                    ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities and the matching adjustment offset, plus derivative charges, not below zero", "Portfolio spread charge", Regulation.Alvirio.Spread, new[] { "Summary.SpreadScr" });

        // This sum is the `{0}` term that the type 1 linked share multiplies.
        string type1FromAssets = b.Input("alvirio.p.eq.t1items", "Type 1 charges of assets", results.Assets.Sum(a => a.EquityType1Scr), ExplanationFormat.Amount,
                "Sum of the asset type 1 charges", Regulation.Alvirio.EquityStandard);
        // Derivatives flagged as type 2 are left out here and summed separately below, so each
        // derivative counts in exactly one equity type.
        string type1FromContracts = b.Input("alvirio.p.eq.derivatives", "Signed equity losses of derivatives", results.Derivatives.Where(d => !d.EquityStressIsType2).Sum(d => d.EquityStressLoss),
                ExplanationFormat.Amount, "Derivatives revalued with their equity underlying stressed (a gain reduces the total)", Regulation.Alvirio.EquityStandard);
        // Example with a linked share: asset charges 50, share 20% and derivative losses −5 give
        // MAX(0,50−10−5) = 35.
        string EQt1 = LinkedShareCellEq1 is null
            ? Derive(b, "alvirio.p.eq.t1", "Type 1 equity charge", summary.EquityType1Scr, "MAX(0,{0}+{1})", [type1FromAssets, type1FromContracts], ExplanationFormat.Amount,
                "Asset charges + derivative losses, not below zero", "Portfolio type 1 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType1Scr" })
            : Derive(b, "alvirio.p.eq.t1", "Type 1 equity charge", summary.EquityType1Scr, "MAX(0,{0}-{2}*{0}+{1})", [type1FromAssets, type1FromContracts, LinkedShareCellEq1],
                ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities + derivative losses, not below zero", "Portfolio type 1 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType1Scr" });
        // The type 2 asset charges are always created, even at zero, because every type 2 formula
        // refers to them.
        string type2FromAssets = b.Input("alvirio.p.eq.t2items", "Type 2 charges of assets", results.Assets.Sum(a => a.EquityType2Scr), ExplanationFormat.Amount,
                "Sum of the asset type 2 charges", Regulation.Alvirio.EquityStandard);
        // The type 2 side of a derivative is a flag on the derivative, not the asset's stress-type number.
        var type2Derivatives = results.Derivatives.Where(d => d.EquityStressIsType2).ToList();
        // The derivative cell exists only when flagged derivatives exist. When it is null, the
        // formula has no derivative term and the linked share moves to `{1}`.
        string type2FromContracts = type2Derivatives.Count == 0 ? null : b.Input("alvirio.p.eq.t2derivatives", "Signed type 2 losses of derivatives", type2Derivatives.Sum(d => d.EquityStressLoss), ExplanationFormat.Amount,
                "Derivatives on commodities and other alternative investments revalued under the type 2 stress (a gain reduces the total)", Regulation.Alvirio.EquityStandard);
        // The placeholder indices differ between the variants, so the array order must stay
        // matched to each expression.
        string EQt2 = LinkedShareCellEq2 is null
            ? type2FromContracts is null
                ? Derive(b, "alvirio.p.eq.t2", "Type 2 equity charge", summary.EquityType2Scr, "MAX(0,{0})", new[] { type2FromAssets }, ExplanationFormat.Amount,
                    "Asset charges, not below zero", "Portfolio type 2 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType2Scr" })
                : Derive(b, "alvirio.p.eq.t2", "Type 2 equity charge", summary.EquityType2Scr, "MAX(0,{0}+{1})", [type2FromAssets, type2FromContracts], ExplanationFormat.Amount,
                    "Asset charges + derivative losses, not below zero", "Portfolio type 2 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType2Scr" })
            : type2FromContracts is null
                ? Derive(b, "alvirio.p.eq.t2", "Type 2 equity charge", summary.EquityType2Scr, "MAX(0,{0}-{1}*{0})", [type2FromAssets, LinkedShareCellEq2],
                    ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities, not below zero", "Portfolio type 2 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType2Scr" })
                : Derive(b, "alvirio.p.eq.t2", "Type 2 equity charge", summary.EquityType2Scr, "MAX(0,{0}-{2}*{0}+{1})", [type2FromAssets, type2FromContracts, LinkedShareCellEq2],
                    ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities + derivative losses, not below zero", "Portfolio type 2 equity charge", Regulation.Alvirio.EquityStandard, new[] { "Summary.EquityType2Scr" });

        // Article 169: a symmetric adjustment moves both shocks up or down, bounded by a scalar cap.
        b.Input("alvirio.p.eq.sa", "Symmetric adjustment of the equity shocks", AlvirioEquityRisk.SymmetricAdjustment(run), ExplanationFormat.Percent, SymmetricAdjustmentSource, Regulation.Alvirio.SymmetricAdjustment, null,
            "Added to the type 1 and type 2 shocks and, at 77% / 92%, to the qualifying infrastructure shocks; strategic participations and long-term equity have none.");
        // The correlation cell is the third reference of the equity expression, after the type 1
        // and type 2 charges.
        string CorrelationRho = b.Input("alvirio.p.eq.rho", "Correlation between type 1 and type 2", AlternativeInvestmentEngine.Type1Type2Correlation(run), ExplanationFormat.Factor, CorrelationSource, Regulation.Alvirio.Equity);
        // `EquityExpression` is applied to the array [type 1, type 2, correlation] in that order
        // and checked against the summary's equity charge.
        string EQ = Derive(b, "alvirio.p.eq", "Equity risk", summary.EquityScr, EquityExpression, [EQt1, EQt2, CorrelationRho], ExplanationFormat.Amount,
                EquityFormula, "Portfolio equity charge", Regulation.Alvirio.Equity, new[] { "Summary.EquityScr" });

        // This sum is the `{0}` term that the property linked share multiplies.
        string propertyFromAssets = b.Input("alvirio.p.pr.assets", "Property charges of assets", results.Assets.Sum(a => a.PropertyScr), ExplanationFormat.Amount,
                "Sum of the asset property charges (look-through for funds)", Regulation.Alvirio.Property);
        // Unlike spread and equity, every derivative enters this sum; none is filtered out.
        string propertyFromContracts = b.Input("alvirio.p.pr.derivatives", "Signed property losses of derivatives", results.Derivatives.Sum(d => d.PropertyStressLoss),
                ExplanationFormat.Amount, "Derivatives revalued with their property underlying stressed", Regulation.Alvirio.Property);

        // Any total at or below 1e-12 yields 0 rather than a quotient, so an absent or negative
        // charge total gives a 0% share.
        static double Ratio(double part, double whole) => whole > 1e-12 ? part / whole : 0d;

        // Same pattern as type 1 equity: charges 40, share 25% and derivative losses 2 give
        // MAX(0,40−10+2) = 32.
        string PR = LinkedShareCellPr is null
            ? Derive(b, "alvirio.p.pr", "Property risk", summary.PropertyScr, "MAX(0,{0}+{1})", [propertyFromAssets, propertyFromContracts], ExplanationFormat.Amount,
                    "Asset charges + derivative losses, not below zero", "Portfolio property charge", Regulation.Alvirio.Property, new[] { "Summary.PropertyScr" })
            : Derive(b, "alvirio.p.pr", "Property risk", summary.PropertyScr, "MAX(0,{0}-{2}*{0}+{1})", [propertyFromAssets, propertyFromContracts, LinkedShareCellPr],
                    ExplanationFormat.Amount, "Asset charges less the share borne by linked liabilities + derivative losses, not below zero", "Portfolio property charge", Regulation.Alvirio.Property, new[] { "Summary.PropertyScr" });

        // The currency and concentration charges are built by helpers that return their cell names
        // for the aggregation.
        string CU = AddPortfolioCurrency(b, context);
        string CC = AddPortfolioConcentration(b, context);

        // A missing direction is passed on as an empty string, both to select the matrix and to
        // word the table title.
        string binding = summary.InterestBindingDirection ?? string.Empty;
        // The matrix depends on the binding direction, so the interest step's result decides the
        // correlations for every sub-module.
        double[,] matrix = SolvencyCalculationEngine.MarketCorrelationMatrix(run, binding);
        // The identity order maps each module position one-to-one onto the matrix rows and
        // columns.
        int[] order = [0, 1, 2, 3, 4, 5];
        // This array's order must match the matrix rows: interest, equity, property, spread,
        // currency, concentration. Reordering it alone would pair charges with the wrong
        // correlations.
        var modules = new[] { RIR, EQ, PR, SP, CU, CC };
        // The expression from `Aggregation` refers to the six module cells by position. `sf` picks
        // both the title and which summary cells the result is checked against.
        string SCR = Derive(b, "alvirio.p.market.sf", sf ? "Market risk" : "Market risk (standard formula)", summary.StandardFormulaMarketScr, Aggregation(matrix, order), modules, ExplanationFormat.Amount,
                "√(Σ correlation × charge i × charge j)", "Portfolio market charge (standard formula)", Regulation.Alvirio.MarketModule,
                sf ? MarketScrCellsStandardFormula : MarketScrCells);
        // The table shows the same matrix and order used in the formula, so the displayed
        // correlations are those applied.
        b.Table(MatrixTable("Market correlation matrix (" + DirectionWords(binding) + " interest shock binds)", MarketModules, matrix, order,
            "Concentration is uncorrelated with the other sub-modules; scalar parameters may override correlations (\"Corr.*\" rows)."));
        // Outside the standard-formula view, the figure quoted from the capital model source
        // replaces the aggregate as the group's result.
        string marketCell = sf
            ? SCR
            : b.Input("alvirio.p.market", "Market risk used in the SCR", summary.MarketScr, ExplanationFormat.Amount,
                CapitalModelSource(context, "Market"), Regulation.Alvirio.MarketModule, cells: new[] { "Summary.MarketScr" });
        // The group is closed with the same cell that is returned, so callers can reference the
        // market charge that was displayed.
        b.GroupResult(marketCell);
        return marketCell;
    }
}
