namespace MimeNo.Models;

/// <summary>The two admissible slack-formula constructions (FINMA 2025).</summary>
public static class VolatilityAdjustmentFormulaModes
{
    public const string Legacy65 = "Legacy65";
    public const string Reform85Cssr = "Reform85Cssr";

    public static readonly IReadOnlyList<string> All = [Legacy65, Reform85Cssr];

    /// <summary>
    /// Values are trimmed and compared ignoring case. Null counts as empty and is unsupported.
    /// </summary>
    public static bool IsSupported(string? value)
        => All.Contains((value ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);
}

/// <summary>The two scenario-VA treatments (FINMA 2025): Static shocks reuse the t=0 VA; DynamicT0Market re-derive it at the shocked market.</summary>
public static class VolatilityAdjustmentScenarioModes
{
    public const string Static = "Static";
    public const string DynamicT0Market = "DynamicT0Market";

    public static readonly IReadOnlyList<string> All = [Static, DynamicT0Market];

    /// <summary>
    /// This uses the same trim and case-insensitive rule as the formula modes.
    /// </summary>
    public static bool IsSupported(string? value)
        => All.Contains((value ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);
}
