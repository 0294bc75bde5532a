/*
 * Turns asset priors and dated return views into a horizon-by-asset table of monthly target log
 * returns plus explanatory rows. Build chooses a path from forecast_mode: prior_blend and
 * entropy_pooling build cumulative-log knots per asset directly, while any other mode runs
 * BayesianUpdate for each distinct view month using a tau-scaled prior covariance. Both paths hand
 * knots to Fill, which interpolates linearly, extends the last segment to the horizon and writes
 * monthly increments. The result also carries the annual covariance and, on the Bayesian path, the
 * posterior covariance of the last view month.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// MonthlyTargets is indexed month then asset; AnnualMeanCovariance stays null on the prior_blend
/// and entropy_pooling paths.
/// </summary>
public sealed record ForecastResult(double[,] MonthlyTargets,ForecastRow[] Rows,double[,] AnnualCovariance,double[,]? AnnualMeanCovariance=null);

public static class ForecastProcessing
{
    /// <summary>
    /// Conditions a Gaussian prior on noisy observations of the picked components: mean gains
    /// Σ[:,P](Σ[P,P]+diag(noise))⁻¹(views−prior[P]) and covariance loses
    /// Σ[:,P](Σ[P,P]+diag(noise))⁻¹Σ[P,:].
    /// </summary>
    public static (double[] AnnualMean,double[,] AnnualCovariance) BayesianUpdate(double[] prior,double[,] priorCovariance,int[] picks,double[] views,double[] noise)
    {
        var assets=prior.Length;
        var viewCount=picks.Length;
        var annualMean=(double[])prior.Clone();
        var annualCovariance=(double[,])priorCovariance.Clone();
        // With no views the prior is returned as copies, so callers may modify the result.
        if(viewCount==0)return(annualMean,annualCovariance);

        // Normal prior mean-view update. With zero view noise this is the
        // exact Bayesian conditioning update.
        var innovation=new double[viewCount,viewCount];
        for(var row=0;row<viewCount;row++)
            for(var col=0;col<viewCount;col++)
                innovation[row,col]=priorCovariance[picks[row],picks[col]]+(row==col?noise[row]:0);
        // Each view minus the prior mean of its asset: view 0.08 on prior 0.05 gives 0.03.
        var residual=views.Select((v,i)=>v-prior[picks[i]]).ToArray();
        var solved=LinearAlgebra.Solve(innovation,residual);
        for(var asset=0;asset<assets;asset++)
            for(var column=0;column<viewCount;column++)
                annualMean[asset]+=priorCovariance[asset,picks[column]]*solved[column];

        for(var column=0;column<assets;column++)
        {
            // The covariance update is done column by column, solving the innovation system
            // against that column's picked entries.
            var columnSolved=LinearAlgebra.Solve(innovation,picks.Select(p=>priorCovariance[p,column]).ToArray());
            for(var row=0;row<assets;row++)
                for(var item=0;item<viewCount;item++)
                    annualCovariance[row,column]-=priorCovariance[row,picks[item]]*columnSolved[item];
        }
        // Floors diagonals at zero and averages each off-diagonal pair, so the result is symmetric
        // with non-negative variances.
        for(var asset=0;asset<assets;asset++)
        {
            annualCovariance[asset,asset]=Math.Max(0,annualCovariance[asset,asset]);
            for(var other=0;other<asset;other++)
                annualCovariance[other,asset]=annualCovariance[asset,other]=(annualCovariance[asset,other]+annualCovariance[other,asset])/2;
        }
        return(annualMean,annualCovariance);
    }
    public static ForecastResult Build(StudyInput input)
    {
        var settings=input.Settings;
        var assets=input.Assets.Length;
        var horizon=settings.Horizon;
        var covariance=LinearAlgebra.AnnualCovariance(input);
        var targets=new double[horizon,assets];
        var rows=new List<ForecastRow>();
        double[,]? affinePosteriorCovariance=null;
        var mode=settings.Text("forecast_mode","prior_blend");
        // bl_prior is read only for black_litterman; other Bayesian-path modes use asset priors.
        var priorProcess=mode=="black_litterman"?settings.Text("bl_prior","asset_priors"):"asset_priors";
        if(mode=="prior_blend"||mode=="entropy_pooling")
        {
            for(var asset=0;asset<assets;asset++)
            {
                var knots=new List<(int Month,double CumulativeLog)>{(0,0)};
                if(mode=="prior_blend")
                    foreach(var requested in input.Views.Where(v=>v.AssetId==input.Assets[asset].Id).OrderBy(v=>v.Month))
                    {
                        // Confidence 0.6, prior 0.04 and view 0.10 give 0.076; a view at month 24
                        // then puts the knot at cumulative log 0.152.
                        var adjusted=(1-requested.Confidence)*input.Assets[asset].Prior+requested.Confidence*requested.AnnualLogReturn;
                        knots.Add((requested.Month,requested.Month/12d*adjusted));
                        rows.Add(new ForecastRow(mode,input.Assets[asset].Id,requested.Month,input.Assets[asset].Prior,adjusted,input.Assets[asset].ForecastError,"Confidence blend; not a Bayesian posterior"));
                    }
                // If no view added a knot (always for entropy_pooling), the prior drifts linearly
                // to the horizon.
                if(knots.Count==1){knots.Add((horizon,horizon/12d*input.Assets[asset].Prior));rows.Add(new ForecastRow(mode,input.Assets[asset].Id,horizon,input.Assets[asset].Prior,input.Assets[asset].Prior,input.Assets[asset].ForecastError,mode=="entropy_pooling"?"Prior drift; views change scenario probabilities":"Asset prior"));}
                Fill(targets,asset,knots,horizon);
            }
        }
        else
        {
            var priorMeans=input.Assets.Select(a=>a.Prior).ToArray();
            if(priorProcess=="equilibrium")
                for(var target=0;target<assets;target++)
                {
                    if(input.Assets[target].Kind=="cash")continue;
                    var payoff=0.0;
                    for(var source=0;source<assets;source++)
                        if(input.Assets[source].Kind!="cash")payoff+=covariance[target,source]*input.Assets[source].Reference;
                    // First initial state value plus risk aversion (default 2.5) times covariance
                    // times reference weights over non-cash assets; cash keeps its own prior.
                    priorMeans[target]=input.InitialState[0]+settings.Number("bl_equilibrium_risk_aversion",2.5)*payoff;
                }
            // Mean uncertainty is tau times the process covariance; cash has
            // no stochastic mean.
            var priorCov=new double[assets,assets];
            for(var target=0;target<assets;target++)
                for(var source=0;source<assets;source++)
                    if(input.Assets[target].Kind!="cash"&&input.Assets[source].Kind!="cash")priorCov[target,source]=settings.Number("bl_tau",0.05)*covariance[target,source];
            // Each distinct view month is updated from the same prior; with no views one update at
            // the horizon returns the prior.
            var months=input.Views.Select(v=>v.Month).Distinct().Order().ToArray();
            if(months.Length==0)months=[horizon];
            var knots=Enumerable.Range(0,assets).Select(_=>new List<(int Month,double CumulativeLog)>{(0,0)}).ToArray();
            foreach(var month in months)
            {
                var group=input.Views.Where(v=>v.Month==month&&v.Confidence>0).ToArray();
                var picks=group.Select(v=>Array.FindIndex(input.Assets,a=>a.Id==v.AssetId)).ToArray();
                // Views with zero confidence were dropped; noise is prior variance times (1−c)/c,
                // so c 0.5 gives noise equal to the variance, floored by bl_view_noise_floor.
                var noise=group.Select((v,i)=>Math.Max(settings.Number("bl_view_noise_floor",1e-8),priorCov[picks[i],picks[i]]*(1-v.Confidence)/v.Confidence)).ToArray();
                var posterior=BayesianUpdate(priorMeans,priorCov,picks,
                        group.Select(v=>v.AnnualLogReturn).ToArray(),noise);
                // Reassigned per month, so only the last month's posterior covariance reaches the
                // result.
                affinePosteriorCovariance=posterior.AnnualCovariance;
                var posteriorMean=posterior.AnnualMean;
                for(var asset=0;asset<assets;asset++)
                    knots[asset].Add((month,month/12d*posteriorMean[asset]));
                for(var asset=0;asset<assets;asset++)
                    rows.Add(new ForecastRow(mode,input.Assets[asset].Id,month,priorMeans[asset],posteriorMean[asset],Math.Sqrt(posterior.AnnualCovariance[asset,asset]),$"{priorProcess}; exact-horizon views, Gaussian annual-log mean likelihood"));
            }
            for(var asset=0;asset<assets;asset++)
                Fill(targets,asset,knots[asset],horizon);
        }
        return new ForecastResult(targets,rows.ToArray(),covariance,affinePosteriorCovariance);
    }
    private static void Fill(double[,] targets,int asset,List<(int Month,double CumulativeLog)> knots,int horizon)
    {
        // Extends the line through the last two knots: (0,0) and (12,0.06) with horizon 36 add
        // (36,0.18).
        if(knots[^1].Month<horizon)
        {
            /* Linear extrapolation is deliberately transparent; it is not a valuation model. */
            var p=knots[^1];var q=knots[^2];
            knots.Add((horizon,p.CumulativeLog+(horizon-p.Month)*(p.CumulativeLog-q.CumulativeLog)/(p.Month-q.Month)));
        }
        // The requested annual compound is retained exactly through its knot.
        var previous=0.0;
        // Each target is the monthly rise of the interpolated cumulative log, so targets sum to
        // the horizon value; knot (12,0.06) gives 0.005 for each of months 1 to 12.
        for(int segment=1,month=1;month<=horizon;month++)
        {
            while(knots[segment].Month<month)segment++;
            var left=knots[segment-1];var right=knots[segment];
            var value=left.CumulativeLog+(month-left.Month)*(right.CumulativeLog-left.CumulativeLog)/(right.Month-left.Month);
            targets[month-1,asset]=value-previous;previous=value;
        }
    }
}
