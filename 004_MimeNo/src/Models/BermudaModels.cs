/*
 * Turns free-text scenario and discount-curve labels into a fixed set of constant keys, and
 * defines the curve point and item override input records. Parsing is lenient: case is ignored
 * and, for most checks, punctuation is stripped. Anything not recognised falls back to Base or
 * RiskFree rather than failing, so unknown text ends up on the default choice.
 */
namespace MimeNo.Models;

public static class BermudaCurveScenarios
{
    public const string Base = "Base";
    public const string InterestDown = "InterestDown";
    public const string InterestUp = "InterestUp";
    public const string StandardApproach = "StandardApproach";

    public static IReadOnlyList<string> All { get; } = [Base, InterestUp, InterestDown, StandardApproach];

    /// <summary>
    /// Only surrounding spaces are removed before the Down/Up checks, so " down " gives
    /// InterestDown. Null, empty and unrecognised text all return Base.
    /// </summary>
    public static string Normalize(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Equals(InterestDown, StringComparison.OrdinalIgnoreCase) || text.Equals("Down", StringComparison.OrdinalIgnoreCase)) return InterestDown;
        if (text.Equals(InterestUp, StringComparison.OrdinalIgnoreCase) || text.Equals("Up", StringComparison.OrdinalIgnoreCase)) return InterestUp;
        // The standard-approach check drops every non-letter, non-digit character, so "S.A." or
        // "Standard-Approach" match here.
        if (IsStandardApproach(text)) return StandardApproach;
        return Base;
    }

    public static bool IsStandardApproach(string? value)
    {
        var normalized = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return normalized.Equals(StandardApproach, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Standard", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("SA", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("StandardApproachCurve", StringComparison.OrdinalIgnoreCase);
    }
}

public static class BermudaLiabilityDiscountCurves
{
    public const string RiskFree = "RiskFree";
    public const string StandardApproach = "StandardApproach";
    public const string DisplayRiskFree = "Risk-free curve";
    public const string DisplayStandardApproach = "Standard approach curve";
    public static IReadOnlyList<string> Choices { get; } =
        [DisplayRiskFree, DisplayStandardApproach];
    /// <summary>
    /// Returns false only for unrecognised text, and still sets value to RiskFree then, so
    /// Normalize cannot tell a failed parse from a real risk-free choice.
    /// </summary>
    public static bool TryParse(string? text, out string value)
    {
        switch (new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant())
        {
            case "RISKFREE":
            case "RISKFREECURVE":
            case "RFR":
            case "BASE":
            // Null input, or input made only of punctuation, strips to the empty string and counts
            // as a successful RiskFree parse.
            case "":
                value = RiskFree;
                return true;
            case "STANDARD":
            case "STANDARDAPPROACH":
            case "STANDARDAPPROACHCURVE":
            case "SA":
                value = StandardApproach;
                return true;
            default:
                value = RiskFree;
                return false;
        }
    }

    public static string Normalize(string? text)
    {
        return TryParse(text, out var value) ? value : RiskFree;
    }

    public static string Display(string? value)
    {
        // The display labels parse back to the same key: "Standard approach curve" strips to
        // STANDARDAPPROACHCURVE and gives StandardApproach, and "Risk-free curve" strips to
        // RISKFREECURVE and gives RiskFree. This lets Choices round-trip through Display.
        return Normalize(value) == StandardApproach ? DisplayStandardApproach : DisplayRiskFree;
    }
}

/// <summary>
/// Scenario is a plain string with no normalisation on set, so callers must pass it through
/// BermudaCurveScenarios.Normalize themselves if they need a canonical key.
/// </summary>
public sealed class BermudaCurvePoint
{
    public string Currency { get; set; } = "USD";
    public string Scenario { get; set; } = BermudaCurveScenarios.Base;
    public double TenorYears { get; set; }
    public double Rate { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class BermudaItemOverrideInput
{
    public string ItemType { get; set; } = "Asset";
    public string ItemId { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public int? BscrRating { get; set; }
    public string EquityCategory { get; set; } = string.Empty;
    public string ConcentrationGroup { get; set; } = string.Empty;
    public bool? RiskMitigating { get; set; }
    public bool? Include { get; set; }
    public string Note { get; set; } = string.Empty;
}
