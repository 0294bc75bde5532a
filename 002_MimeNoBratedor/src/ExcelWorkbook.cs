using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MimeNo.Bratedor;

/// <summary>
/// Reads and writes xlsx packages directly (ZipArchive and XDocument). Cells read as string,
/// double, bool, null or <see cref="FormulaCell"/>; numbers are never turned into dates, so a date
/// column reads as Excel serials. Writing also takes DateTime, shown as yyyy-mm-dd.
/// </summary>
public static class ExcelWorkbook
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string Sheet = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";
    /// <summary>The custom property a stamp is kept under, as the optimiser's output keeps it.</summary>
    public const string StampProperty = "SCR Calculator licence";

    /// <summary>Zero-based column index to letters: 0 is A, 25 is Z, 26 is AA.</summary>
    public static string ColumnName(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// The sheets of a package by name, in workbook order. With provenance validation, a formula
    /// outside the Guide sheet is refused: a study reads the values the workbook holds, not values
    /// computed from elsewhere.
    /// </summary>
    public static Dictionary<string, SheetData> ReadBytes(byte[] package, bool validateProvenance = true)
    {
        using var zip = new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read);
        XDocument Part(string path) => zip.GetEntry(path) is { } entry ? Load(entry) : throw new InvalidDataException($"The workbook lacks {path}.");
        var links = Part("xl/_rels/workbook.xml.rels").Root!.Elements(P + "Relationship").ToList();
        string Target(XElement link) => (string)link.Attribute("Target")! is var t && t.StartsWith('/') ? t.TrimStart('/') : "xl/" + t;
        var shared = links.FirstOrDefault(l => ((string?)l.Attribute("Type"))?.EndsWith("/sharedStrings", StringComparison.Ordinal) == true) is { } sharedLink
            ? Part(Target(sharedLink)).Root!.Elements(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToArray() : [];
        var sheets = new Dictionary<string, SheetData>(StringComparer.Ordinal);
        foreach (var sheet in Part("xl/workbook.xml").Root!.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
        {
            string name = (string)sheet.Attribute("name")!;
            var link = links.FirstOrDefault(l => (string?)l.Attribute("Id") == (string?)sheet.Attribute(R + "id"));
            if (link is null || (string?)link.Attribute("TargetMode") == "External" || zip.GetEntry(Target(link)) is null) continue;
            var rows = new List<object[]>();
            foreach (var row in Part(Target(link)).Root!.Element(S + "sheetData")?.Elements(S + "row") ?? [])
            {
                int index = (int?)row.Attribute("r") is { } r ? r - 1 : rows.Count;
                var cells = new SortedDictionary<int, object>();
                int next = 0;
                foreach (var cell in row.Elements(S + "c"))
                {
                    int column = (string?)cell.Attribute("r") is { } reference ? Column(reference) : next;
                    next = column + 1;
                    var value = Value(cell, shared);
                    if (cell.Element(S + "f") is { } formula)
                    {
                        if (validateProvenance && name != "Guide")
                            throw new InputException($"{name}!{ColumnName(column)}{index + 1}: input formulas are not accepted; enter values.");
                        if (value is double cached && formula.Value.Length > 0) value = new FormulaCell(formula.Value, cached);
                    }
                    if (value is not null) cells[column] = value;
                }
                if (cells.Count == 0) continue;
                while (rows.Count < index) rows.Add([]);
                var values = new object[cells.Keys.Max() + 1];
                foreach (var (column, value) in cells) values[column] = value;
                if (index < rows.Count) rows[index] = values; else rows.Add(values);
            }
            sheets[name] = new SheetData(name, rows);
        }
        return sheets;
    }

    private static object? Value(XElement cell, string[] shared)
    {
        string? text = cell.Element(S + "v")?.Value;
        switch ((string?)cell.Attribute("t"))
        {
            case "s": return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i >= 0 && i < shared.Length ? shared[i] : null;
            case "inlineStr": return string.Concat(cell.Descendants(S + "t").Select(t => t.Value));
            case "b": return text == "1";
            case "str" or "e": return text;
            default: return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : text is null or "" ? null : text;
        }
    }

    /// <summary>One-based column of an A1 reference, zero-based here.</summary>
    private static int Column(string reference)
    {
        int column = 0;
        foreach (char c in reference.TakeWhile(char.IsLetter)) column = column * 26 + char.ToUpperInvariant(c) - 'A' + 1;
        return column - 1;
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256L << 20 });
        return XDocument.Load(reader);
    }

    /// <summary>An xlsx package of the sheets, with each sheet's list validations.</summary>
    public static byte[] WriteBytes(IEnumerable<SheetData> sheets, IReadOnlyDictionary<string, IReadOnlyList<ListValidation>>? validations = null)
        => Write(sheets, validations, null);

    /// <summary>Writes the workbook to a temporary file beside the target and moves it into place.</summary>
    public static void WriteAtomic(string path, IEnumerable<SheetData> sheets, string? stamp = null)
        => WriteBytesAtomic(path, Write(sheets, null, string.IsNullOrWhiteSpace(stamp) ? null : stamp.Trim()));

    public static void WriteBytesAtomic(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path), temporary = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, full, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// A stamp goes into every sheet's centre header and footer, the workbook status and a custom
    /// property, as the optimiser's output carries it.
    /// </summary>
    private static byte[] Write(IEnumerable<SheetData> sheets, IReadOnlyDictionary<string, IReadOnlyList<ListValidation>>? validations, string? stamp)
    {
        var list = sheets.ToList();
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string path, XElement root)
            {
                using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
                using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer);
            }
            XElement Link(string id, string type, string target) => new(P + "Relationship", new XAttribute("Id", id),
                new XAttribute("Type", "http://schemas.openxmlformats.org/" + type), new XAttribute("Target", target));
            Add("[Content_Types].xml", new XElement(Types + "Types",
                new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(Types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(Types + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
                list.Select((_, i) => new XElement(Types + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i + 1}.xml"), new XAttribute("ContentType", Sheet))),
                stamp is null ? null : new[] {
                    new XElement(Types + "Override", new XAttribute("PartName", "/docProps/core.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.core-properties+xml")),
                    new XElement(Types + "Override", new XAttribute("PartName", "/docProps/custom.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.custom-properties+xml")) }));
            Add("_rels/.rels", new XElement(P + "Relationships", Link("rId1", "officeDocument/2006/relationships/officeDocument", "xl/workbook.xml"),
                stamp is null ? null : new[] { Link("rId2", "package/2006/relationships/metadata/core-properties", "docProps/core.xml"),
                    Link("rId3", "officeDocument/2006/relationships/custom-properties", "docProps/custom.xml") }));
            Add("xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
                new XElement(S + "sheets", list.Select((sheet, i) => new XElement(S + "sheet", new XAttribute("name", sheet.Name),
                    new XAttribute("sheetId", i + 1), new XAttribute(R + "id", $"rId{i + 1}"))))));
            Add("xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
                list.Select((_, i) => Link($"rId{i + 1}", "officeDocument/2006/relationships/worksheet", $"worksheets/sheet{i + 1}.xml")),
                Link($"rId{list.Count + 1}", "officeDocument/2006/relationships/styles", "styles.xml")));
            // Style 1 is the bold header row, style 2 a date.
            Add("xl/styles.xml", new XElement(S + "styleSheet",
                new XElement(S + "numFmts", new XAttribute("count", 1), new XElement(S + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "yyyy-mm-dd"))),
                new XElement(S + "fonts", new XAttribute("count", 2), Font(false), Font(true)),
                new XElement(S + "fills", new XAttribute("count", 2), new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "none"))),
                    new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "gray125")))),
                new XElement(S + "borders", new XAttribute("count", 1), new XElement(S + "border", new XElement(S + "left"), new XElement(S + "right"),
                    new XElement(S + "top"), new XElement(S + "bottom"), new XElement(S + "diagonal"))),
                new XElement(S + "cellStyleXfs", new XAttribute("count", 1), new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0),
                    new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                new XElement(S + "cellXfs", new XAttribute("count", 3), Format(0, 0), Format(0, 1), Format(164, 0)),
                new XElement(S + "cellStyles", new XAttribute("count", 1), new XElement(S + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))));
            for (int i = 0; i < list.Count; i++)
            {
                var rules = validations is not null && validations.TryGetValue(list[i].Name, out var found) ? found : [];
                Add($"xl/worksheets/sheet{i + 1}.xml", new XElement(S + "worksheet",
                    new XElement(S + "sheetData", list[i].Rows.Select((row, r) => new XElement(S + "row", new XAttribute("r", r + 1),
                        row.Select((value, c) => Cell(ColumnName(c) + (r + 1).ToString(CultureInfo.InvariantCulture), value, r == 0))))),
                    rules.Count == 0 ? null : new XElement(S + "dataValidations", new XAttribute("count", rules.Count),
                        rules.Select(rule => new XElement(S + "dataValidation", new XAttribute("type", "list"), new XAttribute("allowBlank", 1),
                            new XAttribute("showErrorMessage", 1), new XAttribute("sqref", rule.Range), new XElement(S + "formula1", rule.Formula)))),
                    stamp is null ? null : new XElement(S + "headerFooter", new XElement(S + "oddHeader", "&C" + stamp.Replace("&", "&&", StringComparison.Ordinal)),
                        new XElement(S + "oddFooter", "&C" + stamp.Replace("&", "&&", StringComparison.Ordinal)))));
            }
            if (stamp is not null)
            {
                XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties", custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties",
                    vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
                Add("docProps/core.xml", new XElement(cp + "coreProperties", new XElement(cp + "contentStatus", stamp)));
                Add("docProps/custom.xml", new XElement(custom + "Properties", new XAttribute(XNamespace.Xmlns + "vt", vt),
                    new XElement(custom + "property", new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"), new XAttribute("pid", 2),
                        new XAttribute("name", StampProperty), new XElement(vt + "lpwstr", stamp))));
            }
        }
        return output.ToArray();
    }

    private static XElement Font(bool bold) => new(S + "font", bold ? new XElement(S + "b") : null, new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri")));

    private static XElement Format(int numberFormat, int font) => new(S + "xf", new XAttribute("numFmtId", numberFormat), new XAttribute("fontId", font),
        new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0), numberFormat == 0 ? null : new XAttribute("applyNumberFormat", 1), font == 0 ? null : new XAttribute("applyFont", 1));

    /// <summary>
    /// A non-finite number is written as #N/A, since a package cannot hold it; other values
    /// that are not numbers, booleans, dates or formulas are written as their invariant text.
    /// </summary>
    private static XElement? Cell(string reference, object? value, bool header)
    {
        if (value is null) return null;
        var cell = new XElement(S + "c", new XAttribute("r", reference), header ? new XAttribute("s", 1) : null);
        string Number(double x) => x.ToString("R", CultureInfo.InvariantCulture);
        switch (value)
        {
            case FormulaCell formula: cell.Add(new XElement(S + "f", formula.Formula), double.IsFinite(formula.CachedValue) ? new XElement(S + "v", Number(formula.CachedValue)) : null); break;
            case bool flag: cell.Add(new XAttribute("t", "b"), new XElement(S + "v", flag ? 1 : 0)); break;
            case DateTime date: cell.SetAttributeValue("s", 2); cell.Add(new XElement(S + "v", Number(date.ToOADate()))); break;
            case double or float or decimal or int or long or short or byte or uint or ulong:
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsFinite(number)) cell.Add(new XElement(S + "v", Number(number)));
                else cell.Add(new XAttribute("t", "e"), new XElement(S + "v", "#N/A"));
                break;
            default:
                cell.Add(new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"),
                    Convert.ToString(value, CultureInfo.InvariantCulture))));
                break;
        }
        return cell;
    }
}
