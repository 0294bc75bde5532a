/*
 * Derives yield to maturity by bisection on the discounted-cashflow price equation, then Macaulay
 * and modified duration by discounting the same cashflows at that yield. Effective duration and
 * convexity come from central differences over caller-supplied valuations with rates shifted by
 * EffectiveShock in each direction.
 */
namespace MimeNo.Engine;

using MimeNo.Models;

public sealed record FixedIncomeAnalyticsResult(double YieldToMaturity, double MacaulayDuration, double ModifiedDuration, double EffectiveDuration, double Convexity);

public static class FixedIncomeAnalytics
{
    public const double EffectiveShock = 0.0025;

    public static FixedIncomeAnalyticsResult Calculate(IReadOnlyList<Cashflow> baseCashflows, double yieldPrice, double baseValuation, double valueDownRates, double valueUpRates)
    {
        // Empty cashflows, or a price or valuation that is negative or near zero, give an all-zero
        // result rather than being divided by.
        if (baseCashflows.Count == 0 || yieldPrice <= 1e-12 || baseValuation <= 1e-12)
        {
            return new FixedIncomeAnalyticsResult(0, 0, 0, 0, 0);
        }

        var ytm = SolveYield(baseCashflows, yieldPrice);
        var weighted = baseCashflows.Sum(cf => cf.Amount / Math.Pow(Math.Max(1e-9, 1 + ytm), Math.Max(0, cf.TimeYears)));
        var macaulay = weighted <= 1e-12
            ? 0.0
            : baseCashflows.Sum(cf => cf.TimeYears * cf.Amount / Math.Pow(Math.Max(1e-9, 1 + ytm), Math.Max(0, cf.TimeYears))) / weighted;
        var modified = Math.Abs(1 + ytm) < 1e-12 ? 0.0 : macaulay / (1 + ytm);
        var shock = EffectiveShock;
        // Central difference over a shift of EffectiveShock each way: base 100, down 100.5 and up
        // 99.5 give 1.0 / (2 × 100 × 0.0025) = 2.
        var effectiveDuration = (valueDownRates - valueUpRates) / (2 * baseValuation * shock);
        var convexity = (valueDownRates + valueUpRates - 2 * baseValuation) / (baseValuation * shock * shock);
        return new FixedIncomeAnalyticsResult(ytm, macaulay, modified, effectiveDuration, convexity);
    }

    public static double SolveYield(IReadOnlyList<Cashflow> cashflows, double price)
    {
        if (cashflows.Count == 0 || price <= 0) return 0;

        double FailureOnlyAtBound() => RootSolver.TrySolveBisection(
            y => { var onePlus = Math.Max(1e-9, 1 + y); return cashflows.Sum(cf => cf.Amount / Math.Pow(onePlus, Math.Max(0, cf.TimeYears))) - price; },
            -0.9999, 100, out var fallback, 1e-10, 200)
            ? fallback
            : 0;

        // Bisection searches yields from -0.99 to 10 first. If that fails, it retries over -0.9999
        // to 100, and returns 0 when both fail.
        return RootSolver.TrySolveBisection(
            y => { var onePlus = Math.Max(1e-9, 1 + y); return cashflows.Sum(cf => cf.Amount / Math.Pow(onePlus, Math.Max(0, cf.TimeYears))) - price; },
            -0.99, 10, out var solved, 1e-10, 200)
            ? solved
            : FailureOnlyAtBound();
    }
}
