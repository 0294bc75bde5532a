/*
 * Finds the smallest opening asset amount for which a caller-supplied trial is feasible. It checks
 * zero first, then doubles an upper guess until the trial is feasible or the cap is hit. It then
 * probes fractions of that bracket and bisects. Every recorded trial goes into one shared history,
 * and a result is rejected once that history shows an infeasible amount above a feasible one.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
/// <summary>Constrained feasibility search around the prospective scenario solve. Deterministic and auditable.</summary>
public sealed class BermudaSbaAssetRequirementSolver
{
    private SbaSettings _settings;
    public BermudaSbaAssetRequirementSolver(SbaSettings settings)
    {
        _settings = settings;
    }

    public SbaScenarioResult Solve(Func<double, bool, SbaTrial> evaluate,double guess,CancellationToken cancellationToken=default)
    {
        var history=new List<(double Assets,bool Feasible)>();
        // Every search evaluation goes through here, so it can be cancelled and is recorded for
        // the monotonicity check. Calls made inside Result bypass it and are neither recorded nor
        // counted.
        SbaTrial E(double x,bool detailed){cancellationToken.ThrowIfCancellationRequested();var t=evaluate(x,detailed);history.Add((x,t.Feasible));return t;}
        // RequiredAssets is set only for "Converged". A detailed trial is re-run at hi when one
        // exists. BoundaryBelowFeasible re-tests lo only if either bound is positive, since a null
        // hi compares as not greater than zero.
        SbaScenarioResult Result(string status,double? hi,double lo,int iterations,string message="")
        {var r=new SbaScenarioResult{Status=status,RequiredAssets=status=="Converged"?hi:null,FeasibleUpperBound=hi,InfeasibleLowerBound=lo,Iterations=iterations,Evaluations=history.Count,Message=message,Trial=hi.HasValue?evaluate(hi.Value,true):null,
            BoundaryBelowFeasible=hi>0||lo>0?evaluate(lo,false).Feasible:null};return r;
        }
        if(E(0,false).Feasible) return Result("Converged",0,0,0,"Nonnegative opening-asset domain; negative reserves are not modelled.");
        // Example: guess 300 and cap 1000 tries 300, 600 and then 1000 (capped). If 1000 is still
        // infeasible, lo becomes 1000 and the loop stops.
        double lo=0, hi=Math.Min(_settings.MaxInitialAssets,Math.Max(1,guess)); bool found=false;
        for(int k=0;k<_settings.MaxBracketIterations && hi<=_settings.MaxInitialAssets;hi=Math.Min(_settings.MaxInitialAssets,hi*2),k++)
        {
            if(E(hi,false).Feasible) {found=true;break;} lo=hi; if(hi>=_settings.MaxInitialAssets)break;
        }
        if(!found) return Result("Unbracketed",null,lo,0,"No feasible bracket within configured cap.");
        // These probes do not move lo or hi. They only add points to the history so that
        // non-monotone feasibility inside the bracket can be detected. The 1.25 probe is skipped
        // when it would exceed the cap.
        foreach(double ratio in new[]{.125,.25,.375,.5,.625,.75,.875,1.25})
        {
            double x=hi*ratio;
            if(x<=_settings.MaxInitialAssets)
                E(x,false);
        }
        if(!Monotone(history))return Result("NonMonotone",hi,lo,0,"Observed non-monotone feasibility; result rejected.");
        for(int k=1;k<=_settings.MaxIterations;k++)
        {
            // The width must fall within the absolute or the relative tolerance, whichever is
            // larger. For example, absolute 1 and relative 0.001 with hi 5000 allows a width of 5.
            // The reported iterations count completed bisections.
            if(hi-lo<=Math.Max(_settings.AbsoluteTolerance,_settings.RelativeTolerance*hi))return Result("Converged",hi,lo,k-1);
            double mid=(lo+hi)/2; if(E(mid,false).Feasible)hi=mid;else lo=mid;
            if(!Monotone(history))return Result("NonMonotone",hi,lo,k,"Observed non-monotone feasibility; result rejected.");
        }
        return Result("NonConverged",hi,lo,_settings.MaxIterations,"Maximum iterations reached; no successful reserve reported.");
    }
    /// <summary>
    /// Scans the history in ascending asset order. After the first feasible point is seen, any
    /// later infeasible point means feasibility is not monotone in assets.
    /// </summary>
    private static bool Monotone(List<(double Assets,bool Feasible)> history)
    {bool seen=false;foreach(var h in history.OrderBy(x=>x.Assets)){if(seen&&!h.Feasible)return false;seen|=h.Feasible;}return true;}
}
