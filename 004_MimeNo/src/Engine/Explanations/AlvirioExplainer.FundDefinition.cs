/*
 * Builds Solvency II market explanation sections for a fund row and for one row of the
 * fund-constituents table. BuildFundDefinition asks the engine for each holding's component
 * breakdown, then adds steps to one builder: the fund value, a value-weighted rating score, the
 * summed interest losses, the summed spread, equity, property, currency and concentration charges,
 * and the standalone market charge. The percentage steps divide by the fund-value step.
 * ConstituentSection finds the fund asset's matching look-through exposure and hands the build of
 * its section to the context under a key made from the fund and the exposure index.
 */
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Solvency II market explainer: the market charge of a fund row and the rows of the fund-constituents table.
/// A fund row's charges are the sums over its balance-sheet holdings, each holding charged on its look-through exposures.
/// </summary>
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>The fund row's charges are sums over its balance-sheet holdings.</summary>
    private static ExplanationSection BuildFundDefinition(FundInput fund,
        IReadOnlyList<(AssetInput Input, AssetResult Result)> holdings, ExplanationContext context)
    {
        var run = context.Run;
        var b = NewBuilder(context);
        // Each holding's breakdown is fetched once here, and every SumComponent call reads from
        // these rows. ConstituentRows finds the holding's input by reference equality on the
        // result object, so it relies on the result coming from this same holdings list.
        var parts = holdings.Select(h => (h.Input, h.Result, Rows: ConstituentRows(h.Result, run))).ToList();
        b.Group("Fund and its balance-sheet holdings",
            "Each charge of the fund row is the sum over the fund's balance-sheet holdings; each holding is charged on its look-through (Art 84).");
        b.Text("alvirio.f.mode", "Look-through basis", Plain(fund.LookThroughMode), "Funds tab: look-through mode",
            Regulation.Alvirio.LookThrough);

        // Item keys f0, f1, … carry the holdings' values. The returned step key is the base that
        // every percentage step in this method divides by.
        var values = parts.Select((p, i) => ($"f{i.ToString(Inv)}", p.Result.BaseValue)).ToList();
        string value = SumItems(b, "alvirio.f.value", "Fund value in reporting currency", parts.Sum(p => p.Result.BaseValue), values,
            "Fund units × price × exchange rate (Assets tab)", "Sum of the holdings' values", Regulation.Valuation.MarketValue);

        // Only holdings that have look-through exposures enter the rating score, and negative
        // values get zero weight. For example, values 100 and 300 with scores 2 and 4 give (200 +
        // 1200) / 400 = 3.5. If the covered value is at most 1e-12, because no holding was looked
        // through or all its values are non-positive, the score is 9.5.
        var looked = parts.Where(p => p.Result.LookThroughExposures.Count > 0).ToList();
        double cover = looked.Sum(p => Math.Max(0, p.Result.BaseValue));
        double score = cover <= 1e-12 ? 9.5
            : looked.Sum(p => Math.Max(0, p.Result.BaseValue) * p.Result.AlvirioRatingScore) / cover;
        if (cover <= 1e-12)
        {
            b.Input("alvirio.f.score", "Rating score", score, ExplanationFormat.Number,
                "No look-through value: shown as not rated (9.5)", cells: ["CalculatedRatingScore"]);
        }
        else
        {
            // Inputs are added in pairs, value then score. Placeholder(2*i) and Placeholder(2*i+1)
            // therefore point at holding i's value and score in the formula built below, which
            // repeats the MAX(0, value) weighting used for score.
            var scoreParts = new List<string>();
            for (int i = 0; i < looked.Count; i++)
            {
                scoreParts.Add(b.Input($"alvirio.f.score.v{i.ToString(Inv)}",
                    Clip($"Value of holding {looked[i].Input.Id.Trim()}", MaxSumItems), looked[i].Result.BaseValue,
                    ExplanationFormat.Amount, "Fund value in reporting currency"));
                scoreParts.Add(b.Input($"alvirio.f.score.s{i.ToString(Inv)}",
                    Clip($"Look-through rating score of {looked[i].Input.Id.Trim()}", MaxSumItems), looked[i].Result.AlvirioRatingScore,
                    ExplanationFormat.Number, "Value-weighted rating score of the fixed-income look-through holdings"));
            }
            string num = string.Join("+", Enumerable.Range(0, looked.Count).Select(i => "MAX(0," + Placeholder(2 * i) + ")*" + Placeholder(2 * i + 1)));
            string den = string.Join("+", Enumerable.Range(0, looked.Count).Select(i => "MAX(0," + Placeholder(2 * i) + ")"));
            Derive(b, "alvirio.f.score", "Rating score", score, $"({num})/({den})", scoreParts, ExplanationFormat.Number,
                "Value-weighted rating score of the holdings", "Rating score of the fund", cells: ["CalculatedRatingScore"]);
        }

        b.Group("Interest rate risk", "Sum over the holdings of the losses under the upward and downward shocks; the charge is the larger total (Art 165).");
        // Each holding's loss is floored at zero before summing, so a holding that gains under a
        // shock does not offset another holding's loss. For example, value 100 and up value 95
        // give a loss of 5, while an up value of 103 gives 0.
        var up = parts.Select((p, i) => ($"h{i.ToString(Inv)}", Math.Max(0.0, p.Result.BaseValue - p.Result.InterestUpValue))).ToList();
        var down = parts.Select((p, i) => ($"h{i.ToString(Inv)}", Math.Max(0.0, p.Result.BaseValue - p.Result.InterestDownValue))).ToList();
        double upTotal = up.Sum(x => x.Item2);
        double downTotal = down.Sum(x => x.Item2);
        string u = SumItems(b, "alvirio.f.ir.up", "Loss under the upward shock", upTotal, up, "Holding value − look-through value after the upward shock",
            "Sum of the holdings' up losses", Regulation.Alvirio.InterestUp, ["ScrInterestUpLoss"]);
        string d = SumItems(b, "alvirio.f.ir.down", "Loss under the downward shock", downTotal, down, "Holding value − look-through value after the downward shock",
            "Sum of the holdings' down losses", Regulation.Alvirio.InterestDown, ["ScrInterestDownLoss"]);
        // The charge is the larger of the two totals, not a sum of per-holding maxima. For
        // example, h0 with up 5 and down 0, and h1 with up 0 and down 4, give totals 5 and 4, so
        // the charge is 5 rather than 9.
        string ir = Derive(b, "alvirio.f.ir", "Interest rate charge", Math.Max(upTotal, downTotal), "MAX({0},{1})", new[] { u, d },
            ExplanationFormat.Amount, "Larger of the up and down losses", "Interest rate charge of the fund", Regulation.Alvirio.Interest, ["ScrInterest", "Interest"]);
        PercentStep(b, "alvirio.f.ir.pct", "Interest rate charge as % of |value|", ir, value, "fund value", ["ScrInterestPercent", "InterestPercent"]);

        string sp = SumComponent(b, parts, "Spread", "Spread risk", "Spread charge", "alvirio.f.sp", Regulation.Alvirio.SpreadBonds, ["ScrSpread", "Spread"], ["ScrSpreadPercent", "SpreadPercent"], "Sum of the look-through spread charges of the holding");
        string eq = SumComponent(b, parts, "Equity", "Equity risk", "Equity charge", "alvirio.f.eq", Regulation.Alvirio.Equity, ["ScrEquity", "Equity"], ["ScrEquityPercent", "EquityPercent"], "Type 1 and type 2 look-through charges combined at 75% correlation");
        string pr = SumComponent(b, parts, "Property", "Property risk", "Property charge", "alvirio.f.pr", Regulation.Alvirio.Property, ["ScrProperty", "Property"], ["ScrPropertyPercent", "PropertyPercent"], "Look-through property holdings × property stress");
        string fx = SumComponent(b, parts, "FX", "Currency risk", "Currency charge (gross)", "alvirio.f.fx", Regulation.Alvirio.Currency, ["ScrFx", "FX"], ["ScrFxPercent", "FXPercent"], "Absolute value of foreign-currency look-through holdings × currency stress, before netting");
        string cn = SumComponent(b, parts, "Concentration", "Market risk concentration", "Concentration charge (allocated)", "alvirio.f.conc", Regulation.Alvirio.Concentration, ["ScrConcentration", "Concentration"], ["ScrConcentrationPercent", "ConcentrationPercent"], "Concentration charges of the look-through issuer groups allocated to the holding");

        b.Group("Standalone market charge", "The fund's totals combined with the market correlation matrix (Art 164).");
        // On a tie the upward shock counts as dominant. The same direction is passed to both
        // AddStandalone and the engine's standalone calculation.
        string dominant = upTotal >= downTotal ? "Up" : "Down";
        // The engine's rows are rebuilt from the summed step values, and a step with no readable
        // value counts as 0.
        var rows = new List<ItemScrComponentRow>
        {
            new() { Key = "Interest", Capital = Math.Max(upTotal, downTotal), UpLoss = upTotal, DownLoss = downTotal },
            new() { Key = "Equity", Capital = ValueOf(b, eq) ?? 0 },
            new() { Key = "Property", Capital = ValueOf(b, pr) ?? 0 },
            new() { Key = "Spread", Capital = ValueOf(b, sp) ?? 0 },
            new() { Key = "FX", Capital = ValueOf(b, fx) ?? 0 },
            new() { Key = "Concentration", Capital = ValueOf(b, cn) ?? 0 }
        };
        // Each integer pairs a component step with a position, in the same order as the rows list.
        // The figure shown comes from the engine's StandaloneMarketScr over those rows, not from a
        // formula computed here.
        string total = AddStandalone(b, "alvirio.f.market", context, dominant, [(ir, 0), (eq, 1), (pr, 2), (sp, 3), (fx, 4), (cn, 5)], context.Engine.StandaloneMarketScr(run, rows, dominant), ["ScrStandaloneMarket", "StandaloneMarket"]);
        PercentStep(b, "alvirio.f.market.pct", "Standalone market charge as % of |value|", total, value, "fund value", ["ScrStandaloneMarketPercent", "StandaloneMarketPercent"]);
        b.Headline(total);
        b.Summary($"Fund {fund.FundId.Trim()}: standalone Solvency II market charge {Money(ValueOf(b, total) ?? 0)} {b.Currency}, " +
                  $"from {parts.Count.ToString(Inv)} balance-sheet holding(s) charged on their look-through holdings.");
        // Cells of FundKeys not produced above are filled in under the "alvirio.f.other." prefix.
        return EnsureCells(b.Build(), FundKeys, "alvirio.f.other.");

        // A holding's charges as the engine breaks them down for its item explanation.
        IReadOnlyList<ItemScrComponentRow> ConstituentRows(AssetResult result, RunModel run)
            => context.Engine.AssetScrBreakdown(run, holdings.First(h => ReferenceEquals(h.Result, result)).Input, result);

        // One charge of the fund row: the sum over the holdings of that component's capital, and
        // the charge as a percentage of the fund value.
        string SumComponent(ExplanationBuilder b, IReadOnlyList<(AssetInput Input, AssetResult Result, IReadOnlyList<ItemScrComponentRow> Rows)> parts,
            string component, string title, string label, string key, RegulationReference reference, IReadOnlyList<string> cells,
            IReadOnlyList<string> percentCells, string itemSource)
        {
            b.Group(title, $"Sum over the holdings of their {label.ToLowerInvariant()}, each charged on its look-through holdings (Art 84).");
            // Capital picks the named component's capital from a holding's breakdown rows. The
            // item keys h0, h1, … follow the same holding order as the interest lists.
            var items = parts.Select((p, i) => ($"h{i.ToString(Inv)}", Capital(p.Rows, component))).ToList();
            var charge = SumItems(b, key, label, items.Sum(x => x.Item2), items, itemSource, "Sum of the holdings' charges", reference, cells);
            PercentStep(b, key + ".pct", label + " as % of |value|", charge, value, "fund value", percentCells);
            return charge;
        }
    }

    /// <summary>Explains one constituent row of the fund-constituents table from the holding's look-through.</summary>
    private static ExplanationSection? ConstituentSection(FundConstituentScrRow row, ExplanationContext context)
    {
        var fund = FindAsset(context, row.FundAssetId);
        if (fund is null) return null;
        // An exposure matches when its reference id passes Same, its actual-asset flag is equal,
        // and its base value lies within 1e-9 × max(1, |row value|). For example, a row value of
        // 2,000,000 allows a difference of 0.002. The first match wins.
        int index = -1;
        for (int i = 0; i < fund.LookThroughExposures.Count; i++)
        {
            var exposure = fund.LookThroughExposures[i];
            if (Same(exposure.ReferenceId, row.ReferenceId) && exposure.IsActualAsset == row.IsActualAsset
                && Math.Abs(exposure.BaseValue - row.BaseValue) <= 1e-9 * Math.Max(1.0, Math.Abs(row.BaseValue)))
            { index = i; break; }
        }
        // When no exposure matches, the result is null, as it is when the fund asset is not found.
        if (index < 0) return null;
        var exp = fund.LookThroughExposures[index];
        // The key combines the regime code, the trimmed upper-cased fund id and the exposure
        // index. Rows that resolve to the same exposure therefore ask the context for the same
        // entry, and the build delegate is passed to GetOrAdd rather than run here.
        return context.GetOrAdd($"{RegimeCode}|constituent|{fund.Id.Trim().ToUpperInvariant()}|{index.ToString(Inv)}",
            () => BuildConstituent(row, fund, exp, context));
    }
}
