/*
 * Parses workbook settings, stored as raw strings under exact case-sensitive keys, into text,
 * numbers, whole numbers and number lists. Missing or malformed values raise InputException unless
 * a fallback is given. The properties at the end read fixed keys through these parsers on every
 * access.
 */
using System.Globalization;
using System.Linq;

namespace MimeNo.Bratedor;

/// <summary>Typed access to the workbook settings/config layout, including optional and list-valued rows.</summary>
public sealed class Settings
{
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    public string Text(string key, string? fallback = null) { if (!Values.TryGetValue(key, out string? found) || found.Length <= 0) return fallback ?? throw new InputException($"Settings: missing value for {key}."); return found; }
    /// <summary>
    /// Values parse in invariant culture, so a comma decimal separator or a percent sign fails, and
    /// infinities and NaN are rejected.
    /// </summary>
    public double Number(string key, double? fallback = null) { if (!Values.TryGetValue(key, out string? raw) || raw.Length == 0) { if (fallback is not null) return fallback.Value; throw new InputException($"Settings: missing numeric value for {key}."); } if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || !double.IsFinite(parsed)) throw new InputException($"Settings: {key} must be a finite number (decimal rates, not percentage text)."); return parsed; }
    /// <summary>
    /// Integer reuses Number, so 12.0 passes as 12, while 12.5 or -1 throws.
    /// </summary>
    public int Integer(string key, int? fallback = null) { double value = Number(key, fallback); if (value != Math.Truncate(value) || value < 0 || value > int.MaxValue) throw new InputException($"Settings: {key} must be a nonnegative whole number."); return (int)value; }
    public double? Optional(string key) => Values.TryGetValue(key, out string? raw) && raw != "" ? Number(key) : null;
    /// <summary>
    /// Each comma-separated item is trimmed, and an empty item, such as one left by a trailing
    /// comma, makes the whole list fail.
    /// </summary>
    public double[] List(string key) => Text(key).Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed) ? parsed : throw new InputException($"Settings: {key} must contain comma-separated numbers.")).ToArray();

    public string Mode => Text("liability_mode"); public int Horizon => Integer("horizon_months"); public double Initial => Number("initial_assets"); public string Currency => Text("base_currency"); public double Tolerance => Number("constraint_tolerance", 1e-5);
}
