using System;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Per-asset dirty/clean/accrued quote handling for FIXED_INCOME assets. Price tables
/// of sovereign products often quote a clean price (or a "real clean price" for index-linked
/// issues); the run works with the dirty (cum-coupon) price and now reconciles the three.
/// </summary>
public static class FixedIncomeQuoteEngine
{
    public const string RealCleanPrice = "Real clean price";

    /// <summary>Whether the asset carries a clean-price quote that must be reconciled into the dirty price.</summary>
    public static bool NeedsReconciliation(AssetInput asset)
    {
        // Null or blank bases, and the default dirty basis, need no reconciliation.
        var basis = (asset.PriceQuoteBasis ?? string.Empty).Trim();
        return basis.Equals("Clean price", StringComparison.OrdinalIgnoreCase)
            || basis.Equals(RealCleanPrice, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsApplicable(AssetInput asset)
    {
        var assetClass = (asset.AssetClass ?? string.Empty).Trim();
        // Matching is by case-insensitive substring. Any class name that contains one of these
        // words, for example "ILS" or "loan" inside a longer name, counts as fixed income.
        return assetClass.Contains("bond", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("gilt", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("Treasury", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("TIPS", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("debt", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("loan", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("mortgage", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("securitisation", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("structured", StringComparison.OrdinalIgnoreCase)
            || assetClass.Contains("ILS", StringComparison.OrdinalIgnoreCase);

    }

    /// <summary>
    /// The ex-coupon business-day count actually used by the quote engine. "Auto by
    /// product" resolves by class: 7 for nominal gilts and inflation-linked gilts, 0 for
    /// everything else.
    /// </summary>
    public static int ResolveExCouponBusinessDays(AssetInput asset)
    {
        // A null convention defaults to the product-based rule. Unrecognised values fall through
        // to it as well.
        var convention = (asset.ExCouponConvention ?? "Auto by product").Trim();
        if (convention.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (convention.Equals("Custom business days", StringComparison.OrdinalIgnoreCase))
        {
            // Negative custom counts are clamped to 0, which means no ex-coupon period.
            return Math.Max(0, asset.ExCouponBusinessDays);
        }

        return NominalGiltEngine.IsNominalGilt(asset)
            || InflationLinkedGiltEngine.IsInflationLinkedGilt(asset)
                ? 7
                : 0;
    }

    /// <summary>
    /// The coupon-payment business-day convention actually applied. Gilt, US Treasury
    /// and TIPS coupon payments that fall on a non-business day are adjusted to the next
    /// business day (Following). Other assets keep the configured convention.
    /// </summary>
    public static string ResolvePaymentBusinessDayConvention(AssetInput asset)
    {
        if (NominalGiltEngine.IsNominalGilt(asset)
            || InflationLinkedGiltEngine.IsInflationLinkedGilt(asset)
            || NominalGiltEngine.IsUsTreasury(asset)
            || InflationLinkedGiltEngine.IsUsTips(asset))
        {
            return "Following";
        }

        return string.IsNullOrWhiteSpace(asset.BusinessDayConvention)
            ? "Unadjusted"
            : asset.BusinessDayConvention;
    }

    public static FixedIncomeQuoteResult Calculate(AssetInput asset, DateTime valuationDate)
        => Calculate(asset, valuationDate, null);

    public static FixedIncomeQuoteResult Calculate(AssetInput asset, DateTime valuationDate, RunModel? run)
    {
        if (!IsApplicable(asset))
        {
            // For families not covered here, clean equals dirty, accrued is 0, and the settlement
            // date is the valuation date.
            return new FixedIncomeQuoteResult(
                false,
                valuationDate.Date,
                null,
                null,
                null,
                null,
                false,
                asset.DirtyPricePer100,
                0.0,
                asset.DirtyPricePer100,
                "Clean price and accrued interest are not applicable to this asset family.");
        }

        var financialCentre = FinancialCentreCalendarEngine.ResolveFinancialCentre(asset.FinancialCentre, asset.Currency);
        var settlement = FinancialCentreCalendarEngine.AddBusinessDays(
            valuationDate.Date,
            Math.Max(0, asset.SettlementDays),
            financialCentre,
            asset.Currency,
            asset.AdditionalHolidayDates,
            asset.AdditionalBusinessDates);
        // The settlement date is rolled with the asset's own convention. The payment date further
        // down uses ResolvePaymentBusinessDayConvention instead.
        settlement = FinancialCentreCalendarEngine.AdjustBusinessDay(
            settlement,
            asset.BusinessDayConvention,
            financialCentre,
            asset.Currency,
            asset.AdditionalHolidayDates,
            asset.AdditionalBusinessDates);

        // Guards against division by zero in the period length, and a non-positive frequency is
        // treated as annual.
        var frequency = Math.Max(1, asset.CouponFrequency);
        var (previousCoupon, nextCoupon) = ResolveCouponPeriod(asset, settlement, frequency);
        var couponRate = ResolveCurrentCouponRate(asset);
        var accrued = 0.0;
        DateTime? adjustedPayment = null;
        DateTime? exCouponDate = null;
        var exCoupon = false;

        if (nextCoupon.HasValue)
        {
            // Determination order: the coupon payment date is adjusted for non-business
            // days FIRST, and the ex-coupon date is counted off the ADJUSTED payment date.
            // The convention on the asset does not govern coupon payment adjustments.
            var paymentConvention = ResolvePaymentBusinessDayConvention(asset);
            adjustedPayment = FinancialCentreCalendarEngine.AdjustBusinessDay(
                nextCoupon.Value,
                paymentConvention,
                financialCentre,
                asset.Currency,
                asset.AdditionalHolidayDates,
                asset.AdditionalBusinessDates);

            var exCouponDays = ResolveExCouponBusinessDays(asset);
            if (exCouponDays > 0)
            {
                exCouponDate = FinancialCentreCalendarEngine.SubtractBusinessDays(
                    adjustedPayment.Value,
                    exCouponDays,
                    financialCentre,
                    asset.Currency,
                    asset.AdditionalHolidayDates,
                    asset.AdditionalBusinessDates);
                // Both bounds are strict. On the ex-coupon date itself the holder is still
                // entitled, and on the payment date the holding is not treated as ex.
                exCoupon = settlement > exCouponDate.Value && settlement < adjustedPayment.Value;
            }
        }

        // Accrual needs settlement strictly inside the period. Settlement on a coupon date, or a
        // zero coupon rate, leaves accrued at 0.
        if (previousCoupon.HasValue && nextCoupon.HasValue && settlement > previousCoupon.Value && settlement < nextCoupon.Value && couponRate != 0.0)
        {
            // When no accrual start is supplied the accrual window starts at the
            // previous coupon date.
            var accrualStart = asset.AccrualStartDate?.Date ?? previousCoupon.Value;
            // A supplied accrual start after settlement would give negative accrual, so it falls
            // back to the previous coupon. One before the previous coupon stands (a long first
            // coupon) only until the supplied next coupon date has passed; after that it belongs to
            // an earlier period and falls back too.
            if (accrualStart > settlement
                || (accrualStart < previousCoupon.Value && asset.NextCouponDate is { } anchor && nextCoupon.Value > anchor.Date))
            {
                accrualStart = previousCoupon.Value;
            }

            var accruedYearFraction = DayCountConventionEngine.YearFraction(
                accrualStart,
                settlement,
                asset.DayCountConvention,
                previousCoupon,
                nextCoupon,
                frequency);
            accrued = 100.0 * couponRate * accruedYearFraction;
            if (exCoupon)
            {
                var exCouponAccruedYearFraction = DayCountConventionEngine.YearFraction(
                    previousCoupon.Value,
                    nextCoupon.Value,
                    asset.DayCountConvention,
                    previousCoupon,
                    nextCoupon,
                    frequency);
                // Ex-coupon accrual turns negative: a full period's coupon is taken off the
                // accrued so far. For example, 5% semi-annual 30 days before the period end gives
                // about 2.5×(150/180) − 2.5 ≈ −0.42 per 100.
                accrued -= 100.0 * couponRate * exCouponAccruedYearFraction;
            }
        }

        var priceQuoteBasis = (asset.PriceQuoteBasis ?? "Dirty price").Trim();
        var realPriceIndexNote = string.Empty;
        double cleanPrice;
        double dirtyPrice;
        if (priceQuoteBasis.Equals(RealCleanPrice, StringComparison.OrdinalIgnoreCase)
            && InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            // A real price of an index-linked government bond is quoted in REAL terms;
            // multiplying clean and accrued by the settlement index ratio gives the nominal
            // dirty price. If the index ratio is unavailable the real price is used as the
            // nominal price.
            cleanPrice = asset.CleanPricePer100;
            var indexRatio = SettlementIndexRatio(run, asset, settlement);
            // The index ratio scales both clean and accrued, but cleanPrice is kept in real terms.
            // As a result, dirty minus clean no longer equals accrued here.
            dirtyPrice = (cleanPrice + accrued) * (indexRatio ?? 1.0);
            realPriceIndexNote = indexRatio is { } rr
                ? $"; real clean price and accrued interest × index ratio {rr.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)} at settlement"
                : "; the index ratio is not available (no inflation index data): the real price is used as the nominal price";
        }
        else if (priceQuoteBasis.Equals("Clean price", StringComparison.OrdinalIgnoreCase)
                 || priceQuoteBasis.Equals(RealCleanPrice, StringComparison.OrdinalIgnoreCase))
        {
            cleanPrice = asset.CleanPricePer100;
            dirtyPrice = cleanPrice + accrued;
        }
        else
        {
            // Any other basis, including a missing one, treats the stored dirty price as
            // authoritative and derives clean from it.
            dirtyPrice = asset.DirtyPricePer100;
            cleanPrice = dirtyPrice - accrued;
        }

        var exCouponNarrative = exCouponDate.HasValue
            ? $"; ex-coupon date {exCouponDate.Value:yyyy-MM-dd}; " + (exCoupon ? "settlement is ex-coupon" : "settlement remains coupon-entitled")
            : "; no ex-coupon period";
        var narrative = $"Settlement {settlement:yyyy-MM-dd}; calendar {financialCentre}; {asset.DayCountConvention}; {frequency} coupon payment(s) per year{exCouponNarrative}{realPriceIndexNote}.";

        return new FixedIncomeQuoteResult(
            true,
            settlement,
            previousCoupon,
            nextCoupon,
            adjustedPayment,
            exCouponDate,
            exCoupon,
            cleanPrice,
            accrued,
            dirtyPrice,
            narrative);
    }

    /// <summary>Settlement-date CPI ratio, or null when the inflation data cannot resolve it.</summary>
    private static double? SettlementIndexRatio(RunModel? run, AssetInput asset, DateTime settlement)
    {
        if (run is null)
        {
            return null;
        }

        try
        {
            var ratio = new InflationLinkedGiltEngine(run).SettlementIndexRatio(asset, settlement);
            // A non-finite or non-positive ratio is treated as unavailable, so prices are never
            // scaled by zero or NaN.
            return double.IsFinite(ratio) && ratio > 0.0 ? ratio : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrite the asset's clean price, dirty price and accrued interest with the
    /// reconciled values determined at the valuation date. When the quote is not applicable
    /// the clean price is set to the dirty price and the accrued interest to zero.
    /// </summary>
    public static FixedIncomeQuoteResult ReconcileInPlace(AssetInput asset, DateTime valuationDate, RunModel? run = null)
    {
        var result = Calculate(asset, valuationDate, run);
        if (result.Applicable)
        {
            asset.CleanPricePer100 = result.CleanPricePer100;
            asset.AccruedInterestPer100 = result.AccruedInterestPer100;
            asset.DirtyPricePer100 = result.DirtyPricePer100;
            // Coupon dates are written back only when absent, so later runs anchor on the resolved
            // schedule. Existing inputs are never overwritten.
            if (!asset.AccrualStartDate.HasValue)
            {
                asset.AccrualStartDate = result.PreviousCouponDate;
            }

            if (!asset.NextCouponDate.HasValue)
            {
                asset.NextCouponDate = result.NextCouponDate;
            }
        }
        else
        {
            // The dirty price is left untouched, so clean equals dirty and accrued is 0, which
            // keeps clean + accrued = dirty.
            asset.CleanPricePer100 = asset.DirtyPricePer100;
            asset.AccruedInterestPer100 = 0.0;
        }

        return result;
    }

    private static double ResolveCurrentCouponRate(AssetInput asset)
    {
        if (asset.IsFloating)
        {
            return FloatingRateProjection.CurrentCouponForAccrual(asset);
        }

        return asset.CouponRate;
    }

    private static (DateTime? PreviousCoupon, DateTime? NextCoupon) ResolveCouponPeriod(AssetInput asset, DateTime settlement, int frequency)
    {
        // With a next coupon date on the asset, coupon dates are walked forward from
        // that anchor until they pass settlement; otherwise they are walked back from maturity.
        var monthsPerCoupon = Math.Max(1, 12 / frequency);
        if (asset.NextCouponDate.HasValue)
        {
            var anchor = asset.NextCouponDate.Value.Date;
            bool endOfMonth;
            if (asset.MaturityDate is not null)
            {
                // With a maturity date the end-of-month rule is resolved from it.
                endOfMonth = CouponSchedule.UsesEndOfMonthRule(asset, asset.MaturityDate.Value.Date);
            }
            else
            {
                endOfMonth = asset.EndOfMonthRule || CouponSchedule.IsMonthEnd(anchor);
            }

            var steps = 0;
            // Caps the walk so a far-past anchor cannot loop without end. At the cap, hi may still
            // be on or before settlement.
            const int maxSteps = 10000;
            var hi = anchor;
            // Walks forward from the anchor until the coupon date passes settlement, so settlement
            // ends up at or after lo and before hi. When the anchor is already after settlement,
            // steps stays 0 and lo is one period before the anchor.
            while (hi <= settlement && steps < maxSteps)
            {
                steps++;
                hi = CouponSchedule.CouponDate(anchor, steps * monthsPerCoupon, endOfMonth);
            }

            // Each date is rebuilt from the anchor rather than from the previous step, so
            // end-of-month rolls do not drift. With monthly steps, for example, 31 Jan then 28 Feb
            // then 31 Mar under the rule.
            var lo = CouponSchedule.CouponDate(anchor, (steps - 1) * monthsPerCoupon, endOfMonth);
            return (lo, hi);
        }

        DateTime maturity;
        if (asset.MaturityDate is not null)
        {
            maturity = asset.MaturityDate.Value.Date;
        }
        else
        {
            // Approximates maturity from a year count at 365.25 days per year, with at least one
            // day. For example, 2.5 years gives 913 days after settlement.
            var days = Math.Max(1, (int)Math.Round(asset.MaturityYears * 365.25));
            maturity = settlement.AddDays(days);
        }

        // A matured or zero-term holding has no coupon period, so accrual stays zero and ex-coupon
        // is never set.
        if (maturity <= settlement)
        {
            return (null, null);
        }

        // With a maturity date the end-of-month rule is resolved from it; otherwise the
        // asset's flag applies only when the maturity falls on a month-end date.
        var endOfMonthRule = asset.MaturityDate is not null
            ? CouponSchedule.UsesEndOfMonthRule(asset, maturity)
            : asset.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturity);
        var nextCoupon = maturity;
        // Steps back from maturity, keeping the last candidate after settlement as the next
        // coupon. If no candidate falls on or before settlement within the bound, the period is
        // left unresolved.
        for (var step = 1; step < 10000; step++)
        {
            var candidate = CouponSchedule.CouponDate(maturity, -step * monthsPerCoupon, endOfMonthRule);
            if (candidate <= settlement)
            {
                return (candidate, nextCoupon);
            }

            nextCoupon = candidate;
        }

        return (null, null);
    }
}
