/*
 * Maps ten optional ICS_ columns on a securities financing sheet to properties of
 * IcsSftCreditSettings through reflection, in both directions. Read rejects unknown ICS_ headers.
 * It converts each non-blank cell by the property's underlying type and then range-checks the
 * result. Append writes, after the last used column, only the columns where at least one
 * transaction differs from a fresh settings object. The Fields table gives the column names and
 * order for Headers, Read and Append.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Optional ICS credit columns on the Securities Financing sheet.</summary>
public static class IcsSftCreditColumnsWorkbook
{
    /// <summary>
    /// Each entry pairs a header text with a property name. The order here is the order Append
    /// writes columns in.
    /// </summary>
    private static readonly (string Column, string Property)[] Fields =
    [
        ("ICS_CreditExposureClass", nameof(IcsSftCreditSettings.ExposureClass)),
        ("ICS_CounterpartyRatingCategory", nameof(IcsSftCreditSettings.RatingCategory)),
        ("ICS_CounterpartyInDefault", nameof(IcsSftCreditSettings.InDefault)),
        ("ICS_CreditExposureBase", nameof(IcsSftCreditSettings.ExposureAmountBase)),
        ("ICS_CollateralValueBase", nameof(IcsSftCreditSettings.CollateralValueBase)),
        ("ICS_CollateralHaircut", nameof(IcsSftCreditSettings.CollateralHaircut)),
        ("ICS_CollateralEligible", nameof(IcsSftCreditSettings.CollateralEligible)),
        ("ICS_CreditEffectiveMaturityYears", nameof(IcsSftCreditSettings.EffectiveMaturityYears)),
        ("ICS_CreditSource", nameof(IcsSftCreditSettings.Source)),
        ("ICS_CreditAsOfDate", nameof(IcsSftCreditSettings.AsOfDate)),
    ];

    public static IReadOnlyList<string> Headers { get; } = [.. Fields.Select(x => x.Column)];

    /// <summary>
    /// Column lookup uses the headers dictionary's own comparer. A blank or absent cell leaves the
    /// property at its default.
    /// </summary>
    public static IcsSftCreditSettings Read(IXLRow row, IReadOnlyDictionary<string, int> headers)
    {
        var values = new IcsSftCreditSettings();
        var known = Fields.Select(x => x.Column).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any ICS_ header outside Fields fails the row, so a misspelt column is not silently
        // ignored. This check repeats for every row read.
        foreach (var column in headers.Keys.Where(x => x.StartsWith("ICS_", StringComparison.OrdinalIgnoreCase)))
            if (!known.Contains(column)) throw new InvalidDataException($"Unknown Securities Financing ICS column: {column}");
        foreach (var (column, property) in Fields)
        {
            if (!headers.TryGetValue(column, out int c)) continue;
            var cell = row.Cell(c);
            var text = cell.GetString().Trim();
            if (text.Length == 0) continue;
            var info = typeof(IcsSftCreditSettings).GetProperty(property)!;
            var type = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
            object value;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool))
            {
                // A cell passes if it is a real Excel boolean, if bool.TryParse reads "true" or
                // "false" in any case, or if it is "0" or "1". Text such as "yes" throws.
                value = cell.DataType == XLDataType.Boolean ? cell.GetBoolean()
                    : bool.TryParse(text, out bool flag) ? flag
                    : text is "0" or "1" ? text == "1"
                    : throw new InvalidDataException($"{column}: use TRUE or FALSE.");
            }
            else if (type == typeof(DateTime))
            {
                // A date cell is used as is, and a numeric cell is read as an Excel serial. Text
                // must match yyyy-MM-dd exactly. The time part is always dropped.
                if (cell.DataType == XLDataType.DateTime) value = cell.GetDateTime().Date;
                else if (cell.DataType == XLDataType.Number) value = DateTime.FromOADate(cell.GetDouble()).Date;
                else if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) value = date.Date;
                else throw new InvalidDataException($"{column}: use an Excel date or yyyy-MM-dd.");
            }
            else
            {
                // Text that fails to parse becomes NaN, so the finiteness check below reports it.
                // NumberStyles.Float allows no thousands separator, so "1,5" fails.
                double number = cell.DataType == XLDataType.Number ? cell.GetDouble() : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN;
                if (!double.IsFinite(number)) throw new InvalidDataException($"{column}: a finite numeric value is required.");
                if (type == typeof(int))
                {
                    // 3.0 becomes 3, while 3.5 throws. Values outside the int range are rejected
                    // before the cast could overflow.
                    if (number != Math.Truncate(number) || number < int.MinValue || number > int.MaxValue) throw new InvalidDataException($"{column}: integer required.");
                    value = (int)number;
                }
                else value = number;
            }
            info.SetValue(values, value);
        }
        // These checks run after every column is set. A rating must be 1–7, a haircut 0–1, and
        // amounts and maturity must be non-negative, so a haircut of 1.2 rejects the row. The
        // message does not name the column.
        if (values.RatingCategory is < 1 or > 7 || values.ExposureAmountBase is < 0
            || values.CollateralValueBase is < 0 || values.CollateralHaircut is < 0 or > 1
            || values.EffectiveMaturityYears is < 0)
            throw new InvalidDataException("Invalid Securities Financing ICS credit value or range.");
        return values;
    }

    /// <summary>
    /// Data rows start at headerRow + 1 and follow the list order, so transactions must be in the
    /// same order as the rows already on the sheet.
    /// </summary>
    public static void Append(IXLWorksheet sheet, IReadOnlyList<SecuritiesFinancingTransactionInput> transactions, int headerRow = 4)
    {
        var defaults = new IcsSftCreditSettings();
        // On an empty sheet the first column is 1.
        int firstColumn = (sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0) + 1;
        foreach (var (column, property) in Fields)
        {
            var info = typeof(IcsSftCreditSettings).GetProperty(property)!;
            // A column is skipped when every transaction equals the default, or when the list is
            // empty.
            if (!transactions.Any(x => !Equals(info.GetValue(x.IcsCredit), info.GetValue(defaults)))) continue;
            sheet.Cell(headerRow, firstColumn).Value = column;
            // The header copies the style of column 1 on the header row.
            sheet.Cell(headerRow, firstColumn).Style = sheet.Cell(headerRow, 1).Style;
            sheet.Column(firstColumn).Width = property == nameof(IcsSftCreditSettings.Source) ? 38 : 22;
            for (int r = 0; r < transactions.Count; r++)
            {
                var cell = sheet.Cell(headerRow + 1 + r, firstColumn);
                var value = info.GetValue(transactions[r].IcsCredit);
                // A null value matches no case and leaves the cell empty, which Read treats as
                // unset.
                switch (value)
                {
                    case string text: cell.Value = text; break;
                    case bool flag: cell.Value = flag; break;
                    case int number: cell.Value = number; break;
                    case double number: cell.Value = number; break;
                    case DateTime date: cell.Value = date; cell.Style.DateFormat.Format = "yyyy-mm-dd"; break;
                }
            }
            // This advances only after a column is written, so the added columns stay contiguous.
            firstColumn++;
        }
    }
}
