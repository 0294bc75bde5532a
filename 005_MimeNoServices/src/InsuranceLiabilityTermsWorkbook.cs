/*
 * Maps a worksheet row onto an InsuranceLiabilityTermsInput by reflection over its readable and
 * writable properties except Enabled, and writes those same properties back as result columns.
 * Read parses each present, non-blank cell by the property's type and sets Enabled from
 * ProjectionMode. For a recognised product archetype, it then requires that archetype's inputs.
 * WriteResultAttributes appends one column per property after the sheet's last used column and
 * fills the rows whose column-1 id matches a liability. Both go through Header, so reading and
 * writing share one column naming.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static class InsuranceLiabilityTermsWorkbook
{
    /// <summary>
    /// Yields the headers in the order of Fields, which is the same order WriteResultAttributes
    /// lays its columns out in.
    /// </summary>
    internal static IEnumerable<string> HeaderNames => Fields.Select(Header);


    /// <summary>
    /// headers maps header text to column number. A property whose header is absent, or whose cell
    /// has no value, is left untouched, so existing values survive. Passing false for
    /// requireExpectedInputs skips only the completeness check at the end.
    /// </summary>
    internal static void Read(IXLRow row, Dictionary<string, int> headers, MimeNo.Models.InsuranceLiabilityTermsInput terms, bool requireExpectedInputs = true)
    {
        // Every failure names the sheet and row number, so the message points at the offending
        // cell.
        Exception Error(string field, string message) => new InvalidDataException($"{row.Worksheet.Name} row {row.RowNumber()}: {field} {message}.");
        foreach (PropertyInfo field in Fields)
        {
            string header = Header(field);
            if (!headers.TryGetValue(header, out int column)) continue;
            XLCellValue raw = IcsInlineInputCells.Read(row.Cell(column));
            if (!IcsInlineInputCells.HasValue(raw)) continue;
            // Nullable properties parse as their underlying type; for example, int? is read as
            // int.
            Type type = Nullable.GetUnderlyingType(field.PropertyType) ?? field.PropertyType;
            object parsed;
            if (type == typeof(string)) parsed = raw.ToString(CultureInfo.InvariantCulture).Trim();
            else if (type == typeof(bool))
            {
                if (raw.IsBoolean)
                    parsed = raw.GetBoolean();
                else
                {
                    // A numeric 1 becomes "1" and 0 becomes "0"; any other number, such as 2,
                    // falls through to the error. Text accepts TRUE/Yes/1 or FALSE/No/0, ignoring
                    // case.
                    string token = raw.IsNumber ? raw.GetNumber().ToString(CultureInfo.InvariantCulture) : raw.ToString(CultureInfo.InvariantCulture).Trim();
                    if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || token.Equals("Yes", StringComparison.OrdinalIgnoreCase) || token == "1") parsed = true;
                    else if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || token.Equals("No", StringComparison.OrdinalIgnoreCase) || token == "0") parsed = false;
                    else throw Error(header, "requires TRUE or FALSE");
                }
            }
            else if (type == typeof(DateTime))
                if (WorkbookDateParser.TryRead(row.Cell(column), raw, out DateTime parsedDate)) parsed = parsedDate;
                else throw Error(header, "requires a valid date (Excel date, valid Excel serial, or yyyy-MM-dd)");
            else
            {
                // The "R" format keeps the double's full precision through the round trip to text.
                // A cell formatted as a date is rejected even though it holds a serial number, so
                // an age cannot be silently read as a date serial.
                string token = raw.IsNumber ? raw.GetNumber().ToString("R", CultureInfo.InvariantCulture) : raw.ToString(CultureInfo.InvariantCulture);
                if (raw.IsDateTime || !RegimeParameterCatalog.TryParseNumber(token, out double numeric) || !double.IsFinite(numeric))
                    throw Error(header, "requires a finite number (age/count fields must use numeric, not date, formatting)");
                if (type == typeof(int))
                {
                    // 10.0 is accepted as 10, while 10.5 is rejected rather than rounded. The
                    // range test comes before the cast, so the cast cannot overflow.
                    if (numeric != Math.Truncate(numeric) || numeric < int.MinValue || numeric > int.MaxValue)
                        throw Error(header, "requires an integer; fractional counts and horizons are not rounded");
                    parsed = (int)numeric;
                }
                else parsed = numeric;
            }
            field.SetValue(terms, parsed);
        }
        // Mode alone defines intent. Product names are optional archetypes and gate workbook completeness.
        terms.Enabled = terms.ProjectionMode.Equals("Insurance component projection", StringComparison.OrdinalIgnoreCase);
        if (!terms.Enabled || !requireExpectedInputs)
            return;
        bool lifeTable = new[] { "Immediate annuity", "Deferred annuity", "Term protection", "Whole-life / protection" }.Contains(terms.ProductArchetype, StringComparer.OrdinalIgnoreCase);
        bool nonLifeTable = new[] { "Non-life premium provision", "Non-life claims provision" }.Contains(terms.ProductArchetype, StringComparer.OrdinalIgnoreCase);
        // An archetype outside both lists returns without any completeness check.
        if (!lifeTable && !nonLifeTable) { return; }
        // The names are property names, which double as headers. For non-life archetypes, the last
        // required input depends on whether the premium or the claims provision is chosen.
        string[] expected = lifeTable ? ["ProjectionYears", "PolicyCount", "InitialAverageAge", "GuaranteedBenefitPerPolicy", "MortalityRate", "AnnualMortalityImprovement", "LongevityImprovement", "LapseRate", "ExpensePerPolicy", "ExpenseInflationRate", "PremiumPerPolicy"] : ["ProjectionYears", "PolicyCount", "ExpensePerPolicy", "ExpenseInflationRate", "PremiumPerPolicy", "ClaimsRunoffRate", terms.ProductArchetype.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase) ? "NonLifePremiumProvision" : "NonLifeClaimsProvision"];
        // The cell is read again rather than the parsed property, so a missing column or a blank
        // cell fails even when the property already held a default.
        foreach (string name in expected)
            if (!headers.TryGetValue(name, out int column) || !IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(row.Cell(column))))
                throw Error(name, "must be supplied for the selected component projection; enter an explicit zero when appropriate");
    }

    internal static void WriteResultAttributes(IXLWorksheet sheet, MimeNo.Models.RunModel run)
    {
        // New columns start right after the last column with content, or at column 1 on an empty
        // sheet; each call therefore appends a further block.
        int firstColumn = (sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0);
        // Ids match ignoring case, and ToDictionary throws if two liabilities share an id under
        // that comparison.
        var liabilities = run.Liabilities.ToDictionary(l => l.Id, StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < Fields.Length; c++)
        {
            IXLCell heading = sheet.Cell(1, firstColumn + c + 1);
            heading.Value = Header(Fields[c]);
            // Headings copy the style of cell A1.
            heading.Style = sheet.Cell(1, 1).Style;
            sheet.Column(firstColumn + c + 1).Width = Fields[c].PropertyType == typeof(string) ? 32 : 20;
        }
        // Rows are gathered into an array before any writing, and row 1 is skipped as the heading
        // row. A row whose first cell matches no liability stays as it is.
        foreach (IXLRow row in sheet.RowsUsed().Where(r => r.RowNumber() > 1).ToArray())
        {
            if (!liabilities.TryGetValue(row.Cell(1).GetString(), out var liability)) continue;
            for (int c = 0; c < Fields.Length; c++)
            {
                object? v = Fields[c].GetValue(liability.InsuranceTerms);
                // A null value leaves the cell blank.
                if (v is null) continue;
                IXLCell cell = row.Cell(firstColumn + c + 1);
                switch (v)
                {
                    case string s: cell.Value = s; break;
                    case int i: cell.Value = i; break;
                    case double d: cell.Value = d; break;
                    case DateTime date: cell.Value = date; break;
                    case bool b: cell.Value = b; break;
                    default: throw new InvalidOperationException("Unsupported liability assumption type: " + v.GetType().Name + ".");
                }
                // Dates show as yyyy-mm-dd and doubles with up to eight decimals without trailing
                // zeros; everything else uses General.
                cell.Style.NumberFormat.Format = v is DateTime ? "yyyy-mm-dd" : v is double ? "0.########" : "General";
            }
        }
    }

    /// <summary>
    /// ModellingNotes reads and writes under LiabilityModellingNotes; every other header equals its
    /// property name.
    /// </summary>
    private static string Header(PropertyInfo p) => p.Name == nameof(MimeNo.Models.InsuranceLiabilityTermsInput.ModellingNotes) ? "LiabilityModellingNotes" : p.Name;
    /// <summary>
    /// Enabled is excluded because Read derives it from ProjectionMode instead of reading it from a
    /// cell.
    /// </summary>
    private static readonly PropertyInfo[] Fields = typeof(MimeNo.Models.InsuranceLiabilityTermsInput).GetProperties().Where(p => p.CanRead && p.CanWrite && p.Name != nameof(MimeNo.Models.InsuranceLiabilityTermsInput.Enabled)).ToArray();
}
