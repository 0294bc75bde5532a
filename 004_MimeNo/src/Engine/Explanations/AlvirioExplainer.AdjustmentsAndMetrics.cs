/*
 * Records the loss-absorbency adjustments and the portfolio rating and spread metrics as
 * explanation steps. AddAdjustments writes one group into a caller's ExplanationBuilder, and each
 * step returns a key that later formulas cite as an operand. It hands back the keys of the two
 * adjustments so that later steps can refer to them. CapitalModelSource and ModeWords word each
 * step's source according to the capital model mode. The asset metrics section is cached in the
 * context and built from holdings that FixedIncomeHoldings joins from run inputs and results, with
 * fund look-through exposures expanded.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Builds explanation sections for the Solvency II results.
/// </summary>
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>The loss-adjustment block; returns the results-row keys of the two adjustments.</summary>
    private static (string TpKey, string DtKey) AddAdjustments(ExplanationBuilder b, ExplanationContext context, string bscr, string operational, bool sf)
    {
        // Values come from two results objects: OperationalRisk supplies the standard-formula
        // intermediates, and Summary supplies the adjustments actually reported, which in
        // capital-model modes need not equal the formulas shown.
        var op = context.Results.OperationalRisk;
        var s = context.Results.Summary;
        b.Group("Adjustments", "Loss-absorbing capacity of technical provisions and deferred taxes, never more than the SCR before adjustments (Art 205–207).");
        var absorbency = context.Results.LossAbsorbency;
        string tpAvailable;
        double available;
        // The three-part derivation is shown only when absorbency results exist and were not
        // supplied directly; when they are null or supplied, the capacity appears as the plain
        // scalar input LacTp.
        if (absorbency is not null && !absorbency.Supplied)
        {
            var basicScrFixed = b.Input("alvirio.adj.tp.bscr", "Basic SCR, future discretionary benefits fixed",
                absorbency.BasicScr, ExplanationFormat.Amount, "Standard formula basic SCR", Regulation.Alvirio.LossAbsorbencyOfProvisions);
            var basicScrVaried = b.Input("alvirio.adj.tp.nbscr", "Basic SCR, future discretionary benefits varying",
                absorbency.NetBasicScr, ExplanationFormat.Amount, "Every scenario with the bonuses and the asset share of the participating blocks responding",
                Regulation.Alvirio.LossAbsorbencyOfProvisions);
            var fdb = b.Input("alvirio.adj.tp.fdb", "Future discretionary benefits",
                absorbency.FutureDiscretionaryBenefits, ExplanationFormat.Amount,
                "Participating blocks valued on their policy terms: best estimate less the value of the guaranteed benefits", Regulation.Alvirio.LossAbsorbencyOfProvisions);
            // The displayed value is op.LacTp itself; the formula only documents it. For example,
            // basic SCR 100, varied 70 and benefits 20 give min(30, 20) = 20.
            tpAvailable = b.Calc("alvirio.adj.tp.available", "Loss-absorbing capacity of provisions", op.LacTp,
                "MAX(0,MIN({0}-{1},{2}))", new[] { basicScrFixed, basicScrVaried, fdb }, ExplanationFormat.Amount,
                "max(min(basic SCR − basic SCR with the benefits varying, future discretionary benefits), 0)",
                Regulation.Alvirio.LossAbsorbencyOfProvisions,
                cells: new[] { "OperationalRisk.LacTp" });
        }
        else
        {
            tpAvailable = b.Input("alvirio.adj.tp.available", "Loss-absorbing capacity of provisions", op.LacTp, ExplanationFormat.Amount,
                "Scalar parameters: \"LacTp\"", Regulation.Alvirio.LossAbsorbency, cells: new[] { "OperationalRisk.LacTp" });
        }

        // Missing operand values count as zero, and the sum is floored at zero, so a basic SCR of
        // 80 with operational risk of −90 gives 0 rather than −10.
        available = Math.Max(0.0, ValueOf(b, bscr).GetValueOrDefault() + ValueOf(b, operational).GetValueOrDefault());
        var gross = b.Calc("alvirio.adj.gross", "Basic SCR + operational risk", available,
            "MAX(0,{0}+{1})", new[] { bscr, operational }, ExplanationFormat.Amount,
            "Basic SCR + operational risk, not below zero", Regulation.Alvirio.LossAbsorbency);

        // The provisions adjustment is the capacity capped by the gross amount; capacity 20
        // against gross 15 gives 15. The cells it maps to depend on the standard-formula flag.
        var tpAdjustment = Derive(b, "alvirio.adj.tp", "Adjustment for technical provisions",
            s.LacTp, "MIN({0},{1})", new[] { tpAvailable, gross }, ExplanationFormat.Amount,
            "Available capacity, not above basic SCR + operational risk", CapitalModelSource(context, "LacTp"), Regulation.Alvirio.LossAbsorbency,
            sf ? LacTpCellsStandardFormula : LacTpCells);

        // The tax-rate input feeds the notional tax effect below as a fraction shown in percent
        // format.
        var taxRate = b.Input("alvirio.adj.taxrate", "Tax rate", op.TaxRate, ExplanationFormat.Percent,
            "Scalar parameters: \"TaxRate\" (default 25%)", Regulation.Alvirio.LossAbsorbency);
        // The tax effect subtracts the provisions capacity before capping (tpAvailable), not the
        // capped adjustment. With a rate of 25%, basic SCR 100, operational risk 10 and capacity
        // 20: 0.25 × 90 = 22.5.
        var grossTaxEffect = Derive(b, "alvirio.adj.tax", "Notional tax effect of the SCR loss", op.GrossTaxEffect,
            "{0}*MAX(0,{1}+{2}-{3})", new[] { taxRate, bscr, operational, tpAvailable }, ExplanationFormat.Amount,
            "Tax rate × (basic SCR + operational risk − provisions capacity)", "Notional deferred-tax effect",
            Regulation.Alvirio.LossAbsorbency, cells: new[] { "OperationalRisk.GrossTaxEffect" });
        var dtCapacity = b.Input("alvirio.adj.dt.capacity", "Deferred-tax capacity supported", op.LacDtCapacity,
            ExplanationFormat.Amount, "Scalar parameters: \"LacDtCapacity\" (recoverability evidence)", Regulation.Alvirio.LossAbsorbency);
        string dtAvailable;
        // When a recoverability cap is present, it becomes a third limit in the minimum and cites
        // its own regulation reference. Without it, only the tax effect and the supported capacity
        // bound the result, and a note says so.
        if (op.LacDtRecoverabilityCap.HasValue)
        {
            var cap = b.Input("alvirio.adj.dt.cap", "Deferred-tax recoverability cap", op.LacDtRecoverabilityCap.Value,
                ExplanationFormat.Amount, "Scalar parameters: \"LacDtRecoverabilityCap\" (net deferred tax liability + deferred tax asset recoverable from future profits)",
                Regulation.Alvirio.DeferredTaxRecoverability, null, "Applies in every capital model mode and in every scenario.");
            dtAvailable = Derive(b, "alvirio.adj.dt.available", "Loss-absorbing capacity of deferred taxes", op.LacDt,
                "MIN({0},{1},{2})", new[] { grossTaxEffect, dtCapacity, cap }, ExplanationFormat.Amount,
                "Tax effect, not above the supported capacity or the recoverability cap", "Deferred-tax capacity used",
                Regulation.Alvirio.DeferredTaxRecoverability, cells: new[] { "OperationalRisk.LacDt" });
        }
        else
        {
            dtAvailable = Derive(b, "alvirio.adj.dt.available", "Loss-absorbing capacity of deferred taxes", op.LacDt,
                "MIN({0},{1})", new[] { grossTaxEffect, dtCapacity }, ExplanationFormat.Amount,
                "Tax effect, not above the supported capacity", "Deferred-tax capacity used", Regulation.Alvirio.LossAbsorbency,
                cells: new[] { "OperationalRisk.LacDt" }, note: "No recoverability cap is supplied (\"LacDtRecoverabilityCap\"); the supported capacity is the only limit.");
        }

        // The deferred-tax adjustment can only use what the provisions adjustment left of the
        // gross amount. With capacity 22.5, gross 110 and provisions 20, the result is min(22.5,
        // 90) = 22.5; if the provisions adjustment already equals gross, it is 0.
        var dt = Derive(b, "alvirio.adj.dt", "Adjustment for deferred taxes", s.LacDt,
            "MIN({0},MAX(0,{1}-{2}))", new[] { dtAvailable, gross, tpAdjustment }, ExplanationFormat.Amount,
            "Capacity, not above what remains after the provisions adjustment", CapitalModelSource(context, "LacDt"),
            Regulation.Alvirio.LossAbsorbency, sf ? LacDtCellsStandardFormula : LacDtCells);
        // The total adds the two capped adjustments, so it cannot exceed the gross amount, and it
        // is the group's result.
        var total = Derive(b, "alvirio.adj.total", "Total adjustment", s.TotalAdjustments, "{0}+{1}",
            new[] { tpAdjustment, dt }, ExplanationFormat.Amount, "Provisions adjustment + deferred-tax adjustment",
            "Total loss-absorbency adjustment", Regulation.Alvirio.LossAbsorbency, sf ? TotalAdjustmentCellsStandardFormula : TotalAdjustmentCells);
        // In capital-model modes, the standard-formula adjustments are added as stand-alone inputs
        // with their own cells; no formula in this group uses them as operands.
        if (!sf)
        {
            // Keep the standard-formula calculation alongside whatever the capital model supplied.
            b.Input("alvirio.adj.sf.tp", "Adjustment for provisions (standard formula)", op.AppliedLacTp, ExplanationFormat.Amount,
                "Standard formula calculation kept alongside the capital model result", Regulation.Alvirio.LossAbsorbency,
                cells: new[] { "OperationalRisk.AppliedLacTp" });
            b.Input("alvirio.adj.sf.dt", "Adjustment for deferred taxes (standard formula)", op.AppliedLacDt, ExplanationFormat.Amount,
                "Standard formula calculation kept alongside the capital model result", Regulation.Alvirio.LossAbsorbency,
                cells: new[] { "OperationalRisk.AppliedLacDt" });
            b.Input("alvirio.adj.sf.total", "Total adjustment (standard formula)", op.TotalAdjustment, ExplanationFormat.Amount,
                "Standard formula calculation kept alongside the capital model result", Regulation.Alvirio.LossAbsorbency,
                cells: new[] { "OperationalRisk.TotalAdjustment" });
        }

        b.GroupResult(total);
        // The caller receives the keys, not the values, so its own formulas can cite these steps.
        return (tpAdjustment, dt);
    }

    /// <summary>
    /// The header line for a step built from the capital model inputs tab: the method and how the amount was obtained.
    /// </summary>
    private static string CapitalModelSource(ExplanationContext context, string key)
    {
        var mode = context.Results.Summary.CapitalModelMode;
        // In standard-formula mode, the inputs tab is not consulted at all.
        if (mode == CapitalModelMode.StandardFormula)
        {
            return "Standard formula result";
        }

        // The most recently supplied input for the key is the one used.
        var input = context.Run.CapitalModelInputs.LastOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        // Keys are matched without regard to case; when no input matches, the text states that the
        // standard formula amount was used.
        if (input is null)
        {
            return $"{ModeWords(mode)}: no capital model input for this module, standard formula amount used";
        }

        // The input's flag picks between a supplied capital amount and a standard-formula amount
        // scaled by a calibration factor.
        return input.UsesExternalCapital
            ? $"{ModeWords(mode)}: supplied capital amount (capital model inputs tab)"
            : $"{ModeWords(mode)}: standard formula amount × calibration factor (capital model inputs tab)";
    }

    /// <summary>
    /// Any mode not listed, including values added to the enum later, falls back to the generic
    /// words.
    /// </summary>
    private static string ModeWords(CapitalModelMode mode) => mode switch
    {
        CapitalModelMode.StandardFormula => "standard formula",
        CapitalModelMode.PimProxy => "partial internal model approximation",
        CapitalModelMode.ExternalCapital => "supplied capital amounts",
        _ => "capital model",
    };

    /// <summary>
    /// The checks run in order: balance-sheet completeness first, then an SCR at or below 1e-12,
    /// and otherwise the ratio is taken to be non-finite.
    /// </summary>
    private static string RatioReason(CalculationSummary s)
        => !s.HasSolvencyRatioBalanceSheet
            ? "Not shown: a solvency ratio needs both assets and liabilities in the portfolio."
            : (s.TotalScr <= 1e-12 ? "Not shown: the SCR is zero." : "Not shown: the inputs did not give a finite ratio.");

    /// <summary>
    /// The section is built once per context under a fixed key, so the metrics passed on later
    /// calls are ignored once the section exists.
    /// </summary>
    private static ExplanationSection AssetMetricsSection(AssetPortfolioMetrics metrics, ExplanationContext context)
        => context.GetOrAdd("ALVIRIO|assetmetrics", () => BuildAssetMetrics(metrics, context));

    private static ExplanationSection BuildAssetMetrics(AssetPortfolioMetrics metrics, ExplanationContext context)
    {
        // The holdings list is computed once and shared by the rating group, the spread group and
        // the table.
        var b = NewBuilder(context);
        // Value-weighted, looking through funds.
        var holdings = FixedIncomeHoldings(context);
        b.Group("Portfolio rating", "Value-weighted rating score of the fixed-income holdings, looking through funds.");
        // Values are summed with their signs here, unlike the spread group, which uses absolute
        // values.
        var totalValue = holdings.Sum(x => x.Value);
        var weighted = holdings.Sum(x => x.Value * x.RatingScore);
        var valueKey = b.Input("alvirio.am.mv", "Fixed-income value", totalValue, ExplanationFormat.Amount,
            "Sum of the fixed-income holdings' values (table)");
        var numeratorKey = b.Input("alvirio.am.weighted", "Value × rating score, summed", weighted, ExplanationFormat.Number,
            "Σ value × rating score of each fixed-income holding (table)");
        // The score shown is the metrics' own value, not weighted ÷ totalValue, so a zero total
        // never divides here; the header then reports the not-rated fallback.
        var score = Derive(b, "alvirio.am.score", "Weighted rating score", metrics.WeightedAverageRatingScore, "{0}/{1}",
            new[] { numeratorKey, valueKey }, ExplanationFormat.Number, "Σ value × score ÷ Σ value",
            totalValue == 0 ? "No fixed-income holdings: shown as not rated (9.5)" : "Solvency II results: rating score",
            cells: new[] { "AssetMetrics.WeightedAverageRatingScore" },
            note: "Rating scale: AAA = 0 … BBB− = 9, not rated = 9.5, D = 21.");
        // The text step formats the score through ValueOf, which reads the value just recorded
        // under the score key.
        b.Text("alvirio.am.rating", "Weighted rating", metrics.WeightedAverageRating,
            $"Rating nearest to the weighted score {ExplanationValueFormatter.Format(ValueOf(b, score), ExplanationFormat.Number)} (band {metrics.WeightedAverageRatingBand})",
            cells: new[] { "AssetMetrics.WeightedAverageRating" });
        b.GroupResult(score);

        // Value-weighted spread over the holdings that carry a spread charge.
        b.Group("Portfolio spread", "Value-weighted spread of the fixed-income holdings that carry a spread charge.");
        // Spread weights use absolute values so that holdings with negative values add weight
        // instead of cancelling it out. For example, values 100 and −50 with spreads 1% and 2%
        // give (1 + 1) ÷ 150 ≈ 1.33%.
        var spreadHoldings = holdings.Where(x => x.HasSpreadCharge).ToList();
        var spreadValue = spreadHoldings.Sum(x => Math.Abs(x.Value));
        var spreadWeighted = spreadHoldings.Sum(x => Math.Abs(x.Value) * x.Spread);
        // Below 1e-12, both spread keys are still recorded as not applicable, so their cells still
        // resolve to an explanation.
        if (spreadValue <= 1e-12)
        {
            b.NotApplicable("alvirio.am.spread", "Weighted spread (basis points)", "Not shown: no fixed-income holding carries a spread charge.",
                ExplanationFormat.Number, cells: new[] { "AssetMetrics.WeightedAverageSpreadDisplay" });
            b.NotApplicable("alvirio.am.spreadrate", "Weighted spread", "Not shown: no fixed-income holding carries a spread charge.",
                ExplanationFormat.Rate, cells: new[] { "AssetMetrics.WeightedAverageSpread" });
        }
        else
        {
            var spreadValueKey = b.Input("alvirio.am.absmv", "|Value| of holdings with a spread charge", spreadValue,
                ExplanationFormat.Amount, "Σ |value| (table)");
            var spreadNumeratorKey = b.Input("alvirio.am.wspread", "|Value| × spread, summed", spreadWeighted, ExplanationFormat.Number,
                "Σ |value| × solved valuation spread (table)");
            Derive(b, "alvirio.am.spreadrate", "Weighted spread", metrics.WeightedAverageSpread, "{0}/{1}",
                new[] { spreadNumeratorKey, spreadValueKey }, ExplanationFormat.Rate, "Σ |value| × spread ÷ Σ |value|",
                "Solvency II results: weighted spread", cells: new[] { "AssetMetrics.WeightedAverageSpread" });
            // The basis-point step is added directly so that its operand can point to the rate key
            // with the unit "bp"; a rate of 0.0123 shows as 123 bp.
            b.Add(new ExplanationStep
            {
                Key = "alvirio.am.spread",
                Label = "Weighted spread (basis points)",
                Value = metrics.WeightedAverageSpreadBps,
                Format = ExplanationFormat.Number,
                Unit = "bp",
                Formula = "Weighted spread × 10,000",
                Expression = "{0}*10000",
                Operands = new[] { new ExplanationOperand("alvirio.am.spreadrate", "Weighted spread", metrics.WeightedAverageSpread, ExplanationFormat.Rate, string.Empty) },
                CellKeys = new[] { "AssetMetrics.WeightedAverageSpreadDisplay" },
                Note = "A descriptive market spread; it does not enter the capital calculation.",
            });
        }

        // The table lists at most MaxTableRows holdings, and a note gives the full count whenever
        // rows are left out.
        b.Table(new ExplanationTable
        {
            Title = "Fixed-income holdings",
            Columns = new[]
            {
                new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                new ExplanationTableColumn("Value", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Rating score", ExplanationFormat.Number),
                new ExplanationTableColumn("Spread", ExplanationFormat.Rate),
                new ExplanationTableColumn("Has a spread charge", ExplanationFormat.Text),
            },
            Rows = holdings.Take(MaxTableRows).Select(x => TableRow(x.Id, x.Value, x.RatingScore, x.Spread, x.HasSpreadCharge ? "Yes" : "No")).ToList(),
            Note = holdings.Count > MaxTableRows ? $"The first {MaxTableRows} of {holdings.Count} holdings are shown." : string.Empty,
        });
        // The headline is the rating score; the spread never becomes the headline.
        b.Headline(score);
        b.Summary("Portfolio rating and spread of the fixed-income holdings, looking through funds (Solvency II results page).");
        return b.Build();
    }

    /// <summary>
    /// One value-weighted holding per fixed-income asset, with a fund look-through broken into its
    /// fixed-income exposures, each labelled "asset → exposure".
    /// </summary>
    private static List<(string Id, double Value, double RatingScore, double Spread, bool HasSpreadCharge)> FixedIncomeHoldings(ExplanationContext context)
    {
        // Input lookup ignores case, and TryAdd keeps the first asset when an id occurs more than
        // once.
        var assets = new Dictionary<string, AssetInput>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in context.Run.Assets)
        {
            assets.TryAdd(asset.Id, asset);
        }

        var holdings = new List<(string, double, double, double, bool)>();
        foreach (var result in context.Results.Assets)
        {
            // A result without exposures counts only if its id matches an input asset whose class
            // is fixed income; results with no matching input are dropped.
            if (result.LookThroughExposures.Count == 0)
            {
                if (assets.TryGetValue(result.Id, out var asset) && InputCatalog.IsFixedIncomeAsset(asset.AssetClass))
                {
                    // A holding carries a spread charge when the absolute value of its spread SCR
                    // exceeds 1e-6, so tiny rounding residues do not count.
                    holdings.Add((result.Id.Trim(), result.BaseValue, result.AlvirioRatingScore, result.SolvedValuationSpread, Math.Abs(result.SpreadScr) > 1e-6));
                }

                continue;
            }

            // For a look-through result, the fund row itself is never added; each fixed-income
            // exposure becomes its own holding, and the class test applies to the exposure rather
            // than to the fund.
            foreach (var exposure in result.LookThroughExposures.Where(x => InputCatalog.IsFixedIncomeAsset(x.AssetClass)))
            {
                holdings.Add(($"{result.Id.Trim()} → {exposure.ReferenceId.Trim()}", exposure.BaseValue, exposure.AlvirioRatingScore, exposure.ValuationSpread, Math.Abs(exposure.SpreadScr) > 1e-6));
            }
        }

        return holdings;
    }
}
