using System.IO;

namespace MimeNo.Services;

// How import faults read. An InvalidDataException raised by the importer itself (a table or value the importer does not accept) keeps its own message. Any other fault gets the general "could not be read" banner, with its cause chain as technical details.
internal static class WorkbookImportFailure
{
    /// <summary>
    /// Builds one Error issue on the "Workbook" area; stage is named only in the general message,
    /// contractAction is used only when the importer itself rejected the content.
    /// </summary>
    internal static WorkbookImportIssue Issue(Exception exception, string location, string stage, string contractAction)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var contractBreach = exception is InvalidDataException;
        var message = contractBreach ? exception.Message : "The workbook could not be read (" + stage + "): a table or value is not in the form the importer expects.";
        var action = contractBreach ? contractAction : "Compare the workbook with a current template (tab names, SECTION markers and column headers), correct it and import again. If the problem persists, send the technical details shown with this check to support.";
        return new WorkbookImportIssue(WorkbookIssueSeverity.Error, "Workbook", location, message, action)
        {
            Details = contractBreach && exception.InnerException is null ? null : TechnicalDetails(exception)
        };
    }

    internal static string TechnicalDetails(Exception exception)
    {
        var parts = new List<string>();
        // Walks at most four levels of the cause chain, outermost first, so deep chains stay
        // readable; a single exception yields one entry.
        for (var current = exception; current is not null && parts.Count < 4; current = current.InnerException)
        {
            parts.Add(current.GetType().Name + ": " + current.Message);
        }

        return string.Join(" → ", parts);
    }
}
