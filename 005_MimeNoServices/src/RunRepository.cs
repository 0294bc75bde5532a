/*
 * Stores RunModel objects as indented JSON files in one directory, one file per sanitised run
 * name. Save writes the chosen name back into the run before serialising it. Load deserialises a
 * file, fills in missing sections, zeroes scenario rate shifts and then passes the run to
 * AlvirioInterestShockGenerator.Apply and CurveBuildSelection.Apply. List and Delete work on the
 * same directory.
 */
using System.Text.Json;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed class RunRepository
{
    private readonly string _directory;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    public RunRepository(string? directory = null)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A blank argument selects the per-user local application data folder, and a relative path
        // is resolved against the current working directory.
        _directory = string.IsNullOrWhiteSpace(directory) ? Path.Combine(appData, "SCRCalculator", "Runs") : Path.GetFullPath(directory);
        Directory.CreateDirectory(_directory);
    }
    public string Save(RunModel run, string? name = null)
    {
        var runName = string.IsNullOrWhiteSpace(name) ? run.RunName : name.Trim();
        run.RunName = runName;
        // Each character invalid in file names becomes '_', so "Q1/Base" is saved as
        // "Q1_Base.json". Names that differ only in such characters map to the same file, and the
        // later save replaces it.
        var safe = string.Concat(runName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(_directory, safe + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(run, _json));
        return path;
    }
    public RunModel Load(string path)
    {
        // A JSON null literal yields a fresh RunModel instead of null.
        var run = JsonSerializer.Deserialize<RunModel>(File.ReadAllText(path), _json) ?? new();
        run.AlvirioInterestShocks ??= new();
        run.CurveBuild ??= new();
        run.MatchingAdjustment ??= new();
        // The shifts are reset before the two Apply calls below run.
        foreach (var point in run.IcsCurves ?? []) point.ScenarioRateShift = 0;
        AlvirioInterestShockGenerator.Apply(run);
        CurveBuildSelection.Apply(run, false);
        return run;
    }
    public IReadOnlyList<SavedRunInfo> List()
    {
        // The listed name comes from the file name, not from RunName, and the newest file comes
        // first.
        return Directory.GetFiles(_directory, "*.json")
            .Select(path => new SavedRunInfo(Path.GetFileNameWithoutExtension(path), path, File.GetLastWriteTimeUtc(path)))
            .OrderByDescending(x => x.LastModifiedUtc).ToList();
    }
    public void Delete(string path) { if (File.Exists(path)) File.Delete(path); }
}
