/*
 * Charge kind display strings; as consts, their text is embedded at build time wherever they are
 * referenced.
 */
namespace MimeNo.Models;

public static class SandPChargeKinds
{
    public const string Holding = "Holding";
    public const string LookThroughLine = "Look-through line";
    public const string ReinsurersShare = "Reinsurers' share";
    public const string Counterparty = "Derivative counterparty";
    public const string FinancingTrade = "Financing trade";
}
