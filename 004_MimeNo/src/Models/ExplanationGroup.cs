namespace MimeNo.Models;

/// <summary>A named bundle of steps - for example the Capital block of Solvency II, or a
/// look-through item - that renders as one collapsible group under its calculation.</summary>
public sealed class ExplanationGroup
{
    public string Title    { get; init; } = string.Empty;
    public string Summary  { get; set; }  = string.Empty;

    /// <summary>The group's answer. Defaults to its last step that is not an input; when set,
    /// names the step that holds the answer instead.</summary>
    public string? ResultKey { get; set; }

    public List<ExplanationStep> Steps { get; } = [];
    public List<ExplanationTable> Tables { get; } = [];

    /// <summary>
    /// With ResultKey set but matching no step, Result is null and ResultDisplay is empty, rather
    /// than falling back to the last non-input step.
    /// </summary>
    public ExplanationStep? Result => ResultKey is null
        ? Steps.LastOrDefault(x => !x.IsInput)
        : Steps.FirstOrDefault(x => x.Key == ResultKey);

    public string ResultDisplay => Result?.DisplayValue ?? string.Empty;
    public string ResultHeader  => string.IsNullOrEmpty(ResultDisplay) ? string.Empty : $"  —  {ResultDisplay}";

    /// <summary>
    /// Order matters: no steps gives Unavailable, then uniform NotApplicable or AggregatedOnly
    /// wins, and any Partial or Unavailable step makes the group Partial.
    /// </summary>
    public ExplanationStatus Status
    {
        get
        {
            if (Steps.Count == 0) return ExplanationStatus.Unavailable;
            if (Steps.All(x => x.Status == ExplanationStatus.NotApplicable)) return ExplanationStatus.NotApplicable;
            if (Steps.All(x => x.Status == ExplanationStatus.AggregatedOnly)) return ExplanationStatus.AggregatedOnly;
            return Steps.Any(x => x.Status is ExplanationStatus.Partial or ExplanationStatus.Unavailable)
                ? ExplanationStatus.Partial
                : ExplanationStatus.Complete;
        }
    }

    public string StatusText => ExplanationValueFormatter.StatusText(Status);
}
