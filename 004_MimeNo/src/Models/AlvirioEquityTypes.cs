/*
 * Maps free-text equity-type labels onto fixed canonical strings and picks the type that applies
 * to an asset. Resolve uses the asset's own label when it is recognised and otherwise falls back
 * to ListingDefault, which derives Type 1 or Type 2 from the alternative-ILS flag and the CIC
 * code. InTypeOneLeg then sorts a resolved type into the Type 1 leg or out of it.
 */
namespace MimeNo.Models;

public static class AlvirioEquityTypes
{
    public const string Automatic = "Automatic (from CIC)";
    public const string Type1 = "Type 1";
    public const string Type2 = "Type 2";
    public const string StrategicParticipation = "Strategic participation";
    public const string QualifyingInfrastructure = "Qualifying infrastructure";
    public const string InfrastructureCorporate = "Infrastructure corporate";
    public const string LongTermEquity = "Long-term equity";

    public static readonly string[] All =
    {
        Type1,
        Type2,
        StrategicParticipation,
        QualifyingInfrastructure,
        InfrastructureCorporate,
        LongTermEquity
    };

    public static readonly string[] Choices =
    {
        Automatic,
        Type1,
        Type2,
        StrategicParticipation,
        QualifyingInfrastructure,
        InfrastructureCorporate,
        LongTermEquity
    };

    /// <summary>CIC category codes that default to Type 2 equity.</summary>
    public static readonly string[] Type2CicCodes = { "39", "46", "47" };

    /// <summary>
    /// The label is compacted before matching, so "Type-1 equity" becomes "TYPE1EQUITY" and maps to
    /// Type1.
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = string.Empty;
        var key = Compact(value);
        // A blank or "automatic" label counts as a valid request for the default, so the method
        // returns true with an empty result. An unknown label also leaves the result empty but
        // returns false. Normalize treats both cases as empty.
        if (key.Length == 0 || key is "AUTOMATIC" or "AUTO" or "AUTOMATICFROMCIC" or "DEFAULT")
            return true;

        normalized = key switch
        {
            "TYPE1" or "TYPE1EQUITY" or "1" => Type1,
            "TYPE2" or "TYPE2EQUITY" or "2" => Type2,
            "STRATEGIC" or "STRATEGICPARTICIPATION" or "STRATEGICPARTICIPATIONS" => StrategicParticipation,
            "INFRASTRUCTURE" or "QUALIFYINGINFRASTRUCTURE" or "QUALIFYINGINFRASTRUCTUREEQUITY"
                => QualifyingInfrastructure,
            "INFRASTRUCTURECORPORATE" or "INFRASTRUCTURECORPORATES" or "QUALIFYINGINFRASTRUCTURECORPORATE"
                => InfrastructureCorporate,
            "LONGTERMEQUITY" or "LTE" or "LONGTERM" => LongTermEquity,
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    public static string Normalize(string? value)
        => TryNormalize(value, out var normalized) ? normalized : string.Empty;

    /// <summary>
    /// Default equity type derived from the asset's CIC code when no explicit type is set.
    /// </summary>
    public static string ListingDefault(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.IsAlternativeIls)
            return Type2;
        var key = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // A four-character key starting with XL or XT is Type 2 outright. Any other four-character
        // key drops its first two characters, so "DE39" becomes "39" and matches Type2CicCodes,
        // while "DE31" becomes "31" and falls to Type1. A two-character "39" is matched unchanged.
        if (key.Length == 4 && (key.StartsWith("XL", StringComparison.Ordinal) || key.StartsWith("XT", StringComparison.Ordinal)))
            return Type2;
        if (key.Length == 4)
            key = key[2..];
        return Type2CicCodes.Contains(key, StringComparer.OrdinalIgnoreCase)
            ? Type2
            : Type1;
    }

    public static string Resolve(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // An unrecognised or "automatic" label normalises to empty, so the asset gets the
        // CIC-based default.
        var explicitOverride = Normalize(asset.AlvirioEquityType);
        return explicitOverride.Length > 0 ? explicitOverride : ListingDefault(asset);
    }

    public static bool InTypeOneLeg(string resolved, string listingDefault)
    {
        if (resolved == Type1)
            return true;
        if (resolved == Type2)
            return false;
        // Both infrastructure types are kept out of the Type 1 leg. Strategic participation,
        // long-term equity and an empty or unknown value follow the listing default instead.
        if (resolved is QualifyingInfrastructure or InfrastructureCorporate)
            return false;
        return listingDefault == Type1;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so spacing, hyphens and case never affect
    /// a match.
    /// </summary>
    private static string Compact(string? value)
        => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
