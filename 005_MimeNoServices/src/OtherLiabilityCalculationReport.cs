/*
 * Builds and saves an Excel workbook that explains a single other-liability item. The Overview
 * sheet shows the item's inputs, a live formula that recomputes the reporting-currency amount, and
 * fixed copies of the application's regime results. Explanation, Bermuda currency-risk, checks,
 * options and guide sheets follow, each linked from Overview once it exists. The workbook is saved
 * to a uniquely named temporary file beside the target and then moved over the target.
 */
using ClosedXML.Excel;
using MimeNo.Licensing;
using MimeNo.Models;

namespace MimeNo.Services;

public static class OtherLiabilityCalculationReport
{
    public static void Export(string path, OtherLiabilityInvestigation detail, ItemExplanation? explanation = null)
    {
        // Both arguments are checked before any workbook is created.
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var wb = new XLWorkbook();
        var model = detail.CalculationSnapshot.Run;
        // The same scope text heads both the Overview sheet and the guide sheet, and it is passed
        // to the explanation report.
        var scope = new ExplanationScope("Other liability", detail.Input.Id, detail.Input.Name, model.ValuationDate, detail.ActiveScenarioLabel, model.ReportingCurrency);
        var sheet = new ItemReportSheet(wb, "Overview", "Other liability — " + detail.Input.Id, scope.Text);
        sheet.Note("Other liability, not an insurance-liability investigation. The regime results below are fixed copies of the application's results: detailed other-liability schedules are not exported for recalculation. n/a means not available or not applicable, never a calculated zero.");
        sheet.Parameters("Input", detail.Input,
            [nameof(detail.Input.Id), nameof(detail.Input.Name), nameof(detail.Input.Category), nameof(detail.Input.Currency),
            nameof(detail.Input.Amount), nameof(detail.Input.ProjectionTreatment), nameof(detail.Input.ProjectionPrincipal),
            nameof(detail.Input.MaturityDate), nameof(detail.Input.CouponRate), nameof(detail.Input.CouponFrequency),
            nameof(detail.Input.AnnualRunoffRate), nameof(detail.Input.Source), nameof(detail.Input.Note)], detail.Input.Currency);
        sheet.Section("Balance-sheet amount calculation", "Field", "Value", "Unit");
        var amountCell = sheet.Input("Local amount", detail.Input.Amount, detail.Input.Currency, "Balance-sheet amount from the Other liabilities tab.", "#,##0.00;[Red](#,##0.00);0.00");
        var fxCell = sheet.Input("Reporting FX", detail.FxRateToBase, model.ReportingCurrency + " per " + detail.Input.Currency,
            "Exchange rate to the reporting currency; must be positive.", "0.00000000;[Red](0.00000000);0.00000000");
        var amountLink = sheet.Metric("Excel balance-sheet amount", detail.BaseCurrencyAmount, model.ReportingCurrency,
            "Local amount multiplied by reporting FX.", "#,##0.00;[Red](#,##0.00);0.00");
        // Metric returns a Sheet!Cell reference, and the cell after the ! gets a formula so that
        // edits to the amount or FX flow through. For example, 1000 at 1.25 gives 1250, while a
        // blank or non-positive FX gives n/a rather than 0.
        wb.Worksheet("Overview").Cell(amountLink.Split('!')[1]).FormulaA1 =
            $"IF(COUNT({amountCell},{fxCell})=2,IF({fxCell}>0,{amountCell}*{fxCell},\"n/a\"),\"n/a\")";

        sheet.Section("Application results (fixed; not affected by edits above)", "Regime", "Measure", "Application value", "Unit", "Scope / limitation");
        foreach (var metric in detail.Metrics)
        {
            var r = sheet.Row(metric.Regime, metric.Measure, metric.Value, metric.Unit, ItemReportSheet.Plain(metric.Basis));
            // The basis text can be long, so the five cells wrap and the row is given a fixed
            // height of 72.
            sheet.Sheet.Range(r, 1, r, 5).Style.Alignment.WrapText = true;
            sheet.Sheet.Row(r).Height = 72;
        }
        sheet.Gap();
        // A supplied explanation is used only when its Id matches the item Id, ignoring
        // surrounding spaces and letter case; otherwise a new one is built from the detail.
        var report = new ExplanationReport(wb, explanation is not null && string.Equals(explanation.Id?.Trim(), detail.Input.Id?.Trim(), StringComparison.OrdinalIgnoreCase) ? explanation : ExplanationReport.Build(detail), scope);
        report.WriteSummary(sheet);
        report.WriteRemainingSheets();
        foreach (var name in BermudaFxWorkbook.WriteResults(wb, model, detail.CalculationSnapshot.Results.BermudaBscr.Summary.CurrencyRiskDetails))
        {
            // Each currency sheet's A2 text is prefixed with the selected item's Id, and its
            // Overview link describes it as portfolio context.
            var cell = wb.Worksheet(name).Cell("A2"); cell.Value = "Selected OtherLiability / " + detail.Input.Id + ". " + cell.GetString(); sheet.Link(name, name, 1, "Full portfolio currency context, not allocated Other-liability capital.");
        }
        report.WriteChecks();
        report.WriteOptions();
        var guide = new ItemReportSheet(wb, "ReportGuide", "Report guide — methods, sources and limitations", scope.Text);
        foreach (var exp in report.Sheets) sheet.Link(exp.Name, exp.Name, 1, exp.Sheet.Cell("A1").GetString());
        // Checks and Options are linked only when the report actually created those sheets.
        if (wb.Worksheets.Contains("Checks")) sheet.Link("Checks", "Checks", 1, "Every Excel calculation next to the application's value");
        if (wb.Worksheets.Contains("Options")) sheet.Link("Options", "Options", 1, "The drop-down lists of the categorical inputs");
        sheet.Link("Report guide", guide.Sheet.Name, 1, "Methods, source definitions and important scope boundaries");
        // The guide documentation is written before the report, Overview and guide sheets are
        // finished.
        ItemReportDocumentation.For(wb).Write(guide, sheet.Sheet); report.Finish();
        sheet.Finish(); guide.Finish();
        // Auto mode makes Excel recalculate the live formulas when the file is opened.
        wb.CalculateMode = XLCalculateMode.Auto;
        var target = Path.GetFullPath(path);
        // The GUID gives a unique temporary name, and placing it in the target's directory lets
        // the move replace the target in one step.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, $".item-report-{Guid.NewGuid():N}.xlsx");
        // The licence stamp and translation are applied just before saving, and formulas are
        // evaluated so cached values are stored. The finally block removes the temporary file
        // whenever the move did not happen.
        try { LicenceStamp.Apply(wb); WorkbookTranslator.Translate(wb); wb.SaveAs(temp, new SaveOptions { EvaluateFormulasBeforeSaving = true, GenerateCalculationChain = false }); File.Move(temp, target, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
