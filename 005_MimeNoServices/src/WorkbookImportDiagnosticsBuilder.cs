/*
 * Inspects a loaded ClosedXML workbook and collects every import problem it finds into one
 * WorkbookImportDiagnostics object, so a single bad section does not stop the others from being
 * checked. Inspect records sheet counts first. When the runtime build components do not match, it
 * returns with that one error. Otherwise it runs a fixed sequence of sheet, key and column checks,
 * all writing to the same diagnostics object. Many checks call a reader that throws
 * InvalidDataException, and each such exception becomes one Error issue with a remedy text. Issues
 * are sorted before each return, and CheckLiabilityContractBoundaryDates validates a single date
 * column row by row.
 */
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    private const string ExpectedSchemaVersion = "6.0.26";
    private const string ExpectedIcsStandardVersion = "ICS 2024 (adopted)";

    public static WorkbookImportDiagnostics Inspect(XLWorkbook workbook, string sourcePath)
    {
        // Every sheet whose visibility is not Visible counts as hidden, whether Hidden or
        // VeryHidden. For example, five sheets with one of them hidden give WorksheetCount 5 and
        // HiddenWorksheetCount 1.
        var diagnostics = new WorkbookImportDiagnostics
        {
            SourcePath = sourcePath,
            WorksheetCount = workbook.Worksheets.Count,
            HiddenWorksheetCount = workbook.Worksheets.Count(x => x.Visibility != XLWorksheetVisibility.Visible)
        };

        // The build check runs before any sheet is read. On a mismatch the result holds only the
        // counts and this one error, with diagnostics.BuildSummary appended to its message.
        if (!RuntimeBuildIdentity.ComponentsMatch)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Application",
                "Build compatibility",
                "The app's components come from different versions or are incomplete. " + diagnostics.BuildSummary,
                "Close the app and install the complete app into an empty folder, then start SCRCalculator.exe from that folder. Do not mix files from different versions.");
            // The early return sorts too, so both return paths hand back issues in the same sorted
            // state.
            diagnostics.SortIssues();
            return diagnostics;
        }

        // These four checks run before the per-sheet key diagnostics, and each one adds to the
        // shared diagnostics object.
        CheckRequiredSheets(workbook, diagnostics);
        ReadLayoutMetadata(workbook, diagnostics);
        CheckSolvencyIiRegimeValues(workbook, diagnostics);
        CheckGuidedLayout(workbook, diagnostics);

        // Each call passes a sheet name, its key column set, a second column list and a callback
        // that receives a count. Sheets whose count is stored pass a lambda that writes it into
        // diagnostics, and the others pass a no-op.
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Assets", new[] { "Id" },
            new[] { "Name", "AssetClass", "Currency" }, count => diagnostics.AssetCount = count);
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Liabilities", new[] { "Id" },
            new[] { "Name", "LiabilityClass", "Currency" }, count => diagnostics.LiabilityCount = count);
        CheckLiabilityContractBoundaryDates(workbook, diagnostics);
        AddDerivativeDiagnostics(workbook, diagnostics);
        // Optional sheets pass optional: true, and this one also passes an alternative sheet name
        // through alias.
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Securities Financing", new[] { "TransactionId" },
            new[] { "Name", "TransactionType", "Currency" }, count => diagnostics.SecuritiesFinancingCount = count,
            optional: true, alias: "SFTs");
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Other Liabilities", new[] { "Id" },
            new[] { "Name", "Category", "Currency" }, count => diagnostics.OtherLiabilityCount = count,
            optional: true, alias: "OtherLiabilities");
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Funds", new[] { "FundId" },
            new[] { "Name", "Currency" }, count => diagnostics.FundCount = count,
            optional: true);
        // FXRates is keyed by the currency pair, and its second list repeats both key columns plus
        // Rate.
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "FXRates", new[] { "FromCurrency", "ToCurrency" },
            new[] { "FromCurrency", "ToCurrency", "Rate" }, _ => { });
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Curves", new[] { "Regime", "Currency", "CurveType", "Scenario" },
            Array.Empty<string>(), _ => { });
        CheckCurveContract(workbook, diagnostics);
        // The Cashflows key depends on the row 1 headers. If any used header cell equals
        // KeyRateBucket, ignoring case, the bucket becomes a fourth key column; otherwise the key
        // has three columns. cashflowWorksheet is only dereferenced after TryGetWorksheet returned
        // true, and a missing sheet yields the three-column key.
        var cashflowKeys = workbook.TryGetWorksheet("Cashflows", out var cashflowWorksheet)
            && cashflowWorksheet!.Row(1).CellsUsed().Any(c => c.GetString().Equals("KeyRateBucket", StringComparison.OrdinalIgnoreCase))
                ? new[] { "OwnerType", "OwnerId", "Scenario", "KeyRateBucket" }
                : new[] { "OwnerType", "OwnerId", "Scenario" };
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "Cashflows", cashflowKeys,
            Array.Empty<string>(), count => diagnostics.CashflowSeriesCount = count,
            optional: true);
        AddSimpleKeySheetDiagnostics(workbook, diagnostics, "ProjectionScenarios", new[] { "ScenarioId" },
            new[] { "Name" }, _ => { },
            optional: true);
        CheckFxRates(workbook, diagnostics);
        // icsView is declared outside the try so the finally block can dispose it whether
        // CreateImportView or CheckIcsInputSheets throws. If CreateImportView throws, icsView
        // stays null and ?. skips Dispose.
        XLWorkbook? icsView = null;
        try
        {
            icsView = IcsAssetColumnsWorkbook.CreateImportView(workbook);
            // When the view is null, CheckIcsInputSheets receives null in place of the
            // classification sheet.
            CheckIcsInputSheets(workbook, diagnostics, icsView?.Worksheet("ICSAssetClassifications"));
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException is turned into an issue here; any other exception leaves
            // Inspect.
            diagnostics.Add(WorkbookIssueSeverity.Error, "Assets", "ICS columns",
                ex.Message,
                "Correct the named ICS_* field on the shared asset row. Do not maintain a second classification for the same Id.");
        }
        finally
        {
            icsView?.Dispose();
        }
        try
        {
            // The liability view is built only to see whether it throws. The using declaration
            // disposes it as soon as the try block ends.
            using var otherLiabilityMap = IcsLiabilityColumnsWorkbook.CreateImportView(workbook);
        }
        catch (InvalidDataException ex)
        {
            diagnostics.Add(WorkbookIssueSeverity.Error, "Liabilities", "ICS columns",
                ex.Message,
                "Keep ICS assignment fields on the existing liability/HRG row. Id and Currency come from that same row; remove the duplicate mappings of the older layout.");
        }

        // The two sheet/field pairs share one check, and a missing sheet is skipped without an
        // issue. The NaicColumns result is discarded, so only a thrown InvalidDataException has an
        // effect.
        foreach (var (naicSheet, naicFields) in new[]
        {
            ("Assets", ExcelWorkbookService.NaicAssetColumnFields),
            ("Liabilities", ExcelWorkbookService.NaicLiabilityColumnFields)
        })
        {
            if (!workbook.TryGetWorksheet(naicSheet, out var naicWorksheet)) continue;
            try
            {
                ExcelWorkbookService.NaicColumns(IcsInlineInputCells.ReadHeaders(naicWorksheet), naicSheet, naicFields);
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, naicSheet, "NAIC columns",
                    ex.Message,
                    "Rename the column to one of the supported NAIC_ fields (teal headers in the template) or remove it.");
            }
        }

        // All four sheets run through the same prefix checks. Assets and Liabilities take their
        // headers from row 1, while Derivatives and Securities Financing locate the header row by
        // searching for their key column.
        foreach (var sheetName in new[] { "Assets", "Liabilities", "Derivatives", "Securities Financing" })
        {
            if (!workbook.TryGetWorksheet(sheetName, out var canadaWorksheet)) continue;
            int headerRow;
            if (sheetName is "Assets" or "Liabilities")
                headerRow = 1;
            else
            {
                // Scans used rows, where contents, a data type or a comment make a row used. It
                // takes the first row with a cell whose trimmed text equals DerivativeId on
                // Derivatives, or TransactionId otherwise, ignoring case. For example, two title
                // rows followed by the headers in row 3 give headerRow 3. When no row matches, the
                // ?? operator yields 0.
                var keyRow = canadaWorksheet.RowsUsed(XLCellsUsedOptions.Contents
                    | XLCellsUsedOptions.DataType | XLCellsUsedOptions.Comments)
                    .FirstOrDefault(r => r.CellsUsed().Any(c =>
                        c.GetString().Trim().Equals(sheetName == "Derivatives" ? "DerivativeId" : "TransactionId",
                            StringComparison.OrdinalIgnoreCase)))?.RowNumber() ?? 0;
                headerRow = keyRow;
            }
            // A header row of 0 means no key cell was found. The sheet then gets no prefix checks
            // and no issue from this loop.
            if (headerRow == 0)
                continue;
            // Headers are read once per sheet and reused for every prefix check below.
            var canadaHeaders = IcsInlineInputCells.ReadHeaders(canadaWorksheet, headerRow);
            // CanadaFieldsOf can yield several prefix/field pairs. Each pair has its own try, so a
            // bad column under one prefix does not hide errors under another. The issue title
            // trims trailing underscores, so a prefix "X_" gives "X columns".
            foreach (var (prefix, fields) in ExcelWorkbookService.CanadaFieldsOf(sheetName))
            {
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, prefix, fields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, $"{prefix.TrimEnd('_')} columns",
                        ex.Message,
                        $"Rename the column to one of the supported {prefix} fields (see the Column Guide on the {prefix.TrimEnd('_')} tab) or remove it.");
                }
            }
            // This and the prefix checks after it follow one pattern: a per-sheet field list that
            // is skipped when empty, a CanadaColumns call with a fixed prefix, and one Error issue
            // for each failure.
            var crossFields = ExcelWorkbookService.CrossFieldsOf(sheetName);
            if (crossFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "CROSS_", crossFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "CROSS columns",
                        ex.Message,
                        "Rename the column to one of the supported CROSS_ fields (see the Column Guide on the CROSS tab) or remove it.");
                }
            var lagicFields = ExcelWorkbookService.LagicFieldsOf(sheetName);
            if (lagicFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "LAGIC_", lagicFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "LAGIC columns",
                        ex.Message,
                        "Rename the column to one of the supported LAGIC_ fields (see the Column Guide on the LAGIC tab) or remove it.");
                }
            var hkRbcFields = ExcelWorkbookService.HkRbcFieldsOf(sheetName);
            if (hkRbcFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "HKRBC_", hkRbcFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "HKRBC columns",
                        ex.Message,
                        "Rename the column to one of the supported HKRBC_ fields (see the Column Guide on the HKRBC tab) or remove it.");
                }
            var sgRbcFields = ExcelWorkbookService.SgRbcFieldsOf(sheetName);
            if (sgRbcFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "SGRBC_", sgRbcFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "SGRBC columns",
                        ex.Message,
                        "Rename the column to one of the supported SGRBC_ fields (see the Column Guide on the SGRBC tab) or remove it.");
                }
            var sstFields = ExcelWorkbookService.SstFieldsOf(sheetName);
            if (sstFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "SST_", sstFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "SST columns",
                        ex.Message,
                        "Rename the column to one of the supported SST_ fields (see the Column Guide on the SST tab) or remove it.");
                }
            var samFields = ExcelWorkbookService.SamFieldsOf(sheetName);
            if (samFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "SAM_", samFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "SAM columns",
                        ex.Message,
                        "Rename the column to one of the supported SAM_ fields (see the Column Guide on the SAM tab) or remove it.");
                }
            // This check validates the SP_ prefix but reports its title and remedy under the S&P
            // name.
            var sandPFields = ExcelWorkbookService.SandPFieldsOf(sheetName);
            if (sandPFields.Count > 0)
                try
                {
                    ExcelWorkbookService.CanadaColumns(canadaHeaders, sheetName, "SP_", sandPFields);
                }
                catch (InvalidDataException ex)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, sheetName, "S&P columns",
                        ex.Message,
                        "Rename the column to one of the supported SP_ fields (see the Column Guide on the S&P tab) or remove it.");
                }
        }
        // The sheet is accepted under either name. Because || short-circuits, the second lookup
        // runs only when the first fails, and its out argument then supplies the worksheet.
        if (workbook.TryGetWorksheet("Other Liabilities", out var otherLiabilitiesWorksheet)
            || workbook.TryGetWorksheet("OtherLiabilities", out otherLiabilitiesWorksheet))
        {
            // The three checks below each re-read the headers and each catch their own exception,
            // so all three can report on the same sheet.
            try
            {
                ExcelWorkbookService.CanadaColumns(IcsInlineInputCells.ReadHeaders(otherLiabilitiesWorksheet!),
                    "Other Liabilities", "SAM_",
                    MimeNo.Models.SamItemCatalog.OtherLiabilityColumnFields);
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "Other Liabilities", "SAM columns",
                    ex.Message,
                    "Rename the column to SAM_OwnFundsTier (see the Column Guide on the SAM tab) or remove it.");
            }
            try
            {
                ExcelWorkbookService.CanadaColumns(IcsInlineInputCells.ReadHeaders(otherLiabilitiesWorksheet!),
                    "Other Liabilities", "SST_",
                    MimeNo.Models.SstItemCatalog.OtherLiabilityColumnFields);
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "Other Liabilities", "SST columns",
                    ex.Message,
                    "Rename the column to SST_BalanceSheetLine or SST_Treatment (see the Column Guide on the SST tab) or remove it.");
            }
            try
            {
                ExcelWorkbookService.CanadaColumns(IcsInlineInputCells.ReadHeaders(otherLiabilitiesWorksheet!),
                    "Other Liabilities", "SGRBC_",
                    MimeNo.Models.SgRbcItemCatalog.OtherLiabilityColumnFields);
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "Other Liabilities", "SGRBC columns",
                    ex.Message,
                    "Rename the column to SGRBC_Fund (see the Column Guide on the SGRBC tab) or remove it.");
            }
        }
        try
        {
            // Layout problems throw. The rows that are read are discarded; only the exception
            // matters here.
            IcsAssetRatingsWorkbook.ReadRows(workbook);
        }
        catch (InvalidDataException ex)
        {
            diagnostics.Add(WorkbookIssueSeverity.Error, "ICSAssetRatings", "Input layout",
                ex.Message,
                "Correct the named row/field. CDR numeric cells store decimal probabilities; blank confirmations are false.");
        }
        // SharedColumnChecks runs last, after every sheet-specific check has added its issues.
        SharedColumnChecks.Check(workbook, diagnostics);

        // Sorting is done once here, after all checks have added their issues.
        diagnostics.SortIssues();
        return diagnostics;
    }

    /// <summary>
    /// Flags malformed non-blank ContractBoundaryDate cells. A blank date is valid.
    /// </summary>
    internal static void CheckLiabilityContractBoundaryDates(
        XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        // A missing Liabilities sheet or a missing ContractBoundaryDate column adds no issue. This
        // method also does not sort; Inspect sorts after it returns.
        if (!workbook.TryGetWorksheet("Liabilities", out var worksheet))
            return;
        var columns = IcsInlineInputCells.ReadHeaders(worksheet);
        if (!columns.TryGetValue("ContractBoundaryDate", out var column))
            return;

        // Row 1 is treated as the header row. Only rows with contents are visited, so rows that
        // carry formatting alone are skipped; data in rows 2 to 4 gives three checks.
        foreach (var row in worksheet.RowsUsed(XLCellsUsedOptions.Contents).Where(r => r.RowNumber() > 1))
        {
            var cell = row.Cell(column);
            // The try wraps each row separately, so a read failure on one row does not stop the
            // remaining rows from being checked.
            try
            {
                var value = IcsInlineInputCells.Read(cell);
                // Blank values pass. Only a non-blank value that WorkbookDateParser rejects adds
                // an issue, located as, for example, "row 5 / C5" when the column is C.
                if (IcsInlineInputCells.HasValue(value) && !WorkbookDateParser.TryRead(cell, value, out _))
                    diagnostics.Add(
                        WorkbookIssueSeverity.Error,
                        "Liabilities",
                        $"row {row.RowNumber()} / {cell.Address}",
                        "ContractBoundaryDate requires a valid date; the supplied non-blank value is invalid.",
                        "Enter an Excel date, a valid Excel serial, or yyyy-MM-dd. No date is guessed from BEL or the projection term.");
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "Liabilities", $"row {row.RowNumber()} / {cell.Address}", ex.Message,
                    "Recalculate and save the workbook, or supply the intended date.");
            }
        }
    }
}
