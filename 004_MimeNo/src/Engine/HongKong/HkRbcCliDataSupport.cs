/*
 * Two immutable records hold classification results, most values paired with a companion source
 * string.
 */
namespace MimeNo.Engine.HongKong;

public sealed record HkRbcAssetProfile(
    string Category,
    string CategorySource,
    string Band,
    string BandSource,
    double? Duration,
    string DurationSource,
    double? TermYears,
    string TermSource);

public sealed record HkRbcLiabilityProfile(
    string Business,
    string Class,
    string Line,
    string Component,
    string Source)
{
    /// <summary>
    /// Init-only flags are set through an object initializer after construction and default to
    /// false when omitted.
    /// </summary>
    public bool BusinessFromCompanyType { get; init; }
    public bool LineFromDefault { get; init; }
}
