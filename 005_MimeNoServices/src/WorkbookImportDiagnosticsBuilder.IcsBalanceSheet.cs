/*
 * Runs read-only checks over worksheets of a ClosedXML workbook and records findings, each with a
 * severity, sheet, row range, message and suggested action, in a shared WorkbookImportDiagnostics
 * object. Each sheet check follows the same path: resolve column positions from the header row,
 * report missing columns and stop, then scan the rows below, sort them into keyed, ignored or
 * faulty rows, and emit grouped issues. Besides issues, the checks write counts back: a setCount
 * callback, DerivativeCount, and IgnoredRowCount, which is added to rather than overwritten.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MimeNo.Services;

/// <summary>
/// Read-only acceptance checks for schema 2.0 workbook import. It performs no imports,
/// projections or business calculations and leaves the workbook file untouched.
/// </summary>
internal static partial class WorkbookImportDiagnosticsBuilder
{
    /// <summary>
    /// Scans every populated row under the header and files its row number into one list per
    /// problem. Each non-empty list then becomes a single issue, and duplicate Scope keys are
    /// reported last. A row with a blank Scope is recorded and gets no further checks.
    /// </summary>
    private static void CheckIcsBalanceSheetInputSheet(IXLWorksheet worksheet,
        WorkbookImportDiagnostics diagnostics)
    {
        string[] requiredHeaders = ["MavAssets", "CurrentEstimate", "OtherLiabilities"];
        // The required set is the Scope header, the three amounts, then the completeness and
        // source headers. TryGetIcsHeaders can still waive any of these that the input contract
        // marks optional for this sheet.
        var required = ScopeHeader.Concat(requiredHeaders).Concat(CompleteSourceNoteHeaders).ToArray();
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow)) return;

        var blankScope = new List<int>();
        var invalidAmount = new List<int>();
        var invalidComplete = new List<int>();
        var falseComplete = new List<int>();
        var blankSource = new List<int>();
        var scopeKeys = new List<(int Row, string Key)>();
        // The header row is fixed at row 1 by TryGetIcsHeaders.
        foreach (IXLRow row in worksheet.RowsUsed().Where(r => r.RowNumber() > headerRow))
        {
            // Rows with text only in unheaded columns count as empty and are skipped silently.
            if (!IcsRowHasAnyValue(row, headers)) continue;
            string scope = row.Cell(headers["Scope"]).GetString().Trim();
            if (string.IsNullOrWhiteSpace(scope))
            {
                blankScope.Add(row.RowNumber());
                continue;
            }
            scopeKeys.Add((row.RowNumber(), scope));

            bool useCalculated = headers.TryGetValue("UseCalculatedValues", out int calculatedCol) &&
                TryReadWorkbookBoolean(row.Cell(calculatedCol), out bool calculated) && calculated;
            // A row is listed once even when several amounts fail. A blank amount fails because
            // TryReadFiniteNumber rejects empty cells instead of reading zero.
            if (requiredHeaders.Any(h => !TryReadFiniteNumber(row.Cell(headers[h]), out _)))
                invalidAmount.Add(row.RowNumber());

            // Unreadable values are errors, while a readable FALSE is only a warning.
            if (!TryReadWorkbookBoolean(row.Cell(headers["IsComplete"]), out bool complete))
                invalidComplete.Add(row.RowNumber());
            else if (!complete)
                falseComplete.Add(row.RowNumber());

            if (string.IsNullOrWhiteSpace(IcsText(row, headers, "Source"))) blankSource.Add(row.RowNumber());
        }

        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSBalanceSheetInputs", blankScope,
            "A populated ICS balance-sheet row has no Scope key.",
            "Enter Scope or clear the entire unused row.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSBalanceSheetInputs", invalidAmount,
            "MavAssets, CurrentEstimate and OtherLiabilities must each be a finite non-negative number.",
            "Enter all three balance-sheet amounts; blank is not treated as zero.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSBalanceSheetInputs", invalidComplete,
            "IsComplete must be TRUE or FALSE.",
            "Enter TRUE or FALSE to state whether the scope is complete.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSBalanceSheetInputs", falseComplete,
            "IsComplete is FALSE.",
            "Complete every balance-sheet scope and set IsComplete to TRUE; the effective ICS capital ratio needs it.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSBalanceSheetInputs", blankSource,
            "The balance-sheet Source is blank.",
            "Enter the Source; otherwise the effective ICS capital ratio is not shown.");
        // Blank scopes never reach scopeKeys, so they cannot show up as duplicates.
        AddIcsDuplicateKeys(diagnostics, "ICSBalanceSheetInputs", scopeKeys);
    }

    /// <summary>
    /// Maps each non-blank header text in row 1, trimmed and matched case-insensitively, to its
    /// column number. When a header name repeats, the first cell in the group wins. headers is
    /// assigned even when the method returns false.
    /// </summary>
    private static bool TryGetIcsHeaders(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics,
        IReadOnlyList<string> required, out Dictionary<string, int> headers, out int headerRow)
    {
        headerRow = 1;
        Dictionary<string, int> resolvedHeaders = worksheet.Row(headerRow).CellsUsed()
            .Where(cell => !string.IsNullOrWhiteSpace(cell.GetString()))
            .GroupBy(cell => cell.GetString().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        // A name counts as missing only if the contract does not mark it optional for this
        // worksheet name.
        var missing = required.Where(x =>
            !WorkbookInputContract.IsOptional(worksheet.Name, x) &&
            !resolvedHeaders.ContainsKey(x)).ToList();
        headers = resolvedHeaders;
        if (missing.Count == 0) return true;

        diagnostics.Add(WorkbookIssueSeverity.Error, worksheet.Name, "Headers",
            $"ICS input sheet is missing required column(s): {string.Join(", ", missing)}.",
            "Restore the named required columns.");
        return false;
    }

    /// <summary>
    /// Returns an empty string when the column is not mapped, so an absent Source column reads as
    /// blank.
    /// </summary>
    private static string IcsText(IXLRow row, Dictionary<string, int> headers, string name) =>
        headers.TryGetValue(name, out int column) ? row.Cell(column).GetString() : "";

    private static bool IcsRowHasAnyValue(IXLRow row, IReadOnlyDictionary<string, int> headers) =>
        headers.Values.Any(column => {
            IXLCell cell = row.Cell(column);
            return !cell.IsEmpty() && !string.IsNullOrWhiteSpace(cell.GetString());
        });

    /// <summary>
    /// Tries a typed numeric cell value first, then parses the trimmed text. It tries the invariant
    /// culture with thousands separators disallowed, then the current culture with all styles. For
    /// example, with a culture that uses a comma as the decimal mark, "1,5" fails the invariant
    /// parse and reads as 1.5. Infinite and NaN results are rejected. A blank cell gives 0 and
    /// returns false.
    /// </summary>
    private static bool TryReadFiniteNumber(IXLCell cell, out double value)
    {
        if (cell.IsEmpty() || string.IsNullOrWhiteSpace(cell.GetString())) { value = 0; return false; }
        if (cell.TryGetValue(out value) && double.IsFinite(value)) return true;
        string text = cell.GetString().Trim();
        return (double.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ||
                       double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value)) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// A blank cell returns false. Otherwise a typed boolean is used, and the cell text falls back
    /// to TryParseWorkbookBoolean.
    /// </summary>
    private static bool TryReadWorkbookBoolean(IXLCell cell, out bool value)
    {
        if (cell.IsEmpty() || string.IsNullOrWhiteSpace(cell.GetString())) { value = false; return false; }
        if (cell.TryGetValue(out value)) return true;
        return TryParseWorkbookBoolean(cell.GetString(), out value);
    }

    /// <summary>
    /// Groups keys case-insensitively and adds one error per repeated key, listing all its rows. At
    /// most 20 such groups are reported.
    /// </summary>
    private static void AddIcsDuplicateKeys(WorkbookImportDiagnostics diagnostics, string sheet,
        IReadOnlyList<(int Row, string Key)> keys)
    {
        foreach (var group in keys.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                               .Where(x => x.Count() > 1).Take(20))
            diagnostics.Add(WorkbookIssueSeverity.Error, sheet, CompactRows(group.Select(x => x.Row)),
                $"Duplicate ICS key '{group.Key}' occurs {group.Count()} times.",
                "Keep one row for each ICS key.");
    }

    /// <summary>
    /// An empty row list adds nothing. Otherwise the message is prefixed with the row count.
    /// </summary>
    private static void AddIcsRowsIssue(WorkbookImportDiagnostics diagnostics, WorkbookIssueSeverity severity,
        string sheet, List<int> rows, string message, string action)
    {
        if (rows.Count == 0) return;
        diagnostics.Add(severity, sheet, CompactRows(rows), $"{rows.Count} row{Plural(rows.Count)}: {message}", action);
    }

    /// <summary>
    /// Generated compact and legacy classic workbooks do not contain the
    /// guided-sheet markers. Report that this is compatibility, not a validation
    /// error—compact inputs remain a first-class schema-2.0 import format.
    /// </summary>
    private static void CheckGuidedLayout(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        // Compact workbooks get no layout note at all.
        if (CompactWorkbookLayout.IsCompact(workbook)) return;
        // A workbook counts as guided only when both marker sheets exist and a layout version was
        // recorded. Anything else gets the information note.
        if (workbook.TryGetWorksheet("Start Here", out _) && workbook.TryGetWorksheet("Checks", out _) &&
            !string.IsNullOrWhiteSpace(diagnostics.LayoutVersion)) return;
        diagnostics.Add(WorkbookIssueSeverity.Information, "Workbook", "Layout",
            "This workbook uses the classic all-tabs layout. The input schema remains supported and can be imported normally.",
            "Continue with the import. Use a guided Start Here / Checks template only if you prefer the simplified workbook navigation.");
    }

    /// <summary>
    /// Checks one keyed sheet and always reports a record count through setCount, including 0 on
    /// both early exits. Missing sheets and missing columns end the check before any row is read.
    /// </summary>
    private static void AddSimpleKeySheetDiagnostics(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics,
        string sheetName, IReadOnlyList<string> keyColumns, IReadOnlyList<string> requiredColumns,
        Action<int> setCount, bool optional = false, string? alias = null)
    {
        if (!TryResolveWorksheet(workbook, sheetName, alias, out IXLWorksheet? worksheet))
        {
            // No error is added here for optional sheets or for names listed in RequiredSheets.
            if (!optional && !RequiredSheets.Contains(sheetName, StringComparer.OrdinalIgnoreCase))
                diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "", "Required worksheet is missing.",
                    "Restore the worksheet from a current input template.");
            setCount(0);
            return;
        }

        var headers = HeaderMap(worksheet!, keyColumns, out int headerRowNumber);
        // Columns that are both key and required are only checked once.
        var missing = keyColumns.Concat(requiredColumns).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => !headers.ContainsKey(x)).ToList();
        if (missing.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Error, worksheet!.Name, "Header row",
                "Missing required column(s): " + string.Join(", ", missing) + ".",
                "Restore the exact current header names; extra columns are allowed, renamed required columns are not.");
            setCount(0);
            return;
        }

        var keyedRows = new List<(int Row, string Key, IXLRow RowRef)>();
        var ignoredRows = new List<int>();
        foreach (IXLRow row in worksheet!.RowsUsed().Where(r => r.RowNumber() > headerRowNumber))
        {
            // Key parts are trimmed and joined with " | ". For example, parts "A" and "1" give "A
            // | 1". A row is keyed if any single part is non-blank.
            string[] keys = keyColumns.Select(column => row.Cell(headers[column]).GetString().Trim()).ToArray();
            bool hasKey = keys.Any(x => x.Length > 0);
            // Unlike the ICS check, this looks at every used cell in the row, not only the mapped
            // columns.
            bool nonEmpty = row.CellsUsed().Any(cell => !string.IsNullOrWhiteSpace(cell.GetString()));
            if (!hasKey)
            {
                // Unkeyed rows with content are ignored silently when IsExplicitInactiveExampleRow
                // accepts them. Otherwise they are listed for the warning.
                if (nonEmpty && !IsExplicitInactiveExampleRow(row)) ignoredRows.Add(row.RowNumber());
                continue;
            }
            keyedRows.Add((row.RowNumber(), string.Join(" | ", keys), row));
        }

        // The count includes duplicate keyed rows.
        setCount(keyedRows.Count);
        diagnostics.IgnoredRowCount += ignoredRows.Count;
        if (ignoredRows.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, worksheet.Name, CompactRows(ignoredRows),
                $"{ignoredRows.Count} non-empty row{Plural(ignoredRows.Count)} has no primary key and will be ignored by the importer.",
                "Enter " + string.Join(" + ", keyColumns) + " or clear the row.");
        // Duplicates are only warnings here, and at most 20 groups are reported.
        foreach (var group in keyedRows.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Take(20))
            diagnostics.Add(WorkbookIssueSeverity.Warning, worksheet.Name, CompactRows(group.Select(x => x.Row)),
                $"Duplicate key '{group.Key}' occurs {group.Count()} times.",
                "Make each logical record key unique before importing to avoid ambiguous updates and references.");

        foreach (string required in requiredColumns)
        {
            // Only the first 25 blank rows are kept, so with 30 blank rows the message says 25.
            var missingLabels = keyedRows.Where(x => string.IsNullOrWhiteSpace(x.RowRef.Cell(headers[required]).GetString()))
                .Select(x => x.Row).Take(25).ToList();
            if (missingLabels.Count == 0) continue;
            // A blank Name is only informational. Any other blank required field is a warning.
            diagnostics.Add(required == "Name" ? WorkbookIssueSeverity.Information : WorkbookIssueSeverity.Warning,
                worksheet.Name, CompactRows(missingLabels),
                $"Required field '{required}' is blank on {missingLabels.Count} keyed row{Plural(missingLabels.Count)}.",
                "Populate " + required + " for each record that has a primary key.");
        }
    }

    /// <summary>
    /// Counts distinct derivatives and warns about unkeyed rows, duplicate legs and derivatives
    /// without exactly one Leg 1 and one Leg 2 row. A missing sheet sets the count to 0 without an
    /// issue. Missing headers add an error and leave DerivativeCount unchanged.
    /// </summary>
    private static void AddDerivativeDiagnostics(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        if (!workbook.TryGetWorksheet("Derivatives", out IXLWorksheet? sheet))
        {
            diagnostics.DerivativeCount = 0;
            return;
        }
        string[] required = ["DerivativeId", "Name", "Type", "Leg", "Direction", "Currency"];
        var headers = HeaderMap(sheet!, ["DerivativeId"], out int headerRowNumber);
        var missing = required.Where(x => !headers.ContainsKey(x)).ToList();
        if (missing.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Error, "Derivatives", "Header row",
                "Missing required column(s): " + string.Join(", ", missing) + ".",
                "Restore the exact current derivative headers from a current template.");
            return;
        }

        var populated = sheet!.RowsUsed()
            .Where(r => r.RowNumber() > headerRowNumber)
            .Where(r => !string.IsNullOrWhiteSpace(r.Cell(headers["DerivativeId"]).GetString()))
            .ToList();
        // Counts trimmed IDs case-insensitively. For example, rows "D1", "d1 " and "D2" give 2.
        diagnostics.DerivativeCount = populated.Select(r => r.Cell(headers["DerivativeId"]).GetString().Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var ignoredRows = sheet.RowsUsed()
            .Where(r => r.RowNumber() > headerRowNumber)
            .Where(r => string.IsNullOrWhiteSpace(r.Cell(headers["DerivativeId"]).GetString()))
            .Where(r => r.CellsUsed().Any(cell => !string.IsNullOrWhiteSpace(cell.GetString())))
            .Select(r => r.RowNumber()).ToList();
        diagnostics.IgnoredRowCount += ignoredRows.Count;
        if (ignoredRows.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", CompactRows(ignoredRows),
                $"{ignoredRows.Count} non-empty derivative row{Plural(ignoredRows.Count)} has no DerivativeId and will be ignored.",
                "Enter a DerivativeId or clear the row.");
        // The duplicate key is the ID plus the Leg text, compared case-insensitively.
        foreach (var group in populated.GroupBy(r => r.Cell(headers["DerivativeId"]).GetString().Trim() + " | " + r.Cell(headers["Leg"]).GetString().Trim(), StringComparer.OrdinalIgnoreCase)
                                             .Where(g => g.Count() > 1).Take(20))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", CompactRows(group.Select(r => r.RowNumber())),
                $"Duplicate derivative leg key '{group.Key}'.",
                "Keep one row for each DerivativeId + Leg combination.");

        // A complete derivative record contains two logical legs; highlight malformed groups here.
        foreach (var derivative in populated.GroupBy(r => r.Cell(headers["DerivativeId"]).GetString().Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var legs = derivative.Select(r => r.Cell(headers["Leg"]).GetString().Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Legs are compared as text, so "01" does not match "1". Three rows with legs 1, 2 and
            // 2 fail on the count, even though their leg set is {1, 2}.
            if (derivative.Count() != 2 || !legs.SetEquals(["1", "2"]))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", CompactRows(derivative.Select(r => r.RowNumber())),
                    $"Derivative '{derivative.Key}' does not contain exactly one Leg 1 row and one Leg 2 row.",
                    "Use two rows per derivative, with Leg values 1 and 2.");
        }
    }
}
