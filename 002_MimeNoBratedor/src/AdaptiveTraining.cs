/*
 * Trains and scores up to three adaptive allocation methods over a shared pool of three projected
 * actions: defensive cash, the chosen static policy's weights, and levered growth. Build makes
 * that pool, then runs a seeded, shuffled grid search of feedback rules, a model-predictive
 * controller and tabular Q-learning, each only when enabled. Every controller is scored by the
 * local Evaluate helper. Learn replays sampled scenario paths through a financed ledger to fill a
 * 144-state Q table. Build returns the policies with diagnostics.
 */
namespace MimeNo.Bratedor;

public static class AdaptiveTraining
{
public static AdaptiveResult Build(
    StudyInput input, ScenarioEngine engine, PortfolioEvaluator evaluator, Policy[] staticPolicies,
    IProgress<RunProgress>? progress = null, CancellationToken cancellation = default)
{
    Settings c = input.Settings;
    var methods=MethodOptions.Enabled(c);
    // If none of the three adaptive methods is enabled, an empty result comes back and no
    // projection or evaluation runs.
    if(!methods.Overlaps(["multistage","mpc","rl"]))return new([],[]);
    var problem=new PolicyProblem(evaluator,null,cancellation);
    // Prefers a training-feasible static search result; otherwise it falls back to the first
    // static policy, so the array must not be empty.
    Policy baseline=staticPolicies.FirstOrDefault(p=>p.Method=="static_policy_search"&&p.TrainingFeasible)??staticPolicies[0];
    // Needs a cash asset: FindIndex returns -1 without one, and the assignment then throws.
    double[] defensive=new double[input.Assets.Length]; defensive[Array.FindIndex(input.Assets,a=>a.Kind=="cash")]=1;
    // Picks the non-cash asset whose targets, summed over the horizon, are largest; First throws
    // if every asset is cash.
    double[] growth=new double[input.Assets.Length];var growthAsset=Enumerable.Range(0,input.Assets.Length).Where(i=>input.Assets[i].Kind!="cash").OrderByDescending(i=>Enumerable.Range(0,c.Horizon).Sum(t=>engine.Target(t,i))).First();
    // Cash takes the remainder, so it borrows when leverage exceeds one. For example, leverage 1.5
    // gives growth 1.5 and cash -0.5.
    growth[growthAsset]=InstitutionalOptions.MaximumLeverage(c); growth[Array.FindIndex(input.Assets,a=>a.Kind=="cash")]=1-InstitutionalOptions.MaximumLeverage(c);
    double[][] actions=[problem.Project(defensive),problem.Project(baseline.Weights),problem.Project(growth)];
    var policies=new List<Policy>();var diag=new List<MethodDiagnostic>();double risk=RunOptions.Preference(c);
    // Logs one row per action and asset, so three actions and five assets give 15 rows.
    for(int a=0;a<actions.Length;a++)for(int i=0;i<input.Assets.Length;i++)diag.Add(new("Adaptive","action_pool","All",$"Action {a}: {input.Assets[i].Id}",actions[a][i],"Projected funded allocation; action 0 defensive, 1 static candidate, 2 growth. Constraints use as-of KRD scaling."));
    // Every controller is scored from the same starting weights, actions[1]. Feasibility uses the
    // worse of the linear and risk violations against the tolerance.
    Policy Evaluate(string name,string method,IAllocationController controller,int evaluations)
    {
        Evaluation? e=evaluator.Evaluate(actions[1],false,controller,false,cancellation);
        double v=Math.Max(problem.LinearViolation(actions[1]),evaluator.RiskViolation(e));
        return new(name,actions[1],v<=c.Tolerance?"Training-feasible adaptive policy; review independent validation":"Adaptive candidate fails training mandate",risk,evaluator.Objective(actions[1],e,risk),evaluations,v,v<=c.Tolerance,ObjectiveMode:c.Text("objective_mode","surplus_cvar"),UncertaintyMode:c.Text("uncertainty_mode","model_set"),Method:method,Controller:controller);
    }
    if(methods.Contains("multistage"))
    {
        var rules=new List<FeedbackController>();
        // The grid holds 4×3×2×2 = 48 rules; the default cap of 24 keeps half after shuffling.
        foreach(double growthShare in new[]{.75,.9,1,1.05})foreach(double cap in new[]{1.1,1.25,1.5})foreach(int onlySevere in new[]{0,1})foreach(double rebalance in new[]{-.02,-.08})
            rules.Add(new(actions,growthShare,cap,onlySevere,rebalance,c.Initial,c.Number("target_funding_ratio")));
        // Randomize before capping so the cap cannot select only low, deleveraged-growth rules.
        var order=new StableRandom((ulong)c.Integer("training_seed")+0x0F33_DBACu);
        // Fisher–Yates shuffle: j is drawn from 0..i, so each ordering is reachable and a fixed
        // seed repeats it.
        for(int i=rules.Count-1;i>0;i--){int j=order.Next(i+1);(rules[i],rules[j])=(rules[j],rules[i]);}
        int searched=0,feasible=0;Policy? selected=null;
        foreach(FeedbackController rule in rules.Take(c.Integer("adaptive_search_candidates",24)))
        {
            cancellation.ThrowIfCancellationRequested();
            Policy candidate=Evaluate("Multistage state-feedback search","multistage",rule,++searched);
            if(candidate.TrainingFeasible)feasible++;
            // Feasible beats infeasible; two feasible candidates compare by objective, and two
            // infeasible ones by violation. For example, an infeasible candidate with violation
            // 0.01 replaces a selected one with 0.03.
            if(selected==null||(candidate.TrainingFeasible&&(!selected.TrainingFeasible||candidate.TrainingObjective<selected.TrainingObjective))||
               (!candidate.TrainingFeasible&&!selected.TrainingFeasible&&candidate.TrainingViolation<selected.TrainingViolation))
               selected=candidate;
            progress?.Report(new(58,$"Training nonanticipative feedback rules: {searched}"));
        }
        // Evaluations is overwritten with the total number of rules searched, not the index of the
        // winner.
        policies.Add(selected!with{Evaluations=searched});
        diag.Add(new("Adaptive","multistage","All","Feasible training rules",feasible,
            $"{searched} finite rules searched; selected {selected!.Controller!.Name}; a restricted class of rules, not a scenario tree"));
    }
    if(methods.Contains("mpc"))
    {
        var mpc=new MpcController(input,engine,evaluator.Liabilities,actions);
        policies.Add(Evaluate("Model predictive control","mpc",mpc,1));
        diag.Add(new("Adaptive","mpc","All","Forecast months",c.Integer("mpc_lookahead_months",3),
            $"{c.Integer("mpc_rollouts",8)} fresh rollouts/model/action decision; shared draws across actions. Physical conditional forecasts use frozen drift, not global entropy probability conditioning."));
    }
    if(methods.Contains("rl"))
    {
        var (controller,stats)=Learn(input,evaluator,actions,cancellation,progress);
        policies.Add(Evaluate("Tabular reinforcement learning (experimental)","rl",controller,c.Integer("rl_training_episodes",100)));
        diag.AddRange(stats);
    }
    return new(policies.ToArray(),diag.ToArray());
}

static (LearnedController Policy,MethodDiagnostic[] Diagnostics) Learn(StudyInput input,PortfolioEvaluator evaluator,double[][] actions,CancellationToken cancellation,IProgress<RunProgress>? progress)
{
    Settings c=input.Settings;int h=c.Horizon,rebalance=c.Integer("rebalance_months"),episodes=c.Integer("rl_training_episodes",100);
    double[,] table=new double[144,actions.Length];int[,] counts=new int[144,actions.Length];
    // The seed offset differs from the rule search's, so the two random streams stay apart under
    // one training seed.
    var order=new StableRandom((ulong)c.Integer("training_seed")+0x00A6_3E17u);double[] rewards=new double[episodes];
    double scale=RunOptions.Preference(c);
    for(int e=0;e<episodes;e++)
    {
        // Models are drawn with equal weight.
        cancellation.ThrowIfCancellationRequested();int model=order.Next(evaluator.Scenarios.Models.Length);var m=evaluator.Scenarios.Models[model];
        double draw=order.Uniform();double cumulative=0;int path=m.Paths-1;
        // Inverse-CDF path draw: with probabilities .2, .5, .3 and draw .6, the running sum
        // reaches .7 at path 1. The last path is the fallback if rounding leaves the sum below the
        // draw.
        for(int p=0;p<m.Paths;p++){cumulative+=m.Probabilities[p];if(draw<=cumulative){path=p;break;}}
        var ledger=new FinancedLedger(input,c.Initial,input.Reference,0,0);double momentum=0;var logs=new double[input.Assets.Length];double[] r=new double[input.Assets.Length];
        // logs is cloned so later accumulation cannot change an observation already taken.
        RebalanceObservation Observe(int t)=>new(t,ledger.Assets,ledger.Arrears,m.Liability[m.V(path,t)],m.Cpi[m.V(path,t)],[..Enumerable.Range(0,7).Select(k=>m.States[m.S(path,t,k)])],ledger.CurrentWeights(actions[0]),momentum,(double[])logs.Clone(),ledger.FinancingArrears);
        for(int t=0;t<h;t+=rebalance)
        {
            var o0=Observe(t);int s=LearnedController.StateIndex(o0,h,c.Initial,input.InitialState[0],c.Number("target_funding_ratio"));
            // Epsilon-greedy, exploring with probability 0.2 by default.
            int action=0;double exploration=c.Number("rl_epsilon",.2);if(order.Uniform()<exploration)action=order.Next(actions.Length);else
            {
                // The strict comparison with 1e-12 slack resolves ties to the lowest index, so
                // unvisited states pick defensive action 0.
                for(int a=1;a<actions.Length;a++)if(table[s,a]>table[s,action]+1e-12)action=a;
            }
            // The last segment is clipped to the horizon: h=10 and rebalance=3 give segments
            // starting at 0, 3, 6 and 9.
            ledger.Rebalance(actions[action]);double missedBefore=ledger.MissedPayments,worst=0,missedSegment=0;int end=Math.Min(t+rebalance,h);
            for(int j=t;j<end;j++)
            {
                for(int k=0;k<r.Length;k++){r[k]=m.LogReturns[m.R(path,j,k)];logs[k]+=r[k];}
                ledger.Advance(r,m.Payments[path*h+j],c.Number("annual_contribution",0)/12,actions[action]);
                missedSegment=ledger.MissedPayments-missedBefore;
                // asset_only targets the initial wealth inflated by CPI; other modes target the
                // funding ratio times liability plus arrears.
                double target=c.Mode=="asset_only"?c.Initial*m.Cpi[m.V(path,j+1)]:c.Number("target_funding_ratio")*(m.Liability[m.V(path,j+1)]+ledger.Arrears);
                // Keeps the largest normalized shortfall seen in any month of the segment.
                worst=Math.Max(worst,Math.Max(target-ledger.NetAssets,0)/evaluator.Liabilities.Normalizer);
                // Holds only the last month's summed equity log return, not a running total.
                momentum=input.Assets.Select((a,k)=>a.Kind=="equity"?m.LogReturns[m.R(path,j,k)]:0).Sum();
            }
            var o1=Observe(end);
            // The reward is the change in real surplus (net assets minus liability and arrears,
            // deflated by CPI) across the segment.
            double reward=(o1.NetAssets-o1.Liability-o1.Arrears)/o1.Cpi-(o0.NetAssets-o0.Liability-o0.Arrears)/o0.Cpi;
            // It is then penalized by the risk preference times the worst shortfall, plus ten
            // times the normalized payments missed in the segment.
            reward/=evaluator.Liabilities.Normalizer;reward-=scale*worst+10*missedSegment/evaluator.Liabilities.Normalizer;
            int next=LearnedController.StateIndex(o1,h,c.Initial,input.InitialState[0],c.Number("target_funding_ratio"));
            // The terminal segment does not bootstrap, so its target is the reward alone.
            double future=end==h?0:Enumerable.Range(0,actions.Length).Max(a=>table[next,a]);
            // With learning rate .1, Q=0, reward 1 and future 2, the update gives 0.1×(1+0.99×2) =
            // 0.298.
            table[s,action]+=c.Number("rl_learning_rate",.1)*(reward+c.Number("rl_discount",.99)*future-table[s,action]);counts[s,action]++;rewards[e]+=reward;
        }
        // Reports at episodes 0, 25, 50 and so on.
        if(e%25==0)progress?.Report(new(60,$"Training tabular Q-learning: episode {e+1}/{episodes}"));
    }
    var diag=new List<MethodDiagnostic>{
        new("Experimental","rl","All","Training episodes",episodes,"Equal model sampling; probability-weighted training paths; shaped surplus/deficit reward, not an exact utility/CVaR Bellman objective"),
        new("Experimental","rl","All","Mean final-25 episode reward",rewards.TakeLast(25).Average(),
            "Training feedback only; Q values frozen before validation; no tuning on validation outcomes")};
    // Only visited state-action pairs are reported.
    for(int s=0;s<144;s++)for(int a=0;a<actions.Length;a++)if(counts[s,a]>0)diag.Add(new("Experimental","rl","All",$"State {s}, action {a}",table[s,a],$"Training visits {counts[s,a]}; unvisited ties choose defensive action 0"));
    return(new(table,actions,h,c.Initial,input.InitialState[0],c.Number("target_funding_ratio")),diag.ToArray());
}
}
