/*
 * Reads, derives and checks institutional leverage, tail-risk and frontier settings from a
 * Settings object. The derived helpers merge configured horizons and confidence levels with fixed
 * values and other settings, returning sorted distinct arrays. Validate enforces ranges and
 * cross-field rules, throwing an InputException at the first broken rule; its TryParse check of
 * the confidence list gives a readable error where Levels would throw from double.Parse.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
namespace MimeNo.Bratedor;
public static class InstitutionalOptions{
 /// <summary>
 /// Default text values for the options this class reads, keyed by setting name with ordinal
 /// comparison.
 /// </summary>
 public static readonly Dictionary<string,string> Defaults=new(StringComparer.Ordinal){["enable_leverage"]="0",["max_funded_leverage"]="1",["maintenance_funded_leverage"]="2",["borrowing_spread_annual"]="0.015",["max_margin_call_probability"]="",["max_financing_default_probability"]="",["risk_horizons_months"]="",["risk_confidence_levels"]="0.95,0.99,0.995",["tail_min_observations"]="30",["frontier_enabled"]="1",["frontier_points"]="9",["frontier_risks"]="volatility",["frontier_confidence"]="0.95",["frontier_multi_starts"]="1",["frontier_iterations"]="4",["frontier_horizon_months"]="12",["tail_bootstrap_resamples"]="0",["risk_budget_horizon_months"]="12",["max_asset_loss_cvar95"]="",["max_asset_loss_cvar995"]="",["max_surplus_loss_cvar95"]="",["max_surplus_loss_cvar995"]="",["max_asset_drawdown_cvar95"]="",["max_surplus_drawdown_cvar95"]=""};
 public static bool Leverage(Settings c)=>c.Integer("enable_leverage",0)==1;
 /// <summary>
 /// Unless enable_leverage is 1, the ceiling is 1 whatever max_funded_leverage says.
 /// </summary>
 public static double MaximumLeverage(Settings c)=>Leverage(c)?c.Number("max_funded_leverage",1):1;
 /// <summary>
 /// A blank list starts from 12 and the horizon; the horizon, 12, the budget horizon and the
 /// frontier horizon are always added, then cast to int before deduplicating and sorting. With
 /// horizon 24 and defaults, 12,24,24,12,12,12 becomes [12,24].
 /// </summary>
 public static int[] RiskMonths(Settings c)=>(c.Text("risk_horizons_months","")==""?new[]{12.0,c.Horizon}:c.List("risk_horizons_months")).Append(c.Horizon).Append(12).Append(c.Integer("risk_budget_horizon_months",12)).Append(c.Integer("frontier_horizon_months",12)).Select(x=>(int)x).Distinct().Order().ToArray();
 /// <summary>
 /// Adds lifecycle end months only when LifecycleOptions.Active is true, then deduplicates and
 /// sorts again.
 /// </summary>
 public static int[] RiskMonths(StudyInput input)=>RiskMonths(input.Settings).Concat(LifecycleOptions.Active(input)?LifecycleOptions.EndMonths(input):[]).Distinct().Order().ToArray();
 /// <summary>
 /// Configured levels plus .95, .995, frontier_confidence and cvar_confidence, distinct and
 /// ascending; with defaults and cvar_confidence .95 this gives [.95,.99,.995].
 /// </summary>
 public static double[] Levels(Settings c)=>c.Text("risk_confidence_levels","0.95,0.99,0.995").Split(',').Select(x=>double.Parse(x.Trim(),CultureInfo.InvariantCulture)).Concat([.95,.995,c.Number("frontier_confidence",.95),c.Number("cvar_confidence")]).Distinct().Order().ToArray();
 /// <summary>
 /// Only these six objective modes need risk; the default surplus_cvar gives false.
 /// </summary>
 public static bool NeedsObjectiveRisk(Settings c)=>c.Text("objective_mode","surplus_cvar") is "asset_cvar" or "terminal_surplus_cvar" or "asset_variance" or "surplus_variance" or "asset_max_drawdown_cvar" or "surplus_max_drawdown_cvar";
 /// <summary>
 /// Also true when any risk budget rule key holds a value.
 /// </summary>
 public static bool NeedsRiskCapture(Settings c)=>NeedsObjectiveRisk(c)||RiskBudgets.Rules.Any(r=>c.Optional(r.Key)!=null);
 /// <summary>
 /// Each check throws at once, so only the first broken rule is reported.
 /// </summary>
 public static void Validate(Settings c,StudyInput? input=null){void Require(bool condition,string message){if(!condition)throw new InputException(message);}
  Require(c.Integer("enable_leverage",0) is 0 or 1,"enable_leverage must be 0 or 1.");
  Require(c.Number("max_funded_leverage",1) is >=1 and <=5,"max_funded_leverage must be in 1..5 (positive funded holdings / NAV).");
  // Maintenance must lie between max_funded_leverage and 10, so max 3 with maintenance 2 fails.
  Require(c.Number("maintenance_funded_leverage",2) >= c.Number("max_funded_leverage",1) && c.Number("maintenance_funded_leverage",2) <= 10,"maintenance_funded_leverage must be at least max_funded_leverage and at most 10.");
  Require(c.Number("borrowing_spread_annual",.015) is >=0 and <=1,"borrowing_spread_annual must be in [0,1].");
  foreach(var key in new[]{"max_margin_call_probability","max_financing_default_probability"}){var v=c.Optional(key);Require(v is null||v is>=0 and <=1,key+" must be blank or in [0,1].");}
  Require(c.Integer("tail_min_observations",30) is >=1 and <=1000,"tail_min_observations must be in 1..1000.");
  // Zero turns bootstrap off; otherwise 100..1000 is required, so 50 is rejected.
  Require(c.Integer("tail_bootstrap_resamples",0) is 0 or >=100 and <=1000,"tail_bootstrap_resamples must be 0 or 100..1000.");
  Require(c.Integer("risk_budget_horizon_months",12)>=1&&c.Integer("risk_budget_horizon_months",12)<=c.Horizon,"risk_budget_horizon_months must lie within the allocation horizon.");
  foreach(var rule in RiskBudgets.Rules){var v=c.Optional(rule.Key);Require(v is null||v>=0,rule.Key+" must be blank or nonnegative.");}
  Require(c.Integer("frontier_enabled",1) is 0 or 1 && c.Integer("frontier_points",9) is >=3 and <=15 && c.Integer("frontier_iterations",4) is >=1 and <=500,"Invalid frontier controls.");
  Require(c.Integer("frontier_horizon_months",12)>=1&&c.Integer("frontier_horizon_months",12)<=c.Horizon,"frontier_horizon_months must lie within the allocation horizon.");
  Require(c.Integer("frontier_multi_starts",1) is >=1 and <=8,"frontier_multi_starts must be in 1..8.");
  var frontierRisks=c.Text("frontier_risks","volatility").Split(',').Select(x=>x.Trim()).ToArray();
  // One to four distinct names from the four allowed; a blank setting splits into one empty entry,
  // which fails the name check.
  Require(frontierRisks.Length is > 0 and <= 4 && frontierRisks.Distinct().Count()==frontierRisks.Length && frontierRisks.All(x=>x is "volatility" or "cvar" or "drawdown_cvar" or "peak_deficit"),"frontier_risks: choose distinct volatility,cvar,drawdown_cvar,peak_deficit.");
  Require(c.Number("frontier_confidence",.95) is >=.5 and <=.9999,"frontier_confidence must be in [.5,.9999].");
  // Stops at the first entry that is not a finite decimal in [.5,.9999].
  var cfg=c.Text("risk_confidence_levels","0.95,0.99,0.995").Split(',');var levels=new List<double>();foreach(var x in cfg){Require(double.TryParse(x.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)&&v>=.5&&v<=.9999,"risk_confidence_levels: use decimal confidence levels in [.5,.9999].");levels.Add(v);}
  Require(levels.Count<=8&&levels.Distinct().Count()==levels.Count,"Use at most eight distinct risk confidence levels.");
  // Checked only when the list is non-blank; each month must be whole and between 1 and the
  // horizon.
  if(c.Text("risk_horizons_months","")!=""){var months=c.List("risk_horizons_months");Require(months.Length<=12&&months.Distinct().Count()==months.Length&&months.All(m=>m>=1&&m<=c.Horizon&&m==Math.Truncate(m)),"risk_horizons_months: at most 12 distinct whole months within the allocation horizon.");}
  // The cash and transaction cost checks run only when an input is passed and leverage is on.
  if(input is not null&&Leverage(c)){Require(input.Assets.Count(a=>a.Kind=="cash")==1,"Leverage requires exactly one cash/borrowing asset.");Require(c.Number("transaction_cost",0)<=.05,"Leveraged studies support transaction_cost at most .05 per unit of total turnover.");}
 }
}
