using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Services;
using Xunit;

namespace MimeNo.Tests.Export;

/// <summary>Curve data from the example curve-data workbooks the services write, and the report of the build from it.</summary>
public sealed class CurveDataLoadTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimeno-curves-" + Guid.NewGuid().ToString("N"));

    public CurveDataLoadTests()
    {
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
        Assert.True(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.Ics, ics, null, []));
        var held = run.CurveBuild.Ics.Data;
        List<string> notes = [];

        Assert.False(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.Ics, solvencyIi, null, notes));

        Assert.Same(held, run.CurveBuild.Ics.Data);
        Assert.Contains(notes, n => n.Contains("ICS", StringComparison.Ordinal));
    }

    [Fact]
    public void CurveBuildReportHoldsEachRegimesLoadAndBuildBesideTheBuiltCurves()
    {
        var (solvencyIi, _) = CurveDataWorkbooks.WriteExamples(_folder);
        var run = new RunModel();
        Assert.True(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.SolvencyII, solvencyIi, null, []));
        var built = CurveBuildService.Build(run, CurveBuildRegime.SolvencyII)!;
        string path = Path.Combine(_folder, "report.xlsx");

        new ExcelWorkbookService().WriteCurveBuildReport(path, run);

        using var book = new XLWorkbook(path);
        var report = book.Worksheet(1);
        Assert.Equal("Curve build report", report.Name);
        Assert.Contains(report.CellsUsed(), c => c.GetString() == run.CurveBuild.SolvencyII.LoadNotes[0]);
        Assert.Contains(report.CellsUsed(), c => c.GetString() == built.Status);
        Assert.NotEmpty(BuiltCurvesWorkbook.Read(book.Worksheet(BuiltCurvesTab.SheetName)));
        Assert.Equal(Licence.LearningStamp, book.CustomProperty(OutputStamp.PropertyName)?.GetValue<string>());
    }
}
