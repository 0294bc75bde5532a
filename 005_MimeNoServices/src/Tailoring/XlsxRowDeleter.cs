using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// Deletes whole worksheet rows from a workbook package and moves every
/// reference to the rows that remain: the rows' own cell addresses, formulas
/// on every sheet that read the sheet, hyperlink locations, data validations,
/// merges, conditional formats, the used range and the sheet's notes.
///
/// Defined names, drawings, tables, pictures, OLE objects, controls, shared
/// formulas and array formulas are refused rather than guessed at.
/// </summary>
internal static class XlsxRowDeleter
{
    /// <summary>Deletes the rows and repairs every part of the workbook that
    /// refers to them. The package is untouched when the set is empty.</summary>
    public static void DeleteRows(XlsxWorkbook book, XlsxSheet sheet, IEnumerable<int> rows)
    {
        var map = new RowMap(rows);
        // An empty set returns before any refusal check, so it never throws.
        if (map.IsEmpty)
        {
            return;
        }
        if (book.HasDefinedNames)
        {
            // Defined names may point at the rows, and nothing here moves them.
            // Until that is handled this refuses rather than guesses.
            throw new InvalidDataException("A workbook with defined names cannot be tailored.");
        }

        // Structures that point at the rows or at a cell: a drawing carries its
        // anchors, a table a range and a control a linked cell. A refusal is
        // cheaper than a transform that would be wrong. An empty list of them
        // (a tableParts with a count of 0) points at nothing.
        string[] anchored =
            ["drawing", "tableParts", "picture", "oleObjects", "controls"];
        foreach (var part in anchored)
        {
            if (sheet.Root.Element(XlsxNs.Main + part) is { } element
                && (element.HasElements || element.Attribute(XlsxNs.Rel + "id") != null))
            {
                throw new InvalidDataException(
                    $"{sheet.Name}: rows cannot be deleted in a sheet with {part}.");
            }
        }

        // ——— The rows ———
        // A deleted row goes; a row that survives keeps its attributes, and
        // only its number and the addresses its cells declare change.
        foreach (var (number, element) in sheet.Rows.ToList())
        {
            var kept = map.New(number);
            if (kept == null)
            {
                element.Remove();
                continue;
            }
            if (kept != number)
            {
                element.SetAttributeValue("r", kept.Value.ToString(CultureInfo.InvariantCulture));
                foreach (var cell in element.Elements(XlsxNs.Main + "c"))
                {
                    var address = CellAddress.Parse((string)cell.Attribute("r")!);
                    cell.SetAttributeValue("r", new CellAddress(address.Column, kept.Value).ToString());
                }
            }
        }
        // Row numbers have changed and rows have been removed, so any row lookup the sheet held
        // before is now out of date.
        sheet.InvalidateRows();

        // ——— Anything, on any sheet, that points at them ———
        foreach (var source in book.Sheets)
        {
            // Shared and array formulas are not supported.
            foreach (var formulas in source.FormulaElements())
            {
                // Any t or ref attribute on a formula element is refused, whatever its value.
                if (formulas.Attribute("t") != null || formulas.Attribute("ref") != null)
                {
                    throw new InvalidDataException(
                        $"{source.Name}!{formulas.Parent!.Attribute("r")?.Value}: shared and array formulas are not supported.");
                }
                // Formulas on other sheets can reach this sheet only through its name. A formula
                // that lacks the name cannot refer to it and is skipped. Formulas on the sheet
                // itself are always scanned, because unprefixed references mean this sheet.
                if (formulas.Value.Length == 0 ||
                    (source != sheet && !formulas.Value.Contains(sheet.Name, StringComparison.Ordinal) &&
                     !formulas.Value.Contains(sheet.Name.Replace("'", "''", StringComparison.Ordinal), StringComparison.Ordinal)))
                {
                    continue;
                }
                var value = ShiftFormula(formulas.Value, sheet.Name, source.Name, map);
                if (value != formulas.Value)
                {
                    formulas.Value = value;
                }
            }

            // A hyperlink's location is a reference of its own; wrapped as a
            // string literal it moves like one, so a link at a deleted row
            // lands on the row standing in for it.
            foreach (var hyperlink in source.Root.Descendants(XlsxNs.Main + "hyperlink"))
            {
                var target = (string?)hyperlink.Attribute("location");
                if (string.IsNullOrEmpty(target) || !target.Contains('!'))
                {
                    continue;
                }
                // The location is wrapped in quotes so that it is handled as a string literal,
                // which resolves a deleted row instead of throwing. [1..^1] removes the quotes
                // again.
                var moved = ShiftFormula("\"" + target + "\"", sheet.Name, source.Name, map)[1..^1];
                if (moved != target)
                {
                    hyperlink.SetAttributeValue("location", moved);
                }
            }
        }

        // ——— Ranges this sheet carries about itself ———
        // Validations, merges, hyperlinks and conditional formats drop the
        // addresses they covered and keep the rest; one whose ranges all fell
        // away goes.
        foreach (var (element, attribute) in
            new[] { ("dataValidation", "sqref"), ("mergeCell", "ref"),
                    ("hyperlink", "ref"), ("conditionalFormatting", "sqref") })
        {
            // ToList is needed because target.Remove() would otherwise change the sequence being
            // walked.
            foreach (var target in sheet.Root.Descendants(XlsxNs.Main + element).ToList())
            {
                var area = ShiftArea((string?)target.Attribute(attribute) ?? "", map);
                if (area.Length > 0)
                {
                    target.SetAttributeValue(attribute, area);
                }
                else
                {
                    target.Remove();
                }
            }
        }
        // The ranges of the extension elements.
        foreach (var target in sheet.Root.Descendants(XlsxNs.Xm + "sqref").ToList())
        {
            var area = ShiftArea(target.Value, map);
            if (area.Length > 0)
            {
                target.Value = area;
            }
            else
            {
                // The parent, the extension rule that owns this sqref, is removed as a whole.
                target.Parent!.Remove();
            }
        }

        // ——— Counts, the used range and the selection ———
        FixCounts(sheet);
        var dimension = sheet.Root.Element(XlsxNs.Main + "dimension");
        var declared = dimension?.Attribute("ref");
        if (declared != null)
        {
            var area = ShiftArea(declared.Value, map);
            // A used range that lost every row falls back to A1 rather than being left empty.
            dimension!.SetAttributeValue("ref", area.Length > 0 ? area : "A1");
        }
        // The selection is reset to the first cell.
        foreach (var selection in sheet.Root.Descendants(XlsxNs.Main + "selection"))
        {
            selection.SetAttributeValue("activeCell", "A1");
            selection.SetAttributeValue("sqref", "A1");
        }

        // ——— Notes ———
        // Comments and their VML shapes carry row numbers of their own.
        ShiftNotes(book, sheet, map);
    }

    /// <summary>Updates the counts that the sheet's collections declare beside
    /// their children, and removes collections that are left empty.</summary>
    private static void FixCounts(XlsxSheet sheet)
    {
        var validations = sheet.Root.Element(XlsxNs.Main + "dataValidations");
        if (validations != null)
        {
            var count = validations.Elements(XlsxNs.Main + "dataValidation").Count();
            if (count == 0)
            {
                validations.Remove();
            }
            else
            {
                validations.SetAttributeValue("count", count);
            }
        }
        var merges = sheet.Root.Element(XlsxNs.Main + "mergeCells");
        if (merges != null)
        {
            if (!merges.HasElements)
            {
                merges.Remove();
            }
            else
            {
                // Every child element is counted here, not only mergeCell.
                merges.SetAttributeValue("count", merges.Elements().Count());
            }
        }
        var links = sheet.Root.Element(XlsxNs.Main + "hyperlinks");
        if (links != null && !links.HasElements)
        {
            links.Remove();
        }
        // Extension validation lists are recounted but never removed, even when they are empty.
        foreach (var list in sheet.Root.Descendants(XlsxNs.X14 + "dataValidations"))
        {
            list.SetAttributeValue("count", list.Elements(XlsxNs.X14 + "dataValidation").Count());
        }
    }

    // An A1 reference or range, optionally prefixed with a quoted or bare
    // sheet name.
    private static readonly Regex Reference = new(
        @"(?<![A-Za-z0-9_.!$])" +
        @"(?:(?<sheet>'(?:[^']|'')+'|[\p{L}_][\p{L}\p{N}_.]*)!)?" +
        @"(?<c1>\$?[A-Z]{1,3})(?<r1>\$?\d+)(?::(?<c2>\$?[A-Z]{1,3})(?<r2>\$?\d+))?(?![\d(A-Za-z_])",
        RegexOptions.CultureInvariant);

    // A string literal in a formula; the capture keeps it in the split.
    private static readonly Regex StringLiteral = new(
        "(\"(?:[^\"]|\"\")*\")",
        RegexOptions.CultureInvariant);

    /// <summary>Moves the references to <paramref name="targetSheet"/> that a
    /// formula on any sheet makes. Inside string literals a sheet-prefixed
    /// reference that pointed at a deleted row is resolved to the row standing
    /// in its place rather than turned into an error.</summary>
    public static string ShiftFormula(string text, string targetSheet, string formulaSheet, RowMap map)
    {
        // StringLiteral has a capturing group, so Split keeps each literal as its own piece. A
        // piece that starts with a quote is therefore a literal.
        var pieces = StringLiteral.Split(text);
        var builder = new StringBuilder(text.Length);
        foreach (var piece in pieces)
        {
            var literal = piece.StartsWith('"');
            // The Reference pattern's look-behind rejects a match that follows a letter, digit,
            // dot, '!' or '$', and its look-ahead rejects one followed by a digit, '(', letter or
            // '_'. This keeps it off function names such as LOG10( and off the tails of longer
            // tokens.
            builder.Append(Reference.Replace(piece, match => ShiftReference(
                match, literal, text, targetSheet, formulaSheet, map)));
        }
        return builder.ToString();
    }

    private static string ShiftReference(
        Match match, bool literal, string text, string targetSheet, string formulaSheet, RowMap map)
    {
        // Keep the dollars the reference was written with.
        string Dollar(string n) => n.StartsWith('$') ? "$" : "";
        var named = match.Groups["sheet"];
        // Quoted sheet names lose their quotes and have doubled apostrophes undone before they are
        // compared with targetSheet.
        var on = named.Success ? named.Value.Trim('\'').Replace("''", "'", StringComparison.Ordinal) : null;
        // A reference with no sheet prefix means the sheet the formula is on,
        // so it moves only in a formula of the target sheet itself and never
        // inside a string literal.
        if (on == null && (literal || formulaSheet != targetSheet))
        {
            return match.Value;
        }
        if (on != null && on != targetSheet)
        {
            return match.Value;
        }
        // The prefix is written back exactly as it appeared, quoting included.
        var prefix = named.Success ? named.Value + "!" : "";
        var left = match.Groups["r1"].Value;
        var rowA = int.Parse(left.TrimStart('$'), CultureInfo.InvariantCulture);
        if (!match.Groups["r2"].Success)
        {
            var row = map.New(rowA);
            if (row == null)
            {
                if (!literal)
                {
                    throw new InvalidDataException(
                        $"{formulaSheet}: the formula {text} refers to a deleted row of {targetSheet}.");
                }
                // This is reached only inside a string literal. A reference to a deleted row is
                // then sent to map.Start instead of failing the whole workbook.
                row = map.Start(rowA);
            }
            return prefix + match.Groups["c1"].Value + Dollar(left) + row.Value.ToString(CultureInfo.InvariantCulture);
        }
        var right = match.Groups["r2"].Value;
        var rowB = int.Parse(right.TrimStart('$'), CultureInfo.InvariantCulture);
        var low = Math.Min(rowA, rowB);
        var high = Math.Max(rowA, rowB);
        // An end on a deleted row falls back to map.Start for the low end and map.End for the high
        // end, so the range shrinks to the rows that survive. The end < start check below relies
        // on this to find a range that held only deleted rows.
        var start = map.New(low) ?? map.Start(low);
        var end = map.New(high) ?? map.End(high);
        if (end < start && literal)
        {
            // Inside a string literal a range of deleted rows resolves to the row standing in.
            end = start;
        }
        if (end < start)
        {
            // A range that covered only deleted rows has no extent left.
            throw new InvalidDataException(
                $"{formulaSheet}: the formula {text} refers only to deleted rows of {targetSheet}.");
        }
        return prefix + match.Groups["c1"].Value + Dollar(left) + start.ToString(CultureInfo.InvariantCulture) + ":" +
               match.Groups["c2"].Value + Dollar(right) + end.ToString(CultureInfo.InvariantCulture);
    }

    // ——— Ranges ———
    private static readonly Regex AreaPart = new(@"^(\$?[A-Z]+)(\$?)(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Moves the addresses of a space-separated sqref list; parts it
    /// cannot model keep their old address, and parts left with no rows are
    /// dropped.</summary>
    public static string ShiftArea(string sqref, RowMap map)
    {
        var parts = new List<string>();
        foreach (var area in sqref.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var ends = area.Split(':').Select(p => AreaPart.Match(p)).ToArray();
            if (!ends.All(x => x.Success))
            {
                // Parts that are not plain A1 cells, such as whole-column ranges, are kept
                // unchanged.
                parts.Add(area);
                continue;
            }
            var rows = ends.Select(x => int.Parse(x.Groups[3].Value, CultureInfo.InvariantCulture)).ToArray();
            // For a single cell, Min and Max are the same row.
            var low = map.New(rows.Min()) ?? map.Start(rows.Min());
            var high = map.New(rows.Max()) ?? map.End(rows.Max());
            if (high < low)
            {
                // When every row of the part was deleted, the part is dropped. If all parts go,
                // the caller removes the owner.
                continue;
            }
            if (ends.Length == 1)
            {
                parts.Add($"{ends[0].Groups[1].Value}{ends[0].Groups[2].Value}{low}");
            }
            else
            {
                // The endpoint with the smaller row takes the new low row and keeps its own column
                // and dollars. A range written bottom-up comes out top-down.
                var (first, second) = rows[0] <= rows[1] ? (ends[0], ends[1]) : (ends[1], ends[0]);
                parts.Add($"{first.Groups[1].Value}{first.Groups[2].Value}{low}:" +
                          $"{second.Groups[1].Value}{second.Groups[2].Value}{high}");
            }
        }
        return string.Join(' ', parts);
    }

    // ——— Notes ———
    private static void ShiftNotes(XlsxWorkbook book, XlsxSheet sheet, RowMap map)
    {
        var relationships = XlsxPackage.RelationshipsOf(sheet.Part);
        if (!book.Package.Exists(relationships))
        {
            return;
        }
        foreach (var rel in book.Package.Xml(relationships).Root!.Elements(XlsxNs.PackageRel + "Relationship"))
        {
            // External targets are not parts of the package, so there is nothing to open.
            if ((string?)rel.Attribute("TargetMode") == "External")
            {
                continue;
            }
            var type = (string?)rel.Attribute("Type");
            var part = XlsxPackage.Resolve(sheet.Part, (string)rel.Attribute("Target")!);
            if (type == "http://schemas.openxmlformats.org/officeDocument/2006/relationships/comments")
            {
                foreach (var comment in book.Package.Xml(part).Root!.Descendants(XlsxNs.Main + "comment").ToList())
                {
                    var cell = CellAddress.Parse((string)comment.Attribute("ref")!);
                    var row = map.New(cell.Row);
                    if (row == null)
                    {
                        comment.Remove();
                    }
                    else
                    {
                        comment.SetAttributeValue("ref", new CellAddress(cell.Column, row.Value).ToString());
                    }
                }
            }
            else if (type == "http://schemas.openxmlformats.org/officeDocument/2006/relationships/vmlDrawing")
            {
                foreach (var shape in book.Package.Xml(part).Root!.Descendants(XlsxNs.Vml + "shape").ToList())
                {
                    var data = shape.Element(XlsxNs.VmlExcel + "ClientData");
                    var anchorRow = data?.Element(XlsxNs.VmlExcel + "Row");
                    if (anchorRow == null)
                    {
                        continue;
                    }
                    var row = int.Parse(anchorRow.Value.Trim(), CultureInfo.InvariantCulture);
                    // VML note anchors count rows from zero, so the stored Row is raised by one
                    // before the map sees it and lowered by one after. For example, Row 4 is sheet
                    // row 5; if two earlier rows are deleted, the map gives 3 and Row becomes 2.
                    var moved = map.New(row + 1);
                    if (moved == null)
                    {
                        // A note whose cell was deleted loses its shape, just as its comment is
                        // removed from the comments part.
                        shape.Remove();
                        continue;
                    }
                    anchorRow.Value = (moved.Value - 1).ToString(CultureInfo.InvariantCulture);
                    var anchor = data!.Element(XlsxNs.VmlExcel + "Anchor");
                    if (anchor == null)
                    {
                        continue;
                    }
                    // The anchor's top and bottom rows move with the note.
                    var fields = anchor.Value.Split(',').Select(x => x.Trim()).ToArray();
                    // The anchor moves by the same amount as the note's own row. In the example
                    // above, shift is 2 - 4 = -2.
                    var shift = moved.Value - 1 - row;
                    // Field 2 is the top row and field 6 the bottom row. Both use the same
                    // zero-based rows, and Math.Max keeps them from going below zero.
                    fields[2] = Math.Max(0, int.Parse(fields[2], CultureInfo.InvariantCulture) + shift)
                        .ToString(CultureInfo.InvariantCulture);
                    fields[6] = Math.Max(0, int.Parse(fields[6], CultureInfo.InvariantCulture) + shift)
                        .ToString(CultureInfo.InvariantCulture);
                    anchor.Value = string.Join(", ", fields);
                }
            }
        }
    }

    // ——— Clearing a kept row ———

    /// <summary>Empties the cells of a row and drops their type, keeping the
    /// row and its cells' other attributes.</summary>
    public static void ClearRow(XlsxSheet sheet, int row)
    {
        foreach (var cell in sheet.RowCells(row))
        {
            // The cell element and its r and style attributes stay in place, and only its content
            // and type go.
            cell.RemoveNodes();
            cell.Attribute("t")?.Remove();
        }
    }
}
