/*
 * Immutable record of one tailored build's facts: master, asset and liability factors, item
 * counts, values, profile and tab layout.
 */
namespace MimeNo.Services.Tailoring;

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by their contents.
/// </summary>
internal sealed record TailoredBuildFacts(
    string Master,
    double AssetFactor,
    double LiabilityFactor,
    int Holdings,
    int LookThroughHoldings,
    double AssetValue,
    int Liabilities,
    double BestEstimate,
    int Derivatives,
    int FinancingTrades,
    string Profile,
    IReadOnlyList<string> Tabs,
    IReadOnlyList<string> HiddenPrefixes,
    IReadOnlyDictionary<string, int> DeletedRows,
    IReadOnlyList<string> SwitchedOff);
