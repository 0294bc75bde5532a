/*
 * Builds a worksheet explanation of a loan's cash flows. The explanation is checked against the
 * engine's per-period detail rows. LoanWorkings first derives the coupon schedule and gives up
 * with null when the frequency, the schedule or the number of detail rows won't support a table.
 * It then records the contract terms in a WorkTermList and adds one column after another to a
 * WorkColumns set, each with a worksheet formula, a computed value and the matching detail-row
 * figure. Columns read earlier ones by the index Add returned, and two indices are filled in after
 * the lambdas that read them. ScalarFields separately lists an object's writable scalar property
 * names by reflection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using MimeNo.Engine;
using MimeNo.Models;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable {
    /// <summary>
    /// Returns null when the workings can't be laid out. Otherwise the table has one row per detail
    /// row: the first term rows follow the coupon schedule, and any further rows, after maturity,
    /// carry only recoveries. The map and the swap curve are passed through to the finishing and
    /// floating-index steps unchanged.
    /// </summary>
    CashflowWorkings? LoanWorkings(AssetInput a, List<AssetCashflowDetail> details, int[] map, (double Tenor, double Rate)[] swap, bool swapOnSheet)
    {
        var valuationDate = Run.ValuationDate.Date;
        // A frequency outside 1 to 12, including zero or a negative value, is clamped into that
        // range first, so 0 becomes annual and 24 becomes monthly.
        var frequency = Math.Clamp(a.CouponFrequency, 1, 12);
        // Only frequencies that divide 12 give a whole number of months a period: 4 gives a stride
        // of 3 months, while 5 leaves 12 % 5 = 2 and the method returns null.
        if (12 % frequency != 0) return null;
        var stride = 12 / frequency;
        var schedule = CouponSchedule.ForDatedAsset(a, valuationDate, frequency);
        // A schedule whose period ends on or before its start can't give a positive accrual span,
        // so no table is built.
        if (schedule.Count == 0 || schedule.Any(p => p.EndDate <= p.StartDate)) return null;
        var term = schedule.Count;
        var count = details.Count;
        // Every scheduled period needs a detail row; rows beyond the schedule's count are treated
        // as post-maturity recovery rows further down.
        if (count < term) return null;
        var maturityDate = schedule[^1].EndDate.Value.Date;
        // A maturity date counts as named only when it falls after the valuation date; otherwise
        // the maturity label says it was derived from the term.
        var namedMaturity = a.MaturityDate is { } named && named.Date > valuationDate;
        // The end-of-month flag decides how MonthsFrom and MonthsFormula step back from maturity;
        // without a named maturity it holds only when the rule is on and the derived maturity is
        // itself a month end.
        var eom = namedMaturity ? CouponSchedule.UsesEndOfMonthRule(a, maturityDate) : a.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturityDate);
        var defaults = a.LoanAnnualDefaultRate > 0;
        var recovery = defaults && a.LoanRecoveryRate > 0;
        var servicing = a.LoanServicingFeeRate > 0;
        var toggle = a.LoanPikToggleShare > 0;
        // A PIK toggle alone is enough to need the paid-in-kind column, even with a zero PIK rate.
        var pik = a.LoanPikRate > 0 || toggle;
        // The commitment fee rate only has to be non-zero, so a negative fee still adds the
        // column.
        var commitment = a.LoanUndrawnCommitment > 0 && a.LoanCommitmentFeeRate != 0;
        var prepay = a.AnnualPrepayment > 0;
        var psa = PrepaymentModel.IsPsaRamp(a.PrepaymentRamp);
        LoanPrepaymentPenalties.TryParse(a.LoanPrepaymentPenalty, out var penalties);
        // Penalties matter only when prepayment is modelled and at least one band has a positive
        // penalty.
        var penaltyApplies = prepay && penalties.Any(p => p.Penalty > 0);
        // One band with no upper bound on years is a flat penalty, shown as a single term instead
        // of a rate column per row.
        var flatPenalty = penaltyApplies && penalties.Count == 1 && double.IsPositiveInfinity(penalties[0].YearsMax);
        // A missing repayment type reads as Bullet and a blank one is also treated as bullet. Any
        // text matching none of the four names is not rejected: it ends up in the annuity branch
        // of the scheduled principal.
        string mode = (a.LoanRepaymentType ?? "Bullet").Trim();
        bool Mode(string m) => string.Equals(mode, m, StringComparison.OrdinalIgnoreCase);
        var bullet = Mode("Bullet") || mode.Length == 0;
        var straight = Mode("Straight-line");
        var contractual = Mode("Contractual annual amortisation");
        var interestOnly = Mode("Interest-only then mortgage-style");
        // Each key added here is what Term and TermCell look up below, so a column must only ask
        // for a key whose condition for being added is also true.
        var terms = new WorkTermList()
            .Date("valuation", "Valuation date", valuationDate)
            .Date("maturity", namedMaturity ? "Maturity date" : "Maturity date (valuation date + term to maturity)", maturityDate)
            .Amount("notional", "Notional (drawn)", a.Notional)
            .Number("frequency", "Payments a year", frequency)
            .Add("repayment", "Repayment type", bullet ? "Bullet" : mode, "@");
        if (contractual) terms.Rate("amortisation", "Contractual amortisation a year (share of the notional)", a.AnnualAmortisation);
        if (interestOnly) terms.Number("io", "Interest-only period (months)", Math.Max(0, a.LoanInterestOnlyMonths));
        if (a.IsFloating)
        {
            terms.Rate("margin", "Margin over the index", a.FloatingMargin);
            // The fixing term appears only when a fixing for the current period is already known.
            if (FloatingRateProjection.KnownFixing(a) is { } fixing) terms.Rate("fixing", "Index fixed for the period in progress", fixing);
        }
        else terms.Rate("coupon", "Coupon rate (a year)", a.CouponRate);
        if (a.CouponRampUp != 0) terms.Rate("rampup", "Coupon step-up a year after the first", a.CouponRampUp);
        if (a.LoanRateFloor is { } floor) terms.Rate("floor", "Coupon floor", floor);
        if (a.LoanRateCap is { } cap) terms.Rate("cap", "Coupon cap", cap);
        if (defaults) terms.Rate("pd", "Annual default rate", a.LoanAnnualDefaultRate);
        // The recovery rate is clamped to 0–1 and the lag floored at zero before they are shown,
        // so the worksheet and the computed values use the same bounded figures.
        if (recovery) terms.Rate("rr", "Recovery rate", Math.Clamp(a.LoanRecoveryRate, 0, 1)).Number("lag", "Recovery lag (months)", Math.Max(0, a.LoanRecoveryLagMonths));
        if (servicing) terms.Rate("servicing", "Servicing fee a year", a.LoanServicingFeeRate);
        if (a.LoanPikRate > 0) terms.Rate("pik", "Interest paid in kind a year (PIK)", a.LoanPikRate);
        if (toggle) terms.Rate("toggle", "Share of the cash coupon paid in kind (PIK toggle)", Math.Clamp(a.LoanPikToggleShare, 0, 1));
        if (commitment)
        {
            terms.Amount("undrawn", "Undrawn commitment", a.LoanUndrawnCommitment).Rate("commitmentfee", "Commitment fee a year", a.LoanCommitmentFeeRate);
            if (a.LoanAvailabilityEndDate is { } available) terms.Date("availability", "End of the availability period", available.Date);
        }
        if (prepay)
        {
            terms.Rate("cpr", psa ? "Annual prepayment rate after 30 months (PSA ramp)" : "Annual prepayment rate (CPR)", a.AnnualPrepayment);
            if (psa) terms.Number("seasoning", "Loan age at the valuation date (months)", Math.Max(0, a.PrepaymentSeasoningMonths));
            if (a.LoanCallProtectionEndDate is { } protection) terms.Date("protection", "End of the call protection", protection.Date);
            if (flatPenalty) terms.Rate("penalty", "Prepayment penalty (share of the amount prepaid)", penalties[0].Penalty);
        }
        // Rows up to the last scheduled payment carry the loan's interest, fees and principal; the
        // rows after maturity, and rows after the balance has run off, carry only recoveries.
        bool Scheduled(int r) => r < term && details[r].OpeningPrincipal > 1e-12;
        // The last scheduled payment repays whatever balance is left.
        bool Final(int r) => r == term - 1;
        // Term gives a term's number for the computed values, and TermCell gives its worksheet
        // cell text, or null, for the formulas.
        double Term(string key) => terms.Value(key);
        string? TermCell(LiveCells x, string key) => terms.Cell(x, key);
        var columns = new WorkColumns();
        // The payment number counts from 1 and is used by the interest-only test and the recovery
        // lookup.
        var number = columns.Add(new() { Header = "Payment", Format = ExplanationFormat.Count, Plain = _ => true, Value = (i, _) => i + 1d });
        // The -1 is replaced by the index Add returns before any formula or value is evaluated.
        var months = -1;
        // Months counts back from maturity, stride months a payment; the rows after maturity count
        // on below zero. Months is declared first and assigned apart from its declaration, so that
        // its own formula can refer to it.
        months = columns.Add(new()
        {
            Header = "Months before maturity", Format = ExplanationFormat.Number, Backward = true,
            Plain = r => r == count - 1,
            Formula = (x, r) => W(x, r + 1, months) is { } next ? next + "+" + stride : null,
            Value = (r, v) => r == count - 1 ? (term - 1d - r) * stride : v(r + 1, months) + stride,
            Application = r => (term - 1d - r) * stride,
        });
        // Dates are carried as serial numbers, so differences between them are day counts.
        var maturitySerial = Serial(maturityDate);
        var valuationSerial = Serial(valuationDate);
        // Each payment date lies the row's months before maturity. For example, 6 months before a
        // 30 June maturity gives 31 December when the end-of-month rule applies.
        var date = columns.Add(new()
        {
            Header = "Payment date", Format = ExplanationFormat.Text, Date = true,
            Formula = (x, r) => TermCell(x, "maturity") is { } m && W(x, r, months) is { } mo ? MonthsFormula(m, mo, eom) : null,
            Value = (r, v) => MonthsFrom(maturitySerial, -(int)Math.Round(v(r, months)), eom),
            Application = r => details[r].PaymentDate is { } d ? Serial(d) : null,
        });
        // A period accrues from the payment date before it.
        var start = columns.Add(new()
        {
            Header = "Accrual start", Format = ExplanationFormat.Text, Date = true, Plain = r => !Scheduled(r),
            Formula = (x, r) => TermCell(x, "maturity") is { } m && W(x, r, months) is { } mo ? MonthsFormula(m, $"({mo}+{stride})", eom) : null,
            Value = (r, v) => MonthsFrom(maturitySerial, -((int)Math.Round(v(r, months)) + stride), eom),
            Application = r => r < term && schedule[r].StartDate is { } s ? Serial(s) : null,
        });
        // Time is the day count from valuation divided by 365.25, floored at zero: 730.5 days
        // gives 2.0 years. It drives the coupon step-up and the PSA ramp.
        var time = columns.Add(new()
        {
            Header = "Time (years)", Format = ExplanationFormat.Number,
            Formula = (x, r) => W(x, r, date) is { } d && TermCell(x, "valuation") is { } v0 ? $"MAX(0,({d}-{v0})/365.25)" : null,
            Value = (r, v) => Math.Max(0, (v(r, date) - valuationSerial) / 365.25),
            Application = r => details[r].TimeYears,
        });
        // Unlike time, the accrual start is not floored, so a period already in progress starts at
        // a negative time.
        var startTime = columns.Add(new()
        {
            Header = "Accrual start (years)", Format = ExplanationFormat.Number, Plain = r => !Scheduled(r),
            Formula = (x, r) => W(x, r, start) is { } s && TermCell(x, "valuation") is { } v0 ? $"({s}-{v0})/365.25" : null,
            Value = (r, v) => (v(r, start) - valuationSerial) / 365.25,
            Application = r => r < term ? details[r].AccrualStartYears : null,
        });
        // Closing is read only inside lambdas, which run after it has been assigned, so the -1 is
        // never used as a column index.
        int closing = -1;
        // The first payment opens on the notional and every later row on the row before's closing
        // balance. Closing is assigned further down, so the lambdas read it at evaluation time.
        var opening = columns.Add(new()
        {
            Header = "Balance at the start", Unit = a.Currency,
            Formula = (x, r) => r == 0 ? TermCell(x, "notional") : W(x, r - 1, closing),
            Value = (r, v) => r == 0 ? Term("notional") : v(r - 1, closing),
            Application = r => details[r].OpeningPrincipal,
        });
        // Without a default model, performing is the opening column itself, so interest and fees
        // accrue on the full opening balance.
        int probability = -1, defaulted = -1, performing = opening;
        if (defaults)
        {
            // The annual default rate is converted to a per-period probability. For example, 4% a
            // year paid quarterly gives 1 − 0.96^(1/4) ≈ 1.015% a period.
            probability = columns.Add(new()
            {
                Header = "Default probability in the period", Format = ExplanationFormat.Percent, Plain = r => !Scheduled(r),
                Formula = (x, r) => TermCell(x, "pd") is { } pd && TermCell(x, "frequency") is { } fr ? $"1-(1-{pd})^(1/{fr})" : null,
                Value = (r, _) => Scheduled(r) ? PrepaymentModel.AnnualProbabilityToPeriod(Math.Clamp(a.LoanAnnualDefaultRate, 0, 0.999999), frequency) : double.NaN,
            });
            // The Min keeps expected defaults at or below the opening balance. The probability is
            // already capped at 0.999999 a year before conversion.
            defaulted = columns.Add(new()
            {
                Header = "Expected defaults", Unit = a.Currency, Plain = r => !Scheduled(r),
                Formula = (x, r) => W(x, r, opening) is { } o && W(x, r, probability) is { } p ? $"{o}*{p}" : null,
                Value = (r, v) => Scheduled(r) ? Math.Min(v(r, opening), v(r, opening) * v(r, probability)) : double.NaN,
                Application = r => Scheduled(r) ? details[r].DefaultPrincipal : null,
            });
            // The balance left after defaults is what interest, servicing, PIK and principal are
            // worked on.
            performing = columns.Add(new()
            {
                Header = "Performing balance", Unit = a.Currency, Plain = r => !Scheduled(r),
                Formula = (x, r) => W(x, r, opening) is { } o && W(x, r, defaulted) is { } d ? $"{o}-{d}" : null,
                Value = (r, v) => Scheduled(r) ? Math.Max(0, v(r, opening) - v(r, defaulted)) : double.NaN,
            });
        }
        // The index column exists only for floating loans; fixed-rate lambdas never read it.
        int index = -1;
        if (a.IsFloating)
        {
            // The market swap curve is used on the sheet only when the caller allows it and the
            // asset's projection curve normalises to "Market swap".
            index = FloatingIndexColumns(columns, terms, a, details, time, startTime, swap, swapOnSheet && FloatingRateProjection.NormalizeProjectionCurve(a.FloatingProjectionCurve) == "Market swap", Scheduled);
        }
        // The fixed coupon, or the index plus the margin, with the step-up after the first year,
        // within the floor and cap.
        var rate = columns.Add(new()
        {
            Header = "Coupon rate", Format = ExplanationFormat.Percent, Plain = r => !Scheduled(r),
            Formula = (x, r) =>
            {
                // The formula is built in the same order as the value: base rate, then step-up,
                // then floor, then cap. Any missing cell turns the whole formula into null.
                var rateCell = !a.IsFloating ? TermCell(x, "coupon")
                    : W(x, r, index) is { } i && TermCell(x, "margin") is { } m ? i + "+" + m : null;
                if (rateCell != null && a.CouponRampUp != 0)
                    rateCell = TermCell(x, "rampup") is { } up && W(x, r, time) is { } t ? $"{rateCell}+{up}*MAX(0,{t}-1)" : null;
                if (rateCell != null && a.LoanRateFloor is not null) rateCell = TermCell(x, "floor") is { } fl ? $"MAX({fl},{rateCell})" : null;
                // The cap is applied after the floor, so the cap wins when the two overlap.
                if (rateCell != null && a.LoanRateCap is not null) rateCell = TermCell(x, "cap") is { } cp ? $"MIN({cp},{rateCell})" : null;
                return rateCell;
            },
            Value = (r, v) =>
            {
                if (!Scheduled(r)) return double.NaN;
                // Example: a 5% coupon with a 0.5% step-up at time 3 years gives 5% + 0.5% × 2 =
                // 6%, and a 5.5% cap then brings it down to 5.5%.
                var value = (a.IsFloating ? v(r, index) + Term("margin") : Term("coupon")) + (a.CouponRampUp == 0 ? 0 : Term("rampup") * Math.Max(0, v(r, time) - 1));
                if (a.LoanRateFloor is { } fl) value = Math.Max(fl, value);
                if (a.LoanRateCap is { } cp) value = Math.Min(cp, value);
                return value;
            },
            Application = r => Scheduled(r) ? details[r].CouponRate : null,
        });
        // For example, a performing balance of 1,000,000 at 6% paid quarterly gives 15,000 of
        // interest. With a 40% toggle, 9,000 is paid in cash.
        var interest = columns.Add(new()
        {
            Header = toggle ? "Interest paid in cash" : "Interest", Unit = a.Currency, Plain = r => !Scheduled(r),
            Formula = (x, r) => W(x, r, performing) is { } p && W(x, r, rate) is { } c && TermCell(x, "frequency") is { } fr
                ? (toggle ? (TermCell(x, "toggle") is { } t ? $"{p}*{c}/{fr}*(1-{t})" : null) : $"{p}*{c}/{fr}") : null,
            Value = (r, v) => Scheduled(r) ? v(r, performing) * v(r, rate) / frequency * (toggle ? 1 - Term("toggle") : 1) : double.NaN,
        });
        int fee = -1;
        // The servicing fee accrues on the performing balance like interest: 1,000,000 at 0.5%
        // paid quarterly is 1,250 a period.
        if (servicing) fee = columns.Add(new()
        {
            Header = "Servicing fee", Unit = a.Currency, Plain = r => !Scheduled(r),
            Formula = (x, r) => W(x, r, performing) is { } p && TermCell(x, "servicing") is { } s && TermCell(x, "frequency") is { } fr ? $"{p}*{s}/{fr}" : null,
            Value = (r, v) => Scheduled(r) ? v(r, performing) * Term("servicing") / frequency : double.NaN,
            Application = r => Scheduled(r) ? details[r].ServicingFee : null,
        });
        int kind = -1;
        // Interest paid in kind adds the PIK rate's accrual to the toggled share of the cash
        // coupon. In the 40% toggle example, 6,000 goes to the balance and only the 9,000 shown as
        // interest is paid in cash.
        if (pik) kind = columns.Add(new()
        {
            Header = "Interest paid in kind (added to the balance)", Unit = a.Currency, Plain = r => !Scheduled(r),
            Formula = (x, r) =>
            {
                // The formula joins only the parts that apply. Since pik implies a PIK rate or a
                // toggle, at least one part is always present.
                if (W(x, r, performing) is not { } p || TermCell(x, "frequency") is not { } fr) return null;
                var parts = new List<string>();
                if (a.LoanPikRate > 0)
                {
                    if (TermCell(x, "pik") is not { } k) return null;
                    parts.Add($"{p}*{k}/{fr}");
                }
                if (toggle)
                {
                    if (TermCell(x, "toggle") is not { } t || W(x, r, rate) is not { } c) return null;
                    parts.Add($"{p}*{c}/{fr}*{t}");
                }
                return string.Join("+", parts);
            },
            Value = (r, v) => !Scheduled(r) ? double.NaN
                : (a.LoanPikRate > 0 ? v(r, performing) * Term("pik") / frequency : 0) + (toggle ? v(r, performing) * v(r, rate) / frequency * Term("toggle") : 0),
            Application = r => Scheduled(r) ? details[r].PikAccrual : null,
        });
        int survival = -1, commitmentFee = -1;
        // Survival is modelled only when defaults are, so without defaults the commitment fee is
        // not weighted.
        if (commitment)
        {
            // Survival compounds from full survival before the first period: with a 1% period
            // probability it is 0.99, then 0.9801, and so on. The commitment fee is weighted by it.
            if (defaults) survival = columns.Add(new()
            {
                Header = "Borrower survival to the payment", Format = ExplanationFormat.Percent, Plain = r => !Scheduled(r),
                Formula = (x, r) => W(x, r, probability) is not { } p ? null : r == 0 ? $"1-{p}" : W(x, r - 1, survival) is { } prior ? $"{prior}*(1-{p})" : null,
                Value = (r, v) => Scheduled(r) ? (r == 0 ? 1 : v(r - 1, survival)) * (1 - v(r, probability)) : double.NaN,
            });
            // Whether the availability term was added decides, once for every row, whether the fee
            // span is cut at that date.
            var available = terms.Has("availability");
            // With an availability end date the fee accrues only up to it, and the span is floored
            // at zero.
            commitmentFee = columns.Add(new()
            {
                Header = "Commitment fee", Unit = a.Currency, Plain = r => !Scheduled(r),
                Formula = (x, r) =>
                {
                    if (TermCell(x, "undrawn") is not { } undrawn || TermCell(x, "commitmentfee") is not { } feeRate
                        || W(x, r, date) is not { } d || W(x, r, start) is not { } s) return null;
                    // The fee end is the earlier of the payment date and the end of availability.
                    string? end = available ? (TermCell(x, "availability") is { } av ? $"MIN({d},{av})" : null) : d;
                    if (end == null) return null;
                    var years = available ? $"MAX(0,{end}-{s})/365.25" : $"({end}-{s})/365.25";
                    if (survival < 0) return $"{undrawn}*{feeRate}*{years}";
                    return W(x, r, survival) is { } sv ? $"{undrawn}*{feeRate}*{years}*{sv}" : null;
                },
                Value = (r, v) =>
                {
                    if (!Scheduled(r)) return double.NaN;
                    var end = available ? Math.Min(v(r, date), Term("availability")) : v(r, date);
                    // The computed value floors the span at zero in every case. For example,
                    // 500,000 undrawn at a 0.5% fee over 91 days gives 2,500 × 91 ÷ 365.25 ≈ 623
                    // before survival.
                    var years = Math.Max(0, end - v(r, start)) / 365.25;
                    return Term("undrawn") * Term("commitmentfee") * years * (survival < 0 ? 1 : v(r, survival));
                },
                Application = r => Scheduled(r) ? details[r].CommitmentFee : null,
            });
        }
        // Coupon received is interest less the servicing fee plus the commitment fee. The
        // commitment fee is income to the lender here, so it is added.
        var net = columns.Add(new()
        {
            Header = "Coupon received", Unit = a.Currency, Plain = r => !Scheduled(r),
            Formula = (x, r) =>
            {
                if (W(x, r, interest) is not { } cashflow) return null;
                // A fee column that exists but yields no cell makes the whole formula null rather
                // than leaving the fee out.
                if (fee >= 0) { if (W(x, r, fee) is not { } feeCell) return null; cashflow += "-" + feeCell; }
                if (commitmentFee >= 0) { if (W(x, r, commitmentFee) is not { } commitmentCell) return null; cashflow += "+" + commitmentCell; }
                return cashflow;
            },
            Value = (r, v) => Scheduled(r) ? v(r, interest) - (fee >= 0 ? v(r, fee) : 0) + (commitmentFee >= 0 ? v(r, commitmentFee) : 0) : double.NaN,
            Application = r => Scheduled(r) ? details[r].CouponCashflow : null,
        });
        var balance = performing;
        // Interest paid in kind is added to the balance before principal, so the amortisation and
        // prepayment bases include it.
        if (kind >= 0) balance = columns.Add(new()
        {
            Header = "Balance before principal", Unit = a.Currency, Plain = r => !Scheduled(r),
            Formula = (x, r) => W(x, r, performing) is { } p && W(x, r, kind) is { } k ? p + "+" + k : null,
            Value = (r, v) => Scheduled(r) ? v(r, performing) + v(r, kind) : double.NaN,
        });
        // The annuity's principal part: the level payment over the payments left less the
        // period's interest, kept between 0 and the balance; a zero rate splits the balance evenly.
        string? AnnuityFormula(LiveCells x, int r, string b)
        {
            // The payments left are rebuilt from the months column, so the formula follows the
            // same count as AnnuityValue.
            if (W(x, r, rate) is not { } nominal || TermCell(x, "frequency") is not { } fr || W(x, r, months) is not { } remaining) return null;
            var period = nominal + "/" + fr;
            var n = $"({remaining}/{stride}+1)";
            // This is the level-payment formula less the period's interest, clipped to between 0
            // and the balance, with an even split when the rate is zero.
            return $"IF({nominal}=0,{b}/{n},MIN({b},MAX(0,{b}*{period}/(1-(1+{period})^(-{n}))-{b}*{period})))";
        }
        // For example, a balance of 1,000,000 at 8% paid quarterly with 6 months left gives i =
        // 0.02 and 3 periods. The level payment is 20,000 ÷ (1 − 1.02^−3) ≈ 346,750, so the
        // principal is ≈ 326,750.
        double AnnuityValue(double b, double c, double k)
        {
            // The term counts the period in progress: with 24 months remaining and a stride of 3,
            // 24/3 + 1 = 9 periods.
            double ratePerPeriod = c / frequency, periods = k / stride + 1;
            if (Math.Abs(ratePerPeriod) <= 1e-12) return b / periods;
            // Flooring the base at WorkTolerance keeps Math.Pow's base positive when a rate below
            // −100% a period is given.
            double denominator = 1 - Math.Pow(Math.Max(WorkTolerance, 1 + ratePerPeriod), -periods);
            // If the denominator comes out near zero, the balance is split evenly, as it is for a
            // zero rate.
            return Math.Abs(denominator) <= 1e-12 ? b / periods : Math.Clamp(b * ratePerPeriod / denominator - b * ratePerPeriod, 0, b);
        }
        // The scheduled principal depends on the repayment type chosen above, and every type
        // repays the whole balance on the final row.
        var scheduled = columns.Add(new()
        {
            // A bullet loan schedules principal only at maturity.
            Header = "Scheduled principal", Unit = a.Currency, Plain = r => !Scheduled(r) || (bullet && !Final(r)),
            Formula = (x, r) =>
            {
                if (W(x, r, balance) is not { } b) return null;
                // At maturity the whole balance is repaid, whatever the schedule type.
                if (Final(r)) return b;
                // Straight-line divides the balance by the payments left: 900,000 with 6 months
                // left at a stride of 3 gives 900,000 ÷ 3 = 300,000.
                if (straight) return W(x, r, months) is { } left ? $"{b}/({left}/{stride}+1)" : null;
                if (contractual)
                    return TermCell(x, "notional") is { } no && TermCell(x, "amortisation") is { } am && TermCell(x, "frequency") is { } fr
                        ? $"MIN({b},{no}*MAX(0,{am})/{fr})" : null;
                var annuity = AnnuityFormula(x, r, b);
                if (annuity == null || !interestOnly) return annuity;
                // The interest-only test is in months: the payment number times the stride
                // against the interest-only period.
                return W(x, r, number) is { } paymentNumber && TermCell(x, "io") is { } io ? $"IF({paymentNumber}*{stride}<={io},0,{annuity})" : null;
            },
            Value = (r, v) =>
            {
                if (!Scheduled(r)) return double.NaN;
                var b = v(r, balance);
                // The final test comes before the bullet test, so a bullet loan repays its whole
                // balance on the last scheduled row.
                if (Final(r)) return b;
                if (bullet) return 0;
                if (straight) return b / (v(r, months) / stride + 1);
                if (contractual) return Math.Min(b, Term("notional") * Math.Max(0, Term("amortisation")) / frequency);
                // With a 12-month interest-only period and quarterly payments, payments 1 to 4 (3
                // to 12 months) repay no principal and the annuity starts at payment 5.
                if (interestOnly && (r + 1) * stride <= Term("io")) return 0;
                return AnnuityValue(b, v(r, rate), v(r, months));
            },
            Application = r => Scheduled(r) ? details[r].ScheduledAmortisation : null,
        });
        int cpr = -1, prepayment = -1, penaltyRate = -1, penaltyAmount = -1;
        // The prepayment columns are added only when an annual prepayment rate is given, and their
        // indices stay -1 otherwise, which later columns test.
        if (prepay)
        {
            // The PSA ramp grows the rate in a straight line with the loan's age, seasoning plus
            // the months elapsed, and caps it at the input rate from 30 months on; the rate is held
            // just below 1 so that prepayment never takes the whole balance in one step.
            cpr = columns.Add(new()
            {
                Header = "Annual prepayment rate", Format = ExplanationFormat.Percent, Plain = r => !Scheduled(r),
                Formula = (x, r) => TermCell(x, "cpr") is not { } c ? null
                    : !psa ? $"MIN(0.999999,MAX(0,{c}))"
                    : TermCell(x, "seasoning") is { } s && W(x, r, time) is { } t ? $"MIN(0.999999,MAX(0,{c}*MIN(1,MAX(0,({s}+MAX(0,{t})*12)/30))))" : null,
                Value = (r, v) => Scheduled(r) ? Math.Min(0.999999, Math.Max(0, Term("cpr") * (psa ? Math.Clamp((Term("seasoning") + Math.Max(0, v(r, time)) * 12) / 30, 0, 1) : 1))) : double.NaN,
            });
            // Whether a protection date was added decides, for every row, whether prepayments
            // before it are zeroed.
            var protectedUntil = terms.Has("protection");
            // Prepayment applies to the balance left after scheduled principal. There is none at
            // maturity, nor before the end of the call protection.
            prepayment = columns.Add(new()
            {
                Header = "Prepayment", Unit = a.Currency, Plain = r => !Scheduled(r) || Final(r),
                Formula = (x, r) =>
                {
                    if (W(x, r, balance) is not { } b || W(x, r, scheduled) is not { } s || W(x, r, cpr) is not { } c || TermCell(x, "frequency") is not { } fr) return null;
                    // The annual rate becomes a per-period rate the same way as the default
                    // probability: 10% a year paid quarterly gives 1 − 0.9^(1/4) ≈ 2.6%.
                    var amount = $"({b}-{s})*(1-(1-{c})^(1/{fr}))";
                    if (!protectedUntil) return amount;
                    return W(x, r, date) is { } d && TermCell(x, "protection") is { } protection ? $"IF({d}<{protection},0,{amount})" : null;
                },
                Value = (r, v) =>
                {
                    // The final scheduled row gets 0 because its scheduled principal already takes
                    // the whole balance. Rows past the schedule get NaN, like the other
                    // scheduled-only columns.
                    if (!Scheduled(r) || Final(r)) return Scheduled(r) ? 0 : double.NaN;
                    if (protectedUntil && v(r, date) < Term("protection")) return 0;
                    var left = Math.Max(0, v(r, balance) - v(r, scheduled));
                    // For example, 800,000 left after scheduled principal at 10% a year,
                    // quarterly, prepays about 20,800 in the period.
                    return Math.Min(left, left * PrepaymentModel.AnnualProbabilityToPeriod(v(r, cpr), frequency));
                },
                Application = r => Scheduled(r) ? details[r].Prepayment : null,
            });
            if (penaltyApplies)
            {
                // A penalty schedule with several bands gets a rate column per row (inputs). A
                // single band that never ends uses the flat rate from the terms.
                if (!flatPenalty) penaltyRate = columns.Add(new()
                {
                    Header = "Prepayment penalty rate", Format = ExplanationFormat.Percent, Plain = r => !Scheduled(r),
                    Application = r => Scheduled(r) ? LoanPrepaymentPenalties.RateAt(a.LoanPrepaymentPenalty, details[r].TimeYears) : null,
                });
                // The penalty amount is the prepayment times either the single flat rate or that
                // row's banded rate.
                penaltyAmount = columns.Add(new()
                {
                    Header = "Prepayment penalty", Unit = a.Currency, Plain = r => !Scheduled(r),
                    Formula = (x, r) => W(x, r, prepayment) is { } p && (flatPenalty ? TermCell(x, "penalty") : W(x, r, penaltyRate)) is { } penalty ? $"{p}*{penalty}" : null,
                    Value = (r, v) => Scheduled(r) ? v(r, prepayment) * (flatPenalty ? Term("penalty") : v(r, penaltyRate)) : double.NaN,
                    Application = r => Scheduled(r) ? details[r].PrepaymentPenalty : null,
                });
            }
        }
        // The closing balance is floored at zero, so a large prepayment can never leave a
        // negative balance for the next row to open with.
        closing = columns.Add(new()
        {
            Header = "Balance at the end", Unit = a.Currency,
            Formula = (x, r) =>
            {
                // Scheduled is judged from the detail rows' opening principal, not from the
                // worksheet's own balances. Rows the engine shows as run off therefore close at
                // zero here, whatever the computed balance was.
                if (!Scheduled(r)) return "0";
                if (W(x, r, balance) is not { } b || W(x, r, scheduled) is not { } s) return null;
                // When prepayment isn't modelled, only the scheduled principal comes off the
                // balance.
                if (prepayment < 0) return $"MAX(0,{b}-{s})";
                return W(x, r, prepayment) is { } p ? $"MAX(0,{b}-{s}-{p})" : null;
            },
            Value = (r, v) => !Scheduled(r) ? 0 : Math.Max(0, v(r, balance) - v(r, scheduled) - (prepayment >= 0 ? v(r, prepayment) : 0)),
            Application = r => details[r].ClosingPrincipal,
        });
        // Both recovery columns exist only when defaults and a positive recovery rate are both
        // modelled.
        int expected = -1, received = -1;
        if (recovery)
        {
            // The expected recovery is the row's defaults times the recovery rate. The engine's
            // matching figure is its defaults less its unrecovered loss.
            expected = columns.Add(new()
            {
                Header = "Expected recovery on the defaults", Unit = a.Currency, Plain = r => !Scheduled(r),
                Formula = (x, r) => W(x, r, defaulted) is { } d && TermCell(x, "rr") is { } rr ? $"{d}*{rr}" : null,
                Value = (r, v) => Scheduled(r) ? v(r, defaulted) * Term("rr") : double.NaN,
                Application = r => Scheduled(r) ? details[r].DefaultPrincipal - details[r].UnrecoveredLoss : null,
            });
            // A recovery is received ROUNDUP(lag × payments a year ÷ 12) payments after the default.
            received = columns.Add(new()
            {
                Header = "Recovery received", Unit = a.Currency,
                Formula = (x, r) => W(x, r, number) is { } paymentNumber && TermCell(x, "lag") is { } lag && TermCell(x, "frequency") is { } fr && x.Column(WorkTable, expected) is { } expectedColumn
                    ? $"IF({paymentNumber}>ROUNDUP({lag}*{fr}/12,0),INDEX({expectedColumn},{paymentNumber}-ROUNDUP({lag}*{fr}/12,0)),0)" : null,
                Value = (r, v) =>
                {
                    // The small subtraction keeps floating-point noise from pushing a whole number
                    // of periods up to the next one.
                    var lagPeriods = (int)Math.Ceiling(Term("lag") * frequency / 12 - 1e-12);
                    // With a 6-month lag and quarterly payments the lag is ROUNDUP(6 × 4 ÷ 12) =
                    // 2, so row 5 receives row 3's expected recovery. A zero lag receives the same
                    // row's recovery.
                    var source = r - lagPeriods;
                    // Recoveries can only come from scheduled rows. A source before the first row,
                    // or at or after the term, gives zero. The post-maturity rows exist to receive
                    // recoveries from the last periods.
                    return source < 0 || source >= term ? 0 : v(source, expected);
                },
                Application = r => details[r].RecoveryCashflow,
            });
        }
        // Principal received sums the scheduled principal, the prepayment and the penalty, and
        // adds recoveries on every row, so the penalty is counted as principal here.
        var principal = columns.Add(new()
        {
            Header = "Principal received", Unit = a.Currency,
            Formula = (x, r) =>
            {
                // Scheduled, prepaid and penalty amounts count only on scheduled rows; received
                // recoveries on every row.
                var shown = new List<int>();
                // Only columns that were added are included, so the formula never refers to a -1
                // index.
                if (Scheduled(r))
                {
                    shown.Add(scheduled);
                    if (prepayment >= 0) shown.Add(prepayment);
                    if (penaltyAmount >= 0) shown.Add(penaltyAmount);
                }
                if (received >= 0) shown.Add(received);
                // A row with nothing to show, such as a post-maturity row with no recovery column,
                // gets a literal zero.
                if (shown.Count == 0) return "0";
                var parts = shown.Select(c => W(x, r, c)).ToList();
                // One missing cell makes the whole formula null, not a partial sum.
                return parts.Any(c => c == null) ? null : string.Join("+", parts);
            },
            Value = (r, v) => (Scheduled(r) ? v(r, scheduled) + (prepayment >= 0 ? v(r, prepayment) : 0) + (penaltyAmount >= 0 ? v(r, penaltyAmount) : 0) : 0)
                + (received >= 0 ? v(r, received) : 0),
            Application = r => details[r].PrincipalCashflow,
        });
        // Post-maturity rows have no coupon, so their payment is the principal received alone.
        var payment = columns.Add(new()
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (x, r) => W(x, r, principal) is not { } p ? null : !Scheduled(r) ? p : W(x, r, net) is { } n ? n + "+" + p : null,
            Value = (r, v) => (Scheduled(r) ? v(r, net) : 0) + v(r, principal),
            Application = r => details[r].TotalCashflow,
        });
        // The explanation text is built to match the columns actually added. Each optional clause
        // uses the same flags as the column it describes.
        var payments = new List<string> { $"Payment dates run back from the maturity date {stride} months at a time{(count > term ? "; the rows after maturity receive the recovery on defaults of the last periods" : "")}." };
        payments.Add("Each period starts with the balance left at the end of the one before.");
        if (defaults) payments.Add("Expected defaults = balance × the period default probability, 1 − (1 − annual rate)^(1 ÷ payments a year); interest and fees accrue on the performing balance that is left.");
        payments.Add(a.IsFloating ? "Coupon rate = index + margin (the forward rate of the market swap curve over the period, or the fixing already known)" : "Coupon rate = the fixed coupon");
        // The floor and cap clause is appended to the coupon-rate sentence just added, so it must
        // follow it.
        payments[^1] += (a.CouponRampUp != 0 ? " plus the step-up × (time − 1 year)" : "") + ((a.LoanRateFloor is not null || a.LoanRateCap is not null) ? ", within the floor and cap (valued with the rate volatility, an input, when one is given)" : "") + ".";
        payments.Add($"Interest = performing balance × coupon rate ÷ payments a year{(toggle ? ", less the share paid in kind" : "")}{(servicing ? "; servicing fee = performing balance × fee ÷ payments a year" : "")}{(commitment ? $"; commitment fee = undrawn × fee × the years of the period in the availability period{(defaults ? " × the borrower's survival" : "")}" : "")}; coupon received = interest{(servicing ? " − servicing fee" : "")}{(commitment ? " + commitment fee" : "")}.");
        payments.Add(bullet ? "The balance is repaid at maturity." : straight ? "Scheduled principal = balance ÷ the payments left, and all that is left at maturity." : contractual ? "Scheduled principal = MIN(balance, notional × amortisation ÷ payments a year), and all that is left at maturity." : $"{(interestOnly ? "No principal in the interest-only period; then the " : "The ")}annuity principal: balance × i ÷ (1 − (1 + i)^−payments left) − balance × i, with i = coupon rate ÷ payments a year; all that is left at maturity.");
        if (prepay) payments.Add($"{(psa ? "The prepayment rate rises in a straight line with the loan's age to the plateau at 30 months (PSA). " : "")}Prepayment = (balance − scheduled principal) × (1 − (1 − annual rate)^(1 ÷ payments a year)), none at maturity{(terms.Has("protection") ? " or before the end of the call protection" : "")}{(penaltyApplies ? $"; penalty = prepayment × the penalty rate{(flatPenalty ? "" : " of the payment's time (inputs)")}" : "")}.");
        if (recovery) payments.Add($"Recovery = expected defaults × recovery rate, received ROUNDUP(lag × payments a year ÷ 12) payments later.");
        payments.Add($"Principal received = scheduled principal{(prepay ? " + prepayment" : "")}{(penaltyApplies ? " + penalty" : "")}{(recovery ? " + recovery received" : "")}; payment = coupon received + principal received. A coupon the seller keeps in its ex-coupon period (0) is an input.");
        // Finish receives the terms, the columns, the detail rows and the map, together with the
        // time and payment column indices and the headings and note text for the table.
        return Finish(terms, columns, details, map, time, payment, "Contract terms", TermsNote, "Cash flows from the contract terms — interest, fees, principal, prepayments and recoveries", string.Join(" ", payments), "the payments of the cash-flow workings above (loan terms)");
    }

    /// <summary>
    /// Lists the names of public instance properties that can be read and written, take no index
    /// and carry no JsonIgnore attribute. Only string, bool, int, double, DateTime and enum
    /// properties are kept, nullable or not. The three note fields are dropped. A null predicate
    /// keeps every remaining name, and the names come in the order reflection returns them.
    /// </summary>
    static IEnumerable<string> ScalarFields(object input, Func<string, bool> predicate = null) => input.GetType()
        .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
            && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
        .Where(p => { var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType; return t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(double) || t == typeof(DateTime) || t.IsEnum; })
        .Where(p => p.Name is not ("Notes" or "Note" or "ModellingNotes") && (predicate?.Invoke(p.Name) ?? true))
        .Select(p => p.Name);
}
