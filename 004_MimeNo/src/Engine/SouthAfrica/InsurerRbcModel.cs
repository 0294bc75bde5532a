/*
 * Two immutable records describe how an asset and a liability were classified, several values
 * paired with a string recording where each came from.
 */
namespace MimeNo.Engine.SouthAfrica;

public sealed record SamAssetProfile(string Category, string CategorySource, int Step, string StepSource, string Counterparty, double? Duration, string DurationSource, bool InflationLinked);
public sealed record SamLiabilityProfile(string Business, string Product, string Line, string Component, string Source) {
    public bool BusinessFromInsurerType { get; init; }
}
