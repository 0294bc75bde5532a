using System.Xml.Linq;
using Ns = MimeNo.Services.Tailoring.XlsxNs;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// The workbook part of a package: its tabs in order, the shared strings, and the few
/// workbook-wide settings the tailoring engine changes (the selected tab, full calculation on
/// load). Every edit goes into the package's XML trees, so <see cref="Save"/> writes it.
/// </summary>
internal sealed class XlsxWorkbook
{
    private const string OfficeDocumentType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
    private const string WorksheetType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
    private const string SharedStringsType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings";

    private readonly string _part;
    private readonly Dictionary<string, XlsxSheet> _sheets = new(StringComparer.Ordinal);
    private List<string>? _strings;

    public XlsxWorkbook(XlsxPackage package)
    {
        Package = package;
        var office = package.Xml("_rels/.rels").Root!.Elements(Ns.PackageRel + "Relationship")
            .FirstOrDefault(x => (string?)x.Attribute("Type") == OfficeDocumentType)
            ?? throw new InvalidDataException("The package has no workbook part.");
        _part = XlsxPackage.Resolve("", (string)office.Attribute("Target")!);
    }

    public XlsxPackage Package { get; }

    private XElement Root => Package.Xml(_part).Root!;
    private XElement SheetList => Root.Element(Ns.Main + "sheets")!;
    private string Relationships => XlsxPackage.RelationshipsOf(_part);

    /// <summary>The tab names in workbook order.</summary>
    public IReadOnlyList<string> SheetNames =>
        SheetList.Elements(Ns.Main + "sheet").Select(x => (string)x.Attribute("name")!).ToList();

    /// <summary>The worksheets in workbook order (chart sheets are left out).</summary>
    public IEnumerable<XlsxSheet> Sheets =>
        SheetNames.Where(x => PartOf(x) is { Type: WorksheetType }).Select(Sheet).ToList();

    public bool HasSheet(string name) => SheetNames.Contains(name, StringComparer.Ordinal);

    public bool HasDefinedNames => Root.Element(Ns.Main + "definedNames")?.HasElements == true;

    public XlsxSheet Sheet(string name)
    {
        if (_sheets.TryGetValue(name, out var sheet)) return sheet;
        var part = PartOf(name) ?? throw new InvalidDataException($"The workbook has no sheet {name}.");
        return _sheets[name] = new XlsxSheet(this, name, part.Part);
    }

    /// <summary>The part and relationship type a tab's entry points at.</summary>
    private (string Part, string Type, XElement Relationship)? PartOf(string name)
    {
        var entry = SheetList.Elements(Ns.Main + "sheet").FirstOrDefault(x => (string?)x.Attribute("name") == name);
        if (entry is null) return null;
        var id = (string)entry.Attribute(Ns.Rel + "id")!;
        var rel = Package.Xml(Relationships).Root!.Elements(Ns.PackageRel + "Relationship")
            .First(x => (string?)x.Attribute("Id") == id);
        return (XlsxPackage.Resolve(_part, (string)rel.Attribute("Target")!), (string)rel.Attribute("Type")!, rel);
    }

    /// <summary>The shared-strings part, when the workbook has one.</summary>
    private string? SharedStringsPart
    {
        get
        {
            var rel = Package.Xml(Relationships).Root!.Elements(Ns.PackageRel + "Relationship")
                .FirstOrDefault(x => (string?)x.Attribute("Type") == SharedStringsType);
            return rel is null ? null : XlsxPackage.Resolve(_part, (string)rel.Attribute("Target")!);
        }
    }

    /// <summary>The text of shared string <paramref name="index"/>: its plain text or its runs joined.</summary>
    internal string SharedString(int index)
    {
        _strings ??= SharedStringsPart is { } part && Package.Exists(part)
            ? Package.Xml(part).Root!.Elements(Ns.Main + "si").Select(Text).ToList()
            : [];
        return index >= 0 && index < _strings.Count ? _strings[index] : "";
    }

    /// <summary>The text of a string item: a plain t element or the t elements of its runs (phonetic runs left out).</summary>
    internal static string Text(XElement item) =>
        string.Concat(item.Elements(Ns.Main + "t").Concat(item.Elements(Ns.Main + "r").Elements(Ns.Main + "t")).Select(x => x.Value));

    /// <summary>
    /// Removes a tab: its entry, its relationship, its part and its own relationships, the content
    /// type that names it and its title in the document properties. Names scoped to later tabs
    /// follow the shift.
    /// </summary>
    public void DeleteSheet(string name)
    {
        var (part, _, rel) = PartOf(name) ?? throw new InvalidDataException($"The workbook has no sheet {name}.");
        var entries = SheetList.Elements(Ns.Main + "sheet").ToList();
        var index = entries.FindIndex(x => (string?)x.Attribute("name") == name);
        entries[index].Remove();
        rel.Remove();
        foreach (var scoped in Root.Descendants(Ns.Main + "definedName").ToList())
        {
            if (!int.TryParse((string?)scoped.Attribute("localSheetId"), out var local)) continue;
            if (local == index) scoped.Remove();
            else if (local > index) scoped.SetAttributeValue("localSheetId", local - 1);
        }
        if (Root.Element(Ns.Main + "definedNames") is { HasElements: false } names) names.Remove();
        foreach (var view in Root.Descendants(Ns.Main + "workbookView"))
        {
            if ((int?)view.Attribute("activeTab") >= index)
                view.SetAttributeValue("activeTab", Math.Max(0, (int)view.Attribute("activeTab")! - 1));
        }
        RemovePart(part);
        RemovePart(XlsxPackage.RelationshipsOf(part));
        _sheets.Remove(name);
        RemoveCalcChain();
        RemoveTitle(name);
    }

    /// <summary>Drops a part and the content-type override that names it.</summary>
    private void RemovePart(string part)
    {
        Package.Remove(part);
        Package.Xml("[Content_Types].xml").Root!.Elements(Ns.ContentTypes + "Override")
            .Where(x => (string?)x.Attribute("PartName") == "/" + part).Remove();
    }

    /// <summary>The calculation chain names cells of every tab; Excel rebuilds it when it is missing.</summary>
    private void RemoveCalcChain()
    {
        var rels = Package.Xml(Relationships).Root!.Elements(Ns.PackageRel + "Relationship")
            .Where(x => (string?)x.Attribute("Type") == Ns.CalcChainType).ToList();
        foreach (var rel in rels)
        {
            RemovePart(XlsxPackage.Resolve(_part, (string)rel.Attribute("Target")!));
            rel.Remove();
        }
    }

    /// <summary>Takes a deleted tab's title out of docProps/app.xml, with the worksheet count beside it.</summary>
    private void RemoveTitle(string name)
    {
        const string app = "docProps/app.xml";
        if (!Package.Exists(app)) return;
        var properties = Package.Xml(app).Root!;
        XNamespace ep = properties.Name.Namespace;
        var titles = properties.Element(ep + "TitlesOfParts")?.Element(Ns.DocPropsVTypes + "vector");
        var title = titles?.Elements(Ns.DocPropsVTypes + "lpstr").FirstOrDefault(x => x.Value == name);
        if (title is null) return;
        title.Remove();
        titles!.SetAttributeValue("size", titles.Elements().Count());
        // The heading pairs give each group of titles a count; the worksheets' is the one to lower.
        var pairs = properties.Element(ep + "HeadingPairs")?.Element(Ns.DocPropsVTypes + "vector")?.Elements(Ns.DocPropsVTypes + "variant").ToList() ?? [];
        for (var i = 0; i + 1 < pairs.Count; i += 2)
        {
            if (pairs[i].Element(Ns.DocPropsVTypes + "lpstr")?.Value == "Worksheets"
                && pairs[i + 1].Element(Ns.DocPropsVTypes + "i4") is { } count)
            {
                count.Value = (int.Parse(count.Value, System.Globalization.CultureInfo.InvariantCulture) - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
            }
        }
    }

    /// <summary>Makes the first tab the one the workbook opens on, and the only one selected.</summary>
    public void SelectFirstTab()
    {
        foreach (var view in Root.Descendants(Ns.Main + "workbookView"))
        {
            view.SetAttributeValue("activeTab", null);
            view.SetAttributeValue("firstSheet", null);
        }
        var first = true;
        foreach (var sheet in Sheets)
        {
            foreach (var view in sheet.Root.Descendants(Ns.Main + "sheetView"))
                view.SetAttributeValue("tabSelected", first ? "1" : null);
            first = false;
        }
    }

    /// <summary>Asks the spreadsheet application to recalculate every formula when it opens the file.</summary>
    public void SetFullCalcOnLoad()
    {
        var calc = Root.Element(Ns.Main + "calcPr");
        if (calc is null)
        {
            calc = new XElement(Ns.Main + "calcPr");
            // calcPr follows the sheets and the elements the schema places between them and it.
            var before = new[] { "definedNames", "externalReferences", "functionGroups", "sheets" }
                .Select(x => Root.Element(Ns.Main + x)).First(x => x is not null)!;
            before.AddAfterSelf(calc);
        }
        calc.SetAttributeValue("fullCalcOnLoad", "1");
        RemoveCalcChain();
    }

    /// <summary>
    /// Rewrites the shared strings to those the remaining cells use, renumbering the cells that
    /// point at them.
    /// </summary>
    public void CompactSharedStrings()
    {
        if (SharedStringsPart is not { } part || !Package.Exists(part)) return;
        var table = Package.Xml(part).Root!;
        var items = table.Elements(Ns.Main + "si").ToList();
        var cells = Sheets.SelectMany(x => x.CellElements()).Where(x => (string?)x.Attribute("t") == "s").ToList();
        var used = new SortedSet<int>();
        foreach (var cell in cells)
            if (int.TryParse(cell.Element(Ns.Main + "v")?.Value, out var index) && index < items.Count) used.Add(index);
        var renumber = used.Select((old, position) => (old, position)).ToDictionary(x => x.old, x => x.position);
        foreach (var cell in cells)
        {
            var value = cell.Element(Ns.Main + "v");
            if (value is not null && int.TryParse(value.Value, out var index) && renumber.TryGetValue(index, out var position))
                value.Value = position.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        for (var i = 0; i < items.Count; i++)
            if (!used.Contains(i)) items[i].Remove();
        table.SetAttributeValue("count", cells.Count);
        table.SetAttributeValue("uniqueCount", used.Count);
        _strings = null;
    }

    public void Save(Stream target) => Package.Save(target);
}
