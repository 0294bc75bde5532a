/*
 * Defines the data shapes for an FX overlay: policy settings, allocation rows that tie exposures
 * to a policy by OverlayId, explicit projection FX paths, and the evaluation and per-step
 * projection results. The classes are plain mutable property bags with no validation, so any range
 * or consistency rule has to be applied by whatever consumes them. FxOverlayVocabulary supplies
 * the string constants used by the policy and path defaults, plus read-only lists of the choices
 * in a fixed order.
 */
namespace MimeNo.Models;

/// <summary>Policy-level FX overlay settings.</summary>
public sealed class FxOverlayPolicyInput
{
    /// <summary>
    /// Allocation rows and policy results refer to a policy through this id; it starts empty and
    /// nothing here enforces uniqueness.
    /// </summary>
    public string OverlayId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string SourceCurrency { get; set; } = string.Empty;
    public string HedgeCurrency { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1.0 and is not clamped, so values such as 1.5 or -0.2 are kept as assigned.
    /// </summary>
    public double TargetHedgeRatio { get; set; } = 1.0;
    public string ExposureBasis { get; set; } = FxOverlayVocabulary.MarketValueBasis;
    public string InstrumentType { get; set; } = FxOverlayVocabulary.FxForwardInstrument;
    public int HedgeTenorMonths { get; set; } = 3;
    public int RollDaysBeforeMaturity { get; set; } = 5;
    public int RebalanceFrequencyMonths { get; set; } = 1;
    /// <summary>
    /// Defaults to 0.05 and, like the month and day counts above, accepts any value including zero
    /// or negatives.
    /// </summary>
    public double RebalanceThreshold { get; set; } = 0.05;
    public bool IncludeNaturalLiabilityOffset { get; set; } = true;
    public double CrossCurrencyBasisBp { get; set; }
    public double TransactionCostBp { get; set; }
    public double CollateralHaircut { get; set; }
    public double CollateralFundingSpreadBp { get; set; }
    /// <summary>
    /// Nullable, unlike the currency fields above, so an absent collateral currency stays
    /// distinguishable from an empty string.
    /// </summary>
    public string? CollateralCurrency { get; set; }
    /// <summary>
    /// Defaults to ActualPlusResidualTopUpMode, but the property is free text, so a value outside
    /// FxOverlayVocabulary.ModellingModes is stored without complaint.
    /// </summary>
    public string ModellingMode { get; set; } = FxOverlayVocabulary.ActualPlusResidualTopUpMode;
    public string? Source { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Allocation row linking an asset, liability or fund exposure to a policy.</summary>
public sealed class FxOverlayAllocationInput
{
    public string OverlayId { get; set; } = string.Empty;
    /// <summary>
    /// The three id fields are nullable and independent, so a row can name an asset, a liability, a
    /// fund, several of them or none; the class itself enforces no choice.
    /// </summary>
    public string? AssetId { get; set; }
    public string? LiabilityId { get; set; }
    public string? FundId { get; set; }
    public string? AssetType { get; set; }
    public string? Currency { get; set; }
    public double AllocationWeight { get; set; } = 1.0;
    /// <summary>
    /// Nullable, so leaving it unset stays distinct from an explicit override of 0.
    /// </summary>
    public double? TargetHedgeRatioOverride { get; set; }
    public int Priority { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Source { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Explicit FX path for projection.</summary>
public sealed class ProjectionFxPathInput
{
    public string ScenarioId { get; set; } = string.Empty;
    public string ComponentId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string QuoteCurrency { get; set; } = string.Empty;
    /// <summary>
    /// A double rather than an int, so fractional years such as 2.5 can be expressed.
    /// </summary>
    public double ProjectionYear { get; set; }
    /// <summary>
    /// FxRate and ShockPercent are both nullable and may both be set at once; nothing here ties
    /// either one to the chosen ShockMode.
    /// </summary>
    public double? FxRate { get; set; }
    public string ShockMode { get; set; } = FxOverlayVocabulary.RelativeShockMode;
    public double? ShockPercent { get; set; }
    /// <summary>
    /// Unlike the other defaults, "Linear" is a literal with no matching constant in
    /// FxOverlayVocabulary.
    /// </summary>
    public string Interpolation { get; set; } = "Linear";
    public bool Enabled { get; set; } = true;
    public string? Source { get; set; }
    public string? Notes { get; set; }
}

public static class FxOverlayVocabulary
{
    public const string ActualTradesOnlyMode = "Actual trades only";
    public const string SyntheticTargetMode = "Synthetic target overlay";
    public const string ActualPlusResidualTopUpMode = "Actual plus residual top-up";
    public const string MarketValueBasis = "Market value";
    public const string PrincipalBasis = "Principal";
    public const string ProjectedCashflowBasis = "Projected cashflows";
    public const string FxForwardInstrument = "FX Forward";
    public const string XccySwapInstrument = "Cross Currency Swap";
    public const string RelativeShockMode = "Relative shock";
    public const string AbsoluteRateMode = "Absolute FX rate";
    /// <summary>
    /// Each list wraps an array built once with the type and holds the constants in declaration
    /// order, so anything bound to it shows them in that order.
    /// </summary>
    public static IReadOnlyList<string> ModellingModes { get; } = new[] { ActualTradesOnlyMode, SyntheticTargetMode, ActualPlusResidualTopUpMode };
    public static IReadOnlyList<string> ExposureBases { get; } = new[] { MarketValueBasis, PrincipalBasis, ProjectedCashflowBasis };
    public static IReadOnlyList<string> InstrumentTypes { get; } = new[] { FxForwardInstrument, XccySwapInstrument };
    public static IReadOnlyList<string> ShockModes { get; } = new[] { RelativeShockMode, AbsoluteRateMode };
}

/// <summary>Physical FX exposure, target hedge, actual hedge, top-up, residual, and cost are distinct.</summary>
public sealed class FxOverlayEvaluationResult
{
    /// <summary>
    /// Stamped with the UTC time at construction, not at the end of evaluation.
    /// </summary>
    public DateTime EvaluatedAtUtc { get; set; } = DateTime.UtcNow;
    public string ReportingCurrency { get; set; } = string.Empty;
    public double TotalPhysicalExposureBase { get; set; }
    public double TotalTargetHedgeBase { get; set; }
    public double TotalAllocatedActualHedgeBase { get; set; }
    public double TotalSyntheticTopUpBase { get; set; }
    public double TotalResidualExposureBase { get; set; }
    public double InitialTransactionCostBase { get; set; }
    /// <summary>
    /// Both lists start empty so results can be appended without null checks.
    /// </summary>
    public List<FxOverlayPolicyResult> Policies { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}

/// <summary>Source-currency policy outputs.</summary>
public sealed class FxOverlayPolicyResult
{
    public string OverlayId { get; set; } = string.Empty;
    public string SourceCurrency { get; set; } = string.Empty;
    public string HedgeCurrency { get; set; } = string.Empty;
    public string ModellingMode { get; set; } = string.Empty;
    public double PhysicalExposureBase { get; set; }
    public double NaturalLiabilityOffsetBase { get; set; }
    public double TargetHedgeBase { get; set; }
    public double AllocatedActualHedgeBase { get; set; }
    public double SyntheticTopUpBase { get; set; }
    public double ResidualExposureBase { get; set; }
    public double AchievedHedgeRatio { get; set; }
    public double InitialTransactionCostBase { get; set; }
    public double EstimatedAnnualBasisCostBase { get; set; }
    public double EstimatedAnnualCollateralFundingCostBase { get; set; }
    public List<string> AllocatedExposureIds { get; set; } = new();
    public List<string> LinkedDerivativeIds { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}

public sealed class FxOverlayProjectionStepResult
{
    public string ScenarioId { get; set; } = string.Empty;
    public string OverlayId { get; set; } = string.Empty;
    public double ProjectionYear { get; set; }
    /// <summary>
    /// Starts at 1.0 while every amount starts at 0.
    /// </summary>
    public double FxMultiplier { get; set; } = 1.0;
    public double TargetHedgeBase { get; set; }
    public double AllocatedActualHedgeBase { get; set; }
    public double SyntheticHedgeBase { get; set; }
    public double RebalanceAmountBase { get; set; }
    public double PhysicalFxTranslationBase { get; set; }
    public double HedgePnlBase { get; set; }
    public double TransactionAndRollCostBase { get; set; }
    public double BasisCarryCostBase { get; set; }
    public double CollateralFundingCostBase { get; set; }
    public double NetOverlayResultBase { get; set; }
    public double CumulativeOverlayResultBase { get; set; }
    public double TotalProjectionAdjustmentBase { get; set; }
    public double ResidualExposureBase { get; set; }
    public string? Notes { get; set; }
}
