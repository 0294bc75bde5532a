/*
 * Drives CalculationSession the way a script would: each test writes a fresh copy of a bundled
 * example workbook into its own temporary folder and opens it. The constructor sets the Learning
 * licence before any session is opened, and Dispose deletes the folder afterwards. The tests cover
 * switching regimes, item edits and their refusal, curve data, sensitivities, projections, the SBA
 * link, explanations, the results folder and saved runs. After each call they check the session's
 * run, its results and its result set.
 */
using System.Globalization;
using MimeNo.Automation;
using MimeNo.Automation.Results;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using Xunit;

namespace MimeNo.Tests.Automation;

/// <summary>
/// The session's jobs as a script drives them, on the bundled Canadian LICAT example workbook
/// (gilts, corporate bonds, equity, property and cash against annuities, protection, non-life and
/// health), and on the Bermuda example for the SBA.
/// </summary>
public sealed class CalculationSessionTests : IDisposable
{
    /// <summary>
    /// Open writes the example workbook here with overwrite, so each test starts from the unedited
    /// example.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-session-").FullName;

    /// <summary>
    /// Sets the licence before any session exists; the results-folder test expects the Learning
    /// stamp in what is written.
    /// </summary>
    public CalculationSessionTests() => LicenceContext.Set(Licence.Learning);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SwitchingRegimesOnAndOffChangesThePackage()
    {
        var session = Open();

        // The example opens with only LICAT on (the unknown-names test asserts this), so switching
        // LICAT off leaves its summary uncalculated and reports the Cleared path.
        Assert.Equal(RegimeSwitchPath.Cleared, session.SetRegime("licat", false));
        Assert.False(session.Results!.Licat.Summary.Calculated);
        // The regime is named here by a display name, while its id, naic, appears in RegimesOn
        // below, so SetRegime accepts a regime by that name.
        session.SetRegime("US NAIC RBC", true);

        Assert.True(session.Results!.NaicRiskBasedCapital.Summary.Calculated);
        Assert.Equal(["naic"], session.RegimesOn);
        var regimes = session.ResultSet().Regimes;
        Assert.False(regimes.Single(r => r.Id == "licat").On);
        Assert.True(regimes.Single(r => r.Id == "naic").Calculated);
    }

    [Fact]
    public void AnItemUpdateChangesTheRequirement()
    {
        var session = Open();
        double before = Requirement(session);

        // Update recalculates by default: the results stay current and the LICAT requirement rises
        // once E1's market value is set to 60 million.
        session.Update(LineItemKind.Asset, "E1", new Dictionary<string, object?> { ["MarketValue"] = 60_000_000.0 });

        Assert.Equal(60_000_000, session.Run.Assets.Single(a => a.Id == "E1").MarketValue);
        Assert.True(session.ResultsAreCurrent);
        Assert.True(Requirement(session) > before);
    }

    [Fact]
    public void UpdateFromCsvSetsTheFieldsOfEachRowAndLeavesBlankCellsAlone()
    {
        var session = Open();
        // The row key e1 must find E1, a blank Name cell must leave C1's name as it was, and the
        // quoted cell must keep its comma.
        string csv = Write("assets.csv", "Id,MarketValue,Name\r\nC1,90000000,\r\ne1,60000000,\"Listed equity, UK\"\r\n");

        // The returned count is the number of rows applied, two here.
        Assert.Equal(2, session.UpdateFromCsv(LineItemKind.Asset, csv));

        var bond = session.Run.Assets.Single(a => a.Id == "C1");
        var equity = session.Run.Assets.Single(a => a.Id == "E1");
        Assert.Equal((90_000_000, "Northern Power 5% 2033"), (bond.MarketValue, bond.Name));
        Assert.Equal((60_000_000, "Listed equity, UK"), (equity.MarketValue, equity.Name));
        Assert.True(session.ResultsAreCurrent);
    }

    [Fact]
    public void LoadedCurveDataBuildsAndTheBuiltCurvesCanBeAdopted()
    {
        var session = Open();
        string data = CurveDataWorkbooks.WriteRegulatoryExample(_folder);

        // The report is checked for a line that starts with the LICAT build's label followed by a
        // colon.
        var report = session.LoadCurveData(data);

        Assert.Contains(report, l => l.StartsWith(session.Run.CurveBuild.Licat.Label + ":", StringComparison.Ordinal));
        Assert.True(CurveBuildOperations.IsBuilt(session.Run.CurveBuild.Licat.Result));
        // Choosing Built and then adopting must put LICAT curves among the run's RegimeCurves, set
        // the source back to Supplied and leave the results current.
        session.SetCurveSource(CurveBuildRegime.Licat, CurveSource.Built);
        session.AdoptBuiltCurves(CurveBuildRegime.Licat);
        Assert.Equal(CurveSource.Supplied, session.Run.CurveBuild.Licat.Source);
        Assert.Contains(session.Run.RegimeCurves, p => p.Regime == "LICAT");
        Assert.True(session.ResultsAreCurrent);
    }

    [Fact]
    public void SensitivitiesRunOnACopyAndGiveEachScenariosFigures()
    {
        var session = Open();
        // Base and a parallel shift of 100bp are run; their LICAT total ratios must differ, which
        // shows the shift reaches the calculation.
        var options = new SensitivityRunOptions { Scenarios = [new() { Scenario = "Base" }, new() { Scenario = "Parallel+100bp" }] };

        var package = session.RunSensitivities(options);

        Assert.Equal(["Base", "Parallel+100bp"], package.Scenarios.Select(s => s.Scenario));
        Assert.All(package.Scenarios, s => Assert.True(s.LicatCalculated));
        Assert.NotEqual(package.Scenarios[0].LicatTotalRatio, package.Scenarios[1].LicatTotalRatio);
        // The session itself stays on Base afterwards, because the sensitivities ran on a copy.
        Assert.Equal("Base", session.Scenario);
        // Sensitivity figures appear in the result set only when asked for. In this table, column
        // 0 holds the scenario and column 2 the regime id.
        var figures = session.ResultSet(includeSensitivities: true).Table("sensitivity.figures");
        Assert.Contains(figures.Rows, r => (string)r[0] == "Parallel+100bp" && (string)r[2] == "licat");
    }

    [Fact]
    public void AProjectionGivesAYearByYearPathOfTheRegimesOn()
    {
        var session = Open();
        // A three-year runoff with twelve-month steps is added to the run so that Project can find
        // it by its id.
        session.Run.ProjectionScenarios.Add(new ProjectionScenarioInput { ScenarioId = "Runoff", ProjectionYears = 3, TimeStepMonths = 12 });

        var projection = session.Project("Runoff");

        Assert.Equal("Runoff", projection.ScenarioId);
        Assert.True(projection.Years.Count >= 3);
        // The gilt lending S1 matures in the first year: every later step holds no SFT and LICAT
        // is recalculated at each of them.
        var afterSft = projection.Years.Where(y => y.ProjectionDate > session.Run.SecuritiesFinancingTransactions.Single().MaturityDate).ToList();
        // Exactly one step falls on or before the SFT's maturity date; every other step comes
        // after it.
        Assert.Equal(projection.Years.Count - 1, afterSft.Count);
        Assert.All(afterSft, y =>
        {
            // Financing assets plus financing liabilities equal to zero means the matured SFT no
            // longer contributes at that step.
            Assert.Equal(0, y.FinancingAssets + y.FinancingLiabilities);
            Assert.StartsWith("Projected", y.LicatProjectionStatus, StringComparison.Ordinal);
        });
        // Projection tables are named after the scenario id and appear only with
        // includeProjections. In this table, column 4 holds the regime id.
        var figures = session.ResultSet(includeProjections: true).Table("projection.Runoff.figures");
        Assert.Contains(figures.Rows, r => (string)r[4] == "licat");
    }

    [Fact]
    public void TheSbaRunsOnTheSessionsWorkbookAndIsLinkedToTheBscr()
    {
        // The SBA runs on the Bermuda example, not the default LICAT one.
        var session = Open("Bermuda");

        var sba = session.RunSba();

        Assert.Equal("Converged", sba.Status);
        // The SBA required assets must not fall below the base required assets, and the BSCR link
        // must carry the same figure as its worst-case required assets.
        Assert.True(sba.SbaRequiredAssets >= sba.BaseRequiredAssets);
        var link = session.Results!.BermudaBscr.Summary.SbaLink!;
        // The link's note serves as the failure message when the link was not applied.
        Assert.True(link.Applied, link.Note);
        Assert.Equal(sba.SbaRequiredAssets, link.SbaWorstRequiredAssets);
        // One SBA run gives exactly one row in the result set's sba table.
        Assert.Single(session.ResultSet().Table("sba").Rows);
    }

    [Fact]
    public void TheExplanationOfAnItemNamesIt()
    {
        var session = Open();

        string text = session.ExplainText(LineItemKind.Asset, "C1");

        // The explanation opens with the item's name, followed by its id in brackets.
        Assert.StartsWith("Northern Power 5% 2033 (C1)", text);
        Assert.Contains("LICAT", text);
    }

    [Fact]
    public void TheResultsFolderHoldsTheFiguresOfTheSession()
    {
        var session = Open();
        var shown = session.ResultSet().Regime("licat");

        var written = session.WriteResults(Path.Combine(_folder, "out"));

        // These files must all be written, though others may be too. Only file names are compared,
        // so the folder layout inside does not matter.
        Assert.Superset(new[] { "results.json", "identity.csv", "regimes.csv", "checks.csv", "values.csv" }.ToHashSet(),
            written.Select(Path.GetFileName).ToHashSet()!);
        // Per-regime tables go under a tables subfolder, with names like licat.summary.csv.
        Assert.Contains(written, f => f.EndsWith(Path.Combine("tables", "licat.summary.csv"), StringComparison.Ordinal));
        // results.json is read back to check that the LICAT figures survive writing, that the
        // Learning stamp is kept, and that long-form values exist per regime, item kind and item.
        var read = ResultSetWriter.ReadJson(File.ReadAllText(written.Single(f => Path.GetFileName(f) == "results.json")));
        Assert.Equal((shown.Requirement, shown.Capital, shown.Ratio), (read.Regime("licat").Requirement, read.Regime("licat").Capital, read.Regime("licat").Ratio));
        Assert.Equal(Licence.LearningStamp, read.Licence.Stamp);
        Assert.Contains(read.LongValues(), v => v.Regime == "licat" && v.ItemKind == "asset" && v.Item == "C1");
        string regimes = File.ReadAllText(written.Single(f => Path.GetFileName(f) == "regimes.csv"));
        // The requirement is searched for in round-trip R format under invariant culture, so the
        // regimes CSV must carry its full digits.
        Assert.Contains(shown.Requirement!.Value.ToString("R", CultureInfo.InvariantCulture), regimes);
    }

    [Fact]
    public void ASavedRunReopensWithTheSameResults()
    {
        var session = Open();
        // Editing before saving checks that the saved run keeps the edit rather than only the
        // workbook's figures.
        session.Update(LineItemKind.Liability, "L1", new Dictionary<string, object?> { ["BaseBel"] = 280_000_000.0 });
        var before = session.ResultSet().Regime("licat");
        string path = Path.Combine(_folder, "run.json");

        session.SaveRun(path);
        // The reopened session reports a saved-run source and recalculates to the same
        // requirement, capital and ratio.
        var reopened = CalculationSession.Open(path);

        var after = reopened.ResultSet();
        Assert.Equal("saved-run", after.Identity.Source.Kind);
        Assert.Equal(["licat"], reopened.RegimesOn);
        Assert.Equal((before.Requirement, before.Capital, before.Ratio), (after.Regime("licat").Requirement, after.Regime("licat").Capital, after.Regime("licat").Ratio));
    }

    /// <summary>One batch may rename a position to the id another position gives up in the same batch.</summary>
    [Fact]
    public void ABatchThatRenamesAChainOfPositionsKeepsEachOne()
    {
        var session = Open();
        double c1 = session.Run.Assets.Single(a => a.Id == "C1").MarketValue;
        double e1 = session.Run.Assets.Single(a => a.Id == "E1").MarketValue;
        int count = session.Run.Assets.Count;

        // C1 takes the id E1 while E1 moves to E2 in the same call. The count staying the same and
        // both values landing on their new ids show that neither position was lost. With
        // recalculate false, only the run itself is checked.
        session.UpdateMany(LineItemKind.Asset, [("C1", Set("Id", "E1")), ("E1", Set("Id", "E2"))], recalculate: false);

        Assert.Equal(count, session.Run.Assets.Count);
        Assert.DoesNotContain(session.Run.Assets, a => a.Id == "C1");
        Assert.Equal(c1, session.Run.Assets.Single(a => a.Id == "E1").MarketValue);
        Assert.Equal(e1, session.Run.Assets.Single(a => a.Id == "E2").MarketValue);
    }

    /// <summary>An unknown regime, scenario, item id or field is refused with its name, and the run is left as it was.</summary>
    [Fact]
    public void UnknownNamesAreRefusedWithAMessageNamingThem()
    {
        var session = Open();

        // Each refusal names the unknown value in quotes; an unknown item id throws
        // KeyNotFoundException rather than ArgumentException.
        Assert.Contains("'Martian RBC'", Assert.Throws<ArgumentException>(() => session.SetRegime("Martian RBC", true)).Message);
        Assert.Contains("'Parallel+7bp'", Assert.Throws<ArgumentException>(() => session.SetScenario("Parallel+7bp")).Message);
        Assert.Contains("'Z9'", Assert.Throws<KeyNotFoundException>(() => session.Update(LineItemKind.Asset, "Z9", Set("MarketValue", 1.0))).Message);
        Assert.Contains("'Colour'", Assert.Throws<ArgumentException>(() => session.Update(LineItemKind.Asset, "C1", Set("Colour", "red"))).Message);

        // After the four refused calls nothing has changed: the run is not edited, the scenario is
        // still Base and only LICAT is on.
        Assert.False(session.IsEdited);
        Assert.Equal("Base", session.Scenario);
        Assert.Equal(["licat"], session.RegimesOn);
    }

    /// <summary>
    /// An edit list is refused whole: a malformed edit when the file is read, a bad row of a CSV
    /// edit before any of its rows is put in place.
    /// </summary>
    [Fact]
    public void AnEditListWithABadRowIsRefusedBeforeAnythingChanges()
    {
        var session = Open();
        // The second edit both removes and sets, and Read must refuse the file, naming that edit
        // as edit 2.
        string edits = Write("edits.json", """{ "edits": [ { "kind": "asset", "id": "C1", "set": { "MarketValue": 5 } }, { "kind": "asset", "id": "E1", "remove": true, "set": { "Name": "x" } } ] }""");
        // The first CSV row is valid; the second holds text in the MarketValue column.
        string rows = Write("rows.csv", "Id,MarketValue\nC1,1500\nE1,lots\n");

        Assert.Contains("edit 2", Assert.Throws<InvalidDataException>(() => EditList.Read(edits)).Message);
        // Apply must refuse the whole CSV before placing any row, so C1 keeps 80 million and the
        // session stays unedited.
        var refused = Assert.Throws<PositionCheckException>(() => EditList.Apply(session, [new EditStep("asset", Rows: rows)]));

        Assert.Contains("'lots'", refused.Message);
        Assert.Equal(80_000_000, session.Run.Assets.Single(a => a.Id == "C1").MarketValue);
        Assert.False(session.IsEdited);
    }

    /// <summary>
    /// Builds a one-field change for Update and UpdateMany.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Set(string field, object? value) => new Dictionary<string, object?> { [field] = value };

    /// <summary>
    /// Reads the LICAT requirement; Value throws if LICAT has no requirement.
    /// </summary>
    private static double Requirement(CalculationSession session) => session.ResultSet().Regime("licat").Requirement!.Value;

    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Writes the named example into the test folder, overwriting any earlier copy, and opens it as
    /// a workbook. The default example is LICAT.
    /// </summary>
    private CalculationSession Open(string example = "LICAT") =>
        CalculationSession.OpenWorkbook(ExampleWorkbooks.Write(ExampleWorkbooks.All.Single(x => x.Id == example), _folder, overwrite: true));
}
