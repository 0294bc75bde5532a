using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>
/// Notices raised while populating the model from an imported workbook that the importing caller
/// folds into its diagnostics.
/// </summary>
internal static class WorkbookImportNotices
{
    // Notices raised while populating a model are held against the workbook until the caller moves
    // them into its diagnostics.
    private static readonly ConditionalWeakTable<XLWorkbook, List<WorkbookImportIssue>> Notices = new();

    internal static void Add(XLWorkbook workbook, WorkbookIssueSeverity severity, string sheet,
        string location, string message, string suggestedAction)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        // The table holds the workbook weakly, so a workbook that is dropped before MoveTo takes
        // its pending notices with it.
        var issues = Notices.GetValue(workbook, _ => []);
        issues.Add(new WorkbookImportIssue(severity, sheet, location, message, suggestedAction));
    }

    internal static IReadOnlyList<WorkbookImportIssue> Peek(XLWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        // An empty list is returned when no notice was raised; otherwise this is the live list,
        // which later calls to Add still extend.
        return Notices.TryGetValue(workbook, out var issues) ? issues : [];
    }

    internal static void MoveTo(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        ArgumentNullException.ThrowIfNull(diagnostics);
        if (!Notices.TryGetValue(workbook, out var issues)) return;
        foreach (var issue in issues) diagnostics.Add(issue);
        // Removal after copying means a second MoveTo adds nothing, so notices are never moved
        // twice.
        Notices.Remove(workbook);
        // Sorting covers everything already in diagnostics, not only the notices moved here.
        diagnostics.SortIssues();
    }
}
