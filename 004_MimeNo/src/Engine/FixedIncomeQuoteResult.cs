namespace MimeNo.Engine;

/// <summary>
/// C9 — the market price-quote convention for a fixed-income position.
///
/// A bond is not quoted the way an equity is. The *clean* price is the
/// present value of the remaining cashflows discounted at the yield,
/// but the buyer also pays the seller's share of the coupon earned
/// since the last payment, the *accrued interest*. That share is paid
/// over at settlement, so the *dirty* price is what the buyer actually
/// hands over; the *clean* price is what the market quotes on the
/// curve and strips out from the headline number. Quoting the clean
/// price per 100 is the convention practitioners expect to see on a
/// fixed-income line, and the components on the line make the
/// decomposition explicit.
///
/// Each line carries
/// [SettlementDate] (today), [PreviousCouponDate],
/// [NextCouponDate], [NextPaymentDate], [ExCouponDate],
/// [IsExCoupon], [CleanPricePer100],
/// [AccruedInterestPer100], [DirtyPricePer100] and an
/// [Explanation] the report renders verbatim. There is no
/// [SourceTable]: the method sentence is the honest record.
/// Not applicable to equities or cash-flow rights.
/// </summary>
/// <param name="Applicable">true for fixed-income positions (bonds, deposits, tranches).</param>
/// <param name="SettlementDate">The as-of date the quote is struck on (today).</param>
/// <param name="PreviousCouponDate">The previous coupon date (null if unknown/not applicable).</param>
/// <param name="NextCouponDate">The next coupon date (null if unknown/not applicable).</param>
/// <param name="NextPaymentDate">The date the buyer pays to the seller.</param>
/// <param name="ExCouponDate">The ex-coupon date, or null when none applies.</param>
/// <param name="IsExCoupon">true if settlement falls inside the ex-coupon window.</param>
/// <param name="CleanPricePer100">The clean price per 100 (curve quote).</param>
/// <param name="AccruedInterestPer100">The accrued interest per 100 (seller's share travelling over).</param>
/// <param name="DirtyPricePer100">the dirty price per 100 (what the buyer pays).</param>
/// <param name="Explanation">Verbatim method sentence rendering this convention.</param>
public sealed record FixedIncomeQuoteResult(
    bool Applicable,
    DateTime SettlementDate,
    DateTime? PreviousCouponDate,
    DateTime? NextCouponDate,
    DateTime? NextPaymentDate,
    DateTime? ExCouponDate,
    bool IsExCoupon,
    double CleanPricePer100,
    double AccruedInterestPer100,
    double DirtyPricePer100,
    string Explanation);
