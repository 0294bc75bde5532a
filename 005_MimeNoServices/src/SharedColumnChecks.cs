using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>
/// Columns of the shared asset list's section tables that the layout does not carry over to the
/// working tabs, noted while the tables are moved and reported once the import checks run, on
/// the tab where the table was typed.
/// </summary>
internal static class SharedColumnChecks
{
    // The notes are held against the workbook weakly, so a workbook dropped before the checks run
    // takes its notes with it.
    private static readonly ConditionalWeakTable<XLWorkbook, List<(string Tab, string Section, string Header, string Reason)>> Uncopied = new();

    /// <summary>Notes a column of a section table that is not carried over, and why.</summary>
    internal static void NoteUncopied(XLWorkbook workbook, string tab, string section, string header, string reason)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var notes = Uncopied.GetValue(workbook, _ => []);
        // A table met twice (an export and a re-import of the same workbook) is noted once.
        if (!notes.Contains((tab, section, header, reason))) notes.Add((tab, section, header, reason));
    }

    /// <summary>Reports the noted columns as warnings and forgets them, so a second check adds nothing.</summary>
    internal static void Check(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        ArgumentNullException.ThrowIfNull(diagnostics);
        if (!Uncopied.TryGetValue(workbook, out var notes)) return;
        foreach (var (tab, section, header, reason) in notes)
            diagnostics.Add(WorkbookIssueSeverity.Warning, tab, section + ", " + header,
                $"The {header} column of the {section} table is not read. {reason}",
                "Enter the value where it is read and delete the column from this table.");
        Uncopied.Remove(workbook);
    }
}
