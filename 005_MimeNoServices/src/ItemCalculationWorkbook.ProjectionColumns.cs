/*
 * Builds the per-row spreadsheet formulas and the matching numbers for the workbook's projection
 * sheets. These cover liability shock rates and discounting, asset principal runoff, floating
 * index rates, liability escalation and runoff, and policy decrements. A column is usually
 * described by a Formula method that returns cell text (null if any referenced cell is
 * unavailable), a Value method that recomputes the number by reading other columns through the
 * v(row, column) callback, and an Application method that returns the application's own figure.
 * SheetFill.Fill combines the three per cell and keeps a formula only when its value agrees with
 * the application figure. The int fields of the projection classes are column indexes, so a column
 * read through v must already be filled for the row it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Services
{
    internal sealed partial class ItemCalculationWorkbook : IDisposable
    {
        private sealed partial class LiabilityShockFormulas
        {
            internal string Rate2Formula(LiveCells x)
            {
                // Looks up the rate for curve index 2 at the time held in column 1. The node count
                // comes from the first node row of sheet.
                return LiabilityRateFormula(x, AlvirioLiabilityCurves, 2, sheet.nodes[0].Length, Cell(x, 1), sheet.atZero);
            }

            /// <summary>
            /// Same lookup as Rate2Formula, but for curve index 3; both take their time from column
            /// 1.
            /// </summary>
            internal string Rate3Formula(LiveCells x)
            {
                return LiabilityRateFormula(x, AlvirioLiabilityCurves, 3, sheet.nodes[0].Length, Cell(x, 1), sheet.atZero);
            }

            /// <summary>
            /// Discounts column 2 at the rate in column 4 over the time in column 1 as p/(1+rt)^t;
            /// for example 100 at 5% over 2 years gives 100/1.1025, about 90.70.
            /// </summary>
            internal string Discounted2Formula(LiveCells x)
            {
                return Join(Cell(x, 2), Cell(x, 4), Cell(x, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}");
            }

            /// <summary>
            /// Same discounting as Discounted2Formula, pairing column 3 with the rate in column 5.
            /// </summary>
            internal string Discounted3Formula(LiveCells x)
            {
                return Join(Cell(x, 3), Cell(x, 5), Cell(x, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}");
            }
        }

        /// <summary>
        /// Asset principal runoff per row: opening balance, scheduled amortisation, prepayment,
        /// coupon rate and cashflow, principal, closing balance and total. Each row opens at the
        /// previous row's closing, so rows chain top to bottom, and the last row (n - 1) repays
        /// whatever balance remains.
        /// </summary>
        private sealed class AssetProjection
        {
            public WorkTermList terms;
            /// <summary>
            /// Number of projection rows; row n - 1 is treated as maturity by IsLastRow,
            /// ScheduledFormula and PrepaymentValue.
            /// </summary>
            public int n;
            /// <summary>
            /// Payments per year used as the divisor in the Value methods, where the formulas use
            /// the "frequency" term cell instead.
            /// </summary>
            public int f;
            public List<AssetCashflowDetail> details;
            /// <summary>
            /// Column index of the period-end time; the other int fields below are likewise column
            /// indexes passed to W and to v.
            /// </summary>
            public int time;
            public int closing;
            public AssetInput asset;
            public int opening;
            /// <summary>
            /// When set, the CPR is scaled by a seasoning ramp rather than used flat.
            /// </summary>
            public bool psa;
            public int scheduled;
            public int cpr;
            public int index;
            public int rate;
            /// <summary>
            /// When false, principal is the scheduled amortisation alone and the prepayment column
            /// is not read.
            /// </summary>
            public bool prepaying;
            public int prepayment;
            public int principal;
            public int coupon;

            internal double Term(string key)
            {
                // Numeric value of a named term; the same keys are used through terms.Cell in the
                // formulas.
                return terms.Value(key);
            }

            internal bool IsLastRow(int r)
            {
                return r == n - 1;
            }

            /// <summary>
            /// Periods left after row r: with n = 8, row 0 gives 7 and the last row gives 0.
            /// </summary>
            internal double? PeriodsApplication(int r)
            {
                return n - 1d - r;
            }

            internal double? TimeApplication(int r)
            {
                return details[r].TimeYears;
            }

            /// <summary>
            /// Accrual start is the period-end time less one period, e.g. time 2.5 with frequency 4
            /// gives 2.25. A null reference for either cell makes the whole formula null.
            /// </summary>
            internal string StartFormula(LiveCells x, int r)
            {
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                string frequency = terms.Cell(x, "frequency");
                if (frequency == null) return null;
                return timeCell + "-1/" + frequency;
            }

            /// <summary>
            /// Reads the time column of the same row, so that column must be filled before this
            /// one.
            /// </summary>
            internal double StartValue(int r, Func<int, int, double> v)
            {
                return v(r, time) - 1d / f;
            }

            internal double? StartApplication(int r)
            {
                return details[r].AccrualStartYears;
            }

            internal string OpeningFormula(LiveCells x, int r)
            {
                // Row 0 opens at the notional term; every later row refers to the previous row's
                // closing cell.
                return r == 0 ? terms.Cell(x, "notional") : W(x, r - 1, closing);
            }

            internal double OpeningValue(int r, Func<int, int, double> v)
            {
                // Reads row r - 1 of the closing column, so rows must be completed in order from
                // the top.
                return r == 0 ? Term("notional") : v(r - 1, closing);
            }

            internal double? OpeningApplication(int r)
            {
                return details[r].OpeningPrincipal;
            }

            internal bool NoAmortisation(int r)
            {
                // True on every row but the last when the asset has no annual amortisation; the
                // last row is excluded because it repays the whole opening balance.
                return r < n - 1 && asset.AnnualAmortisation == 0d;
            }

            internal string ScheduledFormula(LiveCells x, int r)
            {
                // At maturity the whole opening balance is scheduled.
                if (r == n - 1)
                {
                    return W(x, r, opening);
                }
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string notional = terms.Cell(x, "notional");
                if (notional == null) return null;
                string amortisation = terms.Cell(x, "amortisation");
                if (amortisation == null) return null;
                string frequency = terms.Cell(x, "frequency");
                if (frequency == null) return null;
                // Per-period amortisation notional*amortisation/frequency capped at the opening
                // balance: notional 1000, 10% a year, quarterly gives 25 unless less than 25
                // remains.
                return $"MIN({openingCell},{notional}*{amortisation}/{frequency})";
            }

            internal double ScheduledValue(int r, Func<int, int, double> v)
            {
                // On non-final rows this returns 0 straight from the asset's annual amortisation
                // without reading the amortisation term.
                return r == n - 1
                    ? v(r, opening)
                    : asset.AnnualAmortisation == 0d
                        ? 0d
                        : Math.Min(v(r, opening), Term("notional") * Term("amortisation") / f);
            }

            internal double? ScheduledApplication(int r)
            {
                return details[r].ScheduledAmortisation;
            }

            internal string CprFormula(LiveCells x, int r)
            {
                string cprCell = terms.Cell(x, "cpr");
                if (cprCell == null) return null;
                // Without PSA the CPR term is only clamped to the range 0 to 0.999999.
                if (!psa)
                {
                    return "MIN(0.999999,MAX(0," + cprCell + "))";
                }
                string seasoning = terms.Cell(x, "seasoning");
                if (seasoning == null) return null;
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                // With PSA the CPR is scaled by (seasoning + 12*time)/30 clamped to 0..1, with
                // time floored at 0; seasoning 6 and time 1 give (6+12)/30 = 0.6, so a 10% CPR
                // becomes 6%.
                return $"MIN(0.999999,MAX(0,{cprCell}*MIN(1,MAX(0,({seasoning}+MAX(0,{timeCell})*12)/30))))";
            }

            internal double CprValue(int r, Func<int, int, double> v)
            {
                // Same ramp and clamps as CprFormula; without PSA the ramp is 1, so only the
                // 0..0.999999 clamp applies.
                double ramp = psa ? Math.Clamp((Term("seasoning") + Math.Max(0d, v(r, time)) * 12d) / 30d, 0d, 1d) : 1d;
                return Math.Min(0.999999, Math.Max(0d, Term("cpr") * ramp));
            }

            internal bool NoPrepaymentRow(int r)
            {
                // The last row has no prepayment; PrepaymentValue returns 0 there as well.
                return r == n - 1;
            }

            internal string PrepaymentFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string scheduledCell = W(x, r, scheduled);
                if (scheduledCell == null) return null;
                string cprCell = W(x, r, cpr);
                if (cprCell == null) return null;
                string frequency = terms.Cell(x, "frequency");
                if (frequency == null) return null;
                // Prepayment is opening*CPR/frequency, capped at what is left after scheduled
                // amortisation: opening 900, scheduled 25, CPR 6%, quarterly gives MIN(875, 13.5)
                // = 13.5.
                return $"MIN({openingCell}-{scheduledCell},{openingCell}*{cprCell}/{frequency})";
            }

            internal double PrepaymentValue(int r, Func<int, int, double> v)
            {
                // The extra floor at 0 has no effect while scheduled amortisation stays capped at
                // the opening balance.
                return r == n - 1 ? 0d : Math.Min(Math.Max(0d, v(r, opening) - v(r, scheduled)), v(r, opening) * v(r, cpr) / f);
            }

            internal double? PrepaymentApplication(int r)
            {
                return details[r].Prepayment;
            }

            internal string RateFormula(LiveCells x, int r)
            {
                string baseRate;
                // Fixed assets use the coupon term; floating assets use this row's index cell plus
                // the margin term, and a missing index or margin cell leaves the base rate null.
                if (!asset.IsFloating)
                {
                    baseRate = terms.Cell(x, "coupon");
                }
                else
                {
                    baseRate = null;
                    string indexCell = W(x, r, index);
                    if (indexCell != null)
                    {
                        string margin = terms.Cell(x, "margin");
                        if (margin != null)
                        {
                            baseRate = indexCell + "+" + margin;
                        }
                    }
                }
                // A null base rate, or an asset without coupon ramp-up, returns the base rate
                // unchanged.
                if (baseRate == null || asset.CouponRampUp == 0d)
                {
                    return baseRate;
                }
                string rampUp = terms.Cell(x, "rampup");
                if (rampUp == null) return null;
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                // The ramp-up adds rampup*(time-1) only after the first year.
                return $"{baseRate}+{rampUp}*MAX(0,{timeCell}-1)";
            }

            internal double RateValue(int r, Func<int, int, double> v)
            {
                // Floating example: index 3%, margin 2%, ramp-up 0.5% and time 3 give 0.03 + 0.02
                // + 0.005*2 = 6%.
                return (asset.IsFloating ? v(r, index) + Term("margin") : Term("coupon"))
                    + (asset.CouponRampUp == 0d ? 0d : Term("rampup") * Math.Max(0d, v(r, time) - 1d));
            }

            internal double? RateApplication(int r)
            {
                return details[r].CouponRate;
            }

            internal string CouponFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string rateCell = W(x, r, rate);
                if (rateCell == null) return null;
                string frequency = terms.Cell(x, "frequency");
                if (frequency == null) return null;
                // Coupon for the period is opening*rate/frequency: 1000 at 6% quarterly gives 15.
                return $"{openingCell}*{rateCell}/{frequency}";
            }

            internal double CouponValue(int r, Func<int, int, double> v)
            {
                return v(r, opening) * v(r, rate) / f;
            }

            internal double? CouponApplication(int r)
            {
                return details[r].CouponCashflow;
            }

            internal string PrincipalFormula(LiveCells x, int r)
            {
                string scheduledCell = W(x, r, scheduled);
                if (scheduledCell == null) return null;
                // Without prepayments the principal cell is just the scheduled amortisation.
                if (!prepaying)
                {
                    return scheduledCell;
                }
                string prepaymentCell = W(x, r, prepayment);
                if (prepaymentCell == null) return null;
                return scheduledCell + "+" + prepaymentCell;
            }

            internal double PrincipalValue(int r, Func<int, int, double> v)
            {
                // Scheduled amortisation plus prepayment when prepaying is set; 25 + 13.5 gives
                // 38.5.
                return v(r, scheduled) + (prepaying ? v(r, prepayment) : 0d);
            }

            internal double? PrincipalApplication(int r)
            {
                return details[r].PrincipalCashflow;
            }

            internal string ClosingFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string principalCell = W(x, r, principal);
                if (principalCell == null) return null;
                // Closing balance floored at 0; OpeningFormula reads it as the next row's opening.
                return $"MAX(0,{openingCell}-{principalCell})";
            }

            internal double ClosingValue(int r, Func<int, int, double> v)
            {
                return Math.Max(0d, v(r, opening) - v(r, principal));
            }

            internal double? ClosingApplication(int r)
            {
                return details[r].ClosingPrincipal;
            }

            internal string TotalFormula(LiveCells x, int r)
            {
                string couponCell = W(x, r, coupon);
                if (couponCell == null) return null;
                string principalCell = W(x, r, principal);
                if (principalCell == null) return null;
                // Total cashflow is coupon plus principal, e.g. 15 + 38.5 = 53.5.
                return couponCell + "+" + principalCell;
            }

            internal double TotalValue(int r, Func<int, int, double> v)
            {
                return v(r, coupon) + v(r, principal);
            }

            internal double? TotalApplication(int r)
            {
                return details[r].TotalCashflow;
            }
        }

        /// <summary>
        /// Remaining period counts per row for the asset projection and the period-end time derived
        /// from them.
        /// </summary>
        private sealed class AssetPeriods
        {
            public int periods;
            public AssetProjection projection;

            internal string PeriodsFormula(LiveCells x, int r)
            {
                // Each row's count refers to the row below plus one.
                string next = W(x, r + 1, periods);
                if (next == null) return null;
                return next + "+1";
            }

            internal double PeriodsValue(int r, Func<int, int, double> v)
            {
                // The last row is 0 and each earlier row adds 1 to the row below, so this column
                // must be filled from the bottom up; with n = 4 the rows hold 3, 2, 1, 0.
                return r == projection.n - 1 ? 0d : v(r + 1, periods) + 1d;
            }

            internal string TimeFormula(LiveCells x, int r)
            {
                string term = projection.terms.Cell(x, "term");
                if (term == null) return null;
                string periodsCell = W(x, r, periods);
                if (periodsCell == null) return null;
                string frequency = projection.terms.Cell(x, "frequency");
                if (frequency == null) return null;
                // Time is term less remaining periods over frequency: term 5, quarterly, 3 periods
                // left gives 5 - 0.75 = 4.25.
                return $"{term}-{periodsCell}/{frequency}";
            }

            internal double TimeValue(int r, Func<int, int, double> v)
            {
                return projection.Term("term") - v(r, periods) / projection.f;
            }
        }

        /// <summary>
        /// Floating index rate per row, either the known fixing for a period that has already
        /// started or a simple forward rate between accrual start and period end taken from
        /// discount factors.
        /// </summary>
        private sealed class IndexRateColumns
        {
            /// <summary>
            /// Optional row filter; a null filter means every row applies.
            /// </summary>
            public Func<int, bool> applies;
            public List<AssetCashflowDetail> details;
            /// <summary>
            /// Known fixing, used for rows whose accrual start is at or before WorkTolerance.
            /// </summary>
            public double? known;
            public WorkTermList terms;
            public int startYears;
            /// <summary>
            /// Curve points given to Interpolate by SwapRate for the numeric discount factors.
            /// </summary>
            public (double, double)[] swap;
            public int from;
            public int time;
            public int to;
            public int dfFrom;
            public int dfTo;

            internal bool NotApplied(int r)
            {
                return !applies(r);
            }

            internal Func<int, Func<int, int, double>, double> Restrict(Func<int, Func<int, int, double>, double> value)
            {
                // Rows outside the filter get NaN, so Fill keeps no formula there and, since the
                // Application methods also return null for those rows, the cell is left blank.
                if (applies == null)
                {
                    return value;
                }
                return (r, v) => applies(r) ? value(r, v) : double.NaN;
            }

            internal string FixingFormula(LiveCells x, int r)
            {
                // The negated <= test also treats a NaN accrual start as not started, giving null.
                if (!(details[r].AccrualStartYears <= WorkTolerance) || !known.HasValue)
                {
                    return null;
                }
                return terms.Cell(x, "fixing");
            }

            internal double FixingValue(int r, Func<int, int, double> v)
            {
                // Reads the accrual start from the startYears column, while FixingFormula reads
                // the details, so both sources must agree.
                return v(r, startYears) <= WorkTolerance && known.HasValue ? known.Value : double.NaN;
            }

            internal double? FixingApplication(int r)
            {
                // Comparing with false means a null filter counts as applying.
                if (applies?.Invoke(r) == false)
                {
                    return null;
                }
                return details[r].IndexRate;
            }

            internal bool UsesFixing(Func<int, int, double> v, int r)
            {
                return v(r, startYears) <= WorkTolerance && known.HasValue;
            }

            internal double SwapRate(double t)
            {
                return Interpolate(swap, t);
            }

            internal double Discount(double t)
            {
                // Any t above LiveTolerance is discounted as (1+rate)^-t; t at or below it gives
                // 1. The base is floored at WorkTolerance so a rate at or below -100% never puts a
                // zero or negative number under the power.
                if (!(t <= LiveTolerance))
                {
                    return Math.Pow(Math.Max(WorkTolerance, 1d + SwapRate(t)), -t);
                }
                return 1d;
            }

            internal string FromFormula(LiveCells x, int r)
            {
                string startCell = W(x, r, startYears);
                if (startCell == null) return null;
                // Forward start floored at 0, so a period that has already started is measured
                // from today.
                return "MAX(0," + startCell + ")";
            }

            internal double FromValue(int r, Func<int, int, double> v)
            {
                return Math.Max(0d, v(r, startYears));
            }

            internal string ToFormula(LiveCells x, int r)
            {
                string fromCell = W(x, r, from);
                if (fromCell == null) return null;
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                // End is the period time but at least one day (1/365.25 year) after the start,
                // which keeps to - from positive for the division in IndexFormula.
                return $"MAX({fromCell}+1/365.25,{timeCell})";
            }

            internal double ToValue(int r, Func<int, int, double> v)
            {
                return Math.Max(v(r, from) + 1d / 365.25, v(r, time));
            }

            internal string DfFromFormula(LiveCells x, int r)
            {
                string fromCell = W(x, r, from);
                if (fromCell == null) return null;
                string rateCell = x.Rate(ValuationCurve, 1, fromCell);
                if (rateCell == null) return null;
                // Discount factor to the start on ValuationCurve column 1, with 1 for starts at or
                // below 1e-10 years, matching the short-time branch of Discount.
                return $"IF({fromCell}<=0.0000000001,1,(1+{rateCell})^(-{fromCell}))";
            }

            internal double DfFromValue(int r, Func<int, int, double> v)
            {
                return Discount(v(r, from));
            }

            internal string DfToFormula(LiveCells x, int r)
            {
                string toCell = W(x, r, to);
                if (toCell == null) return null;
                string rateCell = x.Rate(ValuationCurve, 1, toCell);
                if (rateCell == null) return null;
                // No short-time branch is needed here because to is at least 1/365.25 year, since
                // from is floored at 0.
                return $"(1+{rateCell})^(-{toCell})";
            }

            internal double DfToValue(int r, Func<int, int, double> v)
            {
                return Discount(v(r, to));
            }

            internal string IndexFormula(LiveCells x, int r)
            {
                // A started period with a known fixing shows the fixing cell instead of a forward
                // rate.
                if (details[r].AccrualStartYears <= WorkTolerance && known.HasValue)
                {
                    return terms.Cell(x, "fixing");
                }
                string dfFromCell = W(x, r, dfFrom);
                if (dfFromCell == null) return null;
                string dfToCell = W(x, r, dfTo);
                if (dfToCell == null) return null;
                string fromCell = W(x, r, from);
                if (fromCell == null) return null;
                string toCell = W(x, r, to);
                if (toCell == null) return null;
                // Simple forward rate (DF_from/DF_to - 1)/(to - from): discount factors 0.98 and
                // 0.95 over half a year give (1.031579 - 1)/0.5, about 6.32%.
                return $"({dfFromCell}/{dfToCell}-1)/({toCell}-{fromCell})";
            }

            internal double IndexValue(int r, Func<int, int, double> v)
            {
                // DF_to is floored at 1e-12 before dividing, which the formula text does not do.
                return UsesFixing(v, r)
                    ? known.Value
                    : (v(r, dfFrom) / Math.Max(1e-12, v(r, dfTo)) - 1d) / (v(r, to) - v(r, from));
            }

            internal double? IndexApplication(int r)
            {
                if (applies?.Invoke(r) == false)
                {
                    return null;
                }
                return details[r].IndexRate;
            }
        }

        /// <summary>
        /// Values grid for one sheet, and the per-cell choice between a live formula, a plain value
        /// and an entered number.
        /// </summary>
        private sealed class SheetFill
        {
            public int rows;
            public IReadOnlyList<WorkColumn> columns;
            public double[,] values;
            public string title;
            /// <summary>
            /// True where a number stands in place of the column's formula.
            /// </summary>
            public bool[,] entered;
            /// <summary>
            /// Per-column flag read by ToLiveColumn and ToLiveCell.
            /// </summary>
            public bool[] inputColumn;

            internal double ValueAt(int r, int c)
            {
                // Out-of-range reads give NaN instead of throwing, so a Value method that reads
                // past the first or last row yields NaN; this is the v callback handed to the
                // Value methods.
                if (r < 0 || r >= rows || c < 0 || c >= columns.Count)
                {
                    return double.NaN;
                }
                return values[r, c];
            }

            internal void Fill(int r, int c)
            {
                WorkColumn column = columns[c];
                double? application = column.Application?.Invoke(r);
                double value = column.Value?.Invoke(r, ValueAt) ?? double.NaN;
                bool plain = column.Plain?.Invoke(r) ?? false;
                // A formula is considered only for non-plain cells whose computed value is finite.
                bool useFormula = column.Formula != null && !plain && double.IsFinite(value);
                if (useFormula && application.HasValue)
                {
                    double expected = application.Value;
                    // When Close reports the computed value differs from the application figure,
                    // the formula is dropped and both numbers are written to WorkingsTrace.
                    if (!Close(value, expected, WorkTolerance))
                    {
                        useFormula = false;
                        WorkingsTrace?.Invoke($"{title} | {column.Header} row {r + 1}: formula {value:R} application {expected:R}");
                    }
                }
                if (!useFormula)
                {
                    // Without a formula the cell takes the application figure; a plain cell with
                    // no application figure keeps its computed value, and anything else becomes
                    // NaN.
                    value = application ?? (plain ? value : double.NaN);
                }
                // Plain cells are never marked entered, even though they carry no formula.
                entered[r, c] = !useFormula && !plain;
                values[r, c] = value;
            }

            internal object CellValue(int r, int c)
            {
                double value = values[r, c];
                // Non-finite values are returned as null so the cell is left blank.
                if (!double.IsFinite(value))
                {
                    return null;
                }
                if (!columns[c].Date)
                {
                    return value;
                }
                // Date columns hold OLE Automation date numbers and are converted to DateTime.
                return DateTime.FromOADate(value);
            }

            internal bool IsInputColumn(int c)
            {
                // Every row must be entered or plain and at least one row must be entered, so a
                // column of only plain rows is not an input column.
                return Enumerable.Range(0, rows).All(r => entered[r, c] || (columns[c].Plain?.Invoke(r) ?? false))
                    && Enumerable.Range(0, rows).Any(r => entered[r, c]);
            }

            internal LiveColumn ToLiveColumn(WorkColumn x, int c)
            {
                // The fourth argument is always false here; the input flag comes from inputColumn.
                return new LiveColumn(x.Header, x.Format, x.Unit, false, inputColumn[c], x.Date);
            }

            internal LiveCell ToLiveCell(int i, int c)
            {
                WorkColumn column = columns[c];
                // Plain cells give a bare value.
                if (column.Plain?.Invoke(i) ?? false)
                {
                    return LiveCell.Of(CellValue(i, c));
                }
                if (entered[i, c])
                {
                    // An entered cell in a column that otherwise holds formulas is marked Entered,
                    // while in an input column it is shown as an ordinary value.
                    if (!inputColumn[c])
                    {
                        return LiveCell.Entered(CellValue(i, c));
                    }
                    return LiveCell.Of(CellValue(i, c));
                }
                // Remaining cells keep a deferred formula for row i together with the computed
                // value.
                return LiveCell.Calc(x => column.Formula(x, i), CellValue(i, c));
            }
        }

        /// <summary>
        /// Liability cashflow per row: period time, elapsed years, escalation and runoff factors,
        /// an optional ramp, and annual/frequency multiplied by these factors.
        /// </summary>
        private sealed class LiabilityProjection
        {
            public WorkTermList terms;
            public int number;
            public int f;
            public List<LiabilityCashflowDetail> details;
            public int time;
            public int years;
            public int escalation;
            public int runoff;
            /// <summary>
            /// Column index of the ramp factor, or negative when there is no ramp column, in which
            /// case the cashflow uses a factor of 1.
            /// </summary>
            public int ramp;

            internal double Term(string key)
            {
                return terms.Value(key);
            }

            internal string TermCell(LiveCells x, string key)
            {
                return terms.Cell(x, key);
            }

            internal string TimeFormula(LiveCells x, int r)
            {
                string numberCell = W(x, r, number);
                if (numberCell == null) return null;
                string frequency = TermCell(x, "frequency");
                if (frequency == null) return null;
                // Period number over frequency: period 6 quarterly gives 1.5.
                return numberCell + "/" + frequency;
            }

            internal double TimeValue(int r, Func<int, int, double> v)
            {
                return v(r, number) / f;
            }

            internal double? TimeApplication(int r)
            {
                return details[r].TimeYears;
            }

            internal string YearsFormula(LiveCells x, int r)
            {
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                string frequency = TermCell(x, "frequency");
                if (frequency == null) return null;
                // Years elapsed at the start of the period, floored at 0: period 1 quarterly gives
                // 0.25 - 0.25 = 0.
                return $"MAX(0,{timeCell}-1/{frequency})";
            }

            internal double YearsValue(int r, Func<int, int, double> v)
            {
                return Math.Max(0d, v(r, time) - 1d / f);
            }

            internal string EscalationFormula(LiveCells x, int r)
            {
                string escalationCell = TermCell(x, "escalation");
                if (escalationCell == null) return null;
                string yearsCell = W(x, r, years);
                if (yearsCell == null) return null;
                // (1+escalation)^years: 3% over 2 years gives 1.0609.
                return "(1+" + escalationCell + ")^" + yearsCell;
            }

            internal double EscalationValue(int r, Func<int, int, double> v)
            {
                return Math.Pow(1d + Term("escalation"), v(r, years));
            }

            internal double? EscalationApplication(int r)
            {
                return details[r].EscalationFactor;
            }

            internal string RunoffFormula(LiveCells x, int r)
            {
                string runoffCell = TermCell(x, "runoff");
                if (runoffCell == null) return null;
                string yearsCell = W(x, r, years);
                if (yearsCell == null) return null;
                // (1-runoff)^years with the base floored at 0, so a runoff above 100% gives 0
                // rather than a negative base; 10% over 2 years gives 0.81.
                return "MAX(0,1-" + runoffCell + ")^" + yearsCell;
            }

            internal double RunoffValue(int r, Func<int, int, double> v)
            {
                return Math.Pow(Math.Max(0d, 1d - Term("runoff")), v(r, years));
            }

            internal double? RunoffApplication(int r)
            {
                return details[r].RunoffFactor;
            }

            internal string RampFormula(LiveCells x, int r)
            {
                string rampCell = TermCell(x, "ramp");
                if (rampCell == null) return null;
                string timeCell = W(x, r, time);
                if (timeCell == null) return null;
                // 1 + ramp*(time-1) once past the first year: ramp 5% at time 3 gives 1.1.
                return $"1+{rampCell}*MAX(0,{timeCell}-1)";
            }

            internal double RampValue(int r, Func<int, int, double> v)
            {
                return 1d + Term("ramp") * Math.Max(0d, v(r, time) - 1d);
            }

            internal double? RampApplication(int r)
            {
                return details[r].RampFactor;
            }

            internal string CashflowFormula(LiveCells x, int r)
            {
                string annual = TermCell(x, "annual");
                if (annual == null) return null;
                string frequency = TermCell(x, "frequency");
                if (frequency == null) return null;
                string escalationCell = W(x, r, escalation);
                if (escalationCell == null) return null;
                string runoffCell = W(x, r, runoff);
                if (runoffCell == null) return null;
                // The ramp cell is included only when a ramp column exists.
                if (ramp >= 0)
                {
                    string rampCell = W(x, r, ramp);
                    if (rampCell == null) return null;
                    return $"{annual}/{frequency}*{escalationCell}*{runoffCell}*{rampCell}";
                }
                return $"{annual}/{frequency}*{escalationCell}*{runoffCell}";
            }

            internal double CashflowValue(int r, Func<int, int, double> v)
            {
                // Annual 1200 paid quarterly with factors 1.0609, 0.81 and 1.1 gives
                // 300*1.0609*0.81*1.1, about 283.58.
                return Term("annual") / f * v(r, escalation) * v(r, runoff) * (ramp < 0 ? 1d : v(r, ramp));
            }

            internal double? CashflowApplication(int r)
            {
                return details[r].UnscaledCashflow;
            }

            /// <summary>
            /// Reads the application detail for row r directly, with no formula involved.
            /// </summary>
            internal double TimeYears(int r)
            {
                return details[r].TimeYears;
            }

            internal double UnscaledCashflow(int r)
            {
                return details[r].UnscaledCashflow;
            }
        }

        private sealed partial class PolicyDecrementColumns
        {
            public WorkTermList terms;
            /// <summary>
            /// Column index of the period number; the other int fields below are also column
            /// indexes into the same sheet.
            /// </summary>
            public int number;
            public int f;
            /// <summary>
            /// Application projection points, one per row, read by the Application methods.
            /// </summary>
            public List<IcsLiabilityProjectionPoint> points;
            public int closing;
            public int start;
            public int opening;
            public int q;
            public int end;
            public int deaths;
            public int lapses;
            public WorkColumns columns;
            public List<int> parts;
            public int benefit;
            public bool deferred;
            public int exposure;
            public int premium;

            internal double Term(string key)
            {
                return terms.Value(key);
            }

            internal string TermCell(LiveCells x, string key)
            {
                return terms.Cell(x, key);
            }

            internal string StartFormula(LiveCells x, int r)
            {
                string numberCell = W(x, r, number);
                if (numberCell == null) return null;
                string frequency = TermCell(x, "frequency");
                if (frequency == null) return null;
                // Period start (number-1)/frequency: period 1 starts at 0, and period 5 quarterly
                // starts at 1.
                return "(" + numberCell + "-1)/" + frequency;
            }

            internal double StartValue(int r, Func<int, int, double> v)
            {
                return (v(r, number) - 1d) / f;
            }

            internal string EndFormula(LiveCells x, int r)
            {
                string numberCell = W(x, r, number);
                if (numberCell == null) return null;
                string frequency = TermCell(x, "frequency");
                if (frequency == null) return null;
                string horizon = TermCell(x, "horizon");
                if (horizon == null) return null;
                // Period end is number/frequency capped at the horizon term, so the last period
                // can be short: horizon 2.3 and annual period 3 end at 2.3.
                return $"MIN({horizon},{numberCell}/{frequency})";
            }

            internal double EndValue(int r, Func<int, int, double> v)
            {
                return Math.Min(Term("horizon"), v(r, number) / f);
            }

            internal double? EndApplication(int r)
            {
                return points[r].TimeYears;
            }

            internal string OpeningFormula(LiveCells x, int r)
            {
                // Row 0 opens at the policies term; later rows refer to the previous row's closing
                // cell.
                return r == 0 ? TermCell(x, "policies") : W(x, r - 1, closing);
            }

            internal double OpeningValue(int r, Func<int, int, double> v)
            {
                return r == 0 ? Term("policies") : v(r - 1, closing);
            }

            internal double? OpeningApplication(int r)
            {
                return points[r].OpeningPolicies;
            }

            internal string MortalityFormula(LiveCells x, int r)
            {
                string mortality = TermCell(x, "mortality");
                if (mortality == null) return null;
                string age = TermCell(x, "age");
                if (age == null) return null;
                string startCell = W(x, r, start);
                if (startCell == null) return null;
                // Whole years elapsed at period start; the tiny addition stops a value such as
                // 0.9999999999 from flooring one year low.
                string elapsed = "INT(" + startCell + "+0.0000000001)";
                // Each optional reduction term is subtracted only when present; with neither term
                // present the reduction power is left out of the formula.
                string reduction = (terms.Has("improvement") ? "-" + TermCell(x, "improvement") : "")
                    + (terms.Has("longevity") ? "-" + TermCell(x, "longevity") : "");
                if (reduction.Length != 0)
                {
                    // Annual q is mortality*(1-reductions)^k*1.06^MAX(0, age+k-60), capped at 1.
                    // For mortality 0.01, age 62, k = 2 and no reductions this gives 0.01*1.06^4,
                    // about 0.01262.
                    return $"MIN(1,{mortality}*(1{reduction})^{elapsed}*1.06^MAX(0,{age}+{elapsed}-60))";
                }
                return $"MIN(1,{mortality}*1.06^MAX(0,{age}+{elapsed}-60))";
            }

            internal double MortalityValue(int r, Func<int, int, double> v)
            {
                // Uses LiveTolerance where the formula text adds 0.0000000001, and a reduction
                // factor of 1 when neither optional term exists.
                double elapsed = Math.Floor(v(r, start) + LiveTolerance);
                double factor = 1d - (terms.Has("improvement") ? Term("improvement") : 0d) - (terms.Has("longevity") ? Term("longevity") : 0d);
                return Math.Min(1d, Term("mortality") * Math.Pow(factor, elapsed) * Math.Pow(1.06, Math.Max(0d, Term("age") + elapsed - 60d)));
            }

            internal string DeathsFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string qCell = W(x, r, q);
                if (qCell == null) return null;
                string startCell = W(x, r, start);
                if (startCell == null) return null;
                string endCell = W(x, r, end);
                if (endCell == null) return null;
                // Converts annual q to the period length: 1000 policies with q 0.012 over a
                // quarter give 1000*(1-0.988^0.25), about 3.01 deaths.
                return $"{openingCell}*(1-(1-{qCell})^({endCell}-{startCell}))";
            }

            internal double DeathsValue(int r, Func<int, int, double> v)
            {
                return v(r, opening) * (1d - Math.Pow(1d - v(r, q), v(r, end) - v(r, start)));
            }

            internal double? DeathsApplication(int r)
            {
                return points[r].Deaths;
            }

            internal string LapsesFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string deathsCell = W(x, r, deaths);
                if (deathsCell == null) return null;
                string lapse = TermCell(x, "lapse");
                if (lapse == null) return null;
                string startCell = W(x, r, start);
                if (startCell == null) return null;
                string endCell = W(x, r, end);
                if (endCell == null) return null;
                // Lapses apply only to survivors of deaths, scaled to the period like deaths, so
                // the deaths column must be filled first.
                return $"({openingCell}-{deathsCell})*(1-(1-{lapse})^({endCell}-{startCell}))";
            }

            internal double LapsesValue(int r, Func<int, int, double> v)
            {
                return (v(r, opening) - v(r, deaths)) * (1d - Math.Pow(1d - Term("lapse"), v(r, end) - v(r, start)));
            }

            internal double? LapsesApplication(int r)
            {
                return points[r].Lapses;
            }

            internal string ClosingFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string deathsCell = W(x, r, deaths);
                if (deathsCell == null) return null;
                string lapsesCell = W(x, r, lapses);
                if (lapsesCell == null) return null;
                // Opening less deaths and lapses, floored at 0; the next row opens at this value.
                return $"MAX(0,{openingCell}-{deathsCell}-{lapsesCell})";
            }

            internal double ClosingValue(int r, Func<int, int, double> v)
            {
                return Math.Max(0d, v(r, opening) - v(r, deaths) - v(r, lapses));
            }

            internal double? ClosingApplication(int r)
            {
                return points[r].ClosingPolicies;
            }

            internal string ExposureFormula(LiveCells x, int r)
            {
                string openingCell = W(x, r, opening);
                if (openingCell == null) return null;
                string closingCell = W(x, r, closing);
                if (closingCell == null) return null;
                // Mid-period exposure as the average of opening and closing: 1000 and 980 give
                // 990.
                return $"({openingCell}+{closingCell})/2";
            }

            internal double ExposureValue(int r, Func<int, int, double> v)
            {
                return (v(r, opening) + v(r, closing)) * 0.5;
            }
        }
    }
}
