using System.IO.Compression;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>
/// Marks the market-data cells of the model's workbook with a style of their own, so the
/// market data stands apart from instruments, assets and constraints.
/// </summary>
/// <remarks>
/// The fill is written into <c>xl/styles.xml</c> by <see cref="Register"/>, so that the style
/// appears under its own name in Excel's style gallery.
/// </remarks>
public static class MarketDataStyle
{
    /// <summary>The style's name in Excel's style gallery.</summary>
    public const string StyleName = "Market data";

    /// <summary>RGB of the fill, without the leading "#".</summary>
    public const string FillRgb = "F9D0D5";

    /// <summary>RGB of the font - a matching dark rose.</summary>
    public const string FontRgb = "A4161A";

    /// <summary>RGB of the border - the fill, deepened one step.</summary>
    public const string BorderRgb = "E8838F";

    /// <summary>The text describing which cells hold market data.</summary>
    public const string Legend =
        "Market data at the valuation date: AsOfDate on Settings, the zero curves and their "
        + "dates, the FX rates and the bonds' prices, accrued interest, yields, OAS spreads and "
        + "average daily volumes. Update them for your own valuation date.";

    /// <summary>
    /// Sheet -> header names of the columns that hold market data.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Columns =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Bonds"] =
                new[] { "PX_MID", "ACCRUED_INT", "PX_DIRTY", "YLD_YTM_MID", "YLD_YTW", "OAS_SPREAD_BP", "AVG_DAILY_VOLUME" },
            ["Curves"] = new[] { "ZERO_RATE", "AS_OF_DATE" },
            ["FX"] = new[] { "BASE_PER_UNIT", "AS_OF_DATE" },
            ["SwapLegs"] = new[] { "CURRENT_FIXING" },
        };

    /// <summary>The Settings keys the model's market data depends on.</summary>
    public static readonly IReadOnlyList<string> Settings = new[] { "AsOfDate" };

    /// <summary>
    /// Paints a cell or range as market data: the fill, the font and a matching border.
    /// </summary>
    public static void Paint(IXLRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        var style = range.Style;
        // The colour constants omit the "#", so it is added here for FromHtml.
        style.Fill.BackgroundColor = XLColor.FromHtml("#" + FillRgb);
        style.Font.FontColor = XLColor.FromHtml("#" + FontRgb);
        // Bold is turned off so market-data cells look the same even when they lie under bold
        // header formatting.
        style.Font.Bold = false;
        style.Border.TopBorder = XLBorderStyleValues.Thin;
        style.Border.BottomBorder = XLBorderStyleValues.Thin;
        style.Border.LeftBorder = XLBorderStyleValues.Thin;
        style.Border.RightBorder = XLBorderStyleValues.Thin;
        var border = XLColor.FromHtml("#" + BorderRgb);
        style.Border.TopBorderColor = border;
        style.Border.BottomBorderColor = border;
        style.Border.LeftBorderColor = border;
        style.Border.RightBorderColor = border;
    }

    /// <summary>
    /// Marks every market-data cell of the workbook: the mapped columns of Bonds, Curves, FX
    /// and SwapLegs from the row under their headers to the last filled row, and the values of
    /// the <see cref="Settings"/> keys.
    /// </summary>
    /// <param name="sheets">Sheets to scan; every mapped one when empty.</param>
    /// <returns>The number of cells marked.</returns>
    public static int Mark(XLWorkbook workbook, params string[] sheets)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        // With no sheets named, every sheet in Columns is scanned, followed by Settings; names
        // with no worksheet are skipped.
        var names = sheets.Length > 0 ? sheets : [.. Columns.Keys, "Settings"];
        var marked = 0;
        foreach (var name in names)
        {
            if (!workbook.TryGetWorksheet(name, out var ws))
            {
                continue;
            }

            if (name.Equals("Settings", StringComparison.OrdinalIgnoreCase))
            {
                // Key | Value: the Key is a lookup, so only the Value is market data.
                var lastItem = LastItemRow(ws, 2);
                // Settings keys start at row 7, the same first item row the tables use below their
                // headers in row 6.
                for (var row = 7; row <= lastItem; row++)
                {
                    if (Settings.Contains(ws.Cell(row, 1).GetString().Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        Paint(ws.Range(row, 2, row, 2));
                        marked++;
                    }
                }

                continue;
            }

            // A named sheet that is neither Settings nor a key of Columns has no market-data
            // columns and is left unmarked.
            if (!Columns.TryGetValue(name, out var wanted))
            {
                continue;
            }

            marked += MarkTable(ws, wanted);
        }

        return marked;
    }

    /// <summary>
    /// Marks one table: finds its columns by their headers and paints each matched column
    /// from the row after the headers to the last filled row.
    /// </summary>
    private static int MarkTable(IXLWorksheet ws, IReadOnlyList<string> columns)
    {
        var headers = ws.Row(6).CellsUsed().Where(c => c.GetString().Trim().Length > 0).ToList();
        if (headers.Count == 0)
        {
            return 0;
        }

        // Measuring to the widest header means a row counts as filled if any column of the table
        // holds a value.
        var lastItem = LastItemRow(ws, headers.Max(c => c.Address.ColumnNumber));
        // A value of 6 means row 7 is empty, so the table has no items and nothing is painted.
        if (lastItem < 7)
        {
            return 0;
        }

        var marked = 0;
        // A header that matches no mapped name is skipped, and a mapped name with no header is
        // never painted.
        foreach (var cell in headers.Where(h => columns.Contains(h.GetString().Trim(), StringComparer.OrdinalIgnoreCase)))
        {
            Paint(ws.Range(7, cell.Address.ColumnNumber, lastItem, cell.Address.ColumnNumber));
            // Counts whole columns: with items in rows 7 to 20 that is 20 - 6 = 14 cells per
            // matched header, blank cells included.
            marked += lastItem - 6;
        }

        return marked;
    }

    /// <summary>Last filled row of a table's item block: rows 7 down while there are any.</summary>
    private static int LastItemRow(IXLWorksheet ws, int width)
    {
        var last = 6;
        // Scans rows 7 and down until a row is blank in every column from 1 to width, so one empty
        // row inside a table ends the block there.
        while (Enumerable.Range(1, width).Any(c => !ws.Cell(last + 1, c).IsEmpty()))
        {
            last++;
        }

        return last;
    }

    /// <summary>
    /// Writes the "Market data" style into the saved workbook's <c>xl/styles.xml</c> - named,
    /// and applied to every cell format carrying the market-data fill and font.
    /// </summary>
    /// <remarks>
    /// Works straight off the closed file. An existing "Market data" style is reused and
    /// pointed at the marked format; otherwise a new one is added. A no-op when the styles
    /// part is missing, or when there is neither an existing style nor a marked cell format.
    /// </remarks>
    public static void Register(string path)
    {
        // The zip is opened for update so the styles part can be rewritten in place; the workbook
        // must already be saved and closed.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        var entry = zip.GetEntry("xl/styles.xml");
        if (entry is null)
        {
            return;
        }

        XDocument document;
        using (var stream = entry.Open())
        {
            document = XDocument.Load(stream);
        }

        var root = document.Root!;
        // Every element is looked up in the root's own namespace so the search matches the
        // spreadsheetml namespace of the file.
        XNamespace ns = root.Name.Namespace;
        var cellXfs = root.Element(ns + "cellXfs");
        var cellStyleXfs = root.Element(ns + "cellStyleXfs");
        var cellStyles = root.Element(ns + "cellStyles");
        // Without all three lists there is nowhere to add or link a named style, so the file is
        // left unchanged.
        if (cellXfs is null || cellStyleXfs is null || cellStyles is null)
        {
            return;
        }

        // The fills and fonts of ours, found by their colours; the cell formats using both are
        // the marked ones.
        var marked = Indices(root.Element(ns + "fills"), ns + "fill",
            f => MatchesRgb(f.Descendants(ns + "fgColor").FirstOrDefault(), FillRgb));
        var marks = Indices(root.Element(ns + "fonts"), ns + "font",
            f => MatchesRgb(f.Element(ns + "color"), FontRgb));
        // A cell format counts as marked only when both its fill and its font carry the
        // market-data colours, so a cell showing only one of them keeps its own style.
        var cells = cellXfs.Elements(ns + "xf").Where(x => marked.Contains(Id(x, "fillId")) && marks.Contains(Id(x, "fontId"))).ToList();
        var existing = cellStyles.Elements(ns + "cellStyle").FirstOrDefault(s => (string?)s.Attribute("name") == StyleName);

        int xf;
        if (existing is not null)
        {
            // A template's own "Market data" style: point it at the fill, and mark the cells
            // that use it.
            xf = Id(existing, "xfId");
            var mine = cellStyleXfs.Elements(ns + "xf").ElementAtOrDefault(xf);
            // The style is repointed only when its format does not already carry the market-data
            // fill, so rerunning on a file that was registered before leaves it unchanged.
            if (mine is not null && cells.Count > 0 && !marked.Contains(Id(mine, "fillId")))
            {
                foreach (var attr in new[] { "fontId", "fillId", "borderId" })
                {
                    mine.SetAttributeValue(attr, Id(cells[0], attr));
                }
            }
        }
        else if (cells.Count > 0)
        {
            var source = cells[0];
            cellStyleXfs.Add(new XElement(ns + "xf",
                new XAttribute("numFmtId", 0),
                new XAttribute("fontId", Id(source, "fontId")),
                new XAttribute("fillId", Id(source, "fillId")),
                new XAttribute("borderId", Id(source, "borderId")),
                new XAttribute("applyNumberFormat", 0),
                new XAttribute("applyFont", 1),
                new XAttribute("applyFill", 1),
                new XAttribute("applyBorder", 1),
                new XAttribute("applyAlignment", 0),
                new XAttribute("applyProtection", 0)));
            // The new style sits at the end of cellStyleXfs, so its index is the element count
            // less one; the count attribute is set to match so Excel reads every entry.
            xf = cellStyleXfs.Elements(ns + "xf").Count() - 1;
            cellStyleXfs.SetAttributeValue("count", xf + 1);
            cellStyles.Add(new XElement(ns + "cellStyle",
                new XAttribute("name", StyleName), new XAttribute("xfId", xf)));
            cellStyles.SetAttributeValue("count", cellStyles.Elements(ns + "cellStyle").Count());
        }
        else
        {
            return;
        }

        foreach (var cell in cells)
        {
            // Linking each marked format to the named style makes those cells show as "Market
            // data" in Excel's gallery; the apply flags keep the cell's own font, fill and border
            // in force.
            cell.SetAttributeValue("xfId", xf);
            cell.SetAttributeValue("applyFont", 1);
            cell.SetAttributeValue("applyFill", 1);
            cell.SetAttributeValue("applyBorder", 1);
        }

        // The entry is opened again and truncated before saving, because a shorter document would
        // otherwise leave the tail of the old XML behind it.
        using var output = entry.Open();
        output.SetLength(0);
        document.Save(output, System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    /// <summary>An attribute as an index; 0 when absent or unreadable.</summary>
    private static int Id(XElement element, string attribute) =>
        int.TryParse((string?)element.Attribute(attribute), out var value) ? value : 0;

    /// <summary>
    /// Positions of the children of <paramref name="list"/> (<c>fonts</c> or <c>fills</c>)
    /// matching a predicate; empty when the list is absent.
    /// </summary>
    private static HashSet<int> Indices(XElement? list, XName name, Func<XElement, bool> match) =>
        list is null
            ? []
            : list.Elements(name)
                .Select((element, i) => (element, i))
                .Where(x => match(x.element))
                .Select(x => x.i)
                .ToHashSet();

    /// <summary>Whether a colour element is one of ours, by its (possibly alpha-prefixed) RGB.</summary>
    internal static bool MatchesRgb(XElement? colour, string rgb) =>
        colour?.Attribute("rgb")?.Value is { } value && value.EndsWith(rgb, StringComparison.OrdinalIgnoreCase);
}
