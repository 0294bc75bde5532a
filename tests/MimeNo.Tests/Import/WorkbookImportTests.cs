using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Services;
using Xunit;

namespace MimeNo.Tests.Import;

/// <summary>
/// Reading an input workbook into a run. Each workbook is built here with ClosedXML: the sheets
/// the checks require, two bonds and an annuity, and the LICAT tab with the LICAT_ columns.
/// </summary>
public sealed class WorkbookImportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-import-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AWorkbookReadsIntoARunWhoseItemsAndSettingsMatchItsCellsAndTheRunCalculates()
    {
        using var book = Book();

        var result = Import(book);

        Assert.False(result.Diagnostics.HasErrors, result.Diagnostics.BuildFailureMessage());
        var run = result.Run;
        Assert.Equal("Import test", run.RunName);
        Assert.Equal(new DateTime(2025, 12, 31), run.ValuationDate);
        Assert.Equal(Regime.UK, run.Regime);
        Assert.False(run.UseVa);
        Assert.Equal(2, run.Assets.Count);
        var corporate = run.Assets.Single(a => a.Id == "B2");
        Assert.Equal(500_000, corporate.MarketValue);
        Assert.Equal(0.045, corporate.CouponRate);
        Assert.Equal("A", corporate.RatingSP);
        var annuity = Assert.Single(run.Liabilities);
        Assert.Equal(900_000, annuity.BaseBel);
        Assert.Equal(150 * 6, run.Curves.Count);
        Assert.Equal(0.041, run.Curves.Single(c => c.CurveType == CurveType.RFR && c.Scenario == CurveScenario.Base && c.TenorYears == 10).Rate, 12);
        Assert.False(run.RegulatoryCalculations.SolvencyII);
        Assert.True(run.RegulatoryCalculations.CanadaLicat);
        Assert.True(result.StatedRegimes.SetEquals([RegimeOverlay.SolvencyII, RegimeOverlay.CanadaLicat]));
        Assert.Equal("Maple Life", run.Licat.Settings.EntityName);
        Assert.Equal(25_000d, run.Licat.Item("ContractualServiceMargin"));
        Assert.Equal(CanadaItemCatalog.BondLoan, run.Licat.Assets.Single(l => l.AssetId == "B2").Category);
        Assert.Equal(CanadaItemCatalog.PayoutAnnuityRegistered, Assert.Single(run.Licat.Liabilities).Product);

        var package = new SolvencyCalculationEngine().Calculate(run);

        Assert.True(package.Licat.Summary.Calculated, package.Licat.Summary.StatusText);
        Assert.Equal("Maple Life", package.Licat.Summary.EntityName);
        Assert.Equal(CanadaItemCatalog.BondLoan, package.Licat.Assets.Single(a => a.AssetId == "B2").Category);
    }

    /// <summary>A required header the Assets sheet lacks, and a sheet whose name is no input sheet.</summary>
    [Fact]
    public void AMissingRequiredHeaderAndAnUnknownSheetAreReportedWithTheirSheetAndPlace()
    {
        using var book = Book();
        var assets = book.Worksheet("Assets");
        assets.Column(Column(assets, "Currency")).Delete();
        book.Worksheets.Add("Liabilites").Cell(1, 1).Value = "Id";

        var issues = Import(book).Diagnostics.Issues;

        var missing = Assert.Single(issues, i => i.Severity == WorkbookIssueSeverity.Error && i.Sheet == "Assets" && i.Message.Contains("Currency"));
        Assert.Equal("Header row", missing.Location);
        var unknown = Assert.Single(issues, i => i.Sheet == "Liabilites");
        Assert.Equal(WorkbookIssueSeverity.Warning, unknown.Severity);
        Assert.Equal("A1", unknown.Location);
    }

    /// <summary>
    /// A date that is no date and a number that is no number are errors at their cell, and the
    /// field keeps its default instead of reading as zero.
    /// </summary>
    [Fact]
    public void ABadDateOrNumberIsReportedAtItsCellAndNotReadAsZero()
    {
        using var book = Book();
        var assets = book.Worksheet("Assets");
        assets.Cell(3, Column(assets, "Notional")).Value = "five hundred";
        var fx = book.Worksheet("FXRates");
        fx.Cell(2, Column(fx, "AsOfDate")).Value = "2025-13-45";

        var result = Import(book);

        var number = Assert.Single(result.Diagnostics.Issues, i => i.Sheet == "Assets" && i.Location == $"row 3 / {assets.Cell(3, Column(assets, "Notional")).Address}");
        Assert.Equal(WorkbookIssueSeverity.Error, number.Severity);
        Assert.Contains("five hundred", number.Message);
        Assert.Equal(new AssetInput().Notional, result.Run.Assets.Single(a => a.Id == "B2").Notional);
        var date = Assert.Single(result.Diagnostics.Issues, i => i.Sheet == "FXRates" && i.Location.StartsWith("row 2 /", StringComparison.Ordinal));
        Assert.Equal(WorkbookIssueSeverity.Error, date.Severity);
        Assert.Null(Assert.Single(result.Run.FxRates).AsOfDate);
    }

    /// <summary>
    /// A number typed as text with a decimal comma is not read with the comma as a thousands
    /// separator: under a culture whose decimal is a point, 0,045 is an error at its cell, not 45.
    /// </summary>
    [Fact]
    public void ANumberWithADecimalCommaIsNotReadAsThousands()
    {
        using var book = Book();
        var assets = book.Worksheet("Assets");
        var coupon = assets.Cell(3, Column(assets, "CouponRate"));
        coupon.Value = "0,045";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        try
        {
            var result = Import(book);

            var number = Assert.Single(result.Diagnostics.Issues, i => i.Sheet == "Assets" && i.Location == $"row 3 / {coupon.Address}");
            Assert.Equal(WorkbookIssueSeverity.Error, number.Severity);
            Assert.NotEqual(45, result.Run.Assets.Single(a => a.Id == "B2").CouponRate);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// The optional headers of a sheet may be left out: the ICS risk charges without Portfolio,
    /// SubModule or Note, and the assets without the later bond terms.
    /// </summary>
    [Fact]
    public void OptionalHeadersMayBeAbsent()
    {
        using var book = Book();
        Table(book.Worksheets.Add("ICSRiskChargeInputs"), ["Module", "Amount", "IsComplete", "Source"],
            ["NonInsurance", 1_000, true, "Company plan"]);

        var result = Import(book);

        Assert.DoesNotContain(result.Diagnostics.Issues, i => i.Severity == WorkbookIssueSeverity.Error
            && (i.Sheet == "ICSRiskChargeInputs" || i.Sheet == "Assets"));
        var charge = Assert.Single(result.Run.IcsRiskChargeInputs);
        Assert.Equal(1_000, charge.Amount);
        Assert.Equal(new IcsRiskChargeInput().SubModule, charge.SubModule);
    }

    /// <summary>
    /// Two liability rows with the same Id (in different case) carry LAGIC_ and CROSS_ values with
    /// both overlays on: the duplicate Id is a finding, and the checks still run to the end.
    /// </summary>
    [Fact]
    public void ADuplicateLiabilityIdWithOverlayColumnsIsReportedAndTheChecksRunOn()
    {
        var run = new RunModel();
        run.RegulatoryCalculations.AustraliaLagic = true;
        run.RegulatoryCalculations.ChinaCross = true;
        run.Liabilities.Add(new LiabilityInput { Id = "L1", Name = "Annuities" });
        run.Liabilities.Add(new LiabilityInput { Id = "l1", Name = "Annuities (second block)" });
        run.Lagic.Liabilities.AddRange([new LagicLiabilityLineInput { LiabilityId = "L1" }, new LagicLiabilityLineInput { LiabilityId = "l1" }]);
        run.Cross.Liabilities.AddRange([new CrossLiabilityLineInput { LiabilityId = "L1" }, new CrossLiabilityLineInput { LiabilityId = "l1" }]);
        var diagnostics = new WorkbookImportDiagnostics();

        WorkbookImportDiagnosticsBuilder.EnrichFromRun(diagnostics, run);

        Assert.Contains(diagnostics.Issues, i => i.Sheet == "Liabilities" && i.Location == "L1");
    }

    /// <summary>
    /// A compact Setup tab holds the run name in a section whose header has a CONTENTS link one
    /// empty column after it, as the compact layout's own example has it.
    /// </summary>
    [Fact]
    public void ACompactSectionWithANavigationCellAfterItsHeaderIsRead()
    {
        using var book = Book();
        book.Worksheet("Settings").Row(2).Delete();
        var setup = book.Worksheets.Add("Setup");
        setup.Cell(1, 1).Value = "SECTION — Settings — Shared";
        Table(setup, 2, ["Setting", "Value"], ["RunName", "Compact run"]);
        setup.Cell(2, 4).Value = "CONTENTS";

        Assert.Equal("Compact run", Import(book).Run.RunName);
    }

    private WorkbookImportResult Import(XLWorkbook book)
    {
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".xlsx");
        book.SaveAs(path);
        return new ExcelWorkbookService().ImportWithDiagnostics(path);
    }

    private static int Column(IXLWorksheet sheet, string header) =>
        sheet.Row(1).CellsUsed().First(c => c.GetString() == header).Address.ColumnNumber;

    /// <summary>
    /// The input workbook: Solvency II switched off (its parameter sheets stay empty), LICAT on,
    /// GBP curves, a gilt and a corporate bond with their LICAT_ columns, a registered
    /// payout annuity.
    /// </summary>
    private static XLWorkbook Book()
    {
        var book = new XLWorkbook();
        Table(book.Worksheets.Add("Settings"), ["Setting", "Value"],
            ["RunName", "Import test"], ["ValuationDate", new DateTime(2025, 12, 31)], ["ReportingCurrency", "GBP"],
            ["Regime", "UK"], ["UseVA", false], ["ActiveScenario", "Base"], ["ActiveKeyRateBucket", "1-3y"],
            ["CalculateSolvencyII", false]);
        Table(book.Worksheets.Add("FXRates"), ["FromCurrency", "ToCurrency", "Rate", "AsOfDate"],
            ["CAD", "GBP", 0.55, new DateTime(2025, 12, 31)]);
        Table(book.Worksheets.Add("RatingMappings"), ["Source", "Rating", "CQS"], ["S&P", "AA", 1], ["S&P", "A", 2]);
        Table(book.Worksheets.Add("Assets"),
            ["Id", "Name", "AssetClass", "Currency", "MarketValue", "Notional", "MaturityYears", "CouponRate", "CouponFrequency", "RatingSP", "LICAT_Category", "LICAT_Rating"],
            ["G1", "UK gilt 2035", "Government bond", "GBP", 1_000_000, 1_000_000, 10, 0.04, 2, "AA", "", ""],
            ["B2", "Corporate 2032", "Corporate bond", "GBP", 500_000, 500_000, 7, 0.045, 2, "A", CanadaItemCatalog.BondLoan, "A"]);
        Table(book.Worksheets.Add("Liabilities"),
            ["Id", "Name", "LiabilityClass", "Currency", "BaseBel", "ProjectionTermYears", "InitialAnnualCashflow", "LICAT_Product"],
            ["L1", "Annuities", "Life annuities", "GBP", 900_000, 25, 70_000, CanadaItemCatalog.PayoutAnnuityRegistered]);
        var curves = book.Worksheets.Add("Curves");
        string[] keys = ["Regime", "Currency", "CurveType", "Scenario"];
        Table(curves, [.. keys, .. Enumerable.Range(1, 150).Select(t => $"{t}Y")],
            [.. from type in new[] { "RFR", "MarketSwap" }
                from shift in new[] { ("Base", 0.0), ("Up", 0.01), ("Down", -0.01) }
                select (object[])[.. Curve(type, shift.Item1), .. Enumerable.Range(1, 150).Select(t => (object)(0.031 + shift.Item2 + 0.001 * Math.Min(t, 20)))]]);
        Table(book.Worksheets.Add("InflationIndexData"), ["IndexType", "Currency", "Month", "Value"]);
        Table(book.Worksheets.Add("InflationCurves"), ["Regime", "Currency", "IndexType", "Scenario", "TenorYears", "Rate"]);
        Table(book.Worksheets.Add("ScalarParameters"), ["Regime", "Name", "Value"]);
        Table(book.Worksheets.Add("OtherScrInputs"), ["Regime", "Module", "Group", "Item", "Field", "Value"]);
        Table(book.Worksheets.Add("KeyRateBuckets"), ["Name", "FromYears", "ToYears", "ShockBp"], ["1-3y", 1, 3, 1], ["3-10y", 3, 10, 1]);

        var licat = book.Worksheets.Add("LICAT");
        licat.Cell(1, 1).Value = "LICAT — Canada";
        licat.Cell(3, 1).Value = "SECTION — Settings";
        Table(licat, 4, ["Setting", "Value"], ["CalculateLICAT", true], ["EntityName", "Maple Life"]);
        licat.Cell(8, 1).Value = "SECTION — Capital Items";
        Table(licat, 9, ["Item", "Value"], ["ContractualServiceMargin", 25_000]);
        return book;

        static object[] Curve(string type, string scenario) => ["UK", "GBP", type, scenario];
    }

    private static void Table(IXLWorksheet sheet, string[] headers, params object[][] rows) => Table(sheet, 1, headers, rows);

    private static void Table(IXLWorksheet sheet, int row, string[] headers, params object[][] rows)
    {
        for (var c = 0; c < headers.Length; c++) sheet.Cell(row, c + 1).Value = headers[c];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(row + 1 + r, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
    }
}
