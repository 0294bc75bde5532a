/*
 * Result records for derivatives. DerivativeResult gathers one contract's interest values and SCR,
 * calibration figures, credit-derivative leg values and spread stresses, and option sensitivities.
 * It also holds the underlying equity, property and spread stresses, plus a list of
 * DerivativeCurrencyExposure entries that give its exposure per currency in base-currency terms.
 */
using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class DerivativeCurrencyExposure
{
    public string Currency { get; set; } = string.Empty;
    public double BaseCurrencyExposure { get; set; }
}

public sealed class DerivativeResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DerivativeType { get; set; } = string.Empty;
    public string BindingDirection { get; set; } = string.Empty;

    public double BaseValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    public double InterestScr { get; set; }
    public string ValuationNote { get; set; } = string.Empty;
    /// <summary>
    /// The pre-calibration model value and the calibration adjustment are kept side by side; the
    /// class does not derive BaseValue from them.
    /// </summary>
    public double ModelBaseValueBeforeCalibration { get; set; }
    public double CalibrationAdjustmentBase { get; set; }
    public double CreditValuationAdjustment { get; set; }
    public double PremiumLegBasePv { get; set; }
    public double ProtectionLegBasePv { get; set; }
    public double FairSpreadBps { get; set; }
    public double CreditSpreadWideningValue { get; set; }
    public double CreditSpreadTighteningValue { get; set; }
    /// <summary>
    /// The widening and tightening losses are stored separately from CreditDerivativeSpreadScr, and
    /// no property here combines them.
    /// </summary>
    public double CreditSpreadWideningLoss { get; set; }
    public double CreditSpreadTighteningLoss { get; set; }
    public double CreditDerivativeSpreadScr { get; set; }
    public string CreditSpreadBindingDirection { get; set; } = string.Empty;
    public bool CreditSpreadRiskMitigationExempt { get; set; }
    public string CreditSpreadRule { get; set; } = string.Empty;
    public string RegulatoryCicCategory { get; set; } = string.Empty;
    public string RegulatoryCicLabel { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty; one derivative can list several currencies.
    /// </summary>
    public List<DerivativeCurrencyExposure> CurrencyExposures { get; set; } = new();
    public string UnderlyingRiskType { get; set; } = string.Empty;
    public string UnderlyingName { get; set; } = string.Empty;
    public string ValuationMethod { get; set; } = string.Empty;
    public double UnderlyingDeltaExposureBase { get; set; }
    public double ContractUnitExposureBase { get; set; }
    public double OptionDelta { get; set; }
    public double OptionGamma { get; set; }
    public double OptionVega { get; set; }

    public double EquityStressValue { get; set; }
    public double EquityStressLoss { get; set; }
    /// <summary>
    /// A bool that starts false, so a flag that was never set cannot be told apart from an explicit
    /// false.
    /// </summary>
    public bool EquityStressIsType2 { get; set; }

    public double PropertyStressValue { get; set; }
    public double PropertyStressLoss { get; set; }

    public double UnderlyingSpreadWideningValue { get; set; }
    public double UnderlyingSpreadWideningLoss { get; set; }
    public string UnderlyingSpreadRule { get; set; } = string.Empty;
}
