/*
 * Reorganises an exported workbook into compact ICS pages. CompactInputs runs three
 * attribute-placement helpers, then renames the Assets and Liabilities masters. Next it appends
 * listed detail sheets as sections under those masters and merges groups of input sheets into the
 * Curves, Valuation and Capital pages. CompactAudit gathers the remaining sheets whose names start
 * with "ICS " into the Audit page. Each step deletes the sheets it copies, and Consolidate throws
 * if its destination already exists, so a workbook can be compacted only once per page.
 */
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Regime-specific ICS page organisation: compact inputs and an audit mirror.</summary>
public static partial class IcsWorkbookLayout
{
    /// <summary>
    /// These names begin with "ICS ", so CompactAudit excludes them by name.
    /// </summary>
    public const string CurvesSheet = "ICS — Curves";
    public const string ValuationSheet = "ICS — Valuation";
    public const string CapitalSheet = "ICS — Capital";
    public const string AuditSheet = "ICS — Audit";

    /// <summary>
    /// The list order is the section order on the destination page. Absent sheets are skipped.
    /// </summary>
    private static readonly string[] ValuationInputs =
    [
        "ICSBalanceSheetInputs",
        "ICSCurrencyStresses",
        "ICSRealEstateScope",
    ];

    private static readonly string[] CapitalInputs =
    [
        "ICSRiskChargeInputs",
        "ICSOperationalRiskInputs",
        "ICSCapitalResources",
        "ICSConcentrationSettings",
        "ICSInsuranceSettings",
        "ICSMarketBases",
        "ICSCatSafeguards",
    ];

    /// <summary>
    /// Detail sheets are appended under a master rather than consolidated into a new page.
    /// </summary>
    private static readonly string[] AssetDetails =
    [
        "ICSConcentrationExposures",
    ];

    private static readonly string[] LiabilityDetails =
    [
        "ICSLifeGroups",
        "ICSLifeProjection",
        "ICSLifeScenarios",
        "ICSNonLifeExposures",
        "ICSCatastropheInputs",
        "ICSInsuranceRecoveries",
    ];

    /// <summary>
    /// AppendDetails finds masters by their new names, so the renames must run before it.
    /// </summary>
    public static void CompactInputs(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);

        // The three placement helpers run before any sheet is renamed or deleted.
        IcsAssetColumnsWorkbook.PlaceExportAttributes(workbook);
        IcsAssetRatingColumnsWorkbook.PlaceExportAttributes(workbook);
        IcsLiabilityColumnsWorkbook.PlaceExportAttributes(workbook);
        PromoteMaster(workbook, "Assets", "Assets & Structures");
        PromoteMaster(workbook, "Liabilities", "Liabilities & Cashflows");
        AppendDetails(workbook, "Assets & Structures", AssetDetails);
        AppendDetails(workbook, "Liabilities & Cashflows", LiabilityDetails);
        Consolidate(workbook, CurvesSheet, ["ICSCurves", "ICSCurveConstruction"]);
        Consolidate(workbook, ValuationSheet, ValuationInputs);
        Consolidate(workbook, CapitalSheet, CapitalInputs);
    }

    public static void CompactAudit(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);

        // Sheets named "ICSxxx", with no space after the prefix, do not match. The names are
        // captured into an array before Consolidate adds or deletes any sheets.
        var details = workbook.Worksheets
            .Where(sheet => sheet.Name.StartsWith("ICS ", StringComparison.OrdinalIgnoreCase)
                && sheet.Name != CurvesSheet && sheet.Name != ValuationSheet
                && sheet.Name != CapitalSheet && sheet.Name != AuditSheet)
            .Select(sheet => sheet.Name)
            .ToArray();
        Consolidate(workbook, AuditSheet, details, isInput: false);
    }

    private static void PromoteMaster(XLWorkbook workbook, string oldName, string newName)
    {
        // With no old master there is nothing to do. When both names exist, the method throws
        // rather than merging two masters.
        if (!workbook.TryGetWorksheet(oldName, out var sheet)) return;
        if (workbook.TryGetWorksheet(newName, out _))
            throw new InvalidOperationException($"Both {oldName} and {newName} masters are present. Keep one physical master.");
        sheet.Name = newName;
    }

    /// <summary>
    /// Appends each detail sheet below the master's own table as a section ("SECTION — name",
    /// then the sheet's header and rows), the form the compact import reads back onto a sheet of
    /// that name, and removes the detail sheet. Missing sheets, or a missing master, are skipped.
    /// </summary>
    private static void AppendDetails(XLWorkbook workbook, string masterName, IEnumerable<string> names)
    {
        if (!workbook.TryGetWorksheet(masterName, out var master)) return;
        foreach (var name in names)
        {
            if (!workbook.TryGetWorksheet(name, out var sheet)) continue;
            // An empty sheet counts as one row and one column, so at least A1 is copied.
            int rows = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 1;
            int columns = sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 1;
            // Two blank rows separate the section from whatever is above it.
            int start = (master.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0) + 3;
            // The sum is widened to long to avoid int overflow. For example, a master ending at
            // row 100 gives a section label at row 103 and copied rows from 104.
            if (start + (long)rows > XLHelper.MaxRowNumber)
                throw new InvalidOperationException($"{masterName} exceeds the Excel worksheet row limit. Export a smaller portfolio scope.");
            master.Cell(start, 1).Value = "SECTION — " + name;
            // The label band spans at least eight columns and is styled but not merged.
            var header = master.Range(start, 1, start, Math.Max(8, columns));
            header.Style.Fill.BackgroundColor = XLColor.FromHtml(RegimePalette.Ics.Tint);
            header.Style.Font.Bold = true;
            sheet.Range(1, 1, rows, columns).CopyTo(master.Cell(start + 1, 1));
            master.Row(start + 1).Style.Font.Bold = true;
            // The detail sheet is deleted only after its range has been copied.
            sheet.Delete();
        }
    }

    /// <summary>
    /// The first pass lays out every section and checks the row limit before anything changes. An
    /// oversized page therefore throws without creating the destination or deleting sources. Names
    /// with no sheet are dropped.
    /// </summary>
    private static void Consolidate(XLWorkbook workbook, string destinationName, IEnumerable<string> names, bool isInput = true)
    {
        var sources = names.Where(name => workbook.TryGetWorksheet(name, out _))
            .Select(name => workbook.Worksheet(name)).ToArray();
        if (sources.Length == 0) return;
        if (workbook.TryGetWorksheet(destinationName, out _))
            throw new InvalidOperationException($"Cannot combine both compact and flat {destinationName} pages. Export into a new workbook.");
        // This equals Excel's maximum row count.
        const int destinationCapacity = 1048576;
        // Index entries fill rows 6 onward, one per source, so sections start after the index.
        // With three sources, the index uses rows 6–8 and the first section starts at 12. Each
        // section is a label row plus its rows, and rows + 3 leaves two blank rows before the
        // next.
        int next = sources.Length + 9;
        var copied = new List<(IXLWorksheet sheet, int start, int rows, int columns)>();
        foreach (var sheet in sources)
        {
            int rows = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 1;
            int columns = sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 1;
            if (next + (long)rows > destinationCapacity)
                throw new InvalidOperationException($"{destinationName} exceeds the Excel worksheet row limit. Export a smaller portfolio scope.");
            copied.Add((sheet, next, rows, columns));
            next += rows + 3;
        }

        var destination = workbook.Worksheets.Add(destinationName);
        destination.Cell("A1").Value = destinationName;
        destination.Range("A1:H1").Merge();
        destination.Range("A1:H1").Style.Fill.BackgroundColor = XLColor.FromHtml("#4B2A6E");
        destination.Range("A1:H1").Style.Font.FontColor = XLColor.White;
        destination.Range("A1:H1").Style.Font.Bold = true;
        destination.Range("A1:H1").Style.Font.FontSize = 17;
        destination.Row(1).Height = 30;
        destination.Cell("A2").Value = isInput
            ? "Active input sections only. Select a section below."
            : "Calculated results, coverage and calibration references. Select a section below. This page holds no inputs.";
        destination.Range("A2:H3").Merge();
        destination.Range("A2:H3").Style.Alignment.WrapText = true;
        destination.Cell("A5").Value = "SECTION INDEX";
        destination.Cell("A5").Style.Font.Bold = true;
        int index = 6;
        foreach (var (sheet, start, rows, columns) in copied)
        {
            // The curves sheet gets a different display name for both its index entry and its
            // section label.
            string display = sheet.Name == "ICSCurves" ? "Curves — ICS" : sheet.Name;
            var link = destination.Cell(index, 1);
            link.Value = display;
            // An internal link to the section's label row. The sheet name is quoted because it
            // contains spaces.
            link.SetHyperlink(new XLHyperlink($"'{destinationName}'!A{start}"));
            destination.Range(index, 1, index, 4).Merge();
            destination.Cell(index, 5).Value = $"Row {start}";
            index++;
            // The copy goes below the label row, which is merged and filled next.
            sheet.Range(1, 1, rows, columns).CopyTo(destination.Cell(start + 1, 1));
            var header = destination.Range(start, 1, start, Math.Max(8, columns));
            header.Merge();
            destination.Cell(start, 1).Value = (isInput ? "SECTION — " : "AUDIT — ") + display;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml(RegimePalette.Ics.Tint);
            header.Style.Font.Bold = true;
            destination.Row(start).Height = 25;
            destination.Row(start + 1).Height = 42;
            destination.Row(start + 1).Style.Alignment.WrapText = true;
        }
        // Later width assignments override earlier ones: columns 1–2 become 28, columns 6–7 become
        // 38, and the rest up to the widest section become 22.
        int width = Math.Max(8, copied.Max(x => x.columns));
        destination.Columns(1, width).Width = 22;
        destination.Columns(1, 2).Width = 28;
        destination.Columns(6, 7).Width = 38;
        // RangeUsed is not null because A1 always holds the title.
        destination.RangeUsed()!.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        // Freezes the title rows and the first two columns.
        destination.SheetView.FreezeRows(3);
        destination.SheetView.FreezeColumns(2);
        // Sources are deleted last, after every copy.
        foreach (var (sheet, _, _, _) in copied) sheet.Delete();
    }
}
