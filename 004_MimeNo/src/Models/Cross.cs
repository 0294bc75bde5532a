/*
 * Result containers for a C-ROSS capital calculation: one summary object holding risk-module
 * amounts, capital tiers, ratios and thresholds, plus row types for assets, liabilities, lines of
 * business, currency positions, counterparty concentrations, derivatives and the
 * CrossSftChargeResult transactions. The classes compute almost nothing themselves; values are set
 * from outside. The few exceptions are read-only properties that format ratios, hide capital
 * amounts until Calculated is true, take an absolute net position or add up a row's charges.
 * Nullable doubles let a missing figure be told apart from a computed zero, and the display
 * properties depend on that.
 */
using System.Globalization;
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    public sealed class CrossSummary
    {
        /// <summary>
        /// Gates DisplayMinimumCapital and DisplayActualCapital. While it is false, both return
        /// null even if the underlying amounts hold numbers.
        /// </summary>
        public bool Calculated { get; set; }
        public CanadaCalculationStatus Status { get; set; }
        /// <summary>
        /// This default text stands until something overwrites it, so a summary that was never
        /// filled in reports the switched-off state.
        /// </summary>
        public string StatusText { get; set; } = "C-ROSS is switched off.";

        public string EntityName { get; set; } = string.Empty;
        public string CompanyType { get; set; } = string.Empty;
        public string CompanyTypeSource { get; set; } = string.Empty;
        /// <summary>
        /// The home currency defaults to CNY, and TotalAssetsCny below is held in that currency
        /// rather than per asset.
        /// </summary>
        public string HomeCurrency { get; set; } = "CNY";
        public string InterestRateMethod { get; set; } = string.Empty;
        public string InterestRateDirection { get; set; } = string.Empty;
        public string InterestRateCurves { get; set; } = string.Empty;
        public string SizeBand { get; set; } = string.Empty;
        /// <summary>
        /// Ratio thresholds are stored as fractions, matching the "P1" formatting of the ratio
        /// displays. The defaults are a 0.50 core minimum (50%), a 1.00 comprehensive minimum
        /// (100%), and watch levels of 0.60 and 1.20, each a margin above its minimum.
        /// </summary>
        public double MinimumCoreRatio { get; set; } = 0.50;
        public double MinimumComprehensiveRatio { get; set; } = 1.00;
        public double WatchCoreRatio { get; set; } = 0.60;
        public double WatchComprehensiveRatio { get; set; } = 1.20;
        public string IntegratedRiskRating { get; set; } = string.Empty;
        public string ComplianceAssessment { get; set; } = string.Empty;
        public string ReconciliationStatus { get; set; } = string.Empty;

        public double NonLifePremiumReserveRisk { get; set; }
        public double NonLifeCatastropheRisk { get; set; }
        public double NonLifeInsuranceRisk { get; set; }
        public double NonLifeDiversification { get; set; }

        public double LifeMortalityRisk { get; set; }
        public double LifeMortalityCatastropheRisk { get; set; }
        public double LifeLongevityRisk { get; set; }
        public double LifeMorbidityRisk { get; set; }
        public double LifeMedicalRisk { get; set; }
        public double LifeOtherRisk { get; set; }
        public double LifeLossOccurrenceRisk { get; set; }
        public double LifeLapseRisk { get; set; }
        public double LifeExpenseRisk { get; set; }
        public double LifeInsuranceRisk { get; set; }
        public double LifeDiversification { get; set; }

        public double InterestRateRisk { get; set; }
        public double AssetInterestChange { get; set; }
        public double LiabilityInterestChange { get; set; }
        public double InterestRateHedgeOffset { get; set; }
        public double EquityRisk { get; set; }
        public double EquityK1 { get; set; }
        public double RealEstateRisk { get; set; }
        public double OverseasFixedIncomeRisk { get; set; }
        public double OverseasEquityRealEstateRisk { get; set; }
        public double ForeignExchangeRisk { get; set; }
        public double ConcentrationRisk { get; set; }
        public double MarketRiskUndiversified { get; set; }
        public double MarketDiversification { get; set; }
        public double MarketRisk { get; set; }

        public double SpreadRisk { get; set; }
        public double DefaultRisk { get; set; }
        public double CreditDiversification { get; set; }
        public double CreditRisk { get; set; }

        public double QuantifiableRiskUndiversified { get; set; }
        public double QuantifiableDiversification { get; set; }
        public double QuantifiableRiskBeforeLossAbsorption { get; set; }
        public double ParticipatingMarketCreditRisk { get; set; }
        public double LossAbsorptionCap { get; set; }
        public double LossAbsorptionBeta { get; set; }
        public double LossAbsorption { get; set; }
        public double QuantifiableRiskBeforeSizeFactor { get; set; }
        public double TotalAssetsCny { get; set; }
        public double SizeFactor { get; set; }
        public double QuantifiableRisk { get; set; }
        /// <summary>
        /// Nullable, unlike SarmraBaseScore, so an absent score can be kept distinct from a score
        /// of zero.
        /// </summary>
        public double? SarmraScore { get; set; }
        public double SarmraBaseScore { get; set; }
        public double ControlRiskFactor { get; set; }
        public double ControlRisk { get; set; }
        public double AdditionalCapital { get; set; }
        public double MinimumCapital { get; set; }

        public double NetAssets { get; set; }
        public double RiskMargin { get; set; }
        public double Deductions { get; set; }
        public double CapitalInstruments { get; set; }
        public double FuturePolicyProfitsRetiered { get; set; }
        public double CoreTier1 { get; set; }
        public double CoreTier2 { get; set; }
        public double SupplementaryTier1 { get; set; }
        public double SupplementaryTier2 { get; set; }
        public double CoreCapital { get; set; }
        public double SupplementaryCapital { get; set; }
        public double ExcludedByLimits { get; set; }
        public double ActualCapital { get; set; }

        /// <summary>
        /// Null means no ratio was produced. CoreRatioDisplay and ComprehensiveRatioDisplay treat
        /// null, NaN and infinity the same way and show "N/A".
        /// </summary>
        public double? CoreRatio { get; set; }
        public double? ComprehensiveRatio { get; set; }
        public double CoreSurplus { get; set; }
        public double ComprehensiveSurplus { get; set; }
        /// <summary>
        /// The expected ratios and expected minimum capital are nullable and have no display
        /// helpers here, so callers must handle null themselves.
        /// </summary>
        public double? ExpectedCoreRatio { get; set; }
        public double? ExpectedComprehensiveRatio { get; set; }
        public double? ExpectedMinimumCapital { get; set; }

        /// <summary>
        /// Formats the fraction as a percentage with one decimal in the current culture. For
        /// example, 1.234 becomes 123.4% and 0.5 becomes 50.0%, with the symbol placement and
        /// decimal separator depending on culture. A null or non-finite value yields "N/A", which
        /// stops division-by-zero results from showing as infinity.
        /// </summary>
        public string CoreRatioDisplay => CoreRatio is { } value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture)
            : "N/A";
        public string ComprehensiveRatioDisplay => ComprehensiveRatio is { } value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture)
            : "N/A";
        /// <summary>
        /// Returns null until Calculated is set. Consumers can then tell "not yet calculated" from
        /// an actual zero minimum capital.
        /// </summary>
        public double? DisplayMinimumCapital => Calculated ? MinimumCapital : null;
        public double? DisplayActualCapital => Calculated ? ActualCapital : null;
    }

    public sealed class CrossAssetChargeResult
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategorySource { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string RatingSource { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public double BalanceSheetValue { get; set; }
        public double Exposure { get; set; }
        /// <summary>
        /// Duration and InterestDuration are separate nullable values, and DurationSource records
        /// where a duration came from. Either can be absent without affecting the other.
        /// </summary>
        public double? Duration { get; set; }
        public double? InterestDuration { get; set; }
        public string DurationSource { get; set; } = string.Empty;
        public double? MarketBaseFactor { get; set; }
        /// <summary>
        /// MarketK is non-nullable, while the base factor and final factor next to it are nullable.
        /// A missing factor and a zero K are therefore represented differently.
        /// </summary>
        public double MarketK { get; set; }
        public double? MarketFactor { get; set; }
        public double MarketCharge { get; set; }
        public string MarketRiskType { get; set; } = string.Empty;
        public double? InterestFactor { get; set; }
        public double InterestCharge { get; set; }
        public double? SpreadFactor { get; set; }
        public double SpreadCharge { get; set; }
        public double? DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public double ConcentrationShare { get; set; }
        public double ConcentrationCharge { get; set; }
        /// <summary>
        /// Computed on every read from the five stored charges, so it always matches them. For
        /// example, market 10 + interest 5 + spread 2 + default 1 + concentration 0 gives 18.
        /// </summary>
        public double TotalCharge => MarketCharge + InterestCharge + SpreadCharge + DefaultCharge + ConcentrationCharge;
        public string CoverageNote { get; set; } = string.Empty;
        /// <summary>
        /// The up and down interest changes are nullable. A row that was not shocked keeps null
        /// instead of reporting a zero change.
        /// </summary>
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        public bool InterestRateSensitive { get; set; }
    }

    public sealed class CrossLiabilityChargeResult
    {
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// New rows are labelled as insurance liabilities and marked "Complete" (see Status) until
        /// overwritten.
        /// </summary>
        public string LiabilityKind { get; set; } = "Insurance liability";
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Line { get; set; } = string.Empty;
        public string LineSource { get; set; } = string.Empty;
        public string Business { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public double BestEstimate { get; set; }
        /// <summary>
        /// CededShare is nullable, so "no reinsurance share given" differs from an explicit 0.
        /// </summary>
        public double? CededShare { get; set; }
        public double Premium12m { get; set; }
        public double ClaimsReserve { get; set; }
        public string PremiumSource { get; set; } = string.Empty;
        public string ClaimsReserveSource { get; set; } = string.Empty;
        public double? PremiumFactor { get; set; }
        public double? ReserveFactor { get; set; }
        public double PremiumRisk { get; set; }
        public double ReserveRisk { get; set; }
        public double? ModelScale { get; set; }
        public double? ModelPresentValue { get; set; }
        public double? DiscountRate { get; set; }
        public double MortalityRisk { get; set; }
        public double MortalityCatastropheRisk { get; set; }
        public double LongevityRisk { get; set; }
        public double MorbidityRisk { get; set; }
        public double MedicalRisk { get; set; }
        public double LapseUpRisk { get; set; }
        public double LapseDownRisk { get; set; }
        public double MassLapseRisk { get; set; }
        public double LapseRisk { get; set; }
        public string LapseType { get; set; } = string.Empty;
        public string LapseTypeSource { get; set; } = string.Empty;
        public double ExpenseRisk { get; set; }
        public double InsuranceRisk { get; set; }
        public bool InterestRateSensitive { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        public double ReinsuranceAsset { get; set; }
        public double? ReinsuranceDefaultFactor { get; set; }
        public double ReinsuranceDefaultCharge { get; set; }
        public string ModelScaleNote { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Complete". Code that flags incomplete rows has to overwrite it explicitly.
        /// </summary>
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
    }

    public sealed class CrossLineResult
    {
        public int Order { get; set; }
        public string Line { get; set; } = string.Empty;
        public string Business { get; set; } = string.Empty;
        public double PremiumExposure { get; set; }
        public double PremiumFactor { get; set; }
        public double PremiumRisk { get; set; }
        public double ReserveExposure { get; set; }
        public double ReserveFactor { get; set; }
        public double ReserveRisk { get; set; }
        /// <summary>
        /// Each line starts with a premium/reserve correlation of 0.50. PremiumReserveRisk is a
        /// stored value, not derived here from these fields.
        /// </summary>
        public double Correlation { get; set; } = 0.50;
        public double PremiumReserveRisk { get; set; }
        public string Note { get; set; } = string.Empty;
    }


    public sealed class CrossCurrencyPositionResult
    {
        public string Currency { get; set; } = string.Empty;
        public double Assets { get; set; }
        public double Liabilities { get; set; }
        public double Derivatives { get; set; }
        public double NetPosition { get; set; }
        /// <summary>
        /// The absolute value of the net position, so a short position counts the same as a long
        /// one. For example, NetPosition -30 gives Exposure 30. Factor and Charge are stored
        /// separately and are not tied to Exposure here.
        /// </summary>
        public double Exposure => Math.Abs(NetPosition);
        public double Factor { get; set; }
        public double Charge { get; set; }
    }

    public sealed class CrossConcentrationResult
    {
        public string Counterparty { get; set; } = string.Empty;
        public int Holdings { get; set; }
        public double Exposure { get; set; }
        /// <summary>
        /// Threshold, Excess, ExcessShare, BaseCharge and Surcharge are independent stored values.
        /// Nothing here keeps Excess consistent with Exposure minus Threshold.
        /// </summary>
        public double Threshold { get; set; }
        public double Excess { get; set; }
        public double ExcessShare { get; set; }
        public double BaseCharge { get; set; }
        public double Surcharge { get; set; }
    }

    public sealed class CrossDerivativeChargeResult
    {
        public string DerivativeId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DerivativeType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string CounterpartyRating { get; set; } = string.Empty;
        public string RatingSource { get; set; } = string.Empty;
        public double MarketValue { get; set; }
        public double Collateral { get; set; }
        public double Exposure { get; set; }
        public double? DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public double EquityExposure { get; set; }
        public double? EquityFactor { get; set; }
        public double HedgedHoldingsRelief { get; set; }
        public double EquityCharge { get; set; }
        /// <summary>
        /// Only the default and equity charges are summed, for example 4 + 6 = 10.
        /// HedgedHoldingsRelief and Collateral do not enter this total.
        /// </summary>
        public double TotalCharge => DefaultCharge + EquityCharge;
        /// <summary>
        /// Starts at 1, meaning full effectiveness, unless set otherwise.
        /// </summary>
        public double HedgeEffectiveness { get; set; } = 1;
        public string Note { get; set; } = string.Empty;
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
    }

    public sealed class CrossSftChargeResult
    {
        public string TransactionId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string CounterpartyRating { get; set; } = string.Empty;
        public string RatingSource { get; set; } = string.Empty;
        public double AssetValue { get; set; }
        public double LiabilityValue { get; set; }
        /// <summary>
        /// GrossExposure, Collateral and NetExposure are all set independently. This class does not
        /// derive the net figure from the other two.
        /// </summary>
        public double GrossExposure { get; set; }
        public double Collateral { get; set; }
        public double NetExposure { get; set; }
        public double DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public string Note { get; set; } = string.Empty;
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
    }
}
