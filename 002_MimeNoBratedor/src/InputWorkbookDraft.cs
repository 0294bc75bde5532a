/*
 * Holds an editable grid of worksheets parsed from an xlsx snapshot, applies validated cell,
 * settings, row, column, sheet and paste edits to it, and keeps a bounded undo stack of deep
 * copies. The editing methods validate their input first, then call Checkpoint, mutate, and call
 * Changed, so a rejected edit leaves no undo entry, while a successful one marks the draft dirty,
 * drops the cached serialization and bumps Revision. SnapshotBytes returns the loaded bytes while
 * clean and otherwise serializes and caches the edited sheets. SaveSnapshot writes only bytes that
 * hash the same as the current snapshot, then resets the draft to the saved file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MimeNo.Bratedor;

/// <summary>
/// Editable copy of an input workbook with an undo history. Saving writes the edited snapshot as an xlsx file.
/// </summary>
public sealed class InputWorkbookDraft
{
    /// <summary>
    /// Live grids keyed by sheet name, with row 0 of each as the header row; edits change these
    /// arrays in place, so Sheet and SnapshotSheets hand out copies.
    /// </summary>
    private Dictionary<string, SheetData> sheets;
    /// <summary>
    /// Bytes last loaded or saved; SnapshotBytes returns a clone of them while Dirty is false.
    /// </summary>
    private byte[] baseline;
    /// <summary>
    /// Cached serialization of the edited sheets, cleared by Changed, Undo and SaveSnapshot so the
    /// next SnapshotBytes rebuilds it.
    /// </summary>
    private byte[]? serialized;
    /// <summary>
    /// Undo stack, newest entry last, pairing a deep copy of the sheets with the Dirty flag at
    /// checkpoint time.
    /// </summary>
    private readonly List<(Dictionary<string, SheetData> Sheets, bool Dirty)> undo = new();

    private InputWorkbookDraft(string path, byte[] snapshot)
    {
        SourcePath = Path.GetFullPath(path);
        // Cloned so later writes to the caller's array cannot alter the baseline.
        baseline = (byte[])snapshot.Clone();
        SourceHash = Hash(snapshot);
        sheets = ExcelWorkbook.ReadBytes(snapshot, validateProvenance: false);
    }

    public string SourcePath { get; private set; }
    public string SourceHash { get; private set; }
    public bool Dirty { get; private set; }
    public long Revision { get; private set; }

    public bool CanUndo => undo.Count > 0;

    public string[] SheetNames => sheets.Keys.ToArray();

    /// <summary>
    /// Lowercase hex SHA-256; SaveSnapshot compares these strings ordinally.
    /// </summary>
    private static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Clones the row list and every row array, so assigning cells in the copy never reaches the
    /// original.
    /// </summary>
    private static SheetData Copy(SheetData sheet) => new(sheet.Name, sheet.Rows.Select(row => (object[])row.Clone()).ToList());

    public static InputWorkbookDraft Load(string path)
    {
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InputException("Choose an .xlsx input workbook.");
        // Size is checked before reading so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > 64L * 1024 * 1024) throw new InputException("Input workbook exceeds 64 MiB.");
        var snapshot = File.ReadAllBytes(path);
        return new InputWorkbookDraft(path, snapshot);
    }

    public static InputWorkbookDraft FromSnapshot(string path, byte[] snapshot) => new(path, snapshot);

    public Dictionary<string, SheetData> SnapshotSheets()
        => sheets.ToDictionary(pair => pair.Key, pair => Copy(pair.Value), StringComparer.Ordinal);

    public SheetData Sheet(string name) => Copy(sheets[name]);

    public byte[] SnapshotBytes()
    {
        // A clean draft returns the exact loaded bytes instead of a rewritten workbook.
        if (!Dirty) return (byte[])baseline.Clone();
        serialized ??= BratedorMarketData.Mark(ExcelWorkbook.WriteBytes(sheets.Values, BratedorInputLists.For(sheets)));
        // The limit is checked on every call, including when the cached bytes are reused.
        if (serialized.Length > 64 * 1024 * 1024) throw new InputException("Edited workbook exceeds 64 MiB.");
        return (byte[])serialized.Clone();
    }

    private void Changed()
    {
        Dirty = true;
        serialized = null;
        Revision++;
    }

    private void Checkpoint()
    {
        // Counts the cells actually present in every row; the floor of 1 avoids dividing by zero.
        var cells = Math.Max(1, sheets.Values.Sum(sheet => sheet.Rows.Sum(row => row.Length)));
        // Caps history at 20 entries and roughly two million cells at the current size: 50,000
        // cells gives 40, capped to 20; 500,000 gives 4; 3,000,000 gives 0, raised to 1.
        var retained = Math.Max(1, Math.Min(20, 2_000_000 / cells));
        while (undo.Count >= retained) undo.RemoveAt(0);
        undo.Add((SnapshotSheets(), Dirty));
    }

    public void Undo()
    {
        if (undo.Count == 0) return;
        (sheets, var dirty) = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        Dirty = dirty;
        serialized = null;
        Revision++;
    }

    private static void Bounds(int row, int column)
    {
        // Rows are zero-based list indexes with 0 as the header, so 1..9,999 are the data rows
        // 2..10,000 of the message; columns 0..255 are A..IV.
        if (row < 1 || row >= 10_000 || column < 0 || column >= 256)
            throw new InputException("Edit data rows 2..10,000 and columns A..IV. Headers are protected.");
    }

    private static string Header(SheetData sheet, int column)
        => sheet.Rows.Count > 0 && column < sheet.Rows[0].Length
            ? Convert.ToString(sheet.Rows[0][column], CultureInfo.InvariantCulture) ?? "" : "";

    public string CellText(string name, int row, int column)
    {
        var sheet = sheets[name];
        // Cells past the end of a short row or past the last row read as null and display as
        // empty.
        var value = row < sheet.Rows.Count && column < sheet.Rows[row].Length ? sheet.Rows[row][column] : null;
        if (value is null) return "";
        if (value is DateTime stamp) return stamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Doubles in a column headed "date" are read as OLE Automation serials; a serial outside
        // the range FromOADate accepts falls back to its number text.
        if (Header(sheet, column) == "date" && value is double serial)
        {
            try { return DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            catch (ArgumentException) { return serial.ToString("R", CultureInfo.InvariantCulture); }
        }
        // The round-trip format lets displayed numbers parse back to the same double, as ParseText
        // and SetText's no-op check rely on.
        return value is double number ? number.ToString("R", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Turns pasted or typed text into a typed cell value based on the column header and the
    /// column's existing contents, without changing the sheet.
    /// </summary>
    public object? ParseText(string name, int row, int column, string text)
    {
        Bounds(row, column);
        var sheet = sheets[name];
        var value = text.Trim();
        // Any text starting with '=' is refused except on the Guide sheet.
        if (value.StartsWith('=') && name != "Guide")
            throw new InputException("Paste values only. Spreadsheet formulas are not evaluated.");
        // Blank or whitespace-only text becomes null, which clears the cell.
        if (value.Length == 0) return null;
        // Date columns accept yyyy-MM-dd as a DateTime or a finite number as a serial; anything
        // else is kept as the untrimmed text.
        if (Header(sheet, column) == "date")
        {
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return day;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && double.IsFinite(serial)) return serial;
            return text;
        }
        var existing = row < sheet.Rows.Count && column < sheet.Rows[row].Length ? sheet.Rows[row][column] : null;
        // A column counts as numeric when the target cell or any data row in that column already
        // holds a double, int or long.
        bool numeric = existing is double or int or long || sheet.Rows.Skip(1).Any(values =>
            column < values.Length && values[column] is double or int or long);
        // In column B of Settings only the target cell's own type decides, so one numeric setting
        // does not force the others to parse as numbers.
        if (name == "Settings" && column == 1) numeric = existing is double or int or long;
        bool percent = value.EndsWith('%');
        string trimmed = percent ? value[..^1].Trim() : value;
        // In numeric columns "12.5%" becomes 0.125 and "1,250" becomes 1250; non-numeric columns
        // keep such text unchanged.
        if (numeric && double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
            return percent ? number / 100.0 : number;
        // Booleans are produced only where the cell already holds a bool; bool.TryParse ignores
        // case.
        if (existing is bool && bool.TryParse(value, out var boolean)) return boolean;
        return text;
    }

    private static void Put(SheetData sheet, int row, int column, object? value)
    {
        while (sheet.Rows.Count <= row) sheet.Rows.Add(new object[sheet.Rows.Count == 0 ? column + 1 : sheet.Rows[0].Length]);
        if (sheet.Rows[row].Length <= column)
        {
            var expanded = new object[column + 1];
            Array.Copy(sheet.Rows[row], expanded, sheet.Rows[row].Length);
            sheet.Rows[row] = expanded;
        }
        sheet.Rows[row][column] = value;
    }

    public bool SetText(string name, int row, int column, string text)
    {
        var value = ParseText(name, row, column, text);
        var sheet = sheets[name];
        // Edits must lie within the header's width; AddColumn widens it.
        if (column >= sheet.Rows[0].Length)
            throw new InputException("Add a column before editing beyond the current headers.");
        var existing = row < sheet.Rows.Count && column < sheet.Rows[row].Length ? sheet.Rows[row][column] : null;
        // Returns false with no undo entry when the typed value equals the cell or the displayed
        // text already matches the input.
        if (Equals(existing, value) || CellText(name, row, column) == text) return false;
        Checkpoint();
        Put(sheet, row, column, value);
        Changed();
        return true;
    }

    public bool SetSettings(IReadOnlyDictionary<string, string> values)
    {
        if (!sheets.TryGetValue("Settings", out var settings) || settings.Rows.Count == 0)
            throw new InputException("Settings: missing worksheet or header.");
        // Key and value columns are found by header name, so their order in the sheet does not
        // matter.
        var headers = settings.Rows[0].Select(value => value?.ToString() ?? "").ToArray();
        int keyColumn = Array.IndexOf(headers, "key"), valueColumn = Array.IndexOf(headers, "value");
        if (keyColumn < 0 || valueColumn < 0) throw new InputException("Settings: key and value headers are required.");
        var changes = new List<(int Row, string Key, string Value)>();
        int nextRow = settings.Rows.Count;
        foreach (var pair in values)
        {
            // Searching from index 1 skips the header; the first row holding the key is used.
            int row = settings.Rows.FindIndex(1, valuesRow =>
                keyColumn < valuesRow.Length && valuesRow[keyColumn]?.ToString() == pair.Key);
            // Unknown keys get consecutive new row indexes after the last row; known keys change
            // only when their displayed value differs.
            if (row < 0 || CellText("Settings", row, valueColumn) != pair.Value)
                changes.Add((row < 0 ? nextRow++ : row, pair.Key, pair.Value));
        }
        if (changes.Count == 0) return false;
        // nextRow is the row count after all additions, checked before any write.
        if (nextRow > 10_000) throw new InputException("Settings supports at most 10,000 rows.");
        Checkpoint();
        foreach (var change in changes)
        {
            Put(settings, change.Row, keyColumn, change.Key);
            Put(settings, change.Row, valueColumn, change.Value);
        }
        Changed();
        return true;
    }

    public void AddRow(string name)
    {
        var sheet = sheets[name];
        if (sheet.Rows.Count == 0) throw new InputException("Add a header column before adding data rows.");
        if (sheet.Rows.Count >= 10_000) throw new InputException("Input worksheets support at most 10,000 rows.");
        Checkpoint();
        // The new row matches the header width, with at least one cell.
        sheet.Rows.Add(new object[Math.Max(1, sheet.Rows.FirstOrDefault()?.Length ?? 1)]);
        Changed();
    }

    public void DeleteRows(string name, IEnumerable<int> rows)
    {
        // Distinct stops a row being removed twice, and descending order keeps the remaining
        // indexes valid: {2, 5, 2} removes 5, then 2.
        var indexes = rows.Distinct().OrderDescending().ToArray();
        var sheet = sheets[name];
        if (indexes.Any(row => row < 1 || row >= sheet.Rows.Count)) throw new InputException("Select data rows to delete; headers are protected.");
        // An empty selection returns after validation without recording undo.
        if (indexes.Length == 0) return;
        Checkpoint();
        foreach (var row in indexes) sheet.Rows.RemoveAt(row);
        Changed();
    }

    public void AddColumn(string name, string header)
    {
        var sheet = sheets[name];
        header = header.Trim();
        // Names are trimmed and compared against every header cell's text; the header may hold at
        // most 256 columns.
        if ((sheet.Rows.Count > 0 && sheet.Rows[0].Length >= 256) || header.Length == 0 ||
            (sheet.Rows.Count > 0 && sheet.Rows[0].Any(value => value?.ToString() == header)))
            throw new InputException("Choose a unique nonblank column name; at most 256 columns are supported.");
        Checkpoint();
        // Only the header row is widened; data rows stay short until a cell in the new column is
        // written.
        int column = sheet.Rows.Count == 0 ? 0 : sheet.Rows[0].Length;
        Put(sheet, 0, column, header);
        Changed();
    }

    public void RenameColumn(string name, int column, string header)
    {
        var sheet = sheets[name];
        header = header.Trim();
        // The renamed column itself is excluded from the uniqueness check, so keeping its current
        // name is allowed.
        if (sheet.Rows.Count == 0 || column < 0 || column >= sheet.Rows[0].Length || header.Length == 0 ||
            sheet.Rows[0].Where((_, index) => index != column).Any(value => value?.ToString() == header))
            throw new InputException("Choose a unique nonblank column name.");
        Checkpoint();
        sheet.Rows[0][column] = header;
        Changed();
    }

    public void DeleteColumn(string name, int column)
    {
        var sheet = sheets[name];
        // Width spans all rows, so cells that data rows hold beyond the header can also be
        // deleted.
        int width = sheet.Rows.Select(row => row.Length).DefaultIfEmpty(0).Max();
        // Refuses removing the only header column, while cells beyond a one-column header may
        // still be deleted.
        if (column < 0 || column >= width || sheet.Rows.Count == 0 || (sheet.Rows[0].Length <= 1 && column < sheet.Rows[0].Length))
            throw new InputException("Keep at least one header column in each worksheet.");
        Checkpoint();
        for (int row = 0; row < sheet.Rows.Count; row++)
            if (column < sheet.Rows[row].Length) sheet.Rows[row] = sheet.Rows[row].Where((_, index) => index != column).ToArray();
        Changed();
    }

    public void AddOptionalSheet(string name)
    {
        if (sheets.ContainsKey(name)) throw new InputException("This worksheet is already present.");
        // Each supported sheet gets a fixed header row; AdvancedConstraints takes its headers from
        // the first row of AllocationRules.Sheet built with no rules.
        string[] headers = name switch
        {
            "Views" or "LTCMA" => ["asset_id", "horizon_years", "annual_log_return", "confidence"],
            "ScenarioViews" => ["view_id", "statistic", "asset_id", "relative_asset_id", "factor", "horizon_month", "threshold", "lower", "upper", "confidence"],
            "Goals" => ["goal_id", "month", "basis", "target", "weight"],
            "Glidepath" => ["start_month", "objective_mode", "risk_multiplier", "objective_weight", "min_expected_gain", "max_loss_cvar", "target_funding_ratio"],
            "Constraints" => ["name", "asset_ids", "min_weight", "max_weight"],
            "AdvancedConstraints" => AllocationRules.Sheet([]).Rows[0].Select(value => value?.ToString() ?? "").ToArray(),
            _ => throw new InputException("Choose a supported optional worksheet.")
        };
        Checkpoint();
        sheets.Add(name, new SheetData(name, [headers.Cast<object?>().ToArray()]));
        Changed();
    }

    public void ReplaceSheets(Dictionary<string, SheetData> replacement)
    {
        // Each key must equal its sheet's Name, with at most 10,000 rows and 256 cells per row;
        // the accepted sheets are deep-copied so the caller's dictionary is not shared.
        if (replacement.Any(pair => pair.Key != pair.Value.Name || pair.Value.Rows.Count > 10_000 || pair.Value.Rows.Any(row => row.Length > 256)))
            throw new InputException("Invalid input worksheet name or dimensions.");
        Checkpoint();
        sheets = replacement.ToDictionary(pair => pair.Key, pair => Copy(pair.Value), StringComparer.Ordinal);
        Changed();
    }

    /// <summary>Parses Excel's clipboard TSV representation, including its quoted embedded tabs/newlines.</summary>
    public static string[][] ParseTsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character == '"')
            {
                // A quote opens a quoted cell only at the start of a cell; elsewhere outside
                // quotes it is literal. Inside quotes "" yields one quote and a single quote
                // closes, so "a\tb"\tc gives the cells a\tb and c.
                if (quoted || cell.Length == 0)
                {
                    if (quoted && index + 1 < text.Length && text[index + 1] == '"') { cell.Append('"'); index++; continue; }
                    quoted = !quoted; continue;
                }
            }
            if (!quoted && character == '\t') { row.Add(cell.ToString()); cell.Clear(); }
            else if (!quoted && (character == '\n' || character == '\r'))
            {
                // CRLF counts as one row break, and a lone CR or LF also ends a row.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                row.Add(cell.ToString()); cell.Clear(); rows.Add(row.ToArray()); row.Clear();
            }
            else cell.Append(character);
        }
        if (quoted) throw new InputException("Clipboard text contains an unclosed quoted cell.");
        // Keeps a last row that lacks a trailing newline; text ending in a newline adds no extra
        // empty row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
        return rows.ToArray();
    }

    public void Paste(string name, int firstRow, int firstColumn, string text)
    {
        var grid = ParseTsv(text);
        var values = new List<(int Row, int Column, object? Value)>();
        var sheet = sheets[name];
        for (int offset = 0; offset < grid.Length; offset++)
            for (int column = 0; column < grid[offset].Length; column++)
            {
                int row = firstRow + offset, targetColumn = firstColumn + column;
                // Every cell is bounds-checked and parsed before anything changes, so one bad cell
                // aborts the whole paste.
                Bounds(row, targetColumn);
                if (targetColumn >= sheet.Rows[0].Length)
                    throw new InputException("Paste fits only existing columns. Add any required columns first.");
                values.Add((row, targetColumn, ParseText(name, row, targetColumn, grid[offset][column])));
            }
        if (values.Count == 0) return;
        Checkpoint();
        // Unlike SetText, unchanged values are not skipped; any nonempty paste records undo and
        // marks the draft dirty.
        foreach (var item in values) Put(sheet, item.Row, item.Column, item.Value);
        Changed();
    }

    public void SaveSnapshot(string path, byte[] snapshot)
    {
        string fullPath = Path.GetFullPath(path);
        // The bytes must match what the draft would produce now, so edits made after the caller
        // took its snapshot block the save.
        if (!Hash(snapshot).Equals(Hash(SnapshotBytes()), StringComparison.Ordinal))
            throw new InputException("Inputs changed during saving. Validate and save the current draft again.");
        // When overwriting the loaded or last saved file, its on-disk hash must still equal
        // SourceHash.
        if (fullPath.Equals(SourcePath, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath) &&
            Hash(File.ReadAllBytes(fullPath)) != SourceHash)
            throw new InputException("The source workbook changed outside the app. Reload it, or use Save As to keep this draft in a separate file.");
        // The snapshot is parsed before writing so unreadable bytes throw before the file on disk
        // is touched.
        var reloaded = ExcelWorkbook.ReadBytes(snapshot, validateProvenance: false);
        ExcelWorkbook.WriteBytesAtomic(fullPath, snapshot);
        SourcePath = fullPath;
        SourceHash = Hash(snapshot);
        baseline = (byte[])snapshot.Clone();
        sheets = reloaded;
        serialized = null;
        Dirty = false;
        Revision++;
        // After saving, the draft tracks the written file, and the cleared history cannot undo
        // past the save.
        undo.Clear();
    }

    public string[] Choices(string name, int row, int column)
        => BratedorInputLists.Choices(sheets, name, row, column);
}
