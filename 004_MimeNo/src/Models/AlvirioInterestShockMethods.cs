namespace MimeNo.Models;

/// <summary>
/// Method selector for generated ALVIRIO interest-rate shock curves.
/// </summary>
public static class AlvirioInterestShockMethods
{
    /// <summary>Solvency II Delegated Regulation 2015/35, Articles 166–167.</summary>
    public const string DelegatedRegulation2015 = "Delegated Regulation 2015/35 Art 166-167";

    /// <summary>EU post-reform methodology label.</summary>
    public const string DelegatedRegulation2026 = "Delegated Regulation 2026/269 (EU post-reform)";

    /// <summary>
    /// Exact matches against these labels are tried before alias matching, case-insensitively.
    /// </summary>
    public static readonly string[] All = { DelegatedRegulation2015, DelegatedRegulation2026 };

    /// <summary>
    /// Normalizes UI/API labels and common aliases to the internal method key. A blank label
    /// yields <see cref="DelegatedRegulation2015"/>; unknown labels return <c>string.Empty</c>.
    /// </summary>
    public static string Normalize(string? value)
    {
        // A blank label deliberately chooses the 2015 method rather than failing.
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return DelegatedRegulation2015;

        foreach (var method in All)
        {
            if (method.Equals(raw, StringComparison.OrdinalIgnoreCase))
                return method;
        }

        var key = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (key is "ORIGINAL" or "DR2015" or "DR201535" or "ART166167" or "STANDARD" or "DEFAULT")
            return DelegatedRegulation2015;
        // The StartsWith branch accepts longer labels that begin with the full regulation name,
        // for example ones carrying a suffix.
        if (key is "REFORM" or "DR2026" or "POSTREFORM" or "EUPOSTREFORM" or "EUREFORM"
            or "DR2026269" or "2026269" or "DELEGATEDREGULATION2026269"
            || key.StartsWith("DELEGATEDREGULATION2026269", StringComparison.Ordinal))
            return DelegatedRegulation2026;
        // An empty result signals an unrecognised label. The settings class holds such text in
        // UnrecognisedMethod.
        return string.Empty;
    }
}
