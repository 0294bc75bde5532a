using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

// ----------------------------------------------------------------------------
// Inflation-linked government bonds (UK index-linked gilts and US TIPS).
//
// Each cash flow is scaled by the index ratio: the reference index of the cash
// date over the bond's base reference index. Index levels come from the run's
// index history; months beyond the last observation are projected on the
// breakeven inflation curve of the run's regime, currency, index type and
// scenario, optionally adjusted by monthly seasonal factors.
// ----------------------------------------------------------------------------
public sealed class InflationLinkedGiltEngine
{
    private readonly RunModel _run;

    // Curve slices keyed by regime, currency, index type and scenario.
    private readonly Dictionary<(Regime, string, string, string), (double[] Tenors, double[] Rates)> _curveData;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Currency, string IndexType), Indexation> _indexation = new();

    public InflationLinkedGiltEngine(RunModel run)
    {
        _run = run;
        _curveData = run.InflationCurves
            .GroupBy(x => (x.Regime, NormalizeCurrency(x.Currency), InflationCurveResolver.NormalizeIndex(x.IndexType), NormalizeScenario(x.Scenario)))
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var ordered = g.OrderBy(x => x.TenorYears).ToList();
                    return (ordered.Select(x => x.TenorYears).ToArray(),
                        ordered.Select(x => x.Rate).ToArray());
                });
    }

    //
    // One asset's cash flows, dated structure and inflation record under one
    // scenario.
    //
    public List<AssetCashflowDetail> Generate(AssetInput asset, string scenario)
    {
        if (!IsInflationLinkedGovernmentBond(asset))
        {
            return [];
        }

        if (asset.Notional <= 0d)
        {
            return [];
        }

        var maturityDate = asset.MaturityDate?.Date ?? _run.ValuationDate.Date.AddDays(Math.Round(Math.Max(0d, asset.MaturityYears) * 365.25));
        if (maturityDate <= _run.ValuationDate.Date)
        {
            return [];
        }

        var frequency = Math.Max(1, asset.CouponFrequency);
        if (frequency != 2) { throw new InvalidOperationException($"Inflation-linked government bond '{asset.Name}' must use semi-annual coupon frequency 2."); }

        var isUsTips = IsUsTips(asset);
        var configuredLag = asset.IndexationLagMonths;
        // An IndexationLagMonths other than 3 or 8 silently becomes 3 rather than failing; the
        // checks below then test this coerced value.
        var lag = configuredLag is 3 or 8 ? configuredLag : 3;
        if (isUsTips)
        {
            if (lag != 3) { throw new InvalidOperationException($"US TIPS '{asset.Name}' must use the 3-month CPI-U reference-index lag."); }
        }
        else if (asset.FirstIssueDate is { } firstIssue)
        {
            // The lag is fixed by the issue vintage: first issued before 2005 takes 8 months, from
            // 2005 on takes 3. Without a first issue date no vintage check is made.
            var expected = firstIssue.Year < 2005 ? 8 : 3;
            if (lag != expected) { throw new InvalidOperationException($"Inflation-linked gilt '{asset.Name}' has first issue date {firstIssue:yyyy-MM-dd}; DMO methodology requires a {expected}-month indexation lag for that issue vintage."); }
        }

        var indexType = NormalizeIndex(asset.InflationIndexType);
        if (isUsTips && !indexType.Equals("CPI-U", StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException($"US TIPS '{asset.Name}' must use CPI-U as the inflation index."); }
        // Without a supplied base reference index, it is read off the index
        // history at the first issue date (or the assumed one).
        var referenceBase = asset.BaseReferenceIndex > 0d
            ? asset.BaseReferenceIndex
            : ReferenceIndex(indexType, asset.FirstIssueDate?.Date ?? AssumedFirstIssueDate(_run.ValuationDate), lag, asset.Currency, scenario);
        if (referenceBase <= 0d)
        {
            throw new InvalidOperationException($"Inflation-linked gilt '{asset.Name}' requires a positive BaseReferenceIndex or sufficient {indexType} history to derive it.");
        }

        // An assumed first issue date is disclosed in the first row's note.
        var assumedBaseDate = UsesAssumedFirstIssueDate(asset) ? $"Base reference index {referenceBase.ToString("0.#####", CultureInfo.InvariantCulture)} taken at an assumed first issue date {AssumedFirstIssueDate(_run.ValuationDate):yyyy-MM-dd} (12 months before the valuation date): supply the first issue date or the base reference index" : string.Empty;

        var volatility = VolatilityTermStructure.Parse(asset.InflationOptionVolatility);

        // Where settlement falls in the ex-dividend period, the next coupon
        // goes to the previous holder.
        var withinExDividend = CouponSchedule.IsNextCouponExcluded(asset, _run.ValuationDate);

        var tenors = CouponSchedule.DatesBackFromMaturity(
            maturityDate,
            _run.ValuationDate.Date,
            12 / frequency,
            asset.MaturityDate is not null ? CouponSchedule.UsesEndOfMonthRule(asset, maturityDate) : asset.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturityDate));

        var calendarId = FinancialCentreCalendarEngine.ResolveFinancialCentre(asset.FinancialCentre, asset.Currency);
        var rows = new List<AssetCashflowDetail>(tenors.Count);
        for (var index = 0; index < tenors.Count; index++)
        {
            // The scheduled date drives the indexation; the business-day
            // adjusted date drives the timing.
            var rawCashflowDate = tenors[index];
            var date = FinancialCentreCalendarEngine.AdjustBusinessDay(
                rawCashflowDate,
                FixedIncomeQuoteEngine.ResolvePaymentBusinessDayConvention(asset),
                calendarId,
                asset.Currency,
                asset.AdditionalHolidayDates,
                asset.AdditionalBusinessDates);
            var t = Math.Max(0d, (date - _run.ValuationDate.Date).TotalDays / 365.25);

            // Indexation uses the unadjusted scheduled date, so a payment rolled to the next
            // business day keeps the index ratio of its scheduled date.
            var referenceIndex = ReferenceIndex(indexType, rawCashflowDate, lag, asset.Currency, scenario);
            var indexRatio = referenceIndex / referenceBase;
            // With the three-month lag the index ratio is rounded first and
            // that rounded ratio is used for coupons and principal.
            var roundedIndexRatio = lag == 3 ? RoundNearest(indexRatio, Math.Clamp(asset.IndexRatioRoundingDecimals, 0, 10)) : indexRatio;
            // The tenor is floored at one month so a cash flow on or near the valuation date still
            // reads a short-end rate instead of a zero tenor.
            var inflationRate = InflationRate(_run.Regime, asset.Currency, indexType, scenario, Math.Max(t, 1d / 12d));

            // Only the first scheduled coupon can be dropped for ex-dividend; later coupons always
            // pay.
            var exDividend = withinExDividend && index == 0;
            var coupon = exDividend ? 0d : 100d * asset.CouponRate / frequency * roundedIndexRatio;

            // A gilt redeems at its inflation-adjusted principal. A US TIPS
            // principal is floored at par: with an index volatility the floor
            // is valued as a Black put on the index ratio, otherwise the
            // intrinsic floor is taken.
            var principalFloorNote = string.Empty;
            double terminalPrice;
            // Maturity is matched on the unadjusted date, so the principal row stays the one built
            // from maturityDate even when its payment date is rolled.
            if (rawCashflowDate == maturityDate)
            {
                if (!isUsTips)
                {
                    terminalPrice = 100d * roundedIndexRatio;
                }
                else
                {
                    // The floor is taken at intrinsic value when there is no volatility, and also
                    // at t <= 0, where the option has no time value to price.
                    if (volatility.IsEmpty || t <= 0d)
                    {
                        terminalPrice = Math.Max(100d * roundedIndexRatio, 100d);
                    }
                    else
                    {
                        var sigma = volatility.At(t);
                        // The put is struck at an index ratio of 1, which is par, so 100 × (ratio
                        // + put) values principal with its par floor.
                        var floorValue = ValuationOptionFormulas.BlackPut(roundedIndexRatio, 1d, sigma, t);
                        terminalPrice = 100d * (roundedIndexRatio + floorValue);
                        principalFloorNote = $"principal floor valued with an index volatility of {CouponSchedule.Percent(sigma)}: floor value {(100d * floorValue).ToString("0.####", CultureInfo.InvariantCulture)} per 100 against {Math.Max(0d, 100d - 100d * roundedIndexRatio).ToString("0.####", CultureInfo.InvariantCulture)} intrinsic";
                    }
                }
            }
            else
            {
                terminalPrice = 0d;
            }

            // Print rounding is applied to each per-100 cash flow before it is
            // scaled by the holding.
            var coupon1 = RoundCashflow(coupon, asset.CashflowRoundingDecimals, asset.CashflowRoundingMode);
            // Both coupon and principal are rounded per 100 nominal before being scaled by units,
            // so a holding of 250,000 gives units = 2,500 times the rounded per-100 figure.
            var outstanding1 = RoundCashflow(terminalPrice, asset.CashflowRoundingDecimals, asset.CashflowRoundingMode);
            var units = asset.Notional / 100d;
            var couponCashflow = coupon1 * units;
            var principalCashflow = outstanding1 * units;
            rows.Add(new()
            {
                Period = index + 1,
                PaymentDate = date,
                TimeYears = t,
                OpeningPrincipal = asset.Notional,
                ClosingPrincipal = rawCashflowDate == maturityDate ? 0d : asset.Notional,
                CouponRate = asset.CouponRate,
                CouponCashflow = couponCashflow,
                PrincipalCashflow = principalCashflow,
                TotalCashflow = couponCashflow + principalCashflow,
                InflationIndexType = indexType,
                ReferenceIndex = referenceIndex,
                BaseReferenceIndex = referenceBase,
                IndexRatio = roundedIndexRatio,
                ProjectedInflationRate = inflationRate,
                AccrualStartYears = t - 1d / frequency,
                AccrualYears = 1d / frequency,
                CouponNote = CouponSchedule.Join(exDividend ? "Settlement is in the ex-dividend period, so this coupon goes to the previous holder and is excluded" : string.Empty, index == 0 ? assumedBaseDate : string.Empty, principalFloorNote)
            });
        }
        return rows;
    }

    public double SettlementIndexRatio(AssetInput asset, DateTime settlement)
    {
        var configuredLag = asset.IndexationLagMonths;
        var lag = configuredLag is 3 or 8 ? configuredLag : 3;
        var indexType = NormalizeIndex(asset.InflationIndexType);
        // The base index is taken under the Base scenario here, whatever the run scenario is,
        // unlike in Generate.
        var baseIndex = asset.BaseReferenceIndex > 0d
            ? asset.BaseReferenceIndex
            : ReferenceIndex(indexType, asset.FirstIssueDate?.Date ?? AssumedFirstIssueDate(_run.ValuationDate), lag, asset.Currency, "Base");
        if (baseIndex <= 0d)
        {
            throw new InvalidOperationException($"Inflation-linked bond '{asset.Name}' requires a positive BaseReferenceIndex or sufficient {indexType} history to derive it.");
        }

        var raw = ReferenceIndex(indexType, settlement.Date, lag, asset.Currency, "Base") / baseIndex;
        // This applies the same rounding rule as Generate, with no volatility floor or ex-dividend
        // logic.
        return lag == 3 ? RoundNearest(raw, Math.Clamp(asset.IndexRatioRoundingDecimals, 0, 10)) : raw;
    }

    //
    // Where a bond carries neither a first issue date nor a base reference
    // index, the first issue date is assumed to be 12 months before the
    // valuation date.
    //
    public static DateTime AssumedFirstIssueDate(DateTime valuationDate) =>
        valuationDate.Date.AddYears(-1);

    public static bool UsesAssumedFirstIssueDate(AssetInput asset) =>
        IsInflationLinkedGovernmentBond(asset) && asset.FirstIssueDate is null && !(asset.BaseReferenceIndex > 0d);

    public static bool IsInflationLinkedGilt(AssetInput asset) => string.Equals(asset.AssetClass, "Inflation-linked gilt", StringComparison.OrdinalIgnoreCase);

    public static bool IsUsTips(AssetInput asset) => string.Equals(asset.AssetClass, "US TIPS", StringComparison.OrdinalIgnoreCase);

    public static bool IsInflationLinkedGovernmentBond(AssetInput asset) => IsInflationLinkedGilt(asset) || IsUsTips(asset);

    //
    // The reference index for a cash date. With an 8-month lag it is the
    // index of the lagged month; with a 3-month lag it is interpolated
    // linearly by day of month between the lagged month and the next, and
    // rounded to five decimal places.
    //
    private double ReferenceIndex(string indexType, DateTime cashflowDate, int lagMonths, string currency, string scenario)
    {
        if (lagMonths == 8)
        {
            var referenceMonth = MonthStart(cashflowDate.AddMonths(-lagMonths));
            return IndexValue(indexType, referenceMonth, currency, scenario);
        }

        var month = MonthStart(cashflowDate.AddMonths(-lagMonths));
        var next = month.AddMonths(1);
        var monthNumber = IndexValue(indexType, month, currency, scenario);
        var nextMonthNumber = IndexValue(indexType, next, currency, scenario);
        // The interpolation fraction uses the cash date's own day and month length, not the lagged
        // month's. For example, the 16th of a 30-day month gives (16 - 1) / 30 = 0.5, halfway
        // between the two lagged months.
        var fractionOfMonth = (cashflowDate.Day - 1d) / DateTime.DaysInMonth(cashflowDate.Year, cashflowDate.Month);
        // The interpolated reference index is rounded to five places before any ratio is formed,
        // so the index ratio is built from the rounded figure.
        return RoundNearest(monthNumber + fractionOfMonth * (nextMonthNumber - monthNumber), 5);
    }

    //
    // The index series and seasonality of a (currency, index type) key,
    // cached once per engine.
    //
    private sealed record Indexation(string CurveCurrency, SortedDictionary<DateTime, double> Series, InflationSeasonality? Seasonality);

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention; only one result is kept, and
    /// building it is side-effect free apart from the source reads.
    /// </summary>
    private Indexation IndexationOf(string currency, string indexType) => _indexation.GetOrAdd(
        (NormalizeCurrency(currency), InflationCurveResolver.NormalizeIndex(indexType)),
        key =>
        {
            // Only positive history values are kept. Several observations in one month collapse to
            // the last one supplied, so source order decides.
            var sources = InflationIndexSources.For(_run, key.Currency, key.IndexType);
            return new Indexation(
                sources.CurveCurrency,
                new SortedDictionary<DateTime, double>(
                    sources.History
                        .Where(x => x.Value > 0d)
                        .GroupBy(x => MonthStart(x.Month))
                        .ToDictionary(x => x.Key, x => x.Last().Value)),
                InflationSeasonality.From(sources.Seasonality));
        });

    private double IndexValue(string indexType, DateTime month, string currency, string scenario)
    {
        month = MonthStart(month);
        var indexation = IndexationOf(currency, indexType);
        var data = indexation.Series;
        if (data.Count == 0)
        {
            throw new InvalidOperationException($"No InflationIndexData supplied for {InflationIndexSources.LabelOf(indexType, indexation.CurveCurrency)}.");
        }

        if (data.TryGetValue(month, out var observed))
        {
            return observed;
        }

        // Series is a SortedDictionary, so Last() is the latest observed month. A month before it
        // with no entry is a gap in the history and fails instead of being projected.
        var latest = data.Last();
        if (month < latest.Key)
        {
            throw new InvalidOperationException($"Missing historical {indexType} observation for {month:yyyy-MM}. Add the monthly index value to InflationIndexData.");
        }

        // Whole months only: from the latest observation in March to September gives 6 / 12 = 0.5
        // years.
        var elapsedYears = MonthDifference(latest.Key, month) / 12d;
        if (elapsedYears <= 0d)
        {
            return latest.Value;
        }

        // The projection compounds one rate, read at the full elapsed tenor, from the latest
        // observation, rather than chaining forward rates month by month.
        var projectedRate = InflationRate(_run.Regime, currency, indexType, scenario, elapsedYears);
        var seasonal = indexation.Seasonality?.Multiplier(month, latest.Key) ?? 1d;
        // The growth base is floored at 1e-9 so a rate at or below -100% cannot produce a zero
        // base or a NaN from a fractional power.
        return latest.Value * Math.Pow(Math.Max(1e-9, 1d + projectedRate), elapsedYears) * seasonal;
    }

    //
    // The tenor's breakeven inflation rate off the selected curve. A scenario
    // the feed does not carry falls back to the Base curve of the same regime
    // and index type.
    //
    public double InflationRate(Regime regime, string currency, string indexType, string scenario, double tenorYears)
    {
        var indexation = IndexationOf(currency, indexType);
        var verifiedCurrency = indexation.CurveCurrency;
        var verifiedIndex = InflationCurveResolver.NormalizeIndex(indexType);
        // Currency comes from the indexation source's curve currency, so a bond's stated currency
        // can be served by another currency's curve. Only the scenario falls back; regime,
        // currency and index must match.
        var key = (regime, verifiedCurrency, verifiedIndex, NormalizeScenario(scenario));
        if (!_curveData.TryGetValue(key, out var curve))
        {
            key = (regime, verifiedCurrency, verifiedIndex, "Base");
            if (!_curveData.TryGetValue(key, out curve))
            {
                throw new InvalidOperationException($"No breakeven inflation curve for {regime}/{verifiedCurrency}/{indexType}/{scenario} (or Base fallback).");
            }
        }

        return Interpolate(curve.Tenors, curve.Rates, tenorYears);
    }

    //
    // Linear interpolation, flat extrapolation.
    //
    private static double Interpolate(double[] tenors, double[] rates, double t)
    {
        if (tenors.Length == 0)
        {
            throw new InvalidOperationException("Inflation curve series is empty.");
        }

        // Flat extrapolation beyond both ends. Tenors are assumed ascending, as the constructor
        // sorts them; duplicate tenors are kept.
        if (t <= tenors[0])
        {
            return rates[0];
        }

        if (t >= tenors[^1])
        {
            return rates[^1];
        }

        var lo = 0;
        var hi = tenors.Length - 1;
        // Binary search keeps tenors[lo] <= t < tenors[hi] with hi = lo + 1 at exit, which the
        // bounds checks above make possible.
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (tenors[mid] <= t)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        var weight = (t - tenors[lo]) / (tenors[hi] - tenors[lo]);
        return rates[lo] + weight * (rates[hi] - rates[lo]);
    }

    //
    // Print rounding: nearest (away from zero), or down under the Down mode.
    // The small upward nudge under Down stops representation error pulling an
    // exact-decimal value down a step after scaling.
    //
    private static double RoundCashflow(double value, int decimals, string mode)
    {
        decimals = Math.Clamp(decimals, 0, 10);
        if (string.Equals(mode, "Down", StringComparison.OrdinalIgnoreCase))
        {
            var scale = Math.Pow(10d, decimals);
            // For example, 12.345 at 2 decimals becomes 1234.4999… after scaling, and the 1e-12
            // nudge restores 1234.5, so it floors to 12.34 rather than 12.33.
            return Math.Floor(value * scale + 1e-12) / scale;
        }

        return RoundNearest(value, decimals);
    }

    private static double RoundNearest(double value, int decimals) => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    private static DateTime MonthStart(DateTime date) => new(date.Year, date.Month, 1);

    private static int MonthDifference(DateTime from, DateTime to) => (to.Year - from.Year) * 12 + to.Month - from.Month;

    private static string NormalizeIndex(string? value) => string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant();

    private static string NormalizeCurrency(string? value) => string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant();

    private static string NormalizeScenario(string? value) => string.IsNullOrWhiteSpace(value) ? "Base" : value.Trim();
}

//
// Monthly seasonal factors, centred to mean zero.
//
public sealed class InflationSeasonality
{
    private readonly double[] _centred;

    private InflationSeasonality(double[] centred) => _centred = centred;

    public static InflationSeasonality? For(RunModel run, string currency, string indexType) => From(InflationIndexSources.For(run, currency, indexType).Seasonality);

    //
    // The mean-zero-centred factors of a source's seasonality rows; an
    // all-zero or absent source returns null.
    //
    public static InflationSeasonality? From(IEnumerable<InflationSeasonalityInput> source)
    {
        var rows = source.ToList();
        // Factors below 1e-15 in magnitude count as zero, so a table of zeros returns null and
        // applies no seasonal scaling.
        if (rows.Count == 0 || rows.All(x => Math.Abs(x.Factor) < 1e-15))
        {
            return null;
        }

        var raw = new double[12];
        foreach (var row in rows)
        {
            // Months outside 1..12 are clamped onto January or December, and a later row for the
            // same month overwrites an earlier one. Months with no row stay 0 before centring.
            raw[Math.Clamp(row.Month, 1, 12) - 1] = row.Factor;
        }

        // Centring makes the factors average zero, so seasonality shifts the index within a year
        // without changing the annual drift. For example, raw factors of +0.012 and 0 elsewhere
        // centre to +0.011 and -0.001.
        var mean = raw.Average();
        return new(raw.Select(x => x - mean).ToArray());
    }

    public double Factor(int month) => _centred[Math.Clamp(month, 1, 12) - 1];

    //
    // The index in month m relative to the latest observed month is scaled by
    // (1+f_m)/(1+f_latest).
    //
    public double Multiplier(DateTime month, DateTime latestMonth) => (1d + Factor(month.Month)) / Math.Max(1e-9, 1d + Factor(latestMonth.Month));
}
