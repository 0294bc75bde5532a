/*
 * Builds Excel drop-down validation for the input sheets of a ClosedXML workbook from a
 * portfolio's data. For turns the portfolio into named value lists: fixed sets, plus lists of the
 * workbook's own names merged and de-duplicated through Distinct. Apply finds each listed column
 * by its header in row 6, targets rows 7 to the last used row plus a margin, and matches Settings
 * rows by the name in column A. It then writes every list some target uses onto a new Lists sheet,
 * one column each, and points each target range at that column. Closed lists refuse other values;
 * open lists only warn.
 */
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>
/// The workbook's drop-down lists — pulldowns for every column of the input
/// sheets whose value has to come from a fixed set.  The lists sit on a sheet
/// of their own, one per column, and a field is validated against the cells
/// below its name.
/// </summary>
public static class InputWorkbookLists
{
    /// <summary>The sheet the lists are written on.</summary>
    public const string SheetName = "Lists";

    /// <summary>The truth values the workbook reads.</summary>
    public static readonly string[] Booleans = ["TRUE", "FALSE"];

    /// <summary>The S&amp;P rating scale.</summary>
    public static readonly string[] Ratings =
    [
        "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", "BBB+", "BBB", "BBB-",
        "BB+", "BB", "BB-", "B+", "B", "B-", "CCC+", "CCC", "CCC-", "CC", "C", "D", "NR",
    ];

    /// <summary>The monitoring frequencies of the dated constraints.</summary>
    public static readonly string[] CheckFrequencies =
        ["CALENDAR", "EVENT", "ANNUAL", "QUARTERLY", "MONTHLY"];

    /// <summary>
    /// Every (sheet, column, list) the workbook offers a drop-down for.  The
    /// Bonds BOOLEAN columns added through the field definitions are found
    /// when the lists are applied.
    /// </summary>
    private static readonly (string Sheet, string Column, string List)[] Columns =
    [
        ("Bonds", "CRNCY", "Currency"),
        ("Bonds", "SECURITY_TYP", "Security type"),
        ("Bonds", "RTG_SP", "S&P rating"),
        ("Bonds", "COUPON_TYPE", "Coupon type"),
        ("Bonds", "DAY_COUNT", "Day count"),
        ("Bonds", "CASHFLOW_SOURCE", "Cash flow source"),
        ("Bonds", "CREDIT_COST_TABLE", "Credit cost table"),
        .. Schema.BoolFields.Concat(Schema.OptionalBoolFields)
            .Select(f => ("Bonds", f, "TRUE or FALSE")),
        ("Constraints", "ENABLED", "TRUE or FALSE"),
        ("Constraints", "TYPE", "Constraint type"),
        ("Constraints", "BASIS", "Basis"),
        ("Constraints", "SCENARIO_ID", "Scenario"),
        ("Constraints", "HARD_SOFT", "Hard or soft"),
        ("Constraints", "CHECK_FREQUENCY", "Check frequency"),
        ("Constraints", "CRNCY", "Currency"),
        ("Constraints", "BOUND_SCHEDULE", "Bound schedule"),
        ("Curves", "CRNCY", "Currency"),
        ("Liabilities", "CRNCY", "Currency"),
        ("RiskFactors", "TYPE", "Risk factor type"),
        ("BondFields", "DATA_TYPE", "Field type"),
        ("CoefficientDefinitions", "UNITS", "Coefficient units"),
        ("CashAccounts", "CRNCY", "Currency"),
        ("CashAccounts", "CARRY_CURVE_ID", "Curve"),
        .. new[] { "ReinvestmentRules", "SwapRules" }.SelectMany(s => new[]
        {
            (s, "ENABLED", "TRUE or FALSE"), (s, "CRNCY", "Currency"), (s, "CURVE_ID", "Curve"),
            (s, "PAIR_MODE", "Pair mode"), (s, "INCLUDE_ASOF", "TRUE or FALSE"), (s, "DIRECTION", "Direction"),
        }),
    ];

    /// <summary>The Settings rows that take a list, by setting name.</summary>
    private static readonly (string Setting, string List)[] SettingLists =
    [
        ("Objective", "Objective"), ("BaseCurrency", "Currency"), ("RoundLots", "TRUE or FALSE"),
        ("AllowFxConversion", "TRUE or FALSE"), ("CalendarFrequency", "Calendar frequency"),
        ("LiabilityCurrencyMode", "Liability currency mode"), ("FxProjectionMode", "FX projection mode"),
        ("CashCarryMode", "Cash carry mode"), ("CreditCostHaircuts", "ON or OFF"),
        ("CapitalCostMeasure", "Capital cost measure"),
    ];

    /// <summary>
    /// The standard codes that lead the security-type list, ahead of whatever types the bonds
    /// carry.
    /// </summary>
    private static readonly string[] StandardSecurityTypes = ["GOVT", "CORP"];

    /// <summary>One list: a name, its values and whether values outside it are allowed after a warning.</summary>
    public sealed record ListDefinition(string Name, IReadOnlyList<string> Values, bool Open, string Note);

    /// <summary>The lists one portfolio offers, in sheet order.</summary>
    public static IReadOnlyList<ListDefinition> For(PortfolioInput p)
    {
        // For reads the portfolio's collections directly, so a null portfolio is rejected here.
        ArgumentNullException.ThrowIfNull(p);
        // The base currency is prepended so it comes first; Distinct then drops blanks and keeps
        // the first spelling of names that differ only in case.
        var currencies = Distinct(p.Fx.Select(f => f.Currency).Prepend(p.BaseCurrency));
        // Curve ids come from three places: the Curves sheet, the cash accounts' carry curves and
        // the future rules' curves.
        var curves = Distinct(p.Curves.Select(c => c.CurveId).Concat(p.CashAccounts.Select(a => a.CurveId))
            .Concat(p.FutureRules.Select(r => r.CurveId)));
        // The standard types come first, and any other type found on a bond is appended. A bond
        // typed "corp" adds nothing, because it matches CORP without regard to case.
        var securityTypes = Distinct(StandardSecurityTypes.Concat(p.Bonds.Select(b => b.T("SECURITY_TYP"))));
        // The full scale is kept in its order, and a rating used on a bond but not on the scale is
        // appended at the end so existing data still appears in the drop-down.
        var ratings = Distinct(Ratings.Concat(p.Bonds.Select(b => b.T("RTG_SP"))));
        // Each list has a distinct name, which the name dictionary in Apply relies on, and the
        // array order becomes the column order on the Lists sheet.
        return new[]
        {
            new ListDefinition("Objective", Schema.Objectives, false, "The objectives (Settings, Objective)."),
            new ListDefinition("TRUE or FALSE", Booleans, false, "Flags."),
            new ListDefinition("ON or OFF", new[] { "ON", "OFF" }, false, "Switches (CreditCostHaircuts)."),
            new ListDefinition("Calendar frequency", new[] { "MONTHLY", "QUARTERLY", "ANNUAL" }, false,
                "The reporting buckets of the cash ledger."),
            new ListDefinition("Liability currency mode", new[] { "POOLED_BASE", "MATCH_CURRENCY", "LEGACY" }, false,
                "One base cash account or an account per currency."),
            new ListDefinition("FX projection mode", new[] { "STATIC", "FORECAST", "FORWARD_CIP" }, false,
                "Future FX: today's rates, the supplied forecasts or interest parity."),
            new ListDefinition("Cash carry mode", new[] { "CURVE", "ZERO" }, false,
                "Free cash earns its carry curve, or nothing."),
            new ListDefinition("Capital cost measure",
                Distinct(p.CoefficientDefinitions.Select(d => d.Measure).Prepend("CAPITAL")), false,
                "CAPITAL or a measure of CoefficientDefinitions."),
            new ListDefinition("Currency", currencies, true, "The workbook's currencies (FX sheet and the base currency)."),
            new ListDefinition("Curve", curves, true, "The workbook's curves (Curves sheet)."),
            new ListDefinition("Scenario", Distinct(p.Scenarios.Select(s => s.Id)), true,
                "The workbook's price scenarios (Scenarios sheet)."),
            new ListDefinition("Credit cost table", Distinct(p.CreditCostTables.Select(c => c.TableId)), true,
                "The workbook's default-and-downgrade cost tables (CreditCostTables sheet)."),
            new ListDefinition("Bound schedule", Distinct(p.BoundSchedules.Select(s => s.ScheduleId)), true,
                "The workbook's bound schedules (DeficitFloors sheet)."),
            new ListDefinition("Security type", securityTypes, true, "GOVT marks a government bond; other types are labels."),
            new ListDefinition("S&P rating", ratings, true, "The S&P scale; RATING_SCORE carries the number the rules use."),
            new ListDefinition("Coupon type", new[] { "FIXED", "FLOAT" }, false, "FIXED, or FLOAT with BondTerms."),
            new ListDefinition("Day count", new[] { "30/360", "30E/360", "ACT/360", "ACT/365F" }, false,
                "30/360 unless the lot has BondTerms."),
            new ListDefinition("Cash flow source", new[] { "AUTO", "DATED_OVERRIDE", "MATRIX", "TOTAL_MATRIX" }, false,
                "Where a lot's cash flows come from."),
            new ListDefinition("Constraint type", Schema.Types, false, "The constraint types."),
            new ListDefinition("Basis", Schema.Bases, false, "The weighting basis of a rule."),
            new ListDefinition("Hard or soft", new[] { "HARD", "SOFT" }, false, "A hard rule must hold; a soft rule is penalised."),
            new ListDefinition("Check frequency", CheckFrequencies, false, "The dates a dated rule is checked on."),
            new ListDefinition("Risk factor type", new[] { "MARKET", "DURATION", "SPREAD_DURATION", "COUNTRY", "SECTOR", "CURRENCY" }, false,
                "The factors of the covariance model."),
            new ListDefinition("Field type", new[] { "NUMBER", "TEXT", "DATE", "BOOLEAN" }, false, "The type of an added bond column."),
            new ListDefinition("Coefficient units", new[] { "PER_NOMINAL", "PER_100_NOMINAL", "MV_RATE", "BV_RATE", "PAR_RATE" }, false,
                "How a coefficient measure scales."),
            new ListDefinition("Pair mode", new[] { "ADJACENT", "ALL", "TENORS" }, false,
                "The Calendar date pairs a rule may trade between."),
            new ListDefinition("Direction", new[] { "LEND", "BORROW", "BOTH" }, false, "Lending, borrowing or both."),
        };
    }

    /// <summary>Writes the Lists sheet the input sheets validate against (if the sheet does not exist yet).</summary>
    public static void Apply(XLWorkbook wb, PortfolioInput p)
    {
        ArgumentNullException.ThrowIfNull(wb);
        ArgumentNullException.ThrowIfNull(p);
        // An existing Lists sheet, with any values a user has added below its lists, is left
        // alone, and no validation is written.
        if (wb.Worksheets.TryGetWorksheet(SheetName, out _))
            return;
        var lists = For(p);
        // Lists with no values are left out here, so no target can point at an empty range. A
        // workbook with no scenarios, for example, gets no Scenario drop-down.
        var byName = lists.Where(l => l.Values.Count > 0)
            .ToDictionary(l => l.Name, StringComparer.Ordinal);
        // (range, list, label) of every validated cell — the columns run down
        // past their data by a margin so rows added below are validated too
        var targets = new List<(IXLRange Range, ListDefinition List, string Label)>();
        // The Columns entries are grouped per sheet, so each sheet's headers and last row are read
        // once.
        foreach (var group in Columns.GroupBy(c => c.Sheet))
        {
            // A sheet the workbook does not contain is skipped.
            if (!wb.Worksheets.TryGetWorksheet(group.Key, out var ws))
                continue;
            var headers = Headers(ws);
            // Data starts in row 7, so the range starts there too. If the last used row is 40, a
            // Bonds range runs to row 540. On an empty sheet the 6 falls back to 7, which gives
            // rows 7 to 507.
            var lastRow = Math.Max(ws.LastRowUsed()?.RowNumber() ?? 6, 7);
            var margin = Margin(group.Key);
            var lastTarget = lastRow + margin;
            foreach (var (_, column, list) in group)
            {
                // A column whose header is absent, or whose list was dropped for having no values,
                // gets no validation.
                if (!headers.TryGetValue(column, out var col) || !byName.TryGetValue(list, out var def))
                    continue;
                targets.Add((ws.Range(7, col, lastTarget, col), def, group.Key + " " + column));
            }
            // Boolean columns added through the custom field definitions get the TRUE or FALSE
            // list. That list is always in byName because Booleans is never empty.
            if (group.Key == "Bonds")
                foreach (var field in p.CustomFields.Where(f => f.DataType == "BOOLEAN"))
                    if (headers.TryGetValue(field.Name, out var col))
                        targets.Add((ws.Range(7, col, lastTarget, col), byName["TRUE or FALSE"], "Bonds " + field.Name));
        }
        if (wb.Worksheets.TryGetWorksheet("Settings", out var settings))
        {
            // Without a used row past the headings the fallback of 6 leaves the loop below empty.
            var lastRow = settings.LastRowUsed()?.RowNumber() ?? 6;
            for (var r = 7; r <= lastRow; r++)
            {
                // The setting name in column A is read trimmed, and its value cell in column B is
                // the one validated.
                var name = settings.Cell(r, 1).GetString().Trim();
                // The comparison ignores case. Each setting name in SettingLists is distinct, so a
                // row gets at most one validation, labelled with the table's spelling.
                foreach (var (setting, list) in SettingLists)
                    if (name.Equals(setting, StringComparison.OrdinalIgnoreCase) && byName.TryGetValue(list, out var def))
                        targets.Add((settings.Range(r, 2, r, 2), def, setting));
            }
        }
        // Nothing to validate means no Lists sheet is created, so a later call will try again.
        if (targets.Count == 0)
            return;
        // one column per list that carries values, headed and validated
        var used = lists.Where(l => targets.Any(t => t.List.Name == l.Name)).ToList();
        // The columns keep For's order, restricted to lists that some target uses. Every one of
        // them therefore has at least one value.
        var sheet = wb.Worksheets.Add(SheetName);
        sheet.Cell(2, 1).Value = "Drop-down lists of the input sheets";
        sheet.Cell(2, 1).Style.Font.FontSize = 16;
        sheet.Cell(2, 1).Style.Font.Bold = true;
        sheet.Cell(4, 1).Value =
            "One list per column, written from this workbook's entries. A value outside a fixed list is refused; "
            + "one outside a list of the workbook's own names (currencies, curves, scenarios, tables, schedules) or "
            + "of the ratings and security types is allowed after a warning. To offer a new name in the drop-down, "
            + "add it below its list and extend the list's range in Data > Data Validation.";
        // Wrapping is switched off so the long note stays on one line, running across the empty
        // cells to its right.
        sheet.Cell(4, 1).Style.Alignment.WrapText = false;
        var references = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < used.Count; i++)
        {
            // Column i+1 holds the i-th used list, with its name in row 6 and its values from row
            // 7 down.
            var col = i + 1;
            var head = sheet.Cell(6, col);
            head.Value = used[i].Name;
            head.Style.Font.Bold = true;
            head.Style.Font.FontColor = XLColor.White;
            head.Style.Fill.BackgroundColor = XLColor.FromHtml("#18324D");
            head.Style.Alignment.WrapText = true;
            for (var k = 0; k < used[i].Values.Count; k++)
            {
                var cell = sheet.Cell(7 + k, col);
                // The text format keeps entries such as 30/360 or TRUE as text when they are
                // edited or added in Excel.
                cell.Style.NumberFormat.Format = "@";
                cell.Value = used[i].Values[k];
            }
            // The width is the longer of the heading and the longest value plus 4, kept between 12
            // and 34. Currency with three-letter codes gives 8+4 = 12, and Liability currency mode
            // gives 23+4 = 27. Max is safe because every used list has values.
            sheet.Column(col).Width = Math.Clamp(
                Math.Max(used[i].Name.Length, used[i].Values.Max(v => v.Length)) + 4, 12, 34);
            var letter = sheet.Column(col).ColumnLetter();
            // An absolute reference over exactly the written values. A third column with four
            // values gives Lists!$C$7:$C$10.
            references[used[i].Name] =
                $"{SheetName}!${letter}$7:${letter}${6 + used[i].Values.Count}";
        }
        sheet.Row(6).Height = 30;
        // Rows 1 to 6 stay frozen so the list names remain in view while scrolling.
        sheet.SheetView.FreezeRows(6);
        // Every target's list is among the used lists, so its reference is always found.
        foreach (var (range, list, label) in targets)
            Validate(range, list, references[list.Name], label);
    }

    /// <summary>The values, trimmed, unique and in the order seen.</summary>
    internal static IReadOnlyList<string> Distinct(IEnumerable<string> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // -----------------------------------------------------------------------
    // writing
    // -----------------------------------------------------------------------

    private static int Margin(string sheet) =>
        sheet is "Bonds" or "Constraints" ? 500 : 200;

    /// <summary>
    /// Maps each non-blank row-6 heading to its column, ignoring case. TryAdd keeps the first
    /// column when a heading repeats, and an empty sheet gives an empty map.
    /// </summary>
    private static Dictionary<string, int> Headers(IXLWorksheet ws)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // LastColumnUsed is null on an empty sheet, and 0 then skips the loop.
        var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (var c = 1; c <= lastCol; c++)
        {
            var name = ws.Cell(6, c).GetString().Trim();
            if (name.Length > 0)
                map.TryAdd(name, c);
        }
        return map;
    }

    /// <summary>
    /// Attaches one list validation to a target range, with an input prompt and an error style
    /// chosen by whether the list is open.
    /// </summary>
    private static void Validate(IXLRange range, ListDefinition list, string reference, string label)
    {
        var dv = range.CreateDataValidation();
        // The reference is a range formula on the Lists sheet, so values a user adds there count
        // once the range is widened, and the second argument shows the in-cell arrow.
        dv.List(reference, true);
        // Blank cells pass, so optional fields and the empty margin rows below the data are not
        // flagged.
        dv.IgnoreBlanks = true;
        dv.ShowInputMessage = true;
        // The title is cut to 32 characters and the messages to 255, Excel's limits for these
        // fields.
        dv.InputTitle = Clip(label, 32);
        dv.InputMessage = Clip(
            $"Choose from the list ({SheetName} sheet: {list.Name}). {list.Note}", 255);
        dv.ShowErrorMessage = true;
        // Warning lets the user keep a value after confirming, while Stop refuses it. Open lists
        // hold workbook names that may be defined elsewhere.
        dv.ErrorStyle = list.Open ? XLErrorStyle.Warning : XLErrorStyle.Stop;
        dv.ErrorTitle = "Not in the list";
        dv.ErrorMessage = Clip(list.Open
            ? $"{list.Name}: this value is not on the {SheetName} sheet. Continue if it is defined elsewhere in the workbook."
            : $"Choose one of the values of {list.Name} on the {SheetName} sheet.", 255);
    }

    /// <summary>
    /// The result never exceeds the limit: a longer text keeps length - 1 characters plus an
    /// ellipsis. A 40-character label clipped to 32 becomes 31 characters and "…".
    /// </summary>
    private static string Clip(string text, int length) =>
        text.Length <= length ? text : text[..(length - 1)] + "…";
}
