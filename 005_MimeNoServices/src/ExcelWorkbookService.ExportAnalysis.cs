using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>The workbooks of the analyses: the sensitivities, the forward projections and the asset cash-flow matrix.</summary>
public sealed partial class ExcelWorkbookService
{
    /// <summary>
    /// Writes the sensitivity workbook: every scenario's figures, the line-level changes, any
    /// errors, and the inputs the sensitivities were calculated from. Results calculated before
    /// the inputs last changed are marked out of date.
    /// </summary>
    public void ExportSensitivity(string path, RunModel run, SensitivityPackage package, bool stale)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Sensitivity");
        int row = Heading(sheet, "Sensitivity analysis — " + run.RunName, run,
            ("Status", stale
                ? "Out of date: the inputs have changed since these sensitivities were calculated. The inputs in this workbook are the ones they were calculated from; recalculate for current results."
                : "Calculated from the inputs in this workbook."));
        if (stale) sheet.Cell(row - 1, 2).Style.Font.FontColor = XLColor.FromHtml("#C00000");
        if (package.Errors.Count > 0)
        {
            row = Header(sheet, row + 1, "Error");
            foreach (var error in package.Errors) sheet.Cell(row++, 1).Value = error;
        }
        Table(sheet, row + 1, package.Scenarios, typeof(SensitivityScenarioResult), settableOnly: false);
        sheet.SheetView.FreezeColumns(2);
        if (package.Lines.Count > 0)
        {
            var lines = book.AddWorksheet("Sensitivity Lines");
            Table(lines, 1, package.Lines, typeof(SensitivityLineResult), settableOnly: false);
            lines.SheetView.FreezeRows(1);
        }
        WriteInputs(book, run);
        Save(book, path);
    }

    /// <summary>Writes one projection scenario as a workbook (see <see cref="ExportProjectionBatch"/>).</summary>
    public void ExportProjection(string path, RunModel run, ProjectionScenarioPackage projection, string cashflowFrequency = "Annual")
    {
        ArgumentNullException.ThrowIfNull(projection);
        ExportProjectionBatch(path, run, [projection], cashflowFrequency);
    }

    /// <summary>
    /// Writes projection scenarios to one workbook: a Read Me sheet, each step's figures, the
    /// asset and liability lines with the cash flows each pays until its next step across in
    /// periods of <paramref name="cashflowFrequency"/> (Monthly, Quarterly, Semi-annual or
    /// Annual), the derivative lines, the allocation audit, the projected curves, the NAIC and
    /// FX overlay tables, and the inputs and configuration the scenarios were run from.
    /// </summary>
    public void ExportProjectionBatch(string path, RunModel run, IReadOnlyList<ProjectionScenarioPackage> projections, string cashflowFrequency = "Annual")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(projections);
        if (projections.Count == 0) throw new ArgumentException("There is no projection to export.", nameof(projections));
        int months = ProjectionPeriodMonths(cashflowFrequency);
        using var book = new XLWorkbook();
        var readMe = book.AddWorksheet("Read Me");
        int row = Heading(readMe, "Forward projection — " + run.RunName, run, ("Cash-flow columns", cashflowFrequency));
        row = Header(readMe, row + 1, "Scenario", "Name", "Steps", "Warnings and notes");
        foreach (var projection in projections)
        {
            readMe.Cell(row, 1).Value = projection.ScenarioId;
            readMe.Cell(row, 2).Value = projection.ScenarioName;
            readMe.Cell(row, 3).Value = projection.Years.Count;
            readMe.Cell(row++, 4).Value = string.Join(" ", projection.Warnings.Concat(projection.Notes));
        }
        readMe.Cell(row + 1, 1).Value =
            "Projection Assets and Projection Liabilities hold one row per line and step; the columns after its figures are the line's cash flows paid after that step's date "
            + "and until its next step, by the period they fall in (headed by the period's last day). Projection Allocation is the BRATEDOR allocation audit of each step. "
            + "The input and configuration sheets after the projection sheets hold the inputs the scenarios were run from.";
        readMe.Columns(1, 3).AdjustToContents(1, 60);

        var cashflows = projections.SelectMany(p => p.LineCashflows).ToList();
        ProjectionSheet(book, "Projection Years", projections.SelectMany(p => p.Years).ToList());
        var assets = ProjectionSheet(book, "Projection Assets", projections.SelectMany(p => p.AssetLines).ToList());
        if (assets is not null)
            AppendCashflows(assets.Value.Sheet, assets.Value.Rows, l => (l.ScenarioId, l.AssetId, l.ProjectionDate), "Asset", cashflows, run.ValuationDate, months);
        var liabilities = ProjectionSheet(book, "Projection Liabilities", projections.SelectMany(p => p.LiabilityLines).ToList());
        if (liabilities is not null)
            AppendCashflows(liabilities.Value.Sheet, liabilities.Value.Rows, l => (l.ScenarioId, l.LiabilityId, l.ProjectionDate), "Liability", cashflows, run.ValuationDate, months);
        ProjectionSheet(book, "Projection Derivatives", projections.SelectMany(p => p.DerivativeLines).ToList());
        ProjectionSheet(book, "Projection Allocation", projections.SelectMany(p => p.Allocations).ToList());
        ProjectionSheet(book, "Projection Curves", projections.SelectMany(p => p.Curves).ToList());
        ProjectionSheet(book, "NAIC Proj Components", projections.SelectMany(p => p.NaicProjectionComponents).ToList());
        ProjectionSheet(book, "NAIC Proj Formula", projections.SelectMany(p => p.NaicProjectionFormulaComponents).ToList());
        ProjectionSheet(book, "NAIC Proj Statutory Lines", projections.SelectMany(p => p.NaicProjectionStatutoryLines).ToList());
        ProjectionSheet(book, "NAIC Proj Capital Changes", projections.SelectMany(p => p.NaicProjectionCapitalChanges).ToList());
        ProjectionSheet(book, "FX Overlay Projection", projections.SelectMany(p => p.FxOverlayProjection).ToList());
        WriteInputs(book, run);
        Save(book, path);
    }

    /// <summary>
    /// Writes the asset cash-flow matrix: one row per asset, its payments summed by period of
    /// <paramref name="frequency"/> counted from the valuation date (only the periods that hold a
    /// payment, headed by the period's last day), in local or reporting currency.
    /// </summary>
    public void ExportAssetCashflowMatrix(string path, AssetCashflowProjectionPackage package, AssetCashflowExportFrequency frequency, AssetCashflowAmountBasis basis)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(package);
        var (months, days) = frequency switch
        {
            AssetCashflowExportFrequency.Daily => (0, 1),
            AssetCashflowExportFrequency.Weekly => (0, 7),
            AssetCashflowExportFrequency.Monthly => (1, 0),
            AssetCashflowExportFrequency.Quarterly => (3, 0),
            AssetCashflowExportFrequency.Yearly => (12, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "Not a cash-flow period."),
        };
        bool reporting = basis == AssetCashflowAmountBasis.ReportingCurrency;
        string[] fixedColumns = ["AssetId", "Name", "AssetClass", "Currency", "Amounts in", "FX to " + package.ReportingCurrency, "Cash-flow source", "Total"];
        var periods = package.Assets.SelectMany(a => a.Cashflows)
            .Select(c => PeriodEnd(package.ValuationDate, c.PaymentDate, months, days))
            .Distinct().Order().ToList();
        if (fixedColumns.Length + periods.Count > XLHelper.MaxColumnNumber)
            throw new InvalidOperationException($"The {frequency.ToString().ToLowerInvariant()} cash flows fall in {periods.Count} periods, more than a sheet has columns: choose a longer period.");

        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Asset Cashflows");
        Title(sheet, "Asset cash flows");
        int row = 3;
        foreach (var (name, value) in new (string, object)[]
                 {
                     ("Valuation date", package.ValuationDate),
                     ("Scenario", package.KeyRateBucket.Length > 0 ? package.Scenario + " / " + package.KeyRateBucket : package.Scenario),
                     ("Period", frequency.ToString()),
                     ("Amounts", reporting ? "Reporting currency (" + package.ReportingCurrency + ")" : "Each asset's own currency"),
                 })
        {
            sheet.Cell(row, 1).Value = name;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            Put(sheet.Cell(row++, 2), value);
        }
        int header = row + 1;
        Header(sheet, header, [.. fixedColumns, .. periods.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))]);
        var column = periods.Select((date, i) => (date, i)).ToDictionary(x => x.date, x => fixedColumns.Length + 1 + x.i);
        row = header + 1;
        foreach (var series in package.Assets)
        {
            double scale = reporting ? series.FxRateToReportingCurrency : 1;
            var amounts = series.Cashflows
                .GroupBy(c => PeriodEnd(package.ValuationDate, c.PaymentDate, months, days))
                .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount) * scale);
            object[] values = [series.Asset.Id, series.Asset.Name, series.Asset.AssetClass, series.Asset.Currency,
                reporting ? package.ReportingCurrency : series.Asset.Currency, series.FxRateToReportingCurrency, series.CashflowSource, amounts.Values.Sum()];
            for (int c = 0; c < values.Length; c++) Put(sheet.Cell(row, c + 1), values[c]);
            foreach (var (date, amount) in amounts) Put(sheet.Cell(row, column[date]), amount);
            row++;
        }
        sheet.SheetView.Freeze(header, 2);
        Save(book, path);
    }

    /// <summary>A sheet of one projection table, or nothing when the scenarios have no rows for it.</summary>
    private static (IXLWorksheet Sheet, List<T> Rows)? ProjectionSheet<T>(XLWorkbook book, string name, List<T> rows)
    {
        if (rows.Count == 0) return null;
        var sheet = book.AddWorksheet(UniqueName(book, name));
        Table(sheet, 1, rows, typeof(T), settableOnly: false);
        sheet.SheetView.FreezeRows(1);
        return (sheet, rows);
    }

    /// <summary>
    /// Adds to each line row (header in row 1, data from row 2) the owner's cash flows paid after
    /// its date and until the owner's next row, in one column per period that holds any.
    /// </summary>
    private static void AppendCashflows<T>(IXLWorksheet sheet, List<T> rows, Func<T, (string Scenario, string Owner, DateTime Date)> key,
        string ownerType, List<ProjectionLineCashflowResult> cashflows, DateTime start, int months)
    {
        var flows = cashflows.Where(c => c.OwnerType == ownerType).ToLookup(c => (c.ScenarioId, c.OwnerId));
        var steps = rows.Select(key).GroupBy(k => (k.Scenario, k.Owner))
            .ToDictionary(g => g.Key, g => g.Select(k => k.Date).Distinct().Order().ToList());
        var paid = rows.Select(line =>
        {
            var (scenario, owner, date) = key(line);
            var dates = steps[(scenario, owner)];
            int next = dates.IndexOf(date) + 1;
            return flows[(scenario, owner)]
                .Where(c => c.CashflowDate > date && (next == dates.Count || c.CashflowDate <= dates[next]))
                .GroupBy(c => PeriodEnd(start, c.CashflowDate, months, 0))
                .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));
        }).ToList();
        var periods = paid.SelectMany(p => p.Keys).Distinct().Order().ToList();
        int first = (sheet.LastColumnUsed()?.ColumnNumber() ?? 0) + 1;
        for (int i = 0; i < periods.Count; i++)
        {
            var cell = sheet.Cell(1, first + i);
            cell.Value = periods[i];
            cell.Style.NumberFormat.Format = DateFormat;
            cell.Style.Font.Bold = true;
        }
        var column = periods.Select((date, i) => (date, i)).ToDictionary(x => x.date, x => first + x.i);
        for (int r = 0; r < paid.Count; r++)
            foreach (var (date, amount) in paid[r])
                Put(sheet.Cell(r + 2, column[date]), amount);
    }

    /// <summary>The months of a projection cash-flow period named as the projection page names it.</summary>
    private static int ProjectionPeriodMonths(string frequency) =>
        new string((frequency ?? string.Empty).Where(char.IsLetter).ToArray()).ToLowerInvariant() switch
        {
            "monthly" => 1,
            "quarterly" => 3,
            "semiannual" or "halfyearly" => 6,
            "annual" or "yearly" => 12,
            _ => throw new ArgumentException($"'{frequency}' is not a cash-flow period: use Monthly, Quarterly, Semi-annual or Annual.", nameof(frequency)),
        };

    /// <summary>
    /// The last day of the period, of <paramref name="months"/> months or else of
    /// <paramref name="days"/> days counted from <paramref name="start"/>, that holds
    /// <paramref name="date"/>; a date on or before the start falls in the period ending on it.
    /// </summary>
    private static DateTime PeriodEnd(DateTime start, DateTime date, int months, int days)
    {
        if (date <= start) return start;
        if (days > 0) return start.AddDays(Math.Ceiling((date - start).TotalDays / days) * days);
        int n = ((date.Year - start.Year) * 12 + date.Month - start.Month) / months;
        var end = start.AddMonths(n * months);
        while (end < date) end = start.AddMonths(++n * months);
        return end;
    }
}
