/*
 * Holds a volatility curve as tenor-sorted points parsed from text. It reads the curve with flat
 * extrapolation at both ends and linear interpolation between points. The text is either one
 * number, giving a flat curve, or tenor:value pairs separated by ';' or '|'. Any value may end in
 * '%'.
 */
using System.Globalization;
namespace MimeNo.Engine;
public sealed class VolatilityTermStructure
{
    private static readonly char[] SplitCharacters = [';', '|'];
    private readonly (double Tenor, double Value)[] _points;
    private VolatilityTermStructure((double Tenor, double Value)[] points) => _points = points;
    public static VolatilityTermStructure Empty { get; } = new VolatilityTermStructure([]);
    public bool IsEmpty => _points.Length == 0;
    /// <summary>
    /// Blank text succeeds with Empty; any malformed, negative or non-finite entry fails the whole
    /// parse.
    /// </summary>
    public static bool TryParse(string? text, out VolatilityTermStructure result)
    {
        result = Empty;
        var raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0) return true;
        var parsed = new List<(double Tenor, double Value)>();
        if (!raw.Contains(':'))
        {
            // A single number becomes one point at tenor 0, which At then returns for every tenor.
            if (!TryNumber(raw, out var scalar) || scalar < 0) return false;
            parsed.Add((0, scalar));
        }
        else
        {
            foreach (var item in raw.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = item.Split(':', StringSplitOptions.TrimEntries);
                if (pair.Length != 2 || !TryNumber(pair[0], out var tenor) || !TryNumber(pair[1], out var volatility) || tenor < 0 || volatility < 0) return false;
                parsed.Add((tenor, volatility));
            }
            if (parsed.Count == 0) return false;
        }
        result = new VolatilityTermStructure([.. parsed.OrderBy(x => x.Tenor)]);
        return true;
    }
    /// <summary>
    /// Any parse failure is turned into Empty rather than reported.
    /// </summary>
    public static VolatilityTermStructure Parse(string? text) => TryParse(text, out var results) ? results : Empty;
    public double At(double tenorYears)
    {
        if (_points.Length == 0) return 0;
        // With "1:20%;5:30%", 0.5 years gives 0.20, 3 years gives 0.25 and 10 years gives 0.30.
        if (tenorYears <= _points[0].Tenor) return _points[0].Value;
        if (tenorYears >= _points[^1].Tenor) return _points[^1].Value;
        for (var i = 1; i < _points.Length; i++)
        {
            if (tenorYears <= _points[i].Tenor)
            {
                var lower = _points[i - 1];
                var upper = _points[i];
                var span = upper.Tenor - lower.Tenor;
                return span <= 1e-12 ? upper.Value : lower.Value + ((tenorYears - lower.Tenor) / span) * (upper.Value - lower.Value);
            }
        }
        return _points[^1].Value;
    }
    private static bool TryNumber(string text, out double value)
    {
        var clean = text.Trim();
        // A trailing '%' divides by 100, so "20%" equals "0.2"; numbers are read in the invariant
        // culture.
        var percent = clean.EndsWith('%');
        if (percent) clean = clean[..^1].Trim();
        if (!double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value)) return false;
        if (percent) value /= 100.0;
        return true;
    }
}
