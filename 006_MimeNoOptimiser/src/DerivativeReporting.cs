/*
 * Turns the optimiser's solution vector into swap report rows. For each built swap it scales the
 * chosen amount in x to a contract notional and finds the swap's PAY and RECEIVE legs in the
 * input. It then appends one holding row and one cashflow row per precomputed flow to the result,
 * and adds each swap's gross notional at today's FX to a running base-currency total.
 */
namespace MimeNo.Optimiser;

public static class DerivativeReporting
{
    public static void Fill(BuiltModel b, double[] x, RunResult result)
    {
        var input = b.Input;
        foreach (var sw in b.Swaps)
        {
            var spec = sw.Spec;
            // A negative solver value is clamped to zero before scaling, so no holding is reported
            // short.
            double n = Math.Max(0.0, x[sw.Variable]) * sw.LocalPerUnit;   // contract currency
            var legs = input.SwapLegs.Where(l => l.SwapId.Equals(spec.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Single throws unless the swap has exactly one PAY and one RECEIVE leg; the
            // validator's leg-count check ensures this.
            var pay = legs.Single(l => l.Direction == "PAY");
            var rec = legs.Single(l => l.Direction == "RECEIVE");
            // Fee is in basis points of notional, e.g. n = 1,000,000 and FeeBp = 5 give 500 of fee
            // cash.
            double feeCash = n * spec.FeeBp / 10000.0;
            double upfrontCash = n * sw.UpfrontPer100 / 100.0;
            double gross = n * input.FxFor(spec.NotionalCurrency);
            result.GrossSwapNotionalBase += gross;
            result.SwapHoldings.Add(new SwapHoldingResult(spec.Id, spec.Type, spec.NotionalCurrency,
                spec.CashflowSource, n, gross, n * pay.NotionalRatio, pay.Currency,
                n * rec.NotionalRatio, rec.Currency, upfrontCash, feeCash,
                n * sw.LegPvPer100Base / 100.0,
                n * sw.LegPvPer100Base / 100.0 + (upfrontCash - feeCash) * input.FxFor(spec.NotionalCurrency),
                n * sw.ForecastPvPer100Base / 100.0 + (upfrontCash - feeCash) * input.FxFor(spec.NotionalCurrency)));
            foreach (var flow in sw.Flows)
            {
                var leg = legs.Single(l => l.LegId.Equals(flow.LegId, StringComparison.OrdinalIgnoreCase));
                double cash = n * flow.Per100 / 100.0;
                // Each flow is converted at the FX for its own date, not at the FxFor rate used
                // for the holding totals above.
                double fxFlow = PlanningMath.Fx(input, flow.Currency, flow.Date);
                result.SwapCashflows.Add(new SwapCashflowResult(spec.Id, flow.LegId, flow.Currency,
                    flow.Date, n, n * leg.NotionalRatio, flow.Per100, cash, fxFlow, cash * fxFlow));
            }
        }
    }
}
