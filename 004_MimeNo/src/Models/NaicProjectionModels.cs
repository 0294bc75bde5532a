/*
 * Result rows for capital projected by scenario and projection point. One row type holds a single
 * projected formula component together with its input value and method. The other pairs opening,
 * closing and change values for statutory capital, the adjusted-capital contributions,
 * control-level capital and the capital ratio. Both row types are keyed by ScenarioId,
 * ProjectionYear, ProjectionDate and FormulaType.
 */
namespace MimeNo.Models;

public sealed class NaicProjectionFormulaComponentResult
{
    public string ScenarioId { get; set; } = string.Empty;

    /// <summary>
    /// ProjectionYear is a double, so it can hold a fractional year as well as a whole one. The
    /// calendar date is held separately in ProjectionDate, which reads as DateTime.MinValue until
    /// set.
    /// </summary>
    public double ProjectionYear { get; set; }

    public DateTime ProjectionDate { get; set; }

    public NaicRbcFormulaType FormulaType { get; set; }

    public string ComponentCode { get; set; } = string.Empty;

    public NaicProjectionMethod Method { get; set; }

    public double? InputValue { get; set; }

    public double? ProjectedAmount { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string Source { get; set; } = string.Empty;

    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Each measure appears three times, as opening, closing and change. Every one of these is
/// nullable, so any of them can stay unset independently of the others.
/// </summary>
public sealed class NaicProjectionCapitalChangeResult
{
    public string ScenarioId { get; set; } = string.Empty;

    public double ProjectionYear { get; set; }

    public DateTime ProjectionDate { get; set; }

    public NaicRbcFormulaType FormulaType { get; set; }

    public double? OpeningStatutoryCapitalAndSurplus { get; set; }

    public double? ClosingStatutoryCapitalAndSurplus { get; set; }

    public double? StatutoryCapitalAndSurplusChange { get; set; }

    public double? OpeningTacCapitalAndSurplusContribution { get; set; }

    public double? ClosingTacCapitalAndSurplusContribution { get; set; }

    public double? TacCapitalAndSurplusContributionChange { get; set; }

    public double? OpeningOtherTacAdjustments { get; set; }

    public double? ClosingOtherTacAdjustments { get; set; }

    public double? OtherTacAdjustmentsChange { get; set; }

    public double? OpeningTacRoundingContribution { get; set; }

    public double? ClosingTacRoundingContribution { get; set; }

    public double? TacRoundingContributionChange { get; set; }

    public double? OpeningTotalAdjustedCapital { get; set; }

    public double? ClosingTotalAdjustedCapital { get; set; }

    public double? TotalAdjustedCapitalChange { get; set; }

    public double? OpeningAuthorizedControlLevelRbc { get; set; }

    public double? ClosingAuthorizedControlLevelRbc { get; set; }

    public double? AuthorizedControlLevelRbcChange { get; set; }

    public double? OpeningCapitalRatio { get; set; }

    public double? ClosingCapitalRatio { get; set; }

    public double? CapitalRatioChange { get; set; }

    /// <summary>
    /// Nullable like the figures above it, so a row can leave it unset.
    /// </summary>
    public double? ReconciliationDifference { get; set; }

    public NaicCalculationStatus Status { get; set; }

    public string CoverageNote { get; set; } = string.Empty;
}
