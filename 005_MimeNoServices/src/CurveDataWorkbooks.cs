/*
 * Opens, classifies and reads curve data workbooks, and writes example workbooks and styled sheet
 * content. Every read of a file goes through ReadBytes, which copies the file into memory,
 * validates it and hashes it. DetectKind then opens that in-memory copy with ClosedXML and
 * classifies it, first from a Manifest sheet and otherwise from which sheets are present.
 * WrongWorkbookMessage builds on DetectKind to explain a mismatch with the requested regime. The
 * reading helpers find a header row by name, map header text to column numbers and pull typed
 * values by column name, using fallbacks or null for absent columns and blank cells; the writing
 * helpers lay out titles, headers and rows in the shared colours.
 */
using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Models;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MimeNo.Services;

/// <summary>Template-produced curve data workbooks (ALVIRIO/ICS, and the wider regulatory regime
/// set): detection, resolution and safe reading. Reading uses a private copy of the file so
/// a workbook the user holds open in Excel cannot be locked or partially read.</summary>
public static class CurveDataWorkbooks
{
    /// <summary>The regime curve sheets a regulatory curve data workbook carries (Bermuda,
    /// LICAT, MCT, NAIC, CROSS, LAGIC, HKRBC, SGRBC, SST, SAM).</summary>
    private static readonly string[] RegimeCurveSheets =
        ["Bermuda", "LICAT", "MCT", "NAIC", "CROSS", "LAGIC", "HKRBC", "SGRBC", "SST", "SAM"];

    /// <summary>
    /// Shared palette: Dark fills sheet titles, Blue fills header rows, Yellow with blue text marks
    /// input cells, and the three Market colours are applied together by PaintMarket.
    /// </summary>
    internal static readonly XLColor Dark = XLColor.FromHtml("#17365D");
    internal static readonly XLColor Blue = XLColor.FromHtml("#5B9BD5");
    internal static readonly XLColor Light = XLColor.FromHtml("#D9EAF7");
    internal static readonly XLColor Yellow = XLColor.FromHtml("#FFF2CC");
    internal static readonly XLColor MarketFill = XLColor.FromHtml("#F9D0D5");   // dull red — market values
    internal static readonly XLColor MarketText = XLColor.FromHtml("#A4161A");
    internal static readonly XLColor MarketBorder = XLColor.FromHtml("#E8838F");

    /// <summary>Writes both engine-generated examples (ALVIRIO and ICS) into the folder; returns
    /// (alvirio path, ics path).</summary>
    public static (string SolvencyIIPath, string IcsPath) WriteExamples(string folder)
    {
        // A null or blank folder throws before anything touches the disk; CreateDirectory does
        // nothing when the folder already exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        string alvirio = Path.Combine(folder, "SCR_CurveData_SolvencyII_Example.xlsx");
        string ics = Path.Combine(folder, "SCR_CurveData_ICS_Example.xlsx");
        // The paths are returned in the same order as the tuple members, the ALVIRIO file first.
        AlvirioCurveDataWorkbook.Write(alvirio, CurveBuildDemoData.SolvencyIiExample());
        IcsCurveDataWorkbook.Write(ics, CurveBuildDemoData.IcsExample());
        return (alvirio, ics);
    }

    /// <summary>Writes the engine-generated full-regime example (Bermuda, LICAT, MCT, NAIC,
    /// CROSS, LAGIC, HKRBC, SGRBC, SST, SAM) into the folder; returns its path.</summary>
    public static string WriteRegulatoryExample(string folder)
    {
        // Same folder handling as WriteExamples, but this writes a single regime workbook built
        // from the regulatory demo data.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "SCR_CurveData_Regulatory_Example.xlsx");
        RegulatoryCurveDataWorkbook.Write(path, RegulatoryCurveDemoData.Create());
        return path;
    }

    /// <summary>
    /// Goes through ReadBytes, so the same path, extension, size and zip checks and the same
    /// file-sharing mode apply; the hash is discarded and any read failure propagates to the
    /// caller.
    /// </summary>
    public static CurveDataWorkbookKind DetectKind(string path)
    {
        (byte[] bytes, _) = ReadBytes(path);
        using MemoryStream stream = new(bytes, writable: false);
        using XLWorkbook workbook = new(stream);
        return DetectKind(workbook);
    }

    internal static CurveDataWorkbookKind DetectKind(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);

        // The Manifest is read top to bottom and the first decisive row wins. A SchemaVersion
        // value that matches none of the known prefixes does not stop the scan: it falls through
        // to later rows and then to the sheet-presence tests below.
        IXLWorksheet? manifest = Sheet(workbook, "Manifest");
        if (manifest is not null)
        {
            foreach (IXLRow row in manifest.RowsUsed())
            {
                string key = row.Cell(1).GetString().Trim();
                string value = row.Cell(2).GetString().Trim();
                if (key.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase))
                {
                    // The SCR-CURVEDATA and SCR-REGCURVES values match by prefix, so a value such
                    // as SCR-CURVEDATA-2 still reads as Combined; the ICS value must match
                    // exactly.
                    if (value.StartsWith("SCR-CURVEDATA", StringComparison.OrdinalIgnoreCase)) return CurveDataWorkbookKind.Combined;
                    if (value.StartsWith("SCR-REGCURVES", StringComparison.OrdinalIgnoreCase)) return CurveDataWorkbookKind.Regulatory;
                    if (value.Equals("ICS-APP-1.0", StringComparison.OrdinalIgnoreCase)) return CurveDataWorkbookKind.Ics;
                }
                // Because rows are scanned in order, a TemplateVersion row that comes before a
                // SchemaVersion row decides the kind, but only when a Runs sheet also exists.
                if (key.Equals("TemplateVersion", StringComparison.OrdinalIgnoreCase) && Sheet(workbook, "Runs") is not null)
                    return CurveDataWorkbookKind.SolvencyII;
            }
        }
        // ALVIRIO_Runs or ICS_Run marks the combined ALVIRIO/ICS edition, so this test has to run before
        // the looser Runs and MarketQuotes tests below.
        if (Sheet(workbook, "ALVIRIO_Runs") is not null || Sheet(workbook, "ICS_Run") is not null) return CurveDataWorkbookKind.Combined;
        // Each fallback needs both of its sheets. A workbook that has Runs and MarketCurves is
        // SolvencyII even if it also carries regime sheets, because this test runs before the
        // Regulatory test.
        if (Sheet(workbook, "Runs") is not null && Sheet(workbook, "MarketCurves") is not null) return CurveDataWorkbookKind.SolvencyII;
        if (Sheet(workbook, "MarketQuotes") is not null && Sheet(workbook, "Currencies") is not null) return CurveDataWorkbookKind.Ics;
        if (Sheet(workbook, "MarketCurves") is not null && RegimeCurveSheets.Any(n => Sheet(workbook, n) is not null)) return CurveDataWorkbookKind.Regulatory;
        return CurveDataWorkbookKind.Unknown;
    }

    /// <summary>Why a workbook cannot run the requested build — empty when it can, and also
    /// when the workbook cannot be opened or recognised (the normal read error will explain
    /// that better).</summary>
    public static string WrongWorkbookMessage(string path, CurveBuildRegime regime)
    {
        CurveDataWorkbookKind detected;
        // Any failure to read or open the file (other than running out of memory) yields an empty
        // message, so the caller's normal read path reports the real error.
        try { detected = DetectKind(path); } catch (Exception ex) when (ex is not OutOfMemoryException) { return string.Empty; }
        return WrongWorkbookMessage(detected, Path.GetFileName(path), regime);
    }

    internal static string WrongWorkbookMessage(CurveDataWorkbookKind kind, string fileName, CurveBuildRegime regime)
    {
        // For example, an Ics workbook offered for a regime whose needed kind is SolvencyII falls
        // through to the message, which lists the regimes the Ics workbook serves.
        CurveDataWorkbookKind needed = CurveBuildWorkflow.WorkbookKind(regime);
        // The Combined kind never produces a message, whatever regime is asked for, and neither
        // does Unknown.
        if (kind == CurveDataWorkbookKind.Unknown || kind == CurveDataWorkbookKind.Combined || kind == needed) return string.Empty;
        string regimeLabel = CurveSources.RegimeLabel(regime);
        // The workbook serves other regimes but not this one: say which.
        string served = string.Join(", ", CurveBuildWorkflow.RegimesServed(kind).Select(CurveSources.RegimeLabel));
        return $"{fileName} is the {CurveBuildWorkflow.WorkbookTitle(kind)} workbook of an earlier release (for {served}); " +
               $"the {regimeLabel} curves come from a curve data workbook that includes {regimeLabel} " +
               $"(Create curve data workbook… on the Curve builder page) or the {CurveBuildWorkflow.WorkbookTitle(needed)} workbook.";
    }

    internal static (byte[] Bytes, string Hash) ReadBytes(string? path)
    {
        // The checks run in this order (path, existence, extension) so each failure gets its own
        // message before the file is opened.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A workbook path is required.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("The curve data workbook could not be found.", path);
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{Path.GetFileName(path)} is not an .xlsx workbook.");

        // Opening with ReadWrite and Delete sharing lets the copy succeed while another program,
        // such as Excel, holds the file open for writing.
        const FileShare share = FileShare.ReadWrite | FileShare.Delete;
        using FileStream source = new(path, FileMode.Open, FileAccess.Read, share);
        using MemoryStream memory = new();
        source.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // The size checks run on the full in-memory copy; the 64 MB limit is 67,108,864 bytes.
        if (bytes.Length == 0) throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");
        if (bytes.Length > 64L * 1024 * 1024)
            throw new InvalidDataException($"{Path.GetFileName(path)} exceeds the 64 MB size limit for curve data workbooks.");
        // Bytes that are not a zip archive make ZipArchive throw; a valid zip without
        // xl/workbook.xml gets the explicit message below.
        using (MemoryStream check = new(bytes, writable: false))
        using (System.IO.Compression.ZipArchive zip = new(check, System.IO.Compression.ZipArchiveMode.Read))
            if (zip.GetEntry("xl/workbook.xml") is null)
                throw new InvalidDataException($"{Path.GetFileName(path)} is not a standard .xlsx workbook.");
        // The hash is SHA-256 over exactly the bytes that will be parsed, written as 64 lowercase
        // hex characters.
        return (bytes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant());
    }

    public static string ResolvePath(string? path, string? mainWorkbookPath)
    {
        // Surrounding whitespace is trimmed first, then any leading or trailing double quotes, as
        // left by a pasted quoted path. The result is not checked for existence.
        string candidate = (path ?? string.Empty).Trim().Trim('"');
        if (candidate.Length == 0) return string.Empty;
        if (Path.IsPathRooted(candidate)) return Path.GetFullPath(candidate);
        // A relative path resolves against the main workbook's folder, or against the current
        // directory when there is no main workbook. For example, data\c.xlsx next to a main
        // workbook in folder W becomes W\data\c.xlsx.
        string root = string.IsNullOrWhiteSpace(mainWorkbookPath)
            ? Directory.GetCurrentDirectory()
            : Path.GetDirectoryName(Path.GetFullPath(mainWorkbookPath))
                ?? Directory.GetCurrentDirectory();
        return Path.GetFullPath(Path.Combine(root, candidate));
    }

    // ---- Shared sheet helpers (internal to the infrastructure project) ----

    internal static IXLWorksheet? Sheet(XLWorkbook workbook, string name) =>
        workbook.TryGetWorksheet(name, out IXLWorksheet? sheet) ? sheet : null;

    internal static int HeaderRow(IXLWorksheet ws, string required)
    {
        // Only rows 1 to 25 are searched, fewer when the sheet ends earlier; an empty sheet has no
        // last row, so the limit stays at 25. The match is trimmed and case-insensitive, and the
        // first matching row wins.
        int lastToScan = Math.Min(ws.LastRowUsed()?.RowNumber() ?? 25, 25);
        for (int r = 1; r <= lastToScan; r++)
            if (ws.Row(r).CellsUsed().Any(cell => cell.GetString().Trim().Equals(required, StringComparison.OrdinalIgnoreCase)))
                return r;
        throw new InvalidDataException($"Sheet '{ws.Name}' does not contain the header '{required}'.");
    }

    /// <summary>Finds whichever of several equivalent header names the sheet carries, and
    /// reports which one was found — for tables a workbook version may name differently
    /// (RawQuote / QuoteToken, VendorFootnote / Source).</summary>
    internal static (int Row, string Name) HeaderRow(IXLWorksheet ws, params string[] candidates)
    {
        // Candidates are tried in the order given, so the first spelling found wins even if a
        // later spelling sits on an earlier row. Only InvalidDataException is caught here.
        foreach (string candidate in candidates)
        {
            try { return (HeaderRow(ws, candidate), candidate); }
            catch (InvalidDataException) { /* try the next spelling */ }
        }
        throw new InvalidDataException($"Sheet '{ws.Name}' does not contain the header '{string.Join("' or '", candidates)}'.");
    }

    /// <summary>
    /// Maps trimmed header text to its column number, case-insensitively. When two cells share the
    /// same header, the first one in CellsUsed order keeps the entry; blank cells are left out.
    /// </summary>
    internal static Dictionary<string, int> Headers(IXLWorksheet ws, int row) => ws.Row(row).CellsUsed()
        .Where(c => c.GetString().Trim().Length > 0)
        .GroupBy(c => c.GetString().Trim(), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);

    internal static IEnumerable<IXLRow> DataRows(IXLWorksheet ws, int header)
    {
        // Every row after the header through the last used row is yielded, blank ones included, so
        // callers must skip empty rows themselves. The row range is fixed when enumeration starts.
        int last = ws.LastRowUsed()?.RowNumber() ?? header;
        for (int row = header + 1; row <= last; row++) yield return ws.Row(row);
    }

    internal static string Text(IXLRow row, Dictionary<string, int> headers, string name, string fallback = "")
    {
        // An absent column and a blank cell both return the fallback.
        if (!headers.TryGetValue(name, out int column)) return fallback;
        IXLCell cell = row.Cell(column);
        // Excel keeps own-dated source anchors as real dates. Format them back to the
        // workbook's own yyyy-MM-dd text so date anchors read the same whether the cell is
        // a typed date or text (a date stored as text is unaffected).
        if (cell.DataType == XLDataType.DateTime && cell.TryGetValue(out DateTime instant))
            return instant.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string value = cell.GetString().Trim();
        return value.Length == 0 ? fallback : value;
    }

    /// <summary>The first present, non-blank value among the given column names — so a
    /// workbook version that renamed a column still reads.</summary>
    internal static string TextEither(IXLRow row, Dictionary<string, int> headers,
        string primary, string alternate, string fallback = "")
    {
        // The primary column's fallback is forced to empty so that a blank primary falls through
        // to the alternate; the caller's fallback applies only when both are blank.
        string value = Text(row, headers, primary, string.Empty);
        return value.Length > 0 ? value : Text(row, headers, alternate, fallback);
    }

    /// <summary>
    /// Returns null for an absent column, an empty cell, unparseable text or a non-finite number.
    /// </summary>
    internal static double? NullableNumber(IXLRow row, Dictionary<string, int> headers, string name)
    {
        if (!headers.TryGetValue(name, out int column)) return null;
        IXLCell cell = row.Cell(column);
        if (cell.IsEmpty()) return null;
        // A typed numeric cell is used directly; otherwise the text is parsed with the invariant
        // culture and thousands separators allowed, so "1,250.5" reads as 1250.5.
        if (cell.TryGetValue(out double typed) && double.IsFinite(typed)) return typed;
        string value = cell.GetString().Trim();
        if (value.Length == 0) return null;
        return double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
            ? parsed : null;
    }

    /// <summary>
    /// A missing or unreadable value becomes the fallback (0 by default), so it cannot be told
    /// apart from a real zero; use NullableNumber when that difference matters.
    /// </summary>
    internal static double Number(IXLRow row, Dictionary<string, int> headers, string name, double fallback = 0) =>
        NullableNumber(row, headers, name) ?? fallback;

    /// <summary>Numeric fallback whose absence is meaningful. Zero is a legitimate value
    /// for many curve parameters, so an absent value stays null rather than reading as
    /// zero.</summary>
    internal static double? NullableNumberEither(IXLRow row, Dictionary<string, int> headers,
        string primary, string alternate) =>
        NullableNumber(row, headers, primary) ?? NullableNumber(row, headers, alternate);

    /// <summary>
    /// Yes, True and Y (any case) and the exact text 1 mean true. Any other non-blank text, such as
    /// N or No, means false; a blank cell returns the fallback.
    /// </summary>
    internal static bool Bool(IXLRow row, Dictionary<string, int> headers, string name, bool fallback = false)
    {
        string value = Text(row, headers, name);
        if (value.Length == 0) return fallback;
        return value.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("True", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Y", StringComparison.OrdinalIgnoreCase) || value == "1";
    }

    /// <summary>An explicitly-written yes/no; absence stays unknown.</summary>
    internal static bool? NullableBool(IXLRow row, Dictionary<string, int> headers, string name) =>
        Text(row, headers, name).Length == 0 ? null : Bool(row, headers, name);

    /// <summary>
    /// An explicit No in the primary column is kept as false, because ?? falls through to the
    /// alternate only when the primary is blank or absent.
    /// </summary>
    internal static bool? NullableBoolEither(IXLRow row, Dictionary<string, int> headers,
        string primary, string alternate) =>
        NullableBool(row, headers, primary) ?? NullableBool(row, headers, alternate);

    /// <summary>
    /// A typed date cell is used as is. Text is tried first against the exact formats, then with
    /// general invariant parsing, and otherwise the fallback is returned. dd/MM/yyyy is day-first,
    /// so 03/04 is read as 3 April.
    /// </summary>
    internal static DateTime Date(IXLRow row, Dictionary<string, int> headers, string name, DateTime fallback)
    {
        if (!headers.TryGetValue(name, out int column)) return fallback;
        IXLCell cell = row.Cell(column);
        if (cell.TryGetValue(out DateTime typed)) return typed;
        string value = cell.GetString().Trim();
        string[] formats = ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy", "d MMMM yyyy"];
        return DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
            ? parsed : fallback;
    }

    /// <summary>
    /// Spaces are removed before the case-insensitive parse, so a cell reading "Foo Bar" matches a
    /// member named FooBar; blank or unmatched text returns the fallback.
    /// </summary>
    internal static T EnumValue<T>(IXLRow row, Dictionary<string, int> headers, string name, T fallback)
        where T : struct, Enum =>
        Enum.TryParse(Text(row, headers, name).Replace(" ", string.Empty), ignoreCase: true, out T parsed)
            ? parsed : fallback;

    internal static void Title(IXLWorksheet ws, int width, string text)
    {
        // The title merges row 1 across at least two columns, even when width is 0 or 1.
        var range = ws.Range(1, 1, 1, Math.Max(2, width));
        range.Merge();
        range.FirstCell().Value = text;
        range.Style.Fill.BackgroundColor = Dark;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
        range.Style.Font.FontSize = 14;
    }

    internal static void Header(IXLWorksheet ws, int row, IReadOnlyList<string> headers)
    {
        for (int i = 0; i < headers.Count; i++) ws.Cell(row, i + 1).Value = headers[i];
        // The header cells are written from column 1, and the styled range spans at least one
        // column even for an empty list.
        var range = ws.Range(row, 1, row, Math.Max(1, headers.Count));
        range.Style.Fill.BackgroundColor = Blue;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
        range.Style.Alignment.WrapText = true;
    }

    internal static void WriteRow(IXLWorksheet ws, int row, IReadOnlyList<object?> values)
    {
        for (int i = 0; i < values.Count; i++)
        {
            // A null value leaves the cell untouched rather than clearing it.
            if (values[i] is null) continue;
            IXLCell cell = ws.Cell(row, i + 1);
            switch (values[i])
            {
                case string s: cell.Value = s; break;
                case DateTime d: cell.Value = d; break;
                // Booleans are written as Yes/No text, which Bool reads back as true and false.
                case bool b: cell.Value = b ? "Yes" : "No"; break;
                case int n: cell.Value = n; break;
                // Long and decimal values are stored as double, so digits beyond double precision
                // are lost; unlisted types are written as invariant-culture text.
                case long n: cell.Value = (double)n; break;
                case double n: cell.Value = n; break;
                case decimal n: cell.Value = (double)n; break;
                default: cell.Value = Convert.ToString(values[i], CultureInfo.InvariantCulture) ?? string.Empty; break;
            }
        }
    }

    internal static void PaintInput(IXLRange range)
    {
        // Input cells get blue text on the Yellow fill.
        range.Style.Font.FontColor = XLColor.Blue;
        range.Style.Fill.BackgroundColor = Yellow;
    }

    /// <summary>Market-data cells: dull red fill.</summary>
    internal static void PaintMarket(IXLRange range)
    {
        IXLStyle style = range.Style;
        style.Fill.BackgroundColor = MarketFill;
        style.Font.FontColor = MarketText;
        // Bold is switched off explicitly so market cells inside a bold header or title range do
        // not inherit bold; each of the four edges gets a thin border in MarketBorder.
        style.Font.Bold = false;
        style.Border.TopBorder = XLBorderStyleValues.Thin;
        style.Border.BottomBorder = XLBorderStyleValues.Thin;
        style.Border.LeftBorder = XLBorderStyleValues.Thin;
        style.Border.RightBorder = XLBorderStyleValues.Thin;
        style.Border.TopBorderColor = MarketBorder;
        style.Border.BottomBorderColor = MarketBorder;
        style.Border.LeftBorderColor = MarketBorder;
        style.Border.RightBorderColor = MarketBorder;
    }
}
