using System.Globalization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Parses tenor lists and renders a list of maturities back in a short form
/// such as `1-15, 20, 25`.
/// </summary>
/// <remarks>
/// Items are separated by commas, semicolons or spaces and may end in Y. A
/// whole number range is written with a hyphen, start and end inclusive; any
/// other item holding a hyphen after its first character is rejected.
/// Tenors are kept unique and ascending.
/// </remarks>
public static class DltTenors
{
    public static SortedSet<double> Parse(string? text)
    {
        var set = new SortedSet<double>();
        foreach (var raw in (text ?? string.Empty).Split(new[] { ',', ';', ' ' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string item = raw.Trim().TrimEnd('Y', 'y');
            // The search starts at index 1, so a leading minus sign is not read as a range and the
            // negative value is rejected below.
            int hyphen = item.IndexOf('-', 1);
            if (hyphen > 0)
            {
                // Only a range of whole years is a range; anything else with a
                // hyphen is an error like any other bad entry.
                if (!int.TryParse(item[..hyphen], NumberStyles.None, CultureInfo.InvariantCulture, out int from)
                    || !int.TryParse(item[(hyphen + 1)..].TrimEnd('Y', 'y'), NumberStyles.None,
                           CultureInfo.InvariantCulture, out int to)
                    || from < 1 || to < from)
                    throw new FormatException($"'{raw.Trim()}' is not a range of years (such as 1-15).");
                for (int y = from; y <= to; y++) set.Add(y);
                continue;
            }
            if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                || !double.IsFinite(v) || v <= 0)
                throw new FormatException($"'{raw.Trim()}' is not a maturity in years.");
            set.Add(v);
        }
        return set;
    }

    public static string Format(IEnumerable<double> maturities)
    {
        var sorted = maturities.Distinct().OrderBy(x => x).ToList();
        var parts = new List<string>();
        for (int i = 0; i < sorted.Count; i++)
        {
            double a = sorted[i];
            double b = a;
            // Only whole-year runs are merged; 0.5 and 1.5 stay apart even though they are one
            // year apart.
            while (IsWhole(b) && i + 1 < sorted.Count && Math.Abs(sorted[i + 1] - b - 1.0) < 1e-9)
                b = sorted[++i];
            // A run of three or more years becomes a range, a run of two is written as a pair, so
            // 1, 2 stays "1, 2" and 1, 2, 3 becomes "1-3".
            parts.Add(b > a + 1.5 ? $"{a.ToString("0", CultureInfo.InvariantCulture)}-{b.ToString("0", CultureInfo.InvariantCulture)}"
                : b > a ? $"{a.ToString("0.##", CultureInfo.InvariantCulture)}, {b.ToString("0.##", CultureInfo.InvariantCulture)}"
                : a.ToString("0.##", CultureInfo.InvariantCulture));
        }
        return string.Join(", ", parts);
    }

    private static bool IsWhole(double x) => Math.Abs(x - Math.Round(x)) < 1e-9;
}
