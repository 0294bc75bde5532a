/*
 * Indexes the spread series for one scenario by currency, context, group and jurisdiction, and
 * combines them into weighted spreads. The constructor groups the input spread rows by that key.
 * It builds one SpreadSeries per group using the controls of the group's currency and collects
 * each series' diagnostic. Aggregate looks up the series for every non-zero weight row and sums
 * weight times the series value at a time. ContributingWeight sums the weights of the rows that
 * survive its own reference-type filter.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed class SpreadLibrary
{
    /// <summary>
    /// Keys look like "EUR|ctx|GOV|"; the empty default jurisdiction must match rows whose
    /// jurisdiction is empty.
    /// </summary>
    static public string Key(string currency, string context, string group, string jurisdiction="")=>string.Join("|", new[]{currency,context,group,jurisdiction});
    readonly Dictionary<string,SpreadSeries> series = new(StringComparer.Ordinal);
    public List<ModelRow> Diagnostics { get; } = new();

    public SpreadLibrary(IcsCurveData input, IReadOnlyDictionary<string,CurveControl> controls, string scenario)
    {
        foreach (var g in input.Rows("spreads").GroupBy(r=>Key(r.S("currency"),r.S("context"),r.S("group"),r.S("jurisdiction"))))
        {
            // The currency is part of the key, so the first row's currency holds for the whole
            // group.
            Guard.Require(controls.TryGetValue(g.First().S("currency"), out var c), "SPREAD_CURRENCY", g.Key+": no source-currency controls.");
            var spread = new SpreadSeries(g.ToArray(), c, scenario);
            series.Add(g.Key, spread); if (spread.Diagnostic!=null) Diagnostics.Add(spread.Diagnostic);
        }
    }

    public SpreadSeries Get(string currency,string context,string group,string jurisdiction="")
    {
        var k=Key(currency,context,group,jurisdiction); Guard.Require(series.TryGetValue(k,out var s), "SPREAD_MISSING", "Missing spread series "+k, "Spreads"); return s;
    }

    public double Aggregate(IEnumerable<ModelRow> weights, string context, IReadOnlyDictionary<string,CurveControl> controls, double time)
    {
        double total=0;
        foreach(var w in weights)
        {
            var weight=w.N("weight");
            // Zero weights are skipped before lookup, so their series need not exist.
            if(weight==0)continue;
            Guard.Require(controls.TryGetValue(w.S("sourceCurrency"), out var host), "SPREAD_SOURCE_CURRENCY", "Unknown source currency "+w.S("sourceCurrency"));
            // Government-group spreads are not added when the source currency's reference curve is
            // already Government.
            if(w.S("group")=="GOV" && host.ReferenceType=="Government") continue;
            total += weight*Get(w.S("sourceCurrency"), context, w.S("group"), w.S("jurisdiction")).At(time);
        }
        return total;
    }

    public static double ContributingWeight(IEnumerable<ModelRow> weights, IReadOnlyDictionary<string,CurveControl> controls)
        => weights.Where(w=>w.S("group")!="GOV" || controls[w.S("sourceCurrency")].ReferenceType=="Swap").Sum(w=>w.N("weight"));
}
