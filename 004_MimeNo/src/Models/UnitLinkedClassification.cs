namespace MimeNo.Models;

/// <summary>
/// FINMA Insurance CALC sheet 'unit-linked exclusions' (Reform 2025): the 2025 Standard Model
/// excludes unit-linked obligation BEL rows and their backing ASSETS/DERIVATIVES/RECEIVABLE rows from
/// the TWO-date VaR-var/TVaR enumeration (Distributions!EK(A)) and from VaR_Shock_Value>0,
/// with symmetric treatment — excluded from both sides; the SOLVENCY EVALUATION is unchanged. This
/// helper centralizes the classification the worksheet, the RTK/RAK derivation and compare all share.
/// </summary>
public static class UnitLinkedClassification
{
    /// <summary>
    /// Index-linked counts only on the liability side. AssetMarkers deliberately leaves it out, so
    /// an index-linked asset is not excluded by name.
    /// </summary>
    private static readonly string[] LiabilityMarkers = ["unit-linked", "unit linked", "index-linked", "index linked", "policyholder-linked", "policyholder linked", "separate account"];
    private static readonly string[] AssetMarkers = ["unit-linked", "unit linked", "policyholder-linked", "policyholder linked", "separate account"];
    /// <summary>
    /// These are plain substring tests, so "excl" also matches "excluded" and "exclusive". Any text
    /// that holds both a marker and one of these is treated as a carve-out.
    /// </summary>
    private static readonly string[] Exclusions = ["excl", "non-unit", "non unit", "other than"];

    /// <summary>Text names a unit-linked obligation (substring markers: Unit-linked/Index-linked/Policyholder-linked/'separate account').</summary>
    public static bool ContainsMarker(string? text) => ContainsAny(text, LiabilityMarkers);

    /// <summary>Text explicitly carves the linked trigger out ('excl. unit-linked', 'non-unit-linked'),
    /// so the marker is NOT a classification even when present.</summary>
    public static bool DescribesExclusion(string? text) => ContainsMarker(text) && ContainsAny(text, Exclusions);

    /// <summary>A liability row is unit-linked when its class or name carries a unit-linked marker
    /// and is not an explicit exclusion ('unit-linked excl. ...' stays insurance branch risk).</summary>
    public static bool IsUnitLinkedText(params string?[] texts) => IsLinkedText(LiabilityMarkers, texts);

    /// <summary>The typed archetype is authoritative; the raw class/name remains a CashflowClass
    /// compatibility fallback, not a user-entered product classifier.</summary>
    public static bool IsUnitLinkedLiability(LiabilityInput? liability)
    {
        if (liability is null) return false;
        // A trimmed archetype of "Unit-linked business", in any case, decides the matter before
        // the class or name is looked at. That means a name carve-out cannot override it.
        if (string.Equals(liability.InsuranceTerms?.ProductArchetype?.Trim(),
                "Unit-linked business", StringComparison.OrdinalIgnoreCase))
            return true;
        return IsUnitLinkedText(liability.LiabilityClass, liability.Name);
    }

    /// <summary>Holder-side classification: a backing separate-account/unit-linked asset or derivative, with the same exclusion guard.</summary>
    public static bool IsUnitLinkedAsset(string? name, string? assetClass) => IsLinkedText(AssetMarkers, name, assetClass);

    /// <summary>Id set of the model's unit-linked PNL-carrying obligation rows, resolved through
    /// <see cref="IsUnitLinkedLiability"/>.</summary>
    public static HashSet<string> UnitLinkedLiabilityIds(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (LiabilityInput row in run.Liabilities)
            if (!string.IsNullOrWhiteSpace(row.Id) && IsUnitLinkedLiability(row))
                ids.Add(row.Id.Trim());
        return ids;
    }

    private static bool IsLinkedText(string[] markers, params string?[] texts)
    {
        // A null or empty texts array means nothing is linked. The params call passes an array
        // even for null arguments.
        if (texts is null || texts.Length == 0) return false;
        // An explicit carve-out in any text disqualifies the row outright:
        // 'unit-linked excl. Bonus' stays insurance risk.
        foreach (string? text in texts)
            if (ContainsAny(text, markers) && ContainsAny(text, Exclusions)) return false;
        foreach (string? text in texts)
            if (ContainsAny(text, markers)) return true;
        return false;
    }

    private static bool ContainsAny(string? text, string[] values)
    {
        // Null, empty or whitespace-only text never matches.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (string value in values)
            if (text.Contains(value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
