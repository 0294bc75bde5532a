/*
 * Keeps, for each ClosedXML workbook, a list of segments that place row ranges of a named logical
 * sheet onto a visible tab, optionally with a column remap, and rewrites import diagnostics to
 * point at that tab. Record, Remove, Rename and Clear edit the segment list, and each of them also
 * drops the cached key-row indexes and the compiled name pattern that lookups build lazily. Apply
 * passes Translate to the diagnostics as a per-issue callback. Translate resolves the issue's
 * location through Locate, which tries cell, row-list, titled-row and key lookups before falling
 * back to naming the tabs and tables, and it rewrites sheet mentions in the message through
 * TranslateText.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal sealed class WorkbookSourceMap
{
    /// <summary>
    /// The table holds each map only as long as its workbook is alive and never keeps the workbook
    /// alive itself.
    /// </summary>
    private static readonly ConditionalWeakTable<XLWorkbook, WorkbookSourceMap> Maps = new();
    /// <summary>
    /// Matches an A1 reference with optional $ anchors, 1–3 uppercase letters and a row from 1 to
    /// 9999999 with no leading zero; it is case sensitive, so "a1" does not match.
    /// </summary>
    private static readonly Regex CellAddress =
        new(@"^\$?(?<col>[A-Z]{1,3})\$?(?<row>[1-9]\d{0,6})$",
            RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches locations such as "row 12 / $C$40"; Locate uses only the cell part, not the leading
    /// row number.
    /// </summary>
    private static readonly Regex RowAndCell =
        new(@"^row (?<row>\d+) / \$?(?<col>[A-Z]{1,3})\$?(?<cellrow>[1-9]\d{0,6})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts "row 5" or "rows 3, 7, 9"; each separator must be a comma followed by exactly one
    /// space.
    /// </summary>
    private static readonly Regex RowList =
        new(@"^rows? (?<rows>\d+(?:, \d+)*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy title stops at the first " / Row ", so "A / B / Row 8" gives the title "A / B".
    /// </summary>
    private static readonly Regex TitledRow =
        new(@"^(?<title>.*?) / Row (?<row>\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Keyed imports name the logical grid, not the section that carries the
    // value. Only these few cross-tab imports need an explicit tab.
    private static readonly Dictionary<string, string> KnownTabs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ICSAssetClassifications"] = "Assets",
        ["ICSAssetRatings"] = "Assets",
        ["ICSLiabilityAssignments"] = "Liabilities",
        ["Insurance Capital Standard"] = "ICS",
        ["US NAIC RBC"] = "NAIC",
        ["Canada LICAT"] = "LICAT",
        ["Canada MCT"] = "MCT",
        ["China C-ROSS"] = "CROSS",
        ["Australia LAGIC"] = "LAGIC",
        ["Hong Kong RBC"] = "HKRBC",
        ["Singapore RBC 2"] = "SGRBC",
        ["Swiss SST"] = "SST",
        ["South Africa SAM"] = "SAM",
        ["S&P capital model"] = "S&P"
    };

    /// <summary>
    /// Kept in the order they were recorded; where ranges overlap, TryMapRow uses the earliest one
    /// that matches.
    /// </summary>
    private readonly List<Segment> _segments = new();

    // Key errors name an identifier taken from the first or second column of
    // a logical sheet's row (e.g. "Unknown RiskType 'GenBASE'"), so resolve
    // those names back to the visible row.
    private readonly Dictionary<string, Dictionary<string, int>> _keyRows =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For creates and attaches a map on first use, while Find returns null when none was ever
    /// created.
    /// </summary>
    internal static WorkbookSourceMap For(XLWorkbook workbook)
        => Maps.GetValue(workbook, _ => new WorkbookSourceMap());

    internal static WorkbookSourceMap? Find(XLWorkbook workbook)
        => Maps.TryGetValue(workbook, out var map) ? map : null;

    internal IReadOnlyList<Segment> Segments => _segments;

    /// <summary>
    /// Resets the map to empty, including both lazily built caches, so later lookups rebuild from
    /// scratch.
    /// </summary>
    internal void Clear()
    {
        _segments.Clear();
        _keyRows.Clear();
        _namePattern = null;
    }

    /// <summary>
    /// Ignores blank sheet or tab names and inverted ranges. The tab loses any "__input_" prefix,
    /// and a null table becomes empty. Columns maps logical column numbers to tab column numbers,
    /// where 1 is A.
    /// </summary>
    internal void Record(
        string logicalSheet,
        int logicalFirstRow,
        int logicalLastRow,
        string tab,
        int tabFirstRow,
        string table,
        IReadOnlyDictionary<int, int>? columns = null)
    {
        if (string.IsNullOrWhiteSpace(logicalSheet) ||
            string.IsNullOrWhiteSpace(tab) ||
            logicalLastRow < logicalFirstRow)
        {
            return;
        }

        _segments.Add(new Segment(
            logicalSheet, logicalFirstRow, logicalLastRow,
            VisibleName(tab), tabFirstRow, (table ?? string.Empty).Trim(),
            columns));
        // A new segment can change which tab row a key resolves to and which names the pattern
        // must know, so both caches are invalidated.
        _keyRows.Remove(logicalSheet);
        _namePattern = null;
    }

    internal void Remove(string logicalSheet)
    {
        _segments.RemoveAll(x =>
            x.LogicalSheet.Equals(logicalSheet, StringComparison.OrdinalIgnoreCase));
        _keyRows.Remove(logicalSheet);
        _namePattern = null;
    }

    /// <summary>
    /// Records are immutable, so each matching entry is replaced by a copy. The cache entries under
    /// both names are dropped because the key index is read from the worksheet by name.
    /// </summary>
    internal void Rename(string logicalSheet, string newName)
    {
        for (var i = 0; i < _segments.Count; i++)
        {
            if (_segments[i].LogicalSheet.Equals(
                    logicalSheet, StringComparison.OrdinalIgnoreCase))
            {
                _segments[i] = _segments[i] with { LogicalSheet = newName };
            }
        }
        _keyRows.Remove(logicalSheet);
        _keyRows.Remove(newName);
        _namePattern = null;
    }

    /// <summary>
    /// Example: a segment mapping logical rows 10–20 to tab rows from 3 maps logical row 14 to tab
    /// row 3 + (14 − 10) = 7. Null means no segment covers the row.
    /// </summary>
    internal (string tab, int row, string table)? Locate(
        string logicalSheet, int logicalRow)
    {
        return TryMapRow(SegmentsFor(logicalSheet), logicalRow, out var segment, out var tabRow)
            ? (segment.Tab, tabRow, segment.Table)
            : null;
    }

    /// <summary>
    /// Does nothing when the workbook has no map or no segments. Any failure other than running out
    /// of memory is traced and leaves that issue unchanged, so one issue cannot stop the rest from
    /// being translated.
    /// </summary>
    internal static void Apply(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        var map = Find(workbook);
        if (map is null || map._segments.Count == 0) return;

        diagnostics.Translate(issue =>
        {
            try
            {
                return map.Translate(workbook, issue);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Trace.TraceWarning(
                    "Workbook tab location for '{0}' was not added: {1}",
                    issue.Sheet, exception.Message);
                return issue;
            }
        });
    }

    internal WorkbookImportIssue Translate(XLWorkbook workbook, WorkbookImportIssue issue)
    {
        // A producer that already knows the workbook region owns the answer.
        if (!string.IsNullOrWhiteSpace(issue.Tab)) return issue;

        // The message is rewritten in every branch, even when no tab is found for the location.
        var message = TranslateText(issue.Message);
        string? tab = null;
        string? tabLocation = null;
        var segments = SegmentsFor(issue.Sheet);

        // Branches run in priority order. Recorded segments come first, then the fixed name-to-tab
        // table, then the Trades fallback onto Assets, then NAIC sub-sheets, and finally sheet
        // names found in the location text.
        if (segments.Count > 0)
        {
            (tab, tabLocation) = Locate(workbook, issue.Sheet, issue.Location, segments);
        }
        else if (KnownTabs.TryGetValue(issue.Sheet, out var directTab)
                 && workbook.TryGetWorksheet(directTab, out _))
        {
            tab = directTab;
            tabLocation = string.IsNullOrWhiteSpace(issue.Location) ? null : issue.Location;
        }
        else if (issue.Sheet.Equals("Trades", StringComparison.OrdinalIgnoreCase)
                 && !workbook.TryGetWorksheet("Trades", out _)
                 && workbook.TryGetWorksheet("Assets", out _))
        {
            tab = "Assets";
            tabLocation = "Derivative / financing details" +
                (string.IsNullOrWhiteSpace(issue.Location) ? string.Empty : " — " + issue.Location);
        }
        else if (issue.Sheet.StartsWith("NAIC ", StringComparison.OrdinalIgnoreCase)
                 && workbook.TryGetWorksheet("NAIC", out _))
        {
            tab = "NAIC";
            tabLocation = string.IsNullOrWhiteSpace(issue.Location)
                ? issue.Sheet
                : issue.Sheet + " — " + issue.Location;
        }
        else
        {
            // Applies only when TranslateText changed the location; the issue's own sheet name
            // then stands in as the tab.
            var locationText = TranslateText(issue.Location);
            if (!string.Equals(locationText, issue.Location, StringComparison.Ordinal))
            {
                tab = issue.Sheet;
                tabLocation = locationText;
            }
        }

        // TabMessage is set only when translation changed the text, so unchanged messages are not
        // duplicated.
        var tabMessage = string.Equals(message, issue.Message, StringComparison.Ordinal)
            ? null
            : message;
        if (tab is null && tabMessage is null) return issue;
        return issue with { Tab = tab, TabLocation = tabLocation, TabMessage = tabMessage };
    }

    internal static bool IsCellAddress(string? text)
        => text is not null && CellAddress.IsMatch(text.Trim());

    private List<Segment> SegmentsFor(string logicalSheet)
        => _segments.Where(x => x.LogicalSheet.Equals(logicalSheet, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Tries the readings from most to least specific, and the first mapping that succeeds wins. A
    /// bare cell address is first tried as a row key, for identifiers shaped like "AB12", and only
    /// then as a cell; any other text is tried as a key after the row forms.
    /// </summary>
    private (string tab, string? location) Locate(
        XLWorkbook workbook, string logicalSheet, string? location,
        IReadOnlyList<Segment> segments)
    {
        var text = (location ?? string.Empty).Trim();
        var rowAndCell = RowAndCell.Match(text);
        // Null here means the text already matched the row-and-cell form, so the plain cell
        // pattern was not tried.
        var cell = rowAndCell.Success ? null : CellAddress.Match(text);

        if (cell is not null && cell.Success)
        {
            var keyed = KeyPlace(workbook, logicalSheet, text, segments);
            if (keyed is not null) return keyed.Value;
        }

        if (rowAndCell.Success || (cell is not null && cell.Success))
        {
            var match = rowAndCell.Success ? rowAndCell : cell!;
            var column = match.Groups["col"].Value;
            // The regex caps the row at seven digits, so this parse cannot overflow.
            var logicalRow = int.Parse(
                (rowAndCell.Success ? rowAndCell.Groups["cellrow"] : cell!.Groups["row"]).Value,
                CultureInfo.InvariantCulture);
            // Falls through when the row lies outside every segment.
            if (TryMapCell(segments, column, logicalRow, out var tab, out var mappedCell, out _))
                return (tab, mappedCell);
        }

        var rowList = RowList.Match(text);
        if (rowList.Success)
        {
            // The list regex does not limit the digits, so an oversized number makes the parse
            // throw; Apply then catches it and keeps the issue unchanged.
            var rows = rowList.Groups["rows"].Value.Split(
                    ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToList();
            if (RowsText(segments, rows, null) is { } found) return found;
        }

        var titledRow = TitledRow.Match(text);
        if (titledRow.Success)
        {
            var logicalRow = int.Parse(titledRow.Groups["row"].Value, CultureInfo.InvariantCulture);
            if (RowsText(segments, [logicalRow], titledRow.Groups["title"].Value.Trim()) is { } found)
                return found;
        }

        if (cell is null || !cell.Success)
        {
            var keyed = KeyPlace(workbook, logicalSheet, text, segments);
            if (keyed is not null) return keyed.Value;
        }

        // Fallback: with tab "Assets", tables "Bonds" and "Loans" and text "X", the result is
        // ("Assets", "Bonds / Loans tables — X").
        var tabs = segments.Select(x => x.Tab).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var tables = segments.Select(x => x.Table).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var tableText = tables.Count == 0
            ? string.Empty
            : string.Join(" / ", tables) + (tables.Count == 1 ? " table" : " tables");
        var rest = tableText.Length == 0
            ? (text.Length == 0 ? null : text)
            : (text.Length == 0 ? tableText : tableText + " — " + text);
        return (string.Join(" / ", tabs), rest);
    }

    /// <summary>
    /// On first use for a sheet, builds a case-insensitive index from the text in columns 1 and 2
    /// of each used row to that row's number. The first occurrence wins, and a missing worksheet
    /// caches an empty index. Example: "GenBASE" at logical row 14 in a segment mapping row 10 to
    /// tab row 3 with table "Risks" gives "Risks table, row 7 (GenBASE)".
    /// </summary>
    private (string tab, string location)? KeyPlace(
        XLWorkbook workbook, string logicalSheet, string text, IReadOnlyList<Segment> segments)
    {
        if (text.Length == 0) return null;
        if (!_keyRows.TryGetValue(logicalSheet, out var keys))
        {
            keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (workbook.TryGetWorksheet(logicalSheet, out var worksheet))
            {
                foreach (var row in worksheet.RowsUsed())
                {
                    var key = row.Cell(1).GetString().Trim();
                    var label = row.Cell(2).GetString().Trim();
                    if (key.Length > 0) keys.TryAdd(key, row.RowNumber());
                    if (label.Length > 0) keys.TryAdd(label, row.RowNumber());
                }
            }
            _keyRows[logicalSheet] = keys;
        }

        if (!keys.TryGetValue(text, out var logicalRow) ||
            !TryMapRow(segments, logicalRow, out var segment, out var tabRow))
        {
            return null;
        }
        return (segment.Tab, $"{TableLabel(segment)}row {tabRow} ({text})");
    }

    /// <summary>
    /// All or nothing: one unmapped row returns null. Rows are grouped by tab and table in order of
    /// first appearance, and the first group's tab becomes the result tab. Example: row 5 in
    /// Assets/Bonds and row 2 in Liabilities, whose table equals its tab, gives "Bonds table, row
    /// 5; also Liabilities row 2".
    /// </summary>
    private static (string tab, string location)? RowsText(
        IReadOnlyList<Segment> segments, IReadOnlyList<int> logicalRows, string? prefix)
    {
        var groups = new List<(Segment Segment, List<int> Rows)>();
        foreach (var logicalRow in logicalRows)
        {
            if (!TryMapRow(segments, logicalRow, out var segment, out var tabRow)) return null;
            var index = groups.FindIndex(x =>
                x.Segment.Tab.Equals(segment.Tab, StringComparison.OrdinalIgnoreCase) &&
                x.Segment.Table.Equals(segment.Table, StringComparison.OrdinalIgnoreCase));
            if (index < 0) groups.Add((segment, [tabRow]));
            else groups[index].Rows.Add(tabRow);
        }
        // Reached only with an empty row list.
        if (groups.Count == 0) return null;

        var first = groups[0];
        var text = (string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix + " / ")
                   + RowListText(first, false);
        if (groups.Count > 1)
        {
            text += "; also "
                    + string.Join("; ", groups.Skip(1).Select(x => RowListText(x, true)));
        }
        return (first.Segment.Tab, text);
    }

    /// <summary>
    /// Removes duplicate rows and sorts them, then picks "row" or "rows" from the remaining count.
    /// </summary>
    internal static string RowListText((Segment Segment, List<int> Rows) group, bool withTab)
    {
        var rows = group.Rows.Distinct().OrderBy(x => x).ToList();
        var rowText = (rows.Count == 1 ? "row " : "rows ") + string.Join(", ", rows);
        return (withTab ? group.Segment.Tab + " " : string.Empty)
               + TableLabel(group.Segment) + rowText;
    }

    /// <summary>
    /// The table is left out when it is empty or has the same name as its tab, to avoid text like
    /// "Assets table" on the Assets tab.
    /// </summary>
    private static string TableLabel(Segment segment)
        => segment.Table.Length != 0 && !segment.Table.Equals(segment.Tab, StringComparison.OrdinalIgnoreCase)
            ? segment.Table + " table, "
            : string.Empty;

    /// <summary>
    /// Both range ends are inclusive, and the row keeps its offset from the segment's first row.
    /// </summary>
    private static bool TryMapRow(
        IReadOnlyList<Segment> segments, int logicalRow,
        out Segment segment, out int tabRow)
    {
        foreach (var candidate in segments)
        {
            if (logicalRow < candidate.LogicalFirstRow || logicalRow > candidate.LogicalLastRow)
                continue;
            segment = candidate;
            tabRow = candidate.TabFirstRow + (logicalRow - candidate.LogicalFirstRow);
            return true;
        }
        segment = null!;
        tabRow = 0;
        return false;
    }

    /// <summary>
    /// Without a column map the column letters pass through unchanged. With a map, an unmapped
    /// column yields "row N" instead of a cell address, which is why TranslateText checks the
    /// result with IsCellAddress.
    /// </summary>
    private static bool TryMapCell(
        IReadOnlyList<Segment> segments, string column, int logicalRow,
        out string tab, out string cell, out Segment segment)
    {
        tab = string.Empty;
        cell = string.Empty;
        if (!TryMapRow(segments, logicalRow, out segment, out var tabRow)) return false;
        tab = segment.Tab;
        if (segment.Columns is null)
        {
            cell = $"{column}{tabRow}";
            return true;
        }
        cell = segment.Columns.TryGetValue(ColumnNumber(column), out var tabColumn)
            ? $"{ColumnLetters(tabColumn)}{tabRow}"
            : $"row {tabRow}";
        return true;
    }

    /// <summary>
    /// Reads the letters in bijective base 26: "AB" gives 1 × 26 + 2 = 28. Characters are not
    /// validated.
    /// </summary>
    internal static int ColumnNumber(string letters)
    {
        var number = 0;
        foreach (var ch in letters.Trim().ToUpperInvariant())
            number = number * 26 + (ch - 'A' + 1);
        return number;
    }

    /// <summary>
    /// The inverse of ColumnNumber. For 28, (27 % 26) gives 'B' and the value becomes 27 / 26 = 1,
    /// which gives 'A', so the result is "AB". Zero or a negative number gives an empty string.
    /// </summary>
    internal static string ColumnLetters(int number)
    {
        var result = string.Empty;
        for (var value = number; value > 0; value = (value - 1) / 26)
        {
            var remainder = (value - 1) % 26;
            result = (char)('A' + remainder) + result;
        }
        return result;
    }

    /// <summary>
    /// Built lazily and reset by every edit. It stays null when no recorded name is long enough,
    /// and TranslateText then returns the text unchanged.
    /// </summary>
    private Regex? _namePattern;

    /// <summary>
    /// Rewrites each mention of a recorded logical sheet. "Sheet!A1" becomes "Tab!B7", or "Tab row
    /// 7" when the column is unmapped. "Sheet row N" becomes the mapped tab row, and a bare name or
    /// "Name sheet" becomes the description from Describe. Mentions that do not map are left as
    /// they are.
    /// </summary>
    internal string TranslateText(string? text)
    {
        if (string.IsNullOrEmpty(text) || _segments.Count == 0) return text ?? string.Empty;
        _namePattern ??= BuildNamePattern();
        if (_namePattern is null) return text;

        return _namePattern.Replace(text, match =>
        {
            var name = match.Groups["name"].Value;
            var segments = SegmentsFor(name);
            if (segments.Count == 0) return match.Value;

            if (match.Groups["cell"].Success)
            {
                var cell = CellAddress.Match(match.Groups["cell"].Value);
                return cell.Success && TryMapCell(
                        segments, cell.Groups["col"].Value,
                        int.Parse(cell.Groups["row"].Value, CultureInfo.InvariantCulture),
                        out var tab, out var mapped, out _)
                    ? IsCellAddress(mapped) ? $"{tab}!{mapped}" : $"{tab} {mapped}"
                    : match.Value;
            }
            if (match.Groups["row"].Success)
            {
                return TryMapRow(
                        segments,
                        int.Parse(match.Groups["row"].Value, CultureInfo.InvariantCulture),
                        out var segment, out var tabRow)
                    ? $"{segment.Tab} {TableLabel(segment)}row {tabRow}"
                    : match.Value;
            }

            var tabs = segments.Select(x => x.Tab)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A name that already equals its only tab needs no rewriting.
            if (tabs.Count == 1 && tabs[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                return match.Value;
            return Describe(name, segments, tabs);
        });
    }

    /// <summary>
    /// With one tab this gives "Assets tab (Bonds table)", or just "Assets tab" when the table name
    /// equals the tab. Several distinct tables fall back to the sheet name as the table name. With
    /// several tabs it gives "Name tables on the A, B and C tabs".
    /// </summary>
    private static string Describe(string name, IReadOnlyList<Segment> segments, List<string> tabs)
    {
        if (tabs.Count == 1)
        {
            var table = segments.Select(x => x.Table).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var tableName = table.Count == 1 ? table[0] : name;
            return tableName.Equals(tabs[0], StringComparison.OrdinalIgnoreCase)
                ? $"{tabs[0]} tab"
                : $"{tabs[0]} tab ({tableName} table)";
        }

        var last = tabs[^1];
        return $"{name} tables on the {string.Join(", ", tabs.Take(tabs.Count - 1))} and {last} tabs";
    }

    /// <summary>
    /// Names shorter than four characters are skipped. Longer names are listed first, so a longer
    /// name wins over its own prefix. The lookarounds stop matches inside words or hyphenated
    /// words, and the match is case sensitive.
    /// </summary>
    private Regex? BuildNamePattern()
    {
        var names = _segments.Select(x => x.LogicalSheet)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Length >= 4)
            .OrderByDescending(x => x.Length)
            .Select(Regex.Escape)
            .ToList();
        return names.Count == 0
            ? null
            // Also match explicit references such as Sheet!$A$1 or "Sheet row 5".
            : new Regex(
                @"(?<![\w-])(?<name>" + string.Join("|", names) + @")" +
                @"(?:!(?<cell>\$?[A-Z]{1,3}\$?\d+)|\s+rows?\s+(?<row>\d+)|(?<sheet>\s+(?:worksheet|sheet)))?(?![\w-])",
                RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Hidden staging sheets are reported under their visible name, so "__input_Assets" becomes
    /// "Assets".
    /// </summary>
    private static string VisibleName(string sheetName)
        => sheetName.StartsWith("__input_", StringComparison.Ordinal)
            ? sheetName.Substring("__input_".Length)
            : sheetName;

    /// <summary>
    /// Logical rows LogicalFirstRow through LogicalLastRow, both inclusive, map to consecutive tab
    /// rows starting at TabFirstRow.
    /// </summary>
    internal sealed record Segment(
        string LogicalSheet,
        int LogicalFirstRow,
        int LogicalLastRow,
        string Tab,
        int TabFirstRow,
        string Table,
        IReadOnlyDictionary<int, int>? Columns);
}
