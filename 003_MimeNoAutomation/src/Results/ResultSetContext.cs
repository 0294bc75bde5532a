namespace MimeNo.Automation.Results;

/// <summary>What the builder does not know — how long the run took, whether
/// it used fallbacks, where its inputs came from, and what it concluded about
/// them — which the caller supplies alongside the output rather than expecting
/// the builder to reach back to the caller's state.</summary>
public sealed class ResultSetContext
{
    public ResultSource Source { get; init; } = new();
    /// <summary>
    /// Set when the context is constructed, not when the run starts, so the caller should override
    /// it when the two differ.
    /// </summary>
    public DateTime CalculatedAtUtc { get; init; } = DateTime.UtcNow;
    public long DurationMs { get; init; }
    public bool UsesDemoInputs { get; init; }
    public IReadOnlyList<ResultCheck> Checks { get; init; } = [];
}
