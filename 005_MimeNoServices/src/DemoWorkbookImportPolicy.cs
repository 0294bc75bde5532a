/*
 * Decides whether a workbook is imported in demo mode and, if so, writes a placeholder source
 * label into empty provenance cells of rows that hold data. Apply reads the Settings mode, checks
 * for existing demo labels and for a template declaration, and picks governed or demo mode from
 * those three signals. In demo mode, Fill labels qualifying ICS sheets first, then FillInline
 * labels the Assets, Liabilities and ICSLifeGroups sheets through their ICS_-prefixed columns. The
 * workbook is changed in place, and the Result reports how many labels were added and which signal
 * enabled demo mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Services;

internal static class DemoWorkbookImportPolicy
{
    internal const string SettingName = "InputGovernanceMode";
    internal const string TemplateTitle = "Bermuda | SBA v1";
    internal const string Layout2TemplateTitle = "Bermuda SBA controls";
    internal const string TemplateDeclaration = "Standalone demonstration valuation. Existing BSCR is not replaced or offset.";

    /// <summary>
    /// Enabled is false only on the governed paths, which always report zero labels; Basis names
    /// the signal that decided the mode.
    /// </summary>
    internal sealed record Result(bool Enabled, int AddedLabels, string Basis);

    internal static Result Apply(XLWorkbook workbook)
    {
        var explicitMode = ReadExplicitMode(workbook);
        var hasExistingDemoLabel = HasExistingDemoLabels(workbook);
        var hasTemplateDeclaration = HasDemoDeclaration(workbook);
        // An explicit Governed setting wins over a template declaration; only existing demo labels
        // make it fail.
        if (explicitMode == "Governed")
        {
            if (hasExistingDemoLabel)
                throw new InvalidDataException("InputGovernanceMode is Governed but some ICS source fields hold the label \"Source not supplied (InputGovernanceMode = Demo)\": enter their sources, or set InputGovernanceMode to Demo.");
            return new Result(false, 0, "Explicit governed input mode");
        }
        // Demo mode starts from any single signal: a Demo setting, a declaration or an existing
        // label.
        if (explicitMode is null && !hasTemplateDeclaration && !hasExistingDemoLabel)
            return new Result(false, 0, "Governed input mode (default)");

        var added = 0;
        foreach (var sheet in workbook.Worksheets.ToArray())
        {
            if (!sheet.Name.StartsWith("ICS", StringComparison.OrdinalIgnoreCase)) continue;
            var firstRow = sheet.FirstRowUsed()?.RowNumber() ?? 0;
            var first = sheet.Cell(1, 1).GetString();
            // Only sheets whose used range starts in row 1 with a plain header row count as
            // tables; sheets opening with a SECTION or Table marker are skipped, as in
            // HasExistingDemoLabels.
            if (firstRow != 1 || first.StartsWith("SECTION", StringComparison.OrdinalIgnoreCase) || first.Equals("Table", StringComparison.OrdinalIgnoreCase)) continue;
            var headers = IcsInlineInputCells.ReadHeaders(sheet, 1);
            if (!KeyHeaders.Any(headers.ContainsKey)) continue;
            // A row is active only when a column other than a provenance or note column has a
            // value, so a row holding just a source or note gets no label.
            added += Fill(sheet, headers, "Source", row => headers
                .Where(h => !IsProvenance(h.Key) && h.Key is not "Note" and not "Notes")
                .Any(h => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(h.Value))))
            );
        }
        added += FillInline(workbook, "Assets", "Id", IcsAssetColumnsWorkbook.Fields);
        added += FillInline(workbook, "Liabilities", "Id", IcsLiabilityColumnsWorkbook.Fields);
        added += FillInline(workbook, "ICSLifeGroups", "GroupId", IcsLiabilityColumnsWorkbook.Fields);
        // Basis priority is Demo setting, then declaration, then labels, so a workbook with both a
        // declaration and labels but no setting reports the declaration.
        return new Result(true, added, explicitMode == "Demo" ? $"Settings / {SettingName} = Demo" : hasTemplateDeclaration ? "Existing BMA demonstration declaration" : "Existing explicit DEMO INPUT source labels");
    }

    private static readonly string[] KeyHeaders = ["Currency", "Module", "Scope", "Name", "ExposureType", "ExposureThreshold", "Region", "ReportingCurrency", "GroupId", "Id", "RecordId"];
    private static readonly HashSet<string> ProvenanceFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "Source", "ICS_Source", "MortgageSource", "ICS_MortgageSource",
    };

    private static string? ReadExplicitMode(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet("Settings", out var settings)) return null;
        // Row 1 is treated as a header; the setting name is matched in column A, trimmed and
        // case-insensitive, and its value is read from column B.
        var rows = settings.RowsUsed().Where(r => r.RowNumber() > 1 && r.Cell(1).GetString().Trim().Equals(SettingName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (rows.Length == 0) return null;
        if (rows.Length > 1) throw new InvalidDataException("Settings: duplicate InputGovernanceMode.");
        // The value is returned in canonical casing, so " demo " becomes "Demo"; any other text,
        // including blank, throws.
        return IcsInlineInputCells.Read(rows[0].Cell(2)).ToString(CultureInfo.InvariantCulture).Trim() switch
        {
            var value when value.Equals("Demo", StringComparison.OrdinalIgnoreCase) => "Demo",
            var value when value.Equals("Governed", StringComparison.OrdinalIgnoreCase) => "Governed",
            _ => throw new InvalidDataException("Settings: InputGovernanceMode must be Demo or Governed."),
        };
    }

    /// <summary>
    /// Both layouts need a LiabilityCashflows sheet and an exact, case-sensitive match after
    /// trimming: the BMA sheet checks A1 and A2, the SBA sheet checks A1 and A3.
    /// </summary>
    internal static bool HasDemoDeclaration(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet("LiabilityCashflows", out _)) return false;
        bool layout1 = workbook.TryGetWorksheet("BMA", out var bma)
            && bma.Cell("A1").GetString().Trim().Equals(TemplateTitle, StringComparison.Ordinal)
            && bma.Cell("A2").GetString().Trim().Equals(TemplateDeclaration, StringComparison.Ordinal);
        bool layout2 = workbook.TryGetWorksheet("SBA", out var sba)
            && sba.Cell("A1").GetString().Trim().Equals(Layout2TemplateTitle, StringComparison.Ordinal)
            && sba.Cell("A3").GetString().Trim().Equals(TemplateDeclaration, StringComparison.Ordinal);
        return layout1 || layout2;
    }

    private static bool HasExistingDemoLabels(XLWorkbook workbook)
    {
        foreach (var sheet in workbook.Worksheets)
        {
            if (!sheet.Name.StartsWith("ICS", StringComparison.OrdinalIgnoreCase)
                && sheet.Name is not "Assets" and not "Liabilities")
                continue;
            var firstRow = sheet.FirstRowUsed()?.RowNumber() ?? 0;
            var first = sheet.Cell(1, 1).GetString();
            if (firstRow != 1 || first.StartsWith("SECTION", StringComparison.OrdinalIgnoreCase) || first.Equals("Table", StringComparison.OrdinalIgnoreCase)) continue;
            var headers = IcsInlineInputCells.ReadHeaders(sheet, 1)
                .Where(h => IsProvenance(h.Key)).ToArray();
            // A sheet counts only if it has a provenance header and some data row below the header
            // holds a value that DemoInputProvenance.IsMarker accepts; the first such sheet ends
            // the scan.
            if (headers.Length == 0 || !sheet.RowsUsed().Where(r => r.RowNumber() > 1)
                .Any(r => headers.Any(h => DemoInputProvenance.IsMarker(IcsInlineInputCells.Read(r.Cell(h.Value)).ToString(CultureInfo.InvariantCulture)))))
                continue;
            return true;
        }
        return false;
    }

    private static bool IsProvenance(string name) => ProvenanceFields.Contains(name);

    private static int FillInline(XLWorkbook workbook, string name, string key, string[] supported)
    {
        if (!workbook.TryGetWorksheet(name, out var sheet)) return 0;
        var headers = IcsInlineInputCells.ReadHeaders(sheet, 1);
        if (!headers.TryGetValue(key, out var id)) return 0;
        // Supported field names, minus source and note fields, are turned into ICS_-prefixed
        // headers and kept only if the sheet has that column; for example, a field F is kept when
        // an "ICS_F" header exists.
        var fields = supported.Where(f => f is not "Source" and not "MortgageSource" and not "Note").Select(f => $"ICS_{f}").Where(headers.ContainsKey).ToArray();
        if (fields.Length == 0) return 0;
        // A row qualifies only when its key cell and at least one ICS_ field hold values.
        var added = Fill(sheet, headers, "ICS_Source", row => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(id))) && fields.Any(f => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(headers[f])))));
        if (name == "Assets")
        {
            var mortgage = fields.Where(f => f.StartsWith("ICS_Mortgage", StringComparison.Ordinal)).ToArray();
            // Assets rows also get an ICS_MortgageSource label, but only when at least one
            // ICS_Mortgage column holds a value.
            added += Fill(sheet, headers, "ICS_MortgageSource", row => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(id))) && fields.Any(f => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(headers[f])))) && mortgage.Any(f => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(headers[f])))));
        }
        return added;
    }

    private static int Fill(IXLWorksheet sheet, Dictionary<string, int> headers, string field, Func<IXLRow, bool> isActive)
    {
        // Active rows are collected before any header is added, and row 1 is excluded as the
        // header.
        var rows = sheet.RowsUsed().Where(r => r.RowNumber() > 1 && isActive(r)).ToArray();
        if (rows.Length == 0) return 0;
        // A missing label column is appended after the last used column and recorded in the shared
        // headers dictionary, so later calls reuse it; if the last used column is 7, the label
        // goes in column 8.
        if (!headers.TryGetValue(field, out var col))
        {
            col = (sheet.LastColumnUsed()?.ColumnNumber() ?? 0) + 1;
            headers[field] = col;
            sheet.Cell(1, col).Value = field;
        }
        var added = 0;
        foreach (var row in rows)
        {
            // Cells that already hold a value, including real sources, are never overwritten and
            // are not counted.
            if (IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(col)))) continue;
            row.Cell(col).Value = $"Source not supplied ({SettingName} = Demo)";
            added++;
        }
        return added;
    }
}
