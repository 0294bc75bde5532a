/*
 * Recolours the market-data cells of an xlsx package held in memory and returns a new package, or
 * the very same byte array when nothing needed changing. Mark opens the zip and lets Package map
 * sheet names to their XML parts through workbook.xml and its relationships, then load the shared
 * strings and the stylesheet into a StyleBook. MarkTable, MarkSettings and Legend walk the named
 * sheets through SheetPart, and each cell they touch has its style index swapped by
 * StyleBook.Market for a marked copy of its format. SheetPart and StyleBook edit the XDocuments
 * that Package cached, and each reports through IEdited whether it changed. When the zip is
 * rebuilt, only changed parts are serialised and every other entry is copied through unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using static MimeNo.Bratedor.ExcelWorkbook;

/*
 * The Market data highlight.
 *
 * Marks the market-data cells of a workbook package (Indices, Factors, the
 * current_yield of Assets and initial_assets on Settings) in a cell style of
 * their own, and adds a legend for that style to the Guide sheet.
 *
 * Cell styles are shared. Marking a cell in place would restyle every other
 * cell that shares its xf, so the cell is given a format of its own.
 */
namespace MimeNo.Bratedor
{
    public static partial class BratedorMarketData
    {
        /// <summary>
        /// Name of the named cell style whose xf every marked format points to through xfId;
        /// StyleXf looks it up by this name, so a style of this name already present is reused on a
        /// later run.
        /// </summary>
        public const string StyleName = "Market data";

        /// <summary>
        /// ARGB hex values, the form SpreadsheetML rgb attributes take: the fill foreground, the
        /// colour of each marked font, and the colour of all four border sides.
        /// </summary>
        internal const string FillColour = "FFF9D0D5";
        internal const string TextColour = "FFA4161A";
        internal const string BorderColour = "FFE8838F";

        /// <summary>
        /// Column-A text that identifies the legend row on Guide; Legend searches for it before
        /// inserting, so running Mark again does not add a second legend.
        /// </summary>
        public const string LegendLabel = "Market data";

        /// <summary>
        /// Written into column B of the legend row as an inline string; its length also sets that
        /// row's height in InsertRow.
        /// </summary>
        public const string LegendText = "Market data at the valuation date, the "
            + "last month of Indices and Factors: the index levels on Indices; "
            + "the zero rates, inflation, credit spread and equity returns on "
            + "Factors, whose last row is the market the study starts from; "
            + "each asset's current_yield on Assets; and initial_assets on "
            + "Settings. Update them for your own valuation date.";
        /// <summary>
        /// Column-A label of the row the legend is inserted after when Guide has no relationships
        /// part; when the label is absent the legend goes after the last row with content.
        /// </summary>
        private const string LegendAfter = "Data provenance";

        /// <summary>Every market-data column, by sheet, whatever its row.</summary>
        public static bool IsMarketColumn(string sheet, string header) =>
            sheet switch
            {
                "Indices" => header.Length > 0 && header != "date",
                "Factors" => FactorColumns.Contains(header, System.StringComparer.Ordinal),
                "Assets" => header == "current_yield",
                _ => false,
            };

        /// <summary>
        /// Keys in the Settings key column whose value cell is marked; the key text is trimmed and
        /// compared ordinally, so case must match.
        /// </summary>
        public static IReadOnlyList<string> MarketSettings { get; } =
            ["initial_assets"];

        /// <summary>
        /// Factors headers treated as market data, compared ordinally against the trimmed header
        /// text.
        /// </summary>
        private static readonly string[] FactorColumns =
            new[] { "rate_2y", "rate_5y", "rate_10y", "rate_20y", "rate_30y",
                    "inflation", "credit_oas", "equity_log_return" };

        /// <summary>
        /// SpreadsheetML main namespace, used for every element of the workbook, sheet,
        /// shared-string and style parts.
        /// </summary>
        private static readonly XNamespace S =
            "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute that links each sheet element in workbook.xml to a
        /// relationship Id.
        /// </summary>
        private static readonly XNamespace R =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the Relationship elements inside .rels parts.
        /// </summary>
        private static readonly XNamespace P =
            "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Sheets whose market columns are chosen by IsMarketColumn; a name missing from the
        /// workbook is skipped.
        /// </summary>
        private static readonly string[] Tables = new[] { "Indices", "Factors", "Assets" };

        /// <summary>
        /// Recolours the market-data cells of <paramref name="package"/>, an xlsx
        /// as Excel wrote it, and returns the package that contains the change,
        /// or <paramref name="package"/> itself when nothing changed. Edited
        /// parts are written anew; every other entry is copied through
        /// unchanged.
        /// </summary>
        public static byte[] Mark(byte[] package)
        {
            System.ArgumentNullException.ThrowIfNull(package);
            using var input = new MemoryStream(package, writable: false);
            // Package keeps this archive and loads parts from it on demand, and the copy loop
            // below reads every entry from it, so it must stay open until the output is written.
            using var zip = new ZipArchive(input, ZipArchiveMode.Read);
            var parts = new Package(zip);
            // Without a stylesheet holding fonts, fills, borders and cellXfs no format can be
            // copied, so the input comes back as it was, the same array instance.
            if (parts.Styles is not { } styles) return package;

            foreach (var name in Tables)
                if (parts.Sheet(name) is { } sheet) MarkTable(sheet, styles);
            if (parts.Sheet("Settings") is { } settings) MarkSettings(settings, styles);
            // Guide gets its legend even when no table sheet exists; hasRelationships decides
            // whether Legend may insert a row in the middle of the sheet.
            if (parts.Sheet("Guide") is { } guide)
                Legend(guide, styles, parts.HasRelationships(guide.Path));

            // Changed is set when a cell's style attribute was written, a row or cell was created,
            // or a style list grew; a workbook already marked by an earlier run normally returns
            // here, because every lookup finds its entry in place.
            if (!parts.Changed) return package;

            using var output = new MemoryStream();
            // leaveOpen keeps output usable once the archive is disposed, and the archive must be
            // disposed before ToArray, because only then is the central directory written.
            using (var destination = new ZipArchive(output, ZipArchiveMode.Create, true))
                foreach (var entry in zip.Entries)
                {
                    // Entries keep their names and order; all are recompressed at Optimal, and
                    // each keeps its timestamp.
                    var copy = destination.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    copy.LastWriteTime = entry.LastWriteTime;
                    using var target = copy.Open();
                    // Edited returns a document only for a part whose Changed is set, so a sheet
                    // that was loaded but not altered is copied as stored.
                    if (parts.Edited(entry.FullName) is { } document) Save(document, target);
                    else using (var source = entry.Open()) source.CopyTo(target);
                }
            return output.ToArray();
        }

        /// <summary>
        /// Restyles every market column found in the header row, from row 2 to the last row with
        /// content; cells missing inside that range are created, so gaps get the marked style too.
        /// </summary>
        private static void MarkTable(SheetPart sheet, StyleBook styles)
        {
            var headers = sheet.Headers();
            if (headers.Count == 0) return;
            var columns = headers.Where(h => IsMarketColumn(sheet.Name, h.Value))
                                 .Select(h => h.Key).ToList();
            if (columns.Count == 0) return;
            // LastRow counts only columns up to the rightmost header. Example: headers in A–E and
            // values down to row 40 give 40, and a row holding nothing but a note in column G does
            // not extend it.
            var last = sheet.LastRow(headers.Keys.Max());
            foreach (var column in columns)
            {
                // The fallback is taken once per column from the first styled data cell, so a
                // created cell copies the format of its neighbours; with no styled cell it is 0,
                // the default format.
                var fallback = sheet.ColumnStyle(column, last);
                for (var row = 2; row <= last; row++)
                    sheet.Restyle(row, column, fallback, styles);
            }
        }

        /// <summary>
        /// Works on a key/value table: row 1 must name a key and a value column, and only the value
        /// cells of rows whose key appears in MarketSettings are restyled.
        /// </summary>
        private static void MarkSettings(SheetPart sheet, StyleBook styles)
        {
            var headers = sheet.Headers();
            var key = headers.FirstOrDefault(h => h.Value == "key").Key;
            var value = headers.FirstOrDefault(h => h.Value == "value").Key;
            // FirstOrDefault on the header dictionary yields key 0 when a header is absent; Column
            // never gives 0 for a cell with a lettered reference, so 0 means not found.
            if (key == 0 || value == 0) return;
            var last = sheet.LastRow(headers.Keys.Max());
            for (var row = 2; row <= last; row++)
            {
                var name = sheet.Text(row, key).Trim();
                if (!MarketSettings.Contains(name, System.StringComparer.Ordinal)) continue;
                // ColumnStyle here searches only rows 2 to the current row, so a missing value
                // cell borrows the style of a cell above it, never one below.
                sheet.Restyle(row, value, sheet.ColumnStyle(value, row), styles);
            }
        }

        /// <summary>
        /// The legend row on the Guide sheet: found by its label, or else added
        /// after the "Data provenance" row, or after the last row when that is
        /// not there or the sheet has relationships of its own.
        /// </summary>
        private static void Legend(SheetPart guide, StyleBook styles, bool hasRelationships)
        {
            // Row 0 means the label is not yet present in column A.
            var row = guide.FindRow(1, LegendLabel);
            if (row == 0)
            {
                // When the sheet has a relationships part, no row is inserted mid-sheet: InsertRow
                // rewrites references only inside this sheet's XML, and adding the row after the
                // last row with content in columns A and B moves none of those rows.
                var anchor = hasRelationships ? 0 : guide.FindRow(1, LegendAfter);
                // Example: "Data provenance" in A7 gives anchor 7 and puts the legend at row 8,
                // with the old row 8 and below moved down one; with no anchor and content ending
                // at row 12, the legend lands at 13.
                if (anchor == 0) anchor = guide.LastRow(2);
                row = anchor + 1;
                guide.InsertRow(row, anchor, LegendLabel, LegendText);
            }
            // When the label cell has no style attribute, as when the model row had none, format 0
            // is copied and marked.
            guide.Restyle(row, 1, 0, styles);
        }

        /// <summary>
        /// UTF-8 without the byte order mark, and no whitespace added.
        /// </summary>
        private static void Save(XDocument document, Stream output)
        {
            // No BOM and no indentation; because whitespace is preserved on load, a rewritten part
            // keeps the whitespace it was read with.
            using var writer = XmlWriter.Create(output, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false), Indent = false,
            });
            document.Save(writer);
        }

        private static XDocument Load(ZipArchiveEntry entry)
        {
            using var stream = entry.Open();
            // DTDs are refused, no external resource is resolved, and a part of more than 128 <<
            // 20 characters makes loading throw.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 128L << 20,
            });
            // PreserveWhitespace keeps whitespace-only text nodes as read, so Save writes them
            // back unchanged.
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Parses an integer attribute with the invariant culture; a missing or unparsable value
        /// yields fallback, 0 by default, which callers treat as absent or as the first entry.
        /// </summary>
        private static int Attribute(XElement element, string name, int fallback = 0) =>
            int.TryParse((string?)element.Attribute(name), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out var value) ? value : fallback;

        /// <summary>
        /// The same cell format, not the same source text.
        /// </summary>
        private static string Canonical(XElement element) =>
            $"{element.Name.LocalName}[" +
            string.Join(",", element.Attributes()
                .Where(a => !a.IsNamespaceDeclaration)
                .Select(a => a.Name.LocalName + "=" + a.Value)
                .OrderBy(a => a, System.StringComparer.Ordinal)) +
            "](" + string.Concat(element.Elements().Select(Canonical)) + ")";

        /// <summary>
        /// What Mark needs from each editable part: the zip path it is saved under, the document it
        /// was loaded into, and whether anything in it was altered.
        /// </summary>
        private interface IEdited
        {
            string Path { get; }
            XDocument Document { get; }
            bool Changed { get; }
        }

        /// <summary>
        /// Loads parts on demand and caches each XDocument by path, so each sheet and the
        /// stylesheet is edited in a single shared document; it also records every SheetPart and
        /// the StyleBook it hands out.
        /// </summary>
        private sealed class Package
        {
            private readonly ZipArchive zip;
            /// <summary>
            /// Parsed documents by zip path.
            /// </summary>
            private readonly Dictionary<string, XDocument> loaded = new(System.StringComparer.Ordinal);
            /// <summary>
            /// Sheet name from workbook.xml mapped to its resolved zip path, such as
            /// xl/worksheets/sheet1.xml.
            /// </summary>
            private readonly Dictionary<string, string> sheets = new(System.StringComparer.Ordinal);
            /// <summary>
            /// SheetParts by sheet name, so each sheet is wrapped once.
            /// </summary>
            private readonly Dictionary<string, SheetPart> parts = new(System.StringComparer.Ordinal);
            /// <summary>
            /// Shared strings by index, each the concatenated text of its t elements; empty when
            /// the part is absent.
            /// </summary>
            private readonly string[] strings = System.Array.Empty<string>();
            /// <summary>
            /// Every part that may be written back: the StyleBook is added first, and sheets are
            /// added as they are first requested.
            /// </summary>
            private readonly List<IEdited> edited = new();
            public StyleBook? Styles { get; }

            public Package(ZipArchive zip)
            {
                this.zip = zip;
                var workbook = Document("xl/workbook.xml");
                var links = workbook is null ? null : Document("xl/_rels/workbook.xml.rels");
                // Without both workbook.xml and its relationships, no sheet is mapped and Styles
                // stays null, so Mark returns its input.
                if (links is null) return;

                // External targets are dropped, so a sheet whose relationship points outside the
                // package is left unmapped.
                var targets = links.Root!.Elements(P + "Relationship")
                                         .Where(r => (string?)r.Attribute("TargetMode") != "External")
                                         .ToList();
                foreach (var sheet in workbook!.Root!.Element(S + "sheets")?.Elements(S + "sheet")
                                          ?? Enumerable.Empty<XElement>())
                {
                    // The sheet's r:id is matched against the relationship Id; a sheet with no
                    // match is left out, and Sheet returns null for it.
                    var relationship = targets.FirstOrDefault(
                        r => (string?)r.Attribute("Id") == (string?)sheet.Attribute(R + "id"));
                    if (relationship is not null)
                        sheets[(string?)sheet.Attribute("name")!] =
                            Resolve((string?)relationship.Attribute("Target")!);
                }

                var shared = Part("sharedStrings", targets);
                if (shared is not null && Document(shared) is { } table)
                    strings = table.Root!.Elements(S + "si")
                                         .Select(si => string.Concat(
                                             si.Descendants(S + "t").Select(t => t.Value)))
                                         .ToArray();

                var styles = Part("styles", targets);
                // Styles is set only when StyleBook.Read finds the lists it needs; Read may
                // already add cellStyleXfs or cellStyles to the document at this point.
                if (styles is not null && Document(styles) is { } book
                    && StyleBook.Read(styles, book) is { } stylesheet)
                {
                    Styles = stylesheet;
                    edited.Add(stylesheet);
                }
            }

            /// <summary>
            /// A leading slash makes the target package-absolute; anything else is taken relative
            /// to xl/. Example: /xl/styles.xml and styles.xml both give xl/styles.xml.
            /// </summary>
            private static string Resolve(string target) => target.StartsWith('/')
                ? target.TrimStart('/') : "xl/" + target;

            /// <summary>
            /// The first non-external relationship whose Type ends in "/" plus type, resolved to a
            /// path, or null; sharedStrings and styles are found by this suffix.
            /// </summary>
            private static string? Part(string type, List<XElement> relationships) =>
                relationships.FirstOrDefault(r => ((string?)r.Attribute("Type"))
                                 ?.EndsWith("/" + type, System.StringComparison.Ordinal) == true) is { } found
                    ? Resolve((string?)found.Attribute("Target")!) : null;

            /// <summary>
            /// True once any registered part has been altered; parts that were loaded but not
            /// touched do not count.
            /// </summary>
            public bool Changed => edited.Any(e => e.Changed);

            /// <remarks>
            /// The edited document behind a part, so it is serialised instead of
            /// copied.
            /// </remarks>
            public XDocument? Edited(string path) =>
                edited.FirstOrDefault(e => e.Path == path && e.Changed)?.Document;

            /// <summary>
            /// Returns the same SheetPart on repeated calls with one name, and null when the name
            /// is unmapped, the part is missing, or it has no sheetData.
            /// </summary>
            public SheetPart? Sheet(string name)
            {
                if (parts.TryGetValue(name, out var cached)) return cached;
                if (!sheets.TryGetValue(name, out var path) || Document(path) is not { } document
                    || document.Root?.Element(S + "sheetData") is null) return null;

                parts[name] = cached = new SheetPart(name, path, document, strings);
                edited.Add(cached);
                return cached;
            }

            /// <summary>
            /// Builds the part's .rels path: xl/worksheets/sheet3.xml gives
            /// xl/worksheets/_rels/sheet3.xml.rels.
            /// </summary>
            public bool HasRelationships(string path)
            {
                var cut = path.LastIndexOf('/');
                var entry = path[..(cut + 1)] + "_rels/" + path[(cut + 1)..] + ".rels";
                return zip.GetEntry(entry) is not null;
            }

            /// <summary>
            /// A missing entry returns null and is not cached, so it is looked up again on the next
            /// call.
            /// </summary>
            private XDocument? Document(string path)
            {
                if (loaded.TryGetValue(path, out var cached)) return cached;
                var entry = zip.GetEntry(path);
                return entry is null ? null : loaded[path] = Load(entry);
            }
        }

        private sealed partial class SheetPart : IEdited
        {
            /// <summary>
            /// The sheetData element; new rows are added to it.
            /// </summary>
            private readonly XElement data;
            private readonly string[] strings;
            /// <summary>
            /// Row elements keyed by their r number in ascending order, which FindRow, LastRow and
            /// the insertion points in InsertRow and Create rely on; a row without r is keyed 0,
            /// and a duplicate r keeps the later element.
            /// </summary>
            private readonly SortedDictionary<int, XElement> rows = new();
            /// <summary>
            /// Per-row cache of cells by column, filled by Cells; InsertRow clears it because row
            /// numbers move.
            /// </summary>
            private readonly Dictionary<int, Dictionary<int, XElement>> cells = new();
            public string Name { get; }
            public string Path { get; }
            public XDocument Document { get; }
            public bool Changed { get; private set; }

            public SheetPart(string name, string path, XDocument document, string[] strings)
            {
                Name = name;
                Path = path;
                Document = document;
                this.strings = strings;
                data = document.Root!.Element(S + "sheetData")!;
                foreach (var row in data.Elements(S + "row"))
                    rows[Attribute(row, "r")] = row;
            }

            /// <summary>
            /// Column number mapped to the trimmed text of each non-empty cell in row 1; an empty
            /// dictionary when the sheet has no row 1.
            /// </summary>
            public Dictionary<int, string> Headers()
            {
                if (!rows.TryGetValue(1, out var row)) return new();
                return row.Elements(S + "c")
                          .Select(c => (column: Column(c), text: Text(c).Trim()))
                          .Where(h => h.text.Length > 0)
                          .ToDictionary(h => h.column, h => h.text);
            }

            /// <summary>
            /// By content, not by Excel's dimension record.
            /// </summary>
            public int LastRow(int columns) => rows
                .Where(r => r.Value.Elements(S + "c")
                    .Any(c => Column(c) <= columns && HasValue(c)))
                .Select(r => r.Key).DefaultIfEmpty(1).Max();

            /// <summary>The row holding that text in that column, or 0.</summary>
            public int FindRow(int column, string text) => rows
                .FirstOrDefault(r => r.Value.Elements(S + "c").Any(
                    c => Column(c) == column && Text(c).Trim() == text)).Key;

            /// <summary>
            /// An absent cell reads as the empty string.
            /// </summary>
            public string Text(int row, int column) =>
                Cell(row, column) is { } cell ? Text(cell) : "";

            /// <summary>
            /// The style of the first styled cell below the header, or 0.
            /// </summary>
            public int ColumnStyle(int column, int last)
            {
                // Rows 2 through last in order; a cell whose s cannot be parsed yields 0 through
                // Attribute.
                for (var row = 2; row <= last; row++)
                {
                    var cell = Cell(row, column);
                    if (cell?.Attribute("s") is not null) return Attribute(cell, "s");
                }
                return 0;
            }

            /// <summary>
            /// The cell's own copy of its style, so the colour lands on that
            /// cell and nowhere else. An absent cell is created and takes the
            /// fallback style as its own.
            /// </summary>
            public void Restyle(int row, int column, int fallback, StyleBook styles)
            {
                var cell = Cell(row, column) ?? Create(row, column);
                // The cell's own s wins; only a cell without one uses fallback.
                var original = cell.Attribute("s") is null ? fallback : Attribute(cell, "s");
                var marked = styles.Market(original);
                // Market returns its argument for a format that is already marked, so a later run
                // changes nothing here; a cell without s is still given one, even when marked
                // equals fallback.
                if (cell.Attribute("s") is not null && marked == original) return;
                cell.SetAttributeValue("s", marked);
                Changed = true;
            }

            /// <summary>
            /// Inserts a row holding the label and the text at
            /// <paramref name="at"/>, with the cell styles of row
            /// <paramref name="like"/>, and moves every row and every range
            /// reference at or below it one row down. The text is an inline
            /// string, so sharedStrings.xml is left as it is.
            /// </summary>
            public void InsertRow(int at, int like, string label, string text)
            {
                // like may name a row that is not there, giving no model; then the new row has no
                // spans and its cells no style.
                var model = rows.GetValueOrDefault(like);
                cells.Clear();
                // Descending order matters: each row moves into row+1, which the row below it has
                // already vacated, whereas ascending order would remove an entry still waiting to
                // be moved.
                foreach (var (row, element) in rows
                    .Where(r => r.Key >= at).OrderByDescending(r => r.Key).ToList())
                {
                    element.SetAttributeValue("r", row + 1);
                    // Each cell reference in a moved row shifts with it, keeping the column
                    // letters and any $.
                    foreach (var cell in element.Elements(S + "c"))
                        cell.SetAttributeValue("r", ShiftReference(
                            (string?)cell.Attribute("r"), at));
                    rows.Remove(row);
                    rows[row + 1] = element;
                }
                // Outside the rows, every ref, sqref, activeCell and topLeftCell attribute and the
                // text of every sqref element is shifted, which covers the dimension, merged
                // ranges and selections; formula text is not rewritten.
                foreach (var element in Document.Root!.Descendants()
                    .Where(e => e.Name != S + "c" && e.Name != S + "row"))
                {
                    // Example with at 8: A1:B12 becomes A1:B13, A3:A7 stays, and $C$8 becomes
                    // $C$9.
                    foreach (var attribute in element.Attributes()
                        .Where(a => a.Name.LocalName is "ref" or "sqref" or "activeCell" or "topLeftCell"))
                        attribute.Value = ShiftReference(attribute.Value, at);
                    if (element.Name.LocalName == "sqref" && !element.HasElements)
                        element.Value = ShiftReference(element.Value, at);
                }

                var added = new XElement(S + "row", new XAttribute("r", at));
                if (model?.Attribute("spans") is { } spans)
                    added.SetAttributeValue("spans", spans.Value);
                var widths = Document.Root.Element(S + "cols");
                var column = widths?.Elements(S + "col").FirstOrDefault(
                    c => Attribute(c, "min") <= 2 && Attribute(c, "max") >= 2);
                // Width of column B from the first col element whose range covers column 2, or 100
                // when none gives one.
                var width = column is not null && double.TryParse(
                    (string?)column.Attribute("width"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var parsed) ? parsed : 100D;
                // Height in points from the number of wrapped lines: each line adds 14, plus 7 for
                // margin, capped at 250. Example: width 60 and 330 characters give ceil(330 / 55)
                // = 6 lines and 6 × 14 + 7 = 91.
                added.SetAttributeValue("ht", System.Math.Min(
                    250d, System.Math.Ceiling(text.Length / System.Math.Max(1d, width - 5)) * 14 + 7));
                added.SetAttributeValue("customHeight", 1);
                // Style index of the model row's cell in column c, or null when the row or the
                // cell is absent, in which case the new cell gets no s attribute.
                string? style(int c) => model?.Elements(S + "c")
                    .FirstOrDefault(e => Column(e) == c)?.Attribute("s")?.Value;
                added.Add(InlineCell("A" + at, style(1), label),
                          InlineCell("B" + at, style(2), text));
                // After the shift, the old row at sits at at+1, so the new row goes before the
                // first row numbered higher, keeping the XML in ascending order; with no row
                // below, it is appended.
                var below = rows.Where(r => r.Key > at).Select(r => r.Value).FirstOrDefault();
                if (below is not null) below.AddBeforeSelf(added);
                else data.Add(added);
                rows[at] = added;
                Changed = true;
            }

            /// <summary>
            /// XElement ignores null content, so a missing style leaves out the s attribute;
            /// xml:space="preserve" keeps the text's leading and trailing spaces.
            /// </summary>
            private static XElement InlineCell(string reference, string? style, string text) =>
                new(S + "c",
                    new XAttribute("r", reference),
                    style is null ? null! : new XAttribute("s", style),
                    new XAttribute("t", "inlineStr"),
                    new XElement(S + "is", new XElement(S + "t",
                        new XAttribute(System.Xml.Linq.XNamespace.Xml + "space", "preserve"), text)));

            /// <summary>
            /// Every reference whose row is at or below <paramref name="at"/>
            /// moves one row down; a <c>$</c> is kept as it stands.
            /// </summary>
            private static string ShiftReference(string? references, int at) =>
                CellReference().Replace(references!, match =>
                    int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) >= at
                        ? match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value
                            + (int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) + 1)
                                .ToString(CultureInfo.InvariantCulture)
                        : match.Value);

            /// <summary>
            /// An A1 reference: optional <c>$</c>, column letters, optional
            /// <c>$</c>, row digits.
            /// </summary>
            [GeneratedRegex(@"(\$?)([A-Z]{1,3})(\$?)(\d+)")]
            private static partial Regex CellReference();

            /// <summary>
            /// Goes through the per-row cache; null when the row or the column is absent.
            /// </summary>
            private XElement? Cell(int row, int column) =>
                Cells(row)?.GetValueOrDefault(column);

            private Dictionary<int, XElement>? Cells(int row)
            {
                if (cells.TryGetValue(row, out var cached)) return cached;
                if (!rows.TryGetValue(row, out var element)) return null;
                var byColumn = new Dictionary<int, XElement>();
                // TryAdd keeps the first cell when two share a column, and a cell without r is
                // filed under column 0.
                foreach (var cell in element.Elements(S + "c"))
                    byColumn.TryAdd(Column(cell), cell);
                return cells[row] = byColumn;
            }

            private XElement Create(int row, int column)
            {
                // A new row is placed before the next higher row, so sheetData stays in ascending
                // order.
                if (!rows.TryGetValue(row, out var element))
                {
                    element = new XElement(S + "row", new XAttribute("r", row));
                    var below = rows.Where(r => r.Key > row).Select(r => r.Value).FirstOrDefault();
                    if (below is not null) below.AddBeforeSelf(element);
                    else data.Add(element);
                    rows[row] = element;
                }
                // ColumnName is passed column − 1, and the result is joined with the row number
                // into the cell's reference.
                var cell = new XElement(S + "c",
                    new XAttribute("r", ExcelWorkbook.ColumnName(column - 1) +
                        row.ToString(CultureInfo.InvariantCulture)));
                // Cells are kept in ascending column order within the row.
                var ahead = element.Elements(S + "c").FirstOrDefault(c => Column(c) > column);
                if (ahead is not null) ahead.AddBeforeSelf(cell);
                else element.Add(cell);
                // Registers the cell in the row cache, so the next Cell call finds it without
                // rescanning.
                Cells(row)![column] = cell;

                // A spans attribute is widened to include the new column. Example: spans 1:3 and a
                // cell in column 5 give 1:5; a value that is not two integers is left alone.
                var span = element.Attribute("spans");
                if (span is not null)
                {
                    var bounds = span.Value.Split(':');
                    if (bounds.Length is 2 && int.TryParse(bounds[0], out var first)
                        && int.TryParse(bounds[1], out var last)
                        && (column < first || column > last))
                        span.Value = $"{System.Math.Min(first, column)}:{System.Math.Max(last, column)}";
                }
                Changed = true;
                return cell;
            }

            /// <summary>
            /// Column number from the leading letters of r, read in base 26 with A as 1. Example:
            /// AB12 gives 1 × 26 + 2 = 28; a cell without r gives 0.
            /// </summary>
            private static int Column(XElement cell)
            {
                var column = 0;
                foreach (var c in ((string?)cell.Attribute("r") ?? "").TakeWhile(char.IsLetter))
                    column = column * 26 + char.ToUpperInvariant(c) - 'A' + 1;
                return column;
            }

            /// <summary>
            /// A cell counts as content when it has a formula, a non-empty v, or non-empty inline
            /// text; a cell that only carries a style does not.
            /// </summary>
            private static bool HasValue(XElement cell) =>
                cell.Element(S + "f") is not null
                || (cell.Element(S + "v")?.Value.Length ?? 0) > 0
                || cell.Element(S + "is") is { } inline
                    && string.Concat(inline.Descendants(S + "t").Select(t => t.Value)).Length > 0;

            /// <summary>
            /// A shared-string cell with an index inside the table reads the shared text, and an
            /// inline string joins its t elements; every other cell, including a shared-string cell
            /// with an out-of-range index, reads its raw v.
            /// </summary>
            private string Text(XElement cell)
            {
                var value = cell.Attribute("t") switch
                {
                    { } t when (string?)t == "s"
                        && cell.Element(S + "v") is { } index && int.TryParse(
                            index.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                        && i >= 0 && i < strings.Length => strings[i],
                    { } t when (string?)t == "inlineStr" =>
                        string.Concat(cell.Descendants(S + "t").Select(t => t.Value)),
                    _ => cell.Element(S + "v")?.Value ?? "",
                };
                return value;
            }
        }

        /// <summary>
        /// The stylesheet, and the styles the market colour is applied with:
        /// one fill, one border, a market copy of each font used, and a cell
        /// format per original format. An added entry appends to its list, and
        /// the list's count attribute is rewritten when that happens.
        /// </summary>
        private sealed class StyleBook : IEdited
        {
            private readonly XElement fonts;
            private readonly XElement fills;
            private readonly XElement borders;
            private readonly XElement styleXfs;
            private readonly XElement cellXfs;
            private readonly XElement cellStyles;
            /// <summary>
            /// Original font index mapped to the index of its marked copy, so each font is copied
            /// at most once per run.
            /// </summary>
            private readonly Dictionary<int, int> marketFont = new();
            /// <summary>
            /// Original cellXfs index mapped to the marked index Market returned.
            /// </summary>
            private readonly Dictionary<int, int> marketXf = new();
            /// <summary>
            /// Indices of the named style's xf, the fill and the border, found or created on first
            /// use and reused afterwards.
            /// </summary>
            private int? styleXf;
            private int? fill;
            private int? border;

            public string Path { get; }
            public XDocument Document { get; }
            public bool Changed { get; private set; }

            private StyleBook(string path, XDocument document,
                XElement fonts, XElement fills, XElement borders,
                XElement styleXfs, XElement cellXfs, XElement cellStyles)
            {
                Path = path;
                Document = document;
                this.fonts = fonts;
                this.fills = fills;
                this.borders = borders;
                this.styleXfs = styleXfs;
                this.cellXfs = cellXfs;
                this.cellStyles = cellStyles;
            }

            public static StyleBook? Read(string path, XDocument document)
            {
                var root = document.Root!;
                // Returns null when fonts, fills, borders or cellXfs is missing, which makes Mark
                // return its input.
                if (root.Element(S + "fonts") is not { } fonts
                    || root.Element(S + "fills") is not { } fills
                    || root.Element(S + "borders") is not { } borders
                    || root.Element(S + "cellXfs") is not { } cellXfs) return null;
                // A missing cellStyleXfs or cellStyles is created with a single default entry,
                // placed before or after cellXfs to keep the stylesheet's element order; creating
                // it does not set Changed.
                var styleXfs = root.Element(S + "cellStyleXfs");
                if (styleXfs is null)
                {
                    styleXfs = new XElement(S + "cellStyleXfs",
                        new XAttribute("count", 1),
                        new XElement(S + "xf", new XAttribute("numFmtId", 0),
                            new XAttribute("fontId", 0), new XAttribute("fillId", 0),
                            new XAttribute("borderId", 0)));
                    cellXfs.AddBeforeSelf(styleXfs);
                }
                var cellStyles = root.Element(S + "cellStyles");
                if (cellStyles is null)
                {
                    cellStyles = new XElement(S + "cellStyles",
                        new XAttribute("count", 1),
                        new XElement(S + "cellStyle", new XAttribute("name", "Normal"),
                            new XAttribute("xfId", 0), new XAttribute("builtinId", 0)));
                    cellXfs.AddAfterSelf(cellStyles);
                }
                return new StyleBook(path, document, fonts, fills, borders, styleXfs, cellXfs, cellStyles);
            }

            public int Market(int xf)
            {
                if (marketXf.TryGetValue(xf, out var cached)) return cached;
                var formats = cellXfs.Elements(S + "xf").ToList();
                // An index outside cellXfs is marked starting from format 0.
                var source = xf >= 0 && xf < formats.Count ? formats[xf] : formats[0];
                // The copy keeps the source's number format, alignment and protection; only the
                // font, fill, border, parent style and apply flags change.
                var mark = new XElement(source);
                mark.SetAttributeValue("fontId", MarketFont(Attribute(source, "fontId")));
                mark.SetAttributeValue("fillId", Fill());
                mark.SetAttributeValue("borderId", Border());
                mark.SetAttributeValue("xfId", StyleXf());
                mark.SetAttributeValue("applyFont", 1);
                mark.SetAttributeValue("applyFill", 1);
                mark.SetAttributeValue("applyBorder", 1);
                // An already marked format copies to an equal element and maps to itself, so
                // marking twice changes nothing; any other format reuses or appends an equal entry
                // through Find. Example: with five formats, marking 3 appends format 5, and
                // marking 5 later returns 5.
                var result = xf >= 0 && xf < formats.Count && Canonical(mark) == Canonical(source)
                    ? xf : Find(cellXfs, mark);
                return marketXf[xf] = result;
            }

            private int StyleXf()
            {
                if (styleXf is { } cached) return cached;
                // An existing cell style named StyleName is reused with its xfId as it stands.
                var existing = cellStyles.Elements(S + "cellStyle")
                    .FirstOrDefault(s => (string?)s.Attribute("name") == BratedorMarketData.StyleName);
                if (existing is not null)
                    return (styleXf = Attribute(existing, "xfId")).Value;

                // The xf behind a new named style uses the marked copy of font 0 together with the
                // market fill and border.
                var mark = new XElement(S + "xf",
                    new XAttribute("numFmtId", 0),
                    new XAttribute("fontId", MarketFont(0)),
                    new XAttribute("fillId", Fill()),
                    new XAttribute("borderId", Border()),
                    new XAttribute("applyNumberFormat", 0),
                    new XAttribute("applyAlignment", 0),
                    new XAttribute("applyProtection", 0));
                var id = Find(styleXfs, mark);
                // The cellStyle entry refers to its xf by position, which is why Find returns the
                // index the entry holds.
                cellStyles.Add(new XElement(S + "cellStyle",
                    new XAttribute("name", BratedorMarketData.StyleName), new XAttribute("xfId", id)));
                Count(cellStyles);
                return (styleXf = id).Value;
            }

            /// <summary>
            /// Solid pattern fill in the market colour, found or added once and then cached.
            /// </summary>
            private int Fill() => fill ??= Find(fills, new XElement(S + "fill",
                new XElement(S + "patternFill", new XAttribute("patternType", "solid"),
                    new XElement(S + "fgColor", new XAttribute("rgb", BratedorMarketData.FillColour)),
                    new XElement(S + "bgColor", new XAttribute("indexed", 64)))));

            /// <summary>
            /// Thin border in the border colour on all four sides, with an empty diagonal element.
            /// </summary>
            private int Border() => border ??= Find(borders, new XElement(S + "border",
                Sides.Select(side => new XElement(S + side, new XAttribute("style", "thin"),
                    new XElement(S + "color", new XAttribute("rgb", BratedorMarketData.BorderColour)))),
                new XElement(S + "diagonal")));

            /// <summary>
            /// A copy of the font without bold, in the market text colour. The
            /// colour element goes before name, family, charset and scheme.
            /// </summary>
            private int MarketFont(int font)
            {
                if (marketFont.TryGetValue(font, out var cached)) return cached;
                var original = fonts.Elements(S + "font").ToList();
                // An out-of-range font index is copied from font 0.
                var mark = new XElement(font >= 0 && font < original.Count ? original[font] : original[0]);
                // Bold and any existing colour are removed before the market colour is inserted.
                mark.Elements(S + "b").Remove();
                mark.Elements(S + "color").Remove();
                var color = new XElement(S + "color", new XAttribute("rgb", BratedorMarketData.TextColour));
                var lead = mark.Elements().FirstOrDefault(e => e.Name.LocalName is
                    "name" or "family" or "charset" or "scheme");
                if (lead is not null) lead.AddBeforeSelf(color);
                else mark.Add(color);
                return marketFont[font] = Find(fonts, mark);
            }

            /// <summary>
            /// Index of the first entry with the same element name that is canonically equal;
            /// failing that, the element is appended and its index, the previous count of such
            /// entries, is returned. Example: three fills and no match give index 3 and count 4.
            /// </summary>
            private int Find(XElement list, XElement element)
            {
                var present = list.Elements(element.Name).ToList();
                var canonical = BratedorMarketData.Canonical(element);
                var index = present.FindIndex(e => BratedorMarketData.Canonical(e) == canonical);
                if (index >= 0) return index;
                list.Add(element);
                Count(list);
                return present.Count;
            }

            /// <summary>
            /// Rewrites count as the number of child elements and marks the stylesheet for saving;
            /// every append goes through here.
            /// </summary>
            private void Count(XElement list)
            {
                list.SetAttributeValue("count", list.Elements().Count());
                Changed = true;
            }

            /// <summary>
            /// Border sides in the order they are written.
            /// </summary>
            private static readonly string[] Sides = { "left", "right", "top", "bottom" };
        }
    }
}
