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
        var curve = Run.InflationCurves.Where(p => string.Equals(p.Currency, curveCurrency, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.IndexType, indexType, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Source, "OfflineCurve", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.TenorYears).Select(p => (Tenor: p.TenorYears, p.Rate)).ToArray();
        var engine = new InflationLinkedGiltEngine(Run);
        var seasonality = InflationSeasonality.From(sources.Seasonality);

        // Every row's ratio divides by the base reference index of the first detail.
        double baseIndex = details[0].BaseReferenceIndex;
        int ratioDecimals = Math.Clamp(a.IndexRatioRoundingDecimals, 0, 10);
        int cashDecimals = Math.Clamp(a.CashflowRoundingDecimals, 0, 10);
        bool down = string.Equals(a.CashflowRoundingMode, "Down", StringComparison.OrdinalIgnoreCase);
        // Floors toward negative infinity in Down mode; otherwise rounds half away from zero. At 0
        // decimals, 2.5 gives 3 rounded and 2 rounded down.
        double cash(double value) => down
            ? Math.Floor(value * Math.Pow(10, cashDecimals)) / Math.Pow(10, cashDecimals)
            : Math.Round(value, cashDecimals, MidpointRounding.AwayFromZero);
        // Builds the worksheet counterpart of cash, so ROUNDDOWN goes with Down and ROUND goes
        // with the other mode.
        string roundFormula(string expression, string decimals) => (down ? "ROUNDDOWN(" : "ROUND(") + expression + ", " + decimals + ")";

        // The months whose indexed index the workbook shows: coupon months and the months
        // the index-ratio lookups reach.
        var months = coupons.SelectMany(d => new[]
        {
            new DateTime(d.Year, d.Month, 1).AddMonths(-lag),
            new DateTime(d.Year, d.Month, 1).AddMonths(-CouponSchedule.LinkerLagMonths),
        }).Distinct().OrderBy(x => x).ToList();
        // A month before the last published one has to be published itself, because nothing is
        // projected backwards.
        if (months.Any(x => x < latest && !series.ContainsKey(x))) return null;

        var projected = months.Where(x => x >= latest).ToList();
        // Projected months need a curve to read rates from; without one the workings are declined.
        if (projected.Count > 0 && curve.Length == 0) return null;
        // The curve is cut to the nodes that reach the last projected month's tenor. For example,
        // 30 months ahead needs tenors up to 2.5 years.
        if (projected.Count > 0) curve = NodesFor(curve, Months(projected[^1]) / 12.0);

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
            }, curve.Length, (node, c) => c == 0 ? LiveCell.Of(Years(curve[node].Tenor))
                 : LiveCell.Of(curve[node].Rate))
        {
            Note = "Input: the annual inflation rate expected from the last published month to each tenor; "
                + "a time between two tenors takes the straight-line rate between them, and the end rates beyond the ends."
        };

        // The observed monthly index and the month the seasonal factor is applied against,
        // read by the monthly series' own rows below.
        var monthIndex = months.ToDictionary(m => m, m => seasonality.MonthlyIndex(series, m, latest));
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
                return c switch
                {
                    0 => LiveCell.Of(month),
                    1 => LiveCell.Of(month < latest ? 0.0 : Years(Months(month))),
                    2 => LiveCell.Of(month < latest ? 0.0
                        : CurveNodes.Rate(Years(Months(month)), curve.Select(p => p.Tenor).ToArray(), curve.Select(p => p.Rate).ToArray(), null, null).Value),
                    3 => LiveCell.Of(month < latest ? 0.0
                        : seasonality.Enabled ? seasonality.Multiplier(month, latest).Value
                            : InflationIndexSeries.Compute(series, month).SeasonalFactor ?? 1),
                    4 => LiveCell.Of(month < latest ? series[month] : monthIndex[month]),
                    _ => LiveCell.Of(0.0)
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
        if (months.Any(x => x >= latest && monthIndex[x] <= 0)) return null;

        // The dated list of scheduled payments, then the cash-flow table: the indexed index
        // and the ratio against the base, the indexed coupon and redemption cash flows, and
        // the payment the per-year lines below discount.
        DateTime ReferenceMonth(int r) => new DateTime(coupons[r].Year, coupons[r].Month, 1).AddMonths(-lag);
        var columns = new WorkColumns();
        var s = DatedSchedule(columns, terms, details, maturity0, coupons, 6, endRule);
        int first = columns.Add(new WorkColumn
        {
            Header = lag == 8 ? "Index 8 months before" : "Index 3 months before",
            Format = ExplanationFormat.Number,
            Formula = (cells, r) => Ref(cells, s.Time, r) + " + " + ItemCalculationWorkbook.Ref(cells, s.Days, r)
                + " / " + ItemCalculationWorkbook.Ref(cells, s.DaysInMonth, r) + " * (" + ItemCalculationWorkbook.Ref(cells, s.Time, r)
                + " - $" + ItemCalculationWorkbook.Ref(terms, terms.Index["base"]) + ")",
            Value = (r, cf) => cf(r, s.Time) + cf(r, s.Days) / cf(r, s.DaysInMonth) * (cf(r, s.Time) - baseIndex)
        });
        // Stays -1 under the 8-month lag, where the reference index is a single month's index.
        int second = -1;
        if (lag == 3)
        {
            second = columns.Add(new WorkColumn
            {
                Header = "Index 2 months before",
                Format = ExplanationFormat.Number,
                Formula = (cells, r) => Ref(cells, first, r) + " - 1 / " + ItemCalculationWorkbook.Ref(cells, s.DaysInMonth, r)
                    + " * (" + ItemCalculationWorkbook.Ref(cells, first, r) + " - " + ItemCalculationWorkbook.Ref(cells, first, r) + " - 1)",
                Value = (r, cf) => cf(r, first) - 1.0 / cf(r, s.DaysInMonth) * (cf(r, first) - cf(r, first - 1))
            });
        }
        // Under the 3-month lag the reference index is rounded to 5 decimals; under the 8-month
        // lag it is left unrounded. Rows in projected months also carry the engine's own index as
        // a cross-check; published rows carry none.
        int reference = columns.Add(new WorkColumn
        {
            Header = "Reference index",
            Format = ExplanationFormat.Number,
            Formula = (cells, r) => lag == 3
                ? "ROUND(" + Ref(cells, first, r) + ", 5)"
                : Ref(cells, first, r),
            Value = (r, cf) => lag == 3 ? Math.Round(cf(r, first), 5) : cf(r, first),
            Application = r => ReferenceMonth(r) >= latest
                ? engine.Path(coupons.Count, ReferenceMonth(r)).Value[r]
                : null
        });
        // The ratio is rounded only under the 3-month lag, to the decimals held in the terms. The
        // 8-month ratio stays unrounded in both the formula and the value.
        int ratio = columns.Add(new WorkColumn
        {
            Header = "Index ratio",
            Format = ExplanationFormat.Number,
            Formula = (cells, r) => lag == 3
                ? "ROUND(" + ItemCalculationWorkbook.Ref(cells, reference, r) + " / $" + ItemCalculationWorkbook.Ref(terms, terms.Index["base"]) + ", "
                    + ItemCalculationWorkbook.Ref(terms, terms.Index["ratiodecimals"]) + ")"
                : ItemCalculationWorkbook.Ref(cells, reference, r) + " / $" + ItemCalculationWorkbook.Ref(terms, terms.Index["base"]),
            Value = (r, cf) => lag == 3
                ? Math.Round(cf(r, reference) / baseIndex, ratioDecimals, MidpointRounding.AwayFromZero)
                : cf(r, reference) / baseIndex,
            Application = r => ReferenceMonth(r) >= latest ? engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] : null
        });
        // Coupon per 100 is the real coupon halved, times the ratio, then rounded with the cash
        // rule. For example, 2% with a ratio of 1.25 gives 1.25.
        int coupon = columns.Add(new WorkColumn
        {
            Header = "Coupon per 100",
            Format = ExplanationFormat.Number,
            Formula = (cells, r) => roundFormula("100 * $" + ItemCalculationWorkbook.Ref(terms, terms.Index["coupon"]) + " / " + a.CouponFrequency + " * "
                + ItemCalculationWorkbook.Ref(cells, ratio, r), ItemCalculationWorkbook.Ref(terms, terms.Index["cashdecimals"])),
            Value = (r, cf) => cash(100.0 * a.CouponRate / a.CouponFrequency * cf(r, ratio)),
            Application = r => ReferenceMonth(r) >= latest
                ? cash(100.0 * a.CouponRate / a.CouponFrequency * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0)
                : null
        });
        // Only TIPS floor redemption at 100. For example, a ratio of 0.98 redeems at 100 rather
        // than 98.
        int redemption = columns.Add(new WorkColumn
        {
            Header = tips ? "Redemption per 100 (at least 100)" : "Redemption per 100",
            Format = ExplanationFormat.Number,
            Formula = (cells, r) => roundFormula(tips
                ? "MAX(100 * " + ItemCalculationWorkbook.Ref(cells, ratio, r) + ", 100)"
                : "100 * " + ItemCalculationWorkbook.Ref(cells, ratio, r), ItemCalculationWorkbook.Ref(terms, terms.Index["cashdecimals"])),
            Value = (r, cf) => cash(tips ? Math.Max(100.0 * cf(r, ratio), 100.0) : 100.0 * cf(r, ratio)),
            Application = r => ReferenceMonth(r) >= latest
                ? cash(tips ? Math.Max(100.0 * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0, 100.0)
                    : 100.0 * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0)
                : null
        });
        // Payment is coupon plus redemption per 100, scaled by notional over 100. For example,
        // 1.25 + 0 on a notional of 1,000,000 gives 12,500.
        int paymentColumn = columns.Add(new WorkColumn
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (cells, r) => "(" + ItemCalculationWorkbook.Ref(cells, coupon, r) + " + " + ItemCalculationWorkbook.Ref(cells, redemption, r) + ") * $"
                + ItemCalculationWorkbook.Ref(terms, terms.Index["notional"]) + " / 100",
            Value = (r, cf) => cash(cf(r, coupon) + cf(r, redemption)) * a.Notional / 100.0,
            Application = r => ReferenceMonth(r) >= latest
                ? cash(cash(100.0 * a.CouponRate / a.CouponFrequency * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0)
                    + cash(tips ? Math.Max(100.0 * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0, 100.0)
                        : 100.0 * engine.Path(coupons.Count, ReferenceMonth(r)).Ratio[r] ?? 0.0)) * a.Notional / 100.0
                : null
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
