using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed partial class ExcelWorkbookService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A column's target: the property it writes, on the row's item itself or, when the item has no
    /// field of that name, on the one object the item holds that has it (a derivative's broader
    /// terms, say).
    /// </summary>
    private sealed record Field(PropertyInfo Property, PropertyInfo? Owner)
    {
        internal void Set(object item, object? value)
        {
            var target = Owner is null ? item : Owner.GetValue(item);
            if (target is not null) Property.SetValue(target, value);
        }
    }

    private static readonly ConcurrentDictionary<Type, Dictionary<string, Field>> Schemas = new();

    /// <summary>
    /// The fields a header can name on an item of the type, by their name without spaces,
    /// underscores or case (so ALVIRIO_CQS_Override names AlvirioCqsOverride and "Duration from"
    /// DurationFrom). A name two held objects share is left out rather than guessed.
    /// </summary>
    private static Dictionary<string, Field> SchemaOf(Type type) => Schemas.GetOrAdd(type, t =>
    {
        var fields = Writable(t).ToDictionary(p => Key(p.Name), p => new Field(p, null));
        var nested = new Dictionary<string, Field?>();
        foreach (var owner in t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.PropertyType.IsClass
                                 && !IsSimple(p.PropertyType) && !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)))
        {
            foreach (var property in Writable(owner.PropertyType))
            {
                var key = Key(property.Name);
                if (!fields.ContainsKey(key))
                    nested[key] = nested.ContainsKey(key) ? null : new Field(property, owner);
            }
        }
        foreach (var (key, field) in nested)
            if (field is not null) fields[key] = field;
        return fields;
    });

    private static IEnumerable<PropertyInfo> Writable(Type type) => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.SetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType));

    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(double)
            || type == typeof(decimal) || type == typeof(DateTime);
    }

    /// <summary>A name as headers are matched: letters and digits only, upper case.</summary>
    private static string Key(string name) =>
        new(name.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>The element type of a list property, or null when the property is not a list of items.</summary>
    private static Type? ElementOf(Type type) =>
        type != typeof(string) && type.IsGenericType && typeof(IList).IsAssignableFrom(type)
            ? type.GetGenericArguments()[0]
            : null;

    /// <summary>Choices whose cells hold the catalogue's texts rather than the enum's names.</summary>
    private static readonly Dictionary<Type, Func<string, object?>> ChoiceParsers = new()
    {
        [typeof(NaicAssetType)] = t => NaicLineItemCatalog.TryParseAssetType(t, out var v) ? v : null,
        [typeof(NaicProduct)] = t => NaicLineItemCatalog.TryParseProduct(t, out var v) ? v : null,
        [typeof(NaicInterestRateRisk)] = t => NaicLineItemCatalog.TryParseInterestRateRisk(t, out var v) ? v : null,
        [typeof(NaicEntityItemProjection)] = t => NaicLineItemCatalog.TryParseEntityItemProjection(t, out var v) ? v : null,
        [typeof(CurveSource)] = t => CurveSources.TryParse(t, out var v) ? v : null,
        [typeof(MarketCurveOrigin)] = t => CurveSources.TryParseOrigin(t, out var v) ? v : null,
    };

    /// <summary>
    /// Reads a cell as a value of the type. A blank cell reads as null (no value); a cell holding
    /// something else than the type takes is false, with what the type takes in
    /// <paramref name="expected"/>, and is never read as zero. Numbers may be entered as text
    /// (invariant culture, a trailing % divides by 100); switches as TRUE/FALSE, Yes/No, Y/N or 1/0;
    /// choices by name. A formula with an error or no calculated value throws InvalidDataException.
    /// </summary>
    private static bool TryConvert(IXLCell cell, Type type, out object? value, out string expected)
    {
        value = null;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        expected = Expected(target);
        var raw = IcsInlineInputCells.Read(cell);
        if (!IcsInlineInputCells.HasValue(raw)) return true;
        if (target == typeof(string))
        {
            value = raw.IsNumber ? raw.GetNumber().ToString("R", Inv)
                : raw.IsDateTime ? raw.GetDateTime().ToString("yyyy-MM-dd", Inv)
                : raw.ToString(Inv).Trim();
            return true;
        }
        if (target == typeof(DateTime))
        {
            if (WorkbookDateParser.TryRead(cell, raw, out var date)) value = date;
            return value is not null;
        }
        var text = raw.IsText ? raw.GetText().Trim() : null;
        if (target == typeof(bool))
        {
            if (raw.IsBoolean) value = raw.GetBoolean();
            else if (raw.IsNumber && raw.GetNumber() is 0 or 1) value = raw.GetNumber() == 1;
            else if (text is not null && WorkbookImportDiagnosticsBuilder.TryParseWorkbookBoolean(text, out var on)) value = on;
            return value is not null;
        }
        if (target.IsEnum)
        {
            if (text is null) return false;
            if (ChoiceParsers.TryGetValue(target, out var parse)) value = parse(text);
            value ??= Enum.GetNames(target).FirstOrDefault(n => Key(n) == Key(text)) is { } name ? Enum.Parse(target, name) : null;
            return value is not null;
        }
        double number;
        if (raw.IsNumber) number = raw.GetNumber();
        else if (text is null || !TryNumber(text, out number)) return false;
        if (!double.IsFinite(number)) return false;
        if (target == typeof(double)) value = number;
        else if (target == typeof(int))
        {
            // A fraction or a count beyond the range is refused rather than rounded.
            if (number != Math.Truncate(number) || number is < int.MinValue or > int.MaxValue) return false;
            value = (int)number;
        }
        else value = Convert.ChangeType(number, target, Inv);
        return true;
    }

    private static bool TryNumber(string text, out double number)
    {
        var percent = text.EndsWith('%');
        var ok = RegimeParameterCatalog.TryParseNumber(percent ? text[..^1].Trim() : text, out number);
        if (ok && percent) number /= 100d;
        return ok;
    }

    private static string Expected(Type type) =>
        type == typeof(int) ? "a whole number"
        : type == typeof(bool) ? "TRUE or FALSE"
        : type == typeof(DateTime) ? "a date (an Excel date, a date serial or yyyy-MM-dd)"
        : type.IsEnum ? "one of " + string.Join(", ", Enum.GetNames(type).Take(12)) + (Enum.GetNames(type).Length > 12 ? "…" : string.Empty)
        : type == typeof(string) ? "text"
        : "a number";

    private static bool Blank(IXLCell cell) => !cell.HasFormula && !IcsInlineInputCells.HasValue(cell.CachedValue);

    /// <summary>The location of a cell in the form the source map translates: "row 7 / D7".</summary>
    private static string At(IXLCell cell) => $"row {cell.Address.RowNumber} / {cell.Address}";

    /// <summary>
    /// A table to read: its sheet, the name it is reported under, the header row with its columns
    /// by header, and the rows below it.
    /// </summary>
    private sealed record InputTable(IXLWorksheet Sheet, string Label, int HeaderRow, Dictionary<string, int> Headers, IReadOnlyList<int> Rows)
    {
        internal string Name => Sheet.Name;
        internal IXLCell Header(string header) => Sheet.Cell(HeaderRow, Headers[header]);
    }

    /// <summary>
    /// The reading of one workbook into one run. Each reader takes its sheets from the workbook as
    /// the layout leaves them, writes the run and reports what it cannot read; the sheets it reads are
    /// noted, so a sheet nothing reads is reported at the end.
    /// </summary>
    private sealed partial class WorkbookReader
    {
        private readonly XLWorkbook _workbook;
        private readonly WorkbookImportDiagnostics _diagnostics;
        private readonly string _path;
        private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);

        internal WorkbookReader(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics, string path)
        {
            _workbook = workbook;
            _diagnostics = diagnostics;
            _path = path;
        }

        internal RunModel Run { get; } = new();

        internal CalculationControlSettings Controls { get; } = new();

        /// <summary>The sheet of the first name the workbook has, noted as read.</summary>
        private bool Sheet(out IXLWorksheet sheet, params string[] names)
        {
            foreach (var name in names)
            {
                if (_workbook.TryGetWorksheet(name, out sheet!))
                {
                    _read.Add(sheet.Name);
                    return true;
                }
            }
            sheet = null!;
            return false;
        }

        private void Error(string sheet, string location, string message, string action) =>
            _diagnostics.Add(WorkbookIssueSeverity.Error, sheet, location, message, action);

        private void Warning(string sheet, string location, string message, string action) =>
            _diagnostics.Add(WorkbookIssueSeverity.Warning, sheet, location, message, action);

        /// <summary>
        /// Runs one reader; a table or value the reader refuses (InvalidDataException) is reported
        /// under the sheet and the other readers still run.
        /// </summary>
        private void Step(string sheet, Action read)
        {
            try
            {
                read();
            }
            catch (InvalidDataException exception)
            {
                _diagnostics.Add(WorkbookImportFailure.Issue(exception, sheet, "reading " + sheet,
                    "Correct the table or value the message names and import again.")
                    with { Sheet = sheet });
            }
        }

        /// <summary>
        /// The table on a sheet: its header row (the first row, among the first ten, that has the
        /// key header, or the first used row), and the rows below it up to the first SECTION row.
        /// </summary>
        private InputTable? TableOf(IXLWorksheet sheet, string? key = null, string? label = null)
        {
            var last = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            if (last == 0) return null;
            var section = sheet.RowsUsed(XLCellsUsedOptions.Contents)
                .FirstOrDefault(r => r.Cell(1).GetString().Trim().StartsWith(CompactWorkbookLayout.SectionPrefix, StringComparison.OrdinalIgnoreCase));
            if (section is not null) last = section.RowNumber() - 1;
            var first = sheet.FirstRowUsed(XLCellsUsedOptions.Contents)!.RowNumber();
            var header = key is null
                ? first
                : Enumerable.Range(first, Math.Max(0, Math.Min(10, last - first + 1)))
                    .FirstOrDefault(r => sheet.Row(r).CellsUsed().Any(c => c.GetString().Trim().Equals(key, StringComparison.OrdinalIgnoreCase)), first);
            return TableAt(sheet, header, Enumerable.Range(header + 1, Math.Max(0, last - header)).ToList(), label);
        }

        /// <summary>A table from a header row and its rows; a header row that cannot be read is reported.</summary>
        private InputTable? TableAt(IXLWorksheet sheet, int headerRow, IReadOnlyList<int> rows, string? label = null)
        {
            try
            {
                return new InputTable(sheet, label ?? $"the {sheet.Name} sheet", headerRow,
                    IcsInlineInputCells.ReadHeaders(sheet, headerRow), rows);
            }
            catch (InvalidDataException exception)
            {
                Error(sheet.Name, $"row {headerRow}", exception.Message, "Keep one column for each header and recalculate the workbook.");
                return null;
            }
        }

        /// <summary>
        /// Maps a table's columns to the fields of its items. A header is read through the aliases,
        /// then by field name; a header another reader takes is left to it; an optional note column
        /// that names no field is documentation; any other header is reported as not read. A
        /// required header the table lacks is an error.
        /// </summary>
        private Dictionary<int, (Field Field, string Header)> Columns(InputTable table, Type item, IReadOnlyDictionary<string, string>? aliases,
            Func<string, bool>? takenElsewhere, IEnumerable<string>? required)
        {
            var schema = SchemaOf(item);
            var columns = new Dictionary<int, (Field, string)>();
            foreach (var (header, column) in table.Headers)
            {
                if (takenElsewhere?.Invoke(header) == true) continue;
                var name = aliases is not null && aliases.TryGetValue(header, out var alias) ? alias : header;
                if (name.Split('.') is [var owner, var inner])
                {
                    // An alias may name a field of a held object whose name other held objects share.
                    var holder = item.GetProperty(owner)!;
                    columns[column] = (new Field(holder.PropertyType.GetProperty(inner)!, holder), header);
                }
                else if (schema.TryGetValue(Key(name), out var field))
                    columns[column] = (field, header);
                else if (!WorkbookInputContract.IsOptional(table.Name, header))
                    Warning(table.Name, At(table.Header(header)),
                        $"Column '{header}' is not an input of {table.Label}; its values are not read.",
                        "Correct the header to the name of an input column of a current template, or remove the column.");
            }
            foreach (var header in required ?? [])
            {
                if (WorkbookInputContract.IsOptional(table.Name, header)
                    || table.Headers.Keys.Any(h => h.Equals(header, StringComparison.OrdinalIgnoreCase)))
                    continue;
                Error(table.Name, $"row {table.HeaderRow}",
                    $"Required column '{header}' is missing from {table.Label} (header row {table.HeaderRow}).",
                    "Restore the exact header name from a current template; extra columns are allowed, renamed required columns are not.");
            }
            return columns;
        }

        /// <summary>
        /// Reads a table's rows as items of the type, with their row numbers. A row whose key cell is
        /// blank, or whose read cells are all blank, is not an item (the checks report keyless rows
        /// that hold values). Each cell is read into its field; a cell that cannot be read is
        /// reported and its field keeps the item's default.
        /// </summary>
        private List<(object Item, int Row)> Items(InputTable table, Type item, IReadOnlyDictionary<string, string>? aliases = null,
            Func<string, bool>? takenElsewhere = null, IEnumerable<string>? required = null, string? key = null)
        {
            var columns = Columns(table, item, aliases, takenElsewhere, required);
            var keyColumn = key is not null && table.Headers.TryGetValue(key, out var k) ? k : 0;
            var items = new List<(object, int)>();
            foreach (var row in table.Rows)
            {
                if (columns.Keys.All(c => Blank(table.Sheet.Cell(row, c)))) continue;
                if (keyColumn > 0 && Blank(table.Sheet.Cell(row, keyColumn)))
                {
                    // The workbook checks report the keyless rows of the sheets they check.
                    if (required is not null)
                        Warning(table.Name, $"row {row}", $"Row {row} of {table.Label} has no {key}; it is not read.",
                            $"Enter the {key}, or clear the row.");
                    continue;
                }
                var value = Activator.CreateInstance(item)!;
                foreach (var (column, (field, header)) in columns)
                    Assign(value, field, table.Sheet.Cell(row, column), header);
                items.Add((value, row));
            }
            return items;
        }

        /// <summary>
        /// Reads a cell as a value of the type (null when blank); false, with the cell reported
        /// under its header, when it holds something the type does not take.
        /// </summary>
        private bool ReadCell(IXLCell cell, Type type, string header, out object? value)
        {
            try
            {
                if (TryConvert(cell, type, out value, out var expected)) return true;
                Error(cell.Worksheet.Name, At(cell),
                    $"{header} '{cell.GetString().Trim()}' is not {expected}; it is not read (and not taken as zero).",
                    $"Enter {expected} in the cell, or clear it.");
            }
            catch (InvalidDataException exception)
            {
                Error(cell.Worksheet.Name, At(cell), exception.Message, "Recalculate and save the workbook in Excel, or enter the value.");
            }
            value = null;
            return false;
        }

        /// <summary>A cell read as a number; false when it is blank or cannot be read.</summary>
        private bool Number(IXLCell cell, string header, out double value)
        {
            value = ReadCell(cell, typeof(double?), header, out var number) && number is double d ? d : double.NaN;
            return !double.IsNaN(value);
        }

        /// <summary>Reads one cell into one field, reporting a cell that cannot be read under its header.</summary>
        private bool Assign(object item, Field field, IXLCell cell, string header)
        {
            if (!ReadCell(cell, field.Property.PropertyType, header, out var value)) return false;
            // A blank cell keeps the item's default; an optional (nullable) field stays blank.
            if (value is null && Nullable.GetUnderlyingType(field.Property.PropertyType) is null) return true;
            try
            {
                field.Set(item, value);
                return true;
            }
            catch (TargetInvocationException exception) when (exception.InnerException is ArgumentException or InvalidOperationException or FormatException)
            {
                Error(cell.Worksheet.Name, At(cell), $"{header}: {exception.InnerException.Message}", "Enter a value the field accepts.");
                return false;
            }
        }

        /// <summary>Reads a table's rows into a list of the run (or of an object the run holds).</summary>
        private void ReadList(InputTable table, IList list, Type element, IReadOnlyDictionary<string, string>? aliases = null,
            IEnumerable<string>? required = null, string? key = null)
        {
            foreach (var (item, _) in Items(table, element, aliases, null, required, key))
                list.Add(item);
        }

        /// <summary>
        /// The sections of a tab: the rows above the first "SECTION — " marker (named ""), then each
        /// marked section from the row after its marker to the row before the next.
        /// </summary>
        private static List<(string Name, int First, int Last)> SectionsOf(IXLWorksheet sheet)
        {
            var last = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            var markers = sheet.RowsUsed(XLCellsUsedOptions.Contents)
                .Select(r => (Row: r.RowNumber(), Text: r.Cell(1).GetString().Trim()))
                .Where(x => x.Text.StartsWith(CompactWorkbookLayout.SectionPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var sections = new List<(string, int, int)> { (string.Empty, 1, markers.Count > 0 ? markers[0].Row - 1 : last) };
            for (var i = 0; i < markers.Count; i++)
                sections.Add((markers[i].Text[CompactWorkbookLayout.SectionPrefix.Length..].Trim(), markers[i].Row + 1,
                    i + 1 < markers.Count ? markers[i + 1].Row - 1 : last));
            return sections;
        }

        private static readonly string[] KeyHeaders = ["Setting", "Item", "Key", "Parameter", "Field", "Name"];

        /// <summary>
        /// Reads a tab of sections: every block of key and value rows (a header row of Setting, Item
        /// or Key over Value) goes key by key to <paramref name="value"/>, and every other section is
        /// a table of the list its name names. Sections the tab's own readers take are skipped; a key
        /// or table nothing reads is reported.
        /// </summary>
        private void ReadSections(IXLWorksheet sheet, Func<string, IXLCell, bool> value,
            IReadOnlyDictionary<string, (IList List, Type Element)> lists, ISet<string>? skip = null)
        {
            foreach (var (name, first, last) in SectionsOf(sheet))
            {
                if (skip?.Contains(name) == true || last < first) continue;
                var header = Enumerable.Range(first, last - first + 1)
                    .FirstOrDefault(r => !sheet.Row(r).IsEmpty(XLCellsUsedOptions.Contents));
                if (header == 0) continue;
                var keyValue = Enumerable.Range(header, last - header + 1).FirstOrDefault(r =>
                    KeyHeaders.Contains(sheet.Cell(r, 1).GetString().Trim(), StringComparer.OrdinalIgnoreCase)
                    && sheet.Cell(r, 2).GetString().Trim().Equals("Value", StringComparison.OrdinalIgnoreCase));
                if (keyValue > 0)
                {
                    ReadKeyValues(sheet, keyValue, last, value);
                    continue;
                }
                // The block above the first section is the tab's heading when it is not a key
                // and value table.
                if (name.Length == 0) continue;
                if (lists.TryGetValue(Key(name), out var target))
                {
                    if (TableAt(sheet, header, Enumerable.Range(header + 1, last - header).ToList(),
                            $"the {name} section of the {sheet.Name} tab") is { } table)
                        ReadList(table, target.List, target.Element);
                }
                else
                {
                    _diagnostics.Add(WorkbookIssueSeverity.Information, sheet.Name, $"row {first - 1}",
                        $"The {name} section is not an input the program reads; it is left as documentation.",
                        "No action is needed if the section is notes; otherwise correct its name to the name of an input table.");
                }
            }
        }

        /// <summary>Reads key and value rows; a key nothing takes is reported.</summary>
        private void ReadKeyValues(IXLWorksheet sheet, int headerRow, int last, Func<string, IXLCell, bool> value)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var row = headerRow + 1; row <= last; row++)
            {
                var key = sheet.Cell(row, 1).GetString().Trim();
                if (key.Length == 0) continue;
                // A repeated key keeps its first value (the checks report the repeat).
                if (!seen.Add(key)) continue;
                if (!value(key, sheet.Cell(row, 2)))
                    Warning(sheet.Name, $"row {row} / A{row}",
                        $"'{key}' is not a setting or item of the {sheet.Name} tab; its value is not read.",
                        "Correct the name to a setting or item of a current template, or remove the row.");
            }
        }

        /// <summary>A key and value row written to the field of that name on an object; false when it has none.</summary>
        private bool SetField(object? target, string key, IXLCell cell, string prefix = "")
        {
            if (target is null || !Key(key).StartsWith(Key(prefix), StringComparison.Ordinal)) return false;
            if (!SchemaOf(target.GetType()).TryGetValue(Key(key)[Key(prefix).Length..], out var field) || field.Owner is not null)
                return false;
            Assign(target, field, cell, key);
            return true;
        }

        /// <summary>A key and value row read as a number into an items dictionary (blank leaves it out).</summary>
        private bool SetItem(IDictionary<string, double?>? items, string key, IXLCell cell)
        {
            if (items is null) return false;
            if (Number(cell, key, out var number)) items[key] = number;
            return true;
        }

        /// <summary>
        /// The lists of items an object holds, by their name and by their name without the given
        /// prefix (BermudaCurves also as Curves), as a sectioned tab names them.
        /// </summary>
        private static Dictionary<string, (IList List, Type Element)> ListsOf(object owner, string prefix = "",
            Func<PropertyInfo, bool>? include = null)
        {
            var lists = new Dictionary<string, (IList, Type)>();
            foreach (var property in owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (ElementOf(property.PropertyType) is not { } element || IsSimple(element)
                    || (include is not null && !include(property)) || property.GetValue(owner) is not IList list)
                    continue;
                lists.TryAdd(Key(property.Name), (list, element));
                if (prefix.Length > 0 && property.Name.StartsWith(prefix, StringComparison.Ordinal))
                    lists.TryAdd(Key(property.Name[prefix.Length..]), (list, element));
            }
            return lists;
        }
    }
}
