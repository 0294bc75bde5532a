/*
 * Holds the full output of one Singapore RBC calculation. SgRbcSummary carries company-level
 * totals, capital tiers, ratios and pass/fail flags, the package lists per-item rows beneath it,
 * and SgRbcFundResult gives one row per fund. Nothing here calculates; the classes only hold
 * values and derive display text. A fresh summary describes a run that has not happened, with
 * Calculated false and a switched-off status, and its display members fall back to "N/A" or null
 * until real figures are set.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MimeNo.Models
{
    /// <summary>
    /// Every member starts as a new empty object or list, so a freshly built package can be
    /// enumerated and bound without null checks; an empty list means no rows of that kind were
    /// produced.
    /// </summary>
    public sealed class SgRbcCalculationPackage
    {
        public SgRbcSummary Summary { get; set; } = new SgRbcSummary();
        public List<SgRbcAssetChargeResult> Assets { get; set; } = new List<SgRbcAssetChargeResult>();
        public List<SgRbcLiabilityChargeResult> Liabilities { get; set; } = new List<SgRbcLiabilityChargeResult>();
        public List<SgRbcDerivativeChargeResult> Derivatives { get; set; } = new List<SgRbcDerivativeChargeResult>();
        public List<SgRbcSftChargeResult> SecuritiesFinancingTransactions { get; set; } = new List<SgRbcSftChargeResult>();
        public List<SgRbcFundResult> Funds { get; set; } = new List<SgRbcFundResult>();
        public List<SgRbcPortfolioResult> Portfolios { get; set; } = new List<SgRbcPortfolioResult>();
        public List<SgRbcMarketRiskResult> MarketRisks { get; set; } = new List<SgRbcMarketRiskResult>();
        public List<SgRbcLifeRiskResult> LifeRisks { get; set; } = new List<SgRbcLifeRiskResult>();
        public List<SgRbcGeneralRiskResult> GeneralRisks { get; set; } = new List<SgRbcGeneralRiskResult>();
        public List<SgRbcCurrencyPositionResult> CurrencyPositions { get; set; } = new List<SgRbcCurrencyPositionResult>();
        public List<SgRbcConcentrationResult> Concentrations { get; set; } = new List<SgRbcConcentrationResult>();
        /// <summary>
        /// These four lists use the Canada-prefixed row types rather than SgRbc ones, so changes to
        /// those types change the shape of this package as well.
        /// </summary>
        public List<CanadaComponentResult> Components { get; set; } = new List<CanadaComponentResult>();
        public List<CanadaCapitalLineResult> CapitalLines { get; set; } = new List<CanadaCapitalLineResult>();
        public List<CanadaCoverageIssue> CoverageIssues { get; set; } = new List<CanadaCoverageIssue>();
        public List<CanadaFactorUsed> Factors { get; set; } = new List<CanadaFactorUsed>();
    }

    /// <summary>
    /// Company-level results, with defaults that make an untouched instance read as a disabled run:
    /// Calculated is false and StatusText says the calculation is switched off. The entity is taken
    /// as incorporated in Singapore with SGD as home currency.
    /// </summary>
    public sealed class SgRbcSummary
    {
        /// <summary>
        /// Gates DisplayTrr and DisplayFinancialResources; while false they return null even if the
        /// underlying totals hold numbers.
        /// </summary>
        public bool Calculated { get; set; }
        public string StatusText { get; set; } = "Singapore RBC 2 is switched off.";
        /// <summary>
        /// Separate from StatusText and not kept in step with it here; each must be assigned on its
        /// own, and this one stays at the enum's default value until then.
        /// </summary>
        public CanadaCalculationStatus Status { get; set; }
        public string EntityName { get; set; } = string.Empty;
        public string CompanyType { get; set; } = string.Empty;
        public string CompanyTypeSource { get; set; } = string.Empty;
        public bool IncorporatedInSingapore { get; set; } = true;
        public string HomeCurrency { get; set; } = "SGD";
        public int FundCount { get; set; }
        public int PortfolioCount { get; set; }

        /// <summary>
        /// Life insurance risk components, held one per insured risk and then as undiversified and
        /// diversified totals; nothing in this class links the totals to the components.
        /// </summary>
        public double Mortality { get; set; }
        public double Longevity { get; set; }
        public double Disability { get; set; }
        public double DreadDisease { get; set; }
        public double OtherInsuredEvents { get; set; }
        public double LifeCatastrophe { get; set; }
        public double Expense { get; set; }
        public double Lapse { get; set; }
        public double ConversionOfOptions { get; set; }
        public double LifeRiskUndiversified { get; set; }
        public double LifeRiskDiversified { get; set; }
        public double LifePadOffset { get; set; }
        public double PolicyLiabilityRisk { get; set; }
        public string ValuationBasis { get; set; } = string.Empty;

        public double PremiumLiabilityRisk { get; set; }
        public double ClaimLiabilityRisk { get; set; }
        public double GeneralInsuranceRisk { get; set; }
        public string LifeRiskSource { get; set; } = string.Empty;
        public string GeneralRiskSource { get; set; } = string.Empty;

        public double C1 { get; set; }
        public double EquityRisk { get; set; }
        public double InterestRateUp { get; set; }
        public double InterestRateDown { get; set; }
        public double InterestRateRisk { get; set; }
        public string DominantScenario { get; set; } = string.Empty;
        public double CreditSpreadRisk { get; set; }
        public string InterestRateCurves { get; set; } = string.Empty;
        public string CreditSpreadMethod { get; set; } = string.Empty;
        public double MatchingAdjustmentReduction { get; set; }
        public string CcaSource { get; set; } = string.Empty;
        public string IlliquidityPremiumSource { get; set; } = string.Empty;
        public string AssetConcentrationSource { get; set; } = string.Empty;
        public double PropertyRisk { get; set; }
        public double CurrencyRisk { get; set; }
        public double MarketRiskUndiversified { get; set; }
        public double MarketRisk { get; set; }
        public double CounterpartyRisk { get; set; }
        public double MiscellaneousRisk { get; set; }
        public double C2 { get; set; }
        public double IlliquidityPremium { get; set; }
        public double C1C2Undiversified { get; set; }
        public double C1C2Diversified { get; set; }
        public double OperationalRisk { get; set; }
        public bool OperationalRiskCapped { get; set; }
        public double TotalRiskRequirement { get; set; }
        public double ParticipatingFundTrr { get; set; }
        public double TrrExcludingParticipating { get; set; }
        public string InterventionLevel { get; set; } = string.Empty;

        public double MinimumCapitalRequirement { get; set; }
        public double MinimumFinancialResources { get; set; }
        public string ComplianceAssessment { get; set; } = string.Empty;

        public double NetAssets { get; set; }
        public double ReinsurersShareAdded { get; set; }
        public double Pad { get; set; }
        public double PremiumLiabilityExcess { get; set; }
        public double ValuationAdjustment { get; set; }
        public double SurplusBeforeAdjustments { get; set; }
        public double AdditionalTier1 { get; set; }
        public double ReinsuranceAdjustment { get; set; }
        public double FinancialResourceAdjustment { get; set; }
        public double AssetConcentrationAdjustment { get; set; }
        public double Tier1 { get; set; }
        public double Cet1 { get; set; }
        public double Tier2 { get; set; }
        public double NonGuaranteedBenefitsAllowance { get; set; }
        public double NegativeReserveAllowance { get; set; }
        public double RegulatoryAdjustment { get; set; }
        public double FinancialResources { get; set; }
        public string ReconciliationStatus { get; set; } = string.Empty;

        /// <summary>
        /// Nullable ratios, where null marks a ratio that was not produced. The matching Display
        /// property shows "N/A" for null as well as for NaN or infinity.
        /// </summary>
        public double? CapitalAdequacyRatio { get; set; }
        public double? Cet1Ratio { get; set; }
        public double? Tier1Ratio { get; set; }
        public double Surplus { get; set; }
        /// <summary>
        /// Plain flags set by the calculation; because a bool defaults to false, a fresh summary
        /// reports every one of these tests as failed.
        /// </summary>
        public bool MeetsPcr { get; set; }
        public bool MeetsMcr { get; set; }
        public bool MeetsMinimumFinancialResources { get; set; }
        public bool MeetsCet1Ratio { get; set; }
        public bool MeetsTier1Ratio { get; set; }
        public bool FundsMeetPcr { get; set; }
        /// <summary>
        /// Optional expected values that stay null unless assigned; nothing here compares them with
        /// the calculated TRR, financial resources or CAR.
        /// </summary>
        public double? ExpectedTrr { get; set; }
        public double? ExpectedFinancialResources { get; set; }
        public double? ExpectedCar { get; set; }

        /// <summary>
        /// Formats only a present, finite ratio, as a percentage with one decimal in the current
        /// culture, so 1.234 becomes 123.4% under en-US. A null, NaN or infinite value, such as a
        /// ratio over a zero denominator would produce, shows as "N/A".
        /// </summary>
        public string CapitalAdequacyRatioDisplay => CapitalAdequacyRatio is double value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture) : "N/A";

        /// <summary>
        /// Cet1RatioDisplay and Tier1RatioDisplay apply the same null and finiteness rule to their
        /// own ratios.
        /// </summary>
        public string Cet1RatioDisplay => Cet1Ratio is double value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture) : "N/A";

        public string Tier1RatioDisplay => Tier1Ratio is double value && double.IsFinite(value)
            ? value.ToString("P1", CultureInfo.CurrentCulture) : "N/A";

        /// <summary>
        /// Returns null instead of the stored value while Calculated is false, so a view shows a
        /// blank rather than a default 0 for a run that never took place.
        /// </summary>
        public double? DisplayTrr => Calculated ? TotalRiskRequirement : null;
        public double? DisplayFinancialResources => Calculated ? FinancialResources : null;
    }

    /// <summary>
    /// One row per fund. InCompanyTrr, MeetsPcr and MeetsMcr start true, so a fund row whose tests
    /// are never evaluated reads as included and passing.
    /// </summary>
    public sealed class SgRbcFundResult
    {
        /// <summary>
        /// Ordering key for display; it is not checked for uniqueness here.
        /// </summary>
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public bool IsParticipating { get; set; }
        public string InsuranceFunds { get; set; } = string.Empty;
        public int Portfolios { get; set; }
        public double C1 { get; set; }
        public double C2 { get; set; }
        public double DiversifiedC1C2 { get; set; }
        public double OperationalRiskFormula { get; set; }
        public double OperationalRiskCap { get; set; }
        public double OperationalRisk { get; set; }
        public bool OperationalRiskCapped { get; set; }
        public double Trr { get; set; }
        public double Assets { get; set; }
        public double PolicyLiabilities { get; set; }
        public double OtherLiabilities { get; set; }
        public double Surplus { get; set; }
        public double RegulatoryAdjustment { get; set; }
        public double ReinsuranceAdjustment { get; set; }
        public double FinancialResourceAdjustment { get; set; }
        public double AssetConcentrationAdjustment { get; set; }
        public double FinancialResources { get; set; }
        /// <summary>
        /// Nullable like the company ratios; FundSolvencyRatioDisplay shows "N/A" for null, NaN or
        /// infinite values and a one-decimal percentage otherwise.
        /// </summary>
        public double? FundSolvencyRatio { get; set; }
        public string FundSolvencyRatioDisplay => FundSolvencyRatio is double value && double.IsFinite(value) ? value.ToString("P1", CultureInfo.CurrentCulture) : "N/A";
        public bool InCompanyTrr { get; set; } = true;
        public bool MeetsPcr { get; set; } = true;
        public bool MeetsMcr { get; set; } = true;
        public string Note { get; set; } = string.Empty;
    }
}
