// Context details shown in the focused runtime error window.
namespace MimeNo.Services;

/// <summary>
/// Every member is optional, so callers set only the details they have.
/// </summary>
public sealed record ErrorContext(
    string? Activity = null, string? LogPath = null, bool AppMustClose = false,
    string? RecoveredRunPath = null, bool Background = false, DateTimeOffset? Time = null,
    string? Version = null, string? Heading = null, string? WorkStatus = null);
