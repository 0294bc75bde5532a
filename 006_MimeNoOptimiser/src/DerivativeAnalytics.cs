/*
 * Derives bond and swap cashflows from a PortfolioInput, values swaps, and adds swap decision
 * variables and a gross cap row to the built optimisation model. Build calls SwapSchedule for each
 * enabled swap. SwapSchedule either reads supplied matrix rows or projects them through Accruals,
 * YearFraction, FloatingRate and IndexLevel. Value then turns those per-100 flows into PV,
 * terminal value and upfront, which become model variables and cash legs. ScenarioLossPer100Base
 * temporarily replaces the shared curve lists on the input to revalue under a shock, and restores
 * them afterwards.
 */
namespace MimeNo.Optimiser;

/// <summary>Bond terms, floating and inflation coupons, and swap schedules, valuation and model rows.</summary>
public static class DerivativeAnalytics
{
    // ------------------------------------------------------------------ bonds

    public static BondTerms Terms(PortfolioInput p, Bond b) =>
        p.BondTerms.FirstOrDefault(t => t.LotId.Equals(b.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Write resolved terms onto bonds: COUPON_TYPE/DAY_COUNT text,
    /// INFLATION_LINKED number, current-period CPN number.</summary>
    public static void ApplyBondTerms(PortfolioInput p)
    {
        // Terms rows whose LotId matches no bond are skipped; if several bonds share an id, only
        // the first is written.
        foreach (BondTerms t in p.BondTerms)
        {
            Bond b = p.Bonds.FirstOrDefault(b => b.Id.Equals(t.LotId, StringComparison.OrdinalIgnoreCase));
            if (b is null) continue;
            b.Text["COUPON_TYPE"] = t.RateType;
            b.Text["DAY_COUNT"] = t.DayCount;
            b.Numbers["INFLATION_LINKED"] = t.InflationLinked ? 1 : 0;
            // The RateType test is case-sensitive. A non-fixed coupon is the current fixing (0
            // when absent) plus the spread converted from bp, e.g. fixing 0.03 with 50bp gives
            // 0.035.
            b.Numbers["CPN"] = t.RateType == "FIXED"
                ? t.FixedRate
                : (t.CurrentFixing ?? 0) + t.FloatSpreadBp / 10000.0;
        }
    }

    // ------------------------------------------------------------ day count

    public static double YearFraction(DateTime from, DateTime to, string convention)
    {
        // Rejecting zero-length and reversed periods also keeps FloatingRate from dividing its
        // forward by a zero year fraction.
        if (to <= from) throw new InvalidDataException("Accrual end must follow start.");
        double days = (to - from).TotalDays;
        return convention switch
        {
            "ACT/360" => days / 360.0,
            "ACT/365F" => days / 365.0,
            "30E/360" => (360.0 * (to.Year - from.Year) + 30.0 * (to.Month - from.Month)
                          + Math.Min(to.Day, 30) - Math.Min(from.Day, 30)) / 360.0,
            // US 30/360: end-February rules and the 31->30 squeeze are all-or-nothing,
            // not the per-day 30E squeeze.
            "30/360" => Thirty360(from, to),
            _ => throw new InvalidDataException("DAY_COUNT is ACT/360, ACT/365F, 30E/360 or 30/360 (US).")
        };
    }

    /// <summary>
    /// The order of the squeezes matters: the d2 test sees d1 before 31 becomes 30. For 31 Jan to
    /// 31 Mar, d2 becomes 30 and d1 becomes 30, giving 60/360. For 28 Feb 2023 to 31 Aug, the
    /// February start sets d1 to 30, which then lets d2 drop from 31 to 30, giving 180/360 = 0.5.
    /// </summary>
    private static double Thirty360(DateTime from, DateTime to)
    {
        bool febStart = from.Month == 2 && from.Day == DateTime.DaysInMonth(from.Year, 2);
        bool febEnd = to.Month == 2 && to.Day == DateTime.DaysInMonth(to.Year, 2);
        int d1 = from.Day;
        int d2 = to.Day;
        if (febStart) d1 = 30;
        if (febStart && febEnd) d2 = 30;
        if (d2 == 31 && d1 >= 30) d2 = 30;
        if (d1 == 31) d1 = 30;
        return (360.0 * (to.Year - from.Year) + 30.0 * (to.Month - from.Month) + d2 - d1) / 360.0;
    }

    // ------------------------------------------------ one floating rule (bonds and swaps)

    /// <summary>The single floating-coupon spec: FLOAT = fixing or projected forward over the
    /// day count plus spread, inside an optional floor/cap collar.
    /// </summary>
    public static double FloatingRate(PortfolioInput p, string currency, string projectionCurve,
        DateTime from, DateTime to, string dayCount, double spreadBp, double? currentFixing,
        double? floor, double? cap)
    {
        double yf = YearFraction(from, to, dayCount);
        double forward;
        // Accruals that began before AsOf must use the fixing. One starting exactly on AsOf uses
        // the fixing if supplied, and otherwise is projected like a future period.
        if (from < p.AsOf || (from == p.AsOf && currentFixing.HasValue))
        {
            if (currentFixing is null)
                throw new InvalidDataException("An already-started floating accrual needs CURRENT_FIXING.");
            forward = currentFixing.Value;
        }
        else
        {
            // The simple forward comes from projection-curve discount factors: df1 0.99, df2 0.975
            // and yf 0.25 give (1.01538 - 1)/0.25 ≈ 0.0615.
            double df1 = PlanningMath.Discount(p, currency, from, projectionCurve);
            double df2 = PlanningMath.Discount(p, currency, to, projectionCurve);
            forward = (df1 / df2 - 1.0) / yf;
        }
        double rate = forward + spreadBp / 10000.0;
        // The floor is applied before the cap, so if a floor exceeds the cap, the cap wins.
        if (floor.HasValue) rate = Math.Max(rate, floor.Value);
        if (cap.HasValue) rate = Math.Min(rate, cap.Value);
        return rate;
    }

    // ------------------------------------------------------------- inflation

    public static double IndexLevel(PortfolioInput p, string curveId, DateTime observation)
    {
        InflationPoint[] points = p.InflationCurves
            .Where(c => c.CurveId.Equals(curveId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Date).ToArray();
        // Observations must lie inside the curve's dates, ends included. Fewer than two points or
        // an out-of-range date throws instead of extrapolating.
        if (points.Length < 2 || observation < points[0].Date || observation > points[^1].Date)
            throw new InvalidDataException($"Inflation curve {curveId} must cover observation {observation:yyyy-MM-dd}; extrapolation is disabled.");
        return CurveInterpolation.Positive(p, curveId,
            points.Select(c => c.Date).ToArray(), points.Select(c => c.IndexLevel).ToArray(), observation);
    }

    // -------------------------------------------------------------- bonds II

    /// <summary>Every bond cashflow under one rule: fixed or floating coupon, optionally
    /// linked to index(T - lag)/base (coupons scale by that level and at redemption the
    /// principal repays at least its linked value), each day-counted from the previous
    /// date. PrincipalFloor floors the inflation ratio at redemption.</summary>
    public static List<BondFlow> BondSchedule(PortfolioInput p, Bond b, BondTerms t)
    {
        var flows = new List<BondFlow>();
        // Integer division: CPN_FREQ 2 gives 6-month periods, a frequency of 0 throws
        // DivideByZeroException, and one not dividing 12 truncates (5 gives 2).
        int monthsPerPeriod = 12 / (int)b.N("CPN_FREQ");
        DateTime nextCoupon = b.D("NXT_CPN_DT");
        // The running period is taken to start one full period before the next coupon date, so the
        // first coupon accrues a whole period.
        DateTime start = nextCoupon.AddMonths(-monthsPerPeriod);
        DateTime maturity = b.D("MATURITY");
        for (int k = 0; k < 2_400; k++)
        {
            // Each date is an offset from the next coupon date rather than chained from the
            // previous one, so a 31st anchor is not stuck at 28 after passing February.
            DateTime date = nextCoupon.AddMonths(k * monthsPerPeriod);
            // Clamping makes the last period a stub that ends exactly at maturity.
            if (date > maturity) date = maturity;
            double yf = YearFraction(start, date, t.DayCount);
            double rate = t.RateType == "FIXED"
                ? t.FixedRate
                : FloatingRate(p, b.T("CRNCY"), t.ProjectionCurveId, start, date, t.DayCount,
                    t.FloatSpreadBp, t.CurrentFixing, t.FloorRate, t.CapRate);
            double idx = t.InflationLinked
                ? IndexLevel(p, t.InflationCurveId, date.AddMonths(-t.IndexLagMonths)) / t.BaseIndex
                : 1.0;
            // Principal is paid only at maturity. For linked bonds it is 100 times the larger of
            // the index ratio and PrincipalFloor.
            double redemption = date == maturity
                ? 100.0 * (t.InflationLinked ? Math.Max(idx, t.PrincipalFloor) : 1.0)
                : 0.0;
            // The coupon is per 100 face: rate 0.05, yf 0.5 and index ratio 1.1 give 2.75.
            flows.Add(new BondFlow(date, 100.0 * rate * yf * idx, redemption, 0.0));
            if (date == maturity) return flows;
            start = date;
        }
        throw new InvalidDataException(b.Id + ": coupon schedule exceeds 2400 periods.");
    }

    // ------------------------------------------------------------- swaps II

    public static IEnumerable<(DateTime Start, DateTime End)> Accruals(SwapLegSpec leg)
    {
        // Zero-coupon legs have one accrual spanning the whole leg.
        if (leg.LegType is "FIXED_ZC" or "INFLATION_ZC")
        {
            yield return (leg.StartDate, leg.EndDate);
            yield break;
        }
        // Dates are offsets from StartDate; a Frequency of 0 throws, and a Frequency not dividing
        // 12 truncates.
        int step = 12 / leg.Frequency;
        DateTime start = leg.StartDate;
        for (int k = 1; k <= 2_400; k++)
        {
            DateTime date = leg.StartDate.AddMonths(k * step);
            if (date > leg.EndDate) date = leg.EndDate;
            yield return (start, date);
            if (date == leg.EndDate) yield break;
            start = date;
        }
        throw new InvalidDataException(leg.SwapId + "/" + leg.LegId + ": schedule exceeds 2400 periods.");
    }

    public static List<SwapMatrixFlow> ProjectSwap(PortfolioInput p, SwapSpec swap)
    {
        var raw = new List<SwapMatrixFlow>();
        foreach (SwapLegSpec leg in p.SwapLegs.Where(l => l.SwapId.Equals(swap.Id, StringComparison.OrdinalIgnoreCase)))
        {
            // Only the exact text RECEIVE gives +1; any other direction pays.
            double sign = leg.Direction == "RECEIVE" ? 1 : -1;
            // The -100 passes through Emit's sign, so a receive leg pays out notional at the start
            // and a pay leg receives it.
            if (leg.ExchangeInitial) Emit(leg.StartDate, -100.0);
            foreach ((DateTime from, DateTime to) in Accruals(leg))
            {
                double yf = YearFraction(from, to, leg.DayCount);
                // Amounts are per 100 notional before sign and NotionalRatio. FIXED_ZC compounds
                // on actual/365 whatever DayCount says, e.g. 0.03 over 730 days gives 100 × (1.03²
                // - 1) = 6.09. INFLATION_YOY adds the spread times the year fraction to the
                // period's index return.
                double amount = leg.LegType switch
                {
                    "FIXED" => 100.0 * leg.FixedRate * yf,
                    "FLOAT" => 100.0 * FloatingRate(p, leg.Currency, leg.ProjectionCurveId,
                        from, to, leg.DayCount, leg.SpreadBp, leg.CurrentFixing,
                        leg.FloorRate, leg.CapRate) * yf,
                    "FIXED_ZC" => 100.0 * (Math.Pow(1.0 + leg.FixedRate, (to - from).TotalDays / 365.0) - 1.0),
                    "INFLATION_ZC" => 100.0 * (IndexLevel(p, leg.InflationCurveId, to.AddMonths(-leg.IndexLagMonths)) / leg.BaseIndex - 1.0),
                    "INFLATION_YOY" => 100.0 * (IndexLevel(p, leg.InflationCurveId, to.AddMonths(-leg.IndexLagMonths))
                        / IndexLevel(p, leg.InflationCurveId, from.AddMonths(-leg.IndexLagMonths)) - 1.0
                        + leg.SpreadBp / 10000.0 * yf),
                    "INDEXED_FIXED" => 100.0 * leg.FixedRate * yf * IndexLevel(p, leg.InflationCurveId,
                        to.AddMonths(-leg.IndexLagMonths)) / leg.BaseIndex,
                    _ => throw new InvalidDataException($"Unknown LEG_TYPE {leg.LegType}.")
                };
                Emit(to, amount);
            }
            if (leg.ExchangeFinal)
            {
                // Inflation-indexed final exchange: notional repaid at index(maturity-lag)/base,
                // floored at PRINCIPAL_FLOOR. Fixed-principal legs repay 100.
                double principal = leg.LegType == "INDEXED_FIXED"
                    ? Math.Max(IndexLevel(p, leg.InflationCurveId,
                        leg.EndDate.AddMonths(-leg.IndexLagMonths)) / leg.BaseIndex, leg.PrincipalFloor)
                    : 1.0;
                Emit(leg.EndDate, 100.0 * principal);
            }

            // Emit keeps a date equal to AsOf and moves any other date to the end of the first
            // Calendar period containing it, throwing when none does. It captures this leg's sign
            // and ratio.
            void Emit(DateTime date, double amount)
            {
                DateTime settlement = date == p.AsOf
                    ? p.AsOf
                    : (p.Calendar.FirstOrDefault(c => c.StartDate <= date && c.EndDate >= date)
                       ?? throw new InvalidDataException($"{swap.Id}/{leg.LegId}: payment {date:yyyy-MM-dd} lies outside Calendar.")).EndDate;
                raw.Add(new SwapMatrixFlow(swap.Id, leg.LegId, leg.Currency, settlement,
                    sign * leg.NotionalRatio * amount, leg.ExcelRow));
            }
        }
        // Flows with the same swap, leg, currency and settlement date are summed, keeping the
        // first row's other fields. This merges payments that the calendar bucketed together.
        return raw.GroupBy(f => (f.SwapId, f.LegId, f.Currency, f.Date))
            .Select(g => g.First() with { Per100 = g.Sum(f => f.Per100) })
            .OrderBy(f => f.Date).ThenBy(f => f.LegId).ToList();
    }

    /// <summary>
    /// Supplied matrix rows with zero Per100 are dropped; projected rows are not filtered.
    /// </summary>
    public static List<SwapMatrixFlow> SwapSchedule(PortfolioInput p, SwapSpec swap) =>
        swap.CashflowSource == "PROJECTED"
            ? ProjectSwap(p, swap)
            : p.SwapMatrixFlows
                .Where(f => f.SwapId.Equals(swap.Id, StringComparison.OrdinalIgnoreCase) && f.Per100 != 0)
                .OrderBy(f => f.Date).ThenBy(f => f.LegId).ToList();

    /// <summary>Same valuation engine for matrix and projected schedules: base-currency PV,
    /// terminal value and upfront.</summary>
    public static (double Pv, double Terminal, double Upfront) Value(PortfolioInput p, SwapSpec swap,
        List<SwapMatrixFlow> flows)
    {
        // ToDictionary throws on a leg id repeated within the swap, and each flow's LegId must
        // exist here or the lookups below throw.
        var legs = p.SwapLegs.Where(l => l.SwapId.Equals(swap.Id, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(l => l.LegId, StringComparer.OrdinalIgnoreCase);
        // PV discounts each flow on its own leg's curve and converts with FxFor. Terminal instead
        // discounts on the base currency with an empty curve id and converts at the date-specific
        // Fx.
        double pv = flows.Sum(f => f.Per100 * PlanningMath.Discount(p, f.Currency, f.Date, legs[f.LegId].DiscountCurveId) * p.FxFor(f.Currency));
        double terminal = flows.Sum(f => f.Per100 * PlanningMath.Discount(p, p.BaseCurrency, f.Date, "") * PlanningMath.Fx(p, f.Currency, f.Date));
        // MODEL_PV sets the upfront to offset the model PV in notional currency, e.g. PV 2 with
        // FxFor 1.25 gives -1.6.
        double upfront = swap.UpfrontMode == "MODEL_PV" ? -pv / p.FxFor(swap.NotionalCurrency) : swap.UpfrontPer100;
        return (pv, terminal, upfront);
    }

    /// <summary>Fall in the swap's base-currency PV under the scenario's rates and FX.
    /// Uses the same schedule, sign and discount curves as the optimiser's swap row, with
    /// both bond and finance curves shocked.</summary>
    public static double ScenarioLossPer100Base(PortfolioInput p, SwapSpec swap, Scenario s)
    {
        Dictionary<string, SwapLegSpec> legs = p.SwapLegs.Where(l => l.SwapId.Equals(swap.Id, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(l => l.LegId, StringComparer.OrdinalIgnoreCase);
        // The FX shock scales only non-base-currency flows, by 1 + FxShockPct.
        double Value(List<SwapMatrixFlow> flows, double fxShock)
        {
            return flows.Sum(f =>
                f.Per100 * PlanningMath.Discount(p, f.Currency, f.Date, legs[f.LegId].DiscountCurveId)
                * p.FxFor(f.Currency) * (f.Currency.Equals(p.BaseCurrency, StringComparison.OrdinalIgnoreCase) ? 1.0 : 1.0 + fxShock));
        }
        // The shift is a parallel shock, a short shock fading linearly to zero at 5 years, and a
        // long shock ramping to full at 10 years. At t = 2.5 with 10, 20 and 40bp it gives 10 + 10
        // + 10 = 30bp, or 0.003.
        double Tilt(double t) =>
            (s.RateShockBp + s.ShortShockBp * Math.Max(0.0, 1.0 - t / 5.0)
                           + s.LongShockBp * Math.Min(1.0, t / 10.0)) / 10000.0;
        // The base value is taken before the curves change. The shocked schedule is rebuilt so
        // that projected floating legs reproject on shocked curves.
        double unshocked = Value(SwapSchedule(p, swap), 0);
        List<CurvePoint> bondCurves = p.Curves, financeCurves = p.FinanceCurves;
        // The input's curve lists are replaced for the duration of the call and restored in
        // finally, even when the schedule or valuation throws. Other readers of p during the call
        // see the shocked curves.
        try
        {
            p.Curves = p.Curves.Select(c => c with { ZeroRate = c.ZeroRate + Tilt(c.TenorYears) }).ToList();
            p.FinanceCurves = p.FinanceCurves.Select(c => c with { ZeroRate = c.ZeroRate + Tilt(c.TenorYears) }).ToList();
            // A positive result means the swap lost value under the scenario.
            return unshocked - Value(SwapSchedule(p, swap), s.FxShockPct);
        }
        finally
        {
            p.Curves = bondCurves;
            p.FinanceCurves = financeCurves;
        }
    }

    // ------------------------------------------------------------- builder

    public static void Build(BuiltModel b)
    {
        PortfolioInput p = b.Input;
        var unitsByRow = new Dictionary<int, double>();
        foreach (SwapSpec swap in p.Swaps.Where(s => s.Enabled))
        {
            List<SwapMatrixFlow> flows = SwapSchedule(p, swap);
            var (pv, terminal, upfront) = Value(p, swap, flows);
            // The variable's bounds are the minimum and maximum notional divided by this unit
            // size.
            double unitBase = p.Scale / p.FxFor(swap.NotionalCurrency);
            int idx = b.Model.AddVariable("SWAP_" + swap.Id, swap.MinimumNotional / unitBase,
                swap.MaximumNotional / unitBase, 0);
            b.Swaps.Add(new BuiltSwap(swap, idx, unitBase, upfront, pv, terminal, flows));
            // Each swap variable gets coefficient 1 in the gross cap row.
            unitsByRow[idx] = 1.0;
            // Each flow becomes a per-unit fraction of notional, converted from flow currency to
            // notional currency through the ratio of FxFor values.
            foreach (SwapMatrixFlow f in flows)
                b.FutureLegs.Add(new CashLeg(f.Date, f.Currency, idx,
                    f.Per100 / 100.0 * p.FxFor(f.Currency) / p.FxFor(swap.NotionalCurrency), "SWAP"));
            // The upfront leg at AsOf nets the fee, e.g. upfront -1.6 and 5bp give -0.016 - 0.0005
            // = -0.0165 per unit.
            b.FutureLegs.Add(new CashLeg(p.AsOf, swap.NotionalCurrency, idx, upfront / 100.0 - swap.FeeBp / 10000.0,
                "SWAP_UPFRONT"));
        }
        // The cap row exists only if some swap is enabled. Its upper bound defaults to Scale/Scale
        // = 1 when MaximumSwapGrossBase is absent.
        if (unitsByRow.Count > 0)
            b.Model.AddRow("SWAP_GROSS_CAP", unitsByRow, 0.0,
                p.OptionalN("MaximumSwapGrossBase", p.Scale) / p.Scale, "SYSTEM");
    }
}
