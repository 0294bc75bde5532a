/*
 * Builds the drop-down lists for the categorical text inputs of the calculation sheets and writes
 * them to one "Options" sheet, with Excel data validation pointing back at those lists. For maps
 * an input step to a Spec, using a regime-scoped key first, and caches the ReportChoice that Build
 * makes from it. Build takes a spec's fixed values, or the group read once and lazily from the
 * AllRegimes example workbook, reshaped by the spec's label function. Write then lays each group's
 * values out in column B and points every dropdown cell of that group at that range. Specs is
 * built while the type initializes and is only read afterwards.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Xml;
using ClosedXML.Excel;
using MimeNo.Engine.Bermuda;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The "Options" sheet of a calculation workbook: the drop-down lists of the categorical inputs of the calculation sheets (asset class, rating, credit quality step …).
/// The lists come from the input workbook's Options tab (group + value), written as the calculation sheets show them, or from the application's own categories where a spec carries them.
/// </summary>
/// <remarks>
/// Regime-scoped keys ("SST:…", "SANDP:…") resolve ahead of the shared ones.
/// Prefixed vocabularies ("CQS1", "RC1" …) are written with the label the calculation sheets show, computed from the value.
/// </remarks>
internal static class ReportOptions
{
    /// <summary>
    /// Used both as the sheet written here and as the sheet read from the example workbook. It also
    /// appears unquoted in the validation formula, so a name with spaces would need quoting there.
    /// </summary>
    internal const string SheetName = "Options";

    /// <summary>
    /// Start of the default note for lists taken from the workbook; Build appends the group name
    /// and, when a Show function applies, the spelling remark.
    /// </summary>
    private const string InputWorkbook = "Options tab of the input workbook";

    /// <summary>
    /// The option groups of the input workbook's Options tab and their values, in the workbook's row order, keyed ordinally on the group name.
    /// Read once from the AllRegimes example: an absent workbook, sheet or group leaves the lists to the application's categories.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> Vocabularies => _vocabularies.Value;

    /// <summary>
    /// The choice of a step's cell on the Options sheet, or <see langword="null"/> when the step is not a categorical input or has no list.
    /// A key scoped to <paramref name="regimeKey"/> resolves ahead of the shared one.
    /// </summary>
    internal static ReportChoice For(ExplanationStep step, string regimeKey = null)
    {
        ArgumentNullException.ThrowIfNull(step);

        // Only text-formatted input steps get a list; computed or numeric steps return null before
        // any lookup.
        if (step.Format != ExplanationFormat.Text || !step.IsInput)
        {
            return null;
        }

        // A null regime key becomes empty, giving ":" plus the key, which matches no spec and
        // falls back to the shared key. Example: regime "sst" and step key "a.treatment" give
        // "SST:a.treatment".
        var scoped = (regimeKey ?? string.Empty).Trim().ToUpperInvariant() + ":" + step.Key;
        var lookup = Specs.ContainsKey(scoped) ? scoped : step.Key;
        // The cache is keyed on the resolved key, not on the step, so every step sharing a key
        // gets the same ReportChoice. A key with no spec, or a spec whose list comes out empty,
        // caches null too.
        return _choices.GetOrAdd(lookup, key => Specs.TryGetValue(key, out var spec) ? Build(spec) : null);
    }

    /// <summary>
    /// The vocabulary groups read from the input workbook — the groups of the specs that carry no list of their own.
    /// </summary>
    internal static IEnumerable<string> VocabularyGroups =>
        Specs.Values.Where(x => x.Values == null).Select(x => x.Source ?? x.Group).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Choices built by Build in this class always carry Drives false, so they get the first
    /// wording; the second applies to choices that drive formulas.
    /// </summary>
    internal static string Hint(ReportChoice choice)
    {
        return !choice.Drives
            ? $"Drop-down list ({SheetName} sheet: {choice.Group})."
            : $"Drop-down list ({SheetName} sheet: {choice.Group}); the formulas that use it recalculate.";
    }

    private static ReportChoice Build(Spec spec)
    {
        IEnumerable<string> values;

        // Fixed Values win over the workbook vocabulary even when the workbook has the group, and
        // Show is not applied to them.
        if (spec.Values != null)
        {
            values = spec.Values;
        }
        else if (Vocabularies.TryGetValue(spec.Source ?? spec.Group, out var vocabulary))
        {
            // Without a Show function the workbook values pass through unchanged. Example:
            // IcsRatingCategory values "1" and "2" become "RC1" and "RC2".
            values = vocabulary.Select(spec.Show ?? (x => x));
        }
        else
        {
            return null;
        }

        // Extra values follow the main ones, blanks are dropped, and ordinal de-duplication keeps
        // the first occurrence. So a workbook "Unrated" plus Extra "Unrated" appears once, in the
        // workbook's position.
        var list = values
            .Concat(spec.Extra ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // An empty list yields no choice, so the step is written without a drop-down instead of
        // with an empty validation range.
        if (list.Count == 0)
        {
            return null;
        }

        // An explicit Note replaces the generated one entirely.
        var note = spec.Note
            ?? (spec.Values != null
                ? "The application's categories."
                : InputWorkbook + ", group " + (spec.Source ?? spec.Group) + (spec.Show == null ? "." : ", in the spelling of the calculation sheets."));

        return new ReportChoice(spec.Group, list, note, false);
    }

    internal static IXLWorksheet Write(XLWorkbook book, ExplanationScope scope, IReadOnlyList<ReportDropdown> dropdowns)
    {
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(scope);

        // Returns null, adding nothing, when there are no dropdowns or the workbook already has an
        // Options sheet, so a second call cannot create a duplicate sheet.
        if (dropdowns.Count == 0 || book.Worksheets.Contains(SheetName))
        {
            return null;
        }

        var sheet = ExplanationSheetWriter.CreateSheet(
            book,
            SheetName,
            "Options — the drop-down lists of the calculation sheets",
            scope.Text,
            Headers,
            Widths,
            XLColor.FromHtml("#44546A"));

        // The first group starts at row 4; after each group one row is skipped, leaving a blank
        // row between groups.
        var row = 4;
        // Dropdowns are grouped by their group name, so cells from different sheets or keys that
        // share a group share one list on the sheet.
        foreach (var group in dropdowns.GroupBy(x => x.Choice.Group, StringComparer.Ordinal))
        {
            // The first dropdown's choice supplies the values for the whole group. Choices of one
            // group come from the same spec, so their lists are the same.
            var choice = group.First().Choice;
            var first = row;

            foreach (var value in choice.Values)
            {
                var cell = sheet.Cell(row++, 2);
                cell.Value = value;
                cell.Style.NumberFormat.Format = "@";
            }

            // Example: a group of three values starting at row 4 fills B4:B6, so last is 6 and the
            // next group starts at row 8.
            var last = row - 1;

            sheet.Cell(first, 1).Value = choice.Group;
            sheet.Cell(first, 1).Style.Font.Bold = true;
            var usedBy = string.Join("\n", group.Select(x => x.Cell.Worksheet.Name + ": " + x.Label).Distinct(StringComparer.Ordinal));
            sheet.Cell(first, 3).Value = usedBy;
            sheet.Cell(first, 4).Value = choice.Note;

            foreach (var column in new[] { 3, 4 })
            {
                // Merging is skipped for a one-value group, because a single cell range needs no
                // merge.
                if (last > first)
                {
                    sheet.Range(first, column, last, column).Merge();
                }

                sheet.Cell(first, column).Style.Alignment.WrapText = true;
            }

            sheet.Range(first, 1, last, 4).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

            var divider = sheet.Range(first, 1, first, 4);
            divider.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            divider.Style.Border.TopBorderColor = XLColor.FromHtml("#9FB6C9");

            // The wrapped text height of the Used by and Notes columns, measured at their column
            // widths, is compared with the group's rows at 15 points each.
            var lines = ExplanationSheetWriter.Height((usedBy, Widths[2]), (choice.Note, Widths[3]));
            var rows = (last - first + 1) * 15d;

            // Only the last row of the group grows, by the shortfall. Example: two rows give 30; a
            // needed height of 50 makes the last row 35, so the group totals 50.
            if (lines > rows)
            {
                sheet.Row(last).Height = 15d + lines - rows;
            }

            // An absolute reference, so every validated cell on any sheet points at exactly this
            // group's rows, for example Options!$B$4:$B$6.
            var reference = $"{SheetName}!$B${first}:$B${last}";
            foreach (var dropdown in group)
            {
                Validate(dropdown, reference);
            }

            // Leaves the blank separator row before the next group.
            row++;
        }

        ItemReportDocumentation.Record(sheet.Cell(1, 1), "Options: the drop-down lists of the categorical inputs of the calculation sheets (asset class, rating, credit quality step, the regime's category of the item …). The lists are the vocabularies of the input workbook's Options tab, written as the calculation sheets show them, and the regimes' own categories where the input workbook has none. Choosing another value changes the formulas that use it (the notes say so); the other factors of a sheet are the application's for the value it used.");

        return sheet;
    }

    private static void Validate(ReportDropdown dropdown, string reference)
    {
        var validation = dropdown.Cell.CreateDataValidation();

        // The second argument turns on the in-cell drop-down arrow; the list itself is the range
        // reference on this sheet, not an inline list.
        validation.List(reference, true);
        validation.IgnoreBlanks = true;
        validation.ShowInputMessage = true;
        // Excel limits an input title to 32 characters and the input and error messages to 255,
        // hence the clipping.
        validation.InputTitle = Clip(dropdown.Label, 32);
        validation.InputMessage = Clip(
            dropdown.Choice.Drives
                ? $"Choose from the list ({SheetName} sheet: {dropdown.Choice.Group}). The formulas of this sheet that use it recalculate."
                : $"Choose from the list ({SheetName} sheet: {dropdown.Choice.Group}). The factors of this sheet are the application's for the value it used.",
            255);
        validation.ShowErrorMessage = true;
        // Stop style makes Excel reject any typed value that is not in the list, rather than only
        // warning.
        validation.ErrorStyle = XLErrorStyle.Stop;
        validation.ErrorTitle = "Not in the list";
        validation.ErrorMessage = Clip($"Choose one of the values of {dropdown.Choice.Group} on the {SheetName} sheet.", 255);
    }

    private static string Clip(string text, int length)
    {
        // The cut keeps length minus one characters and adds an ellipsis, so the result is exactly
        // the limit. Example: a 40-character label with limit 32 becomes 31 characters plus "…".
        return text.Length <= length
            ? text
            : text.Substring(0, length - 1) + "…";
    }

    /// <summary>
    /// The vocabularies of the AllRegimes example's Options sheet: the rows below the "Option group" heading, each group followed by its values.
    /// Best-effort: an unavailable example or sheet, or a read failure, leaves the result empty or partial.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> ReadVocabularies()
    {
        // Group names are matched ordinally, so group spelling and case must agree exactly with
        // the spec's Group or Source.
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        try
        {
            // When the example is missing or unavailable, the result stays empty and every spec
            // without fixed Values then yields no choice.
            var example = ExampleWorkbooks.All.FirstOrDefault(x => x.Id == "AllRegimes");

            if (example == null || !ExampleWorkbooks.IsAvailable(example))
            {
                return result;
            }

            using var stream = ExampleWorkbooks.Open(example);
            var account = new Tailoring.XlsxWorkbook(Tailoring.XlsxPackage.Load(stream));

            if (!account.HasSheet(SheetName))
            {
                return result;
            }

            var sheet = account.Sheet(SheetName);
            var heading = 0;
            // The heading is looked for only in column 1 of the first 20 rows, ignoring case and
            // surrounding spaces; the loop stops at the first match.
            for (var row = 1; row <= Math.Min(sheet.MaxRow, 20) && heading == 0; row++)
            {
                if (string.Equals(sheet.Text(1, row)?.Trim(), "Option group", StringComparison.OrdinalIgnoreCase))
                {
                    heading = row;
                }
            }

            if (heading == 0)
            {
                return result;
            }

            List<string> values = null;
            // Column 1 names a group and column 2 holds a value. One row may do both, so a group
            // row's own value becomes its first entry.
            for (var row = heading + 1; row <= sheet.MaxRow; row++)
            {
                var group = sheet.Text(1, row)?.Trim();
                var value = sheet.Text(2, row)?.Trim();

                if (!string.IsNullOrEmpty(group))
                {
                    // A repeated group name replaces the earlier list, so only the last block of
                    // that name survives.
                    result[group] = values = [];
                }

                // A row with neither group nor value closes the current group, so values after
                // such a gap are dropped until the next group row. A group row without a value
                // keeps its new list open.
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(group))
                    {
                        values = null;
                    }
                }
                else
                {
                    values?.Add(value);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or XmlException or FormatException)
        {
            // Only these read and parse failures are caught, leaving whatever was read so far;
            // other exception types propagate to the caller.
            Trace.TraceWarning("Calculation report drop-down lists: {0}", exception.Message);
        }

        return result;
    }

    /// <summary>
    /// Every Flag spec has fixed Values, so yes/no lists never depend on the input workbook and
    /// never appear among VocabularyGroups.
    /// </summary>
    private static Spec Flag(string group = "YesNo")
    {
        return new Spec(group, Values: YesNo, Note: "Yes or No.");
    }

    /// <summary>
    /// Both "9" and "Unrated" map to "Unrated"; other values are trimmed and prefixed. Example: "
    /// 2" becomes "CQS2".
    /// </summary>
    internal static string CqsLabel(string value)
    {
        return value.Trim() is "9" or "Unrated" ? "Unrated" : "CQS" + value.Trim();
    }

    /// <summary>
    /// A catalog description that already starts with "CIC " is used with any trailing full stops
    /// removed; any other description falls back to "CIC " plus the code.
    /// </summary>
    private static string CicLabel(string code)
    {
        var description = AssetRegulatoryCatalog.Description(code);

        return description.StartsWith("CIC ", StringComparison.Ordinal)
            ? description.TrimEnd('.')
            : "CIC " + code;
    }

    /// <summary>
    /// Only non-empty, all-digit values get the prefix, so "3" becomes "RC3" while "Unrated" or
    /// "Look-through" pass through unchanged.
    /// </summary>
    private static Func<string, string> Prefixed(string prefix)
    {
        return value => value.Length > 0 && value.All(char.IsDigit)
            ? prefix + value
            : value;
    }

    /// <summary>
    /// The "Unrated" test ignores case and keeps the value as written; anything else gets "Class "
    /// in front, for example "A" becomes "Class A".
    /// </summary>
    private static string ClassLabel(string value)
    {
        return value.Equals("Unrated", StringComparison.OrdinalIgnoreCase)
            ? value
            : "Class " + value;
    }

    /// <summary>
    /// Gives 18 entries in order: "Up to 1 year", twelve yearly bands ending "Over 12 and up to 13
    /// years", the two last bands, and three entries for items without a band.
    /// </summary>
    private static List<string> IcsMaturityBands()
    {
        var bands = new List<string> { "Up to 1 year" };

        for (var year = 1; year <= 12; year++)
        {
            bands.Add($"Over {year} and up to {year + 1} years");
        }

        bands.Add("Over 13 and under 14 years");
        bands.Add("14 years or more");
        bands.AddRange(["Exempt (no maturity band)", "Fixed factor (no maturity band)", "Not maturity-dependent"]);

        return bands;
    }

    /// <summary>
    /// Specs without Values read their list from the workbook group named by Source, or else by
    /// Group; keys prefixed "SST:" or "SANDP:" are reached only through a matching regime key in
    /// For.
    /// </summary>
    private static Dictionary<string, Spec> BuildSpecs()
    {
        var specs = new Dictionary<string, Spec>(StringComparer.Ordinal);
        var flag = Flag();

        // One spec instance serves all listed keys, and adding a key again replaces its earlier
        // spec.
        void Add(Spec spec, params string[] keys)
        {
            foreach (var key in keys)
            {
                specs[key] = spec;
            }
        }

        // The item sheets — asset class, fund look-through mode, derivative, liability and transaction types
        Add(new Spec("AssetClass"), "val.a.class", "alvirio.item.class");
        Add(new Spec("FundAllocationAssetClass"), "alvirio.lto.class");

        Add(new Spec("FundLookThroughMode"), "val.a.mode", "alvirio.item.lookthrough", "alvirio.f.mode");

        Add(new Spec("DerivativeType"), "val.d.type", "alvirio.d.type", "ics.der.type", "bscr.class.type");
        Add(new Spec("LiabilityClass"), "val.l.class", "alvirio.l.class");
        Add(new Spec("SftTransactionType"), "val.s.type", "alvirio.s.type");
        Add(new Spec("BalanceSheetSide", Values: ["Asset", "Liability"], Note: "The side of the balance sheet the transaction is on."),
            "val.s.side");

        // Solvency II ratings and credit quality steps ("CQS2")
        Add(new Spec("AlvirioRating"), "alvirio.item.rating");
        Add(new Spec("CQS", Show: CqsLabel, Note: "Options tab of the input workbook, group CQS, written CQS0 … CQS6 (9, no rating, is Unrated)."),
            "alvirio.item.cqs", "alvirio.sp.cqs");

        // CIC codes, written with the category's description
        Add(new Spec("CicCode", Show: CicLabel, Note: "Options tab of the input workbook, group CicCode, with the category's description."),
            "alvirio.item.cic");

        Add(new Spec("SpreadTreatment"), "alvirio.sp.treatment");
        Add(new Spec("AlvirioEquityType"), "alvirio.eq.class");
        Add(new Spec("SftCounterpartyTreatment"), "alvirio.s.cp.treatment");
        Add(new Spec("DerivativeCicCategory", Values: ["A — Futures", "B — Call options", "C — Put options", "D — Swaps", "E — Forwards / FRAs", "F — Credit derivatives"],
            Note: "The CIC categories of derivatives (the CIC code's third character)."), "alvirio.d.cic");

        // ICS factors
        Add(new Spec("IcsCreditExposureClass", Extra: ["Full holdings look-through"]),
            "ics.asset.class", "ics.cr.class", "ics.cr.cpclass");

        Add(new Spec("IcsRatingCategory", Show: Prefixed("RC"), Extra: ["Unrated", "Not applicable", "Look-through"],
            Note: "Options tab of the input workbook, group IcsRatingCategory, written RC1 … RC7."), "ics.asset.rating", "ics.cr.rating", "ics.cr.cprating");

        Add(new Spec("IcsMaturityBand", Values: IcsMaturityBands(), Note: "The maturity bands of the ICS credit risk factor tables."),
            "ics.cr.band");

        Add(new Spec("IcsEquitySegment"), "ics.eq.segment");

        // Bermuda's BSCR factors — the engine's categories, plus look-through
        IReadOnlyList<string> categories = BermudaBscrEngine.AssetCategories;
        // The engine's categories are copied into an array one longer, so look-through can be
        // appended as the last entry.
        var equity = new string[1 + categories.Count];
        var index = 0;
        foreach (var category in categories)
        {
            equity[index++] = category;
        }

        equity[index] = "Look-through (underlying holdings classified separately)";
        Add(new Spec("BmaCategory", Values: equity,
            Note: "The BMA categories of the BSCR fixed income and equity charges (the application's classification)."), "bscr.class.category");
        Add(new Spec("BmaEquityCategory", Values: BermudaBscrEngine.EquityCategories,
            Note: "The BMA equity categories, by equity type."), "bscr.class.equity", "bscr.eq.category");
        // Produces the strings "0" to "8" with the invariant culture, nine values.
        Add(new Spec("BscrRating", Values: Enumerable.Range(0, 9).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList(),
            Note: "BSCR ratings 0 (top-rated government) to 8 (unrated)."), "bscr.class.rating");
        Add(flag, "bscr.class.mitigating");

        // NAIC asset and liability factors
        Add(new Spec("NAIC_AssetType"), "naic.asset.type");
        Add(new Spec("NAIC_Designation"), "naic.asset.designation");
        Add(new Spec("NAIC_Product"), "naic.liab.product");
        Add(new Spec("NAIC_InterestRateRisk"), "naic.liab.interest");

        // LICAT and MCT factors
        Add(new Spec("LicatAssetCategory"), "licat.a.category");
        Add(new Spec("CanadaRating"), "licat.a.rating", "licat.d.rating", "licat.s.rating", "mct.a.rating", "mct.d.rating", "mct.s.rating");
        Add(new Spec("LicatRegion"), "licat.a.region", "licat.l.region");
        Add(new Spec("LicatProduct"), "licat.l.product");
        Add(new Spec("MctAssetCategory"), "mct.a.category");
        Add(new Spec("MctTermBucket", Values: ["1 year or less", "Over 1 to 5 years", "Over 5 years"], Note: "The term buckets of the MCT factors."),
            "mct.a.bucket");
        Add(new Spec("MctClass"), "mct.l.class");

        // The cross sheets
        Add(new Spec("CrossAssetCategory"), "cross.a.category");
        Add(new Spec("CrossRating"), "cross.a.rating", "cross.d.rating", "cross.s.rating");
        Add(new Spec("CrossAccount"), "cross.a.account", "cross.l.account");
        Add(new Spec("CrossLine"), "cross.l.line");
        Add(new Spec("CrossBusiness"), "cross.l.business");

        // LAGIC factors
        Add(new Spec("LagicAssetCategory"), "lagic.a.category");
        Add(new Spec("LagicConcentrationClass"), "lagic.a.cclass");
        Add(new Spec("LagicFund"), "lagic.a.fund", "lagic.d.fund", "lagic.l.fund", "lagic.s.fund");
        Add(new Spec("LagicGrade", Show: Prefixed("Grade "),
            Note: "Options tab of the input workbook, group LagicGrade, written Grade 1 … Grade 7."),
            "lagic.a.grade", "lagic.d.grade", "lagic.s.grade");
        Add(new Spec("LagicSpreadType"), "lagic.a.spreadtype");
        Add(new Spec("LagicClass"), "lagic.l.class", "lagic.c.class");
        Add(new Spec("LagicOrcBusiness"), "lagic.l.orcbusiness");
        Add(new Spec("LagicBusiness"), "lagic.l.business", "lagic.c.business");
        Add(new Spec("LagicComponent"), "lagic.l.component", "lagic.c.component");
        Add(new Spec("LagicRiskCategory"), "lagic.l.category", "lagic.c.category");

        // Hong Kong's RBC factors
        Add(new Spec("HkRbcAssetCategory"), "hk.a.category");
        Add(new Spec("HkRbcBand", Show: Prefixed("Band "),
            Note: "Options tab of the input workbook, group HkRbcBand, written Band 1 … Band 7."),
            "hk.a.band", "hk.d.band", "hk.s.band");
        Add(new Spec("HkRbcFund"), "hk.a.part", "hk.d.part", "hk.l.part", "hk.s.part");
        Add(flag, "hk.a.irs", "hk.a.green", "hk.a.infra", "hk.a.eq.infra", "hk.l.group");
        Add(new Spec("HkRbcBusiness"), "hk.l.business");
        Add(new Spec("HkRbcClass"), "hk.l.class");
        Add(new Spec("HkRbcComponent"), "hk.l.component");
        Add(new Spec("HkRbcLine"), "hk.l.line");

        // Singapore's RBC 2 factors
        Add(new Spec("SgRbcAssetCategory"), "sg.a.category");
        Add(new Spec("SgRbcCreditQualityClass", Show: ClassLabel,
            Note: "Options tab of the input workbook, group SgRbcCreditQualityClass, written Class A …"),
            "sg.a.class");
        Add(new Spec("SgRbcCounterpartyClass", Show: ClassLabel,
            Note: "Options tab of the input workbook, group SgRbcCounterpartyClass, written Class A …"),
            "sg.a.cpclass", "sg.d.class", "sg.s.class", "sg.l.reclass");
        Add(new Spec("SgRbcCreditSpreadMethod"), "sg.a.cs.method");
        Add(new Spec("SgRbcEquitySegment", Values: ["A", "B", "A′", "B′", "Look-through"], Note: "The equity segments of the SG RBC 2 equity shocks."),
            "sg.a.eq.segment");
        Add(new Spec("SgRbcFund"), "sg.a.fund", "sg.l.fund");
        Add(flag, "sg.a.irs", "sg.l.group", "sg.l.ip");
        Add(new Spec("SgRbcBusiness"), "sg.l.business");
        Add(new Spec("SgRbcComponent"), "sg.l.component");
        Add(new Spec("SgRbcLine"), "sg.l.line");
        Add(new Spec("SgRbcMorbidityRisk"), "sg.l.morbidity");
        Add(new Spec("SgRbcVolatility", Values: ["Low", "Medium", "High"], Note: "The volatility categories of the general insurance risk factors."),
            "sg.l.volatility");

        // SST factors, keyed for the SST regime
        Add(new Spec("SstTreatment"), "SST:a.treatment", "SST:t.treatment");
        // These SST keys are stored with their regime prefix, so For reaches them only when given
        // the SST regime key.
        Add(new Spec("SstSpreadClass"), "SST:a.class");
        Add(new Spec("SstEfrClass"), "SST:a.efr");
        Add(new Spec("SstCreditModel"), "SST:a.credit");
        Add(new Spec("SstLabel"), "SST:a.label");
        Add(new Spec("SstRowCurrency"), "SST:a.rowccy", "SST:l.rowccy");
        Add(new Spec("SstBusiness"), "SST:l.business");
        Add(new Spec("SstLine"), "SST:l.line");
        Add(flag, "SST:a.migration");

        // SAM asset and liability factors
        Add(new Spec("SamAssetCategory"), "sam.a.category");
        Add(new Spec("SamCreditQualityStep", Show: Prefixed("CQS "), Note: "Options tab of the input workbook, group SamCreditQualityStep, written CQS 1 … CQS 18."), "sam.a.step");
        Add(new Spec("Currency"), "sam.a.currency");

        // Reuses the Bermuda variables for the SAM equity categories: the catalog's types followed
        // by a final "Look-through".
        categories = SamItemCatalog.EquityTypes;
        index = 0;
        equity = new string[1 + categories.Count];
        foreach (var category in categories)
        {
            equity[index++] = category;
        }

        equity[index] = "Look-through";
        Add(new Spec("SamEquityCategory", Values: equity, Note: "The equity categories of the SAM equity shocks."), "sam.a.eq.category");
        Add(new Spec("SamDefaultType", Values: ["None", "Type 1", "Type 2", "Type 3"], Note: "The default exposure types (FSI 4.1 section 9)."),
            "sam.a.def.type");

        Add(flag, "sam.a.indexed", "sam.a.irs", "sam.l.indexed", "sam.l.ip");
        Add(new Spec("SamBusiness"), "sam.l.business");
        Add(new Spec("SamComponent"), "sam.l.component");
        Add(new Spec("SamLine"), "sam.l.line");
        Add(new Spec("SamProduct"), "sam.l.product");

        // S&P criteria — the categories carry the workbook's spelling
        Add(new Spec("SandPAssetClass", Values: [.. SandPItemCatalog.AssetClasses], Note: "The asset classes of the S&P criteria (SP_Class)."),
            "SANDP:a.class");
        // The rating keys are copied in their order, with "CCC" relabelled as one "CCC to C"
        // entry.
        Add(new Spec("SandPRating",
                Values: [.. MimeNo.Engine.SandP.SandPFactors.RatingKeys.Select(x => x == "CCC" ? "CCC to C" : x)],
                Note: "The rating categories of the S&P criteria (chart 4); CCC+ to C are one category."),
            "SANDP:a.rating", "SANDP:d0.rating", "SANDP:r0.rating");
        Add(new Spec("SandPSector", Values: [.. SandPItemCatalog.Sectors], Note: "The sectors of Table 38 (SP_Sector)."),
            "SANDP:a.sector");
        Add(new Spec("Country"), "SANDP:a.country");

        return specs;
    }

    /// <summary>
    /// The four columns Write fills: group in A, values in B, Used by in C, Notes in D.
    /// </summary>
    private static readonly string[] Headers = ["Option group", "Allowed value", "Used by", "Notes"];

    /// <summary>
    /// Indexes 2 and 3 are the Used by and Notes widths used when measuring text height in Write.
    /// </summary>
    private static readonly double[] Widths = [30d, 52d, 52d, 60d];

    /// <summary>
    /// The workbook is read only on first access to Vocabularies, which happens when Build meets a
    /// spec without fixed Values.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyList<string>>> _vocabularies =
        new(() => ReadVocabularies());

    /// <summary>
    /// GetOrAdd may run Build more than once under contention, but only one result is stored per
    /// key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ReportChoice> _choices = new(StringComparer.Ordinal);

    /// <summary>
    /// Declared before Specs because static initializers run in text order, and BuildSpecs reads
    /// YesNo through Flag; moved below, it would still be null.
    /// </summary>
    private static readonly string[] YesNo = ["Yes", "No"];

    /// <summary>
    /// Built once when the type initializes; it is only read afterwards, so concurrent lookups from
    /// For never see it change.
    /// </summary>
    private static readonly Dictionary<string, Spec> Specs = BuildSpecs();

    /// <summary>
    /// Show reshapes workbook values only; Extra adds values to either source; Values replaces the
    /// workbook lookup; Source names the workbook group when it differs from Group; Note replaces
    /// the generated note.
    /// </summary>
    private sealed record Spec(
        string Group,
        Func<string, string> Show = null,
        IReadOnlyList<string> Extra = null,
        IReadOnlyList<string> Values = null,
        string Source = null,
        string Note = null);
}
