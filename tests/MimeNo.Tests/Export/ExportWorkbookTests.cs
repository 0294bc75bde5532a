/*
 * Calculates the core tests' small sterling run and exports each kind of workbook into a per-test
 * temporary folder. Each test then reopens the workbook with ClosedXML, finds cells by header or
 * label text, and compares them with the package the workbook was written from. Every workbook
 * must carry the Learning stamp as a custom property.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Export;

/// <summary>Each export job writes its workbook from a run calculated here, with the package's figures and the licence stamp.</summary>
public sealed class ExportWorkbookTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimeno-export-" + Guid.NewGuid().ToString("N"));
    private readonly ExcelWorkbookService _excel = new();

    public ExportWorkbookTests()
    {
        LicenceContext.Set(Licence.Learning);
        Directory.CreateDirectory(_folder);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The core tests' small Solvency II run: a bond, an equity and an annuity in sterling.</summary>
    private static RunModel Run() => SolvencyIiTests.SolvencyIiRun();

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// The stamp is read from the workbook's custom properties, under the property name the
    /// optimiser's OutputStamp defines.
    /// </summary>
    private static string? Stamp(XLWorkbook book) => book.CustomProperty(MimeNo.Optimiser.OutputStamp.PropertyName)?.GetValue<string>();

    /// <summary>The value beside the first cell of column A that reads <paramref name="label"/>.</summary>
    private static IXLCell Beside(IXLWorksheet sheet, string label) =>
        sheet.Column(1).CellsUsed().First(c => c.GetString() == label).CellRight();

    [Fact]
    public void ResultsWorkbookHoldsTheSwitchedOnRegimesFiguresAndTheInputs()
    {
        var run = Run();
        run.RegulatoryCalculations.InsuranceCapitalStandard = true;
        run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = true;
        var engine = new SolvencyCalculationEngine();
        var package = engine.Calculate(run);
        string path = PathOf("results.xlsx");

        // The export takes the run prepared by PrepareScenarioRun rather than the raw run,
        // alongside the calculated package.
        _excel.ExportResults(path, engine.PrepareScenarioRun(run), package);

        using var book = new XLWorkbook(path);
        // The trailing 6 compares the figures to six decimal places.
        Assert.Equal(package.Summary.TotalScr, Beside(book.Worksheet("Results"), nameof(CalculationSummary.TotalScr)).GetDouble(), 6);
        Assert.True(book.TryGetWorksheet("Solvency II Results", out _));
        Assert.True(book.TryGetWorksheet("ICS Results", out _));
        Assert.True(book.TryGetWorksheet("BSCR Results", out _));
        // NAIC stays switched off in this run, so its results sheet must be absent.
        Assert.False(book.TryGetWorksheet("NAIC Results", out _));
        Assert.Contains(book.Worksheet("Assets").Column(1).CellsUsed(), c => c.GetString() == "B1");
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }

    [Fact]
    public void SensitivityWorkbookHoldsTheScenariosAndSaysWhenTheyAreOutOfDate()
    {
        var run = Run();
        var package = new SolvencyCalculationEngine().CalculateSensitivity(run);
        string path = PathOf("sensitivity.xlsx");

        _excel.ExportSensitivity(path, run, package, stale: true);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("Sensitivity");
        // Passing stale: true must mark the Status cell as out of date.
        Assert.StartsWith("Out of date", Beside(sheet, "Status").GetString());
        var first = package.Scenarios[0];
        // The header row is the first row whose first cell reads "Scenario", so the row below it
        // holds the first scenario.
        var header = sheet.RowsUsed().First(r => r.Cell(1).GetString() == nameof(SensitivityScenarioResult.Scenario));
        int column = header.CellsUsed().First(c => c.GetString() == nameof(SensitivityScenarioResult.TotalAssets)).Address.ColumnNumber;
        Assert.Equal(first.TotalAssets, sheet.Cell(header.RowNumber() + 1, column).GetDouble(), 6);
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }

    [Fact]
    public void ProjectionWorkbookCarriesEachLinesCashflowsAcrossItsSteps()
    {
        var run = Run();
        // A three-year projection with 12-month steps.
        run.ProjectionScenarios.Add(new ProjectionScenarioInput { ScenarioId = "P1", Enabled = true, ProjectionYears = 3, TimeStepMonths = 12 });
        var projection = new ProjectionScenarioEngine().Calculate(run, "P1");
        string path = PathOf("projection.xlsx");

        _excel.ExportProjection(path, run, projection, "Quarterly");

        using var book = new XLWorkbook(path);
        var assets = book.Worksheet("Projection Assets");
        var header = assets.Row(1).CellsUsed().ToList();
        int idColumn = header.First(c => c.GetString() == nameof(ProjectionAssetLineResult.AssetId)).Address.ColumnNumber;
        // Period columns start at the first header cell that holds a date.
        int firstPeriod = header.First(c => c.DataType == XLDataType.DateTime).Address.ColumnNumber;
        // This adds up the numeric cells of B1's rows from the first period column to the last
        // header column. Text cells are left out.
        double written = assets.RowsUsed().Skip(1).Where(r => r.Cell(idColumn).GetString() == "B1")
            .Sum(r => r.Cells(firstPeriod, header.Count).Where(c => c.DataType == XLDataType.Number).Sum(c => c.GetDouble()));
        double paid = projection.LineCashflows.Where(c => c.OwnerType == "Asset" && c.OwnerId == "B1").Sum(c => c.Amount);
        // Checking that the total is positive stops a match of zero against zero from passing.
        Assert.True(paid > 0);
        Assert.Equal(paid, written, 6);
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }

    [Fact]
    public void AssetCashflowMatrixSumsEachAssetsPaymentsByPeriodInTheChosenCurrency()
    {
        var run = Run();
        var package = new SolvencyCalculationEngine().BuildAssetCashflowProjection(run);
        string path = PathOf("cashflows.xlsx");

        _excel.ExportAssetCashflowMatrix(path, package, AssetCashflowExportFrequency.Yearly, AssetCashflowAmountBasis.ReportingCurrency);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("Asset Cashflows");
        var bond = package.Assets.Single(a => a.Asset.Id == "B1");
        var row = sheet.Column(1).CellsUsed().First(c => c.GetString() == "B1").WorksheetRow();
        var header = sheet.Column(1).CellsUsed().First(c => c.GetString() == "AssetId").WorksheetRow();
        int total = header.CellsUsed().First(c => c.GetString() == "Total").Address.ColumnNumber;
        // The Total column must equal the asset's own-currency cashflows multiplied by its rate to
        // the reporting currency.
        Assert.Equal(bond.Cashflows.Sum(c => c.Amount) * bond.FxRateToReportingCurrency, row.Cell(total).GetDouble(), 6);
        // A five-year bond's payments from the valuation date fall in five yearly periods.
        Assert.Equal(5, row.CellsUsed().Count(c => c.Address.ColumnNumber > total));
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }

    [Fact]
    public void AssetCalculationWorkbookHoldsTheItemsValueAndItsChecksPass()
    {
        var run = Run();
        var asset = run.Assets.Single(a => a.Id == "B1");
        var investigation = new SolvencyCalculationEngine().InvestigateAsset(run, asset);
        string path = PathOf("asset.xlsx");

        _excel.ExportAssetInvestigation(path, investigation.CalculationSnapshot!.Run, investigation.Input, investigation, null);

        using var book = new XLWorkbook(path);
        // Column 7 of the Checks sheet holds each check's result text, and Skip(1) drops the
        // header.
        var results = book.Worksheet("Checks").Column(7).CellsUsed().Skip(1).Select(c => c.GetString()).ToList();
        Assert.Contains("OK", results);
        Assert.DoesNotContain("CHECK", results);
        // The asset's base value must appear as a number on some sheet, within 1e-6.
        Assert.Contains(book.Worksheets.SelectMany(s => s.CellsUsed()), c => c.DataType == XLDataType.Number
            && Math.Abs(c.GetDouble() - investigation.Result.BaseValue) < 1e-6);
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }

    [Fact]
    public void TheItemWorkbookIsRefusedForAnotherItemThanTheOneInvestigated()
    {
        var run = Run();
        var investigation = new SolvencyCalculationEngine().InvestigateAsset(run, run.Assets[0]);

        // Exporting Assets[1] with the investigation of Assets[0] must throw.
        Assert.Throws<InvalidOperationException>(() =>
            _excel.ExportAssetInvestigation(PathOf("other.xlsx"), run, run.Assets[1], investigation, null));
        // The refused export must leave no file behind.
        Assert.False(File.Exists(PathOf("other.xlsx")));
    }

    [Fact]
    public void CurveBuildReportHoldsEachRegimesLoadAndBuildBesideTheBuiltCurves()
    {
        var (solvencyIi, _) = CurveDataWorkbooks.WriteExamples(_folder);
        var run = new RunModel();
        Assert.True(ExcelWorkbookService.LoadCurveData(run, CurveBuildRegime.SolvencyII, solvencyIi, null, []));
        var built = CurveBuildService.Build(run, CurveBuildRegime.SolvencyII)!;
        string path = PathOf("report.xlsx");

        _excel.WriteCurveBuildReport(path, run);

        using var book = new XLWorkbook(path);
        var report = book.Worksheet(1);
        Assert.Equal("Curve build report", report.Name);
        // The curve build report must show the first load note for Solvency II.
        Assert.Contains(report.CellsUsed(), c => c.GetString() == run.CurveBuild.SolvencyII.LoadNotes[0]);
        Assert.Contains(report.CellsUsed(), c => c.GetString() == built.Status);
        // The built curves tab must hold curves that BuiltCurvesWorkbook can read back.
        Assert.NotEmpty(BuiltCurvesWorkbook.Read(book.Worksheet(BuiltCurvesTab.SheetName)));
        Assert.Equal(Licence.LearningStamp, Stamp(book));
    }
}
