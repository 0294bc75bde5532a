/*
 * Turns a finished study into a fixed set of report sheets. Each sheet is a list of object arrays
 * whose first row is the header, and null marks a cell that does not apply. Catalog works from the
 * settings alone and marks each optimisation family as active or not. Sheets makes one pass over
 * the policy results, adding rows to six per-topic tables as it goes. It then builds the run
 * summary, copies the timing, forecast and diagnostic collections, and merges the default
 * dictionaries with the workbook values into one resolved settings table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Bratedor;
public static class MethodReporting
{
 /// <summary>
 /// The active flags come only from settings, so they show what was configured rather than what
 /// actually ran. For example, the Mean-CVaR row reads YES under static search with the default
 /// objective_mode, because "surplus_cvar" contains "cvar".
 /// </summary>
 public static SheetData Catalog(Settings c){
  // Because forecast_mode defaults to prior_blend, the Black-Litterman row stays NO unless
  // forecast_mode is bayesian or black_litterman.
  var e=MethodOptions.Enabled(c);string fm=c.Text("forecast_mode","prior_blend"),um=c.Text("uncertainty_mode","model_set");
  // In the Multistage row, single mode counts only selected_method "lifecycle". Comparison mode
  // needs both lifecycle_enabled (default 0) and run_lifecycle_comparison_enabled (default 1) to
  // equal 1. In the Robust row, && binds tighter than ||, so the row reads YES when static search
  // is on with uncertainty_mode other than "none", or when either robust method is enabled.
  var rows=new List<object[]>{new object[]{"family","active","capability","settings","scope"},
  new object[]{"Run selection","YES",RunOptions.Single(c)?"One selected optimisation family: "+RunOptions.Selected(c):"Configured method comparison","run_mode; selected_method; selected_risk_aversion","Forecast processing and scenario generation are separate shared layers; portfolio validation always runs"},
  new object[]{"Full-horizon simulation search",RunOptions.StaticSearch(c)?"YES":"NO","Static policy search using workbook objective and uncertainty","selected_method: static_policy_search; objective_mode; uncertainty_mode","One risk preference in single mode; risk_aversion_grid in comparison mode"},
  new object[]{"Regularised mean-variance",e.Contains("mean_variance")?"YES":"NO","Asset and surplus MV benchmarks","enabled_methods: mean_variance; covariance_shrinkage; benchmark_regularization","One-year proxy; exact quadratic programme under the mandate's linear rules"},
  new object[]{"Black-Litterman / Bayesian",fm=="bayesian"||fm=="black_litterman"?"YES":"NO","Gaussian prior/view posterior annual-log means","forecast_mode; bl_prior; bl_tau; bl_equilibrium_risk_aversion; bl_view_noise_floor","Exact-horizon absolute views; full correlated mean update; cumulative interpolation"},
  new object[]{"Entropy pooling",MethodOptions.EntropyEnabled(c)?"YES":"NO","Minimum-KL probability tilting","forecast_mode: entropy_pooling or enable_entropy_pooling: 1; ScenarioViews","Return/relative/regime/moment bounds; frozen training multipliers; ESS guard"},
  new object[]{"Mean-CVaR / Expected Shortfall",e.Contains("mean_cvar")||((RunOptions.StaticSearch(c))&&c.Text("objective_mode","surplus_cvar").Contains("cvar"))?"YES":"NO","Weighted empirical fractional CVaR objective/budgets","enabled_methods: mean_cvar; objective_mode; max_peak_deficit_cvar","One-year benchmark (exact Rockafellar-Uryasev programme) plus complete-horizon deficit-CVaR policies"},
  new object[]{"Expected utility / goals",(e.Overlaps(new[]{"utility","goals"})||((RunOptions.StaticSearch(c))&&new[]{"expected_utility","goals"}.Contains(c.Text("objective_mode","surplus_cvar"))))?"YES":"NO","CRRA residual-asset utility or weighted goal achievement","objective_mode; enabled_methods: utility,goals; utility_gamma; utility_floor; Goals","Full ledger, compounded wealth and dated asset/surplus/funding goals"},
  new object[]{"Multistage stochastic / MPC",e.Overlaps(new[]{"multistage","mpc"})||(RunOptions.Single(c)?RunOptions.Selected(c)=="lifecycle":c.Integer("lifecycle_enabled",0)==1&&c.Integer("run_lifecycle_comparison_enabled",1)==1)?"YES":"NO","Precommitted lifecycle search, finite feedback-rule search and conditional rollout control","Glidepath; lifecycle_enabled; enabled_methods: multistage,mpc; adaptive_search_candidates; mpc_*","Dated continuous lifecycle targets or nonanticipative three-action controllers; bounded local searches/lookahead; no global scenario-tree solution"},
  new object[]{"Robust / distributionally robust",(RunOptions.StaticSearch(c)&&um!="none"||e.Overlaps(new[]{"parameter_robust","kl_dro"}))?"YES":"NO","Finite-model maximin, ellipsoidal mean proxy, finite-support KL reward DRO","uncertainty_mode; enabled_methods: parameter_robust,kl_dro; parameter_radius; kl_radius","KL ball protects expected reward; CVaR budgets are point-distribution budgets; no Wasserstein or continuous-support claim"},
  new object[]{"Risk parity / hierarchical RP",e.Overlaps(new[]{"risk_parity","hrp","minimum_variance","maximum_diversification"})?"YES":"NO","ERC and single-linkage HRP benchmarks","enabled_methods: risk_parity,hrp,minimum_variance,maximum_diversification; benchmark_cash_weight","ERC/HRP plus optional historical minimum_variance and maximum_diversification benchmarks (exact quadratic programmes); mandate projection and full-ledger validation"},
  new object[]{"RL / generative (experimental)",e.Contains("rl")||c.Text("scenario_generator","block_bootstrap")!="block_bootstrap"?"YES":"NO","Frozen tabular Q learning; regime/copula/VAE joint generators","enabled_methods: rl; scenario_generator; rl_*; vae_*; copula_tail_df","Experimental; no deep RL, GAN or diffusion models"}};
  return new("Methods",rows);
 }
 /// <summary>
 /// Returns twelve sheets, with the method catalogue first and the resolved settings last.
 /// </summary>
 public static SheetData[] Sheets(StudyResult result){
  // The annual covariance is computed once and shared by the risk-contribution rows of every
  // static policy.
  var input=result.Input;var c=input.Settings;var cov=LinearAlgebra.AnnualCovariance(input);
  var policies=new List<object[]>{new object[]{"policy","method","objective","uncertainty","controller","weight_basis","training_objective","validation_objective","max_decision_constraint_violation"}};
  var metrics=new List<object[]>{new object[]{"policy","model","simulated_paths","effective_paths","expected_crra_utility","weighted_goal_score","utility_floor_probability","probability_basis"}};
  var goals=new List<object[]>{new object[]{"policy","model","goal_id","month","basis","target","achievement_probability"}};
  var decisions=new List<object[]>{new object[]{"policy","model","month","asset_id","min_action_weight","mean_action_weight","max_action_weight","basis"}};
  var risk=new List<object[]>{new object[]{"policy","asset_id","weight","variance_risk_contribution","benchmark_target_risk_contribution","erc_absolute_residual"}};
  var dro=new List<object[]>{new object[]{"policy","model","kl_radius","worst_negative_reward","dual_multiplier","adversarial_kl","adversarial_effective_paths","risk_scope"}};
  // A policy's own objective and uncertainty modes override the workbook-wide settings; null falls
  // back to the settings. The evaluator is built over an empty scenario set and is used here only
  // to score the existing validation result. The validation_objective is left null when the policy
  // has no risk aversion.
  foreach(var policyResult in result.Policies){var p=policyResult.Policy;string objective=p.ObjectiveMode??c.Text("objective_mode","surplus_cvar"),un=p.UncertaintyMode??c.Text("uncertainty_mode","model_set");var sc=new PortfolioEvaluator(input,new ScenarioSet(Array.Empty<string>(),Array.Empty<ModelPaths>(),0,0.0),result.Liabilities);policies.Add(new object[]{p.Name,p.Method,p.FrontierRisk!=null?"Target-return frontier: "+p.FrontierPerspective+" / "+p.FrontierRisk:objective,un,p.Controller?.Name,p.Controller==null?"Static target":"Base action only; realised decisions are in DecisionWeights",p.TrainingObjective,p.RiskAversion.HasValue?(double?)sc.Objective(p.Weights,policyResult.Validation,p.RiskAversion.Value,objective,un):null,policyResult.Validation.DecisionViolation});
   // The probability_basis text follows the global entropy-pooling switch, so every policy in a
   // run carries the same basis text.
   foreach(var m in policyResult.Validation.Metrics)metrics.Add(new object[]{p.Name,m.Model,m.Paths,m.EffectivePaths,m.ExpectedUtility,m.GoalScore,m.UtilityFloorProbability,MethodOptions.EntropyEnabled(c)?"Entropy importance weights / Kish ESS intervals":"Equal scenario probabilities"});
   // A null goal array adds no rows for that policy.
   foreach(var g in policyResult.Validation.Goals??Array.Empty<GoalMetric>())goals.Add(new object[]{p.Name,g.Model,g.Goal,g.Month,g.Basis,g.Target,g.Probability});
   // A null decision array adds no rows, so static policies normally contribute nothing here.
   foreach(var d in policyResult.Validation.Decisions??Array.Empty<DecisionBand>())decisions.Add(new object[]{p.Name,d.Model,d.Month,d.Asset,d.Minimum,d.Mean,d.Maximum,"Target decisions at sampled rebalances; roughly 36 dates, including first/last. All decisions checked for mandate violations."});
   // Only policies without a controller get risk rows, with one row per asset, cash included. For
   // risk_parity the target is 1/n, where n counts only non-cash assets. With four non-cash assets
   // the target is 0.25 and the residual is |rc - 0.25|. Cash rows and all other methods get null
   // target and residual cells.
   if(p.Controller==null){var rc=Diversification.RiskContributions(p.Weights,cov);int assets=input.Assets.Count(a=>a.Kind!="cash");for(int a=0;a<input.Assets.Length;a++)risk.Add(new object[]{p.Name,input.Assets[a].Id,p.Weights[a],rc[a],p.Method=="risk_parity"&&input.Assets[a].Kind!="cash"?(object)(1.0/assets):null,p.Method=="risk_parity"&&input.Assets[a].Kind!="cash"?(object)Math.Abs(rc[a]-1.0/assets):null});}
   // DRO rows are written only for kl_dro uncertainty, outside lifecycle_schedule, and only when
   // outcomes exist. The reward for each path depends on the objective. Utility and goals use
   // their per-path scores. The listed extended objectives use asset gain for "asset_" modes and
   // surplus change otherwise. Any other objective uses the surplus value. The reward is negated
   // so the solver works on losses. Outcome i is paired with Metrics[i], so both arrays must list
   // models in the same order. A non-finite multiplier is written as null.
   if(un=="kl_dro" && objective!="lifecycle_schedule" && policyResult.Validation.Outcomes!=null)for(int i=0;i<policyResult.Validation.Outcomes.Length;i++){var o=policyResult.Validation.Outcomes[i];bool extended=objective is "asset_cvar" or "terminal_surplus_cvar" or "asset_variance" or "surplus_variance" or "asset_max_drawdown_cvar" or "surplus_max_drawdown_cvar";var sol=DistributionalRobustness.WorstMean(o.Surplus.Select((v,idx)=>-(objective=="expected_utility"?o.Utility[idx]:objective=="goals"?o.GoalScore[idx]:extended?(objective.StartsWith("asset_",StringComparison.Ordinal)?o.AssetGain[idx]:o.SurplusChange[idx]):v)).ToArray(),o.Probabilities,c.Number("kl_radius",0.02));dro.Add(new object[]{p.Name,policyResult.Validation.Metrics[i].Model,c.Number("kl_radius",0.02),sol.WorstMean,double.IsFinite(sol.Multiplier)?(object)sol.Multiplier:null,sol.Divergence,sol.EffectivePaths,"Reward DRO plus stated empirical CVaR; budgets are not worst-case KL-CVaR constraints"});}
  }
  // Complete resolved settings: omitted workbook keys use the engine's fixed defaults.
  var resolved=new Dictionary<string,string>(MethodOptions.Defaults,StringComparer.Ordinal);
  // Default dictionaries are layered in a fixed order, so on a shared key the later source wins:
  // Run over Lifecycle over Institutional over Method.
  foreach(var kv in InstitutionalOptions.Defaults)resolved[kv.Key]=kv.Value;
  // Keys shared with MethodOptions or InstitutionalOptions take the lifecycle default.
  foreach(var kv in LifecycleOptions.Defaults)resolved[kv.Key]=kv.Value;
  // Run defaults are applied last among the defaults, so they win over every other default table.
  foreach(var kv in RunOptions.Defaults)resolved[kv.Key]=kv.Value;
  // A non-empty workbook value always wins. An empty value is kept only for keys that have no
  // default, so a blank cell for a defaulted key shows the default.
  foreach(var kv in c.Values)if(kv.Value.Length>0||!resolved.ContainsKey(kv.Key))resolved[kv.Key]=kv.Value;
  // The risk grid uses the "R" format with the invariant culture, which gives round-trip digits
  // and a '.' decimal separator. The frontier point count adds the two endpoints: the default of 9
  // reports 11, and 0 when frontier searches are off. The coordinate-search count excludes runs
  // whose termination marks an exact solution.
  var summary=new List<object[]>{new object[]{"key","value"},new object[]{"Run mode",c.Text("run_mode",RunOptions.Defaults["run_mode"])},new object[]{"Selected method",RunOptions.Single(c)?RunOptions.Selected(c):"Comparison: static risk grid + enabled_methods"},
   new object[]{"Selected risk preference",RunOptions.Single(c)?(object)RunOptions.Preference(c):null},new object[]{"Comparison methods (configured; ignored in single mode)",c.Text("enabled_methods",MethodOptions.Defaults["enabled_methods"])},
   new object[]{"Risk grid used",RunOptions.StaticSearch(c)?string.Join(",",RunOptions.RiskLevels(c).Select(v=>v.ToString("R",System.Globalization.CultureInfo.InvariantCulture))):"No static risk-grid search"},
   new object[]{"Executed optimisation families",string.Join(",",result.Policies.Select(p=>p.Policy.Method).Where(m=>m!="baseline").Distinct().Order(StringComparer.Ordinal))},
   new object[]{"Frontier searches",c.Integer("frontier_enabled",1)==1?"ON":"OFF"},new object[]{"Frontier target horizon (months)",c.Integer("frontier_horizon_months",12)},
   new object[]{"Frontier target points plus endpoints",c.Integer("frontier_enabled",1)==1?c.Integer("frontier_points",9)+2:0},new object[]{"Frontier local passes per search",c.Integer("frontier_iterations",4)},
   new object[]{"Lifecycle search",RunOptions.LifecycleSearch(input)?"ON":"OFF"},new object[]{"Nearby review",RunOptions.Stability(c)?"ON (where supported; stability_candidates applies)":"OFF"},new object[]{"Standalone asset diagnostics",RunOptions.AssetDiagnostics(c)?"ON":"OFF"},
   new object[]{"Standalone assets assessed",(result.AssetClasses??Array.Empty<AssetClassResult>()).Length},new object[]{"Policies assessed (including reference/equal weight)",result.Policies.Length},
   new object[]{"Recorded coordinate-search runs",result.Policies.Sum(p=>(p.Policy.Searches??Array.Empty<SearchRun>()).Count(r=>r.Termination is not ("Exact solution" or "Exact solution, adjusted by the mandate projection")))},
   new object[]{"Converged coordinate-search runs",result.Policies.Sum(p=>(p.Policy.Searches??Array.Empty<SearchRun>()).Count(r=>r.Converged))},
   new object[]{"Portfolio validation / stress / tail metrics","Always enabled"},
   new object[]{"Compute elapsed seconds (excludes workbook export)",result.ElapsedSeconds}};
  // A null timing collection yields a sheet that holds only its header row.
  var timings=new List<object[]>{new object[]{"stage","seconds"}}.Concat((result.Timings??Array.Empty<RunTiming>()).Select(t=>new object[]{t.Stage,t.Seconds})).ToList();
  // Forecast rows are copied in the order the study produced them, with no sorting.
  var forecasts=new List<object[]>{new object[]{"method","asset_id","month","prior_annual_log","posterior_annual_log","annual_mean_uncertainty","basis"}}.Concat((result.Forecasts??Array.Empty<ForecastRow>()).Select(r=>new object[]{r.Method,r.Asset,r.Month,r.Prior,r.Posterior,r.MeanUncertainty,r.Basis})).ToList();
  // Diagnostics are copied unchanged, and a null collection gives a header-only sheet.
  var diag=new List<object[]>{new object[]{"layer","method","model","item","value","detail"}}.Concat((result.MethodDiagnostics??Array.Empty<MethodDiagnostic>()).Select(r=>new object[]{r.Layer,r.Method,r.Model,r.Item,r.Value,r.Detail})).ToList();
  // Sorting by ordinal key keeps the settings order independent of the dictionary's insertion
  // order and of the culture.
  var effective=new List<object[]>{new object[]{"key","value"}}.Concat(resolved.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new object[]{p.Key,p.Value})).ToList();
  // The sheet names here are the names the export receives; PolicyMethods refers to
  // DecisionWeights by that name.
  return new SheetData[]{Catalog(c),new("RunSummary",summary),new("RunTimings",timings),new("PolicyMethods",policies),new("MethodMetrics",metrics),new("GoalResults",goals),new("DecisionWeights",decisions),new("RiskContributions",risk),new("DRODiagnostics",dro),new("Forecasts",forecasts),new("MethodDiagnostics",diag),new("EffectiveSettings",effective)};
 }
}
