/*
 * Loads an optimisation input workbook into a PortfolioInput and reports problems as Issue records
 * instead of letting exceptions escape. Read is the only public entry point. It hashes the file,
 * then reads Settings, Bonds with their custom fields, curves, FX, scenarios, liabilities,
 * overrides and constraints, and finally ReadPlanning, which reads the calendar, cashflow
 * matrices, planning curves, derivatives and sector inputs. Most sheets put headings on row 6 and
 * data from row 7, and Rows turns them into CellRow accessors keyed by heading. Several sheets
 * accept a row table, a two-row DATE/value block layout or a wide curve layout, and later readers
 * look up data filled in by earlier ones, so call order matters.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

public static class WorkbookReader
{
    /// <summary>
    /// A BondFields FIELD_NAME containing any of these characters is rejected by ReadCustomFields.
    /// </summary>
    static readonly SearchValues<char> s_myChars = SearchValues.Create("[];|=><");
    /// <summary>
    /// Used when CellRow.S formats numbers and when the AsOfDate setting is stored, so the text
    /// does not depend on the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Metadata headings passed to Points for the block layouts; every other heading of a block,
    /// including blank ones renamed by Rows, is treated as a dated pillar.
    /// </summary>
    static readonly string[] CurveKeyColumns = ["CURVE_ID", "CRNCY", "ROW_TYPE", "AS_OF_DATE"];
    static readonly string[] ScheduleKeyColumns = ["SCHEDULE_ID", "CRNCY", "ROW_TYPE", "DESCRIPTION"];
    static readonly string[] LotSeriesKeyColumns = ["LOT_ID", "SERIES", "ROW_TYPE", "DESCRIPTION"];

    /// <summary>
    /// Reads the optional derivative sheets, skipping each one that is absent. SwapLegs must be
    /// loaded before ReadSwapMatrix, which checks each matrix row against them, and ApplyBondTerms
    /// runs once all these sheets are read.
    /// </summary>
    private static void ReadDerivatives(XLWorkbook wb, PortfolioInput p)
    {
        foreach (var r in OptionalRows(wb, "BondTerms")) p.BondTerms.Add(new(r.S("LOT_ID"), r.S("RATE_TYPE").ToUpperInvariant(), r.N("FIXED_RATE"), r.S("DAY_COUNT").ToUpperInvariant(), r.S("FLOAT_INDEX"), r.S("PROJECTION_CURVE_ID"), r.N("FLOAT_SPREAD_BP"), r.OptionalN("CURRENT_FIXING"), r.OptionalN("FLOOR_RATE"), r.OptionalN("CAP_RATE"), r.B("INFLATION_LINKED"), r.S("INFLATION_CURVE_ID"), r.N("BASE_INDEX"), r.Int("INDEX_LAG_MONTHS"), r.N("PRINCIPAL_FLOOR"), r.Row));
        // InflationCurves is read in the wide layout when ReadWideCurves recognises it. Otherwise,
        // if the sheet exists, it is read as DATE/INDEX_LEVEL block pairs whose CURVE_ID and CRNCY
        // must agree on both rows.
        if (!ReadWideCurves(wb, p, "InflationCurves") && wb.Worksheets.TryGetWorksheet("InflationCurves", out _)) foreach (var (d, v) in Pairs(wb, "InflationCurves", "INDEX_LEVEL"))
        { Match(d, v, "CURVE_ID", "CRNCY"); foreach (var (_, date, index) in Points(d, v, "CURVE_ID", "CRNCY", "ROW_TYPE", "DESCRIPTION")) p.InflationCurves.Add(new(d.S("CURVE_ID"), d.S("CRNCY").ToUpperInvariant(), date, index)); }
        foreach (var r in OptionalRows(wb, "Swaps")) p.Swaps.Add(new(r.S("SWAP_ID"), r.B("ENABLED"), r.S("SWAP_TYPE").ToUpperInvariant(), r.S("NOTIONAL_CRNCY").ToUpperInvariant(), r.N("MIN_NOTIONAL"), r.N("MAX_NOTIONAL"), r.S("CASHFLOW_SOURCE").ToUpperInvariant(), r.S("UPFRONT_MODE").ToUpperInvariant(), r.N("UPFRONT_PER_100"), r.N("FEE_BP"), r.S("DESCRIPTION"), r.Row));
        foreach (var r in OptionalRows(wb, "SwapLegs")) p.SwapLegs.Add(new(r.S("SWAP_ID"), r.S("LEG_ID"), r.S("DIRECTION").ToUpperInvariant(), r.S("CRNCY").ToUpperInvariant(), r.N("NOTIONAL_RATIO"), r.S("LEG_TYPE").ToUpperInvariant(), r.D("START_DATE"), r.D("END_DATE"), r.Int("CPN_FREQ"), r.S("DAY_COUNT").ToUpperInvariant(), r.N("FIXED_RATE"), r.S("FLOAT_INDEX"), r.S("PROJECTION_CURVE_ID"), r.S("DISCOUNT_CURVE_ID"), r.N("SPREAD_BP"), r.OptionalN("CURRENT_FIXING"), r.OptionalN("FLOOR_RATE"), r.OptionalN("CAP_RATE"), r.S("INFLATION_CURVE_ID"), r.N("BASE_INDEX"), r.Int("INDEX_LAG_MONTHS"), r.B("EXCHANGE_INITIAL"), r.B("EXCHANGE_FINAL"), r.N("PRINCIPAL_FLOOR"), r.Row));
        ReadSwapMatrix(wb, p);
        foreach (var r in OptionalRows(wb, "SwapLadders")) p.SwapLadders.Add(new(r.S("LADDER_ID"), r.B("ENABLED"), r.S("SWAP_TYPE").ToUpperInvariant(), r.Int("FIRST_PERIOD"), r.Int("LAST_PERIOD"), r.B("INCLUDE_REVERSE"), r.S("ANCHOR_CRNCY").ToUpperInvariant(), r.S("OTHER_CRNCY").ToUpperInvariant(), r.S("ANCHOR_CURVE_ID"), r.S("OTHER_CURVE_ID"), r.S("INFLATION_CURVE_ID"), r.Int("INDEX_LAG_MONTHS"), r.OptionalN("FIXED_RATE"), r.N("ANCHOR_SPREAD_BP"), r.N("OTHER_SPREAD_BP"), r.N("MAX_NOTIONAL"), r.N("FEE_BP"), r.S("UPFRONT_MODE").ToUpperInvariant(), r.S("DESCRIPTION"), r.Row));
        DerivativeAnalytics.ApplyBondTerms(p);
    }
    /// <summary>
    /// Reads the per-leg swap cashflow matrix: fixed headings in A6:D6, the as-of flow in column D,
    /// then one date column per Calendar period in Calendar order.
    /// </summary>
    private static void ReadSwapMatrix(XLWorkbook wb, PortfolioInput p)
    {
        if (!wb.Worksheets.TryGetWorksheet("SwapCashflowMatrix", out var ws)) return;
        string[] leading = ["SWAP_ID", "LEG_ID", "CRNCY", "ASOF_PER_100"];
        // Headings are trimmed and compared case-insensitively, and the first mismatch stops the
        // read.
        for (int c = 1; c <= leading.Length; c++) if (!ws.Cell(6,c).GetString().Trim().Equals(leading[c-1],StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SwapCashflowMatrix row 6 starts with "+string.Join(", ", leading) + ".");
        var dates=new List<(int Column,DateTime Date)>();
        // Only columns with a date heading are collected, and only these are read for each row.
        for (int c=5;c<=(ws.LastColumnUsed()?.ColumnNumber()??4);c++) if(!ws.Cell(6,c).IsEmpty()) dates.Add((c,CellDate(ws.Cell(6,c))));
        // The comparison is exact and ordered. With a three-period Calendar, exactly three dated
        // columns equal to its three END_DATEs are required, so the Calendar must already be
        // built.
        if(!dates.Select(c=>c.Date).SequenceEqual(p.Calendar.Select(c=>c.EndDate))) throw new InvalidDataException("SwapCashflowMatrix date columns must match Calendar END_DATE in order.");
        for (int r=7;r<=(ws.LastRowUsed()?.RowNumber()??6);r++)
        {
            // Rows with a blank SWAP_ID are skipped.
            string id=ws.Cell(r,1).GetString().Trim(); if(id=="")continue; string leg=ws.Cell(r,2).GetString().Trim(); string crncy=ws.Cell(r,3).GetString().Trim().ToUpperInvariant();
            // Each swap/leg pair may appear once; Add returning false marks a repeat.
            if(!p.SwapMatrixLegs.Add(id+"::"+leg)) throw new InvalidDataException($"SwapCashflowMatrix row {r}: duplicate swap/leg.");
            // SingleOrDefault throws if more than one SwapLegs entry matches. The currency test is
            // exact, which works because both sides were upper-cased on read.
            var spec=p.SwapLegs.SingleOrDefault(l=>l.SwapId.Equals(id,StringComparison.OrdinalIgnoreCase)&&l.LegId.Equals(leg,StringComparison.OrdinalIgnoreCase)); if(spec==null||spec.Currency!=crncy)throw new InvalidDataException($"SwapCashflowMatrix row {r}: unknown leg or currency differs from SwapLegs.");
            // Column D is prepended with the as-of date, so each row yields one flow at the as-of
            // date plus one per calendar date. A blank cell gives 0, while text or a non-finite
            // number fails.
            foreach(var (col,date) in dates.Prepend((4,p.AsOf))) { var cell=ws.Cell(r,col); double v=0; if(!cell.IsEmpty() && (!cell.TryGetValue(out v)||!double.IsFinite(v))) throw new InvalidDataException($"SwapCashflowMatrix!{cell.Address}: enter signed finite local cash per 100 anchor nominal, or blank for zero."); p.SwapMatrixFlows.Add(new(id,leg,crncy,date,v,r)); }
        }
    }

    /// <summary>
    /// The sheet's existence is checked here because Rows throws on a missing sheet; an absent
    /// optional sheet yields no rows.
    /// </summary>
    private static IEnumerable<CellRow> OptionalRows(XLWorkbook wb, string name)=> wb.Worksheets.TryGetWorksheet(name,out _)? Rows(wb,name) : [];

    /// <summary>
    /// Runs after the base inputs because the bond matrices look up Bonds and every matrix needs
    /// the Calendar built first.
    /// </summary>
    private static void ReadPlanning(XLWorkbook wb, PortfolioInput p)
    {
        // The one-row-per-period Calendar is read only when ReadCalendarVector finds no
        // date-vector layout.
        if (!ReadCalendarVector(wb, p)) foreach (var r in OptionalRows(wb, "Calendar")) p.Calendar.Add(new(r.Int("PERIOD_ID"), r.D("START_DATE"), r.D("END_DATE"), r.S("LABEL")));
        // With no Calendar rows and planning enabled, a calendar is generated from the as-of date
        // and horizon, at CalendarFrequency, which defaults to ANNUAL.
        if (p.Calendar.Count == 0 && p.PlanningEnabled) p.Calendar = PlanningMath.GenerateCalendar(p.AsOf, p.Months, p.OptionalS("CalendarFrequency", "ANNUAL"));
        // Each series keeps its own lot set, so a lot may appear once in each matrix sheet but not
        // twice in one.
        ReadBondMatrix(wb, p, "CouponMatrix", "COUPON", p.CouponMatrixLots);
        ReadBondMatrix(wb, p, "PrincipalMatrix", "PRINCIPAL", p.PrincipalMatrixLots);
        ReadBondMatrix(wb, p, "TotalCashflowMatrix", "TOTAL", p.TotalMatrixLots);
        // FinanceCurves falls back to DATE/VALUE block pairs when the wide layout is not
        // recognised.
        if (!ReadWideCurves(wb, p, "FinanceCurves") && wb.Worksheets.TryGetWorksheet("FinanceCurves", out _)) foreach (var (d, v) in Pairs(wb, "FinanceCurves", "VALUE"))
        {
            Match(d, v, "CURVE_ID", "CRNCY", "QUOTE_TYPE");
            string id = d.S("CURVE_ID"), ccy = d.S("CRNCY").ToUpperInvariant(), quote = d.S("QUOTE_TYPE").ToUpperInvariant();
            var foundation = d.D("AS_OF_DATE");
            // Both rows must carry the as-of date, so every pillar's tenor is measured from the
            // same origin.
            if (foundation != p.AsOf || v.D("AS_OF_DATE") != foundation) throw new InvalidDataException("FinanceCurves AS_OF_DATE must equal AsOfDate on both rows.");
            // ToList makes Points finish first, so its errors, including a block with no dated
            // data, surface before any point is converted.
            var points = Points(d, v,"CURVE_ID", "CRNCY", "QUOTE_TYPE", "ROW_TYPE", "AS_OF_DATE").ToList();
            // PAR_ANNUAL bootstrap state: annuity sums year fraction times discount factor over
            // earlier anniversaries, annuityStart is the previous anniversary, and anniversary is
            // the next expected year.
            double annuity = 0; var annuityStart = foundation; int anniversary = 1;
            foreach (var (_, date, value) in points)
            {
                // Tenor in years on an Actual/365 basis, so an anniversary spanning a leap day
                // gives 366/365, about 1.0027.
                double t = (date - foundation).TotalDays / 365.0;
                if (t < 0) throw new InvalidDataException("FinanceCurves dates cannot precede AsOfDate.");
                double zero;
                if (quote == "ZERO_CC") zero = value;
                else
                {
                    double df;
                    if (quote == "DF") df = value;
                    else if (quote == "PAR_ANNUAL")
                    {
                        // Pillars must fall on successive anniversaries starting at year 1, which
                        // also rules out a time-zero point for this quote type.
                        if (date != foundation.AddYears(anniversary++)) throw new InvalidDataException("PAR_ANNUAL requires every annual anniversary, starting at year 1. Supply ZERO_CC or DF for other conventions.");
                        // Solves the par condition value·(annuity + year·df) + df = 1 for df. A 5%
                        // par rate at year 1 gives 1/1.05 ≈ 0.95238. A 5% par rate at year 2 then
                        // gives (1 − 0.05·0.95238)/1.05 ≈ 0.90703, a zero rate of about 4.88%.
                        double year = (date - annuityStart).TotalDays / 365.0; df = (1 - value * annuity) / (1 + value * year); annuity += year * df; annuityStart = date;
                    }
                    else throw new InvalidDataException("QUOTE_TYPE is ZERO_CC, DF or PAR_ANNUAL.");
                    // A time-zero discount factor must equal 1 within 1e-10, because its zero rate
                    // is set to 0 rather than computed by dividing by t = 0.
                    if (!double.IsFinite(df) || df <= 0 || (t == 0 && Math.Abs(df - 1) > 1e-10)) throw new InvalidDataException("Discount factors must be positive; the time-zero DF is 1.");
                    // Continuously compounded zero rate; for example, df 0.95 at t = 1 gives −ln
                    // 0.95 ≈ 5.13%.
                    zero = t == 0 ? 0 : -Math.Log(df) / t;
                }
                p.FinanceCurves.Add(new(id, ccy, t, zero, foundation));
            }
        }
        // FX forecasts in the block layout are DATE/FORECAST pairs, with CRNCY matched on both
        // rows and PATH_ID excluded from the pillar columns.
        if (!ReadWideCurves(wb, p, "FXCurves") && wb.Worksheets.TryGetWorksheet("FXCurves", out _)) foreach (var (d, v) in Pairs(wb, "FXCurves", "FORECAST"))
        { Match(d, v, "CRNCY"); foreach (var (_, date, value) in Points(d, v, "CRNCY", "PATH_ID", "ROW_TYPE", "DESCRIPTION")) p.FxCurves.Add(new(d.S("CRNCY").ToUpperInvariant(), date, value)); }
        // A missing or blank OPENING_CASH counts as zero.
        foreach (var r in OptionalRows(wb, "CashAccounts")) p.CashAccounts.Add(new(r.S("CRNCY").ToUpperInvariant(), r.S("CARRY_CURVE_ID"), r.N("CARRY_MARGIN_BP"), r.N("MINIMUM_CASH"), r.OptionalN("OPENING_CASH") ?? 0));
        // Both rule sheets share one column set and one list. The source sheet sets the kind:
        // TRANSFER for SwapRules and REINVESTMENT otherwise.
        foreach (var sheet in new[] { "ReinvestmentRules", "SwapRules" }) foreach (var r in OptionalRows(wb, sheet)) p.FutureRules.Add(new(r.S("RULE_ID"), sheet=="SwapRules"?"TRANSFER":"REINVESTMENT", r.B("ENABLED"), r.S("CRNCY").ToUpperInvariant(), r.S("CURVE_ID"), r.S("PAIR_MODE").ToUpperInvariant(), r.S("TENOR_PERIODS"), r.Int("FIRST_PERIOD"), r.Int("LAST_PERIOD"), r.B("INCLUDE_ASOF"), r.S("DIRECTION").ToUpperInvariant(), r.N("MARGIN_BP"), r.N("SPREAD_BP"), r.N("MAX_NOTIONAL"), r.N("MAX_TOTAL_NOTIONAL"), r.N("FEE_BP"), r.Row));
        foreach (var r in OptionalRows(wb, "FXHedges")) p.FxHedges.Add(new(r.S("HEDGE_ID"), r.B("ENABLED"), r.D("SETTLEMENT_DATE"), r.S("FROM_CRNCY").ToUpperInvariant(), r.S("TO_CRNCY").ToUpperInvariant(), r.N("TO_PER_FROM"), r.N("MIN_NOTIONAL"), r.N("MAX_NOTIONAL"), r.N("FEE_BP"), r.Row));
        foreach (var r in OptionalRows(wb, "DeficitFloors")) p.BoundSchedules.Add(new(r.S("SCHEDULE_ID"), r.D("DATE"), r.OptionalN("LOWER"), r.OptionalN("UPPER")));
        foreach (var r in OptionalRows(wb, "CoefficientDefinitions")) p.CoefficientDefinitions.Add(new(r.S("MEASURE").ToUpperInvariant(), r.S("UNITS").ToUpperInvariant(), r.S("DESCRIPTION")));
        // Coefficients is a wide table where every heading except LOT_ID names a measure, and each
        // non-blank cell adds one coefficient for that lot and measure.
        foreach (var r in OptionalRows(wb, "Coefficients"))
            foreach (var measure in r.Fields.Where(f => !f.Equals("LOT_ID", StringComparison.OrdinalIgnoreCase)))
                if (!r.Empty(measure)) p.Coefficients.Add(new(measure, r.S("LOT_ID"), r.N(measure)));
        foreach (var r in OptionalRows(wb, "CreditCostTables")) p.CreditCostTables.Add(new(r.S("TABLE_ID").ToUpperInvariant(), r.Int("TENOR_YEAR"), r.N("ANNUAL_COST"), r.OptionalS("DESCRIPTION", ""), r.Row));
        // Derivatives are read after the Calendar is built, since ReadSwapMatrix compares its date
        // columns with it.
        ReadDerivatives(wb, p);
        ReadSectorInputs(wb, p);
    }

    /// <summary>
    /// Reads a heading cell as a date through WorkbookDates.Read, passing the cell address as its
    /// location label.
    /// </summary>
    private static DateTime CellDate(IXLCell cell) => WorkbookDates.Read(cell, $"{cell.Address}");
    /// <summary>
    /// Reads one per-lot matrix sheet of amounts per 100 nominal into MatrixFlows tagged with
    /// series, and skips the sheet if it is absent. The lots set collects the lot IDs seen for that
    /// series.
    /// </summary>
    private static void ReadBondMatrix(XLWorkbook wb, PortfolioInput p, string name, string series, HashSet<string> lots)
    {
        if (!wb.Worksheets.TryGetWorksheet(name, out var ws)) return;
        // These two headings are not trimmed here, though case is ignored.
        if (!ws.Cell(6, 1).GetString().Equals("LOT_ID", StringComparison.OrdinalIgnoreCase) || !ws.Cell(6, 2).GetString().Equals("CRNCY", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{name}: A6 is LOT_ID, B6 is CRNCY; C6 onwards contain actual period-end dates.");
        int lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 2; var dates = new List<(int Column, DateTime Date)>();
        for (int c = 3; c <= lastColumn; c++)
        {
            // A blank date heading is allowed only if nothing is filled in that column from row 7
            // down.
            if (ws.Cell(6, c).IsEmpty()) { if (ws.Column(c).CellsUsed().Any(cell => cell.Address.RowNumber >= 7)) throw new InvalidDataException($"{name} column {c}: cashflows require a date header."); continue; }
            var date = CellDate(ws.Cell(6, c));
            // Each date must be an existing Calendar END_DATE but need not cover all of them, so a
            // period with no column gets no flow from this sheet.
            if (!p.Calendar.Any(x => x.EndDate == date)) throw new InvalidDataException($"{name} {ws.Cell(6, c).Address}: date must match a Calendar END_DATE.");
            // Dates must strictly increase from left to right, so 2025-06-30 followed by
            // 2025-06-30 or by an earlier date fails.
            if (dates.Count > 0 && date <= dates[^1].Date) throw new InvalidDataException($"{name}: date columns must increase without duplicates.");
            dates.Add((c, date));
        }
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 6;
        for (int r = 7; r <= lastRow; r++)
        {
            // A row with a blank LOT_ID is skipped only if the whole row is empty.
            string lot = ws.Cell(r, 1).GetString().Trim(); if (lot == "") { if (ws.Row(r).CellsUsed().Any()) throw new InvalidDataException($"{name} row {r}: LOT_ID is required."); continue; }
            if (!lots.Add(lot)) throw new InvalidDataException($"{name} row {r}: duplicate LOT_ID {lot}.");
            // The lookup ignores case, and the lot must already be in p.Bonds, so a Bonds row that
            // failed to read counts as an unknown lot here.
            var bond = p.Bonds.FirstOrDefault(b => b.Id.Equals(lot, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException($"{name} row {r}: unknown lot {lot}.");
            // The matrix currency must equal the bond's CRNCY, ignoring case.
            if (!ws.Cell(r, 2).GetString().Trim().Equals(bond.T("CRNCY"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{name} row {r}: CRNCY must match Bonds.");
            foreach (var (column, date) in dates)
            {
                var cell = ws.Cell(r, column);
                double value = 0;
                if (!cell.IsEmpty() && (!cell.TryGetValue(out value) || !double.IsFinite(value))) throw new InvalidDataException($"{name}!{cell.Address}: enter a finite amount per 100 nominal, or blank for zero.");
                // One flow is added for each lot and dated column, with 0 for blanks, so every
                // matrix lot has an entry for every dated column.
                p.MatrixFlows.Add(new(lot, date, series, value, r));
            }
        }
    }
    /// <summary>
    /// Recognises the date-vector Calendar layout by the exact text ASOF_DATE in A6. It returns
    /// false so that the row layout can be read instead.
    /// </summary>
    private static bool ReadCalendarVector(XLWorkbook wb, PortfolioInput p)
    {
        if (!wb.Worksheets.TryGetWorksheet("Calendar", out var ws) || ws.Cell(6, 1).GetString().Trim() != "ASOF_DATE") return false;
        if (CellDate(ws.Cell(6, 2)) != p.AsOf) throw new InvalidDataException("Calendar B6 must link to Settings AsOfDate.");
        // start holds the previous period end, beginning at the as-of date, and gap records that a
        // blank heading has been seen.
        var start = p.AsOf; bool gap = false;
        for (int c = 3; c <= (ws.LastColumnUsed()?.ColumnNumber() ?? 2); c++)
        {
            // Blank columns after the last date end the scan without error, so only internal gaps
            // are rejected.
            if (ws.Cell(6, c).IsEmpty()) { gap = true; continue; }
            if (gap) throw new InvalidDataException("Calendar row 6 must be a contiguous date vector; remove internal blank columns.");
            var date = CellDate(ws.Cell(6, c));
            if (date <= start) throw new InvalidDataException("Calendar vector dates must strictly increase.");
            // Periods are numbered from 1 and run from the day after the previous end up to this
            // date. An as-of date of 2024-12-31 and C6 = 2025-12-31 give period 1 from 2025-01-01
            // to 2025-12-31, labelled 2025-12-31.
            p.Calendar.Add(new(p.Calendar.Count + 1, start.AddDays(1), date, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            start = date;
        }
        return true;
    }
    /// <summary>
    /// Reads a curve sheet in the wide layout, one curve per row and one date per column,
    /// recognised by INTERPOLATION in E6. It returns false otherwise so the caller can try another
    /// layout. The sheet name decides how values are read and which list receives them.
    /// </summary>
    private static bool ReadWideCurves(XLWorkbook wb, PortfolioInput p, string name)
    {
        if (!wb.Worksheets.TryGetWorksheet(name, out var ws) || ws.Cell(6, 5).GetString().Trim() != "INTERPOLATION") return false;
        string[] heads = ["CURVE_ID", "CRNCY", "QUOTE_TYPE", "AS_OF_DATE", "INTERPOLATION", "EXTRAPOLATION"];
        // The heading check is exact and case-sensitive after trimming.
        for (int c = 1; c <= 6; c++) if (ws.Cell(6, c).GetString().Trim() != heads[c - 1]) throw new InvalidDataException(name + ": first six headings are " + string.Join(", ", heads) + ".");
        var dates = new List<(int Column, DateTime Date)>();
        for (int c = 7; c <= (ws.LastColumnUsed()?.ColumnNumber() ?? 6); c++)
        {
            if (ws.Cell(6, c).IsEmpty()) { if (ws.Column(c).CellsUsed().Any(cell => cell.Address.RowNumber >= 7)) throw new InvalidDataException($"{name} column {c} needs a date header."); continue; }
            // Date headings from column G must strictly increase.
            var d = CellDate(ws.Cell(6, c)); if (dates.Count > 0 && d <= dates[^1].Date) throw new InvalidDataException(name + ": date headings must strictly increase."); dates.Add((c, d));
        }
        for (int r = 7; r <= (ws.LastRowUsed()?.RowNumber() ?? 6); r++)
        {
            // A row with a blank CURVE_ID is skipped only if the whole row is empty.
            var id = ws.Cell(r, 1).GetString().Trim(); if (id == "") { if (ws.Row(r).CellsUsed().Any()) throw new InvalidDataException($"{name} row {r} needs CURVE_ID."); continue; }
            var ccy = ws.Cell(r, 2).GetString().Trim().ToUpperInvariant(); var quote = ws.Cell(r, 3).GetString().Trim().ToUpperInvariant(); var foundation = CellDate(ws.Cell(r, 4));
            if (foundation != p.AsOf) throw new InvalidDataException($"{name} row {r}: AS_OF_DATE must equal Settings AsOfDate.");
            // FX and inflation curves hold positive levels, so they use their own set of
            // interpolation methods and must use ERROR extrapolation; rate curves may also use
            // FLAT.
            bool positiveCurve = name == "FXCurves" || name == "InflationCurves";
            string inter = ws.Cell(r, 5).GetString().Trim().ToUpperInvariant(), exterp = ws.Cell(r, 6).GetString().Trim().ToUpperInvariant();
            if (!(positiveCurve ? CurveInterpolation.PositiveMethods : CurveInterpolation.RateMethods).Contains(inter) || exterp != "FLAT" && exterp != "ERROR" || positiveCurve && exterp != "ERROR") throw new InvalidDataException($"{name} row {r}: select a valid interpolation method. Rates allow FLAT or ERROR extrapolation; FX and inflation require ERROR.");
            // FX curves are keyed by currency with an FX_ prefix, and their CURVE_ID cell is not
            // used.
            string curveId = name == "FXCurves" ? "FX_" + ccy : id;
            // The ID is checked against every CurveOptions entry so far, so reusing a curve ID on
            // another wide-layout sheet also fails.
            if (p.CurveOptions.Any(o => o.CurveId.Equals(curveId, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Duplicate curve ID " + curveId + ".");
            p.CurveOptions.Add(new(curveId, inter, exterp));
            // Same PAR_ANNUAL bootstrap state as in ReadPlanning, reset for each row; count
            // tallies the filled pillars.
            double annuity = 0; var annuityStart = foundation; int anniversary = 1; int count = 0;
            foreach (var (c, date) in dates)
            {
                // Blank pillars are skipped, and the pillars after them keep their own column
                // dates.
                var cell = ws.Cell(r, c); if (cell.IsEmpty()) continue;
                if (!cell.TryGetValue(out double value) || !double.IsFinite(value)) throw new InvalidDataException($"{name}!{cell.Address}: enter a finite value or leave an unused pillar blank.");
                count++;
                if (name == "FXCurves") {
                    if (quote != "BASE_PER_UNIT") throw new InvalidDataException("FXCurves QUOTE_TYPE is BASE_PER_UNIT.");
                    // The as-of pillar only confirms the spot rate from FxFor within 1e-10 and is
                    // not stored, but it still counts toward the two-pillar minimum.
                    if (date == foundation) { if (Math.Abs(value - p.FxFor(ccy)) > 1e-10) throw new InvalidDataException("FX as-of pillar must equal the FX spot input."); }
                    else p.FxCurves.Add(new(ccy, date, value));
                    continue;
                }
                if (name == "InflationCurves")
                {
                    if (quote != "INDEX_LEVEL") throw new InvalidDataException("InflationCurves QUOTE_TYPE is INDEX_LEVEL.");
                    p.InflationCurves.Add(new(id, ccy, date, value)); continue;
                }
                // From here only rate curves are handled: tenor on Actual/365 and conversion to a
                // continuously compounded zero rate, as in the FinanceCurves block layout.
                double t = (date - foundation).TotalDays / 365.0;
                if (t < 0) throw new InvalidDataException("Interest rate pillars cannot precede AsOfDate.");
                double zero;
                if (quote == "ZERO_CC") zero = value;
                else
                {
                    double df;
                    if (quote == "DF") df = value;
                    else if (quote == "PAR_ANNUAL" && name == "FinanceCurves")
                    {
                        if (date != foundation.AddYears(anniversary++)) throw new InvalidDataException("PAR_ANNUAL requires each annual anniversary from year 1; leave other date columns blank.");
                        double year = (date - annuityStart).TotalDays / 365.0; df = (1 - value * annuity) / (1 + value * year); annuity += year * df; annuityStart = date;
                    }
                    else throw new InvalidDataException("Rate QUOTE_TYPE is ZERO_CC or DF; FinanceCurves also allows PAR_ANNUAL.");
                    // A DF quote at t = 0 must be 1 within 1e-10.
                    if (df <= 0 || !double.IsFinite(df) || (t == 0 && Math.Abs(df - 1) > 1e-10)) throw new InvalidDataException("DF must be positive; at time zero it must equal 1.");
                    zero = t == 0 ? 0 : -Math.Log(df) / t;
                }
                // Only Curves and FinanceCurves reach this point, because the FX and inflation
                // branches continue earlier.
                if (name == "Curves") p.Curves.Add(new(id, ccy, t, zero, foundation)); else p.FinanceCurves.Add(new(id, ccy, t, zero, foundation));
            }
            // A row with fewer than two filled pillars fails.
            if (count < 2) throw new InvalidDataException($"{name} row {r}: a curve needs at least two entered pillars.");
            // For DF quotes the time-zero point was stored with a zero rate of 0. It is replaced
            // by the rate of the first positive tenor with the same ID, which makes the short end
            // flat. For example, DF 1 at t = 0 and 0.95 at t = 1 give both points about 5.13%.
            if (!positiveCurve && quote == "DF") {
                var list = name == "Curves" ? p.Curves : p.FinanceCurves;
                var spot = list.FirstOrDefault(c => c.CurveId == id && c.TenorYears > 0);
                if (spot != null) for (int i = 0; i < list.Count; i++) if (list[i].CurveId == id && list[i].TenorYears == 0) list[i] = list[i] with { ZeroRate = spot.ZeroRate };
            }
        }
        return true;
    }

    /// <summary>
    /// Reads sector volatilities and risk limits, then the optional SectorCorrelation matrix, which
    /// has sector IDs down column A from row 7 and across row 6 from column B.
    /// </summary>
    private static void ReadSectorInputs(XLWorkbook wb,PortfolioInput p)
    {
        foreach(var r in OptionalRows(wb,"Sectors")) p.Sectors.Add(new(r.S("SECTOR_ID").ToUpperInvariant(),r.N("ANNUAL_VOLATILITY"),r.S("DESCRIPTION"),r.Row));
        foreach(var r in OptionalRows(wb,"SectorRiskLimits")) p.SectorRiskLimits.Add(new(r.S("LIMIT_ID"),r.B("ENABLED"),r.S("METRIC").ToUpperInvariant(),r.N("CONFIDENCE"),r.N("HORIZON_DAYS"),r.N("UPPER_BASE"),r.S("DESCRIPTION"),r.Row));
        if(!wb.Worksheets.TryGetWorksheet("SectorCorrelation",out var ws)) return;
        if(ws.Cell(6,1).GetString().Trim()!="SECTOR_ID") throw new InvalidDataException("SectorCorrelation A6 is SECTOR_ID, with sector IDs across row 6 and down column A.");
        for(int row=7;row<=(ws.LastRowUsed()?.RowNumber()??6);row++)
        {
            // Rows with a blank sector ID are skipped.
            string a=ws.Cell(row,1).GetString().Trim().ToUpperInvariant(); if(a=="")continue;
            for(int col=2;col<=(ws.LastColumnUsed()?.ColumnNumber()??1);col++)
            {
                string b=ws.Cell(6,col).GetString().Trim().ToUpperInvariant();
                // Every cell from column B to the last used column needs a sector heading and a
                // finite number, so a blank cell, even one meant as zero, fails. Each entered cell
                // adds one pair as written, and no symmetry is imposed here.
                if(b==""||ws.Cell(row,col).IsEmpty()||!ws.Cell(row,col).TryGetValue(out double rho)||!double.IsFinite(rho))
                    throw new InvalidDataException($"SectorCorrelation!{ws.Cell(row,col).Address}: enter a sector ID and a finite correlation, including zero explicitly.");
                p.SectorCorrelations.Add(new(a,b,rho));
            }
        }
    }
    /// <summary>
    /// Reads the workbook at path and, by default, validates it. A bad Bonds row adds an ERROR
    /// issue and reading continues, while any other exception ends the read with a null input and a
    /// Workbook issue. objectiveOverride replaces the Objective setting once reading is done.
    /// </summary>
    public static ReadResult Read(string path, string? objectiveOverride = null, bool validate = true)
    {
        var issues = new List<Issue>();
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Input workbook does not exist.", path);
            if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Select an .xlsx workbook.");
            var p = new PortfolioInput { SourcePath = Path.GetFullPath(path) };
            // SHA-256 of the raw file bytes as uppercase hex, identifying the exact file that was
            // read; the stream is closed before the workbook is opened.
            using (var hasher = File.OpenRead(path)) p.SourceHash = Convert.ToHexString(SHA256.HashData(hasher));
            using var compatible = WorkbookDates.OpenCompatible(path);
            using var wb = new XLWorkbook(compatible);
            // Duplicate keys are reported as issues rather than thrown, and the first value is
            // kept. AsOfDate is read as a date and stored as yyyy-MM-dd text.
            foreach (var r in Rows(wb, "Settings")) { string k = r.S("KEY"); if (p.Settings.ContainsKey(k)) issues.Add(new("ERROR", "Settings", r.Row, "KEY", $"Duplicate key {k}.")); else p.Settings[k] = k == "AsOfDate" ? r.D("VALUE").ToString("yyyy-MM-dd", Inv) : r.S("VALUE"); }
            // These three values are stored upper-cased, while other settings keep their case.
            foreach (var key in new[] { "BaseCurrency", "Objective", "RoundLots" }) if (p.Settings.TryGetValue(key, out var value)) p.Settings[key] = value.ToUpperInvariant();

            // Materialised once so ReadCustomFields can inspect headings and cell types before
            // bonds are built from the same rows.
            var bondRows = Rows(wb, "Bonds").ToList();
            ReadCustomFields(wb, p, bondRows, issues);
            foreach (var r in bondRows)
            {
                // Each row has its own try block, so a bad bond adds an ERROR issue for its row
                // and the remaining rows are still read.
                try
                {
                    var bond = new Bond { ExcelRow = r.Row };
                    foreach (var field in Schema.TextFields) bond.Text[field] = r.S(field);
                    // CASHFLOW_SOURCE may be absent, in which case it is blank.
                    bond.Text["CASHFLOW_SOURCE"] = r.OptionalS("CASHFLOW_SOURCE", "").ToUpperInvariant();
                    // These classification fields are upper-cased, while other text fields keep
                    // their case.
                    foreach (var field in new[] { "CNTRY_OF_RISK", "COUNTRY", "REGION", "INDUSTRY_SECTOR", "RTG_SP", "CRNCY", "SECURITY_TYP", "COUPON_TYPE", "DAY_COUNT", "SENIORITY", "COLLATERAL_TYPE", "LIQUIDITY_BUCKET" }) bond.Text[field] = bond.Text[field].ToUpperInvariant();
                    foreach (var field in Schema.NumericFields) bond.Numbers[field] = r.N(field);
                    foreach (var field in Schema.BoolFields) bond.Numbers[field] = r.B(field) ? 1 : 0;
                    foreach (var field in Schema.DateFields) bond.Dates[field] = r.D(field);
                    foreach (var field in Schema.OptionalTextFields) bond.Text[field] = r.OptionalS(field, "");
                    bond.Text["CREDIT_COST_TABLE"] = bond.Text["CREDIT_COST_TABLE"].ToUpperInvariant();
                    foreach (var field in Schema.OptionalNumericFields) bond.Numbers[field] = r.OptionalN(field) ?? 0;
                    // A blank optional boolean counts as 0, while a filled one must parse as a
                    // boolean.
                    foreach (var field in Schema.OptionalBoolFields) bond.Numbers[field] = r.OptionalS(field, "") == "" ? 0 : (r.B(field) ? 1 : 0);
                    // Custom fields are read with their declared or inferred type, and a missing
                    // or invalid value fails the whole bond row.
                    foreach (var definition in p.CustomFields) switch (definition.DataType) { case "TEXT": bond.Text[definition.Name] = r.S(definition.Name); break; case "NUMBER": bond.Numbers[definition.Name] = r.N(definition.Name); break; case "BOOLEAN": bond.Numbers[definition.Name] = r.B(definition.Name) ? 1 : 0; break; case "DATE": bond.Dates[definition.Name] = r.D(definition.Name); break; }
                    p.Bonds.Add(bond);
                }
                catch (Exception ex) { issues.Add(new("ERROR", "Bonds", r.Row, "", ex.Message)); }
            }
            // ReadPlanning, further down, runs only after Settings, Bonds, FX and Curves are
            // loaded, and its matrix readers look up Bonds.
            ReadCurves(wb, p);
            foreach (var r in Rows(wb, "FX")) p.Fx.Add(new(r.S("CRNCY").ToUpperInvariant(), r.N("BASE_PER_UNIT"), r.D("AS_OF_DATE")));
            foreach (var r in Rows(wb, "Scenarios")) p.Scenarios.Add(new(r.S("SCENARIO_ID"), r.N("PROBABILITY"), r.N("RATE_SHOCK_BP"), r.N("SHORT_SHOCK_BP"), r.N("LONG_SHOCK_BP"), r.N("SPREAD_SHOCK_BP"), r.N("FX_SHOCK_PCT"), r.N("DEFAULT_LOSS_PCT")));
            ReadLiabilities(wb, p);
            ReadOverrides(wb, p);
            // CustomTerms is optional, and the guard avoids the missing-sheet error from Rows.
            if (wb.Worksheets.TryGetWorksheet("CustomTerms", out _)) foreach (var r in Rows(wb, "CustomTerms")) p.CustomTerms.Add(new(r.S("CONSTRAINT_ID"), r.S("LOT_ID"), r.N("COEFFICIENT_PER_NOMINAL")));
            foreach (var r in Rows(wb, "RiskFactors")) p.RiskFactors.Add(new(r.S("FACTOR_ID"), r.S("TYPE").ToUpperInvariant(), r.S("KEY").ToUpperInvariant(), r.N("ANNUAL_VOLATILITY")));
            // Optional columns default as follows: period bounds and limits to null,
            // CHECK_FREQUENCY to CALENDAR, and CRNCY and BOUND_SCHEDULE to blank.
            foreach (var r in Rows(wb, "Constraints")) p.Constraints.Add(new()
            {
                Id = r.S("CONSTRAINT_ID"), Enabled = r.B("ENABLED"), Type = r.S("TYPE").ToUpperInvariant(), Filter = r.S("FILTER"),
                GroupBy = r.S("GROUP_BY").ToUpperInvariant(), Basis = r.S("BASIS").ToUpperInvariant(), Metric = r.S("METRIC").ToUpperInvariant(),
                Start = r.OptionalD("PERIOD_START"), End = r.OptionalD("PERIOD_END"), Scenario = r.S("SCENARIO_ID"), Lower = r.OptionalN("LOWER"), Upper = r.OptionalN("UPPER"),
                HardSoft = r.S("HARD_SOFT").ToUpperInvariant(), Penalty = r.N("PENALTY"), Description = r.S("DESCRIPTION"), ExcelRow = r.Row,
                CheckFrequency = r.OptionalS("CHECK_FREQUENCY", "CALENDAR").ToUpperInvariant(),
                Currency = r.OptionalS("CRNCY", "").ToUpperInvariant(), BoundSchedule = r.OptionalS("BOUND_SCHEDULE", "")
            });
            ReadPlanning(wb, p);
            // Applied after reading, so it wins over any Objective in Settings, and unlike the
            // sheet value it is not upper-cased.
            if (!string.IsNullOrWhiteSpace(objectiveOverride)) p.Settings["Objective"] = objectiveOverride;
            // Full validation runs only when requested and when no ERROR has been recorded;
            // warnings alone do not block it.
            if (validate && !issues.Any(x => x.Severity == "ERROR")) issues.AddRange(InputValidator.Validate(p));
            return new(p, issues);
        }
        catch (Exception ex)
        {
            issues.Add(new("ERROR", "Workbook", 0, "", ex.Message));
            return new(null, issues);
        }
    }

    /// <summary>
    /// Builds CustomFields for Bonds columns beyond the built-in schema. Declarations on the
    /// optional BondFields sheet set types explicitly, and every other unrecognised heading is
    /// imported with an inferred type and a WARNING.
    /// </summary>
    static void ReadCustomFields(XLWorkbook wb, PortfolioInput input, List<CellRow> rows, List<Issue> issues)
    {
        // With no Bonds rows there are no headings to inspect.
        if (rows.Count == 0) return;
        // All rows share one heading map, so the first row's fields stand for the whole sheet.
        var headers = rows[0].Fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (wb.Worksheets.TryGetWorksheet("BondFields", out _)) foreach (var r in Rows(wb, "BondFields"))
        {
            string name = r.S("FIELD_NAME").ToUpperInvariant(), type = r.S("DATA_TYPE").ToUpperInvariant();
            if (name.Length == 0 || name.AsSpan().IndexOfAny(s_myChars) >= 0) throw new InvalidDataException($"Invalid FIELD_NAME on BondFields row {r.Row}.");
            if (!declared.Add(name)) throw new InvalidDataException($"Duplicate custom field {name} on BondFields row {r.Row}.");
            // Declaring an optional built-in field with its built-in type is accepted and adds
            // nothing.
            if ((Schema.OptionalTextFields.Contains(name) || Schema.OptionalNumericFields.Contains(name) || Schema.OptionalBoolFields.Contains(name)) && input.FieldType(name) == type) continue;
            if (input.FieldType(name) != null) throw new InvalidDataException(name + " is a reserved built-in Bonds field.");
            if (!headers.Contains(name)) throw new InvalidDataException($"BondFields row {r.Row}: Bonds has no column named {name}.");
            if (type != "NUMBER" && type != "TEXT" && type != "DATE" && type != "BOOLEAN") throw new InvalidDataException($"BondFields row {r.Row}: DATA_TYPE must be NUMBER, TEXT, DATE or BOOLEAN.");
            input.CustomFields.Add(new(name, type, r.S("DESCRIPTION"), r.Row));
        }
        string[] helpers = ["FX_TO_BASE", "EXISTING_MV_BASE", "MAX_MV_BASE"];
        // Headings for which FieldType returns null are treated as undeclared, except the three
        // helper columns.
        foreach (var undeclared in headers.Where(h => input.FieldType(h) == null && !helpers.Contains(h)))
        {
            var values = rows.Where(r => !r.Empty(undeclared)).ToList();
            // Only non-blank cells count: all dates give DATE, all booleans BOOLEAN, all numbers
            // NUMBER. Mixed types, or a column with no values, fall back to TEXT.
            string type = values.Count > 0 && values.All(r => r.Type(undeclared) == XLDataType.DateTime) ? "DATE" :
                values.Count > 0 && values.All(r => r.Type(undeclared) == XLDataType.Boolean) ? "BOOLEAN" :
                values.Count > 0 && values.All(r => r.Type(undeclared) == XLDataType.Number) ? "NUMBER" : "TEXT";
            input.CustomFields.Add(new(undeclared, type, "", 0));
            // The warning points at heading row 6 and names the column.
            issues.Add(new("WARNING", "Bonds", 6, undeclared, $"Extra column {undeclared} imported as {type}. Add a BondFields definition to set its type explicitly."));
        }
    }
    /// <summary>
    /// Accessor for one worksheet row, where fields are addressed by upper-cased heading through
    /// the shared heading map. Every typed getter throws InvalidDataException naming the sheet and
    /// cell.
    /// </summary>
    sealed class CellRow(IXLWorksheet ws, int row, Dictionary<string, int> headers)
    {
        public int Row => row;
        public string Sheet => ws.Name;
        /// <summary>
        /// Headings in column order, which Points relies on to keep pillars in date order.
        /// </summary>
        public IEnumerable<string> Fields => headers.OrderBy(h => h.Value).Select(h => h.Key);
        /// <summary>
        /// A missing column or blank cell gives the fallback; otherwise it returns the same text as
        /// S.
        /// </summary>
        public string OptionalS(string key, string fallback="") => headers.ContainsKey(key)&&!C(key).IsEmpty()?S(key):fallback;
        public bool Empty(string key) => C(key).IsEmpty();
        public XLDataType Type(string key) => C(key).Value.Type;
        private IXLCell C(string key)
        {
            // A missing heading fails with a message pointing at row 6.
            if (!headers.TryGetValue(key, out int column)) throw new InvalidDataException($"Missing header {key} on {ws.Name}, row 6.");
            return ws.Cell(row, column);
        }
        public string S(string key)
        {
            var c = C(key);
            // Numbers use round-trip formatting, so 1 becomes "1" and 0.1 stays "0.1". Booleans
            // become TRUE or FALSE, and anything else is the trimmed text.
            return c.Value.IsNumber ? c.Value.GetNumber().ToString("R", WorkbookReader.Inv) : c.Value.IsBoolean ? (c.Value.GetBoolean() ? "TRUE" : "FALSE") : c.GetString().Trim();
        }
        public double N(string key)
        {
            var c = C(key);
            if (c.IsEmpty()) throw new InvalidDataException($"{key} is required at {ws.Name}!{c.Address}.");
            // A blank cell fails as required; text, NaN or infinity fails as not finite.
            if (c.TryGetValue(out double v) && double.IsFinite(v)) return v;
            throw new InvalidDataException($"{key} must be a finite number at {ws.Name}!{c.Address}.");
        }
        public bool B(string key)
        {
            string v = S(key);
            // Accepts true, yes or 1 and false, no or 0, ignoring case for the words; a numeric
            // cell holding 1 or 0 works through S.
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase) || v == "0" || v.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
            throw new InvalidDataException($"{key} must be TRUE/FALSE or 1/0 at {ws.Name}, row {row}.");
        }
        public int Int(string key)
        {
            double v=N(key);
            // Rejects fractions such as 2.5 and values outside the int range before casting.
            if(v!=Math.Floor(v)||v<int.MinValue||v>int.MaxValue)throw new InvalidDataException($"{key} must be an integer at {ws.Name}, row {row}.");
            return (int)v;
        }
        public DateTime D(string key) { var c = C(key); return WorkbookDates.Read(c, $"{ws.Name}!{c.Address}"); }
        /// <summary>
        /// Null for a missing column or blank cell; a filled cell must still hold a valid number.
        /// </summary>
        public double? OptionalN(string key) => headers.ContainsKey(key) && !C(key).IsEmpty() ? N(key) : null;
        public DateTime? OptionalD(string key) => headers.ContainsKey(key) && !C(key).IsEmpty() ? D(key) : null;
    }

    /// <summary>
    /// A sheet uses the block layout when any row-6 heading is ROW_TYPE.
    /// </summary>
    static bool IsMatrix(XLWorkbook wb, string sheet)
        => wb.Worksheets.TryGetWorksheet(sheet, out var ws) && ws.Row(6).CellsUsed().Any(c => c.GetString().Trim().Equals("ROW_TYPE", StringComparison.OrdinalIgnoreCase));

    // A block contributes two adjacent rows: ROW_TYPE DATE, then the values.
    static IEnumerable<(CellRow Dates, CellRow Values)> Pairs(XLWorkbook wb, string sheet, string valueType)
    {
        // Rows has already dropped blank rows, so adjacency is checked again below by row number.
        var rows = Rows(wb, sheet).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            var first = rows[i];
            if (!first.S("ROW_TYPE").Equals("DATE", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{sheet} row {first.Row}: a two-row block must start with ROW_TYPE DATE.");
            // The value row must be the very next worksheet row, so a blank row between the DATE
            // row and its values fails.
            if (i + 1 >= rows.Count || rows[i + 1].Row != first.Row + 1 || !rows[i + 1].S("ROW_TYPE").Equals(valueType, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{sheet} row {first.Row}: the next row must have ROW_TYPE {valueType}.");
            yield return (first, rows[i + 1]);
            // Skips past the value row so the next block starts two rows on.
            i++;
        }
    }

    // Invariant: the i-th supplied date pairs with the i-th supplied value.
    // Intentionally blank pillars are skipped without shifting later readings.
    static IEnumerable<(string Pillar, DateTime Date, double Value)> Points(CellRow dates, CellRow values, params string[] metadata)
    {
        // Errors surface only as the caller enumerates, and the empty-block check runs after the
        // last pillar.
        DateTime? previous = null; int count = 0;
        // Non-metadata headings in column order, including the @COLUMN_ names Rows gives to blank
        // headings on block sheets.
        foreach (string name in dates.Fields.Where(f => !metadata.Contains(f)))
        {
            if (dates.Empty(name) && values.Empty(name)) continue;
            if (dates.Empty(name) || values.Empty(name)) throw new InvalidDataException($"{dates.Sheet}, rows {dates.Row}/{values.Row}, {name}: supply both a date and an amount/rate, or leave both blank. Enter 0 explicitly for a zero value.");
            DateTime date = dates.D(name); double value = values.N(name);
            // For example, 2025-06-30 followed by 2025-06-30 fails because dates must strictly
            // increase.
            if (previous != null && date <= previous.Value) throw new InvalidDataException($"{dates.Sheet} row {dates.Row}, {name}: dates must be strictly increasing.");
            previous = date; count++; yield return (name, date, value);
        }
        if (count == 0) throw new InvalidDataException($"{dates.Sheet} row {dates.Row}: the block has no dated data.");
    }

    static void Match(CellRow dates, CellRow values, params string[] fields)
    {
        // Compares the S text of each field, ignoring case, so numbers compare by their round-trip
        // text.
        foreach (var field in fields) if (!dates.S(field).Equals(values.S(field), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{dates.Sheet} rows {dates.Row}/{values.Row}: {field} must match on both rows.");
    }

    /// <summary>
    /// Tries the wide layout first, then the one-row-per-point table when there is no ROW_TYPE
    /// heading, and otherwise DATE/ZERO_RATE blocks.
    /// </summary>
    private static void ReadCurves(XLWorkbook wb, PortfolioInput input)
    {
        if (ReadWideCurves(wb, input, "Curves")) return;
        if (!IsMatrix(wb, "Curves"))
        {
            foreach (var r in Rows(wb, "Curves")) input.Curves.Add(new(r.S("CURVE_ID"), r.S("CRNCY").ToUpperInvariant(), r.N("TENOR_YEARS"), r.N("ZERO_RATE"), r.D("AS_OF_DATE")));
            return;
        }
        var curveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dates, values) in Pairs(wb, "Curves", "ZERO_RATE"))
        {
            Match(dates, values, "CURVE_ID", "CRNCY");
            string id = dates.S("CURVE_ID");
            var asOf = dates.D("AS_OF_DATE");
            // One block per curve, and the duplicate check ignores case.
            if (id.Length == 0 || !curveIds.Add(id)) throw new InvalidDataException($"Curves row {dates.Row}: CURVE_ID must be nonblank and unique per block.");
            if (asOf != values.D("AS_OF_DATE")) throw new InvalidDataException($"Curves rows {dates.Row}/{values.Row}: AS_OF_DATE must match.");
            // Tenor is measured from the block's as-of date on Actual/365, so 2024-01-01 to
            // 2025-01-01 gives 366/365 ≈ 1.0027 years. Zero rates are stored as given.
            foreach (var (_, date, rate) in Points(dates, values, CurveKeyColumns))
                input.Curves.Add(new(id, dates.S("CRNCY").ToUpperInvariant(), (date - asOf).TotalDays / 365.0, rate, asOf));
        }
    }

    /// <summary>
    /// Reads Liabilities as a row table or as DATE/AMOUNT blocks, one block per SCHEDULE_ID.
    /// </summary>
    private static void ReadLiabilities(XLWorkbook wb, PortfolioInput input)
    {
        if (!IsMatrix(wb, "Liabilities"))
        {
            foreach (var r in Rows(wb, "Liabilities")) input.Liabilities.Add(new(r.D("PAYMENT_DATE"), r.S("CRNCY").ToUpperInvariant(), r.N("AMOUNT"), r.S("DESCRIPTION")));
            return;
        }
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dates, values) in Pairs(wb, "Liabilities", "AMOUNT"))
        {
            Match(dates, values, "SCHEDULE_ID", "CRNCY");
            string id = dates.S("SCHEDULE_ID");
            if (id.Length == 0 || !ids.Add(id)) throw new InvalidDataException($"Liabilities row {dates.Row}: SCHEDULE_ID must be nonblank and unique per block.");
            // DESCRIPTION is taken from the value row.
            foreach (var (_, date, amount) in Points(dates, values, ScheduleKeyColumns))
                input.Liabilities.Add(new(date, dates.S("CRNCY").ToUpperInvariant(), amount, values.S("DESCRIPTION")));
        }
    }

    /// <summary>
    /// Reads cashflow overrides as a row table, or as blocks per lot and series (COUPON or
    /// PRINCIPAL) that are merged into one override per lot and date.
    /// </summary>
    private static void ReadOverrides(XLWorkbook wb, PortfolioInput input)
    {
        if (!IsMatrix(wb, "CashflowOverrides"))
        {
            foreach (var r in Rows(wb, "CashflowOverrides")) input.CashflowOverrides.Add(new(r.S("LOT_ID"), r.D("PAYMENT_DATE"), r.N("COUPON_PER_100"), r.N("PRINCIPAL_PER_100"), r.Row, r.Row));
            return;
        }
        var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Merges coupon and principal values by lot and date, so a date present in only one series
        // gets 0 for the other.
        var pending = new Dictionary<(string LotId, DateTime Date), FlowOverride>();
        foreach (var (dates, values) in Pairs(wb, "CashflowOverrides", "AMOUNT"))
        {
            Match(dates, values, "LOT_ID", "SERIES");
            string lot = dates.S("LOT_ID"), series = dates.S("SERIES").ToUpperInvariant();
            if (lot.Length == 0 || series is not ("COUPON" or "PRINCIPAL")) throw new InvalidDataException($"CashflowOverrides row {dates.Row}: supply LOT_ID and SERIES COUPON or PRINCIPAL.");
            if (!blocks.Add(lot + "::" + series)) throw new InvalidDataException($"CashflowOverrides row {dates.Row}: duplicate {series} block for {lot}.");
            foreach (var (_, date, value) in Points(dates, values, LotSeriesKeyColumns))
            {
                var key = (lot, date);
                // A new entry records the DATE row of the block that first created it.
                // PrincipalExcelRow stays 0 until a PRINCIPAL block sets it to that block's value
                // row.
                var o = pending.GetValueOrDefault(key) ?? new FlowOverride(lot, date, 0, 0, dates.Row, 0);
                pending[key] = series == "COUPON" ? o with { CouponPer100 = value } : o with { PrincipalPer100 = value, PrincipalExcelRow = values.Row };
            }
        }
        // Output is sorted by lot (ordinal) and then by date, whatever order the blocks were in.
        input.CashflowOverrides.AddRange(pending.Values.OrderBy(f => f.LotId, StringComparer.Ordinal).ThenBy(f => f.Date));
    }

    /// <summary>
    /// Yields a CellRow for each non-blank row from row 7 to the last used row, using headings from
    /// row 6. Enumeration is lazy, so a missing sheet throws on the first enumeration rather than
    /// on the call.
    /// </summary>
    static IEnumerable<CellRow> Rows(XLWorkbook wb, string sheet)
    {
        if (!wb.Worksheets.TryGetWorksheet(sheet, out var ws)) throw new InvalidDataException("Missing required sheet " + sheet + ".");
        // Block sheets scan to the sheet's last used column and name blank headings @COLUMN_n so
        // that unheaded date columns stay addressable. Row tables stop at the last filled cell of
        // row 6.
        bool matrix = IsMatrix(wb, sheet); int lastCol = matrix ? ws.LastColumnUsed()?.ColumnNumber() ?? 0 : ws.Row(6).LastCellUsed()?.Address.ColumnNumber ?? 0;
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; c <= lastCol; c++)
        {
            string h = ws.Cell(6, c).GetString().Trim().ToUpperInvariant();
            if (matrix && h.Length == 0) h = "@COLUMN_" + c;
            // Headings are upper-cased and compared case-insensitively, and any repeat fails.
            if (h.Length > 0 && !headers.TryAdd(h, c)) throw new InvalidDataException($"Duplicate header {h} on {sheet}, row 6.");
        }
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 6;
        for (int r = 7; r <= lastRow; r++)
        {
            // A row counts only if some cell within the heading span is filled; cells beyond that
            // span are ignored.
            if (!ws.Row(r).Cells(1, lastCol).All(c => c.IsEmpty())) yield return new(ws, r, headers);
        }
    }
}
