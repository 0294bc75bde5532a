/*
 * Builds the step-by-step explanation entries for parts of the SAM market and default risk
 * charges. Each helper registers inputs and factors on an ExplanationBuilder under keys derived
 * from the prefix p, then ties them together with CanadaExplainerSupport.Derive. The returned
 * string is the reference that later steps cite as their input. The cells list is handed to the
 * final step of each helper so that step is linked to the result cells it explains.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    #region Summary

    /// <summary>
    /// Every call on the same context asks for one fixed key, "SAM|summary", and BuildSummary runs
    /// inside the delegate passed to GetOrAdd.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) =>
        ctx.GetOrAdd($"SAM|summary", delegate { return BuildSummary(ctx); });
    #endregion

    /// <summary>
    /// Explains one scenario charge as the liability change less the asset change, floored at zero.
    /// When row is null the amount is shown as a plain input.
    /// </summary>
    private static string ScenarioSteps(
        ExplanationBuilder b, string p, string label, double value, SamMarketRiskResult row,
        string assetSource, string liabilitySource, string formula, RegulationReference reference, IReadOnlyList<string> cells)
    {
        // Without a revalued row there is nothing to split, so the value stands alone with a
        // coverage note and still carries the cells.
        if (row == null)
            return b.Input(p, label, new double?(value), ExplanationFormat.Amount, "Not revalued (see the coverage notes)", reference, null, "", null, cells);
        string assets = b.Input(p + ".a", label + ": change in the assets", new double?(row.AssetChange), ExplanationFormat.Amount, assetSource, reference);
        string liabilities = b.Input(p + ".l", label + ": change in the liabilities", new double?(row.LiabilityChange), ExplanationFormat.Amount, liabilitySource, reference);
        // {0} is the asset change and {1} the liability change. For example, assets -100 and
        // liabilities -30 give MAX(0,-30+100) = 70.
        return CanadaExplainerSupport.Derive(b, p, label, new double?(value), "MAX(0,{1}-{0})", new[] { assets, liabilities }, formula, label, ExplanationFormat.Amount, reference, cells);
    }

    /// <summary>
    /// Combines the four equity category charges with one correlation factor, so every off-diagonal
    /// pair uses the same rho step.
    /// </summary>
    private static string EquityPriceSteps(
        ExplanationBuilder b, string p, IReadOnlyList<string> categories,
        double value, SamCalculationPackage package, CanadaFactorBook book, IReadOnlyList<string> cells)
    {
        string pair = Factor(b, p + "rho", "Correlation between the equity categories", package,
            SamFactors.EquityCategoryCorrelation(book), Regulation.Sam.Equity, ExplanationFormat.Factor);
        // The pairs (0,1) through (2,3) are the six distinct pairs among indexes 0–3. The order of
        // categories must match the category names in the description.
        var terms = new List<(int A, int B, string Rho)> { (0, 1, pair), (0, 2, pair), (0, 3, pair), (1, 2, pair), (1, 3, pair), (2, 3, pair) };
        return Correlated(b, p + "price", "Equity price risk", value, categories, terms, "√(Σ CorrIndex × Eq × Eq) over Global, SA, Infrastructure and Other, 0.75 between categories (FSI 4.1 6.9)", "Equity price risk", Regulation.Sam.Equity, cells);
    }

    /// <summary>
    /// Square-root sum of squares over the counterparties that carry a requirement. It falls back
    /// to a single input when there is nothing to combine or when there are too many terms to list.
    /// </summary>
    private static string ConcentrationSteps(ExplanationBuilder b, string p, SamSummary s, SamCalculationPackage package, IReadOnlyList<string> cells)
    {
        // Counterparties with zero or negative requirement are dropped, so they never appear as
        // steps.
        var terms = package.Concentrations.Where(x => x.Requirement > 0).ToList();
        if (terms.Count == 0) return b.Input(p + "conc", "Concentration risk", new double?(s.ConcentrationRisk), ExplanationFormat.Amount, "No counterparty above its concentration threshold: 0 (Concentration table)", Regulation.Sam.Concentration, null, FactorsNote(package, ["Market.Concentration."], "the concentration factors"), null, cells);
        // Above 30 counterparties the per-counterparty steps are skipped, and the total is shown
        // as one input with the count in its source text.
        if (terms.Count > 30) return b.Input(p + "conc", "Concentration risk", new double?(s.ConcentrationRisk), ExplanationFormat.Amount, $"√(Σ Conc²) over {terms.Count} counterparties (Concentration table)", Regulation.Sam.Concentration, null, FactorsNote(package, ["Market.Concentration."], "the concentration factors"), null, cells);
        var refs = new List<string>();
        // Each counterparty gets its own key (conc.c0, conc.c1, …), and its label is clipped to 70
        // characters.
        for (int i = 0; i < terms.Count; i++) refs.Add(b.Input($"{p}conc.c{i}", CanadaExplainerSupport.Clip($"Conc of {terms[i].Counterparty}", 70), new double?(terms[i].Requirement), ExplanationFormat.Amount, $"XS {Pc(terms[i].ExcessShare)} × g {Pc(terms[i].Factor)} × assets {CanadaExplainerSupport.Amount(new double?(terms[i].AssetBase))} (Concentration table)", Regulation.Sam.Concentration));
        // The doubled braces yield literal placeholders, so two terms give "SQRT({0}^2+{1}^2)",
        // matching refs by index.
        return CanadaExplainerSupport.Derive(b, p + "conc", "Concentration risk", new double?(s.ConcentrationRisk), $"SQRT({string.Join("+", Enumerable.Range(0, refs.Count).Select(i => $"{{{i}}}^2"))})", refs, "√(Σ Conc²) over the counterparties above their threshold (FSI 4.1 10)", "Concentration risk", ExplanationFormat.Amount, Regulation.Sam.Concentration, cells, FactorsNote(package, ["Market.Concentration."], "the concentration factors"));
    }

    /// <summary>
    /// Explains type 1 default risk as Σ LGD capped by the multiplier times the standard deviation.
    /// When summary is true, the LGD and deviation inputs point at the SamSummary cells.
    /// </summary>
    private static string Type1Steps(ExplanationBuilder b, string p, SamSummary s, SamCalculationPackage package, CanadaFactorBook book, bool summary, IReadOnlyList<string> cells)
    {
        // Collects the exposures with a positive LGD from four sources; assets also need the "Type
        // 1" default type.
        var sources = new List<(string Id, string Counterparty, int Step, double Lgd)>();
        foreach (var a in package.Assets.Where(x => x.DefaultType == "Type 1" && x.Type1Lgd > 0))
            sources.Add((a.AssetId, a.Counterparty, a.Step, a.Type1Lgd));
        foreach (var d in package.Derivatives.Where(x => x.Type1Lgd > 0))
            sources.Add((d.DerivativeId, string.IsNullOrWhiteSpace(d.Counterparty) ? d.DerivativeId : d.Counterparty, d.Step, d.Type1Lgd));
        foreach (var t in package.SecuritiesFinancingTransactions.Where(x => x.Type1Lgd > 0))
            sources.Add((t.TransactionId, string.IsNullOrWhiteSpace(t.Counterparty) ? t.TransactionId : t.Counterparty, t.Step, t.Type1Lgd));
        // Liabilities are grouped under a counterparty label built from the reinsurer step rather
        // than a named counterparty.
        foreach (var l in package.Liabilities.Where(x => !IsOther(x) && x.Type1Lgd > 0))
            sources.Add((l.LiabilityId, "Reinsurers at " + SamItemCatalog.StepDisplay(l.ReinsurerStep), l.ReinsurerStep, l.Type1Lgd));
        // The table is added only when there are exposures, and it lists at most the first 60.
        if (sources.Count > 0) b.Table(new ExplanationTable
        {
            Title = "Type 1 exposures",
            Note = "The exposures of a counterparty (its corporate group) are added and take the LGD-weighted average of their probabilities of default (FSI 4.1 9.19; the reinsurers' share of the blocks reinsured at one step is one counterparty — model assumption); V sums the counterparties by probability of default with u and v of 9.18.",
            Columns = new[]
            {
                new ExplanationTableColumn("Item", ExplanationFormat.Text), new ExplanationTableColumn("Counterparty", ExplanationFormat.Text),
                new ExplanationTableColumn("Credit quality step", ExplanationFormat.Text), new ExplanationTableColumn("LGD", ExplanationFormat.Amount, b.Currency)
            },
            Rows = CanadaExplainerSupport.Rows(sources.Take(60), x => new object[] { x.Id, x.Counterparty, StepText(x.Step), x.Lgd })
        });
        string lgd = b.Input(p + "lgd", "Σ LGD of the type 1 exposures", new double?(s.Type1Lgd), ExplanationFormat.Amount,
            "Σ over the counterparties of the loss-given-default of their exposures: reinsurance assets and recoverables, other assets not captured elsewhere, derivatives, financing trades and the reinsurers' share of the blocks (Assets, Trades and Liabilities results)", Regulation.Sam.DefaultType1,
            null, FactorsNote(package, ["Market.Default.Lgd."], "the LGD ratios"), null, summary ? new[] { nameof(SamSummary.Type1Lgd) } : null);
        string spread = b.Input(p + "sd", "Standard deviation √V", new double?(s.Type1StandardDeviation), ExplanationFormat.Amount,
            "V = Σj Σk u(j,k) × y(j) × y(k) + Σj v(j) × z(j) over the probabilities of default, y the Σ LGD and z the Σ LGD² of the counterparties with each (FSI 4.1 9.18; a counterparty with exposures at several steps at their LGD-weighted average, 9.19)", Regulation.Sam.DefaultType1,
            null, FlagNote("FSI 4.1 9.18–9.19 (u(j,k) and v(j) with γ = 0.25; the LGD-weighted probability of default of a corporate group)"), null, summary ? new[] { nameof(SamSummary.Type1StandardDeviation) } : null);
        string mult = Factor(b, p + "mult", "Multiple of the standard deviation", package, SamFactors.Type1Multiplier(book), Regulation.Sam.DefaultType1, ExplanationFormat.Factor);
        // The LGD is floored at zero, then capped by {2}×{1}. For example, LGD 500 with √V 100 and
        // multiplier 3 gives MIN(500,300) = 300.
        return CanadaExplainerSupport.Derive(b, p + "type1", "Type 1 default risk", new double?(s.DefaultType1), "MIN(MAX(0,{0}),{2}*{1})", new[] { lgd, spread, mult }, "min(Σ LGD, 3 × √V) (FSI 4.1 9.17)", "Type 1 default risk", ExplanationFormat.Amount, Regulation.Sam.DefaultType1, cells);
    }
}
