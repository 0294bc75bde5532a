/*
 * Holds the outcome of writing one example workbook to a path.
 */
namespace MimeNo.Services;

public sealed record ExampleWorkbookResult(
    ExampleWorkbook Workbook,
    string Path,
    bool Written,
    bool Checked,
    string Summary)
{
    public string Status => Written ? (Checked ? "Written and checked" : "Written, check failed") : "Not written";
}
