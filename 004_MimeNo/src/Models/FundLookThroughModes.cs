namespace MimeNo.Models;

/// <summary>
/// The depth choices for looking through fund collective-investment assets. Shared so the
/// data layer and the calculation cannot disagree on the spelling.
/// </summary>
public static class FundLookThroughModes
{
    public const string FullHoldings = "Full Holdings";

    public const string Aggregated = "Aggregated Look-through";

    public const string TargetAllocation = "Target / last reported allocation";

    /// <summary>
    /// All lists the modes in the order FullHoldings, Aggregated, TargetAllocation; any comparison
    /// against these must use the exact spelling, including spaces and the slash.
    /// </summary>
    public static readonly string[] All = { FullHoldings, Aggregated, TargetAllocation };
}
