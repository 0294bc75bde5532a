/*
 * Lists the cell ids that the explainer recognises for each SG RBC result type and for two Canada
 * result types, and publishes them through the static Cells map. The per-type key arrays come
 * first because Cells reads them while it is being built. Static field initializers in one file
 * run in textual order, so moving Cells above them would store null lists. The life and general
 * liability tables at the end pair some liability ids with a display label and an
 * ExplanationFormat.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Company-level cell ids for SgRbcSummary. Several figures appear both as a value and as a
    /// display variant, such as CapitalAdequacyRatio and CapitalAdequacyRatioDisplay, and each
    /// variant is its own cell.
    /// </summary>
    private static readonly string[] SummaryKeys = ["CompanyType", "IncorporatedInSingapore", "HomeCurrency", "ValuationBasis", "FundCount", "PortfolioCount", "Mortality", "Longevity",
        "Disability", "DreadDisease", "OtherInsuredEvents", "LifeCatastrophe", "Expense", "Lapse", "ConversionOfOptions", "LifeRiskUndiversified", "LifeRiskDiversified",
        "LifePadOffset", "PolicyLiabilityRisk", "LifeRiskSource", "PremiumLiabilityRisk", "ClaimLiabilityRisk", "GeneralInsuranceRisk", "GeneralRiskSource", "C1", "EquityRisk",
        "InterestRateUp", "InterestRateDown", "InterestRateRisk", "DominantScenario", "CreditSpreadRisk", "MatchingAdjustmentReduction", "PropertyRisk", "CurrencyRisk",
        "MarketRiskUndiversified", "MarketRisk", "CounterpartyRisk", "MiscellaneousRisk", "C2", "InterestRateCurves", "CreditSpreadMethod", "CcaSource", "IlliquidityPremiumSource",
        "IlliquidityPremium", "C1C2Undiversified", "C1C2Diversified", "OperationalRisk", "OperationalRiskCapped", "TotalRiskRequirement", "DisplayTrr", "ParticipatingFundTrr", "TrrExcludingParticipating", "MinimumCapitalRequirement",
        "MinimumFinancialResources", "NetAssets", "ReinsurersShareAdded", "Pad", "PremiumLiabilityExcess", "ValuationAdjustment", "SurplusBeforeAdjustments", "AdditionalTier1",
        "ReinsuranceAdjustment", "FinancialResourceAdjustment", "AssetConcentrationAdjustment", "AssetConcentrationSource", "Tier1", "Cet1", "Tier2", "NonGuaranteedBenefitsAllowance",
        "NegativeReserveAllowance", "RegulatoryAdjustment", "FinancialResources", "DisplayFinancialResources", "CapitalAdequacyRatio", "CapitalAdequacyRatioDisplay", "Cet1Ratio", "Cet1RatioDisplay",
        "Tier1Ratio", "Tier1RatioDisplay", "Surplus", "MeetsPcr", "MeetsMcr", "MeetsMinimumFinancialResources", "MeetsCet1Ratio", "MeetsTier1Ratio", "FundsMeetPcr", "InterventionLevel",
        "ComplianceAssessment", "ExpectedTrr", "ExpectedFinancialResources", "ExpectedCar", "ReconciliationStatus"];
    /// <summary>
    /// Cell ids for one SgRbcAssetChargeResult, covering its exposure, each market-stress loss and
    /// the total stress loss. Ids only need to be unique within one list, because Cells is keyed by
    /// type, so InterestUpChange can appear here and in the liability, derivative and SFT lists.
    /// </summary>
    private static readonly string[] AssetKeys = ["BalanceSheetValue", "Exposure", "Duration", "RemainingTermYears", "TimeDiscountFactor", "InterestRateSensitive", "UnitReserveShare", "ConcentrationExcess", "FinancialResourceShare",
        "C2Share", "InterestUpChange", "InterestDownChange", "SpreadShock", "SecuritisationLoading", "SpreadBaseValue", "SpreadStressedValue", "CreditSpreadLoss", "EquityShare",
        "EquityFactor", "EquityCca", "EquityLoss", "EquityChargeA", "EquityChargeAPrime", "EquityChargeB", "EquityChargeBPrime", "PropertyFactor", "PropertyLoss", "DefaultFactor",
        "DefaultLoss", "MiscellaneousFactor", "MiscellaneousLoss", "FinancialResourceDeduction", "TotalStressLoss"];
    /// <summary>
    /// Liability cell ids mix life ids, like Mortality and LapseUp, with general-insurance ids,
    /// like PremiumLiability. The LifeLiabilityCells and GeneralLiabilityCells tables below draw
    /// their ids from this list.
    /// </summary>
    private static readonly string[] LiabilityKeys = ["BestEstimate", "CededShare", "PolicyBestEstimate", "NetBestEstimate", "Pad", "PolicyLiability", "ReinsurersShare", "MatchingAdjustment", "IpEligible", "LiabilityDuration",
        "InterestUpChange", "InterestDownChange", "MaPrime", "MaPrimeChange", "DiscountRate", "ModelScale", "ModelPresentValue", "MinimumConditionLiability", "NonGuaranteedBenefits", "GroupBusiness", "Mortality", "Longevity", "Disability",
        "DreadDisease", "OtherInsuredEvents", "Catastrophe", "Expense", "LapseUp", "LapseDown", "MassLapse", "Lapse", "ConversionOfOptions", "LifeRiskUndiversified", "NegativeReserveAllowance", "UnexpiredRiskReserve", "UnearnedPremiumReserve", "PremiumLiability", "ClaimLiabilities",
        "GrossPremium12m", "GrossPremiumPrior12m", "GrossPolicyLiability", "ReinsuranceFactor", "ReinsuranceAdjustment"];
    private static readonly string[] DerivativeKeys = ["MarketValue", "Notional", "CreditExposureFactor", "Collateral", "Exposure", "DefaultFactor", "DefaultCharge", "EquityDelta", "EquityLoss", "InterestUpChange", "InterestDownChange"];
    private static readonly string[] SftKeys = ["AssetValue", "LiabilityValue", "GrossExposure", "Collateral", "NetExposure", "DefaultFactor", "DefaultCharge", "InterestUpChange", "InterestDownChange"];
    /// <summary>
    /// Fund-level ids include both OperationalRisk and OperationalRiskCapped, and both Trr and
    /// InCompanyTrr, so each value gets its own cell.
    /// </summary>
    private static readonly string[] FundKeys = ["Order", "IsParticipating", "Portfolios", "C1", "C2", "DiversifiedC1C2", "OperationalRiskFormula", "OperationalRiskCap", "OperationalRisk", "OperationalRiskCapped", "Trr", "InCompanyTrr", "Assets",
        "PolicyLiabilities", "OtherLiabilities", "Surplus", "RegulatoryAdjustment", "ReinsuranceAdjustment", "FinancialResourceAdjustment", "AssetConcentrationAdjustment", "FinancialResources", "FundSolvencyRatio", "FundSolvencyRatioDisplay",
        "MeetsPcr", "MeetsMcr"];
    /// <summary>
    /// Portfolio ids list Equity, InterestRate, CreditSpread, Property and Currency in the same
    /// order as the labels in MarketNames.
    /// </summary>
    private static readonly string[] PortfolioKeys = ["Order", "IsMaPortfolio", "ScenarioGroup", "Direction", "LifeUndiversified", "LifeDiversified", "Pad", "PolicyLiabilityRisk", "GeneralExcludingAh",
        "GeneralAh", "C1", "LifeGeneralDiversified", "Equity", "InterestRate", "CreditSpread", "Property", "Currency", "MarketUndiversified", "Market", "Counterparty", "Miscellaneous", "C2", "Diversified", "Assets", "PolicyLiabilities"];
    private static readonly string[] MarketRiskKeys = ["Order", "AssetChange", "LiabilityChange", "Loss", "UsedInAggregation"];
    /// <summary>
    /// Life risk rows expose only their order, amount and blocks.
    /// </summary>
    private static readonly string[] LifeRiskKeys = ["Order", "Amount", "Blocks"];
    private static readonly string[] GeneralRiskKeys = ["Order", "AccidentAndHealth", "UnexpiredRiskReserve", "PremiumLiability", "ClaimLiabilities", "PremiumFactor", "ClaimFactor", "PremiumRisk", "ClaimRisk", "Blocks"];
    private static readonly string[] CurrencyKeys = ["Assets", "Liabilities", "Derivatives", "NetOpenPosition"];
    private static readonly string[] ConcentrationKeys = ["Order", "Base", "LimitShare", "LimitAmount", "Exposure", "Excess"];
    /// <summary>
    /// Maps each result type to its list of cell ids. The arrays are stored as they are, so the
    /// dictionary and the fields share the same instances. The indexer form of the initializer
    /// replaces an entry if a type is listed twice rather than throwing. The two Canada types each
    /// get a one-cell list holding only Amount.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(SgRbcSummary)] = SummaryKeys, [typeof(SgRbcAssetChargeResult)] = AssetKeys, [typeof(SgRbcLiabilityChargeResult)] = LiabilityKeys,
        [typeof(SgRbcDerivativeChargeResult)] = DerivativeKeys, [typeof(SgRbcSftChargeResult)] = SftKeys, [typeof(SgRbcFundResult)] = FundKeys,
        [typeof(SgRbcPortfolioResult)] = PortfolioKeys, [typeof(SgRbcMarketRiskResult)] = MarketRiskKeys, [typeof(SgRbcLifeRiskResult)] = LifeRiskKeys, [typeof(SgRbcGeneralRiskResult)] = GeneralRiskKeys,
        [typeof(SgRbcCurrencyPositionResult)] = CurrencyKeys, [typeof(SgRbcConcentrationResult)] = ConcentrationKeys,
        [typeof(CanadaComponentResult)] = ["Amount"], [typeof(CanadaCapitalLineResult)] = ["Amount"]
    };
    /// <summary>
    /// Short life-risk factor ids. Conversion here is shortened, while other lists use
    /// ConversionOfOptions.
    /// </summary>
    private static readonly string[] LifeFactorKeys = ["Mortality", "Longevity", "Disability", "DreadDisease", "OtherInsuredEvents", "Catastrophe", "Expense", "Lapse", "Conversion"];
    /// <summary>
    /// Lower-case life-risk names that line up with LifeFactorKeys entry for entry. For example,
    /// index 3 is DreadDisease and "dread disease", and index 8 is Conversion and "conversion of
    /// options". Reordering one array without the other breaks the match.
    /// </summary>
    private static readonly string[] LifeNames = ["mortality", "longevity", "disability", "dread disease", "other insured events", "catastrophe", "expense", "lapse", "conversion of options"];
    private static readonly string[] MarketNames = ["equity", "interest rate", "credit spread", "property", "foreign currency"];
    /// <summary>
    /// Twenty life liability cells, each an id from LiabilityKeys with a display label and format.
    /// DiscountRate uses Rate, ModelScale uses Factor and GroupBusiness uses Text. Every other
    /// entry uses Amount.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] LifeLiabilityCells =
    [
        ("DiscountRate", "Discount rate", ExplanationFormat.Rate), ("ModelScale", "Model scale", ExplanationFormat.Factor),
        ("ModelPresentValue", "Modelled present value", ExplanationFormat.Amount), ("MinimumConditionLiability", "Minimum condition liability", ExplanationFormat.Amount),
        ("NonGuaranteedBenefits", "Non-guaranteed benefits", ExplanationFormat.Amount), ("GroupBusiness", "Group business", ExplanationFormat.Text),
        ("Mortality", "Mortality", ExplanationFormat.Amount), ("Longevity", "Longevity", ExplanationFormat.Amount), ("Disability", "Disability", ExplanationFormat.Amount),
        ("DreadDisease", "Dread disease", ExplanationFormat.Amount), ("OtherInsuredEvents", "Other insured events", ExplanationFormat.Amount),
        ("Catastrophe", "Catastrophe", ExplanationFormat.Amount), ("Expense", "Expense", ExplanationFormat.Amount), ("LapseUp", "Lapse up", ExplanationFormat.Amount),
        ("LapseDown", "Lapse down", ExplanationFormat.Amount), ("MassLapse", "Mass lapse", ExplanationFormat.Amount), ("Lapse", "Lapse", ExplanationFormat.Amount),
        ("ConversionOfOptions", "Conversion of options", ExplanationFormat.Amount), ("LifeRiskUndiversified", "Life risks of the HRG", ExplanationFormat.Amount),
        ("NegativeReserveAllowance", "Allowance for negative reserves", ExplanationFormat.Amount)
    ];
    /// <summary>
    /// The four general-insurance liability cells, all formatted as Amount, with ids taken from
    /// LiabilityKeys.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] GeneralLiabilityCells =
    [
        ("UnexpiredRiskReserve", "Unexpired risk reserve", ExplanationFormat.Amount), ("UnearnedPremiumReserve", "Unearned premium reserve", ExplanationFormat.Amount),
        ("PremiumLiability", "Premium liability", ExplanationFormat.Amount), ("ClaimLiabilities", "Claim liabilities", ExplanationFormat.Amount)
    ];
}
