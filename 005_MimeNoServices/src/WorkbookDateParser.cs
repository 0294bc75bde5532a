/*
 * Turns a worksheet cell value into a date with no time part, accepting typed date values, serial
 * numbers and text. Serial numbers are converted using the workbook's 1900 or 1904 date system,
 * taken from the cell's workbook; text is parsed with the invariant culture.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>Interprets worksheet serial dates using Excel's actual 1900 or 1904 workbook epoch.</summary>
internal static class WorkbookDateParser
{
    internal static bool TryRead(IXLCell cell, XLCellValue value, out DateTime date)
    {
        date = default;
        if (value.IsDateTime)
        {
            date = value.GetDateTime().Date;
            return true;
        }

        if (value.IsNumber)
        {
            var serial = value.GetNumber();
            if (!double.IsFinite(serial)) return false;
            // The fraction holds the time of day and is dropped; for example, 45000.75 is read as
            // day 45000.
            var wholeDay = Math.Floor(serial);
            var uses1904 = cell.Worksheet.Workbook.Use1904DateSystem;
            // In the 1900 system, serial 60 is the nonexistent 29 February 1900, so it is
            // rejected, and serials below 1 are rejected too.
            if (uses1904 ? wholeDay < 0 : wholeDay < 1 || wholeDay == 60) return false;
            // Serials below 60 use 31 December 1899 so that 1 gives 1 January 1900; later serials
            // shift back a day to absorb the phantom leap day, so 61 gives 1 March 1900.
            var epoch = uses1904
                ? new DateTime(1904, 1, 1)
                : wholeDay < 60
                    ? new DateTime(1899, 12, 31)
                    : new DateTime(1899, 12, 30);
            // Returning false here keeps AddDays from throwing on serials past the largest
            // DateTime.
            if (wholeDay > (DateTime.MaxValue.Date - epoch).TotalDays) return false;
            date = epoch.AddDays(wholeDay);
            return true;
        }

        return value.IsText
            && DateTime.TryParse(value.GetText().Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out date)
            && AssignDateOnly(ref date);
    }

    /// <summary>
    /// Strips the time and always returns true so that it can end the &amp;&amp; chain on the text
    /// path.
    /// </summary>
    private static bool AssignDateOnly(ref DateTime date)
    {
        date = date.Date;
        return true;
    }
}
