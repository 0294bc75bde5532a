/*
 * Moves Bermuda BSCR capital-ratio and FX-proxy settings between a RunModel and Excel using
 * ClosedXML, and writes audit sheets that rebuild the FX capital figures as live formulas. Import
 * scans the "BMA" sheet for three titled sections, parses their key/value rows and history table,
 * and stores them on run.BermudaBscrSettings. WriteInputs appends the same sections in the layout
 * Import expects: the title row, then a column-header row, then data from two rows below the
 * title. WriteResults builds three sheets linked by formulas. Every currency row on the bridge
 * sheet reads the proxy sheet's applied-factor cell, and per-currency totals sum contiguous row
 * blocks on the lines sheet.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal static class BermudaFxWorkbook
{
    /// <summary>
    /// Every section title begins with this text, so Import uses it to find where one section's
    /// rows end.
    /// </summary>
    private const string Prefix = "SECTION — ";
    private const string Money = "#,##0.00;[Red](#,##0.00);0.00";
    private const string Rate = "0.0000%;[Red](0.0000%);0.0000%";

    internal const string ProxySheet = "BMA FX Proxy";
    internal const string LinesSheet = "BMA FX Lines";
    internal const string CurrencySheet = "BMA FX Currency";

    public static void Import(XLWorkbook book, RunModel run)
    {
        // Without a "BMA" sheet, nothing is read and the run's settings are left untouched.
        if (!book.TryGetWorksheet("BMA", out var ws)) return;
        // The settings object is created on the run when absent, even if no section is found
        // afterwards.
        var settings = run.BermudaBscrSettings ??= new BermudaBscrSettingsInput();
        // An empty sheet gives 0, so the scan loop does not run.
        var last = ws.LastRowUsed()?.RowNumber() ?? 0;
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var r = 1; r <= last; r++)
        {
            var title = ws.Cell(r, 1).GetString().Trim();
            if (!title.Equals("SECTION — Capital ratio inputs", StringComparison.OrdinalIgnoreCase)
                && !title.Equals("SECTION — FX proxy settings", StringComparison.OrdinalIgnoreCase)
                && !title.Equals("SECTION — FX proxy history", StringComparison.OrdinalIgnoreCase)) continue;
            // Each recognised section may appear only once, with titles compared
            // case-insensitively.
            if (!found.Add(title)) throw new InvalidDataException("BMA: duplicate " + title + ".");
            // Skips the title row and the column-header row beneath it.
            var first = r + 2;
            var end = first;
            while (end <= last && !ws.Cell(end, 1).GetString().Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) end++;
            if (title.Equals("SECTION — Capital ratio inputs", StringComparison.OrdinalIgnoreCase))
            {
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var q = first; q < end; q++)
                {
                    var key = Text(ws.Cell(q, 1));
                    // Blank keys, such as spacer rows, are skipped and do not count as duplicates.
                    if (key.Length == 0) continue;
                    if (!keys.Add(key)) throw new InvalidDataException($"BMA!A{q}: duplicate capital-ratio setting {key}.");
                    var c = ws.Cell(q, 2);
                    // Upper-casing with the invariant culture makes the case labels match keys in
                    // any casing.
                    switch (key.ToUpperInvariant())
                    {
                        case "ELIGIBLECAPITAL": settings.EligibleCapital = Number(c); break;
                        case "FULLECR": settings.FullEcr = Number(c); break;
                        case "CAPITALRATIOSOURCE": settings.CapitalRatioSource = Text(c); break;
                        default: throw new InvalidDataException($"BMA!A{q}: unknown capital-ratio setting {key}.");
                    }
                }
            }
            else if (title.Equals("SECTION — FX proxy settings", StringComparison.OrdinalIgnoreCase))
            {
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var q = first; q < end; q++)
                {
                    var key = Text(ws.Cell(q, 1));
                    if (key.Length == 0) continue;
                    if (!keys.Add(key)) throw new InvalidDataException($"BMA!A{q}: duplicate FX proxy setting {key}.");
                    var c = ws.Cell(q, 2);
                    switch (key.ToUpperInvariant())
                    {
                        case "PROXYMETHOD":
                            // Enum.TryParse also accepts numeric strings such as "7", which name
                            // no member, so IsDefined rejects those. The parse ignores case.
                            if (!Enum.TryParse<BermudaBscrProxyMethod>(Text(c), true, out var method) || !Enum.IsDefined(method))
                                throw new InvalidDataException($"BMA!B{q}: expected Automatic, FirstSubmission or ManualOverride.");
                            settings.ProxyMethod = method;
                            break;
                        case "PROXYOVERRIDESOURCE": settings.ProxyOverrideSource = Text(c); break;
                        case "FIRSTSUBMISSIONECREXCLUDINGCURRENCYRISK": settings.FirstSubmissionEcrExcludingCurrencyRisk = Number(c); break;
                        case "FIRSTSUBMISSIONTOTALEBSLIABILITIES": settings.FirstSubmissionTotalEbsLiabilities = Number(c); break;
                        case "FIRSTSUBMISSIONSOURCE": settings.FirstSubmissionSource = Text(c); break;
                        default: throw new InvalidDataException($"BMA!A{q}: unknown FX proxy setting {key}.");
                    }
                }
            }
            else
            {
                // Maps header text to its column number, taken from the row just above the data,
                // so the history columns can appear in any order.
                var header = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in ws.Row(first - 1).CellsUsed())
                {
                    var value = Text(c);
                    if (value.Length > 0 && !header.TryAdd(value, c.Address.ColumnNumber))
                        throw new InvalidDataException("BMA: duplicate FX proxy history header " + value + ".");
                }
                // These three columns are required, while Source is optional and defaults to an
                // empty string.
                foreach (var required in new[] { "YearsPrior", "Ecr", "TotalEbsLiabilities" })
                    if (!header.ContainsKey(required))
                        throw new InvalidDataException("BMA: FX proxy history needs " + required + ".");
                var rows = new List<BermudaBscrProxyHistoryInput>();
                for (var q = first; q < end; q++)
                {
                    var year = Number(ws.Cell(q, header["YearsPrior"]));
                    var ecr = Number(ws.Cell(q, header["Ecr"]));
                    var liabilities = Number(ws.Cell(q, header["TotalEbsLiabilities"]));
                    // Rows with all three numbers blank are dropped, but a row with only a year is
                    // kept with null amounts.
                    if (year is null && ecr is null && liabilities is null) continue;
                    // Only whole-number values within int range pass here, so 2.5 throws and 4 is
                    // accepted. The 1–3 range is checked by the HistoryStatus formula in the
                    // sheet.
                    if (year is null || !double.IsFinite(year.Value) || year.Value != Math.Truncate(year.Value)
                        || year.Value is < int.MinValue or > int.MaxValue)
                        throw new InvalidDataException($"BMA row {q}: YearsPrior must be an integer (1, 2 or 3).");
                    rows.Add(new BermudaBscrProxyHistoryInput
                    {
                        YearsPrior = (int)year.Value,
                        Ecr = ecr,
                        TotalEbsLiabilities = liabilities,
                        Source = header.TryGetValue("Source", out var column) ? Text(ws.Cell(q, column)) : string.Empty,
                    });
                }
                // Replaces the whole history list, and only when this section is present.
                settings.ProxyHistory = rows;
            }
            // Jumps to just before the next section's title, so the loop's r++ lands on that
            // title.
            r = end - 1;
        }
    }
    /// <summary>
    /// Reads the cell's cached value rather than recalculating it. A formula with a missing or
    /// error cache throws, because its true value cannot be known.
    /// </summary>
    private static string Text(IXLCell c)
    {
        var v = c.CachedValue;
        if (v.IsError || (c.HasFormula && v.IsBlank))
            throw new InvalidDataException($"BMA!{c.Address}: formula cache missing/error; recalculate and save in Excel.");
        // Numbers use the round-trip "R" format with the invariant culture, so Number can parse
        // them back exactly; for example 0.1 becomes "0.1".
        var raw = v.IsNumber ? v.GetNumber().ToString("R", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
        return raw.Trim();
    }
    /// <summary>
    /// A blank cell gives null. Thousands separators and exponents are accepted, so "1,234.5" and
    /// "1E-05" parse, and any other text throws with the cell address.
    /// </summary>
    private static double? Number(IXLCell c)
    {
        var text = Text(c);
        if (text.Length == 0) return null;
        if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"BMA!{c.Address}: expected a number or a blank, found '{text}'.");
        return value;
    }
    public static void WriteInputs(IXLWorksheet ws, BermudaBscrSettingsInput settings)
    {
        // Starts three rows below the last used row, which leaves two blank rows. The local
        // helpers below share r and advance it themselves.
        var r = (ws.LastRowUsed()?.RowNumber() ?? 0) + 3;
        var start = r;
        void Hdr(params string[] x) => Header(ws, r++, x);
        void Row(string key, object? value, string note)
        {
            // Column B is the editable value and is marked as input. The note is merged across
            // C:F.
            ws.Cell(r, 1).Value = key; Value(ws.Cell(r, 2), value); ws.Range(r, 3, r, 6).Merge(); ws.Cell(r, 3).Value = note; Input(ws.Cell(r, 2)); r++;
        }
        Hdr("SECTION — Capital ratio inputs", "", "Source / note");
        Hdr("Setting", "Value", "Source / note");
        Row("EligibleCapital", settings.EligibleCapital, "Optional override. Blank uses shared valuation net assets for the indicative ratio.");
        Row("FullEcr", settings.FullEcr, "Optional override. Blank uses the calculated BSCR market plus final LT and P&C charges for the indicative ratio.");
        Row("CapitalRatioSource", settings.CapitalRatioSource, "Source and date of the eligible capital and full ECR.");
        r += 2; Hdr("SECTION — FX proxy settings", "", "Source / note"); Hdr("Setting", "Value", "Source / note");
        void Eq(string key, object? value, string note)
        {
            ws.Cell(r, 1).Value = key; Value(ws.Cell(r, 2), value); ws.Range(r, 3, r, 6).Merge(); ws.Cell(r, 3).Value = note; Input(ws.Cell(r, 2)); r++;
        }
        // Written as the enum name, so Import's Enum.TryParse reads it back.
        Eq("ProxyMethod", settings.ProxyMethod.ToString(), "Automatic: historical ratios first, then BSCRProxyFactor when history is absent; when both are blank the documented 10% fallback applies with a warning. FirstSubmission asserts no prior filings. ManualOverride is explicit.");
        Eq("ProxyOverrideSource", settings.ProxyOverrideSource, "Document the financial source of the existing BMA / BSCRProxyFactor override.");
        Eq("FirstSubmissionEcrExcludingCurrencyRisk", settings.FirstSubmissionEcrExcludingCurrencyRisk, "External full current-submission ECR excluding FX; not a market or insurance subtotal. Same units as liabilities.");
        Eq("FirstSubmissionTotalEbsLiabilities", settings.FirstSubmissionTotalEbsLiabilities, "Total current EBS liabilities (Form 4EBS line 39), positive, same units as ECR.");
        Eq("FirstSubmissionSource", settings.FirstSubmissionSource, "Source and date of the current full-submission figures; required context for first-time filers.");
        // These header labels match the names Import looks up. Ratio and Status are formula
        // columns that Import ignores.
        r += 2; Hdr("SECTION — FX proxy history", "", "", "", "", ""); Header(ws, r++, "YearsPrior", "Ecr", "TotalEbsLiabilities", "Ratio", "Status", "Source");
        var first = r;
        var rows = (settings.ProxyHistory ?? new List<BermudaBscrProxyHistoryInput>()).OrderBy(x => x.YearsPrior).ToArray();
        // With no history, years 1–3 are written with blank amounts. These placeholders import
        // back as three entries with null ECR and liabilities, because their year cells are
        // filled.
        if (rows.Length == 0) rows = new BermudaBscrProxyHistoryInput[3] { new() { YearsPrior = 1 }, new() { YearsPrior = 2 }, new() { YearsPrior = 3 } };
        var last = first + rows.Length - 1;
        foreach (var item in rows)
        {
            ws.Cell(r, 1).Value = item.YearsPrior; Value(ws.Cell(r, 2), item.Ecr); Value(ws.Cell(r, 3), item.TotalEbsLiabilities); ws.Cell(r, 6).Value = item.Source;
            // first and last bound the duplicate-year check in HistoryStatus.
            ws.Cell(r, 5).FormulaA1 = HistoryStatus(r, first, last);
            // The ratio is shown only when the status is "Included". It is blank for "Not
            // supplied" and "n/a" otherwise, including division errors.
            ws.Cell(r, 4).FormulaA1 = $"IFERROR(IF(E{r}=\"Included\",B{r}/C{r},IF(E{r}=\"Not supplied\",\"\",\"n/a\")),\"n/a\")"; ws.Cell(r, 4).Style.NumberFormat.Format = Rate;
            ws.Range(r, 2, r, 3).Style.NumberFormat.Format = Money;
            foreach (var input in new[] { 1, 2, 3, 6 }) Input(ws.Cell(r, input));
            r++;
        }
        // This title starts with the section prefix, so Import's end scan stops the history
        // section here. Because the title is not one of the three Import recognises, it is
        // skipped.
        r += 2; Hdr("SECTION — FX proxy guide", "", ""); var guide = r;
        ws.Cell(r, 1).Value = "Source / method"; ws.Cell(r++, 2).Value = "YE2025 Long-Term Handbook C28.i-ii, D20.3-D20.4; Class E Schedule XXA N43:N45 / P45. ECR divided by liabilities (D20), not the inverted wording in C28.2. Explicit numeric zero ECR is valid; entirely blank years are not zero.";
        ws.Cell(r, 1).Value = "Amounts / missing data"; ws.Cell(r++, 2).Value = "History uses the applicable full new-basis ECR and total EBS liabilities in consistent units. Net balance-sheet FX stress is calculated independently; final capital requires the proxy when relevant.";
        ws.Cell(r, 1).Value = "Floor / attribution"; ws.Cell(r, 2).Value = "Final = SUM by currency MAX(0, signed net stress + shock × proxy × liabilities). The capital-allocation adjustment is final minus net-before-proxy AFTER each currency floor; not simply the raw capital shock.";
        for (var q = guide; q <= r; q++) ws.Range(q, 2, q, 6).Merge();
        ws.Range(start, 1, r, 6).Style.Alignment.WrapText = true;
        // Rows keep any existing height above 54 and are never made shorter.
        for (var q = start; q <= r; q++) ws.Row(q).Height = Math.Max(ws.Row(q).Height, 54);
    }
    public static IReadOnlyList<string> WriteResults(XLWorkbook book, RunModel run, BermudaCurrencyRiskResult details)
    {
        // When there is nothing to report, the workbook is left unchanged and no sheet names are
        // returned.
        if (details.Lines.Count == 0 && details.Currencies.Count == 0 && details.Proxy.Source.Length == 0 && details.Proxy.Note.Length == 0)
        {
            return Array.Empty<string>();
        }
        // Earlier copies are deleted so that regenerating creates fresh sheets under the same
        // names.
        foreach (var name in new[] { ProxySheet, LinesSheet, CurrencySheet })
            if (book.TryGetWorksheet(name, out var old)) old.Delete();
        var proof = NewSheet(book, ProxySheet, "BSCR proxy — input history and factor derivation", run.ReportingCurrency);
        var configured = run.BermudaBscrSettings ?? new BermudaBscrSettingsInput();
        // Cells B4 to B10 hold fixed positions that the formulas below read: B4 method, B5 manual
        // factor, B7 and B8 the first-submission pair, and B10 the completeness flag.
        proof.Cell("A4").Value = "Method"; proof.Cell("B4").Value = configured.ProxyMethod.ToString(); proof.Cell("A5").Value = "Manual factor"; Value(proof.Cell("B5"), configured.BscrProxyFactor);
        proof.Cell("B5").Style.NumberFormat.Format = Rate; proof.Cell("A6").Value = "Manual source"; proof.Cell("B6").Value = configured.ProxyOverrideSource;
        proof.Cell("A7").Value = "First submission: full ECR excluding FX"; Value(proof.Cell("B7"), configured.FirstSubmissionEcrExcludingCurrencyRisk);
        proof.Cell("A8").Value = "First submission: total EBS liabilities"; Value(proof.Cell("B8"), configured.FirstSubmissionTotalEbsLiabilities);
        proof.Cell("A9").Value = "First submission source"; proof.Cell("B9").Value = configured.FirstSubmissionSource;
        // B10 is 1 only when the application produced a net stress before proxy. The bridge
        // sheet's portfolio totals show "n/a" unless it is 1.
        proof.Cell("A10").Value = "Application FX exposures complete (1/0)"; var complete = proof.Cell("B10"); complete.Value = details.NetStressBeforeProxy is not null ? 1 : 0;
        foreach (var input in new[] { 4, 5, 6, 7, 8, 9 }) Input(proof.Cell(input, 2));
        Header(proof, 12, "YearsPrior", "ECR (same units as liabilities)", "Total EBS liabilities", "ECR / liabilities", "Status", "Source");
        // With no ratios, three "Not supplied" rows for years 1–3 are shown so the user has rows
        // to edit.
        var ratios = details.Proxy.Ratios.Count > 0 ? details.Proxy.Ratios : new List<BermudaBscrProxyRatio>
        {
            new(1, null, null, null, "Not supplied", string.Empty),
            new(2, null, null, null, "Not supplied", string.Empty),
            new(3, null, null, null, "Not supplied", string.Empty)
        };
        // History starts at row 13, so three ratios fill rows 13–15 and lastHist is 15.
        var lastHist = 12 + ratios.Count; var row = 13; foreach (var x in ratios)
        {
            proof.Cell(row, 1).Value = x.YearsPrior; Value(proof.Cell(row, 2), x.Ecr); Value(proof.Cell(row, 3), x.TotalEbsLiabilities); proof.Cell(row, 6).Value = x.Source;
            proof.Cell(row, 5).FormulaA1 = HistoryStatus(row, 13, lastHist);
            proof.Cell(row, 4).FormulaA1 = $"IFERROR(IF(E{row}=\"Included\",B{row}/C{row},IF(E{row}=\"Not supplied\",\"\",\"n/a\")),\"n/a\")";
            proof.Cell(row, 4).Style.NumberFormat.Format = Rate;
            foreach (var input in new[] { 1, 2, 3, 6 }) Input(proof.Cell(row, input));
            row++;
        }
        var ecrRange = $"D13:D{lastHist}";
        var statusRange = $"E13:E{lastHist}";
        row += 2;
        var histRow = row; proof.Cell(row, 1).Value = "Historical assessment";
        // Gives "n/a" if any row is invalid or no numeric ratio exists. Otherwise it takes the
        // larger of the year-1 ratio and the average of all numeric ratios. Example: ratios 0.05
        // (year 1), 0.03 and 0.04 average 0.04, so the result is 0.05. With no year-1 ratio, SUMIF
        // gives 0 and the average wins.
        proof.Cell(row++, 2).FormulaA1 = $"IFERROR(IF(OR(COUNTIF({statusRange},\"Invalid year\")+COUNTIF({statusRange},\"Invalid pair\")>0,COUNT({ecrRange})=0),\"n/a\",MAX(SUMIF(A13:A{lastHist},1,{ecrRange}),AVERAGE({ecrRange}))),\"n/a\")";
        // Applies only when the history holds no numbers at all and both B7 and B8 are numeric,
        // with B7 ≥ 0 and B8 > 0. Example: 12 / 300 gives 0.04.
        var firstRow = row; proof.Cell(row, 1).Value = "First-submission ratio"; proof.Cell(row++, 2).FormulaA1 = $"IFERROR(IF(AND(COUNT(B13:C{lastHist})=0,COUNT(B7:B8)=2,B7>=0,B8>0),B7/B8,\"n/a\"),\"n/a\")";
        var appRow = row; proof.Cell(row, 1).Value = "Applied BSCR proxy factor";
        var manualFormula = "IF(COUNT(B5)=1,IF(B5>=0,B5,\"n/a\"),\"n/a\")";
        var fallbackFormula = 0.10.ToString("R", CultureInfo.InvariantCulture);
        // ManualOverride uses B5 if it is non-negative. FirstSubmission uses the first-submission
        // ratio. Automatic gives "n/a" on invalid history; otherwise it uses the historical
        // assessment when any ratio is numeric, then B5 when it is numeric, and finally the 0.1
        // fallback. Any other method gives "n/a".
        proof.Cell(row++, 2).FormulaA1 = $"IFERROR(IF(B4=\"ManualOverride\",{manualFormula},IF(B4=\"FirstSubmission\",B{firstRow},IF(B4=\"Automatic\",IF(COUNTIF({statusRange},\"Invalid year\")+COUNTIF({statusRange},\"Invalid pair\")>0,\"n/a\",IF(COUNT({ecrRange})>0,B{histRow},IF(COUNT(B5)=1,{manualFormula},{fallbackFormula}))),\"n/a\"))),\"n/a\")";
        proof.Cell(row, 1).Value = "Application applied factor"; Value(proof.Cell(row++, 2), details.Proxy.AppliedFactor);
        // The difference is shown only when both the sheet's factor and the application's factor
        // are numeric.
        proof.Cell(row, 1).Value = "Difference to application"; proof.Cell(row++, 2).FormulaA1 = Checked($"B{appRow}-B{appRow + 1}", $"B{appRow}:B{appRow + 1}", 2);
        proof.Range(histRow, 2, row - 1, 2).Style.NumberFormat.Format = Rate;
        proof.Cell(row, 1).Value = "Captured source"; proof.Cell(row++, 2).Value = details.Proxy.Source;
        proof.Cell(row, 1).Value = "Captured resolution note"; proof.Cell(row++, 2).Value = details.Proxy.Note;
        proof.Cell(row, 1).Value = "Method reference"; proof.Cell(row++, 2).Value = "YE2025 LT Handbook C28.i-ii / D20.3-D20.4; Class E Schedule XXA N43:N45 / P45. D20's ECR/liabilities direction is used. Unlike the template's zero-as-blank sentinel, explicit numeric zero ECR is included in the average; blank means not supplied.";
        proof.Cell(row, 1).Value = "Scope"; proof.Cell(row, 2).Value = "Full portfolio currency context, not an item allocation. Edit history to recalculate the factor and currency bridge. Editing this audit workbook does not change the application run. First-submission ECR must be supplied from a full calculation excluding FX; no partial subtotal is substituted.";
        // Rows from the captured source onward are merged across B:F and made 100 high for long
        // text. Rows above them are made 44 high.
        proof.Columns(1, 6).Width = 24; proof.Column(1).Width = 40; proof.Column(2).Width = 36; proof.Column(5).Width = 36; proof.Column(6).Width = 42; foreach (var section in new[] { 6, 9 }) proof.Range(section, 2, section, 6).Merge(); for (var x = appRow + 3; x <= row; x++) proof.Range(x, 2, x, 6).Merge(); proof.Range(4, 1, row, 6).Style.Alignment.WrapText = true; for (var x = 4; x <= row; x++) proof.Row(x).Height = x > appRow + 2 ? 100 : 44;
        // An absolute reference to the applied factor, placed in column H of every bridge row.
        var matched = $"'{ProxySheet}'!$B${appRow}";
        var lines = NewSheet(book, LinesSheet, "FX line movements — full portfolio context (not allocated item capital)", run.ReportingCurrency);
        Header(lines, 4, "Item kind", "Input ID", "Currency", "Assets", "Liabilities", "Signed derivative exposure", "FX shock", "Qualifying (1/0)", "Signed loss", "Recognised loss", "Application recognised loss", "Difference", "Source / basis", "Recognised derivative loss");
        var groups = new Dictionary<string, (int first, int last)>(StringComparer.OrdinalIgnoreCase); var sheetRow = 5;
        // Grouping by currency with ordinal ordering keeps each currency's lines in one contiguous
        // block. groups records each block's first and last row for the bridge sums.
        foreach (var group in details.Lines.GroupBy(x => x.Currency).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var firstGroup = sheetRow;
            foreach (var line in group)
            {
                lines.Cell(sheetRow, 1).Value = line.ItemKind; lines.Cell(sheetRow, 2).Value = line.ItemId; lines.Cell(sheetRow, 3).Value = line.Currency;
                Value(lines.Cell(sheetRow, 4), line.Assets); Value(lines.Cell(sheetRow, 5), line.Liabilities); Value(lines.Cell(sheetRow, 6), line.DerivativeExposure); Value(lines.Cell(sheetRow, 7), line.Shock); lines.Cell(sheetRow, 8).Value = line.RiskMitigating ? 1 : 0;
                // Signed loss = shock × (liabilities − assets − derivative exposure). Example:
                // shock 0.25, assets 100, liabilities 60 and exposure 0 give 0.25 × −40 = −10, a
                // gain. The result is "n/a" unless D to G are all numeric.
                lines.Cell(sheetRow, 9).FormulaA1 = Checked($"G{sheetRow}*(E{sheetRow}-D{sheetRow}-F{sheetRow})", $"D{sheetRow}:G{sheetRow}", 4);
                // A derivative not flagged as qualifying is floored at zero. Qualifying
                // derivatives and all other items keep the signed loss.
                lines.Cell(sheetRow, 10).FormulaA1 = Checked($"IF(A{sheetRow}=\"Derivative\",IF(H{sheetRow}=1,I{sheetRow},MAX(0,I{sheetRow})),I{sheetRow})", $"H{sheetRow}:I{sheetRow}", 2);
                Value(lines.Cell(sheetRow, 11), line.RecognisedLoss);
                lines.Cell(sheetRow, 12).FormulaA1 = Checked($"J{sheetRow}-K{sheetRow}", $"J{sheetRow}:K{sheetRow}", 2);
                // Column N repeats the recognised loss for derivatives only, so the bridge can sum
                // derivative losses per currency.
                lines.Cell(sheetRow, 13).Value = line.Basis; lines.Cell(sheetRow, 14).FormulaA1 = $"IF(A{sheetRow}=\"Derivative\",J{sheetRow},0)"; sheetRow++;
            }
            groups[group.Key] = (firstGroup, sheetRow - 1);
        }
        // Formats are applied only when at least one line row exists.
        if (sheetRow > 5)
        {
            lines.Range(5, 4, sheetRow - 1, 12).Style.NumberFormat.Format = Money;
            lines.Range(5, 7, sheetRow - 1, 7).Style.NumberFormat.Format = Rate;
            lines.Range(5, 8, sheetRow - 1, 8).Style.NumberFormat.Format = "0";
            lines.Range(5, 14, sheetRow - 1, 14).Style.NumberFormat.Format = Money;
        }
        lines.Columns(1, 14).Width = 20; lines.Column(2).Width = 28; lines.Column(13).Width = 55; lines.SheetView.FreezeRows(4); lines.SheetView.FreezeColumns(3); if (sheetRow > 5) lines.Range(4, 1, sheetRow - 1, 14).SetAutoFilter(); lines.Range(4, 1, Math.Max(sheetRow - 1, 4), 14).Style.Alignment.WrapText = true; for (var x = 5; x < sheetRow; x++) lines.Row(x).Height = 60;
        var bridge = NewSheet(book, CurrencySheet, "FX currency bridge — net stress + capital-allocation adjustment = final capital", run.ReportingCurrency);
        Header(bridge, 4, "Currency", "FX shock", "Assets", "Liabilities", "Recognised derivative loss", "Signed net stress", "Net stress before proxy", "Applied proxy", "Applicable allocated capital", "Raw capital FX stress", "Signed loss including proxy", "Final FX capital", "Capital-allocation adjustment", "Application before proxy", "Application final capital", "Difference", "Scope / note");
        sheetRow = 5; foreach (var x in details.Currencies)
        {
            bridge.Cell(sheetRow, 1).Value = x.Currency; Value(bridge.Cell(sheetRow, 2), x.Shock);
            // Currencies with lines get live sums of assets (D), liabilities (E) and derivative
            // loss (N). Checked requires every cell in the block to be numeric. Currencies without
            // lines get the application's static figures instead.
            if (groups.TryGetValue(x.Currency, out var g))
                foreach (var (column, part) in new[] { (3, "D"), (4, "E"), (5, "N") })
                {
                    var range = $"'{LinesSheet}'!{part}{g.first}:{part}{g.last}";
                    bridge.Cell(sheetRow, column).FormulaA1 = Checked("SUM(" + range + ")", range, g.last - g.first + 1);
                }
            else { Value(bridge.Cell(sheetRow, 3), x.Assets); Value(bridge.Cell(sheetRow, 4), x.Liabilities); Value(bridge.Cell(sheetRow, 5), x.DerivativeLoss); }
            // Signed net stress = shock × (liabilities − assets) + derivative loss. Column G then
            // floors it at zero.
            bridge.Cell(sheetRow, 6).FormulaA1 = Checked($"B{sheetRow}*(D{sheetRow}-C{sheetRow})+E{sheetRow}", $"B{sheetRow}:E{sheetRow}", 4);
            bridge.Cell(sheetRow, 7).FormulaA1 = Checked($"MAX(0,F{sheetRow})", $"F{sheetRow}", 1);
            bridge.Cell(sheetRow, 8).FormulaA1 = matched;
            // Allocated capital = liabilities × proxy. It is 0 when the shock or liabilities are
            // zero, even if the proxy is "n/a". Example: liabilities 1000 and proxy 0.04 give 40.
            bridge.Cell(sheetRow, 9).FormulaA1 = $"IFERROR(IF(COUNT(B{sheetRow},D{sheetRow})=2,IF(OR(B{sheetRow}=0,D{sheetRow}=0),0,IF(COUNT(H{sheetRow})=1,D{sheetRow}*H{sheetRow},\"n/a\")),\"n/a\"),\"n/a\")";
            bridge.Cell(sheetRow, 10).FormulaA1 = Checked($"B{sheetRow}*I{sheetRow}", $"B{sheetRow},I{sheetRow}", 2);
            bridge.Cell(sheetRow, 11).FormulaA1 = Checked($"F{sheetRow}+J{sheetRow}", $"F{sheetRow},J{sheetRow}", 2);
            bridge.Cell(sheetRow, 12).FormulaA1 = Checked($"MAX(0,K{sheetRow})", $"K{sheetRow}", 1);
            // The adjustment is final minus the floored net stress, not the raw stress. Example: F
            // = −5, shock 0.25 and I = 40 give J = 10, K = 5, L = 5 and G = 0, so M = 5 rather
            // than 10.
            bridge.Cell(sheetRow, 13).FormulaA1 = Checked($"L{sheetRow}-G{sheetRow}", $"L{sheetRow},G{sheetRow}", 2);
            Value(bridge.Cell(sheetRow, 14), x.NetStressBeforeProxy); Value(bridge.Cell(sheetRow, 15), x.FinalCapital);
            bridge.Cell(sheetRow, 16).FormulaA1 = Checked($"L{sheetRow}-O{sheetRow}", $"L{sheetRow},O{sheetRow}", 2);
            bridge.Cell(sheetRow, 17).Value = x.Note; sheetRow++;
        }
        var lastCurrency = sheetRow - 1; bridge.Cell(sheetRow, 1).Value = "PORTFOLIO TOTAL";
        // Totals are shown only when the proxy sheet's B10 is 1; with no currency rows they are 0.
        // The sum requires every currency row to be numeric, so one "n/a" makes the total "n/a".
        foreach (var column in new[] { "G", "J", "L", "M" }) bridge.Cell($"{column}{sheetRow}").FormulaA1 = $"IF('BMA FX Proxy'!B10=1,{(lastCurrency < 5 ? "0" : Checked($"SUM({column}5:{column}{lastCurrency})", $"{column}5:{column}{lastCurrency}", lastCurrency - 4))},\"n/a\")";
        Value(bridge.Cell(sheetRow, 14), details.NetStressBeforeProxy);
        Value(bridge.Cell(sheetRow, 15), details.FinalCapital);
        bridge.Cell(sheetRow, 16).FormulaA1 = Checked($"L{sheetRow}-O{sheetRow}", $"L{sheetRow},O{sheetRow}", 2);
        bridge.Range(sheetRow, 1, sheetRow, 17).Style.Font.Bold = true;
        // Since M = L − G on each row, G + M − L sums to zero whenever all totals are numeric.
        bridge.Cell(sheetRow + 2, 1).Value = "Reconciliation"; bridge.Cell(sheetRow + 2, 2).FormulaA1 = Checked($"G{sheetRow}+M{sheetRow}-L{sheetRow}", $"G{sheetRow},M{sheetRow},L{sheetRow}", 3); bridge.Cell(sheetRow + 2, 3).Value = "Net before proxy + effective adjustment - final = 0. Raw capital stress is not added to already-floored net stress.";
        bridge.Cell(sheetRow + 4, 1).Value = "Valuation basis"; bridge.Cell(sheetRow + 4, 3).Value = details.ValuationBasis;
        bridge.Cell(sheetRow + 6, 1).Value = "Availability"; bridge.Cell(sheetRow + 6, 3).Value = details.UnavailableReason;
        // Money format is applied across B:P first, and then the shock (B) and proxy (H) columns
        // of the currency rows are switched to the rate format.
        bridge.Range(5, 2, sheetRow, 16).Style.NumberFormat.Format = Money; foreach (var rr in new[] { 2, 8 }) bridge.Range(5, rr, Math.Max(sheetRow - 1, 5), rr).Style.NumberFormat.Format = Rate;
        bridge.Columns(1, 17).Width = 23; bridge.Column(17).Width = 60; bridge.Range(4, 1, sheetRow + 6, 17).Style.Alignment.WrapText = true; for (var x = 5; x <= sheetRow + 6; x++) bridge.Row(x).Height = 58;
        foreach (var x in new[] { sheetRow + 2, sheetRow + 4, sheetRow + 6 }) bridge.Range(x, 3, x, 12).Merge(); bridge.SheetView.FreezeRows(4); bridge.SheetView.FreezeColumns(1);
        return new[] { ProxySheet, LinesSheet, CurrencySheet };
    }
    /// <summary>
    /// Marks a row "Invalid year" if A is not a single number, lies outside 1–3, is fractional, or
    /// repeats within first..last. It is "Not supplied" when both amounts are blank, and "Included"
    /// when both are numeric with B ≥ 0 and C &gt; 0. Everything else is "Invalid pair". Example: A
    /// = 2, B = 0 and C = 500 gives "Included", so zero ECR counts.
    /// </summary>
    private static string HistoryStatus(int r, int first, int last) =>
        $"IFERROR(IF(OR(COUNT(A{r})<>1,A{r}<1,A{r}>3,MOD(A{r},1)<>0,COUNTIF($A${first}:$A${last},A{r})<>1),\"Invalid year\",IF(AND(B{r}=\"\",C{r}=\"\"),\"Not supplied\",IF(AND(COUNT(B{r}:C{r})=2,B{r}>=0,C{r}>0,ISNUMBER(IFERROR(B{r}/C{r},\"\"))),\"Included\",\"Invalid pair\"))),\"Invalid pair\")";
    /// <summary>
    /// COUNT counts only numeric cells, so the expression is evaluated only when exactly count
    /// inputs are numbers. Text, blanks or errors give "n/a".
    /// </summary>
    private static string Checked(string expression, string inputs, int count) => $"IFERROR(IF(COUNT({inputs})={count},{expression},\"n/a\"),\"n/a\")";
    /// <summary>
    /// Null leaves the cell as it was. A NaN or infinite double is written as "n/a", and any other
    /// non-string type is written as its invariant-culture string, which makes it text.
    /// </summary>
    private static void Value(IXLCell c, object? v)
    {
        switch (v)
        {
            case null: break;
            case double d: if (double.IsFinite(d)) c.Value = d; else c.Value = "n/a"; break;
            case string s: c.Value = s; break;
            default: c.Value = Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""; break;
        }
    }
    /// <summary>
    /// The blue font and fill mark cells the user is expected to edit.
    /// </summary>
    private static void Input(IXLCell c)
    {
        c.Style.Font.FontColor = XLColor.FromHtml("#1754A3"); c.Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF2FC");
    }
    /// <summary>
    /// Adds a sheet with a merged title band in A1:H1 and a units note in row 2, so callers start
    /// their content at row 4.
    /// </summary>
    private static IXLWorksheet NewSheet(XLWorkbook book, string name, string title, string ccy)
    {
        var ws = book.Worksheets.Add(name); ws.ShowGridLines = false; ws.Style.Font.FontName = "Calibri"; ws.Style.Font.FontSize = 11; ws.Range("A1:H1").Merge();
        ws.Cell("A1").Value = title; ws.Range("A1:H1").Style.Fill.BackgroundColor = XLColor.FromHtml("#17324D"); ws.Range("A1:H1").Style.Font.FontColor = XLColor.White; ws.Range("A1:H1").Style.Font.Bold = true; ws.Row(1).Height = 40;
        ws.Range("A2:H2").Merge(); ws.Cell("A2").Value = "Amounts in " + ccy + ", except historical/current-submission pairs in matching user-supplied units. Scope: entire valued portfolio; not a diversified item allocation."; ws.Range("A1:H2").Style.Alignment.WrapText = true; ws.Row(2).Height = 40; ws.PageSetup.PageOrientation = XLPageOrientation.Landscape; ws.PageSetup.FitToPages(1, 0);
        return ws;
    }
    /// <summary>
    /// Labels fill columns from A. Empty labels still take part in the bold filled range.
    /// </summary>
    private static void Header(IXLWorksheet ws, int row, params string[] labels)
    {
        for (var i = 0; i < labels.Length; i++) ws.Cell(row, i + 1).Value = labels[i];
        var range = ws.Range(row, 1, row, labels.Length); range.Style.Font.Bold = true; range.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF3"); range.Style.Alignment.WrapText = true; ws.Row(row).Height = 46;
    }
}
