/*
 * Defines the result shapes that a LAGIC calculation fills in and hands on. One
 * LagicCalculationPackage holds a LagicSummary plus row lists for assets, liabilities,
 * derivatives, securities financing transactions, funds, stresses, classes, currency positions and
 * concentrations, and it also carries lists of Canada component, capital line, coverage issue and
 * factor types. Every type is a plain mutable holder. Apart from the display helpers on
 * LagicSummary and TotalStressLoss on asset rows, no member computes anything, so totals and their
 * parts agree only if the code that fills them keeps them in step.
 */
namespace MimeNo.Models
{
    /// <summary>
    /// Every list starts empty, so an uncalculated package can be enumerated or bound without null
    /// checks. Summary starts in its switched-off default state.
    /// </summary>
    public sealed class LagicCalculationPackage
    {
        public LagicSummary Summary { get; set; } = new();
        public List<LagicAssetChargeResult> Assets { get; set; } = new();
        public List<LagicLiabilityChargeResult> Liabilities { get; set; } = new();
        public List<LagicDerivativeChargeResult> Derivatives { get; set; } = new();
        public List<LagicSftChargeResult> SecuritiesFinancingTransactions { get; set; } = new();
        public List<LagicFundResult> Funds { get; set; } = new();
        public List<LagicStressResult> Stresses { get; set; } = new();
        public List<LagicClassResult> Classes { get; set; } = new();
        public List<LagicCurrencyPositionResult> CurrencyPositions { get; set; } = new();
        public List<LagicConcentrationResult> Concentrations { get; set; } = new();
        /// <summary>
        /// These four lists reuse the Canada result types rather than separate LAGIC ones.
        /// </summary>
        public List<CanadaComponentResult> Components { get; set; } = new();
        public List<CanadaCapitalLineResult> CapitalLines { get; set; } = new();
        public List<CanadaCoverageIssue> CoverageIssues { get; set; } = new();
        public List<CanadaFactorUsed> Factors { get; set; } = new();
    }

    /// <summary>
    /// Headline figures and flags for one calculation. Its initial values stand for "not
    /// calculated": Calculated is false, Status holds its enum default and StatusText says the
    /// calculation is switched off. A calculation must overwrite these for the summary to read as a
    /// result.
    /// </summary>
    public sealed class LagicSummary
    {
        public bool Calculated { get; set; }
        public CanadaCalculationStatus Status { get; set; }
        public string StatusText { get; set; } = "Australia LAGIC is switched off.";
        public bool LendersMortgageInsurer { get; set; }
        public bool Reinsurer { get; set; }
        public int FundCount { get; set; }
        public string EntityName { get; set; } = string.Empty;
        public string CompanyType { get; set; } = string.Empty;
        public string CompanyTypeSource { get; set; } = string.Empty;
        /// <summary>
        /// Starts as AUD and is only a starting value; nothing here checks it against the
        /// currencies on the row results.
        /// </summary>
        public string HomeCurrency { get; set; } = "AUD";
        public string InsuranceConcentrationSource { get; set; } = string.Empty;
        public string AssetRiskDirections { get; set; } = string.Empty;
        public string InterestRateCurves { get; set; } = string.Empty;
        public string CreditSpreadMethod { get; set; } = string.Empty;
        /// <summary>
        /// These three start with fixed non-zero values and keep them unless the calculation
        /// assigns new ones, so an unfilled summary still shows them.
        /// </summary>
        public double AggregationCorrelation { get; set; } = 0.2;
        public double Cet1Minimum { get; set; } = 0.6;
        public double Tier1Minimum { get; set; } = 0.8;

        /// <summary>
        /// Insurance-side component charges. InsuranceRiskCharge is stored separately and is not
        /// summed from these here, so whoever fills the summary decides how they combine.
        /// </summary>
        public double OutstandingClaimsRiskCharge { get; set; }
        public double PremiumsLiabilityRiskCharge { get; set; }
        public double LifeMortalityRandom { get; set; }
        public double LifeMortalityFuture { get; set; }
        public double LifeMorbidityRandom { get; set; }
        public double LifeMorbidityFuture { get; set; }
        public double LifeEvent { get; set; }
        public double LifeLongevity { get; set; }
        public double LifeCombinedStresses { get; set; }
        public double LifeLapse { get; set; }
        public double LifeExpense { get; set; }
        public double InsuranceRiskCharge { get; set; }
        /// <summary>
        /// Concentration inputs kept beside the resulting concentration charges. As with the other
        /// groups, no relation between them is enforced by this class.
        /// </summary>
        public double NaturalPerilVertical { get; set; }
        public double NaturalPerilHorizontal { get; set; }
        public double OtherAccumulationsVertical { get; set; }
        public double LmiConcentrationRiskCharge { get; set; }
        public double InsuranceConcentrationRiskCharge { get; set; }

        /// <summary>
        /// Asset stress results. AssetRiskBeforeTax, AssetRiskTaxBenefit and AssetRiskCharge are
        /// separate stored values, not derived from the stresses or from each other.
        /// </summary>
        public double RealInterestUp { get; set; }
        public double RealInterestDown { get; set; }
        public double InflationUp { get; set; }
        public double InflationDown { get; set; }
        public double CurrencyAppreciation { get; set; }
        public double CurrencyDepreciation { get; set; }
        public double EquityStress { get; set; }
        public double PropertyStress { get; set; }
        public double CreditSpreadStress { get; set; }
        public double DefaultStress { get; set; }
        public double AssetRiskBeforeTax { get; set; }
        public double AssetRiskTaxBenefit { get; set; }
        public double AssetRiskCharge { get; set; }
        public double AssetConcentrationRiskCharge { get; set; }
        public double OperationalRiskCharge { get; set; }

        /// <summary>
        /// Aggregation and capital figures are all independent stored values. For example,
        /// PrescribedCapitalAmount is not computed from PcaBeforeFloor and MinimumPca in this
        /// class.
        /// </summary>
        public double AggregationBenefit { get; set; }
        public double CombinedStressAdjustment { get; set; }
        public double PcaBeforeFloor { get; set; }
        public double MinimumPca { get; set; }
        public double PrescribedCapitalAmount { get; set; }
        public double SupervisoryAdjustment { get; set; }
        public double PrescribedCapitalRequirement { get; set; }
        public double NetAssets { get; set; }
        public double RiskMargins { get; set; }
        public double LiabilityAdjustment { get; set; }
        public double Deductions { get; set; }
        public double CommonEquityTier1 { get; set; }
        public double AdditionalTier1 { get; set; }
        public double Tier1 { get; set; }
        public double Tier2 { get; set; }
        public double CapitalBase { get; set; }
        /// <summary>
        /// Nullable figures use null for "not available", which is kept distinct from a real zero.
        /// The display helpers below rely on this.
        /// </summary>
        public double? AccountingNetAssets { get; set; }
        public double? PcaCoverage { get; set; }
        public double? PcrCoverage { get; set; }
        public double? Cet1Coverage { get; set; }
        public double? Tier1Coverage { get; set; }
        public double Surplus { get; set; }
        /// <summary>
        /// These tests are not nullable, so they read false until set, which cannot be told apart
        /// from a failed test before Calculated is checked.
        /// </summary>
        public bool Cet1TestMet { get; set; }
        public bool Tier1TestMet { get; set; }
        public bool CapitalBaseTestMet { get; set; }
        /// <summary>
        /// Nullable flags leave room for a third state: null means the test was not assessed,
        /// rather than passed or failed.
        /// </summary>
        public bool? AccountingEquityTestsMet { get; set; }
        public bool? FundTestsMet { get; set; }
        /// <summary>
        /// Optional expected values. They stay null when none were supplied, leaving the
        /// reconciliation fields below without a comparison.
        /// </summary>
        public double? ExpectedPca { get; set; }
        public double? ExpectedCapitalBase { get; set; }
        public double? ExpectedCoverage { get; set; }
        public string ComplianceAssessment { get; set; } = string.Empty;
        public string ReconciliationStatus { get; set; } = string.Empty;

        /// <summary>
        /// Null, NaN and either infinity all show as "N/A". Any finite value is formatted as a
        /// percentage with one decimal in the current culture, so 1.234 shows as 123.4% under
        /// en-US.
        /// </summary>
        public string PcaCoverageDisplay
        {
            get
            {
                if (PcaCoverage is not double c || !double.IsFinite(c)) return "N/A";
                return c.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Same rules as PcaCoverageDisplay. PcrCoverage and Tier1Coverage have no display
        /// counterpart in this class.
        /// </summary>
        public string Cet1CoverageDisplay
        {
            get
            {
                if (Cet1Coverage is not double c || !double.IsFinite(c)) return "N/A";
                return c.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Yields null until Calculated is true, so a view bound to these shows a blank rather than
        /// the stored default of zero.
        /// </summary>
        public double? DisplayPca => Calculated ? PrescribedCapitalAmount : null;
        public double? DisplayCapitalBase => Calculated ? CapitalBase : null;
    }

    /// <summary>
    /// One row of fund-level results. Order is stored as given, and each value is filled by the
    /// calculation with no cross-checks here.
    /// </summary>
    public sealed class LagicFundResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public bool IsShareholdersFund { get; set; }
        public double InsuranceRiskCharge { get; set; }
        public double InsuranceConcentrationRiskCharge { get; set; }
        public double AssetRiskBeforeTax { get; set; }
        public double AssetRiskTaxBenefit { get; set; }
        public double AssetRiskCharge { get; set; }
        public double AssetStressesSum { get; set; }
        public double AssetConcentrationRiskCharge { get; set; }
        public double OperationalRiskCharge { get; set; }
        public double AggregationBenefit { get; set; }
        /// <summary>
        /// Nullable so a fund with no diversification factor can be told apart from one whose
        /// factor is zero.
        /// </summary>
        public double? AggregationDiversificationFactor { get; set; }
        public double CombinedStressAdjustment { get; set; }
        public double PrescribedCapitalAmount { get; set; }
        public double Assets { get; set; }
        public double Liabilities { get; set; }
        public double CapitalBase { get; set; }
        /// <summary>
        /// Null when no coverage figure was produced for the fund, as opposed to a zero coverage.
        /// </summary>
        public double? Coverage { get; set; }
        public string AssetRiskDirections { get; set; } = string.Empty;
        public string CombinedStressSource { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// One stress outcome for a fund. Sign starts at 1 and Charge is stored apart from AssetChange
    /// and LiabilityChange, so flipping Sign does not change Charge by itself.
    /// </summary>
    public sealed class LagicStressResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public string Stress { get; set; } = string.Empty;
        public string Direction { get; set; } = string.Empty;
        public int Sign { get; set; } = 1;
        public double AssetChange { get; set; }
        public double LiabilityChange { get; set; }
        public double Charge { get; set; }
        /// <summary>
        /// Defaults to false, so a stress row counts as used in aggregation only when the
        /// calculation marks it.
        /// </summary>
        public bool UsedInAggregation { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-class charge row. Charge is stored alongside NetLiability, Mnwp and Factor, but this
    /// class does not compute it from them.
    /// </summary>
    public sealed class LagicClassResult
    {
        public int Order { get; set; }
        public string Class { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Business { get; set; } = string.Empty;
        public string Component { get; set; } = string.Empty;
        public double NetLiability { get; set; }
        public double Mnwp { get; set; }
        public double Factor { get; set; }
        public double Charge { get; set; }
        public int Blocks { get; set; }
    }

    /// <summary>
    /// Currency position per fund. NetPosition and both losses are stored values; none of them is
    /// computed from Assets, Liabilities and Derivatives here.
    /// </summary>
    public sealed class LagicCurrencyPositionResult
    {
        public string Fund { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public double Assets { get; set; }
        public double Liabilities { get; set; }
        public double Derivatives { get; set; }
        public double NetPosition { get; set; }
        public double AppreciationLoss { get; set; }
        public double DepreciationLoss { get; set; }
    }

    /// <summary>
    /// Concentration row per fund and counterparty. Limit is nullable for rows where no limit
    /// applies, and Excess is stored rather than derived from Exposure minus Limit.
    /// </summary>
    public sealed class LagicConcentrationResult
    {
        public string Fund { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string ConcentrationClass { get; set; } = string.Empty;
        public string Grade { get; set; } = string.Empty;
        public int Holdings { get; set; }
        public double Exposure { get; set; }
        public double? Limit { get; set; }
        public double Excess { get; set; }
        public string LimitBasis { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-asset charge detail. The nullable stress inputs and changes stay null when a stress did
    /// not apply, while the loss amounts are plain doubles that read as zero in that case.
    /// </summary>
    public sealed class LagicAssetChargeResult
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategorySource { get; set; } = string.Empty;
        public string Grade { get; set; } = string.Empty;
        public string GradeSource { get; set; } = string.Empty;
        public double BalanceSheetValue { get; set; }
        public double Exposure { get; set; }
        public double? Duration { get; set; }
        public double PolicyholderShare { get; set; }
        public bool InflationLinked { get; set; }
        public bool InterestRateSensitive { get; set; }
        public double? RealInterestUpChange { get; set; }
        public double? RealInterestDownChange { get; set; }
        public double? InflationUpChange { get; set; }
        public double? InflationDownChange { get; set; }
        public double? EquityFall { get; set; }
        public double EquityLoss { get; set; }
        public double? PropertyYield { get; set; }
        public double? PropertyFall { get; set; }
        public double PropertyLoss { get; set; }
        public string SpreadType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string ConcentrationClass { get; set; } = string.Empty;
        public double? SpreadAdded { get; set; }
        public double? SpreadDefaultFactor { get; set; }
        public double? SpreadBaseValue { get; set; }
        public double? SpreadStressedValue { get; set; }
        public double CreditSpreadLoss { get; set; }
        public double? DefaultFactor { get; set; }
        public double DefaultLoss { get; set; }
        public double ConcentrationExcess { get; set; }
        public string DurationSource { get; set; } = string.Empty;
        public string CreditSpreadMethod { get; set; } = string.Empty;
        public string CoverageNote { get; set; } = string.Empty;
        /// <summary>
        /// Adds only the four loss amounts; ConcentrationExcess and the interest and inflation
        /// changes are left out. For example, equity 10 + property 5 + spread 2 + default 1 gives
        /// 18.
        /// </summary>
        public double TotalStressLoss => EquityLoss + PropertyLoss + CreditSpreadLoss + DefaultLoss;
    }

    /// <summary>
    /// Per-liability charge detail. LiabilityKind starts as "Insurance liability" and Status as
    /// "Complete", so a row reads as complete unless the calculation writes a different status.
    /// </summary>
    public sealed class LagicLiabilityChargeResult
    {
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LiabilityKind { get; set; } = "Insurance liability";
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string ClassSource { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Business { get; set; } = string.Empty;
        public string Component { get; set; } = string.Empty;
        public double BestEstimate { get; set; }
        /// <summary>
        /// Nullable so that no ceded share given can be told apart from a share of zero.
        /// </summary>
        public double? CededShare { get; set; }
        public double NetCentralEstimate { get; set; }
        public bool InflationLinked { get; set; }
        public double RiskMargin { get; set; }
        public double NetLiability { get; set; }
        public double Mnwp { get; set; }
        public double? CapitalFactor { get; set; }
        public double GrossPremium12m { get; set; }
        public double GrossPremiumPrior12m { get; set; }
        public double? DiscountRate { get; set; }
        public double? ModelScale { get; set; }
        public double? ModelPresentValue { get; set; }
        public double MortalityRandom { get; set; }
        public double MortalityFuture { get; set; }
        public double MorbidityRandom { get; set; }
        public double MorbidityFuture { get; set; }
        public double EventRisk { get; set; }
        public double LongevityRisk { get; set; }
        /// <summary>
        /// The up and down lapse figures, the chosen LapseRisk and LapseDirection are all stored
        /// separately. Nothing here keeps LapseRisk equal to one of the two.
        /// </summary>
        public double LapseUpRisk { get; set; }
        public double LapseDownRisk { get; set; }
        public double LapseRisk { get; set; }
        public double ExpenseRisk { get; set; }
        public double? StressedRateInsuranceRisk { get; set; }
        public double InsuranceRiskCharge { get; set; }
        public double ReinsuranceAsset { get; set; }
        public double? ReinsuranceDefaultFactor { get; set; }
        public double ReinsuranceDefaultCharge { get; set; }
        public double? RealInterestUpChange { get; set; }
        public double? RealInterestDownChange { get; set; }
        public double? InflationUpChange { get; set; }
        public double? InflationDownChange { get; set; }
        public double IlliquidityPremiumGain { get; set; }
        public string RiskMarginSource { get; set; } = string.Empty;
        public string PremiumSource { get; set; } = string.Empty;
        public string OrcBusiness { get; set; } = string.Empty;
        public string DiscountRateSource { get; set; } = string.Empty;
        public string ModelScaleNote { get; set; } = string.Empty;
        public string LapseDirection { get; set; } = string.Empty;
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-derivative charge detail. DefaultFactor is nullable, but DefaultCharge is a plain double
    /// that reads zero when no factor applied.
    /// </summary>
    public sealed class LagicDerivativeChargeResult
    {
        public string DerivativeId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DerivativeType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Grade { get; set; } = string.Empty;
        public string GradeSource { get; set; } = string.Empty;
        public double MarketValue { get; set; }
        public double Collateral { get; set; }
        public double Exposure { get; set; }
        public double? DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public double EquityDelta { get; set; }
        public double EquityLoss { get; set; }
        public double? RealInterestUpChange { get; set; }
        public double? RealInterestDownChange { get; set; }
        public double? InflationUpChange { get; set; }
        public double? InflationDownChange { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-transaction charge detail. Unlike the derivative row, DefaultFactor here is not
    /// nullable, and NetExposure is stored rather than computed from GrossExposure and Collateral.
    /// </summary>
    public sealed class LagicSftChargeResult
    {
        public string TransactionId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Grade { get; set; } = string.Empty;
        public string GradeSource { get; set; } = string.Empty;
        public double AssetValue { get; set; }
        public double LiabilityValue { get; set; }
        public double GrossExposure { get; set; }
        public double Collateral { get; set; }
        public double NetExposure { get; set; }
        public double DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public double? RealInterestUpChange { get; set; }
        public double? RealInterestDownChange { get; set; }
        public double? InflationUpChange { get; set; }
        public double? InflationDownChange { get; set; }
        public string Note { get; set; } = string.Empty;
    }
}
