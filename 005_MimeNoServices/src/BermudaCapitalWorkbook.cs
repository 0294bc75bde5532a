/*
 * Reads the Bermuda capital inputs from the "BMA" worksheet into the run, writes those inputs back
 * as sheet sections, and builds a separate results sheet from a calculation summary. Import finds
 * the section header rows in column A by their prefix and turns each into a row range. It reads
 * the settings as name/value rows, and each table by mapping its header cells onto properties
 * through reflection. WriteInputs produces the same layout that Import parses: a prefixed section
 * row, a header row of property names, data rows and a blank row. WriteResults deletes and
 * rebuilds the results sheet on every call.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Bermuda capital modules in the BMA sheet: credit risk, operational
/// risk, BSCR covariance with the minimum solvency margin and the
/// enhanced capital requirement, target capital level, economic
/// balance sheet with the risk margin, available capital and capital
/// tiers. The fields are metadata-driven, so a new field never breaks the
/// format.
/// </summary>
internal static class BermudaCapitalWorkbook
{
    /// <summary>
    /// Invariant culture is used both for parsing and for writing numbers, so a decimal point is
    /// read the same way whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Marks section header rows. Section writes it and Import matches it at the start of the
    /// trimmed column A text, so a header typed with a plain hyphen instead of the dash is not
    /// recognised.
    /// </summary>
    private const string Prefix = "SECTION — ";

    /// <summary>
    /// These section names are matched case-insensitively on import and are written after Prefix by
    /// WriteInputs, so renaming one breaks the reading of sheets that were written earlier.
    /// </summary>
    internal const string SettingsSection = "Capital modules";
    internal const string ExposureSection = "Counterparty exposures";
    internal const string FactorSection = "Credit factors";
    internal const string CorrelationSection = "BSCR correlations";
    internal const string ResultsSheet = "BMA Capital";

    /// <summary>
    /// Only properties with both a getter and a setter become setting rows. They are sorted by
    /// metadata token, so the written order is stable within a build, and Import rejects any name
    /// that is not in this list.
    /// </summary>
    private static readonly PropertyInfo[] SettingProperties = typeof(BermudaCapitalSettingsInput)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite)
        .OrderBy(p => p.MetadataToken)
        .ToArray();

    /// <summary>
    /// Notes are keyed by property name and are only written into the note column. A property with
    /// no entry still gets its row, with an empty note, and the notes are never read back.
    /// </summary>
    private static readonly Dictionary<string, string> SettingNotes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CalculateCreditRisk"] =
                "TRUE: counterparty credit risk (C_credit) = (exposure − collateral) × factor by BSCR rating.",
            ["CreditRiskIncludesUnclassifiedAssets"] =
                "TRUE: assets without a BSCR market classification (receivables, deposits with cedants) are credit exposures.",
            ["CalculateOperationalRisk"] =
                "TRUE: operational risk (C_op) = percentage × BSCR before operational risk.",
            ["OperationalRiskPercentage"] =
                "Decimal. The handbook sets 1% to 10% by the operational risk management assessment; 10% is the conservative default.",
            ["LcatCharge"] =
                "Supplied LCAT charge in the reporting currency (not calculated by the application); enters the covariance as a separate component.",
            ["LcatSource"] =
                "Source of the LCAT charge.",
            ["CalculateEcr"] =
                "TRUE: BSCR covariance, minimum solvency margin and ECR = max(BSCR, MSM).",
            ["BscrAdjustment"] =
                "Signed amount added to the BSCR after operational risk (for example the tax adjustment of the return). Blank = none.",
            ["MinimumSolvencyMargin"] =
                "Supplied MSM; blank = the formula below.",
            ["MsmFloor"] =
                "8 million for Class E, in the reporting currency.",
            ["MsmAssetRate"] =
                "2% of assets up to the threshold.",
            ["MsmAssetThreshold"] =
                "500 million, in the reporting currency.",
            ["MsmAssetRateAboveThreshold"] =
                "1.5% of assets above the threshold.",
            ["MsmEcrShare"] =
                "25% of the ECR.",
            ["MsmTotalAssets"] =
                "Blank = total valuation assets.",
            ["TclMultiplier"] =
                "Target capital level = 120% of the ECR.",
            ["CalculateEbs"] =
                "TRUE: economic balance sheet with the risk margin and, when linked, the SBA best estimate.",
            ["RiskMarginCostOfCapital"] =
                "6% cost of capital.",
            ["RiskMarginRunoffRate"] =
                "Annual run-off of the projected ECR for the risk margin (10%, as the Solvency II life default).",
            ["RiskMarginOnBscr"] =
                "TRUE: risk margin on the projected BSCR instead of the ECR.",
            ["RiskMarginExcludesMarketRisk"] =
                "TRUE: risk margin on the projected BSCR without market risk (credit, insurance and operational risk); overrides RiskMarginOnBscr.",
            ["UseSbaBel"] =
                "TRUE: the SBA best estimate replaces the standard best estimate of the SBA liabilities when a converged SBA run on the same date is linked.",
            ["ApplyTiering"] =
                "TRUE: eligible capital by tier with the limits below.",
            ["Tier1Capital"] =
                "Blank = available capital less Tier 2 and Tier 3.",
            ["Tier2Capital"] =
                "Blank = 0.",
            ["Tier3Capital"] =
                "Blank = 0.",
            ["Tier1MinimumShare"] =
                "Tier 1 at least 60% of the ECR.",
            ["Tier3MaximumShare"] =
                "Tier 3 at most 15% of the ECR.",
            ["Tier2And3MaximumShare"] =
                "Tier 2 plus Tier 3 at most 40% of the ECR.",
            ["Source"] =
                "Source of these settings."
        };

    /// <summary>
    /// Returns true when any module switch is on, when the LCAT charge, BSCR adjustment or MSM is
    /// supplied, or when any table has rows. A null Capital is judged on the defaults of a fresh
    /// instance, and null lists count as empty.
    /// </summary>
    public static bool HasInputs(BermudaBscrSettingsInput settings)
    {
        var c = settings.Capital ?? new BermudaCapitalSettingsInput();
        return c.CalculateCreditRisk || c.CalculateOperationalRisk || c.CalculateEcr || c.CalculateEbs
               || c.ApplyTiering || c.LcatCharge.HasValue || c.BscrAdjustment.HasValue
               || c.MinimumSolvencyMargin.HasValue
               || (settings.CounterpartyExposures?.Count ?? 0) > 0
               || (settings.CreditFactors?.Count ?? 0) > 0
               || (settings.BscrCorrelations?.Count ?? 0) > 0;
    }

    // --- Import ------------------------------------------------------------

    public static void Import(XLWorkbook workbook, RunModel run)
    {
        // With no BMA sheet the run is left untouched; not even an empty BermudaBscrSettings is
        // created.
        if (!workbook.TryGetWorksheet("BMA", out var ws))
            return;

        // An empty sheet gives 0 here, so Enumerable.Range(1, 0) yields no header rows and every
        // section lookup below misses.
        int last = ws.LastRowUsed()?.RowNumber() ?? 0;
        var headerRows = Enumerable.Range(1, last)
            .Where(r => ws.Cell(r, 1).GetString().Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Each section runs from the row after its header to the row before the next header, or to
        // the last used row. For example, headers at rows 10 and 20 with 30 rows in use give
        // 11..19 and 21..30. TryAdd keeps the first of two sections with the same name.
        var sections = new Dictionary<string, (int first, int last)>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headerRows.Length; i++)
        {
            // The slice is safe because StartsWith was tested on this same trimmed text, so it is
            // at least as long as Prefix.
            var name = ws.Cell(headerRows[i], 1).GetString().Trim()[Prefix.Length..].Trim();
            sections.TryAdd(name, (headerRows[i] + 1, i + 1 < headerRows.Length ? headerRows[i + 1] - 1 : last));
        }

        // The existing settings object is kept, and only the sections present on the sheet replace
        // their parts. An absent table section leaves the earlier list in place.
        var target = run.BermudaBscrSettings ??= new BermudaBscrSettingsInput();

        if (sections.TryGetValue(SettingsSection, out var settingsRows))
        {
            // A fresh object replaces Capital entirely, so a setting row missing from the sheet
            // takes the type's default rather than the previous value.
            var capital = new BermudaCapitalSettingsInput();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starting at first + 1 skips the "Setting / Value / Source / note" header row that
            // WriteInputs puts right after the section row.
            for (int row = settingsRows.first + 1; row <= settingsRows.last; row++)
            {
                var name = Text(ws.Cell(row, 1));
                // Rows with no name, such as the blank row WriteInputs leaves after the section,
                // are skipped.
                if (name.Length == 0) continue;
                var property = SettingProperties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // A name is added to seen only after it matches a property. Because the comparison
                // ignores case, "lcatcharge" after "LcatCharge" counts as a duplicate.
                if (property is null || !seen.Add(name))
                    throw new InvalidDataException(
                        $"BMA!A{row}: unknown or duplicate capital module setting '{name}'.");
                var text = Text(ws.Cell(row, 2));
                // A blank value for a non-nullable value type (bool, double, int) is skipped, so
                // the property keeps its default. A nullable property becomes null, and a string
                // becomes empty.
                if (text.Length == 0 && Nullable.GetUnderlyingType(property.PropertyType) is null
                    && property.PropertyType != typeof(string))
                    continue;
                // The cell address is passed only so that a parse failure can name the cell.
                Assign(capital, property, text, ws.Cell(row, 2).Address.ToString() ?? string.Empty);
            }
            target.Capital = capital;
        }

        // Each table found replaces its whole list. A section that holds only a header row yields
        // an empty list, not null.
        if (sections.TryGetValue(ExposureSection, out var er))
            target.CounterpartyExposures = ReadTable<BermudaCounterpartyExposureInput>(ws, er, ExposureSection);
        if (sections.TryGetValue(FactorSection, out var fr))
            target.CreditFactors = ReadTable<BermudaCreditFactorInput>(ws, fr, FactorSection);
        if (sections.TryGetValue(CorrelationSection, out var cr))
            target.BscrCorrelations = ReadTable<BermudaBscrCorrelationInput>(ws, cr, CorrelationSection);
    }

    /// <summary>
    /// The first row of the bounds is the header row. Each non-blank header must name a distinct
    /// read-write property of T, ignoring case, or the import fails. Properties that have no column
    /// keep their defaults in every row.
    /// </summary>
    private static List<T> ReadTable<T>(IXLWorksheet ws, (int first, int last) bounds, string section)
        where T : new()
    {
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite).ToArray();
        var mapped = new List<(PropertyInfo property, int column)>();
        // Only used cells are visited, so columns with no header are ignored and their data is
        // never read.
        foreach (var cell in ws.Row(bounds.first).CellsUsed())
        {
            var header = Text(cell);
            if (header.Length == 0) continue;
            var property = properties.FirstOrDefault(p => p.Name.Equals(header, StringComparison.OrdinalIgnoreCase));
            if (property is null || mapped.Any(x => x.property == property))
                throw new InvalidDataException($"BMA!{cell.Address}: unknown or duplicate {section} header '{header}'.");
            mapped.Add((property, cell.Address.ColumnNumber));
        }

        var rows = new List<T>();
        for (int row = bounds.first + 1; row <= bounds.last; row++)
        {
            // IsEmpty is checked before Text, so an empty row is skipped without raising the
            // formula-cache error. This also drops the blank separator row that Table writes.
            if (mapped.All(x => ws.Cell(row, x.column).IsEmpty())) continue;
            var item = new T();
            foreach (var (property, column) in mapped)
            {
                var text = Text(ws.Cell(row, column));
                if (text.Length == 0 && Nullable.GetUnderlyingType(property.PropertyType) is null
                    && property.PropertyType != typeof(string))
                    continue;
                Assign(item!, property, text, ws.Cell(row, column).Address.ToString() ?? string.Empty);
            }
            rows.Add(item);
        }
        return rows;
    }

    /// <summary>
    /// Only a FormatException from Parse is wrapped, with the sheet address and property name
    /// added. Other exceptions, including those thrown by SetValue, pass through unchanged.
    /// </summary>
    private static void Assign(object target, PropertyInfo property, string text, string address)
    {
        try
        {
            property.SetValue(target, Parse(text, property.PropertyType));
        }
        catch (FormatException e)
        {
            throw new InvalidDataException($"BMA!{address} ({property.Name}): {e.Message}", e);
        }
    }

    /// <summary>
    /// Strings are returned as they are, and a blank nullable gives null. Booleans accept
    /// TRUE/YES/1 and FALSE/NO/0 in any case. Every other type is parsed as an invariant double:
    /// "1e3" gives 1000, and "1,5" fails because Float does not allow thousands separators.
    /// </summary>
    private static object? Parse(string text, Type type)
    {
        if (type == typeof(string)) return text;
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null && text.Length == 0) return null;
        type = underlying ?? type;
        if (type == typeof(bool))
            return text.ToUpperInvariant() switch
            {
                "TRUE" or "YES" or "1" => true,
                "FALSE" or "NO" or "0" or "" => false,
                _ => throw new FormatException("Use TRUE or FALSE."),
            };
        // double.TryParse accepts "NaN" and "Infinity" in the invariant culture, so the IsFinite
        // test is what rejects them.
        if (!double.TryParse(text, NumberStyles.Float, Inv, out var d) || !double.IsFinite(d))
            throw new FormatException("A finite number is required (rates as decimals, amounts in the reporting currency).");
        if (type == typeof(int))
        {
            // The value must be whole and within int range: "3.0" gives 3, while "3.5" or "3e10"
            // throws.
            if (d != Math.Truncate(d) || d < int.MinValue || d > int.MaxValue)
                throw new FormatException("A whole number is required.");
            return (int)d;
        }
        // Any other target type gets a boxed double back.
        return d;
    }

    private static string Text(IXLCell cell)
    {
        // Only the value cached by Excel is read, so formulas are not evaluated here. A formula
        // with an error, or with no cached result, stops the import and names the cell.
        var value = cell.CachedValue;
        if (value.IsError || (cell.HasFormula && value.IsBlank))
            throw new InvalidDataException(
                $"BMA!{cell.Address}: formula cache missing or error. Recalculate and save in Excel, or enter a value.");
        // Numbers are formatted with "R" in the invariant culture so that Parse reads back exactly
        // the same double; for example, 0.1 becomes "0.1" and not a rounded display value.
        return (value.IsNumber
                ? value.GetNumber().ToString("R", Inv)
                : value.ToString(CultureInfo.InvariantCulture)).Trim();
    }

    // --- Input part of the workbook ----------------------------------------

    public static void WriteInputs(IXLWorksheet ws, RunModel run)
    {
        // Missing settings are written from fresh default objects, so the sheet always lists every
        // setting row, ready to be edited.
        var settings = run.BermudaBscrSettings ?? new BermudaBscrSettingsInput();
        var capital = settings.Capital ?? new BermudaCapitalSettingsInput();
        int last = ws.LastRowUsed()?.RowNumber() ?? 0;
        // Sections start two blank rows below the existing content, or at row 3 on an empty sheet.
        int r = last + 3;

        // The section row is merged across the three setting columns, and its note lands in column
        // 5.
        Section(ws, r++, SettingsSection, 3, "The capital modules are off by default.");
        Headers(ws, r++, new[] { "Setting", "Value", "Source / note" });
        foreach (var p in SettingProperties)
        {
            ws.Cell(r, 1).Value = p.Name;
            // Put writes nothing for null, so an unset nullable setting leaves Value blank, which
            // imports back as null.
            Put(ws.Cell(r, 2), p.GetValue(capital));
            ws.Cell(r, 3).Value = SettingNotes.GetValueOrDefault(p.Name, string.Empty);
            r++;
        }
        // The blank row falls inside this section's range on import but is skipped there because
        // it has no name.
        r++;

        // A null list is written as an empty sequence, which gives a header row with no data.
        Table(ws, ref r, ExposureSection, settings.CounterpartyExposures ?? [],
            "Credit exposures (reinsurance recoverables, receivables). A row with a DerivativeId supplies that derivative's collateral and counterparty BSCR rating (blank rating = 8, unrated); its exposure defaults to the positive derivative value.");
        Table(ws, ref r, FactorSection, settings.CreditFactors ?? [],
            "Category * applies to every category. A missing factor uses the fixed income corporate bond factor of the rating.");
        Table(ws, ref r, CorrelationSection, settings.BscrCorrelations ?? [],
            "Components: Market, Credit, Long-term, Property and casualty, LCAT. No row = uncorrelated.");
    }

    /// <summary>
    /// Column order follows the same metadata-token sort as SettingProperties, and the headers are
    /// the property names that ReadTable maps back. r advances past the section row, header row,
    /// data rows and one blank row.
    /// </summary>
    private static void Table<T>(IXLWorksheet ws, ref int r, string section, IEnumerable<T> rows, string note)
    {
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite).OrderBy(p => p.MetadataToken).ToArray();
        Section(ws, r++, section, properties.Length, note);
        Headers(ws, r++, properties.Select(p => p.Name).ToArray());
        foreach (var row in rows)
        {
            for (int c = 0; c < properties.Length; c++)
                Put(ws.Cell(r, c + 1), properties[c].GetValue(row));
            r++;
        }
        r++;
    }

    private static void Section(IXLWorksheet ws, int row, string name, int columns, string note)
    {
        ws.Cell(row, 1).Value = Prefix + name;
        // Math.Max keeps the merged range at least one column wide. Import reads only column 1 of
        // this row, so the merge and the note do not affect parsing.
        var range = ws.Range(row, 1, row, Math.Max(1, columns));
        range.Merge();
        range.Style.Font.Bold = true;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#235E4A");
        // The note goes two columns right of the merged range, leaving one empty column between
        // them; for a three-column section it lands in column 5.
        var n = ws.Cell(row, Math.Max(1, columns) + 2);
        n.Value = note;
        n.Style.Font.Italic = true;
    }

    private static void Headers(IXLWorksheet ws, int row, string[] names)
    {
        for (int c = 0; c < names.Length; c++) ws.Cell(row, c + 1).Value = names[c];
        var range = ws.Range(row, 1, row, names.Length);
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml(RegimePalette.Bermuda.Tint);
        range.Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// A null value leaves the cell untouched. Otherwise the blue font marks an input cell even
    /// when the value is a non-finite double, which is left blank. Types other than bool, double
    /// and int are written as their ToString text.
    /// </summary>
    private static void Put(IXLCell cell, object? value)
    {
        if (value is null) return;
        cell.Style.Font.FontColor = XLColor.FromHtml("#1754A3");
        switch (value)
        {
            case bool b: cell.Value = b; break;
            case double d when double.IsFinite(d): cell.Value = d; break;
            case double: break;
            case int i: cell.Value = i; break;
            default: cell.Value = value.ToString() ?? string.Empty; break;
        }
    }

    // --- Results -----------------------------------------------------------

    public static void WriteResults(XLWorkbook workbook, RunModel run, BermudaCalculationSummary summary)
    {
        // The previous results sheet is removed, so each run rebuilds it from scratch under the
        // same name.
        if (workbook.TryGetWorksheet(ResultsSheet, out var old)) old.Delete();
        var c = summary.Capital;
        var ws = workbook.Worksheets.Add(ResultsSheet);

        ws.Cell("A1").Value =
            "Bermuda capital modules — credit, operational risk, covariance, MSM, ECR, TCL, economic balance sheet, tiers";
        ws.Range("A1:D1").Merge();
        ws.Range("A1:D1").Style.Font.Bold = true;
        ws.Range("A1:D1").Style.Font.FontColor = XLColor.White;
        ws.Range("A1:D1").Style.Fill.BackgroundColor = XLColor.FromHtml("#17324D");
        Headers(ws, 3, new[] { "Figure", "Amount (" + run.ReportingCurrency + ")", "Basis" });

        // Each tuple holds a label, an optional amount, a basis text and whether the figure is a
        // ratio. The ratio flag selects the percent format below.
        var rows = new (string label, double? value, string basis, bool ratio)[]
        {
            ("Counterparty credit risk (C_credit)", c.CreditRisk,
                c.CreditRiskCalculated ? "Exposure less collateral × factor by BSCR rating" : "Module off", false),
            ("BSCR before operational risk", c.BasicBscr,
                c.BscrCalculated ? "Covariance of market, credit, long-term, P&C and LCAT" : "Not calculated", false),
            ("Operational risk (C_op)", c.OperationalRisk,
                c.OperationalRiskCalculated
                    ? c.OperationalRiskPercentage.ToString("0.##%", Inv) + " of the BSCR before operational risk"
                    : "Module off", false),
            ("Entered BSCR adjustment", c.BscrAdjustment, "Capital modules section", false),
            ("BSCR (calculated)", c.Bscr,
                "Before operational risk + operational risk + adjustment", false),
            ("MSM before the ECR share", c.MsmBeforeEcrShare,
                c.MsmSupplied ? "Entered" : "Larger of the floor and the asset-based amount", false),
            ("Minimum solvency margin", c.MinimumSolvencyMargin,
                "Larger of the amount above and the share of the ECR", false),
            ("Calculated ECR", c.CalculatedEcr, "Larger of the BSCR and the MSM", false),
            ("ECR used for the TCL and coverage", c.EcrForCoverage, c.EcrForCoverageBasis, false),
            ("Target capital level (TCL)", c.TargetCapitalLevel,
                c.TclMultiplier.ToString("0.##", Inv) + " × ECR", false),
            ("Eligible capital", summary.EligibleCapital, summary.EligibleCapitalBasis, false),
            ("Coverage of the ECR", c.EcrCoverageRatio, "Eligible capital ÷ ECR", true),
            ("Coverage of the TCL", c.TclCoverageRatio, "Eligible capital ÷ TCL", true),
            ("EBS total assets", c.EbsAssets, "Total assets (valuation)", false),
            ("Standard best estimate", c.StandardBel, "Shared valuation", false),
            ("Standard best estimate of the SBA liabilities", c.SbaLiabilitiesStandardBel,
                "Replaced by the SBA best estimate", false),
            ("SBA best estimate", c.SbaBel, summary.SbaLink.Note, false),
            ("EBS best estimate", c.EbsBestEstimate,
                c.SbaBelApplied ? "Standard − SBA part + SBA best estimate" : "Standard best estimate", false),
            ("Risk margin", c.RiskMargin,
                c.RiskMarginCostOfCapital.ToString("0.##%", Inv) + " × present value of the projected " +
                c.RiskMarginCapitalBasis, false),
            ("Other liabilities", c.EbsOtherLiabilities, "Other, derivative and financing liabilities", false),
            ("EBS liabilities", c.EbsLiabilities, "Best estimate + risk margin + other liabilities", false),
            ("EBS available capital", c.EbsAvailableCapital, "Assets − liabilities", false),
            ("Tier 1", c.Tier1, c.TiersAssumed ? "All capital treated as Tier 1 (no tiers entered)" : "Entered or derived", false),
            ("Tier 2", c.Tier2, "Entered", false),
            ("Tier 3", c.Tier3, "Entered", false),
            ("Eligible Tier 3", c.Tier3Eligible, "At most the Tier 3 share of the ECR", false),
            ("Eligible Tier 2 and Tier 3", c.Tier2And3Eligible, "At most the Tier 2 + 3 share of the ECR", false),
            ("Eligible capital after tier limits", c.TieredEligibleCapital,
                c.Tier1MinimumMet == false ? "Tier 1 is below its minimum share" : "Tier 1 + eligible Tier 2 and Tier 3", false)
        };
        // Figures start at row 4, below the title in row 1 and the header row 3; row 2 stays
        // blank.
        int row = 4;
        foreach (var (label, value, basis, ratio) in rows)
        {
            ws.Cell(row, 1).Value = label;
            // A null or non-finite value leaves the amount cell blank, though it still gets its
            // number format.
            if (value is { } d && double.IsFinite(d)) ws.Cell(row, 2).Value = d;
            // Amounts show thousands separators, negatives in red parentheses and zero as a dash;
            // ratios show one decimal of percent.
            ws.Cell(row, 2).Style.NumberFormat.Format = ratio ? "0.0%" : "#,##0.00;[Red](#,##0.00);-";
            ws.Cell(row, 3).Value = basis;
            row++;
        }

        // After a blank row come the general notes, then the validation notes under their own
        // heading, then the SBA link note.
        row++;
        ws.Cell(row++, 1).Value = "Notes";
        foreach (var note in c.Notes) ws.Cell(row++, 1).Value = note;
        ws.Cell(row++, 1).Value = "Parameters to check";
        foreach (var note in c.ValidationNotes) ws.Cell(row++, 1).Value = note;
        ws.Cell(row++, 1).Value = "SBA link: " + summary.SbaLink.Note;

        row++;
        // The credit exposure detail table appears only when there are exposures, with the factor
        // column shown as a percentage.
        if (c.CreditExposures.Count > 0)
        {
            Headers(ws, row++, new[] { "Exposure", "Origin", "Category", "Counterparty", "BSCR rating", "Exposure amount",
                "Collateral", "Net exposure", "Factor", "Factor is the default", "Charge" });
            foreach (var e in c.CreditExposures)
            {
                ws.Cell(row, 1).Value = e.Id;
                ws.Cell(row, 2).Value = e.Origin;
                ws.Cell(row, 3).Value = e.Category;
                ws.Cell(row, 4).Value = e.Counterparty;
                ws.Cell(row, 5).Value = e.BscrRating;
                ws.Cell(row, 6).Value = e.Exposure;
                ws.Cell(row, 7).Value = e.Collateral;
                ws.Cell(row, 8).Value = e.NetExposure;
                ws.Cell(row, 9).Value = e.Factor;
                ws.Cell(row, 10).Value = e.FactorIsDefault;
                ws.Cell(row, 11).Value = e.Charge;
                ws.Cell(row, 9).Style.NumberFormat.Format = "0.00%";
                row++;
            }
            row++;
        }
        // The risk margin projection table comes last, so no blank row follows it. Its discount
        // rate is shown to three decimals of percent.
        if (c.RiskMarginRows.Count > 0)
        {
            Headers(ws, row++, new[] { "Year", "Projected capital", "Discount rate", "Discount factor", "Cost of capital" });
            foreach (var m in c.RiskMarginRows)
            {
                ws.Cell(row, 1).Value = m.Year;
                ws.Cell(row, 2).Value = m.ProjectedCapital;
                ws.Cell(row, 3).Value = m.DiscountRate;
                ws.Cell(row, 4).Value = m.DiscountFactor;
                ws.Cell(row, 5).Value = m.Contribution;
                ws.Cell(row, 3).Style.NumberFormat.Format = "0.000%";
                row++;
            }
        }
        ws.Column(1).Width = 46;
        ws.Column(2).Width = 20;
        ws.Column(3).Width = 70;
        // Math.Max keeps the wrap range valid even if row were below 4. In practice it covers
        // every row written in column C.
        ws.Range(4, 3, Math.Max(4, row), 3).Style.Alignment.WrapText = true;
        // Freezing rows 1 to 3 keeps the title and the figure header visible while scrolling.
        ws.SheetView.FreezeRows(3);
    }
}
