/*
 * Explains the Hong Kong RBC natural catastrophe net loss. It shows the catastrophe rows as a
 * table, combines each peril's regions through the region correlations, and aggregates the perils.
 * It then adds a counterparty default charge on the recoveries and builds the final derivation,
 * whose formula depends on the rules basis. Each step registers a keyed entry on the shared
 * ExplanationBuilder, and later formulas refer to earlier keys, so the steps must run in this
 * order. Peril and aggregate figures are recomputed here, while the recovery default and the final
 * total are taken from the package summary.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns the key of the final "hk.gen.nat" entry; only the exact basis "2026" takes the
    /// peak-zone formula, and any other value falls through to the 2024 formula.
    /// </summary>
    private static string NaturalCatastropheSteps(
        ExplanationBuilder b, HkRbcCalculationPackage package, CanadaFactorBook book,
        HkRbcInputs inputs, string basis)
    {
        HkRbcSummary h = package.Summary;

        b.Table(new ExplanationTable
        {
            Title = "Catastrophe exposures",
            Columns = new[]
            {
                new ExplanationTableColumn("Region", ExplanationFormat.Text),
                new ExplanationTableColumn("Peril", ExplanationFormat.Text),
                new ExplanationTableColumn("Basis", ExplanationFormat.Text),
                new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                new ExplanationTableColumn("Gross loss", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Recoveries", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Net loss", ExplanationFormat.Amount, b.Currency),
            },
            Rows = CanadaExplainerSupport.Rows(package.Catastrophes, x => new object?[]
            {
                x.Region, x.Peril, x.Basis, x.Exposure, x.Factor, x.GrossLoss, x.Recoveries, x.NetLoss
            }),
            Note = "Net loss = factor × exposure − recoveries, not below zero (Table 11).",
        });

        // perils holds the keys of the per-peril inputs in registration order, biggest holds the
        // largest single region-and-peril loss, and n numbers the peril keys from 0.
        var perils = new List<string>();
        double biggest = 0d;
        int n = 0;
        // Rows with zero or negative net loss are dropped first, so a peril whose rows are all
        // zero gets no entry at all.
        foreach (IGrouping<string, HkRbcCatastropheResult> byPeril in package.Catastrophes
                     .Where(x => x.NetLoss > 0d).GroupBy(x => x.Peril))
        {
            // Rows sharing a region are summed before correlating, so duplicate rows act as one
            // region.
            var regions = byPeril.GroupBy(x => x.Region)
                .Select(x => (Region: x.Key, Loss: x.Sum(y => y.NetLoss))).ToList();
            // Each group has at least one row, so Max has a value; biggest spans all perils and
            // later becomes the 2026 peak zone loss.
            biggest = Math.Max(biggest, regions.Max(x => x.Loss));
            double variance = 0d;
            // Sums over every ordered pair, the diagonal included. For example, losses 3 and 4
            // with correlation 1 on the diagonal and 0.5 between them give 9 + 16 + 2 × 0.5 × 12 =
            // 37, and √37 ≈ 6.08.
            foreach (var a in regions)
            {
                foreach (var c in regions)
                {
                    variance += HkRbcFactors.RegionCorrelation(book, byPeril.Key, a.Region, c.Region, basis)
                        * a.Loss * c.Loss;
                }
            }
            // Max(0, variance) keeps the square root defined if the correlated sum comes out
            // negative.
            perils.Add(b.Input(
                $"hk.gen.nat.peril{n++}",
                $"{byPeril.Key}: regions combined",
                System.Math.Sqrt(Math.Max(0d, variance)),
                ExplanationFormat.Amount,
                $"√(Σ ρ × net loss × net loss) over {regions.Count} region(s) (Sch. 7 Tables 10–11; no correlation between regions for earthquake)",
                Regulation.HkRbc.NaturalCatastrophe,
                null,
                FactorsNote(package, new[] { "General.NatCat.2024.Correlation.", "General.NatCat.2026.Correlation." }, "the region correlations")));
        }
        // Reads each peril value back through its key, counting a missing key as 0. For example,
        // perils of 3 and 4 give √(9 + 16) = 5.
        double aggregate = Math.Sqrt(perils.Sum(k =>
        {
            double loss = b.Get(k)?.Value ?? 0d;
            return Math.Pow(loss, 2d);
        }));

        // With no perils, a plain input of 0 is registered in place of a derivation with an empty
        // formula; otherwise placeholder {i} matches the i-th peril key.
        string aggregateKey = perils.Count == 0
            ? b.Input("hk.gen.nat.agg", "Aggregate of the perils", 0d, ExplanationFormat.Amount,
                "No exposure with a net loss", Regulation.HkRbc.NaturalCatastrophe)
            : CanadaExplainerSupport.Derive(b, "hk.gen.nat.agg", "Aggregate of the perils", aggregate,
                "SQRT(" + string.Join("+", perils.Select((_, i) => $"{{{i}}}^2")) + ")",
                perils, "√(Σ peril²): the perils are independent",
                "Aggregate of the perils", ExplanationFormat.Amount,
                Regulation.HkRbc.NaturalCatastrophe);

        var inputReferences = new[] { "NaturalCatastrophe", "Component:NaturalCatastrophe" };
        string factorNote = FactorsNote(package, new[] { "General.NatCat." }, "the Table 11 factors");
        double recoveries = package.Catastrophes.Sum(x => x.Recoveries);
        string recoveryKey;
        if (recoveries > 0d)
        {
            // A ReinsurerBand from 1 to 7 is rounded to its band, so 3.4 gives "3", while blank or
            // out-of-range values such as 7.4 give "Unrated".
            string band = inputs.Item("ReinsurerBand") is double raw && raw >= 1 && raw <= 7
                ? ((int)Math.Round(raw)).ToString(CanadaExplainerSupport.Inv)
                : "Unrated";
            string baseKey = b.Input("hk.gen.nat.rec", "Recoveries of the catastrophe exposures",
                recoveries, ExplanationFormat.Amount,
                "Σ of the Recoveries column (Catastrophe exposures table)",
                Regulation.HkRbc.NaturalCatastrophe);
            string factorKey = Factor(b, "hk.gen.nat.recfactor",
                $"Factor of {BandText(band)} (ReinsurerBand{(inputs.Item("ReinsurerBand") is null ? ", unrated when blank" : string.Empty)})",
                package, HkRbcFactors.DefaultFactor(book, band),
                Regulation.HkRbc.Counterparty, ExplanationFormat.Percent);
            // The displayed value is the summary's CatastropheRecoveriesDefault, not a product
            // computed here from the two keys.
            recoveryKey = CanadaExplainerSupport.Derive(b, "hk.gen.nat.recdef",
                "Counterparty default on the catastrophe recoveries", h.CatastropheRecoveriesDefault,
                "{0}*{1}", new[] { baseKey, factorKey },
                "Recoveries × the Table 19 factor of the reinsurers' band (r.68(9))",
                "Counterparty default on the catastrophe recoveries",
                format: ExplanationFormat.Amount, reference: Regulation.HkRbc.NaturalCatastrophe,
                cells: new[] { "CatastropheRecoveriesDefault" });
        }
        else
        {
            // Uses the same "hk.gen.nat.recdef" key as the branch above, so the final formulas can
            // refer to recoveryKey either way.
            recoveryKey = b.Input("hk.gen.nat.recdef", "Counterparty default on the catastrophe recoveries",
                h.CatastropheRecoveriesDefault, ExplanationFormat.Amount,
                "No recoveries on the Catastrophe Exposures rows: 0",
                Regulation.HkRbc.NaturalCatastrophe,
                null, string.Empty, null,
                new[] { "CatastropheRecoveriesDefault" });
        }

        if (basis == "2026")
        {
            string peakKey = b.Input("hk.gen.nat.peak", "Peak zone loss", biggest, ExplanationFormat.Amount,
                "The largest net loss of one region for one peril", Regulation.HkRbc.NaturalCatastrophe);
            string shareKey = Factor(b, "hk.gen.nat.share", "Share of the aggregate", package,
                HkRbcFactors.PeakZoneAggregateShare(book), Regulation.HkRbc.NaturalCatastrophe,
                ExplanationFormat.Percent);
            // A blank PeakZoneScaleDown counts as 1, and values are clamped to [0, 1], so 1.3
            // becomes 1.
            string scaleKey = b.Input("hk.gen.nat.scale", "Scale-down factor",
                Math.Clamp(inputs.Item("PeakZoneScaleDown") ?? 1d, 0d, 1d), ExplanationFormat.Number,
                inputs.Item("PeakZoneScaleDown") is null
                    ? "No PeakZoneScaleDown on the HKRBC tab: 1"
                    : "HKRBC tab, Items, PeakZoneScaleDown (r.68(9)(c))",
                Regulation.HkRbc.NaturalCatastrophe);
            // For example, a peak of 50, a share of 30% and an aggregate of 200 give max(50, 60) =
            // 60, times a scale of 1, plus the recovery default.
            return CanadaExplainerSupport.Derive(b, "hk.gen.nat",
                "Natural catastrophe net loss", h.NaturalCatastrophe,
                "MAX({0},{1}*{2})*{3}+{4}",
                new[] { peakKey, shareKey, aggregateKey, scaleKey, recoveryKey },
                "max(peak zone loss, aggregate share × aggregate) × scale-down factor + the default charge on the recoveries",
                "Natural catastrophe net loss (see the basis below)", ExplanationFormat.Amount,
                Regulation.HkRbc.NaturalCatastrophe, inputReferences, factorNote);
        }

        return CanadaExplainerSupport.Derive(b, "hk.gen.nat",
            "Natural catastrophe net loss", h.NaturalCatastrophe, "{0}+{1}",
            new[] { aggregateKey, recoveryKey },
            "The aggregate of the perils + the default charge on the recoveries (rules basis 2024)",
            "Natural catastrophe net loss (see the basis below)", ExplanationFormat.Amount,
            Regulation.HkRbc.NaturalCatastrophe, inputReferences, factorNote);
    }
}
