namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
}
