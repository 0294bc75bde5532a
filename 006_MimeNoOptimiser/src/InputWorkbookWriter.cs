/*
 * Builds the optimiser's input workbook from a PortfolioInput with ClosedXML and saves it to disk.
 * Write adds the sheets in a fixed order, which becomes their tab order: Start, Settings and Bonds
 * first, then the data tables, then any caller-supplied information sheets. Some tables are
 * skipped when their collection is empty. Every table sheet is laid out by Table (title, note,
 * header row 6, data from row 7), and Set turns each value into a typed cell. List setup and
 * market-data marking run once all sheets exist, and the file is saved to a temporary path first
 * and only then moved onto the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace MimeNo.Optimiser;

/// <summary>
/// Writes the workbook the optimisation reads: one sheet per table, headers
/// matching the reader's table and column names, and a Start sheet saying what
/// to do.
/// </summary>
public static class InputWorkbookWriter
{
    /// <summary>
    /// Used to parse setting values and to format fallback cell strings, so that "1.5" reads as one
    /// and a half whatever the machine's culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The fixed Bonds columns, in the API contract's order. Optional fields
    /// are written only when some bond has a value.
    /// </summary>
    public static readonly string[] BondColumns =
        ["LOT_ID", "ID_ISIN", "SECURITY_NAME", "ISSUER_ID", "PARENT_ID",
         "CNTRY_OF_RISK", "COUNTRY", "REGION", "INDUSTRY_SECTOR",
         "RTG_SP", "RATING_SCORE", "CRNCY", "SECURITY_TYP", "COUPON_TYPE", "CPN",
         "CPN_FREQ", "DAY_COUNT", "ISSUE_DT", "NXT_CPN_DT", "MATURITY", "CALLABLE",
         "PUTABLE", "PERPETUAL", "INFLATION_LINKED", "SENIORITY", "COLLATERAL_TYPE",
         "PX_MID", "ACCRUED_INT", "PX_DIRTY", "BOOK_PX", "BOOK_YIELD", "YLD_YTM_MID",
         "YLD_YTW", "OAS_SPREAD_BP", "DUR_ADJ_MID", "CONVEXITY", "SPREAD_DUR",
         "PD_1Y", "LGD", "CAPITAL_FACTOR", "ESG_SCORE", "AMT_OUTSTANDING",
         "MIN_PIECE", "MIN_INCREMENT", "EXISTING_NOMINAL", "MIN_NOMINAL", "MAX_NOMINAL",
         "BUY_CAP_NOMINAL", "SELL_CAP_NOMINAL", "HALF_SPREAD_BP", "BENCHMARK_WEIGHT",
         "EXPECTED_RETURN_1Y", "IDIO_VOL_1Y",
         "ELIGIBLE", "LOCKED", "ALLOW_BUY", "ALLOW_SELL", "LIQUIDITY_BUCKET",
         "AVG_DAILY_VOLUME", "INCLUDE", "CASHFLOW_SOURCE", "NOTES"];

    /// <summary>
    /// The order of the optional fields, which are shown only when some bond
    /// uses them.
    /// </summary>
    static readonly string[] OptionalOrder =
        ["CREDIT_COST_TABLE", "COLLATERAL_ELIGIBLE", "COLLATERAL_HAIRCUT",
         "ASSET_MANAGER", "MGMT_FEE_BP", "INFLATION_DUR"];

    /// <summary>The optional columns the file should carry, in their order.</summary>
    public static IEnumerable<string> OptionalColumns(PortfolioInput p) =>
        Schema.OptionalTextFields.Where(f => p.Bonds.Any(b => b.T(f).Length > 0))
            .Concat(Schema.OptionalBoolFields.Concat(Schema.OptionalNumericFields)
                .Where(f => p.Bonds.Any(b => b.N(f) != 0)))
            .OrderBy(f => Array.IndexOf(OptionalOrder, f));

    // Input cells are blue; tables keep one header band everywhere.
    const string HeaderFill = "#17365D";
    /// <summary>
    /// Background of the note cell in row 4 of every table sheet and of the merged subtitle on
    /// Start.
    /// </summary>
    const string NoteFill = "#DCE6F1";
    /// <summary>
    /// Font colour of the data rows on input tables and of the "Input" key on Start, so the legend
    /// matches the cells it describes.
    /// </summary>
    const string InputFont = "#1F4E79";

    /// <summary>The legend of the input colour on the Start sheet.</summary>
    public const string InputLegend = "Inputs: the bonds' terms, holdings and limits, the liabilities, constraints, scenarios and settings. " +
        "Replace them with your own.";

    /// <summary>
    /// Nothing is written to the target path until the whole workbook has been built, saved and
    /// registered; a failure part-way leaves any existing file at that path as it was.
    /// </summary>
    public static void Write(PortfolioInput p, string path, InputWorkbookDescription description)
    {
        // Both checks run before any directory is created or any sheet is built.
        ArgumentNullException.ThrowIfNull(p);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Resolving to a full path gives GetDirectoryName a directory even for a bare name;
        // "out.xlsx" resolves under the current directory.
        var target = Path.GetFullPath(path);
        // Creates any missing parent folders and does nothing if they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The workbook is disposed when Write returns, after the save and move.
        using var wb = new XLWorkbook();
        // Worksheets appear in the order they are added, so these three calls fix the first three
        // tabs.
        WriteStart(wb, p, description);
        WriteSettings(wb, p);
        WriteBonds(wb, p);

        // Extra fields beside the standard columns, only when there are any.
        if (p.CustomFields.Count > 0)
        {
            // Each listed field name is also appended as a column on Bonds by WriteBonds, so this
            // sheet describes those extra columns.
            Table(wb, "BondFields", "Additional bond fields",
                "Fields the optimiser reads beside the standard columns. Constraints can filter, group and sum them.",
                ["FIELD_NAME", "DATA_TYPE", "DESCRIPTION"],
                p.CustomFields.Select(f => (object[])[f.Name, f.DataType, f.Description]).ToList());
        }

        // Curves, FX, Scenarios, Liabilities, CashflowOverrides, RiskFactors and Constraints are
        // always written, even with no rows, so these sheets and their headers are present in
        // every file.
        Table(wb, "Curves", "Discount curves",
            "Continuously compounded zero rates (decimal) by tenor in years from AsOfDate. One curve per currency.",
            ["CURVE_ID", "CRNCY", "TENOR_YEARS", "ZERO_RATE", "AS_OF_DATE"],
            p.Curves.Select(c => (object[])[c.CurveId, c.Currency, c.TenorYears, c.ZeroRate, c.AsOfDate]).ToList());

        Table(wb, "FX", "FX rates",
            "Base currency per one unit of each currency, at AsOfDate. The base currency is 1.",
            ["CRNCY", "BASE_PER_UNIT", "AS_OF_DATE"],
            p.Fx.Select(f => (object[])[f.Currency, f.Rate, f.AsOfDate]).ToList());

        Table(wb, "Scenarios", "Price scenarios",
            "Instantaneous rate, spread and FX shocks for SCENARIO_LOSS and CVaR. Probabilities sum to 1. " +
            "Government bonds (SECURITY_TYP GOVT) take no spread shock or default loss.",
            ["SCENARIO_ID", "PROBABILITY", "RATE_SHOCK_BP", "SHORT_SHOCK_BP", "LONG_SHOCK_BP",
             "SPREAD_SHOCK_BP", "FX_SHOCK_PCT", "DEFAULT_LOSS_PCT"],
            p.Scenarios.Select(s => (object[])[s.Id, s.Probability, s.RateShockBp, s.ShortShockBp,
                s.LongShockBp, s.SpreadShockBp, s.FxShockPct, s.DefaultLossPct]).ToList());

        // Sorting by date and then by ordinal currency makes the row order independent of the
        // input order; two payments on one date in EUR and USD list EUR first.
        Table(wb, "Liabilities", "Liability payments",
            "Payments the cash account must meet, in their own currency (positive outgo). " +
            "Dates lie inside the cash horizon.",
            ["PAYMENT_DATE", "CRNCY", "AMOUNT", "DESCRIPTION"],
            p.Liabilities.OrderBy(l => l.Date).ThenBy(l => l.Currency, StringComparer.Ordinal)
                .Select(l => (object[])[l.Date, l.Currency, l.Amount, l.Description]).ToList());

        // Rows keep the input order; lots are not grouped or sorted here.
        Table(wb, "CashflowOverrides", "Dated bond cash flows",
            "Coupon and principal per 100 nominal on exact dates for lots whose CASHFLOW_SOURCE is DATED_OVERRIDE. " +
            "A nonlinked path redeems 100 in total.",
            ["LOT_ID", "PAYMENT_DATE", "COUPON_PER_100", "PRINCIPAL_PER_100"],
            p.CashflowOverrides.Select(f => (object[])[f.LotId, f.Date, f.CouponPer100, f.PrincipalPer100]).ToList());

        Table(wb, "RiskFactors", "Risk factors",
            "Independent factors of the covariance model (MARKET, DURATION, SPREAD_DURATION, COUNTRY, SECTOR or CURRENCY) " +
            "with annual volatilities.",
            ["FACTOR_ID", "TYPE", "KEY", "ANNUAL_VOLATILITY"],
            p.RiskFactors.Select(f => (object[])[f.Id, f.Type, f.Key, f.AnnualVolatility]).ToList());

        // The object array must keep the same order as the 18 headers, because Table places values
        // by position.
        Table(wb, "Constraints", "Constraints",
            "ENABLED switches a rule on. LOWER and UPPER are in the rule's units (fractions for CONCENTRATION, years for an " +
            "AVERAGE duration, base currency for TOTAL and COEFFICIENT_SUM).",
            ["CONSTRAINT_ID", "ENABLED", "TYPE", "FILTER", "GROUP_BY", "BASIS", "METRIC",
             "PERIOD_START", "PERIOD_END", "SCENARIO_ID", "LOWER", "UPPER",
             "HARD_SOFT", "PENALTY", "DESCRIPTION", "CHECK_FREQUENCY", "CRNCY", "BOUND_SCHEDULE"],
            p.Constraints.Select(c => (object[])[c.Id, c.Enabled, c.Type, c.Filter, c.GroupBy,
                c.Basis, c.Metric, c.Start, c.End, c.Scenario, c.Lower, c.Upper, c.HardSoft,
                c.Penalty, c.Description, c.CheckFrequency, c.Currency, c.BoundSchedule]).ToList());

        if (p.CreditCostTables.Count > 0)
        {
            // Rows are sorted by table id and then by tenor year, so each table's years come out
            // contiguous and ascending whatever the input order.
            Table(wb, "CreditCostTables", "Default and downgrade cost tables",
                "Annual cost (decimal) by tenor year of the bond's life. A lot names its table in CREDIT_COST_TABLE; " +
                "a cash flow at t years keeps (1 − cost of year ⌈t⌉)^t in the cash ledger (the Bermuda scenario-based " +
                "approach convention), the last year's cost beyond the table.",
                ["TABLE_ID", "TENOR_YEAR", "ANNUAL_COST", "DESCRIPTION"],
                p.CreditCostTables.OrderBy(c => c.TableId, StringComparer.Ordinal).ThenBy(c => c.TenorYear)
                    .Select(c => (object[])[c.TableId, c.TenorYear, c.AnnualCost, c.Description]).ToList());
        }

        if (p.CashAccounts.Count > 0)
        {
            // Written only when at least one cash account is given.
            Table(wb, "CashAccounts", "Cash accounts",
                "Carry curve and margin, minimum and (foreign) opening cash of each currency's account.",
                ["CRNCY", "CARRY_CURVE_ID", "CARRY_MARGIN_BP", "MINIMUM_CASH", "OPENING_CASH"],
                p.CashAccounts.Select(a => (object[])[a.Currency, a.CurveId, a.MarginBp, a.MinimumCash, a.OpeningCash]).ToList());
        }

        // Both rule sheets share these 15 headers, and FutureRow emits its 15 values in the same
        // order; a column added to one must be added to the other.
        var ruleHeaders = new[] { "RULE_ID", "ENABLED", "CRNCY", "CURVE_ID", "PAIR_MODE", "TENOR_PERIODS",
            "FIRST_PERIOD", "LAST_PERIOD", "INCLUDE_ASOF", "DIRECTION", "MARGIN_BP", "SPREAD_BP", "MAX_NOTIONAL",
            "MAX_TOTAL_NOTIONAL", "FEE_BP" };
        // Kind is matched exactly and case-sensitively: only "REINVESTMENT" and "TRANSFER" rules
        // are written, and a rule of any other kind appears on neither sheet.
        if (p.FutureRules.Any(r => r.Kind == "REINVESTMENT"))
            Table(wb, "ReinvestmentRules", "Reinvestment rules",
                "Cash put to work between two Calendar dates at the named curve plus MARGIN_BP; principal and interest come back together.",
                ruleHeaders, p.FutureRules.Where(r => r.Kind == "REINVESTMENT").Select(FutureRow).ToList());
        // Written only when at least one TRANSFER rule exists, under the sheet name SwapRules.
        if (p.FutureRules.Any(r => r.Kind == "TRANSFER"))
            Table(wb, "SwapRules", "Dated transfers",
                "Borrowing (DIRECTION BORROW) or lending between two Calendar dates at the named curve plus MARGIN_BP, ± SPREAD_BP.",
                ruleHeaders, p.FutureRules.Where(r => r.Kind == "TRANSFER").Select(FutureRow).ToList());

        // The sheet name DeficitFloors holds the bound schedules that constraints name in their
        // BOUND_SCHEDULE column.
        if (p.BoundSchedules.Count > 0)
            Table(wb, "DeficitFloors", "Bound schedules",
                "Dated bounds for the rules whose BOUND_SCHEDULE names the schedule; a value applies from its date " +
                "until the next.",
                ["SCHEDULE_ID", "DATE", "LOWER", "UPPER"],
                p.BoundSchedules.Select(s => (object[])[s.ScheduleId, s.Date, s.Lower, s.Upper]).ToList());

        // The definitions sheet and the pivoted Coefficients sheet are written together or not at
        // all.
        if (p.CoefficientDefinitions.Count > 0)
        {
            Table(wb, "CoefficientDefinitions", "Coefficient measures",
                "Named per-holding measures for COEFFICIENT_SUM constraints. MV_RATE: the coefficient times the holding's base market value.",
                ["MEASURE", "UNITS", "DESCRIPTION"],
                p.CoefficientDefinitions.Select(d => (object[])[d.Measure, d.Units, d.Description]).ToList());
            // Column order on Coefficients follows the definitions' order.
            var measures = p.CoefficientDefinitions.Select(d => d.Measure).ToList();
            // The dictionary is keyed by (measure, lot); ToDictionary throws if the same pair
            // appears twice, and then no file is written.
            var values = p.Coefficients.ToDictionary(c => (c.Measure, c.LotId), c => c.Value);
            // Pivots to one row per bond and one column per measure. With measures [A, B] and only
            // (A, L1) given, row L1 reads L1, the A value, then a blank, because a missing pair
            // yields null, which Set leaves empty. Coefficients for lots not in Bonds are not
            // written.
            Table(wb, "Coefficients", "Coefficients by lot",
                "One column per measure. A blank cell is missing: enter zero explicitly where a measure is zero.",
                ["LOT_ID", .. measures],
                p.Bonds.Select(b => (object[])[b.Id, .. measures.Select(m => values.TryGetValue((m, b.Id), out var v) ? (object?)v : null)]).ToList());
        }

        // A null ExtraSheets counts as none. These sheets pass input: false, so their rows keep
        // the default font instead of the input colour.
        foreach (var sheet in description.ExtraSheets ?? Array.Empty<InformationSheet>())
            Table(wb, sheet.Name, sheet.Title, sheet.Note, sheet.Headers, sheet.Rows, input: false);

        // Runs only after every sheet has been added.
        InputWorkbookLists.Apply(wb, p);

        // Market data is marked from one place: the Start colour key, the market
        // sheets above, and (inside Register) the saved package.
        MarketDataStyle.Mark(wb);

        // Save to a temporary file beside the target, then move it over the target.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, ".optimiser_" + Guid.NewGuid().ToString("N") + ".xlsx");
        // The temporary file sits in the target's own folder, so the move is a rename within one
        // directory and replaces the target only after SaveAs and Register have both succeeded.
        try
        {
            wb.SaveAs(temp);
            // Register works on the saved package on disk, so it must come after SaveAs and before
            // the move.
            MarketDataStyle.Register(temp);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and nothing is deleted;
            // after a failure the partial file is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Start has no table layout of its own: the title is in row 2, the subtitle in row 4, and
    /// everything below is placed by a running row counter.
    /// </summary>
    static void WriteStart(XLWorkbook wb, PortfolioInput p, InputWorkbookDescription description)
    {
        var ws = wb.Worksheets.Add("Start");
        ws.Cell(2, 1).Value = description.Title;
        ws.Cell(2, 1).Style.Font.FontSize = 16;
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(4, 1).Value = description.Subtitle;
        // The subtitle is merged across columns A to D and given a fixed row height so the wrapped
        // text shows.
        ws.Range(4, 1, 4, 4).Merge();
        ws.Cell(4, 1).Style.Alignment.WrapText = true;
        ws.Cell(4, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(NoteFill);
        ws.Row(4).Height = 48;

        ws.Cell(6, 1).Value = "STEP";
        ws.Cell(6, 2).Value = "WHAT TO DO";
        Header(ws.Range(6, 1, 6, 2));
        // With three workflow steps, they take rows 7–9, the colour key header row 11, Input row
        // 12 and Market data row 13, and the counts start at row 15.
        int r = 7;
        // Each Workflow item is a pair: the step name in column A and its instructions, wrapped,
        // in column B.
        foreach (var (t, b) in description.Workflow)
        {
            ws.Cell(r, 1).Value = t;
            ws.Cell(r, 2).Value = b;
            ws.Cell(r, 2).Style.Alignment.WrapText = true;
            r++;
        }
        // Leaves one blank row between the steps and the colour key.
        r++;
        ws.Cell(r, 1).Value = "CELL COLOURS";
        ws.Cell(r, 2).Value = "MEANING";
        Header(ws.Range(r, 1, r, 2));
        r++;
        ws.Cell(r, 1).Value = "Input";
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(InputFont);
        ws.Cell(r, 2).Value = InputLegend;
        ws.Cell(r, 2).Style.Alignment.WrapText = true;
        r++;
        ws.Cell(r, 1).Value = "Market data";
        // The market-data swatch takes its style from MarketDataStyle rather than from a colour in
        // this class.
        MarketDataStyle.Paint(ws.Range(r, 1, r, 1));
        ws.Cell(r, 2).Value = "Market data at the valuation date: AsOfDate on Settings, the zero curves and their dates, "
            + "the FX rates and the bonds' prices, accrued interest, yields, OAS spreads and average daily volumes. "
            + "Update them for your own valuation date.";
        ws.Cell(r, 2).Style.Alignment.WrapText = true;
        r++;
        // Two increments leave one blank row before the counts, since r already points past the
        // Market data row.
        r++;

        // Each r++ sits in the column B assignment, so a label and its count share a row before
        // the counter advances.
        ws.Cell(r, 1).Value = "Bond lots"; ws.Cell(r++, 2).Value = p.Bonds.Count;
        // A lot is counted as held when EXISTING_NOMINAL is above zero and as a candidate when
        // ALLOW_BUY is true. A lot can fall in both or neither, so these two counts need not add
        // up to the lot total.
        ws.Cell(r, 1).Value = "Existing holdings"; ws.Cell(r++, 2).Value = p.Bonds.Count(b => b.N("EXISTING_NOMINAL") > 0);
        ws.Cell(r, 1).Value = "Purchase candidates"; ws.Cell(r++, 2).Value = p.Bonds.Count(b => b.B("ALLOW_BUY"));
        ws.Cell(r, 1).Value = "Liability payments"; ws.Cell(r++, 2).Value = p.Liabilities.Count;
        ws.Cell(r, 1).Value = "Constraints switched on"; ws.Cell(r++, 2).Value = p.Constraints.Count(c => c.Enabled);

        ws.Column(1).Width = 30;
        ws.Column(2).Width = 110;
        ws.ShowGridLines = false;
    }

    /// <summary>What each standard setting means (shown on the Settings sheet).</summary>
    public static readonly IReadOnlyDictionary<string, (string Units, string Note)> SettingNotes =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Lookups ignore case, so a "asofdate" key still finds its note. The units "base" is a
            // placeholder that WriteSettings replaces with the portfolio's base currency code.
            ["SchemaVersion"] = ("", "Workbook schema. 2.2 is the current planning schema (dated cash ledger, explicit liability currency mode)."),
            ["AsOfDate"] = ("date", "Pricing and settlement date. Curves and FX must be at this date."),
            ["BaseCurrency"] = ("", "Reporting currency of the optimisation. Its FX rate is 1."),
            ["Objective"] = ("", "What the solver optimises. The app can override it for a run without changing the workbook."),
            ["FundingCash"] = ("base", "Cash available on day one in addition to sale proceeds. Existing holdings are not cash."),
            ["NormalizationValue"] = ("base", "Scales the model rows (normally the portfolio market value). "
                + "Risk objectives need total market value fixed at this amount."),
            ["MinimumPortfolioValue"] = ("base", "A small positive floor on the bond portfolio's market value."),
            ["CashflowHorizonMonths"] = ("months", "Months, including the AsOfDate month, over which cash must stay nonnegative after every payment."),
            ["TimeLimitSeconds"] = ("seconds", "Total time budget of all solver stages."),
            ["Threads"] = ("", "Solver threads."),
            ["MipRelativeGap"] = ("fraction", "HiGHS relative gap for integer (lot or count) models."),
            ["FeasibilityTolerance"] = ("", "Normalised row and bound tolerance; the result is re-checked independently."),
            ["FractionalTolerance"] = ("", "Convergence tolerance of the yield and spread ratio objectives."),
            ["FractionalMaxIterations"] = ("", "Maximum iterations of the ratio objectives."),
            ["SoftTolerance"] = ("", "Allowed increase in the weighted soft-limit breaches when the main objective is optimised."),
            ["RoundLots"] = ("", "TRUE puts each lot's holding on its MIN_INCREMENT grid, at zero or at least its MIN_PIECE (integer model); LOCKED lots are exempt."),
            ["MinimumHoldingBasePar"] = ("base", "Smallest holding that counts as held for HOLDINGS_COUNT; a lot in such a rule's scope is held at zero or at least this."),
            ["MinimumTradeBasePar"] = ("base", "Smallest trade that counts as a trade for TRADE_COUNT; a lot in such a rule's scope is traded at zero or at least this."),
            ["CvarAlpha"] = ("", "Confidence level of the scenario CVaR."),
            ["RiskAversion"] = ("", "Weight of the variance in MAX_MEAN_VARIANCE."),
            ["RiskFreeRate"] = ("decimal", "Annual return deducted in MAX_RETURN_TO_RISK."),
            ["NlpMaxEvaluations"] = ("", "Maximum evaluations of the nonlinear (return-to-risk) solver."),
            ["NlpRelativeTolerance"] = ("", "Stopping tolerance of the nonlinear solver."),
            ["CalendarFrequency"] = ("", "MONTHLY, QUARTERLY or ANNUAL reporting buckets of the cash ledger."),
            ["LiabilityCurrencyMode"] = ("", "POOLED_BASE translates every receipt and payment to base currency at the FX of its date and keeps one cash account; MATCH_CURRENCY keeps one account per currency."),
            ["FxProjectionMode"] = ("", "STATIC keeps today's FX rates; FORWARD_CIP uses covered-interest-parity forwards; FORECAST reads FXCurves."),
            ["CashCarryMode"] = ("", "CURVE accrues the base curve on uninvested cash; ZERO accrues nothing."),
            ["MaximumInitialFunding"] = ("base", "Upper bound on the extra cash MIN_INITIAL_FUNDING and MIN_FUNDING_AND_CAPITAL_COST may ask for."),
            ["CreditCostHaircuts"] = ("", "ON applies each lot's default-and-downgrade cost table (CREDIT_COST_TABLE, sheet CreditCostTables) to the cash flows the cash ledger receives; OFF ignores the tables. Optional; ON when absent."),
            ["CostOfCapitalRate"] = ("decimal", "Hurdle rate of MIN_FUNDING_AND_CAPITAL_COST: each holding's capital costs max(0, hurdle − yield) × annuity(hurdle, remaining term). Optional; 0.10 when absent."),
            ["CapitalCostMeasure"] = ("", "The capital MIN_FUNDING_AND_CAPITAL_COST charges: CAPITAL (CAPITAL_FACTOR × market value) or a measure on CoefficientDefinitions, such as CAP_BSCR. Optional; CAPITAL when absent."),
            ["LiquidityMaxShareOfOutstanding"] = ("fraction", "Liquidity screen: the purchases of an issue are at most this share of AMT_OUTSTANDING. 0 switches it off."),
            ["LiquidityAdvMultiple"] = ("", "Liquidity screen: the purchases of an issue are at most this multiple of AVG_DAILY_VOLUME (where entered). 0 switches it off."),
            ["LiquidityMinimumOutstanding"] = ("base", "Liquidity screen: an issue with less outstanding (in base currency) is not bought. 0 switches it off."),
        };

    static void WriteSettings(XLWorkbook wb, PortfolioInput p)
    {
        // Keys starting with an underscore are not written. The remaining rows keep the order in
        // which p.Settings enumerates them.
        var rows = p.Settings.Where(kv => !kv.Key.StartsWith('_'))
            .Select(kv =>
            {
                // AsOfDate is taken from p.AsOf rather than the stored text. SchemaVersion stays
                // text so "2.10" is not shortened to 2.1. Other values become numbers if they
                // parse under the invariant culture: "0.10" becomes 0.1, while "TRUE" and "1,000"
                // stay text, since Float allows a sign, a decimal point and an exponent but no
                // thousands separator.
                var value = kv.Key.Equals("AsOfDate", StringComparison.OrdinalIgnoreCase) ? (object)p.AsOf
                    : kv.Key.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase) ? kv.Value
                    : double.TryParse(kv.Value, NumberStyles.Float, Inv, out var d) ? d : kv.Value;
                // A key with no entry in SettingNotes gets blank units and a blank definition.
                var (units, note) = SettingNotes.TryGetValue(kv.Key, out var defn) ? defn : ("", "");
                return (object[])[kv.Key, value, units == "base" ? p.BaseCurrency : units, note];
            }).ToList();
        // Fixed widths are set after Table, replacing the header-length widths it gives these four
        // columns.
        var sheet = Table(wb, "Settings", "Run settings",
            "Blue cells are inputs; the rose AsOfDate is market data (Start explains the colours). "
                + "Keys are case-insensitive; every key below is required unless the definition says otherwise.",
            ["KEY", "VALUE", "UNITS", "DEFINITION"], rows);
        sheet.Column(1).Width = 26;
        sheet.Column(2).Width = 22;
        sheet.Column(4).Width = 100;
        sheet.Column(4).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// The cell value of a bond's standard or custom field, by the field's type;
    /// a missing date, number or flag stays blank.
    /// </summary>
    static object? BondValue(PortfolioInput p, Bond b, string field)
    {
        // The field's declared type decides which store of the bond is read. Flags live in
        // Numbers, and any nonzero value is written as TRUE.
        switch (p.FieldType(field))
        {
            case "DATE":
                return b.Dates.TryGetValue(field, out var d) ? d : null;
            case "NUMBER":
                return b.Numbers.TryGetValue(field, out var n) ? n : null;
            case "BOOLEAN":
                return b.Numbers.TryGetValue(field, out var flag) ? flag != 0 : null;
            default:
                // Text fields never come out null; a missing one becomes an empty string.
                return b.Text.GetValueOrDefault(field, "");
        }
    }

    static void WriteBonds(XLWorkbook wb, PortfolioInput p)
    {
        // Bond columns are the fixed list, then the optional fields that some bond uses (ordered
        // by OptionalOrder), then the custom fields. A text field counts as used when some bond
        // has non-empty text; a flag or number counts when some bond has a nonzero value.
        var custom = p.CustomFields.Select(f => f.Name).ToList();
        var headers = BondColumns.Concat(OptionalColumns(p)).Concat(custom).ToList();
        // Each row is built in header order, so every value lands under its own column.
        var rows = p.Bonds.Select(b => headers.Select(h => BondValue(p, b, h)).ToArray()).ToList();
        var sheet = Table(wb, "Bonds", "Bond lots",
            "One row per lot. An existing holding is sell-only (ALLOW_BUY FALSE); a purchase candidate is a " +
            "separate lot with no existing nominal. Rates and fractions are decimals.", headers, rows);
        // Keeps the first three columns, lot id, ISIN and name, in view while scrolling across the
        // wide sheet.
        sheet.SheetView.FreezeColumns(3);
    }

    /// <summary>
    /// All table sheets share one layout: title in row 2, note in row 4, headers in row 6, data
    /// from row 7. Every Write call after Start passes through here.
    /// </summary>
    static IXLWorksheet Table(XLWorkbook wb, string name, string title, string note, IReadOnlyList<string> headers,
        IReadOnlyList<object?[]> rows, bool input = true)
    {
        var ws = wb.Worksheets.Add(name);
        ws.Cell(2, 1).Value = title;
        ws.Cell(2, 1).Style.Font.FontSize = 16;
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(4, 1).Value = note;
        ws.Cell(4, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(NoteFill);

        // At least one column, so the header range stays valid when no headers are given.
        int cols = Math.Max(1, headers.Count);
        for (int c = 0; c < headers.Count; c++)
            ws.Cell(6, c + 1).Value = headers[c];
        Header(ws.Range(6, 1, 6, cols));

        // Values beyond the header count are dropped; a shorter row leaves its trailing cells
        // blank.
        for (int i = 0; i < rows.Count; i++)
            for (int c = 0; c < Math.Min(cols, rows[i].Length); c++)
                Set(ws.Cell(i + 7, c + 1), rows[i][c]);

        // Skipped for empty tables, where the range would end at row 6, above its start. Three
        // rows give the range 7 to 9.
        if (input && rows.Count > 0)
            ws.Range(7, 1, rows.Count + 6, cols).Style.Font.FontColor = XLColor.FromHtml(InputFont);

        // Rows 1 to 6 stay in view, keeping the title, note and headers visible.
        ws.SheetView.FreezeRows(6);
        // Width is the header length plus 4, clamped to 12–28: LOT_ID (6) gets 12, and
        // MAX_TOTAL_NOTIONAL (18) gets 22.
        for (int c = 1; c <= headers.Count; c++)
            ws.Column(c).Width = Math.Clamp(headers[c - 1].Length + 4, 12, 28);
        ws.Row(6).Height = 30;
        ws.Range(6, 1, 6, cols).Style.Alignment.WrapText = true;
        return ws;
    }

    static void Set(IXLCell cell, object? value)
    {
        // Null and non-finite doubles such as NaN or infinity leave the cell empty. Dates, flags,
        // finite doubles and ints become typed cells, and any other type becomes invariant text,
        // so a decimal 1.5 is written as the string "1.5" rather than as a number.
        switch (value)
        {
            case null:
                break;
            case DateTime d:
                cell.Value = d;
                cell.Style.DateFormat.Format = "yyyy-mm-dd";
                break;
            case bool b:
                cell.Value = b;
                break;
            case double dbl when double.IsFinite(dbl):
                cell.Value = dbl;
                break;
            case double:
                break;
            case int i:
                cell.Value = i;
                break;
            default:
                cell.Value = Convert.ToString(value, Inv) ?? "";
                break;
        }
    }

    /// <summary>
    /// Applies the shared header band used on every table sheet and on both Start header rows.
    /// </summary>
    static void Header(IXLRange range)
    {
        range.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
    }

    /// <summary>
    /// Values must stay in ruleHeaders' order, because Table places them by position.
    /// </summary>
    internal static object?[] FutureRow(FutureRule r) =>
        [r.Id, r.Enabled, r.Currency, r.CurveId, r.PairMode, r.TenorPeriods, r.FirstPeriod, r.LastPeriod,
            r.IncludeAsOf, r.Direction, r.MarginBp, r.SpreadBp, r.MaxNotional, r.MaxTotalNotional, r.FeeBp];
}
