using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>The item calculation workbooks and the curve build report.</summary>
public sealed partial class ExcelWorkbookService
{
    /// <summary>Writes an asset's calculation workbook (see <see cref="ItemCalculationWorkbook"/>).</summary>
    public void ExportAssetInvestigation(string path, RunModel run, AssetInput asset, AssetInvestigation investigation, ItemExplanation? explanation) =>
        ExportItem(path, run, asset?.Id, investigation, explanation);

    /// <summary>Writes a liability's calculation workbook.</summary>
    public void ExportLiabilityInvestigation(string path, RunModel run, LiabilityInput liability, LiabilityInvestigation investigation, ItemExplanation? explanation) =>
        ExportItem(path, run, liability?.Id, investigation, explanation);

    /// <summary>Writes a derivative's calculation workbook.</summary>
    public void ExportDerivativeInvestigation(string path, RunModel run, DerivativeInput derivative, DerivativeInvestigation investigation, ItemExplanation? explanation) =>
        ExportItem(path, run, derivative?.Id, investigation, explanation);

    /// <summary>Writes a securities financing transaction's calculation workbook.</summary>
    public void ExportSecuritiesFinancingTransactionInvestigation(string path, RunModel run, SecuritiesFinancingTransactionInput transaction,
        SecuritiesFinancingTransactionInvestigation investigation, ItemExplanation? explanation) =>
        ExportItem(path, run, transaction?.Id, investigation, explanation);

    /// <summary>
    /// The live-formula workbook of the item the investigation calculated, from the run it was
    /// calculated on; the item asked for must be the one investigated.
    /// </summary>
    private static void ExportItem(string path, RunModel run, string? id, object investigation, ItemExplanation? explanation)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(investigation);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ItemCalculationWorkbook.Export(path, investigation, id, explanation);
    }

    /// <summary>
    /// Writes the curve build report: each regime's place in the run, then for every regime with
    /// curve data or a build its source, workbook, load and build notes, provenance and issues,
    /// followed by the built curves as the Built curves export lays them out.
    /// </summary>
    public void WriteCurveBuildReport(string path, RunModel run)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);
        run.CurveBuild ??= new CurveBuildInputs();
        List<string> skipped = [];
        var curves = BuiltCurvesTab.FromRun(run, skipped);
        using var book = BuiltCurvesWorkbook.Build(curves, skipped, DateTime.UtcNow);
        var report = book.AddWorksheet("Curve build report");
        report.Position = 1;
        Title(report, "Curve build report — " + run.RunName);
        int row = Table(report, 3, CurveBuildWorkflow.Overview(run), typeof(CurveBuildOverviewRow), settableOnly: false);
        foreach (var inputs in run.CurveBuild.All().Where(i => i.HasData || i.Result is not null || i.LoadNotes.Count > 0 || i.CalculationNotes.Count > 0))
        {
            row = Header(report, row + 1, inputs.Label, string.Empty);
            var result = inputs.Result;
            foreach (var (name, value) in new (string, object?)[]
                     {
                         ("Curves used", inputs.Source), ("Market curves from", inputs.MarketCurvesFrom),
                         ("Curve data workbook", inputs.DataWorkbookPath), ("Read from", inputs.DataWorkbookResolvedPath),
                         ("Build", result?.Label), ("Status", result?.Status), ("Built (UTC)", result?.BuiltAtUtc),
                     }.Concat(inputs.LoadNotes.Select(n => ("Load note", (object?)n)))
                     .Concat(inputs.CalculationNotes.Select(n => ("Build note", (object?)n))))
            {
                report.Cell(row, 1).Value = name;
                Put(report.Cell(row++, 2), value);
            }
            if (result is null) continue;
            row = Table(report, row, result.Provenance, typeof(CurveBuildProvenanceItem), settableOnly: false);
            if (result.Issues.Count > 0) row = Table(report, row + 1, result.Issues, typeof(CurveBuildIssue), settableOnly: false);
        }
        report.Columns(1, 2).AdjustToContents(1, 200);
        foreach (var sheet in book.Worksheets) sheet.TabActive = sheet.TabSelected = false;
        report.SetTabActive().SetTabSelected();
        Save(book, path);
    }
}
