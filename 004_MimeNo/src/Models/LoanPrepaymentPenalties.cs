/*
 * Parses a prepayment-penalty setting into year buckets and looks up the rate that applies after a
 * given holding period. TryParse yields rates as fractions sorted by each bucket's upper bound,
 * and RateAt walks those to the first bucket that covers the requested years.
 */
using System.Globalization;

namespace MimeNo.Models;

/// <summary>
/// Shared UI contract for a loan-specific prepayment penalty. The text form is deliberately
/// dependency-free: usually one flat percentage, or year-bucket graduation such as 2:3%; 5:1%.
/// Zero is a supported affirmative answer ("penalty of 0"), distinct from an unanswered setting.
/// </summary>
public static class LoanPrepaymentPenalties
{
    public static bool TryParse(string? text, out IReadOnlyList<(double YearsMax, double Penalty)> steps)
    {
        // Blank text succeeds with no steps, which RateAt reads as no penalty; "0" instead yields
        // one zero step.
        steps = Array.Empty<(double, double)>();
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }
        var culture = CultureInfo.InvariantCulture;
        if (!trimmed.Contains(':'))
        {
            if (!double.TryParse(trimmed.TrimEnd('%'), NumberStyles.Float, culture, out var flat)
                || !double.IsFinite(flat) || flat < 0d)
            {
                return false;
            }
            // A flat penalty gets an infinite bound so it applies at every year; a trailing %
            // divides by 100, so "2%" and "0.02" both give 0.02, while a bare "2" stays 2.
            steps = [(double.PositiveInfinity, trimmed.EndsWith('%') ? flat / 100d : flat)];
            return true;
        }
        var parsed = new List<(double YearsMax, double Penalty)>();
        // Commas separate segments just as semicolons do, and parsing uses the invariant culture,
        // so decimals need a point; one malformed segment fails the whole text.
        foreach (var segment in trimmed.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = segment.Split(':', StringSplitOptions.TrimEntries);
            if (pair.Length != 2
                || !double.TryParse(pair[0], NumberStyles.Float, culture, out var years) || !double.IsFinite(years) || years <= 0d
                || !double.TryParse(pair[1].TrimEnd('%'), NumberStyles.Float, culture, out var penalty) || !double.IsFinite(penalty) || penalty < 0d)
            {
                return false;
            }
            parsed.Add((years, pair[1].EndsWith('%') ? penalty / 100d : penalty));
        }
        // Sorting lets the buckets be entered in any order.
        steps = [.. parsed.OrderBy(x => x.YearsMax)];
        return parsed.Count > 0;
    }

    public static double RateAt(string? text, double years)
    {
        if (!TryParse(text, out var steps))
        {
            return 0d;
        }
        foreach (var (yearsMax, penalty) in steps)
        {
            // Example with "2:3%; 5:1%": 1.5 and 2.0 years give 0.03 (bounds are inclusive, with a
            // 1e-9 tolerance), 4 years gives 0.01, and 6 years gives 0 past the last bucket;
            // unparseable text also gives 0.
            if (years <= yearsMax + 1e-9)
            {
                return penalty;
            }
        }
        return 0d;
    }
}
