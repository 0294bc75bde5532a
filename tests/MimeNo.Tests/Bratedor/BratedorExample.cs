/*
 * Supplies the Bratedor tests with the example workbook and with study inputs built from it. The
 * workbook is written to a temp file once per process, on first use. Each draft is loaded from
 * that file on its own. Any settings overrides are set on the draft before its snapshot bytes are
 * validated into a StudyInput.
 */
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

/// <summary>The example workbook, written once, with settings overridden through the draft editor.</summary>
internal static class BratedorExample
{
    /// <summary>Path counts and searches small enough to run a study in seconds.</summary>
    public static readonly Dictionary<string, string> Fast = new()
    {
        ["training_paths"] = "64", ["validation_paths"] = "128", ["risk_aversion_grid"] = "2", ["multi_starts"] = "1",
        ["max_iterations"] = "5", ["run_stability_enabled"] = "0", ["frontier_enabled"] = "0", ["run_asset_diagnostics_enabled"] = "0",
        ["cvar_bootstrap_resamples"] = "0",
    };

    /// <summary>
    /// Lazy keeps the write to one per process even when tests ask for the path at the same time,
    /// and the process id in the name keeps separate test processes from sharing a file.
    /// </summary>
    private static readonly Lazy<string> Written = new(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), $"bratedor-example-{Environment.ProcessId}.xlsx");
        BratedorResources.WriteExample(path);
        return path;
    });

    public static string FilePath => Written.Value;

    public static InputWorkbookDraft Draft(IReadOnlyDictionary<string, string>? settings = null)
    {
        var draft = InputWorkbookDraft.Load(Written.Value);
        if (settings is not null) draft.SetSettings(settings);
        return draft;
    }

    public static StudyInput Input(IReadOnlyDictionary<string, string>? settings = null) =>
        StudyService.ValidateSnapshot(Draft(settings).SnapshotBytes());

    /// <summary>
    /// Starts from a copy of Fast, so the shared dictionary is never changed. A change to a key
    /// already in Fast replaces its value: With(("multi_starts", "3")) gives Fast with multi_starts
    /// set to 3.
    /// </summary>
    public static Dictionary<string, string> With(params (string Key, string Value)[] changes)
    {
        var settings = new Dictionary<string, string>(Fast);
        foreach (var (key, value) in changes) settings[key] = value;
        return settings;
    }
}
