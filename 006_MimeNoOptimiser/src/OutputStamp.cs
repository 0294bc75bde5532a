using System;
using System.Linq;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>A label supplied for the run, written into the workbook.</summary>
/// <remarks>
/// It goes into the centre header and centre footer of every sheet, the workbook status and a
/// custom property, because a header alone is easy to crop out. </remarks>
public static class OutputStamp
{
    /// <summary>The command-line argument the label is passed with.</summary>
    public const string Argument = "--stamp";

    /// <summary>The custom property the stamp is kept under.</summary>
    public const string PropertyName = "SCR Calculator licence";

    /// <summary>
    /// Does nothing for a null, empty or whitespace-only stamp. Call it only after every sheet has
    /// been added, because sheets added later get no header or footer.
    /// </summary>
    public static void Apply(XLWorkbook workbook, string? stamp)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        if (string.IsNullOrWhiteSpace(stamp)) return;
        stamp = stamp.Trim();

        // '&' introduces a formatting code in a header or footer ('&L' is left-align), so a
        // literal one is doubled.
        var safeStamp = stamp.Replace("&", "&&", StringComparison.Ordinal);
        // The header and footer are per sheet, so each existing sheet gets its own copy.
        foreach (var sheet in workbook.Worksheets)
        {
            foreach (var header in new[] { sheet.PageSetup.Header.Center, sheet.PageSetup.Footer.Center })
            {
                // Only the odd-page text is checked. A repeat call with the same stamp leaves the
                // text alone instead of appending it twice.
                if (!header.GetText(XLHFOccurrence.OddPages).Contains(safeStamp, StringComparison.Ordinal))
                    header.AddText(safeStamp, XLHFOccurrence.AllPages);
            }
        }

        // The status and custom property take the trimmed stamp, not the '&'-doubled one, because
        // those fields have no formatting codes.
        workbook.Properties.Status = stamp;
        // Any earlier value under this name is removed first, so the property holds one value and
        // a repeat call replaces it.
        if (workbook.CustomProperties.Any(p => p.Name == PropertyName))
            workbook.CustomProperties.Delete(PropertyName);
        workbook.CustomProperties.Add(PropertyName, stamp);
    }
}
