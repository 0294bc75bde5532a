/*
 * Immutable records hold classification results for an asset and a liability, with source strings
 * recording where the classified values came from.
 */
namespace MimeNo.Engine.Singapore;

public sealed record SgRbcAssetProfile(
    string Category,
    string CategorySource,
    string CreditQualityClass,
    string ClassSource,
    string CounterpartyClass,
    double? Duration,
    string DurationSource,
    double? TermYears,
    string TermSource);

public sealed record SgRbcLiabilityProfile(
    string Business,
    string Fund,
    string Line,
    string Component,
    string MorbidityRisk,
    string Source)
{
    /// <summary>
    /// These init-only flags sit outside the positional constructor, so they stay false unless a
    /// caller sets them in an object initializer.
    /// </summary>
    public bool BusinessFromCompanyType { get; init; }
    public bool LineFromDefault { get; init; }
}
