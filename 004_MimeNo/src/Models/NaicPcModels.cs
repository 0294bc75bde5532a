/*
 * Plain data carriers for a property and casualty capital calculation: two input shapes, per-line
 * and per-statement-line result rows, and one summary result, with public setters and no
 * behaviour. Strings start as empty rather than null, so callers can test them without null
 * checks. Figures on the input and row types are nullable doubles, which keeps an absent value
 * apart from a real zero. The summary type uses plain doubles for most figures, so those read as 0
 * until assigned.
 */
namespace MimeNo.Models;

/// <summary>
/// Input for one underwriting line. Each numeric field is nullable, so a line can arrive with only
/// some figures filled. Source and Note carry free text alongside the numbers.
/// </summary>
public sealed class NaicPcUnderwritingLineInput
{
    public string LineCode { get; set; } = string.Empty;

    public string LineName { get; set; } = string.Empty;

    public double? CompanyDevelopmentFactor { get; set; }

    public double? UnpaidLossAndExpenseReserve { get; set; }

    public double? OtherDiscountAmount { get; set; }

    public double? DirectReserveLossSensitivePercent { get; set; }

    public double? AssumedReserveLossSensitivePercent { get; set; }

    public double? CompanyAverageLossAndExpenseRatio { get; set; }

    public double? CompanyUnderwritingExpenseRatio { get; set; }

    public double? NetWrittenPremium { get; set; }

    public double? DirectPremiumLossSensitivePercent { get; set; }

    public double? AssumedPremiumLossSensitivePercent { get; set; }

    public string Source { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Statement-level inputs for the formula. All amounts are nullable, so a missing figure stays null
/// instead of being taken as 0.
/// </summary>
public sealed class NaicPcFormulaInput
{
    public double? SubsidiaryC4aOffset { get; set; }

    public double? PremiumsEarned { get; set; }

    public double? LossesIncurred { get; set; }

    public double? LossExpensesIncurred { get; set; }

    public double? OtherUnderwritingExpensesIncurred { get; set; }

    public double? AggregateWriteInsUnderwritingDeductions { get; set; }

    public double? DividendsToPolicyholders { get; set; }

    public double? NetWrittenPremiums { get; set; }

    public string Source { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Output row for one line, with reserve figures and premium figures side by side. Status is a
/// non-nullable enum, so a row that never sets it reads as that enum's default member.
/// </summary>
public sealed class NaicPcUnderwritingLineResult
{
    public string LineCode { get; set; } = string.Empty;

    public string LineName { get; set; } = string.Empty;

    public double? ReserveExposure { get; set; }

    public double? CompanyDevelopmentFactor { get; set; }

    public double? ReserveCompanyRbcPercent { get; set; }

    public double? ReserveBaseRbc { get; set; }

    public double? ReserveLossSensitiveDiscount { get; set; }

    public double? ReserveRbcAfterDiscount { get; set; }

    public double? NetWrittenPremium { get; set; }

    public double? CompanyAverageLossAndExpenseRatio { get; set; }

    public double? CompanyUnderwritingExpenseRatio { get; set; }

    public double? PremiumCompanyRbcLossExpenseRatio { get; set; }

    public double? PremiumBaseRbc { get; set; }

    public double? PremiumLossSensitiveDiscount { get; set; }

    public double? PremiumRbcAfterDiscount { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string Source { get; set; } = string.Empty;

    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Output row for one component statement line. LineType and ScheduleCode identify the line, and
/// Amount stays null when no value was assigned.
/// </summary>
public sealed class NaicPcComponentLineResult
{
    public string LineId { get; set; } = string.Empty;

    public NaicPcComponentLineType LineType { get; set; }

    public string ScheduleCode { get; set; } = string.Empty;

    public string StatementLine { get; set; } = string.Empty;

    public double? Amount { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string Source { get; set; } = string.Empty;

    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Output row for one capital statement line, shaped like the component row but keyed by
/// StatementReference instead of a schedule code.
/// </summary>
public sealed class NaicPcCapitalLineResult
{
    public string LineId { get; set; } = string.Empty;

    public NaicPcCapitalLineType LineType { get; set; }

    public string StatementReference { get; set; } = string.Empty;

    public double? Amount { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string Source { get; set; } = string.Empty;

    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Summary of the capital result. Most figures are non-nullable and read as 0 until assigned. The
/// three capital ratios and the two expected values are nullable, so an unset one stays null rather
/// than 0.
/// </summary>
public sealed class NaicPcCapitalResult
{
    public double ReserveConcentrationFactor { get; set; }

    public double PremiumConcentrationFactor { get; set; }

    public double R0 { get; set; }

    public double R1 { get; set; }

    public double R2 { get; set; }

    public double R3 { get; set; }

    public double R4 { get; set; }

    public double R5 { get; set; }

    public double Rcat { get; set; }

    public double ReinsuranceRbcAllocatedToR3 { get; set; }

    public double ReinsuranceRbcAllocatedToR4 { get; set; }

    public double RbcAfterCovarianceBeforeOperationalRisk { get; set; }

    public double GrossOperationalRisk { get; set; }

    public double SubsidiaryC4aOffset { get; set; }

    public double NetOperationalRisk { get; set; }

    public double TotalRbcAfterCovariance { get; set; }

    public double AuthorizedControlLevelRbc { get; set; }

    public double TotalAdjustedCapitalBeforeCapitalNotes { get; set; }

    public double CapitalNoteLimitation { get; set; }

    public double CapitalNoteCredit { get; set; }

    public double TotalAdjustedCapital { get; set; }

    public double SensitivityTotalAdjustedCapital { get; set; }

    public double TotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }

    public double? TotalAdjustedCapitalRatio { get; set; }

    public double? SensitivityCapitalRatio { get; set; }

    public double? ExDtaCapitalRatio { get; set; }

    public double CombinedRatio { get; set; }

    public bool TrendTestTriggered { get; set; }

    /// <summary>
    /// Both action-level strings start as "Not calculated", so a result that is never filled in
    /// reports that text instead of an empty string.
    /// </summary>
    public string ActionLevelExcludingTrend { get; set; } = "Not calculated";

    public string ActionLevelIncludingTrend { get; set; } = "Not calculated";

    public double? ExpectedAuthorizedControlLevelRbc { get; set; }

    public double? ExpectedTotalAdjustedCapital { get; set; }

    /// <summary>
    /// The two difference fields, Tolerance and ControlPassed sit next to the nullable expected
    /// values. ControlPassed starts false, so it reads false unless something sets it.
    /// </summary>
    public double AuthorizedControlLevelDifference { get; set; }

    public double TotalAdjustedCapitalDifference { get; set; }

    public double Tolerance { get; set; }

    public bool ControlPassed { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string Message { get; set; } = string.Empty;
}
