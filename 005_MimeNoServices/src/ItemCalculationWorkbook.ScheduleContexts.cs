/*
 * Builds three parallel views of row r for each column of an asset cashflow schedule. The first is
 * the text of an Excel formula assembled from strings returned by W and jdi. The second is a
 * numeric recomputation of the same arithmetic, using a value accessor v(row, column) and scalar
 * inputs read through jdh. The third is the figure stored in details[r]. Most columns treat rows
 * where jdj(r) is false as skipped, giving NaN values and null expectations, while recovery
 * received, principal and total still yield figures there. Column indexes such as fee,
 * commitmentFee, prepayment, penaltyAmount, received and survival count as absent when negative.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private sealed partial class AssetScheduleContext
    {
        /// <summary>
        /// Eleven of the thirteen Skipped methods here use exactly this rule, skipping a row only
        /// when jdj(r) is false; amortisation and prepayment add extra conditions.
        /// </summary>
        internal bool ServicingFeeSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Returns null as soon as any address or named input is unavailable, so a partial
            /// formula is never emitted; otherwise the text is the performing cell times the
            /// servicing input divided by the frequency input.
            /// </summary>
            internal string? ServicingFeeFormula(LiveCells x, int r) {
                string? performance = W(x, r, performing);
                if (performance == null) return null;
                string? annual = jdi(x, "servicing");
                if (annual == null) return null;
                string? periods = jdi(x, "frequency");
                return periods == null ? null : $"{performance}*{annual}/{periods}";
            }
            /// <summary>
            /// Same arithmetic as the formula, dividing by the field f; for example a performing
            /// value of 1,000,000, servicing 0.005 and f of 4 give 1250.
            /// </summary>
            internal double ServicingFeeValue(int r, Func<int, int, double> v) => !jdj(r) ? double.NaN : v(r, performing) * jdh("servicing") / f;
            internal double? ServicingFeeExpected(int r) => !jdj(r) ? null : details[r].ServicingFee;
            internal bool PikSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Sums up to two terms: a fixed PIK term when a.LoanPikRate is positive, and a toggle
            /// term of performing times the row rate over periods times the toggle input when
            /// toggle is set.
            /// </summary>
            internal string? PikFormula(LiveCells x, int r) {
                    string? performance = W(x, r, performing);
                    if (performance == null) return null;
                    string? periods = jdi(x, "frequency");
                    if (periods == null) return null;
                    var parts = new List<string>();
                    if (a.LoanPikRate > 0) {
                        string? pik = jdi(x, "pik");
                        if (pik == null) return null;
                        parts.Add($"{performance}*{pik}/{periods}");
                    }
                    if (toggle) {
                        string? toggleRate = jdi(x, "toggle");
                        if (toggleRate == null) return null;
                        string? rateAddress = W(x, r, rate);
                        if (rateAddress == null) return null;
                        parts.Add($"{performance}*{rateAddress}/{periods}*{toggleRate}");
                    }
                    return string.Join("+", parts);
                }
            internal double PikValue(int r, Func<int, int, double> v) {
                    if (!jdj(r)) return double.NaN;
                    // Worked case: performing 1000, pik 0.08, f 4 gives 20; with toggle, rate 0.06
                    // and toggle 0.5 add 1000*0.06/4*0.5 = 7.5, so the result is 27.5.
                    return (a.LoanPikRate > 0 ? v(r, performing) * jdh("pik") / f : 0) + (toggle ? v(r, performing) * v(r, rate) / f * jdh("toggle") : 0);
                }
            internal double? PikExpected(int r) => !jdj(r) ? null : details[r].PikAccrual;
            internal bool SurvivalSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Chains each row to the previous row's survival cell, so survival compounds; row 0
            /// has no predecessor and starts from 1.
            /// </summary>
            internal string? SurvivalFormula(LiveCells x, int r) {
                    string? row = W(x, r, probability);
                    if (row == null) return null;
                    if (r == 0) return $"1-{row}";
                    string? prior = W(x, r - 1, survival);
                    return prior == null ? null : $"{prior}*(1-{row})";
                }
            /// <summary>
            /// With probabilities 0.02 and 0.03 on rows 0 and 1, survival is 0.98 and then
            /// 0.98*0.97 = 0.9506.
            /// </summary>
            internal double SurvivalValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : (r == 0 ? 1 : v(r - 1, survival)) * (1 - v(r, probability));
            internal bool CommitmentFeeSkipped(int r) {
                return !jdj(r);
            }
            internal double? CommitmentFeeExpected(int r) => !jdj(r) ? null : details[r].CommitmentFee;
            internal bool CouponSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Starts from the interest cell, subtracts the fee cell and adds the commitment-fee
            /// cell, each only when that column index is non-negative.
            /// </summary>
            internal string? CouponFormula(LiveCells x, int r) {
                    string? interestAddress = W(x, r, interest);
                    if (interestAddress == null) return null;
                    string cashflow = interestAddress;
                    if (fee >= 0) {
                        string? feeAddress = W(x, r, fee);
                        if (feeAddress == null) return null;
                        cashflow += "-" + feeAddress;
                    }
                    if (commitmentFee >= 0) {
                        string? commitmentFeeAddress = W(x, r, commitmentFee);
                        if (commitmentFeeAddress == null) return null;
                        cashflow += "+" + commitmentFeeAddress;
                    }
                    return cashflow;
                }
            /// <summary>
            /// Example: interest 500, fee 20 and commitment fee 30 give 510; a missing column
            /// contributes 0.
            /// </summary>
            internal double CouponValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : v(r, interest) - (fee >= 0 ? v(r, fee) : 0) + (commitmentFee >= 0 ? v(r, commitmentFee) : 0);
            internal double? CouponExpected(int r) => !jdj(r) ? null : details[r].CouponCashflow;
            internal bool BalanceSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Balance is the sum of the performing and kind cells on the same row.
            /// </summary>
            internal string? BalanceFormula(LiveCells x, int r) {
                string? p = W(x, r, performing);
                if (p == null) return null;
                string? k = W(x, r, kind);
                return k == null ? null : p + "+" + k;
            }
            internal double BalanceValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : v(r, performing) + v(r, kind);
            /// <summary>
            /// b is formula text for the balance, not a number. n is the remaining count divided by
            /// m plus one. The formula takes the level annuity payment minus the interest part,
            /// floors it at 0 and caps it at b. A zero rate instead spreads b evenly over n.
            /// </summary>
            internal string? AnnuityFormula(LiveCells x, int r, string b) {
                string? nominalRate = W(x, r, rate);
                if (nominalRate == null) return null;
                string? periods = jdi(x, "frequency");
                if (periods == null) return null;
                string? remaining = W(x, r, months);
                if (remaining == null) return null;
                string period = nominalRate + "/" + periods;
                string n = $"({remaining}/{m}+1)";
                return $"IF({nominalRate}=0,{b}/{n},MIN({b},MAX(0,{b}*{period}/(1-(1+{period})^(-{n}))-{b}*{period})))";
            }
            /// <summary>
            /// Example: b 1000, c 0.06, f 4 gives a rate of 0.015; with k/m + 1 equal to 4, the
            /// denominator is 1 - 1.015^-4 ≈ 0.057816, so the payment is ≈ 259.44 and 244.44
            /// remains after subtracting 15 interest.
            /// </summary>
            internal double AnnuityValue(double b, double c, double k) {
                double ratePerPeriod = c / f; double term = k / m + 1;
                if (Math.Abs(ratePerPeriod) <= 1e-12) return b / term;
                // Floors the base at WorkTolerance before raising it to the negative term.
                double denominator = 1 - Math.Pow(Math.Max(WorkTolerance, 1 + ratePerPeriod), -term);
                // A near-zero denominator falls back to even spreading; otherwise the principal
                // part is clamped to the range 0 to b.
                return Math.Abs(denominator) <= 1e-12 ? b / term : Math.Clamp(b * ratePerPeriod / denominator - b * ratePerPeriod, 0, b);
            }
            internal bool AmortisationSkipped(int r) {
                // Bullet schedules only amortise on rows where jdk(r) holds; their other rows are
                // skipped as well as the rows where jdj(r) is false.
                return !jdj(r) || (bullet && !jdk(r));
            }
            internal string? AmortisationFormula(LiveCells x, int r) {
                    string? balanceAddress = W(x, r, balance);
                    if (balanceAddress == null) return null;
                    // On jdk rows the whole opening balance amortises, whatever the method.
                    if (jdk(r)) return balanceAddress;
                    // Straight-line divides the balance by remaining/m + 1; if remaining/m is 8, a
                    // balance of 900 yields 100.
                    if (straight) {
                        string? remainingForStraight = W(x, r, months);
                        return remainingForStraight == null ? null : $"{balanceAddress}/({remainingForStraight}/{m}+1)";
                    }
                    // The contractual amount is notional times the annual schedule over periods.
                    // Negative schedule inputs count as zero, and the amount never exceeds the
                    // opening balance.
                    if (contractual) {
                        string? notional = jdi(x, "notional");
                        if (notional == null) return null;
                        string? annualSchedule = jdi(x, "amortisation");
                        if (annualSchedule == null) return null;
                        string? periods = jdi(x, "frequency");
                        return periods == null ? null
                            : $"MIN({balanceAddress},{notional}*MAX(0,{annualSchedule})/{periods})";
                    }
                    // An annuity formula with null text is returned as null. Interest-only
                    // schedules wrap the annuity in an IF that yields 0 while the number cell
                    // times m is at most the io input.
                    string? annuity = AnnuityFormula(x, r, balanceAddress);
                    if (annuity == null || !interestOnly) return annuity;
                    string? remaining = W(x, r, number);
                    if (remaining == null) return null;
                    string? io = jdi(x, "io");
                    return io == null ? null : $"IF({remaining}*{m}<={io},0,{annuity})";
                }
            /// <summary>
            /// Branch order matters. The jdk test comes first, so those rows always repay the full
            /// balance. Bullet returns 0 ahead of the method tests, and the annuity is the fallback
            /// when no other method flag is set.
            /// </summary>
            internal double AmortisationValue(int r, Func<int, int, double> v) {
                if (!jdj(r)) return double.NaN;
                double openingBalance = v(r, balance);
                if (jdk(r)) return openingBalance;
                if (bullet) return 0;
                if (straight) return openingBalance / (v(r, months) / m + 1);
                if (contractual) return Math.Min(openingBalance, jdh("notional") * Math.Max(0, jdh("amortisation")) / f);
                // Interest-only periods are tested with (r+1)*m against the io input, returning 0
                // until that product exceeds it.
                if (interestOnly && (r + 1) * m <= jdh("io")) return 0;
                return AnnuityValue(openingBalance, v(r, rate), v(r, months));
            }
            internal double? AmortisationExpected(int r) => !jdj(r) ? null : details[r].ScheduledAmortisation;
            internal bool CprSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// Without psa the CPR input is just clamped into [0, 0.999999]. With psa it is scaled
            /// by a ramp of (seasoning + time*12)/30, where negative times count as 0 and the ramp
            /// is capped at 1.
            /// </summary>
            internal string? CprFormula(LiveCells x, int r) {
                string? cpr = jdi(x, "cpr");
                if (cpr == null) return null;
                if (!psa) return $"MIN(0.999999,MAX(0,{cpr}))";
                string? seasoning = jdi(x, "seasoning");
                if (seasoning == null) return null;
                string? timeAddress = W(x, r, time);
                return timeAddress == null ? null
                    : $"MIN(0.999999,MAX(0,{cpr}*MIN(1,MAX(0,({seasoning}+MAX(0,{timeAddress})*12)/30))))";
            }
            /// <summary>
            /// Example with psa: cpr 0.06, seasoning 6 and time 1 give a ramp of 18/30 = 0.6 and a
            /// CPR of 0.036.
            /// </summary>
            internal double CprValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : Math.Min(0.999999, Math.Max(0, jdh("cpr") * (psa ? Math.Clamp((jdh("seasoning") + Math.Max(0, v(r, time)) * 12) / 30, 0, 1) : 1)));
            internal bool PrepaymentSkipped(int r) {
                // Prepayment is also skipped on jdk rows, where PrepaymentValue returns 0.
                return !jdj(r) || jdk(r);
            }
            internal double? PrepaymentExpected(int r) => !jdj(r) ? null : details[r].Prepayment;
            internal bool PenaltyRateSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// The expected penalty rate comes from LoanPrepaymentPenalties.RateAt with the row's
            /// TimeYears, not from a stored field in details.
            /// </summary>
            internal double? PenaltyRateExpected(int r) => !jdj(r) ? null : LoanPrepaymentPenalties.RateAt(a.LoanPrepaymentPenalty, details[r].TimeYears);
            internal bool PenaltySkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// flatPenalty selects one named penalty input for every row; otherwise each row
            /// multiplies by its own penaltyRate cell.
            /// </summary>
            internal string? PenaltyFormula(LiveCells x, int r) {
                string? prepaymentAddress = W(x, r, prepayment);
                if (prepaymentAddress == null) return null;
                string? penalty = flatPenalty ? jdi(x, "penalty") : W(x, r, penaltyRate);
                return penalty == null ? null : $"{prepaymentAddress}*{penalty}";
            }
            internal double PenaltyValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : v(r, prepayment) * (flatPenalty ? jdh("penalty") : v(r, penaltyRate));
            internal double? PenaltyExpected(int r) => !jdj(r) ? null : details[r].PrepaymentPenalty;
            internal bool ClosingSkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// When the prepayment column is absent, only scheduled amortisation is deducted from
            /// the opening balance.
            /// </summary>
            internal string? ClosingFormula(LiveCells x, int r) {
                string? balanceAddress = W(x, r, balance);
                if (balanceAddress == null) return null;
                string? scheduledAddress = W(x, r, scheduled);
                if (scheduledAddress == null) return null;
                if (prepayment < 0) return $"MAX(0,{balanceAddress}-{scheduledAddress})";
                string? prepaymentAddress = W(x, r, prepayment);
                return prepaymentAddress == null ? null : $"MAX(0,{balanceAddress}-{scheduledAddress}-{prepaymentAddress})";
            }
            /// <summary>
            /// Example: balance 1000, scheduled 100 and prepayment 50 close at 850; MAX stops the
            /// result going below zero.
            /// </summary>
            internal double ClosingValue(int r, Func<int, int, double> v)
                => !jdj(r) ? double.NaN : Math.Max(0, v(r, balance) - v(r, scheduled) - (prepayment >= 0 ? v(r, prepayment) : 0));
            internal double? ClosingExpected(int r) => !jdj(r) ? null : details[r].ClosingPrincipal;
            internal bool ExpectedRecoverySkipped(int r) {
                return !jdj(r);
            }
            /// <summary>
            /// The expected recovery is the defaulted cell times the rr input.
            /// </summary>
            internal string? ExpectedRecoveryFormula(LiveCells x, int r) {
                    string? defaultedAddress = W(x, r, defaulted);
                    if (defaultedAddress == null) return null;
                    string? recoveryRate = jdi(x, "rr");
                    return recoveryRate == null ? null : $"{defaultedAddress}*{recoveryRate}";
                }
            internal double ExpectedRecoveryValue(int r, Func<int, int, double> v)
                => jdj(r) ? v(r, defaulted) * jdh("rr") : double.NaN;
            /// <summary>
            /// The model figure is compared as default principal minus unrecovered loss, which
            /// matches defaulted times rr.
            /// </summary>
            internal double? ExpectedRecoveryExpected(int r) =>
            jdj(r) ? details[r].DefaultPrincipal - details[r].UnrecoveredLoss : null;
            /// <summary>
            /// Offsets by ROUNDUP(lag*periods/12,0) rows and reads the expected column through
            /// INDEX at the number cell minus that offset; rows not past the offset receive 0.
            /// </summary>
            internal string? RecoveryReceivedFormula(LiveCells x, int r) {
                        string? default_m_address = W(x, r, number);
                        if (default_m_address == null) return null;
                        string? lag = jdi(x, "lag");
                        if (lag == null) return null;
                        string? periods = jdi(x, "frequency");
                        if (periods == null) return null;
                        string? expectedColumn = x.Column(WorkTable, expected);
                        return expectedColumn == null
                            ? null
                            : $"IF({default_m_address}>ROUNDUP({lag}*{periods}/12,0),INDEX({expectedColumn},{default_m_address}-ROUNDUP({lag}*{periods}/12,0)),0)";
                    }
                    internal double RecoveryReceivedValue(int r, Func<int, int, double> v) {
                        // The small subtraction before Ceiling keeps an exact product from
                        // rounding up through float noise; lag 6 with f 4 gives exactly 2.
                        int defaultOccurred = (int)Math.Ceiling(jdh("lag") * f / 12 - 1e-12);
                        int defaultPeriod = r - defaultOccurred;
                        // With an offset of 2, row 5 reads expected from row 3; rows before the
                        // offset or at or beyond term give 0.
                        return defaultPeriod < 0 || defaultPeriod >= term ? 0 : v(defaultPeriod, expected);
                    }
            /// <summary>
            /// Unlike most Expected methods, this reads details[r] on every row, with no jdj guard.
            /// </summary>
            internal double? RecoveryReceivedExpected(int r) => details[r].RecoveryCashflow;
            /// <summary>
            /// On jdj rows the sum includes scheduled, optional prepayment and optional
            /// penaltyAmount; received is added on every row when present.
            /// </summary>
            internal string? PrincipalFormula(LiveCells x, int r) {
                var displayed = new List<int?>();
                if (jdj(r)) {
                    displayed.Add(scheduled);
                    if (prepayment >= 0) displayed.Add(prepayment);
                    if (penaltyAmount >= 0) displayed.Add(penaltyAmount);
                }
                if (received >= 0) displayed.Add(received);
                // With nothing to show, the literal "0" keeps the cell numeric instead of empty.
                if (displayed.Count == 0) return "0";
                // Any null address makes the whole formula null.
                var parts = displayed.Select(c => W(x, r, c!.Value)).ToList();
                return parts.Any(c => c == null) ? null : string.Join("+", parts);
            }
            internal double PrincipalValue(int r, Func<int, int, double> v)
                => (jdj(r) ? v(r, scheduled) + (prepayment >= 0 ? v(r, prepayment) : 0) + (penaltyAmount >= 0 ? v(r, penaltyAmount) : 0) : 0)
                    + (received >= 0 ? v(r, received) : 0);
            internal double? PrincipalExpected(int r) => details[r].PrincipalCashflow;
            /// <summary>
            /// Rows where jdj(r) is false carry only principal; other rows add the net cell.
            /// </summary>
            internal string? TotalFormula(LiveCells x, int r) {
                string? principalAddress = W(x, r, principal);
                if (principalAddress == null) return null;
                if (!jdj(r)) return principalAddress;
                string? netAddress = W(x, r, net);
                return netAddress == null ? null : netAddress + "+" + principalAddress;
            }
            internal double TotalValue(int r, Func<int, int, double> v)
                => (jdj(r) ? v(r, net) : 0) + v(r, principal);
            internal double? TotalExpected(int r) => details[r].TotalCashflow;
        }
        /// <summary>
        /// Accrues a commitment fee on the undrawn input over the period between the start and date
        /// cells, scaled by survival when that column exists.
        /// </summary>
        private sealed class CommitmentFeeContext
        {
            public bool available;
            public ItemCalculationWorkbook.AssetScheduleContext schedule;
            internal string? CommitmentFeeFormula(LiveCells x, int r) {
                    string? notional = schedule.jdi(x, "undrawn");
                    if (notional == null) return null;
                    string? commitmentFeeRate = schedule.jdi(x, "commitmentfee");
                    if (commitmentFeeRate == null) return null;
                    string? date = W(x, r, schedule.date);
                    if (date == null) return null;
                    string? start = W(x, r, schedule.start);
                    if (start == null) return null;
                    string? effectiveEnd;
                    // When available is set, the accrual end is capped at the availability input,
                    // so no fee accrues after that date.
                    if (available) {
                        string? availability = schedule.jdi(x, "availability");
                        effectiveEnd = availability == null ? null : $"MIN({date},{availability})";
                    } else {
                        effectiveEnd = date;
                    }
                    if (effectiveEnd == null) return null;
                    // Day counts are divided by 365.25; MAX(0, …) appears only in the capped case,
                    // where the end can fall before start.
                    string years = available ? $"MAX(0,{effectiveEnd}-{start})/365.25" : $"({effectiveEnd}-{start})/365.25";
                    // A negative survival index means no survival column, so the fee is not
                    // scaled.
                    if (schedule.survival < 0) return $"{notional}*{commitmentFeeRate}*{years}";
                    string? survival = W(x, r, schedule.survival);
                    return survival == null ? null : $"{notional}*{commitmentFeeRate}*{years}*{survival}";
                }
            /// <summary>
            /// Example: 91.3125 days is 0.25 years; undrawn 1,000,000 at 0.005 gives 1250, and
            /// survival 0.98 makes it 1225.
            /// </summary>
            internal double CommitmentFeeValue(int r, Func<int, int, double> v) {
                    if (!schedule.jdj(r)) return double.NaN;
                    double end = available ? Math.Min(v(r, schedule.date), schedule.jdh("availability")) : v(r, schedule.date);
                    double years = Math.Max(0, end - v(r, schedule.start)) / 365.25;
                    return schedule.jdh("undrawn") * schedule.jdh("commitmentfee") * years * (schedule.survival < 0 ? 1 : v(r, schedule.survival));
                }
        }

        /// <summary>
        /// Computes unscheduled prepayment from the balance left after scheduled amortisation,
        /// optionally zeroed before a protection date.
        /// </summary>
        private sealed class PrepaymentContext
        {
            public bool protectedUntil;
            public ItemCalculationWorkbook.AssetScheduleContext schedule;
            internal string? PrepaymentFormula(LiveCells x, int r) {
                    string? balance = W(x, r, schedule.balance);
                    if (balance == null) return null;
                    string? scheduled = W(x, r, schedule.scheduled);
                    if (scheduled == null) return null;
                    string? cpr = W(x, r, schedule.cpr);
                    if (cpr == null) return null;
                    string? periods = schedule.jdi(x, "frequency");
                    if (periods == null) return null;
                    // Converts the row CPR to a per-period rate inline; balance minus scheduled of
                    // 1000 with CPR 0.19 and periods 4 gives 1000*(1-0.81^0.25) ≈ 51.3.
                    string probability = $"({balance}-{scheduled})*(1-(1-{cpr})^(1/{periods}))";
                    if (!protectedUntil) return probability;
                    string? date = W(x, r, schedule.date);
                    if (date == null) return null;
                    string? protection = schedule.jdi(x, "protection");
                    return protection == null ? null : $"IF({date}<{protection},0,{probability})";
                }
            internal double PrepaymentValue(int r, Func<int, int, double> v) {
                    // Rows where jdj(r) is false give NaN, while rows where jdk(r) is also true
                    // give 0, matching PrepaymentSkipped.
                    if (!schedule.jdj(r) || schedule.jdk(r)) return schedule.jdj(r) ? 0 : double.NaN;
                    if (protectedUntil && v(r, schedule.date) < schedule.jdh("protection")) return 0;
                    // The base is floored at zero, and the result is capped at that base whatever
                    // AnnualProbabilityToPeriod returns.
                    double startBalance = Math.Max(0, v(r, schedule.balance) - v(r, schedule.scheduled));
                    return Math.Min(startBalance, startBalance * PrepaymentModel.AnnualProbabilityToPeriod(v(r, schedule.cpr), schedule.f));
                }
        }
        /// <summary>
        /// Static fields, so every ItemCalculationWorkbook shares one value of each.
        /// </summary>
        private static class CachedDelegates
        {
            public static Func<int, bool> rowFilter;
            public static Predicate<string> textFilter;
        }
        private sealed class ParameterSheetContext
        {
            public ItemCalculationWorkbook workbook;
            public HashSet<string> ccys;
            public HashSet<CurveType> curveTypes;
            public ItemReportSheet p;
            /// <summary>
            /// A curve point counts only if it matches the run's regime and its currency and curve
            /// type are both in the configured sets.
            /// </summary>
            internal bool IsRelevantCurvePoint(CurvePoint x) => x.Regime == workbook.Run.Regime && ccys.Contains(x.Currency) && curveTypes.Contains(x.CurveType);
            internal void AddScalarMetric(string name, double fallback) {
                // Takes the first scalar row for the run's regime whose name matches by Same; the
                // metric value itself comes from SolvencyCalculationEngine.Scalar.
                var parameter = workbook.Run.ScalarParameters.FirstOrDefault(x => x.Regime == workbook.Run.Regime && Same(x.Name, name));
                // The suffix test is ordinal, so only names ending exactly in "Correlation" get
                // the correlation unit and plain decimal format.
                bool correlation = name.EndsWith("Correlation", StringComparison.Ordinal);
                // Without a supplied row, the source text states the fallback in round-trip
                // invariant format; otherwise the row's Source is shown.
                p.Metric(name, SolvencyCalculationEngine.Scalar(workbook.Run, name, fallback), correlation ? "correlation" : "fraction", parameter == null
                        ? $"Default value {fallback.ToString("R", CultureInfo.InvariantCulture)}; no row supplied for {workbook.Run.Regime}." : parameter.Source,
                    correlation ? "0.00##;[Red]-0.00##;0.00" : "0.0000%;[Red](0.0000%);0.0000%");
            }
        }
        /// <summary>
        /// Holds the treatment families and parameter context used to pick spread rows for the
        /// run's regime.
        /// </summary>
        private sealed class SpreadFamilyFilter
        {
            public HashSet<string> families;
            public ItemCalculationWorkbook.ParameterSheetContext parameters;
            /// <summary>
            /// Both predicates apply the same test: matching regime and a treatment listed in
            /// families.
            /// </summary>
            internal bool IsFamilySpread(SpreadParameter x) => x.Regime == parameters.workbook.Run.Regime && families.Contains(x.Treatment);
            internal bool IsFamilySpreadRow(SpreadParameter x) => x.Regime == parameters.workbook.Run.Regime && families.Contains(x.Treatment);
        }
        private sealed class ScalarNameFilter
        {
            public string name;
            public ItemCalculationWorkbook.ParameterSheetContext parameters;
            /// <summary>
            /// Matches on regime and on Same for the stored name, the same test AddScalarMetric
            /// applies inline.
            /// </summary>
            internal bool MatchesName(ScalarParameter x) => x.Regime == parameters.workbook.Run.Regime && Same(x.Name, name);
        }
        /// <summary>
        /// Auto layout lets the runtime order these fields. Copies of this struct still share the
        /// same dictionaries and graph.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct WorkpaperBuildState
        {
            public CalculationWorkpaper graph;
            /// <summary>
            /// Constant cells are keyed by name and time, so the same name at different times gets
            /// separate entries.
            /// </summary>
            public Dictionary<(string n, double t), string> constants;
            public Dictionary<double, string> timeInputs;
            /// <summary>
            /// Maps a curve key and row to a pair of strings.
            /// </summary>
            public Dictionary<(ReportCurveKey k, int r), (string v, string p)> sourceNodes;
            /// <summary>
            /// Caches interpolation results per curve key and time so repeated lookups reuse one
            /// entry.
            /// </summary>
            public Dictionary<(ReportCurveKey k, double t), string> interpolationCache;
            public string regime;
        }
        [StructLayout(LayoutKind.Auto)]
        private struct SheetOrderState
        {
            /// <summary>
            /// Pairs the workbook with the list of worksheets in the order being built.
            /// </summary>
            public ItemCalculationWorkbook workbook;
            public List<IXLWorksheet> order;
        }
}
