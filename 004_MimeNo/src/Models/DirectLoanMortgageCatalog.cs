/*
 * Holds the fixed vocabularies for direct loans and mortgages (subtypes, CIC codes, repayment and
 * collateral types, seniorities and recourse) and maps free-text entries onto them. Matching runs
 * through CompactKey, which drops everything but letters and digits and upper-cases the rest, so
 * entries that differ only in punctuation, spacing or case meet the same catalogue entry. A raw
 * subtype should pass through NormalizeSubType before it reaches DefaultSeniority, DefaultCicCode,
 * DefaultCollateralType, IsRealEstateSecured or IsCommittedFacility, because those compare against
 * the exact catalogue spelling, upper-cased. ResolvedSeniority and DefaultRecoveryRate then turn a
 * seniority into a default recovery rate.
 */
namespace MimeNo.Models;

public static class DirectLoanMortgageCatalog
{
    /// <summary>
    /// The seniority and recourse labels are constants so the same strings can fill the arrays
    /// below and serve as patterns in DefaultRecoveryRate's switch.
    /// </summary>
    public const string SeniorSecured = "Senior secured";
    public const string Unitranche = "Unitranche";
    public const string SeniorUnsecured = "Senior unsecured";
    public const string SecondLien = "Second lien";
    public const string Subordinated = "Mezzanine / subordinated";
    public const string WithRecourse = "With recourse";
    public const string WithoutRecourse = "Without recourse";

    public static readonly string[] SubTypes =
    [
        "Residential mortgage", "Commercial mortgage / CRE loan", "Leveraged loan",
        "Direct lending", "Unsecured loan", "Securities-backed / collateral loan",
        "Other secured / collateral loan", "Policy loan", "Other loan",
        "Revolving credit facility", "Delayed-draw term loan", "Bridge loan",
        "Asset-based loan", "Invoice finance / receivables",
        "Unitranche", "Second-lien loan", "Mezzanine loan", "Venture debt",
        "Development / construction loan", "Real estate mezzanine loan",
        "Subscription line", "NAV facility", "Equity release mortgage",
    ];

    /// <summary>
    /// These six codes are the ones CicDescription describes; any other code gets its guidance text
    /// instead.
    /// </summary>
    public static readonly string[] CicCodes = ["81", "82", "84", "85", "86", "89"];

    /// <summary>
    /// Canonicalises compacted input labels to catalogue subtypes. Only exact keys are
    /// accepted; no fuzzy matching is performed.
    /// </summary>
    private static readonly Dictionary<string, string> SubTypeSynonyms = new(StringComparer.Ordinal)
    {
        ["MIDDLEMARKETLOAN"] = "Direct lending",
        ["LOANSMIDDLEMARKET"] = "Direct lending",
        ["MIDDLEMARKET"] = "Direct lending",
        ["MMLOAN"] = "Direct lending",
        ["PRIVATECREDITLOAN"] = "Direct lending",
        ["DIRECTLENDINGLOAN"] = "Direct lending",
        ["LARGECAPLOAN"] = "Leveraged loan",
        ["LOANSLARGECAP"] = "Leveraged loan",
        ["LARGECAP"] = "Leveraged loan",
        ["BROADLYSYNDICATEDLOAN"] = "Leveraged loan",
        ["BSL"] = "Leveraged loan",
        ["SYNDICATEDLOAN"] = "Leveraged loan",
        ["TERMLOANB"] = "Leveraged loan",
        ["NAVLOAN"] = "NAV facility",
        ["NAVFINANCE"] = "NAV facility",
        ["FUNDFINANCE"] = "NAV facility",
        ["LOANSNAVANDOTHERFUNDFINANCE"] = "NAV facility",
        ["SUBSCRIPTIONFACILITY"] = "Subscription line",
        ["CAPITALCALLFACILITY"] = "Subscription line",
        ["SUBSCRIPTIONLINEFACILITY"] = "Subscription line",
        ["COLLATERALLOAN"] = "Securities-backed / collateral loan",
        ["COLLATERALLOANS"] = "Securities-backed / collateral loan",
        ["SECURITIESBACKEDLOAN"] = "Securities-backed / collateral loan",
        ["LOMBARDLOAN"] = "Securities-backed / collateral loan",
        ["POLICYLOANS"] = "Policy loan",
        ["LOANSONPOLICIES"] = "Policy loan",
        ["CONTRACTLOAN"] = "Policy loan",
        ["PREMIUMLOAN"] = "Policy loan",
        ["OTHERDIRECTLOANS"] = "Other loan",
        ["OTHERDIRECTLOAN"] = "Other loan",
        ["EQUITYRELEASE"] = "Equity release mortgage", ["EQUITYRELEASEMORTGAGES"] = "Equity release mortgage",
        ["ERM"] = "Equity release mortgage", ["LIFETIMEMORTGAGE"] = "Equity release mortgage",
        ["LIFETIMEMORTGAGES"] = "Equity release mortgage", ["REVERSEMORTGAGE"] = "Equity release mortgage",
        ["REVERSEMORTGAGES"] = "Equity release mortgage", ["HECM"] = "Equity release mortgage",
        ["HOMEEQUITYCONVERSIONMORTGAGE"] = "Equity release mortgage", ["EQUITYRELEASERESERVEMORTGAGES"] = "Equity release mortgage",
        ["EQUITYRELEASEREVERSEMORTGAGES"] = "Equity release mortgage"
    };

    public static readonly string[] RepaymentTypes =
        ["Mortgage-style", "Straight-line", "Bullet", "Interest-only then mortgage-style", "Contractual annual amortisation"];
    public static readonly string[] CollateralTypes =
    [
        "Unsecured", "Residential real estate", "Commercial real estate", "Financial securities", "Insurance policy", "Other collateral",
        "Commercial real estate — hotel / specialty",
        "Business assets", "Receivables", "Inventory", "Equipment",
        "Uncalled commitments", "Fund portfolio",
    ];
    /// <summary>
    /// Normalize returns the first entry whose compact key matches, and the five compact keys here
    /// are all distinct, so each input maps to at most one seniority.
    /// </summary>
    public static readonly string[] Seniorities = [SeniorSecured, Unitranche, SeniorUnsecured, SecondLien, Subordinated];
    public static readonly string[] RecourseTypes = [WithRecourse, WithoutRecourse];

    public static string NormalizeSubType(string? text)
    {
        // Null and blank input give an empty result rather than a subtype.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }
        // Catalogue spellings win over synonyms: "second lien loan" compacts to SECONDLIENLOAN and
        // matches "Second-lien loan" here, so the synonym table is consulted only for labels that
        // match no subtype.
        var exact = Normalize(SubTypes, trimmed);
        if (exact.Length > 0)
        {
            return exact;
        }
        // This is the same compaction as CompactKey, so "Lombard loan" becomes LOMBARDLOAN and
        // maps to "Securities-backed / collateral loan"; unknown labels come back trimmed but
        // otherwise as entered, so the result need not be a catalogue subtype.
        var key = new string(trimmed.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return SubTypeSynonyms.TryGetValue(key, out var canonical) ? canonical : trimmed;
    }

    /// <summary>
    /// Senior secured, and any seniority that matches nothing (including empty), take the 0.70
    /// default; "second lien" compacts to SECONDLIEN and gets 0.35.
    /// </summary>
    public static double DefaultRecoveryRate(string seniority) => Normalize(Seniorities, seniority) switch
    {
        Unitranche => 0.60,
        SeniorUnsecured => 0.45,
        SecondLien => 0.35,
        Subordinated => 0.20,
        _ => 0.70,
    };

    /// <summary>Returns the exposure-specific default seniority, or empty when transaction facts
    /// (security and facility position) must be clear before the lien ranking is known.</summary>
    public static string DefaultSeniority(string? subType) => (subType ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "UNITRANCHE" => Unitranche,
        "SECOND-LIEN LOAN" => SecondLien,
        "MEZZANINE LOAN" or "REAL ESTATE MEZZANINE LOAN" => Subordinated,
        "UNSECURED LOAN" => SeniorUnsecured,
        _ => string.Empty,
    };

    /// <summary>
    /// Precedence runs from an explicit seniority, through the subtype's default, to a guess from
    /// collateral. Example: no entered seniority, subtype "Leveraged loan" (no default) and
    /// collateral " unsecured " gives Senior unsecured; any other collateral, including none, gives
    /// Senior secured.
    /// </summary>
    public static string ResolvedSeniority(string? entered, string? subType, string? collateralType)
    {
        var chosen = Normalize(Seniorities, entered);
        if (chosen.Length > 0)
        {
            return chosen;
        }
        // DefaultSeniority matches only the exact catalogue spelling, so subType should already be
        // normalized.
        var defaulted = DefaultSeniority(subType);
        if (defaulted.Length > 0)
        {
            return defaulted;
        }
        return (collateralType ?? string.Empty).Trim().Equals("Unsecured", StringComparison.OrdinalIgnoreCase) ? SeniorUnsecured : SeniorSecured;
    }

    /// <summary>
    /// Returns the catalogue's own spelling of the first value whose compact key equals that of
    /// text, or empty when nothing matches; every call recomputes the key of each candidate.
    /// </summary>
    public static string Normalize(IEnumerable<string> values, string? text)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return string.Empty;
        }
        var compact = CompactKey(t);
        return values.FirstOrDefault(v => CompactKey(v) == compact) ?? string.Empty;
    }

    /// <summary>
    /// Mezzanine subtypes are ruled out first, so they count as not real-estate-secured even when
    /// the collateral type names real estate.
    /// </summary>
    public static bool IsRealEstateSecured(string? subType, string? collateralType)
    {
        var normalized = (subType ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized is "REAL ESTATE MEZZANINE LOAN" or "MEZZANINE LOAN")
        {
            return false;
        }
        // The MORTGAGE substring covers the residential, commercial and equity release subtypes,
        // and the collateral test is a case-insensitive substring, so "Commercial real estate —
        // hotel / specialty" also qualifies.
        return normalized.Contains("MORTGAGE") || normalized is "DEVELOPMENT / CONSTRUCTION LOAN"
            || (collateralType ?? string.Empty).Contains("real estate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for the six facility subtypes listed, spelled as in the catalogue; every other
    /// subtype, and null, counts as not committed.
    /// </summary>
    public static bool IsCommittedFacility(string? subType)
    {
        var normalized = (subType ?? string.Empty).Trim().ToUpperInvariant();
        return normalized is "REVOLVING CREDIT FACILITY" or "DELAYED-DRAW TERM LOAN" or "ASSET-BASED LOAN"
            or "DEVELOPMENT / CONSTRUCTION LOAN" or "SUBSCRIPTION LINE" or "NAV FACILITY";
    }

    /// <summary>
    /// Unlisted subtypes, such as "Leveraged loan", "Direct lending" or an unnormalized spelling,
    /// fall through to 89.
    /// </summary>
    public static string DefaultCicCode(string? subType) => (subType ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "RESIDENTIAL MORTGAGE" or "COMMERCIAL MORTGAGE / CRE LOAN" or "DEVELOPMENT / CONSTRUCTION LOAN" or "EQUITY RELEASE MORTGAGE" => "84",
        "UNSECURED LOAN" or "MEZZANINE LOAN" => "81",
        "SECURITIES-BACKED / COLLATERAL LOAN" or "NAV FACILITY" or "REAL ESTATE MEZZANINE LOAN" => "82",
        "OTHER SECURED / COLLATERAL LOAN" or "VENTURE DEBT" or "REVOLVING CREDIT FACILITY" or "DELAYED-DRAW TERM LOAN" or "BRIDGE LOAN" or "ASSET-BASED LOAN" or "SECOND-LIEN LOAN" or "INVOICE FINANCE / RECEIVABLES" or "UNITRANCHE" or "SUBSCRIPTION LINE" => "85",
        "POLICY LOAN" => "86",
        _ => "89",
    };

    /// <summary>
    /// Unlisted subtypes fall back to "Other collateral", and "Real estate mezzanine loan" maps to
    /// "Financial securities" rather than to real estate.
    /// </summary>
    public static string DefaultCollateralType(string? subType) => (subType ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "RESIDENTIAL MORTGAGE" or "EQUITY RELEASE MORTGAGE" => "Residential real estate",
        "COMMERCIAL MORTGAGE / CRE LOAN" => "Commercial real estate",
        "DEVELOPMENT / CONSTRUCTION LOAN" => "Commercial real estate",
        "SECURITIES-BACKED / COLLATERAL LOAN" => "Financial securities",
        "OTHER SECURED / COLLATERAL LOAN" => "Other collateral",
        "POLICY LOAN" => "Insurance policy",
        "UNSECURED LOAN" or "MEZZANINE LOAN" => "Unsecured",
        "REAL ESTATE MEZZANINE LOAN" => "Financial securities",
        "NAV FACILITY" => "Financial securities",
        "BRIDGE LOAN" or "VENTURE DEBT" or "REVOLVING CREDIT FACILITY" or "DELAYED-DRAW TERM LOAN" or "UNITRANCHE" or "SECOND-LIEN LOAN" => "Business assets",
        "ASSET-BASED LOAN" or "INVOICE FINANCE / RECEIVABLES" => "Receivables",
        "SUBSCRIPTION LINE" => "Uncalled commitments",
        _ => "Other collateral",
    };

    /// <summary>
    /// The code is trimmed before matching; a blank or unknown code returns a prompt instead of a
    /// description.
    /// </summary>
    public static string CicDescription(string? cicCode) => (cicCode ?? string.Empty).Trim() switch
    {
        "81" => "CIC 81 — uncollateralised loans made",
        "82" => "CIC 82 — loans collateralised with securities",
        "84" => "CIC 84 — mortgages / loans secured by real estate",
        "85" => "CIC 85 — other collateralised loans",
        "86" => "CIC 86 — loans on insurance policies",
        "89" => "CIC 89 — other mortgages and loans",
        _ => "Select the reporting CIC separately from the economic subtype.",
    };

    /// <summary>
    /// Example: "Second-lien loan" becomes SECONDLIENLOAN; letters outside ASCII also pass
    /// char.IsLetterOrDigit and are kept.
    /// </summary>
    internal static string CompactKey(string x) =>
        new string(x.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
