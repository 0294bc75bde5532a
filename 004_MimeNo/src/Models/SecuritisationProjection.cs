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
    /// Per hypothesis and payment date: principal invested, accrued coupon invested, NAV at
    /// investment, and the invested instrument's modified duration in years.
    /// </summary>
    public List<(int Hypothesis, DateTime PaymentDate, double InvestedPrincipal, double InvestedAccruedCoupon, double NavAtInvestment, double ModifiedDurationYears)>
        InvestedCashflows { get; set; } = new();

    /// <summary>
    /// Invested principal weighted by non-negative modified duration, divided by the total duration
    /// weight; zero when there is no duration weight.
    /// </summary>
    public double EffectiveMaturity =>
        InvestedCashflows.Sum(x => Math.Max(0d, x.ModifiedDurationYears)) is var weight && !(weight <= 1e-12)
            ? InvestedCashflows.Sum(x => x.InvestedPrincipal * Math.Max(0d, x.ModifiedDurationYears)) / weight
            : 0d;
}
