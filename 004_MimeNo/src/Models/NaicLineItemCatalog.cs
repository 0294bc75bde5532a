/*
 * Maps each NAIC enum choice an authored line can take to its display text, and for products also
 * to a P&C line code. Lookups go through these lists, so every lookup and parse depends on their
 * contents and order. Parsing reduces input and candidates to uppercase letters and digits only,
 * then matches either the display text or the enum member name. Designations are matched more
 * strictly: a few spellings are rewritten into a canonical form and must then equal a listed
 * entry. The product category tests compare enum values by order and do not consult the lists.
 */
using System;
using MimeNo.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// The choices an authored NAIC line can take: asset types, designations,
/// product lines, interest-rate-risk grades and entity-item projections. Each
/// has display texts and lenient parsing. The class also holds the column-name
/// prefix of an authored line's columns.
/// </summary>
public static class NaicLineItemCatalog
{
    public const string ColumnPrefix = "NAIC_";

    /// <summary>
    /// Display looks up a value here, and TryParseAssetType walks this list in order. Texts should
    /// stay distinct once reduced to letters and digits, because the first match wins.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(NaicAssetType Value, string Text)> AssetTypes = new[]
    {
        (NaicAssetType.Bond,                    "Bond"),
        (NaicAssetType.BondUsGovernmentExempt,  "Bond — US government (exempt)"),
        (NaicAssetType.PreferredStock,          "Preferred stock"),
        (NaicAssetType.CommonStockPublic,       "Common stock — public"),
        (NaicAssetType.CommonStockPrivate,      "Common stock — private"),
        (NaicAssetType.MortgageCommercial,      "Mortgage — commercial"),
        (NaicAssetType.MortgageResidential,     "Mortgage — residential"),
        (NaicAssetType.MortgageInsured,         "Mortgage — insured or guaranteed"),
        (NaicAssetType.RealEstate,              "Real estate"),
        (NaicAssetType.RealEstateScheduleBa,    "Real estate — Schedule BA (real estate fund)"),
        (NaicAssetType.OtherInvestedFixedIncome,"Other invested asset — fixed income"),
        (NaicAssetType.OtherInvestedEquity,     "Other invested asset — equity / fund"),
        (NaicAssetType.ResidualTranche,         "Residual tranche or interest"),
        (NaicAssetType.CashAndShortTerm,        "Cash and short-term investment"),
        (NaicAssetType.MoneyMarketFund,         "Money market mutual fund"),
        (NaicAssetType.CollateralLoan,          "Collateral loan (Schedule BA)"),
        (NaicAssetType.MortgageScheduleBa,      "Mortgage loans — Schedule BA (mortgage fund)"),
        (NaicAssetType.ContractLoan,            "Policy / contract loan"),
        (NaicAssetType.AffiliateNonInsurance,   "Affiliate — non-insurance"),
        (NaicAssetType.AffiliateInsurance,      "Affiliate — insurance company"),
        (NaicAssetType.SeparateAccount,         "Separate account / unit-linked asset"),
        (NaicAssetType.ReinsuranceRecoverable,  "Reinsurance recoverable"),
        (NaicAssetType.OtherReceivable,         "Other receivable"),
        (NaicAssetType.DeferredTaxAsset,        "Deferred tax asset"),
        (NaicAssetType.NonAdmittedAsset,        "Non-admitted asset"),
        (NaicAssetType.OtherAdmittedAsset,      "Other admitted asset (no RBC charge)"),
    };

    /// <summary>
    /// First throws InvalidOperationException when the value has no entry in AssetTypes, so every
    /// enum member shown to users needs a row.
    /// </summary>
    public static string Display(this NaicAssetType value)
        => AssetTypes.First(x => x.Value == value).Text;

    /// <summary>The accepted NAIC designations, in canonical form.</summary>
    public static readonly IReadOnlyList<string> Designations = new[]
    {
        "1.A", "1.B", "1.C", "1.D", "1.E", "1.F", "1.G",
        "2.A", "2.B", "2.C",
        "3.A", "3.B", "3.C",
        "4.A", "4.B", "4.C",
        "5.A", "5.B", "5.C",
        "6", "CM1", "CM2", "CM3", "CM4", "CM5", "CM6", "CM7",
    };

    /// <summary>
    /// The third element is empty for life and health products and set only for P&amp;C ones.
    /// TryParseProduct's fallback skips the empty codes, so a life or health product can only be
    /// parsed by its text or enum name.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(NaicProduct Value, string Text, string PcLineCode)> Products = new[]
    {
        (NaicProduct.LifeIndividualTerm,                "Life — individual term",             ""),
        (NaicProduct.LifeIndividualPermanent,           "Life — individual permanent",        ""),
        (NaicProduct.LifeIndividualUniversal,           "Life — individual universal / flexible premium", ""),
        (NaicProduct.LifeGroupTerm,                     "Life — group term",                  ""),
        (NaicProduct.LifeGroupPermanent,                "Life — group permanent",             ""),
        (NaicProduct.AnnuityPayout,                     "Annuity — payout",                   ""),
        (NaicProduct.AnnuityDeferred,                   "Annuity — deferred",                 ""),
        (NaicProduct.SeparateAccount,                   "Separate account / unit-linked",     ""),
        (NaicProduct.HealthComprehensiveMedical,        "Health — comprehensive medical",     ""),
        (NaicProduct.HealthMedicareSupplement,          "Health — Medicare supplement",       ""),
        (NaicProduct.HealthDentalVision,                "Health — dental and vision",         ""),
        (NaicProduct.HealthDisabilityIncome,            "Health — disability income",         ""),
        (NaicProduct.HealthLongTermCare,                "Health — long-term care",            ""),
        (NaicProduct.HealthOther,                       "Health — other",                     ""),
        (NaicProduct.PcHomeowners,                      "P&C — Homeowners / farmowners",      "HF"),
        (NaicProduct.PcPrivatePassengerAuto,            "P&C — Private passenger auto liability", "PPA"),
        (NaicProduct.PcCommercialAuto,                  "P&C — Commercial auto liability",    "CA"),
        (NaicProduct.PcWorkersCompensation,             "P&C — Workers' compensation",        "WC"),
        (NaicProduct.PcCommercialMultiPeril,            "P&C — Commercial multi-peril",       "CMP"),
        (NaicProduct.PcMedicalProfessionalOccurrence,   "P&C — Medical professional liability (occurrence)", "MPL_OCC"),
        (NaicProduct.PcMedicalProfessionalClaimsMade,   "P&C — Medical professional liability (claims made)", "MPL_CM"),
        (NaicProduct.PcSpecialLiability,                "P&C — Special liability",            "SL"),
        (NaicProduct.PcOtherLiability,                  "P&C — Other liability",              "OL"),
        (NaicProduct.PcFidelitySurety,                  "P&C — Fidelity / surety",            "FID_SURETY"),
        (NaicProduct.PcSpecialProperty,                 "P&C — Special property / pet",       "SPECIAL_PROPERTY_PET"),
        (NaicProduct.PcAutoPhysicalDamage,              "P&C — Auto physical damage",         "AUTO_PHYSICAL"),
        (NaicProduct.PcOther,                           "P&C — Other (incl. credit, A&H)",    "OTHER"),
        (NaicProduct.PcFinancialMortgageGuaranty,       "P&C — Financial / mortgage guaranty","FIN_MORT_GUAR"),
        (NaicProduct.PcInternational,                   "P&C — International",                "INTERNATIONAL"),
        (NaicProduct.PcReinsuranceProperty,             "P&C — Reinsurance (property / financial)", "REIN_PROP_FIN"),
        (NaicProduct.PcReinsuranceLiability,            "P&C — Reinsurance (liability)",      "REIN_LIAB"),
        (NaicProduct.PcProductsLiability,               "P&C — Products liability",           "PRODUCTS_LIAB"),
        (NaicProduct.PcWarranty,                        "P&C — Warranty",                     "WARRANTY"),
    };

    /// <summary>
    /// Drives both Display(NaicInterestRateRisk) and TryParseInterestRateRisk. A value missing here
    /// makes Display throw.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(NaicInterestRateRisk Value, string Text)> InterestRateRisks = new[]
    {
        (NaicInterestRateRisk.Low,           "Low"),
        (NaicInterestRateRisk.Medium,        "Medium"),
        (NaicInterestRateRisk.High,          "High"),
        (NaicInterestRateRisk.NotApplicable, "Not applicable"),
    };

    /// <summary>
    /// Source for Display(NaicEntityItemProjection) and TryParseEntityItemProjection. Entries are
    /// matched in list order.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(NaicEntityItemProjection Value, string Text)> EntityItemProjections = new[]
    {
        (NaicEntityItemProjection.ScaleWithAdmittedAssets,  "Scale with admitted assets"),
        (NaicEntityItemProjection.HoldOpeningAmount,        "Hold opening amount"),
    };

    /// <summary>The formula types a line can take.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> FormulaTypes = new[]
    {
        "LifeFraternal",
        "PropertyCasualty",
        "Health",
    };

    /// <summary>
    /// Throws InvalidOperationException if the product is not listed in Products.
    /// </summary>
    public static string Display(this NaicProduct value)
        => Products.First(x => x.Value == value).Text;

    /// <summary>
    /// Not an extension method, unlike the asset and product overloads, so it must be called as
    /// NaicLineItemCatalog.Display(value).
    /// </summary>
    public static string Display(NaicInterestRateRisk value)
        => InterestRateRisks.First(x => x.Value == value).Text;

    public static string Display(NaicEntityItemProjection value)
        => EntityItemProjections.First(x => x.Value == value).Text;

    /// <summary>
    /// Returns an empty string for life and health products, whose code column is blank.
    /// </summary>
    public static string PcLineCode(NaicProduct value)
        => Products.First(x => x.Value == value).PcLineCode;

    /// <summary>
    /// Compares underlying enum values, so it treats every member declared at or before
    /// SeparateAccount as life. This holds only while the enum keeps life products first.
    /// </summary>
    public static bool IsLife(this NaicProduct value)
        => value <= NaicProduct.SeparateAccount;

    /// <summary>
    /// A range check on underlying enum values. It relies on the health members being declared
    /// together from HealthComprehensiveMedical to HealthOther.
    /// </summary>
    public static bool IsHealth(this NaicProduct value)
        => value >= NaicProduct.HealthComprehensiveMedical && value <= NaicProduct.HealthOther;

    /// <summary>
    /// Every member at or after PcHomeowners counts as P&amp;C, so new P&amp;C members must be
    /// declared after it.
    /// </summary>
    public static bool IsPropertyCasualty(this NaicProduct value)
        => value >= NaicProduct.PcHomeowners;

    /// <summary>
    /// Accepts either the display text or the enum name, for example "bond - US government
    /// (exempt)" or "BondUsGovernmentExempt". Both reduce to BONDUSGOVERNMENTEXEMPT.
    /// </summary>
    public static bool TryParseAssetType(string? text, out NaicAssetType value)
        => TryParse(text, AssetTypes.Select(x => (x.Value, x.Text)), out value);

    public static bool TryParseProduct(string? text,    out NaicProduct value)
    {
        // The first pass matches display texts and enum names; on failure value is left at default
        // by TryParse.
        if (TryParse(text, Products.Select(x => (x.Value, x.Text)), out value)) return true;

        // Fall back to a product's P&C line code.
        var compact = Key(text);
        // Codes are reduced the same way as the input, so "mpl cm", "MPL-CM" and "MPL_CM" all give
        // MPLCM and select PcMedicalProfessionalClaimsMade. Null or blank input reduces to an
        // empty key, which no non-empty code matches.
        foreach (var item in Products.Where(x => x.PcLineCode.Length > 0))
            if (Key(item.PcLineCode) == compact) { value = item.Value; return true; }

        // value still holds default(NaicProduct) from the failed first pass.
        return false;
    }

    public static bool TryParseInterestRateRisk(string? text, out NaicInterestRateRisk value)
        => TryParse(text, InterestRateRisks.Select(x => (x.Value, x.Text)), out value);

    public static bool TryParseEntityItemProjection(string? text, out NaicEntityItemProjection value)
        => TryParse(text, EntityItemProjections.Select(x => (x.Value, x.Text)), out value);

    /// <summary>
    /// Accepts <c>5C</c>, <c>5.C</c> or <c>NAIC 5C</c> and returns the canonical
    /// designation. Returns false for anything that is not one of
    /// <see cref="Designations"/> rather than guessing.
    /// </summary>
    public static bool TryNormalizeDesignation(string? text, out string designation)
    {
        // Set up front so the out value is empty on every false return.
        designation = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Uppercases and drops all whitespace, so " naic 5 c " becomes NAIC5C.
        var compact = new string(text.Trim().ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Removes the prefix, leaving 5C. The input "NAIC" alone leaves an empty string, which
        // matches nothing.
        if (compact.StartsWith("NAIC", StringComparison.Ordinal))
            compact = compact.Substring(4);
        // Only exactly two characters, a digit then a letter, get the dot, so 5C becomes 5.C. CM3
        // keeps its form because its first character is a letter.
        if (compact.Length == 2 && char.IsDigit(compact[0]) && char.IsLetter(compact[1]))
            compact = $"{compact[0]}.{compact[1]}";
        // Folds "06" and "6.0" into the single grade 6, which is listed without a letter.
        if (compact is "06" or "6.0") compact = "6";

        // The returned designation is the list's own string, so callers always get the canonical
        // spelling. An unlisted grade such as 1.H or 7 yields false.
        var match = Designations.FirstOrDefault(x => x.Equals(compact, StringComparison.OrdinalIgnoreCase));
        if (match is null) return false;

        designation = match;
        return true;
    }

    /// <summary>The leading digit of a designation, or 0 when it does not start with a digit.</summary>
    public static int DesignationClass(this string designation)
        => designation.Length > 0 && char.IsDigit(designation[0]) ? designation[0] - '0' : 0;

    /// <summary>
    /// Shared by all the enum parsers. Input is reduced once, then compared against each option's
    /// reduced text and reduced enum name, and the first option in list order wins.
    /// </summary>
    private static bool TryParse<T>(string? text, IEnumerable<(T Value, string Text)> options, out T value) where T : struct, Enum
    {
        // Ensures a false return always leaves value at the enum default.
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var key = Key(text);

        foreach (var option in options)
            if (Key(option.Text) == key || Key(option.Value.ToString()) == key)
            { value = option.Value; return true; }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits after uppercasing, so "Life — group term" becomes
    /// LIFEGROUPTERM. Null becomes an empty key.
    /// </summary>
    private static string Key(string? text)
        => new((text ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Formats an amount with group separators and no decimals.</summary>
    public static string FormatAmount(double value)
        => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
