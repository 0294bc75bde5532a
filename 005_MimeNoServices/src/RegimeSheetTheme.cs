using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Regime-coloured header fills and tab colours for workbook sheets.
/// </summary>
internal static class RegimeSheetTheme
{
    /// <summary>Header fill for a named sheet, or a neutral dark grey when the sheet
    /// name maps to no regime family.</summary>
    internal static string HeaderFill(string sheetName) =>
        RegimePalette.ForSheet(sheetName)?.Primary ?? "#404040";

    /// <summary>Gives every sheet that has no tab colour yet the primary colour of
    /// its regime family; sheets that map to no family, or that are already
    /// coloured, are left as they are.</summary>
    internal static void ColourTabs(XLWorkbook workbook)
    {
        foreach (IXLWorksheet sheet in workbook.Worksheets)
        {
            // ClosedXML can report an unset tab as either null or NoColor, so both count as
            // uncoloured; any other colour, set by hand or earlier, is kept.
            if (sheet.TabColor is null || sheet.TabColor == XLColor.NoColor)
            {
                // A null family means the name matched no regime, and unlike HeaderFill there is
                // no grey fallback here, so such tabs stay uncoloured.
                RegimeColour? colour = RegimePalette.ForSheet(sheet.Name);
                if (colour is not null)
                {
                    // Primary is an HTML hex string such as "#404040", parsed by FromHtml.
                    sheet.TabColor = XLColor.FromHtml(colour.Primary);
                }
            }
        }
    }
}

/// <summary>One column of a <see cref="RegulatoryCurveDataSheet"/>.</summary>
public sealed record RegulatoryCurveDataField(string Header, string Type, bool Required, string Description);

