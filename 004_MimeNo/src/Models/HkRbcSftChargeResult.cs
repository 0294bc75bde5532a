/*
 * Holds one securities-financing transaction's computed row. It carries the counterparty and its
 * rating with the rating's source, the asset and liability values, gross exposure, collateral and
 * net exposure, and the default factor and charge. Only the interest-rate changes are nullable.
 */
namespace MimeNo.Models;

public sealed class HkRbcSftChargeResult
{
    public string TransactionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public string Part { get; set; } = string.Empty;
    public string RatingBand { get; set; } = string.Empty;
    public string RatingSource { get; set; } = string.Empty;
    public double AssetValue { get; set; }
    public double LiabilityValue { get; set; }
    public double GrossExposure { get; set; }
    public double Collateral { get; set; }
    public double NetExposure { get; set; }
    public double DefaultFactor { get; set; }
    public double DefaultCharge { get; set; }
    public double? InterestUpChange { get; set; }
    public double? InterestDownChange { get; set; }
    public string Note { get; set; } = string.Empty;
}
