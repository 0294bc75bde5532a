/*
 * Holds one trade line; its text fields default to empty strings, and Collateral stays null until
 * set, which differs from 0.
 */
namespace MimeNo.Models;

public sealed class SgRbcTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;
    public string CounterpartyClass { get; set; } = string.Empty;
    public string Fund { get; set; } = string.Empty;
    public string MaPortfolio { get; set; } = string.Empty;
    public double? Collateral { get; set; }
}
