/*
 * Swap ladders are expanded into contracts and paired legs, one contract (or a pay/receive pair)
 * per consecutive calendar period. The result is written back to the Swaps and SwapLegs sheets.
 * GenerateCopy drives the flow: it reads and validates the workbook, then loads it through
 * OpenCompatible. It writes the calendar, then Refresh drops every earlier ladder-made item by ID
 * prefix, regenerates from enabled ladders, rewrites both sheets and refreshes the matrix. The
 * result is saved to a temporary file, which is then moved to the new name. WorkbookDates turns
 * Excel serials, date cells, date text and worksheet-XML cells typed "d" into plain dates.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
namespace MimeNo.Optimiser;
public static class SwapLadders
{
    /// <summary>
    /// Validation runs Generate as a trial for each enabled ladder and turns any exception into an
    /// ERROR issue on that ladder's row. A disabled ladder is checked only for a unique ID.
    /// </summary>
    public static List<Issue> Validate(PortfolioInput p)
    {
        var issues = new List<Issue>();
        // IDs are grouped case-insensitively, matching the case-insensitive prefix removal in
        // Refresh; "L1" and "l1" count as a duplicate. Each duplicate group yields one issue at
        // row 0.
        foreach (var g in p.SwapLadders.GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new Issue("ERROR", nameof(SwapLadders), 0, "LADDER_ID", "Ladder IDs must be unique."));
        foreach (var l in p.SwapLadders.Where(l => l.Enabled))
            try
            {
                // Only exceptions matter here; the generated contracts are discarded.
                Generate(p, l);
            }
            catch (Exception ex)
            {
                issues.Add(new Issue("ERROR", nameof(SwapLadders), l.ExcelRow, "Ladder", $"{l.Id}: {ex.Message}"));
            }

        return issues;
    }

    /// <summary>
    /// Builds one contract per period i from FirstPeriod to LastPeriod - 1, running from
    /// Calendar[i-1].EndDate to Calendar[i].EndDate. With FirstPeriod 2, LastPeriod 5 and
    /// IncludeReverse, that is i = 2, 3, 4, giving three PAY and three RECEIVE contracts with two
    /// legs each.
    /// </summary>
    public static (List<SwapSpec> Swaps, List<SwapLegSpec> Legs) Generate(PortfolioInput p, SwapLadderSpec l)
    {
        // FirstPeriod ≥ 1 and LastPeriod ≤ Calendar.Count keep both Calendar indexes in range. The
        // type names are matched case-sensitively.
        if (l.Id == "" || l.Type is not ("FIXED_FLOAT" or "INFLATION" or "CROSS_CURRENCY") || l.FirstPeriod < 1 || l.LastPeriod > p.Calendar.Count || l.LastPeriod <= l.FirstPeriod)
            throw new InvalidDataException("Use a nonblank ID, one of the three swap types, and valid FIRST_PERIOD < LAST_PERIOD inside Calendar.");
        // Both currencies need an Fx row, compared exactly. Cross-currency ladders need two
        // different currencies, and the other types need the same one.
        if (!p.Fx.Any(f => f.Currency == l.AnchorCurrency) || !p.Fx.Any(f => f.Currency == l.OtherCurrency) ||
            (l.Type == "CROSS_CURRENCY" && l.AnchorCurrency == l.OtherCurrency) || (l.Type != "CROSS_CURRENCY" && l.AnchorCurrency != l.OtherCurrency))
            throw new InvalidDataException("Fixed/float and inflation ladders use one currency. Cross-currency ladders use two different known currencies.");
        // FixedRate is decimal, so 0.03 means 3% and anything beyond ±1 is rejected. Spreads and
        // fee are in basis points. NaN or infinite inputs fail the finiteness check.
        if (new[] { l.AnchorSpreadBp, l.OtherSpreadBp, l.MaximumNotional, l.FeeBp }.Any(v => !double.IsFinite(v)) ||
            l.MaximumNotional <= 0 || l.FeeBp < 0 || l.FeeBp >= 10000 || Math.Abs(l.AnchorSpreadBp) > 10000 || Math.Abs(l.OtherSpreadBp) > 10000 || l.IndexLagMonths is < 0 or > 24 ||
            l.FixedRate is { } fixedRate && (!double.IsFinite(fixedRate) || Math.Abs(fixedRate) > 1) || l.UpfrontMode is not ("MODEL_PV" or "MANUAL"))
            throw new InvalidDataException("Check finite decimal fixed rate, spreads in bp, lag from 0 to 24, positive maximum notional, fee and MODEL_PV/MANUAL upfront mode.");
        // The curve results are discarded; the calls run before any contract is built, so anything
        // they throw stops the whole ladder.
        PlanningMath.Curve(p, l.AnchorCurrency, l.AnchorCurveId);
        // Inflation ladders price the other leg on the anchor curve (see the OTHER leg below), so
        // only the other types check a second curve.
        if (l.Type != "INFLATION") PlanningMath.Curve(p, l.OtherCurrency, l.OtherCurveId);
        var swaps = new List<SwapSpec>();
        var legs = new List<SwapLegSpec>();
        for (int i = l.FirstPeriod; i < l.LastPeriod; i++)
        {
            DateTime start = p.Calendar[i - 1].EndDate, end = p.Calendar[i].EndDate;
            // Under ACT/365F, a 91-day period gives 91 / 365 ≈ 0.2493.
            double year = DerivativeAnalytics.YearFraction(start, end, "ACT/365F");
            // The lagged index level at the period start is the base for the inflation leg and for
            // the implied rate below.
            double indexBase = l.Type == "INFLATION" ? DerivativeAnalytics.IndexLevel(p, l.InflationCurveId, start.AddMonths(-l.IndexLagMonths)) : 0;
            // A given FixedRate wins. Otherwise inflation annualises the index ratio: base 100,
            // end 102 over 0.5 years gives 1.02^2 − 1 = 0.0404. The other types use simple
            // interest from growth: 1.01 over 0.25 years gives 0.04.
            double rate = l.FixedRate ?? (l.Type == "INFLATION"
                ? Math.Pow(DerivativeAnalytics.IndexLevel(p, l.InflationCurveId, end.AddMonths(-l.IndexLagMonths)) / indexBase, 1 / year) - 1
                : (PlanningMath.Growth(p, l.AnchorCurrency, start, end, l.AnchorCurveId, 0) - 1) / year);
            foreach (bool reverse in l.IncludeReverse ? new[] { false, true } : new[] { false })
            {
                // For ladder "L1" at i = 3 this builds "L1_P003_P004_PAY"; the ladder ID followed
                // by "_P" is the prefix Refresh uses to find generated items.
                string id = $"{l.Id}_P{i:D3}_P{i + 1:D3}_{(reverse ? "RECEIVE" : "PAY")}";
                // Minimum notional and upfront per 100 are fixed at zero; the cap, fee and upfront
                // mode come from the ladder.
                swaps.Add(new SwapSpec(id, l.Enabled, l.Type, l.AnchorCurrency, 0, l.MaximumNotional, "PROJECTED", l.UpfrontMode, 0, l.FeeBp,
                    $"{l.Description} Period {i} to {i + 1}. {(reverse ? "Receive" : "Pay")} anchor leg.", l.ExcelRow));
                // The local builder captures id, start, end and indexBase for the current period.
                // It fixes frequency 1 and ACT/365F, and uses one curve for projection and
                // discount. FLOAT legs get currency + "_TERM" as their index. Principal is
                // exchanged at both ends only for cross-currency ladders.
                SwapLegSpec leg(string leg, string direction, string currency, double ratio, string type, string curve, double rate,
                    double spread, bool inflation) => new(id, leg, direction, currency, ratio, type, start, end, 1, "ACT/365F", rate,
                    type == "FLOAT" ? currency + "_TERM" : "", curve, curve, spread, null, null, null, inflation ? l.InflationCurveId : "",
                    inflation ? indexBase : 0, l.IndexLagMonths, l.Type == "CROSS_CURRENCY", l.Type == "CROSS_CURRENCY", 0, l.ExcelRow);
                // Anchor legs are FIXED_ZC for inflation, FIXED for fixed/float and FLOAT for
                // cross-currency; the anchor direction flips on the reverse contract.
                legs.Add(leg("ANCHOR", reverse ? "RECEIVE" : "PAY", l.AnchorCurrency, 1,
                    l.Type == "INFLATION" ? "FIXED_ZC" : l.Type == "FIXED_FLOAT" ? "FIXED" : "FLOAT",
                    l.AnchorCurveId, rate, l.AnchorSpreadBp, false));
                // The notional ratio is FxFor(anchor) / FxFor(other), which is 1 for
                // single-currency ladders. Values of 1.0 and 0.8 would give 1.25.
                legs.Add(leg("OTHER", reverse ? "PAY" : "RECEIVE", l.OtherCurrency, p.FxFor(l.AnchorCurrency) / p.FxFor(l.OtherCurrency),
                    l.Type == "INFLATION" ? "INFLATION_ZC" : "FLOAT", l.Type == "INFLATION" ? l.AnchorCurveId : l.OtherCurveId, 0,
                    l.OtherSpreadBp, l.Type == "INFLATION"));
            }
        }

        return (swaps, legs);
    }

    /// <summary>
    /// Earlier ladder output is removed from all four collections before regenerating, so a
    /// disabled ladder's old contracts disappear and are not rebuilt. Generate exceptions are not
    /// caught here, which is why GenerateCopy validates first.
    /// </summary>
    public static void Refresh(XLWorkbook wb, PortfolioInput p, Action<string>? log = null)
    {
        // Any swap whose ID starts with a ladder ID plus "_P" counts as generated, whatever its
        // origin; all other swaps are kept and rewritten.
        string[] prefix = p.SwapLadders.Select(l => l.Id + "_P").ToArray();
        p.Swaps.RemoveAll(s => prefix.Any(x => s.Id.StartsWith(x, StringComparison.OrdinalIgnoreCase)));
        p.SwapLegs.RemoveAll(l => prefix.Any(x => l.SwapId.StartsWith(x, StringComparison.OrdinalIgnoreCase)));
        p.SwapMatrixFlows.RemoveAll(f => prefix.Any(x => f.SwapId.StartsWith(x, StringComparison.OrdinalIgnoreCase)));
        p.SwapMatrixLegs.RemoveWhere(k => prefix.Any(x => k.StartsWith(x, StringComparison.OrdinalIgnoreCase)));
        foreach (var l in p.SwapLadders.Where(l => l.Enabled))
        {
            var (swaps, legs) = Generate(p, l);
            p.Swaps.AddRange(swaps); p.SwapLegs.AddRange(legs);
        }
        // The value order in each row array must match the heading order, since Write places
        // values by position.
        Write(wb, "Swaps", ["SWAP_ID","ENABLED","SWAP_TYPE","NOTIONAL_CRNCY","MIN_NOTIONAL","MAX_NOTIONAL","CASHFLOW_SOURCE","UPFRONT_MODE",
            "UPFRONT_PER_100","FEE_BP","DESCRIPTION"], p.Swaps.Select(s => new object[] { s.Id, s.Enabled, s.Type, s.NotionalCurrency,
            s.MinimumNotional, s.MaximumNotional, s.CashflowSource, s.UpfrontMode, s.UpfrontPer100, s.FeeBp, s.Description  }));
        Write(wb, "SwapLegs", ["SWAP_ID","LEG_ID","DIRECTION","CRNCY","NOTIONAL_RATIO","LEG_TYPE","START_DATE","END_DATE","CPN_FREQ","DAY_COUNT",
            "FIXED_RATE","FLOAT_INDEX","PROJECTION_CURVE_ID","DISCOUNT_CURVE_ID","SPREAD_BP","CURRENT_FIXING","FLOOR_RATE","CAP_RATE",
            "INFLATION_CURVE_ID","BASE_INDEX","INDEX_LAG_MONTHS","EXCHANGE_INITIAL","EXCHANGE_FINAL","PRINCIPAL_FLOOR" ], p.SwapLegs.Select(l => new object[] { l.SwapId, l.LegId, l.Direction,
            l.Currency, l.NotionalRatio, l.LegType, l.StartDate, l.EndDate, l.Frequency, l.DayCount, l.FixedRate,l.FloatIndex, l.ProjectionCurveId, l.DiscountCurveId,
            l.SpreadBp, l.CurrentFixing, l.FloorRate,l.CapRate,l.InflationCurveId,l.BaseIndex,l.IndexLagMonths,l.ExchangeInitial,l.ExchangeFinal,l.PrincipalFloor }));
        MarketDataStyle.Mark(wb, "SwapLegs");
        DerivativeWorkbook.RefreshMatrix(wb, p, p.Calendar, true, log);
        log?.Invoke($"Swap ladders refreshed: {p.Swaps.Count} contracts, {p.SwapLegs.Count} paired legs. Unmanaged contracts retained.");
    }

    /// <summary>
    /// Output must be a new file distinct from the input. Saving goes to a temporary file in the
    /// output folder, which is then moved, so outputPath never holds a half-written workbook.
    /// </summary>
    public static void GenerateCopy(string inputPath, string outputPath, Action<string>? log = null)
    {
        if (File.Exists(outputPath) || Path.GetFullPath(inputPath).Equals(Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a new output filename.");
        var read = WorkbookReader.Read(inputPath, null, true);
        if (read.Input is not { } p) throw new InvalidDataException(string.Join(" ", read.Issues.Select(i => i.Message)));
        // Only ERROR issues stop the copy; other severities pass through.
        var invalid = Validate(p); if (invalid.Any(i => i.Severity == "ERROR")) throw new InvalidDataException(string.Join(" ", invalid.Select(i => i.Message)));
        using var source = WorkbookDates.OpenCompatible(inputPath); using var wb = new XLWorkbook(source);
        // The calendar is written before Refresh because the matrix refresh and generated legs use
        // p.Calendar.
        CalendarWorkbook.Write(wb, p, p.Calendar); Refresh(wb, p, log);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, Guid.NewGuid().ToString("N") + ".xlsx");
        // File.Move without overwrite throws if outputPath appeared after the first check; the
        // finally block then deletes the temporary file.
        try { wb.SaveAs(temp); MarketDataStyle.Register(temp); File.Move(temp, outputPath); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Each target sheet is fully replaced. The title goes in row 2, a note in row 4, headings in
    /// row 6 and data from row 7. Tables are removed before clearing.
    /// </summary>
    private static void Write(XLWorkbook wb, string name, string[] headings, IEnumerable<object?[]> rows)
    {
        var ws = wb.Worksheets.TryGetWorksheet(name, out var found) ? found : wb.Worksheets.Add(name);
        foreach (var table in ws.Tables.ToArray()) ws.Tables.Remove(table.Name);
        ws.Clear(XLClearOptions.All); ws.Cell(2, 1).Value = name;
        ws.Cell(4, 1).Value = "Ladder contracts are generated from SwapLadders. Edit that tab and use Refresh swap ladders to save a new copy. Manual contracts with other IDs are retained.";
        for (int c = 0; c < headings.Length; c++) ws.Cell(6, c + 1).Value = headings[c];
        int row = 7;
        foreach (var values in rows)
        {
            for (int c = 0; c < values.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                // Dates, doubles, ints and bools keep their cell types. A null becomes an empty
                // string, and anything else is written as text.
                if (values[c] is DateTime d) { cell.Value = d; cell.Style.DateFormat.Format = "yyyy-mm-dd"; }
                else if (values[c] is double n) cell.Value = n;
                else if (values[c] is int i) cell.Value = i;
                else if (values[c] is bool b) cell.Value = b;
                else cell.Value = values[c]?.ToString() ?? "";
            }
            row++;
        }
        // Freezing six rows and two columns keeps the headings and the ID columns visible while
        // scrolling.
        ws.ShowGridLines = false; ws.SheetView.FreezeRows(6); ws.SheetView.FreezeColumns(2); ws.Columns(1, headings.Length).Width = 20;
        ws.Range(6, 1, 6, headings.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#18324D");
        ws.Range(6, 1, 6, headings.Length).Style.Font.FontColor = XLColor.White; ws.Row(6).Height = 40;
        ws.Range(6, 1, 6, headings.Length).Style.Alignment.WrapText = true;
    }
}
public static class WorkbookDates
{
    /// <summary>
    /// Accepts exact yyyy-MM-dd, or an ISO timestamp starting with a date and "T". A timestamp
    /// keeps the date as written in its own offset, not converted to local time.
    /// </summary>
    public static DateTime Parse(string text, string location)
    {
        text = text.Trim();
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d.Date;
        // The regex gate stops DateTimeOffset.TryParse from accepting looser forms, such as slash
        // dates, that the message does not allow.
        if (Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T", RegexOptions.CultureInvariant) &&
            DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var offset)) return offset.Date;
        throw new InvalidDataException($"Invalid date '{text}' at {location}. Use an Excel date, yyyy-MM-dd or an ISO timestamp.");
    }

    /// <summary>
    /// Native date cells win, numbers are read as OLE Automation serials, and anything else goes
    /// through Parse as text. The time of day is always dropped.
    /// </summary>
    public static DateTime Read(IXLCell cell, string location)
    {
        var v = cell.Value;
        if (v.IsDateTime) return v.GetDateTime().Date;
        if (v.IsNumber) return DateTime.FromOADate(v.GetNumber()).Date;
        return Parse(cell.GetString(), location);
    }

    /// <summary>
    /// Copies the workbook zip into memory, rewriting worksheet cells typed "d" as text in
    /// yyyy-MM-dd form. All other entries are copied unchanged. The caller owns and must dispose
    /// the returned stream.
    /// </summary>
    internal static MemoryStream OpenCompatible(string path)
    {
        var memory = new MemoryStream();
        using (var source = File.OpenRead(path)) using (var zin = new ZipArchive(source, ZipArchiveMode.Read))
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            try
            {
                // The archive is opened with leaveOpen true, so disposing it at the end of the
                // loop writes the zip directory without closing memory. Rewinding afterwards lets
                // XLWorkbook read from the start.
                using (var zout = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var entry in zin.Entries)
                {
                    var copy = zout.CreateEntry(entry.FullName, CompressionLevel.Fastest);
                    using var inStream = entry.Open();
                    using var outStream = copy.Open();
                    // Only XML parts under xl/worksheets/ are parsed; shared strings, styles and
                    // other parts pass through byte for byte.
                    if (!entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) ||
                        !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        inStream.CopyTo(outStream); continue;
                    }
                    var doc = XDocument.Load(inStream);
                    foreach (var cell in doc.Descendants(ns + "c").Where(c => (string?)c.Attribute("t") == "d"))
                    {
                        var value = cell.Element(ns + "v"); if (value is null) continue;
                        // A bad date throws with a location such as "xl/worksheets/sheet1.xml!B7".
                        // The catch below then disposes the half-built stream.
                        value.Value = Parse(value.Value, entry.FullName + "!" + cell.Attribute("r")?.Value)
                            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        // Marked as a string, the cell reaches WorkbookDates.Read as text and is
                        // parsed again there by Parse.
                        cell.SetAttributeValue("t", "str");
                    }
                    // DisableFormatting saves without adding indentation, so cell text and layout
                    // whitespace stay as written.
                    doc.Save(outStream, System.Xml.Linq.SaveOptions.DisableFormatting);
                }
            memory.Position = 0; return memory;
            }
            catch { memory.Dispose(); throw; }
        }
    }
}
