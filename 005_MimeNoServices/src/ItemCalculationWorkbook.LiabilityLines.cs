/*
 * Builds spreadsheet formula text and matching numbers, row by row, for three liability
 * projections: a rider with benefit, expense, surrender, death, payment, option and premium lines;
 * a claims budget that runs off over a set number of periods; and a per-policy account projection
 * with decrements, discounting and guarantees. Most lines come as a pair. One overload takes
 * LiveCells and a row and returns formula text, or null as soon as any cell or term it refers to
 * cannot be resolved. The other takes the row and a reader v(row, column) and computes the same
 * quantity. SavedValue methods return the stored projection point for the row, so results can be
 * compared with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;
using MimeNo.Optimiser;

namespace MimeNo.Services
{
    internal sealed partial class ItemCalculationWorkbook : IDisposable
    {
        private sealed partial class RiderLines
        {
            /// <summary>
            /// Escalated benefit for the row, benefit*(1+escalation)^start, with start taken from
            /// the row's start cell; null if any piece is missing.
            /// </summary>
            internal string? benefitLine(LiveCells x, int r)
            {
                var B = TermCell(x, "benefit");
                var E = TermCell(x, "escalation");
                var S = CellFormula(x, r, start);
                if (B == null || E == null || S == null) return null;
                return $"{B}*(1+{E})^{S}";
            }
            /// <summary>
            /// Numeric twin of the formula: start comes from v and both rates from the term values.
            /// Example: benefit 1000, escalation 0.02 and start 2 give 1000*1.0404 = 1040.4.
            /// </summary>
            internal double benefitLine(int r, Func<int, int, double> v) =>
                TermValue("benefit") * Math.Pow(1 + TermValue("escalation"), v(r, start));

            /// <summary>
            /// Registers a column and records its index in parts, which both outflow overloads sum;
            /// a column added to columns any other way is left out of the gross outflow.
            /// </summary>
            internal int AddPart(WorkColumn column)
            {
                int index = columns.Add(column);
                parts.Add(index);
                return index;
            }

            /// <summary>
            /// Period expense: exposure times the per-unit expense inflated to period start, times
            /// the period length end-start. A period from 0.25 to 0.5 is charged a quarter of the
            /// annual rate.
            /// </summary>
            internal string? line(LiveCells x, int r)
            {
                var I = CellFormula(x, r, exposure);
                var b = TermCell(x, "expense");
                var i = TermCell(x, "expenseinflation");
                var s = CellFormula(x, r, start);
                var e = CellFormula(x, r, end);
                if (I == null || b == null || i == null || s == null || e == null)
                    return null;
                return $"{I}*{b}*(1+{i})^{s}*({e}-{s})";
            }
            internal double line(int r, Func<int, int, double> v) =>
                v(r, exposure) * TermValue("expense")
                * Math.Pow(1 + TermValue("expenseinflation"), v(r, start)) * (v(r, end) - v(r, start));
            /// <summary>
            /// Reference value from the stored projection point for the same row; points must hold
            /// at least r+1 entries.
            /// </summary>
            internal double? lineSavedValue(int r) => points[r].Expenses;

            /// <summary>
            /// Surrender outgo is lapses times benefit times the surrender factor; unlike the
            /// period lines, it is not scaled by period length.
            /// </summary>
            internal string? surrenderLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, lapses);
                var B = CellFormula(x, r, benefit);
                var S = TermCell(x, "surrender");
                if (I == null || B == null || S == null) return null;
                return $"{I}*{B}*{S}";
            }
            internal double surrenderLine(int r, Func<int, int, double> v) => v(r, lapses) * v(r, benefit) * TermValue("surrender");
            internal double? surrenderLineSavedValue(int r) => points[r].Surrenders;

            /// <summary>
            /// Death outgo is deaths times benefit, with no term lookup.
            /// </summary>
            internal string? deathLine(LiveCells x, int r)
            {
                var D = CellFormula(x, r, deaths);
                var B = CellFormula(x, r, benefit);
                return D == null || B == null ? null : $"{D}*{B}";
            }
            internal double deathLine(int r, Func<int, int, double> v) => v(r, deaths) * v(r, benefit);
            internal double? deathLineSavedValue(int r) => points[r].DeathBenefits;

            /// <summary>
            /// Survival payment: closing in-force times benefit times the paid part of the period.
            /// When deferred, payment counts only from the deferral time. Start 2, end 3 and
            /// deferral 2.5 give MAX(0,3-MAX(2,2.5)) = 0.5, and a period ending before the deferral
            /// gives 0. Without deferral, the deferral term is never looked up.
            /// </summary>
            internal string? paymentLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, closing);
                var B = CellFormula(x, r, benefit);
                var S = CellFormula(x, r, start);
                var E = CellFormula(x, r, end);
                if (I == null || B == null || S == null || E == null) return null;
                if (!deferred) return $"{I}*{B}*MAX(0,{E}-{S})";
                var D = TermCell(x, "deferral");
                return D == null ? null : $"{I}*{B}*MAX(0,{E}-MAX({S},{D}))";
            }
            /// <summary>
            /// Without deferral, start is compared with 0, which matches the formula's
            /// MAX(0,end-start) as long as start is not negative.
            /// </summary>
            internal double paymentLine(int r, Func<int, int, double> v) =>
                v(r, closing) * v(r, benefit) * Math.Max(0, v(r, end) - Math.Max(v(r, start),
                    deferred ? TermValue("deferral") : 0));
            internal double? paymentLineSavedValue(int r) => points[r].SurvivalBenefits;

            /// <summary>
            /// Option cost proxy: option rate times exposure times benefit times period length.
            /// </summary>
            internal string? optionLine(LiveCells x, int r)
            {
                var S = TermCell(x, "option");
                var I = CellFormula(x, r, exposure);
                var B = CellFormula(x, r, benefit);
                var s = CellFormula(x, r, start);
                var e = CellFormula(x, r, end);
                return S == null || I == null || B == null || s == null || e == null
                    ? null : $"{S}*{I}*{B}*({e}-{s})";
            }
            internal double optionLine(int r, Func<int, int, double> v) =>
                TermValue("option") * v(r, exposure) * v(r, benefit) * (v(r, end) - v(r, start));
            internal double? optionLineSavedValue(int r) => points[r].OptionProxy;

            /// <summary>
            /// Premium income for the span from start up to the earliest of end, the boundary and,
            /// when deferred, the deferral time, floored at 0. Example: start 0.5, end 1 and
            /// boundary 0.75 give 0.25 of a year's premium.
            /// </summary>
            internal string? deferredPremiumLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, exposure);
                var S = TermCell(x, "premium");
                var B = TermCell(x, "boundary");
                var s = CellFormula(x, r, start);
                var e = CellFormula(x, r, end);
                if (I == null || S == null || B == null || s == null || e == null) return null;
                var d = deferred ? TermCell(x, "deferral") : null;
                // A deferred product needs the deferral term; if it is missing, the whole formula
                // is void rather than losing the cap without notice.
                if (deferred && d == null) return null;
                var t = deferred ? $"MIN({e},{B},{d})" : $"MIN({e},{B})";
                return $"{I}*{S}*MAX(0,{t}-{s})";
            }
            /// <summary>
            /// Positive infinity stands in for the deferral when not deferred, so the third cap
            /// never binds.
            /// </summary>
            internal double deferredPremiumLine(int r, Func<int, int, double> v) =>
                v(r, exposure) * TermValue("premium") *
                Math.Max(0, Math.Min(Math.Min(v(r, end), TermValue("boundary")),
                    deferred ? TermValue("deferral") : double.PositiveInfinity) - v(r, start));
            internal double? deferredPremiumLineSavedValue(int r) => points[r].Premiums;

            /// <summary>
            /// Gross outflow is the sum of every registered part, less the premium column when one
            /// exists; a negative premium index means there is none. A single unresolved part makes
            /// the result null.
            /// </summary>
            internal string? outflowFormula(LiveCells x, int r)
            {
                var values = parts.Select(c => CellFormula(x, r, c)).ToList();
                if (values.Any(v => v == null)) return null;
                var formula = string.Join("+", values);
                if (premium < 0) return formula;
                var P = CellFormula(x, r, premium);
                return P == null ? null : $"{formula}-{P}";
            }
            /// <summary>
            /// Same rule in numbers: parts are summed, and the premium is subtracted only when its
            /// index is 0 or more.
            /// </summary>
            internal double outflowFormula(int r, Func<int, int, double> v) =>
                parts.Sum(c => v(r, c)) - (premium < 0 ? 0 : v(r, premium));
            internal double? outflowFormulaSavedValue(int r) => points[r].GrossOutflow;
            /// <summary>
            /// Time and gross outflow of the stored point, read as the reference series for the
            /// row.
            /// </summary>
            internal double termYear(int r) => points[r].TimeYears;
            internal double termValue(int r) => points[r].GrossOutflow;
        }

        /// <summary>
        /// Runs a claims budget off geometrically. Each row opens with the previous closing and
        /// pays a share, and claims, expenses and premiums are derived from the amount paid and the
        /// amount still open.
        /// </summary>
        private sealed class ClaimsBudgetLines
        {
            public WorkTermList terms;
            public List<IcsLiabilityProjectionPoint> points;
            /// <summary>
            /// Column indices into the workbook. expense and premium are optional, and a negative
            /// index means that column is absent. n is the row count, and row n-1 pays off whatever
            /// remains.
            /// </summary>
            public int number, closing, n, opening, periods, paid, start, end, claims, expense, premium;
            /// <summary>
            /// Evaluator shortcuts: dt stands for 1/frequency and rho for
            /// (1-pattern)^(1/frequency), with periods playing the same role for years*frequency.
            /// Numeric results match the formulas only while these come from the same terms.
            /// </summary>
            public double dt, rho;

            internal double TermValue(string key) => terms.Value(key);
            internal string? TermCell(LiveCells x, string key) => terms.Cell(x, key);
            /// <summary>
            /// Period start in years from the period number: number 3 with frequency 4 gives
            /// (3-1)/4 = 0.5.
            /// </summary>
            internal string? startLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, number);
                var T = TermCell(x, "frequency");
                if (I == null || T == null) return null;
                return $"({I}-1)/{T}";
            }
            internal double startLine(int r, Func<int, int, double> v) => (v(r, number) - 1) * dt;
            /// <summary>
            /// Period end in years: number 3 with frequency 4 gives 0.75.
            /// </summary>
            internal string? endLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, number);
                var T = TermCell(x, "frequency");
                if (I == null || T == null) return null;
                return $"{I}/{T}";
            }
            internal double endLine(int r, Func<int, int, double> v) => v(r, number) * dt;
            internal double? endLineSavedValue(int r) => points[r].TimeYears;
            /// <summary>
            /// The first row opens with the full budget term and each later row with the previous
            /// row's closing, so rows depend on the one above.
            /// </summary>
            internal string? openingLine(LiveCells x, int r) => r == 0 ? TermCell(x, "budget") : CellFormula(x, r - 1, closing);
            internal double openingLine(int r, Func<int, int, double> v) => r == 0 ? TermValue("budget") : v(r - 1, closing);
            internal double? openingLineSavedValue(int r) => points[r].OpeningClaimsBudget;
            /// <summary>
            /// Geometric share budget*(1-rho)*rho^(number-1)/(1-rho^(years*frequency)), whose
            /// shares add up to the budget over all periods; the final row instead pays its whole
            /// opening balance. Example: budget 100, pattern 0.5, frequency 1 and years 2 make rho
            /// 0.5. Period 1 pays 100*0.5/0.75 = 66.67, and the final row pays the remaining 33.33.
            /// </summary>
            internal string? paidLine(LiveCells x, int r)
            {
                if (r == n - 1) return CellFormula(x, r, opening);
                var b = TermCell(x, "budget");
                var p = TermCell(x, "pattern");
                var t = TermCell(x, "frequency");
                var y = TermCell(x, "years");
                var number = CellFormula(x, r, this.number);
                if (b == null || p == null || t == null || y == null || number == null)
                    return null;
                var rho = $"((1-{p})^(1/{t}))";
                return $"{b}*(1-{rho})*{rho}^({number}-1)/(1-{rho}^({y}*{t}))";
            }
            internal double paidLine(int r, Func<int, int, double> v) => r == n - 1 ? v(r, opening)
                : TermValue("budget") * (1 - rho) * Math.Pow(rho, v(r, number) - 1)
                / (1 - Math.Pow(rho, periods));
            /// <summary>
            /// The closing balance is floored at zero, so an overpayment cannot push the budget
            /// negative.
            /// </summary>
            internal string? closingLine(LiveCells x, int r)
            {
                var I = CellFormula(x, r, opening);
                var P = CellFormula(x, r, paid);
                return I == null || P == null ? null : $"MAX(0,{I}-{P})";
            }
            internal double closingLine(int r, Func<int, int, double> v) => Math.Max(0, v(r, opening) - v(r, paid));
            internal double? closingLineSavedValue(int r) => points[r].ClosingClaimsBudget;
            /// <summary>
            /// Paid claims inflated from time zero to period start: paid*(1+escalation)^start.
            /// </summary>
            internal string? inflatedClaimsLine(LiveCells x, int r)
            {
                var P = CellFormula(x, r, paid);
                var S = TermCell(x, "escalation");
                var I = CellFormula(x, r, start);
                return P == null || S == null || I == null ? null : $"{P}*(1+{S})^{I}";
            }
            internal double inflatedClaimsLine(int r, Func<int, int, double> v) => v(r, paid) * Math.Pow(1 + TermValue("escalation"), v(r, start));
            internal double? inflatedClaimsLineSavedValue(int r) => points[r].Claims;

            /// <summary>
            /// Expenses scale with the share of the budget still open:
            /// policies*expense*opening/budget, inflated to period start and cut to one period by
            /// dividing by frequency (multiplying by dt in the evaluator). With half the budget
            /// open and quarterly periods, this is an eighth of policies times annual expense
            /// before inflation.
            /// </summary>
            internal string? expenseLine(LiveCells x, int r)
            {
                var P = TermCell(x, "policies");
                var E = TermCell(x, "expense");
                var O = CellFormula(x, r, opening);
                var B = TermCell(x, "budget");
                var I = TermCell(x, "expenseinflation");
                var S = CellFormula(x, r, start);
                var t = TermCell(x, "frequency");
                if (P == null || E == null || O == null || B == null
                    || I == null || S == null || t == null) return null;
                return $"{P}*{E}*{O}/{B}*(1+{I})^{S}/{t}";
            }
            internal double expenseLine(int r, Func<int, int, double> v) =>
                TermValue("policies") * TermValue("expense") * v(r, opening) / TermValue("budget")
                * Math.Pow(1 + TermValue("expenseinflation"), v(r, start)) * dt;
            internal double? expenseLineSavedValue(int r) => points[r].Expenses;
            /// <summary>
            /// Premiums for the part of the period before the boundary. Start 0.75, end 1 and
            /// boundary 0.9 give 0.15 years of premium per policy, and a period starting past the
            /// boundary gives 0.
            /// </summary>
            internal string? premiumLine(LiveCells x, int r)
            {
                var P = TermCell(x, "policies");
                var S = TermCell(x, "premium");
                var B = TermCell(x, "boundary");
                var s = CellFormula(x, r, start);
                var E = CellFormula(x, r, end);
                return P == null || S == null || B == null || s == null || E == null
                    ? null : $"{P}*{S}*MAX(0,MIN({E},{B})-{s})";
            }
            internal double premiumLine(int r, Func<int, int, double> v) =>
                TermValue("policies") * TermValue("premium")
                * Math.Max(0, Math.Min(v(r, end), TermValue("boundary")) - v(r, start));
            internal double? premiumLineSavedValue(int r) => points[r].Premiums;
            /// <summary>
            /// Claims, plus expenses if that column exists, minus premiums if that column exists.
            /// An unresolved cell in any included column voids the whole formula.
            /// </summary>
            internal string? grossOutflowLine(LiveCells x, int r)
            {
                var C = CellFormula(x, r, claims);
                if (C == null) return null;
                var f = C;
                if (expense >= 0)
                {
                    var E = CellFormula(x, r, expense);
                    if (E == null) return null;
                    f += $"+{E}";
                }
                if (premium >= 0)
                {
                    var P = CellFormula(x, r, premium);
                    if (P == null) return null;
                    f += $"-{P}";
                }
                return f;
            }
            internal double grossOutflowLine(int r, Func<int, int, double> v) =>
                v(r, claims) + (expense >= 0 ? v(r, expense) : 0) - (premium >= 0 ? v(r, premium) : 0);
            internal double? grossOutflowLineSavedValue(int r) => points[r].GrossOutflow;
            internal double termYear(int r) => points[r].TimeYears;
            internal double termValue(int r) => points[r].GrossOutflow;
        }

        private sealed partial class PolicyLines
        {
            public WorkTermList terms;
            public int rows;
            /// <summary>
            /// Per-row series computed in advance; the numeric overloads below return entries from
            /// these instead of evaluating v.
            /// </summary>
            public double[] weight, exits, account, guaranteedAccount, df;
            /// <summary>
            /// Column indices used by the formula builders; year is the column holding the policy
            /// year.
            /// </summary>
            public int year, cclosing, cq;
            public List<IcsLiabilityProjectionPoint> points;
            /// <summary>
            /// n is the number of projection points, and rows at or past it have no saved point.
            /// </summary>
            public int cdeaths, clapses, n;
            public double[] closing, spot;
            public int cspot, cdf;
            /// <summary>
            /// premiums adds premium increments when accounts roll forward; unitLinked together
            /// with fromHoldings decides where the opening account comes from.
            /// </summary>
            public bool premiums, unitLinked, fromHoldings;
            public int cforward, caccount;
            public bool optionD1;
            public int cexits;
            public double[] ahead, premium;
            public bool put;
            public double beta;
            public int cforwardAccount;
            public double[] atForward;
            public int cguaranteed;
            public double[] bonus;
            public MimeNo.Engine.Ics.IcsLiabilityCashflowProjection.Result projection;
            public int cahead;
            public double[] bought;
            public int cbonus, cbenefits, cexpenses, cpremium, cbought, creleased;
            public double[] payment;
            public Func<int, double> bonusAt, extraBonusAt;

            internal double TermValue(string key) => terms.Value(key);
            internal string? TermCell(LiveCells x, string key) => terms.Cell(x, key);

            /// <summary>
            /// A series of length rows filled with NaN, so a row that is never set stands out
            /// instead of reading as zero.
            /// </summary>
            internal double[] NewSeries()
            {
                double[] series = new double[rows];
                Array.Fill(series, double.NaN);
                return series;
            }
            internal double weightAt(int j) => weight[j];
            internal double exitAt(int j) => exits[j];
            internal double exitProbabilityAt(int j) => exits[j];
            /// <summary>
            /// Discounted gap between account and guaranteed account for the row's exits; positive
            /// when the account exceeds the guarantee and negative when it falls short.
            /// </summary>
            internal double guaranteeShortfallAt(int j) => exits[j] * (account[j] - guaranteedAccount[j]) * df[j];

            /// <summary>
            /// Yearly death rate: the base rate, optionally reduced by
            /// (1-improvement-longevity)^(year-1), raised by a fixed factor for each year that
            /// age+year-1 exceeds 60, capped at 1, and set to 1 once age+year-1 reaches 119.
            /// Example: age 60 in year 5 gives the exponent MAX(0,60+5-61) = 4.
            /// </summary>
            internal string? mortalityLine(LiveCells x, int r)
            {
                var q = TermCell(x, "mortality");
                var A = TermCell(x, "age");
                var Y = CellFormula(x, r, year);
                if (q == null || A == null || Y == null) return null;
                var d = (terms.Has("improvement") ? "-" + TermCell(x, "improvement") : "")
                    + (terms.Has("longevity") ? "-" + TermCell(x, "longevity") : "");
                // When neither trend term exists, the trend factor is left out entirely rather
                // than written as 1.
                var trend = d.Length == 0 ? "" : $"(1{d})^({Y}-1)*";
                return $"IF({A}+{Y}-1>=119,1,MIN(1,{q}*{trend}1.06^MAX(0,{A}+{Y}-61)))";
            }
            /// <summary>
            /// Deaths apply the row's rate to the previous row's closing in-force, so this needs a
            /// row above.
            /// </summary>
            internal string? deathLine(LiveCells x, int r)
            {
                var p = CellFormula(x, r - 1, cclosing);
                var d = CellFormula(x, r, cq);
                return p == null || d == null ? null : $"{p}*{d}";
            }
            internal double? deathLineSavedValue(int r) => points[r].Deaths;
            /// <summary>
            /// Lapses apply to those who survived the period: (previous closing - deaths)*lapse
            /// rate.
            /// </summary>
            internal string? lapseLine(LiveCells x, int r)
            {
                var p = CellFormula(x, r - 1, cclosing);
                var d = CellFormula(x, r, cdeaths);
                var l = TermCell(x, "lapse");
                return p == null || d == null || l == null ? null : $"({p}-{d})*{l}";
            }
            internal double? lapseLineSavedValue(int r) => points[r].Lapses;
            /// <summary>
            /// Row 0 is the starting policy count; each later row subtracts deaths and lapses from
            /// the previous closing, floored at 0.
            /// </summary>
            internal string? closingLine(LiveCells x, int r)
            {
                if (r == 0) return TermCell(x, "policies");
                var p = CellFormula(x, r - 1, cclosing);
                var d = CellFormula(x, r, cdeaths);
                var l = CellFormula(x, r, clapses);
                return p == null || d == null || l == null ? null : $"MAX(0,{p}-{d}-{l})";
            }
            /// <summary>
            /// The numeric value comes from the closing series computed in advance, not from v.
            /// </summary>
            internal double closingLine(int r, Func<int, int, double> v) => closing[r];
            /// <summary>
            /// Rows at or past n have no projection point and yield null.
            /// </summary>
            internal double? closingLineSavedValue(int r) => r >= n ? default(double?) : points[r].ClosingPolicies;
            /// <summary>
            /// Exits: deaths, plus lapses weighted by the surrender factor, plus the whole closing
            /// in-force in the row whose year equals the term.
            /// </summary>
            internal string? exitLine(LiveCells x, int r)
            {
                var d = CellFormula(x, r, cdeaths);
                var l = CellFormula(x, r, clapses);
                var s = TermCell(x, "surrender");
                var Y = CellFormula(x, r, year);
                var t = TermCell(x, "term");
                var v = CellFormula(x, r, cclosing);
                return d == null || l == null || s == null || Y == null || t == null || v == null
                    ? null : $"{d}+{l}*{s}+IF({Y}={t},{v},0)";
            }
            /// <summary>
            /// Row 0 has no saved spot rate.
            /// </summary>
            internal double? spotLineSavedValue(int r) => r != 0 ? spot[r] : default(double?);
            /// <summary>
            /// Discount factor over Y years at the row's spot rate; row 0 is fixed at 1.
            /// </summary>
            internal string? discountLine(LiveCells x, int r)
            {
                if (r == 0) return "1";
                var s = CellFormula(x, r, cspot);
                var Y = CellFormula(x, r, year);
                return s == null || Y == null ? null : $"(1+{s})^-{Y}";
            }
            internal double discountLine(int r, Func<int, int, double> v) => df[r];
            /// <summary>
            /// Forward rate from consecutive discount factors: 0.95 followed by 0.90 gives
            /// 0.95/0.90-1, about 0.0556.
            /// </summary>
            internal string? forwardLine(LiveCells x, int r)
            {
                var p = CellFormula(x, r - 1, cdf);
                var d = CellFormula(x, r, cdf);
                return p == null || d == null ? null : $"{p}/{d}-1";
            }
            internal double? forwardLineSavedValue(int r) => points[r].ForwardRate;
            /// <summary>
            /// Returns an empty string when there are no premiums, which rollForward reads as no
            /// increment; null means instead that a cell could not be resolved. With premiums, the
            /// premium is added only while year-1 is below the boundary.
            /// </summary>
            internal string? premiumIncrement(LiveCells x, int r)
            {
                if (!premiums) return "";
                var Y = CellFormula(x, r, year);
                var B = TermCell(x, "boundary");
                var P = TermCell(x, "premium");
                return Y == null || B == null || P == null ? null : $"+IF({Y}-1<{B},{P},0)";
            }
            /// <summary>
            /// Next row's value: the previous value in column, plus any premium increment, times
            /// growth, with parentheses added only when there is an increment.
            /// </summary>
            internal string? rollForward(LiveCells x, int r, int column, string growth)
            {
                var p = CellFormula(x, r - 1, column);
                if (p == null) return null;
                var d = premiumIncrement(x, r);
                if (d == null) return null;
                return d.Length == 0 ? $"{p}*{growth}" : $"({p}{d})*{growth}";
            }
            /// <summary>
            /// Opening value per policy: holdings divided by policies for a unit-linked account
            /// started from holdings, otherwise the fund term for unit-linked or the account term.
            /// </summary>
            internal string? openingAccount(LiveCells x)
            {
                if (!(unitLinked && fromHoldings))
                    return TermCell(x, unitLinked ? "fund" : "account");
                var h = TermCell(x, "holdings");
                var p = TermCell(x, "policies");
                return h == null || p == null ? null : $"{h}/{p}";
            }
            /// <summary>
            /// The account rolls at the forward rate less the charge,
            /// (previous+premium)*(1+forward)*(1-charge), and row 0 is the opening account.
            /// </summary>
            internal string? accountLine(LiveCells x, int r)
            {
                if (r == 0) return openingAccount(x);
                var p = CellFormula(x, r, cforward);
                var c = TermCell(x, "charge");
                return p == null || c == null ? null : rollForward(x, r, caccount, $"(1+{p})*(1-{c})");
            }
            internal double accountLine(int r, Func<int, int, double> v) => account[r];
            internal double? accountLineSavedValue(int r) => points[r].AccountValuePerPolicy;
            /// <summary>
            /// Standardised distance of the account above the guarantee for a lognormal value with
            /// volatility s over Y years: (ln(A/G)+0.5*s^2*Y)/(s*sqrt(Y)).
            /// </summary>
            internal string? guaranteeDistanceLine(LiveCells x, int r)
            {
                var A = CellFormula(x, r, caccount);
                var G = TermCell(x, "guarantee");
                var s = TermCell(x, "volatility");
                var Y = CellFormula(x, r, year);
                return A == null || G == null || s == null || Y == null
                    ? null : $"(LN({A}/{G})+0.5*{s}^2*{Y})/({s}*SQRT({Y}))";
            }
            /// <summary>
            /// Exits reduced by the charge compounded over Y years.
            /// </summary>
            internal string? chargedExitLine(LiveCells x, int r)
            {
                var e = CellFormula(x, r, cexits);
                var c = TermCell(x, "charge");
                var Y = CellFormula(x, r, year);
                return e == null || c == null || Y == null ? null : $"{e}*(1-{c})^{Y}";
            }
            /// <summary>
            /// Row n is the last row and is marked final for the ahead series.
            /// </summary>
            internal bool aheadIsFinal(int r) => r == n;
            internal double aheadValue(int r, Func<int, int, double> v) => ahead[r];
            /// <summary>
            /// Sum of the three stored benefit outgoes; null if any of them is null.
            /// </summary>
            internal double? benefitsSavedValue(int r) =>
                points[r].DeathBenefits + points[r].Surrenders + points[r].SurvivalBenefits;
            internal string? exitAccountLine(LiveCells x, int r)
            {
                var e = CellFormula(x, r, cexits);
                var A = CellFormula(x, r, caccount);
                return e == null || A == null ? null : $"{e}*{A}";
            }
            /// <summary>
            /// (ln((1+forward)/(1+guaranteed/participation))+0.5*s^2)/s, using the same volatility
            /// term as the guarantee distance.
            /// </summary>
            internal string? creditedRateLine(LiveCells x, int r)
            {
                var p = CellFormula(x, r, cforward);
                var d = TermCell(x, "guaranteed");
                var U = TermCell(x, "participation");
                var s = TermCell(x, "volatility");
                return p == null || d == null || U == null || s == null
                    ? null : $"(LN((1+{p})/(1+{d}/{U}))+0.5*{s}^2)/{s}";
            }
            internal double? creditedRateSavedValue(int r) => points[r].CreditedRate;
            internal double accountValue(int r, Func<int, int, double> v) => account[r];
            internal double? accountValueSavedValue(int r) => points[r].AccountValuePerPolicy;
            /// <summary>
            /// The forward account rolls at the forward rate alone, without the charge, so
            /// participationLine can compare it with the charged account.
            /// </summary>
            internal string? forwardAccountLine(LiveCells x, int r)
            {
                if (r == 0) return openingAccount(x);
                var p = CellFormula(x, r, cforward);
                return p == null ? null : rollForward(x, r, cforwardAccount, $"(1+{p})");
            }
            internal double forwardAccountLine(int r, Func<int, int, double> v) => atForward[r];
            /// <summary>
            /// The guaranteed account rolls at the guaranteed rate from the same opening value.
            /// </summary>
            internal string? guaranteedAccountLine(LiveCells x, int r)
            {
                if (r == 0) return openingAccount(x);
                var g = TermCell(x, "guaranteed");
                return g == null ? null : rollForward(x, r, cguaranteed, $"(1+{g})");
            }
            internal double guaranteedAccountLine(int r, Func<int, int, double> v) => guaranteedAccount[r];
            internal bool remainingIsFinal(int r) => r == n;
            /// <summary>
            /// Sum of exits in the rows after r up to n; remainingIsFinal marks row n, which has no
            /// later rows.
            /// </summary>
            internal string? remainingExitsLine(LiveCells x, int r)
            {
                var e = RangeFormula(x, r + 1, n, cexits);
                return e == null ? null : $"SUM({e})";
            }
            internal double remainingExitsLine(int r, Func<int, int, double> v) => ahead[r];
            /// <summary>
            /// Exits times the gap between the charged account and the forward-only account.
            /// </summary>
            internal string? participationLine(LiveCells x, int r)
            {
                var e = CellFormula(x, r, cexits);
                var A = CellFormula(x, r, caccount);
                var F = CellFormula(x, r, cforwardAccount);
                return e == null || A == null || F == null ? null : $"{e}*({A}-{F})";
            }
            internal double? participationLineSavedValue(int r) => points[r].GuaranteeAndParticipation;
            /// <summary>
            /// Over rows 1 to n, takes the larger of participation*(fund-account)*total exits and
            /// minus the discounted sum of exits*(account-guaranteed). The fund is
            /// holdings/policies when fromHoldings is set and the fund term otherwise, whatever
            /// unitLinked says.
            /// </summary>
            internal string? guaranteeValueLine(LiveCells x, int r)
            {
                var p = TermCell(x, "participation");
                var d = TermCell(x, "account");
                var E = RangeFormula(x, 1, n, cexits);
                var A = RangeFormula(x, 1, n, caccount);
                var G = RangeFormula(x, 1, n, cguaranteed);
                var D = RangeFormula(x, 1, n, cdf);
                if (p == null || d == null || E == null || A == null || G == null || D == null) return null;
                string? fund;
                if (fromHoldings)
                {
                    var h = TermCell(x, "holdings");
                    var c = TermCell(x, "policies");
                    fund = h == null || c == null ? null : $"{h}/{c}";
                }
                else
                    fund = TermCell(x, "fund");
                return fund == null ? null : $"MAX({p}*({fund}-{d})*SUM({E}),-SUMPRODUCT({E},{A}-{G},{D}))";
            }
            internal double bonusLine(int r, Func<int, int, double> v) => bonus[r];
            /// <summary>
            /// Only row 0 has a saved value, the terminal bonus, which is null when the projection
            /// has no linked result.
            /// </summary>
            internal double? bonusLineSavedValue(int r) => r != 0 ? default(double?) : projection.Linked?.TerminalBonus;
            /// <summary>
            /// Expenses on the average of the previous and current closing in-force, inflated over
            /// year-1 years.
            /// </summary>
            internal string? expenseLine(LiveCells x, int r)
            {
                var p = CellFormula(x, r - 1, cclosing);
                var d = CellFormula(x, r, cclosing);
                var e = TermCell(x, "expense");
                var i = TermCell(x, "expenseinflation");
                var U = CellFormula(x, r, year);
                return p == null || d == null || e == null || i == null || U == null
                    ? null : $"({p}+{d})/2*{e}*(1+{i})^({U}-1)";
            }
            internal double? expenseLineSavedValue(int r) => points[r].Expenses;

            /// <summary>
            /// Builds a condition rather than a value: true while year is below both the premium
            /// boundary and the term.
            /// </summary>
            internal string? premiumLine(LiveCells x, int r)
            {
                var E = CellFormula(x, r, year);
                var S = TermCell(x, "boundary");
                var D = TermCell(x, "term");
                if (E == null || S == null || D == null) return null;
                return $"{E}<MIN({S},{D})";
            }

            /// <summary>
            /// Premium income is the premium times the row's closing in-force when the condition
            /// holds, otherwise 0.
            /// </summary>
            internal string? premiumPrice(LiveCells x, int r)
            {
                var L = premiumLine(x, r);
                var P = TermCell(x, "premium");
                var N = CellFormula(x, r, cclosing);
                return L == null || P == null || N == null ? null : $"IF({L},{P}*{N},0)";
            }
            /// <summary>
            /// The numeric value comes from the premium series computed in advance.
            /// </summary>
            internal double premiumPrice(int r, Func<int, int, double> v) => premium[r];
            internal double? premiumPriceSavedValue(int r) => points[r].Premiums;
        }
    }
}
