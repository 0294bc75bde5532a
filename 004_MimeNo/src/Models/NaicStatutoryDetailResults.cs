namespace MimeNo.Models;

/// <summary>
/// Exact statutory charge derived from one NAIC-classified asset without
/// reducing the asset's market or statement value by its economic share.
/// </summary>
public sealed class NaicAssetRiskChargeResult
{
    public string ExposureId { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string StatementSchedule { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    public NaicAssetCalculationMethod CalculationMethod { get; set; }
    public double? StatutoryExposure { get; set; }
    public string FactorKey { get; set; } = string.Empty;
    public double? BaseFactor { get; set; }
    /// <summary>
    /// Defaults to true. A row must opt out explicitly to be excluded from schedule exposure.
    /// </summary>
    public bool IncludeInScheduleExposure { get; set; } = true;
    public double? BaseCharge { get; set; }
    public bool AssetConcentrationEligible { get; set; }
    public bool CommonStockConcentrationEligible { get; set; }
    public string FactorSource { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public NaicCalculationStatus Status { get; set; }
    public string CoverageNote { get; set; } = string.Empty;

    /// <summary>
    /// Base charge of a complete row; incomplete rows show no charge.
    /// </summary>
    public double? DisplayCharge => Status == NaicCalculationStatus.Complete ? BaseCharge : null;
}

/// <summary>
/// Schedule-level adjustment that is not itself an exposure subject to an asset
/// concentration multiple, such as a public NAIC material termination fee.
/// </summary>
public sealed class NaicAssetRiskAdjustmentResult
{
    public string AdjustmentId { get; set; } = string.Empty;
    public string ExposureId { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public string StatementSchedule { get; set; } = string.Empty;
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    public NaicAssetCalculationMethod CalculationMethod { get; set; }
    /// <summary>
    /// This amount is not nullable, so every adjustment row carries a concrete value.
    /// </summary>
    public double Amount { get; set; }
    public string Basis { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Comparison between an exact statutory total and an applicable source
/// schedule total. Mixed-column schedules are unsupported in this mode.
/// </summary>
public sealed class NaicScheduleReconciliationResult
{
    public string ScheduleCode { get; set; } = string.Empty;
    public double CalculatedExposure { get; set; }
    /// <summary>
    /// Null when no source total was supplied for comparison.
    /// </summary>
    public double? ExpectedExposure { get; set; }
    public double ExposureDifference { get; set; }
    public double CalculatedCharge { get; set; }
    public double? ExpectedCharge { get; set; }
    public double ChargeDifference { get; set; }
    public double Tolerance { get; set; }
    public bool Passed { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
