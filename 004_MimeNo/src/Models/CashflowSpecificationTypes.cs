
namespace MimeNo.Models;

/// <summary>
/// Canonical vocabulary for cashflow ownership. Storage-compatible values are kept for
/// existing packages while values match only their meaning, never their enclosing object.
/// </summary>
public static class CashflowSpecificationTypes
{
    public const string Generated = "Generated";
    public const string ExplicitSchedule = "Explicit schedule";

    /// <summary>
    /// Matching trims and ignores case, so " generated " and "GENERATED" both count as Generated.
    /// </summary>
    public static bool IsGenerated(string? value) => string.Equals(value?.Trim(), Generated, StringComparison.OrdinalIgnoreCase);
    public static bool IsExplicit(string? value) => string.Equals(value?.Trim(), ExplicitSchedule, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or null input defaults to Generated; either known value is returned in its canonical
    /// spelling, and any other text is kept trimmed rather than rejected.
    /// </summary>
    public static string NormalizeOrPreserve(string? value) =>
        string.IsNullOrWhiteSpace(value) || IsGenerated(value) ? Generated
        : IsExplicit(value) ? ExplicitSchedule
        : value.Trim();
}
