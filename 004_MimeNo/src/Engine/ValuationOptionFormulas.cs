/*
 * Closed-form option prices on a forward: lognormal Black and normal Bachelier calls, puts from
 * put-call parity, and the normal density and cumulative distribution built on an erfc
 * approximation.
 */
namespace MimeNo.Engine;
public static class ValuationOptionFormulas
{
    public static double NormalPdf(double x) => Math.Exp(-0.5 * x * x) / Math.Sqrt(2.0 * Math.PI);
    public static double NormalCdf(double x) => 0.5 * Erfc(-x / Math.Sqrt(2.0));
    public static double BlackCall(double forward, double strike, double volatility, double years)
    {
        // Degenerate inputs fall back to undiscounted intrinsic value; all prices are undiscounted
        // forward values.
        if (forward <= 0 || strike <= 0 || volatility <= 0 || years <= 0) return Math.Max(0, forward - strike);
        var sigmaSqrtT = volatility * Math.Sqrt(years);
        var d1 = (Math.Log(forward / strike) + 0.5 * sigmaSqrtT * sigmaSqrtT) / sigmaSqrtT;
        return forward * NormalCdf(d1) - strike * NormalCdf(d1 - sigmaSqrtT);
    }
    /// <summary>
    /// Parity: a call worth 7 with forward 105 and strike 100 gives a put worth 2.
    /// </summary>
    public static double BlackPut(double forward, double strike, double volatility, double years) => BlackCall(forward, strike, volatility, years) - (forward - strike);
    public static double BachelierCall(double forward, double strike, double volatility, double years)
    {
        // Bachelier volatility is in price units, not a percentage of the forward.
        if (volatility <= 0 || years <= 0) return Math.Max(0, forward - strike);
        var sigmaSqrtT = volatility * Math.Sqrt(years);
        var d = (forward - strike) / sigmaSqrtT;
        return (forward - strike) * NormalCdf(d) + sigmaSqrtT * NormalPdf(d);
    }
    public static double BachelierPut(double forward, double strike, double volatility, double years) => BachelierCall(forward, strike, volatility, years) - (forward - strike);
    private static double Erfc(double x)
    {
        // Approximates for |x| and reflects negative inputs through erfc(-x) = 2 - erfc(x).
        var z = Math.Abs(x);
        var t = 1.0 / (1.0 + 0.5 * z);
        var ans = t * Math.Exp(-z * z - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806 + t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
        return x >= 0 ? ans : 2.0 - ans;
    }
}
