namespace MimeNo.Models;

/// <summary>
/// Index record for a saved run on disk.
/// </summary>
public sealed record SavedRunInfo(
    string Name,
    string FilePath,
    DateTime LastModifiedUtc);
