using System;
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>
/// A non-blocking consistency or completeness notice intended for the working
/// user's UI surface.
/// </summary>
public sealed class BusinessNotice
{
    public string Severity { get; init; } = "Warning";
    public string Area { get; init; } = string.Empty;
    public string RecordId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public IReadOnlyList<string> AffectedRecords { get; init; }
        = Array.Empty<string>();
    /// <summary>
    /// Derived from AffectedRecords, so the count cannot drift from the list.
    /// </summary>
    public int AffectedCount => AffectedRecords.Count;
    /// <summary>
    /// Only "Warning" and "Error" need action, and the match is case-sensitive, so "warning" would
    /// not require action.
    /// </summary>
    public bool RequiresAction => Severity is "Warning" or "Error";
}
