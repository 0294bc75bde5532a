namespace MimeNo.Engine;

using System;
using System.Globalization;
using MimeNo.Models;

/// <summary>
/// Builds the discrete coupon/redemption schedule of a fixed-income bond from its own data, so every downstream engine
/// uses the same list of cash flows.
///
/// <para>Year fractions are measured on a 365.25-day clock from the valuation date. Date-based schedules step back from
/// the maturity date by whole periods of <see cref="MonthsPerPeriod"/> months, optionally pinned to month-end;
/// schedules without dates step back from the term in years by <c>1/frequency</c>.</para>
/// </summary>
public static class CouponSchedule
{
    /// <summary>Year-fraction basis: 365.25 days per year.</summary>
    public const double DaysPerYear = 365.25;

    /// <summary>
    /// Upper bound on stepping loops, so a one-month frequency still covers two hundred years of
    /// periods and a bad input cannot loop for ever.
    /// </summary>
    private const int MaxPeriods = 2400;
    /// <summary>
    /// Guards against floating-point residue when stepping back in years: an end that is within
    /// this margin of zero counts as the valuation date.
    /// </summary>
    private const double TimeTolerance = 1e-7;

    /// <summary>
    /// Invariant culture keeps audit notes identical on every machine, with a dot as the decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>True when <paramref name="value"/> is the last calendar day of its own month.</summary>
    public static bool IsMonthEnd(DateTime value) => value.Day == DateTime.DaysInMonth(value.Year, value.Month);

    /// <summary>True when coupon dates should be pinned to month-end for this asset: a month-end maturity, or the
    /// asset's end-of-month flag together with a month-end first issue date.</summary>
    public static bool UsesEndOfMonthRule(AssetInput asset, DateTime maturity) =>
        IsMonthEnd(maturity) || (asset.EndOfMonthRule && asset.FirstIssueDate is { } issue && IsMonthEnd(issue));

    /// <summary>Months per coupon period, <c>12 / frequency</c>. Frequencies below <c>1</c> are treated as <c>1</c>,
    /// and the result is never below one month.</summary>
    public static int MonthsPerPeriod(int frequency) => Math.Max(1, 12 / Math.Max(1, frequency));

    /// <summary>Shifts <paramref name="anchor"/> by <paramref name="months"/> whole months; with
    /// <paramref name="endOfMonth"/> the result is pinned to the last day of its month.</summary>
    public static DateTime CouponDate(DateTime anchor, int months, bool endOfMonth)
    {
        // AddMonths clamps to the last valid day, so 31 Jan minus one month gives 28 or 29 Feb;
        // with the end-of-month flag the result is then pinned to that month's last day.
        var candidate = anchor.Date.AddMonths(months);
        return endOfMonth
            ? new DateTime(candidate.Year, candidate.Month, DateTime.DaysInMonth(candidate.Year, candidate.Month))
            : candidate;
    }

    /// <summary>Coupon dates strictly after <paramref name="after"/> and on/before maturity, increasing. Each date is
    /// stepped back from maturity by whole periods of <paramref name="monthsPerPeriod"/> months, so there is no
    /// accumulation drift.</summary>
    public static List<DateTime> DatesBackFromMaturity(DateTime maturity, DateTime after, int monthsPerPeriod, bool endOfMonth)
    {
        var reversed = new List<DateTime>();
        var anchor = maturity.Date;
        for (var i = 0; i < MaxPeriods; i++)
        {
            // Maturity itself is the last date; every earlier date steps back from it by whole periods.
            var candidate = i == 0 ? anchor : CouponDate(anchor, -i * monthsPerPeriod, endOfMonth);
            // Dates are produced in decreasing order, so the first one at or before the cut-off
            // ends the walk.
            if (candidate <= after.Date) break;
            reversed.Add(candidate);
        }

        // Built from maturity backwards; callers expect increasing dates.
        reversed.Reverse(); // chronological order
        return reversed;
    }

    /// <summary>Year fraction between two calendar dates on the 1/365.25 clock.</summary>
    public static double YearsBetween(DateTime from, DateTime to) => (to.Date - from.Date).TotalDays / DaysPerYear;

    /// <summary>Date-based schedule: steps back from <paramref name="maturity"/> by whole periods until a period ends on
    /// or before the valuation date. Each period's <see cref="CouponPeriod.EndYears"/> and
    /// <see cref="CouponPeriod.StartYears"/> are the year fractions from <paramref name="valuationDate"/> to its end and
    /// start dates, so the first period may start before the valuation date (<see cref="CouponPeriod.IsInProgress"/>).
    /// A valuation date at or after maturity yields an empty schedule.</summary>
    public static IReadOnlyList<CouponPeriod> FromDates(DateTime valuationDate, DateTime maturity, int frequency, bool endOfMonth)
    {
        var val = valuationDate.Date;
        var mat = maturity.Date;
        // Also covers maturity equal to the valuation date, so a bond maturing today has no
        // remaining coupons.
        if (mat <= val) return Array.Empty<CouponPeriod>();

        var months = MonthsPerPeriod(frequency);
        var periodStartDates = new List<DateTime?>();
        var periodEndDates = new List<DateTime?>();

        // Index i counts periods back from maturity: i = 0 is the final period, ending at
        // maturity.
        for (var i = 0; i < MaxPeriods; i++)
        {
            // See DatesBackFromMaturity: the terminal boundary is the maturity itself.
            var end = i == 0 ? mat : CouponDate(mat, -i * months, endOfMonth);
            // Every later i ends earlier still, so nothing after this point can end after the
            // valuation date.
            if (end <= val) break; // this end sits at or before the valuation date: nothing to add, stop.

            // Start is stepped from maturity as well, not from end, so start of period i equals
            // end of period i + 1 exactly.
            var start = CouponDate(mat, -(i + 1) * months, endOfMonth);
            periodEndDates.Add(end);
            periodStartDates.Add(start);
        }

        var reversed = new List<CouponPeriod>();
        for (var i = 0; i < periodEndDates.Count; i++)
        {
            var end = periodEndDates[i]!.Value;
            var start = periodStartDates[i];
            reversed.Add(new CouponPeriod(
                Number: 0,
                StartDate: start,
                EndDate: end,
                StartYears: start is { } s ? YearsBetween(val, s) : 0.0,
                EndYears: YearsBetween(val, end),
                IsFinal: i == 0));
        }
        // Periods were collected newest first; Numbered reverses them and numbers them from 1.
        return Numbered(reversed); // chronological order
    }

    /// <summary>Years-only schedule (no calendar dates): the last period ends at <paramref name="maturityYears"/> and
    /// the periods before it step back by exactly <c>1/frequency</c> while they still end after the valuation date.
    /// A non-finite or non-positive term yields an empty schedule.</summary>
    public static IReadOnlyList<CouponPeriod> FromYears(double maturityYears, int frequency)
    {
        // A term within tolerance of zero is treated as already matured.
        if (!double.IsFinite(maturityYears) || maturityYears <= TimeTolerance) return Array.Empty<CouponPeriod>();
        var step = 1.0 / Math.Max(1, frequency);
        var reversed = new List<CouponPeriod>();
        for (var i = 0; i < MaxPeriods; i++)
        {
            // Multiplying i by step, rather than subtracting step repeatedly, avoids drift.
            // Example: 2.3 years at frequency 2 gives ends 2.3, 1.8, 1.3, 0.8, 0.3, so the first
            // period spans -0.2 to 0.3 and is in progress.
            var end = maturityYears - i * step;
            if (end <= TimeTolerance) break;
            reversed.Add(new CouponPeriod(0, null, null, end - step, end, i == 0));
        }
        return Numbered(reversed); // chronological order
    }

    /// <summary>Routes an asset through the date-based schedule when BOTH a valuation date and a later calendar maturity
    /// are available (years-based on their distance when the frequency does not divide 12), otherwise falls back to
    /// <see cref="FromYears"/> on <paramref name="termYears"/> or <see cref="AssetInput.MaturityYears"/>.</summary>
    public static IReadOnlyList<CouponPeriod> ForAsset(AssetInput asset, DateTime? valuationDate, int frequency, double? termYears = null)
    {
        var freq = Math.Max(1, frequency);
        if (valuationDate is { } val && asset.MaturityDate is { } mat && mat.Date > val.Date)
            return 12 % freq != 0 ? FromYears(YearsBetween(val, mat), freq) : FromDates(val, mat, freq, UsesEndOfMonthRule(asset, mat));
        // An explicit termYears overrides the asset's own MaturityYears.
        return FromYears(termYears ?? asset.MaturityYears, freq);
    }

    /// <summary>Date-based schedule for a known valuation date. Without a maturity date after the valuation date, the
    /// maturity is derived from <see cref="AssetInput.MaturityYears"/>: whole months when the term is a whole number of
    /// months, otherwise days on the 365.25 clock.</summary>
    public static IReadOnlyList<CouponPeriod> ForDatedAsset(AssetInput asset, DateTime valuationDate, int frequency)
    {
        var freq = Math.Max(1, frequency);
        var val = valuationDate.Date;
        if (asset.MaturityDate is { } mat && mat.Date > val)
            return ForAsset(asset, val, freq);

        var years = asset.MaturityYears;
        if (!double.IsFinite(years) || years <= TimeTolerance) return Array.Empty<CouponPeriod>();

        var months = years * 12.0;
        var wholeMonths = Math.Round(months);
        // Example: 2.5 years is 30 whole months, so maturity is the valuation date plus 30 months;
        // 28800 months (2400 years) keeps the cast to int and AddMonths in range.
        var maturity = Math.Abs(months - wholeMonths) < 1e-6 && wholeMonths >= 1.0 && wholeMonths <= 28800.0
            ? val.AddMonths((int)wholeMonths)
            : val.AddDays(Math.Max(1.0, Math.Round(years * DaysPerYear)));
        return 12 % freq != 0
            ? FromYears(YearsBetween(val, maturity), freq)
            : FromDates(val, maturity, freq, asset.EndOfMonthRule && IsMonthEnd(maturity));
    }

    /// <summary>Payment date of a coupon period: the explicit calendar <paramref name="period"/> end when present,
    /// else <paramref name="valuationDate"/> advanced by the period's own <c>EndYears</c> (floored at 0) on the
    /// 1/365.25 clock. <c>null</c> only when the period carries no dates and no valuation date was supplied.</summary>
    public static DateTime? PaymentDate(CouponPeriod period, DateTime? valuationDate) =>
        period.EndDate ?? (valuationDate is { } val
            ? val.Date.AddDays(Math.Round(Math.Max(0.0, period.EndYears) * DaysPerYear))
            : null);

    /// <summary>True when the quote engine places the settlement in the next coupon's ex-coupon period
    /// (<see cref="FixedIncomeQuoteResult.IsExCoupon"/>). <c>false</c> when there is no valuation date, the quote engine
    /// does not apply, no ex-coupon business days are configured, or the quote engine rejects the inputs.</summary>
    public static bool IsNextCouponExcluded(AssetInput asset, DateTime? valuationDate)
    {
        if (valuationDate is not { } val || !FixedIncomeQuoteEngine.IsApplicable(asset)
            || FixedIncomeQuoteEngine.ResolveExCouponBusinessDays(asset) <= 0) return false;
        // Only these exception types count as rejected input and give false; any other exception
        // still propagates.
        try { return FixedIncomeQuoteEngine.Calculate(asset, val).IsExCoupon; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException) { return false; }
    }

    private static List<CouponPeriod> Numbered(List<CouponPeriod> reversed)
    {
        // Reverses the caller's list in place before numbering it.
        reversed.Reverse();
        var i = 0;
        var result = new List<CouponPeriod>(reversed.Count);
        // Numbers are 1-based in chronological order; the with expression copies the record and
        // keeps every other field.
        foreach (var period in reversed) result.Add(period with { Number = ++i });
        return result;
    }

    internal static string Percent(double rate) => (rate * 100.0).ToString("0.###", Inv) + "%";
    internal static string Years(double years) => years.ToString("0.###", Inv);

    /// <summary>One period's audit note; combined with other notes through <see cref="Join"/>.</summary>
    internal static string Note(CouponPeriod period, bool floating, double indexRate, bool knownFixing, double margin, bool excludedExCoupon)
    {
        var notes = new List<string>();
        if (floating)
            notes.Add(knownFixing
                ? $"Index {Percent(indexRate)} already fixed for the period in progress, plus margin {Percent(margin)}"
                : $"Index {Percent(indexRate)} = forward rate from {Years(Math.Max(0.0, period.StartYears))} to {Years(period.EndYears)} years, plus margin {Percent(margin)}");
        // Only periods that truly started before the valuation date get this note; a start exactly
        // on the valuation date gets none.
        if (period.IsInProgress && period.StartYears < -1e-9)
            notes.Add($"period in progress since {period.StartDate?.ToString("yyyy-MM-dd", Inv) ?? $"{Years(-period.StartYears)} years before the valuation date"}: full coupon; interest accrued to the valuation date is in the dirty price");
        if (excludedExCoupon)
            notes.Add("settlement is in the ex-coupon period, so this coupon goes to the previous holder and is excluded");
        return string.Join("; ", notes);
    }

    /// <summary>
    /// Blank notes are dropped and each note loses its trailing periods, so joined text has no
    /// empty or doubled separators.
    /// </summary>
    internal static string Join(params string[] notes) => string.Join("; ", notes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim().TrimEnd('.')));
}
