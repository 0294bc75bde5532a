/*
 * Immutable value record pairing category, rating row and optional maturity with source strings.
 */
namespace MimeNo.Engine.Canada;

public sealed record CanadaAssetProfile(
    string Category,
    string CategorySource,
    string RatingRow,
    string RatingSource,
    double? MaturityYears,
    string MaturitySource,
    bool Sovereign);
