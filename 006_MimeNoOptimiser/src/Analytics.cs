/*
 * Turns each included bond of a portfolio input into per-unit analytics: a cashflow schedule, a
 * curve PV, duration, key-rate and scenario sensitivities, credit-cost haircuts and inflation
 * sensitivity. It also gives per-unit values for named metrics and for capital cost. A unit is
 * 1,000,000 divided by the currency's FX rate, so unit times FX is always 1,000,000. Prepare
 * drives the work: Schedule picks matrix, override, derivative-terms or plain coupon flows, and a
 * local PV function discounts them on the bond's currency curve plus OAS. Sensitivities are ratios
 * of bumped to base PV, scaled by the dirty-price market value. TotalCoefficient,
 * CoefficientPerUnit and CapitalCostPerUnit later read the resulting BondAnalytics.
 */
namespace MimeNo.Optimiser;

public static class Analytics
{
    public static List<BondAnalytics> Prepare(PortfolioInput p)
    {
        var output = new List<BondAnalytics>();
        // Only bonds whose INCLUDE flag is true are analysed, so the output can be shorter than
        // p.Bonds.
        foreach (var b in p.Bonds.Where(b => b.B("INCLUDE")))
        {
            var fx = p.FxFor(b.T("CRNCY"));
            // With fx 1.25, unit is 800,000 nominal, and the market value below becomes 1,000,000
            // × PX_DIRTY / 100.
            var unit = 1_000_000.0 / fx;
            var flows = Schedule(p, b);
            var points = p.Curves.Where(c => c.Currency == b.T("CRNCY")).OrderBy(c => c.TenorYears).ToArray();
            // Discounts the flows per 100 continuously, with t in 365-day years; shiftBp moves the
            // whole curve, or only the part weighted to one key tenor when keyRate is 2, 5, 10 or
            // 20.
            double Pv(double shiftBp = 0, Scenario scenario = null, int keyRate = 0) =>
                flows.Sum(f =>
                {
                    var t = (f.Date - p.AsOf).TotalDays / 365.0;
                    var r = CurveInterpolation.Rate(p, points, t) + b.N("OAS_SPREAD_BP") / 10000.0;
                    r += shiftBp / 10000.0 * (keyRate == 0 ? 1 : KeyRateWeight(t, keyRate));
                    if (scenario is not null)
                    {
                        // The short shock fades linearly from full at t=0 to nothing at 5 years,
                        // and the long shock grows to full at 10 years; at t=2.5 they apply at 0.5
                        // and 0.25.
                        r += (scenario.RateShockBp + scenario.ShortShockBp * Math.Max(0, 1 - t / 5) +
                              scenario.LongShockBp * Math.Min(1, t / 10)) / 10000.0;
                        if (b.T("SECURITY_TYP") != "GOVT") r += scenario.SpreadShockBp / 10000.0;
                    }
                    return (f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100) * Math.Exp(-r * t);
                });
            var curvePrice = Pv();
            // An empty schedule, for example when NXT_CPN_DT is after MATURITY, gives a PV of 0
            // and stops the whole Prepare call, because every sensitivity below divides by this
            // price.
            if (!double.IsFinite(curvePrice) || curvePrice <= 0)
                throw new InvalidDataException($"{b.Id}: cashflow PV must be positive.");
            var market = unit * fx * b.N("PX_DIRTY") / 100.0;
            // CurveDuration is a central difference over ±1bp: Pv(-1)=100.05, Pv(1)=99.95 and base
            // 100 give 0.10 / 0.02 = 5. HaircutFlows is null when no credit costs apply.
            var a = new BondAnalytics
            {
                Bond = b,
                Input = p,
                Fx = fx,
                UnitNominal = unit,
                MarketPerUnit = market,
                BookPerUnit = unit * fx * b.N("BOOK_PX") / 100.0,
                CurvePrice = curvePrice,
                CurveDuration = (Pv(-1) - Pv(1)) / (0.0002 * curvePrice),
                Flows = flows,
                HaircutFlows = Haircut(p, b, flows),
                Ie01PerUnit = Ie01(p, b, market, curvePrice, points)
            };
            foreach (var s in p.Scenarios)
            {
                // The FX shock applies only to non-base currencies and the default loss only to
                // non-GOVT bonds; both multiply the shocked PV ratio.
                var fxMove = b.T("CRNCY") == p.BaseCurrency ? 1.0 : 1.0 + s.FxShockPct;
                var defaultAdjustment = b.T("SECURITY_TYP") == "GOVT" ? 1.0 : 1.0 - s.DefaultLossPct;
                // With shocked PV 97 on a base of 100, an FX shock of −0.02 and no default loss,
                // the loss is 1 − 0.97 × 0.98 ≈ 0.0494 of market value.
                a.ScenarioLossPerUnit[s.Id] = market * (1 - Pv(0, s) / curvePrice * fxMove * defaultAdjustment);
            }
            // Stored under the invariant strings "2", "5", "10" and "20"; dividing the ±1bp spread
            // by 2 gives the value change per 1bp at that key.
            foreach (var k in new[] { 2, 5, 10, 20 })
                a.KeyRateDv01PerUnit[k.ToString(System.Globalization.CultureInfo.InvariantCulture)] = market *
                    (Pv(-1, null, k) - Pv(1, null, k)) / (2 * curvePrice);
            output.Add(a);
        }
        return output;
    }

    public static double CreditSurvival(PortfolioInput p, Bond b, DateTime date)
    {
        var table = b.T("CREDIT_COST_TABLE");
        // Survival is 1 without a table, with credit costs switched off, or for dates on or before
        // AsOf.
        if (table.Length == 0 || !p.CreditCostsOn || date <= p.AsOf) return 1;
        var lines = p.CreditCostTables.Where(c => c.TableId.Equals(table, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.TenorYear).ToList();
        if (lines.Count == 0) throw new InvalidDataException($"{b.Id}: CREDIT_COST_TABLE {table} is not on the CreditCostTables sheet.");
        var years = (date - p.AsOf).TotalDays / 365d;
        // A flow 1.5 years out falls in bucket 2; tiny positive spans still reach bucket 1, and
        // buckets never exceed the table's longest tenor.
        var year = Math.Clamp((int)Math.Ceiling(Math.Max(years, 1e-12)), 1, lines[^1].TenorYear);
        // Takes the longest tenor row at or below the bucket; if none qualifies, the shortest
        // row's cost is used.
        var rate = lines.LastOrDefault(c => c.TenorYear <= year)?.AnnualCost ?? lines[0].AnnualCost;
        // With an annual cost of 0.01 over 1.5 years, survival is 0.99^1.5 ≈ 0.985.
        return Math.Pow(1 - rate, years);
    }

    public static List<BondFlow> Haircut(PortfolioInput p, Bond b, List<BondFlow> flows)
    {
        // Null means no haircut applies, and LedgerSchedule then falls back to the raw flows.
        if (b.T("CREDIT_COST_TABLE").Length == 0 || !p.CreditCostsOn) return null;
        return flows.Select(f =>
        {
            var s = CreditSurvival(p, b, f.Date);
            return new BondFlow(f.Date, f.CouponPer100 * s, f.PrincipalPer100 * s, f.UnsplitPer100 * s);
        }).ToList();
    }

    public static List<BondFlow> LedgerSchedule(PortfolioInput p, Bond b)
    {
        var raw = Schedule(p, b);
        return Haircut(p, b, raw) ?? raw;
    }

    private static double Ie01(PortfolioInput p, Bond b, double market, double basePrice, CurvePoint[] points)
    {
        // A nonzero INFLATION_DUR field overrides any model value.
        if (b.N("INFLATION_DUR") != 0) return market * b.N("INFLATION_DUR") / 10000.0;
        var terms = DerivativeAnalytics.Terms(p, b);
        // Returns 0 unless the bond has inflation-linked terms and its source is empty or AUTO.
        if (terms is not { InflationLinked: true } || PlanningMath.Source(p, b) is not ("" or "AUTO")) return 0;
        var original = p.InflationCurves;
        // Raises every future index level by exp(0.0001 × t), a 1bp-per-year inflation bump; past
        // levels stay as they are.
        p.InflationCurves = original.Select(c => c.Date <= p.AsOf ? c : c with { IndexLevel = c.IndexLevel * Math.Exp(0.0001 * (c.Date - p.AsOf).TotalDays / 365d) }).ToList();
        // The finally restores the original curve list on the shared input even if BondSchedule
        // throws.
        try
        {
            var schedule = DerivativeAnalytics.BondSchedule(p, b, terms);
            var pv = schedule.Sum(f =>
            {
                var t = (f.Date - p.AsOf).TotalDays / 365d;
                var r = CurveInterpolation.Rate(p, points, t) + b.N("OAS_SPREAD_BP") / 10000.0;
                return (f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100) * Math.Exp(-r * t);
            });
            // Discounts exactly as Pv does with no shift, so the result is the market-value change
            // per 1bp of inflation.
            return market * (pv - basePrice) / basePrice;
        }
        finally { p.InflationCurves = original; }
    }

    public static List<BondFlow> Schedule(PortfolioInput p, Bond b)
    {
        var source = PlanningMath.Source(p, b);
        if (source is "MATRIX" or "TOTAL_MATRIX")
        {
            // MATRIX keeps COUPON and PRINCIPAL rows, TOTAL_MATRIX only TOTAL rows, matched
            // case-insensitively on lot id; rows are summed per date, sorted ascending, and dates
            // netting to zero are dropped.
            return p.MatrixFlows.Where(f => f.LotId.Equals(b.Id, StringComparison.OrdinalIgnoreCase) &&
                    (source == "TOTAL_MATRIX" ? f.Series == "TOTAL" : f.Series is "COUPON" or "PRINCIPAL"))
                .GroupBy(f => f.Date)
                .OrderBy(g => g.Key)
                .Select(g => new BondFlow(g.Key, g.Where(f => f.Series == "COUPON").Sum(f => f.Per100),
                    g.Where(f => f.Series == "PRINCIPAL").Sum(f => f.Per100),
                    g.Where(f => f.Series == "TOTAL").Sum(f => f.Per100)))
                .Where(f => f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100 != 0)
                .ToList();
        }

        // Override rows match the lot id with case-sensitive equality, unlike the matrix lookup.
        var overrides = p.CashflowOverrides.Where(f => f.LotId == b.Id).OrderBy(f => f.Date).ToList();
        if (source == "DATED_OVERRIDE")
            return overrides.Select(f => new BondFlow(f.Date, f.CouponPer100, f.PrincipalPer100, 0)).ToList();

        var terms = DerivativeAnalytics.Terms(p, b);
        // Any bond with derivative terms takes its schedule from DerivativeAnalytics instead of
        // the plain coupon loop.
        if (terms is not null) return DerivativeAnalytics.BondSchedule(p, b, terms);
        var flows = new List<BondFlow>();
        var freq = (int)b.N("CPN_FREQ");
        var date = b.D("NXT_CPN_DT");
        // Principal of 100 is paid only on a coupon date equal to MATURITY. With CPN 0.05 and
        // frequency 2, each flow is 2.5 per 100 every 6 months. Dates are counted from
        // NXT_CPN_DT, so a month-end schedule clipped in February returns to its day.
        for (var k = 1; date <= b.D("MATURITY"); k++)
        {
            flows.Add(new BondFlow(date, 100 * b.N("CPN") / freq, date == b.D("MATURITY") ? 100 : 0, 0));
            // 12 / freq is integer division, so freq 4 steps 3 months and freq 12 steps 1 month.
            date = b.D("NXT_CPN_DT").AddMonths(k * (12 / freq));
        }
        return flows;
    }

    public static double Interpolate(CurvePoint[] curve, double tenor)
    {
        // Flat beyond both ends; between points it is linear, so 1y at 2% and 3y at 4% give 3% at
        // 2y.
        if (tenor <= curve[0].TenorYears) return curve[0].ZeroRate;
        if (tenor >= curve[^1].TenorYears) return curve[^1].ZeroRate;
        for (var i = 1; i < curve.Length; i++)
        {
            if (tenor <= curve[i].TenorYears)
            {
                var w = (tenor - curve[i - 1].TenorYears) / (curve[i].TenorYears - curve[i - 1].TenorYears);
                return curve[i - 1].ZeroRate * (1 - w) + curve[i].ZeroRate * w;
            }
        }
        // Only reached when no comparison succeeds, as with a NaN tenor.
        throw new InvalidOperationException("Curve interpolation failed.");
    }

    // Piecewise-linear weights on maturity that sum to one for every tenor
    // (flat extrapolation outside the 2y–20y range).
    public static double KeyRateWeight(double tenor, int key)
    {
        var keys = new[] { 2, 5, 10, 20 };
        // A 7-year tenor lies between keys 5 and 10 with weight 0.4, so key 5 gets 0.6, key 10
        // gets 0.4 and the others 0.
        if (tenor <= keys[0]) return key == keys[0] ? 1 : 0;
        if (tenor >= keys[^1]) return key == keys[^1] ? 1 : 0;
        for (var i = 1; i < keys.Length; i++)
        {
            if (tenor <= keys[i])
            {
                var weight = (tenor - keys[i - 1]) / (keys[i] - keys[i - 1]);
                return key == keys[i - 1] ? 1 - weight : key == keys[i] ? weight : 0;
            }
        }
        return 0;
    }

    /// <summary>
    /// Duration factors return the negated field; country, sector and currency betas are 1 only on
    /// a case-sensitive match with the factor key.
    /// </summary>
    public static double FactorBeta(RiskFactor factor, Bond b) => factor.Type switch
    {
        "MARKET" => 1,
        "DURATION" => -b.N("DUR_ADJ_MID"),
        "SPREAD_DURATION" => -b.N("SPREAD_DUR"),
        "COUNTRY" => b.T("CNTRY_OF_RISK") == factor.Key ? 1 : 0,
        "SECTOR" => b.T("INDUSTRY_SECTOR") == factor.Key ? 1 : 0,
        "CURRENCY" => b.T("CRNCY") == factor.Key ? 1 : 0,
        _ => throw new InvalidDataException($"Unknown risk factor {factor.Type}.")
    };

    /// <summary>
    /// COUPON_RUN_RATE with derivative terms sums the per-100 coupons dated up to one year after
    /// AsOf, so two 2.5 coupons on par 1,000,000 give 50,000.
    /// </summary>
    public static double TotalCoefficient(BondAnalytics a, string metric) => metric switch
    {
        "MARKET_VALUE" => a.MarketPerUnit,
        "BOOK_VALUE" => a.BookPerUnit,
        "PAR" => a.ParPerUnit,
        "ANNUAL_BOOK_INCOME" => a.BookPerUnit * a.Bond.N("BOOK_YIELD"),
        "COUPON_RUN_RATE" => a.Input is not null && DerivativeAnalytics.Terms(a.Input, a.Bond) is not null
            ? a.ParPerUnit * a.Flows.Where(f => f.Date <= a.Input.AsOf.AddYears(1)).Sum(f => f.CouponPer100) / 100
            : a.ParPerUnit * a.Bond.N("CPN"),
        "EXPECTED_RETURN" => a.MarketPerUnit * a.Bond.N("EXPECTED_RETURN_1Y"),
        "EXPECTED_LOSS" => a.ParPerUnit * a.Bond.N("PD_1Y") * a.Bond.N("LGD"),
        "CAPITAL" => a.MarketPerUnit * a.Bond.N("CAPITAL_FACTOR"),
        "DV01" => a.MarketPerUnit * a.Bond.N("DUR_ADJ_MID") / 10000.0,
        "CS01" => a.MarketPerUnit * a.Bond.N("SPREAD_DUR") / 10000.0,
        "DTS" => a.MarketPerUnit * a.Bond.N("SPREAD_DUR") * a.Bond.N("OAS_SPREAD_BP") / 10000.0,
        "CONVEXITY_DOLLAR" => a.MarketPerUnit * a.Bond.N("CONVEXITY"),
        "IE01" => a.Ie01PerUnit,
        "MANAGEMENT_FEE" => a.MarketPerUnit * a.Bond.N("MGMT_FEE_BP") / 10000.0,
        _ => throw new InvalidDataException($"Unsupported TOTAL metric {metric}.")
    };

    public static double Annuity(double rate, double years)
    {
        if (years <= 0)
            return 0;
        // Present value of 1 a year with annual compounding; rate 0.10 over 2 years gives (1 −
        // 1.1^−2) / 0.1 ≈ 1.7355.
        return Math.Abs(rate) < 1e-12 ? years : (1 - Math.Pow(1 + rate, -years)) / rate;
    }

    public static double CapitalPerUnit(PortfolioInput p, BondAnalytics a)
    {
        var measure = p.OptionalS("CapitalCostMeasure", "CAPITAL");
        // An empty or default measure uses MarketPerUnit × CAPITAL_FACTOR; other measures go
        // through the coefficient sheets.
        if (measure is "" or "CAPITAL") return TotalCoefficient(a, "CAPITAL");
        return CoefficientPerUnit(p, measure, a);
    }

    public static double CoefficientPerUnit(PortfolioInput p, string measure, BondAnalytics a)
    {
        var definition = p.CoefficientDefinitions.FirstOrDefault(d => d.Measure.Equals(measure, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Unknown coefficient measure {measure}.");
        // A lot with no row for the measure gets 0 rather than an error.
        var value = p.Coefficients.FirstOrDefault(c =>
            c.Measure.Equals(definition.Measure, StringComparison.OrdinalIgnoreCase) &&
            c.LotId.Equals(a.Bond.Id, StringComparison.OrdinalIgnoreCase))?.Value ?? 0;
        // PER_100_NOMINAL with value 0.5 on a unit of 1,000,000 gives 0.5 × 10,000 = 5,000.
        var basis = definition.Units switch
        {
            "PER_NOMINAL" => a.UnitNominal,
            "PER_100_NOMINAL" => a.UnitNominal / 100.0,
            "MV_RATE" => a.MarketPerUnit,
            "BV_RATE" => a.BookPerUnit,
            "PAR_RATE" => a.ParPerUnit,
            _ => throw new InvalidDataException("Unknown coefficient unit.")
        };
        return value * basis;
    }

    public static double CapitalCostPerUnit(PortfolioInput p, BondAnalytics a)
    {
        var rate = p.OptionalN("CostOfCapitalRate", 0.10);
        var years = Math.Max(0, (a.Bond.D("MATURITY") - p.AsOf).TotalDays / 365.0);
        // The charge is capital times the shortfall of YLD_YTW below the cost of capital, times an
        // annuity to maturity: 80,000 × (0.10 − 0.06) × 1.7355 ≈ 5,554.
        return CapitalPerUnit(p, a) * Math.Max(0, rate - a.Bond.N("YLD_YTW")) * Annuity(rate, years);
    }
}
