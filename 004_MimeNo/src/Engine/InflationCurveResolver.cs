/*
 * Finds the inflation curve for a currency, index and scenario, falling back from a non-Base
 * scenario to Base, and reads a rate at any tenor by linear interpolation with flat ends.
 * InflationIndexReference builds on it: it loads published index values by month, answers lagged
 * fixings from that history, fills gaps between published months linearly, and past the latest
 * published month compounds the latest value forward at the resolved curve rate with an optional
 * seasonal factor. Index names are normalised first, so aliases such as UK-RPI or US_CPI select
 * the same curves.
 */
using MimeNo.Models;
namespace MimeNo.Engine;
/// <summary>
/// Resolves inflation curves with an explicit fallback from a non-Base scenario to Base.
/// </summary>
public static class InflationCurveResolver
{
    /// <summary>
    /// Keeps both the requested and the resolved currency and scenario, a flag for each fallback
    /// taken, and a note joining the fallback reasons with "; ", which is empty when neither
    /// fallback applied.
    /// </summary>
    public sealed record Resolution(
        string RequestedCurrency,
        string ResolvedCurrency,
        string IndexType,
        string RequestedScenario,
        string ResolvedScenario,
        IReadOnlyList<InflationCurvePoint> Points,
        bool UsedCurrencyFallback,
        bool UsedScenarioFallback,
        string Note);

    /// <summary>
    /// Unrecognised indices map to an empty string, which adds no extra candidate currency.
    /// </summary>
    public static string CanonicalCurrency(string indexType) => NormalizeIndex(indexType) switch
    {
        "RPI" or "CPI" or "CPIH" => "GBP",
        "CPI-U" => "USD",
        _ => string.Empty
    };

    public static Resolution Resolve(RunModel run, string currency, string indexType, string scenario)
    {
        ArgumentNullException.ThrowIfNull(run);
        var requestedCurrency = NormalizeCurrency(currency);
        var normalizedIndex = NormalizeIndex(indexType);
        var requestedScenario = NormalizeScenario(scenario);
        var currencies = CandidateCurrencies(requestedCurrency, normalizedIndex);
        // Base is tried alone; any other scenario is tried first and then Base, so a missing
        // "Stress" curve resolves to Base with UsedScenarioFallback set.
        var scenarios = requestedScenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
            ? [requestedScenario] : new[] { requestedScenario, "Base" };
        // The curve currency can differ from the requested one, in which case the curve comes from
        // that currency while the requested currency is still reported and the currency fallback
        // is flagged.
        var candidateCurrency = InflationIndexSources.CurveCurrencyOf(run, requestedCurrency, normalizedIndex);
        foreach (var candidateScenario in scenarios)
        {
            // Points are sorted by tenor because Rate relies on ascending order to pick its
            // bracketing pair.
            var candidatePoints = run.InflationCurves
                .Where(x => InflationIndexSources.IsCurveOf(x, run.Regime, candidateCurrency, normalizedIndex)
                            && x.Scenario.Equals(candidateScenario, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.TenorYears).ToList();
            if (candidatePoints.Count == 0) continue;
            var usedCurrencyFallback = !candidateCurrency.Equals(requestedCurrency, StringComparison.OrdinalIgnoreCase);
            var usedScenarioFallback = !candidateScenario.Equals(requestedScenario, StringComparison.OrdinalIgnoreCase);
            var notes = new List<string>();
            if (usedCurrencyFallback) notes.Add($"{normalizedIndex} projection uses the canonical {candidateCurrency} inflation curve while derivative cashflows remain in {requestedCurrency}");
            if (usedScenarioFallback) notes.Add($"scenario {requestedScenario} was unavailable, so Base was used");
            return new Resolution(requestedCurrency, candidateCurrency, normalizedIndex, requestedScenario, candidateScenario, candidatePoints, usedCurrencyFallback, usedScenarioFallback, string.Join("; ", notes));
        }
        // Builds the error text from every scenario and candidate currency pair, for example
        // USD/RPI/Stress, GBP/RPI/Stress, USD/RPI/Base, GBP/RPI/Base.
        var attempted = string.Join(", ", scenarios.SelectMany(s => currencies.Select(c => $"{c}/{normalizedIndex}/{s}")));
        throw new InvalidOperationException(
            $"No inflation curve found for {run.Regime} / {requestedCurrency} / {normalizedIndex} / {requestedScenario}. " +
            $"Attempted {attempted}. UK RPI/CPI/CPIH default to GBP; US CPI-U defaults to USD.");
    }

    public static double Rate(RunModel run, string currency, string indexType, string scenario, double tenor)
    {
        var points = Resolve(run, currency, indexType, scenario).Points;
        // Resolve either returns at least one point or throws, so points[0] exists; tenors outside
        // the curve take the nearest end rate.
        if (tenor <= points[0].TenorYears) return points[0].Rate;
        if (tenor >= points[^1].TenorYears) return points[^1].Rate;
        // With points at 1y 2% and 5y 3%, tenor 2 gives weight (2 − 1) / 4 = 0.25 and a rate of
        // 2.25%.
        for (var i = 1; i < points.Count; i++)
        {
            if (tenor > points[i].TenorYears) continue;
            var prev = points[i - 1];
            var next = points[i];
            // The floor on the denominator keeps two points with equal tenors from dividing by
            // zero.
            var weight = (tenor - prev.TenorYears) / Math.Max(1e-12, next.TenorYears - prev.TenorYears);
            return prev.Rate + weight * (next.Rate - prev.Rate);
        }
        return points[^1].Rate;
    }
    private static List<string> CandidateCurrencies(string requestedCurrency, string indexType)
    {
        var currencies = new List<string> { requestedCurrency };
        var canonical = CanonicalCurrency(indexType);
        if (!string.IsNullOrWhiteSpace(canonical) && !currencies.Contains(canonical, StringComparer.OrdinalIgnoreCase))
            currencies.Add(canonical);
        return currencies;
    }
    /// <summary>
    /// A blank currency defaults to GBP.
    /// </summary>
    private static string NormalizeCurrency(string? value) => string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant();
    internal static string NormalizeIndex(string? value)
    {
        // Blank input defaults to RPI; "us cpi" becomes "US-CPI" and then maps to CPI-U.
        var raw = (string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant())
            .Replace("_", "-", StringComparison.Ordinal).Replace(" ", "-", StringComparison.Ordinal);
        return raw switch
        {
            "CPIU" or "CPI-U" or "US-CPI" or "US-CPI-U" or "US-CPI-URBAN-CONSUMERS-NSA" => "CPI-U",
            "UK-RPI" => "RPI", "UK-CPI" => "CPI", "UK-CPIH" => "CPIH",
            _ => raw
        };
    }
    /// <summary>
    /// Scenario case is kept as given; the comparisons that use it ignore case.
    /// </summary>
    private static string NormalizeScenario(string? value) => string.IsNullOrWhiteSpace(value) ? "Base" : value.Trim();
}

/// <summary>
/// Inflation index fixing reference: historical published index values
/// (linearly interpolated between months; CPI-U daily-interpolated) up to
/// the latest published month, then the inflation curve compounded
/// forward with an optional seasonal factor.  Lag months reference
/// the value N months earlier; by default GBP RPI/CPI/CPIH use 2 months,
/// other inflation links 3 months.
/// </summary>
public sealed class InflationIndexReference
{
    private readonly RunModel _run;
    /// <summary>
    /// Keys are always first-of-month dates, so lookups must pass month starts.
    /// </summary>
    private readonly SortedDictionary<DateTime, double> _history;
    private readonly string _currency;
    private readonly InflationSeasonality? _seasonality;
    private InflationIndexReference(RunModel run, string currency, InflationIndexSources sources,
        SortedDictionary<DateTime, double> history)
    {
        _run = run;
        _currency = currency;
        IndexType = sources.IndexType;
        Sources = sources;
        _history = history;
        _seasonality = InflationSeasonality.From(sources.Seasonality);
        // The constructor needs a non-empty history; For returns null instead of calling it when
        // nothing usable was loaded.
        LatestMonth = history.Keys.Last();
        LatestValue = history.Values.Last();
    }
    public string IndexType { get; }
    /// <summary>The sources and conventions actually used.</summary>
    public InflationIndexSources Sources { get; }
    public DateTime LatestMonth { get; }
    public double LatestValue { get; }

    public static InflationIndexReference? For(RunModel run, string currency, string indexType)
    {
        var sources = InflationIndexSources.For(run, currency, indexType);
        var history = new SortedDictionary<DateTime, double>();
        foreach (var point in sources.History)
            if (point.Value > 0) history[MonthStart(point.Month)] = point.Value;
        return history.Count == 0 ? null : new InflationIndexReference(run, currency, sources, history);
    }
    public static int DefaultLagMonths(string indexType, string curveCurrency)
    {
        // RPI with a GBP curve gives 2 months; RPI with a USD curve, or CPI-U, gives 3.
        var idx = InflationCurveResolver.NormalizeIndex(indexType);
        var ukRelated = idx is "RPI" or "CPI" or "CPIH";
        return ukRelated && string.Equals(curveCurrency?.Trim(), "GBP", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
    }
    public static bool Interpolated(string indexType) => InflationCurveResolver.NormalizeIndex(indexType) == "CPI-U";
    public static int LagMonths(RunModel run, DerivativeLegInput leg)
        => leg.IndexationLagMonths ?? DefaultLagMonths(leg.InflationIndexType,
            InflationIndexSources.CurveCurrencyOf(run, leg.Currency, leg.InflationIndexType));
    public double At(DateTime date, int lagMonths, string scenario)
    {
        // Negative lags count as 0; for 16 March with lag 3 the target is 1 December.
        var target = MonthStart(date.Date).AddMonths(-Math.Max(0, lagMonths));
        if (!Interpolated(IndexType) || date.Day == 1) return Month(target, scenario);
        // The fraction uses the days of the fixing date's month, so 16 March gives 15/31 of the
        // way from the December value to the January value.
        var fraction = (date.Day - 1.0) / DateTime.DaysInMonth(date.Year, date.Month);
        var from = Month(target, scenario);
        return from + fraction * (Month(target.AddMonths(1), scenario) - from);
    }
    /// <summary>True when the lagged target month is on or after the first month of the index history.</summary>
    public bool Covers(DateTime date, int lagMonths) => MonthStart(date.Date).AddMonths(-Math.Max(0, lagMonths)) >= _history.Keys.First();
    /// <summary>First month of the loaded index history.</summary>
    public DateTime FirstMonth => _history.Keys.First();
    /// <summary>True once the lagged target month is on or before the latest PUBLISHED index value.</summary>
    public bool IsPublished(DateTime date, int lagMonths)
    {
        var month = MonthStart(date.Date).AddMonths(-Math.Max(0, lagMonths));
        // A mid-month CPI-U fixing also needs the following month's value, so it counts as
        // published only once that month is.
        if (Interpolated(IndexType) && date.Day != 1) month = month.AddMonths(1);
        return month <= LatestMonth;
    }
    private double Month(DateTime month, string scenario)
    {
        if (_history.TryGetValue(month, out var actual)) return actual;
        if (month < _history.Keys.First())
            throw new InvalidOperationException(
                $"No {IndexType} index for {month:yyyy-MM}: the index history starts in {_history.Keys.First():yyyy-MM}. Add the month to InflationIndexData, or enter the leg's InflationBaseIndex.");
        if (month < LatestMonth)
        {
            // The target lies between the first and latest months but has no entry, so a key
            // exists on each side; with January 100 and April 103, February weighs 1/3 and gives
            // 101.
            var before = _history.Last(x => x.Key < month);
            var after = _history.First(x => x.Key > month);
            var weight = MonthsBetween(before.Key, month) / (double)MonthsBetween(before.Key, after.Key);
            return before.Value + weight * (after.Value - before.Value);
        }
        // Past the latest month, six months ahead at a 3% curve rate from 100 gives 100 × 1.03^0.5
        // ≈ 101.49 before seasonality.
        var years = MonthsBetween(LatestMonth, month) / 12.0;
        var inflation = InflationCurveResolver.Rate(_run, _currency, IndexType, scenario, Math.Max(1.0 / 12.0, years));
        // The base of the power is floored just above zero so a rate at or below −100% cannot
        // produce a zero or undefined value; without seasonality the factor is 1.
        return LatestValue * Math.Pow(Math.Max(1e-9, 1 + inflation), years) * (_seasonality?.Multiplier(month, LatestMonth) ?? 1);
    }
    private static DateTime MonthStart(DateTime date) => new(date.Year, date.Month, 1);
    /// <summary>
    /// Counts calendar months and ignores days, so November 2023 to February 2024 gives 3.
    /// </summary>
    private static int MonthsBetween(DateTime from, DateTime to) => (to.Year - from.Year) * 12 + to.Month - from.Month;
}
