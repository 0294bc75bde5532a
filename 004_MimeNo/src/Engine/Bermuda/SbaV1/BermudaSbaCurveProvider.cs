/*
 * Builds projected interest rates by scenario from base zero curves, keyed by currency, and
 * additive shock surfaces, keyed by scenario and projection year. All node sets are validated and
 * sorted at construction. Zero and Shock interpolate linearly and hold values flat outside the
 * nodes. Rate combines them into a shocked forward yield, and DiscountFactor turns that into a
 * factor. Fallbacks and extrapolation are recorded in a deduplicated warning set instead of
 * failing.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
public sealed class BermudaSbaCurveProvider
{
    private readonly double _fallback;
    private readonly Dictionary<string,double[][]> _curves=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Scenario names are matched case-sensitively, unlike currencies. Years are kept sorted so a
    /// scenario's shock path can be read in time order.
    /// </summary>
    private readonly Dictionary<string,SortedDictionary<double,double[][]>> _shocks=new();
    public HashSet<string> Warnings{get;}=new();
    public BermudaSbaCurveProvider(SbaInput input)
    {
        _fallback=input.Settings.FallbackRate;
        if(!double.IsFinite(_fallback)||_fallback<=-1) throw new ArgumentException("Invalid fallback rate.");
        foreach(var c in input.Curves) if(!_curves.TryAdd(c.Currency,Nodes(c.Nodes,rates:true))) throw new ArgumentException("Duplicate currency curve.");
        foreach(var s in input.Shocks)
        {
            if(!double.IsFinite(s.Year) || s.Year<0) throw new ArgumentException("Invalid projection year.");
            if(!_shocks.TryGetValue(s.Scenario,out var y)) _shocks[s.Scenario]=y=new();
            if(!y.TryAdd(s.Year,Nodes(s.Nodes,rates:false))) throw new ArgumentException("Duplicate scenario/year.");
        }
    }
    private static double[][] Nodes(List<double[]> nodes,bool rates)
    {
        // Every node must be a finite [tenor, value] pair with a non-negative tenor. Rate values
        // must also exceed -1 so that log(1+r) stays defined.
        if(nodes.Count==0||nodes.Any(n=>n.Length!=2||n.Any(x=>!double.IsFinite(x))||n[0]<0||(rates&&n[1]<=-1))) throw new ArgumentException("Invalid curve/shock nodes.");
        var r=nodes.OrderBy(n=>n[0]).ToArray(); if(r.Select(n=>n[0]).Distinct().Count()!=r.Length) throw new ArgumentException("Duplicate tenors.");
        return r;
    }
    internal static double Interpolate(double[][] nodes,double t)
    {
        if(t<=nodes[0][0]) return nodes[0][1]; if(t>=nodes[^1][0]) return nodes[^1][1];
        // Both end cases have already returned, so i is at least 1 and nodes i-1 and i bracket t.
        int i=Array.FindIndex(nodes,n=>n[0]>=t); var a=nodes[i-1]; var b=nodes[i]; return a[1]+(b[1]-a[1])*(t-a[0])/(b[0]-a[0]);
    }
    public double Zero(string currency,double t)
    {
        if(!_curves.TryGetValue(currency,out var n)) { Warnings.Add($"{currency}: missing Base curve; constant {_fallback:P6} used"); return _fallback; }
        if(t>n[^1][0]) Warnings.Add($"{currency}: Base zero rate held constant beyond {n[^1][0]:G}Y");
        return Interpolate(n,t);
    }
    public double Shock(string scenario,double t,double tenor)
    {
        if(!_shocks.TryGetValue(scenario,out var y)) {Warnings.Add(scenario+": missing path; zero shock used"); return 0;}
        // Each year's shock nodes are read at the requested tenor, giving one value per year,
        // which is then interpolated in time. Values are in basis points, so the division by 10000
        // turns 25 into 0.0025.
        var nodes=y.Select(kv=>new[]{kv.Key,Interpolate(kv.Value,tenor)}).ToArray();
        if(t>nodes[^1][0]) Warnings.Add($"{scenario}: shock held constant after year {nodes[^1][0]:G}");
        return Interpolate(nodes,t)/10000;
    }
    public double Rate(string currency,string scenario,double t,double tenor)
    {
        // The floor on h stops the division by zero that a zero tenor would cause.
        double h=Math.Max(tenor,1e-8);
        // This is the annually compounded forward rate from t to t+h. For example, t=1, h=1,
        // z(1)=2% and z(2)=3% gives 1.03²/1.02 - 1 ≈ 4.01%.
        double baseBond = Math.Exp(((t+h)*Math.Log(1+Zero(currency,t+h))-t*Math.Log(1+Zero(currency,t)))/h)-1;
        double r=baseBond+Shock(scenario,t,h);
        if(!double.IsFinite(r)||r<=-1) throw new ArithmeticException("Invalid projected scenario yield.");
        return r;
    }
    /// <summary>
    /// This equals (1+r)^-tenor times exp(-spread·tenor), so the spread acts as a continuously
    /// compounded add-on.
    /// </summary>
    public double DiscountFactor(string currency,string scenario,double t,double tenor,double spread=0)=>Math.Exp(-(Math.Log(1+Rate(currency,scenario,t,tenor))+spread)*tenor);
}
