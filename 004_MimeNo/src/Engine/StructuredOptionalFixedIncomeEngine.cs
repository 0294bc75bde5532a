/*
 * Projects period-by-period cashflows for a structured fixed-income asset that may carry an issuer
 * call or investor put, reference-credit losses, payment-in-kind accrual and an embedded equity
 * payoff. CashflowDetails builds one projection row per coupon period. When a volatility is given
 * and the option type is a call or put, it adds a Black-formula option value as an equivalent
 * cashflow on the best date. Otherwise a backward exercise policy redeems the asset and cuts the
 * schedule at the first exercised date. Cashflows and ExpectedRedemptionDate reuse that
 * projection, while EquityDeltaExposureLocal takes the equity payoff's delta straight from
 * Black-Scholes.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

public static class StructuredOptionalFixedIncomeEngine
{
    public static bool IsStructuredOptionalFixedIncome(AssetInput asset) => asset.IsStructuredOptionalFixedIncome;

    /// <summary>
    /// Returns an empty list for a non-positive notional or an empty schedule. Coupon frequency is
    /// clamped to 1..12, so 0 becomes annual and 52 becomes monthly. Each period takes its opening
    /// balance, adds payment-in-kind, then subtracts reference-credit loss, amortisation and
    /// prepayment; the result opens the next period. A given decisionSpread replaces the asset's
    /// valuation spread in every discount factor.
    /// </summary>
    public static List<AssetCashflowDetail> CashflowDetails(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        double? decisionSpread = null,
        Func<double, double>? marketRateAdjustment = null)
    {
        if (asset.Notional <= 0) return [];
        var frequency = Math.Clamp(asset.CouponFrequency, 1, 12);
        var schedule = Schedule(run, asset, frequency);
        if (schedule.Count == 0) return [];

        var totalPeriods = schedule.Count;
        var spread = decisionSpread ?? asset.ValuationSpread;
        var rows = new List<ProjectionRow>(totalPeriods);
        var currentPrincipal = Math.Max(0, asset.Notional);
        // Only period 1 can have its coupon zeroed by this flag; the flag also feeds the coupon
        // note.
        var excludeNextCoupon = CouponSchedule.IsNextCouponExcluded(asset, run.ValuationDate);

        foreach (var period in schedule)
        {
            // When CouponSchedule yields no payment date, the row falls back to the valuation
            // date.
            var paymentDate = CouponSchedule.PaymentDate(period, run.ValuationDate) ?? run.ValuationDate.Date;
            // Time is floored at one day (1/365.25 years), so curve lookups, the ramp and
            // discounting never see zero or negative times.
            var t = Math.Max(1.0 / 365.25, period.EndYears);
            var marketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, t);
            var scenarioSwap = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, t) + (marketRateAdjustment?.Invoke(t) ?? 0);
            // Shift of the scenario swap rate, plus any caller adjustment, over the base curve at
            // the same time; it only drives the prepayment stress below and is zero under the base
            // scenario with no adjustment.
            var rateDelta = scenarioSwap - marketSwap;
            var stepUpActive = asset.StructuredStepUpDate.HasValue && paymentDate >= asset.StructuredStepUpDate.Value.Date;
            // The ramp grows linearly after the first year: a ramp of 0.001 at t = 3 adds 0.002,
            // and nothing is added while t ≤ 1.
            var rampBps = asset.CouponRampUp * Math.Max(0, t - 1);
            var indexRate = 0.0;
            var usedNewSwapIndex = false;
            // Floating assets take the projected index rate for the accrual window; KnownFixing is
            // used only in the coupon note.
            if (asset.IsFloating)
            {
                var projected = FloatingRateProjection.IndexRate(curves, run.Regime, asset, scenario, period.StartYears, period.EndYears, marketRateAdjustment);
                indexRate = projected.Rate;
                usedNewSwapIndex = projected.KnownFixing;
            }
            var coupon = asset.IsFloating
                ? (indexRate + asset.FloatingMargin + rampBps)
                : (asset.CouponRate + rampBps);
            // The step-up is added from the step-up date onward, on top of the fixed or floating
            // coupon and the ramp.
            if (stepUpActive) coupon += asset.StructuredStepUpRate;
            var zeroCouponModifiedPeriod = excludeNextCoupon && period.Number == 1;
            // The coupon is paid on the opening principal, before PIK or losses: 1,000,000 at 5%
            // with quarterly payments gives 12,500.
            var coupons = zeroCouponModifiedPeriod ? 0 : currentPrincipal * coupon / frequency;
            // PIK accrues on the opening principal and is capitalised, not paid, so it raises the
            // balance that later faces credit loss and amortisation; negative PIK rates count as
            // zero.
            var pik = currentPrincipal * Math.Max(0, asset.StructuredPikRate) / frequency;
            var balanceAfterPik = currentPrincipal + pik;
            var referenceLoss = ReferenceCreditLoss(asset, balanceAfterPik, frequency);
            var balanceAfterReferenceCredit = Math.Max(0, balanceAfterPik - referenceLoss);
            // The final period repays whatever remains. Earlier periods amortise a fixed share of
            // the original notional, capped at the balance: notional 1,000,000 with 10% annual
            // amortisation paid quarterly gives 25,000 per period.
            var amortisation = period.Number == totalPeriods
                ? balanceAfterReferenceCredit
                : Math.Min(balanceAfterReferenceCredit, asset.Notional * Math.Max(0, asset.AnnualAmortisation) / frequency);
            var balanceAfterAmortisation = Math.Max(0, balanceAfterReferenceCredit - amortisation);
            // The ramped CPR is stressed by rateDelta and converted to a per-period probability;
            // no prepayment is taken in the final period, where the balance is fully repaid
            // anyway.
            var periodCpr = PrepaymentModel.RampedAnnualCpr(asset, t);
            var stressedCpr = PrepaymentModel.StressedAnnualCpr(periodCpr, asset.PrepaymentRateSensitivity, rateDelta);
            var prepaymentProbability = PrepaymentModel.AnnualProbabilityToPeriod(stressedCpr, frequency);
            var prepayment = period.Number < totalPeriods
                ? Math.Min(balanceAfterAmortisation, balanceAfterAmortisation * prepaymentProbability)
                : 0;
            var closingPrincipal = Math.Max(0, balanceAfterAmortisation - prepayment);
            // The embedded equity payoff is paid only in the last period and is sized on the
            // balance after reference-credit loss, before the final repayment.
            var terminalUnderlying = period.Number == totalPeriods
                ? EmbeddedEquityEquivalentTerminalCashflow(run, asset, curves, scenario, spread, t, balanceAfterReferenceCredit, marketRateAdjustment)
                : 0;
            var principalCash = amortisation + prepayment;
            var detail = new AssetCashflowDetail
            {
                Period = period.Number,
                PaymentDate = paymentDate,
                TimeYears = t,
                OpeningPrincipal = currentPrincipal,
                ScheduledAmortisation = amortisation,
                Prepayment = prepayment,
                ReferenceCreditLoss = referenceLoss,
                PikAccrual = pik,
                StepUpApplied = stepUpActive,
                ClosingPrincipal = closingPrincipal,
                MarketSwapRate = scenarioSwap,
                CouponRate = coupon,
                CouponCashflow = coupons,
                PrincipalCashflow = principalCash,
                EmbeddedOptionCashflow = terminalUnderlying,
                TotalCashflow = coupons + principalCash + terminalUnderlying,
                AccrualStartYears = period.StartYears,
                AccrualYears = period.AccrualYears,
                IndexRate = indexRate,
                CouponNote = CouponSchedule.Note(period, asset.IsFloating, indexRate, usedNewSwapIndex, asset.FloatingMargin, zeroCouponModifiedPeriod)
            };
            // ExerciseBalance is the balance after credit loss but before amortisation and
            // prepayment, the principal an exercise would redeem. The final period is never an
            // option date.
            rows.Add(new ProjectionRow { Detail = detail, ExerciseBalance = balanceAfterReferenceCredit, IsOptionDate = period.Number < totalPeriods && IsOptionDate(asset, paymentDate) });
            currentPrincipal = closingPrincipal;
        }

        var volatility = VolatilityTermStructure.Parse(asset.StructuredOptionVolatility);
        // Blank or unparseable volatility text gives an empty structure and skips this path. A
        // flat "0" is not empty, so Black valuation still runs and prices only intrinsic value.
        // When Black valuation handles the option type, every row is kept and no exercise
        // truncation applies.
        if (!volatility.IsEmpty && ApplyBlackOptionValue(run, asset, curves, scenario, spread, rows, marketRateAdjustment, volatility))
        {
            return [.. rows.Select(x => x.Detail)];
        }

        // The backward policy may mark several rows; only the earliest counts, because the
        // schedule is cut right after it.
        ApplyExercisePolicy(run, asset, curves, scenario, spread, rows, marketRateAdjustment);
        var exerciseIndex = rows.FindIndex(x => x.Exercise);
        if (exerciseIndex >= 0)
        {
            var exercised = rows[exerciseIndex];
            var optionDetail = exercised.Detail;
            // The option price is quoted per 100: a 1,000,000 exercise balance at 101 redeems
            // 1,010,000.
            var redemption = exercised.ExerciseBalance * Math.Max(0, asset.StructuredOptionPricePer100) / 100.0;
            optionDetail.OptionExercise = asset.StructuredOptionType;
            optionDetail.OptionRedemptionCashflow = redemption;
            // Exercise replaces this period's amortisation, prepayment and equity payoff with the
            // redemption, keeping only the coupon alongside it.
            optionDetail.ScheduledAmortisation = 0;
            optionDetail.Prepayment = 0;
            optionDetail.ClosingPrincipal = 0;
            optionDetail.PrincipalCashflow = redemption;
            optionDetail.EmbeddedOptionCashflow = 0;
            optionDetail.TotalCashflow = optionDetail.CouponCashflow + redemption;
            // Rows after the exercise are dropped, so the last returned row carries the
            // redemption.
            rows = [.. rows.Take(exerciseIndex + 1)];
        }
        return [.. rows.Select(x => x.Detail)];
    }

    /// <summary>
    /// Dated assets delegate to CouponSchedule. Perpetual ones are projected over a horizon of at
    /// least one year, turned into a whole number of periods.
    /// </summary>
    private static IReadOnlyList<CouponPeriod> Schedule(RunModel run, AssetInput asset, int frequency)
    {
        var start = run.ValuationDate.Date;
        if (!asset.StructuredIsPerpetual)
        {
            return CouponSchedule.ForDatedAsset(asset, start, frequency);
        }

        var horizon = Math.Max(1, asset.StructuredProjectionHorizonYears);
        // Rounds up to whole periods; subtracting 1e-9 keeps a product such as 40.0000000001 from
        // becoming 41. A 2.5-year horizon at frequency 2 gives 5 periods.
        var periods = Math.Max(1, (int)Math.Ceiling(horizon * frequency - 1e-9));
        var monthsPerPeriod = CouponSchedule.MonthsPerPeriod(frequency);
        var endDate = start.AddMonths(periods * monthsPerPeriod);
        return CouponSchedule.FromDates(start, endDate, frequency, false);
    }

    /// <summary>
    /// Values the option as one European Black option on the most valuable option date instead of
    /// simulating exercise. Returns false only when the option type is neither "Issuer call" nor
    /// "Investor put" (case-insensitive), so the caller falls back to the exercise policy. Returns
    /// true even when no date has positive value, leaving the rows unchanged.
    /// </summary>
    private static bool ApplyBlackOptionValue(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario,
        double spread,
        List<ProjectionRow> rows,
        Func<double, double>? marketRateAdjustment,
        VolatilityTermStructure volatility)
    {
        var isCall = asset.StructuredOptionType.Equals("Issuer call", StringComparison.OrdinalIgnoreCase);
        var isMatchingPut = asset.StructuredOptionType.Equals("Investor put", StringComparison.OrdinalIgnoreCase);
        if (!isCall && !isMatchingPut) return false;

        // Discount factors for all rows are computed once; the ratio discount[later] /
        // discount[exercise] moves later cashflows back to an exercise date.
        var discount = rows.Select(r => RiskAdjustedDiscountFactor(curves, run.Regime, asset.Currency, scenario, spread, r.Detail.TimeYears, marketRateAdjustment?.Invoke(r.Detail.TimeYears) ?? 0)).ToArray();
        var bestIndex = -1;
        var bestValue = 0.0;

        for (var exercise = 0; exercise < rows.Count; exercise++)
        {
            var row = rows[exercise];
            // Skips non-option dates, near-zero balances and vanishing discount factors that would
            // blow up the ratios.
            if (!row.IsOptionDate || row.ExerciseBalance <= 1e-12 || discount[exercise] <= 1e-15) continue;
            // The forward is the value, at the exercise date, of what the holder keeps by not
            // exercising: this date's principal and equity payoff plus all later total cashflows.
            // The current coupon is left out because it is paid either way.
            var forward = row.Detail.PrincipalCashflow + row.Detail.EmbeddedOptionCashflow;
            for (var later = exercise + 1; later < rows.Count; later++) forward += rows[later].Detail.TotalCashflow * discount[later] / discount[exercise];

            var strike = row.ExerciseBalance * Math.Max(0, asset.StructuredOptionPricePer100) / 100.0;
            var years = row.Detail.TimeYears;
            // Volatility is read from the term structure at the exercise time and used as a price
            // volatility on the forward.
            var vol = volatility.At(years);
            // The option value is discounted to today, and the largest across dates wins; only a
            // strictly positive value selects a date.
            var value = discount[exercise] * (isCall ? ValuationOptionFormulas.BlackCall(forward, strike, vol, years) : ValuationOptionFormulas.BlackPut(forward, strike, vol, years));
            if (value > bestValue)
            {
                bestValue = value;
                bestIndex = exercise;
            }
        }

        if (bestIndex < 0) return true;
        var detail = rows[bestIndex].Detail;
        // The present value is grossed up to a cashflow on its own date. It is negative for an
        // issuer call, which the issuer holds, and positive for an investor put. Example: value
        // 2,000 at discount factor 0.8 gives -2,500 for a call.
        var equivalentCashflow = (isCall ? -1 : 1) * bestValue / discount[bestIndex];
        detail.EmbeddedOptionCashflow += equivalentCashflow;
        detail.TotalCashflow += equivalentCashflow;
        detail.OptionExercise = isCall ? "Issuer call valued by Black's formula" : "Investor put valued by Black's formula";
        detail.CouponNote = CouponSchedule.Join(detail.CouponNote, $"{(isCall ? "issuer call" : "investor put")} valued by Black's formula with a price volatility of {CouponSchedule.Percent(volatility.At(detail.TimeYears))}: option value {bestValue.ToString("N2", CultureInfo.InvariantCulture)} shown as an equivalent cashflow on this date");
        return true;
    }

    /// <summary>
    /// Drops rows whose total is within 1e-12 of zero, so a zero-coupon first period or an
    /// exhausted balance produces no entry.
    /// </summary>
    public static List<Cashflow> Cashflows(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        double? decisionSpread = null,
        Func<double, double>? marketRateAdjustment = null)
    {
        return CashflowDetails(run, asset, curves, scenario, decisionSpread, marketRateAdjustment)
            .Where(x => Math.Abs(x.TotalCashflow) > 1e-12)
            .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
            .ToList();
    }

    /// <summary>
    /// Returns an equity delta exposure in local currency. An explicit override wins; non-equity
    /// underlyings and a missing spot, volatility or notional give 0. Delta is computed per 100 of
    /// face, then scaled by notional/100 and spot. Uses the scenario swap rate, with no caller
    /// adjustment or spread.
    /// </summary>
    public static double EquityDeltaExposureLocal(RunModel run, AssetInput asset, CurveSet curves, CurveScenario scenario = CurveScenario.Base)
    {
        if (!asset.IsStructuredOptionalFixedIncome) return 0;
        if (asset.StructuredUnderlyingDeltaExposureOverride.HasValue) return asset.StructuredUnderlyingDeltaExposureOverride.Value;
        if (!asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase)) return 0;

        var t = Math.Max(1.0 / 365.25, ResolveTermYears(run, asset));
        var spot = asset.StructuredUnderlyingSpot;
        var vol = Math.Max(0, asset.StructuredUnderlyingVolatility);
        if (spot <= 0 || vol <= 0 || asset.Notional <= 0) return 0;

        var rate = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, t);
        var dividendYield = asset.StructuredUnderlyingDividendYield;
        var subtype = asset.StructuredSubtype ?? string.Empty;
        if (subtype.Equals("Convertible bond", StringComparison.OrdinalIgnoreCase))
        {
            var ratio = asset.StructuredConversionRatio;
            if (ratio <= 0) return 0;
            // The conversion ratio is shares per 100 of face, so the strike per share is
            // 100/ratio: ratio 2 gives a strike of 50.
            var strike = 100.0 / ratio;
            var delta = ratio * BlackScholesCallDelta(spot, strike, t, rate, dividendYield, vol);
            return asset.Notional / 100.0 * delta * spot;
        }
        if (subtype.Equals("Capital-protected equity-linked note", StringComparison.OrdinalIgnoreCase))
        {
            var initial = asset.StructuredUnderlyingInitialLevel > 0 ? asset.StructuredUnderlyingInitialLevel : spot;
            var participation = Math.Max(0, asset.StructuredParticipationRate);
            if (initial <= 0 || participation <= 0) return 0;
            // Scale turns underlying price moves into an amount per 100 of face: participation 0.8
            // and initial level 50 give 1.6 per unit of underlying.
            var scale = participation * 100.0 / initial;
            var delta = scale * BlackScholesCallDelta(spot, initial, t, rate, dividendYield, vol);
            if (asset.StructuredPayoffCapRate.HasValue && asset.StructuredPayoffCapRate.Value > 0)
            {
                // The cap turns the payoff into a call spread. The upper strike is where
                // participation times the return reaches the cap rate: participation 0.8 and cap
                // 0.2 give 1.25 × initial.
                var cap = initial * (1 + asset.StructuredPayoffCapRate.Value / participation);
                delta -= scale * BlackScholesCallDelta(spot, cap, t, rate, dividendYield, vol);
            }
            return asset.Notional / 100.0 * delta * spot;
        }
        return 0;
    }

    public static DateTime? ExpectedRedemptionDate(RunModel run, AssetInput asset, CurveSet curves, CurveScenario scenario = CurveScenario.Base, double? decisionSpread = null)
    {
        // Runs the full projection without a rate adjustment. The last row's date is the final
        // maturity or the exercise date, or null when there are no rows.
        return CashflowDetails(run, asset, curves, scenario, decisionSpread).LastOrDefault()?.PaymentDate;
    }

    /// <summary>
    /// Perpetual assets use the projection horizon, at least one year. Maturity dates after
    /// valuation are converted at 365.25 days a year. Otherwise MaturityYears is used as given.
    /// </summary>
    private static double ResolveTermYears(RunModel run, AssetInput asset)
    {
        if (asset.StructuredIsPerpetual) return Math.Max(1, asset.StructuredProjectionHorizonYears);
        if (asset.MaturityDate.HasValue && asset.MaturityDate.Value.Date > run.ValuationDate.Date)
        {
            return Math.Max(1.0 / 365.25, (asset.MaturityDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25);
        }
        return asset.MaturityYears;
    }

    private static bool IsOptionDate(AssetInput asset, DateTime paymentDate)
    {
        if (asset.StructuredOptionType.Equals("None", StringComparison.OrdinalIgnoreCase) || !asset.StructuredFirstOptionDate.HasValue) return false;
        var first = asset.StructuredFirstOptionDate.Value.Date;
        if (paymentDate.Date < first) return false;
        // With no repeat interval, only dates within one coupon period of the first option date
        // qualify: quarterly coupons give a three-month window, and frequencies above 12 still
        // give one month.
        if (asset.StructuredOptionFrequencyMonths <= 0) return paymentDate.Date >= first && paymentDate.Date < first.AddMonths(Math.Max(1, 12 / Math.Max(1, asset.CouponFrequency)));
        // Counts whole calendar months and ignores the day: a first option date in March with a
        // 6-month interval accepts March and September payment dates each year.
        var months = (paymentDate.Year - first.Year) * 12 + paymentDate.Month - first.Month;
        return months >= 0 && months % asset.StructuredOptionFrequencyMonths == 0;
    }

    /// <summary>
    /// Backward induction from the last row. Continuation holds the next date's coupon plus either
    /// the redemption or the value kept there, moved to the current date by the ratio of discount
    /// factors. Each option row then compares the value kept against the redemption amount.
    /// </summary>
    private static void ApplyExercisePolicy(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario,
        double decisionSpread,
        List<ProjectionRow> rows,
        Func<double, double>? marketRateAdjustment)
    {
        if (rows.Count == 0 || asset.StructuredOptionType.Equals("None", StringComparison.OrdinalIgnoreCase)) return;
        var continuation = 0.0;
        var prevDiscount = 0.0;
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            var row = rows[i];
            var detail = row.Detail;
            var discount = RiskAdjustedDiscountFactor(curves, run.Regime, asset.Currency, scenario, decisionSpread, detail.TimeYears, marketRateAdjustment?.Invoke(detail.TimeYears) ?? 0);
            var laterContinuation = 0.0;
            // The last row has nothing after it, so its continuation is zero.
            if (i < rows.Count - 1 && discount > 1e-15 && prevDiscount > 0)
            {
                laterContinuation = continuation * prevDiscount / discount;
            }

            var retainedCashflow = detail.PrincipalCashflow + detail.EmbeddedOptionCashflow + laterContinuation;
            var exercisedValue = retainedCashflow;
            if (row.IsOptionDate && row.ExerciseBalance > 1e-12)
            {
                var redemption = row.ExerciseBalance * Math.Max(0, asset.StructuredOptionPricePer100) / 100.0;
                if (asset.StructuredOptionType.Equals("Issuer call", StringComparison.OrdinalIgnoreCase))
                {
                    // The issuer calls when the holder keeps more than the redemption, since
                    // redeeming is then cheaper; the 1e-9 tolerance leaves ties unexercised.
                    row.Exercise = retainedCashflow > redemption + 1e-9;
                }
                else if (asset.StructuredOptionType.Equals("Investor put", StringComparison.OrdinalIgnoreCase))
                {
                    // The investor puts when the redemption beats the value kept.
                    row.Exercise = (retainedCashflow + 1e-9) < redemption;
                }
                if (row.Exercise) exercisedValue = redemption;
            }

            // The earlier row's continuation includes this row's coupon, which is paid whether or
            // not exercise happens.
            continuation = detail.CouponCashflow + exercisedValue;
            prevDiscount = discount;
        }
    }

    /// <summary>
    /// Only credit-linked notes lose principal. The annual default rate is clamped below 1 and
    /// converted to a per-period probability, then multiplied by loss given default and
    /// participation and capped at the balance. A recovery of 40% gives a loss given default of
    /// 0.6.
    /// </summary>
    private static double ReferenceCreditLoss(AssetInput asset, double balance, int frequency)
    {
        if (!asset.StructuredSubtype.Equals("Credit-linked note", StringComparison.OrdinalIgnoreCase)) return 0;
        var annualDefault = Math.Clamp(asset.StructuredReferenceAnnualDefaultRate, 0, 0.999999);
        if (annualDefault <= 0 || balance <= 0) return 0;
        var periodDefault = PrepaymentModel.AnnualProbabilityToPeriod(annualDefault, frequency);
        var lossGivenDefault = 1 - Math.Clamp(asset.StructuredReferenceRecoveryRate, 0, 1);
        var participation = Math.Max(0, asset.StructuredReferenceLossParticipation);
        return Math.Min(balance, balance * periodDefault * lossGivenDefault * participation);
    }

    /// <summary>
    /// Values the equity payoff per 100 of face with Black-Scholes and scales it by balance/100.
    /// Dividing by the risk-adjusted discount factor then means that discounting the returned
    /// terminal cashflow gives back the option value. Unsupported subtypes or missing inputs give
    /// 0.
    /// </summary>
    private static double EmbeddedEquityEquivalentTerminalCashflow(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario,
        double spread,
        double time,
        double terminalBalance,
        Func<double, double>? marketRateAdjustment)
    {
        if (!asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase)) return 0;
        var spot = asset.StructuredUnderlyingSpot;
        var vol = Math.Max(0, asset.StructuredUnderlyingVolatility);
        if (spot <= 0 || vol <= 0 || time <= 0 || terminalBalance <= 0) return 0;
        var rate = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, time) + (marketRateAdjustment?.Invoke(time) ?? 0);
        var dividendYield = asset.StructuredUnderlyingDividendYield;
        var subtype = asset.StructuredSubtype ?? string.Empty;
        double unitValue;
        if (subtype.Equals("Convertible bond", StringComparison.OrdinalIgnoreCase))
        {
            var ratio = asset.StructuredConversionRatio;
            if (ratio <= 0) return 0;
            var strike = 100.0 / ratio;
            unitValue = ratio * BlackScholesCall(spot, strike, time, rate, dividendYield, vol);
        }
        else if (subtype.Equals("Capital-protected equity-linked note", StringComparison.OrdinalIgnoreCase))
        {
            var initial = asset.StructuredUnderlyingInitialLevel > 0 ? asset.StructuredUnderlyingInitialLevel : spot;
            var participation = Math.Max(0, asset.StructuredParticipationRate);
            if (initial <= 0 || participation <= 0) return 0;
            var scale = participation * 100.0 / initial;
            var upside = scale * BlackScholesCall(spot, initial, time, rate, dividendYield, vol);
            if (asset.StructuredPayoffCapRate.HasValue && asset.StructuredPayoffCapRate.Value > 0)
            {
                var cap = initial * (1 + asset.StructuredPayoffCapRate.Value / participation);
                upside -= scale * BlackScholesCall(spot, cap, time, rate, dividendYield, vol);
            }
            unitValue = upside;
        }
        else
        {
            return 0;
        }

        // A negative unit value is floored at zero before scaling.
        var terminalUnderlyingCashflow = terminalBalance / 100.0 * Math.Max(0, unitValue);
        var discount = RiskAdjustedDiscountFactor(curves, run.Regime, asset.Currency, scenario, spread, time, marketRateAdjustment?.Invoke(time) ?? 0);
        return discount > 1e-15 ? terminalUnderlyingCashflow / discount : 0;
    }

    private static double RiskAdjustedDiscountFactor(CurveSet curves, Regime regime, string currency, CurveScenario scenario, double spread, double time, double marketRateAdjustment = 0)
    {
        // Annual compounding: 4% over two years gives 1.04^-2 ≈ 0.9246. The base is floored at
        // 1e-9, so rates at or below -100% do not fail.
        var annual = curves.AssetDiscountRate(regime, currency, scenario, time, spread) + marketRateAdjustment;
        return Math.Pow(Math.Max(1e-9, 1 + annual), -time);
    }

    /// <summary>
    /// Annually compounded rates are converted to continuous ones; an expired option returns
    /// intrinsic value.
    /// </summary>
    private static double BlackScholesCall(double spot, double strike, double time, double annualRate, double dividendYield, double volatility)
    {
        if (time <= 0) return Math.Max(0, spot - strike);
        // With no volatility, the price is the discounted intrinsic value of the forward.
        if (volatility <= 1e-12)
        {
            var r = ContinuousRate(annualRate);
            var forward = spot * Math.Exp((r - dividendYield) * time);
            return Math.Exp(-r * time) * Math.Max(0, forward - strike);
        }
        var r2 = ContinuousRate(annualRate);
        var sqrtT = volatility * Math.Sqrt(time);
        var d1 = (Math.Log(spot / strike) + (r2 - dividendYield + 0.5 * volatility * volatility) * time) / sqrtT;
        var d2 = d1 - sqrtT;
        return spot * Math.Exp(-dividendYield * time) * NormalCdf(d1) - strike * Math.Exp(-r2 * time) * NormalCdf(d2);
    }

    private static double BlackScholesCallDelta(double spot, double strike, double time, double annualRate, double dividendYield, double volatility)
    {
        // With no time left, delta is a step: 1 in the money, 0 otherwise.
        if (time <= 0) return spot > strike ? 1 : 0;
        if (volatility <= 1e-12)
        {
            var r = ContinuousRate(annualRate);
            var forward = spot * Math.Exp((r - dividendYield) * time);
            // With no volatility, delta is the dividend-discounted step on whether the forward
            // ends in the money.
            return forward > strike ? Math.Exp(-dividendYield * time) : 0;
        }
        var r2 = ContinuousRate(annualRate);
        var d1 = (Math.Log(spot / strike) + (r2 - dividendYield + 0.5 * volatility * volatility) * time) / (volatility * Math.Sqrt(time));
        return Math.Exp(-dividendYield * time) * NormalCdf(d1);
    }

    /// <summary>
    /// 5% annual becomes ln 1.05 ≈ 0.04879 continuous.
    /// </summary>
    private static double ContinuousRate(double annualRate) => Math.Log(Math.Max(1e-9, 1 + annualRate));

    /// <summary>Rational approximation of the standard normal cumulative distribution function.</summary>
    private static double NormalCdf(double x)
    {
        // Works on |x| and restores the sign through erf(-z) = -erf(z).
        var sign = x < 0 ? -1.0 : 1.0;
        x = Math.Abs(x) / Math.Sqrt(2);
        var t = 1.0 / (1.0 + 0.3275911 * x);
        var y = 1.0 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
        y *= sign;
        return 0.5 * (1.0 + y);
    }

    /// <summary>
    /// Pairs a detail row with the balance an exercise would redeem and whether exercise is allowed
    /// there; only Exercise changes after construction, set by the backward policy.
    /// </summary>
    private sealed class ProjectionRow
    {
        public AssetCashflowDetail Detail { get; init; } = new();
        public double ExerciseBalance { get; init; }
        public bool IsOptionDate { get; init; }
        public bool Exercise { get; set; }
    }
}
