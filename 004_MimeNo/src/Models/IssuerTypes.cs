/*
 * Maps free-text issuer labels onto twelve canonical issuer categories and decides which category
 * an asset belongs to. Normalize reduces a label to upper-case letters and digits, then matches it
 * first against the canonical values and then against a synonym table. Resolve takes the asset's
 * declared IssuerType first, then the last two characters of its CIC code, then a government-bond
 * asset class. Predicate helpers group the categories, and DebtType uses them so a public-debt
 * qualification is given only for public issuers on a government-bond or "corporate bond" asset
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// The Solvency II issuer taxonomy that separates claims on governments, central banks,
/// public entities, banks, insurers and other corporates.
/// </summary>
public static class IssuerTypes
{
    /// <summary>
    /// These strings are the stored labels themselves, and IsKnown and the Is* predicates compare
    /// them exactly, so case and punctuation must match.
    /// </summary>
    public const string CentralGovernment = "Central government";
    public const string CentralBank = "Central bank";
    public const string RegionalGovernment = "Regional government";
    public const string LocalAuthority = "Local authority";
    public const string GuaranteedAgency = "Government agency, guaranteed";
    public const string Agency = "Government agency, not guaranteed";
    public const string Mdb = "Multilateral development bank";
    public const string InternationalOrganisation = "International organisation";
    public const string Bank = "Bank";
    public const string Insurer = "Insurer";
    public const string OtherFinancial = "Other financial";
    public const string NonFinancial = "Non-financial corporate";

    /// <summary>
    /// Each constant appears once here. Normalize returns the first entry whose compact form
    /// matches, and IsKnown treats only these strings as valid.
    /// </summary>
    public static readonly string[] Values =
    {
        CentralGovernment, CentralBank, RegionalGovernment, LocalAuthority, GuaranteedAgency,
        Agency, Mdb, InternationalOrganisation, Bank, Insurer, OtherFinancial, NonFinancial
    };

    /// <summary>
    /// Null becomes empty, and every character that is not a letter or digit is dropped before
    /// upper-casing, so "Government agency, guaranteed" becomes "GOVERNMENTAGENCYGUARANTEED".
    /// </summary>
    private static string Compact(string text) =>
        new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Canonicalize common feed, CIC and ALVIRIO C.0030 C0090 source labels.</summary>
    public static string Normalize(string text)
    {
        var raw = (text ?? string.Empty).Trim();
        // Null or whitespace-only input yields empty, not the raw text.
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        var compact = Compact(raw);
        // Canonical labels win over synonyms, so "central-bank" or "CENTRAL BANK" both give
        // "Central bank".
        var exact = Values.FirstOrDefault(v => Compact(v) == compact);
        if (exact != null)
        {
            return exact;
        }

        // Example: " Sovereign " compacts to "SOVEREIGN" and returns "Central government".
        // Unmatched text comes back trimmed but otherwise unchanged, so the result is not always a
        // known type.
        return Synonyms.TryGetValue(compact, out var label) ? label : raw;
    }

    /// <summary>
    /// Null is treated as empty, which is not in Values, so it gives false.
    /// </summary>
    public static bool IsKnown(string? type) => Values.Contains(type ?? string.Empty, StringComparer.Ordinal);

    /// <summary>
    /// Constant patterns compare the exact string, so null or differently cased text is false here
    /// and in the other predicates.
    /// </summary>
    public static bool IsCentral(string type) => type is CentralGovernment or CentralBank;

    public static bool IsSubSovereign(string type) => type is RegionalGovernment or LocalAuthority;

    public static bool IsSupranational(string type) => type is Mdb or InternationalOrganisation;

    public static bool IsAgency(string type) => type is GuaranteedAgency or Agency;

    /// <summary>
    /// Covers only guaranteed agencies; "Government agency, not guaranteed" is not a claim on
    /// central government.
    /// </summary>
    public static bool IsClaimOnCentralGovernment(string type) => IsCentral(type) || type == GuaranteedAgency;

    /// <summary>Any public-sector issuer: central, sub-sovereign, supranational or agency.</summary>
    public static bool IsPublic(string type) => IsCentral(type) || IsSubSovereign(type) || IsSupranational(type) || IsAgency(type);

    /// <summary>
    /// "Non-financial corporate" is neither financial nor public under these predicates.
    /// </summary>
    public static bool IsFinancial(string type) => type is Bank or Insurer or OtherFinancial;

    /// <summary>Only these declared government-bond asset-class concepts may resolve to Central government.</summary>
    public static bool IsGovernmentBondClass(string assetClass)
    {
        var cls = (assetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Matching is case-insensitive after trimming but needs the whole phrase; "Sovereign
        // bonds" does not match.
        return cls is "sovereign bond" or "nominal gilt" or "inflation-linked gilt" or "us treasury" or "us tips";
    }

    /// <summary>
    /// Precedence: explicit type wins; otherwise the CIC categories 12, 13, 14 and 17 (last two characters);
    /// otherwise only the declared government-bond asset-class concept implies Central government.
    /// Ordinary bonds and derivatives therefore remain unclassified unless the feed declares an issuer.
    /// </summary>
    public static (string Type, string Source) Resolve(AssetInput asset)
    {
        // A declared type or a mapped CIC code wins even when the asset class is a government
        // bond.
        var declared = DeclaredWithSource(asset);
        if (declared.Type.Length > 0)
        {
            return declared;
        }

        if (!IsGovernmentBondClass(asset.AssetClass))
        {
            // Both parts are empty, so callers can test either Type or Source for "unclassified".
            return (string.Empty, string.Empty);
        }

        // The source text quotes the asset class exactly as supplied, untrimmed.
        return (CentralGovernment, $"the asset class '{asset.AssetClass}'");
    }

    /// <summary>Feed declaration or unambiguous CIC public-sector code; asset-class concepts are not source evidence.</summary>
    public static (string Type, string Source) DeclaredWithSource(AssetInput asset)
    {
        // IssuerType is not normalized here, so a synonym such as "Sovereign" fails IsKnown and
        // falls through to the CIC check.
        var explicitType = asset.IssuerType;
        if (IsKnown(explicitType))
        {
            return (explicitType, $"IssuerType {explicitType}");
        }

        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // Only the last two characters count: "XL13" gives "13" (Regional government). A
        // one-character code is used whole and matches no case.
        var key = cic.Length >= 2 ? cic[^2..] : cic;
        return key switch
        {
            "12" => (Mdb, "CIC 12 (supranational bond)"),
            "13" => (RegionalGovernment, "CIC 13 (regional government bond)"),
            "14" => (LocalAuthority, "CIC 14 (municipal government bond)"),
            "17" => (CentralBank, "CIC 17 (national central bank)"),
            _ => (string.Empty, string.Empty)
        };
    }

    /// <summary>Whether the asset feed supplied an issuer attribute at all.</summary>
    public static bool IsEntered(AssetInput asset) => IsKnown(asset.IssuerType);

    /// <summary>
    /// The C0070 "type of public debt" qualification for trading-book diversification: claims on
    /// any public issuer (central, regional, local, supranational or agency) on a government-bond
    /// or corporate-bond asset class. Empty when not applicable.
    /// </summary>
    public static string PublicDebtType(AssetInput asset) => DebtType(asset, Resolve(asset).Type);

    /// <summary>The qualification the issuer's OWN record makes, ignoring asset-class inputs.</summary>
    public static string DeclaredPublicDebtType(AssetInput asset) => DebtType(asset, DeclaredWithSource(asset).Type);

    /// <summary>
    /// Returns the issuer type itself as the qualification, or empty.
    /// </summary>
    private static string DebtType(AssetInput asset, string type)
    {
        if (!IsPublic(type))
        {
            return string.Empty;
        }

        // Example: a "Government agency, not guaranteed" issuer on " Corporate Bond " returns that
        // type, while a Bank on any class returns empty because it is not public.
        var cls = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        return IsGovernmentBondClass(cls) || cls == "corporate bond" ? type : string.Empty;
    }

    /// <summary>
    /// Keys must be in compact form (upper-case letters and digits only) with ordinal comparison,
    /// because Normalize looks them up only after Compact.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        ["SOVEREIGN"] = CentralGovernment,
        ["GOVERNMENT"] = CentralGovernment,
        ["CENTRALGOVT"] = CentralGovernment,
        ["NATIONALGOVERNMENT"] = CentralGovernment,
        ["FEDERALGOVERNMENT"] = CentralGovernment,
        ["TREASURY"] = CentralGovernment,
        ["NATIONALCENTRALBANK"] = CentralBank,
        ["REGIONAL"] = RegionalGovernment,
        ["REGIONALAUTHORITY"] = RegionalGovernment,
        ["STATEGOVERNMENT"] = RegionalGovernment,
        ["PROVINCE"] = RegionalGovernment,
        ["PROVINCIAL"] = RegionalGovernment,
        ["PROVINCIALGOVERNMENT"] = RegionalGovernment,
        ["STATE"] = RegionalGovernment,
        ["LAND"] = RegionalGovernment,
        ["CANTON"] = RegionalGovernment,
        ["SUBSOVEREIGN"] = RegionalGovernment,
        ["LOCAL"] = LocalAuthority,
        ["LOCALGOVERNMENT"] = LocalAuthority,
        ["MUNICIPAL"] = LocalAuthority,
        ["MUNICIPALITY"] = LocalAuthority,
        ["CITY"] = LocalAuthority,
        ["GUARANTEEDAGENCY"] = GuaranteedAgency,
        ["GOVERNMENTGUARANTEED"] = GuaranteedAgency,
        ["GOVERNMENTGUARANTEEDAGENCY"] = GuaranteedAgency,
        ["GOVERNMENTAGENCYGUARANTEED"] = GuaranteedAgency,
        ["AGENTOFTHECROWN"] = GuaranteedAgency,
        ["CROWNAGENT"] = GuaranteedAgency,
        ["AGENCY"] = Agency,
        ["GOVERNMENTAGENCY"] = Agency,
        ["GSE"] = Agency,
        ["GOVERNMENTSPONSOREDENTERPRISE"] = Agency,
        ["PUBLICSECTORENTITY"] = Agency,
        ["PSE"] = Agency,
        ["GOVERNMENTAGENCYNOTGUARANTEED"] = Agency,
        ["MDB"] = Mdb,
        ["DEVELOPMENTBANK"] = Mdb,
        ["MULTILATERALDEVELOPMENTBANKS"] = Mdb,
        ["SUPRANATIONAL"] = InternationalOrganisation,
        ["INTERNATIONALORGANIZATION"] = InternationalOrganisation,
        ["SUPRANATIONALORGANISATION"] = InternationalOrganisation,
        ["SUPRANATIONALORGANIZATION"] = InternationalOrganisation,
        ["BANKS"] = Bank,
        ["CREDITINSTITUTION"] = Bank,
        ["FINANCIALBANK"] = Bank,
        ["INSURANCE"] = Insurer,
        ["INSURANCECOMPANY"] = Insurer,
        ["REINSURER"] = Insurer,
        ["INSURERORREINSURER"] = Insurer,
        ["FINANCIAL"] = OtherFinancial,
        ["OTHERFINANCIALINSTITUTION"] = OtherFinancial,
        ["NONBANKFINANCIAL"] = OtherFinancial,
        ["CORPORATE"] = NonFinancial,
        ["NONFINANCIAL"] = NonFinancial,
        ["INDUSTRIAL"] = NonFinancial,
        ["CORPORATENONFINANCIAL"] = NonFinancial
    };
}
