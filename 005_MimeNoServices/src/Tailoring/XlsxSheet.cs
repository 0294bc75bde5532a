using System.Globalization;
using System.Xml.Linq;
using Ns = MimeNo.Services.Tailoring.XlsxNs;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// One worksheet of an <see cref="XlsxWorkbook"/>, read and edited in place in its XML tree: cells
/// are found by their <c>r</c> addresses, and rows and cells are created in sheet order when a
/// value or a style is set where none was.
/// </summary>
internal sealed class XlsxSheet
{
    /// <summary>What column A of a section's title row starts with.</summary>
    private const string SectionPrefix = "SECTION — ";

    private readonly XlsxWorkbook _book;
    private SortedDictionary<int, XElement>? _rows;

    internal XlsxSheet(XlsxWorkbook book, string name, string part)
    {
        _book = book;
        Name = name;
        Part = part;
    }

    public string Name { get; }

    /// <summary>The worksheet's part in the package.</summary>
    public string Part { get; }

    public XElement Root => _book.Package.Xml(Part).Root!;

    public XElement SheetData => Root.Element(Ns.Main + "sheetData")!;

    /// <summary>The row elements by row number, read once until <see cref="InvalidateRows"/>.</summary>
    public IReadOnlyDictionary<int, XElement> Rows
    {
        get
        {
            if (_rows is not null) return _rows;
            _rows = new SortedDictionary<int, XElement>();
            var number = 0;
            foreach (var row in SheetData.Elements(Ns.Main + "row"))
            {
                // A row without its number follows the one before it.
                number = (int?)row.Attribute("r") ?? number + 1;
                _rows[number] = row;
            }
            return _rows;
        }
    }

    /// <summary>Forgets the row index after rows were renumbered, removed or rewritten.</summary>
    public void InvalidateRows() => _rows = null;

    /// <summary>The last row that has a row element, or 0 for an empty sheet.</summary>
    public int MaxRow => Rows.Count == 0 ? 0 : Rows.Keys.Max();

    public IEnumerable<XElement> CellElements() => SheetData.Elements(Ns.Main + "row").Elements(Ns.Main + "c");

    public IEnumerable<XElement> RowCells(int row) =>
        Rows.TryGetValue(row, out var element) ? element.Elements(Ns.Main + "c") : [];

    public IEnumerable<XElement> FormulaElements() => CellElements().Elements(Ns.Main + "f");

    public static bool HasFormula(XElement? cell) => cell?.Element(Ns.Main + "f") != null;

    /// <summary>A number as a cell's v element holds it: invariant and round-trip.</summary>
    public static string FormatNumber(double number) => number.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>The cell element at an address, or null when the sheet has none there.</summary>
    public XElement? Cell(int column, int row) =>
        RowCells(row).FirstOrDefault(x => CellAddress.Parse((string)x.Attribute("r")!).Column == column);

    /// <summary>What a cell holds: a shared or inline string, a number, a logical value or an error.</summary>
    public CellValue Value(XElement? cell)
    {
        if (cell is null) return CellValue.Blank;
        var type = (string?)cell.Attribute("t");
        if (type == "inlineStr")
            return cell.Element(Ns.Main + "is") is { } item ? CellValue.Of(XlsxWorkbook.Text(item)) : CellValue.Blank;
        var value = cell.Element(Ns.Main + "v")?.Value;
        if (value is null) return CellValue.Blank;
        return type switch
        {
            "s" => CellValue.Of(_book.SharedString(int.Parse(value, CultureInfo.InvariantCulture))),
            "b" => CellValue.Of(value is "1" or "true"),
            "e" => CellValue.Error(value),
            "str" or "d" => CellValue.Of(value),
            _ => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? CellValue.Of(number)
                : CellValue.Of(value),
        };
    }

    /// <summary>The text a reader sees in a cell, or null when it is blank.</summary>
    public string? Text(int column, int row) => Value(Cell(column, row)).AsText();

    /// <summary>
    /// Writes a value over whatever the cell held, its formula included; text goes in as an inline
    /// string. The cell's style stays.
    /// </summary>
    public void Set(int column, int row, CellValue value)
    {
        var cell = Ensure(column, row);
        cell.Elements().Remove();
        cell.Attribute("t")?.Remove();
        switch (value.Kind)
        {
            case CellKind.Number:
                cell.Add(new XElement(Ns.Main + "v", FormatNumber(value.Number)));
                break;
            case CellKind.Boolean:
                cell.SetAttributeValue("t", "b");
                cell.Add(new XElement(Ns.Main + "v", value.Boolean ? "1" : "0"));
                break;
            case CellKind.Error:
                cell.SetAttributeValue("t", "e");
                cell.Add(new XElement(Ns.Main + "v", value.Text));
                break;
            case CellKind.Text:
                var text = new XElement(Ns.Main + "t", value.Text);
                // Leading or trailing spaces and line breaks survive only with xml:space="preserve".
                if (value.Text.Length > 0 && (char.IsWhiteSpace(value.Text[0]) || char.IsWhiteSpace(value.Text[^1]) || value.Text.Contains('\n')))
                    text.SetAttributeValue(XNamespace.Xml + "space", "preserve");
                cell.SetAttributeValue("t", "inlineStr");
                cell.Add(new XElement(Ns.Main + "is", text));
                break;
        }
    }

    /// <summary>Gives a cell a style of the workbook's cell formats, creating the cell if needed.</summary>
    public void SetStyle(int column, int row, int style) =>
        Ensure(column, row).SetAttributeValue("s", style.ToString(CultureInfo.InvariantCulture));

    /// <summary>The cell element at an address, created with its row, in order, when missing.</summary>
    private XElement Ensure(int column, int row)
    {
        if (!Rows.TryGetValue(row, out var rowElement))
        {
            rowElement = new XElement(Ns.Main + "row", new XAttribute("r", row));
            var next = Rows.FirstOrDefault(x => x.Key > row).Value;
            if (next is null) SheetData.Add(rowElement);
            else next.AddBeforeSelf(rowElement);
            _rows![row] = rowElement;
        }
        var cells = rowElement.Elements(Ns.Main + "c").ToList();
        var existing = cells.FirstOrDefault(x => CellAddress.Parse((string)x.Attribute("r")!).Column == column);
        if (existing is not null) return existing;
        var cell = new XElement(Ns.Main + "c", new XAttribute("r", new CellAddress(column, row).ToString()));
        var after = cells.FirstOrDefault(x => CellAddress.Parse((string)x.Attribute("r")!).Column > column);
        if (after is null) rowElement.Add(cell);
        else after.AddBeforeSelf(cell);
        return cell;
    }

    /// <summary>The rows whose first cell opens a section ("SECTION — name"), with the section's name.</summary>
    public IEnumerable<(int Row, string Title)> Sections() =>
        Rows.Select(x => (Row: x.Key, Text: Value(Cell(1, x.Key)).AsText()?.Trim() ?? ""))
            .Where(x => x.Text.StartsWith(SectionPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => (x.Row, x.Text[SectionPrefix.Length..].Trim()))
            .ToList();

    /// <summary>Sets the declared used range to the cells the sheet now has.</summary>
    public void FixDimension()
    {
        var addresses = CellElements().Select(x => CellAddress.Parse((string)x.Attribute("r")!)).ToList();
        var area = "A1";
        if (addresses.Count > 0)
        {
            var first = new CellAddress(addresses.Min(x => x.Column), addresses.Min(x => x.Row));
            var last = new CellAddress(addresses.Max(x => x.Column), addresses.Max(x => x.Row));
            area = first == last ? first.ToString() : $"{first}:{last}";
        }
        var dimension = Root.Element(Ns.Main + "dimension");
        if (dimension is null)
        {
            dimension = new XElement(Ns.Main + "dimension");
            // The used range comes straight after the sheet's properties, when it has them.
            if (Root.Element(Ns.Main + "sheetPr") is { } properties) properties.AddAfterSelf(dimension);
            else Root.AddFirst(dimension);
        }
        dimension.SetAttributeValue("ref", area);
    }

    /// <summary>
    /// Hides whole columns, given as letters ("F") or spans ("F:H"). A column definition that
    /// covers a hidden column among others is split, so its neighbours keep their width and
    /// visibility.
    /// </summary>
    public void HideColumns(IEnumerable<string> columns)
    {
        var cols = Root.Element(Ns.Main + "cols");
        if (cols is null)
        {
            cols = new XElement(Ns.Main + "cols");
            SheetData.AddBeforeSelf(cols);
        }
        var width = (string?)Root.Element(Ns.Main + "sheetFormatPr")?.Attribute("defaultColWidth") ?? "9.140625";
        foreach (var span in columns)
        {
            var ends = span.Split(':').Select(x => CellAddress.Parse(x.Trim().TrimStart('$').ToUpperInvariant() + "1").Column).ToArray();
            for (var column = ends.Min(); column <= ends.Max(); column++)
            {
                var col = cols.Elements(Ns.Main + "col").FirstOrDefault(x => (int)x.Attribute("min")! <= column && column <= (int)x.Attribute("max")!);
                if (col is null)
                {
                    col = new XElement(Ns.Main + "col", new XAttribute("min", column), new XAttribute("max", column), new XAttribute("width", width));
                    var after = cols.Elements(Ns.Main + "col").FirstOrDefault(x => (int)x.Attribute("min")! > column);
                    if (after is null) cols.Add(col);
                    else after.AddBeforeSelf(col);
                }
                else
                {
                    var (min, max) = ((int)col.Attribute("min")!, (int)col.Attribute("max")!);
                    if (min < column)
                    {
                        var before = new XElement(col);
                        before.SetAttributeValue("max", column - 1);
                        col.AddBeforeSelf(before);
                    }
                    if (column < max)
                    {
                        var rest = new XElement(col);
                        rest.SetAttributeValue("min", column + 1);
                        col.AddAfterSelf(rest);
                    }
                    col.SetAttributeValue("min", column);
                    col.SetAttributeValue("max", column);
                }
                col.SetAttributeValue("hidden", "1");
            }
        }
    }
}
