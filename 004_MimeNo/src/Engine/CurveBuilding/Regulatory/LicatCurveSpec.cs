/*
 * Holds one LICAT curve declaration as settable properties, with the maximum maturity defaulting
 * to 30 years.
 */
namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>One LICAT curve declaration: the currency, its curves and parameters.</summary>
public sealed class LicatCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string GovernmentCurveId { get; set; } = string.Empty;
    public string SpreadCurveId { get; set; } = string.Empty;
    /// <summary>
    /// Rate90Day is nullable, so a row can leave it unset rather than zero.
    /// </summary>
    public double? Rate90Day { get; set; }
    public double MaxMaturityYears { get; set; } = 30.0;
    public string Source { get; set; } = string.Empty;
}
