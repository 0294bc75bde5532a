/*
 * Reads worksheets laid out as stacked blocks. Each block is a marker row whose column A reads
 * Table, with the title in column B, followed by one key/value metadata row, one header row and
 * then data rows. ReadRequiredTables finds a named sheet and demands at least one such block.
 * ReadMarkedTables scans the sheet from top to bottom and yields each block lazily, and each scan
 * resumes at the row where the previous block's data stopped. NaturalExcelTable then reads cells
 * by header name through the header-to-column map.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static class NaturalExcelTableReader
{
    internal const string TableMarker = "Table";

    internal static IReadOnlyList<NaturalExcelTable> ReadRequiredTables(XLWorkbook workbook, string name)
    {
        if (!workbook.TryGetWorksheet(name, out var ws)) throw new InvalidDataException($"Current input format requires a {name} section.");
        // ToArray runs the lazy scan to the end here, so a layout error in any block throws before
        // the list is returned.
        var tables = ReadMarkedTables(ws).ToArray();
        if (tables.Length == 0) throw new InvalidDataException($"{name}: use the current marked Table layout. The superseded flat/sparse calibration layout is no longer supported.");
        return tables;
    }

    internal static IEnumerable<NaturalExcelTable> ReadMarkedTables(IXLWorksheet ws)
    {
        // An empty sheet gives lastRow 0, so the loop never runs and no tables are yielded.
        var lastRow = ws.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        var r = 1;
        while (r <= lastRow)
        {
            if (!IsTableMarker(ws, r)) { r++; continue; }
            var title = ws.Cell(r, 2).GetString().Trim();
            // The metadata and header rows must both fall inside the used range; for example, a
            // marker in row 9 with lastRow 10 fails because 9 > 8.
            if (r > lastRow - 2) throw new InvalidDataException($"{ws.Name} table '{title}' at A{r} has no metadata/header rows.");
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lastMetadataColumn = ws.Row(r + 1).LastCellUsed(XLCellsUsedOptions.Contents)?.Address.ColumnNumber ?? 0;
            // Metadata is read in pairs across the row (A key and B value, C key and D value, and
            // so on), hence the step of 2. Keys are matched ignoring case.
            for (var c = 1; c <= lastMetadataColumn; c += 2)
            {
                var key = ws.Cell(r + 1, c).GetString().Trim();
                var value = ws.Cell(r + 1, c + 1).GetString().Trim();
                // A pair with a blank key is skipped only when its value is also blank.
                if (string.IsNullOrWhiteSpace(key))
                {
                    if (!string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"{ws.Name} table '{title}' has a metadata value without a key at {ws.Cell(r + 1, c + 1).Address}. Remove both source-note cells, not the key alone.");
                    continue;
                }
                if (!metadata.TryAdd(key, value)) throw new InvalidDataException($"Duplicate metadata key '{key}' in {ws.Name} table '{title}'.");
            }

            var headerRowNumber = r + 2;
            // Because column A must hold a header, the header map is never empty, and every later
            // data row has at least one column to test.
            if (string.IsNullOrWhiteSpace(ws.Cell(headerRowNumber, 1).GetString())) throw new InvalidDataException($"{ws.Name} table '{title}' has no header row beginning at A{headerRowNumber}. Restore the functional table labels (for example Item); do not erase a whole table column when removing source notes.");
            var lastColumn = ws.Row(headerRowNumber).LastCellUsed(XLCellsUsedOptions.Contents)?.Address.ColumnNumber ?? 0;
            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var blankHeaderColumns = new List<int>();
            for (var c = 1; c <= lastColumn; c++)
            {
                var h = ws.Cell(headerRowNumber, c).GetString().Trim();
                // Blank header columns are remembered so that any data under them can be rejected
                // row by row.
                if (string.IsNullOrWhiteSpace(h)) { blankHeaderColumns.Add(c); continue; }
                if (!headers.TryAdd(h, c)) throw new InvalidDataException($"Duplicate header '{h}' in {ws.Name} table '{title}'.");
            }
            var rows = new List<IXLRow>();
            var rowNumber = headerRowNumber + 1;
            // Data ends at the next marker, at a row starting with SECTION — , at the first row
            // whose header columns are all empty, or at lastRow.
            while (rowNumber <= lastRow)
            {
                if (IsTableMarker(ws, rowNumber) || ws.Cell(rowNumber, 1).GetString().Trim().StartsWith("SECTION — ", StringComparison.OrdinalIgnoreCase)) break;
                // The blank-header check runs before the empty-row test, so stray data under a
                // blank header throws even on a row that would otherwise end the table.
                foreach (var c in blankHeaderColumns)
                    if (!ws.Cell(rowNumber, c).IsEmpty()) throw new InvalidDataException($"{ws.Name} table '{title}' has data at {ws.Cell(rowNumber, c).Address} under a blank header. Restore the header or clear only the optional source column.");
                if (!headers.Values.Any(col => !ws.Cell(rowNumber, col).IsEmpty())) break;
                rows.Add(ws.Row(rowNumber));
                rowNumber++;
            }
            yield return new NaturalExcelTable(ws.Name, title, metadata, headers, rows);
            // Resuming at the stopping row lets a marker that ended this block start the next one;
            // a blank or SECTION row is then skipped by the marker test.
            r = rowNumber;
        }
    }

    /// <summary>
    /// Surrounding spaces and letter case are ignored, so " table " also counts as a marker.
    /// </summary>
    private static bool IsTableMarker(IXLWorksheet ws, int row) => ws.Cell(row, 1).GetString().Trim().Equals(TableMarker, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One parsed block: its metadata, its header-to-column map and its data rows, with lookups by
/// column name.
/// </summary>
internal sealed class NaturalExcelTable
{
    internal NaturalExcelTable(string sheetName, string title, IReadOnlyDictionary<string, string> metadata,
        IReadOnlyDictionary<string, int> headers, IReadOnlyList<IXLRow> rows)
    {
        SheetName = sheetName; Title = title; Metadata = metadata; Headers = headers; Rows = rows;
    }

    internal string SheetName { get; }
    internal string Title { get; }
    internal IReadOnlyDictionary<string, string> Metadata { get; }
    internal IReadOnlyDictionary<string, int> Headers { get; }
    internal IReadOnlyList<IXLRow> Rows { get; }

    internal bool HasHeader(string name) => Headers.ContainsKey(name);

    internal string MetadataValue(string name, string fallback = "") =>
        Metadata.TryGetValue(name, out var value) ? value : fallback;

    internal void RequireHeaders(params string[] required)
    {
        // Note and Notes are never reported as missing, even when callers list them as required.
        var missing = required.Where(h => h is not ("Note" or "Notes") && !Headers.ContainsKey(h)).ToList();
        if (missing.Count > 0) throw new InvalidDataException($"{SheetName} table '{Title}' is missing column(s): {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// A missing column throws here, unlike Text and Number, which fall back, so callers use Cell
    /// only for columns they have already required.
    /// </summary>
    internal IXLCell Cell(IXLRow row, string name) => Headers.TryGetValue(name, out var c)
        ? row.Cell(c)
        : throw new InvalidDataException($"{SheetName} table '{Title}' has no '{name}' column.");

    internal string Text(IXLRow row, string name, string fallback = "") =>
        Headers.TryGetValue(name, out var c) ? row.Cell(c).GetString().Trim() : fallback;

    /// <summary>
    /// Returns the cell's numeric value, then invariant-culture text, then current-culture text
    /// (thousands separators only in groups of three), and the fallback when none parse or the column is absent.
    /// </summary>
    internal double Number(IXLRow row, string name, double fallback = 0.0)
    {
        if (!Headers.TryGetValue(name, out var c)) return fallback;
        var cell = row.Cell(c);
        if (cell.TryGetValue(out double d)) return d;
        var raw = cell.GetString().Trim();
        // NumberStyles.Any still allows signs, exponents and currency symbols, so 2.5e-3 parses as
        // 0.0025, while 1,234 is left for the next parser.
        if (double.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) return d;
        return RegimeParameterCatalog.TryParseNumber(raw, out d) ? d : fallback;
    }
}
