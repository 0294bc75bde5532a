/*
 * Defines result shapes for the whole-company Health capital calculation. There are line results
 * for offset and primary-security add-back lines and for H0–H4 capital lines. A summary carries
 * component totals, the operational-risk split, capital measures, ratios, action levels and a
 * reconciliation against expected values. The types only hold data: each line result pairs a
 * nullable Amount with a Status, and the summary keeps expected values, differences, tolerance and
 * a pass flag side by side.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// A physical Health-company offset or primary-security add-back line.
/// </summary>
public sealed class NaicHealthComponentLineResult
{
    public string LineId { get; set; } = string.Empty;
    public NaicHealthComponentLineType LineType { get; set; }
    public string ScheduleCode { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public NaicHealthRiskComponent RiskComponent { get; set; }
    /// <summary>
    /// Nullable, so a line can report a status without an amount.
    /// </summary>
    public double? Amount { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Source { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Physical Health H0-H4 capital lines.
/// </summary>
public sealed class NaicHealthCapitalLineResult
{
    public string LineId { get; set; } = string.Empty;
    public NaicHealthCapitalLineType LineType { get; set; }
    public string StatementReference { get; set; } = string.Empty;
    /// <summary>
    /// Nullable like the component line amount, so a capital line can be listed with a status but
    /// no value.
    /// </summary>
    public double? Amount { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Source { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>Whole-company Health capital formula result.</summary>
public sealed class NaicHealthCapitalResult
{
    public double H0 { get; set; }
    public double H1 { get; set; }
    public double H2 { get; set; }
    public double H3 { get; set; }
    public double H4 { get; set; }
    public double RbcAfterCovarianceBeforeOperationalRisk { get; set; }
    public double GrossOperationalRisk { get; set; }
    public double SubsidiaryC4aOffset { get; set; }
    public double NetOperationalRisk { get; set; }
    public double TotalRbcAfterCovariance { get; set; }
    public double AuthorizedControlLevelRbc { get; set; }
    public double TotalAdjustedCapital { get; set; }
    public double SensitivityTotalAdjustedCapital { get; set; }
    public double TotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }
    /// <summary>
    /// The three ratios are nullable, while the amounts they relate to are plain doubles that
    /// default to 0.
    /// </summary>
    public double? TotalAdjustedCapitalRatio { get; set; }
    public double? SensitivityCapitalRatio { get; set; }
    public double? ExDtaCapitalRatio { get; set; }
    public double CombinedRatio { get; set; }
    public bool TrendTestTriggered { get; set; }
    /// <summary>
    /// Both action levels start as "Not calculated" and keep that text until they are assigned.
    /// </summary>
    public string ActionLevelExcludingTrend { get; set; } = "Not calculated";
    public string ActionLevelIncludingTrend { get; set; } = "Not calculated";
    /// <summary>
    /// Expected values are nullable. The differences and Tolerance default to 0 and ControlPassed
    /// to false until they are set.
    /// </summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    public double? ExpectedTotalAdjustedCapital { get; set; }
    public double AuthorizedControlLevelDifference { get; set; }
    public double TotalAdjustedCapitalDifference { get; set; }
    public double Tolerance { get; set; }
    public bool ControlPassed { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}
