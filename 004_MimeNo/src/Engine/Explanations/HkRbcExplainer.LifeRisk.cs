/*
 * Builds the explanation section for one life risk result row. It picks the regulation reference
 * for the row's risk and selects the part's long-term blocks from the package. It then feeds one
 * builder, in order, with the summary, the method text, the inputs, the risk's assumption factors,
 * a table of blocks and a derivation of the amount after absorption. The strings returned by the
 * two amount inputs are the operands of that derivation, and its result becomes the headline
 * before the section is built.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>The life risk rows of the HKRBC_LifeRisk part.</summary>
public sealed partial class HkRbcExplainer
{
    /// <summary>
    /// The reported figures come from the row, while the table and the absorbed amount are
    /// recomputed from the selected blocks, so the derivation sets the row's amount beside a sum
    /// rebuilt from the package.
    /// </summary>
    private static ExplanationSection ExplainLifeRisk(ExplanationContext ctx, HkRbcLifeRiskResult row)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        var builder = NewBuilder(ctx);

        // Matching is exact and case-sensitive, so any other spelling falls back to the general
        // life risk reference.
        RegulationReference reference = row.Risk switch
        {
            "Mortality" => Regulation.HkRbc.Mortality,
            "Longevity" => Regulation.HkRbc.Longevity,
            "Life catastrophe" => Regulation.HkRbc.LifeCatastrophe,
            "Morbidity" => Regulation.HkRbc.Morbidity,
            "Lapse" => Regulation.HkRbc.Lapse,
            "Expense" => Regulation.HkRbc.Expense,
            _ => Regulation.HkRbc.LifeRisk,
        };

        // Selects the part's long-term blocks, as the calculation does. These blocks drive the
        // expense regions, the table and the absorbed sum. An empty list skips the table and gives
        // an absorbed amount of zero.
        var blocks = package.Liabilities.Where(x => x.Part == row.Part && x.LiabilityKind != "Other liability" && x.Business == "Long-term").ToList();

        builder.Summary(
            $"{row.Risk} risk of {PartText(row.Part)}: {CanadaExplainerSupport.Amount(row.Amount)} after the FDB absorption.");

        // The title is clipped to 80 characters. For Life catastrophe and Expense the text nets
        // the blocks before the zero floor, and for the other risks it floors each block on its
        // own.
        builder.Group(CanadaExplainerSupport.Clip(row.Risk + " — " + row.Part, 80),
            row.Risk is "Life catastrophe" or "Expense"
                ? "Each block: PV of the net cash flows on the stressed assumptions − PV on the base assumptions, × scale × FX; netted over the blocks, then floored at zero."
                : "Each block: PV of the net cash flows on the stressed assumptions − PV on the base assumptions, × scale × FX, not below zero.");
        builder.Input("hk.lr.order", "Row", row.Order, ExplanationFormat.Number,
            "Order of the life risk rows: part by part, risk by risk", Regulation.HkRbc.LifeRisk, null, "", null, ["Order"]);
        builder.Input("hk.lr.blocks", "Blocks", row.Blocks, ExplanationFormat.Number,
            "Long-term blocks of the part modelled on their insurance component projection", reference, null, "", null, ["Blocks"]);

        // The default branch serves Expense and any risk name not listed above, showing expense
        // factors by region.
        switch (row.Risk)
        {
            case "Mortality":
                Factor(builder, "hk.lr.f", "Rise in the mortality rates", package, HkRbcFactors.Mortality(book), reference, ExplanationFormat.Percent);
                break;
            case "Longevity":
                Factor(builder, "hk.lr.f", "Fall in the mortality rates", package, HkRbcFactors.Longevity(book), reference, ExplanationFormat.Percent);
                break;
            case "Life catastrophe":
                Factor(builder, "hk.lr.f", "Addition to the mortality rate for 12 months", package, HkRbcFactors.Catastrophe(book), reference, ExplanationFormat.Factor);
                break;
            case "Morbidity":
                // Eight inception factors are shown, categories 1 to 4 each split at a five-year
                // term, keyed by names such as "Life.Morbidity.Category2.Over5Y"; their ids end in
                // "s" or "l", so they stay apart from "hk.lr.f3" below.
                for (int category = 1; category <= 4; category++)
                {
                    UsedFactor(builder, "hk.lr.f" + category + "s", "Inception rates, category " + category + ", term 5 years or less",
                        package, "Life.Morbidity.Category" + category + ".UpTo5Y", reference, ExplanationFormat.Percent);
                    UsedFactor(builder, "hk.lr.f" + category + "l", "Inception rates, category " + category + ", term over 5 years",
                        package, "Life.Morbidity.Category" + category + ".Over5Y", reference, ExplanationFormat.Percent);
                }

                Factor(builder, "hk.lr.f3", "Fall in recovery rates (category 4)", package, HkRbcFactors.MorbidityRecovery(book), reference,
                    ExplanationFormat.Percent);
                break;
            case "Lapse":
                Factor(builder, "hk.lr.f", "Rise and fall in lapse rates", package, HkRbcFactors.Lapse(book), reference, ExplanationFormat.Percent);
                // The flag passed to MassLapse is false for individual business and true for group
                // business, matching the labels.
                Factor(builder, "hk.lr.f2", "Mass lapse, individual business", package, HkRbcFactors.MassLapse(book, false), reference, ExplanationFormat.Percent);
                Factor(builder, "hk.lr.f3", "Mass lapse, group business", package, HkRbcFactors.MassLapse(book, true), reference, ExplanationFormat.Percent);
                break;
            default:
                foreach (var region in HkRbcItemCatalog.ExpenseRegions)
                {
                    // A region's factor appears only when at least one selected block uses that
                    // region, so with no blocks no expense factor is listed.
                    if (blocks.Any(x => x.ExpenseRegion == region))
                    {
                        // The id suffix is the region's position in the catalog, not among the
                        // shown regions; the third catalog region gives "hk.lr.f.2" even when it
                        // is the only one shown.
                        Factor(builder, "hk.lr.f." + HkRbcItemCatalog.ExpenseRegions.ToList().IndexOf(region), "Rise in expenses — " + region,
                            package, HkRbcFactors.Expense(book, region), reference, ExplanationFormat.Percent);
                    }
                }

                break;
        }

        if (blocks.Count > 0)
        {
            // Only the first 30 blocks are listed, while the sums below run over every block; a
            // block with stress 1,000 and absorption 0.25 shows 750 after absorption.
            builder.Table(new ExplanationTable
            {
                Title = "Blocks",
                Columns = new[]
                {
                    new ExplanationTableColumn("Block", ExplanationFormat.Text),
                    new ExplanationTableColumn("Stress", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("FDB absorption", ExplanationFormat.Percent),
                    new ExplanationTableColumn("After absorption", ExplanationFormat.Amount, builder.Currency),
                },
                Rows = CanadaExplainerSupport.Rows(blocks.Take(30), x => new object[]
                {
                    (x.LiabilityId + " " + x.Name).Trim(),
                    LifeStress(x, row.Risk),
                    x.FdbAbsorption,
                    LifeStress(x, row.Risk) * (1.0 - x.FdbAbsorption),
                }),
                Note = row.Risk == "Lapse"
                    ? "Each block's lapse stress is its " + (package.Summary.LapseComponent == "Mass lapse" ? "mass lapse" : "level and trend (the worse of up and down)") + " stress: the component that bites for the insurer as a whole (r.59(1))."
                    : "Each block's stress after its HKRBC_FdbAbsorption.",
            });
        }

        // The returned string is the handle that the derivation below uses as its first operand.
        string before = builder.Input("hk.lr.without", "Before the FDB absorption", row.AmountWithoutLac, ExplanationFormat.Amount,
            "Σ over the part's " + row.Blocks + " block(s) of the " + row.Risk.ToLowerInvariant() + " stress",
            reference, null, "", null, ["AmountWithoutLac"]);
        // Recomputed over all selected blocks: stresses of 400 at 0.5 and 200 at 0 give 200
        // absorbed, and an empty list gives 0.
        string absorbed = builder.Input("hk.lr.absorbed", "Absorbed by future discretionary benefits", blocks.Sum(x => LifeStress(x, row.Risk) * x.FdbAbsorption), ExplanationFormat.Amount,
            "Σ over the blocks of the stress × HKRBC_FdbAbsorption (the loss absorbing capacity)", Regulation.HkRbc.LossAbsorbingCapacity);
        // The template subtracts the second handle from the first, so the order of the array
        // matters: before 600 and absorbed 200 give 400.
        string headline = CanadaExplainerSupport.Derive(builder, "hk.lr.amount", "After the FDB absorption", row.Amount, "{0}-{1}", [before, absorbed],
            "Before the absorption − absorbed", "Σ over the blocks of the stress × (1 − FDB absorption)", ExplanationFormat.Amount, reference, ["Amount"]);

        // A note that is empty or only whitespace raises no issue.
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            builder.Issue(row.Note);
        }

        Cover(builder, typeof(HkRbcLifeRiskResult));
        // The headline is set from the derivation's string, so it can only follow the Derive call
        // above.
        builder.Headline(headline);
        return builder.Build();
    }
}
