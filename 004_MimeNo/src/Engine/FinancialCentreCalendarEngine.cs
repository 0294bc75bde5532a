/*
 * Decides whether a date is a business day for a financial centre, named directly or picked from a
 * currency code, and moves dates by a count of business days or onto a business day under an
 * adjustment convention. The centre name is resolved first, by currency mapping or alias
 * normalisation. Each check then rebuilds that centre's holiday set for the date's year from the
 * per-centre builders and shared date helpers. Caller-supplied lists of extra business dates
 * override everything, and extra holidays override the built-in calendar. Both lists are parsed
 * again on every check, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MimeNo.Engine;

public static class FinancialCentreCalendarEngine
{
    /// <summary>
    /// Sentinel centre name: when it is given, or when the centre is blank, the calendar is chosen
    /// from the currency code in ResolveFinancialCentre.
    /// </summary>
    public const string AutoByCurrency = "Auto by currency";

    /// <summary>
    /// Resolved centre with no holiday table, where only Saturdays and Sundays are non-business
    /// days. It is also the fallback for any currency code that has no mapping.
    /// </summary>
    public const string WeekendOnly = "Weekend only";

    /// <summary>
    /// Separators for the extra-date lists. Space is among them, so a date written with internal
    /// spaces would be split apart and never parse.
    /// </summary>
    private static readonly char[] SplitCharacters = [',', ';', '|', '\n', '\r', '\t', ' '];

    /// <summary>
    /// Runs the same resolution as IsBusinessDay and checks the result against the names Holidays
    /// can serve. A false result means IsBusinessDay would throw for that centre on any weekday not
    /// covered by the extra lists. This list, the switch and NormalizeCentre must be kept in step
    /// with Holidays.
    /// </summary>
    public static bool IsSupportedFinancialCentre(string financialCentre, string? currency = null)
    {
        var resolved = ResolveFinancialCentre(financialCentre, currency);
        return resolved.Equals(WeekendOnly, StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("London", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("New York (Federal Reserve)", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("TARGET", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Tokyo", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Zurich (SIC)", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Toronto", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Sydney (RITS)", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Auckland", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Stockholm", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Oslo", StringComparison.OrdinalIgnoreCase)
            || resolved.Equals("Copenhagen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null, blank or auto centre is mapped from the trimmed, upper-cased currency. Any other
    /// text goes through NormalizeCentre, so a currency given alongside an explicit centre is
    /// ignored.
    /// </summary>
    public static string ResolveFinancialCentre(string? financialCentre, string? currency = null)
    {
        var requested = (financialCentre ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(requested) || requested.Equals(AutoByCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return (currency ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "GBP" => "London",
                "EUR" => "TARGET",
                "USD" => "New York (Federal Reserve)",
                "JPY" => "Tokyo",
                "CHF" => "Zurich (SIC)",
                "CAD" => "Toronto",
                "AUD" => "Sydney (RITS)",
                "NZD" => "Auckland",
                "SEK" => "Stockholm",
                "NOK" => "Oslo",
                "DKK" => "Copenhagen",
                _ => WeekendOnly
            };
        }

        // An unrecognised name comes back trimmed with its casing as typed. It only fails later,
        // when Holidays cannot match it.
        return NormalizeCentre(requested);
    }

    /// <summary>
    /// The checks run in a fixed order. Extra business dates win even on a weekend. Weekends then
    /// lose, and so do extra holidays. Weekend-only centres accept every remaining weekday. All
    /// other centres consult the year's holiday set. Because the weekend test comes before
    /// resolution, a Saturday or Sunday returns false without ever reaching the exception for an
    /// unsupported centre.
    /// </summary>
    public static bool IsBusinessDay(DateTime date, string? financialCentre, string? currency = null, string? additionalHolidayDates = null, string? additionalBusinessDates = null)
    {
        // Time of day is dropped so a value with a time still matches the midnight dates in the
        // sets.
        var value = date.Date;
        if (ParseDateSet(additionalBusinessDates).Contains(value))
            return true;
        if (value.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            return false;
        if (ParseDateSet(additionalHolidayDates).Contains(value))
            return false;

        var centre = ResolveFinancialCentre(financialCentre, currency);
        if (centre.Equals(WeekendOnly, StringComparison.OrdinalIgnoreCase))
            return true;

        return !Holidays(centre, value.Year).Contains(value);
    }

    /// <summary>
    /// Walks one calendar day at a time and counts only business days. The start date itself never
    /// counts, even if it is a holiday. For example, Friday plus 1 on a weekend-only calendar steps
    /// to Saturday and Sunday without counting them and ends on Monday. A negative count walks
    /// backwards. Math.Abs throws OverflowException for int.MinValue.
    /// </summary>
    public static DateTime AddBusinessDays(DateTime date, int businessDays, string? financialCentre, string? currency = null, string? additionalHolidayDates = null, string? additionalBusinessDates = null)
    {
        // Zero returns the start date unchanged apart from its time, even when that date is not a
        // business day.
        if (businessDays == 0)
            return date.Date;

        var direction = Math.Sign(businessDays);
        var remaining = Math.Abs(businessDays);
        var value = date.Date;
        while (remaining > 0)
        {
            value = value.AddDays(direction);
            if (IsBusinessDay(value, financialCentre, currency, additionalHolidayDates, additionalBusinessDates))
                remaining--;
        }

        return value;
    }

    /// <summary>
    /// Negative counts are clamped to zero, so this method only ever moves backwards or stays put.
    /// </summary>
    public static DateTime SubtractBusinessDays(DateTime date, int businessDays, string? financialCentre, string? currency = null, string? additionalHolidayDates = null, string? additionalBusinessDates = null)
        => AddBusinessDays(date, -Math.Max(0, businessDays), financialCentre, currency, additionalHolidayDates, additionalBusinessDates);

    /// <summary>
    /// A null convention means Unadjusted, and any unrecognised convention text also returns the
    /// date unchanged. Business days are returned as they are. For example, Saturday 31 August 2024
    /// under Modified following: the next business day is Monday 2 September, which is in a
    /// different month, so the result is the preceding business day, Friday 30 August.
    /// </summary>
    public static DateTime AdjustBusinessDay(DateTime date, string? convention, string? financialCentre, string? currency = null, string? additionalHolidayDates = null, string? additionalBusinessDates = null)
    {
        var value = date.Date;
        var normalized = (convention ?? "Unadjusted").Trim();
        if (normalized.Equals("Unadjusted", StringComparison.OrdinalIgnoreCase)
            || IsBusinessDay(value, financialCentre, currency, additionalHolidayDates, additionalBusinessDates))
        {
            return value;
        }

        if (normalized.Equals("Following", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Modified following", StringComparison.OrdinalIgnoreCase))
        {
            var following = value;
            // The do-while always moves at least one day, so the input date itself is never
            // re-tested.
            do { following = following.AddDays(1); }
            while (!IsBusinessDay(following, financialCentre, currency, additionalHolidayDates, additionalBusinessDates));

            if (normalized.StartsWith("Modified", StringComparison.OrdinalIgnoreCase) && following.Month != value.Month)
                return AdjustBusinessDay(value, "Preceding", financialCentre, currency, additionalHolidayDates, additionalBusinessDates);

            return following;
        }

        if (normalized.Equals("Preceding", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Modified preceding", StringComparison.OrdinalIgnoreCase))
        {
            var preceding = value;
            do { preceding = preceding.AddDays(-1); }
            while (!IsBusinessDay(preceding, financialCentre, currency, additionalHolidayDates, additionalBusinessDates));

            if (normalized.StartsWith("Modified", StringComparison.OrdinalIgnoreCase) && preceding.Month != value.Month)
                return AdjustBusinessDay(value, "Following", financialCentre, currency, additionalHolidayDates, additionalBusinessDates);

            return preceding;
        }

        return value;
    }

    /// <summary>
    /// Maps the accepted aliases onto the canonical names that Holidays matches. Comparisons ignore
    /// case, and unmatched input passes through untouched.
    /// </summary>
    private static string NormalizeCentre(string requested)
    {
        var value = requested.Trim();
        if (value.Equals("London", StringComparison.OrdinalIgnoreCase)
            || value.Equals("UK", StringComparison.OrdinalIgnoreCase)
            || value.Equals("England and Wales", StringComparison.OrdinalIgnoreCase))
        {
            return "London";
        }

        if (value.Equals("New York", StringComparison.OrdinalIgnoreCase)
            || value.Equals("New York Fed", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Federal Reserve", StringComparison.OrdinalIgnoreCase)
            || value.Equals("New York (Federal Reserve)", StringComparison.OrdinalIgnoreCase))
        {
            return "New York (Federal Reserve)";
        }

        if (value.Equals("TARGET2", StringComparison.OrdinalIgnoreCase)
            || value.Equals("T2", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Eurozone", StringComparison.OrdinalIgnoreCase))
        {
            return "TARGET";
        }

        if (value.Equals("Zurich", StringComparison.OrdinalIgnoreCase)
            || value.Equals("SIC", StringComparison.OrdinalIgnoreCase))
        {
            return "Zurich (SIC)";
        }

        if (value.Equals("Sydney", StringComparison.OrdinalIgnoreCase)
            || value.Equals("RITS", StringComparison.OrdinalIgnoreCase))
        {
            return "Sydney (RITS)";
        }

        return value;
    }

    /// <summary>
    /// Builds a fresh set for one calendar year on every call. A weekend date in a set changes
    /// nothing, because IsBusinessDay rejects weekends before it looks here.
    /// </summary>
    private static HashSet<DateTime> Holidays(string centre, int year)
    {
        if (centre.Equals("London", StringComparison.OrdinalIgnoreCase))
            return LondonHolidays(year);
        if (centre.Equals("New York (Federal Reserve)", StringComparison.OrdinalIgnoreCase))
            return NewYorkFedHolidays(year);
        if (centre.Equals("TARGET", StringComparison.OrdinalIgnoreCase))
            return TargetHolidays(year);
        if (centre.Equals("Tokyo", StringComparison.OrdinalIgnoreCase))
            return TokyoHolidays(year);
        if (centre.Equals("Zurich (SIC)", StringComparison.OrdinalIgnoreCase))
            return ZurichSicHolidays(year);
        if (centre.Equals("Toronto", StringComparison.OrdinalIgnoreCase))
            return TorontoHolidays(year);
        if (centre.Equals("Sydney (RITS)", StringComparison.OrdinalIgnoreCase))
            return SydneyRitsHolidays(year);
        if (centre.Equals("Auckland", StringComparison.OrdinalIgnoreCase))
            return AucklandHolidays(year);
        if (centre.Equals("Stockholm", StringComparison.OrdinalIgnoreCase))
            return StockholmHolidays(year);
        if (centre.Equals("Oslo", StringComparison.OrdinalIgnoreCase))
            return OsloHolidays(year);
        if (centre.Equals("Copenhagen", StringComparison.OrdinalIgnoreCase))
            return CopenhagenHolidays(year);

        // Reached for any resolved name without a builder, including alias-free text such as a
        // misspelled centre.
        throw new InvalidOperationException($"Unsupported financial-centre calendar '{centre}'. Select a supported centre or 'Weekend only'.");
    }

    /// <summary>
    /// Fixed dates are shifted to a weekday through the helpers, while rule-based Mondays are added
    /// directly. In the listed years, a set date replaces a rule date or two dates replace one.
    /// Other years get single extra dates on top of the rules.
    /// </summary>
    private static HashSet<DateTime> LondonHolidays(int year)
    {
        var holidays = new HashSet<DateTime>();
        AddObservedNextWeekday(holidays, new DateTime(year, 1, 1));

        var easter = EasterSunday(year);
        holidays.Add(easter.AddDays(-2));
        holidays.Add(easter.AddDays(1));

        if (year == 1995 || year == 2020)
            holidays.Add(new DateTime(year, 5, 8));
        else
            holidays.Add(NthWeekday(year, 5, DayOfWeek.Monday, 1));

        if (year == 2002)
        {
            holidays.Add(new DateTime(year, 6, 3));
            holidays.Add(new DateTime(year, 6, 4));
        }
        else if (year == 2012)
        {
            holidays.Add(new DateTime(year, 6, 4));
            holidays.Add(new DateTime(year, 6, 5));
        }
        else if (year == 2022)
        {
            holidays.Add(new DateTime(year, 6, 2));
            holidays.Add(new DateTime(year, 6, 3));
        }
        else
        {
            holidays.Add(LastWeekday(year, 5, DayOfWeek.Monday));
        }

        holidays.Add(LastWeekday(year, 8, DayOfWeek.Monday));
        // Goes through the paired helper so that both days of the pair receive weekday substitutes
        // when they fall on a weekend.
        AddPairedFixedWithSubstitutes(holidays, new DateTime(year, 12, 25), new DateTime(year, 12, 26));

        if (year == 2011) holidays.Add(new DateTime(2011, 4, 29));
        if (year == 2022) holidays.Add(new DateTime(2022, 9, 19));
        if (year == 2023) holidays.Add(new DateTime(2023, 5, 8));

        return holidays;
    }

    /// <summary>
    /// Fixed dates move from Sunday to Monday only, so a Saturday date adds no closing. Rule-based
    /// Mondays and the fourth Thursday of November are added directly. Two entries apply only from
    /// the years given in their guards.
    /// </summary>
    private static HashSet<DateTime> NewYorkFedHolidays(int year)
    {
        var holidays = new HashSet<DateTime>();
        AddFederalReserveFixed(holidays, new DateTime(year, 1, 1));
        if (year >= 1986) holidays.Add(NthWeekday(year, 1, DayOfWeek.Monday, 3));
        holidays.Add(NthWeekday(year, 2, DayOfWeek.Monday, 3));
        holidays.Add(LastWeekday(year, 5, DayOfWeek.Monday));
        if (year >= 2021) AddFederalReserveFixed(holidays, new DateTime(year, 6, 19));
        AddFederalReserveFixed(holidays, new DateTime(year, 7, 4));
        holidays.Add(NthWeekday(year, 9, DayOfWeek.Monday, 1));
        holidays.Add(NthWeekday(year, 10, DayOfWeek.Monday, 2));
        AddFederalReserveFixed(holidays, new DateTime(year, 11, 11));
        holidays.Add(NthWeekday(year, 11, DayOfWeek.Thursday, 4));
        AddFederalReserveFixed(holidays, new DateTime(year, 12, 25));
        return holidays;
    }

    /// <summary>
    /// Fixed days and Easter-relative days with no weekend substitution.
    /// </summary>
    private static HashSet<DateTime> TargetHolidays(int year)
    {
        var easter = EasterSunday(year);
        return new HashSet<DateTime>
        {
            new(year, 1, 1),
            easter.AddDays(-2),
            easter.AddDays(1),
            new(year, 5, 1),
            new(year, 12, 25),
            new(year, 12, 26)
        };
    }

    /// <summary>
    /// Builds the set in three stages, and the order matters. First come the fixed and rule dates
    /// with their year-specific changes. Next, any weekday sandwiched between two holidays is
    /// filled in. Last, Sunday substitutes are added. Because of this order, the bridging scan
    /// never sees a substitute, and substitutes are placed around bridged days.
    /// </summary>
    private static HashSet<DateTime> TokyoHolidays(int year)
    {
        var holidays = new HashSet<DateTime>
        {
            new(year, 1, 1),
            new(year, 1, 2),
            new(year, 1, 3),
            NthWeekday(year, 1, DayOfWeek.Monday, 2),
            new(year, 2, 11),
            new(year, 4, 29),
            new(year, 5, 3),
            new(year, 5, 4),
            new(year, 5, 5),
            NthWeekday(year, 9, DayOfWeek.Monday, 3),
            new(year, 11, 3),
            new(year, 11, 23),
            new(year, 12, 31)
        };

        if (year >= 2020) holidays.Add(new DateTime(year, 2, 23));
        else if (year >= 1989 && year <= 2018) holidays.Add(new DateTime(year, 12, 23));
        // Example for 2024: 20.8431 + 0.242194 × 44 = 31.4996, then 31.4996 − 11 = 20.4996, which
        // floors to 20 March.
        holidays.Add(new DateTime(year, 3, VernalEquinoxDay(year)));
        holidays.Add(new DateTime(year, 9, AutumnEquinoxDay(year)));

        if (year == 2020)
        {
            holidays.Add(new DateTime(2020, 7, 23));
            holidays.Add(new DateTime(2020, 7, 24));
            holidays.Add(new DateTime(2020, 8, 10));
        }
        else if (year == 2021)
        {
            holidays.Add(new DateTime(2021, 7, 22));
            holidays.Add(new DateTime(2021, 7, 23));
            holidays.Add(new DateTime(2021, 8, 8));
        }
        else
        {
            holidays.Add(NthWeekday(year, 7, DayOfWeek.Monday, 3));
            if (year >= 2016) holidays.Add(new DateTime(year, 8, 11));
            holidays.Add(NthWeekday(year, 10, DayOfWeek.Monday, 2));
        }

        if (year == 2019)
        {
            holidays.Add(new DateTime(2019, 5, 1));
            holidays.Add(new DateTime(2019, 10, 22));
        }

        // The scan stops at 30 December so the neighbour checks stay inside the year. The set
        // grows while scanning forward, so a day just added counts as the previous neighbour of
        // the next day tested.
        for (var date = new DateTime(year, 1, 2); date <= new DateTime(year, 12, 30); date = date.AddDays(1))
        {
            if (date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday
                && !holidays.Contains(date)
                && holidays.Contains(date.AddDays(-1))
                && holidays.Contains(date.AddDays(1)))
            {
                holidays.Add(date);
            }
        }

        // Every Sunday national holiday gets the next day not already a national holiday, Saturdays
        // included; the bank-only closing days neither get nor block a substitute. Going
        // in date order means a later Sunday skips past an earlier substitute. The list is copied
        // first because substitutes are added while iterating.
        foreach (var sunday in holidays.Where(x => x.DayOfWeek == DayOfWeek.Sunday && !IsTokyoBankOnlyClosing(x)).OrderBy(x => x).ToList())
        {
            var substitute = sunday.AddDays(1);
            while (holidays.Contains(substitute) && !IsTokyoBankOnlyClosing(substitute)) substitute = substitute.AddDays(1);
            holidays.Add(substitute);
        }

        return holidays;
    }

    /// <summary>
    /// Matches 2 and 3 January and 31 December in any year. These dates are in the set but are
    /// excluded from the substitute logic.
    /// </summary>
    private static bool IsTokyoBankOnlyClosing(DateTime date)
        => (date.Month == 1 && (date.Day == 2 || date.Day == 3)) || (date.Month == 12 && date.Day == 31);

    /// <summary>
    /// Fixed days plus days offset from Easter Sunday, all with no weekend substitution.
    /// </summary>
    private static HashSet<DateTime> ZurichSicHolidays(int year)
    {
        var easter = EasterSunday(year);
        return new HashSet<DateTime>
        {
            new(year, 1, 1),
            new(year, 1, 2),
            easter.AddDays(-2),
            easter.AddDays(1),
            new(year, 5, 1),
            easter.AddDays(39),
            easter.AddDays(50),
            new(year, 8, 1),
            new(year, 12, 25),
            new(year, 12, 26)
        };
    }

    /// <summary>
    /// Fixed dates move to the following Monday through AddObservedNextWeekday. That helper does
    /// not check for clashes, so a shifted date could coincide with an existing entry and simply
    /// merge into it.
    /// </summary>
    private static HashSet<DateTime> TorontoHolidays(int year)
    {
        var holidays = new HashSet<DateTime>();
        AddObservedNextWeekday(holidays, new DateTime(year, 1, 1));
        holidays.Add(NthWeekday(year, 2, DayOfWeek.Monday, 3));
        holidays.Add(EasterSunday(year).AddDays(-2));
        // Returns the last Monday strictly before 25 May, which always falls between 18 and 24
        // May.
        holidays.Add(MondayBefore(year, 5, 25));
        AddObservedNextWeekday(holidays, new DateTime(year, 7, 1));
        holidays.Add(NthWeekday(year, 8, DayOfWeek.Monday, 1));
        holidays.Add(NthWeekday(year, 9, DayOfWeek.Monday, 1));
        if (year >= 2021) AddObservedNextWeekday(holidays, new DateTime(year, 9, 30));
        holidays.Add(NthWeekday(year, 10, DayOfWeek.Monday, 2));
        AddObservedNextWeekday(holidays, new DateTime(year, 11, 11));
        AddPairedFixedWithSubstitutes(holidays, new DateTime(year, 12, 25), new DateTime(year, 12, 26));
        return holidays;
    }

    /// <summary>
    /// The fixed date in April is added as it is, so it gives no extra weekday when it falls on a
    /// weekend. The January dates and the December pair are shifted.
    /// </summary>
    private static HashSet<DateTime> SydneyRitsHolidays(int year)
    {
        var holidays = new HashSet<DateTime>();
        AddObservedNextWeekday(holidays, new DateTime(year, 1, 1));
        AddObservedNextWeekday(holidays, new DateTime(year, 1, 26));
        var easter = EasterSunday(year);
        holidays.Add(easter.AddDays(-2));
        holidays.Add(easter.AddDays(1));
        holidays.Add(new DateTime(year, 4, 25));
        holidays.Add(NthWeekday(year, 6, DayOfWeek.Monday, 2));
        AddPairedFixedWithSubstitutes(holidays, new DateTime(year, 12, 25), new DateTime(year, 12, 26));
        return holidays;
    }

    /// <summary>
    /// The January pair is added first, so the later helpers' substitute searches see those dates.
    /// </summary>
    private static HashSet<DateTime> AucklandHolidays(int year)
    {
        var holidays = new HashSet<DateTime>();
        AddPairedFixedWithSubstitutes(holidays, new DateTime(year, 1, 1), new DateTime(year, 1, 2));
        holidays.Add(MondayNearest(new DateTime(year, 1, 29)));
        AddObservedNextWeekday(holidays, new DateTime(year, 2, 6));
        var easter = EasterSunday(year);
        holidays.Add(easter.AddDays(-2));
        holidays.Add(easter.AddDays(1));
        AddObservedNextWeekday(holidays, new DateTime(year, 4, 25));
        holidays.Add(NthWeekday(year, 6, DayOfWeek.Monday, 1));
        var matariki = MatarikiDate(year);
        // Years outside the table add nothing here.
        if (matariki is not null) holidays.Add(matariki.Value);
        holidays.Add(NthWeekday(year, 10, DayOfWeek.Monday, 4));
        AddPairedFixedWithSubstitutes(holidays, new DateTime(year, 12, 25), new DateTime(year, 12, 26));
        if (year == 2022) holidays.Add(new DateTime(2022, 9, 26));
        return holidays;
    }

    /// <summary>
    /// Fixed dates and Easter offsets, plus the Friday that MidsummerEve returns. Weekend dates are
    /// not substituted.
    /// </summary>
    private static HashSet<DateTime> StockholmHolidays(int year)
    {
        var easter = EasterSunday(year);
        return new HashSet<DateTime>
        {
            new(year, 1, 1),
            new(year, 1, 6),
            easter.AddDays(-2),
            easter.AddDays(1),
            new(year, 5, 1),
            easter.AddDays(39),
            new(year, 6, 6),
            MidsummerEve(year),
            new(year, 12, 24),
            new(year, 12, 25),
            new(year, 12, 26),
            new(year, 12, 31)
        };
    }

    /// <summary>
    /// Includes three days before Easter as well as the other Easter offsets. None are substituted.
    /// </summary>
    private static HashSet<DateTime> OsloHolidays(int year)
    {
        var easter = EasterSunday(year);
        return new HashSet<DateTime>
        {
            new(year, 1, 1),
            easter.AddDays(-3),
            easter.AddDays(-2),
            easter.AddDays(1),
            new(year, 5, 1),
            easter.AddDays(39),
            new(year, 5, 17),
            easter.AddDays(50),
            new(year, 12, 24),
            new(year, 12, 25),
            new(year, 12, 26)
        };
    }

    /// <summary>
    /// Easter offsets from −3 to +50 plus fixed December dates, none substituted.
    /// </summary>
    private static HashSet<DateTime> CopenhagenHolidays(int year)
    {
        var easter = EasterSunday(year);
        return new HashSet<DateTime>
        {
            new(year, 1, 1),
            easter.AddDays(-3),
            easter.AddDays(-2),
            easter.AddDays(1),
            easter.AddDays(39),
            easter.AddDays(40),
            easter.AddDays(50),
            new(year, 6, 5),
            new(year, 12, 24),
            new(year, 12, 25),
            new(year, 12, 26),
            new(year, 12, 31)
        };
    }

    /// <summary>
    /// Returns an empty set for null or blank input. Tokens that fail every pattern are skipped
    /// silently. The dd-MMM-yyyy pattern uses invariant month abbreviations, so "24-Dec-2024"
    /// parses while a localised month name does not.
    /// </summary>
    private static HashSet<DateTime> ParseDateSet(string? value)
    {
        var set = new HashSet<DateTime>();
        if (string.IsNullOrWhiteSpace(value))
            return set;

        foreach (var item in value.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (DateTime.TryParseExact(item, ["yyyy-MM-dd", "yyyy/MM/dd", "dd-MMM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                set.Add(parsed.Date);
        }

        return set;
    }

    /// <summary>
    /// Only Sunday is moved, to Monday. A Saturday date is kept as it is and so never closes a
    /// weekday.
    /// </summary>
    private static void AddFederalReserveFixed(HashSet<DateTime> holidays, DateTime date)
    {
        if (date.DayOfWeek == DayOfWeek.Sunday)
            holidays.Add(date.AddDays(1));
        else
            holidays.Add(date);
    }

    /// <summary>
    /// Saturday and Sunday both move to the following Monday.
    /// </summary>
    private static void AddObservedNextWeekday(HashSet<DateTime> holidays, DateTime date)
    {
        if (date.DayOfWeek == DayOfWeek.Saturday)
            holidays.Add(date.AddDays(2));
        else if (date.DayOfWeek == DayOfWeek.Sunday)
            holidays.Add(date.AddDays(1));
        else
            holidays.Add(date);
    }

    /// <summary>
    /// Weekday members of the pair are added first. Then each weekend member gets the first weekday
    /// after the second date that is not already in the set. Example: 25 and 26 December 2021 fall
    /// on a Saturday and a Sunday, so the substitutes become Monday 27 and Tuesday 28. In 2022, the
    /// 25th falls on a Sunday and the 26th on a Monday, so the 26th is added and the substitute is
    /// Tuesday 27.
    /// </summary>
    private static void AddPairedFixedWithSubstitutes(HashSet<DateTime> holidays, DateTime first, DateTime second)
    {
        foreach (var date in new[] { first.Date, second.Date })
        {
            if (date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
                holidays.Add(date);
        }

        foreach (var date in new[] { first.Date, second.Date }.Where(x => x.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday))
        {
            var substitute = second.Date.AddDays(1);
            // The Contains check covers everything already in the set, including dates added
            // earlier by the caller. The order of helper calls in each builder therefore affects
            // where substitutes land.
            while (substitute.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || holidays.Contains(substitute))
                substitute = substitute.AddDays(1);
            holidays.Add(substitute);
        }
    }

    /// <summary>
    /// Gregorian Easter Sunday computed with integer arithmetic only. Trace for 2024: a=10, b=20,
    /// c=24, h=4, l=5, m=0, giving month 123/31 = 3 and day 123%31+1 = 31, which is 31 March.
    /// </summary>
    private static DateTime EasterSunday(int year)
    {
        var a = year % 19;
        var b = year / 100;
        var c = year % 100;
        var d = b / 4;
        var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4;
        var k = c % 4;
        var l = (32 + 2 * e + 2 * i - h - k) % 7;
        var m = (a + 11 * h + 22 * l) / 451;
        var month = (h + l - 7 * m + 114) / 31;
        var day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// The offset is the number of days from the 1st to the first matching weekday. For the third
    /// Monday of January 2024, the 1st is already a Monday, so the offset is 0 and adding 14 gives
    /// the 15th. An n that overruns the month spills into the next month.
    /// </summary>
    private static DateTime NthWeekday(int year, int month, DayOfWeek dayOfWeek, int n)
    {
        var first = new DateTime(year, month, 1);
        var offset = ((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset + 7 * (n - 1));
    }

    /// <summary>
    /// Walks back from the month's last day. Example: 31 May 2024 is a Friday, so the offset is
    /// (5−1+7)%7 = 4, giving Monday 27 May.
    /// </summary>
    private static DateTime LastWeekday(int year, int month, DayOfWeek dayOfWeek)
    {
        var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        var offset = ((int)last.DayOfWeek - (int)dayOfWeek + 7) % 7;
        return last.AddDays(-offset);
    }

    private static DateTime MondayBefore(int year, int month, int dayExclusive)
    {
        var date = new DateTime(year, month, dayExclusive).AddDays(-1);
        while (date.DayOfWeek != DayOfWeek.Monday)
            date = date.AddDays(-1);
        return date;
    }

    /// <summary>
    /// Picks the closer of the Monday on or before the date and the Monday after it. Example:
    /// Wednesday 29 January 2025 is 2 days after Monday the 27th and 5 days before 3 February, so
    /// the result is the 27th.
    /// </summary>
    private static DateTime MondayNearest(DateTime date)
    {
        var previous = date;
        while (previous.DayOfWeek != DayOfWeek.Monday)
            previous = previous.AddDays(-1);
        var next = previous.AddDays(7);
        return Math.Abs((date - previous).TotalDays) <= Math.Abs((next - date).TotalDays) ? previous : next;
    }

    /// <summary>
    /// The first Friday on or after 19 June, which always falls between 19 and 25 June.
    /// </summary>
    private static DateTime MidsummerEve(int year)
    {
        var date = new DateTime(year, 6, 19);
        while (date.DayOfWeek != DayOfWeek.Friday)
            date = date.AddDays(1);
        return date;
    }

    /// <summary>
    /// Day of March for the given year. The result truncates like the autumn formula below.
    /// </summary>
    private static int VernalEquinoxDay(int year)
        => (int)Math.Floor(20.8431d + 0.242194d * (year - 1980) - Math.Floor((year - 1980) / 4d));

    /// <summary>
    /// Day of September. For 2024: 23.2488 + 10.6565 − 11 = 22.9053, which floors to 22.
    /// </summary>
    private static int AutumnEquinoxDay(int year)
        => (int)Math.Floor(23.2488d + 0.242194d * (year - 1980) - Math.Floor((year - 1980) / 4d));

    /// <summary>
    /// Fixed lookup rebuilt on each call. Any year outside 2022–2052 returns null.
    /// </summary>
    private static DateTime? MatarikiDate(int year)
    {
        var observedDates = new Dictionary<int, (int Month, int Day)>
        {
            [2022] = (6, 24), [2023] = (7, 14), [2024] = (6, 28), [2025] = (6, 20),
            [2026] = (7, 10), [2027] = (6, 25), [2028] = (7, 14), [2029] = (7, 6),
            [2030] = (6, 21), [2031] = (7, 11), [2032] = (7, 2), [2033] = (6, 24),
            [2034] = (7, 7), [2035] = (6, 29), [2036] = (7, 18), [2037] = (7, 10),
            [2038] = (6, 25), [2039] = (7, 15), [2040] = (7, 6), [2041] = (7, 19),
            [2042] = (7, 11), [2043] = (7, 3), [2044] = (6, 24), [2045] = (7, 7),
            [2046] = (6, 29), [2047] = (7, 19), [2048] = (7, 3), [2049] = (6, 25),
            [2050] = (7, 15), [2051] = (6, 30), [2052] = (6, 21)
        };
        return observedDates.TryGetValue(year, out var date) ? new DateTime(year, date.Month, date.Day) : null;
    }
}
