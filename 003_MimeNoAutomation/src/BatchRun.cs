namespace MimeNo.Automation;

/// <summary>
/// One run of a batch sweep, as <see cref="BatchPlan"/> lists it: its name (also the name of its
/// results folder), the workbook or saved run it opens, the regimes, scenario and key-rate bucket
/// it is calculated with (null keeps what the input states), the regime defaults it names, and
/// the edits applied before it is calculated.
/// </summary>
public sealed class BatchRun(
    string name, string workbook, IReadOnlyList<string>? regimes, string? scenario, string? keyRateBucket,
    string? defaultsName, IReadOnlyList<EditStep> edits)
{
    public string Name { get; } = name;
    public string Workbook { get; } = workbook;
    public IReadOnlyList<string>? Regimes { get; } = regimes;
    public string? Scenario { get; } = scenario;
    public string? KeyRateBucket { get; } = keyRateBucket;
    public string? DefaultsName { get; } = defaultsName;
    public IReadOnlyList<EditStep> Edits { get; } = edits;
}
