namespace MimeNo.Engine.Australia;

/// <summary>
/// Source-traced facts about an Australian Lagic asset.
/// </summary>
public sealed record LagicAssetProfile(
    string? Category,
    string? CategorySource,
    string? Grade,
    string? GradeSource,
    double? Duration,
    string? DurationSource);
