/*
 * Serves linearly interpolated annual-effective rates and discount factors from curve points
 * grouped by normalized currency and scenario, memoizing discount factors up to a capacity. The
 * constructor records any validation error on a curve's series instead of throwing, so a bad curve
 * fails only when it is looked up. DiscountFactor checks the cache and otherwise derives its value
 * from Rate.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Bermuda;
public sealed class BermudaCurveContext
{
 private readonly int _capacity;
 private readonly Dictionary<(string C,string S),Series> _curves=new();
 private readonly Dictionary<(string C,string S,double T),double> _discounts=new();
 /// <summary>
 /// The difference between these counts is the number of cache hits.
 /// </summary>
 public long Requests{get;private set;}public long Calculations{get;private set;}
 public int CachedDiscountFactors=>_discounts.Count;public int CurveCount=>_curves.Count;
 public BermudaCurveContext(IEnumerable<BermudaCurvePoint> points,int cacheCapacity=100_000){_capacity=Math.Max(0,cacheCapacity);
  foreach(var g in points.GroupBy(p=>(Currency(p.Currency),Scenario(p.Scenario))))
  {
   var p=g.OrderBy(p=>p.TenorYears).ToArray();string? error=null;
   if(p.Length<2)error="at least two distinct curve nodes are required";
   else if(p.Any(p=>!double.IsFinite(p.TenorYears)||p.TenorYears<=0||!double.IsFinite(p.Rate)||p.Rate<=-1))error="tenors must be finite/positive; annual-effective rates must be finite and above -100%";
   else if(p.Zip(p.Skip(1)).Any(x=>x.First.TenorYears==x.Second.TenorYears))error="duplicate tenors are not permitted";
   _curves[g.Key]=new(p.Select(p=>p.TenorYears).ToArray(),p.Select(p=>p.Rate).ToArray(),error);
  }
 }
 public double DiscountFactor(string currency,string scenario,double tenor)
 {
  if(!double.IsFinite(tenor)||tenor<0)throw new ArgumentOutOfRangeException(nameof(tenor));Requests++;
  var key=(Currency(currency),Scenario(scenario),tenor);if(_discounts.TryGetValue(key,out var cached))return cached;
  double rate=Rate(key.Item1,key.Item2,tenor),value=Math.Pow(1+rate,-tenor);if(!double.IsFinite(value)||value<=0)throw new InvalidOperationException("BMA discount factor is not finite/positive.");
  // At capacity, factors are still returned but not stored; nothing is evicted, and capacity 0
  // disables caching.
  Calculations++;if(_discounts.Count<_capacity)_discounts.Add(key,value);return value;
 }
 public double Rate(string currency,string scenario,double tenor)
 {
  if(!double.IsFinite(tenor)||tenor<0)throw new ArgumentOutOfRangeException(nameof(tenor));var key=(Currency(currency),Scenario(scenario));if(!_curves.TryGetValue(key,out var s))throw new InvalidOperationException($"Missing BMA curve {key}.");if(s.Error!=null)throw new InvalidOperationException($"Invalid BMA curve {key}: {s.Error}.");
  if(tenor<=s.Tenors[0])return s.Rates[0];if(tenor>=s.Tenors[^1])return s.Rates[^1];
  // Rates are flat beyond the end nodes. Between them, nodes 1y at 2% and 5y at 4% give 3% at 3y,
  // and a discount factor of 1.03^−3 ≈ 0.915.
  int i=Array.BinarySearch(s.Tenors,tenor);if(i>=0)return s.Rates[i];i=~i;double w=(tenor-s.Tenors[i-1])/(s.Tenors[i]-s.Tenors[i-1]);return s.Rates[i-1]+w*(s.Rates[i]-s.Rates[i-1]);
 }
 private static string Currency(string? value)=>(value??"").Trim().ToUpperInvariant();
 /// <summary>
 /// Unrecognized names get an INVALID: prefix, so they never match a recognized scenario.
 /// </summary>
 private static string Scenario(string? value){string s=(value??"").Trim();if(s.Equals("Base",StringComparison.OrdinalIgnoreCase))return "Base";if(s.Equals("InterestUp",StringComparison.OrdinalIgnoreCase)||s.Equals("Up",StringComparison.OrdinalIgnoreCase))return "InterestUp";if(s.Equals("InterestDown",StringComparison.OrdinalIgnoreCase)||s.Equals("Down",StringComparison.OrdinalIgnoreCase))return "InterestDown";if(BermudaCurveScenarios.IsStandardApproach(s))return "StandardApproach";return "INVALID:"+s.ToUpperInvariant();}
 private sealed record Series(double[] Tenors,double[] Rates,string? Error);
}
