/*
 * View models that carry the output of the S&P capital calculation from the engine to the display
 * layer. SandPCalculationPackage bundles one SandPSummary with lists of per-item results: charges,
 * interest-rate segments, insurance risks, risk roll-ups, coverage issues and factors.
 * SandPSummary holds the totals as SandPAmounts. Its display members return "N/A" or null until
 * Calculated is set, so an untouched summary shows no figures. SandPLevelRow turns a summary into
 * four rows, one per confidence level, reading the amounts and ratios by level index 0 to 3.
 * SandPRiskKeys supplies the text labels used for risk names and groups the credit and market
 * keys.
 */
using MimeNo.Engine.SandP;
using System.Globalization;

namespace MimeNo.Models;

/// <summary>
/// Every list starts empty and the summary starts from its defaults. A package that is never filled
/// can still be read without null checks and reports Calculated as false.
/// </summary>
public sealed class SandPCalculationPackage
{
    public SandPSummary Summary { get; set; } = new();
    public List<CanadaCapitalLineResult> CapitalLines { get; set; } = [];
    public List<SandPChargeResult> Charges { get; set; } = [];
    public List<SandPInterestRateResult> InterestRate { get; set; } = [];
    public List<SandPInsuranceResult> InsuranceRisks { get; set; } = [];
    public List<SandPRiskResult> Risks { get; set; } = [];
    public List<CanadaCoverageIssue> CoverageIssues { get; set; } = [];
    public List<CanadaFactorUsed> Factors { get; set; } = [];
}

/// <summary>
/// Many values come with a matching string property ending in Source, such as InsurerType and
/// InsurerTypeSource. The pair keeps the value next to a text note of where it came from.
/// </summary>
public sealed class SandPSummary
{
    /// <summary>
    /// The display members below check this flag. While it is false, they return "N/A" or null and
    /// never the raw defaults.
    /// </summary>
    public bool Calculated { get; set; }
    public CanadaCalculationStatus Status { get; set; }
    /// <summary>
    /// This default text stays in place until the calculation replaces it, so a summary that was
    /// never run reads as switched off.
    /// </summary>
    public string StatusText { get; set; } = "S&P capital is switched off.";
    public string EntityName { get; set; } = string.Empty;
    public string InsurerType { get; set; } = string.Empty;
    public string InsurerTypeSource { get; set; } = string.Empty;
    public string Domicile { get; set; } = string.Empty;
    public string DomicileSource { get; set; } = string.Empty;
    public string ReportingCurrency { get; set; } = string.Empty;
    public double CommonEquity { get; set; }
    public string CommonEquitySource { get; set; } = string.Empty;
    public double AdjustedCommonEquity { get; set; }
    public double EligibleHybrids { get; set; }
    public double EligibleDebtFundedCapital { get; set; }
    public double HybridsAboveLimits { get; set; }
    public double NohcHaircut { get; set; }
    public double TotalAdjustedCapital { get; set; }
    public bool InterestRateFloorApplied { get; set; }
    public SandPAmounts BondRisk { get; set; } = new();
    public SandPAmounts ReinsuranceRisk { get; set; } = new();
    public SandPAmounts MortgageRisk { get; set; } = new();
    public SandPAmounts BankDepositRisk { get; set; } = new();
    public SandPAmounts DerivativeRisk { get; set; } = new();
    public SandPAmounts OtherChargeableRisk { get; set; } = new();
    public SandPAmounts DepositsWithCedentsRisk { get; set; } = new();
    public SandPAmounts CreditRisk { get; set; } = new();
    public SandPAmounts EquityRisk { get; set; } = new();
    public SandPAmounts RealEstateRisk { get; set; } = new();
    public SandPAmounts InterestRateRisk { get; set; } = new();
    public SandPAmounts MarketRiskUndiversified { get; set; } = new();
    public SandPAmounts OtherAssetRisk { get; set; } = new();
    public SandPAmounts AssetRisk { get; set; } = new();
    public SandPAmounts NonLifePremiumRisk { get; set; } = new();
    public SandPAmounts NonLifeReserveRisk { get; set; } = new();
    public SandPAmounts MortgageInsuranceRisk { get; set; } = new();
    public SandPAmounts NaturalCatastropheRisk { get; set; } = new();
    public SandPAmounts CatastropheReinsuranceRisk { get; set; } = new();
    public string CatastropheStep { get; set; } = string.Empty;
    public string CatastropheStepSource { get; set; } = string.Empty;
    public SandPAmounts MortalityRisk { get; set; } = new();
    public SandPAmounts CriticalIllnessRisk { get; set; } = new();
    public SandPAmounts DisabilityRisk { get; set; } = new();
    public SandPAmounts LongTermCareRisk { get; set; } = new();
    public SandPAmounts MorbidityRisk { get; set; } = new();
    public SandPAmounts LongevityRisk { get; set; } = new();
    public SandPAmounts OtherLifeRisk { get; set; } = new();
    public SandPAmounts LifeTechnicalRiskUndiversified { get; set; } = new();
    public SandPAmounts PandemicRisk { get; set; } = new();
    public SandPAmounts PandemicReinsuranceRisk { get; set; } = new();
    public SandPAmounts LongTermHealthRisk { get; set; } = new();
    public SandPAmounts VariableAnnuityRisk { get; set; } = new();
    public SandPAmounts RingFencedFundRisk { get; set; } = new();
    public SandPAmounts ValueInForceRisk { get; set; } = new();
    public SandPAmounts LiabilityRisk { get; set; } = new();
    /// <summary>
    /// This defaults to 1.0 rather than 0, so an unset rate is a neutral multiplier.
    /// </summary>
    public double UsdRate { get; set; } = 1.0;
    public string UsdRateSource { get; set; } = string.Empty;
    public string InterestRateStep { get; set; } = string.Empty;
    public string InterestRateStepSource { get; set; } = string.Empty;
    public List<string> InterestRateScenario { get; set; } = [];
    public SandPAmounts MarketRisk { get; set; } = new();
    public SandPAmounts NonLifeLevel1Risk { get; set; } = new();
    public SandPAmounts NonLifeTechnicalRisk { get; set; } = new();
    public SandPAmounts LifeTechnicalRisk { get; set; } = new();
    public SandPAmounts LifePandemicCorrelation { get; set; } = new();
    public SandPAmounts CategoriesDiversified { get; set; } = new();
    public SandPAmounts FinancialLinesAdjustment { get; set; } = new();
    public SandPAmounts VariableAnnuityAdjustment { get; set; } = new();
    public SandPAmounts MarketDiversification { get; set; } = new();
    public SandPAmounts NonLifeLevel1Diversification { get; set; } = new();
    public SandPAmounts NonLifeLevel2Diversification { get; set; } = new();
    public SandPAmounts LifeDiversification { get; set; } = new();
    public SandPAmounts Level3Diversification { get; set; } = new();
    public SandPAmounts DiversificationBeforeHaircut { get; set; } = new();
    public SandPAmounts DiversificationHaircut { get; set; } = new();
    public SandPAmounts Diversification { get; set; } = new();
    public SandPAmounts UndiversifiedRequirement { get; set; } = new();
    public SandPAmounts TotalRequirement { get; set; } = new();
    public SandPAmounts Surplus { get; set; } = new();
    /// <summary>
    /// Ratio holds one nullable entry per level, in the same order as the labels in SandPLevelRow:
    /// index 0 is the 99.99% extreme level and index 3 is the 99.5% moderate level. An entry that
    /// is missing, null, NaN or infinite is shown as "N/A" by RatioDisplay.
    /// </summary>
    public List<double?> Ratio { get; set; } = [];
    public SandPCapitalCategory? CapitalCategory { get; set; }
    public string CapitalCategoryName { get; set; } = string.Empty;
    public string CapitalCategorySource { get; set; } = string.Empty;
    public bool RegulatoryBreachRisk { get; set; }
    public string RegulatoryBreachRiskSource { get; set; } = string.Empty;
    public int ModelAssumptionsUsed { get; set; }

    /// <summary>
    /// The ratio is formatted as a percentage with one decimal, using the invariant culture so the
    /// decimal mark is always a dot. For example, 0.987 becomes "98.7%" and 1.5 becomes "150.0%". A
    /// level at or beyond Ratio.Count gives "N/A" rather than an index error.
    /// </summary>
    public string RatioDisplay(int level) => level < Ratio.Count && Ratio[level] is { } r && double.IsFinite(r)
        ? (r * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%"
        : "N/A";

    /// <summary>
    /// This returns null rather than the default 0 when the summary is not calculated, so a zero
    /// capital figure is not confused with "not run".
    /// </summary>
    public double? DisplayTotalAdjustedCapital => Calculated ? TotalAdjustedCapital : null;
    /// <summary>
    /// The " (indicative)" suffix is added only when the summary is calculated and a category name
    /// is present. An empty name gives "N/A" even when Calculated is true.
    /// </summary>
    public string CategoryDisplay => Calculated && CapitalCategoryName.Length > 0 ? CapitalCategoryName + " (indicative)" : "N/A";
    /// <summary>
    /// Extreme reads ratio index 0 and Moderate reads index 3, matching the Labels and Stresses
    /// order in SandPLevelRow. Both still fall back to "N/A" through RatioDisplay when that entry
    /// is unusable.
    /// </summary>
    public string ExtremeRatioDisplay => Calculated ? RatioDisplay(0) : "N/A";
    public string ModerateRatioDisplay => Calculated ? RatioDisplay(3) : "N/A";
    /// <summary>
    /// This reads the same TotalRequirement amounts that SandPLevelRow indexes by level, but
    /// through named members. Like the other display members, it is null until Calculated is set.
    /// </summary>
    public double? DisplayExtremeRequirement => Calculated ? TotalRequirement.Extreme : null;
    public double? DisplayModerateRequirement => Calculated ? TotalRequirement.Moderate : null;
}

/// <summary>
/// Each row is one confidence level of the summary, with its requirement, diversification, haircut,
/// surplus, formatted ratio and a "Yes"/"No" coverage flag.
/// </summary>
public sealed record SandPLevelRow(int Index, string Level, string Stress, double Requirement, double Undiversified, double Diversification, double Haircut, double Surplus, string Ratio, string Covered)
{
    /// <summary>
    /// Labels and Stresses are parallel arrays: entry l of one matches entry l of the other and
    /// level l of every SandPAmounts and of Ratio. Reordering one without the others would mislabel
    /// rows.
    /// </summary>
    private static readonly string[] Labels = ["99.99%", "99.95%", "99.8%", "99.5%"];
    private static readonly string[] Stresses = ["Extreme", "Severe", "Substantial", "Moderate"];

    /// <summary>
    /// From always builds exactly four rows, for l = 0 to 3, and does not check Calculated. Covered
    /// compares total adjusted capital with that level's total requirement using &gt;=. For
    /// example, capital 120 against a requirement of 100 gives "Yes", an exact tie also gives
    /// "Yes", and 90 against 100 gives "No".
    /// </summary>
    public static IReadOnlyList<SandPLevelRow> From(SandPSummary s) => Enumerable.Range(0, 4).Select(l => new SandPLevelRow(
        l, Labels[l], Stresses[l], s.TotalRequirement[l], s.UndiversifiedRequirement[l], s.Diversification[l], s.DiversificationHaircut[l], s.Surplus[l],
        s.RatioDisplay(l),
        s.TotalAdjustedCapital >= s.TotalRequirement[l] ? "Yes" : "No")).ToList();
}

/// <summary>
/// One line per chargeable item, giving its classification, rating, tenor and duration details.
/// Factors and Requirement use SandPAmounts, the same per-level type that SandPLevelRow indexes in
/// the summary.
/// </summary>
public sealed class SandPChargeResult
{
    public int Order { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    public string SharedClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double Value { get; set; }
    public double Exposure { get; set; }
    public string ExposureSource { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string ClassSource { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public string Rating { get; set; } = string.Empty;
    public string RatingSource { get; set; } = string.Empty;
    /// <summary>
    /// The rating step is nullable, so an item without a mapped step stays distinct from step 0.
    /// </summary>
    public int? RatingStep { get; set; }
    public string TenorBand { get; set; } = string.Empty;
    public string Sector { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public int RecoveryCategory { get; set; }
    public double Tenor { get; set; }
    public bool InterestSensitive { get; set; }
    public double Duration { get; set; }
    public string Basis { get; set; } = string.Empty;
    public SandPAmounts Factors { get; set; } = new();
    public SandPAmounts Requirement { get; set; } = new();
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// When trade ids are present, ItemId shows them instead of Id.
    /// </summary>
    public List<string> TradeIds { get; set; } = [];
    /// <summary>
    /// Display identifier that joins every trade id when there are any; otherwise just the id.
    /// </summary>
    public string ItemId => TradeIds.Count > 0 ? string.Join(", ", TradeIds) : Id;
}

/// <summary>
/// These constants are plain display text used as risk names. Because each value is the label
/// itself, changing one changes both what is shown and any key that equals it.
/// </summary>
public static class SandPRiskKeys
{
    public const string Bonds = "Bonds";
    public const string Reinsurance = "Reinsurance recoverables";
    public const string Mortgages = "Mortgages";
    public const string BankDeposits = "Bank deposits";
    public const string Derivatives = "OTC derivatives";
    public const string OtherChargeable = "Other chargeable assets";
    public const string DepositsWithCedents = "Deposits with cedents";
    public const string Equity = "Equity";
    public const string RealEstate = "Real estate";
    public const string InterestRate = "Interest rate";
    public const string OtherAssets = "Other assets";
    /// <summary>
    /// Exempt and DeductedFromTac are not members of CreditRisks or MarketRisks below. OtherAssets
    /// is not in either list either.
    /// </summary>
    public const string Exempt = "Exempt";
    public const string DeductedFromTac = "Deducted from TAC";
    public const string Credit = "Credit risk";
    public const string Market = "Market risk";
    public const string OtherAssetRisk = "Other asset risks";
    public const string NonLifePremium = "Non-life premium risk";
    public const string NonLifeReserve = "Non-life reserve risk";
    public const string MortgageInsurance = "Mortgage insurance";
    public const string NaturalCatastrophe = "Natural catastrophe risk";
    public const string CatastropheLosses = "Natural catastrophe losses";
    public const string CatastropheReinsurance = "Reinsurance recoveries (contingent credit risk)";
    public const string LifeTechnical = "Life technical risk";
    public const string Mortality = "Mortality";
    public const string CriticalIllness = "Critical illness";
    public const string Disability = "Disability";
    public const string LongTermCare = "Long-term care";
    public const string Morbidity = "Morbidity";
    public const string Longevity = "Longevity";
    public const string OtherLife = "Other life";
    public const string Pandemic = "Pandemic risk";
    public const string PandemicLosses = "Pandemic losses";
    public const string PandemicReinsurance = "Pandemic reinsurance recoveries (contingent credit risk)";
    public const string ProductSpecific = "Product-specific risks";
    public const string LongTermHealth = "Long-term health with aging reserves";
    public const string VariableAnnuities = "Variable annuities";
    public const string RingFencedFunds = "Ring-fenced participating funds";
    public const string ValueInForce = "Life value in force";
    public const string DiversifiedRisks = "Risk categories after diversification";
    public const string NonLifeTechnical = "Non-life technical risk";
    public const string CategoriesCombined = "Combined (Table 36)";
    public const string Diversification = "Diversification";
    public const string MarketDiversification = "Market risk (Table 35)";
    public const string NonLifeLevel1 = "Non-life level 1: premium and reserve (Table 32)";
    public const string NonLifeLevel2 = "Non-life level 2: categories (Table 33)";
    public const string LifeDiversification = "Life technical risk (Table 34)";
    public const string Level3 = "Between risk categories (Table 36)";
    public const string FinancialLinesAdjustment = "No credit for financial lines against credit and market risk";
    public const string VariableAnnuityAdjustment = "No credit for variable annuities against credit and market risk";
    public const string BeforeHaircut = "Diversification before the haircut";
    public const string Haircut = "Haircut";
    public const string AfterHaircut = "Diversification after the haircut";
    public const string Requirement = "Total requirement";
    public const string AssetRisks = "Asset risks";
    public const string LiabilityRisks = "Liability risks";
    public const string Undiversified = "Undiversified requirement";
    public const string LessDiversification = "Less diversification";
    public const string DiversifiedTotal = "Diversified total requirement";
    public const string TotalAdjustedCapital = "Total adjusted capital";
    public const string Surplus = "Redundancy (deficiency)";
    /// <summary>
    /// CreditRisks groups seven per-asset keys under credit risk, in a fixed order from Bonds to
    /// DepositsWithCedents. MarketRisks groups the three keys Equity, RealEstate and InterestRate
    /// under market risk.
    /// </summary>
    public static IReadOnlyList<string> CreditRisks { get; } = [Bonds, Reinsurance, Mortgages, BankDeposits, Derivatives, OtherChargeable, DepositsWithCedents];
    public static IReadOnlyList<string> MarketRisks { get; } = [Equity, RealEstate, InterestRate];
}

/// <summary>
/// One interest-rate segment. It holds the up and down stress and loss amounts per level, next to
/// the exposure and mismatch that feed them, each with its source note.
/// </summary>
public sealed class SandPInterestRateResult
{
    public int Order { get; set; }
    public string Segment { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    /// <summary>
    /// The yield category is an int with a source note, so the value used can be traced back to
    /// where it came from.
    /// </summary>
    public int YieldCategory { get; set; }
    public string YieldCategorySource { get; set; } = string.Empty;
    public double Exposure { get; set; }
    public string ExposureSource { get; set; } = string.Empty;
    public double Mismatch { get; set; }
    public string MismatchSource { get; set; } = string.Empty;
    public SandPAmounts StressUp { get; set; } = new();
    public SandPAmounts StressDown { get; set; } = new();
    public SandPAmounts LossUp { get; set; } = new();
    public SandPAmounts LossDown { get; set; } = new();
    public string Onerous { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One insurance-risk item within a category, with its exposure, basis, per-level factors and
/// resulting requirement.
/// </summary>
public sealed class SandPInsuranceResult
{
    public int Order { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double Exposure { get; set; }
    public string ExposureSource { get; set; } = string.Empty;
    public string Basis { get; set; } = string.Empty;
    public SandPAmounts Factors { get; set; } = new();
    public SandPAmounts Requirement { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row of the risk roll-up. IsTotal marks subtotal or total rows, so they can be told apart
/// from the component rows that share the same category.
/// </summary>
public sealed class SandPRiskResult
{
    public int Order { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public bool IsTotal { get; set; }
    /// <summary>
    /// Amounts is a per-level SandPAmounts like the summary totals, so a roll-up row carries one
    /// value for each of the four levels.
    /// </summary>
    public SandPAmounts Amounts { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}
