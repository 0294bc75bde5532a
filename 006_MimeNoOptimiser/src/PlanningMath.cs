/*
 * Builds the date grid and market factors for the planning model. It creates calendar periods,
 * picks yield curves, and turns them into discount factors and growth factors. It also projects FX
 * rates under a configurable mode and chooses the dates and bounds at which constraint rules are
 * checked. All results come from a PortfolioInput (or the BuiltModel holding it) and are measured
 * from its AsOf date.
 */
using System.Globalization;

namespace MimeNo.Optimiser;

public static class PlanningMath
{
    public static List<CalendarPeriod> GenerateCalendar(DateTime asOf, int months, string frequency)
    {
        var step = frequency.ToUpperInvariant() switch { "MONTHLY" => 1, "QUARTERLY" => 3, "ANNUAL" => 12, _ => throw new InvalidDataException("CalendarFrequency must be MONTHLY, QUARTERLY or ANNUAL.") };
        var month = new DateTime(asOf.Year, asOf.Month, 1);
        var final = month.AddMonths(months).AddDays(-1);
        var start = asOf;
        var rows = new List<CalendarPeriod>();
        // The last step is capped at months, so a partial final step still ends on final. Example:
        // 7 months quarterly gives Mar 31, Jun 30, Jul 31 for a mid-January asOf. Zero months
        // gives no rows.
        for (var i = step; i < months + step; i += step)
        {
            var end = month.AddMonths(Math.Min(i, months)).AddDays(-1);
            // Each period starts the day after the previous end, and the first starts the day
            // after asOf. Ids are 1-based.
            rows.Add(new CalendarPeriod(rows.Count + 1, start.AddDays(1), end, end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            start = end;
            if (end == final) break;
        }
        return rows;
    }

    public static CurvePoint[] Curve(PortfolioInput p, string currency, string curveId = "")
    {
        // With no curveId, only entries from Curves are taken. With a curveId, a match is searched
        // in both Curves and FinanceCurves, ignoring case.
        var r = p.Curves.Concat(p.FinanceCurves).Where(c => c.Currency == currency && (curveId == "" ? p.Curves.Contains(c) : c.CurveId.Equals(curveId, StringComparison.OrdinalIgnoreCase))).OrderBy(c => c.TenorYears).ToArray();
        // Interpolation needs at least two tenor points.
        if (r.Length < 2) throw new InvalidDataException($"Missing curve {curveId} for {currency}.");
        return r;
    }
    public static double Discount(PortfolioInput p, string currency, DateTime date, string curveId = "")
    {
        if (date == p.AsOf) return 1;
        // Uses an ACT/365 year fraction from AsOf with continuous compounding, so AsOf itself
        // returns exactly 1.
        var years = (date - p.AsOf).TotalDays / 365;
        var value = Math.Exp(-CurveInterpolation.Rate(p, Curve(p, currency, curveId), years) * years);
        if (!double.IsFinite(value) || value <= 0) throw new InvalidDataException("Discount factor is not finite and positive.");
        return value;
    }
    /// <summary>
    /// Forward growth from from to to, plus a continuous margin. For example, 50 bp over 365 days
    /// multiplies by exp(0.005).
    /// </summary>
    public static double Growth(PortfolioInput p, string currency, DateTime from, DateTime to, string curveId, double marginBp) => Discount(p, currency, from, curveId) / Discount(p, currency, to, curveId) * Math.Exp(marginBp / 10000 * (to - from).TotalDays / 365);
    public static double Fx(PortfolioInput p, string currency, DateTime date)
    {
        if (currency == p.BaseCurrency) return 1;
        if (date == p.AsOf || !p.PlanningEnabled) return p.FxFor(currency);
        var mode = p.OptionalS("FxProjectionMode", "STATIC");
        if (mode == "STATIC") return p.FxFor(currency);
        // Covered interest parity: spot scaled by the foreign discount factor over the base
        // discount factor.
        if (mode == "FORWARD_CIP") return p.FxFor(currency) * Discount(p, currency, date) / Discount(p, p.BaseCurrency, date);
        // Any mode other than STATIC or FORWARD_CIP uses the forecast FX path.
        var paths = p.FxCurves.Where(f => f.Currency == currency).OrderBy(f => f.Date).ToList();
        if (paths.Count == 0) throw new InvalidDataException("FXCurves has no FORECAST path for " + currency + ".");
        // Spot is placed at AsOf so interpolation has a starting point. Dates past the last
        // forecast throw rather than extrapolate.
        paths.Insert(0, new FxPoint(currency, p.AsOf, p.FxFor(currency)));
        if (date > paths[^1].Date) throw new InvalidDataException($"FXCurves {currency} does not cover {date:yyyy-MM-dd}.");
        return CurveInterpolation.Positive(p, "FX_" + currency, paths.Select(f => f.Date).ToArray(), paths.Select(f => f.BasePerUnit).ToArray(), date);
    }
    /// <summary>
    /// An explicit CASHFLOW_SOURCE wins. Otherwise the source is DATED_OVERRIDE if the lot has any
    /// override, else AUTO.
    /// </summary>
    public static string Source(PortfolioInput p, Bond b) => b.T("CASHFLOW_SOURCE") is { Length: > 0 } s ? s.ToUpperInvariant() : p.CashflowOverrides.Any(f => f.LotId == b.Id) ? "DATED_OVERRIDE" : "AUTO";

    public static IEnumerable<DateTime> CheckDates(BuiltModel b, ConstraintRule rule)
    {
        var p = b.Input;
        var first = rule.Start ?? p.AsOf;
        var last = rule.End ?? p.Horizon;
        var frequency = rule.CheckFrequency == "" ? "CALENDAR" : rule.CheckFrequency;
        IEnumerable<DateTime> dates = frequency switch
        {
            "EVENT" => b.CurrencyCashNodes.Select(c => c.Date).Concat(b.CashNodes.Select(c => c.Date)),
            "CALENDAR" => p.Calendar.Select(c => c.EndDate),
            "MONTHLY" or "QUARTERLY" or "ANNUAL" => GenerateCalendar(p.AsOf, p.Months, frequency).Select(c => c.EndDate),
            _ => throw new InvalidDataException("Unknown CHECK_FREQUENCY " + frequency + ".")
        };
        // The window end is always added, then dates are clipped to the rule window and to AsOf
        // through Horizon, de-duplicated and sorted.
        return dates.Append(last).Where(d => d >= first && d <= last && d >= p.AsOf && d <= p.Horizon).Distinct().Order();
    }

    public static (double? Lower, double? Upper) Bounds(PortfolioInput p, ConstraintRule rule, DateTime date)
    {
        if (rule.BoundSchedule == "") return (rule.Lower, rule.Upper);
        // The schedule works as a step function: it takes the latest entry dated on or before
        // date. A date before the first entry throws.
        var s = p.BoundSchedules.Where(s => s.ScheduleId.Equals(rule.BoundSchedule, StringComparison.OrdinalIgnoreCase) && s.Date <= date).OrderBy(s => s.Date).LastOrDefault() ?? throw new InvalidDataException($"{rule.Id}: bound schedule has no value at {date:yyyy-MM-dd}.");
        // Missing schedule sides fall back to the rule's static bounds.
        return (s.Lower ?? rule.Lower, s.Upper ?? rule.Upper);
    }
}
