/*
 * Turns a fixed-rate bond's terms into dated coupon and redemption cashflows. Generate rolls
 * coupon dates backwards from maturity until it reaches the valuation date. For each period still
 * open it works out a business-day adjusted payment date, an ex-coupon flag tested against the
 * settlement date, a day-count accrual factor, and the coupon and principal amounts.
 * GenerateAssetCashflowDetails first checks eligibility, then maps each generated cashflow to a
 * numbered detail row, zeroing ex-coupon coupons and noting periods already in progress.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>One explicit discount cashflow generated from exact accrual and
/// payment dates, together with the day-count and ex-coupon evidence.</summary>
public sealed record ExactDateFixedIncomeCashflow(
    DateTime AccrualStartDate,
    DateTime AccrualEndDate,
    DateTime PaymentDate,
    DateTime? ExCouponDate,
    bool IsExCouponAtSettlement,
    double AccrualFactor,
    double CouponAmount,
    double PrincipalAmount,
    string DayCountConvention);

/// <summary>Generates the nominal fixed-income discount cashflow stream from
/// exact dates, the instrument day-count convention and a business-day
/// calendar.</summary>
public static class ExactDateFixedIncomeScheduleEngine
{
    /// <summary>Whether this asset can be expanded into an exact dated
    /// cashflow stream. Requires a fixed maturity date plus the same
    /// vanilla fixed-rate, single-instrument assumptions as
    /// <see cref="FixedIncomeQuoteEngine"/>.</summary>
    public static bool CanUseAsGeneratedCashflowSchedule(AssetInput asset)
    {
        // This is stricter than Generate's own guard: it also needs an explicit maturity date and
        // rules out floating rates, prepayment, amortisation and ramp-up, so each row can show the
        // full notional outstanding until redemption.
        return FixedIncomeQuoteEngine.IsApplicable(asset)
               && asset.MaturityDate.HasValue
               && asset.Notional > 0
               && asset.CouponFrequency > 0
               && !asset.IsFloating
               && Math.Abs(asset.AnnualPrepayment) < 1e-12
               && Math.Abs(asset.AnnualAmortisation) < 1e-12
               && Math.Abs(asset.CouponRampUp) < 1e-12;
    }

    /// <summary>Expands the exact dated stream into per-period cashflow
    /// detail rows; empty when the asset does not qualify.</summary>
    public static List<AssetCashflowDetail> GenerateAssetCashflowDetails(AssetInput asset, DateTime valuationDate)
    {
        if (!CanUseAsGeneratedCashflowSchedule(asset))
        {
            return new List<AssetCashflowDetail>();
        }

        return Generate(asset, valuationDate)
            .Select((cashflow, index) =>
            {
                // An ex-coupon coupon is zeroed but its principal is kept, so in that case
                // TotalCashflow holds only the principal.
                double coupon = cashflow.IsExCouponAtSettlement ? 0 : cashflow.CouponAmount;
                // This is negative when the period began before valuation; for example, a start
                // 91.3 days earlier gives about -0.25 years, which triggers the in-progress note
                // below.
                double accrualStartYears = (cashflow.AccrualStartDate - valuationDate.Date).TotalDays / 365.25;
                return new AssetCashflowDetail
                {
                    Period = index + 1,
                    PaymentDate = cashflow.PaymentDate,
                    TimeYears = Math.Max(0, (cashflow.PaymentDate - valuationDate.Date).TotalDays / 365.25),
                    OpeningPrincipal = asset.Notional,
                    ScheduledAmortisation = cashflow.PrincipalAmount,
                    Prepayment = 0,
                    ClosingPrincipal = cashflow.PrincipalAmount > 0 ? 0 : asset.Notional,
                    CouponRate = asset.CouponRate,
                    CouponCashflow = coupon,
                    PrincipalCashflow = cashflow.PrincipalAmount,
                    TotalCashflow = coupon + cashflow.PrincipalAmount,
                    AccrualStartYears = accrualStartYears,
                    AccrualYears = cashflow.AccrualFactor,
                    CouponNote = CouponSchedule.Join(new[]
                    {
                        accrualStartYears < -1e-9
                            ? $"period in progress since {cashflow.AccrualStartDate:yyyy-MM-dd}: full coupon; interest accrued to the valuation date is in the dirty price"
                            : string.Empty,
                        cashflow.IsExCouponAtSettlement
                            ? "settlement is in the ex-coupon period, so this coupon goes to the previous holder and is excluded"
                            : string.Empty
                    })
                };
            })
            .ToList();
    }

    /// <summary>Builds the coupon dates backwards from maturity and returns
    /// every period that ends after the valuation date, with business-day
    /// adjusted payment dates and the ex-coupon status at settlement.</summary>
    public static IReadOnlyList<ExactDateFixedIncomeCashflow> Generate(AssetInput asset, DateTime valuationDate)
    {
        if (!FixedIncomeQuoteEngine.IsApplicable(asset) || asset.CouponFrequency <= 0 || asset.Notional <= 0)
        {
            return Array.Empty<ExactDateFixedIncomeCashflow>();
        }

        // The time of day is dropped so that every later comparison is by calendar date.
        DateTime valuation = valuationDate.Date;
        DateTime maturity = ResolveMaturityDate(asset, valuationDate);
        if (maturity <= valuation)
        {
            return Array.Empty<ExactDateFixedIncomeCashflow>();
        }

        string centre = FinancialCentreCalendarEngine.ResolveFinancialCentre(asset.FinancialCentre, asset.Currency);
        // Settlement is valuation plus SettlementDays business days, with negative values treated
        // as zero, then adjusted by the asset's convention; it is used only for the ex-coupon
        // test.
        DateTime settlement = FinancialCentreCalendarEngine.AddBusinessDays(
            valuation, Math.Max(0, asset.SettlementDays), centre, asset.Currency,
            asset.AdditionalHolidayDates, asset.AdditionalBusinessDates);
        settlement = FinancialCentreCalendarEngine.AdjustBusinessDay(
            settlement, asset.BusinessDayConvention, centre, asset.Currency,
            asset.AdditionalHolidayDates, asset.AdditionalBusinessDates);

        int exCouponDays = FixedIncomeQuoteEngine.ResolveExCouponBusinessDays(asset);
        int frequency = Math.Max(1, asset.CouponFrequency);
        // This uses integer division: frequency 2 gives 6 months and 4 gives 3, while any
        // frequency above 12 falls to 1 month.
        int monthsPerPeriod = Math.Max(1, 12 / frequency);
        bool endOfMonth = asset.MaturityDate.HasValue
            ? CouponSchedule.UsesEndOfMonthRule(asset, maturity)
            : asset.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturity);

        var dates = new List<DateTime> { maturity };
        // The loop stops once the last date added is on or before valuation, so that date becomes
        // the accrual start of the earliest open period. Example: maturity 2030-06-15,
        // semi-annual, valuation 2025-03-01 adds 2029-12-15 back to 2024-12-15, then stops.
        for (int step = 1; dates[^1] > valuation; step++)
        {
            dates.Add(CouponSchedule.CouponDate(maturity, -step * monthsPerPeriod, endOfMonth));
            // This bounds the list so a very long maturity relative to the period length cannot
            // grow it without limit.
            if (dates.Count > 2000)
            {
                throw new InvalidOperationException("Fixed-income schedule exceeds 2,000 coupon periods.");
            }
        }
        // Distinct drops repeated dates the month roll can produce, and the ascending sort makes
        // each adjacent pair one accrual period.
        dates = dates.Distinct().OrderBy(date => date).ToList();

        var cashflows = new List<ExactDateFixedIncomeCashflow>();
        for (int i = 1; i < dates.Count; i++)
        {
            DateTime accrualStart = dates[i - 1];
            DateTime accrualEnd = dates[i];
            // Periods that ended on or before valuation are already paid and are skipped.
            if (accrualEnd <= valuation)
            {
                continue;
            }

            DateTime payment = FinancialCentreCalendarEngine.AdjustBusinessDay(
                accrualEnd, FixedIncomeQuoteEngine.ResolvePaymentBusinessDayConvention(asset), centre, asset.Currency,
                asset.AdditionalHolidayDates, asset.AdditionalBusinessDates);

            DateTime? exCouponDate = null;
            bool isExCoupon = false;
            if (exCouponDays > 0)
            {
                exCouponDate = FinancialCentreCalendarEngine.SubtractBusinessDays(
                    payment, exCouponDays, centre, asset.Currency,
                    asset.AdditionalHolidayDates, asset.AdditionalBusinessDates);
                // Both bounds are strict: settlement on the ex-coupon date itself or on the
                // payment date does not count as ex-coupon.
                isExCoupon = settlement > exCouponDate.Value && settlement < payment;
            }

            // The accrual period also serves as its own reference period, together with the coupon
            // frequency, for conventions that need one.
            double accrualFactor = DayCountConventionEngine.YearFraction(
                accrualStart, accrualEnd, asset.DayCountConvention, accrualStart, accrualEnd, frequency);
            // Floating assets take the current projected coupon here, but
            // CanUseAsGeneratedCashflowSchedule keeps them out of the detail rows.
            double couponRate = asset.IsFloating ? FloatingRateProjection.CurrentCouponForAccrual(asset) : asset.CouponRate;
            double coupon = asset.Notional * couponRate * accrualFactor;
            // The notional is repaid in full only in the period ending on maturity, as a single
            // bullet redemption.
            double principal = accrualEnd == maturity ? asset.Notional : 0;

            cashflows.Add(new ExactDateFixedIncomeCashflow(
                accrualStart, accrualEnd, payment, exCouponDate, isExCoupon,
                accrualFactor, coupon, principal, asset.DayCountConvention));
        }

        return cashflows;
    }

    private static DateTime ResolveMaturityDate(AssetInput asset, DateTime valuationDate)
    {
        if (asset.MaturityDate.HasValue)
        {
            return asset.MaturityDate.Value.Date;
        }

        // Without a maturity date, MaturityYears is converted at 365.25 days and rounded, with at
        // least one day; for example, 2.5 years gives 913 days.
        int days = Math.Max(1, (int)Math.Round(Math.Max(0, asset.MaturityYears) * 365.25));
        return valuationDate.Date.AddDays(days);
    }
}
