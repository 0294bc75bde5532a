using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Ns = MimeNo.Services.Tailoring.XlsxNs;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// A workbook opened as a package of XML parts, held in memory.
///
/// The parts that are edited are kept as XML trees (LINQ to XML); every part we do not touch
/// is kept as the exact bytes it arrived as, so an untouched part reaches the output file
/// byte for byte. Relationships, styles, tables, comments, conditional formatting — anything
/// the engine does not explicitly rewrite — survives unchanged.
/// </summary>
internal sealed class XlsxPackage
{
    /// <summary>
    /// Keeps archive order so Save writes entries back in the sequence they were read.
    /// </summary>
    private readonly List<string> _order = new();
    private readonly Dictionary<string, byte[]> _bytes = new(StringComparer.Ordinal);
    /// <summary>
    /// A part present here is written from its tree on save; otherwise its stored bytes are written
    /// untouched.
    /// </summary>
    private readonly Dictionary<string, XDocument> _xml = new(StringComparer.Ordinal);

    /// <summary>Every part, in the order found in the archive.</summary>
    public IEnumerable<string> Parts => _order;

    /// <summary>Timestamp applied to every entry written.</summary>
    private static readonly DateTimeOffset EntryTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The source stream stays open for the caller; every entry is copied into memory before the
    /// archive is disposed.
    /// </summary>
    public static XlsxPackage Load(Stream source)
    {
        var package = new XlsxPackage();
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
            if (entry.FullName.EndsWith('/')) continue; // directory entries carry no content
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            package._order.Add(entry.FullName);
            package._bytes[entry.FullName] = buffer.ToArray();
        }
        return package;
    }

    public bool Exists(string part) => _bytes.ContainsKey(part);

    public XDocument Xml(string part)
    {
        // Returns the same tree on every call, so edits made through one caller are seen by all
        // later callers and by Save.
        if (_xml.TryGetValue(part, out var cached)) return cached;
        if (!_bytes.TryGetValue(part, out var data))
            throw new InvalidDataException($"The workbook has no part {part}.");

        using var stream = new MemoryStream(data, writable: false);
        // Whitespace is preserved so text nodes and spacing in edited parts round-trip unchanged.
        var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        _xml[part] = document;
        return document;
    }

    /// <summary>Forget a part entirely (calcChain.xml is rebuilt by Excel).</summary>
    public void Remove(string part)
    {
        // Removing an unknown part does nothing; all three collections must drop it so Save never
        // looks for missing bytes.
        _bytes.Remove(part);
        _xml.Remove(part);
        _order.Remove(part);
    }

    public void Save(Stream target)
    {
        using var archive = new ZipArchive(target, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var part in _order)
        {
            // A fixed entry time makes saving the same content produce identical archives.
            var entry = archive.CreateEntry(part, CompressionLevel.Optimal);
            entry.LastWriteTime = EntryTime;
            using var stream = entry.Open();
            if (_xml.TryGetValue(part, out var document))
                WriteXml(document, stream);
            else
                stream.Write(_bytes[part]);
        }
    }

    /// <summary>
    /// Serialises a document back to its part as UTF-8 without a byte order mark, with an
    /// XML declaration only when the document has one.
    /// </summary>
    private static void WriteXml(XDocument doc, Stream stream)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = doc.Declaration == null,
            Indent = false,
            NewLineHandling = NewLineHandling.None,
        };
        using var writer = XmlWriter.Create(stream, settings);
        doc.Save(writer);
    }

    /// <summary>
    /// Resolves a relationship target recorded in <paramref name="fromPart"/> against that
    /// part's own folder, the way Excel does (sheet1.xml -> xl/worksheets/sheet1.xml).
    /// </summary>
    public static string Resolve(string fromPart, string target)
    {
        // A leading slash means the target is relative to the package root, which has no leading
        // slash in entry names.
        if (target.StartsWith('/')) return target.TrimStart('/');

        var folder = fromPart.Contains('/') ? fromPart[..fromPart.LastIndexOf('/')] : "";
        // A part at the root has no folder, so the target resolves against an empty segment list.
        var segments = new List<string>(folder.Length == 0 ? [] : folder.Split('/'));
        foreach (var piece in target.Split('/'))
        {
            if (piece == "..")
            {
                // A ".." past the root is dropped rather than failing, e.g. ("a.xml", "../b.xml")
                // gives "b.xml".
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
            }
            else if (piece != ".")
            {
                segments.Add(piece);
            }
        }
        return string.Join('/', segments);
    }

    /// <summary>The relationships part that belongs to a given part.</summary>
    public static string RelationshipsOf(string part)
    {
        // Example: "xl/workbook.xml" gives "xl/_rels/workbook.xml.rels"; "a.xml" gives
        // "_rels/a.xml.rels".
        var slash = part.LastIndexOf('/');
        return slash < 0
            ? $"_rels/{part}.rels"
            : $"{part[..slash]}/_rels/{part[(slash + 1)..]}.rels";
    }
}
