/*
 * Reads and writes the Bermuda insurance inputs of a RunModel on a "BMA" worksheet, and writes
 * calculation results to separate sheets. The input sheet is split into named blocks by marker
 * rows in column A. Import finds the blocks, reads the settings block as name/value rows, and
 * reads every other block as a table whose header row names properties of the row type.
 * WriteInputs produces the same layout, so Import can read its output back. Cell values pass
 * through Text and Parse, which turn cached Excel values into property types by reflection over
 * Schema<T>.
 */
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal static class BermudaInsuranceWorkbook
{
    /// <summary>
    /// Marker that opens a block in column A. WriteInputs writes it, and Import matches it
    /// case-insensitively at the start of the trimmed cell, so both sides must use the same text.
    /// </summary>
    private const string Prefix = "SECTION — ";

    /// <summary>
    /// Does nothing when there is no BMA sheet. A list whose block is absent keeps its current
    /// contents, and a block that is present replaces its list entirely. Bad input raises
    /// InvalidDataException naming the cell or block.
    /// </summary>
    public static void Import(XLWorkbook workbook, RunModel run)
    {
        if (!workbook.TryGetWorksheet("BMA", out var ws)) return;
        // An empty sheet gives 0, so the range below is empty and no blocks are found.
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var sections = new Dictionary<string, (int Start, int End)>(StringComparer.OrdinalIgnoreCase);
        var marks = Enumerable.Range(1, lastRow)
            .Where(r => ws.Cell(r, 1).GetString().Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        for (var i = 0; i < marks.Length; i++)
        {
            var name = ws.Cell(marks[i], 1).GetString().Trim()[Prefix.Length..].Trim();
            // Each block runs from the row after its marker to the row before the next marker, and
            // the last block runs to the final used row. With markers at rows 3 and 10 and a last
            // row of 20, the blocks are rows 4–9 and 11–20. The first row of each block is its
            // header row.
            if (!sections.TryAdd(name, (marks[i] + 1, i + 1 < marks.Length ? marks[i + 1] - 1 : lastRow)))
                throw new InvalidDataException($"BMA: duplicate section '{name}'.");
        }

        if (sections.TryGetValue("Insurance settings", out var settings))
        {
            var target = new BermudaInsuranceSettingsInput();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts one row past the block start to skip the header row. Blank names are skipped,
            // and each setting may appear only once.
            for (var r = settings.Start + 1; r <= settings.End; r++)
            {
                var name = Text(ws.Cell(r, 1));
                if (name.Length == 0) continue;
                if (!Schema<BermudaInsuranceSettingsInput>.Names.TryGetValue(name, out var p) || !seen.Add(name))
                    throw new InvalidDataException($"BMA!A{r}: unknown or duplicate insurance setting '{name}'.");
                Assign(target, p, ws.Cell(r, 2));
            }
            // The settings object is replaced as a whole, so a setting missing from the block
            // keeps the default of a new object, not the earlier value.
            run.BermudaInsuranceSettings = target;
        }

        Collection("Life exposures", run.BermudaLifeExposures);
        Collection("Insurance shocks", run.BermudaInsuranceShocks);
        // The wide cashflow layout is tried first. When it returns false, the block, if present,
        // is read as an ordinary long table.
        if (!TryImportCashflows())
            Collection("Insurance cashflows", run.BermudaInsuranceCashflows);
        Collection("VA exposures", run.BermudaVaExposures);
        Collection("Non-life exposures", run.BermudaNonLifeExposures);
        Collection("Non-life factors", run.BermudaNonLifeFactors);
        Collection("Non-life correlations", run.BermudaNonLifeCorrelations);
        Collection("Catastrophes", run.BermudaCatastrophes);

        // Reads a wide layout in which fixed columns give group, scenario and currency, and every
        // other header has the form timeY|component, such as 2.5Y|GuaranteedNetCashflow. Returns
        // false when the block is absent or has a TimeYears header, leaving that long form to
        // Collection.
        bool TryImportCashflows()
        {
            if (!sections.TryGetValue("Insurance cashflows", out var s)) return false;
            var headers = ws.Row(s.Start).CellsUsed()
                .Select(c => (Column: c.Address.ColumnNumber, Name: Text(c))).ToArray();
            // Unlike Collection, header matching here is exact and case-sensitive.
            var horizontal = !headers.Any(c => c.Name == nameof(BermudaInsuranceCashflowInput.TimeYears));
            if (!horizontal) return false;
            var flat = headers.Where(c => !c.Name.Contains('|')).ToDictionary(c => c.Name, c => c.Column);
            if (!flat.TryGetValue(nameof(BermudaInsuranceCashflowInput.GroupId), out var groupCol)
                || !flat.ContainsKey(nameof(BermudaInsuranceCashflowInput.Scenario))
                || !flat.ContainsKey(nameof(BermudaInsuranceCashflowInput.Currency)))
                throw new InvalidDataException("BMA Insurance cashflows require GroupId, Scenario and Currency.");
            var parsed = new List<BermudaInsuranceCashflowInput>();
            // Rows with a blank GroupId are skipped. Each remaining row yields one input per time
            // that has at least one filled amount.
            for (var row = s.Start + 1; row <= s.End; row++)
            {
                var group = Text(ws.Cell(row, groupCol));
                if (group.Length == 0) continue;
                var byTime = new Dictionary<double, BermudaInsuranceCashflowInput>();
                foreach (var h in headers.Where(c => c.Name.Contains('|')))
                {
                    var split = h.Name.Split('|');
                    // The time is the number before a trailing Y, parsed with invariant culture.
                    // "10Y|GuaranteedNetCashflow" gives 10, while "10|GuaranteedNetCashflow" or a
                    // header with two pipes throws.
                    if (split.Length != 2 || !split[0].EndsWith('Y')
                        || !double.TryParse(split[0][..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                        throw new InvalidDataException($"Invalid horizontal BMA cashflow header {h.Name}");
                    var raw = Text(ws.Cell(row, h.Column));
                    if (raw.Length == 0) continue;
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v))
                        throw new InvalidDataException($"Invalid horizontal BMA cashflow amount.");
                    // Components sharing a time in one row fill the same item. For example,
                    // 5Y|GuaranteedNetCashflow = 100 and 5Y|FutureDiscretionaryBenefits = 20
                    // produce one item at time 5 holding both values; an unfilled component keeps
                    // its default.
                    if (!byTime.TryGetValue(t, out var item))
                        byTime[t] = item = new()
                        {
                            GroupId = group,
                            Scenario = Text(ws.Cell(row, flat["Scenario"])),
                            Currency = Text(ws.Cell(row, flat["Currency"])),
                            TimeYears = t
                        };
                    switch (split[1])
                    {
                        case nameof(item.GuaranteedNetCashflow): item.GuaranteedNetCashflow = v; break;
                        case nameof(item.FutureDiscretionaryBenefits): item.FutureDiscretionaryBenefits = v; break;
                        default: throw new InvalidDataException($"Unknown horizontal cashflow component {split[1]}");
                    }
                }
                // Items are ordered by time within each row, and rows keep sheet order.
                parsed.AddRange(byTime.Values.OrderBy(x => x.TimeYears));
            }
            run.BermudaInsuranceCashflows.Clear();
            run.BermudaInsuranceCashflows.AddRange(parsed);
            return true;
        }

        // Maps each header to a property of T case-insensitively, then builds one T per data row.
        // Every settable property except Source needs a header, so an absent optional value is
        // shown by a blank cell, not a missing column.
        void Collection<T>(string section, List<T> destination) where T : new()
        {
            if (!sections.TryGetValue(section, out var s)) return;
            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ws.Row(s.Start).CellsUsed())
            {
                var name = Text(c);
                if (name.Length == 0) continue;
                if (!Schema<T>.Names.ContainsKey(name) || !headers.TryAdd(name, c.Address.ColumnNumber))
                    throw new InvalidDataException($"BMA!{c.Address}: unknown or duplicate {section} header '{name}'.");
            }
            foreach (var p in Schema<T>.Properties)
                if (p.Name != "Source" && !headers.ContainsKey(p.Name))
                    throw new InvalidDataException($"BMA/{section}: missing header {p.Name}. Nullable input CELLS may be blank, not their headers.");
            var cols = Schema<T>.Properties.Where(p => headers.ContainsKey(p.Name))
                .Select(p => (Property: p, Column: headers[p.Name])).ToArray();
            var rows = new List<T>();
            for (var r = s.Start + 1; r <= s.End; r++)
            {
                // A row whose mapped cells are all empty is skipped. This also drops rows that
                // WriteInputs leaves blank for objects with no non-null values.
                if (!cols.Any(c => !ws.Cell(r, c.Column).IsEmpty())) continue;
                var target = new T();
                foreach (var c in cols) Assign(target, c.Property, ws.Cell(r, c.Column));
                rows.Add(target);
            }
            destination.Clear();
            destination.AddRange(rows);
        }
    }

    /// <summary>
    /// Uses the value Excel cached rather than evaluating formulas, so a formula with an error or
    /// no cached result stops the import. Numbers use round-trip invariant formatting, so 0.1 reads
    /// as "0.1" whatever the machine's locale.
    /// </summary>
    private static string Text(IXLCell cell)
    {
        var v = cell.CachedValue;
        if (v.IsError || (cell.HasFormula && v.IsBlank))
            throw new InvalidDataException($"BMA!{cell.Address}: formula cache missing/error. Recalculate and save in Excel, or supply an explicit value.");
        return (v.IsNumber ? v.GetNumber().ToString("R", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture)).Trim();
    }

    /// <summary>
    /// Wraps format, argument and overflow failures in InvalidDataException carrying the cell
    /// address and property name. Other exception types pass through unchanged.
    /// </summary>
    private static void Assign<T>(T target, PropertyInfo p, IXLCell cell)
    {
        try { p.SetValue(target, Parse(Text(cell), p.PropertyType)); }
        catch (Exception exn) when (exn is FormatException or ArgumentException or OverflowException)
        { throw new InvalidDataException($"BMA!{cell.Address} ({p.Name}): {exn.Message}", exn); }
    }

    /// <summary>
    /// Strings are returned as they are, even when blank. A blank cell becomes null only for
    /// nullable properties. For a plain bool a blank means false, while for a number it fails
    /// instead of becoming 0.
    /// </summary>
    private static object? Parse(string text, Type type)
    {
        if (type == typeof(string)) return text;
        var nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null && text.Length == 0) return null;
        type = nullable ?? type;
        if (type == typeof(bool))
            return text.ToUpperInvariant() switch { "FALSE" or "NO" or "0" or "" => false, "TRUE" or "YES" or "1" => true, _ => throw new FormatException("Use TRUE/FALSE. Blank confirmations mean false.") };
        if (type.IsEnum)
        {
            // Only names are accepted, matched case-insensitively. The check runs first because
            // Enum.Parse on its own would also accept numeric text.
            if (!Enum.GetNames(type).Any(x => x.Equals(text, StringComparison.OrdinalIgnoreCase)))
                throw new FormatException("Use one of the named categories; numbers are not accepted.");
            return Enum.Parse(type, text, true);
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d))
            throw new FormatException("A finite number is required. Amounts use full currency units; rates use decimals. Enter 0 explicitly where appropriate.");
        // Integers must be whole and within range: "3" or "3.0" give 3, while "3.5" throws. Every
        // other target type receives the double unchanged.
        if (type == typeof(int))
        {
            if (d != Math.Truncate(d) || d is < int.MinValue or > int.MaxValue)
                throw new FormatException("An integer is required.");
            return (int)d;
        }
        return d;
    }

    /// <summary>
    /// Appends below any used content, leaving one blank row, in the layout Import reads: a marker
    /// row, a header row, then data. Settings get one name/value row per property, and each other
    /// block gets one column per property in Schema order.
    /// </summary>
    public static void WriteInputs(IXLWorksheet ws, RunModel run)
    {
        var r = (ws.LastRowUsed()?.RowNumber() ?? 0) + 2;
        Section(ws, r++, "Insurance settings", 3);
        Headers(ws, r++, ["Setting", "Value", "Source / note"]);
        foreach (var p in Schema<BermudaInsuranceSettingsInput>.Properties)
        {
            ws.Cell(r, 1).Value = p.Name;
            Put(ws.Cell(r, 2), p.GetValue(run.BermudaInsuranceSettings));
            ws.Cell(r++, 3).Value = "Insurance-only overlay; FULL currency units. See docs/BERMUDA_INSURANCE.md.";
        }
        Table(ws, ref r, "Life exposures", run.BermudaLifeExposures);
        Table(ws, ref r, "Insurance shocks", run.BermudaInsuranceShocks);
        Table(ws, ref r, "Insurance cashflows", run.BermudaInsuranceCashflows);
        Table(ws, ref r, "VA exposures", run.BermudaVaExposures);
        Table(ws, ref r, "Non-life exposures", run.BermudaNonLifeExposures);
        Table(ws, ref r, "Non-life factors", run.BermudaNonLifeFactors);
        Table(ws, ref r, "Non-life correlations", run.BermudaNonLifeCorrelations);
        Table(ws, ref r, "Catastrophes", run.BermudaCatastrophes);
        // Forces the widths of the first 15 columns into the 18 to 40 range.
        for (var i = 1; i <= 15; i++) ws.Column(i).Width = Math.Clamp(ws.Column(i).Width, 18, 40);
    }

    /// <summary>
    /// Merges the marker cell across the block's width so the label spans the table, then styles
    /// it.
    /// </summary>
    private static void Section(IXLWorksheet ws, int row, string name, int cols)
    {
        ws.Cell(row, 1).Value = Prefix + name;
        ws.Range(row, 1, row, cols).Merge();
        HeaderStyle(ws.Range(row, 1, row, cols));
    }

    private static void Headers(IXLWorksheet ws, int row, string[] names)
    {
        for (var i = 0; i < names.Length; i++) ws.Cell(row, i + 1).Value = names[i];
        ws.Range(row, 1, row, names.Length).Style.Font.Bold = true;
        ws.Range(row, 1, row, names.Length).Style.Fill.BackgroundColor = XLColor.FromHtml(RegimePalette.Bermuda.Tint);
        ws.Range(row, 1, row, names.Length).Style.Alignment.WrapText = true;
        ws.Row(row).Height = 32;
    }

    /// <summary>
    /// Bold white text on a fixed fill colour, used for block marker rows.
    /// </summary>
    private static void HeaderStyle(IXLRange range)
    {
        range.Style.Font.Bold = true;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#235E4A");
    }

    /// <summary>
    /// Advances r past a blank spacer row, the marker, the headers and one row per value, leaving
    /// it on the next free row for the following table.
    /// </summary>
    private static void Table<T>(IXLWorksheet ws, ref int r, string section, IEnumerable<T> values)
    {
        r++;
        var props = Schema<T>.Properties;
        Section(ws, r++, section, props.Length);
        Headers(ws, r++, props.Select(p => p.Name).ToArray());
        foreach (var value in values)
        {
            for (var c = 0; c < props.Length; c++) Put(ws.Cell(r, c + 1), props[c].GetValue(value));
            r++;
        }
    }

    /// <summary>
    /// A null leaves the cell blank, which Parse reads back as null for nullable properties. Inputs
    /// are coloured blue. Doubles get a four-decimal display with negatives in red parentheses and
    /// zero as a dash; the stored value is unchanged. Other values are written as their ToString
    /// text, so enum values appear as their names.
    /// </summary>
    private static void Put(IXLCell cell, object? value)
    {
        if (value is null) return;
        cell.Style.Font.FontColor = XLColor.Blue;
        if (value is bool b) cell.Value = b;
        else if (value is double d) { cell.Value = d; cell.Style.NumberFormat.Format = "#,##0.0000;[Red](#,##0.0000);-"; }
        else if (value is int i) cell.Value = i;
        else cell.Value = value.ToString() ?? "";
    }

    /// <summary>
    /// Recreates the three result sheets, then appends status lines to the charge sheet. That sheet
    /// is looked up only after Replace has created it.
    /// </summary>
    public static void WriteResults(XLWorkbook workbook, BermudaInsuranceCalculationResult result, string currency)
    {
        Replace("BMA Insurance", result.Charges);
        Replace("BMA Insurance Detail", result.Details);
        // Issue strings are wrapped in an anonymous type so that Replace writes them under an
        // Issue header.
        Replace("BMA Insurance Issues", result.Issues.Select(x => new { Issue = x }));
        var ws = workbook.Worksheet("BMA Insurance");
        // After Replace the header row is in use, so the notes start two rows below the last
        // charge row.
        var r = (ws.LastRowUsed()?.RowNumber() ?? 1) + 2;
        ws.Cell(r++, 1).Value = result.Status + "; amounts in " + currency + " full units; gross/net = without/with management actions.";
        ws.Cell(r++, 1).Value = result.CoverageNote;
        ws.Cell(r++, 1).Value = $"LT transition weight: {result.LongTermTransitionWeight:R}";
        ws.Cell(r, 1).Value = $"Run-scoped discount factors: {result.DiscountFactorCalculations} evaluations / {result.DiscountFactorRequests} requests.";
        // Deletes any existing sheet of that name, so earlier content on it is lost. Columns come
        // from every readable public property of T in reflection order, not Schema order. Setters
        // are not required, which lets anonymous types be written.
        void Replace<T>(string name, IEnumerable<T> values)
        {
            if (workbook.TryGetWorksheet(name, out var old)) old.Delete();
            var w = workbook.Worksheets.Add(name);
            var props = typeof(T).GetProperties().Where(p => p.CanRead).ToArray();
            Headers(w, 1, props.Select(p => p.Name).ToArray());
            var row = 2;
            foreach (var value in values)
            {
                for (var c = 0; c < props.Length; c++) Put(w.Cell(row, c + 1), props[c].GetValue(value));
                row++;
            }
            w.Columns(1, props.Length).Width = 25;
            w.Column(1).Width = 38;
            w.SheetView.FreezeRows(1);
        }
    }

    /// <summary>
    /// Caches, once per T, the public instance properties that can be read and written and take no
    /// index, ordered by metadata token. This order sets the column order when writing, and Names
    /// gives the case-insensitive lookup used when reading.
    /// </summary>
    private static class Schema<T>
    {
        internal static readonly PropertyInfo[] Properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken)
            .ToArray();
        internal static readonly Dictionary<string, PropertyInfo> Names = Properties.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
    }
}
