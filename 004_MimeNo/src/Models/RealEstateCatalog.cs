namespace MimeNo.Models;

/// <summary>
/// The closed catalogues behind the real-estate asset attributes — property type and use,
/// mortgage borrower, occupancy and insurance, and securitisation guarantee — with their
/// synonym tables and the access helpers that read them off an asset.
/// </summary>
public static class RealEstateCatalog
{
    public const string Residential = "Residential";
    public const string Commercial = "Commercial";
    public const string Industrial = "Industrial";
    public const string Land = "Land";
    public const string OtherProperty = "Other";

    /// <summary>Held for investment or own use (PropertyUse).</summary>
    public const string Investment = "Investment";
    /// <summary>
    /// The stored value contains a space; matching goes through Compact, so "own-use" and "OWN USE"
    /// both find it.
    /// </summary>
    public const string OwnUse = "Own use";

    public static readonly string[] PropertyTypes = [Residential, Commercial, Industrial, Land, OtherProperty];
    public static readonly string[] PropertyUses = [Investment, OwnUse];

    /// <summary>Borrower category (MortgageBorrower).</summary>
    public const string Prime = "Prime";
    public const string NearPrime = "Near-prime";
    public const string SubPrime = "Sub-prime";

    /// <summary>Occupancy (MortgageOccupancy).</summary>
    public const string OwnerOccupied = "Owner-occupied";
    public const string BuyToLet = "Buy-to-let";

    /// <summary>Mortgage insurance (MortgageInsurance).</summary>
    public const string NoInsurance = "None";
    /// <summary>
    /// NoInsurance and NoGuarantee share the text "None"; each is looked up only in its own table.
    /// </summary>
    public const string GovernmentInsurance = "Government";
    public const string PrivateInsurance = "Private";

    /// <summary>Securitisation guarantee (SecuritisationGuarantee).</summary>
    public const string NoGuarantee = "None";
    public const string GovernmentAgency = "Government agency";
    public const string Gse = "Government-sponsored enterprise";

    public static readonly string[] MortgageBorrowers = [Prime, NearPrime, SubPrime];
    public static readonly string[] MortgageOccupancies = [OwnerOccupied, BuyToLet];
    public static readonly string[] MortgageInsurances = [NoInsurance, GovernmentInsurance, PrivateInsurance];
    public static readonly string[] SecuritisationGuarantees = [NoGuarantee, GovernmentAgency, Gse];

    /// <summary>Canonical-value lookup: compacted value / synonym → canonical value.</summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        ["RESIDENTIAL"] = Residential,
        ["RESIDENTIALPROPERTY"] = Residential,
        ["HOUSING"] = Residential,
        ["MULTIFAMILY"] = Residential,
        ["APARTMENTS"] = Residential,
        ["COMMERCIAL"] = Commercial,
        ["COMMERCIALPROPERTY"] = Commercial,
        ["OFFICE"] = Commercial,
        ["OFFICES"] = Commercial,
        ["RETAIL"] = Commercial,
        ["OFFICEANDCOMMERCIAL"] = Commercial,
        ["INDUSTRIAL"] = Industrial,
        ["LOGISTICS"] = Industrial,
        ["WAREHOUSE"] = Industrial,
        ["INDUSTRIALLOGISTICS"] = Industrial,
        ["LAND"] = Land,
        ["FARMLAND"] = Land,
        ["DEVELOPMENTLAND"] = Land,
        ["AGRICULTURALLAND"] = Land,
        ["TIMBERLAND"] = Land,
        ["OTHER"] = OtherProperty,
        ["OTHERPROPERTY"] = OtherProperty,
    };

    /// <summary>
    /// "OWNEROCCUPIED" means own use here but owner-occupied in OccupancySynonyms; each normaliser
    /// reads only its own table.
    /// </summary>
    private static readonly Dictionary<string, string> UseSynonyms = new(StringComparer.Ordinal)
    {
        ["INVESTMENT"] = Investment,
        ["INVESTMENTPROPERTY"] = Investment,
        ["HELDFORINVESTMENT"] = Investment,
        ["OWNUSE"] = OwnUse,
        ["OWNERUSE"] = OwnUse,
        ["OWNEROCCUPIED"] = OwnUse,
        ["COMPANYOCCUPIED"] = OwnUse,
        ["HEADOFFICE"] = OwnUse,
    };

    private static readonly Dictionary<string, string> BorrowerSynonyms = new(StringComparer.Ordinal)
    {
        ["PRIME"] = Prime,
        ["NEARPRIME"] = NearPrime,
        ["ALTA"] = NearPrime,
        ["SUBPRIME"] = SubPrime,
        ["NONPRIME"] = SubPrime,
    };

    private static readonly Dictionary<string, string> OccupancySynonyms = new(StringComparer.Ordinal)
    {
        ["OWNEROCCUPIED"] = OwnerOccupied,
        ["OWNEROCCUPIER"] = OwnerOccupied,
        ["BUYTOLET"] = BuyToLet,
        ["BTL"] = BuyToLet,
        ["INVESTOR"] = BuyToLet,
        ["LET"] = BuyToLet,
    };

    private static readonly Dictionary<string, string> InsuranceSynonyms = new(StringComparer.Ordinal)
    {
        ["NONE"] = NoInsurance,
        ["NO"] = NoInsurance,
        ["UNINSURED"] = NoInsurance,
        ["GOVERNMENT"] = GovernmentInsurance,
        ["GOVERNMENTINSURED"] = GovernmentInsurance,
        ["GOVERNMENTGUARANTEED"] = GovernmentInsurance,
        ["CMHC"] = GovernmentInsurance,
        ["NHA"] = GovernmentInsurance,
        ["FHA"] = GovernmentInsurance,
        ["VA"] = GovernmentInsurance,
        ["PRIVATE"] = PrivateInsurance,
        ["PMI"] = PrivateInsurance,
        ["PRIVATEMORTGAGEINSURANCE"] = PrivateInsurance,
    };

    private static readonly Dictionary<string, string> GuaranteeSynonyms = new(StringComparer.Ordinal)
    {
        ["NONE"] = NoGuarantee,
        ["NO"] = NoGuarantee,
        ["NONAGENCY"] = NoGuarantee,
        ["GOVERNMENTAGENCY"] = GovernmentAgency,
        ["GOVERNMENT"] = GovernmentAgency,
        ["GNMA"] = GovernmentAgency,
        ["GINNIEMAE"] = GovernmentAgency,
        ["NHA"] = GovernmentAgency,
        ["NHAMBS"] = GovernmentAgency,
        ["CMHC"] = GovernmentAgency,
        ["GOVERNMENTSPONSOREDENTERPRISE"] = Gse,
        ["GSE"] = Gse,
        ["FNMA"] = Gse,
        ["FANNIEMAE"] = Gse,
        ["FHLMC"] = Gse,
        ["FREDDIEMAC"] = Gse,
        ["UMBS"] = Gse,
    };

    /// <summary>
    /// Everything but letters and digits is dropped, so "Buy-to-let", "buy to let" and "BUYTOLET"
    /// all become "BUYTOLET".
    /// </summary>
    private static string Compact(string? text) =>
        new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Map a free-text value onto this catalogue: empty stays empty, a catalogued value or a
    /// synonym becomes its canonical spelling, and anything else is kept verbatim (trimmed).
    /// </summary>
    private static string Normalize(IReadOnlyList<string> values, Dictionary<string, string> synonyms, string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;
        var compact = Compact(trimmed);
        // The catalogue is tried before the synonyms, so a catalogued spelling always returns
        // itself. Unmatched text comes back trimmed but not upper-cased, so it stays outside the
        // catalogue.
        return values.FirstOrDefault(v => Compact(v) == compact)
               ?? (synonyms.TryGetValue(compact, out var canonical) ? canonical : trimmed);
    }

    public static string NormalizePropertyType(string? text) => Normalize(PropertyTypes, Synonyms, text);
    public static string NormalizePropertyUse(string? text) => Normalize(PropertyUses, UseSynonyms, text);
    public static string NormalizeMortgageBorrower(string? text) => Normalize(MortgageBorrowers, BorrowerSynonyms, text);
    public static string NormalizeMortgageOccupancy(string? text) => Normalize(MortgageOccupancies, OccupancySynonyms, text);
    public static string NormalizeMortgageInsurance(string? text) => Normalize(MortgageInsurances, InsuranceSynonyms, text);
    public static string NormalizeSecuritisationGuarantee(string? text) => Normalize(SecuritisationGuarantees, GuaranteeSynonyms, text);

    /// <summary>
    /// Map an input free-text <paramref name="assetClass"/> onto the asset-class vocabulary:
    /// direct-property spellings fold to <c>Property</c>; anything else passes through unchanged.
    /// </summary>
    public static string NormalizeAllocationClass(string? assetClass)
    {
        var compact = Compact(assetClass);
        // Only these compacted spellings become "Property"; "Property" itself passes through
        // unchanged.
        return compact is "REALESTATE" or "DIRECTREALESTATE" or "REALESTATEDIRECT" or "DIRECTPROPERTY" or "PROPERTIES" or "PHYSICALREALESTATE"
            ? "Property"
            : assetClass!;
    }

    /// <summary>The last two characters of the asset's CIC, or the whole code when shorter.</summary>
    private static string Cic(AssetInput asset)
    {
        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // Only the last two characters (the category) are compared, so "XL92" and "92" both give
        // "92".
        return cic.Length >= 2 ? cic[^2..] : cic;
    }

    private static bool IsPropertyClass(AssetInput asset) =>
        (asset.AssetClass ?? string.Empty).Trim().Equals("Property", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The property type as presented, with its provenance: the row's catalogued type wins, else a
    /// property-class asset with CIC 92 counts as residential.
    /// </summary>
    public static (string Value, string Evidence) PropertyTypeOf(AssetInput asset)
    {
        var typed = asset.PropertyType;
        // Only an exact catalogued spelling counts here; free text is expected to have gone
        // through NormalizePropertyType first.
        if (PropertyTypes.Contains(typed)) return (typed, $"PropertyType {typed}");
        // CIC 92 decides only for property-class rows, and only when no catalogued type is
        // present.
        if (IsPropertyClass(asset) && Cic(asset) == "92") return (Residential, "CIC 92 (residential property)");
        return (string.Empty, string.Empty);
    }

    /// <summary>True/false for residential / not, CIC 92 ⇒ residential; null = undetermined (no input).</summary>
    public static bool? IsResidential(AssetInput asset)
    {
        var (value, _) = PropertyTypeOf(asset);
        // An empty type means undetermined; any other catalogued type means not residential.
        return value.Length == 0 ? null : value == Residential;
    }

    /// <summary>
    /// True/false for own-use / investment, with its provenance; null when undetermined.
    /// </summary>
    public static (bool? Value, string Evidence) OwnUseOf(AssetInput asset)
    {
        // An explicit PropertyUse beats the CIC, so an investment row with CIC 93 still reports
        // false.
        if (asset.PropertyUse == OwnUse) return (true, $"PropertyUse {OwnUse}");
        if (asset.PropertyUse == Investment) return (false, $"PropertyUse {Investment}");
        var cic = Cic(asset);
        // CIC 93 or 95 marks own use; no CIC code ever yields false here.
        if (IsPropertyClass(asset) && cic is "93" or "95") return (true, $"CIC {cic} (held for own use)");
        return (null, string.Empty);
    }

    /// <summary>The row's mortgage-insurance value, canonicalised ("" when uncatalogued).</summary>
    public static string MortgageInsuranceOf(AssetInput asset) =>
        MortgageInsurances.Contains(asset.MortgageInsurance) ? asset.MortgageInsurance : string.Empty;

    /// <summary>True when the row says the loan carries government mortgage insurance.</summary>
    public static bool IsGovernmentInsured(AssetInput asset) => asset.MortgageInsurance == GovernmentInsurance;

    /// <summary>
    /// The claim's guarantee class with its provenance. When none is catalogued, Ginnie Mae or
    /// NHA MBS in the name, issuer or issuer group marks a government-agency guarantee.
    /// </summary>
    public static (string Value, string Evidence) GuaranteeOf(AssetInput asset)
    {
        var typed = asset.SecuritisationGuarantee;
        // An explicit "None" stops the name scan, so a row marked unguaranteed is never upgraded
        // from its issuer name.
        if (typed == NoGuarantee) return (string.Empty, $"SecuritisationGuarantee {NoGuarantee}");
        if (typed == GovernmentAgency || typed == Gse) return (typed, $"SecuritisationGuarantee {typed}");
        // The padding spaces and the lookarounds in Word let "GNMA" match only as a whole token,
        // so "XGNMA2" does not count.
        var name = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} ".ToUpperInvariant();
        bool Word(string w) => System.Text.RegularExpressions.Regex.IsMatch(
            name, @"(?<![A-Z0-9])" + System.Text.RegularExpressions.Regex.Escape(w) + @"(?![A-Z0-9])");
        if (Word("GNMA") || name.Contains("GINNIE MAE", StringComparison.Ordinal) || name.Contains("GOVERNMENT NATIONAL MORTGAGE", StringComparison.Ordinal))
            return (GovernmentAgency, "Ginnie Mae in the name or issuer");
        if (Word("NHA MBS") || name.Contains("NHA-MBS", StringComparison.Ordinal) || name.Contains("NHA MORTGAGE-BACKED", StringComparison.Ordinal))
            return (GovernmentAgency, "NHA MBS in the name");
        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// The guarantor's country, or empty. A known issuer country wins; otherwise the currency
    /// stands in for it — USD → United States of America, CAD → Canada. Other currencies give empty.
    /// </summary>
    public static string GuarantorCountry(AssetInput asset)
    {
        // A recognised issuer country beats the currency fallback.
        if (asset.IssuerCountry.Length > 0 && Countries.IsKnown(asset.IssuerCountry)) return asset.IssuerCountry;
        return (asset.Currency ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "USD" => "United States of America",
            "CAD" => "Canada",
            _ => string.Empty,
        };
    }
}
