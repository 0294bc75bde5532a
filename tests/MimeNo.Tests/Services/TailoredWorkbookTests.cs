/*
 * Tests workbook tailoring in two ways. The first test writes a workbook from the masters the
 * installation carries into a temporary folder. It checks which tabs are present, imports the file
 * through ExcelWorkbookService and runs SolvencyCalculationEngine on the imported run. The other
 * tests build from an inline manifest and a small master made in memory with ClosedXML, through
 * the Build helper. They then inspect the returned bytes and build facts for kept rows, scaling,
 * formula shifts and regime switches.
 */
using System.Text;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.Services.Tailoring;
using Xunit;

namespace MimeNo.Tests.Services;

/// <summary>
/// A tailored workbook built from the masters the installation carries and imported as the
/// desktop opens it; and the builder's rules on a small master and manifest made here, read back
/// with ClosedXML.
/// </summary>
public sealed class TailoredWorkbookTests
{
    /// <summary>
    /// The asset values, 100 for Bond and 300 for Equity, match the master's cells, so the master's
    /// assets total 400. Row 3 of Assets is tagged A:Equity, and the ICS regime's switch is
    /// Settings B2. S2 carries no tabs while ICS carries the ICS sheet, so unticking ICS is what
    /// removes a tab.
    /// </summary>
    const string Manifest = """
        {
          "version": 1,
          "assetGroups": [ { "id": "Bonds" }, { "id": "Equity" } ],
          "liabilityKinds": [ { "id": "Annuity" } ],
          "lifeKinds": [ "Annuity" ],
          "regimes": [ { "id": "S2", "tabs": [] }, { "id": "ICS", "tabs": [ "ICS" ] } ],
          "tokens": { "A:Bond": [ "Bonds" ], "A:Equity": [ "Equity" ], "L:Annuity": [ "Annuity" ] },
          "assetValues": { "Bond": 100, "Equity": 300 },
          "liabilityValues": { "Annuity": 50 },
          "masters": {
            "plain": {
              "file": "master.xlsx",
              "sheets": [ "Assets", "Settings", "ICS" ],
              "cells": [ { "sheet": "Assets", "cells": [ "B2" ], "basis": "company" } ],
              "switches": { "ICS": { "sheet": "Settings", "cell": "B2" } },
              "runName": { "sheet": "Settings", "cell": "B1" },
              "rows": { "Assets": { "3": [ "A:Equity" ] } }
            }
          }
        }
        """;

    /// <summary>
    /// Assets puts a SUM total in row 4 below the two value rows so that deleting a row shows
    /// whether the formula is shifted and narrowed. Settings B2 starts true so a test can see the
    /// builder switch it off.
    /// </summary>
    static byte[] Master()
    {
        using var book = new XLWorkbook();
        var assets = book.AddWorksheet("Assets");
        assets.Cell(1, 1).Value = "Asset";
        assets.Cell(1, 2).Value = "Value";
        assets.Cell(2, 1).Value = "Bond";
        assets.Cell(2, 2).Value = 100;
        assets.Cell(3, 1).Value = "Equity";
        assets.Cell(3, 2).Value = 300;
        assets.Cell(4, 1).Value = "Total";
        assets.Cell(4, 2).FormulaA1 = "SUM(B2:B3)";
        var settings = book.AddWorksheet("Settings");
        settings.Cell(1, 1).Value = "Run";
        settings.Cell(2, 1).Value = "ICS";
        settings.Cell(2, 2).Value = true;
        book.AddWorksheet("ICS").Cell(1, 1).Value = "ICS inputs";
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The manifest is parsed again on each call, while the master bytes are made once. The factory
    /// ignores the requested file name and gives a fresh MemoryStream each time, so every read
    /// starts at the beginning. The name "test" and the date are fixed values passed straight to
    /// the builder.
    /// </summary>
    static (byte[] Content, TailoredBuildFacts Facts) Build(TailoredWorkbookChoice choice)
    {
        var manifest = TailoredWorkbookManifest.Read(new MemoryStream(Encoding.UTF8.GetBytes(Manifest)));
        var master = Master();
        return TailoredWorkbookBuilder.Build(manifest, _ => new MemoryStream(master), choice, "test", new DateTime(2026, 6, 30));
    }

    [Fact]
    public void AWorkbookTailoredFromTheInstalledMastersImportsWithJustTheTickedRowsAndTabsAndCalculates()
    {
        LicenceContext.Set(Licence.Learning);
        Assert.True(TailoredWorkbooks.IsAvailable);
        var choice = new TailoredWorkbookChoice(["GovernmentBonds", "Equity"], ["Annuities"], ["ICS", "LICAT", "LAGIC"]);
        Assert.Empty(TailoredWorkbooks.Problems(choice));
        var folder = Directory.CreateTempSubdirectory("mimeno-tailored-").FullName;
        try
        {
            var written = TailoredWorkbooks.Write(choice, folder, overwrite: false);

            using (var book = new XLWorkbook(written.Path))
            {
                Assert.Contains("LICAT", book.Worksheets.Select(x => x.Name));
                Assert.DoesNotContain("MCT", book.Worksheets.Select(x => x.Name));
                Assert.DoesNotContain("SST", book.Worksheets.Select(x => x.Name));
            }
            var imported = new ExcelWorkbookService().ImportWithDiagnostics(written.Path);
            Assert.False(imported.Diagnostics.HasErrors, imported.Diagnostics.BuildFailureMessage());
            var run = imported.Run;
            // Only the lines of the ticked asset groups and the blocks of the ticked kind are left.
            var lines = TailoredWorkbooks.AssetGroups.Where(x => choice.AssetGroups.Contains(x.Id))
                .SelectMany(x => x.Lines).Select(x => x.Split(" — ")[0]).ToHashSet();
            // Asset ids are the text before " — " in each catalogue line, and both sides are
            // sorted so the order of assets in the run does not matter.
            Assert.Equal(lines.Order(), run.Assets.Select(x => x.Id).Order());
            Assert.NotEmpty(run.Liabilities);
            Assert.All(run.Liabilities, x => Assert.Equal("Life annuities", x.LiabilityClass));
            Assert.Empty(run.Derivatives);
            var regimes = run.RegulatoryCalculations;
            // These three were ticked in the choice, and the next assertion checks that every
            // regime left unticked stays off.
            Assert.True(regimes.InsuranceCapitalStandard && regimes.CanadaLicat && regimes.AustraliaLagic);
            Assert.False(regimes.SolvencyII || regimes.CanadaMct || regimes.SwissSst || regimes.BermudaSolvencyCapitalRequirement);

            var package = new SolvencyCalculationEngine().Calculate(run);

            Assert.True(package.Licat.Summary.Calculated, package.Licat.Summary.StatusText);
            Assert.True(package.InsuranceCapitalStandard.Summary.PrescribedCapitalRequirement > 0);
            // The government bonds state their LAGIC concentration class, so none is limited with
            // traded securities or takes a concentration charge.
            Assert.True(package.Lagic.Summary.Calculated, package.Lagic.Summary.StatusText);
            // The government bond ids are taken from the catalogue the same way as above, so LAGIC
            // must cover exactly those assets.
            var bonds = TailoredWorkbooks.AssetGroups.Single(x => x.Id == "GovernmentBonds").Lines.Select(x => x.Split(" — ")[0]).ToHashSet();
            var lagicBonds = package.Lagic.Assets.Where(x => bonds.Contains(x.AssetId)).ToList();
            Assert.Equal(bonds.Order(), lagicBonds.Select(x => x.AssetId).Order());
            Assert.All(lagicBonds, x =>
            {
                Assert.Equal(LagicItemCatalog.LimitGovernment, x.ConcentrationClass);
                Assert.Equal(0d, x.ConcentrationExcess);
            });
        }
        finally
        {
            // The temporary folder is removed in finally, so it is deleted even when an assertion
            // fails.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void BuildKeepsTheTickedBusinessScaledAndDropsTheRest()
    {
        // Only Bonds, Annuity and S2 are ticked, so the Equity row and the ICS tab should both go.
        var (content, facts) = Build(new TailoredWorkbookChoice(["Bonds"], ["Annuity"], ["S2"]));

        using var book = new XLWorkbook(new MemoryStream(content));
        // The tab of the unticked regime is gone, and its switch is off.
        Assert.Equal(["Assets", "Settings"], book.Worksheets.Select(x => x.Name));
        // B2 is the ICS switch named in the manifest; it is false because ICS was not ticked.
        Assert.False(book.Worksheet("Settings").Cell(2, 2).Value.GetBoolean());
        var assets = book.Worksheet("Assets");
        // The kept bond is scaled to the company's share of the master's assets: 100 of 400.
        Assert.Equal(0.25, facts.AssetFactor, 12);
        // The master's 100 times the factor of 0.25 gives 25.
        Assert.Equal(25d, assets.Cell(2, 2).Value.GetNumber());
        // The unticked equity row is removed and the total below it moves up, still summing the
        // rows that are left.
        Assert.Equal("Total", assets.Cell(3, 1).GetString());
        Assert.Equal("SUM(B2:B2)", assets.Cell(3, 2).FormulaA1);
        // The stored result is 25, the scaled remaining bond, rather than the master's total of
        // 400.
        Assert.Equal(25d, assets.Cell(3, 2).CachedValue.GetNumber());
        // Exactly one row was removed from Assets, the equity row at row 3.
        Assert.Equal(1, facts.DeletedRows["Assets"]);
    }

    [Fact]
    public void BuildRefusesAChoiceTheManifestDoesNotOffer()
    {
        // The manifest offers only S2 and ICS as regimes, so asking for SST fails with an
        // ArgumentException that names it.
        var error = Assert.Throws<ArgumentException>(() => Build(new TailoredWorkbookChoice(["Bonds"], ["Annuity"], ["SST"])));
        Assert.Contains("Unknown choice: SST.", error.Message);
    }
}
