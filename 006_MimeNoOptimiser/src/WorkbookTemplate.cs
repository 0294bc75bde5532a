/*
 * Writes a copy of a workbook with a new planning calendar of the given length and frequency, and
 * rebuilds the three cashflow matrix sheets keyed by lot and period end date. It first reads and
 * validates the input through WorkbookReader, then opens the file with ClosedXML, takes AsOfDate
 * from Settings, generates the periods and collects lot IDs and currencies from Bonds. For each
 * matrix it gathers the existing values, refuses to drop any nonzero amount, clears the sheet and
 * rewrites it, either keeping the old values or summing scheduled flows. It then updates Settings,
 * refreshes the derivative and Calendar sheets, and saves to a new path through a temporary file,
 * so the input file is never written.
 */
namespace MimeNo.Optimiser;

using System.Globalization;
using ClosedXML.Excel;

/// <summary>Preserving calendar extension and CLI-owned matrix maintenance helpers.</summary>
public static class WorkbookTemplate
{
    public static void ExtendCalendar(
        string inputPath, string outputPath, int months, string frequency,
        bool populateMatrices, Action<string>? log = null)
    {
        // Months outside 1 to 1200 are rejected before any file is opened.
        if (months is < 1 or > 1200) throw new InvalidDataException("Calendar months must be 1 to 1200.");
        // The paths are compared as full paths, ignoring case, and an existing output file is also
        // refused, so neither file can be overwritten.
        if (Path.GetFullPath(inputPath)
                .Equals(Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase)
            || File.Exists(outputPath))
            throw new InvalidDataException(
                "Choose a new workbook filename; the input and existing files are preserved.");
        var read = WorkbookReader.Read(inputPath, null, true);
        // Filling matrices needs a parsed input with no ERROR issues, because the schedules and
        // cashflow sources used below come from it.
        if (populateMatrices && (read?.Input is null ||
                read.Issues.Any(i => i.Severity == "ERROR")))
            throw new InvalidDataException(
                "Validate the current workbook before filling matrices from its selected cashflow paths.");
        using var stream = WorkbookDates.OpenCompatible(inputPath);
        using var wb = new XLWorkbook(stream);
        var settings = wb.Worksheet("Settings");
        // Single throws when AsOfDate is missing or appears on more than one row.
        var settingsRow = Enumerable.Range(7,
            (settings.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow) -
            SchemaRegistry.HeaderRow)
            .Single(r => settings.Cell(r, 1).GetString() == "AsOfDate");
        DateTime asOf = WorkbookDates.Read(settings.Cell(settingsRow, 2), "AsOfDate");
        var periods = PlanningMath.GenerateCalendar(asOf, months, frequency);
        var bonds = wb.Worksheet("Bonds");
        // Header text is upper-cased for lookup; ToDictionary throws if two headers match after
        // upper-casing.
        var headers = bonds.Row(SchemaRegistry.HeaderRow).CellsUsed()
            .ToDictionary(c => c.GetString().ToUpperInvariant(), c => c.Address.ColumnNumber);
        int sourceColumn = headers.GetValueOrDefault("CASHFLOW_SOURCE");
        if (sourceColumn == 0)
        {
            // When the column is missing it is appended after the last used column, or placed in
            // column 1 on an empty sheet.
            sourceColumn = (bonds.LastColumnUsed()?.ColumnNumber() ?? 0) + 1;
            bonds.Cell(SchemaRegistry.HeaderRow, sourceColumn).Value = "CASHFLOW_SOURCE";
        }
        var lots = new List<(string ID, string Ccy)>();
        {
            for (int r = SchemaRegistry.HeaderRow + 1;
                 r <= (bonds.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow);
                 r++)
            {
                // Rows with a blank LOT_ID are skipped; a missing LOT_ID or CRNCY header throws
                // KeyNotFoundException.
                string id = bonds.Cell(r, headers["LOT_ID"]).GetString().Trim();
                if (id != "") lots.Add((id, bonds.Cell(r, headers["CRNCY"]).GetString().Trim()));
            }
        }

        // Rebuild all three managed matrices by exact lot/date so a shorter calendar cannot
        // leave stale rows or columns behind and downstream keyed reads have no duplicates.
        bool hasPlanning = (read.Input?.BondTerms.Count ?? 0) > 0 ||
            (read.Input?.Swaps.Count ?? 0) > 0;
        // An existing 2.2 version is kept; otherwise it becomes 2.1 when bond terms or swaps
        // exist, and 2.0 when neither does.
        string schema = read.Input?.S("SchemaVersion") == "2.2"
            ? "2.2" : hasPlanning ? "2.1" : "2.0";
        foreach (string name in new[] { "CouponMatrix", "PrincipalMatrix", "TotalCashflowMatrix" })
        {
            var values = new Dictionary<(string ID, DateTime Date), double>();
            var existing = wb.Worksheets.TryGetWorksheet(name, out var found) ? found : wb.Worksheets.Add(name);
            // Data starts below the header row and at column 3, because columns 1 and 2 hold
            // LOT_ID and CRNCY.
            for (int r = SchemaRegistry.HeaderRow + 1;
                 r <= (existing.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow);
                 r++)
                for (int c = 3; c <= (existing.LastColumnUsed()?.ColumnNumber() ?? 2); c++)
                {
                    var cell = existing.Cell(r, c);
                    if (cell.IsEmpty()) continue;
                    if (!cell.TryGetValue<double>(out var value))
                        throw new InvalidDataException(
                            $"{name}!{cell.Address}: preserve requires numeric values.");
                    var dateCell = existing.Cell(SchemaRegistry.HeaderRow, c);
                    if (dateCell.IsEmpty())
                        throw new InvalidDataException(name + ": populated column has no date header.");
                    DateTime date = WorkbookDates.Read(dateCell, "Matrix date");
                    string id = existing.Cell(r, 1).GetString().Trim();
                    // Values of lots whose source is neither MATRIX nor TOTAL_MATRIX are
                    // recomputed when populating, so losing them is allowed.
                    bool regenerated = populateMatrices && read.Input is not null &&
                        read.Input.Bonds.Any(b => b.Id == id && PlanningMath.Source(read.Input, b) is
                            not ("MATRIX" or "TOTAL_MATRIX"));
                    // Zero values may be dropped silently, but a nonzero value whose date is not a
                    // new period end date, or whose lot is not on Bonds, aborts the whole run.
                    if (value != 0 && !regenerated &&
                        (!periods.Any(p => p.EndDate == date) || !lots.Any(l => l.ID == id)))
                        throw new InvalidDataException(
                            $"{name}: nonzero {id} cashflow on {date:yyyy-MM-dd} would be removed. " +
                            "Keep its date/lot in the calendar or move the amount deliberately before regenerating.");
                    if (!values.TryAdd((id, date), value))
                        throw new InvalidDataException(name + ": duplicate lot/date values.");
                }
            // Contents and formats are cleared so that a shorter calendar leaves no stale columns;
            // the sheet object itself is kept.
            existing.Clear(XLClearOptions.Contents | XLClearOptions.DataValidation |
                           XLClearOptions.NormalFormats | XLClearOptions.ConditionalFormats |
                           XLClearOptions.Comments | XLClearOptions.Sparklines);
            existing.Cell(2, 1).Value = name + " local cashflows per 100 nominal";
            existing.Cell(4, 1).Value = "Blank means zero in an explicitly selected matrix row. " +
                "Date headers are generated from Calendar. Amounts settle at bucket end.";
            existing.Cell(SchemaRegistry.HeaderRow, 1).Value = "LOT_ID";
            existing.Cell(SchemaRegistry.HeaderRow, 2).Value = "CRNCY";
            foreach (var p in periods)
            {
                // Period id p lands in column p + 2, so id 1 is column 3, the first data column.
                existing.Cell(SchemaRegistry.HeaderRow, p.PeriodId + 2).FormulaA1 = CalendarWorkbook.Header(p.PeriodId);
                existing.Cell(SchemaRegistry.HeaderRow, p.PeriodId + 2).Style.DateFormat.Format = "yyyy-mm-dd";
            }
            for (int i = 0; i < lots.Count; i++)
            {
                var lot = lots[i];
                int r = i + SchemaRegistry.HeaderRow + 1;
                existing.Cell(r, 1).Value = lot.ID;
                existing.Cell(r, 2).Value = lot.Ccy;
                // Bonds.Single throws if the lot is absent from, or duplicated in, the parsed
                // input.
                var flows = populateMatrices
                    ? Analytics.Schedule(read.Input!, read.Input!.Bonds.Single(b => b.Id == lot.ID))
                    : new List<BondFlow>();
                // Without populating, every lot keeps its old values; with populating, only MATRIX
                // and TOTAL_MATRIX lots keep them and all others are recomputed.
                bool source = !populateMatrices ||
                    PlanningMath.Source(read.Input!, read.Input!.Bonds.Single(b => b.Id == lot.ID)) is
                        "MATRIX" or "TOTAL_MATRIX";
                foreach (var period in periods)
                {
                    // A cell is left blank when there is no kept value and no populating.
                    if (source && values.TryGetValue((lot.ID, period.EndDate), out double existingValue))
                        existing.Cell(r, period.PeriodId + 2).Value = existingValue;
                    else if (populateMatrices)
                    {
                        // Flows are summed over the inclusive range StartDate to EndDate. For
                        // example, a period from Jan 1 to Mar 31 with a 2.5 coupon on Feb 15 and
                        // 100 principal on Mar 31 gives 2.5 in Coupon, 100 in Principal and 102.5
                        // in Total (with unsplit 0).
                        double value = flows.Where(f => f.Date >= period.StartDate && f.Date <= period.EndDate)
                            .Sum(f => name == "CouponMatrix" ? f.CouponPer100
                                : name == "PrincipalMatrix" ? f.PrincipalPer100
                                : f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100);
                        existing.Cell(r, period.PeriodId + 2).Value = value;
                    }
                }
            }
            Style(existing, periods.Count + 2);
            existing.Columns(3, periods.Count + 2).Style.NumberFormat.Format = "0.0000;[Red](0.0000);-";
            existing.Range(SchemaRegistry.HeaderRow, 3, SchemaRegistry.HeaderRow, periods.Count + 2)
                .Style.DateFormat.Format = "yyyy-mm-dd";
            log?.Invoke(name + ": " + lots.Count.ToString("N0") + " lots and " +
                periods.Count.ToString("N0") + " date columns; existing values retained by lot/date.");
        }

        // The search begins below the header row, so FirstOrDefault's 0 can only mean no match;
        // the key is then appended after the last used row.
        void SetSetting(string key, string value)
        {
            int r = Enumerable.Range(SchemaRegistry.HeaderRow + 1,
                (settings.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow) -
                SchemaRegistry.HeaderRow)
                .FirstOrDefault(r => settings.Cell(r, 1).GetString() == key);
            if (r == 0) r = (settings.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow) + 1;
            settings.Cell(r, 1).Value = key;
            settings.Cell(r, 2).Value = value;
        }
        SetSetting("SchemaVersion", schema);
        SetSetting("CashflowHorizonMonths", months.ToString(CultureInfo.InvariantCulture));
        SetSetting("CalendarFrequency", frequency.ToUpperInvariant());
        // Derivative/IR refresh and stream rendering happen after resets so any same-run
        // sovereign/swap edits are bound to the final calendar and Settings state.
        DerivativeWorkbook.RefreshMatrix(wb, read.Input, periods, populateMatrices, log);
        // When the reader returned no input, a minimal input carrying only AsOfDate is passed so
        // the Calendar sheet can still be written.
        CalendarWorkbook.Write(wb, read.Input ?? new PortfolioInput
        {
            Settings = new Dictionary<string, string>
            {
                ["AsOfDate"] = asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            },
        }, periods);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // Save to a temp file, then atomically move into place. An interrupted rebuild therefore
        // leaves either the original workbook or a fully saved replacement, never a half-written one.
        string temp = Path.Combine(Path.GetDirectoryName(
                Path.GetFullPath(outputPath))!,
            Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            wb.SaveAs(temp);
            // Registration runs on the saved file before it is moved into place.
            MarketDataStyle.Register(temp);
            // With overwrite false, the move throws if the output file appeared after the earlier
            // check.
            File.Move(temp, outputPath, overwrite: false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        log?.Invoke("Calendar saved with " + periods.Count.ToString() + " " +
            frequency + " periods. Cashflow sources were retained; select MATRIX deliberately on " +
            "Bonds to use the new matrices.");
    }

    private static void Style(IXLWorksheet ws, int columns)
    {
        ws.ShowGridLines = false;
        // The header rows and the LOT_ID/CRNCY columns stay visible while scrolling.
        ws.SheetView.FreezeRows(SchemaRegistry.HeaderRow);
        ws.SheetView.FreezeColumns(2);
        ws.Columns(1, columns).Width = 17;
        var header = ws.Range(SchemaRegistry.HeaderRow, 1, SchemaRegistry.HeaderRow, columns);
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324D");
        header.Style.Font.FontColor = XLColor.White;
        header.Style.Font.Bold = true;
        ws.Row(SchemaRegistry.HeaderRow).Height = 30;
        ws.Cell(2, 1).Style.Font.FontSize = 16;
        // The range always covers at least the first row below the header, even when the sheet has
        // no data rows.
        ws.Range(7, 1, Math.Max(SchemaRegistry.HeaderRow + 1,
            ws.LastRowUsed()?.RowNumber() ?? SchemaRegistry.HeaderRow + 1), columns)
            .Style.Font.FontColor = XLColor.Blue; // input convention
    }
}
