/*
 * Simulates monthly paths of seven clamped state factors and per-asset log returns from history,
 * then shifts them so that path means hit the forecast targets. The constructor turns historical
 * factors into demeaned AR(1) innovations, demeaned equity shocks and demeaned residuals against
 * the Proxy return model. These feed either block bootstrap indices or a JointScenarioGenerator.
 * Sample must run once with calibrate true to set Offsets before Sample without calibration or
 * Conditional can run. Stress reuses Proxy on fixed shocks.
 */
namespace MimeNo.Bratedor;
/// <summary>Generates scenario paths and calibrates target offsets.</summary>
public sealed class ScenarioEngine
{
    readonly StudyInput input;
    readonly int n, h, history;
    readonly double[] phi, initial, longRun;
    readonly double[] yieldOffset;
    readonly double[] equity;
    readonly double[,] innovations, residuals;
    readonly double[,] targets;
    readonly double[,] rateWeights;
    /// <summary>
    /// Per-factor clamp bounds for states in Sample and Conditional; Sample counts every raw value
    /// outside them as a violation.
    /// </summary>
    readonly double[] lower = [-.02, -.02, -.02, -.02, -.02, -.05, 0], upper = [.15, .15, .15, .15, .15, .2, .2];
    readonly JointScenarioGenerator? generator;
    /// <summary>
    /// Indexed [model, month, asset]; null until Sample runs with calibrate true, and later Sample
    /// or Conditional calls read it.
    /// </summary>
    public double[,,] Offsets   {
        get;
        private set;
    }
    public ForecastResult Forecast {
        get;
    }
    /// <summary>
    /// Without a generator, reports the block bootstrap and its block length instead.
    /// </summary>
    public MethodDiagnostic[] GeneratorDiagnostics => this.generator?.Diagnostics.ToArray() ??
        [new("Scenarios", "block_bootstrap", "All", "Block months", this.input.Settings.Integer("bootstrap_block_months"), "Joint non-wrapping historical blocks")];
    /// <summary>
    /// Lower Cholesky factor of the annual mean covariance restricted to non-cash assets;
    /// posteriorAssets maps its rows back to asset indices.
    /// </summary>
    readonly double[,]? posteriorCholesky;
    readonly int[] posteriorAssets = [];
    public ScenarioEngine(StudyInput input, System.Threading.CancellationToken cancellation = default)
    {
        this.input = input;
        n = input.Assets.Length;
        h = input.Settings.Horizon;
        history = input.Factors.GetLength(0);
        Forecast = ForecastProcessing.Build(input);
        initial = input.InitialState;
        longRun = input.Settings.List("long_run_state");
        // phi turns annual mean-reversion speed into monthly persistence: a speed of 0.12 gives
        // exp(-0.01) ≈ 0.990, so about 1% of the gap to the mean closes each month.
        phi = input.Settings.List("mean_reversion_annual").Select(x => Math.Exp(-x / 12)).ToArray(); innovations = new double[history, 7]; residuals = new double[history, n]; targets = new double[h, n]; rateWeights = new double[n, 5]; yieldOffset = new double[n]; equity = new double[history];
        double[] sampleMean = Enumerable.Range(0, 8).Select(k => Enumerable.Average(Enumerable.Range(0, history), t => input.Factors[t, k])).ToArray();
        // An innovation is what the AR(1) step toward the sample mean leaves unexplained; at t=0
        // the row is its own predecessor, giving (1-phi)(x0-mean); the equity column 7 is only
        // demeaned.
        for (int t = 0; t < history; t++) { equity[t] = input.Factors[t, 7] - sampleMean[7]; for (int k = 0; k < 7; k++) innovations[t, k] = input.Factors[t,k] - (phi[k]*input.Factors[Math.Max(t-1,0),k] + (1-phi[k])*sampleMean[k]); }
        // Demeaning gives each innovation column a zero historical mean, so resampling adds no
        // systematic drift beyond the long-run targets.
        for (int k = 0; k < 7; k++) { double m = Enumerable.Average(Enumerable.Range(0, history), t => innovations[t,k]); for (int t = 0; t < history; t++) innovations[t,k]-=m; }
        for (int a = 0; a < n; a++)
        {
            // Rate weights come from interpolation at the asset's total key rate duration, floored
            // at 2.
            var asset = input.Assets[a]; var w = Maths.Interpolation(Math.Max(asset.Krd.Sum(), 2)); for (int k = 0; k < 5; k++) rateWeights[a,k]=w[k];
            // With prev equal to the initial state, Proxy's carry then equals asset.Yield exactly:
            // the offset cancels the weighted initial curve and, for credit, the initial spread in
            // state 6.
            yieldOffset[a] = asset.Yield - Maths.Dot([.. initial.Take(5)], w) - (asset.Kind == "credit" ? initial[6] : 0);
            for (int t = 0; t < history; t++)
            {
                var prev = Enumerable.Range(0,7).Select(k=>input.Factors[Math.Max(t-1,0),k]).ToArray(); var next = Enumerable.Range(0,7).Select(k=>input.Factors[t,k]).ToArray();
                // A residual is the return the factor proxy leaves unexplained; cash residuals are
                // zero, so simulated cash follows only the prior short rate plus errors and
                // shifts.
                residuals[t,a] = asset.Kind == "cash" ? 0 : input.LogReturns[t,a] - Proxy(a, prev, next, equity[t]);
            }
            // Demeaned per asset so that return levels come from Offsets rather than from sampled
            // residuals.
            double m = Enumerable.Average(Enumerable.Range(0,history),t=>residuals[t,a]); for (int t=0;t<history;t++) residuals[t,a]-=m;
            for (int month=0; month<h; month++) targets[month,a]=Forecast.MonthlyTargets[month,a];
        }
        // Any generator name other than the default passes joint rows of 7 innovations, the equity
        // shock and n residuals to JointScenarioGenerator, keeping their same-month dependence.
        if (input.Settings.Text("scenario_generator", "block_bootstrap") != "block_bootstrap")
        {
            var joint = new double[history,8+n];
            for (int t=0;t<history;t++)
            {
                for (int k=0;k<7;k++) joint[t,k]=innovations[t,k];
                joint[t,7]=equity[t];
                for (int a=0;a<n;a++) joint[t,8+a]=residuals[t,a];
            }
            this.generator = new JointScenarioGenerator(joint, input.Settings, cancellation);
        }
        if (input.Settings.Integer("bayesian_predictive_errors")==1 && Forecast.AnnualMeanCovariance is {} covariance)
        {
            // Cash assets are left out, so their posterior error stays zero.
            posteriorAssets = Enumerable.Range(0,n).Where(a=>input.Assets[a].Kind!="cash").ToArray();
            var posteriorCovariance = new double[posteriorAssets.Length,posteriorAssets.Length];
            for (int a=0;a<posteriorAssets.Length;a++) for (int b=0;b<posteriorAssets.Length;b++) posteriorCovariance[a,b]=covariance[posteriorAssets[a],posteriorAssets[b]];
            posteriorCholesky = LinearAlgebra.Cholesky(posteriorCovariance, 1e-12);
        }
    }
    /// <summary>
    /// Equity returns beta times the shock; cash earns the previous short rate over 12. Other
    /// assets earn carry over 12, lose duration times rate changes and spread duration times the
    /// state-6 change, and gain convexity on the average rate change. Example: KRD [0,0,2,3,0] with
    /// every rate up 0.01 gives capital 0.05 and parallel 0.01; convexity 30 adds 0.0015.
    /// </summary>
    public double Proxy(int a, double[] prev, double[] next, double equityShock)
    {
        var asset = input.Assets[a];
        if (asset.Kind == "equity") return asset.EquityBeta * equityShock;
        if (asset.Kind == "cash") return prev[0]/12;
        double carry = yieldOffset[a] + (asset.Kind=="credit" ? prev[6] : 0);
        double capital = 0; for (int k=0;k<5;k++) { carry += rateWeights[a,k]*prev[k]; capital += asset.Krd[k]*(next[k]-prev[k]); }
        double totalDuration = asset.Krd.Sum(); double parallel = totalDuration > 0 ? capital/totalDuration : 0;
        double durations = asset.SpreadDuration;
        return carry/12 - capital - (next[6]-prev[6])*durations + .5*asset.Convexity*parallel*parallel;
    }
    public ScenarioSet Sample(int paths, int seed, bool calibrate, System.Threading.CancellationToken cancellation = default)
    {
        // Runs without calibration reuse the training Offsets, so a calibrating run must come
        // first.
        if (!calibrate && Offsets is null) throw new InvalidOperationException("Calibrate training paths first.");
        var random = new StableRandom((ulong)seed); int block = input.Settings.Integer("bootstrap_block_months"); var d = new int[paths,h];
        // Each path joins non-wrapping runs of consecutive history months starting at a random t0
        // in [0, history-block], cutting the last run at h; with h=5 and block 2, runs start at
        // months 0, 2 and 4.
        for (int p = 0; p < paths; p++) for (int start = 0; start < h; )
        { int t0 = random.Next(history-block+1); for (int j = start; j < Math.Min(h,start+block); j++) d[p,j]=t0+j-start; start+=block; }
        // Bootstrap indices and joint draws are made once per path and month and shared by every
        // model, so models differ only by shifts and volatility scale.
        var joint = generator is null ? null : new double[paths*h][];
        if (joint is not null)
        {
            for (int p=0;p<paths;p++)
            {
                cancellation.ThrowIfCancellationRequested();
                // The regime restarts for each path from the sign of the last historical equity
                // factor and then carries across months through Draw.
                int regime = input.Factors[history-1,7] < 0 ? 0 : 1;
                for (int month=0;month<h;month++)
                    joint[p*h+month] = generator.Draw(random, ref regime);
            }
        }
        var results = input.Models.Select(m => new ModelPaths(paths, h, n) { InflationLevel = longRun[5]+m.InflationShift }).ToArray();
        long violated = 0;
        for (int m=0;m<results.Length;m++)
        {
            var spec = input.Models[m]; var rp = results[m];
            for (int p=0;p<paths;p++)
            {
                cancellation.ThrowIfCancellationRequested();
                var prev = (double[])initial.Clone(); rp.Cpi[rp.V(p,0)] = 1;
                for (int k=0;k<7;k++) rp.States[rp.S(p,0,k)]=initial[k];
                for (int month=0; month<h; month++)
                {
                    var e = joint?[p*h + month];
                    var next = new double[7];
                    for (int k=0;k<7;k++)
                    {
                        // Each factor moves 1-phi of the way toward its long-run value plus the
                        // model shift (rates 0-4, inflation 5, spread 6), plus the scaled
                        // innovation from the generator or the bootstrap month.
                        double mean = longRun[k]+(k<5?spec.RateShift:(k==5?spec.InflationShift:(k==6?spec.OasShift:0))); double raw = phi[k]*prev[k]+(1-phi[k])*mean+spec.VolatilityScale*(e?[k] ?? innovations[d[p,month],k]);
                        // Values are clamped, and each clamp adds to the violation rate returned
                        // with the set.
                        if (raw < lower[k] || raw > upper[k]) violated++; next[k]=Math.Clamp(raw,lower[k],upper[k]); rp.States[rp.S(p,month+1,k)]=next[k];
                    }
                    for (int a=0;a<n;a++)
                        rp.LogReturns[rp.R(p,month,a)] = Proxy(a,prev,next,spec.VolatilityScale*(e?[7] ?? equity[d[p,month]]))+spec.VolatilityScale*(e?[8+a] ?? residuals[d[p,month],a]);
                    // The CPI index compounds the annual inflation state monthly.
                    rp.Cpi[rp.V(p,month+1)] = rp.Cpi[rp.V(p,month)] * Math.Exp(next[5]/12);
                    prev = next;
                }
            }
        }
        if (calibrate)
        {
            Offsets = new double[results.Length,h,n];
            for (int m=0;m<results.Length;m++) for (int month=0;month<h;month++) for (int a=0;a<n;a++)
            { double mean=0; for (int p=0;p<paths;p++) mean+=results[m].LogReturns[results[m].R(p,month,a)]; Offsets[m,month,a]=input.Assets[a].Kind=="cash" ? 0 : targets[month,a]-mean/paths; }
        }
        double common_error = input.Settings.Number("forecast_error_correlation");
        var error = new double[paths,n];
        for (int p=0;p<paths;p++)
        {
            double commonError = random.Normal();
            // Each unit draw mixes a path-wide normal weighted by sqrt(rho) with its own normal
            // weighted by sqrt(1-rho), so assets correlate at rho with unit variance; scaled by
            // ForecastError and added /12 each month, it acts as a constant drift per path.
            for (int a=0;a<n;a++) error[p,a]=(Math.Sqrt(common_error)*commonError+Math.Sqrt(1-common_error)*random.Normal())*input.Assets[a].ForecastError;
        }
        if (posteriorCholesky is not null)
            for (int p=0;p<paths;p++)
            {
                var posterior = PosteriorError(random);
                for (int a=0;a<n;a++) error[p,a]+=posterior[a];
            }
        // Calibration demeans errors across paths, so training means equal target plus
        // ReturnShifts/12.
        if (calibrate)
        {
            for (int a=0;a<n;a++)
            {
                double mean = Enumerable.Average(Enumerable.Range(0,paths),p=>error[p,a]);
                for (int p=0;p<paths;p++) error[p,a]-=mean;
            }
        }
        for (int m=0;m<results.Length;m++)
        {
            var rp = results[m];
            for (int p=0;p<paths;p++) for (int month=0;month<h;month++) for (int a=0;a<n;a++)
            { int r=rp.R(p,month,a); double value = rp.LogReturns[r]+Offsets[m,month,a]+(error[p,a]+input.Models[m].ReturnShifts[a])/12; if (double.IsNaN(value)||double.IsInfinity(value)||Math.Abs(value)>5) throw new InputException("Invalid/extreme scenario return. Review metrics, views and forecast errors."); rp.LogReturns[r]=value; }
            rp.PrepareCumulative(input.Settings.Integer("rebalance_months"));
        }
        // The violation rate divides by every clamped value: models × paths × months × 7.
        return new ScenarioSet([.. input.Models.Select(m=>m.Name)], results, seed, violated/(double)(results.Length*paths*h*7));
    }
    /// <summary>
    /// Multiplies the lower Cholesky factor by independent normals to give draws with the posterior
    /// covariance, then places them at asset positions; cash entries stay zero.
    /// </summary>
    double[] PosteriorError(StableRandom random)
    {
        var z = posteriorAssets.Select(_ => random.Normal()).ToArray(); var error = new double[n];
        for (int row=0; row<posteriorAssets.Length; row++) for (int col=0; col<=row; col++) error[posteriorAssets[row]]+=posteriorCholesky![row,col]*z[col];
        return error;
    }
    public double Target(int month, int asset) => targets[month,asset];
    /// <summary>
    /// Re-simulates one model from a given state and CPI at absoluteMonth, using training Offsets
    /// at absolute months. Each path draws its forecast error up front, restarts bootstrap blocks
    /// every block months, and clamps without counting violations.
    /// </summary>
    public ModelPaths Conditional(int absoluteMonth, double[] current, double cpi, int months, int paths, int modelIndex, int seed, System.Threading.CancellationToken cancellation = default)
    {
        if (Offsets is null) throw new InvalidOperationException("Training calibration is required before conditional forecasts.");
        // Months are cut to the horizon left: with h=120 and absoluteMonth 110, at most 10.
        months = Math.Min(months, h-absoluteMonth); var spec = input.Models[modelIndex]; var result = new ModelPaths(paths, months, n) { InflationLevel = longRun[5]+spec.InflationShift };
        var random = new StableRandom((ulong)seed);
        int block = input.Settings.Integer("bootstrap_block_months");
        double rho = input.Settings.Number("forecast_error_correlation");
        for (int p=0;p<paths;p++)
        {
            cancellation.ThrowIfCancellationRequested();
            var prev=(double[])current.Clone(); result.Cpi[result.V(p,0)]=cpi; for(int k=0;k<7;k++) result.States[result.S(p,0,k)]=prev[k];
            double commonError = random.Normal();
            var error=Enumerable.Range(0,n).Select(a=>(Math.Sqrt(rho)*commonError+Math.Sqrt(1-rho)*random.Normal())*input.Assets[a].ForecastError).ToArray();
            if (posteriorCholesky is not null) { var posterior=PosteriorError(random); for(int a=0;a<n;a++) error[a]+=posterior[a]; }
            int start=0;
            int regime = input.Factors[history-1,7] < 0 ? 0 : 1;
            for(int month=0;month<months;month++)
            {
                // A new block start is drawn whenever month reaches a multiple of block, starting
                // at month 0.
                if (month%block==0) start=random.Next(history-block+1);
                int source=start+month%block;
                var joint = generator?.Draw(random, ref regime);
                var next=new double[7];
                for(int k=0;k<7;k++)
                {
                    double mean=longRun[k]+(k<5?spec.RateShift:(k==5?spec.InflationShift:(k==6?spec.OasShift:0))); next[k]=Math.Clamp(phi[k]*prev[k]+(1-phi[k])*mean+spec.VolatilityScale*(joint?[k]??innovations[source,k]),lower[k],upper[k]); result.States[result.S(p,month+1,k)]=next[k];
                }
                for(int a=0;a<n;a++)
                    result.LogReturns[result.R(p,month,a)] = Proxy(a,prev,next,spec.VolatilityScale*(joint?[7]??equity[source]))+spec.VolatilityScale*(joint?[8+a]??residuals[source,a])+Offsets[modelIndex,absoluteMonth+month,a]+(error[a]+spec.ReturnShifts[a])/12;
                result.Cpi[result.V(p,month+1)]=result.Cpi[result.V(p,month)]*Math.Exp(next[5]/12);
                prev=next;
            }
        }
        // Passes the window length, at least 1, where Sample passes rebalance_months.
        result.PrepareCumulative(Math.Max(1,months)); return result;
    }
    /// <summary>
    /// Five deterministic one-path scenarios that shock rates, curve, spread, inflation and equity
    /// with no random draws.
    /// </summary>
    public ScenarioSet Stress(System.Threading.CancellationToken cancellation = default)
    {
        var names = new[] { "Rates +200bp", "Rates -150bp", "Curve flattening", "Equity -35% / credit +200bp", "Inflation +3pp / equity -20%" };
        var shock = new double[][] { [.02,.02,.02,.02,.02,0,0], [-.015,-.015,-.015,-.015,-.015,0,0], [.01,.005,0,-.005,-.01,0,0], [.005,.005,.005,.005,.005,0,.02], [.01,.01,.01,.01,.01,.03,.01] };
        var equityShocks = new[] { 0, 0, 0, System.Math.Log(.65), System.Math.Log(.8) };
        var results = names.Select(_ => new ModelPaths(1,h,n)).ToArray();
        for (int m=0;m<results.Length;m++)
        {
            var result = results[m]; var prev=(double[])initial.Clone(); result.Cpi[0]=1; for(int k=0;k<7;k++) result.States[k]=initial[k];
            for(int month=0;month<h;month++){
                cancellation.ThrowIfCancellationRequested();
                // Shocks phase in as 1/3, 2/3 and 1 over months 0-2, then decay by
                // exp(-(month-2)/36): about 0.97 at month 3 and 0.37 at month 38. States are built
                // from the initial state and are not clamped.
                double fade = month < 3 ? (month+1)/3.0 : Math.Exp(-(month-2)/36.0); var next=new double[7]; for(int k=0;k<7;k++){ next[k]=initial[k]+shock[m][k]*fade; result.States[result.S(0,month+1,k)]=next[k]; }
                // The equity shock is split over the first three months, so Log(.65) compounds to
                // a 35% fall. Adding target minus the unshocked proxy keeps non-cash assets on
                // their targets whenever the shock is zero.
                for(int a=0;a<n;a++) result.LogReturns[result.R(0,month,a)]=Proxy(a,prev,next,month<3?equityShocks[m]/3:0)+(input.Assets[a].Kind=="cash"?0:targets[month,a]-Proxy(a,initial,initial,0));
                result.Cpi[month+1]=result.Cpi[month]*Math.Exp(next[5]/12); prev=next;
            }
            result.PrepareCumulative(input.Settings.Integer("rebalance_months"));
        }
        // Seed and violation rate are both 0.
        return new ScenarioSet(names,results,0,0);
    }
}
