namespace MimeNo.Engine;

using System;

/// <summary>
/// One coupon accrual period of a fixed-income asset, measured in years on a 365.25-day clock.
///
/// <para><see cref="StartDate"/>/<see cref="EndDate"/> are nullable because a schedule built from a term in years
/// carries only relative year figures. Date-based schedules always populate both.</para>
///
/// <para><see cref="IsFinal"/> marks the last period, the one that ends at maturity.</para>
/// </summary>
public sealed record CouponPeriod(
    int Number,
    DateTime? StartDate,
    DateTime? EndDate,
    double StartYears,
    double EndYears,
    bool IsFinal)
{
    /// <summary>Year fraction of the coupon accrual itself (end minus start).</summary>
    public double AccrualYears => EndYears - StartYears;

    /// <summary>True when this period has already started at the valuation date and therefore owes a full coupon at its end.</summary>
    public bool IsInProgress => StartYears <= 1e-9;
}
