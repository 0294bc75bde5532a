using MimeNo.Engine;
using MimeNo.Licensing;
using MimeNo.Services;
using Xunit;

namespace MimeNo.Tests.Services;

/// <summary>The example workbooks the installation carries, written out and checked as a new user opens them.</summary>
public sealed class ExampleWorkbookTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-examples-").FullName;

    public ExampleWorkbookTests() => LicenceContext.Set(Licence.Learning);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Each regime a record may list, with the part of the check's summary it gives when switched on.</summary>
    private static readonly Dictionary<string, string> SummaryParts = new()
    {
        ["Solvency II"] = "Solvency II ratio", ["ICS"] = "ICS ratio", ["Japan ESR"] = "; ESR ", ["Korea K-ICS"] = "K-ICS ratio",
        ["Taiwan TW-ICS"] = "TW-ICS ratio", ["Bermuda BSCR"] = "Bermuda ECR ratio", ["NAIC RBC"] = "NAIC TAC", ["Canada LICAT"] = "LICAT Total Ratio",
        ["Canada MCT"] = "MCT ratio", ["China C-ROSS"] = "C-ROSS", ["Australia LAGIC"] = "LAGIC", ["Hong Kong RBC"] = "HK RBC",
        ["Singapore RBC 2"] = "SG RBC 2", ["Swiss SST"] = "SST ratio", ["South Africa SAM"] = "SAM SCR cover", ["S&P capital model"] = "S&P capital ratio",
    };

    [Fact]
    public void EveryExampleIsEmbeddedOpensWithoutAnErrorSwitchesOnItsRegimesAndCalculates()
    {
        Assert.Equal(34, ExampleWorkbooks.All.Count);
        var results = ExampleWorkbooks.All.AsParallel().Select(example =>
        {
            Assert.True(ExampleWorkbooks.IsAvailable(example), example.FileName);
            var path = ExampleWorkbooks.Write(example, _folder, overwrite: false);
            return ExampleWorkbooks.Check(example, path, new ExcelWorkbookService(), new SolvencyCalculationEngine());
        }).ToList();

        foreach (var result in results)
        {
            Assert.True(result.Checked, $"{result.Workbook.FileName}: {result.Summary}");
            Assert.Equal("Written and checked", result.Status);
            foreach (var (regime, part) in SummaryParts)
                Assert.True(result.Workbook.Regimes.Contains(regime) == result.Summary.Contains(part, StringComparison.Ordinal),
                    $"{result.Workbook.FileName} {(result.Workbook.Regimes.Contains(regime) ? "does not switch on" : "switches on")} {regime}: {result.Summary}");
        }

        // The ESR book's Japan ESR is calculated on its own basis, not taken over from the ICS.
        var run = new ExcelWorkbookService().ImportWithDiagnostics(results.Single(x => x.Workbook.Id == "ESR").Path).Run;
        var package = new SolvencyCalculationEngine().Calculate(run, null);
        Assert.NotEqual(package.InsuranceCapitalStandard.Summary.DisplayCapitalRatio, package.JapanEsr.Summary.DisplayCapitalRatio);

        // A larger gilt holding moves the ICS capital and ratio: the MAV balance sheet is the positions'.
        var gilt = run.Assets.Single(x => x.Id == "G1");
        gilt.MarketValue *= 1.1;
        gilt.Notional *= 1.1;
        var before = package.InsuranceCapitalStandard.Summary;
        var after = new SolvencyCalculationEngine().Calculate(run, null).InsuranceCapitalStandard.Summary;
        Assert.NotEqual(before.EligibleCapitalResources, after.EligibleCapitalResources);
        Assert.NotEqual(before.DisplayCapitalRatio, after.DisplayCapitalRatio);
    }
}
