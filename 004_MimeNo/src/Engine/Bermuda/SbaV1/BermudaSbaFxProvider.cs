/*
 * Holds exchange-rate paths keyed by scenario and an upper-cased currency pair, validated at
 * construction. Rate converts a currency to a reporting currency at a projection year. It tries
 * the exact scenario first and then the "*" path, each in the direct and then the inverted
 * direction. Any other missing pair raises an error.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
/// <summary>Hard-validated FX paths. No implicit 1:1, no silent overwrites.</summary>
public sealed class BermudaSbaFxProvider
{
    private readonly Dictionary<(string,string,string),double[][]> _paths=new();
    public BermudaSbaFxProvider(SbaInput input)
    {
        // Currencies are upper-cased before grouping, so "usd" and "USD" rows form one path.
        // Scenario names keep their case.
        foreach(var g in input.FxRates.GroupBy(r=>(r.Scenario,r.Currency.ToUpperInvariant(),r.ReportingCurrency.ToUpperInvariant())))
        {
            var nodes=g.OrderBy(x=>x.Year).Select(x=>new[]{x.Year,x.Rate}).ToArray();
            // Each year must be finite and non-negative, each rate finite and positive, and years
            // must not repeat within a path.
            if(nodes.Length==0||nodes.Any(x=>!double.IsFinite(x[0])||x[0]<0||!double.IsFinite(x[1])||x[1]<=0)||nodes.Select(x=>x[0]).Distinct().Count()!=nodes.Length)
                throw new ArgumentException($"Invalid or duplicate FX path: {g.Key}.");
            if(!_paths.TryAdd(g.Key,nodes)) throw new ArgumentException($"Duplicate FX path: {g.Key}.");
        }
    }
    public double Rate(string currency,string reportingCurrency,string scenario,double year)
    {
        string from=currency.ToUpperInvariant(), to=reportingCurrency.ToUpperInvariant();
        // Identical currencies need no stored path.
        if(from==to) return 1;
        if(TryPath(scenario,from,to,out var direct) || TryPath("*",from,to,out direct)) return BermudaSbaCurveProvider.Interpolate(direct,year);
        // An inverted path is read at the year and then reciprocated. For example, a USD→EUR value
        // of 1.25 gives 0.8 for EUR→USD.
        if(TryPath(scenario,to,from,out var inverse) || TryPath("*",to,from,out inverse)) return 1/BermudaSbaCurveProvider.Interpolate(inverse,year);
        throw new ArgumentException($"Missing FX path for {from}/{to} in {scenario}; no implicit 1:1 conversion is allowed.");
    }
    private bool TryPath(string scenario,string currency,string reporting,out double[][] nodes)=>
        _paths.TryGetValue((scenario,currency,reporting),out nodes!);
}
