/*
 * Builds the explanation cells for the currency, concentration, basic SCR and operational risk
 * results. Each method registers input cells on the ExplanationBuilder, combines them with Derive
 * into a formula cell, optionally adds a supporting table, and returns the id of its result cell.
 * Callers chain these ids: AddBasic takes the market cell id as an argument, and AddOperational
 * needs the basic SCR id that AddBasic returns, so AddBasic must run first. The sf flag selects
 * the standard formula path; otherwise capital model inputs replace the used results while the
 * standard formula workings stay visible.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// In-app explanations for standard formula results. Every cell mirrors the aggregation
/// that SolvencyCalculationEngine executed — the same formulas, matrices and referenced values.
/// </summary>
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    // ===== 5. Currency risk. =====

    private static string AddPortfolioCurrency(ExplanationBuilder b, ExplanationContext context)
    {
        CalculationSummary summary = context.Results.Summary;
        // Scalar is called with the parameter name and 0.25. The resulting stress cell is appended
        // as the last formula input and also feeds every table charge.
        string stress = b.Input("alvirio.p.fx.stress", "Currency stress",
            Scalar(context, "FxStress", 0.25), ExplanationFormat.Percent, FxStressSource, Regulation.Alvirio.Currency);

        // Only non-base-currency rows are kept, because reporting currency positions carry no
        // stress, as the table note states.
        List<CurrencyHedgeProfileRow> positions;
        try
        {
            positions = context.Engine
                .CurrencyHedgeProfile(context.Run, context.Results)
                .Where(x => !x.IsBaseCurrency).ToList();
        }
        catch (Exception exception) when (exception is InvalidOperationException or
                                          ArgumentException or
                                          InvalidDataException)
        {
            // If the hedge profile fails with one of these three exception types, the list is
            // empty. The charge then explains as "0" with no inputs, and no positions table is
            // added; other exception types still propagate.
            positions = [];
        }

        var charges = new List<string>();
        // Per-currency input cells are only created for up to 20 foreign currencies. Above that,
        // the currency cell becomes a plain input (see the else branch).
        if (positions.Count <= 20)
        {
            foreach (CurrencyHedgeProfileRow row in positions)
            {
                // Ids are built from the lower-cased currency code, so each currency gets a
                // distinct cell id within this explanation.
                charges.Add(b.Input("alvirio.p.fx." + Code(row.Currency).ToLowerInvariant(),
                    Clip("Net " + Code(row.Currency) + " position", MaxSumItems), row.ResidualExposure,
                    ExplanationFormat.Amount, "Assets + financing assets − liabilities − financing liabilities + derivative legs in that currency (reporting currency)",
                    Regulation.Alvirio.Currency));
            }
        }

        string currencyCell;
        if (positions.Count <= 20)
        {
            // The expression sums the absolute net positions and multiplies by the stress
            // placeholder, whose index equals charges.Count because stress is appended last.
            // Example: net positions 1,000 and −400 with stress 0.25 give (1,000 + 400) × 0.25 =
            // 350.
            string expression = charges.Count == 0
                ? "0"
                : "(" + string.Join("+", Enumerable.Range(0, charges.Count).Select(i => "ABS(" + Placeholder(i) + ")")) + ")*" +
                  Placeholder(charges.Count);
            // With no charges the input list is empty, so the constant "0" expression has no
            // placeholders to bind and stress is left out.
            List<string> inputs = charges.Count == 0 ? [] : charges.Append(stress).ToList();
            currencyCell = Derive(b, "alvirio.p.fx", "Currency risk", summary.FxScr, expression, inputs,
                ExplanationFormat.Amount, "Σ |net position per foreign currency| × currency stress",
                "Portfolio currency charge, including embedded currency exposure of structured assets", Regulation.Alvirio.Currency,
                ["Summary.FxScr"]);
        }
        else
        {
            // When there are too many currencies, the summary figure is shown as a single input
            // pointing at Summary.FxScr instead of a formula.
            currencyCell = b.Input("alvirio.p.fx", "Currency risk",
                summary.FxScr, ExplanationFormat.Amount, "Σ |net position per foreign currency| × currency stress (table)",
                Regulation.Alvirio.Currency, null, "", default, ["Summary.FxScr"]);
        }

        if (positions.Count > 0)
        {
            // The table is capped at MaxTableRows, but the formula above covers every position.
            // Any rows beyond the cap are omitted from the table only.
            b.Table(new ExplanationTable
            {
                Title = "Net currency positions",
                Columns =
                [
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Assets", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Financing assets", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Liabilities", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Financing liabilities", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Derivative legs", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Net position", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Charge", ExplanationFormat.Amount, b.Currency)
                ],
                Rows = positions.Take(MaxTableRows).Select(x => TableRow(Code(x.Currency), x.PhysicalAssets,
                    x.FinancingAssets, x.PhysicalLiabilities, x.FinancingLiabilities,
                    x.DerivativeHedgeExposure, x.ResidualExposure,
                    Math.Abs(x.ResidualExposure) * (ValueOf(b, stress) ?? 0))).ToList(),
                Note = "Positions in the reporting currency are not stressed."
            });
        }

        return currencyCell;
    }

    // ===== 7. Market risk concentration. =====

    private static string AddPortfolioConcentration(ExplanationBuilder b, ExplanationContext context)
    {
        CalculationSummary summary = context.Results.Summary;
        // Concentration exposures come precomputed in the results; this method only explains them
        // and does not recalculate.
        List<ConcentrationExposureResult> exposures = context.Results.Concentration.Exposures;

        string cell;
        // Per-group inputs are created only while the group count is within MaxSumItems. Otherwise
        // the total is shown as one input referencing Summary.ConcentrationScr.
        if (exposures.Count <= MaxSumItems)
        {
            var charges = new List<string>();
            for (int i = 0; i < exposures.Count; i++)
            {
                // When the issuer group is blank, the issuer name is used as the label. The table
                // rows apply the same fallback so labels match.
                string group = string.IsNullOrWhiteSpace(exposures[i].IssuerGroup) ? exposures[i].Issuer : exposures[i].IssuerGroup;
                // Cell ids use the list index (g0, g1, …) rather than the group name. Ids
                // therefore stay unique even if two groups share a label.
                charges.Add(b.Input("alvirio.p.conc.g" + i.ToString(Inv), Clip("Group charge: " + group, MaxSumItems), exposures[i].Capital,
                    ExplanationFormat.Amount, "Excess exposure over the threshold × factor (issuer group table)", Regulation.Alvirio.Concentration));
            }

            // Group charges combine as the square root of the sum of their squares. Example:
            // charges 30 and 40 give √(900 + 1,600) = 50.
            string expression = charges.Count == 0
                ? "0"
                : "SQRT(" + string.Join("+", Enumerable.Range(0, charges.Count).Select(i => Placeholder(i) + "^2")) + ")";
            cell = Derive(b, "alvirio.p.conc", "Market risk concentration", summary.ConcentrationScr, expression, charges,
                ExplanationFormat.Amount, "√(sum of squared group charges)", "Portfolio concentration charge",
                Regulation.Alvirio.Concentration, ["Summary.ConcentrationScr"]);
        }
        else
        {
            cell = b.Input("alvirio.p.conc", "Market risk concentration", summary.ConcentrationScr, ExplanationFormat.Amount,
                "√(sum of squared group charges) over the issuer group table", Regulation.Alvirio.Concentration, null, "", default,
                ["Summary.ConcentrationScr"]);
        }

        if (exposures.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Issuer groups",
                Columns =
                [
                    new ExplanationTableColumn("Issuer group", ExplanationFormat.Text),
                    new ExplanationTableColumn("Treatment", ExplanationFormat.Text),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Threshold", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Excess", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Charge", ExplanationFormat.Amount, b.Currency)
                ],
                Rows = exposures.Take(MaxTableRows).Select(g => TableRow(
                    string.IsNullOrWhiteSpace(g.IssuerGroup) ? g.Issuer : g.IssuerGroup,
                    Plain(g.Treatment), g.Exposure, g.Threshold, g.ExcessExposure, g.RiskFactor, g.Capital)).ToList(),
                Note = $"Assets in the concentration base: {Money(context.Results.Concentration.AssetsBase)} {b.Currency}."
            });
        }

        return cell;
    }

    // ===== 10. Basic SCR + operational risk (standard formula path). =====

    private static string AddBasic(ExplanationBuilder b, ExplanationContext context, string market, bool sf)
    {
        CalculationSummary summary = context.Results.Summary;
        // The group's explanation text describes the combination of all five modules; the cell
        // registered by GroupResult below becomes its result.
        b.Group("Basic SCR", "Market, counterparty default, life, health and non-life modules combined with the correlation matrix (Directive Annex IV, Art 87).");

        // Under the standard formula, each module source is a fixed description. On the capital
        // model path, CapitalModelSource supplies the source text for the named module instead.
        string counterparty = b.Input("alvirio.p.cp", "Counterparty default risk", summary.CounterpartyScr, ExplanationFormat.Amount,
            sf ? "Counterparty default module: type 1 and type 2 exposures after collateral and netting" : CapitalModelSource(context, "Counterparty"),
            Regulation.Alvirio.Counterparty, null, "", default, ["Summary.CounterpartyScr"]);
        string life = b.Input("alvirio.p.life", "Life underwriting risk", summary.LifeUwScr, ExplanationFormat.Amount,
            sf ? "Life underwriting module (underwriting stress inputs)" : CapitalModelSource(context, "Life"), Regulation.Alvirio.Life,
            null, "", default, ["Summary.LifeUwScr"]);
        string health = b.Input("alvirio.p.health", "Health underwriting risk", summary.HealthUwScr, ExplanationFormat.Amount,
            sf ? "Health underwriting module (underwriting stress inputs)" : CapitalModelSource(context, "Health"), Regulation.Alvirio.Health,
            null, "", default, ["Summary.HealthUwScr"]);
        string nonLife = b.Input("alvirio.p.nonlife", "Non-life underwriting risk", summary.NonLifeUwScr, ExplanationFormat.Amount,
            sf ? "Non-life underwriting module (underwriting stress inputs)" : CapitalModelSource(context, "NonLife"), Regulation.Alvirio.NonLife,
            null, "", default, ["Summary.NonLifeUwScr"]);

        // The matrix is built from the run, so scalar parameters can change correlations, as the
        // table note says.
        double[,] correlation = SolvencyCalculationEngine.BasicCorrelationMatrix(context.Run);
        // Indices 0 to 4 select all five matrix rows and columns. Their order must match the input
        // list passed to Derive: market, counterparty, life, health, non-life.
        int[] modules = [0, 1, 2, 3, 4];
        // The derived value is the pre-anchor basic SCR. Only on the standard formula path is this
        // also the figure used, and only then does it carry the BasicScrCells references.
        string bscr = Derive(b, "alvirio.p.bscr.calc", sf ? "Basic SCR" : "Basic SCR before calibration", summary.PreAnchorBasicScr,
            Aggregation(correlation, modules), [market, counterparty, life, health, nonLife], ExplanationFormat.Amount,
            "√(Σ correlation × module i × module j)", "Aggregated basic SCR",
            Regulation.Alvirio.Bscr, sf ? BasicScrCells : Array.Empty<string>());
        b.Table(MatrixTable("Basic SCR correlation matrix", BasicModules, correlation, modules,
            "Scalar parameters may override correlations (\"Corr.BSCR.*\" rows)."));

        // On the capital model path, a separate input holds summary.BasicScr. That input becomes
        // the group result and return value, while the aggregation above stays shown as "before
        // calibration".
        string bscrUsed = sf
            ? bscr
            : b.Input("alvirio.p.bscr", "Basic SCR used", summary.BasicScr, ExplanationFormat.Amount, CapitalModelSource(context, "Basic"), Regulation.Alvirio.Bscr,
                null, "", default, ["Summary.BasicScr", "Metric:Basic SCR"]);

        b.GroupResult(bscrUsed);
        return bscrUsed;
    }

    // ===== 11. Operational risk. =====

    private static string AddOperational(ExplanationBuilder b, ExplanationContext context, string bscr, bool sf)
    {
        OperationalRiskInvestigation op = context.Results.OperationalRisk;
        CalculationSummary summary = context.Results.Summary;
        b.Group("Operational risk", "Larger of the premium- and provision-based amounts, capped at 30% of the basic SCR, plus 25% of unit-linked expenses (Art 204).");

        // Only this premium input passes a regulation reference; the other operational inputs omit
        // it.
        string lp = b.Input("alvirio.op.lp", "Life earned premiums (12 months)", op.LifePremiumCurrent, ExplanationFormat.Amount,
            "Scalar parameters: \"LifeEarnedPremiumCurrent\"", Regulation.Alvirio.OperationalRisk);
        string lpp = b.Input("alvirio.op.lpp", "Life earned premiums (previous 12 months)", op.LifePremiumPrior, ExplanationFormat.Amount,
            "Scalar parameters: \"LifeEarnedPremiumPrior\"");
        string ulp = b.Input("alvirio.op.ulp", "Unit-linked earned premiums", Scalar(context, "UnitLinkedEarnedPremiumCurrent", 0), ExplanationFormat.Amount,
            "Scalar parameters: \"UnitLinkedEarnedPremiumCurrent\"");
        string ulpp = b.Input("alvirio.op.ulpp", "Unit-linked earned premiums (previous)", Scalar(context, "UnitLinkedEarnedPremiumPrior", 0), ExplanationFormat.Amount,
            "Scalar parameters: \"UnitLinkedEarnedPremiumPrior\"");
        string nlp = b.Input("alvirio.op.nlp", "Non-life earned premiums (12 months)", op.NonLifePremiumCurrent, ExplanationFormat.Amount,
            "Scalar parameters: \"NonLifeEarnedPremiumCurrent\"");
        string nlpp = b.Input("alvirio.op.nlpp", "Non-life earned premiums (previous 12 months)", op.NonLifePremiumPrior, ExplanationFormat.Amount,
            "Scalar parameters: \"NonLifeEarnedPremiumPrior\"");

        // Placeholders map to the list order: {0} life, {1} prior life, {2} unit-linked, {3} prior
        // unit-linked, {4} non-life, {5} prior non-life. Example: 1,000/800/200/100/500/300 gives
        // 0.04 × 800 = 32, a life growth term of max(0, 0.04 × (40 − 80)) = 0, then 15 for
        // non-life, plus 0.03 × 140 = 4.2, for 51.2 in total.
        string premiumAmount = Derive(b, "alvirio.op.premium", "Premium-based amount", op.PremiumBasedAmount,
            "0.04*MAX(0,{0}-{2})+MAX(0,0.04*({0}-1.2*{1}-({2}-1.2*{3})))+0.03*{4}+MAX(0,0.03*({4}-1.2*{5}))",
            [lp, lpp, ulp, ulpp, nlp, nlpp], ExplanationFormat.Amount,
            "4% × life premiums (excluding unit-linked) + 3% × non-life premiums + growth terms above 120%",
            "Premium-based operational risk amount", Regulation.Alvirio.OperationalRisk, ["OperationalRisk.PremiumBasedAmount"]);

        string ltp = b.Input("alvirio.op.ltp", "Life technical provisions", op.LifeTechnicalProvisions, ExplanationFormat.Amount,
            "Scalar parameters: \"LifeTechnicalProvisions\"");
        string ultp = b.Input("alvirio.op.ultp", "Unit-linked technical provisions", Scalar(context, "UnitLinkedTechnicalProvisions", 0), ExplanationFormat.Amount,
            "Scalar parameters: \"UnitLinkedTechnicalProvisions\"");
        string nltp = b.Input("alvirio.op.nltp", "Non-life technical provisions", op.NonLifeTechnicalProvisions, ExplanationFormat.Amount,
            "Scalar parameters: \"NonLifeTechnicalProvisions\"");

        // Unit-linked provisions are subtracted before the 0.45% factor, and both terms are
        // floored at zero. Example: 10,000 − 2,000 and 600 give 36 + 18 = 54.
        string provisionAmount = Derive(b, "alvirio.op.provision", "Provision-based amount", op.ProvisionBasedAmount,
            "0.0045*MAX(0,{0}-{1})+0.03*MAX(0,{2})", [ltp, ultp, nltp], ExplanationFormat.Amount,
            "0.45% × life provisions (excluding unit-linked) + 3% × non-life provisions",
            "Provision-based operational risk amount", Regulation.Alvirio.OperationalRisk, ["OperationalRisk.ProvisionBasedAmount"]);

        string baseOp = Derive(b, "alvirio.op.base", "Larger of the two amounts", op.BaseOperationalAmount, "MAX({0},{1})",
            [premiumAmount, provisionAmount], ExplanationFormat.Amount,
            "Larger of the premium- and provision-based amounts", "Operational risk before the cap", Regulation.Alvirio.OperationalRisk,
            ["OperationalRisk.BaseOperationalAmount"]);

        // The 30% cap always uses a standard formula basic SCR. On the capital model path, this is
        // summary.StandardFormulaBasicScr rather than the calibrated basic SCR returned by
        // AddBasic.
        string referenceBscr = sf ? bscr : b.Input("alvirio.op.sfbscr", "Basic SCR (standard formula)", summary.StandardFormulaBasicScr,
            ExplanationFormat.Amount, "Standard formula aggregation of the modules, kept alongside the capital model result", Regulation.Alvirio.Bscr);
        // Example: a basic SCR of 150 gives a cap of 45.
        string cap = Derive(b, "alvirio.op.cap", "Cap: 30% of the basic SCR", op.BscrCap, "0.3*{0}", [referenceBscr],
            ExplanationFormat.Amount, "30% × basic SCR", "Cap on operational risk", Regulation.Alvirio.OperationalRisk,
            ["OperationalRisk.BscrCap"]);

        string expenses = b.Input("alvirio.op.ulexpenses", "Unit-linked expenses (12 months)", op.UnitLinkedAnnualExpenses, ExplanationFormat.Amount,
            "Scalar parameters: \"UnitLinkedAnnualExpenses\"");
        string addOn = Derive(b, "alvirio.op.ul", "Unit-linked add-on (25% of expenses)", op.UnitLinkedExpenseAddOn, "0.25*{0}", [expenses],
            ExplanationFormat.Amount, "25% × unit-linked expenses", "Unit-linked expense add-on", Regulation.Alvirio.OperationalRisk,
            ["OperationalRisk.UnitLinkedExpenseAddOn"]);

        // Continuing the examples, min(54, 45) plus 25% of expenses of 40 gives 45 + 10 = 55. The
        // label and reference cells switch with sf.
        string operational = Derive(b, "alvirio.op", sf ? "Operational risk" : "Operational risk (standard formula)",
            op.OperationalScr, "MIN({0},{1})+{2}", [baseOp, cap, addOn], ExplanationFormat.Amount,
            "min(larger amount, cap) + unit-linked add-on", "Operational risk result", Regulation.Alvirio.OperationalRisk,
            sf ? OperationalRiskCellsStandardFormula : OperationalRiskCells);

        if (!sf)
        {
            // On the capital model path, the derived standard formula cell remains in the
            // explanation. This input, holding summary.OperationalRisk, replaces it as the group
            // result and return value.
            operational = b.Input("alvirio.op.used", "Operational risk used in the SCR", summary.OperationalRisk, ExplanationFormat.Amount,
                CapitalModelSource(context, "Operational"), Regulation.Alvirio.OperationalRisk,
                null, "Recalculated from the basic SCR used, then calibrated with the capital model inputs.", default, ["Summary.OperationalRisk", "Metric:Operational risk"]);
        }

        // The group result is whichever cell feeds the SCR: the derived cell under the standard
        // formula, otherwise the capital model input.
        b.GroupResult(operational);
        return operational;
    }
}
