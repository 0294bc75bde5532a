using System.ComponentModel;

namespace MimeNo.Models;

/// <summary>
/// The published vocabulary of the calculator's grid columns and combo choices: the exposure categories
/// (应对市场风险基础资产), the ratings (信用等级), the insurance lines, the row sources, stated once so a
/// file, a run and the screen agree on the same words.
/// </summary>
public static class CrossItemCatalog
{
    /// <summary>Column header under which the structure grids carry these extension values.</summary>
    public const string ColumnPrefix = "CROSS_";

    /// <summary>The three company types (人身险, 财险, 再保险).</summary>
    public const string Life = "Life", PropertyCasualty = "Property and casualty", Reinsurer = "Reinsurer";

    /// <summary>The company-type vocabulary the calculator uses end to end (the canonical labels).</summary>
    public static IReadOnlyList<string> CompanyTypes { get; } =
        new[] { Life, PropertyCasualty, Reinsurer };

    /// <summary>Maps the clerk's wording (中文, Life/P&amp;C/Reinsurer) to the canonical label, or "" when unknown.</summary>
    public static string NormalizeCompanyType(string value)
    {
        // Every character that is not a letter or digit is dropped before matching, so "P&C", "P &
        // C" and "pc" all reduce to "PC", and "Life insurer" becomes "LIFEINSURER". Null and an
        // all-punctuation value reduce to a key that matches no arm and yield "".
        string key = new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        // Upper-casing only affects Latin letters, so the Chinese arms must match the stripped
        // input exactly. The Latin arms are written in upper case with no spaces because the key
        // has already been folded that way.
        return key.ToUpperInvariant() switch
        {
            "LIFE" or "LIFEINSURER" or "PERSONAL" or "人身险" or "人身保险公司" => Life,
            "财产险" or "财产保险公司" or "PROPERTYANDCASUALTY" or "PROPERTYCASUALTY" or "PC" or "NONLIFE" or "GENERAL" => PropertyCasualty,
            "REINSURANCE" or "再保险" or "RE" or "REINSURER" or "再保险公司" => Reinsurer,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The clerk-facing exposure categories, in the order of their table. A written file and a
    /// grid choice both carry one of these values.
    /// </summary>
    public const string
        Cash = "Cash and reverse repo",
        GovernmentBond = "Government bond (CGB, local government, central bank)",
        PolicyBankBond = "Policy-bank bond",
        AgencyBond = "Government-supported agency bond",
        CorporateBond = "Corporate or financial bond",
        DepositLargeBank = "Deposit — large state-owned or policy bank",
        DepositJointStock = "Deposit — joint-stock bank",
        DepositCityCommercial = "Deposit — city commercial or foreign bank",
        DepositRural = "Deposit — rural commercial bank",
        DepositOther = "Deposit — other bank",
        InterbankLending = "Interbank lending",
        PolicyLoan = "Policy loan",
        Loan = "Loan (looked through, normal)",
        NonBasicDebt = "Non-basic asset — debt (looked through)",
        DebtInvestmentPlan = "Infrastructure debt investment plan",
        AbsPlan = "Asset-backed plan (exempt from look-through)",
        NoLookThrough = "Non-basic asset — cannot be looked through",
        EquityMainBoard = "Listed equity — main board",
        EquityCsi300 = "Listed equity — CSI 300 constituent",
        EquityDividendLowVol = "Listed equity — CSI Dividend Low Volatility 100 constituent",
        EquityChiNext = "Listed equity — ChiNext",
        EquityStar = "Listed equity — STAR Market",
        EquityUnlisted = "Unlisted equity",
        EquityUnlistedStrategic = "Unlisted equity — strategic emerging industry",
        SubsidiaryInsurance = "Long-term equity — insurance subsidiary",
        SubsidiaryOther = "Long-term equity — non-insurance subsidiary",
        AssociateListed = "Long-term equity — listed associate or joint venture",
        AssociateUnlisted = "Long-term equity — unlisted associate or joint venture",
        FundMoneyMarket = "Fund — money market",
        FundBond = "Fund — bond",
        FundEquity = "Fund — equity",
        FundMixed = "Fund — mixed, commodity or derivative",
        ConvertibleBond = "Convertible or exchangeable bond",
        Preferred = "Preferred stock or perpetual capital bond",
        Reit = "Public infrastructure REIT (not looked through)",
        PropertyCity = "Investment property — municipality, provincial capital or planned city",
        PropertyOther = "Investment property — other location",
        OverseasShortFixedIncome = "Overseas fixed income — interbank CD or short-term note",
        OverseasFixedIncome = "Overseas fixed income",
        OverseasMoneyMarketFund = "Overseas fund — money market",
        OverseasBondFund = "Overseas fund — bond",
        OverseasListedEquity = "Overseas listed equity or equity fund",
        OverseasUnlistedEquity = "Overseas unlisted equity",
        OverseasProperty = "Overseas real estate",
        ReinsuranceDomestic = "Reinsurance asset — domestic reinsurer",
        ReinsuranceOverseasCollateralised = "Reinsurance asset — overseas reinsurer, collateralised",
        ReinsuranceOverseasUncollateralised = "Reinsurance asset — overseas reinsurer, uncollateralised",
        ReinsuranceOverseasNonCompliant = "Reinsurance asset — overseas reinsurer, not meeting the requirements",
        Retrocession = "Retrocession asset — overseas retrocessionaire (rated)",
        PremiumReceivable = "Premium receivable",
        AgriculturePremiumReceivable = "Premium receivable — agriculture or government subsidy",
        ReinsuranceReceivable = "Inward reinsurance receivable",
        OtherReceivable = "Other receivable",
        InterestReceivable = "Interest receivable",
        ThirdPartyPayment = "Third-party payment balance",
        NonAdmitted = "Non-admitted asset (no charge)",
        OtherAsset = "Other asset (no charge)";

    /// <summary>The exposure categories an asset row may carry, in table order.</summary>
    public static IReadOnlyList<string> AssetCategories { get; } = new[]
    {
        Cash, GovernmentBond, PolicyBankBond, AgencyBond, CorporateBond,
        DepositLargeBank, DepositJointStock, DepositCityCommercial, DepositRural, DepositOther,
        InterbankLending, PolicyLoan, Loan, NonBasicDebt, DebtInvestmentPlan, AbsPlan, NoLookThrough,
        EquityMainBoard, EquityCsi300, EquityDividendLowVol, EquityChiNext, EquityStar, EquityUnlisted,
        EquityUnlistedStrategic, SubsidiaryInsurance, SubsidiaryOther, AssociateListed, AssociateUnlisted,
        FundMoneyMarket, FundBond, FundEquity, FundMixed, ConvertibleBond, Preferred, Reit,
        PropertyCity, PropertyOther,
        OverseasShortFixedIncome, OverseasFixedIncome, OverseasMoneyMarketFund, OverseasBondFund,
        OverseasListedEquity, OverseasUnlistedEquity, OverseasProperty,
        ReinsuranceDomestic, ReinsuranceOverseasCollateralised, ReinsuranceOverseasUncollateralised,
        ReinsuranceOverseasNonCompliant, Retrocession,
        PremiumReceivable, AgriculturePremiumReceivable, ReinsuranceReceivable, OtherReceivable,
        InterestReceivable, ThirdPartyPayment, NonAdmitted, OtherAsset
    };

    /// <summary>The grid columns of an asset row, by field name.</summary>
    public static IReadOnlyList<string> AssetColumnFields { get; } = new[]
    {
        "Category", "Rating", "Duration", "Market", "HoldingYears", "Counterparty", "Green", "CapitalRatio",
        "AgeMonths", "Layers", "Account"
    };

    /// <summary>The grid columns of a liability row, by field name.</summary>
    public static IReadOnlyList<string> LiabilityColumnFields { get; } = new[]
    {
        "Line", "Business", "Premium12m", "ClaimsReserve", "LapseType", "Account", "Technology"
    };

    /// <summary>The grid columns of a derivative or securities-financing row.</summary>
    public static IReadOnlyList<string> TradeColumnFields { get; } = new[]
    {
        "CounterpartyRating", "Collateral", "HedgedAssets", "HedgeEffectiveness"
    };

    /// <summary>The normalized clerk code of a category / rating / line / business / account, by its label.</summary>
    public static string NormalizeCategory(string value, IReadOnlyList<string> list) =>
        CanadaItemCatalog.NormalizeCategory(value, list);

    /// <summary>True when a domestic asset is an equity-type one (股票或股权类资产 rule).</summary>
    public static bool IsDomesticEquity(string category) => category is EquityMainBoard or EquityCsi300
        or EquityDividendLowVol or EquityChiNext or EquityStar or EquityUnlisted or EquityUnlistedStrategic
        or SubsidiaryInsurance or SubsidiaryOther or AssociateListed or AssociateUnlisted
        or FundMoneyMarket or FundBond or FundEquity or FundMixed or ConvertibleBond or Preferred or Reit
        or NoLookThrough;

    /// <summary>True when a domestic asset is a listed share.</summary>
    public static bool IsListedShare(string category) => category is EquityMainBoard or EquityCsi300
        or EquityDividendLowVol or EquityChiNext or EquityStar;

    /// <summary>True when a domestic asset is investment property (房地产类资产 rule).</summary>
    public static bool IsDomesticProperty(string category) => category is PropertyCity or PropertyOther;

    /// <summary>True when an overseas asset is a fixed-income one (境外固收类资产 rule).</summary>
    public static bool IsOverseasFixedIncome(string category) => category is
        OverseasShortFixedIncome or OverseasFixedIncome or OverseasMoneyMarketFund or OverseasBondFund;

    /// <summary>True when an overseas asset is an equity / property one (境外股票及其他类资产 rule).</summary>
    public static bool IsOverseasEquityProperty(string category) => category is
        OverseasListedEquity or OverseasUnlistedEquity or OverseasProperty;

    /// <summary>True when an overseas asset belongs to the overseas group at all (境外投资 aggregate rule).</summary>
    public static bool IsOverseas(string category) =>
        IsOverseasFixedIncome(category) || IsOverseasEquityProperty(category);

    /// <summary>True when a domestic fixed-income asset is one with an issuer to which a credit rating applies.</summary>
    public static bool IsSpreadDebt(string category) => category is PolicyBankBond or AgencyBond or CorporateBond;

    /// <summary>True when an asset belongs to the domestic fixed-income group (for the durations rule).</summary>
    public static bool IsDomesticFixedIncome(string category) => category is
        GovernmentBond or PolicyBankBond or AgencyBond or CorporateBond or DepositLargeBank or DepositJointStock
        or DepositCityCommercial or DepositRural or DepositOther or InterbankLending or PolicyLoan or Loan
        or NonBasicDebt or DebtInvestmentPlan;

    /// <summary>True when a category is one of the five bank-deposit categories.</summary>
    public static bool IsDeposit(string category) => category is DepositLargeBank or DepositJointStock
        or DepositCityCommercial or DepositRural or DepositOther;

    /// <summary>True when a category is one of the reinsurance-asset categories.</summary>
    public static bool IsReinsuranceAsset(string category) => category is ReinsuranceDomestic
        or ReinsuranceOverseasCollateralised or ReinsuranceOverseasUncollateralised
        or ReinsuranceOverseasNonCompliant or Retrocession;

    /// <summary>True when a category is one of the receivable categories.</summary>
    public static bool IsReceivable(string category) => category is PremiumReceivable
        or AgriculturePremiumReceivable or ReinsuranceReceivable or OtherReceivable or InterestReceivable;

    /// <summary>
    /// True when the category falls outside the industry-concentration limit; the rule counts every
    /// category "except" these, so an unknown category is counted.
    /// </summary>
    public static bool IsConcentrationExempt(string category) => category is Cash or GovernmentBond
        or PolicyBankBond or AgencyBond or DepositLargeBank or PolicyLoan or NonAdmitted or OtherAsset
        || IsReinsuranceAsset(category) || IsReceivable(category) || category == ThirdPartyPayment;

    /// <summary>The fixed capital-charge table rows of the rated categories, in table order.</summary>
    public static IReadOnlyList<string> RatingRows { get; } = new[]
    {
        "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", BelowA
    };

    /// <summary>BBB+ and below — the common row of the low-rating tables.</summary>
    public const string BelowA = "BBB+ and below";

    /// <summary>
    /// Maps a clerk's rating to its fixed capital-charge table row; a notch below A- maps to
    /// <see cref="BelowA"/>, and "" is returned when the rating is missing.
    /// </summary>
    public static string RatingRow(string rating)
    {
        // The Unicode minus and the en dash are folded to an ASCII hyphen first, so "AA−" and
        // "AA–" reach the same row as "AA-". Null is treated as empty.
        string text = (rating ?? string.Empty).Trim().Replace('−', '-').Replace('–', '-');
        // A missing rating gives "" rather than a row, so a caller can tell a blank rating from a
        // poor one.
        if (text.Length == 0) return string.Empty;
        // The band label itself is accepted in any letter case, so a file written from RatingRows
        // reads back to the same row.
        if (text.Equals(BelowA, StringComparison.OrdinalIgnoreCase)) return BelowA;
        // Any text that is not blank and not the band label passes through the shared scale. Every
        // notch outside AAA to A- falls to BelowA, including an unrecognised or unrated one.
        string notch = RatingScale.CanonicalNotch(text);
        // "AA" and "A" are listed after "AA-" and "A-", but a constant pattern only matches its
        // own string, so the order does not change the result.
        return notch switch
        {
            "AAA" or "AA+" or "AA-" or "AA" or "A+" or "A-" or "A" => notch,
            _ => BelowA
        };
    }

    /// <summary>True when the rating text is a rating the table applies to (a notch, "BBB+ and below" or "Unrated").</summary>
    public static bool IsKnownRating(string rating)
    {
        // The same dash folding as RatingRow, so the two methods agree on which text is blank and
        // which is the band label.
        string text = (rating ?? string.Empty).Trim().Replace('−', '-').Replace('–', '-');
        // A blank rating is never known, whereas RatingRow maps such text to "" rather than to a
        // row.
        if (text.Length == 0) return false;
        if (text.Equals(BelowA, StringComparison.OrdinalIgnoreCase)) return true;
        // "Unrated" is accepted here even though RatingRows has no row for it; RatingRow sends it
        // to the BelowA band.
        if (text.Equals("Unrated", StringComparison.OrdinalIgnoreCase)) return true;
        // Text the scale does not recognise scores 9.5 here, so that score is treated as "not a
        // rating". The "NR" notch is let through before the score test.
        string notch = RatingScale.CanonicalNotch(text);
        return notch == "NR" || RatingScale.Score(notch) != 9.5;
    }

    /// <summary>
    /// The credit-quality step (0 = best) converted to the rating band: 0 → AAA, 1 → AA, 2 → A,
    /// 3 to 6 → <see cref="BelowA"/>; "" when the step is missing or out of range.
    /// </summary>
    public static string RatingRowFromCqs(int? cqs) => cqs switch
    {
        >= 0 and <= 2 => cqs switch { 0 => "AAA", 1 => "AA", _ => "A" },
        >= 3 and <= 6 => BelowA,
        _ => string.Empty
    };

    /// <summary>
    /// The clerk's retrocession rating (信用等级) to its table row: the canonical notch of the rating when it is
    /// one of the rows, or "Other" otherwise.
    /// </summary>
    public static string RetrocessionRow(string rating)
    {
        // Null or unrecognised text goes straight to the scale here, with no dash folding or
        // trimming of its own. Whatever notch it yields is kept only when it is one of the listed
        // rows.
        string notch = RatingScale.CanonicalNotch(rating);
        // The explicit "Other" test means a notch spelled "Other" still lands on the catch-all row
        // by the same path as a notch that is not in the table. Either way the result is always a
        // member of RetrocessionRows.
        return RetrocessionRows.Contains(notch) && notch != "Other" ? notch : "Other";
    }

    /// <summary>The fixed capital-charge table rows of the retrocession categories.</summary>
    public static IReadOnlyList<string> RetrocessionRows { get; } = new[]
    {
        "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", "BBB+", "BBB", "BBB-", "Other"
    };

    /// <summary>The non-life insurance lines, in capital-table order.</summary>
    public static IReadOnlyList<string> NonLifeLines { get; } = new[]
    {
        Motor, Property, Marine, Liability, Agriculture, CreditSurety, ExportCredit,
        ShortTermAccident, ShortTermHealth, ShortTermLife, OtherNonLife
    };

    /// <summary>The life insurance lines (寿险及健康险), in capital-table order.</summary>
    public static IReadOnlyList<string> LifeLines { get; } = new[]
    {
        LifeProtection, LifeAnnuity, LifeParticipating, LifeUniversal, LifeUnitLinked, LifeHealth, LifeMedical
    };

    /// <summary>All the insurance lines a liability row may carry, the non-life profile lines first.</summary>
    public static IReadOnlyList<string> Lines { get; } = NonLifeLines.Concat(LifeLines)
        .Concat(new[] { NoInsuranceRisk }).ToArray();

    /// <summary>True when a line is a life insurance line (寿险及健康险定价风险最低资本).</summary>
    public static bool IsLifeLine(string line) => LifeLines.Contains(line);

    /// <summary>True when a line is a non-life insurance line (非寿险定价风险最低资本).</summary>
    public static bool IsNonLifeLine(string line) => NonLifeLines.Contains(line);

    /// <summary>
    /// These labels are the stored values of a liability row's Line field. Renaming one changes
    /// what NonLifeLines, LifeLines and Lines accept, and what a previously written file matches.
    /// </summary>
    public const string Motor = "Motor", Property = "Property", Marine = "Marine, cargo and special risks",
        Liability = "Liability", Agriculture = "Agriculture", CreditSurety = "Credit and surety (non-financing)",
        ExportCredit = "Export credit and overseas investment", ShortTermAccident = "Short-term accident",
        ShortTermHealth = "Short-term health", ShortTermLife = "Short-term life", OtherNonLife = "Other non-life",
        LifeProtection = "Life — protection", LifeAnnuity = "Life — annuity",
        LifeParticipating = "Life — participating", LifeUniversal = "Life — universal",
        LifeUnitLinked = "Life — unit-linked", LifeHealth = "Life — long-term health",
        LifeMedical = "Life — medical expense", NoInsuranceRisk = "Excluded — no insurance risk";

    /// <summary>The business classifications, in template order.</summary>
    public static IReadOnlyList<string> Businesses { get; } = new[] { Direct, Proportional, NonProportional };

    /// <summary>
    /// Labels of the Business field, in the order of Businesses. NormalizeBusiness returns exactly
    /// these strings.
    /// </summary>
    public const string Direct = "Direct", Proportional = "Proportional reinsurance",
        NonProportional = "Non-proportional reinsurance";

    /// <summary>The maps the clerk's business wording (中文 / XOL) onto the canonical classification, "" when unknown.</summary>
    public static string NormalizeBusiness(string value)
    {
        // The same stripping as NormalizeCompanyType: "Quota share" becomes "QUOTASHARE" and "XoL"
        // becomes "XOL".
        string key = new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        // "XOL" is not among the arms, so excess-of-loss wording only matches when spelled "XL",
        // "NP" or in full. Chinese wording reaches no arm and gives "".
        return key.ToUpperInvariant() switch
        {
            "" => string.Empty,
            "DIRECT" or "DIRECTBUSINESS" => Direct,
            "PROPORTIONAL" or "PROPORTIONALREINSURANCE" or "QUOTASHARE" or "QS" => Proportional,
            "EXCESSOFLOSS" or "NP" or "XL" or "NONPROPORTIONAL" or "NONPROPORTIONALREINSURANCE"
                => NonProportional,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The Roman-numeral labels stored for a row's lapse type. NormalizeLapseType matches "TYPE I"
    /// and "TYPEI" separately because it trims the ends but does not strip the inner space.
    /// </summary>
    public const string LapseTypeI = "I", LapseTypeII = "II";

    /// <summary>The maps the clerk's lapse-type wording to Type I / Type II.</summary>
    public static string NormalizeLapseType(string value) => (value ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "TYPE I" or "TYPEI" or "1" or "I" => LapseTypeI,
        "TYPEII" or "TYPE II" or "2" or "II" => LapseTypeII,
        _ => string.Empty
    };

    /// <summary>The four accounts a liability and an asset row may name.</summary>
    public const string GeneralAccount = "General", ParticipatingAccount = "Participating",
        UniversalAccount = "Universal", UnitLinkedAccount = "Unit-linked";

    /// <summary>The accounts a row may name.</summary>
    public static IReadOnlyList<string> Accounts { get; } = new[]
    {
        GeneralAccount, ParticipatingAccount, UniversalAccount, UnitLinkedAccount
    };

    /// <summary>The maps the clerk's account wording onto the canonical account label, "" when unknown.</summary>
    public static string NormalizeAccount(string value) => NormalizeCategory(value, Accounts);

    /// <summary>The two market groups an overseas asset may name.</summary>
    public const string Developed = "Developed", Emerging = "Emerging";

    /// <summary>The markets an overseas asset may name.</summary>
    public static IReadOnlyList<string> Markets { get; } = new[] { Developed, Emerging };

    /// <summary>The maps the clerk's overseas-market wording onto the canonical group, "" when unknown.</summary>
    public static string NormalizeMarket(string value) => NormalizeCategory(value, Markets);

    /// <summary>The integrated risk classification (A/B/C/D) of an insurance group's own assessment.</summary>
    public static string IntegratedRiskClass(string value) => (value ?? string.Empty)
        .Trim().ToUpperInvariant() switch
    {
        "A" or "AA" or "AAA" => "A",
        "B" or "BB" or "BBB" => "B",
        "C" => "C",
        "D" => "D",
        _ => string.Empty
    };

    /// <summary>
    /// The single-company extension items: the figures the calculator reads beside the rows, with their
    /// defaults, and the optional filed figures to reconcile against.
    /// </summary>
    public static IReadOnlyList<CanadaItemDefinition> Items { get; } = new[]
    {
        new CanadaItemDefinition("TotalAssets", "Total assets of the company for the size factor and the concentration thresholds (reporting currency; the bands are set in CNY).", "Total assets of the shared valuation."),
        new CanadaItemDefinition("SarmraScore", "SARMRA score S (0–100) from the regulator's most recent on-site assessment (Rule 12).", "No control risk capital (Q = 0) and a warning."),
        new CanadaItemDefinition("SarmraBaseScore", "Adjusted base score M of the company's sector for the period (the average of the top 15% of the sector).", "Built-in M of the company type (Control.BaseScore.*)."),
        new CanadaItemDefinition("CountercyclicalCapital", "Counter-cyclical additional capital (逆周期附加资本).", "0 (no standard issued)."),
        new CanadaItemDefinition("DsiiCapital", "Additional capital of a domestic systemically important insurer.", "0."),
        new CanadaItemDefinition("GsiiCapital", "Additional capital of a global systemically important insurer.", "0."),
        new CanadaItemDefinition("OtherAdditionalCapital", "Other additional capital required by the regulator.", "0."),
        new CanadaItemDefinition("CatastropheRisk", "Catastrophe risk minimum capital of the direct and proportional non-life business (Rule 4 regional typhoon/flood and earthquake factors × net retained exposure).", "0; a note when the company writes non-life business."),
        new CanadaItemDefinition("FinancingGuaranteeMortgage", "Outstanding personal mortgage loan balance covered by financing credit and surety insurance.", "0."),
        new CanadaItemDefinition("FinancingGuaranteePersonal", "Outstanding other personal loan balance covered by financing credit and surety insurance.", "0."),
        new CanadaItemDefinition("FinancingGuaranteeEnterprise", "Outstanding enterprise loan balance covered by financing credit and surety insurance.", "0."),
        new CanadaItemDefinition("MotorCombinedRatio", "Motor combined ratio of the last 12 months (premium factor k1).", "k1 = 0.", IsRate: true),
        new CanadaItemDefinition("MotorCombinedRatioChange", "Change in the motor combined ratio against the previous year (premium factor k2).", "k2 = 0.", IsRate: true),
        new CanadaItemDefinition("MotorNonProportionalCededRatio", "Net non-proportional ceded ratio of the motor business (premium factor k3).", "k3 = 0.", IsRate: true),
        new CanadaItemDefinition("MotorMarketShareFactor", "Market-share factor k4 of a company with a motor market share above 20% (0, 0.15 or 0.25).", "k4 = 0.", IsRate: true),
        new CanadaItemDefinition("PriorYearMotorPremium", "Motor premium income of the previous year (k5 = −0.15 below CNY 2 billion).", "k5 = 0."),
        new CanadaItemDefinition("MotorReserveDeviation", "Run-off deviation ratio of the motor claims reserves (reserve factor k1).", "k1 = 0.", IsRate: true),
        new CanadaItemDefinition("NonMotorReserveDeviation", "Run-off deviation ratio of the other claims reserves (reserve factor k1).", "k1 = 0.", IsRate: true),
        new CanadaItemDefinition("AgriculturePolicyShare", "Share of the agriculture business with policy support (k = −0.05 from 80%, −0.10 from 90%).", "k = 0.", IsRate: true),
        new CanadaItemDefinition("PremiumReserveDeviation", "Three-year average deviation ratio of the unearned premium reserves (95% of the premium risk at −5% or better).", "No relief.", IsRate: true),
        new CanadaItemDefinition("ClaimsReserveDeviation", "Three-year average deviation ratio of the outstanding claims reserves (95% of the reserve risk at −5% or better).", "No relief.", IsRate: true),
        new CanadaItemDefinition("ListedEquityCost", "Total cost of the directly held domestic listed shares (equity factor k1 from the unrealised gain or loss).", "k1 = 0."),
        new CanadaItemDefinition("InterestRateHedgeOffset", "Property and casualty: reduction of the interest rate risk by interest rate swaps and treasury futures effective for at least one month.", "0."),
        new CanadaItemDefinition("ReinsurerSolvencyRatio", "Comprehensive solvency ratio of the domestic reinsurers that hold the ceded share of the liabilities (default factor of those reinsurance assets).", "200% or more (0.8%). Reinsurance assets entered as Assets rows with a reinsurance category replace this treatment.", IsRate: true),
        new CanadaItemDefinition("GuaranteesGiven", "Guarantees given to third parties (counterparty default factor 0.30).", "0."),
        new CanadaItemDefinition("LossAbsorptionCap", "Loss-absorbing cap of the participating and universal business: PV of future discretionary benefits on the base scenario less on the minimum assumptions, not below zero (Rule 2 Art. 19).", "No loss-absorbing effect."),
        new CanadaItemDefinition("RiskMargin", "Risk margin of the life insurance contract liabilities (Rule 3 Art. 21), deducted from the net assets.", "Life and life reinsurance: F⁻¹(85%) ÷ F⁻¹(99.5%) × the life insurance risk minimum capital; otherwise 0."),
        new CanadaItemDefinition("NonAdmittedAssets", "Non-admitted assets deducted from core tier 1 capital (Rule 1).", "0."),
        new CanadaItemDefinition("DeferredTaxAssets", "Deferred tax assets not admitted, deducted from core tier 1 capital.", "0."),
        new CanadaItemDefinition("LongTermEquityAdjustment", "Adjustment of long-term equity investments to the admitted value (signed).", "0."),
        new CanadaItemDefinition("CatastropheReserve", "Agricultural catastrophe reserve held as a liability, counted in core tier 1 capital.", "0."),
        new CanadaItemDefinition("OtherCoreTier1Adjustments", "Other adjustments to core tier 1 capital (signed).", "0."),
        new CanadaItemDefinition("FppCoreTier1", "Future policy profits counted in core tier 1: the discounted part of the profits of policies with 30 years or more to run (Rule 1 Arts. 35–37).", "0: the future policy profits stay in core tier 1 with the net assets."),
        new CanadaItemDefinition("FppCoreTier2", "Future policy profits counted in core tier 2: the discounted part of policies with 10 to 30 years to run.", "0."),
        new CanadaItemDefinition("FppSupplementaryTier1", "Future policy profits counted in supplementary tier 1.", "0."),
        new CanadaItemDefinition("FppSupplementaryTier2", "Future policy profits counted in supplementary tier 2.", "0."),
        new CanadaItemDefinition("CoreTier2Instruments", "Qualifying core tier 2 capital instruments (preferred shares, perpetual bonds) carried as liabilities.", "0."),
        new CanadaItemDefinition("SupplementaryTier1Instruments", "Qualifying supplementary tier 1 instruments (capital supplementary bonds of five years or more) carried as liabilities.", "0."),
        new CanadaItemDefinition("SupplementaryTier2Instruments", "Qualifying supplementary tier 2 instruments carried as liabilities.", "0."),
        new CanadaItemDefinition("ExpectedCoreRatio", "Optional: core solvency ratio from the filed report, to reconcile the calculated result.", "No reconciliation.", IsRate: true),
        new CanadaItemDefinition("ExpectedComprehensiveRatio", "Optional: comprehensive solvency ratio from the filed report.", "No reconciliation.", IsRate: true),
        new CanadaItemDefinition("ExpectedMinimumCapital", "Optional: minimum capital from the filed report.", "No reconciliation.")
    };

    /// <summary>The extension item of the given key (case-insensitive), or null when there is none.</summary>
    public static CanadaItemDefinition Item(string key) =>
        Items.FirstOrDefault(x => x.Key.Equals((key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))!;
}
