using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// The portfolio optimiser's inputs, assembled by the SCR Calculator from a transition run and written to an
/// <c>.xlsx</c> workbook through <see cref="InputWorkbookWriter"/>. Beside the sheets the optimiser reads, this
/// carries what the run chose to exclude: every asset that was not a plain fixed-rate bond and so is left out of the
/// optimiser, with the reason.
/// </summary>
public sealed class OptimiserRunWorkbook
{
    /// <summary>The optimiser's inputs, including the holdings and the liability payments.</summary>
    public required PortfolioInput Input { get; init; }

    /// <summary>What the run left out: every asset that was not a plain fixed-rate bond.</summary>
    public required IReadOnlyList<OptimiserExcludedAsset> Excluded { get; init; }

    /// <summary>The run's regime-dependent capital measures, listed on the "Source" sheet as "measure (regime)".</summary>
    public required IReadOnlyList<RegimeCapitalMeasure> Measures { get; init; }

    /// <summary>Plain-language lines on what was taken from the run, written as "Note" rows on the "Source" sheet.</summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>The run's label, written to the "Source" sheet.</summary>
    public required string RunName { get; init; }

    /// <summary>The valuation date of the run, written to the "Source" sheet.</summary>
    public required DateTime ValuationDate { get; init; }

    /// <summary>The regime-dependent capital measure held at today's level by the optimiser, or <c>null</c>.</summary>
    public string? PrimaryMeasure { get; init; }

    /// <summary>Number of bond holdings in the optimiser.</summary>
    public int Holdings { get; init; }

    /// <summary>Total market value of those holdings.</summary>
    public double HoldingsValue { get; init; }

    /// <summary>Total market value of the assets the optimiser leaves out.</summary>
    public double ExcludedValue { get; init; }

    /// <summary>Day-one cash to fund the liability payments, written to the "Source" sheet.</summary>
    public double FundingCash { get; init; }

    /// <summary>A one-line account of what the workbook carries.</summary>
    public string Summary =>
        $"{Holdings} bond holding(s) worth {Input.BaseCurrency} {HoldingsValue:N0}, each with a purchase candidate; " +
        $"{Excluded.Count} asset(s) worth {Input.BaseCurrency} {ExcludedValue:N0} left out; " +
        $"{Input.Liabilities.Count} liability payment(s); {Measures.Count} regime capital measure(s)" +
        $"{(PrimaryMeasure == null ? "" : $", {PrimaryMeasure} held at today's level")}.";

    /// <summary>Writes the workbook the optimiser reads, plus two sheets:
    /// <c>Source</c> (where the inputs came from, with the notes) and <c>ExcludedAssets</c> (what the run left out of
    /// the optimiser, with the reason).</summary>
    public void Write(string path)
    {
        // Each extra sheet is a title, a caption, a header row and data rows; every row must have
        // as many cells as its header, so the Source rows are item/value pairs and the
        // ExcludedAssets rows carry the five fields of OptimiserExcludedAsset in header order.
        List<InformationSheet> extra =
            [
                new InformationSheet("Source", "Where these inputs came from",
                    "Built by the SCR Calculator from the run below. Re-build after changing the run; edits here do not change the run.",
                    ["ITEM", "VALUE"],
                    [
                        ["Run", RunName], ["Valuation date", ValuationDate], ["Base currency", Input.BaseCurrency],
                        ["Bond holdings in the optimiser", Holdings], ["Their market value", HoldingsValue],
                        ["Assets left out (see ExcludedAssets)", Excluded.Count], ["Their market value", ExcludedValue],
                        ["Liability payments (month-end, by currency)", Input.Liabilities.Count], ["Day-one cash for the liability payments (FundingCash)", FundingCash],
                        ["Regime capital measures", string.Join(", ", Measures.Select(m => m.Measure + " (" + m.Regime + ")"))],
                        .. Notes.Select(n => (object[])["Note", n])
                    ]),
                new InformationSheet("ExcludedAssets", "Assets left out of the optimiser",
                    "These keep their holdings in a what-if. Only plain fixed-rate bullet bonds (sovereign, gilt, Treasury, covered, corporate, infrastructure debt) are optimised.",
                    ["ASSET_ID", "NAME", "ASSET_CLASS", "BASE_VALUE", "REASON"],
                    Excluded.Select(e => (object[])[e.AssetId, e.Name, e.AssetClass, e.BaseValue, e.Reason]).ToList())
            ];

        // These sheets are handed over as extras beside the sheets the optimiser reads. The
        // description puts the valuation date in yyyy-MM-dd form, so the title and explanation do
        // not change with the machine's culture.
        InputWorkbookWriter.Write(Input, path, new InputWorkbookDescription(
            $"Portfolio optimiser — inputs from the run \"{RunName}\"",
            $"The run's plain fixed-rate bonds at {ValuationDate:yyyy-MM-dd} as sell-only holdings, each with a purchase candidate at today's price; the projected cash flows of the " +
            "regulatory valuation as dated bond cash flows; the liability valuation cash flows as payments; and each switched-on regime's per-holding capital charge as a coefficient. Every constraint switched on holds for today's portfolio, so trading is optional.",
            ExampleInputs.Workflow, extra));
    }
}
