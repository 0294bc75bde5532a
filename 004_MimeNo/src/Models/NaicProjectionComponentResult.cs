/*
 * Plain result record for one risk component, scenario and projection year, with no change
 * notification. The inputs it was built from are kept beside the projected amounts and a status.
 */
using System;

namespace MimeNo.Models;

/// <summary>
/// The projected value of one risk component in one scenario and projection year.
/// </summary>
public sealed class NaicProjectionComponentResult
{
    public string ScenarioId { get; set; } = string.Empty;
    public double ProjectionYear { get; set; }
    public DateTime ProjectionDate { get; set; }
    public NaicRiskComponent RiskComponent { get; set; }
    public NaicProjectionMethod Method { get; set; }
    /// <summary>
    /// Nullable like the projected amounts, so a missing input or projection shows as null rather
    /// than zero.
    /// </summary>
    public double? InputPreTaxValue { get; set; }
    public double? InputTaxEffectValue { get; set; }
    public double? ProjectedPreTaxAmount { get; set; }
    public double? ProjectedTaxEffect { get; set; }
    public double? ProjectedPostTaxAmount { get; set; }
    public string Source { get; set; } = string.Empty;
    public NaicCalculationStatus Status { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}
