/*
 * Runs the desktop services' jobs against small runs and workbooks held in a temporary folder: the
 * LICAT parameter editor, the TPT conversion, the compact layout expansion, the matching
 * adjustment, the batch import test and the run repository. Each test builds its own input, such
 * as a LICAT run from SmallRun, a TPT sheet filled cell by cell or an example workbook written
 * out. It calls one service and then checks both the service's result and what that service left
 * in the run or on disk. xUnit makes a new instance for each test, so each test sets the Learning
 * licence in the constructor, gets its own folder, and has that folder deleted on Dispose.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Services;

/// <summary>
/// The services' jobs as the desktop calls them: the regime parameter editor, the TPT conversion,
/// the matching adjustment, the batch import test and the saved runs, in a temporary folder.
/// </summary>
public sealed class ServiceJobTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-services-").FullName;

    public ServiceJobTests() => LicenceContext.Set(Licence.Learning);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// This helper hides System.IO.Path inside the class, which is why the framework's Path is
    /// written out in full here and in the batch import test.
    /// </summary>
    private string Path(string name) => System.IO.Path.Combine(_folder, name);

    /// <summary>
    /// A small run with Canada LICAT switched on, an entity name and a contractual service margin
    /// of 25, so the editor tests can see these known values and their edits.
    /// </summary>
    private static RunModel LicatRun()
    {
        var run = SmallRun.Build(x => x.CanadaLicat = true);
        run.Licat.Settings.EntityName = "Maple Life";
        run.Licat.Items["ContractualServiceMargin"] = 25;
        return run;
    }

    /// <summary>
    /// The sections are built over the run's own LICAT lists, with an empty list of factors used,
    /// so the rows read from and write to this run.
    /// </summary>
    private static IReadOnlyList<RegimeParameterSection> LicatSections(RunModel run) => RegimeParameterCatalog.Licat(run,
        new CanadaParameterLists(run.Licat.Regions, run.Licat.FactorOverrides, run.Licat.Assets, run.Licat.Liabilities, run.Licat.Trades), new List<CanadaFactorUsed>());

    [Fact]
    public void TheRegimeParameterSectionsCarryTheRunsSettingsAndAnEditToARowChangesTheRun()
    {
        var run = LicatRun();
        var before = SmallRun.Calculate(run).Licat.Summary;
        var sections = LicatSections(run);
        var settings = sections.Single(x => x.Title == "Settings").Rows.Cast<RegimeSettingRow>();
        var items = sections.Single(x => x.Title == "Capital items").Rows.Cast<CanadaCapitalItemRow>();
        Assert.Equal("Maple Life", settings.Single(x => x.Key == "EntityName").Value);
        Assert.Equal(25, items.Single(x => x.Key == "ContractualServiceMargin").Value);

        // Edits as the editor's grid makes them: a setting as text, a capital item as a number.
        settings.Single(x => x.Key == "EntityName").Value = "Birch Life";
        items.Single(x => x.Key == "Tier2Instruments").Value = 40;
        // The run is recalculated after the edits, so the new summary reflects whatever the rows
        // wrote into run.Licat.
        var after = SmallRun.Calculate(run).Licat.Summary;

        Assert.Equal("Birch Life", run.Licat.Settings.EntityName);
        Assert.Equal("Birch Life", after.EntityName);
        Assert.Equal(40, run.Licat.Items["Tier2Instruments"]);
        // Tier 2 counts in the total capital, so the capital and the Total Ratio rise.
        Assert.True(after.TotalCapitalResources > before.TotalCapitalResources);
        Assert.True(after.TotalRatio > before.TotalRatio);
    }

    [Fact]
    public void ADetachedSectionNoLongerWritesToTheRun()
    {
        var run = LicatRun();
        var sections = LicatSections(run);
        // Every section is detached before the edit, so the row below changes only itself and the
        // run keeps the name set in LicatRun.
        foreach (var section in sections) section.Detach();

        sections.Single(x => x.Title == "Settings").Rows.Cast<RegimeSettingRow>().Single(x => x.Key == "EntityName").Value = "Birch Life";

        Assert.Equal("Maple Life", run.Licat.Settings.EntityName);
    }

    /// <summary>A TPT report of a gilt, a corporate bond and an equity, converted into the Solvency II example.</summary>
    [Fact]
    public void ATptReportIsConvertedIntoAnInputWorkbookThatImports()
    {
        var tpt = Path("tpt.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("TPT");
            // The headers are TPT field codes, and each data row below gives only the instrument
            // fields, from field 12 onward.
            string[] headers = ["1_Portfolio_identifying_data", "3_Portfolio_name", "4_Portfolio_currency", "5_Net_asset_valuation_of_the_portfolio",
                "6_Valuation_date", "12_CIC_code_of_the_instrument", "14_Identification_code_of_the_instrument", "17_Instrument_name", "19_Nominal_amount",
                "21_Quotation_currency", "22_Market_valuation_in_quotation_currency", "24_Market_valuation_in_portfolio_currency", "32_Interest_rate_type",
                "33_Coupon_rate", "38_Coupon_payment_frequency", "39_Maturity_date", "46_Issuer_name", "52_Issuer_country", "59_Credit_quality_step", "1000_TPT_Version"];
            for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
            object[][] rows =
            [
                ["GB11", "GB00TEST0001", "UK Treasury 4.25% 2036", 1_000_000, 1_010_000, "Fixed", 0.0425, 2, "2036-03-07", "UK Government", "GB", 0],
                ["GB21", "GB00TEST0002", "Utility 5% 2033", 500_000, 505_000, "Fixed", 0.05, 1, "2033-06-30", "Northern Power plc", "GB", 2],
                ["GB31", "GB00TEST0003", "Listed equity", 10_000, 300_000, "", "", "", "", "Retail Group plc", "GB", ""],
            ];
            for (var r = 0; r < rows.Length; r++)
            {
                // The net asset valuation equals the sum of the three market values: 1,010,000 +
                // 505,000 + 300,000 = 1,815,000.
                object[] portfolio = ["FUND1", "Test fund", "GBP", 1_815_000, "2025-12-31"];
                // Each line has 20 cells, one for each header: 5 portfolio fields, then CIC, code,
                // name and nominal, then GBP as the quotation currency, then the market value
                // twice for fields 22 and 24, then fields 32 to 59 from rows[r][5..], and the
                // version.
                object[] line = [.. portfolio, rows[r][0], rows[r][1], rows[r][2], rows[r][3], "GBP", rows[r][4], rows[r][4], .. rows[r][5..], "V7.0"];
                // FromObject maps the ints, doubles and strings to cell values, so the equity
                // row's coupon, maturity and quality fields are written as empty strings.
                for (var c = 0; c < line.Length; c++) sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(line[c]);
            }
            book.SaveAs(tpt);
        }
        var example = ExampleWorkbooks.All.Single(x => x.Id == "SolvencyII");
        // The Solvency II example is the template that the converter fills, and it is written into
        // the same temporary folder.
        var template = ExampleWorkbooks.Write(example, _folder, overwrite: false);
        var output = Path("converted.xlsx");

        var summary = TptWorkbookAdapter.Convert(tpt, template, output, new TptImportOptions());

        Assert.Equal(3, summary.AssetRows);
        Assert.Equal(1_815_000, summary.AssetMarketValue, 1e-6);
        var imported = new ExcelWorkbookService().ImportWithDiagnostics(output);
        Assert.False(imported.Diagnostics.HasErrors, imported.Diagnostics.BuildFailureMessage());
        Assert.Equal(["GB00TEST0001", "GB00TEST0002", "GB00TEST0003"], imported.Run.Assets.Select(x => x.Id).Order());
        Assert.Equal(1_815_000, imported.Run.Assets.Sum(x => x.MarketValue), 1e-6);
        // The gilt's quality step comes from field 59 of its row, where the cell holds 0.
        Assert.Equal(0, imported.Run.Assets.Single(x => x.Id == "GB00TEST0001").Cqs);
        // None of the template company's insurance stays: its liabilities, ICS assignments and
        // underwriting-stress rows give way to the conversion's rows without losses.
        Assert.Empty(imported.Run.Liabilities);
        Assert.Empty(imported.Run.IcsLiabilityAssignments);
        Assert.All(imported.Run.UnderwritingStressInputs, x => Assert.Equal("Asset-only TPT conversion", x.Portfolio));
    }

    /// <summary>
    /// A compact template, as the TPT conversion expands it first, whose Contents sheet links to
    /// the settings with a caption read from another file.
    /// </summary>
    [Fact]
    public void ACompactTemplateWithALinkCaptionFromAnotherFileExpandsToTheClassicLayout()
    {
        using var book = new XLWorkbook();
        var setup = book.AddWorksheet("Setup");
        setup.Cell(1, 1).Value = "SECTION — Settings — Shared";
        setup.Cell(2, 1).Value = "Setting";
        setup.Cell(2, 2).Value = "Value";
        setup.Cell(3, 1).Value = "RunName";
        setup.Cell(3, 2).Value = "Compact run";
        // The caption argument is a reference into another workbook ([1]), so expansion has to
        // work without being able to read that file.
        book.AddWorksheet("Contents").Cell(1, 2).FormulaA1 = "HYPERLINK(\"#Setup!A1\",[1]Setup!B3)";

        Assert.True(CompactWorkbookLayout.ExpandToClassic(book));
        // After expansion, the Setup section's RunName value appears in a Settings sheet at row 2,
        // column 2.
        Assert.Equal("Compact run", book.Worksheet("Settings").Cell(2, 2).GetString());
    }

    [Fact]
    public void TheMatchingAdjustmentIsAnalysedOnACopyOfTheRunAndWrittenToItsReport()
    {
        var run = SmallRun.Build(_ => { });
        run.Assets.Single(x => x.Id == "B1").MaPortfolio = "MA1";
        run.Liabilities.Single().MaPortfolio = "MA1";
        // Both the bond and the single liability sit in portfolio MA1, and a non-default scenario
        // is set so the test can see whether Analyse changes the run.
        run.ActiveScenario = "Up";

        var report = MatchingAdjustmentService.Analyse(run);

        Assert.Equal("Up", run.ActiveScenario);
        var uk = report.Portfolio("UK", "MA1")!;
        Assert.True(uk.MaBp > 0);
        var path = Path("ma.xlsx");
        MatchingAdjustmentWorkbook.WriteReport(path, report, MatchingAdjustmentService.TableRows(run));
        using var book = new XLWorkbook(path);
        var line = book.Worksheet("Summary").RowsUsed().Single(r => r.Cell(1).GetString() == "UK matching adjustment — MA1 (bp)");
        // The report writes the adjustment rounded to two decimals, so the check compares it with
        // the rounded value to ten places.
        Assert.Equal(Math.Round(uk.MaBp!.Value, 2), line.Cell(2).GetDouble(), 10);
        // The adjustment is written back onto the liability of the portfolio, in basis points to two decimals.
        var (liability, before, after) = Assert.Single(MatchingAdjustmentService.ApplyToLiabilities(run.Liabilities, report, "UK"));
        Assert.Null(before);
        Assert.Equal(Math.Round(uk.MaBp!.Value, 2), after);
        Assert.Equal(after, liability.MatchingAdjustmentBp);
    }

    /// <summary>A folder of two workbooks: the LICAT example, and a copy whose Assets sheet lacks its Currency column.</summary>
    [Fact]
    public void TheBatchImportTestCalculatesTheGoodWorkbookAndBlocksTheBrokenOne()
    {
        var good = ExampleWorkbooks.Write(ExampleWorkbooks.All.Single(x => x.Id == "LICAT"), _folder, overwrite: false);
        using (var book = new XLWorkbook(good))
        {
            var assets = book.Worksheet("Assets");
            // The Currency column is found by its header in row 1 and deleted, and the result is
            // saved beside the good copy, so the folder holds exactly two workbooks.
            assets.Column(assets.Row(1).CellsUsed().First(c => c.GetString() == "Currency").Address.ColumnNumber).Delete();
            book.SaveAs(Path("broken.xlsx"));
        }
        // The start time is passed to the report text that is built at the end of the test.
        var started = DateTime.Now;

        // The paths are sorted so the results come back in a fixed order, whatever order the file
        // system lists them in.
        var results = Directory.GetFiles(_folder, "*.xlsx").Order().Select(path => WorkbookBatchImportTest.Test(path, calculate: true)).ToList();

        var broken = results.Single(x => x.FileName == "broken.xlsx");
        Assert.Equal("Blocked", broken.Outcome);
        Assert.Equal("Not run (import blocked)", broken.CalculationOutcome);
        Assert.True(broken.ErrorCount > 0);
        var calculated = results.Single(x => x.Path == good);
        Assert.Equal("Calculated", calculated.CalculationOutcome);
        Assert.Equal(["Canada LICAT"], calculated.RegimesSwitchedOn);
        Assert.Contains(calculated.RegimeResults, x => x.StartsWith("Canada LICAT: ", StringComparison.Ordinal));
        var text = WorkbookBatchImportTest.Report(results, started, includeInformation: false);
        Assert.Contains("broken.xlsx", text);
        Assert.Contains(System.IO.Path.GetFileName(good), text);
    }

    [Fact]
    public void ARunIsSavedListedLoadedAndDeleted()
    {
        // The repository keeps its files in a runs subfolder of the test folder, so the workbooks
        // of other tests never appear in List.
        var repository = new RunRepository(Path("runs"));
        var run = LicatRun();
        var expected = SmallRun.Calculate(run).Licat.Summary.TotalRatio;

        // The name's slash and trailing space test the sanitising: the listed file name becomes
        // "Q4_2025 close", while the loaded run keeps "Q4/2025 close", trimmed.
        var path = repository.Save(run, "Q4/2025 close ");
        var listed = Assert.Single(repository.List());
        var loaded = repository.Load(listed.FilePath);

        Assert.Equal(path, listed.FilePath);
        Assert.Equal("Q4_2025 close", listed.Name);
        Assert.Equal("Q4/2025 close", loaded.RunName);
        Assert.Equal(run.Assets.Select(x => (x.Id, x.MarketValue)), loaded.Assets.Select(x => (x.Id, x.MarketValue)));
        Assert.True(loaded.RegulatoryCalculations.CanadaLicat);
        Assert.Equal("Maple Life", loaded.Licat.Settings.EntityName);
        // Recalculating the loaded run gives the same Total Ratio as the original, so the
        // settings, items and assets survive the save.
        Assert.Equal(expected, SmallRun.Calculate(loaded).Licat.Summary.TotalRatio);

        // Deleting by the path that Save returned leaves List empty.
        repository.Delete(path);
        Assert.Empty(repository.List());
    }
}
