/*
 * Builds one formatted Excel worksheet of a report by appending content from the top down. A fixed
 * three-row banner comes first, followed by notes, titled sections, data rows, metrics, procedure
 * steps and tables filled by reflection. Every writer places its content at a shared row cursor
 * and advances it. Column widths are only collected while writing and are applied, together with
 * green styling of every formula cell, when Finish runs, so Finish must come last. In ResultsMode,
 * Metric indexes each label's row so that BindResult can later put an Excel formula in column B,
 * and Checks lists the bound rows. Notes, help, steps and scopes are reworded through Plain.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MimeNo.Services;

internal sealed class ItemReportSheet
{
    /// <summary>
    /// Excel formats have positive;negative;zero sections. Money shows -1234.5 as a red (1,234.50).
    /// Precise shows eight decimals. Percent shows 0.0125 as 1.2500%. Correlation shows two to four
    /// decimals with a red minus sign.
    /// </summary>
    internal const string Money = "#,##0.00;[Red](#,##0.00);0.00";
    internal const string Precise = "0.00000000;[Red](0.00000000);0.00000000";
    internal const string Percent = "0.0000%;[Red](0.0000%);0.0000%";
    internal const string Correlation = "0.00##;[Red]-0.00##;0.00";
    internal const string Legend = "Blue cells: inputs you can change · Green cells: Excel formulas · Application values are fixed copies of the calculated results · n/a means not available, never zero";
    private readonly IXLWorksheet _sheet;
    internal IXLWorksheet Sheet => _sheet;
    /// <summary>
    /// Read at write time by Section and Metric, so set it before writing the rows it should
    /// change.
    /// </summary>
    internal bool ResultsMode { get; set; }

    /// <summary>
    /// Sheet-qualified reference to a row recorded by Metric in ResultsMode. It points at column B,
    /// the Excel-calculated cell, or at column C, the application value, when rawValue is true. It
    /// is null for labels never recorded, such as those written outside ResultsMode.
    /// </summary>
    internal string? ResultCell(string label, bool rawValue = false)
        => _resultRows.TryGetValue(label, out int r) ? $"'{_sheet.Name}'!{(rawValue ? "C" : "B")}{r}" : null;

    /// <summary>
    /// True only after BindResult has put a formula in column B of the label's row.
    /// </summary>
    internal bool HasLiveResult(string label) => _resultRows.TryGetValue(label, out int r) && _sheet.Cell(r, 2).HasFormula;

    /// <summary>
    /// A null or non-finite application value was written as the text n/a, so it fails this test.
    /// </summary>
    internal bool HasApplicationNumber(string label) => _resultRows.TryGetValue(label, out int r) && _sheet.Cell(r, 3).DataType == XLDataType.Number;

    /// <summary>
    /// Lists rows that have both a bound formula and a numeric application value, in sheet order,
    /// with the formula cell's number format. ToList fixes the set at call time, so later
    /// BindResult calls are not reflected.
    /// </summary>
    internal IEnumerable<ReportCheck> Checks()
        => _resultRows.Where(x => _sheet.Cell(x.Value, 2).HasFormula && _sheet.Cell(x.Value, 3).DataType == XLDataType.Number)
            .OrderBy(x => x.Value)
            .Select(x => new ReportCheck(_sheet.Name, x.Key, x.Value, _sheet.Cell(x.Value, 2).Style.NumberFormat.Format, null))
            .ToList();

    internal void BindResult(string label, string formula, string scope)
    {
        // A label that was never recorded, or whose column C is not a number, is skipped without
        // error. That row keeps n/a in B and its original coverage text in F.
        if (!_resultRows.TryGetValue(label, out int r) || _sheet.Cell(r, 3).DataType != XLDataType.Number) return;
        _sheet.Cell(r, 2).FormulaA1 = formula; _sheet.Cell(r, 2).Style.Font.FontColor = XLColor.FromHtml("#146546");
        _sheet.Cell(r, 6).Value = Plain(scope);
    }

    internal void MarkInput(int row, int column, string help)
    {
        // Blue text on a light blue fill marks an editable cell, matching the legend in row 3.
        var c = _sheet.Cell(row, column); c.Style.Font.FontColor = XLColor.FromHtml("#1754A3"); c.Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF2FC");
        Help(c, "Excel input you can change. " + help);
    }

    internal void MarkCalculation(int row, int column)
    {
        var c = _sheet.Cell(row, column); c.Style.Font.FontColor = XLColor.FromHtml("#146546"); c.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDF7F1");
    }

    internal string Input(string label, double? value, string unit, string help, string format = "#,##0.00;[Red](#,##0.00);0.00")
    {
        string cell = Metric(label, value, unit, help, format);
        // Metric advanced the cursor past the row it wrote, so _row - 1 is that row. A write in
        // between would mark the wrong cell.
        MarkInput(_row - 1, 2, help);
        return cell;
    }

    /// <summary>
    /// Widest width requested per column number; nothing reaches the sheet until Finish.
    /// </summary>
    private readonly Dictionary<int, double> _widths = new();
    /// <summary>
    /// Next row to write. It starts at 4 because the constructor fills rows 1 to 3, and every
    /// writer advances it, so rows never overlap.
    /// </summary>
    private int _row = 4;
    /// <summary>
    /// ResultsMode label to row. Metric uses Add, so writing the same label twice in ResultsMode
    /// throws; comparison is ordinal and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, int> _resultRows = new(StringComparer.Ordinal);
    internal List<(string Title, int Row)> Sections { get; } = new();

    internal ItemReportSheet(XLWorkbook book, string name, string title, string subtitle, string? back = null)
    {
        _sheet = book.Worksheets.Add(name);
        ItemReportDocumentation.Register(book, _sheet);
        _sheet.Style.Font.FontName = "Calibri"; _sheet.Style.Font.FontSize = 11; _sheet.ShowGridLines = false;
        _sheet.Range("A1:H1").Merge(); _sheet.Cell("A1").Value = title;
        _sheet.Range("A1:H1").Style.Fill.BackgroundColor = XLColor.FromHtml("#17324D"); _sheet.Range("A1:H1").Style.Font.FontColor = XLColor.White; _sheet.Range("A1:H1").Style.Font.Bold = true; _sheet.Range("A1:H1").Style.Font.FontSize = 16; _sheet.Row(1).Height = 32;
        // With a back sheet the subtitle merge stops at G, so H2 can link to A1 of that sheet. The
        // quotes let sheet names with spaces resolve.
        _sheet.Range(back == null ? "A2:H2" : "A2:G2").Merge(); _sheet.Cell("A2").Value = subtitle;
        if (back != null) { var c = _sheet.Cell("H2"); c.Value = "← " + back; c.SetHyperlink(new XLHyperlink("'" + back + "'!A1")); c.Style.Font.FontColor = XLColor.FromHtml("#0563C1"); c.Style.Font.Underline = XLFontUnderlineValues.Single; c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; }
        _sheet.Cell("A2").Style.Alignment.WrapText = true; _sheet.Row(2).Height = 30;
        _sheet.Range("A3:H3").Merge(); _sheet.Cell("A3").Value = Legend; _sheet.Cell("A3").Style.Font.Italic = true; _sheet.Cell("A3").Style.Font.FontSize = 9; _sheet.Cell("A3").Style.Font.FontColor = XLColor.FromHtml("#526477");
        // Keeps the banner in view while scrolling.
        _sheet.SheetView.FreezeRows(3);
        _sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide; 0 leaves the number of pages tall unlimited.
        _sheet.PageSetup.FitToPages(1, 0);
    }

    internal void Note(string text)
    {
        text = Plain(text);
        // Merged A:H paragraph followed by one blank row. The height gains 18 points per 125
        // characters and is clamped to 32..100: 300 characters give 18 * (1 + 2) = 54, and 100
        // characters give the minimum 32.
        _sheet.Range(_row, 1, _row, 8).Merge(); var c = _sheet.Cell(_row, 1); c.Value = text; c.Style.Alignment.WrapText = true; c.Style.Font.FontColor = XLColor.FromHtml("#526477"); _sheet.Row(_row).Height = Math.Clamp(18 * (1 + text.Length / 125), 32, 100); _row += 2;
    }

    /// <summary>
    /// Writes a title row and a header row below it, records the title row in Sections and returns
    /// it.
    /// </summary>
    internal int Section(string title, params string[] headers)
    {
        // Only the exact Parameter/Value/Unit shape is widened, to the six columns Metric fills in
        // ResultsMode; other header sets stay as given.
        if (ResultsMode && headers.Length == 3 && headers[1] == "Value" && headers[2] == "Unit")
            headers = new[] { headers[0], "Excel-calculated value", "Application reference", "Difference", "Unit", "Excel coverage" };
        int r = _row; Sections.Add((title, r));
        // The title spans at least three columns. Each header asks for its length plus 3 as width,
        // between 14 and 32.
        int cols = Math.Max(3, headers.Length);
        _sheet.Range(r, 1, r, cols).Merge(); _sheet.Cell(r, 1).Value = title;
        _sheet.Range(r, 1, r, cols).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF3"); _sheet.Range(r, 1, r, cols).Style.Font.Bold = true; _sheet.Row(r).Height = 25; _row++;
        for (int i = 0; i < headers.Length; i++) { var c = _sheet.Cell(_row, i + 1); c.Value = headers[i]; c.Style.Font.Bold = true; c.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF3F7"); c.Style.Alignment.WrapText = true; Width(i + 1, Math.Clamp(headers[i].Length + 3, 14, 32)); }
        _sheet.Row(_row).Height = 32; _row++;
        return r;
    }

    /// <summary>
    /// Writes values from column A rightward through Put, so null becomes n/a, and returns the row
    /// number.
    /// </summary>
    internal int Row(params object?[] values)
    {
        // Refuses once the cursor passes 1,048,574, just short of Excel's 1,048,576-row maximum.
        if (_row > 1048574) throw new InvalidOperationException("The item report exceeds Excel's row limit; reduce the selected detail horizon.");
        int r = _row++;
        for (int i = 0; i < values.Length; i++)
        {
            Put(_sheet.Cell(r, i + 1), values[i]);
            // Alternating bands: even rows get a light fill, only on the cells written.
            if ((r & 1) == 0) _sheet.Cell(r, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F7F9FB");
            // Text asks for its length plus 2, from 14 up to 43 in column A or 52 elsewhere; other
            // values ask for 20.
            if (values[i] is string s) Width(i + 1, Math.Clamp(s.Length + 2, 14, i == 0 ? 43 : 52)); else Width(i + 1, 20);
        }
        _sheet.Row(r).Height = 23; return r;
    }

    internal string Metric(string label, object? value, string unit = "", string explanation = "", string format = "#,##0.00;[Red](#,##0.00);0.00")
    {
        if (ResultsMode)
        {
            // Results layout: A label, B n/a until BindResult adds a formula, C application value,
            // D difference, E unit, F coverage. Coverage is Unavailable for a null value, a
            // portfolio note for labels starting "Portfolio ", and otherwise says Excel does not
            // recalculate it.
            int row = Row(label, null, value, null, unit, value == null ? "Unavailable" : label.StartsWith("Portfolio ", StringComparison.Ordinal) ? "Portfolio reference only" : "Application value only; not recalculated in Excel");
            _resultRows.Add(label, row);
            // B minus C when both are numbers, otherwise n/a. For example, B = 10.5 and C = 10
            // give 0.5. Before binding, B holds text, so D shows n/a.
            _sheet.Cell(row, 4).FormulaA1 = $"IF(AND(ISNUMBER(B{row}),ISNUMBER(C{row})),B{row}-C{row},\"n/a\")";
            _sheet.Range(row, 2, row, 4).Style.NumberFormat.Format = format;
            _sheet.Cell(row, 3).Style.Font.FontColor = XLColor.FromHtml("#647080");
            _sheet.Cell(row, 1).Style.Alignment.WrapText = true; _sheet.Cell(row, 6).Style.Alignment.WrapText = true; _sheet.Row(row).Height = 42;
            Width(1, 43); Width(2, 24); Width(3, 24); Width(4, 20); Width(5, 16); Width(6, 40);
            Help(_sheet.Cell(row, 1), explanation);
            // Returns the Excel-calculated cell B, not the application value; ResultCell with
            // rawValue gives C.
            return $"'{_sheet.Name}'!B{row}";
        }
        // Standard layout: A label, B value, C unit. Only floating and decimal values take the
        // requested format; integers, dates and text keep Put's formatting.
        int r = Row(label, value, unit); var c = _sheet.Cell(r, 2); if (value is double or decimal or float) c.Style.NumberFormat.Format = format;
        Help(_sheet.Cell(r, 1), explanation); _sheet.Cell(r, 1).Style.Alignment.WrapText = true; _sheet.Row(r).Height = label.Length > 40 ? 34 : 24;
        // Long text widens column B. The height grows 16 points per 68 characters over a two-line
        // base, capped at 140, so 200 characters give 16 * (2 + 2) = 64.
        if (value is string text && text.Length > 45) { c.Style.Alignment.WrapText = true; Width(2, 58); _sheet.Row(r).Height = Math.Min(140, Math.Max(_sheet.Row(r).Height, 16 * (2 + text.Length / 68))); }
        return $"'{_sheet.Name}'!B{r}";
    }

    /// <summary>
    /// Leaves two blank rows before the next content.
    /// </summary>
    internal void Gap() => _row += 2;

    internal void Steps(params (string Procedure, string Result)[] steps)
    {
        Section("Calculation procedure", "Step", "Procedure", "Basis / result location");
        for (int i = 0; i < steps.Length; i++)
        {
            string procedure = Plain(steps[i].Procedure), result = Plain(steps[i].Result);
            int r = Row(i + 1, procedure, result);
            _sheet.Range(r, 2, r, 3).Style.Alignment.WrapText = true;
            // 16 points per 65 characters of the longer text plus two lines, clamped to 42..125.
            _sheet.Row(r).Height = Math.Clamp(16 * (2 + Math.Max(procedure.Length, result.Length) / 65), 42, 125);
        }
        Width(2, 66); Width(3, 66); Gap();
    }

    internal void Parameters(string title, object input, IEnumerable<string> fields, string currency = "")
    {
        // A misspelt field name throws at once. Properties holding null or an empty string are
        // dropped, while zeros and whitespace strings are kept.
        var present = fields.Select(f => input.GetType().GetProperty(f, BindingFlags.Instance | BindingFlags.Public) ?? throw new InvalidOperationException($"Report field {input.GetType().Name}.{f} does not exist.")).Where(p => p.GetValue(input) is not null && p.GetValue(input) is not "").ToList();
        // When every field is empty, not even the section title is written.
        if (present.Count == 0) return;
        Section(title, "Parameter", "Value", "Unit");
        foreach (var p in present)
        {
            var value = p.GetValue(input); var explanation = p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "Value of " + Label(p.Name).ToLowerInvariant() + " used in this calculation.";
            // Label, unit and format all come from the property name. AnnualRunoff, for example,
            // becomes Annual Runoff in Percent format with unit fraction.
            Metric(Label(p.Name), value, Unit(p.Name, value, currency), explanation, Format(p.Name));
        }
        Gap();
    }

    internal void Objects<T>(string title, IEnumerable<T> source, string[] fields, string currency = "", string? noteProperty = "Note")
    {
        var rows = source.ToList();
        if (rows.Count == 0) return;
        var t = typeof(T);
        // Every listed field must be a public property of T, otherwise this throws before anything
        // is written.
        var props = fields.Select(f => t.GetProperty(f) ?? throw new InvalidOperationException($"Report field {t.Name}.{f} does not exist.")).ToArray();
        var note = noteProperty == null ? null : t.GetProperty(noteProperty);
        // The note column appears only when T has the note property, that property is not already
        // listed, and some item has non-blank note text. Passing null for noteProperty disables
        // it.
        bool includeNote = note is not null && !fields.Contains(note.Name, StringComparer.Ordinal) && rows.Any(item => !string.IsNullOrWhiteSpace(note.GetValue(item)?.ToString()));
        Section(title, fields.Select(Label).Concat(includeNote ? NoteColumn : Array.Empty<string>()).ToArray());
        bool first = true;
        foreach (var item in rows)
        {
            string plain = Plain(note?.GetValue(item)?.ToString() ?? string.Empty);
            var values = props.Select(p => p.GetValue(item));
            int r = Row(includeNote ? values.Append(plain).ToArray() : values.ToArray());
            // 16 points per 64 note characters plus two lines, within 32..220.
            if (includeNote) { _sheet.Cell(r, props.Length + 1).Style.Alignment.WrapText = true; _sheet.Row(r).Height = Math.Clamp(16 * (2 + plain.Length / 64), 32, 220); }
            for (int i = 0; i < props.Length; i++)
            {
                var value = props[i].GetValue(item); var c = _sheet.Cell(r, i + 1); string field = props[i].Name; var unit = Unit(field, value, currency);
                if (value is double or float or decimal)
                {
                    string numberFormat = Format(field);
                    // These type and field checks override the name-based Format. Exchange rates
                    // show eight decimals; spread parameters A, B and Cap show as percentages, and
                    // Anchor shows eight decimals.
                    if (t.Name == "FxRateInput" && field == "Rate")
                    {
                        numberFormat = Precise;
                        unit = "ToCurrency units per FromCurrency";
                    }
                    if (t.Name == "SpreadParameter")
                    {
                        if (field is "A" or "B" or "Cap")
                        {
                            numberFormat = Percent;
                            unit = field == "B" ? "fraction per duration year" : "fraction";
                        }
                        if (field == "Anchor")
                        {
                            numberFormat = Precise;
                            unit = "duration years";
                        }
                    }
                    c.Style.NumberFormat.Format = numberFormat;
                }
                // Unit help goes only on the first item's cells, one per column, and only when a
                // unit is known.
                if (first && !string.IsNullOrWhiteSpace(unit)) Help(c, $"{Label(field)} ({t.Name}); unit: {unit}. Row-specific source notes are in the table.");
                // Long text can raise the row height but never lowers a height already set for the
                // note column.
                if (value is string s && s.Length > 32) { c.Style.Alignment.WrapText = true; _sheet.Row(r).Height = Math.Max(_sheet.Row(r).Height, Math.Min(220, 16 * (2 + s.Length / 64))); }
            }
            first = false;
        }
        Gap();
    }

    /// <summary>
    /// Reconciliation row: B holds the engine value, C the evidence value or formula, D the
    /// difference. Returns the evidence cell C.
    /// </summary>
    internal string Check(string label, double? engineValue, double? evidenceValue, string currency, string basis, string? evidenceFormula = null)
    {
        int r = Row(label, engineValue, evidenceValue, null);
        if (evidenceFormula != null) _sheet.Cell(r, 3).FormulaA1 = evidenceFormula;
        // C minus B, the reverse of Metric's B minus C. It is written only for a finite engine
        // value; otherwise D keeps Row's n/a. For example, engine 100 and evidence 100.25 give
        // 0.25.
        if (engineValue is double e && double.IsFinite(e)) _sheet.Cell(r, 4).FormulaA1 = $"IF(AND(ISNUMBER(C{r}),ISNUMBER(B{r})),C{r}-B{r},\"n/a\")";
        Help(_sheet.Cell(r, 1), basis); _sheet.Range(r, 2, r, 4).Style.NumberFormat.Format = Money;
        return $"'{_sheet.Name}'!C{r}";
    }

    internal int Link(string label, string tab, int row, string description)
    {
        // Label in A jumps to column A of the given row on the tab, with the description in B. The
        // height is 16 points per 60 description characters, at least 24.
        int r = Row(label, Plain(description)); _sheet.Cell(r, 1).SetHyperlink(new XLHyperlink($"'{tab}'!A{row}")); _sheet.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#0563C1"); _sheet.Range(r, 1, r, 2).Style.Alignment.WrapText = true; _sheet.Row(r).Height = Math.Max(24, 16 * (1 + Plain(description).Length / 60));
        return r;
    }

    /// <summary>
    /// Must run after all content, since earlier writers only collect widths and leave formula
    /// styling to this step.
    /// </summary>
    internal void Finish()
    {
        // Columns A to H with no recorded width get 16. Recorded widths, including any beyond H,
        // are then clamped to 12..66, so a request of 100 ends as 66.
        for (int c = 1; c <= 8; c++)
            _sheet.Column(c).Width = _widths.GetValueOrDefault(c, 16);
        foreach (var pair in _widths)
            _sheet.Column(pair.Key).Width = Math.Clamp(pair.Value, 12, 66);
        // Recolours every formula cell, including differences and bound results, overriding fills
        // set earlier such as row bands.
        foreach (var c in _sheet.CellsUsed(c => c.HasFormula)) { c.Style.Font.FontColor = XLColor.FromHtml("#146546"); c.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDF6F0"); }
        _sheet.Columns().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    /// <summary>
    /// Keeps the widest request; a missing entry counts as 0, so widths only ever grow.
    /// </summary>
    private void Width(int column, double width) => _widths[column] = Math.Max(width, _widths.GetValueOrDefault(column));

    internal static void Help(IXLCell cell, string text) { text = Plain(text); ItemReportDocumentation.Record(cell, text); }

    /// <summary>
    /// Writes by type. Null and non-finite numbers become the text n/a, so they are never read as
    /// zero.
    /// </summary>
    internal static void Put(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null: cell.Value = "n/a"; break;
            case double d when double.IsFinite(d): cell.Value = d; cell.Style.NumberFormat.Format = Money; break;
            case float f when float.IsFinite(f): cell.Value = f; cell.Style.NumberFormat.Format = Money; break;
            case double or float: cell.Value = "n/a"; Help(cell, "Non-finite source value; not a calculated zero."); break;
            // Decimal is stored as double, the numeric type Excel cells hold.
            case decimal dec: cell.Value = (double)dec; cell.Style.NumberFormat.Format = Money; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case bool b: cell.Value = b; break;
            case DateTime date: cell.Value = date; cell.Style.NumberFormat.Format = "yyyy-mm-dd"; break;
            // Any other type is written as invariant-culture text, so the output does not depend
            // on the machine's locale.
            default: cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; break;
        }
    }

    /// <summary>
    /// Puts a space before each capital that follows a lowercase letter or digit.
    /// LoanDebtServiceCoverage becomes Loan Debt Service Coverage, while PD stays together.
    /// </summary>
    internal static string Label(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", " $1");
    /// <summary>
    /// Arms are tried in order, and suffix tests ignore case. DiscountFactor meets the Precise list
    /// before Factor$ in the Percent list, and IndexRatio is Precise though Ratio$ is Percent.
    /// Unmatched names such as NotionalAmount get Money.
    /// </summary>
    internal static string Format(string name) => name switch
    {
        "AnnualEscalation" or "AnnualPrepayment" or "AnnualRunoff" or "AnnualAmortisation" or "AdditionalCashflowRamp" or "AnnualMortalityImprovement" or "LongevityImprovement" or "LoanRateFloor" or "LoanRateCap" or "SurrenderValuePercent" => Percent,
        _ when Regex.IsMatch(name, "Correlation$", RegexOptions.IgnoreCase) => Correlation,
        "LoanDebtServiceCoverage" => Precise,
        _ when Regex.IsMatch(name, "Years$|Duration$|DurationFrom$|DurationTo$|Tenor$|DiscountFactor$|CalibrationFactor$|Scale$|IndexRatio$|EscalationFactor$|RunoffFactor$|RampFactor$|DebtServiceCoverageRatio$|Delta$|Gamma$|Convexity$|Per100$|Bps$|Age$|Index$|Vega$|RateSensitivity$|Multiplier$", RegexOptions.IgnoreCase) => Precise,
        _ when Regex.IsMatch(name, "Rate$|RateDelta$|Stress$|Margin$|Spread$|Ratio$|Weight$|Dampener$|Share$|Probability$|Pd$|Lgd$|Fraction$|Haircut$|Volatility$|Coupon$|Factor$|StressFactor$|Increment$|Nad$|SurvivalStart$|SurvivalEnd$|Yield$|YieldToMaturity$", RegexOptions.IgnoreCase) => Percent,
        _ => Money
    };
    /// <summary>
    /// First matching test wins, and only the Bps test ignores case. MaturityYears gives years, and
    /// CreditSpread falls through to Format's Percent and gives fraction. A numeric Money field
    /// gives the currency passed in, a numeric Precise field gives multiplier / index, and an
    /// unmatched non-numeric value gives an empty unit.
    /// </summary>
    internal static string Unit(string name, object? value, string currency) => value is bool ? "TRUE / FALSE" : value is DateTime ? "date" : name.Contains("Bps", StringComparison.OrdinalIgnoreCase) ? "basis points" : name.EndsWith("Months", StringComparison.Ordinal) ? "months" : name.EndsWith("Days", StringComparison.Ordinal) ? "days" : name.EndsWith("Frequency", StringComparison.Ordinal) ? "payments / year" : name is "OptionDelta" or "OptionGamma" ? "model sensitivity" : name == "OptionVega" ? "reporting currency per unit volatility" : name.EndsWith("Age", StringComparison.Ordinal) ? "years of age" : name.Contains("Polic", StringComparison.Ordinal) && (name.EndsWith("Count", StringComparison.Ordinal) || name.EndsWith("Policies", StringComparison.Ordinal)) ? "policies" : name.EndsWith("PerPolicy", StringComparison.Ordinal) ? currency + " per policy" : name.EndsWith("Base", StringComparison.Ordinal) ? "reporting currency" : name.EndsWith("Per100", StringComparison.Ordinal) ? "per 100 principal" : name.Contains("Price", StringComparison.Ordinal) || name.EndsWith("Spot", StringComparison.Ordinal) ? "contract price quote" : name.EndsWith("Index", StringComparison.Ordinal) ? "index points" : name.EndsWith("RateSensitivity", StringComparison.Ordinal) ? "response coefficient" : name.EndsWith("Years", StringComparison.Ordinal) || name.Contains("Duration", StringComparison.Ordinal) || name.EndsWith("Tenor", StringComparison.Ordinal) ? "years" : Format(name) == Correlation ? "correlation" : Format(name) == Percent ? "fraction" : value is double or decimal or float ? Format(name) == Precise ? "multiplier / index" : currency : "";

    /// <summary>
    /// Every rule is compiled and culture-invariant on top of any options passed.
    /// </summary>
    private static (Regex Regex, MatchEvaluator? Replacement) Rule(string pattern, MatchEvaluator replacement, RegexOptions options = RegexOptions.None)
        => (new Regex(pattern, options | RegexOptions.CultureInvariant | RegexOptions.Compiled), replacement);

    internal static string Plain(string text)
    {
        // Null yields an empty string and blank text is returned unchanged. The rules then run in
        // array order, each on the previous output.
        if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;
        var value = text;
        foreach (var (regex, replacement) in Wording)
            value = regex.Replace(value, replacement!);
        return value;
    }
    private static readonly string[] NoteColumn = { "Source / note" };
    /// <summary>
    /// Order matters. The full-sentence rewrite precedes the shorter application reference rules.
    /// The article rule fixes a or an from the next word before native or governed is dropped, so
    /// "a native asset" becomes "an asset". The rules dropping those words with a trailing space
    /// run first, so "remain native" and "is native" only match where no space follows. The last
    /// rule collapses repeated spaces after text, leaving leading indentation.
    /// </summary>
    private static readonly (Regex Regex, MatchEvaluator? Replacement)[] Wording =
    {
        Rule(@"\bApplication references are fixed( snapshot outputs)?\b", _ => "Application values are fixed copies of the calculated results"),
        Rule(@"\bapplication references\b", _ => "application values"),
        Rule(@"\b(A|a)pplication reference\b", m => m.Groups[1].Value + "pplication value"),
        Rule(@"\bhash-reconciled\b", _ => "verified", RegexOptions.IgnoreCase),
        Rule(@"\b(N|n)ative-generated\b", m => m.Groups[1].Value == "N" ? "Model-generated" : "model-generated"),
        Rule(@"\bnatively\b", _ => "in the model"),
        Rule(@"\b([Aa])n? (?:native|governed) (\w)", m => m.Groups[1].Value + ("aeiouAEIOU".Contains(m.Groups[2].Value[0]) ? "n " : " ") + m.Groups[2].Value),
        Rule(@"\b(?:Native|Governed) (\w)", m => m.Groups[1].Value.ToUpperInvariant()),
        Rule(@"\b(?:native|governed) ", _ => string.Empty),
        Rule(@"\bremain(s?) native\b", m => "remain" + m.Groups[1].Value + " as calculated by the application"),
        Rule(@"\bis native\b", _ => "comes from the application"),
        Rule(@"\bNATIVE\b", _ => "MODEL"), Rule(@"\b(N|n)ative\b", m => m.Groups[1].Value == "N" ? "Model" : "model"),
        Rule(@"\b(G|g)overned\b", m => m.Groups[1].Value == "G" ? "Approved" : "approved"),
        Rule(@"\bcalculation snapshot\b", _ => "calculation"), Rule(@"\bsnapshots?\b", _ => "calculation"), Rule(@"\bSnapshots?\b", _ => "Calculation"),
        Rule(@"\bworkpapers\b", _ => "calculations"), Rule(@"\bworkpaper\b", _ => "calculation"), Rule(@"\bWorkpapers?\b", _ => "Calculation"),
        Rule(@"(?<=\S) {2,}", _ => " ")
    };
}
