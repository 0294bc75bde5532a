/*
 * Folds the flat NAIC worksheets of a workbook into at most three business pages and can unfold a
 * compact page back into per-section sheets. Compaction copies each known input or result sheet
 * under a merged "SECTION — name" marker row and then deletes the source sheet. It also drops the
 * audit sheets, rejects any other sheet whose name starts with "NAIC ", and reorders the tabs.
 * Expansion reads those marker rows back and writes each section's values into a very hidden sheet
 * of the same name. ExpandedSheets remembers, per workbook instance, which hidden sheets expansion
 * has already written.
 */
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static class NaicWorkbookLayout
{
    internal const string CurrentSheet = "NAIC";
    internal const string ProjectionSheet = "NAIC Projection";
    internal const string ResultsSheet = "NAIC Results";

    /// <summary>
    /// The order here is the order in which sections are appended to the NAIC page.
    /// </summary>
    private static readonly string[] CurrentInputSheets =
    [
        "NAIC Asset Workpapers",
        "NAIC Formula Workpapers",
        "NAIC Capital Workpapers",
        "NAIC P&C Workpapers",
        "NAIC P&C Underwriting",
        "NAIC P&C Capital",
        "NAIC Health Workpapers",
        "NAIC Health Capital",
        "NAIC Statutory BS"
    ];

    /// <summary>
    /// The order here sets the section order and index order on the projection page.
    /// </summary>
    private static readonly string[] ProjectionInputSheets =
    [
        "NAIC Projected Statutory BS",
        "NAIC Projected BS Controls",
        "NAIC Projection Components",
        "NAIC Projection Capital",
        "NAIC Projection Life Capital",
        "NAIC P&C Projection Components",
        "NAIC P&C Projection Capital",
        "NAIC P&C Proj Capital Lines",
        "NAIC P&C Projection Formula",
        "NAIC Health Proj Components",
        "NAIC Health Proj Capital",
        "NAIC Health Proj Cap Lines",
        "NAIC Health Proj Formula"
    ];

    /// <summary>
    /// The order here sets the section order and index order on the results page.
    /// </summary>
    private static readonly string[] BusinessResultSheets =
    [
        "NAIC Summary",
        "NAIC Asset Charges",
        "NAIC Asset Risk",
        "NAIC Formula Results",
        "NAIC Capital Results",
        "NAIC P&C Results",
        "NAIC P&C UW Results",
        "NAIC P&C Capital Results",
        "NAIC Health Results",
        "NAIC Health Capital Results",
        "NAIC Statutory BS Results",
        "NAIC TAC Bridge",
        "NAIC Capital Change Analysis"
    ];

    /// <summary>
    /// These sheets are deleted during compaction and never copied onto any page.
    /// </summary>
    private static readonly string[] DetailedAuditSheets =
    [
        "NAIC Factor Audit",
        "NAIC Asset Audit",
        "NAIC Projection Audit",
        "NAIC Projected BS Audit",
        "NAIC Formula Projection Audit"
    ];

    /// <summary>The input sheets the NAIC pages are laid out into, current and projected.</summary>
    internal static IEnumerable<string> InputSheets => CurrentInputSheets.Concat(ProjectionInputSheets);

    /// <summary>
    /// Only markers whose name is in the matching set are recognised on a page, so a current
    /// section found on the projection page is ignored, and the reverse.
    /// </summary>
    private static readonly HashSet<string> CurrentInputSet = new(
        CurrentInputSheets,
        StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ProjectionInputSet = new(
        ProjectionInputSheets,
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by workbook instance, so each open workbook has its own record and the entry lives
    /// only as long as that workbook object.
    /// </summary>
    private static readonly ConditionalWeakTable<XLWorkbook, HashSet<string>> ExpandedSheets = new();

    /// <summary>
    /// Reports whether either the NAIC or the NAIC Projection page holds at least one recognised
    /// SECTION marker; a page with no markers, or no such page, counts as not compact.
    /// </summary>
    internal static bool IsCompact(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        return ContainsKnownSections(workbook, CurrentSheet, CurrentInputSet)
            || ContainsKnownSections(workbook, ProjectionSheet, ProjectionInputSet);
    }

    /// <summary>
    /// Reuses the same expanded-name set across calls for one workbook, so a hidden sheet this code
    /// already wrote is skipped rather than rewritten on a later call.
    /// </summary>
    internal static void Expand(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var expanded = ExpandedSheets.GetValue(workbook, _ =>
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        ExpandPage(workbook, CurrentSheet, CurrentInputSet, expanded);
        ExpandPage(workbook, ProjectionSheet, ProjectionInputSet, expanded);
    }

    /// <summary>
    /// Defaults to including the projection page, so a projection page carrying the "no future
    /// assumptions" note is created even when no projection input sheet exists.
    /// </summary>
    internal static void CompactBusinessWorkbook(XLWorkbook workbook)
    {
        CompactBusinessWorkbook(workbook, includeProjectionPage: true);
    }

    internal static void CompactBusinessWorkbook(
        XLWorkbook workbook, bool includeProjectionPage)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        // Does nothing when the workbook has no NAIC page and none of the known input, result or
        // audit sheets, so an unrelated workbook gets no NAIC tabs.
        if (!workbook.TryGetWorksheet(CurrentSheet, out var existing)
            && !HasAny(workbook, CurrentInputSheets)
            && !HasAny(workbook, ProjectionInputSheets)
            && !HasAny(workbook, BusinessResultSheets)
            && !HasAny(workbook, DetailedAuditSheets))
        {
            return;
        }

        // The NAIC page is reused if present, and new current sections are appended below whatever
        // it already holds.
        var current = workbook.TryGetWorksheet(CurrentSheet, out existing)
            ? existing!
            : workbook.Worksheets.Add(CurrentSheet);
        AppendSections(workbook, current, CurrentInputSheets);
        // Without the flag, a projection page is still built when any projection input sheet
        // exists, so that data is not left as loose sheets.
        if (includeProjectionPage || HasAny(workbook, ProjectionInputSheets))
            ConsolidatePage(workbook, ProjectionSheet, ProjectionSheet,
            "Future statutory balance-sheet, formula and capital assumptions. Select a section below.",
            ProjectionInputSheets);
        // Always run, so the results page exists afterwards, either copied from result sheets or
        // holding the "no result" note.
        ConsolidatePage(workbook, ResultsSheet, ResultsSheet,
            "Current statutory capital results and available current-to-projected capital analysis.",
            BusinessResultSheets);

        foreach (var name in DetailedAuditSheets)
        {
            if (workbook.TryGetWorksheet(name, out var audit))
                audit.Delete();
        }

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            CurrentSheet,
            ProjectionSheet,
            ResultsSheet
        };
        var hasProjection = workbook.TryGetWorksheet(
            ProjectionSheet, out var projection);
        // By now every known sheet has been moved and deleted, so any remaining "NAIC "-prefixed
        // sheet is one this layout has no place for. The exception leaves the changes already made
        // in place.
        var unmapped = workbook.Worksheets
            .Where(sheet => sheet.Name.StartsWith("NAIC ", StringComparison.OrdinalIgnoreCase)
                && !allowed.Contains(sheet.Name))
            .Select(sheet => sheet.Name)
            .ToArray();
        if (unmapped.Length > 0)
        {
            throw new InvalidOperationException(
                "Unmapped NAIC worksheet(s) cannot be included in the three-page business layout: "
                + string.Join(", ", unmapped) + ".");
        }

        // The results page is certain to exist here because ConsolidatePage either found it or
        // created it.
        var pages = hasProjection
            ? new[] { current, projection!, workbook.Worksheet(ResultsSheet) }
            : new[] { current, workbook.Worksheet(ResultsSheet) };

        current.Visibility = XLWorksheetVisibility.Visible;
        current.TabColor = XLColor.FromHtml("#15626E");
        if (hasProjection)
        {
            projection!.Visibility = XLWorksheetVisibility.Visible;
            projection.TabColor = XLColor.FromHtml("#15626E");
        }

        var results = workbook.Worksheet(ResultsSheet);
        results.Visibility = XLWorksheetVisibility.Visible;
        results.TabColor = XLColor.FromHtml("#15626E");

        // Moves the pages into one block at the position of the NAIC page among the other sheets.
        ArrangeBusinessPages(workbook, pages);
    }

    private static bool HasAny(XLWorkbook workbook, IEnumerable<string> names) =>
        names.Any(name => workbook.TryGetWorksheet(name, out _));

    /// <summary>
    /// A page counts only when it has a marker naming one of the known sections for that page.
    /// </summary>
    private static bool ContainsKnownSections(
        XLWorkbook workbook, string pageName, IReadOnlySet<string> knownSections)
    {
        if (!workbook.TryGetWorksheet(pageName, out var page))
            return false;
        return ReadOuterMarkers(page, knownSections).Count > 0;
    }

    private static void ExpandPage(
        XLWorkbook workbook, string pageName,
        IReadOnlySet<string> knownSections, HashSet<string> expandedSheets)
    {
        if (!workbook.TryGetWorksheet(pageName, out var page))
            return;
        var markers = ReadOuterMarkers(page, knownSections);
        if (markers.Count == 0)
            return;

        // Two markers for the same sheet name would give two sources for one hidden sheet, so that
        // case is refused before any sheet is written.
        var duplicate = markers.GroupBy(marker => marker.SheetName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new InvalidDataException(
                $"{pageName} contains more than one SECTION block for {duplicate.Key}.");

        // Zero when the page has no content; the last section then runs to this row.
        var usedLastRow = page.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        for (var i = 0; i < markers.Count; i++)
        {
            var (markerRow, sheetName) = markers[i];
            var firstData = markerRow + 1;
            // A section ends just above the next marker, or at the last used row for the final
            // section. With markers at rows 10 and 20 and last used row 35, the sections span rows
            // 11–19 and 21–35.
            var nextBoundary = i + 1 < markers.Count ? markers[i + 1].Row - 1 : usedLastRow;
            // Trailing blank rows are trimmed. A result of firstData - 1, for example when two
            // markers are adjacent, marks the section as empty.
            var lastData = LastContentRow(page, firstData, nextBoundary);
            var lastColumn = lastData < firstData ? 0 : LastContentColumn(page, firstData, lastData);
            var hasContent = lastData >= firstData && lastColumn > 0;

            if (workbook.TryGetWorksheet(sheetName, out var existing))
            {
                // A very hidden sheet already written for this workbook is left as it is on later
                // calls.
                if (existing.Visibility == XLWorksheetVisibility.VeryHidden
                    && expandedSheets.Contains(sheetName))
                    continue;
                // A visible or normally hidden sheet with the same name means the flat layout is
                // still present, so the two layouts are not mixed.
                if (existing.Visibility != XLWorksheetVisibility.VeryHidden)
                    throw new InvalidDataException(
                        $"Both compact {pageName} and flat {sheetName} input pages are present. Keep one input layout.");

                // A very hidden sheet not yet recorded is treated as stale: its contents are
                // cleared and replaced by the section's values, or just cleared when the section
                // is empty.
                var existingValues = hasContent
                    ? SnapshotValues(page, firstData, lastData, lastColumn)
                    : [];
                existing.RangeUsed(XLCellsUsedOptions.Contents)?.Clear(
                    XLClearOptions.Contents);
                WriteValues(existingValues, existing, destinationRow: 1);
                expandedSheets.Add(sheetName);
                continue;
            }

            // Empty sections create no sheet.
            if (!hasContent)
                continue;

            var expanded = workbook.Worksheets.Add(sheetName);
            CopyValues(page, firstData, lastData, lastColumn, expanded, destinationRow: 1);
            // The new sheet is very hidden, so it does not appear on the Excel unhide list.
            expanded.Visibility = XLWorksheetVisibility.VeryHidden;
            expandedSheets.Add(sheetName);
        }
    }

    /// <summary>
    /// Column A is trimmed before matching, and the name after the "SECTION — " prefix is trimmed
    /// too, so stray spaces still match. The results are sorted by row, which ExpandPage relies on
    /// to find section boundaries. The prefix must stay identical to the one WriteSectionMarker
    /// writes and AppendSections checks.
    /// </summary>
    private static List<(int Row, string SheetName)> ReadOuterMarkers(
        IXLWorksheet page, IReadOnlySet<string> knownSections) =>
        page.RowsUsed(XLCellsUsedOptions.Contents)
            .Select(row => (Row: row.RowNumber(), Text: row.Cell(1).GetString().Trim()))
            .Where(item => item.Text.StartsWith("SECTION — ", StringComparison.OrdinalIgnoreCase))
            .Select(item => (item.Row, SheetName: item.Text["SECTION — ".Length..].Trim()))
            .Where(item => knownSections.Contains(item.SheetName))
            .OrderBy(item => item.Row)
            .ToList();

    private static void AppendSections(
        XLWorkbook workbook, IXLWorksheet destination, IEnumerable<string> sectionNames)
    {
        var sources = sectionNames
            .Where(name => workbook.TryGetWorksheet(name, out _))
            .Select(name => workbook.Worksheet(name))
            .ToArray();
        if (sources.Length == 0)
            return;

        // The first marker goes three rows below existing content, or at row 3 on an empty page.
        var nextMarkerRow = (destination.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0) + 3;
        foreach (var source in sources)
        {
            // Appending a sheet whose section is already on the page would leave two markers with
            // one name, which ExpandPage refuses later, so it is rejected here.
            if (destination.RowsUsed(XLCellsUsedOptions.Contents)
                .Any(existing => existing.Cell(1).GetString().Trim().Equals(
                    "SECTION — " + source.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"Duplicate {source.Name} section on {destination.Name}.");
            }

            var (sourceRows, sourceColumns) = UsedExtent(source);
            EnsureRowCapacity(destination.Name, nextMarkerRow, sourceRows);
            WriteSectionMarker(destination, nextMarkerRow, sourceColumns, source.Name);
            CopySnapshot(source, destination, nextMarkerRow + 1, sourceRows, sourceColumns);
            ApplySourceWidths(source, destination, sourceColumns);
            // Each section takes its marker row, its data rows and two blank rows. A 40-row source
            // at marker 3 fills rows 4–43, and the next marker is at 46.
            nextMarkerRow += sourceRows + 3;
        }

        destination.SheetView.FreezeRows(2);
        destination.SheetView.FreezeColumns(2);
        // Sources are deleted only after every copy, so a failure part way leaves every source
        // sheet in place.
        foreach (var source in sources)
            source.Delete();
    }

    private static void ConsolidatePage(
        XLWorkbook workbook, string destinationName, string title,
        string description, IEnumerable<string> sectionNames)
    {
        var sources = sectionNames
            .Where(name => workbook.TryGetWorksheet(name, out _))
            .Select(name => workbook.Worksheet(name))
            .ToArray();
        // An existing page plus loose source sheets cannot be merged, because the page layout has
        // no room for appending. An existing page alone is kept and only made visible.
        if (workbook.TryGetWorksheet(destinationName, out var existingDestination))
        {
            if (sources.Length > 0)
                throw new InvalidOperationException(
                    $"Cannot combine both compact and flat {destinationName} pages. " +
                    "Export into a new workbook.");
            existingDestination.Visibility = XLWorksheetVisibility.Visible;
            return;
        }

        var destination = workbook.Worksheets.Add(destinationName);
        WritePageHeading(destination, title, description);

        if (sources.Length == 0)
        {
            destination.Cell("A5").Value = destinationName == ResultsSheet
                ? "No calculated NAIC result is available in this workbook."
                : "No future NAIC assumptions are populated in this workbook.";
            destination.Range("A5:H5").Merge();
            destination.Range("A5:H5").Style.Font.Italic = true;
            destination.Range("A5:H5").Style.Font.FontColor = XLColor.FromHtml("#595959");
            return;
        }

        destination.Cell("A5").Value = "SECTION INDEX";
        destination.Cell("A5").Style.Font.Bold = true;
        // Rows 6 onward hold one index line per source, so the first marker comes two rows after
        // the index ends. With 3 sources the index uses rows 6–8 and the first marker is row 11.
        var nextMarkerRow = sources.Length + 8;
        var indexRow = 6;
        foreach (var source in sources)
        {
            var (sourceRows, sourceColumns) = UsedExtent(source);
            // Checked before any cell of this section is written, so an oversize section throws
            // before it is partly copied.
            EnsureRowCapacity(destinationName, nextMarkerRow, sourceRows);
            destination.Cell(indexRow, 1).Value = source.Name;
            // The link targets the marker cell of the section, and column E repeats that row
            // number as text.
            destination.Cell(indexRow, 1).SetHyperlink(
                new XLHyperlink($"'{destinationName}'!A{nextMarkerRow}"));
            destination.Range(indexRow, 1, indexRow, 4).Merge();
            destination.Cell(indexRow, 5).Value = $"Row {nextMarkerRow}";
            indexRow++;

            WriteSectionMarker(destination, nextMarkerRow, sourceColumns, source.Name);
            CopySnapshot(source, destination, nextMarkerRow + 1, sourceRows, sourceColumns);
            ApplySourceWidths(source, destination, sourceColumns);
            nextMarkerRow += sourceRows + 3;
        }

        // RangeUsed is not null here because the heading was already written.
        destination.RangeUsed()!.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        destination.SheetView.FreezeRows(3);
        destination.SheetView.FreezeColumns(2);
        foreach (var source in sources)
            source.Delete();
    }

    /// <summary>
    /// Fills rows 1–3 across columns A–H with the title and a wrapped description, which is why
    /// consolidated pages freeze three rows and put their first content in row 5.
    /// </summary>
    private static void WritePageHeading(
        IXLWorksheet sheet, string title, string description)
    {
        sheet.Cell("A1").Value = title;
        sheet.Range("A1:H1").Merge();
        sheet.Range("A1:H1").Style.Fill.BackgroundColor =
            XLColor.FromHtml("#15626E");
        sheet.Range("A1:H1").Style.Font.FontColor = XLColor.White;
        sheet.Range("A1:H1").Style.Font.Bold = true;
        sheet.Range("A1:H1").Style.Font.FontSize = 16;
        sheet.Row(1).Height = 28;
        sheet.Cell("A2").Value = description;
        sheet.Range("A2:H3").Merge();
        sheet.Range("A2:H3").Style.Alignment.WrapText = true;
        sheet.Range("A2:H3").Style.Font.FontColor = XLColor.FromHtml("#404040");
    }

    private static void WriteSectionMarker(
        IXLWorksheet destination, int row, int sourceColumns, string sourceName)
    {
        // The marker spans at least eight columns, or the full source width when that is wider.
        var markerColumns = Math.Max(8, sourceColumns);
        var marker = destination.Range(row, 1, row, markerColumns);
        marker.Merge();
        destination.Cell(row, 1).Value = "SECTION — " + sourceName;
        marker.Style.Fill.BackgroundColor = XLColor.FromHtml(MimeNo.Models.RegimePalette.Naic.Tint);
        marker.Style.Font.Bold = true;
        marker.Style.Font.FontColor = XLColor.FromHtml("#1F1F1F");
        destination.Row(row).Height = 24;
    }

    private static void CopySnapshot(
        IXLWorksheet source, IXLWorksheet destination, int destinationRow,
        int rows, int columns)
    {
        // The range copy brings cells and formatting. Merges are redone separately, and formulas
        // are then overwritten with their values, so the page holds fixed results that do not
        // depend on the source sheet, which is deleted afterwards.
        source.Range(1, 1, rows, columns).CopyTo(destination.Cell(destinationRow, 1));
        CopyMergedRanges(source, destination, destinationRow, rows, columns);
        foreach (var formulaCell in source
                     .CellsUsed(XLCellsUsedOptions.Contents)
                     .Where(cell => cell.HasFormula))
        {
            // Source row r maps to destination row destinationRow + r - 1; columns keep their
            // numbers.
            destination.Cell(
                destinationRow + formulaCell.Address.RowNumber - 1,
                formulaCell.Address.ColumnNumber).Value = formulaCell.Value;
        }
    }

    /// <summary>
    /// Widths only grow across stacked sections and stay between 10 and 60. A source column of 75
    /// gives 60, and one of 4 gives 10 unless the page column is already wider.
    /// </summary>
    private static void ApplySourceWidths(
        IXLWorksheet source, IXLWorksheet destination, int columns)
    {
        for (var column = 1; column <= columns; column++)
        {
            var preferred = Math.Max(
                destination.Column(column).Width, source.Column(column).Width);
            destination.Column(column).Width = Math.Min(60, Math.Max(10, preferred));
        }
    }

    /// <summary>
    /// Extends the content extent to cover merged ranges, so merged blocks without content are
    /// still copied. An empty sheet yields one row and one column.
    /// </summary>
    private static (int Rows, int Columns) UsedExtent(IXLWorksheet source)
    {
        var rows = source.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 1;
        var columns = source.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 1;
        foreach (var range in source.MergedRanges)
        {
            rows = Math.Max(rows, range.RangeAddress.LastAddress.RowNumber);
            columns = Math.Max(columns, range.RangeAddress.LastAddress.ColumnNumber);
        }
        return (rows, columns);
    }

    private static void CopyMergedRanges(
        IXLWorksheet source, IXLWorksheet destination,
        int destinationRow, int rows, int columns)
    {
        foreach (var range in source.MergedRanges)
        {
            var first = range.RangeAddress.FirstAddress;
            var last = range.RangeAddress.LastAddress;
            // Merges outside the copied extent are skipped, so no merge is created past the copied
            // block.
            if (first.RowNumber < 1 || first.ColumnNumber < 1
                || last.RowNumber > rows || last.ColumnNumber > columns)
                continue;
            destination.Range(
                destinationRow + first.RowNumber - 1, first.ColumnNumber,
                destinationRow + last.RowNumber - 1, last.ColumnNumber).Merge();
        }
    }

    private static void ArrangeBusinessPages(
        XLWorkbook workbook, IReadOnlyList<IXLWorksheet> pages)
    {
        var ordered = workbook.Worksheets.ToList();
        // Counts the non-business sheets that sit before the NAIC page. For the order Model, Data,
        // NAIC Results, NAIC, Notes this gives 2, so the pages are placed after Data and Notes
        // follows them.
        var modelPosition = ordered.TakeWhile(
            sheet => !sheet.Name.Equals(CurrentSheet, StringComparison.OrdinalIgnoreCase))
            .Count(sheet => !IsBusinessPage(sheet));
        var others = ordered.Where(sheet => !IsBusinessPage(sheet)).ToList();
        // Min keeps the insert index within range when no NAIC sheet is found and every sheet is
        // counted.
        others.InsertRange(Math.Min(modelPosition, others.Count), pages);

        // Moving each sheet to position 1 from last to first leaves the workbook in exactly the
        // list order.
        for (var i = others.Count - 1; i >= 0; i--)
            others[i].Position = 1;
    }

    private static void EnsureRowCapacity(
        string sheetName, int markerRow, int sourceRows)
    {
        // The long cast keeps the sum from overflowing int. The last data row is markerRow +
        // sourceRows, so the test is exact.
        if ((long)markerRow + sourceRows > XLHelper.MaxRowNumber)
        {
            throw new InvalidOperationException(
                $"{sheetName} exceeds the Excel worksheet row limit. Export a smaller NAIC scope.");
        }
    }

    /// <summary>
    /// Returns the highest column with content in the rows, or 0 when none has content.
    /// </summary>
    private static int LastContentColumn(IXLWorksheet sheet, int firstRow, int lastRow)
    {
        var column = 0;
        for (var rowNumber = firstRow; rowNumber <= lastRow; rowNumber++)
        {
            foreach (var cell in sheet.Row(rowNumber).CellsUsed(XLCellsUsedOptions.Contents))
                column = Math.Max(column, cell.Address.ColumnNumber);
        }
        return column;
    }

    private static int LastContentRow(IXLWorksheet sheet, int firstRow, int lastRow)
    {
        for (var rowNumber = lastRow; rowNumber >= firstRow; rowNumber--)
        {
            if (sheet.Row(rowNumber).CellsUsed(XLCellsUsedOptions.Contents).Any())
                return rowNumber;
        }
        // firstRow - 1 means no content; callers test lastData < firstData.
        return firstRow - 1;
    }

    private static void CopyValues(
        IXLWorksheet source, int firstRow, int lastRow, int lastColumn,
        IXLWorksheet destination, int destinationRow)
    {
        WriteValues(SnapshotValues(source, firstRow, lastRow, lastColumn),
            destination, destinationRow);
    }

    /// <summary>
    /// Row offsets are relative to firstRow, so the first section row lands on destinationRow when
    /// written back.
    /// </summary>
    private static List<(int RelativeRow, int Column, XLCellValue Value)> SnapshotValues(
        IXLWorksheet source, int firstRow, int lastRow, int lastColumn)
    {
        var values = new List<(int RelativeRow, int Column, XLCellValue Value)>();
        for (var rowNumber = firstRow; rowNumber <= lastRow; rowNumber++)
        {
            for (var column = 1; column <= lastColumn; column++)
            {
                var cell = source.Cell(rowNumber, column);
                // Formula cells are kept even when their cached value is blank; other blank cells
                // are skipped.
                if (!cell.HasFormula && cell.CachedValue.IsBlank)
                    continue;
                values.Add((rowNumber - firstRow, column, cell.Value));
            }
        }
        return values;
    }

    /// <summary>
    /// Cells are assigned values, so the target receives constants and never formulas.
    /// </summary>
    private static void WriteValues(
        IEnumerable<(int RelativeRow, int Column, XLCellValue Value)> values,
        IXLWorksheet destination, int destinationRow)
    {
        foreach (var item in values)
            destination.Cell(destinationRow + item.RelativeRow, item.Column).Value = item.Value;
    }

    /// <summary>
    /// Matching ignores case, in line with the sets and lookups above.
    /// </summary>
    internal static bool IsBusinessPage(IXLWorksheet sheet) =>
        sheet.Name.Equals(CurrentSheet, StringComparison.OrdinalIgnoreCase)
        || sheet.Name.Equals(ProjectionSheet, StringComparison.OrdinalIgnoreCase)
        || sheet.Name.Equals(ResultsSheet, StringComparison.OrdinalIgnoreCase);
}
