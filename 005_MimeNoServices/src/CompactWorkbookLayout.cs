/*
 * Turns a workbook whose tabs hold stacked, marker-delimited sections into flat, very hidden
 * tables, copying values only and recording in WorkbookSourceMap where each copied block came
 * from. Expand walks the known compact tabs in list order. For each tab it copies an optional
 * leading table found by a recognition header, then every marked section, appending to a target
 * sheet that the first contributing section creates with its header row. Tabs whose own name is
 * also a target are renamed aside and deleted after copying, so the new flat sheet can take their
 * name. The two curve sections are skipped there and merged afterwards into one Curves sheet.
 * ExpandToClassic wraps Expand, then freezes formulas, drops the compact tabs and shows the new
 * sheets.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>
/// Expands the compact workbook layout into flat, hidden input tables. Every compact tab holds
/// sections, each started by a one-column marker row ("SECTION — name") followed by a header row.
/// Each section is copied as values only onto its target sheet. The shared market and Solvency II
/// curve sections are rebuilt into a single flat curve-node table.
/// </summary>
internal static class CompactWorkbookLayout
{
    /// <summary>
    /// Compared with the column-1 text after trimming, so a marker cell reads like "SECTION —
    /// Settings — Shared". The text after the prefix, trimmed, is the section name.
    /// </summary>
    internal const string SectionPrefix = "SECTION — ";
    internal const string SharedSettingsSection = "Settings — Shared";
    internal const string SharedMarketStressParametersSection = "Shared Market Stress Parameters";
    internal const string SolvencyIiSettingsSection = "Settings — Solvency II";
    internal const string IcsSettingsSection = "Settings — Insurance Capital Standard";
    internal const string SharedMarketCurvesSection = "Curves — Market";
    internal const string SolvencyIiCurvesSection = "Curves — Solvency II";
    internal const string IcsCurvesSection = "Curves — ICS";

    /// <summary>
    /// Order matters: Expand processes tabs in this order, and FindSection returns the first
    /// matching section in this order.
    /// </summary>
    private static readonly string[] CompactSheets =
    [
        "Setup", "Market Data", "Assets & Structures", "Liabilities & Cashflows",
        "Transactions & FX", "Scenarios & Projection", "Solvency II — Curves",
        "Solvency II — Valuation", "Solvency II — Capital", "Solvency II — Calibration", "ICS — Curves",
        "ICS — Valuation", "ICS — Capital", "ICS — Insurance", "ICS — Life Risks",
        "ICS — Catastrophe", "Market", "Assets", "Liabilities", "Trades", "Projection",
        "S2Curves", "S2Val", "S2Cap", "S2Factors", "ICSCurves", "ICSVal", "ICSCap",
        "Solvency II", "ICS"
    ];

    /// <summary>
    /// Maps section names to the sheet their rows are copied onto, so several settings sections
    /// merge into one Settings table. A section not listed here is copied to a sheet named after
    /// the section itself.
    /// </summary>
    private static readonly Dictionary<string, string> FragmentTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Settings — Shared"] = "Settings",
        ["Shared Market Stress Parameters"] = "Settings",
        ["Settings — Solvency II"] = "Settings",
        ["Settings — Insurance Capital Standard"] = "Settings",
        ["ICSJurisdictionSettings"] = "Settings",
        ["ICSRequirementSettings"] = "Settings",
        ["ESRSettings"] = "Settings",
        ["KICSSettings"] = "Settings",
        ["TWICSSettings"] = "Settings",
        ["Curves — ICS"] = "ICSCurves"
    };

    /// <summary>
    /// Maps a physical tab to the sheet that receives the untitled table above its first marker.
    /// The second value is the header text that identifies that table's header row.
    /// </summary>
    private static readonly Dictionary<string, (string Sheet, string RecognitionHeader)> PrimaryTargets =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Assets & Structures"] = ("Assets", "Id"),
            ["Liabilities & Cashflows"] = ("Liabilities", "Id"),
            ["Assets"] = ("Assets", "Id"),
            ["Liabilities"] = ("Liabilities", "Id")
        };

    /// <summary>
    /// True as soon as one listed tab exists and has a used row whose first cell starts with the
    /// section prefix, ignoring case.
    /// </summary>
    internal static bool IsCompact(XLWorkbook workbook) => CompactSheets.Any(name =>
        workbook.TryGetWorksheet(name, out var sheet) &&
        sheet.RowsUsed().Any(row => row.Cell(1).GetString().Trim().StartsWith(SectionPrefix, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Does nothing on a workbook with no compact tab. Otherwise it rebuilds the source map from
    /// scratch, so records from an earlier run never mix with this one.
    /// </summary>
    internal static void Expand(XLWorkbook workbook)
    {
        if (!IsCompact(workbook)) return;
        WorkbookSourceMap.For(workbook).Clear();
        var physicalSheets = CompactSheets
            .Where(n => workbook.TryGetWorksheet(n, out _))
            .Select(n => (Name: n, Sheet: workbook.Worksheet(n)))
            .ToArray();
        foreach (var (name, sheet) in physicalSheets)
        {
            // Tabs without markers are left as they are and contribute nothing.
            var markers = ReadMarkers(sheet);
            if (markers.Count == 0)
                continue;

            // A tab is "primary" when it would receive its own output: it is listed in
            // PrimaryTargets with itself as target (Assets, Liabilities), or one of its sections
            // maps back to its name, as "Curves — ICS" does on the ICSCurves tab.
            var primary = PrimaryTargets.TryGetValue(name, out var target) && target.Sheet == name ||
                markers.Any(marker =>
                {
                    var canonicalTarget = FragmentTargets.TryGetValue(marker.Section, out var fragmentTarget)
                        ? fragmentTarget
                        : marker.Section;
                    return canonicalTarget.Equals(name, StringComparison.OrdinalIgnoreCase);
                });

            if (primary)
            {
                // The rename frees the name, so AppendSection creates a fresh target sheet instead
                // of appending onto the tab being read. The source map still records the physical
                // name, because ExpandSheet is given the name taken before the rename.
                var temporary = "__input_" + name;
                if (workbook.TryGetWorksheet(temporary, out _))
                    throw new InvalidOperationException($"Reserved worksheet name {temporary} is already present.");
                sheet.Name = temporary;
            }

            ExpandSheet(workbook, sheet, name);
            // The renamed tab has served as the source and is removed, leaving the new flat sheet
            // under the original name.
            if (primary) sheet.Delete();
        }
        RebuildSolvencyCurveContract(workbook);
    }

    /// <summary>
    /// Returns false and changes nothing when the workbook has no compact tab.
    /// </summary>
    internal static bool ExpandToClassic(XLWorkbook workbook)
    {
        if (!IsCompact(workbook)) return false;
        // Captured before Expand runs, because primary tabs are renamed and deleted during
        // expansion.
        var compactTabs = CompactSheets.Where(name =>
            workbook.TryGetWorksheet(name, out var sheet) && ReadMarkers(sheet).Count > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The sheet objects present before expansion. Anything not in this set afterwards was
        // created by the expansion.
        var original = workbook.Worksheets.ToHashSet();
        FormulaInputResults.Resolve(workbook);
        SbaDemoWorkbookAdapter.PrepareBeforeCompactExpansion(workbook);
        Expand(workbook);
        AssetListLayout.Normalise(workbook);
        // Formulas on surviving original sheets are frozen to their current values, because the
        // compact tabs they may reference are deleted below. Error results become empty cells
        // rather than stored errors; a formula the library cannot evaluate keeps the result
        // stored in the file.
        foreach (var output in workbook.Worksheets.Where(x => original.Contains(x) && !compactTabs.Contains(x.Name)))
            foreach (var cell in output.CellsUsed().Where(c => c.HasFormula).ToArray())
            {
                var cached = ValueOrCached(cell);
                if (cached.IsError)
                    cell.Clear(XLClearOptions.Contents);
                else
                    cell.Value = cached;
            }
        // Only the original marker-bearing tabs that are still present are deleted here. A newly
        // created sheet with the same name is not in the original set, so it is kept.
        foreach (var sheet in workbook.Worksheets.Where(x => original.Contains(x) && compactTabs.Contains(x.Name)).ToList())
            sheet.Delete();
        // Undoes the VeryHidden state set by AppendSection and RebuildSolvencyCurveContract, so
        // the classic layout shows its tables.
        foreach (var sheet in workbook.Worksheets.Where(x => !original.Contains(x)))
            sheet.Visibility = XLWorksheetVisibility.Visible;
        // The map points at compact tabs that no longer exist, so it is emptied.
        WorkbookSourceMap.For(workbook).Clear();
        return true;
    }

    private static void ExpandSheet(XLWorkbook workbook, IXLWorksheet compact, string physicalName)
    {
        // The markers are read again because the tab may have been renamed. Its rows and content
        // are unchanged.
        var markers = ReadMarkers(compact);
        ExpandPrimaryTable(workbook, compact, markers, physicalName);

        for (var i = 0; i < markers.Count; i++)
        {
            var (markerRow, section) = markers[i];
            var headerRow = markerRow + 1;
            // A section runs to the row before the next marker, or to the sheet's last used row
            // for the final marker. Example: markers on rows 1 and 10 give header row 2 and rows 2
            // to 9.
            var lastRow = i + 1 < markers.Count
                ? markers[i + 1].MarkerRow - 1
                : compact.LastRowUsed()?.RowNumber() ?? headerRow - 1;
            // A header whose first cell is "Table" takes the widest content column across the
            // whole section. Any other header takes its width from the first header block only.
            var lastColumn = compact.Cell(headerRow, 1).GetString().Trim().Equals("Table", StringComparison.OrdinalIgnoreCase)
                ? LastContentColumn(compact, headerRow, lastRow)
                : LastTableHeaderColumn(compact, headerRow);
            if (lastColumn == 0) continue;
            // Drops trailing rows that are empty within the chosen width. A result below the
            // header row means the section has no header at all and is skipped.
            lastRow = LastContentRow(compact, headerRow, lastRow, lastColumn);
            if (lastRow < headerRow) continue;
            if (section.Equals(SharedMarketCurvesSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals(SolvencyIiCurvesSection, StringComparison.OrdinalIgnoreCase))
            {
                // Both curve sections are rebuilt by RebuildSolvencyCurveContract into the flat
                // curve-node table.
                continue;
            }

            var target = FragmentTargets.TryGetValue(section, out var mapped) ? mapped : section;
            AppendSection(workbook, compact, target, headerRow, lastRow, lastColumn, physicalName, section);
        }
    }

    /// <summary>
    /// Only rows with contents are scanned. A marker with a blank name after the prefix is ignored.
    /// The list is sorted by row, because ExpandSheet and FindSection derive each section's end
    /// from the next marker.
    /// </summary>
    private static List<(int MarkerRow, string Section)> ReadMarkers(IXLWorksheet compact) =>
        compact.RowsUsed(XLCellsUsedOptions.Contents)
        .Select(row => (MarkerRow: row.RowNumber(), Text: row.Cell(1).GetString().Trim()))
        .Where(x => x.Text.StartsWith(SectionPrefix, StringComparison.OrdinalIgnoreCase))
        .Select(x => (x.MarkerRow, Section: x.Text[SectionPrefix.Length..].Trim()))
        .Where(x => !string.IsNullOrWhiteSpace(x.Section))
        .OrderBy(x => x.MarkerRow)
        .ToList();

    /// <summary>
    /// Copies the table that sits above the first marker on tabs listed in PrimaryTargets. Its
    /// header row is the first row in that region holding the recognition header in any column.
    /// </summary>
    private static void ExpandPrimaryTable(
        XLWorkbook workbook,
        IXLWorksheet compact,
        List<(int MarkerRow, string Section)> markers,
        string physicalName)
    {
        if (!PrimaryTargets.TryGetValue(physicalName, out var primary))
            return;

        var firstRow = compact.FirstRowUsed()?.RowNumber() ?? 0;
        if (firstRow == 0)
            return;
        // With no markers, the whole used range of the tab is searched.
        var lastRow = markers.Count > 0
            ? markers[0].MarkerRow - 1
            : compact.LastRowUsed()?.RowNumber() ?? firstRow - 1;
        if (lastRow < firstRow)
            return;

        var headerRow = 0;
        for (var row = firstRow; row <= lastRow && headerRow == 0; row++)
        {
            if (compact.Row(row).CellsUsed().Any(cell =>
                cell.GetString().Trim().Equals(primary.RecognitionHeader, StringComparison.OrdinalIgnoreCase)))
                headerRow = row;
        }
        if (headerRow == 0)
            return;

        var lastColumn = LastTableHeaderColumn(compact, headerRow);
        if (lastColumn == 0)
            return;

        lastRow = LastContentRow(compact, headerRow, lastRow, lastColumn);
        if (lastRow < headerRow)
            return;

        // The empty section name marks this block in the source map as the untitled leading table.
        AppendSection(workbook, compact, primary.Sheet, headerRow, lastRow, lastColumn, physicalName, string.Empty);
    }


    /// <summary>
    /// Produces a Curves sheet whose layout is Regime, Currency, CurveType, Scenario, then 1Y to
    /// 150Y in columns 5 to 154, then "Source / note" in column 155. When neither section exists,
    /// any existing Curves sheet is left untouched.
    /// </summary>
    private static void RebuildSolvencyCurveContract(XLWorkbook workbook)
    {
        var shared = FindSection(workbook, SharedMarketCurvesSection);
        var solvencyII = FindSection(workbook, SolvencyIiCurvesSection);
        if (shared is null && solvencyII is null) return;
        if (workbook.TryGetWorksheet("Curves", out var existing)) existing.Delete();
        var output = workbook.Worksheets.Add("Curves");
        output.Cell(1, 1).Value = "Regime";
        output.Cell(1, 2).Value = "Currency";
        output.Cell(1, 3).Value = "CurveType";
        output.Cell(1, 4).Value = "Scenario";
        for (var node = 1; node <= 150; node++) output.Cell(1, 4 + node).Value = $"{node}Y";
        output.Cell(1, 4 + 150 + 1).Value = "Source / note";
        var nextRow = 2;
        var sourceMap = WorkbookSourceMap.For(workbook);
        // Each shared market row is written twice, once tagged UK and once tagged EUPostReform.
        // The Solvency II rows follow and take their regime from their own Regime column.
        if (shared is not null)
            foreach (var regime in new[] { "UK", "EUPostReform" })
                nextRow = AppendCurveSectionRows(output, nextRow, shared, regime, requireRegimeColumn: false, sourceMap, SharedMarketCurvesSection);
        if (solvencyII is not null)
            nextRow = AppendCurveSectionRows(output, nextRow, solvencyII, regimeOverride: null, requireRegimeColumn: true, sourceMap, SolvencyIiCurvesSection);
        output.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    /// <summary>
    /// Copies one section's rows into the curve table by header name, not by position, and returns
    /// the next free destination row. Without Currency, CurveType and Scenario headers nothing is
    /// written and the row comes back unchanged.
    /// </summary>
    private static int AppendCurveSectionRows(
        IXLWorksheet destination,
        int destinationRow,
        SectionRange section,
        string? regimeOverride,
        bool requireRegimeColumn,
        WorkbookSourceMap? sourceMap = null,
        string? sectionName = null)
    {
        if (!section.Headers.TryGetValue("Currency", out var currencyColumn) ||
            !section.Headers.TryGetValue("CurveType", out var curveTypeColumn) ||
            !section.Headers.TryGetValue("Scenario", out var scenarioColumn)) return destinationRow;
        section.Headers.TryGetValue("Regime", out var regimeColumn);
        // When the regime must come from the sheet and no Regime header exists, the whole section
        // is dropped.
        if (requireRegimeColumn && regimeColumn == 0) return destinationRow;
        var sourceColumn = FirstExistingColumn(section.Headers, "Source / note", "Source", "Note");
        // Maps destination columns to source columns for the source map. Regime (column 1) is
        // mapped only when it is read from the sheet. For example, a 10Y header maps to
        // destination column 14.
        var columns = new Dictionary<int, int> { [2] = currencyColumn, [3] = curveTypeColumn, [4] = scenarioColumn };
        if (regimeOverride is null && regimeColumn > 0) columns[1] = regimeColumn;
        for (var node = 1; node <= 150; node++)
            if (section.Headers.TryGetValue($"{node}Y", out var shockColumn)) columns[4 + node] = shockColumn;
        if (sourceColumn > 0) columns[4 + 150 + 1] = sourceColumn;
        for (var sourceRow = section.HeaderRow + 1; sourceRow <= section.LastRow; sourceRow++)
        {
            var ccy = section.Sheet.Cell(sourceRow, currencyColumn).GetString().Trim();
            var type = section.Sheet.Cell(sourceRow, curveTypeColumn).GetString().Trim();
            var scenario = section.Sheet.Cell(sourceRow, scenarioColumn).GetString().Trim();
            // Rows with all three key fields blank are skipped, so spacer rows leave no gap in the
            // output.
            if (string.IsNullOrWhiteSpace(ccy) && string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(scenario))
                continue;
            var regime = regimeOverride ?? section.Sheet.Cell(sourceRow, regimeColumn).GetString().Trim();
            destination.Cell(destinationRow, 1).Value = regime;
            destination.Cell(destinationRow, 2).Value = ccy;
            destination.Cell(destinationRow, 3).Value = type;
            destination.Cell(destinationRow, 4).Value = scenario;
            // Node columns that the section lacks are left empty in the destination row.
            for (var node = 1; node <= 150; node++)
                if (section.Headers.TryGetValue($"{node}Y", out var shockColumn))
                    CopyValueOnly(section.Sheet.Cell(sourceRow, shockColumn), destination.Cell(destinationRow, 4 + node));
            if (sourceColumn > 0)
                CopyValueOnly(section.Sheet.Cell(sourceRow, sourceColumn), destination.Cell(destinationRow, 4 + 150 + 1));
            sourceMap?.Record("Curves", destinationRow, destinationRow, section.Sheet.Name, sourceRow, sectionName, columns);
            destinationRow++;
        }
        return destinationRow;
    }

    /// <summary>
    /// Locates the first section with this name, searching tabs in CompactSheets order and markers
    /// in row order. If that first match has no rows, the search stops and returns null, even if
    /// the same name appears elsewhere.
    /// </summary>
    private static SectionRange? FindSection(XLWorkbook workbook, string sectionName)
    {
        foreach (var name in CompactSheets)
        {
            if (!workbook.TryGetWorksheet(name, out var sheet)) continue;
            var markers = ReadMarkers(sheet);
            for (var i = 0; i < markers.Count; i++)
            {
                if (!markers[i].Section.Equals(sectionName, StringComparison.OrdinalIgnoreCase)) continue;
                var headerRow = markers[i].MarkerRow + 1;
                var lastRow = i + 1 < markers.Count ? markers[i + 1].MarkerRow - 1 : sheet.LastRowUsed()?.RowNumber() ?? headerRow - 1;
                var lastColumn = LastTableHeaderColumn(sheet, headerRow);
                lastRow = LastContentRow(sheet, headerRow, lastRow, lastColumn);
                if (lastRow < headerRow) return null;
                // Builds a case-insensitive map from trimmed header text to column. For a repeated
                // header, the first cell found keeps the name.
                var headers = sheet.Row(headerRow).CellsUsed()
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.GetString()))
                    .GroupBy(cell => cell.GetString().Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
                return new SectionRange(sheet, headerRow, lastRow, headers);
            }
        }
        return null;
    }

    private sealed record SectionRange(IXLWorksheet Sheet, int HeaderRow, int LastRow, IReadOnlyDictionary<string, int> Headers);

    /// <summary>
    /// Returns the column of the first name present, so "Source / note" wins over "Source", which
    /// wins over "Note". Returns 0 when none is present.
    /// </summary>
    private static int FirstExistingColumn(IReadOnlyDictionary<string, int> headers, params string[] names)
    {
        foreach (var name in names)
            if (headers.TryGetValue(name, out var column)) return column;
        return 0;
    }

    /// <summary>
    /// A formula counts as content even when its cached result is blank.
    /// </summary>
    internal static bool HasContent(IXLCell cell) => cell.HasFormula || !cell.CachedValue.IsBlank;

    /// <summary>
    /// Finds the right edge of the first run of header cells. Two blank columns end the table. One
    /// blank column ends it only when a navigation cell starts within the next three columns.
    /// Example: content in A to C, blanks in D and E, content in F gives 3. Content in A and B,
    /// blank C, "CONTENTS" in D gives 2.
    /// </summary>
    private static int LastTableHeaderColumn(IXLWorksheet sheet, int rowNumber)
    {
        var used = sheet.Row(rowNumber).CellsUsed().Where(HasContent).Select(cell => cell.Address.ColumnNumber).ToArray();
        if (used.Length == 0) return 0;
        var lastUsed = used.Max();
        var gap = 0; var blockStart = 0; var inBlock = false;
        for (var column = 1; column <= lastUsed; column++)
        {
            if (HasContent(sheet.Cell(rowNumber, column)))
            {
                if (inBlock && (gap >= 2 || gap > 0 && NavigationStartsNear(sheet, rowNumber, column, lastUsed)))
                    return blockStart - 1;
                inBlock = true; gap = 0; blockStart = 0;
                continue;
            }
            // Blank columns before the first header cell are ignored, but the returned value still
            // counts from column 1.
            if (!inBlock) continue;
            if (blockStart == 0) blockStart = column;
            gap++;
        }
        return lastUsed;
    }

    private static bool NavigationStartsNear(IXLWorksheet sheet, int rowNumber, int firstColumn, int limit)
    {
        // The scan stops at the row's last used column.
        for (var column = firstColumn; column <= Math.Min(limit, firstColumn + 2); column++)
            if (IsNavigationHeaderCell(sheet.Cell(rowNumber, column))) return true;
        return false;
    }

    private static bool IsNavigationHeaderCell(IXLCell cell)
    {
        // Detects table-of-contents or jump-link cells, either a HYPERLINK formula or literal
        // "CONTENTS" or "HYPERLINK" text.
        if (cell.HasFormula && cell.FormulaA1.Contains("HYPERLINK", StringComparison.OrdinalIgnoreCase)) return true;
        var text = cell.GetString().Trim();
        return text.Equals("CONTENTS", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("HYPERLINK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the rightmost column with content over all the given rows, or 0 when the rows are
    /// empty.
    /// </summary>
    private static int LastContentColumn(IXLWorksheet sheet, int firstRow, int lastRow)
    {
        var result = 0;
        for (var row = firstRow; row <= lastRow; row++)
            foreach (var cell in sheet.Row(row).CellsUsed())
                if (HasContent(cell))
                    result = Math.Max(result, cell.Address.ColumnNumber);
        return result;
    }

    /// <summary>
    /// Scans upward and returns the lowest row with content in columns 1 to lastColumn. Content to
    /// the right of the table is ignored. Returns firstRow - 1 when nothing qualifies.
    /// </summary>
    private static int LastContentRow(IXLWorksheet sheet, int firstRow, int lastRow, int lastColumn)
    {
        if (lastColumn <= 0) return firstRow - 1;
        for (var row = lastRow; row >= firstRow; row--)
            if (sheet.Row(row).CellsUsed().Any(cell => cell.Address.ColumnNumber <= lastColumn && HasContent(cell)))
                return row;
        return firstRow - 1;
    }

    /// <summary>
    /// Writes a constant in place of any formula. Blank sources clear the destination's contents.
    /// Numbers, booleans, dates and errors pass through unchanged, while text goes through
    /// PlainValue.
    /// </summary>
    internal static void CopyValueOnly(IXLCell source, IXLCell destination)
    {
        if (source.IsEmpty())
        {
            destination.Clear(XLClearOptions.Contents);
            return;
        }

        var value = ValueOrCached(source);
        if (value.IsBlank) { destination.Clear(XLClearOptions.Contents); return; }
        if (!value.IsText) { destination.Value = value; return; }
        destination.Value = PlainValue(value.GetText());
    }

    private static XLCellValue ValueOrCached(IXLCell cell)
    {
        // Reading Value may evaluate a formula. When evaluation fails with one of these exception
        // types, the result stored in the file is used instead. Other exceptions still propagate.
        try { return cell.Value; }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or
            NotImplementedException or NotSupportedException) { return cell.CachedValue; }
    }

    /// <summary>
    /// Turns numeric or boolean text into typed values. The current culture is tried first, then
    /// invariant. Under a comma-decimal culture, "1,5" parses on the first try and "1.5" on the
    /// second. Non-finite results such as NaN stay text, and unmatched text is returned untrimmed.
    /// </summary>
    private static XLCellValue PlainValue(string text)
    {
        var trimmed = text.Trim();
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) && double.IsFinite(number))
            return number;
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number))
            return number;
        if (trimmed.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            return true;
        if (trimmed.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            return false;
        return text;
    }

    /// <summary>
    /// The first section for a target creates the sheet, header included, at row 1. Later sections
    /// append their data rows only, below the last used row. Columns are matched by position, not
    /// by header name.
    /// </summary>
    private static void AppendSection(
        XLWorkbook workbook,
        IXLWorksheet compact,
        string targetSheetName,
        int firstRow,
        int lastRow,
        int lastColumn,
        string? physicalName = null,
        string? section = null)
    {
        if (!workbook.TryGetWorksheet(targetSheetName, out var target))
        {
            target = workbook.Worksheets.Add(targetSheetName);
            CopyValues(compact, firstRow, lastRow, lastColumn, target, 1, includeHeader: true);
            if (physicalName is not null)
                WorkbookSourceMap.For(workbook).Record(targetSheetName, 1, lastRow - firstRow + 1, physicalName, firstRow, section);
            target.Visibility = XLWorksheetVisibility.VeryHidden;
            return;
        }

        // A section that is only a header adds nothing to an existing table.
        if (lastRow <= firstRow)
        {
            target.Visibility = XLWorksheetVisibility.VeryHidden;
            return;
        }

        // An existing but empty target starts receiving data at row 2.
        var destinationRow = (target.LastRowUsed()?.RowNumber() ?? 1) + 1;
        CopyValues(compact, firstRow, lastRow, lastColumn, target, destinationRow, includeHeader: false);
        if (physicalName is not null)
            WorkbookSourceMap.For(workbook).Record(
                targetSheetName,
                destinationRow,
                destinationRow + lastRow - firstRow - 1,
                physicalName,
                firstRow + 1,
                section);
        target.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    private static void CopyValues(
        IXLWorksheet source,
        int firstRow,
        int lastRow,
        int lastColumn,
        IXLWorksheet destination,
        int destinationRow,
        bool includeHeader)
    {
        var sourceFirstRow = includeHeader ? firstRow : firstRow + 1;
        for (var sourceRow = sourceFirstRow; sourceRow <= lastRow; sourceRow++)
        {
            // Keeps the source's row offsets, so the first copied row lands on destinationRow.
            var target = destinationRow + sourceRow - sourceFirstRow;
            for (var column = 1; column <= lastColumn; column++)
            {
                var cell = source.Cell(sourceRow, column);
                // Cells without content are skipped, so whatever the destination already holds
                // there stays.
                if (HasContent(cell))
                    CopyValueOnly(cell, destination.Cell(target, column));
            }
        }
    }
}
