using System.IO.Compression;
using ClosedXML.Excel;
using MimeNo.Optimiser;
using MimeNo.Services.BermudaSba;
using MimeNo.Services.Optimiser;
using Xunit;

namespace MimeNo.Tests.Services;

/// <summary>
/// The Bermuda SBA page's service, and the optimiser page's SBA check, on an SBA workbook made
/// here: a pool of a corporate bond and cash against ten years of annuity payments, the base and
/// two rate scenarios.
/// </summary>
public sealed class BermudaSbaTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-sba-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A header row and its rows from <paramref name="row"/>; returns the row after a blank one.</summary>
    private static int Table(IXLWorksheet sheet, int row, string[] headers, params object[][] rows)
    {
        for (var c = 0; c < headers.Length; c++) sheet.Cell(row, c + 1).Value = headers[c];
        foreach (var values in rows)
        {
            row++;
            for (var c = 0; c < values.Length; c++) sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
        }
        return row + 2;
    }

    private static int Section(IXLWorksheet sheet, int row, string name, string[] headers, params object[][] rows)
    {
        sheet.Cell(row, 1).Value = "SECTION — " + name;
        return Table(sheet, row + 1, headers, rows);
    }

    private string Workbook()
    {
        var path = Path.Combine(_folder, "sba.xlsx");
        using var book = new XLWorkbook();
        var bma = book.AddWorksheet("BMA");
        var row = Section(bma, 1, "SBA settings", ["Setting", "Value"],
            ["Enabled", true], ["Reinvestment", "Cash only"], ["SaleOrder", "Shortest maturity first"], ["ValuationDate", "2025-12-31"],
            ["ReportingCurrency", "GBP"], ["FallbackRate", 0.04], ["AnnualCreditLossBp", 0], ["SaleCostBp", 10], ["AbsoluteTolerance", 0.01],
            ["RelativeTolerance", 1e-7], ["MaxInitialAssets", 100_000], ["MaxIterations", 200], ["MaxBracketIterations", 100]);
        row = Section(bma, row, "SBA pools", ["PoolId", "Currency", "Enabled"], ["POOL1", "GBP", true]);
        row = Section(bma, row, "SBA scenarios", ["ScenarioId", "Enabled"], ["SBA_Base", true], ["SBA_1", true], ["SBA_2", true]);
        row = Section(bma, row, "SBA shocks", ["ScenarioId", "ProjectionYear", "1Y", "10Y", "30Y"], ["SBA_1", 0, 0.015, 0.015, 0.015], ["SBA_2", 0, -0.015, -0.015, -0.015]);
        Section(bma, row, "Curves", ["Currency", "Scenario", "1Y", "5Y", "10Y", "20Y", "30Y"], ["GBP", "Base", 0.038, 0.039, 0.041, 0.043, 0.044]);
        Table(book.AddWorksheet("Assets"), 1, ["Id", "Name", "AssetClass", "Currency", "LocalMarketValue", "Notional", "MaturityYears", "CouponRate",
                "CouponFrequency", "SBA_Include", "SBA_Pool", "SBA_DD_Table", "SBA_DD_Rating", "SBA_Sellable"],
            ["B1", "Utility 4.5% 2035", "Corporate bond", "GBP", 1_000, 1_000, 10, 0.045, 2, true, "POOL1", "Sr. Unsecured Bonds", 3, true],
            ["K1", "Cash at bank", "Cash / deposit", "GBP", 100, 100, 0, 0, 1, true, "POOL1", "", "", true]);
        Table(book.AddWorksheet("Liabilities"), 1, ["Id", "Name", "Currency"], ["L1", "Annuities in payment", "GBP"]);
        object[] flows = ["L1", "GBP", true, "POOL1", .. Enumerable.Range(1, 10).Select(t => (object)(110 - 5 * t))];
        Table(book.AddWorksheet("LiabilityCashflows"), 1, ["LiabilityId", "Currency", "SBA_Include", "SBA_Pool",
            .. Enumerable.Range(1, 10).Select(t => $"{2025 + t}-12-31|Benefits")], flows);
        book.SaveAs(path);
        return path;
    }

    [Fact]
    public void AnSbaWorkbookIsLoadedCalculatedAndExported()
    {
        IBermudaSbaDesktopService service = new BermudaSbaDesktopService();
        var path = Workbook();

        var snapshot = service.Load(path, CancellationToken.None);
        var result = service.Calculate(snapshot, CancellationToken.None);
        var export = Path.Combine(_folder, "sba-results.zip");
        service.Export(export, snapshot, result, CancellationToken.None);

        Assert.Equal(["B1", "K1"], snapshot.Input.Assets.Select(x => x.Id));
        Assert.Equal(["SBA_Base", "SBA_1", "SBA_2"], snapshot.Input.Scenarios);
        Assert.Equal(10, snapshot.DatedLiabilityEvents);
        var pool = Assert.Single(result.Pools);
        // The requirement is the worst scenario's, and the payments are covered by less than their
        // undiscounted total.
        Assert.True(result.SbaRequiredAssets >= result.BaseRequiredAssets);
        Assert.InRange(result.BaseRequiredAssets!.Value, 1, Enumerable.Range(1, 10).Sum(t => 110 - 5 * t));
        using (var zip = ZipFile.OpenRead(export))
            Assert.Contains(zip.Entries, x => x.FullName == "sba.results.json");

        // A workbook saved again after loading is refused until it is reloaded.
        File.AppendAllText(path, " ");
        var changed = Assert.Throws<InvalidDataException>(() => service.Calculate(snapshot, CancellationToken.None));
        Assert.Contains("changed since loading", changed.Message);
    }

    /// <summary>The optimiser page's SBA check of a proposal that buys B1 with all of the pool's cash (K1).</summary>
    [Fact]
    public void TheOptimisersSbaCheckOfAProposalSpendingAllThePoolsCashCalculates()
    {
        var lot = new Bond { Text = { ["LOT_ID"] = "B1-LOT", ["SCR_ASSET_ID"] = "B1", ["CRNCY"] = "GBP" }, Numbers = { ["PX_DIRTY"] = 100 } };
        var input = new PortfolioInput { Bonds = [lot] };

        var result = new PortfolioOptimiserDesktopService().SbaCheck(Workbook(), input, [new OptimiserProposalLine("B1-LOT", 1_000, 1_100)], _ => { }, CancellationToken.None);

        var cash = Assert.Single(result.Positions, x => x.AssetId == "K1");
        Assert.Equal((0, "Pays for the trades"), (cash.ValueAfter, cash.Action));
        Assert.NotNull(result.After!.SbaRequiredAssets);
    }

    /// <summary>
    /// A proposal that buys into B1 from a lot of zero nominal: B1 cannot be scaled, so it stays as
    /// it is and the pool's cash (K1) pays nothing for it.
    /// </summary>
    [Fact]
    public void TheOptimisersSbaCheckLeavesAPurchaseFromAZeroNominalLotOutWithItsCash()
    {
        var lot = new Bond { Text = { ["LOT_ID"] = "B1-LOT", ["SCR_ASSET_ID"] = "B1", ["CRNCY"] = "GBP" }, Numbers = { ["PX_DIRTY"] = 100 } };
        var input = new PortfolioInput { Bonds = [lot] };

        var result = new PortfolioOptimiserDesktopService().SbaCheck(Workbook(), input, [new OptimiserProposalLine("B1-LOT", 0, 1_000)], _ => { }, CancellationToken.None);

        var bond = Assert.Single(result.Positions, x => x.AssetId == "B1");
        Assert.Equal("Unchanged", bond.Action);
        Assert.DoesNotContain(result.Positions, x => x.AssetId == "K1" && x.ValueAfter != x.ValueBefore);
    }
}
