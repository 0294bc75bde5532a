namespace MimeNo.Models;

/// <summary>
/// Bond-level output of a securitisation waterfall: pool projection rows, per-bond waterfall rows,
/// and the cashflows invested per hypothesis and payment date.
/// </summary>
public sealed class SecuritisationProjection
{
    /// <summary>Pool stream rows.</summary>
    public List<SecuritisationPoolProjectionRow> PoolRows { get; set; } = new();

    /// <summary>Per-bond waterfall rows.</summary>
    public List<SecuritisationWaterfallRow> WaterfallRows { get; set; } = new();

    /// <summary>
    /// Per payment period of the invested tranche, the held share of its cashflows: the coupon
    /// (interest plus prepayment premiums), the principal net of draws, and their total.
    /// </summary>
    public List<(int Period, DateTime PaymentDate, double TimeYears, double CouponCashflow, double PrincipalCashflow, double TotalCashflow)>
        InvestedCashflows { get; set; } = new();

    /// <summary>
    /// Weighted average life: payment times weighted by the positive principal repaid, divided by
    /// that principal; zero when no principal is repaid.
    /// </summary>
    public double EffectiveMaturity =>
        InvestedCashflows.Sum(x => Math.Max(0d, x.PrincipalCashflow)) is var weight && !(weight <= 1e-12)
            ? InvestedCashflows.Sum(x => x.TimeYears * Math.Max(0d, x.PrincipalCashflow)) / weight
            : 0d;
}
