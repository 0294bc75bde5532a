/*
 * Adds a basis-point shock to the zero rates of one currency in the effective data set, scaling it
 * by a weight set by a key-rate bucket. GetShockWeight gives a base bucket 0 and a total bucket 1.
 * A half-open bucket gets 1 inside [lower, upper). A closed bucket gets 1 inside [lower, upper],
 * and 0.5 at an edge it shares with another non-base, non-total bucket. ApplyMarketShock and
 * ApplyLlfrShock do the same thing for two row types, and they return every other row unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class AlvirioKeyRateShocks
{
    public double GetShockWeight(double maturity, KeyRateBucketDefinition bucket, IReadOnlyList<KeyRateBucketDefinition> all)
    {
        if (bucket.IsBase) return 0;
        if (bucket.IsTotal) return 1;
        // A missing bound becomes infinite, so the bucket is open-ended on that side.
        double lower = bucket.LowerYear ?? double.NegativeInfinity, upper = bucket.UpperYear ?? double.PositiveInfinity;
        // Both bounds are shifted down by 1e-10. For a half-open 5–10 bucket, maturity 10 gets
        // weight 0, and maturity 9.99999999999 gets weight 1.
        if (bucket.HalfOpen)
            return maturity >= lower - 1e-10 && maturity < upper - 1e-10 ? 1 : 0;
        if (maturity < lower || maturity > upper) return 0;
        KeyRateBucketDefinition[] buckets = all.Where(x => !x.IsBase && !x.IsTotal).ToArray();
        bool touchingLower = bucket.LowerYear is not null && buckets.Any(x => !ReferenceEquals(x, bucket) && x.UpperYear is not null && NearlyEqual(x.UpperYear.Value, bucket.LowerYear.Value));
        bool touchingUpper = bucket.UpperYear is not null && buckets.Any(x => !ReferenceEquals(x, bucket) && x.LowerYear is not null && NearlyEqual(x.LowerYear.Value, bucket.UpperYear.Value));
        // With closed buckets 5–10 and 10–20, maturity 10 gets 0.5 from each. Shocking both
        // buckets then adds up to exactly one full shock at the shared node.
        if ((touchingLower && NearlyEqual(maturity, bucket.LowerYear!.Value)) || (touchingUpper && NearlyEqual(maturity, bucket.UpperYear!.Value))) return 0.5;
        return 1;
    }

    public IReadOnlyList<MarketCurvePoint> ApplyMarketShock(IEnumerable<MarketCurvePoint> rows, string dataSetId, string currency, double shockBps, KeyRateBucketDefinition bucket, IReadOnlyList<KeyRateBucketDefinition> all)
    {
        // Converts basis points to a decimal, so 25 bps becomes 0.0025.
        double shock = shockBps / 10000;
        var list = rows as IReadOnlyList<MarketCurvePoint> ?? rows.ToArray();
        string effective = DataSelection.EffectiveDataSet(list, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase));
        // Matching rows are copied with the shifted rate. All other rows pass through as they are,
        // so the result keeps the input order and count.
        return list.Select(x => x.DataSetId.Equals(effective, StringComparison.OrdinalIgnoreCase) && x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase) ? x with { BasicZeroRate = x.BasicZeroRate + shock * GetShockWeight(x.MaturityYears, bucket, all) } : x).ToArray();
    }

    public IReadOnlyList<LlfrMarketPoint> ApplyLlfrShock(IEnumerable<LlfrMarketPoint> rows, string dataSetId, string currency, double shockBps, KeyRateBucketDefinition bucket, IReadOnlyList<KeyRateBucketDefinition> all)
    {
        double shock = shockBps / 10000;
        var list = rows as IReadOnlyList<LlfrMarketPoint> ?? rows.ToArray();
        string effective = DataSelection.EffectiveDataSet(list, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase));
        return list.Select(x => x.DataSetId.Equals(effective, StringComparison.OrdinalIgnoreCase) && x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase) ? x with { BasicZeroRate = x.BasicZeroRate + shock * GetShockWeight(x.MaturityYears, bucket, all) } : x).ToArray();
    }

    private static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < 1e-10;
    /// <summary>
    /// Builds a bucket that shocks every maturity with full weight.
    /// </summary>
    public static KeyRateBucketDefinition Total(string name = "Total") => new() { BucketSet = "Run", ScenarioName = name, IsTotal = true, SortOrder = 1 };
}
