using MimeNo.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// The regulator-published discount curves the other regimes discount their cashflows on.
///
/// Each regime publishes its own curve set over its own keys - LICAT over Canadian regions,
/// the rest over a currency - so the set is looked up by (regime, key, curve type)
/// rather than assumed to be one flat set per currency.
/// </summary>
public sealed class RegimeCurveSet
{
    // (Regime, Key, CurveType) -> the curve as parallel, ascending tenor and rate arrays.
    private readonly Dictionary<(string Regime, string Key, string CurveType), (double[] Tenors, double[] Rates)> _curves = new();

    /// <summary>
    /// Points that are null, have a non-finite or non-positive tenor, or a non-finite rate are
    /// dropped silently; Problem reports why a point fails, and only some of those points are
    /// dropped here.
    /// </summary>
    public RegimeCurveSet(IEnumerable<RegimeCurvePoint> points)
    {
        // A null sequence gives an empty set. A group whose regime, key or curve type normalizes
        // to empty is dropped too, so a point with an unknown regime never reaches the set.
        foreach (var g in (points ?? Array.Empty<RegimeCurvePoint>())
            .Where(p => p is not null && double.IsFinite(p.TenorYears) && p.TenorYears > 0 && double.IsFinite(p.Rate))
            .GroupBy(p => (
                Regime: RegimeCurveRegimes.Normalize(p.Regime),
                Key: NormalizeKey(p.Regime, p.Key),
                CurveType: RegimeCurveTypes.Normalize(p.Regime, p.CurveType)))
            .Where(g => g.Key.Regime.Length > 0 && g.Key.Key.Length > 0 && g.Key.CurveType.Length > 0))
        {
            // One rate per tenor, last one wins if a tenor is repeated.
            var nodes = g.GroupBy(p => p.TenorYears)
                .Select(x => (Tenor: x.Key, Rate: x.Last().Rate))
                .OrderBy(x => x.Tenor)
                .ToArray();
            // Each surviving group holds at least one point, so this guard only matters if the
            // filtering above changes.
            if (nodes.Length == 0) continue;
            // The tenors are distinct and ascending, and Interpolate's binary search relies on
            // both.
            _curves[g.Key] = (nodes.Select(n => n.Tenor).ToArray(), nodes.Select(n => n.Rate).ToArray());
        }
    }

    /// <summary>
    /// The curve type is matched as given, not normalized as the constructor did, so a caller must
    /// pass the normalized name or the lookup misses.
    /// </summary>
    public bool Has(string regime, string key, string curveType)
        => _curves.ContainsKey((RegimeCurveRegimes.Normalize(regime), NormalizeKey(regime, key), curveType));

    /// <summary>
    /// The interpolation function over the tenor of the curve published for (regime, key, curve type),
    /// or null if no such curve was published. Linear between tenors, flat beyond either end.
    /// </summary>
    public Func<double, double>? Curve(string regime, string key, string curveType)
    {
        // As in Has, only the regime and key are normalized; the curve type must already match the
        // stored form.
        if (!_curves.TryGetValue((RegimeCurveRegimes.Normalize(regime), NormalizeKey(regime, key), curveType), out var c)) return null;
        // The closure captures the stored arrays, so every function handed out reads the same
        // tenors and rates.
        return t => Interpolate(c.Tenors, c.Rates, t);
    }

    /// <summary>Every (regime, key, curve type) this set publishes a curve for.</summary>
    public IEnumerable<(string Regime, string Key, string CurveType)> Keys => _curves.Keys;

    /// <summary>
    /// Linear in time between the ascending <paramref name="tenors"/> and their <paramref name="rates"/>,
    /// flat beyond either end. <paramref name="t"/> is in years.
    /// </summary>
    public static double Interpolate(double[] tenors, double[] rates, double t)
    {
        // Only an empty curve gives NaN; the constructor never stores one.
        if (tenors.Length == 0) return double.NaN;
        // Flat extrapolation: with tenors 1 and 10, t = 0.5 gives the rate at 1, and t = 30 gives
        // the rate at 10.
        if (t <= tenors[0]) return rates[0];
        if (t >= tenors[^1]) return rates[^1];
        // An exact hit on a tenor returns its rate; otherwise the first tenor beyond t.
        int hi = Array.BinarySearch(tenors, t);
        // Once both ends are handled, an exact hit returns directly, and a miss gives hi between 1
        // and Length - 1, so hi - 1 is a valid index.
        if (hi >= 0) return rates[hi];
        hi = ~hi;
        // For tenors 2 and 5 with rates 0.03 and 0.036, t = 3 gives f = 1/3 and a rate of 0.032.
        double f = (t - tenors[hi - 1]) / (tenors[hi] - tenors[hi - 1]);
        return rates[hi - 1] + f * (rates[hi] - rates[hi - 1]);
    }

    // ---- Validation and keys -----------------------------------------------------------

    /// <summary>
    /// Why a point cannot stand as a curve, or the empty string.
    /// </summary>
    public static string Problem(RegimeCurvePoint point)
    {
        // A null point throws rather than returning a message.
        ArgumentNullException.ThrowIfNull(point);
        string regime = RegimeCurveRegimes.Normalize(point.Regime);
        if (regime.Length == 0) return $"'{point.Regime}' is not LICAT, MCT, NAIC, CROSS, LAGIC, HKRBC, SGRBC, SST or SAM";
        string key = NormalizeKey(regime, point.Key);
        // For other regimes an empty key means no currency was given at all.
        if (key.Length == 0) return regime == "LICAT" ? $"'{point.Key}' is not a LICAT region" : "no currency";
        // Only the shape is checked here: any three letters pass as a currency code.
        if (regime != "LICAT" && !(key.Length == 3 && key.All(char.IsLetter)))
            return $"'{point.Key}' is not a currency code";
        if (RegimeCurveTypes.Normalize(regime, point.CurveType).Length == 0)
            return $"'{point.CurveType}' is not a {regime} curve type";
        if (!double.IsFinite(point.TenorYears) || point.TenorYears <= 0) return "the tenor is not above zero";
        // Rates are decimals strictly between -1 and 1, so 0.035 means 3.5% and 3.5 is refused.
        if (!double.IsFinite(point.Rate) || point.Rate <= -1 || point.Rate >= 1) return "the rate is not a decimal rate";
        return string.Empty;
    }

    /// <summary>
    /// The regions keep the case they are published in - LICAT's curve keys are its region names -
    /// and everything else is a currency code, which is not.
    /// </summary>
    public static string NormalizeKey(string regime, string key)
    {
        // A null key is treated as empty.
        string k = (key ?? string.Empty).Trim();
        // For LICAT an unknown region becomes empty, which makes Problem and the constructor
        // refuse the point.
        return RegimeCurveRegimes.Normalize(regime) == "LICAT"
            ? CanadaItemCatalog.NormalizeRegion(k) is { Length: > 0 } region ? region : string.Empty
            : RegimeCurveRegimes.Normalize(regime) is "HKRBC" or "SGRBC"
                ? HkRbcItemCatalog.NormalizeCurrency(k) : k.ToUpperInvariant();
    }

    /// <summary>The currency a LICAT region is denominated in - the one its curve is discounted on.</summary>
    public static string LicatRegionCurrency(string region) => CanadaItemCatalog.NormalizeRegion(region) switch
    {
        "Canada" => "CAD",
        "United States" => "USD",
        "United Kingdom" => "GBP",
        "Europe other than UK" => "EUR",
        "Japan" => "JPY",
        _ => "USD",
    };

    /// <summary>The currency a published point is denominated in. A LICAT point is keyed by its region.</summary>
    public static string CurrencyOf(RegimeCurvePoint point)
        => RegimeCurveRegimes.Normalize(point.Regime) == "LICAT"
            ? LicatRegionCurrency(point.Key)
            : NormalizeKey(point.Regime, point.Key);

    /// <summary>
    /// Every currency code a point might be published under: for LICAT the currency of its region,
    /// otherwise the key as given and its normalized currency, and for Hong Kong and Singapore
    /// CNY's other codes CNH and RMB as well.
    /// </summary>
    public static IReadOnlyList<string> CurrencyCandidates(RegimeCurvePoint point)
    {
        var list = new List<string>();
        // Each code is trimmed and upper-cased, empty ones are skipped, and the first occurrence
        // keeps its place, so the key as given comes before the normalized currency.
        void Add(string? c) { var v = (c ?? string.Empty).Trim().ToUpperInvariant(); if (v.Length > 0 && !list.Contains(v)) list.Add(v); }
        string regime = RegimeCurveRegimes.Normalize(point.Regime);
        // LICAT keys are regions, not currencies, so only the region's currency is offered.
        if (regime == "LICAT") { Add(LicatRegionCurrency(point.Key)); return list; }
        Add(point.Key);
        string currency = CurrencyOf(point);
        Add(currency);
        if (regime is "HKRBC" or "SGRBC" && currency == "CNY") { Add("CNH"); Add("RMB"); }
        return list;
    }

    /// <summary>Whether a point is one of Hong Kong RBC's stressed (adverse up or adverse down) curves.</summary>
    public static bool IsHkRbcStressedCurve(RegimeCurvePoint point)
        => RegimeCurveRegimes.Normalize(point.Regime) == "HKRBC"
           && RegimeCurveTypes.Normalize(point.Regime, point.CurveType) is "AdverseUp" or "AdverseDown";
}
