/*
 * A mutable settings object for a volatility adjustment, with defaults but no logic, so no range
 * or cross-field check is made here.
 */
namespace MimeNo.Models;

public sealed class VolatilityAdjustmentInput
{
    public double BaseVaBp { get; set; }
    public double MacroVaBp { get; set; }
    public string Currency { get; set; } = "EUR";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// FormulaMode and ScenarioMode are plain strings rather than enums, so any value, including a
    /// misspelled one, is accepted.
    /// </summary>
    public string FormulaMode { get; set; } = "Legacy65";
    public string ScenarioMode { get; set; } = "Static";
    /// <summary>
    /// The default weights 0.25 and 0.75 sum to 1, but setting one never rebalances the other.
    /// </summary>
    public double GovernmentWeight { get; set; } = 0.25;
    public double CorporateWeight { get; set; } = 0.75;
    public double GovernmentSpreadBp { get; set; } = 70.0;
    public double CorporateSpreadBp { get; set; } = 200.0;
    public double GovernmentRiskCorrectionBp { get; set; } = 30.0;
    public double CorporateRiskCorrectionBp { get; set; } = 80.0;
    public double CreditSpreadSensitivityRatio { get; set; } = 1.0;
    public double GovernmentSpreadShockPassThrough { get; set; } = 1.0;
    public double CorporateSpreadShockPassThrough { get; set; } = 1.0;
    public double GovernmentRiskCorrectionShockPassThrough { get; set; } = 0.30;
    public double CorporateRiskCorrectionShockPassThrough { get; set; } = 0.35;
    public string Source { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
