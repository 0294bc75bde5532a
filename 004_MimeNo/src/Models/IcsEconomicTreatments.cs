/*
 * Fixed treatment labels; All lists the four in declaration order, starting with Auto.
 */
namespace MimeNo.Models;

public static class IcsEconomicTreatments
{
    public const string Auto = "Auto";
    public const string Direct = "Direct holding";
    public const string FullHoldings = "Full holdings";
    public const string NoLookThrough = "No look-through (L2-3)";
    public static readonly string[] All = { Auto, Direct, FullHoldings, NoLookThrough };
}
