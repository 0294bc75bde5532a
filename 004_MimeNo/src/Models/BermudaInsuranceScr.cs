/*
 * Plain data shapes for insurance-risk charges. They cover a settings object with per-module
 * scopes and switches, input records for several exposure kinds, factor and correlation tables,
 * and result types at three levels: per module, per input and overall. None of these types holds
 * logic. Nullable amounts keep a missing figure distinct from a supplied zero. Result types start
 * in a not-yet-computed state until a caller fills them.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class BermudaInsuranceSettingsInput
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to 2025, and TestData defaults to true, so a new settings object is flagged as test
    /// data for that year until both are set.
    /// </summary>
    public int FinancialYear { get; set; } = 2025;
    public bool TestData { get; set; } = true;
    public BermudaInsuranceScope LifeScope { get; set; }
    public BermudaInsuranceScope LapseScope { get; set; }
    public BermudaInsuranceScope ExpenseScope { get; set; }
    public BermudaInsuranceScope VaScope { get; set; }
    public BermudaInsuranceScope NonLifeScope { get; set; }
    public BermudaInsuranceScope NaturalCatScope { get; set; }
    public BermudaInsuranceScope ManMadeCatScope { get; set; }
    public bool ExposuresComplete { get; set; }
    /// <summary>
    /// Calibration is a free-text key rather than an enum, so this class does not validate its
    /// value.
    /// </summary>
    public string NonLifeCalibration { get; set; } = "BMA_GROUP_2024";
    /// <summary>
    /// The three flags (full new life basis, its approval and confirmation of the non-life
    /// calibration for the year) are stored independently. Nothing here ties them together.
    /// </summary>
    public bool UseFullNewLifeBasis { get; set; }
    public bool FullNewLifeBasisApproved { get; set; }
    public bool NonLifeCalibrationConfirmedForYear { get; set; }
    /// <summary>
    /// This is a plain double defaulting to 0, unlike the nullable reserve below. An unset
    /// proportion therefore cannot be told apart from a zero one.
    /// </summary>
    public double VaMultipleGuaranteeProportion { get; set; }
    public double? VaReserveReportingCurrency { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class BermudaLifeExposureInput
{
    public string Id { get; set; } = string.Empty;
    public string LiabilityId { get; set; } = string.Empty;
    /// <summary>
    /// Currency defaults to USD here and in every other input record in this file that has a
    /// Currency field.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public BermudaLifeProduct Product { get; set; }
    /// <summary>
    /// Each amount is nullable so an absent figure stays null rather than 0. Confirmed defaults to
    /// false, so a new record starts unconfirmed.
    /// </summary>
    public double? NetBmaBel { get; set; }
    public double? NarNonAdjustable { get; set; }
    public double? NarAdjustable { get; set; }
    public double? NetAnnualEarnedPremium { get; set; }
    public double? Age { get; set; }
    public double? PremiumGuaranteeYears { get; set; }
    public double? BenefitYears { get; set; }
    public string Source { get; set; } = string.Empty;
    public bool Confirmed { get; set; }
}

public sealed class BermudaInsuranceShockInput
{
    public string Id { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string Currency { get; set; } = "USD";
    public BermudaShockScenario Scenario { get; set; }
    public BermudaLapseRegion LapseRegion { get; set; }
    public BermudaExpenseRegion ExpenseRegion { get; set; }
    /// <summary>
    /// Before and after figures are paired for assets and BEL. BEL after the shock has separate
    /// gross and net values, and all of them are nullable.
    /// </summary>
    public double? AssetsBefore { get; set; }
    public double? AssetsAfter { get; set; }
    public double? BelBefore { get; set; }
    public double? BelAfterGross { get; set; }
    public double? BelAfterNet { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Two separate confirmations, one for the stress specification and one for the record, are
    /// both false by default.
    /// </summary>
    public bool StressSpecificationConfirmed { get; set; }
    public bool Confirmed { get; set; }
}

public sealed class BermudaInsuranceCashflowInput
{
    public string GroupId { get; set; } = string.Empty;
    /// <summary>
    /// Scenario is free text defaulting to Base, unlike the enum scenario on shock inputs. The
    /// cashflow amounts are non-nullable, so a missing value reads as 0.
    /// </summary>
    public string Scenario { get; set; } = "Base";
    public string Currency { get; set; } = "USD";
    public double TimeYears { get; set; }
    public double GuaranteedNetCashflow { get; set; }
    public double FutureDiscretionaryBenefits { get; set; }
}

public sealed class BermudaVaExposureInput
{
    public string Id { get; set; } = string.Empty;
    public string Currency { get; set; } = "USD";
    public BermudaVaGuarantee Guarantee { get; set; }
    public double YearsToMaturity { get; set; }
    /// <summary>
    /// Low, medium and high variants of guaranteed value, account value and NAR are kept as nine
    /// separate nullable fields rather than as a keyed collection.
    /// </summary>
    public double? GuaranteedValueLow { get; set; }
    public double? GuaranteedValueMedium { get; set; }
    public double? GuaranteedValueHigh { get; set; }
    public double? AccountValueLow { get; set; }
    public double? AccountValueMedium { get; set; }
    public double? AccountValueHigh { get; set; }
    public double? NarLow { get; set; }
    public double? NarMedium { get; set; }
    public double? NarHigh { get; set; }
    /// <summary>
    /// Defaults to true, so a new record reads as in the money unless set otherwise.
    /// </summary>
    public bool InTheMoney { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public bool Confirmed { get; set; }
}

public sealed class BermudaNonLifeExposureInput
{
    public string Id { get; set; } = string.Empty;
    public string Currency { get; set; } = "USD";
    public string LineOfBusiness { get; set; } = string.Empty;
    public double? NetWrittenPremium { get; set; }
    public double? NextYearNetEarnedPremium { get; set; }
    public double? FuturePremiumExisting { get; set; }
    public double? FuturePremiumFuture { get; set; }
    public double? NetLossExpenseProvision { get; set; }
    /// <summary>
    /// Zone defaults to the text Unspecified rather than to empty. Diversification is off by
    /// default, and its two scalars are nullable.
    /// </summary>
    public string GeographicZone { get; set; } = "Unspecified";
    public bool UseGeographicDiversification { get; set; }
    public double? GeographicPremiumScalar { get; set; }
    public double? GeographicReserveScalar { get; set; }
    public string Source { get; set; } = string.Empty;
    public bool Confirmed { get; set; }
}

public sealed class BermudaNonLifeFactorInput
{
    public string LineOfBusiness { get; set; } = string.Empty;
    public double PremiumFactor { get; set; }
    public double FutureExistingFactor { get; set; }
    public double FutureFutureFactor { get; set; }
    public double ReserveFactor { get; set; }
    /// <summary>
    /// A free-text key that groups lines. The correlation input below pairs two such keys, each
    /// pair with separate premium and reserve coefficients.
    /// </summary>
    public string CorrelationGroup { get; set; } = string.Empty;
    public bool PropertyCatastrophe { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class BermudaNonLifeCorrelationInput
{
    public string Group1 { get; set; } = string.Empty;
    public string Group2 { get; set; } = string.Empty;
    public double PremiumCorrelation { get; set; }
    public double ReserveCorrelation { get; set; }
}

public sealed class BermudaCatastropheInput
{
    public string Id { get; set; } = string.Empty;
    public string Currency { get; set; } = "USD";
    /// <summary>
    /// Type is free text defaulting to Natural, not an enum, so any spelling passes through this
    /// class.
    /// </summary>
    public string Type { get; set; } = "Natural";
    public double? GrossPml { get; set; }
    public double? NetPml { get; set; }
    public double? Collateral { get; set; }
    public double? PropertyCatPremium { get; set; }
    public double? OtherCatAal { get; set; }
    public double? ManMadeCharge { get; set; }
    public string Source { get; set; } = string.Empty;
    public bool Confirmed { get; set; }
}

public sealed class BermudaInsuranceChargeResult
{
    public string Module { get; set; } = string.Empty;
    public double? GrossCharge { get; set; }
    public double? NetCharge { get; set; }
    /// <summary>
    /// A charge starts as Missing inputs with null gross and net values. A charge that is never
    /// filled therefore reads as incomplete rather than as zero.
    /// </summary>
    public string Status { get; set; } = "Missing inputs";
    public string Basis { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class BermudaInsuranceDetailResult
{
    public string Module { get; set; } = string.Empty;
    public string InputId { get; set; } = string.Empty;
    /// <summary>
    /// Detail rows use non-nullable doubles, unlike the charge summary, so each row always carries
    /// concrete numbers.
    /// </summary>
    public double Exposure { get; set; }
    public double Factor { get; set; }
    public double GrossCharge { get; set; }
    public double NetCharge { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class BermudaInsuranceCalculationResult
{
    /// <summary>
    /// Status starts at Not calculated. Basis and CoverageNote are preset descriptive text that
    /// callers may replace.
    /// </summary>
    public string Status { get; set; } = "Not calculated";
    public string Basis { get; set; } =
        "LT: supplied YE2025 Class E template; P&C: versioned calibration";
    public string CoverageNote { get; set; } =
        "Insurance modules only; not a full BSCR, ECR, MSM or eligible-capital calculation.";
    public double LongTermTransitionWeight { get; set; }
    /// <summary>
    /// Request and calculation counts are 64-bit and kept apart. This class only stores them.
    /// </summary>
    public long DiscountFactorRequests { get; set; }
    public long DiscountFactorCalculations { get; set; }
    /// <summary>
    /// The lists start empty through collection expressions, so callers can append without a null
    /// check.
    /// </summary>
    public List<BermudaInsuranceChargeResult> Charges { get; set; } = [];
    public List<BermudaInsuranceDetailResult> Details { get; set; } = [];
    public List<string> Issues { get; set; } = [];
}
