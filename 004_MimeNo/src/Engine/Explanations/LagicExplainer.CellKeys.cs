/*
 * Holds, for each LAGIC result model type, the list of named cell keys for that type. It also
 * holds lookup tables for asset correlation pairs, other accumulation keys, and labelled,
 * formatted liability cells. The per-type arrays are gathered into the public Cells map keyed by
 * model Type, so one key name (InsuranceRiskCharge, RealInterestUpChange) can name different cells
 * on different types. All of it is static and set once during type initialization, and the private
 * tables are visible to the class's other partial parts.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Documents the Canada (LAGIC) composite PCA blocks.
/// </summary>
public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Keys run from company facts through insurance, asset, concentration and operational charges,
    /// aggregation, PCA and floor, capital tiers, coverage ratios and test outcomes, ending with
    /// the Expected* reconciliation values.
    /// </summary>
    private static readonly string[] SummaryKeys =
    [
        "CompanyType", "HomeCurrency", "FundCount",
        "OutstandingClaimsRiskCharge", "PremiumsLiabilityRiskCharge",
        "LifeMortalityRandom", "LifeMortalityFuture", "LifeMorbidityRandom",
        "LifeMorbidityFuture", "LifeEvent", "LifeLongevity", "LifeCombinedStresses",
        "LifeLapse", "LifeExpense", "InsuranceRiskCharge", "NaturalPerilVertical",
        "NaturalPerilHorizontal", "OtherAccumulationsVertical",
        "LmiConcentrationRiskCharge", "InsuranceConcentrationRiskCharge",
        "RealInterestUp", "RealInterestDown", "InflationUp", "InflationDown",
        "CurrencyAppreciation", "CurrencyDepreciation", "EquityStress",
        "PropertyStress", "CreditSpreadStress", "DefaultStress",
        "AssetRiskBeforeTax", "AssetRiskTaxBenefit", "AssetRiskCharge",
        "AssetRiskDirections", "InterestRateCurves", "AssetConcentrationRiskCharge",
        "OperationalRiskCharge", "AggregationCorrelation", "AggregationBenefit",
        "CombinedStressAdjustment", "PcaBeforeFloor", "MinimumPca",
        "PrescribedCapitalAmount", "DisplayPca",
        "SupervisoryAdjustment", "PrescribedCapitalRequirement",
        "NetAssets", "RiskMargins", "LiabilityAdjustment", "Deductions",
        "CommonEquityTier1", "AdditionalTier1", "Tier1", "Tier2",
        "CapitalBase", "DisplayCapitalBase", "AccountingNetAssets",
        "PcaCoverage", "PcaCoverageDisplay", "PcrCoverage",
        "Cet1Coverage", "Cet1CoverageDisplay", "Tier1Coverage",
        "Surplus", "Cet1Minimum", "Tier1Minimum",
        "Cet1TestMet", "Tier1TestMet", "CapitalBaseTestMet",
        "AccountingEquityTestsMet", "FundTestsMet", "ComplianceAssessment",
        "ReconciliationStatus", "ExpectedPca", "ExpectedCapitalBase", "ExpectedCoverage",
    ];

    /// <summary>
    /// The four RealInterest/Inflation change keys also appear in the liability, derivative and SFT
    /// lists, which causes no clash because Cells separates the lists by Type.
    /// </summary>
    private static readonly string[] AssetKeys =
    [
        "BalanceSheetValue", "Exposure", "Duration", "PolicyholderShare",
        "RealInterestUpChange", "RealInterestDownChange", "InflationUpChange",
        "InflationDownChange", "EquityFall", "EquityLoss", "PropertyYield",
        "PropertyFall", "PropertyLoss", "SpreadAdded", "SpreadDefaultFactor",
        "SpreadBaseValue", "SpreadStressedValue", "CreditSpreadLoss",
        "DefaultFactor", "DefaultLoss", "ConcentrationExcess", "TotalStressLoss",
    ];

    /// <summary>
    /// General business keys (Mnwp, CapitalFactor, the two 12-month gross premiums), life modelling
    /// keys and reinsurance default keys share this one list; the two labelled liability tables
    /// below draw subsets from it.
    /// </summary>
    private static readonly string[] LiabilityKeys =
    [
        "BestEstimate", "CededShare", "NetCentralEstimate", "RiskMargin",
        "NetLiability", "Mnwp", "CapitalFactor", "InsuranceRiskCharge",
        "GrossPremium12m", "GrossPremiumPrior12m",
        "DiscountRate", "ModelScale", "ModelPresentValue", "MortalityRandom",
        "MortalityFuture", "MorbidityRandom", "MorbidityFuture", "EventRisk",
        "LongevityRisk", "LapseUpRisk", "LapseDownRisk", "LapseRisk", "ExpenseRisk",
        "StressedRateInsuranceRisk",
        "ReinsuranceAsset", "ReinsuranceDefaultFactor", "ReinsuranceDefaultCharge",
        "RealInterestUpChange", "RealInterestDownChange", "InflationUpChange",
        "InflationDownChange", "IlliquidityPremiumGain",
    ];

    private static readonly string[] DerivativeKeys =
    [
        "MarketValue", "Collateral", "Exposure", "DefaultFactor", "DefaultCharge",
        "EquityDelta", "EquityLoss", "RealInterestUpChange", "RealInterestDownChange",
        "InflationUpChange", "InflationDownChange",
    ];

    private static readonly string[] SftKeys =
    [
        "AssetValue", "LiabilityValue", "GrossExposure", "Collateral", "NetExposure",
        "DefaultFactor", "DefaultCharge", "RealInterestUpChange",
        "RealInterestDownChange", "InflationUpChange", "InflationDownChange",
    ];

    /// <summary>
    /// Many summary charge names recur at fund level, alongside fund-only keys such as
    /// AssetStressesSum and AggregationDiversificationFactor.
    /// </summary>
    private static readonly string[] FundKeys =
    [
        "InsuranceRiskCharge", "InsuranceConcentrationRiskCharge", "AssetRiskBeforeTax",
        "AssetRiskTaxBenefit", "AssetRiskCharge", "AssetRiskDirections",
        "AssetStressesSum", "AssetConcentrationRiskCharge", "OperationalRiskCharge",
        "AggregationBenefit", "AggregationDiversificationFactor",
        "CombinedStressAdjustment", "PrescribedCapitalAmount",
        "Assets", "Liabilities", "CapitalBase", "Coverage",
    ];

    private static readonly string[] StressKeys =
    [
        "AssetChange", "LiabilityChange", "Charge", "Sign", "UsedInAggregation",
    ];

    private static readonly string[] ClassKeys = ["NetLiability", "Mnwp", "Factor", "Charge", "Blocks"];
    private static readonly string[] CurrencyKeys = ["Assets", "Liabilities", "Derivatives", "NetPosition", "AppreciationLoss", "DepreciationLoss"];
    private static readonly string[] ConcentrationKeys = ["Holdings", "Exposure", "Limit", "Excess"];

    /// <summary>
    /// Static initializers run in textual order within a file, so every array above is already
    /// assigned when this map is built; moving Cells above them would store null lists. The
    /// indexer-style initializer overwrites a repeated Type instead of throwing, so a duplicated
    /// entry would silently replace the earlier list. Both Canada types expose only an Amount key.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } =
        new Dictionary<Type, IReadOnlyList<string>>
        {
            [typeof(LagicSummary)] = SummaryKeys,
            [typeof(LagicAssetChargeResult)] = AssetKeys,
            [typeof(LagicLiabilityChargeResult)] = LiabilityKeys,
            [typeof(LagicDerivativeChargeResult)] = DerivativeKeys,
            [typeof(LagicSftChargeResult)] = SftKeys,
            [typeof(LagicFundResult)] = FundKeys,
            [typeof(LagicStressResult)] = StressKeys,
            [typeof(LagicClassResult)] = ClassKeys,
            [typeof(LagicCurrencyPositionResult)] = CurrencyKeys,
            [typeof(LagicConcentrationResult)] = ConcentrationKeys,
            [typeof(CanadaComponentResult)] = new[] { "Amount" },
            [typeof(CanadaCapitalLineResult)] = new[] { "Amount" },
        };

    /// <summary>
    /// Every unordered pair (A, B) with A &lt; B over indices 0 to 5 appears once, giving 6 × 5 / 2
    /// = 15 pairs with no self-pairs or reversed duplicates. The index range matches the six names
    /// in CorrelationKeys: for example, (2, 4) lines up with Currency and Property.
    /// </summary>
    private static readonly (int A, int B)[] AssetPairs =
    [
        (0, 1), (0, 2), (0, 3), (0, 4), (0, 5),
        (1, 2), (1, 3), (1, 4), (1, 5),
        (2, 3), (2, 4), (2, 5),
        (3, 4), (3, 5),
        (4, 5),
    ];

    /// <summary>
    /// Positions here line up with the 0–5 indices in AssetPairs, so reordering or inserting a name
    /// changes which names a pair's indices land on.
    /// </summary>
    private static readonly string[] CorrelationKeys =
        ["RealInterest", "Inflation", "Currency", "Equity", "Property", "CreditSpread"];

    private static readonly string[] OtherAccumulationKeys =
        ["OtherAccumulationPml", "OtherAccumulationRecoveries", "OtherAccumulationReinstatementCost"];

    /// <summary>
    /// Each tuple pairs a LiabilityKeys name with a display label and a format. CapitalFactor is
    /// the only Percent entry; the rest are Amount.
    /// </summary>
    private static readonly (string Key, string Label, ExplanationFormat Format)[] GeneralLiabilityCells =
    [
        ("RiskMargin", "Risk margin", ExplanationFormat.Amount),
        ("NetLiability", "Net liability", ExplanationFormat.Amount),
        ("Mnwp", "Material net written premium", ExplanationFormat.Amount),
        ("CapitalFactor", "Capital factor", ExplanationFormat.Percent),
    ];

    /// <summary>
    /// DiscountRate is formatted as Rate and ModelScale as Factor, while every other entry is
    /// Amount. Each Future entry precedes its Random entry, the reverse of LiabilityKeys, so this
    /// table's sequence is set here and does not depend on that list.
    /// </summary>
    private static readonly (string Key, string Label, ExplanationFormat Format)[] LifeLiabilityCells =
    [
        ("DiscountRate", "Discount rate", ExplanationFormat.Rate),
        ("ModelScale", "Model scale", ExplanationFormat.Factor),
        ("ModelPresentValue", "Modelled present value", ExplanationFormat.Amount),
        ("MortalityFuture", "Mortality — future", ExplanationFormat.Amount),
        ("MortalityRandom", "Mortality — random", ExplanationFormat.Amount),
        ("MorbidityFuture", "Morbidity — future", ExplanationFormat.Amount),
        ("MorbidityRandom", "Morbidity — random", ExplanationFormat.Amount),
        ("EventRisk", "Event (pandemic)", ExplanationFormat.Amount),
        ("LongevityRisk", "Longevity", ExplanationFormat.Amount),
        ("LapseUpRisk", "Lapse up", ExplanationFormat.Amount),
        ("LapseDownRisk", "Lapse down", ExplanationFormat.Amount),
        ("LapseRisk", "Lapse", ExplanationFormat.Amount),
        ("ExpenseRisk", "Servicing expense", ExplanationFormat.Amount),
        ("StressedRateInsuranceRisk", "Insurance stresses at the combined scenario's rates", ExplanationFormat.Amount),
    ];
}
