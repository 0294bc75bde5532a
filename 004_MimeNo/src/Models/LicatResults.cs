/*
 * Holds the output of a LICAT capital calculation. LicatSummary carries the aggregate capital,
 * requirement and ratio figures. LicatAssetChargeResult, LicatLookThroughLine and
 * LicatLiabilityChargeResult carry the per-line detail, and LicatRegionResult and
 * LicatInterestScenarioResult carry the per-region and per-interest-scenario breakdowns. The
 * classes are property bags with a few computed members (capital totals, charge totals, percentage
 * strings, diversification credit) that are derived from stored values each time they are read.
 * Nothing here performs the calculation: code elsewhere fills the setters, and the computed
 * members only reflect whatever values were last assigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MimeNo.Models
{
    /// <summary>
    /// Aggregate LICAT capital result.
    /// </summary>
    public sealed class LicatSummary
    {
        /// <summary>
        /// Calculated starts false to match the default StatusText. While it stays false,
        /// DisplayBaseSolvencyBuffer and DisplayAvailableCapital return null, so an unrun summary
        /// shows blanks instead of zero capital.
        /// </summary>
        public bool Calculated { get; set; }
        public string StatusText { get; set; } = "LICAT is switched off.";
        public CanadaCalculationStatus Status { get; set; }
        public string EntityName { get; set; } = string.Empty;
        public string MainRegion { get; set; } = string.Empty;
        public string InterestRateScenarios { get; set; } = string.Empty;
        public string InterestRateCurves { get; set; } = string.Empty;

        public double Scalar { get; set; } = 1;
        public double BalanceSheetCreditRisk { get; set; }
        public double OffBalanceSheetCreditRisk { get; set; }
        public double ReinsuranceCreditRisk { get; set; }
        public double DeferredTaxCreditRisk { get; set; }
        public double CreditRisk { get; set; }
        public double InterestRateRisk { get; set; }
        public double EquityRisk { get; set; }
        public double RealEstateRisk { get; set; }
        public double CurrencyRisk { get; set; }
        public double MarketRisk { get; set; }
        public double MortalityRisk { get; set; }
        public double LongevityRisk { get; set; }
        public double MorbidityRisk { get; set; }
        public double LapseRisk { get; set; }
        public double ExpenseRisk { get; set; }
        public double PropertyCasualtyRisk { get; set; }
        public double InsuranceRiskBeforeDiversification { get; set; }
        public double InsuranceRiskAfterDiversification { get; set; }
        public double UndiversifiedRequirement { get; set; }
        public double AggregateRequirement { get; set; }
        public double DiversificationCredit { get; set; }
        public double ParticipatingCredit { get; set; }
        public double OtherCredits { get; set; }
        public double SegregatedFundGuaranteeRisk { get; set; }
        public double OperationalRisk { get; set; }
        public double BaseSolvencyBuffer { get; set; }
        public double NetAssets { get; set; }
        public double RiskAdjustment { get; set; }
        public double ContractualServiceMargin { get; set; }
        public double GrossTier1 { get; set; }
        public double Tier1Deductions { get; set; }
        public double NetTier1 { get; set; }
        public double Tier1Capital { get; set; }
        public double Tier2Capital { get; set; }
        public double AvailableCapital { get; set; }
        public double SurplusAllowance { get; set; }
        public double EligibleDeposits { get; set; }
        /// <summary>
        /// Computed on every read with no setter, so it changes only through its three parts. For
        /// example, 800 + 150 + 50 gives 1000.
        /// </summary>
        public double TotalCapitalResources =>
            AvailableCapital + SurplusAllowance + EligibleDeposits;

        /// <summary>
        /// Nullable so that a ratio never produced stays null and shows as "N/A", rather than
        /// reading as a 0 % ratio.
        /// </summary>
        public double? TotalRatio { get; set; }
        public double? CoreRatio { get; set; }
        /// <summary>
        /// The pattern match needs a non-null, finite value, so null, NaN and either infinity all
        /// give "N/A". P1 multiplies by 100 and keeps one decimal in the current culture, so 1.2345
        /// shows as about 123.5 %, with the separator and percent sign placed by that culture.
        /// </summary>
        public string TotalRatioDisplay => TotalRatio is { } v && double.IsFinite(v)
            ? v.ToString("P1", CultureInfo.CurrentCulture) : "N/A";

        /// <summary>
        /// Same null and finite rule and the same P1 format as TotalRatioDisplay, applied to
        /// CoreRatio.
        /// </summary>
        public string CoreRatioDisplay => CoreRatio is { } v && double.IsFinite(v)
            ? v.ToString("P1", CultureInfo.CurrentCulture) : "N/A";

        /// <summary>
        /// Targets use the same fraction scale as TotalRatio and CoreRatio, so the defaults 1.0 and
        /// 0.70 correspond to 100.0 % and 70.0 % when formatted with P1.
        /// </summary>
        public double SupervisoryTargetTotalRatio { get; set; } = 1.0;
        public double SupervisoryTargetCoreRatio { get; set; } = 0.70;
        public double? TotalRatioSurplus { get; set; }
        /// <summary>
        /// Returns null while Calculated is false, even if BaseSolvencyBuffer already holds a
        /// number. The value appears only after Calculated is set to true.
        /// </summary>
        public double? DisplayBaseSolvencyBuffer =>
            Calculated ? BaseSolvencyBuffer : null;
        public double? DisplayAvailableCapital =>
            Calculated ? AvailableCapital : null;
        /// <summary>
        /// The minimums default to 0.90 and 0.55 on the same fraction scale, below the default
        /// targets of 1.0 and 0.70.
        /// </summary>
        public double MinimumTotalRatio { get; set; } = 0.90;
        public double MinimumCoreRatio { get; set; } = 0.55;
        public string TargetAssessment { get; set; } = string.Empty;
        /// <summary>
        /// Expected figures stay null unless assigned, which keeps "no expected value" apart from
        /// an expected value of 0.
        /// </summary>
        public double? ExpectedTotalRatio { get; set; }
        public double? ExpectedBaseSolvencyBuffer { get; set; }
        public string ReconciliationStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Line-by-line LICAT charge for a single asset.
    /// </summary>
    public sealed class LicatAssetChargeResult
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategorySource { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string RatingSource { get; set; } = string.Empty;
        public double? MaturityYears { get; set; }
        public string MarketRiskType { get; set; } = string.Empty;
        public double BalanceSheetValue { get; set; }
        public double CreditExposure { get; set; }
        /// <summary>
        /// The factor is nullable while CreditCharge is not, so a row can carry a charge of 0 with
        /// no factor recorded. The same split applies to MarketFactor and MarketCharge.
        /// </summary>
        public double? CreditFactor { get; set; }
        public double CreditCharge { get; set; }
        public double MarketExposure { get; set; }
        public double? MarketFactor { get; set; }
        public double MarketCharge { get; set; }
        /// <summary>
        /// Four nullable interest-rate changes, one per scenario: down, flattener, up and
        /// steepener. A null means nothing was recorded for that scenario, which differs from a
        /// change of 0.
        /// </summary>
        public double? InterestDownChange { get; set; }
        public double? InterestFlattenerChange { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestSteepenerChange { get; set; }
        /// <summary>
        /// Adds only CreditCharge and MarketCharge. The commitment fields below are not included,
        /// so 10 + 5 gives 15 whatever CommitmentCreditCharge holds.
        /// </summary>
        public double TotalCharge => CreditCharge + MarketCharge;
        public bool LookThrough { get; set; }
        public double CommitmentUndrawn { get; set; }
        public double? CommitmentConversionFactor { get; set; }
        public double CommitmentCreditEquivalent { get; set; }
        public double CommitmentCreditCharge { get; set; }
        /// <summary>
        /// Status starts as "Complete", so a row reads as complete unless other code overwrites it.
        /// CoverageNote starts empty.
        /// </summary>
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list so lines can be added without a null check. The LookThrough flag
        /// is a separate property and is not kept in step with this list.
        /// </summary>
        public List<LicatLookThroughLine> LookThroughLines
        {
            get;
            set;
        } = new System.Collections.Generic.List<LicatLookThroughLine>();
    }

    /// <summary>
    /// One underlying holding behind a look-through asset row. Unlike the parent row, its factors
    /// are not nullable, so a factor never set reads as 0.
    /// </summary>
    public sealed class LicatLookThroughLine
    {
        public string ReferenceId { get; set; } = string.Empty;
        public string ReferenceName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public double Value { get; set; }
        public double CreditFactor { get; set; }
        public double CreditCharge { get; set; }
        public double MarketFactor { get; set; }
        public double MarketCharge { get; set; }
    }

    public sealed class LicatLiabilityChargeResult
    {
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// LiabilityKind defaults to "Insurance liability", so a row built without setting it is
        /// labelled that way.
        /// </summary>
        public string LiabilityKind { get; set; } = "Insurance liability";
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string ProductSource { get; set; } = string.Empty;
        public double BestEstimate { get; set; }
        /// <summary>
        /// ModelPresentValue is nullable, and ModelScale defaults to 1 so the scale is neutral
        /// until assigned. ModelScaleNote holds free text about that scale.
        /// </summary>
        public double? ModelPresentValue { get; set; }
        public double ModelScale { get; set; } = 1;
        public string ModelScaleNote { get; set; } = string.Empty;
        public double? InsuranceDiscountRate { get; set; }
        public double? CededShare { get; set; }
        public double MortalityLevel { get; set; }
        public double MortalityTrend { get; set; }
        public double MortalityVolatility { get; set; }
        public double MortalityCatastrophe { get; set; }
        public double LongevityLevel { get; set; }
        public double LongevityTrend { get; set; }
        public double MorbidityIncidenceLevel { get; set; }
        public double MorbidityTermination { get; set; }
        public double MorbidityVolatility { get; set; }
        public double MorbidityCatastrophe { get; set; }
        public double LapseLevelTrend { get; set; }
        public double LapseVolatility { get; set; }
        public double LapseCatastrophe { get; set; }
        public double ExpenseRisk { get; set; }
        public double ExpenseLevelTrend { get; set; }
        public double PropertyCasualtyRisk { get; set; }
        /// <summary>
        /// A stored figure, not computed from the mortality, longevity, morbidity, lapse, expense
        /// and property-casualty fields above. Changing those fields leaves this value unchanged.
        /// </summary>
        public double InsuranceRisk { get; set; }
        public double ReinsuranceAsset { get; set; }
        public double ReinsuranceCreditCharge { get; set; }
        public double DividendsPresentValue { get; set; }
        /// <summary>
        /// The same four interest scenarios as the asset rows, nullable for the same reason.
        /// </summary>
        public double? InterestDownChange { get; set; }
        public double? InterestFlattenerChange { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestSteepenerChange { get; set; }
        public double MortalityVarianceExposure { get; set; }
        public double FaceAmount { get; set; }
        public double FirstYearExpectedClaims { get; set; }
        public double FirstYearPremiums { get; set; }
        public double FirstYearCededPremiums { get; set; }
        public string MortalityDesignation { get; set; } = string.Empty;
        public string LapseDesignation { get; set; } = string.Empty;
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
    }

    public sealed class LicatRegionResult
    {
        /// <summary>
        /// Per-region breakdown. Region and InterestRateScenario pair each row with the scenario
        /// recorded for that region.
        /// </summary>
        public string Region { get; set; } = string.Empty;
        public string InterestRateScenario { get; set; } = string.Empty;
        public double CreditRisk { get; set; }
        public double InterestRateRisk { get; set; }
        public double OtherMarketRisk { get; set; }
        public double CreditAndMarketRisk { get; set; }
        public double Mortality { get; set; }
        public double Longevity { get; set; }
        public double MorbidityIncidence { get; set; }
        public double MorbidityTermination { get; set; }
        public double LapseSensitive { get; set; }
        public double LapseSupported { get; set; }
        public double Expense { get; set; }
        public double PropertyCasualty { get; set; }
        public double LevelAndTrend { get; set; }
        public double InsuranceRisk { get; set; }
        public double Undiversified { get; set; }
        public double CombinedRisk { get; set; }
        public double Requirement { get; set; }
        /// <summary>
        /// Floored at zero. With Undiversified 100 and Requirement 80 the credit is 20; with
        /// Requirement 120 it is 0, not -20.
        /// </summary>
        public double DiversificationCredit => Math.Max(0, Undiversified - Requirement);
        public double MortalityLevelShock { get; set; }
        public double MortalityVolatilityComponent { get; set; }
    }

    public sealed class LicatInterestScenarioResult
    {
        /// <summary>
        /// Each row holds one region and scenario pair. Loss is stored separately from AssetChange
        /// and LiabilityChange and is not derived from them here.
        /// </summary>
        public string Region { get; set; } = string.Empty;
        public string Scenario { get; set; } = string.Empty;
        public double AssetChange { get; set; }
        public double LiabilityChange { get; set; }
        public double Loss { get; set; }
        /// <summary>
        /// Selected marks the scenario picked for a region. Nothing in this class stops more than
        /// one row per region from being marked.
        /// </summary>
        public bool Selected { get; set; }
    }
}
