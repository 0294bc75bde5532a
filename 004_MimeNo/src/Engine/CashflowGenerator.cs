/*
 * Projects period-by-period cashflows for assets and liabilities. For an asset, the CouponSchedule
 * periods drive a loop that carries the outstanding principal forward: each period takes scheduled
 * amortisation, then a prepayment from a CPR stressed by the gap between the scenario and base
 * swap rates, then a fixed or floating coupon on the opening balance. Liabilities follow a
 * closed-form run of escalating, running-off and ramped annual cashflows split by payment
 * frequency. The two short wrappers reduce the detailed rows to (time, amount) cashflows.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public static class CashflowGenerator
{
    public static List<AssetCashflowDetail> AssetCashflowDetails(
        AssetInput asset,
        CurveSet curves,
        Regime regime,
        CurveScenario marketScenario = CurveScenario.Base,
        Func<double, double>? floatingRateAdjustment = null,
        DateTime? valuationDate = null)
    {
        // A zero or negative notional produces no rows, so the asset contributes no cashflows at
        // all.
        if (asset.Notional <= 0) return new List<AssetCashflowDetail>();
        // A zero or negative frequency is treated as annual, which also keeps the later divisions
        // by freq away from zero.
        var freq = Math.Max(1, asset.CouponFrequency);
        var coupons = CouponSchedule.ForAsset(asset, valuationDate, freq);
        if (coupons.Count == 0) return new List<AssetCashflowDetail>();
        // Evaluated once for the whole schedule, but it only affects period 1.
        var nextCouponExcluded = CouponSchedule.IsNextCouponExcluded(asset, valuationDate);
        var rows = new List<AssetCashflowDetail>(coupons.Count);
        double outstanding = asset.Notional;
        foreach (var p in coupons)
        {
            var t = p.EndYears;
            // Coupon schedule is built at the native cadence, so each period is exactly one regular
            // payment: amortisation and prepayment of annual notional/freq, and the final payment
            // redeems the remaining balance (final principal repayment).
            double scheduledAmortisation = p.IsFinal
                ? outstanding
                : Math.Min(outstanding, asset.Notional * Math.Max(0, asset.AnnualAmortisation) / freq);
            // Balance left after scheduled amortisation; it caps the prepayment below, so
            // amortisation plus prepayment never exceed the opening balance. Example: notional
            // 100, AnnualAmortisation 0.1, freq 2 gives 5 per period, leaving 95 from an opening
            // 100.
            double closingAfterSchedule = Math.Max(0, outstanding - scheduledAmortisation);
            double baseSwap = curves.MarketSwapRate(regime, asset.Currency, CurveScenario.Base, t);
            double marketSwap = curves.MarketSwapRate(regime, asset.Currency, marketScenario, t)
                + (floatingRateAdjustment?.Invoke(t) ?? 0);
            // Only this difference from the base curve reaches the prepayment model, so a Base run
            // without a floating adjustment passes zero.
            double shockDelta = marketSwap - baseSwap;
            double stressedCpr = PrepaymentModel.StressedAnnualCpr(
                PrepaymentModel.RampedAnnualCpr(asset, t),
                asset.PrepaymentRateSensitivity,
                shockDelta);
            // The final period takes no prepayment because its scheduled amortisation already
            // redeems the whole balance. Example: opening 95, closingAfterSchedule 90, CPR 0.06,
            // freq 2 gives Min(90, 95 × 0.06 / 2) = 2.85.
            double prepayment = p.IsFinal ? 0 : Math.Min(closingAfterSchedule, outstanding * stressedCpr / freq);
            // Adds CouponRampUp for each year beyond the first and nothing up to t = 1; with a
            // ramp of 0.01 at t = 3 the coupon rises by 0.02.
            double couponRampMultiplier = asset.CouponRampUp * Math.Max(0, t - 1);
            double indexRate = 0;
            var indexCappedAtZero = false;
            if (asset.IsFloating)
            {
                var (rate, cappedAtZero) = FloatingRateProjection.IndexRate(
                    curves, regime, asset, marketScenario, p.StartYears, p.EndYears, floatingRateAdjustment);
                indexRate = rate;
                indexCappedAtZero = cappedAtZero;
            }
            double coupon = asset.IsFloating
                ? indexRate + asset.FloatingMargin + couponRampMultiplier
                : asset.CouponRate + couponRampMultiplier;
            // Art 1 "market value": securities "on which coupons have been detached" exclude the
            // CURRENTLY due coupon. A coupon accruing within the current period that pays after the
            // valuation date is being valued, so it is kept. Only the first (overdue) payment is
            // removed; its principal repayment, if the period coincides with a redemption date,
            // is retained.
            bool excludedCoupon = nextCouponExcluded && p.Number == 1;
            // The coupon accrues on the opening balance, before this period's amortisation and
            // prepayment.
            double couponCashflow = excludedCoupon ? 0.0 : outstanding * coupon / freq;
            double effectivePrincipal = scheduledAmortisation + prepayment;
            double closingOutstanding = Math.Max(0, outstanding - effectivePrincipal);
            var couponNote = CouponSchedule.Note(p, asset.IsFloating, indexRate, indexCappedAtZero, asset.FloatingMargin, excludedCoupon);
            rows.Add(new AssetCashflowDetail
            {
                Period = p.Number,
                PaymentDate = CouponSchedule.PaymentDate(p, valuationDate),
                TimeYears = t,
                OpeningPrincipal = outstanding,
                ScheduledAmortisation = scheduledAmortisation,
                Prepayment = prepayment,
                ClosingPrincipal = closingOutstanding,
                MarketSwapRate = marketSwap,
                CouponRate = coupon,
                CouponCashflow = couponCashflow,
                PrincipalCashflow = effectivePrincipal,
                TotalCashflow = couponCashflow + effectivePrincipal,
                AccrualStartYears = p.StartYears,
                AccrualYears = p.AccrualYears,
                IndexRate = indexRate,
                CouponNote = couponNote,
            });
            // The closing balance becomes the next period's opening principal, which chains
            // amortisation and prepayment across the schedule.
            outstanding = closingOutstanding;
        }
        return rows;
    }

    /// <summary>
    /// Keeps only payment time and total cashflow from each detailed row.
    /// </summary>
    public static List<Cashflow> AssetCashflows(
        AssetInput asset,
        CurveSet curves,
        Regime regime,
        CurveScenario marketScenario = CurveScenario.Base,
        Func<double, double>? floatingRateAdjustment = null,
        DateTime? valuationDate = null) =>
        AssetCashflowDetails(asset, curves, regime, marketScenario, floatingRateAdjustment, valuationDate)
            .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
            .ToList();

    /// <summary>
    /// Expected-cashflow model: a single annual run-off rate stands in for both surrender and
    /// mortality.
    /// </summary>
    public static List<LiabilityCashflowDetail> LiabilityCashflowDetails(LiabilityInput liability, double runoffMultiplier = 1)
    {
        var freq = Math.Max(1, liability.PaymentFrequency);
        // The term is rounded to whole periods with at least one; a 10.3-year term paid quarterly
        // gives Round(41.2) = 41 periods.
        var periods = Math.Max(1, (int)Math.Round(liability.ProjectionTermYears * freq));
        var rows = new List<LiabilityCashflowDetail>(periods);
        // Annual run-off rate scenario: base * factor. A non-finite factor falls back to 1 and a
        // negative one to 0.
        var runoff = liability.AnnualRunoff * (double.IsFinite(runoffMultiplier) ? Math.Max(0, runoffMultiplier) : 1);
        for (var i = 1; i <= periods; i++)
        {
            var t = (double)i / freq;
            // Escalation and run-off compound from the start of each period, so the first period
            // uses factors of 1; with freq 4, period 1 has t = 0.25 and startTime 0.
            var startTime = Math.Max(0, t - 1.0 / freq);
            var escalation = Math.Pow(1 + liability.AnnualEscalation, startTime);
            // A run-off rate of 1 or more clamps the survival base to 0, so every period after the
            // first becomes zero.
            var runoffFactor = Math.Pow(Math.Max(0, 1 - runoff), startTime);
            // Like the asset coupon ramp, the factor stays at 1 up to t = 1 and then grows
            // linearly.
            var rampFactor = 1 + liability.AdditionalCashflowRamp * Math.Max(0, t - 1);
            rows.Add(new LiabilityCashflowDetail
            {
                Period = i,
                TimeYears = t,
                EscalationFactor = escalation,
                RunoffFactor = runoffFactor,
                RampFactor = rampFactor,
                UnscaledCashflow = liability.InitialAnnualCashflow / freq * escalation * runoffFactor * rampFactor,
            });
        }
        return rows;
    }

    /// <summary>
    /// Reduces the detailed rows to unscaled (time, amount) cashflows.
    /// </summary>
    public static List<Cashflow> LiabilityCashflows(LiabilityInput liability, double runoffMultiplier = 1) =>
        LiabilityCashflowDetails(liability, runoffMultiplier).Select(x => new Cashflow(x.TimeYears, x.UnscaledCashflow)).ToList();

}
