/*
 * Turns generated lot data and portfolio state into optimiser inputs: a settings dictionary, one
 * Bond record per lot, default constraint rules, and a fixed set of scenarios and risk factors.
 * Price and CouponDates derive dirty price, accrued interest, yield, duration and convexity from a
 * zero curve plus a spread. The rating helpers turn labels into ranks, scores, spread factors and
 * default probabilities. HoldingsValue, TradingAllowance, RequiredFundingCash and
 * StandardConstraints read a PortfolioInput that already holds bonds, FX rates and liabilities;
 * their book sums count bonds with INCLUDE set and positive EXISTING_NOMINAL.
 */
using System.Globalization;

namespace MimeNo.Optimiser
{
    /// <summary>
    /// Builds the working input set (settings, bonds, constraints and risk scenarios) for a small generated portfolio.
    /// </summary>
    public static class GeneratedInputs
    {
        /// <summary>
        /// Used for every number and date format here so the output text does not depend on the
        /// thread's current culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string AssetIdField = "SCR_ASSET_ID", CicField = "SCR_CIC", AssetClassField = "SCR_ASSET_CLASS";

        /// <summary>
        /// Builds a case-insensitive key/value map. Most entries are fixed text; only the as-of
        /// date, currency, objective, funding, normalisation and horizon come from the arguments.
        /// </summary>
        public static Dictionary<string, string> Settings(DateTime asOf, string baseCurrency, double normalization,
            double fundingCash, int months, string objective = "MAX_MARKET_YIELD")
        {
            // The "R" round-trip format lets a parser read back the exact same double.
            string N(double v) => v.ToString("R", Inv);
            // Normalisation is rounded to two decimals and floored at 1, so 0.4 becomes 1 and
            // 12345.678 becomes 12345.68. MinimumPortfolioValue is 1% of this, rounded and at
            // least 1, so 12345.68 gives 123.
            var value = Math.Max(1, Math.Round(normalization, 2));
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["SchemaVersion"] = "2.2", ["AsOfDate"] = asOf.ToString("yyyy-MM-dd", Inv), ["BaseCurrency"] = baseCurrency.ToUpperInvariant(),
                ["Objective"] = objective, ["FundingCash"] = N(Math.Max(0, fundingCash)), ["NormalizationValue"] = N(value),
                ["MinimumPortfolioValue"] = N(Math.Max(1, Math.Round(value * 0.01))), ["CashflowHorizonMonths"] = Math.Clamp(months, 1, 1200).ToString(Inv),
                ["TimeLimitSeconds"] = "120", ["Threads"] = "1", ["MipRelativeGap"] = "0.0001", ["FeasibilityTolerance"] = "1E-07",
                ["FractionalTolerance"] = "1E-09", ["FractionalMaxIterations"] = "30", ["SoftTolerance"] = "1E-08", ["RoundLots"] = "FALSE",
                ["MinimumHoldingBasePar"] = "10000", ["MinimumTradeBasePar"] = "10000", ["CvarAlpha"] = "0.95", ["RiskAversion"] = "20",
                ["RiskFreeRate"] = "0.03", ["NlpMaxEvaluations"] = "300", ["NlpRelativeTolerance"] = "1E-06", ["CalendarFrequency"] = "ANNUAL",
                ["LiabilityCurrencyMode"] = "POOLED_BASE", ["FxProjectionMode"] = "STATIC", ["CashCarryMode"] = "CURVE",
                ["MaximumInitialFunding"] = N(Math.Round(Math.Max(fundingCash, value) * 2))
            };
        }

        /// <summary>
        /// Copies a generated lot into the text, date and number maps of a new Bond. It upper-cases
        /// the coded fields and clamps numeric inputs into their valid ranges.
        /// </summary>
        public static Bond Bond(GeneratedLot lot)
        {
            var b = new Bond();
            void T(string field, string value) => b.Text[field] = value;
            void N(string field, double value) => b.Numbers[field] = value;
            // An empty ISIN falls back to the lot ID, and on the next line an empty parent falls
            // back to the issuer. This keeps the identifier and group-by fields non-empty.
            T("LOT_ID", lot.LotId); T("ID_ISIN", lot.Isin.Length > 0 ? lot.Isin : lot.LotId); T("SECURITY_NAME", lot.Name);
            T("ISSUER_ID", lot.IssuerId); T("PARENT_ID", lot.ParentId.Length > 0 ? lot.ParentId : lot.IssuerId);
            T("CNTRY_OF_RISK", lot.Country.ToUpperInvariant()); T("COUNTRY", lot.Country.ToUpperInvariant());
            T("REGION", lot.Region.ToUpperInvariant()); T("INDUSTRY_SECTOR", lot.Sector.ToUpperInvariant());
            T("RTG_SP", lot.Rating.ToUpperInvariant()); T("CRNCY", lot.Currency.ToUpperInvariant());
            T("SECURITY_TYP", lot.SecurityType.ToUpperInvariant()); T("COUPON_TYPE", lot.CouponType.ToUpperInvariant());
            // DAY_COUNT and NOTES keep their original case; the other coded text fields are
            // upper-cased.
            T("DAY_COUNT", lot.DayCount); T("SENIORITY", lot.Seniority.ToUpperInvariant()); T("COLLATERAL_TYPE", lot.Collateral.ToUpperInvariant());
            T("LIQUIDITY_BUCKET", lot.LiquidityBucket.ToUpperInvariant()); T("NOTES", lot.Notes); T("CASHFLOW_SOURCE", lot.CashflowSource.ToUpperInvariant());
            b.Dates["ISSUE_DT"] = lot.IssueDate.Date; b.Dates["NXT_CPN_DT"] = lot.NextCouponDate.Date; b.Dates["MATURITY"] = lot.Maturity.Date;
            // Accrued interest is clamped at zero and rounded to six decimals before the clean
            // price is derived. For example, dirty 101.25 and accrued 0.75 give PX_MID 100.5.
            var accrued = Math.Round(Math.Max(0, lot.AccruedInterest), 6);
            var dirty = Math.Round(lot.DirtyPrice, 6);
            N("RATING_SCORE", lot.RatingScore); N("CPN", lot.Coupon); N("CPN_FREQ", lot.Frequency);
            N("PX_MID", Math.Round(dirty - accrued, 6)); N("ACCRUED_INT", accrued); N("PX_DIRTY", dirty);
            // A book price that is zero or negative falls back to the clean price. On the next
            // line, a zero book yield or zero expected return falls back to the market yield.
            N("BOOK_PX", lot.BookPrice > 0 ? Math.Round(lot.BookPrice, 6) : Math.Round(dirty - accrued, 6));
            N("BOOK_YIELD", lot.BookYield != 0 ? lot.BookYield : lot.Yield); N("YLD_YTM_MID", lot.Yield); N("YLD_YTW", lot.Yield);
            N("OAS_SPREAD_BP", Math.Round(lot.SpreadBp, 4)); N("DUR_ADJ_MID", Math.Max(0, lot.ModifiedDuration));
            N("CONVEXITY", Math.Max(0, lot.Convexity)); N("SPREAD_DUR", Math.Max(0, lot.SpreadDuration));
            // Default probability, loss given default and capital factor are clamped into [0, 1].
            N("PD_1Y", Math.Clamp(lot.Pd, 0, 1)); N("LGD", Math.Clamp(lot.Lgd, 0, 1)); N("CAPITAL_FACTOR", Math.Clamp(lot.CapitalFactor, 0, 1));
            N("ESG_SCORE", 0); N("AMT_OUTSTANDING", Math.Max(1, lot.AmountOutstanding)); N("MIN_PIECE", 0);
            N("MIN_INCREMENT", Math.Max(1e-6, lot.MinimumIncrement)); N("EXISTING_NOMINAL", Math.Max(0, lot.ExistingNominal));
            // The cap is the larger of the maximum and existing nominal, so the current holding
            // never exceeds MAX_NOMINAL. The cap is also at least 1.
            var cap = Math.Max(lot.MaximumNominal, lot.ExistingNominal); N("MIN_NOMINAL", 0); N("MAX_NOMINAL", Math.Max(1, cap));
            // When buying is allowed, the buy cap equals the nominal cap. The sell cap is the
            // whole existing nominal when selling is allowed and zero otherwise.
            N("BUY_CAP_NOMINAL", lot.AllowBuy ? Math.Max(1, cap) : 0); N("SELL_CAP_NOMINAL", lot.AllowSell ? Math.Max(0, lot.ExistingNominal) : 0);
            N("HALF_SPREAD_BP", Math.Max(0, lot.HalfSpreadBp)); N("BENCHMARK_WEIGHT", Math.Max(0, lot.BenchmarkWeight));
            N("EXPECTED_RETURN_1Y", lot.ExpectedReturn != 0 ? lot.ExpectedReturn : lot.Yield); N("IDIO_VOL_1Y", Math.Max(0, lot.IdiosyncraticVolatility));
            N("AVG_DAILY_VOLUME", 0);
            // Option, perpetual, inflation and lock flags are all written as zero.
            foreach (var f in new[] { "CALLABLE", "PUTABLE", "PERPETUAL", "INFLATION_LINKED", "LOCKED" }) N(f, 0);
            N("ELIGIBLE", 1); N("INCLUDE", 1); N("ALLOW_BUY", lot.AllowBuy ? 1 : 0); N("ALLOW_SELL", lot.AllowSell ? 1 : 0);
            // Custom fields are applied last, so a custom entry with a standard field's name
            // overwrites the value set above.
            foreach (var (field, value) in lot.CustomText) b.Text[field] = value;
            foreach (var (field, value) in lot.CustomNumbers) b.Numbers[field] = value;
            return b;
        }

        /// <summary>Market value of the bond's existing nominal, converted to the base currency.</summary>
        public static double ExistingValue(PortfolioInput p, Bond b) =>
            b.N("EXISTING_NOMINAL") * b.N("PX_DIRTY") / 100.0 * p.FxFor(b.T("CRNCY"));

        /// <summary>Market value today of the included book; zero when the sample has no inception book.</summary>
        public static double HoldingsValue(PortfolioInput p) => Math.Round(p.Bonds
            .Where(b => b.B("INCLUDE") && b.N("EXISTING_NOMINAL") > 0)
            .Sum(b => ExistingValue(p, b)), 2);

        /// <summary>
        /// Cost of a full round trip of the book at the widest included half-spread, rounded up in 1,000 steps;
        /// zero when there is no book or no spread.
        /// </summary>
        public static double TradingAllowance(PortfolioInput p)
        {
            // Holdings value is already rounded to two decimals.
            var holdings = HoldingsValue(p);
            // The widest spread is taken over every included bond, including candidates with no
            // existing nominal. With no included bonds, DefaultIfEmpty makes it 0.
            var spread = p.Bonds.Where(b => b.B("INCLUDE")).Select(b => b.N("HALF_SPREAD_BP")).DefaultIfEmpty(0).Max();
            // Example: holdings 2,000,000 at 17 bp gives 2,000,000 × 2 × 17 / 10,000 = 6,800,
            // which rounds up to 7,000.
            return holdings <= 0 || spread <= 0 ? 0 : Math.Ceiling(holdings * 2 * spread / 10000 / 1000) * 1000;
        }

        /// <summary>
        /// Smallest non-negative opening cash that keeps the discounted running balance of existing-book cash flows,
        /// management fees and liabilities inside the horizon from going negative, with a 1% plus 1,000 buffer.
        /// Rounded up in 1,000 steps.
        /// </summary>
        public static double RequiredFundingCash(PortfolioInput p)
        {
            // With no liabilities the result is zero, even when fees or coupons exist.
            if (p.Liabilities.Count == 0) return 0;
            var horizon = p.Horizon;
            // A SortedDictionary makes the running balance below walk dates in ascending order.
            // Flows on the same date are netted before discounting.
            var net = new SortedDictionary<DateTime, double>();
            // Per-100 coupon, principal and unsplit flows are scaled by the existing nominal and
            // converted to base currency. Only dates after AsOf and up to the horizon count.
            foreach (var b in p.Bonds.Where(b => b.B("INCLUDE") && b.N("EXISTING_NOMINAL") > 0))
            foreach (var f in Analytics.LedgerSchedule(p, b).Where(f => f.Date > p.AsOf && f.Date <= horizon)) net[f.Date] =
                net.GetValueOrDefault(f.Date) + (f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100) / 100 * b.N("EXISTING_NOMINAL") * p.FxFor(b.T("CRNCY"));
            // Management fees are charged on run-off value per calendar period, so the funding buffer must cover them.
            // Zero-fee bonds are exactly unchanged.
            if (p.Bonds.Any(b => b.B("INCLUDE") && b.N("EXISTING_NOMINAL") > 0 && b.N("MGMT_FEE_BP") > 0))
            {
                // Fees are booked on the end date of each calendar period. These dates come from
                // the calendar and are not filtered by the horizon here.
                var dates = PlanningMath.GenerateCalendar(p.AsOf, p.Months, p.OptionalS("CalendarFrequency", "ANNUAL")).Select(c => c.EndDate).ToList();
                foreach (var a in Analytics.Prepare(p).Where(a => a.Bond.N("EXISTING_NOMINAL") > 0 && a.Bond.N("MGMT_FEE_BP") > 0))
                for (var i = 0; i < dates.Count; i++)
                {
                    // The first period starts at AsOf; each later period starts at the previous
                    // period's end.
                    var start = i == 0 ? p.AsOf : dates[i - 1];
                    // The fee is the basis-point rate, times the period length in 365-day years,
                    // times the run-off value at period start scaled from unit nominal to the
                    // holding. Example: 20 bp over 365 days on a scaled value of 1,000,000 is
                    // 2,000.
                    var fee = a.Bond.N("MGMT_FEE_BP") / 10000 * (dates[i] - start).TotalDays / 365 * a.Runoff(start, "RUNOFF_VALUE") * a.Bond.N("EXISTING_NOMINAL") / a.UnitNominal;
                    net[dates[i]] = net.GetValueOrDefault(dates[i]) - fee;
                }
            }
            // Liabilities reduce the net flow on their date and are converted to base currency
            // through FxFor.
            foreach (var l in p.Liabilities.Where(l => l.Date > p.AsOf && l.Date <= horizon))
                net[l.Date] = net.GetValueOrDefault(l.Date) - l.Amount * p.FxFor(l.Currency);
            // balance is the discounted cumulative net flow, and deepest is its lowest point.
            // deepest stays at 0 when the balance never dips below zero.
            var balance = 0.0; var deepest = 0.0;
            foreach (var (date, need) in net)
            { balance += need * PlanningMath.Discount(p, p.BaseCurrency, date, ""); deepest = Math.Min(deepest, balance); }
            // Example: deepest −250,000 gives 250,000 × 1.01 + 1,000 = 253,500, which rounds up to
            // 254,000.
            return deepest >= 0 ? 0 : Math.Ceiling((-deepest * 1.01 + 1000) / 1000) * 1000;
        }

        /// <summary>
        /// Constraint defaults sized to the included book: market value held constant, a duration band, an issuer
        /// group cap, one coefficient sum per measure, and switchable turnover and DV01 limits.
        /// </summary>
        public static List<ConstraintRule> StandardConstraints(PortfolioInput p, string? capitalMeasure,
            IReadOnlyList<CoefficientDefinition> otherMeasures)
        {
            // The book is the included bonds already held; candidates with zero existing nominal
            // do not count toward the sizing below.
            var book = p.Bonds.Where(b => b.B("INCLUDE") && b.N("EXISTING_NOMINAL") > 0).ToList();
            var total = book.Sum(b => ExistingValue(p, b));
            string Money(double v) => v.ToString("N0", Inv);
            var rules = new List<ConstraintRule>();
            var ccy = p.BaseCurrency;
            // Lower and upper are both the rounded holdings value, which pins total market value.
            // The description shows the unrounded total.
            var hold = HoldingsValue(p);
            rules.Add(new ConstraintRule { Id = "C001", Enabled = true, Type = "TOTAL", Basis = "MARKET_VALUE",
                Metric = "MARKET_VALUE", Lower = hold, Upper = hold,
                Description = $"Reinvest: the bond portfolio's market value stays at its current {ccy} {Money(total)}. Sale proceeds buy other bonds." });
            // With an empty book the duration and issuer rules are skipped. Numbering still
            // resumes at C004.
            if (total > 0)
            {
                // Duration floor/cap within ±1.0 year of today's market-weighted duration,
                // to two decimals (floor down, cap up).
                var dur = book.Sum(b => ExistingValue(p, b) * b.N("DUR_ADJ_MID")) / total;
                // Example: a duration of 4.237 gives a floor of 3.23 and a cap of 5.24. The floor
                // never goes below zero.
                var lower = Math.Max(0, Math.Floor((dur - 1.0) * 100) / 100);
                var upper = Math.Ceiling((dur + 1.0) * 100) / 100;
                rules.Add(new ConstraintRule { Id = "C002", Enabled = true, Type = "AVERAGE", Basis = "MARKET_VALUE",
                    Metric = "DUR_ADJ_MID", Lower = lower, Upper = upper,
                    Description = $"Market-weighted modified duration within one year of today's {dur:0.00} years." });
                // Sovereign paper is excluded; each parent group is capped at today's largest share,
                // rounded up to 0.5%, with a 5% floor.
                var corporate = book.Where(b => b.T("SECURITY_TYP") != "GOVT").ToList();
                if (corporate.Count > 0)
                {
                    // Each parent group's share is divided by the whole book value, government
                    // bonds included.
                    var largest = corporate.GroupBy(b => b.T("PARENT_ID"), StringComparer.OrdinalIgnoreCase)
                        .Max(g => g.Sum(b => ExistingValue(p, b))) / total;
                    // Example: a largest share of 8.3% gives ceiling((0.083 + 0.005) × 200) / 200
                    // = 9.0%. The result is kept between 5% and 100%.
                    var concentrationCap = Math.Min(1.0, Math.Max(0.05, Math.Ceiling((largest + 0.005) * 200) / 200.0));
                    rules.Add(new ConstraintRule { Id = "C003", Enabled = true, Type = "CONCENTRATION", Filter = "SECURITY_TYP!=GOVT", GroupBy = "PARENT_ID",
                        Basis = "MARKET_VALUE", Upper = concentrationCap,
                        Description = $"Each non-government issuer group at most {concentrationCap:P1} of the portfolio (today's largest is {largest:P1})." });
                }
            }
            // Rule IDs continue from C004, whether or not C002 and C003 were added.
            var c = 4;
            // The measure matching the capital measure (ignoring case) is enabled and listed first; the others stay off.
            var ordered = otherMeasures.Select(m => (definition: m, measure: capitalMeasure is not null && m.Measure.Equals(capitalMeasure, StringComparison.OrdinalIgnoreCase)));
            // Sorting on the boolean puts the matching measure first. OrderByDescending is stable,
            // so the other measures keep their input order.
            foreach (var (definition, enabled) in ordered.OrderByDescending(m => m.measure))
            {
                // Lot IDs are matched ignoring case, but measure names must match exactly. Two
                // coefficients for one lot and measure make ToDictionary throw.
                var coefficients = p.Coefficients.Where(c => c.Measure == definition.Measure)
                    .ToDictionary(c => c.LotId, c => c.Value, StringComparer.OrdinalIgnoreCase);
                // A held bond with no coefficient for this measure contributes zero.
                var equalWeightEquivalent = book.Sum(b => coefficients.GetValueOrDefault(b.Id) * ExistingValue(p, b));
                // The upper bound is the summed charge, floored at zero, rounded up, plus one. So
                // 12,345.2 becomes 12,347.
                rules.Add(new ConstraintRule { Id = $"C{c++:000}", Enabled = enabled, Type = "COEFFICIENT_SUM", Basis = "MARKET_VALUE", Metric = definition.Measure,
                    Upper = Math.Ceiling(Math.Max(0, equalWeightEquivalent)) + 1,
                    Description = $"{definition.Measure}: the summed per-holding charge at most today's {ccy} {Money(equalWeightEquivalent)}. {(enabled ? "On by default." : "Switch on to hold this regime's charge too.")}" });
            }
            // Turnover takes the next ID and DV01 the one after it. The DV01 cap is value ×
            // duration / 10,000 × 1.05, so 10,000,000 at duration 5 gives 5,250.
            rules.Add(new ConstraintRule { Id = $"C{c++:000}", Enabled = false, Type = "TURNOVER", Basis = "MARKET_VALUE",
                Upper = Math.Round(total * 0.25), Description = $"Gross traded market value at most 25% of the portfolio. Switch on to limit trading." });
            // Optional DV01 cap at 5% above today's, off by default.
            rules.Add(new ConstraintRule { Id = $"C{c:000}", Enabled = false, Type = "TOTAL", Basis = "MARKET_VALUE", Metric = "DV01",
                Upper = Math.Round(book.Sum(b => ExistingValue(p, b) * b.N("DUR_ADJ_MID")) / 10000 * 1.05),
                Description = "Interest-rate DV01 at most 5% above today's. Switch on to limit duration risk in money terms." });
            // Every rule is returned, including disabled ones, so callers can switch rules on
            // without rebuilding the list.
            return rules;
        }


        /// <summary>Explicit downside matrix for scenario/CVaR objectives.</summary>
        public static void AddDefaultRisk(PortfolioInput p)
        {
            // The scenario probabilities sum to 1.00: 0.55 + 3 × 0.10 + 3 × 0.05.
            p.Scenarios.AddRange(new[] {
                new Scenario("BASE", 0.55, 0, 0, 0, 0, 0, 0),
                new Scenario("RATES_UP_100", 0.10, 100, 0, 0, 0, 0, 0),
                new Scenario("RATES_DOWN_100", 0.10, -100, 0, 0, 0, 0, 0),
                new Scenario("CREDIT_WIDE_150", 0.10, 0, 0, 0, 150, 0, 0),
                new Scenario("STEEPENER", 0.05, 0, -50, 75, 0, 0, 0),
                new Scenario("FX_DOWN_10", 0.05, 0, 0, 0, 0, -0.10, 0),
                new Scenario("DEFAULTS_2PCT", 0.05, 0, 0, 0, 50, 0, 0.02) });
            // The market, duration and spread-duration factors apply to all bonds.
            p.RiskFactors.AddRange(new[] { new RiskFactor("MARKET", "MARKET", "ALL", 0.003), new RiskFactor("RATES", "DURATION", "ALL", 0.006),
                new RiskFactor("CREDIT", "SPREAD_DURATION", "ALL", 0.005) });
            // One FX factor is added for each FX entry whose currency differs from the base, using
            // an exact case-sensitive comparison. A currency listed twice adds two factors.
            foreach (var c in p.Fx.Select(f => f.Currency).Where(c => c != p.BaseCurrency)) p.RiskFactors.Add(new RiskFactor("FX_" + c, "CURRENCY", c, 0.08));
        }

        public static List<DateTime> CouponDates(DateTime asOf, DateTime maturity, int frequency)
        {
            // Integer division sets the step, and frequencies below 1 count as 1. Frequency 2
            // gives 6 months, and frequency 5 gives 2 months.
            var months = 12 / Math.Max(1, frequency);
            var list = new List<DateTime>();
            // Walks back from maturity for at most 2,400 steps and stops at the first date on or
            // before asOf. A maturity on or before asOf yields an empty list.
            for (int i = 0; i < 2400; i++)
            {
                // Each date is offset from maturity itself rather than from the previous date, so
                // month-end clamping does not build up. From 31 August, 6 months back is end of
                // February and 12 months back is 31 August.
                var d = maturity.AddMonths(-months * i);
                if (d <= asOf) break; list.Add(d);
            }
            // Dates were collected newest first; reversing returns them in ascending order.
            list.Reverse(); return list;
        }
        /// <summary>
        /// Prices a bullet bond per 100 nominal by continuous discounting on the shifted zero
        /// curve. The coupon is a decimal rate.
        /// </summary>
        public static (double DirtyPrice, double Accrued, double Yield, double ModifiedDuration, double Convexity, DateTime NextCoupon, DateTime last) Price(
            DateTime asOf, DateTime maturity, double coupon, int frequency, Func<double, double> zero, double spreadBp)
        {
            var dates = CouponDates(asOf, maturity, frequency);
            // If maturity is not after asOf, dates is empty and dates[0] throws. A frequency of 0
            // makes the integer division throw. previous is the coupon date one period before the
            // first remaining one.
            var previous = dates[0].AddMonths(-12 / frequency);
            // Each cash flow is 100 × coupon / frequency, plus 100 on the maturity date. It is
            // discounted at zero(t) + spread + shift over t in 365-day years.
            double Bem(double shift) => dates.Sum(d => { double t = (d - asOf).TotalDays / 365.0;
                return (100.0 * coupon / frequency + (d == maturity ? 100 : 0)) * Math.Exp(-((zero(t) + spreadBp / 10000) + shift) * t); });
            // Shifting the curve 1 bp each way gives central differences: modified duration from
            // the price gap, and convexity from the second difference.
            var dirty = Bem(0); var up = Bem(0.0001); var down = Bem(-0.0001);
            var duration = (down - up) / (0.0002 * dirty); var convexity = (up + down - 2 * dirty) / (0.0001 * 0.0001 * dirty);
            // Accrued interest is the elapsed share of the current period, clamped to [0, 1], with
            // a denominator of at least one day. At coupon 0.04, frequency 2, with 91 of 182 days
            // elapsed, it is 1.0.
            var accrued = 100 * coupon / frequency * Math.Clamp((asOf - previous).TotalDays / Math.Max(1, (dates[0] - previous).TotalDays), 0, 1);
            var t = (maturity - asOf).TotalDays / 365.0;
            // The continuous rate at maturity is converted to annual compounding, so 3% plus 100
            // bp gives exp(0.04) − 1 ≈ 4.08%.
            var rawYield = Math.Exp(zero(t) + spreadBp / 10000) - 1;
            // dirty discounts whole coupons, so it already contains the accrued amount, which is
            // returned separately.
            return (dirty, accrued, rawYield, duration, convexity, dates[0], previous);
        }
        /// <summary>
        /// Illustrative spread factor for a rating band, piecewise linear in modified duration over 5-year buckets
        /// and capped at 1. Government bonds get zero.
        /// </summary>
        public static double IllustrativeSpreadFactor(string rating, double duration, bool government)
        {
            if (government) return 0;
            // Ranks come from RatingStep; AAA is 0.
            var rank = RatingStep(rating);
            (double value, double slope)[][] probability =
            {
                new[] { (0.0000, 0.009), (0.0450, 0.005), (0.0700, 0.005), (0.0950, 0.005), (0.1200, 0.005) },
                new[] { (0.0000, 0.011), (0.0550, 0.006), (0.0840, 0.005), (0.1090, 0.005), (0.1340, 0.005) },
                new[] { (0.0000, 0.014), (0.0700, 0.007), (0.1050, 0.005), (0.1300, 0.005), (0.1550, 0.005) },
                new[] { (0.0000, 0.025), (0.1250, 0.015), (0.2000, 0.010), (0.2500, 0.010), (0.3000, 0.005) },
                new[] { (0.0000, 0.045), (0.2250, 0.025), (0.3500, 0.018), (0.4400, 0.005), (0.4650, 0.005) }
            };
            // Ranks 4 and above share the last row, so BB, B and unknown ratings all use the same
            // curve.
            var curve = probability[Math.Min(rank, 4)];
            const double BucketWidth = 5;
            // A negative duration is treated as zero. Each row's start values continue the
            // previous bucket's line, so the factor is continuous across bucket edges.
            var durationValue = Math.Max(0, duration);
            (double start, double spread, double slope) segment = durationValue <= BucketWidth ? (0, curve[0].value, curve[0].slope)
                : durationValue <= 2 * BucketWidth ? (BucketWidth, curve[1].value, curve[1].slope)
                : durationValue <= 3 * BucketWidth ? (2 * BucketWidth, curve[2].value, curve[2].slope)
                : durationValue <= 4 * BucketWidth ? (3 * BucketWidth, curve[3].value, curve[3].slope)
                : (4 * BucketWidth, curve[4].value, curve[4].slope);
            // Example: rating A at duration 7 uses the 5–10 bucket, giving 0.07 + 0.007 × 2 =
            // 0.084.
            return Math.Min(1, segment.spread + segment.slope * (durationValue - segment.start));
        }


        public static int RatingStep(string rating)
        {
            // Casing and trailing '+' and '-' are removed, so "bbb-" gives 3. Anything not listed,
            // such as CCC, NR or an empty string, gives 6.
            switch (rating.ToUpperInvariant().TrimEnd('+', '-'))
            {
                case "AAA": return 0; case "AA": return 1; case "A": return 2; case "BBB": return 3;
                case "BB": return 4; case "B": return 5; default: return 6;
            }
        }

        /// <summary>
        /// Ordinal score of a rating notch, from 1 for AAA to 17 for CCC. Missing or unknown labels score 18.
        /// </summary>
        public static double RatingScore(string rating)
        {
            // Matching is exact after upper-casing, so "bbb" is at index 8 and scores 9. Stray
            // spaces give 18.
            var normalized = rating.ToUpperInvariant();
            var index = Array.IndexOf(new[] { "AAA", "AA+", "AA", "AA-", "A+", "A", "A-", "BBB+", "BBB", "BBB-",
                "BB+", "BB", "BB-", "B+", "B", "B-", "CCC" }, normalized);
            return index >= 0 ? index + 1 : 18;
        }

        /// <summary>Illustrative annual default-probability midpoint for a plain rating.</summary>
        public static double IllustrativeDefaultProbability(string rating) => RatingStep(rating) switch
        {
            0 => 0.00002, 1 => 0.0001, 2 => 0.0005, 3 => 0.0024, 4 => 0.012, _ => 0.042
        };

        /// <summary>
        /// Uses the same culture-invariant round-trip format as Settings.
        /// </summary>
        public static string Number(double value) => value.ToString("R", Inv);
    }
}
