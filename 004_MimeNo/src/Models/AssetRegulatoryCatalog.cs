namespace MimeNo.Models;

/// <summary>
/// Regulatory reference data of an asset position: the universal CIC categories (the last two
/// characters of the complementary identification code), the concentration-risk treatments the
/// concentration calculator recognises, the default CIC of an asset class, the Long-Term Equity
/// eligibility and the Solvency II SCR coverage of an asset.
/// </summary>
public static class AssetRegulatoryCatalog
{
    /// <summary>The automatic treatment; the concentration calculator resolves it from the CIC.</summary>
    public const string AutoConcentrationTreatment = "Auto by CIC / asset treatment";

    /// <summary>
    /// The CIC categories, keyed by the two-character category code. Codes are strings so the
    /// leading zero in "09" is kept.
    /// </summary>
    private static readonly (string Code, string Text)[] Categories =
    {
        ("09", "other investments"),
        ("11", "central government bond"), ("12", "supranational bond"), ("13", "regional government bond"),
        ("14", "local authority bond"), ("15", "treasury bill"), ("16", "covered bond of a public issuer"),
        ("17", "national central bank bond"), ("19", "other government bond"),
        ("21", "corporate bond"), ("22", "convertible bond"), ("23", "commercial paper"),
        ("24", "money market instrument"), ("25", "hybrid bond"), ("26", "common covered bond"),
        ("27", "covered bond subject to specific law"), ("28", "subordinated bond"), ("29", "other corporate bond"),
        ("31", "common equity"), ("32", "equity of a real estate related corporation"), ("33", "equity right"),
        ("34", "preferred equity"), ("39", "other equity"),
        ("41", "equity fund"), ("42", "debt fund"), ("43", "money market fund"), ("44", "asset allocation fund"),
        ("45", "real estate fund"), ("46", "alternative fund"), ("47", "private equity fund"),
        ("48", "infrastructure fund"), ("49", "other collective investment undertaking"),
        ("51", "structured note mainly exposed to equity risk"), ("52", "structured note mainly exposed to interest rate risk"),
        ("53", "structured note mainly exposed to currency risk"), ("54", "structured note mainly exposed to credit risk"),
        ("55", "structured note mainly exposed to real estate risk"), ("56", "structured note mainly exposed to commodity risk"),
        ("57", "structured note mainly exposed to catastrophe/weather risk"), ("58", "structured note mainly exposed to mortality risk"),
        ("59", "other structured note"),
        ("61", "collateralised security mainly exposed to equity risk"), ("62", "collateralised security mainly exposed to interest rate risk"),
        ("63", "collateralised security mainly exposed to currency risk"), ("64", "collateralised security mainly exposed to credit risk"),
        ("65", "collateralised security mainly exposed to real estate risk"), ("66", "collateralised security mainly exposed to commodity risk"),
        ("67", "collateralised security mainly exposed to catastrophe/weather risk"), ("68", "collateralised security mainly exposed to mortality risk"),
        ("69", "other collateralised security"),
        ("71", "cash (notes and coins)"), ("72", "transferable deposit (cash equivalent)"),
        ("73", "other deposit with a term up to one year"), ("74", "other deposit with a term over one year"),
        ("75", "deposit to cedants"), ("79", "other deposit"),
        ("81", "uncollateralised loan"), ("82", "loan collateralised by securities"), ("84", "mortgage"),
        ("85", "other collateralised loan"), ("86", "loan on policies"), ("89", "other loan"),
        ("91", "property (office and commercial)"), ("92", "property (residential)"), ("93", "property (for own use)"),
        ("94", "property under construction for investment"), ("95", "plant and equipment (for own use)"),
        ("96", "property under construction for own use"), ("99", "other property")
    };

    /// <summary>Every CIC category code, in table order.</summary>
    public static IReadOnlyList<string> CicCodes { get; } = Categories.Select(x => x.Code).ToArray();

    /// <summary>
    /// The treatments the concentration calculator recognises; the first resolves from the CIC
    /// and the rating. Other text falls to the regular single-name table.
    /// </summary>
    public static IReadOnlyList<string> ConcentrationTreatments { get; } =
    [
        AutoConcentrationTreatment,
        "Regular single-name exposure",
        "Covered-bond special treatment",
        "Single immovable property",
        "Zero-factor eligible exposure",
        "Excluded from concentration base"
    ];

    /// <summary>
    /// The CIC category an asset class reports under when no code is entered. Loans, structured
    /// notes and alternatives take their subtype's code; unknown classes take 09.
    /// </summary>
    public static string DefaultCicCode(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.IsDirectLoanMortgage) return DirectLoanMortgageCatalog.DefaultCicCode(asset.LoanSubtype);
        if (asset.IsStructuredOptionalFixedIncome) return StructuredOptionalFixedIncomeCatalog.DefaultCicCode(asset.StructuredSubtype);
        if (asset.IsAlternativeIls) return AlternativeInvestmentCatalog.DefaultCicCode(asset.AlternativeSubtype);
        return (asset.AssetClass ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CASH / DEPOSIT" => "72",
            "SOVEREIGN BOND" or "NOMINAL GILT" or "INFLATION-LINKED GILT" or "US TREASURY" or "US TIPS" => "11",
            "COVERED BOND" => "26",
            "CORPORATE BOND" or "INFRASTRUCTURE DEBT" => "21",
            "SECURITISATION TRANCHE" => "64",
            "FUND / CIU" => "49",
            "EQUITY" => "31",
            "PROPERTY" => RealEstateCatalog.NormalizePropertyUse(asset.PropertyUse) == RealEstateCatalog.OwnUse ? "93"
                : RealEstateCatalog.NormalizePropertyType(asset.PropertyType) == RealEstateCatalog.Residential ? "92" : "91",
            _ => "09"
        };
    }

    /// <summary>
    /// "CIC xx — category." for a known code (a four-character code is read by its last two
    /// characters); a blank or unknown code gets a general text.
    /// </summary>
    public static string Description(string? code)
    {
        var text = (code ?? string.Empty).Trim().ToUpperInvariant();
        var category = text.Length == 4 ? text[2..] : text;
        foreach (var (c, meaning) in Categories)
            if (c == category)
                return $"CIC {c} — {meaning}.";
        return string.IsNullOrEmpty(text)
            ? "No CIC code: the asset-class default applies."
            : $"CIC {text} is not a recognised CIC category; select the code supported by the legal form and underlying risk.";
    }

    /// <summary>
    /// Long-Term Equity (Art. 171a) can only be asserted for an equity, a Fund / CIU or a direct
    /// private-equity exposure.
    /// </summary>
    public static bool IsLongTermEquityCandidate(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.IsFund) return true;
        if (asset.IsAlternativeIls)
            return AlternativeInvestmentCatalog.DefaultCicCode(asset.AlternativeSubtype) == "39";
        return (asset.AssetClass ?? string.Empty).Trim().Equals("Equity", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>How the standard formula covers the asset: by its market modules, through its fund,
    /// or only by manual review.</summary>
    public static string ScrCoverageStatus(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.IsFund) return "Covered through the fund";
        return Modules(asset) is null ? "Manual review" : "Covered by the standard formula";
    }

    /// <summary>The SCR modules that capture the asset, or what a manual review has to settle.</summary>
    public static string ScrCoverageNote(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.IsFund)
            return "Look-through exposures carry the market risk where supplied; otherwise the fund is stressed as type 2 equity. Currency and concentration risk apply to the fund.";
        return Modules(asset) is { } modules
            ? $"{asset.AssetClass}: {modules}, currency and concentration risk."
            : $"{asset.AssetClass} (CIC {asset.EffectiveCicCode}) has no standard-formula module by its class; only the stresses entered on the asset apply. Classify the asset or review its SCR treatment.";
    }

    private static string? Modules(AssetInput asset)
    {
        if (asset.IsDirectLoanMortgage || asset.IsStructuredOptionalFixedIncome || asset.IsSecuritisation
            || InputCatalog.IsFixedIncomeAsset(asset.AssetClass))
            return "interest rate and spread risk";
        if (asset.IsAlternativeIls)
            return "the market or underwriting risk of its subtype (" + asset.AlternativeSubtype + ")";
        return (asset.AssetClass ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CASH / DEPOSIT" => "counterparty default risk",
            "EQUITY" => "equity risk",
            "PROPERTY" => "property risk",
            _ => null
        };
    }
}
