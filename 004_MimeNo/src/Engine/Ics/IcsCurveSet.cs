/*
 * Groups ICS-basis curve points into tenor-sorted snapshots, built once in the constructor. Points
 * are grouped by normalized currency, curve type, bucket and set id. Rate queries use a binary
 * search, then linear interpolation, with flat rates beyond the end tenors. Each snapshot records
 * whether its points are well formed (Valid), which gates rate lookups, and whether every point
 * has a source and one shared as-of day (Governed). Lookups can be memoized in a concurrent
 * dictionary with a capped entry count. Factories build a set from a run either as given or with
 * each point's scenario shift subtracted.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Ics;
/// <summary>
/// Indexed view of the ICS rate curves inside one run, with linear
/// interpolation between tenors and flat extrapolation beyond the ends.
/// </summary>
public sealed class IcsCurveSet
{
    /// <summary>
    /// Currency and set id are stored normalized, so lookups ignore case and surrounding
    /// whitespace.
    /// </summary>
    private readonly record struct Key(
        string Currency, IcsCurveType Type,
        IcsLiabilityBucket Bucket, string Set);

    private readonly record struct Node(double Tenor, double Rate);

    /// <summary>
    /// Nodes feed interpolation; Points are the same sorted copies handed to callers read-only.
    /// </summary>
    private sealed class SeriesSnapshot
    {
        public required Node[] Nodes { get; init; }
        public required IReadOnlyList<IcsCurvePoint> Points { get; init; }
        public bool Valid { get; init; }
        public bool Governed { get; init; }
    }

    private readonly Dictionary<Key, SeriesSnapshot> _series;
    /// <summary>
    /// Keyed by curve and exact tenor value; null when caching is switched off.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Key, double), double>? _cache;
    private const int CacheLimit = 100000;
    /// <summary>
    /// Incremented only under _cacheGate and read through Volatile.Read.
    /// </summary>
    private int _cachedRateCount;
    public int CachedRateCount => Volatile.Read(ref _cachedRateCount);
    private readonly object _cacheGate = new();

    public IcsCurveSet(IEnumerable<IcsCurvePoint> points, bool cacheRateLookups = true)
    {
        _cache = cacheRateLookups ? new() : null;
        _series = (points ?? Array.Empty<IcsCurvePoint>())
            .Where(x => IcsBasis.IsIcsCurve(x.Basis))
            .GroupBy(x => new Key(
                NormalizeId(x.Currency), x.CurveType, x.Bucket,
                NormalizeId(x.CurveSetId)))
            .ToDictionary(g => g.Key, g =>
            {
                // Each point is copied with only the listed fields, so Basis and ScenarioRateShift
                // are not carried into the snapshot.
                var ordered = g.OrderBy(x => x.TenorYears)
                    .Select(x => new IcsCurvePoint
                    {
                        Currency = x.Currency,
                        CurveType = x.CurveType,
                        Bucket = x.Bucket,
                        CurveSetId = x.CurveSetId,
                        TenorYears = x.TenorYears,
                        Rate = x.Rate,
                        Source = x.Source,
                        AsOfDate = x.AsOfDate
                    })
                    .ToArray();
                // Valid needs at least one point, finite non-negative tenors, finite rates and
                // strictly ascending tenors. For tenors 1, 2, 2 the pairwise check yields true,
                // then false, so the whole curve is invalid.
                bool tenors = ordered.Length > 0
                    && ordered.All(x => double.IsFinite(x.TenorYears)
                        && x.TenorYears >= 0d && double.IsFinite(x.Rate))
                    && ordered.Zip(ordered.Skip(1),
                        (a, b) => a.TenorYears < b.TenorYears).All(x => x);
                // Governed also needs a non-blank source on every point and all as-of dates on one
                // calendar day, ignoring time of day.
                bool governed = tenors
                    && ordered.All(x => !string.IsNullOrWhiteSpace(x.Source)
                        && x.AsOfDate.HasValue)
                    && ordered.Select(x => x.AsOfDate!.Value.Date).Distinct().Count() == 1;
                return new SeriesSnapshot
                {
                    Nodes = ordered.Select(x => new Node(x.TenorYears, x.Rate)).ToArray(),
                    Points = Array.AsReadOnly(ordered),
                    Valid = tenors,
                    Governed = governed
                };
            });
    }

    public static IcsCurveSet ForRun(RunModel run, bool cacheRateLookups = true) =>
        new(run.IcsCurves, cacheRateLookups);

    /// <summary>
    /// A null curve list counts as having no shift.
    /// </summary>
    public static bool HasScenarioShift(RunModel run) =>
        (run.IcsCurves ?? new()).Any(x => x.ScenarioRateShift != 0d);

    /// <summary>Reporting-date convention: undo each point's scenario rate shift.</summary>
    public static IcsCurveSet AtReportingDate(IEnumerable<IcsCurvePoint> points) =>
        new(points.Where(x => IcsBasis.IsIcsCurve(x.Basis)).Select(x => new IcsCurvePoint
        {
            Currency = x.Currency,
            CurveType = x.CurveType,
            Bucket = x.Bucket,
            CurveSetId = x.CurveSetId,
            TenorYears = x.TenorYears,
            Rate = x.Rate - x.ScenarioRateShift,
            Source = x.Source,
            AsOfDate = x.AsOfDate
        }));

    /// <summary>
    /// Only rebuilds shifted copies when some point has a nonzero shift; otherwise it uses ForRun
    /// with caching on.
    /// </summary>
    public static IcsCurveSet ForReportingDate(RunModel run) =>
        HasScenarioShift(run)
            ? new((run.IcsCurves ?? new()).Where(x => IcsBasis.IsIcsCurve(x.Basis)).Select(x => new IcsCurvePoint
            {
                Currency = x.Currency,
                CurveType = x.CurveType,
                Bucket = x.Bucket,
                CurveSetId = x.CurveSetId,
                TenorYears = x.TenorYears,
                Rate = x.Rate - x.ScenarioRateShift,
                Source = x.Source,
                AsOfDate = x.AsOfDate
            }))
            : ForRun(run);

    /// <summary>
    /// Null becomes empty, and " eur " becomes "EUR".
    /// </summary>
    public static string NormalizeId(string? curveSetId) => (curveSetId ?? "").Trim().ToUpperInvariant();

    public static string DisplayId(string? curveSetId) => string.IsNullOrWhiteSpace(curveSetId) ? "[unnamed]" : NormalizeId(curveSetId);

    private static Key K(string currency, IcsCurveType type, IcsLiabilityBucket bucket, string? set) => new(NormalizeId(currency), type, bucket, NormalizeId(set));

    /// <summary>The curve's points, tenor-ascending; empty collection if absent.</summary>
    public IReadOnlyList<IcsCurvePoint> Points(string currency, IcsCurveType type,
        IcsLiabilityBucket bucket = IcsLiabilityBucket.General, string? curveSetId = "") =>
        _series.TryGetValue(K(currency, type, bucket, curveSetId), out var s)
            ? s.Points : Array.Empty<IcsCurvePoint>();

    /// <summary>
    /// Does not check Valid, so this can be true for a curve that TryRate rejects.
    /// </summary>
    public bool HasCurve(string currency, IcsCurveType type,
        IcsLiabilityBucket bucket = IcsLiabilityBucket.General, string curveSetId = "") =>
        _series.TryGetValue(K(currency, type, bucket, curveSetId), out var s)
        && s.Nodes.Length != 0;
    public bool HasGovernedCurve(string currency, IcsCurveType type,
        IcsLiabilityBucket bucket = IcsLiabilityBucket.General, string curveSetId = "") =>
        _series.TryGetValue(K(currency, type, bucket, curveSetId), out var s) && s.Governed;

    public bool TryRate(string currency, IcsCurveType type, double tenorYears,
        out double rate, IcsLiabilityBucket bucket = IcsLiabilityBucket.General,
        string curveSetId = "")
    {
        rate = default;
        var k = K(currency, type, bucket, curveSetId);
        // Rejects NaN, infinite or negative tenors, an unknown curve, and a curve whose points
        // failed validation.
        if (!double.IsFinite(tenorYears) || tenorYears < 0d || !_series.TryGetValue(k, out var series) || !series.Valid)
            return false;
        if (_cache is not null && _cache.TryGetValue((k, tenorYears), out rate))
            return true;
        var pts = series.Nodes;

        // A single node serves every tenor; a tenor at or below the first node takes the first
        // rate.
        if (pts.Length == 1 || tenorYears <= pts[0].Tenor) rate = pts[0].Rate;
        else if (tenorYears >= pts[^1].Tenor) rate = pts[^1].Rate;
        else
        {
            // The loop keeps pts[lo].Tenor < tenor <= pts[hi].Tenor. For tenors 1, 2, 5, 10 and
            // tenor 3 it ends with lo=1 and hi=2.
            int lo = 0, hi = pts.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (pts[mid].Tenor < tenorYears) lo = mid; else hi = mid;
            }
            var a = pts[lo]; var b = pts[hi];
            var span = b.Tenor - a.Tenor;
            // Strict ascent keeps span positive. With 2% at 2y, 3.5% at 5y and tenor 3, the result
            // is 0.02 + 0.015 × 1/3 = 0.025.
            rate = Math.Abs(span) < 1e-12
                ? b.Rate : a.Rate + (b.Rate - a.Rate) * (tenorYears - a.Tenor) / span;
        }
        // The unlocked check skips locking once the cache is full. The recheck under the lock
        // keeps the count at or below the limit. TryAdd counts a key computed by two threads only
        // once. Past the limit, rates are still computed but not stored.
        if (_cache is not null && CachedRateCount < CacheLimit)
            lock (_cacheGate)
                if (_cachedRateCount < CacheLimit && _cache.TryAdd((k, tenorYears), rate))
                    _cachedRateCount++;
        return true;
    }

    public double Rate(string currency, IcsCurveType type, double tenorYears,
        IcsLiabilityBucket bucket = IcsLiabilityBucket.General, string? curveSetId = "")
    {
        // Turns a failed lookup into an InvalidOperationException naming the type, currency,
        // bucket and display id.
        return TryRate(currency, type, tenorYears, out var rate, bucket, curveSetId)
            ? rate
            : throw new InvalidOperationException(
                $"No ICS {type} curve is available for {currency} / {bucket} / {DisplayId(curveSetId)}.");
    }
}
