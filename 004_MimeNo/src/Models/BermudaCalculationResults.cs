/*
 * Result rows for one BSCR market-risk run: one class each for assets, liabilities, derivatives
 * and securities financing transactions (SFTs), plus a per-currency piece used by derivative rows.
 * Each row holds nullable charges per risk module, an Applicable flag per module, tooltip and
 * coverage text, and a Status. Asset and derivative rows also compute a DisplaySubtotal. That
 * subtotal adds only the charges that are set, and only when Status is Complete.
 */
namespace MimeNo.Models;

/// <summary>
/// Market-risk result for one asset. A null charge means none was set; DisplaySubtotal counts it as
/// zero.
/// </summary>
public sealed class BermudaAssetChargeResult
{
    public string AssetId { get; set; } = string.Empty;

    public string AssetName { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    public double BaseValue { get; set; }

    public int? BscrRating { get; set; }

    public double? FixedIncomeCharge { get; set; }

    public double? FixedIncomeEffectiveFactor { get; set; }

    public double? EquityCharge { get; set; }

    public double? EquityEffectiveFactor { get; set; }

    /// <summary>
    /// The four equity type charges are not nullable, so a row that is never filled reads 0 for
    /// each.
    /// </summary>
    public double EquityType1Charge { get; set; }

    public double EquityType2Charge { get; set; }

    public double EquityType3Charge { get; set; }

    public double EquityType4Charge { get; set; }

    public double? InterestBaseValue { get; set; }

    public double? InterestDownValue { get; set; }

    public double? InterestUpValue { get; set; }

    public double? InterestDownLoss { get; set; }

    public double? InterestUpLoss { get; set; }

    public double? InterestRateCharge { get; set; }

    public double? CurrencyCharge { get; set; }

    public double CurrencyShock { get; set; }

    public double? ConcentrationCharge { get; set; }

    public bool ClassificationResolved { get; set; }

    public bool FixedIncomeApplicable { get; set; }

    public bool EquityApplicable { get; set; }

    public bool InterestApplicable { get; set; }

    public bool CurrencyApplicable { get; set; }

    public bool ConcentrationApplicable { get; set; }

    public double? ConcentrationExposure { get; set; }

    public double? ConcentrationEffectiveFactor { get; set; }

    public bool IsTopTenConcentrationGroup { get; set; }

    public string BmaCategory { get; set; } = string.Empty;

    public string EquityCategory { get; set; } = string.Empty;

    public string ConcentrationGroup { get; set; } = string.Empty;

    /// <summary>
    /// Get-only and created empty, so callers add workpaper rows to this list but cannot replace it
    /// or set it to null.
    /// </summary>
    public List<BermudaFactorWorkpaperRow> FactorWorkpapers { get; } = [];

    public string CoverageNote { get; set; } = string.Empty;

    /// <summary>
    /// Null unless Status is Complete, even when charges are set; otherwise null charges count as
    /// 0. Example: fixed income 120, equity null, interest 30, currency null, concentration 5 gives
    /// 155.
    /// </summary>
    public double? DisplaySubtotal =>
        Status != BermudaCalculationStatus.Complete
            ? null
            : (FixedIncomeCharge ?? 0)
              + (EquityCharge ?? 0)
              + (InterestRateCharge ?? 0)
              + (CurrencyCharge ?? 0)
              + (ConcentrationCharge ?? 0);

    public string FixedIncomeTooltip { get; set; } = string.Empty;

    public string EquityTooltip { get; set; } = string.Empty;

    public string InterestTooltip { get; set; } = string.Empty;

    public string CurrencyTooltip { get; set; } = string.Empty;

    public string ConcentrationTooltip { get; set; } = string.Empty;

    public BermudaCalculationStatus Status { get; set; }
}

/// <summary>
/// Liability rows carry equity, interest-rate and currency results only; they have no fixed-income
/// or concentration charge and no subtotal.
/// </summary>
public sealed class BermudaLiabilityChargeResult
{
    public string LiabilityId { get; set; } = string.Empty;

    public string LiabilityName { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    /// <summary>
    /// A new row defaults to an insurance liability, so IsOtherLiability is false until this is
    /// changed.
    /// </summary>
    public string LiabilityKind { get; set; } = "Insurance liability";

    /// <summary>
    /// Compares ordinally and ignores case, so "other LIABILITY" counts, while any other wording,
    /// including extra spaces, does not.
    /// </summary>
    public bool IsOtherLiability => string.Equals(
        LiabilityKind,
        "Other liability",
        StringComparison.OrdinalIgnoreCase);

    public double BaseValue { get; set; }

    public bool EquityGuaranteeNotCharged { get; set; }

    public string EquityCategory { get; set; } = string.Empty;

    public double? EquityCharge { get; set; }

    public double? InterestBaseValue { get; set; }

    public double? InterestDownValue { get; set; }

    public double? InterestUpValue { get; set; }

    public double? InterestDownLoss { get; set; }

    public double? InterestUpLoss { get; set; }

    public double? InterestRateCharge { get; set; }

    public double? CurrencyCharge { get; set; }

    public bool EquityApplicable { get; set; }

    public bool InterestApplicable { get; set; }

    public bool CurrencyApplicable { get; set; }

    public double CurrencyShock { get; set; }

    public string CoverageNote { get; set; } = string.Empty;

    public string EquityTooltip { get; set; } = string.Empty;

    public string InterestTooltip { get; set; } = string.Empty;

    public string CurrencyTooltip { get; set; } = string.Empty;

    public BermudaCalculationStatus Status { get; set; }
}

/// <summary>
/// Derivative row: on top of the asset-style charges, it records credit-spread up and down results,
/// the underlying exposure, and the currency pieces that make up its currency charge.
/// </summary>
public sealed class BermudaDerivativeChargeResult
{
    public string DerivativeId { get; set; } = string.Empty;

    public string DerivativeName { get; set; } = string.Empty;

    public string DerivativeType { get; set; } = string.Empty;

    public double BaseValue { get; set; }

    public bool RiskMitigating { get; set; }

    public int? BscrRating { get; set; }

    public double? FixedIncomeCharge { get; set; }

    public double? CreditSpreadUpValue { get; set; }

    public double? CreditSpreadDownValue { get; set; }

    public double? CreditSpreadUpContribution { get; set; }

    public double? CreditSpreadDownContribution { get; set; }

    public string CreditSpreadBindingDirection { get; set; } = string.Empty;

    public double? EquityCharge { get; set; }

    public double? EquityFactor { get; set; }

    public double? EquityStressedValue { get; set; }

    public bool EquityUsesContractRevaluation { get; set; }

    public double EquityType1Charge { get; set; }

    public double EquityType2Charge { get; set; }

    public double EquityType3Charge { get; set; }

    public double EquityType4Charge { get; set; }

    public string EquityCategory { get; set; } = string.Empty;

    public double UnderlyingExposure { get; set; }

    public double? InterestBaseValue { get; set; }

    public double? InterestDownValue { get; set; }

    public double? InterestUpValue { get; set; }

    public double? InterestDownLoss { get; set; }

    public double? InterestUpLoss { get; set; }

    public double? InterestRateCharge { get; set; }

    public double? CurrencyCharge { get; set; }

    /// <summary>
    /// Settable and created empty, so a row with no currency pieces yields an empty list rather
    /// than null.
    /// </summary>
    public List<BermudaCurrencyChargeComponent> CurrencyComponents { get; set; } = [];

    public double? ConcentrationCharge { get; set; }

    public string ConcentrationGroup { get; set; } = string.Empty;

    public bool FixedIncomeApplicable { get; set; }

    public bool EquityApplicable { get; set; }

    public bool InterestApplicable { get; set; }

    public bool CurrencyApplicable { get; set; }

    public bool ConcentrationApplicable { get; set; }

    public double? ConcentrationExposure { get; set; }

    public double? ConcentrationEffectiveFactor { get; set; }

    public bool IsTopTenConcentrationGroup { get; set; }

    public List<DerivativeCurrencyExposure> CurrencyExposures { get; set; } = [];

    public string CoverageNote { get; set; } = string.Empty;

    /// <summary>
    /// Same rule as the asset row: null unless Complete, with unset charges added as 0.
    /// </summary>
    public double? DisplaySubtotal =>
        Status != BermudaCalculationStatus.Complete
            ? null
            : (FixedIncomeCharge ?? 0)
              + (EquityCharge ?? 0)
              + (InterestRateCharge ?? 0)
              + (CurrencyCharge ?? 0)
              + (ConcentrationCharge ?? 0);

    public string FixedIncomeTooltip { get; set; } = string.Empty;

    public string EquityTooltip { get; set; } = string.Empty;

    public string InterestTooltip { get; set; } = string.Empty;

    public string CurrencyTooltip { get; set; } = string.Empty;

    public string ConcentrationTooltip { get; set; } = string.Empty;

    public BermudaCalculationStatus Status { get; set; }
}

/// <summary>
/// SFT rows carry only interest-rate and currency results and have no subtotal, so the UI must read
/// InterestRateCharge and CurrencyCharge directly.
/// </summary>
public sealed class BermudaSftChargeResult
{
    public string TransactionId { get; set; } = string.Empty;

    public string TransactionName { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    public double BaseValue { get; set; }

    public double? InterestBaseValue { get; set; }

    public double? InterestDownValue { get; set; }

    public double? InterestUpValue { get; set; }

    public double? InterestDownLoss { get; set; }

    public double? InterestUpLoss { get; set; }

    public double? InterestRateCharge { get; set; }

    public double? CurrencyCharge { get; set; }

    public double CurrencyShock { get; set; }

    public bool InterestApplicable { get; set; }

    public bool CurrencyApplicable { get; set; }

    public string InterestTooltip { get; set; } = string.Empty;

    public string CurrencyTooltip { get; set; } = string.Empty;

    public BermudaCalculationStatus Status { get; set; }
}

/// <summary>
/// One currency's part of a derivative's currency charge; a derivative row keeps these in
/// CurrencyComponents.
/// </summary>
public sealed class BermudaCurrencyChargeComponent
{
    public string Currency { get; set; } = string.Empty;

    public double Exposure { get; set; }

    public double Shock { get; set; }

    public double GrossSensitivity { get; set; }
}
