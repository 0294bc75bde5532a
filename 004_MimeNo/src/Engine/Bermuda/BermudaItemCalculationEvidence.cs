using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

internal static class BermudaItemCalculationEvidence
{
    static void Add(ItemValuationEvidence e,string scenario,string component,string currency,double t,
        double amount,double rate,double df,double pv,double fx)=>e.Payments.Add(new(scenario,component,currency,t,amount,rate,df,pv,fx));
    /// <summary>
    /// True only when both are finite and differ by at most the larger of 1e-6 and 1e-9 of the
    /// bigger magnitude, so NaN never matches itself.
    /// </summary>
    internal static bool Match(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)
        <=Math.Max(1e-6,Math.Max(Math.Abs(a),Math.Abs(b))*1e-9);
    static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
