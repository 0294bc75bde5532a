/*
 * Discounts a sequence of cashflows to one present value by dividing each amount by (1 + rate)
 * raised to its time in years. Asset flows use the curve set's asset discount rate with a
 * valuation spread. Liability flows use the RFRVA curve when useVa is set, otherwise the RFR
 * curve, plus a flat additional rate.
 */
namespace MimeNo.Engine;

using MimeNo.Models;

public static class PresentValue
{
    public static double AssetPv(IEnumerable<Cashflow> cashflows, CurveSet curves, Regime regime, string currency,
        double valuationSpread, CurveScenario interestScenario)
    {
        var pv = 0d;
        foreach (var cashflow in cashflows)
        {
            var rate = curves.AssetDiscountRate(regime, currency, interestScenario, cashflow.TimeYears, valuationSpread);
            // Example: 100 at 2 years with a rate of 0.03 adds 100 / 1.0609, about 94.26. An empty
            // sequence gives 0.
            pv += cashflow.Amount / Math.Pow(1d + rate, cashflow.TimeYears);
        }
        return pv;
    }

    /// <summary>The discount factor AssetPv applies to a cashflow at timeYears: the asset discount
    /// rate (market swap plus the valuation spread) under the scenario, compounded annually.</summary>
    public static double Discount(Regime regime, CurveSet curves, string currency, double timeYears,
        double valuationSpread, CurveScenario interestScenario)
        => 1d / Math.Pow(1d + curves.AssetDiscountRate(regime, currency, interestScenario, timeYears, valuationSpread), timeYears);

    public static double LiabilityPv(IEnumerable<Cashflow> cashflows, CurveSet curves, Regime regime, string currency,
        bool useVa, CurveScenario scenario, double additionalRate = 0d)
    {
        var curveType = useVa ? CurveType.RFRVA : CurveType.RFR;
        var pv = 0d;
        foreach (var cashflow in cashflows)
        {
            // The additional rate shifts every flow's curve rate by the same amount before
            // compounding.
            var rate = curves.Rate(regime, currency, curveType, scenario, cashflow.TimeYears) + additionalRate;
            pv += cashflow.Amount / Math.Pow(1d + rate, cashflow.TimeYears);
        }
        return pv;
    }
}
