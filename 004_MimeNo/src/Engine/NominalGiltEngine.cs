/*
 * Builds the cash flow schedule of a fixed-rate bullet UK gilt or US Treasury from the valuation
 * date, which the constructor truncates to a date and shares with every call. Generate rejects
 * government bonds that are not semi-annual, fixed-rate and bullet. It works out maturity and gets
 * coupon dates stepping back six months from maturity. It moves each date to a business day in the
 * resolved financial centre and emits one row per date, with a half-year coupon and principal only
 * on the maturity row.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Nominal sovereign coupon bonds — UK Gilts and US Treasuries — use market annual frequency 2.
/// They are fixed-rate bullet securities paying semi-annual coupons; this engine generates that
/// schedule directly.
/// </summary>
public sealed class NominalGiltEngine
{
    private readonly DateTime _valuationDate;

    public NominalGiltEngine(DateTime valuationDate)
    {
        _valuationDate = valuationDate.Date;
    }

    public List<AssetCashflowDetail> Generate(AssetInput asset)
    {
        // Assets that are not gilts or Treasuries, and any notional of zero or less, get an empty
        // schedule rather than an error.
        if (!IsNominalGovernmentBond(asset) || asset.Notional <= 0)
        {
            return [];
        }
        if (asset.CouponFrequency != 2)
        {
            throw new InvalidOperationException($"Nominal government bond '{asset.Name}' must use semi-annual coupon frequency 2.");
        }
        if (asset.IsFloating)
        {
            throw new InvalidOperationException($"Nominal government bond '{asset.Name}' must be fixed-rate.");
        }
        if (asset.AnnualPrepayment != 0 || asset.AnnualAmortisation != 0)
        {
            throw new InvalidOperationException($"Nominal government bond '{asset.Name}' must use bullet principal with no prepayment or scheduled amortisation.");
        }
        // With no MaturityDate, maturity is MaturityYears times 365.25 days, rounded to even. For
        // example, 2 years gives 730.5, which rounds to 730 days. Negative or zero years give the
        // valuation date, so the bond returns an empty schedule.
        var maturity = asset.MaturityDate?.Date ?? _valuationDate.AddDays(Math.Round(Math.Max(0, asset.MaturityYears) * 365.25));
        if (maturity <= _valuationDate)
        {
            return [];
        }
        // An explicit maturity date lets CouponSchedule decide the end-of-month rule. A derived
        // maturity applies it only when the flag is set and maturity falls on a month end.
        var scheduledDates = CouponSchedule.DatesBackFromMaturity(
            maturity,
            _valuationDate,
            6,
            asset.MaturityDate is not null ? CouponSchedule.UsesEndOfMonthRule(asset, maturity) : asset.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturity));
        var nextCouponExcluded = CouponSchedule.IsNextCouponExcluded(asset, _valuationDate);
        var exDividendCentre = FinancialCentreCalendarEngine.ResolveFinancialCentre(asset.FinancialCentre, asset.Currency);
        var rows = new List<AssetCashflowDetail>(scheduledDates.Count);
        for (var period = 0; period < scheduledDates.Count; period++)
        {
            var scheduledDate = scheduledDates[period];
            var paymentDate = FinancialCentreCalendarEngine.AdjustBusinessDay(
                scheduledDate,
                FixedIncomeQuoteEngine.ResolvePaymentBusinessDayConvention(asset),
                exDividendCentre,
                asset.Currency,
                asset.AdditionalHolidayDates,
                asset.AdditionalBusinessDates);
            // Time runs to the business-day-adjusted payment date, floored at zero.
            var time = Math.Max(0.0, (paymentDate - _valuationDate).TotalDays / 365.25);
            // Only the first row, the next coupon, can be ex-dividend. Its coupon is zeroed but
            // any principal is kept.
            var exDividend = nextCouponExcluded && period == 0;
            // Half the annual coupon: a notional of 100 at 4% pays 2.0.
            var coupon = exDividend ? 0.0 : asset.Notional * asset.CouponRate / 2.0;
            // Principal is matched on the unadjusted scheduled date, so a maturity rolled off a
            // holiday still carries it.
            var principal = scheduledDate == maturity ? asset.Notional : 0.0;
            rows.Add(new AssetCashflowDetail
            {
                Period = period + 1,
                PaymentDate = paymentDate,
                TimeYears = time,
                OpeningPrincipal = asset.Notional,
                ScheduledAmortisation = principal,
                Prepayment = 0.0,
                ClosingPrincipal = scheduledDate == maturity ? 0.0 : asset.Notional,
                CouponRate = asset.CouponRate,
                CouponCashflow = coupon,
                PrincipalCashflow = principal,
                TotalCashflow = coupon + principal,
                AccrualStartYears = Math.Max(0, time) - 0.5,
                AccrualYears = 0.5,
                CouponNote = exDividend
                    ? "Settlement is in the ex-dividend period, so this coupon goes to the previous holder and is excluded"
                    : string.Empty
            });
        }
        return rows;
    }

    public static bool IsNominalGilt(AssetInput asset) =>
        string.Equals(asset.AssetClass, "Nominal gilt", StringComparison.OrdinalIgnoreCase);

    public static bool IsUsTreasury(AssetInput asset) =>
        string.Equals(asset.AssetClass, "US Treasury", StringComparison.OrdinalIgnoreCase);

    public static bool IsNominalGovernmentBond(AssetInput asset) =>
        IsNominalGilt(asset) || IsUsTreasury(asset);
}
