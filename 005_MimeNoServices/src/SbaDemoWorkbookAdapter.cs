/*
 * Rewrites a ClosedXML workbook in place so that a later reader finds one horizontal Cashflows
 * table and renamed rating metadata. PrepareBeforeCompactExpansion turns formula cells into their
 * cached values, but only when a LiabilityCashflows sheet or a liability cashflow SECTION marker
 * is present. Expand turns each LiabilityCashflows row into a Base row on Cashflows, netting its
 * signed date|component columns per date after checking each Id against the Liabilities sheet. It
 * then runs the rating and Source header rewrite. Each check throws InvalidDataException, and
 * every merge check runs before any Cashflows cell is written.
 */
using ClosedXML.Excel;
using MimeNo.Models;
using System.Text.RegularExpressions;

namespace MimeNo.Services;

/// <summary>
/// Merges the native LiabilityCashflows sheet into the Cashflows table and renames legacy rating metadata
/// before the workbook is read. It never calculates valuations, schedules, identities, or sensitivities.
/// </summary>
internal static class SbaDemoWorkbookAdapter
{
    /// <summary>Replaces formulas with their cached values when the workbook holds liability cashflows.</summary>
    internal static void PrepareBeforeCompactExpansion(XLWorkbook workbook)
    {
        // The marker test reads column A of every used row on every sheet, trimmed and
        // case-insensitive, and the em dash must match exactly. With neither the sheet nor a
        // marker, the workbook is left untouched, formulas included.
        if (!(workbook.TryGetWorksheet("LiabilityCashflows", out _)
              || workbook.Worksheets.Any(sheet => sheet.RowsUsed().Any(row =>
                  row.Cell(1).GetString().Trim().Equals("SECTION — LiabilityCashflows", StringComparison.OrdinalIgnoreCase)
                  || row.Cell(1).GetString().Trim().Equals("SECTION — Liability cash flows by date", StringComparison.OrdinalIgnoreCase)))))
            return;

        // Replace formulas with their cached values; the read path never calculates formulas, and a formula
        // whose cached value is an error is rejected. Works on every sheet and every used cell.
        foreach (var sheet in workbook.Worksheets)
            foreach (var cell in sheet.CellsUsed().Where(c => c.HasFormula).ToArray())
            {
                // Value is the result cached with the formula, and writing it back replaces the
                // formula with that constant. The ToArray snapshot lets cells change while the
                // loop walks them.
                var value = cell.Value;
                // An error result stops the whole preparation, and cells already converted on
                // earlier sheets stay converted.
                if (value.IsError)
                    throw new InvalidDataException(sheet.Name + "!" + cell.Address + ": invalid input formula; recalculate and save in Excel.");
                cell.Value = value;
            }
    }

    /// <summary>
    /// Does nothing unless the workbook has a LiabilityCashflows sheet, so the SECTION markers
    /// accepted by the preparation step do not trigger it. The merge runs first, so a merge failure
    /// leaves the rating headers unchanged.
    /// </summary>
    internal static void Expand(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet("LiabilityCashflows", out var input)) return;
        MergeLiabilityCashflows(workbook, input);
        RestoreLegacyMetadata(workbook);
    }

    /// <summary>
    /// Builds a signed, per-date schedule for each liability in memory and validates it against
    /// Liabilities and any existing Cashflows. Rows are appended only after that, so a failed check
    /// leaves Cashflows as it was.
    /// </summary>
    private static void MergeLiabilityCashflows(XLWorkbook workbook, IXLWorksheet input)
    {
        // Header lookups ignore case, so LiabilityId and liabilityid name the same column.
        var src = ReadHeaders(input);
        RequireHeaders(src, input.Name, "LiabilityId", "Currency");

        var components = new List<ComponentColumn>();
        foreach (var (header, column) in src)
        {
            // A component header is an ISO date, a pipe and one of five component names, for
            // example 2030-12-31|Premiums. Any other header containing a pipe is rejected, and
            // headers without one, such as Currency, are skipped.
            var h = Regex.Match(header, @"^(\d{4}-\d{2}-\d{2})\|(Benefits|Premiums|Expenses|ReinsuranceIn|ReinsuranceOut)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!h.Success)
            {
                if (header.Contains('|')) throw new InvalidDataException("Unsupported dated cashflow header: " + header);
                continue;
            }

            var date = h.Groups[1].Value;
            // The regex checks only the digit shape, so 2030-02-30 passes it and is rejected here.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                throw new InvalidDataException("Invalid payment date in LiabilityCashflows header: " + header);

            var type = h.Groups[2].Value;
            // Premiums and ReinsuranceIn get sign -1, while Benefits, Expenses and ReinsuranceOut
            // get +1. The comparison ignores case because the regex does.
            var inflowOnPremiums = type.Equals("Premiums", StringComparison.OrdinalIgnoreCase)
                                   || type.Equals("ReinsuranceIn", StringComparison.OrdinalIgnoreCase);
            components.Add(new ComponentColumn(column, date, inflowOnPremiums ? -1.0 : 1.0));
        }
        if (components.Count == 0) throw new InvalidDataException("LiabilityCashflows has no dated component columns.");
        // Distinct dates sorted ordinally, which for yyyy-MM-dd is calendar order; those not
        // already headed become new Cashflows columns.
        var dates = components.Select(p => p.Date).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();

        if (!workbook.TryGetWorksheet("Liabilities", out var liabilities))
            throw new InvalidDataException("LiabilityCashflows requires the Liabilities master table.");
        var meta = ReadHeaders(liabilities);
        RequireHeaders(meta, "Liabilities", "Id", "Currency");
        var currencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var generatedValuation = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Row 1 holds the headers, and rows with a blank Id are skipped.
        foreach (var row in liabilities.RowsUsed().Where(r => r.RowNumber() > 1))
        {
            var liabilityId = row.Cell(meta["Id"]).GetString().Trim();
            if (liabilityId.Length == 0) continue;
            // When the optional ValuationCashflowSource column marks a row as generated, its Id
            // goes to generatedValuation instead of currencies. Both sets are checked against each
            // other, so an Id repeated across either kind counts as a duplicate.
            if (meta.TryGetValue("ValuationCashflowSource", out var sourceColumn)
                && CashflowSpecificationTypes.IsGenerated(row.Cell(sourceColumn).GetString().Trim()))
            {
                // Valued on its own terms; it needs no LiabilityCashflows row.
                if (!generatedValuation.Add(liabilityId) || currencies.ContainsKey(liabilityId))
                    throw new InvalidDataException("Liabilities contains duplicate Id " + liabilityId);
                continue;
            }

            if (!currencies.TryAdd(liabilityId, row.Cell(meta["Currency"]).GetString().Trim())
                || generatedValuation.Contains(liabilityId))
                throw new InvalidDataException("Liabilities contains duplicate Id " + liabilityId);
        }

        // seen records every Id that got a schedule. It later drives both the missing-schedule
        // check and the clash check against existing Cashflows rows.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var schedules = new List<LiabilitySchedule>();
        foreach (var row in input.RowsUsed().Where(r => r.RowNumber() > 1))
        {
            var id = row.Cell(src["LiabilityId"]).GetString().Trim();
            if (id.Length == 0) continue;
            if (generatedValuation.Contains(id))
                throw new InvalidDataException("Liability '" + id + "' is valued on its own terms "
                    + "(ValuationCashflowSource Generated) but has a row in LiabilityCashflows: delete the row, or "
                    + "set ValuationCashflowSource to Explicit schedule.");

            // An Id may appear once, and only if Liabilities listed it. The currency comparison
            // below ignores case, so eur matches EUR.
            if (!seen.Add(id) || !currencies.TryGetValue(id, out var currency))
                throw new InvalidDataException("Duplicate or unknown liability " + id);

            var currencyCell = row.Cell(src["Currency"]);
            if (!currency.Equals(currencyCell.GetString().Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Cashflow currency mismatch for " + id);

            // Missing/blank components contribute 0; formulas must be cached by Excel, not calculated here; each column
            // carries its sign.
            var amounts = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var part in components)
            {
                var c = row.Cell(part.Column);
                var value = c.Value;
                if (value.IsError) throw new InvalidDataException($"LiabilityCashflows!{c.Address}: recalculate and save the formula in Excel.");
                // Only zero-length text counts as blank.
                if (value.IsBlank || (value.IsText && value.GetText().Length == 0)) continue;
                // NaN and infinities are refused.
                if (!c.TryGetValue(out double amount) || !double.IsFinite(amount))
                    throw new InvalidDataException($"Invalid cashflow for {id} at LiabilityCashflows!{c.Address}.");
                // Components on the same date net into one amount. Benefits 100 and Premiums 30 on
                // 2030-12-31 give 100 + (-1)(30) = 70.
                var total = amounts.GetValueOrDefault(part.Date) + part.Sign * amount;
                // Two finite amounts near double.MaxValue can sum to infinity, hence this second
                // finiteness check.
                if (!double.IsFinite(total))
                    throw new InvalidDataException($"Cashflow total is not finite for {id} on {part.Date}.");
                amounts[part.Date] = total;
            }
            // A row whose component cells are all blank is an error rather than an empty schedule;
            // explicit zeros still count as cashflows.
            if (amounts.Count == 0) throw new InvalidDataException("No cashflows for " + id);
            schedules.Add(new LiabilitySchedule(id, amounts));
        }
        // A Generated valuation liability needs no LiabilityCashflows row; any other missing schedule is an error.
        var unscheduled = currencies.Keys.Where(id => !seen.Contains(id)).ToArray();
        // The message lists at most eight missing Ids.
        if (unscheduled.Length > 0)
            throw new InvalidDataException("Every liability needs a LiabilityCashflows row. Missing: "
                                           + string.Join(", ", unscheduled.Take(8)));

        var target = workbook.TryGetWorksheet("Cashflows", out var existing)
            ? existing : null;
        var targetHeaders = target is null
            ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            : ReadHeaders(target);
        // nextRow is the last used row, or 1 when the sheet is absent or empty. Schedules are
        // written from nextRow+1 onward, after any existing data.
        var nextRow = Math.Max(1, target?.LastRowUsed()?.RowNumber() ?? 1);
        // target non-null: nextRow==1 means no data rows, so there is nothing to check.
        if (target is not null && nextRow > 1)
        {
            // An existing sheet with data must already hold the key columns and at least one tenor
            // or date header that ExcelWorkbookService.TryParseCashflowHeader accepts.
            RequireHeaders(targetHeaders, "Cashflows", "OwnerType", "OwnerId", "Scenario");
            if (!targetHeaders.Keys.Any(h =>
                    ExcelWorkbookService.TryParseCashflowHeader(h, out _, out _)))
                throw new InvalidDataException(
                    "Existing Cashflows must use horizontal tenor/date columns (for example 1Y or "
                    + "yyyy-MM-dd); no records were overwritten.");
            foreach (var row in target.RowsUsed().Where(r => r.RowNumber() > 1))
            {
                var ownerType = row.Cell(targetHeaders["OwnerType"]).GetString().Trim();
                var ownerId = row.Cell(targetHeaders["OwnerId"]).GetString().Trim();
                var scenario = row.Cell(targetHeaders["Scenario"]).GetString().Trim();
                // A Liability row with a blank or Base scenario for an Id merged here would give
                // that liability two Base schedules. Rows for other scenarios may coexist.
                if (ownerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                    && seen.Contains(ownerId)
                    && (scenario.Length == 0 || scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(
                        "Liability '" + ownerId + "' has a Base schedule in both Cashflows and LiabilityCashflows. "
                        + "Keep its Base schedule in one place only; no records were overwritten.");
            }
        }
        // The headers to append are the five metadata names plus any dates not already present.
        // KeyRateBucket and Note get a header but no value in the merged rows.
        var missingHeaders = CashflowMetadataHeaders.Concat(dates).Where(h => !targetHeaders.ContainsKey(h)).ToArray();
        var lastColumn = target?.LastColumnUsed()?.ColumnNumber() ?? 0;
        // 16384 columns and 1048576 rows are Excel's sheet limits. The check uses the counts
        // before anything is written.
        if (lastColumn + missingHeaders.Length > 16384 || nextRow + schedules.Count > 1048576)
            throw new InvalidDataException("The combined Cashflows matrix exceeds Excel's row or column limit; no records were overwritten.");
        // The sheet is created only after every check. All headers are then missing, so they start
        // at column 1.
        target ??= workbook.Worksheets.Add("Cashflows");
        foreach (var header in missingHeaders)
        {
            // lastColumn counts from the sheet's last used column, so new headers go to its right.
            targetHeaders.Add(header, ++lastColumn);
            target.Cell(1, lastColumn).Value = header;
        }

        foreach (var schedule in schedules)
        {
            var row = ++nextRow;
            target.Cell(row, targetHeaders["OwnerType"]).Value = "Liability";
            target.Cell(row, targetHeaders["OwnerId"]).Value = schedule.Id;
            target.Cell(row, targetHeaders["Scenario"]).Value = "Base";
            // Each amount lands in the column of its date, and dates a liability lacks stay blank
            // in its row.
            foreach (var (date, amount) in schedule.Amounts) target.Cell(row, targetHeaders[date]).Value = amount;
        }

    }

    /// <summary>
    /// Maps the trimmed, non-empty header text in row 1 to its column number, ignoring case. Two
    /// headers that differ only in case or surrounding spaces are duplicates and throw.
    /// </summary>
    private static Dictionary<string, int> ReadHeaders(IXLWorksheet sheet)
    {
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in sheet.Row(1).CellsUsed())
        {
            var name = cell.GetString().Trim();
            if (name.Length > 0 && !headers.TryAdd(name, cell.Address.ColumnNumber))
                throw new InvalidDataException($"{sheet.Name} contains duplicate header '{name}' at {cell.Address}.");
        }
        return headers;
    }

    /// <summary>Rejects a source missing required columns.</summary>
    private static void RequireHeaders(Dictionary<string, int> headers, string sheet, params string[] required)
    {
        // All missing names are reported together in one exception.
        var missing = required.Where(h => !headers.ContainsKey(h)).ToArray();
        if (missing.Length > 0) throw new InvalidDataException($"{sheet} needs column(s): " + string.Join(", ", missing) + ".");
    }

    /// <summary>
    /// Key columns written on every merged row, plus optional columns added to a new or existing
    /// Cashflows header row.
    /// </summary>
    private static readonly string[] CashflowMetadataHeaders =
    [
        "OwnerType", "OwnerId", "Scenario", "KeyRateBucket",
        "Note"
    ];

    /// <summary>Renames the legacy RatingAgency header to Source and adds a Source header to other legacy tables.</summary>
    private static void RestoreLegacyMetadata(XLWorkbook workbook)
    {
        // The rename matches the whole untrimmed header text, ignoring case. It runs before the
        // headers are read, so the Source lookup finds the renamed column.
        if (workbook.TryGetWorksheet("RatingMappings", out var ratingMap))
        {
            foreach (var header in ratingMap.Row(1).CellsUsed())
                if (header.GetString().Equals("RatingAgency", StringComparison.OrdinalIgnoreCase))
                    header.Value = "Source";
            var ratingMetadata = ReadHeaders(ratingMap);
            // Rejects rows with a Rating but no Source value.
            RequireHeaders(ratingMetadata, "RatingMappings",
                "Source", "Rating", "CQS");
            // Rows whose Rating cell is empty are exempt from the Source check.
            foreach (var row in ratingMap.RowsUsed().Where(r => r.RowNumber() > 1))
                if (!row.Cell(ratingMetadata["Rating"]).IsEmpty()
                    && string.IsNullOrWhiteSpace(row.Cell(ratingMetadata["Source"]).GetString()))
                    throw new InvalidDataException(
                        $"RatingMappings row {row.RowNumber()} has no RatingAgency value. "
                        + "Restore the original agency key; it is not a source note.");
        }

        // Other tables without a Table marker get a Source header column when they lack one.
        foreach (var sheet in workbook.Worksheets.ToArray())
        {
            // Sheets handled by name elsewhere in this adapter, together with BMA, SBA and
            // SBAHedges, are skipped.
            if (sheet.Name is "BMA" or "SBA"
                or "LiabilityCashflows"
                or "SBAHedges" or "Cashflows"
                or "RatingMappings") continue;
            // The first used row serves as the header row and need not be row 1. A sheet with no
            // used cells gives 0 and is skipped.
            var firstRow = sheet.FirstRowUsed()?.RowNumber() ?? 0;
            // A sheet whose first used row reads Table in column A is left alone.
            if (firstRow == 0 || sheet.Cell(firstRow, 1).GetString().Trim().Equals("Table", StringComparison.OrdinalIgnoreCase)) continue;

            var headers = sheet.Row(firstRow).CellsUsed().Select(c => c.GetString().Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Source goes after the sheet's last used column, measured over the whole sheet rather
            // than the header row alone.
            if (!headers.Contains("Source"))
                sheet.Cell(firstRow, (sheet.LastColumnUsed()?.ColumnNumber() ?? 0) + 1).Value = "Source";
        }
    }

    /// <summary>One committed dated component. Positive Premiums/reinsurance-in cashflows are inflows.</summary>
    private sealed record ComponentColumn(int Column, string Date, double Sign);

    /// <summary>
    /// Holds one liability's net amount per date string. Only dates with at least one non-blank
    /// component appear.
    /// </summary>
    private sealed record LiabilitySchedule(string Id, Dictionary<string, double> Amounts);
}
