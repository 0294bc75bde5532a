/*
 * Projects period-by-period cash flows for a loan asset. Equity-release loans are passed to
 * EquityReleaseMortgageEngine; all other loans walk the coupon schedule built by CouponSchedule.
 * In each scheduled period, expected defaults are taken out of the opening balance first. Coupon,
 * fees and payment in kind then accrue on the performing remainder, after which ScheduledPrincipal
 * amortisation and a rate-stressed prepayment reduce it, and the closing balance becomes the next
 * opening. Recoveries on defaults are queued and paid a fixed number of periods later, so the run
 * extends past the last scheduled date by that lag; Cashflows reduces the rows to time and total
 * pairs.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Multi-period cash flows for direct loans and mortgages, with expected defaults,
/// lagged recoveries, prepayments, fees and payment in kind.
/// </summary>
public static class DirectLoanMortgageEngine
{
    /// <summary>
    /// A recovery waiting to be paid. It is released in the first period whose number reaches
    /// DuePeriod. Every item is queued at period plus the same lag, so due periods rise in queue
    /// order and checking only the head of the queue is enough.
    /// </summary>
    private sealed record RecoveryItem(int DuePeriod, double Amount);

    public static bool IsDirectLoanMortgage(AssetInput asset)
        => asset.IsDirectLoanMortgage;

    public static List<AssetCashflowDetail> CashflowDetails(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        Func<double, double>? floatingRateAdjustment = null)
    {
        // A zero or negative notional returns an empty list before the equity-release dispatch, so
        // such loans never reach that engine either.
        if (asset.Notional <= 0.0)
        {
            return new List<AssetCashflowDetail>();
        }

        if (EquityReleaseMortgageEngine.IsEquityRelease(asset))
        {
            return EquityReleaseMortgageEngine.CashflowDetails(run, asset, curves, scenario, floatingRateAdjustment);
        }

        var valuationDate = run.ValuationDate.Date;
        // Frequency is clamped to 1 to 12 payments a year. Months per period use integer division,
        // so frequency 5 gives 2, and that value is used only to date the extra recovery periods.
        var frequency = Math.Clamp(asset.CouponFrequency, 1, 12);
        var monthsPerPeriod = Math.Max(1, 12 / frequency);
        var scheduledPeriods = CouponSchedule.ForDatedAsset(asset, valuationDate, frequency);
        if (scheduledPeriods.Count == 0)
        {
            return new List<AssetCashflowDetail>();
        }

        var scheduledCount = scheduledPeriods.Count;
        // The recovery lag is rounded up to whole periods, with negative lags treated as zero. For
        // example, 18 months at quarterly frequency is 18*4/12 = 6 periods, and 7 months quarterly
        // is 2.33, which becomes 3.
        var lagPeriods = Math.Max(0, (int)Math.Ceiling(Math.Max(0, asset.LoanRecoveryLagMonths) * frequency / 12.0));
        var totalPeriods = scheduledCount + lagPeriods;
        var pendingRecoveries = new Queue<RecoveryItem>();
        var details = new List<AssetCashflowDetail>(Math.Max(1, totalPeriods));
        var opening = Math.Max(0.0, asset.Notional);
        var excludesNextCoupon = CouponSchedule.IsNextCouponExcluded(asset, valuationDate);
        var volatilityTerms = VolatilityTermStructure.Parse(asset.RateOptionVolatility);
        // The last scheduled payment date, or the valuation date if it has none, anchors the dates
        // of the lag periods that follow the schedule.
        var maturityDate = CouponSchedule.PaymentDate(scheduledPeriods[^1], valuationDate) ?? valuationDate;
        var undrawnCommitment = Math.Max(0.0, asset.LoanUndrawnCommitment);
        // Years from valuation to the end of the availability period. With no end date this is
        // infinite, so the commitment fee covers each whole accrual period.
        var availabilityEnd = asset.LoanAvailabilityEndDate is { } availabilityDate
            ? CouponSchedule.YearsBetween(valuationDate, availabilityDate.Date)
            : double.PositiveInfinity;
        var callProtectionEnd = asset.LoanCallProtectionEndDate?.Date;
        // Running product of (1 - period default rate) over the scheduled periods. It scales the
        // commitment fee down as the expected performing book shrinks.
        var performingSurvival = 1.0;

        for (var period = 1; period <= totalPeriods; period++)
        {
            var isScheduled = period <= scheduledCount;
            var scheduled = isScheduled ? scheduledPeriods[period - 1] : null;
            var paymentDate = scheduled != null
                ? CouponSchedule.PaymentDate(scheduled, valuationDate) ?? valuationDate
                : maturityDate.AddMonths((period - scheduledCount) * monthsPerPeriod);
            // Lag periods have no schedule entry, so their time comes from the year fraction to
            // their payment date. The floor keeps every time strictly positive.
            var paymentYears = Math.Max(0.0027378507871321013, scheduled?.EndYears ?? CouponSchedule.YearsBetween(valuationDate, paymentDate));

            var recovery = 0.0;
            while (pendingRecoveries.Count > 0 && pendingRecoveries.Peek().DuePeriod <= period)
            {
                recovery += pendingRecoveries.Dequeue().Amount;
            }

            // Lag periods, and any period after the balance has run off, report zero principal and
            // pay only the recoveries released above. The opening balance is left unchanged.
            if (isScheduled is false || opening <= 1e-12)
            {
                details.Add(new AssetCashflowDetail
                {
                    Period = period,
                    PaymentDate = paymentDate,
                    TimeYears = paymentYears,
                    OpeningPrincipal = 0.0,
                    RecoveryCashflow = recovery,
                    PrincipalCashflow = recovery,
                    TotalCashflow = recovery,
                    ClosingPrincipal = 0.0,
                    CouponNote = recovery > 0.0 ? "Recovery on loans defaulted earlier" : string.Empty
                });
                continue;
            }

            // The scenario rate, plus any caller adjustment, is reported as MarketSwapRate. Its
            // difference from the base rate at the same time only stresses prepayments.
            var baseMarketSwapRate = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, paymentYears);
            var scenarioMarketSwapRate = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, paymentYears)
                                         + (floatingRateAdjustment?.Invoke(paymentYears) ?? 0.0);
            var rateShift = scenarioMarketSwapRate - baseMarketSwapRate;
            // The ramp-up grows linearly after the first year: a ramp of 0.005 at 3 years adds
            // 0.01 to the rate.
            var rampUp = asset.CouponRampUp * Math.Max(0.0, paymentYears - 1.0);
            var indexRate = 0.0;
            var usingFallbackIndex = false;
            if (asset.IsFloating)
            {
                (indexRate, usingFallbackIndex) = FloatingRateProjection.IndexRate(
                    curves, run.Regime, asset, scenario, scheduled!.StartYears, scheduled.EndYears,
                    floatingRateAdjustment);
            }
            var accrualRate = asset.IsFloating
                ? indexRate + asset.FloatingMargin + rampUp
                : asset.CouponRate + rampUp;
            // The floor is applied before the cap, and the result is floored at -0.99.
            var paymentCouponRate = ApplyCouponBounds(accrualRate, asset.LoanRateFloor, asset.LoanRateCap);
            var rateNote = string.Empty;

            // An embedded floor or cap is valued as an option on the index with normal (Bachelier)
            // volatility, so expected coupons are convex: raised by a floor and shaded by a cap.
            if (asset.IsFloating && usingFallbackIndex is false && volatilityTerms.IsEmpty is false
                && (asset.LoanRateFloor is not null || asset.LoanRateCap is not null))
            {
                // Options expire at accrual start, the time the index is taken for the period, and
                // the volatility is read there.
                var startYears = Math.Max(0.0, scheduled!.StartYears);
                var indexVolatility = volatilityTerms.At(startYears);
                var adjusted = accrualRate;
                if (asset.LoanRateFloor is { } embeddedFloor)
                {
                    adjusted += ValuationOptionFormulas.BachelierPut(accrualRate, embeddedFloor, indexVolatility, startYears);
                }

                if (asset.LoanRateCap is { } embeddedCap)
                {
                    adjusted -= ValuationOptionFormulas.BachelierCall(accrualRate, embeddedCap, indexVolatility, startYears);
                }

                // The expected rate is the unbounded rate plus the floor put less the cap call. It
                // replaces the hard-bounded rate in every later step, including amortisation.
                adjusted = Math.Max(-0.99, adjusted);
                rateNote = $"floor/cap valued with a normal volatility of {CouponSchedule.Percent(indexVolatility)}: "
                           + $"expected coupon rate {CouponSchedule.Percent(adjusted)} against "
                           + $"{CouponSchedule.Percent(paymentCouponRate)} on the forward rate alone";
                paymentCouponRate = adjusted;
            }

            // The annual default probability is capped just below 1 and converted to a per-period
            // probability by PrepaymentModel.
            var defaultRate = PrepaymentModel.AnnualProbabilityToPeriod(
                Math.Clamp(asset.LoanAnnualDefaultRate, 0.0, 0.999999),
                frequency);
            // Defaults occur at the start of the period. For example, an opening of 1,000,000 with
            // a period default rate of 0.5% gives 5,000 defaulted and 995,000 performing.
            var defaultPrincipal = Math.Min(opening, opening * defaultRate);
            var performingOpening = Math.Max(0.0, opening - defaultPrincipal);
            // This flag is true only in the first scheduled period when the next coupon is
            // excluded. Coupon, servicing and commitment fees are then zero, but the PIK rate
            // still accrues.
            var couponDue = excludesNextCoupon && scheduled.Number == 1;
            var couponAccrual = couponDue ? 0.0 : performingOpening * paymentCouponRate / frequency;
            var servicingFee = couponDue
                ? 0.0
                : performingOpening * Math.Max(0.0, asset.LoanServicingFeeRate) / frequency;
            var pikAccrual = performingOpening * Math.Max(0.0, asset.LoanPikRate) / frequency;
            // The toggle moves part of the cash coupon into PIK. A 10,000 coupon with a 0.4 share
            // pays 6,000 in cash and capitalises 4,000.
            var togglePik = couponAccrual * Math.Clamp(asset.LoanPikToggleShare, 0.0, 1.0);
            var cashCoupon = couponAccrual - togglePik;
            pikAccrual += togglePik;
            performingSurvival *= 1.0 - defaultRate;

            // The fee runs on the undrawn amount only for the part of the accrual period inside
            // the availability window. For a period from 0.5 to 1.0 years with availability ending
            // at 0.75, 0.25 years accrue, scaled by survival.
            var fundedAccrual = undrawnCommitment > 0.0 && asset.LoanCommitmentFeeRate != 0.0 && couponDue is false
                ? undrawnCommitment * asset.LoanCommitmentFeeRate
                    * Math.Min(Math.Max(0.0, Math.Min(scheduled.EndYears, availabilityEnd) - scheduled.StartYears), scheduled.AccrualYears)
                    * performingSurvival
                : 0.0;
            // The servicing fee is deducted from the coupon cash rather than from principal.
            var couponCashflow = cashCoupon - servicingFee + fundedAccrual;
            var principalBeforeAmortisation = performingOpening + pikAccrual;
            // The remaining-period count includes the current one, so the annuity in
            // ScheduledPrincipal repays the balance over the periods left.
            var remainingPeriods = Math.Max(1, scheduledCount - period + 1);
            var scheduledAmortisation = ScheduledPrincipal(
                asset, principalBeforeAmortisation, paymentCouponRate / frequency, remainingPeriods, period, scheduledCount, frequency);
            // The clamp stops amortisation from going negative or exceeding the balance including
            // PIK.
            scheduledAmortisation = Math.Clamp(scheduledAmortisation, 0.0, principalBeforeAmortisation);
            var balanceAfterScheduled = Math.Max(0.0, principalBeforeAmortisation - scheduledAmortisation);

            var annualCpr = PrepaymentModel.RampedAnnualCpr(asset, paymentYears);
            var stressedCpr = PrepaymentModel.StressedAnnualCpr(annualCpr, asset.PrepaymentRateSensitivity, rateShift);
            var prepaymentRate = PrepaymentModel.AnnualProbabilityToPeriod(stressedCpr, frequency);
            // There is no prepayment in the final scheduled period, because ScheduledPrincipal
            // already returns the whole balance there.
            var prepayment = period < scheduledCount
                ? Math.Min(balanceAfterScheduled, balanceAfterScheduled * prepaymentRate)
                : 0.0;
            // Payment dates before the end of call protection carry no prepayment and therefore no
            // penalty.
            if (callProtectionEnd is { } protectionEnd && paymentDate.Date < protectionEnd)
            {
                prepayment = 0.0;
            }

            var prepaymentPenalty = prepayment * LoanPrepaymentPenalties.RateAt(asset.LoanPrepaymentPenalty, paymentYears);
            var remainingBalance = Math.Max(0.0, balanceAfterScheduled - prepayment);
            // Recovery applies to the defaulted principal. It is paid in this period when there is
            // no lag; otherwise it is queued for period + lagPeriods.
            var recoveryGross = defaultPrincipal * Math.Clamp(asset.LoanRecoveryRate, 0.0, 1.0);
            if (recoveryGross > 0.0)
            {
                if (lagPeriods == 0)
                {
                    recovery += recoveryGross;
                }
                else
                {
                    pendingRecoveries.Enqueue(new RecoveryItem(period + lagPeriods, recoveryGross));
                }
            }

            // The principal cash flow includes the prepayment penalty and any recoveries released
            // this period, whether newly due or queued earlier.
            var principalCashflow = scheduledAmortisation + prepayment + prepaymentPenalty + recovery;
            var inputCulture = System.Globalization.CultureInfo.InvariantCulture;
            var defaultNote = defaultPrincipal > 1e-12
                ? $"interest on the performing balance {performingOpening.ToString("N2", inputCulture)} "
                  + $"after expected defaults of {defaultPrincipal.ToString("N2", inputCulture)}"
                : string.Empty;
            var loanNote = CouponSchedule.Join(
                togglePik > 1e-12 ? $"{togglePik.ToString("N2", inputCulture)} of the coupon paid in kind (PIK toggle)" : string.Empty,
                fundedAccrual > 1e-12 ? $"commitment fee {fundedAccrual.ToString("N2", inputCulture)} on the undrawn {undrawnCommitment.ToString("N2", inputCulture)}" : string.Empty,
                prepaymentPenalty > 1e-12 ? $"prepayment penalty {prepaymentPenalty.ToString("N2", inputCulture)}" : string.Empty);
            var couponNote = CouponSchedule.Join(
                CouponSchedule.Note(scheduled, asset.IsFloating, indexRate, usingFallbackIndex, asset.FloatingMargin, couponDue),
                rateNote,
                defaultNote,
                loanNote);

            details.Add(new AssetCashflowDetail
            {
                Period = period,
                PaymentDate = paymentDate,
                TimeYears = paymentYears,
                OpeningPrincipal = opening,
                ScheduledAmortisation = scheduledAmortisation,
                Prepayment = prepayment,
                DefaultPrincipal = defaultPrincipal,
                RecoveryCashflow = recovery,
                UnrecoveredLoss = defaultPrincipal - recoveryGross,
                PikAccrual = pikAccrual,
                ServicingFee = servicingFee,
                CommitmentFee = fundedAccrual,
                PrepaymentPenalty = prepaymentPenalty,
                ClosingPrincipal = remainingBalance,
                MarketSwapRate = scenarioMarketSwapRate,
                CouponRate = paymentCouponRate,
                CouponCashflow = couponCashflow,
                PrincipalCashflow = principalCashflow,
                TotalCashflow = couponCashflow + principalCashflow,
                AccrualStartYears = scheduled.StartYears,
                AccrualYears = scheduled.AccrualYears,
                IndexRate = indexRate,
                CouponNote = couponNote
            });
            // The closing balance, after defaults, amortisation and prepayment, becomes the next
            // period's opening balance.
            opening = remainingBalance;
        }

        return details;
    }

    /// <summary>
    /// Only rows with a nonzero total are kept, as (time, amount) pairs.
    /// </summary>
    public static List<Cashflow> Cashflows(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        Func<double, double>? floatingRateAdjustment = null)
        => CashflowDetails(run, asset, curves, scenario, floatingRateAdjustment)
            .Where(row => Math.Abs(row.TotalCashflow) > 1e-12)
            .Select(row => new Cashflow(row.TimeYears, row.TotalCashflow))
            .ToList();

    /// <summary>
    /// The last scheduled period returns the whole balance. Otherwise the type is matched
    /// case-insensitively, with a null type read as Bullet; any unrecognised type, and
    /// interest-only after its months, falls through to the mortgage-style annuity.
    /// </summary>
    private static double ScheduledPrincipal(
        AssetInput asset,
        double balance,
        double periodRate,
        int remainingPeriods,
        int period,
        int termPeriods,
        int frequency)
    {
        if (period >= termPeriods)
        {
            return balance;
        }

        var type = asset.LoanRepaymentType?.Trim() ?? "Bullet";
        if (type.Equals("Bullet", StringComparison.OrdinalIgnoreCase))
        {
            return 0.0;
        }

        if (type.Equals("Straight-line", StringComparison.OrdinalIgnoreCase))
        {
            return balance / remainingPeriods;
        }

        if (type.Equals("Contractual annual amortisation", StringComparison.OrdinalIgnoreCase))
        {
            // Amortisation is a fixed share of the original notional each period, capped at the
            // current balance.
            return Math.Min(balance, asset.Notional * Math.Max(0.0, asset.AnnualAmortisation) / frequency);
        }

        // Months are counted from the start of the schedule. Quarterly period 4 is 12 months, so
        // with 12 interest-only months it still repays nothing.
        var monthsFromStart = (int)Math.Round(period * 12.0 / frequency);
        if (type.Equals("Interest-only then mortgage-style", StringComparison.OrdinalIgnoreCase)
            && monthsFromStart <= Math.Max(0, asset.LoanInterestOnlyMonths))
        {
            return 0.0;
        }

        // A zero period rate falls back to straight-line repayment.
        if (Math.Abs(periodRate) <= 1e-12)
        {
            return balance / remainingPeriods;
        }

        // Principal is the level payment less interest. A balance of 100 at 1% over 10 periods
        // gives a payment of about 10.558, of which about 9.558 is principal.
        var annuityFactor = 1.0 - Math.Pow(Math.Max(1e-9, 1.0 + periodRate), -remainingPeriods);
        if (Math.Abs(annuityFactor) <= 1e-12)
        {
            return balance / remainingPeriods;
        }

        var payment = balance * periodRate / annuityFactor;
        return Math.Max(0.0, payment - balance * periodRate);
    }

    /// <summary>
    /// Because the cap is applied after the floor, a cap set below the floor wins. The result is
    /// never below -0.99.
    /// </summary>
    private static double ApplyCouponBounds(double rate, double? floor, double? cap)
    {
        var bounded = rate;
        if (floor is not null)
        {
            bounded = Math.Max(bounded, floor.Value);
        }

        if (cap is not null)
        {
            bounded = Math.Min(bounded, cap.Value);
        }

        return Math.Max(-0.99, bounded);
    }
}
