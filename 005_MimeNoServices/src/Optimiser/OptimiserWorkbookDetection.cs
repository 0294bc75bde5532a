using System.IO.Compression;
using System.Xml;

namespace MimeNo.Services.Optimiser;

/// <summary>Tells the optimiser's two workbook kinds apart from their sheets alone.</summary>
public static class OptimiserWorkbookDetection
{
    private static readonly string[] InputSheets =
        { "Settings", "Bonds", "Constraints", "RiskFactors", "Scenarios" };
    private static readonly string[] OutputSheets =
        { "Summary", "Holdings", "Trades", "ConstraintResults" };

    /// <summary>
    /// Reads only the sheet names, so nothing but the workbook itself decides the choice. No file names,
    /// no signature sheet, no extra piece of state.
    /// </summary>
    public static OptimiserWorkbookKind Detect(string path)
    {
        try
        {
            // Sharing read, write and delete lets detection run while the spreadsheet is still
            // open in another program.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return Detect(SheetNames(stream));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or XmlException or NotSupportedException or ArgumentException)
        {
            // An unreadable file is not one of the workbooks - the answer is None, never a throw.
            return OptimiserWorkbookKind.None;
        }
    }

    /// <summary>Decides from the sheet names - the testable half, with no file in it.</summary>
    public static OptimiserWorkbookKind Detect(IReadOnlyCollection<string> sheets)
    {
        // Case is ignored and duplicates collapse, so "bonds" satisfies "Bonds" and extra sheets
        // never change the answer; an empty list gives None.
        var present = new HashSet<string>(sheets, StringComparer.OrdinalIgnoreCase);
        // Output is tested first because it decides a workbook holding both sets of sheets: such a
        // file counts as a result, never as an input.
        if (OutputSheets.All(present.Contains))
            return OptimiserWorkbookKind.Output;
        if (InputSheets.All(present.Contains))
            return OptimiserWorkbookKind.Input;
        return OptimiserWorkbookKind.None;
    }

    public static List<string> SheetNames(Stream stream)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        // The part stream is not in a using; it goes when the archive is disposed, and the file
        // stream stays open until the caller disposes it.
        var part = (archive.GetEntry("xl/workbook.xml")
            ?? throw new InvalidDataException("No workbook part.")).Open();
        // Prohibit, not Ignore: a DOCTYPE in the workbook is a fault, and the read never resolves an
        // external entity - so a crafted spreadsheet can do neither.
        using var reader = XmlReader.Create(part, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });
        var names = new List<string>();
        while (reader.Read())
        {
            // Matching the local name alone takes a sheet element under any namespace prefix.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
            {
                var name = reader.GetAttribute("name");
                // A sheet without a name attribute is skipped, not counted as an empty name.
                if (name != null) names.Add(name);
            }
        }
        return names;
    }
}
