using System.Collections.Concurrent;
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Optimiser;
using XCell = ClosedXML.Excel.IXLCell;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Returns null to decline the workings; every check below that fails returns null before
    /// anything is laid out.
    /// </summary>
    private CashflowWorkings? LinkerWorkings(AssetInput a, List<AssetCashflowDetail> details, int[] map)
    {
        var discount = Run.ValuationDate.Date;
        // With no maturity date, years are turned into days at 365.25 a year and rounded half to
        // even. For example, 10 years gives 3652.5 days, which rounds to 3652.
        var maturity0 = a.MaturityDate?.Date
            ?? discount.AddDays(Math.Round(Math.Max(0, a.MaturityYears) * 365.25));
        bool endRule = a.MaturityDate.HasValue
            ? CouponSchedule.UsesEndOfMonthRule(a, maturity0)
            : a.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturity0);

        var coupons = CouponDates(maturity0, 6, endRule);
        // Each coupon date becomes one row against one cash-flow detail. A count mismatch, or any
        // frequency other than semi-annual, declines the workings.
        if (coupons.Count != details.Count || a.CouponFrequency != 2) return null;

        // The contract terms, read into names the model reads.
        bool tips = InflationLinkedGiltEngine.IsUsTips(a);
        // Only 3- and 8-month lags are modelled. Any other value falls back to 3.
        int lag = a.IndexationLagMonths is 3 or 8 ? a.IndexationLagMonths : 3;
        // A blank index type is treated as RPI and a blank currency as GBP. Both are upper-cased
        // so the lookups below match.
        string indexType = string.IsNullOrWhiteSpace(a.InflationIndexType) ? "RPI" : a.InflationIndexType.Trim().ToUpperInvariant();
        string currency = string.IsNullOrWhiteSpace(a.Currency) ? "GBP" : a.Currency.Trim().ToUpperInvariant();

        // The index history and inflation curve the workbook will show, and the seasonal
        // adjustment the engine applies. A missing series is declined.
        var sources = InflationIndexSources.For(Run, currency, indexType);
        // History is keyed by the first of its month. When a month appears twice, the later entry
        // wins, and values of zero or below are dropped before grouping.
        var series = sources.History.Where(x => x.Value > 0).GroupBy(x => new DateTime(x.Month.Year, x.Month.Month, 1))
            .ToDictionary(g => g.Key, g => g.Last().Value);
        if (series.Count == 0) return null;
        var latest = series.Keys.Max();
        // Whole months from the last published month. For example, latest March 2024 against
        // September 2025 gives 18; months before latest come out negative.
        int Months(DateTime month) => (month.Year - latest.Year) * 12 + month.Month - latest.Month;
        string curveCurrency = sources.CurveCurrency;
        // The base scenario of the breakeven inflation curve the index is projected on.
        var curve = Run.InflationCurves.Where(p => InflationIndexSources.IsCurveOf(p, Run.Regime, curveCurrency, sources.IndexType)
                && string.Equals(string.IsNullOrWhiteSpace(p.Scenario) ? "Base" : p.Scenario.Trim(), "Base", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.TenorYears).Select(p => (Tenor: p.TenorYears, p.Rate)).ToArray();
        var engine = new InflationLinkedGiltEngine(Run);
        var seasonality = InflationSeasonality.From(sources.Seasonality);
        double Seasonal(DateTime month) => seasonality?.Multiplier(month, latest) ?? 1d;
        double Rate(DateTime month) => engine.InflationRate(Run.Regime, currency, indexType, "Base", Months(month) / 12d);

        // Every row's ratio divides by the base reference index of the first detail.
        double baseIndex = details[0].BaseReferenceIndex;
        int ratioDecimals = Math.Clamp(a.IndexRatioRoundingDecimals, 0, 10);
        int cashDecimals = Math.Clamp(a.CashflowRoundingDecimals, 0, 10);
        bool down = string.Equals(a.CashflowRoundingMode, "Down", StringComparison.OrdinalIgnoreCase);
        // ROUNDDOWN truncates toward zero, so the value side truncates too; otherwise halves round
        // away from zero as Excel's ROUND does. At 0 decimals, 2.5 gives 3 rounded and 2 rounded
        // down.
        double cash(double value) => down
            ? Math.Truncate(value * Math.Pow(10, cashDecimals)) / Math.Pow(10, cashDecimals)
            : Math.Round(value, cashDecimals, MidpointRounding.AwayFromZero);
        // The worksheet counterpart of cash: ROUNDDOWN with Down, ROUND otherwise.
        string roundFormula(string expression, string? decimals) => decimals is null ? expression : (down ? "ROUNDDOWN(" : "ROUND(") + expression + "," + decimals + ")";

        // The months whose index the workbook shows: the months the reference index of each
        // coupon date reads, eight months before under the 8-month lag, three and two months
        // before otherwise.
        IEnumerable<DateTime> ReferenceMonths(DateTime date) => lag == 8
            ? new[] { MonthStart(date.AddMonths(-8)) }
            : new[] { MonthStart(date.AddMonths(-3)), MonthStart(date.AddMonths(-2)) };
        var months = coupons.SelectMany(ReferenceMonths).Distinct().OrderBy(x => x).ToList();
        // A month up to the last published one has to be published itself, because nothing is
        // projected backwards.
        if (months.Any(x => x <= latest && !series.ContainsKey(x))) return null;

        var projected = months.Where(x => x > latest).ToList();
        // Projected months need a curve to read rates from; without one the workings are declined.
        if (projected.Count > 0 && curve.Length == 0) return null;
        // The curve is cut to the nodes that reach the last projected month's tenor. For example,
        // 30 months ahead needs tenors up to 2.5 years.
        if (projected.Count > 0) curve = NodesFor(curve, Months(projected[^1]) / 12.0);
        // The curve on the sheet must give the rate the engine projects with in every projected
        // month; otherwise the workings are declined.
        if (projected.Any(m => !Close(Interpolate(curve, Months(m) / 12d), Rate(m), LiveTolerance))) return null;

        // The content group (contract terms, index data and inflation curve), then the
        // cash-flow and valuation groups.
        var terms = new WorkTermList().Date("valuation", "Valuation date", discount).Date("maturity", "Maturity date", maturity0)
            .Amount("notional", "Notional (original face value)", a.Notional).Rate("coupon", "Real coupon rate (a year)", a.CouponRate)
            .Add("base", "Base reference index (dated date)", baseIndex, "0.00000");
        // The ratio-decimals term exists only for the 3-month lag. The 8-month ratio formula never
        // looks it up.
        if (lag == 3) terms.Number("ratiodecimals", "Index ratio rounded to (decimals)", ratioDecimals);
        terms.Number("cashdecimals", (down ? "Coupon and redemption per 100 rounded down to" : "Coupon and redemption per 100 rounded to") + " (decimals)", cashDecimals)
            .Date("latest", $"Last published {indexType} month", latest).Add("latestvalue", $"{indexType} of that month", series[latest], "0.00000");

        // The curve table is built only when some month is projected. It stays null otherwise and
        // is left out of the result.
        var curveTable = projected.Count == 0 ? null : new LiveTable(WorkInflationCurve, "val.cf.total",
            $"Breakeven inflation curve — {indexType} {curveCurrency}, base (Breakeven inflation curves tab)",
            new[]
            {
                new LiveColumn("Tenor (years)", ExplanationFormat.Years, "", false, true),
                new LiveColumn("Inflation rate", ExplanationFormat.Percent, "", false, true)
            }, curve.Length, (node, c) => LiveCell.Of(c == 0 ? curve[node].Tenor : curve[node].Rate))
        {
            Note = "Input: the annual inflation rate expected from the last published month to each tenor; "
                + "a time between two tenors takes the straight-line rate between them, and the end rates beyond the ends."
        };

        // The index of each month: published up to the last published month, projected after it
        // at the curve's rate with the seasonal factor.
        double IndexOf(DateTime month) => series.TryGetValue(month, out var value) && month <= latest
            ? value
            : series[latest] * Math.Pow(Math.Max(WorkTolerance, 1d + Rate(month)), Months(month) / 12d) * Seasonal(month);
        var monthIndex = months.ToDictionary(m => m, IndexOf);
        var cpi = new LiveTable(WorkCpi, "val.cf.total", $"{indexType} by month — published, then projected",
            new[]
            {
                new LiveColumn("Month", ExplanationFormat.Text, "", false, false, true),
                new LiveColumn("Months after the last published", ExplanationFormat.Count),
                new LiveColumn("Inflation rate", ExplanationFormat.Percent),
                new LiveColumn("Seasonal factor", ExplanationFormat.Number),
                new LiveColumn("Index", ExplanationFormat.Number)
            }, months.Count, (r, c) =>
            {
                var month = months[r];
                if (c == 0) return LiveCell.Of(month);
                // A published month carries only its index; nothing is projected for it.
                if (series.TryGetValue(month, out var observed) && month <= latest) return c == 4 ? LiveCell.Entered(observed) : LiveCell.Of(null);
                return c switch
                {
                    1 => LiveCell.Calc(x => x.Cell(WorkCpi, r, 0) is { } date && terms.Cell(x, "latest") is { } latestDate
                        ? $"(YEAR({date})-YEAR({latestDate}))*12+MONTH({date})-MONTH({latestDate})" : null, (double)Months(month)),
                    2 => LiveCell.Calc(x => x.Cell(WorkCpi, r, 1) is { } elapsed ? x.Rate(WorkInflationCurve, 1, elapsed + "/12") : null, Rate(month)),
                    3 => LiveCell.Entered(Seasonal(month)),
                    _ => LiveCell.Calc(x => terms.Cell(x, "latestvalue") is { } value && x.Cell(WorkCpi, r, 2) is { } rate
                            && x.Cell(WorkCpi, r, 1) is { } elapsed && x.Cell(WorkCpi, r, 3) is { } seasonal
                        ? $"{value}*(1+{rate})^({elapsed}/12)*{seasonal}" : null, monthIndex[month]),
                };
            })
        {
            Note = "Published months are inputs (Inflation index data tab). After the last published month: index = last "
                + "published index × (1 + inflation rate)^(months ÷ 12) × seasonal factor, the inflation rate read from "
                + "the curve above at months ÷ 12 years and the seasonal factor that of the month against the last "
                + "published month (1 without seasonality)."
        };
        // A projected index of zero or below would make the ratio meaningless, so the workings are
        // declined.
        if (months.Any(x => x > latest && monthIndex[x] <= 0)) return null;

        // The dated list of scheduled payments, then the cash-flow table: the indexes of the
        // reference months and the reference index, the ratio against the base, the indexed coupon
        // and redemption per 100, and the payment.
        var columns = new WorkColumns();
        var s = DatedSchedule(columns, terms, details, maturity0, coupons, 6, endRule, false);
        double MonthIndex(double serial) => monthIndex.TryGetValue(FromSerial(serial), out var value) ? value : double.NaN;
        // EOMONTH back nine (or four) months plus a day is the first of the month eight (or three)
        // months before the coupon date; the index is looked up in the monthly table.
        int first = columns.Add(new WorkColumn
        {
            Header = lag == 8 ? "Index 8 months before" : "Index 3 months before",
            Format = ExplanationFormat.Number,
            Formula = (x, r) => W(x, r, s.CouponDate) is { } date ? CpiLookup(x, $"EOMONTH({date},{(lag == 8 ? -9 : -4)})+1") : null,
            Value = (r, v) => MonthIndex(MonthsFrom(v(r, s.CouponDate), lag == 8 ? -9 : -4, true) + 1d),
        });
        // Stays -1 under the 8-month lag, where the reference index is a single month's index.
        int second = -1;
        if (lag == 3)
        {
            second = columns.Add(new WorkColumn
            {
                Header = "Index 2 months before",
                Format = ExplanationFormat.Number,
                Formula = (x, r) => W(x, r, s.CouponDate) is { } date ? CpiLookup(x, "EOMONTH(" + date + ",-3)+1") : null,
                Value = (r, v) => MonthIndex(MonthsFrom(v(r, s.CouponDate), -3, true) + 1d),
            });
        }
        // Under the 3-month lag the reference index interpolates between the two months by the day
        // of the coupon month and is rounded to 5 decimals, as Excel's ROUND rounds; under the
        // 8-month lag it is the one month's index.
        int reference = columns.Add(new WorkColumn
        {
            Header = "Reference index",
            Format = ExplanationFormat.Number,
            Formula = (x, r) =>
            {
                if (lag == 8) return W(x, r, first);
                if (W(x, r, first) is not { } firstIndex || W(x, r, second) is not { } secondIndex || W(x, r, s.CouponDate) is not { } date) return null;
                return $"ROUND({firstIndex}+(DAY({date})-1)/DAY(EOMONTH({date},0))*({secondIndex}-{firstIndex}),5)";
            },
            Value = (r, v) =>
            {
                if (lag == 8) return v(r, first);
                var date = FromSerial(v(r, s.CouponDate));
                var fraction = (date.Day - 1d) / DateTime.DaysInMonth(date.Year, date.Month);
                return Math.Round(v(r, first) + fraction * (v(r, second) - v(r, first)), 5, MidpointRounding.AwayFromZero);
            },
            Application = r => details[r].ReferenceIndex,
        });
        // The ratio is rounded only under the 3-month lag, to the decimals held in the terms.
        int ratio = columns.Add(new WorkColumn
        {
            Header = "Index ratio",
            Format = ExplanationFormat.Number,
            Formula = (x, r) =>
            {
                if (W(x, r, reference) is not { } index || terms.Cell(x, "base") is not { } baseCell) return null;
                if (lag != 3) return index + "/" + baseCell;
                return terms.Cell(x, "ratiodecimals") is { } decimals ? $"ROUND({index}/{baseCell},{decimals})" : null;
            },
            Value = (r, v) => lag == 3
                ? Math.Round(v(r, reference) / baseIndex, ratioDecimals, MidpointRounding.AwayFromZero)
                : v(r, reference) / baseIndex,
            Application = r => details[r].IndexRatio,
        });
        // Coupon per 100 is the real coupon halved, times the ratio, then rounded with the cash
        // rule. For example, 2% with a ratio of 1.25 gives 1.25.
        int coupon = columns.Add(new WorkColumn
        {
            Header = "Coupon per 100",
            Format = ExplanationFormat.Number,
            Formula = (x, r) => terms.Cell(x, "coupon") is { } rate && W(x, r, ratio) is { } indexRatio
                ? roundFormula("100*" + rate + "/2*" + indexRatio, terms.Cell(x, "cashdecimals")) : null,
            Value = (r, v) => cash(100d * a.CouponRate / 2d * v(r, ratio)),
            Application = r => details[r].CouponCashflow / (a.Notional / 100d),
        });
        // Only TIPS floor redemption at 100. For example, a ratio of 0.98 redeems at 100 rather
        // than 98.
        int redemption = columns.Add(new WorkColumn
        {
            Header = tips ? "Redemption per 100 (at least 100)" : "Redemption per 100",
            Format = ExplanationFormat.Number,
            Formula = (x, r) => W(x, r, s.CouponDate) is { } date && terms.Cell(x, "maturity") is { } maturity && W(x, r, ratio) is { } indexRatio
                ? $"IF({date}={maturity},{roundFormula(tips ? "MAX(100*" + indexRatio + ",100)" : "100*" + indexRatio, terms.Cell(x, "cashdecimals"))},0)" : null,
            Value = (r, v) => v(r, s.CouponDate) == terms.Value("maturity") ? cash(tips ? Math.Max(100 * v(r, ratio), 100) : 100 * v(r, ratio)) : 0,
            Application = r => details[r].PrincipalCashflow / (a.Notional / 100d),
        });
        // Payment is coupon plus redemption per 100, scaled by notional over 100. For example,
        // 1.25 + 0 on a notional of 1,000,000 gives 12,500.
        int paymentColumn = columns.Add(new WorkColumn
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (x, r) => W(x, r, coupon) is { } couponCell && W(x, r, redemption) is { } redemptionCell && terms.Cell(x, "notional") is { } notional
                ? $"({couponCell}+{redemptionCell})*{notional}/100" : null,
            Value = (r, v) => (v(r, coupon) + v(r, redemption)) * a.Notional / 100d,
            Application = r => details[r].TotalCashflow,
        });

        // Wording for the narrative, so that the text follows the rounding mode and decimals
        // actually used.
        var roundingWords = (down ? "rounded down" : "rounded") + " to " + cashDecimals.ToString(CultureInfo.InvariantCulture) + " decimals";
        var narrative = "Coupon dates run back from the maturity date six months at a time. "
            + (lag == 3 ? "Reference index of a coupon date = the index of the month three months earlier + (day − 1) ÷ days in the month × (index of two months earlier − that index), rounded to 5 decimals; index ratio = reference index ÷ base reference index, rounded to " + ratioDecimals.ToString(CultureInfo.InvariantCulture) + " decimals. "
                : "Reference index of a coupon date = the index of the month eight months earlier; index ratio = reference index ÷ base reference index. ")
            + "Coupon per 100 = 100 × real coupon ÷ 2 × index ratio, " + roundingWords + "; "
            + (tips
                ? "redemption per 100 at maturity = the larger of 100 × index ratio and 100 (the TIPS principal floor), " + roundingWords + "; "
                : "redemption per 100 at maturity = 100 × index ratio, " + roundingWords + "; ")
            + "payment = (coupon + redemption per 100) × notional ÷ 100. A payment date moved to a business day, a coupon the seller keeps in its ex-dividend period (0) "
            + (tips ? "and a principal floor valued with an index volatility are inputs." : "is an input.");

        // The curve table is passed only when months are projected, and it comes ahead of the
        // monthly index table.
        return Finish(terms, columns, details, map, s.Time, paymentColumn,
            "Contract terms", TermsNote, tips ? "Cash flows from the contract terms — CPI-U indexed coupons and principal"
                : $"Cash flows from the contract terms — {indexType} indexed coupons and principal", narrative,
            "the payments of the cash-flow workings above (contract terms and the inflation index)",
            curveTable == null ? new[] { cpi } : new[] { curveTable, cpi });
    }
}
