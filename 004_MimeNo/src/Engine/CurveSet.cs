using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Immutable-ish yield curve table and interpolation layer. Points are grouped and sorted once per
/// CurveSet, so every rate read is a binary search plus linear interpolation.
/// Market-swap rates can optionally be memoized with the exact tenor as part of the key; the cache
/// is bounded to avoid unbounded growth.
/// </summary>
public sealed class CurveSet
{
    private readonly Dictionary<CurveKey, CurveNode[]> _series;

    // Optional add-on applied only in AssetDiscountRate, on top of the market swap rate and the
    // valuation spread. Derived curve copies keep it.
    private readonly Func<string, double, double>? _assetDiscountAdjustment;
    // Optional replacements for the base risk-free curve and the base market-swap projection curve,
    // keyed by normalized currency and tenor. Derived curve copies keep them.
    private readonly Func<string, double, double>? _baseRiskFreeOverride;
    private readonly Func<string, double, double>? _baseProjectionOverride;

    public int CachedMarketRateCount => _marketRateCache?.Count ?? 0;

    /// <summary>
    /// Copies share the source's point table and never copy the market-swap cache field, so a
    /// derived copy never caches; a cached value keyed without the overrides would otherwise be
    /// stale.
    /// </summary>
    private CurveSet(CurveSet original, Func<string, double, double>? assetAdjustment, Func<string, double, double>? baseRiskFreeOverride, Func<string, double, double>? baseProjectionOverride = null)
    {
        _series = original._series;
        _assetDiscountAdjustment = assetAdjustment;
        _baseRiskFreeOverride = baseRiskFreeOverride;
        // Passing null keeps the projection override already on the source curve, so adding an
        // asset adjustment or a risk-free override never drops an installed projection curve.
        _baseProjectionOverride = baseProjectionOverride ?? original._baseProjectionOverride;
    }

    internal CurveSet WithAssetDiscountAdjustment(Func<string, double, double> adjustment)
        => new CurveSet(this, adjustment, _baseRiskFreeOverride, null);

    internal CurveSet WithBaseRiskFreeCurve(Func<string, double, double> rate)
        => new CurveSet(this, _assetDiscountAdjustment, rate, null);

    internal CurveSet WithBaseProjectionCurve(Func<string, double, double> rate)
        => new CurveSet(this, _assetDiscountAdjustment, _baseRiskFreeOverride, rate);

    /// <summary>
    /// Asset discount rate: market swap plus the valuation spread plus the optional asset discount
    /// adjustment. With an adjustment installed the result must be finite and above -100%.
    /// </summary>
    public double AssetDiscountRate(Regime regime, string currency, CurveScenario scenario, double tenorYears, double valuationSpread)
    {
        var marketSwap = MarketSwapRate(regime, currency, scenario, tenorYears);
        var adjustment = _assetDiscountAdjustment?.Invoke(currency, tenorYears) ?? 0.0;
        var rate = marketSwap + valuationSpread + adjustment;
        // The check runs only when an adjustment is installed; without one the market swap plus
        // spread is returned unchecked.
        if (_assetDiscountAdjustment != null && (!double.IsFinite(rate) || rate <= -1.0))
            throw new InvalidOperationException("NDSR asset discount rate must be finite and greater than -100%.");
        return rate;
    }

    public CurveSet(IEnumerable<CurvePoint> points, bool cacheMarketSwapRates = false)
    {
        // The market-swap cache is opt-in; without it every read interpolates.
        _marketRateCache = cacheMarketSwapRates
            ? new System.Collections.Concurrent.ConcurrentDictionary<(Regime, string, CurveScenario, double), double>()
            : null;
        // Materialises a lazy sequence once so grouping does not enumerate it twice.
        var source = points as IReadOnlyCollection<CurvePoint> ?? points.ToList();
        // Currency is normalised in the key, so " eur" and "EUR" points land in the same series;
        // tenors are sorted here so Interpolate can binary search.
        _series = source
            .GroupBy(p => new CurveKey(p.Regime, NormalizeCurrency(p.Currency), p.CurveType, p.Scenario))
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(p => p.TenorYears)
                      .Select(p => new CurveNode(p.TenorYears, p.Rate))
                      .ToArray());
    }

    public double Rate(Regime regime, string currency, CurveType type, CurveScenario scenario, double tenorYears)
    {
        var normalizedCurrency = NormalizeCurrency(currency);
        // The base risk-free override replaces the table for every regime, and it bypasses the
        // tenor floor applied below.
        if (type == CurveType.RFR && scenario == CurveScenario.Base && _baseRiskFreeOverride != null)
            return _baseRiskFreeOverride(normalizedCurrency, tenorYears);
        if (!_series.TryGetValue(new CurveKey(regime, normalizedCurrency, type, scenario), out var pts) || pts.Length == 0)
            throw new InvalidOperationException($"No curve points found for {regime} / {normalizedCurrency} / {type} / {scenario}.");
        // Tenor is floored at 0.0001 years, so zero or negative tenors read the short end of the
        // curve.
        var t = Math.Max(0.0001, tenorYears);
        return Interpolate(pts, t);
    }

    /// <summary>
    /// Market-swap projection for a scenario. Base uses the base projection override when installed,
    /// otherwise the imported market-swap curve. A shocked scenario adds the scenario RFR curve minus
    /// Base RFR to the base market swap.
    /// </summary>
    public double MarketSwapRate(Regime regime, string currency, CurveScenario scenario, double tenorYears)
    {
        // Non-finite tenors skip the cache, because NaN keys would never match and infinities
        // would fill it with useless entries.
        if (_marketRateCache != null && double.IsFinite(tenorYears))
        {
            var key = (regime, NormalizeCurrency(currency), scenario, tenorYears);
            if (_marketRateCache.TryGetValue(key, out var cached))
                return cached;
            // The normalised currency from the key is reused so cache hits and misses agree on
            // "eur" versus "EUR".
            var computed = UncachedMarketSwapRate(regime, key.Item2, scenario, tenorYears);
            // Once the limit is reached new tenors are computed but not stored; existing entries
            // stay. Under concurrency the count may slightly exceed the limit.
            if (_marketRateCache.Count < MarketRateCacheLimit)
                _marketRateCache.TryAdd(key, computed);
            return computed;
        }
        return UncachedMarketSwapRate(regime, currency, scenario, tenorYears);
    }

    private double UncachedMarketSwapRate(Regime regime, string currency, CurveScenario scenario, double tenorYears)
    {
        var baseSwap = _baseProjectionOverride?.Invoke(NormalizeCurrency(currency), tenorYears)
            ?? Rate(regime, currency, CurveType.MarketSwap, CurveScenario.Base, tenorYears);
        if (scenario == CurveScenario.Base)
            return baseSwap;
        // Shock example: base swap 3.0%, base RFR 2.5%, shocked RFR 3.5% gives 3.0% + 1.0% = 4.0%.
        var baseRfr = Rate(regime, currency, CurveType.RFR, CurveScenario.Base, tenorYears);
        var scenarioRfr = Rate(regime, currency, CurveType.RFR, scenario, tenorYears);
        return baseSwap + (scenarioRfr - baseRfr);
    }

    // Largest number of distinct (regime, currency, scenario, tenor) entries
    // kept per curve set, preventing unbounded growth for many distinct tenors.
    private const int MarketRateCacheLimit = 100000;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Regime, string, CurveScenario, double), double>? _marketRateCache;

    // Linear interpolation between the neighbouring nodes, flat beyond the first and last node.
    private static double Interpolate(CurveNode[] pts, double t)
    {
        // Flat extrapolation: tenors before the first node or past the last return that node's
        // rate.
        if (t <= pts[0].Tenor) return pts[0].Rate;
        if (t >= pts[^1].Tenor) return pts[^1].Rate;

        int lo = 0, hi = pts.Length - 1;
        // Invariant: pts[lo].Tenor < t <= pts[hi].Tenor; the loop stops when the nodes are
        // adjacent.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (pts[mid].Tenor < t) lo = mid; else hi = mid;
        }

        var a = pts[lo];
        var b = pts[hi];
        var span = b.Tenor - a.Tenor;
        // Duplicate tenors would give a zero span; the later node's rate is used instead of
        // dividing by zero.
        if (Math.Abs(span) < 1e-12) return b.Rate;
        // Example: nodes (1y, 2%) and (3y, 4%) at t = 2 give weight 0.5 and rate 3%.
        var weight = (t - a.Tenor) / span;
        return a.Rate + weight * (b.Rate - a.Rate);
    }

    private static string NormalizeCurrency(string currency)
    {
        if (string.IsNullOrWhiteSpace(currency)) throw new ArgumentException("Currency is required in the current model format.", nameof(currency));
        return currency.Trim().ToUpperInvariant();
    }

    private readonly record struct CurveKey(Regime Regime, string Currency, CurveType Type, CurveScenario Scenario);
    private readonly record struct CurveNode(double Tenor, double Rate);
}
