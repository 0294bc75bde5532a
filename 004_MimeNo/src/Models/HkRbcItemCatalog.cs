/*
 * Holds the fixed vocabulary of the HKRBC inputs and turns free-text cells into it. String
 * constants give each dropdown value, read-only lists group them into the value sets, and the
 * column field lists name the HKRBC columns of the Assets, Liabilities and trade rows. Most
 * Normalize methods reduce their input with Key to an uppercase run of letters and digits, and
 * several first try the shared list matcher before an alias switch. Each alias switch ends in an
 * empty string for input it does not recognise. The predicates such as IsSpreadInstrument or
 * HasCatastropheFactor compare against the exact constant strings, so they expect normalised
 * values, not raw cell text, and Items with Item describe the scalar input items.
 */
namespace MimeNo.Models;

/// <summary>
/// The catalog of the HKRBC return: the HKRBC column fields of the input sheets, the dropdown
/// value sets, the normalisation of free-text inputs onto those sets, and the HKRBC input items
/// with their defaults.
/// </summary>
public static class HkRbcItemCatalog
{
    /// <summary>
    /// Joined to the field names of the column lists below: an item description refers to
    /// HKRBC_Moce, which is this prefix followed by the Moce field of LiabilityColumnFields.
    /// </summary>
    public const string ColumnPrefix = "HKRBC_";

    // -------------------------------------------------------------------
    // Dropdown sets.
    // -------------------------------------------------------------------

    public const string LongTerm = "Long-term";
    /// <summary>
    /// LongTerm and General carry the same text as BusinessLongTerm and BusinessGeneral, so a
    /// Company Type value and a Business value compare equal as strings even though different
    /// normalisers produce them.
    /// </summary>
    public const string General = "General";
    /// <summary>
    /// Composite exists only as a Company Type: NormalizeBusiness has no composite alias, so a
    /// liability row is either long-term or general.
    /// </summary>
    public const string Composite = "Composite";

    /// <summary>The rules basis (r.14).</summary>
    public const string Rules2024 = "2024";
    /// <summary>
    /// Both rules basis values are digits only, so each is already in Key form and
    /// NormalizeRulesBasis matches the constant itself as a case. For example "2026 rules" has the
    /// key 2026RULES and "L.N. 58 of 2026" has LN58OF2026, and both give Rules2026.
    /// </summary>
    public const string Rules2026 = "2026";

    /// <summary>The date from which the 2026 amendments apply.</summary>
    public static readonly DateTime Amendment2026Date = new(2026, 12, 31);

    /// <summary>The credit spread methods.</summary>
    public const string SpreadMethodRevaluation = "Revaluation";
    public const string SpreadMethodDuration = "Duration";

    /// <summary>The current estimate bases.</summary>
    public const string BasisShared = "Shared valuation";
    /// <summary>
    /// Returned by NormalizeCurrentEstimateBasis for aliases such as "Schedule 4" (key SCHEDULE4),
    /// "Sch 4", "HKRBC" or "Revalued"; the currencies that have such a curve are the ones in
    /// SpecifiedCurrencies.
    /// </summary>
    public const string BasisSpecifiedCurve = "Specified curve";

    /// <summary>The default Fund: the rest of the business.</summary>
    public const string RestOfBusiness = "Rest of business";

    /// <summary>Portfolio Rating column.</summary>
    public const string Unrated = "Unrated";

    /// <summary>The recognised rating notches; the caller converts any recognised scheme to this
    /// scale. NR is not a notch.</summary>
    private static readonly HashSet<string> RatingNotches = new(StringComparer.Ordinal)
    {
        "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", "BBB+", "BBB", "BBB-",
        "BB+", "BB", "BB-", "B+", "B", "B-", "CCC+", "CCC", "CCC-", "CC", "C", "D"
    };

    /// <summary>The currencies for which a specified curve exists.</summary>
    public static IReadOnlyList<string> SpecifiedCurrencies { get; } =
    [
        "HKD", "USD", "CNY", "THB", "GBP", "JPY", "TWD", "SGD", "EUR"
    ];

    // -------------------------------------------------------------------
    // The asset categories.
    // -------------------------------------------------------------------

    public const string CashInHand = "Cash in hand (notes and coins)";
    /// <summary>
    /// The category strings are display text with spaces, commas, brackets and em dashes; Key drops
    /// all of these, which is why the extra aliases in NormalizeAssetCategory are written as bare
    /// uppercase letters.
    /// </summary>
    public const string BankDeposit = "Bank deposit or cash at bank";
    /// <summary>
    /// GovernmentBond and MdbBond are both spread instruments in IsSpreadInstrument, as are the
    /// corporate bond, securitisation, loan and infrastructure debt categories.
    /// </summary>
    public const string GovernmentBond = "Government or central bank bond";
    public const string MdbBond = "Multilateral development bank or supranational bond (Sch. 10)";
    public const string CorporateBond = "Corporate or financial bond";
    public const string Securitisation = "Securitisation or structured product";
    public const string Loan = "Loan, mortgage loan or private debt";
    public const string InfrastructureDebt = "Infrastructure debt";
    public const string ListedEquityDeveloped = "Listed equity — developed market";
    public const string ListedEquityEmerging = "Listed equity — emerging market";
    public const string OtherEquity = "Other equity (unlisted, private equity)";
    /// <summary>
    /// StrategicInvestment and NonRegulatedAffiliate take an equity shock in IsEquity, alongside
    /// the listed, other and infrastructure equity categories.
    /// </summary>
    public const string StrategicInvestment = "Strategic investment";
    public const string NonRegulatedAffiliate = "Investment in a non-regulated affiliate";
    public const string InfrastructureEquityListed = "Infrastructure equity — listed";
    /// <summary>
    /// The listed and unlisted infrastructure equity categories are the only two that
    /// IsInfrastructureEquity accepts, and IsEquity accepts both as well.
    /// </summary>
    public const string InfrastructureEquityUnlisted = "Infrastructure equity — unlisted";
    public const string EquityFund = "Fund — equity";
    public const string BondFund = "Fund — fixed income";
    public const string MixedFund = "Fund — mixed";
    /// <summary>
    /// FundNoLookThrough is a fund for IsFund and an equity for IsEquity, but unlike the equity,
    /// fixed income and mixed funds it is not listed by IsSpreadInstrument.
    /// </summary>
    public const string FundNoLookThrough = "Fund — without look-through";
    public const string Property = "Property or REIT";
    /// <summary>
    /// CryptoAsset is in none of the classification predicates; the CryptoAssets item names the
    /// Assets rows of this category as its default.
    /// </summary>
    public const string CryptoAsset = "Crypto asset";
    /// <summary>
    /// ReinsuranceAsset and Receivable are counterparty default exposures in IsDefaultExposure,
    /// together with the bank deposit, past-due and other asset categories.
    /// </summary>
    public const string ReinsuranceAsset = "Reinsurance recoverable";
    public const string Receivable = "Premium or other receivable";
    /// <summary>
    /// Besides its display text, PastDue is reached through the aliases PASTDUE, PASTDUEOVERONEYEAR
    /// and PASTDUEMORETHANONEYEAR, and it counts as a default exposure.
    /// </summary>
    public const string PastDue = "Loan, receivable or premium past due over one year";
    /// <summary>
    /// Deducted is in none of the predicates below: it is neither a spread, equity, infrastructure
    /// equity or fund category nor a default exposure, and the same holds for cash in hand and
    /// property.
    /// </summary>
    public const string Deducted = "Deducted from capital (no stress)";
    /// <summary>
    /// NoStress is a default exposure in IsDefaultExposure; the aliases OTHERASSETNOSTRESS,
    /// NOSTRESS and OTHERASSET lead to it when the list matcher finds nothing.
    /// </summary>
    public const string NoStress = "Other asset (counterparty default risk)";

    /// <summary>Infrastructure Class (Assets): the reduction factor category of the investment.</summary>
    public const string InfrastructureCategoryA = "Category A";
    /// <summary>
    /// NormalizeInfrastructure turns "A", "Cat A" or "Category A" into these values in any case or
    /// spacing, and anything else into empty.
    /// </summary>
    public const string InfrastructureCategoryB = "Category B";

    /// <summary>Business selector (Liabilities): the part of the business a liability row belongs to.</summary>
    public const string BusinessLongTerm = "Long-term";
    public const string BusinessGeneral = "General";

    // -------------------------------------------------------------------
    // The long-term insurance classes (Table 7).
    // -------------------------------------------------------------------
    public const string ClassA = "A — Life and annuity";
    /// <summary>
    /// Every class string begins with its letter, so ClassLetter recovers the letter from the first
    /// character: ClassB gives "B".
    /// </summary>
    public const string ClassB = "B — Marriage and birth";
    /// <summary>
    /// Class C and Class H are the two classes that IsLinkedOrClassH picks out;
    /// NormalizeLongTermClass reaches C also from LINKED, UNITLINKED and INVESTMENTLINKED.
    /// </summary>
    public const string ClassC = "C — Linked long term";
    public const string ClassD = "D — Permanent health";
    /// <summary>
    /// Both TONTINE and TONTINES lead to Class E in NormalizeLongTermClass.
    /// </summary>
    public const string ClassE = "E — Tontines";
    public const string ClassF = "F — Capital redemption";
    public const string ClassG = "G — Retirement scheme management category I";
    public const string ClassH = "H — Retirement scheme management category II";
    public const string ClassI = "I — Retirement scheme management category III";

    // -------------------------------------------------------------------
    // The general insurance lines (Table 8).
    // -------------------------------------------------------------------
    public const string LineAccidentHealth = "Accident and health";
    /// <summary>
    /// NormalizeLine maps the numbers 1 to 22 through hard-coded cases that follow the order of
    /// these constants in Table8Lines, from 1 for accident and health to 22 for non-proportional
    /// pecuniary loss; reordering the list does not renumber those cases.
    /// </summary>
    public const string LineMotor = "Motor";
    /// <summary>
    /// The display text of LineAircraft is Aviation; AIRCRAFT, AIRCRAFTLIABILITY and 3 lead to it.
    /// </summary>
    public const string LineAircraft = "Aviation";
    /// <summary>
    /// MARINE, MARINEHULL and HULL all give Ships; the non-proportional marine line is reached only
    /// through NP or NONPROPORTIONAL forms or the number 18.
    /// </summary>
    public const string LineShips = "Ships";
    public const string LineGoodsInTransit = "Goods in transit";
    public const string LinePropertyDamage = "Property damage — direct";
    /// <summary>
    /// IsPropertyLine accepts this proportional line together with the direct property line and the
    /// non-proportional property line.
    /// </summary>
    public const string LinePropertyDamageProportional = "Property damage — proportional reinsurance";
    public const string LineEcConstruction = "Employees' compensation — construction";
    /// <summary>
    /// WORKERSCOMPENSATION and a bare EC map to this non-construction line; the construction line
    /// needs ECCONSTRUCTION, CONSTRUCTIONEC, its full name or 8.
    /// </summary>
    public const string LineEmployeesCompensation = "Employees' compensation — non-construction";
    public const string LineEcProportional = "Employees' compensation — proportional reinsurance";
    public const string LinePublicLiability = "General liability — public liability";
    public const string LineGeneralLiability = "General liability — other liability";
    public const string LineGeneralLiabilityProportional = "General liability — proportional reinsurance";
    /// <summary>
    /// Credit, suretyship, bonds, legal expenses, financial loss and the bare word OTHER all give
    /// this line in NormalizeLine.
    /// </summary>
    public const string LinePecuniaryLoss = "Pecuniary loss — credit and others";
    public const string LinePecuniaryLossProportional = "Pecuniary loss — proportional reinsurance";
    public const string LineNpAccidentHealth = "Non-proportional — accident and health";
    public const string LineNpMotor = "Non-proportional — motor";
    public const string LineNonProportionalMarine = "Non-proportional — marine, aviation and transport";
    public const string LineNonProportionalProperty = "Non-proportional — property damage";
    public const string LineNpEmployeesCompensation = "Non-proportional — employees' compensation";
    public const string LineNonProportionalCasualty = "Non-proportional — general liability";
    public const string LineNpPecuniaryLoss = "Non-proportional — pecuniary loss";

    /// <summary>The mortgage insurance lines.</summary>
    public const string LineMortgage = "Mortgage — onshore standard";
    /// <summary>
    /// The three mortgage lines follow the 22 Table 8 lines in GeneralLines, carry no line number
    /// alias, and are exactly the values IsMortgageLine accepts.
    /// </summary>
    public const string LineMortgageReverse = "Mortgage — onshore reverse";
    public const string LineMortgageOffshore = "Mortgage — offshore";

    /// <summary>The morbidity insurance categories (Table 10).</summary>
    public const string Morbidity1 = "1 — Medical expenses";
    /// <summary>
    /// Each morbidity category begins with its digit, and NormalizeMorbidityCategory accepts that
    /// digit alone or after the word Category.
    /// </summary>
    public const string Morbidity2 = "2 — Lump sum on a health event";
    public const string Morbidity3 = "3 — Short-term recurring payments";
    public const string Morbidity4 = "4 — Long-term recurring payments";

    /// <summary>The expense level regions (Table 11): each general insurance liability carries its
    /// region on the Liabilities sheet, defaulted from its currency.</summary>
    public const string ExpenseRegionMajor = "Canada, Japan, Switzerland, United Kingdom, United States";
    /// <summary>
    /// A region is reached either from a free-text name in NormalizeExpenseRegion or from a
    /// currency in ExpenseRegionOfCurrency; only the currency path falls back to the other markets
    /// for anything it does not list.
    /// </summary>
    public const string ExpenseRegionEea = "European Economic Area";
    /// <summary>
    /// EU, EUROPE, EUROPEANUNION and EEA give this region by name; by currency EUR and the nine
    /// other currencies in the EEA case do.
    /// </summary>
    public const string ExpenseRegionHongKong = "Hong Kong and other developed markets";
    /// <summary>
    /// Both OTHER and OTHERS, and the names CHINA, MACAO and MAINLAND, give this region;
    /// ExpenseRegionOfCurrency also returns it for a blank currency and for CNY, so RMB and CNH
    /// land here too.
    /// </summary>
    public const string ExpenseRegionOther = "Other markets";

    /// <summary>The liability components of each general insurance line: the outstanding claims
    /// and the premium liability.</summary>
    public const string OutstandingClaims = "Outstanding claims";
    /// <summary>
    /// NormalizeComponent maps claims, reserve and OCL wording to OutstandingClaims, and premium,
    /// PL or unexpired risk wording here.
    /// </summary>
    public const string PremiumLiability = "Premium liability";

    // -------------------------------------------------------------------
    // The catastrophe regions, perils and exposure bases.
    // -------------------------------------------------------------------
    public const string RegionHongKong = "Hong Kong";
    /// <summary>
    /// Hong Kong, Macao and South Korea are the regions with no earthquake factor in
    /// HasCatastropheFactor.
    /// </summary>
    public const string RegionMacao = "Macao";
    /// <summary>
    /// MAINLAND, MAINLANDCHINA, PRC, CHINA and CN lead to the Chinese Mainland region.
    /// </summary>
    public const string RegionMainland = "Chinese Mainland";
    public const string RegionTaiwan = "Taiwan";
    public const string RegionJapan = "Japan";
    public const string RegionSouthKorea = "South Korea";
    /// <summary>
    /// Indonesia is the only region without a windstorm factor in HasCatastropheFactor.
    /// </summary>
    public const string RegionIndonesia = "Indonesia";
    /// <summary>
    /// NormalizeRegion reaches Other only from OTHERREGION, OTHERS or REST and its display text; an
    /// unknown region gives empty, not Other.
    /// </summary>
    public const string RegionOther = "Other";
    /// <summary>
    /// NormalizePeril maps TYPHOON, WIND, TROPICALCYCLONE and STORM to windstorm, and QUAKE and EQ
    /// to earthquake.
    /// </summary>
    public const string PerilWindstorm = "Windstorm";
    /// <summary>
    /// HasCatastropheFactor(RegionJapan, PerilEarthquake) is true while the same peril in Hong
    /// Kong, Macao or South Korea is false; a region or peril outside these constants, empty
    /// included, is treated as having a factor.
    /// </summary>
    public const string PerilEarthquake = "Earthquake";
    /// <summary>
    /// The four exposure bases match columns 1 to 4 in NormalizeCatastropheBasis, accepted only in
    /// the form Column n: COLUMN1 gives direct and facultative, up to COLUMN4 for the
    /// non-proportional treaty.
    /// </summary>
    public const string CatDirect = "Direct and facultative";
    public const string CatProportional = "Proportional treaty";
    /// <summary>
    /// Sub-rule forms such as "4A", "4B" or "subrule 4a" and OWNASSESSMENT give the own estimate
    /// basis.
    /// </summary>
    public const string CatOwnEstimate = "Own estimate";
    public const string CatNonProportional = "Non-proportional treaty";

    /// <summary>The HKRBC column fields of the Assets sheet.</summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } =
    [
        "Category", "RatingBand", "Duration", "Fund", "PolicyholderShare", "FdbAbsorption",
        "GreenBond", "Infrastructure",
    ];

    /// <summary>The HKRBC column fields of the Liabilities sheet.</summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } =
    [
        "Business", "Class", "Line", "Component", "Fund", "GroupBusiness", "Moce", "MatchingAdjustment",
        "MaInterestUp", "MaInterestDown", "MaSpreadStress", "MaEquityStress", "NetPremium", "GrossPremium12m",
        "AverageLiability", "FdbAbsorption", "MorbidityCategory", "ShortTermCover", "ExpenseRegion",
    ];

    /// <summary>The HKRBC column fields of the trade rows.</summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } = ["CounterpartyBand", "Collateral", "Fund"];

    /// <summary>
    /// Reduces text to a comparison key: null becomes empty, every character that is not a letter
    /// or digit is dropped, and the rest is upper-cased invariantly. For example "Long-term
    /// insurer" becomes LONGTERMINSURER and "AA-" becomes AA, so every alias in the switches below
    /// has to be written in this bare form.
    /// </summary>
    private static string Key(string? value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Hands matching against a given value list to the shared matcher of CanadaItemCatalog; each
    /// list normaliser below tries it first and falls back to its own alias switch only when it
    /// returns an empty string.
    /// </summary>
    public static string NormalizeCategory(string? value, IReadOnlyList<string> list) =>
        CanadaItemCatalog.NormalizeCategory(value, list);

    /// <summary>The company types.</summary>
    public static IReadOnlyList<string> CompanyTypes { get; } = [LongTerm, General, Composite];

    /// <summary>
    /// The two rules bases, 2024 before 2026; RulesBasisLabel treats any value other than
    /// Rules2026, empty included, as the 2024 basis.
    /// </summary>
    public static IReadOnlyList<string> RulesBases { get; } = [Rules2024, Rules2026];

    /// <summary>The credit spread methods.</summary>
    public static IReadOnlyList<string> CreditSpreadMethods { get; } = [SpreadMethodRevaluation, SpreadMethodDuration];

    /// <summary>The current estimate bases.</summary>
    public static IReadOnlyList<string> CurrentEstimateBases { get; } = [BasisShared, BasisSpecifiedCurve];

    /// <summary>The credit rating bands (Portfolio Rating).</summary>
    public static IReadOnlyList<string> RatingBands { get; } = ["1", "2", "3", "4", "5", "6", "7", Unrated];

    /// <summary>The 26 asset categories (CashInHand to NoStress).</summary>
    public static IReadOnlyList<string> AssetCategories { get; } =
    [
        CashInHand, BankDeposit, GovernmentBond, MdbBond, CorporateBond, Securitisation, Loan, InfrastructureDebt,
        ListedEquityDeveloped, ListedEquityEmerging, OtherEquity, StrategicInvestment, NonRegulatedAffiliate,
        InfrastructureEquityListed, InfrastructureEquityUnlisted, EquityFund, BondFund, MixedFund,
        FundNoLookThrough, Property, CryptoAsset, ReinsuranceAsset, Receivable, PastDue, Deducted, NoStress,
    ];

    /// <summary>The infrastructure categories.</summary>
    public static IReadOnlyList<string> InfrastructureCategories { get; } = [InfrastructureCategoryA, InfrastructureCategoryB];

    /// <summary>The Business selector (Liabilities).</summary>
    public static IReadOnlyList<string> Businesses { get; } = [BusinessLongTerm, BusinessGeneral];

    /// <summary>Table 7: the long-term insurance classes.</summary>
    public static IReadOnlyList<string> LongTermClasses { get; } =
    [
        ClassA, ClassB, ClassC, ClassD, ClassE, ClassF, ClassG, ClassH, ClassI,
    ];

    /// <summary>Table 8: the lines of general insurance liabilities.</summary>
    public static IReadOnlyList<string> Table8Lines { get; } =
    [
        LineAccidentHealth, LineMotor, LineAircraft, LineShips, LineGoodsInTransit, LinePropertyDamage,
        LinePropertyDamageProportional, LineEcConstruction, LineEmployeesCompensation, LineEcProportional,
        LinePublicLiability, LineGeneralLiability, LineGeneralLiabilityProportional, LinePecuniaryLoss,
        LinePecuniaryLossProportional, LineNpAccidentHealth, LineNpMotor, LineNonProportionalMarine,
        LineNonProportionalProperty, LineNpEmployeesCompensation, LineNonProportionalCasualty, LineNpPecuniaryLoss,
    ];

    /// <summary>The mortgage lines.</summary>
    public static IReadOnlyList<string> MortgageLines { get; } =
    [
        LineMortgage, LineMortgageReverse, LineMortgageOffshore,
    ];

    /// <summary>Every value a Line cell may carry: the Table 8 lines followed by the mortgage lines.</summary>
    public static IReadOnlyList<string> GeneralLines { get; } = [.. Table8Lines, .. MortgageLines];

    /// <summary>True for the mortgage lines.</summary>
    public static bool IsMortgageLine(string line) => line is LineMortgage or LineMortgageReverse or LineMortgageOffshore;

    /// <summary>True for the property damage lines.</summary>
    public static bool IsPropertyLine(string line) => line is LinePropertyDamage or LinePropertyDamageProportional or LineNonProportionalProperty;

    /// <summary>Table 10: the morbidity categories.</summary>
    public static IReadOnlyList<string> MorbidityCategories { get; } =
    [
        Morbidity1, Morbidity2, Morbidity3, Morbidity4,
    ];

    /// <summary>Table 11: the expense level regions.</summary>
    public static IReadOnlyList<string> ExpenseRegions { get; } =
    [
        ExpenseRegionMajor, ExpenseRegionEea, ExpenseRegionHongKong, ExpenseRegionOther,
    ];

    /// <summary>The liability components.</summary>
    public static IReadOnlyList<string> Components { get; } = [OutstandingClaims, PremiumLiability];

    /// <summary>The 8 catastrophe regions.</summary>
    public static IReadOnlyList<string> CatastropheRegions { get; } =
    [
        RegionHongKong, RegionMacao, RegionMainland, RegionTaiwan, RegionJapan, RegionSouthKorea,
        RegionIndonesia, RegionOther,
    ];

    /// <summary>The two perils.</summary>
    public static IReadOnlyList<string> Perils { get; } = [PerilWindstorm, PerilEarthquake];

    /// <summary>Catastrophe Exposures basis of report.</summary>
    public static IReadOnlyList<string> CatastropheBases { get; } =
    [
        CatDirect, CatProportional, CatOwnEstimate, CatNonProportional,
    ];

    /// <summary>Normalise a Company Type input.</summary>
    public static string NormalizeCompanyType(string? value) =>
        Key(value ?? string.Empty) switch
        {
            "LONGTERM" or "LONGTERMINSURER" or "LIFE" or "LIFEINSURER" or "LT" => LongTerm,
            "GI" or "PC" or "GENERAL" or "NONLIFE" or "GENERALINSURER" or "PROPERTYANDCASUALTY" => General,
            "BOTH" or "COMPOSITE" or "COMPOSITEINSURER" => Composite,
            _ => string.Empty,
        };

    /// <summary>Normalise a rules basis input (r.14).</summary>
    public static string NormalizeRulesBasis(string? value) =>
        Key(value ?? string.Empty) switch
        {
            Rules2024 or "LN62" or "LN62OF2024" or "ASMADE" or "ORIGINAL" or "2024RULES" => Rules2024,
            Rules2026 or "LN58" or "LN58OF2026" or "2026RULES" or "AMENDED" or "2026AMENDMENTS" => Rules2026,
            _ => string.Empty,
        };

    /// <summary>The legal basis of a rules basis (r.14).</summary>
    public static string RulesBasisLabel(string basis) => basis == Rules2026
        ? "Cap. 41R as amended by L.N. 58 of 2026 (from 31 December 2026)"
        : "Cap. 41R as made (L.N. 62 of 2024, from 1 July 2024), with Table 11 and Sch. 7 Table 10 as amended by Ordinance 31 of 2025";

    /// <summary>Normalise a credit spread method input.</summary>
    public static string NormalizeCreditSpreadMethod(string? value) => LagicItemCatalog.NormalizeCreditSpreadMethod(value);

    /// <summary>Normalise a current estimate basis input. Shared best estimate and Specified
    /// risk-free curve are accepted as well.</summary>
    public static string NormalizeCurrentEstimateBasis(string? value) => Key(value ?? string.Empty) switch
    {
        "SHAREDVALUATION" or "SHARED" or "BESTESTIMATE" or "SHAREDBESTESTIMATE" => BasisShared,
        "SPECIFIEDCURVE" or "SPECIFIEDRISKFREECURVE" or "SCHEDULE4" or "SCH4" or "HKRBC" or "REGIMECURVE"
            or "REVALUED" => BasisSpecifiedCurve,
        _ => string.Empty,
    };

    /// <summary>Normalise a Fund value: the rest of the business is the default, and anything else
    /// is a named restricted fund.</summary>
    public static string NormalizeFund(string? value)
    {
        // Trimmed so that a cell of spaces counts as blank and a named fund is returned without
        // surrounding whitespace.
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            // A blank Fund is the rest of the business, so IsRestricted is false for it.
            return RestOfBusiness;
        }
        // The key is used only to recognise aliases of the rest of the business; the returned fund
        // name comes from the trimmed text.
        string key = Key(text);
        // "Rest of the business", "non-restricted", "Company" and "Other" all have keys in this
        // set and give RestOfBusiness.
        if (key is "REST" or "RESTOFBUSINESS" or "RESTOFTHEBUSINESS" or "NONRESTRICTED" or "COMPANY" or "OTHER")
        {
            return RestOfBusiness;
        }
        // Any other text is returned with its case and punctuation kept, so "Fund A" and "fund a"
        // give two different fund names.
        return text;
    }

    /// <summary>True when a Fund value names a restricted fund rather than the rest of the business.</summary>
    public static bool IsRestricted(string part) => part != RestOfBusiness;

    /// <summary>Normalise a credit rating band: the bands 1 to 7 (also as "Band n"), and the band of a
    /// rating notch; NR gives Unrated, an unknown rating gives empty.</summary>
    public static string NormalizeRatingBand(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            // Blank gives empty rather than Unrated; IsKnownBand accepts a blank value separately.
            return string.Empty;
        }
        string key = Key(text);
        // A bare digit 1 to 7 is already a band. The test runs on the key, so "3." also gives "3",
        // while "0" or "8" fall through to the rating lookup.
        if (key.Length == 1 && key[0] is >= '1' and <= '7')
        {
            return key;
        }
        // The key of "Band 5" or "band-5" is BAND5: five characters, the BAND prefix and a digit 1
        // to 7, so the digit alone is returned.
        if (key.Length == 5 && key.StartsWith("BAND", StringComparison.Ordinal) && key[4] is >= '1' and <= '7')
        {
            return key[4..];
        }
        // NR, Not rated and Unrated all map to Unrated here, before the rating lookup, which
        // rejects NR.
        if (key is "UNRATED" or "NR" or "NOTRATED")
        {
            return Unrated;
        }
        // The trimmed text, not the key, goes to BandFromRating, because Key would strip the plus
        // and minus signs of a notch such as BBB-.
        return BandFromRating(text);
    }

    /// <summary>The band of a rating notch by its letter grade: AAA 1, AA 2, A 3, BBB 4, BB 5, B 6,
    /// CCC and below 7. Returns empty when the rating is not recognised.</summary>
    public static string BandFromRating(string rating)
    {
        // RatingScale.CanonicalNotch converts the rating to a notch; the result is then checked
        // against the 22 notches of RatingNotches, with NR rejected explicitly.
        string notch = RatingScale.CanonicalNotch(rating);
        if (notch == "NR" || !RatingNotches.Contains(notch))
        {
            return string.Empty;
        }
        // RatingScale.Band gives a grade for the notch and the switch turns it into a band: AAA to
        // "1" through B to "6", and CCC, CC, C and D to "7"; any other grade gives empty.
        return RatingScale.Band(notch) switch
        {
            "AAA" => "1",
            "AA" => "2",
            "A" => "3",
            "BBB" => "4",
            "BB" => "5",
            "B" => "6",
            "CCC" or "CC" or "C" or "D" => "7",
            _ => string.Empty,
        };
    }

    /// <summary>The band of a CQS: 0 to 1, 1 to 2, 2 to 3, 3 to 4, 4 to 5, 5 to 6, 6 to 7.</summary>
    public static string BandFromCqs(int? cqs) => cqs switch
    {
        0 => "1",
        1 => "2",
        2 => "3",
        3 => "4",
        4 => "5",
        5 => "6",
        6 => "7",
        _ => string.Empty,
    };

    /// <summary>The position of a band in RatingBands; an unknown band counts as Unrated.</summary>
    public static int BandIndex(string band)
    {
        // Looks the band up in RatingBands, where "1" to "7" sit at positions 0 to 6 and Unrated
        // at 7. Matching is exact, so the display form "Band 3" or an empty string is not found.
        int index = RatingBands.ToList().IndexOf(band);
        // A band that is not found takes the last position, Count − 1 = 7, which is the position
        // of Unrated.
        return index < 0 ? RatingBands.Count - 1 : index;
    }

    /// <summary>The display value of a band.</summary>
    public static string BandDisplay(string band) => band == Unrated ? Unrated : $"Band {band}";

    /// <summary>True when a value is blank or names a recognised rating.</summary>
    public static bool IsKnownBand(string? value) =>
        (value ?? string.Empty).Trim().Length == 0 || NormalizeRatingBand(value).Length > 0;

    /// <summary>Normalise a currency input (uppercase, with RMB and CNH folded to CNY).</summary>
    public static string NormalizeCurrency(string? currency)
    {
        // Only case and surrounding spaces change; a null currency gives empty, which
        // IsSpecifiedCurrency does not find in SpecifiedCurrencies.
        string text = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // RMB and CNH become CNY, so IsSpecifiedCurrency("cnh") is true; every other code is
        // returned as it stands.
        return text is "RMB" or "CNH" ? "CNY" : text;
    }

    /// <summary>True when a currency has a specified curve.</summary>
    public static bool IsSpecifiedCurrency(string? currency) => SpecifiedCurrencies.Contains(NormalizeCurrency(currency));

    /// <summary>Normalise an asset category input. "OtherAssetNoStress" and "PastDue"
    /// ("PastDueMoreThanOneYear") are accepted as well.</summary>
    public static string NormalizeAssetCategory(string? value)
    {
        // The shared matcher is tried first against all 26 asset categories, and a non-empty
        // result is kept.
        string category = NormalizeCategory(value, AssetCategories);
        if (category.Length > 0)
        {
            return category;
        }
        // Only when it finds nothing are the extra aliases for NoStress and PastDue tried; any
        // other input gives empty.
        return Key(value ?? string.Empty) switch
        {
            "OTHERASSETNOSTRESS" or "NOSTRESS" or "OTHERASSET" => NoStress,
            "PASTDUE" or "PASTDUEOVERONEYEAR" or "PASTDUEMORETHANONEYEAR" => PastDue,
            _ => string.Empty,
        };
    }

    /// <summary>True when a category's shock acts on the credit spread.</summary>
    public static bool IsSpreadInstrument(string c) => c is GovernmentBond or MdbBond or CorporateBond or Securitisation or Loan
        or InfrastructureDebt or BondFund or MixedFund or EquityFund;

    /// <summary>True when a category takes an equity or infrastructure equity shock.</summary>
    public static bool IsEquity(string c) => c is ListedEquityDeveloped or InfrastructureEquityUnlisted or ListedEquityEmerging or OtherEquity
        or NonRegulatedAffiliate or StrategicInvestment or InfrastructureEquityListed or EquityFund or BondFund or MixedFund
        or FundNoLookThrough;

    /// <summary>True for Infrastructure equity: listed or unlisted.</summary>
    public static bool IsInfrastructureEquity(string c) => c is InfrastructureEquityListed or InfrastructureEquityUnlisted;

    /// <summary>True when a category is a fund.</summary>
    public static bool IsFund(string c) => c is EquityFund or BondFund or MixedFund or FundNoLookThrough;

    /// <summary>True for the categories that carry counterparty default exposure: bank deposits,
    /// reinsurance recoverables, receivables, past-due items and other assets.</summary>
    public static bool IsDefaultExposure(string c) => c is BankDeposit or ReinsuranceAsset or Receivable or PastDue or NoStress;

    /// <summary>Normalise an infrastructure category input (A or B).</summary>
    public static string NormalizeInfrastructure(string? value) => Key(value ?? string.Empty) switch
    {
        "A" or "CATEGORYA" or "CATA" => InfrastructureCategoryA,
        "B" or "CATEGORYB" or "CATB" => InfrastructureCategoryB,
        _ => string.Empty,
    };

    /// <summary>Normalise a business input.</summary>
    public static string NormalizeBusiness(string? value) => Key(value ?? string.Empty) switch
    {
        "LONGTERM" or "LIFE" or "LT" or "LONGTERMBUSINESS" => BusinessLongTerm,
        "GI" or "GENERAL" or "NONLIFE" or "GENERALBUSINESS" => BusinessGeneral,
        _ => string.Empty,
    };

    /// <summary>Normalise a Class of long-term business input (Table 7).</summary>
    public static string NormalizeLongTermClass(string? value)
    {
        // The shared matcher handles the full class names; the letter and name aliases below are
        // the fallback.
        string category = NormalizeCategory(value, LongTermClasses);
        if (category.Length > 0)
        {
            return category;
        }
        string key = Key(value ?? string.Empty);
        if (key.StartsWith("CLASS", StringComparison.Ordinal))
        {
            // The CLASS prefix is dropped so that "Class C" (key CLASSC) reaches the single-letter
            // case C; "Class" alone leaves an empty key, which gives empty.
            key = key[5..];
        }
        return key switch
        {
            "LIFE" or "LIFEANDANNUITY" or "ANNUITY" or "A" => ClassA,
            "MARRIAGEANDBIRTH" or "B" => ClassB,
            "LINKEDLONGTERM" or "INVESTMENTLINKED" or "LINKED" or "UNITLINKED" or "C" => ClassC,
            "PERMANENTHEALTH" or "D" => ClassD,
            "TONTINE" or "TONTINES" or "E" => ClassE,
            "CAPITALREDEMPTION" or "F" => ClassF,
            "G" => ClassG,
            "H" => ClassH,
            "I" => ClassI,
            _ => string.Empty,
        };
    }

    /// <summary>The letter of a class (A to I).</summary>
    public static string ClassLetter(string longTermClass) => longTermClass.Length > 0 ? longTermClass[..1] : string.Empty;

    /// <summary>True when a class is Class C or Class H.</summary>
    public static bool IsLinkedOrClassH(string longTermClass) => longTermClass is ClassC or ClassH;

    /// <summary>Normalise a line of general insurance liabilities input (Table 8 and the mortgage
    /// lines). Common row names, the line numbers 1 to 22 and the mortgage variants are accepted
    /// as well; Mortgage is the onshore standard line.</summary>
    public static string NormalizeLine(string? value)
    {
        // GeneralLines covers the 22 Table 8 lines and the three mortgage lines, so the shared
        // matcher sees all 25 before the aliases are tried.
        string category = NormalizeCategory(value, GeneralLines);
        if (category.Length > 0)
        {
            return category;
        }
        return Key(value ?? string.Empty) switch
        {
            "ACCIDENT" or "HEALTH" or "MEDICAL" or "ACCIDENTANDSICKNESS" or "AH" or "1" => LineAccidentHealth,
            "MOTORVEHICLE" or "LANDVEHICLES" or "MOTORVEHICLES" or "MOTORLIABILITY" or "2" => LineMotor,
            "AIRCRAFT" or "AIRCRAFTLIABILITY" or "3" => LineAircraft,
            "MARINE" or "SHIPSLIABILITY" or "MARINEHULL" or "HULL" or "4" => LineShips,
            "TRANSIT" or "CARGO" or "GOODS" or "5" => LineGoodsInTransit,
            "PROPERTY" or "PROPERTYDAMAGE" or "FIRE" or "FIREANDNATURALFORCES" or "PROPERTYDAMAGEDIRECT"
                or "DAMAGETOPROPERTY" or "ENGINEERING" or "6" => LinePropertyDamage,
            "PROPERTYPROPORTIONAL" or "PROPORTIONALPROPERTY" or "PROPERTYDAMAGEPROPORTIONAL" or "7" => LinePropertyDamageProportional,
            "ECCONSTRUCTION" or "CONSTRUCTIONEC" or "EMPLOYEESCOMPENSATIONCONSTRUCTION" or "8" => LineEcConstruction,
            "WORKERSCOMPENSATION" or "EC" or "ECNONCONSTRUCTION" or "EMPLOYEESCOMPENSATION" or "9" => LineEmployeesCompensation,
            "10" or "PROPORTIONALEC" or "ECPROPORTIONAL" or "EMPLOYEESCOMPENSATIONPROPORTIONAL" => LineEcProportional,
            "11" or "PUBLICLIABILITY" or "GENERALLIABILITYPUBLICLIABILITY" => LinePublicLiability,
            "12" or "OTHERLIABILITY" or "DIRECTORSANDOFFICERS" or "GENERALLIABILITY" or "PRODUCTLIABILITY"
                or "PROFESSIONALINDEMNITY" or "LIABILITY" => LineGeneralLiability,
            "13" or "LIABILITYPROPORTIONAL" or "PROPORTIONALLIABILITY" or "GENERALLIABILITYPROPORTIONAL" => LineGeneralLiabilityProportional,
            "CREDIT" or "SURETY" or "CREDITANDSURETYSHIP" or "14" or "PECUNIARYLOSS" or "FINANCIALLOSS" or "LEGALEXPENSES"
                or "SURETYSHIP" or "BONDS" or "OTHER" or "TRADECREDIT" or "MISCELLANEOUSFINANCIALLOSS"
                or "PECUNIARY" => LinePecuniaryLoss,
            "15" or "PROPORTIONALPECUNIARY" or "PECUNIARYPROPORTIONAL" or "PECUNIARYLOSSPROPORTIONAL" => LinePecuniaryLossProportional,
            "NPACCIDENTANDHEALTH" or "16" or "NPAH" or "NONPROPORTIONALACCIDENTANDHEALTH" => LineNpAccidentHealth,
            "NPMOTOR" or "17" or "NONPROPORTIONALMOTOR" => LineNpMotor,
            "NPMARINE" or "18" or "NPMAT" or "NONPROPORTIONALMARINE" or "NONPROPORTIONALMARINEAVIATIONANDTRANSPORT"
                or "NONPROPORTIONALTREATYMARINEAVIATIONANDTRANSPORT" => LineNonProportionalMarine,
            "19" or "NPPROPERTY" or "NONPROPORTIONALPROPERTY" or "NONPROPORTIONALPROPERTYDAMAGE" or "NONPROPORTIONALTREATYPROPERTY" => LineNonProportionalProperty,
            "20" or "NPEC" or "NPEMPLOYEESCOMPENSATION" or "NONPROPORTIONALEMPLOYEESCOMPENSATION" => LineNpEmployeesCompensation,
            "21" or "NPCASUALTY" or "NPLIABILITY" or "NONPROPORTIONALGENERALLIABILITY" or "NONPROPORTIONALCASUALTY"
                or "NONPROPORTIONALTREATYCASUALTY" or "NONPROPORTIONALLIABILITY" => LineNonProportionalCasualty,
            "22" or "NPPECUNIARY" or "NONPROPORTIONALPECUNIARYLOSS" => LineNpPecuniaryLoss,
            "MORTGAGE" or "MORTGAGEINSURANCE" or "MORTGAGEGUARANTEE" or "STANDARDMORTGAGE" or "ONSHORESTANDARDMORTGAGE" or "MIP" => LineMortgage,
            "REVERSEMORTGAGE" or "ONSHOREREVERSEMORTGAGE" => LineMortgageReverse,
            "OFFSHOREMORTGAGE" => LineMortgageOffshore,
            _ => string.Empty,
        };
    }

    /// <summary>Normalise a morbidity category input (Table 10).</summary>
    public static string NormalizeMorbidityCategory(string? value)
    {
        string category = NormalizeCategory(value, MorbidityCategories);
        if (category.Length > 0)
        {
            return category;
        }
        // The key is built again here because the matcher result is empty and the aliases need the
        // bare form.
        string key = Key(value ?? string.Empty);
        if (key.StartsWith("CATEGORY", StringComparison.Ordinal))
        {
            // Dropping the eight letters of CATEGORY lets "Category 3" (key CATEGORY3) reach the
            // digit case 3 and give Morbidity3.
            key = key[8..];
        }
        // LONGTERM gives category 4 here, whereas in the Business and Company Type normalisers the
        // same key means long-term business.
        return key switch
        {
            "MEDICAL" or "MEDICALEXPENSES" or "1" => Morbidity1,
            "LUMPSUM" or "CRITICALILLNESS" or "DREADDISEASE" or "2" => Morbidity2,
            "HOSPITALCASH" or "SHORTTERM" or "SHORTTERMRECURRING" or "3" => Morbidity3,
            "LONGTERMCARE" or "LONGTERM" or "LONGTERMRECURRING" or "DISABILITYINCOME"
                or "PERMANENTDISABILITY" or "4" => Morbidity4,
            _ => string.Empty,
        };
    }

    /// <summary>Normalise an expense region input (Table 11), including country and market names.</summary>
    public static string NormalizeExpenseRegion(string? value)
    {
        string category = NormalizeCategory(value, ExpenseRegions);
        if (category.Length > 0)
        {
            return category;
        }
        // Country and market names map to the table's regions; CHINA, MACAO and MAINLAND are other
        // markets, while TAIWAN, KOREA, HK and SINGAPORE join Hong Kong and the other developed
        // markets.
        return Key(value ?? string.Empty) switch
        {
            "CANADA" or "JAPAN" or "SWITZERLAND" or "UK" or "US" or "UNITEDKINGDOM" or "USA"
                or "UNITEDSTATES" or "UNITEDSTATESOFAMERICA" => ExpenseRegionMajor,
            "EUROPE" or "EU" or "EUROPEANUNION" or "EEA" => ExpenseRegionEea,
            "ISRAEL" or "TAIWAN" or "KOREA" or "HK" or "HONGKONG" or "DEVELOPED" or "AUSTRALIA"
                or "SANMARINO" or "SINGAPORE" or "OTHERDEVELOPED" or "SOUTHKOREA" or "NEWZEALAND" => ExpenseRegionHongKong,
            "OTHERS" or "OTHER" or "CHINA" or "MACAO" or "OTHERMARKETS" or "EMERGING" or "MAINLAND" => ExpenseRegionOther,
            _ => string.Empty,
        };
    }

    /// <summary>The default expense region of a liability currency: CAD, CHF, JPY, GBP and USD are
    /// the major markets; the EEA currencies (CZK, EUR, DKK, SEK, NOK, PLN, HUF, RON, BGN, ISK) are
    /// the European Economic Area; SGD, NZD, HKD, ILS, AUD, KRW and TWD are Hong Kong and the other
    /// developed markets; any other currency is the other markets.</summary>
    public static string ExpenseRegionOfCurrency(string? currency) => NormalizeCurrency(currency) switch
    {
        "CAD" or "CHF" or "JPY" or "GBP" or "USD" => ExpenseRegionMajor,
        "CZK" or "EUR" or "DKK" or "SEK" or "NOK" or "PLN" or "HUF" or "RON" or "BGN" or "ISK" => ExpenseRegionEea,
        "SGD" or "NZD" or "HKD" or "ILS" or "AUD" or "KRW" or "TWD" => ExpenseRegionHongKong,
        _ => ExpenseRegionOther,
    };

    /// <summary>Normalise a component input.</summary>
    public static string NormalizeComponent(string? value) => Key(value ?? string.Empty) switch
    {
        "OUTSTANDINGCLAIMS" or "OCL" or "OUTSTANDINGCLAIMSLIABILITY" or "CLAIMS" or "RESERVE" or "RESERVES" => OutstandingClaims,
        "PREMIUMSLIABILITY" or "PREMIUM" or "PREMIUMS" or "PREMIUMLIABILITY" or "PREMIUMLIABILITIES" or "PL" or "UNEXPIREDRISK" => PremiumLiability,
        _ => string.Empty,
    };

    /// <summary>Normalise a catastrophe region input.</summary>
    public static string NormalizeRegion(string? value)
    {
        string category = NormalizeCategory(value, CatastropheRegions);
        if (category.Length > 0)
        {
            return category;
        }
        // Two-letter codes HK, MO, CN, TW, JP, KR and ID are accepted, as are the spellings MACAU,
        // KOREA and MAINLANDCHINA; any other input gives empty.
        return Key(value ?? string.Empty) switch
        {
            "HK" or "HONGKONGSAR" => RegionHongKong,
            "MO" or "MACAU" => RegionMacao,
            "CN" or "CHINA" or "MAINLAND" or "MAINLANDCHINA" or "PRC" => RegionMainland,
            "TW" => RegionTaiwan,
            "JP" => RegionJapan,
            "KR" or "KOREA" or "REPUBLICOFKOREA" => RegionSouthKorea,
            "ID" => RegionIndonesia,
            "OTHERREGION" or "OTHERS" or "REST" => RegionOther,
            _ => string.Empty,
        };
    }

    /// <summary>Normalise a peril input.</summary>
    public static string NormalizePeril(string? value) => Key(value ?? string.Empty) switch
    {
        "WINDSTORM" or "TYPHOON" or "WIND" or "TROPICALCYCLONE" or "STORM" => PerilWindstorm,
        "QUAKE" or "EARTHQUAKE" or "EQ" => PerilEarthquake,
        _ => string.Empty,
    };

    /// <summary>True when a catastrophe exposure has a catastrophe scale factor. There is no
    /// earthquake factor for Hong Kong, Macao or South Korea, and no windstorm factor for Indonesia.</summary>
    public static bool HasCatastropheFactor(string region, string peril) =>
        !(peril == PerilEarthquake && region is RegionHongKong or RegionMacao or RegionSouthKorea) &&
        !(peril == PerilWindstorm && region == RegionIndonesia);

    /// <summary>Normalise a catastrophe exposure basis input, including the column numbers 1 to 4.</summary>
    public static string NormalizeCatastropheBasis(string? value)
    {
        string category = NormalizeCategory(value, CatastropheBases);
        if (category.Length > 0)
        {
            return category;
        }
        // Treaty wording such as QUOTASHARE, EXCESSOFLOSS or XL decides between the proportional
        // and non-proportional bases; EVENTLIMIT is proportional and TREATYLIMIT non-proportional.
        return Key(value ?? string.Empty) switch
        {
            "DIRECT" or "FACULTATIVE" or "DIRECTANDFACULTATIVE" or "SUMINSURED" or "COLUMN1" => CatDirect,
            "QUOTASHARE" or "EVENTLIMIT" or "COLUMN2" or "PROPORTIONAL" or "PROPORTIONALTREATY" => CatProportional,
            "OWNESTIMATE" or "COLUMN3" or "SUBRULE4A" or "SUBRULE4B" or "4A" or "4B" or "OWNASSESSMENT" => CatOwnEstimate,
            "TREATYLIMIT" or "COLUMN4" or "EXCESSOFLOSS" or "XL" or "NONPROPORTIONAL" or "NONPROPORTIONALTREATY" => CatNonProportional,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The scalar input items, each built from a key, a description and a default text, with a
    /// fourth argument true on some entries. Several items replace a modelled or derived amount
    /// when filled in, and their default text names what is used otherwise.
    /// </summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } =
    [
        // ---- Capital assumptions and the risk modules ----------------------------------
        new("CountercyclicalAdjustment", "Countercyclical adjustment the IA published for the quarter, added to the stress factors of developed and emerging market listed equities, portfolio investments of no look-through and other equities (r.49(2)(a); kept within ±10%).",
            "0 (the adjustment is not applied).", true),
        new("InfrastructureParameterCreditSpread", "Rules basis 2026: the Parameter of the Category A credit spread reduction factor 0.7 − 0.1 × Parameter (Table 4A), set by Gazette notice.",
            "0."),
        new("InfrastructureParameterEquity", "Rules basis 2026: the Parameter of the Category A equity reduction factors 0.8 / 0.7 − 0.1 × Parameter (Table 5A), set by Gazette notice.",
            "0."),
        new("TransitionalArrangement", "1 when the IA has approved the transitional arrangement of r.88: the market risk capital amount is multiplied by the Table 21 percentage of the valuation date (50% to 30 June 2025, 60% to 30 June 2026, 80% to 30 June 2027, then 100%).",
            "0 (no transitional arrangement)."),
        new("TransitionalMarketRiskReduction", "A reduction of the market risk capital amount under r.88 entered as an amount (replaces the Table 21 percentage; to 30 June 2027).",
            "The Table 21 percentage when TransitionalArrangement is 1, else none."),
        new("LifeInsuranceRiskCapital", "Life insurance risk capital amount when calculated outside the tool (replaces the modelled amount; r.52–59).",
            "Modelled from the insurance component projections."),
        new("MoceRate", "Margin over current estimate as a share of the net current estimate, for the blocks without HKRBC_Moce that are not modelled.",
            "0 and a note (enter HKRBC_Moce).", true),
        new("NaturalCatastropheNetLoss", "General: the natural catastrophe net loss when assessed outside the tool or under an approved own assessment (r.67; replaces the Catastrophe Exposures section).",
            "From the Catastrophe Exposures section (r.68)."),
        new("ManMadeNonSystemicNetLoss", "General: net loss of the man-made non-systemic catastrophe scenarios (explosion or conflagration, marine vessel, aircraft, default of a large principal; r.69), with the counterparty default charge on the recoveries.",
            "0."),
        new("ManMadeSystemicNetLoss", "General: net loss of the man-made systemic catastrophe scenario (r.70: 100% of the next 12 months' expected gross earned premium of direct and proportional trade credit business and 250% of non-proportional, net of reinsurance), with the counterparty default charge on the recoveries.",
            "0."),
        new("PeakZoneScaleDown", "Rules basis 2026: the scale-down factor of r.68(9)(c) applied to the adjusted natural catastrophe net loss.",
            "1 (no scale-down).", true),
        new("MortgageCatastrophePremiumRisk", "General: the catastrophe and premium risk capital amount of onshore standard mortgage insurance (r.75: risk-in-force × 2.72% × the Table 15 LTV factor × the Table 13 loss given default factor, net of reinsurance, plus the counterparty default charge on the recoveries), calculated outside the tool.",
            "0 (the onshore standard business carries its reserve risk only)."),
        new("MortgageInsuranceRiskCapital", "General: the mortgage insurance risk capital amount (r.72) when calculated outside the tool (replaces the modelled amount).",
            "From the mortgage lines (onshore standard r.73–75, onshore reverse r.76, offshore r.77–80) and MortgageCatastrophePremiumRisk."),
        new("MortgageReverseUnsettledRecoveries", "General: onshore reverse mortgage insurance, the expected recoveries from property disposal not yet settled, net of reinsurance (r.76(c): × 30%).",
            "The net outstanding claims of the onshore reverse mortgage rows (a model assumption)."),
        new("MortgageOffshoreNextYearPremium", "General: offshore mortgage insurance, the expected net earned premium of the next 12 months (r.80(a): the catastrophe risk base, × the Table 18 factor).",
            "HKRBC_NetPremium of the offshore mortgage rows, the r.65(2) premium base of r.79 (a model assumption)."),
        new("ReinsurerBand", "Credit rating band (1–7) of the reinsurers holding the ceded share of the Liabilities rows and the catastrophe recoveries (counterparty default risk, r.81 Table 19; r.68(9)).",
            "Unrated (6.2%)."),
        new("OtherCounterpartyExposure", "Other balance-sheet exposures in the counterparty default risk not entered as Assets rows (receivables, deposits), reporting currency.",
            "0."),
        new("OtherCounterpartyBand", "Credit rating band (1–7) of OtherCounterpartyExposure.",
            "Unrated."),

        // ---- Loss absorbing capacity (r.43 and r.44) ----------------------------------
        new("FutureDiscretionaryBenefits", "Present value of future discretionary benefits in the base scenario, net of reinsurance (PV FDB base of r.43(5)).",
            "The present value of the participating dividends of the modelled blocks."),
        new("MinimumFutureDiscretionaryBenefits", "Present value of the lowest future discretionary benefits allowed by the board-approved policy, net of reinsurance (PV FDB min of r.43(5)); the LAC cap is FDB base − FDB min.",
            "0."),
        new("EffectiveTaxRate", "Effective tax rate of the loss absorbing capacity of deferred tax (r.44; capped at the 16.5% profits tax rate).",
            "No adjustment for tax effect.", true),
        new("TaxAdjustmentLimit", "Largest adjustment for tax effect the insurer can support (recoverability of the tax relief under stress).",
            "No limit."),

        // ---- Prescribed capital amount and capital base -------------------------------
        new("OtherPcaAdjustment", "Any other item the IA specifies to adjust the prescribed capital amount (signed).",
            "0."),
        new("LongTermGrossPremiumPriorYear", "Annual gross premium of specified long-term business (other than Class C and H) for the financial year before the most recent one: the premium growth component of r.86(4)(b).",
            "No premium growth component."),
        new("GeneralGrossPremiumPriorYear", "Annual gross premium of general business for the financial year before the most recent one: the premium growth component of r.86(5)(b).",
            "No premium growth component."),
        new("ValuationAdjustment", "Current estimate and other Part 4 values less the shared valuation (signed, net of tax; positive reduces Unlimited Tier 1).",
            "0: the shared values are the Part 4 values."),
        new("GoodwillIntangibles", "Goodwill and other intangible assets, net of associated deferred tax (r.8(3)(a)–(b)).",
            "0."),
        new("DeferredTaxAssets", "Deferred tax assets net of deferred tax liabilities of the same tax authority: deducted from UT1 and counted in Tier 2 (r.8(3)(d), r.10(1)(c)).",
            "0."),
        new("DefinedBenefitSurplus", "Defined benefit pension fund surplus (r.8(3)(c)).",
            "0."),
        new("OwnCreditGains", "Fair value gains on own liabilities from the insurer's own credit standing (r.8(3)(e)).",
            "0."),
        new("SubsidiaryHoldings", "Holdings in non-consolidated subsidiaries and their capital shortfall (r.8(3)(f)–(g)).",
            "0."),
        new("AffiliateHoldings", "Holdings in regulated financial affiliates (r.8(3)(h)).",
            "0."),
        new("OwnTier1Holdings", "Holdings of own Tier 1 instruments and reciprocal cross-holdings (r.8(3)(i)–(j)).",
            "0."),
        new("EncumberedAssetsExcess", "Encumbered assets in excess of the related liabilities and capital: deducted from UT1 and counted in Tier 2 (r.8(3)(k), r.10(1)(d)).",
            "0."),
        new("NegativeReservesExcess", "Negative reserves of the long-term or general business above the corresponding PCA: deducted from UT1 and counted in Tier 2 (r.8(3)(l), r.10(1)(e)).",
            "0."),
        new("RestrictedCapitalExcess", "Restricted capital component in excess of its prescribed capital amount: deducted from UT1 and counted in Tier 2 (r.8(3)(m), r.10(1)(f)).",
            "0."),
        new("NonQualifyingReinsurance", "Reinsurance assets under arrangements that do not qualify (r.8(3)(n)).",
            "0."),
        new("CryptoAssets", "Rules basis 2024: crypto assets and commitments to buy them, deducted from UT1 (r.8(3)(o)).",
            "The Assets rows of category Crypto asset."),
        new("OtherUt1Adjustments", "Other adjustments to Unlimited Tier 1 (signed).",
            "0."),
        new("LimitedTier1", "Limited Tier 1 capital instruments meeting Sch. 2 (eligible up to 10% of the PCA; the excess counts as Tier 2).",
            "0."),
        new("Tier2Instruments", "Tier 2 capital instruments meeting Sch. 3 (eligible up to 50% of the PCA with the items moved to Tier 2).",
            "0."),

        // ---- Reconciliation -------------------------------------------------------------
        new("ExpectedPca", "Optional: the prescribed capital amount from the filed return, to reconcile the result.",
            "No reconciliation."),
        new("ExpectedCapitalBase", "Optional: the capital base from the filed return.",
            "No reconciliation."),
        new("ExpectedSolvencyRatio", "Optional: the ratio of the capital base to the PCA from the filed return or disclosure.",
            "No reconciliation.", true),
    ];

    /// <summary>
    /// Compares the trimmed key case-insensitively with each item's Key and returns the first
    /// match, or null when none matches; a null key is treated as empty.
    /// </summary>
    public static CanadaItemDefinition? Item(string key) =>
        Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
}
