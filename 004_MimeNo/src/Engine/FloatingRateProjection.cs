/*
 * Projects floating-rate coupon index rates. IndexRate is the entry point: a period that has
 * already started uses the asset's known fixing, and any later period gets a simple forward rate.
 * That forward rate comes from ForwardRate, which turns zero rates from the chosen curve into
 * annually compounded discount factors. ProjectionZeroRate resolves the curve name, reads the
 * market swap or RFR zero rate and adds the optional per-tenor shift. All members are static, so
 * no state is shared between calls.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Floating-rate coupon index projection on either the market swap curve or the risk-free curve. A known
/// fixing applies to the period already in progress; later periods use the forward rate of the projection curve.</summary>
public static class FloatingRateProjection
{
    public const string MarketSwapCurve = "Market swap";
    public const string RiskFreeCurve = "Risk-free";
    public static readonly string[] ProjectionCurves = [MarketSwapCurve, RiskFreeCurve];

    /// <summary>
    /// Null, blank or unrecognised text yields the market swap curve; only unrecognised text
    /// returns false. NormalizeProjectionCurve ignores that flag, so unknown names silently fall
    /// back to the market swap curve.
    /// </summary>
    public static bool TryNormalizeProjectionCurve(string? value, out string curve)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0 || text.Equals(MarketSwapCurve, StringComparison.OrdinalIgnoreCase) || text.Equals("MarketSwap", StringComparison.OrdinalIgnoreCase) || text.Equals("Swap", StringComparison.OrdinalIgnoreCase))
        {
            curve = MarketSwapCurve;
            return true;
        }
        if (text.Equals(RiskFreeCurve, StringComparison.OrdinalIgnoreCase) || text.Equals("Risk free", StringComparison.OrdinalIgnoreCase) || text.Equals("RFR", StringComparison.OrdinalIgnoreCase) || text.Equals("OIS", StringComparison.OrdinalIgnoreCase))
        {
            curve = RiskFreeCurve;
            return true;
        }
        curve = MarketSwapCurve;
        return false;
    }

    public static string NormalizeProjectionCurve(string? value)
    {
        TryNormalizeProjectionCurve(value, out var curve);
        return curve;
    }

    public static double? KnownFixing(AssetInput asset)
    {
        // A finite explicit fixing wins; otherwise a nonzero CouponRate stands in as the fixing,
        // so a zero coupon rate means there is no known fixing.
        if (asset.CurrentIndexFixing is { } fixing && double.IsFinite(fixing)) return fixing;
        return Math.Abs(asset.CouponRate) > 1e-12 ? asset.CouponRate : null;
    }

    public static double CurrentCouponForAccrual(AssetInput asset) => (KnownFixing(asset) ?? 0.0) + asset.FloatingMargin;

    public static double ProjectionZeroRate(CurveSet curves, Regime regime, string currency,
                                            CurveScenario scenario, double tenorYears, string projectionCurve,
                                            Func<double, double>? shift)
    {
        // Tenor is floored at 1e-6 years, so the curve is never queried at zero or a negative
        // tenor.
        var tenor = Math.Max(1e-6, tenorYears);
        var rate = NormalizeProjectionCurve(projectionCurve) == RiskFreeCurve
            ? curves.Rate(regime, currency, CurveType.RFR, scenario, tenor)
            : curves.MarketSwapRate(regime, currency, scenario, tenor);
        return rate + (shift?.Invoke(tenor) ?? 0.0);
    }

    /// <summary>
    /// Annual compounding: a 5% zero rate over 2 years gives 1.05^-2 ≈ 0.907. The base is floored
    /// at 1e-9, so rates at or below -100% still give a finite factor.
    /// </summary>
    public static double DiscountFactor(double zeroRate, double years) => years <= 0 ? 1.0 : Math.Pow(Math.Max(1e-9, 1.0 + zeroRate), -years);

    /// <summary>Forward rate from year fraction <paramref name="startYears"/> to <paramref name="endYears"/>, simple over
    /// the period; the period is at least one day on the 365.25 clock.</summary>
    public static double ForwardRate(Func<double, double> zeroRate, double startYears, double endYears)
    {
        var start = Math.Max(0.0, startYears);
        // The end is kept at least one day after the start, so the division is never by zero.
        // Example with a flat 4% curve, start 0 and end 1: dfStart = 1 and dfEnd = 1/1.04, so the
        // forward rate is (1.04 - 1) / 1 = 4%.
        var end = Math.Max(start + 1.0 / 365.25, endYears);
        var dfStart = start <= 1e-10 ? 1.0 : DiscountFactor(zeroRate(start), start);
        var dfEnd = DiscountFactor(zeroRate(end), end);
        return (dfStart / Math.Max(1e-12, dfEnd) - 1.0) / (end - start);
    }

    public static double MarketSwapForward(CurveSet curves, Regime regime, string currency, CurveScenario scenario,
                                           double startYears, double endYears, Func<double, double>? shift)
        => ForwardRate(tenor => ProjectionZeroRate(curves, regime, currency, scenario, tenor, MarketSwapCurve, shift), startYears, endYears);

    public static (double Rate, bool KnownFixing) IndexRate(CurveSet curves, Regime regime, AssetInput asset,
                                                            CurveScenario scenario, double startYears, double endYears,
                                                            Func<double, double>? shift)
    {
        // The 1e-9 threshold matches CouponPeriod.IsInProgress, so only the period in progress
        // uses the fixing.
        if (startYears <= 1e-9 && KnownFixing(asset) is { } fixing) return (fixing, true);
        var currency = asset.Currency;
        var curve = asset.FloatingProjectionCurve;
        return (ForwardRate(tenor => ProjectionZeroRate(curves, regime, currency, scenario, tenor, curve, shift), startYears, endYears), false);
    }
}
