/*
 * Maps free-text category values from imported rows onto fixed canonical names, and lists the
 * field names and report items used by the S&P work forms. Each public Normalize method hands its
 * raw value, its canonical list and its own private synonym table to Pick. Pick tries
 * CanadaItemCatalog.NormalizeCategory first, then a case- and punctuation-blind match against the
 * list, then the synonym table, and gives an empty string when all three fail. The Is* predicates
 * compare by exact, case-sensitive string equality, so they only recognise values that have
 * already been through NormalizeAssetClass. The column field lists are built with nameof over the
 * row input types, so renaming a row property renames its column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AssetRow = MimeNo.Models.SandPAssetLineInput;
using LiabilityRow = MimeNo.Models.SandPLiabilityLineInput;
using TradeRow = MimeNo.Models.SandPTradeLineInput;

namespace MimeNo.Models;

/// <summary>
///     The S&amp;P insurer capital model work forms: the asset, liability and trading column field names, the
///     category lists with the synonyms accepted on import, and the report items.
/// </summary>
public static class SandPItemCatalog
{
    /// <summary>S&amp;P's asset and liability attribute columns all start this way.</summary>
    public const string ColumnPrefix = "SP_";

    /// <summary>
    /// Insurer type names, which also serve as the business names. Pick returns these exact
    /// strings, and NormalizeBusiness tests its result against Life and NonLife by value, so
    /// changing one of these texts changes both what is matched and what normalization returns.
    /// </summary>
    public const string Life = "Life";
    public const string NonLife = "Non-life";
    public const string Composite = "Composite";

    /// <summary>
    /// Asset class names returned by NormalizeAssetClass. IsCredit, IsEquity and IsRealEstate match
    /// these with constant patterns, which compare ordinally and case-sensitively. So a raw "bond
    /// or loan" is not counted as credit until it is normalized to "Bond or loan".
    /// </summary>
    public const string BondOrLoan = "Bond or loan";
    public const string CommercialMortgage = "Commercial mortgage";
    /// <summary>
    /// A bare "Mortgage" is mapped to the residential class by the synonym table. Commercial
    /// mortgages need a wording such as "CRE" or "CML", or the full name.
    /// </summary>
    public const string ResidentialMortgage = "Residential mortgage";
    public const string BankDeposit = "Bank deposit";
    public const string DepositWithCedent = "Deposit with cedent";
    public const string ReinsuranceRecoverable = "Reinsurance recoverable";
    /// <summary>
    /// The synonym table sends both COLI and BOLI to this value.
    /// </summary>
    public const string Coli = "Corporate-owned life insurance";
    /// <summary>
    /// IsCredit counts this as a credit class. It is also the target of the receivable synonyms, so
    /// "Premium receivables" on import lands with the credit assets.
    /// </summary>
    public const string OtherChargeable = "Other chargeable asset";
    /// <summary>
    /// A bare "Equity" is mapped here, not to the unlisted class.
    /// </summary>
    public const string ListedEquity = "Listed equity";
    public const string UnlistedEquity = "Unlisted equity";
    public const string InfrastructureEquity = "Infrastructure equity";
    /// <summary>
    /// The plural "Hedge funds" keys to HEDGEFUNDS, which differs from this name's key HEDGEFUND,
    /// so it is accepted only through its synonym entry.
    /// </summary>
    public const string HedgeFund = "Hedge fund";
    /// <summary>
    /// IsEquity treats Fund, like HedgeFund, as an equity class rather than as credit.
    /// </summary>
    public const string Fund = "Fund";
    /// <summary>
    /// "Property" and "Real estate" both map here. Owner-occupied real estate is reached only by
    /// its own name or an own-use or owner-occupied wording.
    /// </summary>
    public const string InvestmentRealEstate = "Investment real estate";
    public const string OwnerOccupiedRealEstate = "Owner-occupied real estate";
    /// <summary>
    /// Exempt and OtherAsset belong to none of the credit, equity or real estate groups, so all
    /// three Is* predicates return false for them.
    /// </summary>
    public const string Exempt = "Exempt asset";
    /// <summary>
    /// Also the target of the fixed asset synonyms and of "Other" in the asset class table.
    /// </summary>
    public const string OtherAsset = "Other asset";

    /// <summary>
    /// Sector names. Key drops the dash in the structured finance names, so "Structured finance -
    /// senior" typed with a hyphen, or "structured finance senior", still matches by key: both give
    /// STRUCTUREDFINANCESENIOR.
    /// </summary>
    public const string SectorSovereign = "Sovereign and public finance";
    public const string SectorFinancials = "Financials";
    public const string SectorCorporates = "Nonfinancial corporates";
    public const string SectorSfSenior = "Structured finance — senior";
    public const string SectorSfMezzanine = "Structured finance — mezzanine";
    /// <summary>
    /// "Equity tranche" is mapped to this junior sector, not to an equity asset class.
    /// </summary>
    public const string SectorSfJunior = "Structured finance — junior";

    /// <summary>
    /// Mortgage status names. "In foreclosure" keys to INFORECLOSURE, so a bare "Foreclosure" is
    /// accepted only through its FORECLOSURE synonym entry.
    /// </summary>
    public const string Performing = "Performing";
    public const string Construction = "Construction";
    public const string Delinquent = "Delinquent";
    public const string Foreclosure = "In foreclosure";

    /// <summary>
    /// Life risk names returned by NormalizeLifeRisk. Words such as "Annuity" or "Unit-linked"
    /// reach them only through LifeRiskSynonyms.
    /// </summary>
    public const string Mortality = "Mortality";
    public const string CriticalIllness = "Critical illness";
    public const string Disability = "Disability";
    public const string LongTermCare = "Long-term care";
    public const string Longevity = "Longevity";
    public const string LongTermHealth = "Long-term health";
    public const string Savings = "Savings";

    /// <summary>
    /// Market development names returned by NormalizeMarket.
    /// </summary>
    public const string HighlyDeveloped = "Highly developed";
    public const string LessDeveloped = "Less developed";

    /// <summary>The asset column field names; each column is ColumnPrefix plus the field name.</summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } =
    [
        nameof(AssetRow.Class), nameof(AssetRow.RecoveryCategory), nameof(AssetRow.RatingInput),
        nameof(AssetRow.Sector), nameof(AssetRow.Tenor),
        nameof(AssetRow.Country), nameof(AssetRow.EquityGroup), nameof(AssetRow.RealEstateGroup), nameof(AssetRow.Ltv),
        nameof(AssetRow.Dscr), nameof(AssetRow.MortgageStatus)
    ];

    /// <summary>The liability column field names.</summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } =
    [
        nameof(LiabilityRow.Business), nameof(LiabilityRow.Region), nameof(LiabilityRow.Line),
        nameof(LiabilityRow.NetPremium), nameof(LiabilityRow.NetReserves),
        nameof(LiabilityRow.NonProportional), nameof(LiabilityRow.LifeRisk), nameof(LiabilityRow.NetAmountAtRisk),
        nameof(LiabilityRow.Market), nameof(LiabilityRow.LongevityCategory), nameof(LiabilityRow.OtherLifeCategory),
        nameof(LiabilityRow.DisabilityProduct),
        nameof(LiabilityRow.Claims), nameof(LiabilityRow.ClaimReserves), nameof(LiabilityRow.Country),
        nameof(LiabilityRow.ReserveConfidence), nameof(LiabilityRow.ReinsurerRating),
        nameof(LiabilityRow.ReinsuranceRecoverable)
    ];

    /// <summary>The trading portfolio column field names.</summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } =
    [
        nameof(TradeRow.RatingInput), nameof(TradeRow.Material)
    ];

    /// <summary>
    /// Canonical list for NormalizeInsurerType. Pick scans it with FirstOrDefault, but the names
    /// have distinct keys, so their order does not change which one matches.
    /// </summary>
    public static IReadOnlyList<string> InsurerTypes { get; } = [Life, NonLife, Composite];

    /// <summary>
    /// Businesses leaves out Composite. NormalizeBusiness does not read this list; it filters the
    /// result of NormalizeInsurerType instead, so a composite synonym such as "multiline" gives an
    /// empty string rather than a business.
    /// </summary>
    public static IReadOnlyList<string> Businesses { get; } = [Life, NonLife];

    /// <summary>
    ///     Synonyms accepted on import only; never written back.
    /// </summary>
    private static readonly Dictionary<string, string> InsurerTypeSynonyms = new(StringComparer.Ordinal)
    {
        ["LIFEINSURER"] = Life,
        ["LONGTERM"] = Life, ["LIFEREINSURER"] = Life,
        ["NONLIFEINSURER"] = NonLife,
        ["PC"] = NonLife, ["PROPERTYANDCASUALTY"] = NonLife, ["PROPERTYCASUALTY"] = NonLife,
        ["GENERAL"] = NonLife, ["GENERALINSURER"] = NonLife,
        ["SHORTTERM"] = NonLife, ["NONLIFEREINSURER"] = NonLife,
        ["MULTILINE"] = Composite, ["COMPOSITEINSURER"] = Composite, ["COMPOSITEREINSURER"] = Composite,
        ["LIFEANDNONLIFE"] = Composite
    };

    /// <summary>
    ///     Asset classes: the credit classes, then equity, real estate, exempt and other.
    /// </summary>
    public static IReadOnlyList<string> AssetClasses { get; } =
    [
        BondOrLoan, CommercialMortgage, ResidentialMortgage, BankDeposit, DepositWithCedent,
        ReinsuranceRecoverable, Coli, OtherChargeable,
        ListedEquity, UnlistedEquity, InfrastructureEquity, HedgeFund, Fund,
        InvestmentRealEstate, OwnerOccupiedRealEstate,
        Exempt, OtherAsset
    ];

    /// <summary>
    ///     Synonyms accepted on import only; never written back.
    /// </summary>
    private static readonly Dictionary<string, string> AssetClassSynonyms = new(StringComparer.Ordinal)
    {
        ["BOND"] = BondOrLoan, ["LOAN"] = BondOrLoan, ["BONDS"] = BondOrLoan, ["BONDSANDLOANS"] = BondOrLoan,
        ["FIXEDINCOME"] = BondOrLoan,
        ["COMMERCIALMORTGAGELOAN"] = CommercialMortgage, ["CRE"] = CommercialMortgage, ["CML"] = CommercialMortgage,
        ["RESIDENTIALMORTGAGELOAN"] = ResidentialMortgage, ["RML"] = ResidentialMortgage,
        ["MORTGAGE"] = ResidentialMortgage,
        ["CASH"] = BankDeposit, ["DEPOSIT"] = BankDeposit, ["CASHANDDEPOSITS"] = BankDeposit,
        ["BANKDEPOSITS"] = BankDeposit,
        ["DEPOSITSWITHCEDENTS"] = DepositWithCedent, ["FUNDSWITHHELD"] = DepositWithCedent,
        ["REINSURANCE"] = ReinsuranceRecoverable, ["REINSURANCERECOVERABLES"] = ReinsuranceRecoverable,
        ["REINSURERSSHARE"] = ReinsuranceRecoverable,
        ["COLI"] = Coli, ["BOLI"] = Coli,
        ["OTHERCHARGEABLE"] = OtherChargeable, ["OTHERCHARGEABLEASSETS"] = OtherChargeable,
        ["RECEIVABLE"] = OtherChargeable, ["RECEIVABLES"] = OtherChargeable, ["PREMIUMRECEIVABLES"] = OtherChargeable,
        ["EQUITY"] = ListedEquity, ["LISTED"] = ListedEquity,
        ["UNLISTED"] = UnlistedEquity, ["PRIVATEEQUITY"] = UnlistedEquity,
        ["INFRASTRUCTURE"] = InfrastructureEquity, ["ELIGIBLEINFRASTRUCTUREEQUITY"] = InfrastructureEquity,
        ["HEDGEFUNDS"] = HedgeFund,
        ["MUTUALFUND"] = Fund, ["CIU"] = Fund, ["FUNDCIU"] = Fund, ["COLLECTIVEINVESTMENT"] = Fund,
        ["PROPERTY"] = InvestmentRealEstate, ["REALESTATE"] = InvestmentRealEstate,
        ["INVESTMENTPROPERTY"] = InvestmentRealEstate,
        ["OWNUSE"] = OwnerOccupiedRealEstate, ["OWNEROCCUPIED"] = OwnerOccupiedRealEstate,
        ["OWNUSEPROPERTY"] = OwnerOccupiedRealEstate,
        ["EXEMPT"] = Exempt, ["NONCHARGEABLE"] = Exempt, ["NOCHARGE"] = Exempt,
        ["OTHER"] = OtherAsset, ["FIXEDASSET"] = OtherAsset, ["FIXEDASSETS"] = OtherAsset
    };

    /// <summary>
    /// Step4Items lists one override per sector in this same order, so the two lists must be
    /// reordered together.
    /// </summary>
    public static IReadOnlyList<string> Sectors { get; } =
    [
        SectorSovereign, SectorFinancials, SectorCorporates, SectorSfSenior, SectorSfMezzanine, SectorSfJunior
    ];

    /// <summary>
    /// Synonym keys must already be in Key form: upper case, letters and digits only. The
    /// dictionary compares them ordinally against Key's output, so a key containing a space or a
    /// lower-case letter could never be hit. For example "Banks" gives BANKS, which maps to
    /// Financials, and "insurers" maps to Financials too.
    /// </summary>
    private static readonly Dictionary<string, string> SectorSynonyms = new(StringComparer.Ordinal)
    {
        ["SOVEREIGN"] = SectorSovereign, ["SOVEREIGNPUBLICFINANCE"] = SectorSovereign,
        ["PUBLICFINANCE"] = SectorSovereign, ["GOVERNMENT"] = SectorSovereign,
        ["FINANCIAL"] = SectorFinancials, ["BANK"] = SectorFinancials, ["BANKS"] = SectorFinancials,
        ["INSURERS"] = SectorFinancials,
        ["CORPORATE"] = SectorCorporates, ["CORPORATES"] = SectorCorporates, ["NONFINANCIAL"] = SectorCorporates,
        ["NONFINANCIALCORPORATE"] = SectorCorporates,
        ["SFSENIOR"] = SectorSfSenior, ["SENIOR"] = SectorSfSenior, ["STRUCTUREDFINANCESENIOR"] = SectorSfSenior,
        ["SFMEZZANINE"] = SectorSfMezzanine, ["MEZZANINE"] = SectorSfMezzanine,
        ["STRUCTUREDFINANCEMEZZANINE"] = SectorSfMezzanine,
        ["SFJUNIOR"] = SectorSfJunior, ["JUNIOR"] = SectorSfJunior, ["STRUCTUREDFINANCEJUNIOR"] = SectorSfJunior,
        ["EQUITYTRANCHE"] = SectorSfJunior
    };

    /// <summary>
    /// Canonical mortgage statuses, scanned by key in Pick.
    /// </summary>
    public static IReadOnlyList<string> MortgageStatuses { get; } = [Performing, Construction, Delinquent, Foreclosure];

    /// <summary>
    /// Example: "Past due" keys to PASTDUE and becomes Delinquent. "In arrears" keys to INARREARS,
    /// also Delinquent. "Current" becomes Performing.
    /// </summary>
    private static readonly Dictionary<string, string> StatusSynonyms = new(StringComparer.Ordinal)
    {
        ["GOODSTANDING"] = Performing, ["INGOODSTANDING"] = Performing, ["CURRENT"] = Performing,
        ["CONSTRUCTIONLOAN"] = Construction, ["DEVELOPMENT"] = Construction,
        ["NONPERFORMING"] = Delinquent, ["PASTDUE"] = Delinquent, ["ARREARS"] = Delinquent, ["INARREARS"] = Delinquent,
        ["FORECLOSURE"] = Foreclosure, ["INPROCESSOFFORECLOSURE"] = Foreclosure
    };

    /// <summary>
    /// Canonical life risks. "long term care" keys to LONGTERMCARE and matches Long-term care
    /// directly, without a synonym.
    /// </summary>
    public static IReadOnlyList<string> LifeRisks { get; } =
        [Mortality, CriticalIllness, Disability, LongTermCare, Longevity, LongTermHealth, Savings];

    /// <summary>
    /// Example: "Unit-linked" keys to UNITLINKED, which maps to Savings. "Annuities" maps to
    /// Longevity. "Dread disease" keys to DREADDISEASE, which maps to Critical illness.
    /// </summary>
    private static readonly Dictionary<string, string> LifeRiskSynonyms = new(StringComparer.Ordinal)
    {
        ["PROTECTION"] = Mortality, ["DEATH"] = Mortality, ["TERM"] = Mortality, ["WHOLELIFE"] = Mortality,
        ["CI"] = CriticalIllness, ["DREADDISEASE"] = CriticalIllness,
        ["INCOMEPROTECTION"] = Disability, ["DISABILITYINCOME"] = Disability, ["PHI"] = Disability,
        ["LTC"] = LongTermCare,
        ["ANNUITY"] = Longevity, ["ANNUITIES"] = Longevity, ["PENSION"] = Longevity,
        ["HEALTHWITHAGINGRESERVES"] = LongTermHealth, ["AGINGRESERVES"] = LongTermHealth, ["AGEINGRESERVES"] = LongTermHealth,
        ["INVESTMENT"] = Savings, ["UNITLINKED"] = Savings, ["PARTICIPATING"] = Savings, ["ENDOWMENT"] = Savings
    };

    /// <summary>
    /// Canonical markets; "highly developed" matches by key without a synonym.
    /// </summary>
    public static IReadOnlyList<string> Markets { get; } = [HighlyDeveloped, LessDeveloped];

    /// <summary>
    /// Only these five whole keys are accepted. "Emerging markets" keys to EMERGINGMARKETS, which
    /// is neither a list key nor a synonym, so it normalizes to an empty string.
    /// </summary>
    private static readonly Dictionary<string, string> MarketSynonyms = new(StringComparer.Ordinal)
    {
        ["DEVELOPED"] = HighlyDeveloped, ["HIGH"] = HighlyDeveloped,
        ["LESS"] = LessDeveloped, ["EMERGING"] = LessDeveloped, ["DEVELOPING"] = LessDeveloped
    };

    /// <summary>
    /// The products are literal strings rather than constants, and DisabilitySynonyms repeats them
    /// as values. Renaming a product here without also renaming those values would make the
    /// synonyms return a name that is not in this list.
    /// </summary>
    public static IReadOnlyList<string> DisabilityProducts { get; } =
    [
        "Noncancelable disability income", "Other individual income", "Group long-term", "Group short-term",
        "Credit monthly outstanding balance", "Credit single premium with UPR", "Credit single premium without UPR",
        "Other disability income"
    ];

    /// <summary>
    /// "OTHER" here maps to the disability list's own other item. The asset class table uses the
    /// same key for OtherAsset, which does not conflict, because each Normalize method consults
    /// only its own table. "Non-cancellable" keys to NONCANCELLABLE and maps to Noncancelable
    /// disability income.
    /// </summary>
    private static readonly Dictionary<string, string> DisabilitySynonyms = new(StringComparer.Ordinal)
    {
        ["NONCANCELLABLEDISABILITYINCOME"] = "Noncancelable disability income",
        ["NONCANCELABLE"] = "Noncancelable disability income",
        ["NONCANCELLABLE"] = "Noncancelable disability income",
        ["INDIVIDUAL"] = "Other individual income",
        ["GROUPLTD"] = "Group long-term",
        ["GROUPSTD"] = "Group short-term",
        ["OTHER"] = "Other disability income"
    };

    /// <summary>
    /// Builds the comparison key: null becomes empty, every character that is not a letter or digit
    /// is dropped, and the rest is upper-cased with invariant culture. For example "Non-life" and
    /// "non life" both give NONLIFE, and "P&amp;C" gives PC.
    /// </summary>
    private static string Key(string value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string Pick(string value, IReadOnlyList<string> list, Dictionary<string, string> synonyms)
    {
        // The first chance goes to CanadaItemCatalog's category normalization with the same list.
        // Any non-empty result from it is returned unchanged; only an empty one falls through to
        // the key and synonym matching below.
        var canonical = CanadaItemCatalog.NormalizeCategory(value, list);
        if (canonical.Length > 0)
            return canonical;
        // Key accepts null, so a null value reaches this point as an empty key.
        var key = Key(value);
        // Input with no letters or digits (null, blank or punctuation only) returns empty here,
        // without scanning the list or the synonyms.
        if (key.Length == 0)
            return string.Empty;
        // Each canonical name's key is recomputed on every call. "NON-LIFE", "Nonlife" and " non
        // life " all give NONLIFE and return "Non-life", the list's own spelling.
        var hit = list.FirstOrDefault(x => Key(x) == key);
        if (hit is not null)
            return hit;
        // This is the last fallback. An unknown key gives an empty string rather than an
        // exception, so callers must treat an empty result as unrecognised. For example
        // "bond/loan" keys to BONDLOAN, which is in neither the list nor the synonyms, so it gives
        // an empty string.
        return synonyms.GetValueOrDefault(key, string.Empty);
    }

    /// <summary>
    /// Example: "Property &amp; Casualty" keys to PROPERTYCASUALTY and gives Non-life; "Long-term"
    /// keys to LONGTERM and gives Life.
    /// </summary>
    public static string NormalizeInsurerType(string value) => Pick(value, InsurerTypes, InsurerTypeSynonyms);

    /// <summary>
    ///     Life or Non-life; a composite or unknown value gives an empty string.
    /// </summary>
    public static string NormalizeBusiness(string value)
    {
        // Goes through the insurer type synonyms, so "General insurer" gives Non-life and "Life
        // reinsurer" gives Life.
        var type = NormalizeInsurerType(value);
        // Composite and the empty result of an unrecognised value both end up as an empty string
        // here.
        return type is Life or NonLife ? type : string.Empty;
    }

    /// <summary>
    /// Example: "Cash" gives Bank deposit, "Private equity" gives Unlisted equity, and "Funds
    /// withheld" gives Deposit with cedent.
    /// </summary>
    public static string NormalizeAssetClass(string value) => Pick(value, AssetClasses, AssetClassSynonyms);

    /// <summary>
    ///     One of the eight credit asset classes.
    /// </summary>
    public static bool IsCredit(string assetClass) => assetClass
        is BondOrLoan or BankDeposit or CommercialMortgage or DepositWithCedent or ResidentialMortgage
        or ReinsuranceRecoverable or Coli or OtherChargeable;

    /// <summary>
    ///     One of the five equity classes.
    /// </summary>
    public static bool IsEquity(string assetClass) =>
        assetClass is ListedEquity or UnlistedEquity or InfrastructureEquity or HedgeFund or Fund;

    /// <summary>
    ///     One of the two real estate classes.
    /// </summary>
    public static bool IsRealEstate(string assetClass) => assetClass is InvestmentRealEstate or OwnerOccupiedRealEstate;

    /// <summary>
    /// Example: "Government" gives Sovereign and public finance, and "Mezzanine" gives Structured
    /// finance — mezzanine.
    /// </summary>
    public static string NormalizeSector(string value) => Pick(value, Sectors, SectorSynonyms);

    /// <summary>
    /// Example: "Construction loan" gives Construction, and "Foreclosure" gives In foreclosure.
    /// </summary>
    public static string NormalizeMortgageStatus(string value) => Pick(value, MortgageStatuses, StatusSynonyms);

    /// <summary>
    /// Example: "Whole life" gives Mortality, and "LTC" gives Long-term care.
    /// </summary>
    public static string NormalizeLifeRisk(string value) => Pick(value, LifeRisks, LifeRiskSynonyms);

    /// <summary>
    /// Example: "Developed" gives Highly developed, and "Developing" gives Less developed.
    /// </summary>
    public static string NormalizeMarket(string value) => Pick(value, Markets, MarketSynonyms);

    /// <summary>
    /// Example: "Group LTD" keys to GROUPLTD and gives Group long-term; "Group long term" matches
    /// the list entry directly by key.
    /// </summary>
    public static string NormalizeDisabilityProduct(string value) =>
        Pick(value, DisabilityProducts, DisabilitySynonyms);

    /// <summary>
    ///     The report items: the key, what to enter, and what is used when nothing is entered.
    /// </summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } =
    [
        new("CommonEquity", "Common shareholders' equity (or policyholders' surplus) as reported (Table 1).",
            "The shared valuation's assets less its liabilities (an approximation: enter the reported equity)."),
        new("NoncontrollingInterests", "Equity noncontrolling interests (added, Table 1).", "0."),
        new("OwnShares", "Investments in own shares and treasury shares (deducted, Table 1).", "0."),
        new("ShareholderDistributions", "Shareholder distributions declared but not accrued (deducted, Table 1).", "0."),
        new("IntangibleAssets", "Goodwill and other intangible assets, net of related deferred tax (deducted, Table 1).", "0."),
        new("PostretirementAdjustment", "Adjustment for postretirement employee benefits, net of tax (signed, Table 1).", "0."),
        new("UnrealisedGainsAdjustment", "Adjustment for unrealised gains and losses on investments, net of tax (signed, Table 1).", "0."),
        new("NonLifeReserveAdjustment",
            "Non-life reserve adjustment, such as discounting or a reserve surplus or deficit, net of tax (signed, Table 1).", "0."),
        new("LifeReserveAdjustment",
            "Life reserve adjustment, such as the value in force allowed in TAC, net of tax (signed, Table 1).", "0."),
        new("OtherAceAdjustments", "Company-specific adjustments to adjusted common equity (signed, Table 1).", "0."),
        new("HighEquityHybrids", "High-equity-content hybrid capital (within the limits of Table 2).", "0."),
        new("IntermediateEquityHybrids", "Intermediate-equity-content hybrid capital (within the limits of Table 2).", "0."),
        new("DebtFundedCapital", "Debt-funded capital eligible in TAC (within the limits of Table 2).", "0."),
        new("NonInsuranceInvestments", "Investments in noninsurance subsidiaries and unconsolidated insurance subsidiaries " +
                                       "(deducted, Table 1).", "0."),
        new("PolicyholderCapital", "Policyholder capital available to absorb losses (added, Table 1).", "0."),
        new("ParticipatingUnrealisedGains",
            "Unrealised gains on investments backing participating life business (added, Table 1).", "0."),
        new("OtherTacAdjustments", "Company-specific adjustments to TAC (signed, Table 1).", "0."),
        new("NohcAssets", "Assets of a non-operating holding company subject to the haircut for structural " +
                          "subordination (the text after Table 2).", "0 (no haircut)."),
        new("CatLoss200",
            "Net aggregate natural catastrophe loss, 1 in 200 years, pretax (the 99.5% charge); 0 where the " +
            "catastrophe risk is immaterial.",
            "Step 3 of chart 6 where there is non-life business: the higher of 40% of the property and 10% of all " +
            "non-life net written premiums."),
        new("CatLoss250", "Net aggregate loss, 1 in 250 years (the 99.8% charge).",
            "Interpolated with the scaling factors 1.0, 1.2, 1.4 and 1.65."),
        new("CatLoss333", "Net aggregate loss, 1 in 333 years (the 99.95% charge).", "Interpolated with the scaling factors."),
        new("CatLoss500", "Net aggregate loss, 1 in 500 years (the 99.99% charge).", "Interpolated with the scaling factors."),
        new("CatAnnualAverageLoss", "Net aggregate annual average catastrophe loss, from the catastrophe models.",
            "No catastrophe premium is deducted from the losses (unless CatPremium is entered)."),
        new("CatOepLosses",
            "1 where the catastrophe losses are from the occurrence exceedance (OEP) curve: increased by 30% " +
            "(step 2 of chart 6).", "The aggregate exceedance (AEP) curve (step 1)."),
        new("CatPremium",
            "Catastrophe-related premium excluding expenses, deducted from the losses (steps 1 and 2 of chart 6).",
            "The annual average loss grossed up with the industry loss ratio of 50% and less the expense ratio of " +
            "30% (Appendix II)."),
        new("CatReinsurersShare",
            "Reinsurers' share of the stressed catastrophe losses, charged for contingent reinsurance credit risk " +
            "(Table 10).", "0."),
        new("ValueInForce", "Value of in-force life business, posttax, included in TAC (Table 31).", "0."),
        new("LongTermHealthAgingReserves", "Net aging reserves of long-term health business (Table 30).",
            "From the Liabilities rows with SP_LifeRisk Long-term health, else 0."),
        new("VariableAnnuity9999",
            "Variable annuity capital requirement at 99.99% from the insurer's stochastic modelling (CTE 99.75).", "0."),
        new("VariableAnnuity9995",
            "Variable annuity capital requirement at 99.95% (CTE 98.75).", "0."),
        new("VariableAnnuity998",
            "Variable annuity capital requirement at 99.8% (CTE 96.5).", "0."),
        new("VariableAnnuity995",
            "Variable annuity capital requirement at 99.5% (CTE 92).", "0."),
        new("RingFencedFunds9999", "Capital requirement of ring-fenced participating funds at 99.99%, in excess of " +
                                   "their policyholder capital.", "The 99.5% requirement × 2.2."),
        new("RingFencedFunds9995", "Ring-fenced funds at 99.95%.", "The 99.5% requirement × 1.7."),
        new("RingFencedFunds998",
            "Ring-fenced funds at 99.8%.",
            "The 99.5% requirement × 1.3 (the text on ring-fenced funds)."),
        new("RingFencedFunds995",
            "Ring-fenced funds at 99.5%: the deficiency of the funds' capital resources against their requirement.", "0 " +
                                                                                                                      "(no ring-fenced funds)."),
        new("MortgageInsurancePremium", "Mortgage insurance: the premium risk exposure (Table 20).", "0."),
        new("MortgageInsuranceReserves", "Mortgage insurance: net loss reserves (Table 20).", "0."),
        new("InterestRateNcmv9999",
            "Step 1a: the company-specific net change in market value at 99.99%, as a loss (chart 5).",
            "Step 1b, 2 or 3."),
        new("InterestRateNcmv9995", "Step 1a: the net change in market value at 99.95%.", "Step 1b, 2 or 3."),
        new("InterestRateNcmv998", "Step 1a: the net change in market value at 99.8%.", "Step 1b, 2 or 3."),
        new("InterestRateNcmv995", "Step 1a: the net change in market value at 99.5%.", "Step 1b, 2 or 3."),
        new("DurationMismatch",
            "Step 1b: the company-specific duration mismatch of the life, non-life and capital segments, years " +
            "(at least 0.5).", "Step 2 or 3, with the standard assumptions."),
        new("LifeOnerousStress",
            "Step 2: the yield stress most onerous for the life segment: 1 for up (assets longer than the " +
            "liabilities), -1 for down.", "Not known: step 3, the up scenario for every segment."),
        new("NonLifeOnerousStress",
            "Step 2: the yield stress most onerous for the non-life segment: 1 for up, -1 for down.", "Not known: " +
                                                                                                      "step 3."),
        new("NonLifeMeanTerm",
            "Mean term of the non-life liabilities, years; a third of it, at least one year, is the non-life duration " +
            "mismatch.", "The best-estimate-weighted duration of the non-life liabilities."),
        new("CapitalDuration",
            "Duration of the assets in excess of the insurance liabilities (the capital segment), years; at least " +
            "one.", "The value-weighted duration of the bonds, loans and mortgages."),
        new("Step4AdjustSovereign", "Step 4: move the rating inputs of sovereign and public finance by one category " +
                                    "(+1 up, -1 down).", "0."),
        new("Step4AdjustFinancials",
            "Step 4: move the rating inputs of financials by one category.", "0."),
        new("Step4AdjustCorporates",
            "Step 4: move the rating inputs of nonfinancial corporates by one category.", "0."),
        new("Step4AdjustSfSenior", "Step 4: move the rating inputs of senior structured finance by one category.", "0."),
        new("Step4AdjustSfMezzanine",
            "Step 4: move the rating inputs of mezzanine structured finance by one category.", "0."),
        new("Step4AdjustSfJunior", "Step 4: move the rating inputs of junior structured finance by one category.", "0."),
        new("UsdRate", "Units of the reporting currency per US dollar, for the tiers of Tables 21-25.",
            "From the shared exchange rates."),
        new("RegulatoryBreachRisk",
            "1 where there is a significant risk of breaching the minimum regulatory capital (capital and " +
            "earnings: Vulnerable).", "Flagged when the run's ratio for the regulatory regime of the domicile, where " +
                                      "the application calculates it, is below 100%.")
    ];

    /// <summary>
    ///     The item with the key, ignoring case and surrounding spaces; null if there is none.
    /// </summary>
    public static CanadaItemDefinition? Item(string key) =>
        Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     The items that may be entered with either sign.
    /// </summary>
    public static readonly IReadOnlySet<string> SignedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "CommonEquity", "PostretirementAdjustment", "UnrealisedGainsAdjustment", "NonLifeReserveAdjustment",
        "LifeReserveAdjustment", "OtherAceAdjustments", "OtherTacAdjustments", "ValueInForce",
        "Step4AdjustSovereign", "Step4AdjustFinancials", "Step4AdjustCorporates", "Step4AdjustSfSenior",
        "Step4AdjustSfMezzanine", "Step4AdjustSfJunior",
        "LifeOnerousStress", "NonLifeOnerousStress"
    };

    /// <summary>
    ///     The stress directions: entered, or assumed up.
    /// </summary>
    public static IReadOnlyList<string> OnerousStressItems { get; } =
        ["LifeOnerousStress", "NonLifeOnerousStress"];

    /// <summary>
    ///     The company-specific NCMV: chart 5 step 1a, taken as it comes.
    /// </summary>
    public static IReadOnlyList<string> NcmvItems { get; } =
        ["InterestRateNcmv9999", "InterestRateNcmv9995", "InterestRateNcmv998", "InterestRateNcmv995"];

    /// <summary>
    ///     The items read as flags: 1 for yes.
    /// </summary>
    public static readonly IReadOnlySet<string> FlagItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {"RegulatoryBreachRisk", "CatOepLosses"};

    /// <summary>
    ///     The ring-fenced funds requirements by confidence, from 99.99% down.
    /// </summary>
    public static IReadOnlyList<string> RingFencedItems { get; } =
        ["RingFencedFunds9999", "RingFencedFunds9995", "RingFencedFunds998", "RingFencedFunds995"];

    /// <summary>
    ///     The variable annuity requirements by confidence, from 99.99% down.
    /// </summary>
    public static IReadOnlyList<string> VariableAnnuityItems { get; } =
        ["VariableAnnuity9999", "VariableAnnuity9995", "VariableAnnuity998", "VariableAnnuity995"];

    /// <summary>
    ///     The catastrophe losses by return period, from 500 years down.
    /// </summary>
    public static IReadOnlyList<string> CatastropheLossItems { get; } =
        ["CatLoss500", "CatLoss333", "CatLoss250", "CatLoss200"];

    /// <summary>
    ///     Items entered in years.
    /// </summary>
    public static readonly IReadOnlySet<string> YearItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DurationMismatch", "NonLifeMeanTerm", "CapitalDuration"
    };

    /// <summary>
    ///     The step 4 overrides, in the order of Sectors.
    /// </summary>
    public static IReadOnlyList<string> Step4Items { get; } =
    [
        "Step4AdjustSovereign", "Step4AdjustFinancials", "Step4AdjustCorporates",
        "Step4AdjustSfSenior", "Step4AdjustSfMezzanine", "Step4AdjustSfJunior"
    ];
}
