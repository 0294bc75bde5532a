/*
 * Holds the per-item investigation models for assets, liabilities, securities financing
 * transactions, derivatives and risk margin projections. Row classes carry per-period values with
 * base, up and down scenario columns. The investigation classes pair an input and a result with a
 * list of those rows. Their computed properties re-run LINQ sums over the current Rows list on
 * every read, so editing Rows changes every derived total. Several totals fall back to the result
 * object when Rows is empty, and local-currency values are turned into base currency by
 * multiplying by Result.FxRateToBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// One period of an asset cashflow projection, with its discounting under base, up and down
/// scenarios. AssetInvestigation sums BasePv, UpPv, DownPv and TotalCashflow across these rows, and
/// weights them by TimeYears for its duration figures.
/// </summary>
public sealed class AssetValuationRow
{
    public int Period { get; set; }
    public DateTime? PaymentDate { get; set; }
    public double TimeYears { get; set; }
    public double OpeningPrincipal { get; set; }
    public double ScheduledAmortisation { get; set; }
    public double Prepayment { get; set; }
    public double DefaultPrincipal { get; set; }
    public double RecoveryCashflow { get; set; }
    public double UnrecoveredLoss { get; set; }
    public double PikAccrual { get; set; }
    public double ServicingFee { get; set; }
    public double CommitmentFee { get; set; }
    public double PrepaymentPenalty { get; set; }
    public bool StepUpApplied { get; set; }
    public double OptionRedemptionCashflow { get; set; }
    public double EmbeddedOptionCashflow { get; set; }
    public double ReferenceCreditLoss { get; set; }
    public double CatastropheTriggerLoss { get; set; }
    public double ClosingPrincipal { get; set; }
    public double MarketSwapRate { get; set; }
    public double CouponRate { get; set; }
    public double CouponCashflow { get; set; }
    public double PrincipalCashflow { get; set; }
    public double TotalCashflow { get; set; }
    public double UpCashflow { get; set; }
    public double DownCashflow { get; set; }
    public double BaseDiscountRate { get; set; }
    public double UpDiscountRate { get; set; }
    public double DownDiscountRate { get; set; }
    public double BaseDiscountFactor { get; set; }
    public double UpDiscountFactor { get; set; }
    public double DownDiscountFactor { get; set; }
    public double BasePv { get; set; }
    public double UpPv { get; set; }
    public double DownPv { get; set; }
    public double ReferenceIndex { get; set; }
    public double BaseReferenceIndex { get; set; }
    public double IndexRatio { get; set; }
    public double ProjectedInflationRate { get; set; }
    public double AccrualStartYears { get; set; }
    public double AccrualYears { get; set; }
    public double IndexRate { get; set; }
    /// <summary>
    /// The text columns start as empty strings rather than null, so a row that never sets them
    /// still reads as empty text.
    /// </summary>
    public string OptionExercise { get; set; } = string.Empty;
    public string InflationIndexType { get; set; } = string.Empty;
    public string CouponNote { get; set; } = string.Empty;
}

/// <summary>
/// Carries the escalation, runoff and ramp factors with the unscaled cashflow for one period. These
/// are the same leading columns that LiabilityValuationRow has before calibration is applied.
/// </summary>
public sealed class LiabilityCashflowDetail
{
    public int Period { get; set; }
    public double TimeYears { get; set; }
    public double EscalationFactor { get; set; }
    public double RunoffFactor { get; set; }
    public double RampFactor { get; set; }
    public double UnscaledCashflow { get; set; }
}

/// <summary>
/// One period of a liability projection, running from unscaled to calibrated cashflow through to
/// discounted PVs. LiabilityInvestigation sums BasePv, UpPv, DownPv, UnscaledCashflow and
/// CalibratedCashflow over these rows. The option, credit and CDS columns mirror those on
/// DerivativeValuationRow.
/// </summary>
public sealed class LiabilityValuationRow
{
    public int Period { get; set; }
    public double TimeYears { get; set; }
    public double EscalationFactor { get; set; }
    public double RunoffFactor { get; set; }
    public double RampFactor { get; set; }
    public double UnscaledCashflow { get; set; }
    public double CalibrationFactor { get; set; }
    public double CalibratedCashflow { get; set; }
    public double UpCashflow { get; set; }
    public double DownCashflow { get; set; }
    public double BaseDiscountRate { get; set; }
    public double UpDiscountRate { get; set; }
    public double DownDiscountRate { get; set; }
    public double BaseDiscountFactor { get; set; }
    public double UpDiscountFactor { get; set; }
    public double DownDiscountFactor { get; set; }
    public double BasePv { get; set; }
    public double UpPv { get; set; }
    public double DownPv { get; set; }
    public double BaseUnderlyingPrice { get; set; }
    public double UpUnderlyingPrice { get; set; }
    public double DownUnderlyingPrice { get; set; }
    public double ContractPrice { get; set; }
    public double StrikePrice { get; set; }
    public double OptionValue { get; set; }
    public double OptionDelta { get; set; }
    public double OptionGamma { get; set; }
    public double OptionVega { get; set; }
    public double TotalReturnCashflow { get; set; }
    public double FinancingCashflow { get; set; }
    public double ReferenceWeight { get; set; }
    public double HazardRate { get; set; }
    public double RecoveryRate { get; set; }
    public double SurvivalStart { get; set; }
    public double SurvivalEnd { get; set; }
    public double DefaultProbability { get; set; }
    public double PremiumAnnuityPv { get; set; }
    public double ExpectedScheduledPremium { get; set; }
    public double ExpectedAccruedPremiumOnDefault { get; set; }
    public double ExpectedProtectionPayment { get; set; }
    public double ReferenceMarketSpreadBps { get; set; }
    public double RegulatorySpreadWideningBps { get; set; }
    public double CreditSpreadWideningPv { get; set; }
    public double CreditSpreadTighteningPv { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string UnderlyingName { get; set; } = string.Empty;
    public string UnderlyingRiskType { get; set; } = string.Empty;
    public string ValuationNote { get; set; } = string.Empty;
    public string ReferenceName { get; set; } = string.Empty;
    public string CdsLegType { get; set; } = string.Empty;
    public string CreditQualityStep { get; set; } = string.Empty;
}

public sealed class ItemScrComponentRow
{
    public string Key { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    /// <summary>
    /// A component row created without setting this property is labelled "Regulatory SCR".
    /// </summary>
    public string RegulatoryStatus { get; set; } = "Regulatory SCR";
    public double BaseExposure { get; set; }
    public double UpLoss { get; set; }
    public double DownLoss { get; set; }
    public double Stress { get; set; }
    public double Capital { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class AssetInvestigation
{
    public ItemCalculationSnapshot? CalculationSnapshot { get; set; }

    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;
    /// <summary>
    /// Appends the bucket only for a key-rate scenario that has a non-blank bucket. If IsKeyRate
    /// accepts a scenario S and the bucket is "10Y", the label is "S / 10Y". A bucket of "  " gives
    /// just "S". The same rule is repeated in each investigation class.
    /// </summary>
    public string ActiveScenarioLabel =>
        CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
            ? ActiveScenario + " / " + ActiveKeyRateBucket
            : ActiveScenario;
    public double TargetMarketValue { get; set; }
    /// <summary>
    /// When Rows is empty, the value falls back to the stored result figure, so an investigation
    /// without a cashflow breakdown still reports a value. Once rows exist, the row sum is used
    /// instead and the result figure is ignored.
    /// </summary>
    public double ModelBaseValue => Rows.Count > 0 ? Rows.Sum(x => x.BasePv) : Result.LocalBaseValue;
    public double ModelUpValue => Rows.Count > 0 ? Rows.Sum(x => x.UpPv) : Result.LocalInterestUpValue;
    public double ModelDownValue => Rows.Count > 0 ? Rows.Sum(x => x.DownPv) : Result.LocalInterestDownValue;
    /// <summary>
    /// Base-currency values are the local model values scaled by Result.FxRateToBase, so they
    /// follow whichever source the local value used, rows or result.
    /// </summary>
    public double ModelBaseValueBaseCurrency => ModelBaseValue * Result.FxRateToBase;
    public double ModelUpValueBaseCurrency => ModelUpValue * Result.FxRateToBase;
    public double ModelDownValueBaseCurrency => ModelDownValue * Result.FxRateToBase;
    public double TotalCashflow => Rows.Sum(x => x.TotalCashflow);
    /// <summary>
    /// Losses are clamped at zero. If base is 100 and up is 95, the loss is 5. If up is 102, the
    /// loss is 0, because a gain never shows as a negative loss.
    /// </summary>
    public double InterestUpLoss => Math.Max(0.0, ModelBaseValue - ModelUpValue);
    public double InterestDownLoss => Math.Max(0.0, ModelBaseValue - ModelDownValue);
    /// <summary>
    /// With rows, this is the PV-weighted mean time. For t=1 with PV 40 and t=2 with PV 60, the
    /// result is (40 + 120) / 100 = 1.6. A zero base value returns 0 rather than dividing. With no
    /// rows, the result's own duration is used.
    /// </summary>
    public double PvWeightedDuration => Rows.Count > 0
        ? (ModelBaseValue != 0.0 ? Rows.Sum(x => x.TimeYears * x.BasePv) / ModelBaseValue : 0.0)
        : Result.PvWeightedDuration;
    /// <summary>
    /// Weights by undiscounted total cashflow, not by PV. There is no fallback to the result here,
    /// so empty Rows, or cashflows that net to zero, give 0.
    /// </summary>
    public double CashflowWeightedTime => TotalCashflow != 0.0
        ? Rows.Sum(x => x.TimeYears * x.TotalCashflow) / TotalCashflow
        : 0.0;
    /// <summary>
    /// Simply returns StandaloneMarketScr. Setting that property changes this one too.
    /// </summary>
    public double StandaloneCapital => StandaloneMarketScr;
    /// <summary>
    /// A positive value means the model base value is above the target market value. For example, a
    /// model value of 102 against a target of 100 gives 2.
    /// </summary>
    public double CalibrationDifference => ModelBaseValue - TargetMarketValue;
    /// <summary>
    /// True when the asset class is fixed income, or when Input flags an alternative ILS whose
    /// subtype exactly matches one of two labels, ignoring case. This reads Input.IsAlternativeIls,
    /// not the IsAlternativeIls property on this class.
    /// </summary>
    public bool IsFixedIncome => InputCatalog.IsFixedIncomeAsset(Input.AssetClass)
        || (Input.IsAlternativeIls && (
            Input.AlternativeSubtype.Equals("Catastrophe bond / ILS", StringComparison.OrdinalIgnoreCase)
            || Input.AlternativeSubtype.Equals("Other insurance-linked security", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Currently gives the same value as IsFixedIncome.
    /// </summary>
    public bool IsFixedIncomePricingAvailable => IsFixedIncome;
    public double StandaloneMarketScr { get; set; }
    /// <summary>
    /// These flags and summaries are plain settable state. Nothing here ties them to Input or to
    /// IsFixedIncome, so whoever fills the investigation must keep them consistent.
    /// </summary>
    public bool IsSecuritisation { get; set; }
    public bool IsFund { get; set; }
    public bool IsStructuredOptionalFixedIncome { get; set; }
    public bool IsAlternativeIls { get; set; }
    public string StructuredSummary { get; set; } = string.Empty;
    public string AlternativeSummary { get; set; } = string.Empty;
    public string FundSummary { get; set; } = string.Empty;
    public List<FundLookThroughExposure> FundLookThroughRows { get; set; } = new();
    public string SecuritisationStructureSummary { get; set; } = string.Empty;
    public List<SecuritisationPoolProjectionRow> SecuritisationPoolRows { get; set; } = new();
    public List<SecuritisationWaterfallRow> SecuritisationWaterfallRows { get; set; } = new();

    public AssetInput Input { get; set; } = new();
    public AssetResult Result { get; set; } = new();
    public List<AssetValuationRow> Rows { get; set; } = new();
    public List<ItemScrComponentRow> ScrComponents { get; set; } = new();
}

/// <summary>
/// The liability counterpart of AssetInvestigation. Here the BEL replaces market value, and losses
/// come from increases in BEL rather than decreases in value.
/// </summary>
public sealed class LiabilityInvestigation
{
    public ItemCalculationSnapshot? CalculationSnapshot { get; set; }

    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;
    public string ActiveScenarioLabel =>
        CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
            ? ActiveScenario + " / " + ActiveKeyRateBucket
            : ActiveScenario;
    public bool UseVa { get; set; }
    public double RawBasePv { get; set; }
    public double CalibrationFactor { get; set; }
    /// <summary>
    /// Uses the same fallback rule as the asset side: the sum of row PVs when Rows is non-empty,
    /// otherwise the stored result BEL.
    /// </summary>
    public double ModelBaseBel => Rows.Count > 0 ? Rows.Sum(x => x.BasePv) : Result.LocalBaseBel;
    public double ModelUpBel => Rows.Count > 0 ? Rows.Sum(x => x.UpPv) : Result.LocalInterestUpBel;
    public double ModelDownBel => Rows.Count > 0 ? Rows.Sum(x => x.DownPv) : Result.LocalInterestDownBel;
    /// <summary>
    /// Local BEL scaled by Result.FxRateToBase into base currency.
    /// </summary>
    public double ModelBaseBelBaseCurrency => ModelBaseBel * Result.FxRateToBase;
    public double ModelUpBelBaseCurrency => ModelUpBel * Result.FxRateToBase;
    public double ModelDownBelBaseCurrency => ModelDownBel * Result.FxRateToBase;
    public double TotalUnscaledCashflow => Rows.Sum(x => x.UnscaledCashflow);
    public double TotalCalibratedCashflow => Rows.Sum(x => x.CalibratedCashflow);
    /// <summary>
    /// A liability loses when its BEL rises, so the shocked BEL is compared against
    /// Result.LocalBaseBel. If LocalBaseBel is 100 and up is 104, the loss is 4. If up is 97, the
    /// loss is 0. With empty Rows, ModelUpBel is Result.LocalInterestUpBel, so both sides come from
    /// the result.
    /// </summary>
    public double InterestUpLoss => Math.Max(0.0, ModelUpBel - Result.LocalBaseBel);
    public double InterestDownLoss => Math.Max(0.0, ModelDownBel - Result.LocalBaseBel);
    /// <summary>
    /// This has no fallback to a result duration. With empty Rows, ModelBaseBel still falls back to
    /// the result BEL, but the row sum is 0, so the duration is 0 whenever that BEL is nonzero.
    /// </summary>
    public double PvWeightedDuration => ModelBaseBel != 0.0
        ? Rows.Sum(x => x.TimeYears * x.BasePv) / ModelBaseBel
        : 0.0;
    /// <summary>
    /// Measures how far the row-summed BEL is from the result BEL. It is always 0 when Rows is
    /// empty, because ModelBaseBel then equals Result.LocalBaseBel.
    /// </summary>
    public double CalibrationDifference => ModelBaseBel - Result.LocalBaseBel;
    public double StandaloneMarketScr { get; set; }

    public LiabilityInput Input { get; set; } = new();
    public LiabilityResult Result { get; set; } = new();
    public List<LiabilityValuationRow> Rows { get; set; } = new();
    public List<ItemScrComponentRow> ScrComponents { get; set; } = new();
}

/// <summary>
/// Groups a securities financing transaction with its cashflow rows and its explanatory text.
/// </summary>
public sealed class SecuritiesFinancingTransactionInvestigation
{
    public ItemCalculationSnapshot? CalculationSnapshot { get; set; }

    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;
    public string ActiveScenarioLabel =>
        CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
            ? ActiveScenario + " / " + ActiveKeyRateBucket
            : ActiveScenario;
    public double StandaloneMarketScr { get; set; }
    /// <summary>
    /// The contractual PVs are plain row sums with no fallback to Result, so an investigation
    /// without rows reports 0.
    /// </summary>
    public double ContractualBasePv => Rows.Sum(x => x.BasePv);
    public double ContractualUpPv => Rows.Sum(x => x.UpPv);
    public double ContractualDownPv => Rows.Sum(x => x.DownPv);

    public SecuritiesFinancingTransactionInput Input { get; set; } = new();
    public SecuritiesFinancingTransactionResult Result { get; set; } = new();
    public List<SecuritiesFinancingCashflowRow> Rows { get; set; } = new();
    public string RegulatoryExplanation { get; set; } = string.Empty;
    public string AccountingExplanation { get; set; } = string.Empty;
    public List<ItemScrComponentRow> ScrComponents { get; set; } = new();
}

/// <summary>
/// One period of one derivative leg, identified by LegNumber and Period. It holds projected rates,
/// local cashflows, the FX rate, base-currency cashflows and discounted PVs per scenario. The
/// option, credit and CDS columns are used by the broader and credit derivative forms. The
/// inflation indices stay null when they are not set.
/// </summary>
public sealed class DerivativeValuationRow
{
    public int LegNumber { get; set; }
    public string LegLabel { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string RateType { get; set; } = string.Empty;
    public int Period { get; set; }
    public DateTime? PaymentDate { get; set; }
    public double TimeYears { get; set; }
    public double Notional { get; set; }
    public double AccrualYears { get; set; }
    public double AccrualStartYears { get; set; }
    public DateTime? AccrualStartDate { get; set; }
    public bool IndexFixed { get; set; }
    public double? StartInflationIndex { get; set; }
    public double? EndInflationIndex { get; set; }
    public string? ExposureCurrency { get; set; }
    public double BaseProjectedRate { get; set; }
    public double UpProjectedRate { get; set; }
    public double DownProjectedRate { get; set; }
    public double BaseCouponCashflow { get; set; }
    public double UpCouponCashflow { get; set; }
    public double DownCouponCashflow { get; set; }
    public double PrincipalCashflow { get; set; }
    public double BaseLocalCashflow { get; set; }
    public double UpLocalCashflow { get; set; }
    public double DownLocalCashflow { get; set; }
    public double FxRateToBase { get; set; }
    public double BaseCashflow { get; set; }
    public double UpCashflow { get; set; }
    public double DownCashflow { get; set; }
    public double BaseDiscountRate { get; set; }
    public double UpDiscountRate { get; set; }
    public double DownDiscountRate { get; set; }
    public double BaseDiscountFactor { get; set; }
    public double UpDiscountFactor { get; set; }
    public double DownDiscountFactor { get; set; }
    public double BasePv { get; set; }
    public double UpPv { get; set; }
    public double DownPv { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string UnderlyingName { get; set; } = string.Empty;
    public string UnderlyingRiskType { get; set; } = string.Empty;
    public string ValuationNote { get; set; } = string.Empty;
    public double BaseUnderlyingPrice { get; set; }
    public double UpUnderlyingPrice { get; set; }
    public double DownUnderlyingPrice { get; set; }
    public double ContractPrice { get; set; }
    public double StrikePrice { get; set; }
    public double OptionValue { get; set; }
    public double OptionDelta { get; set; }
    public double OptionGamma { get; set; }
    public double OptionVega { get; set; }
    public double TotalReturnCashflow { get; set; }
    public double FinancingCashflow { get; set; }
    public string ReferenceName { get; set; } = string.Empty;
    public string CdsLegType { get; set; } = string.Empty;
    public double ReferenceWeight { get; set; }
    public double HazardRate { get; set; }
    public double RecoveryRate { get; set; }
    public double SurvivalStart { get; set; }
    public double SurvivalEnd { get; set; }
    public double DefaultProbability { get; set; }
    public double PremiumAnnuityPv { get; set; }
    public double ExpectedScheduledPremium { get; set; }
    public double ExpectedAccruedPremiumOnDefault { get; set; }
    public double ExpectedProtectionPayment { get; set; }
    public double ReferenceMarketSpreadBps { get; set; }
    public double RegulatorySpreadWideningBps { get; set; }
    public double CreditSpreadWideningPv { get; set; }
    public double CreditSpreadTighteningPv { get; set; }
    public string CreditQualityStep { get; set; } = string.Empty;
}

/// <summary>
/// Adds a single calibration adjustment to the contractual leg PVs, then measures the interest and
/// credit spread losses against the calibrated base.
/// </summary>
public sealed class DerivativeInvestigation
{
    public ItemCalculationSnapshot? CalculationSnapshot { get; set; }

    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;
    public string ActiveScenarioLabel =>
        CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
            ? ActiveScenario + " / " + ActiveKeyRateBucket
            : ActiveScenario;
    public double ContractualBasePv => Rows.Sum(x => x.BasePv);
    public double ContractualUpPv => Rows.Sum(x => x.UpPv);
    public double ContractualDownPv => Rows.Sum(x => x.DownPv);
    /// <summary>
    /// The same Result.CalibrationAdjustmentBase is added to base, up, down and both credit spread
    /// figures. The adjustment therefore cancels in every loss. For example, contractual base 10
    /// and up 7 with an adjustment of 2 give 12 and 9, so the loss is 3, the same as without
    /// calibration.
    /// </summary>
    public double CalibratedBaseMtm => ContractualBasePv + Result.CalibrationAdjustmentBase;
    public double CalibratedUpMtm => ContractualUpPv + Result.CalibrationAdjustmentBase;
    public double CalibratedDownMtm => ContractualDownPv + Result.CalibrationAdjustmentBase;
    /// <summary>
    /// Each loss is clamped at zero, so a scenario that raises the MTM contributes nothing.
    /// </summary>
    public double InterestUpLoss => Math.Max(0.0, CalibratedBaseMtm - CalibratedUpMtm);
    public double InterestDownLoss => Math.Max(0.0, CalibratedBaseMtm - CalibratedDownMtm);
    /// <summary>
    /// Sums the per-row PVs under spread widening and tightening. Like the contractual PVs, these
    /// have no fallback when Rows is empty.
    /// </summary>
    public double ContractualCreditSpreadWideningPv => Rows.Sum(x => x.CreditSpreadWideningPv);
    public double ContractualCreditSpreadTighteningPv => Rows.Sum(x => x.CreditSpreadTighteningPv);
    public double CalibratedCreditSpreadWideningMtm => ContractualCreditSpreadWideningPv + Result.CalibrationAdjustmentBase;
    public double CalibratedCreditSpreadTighteningMtm => ContractualCreditSpreadTighteningPv + Result.CalibrationAdjustmentBase;
    /// <summary>
    /// A spread move counts as a loss only when it lowers the calibrated MTM below base. Tightening
    /// can therefore produce a loss just as widening can.
    /// </summary>
    public double CreditSpreadWideningLoss => Math.Max(0.0, CalibratedBaseMtm - CalibratedCreditSpreadWideningMtm);
    public double CreditSpreadTighteningLoss => Math.Max(0.0, CalibratedBaseMtm - CalibratedCreditSpreadTighteningMtm);
    public bool IsCreditDerivative => Input.IsCreditDerivative;
    public bool IsBroaderDerivative => Input.IsBroaderDerivative;
    /// <summary>
    /// The broader-derivative check comes first. An input flagged as both broader and credit gets
    /// the broader summary, which includes the underlying risk type and the valuation method.
    /// Anything that is neither is described as a two-leg valuation.
    /// </summary>
    public string ContractFormSummary =>
        IsBroaderDerivative
            ? $"{Input.DerivativeType}; {Input.RegulatoryCicLabel}; {Input.BroaderTerms.Position}; {Input.BroaderTerms.UnderlyingRiskType}; {Result.ValuationMethod}."
            : IsCreditDerivative
                ? $"{Input.DerivativeType}; {Input.RegulatoryCicLabel}; survival/default valuation."
                : $"{Input.DerivativeType}; {Input.RegulatoryCicLabel}; explicit two-leg valuation.";
    public double StandaloneMarketScr { get; set; }

    public DerivativeInput Input { get; set; } = new();
    public DerivativeResult Result { get; set; } = new();
    public List<DerivativeValuationRow> Rows { get; set; } = new();
    public List<ItemScrComponentRow> ScrComponents { get; set; } = new();
}

/// <summary>
/// One projection year of risk margin, split into life and non-life contributions with scenario
/// variants.
/// </summary>
public sealed class RiskMarginRow
{
    public int Year { get; set; }
    public double ProjectedLifeScr { get; set; }
    public double ProjectedNonLifeScr { get; set; }
    public double DiscountRate { get; set; }
    public double UpDiscountRate { get; set; }
    public double DownDiscountRate { get; set; }
    public double LifeTaper { get; set; }
    public double NonLifeTaper { get; set; }
    public double LifeContribution { get; set; }
    public double NonLifeContribution { get; set; }
    public double UpContribution { get; set; }
    public double DownContribution { get; set; }
    /// <summary>
    /// Adds only the life and non-life contributions. UpContribution and DownContribution are held
    /// separately and are not part of this total.
    /// </summary>
    public double TotalContribution => LifeContribution + NonLifeContribution;
}
