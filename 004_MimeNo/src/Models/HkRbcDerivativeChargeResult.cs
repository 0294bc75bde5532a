/*
 * Holds one derivative's computed row: its counterparty, part and rating with the rating's source,
 * and its market value, notional, collateral and resulting exposure. It also holds the default
 * factor and charge, the equity delta and loss, and the interest-rate changes. AddOnFactor,
 * DefaultFactor and both interest changes are nullable, so an unset value is distinct from zero.
 */
namespace MimeNo.Models;

public sealed class HkRbcDerivativeChargeResult
{
    public string DerivativeId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DerivativeType { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public string Part { get; set; } = string.Empty;
    public string RatingBand { get; set; } = string.Empty;
    public string RatingSource { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public double Notional { get; set; }
    public double? AddOnFactor { get; set; }
    public double Collateral { get; set; }
    public double Exposure { get; set; }
    public double? DefaultFactor { get; set; }
    public double DefaultCharge { get; set; }
    public double EquityDelta { get; set; }
    public double EquityLoss { get; set; }
    public double? InterestUpChange { get; set; }
    public double? InterestDownChange { get; set; }
    public string Note { get; set; } = string.Empty;
}
