using System.Globalization;

namespace MimeNo.Services;

/// <summary>Tenor-grid helpers shared by the curve data workbooks: which numeric headers are
/// maturity columns, and reading the per-point values onto a known tenor grid. Reading is
/// always by header and never by column position.</summary>
internal static class CurveGrid
{
    /// <summary>«5Y», «2.5Y», «0.5Y» → maturity in years; rejects non-finite values and
    /// non-positive ones (zero only when allowed).</summary>
    internal static bool TryTenor(string? header, out double tenor, bool allowZero = false)
    {
        tenor = 0;
        string text = (header ?? string.Empty).Replace(" ", string.Empty);
        // A header must have at least one character before a trailing Y or y. "Y" alone, and month
        // headers such as "6M", are rejected.
        if (text.Length <= 1 || (text[^1] != 'Y' && text[^1] != 'y')) return false;
        string magnitude = text[..^1];
        return double.TryParse(magnitude, NumberStyles.Float, CultureInfo.InvariantCulture, out tenor)
               && double.IsFinite(tenor) && (tenor > 0 || (allowZero && tenor == 0));
    }

    /// <summary>
    /// Rounding to 10 places gives stable header text: 2.5 → "2.5Y", 0.1+0.2 → "0.3Y".
    /// </summary>
    internal static string Header(double tenor) =>
        Math.Round(tenor, 10).ToString("0.##########", CultureInfo.InvariantCulture) + "Y";

    /// <summary>
    /// Tenors are compared after rounding to 10 places, so 0.30000000000000004 and 0.3 count as
    /// duplicates.
    /// </summary>
    internal static bool Unique(IEnumerable<double> tenors)
    {
        List<double> list = tenors.Select(t => Math.Round(t, 10)).ToList();
        return list.Distinct().Count() == list.Count;
    }

    /// <summary>All numeric headers that are tenors, as (column, years), ascending.</summary>
    internal static List<(int Column, double Tenor)> Columns(Dictionary<string, int> headers, bool allowZero = false) =>
        headers.Select(h => TryTenor(h.Key, out double t, allowZero) ? (h.Value, t) : (0, 0))
            .Where(x => x.Item1 > 0)
            .OrderBy(x => x.Item2).ToList();

    /// <summary>The finite positive tenors, de-duplicated and ascending.</summary>
    internal static List<double> Tenors(IEnumerable<double> tenors, bool allowZero = false) =>
        tenors.Where(t => double.IsFinite(t) && (t > 0 || (allowZero && t == 0))).Select(t => Math.Round(t, 10)).Distinct()
            .OrderBy(t => t).ToList();

    /// <summary>Values of an ordered tenor set on a known tenor grid, in grid order
    /// (null where a tenor has no value) — the regime workbook anchors every curve on one
    /// shared tenor grid, so reading is by tenor, never by position.</summary>
    internal static object?[] Values(IReadOnlyList<double> tenors, IEnumerable<(double Tenor, double Value)> points)
    {
        // Points are keyed by tenor rounded to 10 places, and for a repeated tenor the last value
        // wins. The grid tenors themselves are looked up unrounded, so they should already come
        // from Tenors or be rounded the same way.
        var byTenor = points.GroupBy(p => Math.Round(p.Tenor, 10)).ToDictionary(g => g.Key, g => g.Last().Value);
        return tenors.Select(t => byTenor.TryGetValue(t, out double v) ? (object?)v : null).ToArray();
    }
}
