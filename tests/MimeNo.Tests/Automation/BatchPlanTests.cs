/*
 * Checks how BatchPlan turns a folder of workbooks, or a JSON manifest, into a list of runs. Each
 * test works in a fresh temporary folder, and Dispose removes that folder with everything in it.
 * The folder test shows which files count as workbooks and how run names are formed. The manifest
 * test shows per-run settings taking priority over the defaults, and paths resolving against the
 * manifest's folder.
 */
using MimeNo.Automation;
using Xunit;

namespace MimeNo.Tests.Automation;

/// <summary>The runs of a batch: one per workbook of a folder, or one per entry of a manifest.</summary>
public sealed class BatchPlanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and never sees
    /// another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-batch-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AFolderGivesARunPerWorkbookWithTheChosenRegimesAndScenario()
    {
        // Only a.xlsm and b.xlsx should count at the top level. The ~$ file and the .txt file are
        // expected to be skipped, and sub/b.xlsx is picked up only when the search is recursive.
        foreach (string file in new[] { "b.xlsx", "a.xlsm", "~$a.xlsm", "notes.txt", Path.Combine("sub", "b.xlsx") })
            Write(file, string.Empty);

        var top = BatchPlan.FromFolder(_folder, regimes: ["licat"], scenario: "Parallel+100bp");
        var all = BatchPlan.FromFolder(_folder, recursive: true);

        // Runs come back ordered a then b, although b.xlsx was written first. The nested file's
        // run is named with its folder in front, giving sub-b.
        Assert.Equal(["a", "b"], top.Select(r => r.Name));
        var first = top[0];
        Assert.Equal(Path.Combine(_folder, "a.xlsm"), first.Workbook);
        Assert.Equal(["licat"], first.Regimes!);
        Assert.Equal("Parallel+100bp", first.Scenario);
        Assert.Empty(first.Edits);
        Assert.Equal(["a", "b", "sub-b"], all.Select(r => r.Name));
    }

    [Fact]
    public void AManifestGivesEachRunItsWorkbookRegimesScenarioAndEditsWithTheDefaultsBehind()
    {
        Write(Path.Combine("edits", "late.json"), """{ "edits": [ { "kind": "liability", "id": "L1", "remove": true } ] }""");
        string manifest = Write("batch.json", """
            {
              "defaults": { "regimes": ["licat", "ics"], "scenario": "Parallel+100bp" },
              "runs": [
                { "name": "Base run", "workbook": "books/a.xlsx", "edits": [ { "kind": "asset", "id": "A1", "set": { "MarketValue": 5 } } ] },
                { "savedRun": "runs/b.json", "regimes": "naic, sam", "scenario": "KeyRate+1bp", "bucket": "1-3y", "edits": "edits/late.json" }
              ]
            }
            """);

        var runs = BatchPlan.FromManifest(manifest);

        Assert.Equal(2, runs.Count);
        var (first, second) = (runs[0], runs[1]);
        // The name "Base run" becomes Base-run. The workbook path is taken relative to the
        // manifest's folder, and the scenario falls back to the defaults.
        Assert.Equal(("Base-run", Path.Combine(_folder, "books", "a.xlsx"), "Parallel+100bp"), (first.Name, first.Workbook, first.Scenario));
        Assert.Equal(["licat", "ics"], first.Regimes!);
        var set = Assert.Single(first.Edits);
        Assert.Equal(("asset", "A1", 5d), (set.Kind, set.Id, set.Set!["MarketValue"]));
        // The second run has no name, so it takes b from its saved run's file name. Its regimes
        // are given as a comma-separated string, and its edits as a path to a separate file.
        Assert.Equal(("b", Path.Combine(_folder, "runs", "b.json"), "KeyRate+1bp", "1-3y"), (second.Name, second.Workbook, second.Scenario, second.KeyRateBucket));
        Assert.Equal(["naic", "sam"], second.Regimes!);
        Assert.True(Assert.Single(second.Edits).Remove);
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
