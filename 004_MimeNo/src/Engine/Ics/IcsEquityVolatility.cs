/*
 * Prices an equity option with Black-Scholes at its current implied volatility and again with the
 * Table 18 stress added, and reports the fall in value as the volatility loss. TryOptionLoss
 * checks the derivative and gathers the remaining maturity, the settlement-currency risk-free rate
 * and the FX rate to reporting currency. It then calls BlackScholes twice, which in turn relies on
 * NormalCdf. Input failing any of these checks makes TryOptionLoss return false with a null
 * result.
 */
using System.Diagnostics.CodeAnalysis;
using MimeNo.Models;

#nullable enable
namespace MimeNo.Engine.Ics;

/// <summary>
/// Independent equity volatility risk. The regulatory stress is a
/// max-loss scenario: increase the implied volatility by the Table 18 stress
/// for the option's remaining maturity.
/// </summary>
internal static class IcsEquityVolatility
{
    internal static bool TryOptionLoss(RunModel run, DerivativeInput d,
        IcsCurveSet curves, [NotNullWhen(true)] out OptionVolatilityResult? result)
    {
        result = null;
        if (!DerivativeCatalog.IsOption(d.DerivativeType))
            return false;
        var terms = d.BroaderTerms;
        if (!terms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase))
            return false;

        double years;
        // Only InvalidOperationException and ArgumentException from the maturity calculation
        // become false; other exceptions propagate.
        try { years = IcsDerivativeInterestValuation.RemainingMaturity(run, d); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return false; }
        if (!double.IsFinite(years) || years <= 0)
            return false;
        // Written as !(x > 0) so that a NaN spot or strike is also rejected. Zero volatility is
        // allowed and is priced by the intrinsic branch of BlackScholes.
        if (!(terms.UnderlyingSpot > 0) || !(terms.StrikePrice > 0)
            || !double.IsFinite(terms.Volatility) || terms.Volatility < 0
            || !double.IsFinite(terms.IncomeYield)
            || !double.IsFinite(terms.Quantity)
            || !double.IsFinite(terms.ContractMultiplier))
        {
            return false;
        }

        // A rate of -1 or below is rejected because ln(1 + rate) below needs a positive argument.
        // Example: rate 0.03 gives r = ln(1.03) ≈ 0.02956.
        if (!curves.TryRate(terms.SettlementCurrency, IcsCurveType.RFR, years, out var rate,
                IcsLiabilityBucket.General) || rate <= -1)
        {
            return false;
        }

        if (!FxConverter.TryRate(run, terms.SettlementCurrency,
                run.ReportingCurrency, out var fx) || !(fx > 0))
        {
            return false;
        }

        // Constant-rate Black-Scholes model with Table 18 implied-volatility
        // increase. Discrete settlement-currency RFR rates are converted to
        // continuous compounding for the Black-Scholes formula.
        var r = Math.Log(1 + rate);
        // Table 18 is a single banding by remaining maturity.
        var stress = IcsCalibration2024.EquityVolatilityAbsoluteStress(years);
        // Any option type other than "Call Option" is priced as a put.
        var call = d.DerivativeType.Equals("Call Option", StringComparison.OrdinalIgnoreCase);
        // Scales the per-unit price into a signed position value in reporting currency. A
        // Black-Scholes price never falls as volatility rises. So baseValue - stressed is zero or
        // negative when this multiplier is positive, and zero or positive when it is negative.
        var sign = BroaderDerivativeCatalog.PositionSign(terms.Position)
                   * terms.Quantity * terms.ContractMultiplier * fx;
        var baseValue = BlackScholes(terms.UnderlyingSpot, terms.StrikePrice, years, r,
            terms.IncomeYield, terms.Volatility, call) * sign;
        var stressed = BlackScholes(terms.UnderlyingSpot, terms.StrikePrice, years, r,
            terms.IncomeYield, terms.Volatility + stress, call) * sign;
        if (!double.IsFinite(baseValue) || !double.IsFinite(stressed))
            return false;

        result = new OptionVolatilityResult(
            baseValue - stressed, stress, baseValue, stressed, years,
            $"Equity volatility scenario: option repriced with implied volatility {terms.Volatility:P2} and {terms.Volatility + stress:P2} (Table 18 increase {stress:P2} at {years:0.##} years); loss {(baseValue - stressed):N2}. The equity level stress still needs a supplied market equity total.");
        return true;
    }

    /// <summary>
    /// Uses a continuous income yield: df is the spot discounted at incomeYield and k the strike
    /// discounted at rate. With no volatility or time left, it returns the discounted intrinsic
    /// value. Example: spot 100, strike 100, 1 year, zero rate and yield, volatility 0.2 give total
    /// 0.2, d1 0.1 and d2 -0.1. The call is then ≈ 100 × (0.5398 − 0.4602) ≈ 7.97.
    /// </summary>
    internal static double BlackScholes(double spot, double strike, double years,
        double rate, double incomeYield, double volatility, bool call)
    {
        var df = spot * Math.Exp(-incomeYield * years);
        var k = strike * Math.Exp(-rate * years);
        if (volatility <= 0 || years <= 0)
            return call ? Math.Max(0, df - k) : Math.Max(0, k - df);
        var total = volatility * Math.Sqrt(years);
        var d1 = (Math.Log(spot / strike)
                  + (rate - incomeYield + 0.5 * volatility * volatility) * years) / total;
        var d2 = d1 - total;
        return call ? df * NormalCdf(d1) - k * NormalCdf(d2)
            : k * NormalCdf(-d2) - df * NormalCdf(-d1);
    }

    /// <summary>
    /// Computes the tail probability for |x| and uses symmetry, returning 1 - tail for positive x.
    /// Beyond 37 the tail is taken as zero; the two remaining ranges use a rational polynomial and
    /// a continued fraction.
    /// </summary>
    internal static double NormalCdf(double x)
    {
        // West (2005) numerical approximation of the standard normal CDF.
        var z = Math.Abs(x);
        double tail;
        if (z > 37)
        {
            tail = 0;
        }
        else
        {
            var e = Math.Exp(-z * z / 2);
            if (z < 7.07106781186547)
            {
                var n = ((((((0.0352624965998911 * z + 0.700383064443688) * z + 6.37396220353165) * z + 33.912866078383) * z + 112.079291497871) * z + 221.213596169931) * z + 220.206867912376);
                var d = ((((((0.0883883476483184 * z + 1.75566716318264) * z + 16.064177579207) * z + 86.7807322029461) * z + 296.564248779674) * z + 637.333633378831) * z + 793.826512519948) * z + 440.413735824752;
                tail = e * n / d;
            }
            else
            {
                var f = z + 0.65;
                f = z + 4 / f;
                f = z + 3 / f;
                f = z + 2 / f;
                f = z + 1 / f;
                tail = e / f / 2.506628274631;
            }
        }
        return x > 0 ? 1 - tail : tail;
    }

    /// <summary>
    /// Model-derived option loss, in the run reporting currency.
    /// </summary>
    internal sealed record OptionVolatilityResult(double Loss, double Stress,
        double BaseValue, double StressedValue, double Maturity, string Note);
}
