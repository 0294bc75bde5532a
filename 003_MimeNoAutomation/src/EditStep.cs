namespace MimeNo.Automation;

/// <summary>
/// One edit to a run's configuration: a kind, an optional id, values to set, rows, or a removal.
/// </summary>
public sealed record EditStep(
    string Kind, string? Id = null, IReadOnlyDictionary<string, object?>? Set = null,
    string? Rows = null, bool Remove = false);
