/*
 * Computes year fractions between two dates under a named day-count convention, and moves dates
 * across weekends. YearFraction cleans the convention text through Normalize, then dispatches to
 * one private formula per convention; null or unrecognised names fall back to the ICMA-style
 * ratio. The business-day helpers treat only Saturday and Sunday as non-business days.
 * AdjustBusinessDay recurses at most once, switching direction for the modified conventions.
 */
namespace MimeNo.Engine;

/// <summary>
/// Leaf year-fraction and business-day utilities for the Core assembly.
/// </summary>
public static class DayCountConventionEngine
{
    public static double YearFraction(
        DateTime startDate,
        DateTime endDate,
        string? convention,
        DateTime? referencePeriodStart = null,
        DateTime? referencePeriodEnd = null,
        int couponFrequency = 1)
    {
        // Time of day is dropped so every formula counts whole days; equal or reversed dates give
        // zero rather than a negative fraction.
        var start = startDate.Date;
        var end = endDate.Date;
        if (end <= start) return 0.0;

        var normalized = Normalize(convention);
        return normalized switch
        {
            "ACT/360" => (end - start).TotalDays / 360.0,
            "ACT/365F" => (end - start).TotalDays / 365.0,
            "ACT/ACT ISDA" => ActualActualIsda(start, end),
            "30/360 US" => Thirty360Us(start, end),
            "30E/360" => ThirtyE360(start, end),
            "30E/360 ISDA" => ThirtyE360Isda(start, end),
            _ => ActualActualIcma(
                start, end,
                referencePeriodStart, referencePeriodEnd,
                couponFrequency)
        };
    }

    /// <summary>
    /// Adds a positive or negative number of Monday-to-Friday business days. Holidays are not
    /// considered.
    /// </summary>
    public static DateTime AddBusinessDays(DateTime date, int businessDays)
    {
        // A zero shift returns the date without its time even when it falls on a weekend.
        if (businessDays == 0) return date.Date;
        int direction = Math.Sign(businessDays);
        int remaining = Math.Abs(businessDays);
        var result = date.Date;
        while (remaining > 0)
        {
            // Only weekdays use up the count; for example, Friday plus one day steps past Saturday
            // and Sunday and stops on Monday.
            result = result.AddDays(direction);
            if (result.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
                remaining--;
        }
        return result;
    }

    public static DateTime AdjustBusinessDay(DateTime date, string? convention)
    {
        var candidate = date.Date;
        var normalized = (convention ?? "Unadjusted").Trim();
        if (normalized.Equals("Unadjusted", StringComparison.OrdinalIgnoreCase) || IsBusinessDay(candidate)) return candidate;

        if (normalized.Equals("Following", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Modified following", StringComparison.OrdinalIgnoreCase))
        {
            var adjusted = candidate;
            while (!IsBusinessDay(adjusted)) adjusted = adjusted.AddDays(1);
            // If rolling forward crosses into the next month, the date rolls backward instead;
            // Saturday 31 May 2025 would become Monday 2 June, so it becomes Friday 30 May. The
            // recursive call passes plain Preceding, so it cannot recurse again.
            if (normalized.StartsWith("Modified", StringComparison.OrdinalIgnoreCase) && adjusted.Month != candidate.Month)
                return AdjustBusinessDay(candidate, "Preceding");
            return adjusted;
        }

        if (normalized.Equals("Preceding", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Modified preceding", StringComparison.OrdinalIgnoreCase))
        {
            var adjusted = candidate;
            while (!IsBusinessDay(adjusted)) adjusted = adjusted.AddDays(-1);
            if (normalized.StartsWith("Modified", StringComparison.OrdinalIgnoreCase) && adjusted.Month != candidate.Month)
                return AdjustBusinessDay(candidate, "Following");
            return adjusted;
        }

        // Unrecognised conventions leave the date unadjusted.
        return candidate;
    }

    public static bool IsBusinessDay(DateTime date)
        => date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday;

    private static string Normalize(string? convention)
    {
        // The text replacements let spellings such as "Actual/365 Fixed" become "ACT/365 F", which
        // the table then maps to ACT/365F; a null convention means ACT/ACT ICMA.
        var normalized = (convention ?? "ACT/ACT ICMA").Trim().ToUpperInvariant()
            .Replace("ACTUAL", "ACT", StringComparison.Ordinal)
            .Replace("FIXED", "F", StringComparison.Ordinal);
        return normalized switch
        {
            "ACT/365" => "ACT/365F",
            "ACT/365 F" => "ACT/365F",
            "ACT/ACT" => "ACT/ACT ICMA",
            "30U/360" => "30/360 US",
            "BOND BASIS" => "30/360 US",
            "EUROBOND BASIS" => "30E/360",
            _ => normalized
        };
    }

    private static double ActualActualIcma(DateTime start, DateTime end, DateTime? referenceStart, DateTime? referenceEnd, int couponFrequency)
    {
        // Without reference dates the reference period equals the accrual period, so the result is
        // simply 1 divided by the frequency. The one-day floor on referenceDays prevents division
        // by zero.
        var frequency = Math.Max(1, couponFrequency);
        var refStart = (referenceStart ?? start).Date;
        var refEnd = (referenceEnd ?? end).Date;
        var referenceDays = Math.Max(1.0, (refEnd - refStart).TotalDays);
        return ((end - start).TotalDays / referenceDays) / frequency;
    }

    private static double ActualActualIsda(DateTime start, DateTime end)
    {
        double fraction = 0;
        var cursor = start;
        // The period is split at each 1 January so each piece is divided by its own year length; 1
        // December 2023 to 1 March 2024 gives 31/365 plus 60/366.
        while (cursor < end)
        {
            var yearEnd = new DateTime(cursor.Year + 1, 1, 1);
            var segmentEnd = end < yearEnd ? end : yearEnd;
            var daysInYear = DateTime.IsLeapYear(cursor.Year) ? 366.0 : 365.0;
            fraction += (segmentEnd - cursor).TotalDays / daysInYear;
            cursor = segmentEnd;
        }
        return fraction;
    }

    private static double Thirty360Us(DateTime start, DateTime end)
    {
        var d1 = start.Day;
        var d2 = end.Day;
        // A start on the last day of February or on the 31st counts as the 30th, and the end day
        // is adjusted only when the start day is already 30 or more. For example, 31 January to 28
        // February 2023 gives 30 days, or 1/12.
        if (IsLastDayOfFebruary(start)) d1 = 30;
        else if (d1 == 31) d1 = 30;
        if (IsLastDayOfFebruary(end) && d1 >= 30) d2 = 30;
        else if (d2 == 31 && d1 >= 30) d2 = 30;
        var days = (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + d2 - d1;
        return days / 360.0;
    }

    private static double ThirtyE360(DateTime start, DateTime end)
    {
        // In this variant both day numbers are capped at 30, with no February rule.
        var d1 = Math.Min(start.Day, 30);
        var d2 = Math.Min(end.Day, 30);
        var days = (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + d2 - d1;
        return days / 360.0;
    }

    private static double ThirtyE360Isda(DateTime start, DateTime end)
    {
        // The last day of February is treated as the 30th only for the start date; an end on that
        // day keeps its real day number.
        var d1 = start.Day == 31 || IsLastDayOfFebruary(start) ? 30 : start.Day;
        var d2 = end.Day == 31 ? 30 : end.Day;
        var days = (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + d2 - d1;
        return days / 360.0;
    }

    private static bool IsLastDayOfFebruary(DateTime date)
        => date.Month == 2 && date.Day == DateTime.DaysInMonth(date.Year, 2);
}
