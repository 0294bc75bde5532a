/*
 * Maps per-agency ICS rating metadata between inline master-sheet columns named ICS_Rating_<agency
 * key>__<field> and a separate ICSAssetRatings sheet. On import, the columns are grouped by agency
 * key, and each master row with metadata becomes one sheet row. That row carries the Id, the
 * agency name produced by Source and the rating from the shared Rating_<key> column. On export,
 * the sheet's rows are grouped by agency, each rating is written into the shared column (created
 * if missing), and every metadata field in use gets its own inline column. Source and the key
 * chosen on export must round-trip.
 */
namespace MimeNo.Services;

using ClosedXML.Excel;
using MimeNo.Models;

internal static class IcsAssetRatingColumnsWorkbook {
    internal const string Prefix = "ICS_Rating_";
    /// <summary>
    /// Key is the agency key as written in the header, Name is the ratings-sheet column ("Ics" plus
    /// the field), and Column is the master column it came from.
    /// </summary>
    private sealed record Field(string Key, string Name, int Column);

    internal static XLWorkbook? CreateImportView(XLWorkbook workbook) {
        IcsInlineInputCells.AssetMaster? master = IcsInlineInputCells.FindAssetMaster(workbook);
        if (master is null) return null;
        Field[] fields = [.. master.Headers.Where(h => h.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).Select(h => Parse(h.Key, h.Value))];
        if (fields.Length == 0) return null;
        IcsInlineInputCells.RejectSeparateRegister(workbook, "ICSAssetRatings");
        XLWorkbook adapted = new();
        try {
            IXLWorksheet source = adapted.Worksheets.Add("ICSAssetRatings");
            for (int i = 0; i < IcsAssetRatingsWorkbook.Columns.Length; i++) source.Cell(1, i + 1).Value = IcsAssetRatingsWorkbook.Columns[i];
            Dictionary<string, int> targets = IcsInlineInputCells.ReadHeaders(source, 1); int output = 2; HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            // Agency keys that differ only in case form one group and share one Rating_ column
            // lookup.
            foreach (var group in fields.GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)) {
                if (!master.Headers.TryGetValue("Rating_" + group.Key, out int ratingColumn)) throw new InvalidDataException($"{master.Sheet.Name}: {Prefix}{group.Key} metadata requires the existing shared Rating_{group.Key} column.");
                for (int row = master.Header + 1; row <= master.Last; row++) {
                    // A row is exported for an agency only when at least one of that agency's
                    // metadata cells has a value.
                    if (!group.Any(f => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(master.Sheet.Cell(row, f.Column))))) continue;
                    string id = IcsInlineInputCells.Read(master.Sheet.Cell(row, master.Headers["Id"])).ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
                    XLCellValue rating = IcsInlineInputCells.Read(master.Sheet.Cell(row, ratingColumn)); string agency = Source(group.Key);
                    if (id.Length == 0 || !IcsInlineInputCells.HasValue(rating)) throw new InvalidDataException($"{master.Sheet.Name} row {row}: ICS rating metadata needs an asset Id and a shared Rating_{group.Key} value.");
                    // The key pairs the Id with the resolved agency. Two groups such as SP and S_P
                    // both resolve to S&P, so they collide here too.
                    if (!seen.Add(id + "|" + agency)) throw new InvalidDataException($"Duplicate ICS rating metadata for {id}/{agency}; keep one metadata record per asset/agency on the shared row.");
                    source.Cell(output, targets["AssetId"]).Value = id; source.Cell(output, targets["Source"]).Value = agency; source.Cell(output, targets["Rating"]).Value = rating;
                    // The loop body is only the cell assignment, so output advances once per
                    // master row, not once per field.
                    foreach (Field field in group) source.Cell(output, targets[field.Name]).Value = IcsInlineInputCells.Read(master.Sheet.Cell(row, field.Column)); output++;
                }
            }
            return adapted;
        } catch { adapted.Dispose(); throw; }
    }

    internal static void PlaceExportAttributes(XLWorkbook workbook) {
        if (!workbook.TryGetWorksheet("ICSAssetRatings", out IXLWorksheet? source)) return;
        List<IcsAssetRatingsWorkbook.InputRow> rows = IcsAssetRatingsWorkbook.ReadRows(workbook, includeInline: false);
        if (rows.Count == 0) { source.Delete(); return; }
        IcsInlineInputCells.AssetMaster? master = IcsInlineInputCells.FindAssetMaster(workbook);
        // Unlike the classification sheet, this rename does not check whether the audit name is
        // already in use.
        if (master is null) { source.Name = "ICS Asset Rating Input Audit"; return; }
        Dictionary<string, int> assetRows = new(StringComparer.OrdinalIgnoreCase);
        for (int row = master.Header + 1; row <= master.Last; row++) {
            string id = IcsInlineInputCells.Read(master.Sheet.Cell(row, master.Headers["Id"])).ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
            if (id.Length > 0 && !assetRows.TryAdd(id, row)) throw new InvalidDataException($"{master.Sheet.Name}: duplicate asset Id '{id}'.");
        }
        Dictionary<string, int> sourceHeaders = IcsInlineInputCells.ReadHeaders(source, 1);
        int outputColumn = master.Headers.Values.Max() + 1;
        foreach (var agencyGroup in rows.GroupBy(r => r.Rating.Source, StringComparer.OrdinalIgnoreCase)) {
            // Master headers whose suffix resolves through Source to the same agency compete, for
            // example Rating_SP and Rating_S_P for S&P.
            string[] sharedHeaders = [.. master.Headers.Keys.Where(k => k.StartsWith("Rating_", StringComparison.OrdinalIgnoreCase) && Source(k[7..]).Equals(agencyGroup.Key, StringComparison.OrdinalIgnoreCase))];
            if (sharedHeaders.Length > 1) throw new InvalidDataException($"{master.Sheet.Name}: ambiguous shared rating columns for '{agencyGroup.Key}'.");
            // When no shared column exists, a key is derived from the source name. "Moody's"
            // becomes Moodys, "S&P" becomes SP, and "Fitch Ratings" becomes Fitch_Ratings, which
            // Source maps back to "Fitch Ratings".
            string agencyKey = sharedHeaders.Length == 1 ? sharedHeaders[0][7..]
                : agencyGroup.Key == "Moody's" ? "Moodys"
                : agencyGroup.Key == "S&P" ? "SP"
                : agencyGroup.Key.Replace(' ', '_');
            // Parse splits headers on "__", so a source such as "A  B" (key A__B) could not be
            // read back.
            if (agencyKey.Contains("__", StringComparison.Ordinal)) throw new InvalidDataException($"Rating source '{agencyGroup.Key}' cannot contain '__' in an inline column key.");
            string sharedHeader = "Rating_" + agencyKey;
            // The new column is recorded in master.Headers so later lookups and outputColumn
            // placement see it.
            if (!master.Headers.TryGetValue(sharedHeader, out int ratingColumn)) {
                ratingColumn = outputColumn++; master.Headers[sharedHeader] = ratingColumn; master.Sheet.Cell(master.Header, ratingColumn).Value = sharedHeader;
            }
            // Checks and writes alternate per agency, so a conflict in a later group throws after
            // earlier groups have already been written to the master.
            foreach (IcsAssetRatingsWorkbook.InputRow row in agencyGroup) {
                if (!assetRows.TryGetValue(row.AssetId, out int outputRow)) throw new InvalidDataException($"ICS rating metadata for '{row.AssetId}' has no shared asset row.");
                XLCellValue existing = IcsInlineInputCells.Read(master.Sheet.Cell(outputRow, ratingColumn));
                // An existing shared rating must equal the metadata rating, ignoring case. An
                // empty cell is simply filled.
                if (IcsInlineInputCells.HasValue(existing) && !existing.ToString(System.Globalization.CultureInfo.InvariantCulture).Equals(row.Rating.Rating, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{row.AssetId}/{agencyGroup.Key}: shared rating conflicts with ICS rating metadata.");
                master.Sheet.Cell(outputRow, ratingColumn).Value = row.Rating.Rating;
            }
            foreach (string metadata in IcsAssetRatingsWorkbook.Columns.Where(x => x.StartsWith("Ics", StringComparison.Ordinal)))
                if (sourceHeaders.TryGetValue(metadata, out int sourceColumn) && agencyGroup.Any(r => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(source.Cell(r.RowNumber, sourceColumn))))) {
                    // IcsRatingKind under agency key SP becomes ICS_Rating_SP__RatingKind, the
                    // form Parse accepts on the next import.
                    string key = Prefix + agencyKey + "__" + metadata[3..];
                    if (master.Headers.ContainsKey(key)) throw new InvalidDataException($"Duplicate inline rating column '{key}'.");
                    int destination = outputColumn++; master.Headers[key] = destination; IXLCell header = master.Sheet.Cell(master.Header, destination);
                    header.Value = key; header.Style = source.Cell(1, sourceColumn).Style; master.Sheet.Column(destination).Width = metadata.Contains("Evidence", StringComparison.Ordinal) ? 38 : 26;
                    foreach (IcsAssetRatingsWorkbook.InputRow row in agencyGroup) { IXLCell target = master.Sheet.Cell(assetRows[row.AssetId], destination); target.Value = IcsInlineInputCells.Read(source.Cell(row.RowNumber, sourceColumn)); target.Style = source.Cell(row.RowNumber, sourceColumn).Style; }
                }
        }
        source.Delete();
    }

    /// <summary>
    /// ICS_Rating_SP__RatingKind yields Key SP and Name IcsRatingKind. A header without exactly one
    /// "__", with an empty key, or with an unknown field throws.
    /// </summary>
    private static Field Parse(string header, int column) {
        string[] parts = header[Prefix.Length..].Split("__", StringSplitOptions.None);
        if (parts.Length != 2 || parts[0].Length == 0 || !IcsAssetRatingsWorkbook.Columns.Contains("Ics" + parts[1], StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unknown ICS rating column '{header}'. Use ICS_Rating_<shared agency key>__<metadata field>, for example ICS_Rating_SP__RatingKind.");
        return new(parts[0], "Ics" + parts[1], column);
    }
    /// <summary>
    /// Underscores become spaces before matching, so S_P becomes "S P" and resolves to S&amp;P, and
    /// Moodys resolves to Moody's. Any other key is returned with spaces.
    /// </summary>
    internal static string Source(string key) {
        string source = key.Replace('_', ' ').Trim();
        return source.Equals("Moodys", StringComparison.OrdinalIgnoreCase) ? "Moody's" : source.Equals("SP", StringComparison.OrdinalIgnoreCase) || source.Equals("S P", StringComparison.OrdinalIgnoreCase) ? "S&P" : source;
    }
}
