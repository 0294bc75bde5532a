/*
 * Builds the run report from a solved model and the solver's variable values. Create reads
 * holding, buy, sell and cash variables through the index maps on the built model. It fills
 * portfolio totals and per-holding rows, then checks each report definition against its bounds and
 * rolls cash forward month by month. Exposures, stress, risk and funding figures follow, and
 * sector and planning figures are filled last by separate helpers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace MimeNo.Optimiser;

public static class Reporting
{
 /// <summary>
 /// Returns the worst breach of variable bounds, integrality (where Integer is nonzero) and row
 /// bounds, floored at 0. A wrong-length or non-finite vector gives infinity. Example: integer x =
 /// 10.4 with upper bound 10 gives 0.4.
 /// </summary>
 public static double MaximumResidual(LinearModel m,double[] x){if(x.Length!=m.Variables.Count||x.Any(v=>!double.IsFinite(v)))return double.PositiveInfinity;double r=0;for(int i=0;i<x.Length;i++){var v=m.Variables[i];r=Math.Max(r,Math.Max(v.Lower-x[i],x[i]-v.Upper));if(v.Integer!=0)r=Math.Max(r,Math.Abs(x[i]-Math.Round(x[i])));}
 foreach(var row in m.Rows){double a=row.Activity(x);r=Math.Max(r,Math.Max(row.Lower-a,a-row.Upper));}
 return Math.Max(0,r);
 }
 /// <summary>
 /// Averages losses over the worst 1 − CvarAlpha of probability, taking scenarios from the largest
 /// loss down and part of the last. Example: alpha 0.95 leaves 0.05; losses 10 at 0.03 and 6 at
 /// 0.04 give (0.3 + 0.12) / 0.05 = 8.4. Create multiplies back by Scale.
 /// </summary>
 public static double Cvar(BuiltModel b,double[] x){var p=b.Input;var sorted=b.Input.Scenarios.Select(s=>(loss:b.Assets.Select((a,i)=>a.ScenarioLossPerUnit[s.Id]/p.Scale*x[b.Holdings[i]]).Sum(),w:s.Probability)).OrderByDescending(s=>s.loss);double total=1-p.N("CvarAlpha"),rem=total,sum=0;foreach(var s in sorted){double take=Math.Min(rem,s.w);sum+=take*s.loss;rem-=take;if(rem<=1e-14)break;}return sum/total;}
 /// <summary>
 /// Returns 0 rather than dividing by zero, so weighted figures are 0 for an empty portfolio.
 /// </summary>
 private static double Share(double part,double whole)=>whole==0?0:part/whole;
 public static RunResult Create(BuiltModel b,SolverOutcome outcome)
 {
  var p=b.Input;var x=outcome.Values;
  var result=new RunResult{Status=outcome.Status,Objective=p.S("Objective"),Solver=outcome.Solver,SolverVersion=outcome.SolverVersion,
   ProvenOptimal=outcome.ProvenOptimal,MipGap=outcome.MipGap,SourceHash=p.SourceHash,BaseCurrency=p.BaseCurrency,
   AsOfDate=p.AsOf,MaxHardResidual=MaximumResidual(b.Model,x),SettlementCash=x[b.Cash0]*p.Scale};
  double totalMarket=b.Assets.Select((a,i)=>x[b.Holdings[i]]*a.MarketPerUnit).Sum(),totalBook=b.Assets.Select((a,i)=>x[b.Holdings[i]]*a.BookPerUnit).Sum();
  result.MarketValue=totalMarket;result.BookValue=totalBook;
  result.WeightedSpreadBp=totalMarket<=0?0:b.Assets.Select((a,i)=>x[b.Holdings[i]]*a.MarketPerUnit*a.Bond.N("OAS_SPREAD_BP")).Sum()/totalMarket;
  foreach(var asset in b.Assets.Select((a,i)=>(a,i))){var a=asset.a;int i=asset.i;double nominal=a.Bond.N("EXISTING_NOMINAL"),newNominal=x[b.Holdings[i]]*a.UnitNominal,market=x[b.Holdings[i]]*a.MarketPerUnit,book=x[b.Holdings[i]]*a.BookPerUnit;
   // Turnover values buys plus sells at market, so 5 bp half spread on 1,000,000 turnover costs
   // 500.
   double turn=(x[b.Buys[i]]+x[b.Sells[i]])*a.MarketPerUnit,cost=turn*a.Bond.N("HALF_SPREAD_BP")/10000,fee=market*a.Bond.N("MGMT_FEE_BP")/10000,capital=x[b.Holdings[i]]*Analytics.CapitalCostPerUnit(p,a);
   result.Holdings.Add(new HoldingResult(a.Bond.Id,a.Bond.T("ID_ISIN"),a.Bond.T("SECURITY_NAME"),a.Bond.T("CNTRY_OF_RISK"),a.Bond.T("ISSUER_ID"),a.Bond.T("RTG_SP"),a.Bond.T("CRNCY"),nominal,newNominal,newNominal-nominal,market,book,Share(market,totalMarket),a.Bond.N("BOOK_YIELD"),a.Bond.N("DUR_ADJ_MID"),cost,fee,capital,a.HaircutFlows==null?"":a.Bond.T("CREDIT_COST_TABLE")));
   result.AnnualManagementFee+=fee;result.CapitalCost+=capital;result.WeightedBookYield+=Share(book,totalBook)*a.Bond.N("BOOK_YIELD");result.WeightedMarketYield+=Share(market,totalMarket)*a.Bond.N("YLD_YTW");
   result.WeightedDuration+=Share(market,totalMarket)*a.Bond.N("DUR_ADJ_MID");result.AnnualBookIncome+=book*a.Bond.N("BOOK_YIELD");result.ExpectedReturn+=Share(market,totalMarket)*a.Bond.N("EXPECTED_RETURN_1Y");result.Turnover+=turn;result.TransactionCost+=cost;}
  // Positions worth 0.01 or less are not counted.
  result.HoldingCount=result.Holdings.Count(h=>h.MarketValue>.01);
  foreach(var definition in b.Reports)
  {
   var r=definition.Rule;var value=definition.Actual(x);
   // A missing bound becomes ±1e30, so that side cannot be breached. A null value counts as no
   // violation.
   double violation=value is null?0:Math.Max(0,Math.Max((r.Lower??-1e30)-value.Value,value.Value-(r.Upper??1e30)));
   // Five times the scaled feasibility tolerance is the default. Ratio rules divide it by their
   // basis total, count rules use 1e-6, and liquidity rules divide by the matched asset's Fx
   // (default 1).
   double tolerance=p.N("FeasibilityTolerance")*p.Scale*5;
   if(definition.Tolerance is not null)tolerance=definition.Tolerance(x);
   else if(r.Type=="CONCENTRATION")
    tolerance/=b.Assets.Select((a,i)=>a.Basis(r.Basis)*x[b.Holdings[i]]).Sum();
   else if(r.Type=="AVERAGE")
   {
    var filter=BondFilter.Parse(r.Filter,p);
    double denominator=b.Assets.Select((a,i)=>filter(a.Bond)&&(r.GroupBy==""||string.Equals(a.Bond.T(r.GroupBy),definition.Group,StringComparison.OrdinalIgnoreCase))?a.Basis(r.Basis)*x[b.Holdings[i]]:0).Sum();
    // A non-positive filtered basis makes the tolerance 0.
    tolerance=denominator<=0?0:tolerance/denominator;
   }
   else if(r.Type=="HOLDINGS_COUNT"||r.Type=="TRADE_COUNT")tolerance=1e-6;
   else if(r.Type=="LIQUIDITY")tolerance=p.N("FeasibilityTolerance")*p.Scale*5/Math.Max(1e-12,b.Assets.FirstOrDefault(a=>a.Bond.T("ID_ISIN").Equals(definition.Group,StringComparison.OrdinalIgnoreCase))?.Fx??1);
   // Beyond tolerance, SOFT rules are soft breaches and all others fail.
   string status=value is null?"NO HOLDINGS":violation<=tolerance?"SATISFIED":r.HardSoft=="SOFT"?"SOFT BREACH":"FAILED";
   result.Constraints.Add(new ConstraintResult(r.Id,definition.Group,r.Type,r.Metric,definition.Units,value,r.Lower,r.Upper,violation<=tolerance?0:violation,r.HardSoft,status,"",null,""));
  }
  // Months run first to last calendar day from the as-of month, and the first opening balance is
  // settlement cash.
  double cash=result.SettlementCash;var start=new DateTime(p.AsOf.Year,p.AsOf.Month,1);
  for(int m=1;m<=p.Months;m++)
  {
   var month0=start.AddMonths(m-1);var month1=start.AddMonths(m).AddDays(-1);
   var nodes=b.CashNodes.Where(n=>n.Date>=month0 && n.Date<=month1).ToList();
   double opening=cash,growth=0,coupons=0,principal=0,liability=0;
   // Growth applies to running cash before the node's solved cash replaces it, so nodes chain in
   // list order.
   foreach(var node in nodes){growth+=cash*(node.Growth-1);coupons+=node.Coupon.Select((c,i)=>c*x[b.Holdings[i]]*p.Scale).Sum();principal+=node.Principal.Select((c,i)=>c*x[b.Holdings[i]]*p.Scale).Sum();liability+=node.Liability*p.Scale;cash=x[node.Variable]*p.Scale;}
   result.Cashflows.Add(new CashResult(month1,opening,growth,coupons,principal,liability,cash,0,0,0));
  }
  foreach(string dimension in new[]{"CNTRY_OF_RISK","RTG_SP","CRNCY","INDUSTRY_SECTOR","ISSUER_ID","PARENT_ID","LIQUIDITY_BUCKET"})
   foreach(var g in b.Assets.Select((a,i)=>(a,i)).GroupBy(z=>z.a.Bond.T(dimension)))
   {
    double value=g.Sum(z=>x[b.Holdings[z.i]]*z.a.MarketPerUnit);
    result.Exposures.Add(new ExposureResult(dimension,g.Key,value,Share(value,totalMarket)));
   }
  foreach(var s in p.Scenarios){double loss=b.Assets.Select((a,i)=>a.ScenarioLossPerUnit[s.Id]*x[b.Holdings[i]]).Sum();result.Stress.Add(new StressResult(s.Id,s.Probability,loss,Share(loss,totalMarket)));}
  double units=0,variance=0;
  foreach(var c in b.RiskComponents)
  {
   // Exposure is scaled coefficients times holdings as a share of market value. Volatility and
   // tracking error are root sums of squared exposures and of squared gaps to benchmark.
   double exposure=Share(c.Coefficients.Select((a,i)=>a*x[b.Holdings[i]]).Sum()*p.Scale,totalMarket);
   units+=exposure*exposure;variance+=Math.Pow(exposure-c.BenchmarkExposure,2);
  }
  result.ModelVolatility=Math.Sqrt(units);result.TrackingError=Math.Sqrt(variance);result.Cvar=Cvar(b,x)*p.Scale;
  foreach(var f in p.RiskFactors)
  {
   double exposure=b.Assets.Select((a,i)=>Share(a.MarketPerUnit*x[b.Holdings[i]],totalMarket)*Analytics.FactorBeta(f,a.Bond)).Sum();
   double benchmark=b.Assets.Sum(a=>a.Bond.N("BENCHMARK_WEIGHT")*Analytics.FactorBeta(f,a.Bond));
   result.Risk.Add(new RiskResult(f.Id,exposure,benchmark,f.AnnualVolatility));
  }
  // With no funding variable (index below 0), the input FundingCash is reported. Non-base opening
  // cash is then added at FX.
  result.InitialFunding = b.FundingVariable >= 0 ? x[b.FundingVariable]*p.Scale : p.N("FundingCash");
  result.InitialFunding += p.CashAccounts.Where(a=>a.Currency!=p.BaseCurrency).Sum(a=>a.OpeningCash*p.FxFor(a.Currency));
  SectorRisk.Fill(b,x,result);
  // Without planning, terminal cash is the last closing cash, or settlement cash if there are no
  // months.
  if(p.PlanningEnabled)PlanningReporting.Fill(b,x,result);else result.TerminalCash=result.Cashflows.LastOrDefault()?.ClosingCash??result.SettlementCash;
  return result;
 }
}
