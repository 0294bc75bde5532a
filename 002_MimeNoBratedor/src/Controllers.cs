/*
 * Both controllers pick one weight vector per rebalance from a fixed list of candidate actions.
 * The MPC controller simulates short conditional paths for every model from the current
 * observation and projects liabilities onto them. It scores each candidate with ForecastLoss and
 * keeps the lowest loss, using the worst model unless uncertainty mode is "none". The learned
 * controller maps the observation to one of 144 discrete states and returns the action with the
 * highest stored Q-value. Both return a clone, so callers cannot alter the shared candidate
 * arrays.
 */
using System;
using System.Threading;
using System.Linq;

namespace MimeNo.Bratedor;

public sealed class MpcController : IAllocationController {
    public MpcController(StudyInput input, ScenarioEngine engine, LiabilityEngine liabilities, double[][] actions)
    { studyInput=input; scenarioEngine=engine; liabilityEngine=liabilities; candidateActions=actions; } StudyInput studyInput; ScenarioEngine scenarioEngine; LiabilityEngine liabilityEngine; double[][] candidateActions;
    public string Name=>"Conditional Monte Carlo model predictive control";
    public double[] Decide(RebalanceObservation observation, CancellationToken cancellation=default) {
        // The lookahead is capped at the months left in the horizon. For example, with horizon 120
        // at month 118, a setting of 3 becomes 2.
        Settings st=studyInput.Settings; int lookahead=Math.Min(st.Integer("mpc_lookahead_months",3),st.Horizon-observation.Month); int rollouts=st.Integer("mpc_rollouts",8);
        double best=double.PositiveInfinity; int bestAction=0;
        ModelPaths[] models=new ModelPaths[studyInput.Models.Length];
        // The seed depends on both month and model, so reruns are reproducible while models
        // differ. For example, training_seed 1, month 2 and model 1 give 1+194+1+10000=10196.
        for(int i=0;i<models.Length;i++) { models[i]=scenarioEngine.Conditional(observation.Month,observation.State,observation.Cpi,lookahead,rollouts,i,st.Integer("training_seed")+97*observation.Month+i+10000,cancellation); liabilityEngine.ProjectConditional(models[i],observation.Month,cancellation); }
        // A candidate replaces the best only if it improves by more than 1e-10, so near-ties keep
        // the earlier action. Action 0 is the default if every loss is infinite.
        for(int a=0;a<candidateActions.Length;a++) { double loss=st.Text("uncertainty_mode","model_set")=="none"?ForecastLoss(studyInput,liabilityEngine,observation,models[0],candidateActions[a]):models.Max(m=>ForecastLoss(studyInput,liabilityEngine,observation,m,candidateActions[a])); if(loss<best-1e-10) { best=loss;bestAction=a; } } return(double[])candidateActions[bestAction].Clone();
    }
    public static double ForecastLoss(StudyInput input,LiabilityEngine liabilities,RebalanceObservation start,ModelPaths model,double[] weights) {
        Settings st=input.Settings; double[] reward=new double[model.Paths],breach=new double[model.Paths],miss=new double[model.Paths],liquidity=new double[model.Paths],drawdown=new double[model.Paths]; string mode=st.Text("objective_mode","surplus_cvar"); bool modeOwnsRisk=InstitutionalOptions.NeedsObjectiveRisk(st); bool assetOnly=mode.StartsWith("asset_",StringComparison.Ordinal);
        double monthlyContribution=st.Number("annual_contribution",0)/12;
        for(int p=0;p<model.Paths;p++) {
            // Each path restarts from the observed ledger and rebalances to the candidate weights
            // before any simulated month. Prior peaks are expressed in real terms, dividing by
            // CPI.
            FinancedLedger ledger=new(input,start.Assets,start.CurrentWeights,start.Arrears,start.FinancingArrears); ledger.Rebalance(weights); double shortfall=0,goalRisk=0,payments=0,contributions=0,assetPriorPeak=start.NetAssets/start.Cpi,surplusPriorPeak=(start.NetAssets-start.Liability-start.Arrears)/start.Cpi,runningPeak=assetOnly?assetPriorPeak:surplusPriorPeak; var returns=new double[weights.Length];
            for(int month=0;month<model.Horizon;month++) {
                for(int a=0;a<returns.Length;a++) returns[a]=model.LogReturns[model.R(p,month,a)]; double oldPaid=ledger.PaidPayments; ledger.Advance(returns,model.Payments[p*model.Horizon+month],monthlyContribution,weights); int next=month+1,state=model.V(p,next);
                double ledgerLiability=model.Liability[state]+ledger.Arrears;
                // In asset_only mode the target is initial assets grown by CPI. Otherwise it is
                // the lifecycle funding target times liability including arrears.
                double target=st.Mode=="asset_only"?st.Initial*model.Cpi[state]:LifecycleOptions.FundingTarget(input,start.Month+next)*ledgerLiability;
                // Shortfall keeps the worst normalized gap seen along the path, not the terminal
                // gap.
                shortfall=Math.Max(shortfall,Math.Max(target-ledger.NetAssets,0)/liabilities.Normalizer);
                liquidity[p]=Math.Max(liquidity[p],Math.Max(model.Buffer[state]-ledger.Cash,0)/liabilities.Normalizer);
                payments+=(ledger.PaidPayments-oldPaid)/model.Cpi[state]; contributions+=monthlyContribution/model.Cpi[state];
                // For asset-only objectives, cumulative real payments are added back and
                // contributions removed, so cash flows are not counted as investment gains or
                // losses.
                double normalizedPath=assetOnly?ledger.NetAssets/model.Cpi[state]+payments-contributions:(ledger.NetAssets-ledgerLiability)/model.Cpi[state]-contributions;
                runningPeak=Math.Max(runningPeak,normalizedPath);
                // Asset-only drawdown is relative to the running peak, with the peak floored at
                // 1e-12. Surplus drawdown is absolute, divided by the liability normalizer.
                drawdown[p]=Math.Max(drawdown[p],assetOnly?(runningPeak-normalizedPath)/Math.Max(runningPeak,1e-12):(runningPeak-normalizedPath)/liabilities.Normalizer);
                // goalRisk sums each met goal's share of total goal weight. It is used as the
                // reward in "goals" mode, so higher is better.
                foreach(AllocationGoal goal in input.Goals.Where(g=>g.Month==start.Month+next)) { bool met=goal.Basis switch { "real_assets"=>ledger.NetAssets/model.Cpi[state]>=goal.Target,"real_surplus"=>(ledger.NetAssets-ledgerLiability)/model.Cpi[state]>=goal.Target,"funding_ratio"=>ledger.NetAssets>=goal.Target*ledgerLiability,_=>false}; if (met) goalRisk+=goal.Weight/input.Goals.Sum(g=>g.Weight); }
            }
            int terminal=model.V(p,model.Horizon); double terminalNetAssets=ledger.NetAssets,terminalSurplus=terminalNetAssets-model.Liability[terminal]-ledger.Arrears;
            double terminalReal=terminalNetAssets/model.Cpi[terminal],terminalSurplusRatio=terminalSurplus/model.Cpi[terminal];
            // Reward is utility of real terminal assets, goal share, gain over the prior peak when
            // the mode owns risk, or otherwise normalized real terminal surplus.
            reward[p]=mode=="expected_utility"?ProbabilityMath.Utility(terminalReal/st.Initial,st):mode=="goals"?goalRisk:modeOwnsRisk?(assetOnly?(terminalReal+payments-contributions-assetPriorPeak)/st.Initial:(terminalSurplusRatio-contributions-surplusPriorPeak)/liabilities.Normalizer):terminalSurplusRatio/liabilities.Normalizer; breach[p]=shortfall; miss[p]=ledger.MissedPayments/liabilities.Normalizer;
        } double[] p0=ProbabilityMath.Normalize(model.Probabilities); double meanReward=ProbabilityMath.Mean(reward,p0);
        // Modes that own risk use reward variance, CVaR of drawdown, or CVaR of negated reward.
        // Other modes use CVaR of the worst funding shortfall.
        double tail=modeOwnsRisk?(mode.EndsWith("variance",StringComparison.Ordinal)?Enumerable.Range(0,reward.Length).Sum(i=>p0[i]*Math.Pow(reward[i]-meanReward,2)):ProbabilityMath.Cvar(mode.EndsWith("max_drawdown_cvar",StringComparison.Ordinal)?drawdown:reward.Select(x=>-x).ToArray(),p0,st.Number("cvar_confidence"))):ProbabilityMath.Cvar(breach,p0,st.Number("cvar_confidence"));
        // Under kl_dro the mean reward becomes the worst mean within the KL radius of the path
        // probabilities.
        if(st.Text("uncertainty_mode","model_set")=="kl_dro") { meanReward=-DistributionalRobustness.WorstMean(reward.Select(x=>-x).ToArray(),p0,st.Number("kl_radius",0.02)).WorstMean; }
        // The error spread is sqrt((1-c)Σe² + c(Σe)²). For example, two assets at weight .5 with
        // error .1 give .0707 at c=0 and .1 at c=1. It is then scaled by horizon years and assets.
        double parameter=0; if(st.Text("uncertainty_mode","model_set")=="parameter_robust") { double correlation=st.Number("forecast_error_correlation"); double independent=0,total=0; for(int a=0;a<weights.Length;a++) { double exposure=weights[a]*input.Assets[a].ForecastError; independent+=(1-correlation)*exposure*exposure; total+=exposure; } parameter=st.Number("parameter_radius",1)*Math.Sqrt(independent+correlation*total*total)*model.Horizon/12*start.Assets/(assetOnly?st.Initial:liabilities.Normalizer); }
        // Loss is lower-is-better. Missed payments carry a fixed weight of 100, and the last term
        // pulls weights toward each asset's reference.
        return -meanReward+parameter+st.Number("mpc_risk_aversion",2)*tail+st.Number("liquidity_penalty",5)*ProbabilityMath.Mean(liquidity,p0)+100*ProbabilityMath.Mean(miss,p0)+st.Number("reference_penalty",0.01)*weights.Select((w,a)=>Math.Pow(w-input.Assets[a].Reference,2)).Sum();
    }
}

public sealed class LearnedController : IAllocationController {
    double[,] qTable; double[][] candidateActions; int horizonMonths; double initialAssets,initialRateLevel,fundingTarget;
    public LearnedController(double[,] table,double[][] actions,int horizon,double initial,double initialRate,double target) { qTable=table;candidateActions=actions;horizonMonths=horizon;initialAssets=initial;initialRateLevel=initialRate;fundingTarget=target; }
    public string Name=>"Frozen tabular Q-learning policy (experimental)";
    /// <summary>
    /// Ties go to the lower action index, since a later action must exceed the best by more than
    /// 1e-12.
    /// </summary>
    public double[] Decide(RebalanceObservation observation,CancellationToken cancellation=default) { cancellation.ThrowIfCancellationRequested(); int state=StateIndex(observation,horizonMonths,initialAssets,initialRateLevel,fundingTarget); int best=0; for(int a=1;a<candidateActions.Length;a++) if(qTable[state,a]>qTable[state,best]+1e-12) best=a; return(double[])candidateActions[best].Clone(); }
    public static int StateIndex(RebalanceObservation o,int horizon,double initial,double initialRate,double target) {
        double liability=o.Liability+o.Arrears;
        // When liability is effectively zero, funding is measured against initial assets grown by
        // CPI.
        double fundingRatio=liability>1e-8?o.NetAssets/(liability*target):o.NetAssets/(initial*o.Cpi);
        // Time is the quarter of the horizon, for example month 30 of 120 gives 1. Funding bands
        // break at 0.9, 1.05 and 1.2.
        int time=Math.Min(3,o.Month*4/horizon),funding=fundingRatio<.9?0:fundingRatio<1.05?1:fundingRatio<1.2?2:3;
        int momentum=o.Momentum<-.02?0:o.Momentum>.02?2:1,rate=o.State[0]<initialRate-.005?0:o.State[0]>initialRate+.005?2:1;
        // A mixed-radix index of 4×4×3×3 values gives 0 to 143. For example, time 1, funding 2,
        // momentum 1 and rate 0 give 57.
        return((time*4+funding)*3+momentum)*3+rate;
    }
}
public sealed record AdaptiveResult(Policy[] Policies, MethodDiagnostic[] Diagnostics);
