using System.Collections.Concurrent;
using System.Reflection;
using MimeNo.Engine;
using MimeNo.Models;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable {
    CashflowWorkings LoanWorkings(AssetInput a, List<AssetCashflowDetail> details, int[] map, (double, double)[] swap, bool swapOnSheet)
    {
        var valuationDate = Run.ValuationDate.Date;
        // The frequency is held to 1..12 and must divide 12, so that each period is a whole number
        // of months. For example, 4 gives a stride of 3 and 5 returns null.
        var frequency = Math.Clamp(a.CouponFrequency, 1, 12);
        if (12 % frequency != 0) return null;
        var stride = 12 / frequency;
        var schedule = CouponSchedule.ForDatedAsset(a, valuationDate, frequency);
        // An empty schedule, or a period that does not end after it starts, cannot be laid out, so
        // no workings are produced.
        if (schedule.Count == 0 || schedule.Any(p => p.EndDate <= p.StartDate)) return null;
        var term = schedule.Count;
        var count = details.Count;
        // There must be at least one detail row per scheduled payment. Extra rows after maturity
        // carry late recoveries.
        if (count < term) return null;
        var maturityDate = schedule[^1].EndDate.Value.Date;
        var namedMaturity = a.MaturityDate is { } named && named.Date > valuationDate;
        // A named maturity in the future decides the month-end rule from the schedule. Otherwise
        // the rule applies only when the flag is set and maturity falls on a month end.
        var eom = namedMaturity ? CouponSchedule.UsesEndOfMonthRule(a, maturityDate) : a.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturityDate);
        var defaults = a.LoanAnnualDefaultRate > 0;
        var recovery = defaults && a.LoanRecoveryRate > 0;
        var servicing = a.LoanServicingFeeRate > 0;
        var toggle = a.LoanPikToggleShare > 0;
        var pik = a.LoanPikRate > 0 || toggle;
        var commitment = a.LoanUndrawnCommitment > 0 && a.LoanCommitmentFeeRate != 0;
        var prepay = a.AnnualPrepayment > 0;
        var psa = PrepaymentModel.IsPsaRamp(a.PrepaymentRamp);
        LoanPrepaymentPenalties.TryParse(a.LoanPrepaymentPenalty, out var penalties);
        var penaltyApplies = prepay && penalties.Any(p => p.Share > 0);
        // A penalty is flat only when there is a single band that runs to infinity.
        var flatPenalty = penaltyApplies && penalties.Count == 1 && double.IsPositiveInfinity(penalties[0].Until);
        string mode = (a.LoanRepaymentType ?? "Bullet").Trim();
        bool Mode(string m) => string.Equals(mode, m, StringComparison.OrdinalIgnoreCase);
        // An empty or missing repayment type is treated as Bullet. Any mode not named here falls
        // through to the annuity wording.
        var bullet = Mode("Bullet") || mode.Length == 0;
        var straight = Mode("Straight-line");
        var contractual = Mode("Contractual annual amortisation");
        var interestOnly = Mode("Interest-only then mortgage-style");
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
            if (FloatingRateProjection.KnownFixing(a) is { } fixing) terms.Rate("fixing", "Index fixed for the period in progress", fixing);
        }
        else terms.Rate("coupon", "Coupon rate (a year)", a.CouponRate);
        if (a.CouponRampUp != 0) terms.Rate("rampup", "Coupon step-up a year after the first", a.CouponRampUp);
        if (a.LoanRateFloor is { } floor) terms.Rate("floor", "Coupon floor", floor);
        if (a.LoanRateCap is { } cap) terms.Rate("cap", "Coupon cap", cap);
        if (defaults) terms.Rate("pd", "Annual default rate", a.LoanAnnualDefaultRate);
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
            if (flatPenalty) terms.Rate("penalty", "Prepayment penalty (share of the amount prepaid)", penalties[0].Share);
        }
        // These flags record whether the terms list holds the dates that the formulas reference.
        // When a date is absent, the Application values become null.
        var mat = terms.Has("maturity");
        var val = terms.Has("valuation");
        var columns = new WorkColumns();
        var number = columns.Add(new() { Header = "Payment", Format = ExplanationFormat.Number, Plain = _ => true, Value = (i, _) => i });
        var months = -1;
        // Months is declared first and assigned apart from its declaration, so that lambdas added
        // later can refer to it.
        months = columns.Add(new()
        {
            Header = "Months before maturity",
            Format = ExplanationFormat.Number,
            Backward = true,
            Plain = _ => true,
            Formula = (_, r) => RangeFormula(r, "ROUND((DATE(YEAR({1}), MONTH({1}), DAY({1})) - DATE(YEAR({0}), MONTH({0}), DAY({0}))) / 30.4375, 0)", valuation: "{0}", maturity: "{1}", months: ""),
            Value = (i, _) => Math.Floor((term - i) * 12d / frequency + .5),
            Application = _ => mat && val ? YearFraction(maturityDate, valuationDate) * 12 : null
        });
        var date = columns.Add(new()
        {
            Header = "Payment date",
            Format = ExplanationFormat.Text,
            Date = true,
            Formula = (_, r) => RangeFormula(r, "IF(ROUND({0}, 0) = {1}, {2}, EDATE({0}, ROUND(({1} + {3}) / {5}, 0) * {4}))", months: "{0}", term: "{1}", maturity: "{2}", mod: "{3}", stride: "{4}", f: "{5}"),
            Value = (i, _) => PaymentDate(i).ToOADate(),
            Application = _ => mat ? maturityDate.ToOADate() : null
        });
        var start = columns.Add(new()
        {
            Header = "Accrual start",
            Format = ExplanationFormat.Text,
            Date = true,
            Plain = _ => true,
            Formula = (_, r) => RangeFormula(r, $"MIN(EDATE({{0}}, ROUND(({{1}} + {{2}}) / {{3}}, 0) * {{4}} - {{3}} - {{2}} - {{14}}), MAX({{0}}, EDATE({{0}}, ROUND(ROUND(({{1}} + {{2}}) / {{3}}, 0) * {{4}} - {{3}} + {{2}}, 0){{15}})))", valuation: "{0}", months: "{1}", mod: "{2}", f: "{3}", stride: "{4}", date: "{11}", term: "{5}", maturity: "{6}", then: " - 1", index: "{12}", forward: ""),
            Value = (i, _) => Start(i).ToOADate(),
            Application = _ => val ? valuationDate.ToOADate() : null
        });
        var time = columns.Add(new()
        {
            Header = "Time (years)",
            Format = ExplanationFormat.Text,
            Formula = (_, r) => RangeFormula(r, "ROUND((YEAR({1}) - YEAR({0})) * 365 + (DAYS({1}, {0}) - {2} * (DAY({1}) - DAY({0}))) / 365 / 100, 4)", valuation: "{0}", date: "{1}", sign: "{2}"),
            Value = (i, _) => Time(i),
            Application = _ => val ? 0 : null
        });
        var startTime = columns.Add(new()
        {
            Header = "Accrual start (years)",
            Format = ExplanationFormat.Text,
            Plain = _ => true,
            Formula = (_, r) => RangeFormula(r, "ROUND((YEAR({0}) - YEAR({1})) * 365 + (DAYS({0}, {1}) - {2} * (DAY({0}) - DAY({1}))) / 365 / 100{3}, 4)", date: "{0}", valuation: "{1}", sign: "{2}", then: ""),
            Value = (i, _) => Years(Start(i), valuationDate),
            Application = _ => val ? YearFraction(valuationDate, valuationDate) : null
        });
        int closing = -1;
        // The first payment opens on Run.CurrentNotional and every later row opens on the row
        // before's closing balance. Closing is assigned further down, so the lambda reads it at
        // evaluation time, after it has been set.
        var opening = columns.Add(new() { Header = "Balance at the start", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "IF(ROUND({0}, 0) = ROUND({1} - {2} / {3}, 0), {4}, {5})", months: "{0}", term: "{1}", stride: "{2}", f: "{3}", maturity: "{4}", then: "{5}"), Value = (i, r) => i == 1 ? Run.CurrentNotional : r(i - 1, closing), Application = _ => Run.CurrentNotional });
        int probability = -1, defaulted = -1, performing = opening;
        if (defaults)
        {
            // The annual default rate is converted to a per-period probability. For example, 4% a
            // year paid quarterly gives 1 − 0.96^(1/4) ≈ 1.015% a period. The probability is the
            // same for every row.
            probability = columns.Add(new() { Header = "Default probability in the period", Format = ExplanationFormat.Percent, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "1 - POWER(1 - {0}, 1 / {1})", pd: "{0}", f: "{1}"), Value = (_, _) => DefaultProbability(1) });
            defaulted = columns.Add(new() { Header = "Expected defaults", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0} * {1}", balance: "{0}", probability: "{1}"), Value = (i, r) => r(i, opening) * r(i, probability), Application = _ => 0 });
            // Interest, fees and PIK accrue on this performing balance when defaults are modelled,
            // and on the opening balance when they are not.
            performing = columns.Add(new() { Header = "Performing balance", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0} - {1}", start: "{0}", defaults: "{1}"), Value = (i, r) => r(i, opening) - r(i, defaulted) });
        }
        int index = -1;
        if (a.IsFloating)
        {
            // The market swap curve feeds the index columns only when the swaps are placed on the
            // sheet and the asset projects on that curve.
            index = FloatingIndexColumns(columns, terms, a, details, time, startTime, swap, swapOnSheet && FloatingRateProjection.NormalizeProjectionCurve(a.FloatingProjectionCurve) == "Market swap", i => true);
        }
        var rate = columns.Add(new()
        {
            Header = "Coupon rate",
            Format = ExplanationFormat.Percent,
            Plain = _ => true,
            Formula = (_, r) => RangeFormula(r, $"{{0}} + {{1}}{(a.CouponRampUp != 0 ? $" + {{2}} * MAX(0, {{3}})" : "")}", index: "{0}", margin: "{1}", step: "{2}", time: "{3}"),
            Value = (i, r) => CouponRate(i, r),
            Application = _ => { if (a.IsFloating) return FloatingRateProjection.KnownFixing(a); if (a.LoanRateFloor is not { } floor) return a.LoanRateCap is not { } cap ? a.CouponRate : Math.Min(a.CouponRate, cap); return a.LoanRateCap is not { } cap2 ? Math.Max(a.CouponRate, floor) : Math.Clamp(a.CouponRate, floor, cap2); }
        });
        // Under a PIK toggle, only the cash share of the coupon is paid here. For example, 8% on
        // 1,000,000 quarterly with a 25% toggle gives 20,000 × 0.75 = 15,000 in cash.
        var interest = columns.Add(new() { Header = toggle ? "Interest paid in cash" : "Interest", Unit = a.Currency, Plain = _ => true, Formula = (i, r) => Interest(i, r, cash: toggle), Value = (i, r) => PerformingBalance(i, r) * CouponRate(i, r) / frequency * (toggle ? 1 - a.LoanPikToggleShare : 1) });
        int fee = -1;
        if (servicing) fee = columns.Add(new() { Header = "Servicing fee", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0} * {1}", balance: "{0}", rate: "{1}"), Value = (i, r) => PerformingBalance(i, r) * a.LoanServicingFeeRate / frequency, Application = _ => 0 });
        int kind = -1;
        // PIK combines the fixed PIK rate with the toggled share of the coupon, and the amount is
        // added to the balance before principal is taken.
        if (pik) kind = columns.Add(new() { Header = "Interest paid in kind (added to the balance)", Unit = a.Currency, Plain = _ => true, Formula = (i, r) => Interest(i, r, cash: false, start: true), Value = (i, r) => PerformingBalance(i, r) * ((a.LoanPikRate > 0 ? a.LoanPikRate : 0) + (toggle ? CouponRate(i, r) * a.LoanPikToggleShare : 0)) / frequency, Application = _ => 0 });
        int survival = -1, commitmentFee = -1;
        if (commitment)
        {
            // Survival compounds from 1 at the first payment. With a 1% period probability it is
            // 0.99, then 0.9801, and so on. The commitment fee is weighted by it.
            if (defaults) survival = columns.Add(new() { Header = "Borrower survival to the payment", Format = ExplanationFormat.Percent, Plain = _ => true, Formula = (i, r) => RangeFormula(r, "{0} * (1 - {1})", prior: "{0}", probability: "{1}"), Value = (i, r) => (i == 1 ? 1 : r(i - 1, survival)) * (1 - r(i, probability)) });
            var available = terms.Has("availability");
            // When an availability end date is given, the fee is kept only for periods whose
            // months fall inside the availability window.
            commitmentFee = columns.Add(new() { Header = "Commitment fee", Unit = a.Currency, Plain = _ => true, Formula = (i, r) => RangeFormula(r, $"{{0}} * {{1}} * {{2}}{(available ? $" * (DATE(YEAR(ROUND(({{3}} + {{4}} - {{5}}) / {{6}}, 0) * {{7}} + {{5}} - {{7}} - {{4}}), MONTH(ROUND(({{3}} + {{4}} - {{5}}) / {{6}}, 0) * {{7}} + {{5}} - {{7}} - {{4}}) + 1, 1) >= {{8}} - {{9}} + 1) - (MAX({{10}}, DATE(YEAR(ROUND(({{3}} + {{4}} - 1 - {{5}}) / {{6}}, 0) * {{7}} + {{5}} - {{7}} - {{4}}), MONTH(ROUND(({{3}} + {{4}} - 1 - {{5}}) / {{6}}, 0) * {{7}} + {{5}} - {{7}} - {{4}}), 1), {{4}}) >= {{8}} - {{9}} + 1)" : "")}{(defaults ? " * {11}" : "")}", undrawn: "{0}", rate: "{1}", stride: "{2}", months: "{3}", mod: "{4}", f: "{5}", date: "{6}", end: "{7}", index: "{8}", term: "{9}", start: "{10}", survival: "{11}"), Value = (i, r) => Commitment(i, r), Application = _ => 0 });
        }
        // The coupon received is interest, less the servicing fee, plus the commitment fee. Each
        // term appears only if its column was created.
        var net = columns.Add(new() { Header = "Coupon received", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0}{1}{2}{3}", earned: "{0}", service: " - {1}", fee: " + {2}", period: "{3}"), Value = (i, r) => r(i, interest) - (fee >= 0 ? r(i, fee) : 0) + (commitmentFee >= 0 ? r(i, commitmentFee) : 0), Application = _ => 0 });
        var balance = performing;
        if (kind >= 0) balance = columns.Add(new() { Header = "Balance before principal", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0} + {1}", end: "{0}", kind: "{1}"), Value = (i, r) => r(i, performing) + r(i, kind) });
        var scheduled = columns.Add(new() { Header = "Scheduled principal", Unit = a.Currency, Plain = _ => true, Formula = (i, r) => Scheduled(i, r), Value = (i, r) => ScheduledPrincipal(i, r(i, balance)), Application = _ => 0 });
        int cpr = -1, prepayment = -1, penaltyRate = -1, penaltyAmount = -1;
        if (prepay)
        {
            // The PSA ramp grows the rate in a straight line with loan age, which is seasoning
            // plus months elapsed, and caps it at the input rate from 30 months on. The result is
            // rounded to four decimals.
            cpr = columns.Add(new() { Header = "Annual prepayment rate", Format = ExplanationFormat.Percent, Plain = _ => true, Formula = (i, r) => psa ? RangeFormula(r, $"ROUND(MIN({{0}}, {{1}} / 30 * ({{2}} + ROUND({{3}} - {{4}} / {{5}} * IF(ROUND({{6}}, 0) = 1, 0, MOD({{7}}, {{5}})), 0))), 4)", cap: "{0}", ramp: "{1}", seasoning: "{2}", months: "{3}", start: "{4}", stride: "{5}", index: "{6}", modulo: "{7}") : RangeFormula(r, "{0}", rate: "{0}"), Value = (i, r) => AnnualPrepayment(i, r) });
            var protectedUntil = terms.Has("protection");
            // Prepayment applies to the balance left after scheduled principal. When call
            // protection is set, there is none at maturity and none before the protection ends.
            prepayment = columns.Add(new() { Header = "Prepayment", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, $"(({{0}} - {{1}}) * (1 - POWER(1 - {{2}}, 1 / {{3}}))){(protectedUntil ? $" * (ROUND({{4}}, 0) <> {{5}}) * ({{6}} <= {{7}})" : "")}", close: "{0}", scheduled: "{1}", cpr: "{2}", f: "{3}", index: "{4}", term: "{5}", protection: "{6}", valuation: "{7}"), Value = (i, r) => Prepayment(i, r), Application = _ => 0 });
            if (penaltyApplies)
            {
                // A penalty schedule with several bands gets a rate column per row. A single band
                // that never ends uses the flat rate from the terms.
                if (!flatPenalty) penaltyRate = columns.Add(new() { Header = "Prepayment penalty rate", Format = ExplanationFormat.Percent, Plain = _ => true, Application = _ => Penalty(0) });
                penaltyAmount = columns.Add(new() { Header = "Prepayment penalty", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => flatPenalty ? RangeFormula(r, $"{{0}} * {{1}}{(protectedUntil ? $" * (ROUND({{2}}, 0) <> {{3}}) * ({{4}} <= {{5}})" : "")}", prepayment: "{0}", rate: "{1}", index: "{2}", term: "{3}", protection: "{4}", valuation: "{5}") : RangeFormula(r, $"{{0}} * POWER({{1}}, 1 / {{2}}) * {{3}}{(protectedUntil ? $" * (ROUND({{4}}, 0) <> {{5}}) * ({{6}} <= {{7}})" : "")}", prepayment: "{0}", rate: "{1}", f: "{2}", index: "{3}", term: "{4}", protection: "{5}", valuation: "{6}"), Value = (i, r) => PenaltyAmount(i, r), Application = _ => 0 });
            }
        }
        // The closing balance is floored at zero, so rounding or a large prepayment can never
        // leave a negative balance for the next row to open with.
        closing = columns.Add(new() { Header = "Balance at the end", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, $"MAX(0, {{0}}{(kind >= 0 ? " - {17}" : "")}{(defaults ? " + {13}" : "")} - {{1}}{(prepay ? " - {12}" : "")}) * (1 + {{2}} * ({{3}} <= {{4}}))", maturity: "{0}", scheduled: "{1}", ex: "{2}", frequency: "{3}", valuation: "{4}", index: "{5}", stride: "{6}", mod: "{7}", f: "{8}", term: "{9}", closing: "{10}", opening: "{11}", prepayment: "{12}", recovery: "{13}", then: "{14}", payment: "{15}", coupon: "{16}", pik: "{17}"), Value = (i, r) => Closing(i, r), Application = _ => Run.LoanOutstanding });
        int expected = -1, received = -1;
        if (recovery)
        {
            expected = columns.Add(new() { Header = "Expected recovery on the defaults", Unit = a.Currency, Plain = _ => true, Formula = (_, r) => RangeFormula(r, "{0} * {1}", defaults: "{0}", rate: "{1}"), Value = (i, r) => r(i, defaulted) * a.LoanRecoveryRate, Application = _ => 0 });
            // Recovery is paid only once the period's end month is at least the recovery lag past
            // the period in which the default happened; otherwise the row gets 0.
            received = columns.Add(new() { Header = "Recovery received", Unit = a.Currency, Formula = (i, r) => RangeFormula(r, $"IF(ROUND({{0}} - {{1}} / {{2}} * INT(({{3}} + {{4}} - 1) / {{2}}), 0) <= ROUND(ROUND(({{3}} + {{4}} - 1 - {{5}}) / {{2}}, 0) * {{6}} + {{5}} - {{6}} - {{4}}, 0) - {{1}}, {{7}}, 0)", lag: "{0}", frequency: "{1}", stride: "{2}", months: "{3}", mod: "{4}", date: "{5}", recovery: "{6}", then: "{7}"), Value = (i, r) => Recovery(i, r), Application = _ => 0 });
        }
        var principal = columns.Add(new() { Header = "Principal received", Unit = a.Currency, Formula = (i, r) => RangeFormula(r, $"{{0}}{(prepay ? " + {1}" : "")}{(penaltyApplies ? " + {2}" : "")}{(recovery ? " + {3}" : "")}", scheduled: "{0}", prepayment: "{1}", penalty: "{2}", recovery: "{3}"), Value = (i, r) => Principal(i, r), Application = _ => 0 });
        var payment = columns.Add(new() { Header = "Payment", Unit = a.Currency, Formula = (_, r) => RangeFormula(r, "{0} + {1}", coupon: "{0}", principal: "{1}"), Value = (i, r) => r(i, net) + r(i, principal), Application = _ => 0 });
        // The explanation text is built to match the columns that were actually created, so it
        // changes with the same flags.
        var payments = new List<string> { $"Payment dates run back from the maturity date {stride} months at a time{(count > term ? "; the rows after maturity receive the recovery on defaults of the last periods" : "")}." };
        payments.Add("Each period starts with the balance left at the end of the one before.");
        if (defaults) payments.Add("Expected defaults = balance × the period default probability, 1 − (1 − annual rate)^(1 ÷ payments a year); interest and fees accrue on the performing balance that is left.");
        payments.Add(a.IsFloating ? "Coupon rate = index + margin (the forward rate of the market swap curve over the period, or the fixing already known)" : "Coupon rate = the fixed coupon");
        payments[^1] += (a.CouponRampUp != 0 ? " plus the step-up × (time − 1 year)" : "") + ((a.LoanRateFloor is not null || a.LoanRateCap is not null) ? ", within the floor and cap (valued with the rate volatility, an input, when one is given)" : "") + ".";
        payments.Add($"Interest = performing balance × coupon rate ÷ payments a year{(toggle ? ", less the share paid in kind" : "")}{(servicing ? "; servicing fee = performing balance × fee ÷ payments a year" : "")}{(commitment ? $"; commitment fee = undrawn × fee × the years of the period in the availability period{(defaults ? " × the borrower's survival" : "")}" : "")}; coupon received = interest{(servicing ? " − servicing fee" : "")}{(commitment ? " + commitment fee" : "")}.");
        payments.Add(bullet ? "The balance is repaid at maturity." : straight ? "Scheduled principal = balance ÷ the payments left, and all that is left at maturity." : contractual ? "Scheduled principal = MIN(balance, notional × amortisation ÷ payments a year), and all that is left at maturity." : $"{(interestOnly ? "No principal in the interest-only period; then the " : "The ")}annuity principal: balance × i ÷ (1 − (1 + i)^−payments left) − balance × i, with i = coupon rate ÷ payments a year; all that is left at maturity.");
        if (prepay) payments.Add($"{(psa ? "The prepayment rate rises in a straight line with the loan's age to the plateau at 30 months (PSA). " : "")}Prepayment = (balance − scheduled principal) × (1 − (1 − annual rate)^(1 ÷ payments a year)), none at maturity{(terms.Has("protection") ? " or before the end of the call protection" : "")}{(penaltyApplies ? $"; penalty = prepayment × the penalty rate{(flatPenalty ? "" : " of the payment's time (inputs)")}" : "")}.");
        if (recovery) payments.Add($"Recovery = expected defaults × recovery rate, received ROUNDUP(lag × payments a year ÷ 12) payments later.");
        payments.Add($"Principal received = scheduled principal{(prepay ? " + prepayment" : "")}{(penaltyApplies ? " + penalty" : "")}{(recovery ? " + recovery received" : "")}; payment = coupon received + principal received. A coupon the seller keeps in its ex-coupon period (0) is an input.");
        return Finish(terms, columns, details, map, time, payment, "Contract terms", TermsNote, "Cash flows from the contract terms — interest, fees, principal, prepayments and recoveries", string.Join(" ", payments), "the payments of the cash-flow workings above (loan terms)");
    }

    /// <summary>
    /// Lists the public read-write scalar properties, meaning string, bool, int, double, DateTime,
    /// enums and their nullable forms. It skips indexers, properties marked JsonIgnore and the note
    /// fields, and applies the optional name filter.
    /// </summary>
    static IEnumerable<string> ScalarFields(object input, Func<string, bool> predicate = null) => input.GetType()
        .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
            && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
        .Where(p => { var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType; return t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(double) || t == typeof(DateTime) || t.IsEnum; })
        .Where(p => p.Name is not ("Notes" or "Note" or "ModellingNotes") && (predicate?.Invoke(p.Name) ?? true))
        .Select(p => p.Name);
}
