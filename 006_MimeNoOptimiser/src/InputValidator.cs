/*
 * Validates a parsed portfolio workbook and returns every finding as an Issue tagged ERROR,
 * WARNING or INFO, each with a sheet, a row (0 when no single row applies) and a field. Checks run
 * in stages. Required settings come first, then the setting values, and each stage returns early
 * on errors so that later stages can rely on AsOf, Months and BaseCurrency. Bond, curve, scenario
 * and constraint checks then collect every error instead of stopping at the first one. The
 * findings of four further validators are appended, followed by a fixed INFO note.
 */
namespace MimeNo.Optimiser;

public static class InputValidator
{
    /// <summary>
    /// Threshold on MAX_NOMINAL / MIN_INCREMENT above which a RoundLots warning is raised; for
    /// example 500,000,000 / 100 = 5,000,000 steps exceeds it, while 500,000,000 / 1,000 = 500,000
    /// does not.
    /// </summary>
    public const double FineLotGridSteps = 1_000_000.0;
    /// <summary>
    /// Settings that must also fit in an Int32, checked against int.MaxValue further down.
    /// </summary>
    private static readonly string[] IntegerSolverSettings = ["Threads", "FractionalMaxIterations", "NlpMaxEvaluations"];

    /// <summary>
    /// Held as text because they are compared with a constraint's METRIC string, not with a number.
    /// </summary>
    private static readonly string[] KeyRateTenors = ["2", "5", "10", "20"];

    /// <summary>
    /// Gathers issues rather than throwing. Exceptions raised while reading settings or checking
    /// one constraint become ERROR issues.
    /// </summary>
    public static List<Issue> Validate(PortfolioInput p)
    {
        // Runs on p before any check, so every later check sees the portfolio as ApplyBondTerms
        // leaves it.
        DerivativeAnalytics.ApplyBondTerms(p);
        var issues = new List<Issue>();
        void e(string sheet, int row, string field, string message) => issues.Add(new Issue("ERROR", sheet, row, field, message));
        void w(string sheet, int row, string field, string message) => issues.Add(new Issue("WARNING", sheet, row, field, message));
        // Grouping ignores case, so "A1" and "a1" count as duplicates. Blank identifiers group
        // together too. Row 0 is used because a group spans several rows.
        void NoBlankDuplicateIds(IEnumerable<string> ids, string sheet, string field)
        {
            foreach (var group in ids.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                e(sheet, 0, field, "Duplicate identifier " + group.Key + ".");
        }
        // True for an enabled HARD TOTAL rule on MARKET_VALUE with no filter or grouping whose
        // lower and upper bounds both equal p.Scale. A null bound never compares equal, so both
        // bounds must be filled in.
        bool IsExactMarketValueTarget(ConstraintRule c) => c.Enabled && c.HardSoft == "HARD" && c.Type == "TOTAL" && c.Metric == "MARKET_VALUE"
            && c.Filter == "" && c.GroupBy == "" && c.Lower == p.Scale && c.Upper == p.Scale;
        bool IsTotalMarketValueConstraint(ConstraintRule c) => c.Enabled && c.HardSoft == "HARD" && c.Type == "TOTAL" && c.Metric == "MARKET_VALUE"
            && c.Filter == "" && c.GroupBy == "" && c.Lower == p.Scale && c.Upper == p.Scale;
        foreach (var key in Schema.Settings)
            if (!p.Settings.ContainsKey(key)) e("Settings", 0, key, "Required setting is missing.");
        // Value checks below read settings by key, so they run only once every required key is
        // present.
        if (issues.Count > 0) return issues;

        try
        {
            var version = p.S("SchemaVersion");
            // Matches the exact text. "1" is accepted as well as "1.0".
            if (version is not ("1" or "1.0" or "1.1" or "2.0" or "2.1" or "2.2")) e("Settings", 0, "SchemaVersion", "Supported schema versions are 1.0, 1.1, 2.0, 2.1 and 2.2.");
            if (!Schema.Objectives.Contains(p.S("Objective"))) e("Settings", 0, "Objective", "Unknown objective.");
            // Text-valued settings are excluded. Every other required setting must be a finite
            // number.
            foreach (var key in Schema.Settings.Except(["SchemaVersion", "AsOfDate", "BaseCurrency", "Objective", "RoundLots"]))
                if (!double.IsFinite(p.N(key))) e("Settings", 0, key, "Setting must be finite.");
            foreach (var key in new[] { "NormalizationValue", "MinimumPortfolioValue", "TimeLimitSeconds", "FeasibilityTolerance", "FractionalTolerance", "NlpRelativeTolerance", "MinimumHoldingBasePar", "MinimumTradeBasePar" })
                if (p.N(key) <= 0) e("Settings", 0, key, "Setting must be positive.");
            if (p.N("FundingCash") < 0 || p.N("RiskAversion") < 0 || p.N("SoftTolerance") < 0)
                e("Settings", 0, "", "Funding, risk aversion and soft tolerance must be nonnegative.");
            // Months must lie in 1..1200, and the raw setting must equal p.Months.
            if (p.Months < 1 || p.Months > 1200 || p.N("CashflowHorizonMonths") != p.Months) e("Settings", 0, "CashflowHorizonMonths", "Use an integer from 1 to 1200 (up to 100 years).");
            foreach (var key in new[] { "Threads", "FractionalMaxIterations", "NlpMaxEvaluations" })
                if (p.N(key) < 1 || p.N(key) != Math.Floor(p.N(key))) e("Settings", 0, key, "Use a positive integer.");
            if (p.N("CvarAlpha") <= 0 || p.N("CvarAlpha") >= 1) e("Settings", 0, "CvarAlpha", "Use a confidence level strictly between zero and one.");
            if (p.N("MipRelativeGap") < 0 || p.N("MipRelativeGap") > 1) e("Settings", 0, "MipRelativeGap", "Use a number from zero to one.");
            if (p.N("FeasibilityTolerance") < 1e-10) e("Settings", 0, "FeasibilityTolerance", "HiGHS requires a tolerance of at least 1e-10.");
            // A magnitude above 1 usually means a percentage was typed; for example 4.2 is
            // rejected and 0.042 is accepted.
            if (Math.Abs(p.N("RiskFreeRate")) > 1.0) e("Settings", 0, "RiskFreeRate", "Use a decimal rate such as 0.042 for 4.2%.");
            if (IntegerSolverSettings.Any(k => p.N(k) > int.MaxValue)) e("Settings", 0, "", "Solver integer parameters exceed Int32 capacity.");
            // Case is folded here, so "true" passes. CreditCostHaircuts on the next line is
            // compared as entered, with "ON" used when the key is absent.
            if (!new[] { "TRUE", "FALSE", "1", "0" }.Contains(p.S("RoundLots").ToUpperInvariant())) e("Settings", 0, "RoundLots", "Use TRUE/FALSE.");
            if (!new[] { "ON", "OFF", "TRUE", "FALSE", "1", "0" }.Contains(p.OptionalS("CreditCostHaircuts", "ON"))) e("Settings", 0, "CreditCostHaircuts", "Use ON or OFF.");
            // Checked only when the key is present; otherwise the 0.10 default applies. A present
            // value must be finite and lie in (0, 1].
            if (p.Settings.ContainsKey("CostOfCapitalRate") && (!double.IsFinite(p.OptionalN("CostOfCapitalRate", 0.10))
                || p.OptionalN("CostOfCapitalRate", 0.10) <= 0 || p.OptionalN("CostOfCapitalRate", 0.10) > 1))
                e("Settings", 0, "CostOfCapitalRate", "Use a decimal hurdle rate above zero, such as 0.10 for 10%.");
            var capitalMeasure = p.OptionalS("CapitalCostMeasure", "CAPITAL");
            // A blank value or CAPITAL is always accepted. Any other name must match a
            // CoefficientDefinitions measure, ignoring case.
            if (capitalMeasure is not ("" or "CAPITAL")
                && !p.CoefficientDefinitions.Any(d => d.Measure.Equals(capitalMeasure, StringComparison.OrdinalIgnoreCase)))
                e("Settings", 0, "CapitalCostMeasure", "Use CAPITAL (CAPITAL_FACTOR × market value) or a measure on CoefficientDefinitions.");
            foreach (var key in new[] { "LiquidityMaxShareOfOutstanding", "LiquidityAdvMultiple", "LiquidityMinimumOutstanding" })
                if (p.Settings.ContainsKey(key) && (!double.IsFinite(p.OptionalN(key, 0)) || p.OptionalN(key, 0) < 0))
                    e("Settings", 0, key, "Use zero (off) or a positive number.");
            if (p.OptionalN("LiquidityMaxShareOfOutstanding", 0) > 1)
                e("Settings", 0, "LiquidityMaxShareOfOutstanding", "Use a fraction of the amount outstanding, such as 0.025 for 2.5%.");
            // Reads AsOf for its side effect only, so any exception from deriving the date is
            // caught below as a Settings error.
            _ = p.AsOf;
        }
        catch (Exception ex) { e("Settings", 0, "", ex.Message); return issues; }
        // Everything after this point depends on valid settings, such as AsOf, Months and
        // BaseCurrency.
        if (issues.Any(x => x.Severity == "ERROR")) return issues;

        NoBlankDuplicateIds(p.Bonds.Select(b => b.Id), "Bonds", "LOT_ID");
        NoBlankDuplicateIds(p.Fx.Select(f => f.Currency), "FX", "CRNCY");
        NoBlankDuplicateIds(p.Scenarios.Select(s => s.Id), "Scenarios", "SCENARIO_ID");
        NoBlankDuplicateIds(p.Constraints.Select(c => c.Id), "Constraints", "CONSTRAINT_ID");
        NoBlankDuplicateIds(p.RiskFactors.Select(f => f.Id), "RiskFactors", "FACTOR_ID");
        NoBlankDuplicateIds(p.CustomFields.Select(f => f.Name), "BondFields", "FIELD_NAME");
        // A constraint/lot pair is joined into one key, so the same lot may appear under different
        // CUSTOM constraints but only once per constraint.
        NoBlankDuplicateIds(p.CustomTerms.Select(t => t.ConstraintId + "::" + t.LotId), "CustomTerms", "CONSTRAINT_ID/LOT_ID");

        // Currency lookups through this set ignore case. The base-currency rate check below
        // compares codes exactly.
        var currencies = p.Fx.Select(f => f.Currency).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!currencies.Contains(p.BaseCurrency)) e("FX", 0, "CRNCY", "Base currency is missing.");
        foreach (var fx in p.Fx)
        {
            if (!double.IsFinite(fx.Rate) || fx.Rate <= 0) e("FX", 0, "BASE_PER_UNIT", "FX rates must be positive.");
            if (fx.AsOfDate.Date != p.AsOf) e("FX", 0, "AS_OF_DATE", "FX date must equal AsOfDate.");
            if (fx.Currency == p.BaseCurrency && Math.Abs(fx.Rate - 1) > 1e-12) e("FX", 0, "BASE_PER_UNIT", "Base-currency FX rate must be 1.");
        }
        if (p.Bonds.Count == 0 || p.Bonds.Count > 50000) e("Bonds", 0, "LOT_ID", "Use 1 to 50,000 rows.");
        foreach (var b in p.Bonds)
        {
            // Every schema text field except NOTES must be non-blank.
            foreach (var text in Schema.TextFields.Except(["NOTES"]).Where(key => b.T(key).Length == 0))
                e("Bonds", b.ExcelRow, text, "Required text is blank.");
            if (!currencies.Contains(b.T("CRNCY"))) e("Bonds", b.ExcelRow, "CRNCY", "Currency has no FX rate.");
            if (b.Numbers.Values.Any(x => !double.IsFinite(x))) e("Bonds", b.ExcelRow, "", "All numeric inputs must be finite.");
            foreach (var field in p.CustomFields)
            {
                if (field.DataType is "NUMBER" or "BOOLEAN" && !b.Numbers.ContainsKey(field.Name)) e("Bonds", b.ExcelRow, field.Name, "Custom numeric/boolean value is required.");
                if (field.DataType == "DATE" && !b.Dates.ContainsKey(field.Name)) e("Bonds", b.ExcelRow, field.Name, "Custom date value is required.");
            }
            foreach (var key in new[] { "PX_DIRTY", "BOOK_PX", "MAX_NOMINAL", "MIN_INCREMENT", "AMT_OUTSTANDING" })
                if (b.N(key) <= 0) e("Bonds", b.ExcelRow, key, "Value must be positive.");
            foreach (var key in new[] { "EXISTING_NOMINAL", "MIN_NOMINAL", "BUY_CAP_NOMINAL", "SELL_CAP_NOMINAL", "MIN_PIECE", "HALF_SPREAD_BP", "DUR_ADJ_MID", "SPREAD_DUR", "CONVEXITY", "BENCHMARK_WEIGHT", "IDIO_VOL_1Y", "AVG_DAILY_VOLUME" })
                if (b.N(key) < 0) e("Bonds", b.ExcelRow, key, "Value must be nonnegative.");
            // Rates are decimals, so any magnitude above 1 is rejected; 0.05 passes and 5 fails.
            foreach (var key in new[] { "CPN", "BOOK_YIELD", "YLD_YTM_MID", "YLD_YTW", "EXPECTED_RETURN_1Y" })
                if (Math.Abs(b.N(key)) > 1) e("Bonds", b.ExcelRow, key, "Enter a decimal rate such as 0.05 for 5%.");
            foreach (var key in new[] { "PD_1Y", "LGD", "CAPITAL_FACTOR", "COLLATERAL_HAIRCUT" })
                if (b.N(key) < 0 || b.N(key) > 1) e("Bonds", b.ExcelRow, key, "Use a fraction between zero and one.");
            if (b.N("MGMT_FEE_BP") < 0 || b.N("MGMT_FEE_BP") >= 10000)
                e("Bonds", b.ExcelRow, "MGMT_FEE_BP", "Enter the annual fee in basis points of market value (0 or more, below 10,000).");
            var table = b.T("CREDIT_COST_TABLE");
            if (table != null && table.Length > 0 && !p.CreditCostTables.Any(c => c.TableId.Equals(table, StringComparison.OrdinalIgnoreCase)))
                e("Bonds", b.ExcelRow, "CREDIT_COST_TABLE", "Table " + table + " is not on the CreditCostTables sheet.");
            if (b.N("HALF_SPREAD_BP") >= 10000) e("Bonds", b.ExcelRow, "HALF_SPREAD_BP", "Half spread must be less than 10,000 basis points.");
            if (b.N("MIN_NOMINAL") > b.N("MAX_NOMINAL")) e("Bonds", b.ExcelRow, "MIN_NOMINAL", "Minimum exceeds maximum.");
            // Dirty price must equal clean plus accrued within 0.001; for example PX_MID 99.5 with
            // ACCRUED_INT 1.25 requires PX_DIRTY 100.75.
            if (Math.Abs(b.N("PX_DIRTY") - b.N("PX_MID") - b.N("ACCRUED_INT")) > 0.001)
                e("Bonds", b.ExcelRow, "PX_DIRTY", "Dirty price must equal clean price plus accrued interest.");
            // Requires issue < maturity, AsOf < next coupon ≤ maturity, and maturity after AsOf.
            // Every failure is reported under MATURITY.
            if (b.D("MATURITY") <= p.AsOf || b.D("ISSUE_DT") >= b.D("MATURITY") || b.D("NXT_CPN_DT") <= p.AsOf || b.D("NXT_CPN_DT") > b.D("MATURITY"))
                e("Bonds", b.ExcelRow, "MATURITY", "Check issue date, next coupon and maturity against AsOfDate.");
            var source = PlanningMath.Source(p, b);
            // MATRIX and TOTAL_MATRIX sources count as a dated path without any overrides.
            var dated = source is "MATRIX" or "TOTAL_MATRIX";
            // Overrides are collected only when the lot's source is DATED_OVERRIDE; for other
            // sources the list stays empty.
            var overrides = p.CashflowOverrides.Where(f => f.LotId == b.Id && source == "DATED_OVERRIDE").ToList();
            if (overrides.Count > 0 && !b.B("PERPETUAL"))
            {
                // Principal per 100 nominal must total 100 within 1e-3 for a nonlinked lot; for
                // example flows of 40 and 60 pass, while 40 and 50 (total 90) fail. A linked lot
                // only needs a positive total. Perpetual lots skip both checks.
                double principal = overrides.Sum(f => f.PrincipalPer100);
                if ((!b.B("INFLATION_LINKED") && Math.Abs(principal - 100.0) > 1e-3)
                    || (b.B("INFLATION_LINKED") && principal <= 0))
                    e("CashflowOverrides", overrides.FirstOrDefault(f => f.PrincipalExcelRow > 0)?.PrincipalExcelRow ?? overrides[0].ExcelRow, "PRINCIPAL_PER_100",
                        $"Lot {b.Id}: override principal totals {principal:G17} per 100 nominal; a nonlinked path redeems 100 and a linked path has positive already-indexed redemption.");
                // Only the earliest override dated after maturity is reported.
                var late = overrides.Where(f => f.Date > b.D("MATURITY")).OrderBy(f => f.Date).FirstOrDefault();
                if (late != null)
                    e("CashflowOverrides", late.ExcelRow, "PAYMENT_DATE",
                        $"Lot {b.Id}: override payment {late.Date:yyyy-MM-dd} is after MATURITY {b.D("MATURITY"):yyyy-MM-dd} on Bonds row {b.ExcelRow}. Correct the maturity or the override path.");
            }
            var hasDatedPath = dated || overrides.Count > 0;
            var integratedTerms = DerivativeAnalytics.Terms(p, b) != null;
            // Without a dated path, callable, putable or perpetual bonds are rejected. Floating or
            // inflation-linked bonds are rejected only when BondTerms supplies no terms.
            if (!hasDatedPath && (b.B("CALLABLE") || b.B("PUTABLE") || b.B("PERPETUAL") || (!integratedTerms && (b.T("COUPON_TYPE") != "FIXED" || b.B("INFLATION_LINKED")))))
                e("Bonds", b.ExcelRow, "COUPON_TYPE", "Floating/linked AUTO bonds need BondTerms. Callable, putable and perpetual bonds need a complete supplied path.");
            // Without a dated path, the error fires when the day count is not 30/360 and no
            // BondTerms exist, or whenever the frequency is not 1, 2, 4 or 12.
            if (!hasDatedPath && (!integratedTerms && b.T("DAY_COUNT") != "30/360" || b.N("CPN_FREQ") is not (1 or 2 or 4 or 12)))
                e("Bonds", b.ExcelRow, "CPN_FREQ", "Automatic schedules use frequency 1, 2, 4 or 12. Add BondTerms for explicit day-count conventions.");
            if (!hasDatedPath && !integratedTerms && b.N("CPN_FREQ") is 1 or 2 or 4 or 12)
            {
                // Steps from NXT_CPN_DT in 12/frequency months until maturity is reached. For
                // example, next coupon 2025-03-15 at frequency 2 gives 2025-09-15, 2026-03-15,
                // 2026-09-15, then 2027-03-15, which matches a 2027-03-15 maturity. Each date is
                // computed from the anchor, not from the previous date, so month-end clamping does
                // not drift. The guard caps the loop at 2400 steps.
                var candidate = b.D("NXT_CPN_DT"); int step = 12 / (int)b.N("CPN_FREQ"); int guard = 0;
                while (candidate < b.D("MATURITY") && guard++ < 2400) candidate = b.D("NXT_CPN_DT").AddMonths(step * guard);
                if (candidate != b.D("MATURITY")) e("Bonds", b.ExcelRow, "NXT_CPN_DT", "Maturity must lie on the regular coupon schedule. Supply overrides for stubs.");
            }

            // A lot with an existing holding may not also be a purchase candidate.
            if (b.N("EXISTING_NOMINAL") > 0 && b.B("ALLOW_BUY"))
                e("Bonds", b.ExcelRow, "ALLOW_BUY", "Existing book lots are sell-only. Add a separate new lot for purchases at the acquisition book price and yield.");
            if (!b.B("INCLUDE") && (b.N("EXISTING_NOMINAL") > 0 || b.N("BENCHMARK_WEIGHT") > 0)) e("Bonds", b.ExcelRow, "INCLUDE", "Excluded rows cannot contain existing holdings or benchmark weight.");
            if (b.B("LOCKED") && (!b.B("ELIGIBLE") || b.N("EXISTING_NOMINAL") > b.N("MAX_NOMINAL")))
                e("Bonds", b.ExcelRow, "LOCKED", "Locked holding conflicts with eligibility or maximum.");
            // A lot counts as fixed when it is LOCKED, ineligible, or has MIN_NOMINAL ≥
            // MAX_NOMINAL. Such lots skip the grid check below.
            var locked = b.B("LOCKED") || !b.B("ELIGIBLE") || b.N("MIN_NOMINAL") >= b.N("MAX_NOMINAL");
            // Existing nominal must be a whole number of increments within 1e-6; for example
            // 250,000 / 1,000 = 250 passes, while 250,500 / 1,000 = 250.5 fails.
            if (p.B("RoundLots") && !locked && Math.Abs((b.N("EXISTING_NOMINAL") / b.N("MIN_INCREMENT")) - Math.Round(b.N("EXISTING_NOMINAL") / b.N("MIN_INCREMENT"))) > 1e-6)
                e("Bonds", b.ExcelRow, "MIN_INCREMENT", "Existing nominal must lie on the lot grid when RoundLots is TRUE.");
        }
        // Weights are summed across all rows, including excluded ones, which already must carry
        // zero weight.
        if (Math.Abs(p.Bonds.Sum(b => b.N("BENCHMARK_WEIGHT")) - 1) > 1e-8) e("Bonds", 0, "BENCHMARK_WEIGHT", "Benchmark weights must sum to 1.");

        foreach (var table in p.CreditCostTables.GroupBy(c => c.TableId, StringComparer.OrdinalIgnoreCase))
        {
            var years = table.Select(c => c.TenorYear).ToList();
            // Tenors must be exactly 1..n with no repeats; {1,2,3} passes, {1,2,4} fails on the
            // maximum and {2,3} fails on the minimum. A blank TABLE_ID skips the tenor test.
            if (table.Key.Length == 0) e("CreditCostTables", table.First().ExcelRow, "TABLE_ID", "TABLE_ID cannot be blank.");
            else if (years.Distinct().Count() != years.Count || years.Min() != 1 || years.Max() != years.Count)
                e("CreditCostTables", table.First().ExcelRow, "TENOR_YEAR", "Table " + table.Key + ": enter each tenor year once, from 1 without gaps.");
            foreach (var point in table.Where(c => !double.IsFinite(c.AnnualCost) || c.AnnualCost < 0 || c.AnnualCost >= 1))
                e("CreditCostTables", point.ExcelRow, "ANNUAL_COST", $"Table {table.Key} year {point.TenorYear}: enter the annual cost as a decimal from 0 to below 1 (0.0025 for 25 bp).");
        }
        if (!p.PlanningEnabled && p.Bonds.Any(b => b.N("MGMT_FEE_BP") > 0))
            w("Bonds", 0, "MGMT_FEE_BP", "Management fees are paid from the cash ledger of schema 2.x workbooks only; in this workbook they reduce the yield, spread, income and return objectives only.");

        // Each bond currency, plus the base currency, needs points from a single curve ID with at
        // least two distinct tenors.
        foreach (var ccy in p.Bonds.Select(b => b.T("CRNCY")).Append(p.BaseCurrency).Distinct())
        {
            var points = p.Curves.Where(c => c.Currency == ccy).OrderBy(c => c.TenorYears).ToList();
            if (points.Count < 2 || points.Select(c => c.CurveId).Distinct().Count() != 1) e("Curves", 0, "CRNCY", "Supply one curve with at least two tenors for " + ccy + ".");
            if (points.Select(c => c.TenorYears).Distinct().Count() != points.Count) e("Curves", 0, "TENOR_YEARS", "Duplicate tenor for " + ccy + ".");
        }
        foreach (var c in p.Curves)
            if (c.TenorYears < 0 || !double.IsFinite(c.ZeroRate) || Math.Abs(c.ZeroRate) > 1 || c.AsOfDate != p.AsOf) e("Curves", 0, "", "Use nonnegative tenors, decimal rates and the same AsOfDate.");
        if (p.Scenarios.Count == 0 || Math.Abs(p.Scenarios.Sum(s => s.Probability) - 1) > 1e-8) e("Scenarios", 0, "PROBABILITY", "Scenario probabilities must sum to 1.");
        foreach (var s in p.Scenarios)
            if (s.Probability < 0 || s.FxShockPct <= -1 || s.DefaultLossPct < 0 || s.DefaultLossPct > 1)
                e("Scenarios", 0, "", "Invalid scenario probability, FX shock or haircut.");
        // The cash horizon ends on the last day of month Months counted from the start of the AsOf
        // month; for example AsOf 2025-06-18 with 12 months gives 2025-06-01 + 12 months - 1 day =
        // 2026-05-31.
        var cashEnd = new DateTime(p.AsOf.Year, p.AsOf.Month, 1).AddMonths(p.Months).AddDays(-1);
        foreach (var l in p.Liabilities)
            if (l.Date <= p.AsOf || l.Date > cashEnd || l.Amount < 0 || !currencies.Contains(l.Currency))
                e("Liabilities", 0, "", "Liability date, amount or currency is invalid or outside the cash horizon.");
        // Lot lookups here match identifiers exactly, including case.
        var lotIds = p.Bonds.Select(b => b.Id).ToHashSet();
        foreach (var f in p.CashflowOverrides)
            if (!lotIds.Contains(f.LotId) || f.Date <= p.AsOf || !double.IsFinite(f.CouponPer100) || !double.IsFinite(f.PrincipalPer100) || f.PrincipalPer100 < 0)
                e("CashflowOverrides", f.ExcelRow, "", "Invalid lot, date or cash flow for " + f.LotId + ".");
        foreach (var t in p.CustomTerms)
            if (!lotIds.Contains(t.LotId) || !p.Constraints.Any(c => c.Id == t.ConstraintId && c.Type == "CUSTOM")) e("CustomTerms", 0, "", "Every term must reference a bond lot and a CUSTOM constraint.");
        foreach (var f in p.RiskFactors)
            if (f.AnnualVolatility < 0 || f.Type is not ("MARKET" or "DURATION" or "SPREAD_DURATION" or "COUNTRY" or "SECTOR" or "CURRENCY"))
                e("RiskFactors", 0, "", "Unknown factor type or negative volatility.");
        if (p.RiskFactors.Count == 0) e("RiskFactors", 0, "FACTOR_ID", "Supply at least one risk factor.");

        // Each enabled constraint is checked in its own try. The first failed rule throws, and
        // only that message is recorded, prefixed with the constraint ID. Disabled constraints are
        // skipped.
        foreach (var c in p.Constraints.Where(c => c.Enabled))
            try
            {
                if (!Schema.Types.Contains(c.Type)) throw new InvalidDataException("Unknown constraint type " + c.Type + ".");
                if (string.IsNullOrWhiteSpace(c.Id)) throw new InvalidDataException("Constraint ID cannot be blank.");
                if (c.Lower is null && c.Upper is null && c.BoundSchedule == "") throw new InvalidDataException("Specify a lower or upper bound, or BOUND_SCHEDULE.");
                // Comparisons on nullable bounds are false when either bound is null, so this
                // fires only when both are set.
                if (c.Lower > c.Upper) throw new InvalidDataException("Lower bound exceeds upper bound.");
                if (c.HardSoft is not ("HARD" or "SOFT") || c.Penalty <= 0) throw new InvalidDataException("Use HARD/SOFT and a positive penalty.");
                // Run-off bases need a PERIOD_END inside [AsOf, cashEnd]. A missing PERIOD_START
                // compares false and so passes.
                if (Schema.IsRunoff(c.Basis))
                {
                    if (c.Type != "AVERAGE" && c.Type != "CONCENTRATION") throw new InvalidDataException("RUNOFF_VALUE and RUNOFF_PAR weight AVERAGE and CONCENTRATION rules only.");
                    if (c.End == null || c.Start > c.End || c.Start < p.AsOf || c.End > cashEnd) throw new InvalidDataException("A run-off rule needs PERIOD_END (and optionally PERIOD_START) inside the cash horizon.");
                }
                else if (c.Basis == "LIABILITY_SHARE")
                {
                    if (c.Type != "FUTURE_NOTIONAL") throw new InvalidDataException("LIABILITY_SHARE is the basis of FUTURE_NOTIONAL rules only.");
                    if (!p.PlanningEnabled || p.Liabilities.Count == 0) throw new InvalidDataException("LIABILITY_SHARE needs a schema 2.x workbook with liability payments.");
                    if (new double?[] { c.Lower, c.Upper }.Any(v => v.HasValue && v.Value < 0)) throw new InvalidDataException("A share of the liability outgo cannot be negative.");
                }
                else if (c.Basis != "MARKET_VALUE" && c.Basis != "BOOK_VALUE" && c.Basis != "PAR")
                    throw new InvalidDataException("Use MARKET_VALUE, BOOK_VALUE or PAR as basis (or RUNOFF_VALUE / RUNOFF_PAR, LIABILITY_SHARE where they apply).");
                if (c.Type == "COLLATERAL")
                {
                    if (c.GroupBy != "") throw new InvalidDataException("Leave GROUP_BY blank for COLLATERAL.");
                    if (c.Scenario != "" && !p.Scenarios.Any(s => s.Id == c.Scenario)) throw new InvalidDataException("Unknown scenario ID.");
                    if (c.Metric != "" && p.FieldType(c.Metric) != "NUMBER") throw new InvalidDataException("COLLATERAL's METRIC names the numeric haircut field (blank = COLLATERAL_HAIRCUT).");
                }
                // Parsing errors from the filter text are caught like any other rule failure.
                var filter = BondFilter.Parse(c.Filter, p);
                // Cash-balance, CVaR and future-notional rules need no matching bond; every other
                // type must match at least one included bond.
                if (!p.Bonds.Any(b => b.B("INCLUDE") && filter(b)) && c.Type != "CASH_BALANCE" && c.Type != "CVAR" && c.Type != "FUTURE_NOTIONAL")
                    throw new InvalidDataException("Filter matches no included bonds.");
                if (c.GroupBy != "" && p.FieldType(c.GroupBy) != "TEXT") throw new InvalidDataException("GROUP_BY must name a built-in or custom text field.");
                if (c.GroupBy != "" && c.Type is not ("CONCENTRATION" or "AVERAGE" or "TOTAL" or "FIELD_SUM" or "HOLDINGS_COUNT" or "TRADE_COUNT"))
                    throw new InvalidDataException("This constraint type does not support GROUP_BY.");
                if (c.Type == "TOTAL" && !Schema.TotalMetrics.Contains(c.Metric)) throw new InvalidDataException("Unknown TOTAL metric.");
                if ((c.Type is "AVERAGE" or "FIELD_SUM") && p.FieldType(c.Metric) is not ("NUMBER" or "BOOLEAN"))
                    throw new InvalidDataException("AVERAGE and FIELD_SUM require a built-in or custom numeric/boolean Bonds field.");
                // A null lower bound passes, and a missing upper bound is treated as 1.
                if (c.Type == "CONCENTRATION" && (c.Lower < 0 || (c.Upper ?? 1) > 1)) throw new InvalidDataException("Concentrations are decimal fractions from 0 to 1.");
                if (c.Type is "CASHFLOW" or "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW")
                {
                    if (c.Start is null || c.End is null || c.Start > c.End) throw new InvalidDataException("Specify an inclusive start and end date.");
                    if (c.Type == "CASHFLOW" && c.Metric is not ("TOTAL" or "COUPON" or "PRINCIPAL")) throw new InvalidDataException("CASHFLOW metric is TOTAL, COUPON or PRINCIPAL.");
                    if (c.Type == "CASH_BALANCE" && (c.Start < p.AsOf || c.End > cashEnd)) throw new InvalidDataException("Cash balance dates must be inside the cash horizon.");
                    if (c.Scenario is not ("" or "BASE")) throw new InvalidDataException("Cashflow rules use the supplied deterministic path. Price-stress scenarios do not change cashflows.");
                    if (c.Type == "CASH_BALANCE" && c.Filter != "") throw new InvalidDataException("Cash balance rules apply to currency accounts. Leave FILTER blank.");
                }
                if (c.Type == "SCENARIO_LOSS" && !p.Scenarios.Any(s => s.Id == c.Scenario)) throw new InvalidDataException("Unknown scenario ID.");
                if ((c.Type == "TURNOVER" || c.Type == "CVAR") && c.Lower is not null) throw new InvalidDataException("TURNOVER and CVAR support upper bounds only.");
                if (c.Type == "CVAR" && c.Filter != "") throw new InvalidDataException("CVAR applies to the complete bond portfolio. Leave FILTER blank.");
                // Bounds such as 3 pass, while 2.5 or -1 fail.
                if (c.Type is "HOLDINGS_COUNT" or "TRADE_COUNT" && new[] { c.Lower, c.Upper }.Any(x => x.HasValue && (x.Value < 0 || x.Value != Math.Floor(x.Value)))) throw new InvalidDataException("Count limits must be nonnegative integers.");
                if (c.Type == "CUSTOM" && !p.CustomTerms.Any(t => t.ConstraintId == c.Id)) throw new InvalidDataException("CUSTOM requires rows on CustomTerms.");
                if (c.Type == "KEY_RATE_DV01" && !KeyRateTenors.Contains(c.Metric)) throw new InvalidDataException("KEY_RATE_DV01 metric is a tenor: 2, 5, 10 or 20 years.");
                if (c.Type is "KEY_RATE_DV01" or "SCENARIO_LOSS" or "CUSTOM" && c.GroupBy != "") throw new InvalidDataException("Leave GROUP_BY blank for this type.");
                // Only a warning. It is reached only when no earlier rule for this constraint
                // threw.
                if (c.Type is "CASHFLOW" or "CASH_BALANCE" && c.Start > cashEnd) w("Constraints", c.ExcelRow, "PERIOD_START", "Cashflow constraint lies beyond the cash account horizon.");
            }
            catch (Exception ex) { e("Constraints", c.ExcelRow, "", c.Id + ": " + ex.Message); }
        // Count constraints need integer variables, so they force integer modelling just as
        // RoundLots does.
        var roundLots = p.B("RoundLots") || p.Constraints.Any(c => c.Enabled && c.Type is "HOLDINGS_COUNT" or "TRADE_COUNT");
        var quadraticObjective = p.S("Objective") is "MIN_VARIANCE" or "MIN_TRACKING_ERROR" or "MAX_MEAN_VARIANCE";
        // Any integer modelling combined with a quadratic objective would give a mixed-integer
        // quadratic model, which is rejected.
        if (roundLots && quadraticObjective)
            e("Settings", 0, "Objective", "HiGHS does not support mixed-integer quadratic models. Disable lot/count constraints or select a linear objective.");
        if (p.B("RoundLots"))
        {
            var fine = p.Bonds.Where(b => b.B("INCLUDE") && b.N("MIN_INCREMENT") > 0
                && b.N("MAX_NOMINAL") / b.N("MIN_INCREMENT") > FineLotGridSteps).ToList();
            if (fine.Count > 0)
                w("Bonds", fine[0].ExcelRow, "MIN_INCREMENT",
                    $"With RoundLots, {fine.Count} lot(s) can hold more than {FineLotGridSteps:N0} steps of MIN_INCREMENT (up to {fine.Max(b => b.N("MAX_NOMINAL") / b.N("MIN_INCREMENT")):N0}). Such a fine lot grid can make the integer model fail numerically; enter the dealing increment, for example 1,000 nominal.");
        }
        if (p.S("Objective") == "MAX_RETURN_TO_RISK")
        {
            // The return-to-risk objective allows neither integer variables nor SOFT rules.
            if (roundLots || p.Constraints.Any(c => c.Enabled && c.HardSoft == "SOFT"))
                e("Settings", 0, "Objective", "The nonlinear objective requires continuous holdings and HARD constraints.");
        }
        if (p.S("Objective") == "MAX_RETURN_TO_RISK" && !p.Constraints.Any(IsExactMarketValueTarget))
            e("Settings", 0, "Objective", "MAX_RETURN_TO_RISK requires total market value fixed at NormalizationValue.");
        // Uses the same test as the exact-market-value helper: an enabled HARD total on
        // MARKET_VALUE fixed at p.Scale.
        if (quadraticObjective && !p.Constraints.Any(IsTotalMarketValueConstraint))
            e("Settings", 0, "Objective", "Quadratic risk objectives require total market value fixed at NormalizationValue, so monetary exposures equal portfolio weights.");
        // No error when there are no liabilities: the capital cost still ranks candidates.
        if (p.S("Objective") == "MIN_FUNDING_AND_CAPITAL_COST" && p.Liabilities.Count == 0)
            w("Settings", 0, "Objective", "MIN_FUNDING_AND_CAPITAL_COST finds the cheapest portfolio that meets the liability payments; with none, it only weighs the capital cost against the day-one cash.");
        // Any enabled unfiltered TOTAL MARKET_VALUE rule with equal, non-null bounds fixes the
        // objective's value, whether it is HARD or SOFT.
        if (p.S("Objective") == "MIN_MARKET_VALUE" && p.Constraints.Any(c => c.Enabled && c.Type == "TOTAL"
            && c.Metric == "MARKET_VALUE" && c.Filter == "" && c.Lower is not null && c.Lower == c.Upper))
            w("Constraints", 0, "LOWER/UPPER", "Total market value is fixed, so MIN_MARKET_VALUE is constant. Change that constraint for a meaningful cost-minimisation run.");
        if (p.Bonds.Any(b => b.N("IDIO_VOL_1Y") == 0)) w("Bonds", 0, "IDIO_VOL_1Y", "Zero idiosyncratic volatility can make the covariance matrix singular.");
        // These validators run even when errors were already found, and their issues are appended
        // in this order.
        issues.AddRange(ScenarioInputs.ValidateGroupOverrides(p));
        issues.AddRange(PlanningValidator.Validate(p));
        issues.AddRange(DerivativeValidator.Validate(p));
        issues.AddRange(ModelInputsValidator.Validate(p));
        // Added on every call that reaches this point, whatever else was found.
        issues.Add(new Issue("INFO", "Workbook", 0, "Cashflow assumptions", "BondTerms controls explicit rate and index projections. AUTO cashflows without BondTerms use regular 30/360 coupons. Dated bond paths settle on their supplied dates; matrix and swap paths settle at bucket end. No holiday adjustment is applied. Cash solvency is checked at every model event."));
        return issues;
    }
}
