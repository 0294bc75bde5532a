/*
 * Writes example curve-data workbooks into a temporary folder, loads them into a fresh RunModel
 * through ExcelWorkbookService, and checks what was accepted. It checks which regimes took data,
 * that a refused workbook leaves the regime's existing data unchanged, and that the loaded
 * Solvency II data builds curves. The last test round-trips regulatory curve data through
 * RegulatoryCurveDataWorkbook with its spread tables removed, and then with its market curves
 * removed as well.
 */
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using Xunit;

namespace MimeNo.Tests.Export;

/// <summary>Curve data from the example curve-data workbooks the services write.</summary>
public sealed class CurveDataLoadTests : IDisposable
{
    /// <summary>
    /// A GUID makes each folder unique. xUnit creates a new instance for each test, so each test
    /// writes into its own folder, and Dispose deletes that folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimeno-curves-" + Guid.NewGuid().ToString("N"));

    public CurveDataLoadTests()
    {
        // The Learning licence is set before any service call that the licence check may gate.
        LicenceContext.Set(Licence.Learning);
        Directory.CreateDirectory(_folder);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TheExampleSolvencyIiWorkbookLoadsIntoTheRunAndItsCurvesBuild()
    {
        var (solvencyIi, _) = CurveDataWorkbooks.WriteExamples(_folder);
        var run = new RunModel();
        var notes = new Dictionary<CurveBuildRegime, List<string>>();

        // This overload takes several regimes and a notes list for each one. It returns which
        // workbook kind was recognised and which regimes loaded.
        var result = ExcelWorkbookService.LoadCurveData(run, CurveBuildInputs.Regimes, solvencyIi, null, notes);

        Assert.Equal(CurveDataWorkbookKind.SolvencyII, result.Kind);
        Assert.Equal(new[] { CurveBuildRegime.SolvencyII }, result.Loaded);
        Assert.Equal(solvencyIi, run.CurveBuild.SolvencyII.DataWorkbookResolvedPath);
        Assert.True(CurveBuildService.Build(run, CurveBuildRegime.SolvencyII)?.HasCurves);
    }

    [Fact]
    public void AWorkbookWithoutTheRegimesDataIsRefusedAndTheRegimeKeepsWhatItHad()
    {
        var (solvencyIi, ics) = CurveDataWorkbooks.WriteExamples(_folder);
        var run = new RunModel();
        // The single-regime overload returns a bool. This first load fills Ics.Data so the refusal
        // below has something to keep.
        Assert.True(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.Ics, ics, null, []));
        var held = run.CurveBuild.Ics.Data;
        List<string> notes = [];

        Assert.False(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.Ics, solvencyIi, null, notes));

        // The reference must be identical, which shows that a refused load does not replace the
        // Data object at all.
        Assert.Same(held, run.CurveBuild.Ics.Data);
        // The refusal note must name the regime it was refused for.
        Assert.Contains(notes, n => n.Contains("ICS", StringComparison.Ordinal));
    }

    /// <summary>Regulatory curve data without spread tables, and then with a curve waiting for data and no market quotes, saved and loaded again.</summary>
    [Fact]
    public void RegulatoryCurveDataWithoutSpreadTablesOrQuotesLoadsAgainOnceSaved()
    {
        var data = RegulatoryCurveDemoData.Create();
        var path = Path.Combine(_folder, "regulatory.xlsx");
        // With the spread tables removed, the workbook must still load for LICAT.
        data.SpreadTables.Clear();
        RegulatoryCurveDataWorkbook.Write(path, data);
        Assert.True(ExcelWorkbookService.LoadCurveData(new RunModel(), [CurveBuildRegime.Licat], path, null, new Dictionary<CurveBuildRegime, List<string>>()).Loaded.Count > 0);

        data.MarketCurves.Clear();
        // This marks a curve as waiting for data, and Read must return that mark after the save.
        data.CurvesWithoutRates = ["CAD_GOC"];
        RegulatoryCurveDataWorkbook.Write(path, data);
        Assert.Equal(["CAD_GOC"], RegulatoryCurveDataWorkbook.Read(path).CurvesWithoutRates);
    }
}
