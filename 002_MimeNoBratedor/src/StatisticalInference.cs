/*
 * Builds bootstrap percentile intervals for the CVaR of loss samples, optionally
 * probability-weighted, and attaches them to each model's metrics. WithCvarIntervals gives each
 * model its own seed, calls CvarInterval and drops raw peak losses from its result.
 */
namespace MimeNo.Bratedor;

public static class StatisticalInference
{
    /// <summary>
    /// Fewer than 2 losses, non-finite input, confidence outside (0,1) or fewer than 20 resamples
    /// throw. Example: 100 losses at .95 give a tail of 5; counts 2, 0, 1, 3 on the four largest
    /// use 2×L0+L2+2×L3, divided by 5. The 2.5% and 97.5% quantiles give a 95% interval.
    /// </summary>
    public static (double Lower, double Upper) CvarInterval(double[] losses, double confidence, int resamples, ulong seed, double[]? probabilities = null, System.Threading.CancellationToken cancellation = default)
    {
        if (losses.Length<2 || losses.Any(x=>!double.IsFinite(x)) || !double.IsFinite(confidence) || confidence<=0 || confidence>=1 || resamples<20) throw new ArgumentException("Invalid CVaR bootstrap arguments.");
        // Descending-order summary: while the cumulative sorted mass is below 1-confidence,
        // subtract it wholly; then subtract/weight only the partial mass.
        var order=Enumerable.Range(0,losses.Length).OrderByDescending(i=>losses[i]).ToArray();
        var sorted=order.Select(i=>losses[i]).ToArray();
        var rank=new int[losses.Length]; for(int i=0;i<order.Length;i++) rank[order[i]]=i;
        var counts=new int[losses.Length]; var values=new double[resamples]; var random=new StableRandom(seed);
        double unweightedTail=(1-confidence)*losses.Length;
        for(int b=0;b<resamples;b++)
        {
            cancellation.ThrowIfCancellationRequested(); Array.Clear(counts);
            for(int draw=0;draw<losses.Length;draw++) counts[rank[random.Next(losses.Length)]]++;
            double target; double sum;
            if (probabilities is null)
            {
                target=unweightedTail; sum=0;
            }
            else
            {
                // Each drawn loss adds its probability once per draw; 1-confidence of that mass is
                // the tail target and also the divisor.
                var mass=0.0; for(int j=0;j<losses.Length;j++) mass+=counts[rank[j]]*probabilities[j];
                if(mass <= 0) throw new InputException("Weighted bootstrap draw has no probability mass; revise highly concentrated entropy views.");
                target=(1-confidence)*mass; unweightedTail=target; sum=0;
            }
            for(int j=0;j<sorted.Length&&target>0;j++)
            {
                double weightedCount=probabilities is null?counts[j]:counts[j]*probabilities[order[j]];
                double used=Math.Min(target,weightedCount);sum+=used*sorted[j];target-=used;
            }
            values[b]=sum/unweightedTail;
        }
        return (Maths.Quantile(values,.025),Maths.Quantile(values,.975));
    }
    public static Evaluation WithCvarIntervals(Evaluation evaluation, Settings controls, System.Threading.CancellationToken cancellation = default)
    {
        int resamples=controls.Integer("cvar_bootstrap_resamples",200);
        // Zero resamples or missing peak losses skip intervals, and PeakLosses is cleared either
        // way.
        if (resamples==0 || evaluation.PeakLosses is null) return evaluation with { PeakLosses=null };
        var metrics=(ModelMetric[])evaluation.Metrics.Clone();
        for(int m=0;m<metrics.Length;m++)
        {
            // Adding the model index to the seed gives each model its own resampling stream.
            var interval=CvarInterval(evaluation.PeakLosses[m],controls.Number("cvar_confidence"),resamples,(ulong)(controls.Integer("validation_seed")+2953271209L+m),evaluation.Probabilities?[m],cancellation);
            metrics[m]=metrics[m] with { CvarLower=interval.Lower,CvarUpper=interval.Upper };
        }
        return evaluation with { Metrics=metrics,PeakLosses=null };
    }
}
