/*
 * Builds the spreadsheet formula text for each row of several working-column groups (account
 * liabilities, guarantee options, crediting rates, inflation-linked gilts and loan projections)
 * and pairs it with a numeric counterpart and, in many cases, an expected figure read from stored
 * engine cashflow details. Formula methods chain their inputs with `is { }` patterns, so if any
 * referenced cell or term is unavailable the whole formula is null. The `...Value` methods repeat
 * the same arithmetic in C#, and the `...Expected` methods read the matching field from `details`
 * or `points`. Every group relies on its public fields, such as column indices, terms, curves and
 * details, being filled in before any row is asked for.
 */
using System;
using System.Collections.Generic;
using MimeNo.Core;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private sealed partial class AccountLiabilityColumns
    {
        /// <summary>
        /// The final row `n` is fixed at zero. Every other row is `IF(condition, premium term * row
        /// factor, 0)`, so no guarantee accrues while the premium-paying condition is false.
        /// </summary>
        public string Guarantee(LiveCells x, int r) => r == n ? "0" : PremiumPayingCondition(x, r) is { } living && TermCell(x, "premium") is { } fund && W(x, r, cahead) is { } ratio ? $"IF({living},{fund}*{ratio},0)" : null;
        /// <summary>
        /// Returns the precomputed `bought` entry for the row and does not evaluate anything
        /// through the delegate argument.
        /// </summary>
        public double GuaranteeValue(int r, Func<int, int, double> v) => bought[r];
        /// <summary>
        /// A column index below zero means that column is absent, so its term is left out. Once a
        /// piece that is needed resolves to null, the result stays null through every later step.
        /// With every column present, a row above zero gives
        /// `benefits+expenses-premium+bought-released`.
        /// </summary>
        public string ExpectedBenefit(LiveCells x, int r)
        {
            string result;
            if (r == 0)
            {
                // In row 0 the account is multiplied by a terminal factor. Unit-linked business
                // takes it from the row's `cahead` cell, and other business sums the `cexits`
                // column over rows 1 to `n`.
                var terminal = unitLinked ? W(x, 0, cahead) : CellRange(x, 1, n, cexits) is { } sum ? $"SUM({sum})" : null;
                var amount = W(x, 0, caccount);
                result = amount is not null && terminal is not null ? amount + "*" + terminal : null;
                if (result is not null && cbonus >= 0) { var bonus = W(x, 0, cbonus); result = bonus is not null ? result + "+" + bonus : null; }
            }
            else
            {
                result = W(x, r, cbenefits);
                if (result is not null && cexpenses >= 0) { var expense = W(x, r, cexpenses); result = expense is not null ? result + "+" + expense : null; }
            }
            // The premium is subtracted and the bought amount added back together: either both are
            // present or the formula is null.
            if (result is not null && cpremium >= 0)
            {
                var premium = W(x, r, cpremium);
                var bought2 = premium is not null ? W(x, r, cbought) : null;
                result = premium is null || bought2 is null ? null : $"{result}-{premium}+{bought2}";
            }
            // A release only applies after the opening row.
            if (result is not null && r > 0 && creleased >= 0) { var release = W(x, r, creleased); result = release is not null ? result + "-" + release : null; }
            return result;
        }
        public double ExpectedBenefitValue(int r, Func<int, int, double> a) => payment[r];
        /// <summary>
        /// Both this and `CashflowPoint` read the same gross outflow; this one is typed nullable.
        /// </summary>
        public double? CashflowReference(int r) => points[r].GrossOutflow;
        public double TimeYears(int r) => points[r].TimeYears;
        public double CashflowPoint(int r) => points[r].GrossOutflow;
    }

    /// <summary>
    /// Wraps a precomputed column of numbers with a delegate that supplies reference figures for
    /// comparison.
    /// </summary>
    private sealed class ValueColumn
    {
        public double[] values;
        public Func<int, double?> application;

        public double Value(int r, Func<int, int, double> v) => values[r];
        /// <summary>
        /// Row 0 never has a reference value, and later rows defer to `application`.
        /// </summary>
        public double? Reference(int r) => r == 0 ? null : application(r);
    }

    private sealed class OptionColumns
    {
        public int cd1;
        public int cweight;
        public int coption;
        public AccountLiabilityColumns liability;

        /// <summary>
        /// Without `optionD1` this is intrinsic value only: guarantee 100 against account 90 gives
        /// 10. With it, the formula has the shape of an undiscounted Black–Scholes put, G·N(σ√t −
        /// d1) − A·N(−d1), because −d2 equals σ√t − d1.
        /// </summary>
        public string? Option(LiveCells x, int r)
        {
            if (W(x, r, liability.caccount) is not { } account || liability.TermCell(x, "guarantee") is not { } guarantee) return null;
            if (!liability.optionD1) return $"MAX(0,{guarantee}-{account})";
            if (W(x, r, cd1) is not { } d1 || liability.TermCell(x, "volatility") is not { } volatility || W(x, r, liability.year) is not { } years) return null;
            return $"MAX(0,{guarantee}*NORMSDIST({volatility}*SQRT({years})-{d1})-{account}*NORMSDIST(-{d1}))";
        }

        /// <summary>
        /// Sums the weights of all later rows (r+1 to `n`) and grows them by 1/(1−charge) per year.
        /// For example, weights totalling 5 with a charge of 0.01 over 2 years give 5/0.9801 ≈
        /// 5.1015.
        /// </summary>
        public string? OptionWeightedTime(LiveCells x, int r) =>
            CellRange(x, r + 1, liability.n, cweight) is { } weights && liability.TermCell(x, "charge") is { } charge && W(x, r, liability.year) is { } years
                ? $"SUM({weights})/(1-{charge})^{years}"
                : null;

        /// <summary>
        /// Exits draw the account value. When the put feature is on, deaths also draw the option
        /// value: exits*account + deaths*option.
        /// </summary>
        public string? In1MExit(LiveCells x, int r)
        {
            if (W(x, r, liability.cexits) is not { } exits || W(x, r, liability.caccount) is not { } account) return null;
            if (!liability.put) return exits + "*" + account;
            return W(x, r, liability.cdeaths) is { } deaths && W(x, r, coption) is { } option ? $"{exits}*{account}+{deaths}*{option}" : null;
        }
    }

    private sealed class CreditingColumns
    {
        public int cd1;
        public int ccredited;
        public AccountLiabilityColumns liability;

        /// <summary>
        /// The guaranteed, participation and forward inputs must all resolve even when only the
        /// guaranteed rate is returned.
        /// </summary>
        public string? FixedCouponRate(LiveCells x, int r)
        {
            if (liability.TermCell(x, "guaranteed") is not { } guaranteed || liability.TermCell(x, "participation") is not { } participation || W(x, r, liability.cforward) is not { } forward) return null;
            // Written as a negated comparison so that a NaN beta also falls back to the plain
            // guaranteed rate.
            if (!(liability.beta > 1e-12)) return guaranteed;
            // The rate is the guarantee plus participation in the forward above the break-even
            // level guaranteed/participation. For example, g=0.02, p=0.5 and f=0.06 give
            // 0.02+0.5·max(0, 0.06−0.04) = 0.03.
            if (!liability.optionD1) return $"{guaranteed}+{participation}*MAX(0,{forward}-{guaranteed}/{participation})";
            if (W(x, r, cd1) is not { } d1 || liability.TermCell(x, "volatility") is not { } volatility) return null;
            return $"{guaranteed}+{participation}*MAX(0,(1+{forward})*NORMSDIST({d1})-(1+{guaranteed}/{participation})*NORMSDIST({d1}-{volatility}))";
        }

        /// <summary>
        /// Row 0 starts from the opening account, and each later row rolls the account forward by
        /// (1+credited rate).
        /// </summary>
        public string? ReturnAmount(LiveCells x, int r)
        {
            if (r == 0) return liability.OpeningAccount(x);
            return W(x, r, ccredited) is { } credited ? liability.RolledForward(x, r, liability.caccount, "(1+" + credited + ")") : null;
        }
    }

    private sealed class InflationLinkedColumns
    {
        public ItemCalculationWorkbook workbook;
        public string curveCurrency;
        public InflationIndexSources sources;
        public int lag;
        public DateTime latest;
        public Dictionary<DateTime, double> series;
        public InflationSeasonality seasonality;
        public WorkTermList terms;
        public (double, double)[] curve;
        public List<DateTime> months;
        public InflationLinkedGiltEngine engine;
        public string currency;
        public string indexType;
        public Dictionary<DateTime, double> monthIndex;
        public Schedule schedule;
        public int first;
        public int second;
        public List<AssetCashflowDetail> details;
        public int reference;
        public int ratioDecimals;
        public bool down;
        public int cashDecimals;
        public int ratio;
        public AssetInput asset;
        public bool tips;
        public int coupon;
        public int redemption;

        /// <summary>
        /// A blank scenario counts as "Base". The scenario name is trimmed and compared without
        /// regard to case, so " base " also matches.
        /// </summary>
        public bool IsBaseCurve(InflationCurvePoint point) =>
            InflationIndexSources.IsCurveOf(point, workbook.Run.Regime, curveCurrency, sources.IndexType)
            && string.Equals(string.IsNullOrWhiteSpace(point.Scenario) ? "Base" : point.Scenario.Trim(), "Base", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With an 8-month lag one reference month is used, eight months back. Any other lag uses
        /// the two months three and two months back, which `ReferenceIndex` interpolates between.
        /// </summary>
        public IEnumerable<DateTime> ReferenceMonths(DateTime date) => lag == 8
            ? new[] { MonthStart(date.AddMonths(-8)) }
            : new[] { MonthStart(date.AddMonths(-3)), MonthStart(date.AddMonths(-2)) };

        /// <summary>
        /// Only months up to the latest observation can be missing; later months count as projected
        /// instead.
        /// </summary>
        public bool IsMissing(DateTime month) => month <= latest && !series.ContainsKey(month);
        public bool IsProjected(DateTime month) => month > latest;
        /// <summary>
        /// Counts whole calendar months from the latest observation and ignores days. A latest
        /// month of March and a target of January in the following year gives 12 + 1 − 3 = 10.
        /// </summary>
        public int MonthsAfterLatest(DateTime month) => (month.Year - latest.Year) * 12 + month.Month - latest.Month;
        /// <summary>
        /// With no seasonality set, the multiplier is 1.
        /// </summary>
        public double Seasonal(DateTime month) => seasonality?.Multiplier(month, latest) ?? 1d;
        public double Term(string key) => terms.Value(key);

        public LiveCell Inflation(int row, int column) => LiveCell.Of(column == 0 ? curve[row].Item1 : curve[row].Item2);

        /// <summary>
        /// Column 0 holds the month, 1 the months elapsed since the latest observation, 2 the
        /// annual inflation rate at that tenor, 3 the seasonal multiplier and 4 the CPI. Historical
        /// rows fill only column 4, with the observed value, and leave columns 1–3 blank.
        /// </summary>
        public LiveCell BreakEven(int row, int column)
        {
            var month = months[row];
            var historical = series.TryGetValue(month, out var observed) && month <= latest;
            if (column == 0) return LiveCell.Of(month);
            if (historical) return column == 4 ? LiveCell.Entered(observed) : LiveCell.Of(null);
            // The curve tenor in years is the whole-month gap divided by 12.
            var yearsFromCurveDate = MonthsAfterLatest(month) / 12d;
            var annualInflation = engine.InflationRate(workbook.Run.Regime, currency, indexType, "Base", yearsFromCurveDate);
            return column switch
            {
                1 => LiveCell.Calc(x => x.Cell(WorkCpi, row, 0) is { } date && terms.Cell(x, "latest") is { } latestDate
                    ? $"(YEAR({date})-YEAR({latestDate}))*12+MONTH({date})-MONTH({latestDate})"
                    : null, (double)MonthsAfterLatest(month)),
                2 => LiveCell.Calc(x => x.Cell(WorkCpi, row, 1) is { } elapsed ? x.Rate(WorkInflationCurve, 1, elapsed + "/12") : null, annualInflation),
                3 => LiveCell.Entered(Seasonal(month)),
                _ => LiveCell.Calc(x =>
                {
                    // Projected CPI is latest value × (1+rate)^(months/12) × seasonal. For
                    // example, 300 at 3% over 24 months with a multiplier of 1 gives 300·1.03² =
                    // 318.27.
                    var value = terms.Cell(x, "latestvalue");
                    if (value is not null && x.Cell(WorkCpi, row, 2) is { } cpi && x.Cell(WorkCpi, row, 1) is { } elapsed && x.Cell(WorkCpi, row, 3) is { } seasonal) return $"{value}*(1+{cpi})^({elapsed}/12)*{seasonal}";
                    // In the numeric value the growth base is kept at least `WorkTolerance`, so
                    // `Math.Pow` still has a positive base if the rate reaches −100%.
                    return null;
                }, series[latest] * Math.Pow(Math.Max(WorkTolerance, 1d + annualInflation), yearsFromCurveDate) * Seasonal(month)),
            };
        }

        /// <summary>
        /// Returns the same figure as column 4 of `BreakEven` without building a cell: the observed
        /// value up to the latest month, and the projection after it.
        /// </summary>
        public double CpiAtTime(DateTime month) => series.TryGetValue(month, out var value) && month <= latest
            ? value
            : series[latest] * Math.Pow(Math.Max(WorkTolerance, 1d + engine.InflationRate(workbook.Run.Regime, currency, indexType, "Base", MonthsAfterLatest(month) / 12d)), MonthsAfterLatest(month) / 12d) * Seasonal(month);

        /// <summary>
        /// True when the stored curve points, interpolated at the month's tenor, differ from the
        /// engine's base rate by more than `LiveTolerance`.
        /// </summary>
        public bool InflationCurveStale(DateTime month) =>
            !Close(Interpolate(curve, MonthsAfterLatest(month) / 12d), engine.InflationRate(workbook.Run.Regime, currency, indexType, "Base", MonthsAfterLatest(month) / 12d), LiveTolerance);

        /// <summary>
        /// Gives NaN when the month has no entry in `monthIndex`, so a gap stays visible instead of
        /// turning into zero.
        /// </summary>
        public double Referenceformula(double serial) => monthIndex.TryGetValue(FromSerial(serial), out var value) ? value : double.NaN;

        /// <summary>
        /// `EOMONTH(date,-9)+1` is the first day of the month eight months back, and `-4` gives the
        /// month three months back. These match `ReferenceMonths`.
        /// </summary>
        public string? FirstReferenceMonth(LiveCells x, int r) =>
            W(x, r, schedule.CouponDate) is { } date ? CpiLookup(x, $"EOMONTH({date},{(lag == 8 ? -9 : -4)})+1") : null;
        public double FirstReferenceValue(int r, Func<int, int, double> v) => Referenceformula(MonthsFrom(v(r, schedule.CouponDate), lag == 8 ? -9 : -4, true) + 1d);
        /// <summary>
        /// `EOMONTH(date,-3)+1` is the first day of the month two months back, the second point of
        /// the three-month-lag interpolation.
        /// </summary>
        public string? SecondReferenceMonth(LiveCells x, int r) =>
            W(x, r, schedule.CouponDate) is { } date ? CpiLookup(x, "EOMONTH(" + date + ",-3)+1") : null;
        public double SecondReferenceValue(int r, Func<int, int, double> v) => Referenceformula(MonthsFrom(v(r, schedule.CouponDate), -3, true) + 1d);

        /// <summary>
        /// With the three-month lag the index is interpolated by the day of the month and rounded
        /// to 5 places. For day 16 of a 30-day month the fraction is 15/30 = 0.5, so indices 300
        /// and 302 give 301.
        /// </summary>
        public string? ReferenceIndex(LiveCells x, int r)
        {
            if (lag == 8) return W(x, r, first);
            if (W(x, r, first) is not { } firstIndex || W(x, r, second) is not { } secondIndex || W(x, r, schedule.CouponDate) is not { } date) return null;
            return $"ROUND({firstIndex}+(DAY({date})-1)/DAY(EOMONTH({date},0))*({secondIndex}-{firstIndex}),5)";
        }
        public double ReferenceIndexValue(int r, Func<int, int, double> v)
        {
            if (lag == 8) return v(r, first);
            var date = FromSerial(v(r, schedule.CouponDate));
            var fraction = (date.Day - 1d) / DateTime.DaysInMonth(date.Year, date.Month);
            // Rounds half away from zero so that it agrees with Excel's ROUND in the formula
            // version.
            return Math.Round(v(r, first) + fraction * (v(r, second) - v(r, first)), 5, MidpointRounding.AwayFromZero);
        }
        public double? ReferenceIndexExpected(int r) => details[r].ReferenceIndex;

        /// <summary>
        /// The index ratio is reference index over base index. Only the three-month lag rounds it,
        /// to the `ratiodecimals` term.
        /// </summary>
        public string? CashflowReferenceIndex(LiveCells x, int row)
        {
            if (W(x, row, reference) is not { } index || terms.Cell(x, "base") is not { } baseIndex) return null;
            if (lag != 3) return index + "/" + baseIndex;
            return terms.Cell(x, "ratiodecimals") is { } decimals ? $"ROUND({index}/{baseIndex},{decimals})" : null;
        }
        public double CashflowReferenceIndexValue(int row, Func<int, int, double> value) => lag == 3 ? Math.Round(value(row, reference) / Term("base"), ratioDecimals, MidpointRounding.AwayFromZero) : value(row, reference) / Term("base");
        public double? CashflowIndexRatioExpected(int row) => details[row].IndexRatio;

        /// <summary>
        /// If the `cashdecimals` term cell is unavailable, the value is returned unrounded instead
        /// of nulling the whole formula.
        /// </summary>
        public string Cashflow(string value, LiveCells x)
        {
            var locked = terms.Cell(x, "cashdecimals");
            return locked is null ? value : $"{(down ? "ROUNDDOWN" : "ROUND")}({value},{locked})";
        }
        /// <summary>
        /// Rounding down truncates toward zero, like ROUNDDOWN, so 1.23456 at 3 decimals gives
        /// 1.234; ordinary rounding gives 1.235.
        /// </summary>
        public double Cashflow(double value) => down
            ? Math.Truncate(value * Math.Pow(10, cashDecimals)) / Math.Pow(10, cashDecimals)
            : Math.Round(value, cashDecimals, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Gives a semiannual coupon per 100 nominal, scaled by the index ratio: a rate of 0.02
        /// with a ratio of 1.1 gives 100·0.02/2·1.1 = 1.1.
        /// </summary>
        public string? Coupon(LiveCells x, int r) =>
            terms.Cell(x, "coupon") is { } rate && W(x, r, ratio) is { } indexRatio ? Cashflow("100*" + rate + "/2*" + indexRatio, x) : null;
        public double CouponComponentValue(int r, Func<int, int, double> v) => Cashflow(100d * Term("coupon") / 2d * v(r, ratio));
        /// <summary>
        /// Converts the engine's currency cashflow to a per-100-nominal figure so it can be set
        /// against the coupon column.
        /// </summary>
        public double? CouponCashflowPercent(int r) => details[r].CouponCashflow / (asset.Notional / 100d);
        /// <summary>
        /// Principal is paid only on the row whose payment date equals maturity. The `tips` setting
        /// floors the redemption at par (100) even after deflation.
        /// </summary>
        public string? PrincipalProtection(LiveCells x, int r) =>
            W(x, r, schedule.CouponDate) is { } paydate && terms.Cell(x, "maturity") is { } maturity && W(x, r, ratio) is { } indexRatio
                ? $"IF({paydate}={maturity},{Cashflow(tips ? "MAX(100*" + indexRatio + ",100)" : "100*" + indexRatio, x)},0)"
                : null;
        /// <summary>
        /// Uses exact equality of serial date numbers to find the maturity row.
        /// </summary>
        public double PrincipalProtectionValue(int r, Func<int, int, double> v) => v(r, schedule.CouponDate) == Term("maturity") ? Cashflow(tips ? Math.Max(100 * v(r, ratio), 100) : 100 * v(r, ratio)) : 0;
        public double? PrincipalProtectionPercent(int r) => details[r].PrincipalCashflow / (asset.Notional / 100d);
        /// <summary>
        /// Converts the per-100 coupon and principal back to currency by multiplying by
        /// notional/100.
        /// </summary>
        public string? Total(LiveCells x, int r) =>
            W(x, r, coupon) is { } coupons && W(x, r, redemption) is { } principals && terms.Cell(x, "notional") is { } notional
                ? $"({coupons}+{principals})*{notional}/100"
                : null;
        public double TotalValue(int r, Func<int, int, double> v) => (v(r, coupon) + v(r, redemption)) * Term("notional") / 100d;
        public double? TotalExpected(int r) => details[r].TotalCashflow;
    }

    private sealed partial class LoanProjectionColumns
    {
        public string mode;
        public WorkTermList terms;
        public int term;
        public int months;
        public int periodMonths;
        public bool eom;
        public double mat;
        public List<AssetCashflowDetail> details;
        public IReadOnlyList<CouponPeriod> schedule;
        public int date;
        public double val;
        public int start;
        public int closing;
        public int frequency;
        public int opening;
        public int probability;
        public int defaulted;
        public AssetInput asset;
        public int index;
        public int time;
        public int performing;
        public int rate;
        public bool toggle;
        public int survival;
        public int interest;
        public int fee;
        public int commitmentFee;
        public int kind;
        public bool bullet;
        public int balance;
        public bool straight;
        public bool contractual;
        public bool interestOnly;
        public int number;
        public bool psa;
        public int scheduled;
        public int cpr;
        public int prepayment;
        public bool flatPenalty;
        public int penaltyRate;
        public int expected;
        public int penaltyAmount;
        public int received;
        public int principal;
        public int net;

        public bool IsMode(string name) => mode.Equals(name, StringComparison.OrdinalIgnoreCase);
        public double Term(string key) => terms.Value(key);
        public string? TermCell(LiveCells x, string key) => terms.Cell(x, key);
        /// <summary>
        /// Rows below `term` are the contractual periods. Rows from `term` onward lie past maturity
        /// and leave most columns blank, with NaN numeric values.
        /// </summary>
        public bool InTerm(int r) => r < term;
        public bool IsLast(int r) => r == term - 1;

        /// <summary>
        /// Works backwards from maturity. With term 4 and 3-month periods, rows 0–3 give 9, 6, 3
        /// and 0, and row 4 continues past maturity at −3.
        /// </summary>
        public string? MonthsToMaturity(LiveCells x, int r)
        {
            if (!InTerm(r)) return W(x, r - 1, months) is { } previous ? $"{previous}-{periodMonths}" : null;
            if (IsLast(r)) return "0";
            return W(x, r + 1, months) is { } next ? $"{next}+{periodMonths}" : null;
        }
        public double MonthsToMaturityValue(int r, Func<int, int, double> v) => InTerm(r) ? IsLast(r) ? 0d : v(r + 1, months) + periodMonths : -(r - (term - 1d)) * periodMonths;
        public double? MonthsToMaturityExpected(int r) => (term - 1d - r) * periodMonths;

        public string? PaymentDate(LiveCells x, int r)
        {
            if (TermCell(x, "maturity") is not { } maturity || W(x, r, months) is not { } elapsed) return null;
            // Past maturity, `elapsed` is negative, so `EDATE(maturity,-elapsed)` moves forward
            // from maturity.
            return InTerm(r) ? MonthsFormula(maturity, elapsed, eom) : $"EDATE({maturity},-{elapsed})";
        }
        /// <summary>
        /// End-of-month handling applies only to rows within the term, as in the formula version.
        /// </summary>
        public double PaymentDateValue(int r, Func<int, int, double> v) => MonthsFrom(mat, -(int)Math.Round(v(r, months)), eom && InTerm(r));
        public double? PaymentDateExpected(int r) => details[r].PaymentDate is { } paid ? Serial(paid) : null;

        public bool StartDateBlank(int r) => !InTerm(r);
        /// <summary>
        /// The start date is one period before the payment date, counted from maturity with the
        /// same end-of-month rule.
        /// </summary>
        public string? StartDate(LiveCells x, int r) =>
            TermCell(x, "maturity") is { } maturity && W(x, r, months) is { } elapsed ? MonthsFormula(maturity, $"({elapsed}+{periodMonths})", eom) : null;
        public double StartDateValue(int r, Func<int, int, double> v) => InTerm(r) ? MonthsFrom(mat, -((int)Math.Round(v(r, months)) + periodMonths), eom) : double.NaN;
        public double? StartDateExpected(int r) => InTerm(r) && schedule[r].StartDate is { } startDate ? Serial(startDate) : null;

        /// <summary>
        /// Uses a 365.25-day year, floored at one day so that no payment time is zero or negative.
        /// </summary>
        public string? TimeYears(LiveCells x, int r) =>
            W(x, r, date) is { } paydate && TermCell(x, "valuation") is { } valuation ? $"MAX(1/365.25,({paydate}-{valuation})/365.25)" : null;
        public double TimeYearsValue(int r, Func<int, int, double> v) => Math.Max(1 / 365.25, (v(r, date) - val) / 365.25);
        public double? TimeYearsExpected(int r) => details[r].TimeYears;

        public bool AccrualStartBlank(int r) => !InTerm(r);
        /// <summary>
        /// Unlike payment time, this is not floored, so an accrual period that began before
        /// valuation gives a negative value.
        /// </summary>
        public string? AccrualStart(LiveCells x, int r) =>
            W(x, r, start) is { } startDate && TermCell(x, "valuation") is { } valuation ? $"({startDate}-{valuation})/365.25" : null;
        public double AccrualStartValue(int r, Func<int, int, double> v) => InTerm(r) ? (v(r, start) - val) / 365.25 : double.NaN;
        public double? AccrualStartExpected(int r) => InTerm(r) ? details[r].AccrualStartYears : null;

        public bool OpeningBlank(int r) => !InTerm(r);
        /// <summary>
        /// The first row opens at the notional, and each later row opens at the previous row's
        /// closing balance.
        /// </summary>
        public string? Opening(LiveCells x, int r) => r == 0 ? TermCell(x, "notional") : W(x, r - 1, closing);
        public double OpeningValue(int r, Func<int, int, double> v) => !InTerm(r) ? double.NaN : r == 0 ? Term("notional") : v(r - 1, closing);
        public double? OpeningExpected(int r) => InTerm(r) ? details[r].OpeningPrincipal : null;

        public bool ProbabilityBlank(int r) => !InTerm(r);
        /// <summary>
        /// Converts an annual default probability to a per-period one as 1−(1−pd)^(1/periods),
        /// after clamping pd to [0, 0.999999] so the base stays positive. For example, 4% annual
        /// with quarterly periods gives about 1.015% per quarter.
        /// </summary>
        public string? DefaultProbability(LiveCells x, int r) =>
            TermCell(x, "pd") is { } pd && TermCell(x, "frequency") is { } periods ? $"1-(1-MIN(MAX({pd},0),0.999999))^(1/{periods})" : null;
        public double DefaultProbabilityValue(int r, Func<int, int, double> v) => InTerm(r) ? PrepaymentModel.AnnualProbabilityToPeriod(Math.Clamp(Term("pd"), 0d, 0.999999), frequency) : double.NaN;

        public bool DefaultedBlank(int r) => !InTerm(r);
        public string? Defaulted(LiveCells x, int r) =>
            W(x, r, opening) is { } openingCell && W(x, r, probability) is { } probabilityCell ? openingCell + "*" + probabilityCell : null;
        /// <summary>
        /// The numeric value is capped at the opening balance; the formula is a plain product.
        /// </summary>
        public double DefaultedValue(int r, Func<int, int, double> v) => InTerm(r) ? Math.Min(v(r, opening), v(r, opening) * v(r, probability)) : double.NaN;
        public double? DefaultedExpected(int r) => InTerm(r) ? details[r].DefaultPrincipal : null;

        public bool PerformingBlank(int r) => !InTerm(r);
        public string? Performing(LiveCells x, int r) =>
            W(x, r, opening) is { } openingCell && W(x, r, defaulted) is { } defaultedCell ? openingCell + "-" + defaultedCell : null;
        /// <summary>
        /// The numeric value is floored at zero; the formula is a plain difference.
        /// </summary>
        public double PerformingValue(int r, Func<int, int, double> v) => InTerm(r) ? Math.Max(0d, v(r, opening) - v(r, defaulted)) : double.NaN;

        public bool RateBlank(int r) => !InTerm(r);
        /// <summary>
        /// The rate is built in this order: the fixed coupon, or index plus margin for floating
        /// assets; then the ramp-up; then the floor; then the cap. Because the cap is applied last,
        /// it wins when it is lower than the floor. For example, a 5% coupon with a 1% ramp-up at 3
        /// years gives 7%, and a 6% cap turns that into 6%.
        /// </summary>
        public string? Rate(LiveCells x, int r)
        {
            string? result;
            if (!asset.IsFloating) result = TermCell(x, "coupon");
            else result = W(x, r, index) is { } indexCell && TermCell(x, "margin") is { } margin ? indexCell + "+" + margin : null;
            if (result is null) return null;
            // The ramp-up starts after the first year: rampup·max(0, years−1).
            if (asset.CouponRampUp != 0d)
                result = TermCell(x, "rampup") is { } rampUp && W(x, r, time) is { } years ? $"{result}+{rampUp}*MAX(0,{years}-1)" : null;
            if (result is null) return null;
            if (asset.LoanRateFloor.HasValue) { var floor = TermCell(x, "floor"); result = floor is not null ? $"MAX({result},{floor})" : null; }
            if (result is not null && asset.LoanRateCap.HasValue) { var cap = TermCell(x, "cap"); result = cap is not null ? $"MIN({result},{cap})" : null; }
            return result;
        }
        public double RateValue(int r, Func<int, int, double> v)
        {
            if (!InTerm(r)) return double.NaN;
            var value = (asset.IsFloating ? v(r, index) + Term("margin") : Term("coupon")) + (asset.CouponRampUp == 0d ? 0d : Term("rampup") * Math.Max(0d, v(r, time) - 1d));
            if (asset.LoanRateFloor.HasValue) value = Math.Max(value, Term("floor"));
            if (asset.LoanRateCap.HasValue) value = Math.Min(value, Term("cap"));
            // Rates below −99% are reported as NaN rather than returned.
            return value >= -0.99 ? value : double.NaN;
        }
        public double? RateExpected(int r) => InTerm(r) ? details[r].CouponRate : null;

        public bool InterestBlank(int r) => !InTerm(r);
        /// <summary>
        /// Interest is performing balance × rate / periods per year, reduced by the `toggle` share
        /// when `toggle` is set. For example, 1000 at 6% quarterly gives 15, and a share of 0.4
        /// reduces that to 9.
        /// </summary>
        public string? Interest(LiveCells x, int r)
        {
            if (W(x, r, performing) is not { } performingCell || W(x, r, rate) is not { } rateCell || TermCell(x, "frequency") is not { } periods) return null;
            if (!toggle) return $"{performingCell}*{rateCell}/{periods}";
            return TermCell(x, "toggle") is { } share ? $"{performingCell}*{rateCell}/{periods}*(1-{share})" : null;
        }
        public double InterestValue(int r, Func<int, int, double> v) => InTerm(r) ? v(r, performing) * v(r, rate) / frequency * (toggle ? 1d - Term("toggle") : 1d) : double.NaN;
    }
}
