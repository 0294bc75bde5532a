/*
 * Converts ICS assignment data between two workbook shapes: ICS_-prefixed columns placed on a
 * liability table and on the ICSLifeGroups table, and a flat ICSLiabilityAssignments sheet with
 * one row per TargetType and TargetId. CreateImportView reads the inline columns and builds a
 * separate workbook that holds the flat sheet. PlaceExportAttributes moves a flat sheet's rows
 * onto the matching table rows and then deletes that sheet. Both find their tables through
 * FindMasters and Find, which fix each table's header row, last data row and header-to-column map,
 * and both reject a blank or repeated target through Unique.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// ICS mapping columns colocated on existing liability/cashflow tables.
/// Columns are discovered by header names; row order never matters.
/// </summary>
internal static class IcsLiabilityColumnsWorkbook
{
    internal const string LegacySheet = "ICSLiabilityAssignments";
    internal const string GroupsSheet = "ICSLifeGroups";
    internal const string Prefix = "ICS_";
    /// <summary>
    /// Order matters: CreateImportView writes Fields[c] to column c+4, which relies on
    /// AssignmentHeaders listing these same six names, in this order, after its three identity
    /// columns.
    /// </summary>
    internal static readonly string[] Fields =
    [
        "Bucket", "CurveSetId", "EvidenceReference", "Source", "AsOfDate", "IsConfirmed"
    ];
    internal static readonly string[] AssignmentHeaders =
    [
        "TargetType", "TargetId", "Currency", "Bucket", "CurveSetId",
        "EvidenceReference", "Source", "AsOfDate", "IsConfirmed"
    ];

    /// <summary>
    /// Returns null when no table is found or none carries an ICS_ column. The returned workbook is
    /// not disposed here; it is disposed only when an exception escapes.
    /// </summary>
    internal static XLWorkbook? CreateImportView(XLWorkbook workbook)
    {
        // Materialised to an array because FindMasters is a lazy iterator and the result is
        // enumerated more than once.
        if (FindMasters(workbook, false).ToArray() is not { Length: > 0 } masters
            || !masters.Any(m => m.Columns.Keys.Any(k => k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))))
        {
            return null;
        }

        // Never silently make a second, stale source of truth.
        IcsInlineInputCells.RejectSeparateRegister(workbook, LegacySheet);
        var view = new XLWorkbook();
        try
        {
            var ws = view.Worksheets.Add(LegacySheet);
            for (var c = 0; c < AssignmentHeaders.Length; c++)
            {
                ws.Cell(1, c + 1).Value = AssignmentHeaders[c];
            }
            // Keys are target|id, so the same id may appear once under Liability and once under
            // HRG, but not twice under one target.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = 2;
            foreach (var master in masters)
            {
                var mapped = master.Columns.Where(x => x.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
                foreach (var (name, _) in mapped)
                {
                    // Every ICS_ header is checked before any row is read, so a typo such as
                    // ICS_Bucket2 fails the whole import. A bare ICS_ leaves an empty suffix and
                    // fails too.
                    if (!Fields.Contains(name[Prefix.Length..], StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            master.Sheet.Name + ": unknown liability assignment column '" + name + "'.");
                    }
                }
                // Last stops before any SECTION — row, so result sections below the table are not
                // read as data.
                for (var row = master.Header + 1; row <= master.Last; row++)
                {
                    var cells = mapped.ToDictionary(x => x.Key[Prefix.Length..], x => master.Sheet.Cell(row, x.Value), StringComparer.OrdinalIgnoreCase);
                    var values = cells.ToDictionary(x => x.Key, x => IcsInlineInputCells.Read(x.Value), StringComparer.OrdinalIgnoreCase);
                    // Rows with every ICS cell empty are skipped, so an unmapped row needs neither
                    // an id nor a currency.
                    if (!values.Values.Any(IcsInlineInputCells.HasValue))
                    {
                        continue;
                    }
                    // The key column and Currency always resolve here, because Find returns a
                    // Master only when both headers exist.
                    var target = IcsInlineInputCells.Read(master.Sheet.Cell(row, master.Columns[master.Key])).ToString(CultureInfo.InvariantCulture).Trim();
                    var currency = IcsInlineInputCells.Read(master.Sheet.Cell(row, master.Columns["Currency"])).ToString(CultureInfo.InvariantCulture).Trim();
                    Unique(seen, master.Target.ToString(), target, $"{master.Sheet.Name} row {row} (ICS columns)");
                    if (currency.Length == 0)
                    {
                        throw new InvalidDataException($"{master.Sheet.Name} row {row}: the shared Currency is required for an ICS assignment.");
                    }
                    ws.Cell(output, 1).Value = master.Target.ToString();
                    ws.Cell(output, 2).Value = target;
                    ws.Cell(output, 3).Value = currency;
                    // Field c lands in column c+4: Bucket goes to column 4 and IsConfirmed to
                    // column 9. A field with no ICS_ column on this table leaves its cell empty.
                    for (var c = 0; c < Fields.Length; c++)
                    {
                        if (!values.TryGetValue(Fields[c], out var value))
                        {
                            continue;
                        }
                        // AsOfDate is normalised to yyyy-MM-dd only for date or numeric cells that
                        // WorkbookDateParser accepts. Text and unparsed values are copied
                        // unchanged.
                        ws.Cell(output, c + 4).Value = Fields[c] == "AsOfDate"
                            && (value.IsDateTime || value.IsNumber)
                            && WorkbookDateParser.TryRead(cells[Fields[c]], value, out var date)
                            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : value;
                    }
                    output++;
                }
                // The groups sheet is copied whole into the view under ICSLifeGroups whenever it
                // has an ICS_Bucket column.
                if (master.Target == IcsLiabilityAssignmentTarget.HRG && master.Columns.ContainsKey("ICS_Bucket"))
                {
                    // Keep the compatibility sheet coherent: its visible Bucket
                    // column reflects the shared assignment.
                    var copy = master.Sheet.CopyTo(view, GroupsSheet);
                    // When the copy has no Bucket column, ICS_Bucket is renamed to Bucket in the
                    // copy only. Its blank cells become Excluded; the source sheet is not touched.
                    if (!master.Columns.ContainsKey("Bucket"))
                    {
                        var source = master.Columns["ICS_Bucket"];
                        copy.Cell(master.Header, source).Value = "Bucket";
                        for (var row = master.Header + 1; row <= master.Last; row++)
                        {
                            if (!IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(copy.Cell(row, source))))
                            {
                                copy.Cell(row, source).Value = "Excluded";
                            }
                        }
                    }
                }
            }
            return view;
        }
        catch
        {
            // Disposes the partly built view so a failed import does not leak it; throw rethrows
            // the original exception.
            view.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Moves a flat assignment sheet onto the shared tables as ICS_ columns. The flat sheet is
    /// deleted on every path that gets past the first check. With no data rows, it only makes sure
    /// a liability table exposes empty ICS_ columns. Otherwise it validates every row, matches it
    /// to exactly one shared row with the same currency, and writes its fields beside that row.
    /// </summary>
    internal static void PlaceExportAttributes(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet(LegacySheet, out var legacy)) { return; }
        var headers = IcsInlineInputCells.ReadHeaders(legacy, 1);
        // Row 1 is the header. A later row counts only if at least one of its headed cells holds a
        // value.
        var rows = legacy.RowsUsed().Where(r => r.RowNumber() > 1
            && headers.Values.Any(c => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(r.Cell(c))))).ToArray();
        if (rows.Length == 0)
        {
            var liabilities = FindMasters(workbook, true).FirstOrDefault(m => m.Target == IcsLiabilityAssignmentTarget.Liability);
            if (liabilities is null)
            {
                // With no liability table at all, a new Liabilities sheet gets Id, Currency and
                // the six ICS_ headers in columns C to H.
                var added = workbook.Worksheets.Add("Liabilities");
                added.Cell("A1").Value = "Id";
                added.Cell("B1").Value = "Currency";
                for (var i = 0; i < Fields.Length; i++)
                {
                    added.Cell(1, i + 3).Value = Prefix + Fields[i];
                }
            }
            else
            {
                // Only missing ICS_ fields are appended, starting right after the rightmost
                // header. Example: headers end at column 5 and ICS_Bucket exists, so the other
                // five fields go to columns 6 to 10.
                var next = liabilities.Columns.Values.Max() + 1;
                foreach (var field in Fields.Where(f => !liabilities.Columns.ContainsKey(Prefix + f)))
                {
                    liabilities.Sheet.Cell(liabilities.Header, next++).Value = Prefix + field;
                }
            }
            legacy.Delete();
            return;
        }
        foreach (var header in AssignmentHeaders.Where(h => !headers.ContainsKey(h)))
        {
            throw new InvalidDataException($"{LegacySheet}: missing required header {header}.");
        }
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var type = IcsInlineInputCells.Read(row.Cell(headers["TargetType"])).ToString(CultureInfo.InvariantCulture).Trim();
            // IsDefined rejects numeric text such as 42, which TryParse would otherwise accept as
            // an undefined enum value.
            if (!Enum.TryParse(type, true, out IcsLiabilityAssignmentTarget target) || !Enum.IsDefined(target))
            {
                throw new InvalidDataException($"{LegacySheet} row {row.RowNumber()}: unknown TargetType '{type}'.");
            }
            // A blank TargetId, or the same target and id on two rows, throws before anything is
            // written.
            Unique(unique, target.ToString(),
                IcsInlineInputCells.Read(row.Cell(headers["TargetId"])).ToString(CultureInfo.InvariantCulture).Trim(), LegacySheet);
        }
        // includeResults lets Liability Results act as the liability table when neither of the
        // other names matches.
        var masters = FindMasters(workbook, true).ToList();
        // A correctly named masterless list is accepted and receives the columns.
        if (rows.Any(r => IcsInlineInputCells.Read(r.Cell(headers["TargetType"])).ToString(CultureInfo.InvariantCulture).Equals("Liability", StringComparison.OrdinalIgnoreCase))
            && masters.All(m => m.Target != IcsLiabilityAssignmentTarget.Liability))
        {
            var added = workbook.Worksheets.Add("Liabilities");
            added.Cell("A1").Value = "Id";
            added.Cell("B1").Value = "Currency";
            var r = 2;
            foreach (var row in rows.Where(row => IcsInlineInputCells.Read(row.Cell(headers["TargetType"])).ToString(CultureInfo.InvariantCulture).Equals("Liability", StringComparison.OrdinalIgnoreCase)))
            {
                added.Cell(r, 1).Value = IcsInlineInputCells.Read(row.Cell(headers["TargetId"]));
                added.Cell(r, 2).Value = IcsInlineInputCells.Read(row.Cell(headers["Currency"]));
                r++;
            }
            // Searched again so the new sheet is among the masters used for matching below.
            masters = FindMasters(workbook, true).ToList();
        }
        // Holds at most one entry per target, because FindMasters yields at most one table per
        // target, so Add cannot collide.
        var byTarget = new Dictionary<IcsLiabilityAssignmentTarget, (Master M, Dictionary<string, int> Rows)>();
        foreach (var master in masters)
        {
            var lookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var r = master.Header + 1; r <= master.Last; r++)
            {
                var id = IcsInlineInputCells.Read(master.Sheet.Cell(r, master.Columns[master.Key])).ToString(CultureInfo.InvariantCulture).Trim();
                // Blank ids are ignored. A repeated id throws because an assignment could not be
                // placed on a single row.
                if (id.Length > 0 && !lookup.TryAdd(id, r))
                {
                    throw new InvalidDataException(master.Sheet.Name + ": duplicate shared target '" + id + "'.");
                }
            }
            byTarget.Add(master.Target, (master, lookup));
        }
        var mapped = new List<(IXLRow Source, Master Master, int Row)>();
        foreach (var row in rows)
        {
            var target = Enum.Parse<IcsLiabilityAssignmentTarget>(
                IcsInlineInputCells.Read(row.Cell(headers["TargetType"])).ToString(CultureInfo.InvariantCulture), true);
            var id = IcsInlineInputCells.Read(row.Cell(headers["TargetId"])).ToString(CultureInfo.InvariantCulture).Trim();
            if (!byTarget.TryGetValue(target, out var found) || !found.Rows.TryGetValue(id, out var destination))
            {
                throw new InvalidDataException($"{LegacySheet}: {target} '{id}' must match exactly one existing shared row.");
            }
            // Currencies are compared trimmed and case-insensitively, so usd and USD match.
            if (!IcsInlineInputCells.Read(found.M.Sheet.Cell(destination, found.M.Columns["Currency"])).ToString(CultureInfo.InvariantCulture).Trim()
                .Equals(IcsInlineInputCells.Read(row.Cell(headers["Currency"])).ToString(CultureInfo.InvariantCulture).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"{LegacySheet}: {target} '{id}' Currency conflicts with its shared row.");
            }
            mapped.Add((row, found.M, destination));
        }
        foreach (var group in mapped.GroupBy(x => x.Master))
        {
            var master = group.Key;
            var column = master.Columns.Values.Max() + 1;
            foreach (var field in Fields)
            {
                // A table that already has any ICS_ column is rejected rather than merged.
                if (master.Columns.ContainsKey(Prefix + field))
                {
                    throw new InvalidDataException(master.Sheet.Name + ": ICS_" + field + " already exists; do not maintain a second mapping source.");
                }
            }
            // Counts the rows between the header and Last whose key cell holds a value.
            var existing = Enumerable.Range(master.Header + 1, Math.Max(0, master.Last - master.Header))
                .Count(r => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(master.Sheet.Cell(r, master.Columns[master.Key]))));
            // The existing Bucket column of the groups table is taken over only when every keyed
            // row received an assignment, so no row keeps an old Bucket value under the new
            // ICS_Bucket header.
            var synthesiseBucket = master.Target == IcsLiabilityAssignmentTarget.HRG
                && master.Columns.ContainsKey("Bucket")
                && existing == group.Count();
            foreach (var field in Fields)
            {
                // column advances only when a new column is used. Example: rightmost header 8 with
                // a reused Bucket column puts CurveSetId to IsConfirmed in columns 9 to 13.
                var destinationColumn = field == "Bucket" && synthesiseBucket
                    ? master.Columns["Bucket"] : column++;
                var header = master.Sheet.Cell(master.Header, destinationColumn);
                header.Value = Prefix + field;
                // Header style comes from the matching flat-sheet header; wrapping and the note
                // are then set on this header.
                header.Style = legacy.Cell(1, headers[field]).Style;
                header.Style.Alignment.WrapText = true;
                header.GetComment().AddText(
                    "ICS assignment for this existing row. Identity and currency come from the shared table. It does not create a liability.");
                // Source and EvidenceReference get width 38; the other fields get 23.
                master.Sheet.Column(destinationColumn).Width = field is "Source" or "EvidenceReference" ? 38 : 23;
                foreach (var map in group)
                {
                    var destination = master.Sheet.Cell(map.Row, destinationColumn);
                    // Only mapped rows are written, with value and style from the flat sheet.
                    // Other rows keep blank cells in new columns.
                    destination.Value = IcsInlineInputCells.Read(map.Source.Cell(headers[field]));
                    destination.Style = map.Source.Cell(headers[field]).Style;
                }
            }
        }
        // Deleted only after every group has been written.
        legacy.Delete();
    }

    /// <summary>
    /// Yields the liability table first, then the ICSLifeGroups table, each only when found, so
    /// there are at most two results.
    /// </summary>
    private static IEnumerable<Master> FindMasters(XLWorkbook workbook, bool includeResults)
    {
        var liabilities = Find(workbook, includeResults
            ? new[] { "Liabilities", "Liabilities & Cashflows", "Liability Results" }
            : new[] { "Liabilities", "Liabilities & Cashflows" }, "Id", IcsLiabilityAssignmentTarget.Liability);
        if (liabilities is not null)
        {
            yield return liabilities;
        }
        var groups = Find(workbook, [GroupsSheet], "GroupId", IcsLiabilityAssignmentTarget.HRG);
        if (groups is not null)
        {
            yield return groups;
        }
    }
    /// <summary>
    /// Tries each candidate sheet name in order and returns the first sheet whose header row,
    /// within the first ten rows, has both the key and a currency column.
    /// </summary>
    private static Master? Find(XLWorkbook workbook, string[] names, string key, IcsLiabilityAssignmentTarget target)
    {
        foreach (var name in names)
        {
            if (!workbook.TryGetWorksheet(name, out var sheet)) { continue; }
            // Contents ignores rows with only formatting. An empty sheet gives 0, so the header
            // scan never runs.
            var last = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            // The first row whose column A starts with SECTION — caps the table at the row above
            // it.
            var noResultTotal = sheet.RowsUsed().FirstOrDefault(r => r.Cell(1).GetString().Trim().StartsWith("SECTION — ", StringComparison.OrdinalIgnoreCase));
            if (noResultTotal is not null) { last = noResultTotal.RowNumber() - 1; }
            for (var header = 1; header <= Math.Min(10, last); header++)
            {
                // A row qualifies as a header candidate only if one of its cells equals the key.
                // If that row then lacks Currency, the scan goes on to later rows.
                if (!sheet.Row(header).CellsUsed().Any(c => IcsInlineInputCells.Read(c).ToString(CultureInfo.InvariantCulture)
                    .Equals(key, StringComparison.OrdinalIgnoreCase))) { continue; }
                var locations = IcsInlineInputCells.ReadHeaders(sheet, header);
                // Only Liability Results may use a Local currency column in place of Currency.
                if (!locations.ContainsKey("Currency") && name == "Liability Results" && locations.TryGetValue("Local currency", out var currencyColumn))
                {
                    locations["Currency"] = currencyColumn;
                }
                if (locations.ContainsKey(key) && locations.ContainsKey("Currency"))
                {
                    return new Master(sheet, header, last, key, locations, target);
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Enforces a non-blank id and one assignment per target and id, compared case-insensitively
    /// through the shared set; where names the location in the error message.
    /// </summary>
    private static void Unique(HashSet<string> seen, string target, string id, string where)
    {
        if (id.Length == 0)
        {
            throw new InvalidDataException($"{where}: ICS assignment fields are populated but the shared target ID is blank.");
        }
        if (!seen.Add(target + "|" + id))
        {
            throw new InvalidDataException($"{where}: duplicate ICS mapping for {target} '{id}'. Keep one assignment on the shared row.");
        }
    }
    /// <summary>
    /// Header is the header row, Last the last data row, Key the identity header, and Columns maps
    /// each header name to its column number.
    /// </summary>
    private sealed record Master(IXLWorksheet Sheet, int Header, int Last, string Key, Dictionary<string, int> Columns,
        IcsLiabilityAssignmentTarget Target);
}
