/*
 * Holds the output of a Canadian MCT calculation. MctSummary carries the margins, risk components,
 * capital categories and ratio. MctAssetChargeResult and MctLiabilityChargeResult carry the
 * per-line charges. MctCalculationPackage bundles the summary with every detail list, including
 * the shared Canada* result types, into one object. Most values are set by other code; the
 * computed members (charge totals, liability insurance risk, the ratio text and the
 * calculated-only displays) read whatever has been assigned.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MimeNo.Models
{
    /// <summary>
    /// Aggregate Canadian MCT result.
    /// </summary>
    public sealed class MctSummary
    {
        /// <summary>
        /// Calculated starts false to match the default StatusText. DisplayMinimumCapitalRequired
        /// and DisplayCapitalAvailable stay null until Calculated is set to true.
        /// </summary>
        public bool Calculated { get; set; }
        public string StatusText { get; set; } = "MCT is switched off.";
        public CanadaCalculationStatus Status { get; set; }
        public string EntityName { get; set; } = string.Empty;
        public string InterestRateDirection { get; set; } = string.Empty;
        public string InterestRateCurves { get; set; } = string.Empty;

        /// <summary>
        /// Margins, risk components and their totals (InsuranceRisk, MarketRisk, CreditRisk) are
        /// all independent setters. No total here is computed from its parts, so each one must be
        /// assigned explicitly.
        /// </summary>
        public double IncurredClaimsMargin { get; set; }
        public double UnexpiredCoverageMargin { get; set; }
        public double EarthquakeReserve { get; set; }
        public double NuclearReserve { get; set; }
        public double UnregisteredReinsuranceMargin { get; set; }
        public double InsuranceRisk { get; set; }
        public double InterestRateRisk { get; set; }
        public double AssetInterestChange { get; set; }
        public double LiabilityInterestChange { get; set; }
        public double ForeignExchangeRisk { get; set; }
        public double EquityRisk { get; set; }
        public double RealEstateRisk { get; set; }
        public double OtherMarketRisk { get; set; }
        public double MarketRisk { get; set; }
        public double BalanceSheetCreditRisk { get; set; }
        public double OffBalanceSheetCreditRisk { get; set; }
        public double ReinsuranceCreditRisk { get; set; }
        public double DeferredTaxCreditRisk { get; set; }
        public double CreditRisk { get; set; }
        public double CapitalRequiredBeforeOperationalRisk { get; set; }
        public double OperationalRisk { get; set; }
        public double DiversificationCredit { get; set; }
        /// <summary>
        /// TargetDivisor and SupervisoryTargetRatio both default to 1.5 but are separate
        /// properties. Changing one does not change the other.
        /// </summary>
        public double TargetDivisor { get; set; } = 1.5;
        public double SupervisoryTargetRatio { get; set; } = 1.50;
        /// <summary>
        /// Expected figures stay null unless assigned, so a missing expected value is distinct from
        /// 0.
        /// </summary>
        public double? ExpectedMctRatio { get; set; }
        public double? ExpectedMinimumCapitalRequired { get; set; }
        public double TotalCapitalRequiredAtTarget { get; set; }
        public double MinimumCapitalRequired { get; set; }
        public double NetAssets { get; set; }
        public double RiskAdjustment { get; set; }
        public double ContractualServiceMargin { get; set; }
        public double CategoryA { get; set; }
        public double Deductions { get; set; }
        public double CategoryB { get; set; }
        public double CategoryC { get; set; }
        public double CapitalAvailable { get; set; }
        /// <summary>
        /// Nullable so that a ratio never produced shows as "N/A" rather than 0 %.
        /// </summary>
        public double? MctRatio { get; set; }
        /// <summary>
        /// Null, NaN and infinities give "N/A"; otherwise P1 shows the fraction as a percentage
        /// with one decimal in the current culture. For example, 2.5 shows as about 250.0 %.
        /// </summary>
        public string MctRatioDisplay => MctRatio is { } value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture) : "N/A";
        /// <summary>
        /// Hides MinimumCapitalRequired behind Calculated: it returns null until the summary is
        /// marked calculated, even if a value was already stored.
        /// </summary>
        public double? DisplayMinimumCapitalRequired =>
            Calculated ? MinimumCapitalRequired : null;
        public double? DisplayCapitalAvailable =>
            Calculated ? CapitalAvailable : null;
        public double? CapitalAboveSupervisoryTarget { get; set; }
        /// <summary>
        /// MinimumRatio defaults to 1, the same fraction scale as MctRatio, so it formats as 100.0
        /// % with P1.
        /// </summary>
        public double MinimumRatio { get; set; } = 1;
        public string TargetAssessment { get; set; } = string.Empty;
        public string ReconciliationStatus { get; set; } = string.Empty;
    }

    public sealed class MctAssetChargeResult
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategorySource { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string RatingSource { get; set; } = string.Empty;
        public double? MaturityYears { get; set; }
        public string TermBucket { get; set; } = string.Empty;
        public string MarketRiskType { get; set; } = string.Empty;
        public double BalanceSheetValue { get; set; }
        public double CreditExposure { get; set; }
        public double? CreditFactor { get; set; }
        public double CreditCharge { get; set; }
        public double MarketExposure { get; set; }
        public double? MarketFactor { get; set; }
        public double MarketCharge { get; set; }
        /// <summary>
        /// Interest data here has only up and down changes plus an optional EffectiveDuration. The
        /// InterestRateSensitive flag is stored independently of them.
        /// </summary>
        public bool InterestRateSensitive { get; set; }
        public double? EffectiveDuration { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        /// <summary>
        /// Adds CreditCharge and MarketCharge. For example, 12 + 3 gives 15.
        /// </summary>
        public double TotalCharge => CreditCharge + MarketCharge;
        public bool LookThrough { get; set; }
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
        /// <summary>
        /// Reuses the LICAT look-through line type and starts as an empty list, so lines can be
        /// added without a null check.
        /// </summary>
        public List<LicatLookThroughLine> LookThroughLines
        {
            get;
            set;
        } = new System.Collections.Generic.List<LicatLookThroughLine>();
    }

    public sealed class MctLiabilityChargeResult
    {
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LiabilityKind { get; set; } = "Insurance liability";
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string ClassOfInsurance { get; set; } = string.Empty;
        public string ClassSource { get; set; } = string.Empty;
        public double BestEstimate { get; set; }
        public double? CededShare { get; set; }
        public double IncurredClaims { get; set; }
        public double UnexpiredCoverage { get; set; }
        public double PremiumsReceived12m { get; set; }
        /// <summary>
        /// The factors are nullable while the margins are not, so a margin of 0 can stand without
        /// any factor recorded.
        /// </summary>
        public double? IncurredClaimsFactor { get; set; }
        public double? UnexpiredCoverageFactor { get; set; }
        public double IncurredClaimsMargin { get; set; }
        /// <summary>
        /// UnexpiredCoverageBase is stored apart from UnexpiredCoverage and PremiumsReceived12m.
        /// Nothing here derives it from them.
        /// </summary>
        public double UnexpiredCoverageBase { get; set; }
        public double UnexpiredCoverageMargin { get; set; }
        /// <summary>
        /// Derived on every read, unlike the stored InsuranceRisk on the LICAT liability row. For
        /// example, 30 + 20 gives 50.
        /// </summary>
        public double InsuranceRisk => IncurredClaimsMargin + UnexpiredCoverageMargin;
        public double ReinsuranceAsset { get; set; }
        public double ReinsuranceCreditCharge { get; set; }
        public double? EffectiveDuration { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        /// <summary>
        /// Free-text source labels, one for each of the incurred claims, unexpired coverage and
        /// premiums inputs.
        /// </summary>
        public string IncurredClaimsSource { get; set; } = string.Empty;
        public string UnexpiredCoverageSource { get; set; } = string.Empty;
        public string PremiumsSource { get; set; } = string.Empty;
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
    }

    /// <summary>
    /// One container for a whole MCT run. Every member starts non-null, so consumers can read
    /// Summary or loop over any list without a null check, as long as nothing assigns null later.
    /// </summary>
    public sealed class MctCalculationPackage
    {
        /// <summary>
        /// Starts as a fresh MctSummary whose Calculated is false. Its display properties therefore
        /// return null until code marks the run calculated.
        /// </summary>
        public MctSummary Summary { get; set; } = new MctSummary();
        public List<MctAssetChargeResult> Assets
        {
            get;
              set;
        } = new System.Collections.Generic.List<MctAssetChargeResult>();
        public List<MctLiabilityChargeResult> Liabilities
        {
            get;
              set;
        } = new System.Collections.Generic.List<MctLiabilityChargeResult>();
        /// <summary>
        /// The remaining lists use the shared Canada* result types, and each starts empty.
        /// </summary>
        public List<CanadaDerivativeChargeResult> Derivatives
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaDerivativeChargeResult>();
        public List<CanadaSftChargeResult> SecuritiesFinancingTransactions
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaSftChargeResult>();
        public List<CanadaCurrencyPositionResult> CurrencyPositions
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaCurrencyPositionResult>();
        public List<CanadaComponentResult> Components
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaComponentResult>();
        public List<CanadaCapitalLineResult> CapitalLines
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaCapitalLineResult>();
        public List<CanadaOperationalRiskLineResult> OperationalRiskLines
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaOperationalRiskLineResult>();
        public List<CanadaCoverageIssue> CoverageIssues
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaCoverageIssue>();
        public List<CanadaFactorUsed> Factors
        {
            get;
              set;
        } = new System.Collections.Generic.List<CanadaFactorUsed>();
    }
}
