namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>One MCT curve declaration: the inputs of the Model Curve Technique build.</summary>
public sealed class MctCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string GovernmentCurveId { get; set; } = string.Empty;
    public double LastObservableYears { get; set; } = 30.0;
    /// <summary>The year from which the ultimate rate applies.</summary>
    public double UltimateYears { get; set; } = 70.0;
    public double? UltimateRate { get; set; }
    public string Liquidity { get; set; } = string.Empty;
    public string SpreadCurveId { get; set; } = string.Empty;
    public double SpreadShare { get; set; }
    public double? UltimatePremiumBps { get; set; }
    /// <summary>
    /// The constant is in basis points and defaults to 0, adding nothing.
    /// </summary>
    public double ConstantBps { get; set; }
    public double MaxMaturityYears { get; set; } = 100.0;
    public string Source { get; set; } = string.Empty;
}
