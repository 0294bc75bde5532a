using System.IO;
using System.Xml;
using MimeNo.Bratedor;
using MimeNo.Services.Optimiser;

namespace MimeNo.Services;

/// <summary>
/// Tells the strategic asset allocation study's input and results workbooks apart from their
/// sheets alone, as <see cref="OptimiserWorkbookDetection"/> does for the
/// optimiser's.
/// </summary>
public static class BratedorWorkbookDetection
{
    /// <summary>The sheets the study's input reader requires.</summary>
    private static readonly string[] InputSheets =
        { "Settings", "Assets", "Indices", "Factors", "Liabilities", "Models", "Constraints" };

    /// <summary>Sheets every results workbook of the study holds.</summary>
    private static readonly string[] ResultSheets =
        { "Summary", "Allocations", "Metrics", "FundingPaths", "Diagnostics", "Audit" };

    /// <summary>
    /// Reads only the sheet names. An unreadable file, or one that is not a workbook, is neither
    /// kind: the answer is None, never a throw.
    /// </summary>
    public static BratedorWorkbookKind Detect(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return Detect(OptimiserWorkbookDetection.SheetNames(stream));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or XmlException or NotSupportedException or ArgumentException)
        {
            return BratedorWorkbookKind.None;
        }
    }

    /// <summary>
    /// Decides from the sheet names, ignoring case. Results are tested first, so a workbook holding
    /// both sets of sheets counts as results.
    /// </summary>
    public static BratedorWorkbookKind Detect(IReadOnlyCollection<string> sheets)
    {
        var present = new HashSet<string>(sheets, StringComparer.OrdinalIgnoreCase);
        if (ResultSheets.All(present.Contains))
            return BratedorWorkbookKind.Results;
        if (InputSheets.All(present.Contains))
            return BratedorWorkbookKind.Input;
        return BratedorWorkbookKind.None;
    }
}
