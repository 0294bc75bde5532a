/*
 * Describes one problem found during a workbook import, with its severity, sheet, location,
 * message and suggested action, plus optional tab-level fields. The display properties prefer the
 * tab wording when it is present and otherwise fall back to the sheet-level values, and the
 * business properties pass the chosen text through a compacting helper.
 */
using MimeNo.Models;

namespace MimeNo.Services;

public sealed record WorkbookImportIssue(
    WorkbookIssueSeverity Severity,
    string Sheet,
    string Location,
    string Message,
    string SuggestedAction)
{
    /// <summary>
    /// Any severity other than Warning or Error is labelled Info.
    /// </summary>
    public string SeverityLabel => Severity switch
    {
        WorkbookIssueSeverity.Warning => "Warning",
        WorkbookIssueSeverity.Error => "Error",
        _ => "Info"
    };

    public string BusinessMessage => BusinessNoticePresentation.Compact(DisplayMessage);
    public string BusinessAction => BusinessNoticePresentation.Compact(SuggestedAction);
    public string? Tab { get; init; }
    public string? TabLocation { get; init; }
    public string? TabMessage { get; init; }
    public string? Details { get; init; }

    /// <summary>
    /// Tab-owned wording for issues discovered while validating one tab. Generic
    /// workbook/package checks intentionally retain their original wording.
    /// </summary>
    public string DisplayMessage =>
        string.IsNullOrWhiteSpace(TabMessage) ? Message : TabMessage;

    /// <summary>
    /// For example, with no Tab, Sheet "Orders" and Location "row 4" give "Orders — row 4"; Tab
    /// "Prices" with TabLocation " B7 ", when IsCellAddress accepts it, gives "Prices!B7", trimmed,
    /// and any other location is joined with a dash.
    /// </summary>
    public string DisplayLocation
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Tab))
                return string.IsNullOrWhiteSpace(Location) ? Sheet : $"{Sheet} — {Location}";

            if (string.IsNullOrWhiteSpace(TabLocation)) return Tab;
            return WorkbookSourceMap.IsCellAddress(TabLocation)
                ? $"{Tab}!{TabLocation.Trim()}"
                : $"{Tab} — {TabLocation}";
        }
    }
}
