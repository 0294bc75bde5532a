/*
 * Holds one LAGIC curve declaration as settable properties, with text defaulting to empty and most
 * numbers to the defaults shown.
 */
namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>One LAGIC curve declaration: the currency, its curves and parameters.</summary>
public sealed class LagicCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string GovernmentCurveId { get; set; } = string.Empty;
    public double LastObservableYears { get; set; } = 30;
    public double UltimateYears { get; set; } = 60;
    public string SpreadCurveId { get; set; } = string.Empty;
    /// <summary>
    /// UltimateRate, ReferenceSpreadBps and IlliquidityPremiumBps are nullable, so a declaration
    /// can leave them unset, which is distinct from zero.
    /// </summary>
    public double? UltimateRate { get; set; }
    public double? ReferenceSpreadBps { get; set; }
    public double? IlliquidityPremiumBps { get; set; }
    public double ReferenceTenorYears { get; set; } = 3;
    public double SpreadShare { get; set; } = 0.33;
    public double PremiumCapBps { get; set; } = 150;
    public double PremiumYears { get; set; } = 10;
    public double LongTermPremiumBps { get; set; } = 20;
    public double MaxMaturityYears { get; set; } = 100;
    public string Source { get; set; } = string.Empty;
}
