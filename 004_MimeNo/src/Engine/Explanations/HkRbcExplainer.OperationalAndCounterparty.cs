/*
 * Builds the step-by-step explanation cells for three Hong Kong RBC results: the operational risk
 * amount, counterparty default risk and the premium and reserve lines aggregate. Each method
 * registers cells on the ExplanationBuilder under the key prefix p. Figures come from the
 * calculation package rows as input cells, and factors come through Factor or FactorValue on the
 * package and factor book. CanadaExplainerSupport.Derive then ties those cell ids into a formula
 * step. Each method returns the id of its last cell so the caller can chain it into later steps,
 * and OperationalAmount also returns the number it summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the Hong Kong RBC results for the `HKRBC` tab, step by step. The figures are read out
/// of the <see cref="HkRbcCalculationPackage"/> the calculator produced, and the factors out of the
/// factor book it read.
/// </summary>
public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The operational risk amount (GL36 10.3), step for step: the premium and liability amount of
    /// each business type (the higher of the two for the insurer as a whole), plus the premium
    /// growth component. Class C and H are carved out of the Long-term business and priced on their
    /// liability amount alone (10.3.5).
    /// </summary>
    private static (string Cell, double Value) OperationalAmount(
        ExplanationBuilder b,
        string p,
        IEnumerable<HkRbcLiabilityChargeResult> rows,
        HkRbcCalculationPackage package,
        CanadaFactorBook book,
        HkRbcInputs inputs)
    {
        // `whole` is this part's rows without the Other entries; `wholePackage` applies the same
        // filter to every liability in the package.
        var whole = rows.Where(x => !IsOther(x)).ToList();
        var wholePackage = package.Liabilities.Where(x => !IsOther(x)).ToList();
        // Equal counts mean the rows given cover the whole insurer. Each step can then be shown as
        // a live formula over its own cells. Otherwise the part's figures are shown as plain
        // inputs with a note, because the choice and the growth depend on insurer totals that have
        // no cells here.
        var whole_core = whole.Count == wholePackage.Count;

        var amounts = new List<string>();
        var total = 0.0;

        // Read once and shared by both business types that carry a growth component.
        var threshold = HkRbcFactors.OperationalGrowthThreshold(book);

        // One business type's amount: the premium amount or the liability amount, whichever is
        // higher for the insurer as a whole, plus the premium growth component.
        void Business(
            string key,
            string label,
            List<HkRbcLiabilityChargeResult> mine,
            List<HkRbcLiabilityChargeResult> insurer,
            CanadaFactor premiumFactor,
            CanadaFactor liabilityFactor,
            CanadaFactor growthFactor,
            string priorItem)
        {
            // A business type with no rows in this part adds no cell and nothing to the total.
            if (mine.Count == 0)
            {
                return;
            }

            var premium = mine.Sum(x => x.GrossPremium12m);
            var liability = mine.Sum(x => x.AverageLiability);
            var premiumCell = b.Input(p + key + ".gp", label + ": annual gross premium", premium, ExplanationFormat.Amount,
                $"Σ of {mine.Count} block(s): HKRBC_GrossPremium12m, else PolicyCount × PremiumPerPolicy", Regulation.HkRbc.Operational);
            var liabilityCell = b.Input(p + key + ".al", label + ": average current estimate", liability, ExplanationFormat.Amount,
                "Σ of HKRBC_AverageLiability (the three reference dates, gross of reinsurance), else the current estimate", Regulation.HkRbc.Operational);
            var premiumFactorCell = Factor(b, p + key + ".f1", label + ": premium factor", package, premiumFactor, Regulation.HkRbc.Operational);
            var liabilityFactorCell = Factor(b, p + key + ".f2", label + ": liability factor", package, liabilityFactor, Regulation.HkRbc.Operational);

            var premiumAmount = FactorValue(package, premiumFactor) * premium;
            var liabilityAmount = FactorValue(package, liabilityFactor) * liability;
            // The choice is made on the insurer's totals and then applied to this part's own sums.
            // Example: premium factor 0.02 on 100 gives 2 and liability factor 0.01 on 300 gives
            // 3, so every part uses its liability amount. That holds even for a part whose own
            // premium amount is higher. A tie picks premium.
            var byPremium = FactorValue(package, premiumFactor) * insurer.Sum(x => x.GrossPremium12m)
                >= FactorValue(package, liabilityFactor) * insurer.Sum(x => x.AverageLiability);
            var baseAmount = byPremium ? premiumAmount : liabilityAmount;

            // When whole_core holds, mine and insurer hold the same rows, so the MAX formula
            // reproduces baseAmount.
            var baseCell = whole_core
                ? CanadaExplainerSupport.Derive(b, p + key + ".basis", label + ": premium or liability amount",
                    baseAmount, "MAX({0}*{1},{2}*{3})",
                    new[] { premiumFactorCell, premiumCell, liabilityFactorCell, liabilityCell },
                    "max(premium factor × gross premium, liability factor × average current estimate)",
                    label, ExplanationFormat.Amount, Regulation.HkRbc.Operational)
                : b.Input(p + key + ".basis", label + ": premium or liability amount", baseAmount, ExplanationFormat.Amount,
                    $"The {(byPremium ? "premium" : "liability")} amount: the higher of the two for the insurer as a whole, used in every part (GL36 10.3)",
                    Regulation.HkRbc.Operational);

            var growth = 0.0;
            var legs = new List<string> { baseCell };
            // The growth leg exists only when the prior-year item is entered; without it the value
            // is the base amount alone.
            var prior = inputs.Item(priorItem);
            if (prior.HasValue)
            {
                var insurerPremium = insurer.Sum(x => x.GrossPremium12m);
                // Example with a threshold factor of 0.2: insurer premium 150 and prior 100 give
                // 150 − 1.2 × 100 = 30. Growth below the threshold gives 0. A negative prior
                // counts as 0, so the whole premium is excess.
                var excess = Math.Max(0.0, insurerPremium - (1.0 + FactorValue(package, threshold)) * Math.Max(0.0, prior.Value));
                // This part's slice of the insurer's growth, for example 60 of 150 gives 0.4. When
                // the insurer premium is about zero, the row-count ratio is used instead, and 0
                // when the insurer has no rows.
                var share = insurerPremium > 1e-9
                    ? premium / insurerPremium
                    : (insurer.Count > 0 ? (double)mine.Count / insurer.Count : 0.0);
                // Continuing the example: growth factor 0.1 × 30 × 0.4 = 1.2.
                growth = FactorValue(package, growthFactor) * excess * share;

                var priorCell = b.Input(p + key + ".prior", label + ": annual gross premium of the year before", prior.Value,
                    ExplanationFormat.Amount, "HKRBC tab, Items, " + priorItem, Regulation.HkRbc.Operational);
                var growthFactorCell = Factor(b, p + key + ".fg", label + ": premium growth factor", package, growthFactor, Regulation.HkRbc.Operational);
                // The key sits under this business type's prefix, so the threshold cell appears
                // once for each business type that has a prior-year item.
                var thresholdCell = Factor(b, p + key + ".threshold", "Premium growth threshold", package, threshold, Regulation.HkRbc.Operational);
                // In the whole-insurer case the share works out to 1, so a formula over the part's
                // own premium cell equals growth.
                legs.Add(whole_core
                    ? CanadaExplainerSupport.Derive(b, p + key + ".growth", label + ": premium growth component",
                        growth, "{0}*MAX(0,{1}-(1+{2})*MAX(0,{3}))", new[] { growthFactorCell, premiumCell, thresholdCell, priorCell },
                        "growth factor × the premium growth above 20% of the year before's premium (model assumption on the reading of r.86)", label,
                        ExplanationFormat.Amount, Regulation.HkRbc.Operational)
                    : b.Input(p + key + ".growth", label + ": premium growth component", growth, ExplanationFormat.Amount,
                        $"The insurer's growth component × the part's share of the premium ({share:P1})", Regulation.HkRbc.Operational));
            }

            var value = baseAmount + growth;
            // Plus(legs.Count) sums one or two legs, depending on whether a growth component was
            // added.
            amounts.Add(CanadaExplainerSupport.Derive(b, p + key, label, value, CanadaExplainerSupport.Plus(legs.Count), legs,
                "Premium or liability amount + premium growth component", label, ExplanationFormat.Amount, Regulation.HkRbc.Operational));
            total += value;
        }

        // Long-term rows other than Class C and H are filtered the same way for the part and for
        // the insurer, so the choice compares like with like.
        Business("lt", "Long-term business (other than Class C and H)",
            whole.Where(x => x.Business == "Long-term" && !HkRbcItemCatalog.IsLinkedOrClassH(x.Class)).ToList(),
            wholePackage.Where(x => x.Business == "Long-term" && !HkRbcItemCatalog.IsLinkedOrClassH(x.Class)).ToList(),
            HkRbcFactors.OperationalLongTermPremium(book), HkRbcFactors.OperationalLongTermLiability(book),
            HkRbcFactors.OperationalLongTermGrowth(book), "LongTermGrossPremiumPriorYear");

        // Class C and H: the liability amount is used whatever the premiums are (10.3.5).
        var linked = whole.Where(x => x.Business == "Long-term" && HkRbcItemCatalog.IsLinkedOrClassH(x.Class)).ToList();
        // Class C and H use only this part's rows: with no premium test and no growth component,
        // insurer totals are not needed.
        if (linked.Count > 0)
        {
            var liability = linked.Sum(x => x.AverageLiability);
            var liabilityCell = b.Input(p + "ch.al", "Class C and H average current estimate", liability, ExplanationFormat.Amount,
                $"Σ of {linked.Count} block(s): HKRBC_AverageLiability, else the current estimate", Regulation.HkRbc.Operational);
            var linkedFactor = HkRbcFactors.OperationalLinkedLiability(book);
            var linkedFactorCell = Factor(b, p + "ch.f", "Class C and H liability factor", package, linkedFactor, Regulation.HkRbc.Operational);
            // Example: factor 0.01 on an average current estimate of 500 gives 5.
            var linkedAmount = FactorValue(package, linkedFactor) * liability;
            amounts.Add(CanadaExplainerSupport.Derive(b, p + "ch", "Class C and H business", linkedAmount, "{0}*{1}",
                new[] { linkedFactorCell, liabilityCell }, "Liability factor × average current estimate", "Class C and H business",
                ExplanationFormat.Amount, Regulation.HkRbc.Operational));
            // The order of amounts, and of the raw formula's terms, is long-term, then Class C and
            // H, then general.
            total += linkedAmount;
        }

        Business("gen", "General business",
            whole.Where(x => x.Business == "General").ToList(), wholePackage.Where(x => x.Business == "General").ToList(),
            HkRbcFactors.OperationalGeneralPremium(book), HkRbcFactors.OperationalGeneralLiability(book),
            HkRbcFactors.OperationalGeneralGrowth(book), "GeneralGrossPremiumPriorYear");

        // No insurance liabilities: no operational risk.
        if (amounts.Count == 0)
        {
            // A zero input cell is still returned, so callers always get a cell id to reference.
            return (b.Input(p + "raw", "Operational risk before the cap", 0.0, ExplanationFormat.Amount,
                "No insurance liabilities: no operational risk", Regulation.HkRbc.Operational), 0.0);
        }

        // The cap is not applied here; this cell is the plain sum of the business-type amounts.
        var raw = CanadaExplainerSupport.Derive(b, p + "raw", "Operational risk before the cap", total,
            CanadaExplainerSupport.Plus(amounts.Count), amounts, "Sum over the business types",
            "Operational risk before the cap", ExplanationFormat.Amount, Regulation.HkRbc.Operational);
        // Both the cell id and the number are returned, so the caller can build on either.
        return (raw, total);
    }

    /// <summary>
    /// Counterparty default risk (GL36 section 13): the exposures' charges are summed without
    /// diversification, plus the `Other` counterparty exposures.
    /// </summary>
    private static string CounterpartySteps(
        ExplanationBuilder b,
        string p,
        string part,
        double value,
        HkRbcCalculationPackage package,
        CanadaFactorBook book,
        HkRbcInputs inputs,
        IReadOnlyList<string> cells)
    {
        // Each row's DefaultLoss is reduced by its policyholder share, for example a loss of 100
        // with share 0.3 counts 70.
        var assets = b.Input(p + "assets", "Deposits, reinsurance recoverables and receivables",
            package.Assets.Where(x => x.Part == part).Sum(x => x.DefaultLoss * (1.0 - x.PolicyholderShare)),
            ExplanationFormat.Amount, "Σ of the Assets rows' exposure × band factor × (1 − policy holder share)",
            Regulation.HkRbc.Counterparty);

        // Rows are matched with Part == part, so a null part selects rows whose Part is null.
        var derivatives = b.Input(p + "derivatives", "OTC derivatives",
            package.Derivatives.Where(x => x.Part == part).Sum(x => x.DefaultCharge), ExplanationFormat.Amount,
            "Σ of (replacement cost + notional × add-on − collateral) × band factor; none for exchange-traded and centrally cleared contracts",
            Regulation.HkRbc.Counterparty);

        var sfts = b.Input(p + "sfts", "Securities financing trades",
            package.SecuritiesFinancingTransactions.Where(x => x.Part == part).Sum(x => x.DefaultCharge), ExplanationFormat.Amount,
            "Σ of (gross exposure − eligible collateral) × band factor", Regulation.HkRbc.Counterparty);

        // Uses the reinsurance default charge already computed on each liability row.
        var reinsurance = b.Input(p + "reins", "Reinsurance recoverable of the ceded share",
            package.Liabilities.Where(x => x.Part == part).Sum(x => x.ReinsuranceDefaultCharge), ExplanationFormat.Amount,
            "Σ of best estimate × ceded share × the factor of the ReinsurerBand item (unrated when blank); none when reinsurance assets are entered as Assets rows", Regulation.HkRbc.Counterparty);

        // The four legs are always present even when zero, so the total formula has at least four
        // terms.
        var legs = new List<string> { assets, derivatives, sfts, reinsurance };

        // The `Other` block (GL36 13.3.3): one exposure for the whole return, priced under the
        // `Rest of business` pass.
        if ((part == null || part == "Rest of business")
            && inputs.Item("OtherCounterpartyExposure") is { } other && other > 0.0)
        {
            // Values from 1 to 7 are rounded to a band number, so 3.4 gives "3" and 6.6 gives "7".
            // A missing or out-of-range value gives "Unrated".
            var band = inputs.Item("OtherCounterpartyBand") is { } d && d >= 1 && d <= 7 ? ((int)Math.Round(d)).ToString(CanadaExplainerSupport.Inv) : "Unrated";
            var otherCell = b.Input(p + "other.exposure", "Other counterparty exposures", other, ExplanationFormat.Amount,
                "HKRBC tab, Items, OtherCounterpartyExposure", Regulation.HkRbc.Counterparty);
            // The "unrated when blank" note is added only when the item is missing. An
            // out-of-range value also falls to Unrated, but without that note.
            var otherFactorCell = Factor(b, p + "other.factor",
                $"Factor of {BandText(band)} (OtherCounterpartyBand{(inputs.Item("OtherCounterpartyBand") is null ? ", unrated when blank" : string.Empty)})",
                package, HkRbcFactors.DefaultFactor(book, band), Regulation.HkRbc.Counterparty);
            // Uses the same band factor the factor cell shows, so the charge matches its formula.
            var otherValue = other * FactorValue(package, HkRbcFactors.DefaultFactor(book, band));
            legs.Add(CanadaExplainerSupport.Derive(b, p + "other", "Other counterparty exposures charge",
                otherValue, "{0}*{1}", new[] { otherCell, otherFactorCell }, "Exposure × band factor",
                "Other counterparty exposures charge", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty));
        }

        // The total shows the caller's value with the legs as its terms, links it to the given
        // workbook cells, and attaches a note on the counterparty factors.
        return CanadaExplainerSupport.Derive(b, p + "total", "Counterparty default risk", value,
            CanadaExplainerSupport.Plus(legs.Count), legs, "Sum of the exposures' charges (no diversification)",
            "Counterparty default risk (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty, cells,
            FactorsNote(package, new[] { "Counterparty." }, "the band factors and the derivative add-ons"));
    }



    /// <summary>
    /// A lines aggregate — `(R² + P² + 2ρR·P)^0.5` over the lines, with the Sch. 7 Table 8
    /// correlations — under its own workbook cells, or under the cells of what it feeds on a
    /// single line.
    /// </summary>
    private static string LinesAggregate(
        ExplanationBuilder b,
        string p,
        IReadOnlyList<HkRbcLineResult> lines,
        double value,
        string label,
        HkRbcCalculationPackage package,
        CanadaFactorBook book,
        string? fallback,
        IReadOnlyList<string>? cells)
    {
        // Mortgage lines are left out of this aggregate.
        var all = lines.Where(x => !HkRbcItemCatalog.IsMortgageLine(x.Line)).ToList();
        // With no lines, more than eight, or lines from more than one part, the aggregate is shown
        // as a single input carrying the fallback text.
        if (all.Count == 0 || all.Count > 8 || all.Select(x => x.Part).Distinct().Count() > 1)
        {
            return b.Input(p + "pr", label, value, ExplanationFormat.Amount, fallback, Regulation.HkRbc.PremiumReserve,
                cells: cells);
        }

        var legs = new List<string>();
        for (var i = 0; i < all.Count; i++)
        {
            // One input per line holding its combined charge, with the line name clipped to 50
            // characters.
            legs.Add(b.Input($"{p}line{i}", CanadaExplainerSupport.Clip(all[i].Line, 50) + ": reserve and premium risk", all[i].Combined, ExplanationFormat.Amount,
                "√(R² + P² + 2ρ·R·P) of the line (Lines table)", Regulation.HkRbc.PremiumReserve));
        }

        // The terms start with the line cells; the pairwise correlations are appended after them.
        var terms = new List<string>(legs);
        for (var i = 0; i < all.Count; i++)
        {
            // Pairs are visited in the order (0,1), (0,2), …, (1,2), …, giving n(n−1)/2
            // correlations, so eight lines give 8 + 28 = 36 terms. With at most eight lines the
            // indices are single digits, so keys such as rho12 never clash.
            for (var j = i + 1; j < all.Count; j++)
            {
                var low = Math.Min(HkRbcFactors.Table8Number(all[i].Line), HkRbcFactors.Table8Number(all[j].Line));
                var high = Math.Max(HkRbcFactors.Table8Number(all[i].Line), HkRbcFactors.Table8Number(all[j].Line));
                // Two lines with the same Table 8 number get correlation 1, entered directly
                // without a book lookup.
                if (low == high)
                {
                    terms.Add(b.Input($"{p}rho{i}{j}", $"Correlation lines {low} and {high}", 1.0,
                        ExplanationFormat.Factor, "The same line", Regulation.HkRbc.PremiumReserve));
                    continue;
                }

                HkRbcFactors.LineCorrelation(book, all[i].Line, all[j].Line);
                // The correlation cell is read from the factor book by its key.
                terms.Add(FactorByKey(b, $"{p}rho{i}{j}", $"Correlation lines {low} and {high}", package, book,
                    $"General.Correlation.Lines.{low}.{high}", Regulation.HkRbc.PremiumReserve, ExplanationFormat.Factor));
            }
        }

        // The shown value is the caller's; the formula squares it from the line cells and the
        // correlation terms in the order they were added.
        return CanadaExplainerSupport.Derive(b, p + "pr", label, value, QuadraticExpression(legs.Count),
            terms, "√(Σ ρ × C × C) over the lines with the Sch. 7 Table 8 correlations", fallback,
            ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve, cells: cells);
    }



    /// <summary>The first step of every part: the summary section, built once per context.</summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) =>
        ctx.GetOrAdd("HKRBC|summary", () => BuildSummary(ctx));
}
