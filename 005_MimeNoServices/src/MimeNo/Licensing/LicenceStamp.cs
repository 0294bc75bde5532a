using System.Net;
using ClosedXML.Excel;
using MimeNo.Optimiser;

namespace MimeNo.Licensing;

/// <summary>Puts the stamp of the licence in force on what the program hands out.</summary>
public static class LicenceStamp
{
    /// <summary>
    /// Stamps an exported workbook as the optimiser stamps its output: the header and footer of
    /// every sheet, the workbook status and a custom property. Call it after every sheet has been
    /// added. A licence without a stamp leaves the workbook as it is.
    /// </summary>
    public static void Apply(XLWorkbook workbook) => OutputStamp.Apply(workbook, LicenceContext.Stamp);

    /// <summary>The banner an HTML page of results opens with, or nothing for a result without a stamp.</summary>
    public static string HtmlBanner(string? stamp) =>
        string.IsNullOrWhiteSpace(stamp)
            ? string.Empty
            : "<p class=\"licence-stamp\" role=\"note\">" + WebUtility.HtmlEncode(stamp.Trim()) + "</p>\n";
}
