/*
 * Finds, for each pool and each scenario, the required asset amount by driving a solver over a
 * shared projection kernel, then assembles a result package with reporting-currency totals,
 * liquidity, lapse, analysis-of-change and compliance outputs. CalculateCore validates the input,
 * builds a curve provider and a SharedProjectionKernel, and solves pool by pool; the reports that
 * read converged results are built only when every pool converged. The optional interest-shock
 * sensitivity revalues assets on shocked curves at the kernel's calibrated spreads and calls
 * CalculateCore again on the altered input. Validate throws ArgumentException at the first broken
 * rule and sorts every cashflow list in place by date text, so callers see their input reordered.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
public sealed class BermudaSbaEngine {
 /// <summary>
 /// The kernel from the unshocked run is passed out so the sensitivity can reuse its calibrated
 /// spreads. Sensitivities run only when the setting is on and write only their own field of the
 /// package.
 /// </summary>
 public BermudaSbaResultPackage Calculate(SbaInput input, IProgress<SbaProgress>? progress=null, CancellationToken cancellationToken=default){var result=CalculateCore(input,cancellationToken,progress,out var kernel);
  if(input.Settings.RunBscrShockSensitivity)result.BscrShockSensitivities=BscrShockSensitivity(input,result,kernel,cancellationToken,progress);
  return result;}
 /// <summary>
 /// Validate runs first, so everything below may assume unique pools, an SBA_Base scenario, both
 /// liquidity scenarios present and date-sorted cashflows. Cancellation is checked on entry, per
 /// pool, per scenario and once more before returning.
 /// </summary>
 static BermudaSbaResultPackage CalculateCore(SbaInput input,CancellationToken cancellationToken,IProgress<SbaProgress>?progress,out SharedProjectionKernel kernel){cancellationToken.ThrowIfCancellationRequested();Validate(input);
  // The progress total is pools times scenarios; for example 2 pools and 9 scenarios give 18
  // steps, and this first report at 0 comes before the kernel is built.
  progress?.Report(new SbaProgress("Calibrating selected asset prices",0,input.Pools.Count*input.Scenarios.Count));
  // The curve provider is built before the kernel because the kernel takes it; the kernel's
  // Calibration is copied into the package below, and the same kernel serves every pool and
  // scenario.
  var curves=new BermudaSbaCurveProvider(input);var projection=new SharedProjectionKernel(input,curves,cancellationToken);kernel=projection;var solver=new BermudaSbaAssetRequirementSolver(input.Settings);var reporting=input.Settings.ReportingCurrency;
  // Currency is the single pool's own currency when there is exactly one pool, otherwise the
  // reporting currency; the totals below are converted to the reporting currency either way.
  var result=new BermudaSbaResultPackage{ValuationDate=input.ValuationDate,Currency=input.Pools.Count==1?input.Pools[0].Currency:reporting,ReportingCurrency=reporting,AssetCalibration=projection.Calibration,LiabilityIds=input.Liabilities.Select(l=>l.Id).ToList()};
  // done counts finished solves across all pools and is never reset per pool, so progress climbs
  // steadily to total.
  int done=0;int total=input.Pools.Count*input.Scenarios.Count;
  foreach(var pool in input.Pools){cancellationToken.ThrowIfCancellationRequested();
   // Sums, over every cashflow of every liability in this pool, the positive parts of benefits,
   // expenses and reinsurance out, converted to pool currency at the base-scenario FX rate for the
   // flow's time in years, clamped at zero. Premiums and reinsurance in are left out and negative
   // amounts count as zero. Example: benefits 100, expenses -5 and reinsurance out 20 at a rate of
   // 1.1 add (100+0+20)×1.1 = 132.
   double outgo=input.Liabilities.Where(l=>l.Pool==pool.Id).SelectMany(l=>l.Cashflows.Select(cf=>(Liability:l,Flow:cf))).Sum(x=>(Math.Max(0,x.Flow.Benefits)+Math.Max(0,x.Flow.Expenses)+Math.Max(0,x.Flow.ReinsuranceOut))*projection.FxRate(x.Liability.Currency,pool.Currency,"SBA_Base",Math.Max(0,SharedProjectionKernel.Years(input.ValuationDate,x.Flow.Date))));
   // Each hedge in the pool adds its absolute settlement, fee, counterparty default loss and any
   // collateral and initial-margin balances, with null balances as zero, converted on the FX path
   // of the hedge's own scenario, or of SBA_Base for the wildcard "*". Hedge events of all
   // scenarios are summed together into one figure.
   double hedges=input.Hedges.Where(h=>h.Pool==pool.Id).Sum(h=>(Math.Abs(h.Settlement)+h.Fee+h.CounterpartyDefaultLoss+(h.CollateralBalance??0)+(h.InitialMarginBalance??0))*projection.FxRate(h.Currency,pool.Currency,h.Scenario=="*"?"SBA_Base":h.Scenario,Math.Max(0,SharedProjectionKernel.Years(input.ValuationDate,h.Date))));
   var poolResult=new SbaPoolResult{Pool=pool.Id,Currency=pool.Currency};
   foreach(var scenario in input.Scenarios){cancellationToken.ThrowIfCancellationRequested();progress?.Report(new SbaProgress("Running "+pool.Id+" / "+scenario,done,total));
    // For each candidate asset amount x the solver calls back into the kernel to project this pool
    // under this scenario, passing its audit flag through; outgo plus hedges is handed over as a
    // single number. The scenario name is stamped on the result after solving.
    var scenarioResult=solver.Solve((x,audit)=>projection.Trial(pool,scenario,x,audit),outgo+hedges,cancellationToken);scenarioResult.Scenario=scenario;poolResult.Scenarios.Add(scenarioResult);done++;
    progress?.Report(new SbaProgress($"{pool.Id} / {scenario}: {scenarioResult.Status}",done,total));}
   // A pool counts as converged only when every scenario status is exactly "Converged"; only then
   // is a binding scenario chosen, as the one with the largest RequiredAssets.
   var converged=poolResult.Scenarios.All(r=>r.Status=="Converged");var binding=converged?poolResult.Scenarios.MaxBy(r=>r.RequiredAssets):null;
   // The base figure is read from SBA_Base even for a failed pool; Single cannot fail because
   // Validate requires SBA_Base and unique scenario IDs. Worst figure and binding scenario stay
   // null when the pool failed.
   poolResult.Status=converged?"Converged":"Failed";poolResult.BaseRequiredAssets=poolResult.Scenarios.Single(r=>r.Scenario=="SBA_Base").RequiredAssets;poolResult.WorstRequiredAssets=binding?.RequiredAssets;poolResult.BindingScenario=binding?.Scenario;result.Pools.Add(poolResult);}
  var ok=result.Pools.All(p=>p.Status=="Converged");result.Status=ok?"Converged":"Failed";
  // Totals exist only when every pool converged, otherwise null. Each pool is converted at the
  // time-zero SBA_Base rate and summed; for example 100 in a pool at rate 1.1 plus 50 at rate 1
  // gives 160.
  result.BaseRequiredAssets=ok?result.Pools.Sum(p=>p.BaseRequiredAssets!.Value*projection.FxRate(p.Currency,reporting,"SBA_Base",0)):null;
  // Sums each pool's own worst scenario, so different pools may bind on different scenarios within
  // one total.
  result.SbaRequiredAssets=ok?result.Pools.Sum(p=>p.WorstRequiredAssets!.Value*projection.FxRate(p.Currency,reporting,"SBA_Base",0)):null;
  // Sorted so the warning list has a stable order from run to run.
  result.CurveWarnings=curves.Warnings.OrderBy(x=>x).ToList();
  // These reports read scenario ledgers and the required-asset totals, which are set only for a
  // fully converged run, so on failure they are skipped and keep the package's defaults.
  if(ok){result.LiquidityProjection=BuildLiquidityProjection(input,result);result.LiquiditySources=BuildLiquiditySources(input,result,projection);result.LapseProfile=BuildLapseProfile(input,result);result.AnalysisOfChange=BuildAnalysisOfChange(input,result);}
  // Compliance checks run even after a failure, since they read the input and whichever reports
  // were built.
  result.ComplianceChecks=BuildComplianceChecks(input,result);
  // A failed calculation decides the text first; otherwise it reads ready only when every
  // compliance check has status "Ready".
  result.FilingReadiness=result.Status!="Converged"?"Calculation failed; filing review unavailable":result.ComplianceChecks.All(x=>x.Status=="Ready")?"Ready for filing review":"Calculation complete; filing evidence incomplete";
  cancellationToken.ThrowIfCancellationRequested();return result;}
 // The instantaneous BSCR definition re-projects the unchanged inputs under static interest shocks
 // and reads the change in the SBA outcome. The shock never replaces the calculation above, and a
 // non-converged shocked run is reported rather than measured.
 static List<SbaShockSensitivityResult> BscrShockSensitivity(SbaInput input,BermudaSbaResultPackage unshocked,SharedProjectionKernel kernel,CancellationToken cancellationToken,IProgress<SbaProgress>?progress){var output=new List<SbaShockSensitivityResult>();var fx=new BermudaSbaFxProvider(input);var reporting=input.Settings.ReportingCurrency;static double ValueIn(IReadOnlyList<SbaAsset>assets,SbaInput basis,BermudaSbaFxProvider fx,string reporting)=>basis.Pools.Sum(pool=>assets.Where(a=>a.Pool==pool.Id).Sum(a=>a.MarketValue*fx.Rate(a.Currency,pool.Currency,"SBA_Base",0))*fx.Rate(pool.Currency,reporting,"SBA_Base",0));var openingAsset=ValueIn(input.Assets,input,fx,reporting);
  // ValueIn converts each asset to its pool currency and then to the reporting currency, both at
  // time-zero SBA_Base rates, and openingAsset applies it to the unshocked market values. The two
  // shock names are fixed and run down first, then up.
  foreach(var shock in new[]{"InterestDown","InterestUp"}){cancellationToken.ThrowIfCancellationRequested();var name=shock=="InterestDown"?"downward":"upward";
   // The row is added before any check, so a skipped or failed shock still appears with its
   // unshocked reference values.
   var row=new SbaShockSensitivityResult{Shock=shock,UnshockedSbaRequiredAssets=unshocked.SbaRequiredAssets,UnshockedOpeningAssetValue=openingAsset};output.Add(row);
   // A shock curve with no nodes is treated as absent.
   var shocked=input.BscrShockCurves.Where(c=>c.Scenario==shock&&c.Nodes.Count>0).ToList();
   // The convergence check comes before the curve check, so a failed unshocked run reports that
   // reason even when shock curves are also missing.
   if(unshocked.Status!="Converged"){row.Status="Not run";row.Message="The SBA run without the shock did not converge, so no change can be measured.";continue;}
   if(shocked.Count==0){row.Status="Not run";row.Message=$"No BMA {name} interest curve is supplied (BMA sheet, curves).";continue;}
   // The rerun then reports its own steps to the same progress sink, restarting from 0.
   try{if(progress!=null)progress.Report(new SbaProgress($"BSCR {name} interest shock: re-running the SBA",0,input.Pools.Count*input.Scenarios.Count));
    // Any base curve whose currency has a shock curve, compared case-insensitively, is dropped and
    // replaced by that shock curve's nodes; other currencies keep their base curves. Example: base
    // USD and EUR with a shocked "usd" gives base EUR plus shocked usd.
    var curves=input.Curves.Where(c=>!shocked.Any(x=>string.Equals(x.Currency,c.Currency,StringComparison.OrdinalIgnoreCase))).Concat(shocked.Select(x=>new SbaCurve{Currency=x.Currency,Nodes=x.Nodes})).ToList();
    // This input carries shocked curves but the original assets, and is used only to value assets
    // on the shocked curves before the full rerun.
    var provisional=input.With(curves,input.Assets);var shockedCurves=new BermudaSbaCurveProvider(provisional);
    // Directed value movement: the shocked market value of each asset under the same calibrated spread.
    var shockedAssets=input.Assets.Select(a=>a.Kind=="Cash"?a:a.WithMarketValue(SharedProjectionKernel.ValueAtSpread(provisional,shockedCurves,a,kernel.CalibratedSpread(a.Id)))).ToList();
    // The rerun repeats validation and every report on the shocked curves and revalued assets; its
    // kernel is discarded. Argument, arithmetic and invalid-operation exceptions mark the row
    // Failed with their message, while OperationCanceledException, which derives from none of
    // these, still propagates.
    var result=CalculateCore(input.With(curves,shockedAssets),cancellationToken,progress,out var _);
    // Both opening values use the same base FX rates, so the change reflects only revaluation; for
    // example 1000 rising to 1040 gives +40.
    row.Status=result.Status;row.OpeningAssetValue=ValueIn(shockedAssets,input,fx,reporting);row.OpeningAssetValueChange=row.OpeningAssetValue-openingAsset;
    row.BaseRequiredAssets=result.BaseRequiredAssets;row.SbaRequiredAssets=result.SbaRequiredAssets;
    // Nullable arithmetic makes the change null when either run has no SBA requirement.
    row.SbaRequiredAssetsChange=result.SbaRequiredAssets-unshocked.SbaRequiredAssets;
    // A pool without a binding scenario, which happens only when that pool failed, shows "—".
    row.BindingScenarios=string.Join(", ",result.Pools.Select(p=>$"{p.Pool}: {p.BindingScenario??"—"}"));
    row.Message=result.Status=="Converged"?"Sensitivity only: the SBA result without the shock is the one reported and linked to the BSCR.":"At least one pool did not converge under the shock; the change is not available.";
   }catch(Exception ex) when (ex is ArgumentException or ArithmeticException or InvalidOperationException){row.Status="Failed";row.Message=ex.Message;}}
  return output;}
 /// <summary>
 /// Public so input can be checked without running a calculation. It stops at the first broken rule
 /// with an ArgumentException and, as a side effect, sorts every asset and liability cashflow list.
 /// </summary>
 public static void Validate(SbaInput input){var asof=SharedProjectionKernel.Parse(input.ValuationDate);var set=input.Settings;
  // Both tolerances and the initial asset cap must be finite and strictly positive, and both
  // iteration limits at least 1.
  if(string.IsNullOrWhiteSpace(set.ReportingCurrency))throw new ArgumentException("ReportingCurrency is required.");if(new[]{set.AbsoluteTolerance,set.RelativeTolerance,set.MaxInitialAssets}.Any(x=>!double.IsFinite(x)||x<=0)||set.MaxIterations<=0||set.MaxBracketIterations<=0)throw new ArgumentException("Invalid solver settings.");
  // Basis-point rates lie in [0, 10000), so a rate of 10000 bp, or 100%, is rejected.
  if(!double.IsFinite(set.AnnualCreditLossBp)||set.AnnualCreditLossBp<0||set.AnnualCreditLossBp>=10_000||!double.IsFinite(set.SaleCostBp)||set.SaleCostBp<0||set.SaleCostBp>=10_000)throw new ArgumentException("Credit/trading rates must be in [0,10000) bp.");
  // Only these exact strings are accepted; the matching is case-sensitive.
  if(set.CreditCostMode is not ("Explicit tables" or "Legacy flat bp")||set.CreditCostMethod!="Cumulative cashflow haircut")throw new ArgumentException("CreditCostMode/Method is not supported.");
  if(set.Reinvestment is not("Cash only"or "BRATEDOR glidepath")||set.SaleOrder!="Shortest maturity first")throw new ArgumentException("Reinvestment must be Cash only or BRATEDOR glidepath; sale order must be Shortest maturity first.");
  // The rebalance frequency lies in 1 to 1200 months and the tolerance in [0, 10000) bp.
  if(set.RebalanceFrequencyMonths<=0||set.RebalanceFrequencyMonths>1200||!double.IsFinite(set.RebalanceToleranceBp)||set.RebalanceToleranceBp<0||set.RebalanceToleranceBp>=10_000||set.BratedorInterpolation!="Linear")throw new ArgumentException("Invalid BRATEDOR rebalance frequency, tolerance or interpolation method.");
  // These rules are what make the later Single lookups by scenario name succeed.
  if(!input.Scenarios.Contains("SBA_Base")||input.Scenarios.Any(string.IsNullOrWhiteSpace)||input.Scenarios.Distinct().Count()!=input.Scenarios.Count)throw new ArgumentException("Scenario IDs must be unique and include SBA_Base.");
  // BuildLiquidityProjection looks both scenarios up with Single, which relies on this check.
  if(!input.Scenarios.Contains(set.LiquidityFastScenario)||!input.Scenarios.Contains(set.LiquiditySlowScenario))throw new ArgumentException("Liquidity fast/slow scenario mappings must identify enabled SBA scenarios.");
  // Pool uniqueness is what lets ToDictionary on the next line succeed.
  if(input.Pools.Count==0||input.Pools.Select(p=>p.Id).Distinct().Count()!=input.Pools.Count||input.Pools.Any(p=>string.IsNullOrWhiteSpace(p.Id)||string.IsNullOrWhiteSpace(p.Currency)))throw new ArgumentException("Nonempty unique pools with currencies are required.");
  var pools=input.Pools.ToDictionary(p=>p.Id);void CheckPool(string id){if(!pools.ContainsKey(id))throw new ArgumentException("Invalid pool: "+id);}
  // Shared by assets and liabilities: a list must be nonempty and each (scenario, date) pair may
  // occur only once.
  void Flows(List<SbaCashflow> flows,bool asset){if(flows.Count==0||flows.Select(cf=>(cf.Scenario,cf.Date)).Distinct().Count()!=flows.Count)throw new ArgumentException("Missing or duplicate scenario/date cashflows.");
   // Dates are compared as parsed values here, but the sort at the end orders the date text
   // ordinally.
   foreach(var cf in flows){if(SharedProjectionKernel.Parse(cf.Date)<asof)throw new ArgumentException("Cashflow precedes valuation date.");
    // Only finiteness is checked here; signs are not restricted.
    var values=asset?new[]{cf.Amount,cf.Interest,cf.Principal,cf.Prepayment,cf.CallRedemption,cf.Recovery,cf.Fees}:new[]{cf.Benefits,cf.Premiums,cf.Expenses,cf.ReinsuranceIn,cf.ReinsuranceOut};if(values.Any(v=>!double.IsFinite(v)))throw new ArgumentException("Invalid cashflow amount.");
    // An asset cashflow must name "*" or an enabled scenario.
    if(asset&&cf.Scenario!="*"&&!input.Scenarios.Contains(cf.Scenario))throw new ArgumentException("Unknown asset cashflow scenario.");}
   // At least one positive Amount is required, for example a single coupon of 5 suffices.
   if(asset){if(!flows.Any(cf=>cf.Amount>0))throw new ArgumentException("Asset has no positive cashflows.");}flows.Sort((a,b)=>string.CompareOrdinal(a.Date,b.Date));}
  // IDs must be unique among assets and, separately, among liabilities; an asset and a liability
  // may share one.
  if(input.Assets.Select(a=>a.Id).Distinct().Count()!=input.Assets.Count||input.Liabilities.Select(a=>a.Id).Distinct().Count()!=input.Liabilities.Count)throw new ArgumentException("Duplicate asset/liability ID.");
  foreach(var asset in input.Assets){CheckPool(asset.Pool);if(asset.Kind is not("Cash"or"Bond"or"Loan"or"Structured")||!double.IsFinite(asset.MarketValue)||asset.MarketValue<=0)throw new ArgumentException("Unsupported asset or market value.");
   // Each non-cash asset needs, for every scenario, either a path with that scenario's name or a
   // wildcard path.
   if(asset.Kind!="Cash"){Flows(asset.Cashflows,true);foreach(var scenario in input.Scenarios)if(!asset.Cashflows.Any(cf=>cf.Scenario==scenario)&&!asset.Cashflows.Any(cf=>cf.Scenario is "*" or ""))throw new ArgumentException($"Asset {asset.Id} has no wildcard or {scenario} cashflow path.");}
   else if(asset.Cashflows.Count!=0)throw new ArgumentException("Cash cannot also contain receipts.");
   // Under the glidepath every asset needs a bucket, cash must use "Cash" and nothing else may.
   if(set.Reinvestment=="BRATEDOR glidepath"&&(string.IsNullOrWhiteSpace(asset.AllocationBucket)||(asset.Kind=="Cash"&&asset.AllocationBucket!="Cash")||(asset.Kind!="Cash"&&asset.AllocationBucket=="Cash")))throw new ArgumentException("Each BRATEDOR asset needs a compatible nonblank allocation bucket; cash uses Cash.");
   // An exemption is recognized only with a supported reason. See SbaCreditCostExemption.
   if(!SbaCreditCostExemption.Applies(asset)){if(asset.CreditRating<1||asset.CreditRating>8||string.IsNullOrWhiteSpace(asset.CreditCostTable))throw new ArgumentException(asset.CreditCostExempt?$"Asset {asset.Id} is marked exempt from default and downgrade costs without a supported reason ({SbaCreditCostExemption.Check(asset).Detail}). Enter SBA_DD_ExemptReason (Government bond, or BMA approved with SBA_DD_ApprovalReference), or map a default-and-downgrade table and a rating 1-8.":"Asset "+asset.Id+" needs a rating 1-8 and an explicit default-and-downgrade table.");
    // Added default and downgrade costs lie in [0, 100) percent, while phase-in may reach 100.
    if(!double.IsFinite(asset.AdditionalDefaultCostPct)||asset.AdditionalDefaultCostPct<0||asset.AdditionalDefaultCostPct>=100||!double.IsFinite(asset.AdditionalDowngradeCostPct)||asset.AdditionalDowngradeCostPct<0||asset.AdditionalDowngradeCostPct>=100||!double.IsFinite(asset.DowngradePhaseInPct)||asset.DowngradePhaseInPct<0||asset.DowngradePhaseInPct>100)throw new ArgumentException("Asset "+asset.Id+" has invalid credit-cost additions or phase-in.");}}
  foreach(var liability in input.Liabilities){CheckPool(liability.Pool);Flows(liability.Cashflows,false);}
  // Every pool must hold at least one asset and one liability.
  foreach(var pool in input.Pools){if(!input.Assets.Any(a=>a.Pool==pool.Id)||!input.Liabilities.Any(l=>l.Pool==pool.Id))throw new ArgumentException("Each pool needs selected assets and liabilities.");}
  // The table rules below apply only in "Explicit tables" mode.
  if(set.CreditCostMode=="Explicit tables"){
   // Every asset without a supported exemption needs explicit tables.
   var creditAssets=input.Assets.Where(a=>!SbaCreditCostExemption.Applies(a)).ToArray();if(creditAssets.Length>0&&input.CreditCostRates.Count==0)throw new ArgumentException("Explicit default-and-downgrade tables are required.");
   // Only enabled rows are checked: rating 1 to 8, tenor year 1 to 20, annual cost in [0, 100)
   // percent.
   foreach(var row in input.CreditCostRates.Where(x=>x.Enabled)){if(string.IsNullOrWhiteSpace(row.TableId)||row.Component is not("Default"or"Downgrade")||row.Rating<1||row.Rating>8||row.TenorYear<1||row.TenorYear>20||!double.IsFinite(row.AnnualCostPct)||row.AnnualCostPct<0||row.AnnualCostPct>=100)throw new ArgumentException("Invalid default-and-downgrade table row.");}
   // Each table, component, rating and year key may appear once among enabled rows.
   var keys=input.CreditCostRates.Where(x=>x.Enabled).Select(x=>(x.TableId,x.Component,x.Rating,x.TenorYear)).ToArray();if(keys.Distinct().Count()!=keys.Length)throw new ArgumentException("Duplicate default-and-downgrade table key.");
   // Each table an asset uses must cover every component, rating 1-8 and year 1-20.
   var applicableTables=creditAssets.SelectMany(a=>new[]{a.CreditCostTable,a.CreditCostFloorTable}).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
   // Each main or floor table used by a non-exempt asset needs 2 components × 8 ratings × 20 years
   // = 320 enabled rows; for example a missing Downgrade / rating 3 / year 7 row fails with that
   // position.
   foreach(var table in applicableTables)foreach(var component in new[]{"Default","Downgrade"})foreach(var rating in Enumerable.Range(1,8))foreach(var tenor in Enumerable.Range(1,20))if(!keys.Contains((table,component,rating,tenor)))throw new ArgumentException($"Default-and-downgrade table {table} is incomplete at {component} / rating {rating} / year {tenor}.");
  }
  // Glidepath rows must be unique by pool, year and bucket.
  if(set.Reinvestment=="BRATEDOR glidepath"){if(input.AllocationTargets.Count==0||input.AllocationTargets.Select(x=>(x.Pool,x.Year,x.Bucket)).Distinct().Count()!=input.AllocationTargets.Count)throw new ArgumentException("BRATEDOR glidepath rows must be nonempty and unique by pool/year/bucket.");
   // Years are finite and non-negative and weights lie in 0 to 1 inclusive.
   foreach(var target in input.AllocationTargets){if(!pools.ContainsKey(target.Pool)||!double.IsFinite(target.Year)||target.Year<0||string.IsNullOrWhiteSpace(target.Bucket)||!double.IsFinite(target.Weight)||target.Weight<0||target.Weight>1)throw new ArgumentException("Invalid BRATEDOR glidepath target.");
    // Each non-cash target bucket must be held by some non-cash asset of the same pool.
    if(target.Bucket!="Cash"&&!input.Assets.Any(a=>a.Pool==target.Pool&&a.Kind!="Cash"&&a.AllocationBucket==target.Bucket))throw new ArgumentException($"BRATEDOR target bucket has no selected investable asset: {target.Pool} / {target.Bucket}.");}
   // Years group by exact double value; a pool passes only if some group's year lies within 1e-12
   // of zero.
   foreach(var pool in input.Pools){var years=input.AllocationTargets.Where(x=>x.Pool==pool.Id).GroupBy(x=>x.Year).ToArray();if(years.Length==0||years.All(x=>Math.Abs(x.Key)>1e-12))throw new ArgumentException("Each BRATEDOR pool needs a year 0 target.");
    // Weights for each pool and year must total 1 within 1e-8, for example 0.6 and 0.4.
    if(years.Any(x=>Math.Abs(x.Sum(y=>y.Weight)-1)>1e-8))throw new ArgumentException("BRATEDOR target weights must sum to 100% for each pool/year.");}}
  // Derivative settlements may be positive or negative; fees, counterparty losses and
  // collateral and initial-margin balances may not be negative.
  if(input.Hedges.Select(h=>(h.Id,h.Pool,h.Scenario,h.Date)).Distinct().Count()!=input.Hedges.Count)throw new ArgumentException("Duplicate derivative event.");foreach(var h in input.Hedges){CheckPool(h.Pool);if(SharedProjectionKernel.Parse(h.Date)>=asof&&(h.Scenario=="*"||input.Scenarios.Contains(h.Scenario))&&!new[]{h.Settlement,h.Fee,h.CounterpartyDefaultLoss}.Any(x=>!double.IsFinite(x))&&h.Fee>=0&&h.CounterpartyDefaultLoss>=0&&(h.CollateralBalance is null||(double.IsFinite(h.CollateralBalance.Value)&&h.CollateralBalance.Value>=0))&&(h.InitialMarginBalance is null||(double.IsFinite(h.InitialMarginBalance.Value)&&h.InitialMarginBalance.Value>=0)))continue;throw new ArgumentException("Invalid derivative event.");}
  // Events dated before valuation, of unknown scenarios, with non-finite amounts or with negative
  // fees, losses or balances were rejected just above. Within each pool and ID, a "*" event may
  // not sit beside any other scenario value.
  foreach(var ccy in input.Hedges.GroupBy(h=>(h.Pool,h.Id))){if(ccy.Any(h=>h.Scenario=="*")&&ccy.Select(h=>h.Scenario).Distinct().Count()>1)throw new ArgumentException("Wildcard derivative track overlaps a scenario-specific track.");}
  // Each collateral track must release its closing balance to zero explicitly. Checked per
  // scenario over the track the scenario actually applies.
  foreach(var pool in input.Pools)foreach(var scenario in input.Scenarios)foreach(var track in input.Hedges.Where(h=>h.Pool==pool.Id&&(h.Scenario=="*"||h.Scenario==scenario)&&(h.CollateralBalance.HasValue||h.InitialMarginBalance.HasValue)).GroupBy(h=>h.Id)){var last=track.OrderBy(h=>h.Date).Last();if((last.CollateralBalance??0)!=0||(last.InitialMarginBalance??0)!=0)throw new ArgumentException("Explicit terminal collateral and initial-margin release to zero is required.");}
  // Enabled haircut buckets are unique and every percentage lies in 0 to 100 inclusive.
  if(input.LiquidityHaircuts.Where(x=>x.Enabled).Select(x=>x.Bucket).Distinct().Count()!=input.LiquidityHaircuts.Count(x=>x.Enabled)||input.LiquidityHaircuts.Any(x=>x.Enabled&&(string.IsNullOrWhiteSpace(x.Bucket)||new[]{x.OneWeekPct,x.ThreeMonthPct,x.OneYearPct}.Any(v=>!double.IsFinite(v)||v<0||v>100))))throw new ArgumentException("Invalid or duplicate liquidity haircut rows.");
  var lapseRows=input.LapseProfile.Where(x=>x.Enabled).ToArray();
  // Each weight lies in 0 to 1; when any row is enabled the weights must total 1 within 1e-8, and
  // no enabled rows passes.
  if(lapseRows.Any(x=>!double.IsFinite(x.SbaBelWeight)||x.SbaBelWeight<0||x.SbaBelWeight>1)||(lapseRows.Length>0&&Math.Abs(lapseRows.Sum(x=>x.SbaBelWeight)-1)>1e-8))throw new ArgumentException("Enabled Lapse Profile SBA BEL weights must sum to 100%.");
  if(input.AnalysisOfChange.Where(x=>x.Enabled).Select(x=>(x.Pool,x.Step)).Distinct().Count()!=input.AnalysisOfChange.Count(x=>x.Enabled))throw new ArgumentException("Duplicate Analysis of Change pool/step.");
  // Areas are unique case-insensitively, matching the case-insensitive dictionary built in
  // BuildComplianceChecks, whose ToDictionary would otherwise throw.
  if(input.GovernanceEvidence.Any(x=>string.IsNullOrWhiteSpace(x.EvidenceId)||string.IsNullOrWhiteSpace(x.Area))||input.GovernanceEvidence.Select(x=>x.EvidenceId).Distinct().Count()!=input.GovernanceEvidence.Count||input.GovernanceEvidence.Select(x=>x.Area).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=input.GovernanceEvidence.Count)throw new ArgumentException("Governance evidence IDs and areas must be nonblank and unique.");
  // Validate every held currency against its pool, and each pool's own currency against
  // the reporting currency too.
  var fx=new BermudaSbaFxProvider(input);foreach(var pool in input.Pools){foreach(var scenario in input.Scenarios){foreach(var a in input.Assets.Where(a=>a.Pool==pool.Id))fx.Rate(a.Currency,pool.Currency,scenario,0);foreach(var l in input.Liabilities.Where(l=>l.Pool==pool.Id))fx.Rate(l.Currency,pool.Currency,scenario,0);foreach(var h in input.Hedges.Where(h=>h.Pool==pool.Id&&(h.Scenario=="*"||h.Scenario==scenario)))fx.Rate(h.Currency,pool.Currency,scenario,0);}
   // The FX results are discarded; only the calls matter. Assets and liabilities are checked for
   // every scenario, hedges only on the scenarios they apply to, and pool to reporting only at
   // SBA_Base.
   fx.Rate(pool.Currency,set.ReportingCurrency,"SBA_Base",0);}
 }
 static List<SbaLiquidityProjectionResult> BuildLiquidityProjection(SbaInput input,BermudaSbaResultPackage result){var output=new List<SbaLiquidityProjectionResult>();
  // Baseline and fast-moving sets use 30, 90 and 365 days; the slow-moving set uses 365, 1095 and
  // 1825 days.
  foreach(var pool in result.Pools){var mappings=new[]{("Projected - Baseline","SBA_Base",new[] {("30 Days",30),("90 Days",90),("1 Year",365)}),("Projected - Stressed Fast Moving",input.Settings.LiquidityFastScenario,new[]{("30 Days",30),("90 Days",90),("1 Year",365)}),("Projected - Stressed Slow Moving",input.Settings.LiquiditySlowScenario,new[]{("1 Year",365),("3 Years",1095),("5 Years",1825)})};
   // Single succeeds because Validate requires both mapped scenarios and SBA_Base; the cutoff is
   // valuation date plus the horizon's days.
   foreach(var mapping in mappings){var scenario=pool.Scenarios.Single(x=>x.Scenario==mapping.Item2);foreach(var horizon in mapping.Item3){var cutoff=SharedProjectionKernel.Parse(input.ValuationDate).AddDays(horizon.Item2);
     // Ledger rows are taken cumulatively from the start up to and including the cutoff, so the
     // 90-day figures contain the 30-day ones; a missing trial or ledger gives all zeros.
     var rows=(scenario.Trial?.Ledger??[]).Where(x=>SharedProjectionKernel.Parse(x.Date)<=cutoff).ToArray();
     // The sign decides the side: a negative collateral change counts as an inflow and a positive
     // settlement as an inflow. Example: a collateral change of -30 adds 30 to inflows, one of +20
     // adds 20 to outflows.
     var premiums=rows.Sum(x=>x.LiabilityPremiums);var liabilityRe=rows.Sum(x=>x.LiabilityReinsuranceIn);var receipts=rows.Sum(x=>x.AssetReceipts);var sales=rows.Sum(x=>x.GrossAssetSales);var collateralIn=rows.Sum(x=>Math.Max(0,-x.CollateralChange));var derivativeIn=rows.Sum(x=>Math.Max(0,x.HedgeSettlement));
     // Derivative outflows are negative settlements plus every fee and counterparty default loss.
     var benefits=rows.Sum(x=>x.LiabilityBenefits);var expenses=rows.Sum(x=>x.LiabilityExpenses);var liabilityOut=rows.Sum(x=>x.LiabilityReinsuranceOut);var purchases=rows.Sum(x=>x.RebalancePurchases);var collateralOut=rows.Sum(x=>Math.Max(0,x.CollateralChange));var derivativeOut=rows.Sum(x=>Math.Max(0,-x.HedgeSettlement)+x.HedgeFee+x.CounterpartyDefaultLoss);
     var inflows=premiums+liabilityRe+receipts+sales+collateralIn+derivativeIn;var outflows=benefits+expenses+liabilityOut+purchases+collateralOut+derivativeOut;
     // Row captures the current pool, mapping and horizon, so every line below is tagged with
     // them.
     void Row(string section,string line,double amount){output.Add(new SbaLiquidityProjectionResult{Pool=pool.Pool,Currency=pool.Currency,ProjectionSet=mapping.Item1,Scenario=mapping.Item2,Horizon=horizon.Item1,HorizonDays=horizon.Item2,Section=section,LineItem=line,Amount=amount});}
     Row("Operating Inflows (sources of liquidity)","Premiums, Deposits & Fees",premiums);Row("Operating Inflows (sources of liquidity)","Reinsurance Recoverables Received",liabilityRe);
     Row("Investing Inflows (sources of liquidity)","Repayments - Principal & Interest",receipts);Row("Investing Inflows (sources of liquidity)","Asset Sales",sales);Row("Investing Inflows (sources of liquidity)","Initial and Variation Margin Received",collateralIn);Row("Investing Inflows (sources of liquidity)","Derivative Settlements Received",derivativeIn);
     Row("Total Sources of Liquidity","Gross Inflows",inflows);
     Row("Operating Outflows (uses of liquidity)","Benefits / Claims",benefits);Row("Operating Outflows (uses of liquidity)","Reinsurance Premiums Paid",liabilityOut);Row("Operating Outflows (uses of liquidity)","Expenses - Other",expenses);
     Row("Investing Outflows (uses of liquidity)","Asset Purchases",purchases);Row("Investing Outflows (uses of liquidity)","Initial and Variation Margin Posted",collateralOut);Row("Investing Outflows (uses of liquidity)","Derivative Settlements Paid, Fees and Counterparty Losses",derivativeOut);
     // The cashflow ratio is 0 when there are no inflows, and the coverage row is written only
     // when outflows are positive, so a horizon yields 15 or 16 rows. Example: inflows 200 and
     // outflows 150 give a ratio of 0.75 and coverage of 1.333.
     Row("Total Uses of Liquidity","Gross Outflows",outflows);Row("Liquidity Ratios","Cashflow Ratio (Gross Outflows ÷ Gross Inflows)",inflows==0?0:outflows/inflows);if(outflows>0)Row("Liquidity Ratios","Liquidity Coverage (Gross Inflows ÷ Gross Outflows)",inflows/outflows);
   }}}return output;}
 /// <summary>
 /// ToDictionary relies on Validate's rule that enabled buckets are unique; lookups are
 /// case-sensitive.
 /// </summary>
 static List<SbaLiquiditySourceResult> BuildLiquiditySources(SbaInput input,BermudaSbaResultPackage result,SharedProjectionKernel kernel){var output=new List<SbaLiquiditySourceResult>();var haircuts=input.LiquidityHaircuts.Where(x=>x.Enabled).ToDictionary(x=>x.Bucket,StringComparer.Ordinal);
  // Assets are grouped by liquidity bucket, and a bucket without an enabled haircut row adds no
  // rows. Gross value is in pool currency at time-zero SBA_Base rates.
  foreach(var pool in result.Pools)foreach(var group in input.Assets.Where(a=>a.Pool==pool.Pool).GroupBy(a=>a.LiquidityBucket)){if(!haircuts.TryGetValue(group.Key,out var haircut))continue;double gross=group.Sum(a=>a.MarketValue*kernel.FxRate(a.Currency,pool.Currency,"SBA_Base",0));
   // Three rows per bucket; available value is gross × (1 - haircut/100), for example 1000 with a
   // 15% haircut gives 850.
   foreach(var row in new[]{("1 Week",haircut.OneWeekPct),("3 Months",haircut.ThreeMonthPct),("1 Year",haircut.OneYearPct)})output.Add(new SbaLiquiditySourceResult{Pool=pool.Pool,Currency=pool.Currency,Bucket=group.Key,Horizon=row.Item1,GrossValue=gross,HaircutPct=row.Item2,AvailableValue=gross*(1-row.Item2/100),AffiliateRelated=haircut.AffiliateRelated});}
  return output;}
 /// <summary>
 /// Only CurrentSbaBel is computed, as the total SBA requirement times the row's weight, for
 /// example 500 × 0.2 = 100; every other field is copied from the input row.
 /// </summary>
 static List<SbaLapseProfileResult> BuildLapseProfile(SbaInput input,BermudaSbaResultPackage result){double total=result.SbaRequiredAssets??0;return input.LapseProfile.Where(x=>x.Enabled).Select(x=>new SbaLapseProfileResult{Region=x.Region,BscrCategory=x.BscrCategory,Product=x.Product,ThreeTimesBaseLapsePct=x.ThreeTimesBaseLapsePct,BmaFloor=x.BmaFloor,CurrentSbaBel=total*x.SbaBelWeight,CurrentStandardApproachBel=x.CurrentStandardApproachBel,PriorSbaBel=x.PriorSbaBel,PriorStandardApproachBel=x.PriorStandardApproachBel,AccountValue=x.AccountValue,CashSurrenderValue=x.CashSurrenderValue,RequiredCapitalWithoutManagementActions=x.RequiredCapitalWithoutManagementActions,RequiredCapitalWithManagementActions=x.RequiredCapitalWithManagementActions,PriorYearLapsePayments=x.PriorYearLapsePayments,CurrentYearLapsePayments=x.CurrentYearLapsePayments,TimeRestraintNormalDays=x.TimeRestraintNormalDays,TimeRestraintStressedDays=x.TimeRestraintStressedDays,EvidenceReference=x.EvidenceReference}).ToList();}
 /// <summary>
 /// Steps of each pool are taken in Step order; previous holds the last known balance and starts
 /// unknown for each pool.
 /// </summary>
 static List<SbaAnalysisOfChangeResult> BuildAnalysisOfChange(SbaInput input,BermudaSbaResultPackage result){var output=new List<SbaAnalysisOfChangeResult>();
  // Build the displayed bridge from its real starting BEL. Where a step supplies an absolute balance, it is
  // reported as-is; where it supplies only a change, the running balance advances from the prior accepted
  // balance; the closing BEL must reconcile to the calculated biting result.
  foreach(var pool in result.Pools){var steps=input.AnalysisOfChange.Where(x=>x.Enabled&&x.Pool==pool.Pool).OrderBy(x=>x.Step).ToArray();double? previous=null;
   // An entered balance wins; otherwise previous plus change when both are known, so 1000 plus 50
   // gives 1050. A "Closing BEL" step, matched case-insensitively, with neither takes the pool's
   // worst required assets and is flagged as filled in.
   foreach(var step in steps){var balance=step.BelAfterStep??(previous.HasValue&&step.Change.HasValue?previous+ step.Change:null);bool closing=false;if(balance is null&&step.Description.Equals("Closing BEL",StringComparison.OrdinalIgnoreCase)){balance=pool.WorstRequiredAssets;closing=true;}
    // When no change is entered it is derived from the balances, so 1050 after 1000 gives 50.
    var change=step.Change??(balance.HasValue&&previous.HasValue?balance-previous:null);
    // Only a "Closing BEL" step with a balance from the input can reconcile, within the larger of
    // absolute tolerance and relative tolerance × worst requirement; with 0.01, 1e-6 and 2,000,000
    // the allowance is 2. A filled-in closing never counts.
    var reconciled=step.Description.Equals("Closing BEL",StringComparison.OrdinalIgnoreCase)&&!closing&&balance.HasValue&&pool.WorstRequiredAssets.HasValue&&Math.Abs(balance.Value-pool.WorstRequiredAssets.Value)<=Math.Max(input.Settings.AbsoluteTolerance,input.Settings.RelativeTolerance*pool.WorstRequiredAssets.Value);
    // Percentage is null when the change is unknown or the previous balance is zero, and nullable
    // division also gives null when the previous balance is unknown.
    output.Add(new SbaAnalysisOfChangeResult{Pool=pool.Pool,Step=step.Step,Description=step.Description,BelAfterStep=balance,Change=change,Percentage=change is null||previous==0?null:change/previous,ImpliedSbaSpread=step.ImpliedSbaSpread,Method=step.Method,Comment=step.Comment,ReconcilesToCalculatedClosingBel=reconciled});
    // A step with no balance leaves the running balance unchanged, so the next known step
    // continues from the last known one.
    if(balance.HasValue)previous=balance;
   }}return output;}
 /// <summary>
 /// Each Add records one area as Ready or Incomplete with its evidence text; the nine calls below
 /// fix the output order.
 /// </summary>
 static List<SbaComplianceCheck> BuildComplianceChecks(SbaInput input,BermudaSbaResultPackage result){var checks=new List<SbaComplianceCheck>();
  void Add(string area,bool ready,string evidence)=>checks.Add(new SbaComplianceCheck{Area=area,Status=ready?"Ready":"Incomplete",Evidence=evidence});
  // SBA_1 to SBA_8 are checked here; Validate already requires SBA_Base.
  var required=Enumerable.Range(1,8).Select(i=>$"SBA_{i}").ToArray();var missing=required.Where(x=>!input.Scenarios.Contains(x)).ToArray();
  // A scenario present but with every shock path at zero is not a prescribed stress; it is the
  // unshocked run wearing a scenario's name.
  var unshocked=required.Where(x=>input.Scenarios.Contains(x)&&!input.Shocks.Any(shock=>shock.Scenario==x&&shock.Nodes.Any(node=>node.Skip(1).Any(v=>Math.Abs(v)>1e-12)))).ToArray();
  // A present scenario counts as unshocked when no shock entry for it has a node with any value
  // after the first above 1e-12 in size; the area is ready only with no missing or unshocked
  // scenario and no curve warning.
  Add("Prescribed scenarios and curves",missing.Length==0&&unshocked.Length==0&&result.CurveWarnings.Count==0,(missing.Length>0?$"Missing prescribed scenarios: {string.Join(", ",missing)}. ":string.Empty)+(unshocked.Length>0?$"Scenarios with no non-zero shock path (run unshocked): {string.Join(", ",unshocked)}. ":string.Empty)+(result.CurveWarnings.Count>0?$"{result.CurveWarnings.Count} curve warning(s), e.g. a currency valued on the flat fallback rate. ":string.Empty)+"SBA_Base plus SBA_1 to SBA_8 are required, each with its prescribed shock path, on supplied curves.");
  // Credit assets are all non-exempt ones; the two other lists cover non-cash assets, the exempted
  // ones and those flagged exempt whose reason Check does not support.
  var creditAssets=input.Assets.Where(a=>!SbaCreditCostExemption.Applies(a)).ToArray();var exemptedAssets=input.Assets.Where(a=>a.Kind!="Cash"&&SbaCreditCostExemption.Applies(a)).ToArray();var invalidExemptions=input.Assets.Where(a=>a.Kind!="Cash"&&a.CreditCostExempt&&!SbaCreditCostExemption.Check(a).Supported).ToArray();
  // All rows of a custom (or unconfigured) source must carry an approval reference.
  var customRows=input.CreditCostRates.Where(x=>x.Enabled&&!x.Source.Equals("BMA",StringComparison.OrdinalIgnoreCase)).ToArray();var customTables=customRows.Select(x=>x.TableId).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
  // A table is ready when each of its enabled rows not sourced "BMA", compared case-insensitively,
  // carries an approval reference; BMA rows need none.
  bool TableReady(string table)=>customRows.Where(x=>x.TableId==table).All(x=>!string.IsNullOrWhiteSpace(x.ApprovalReference));
  // An asset needs its own approval reference only when it uses an unready custom table or has a
  // positive added cost; for example an added default cost of 0.5 with no reference makes it not
  // ready.
  bool AssetReady(SbaAsset asset){bool referenced=new[]{asset.CreditCostTable,asset.CreditCostFloorTable}.Where(x=>!string.IsNullOrWhiteSpace(x)&&customTables.Contains(x!)).Any(x=>!TableReady(x!));bool additions=asset.AdditionalDefaultCostPct>0||asset.AdditionalDowngradeCostPct>0;return !(referenced||additions)||!string.IsNullOrWhiteSpace(asset.CreditApprovalReference);}
  // An inapplicable exemption is charged in full and an unapproved additive charge is not
  // permitted, so this check cannot report credit costs as ready — whatever else holds.
  Add("Default and downgrade costs",input.Settings.CreditCostMode=="Explicit tables"&&creditAssets.All(AssetReady)&&invalidExemptions.Length==0,$"{creditAssets.Length} credit assets mapped; official/user rows and every applied cashflow haircut are exported. Unapproved user tables and asset-specific additions require an asset approval reference."+(exemptedAssets.Length>0?$" {exemptedAssets.Length} asset(s) exempt with a supported reason ({string.Join(", ",exemptedAssets.GroupBy(a=>SbaCreditCostExemption.Normalize(a.CreditCostExemptReason)).Select(g=>$"{g.Key}: {g.Count()}"))})."
   :string.Empty)+(invalidExemptions.Length>0?$" {invalidExemptions.Length} exemption(s) without a supported reason are not applied (costs charged): {string.Join(", ",invalidExemptions.Take(10).Select(a=>a.Id))}{(invalidExemptions.Length>10?", …":string.Empty)}.":string.Empty));
  // Loans and structured assets need a cashflow method, and structured assets also need at least
  // one non-wildcard cashflow.
  var structured=input.Assets.Where(a=>a.Kind is "Structured" or "Loan").ToArray();Add("Structured assets and optionality",structured.All(a=>!string.IsNullOrWhiteSpace(a.CashflowMethod)&&(a.Kind!="Structured"||a.Cashflows.Any(cf=>cf.Scenario!="*"))),$"{structured.Length} loan/structured assets selected. Structured assets require scenario-specific projected cashflows; option assumptions remain visible per asset.");
  // Ready when every hedge names a valuation method, which holds trivially when there are none.
  Add("Derivatives",input.Hedges.All(h=>!string.IsNullOrWhiteSpace(h.ValuationMethod)),$"{input.Hedges.Count} entered derivative settlement/collateral/default-loss events, used as entered.");
  // Currencies are counted case-insensitively across assets, liabilities, hedges and pools; more
  // than one needs at least one FX row and a source on each.
  var currencies=input.Assets.Select(x=>x.Currency).Concat(input.Liabilities.Select(x=>x.Currency)).Concat(input.Hedges.Select(x=>x.Currency)).Concat(input.Pools.Select(x=>x.Currency)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();Add("Multi-currency",currencies.Length<=1||(input.FxRates.Count>0&&input.FxRates.All(x=>!string.IsNullOrWhiteSpace(x.Source))),$"{currencies.Length} currencies and {input.FxRates.Count} explicit FX path nodes; missing pairs fail validation instead of using 1:1.");
  // Needs at least one enabled row, each with an evidence reference not starting with "DRAFT" in
  // any case.
  Add("Lapse Profile",input.LapseProfile.Any(x=>x.Enabled)&&input.LapseProfile.Where(x=>x.Enabled).All(x=>!string.IsNullOrWhiteSpace(x.EvidenceReference)&&!x.EvidenceReference.StartsWith("DRAFT",StringComparison.OrdinalIgnoreCase)),$"{result.LapseProfile.Count} enabled rows; the current SBA BEL is allocated by the entered weights.");
  // Every non-blank asset bucket needs an enabled haircut row, the projection must have rows, and
  // each enabled haircut needs a rationale without "Illustrative" plus an approval reference.
  var liquidityBuckets=input.Assets.Select(a=>a.LiquidityBucket).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();var configuredBuckets=input.LiquidityHaircuts.Where(x=>x.Enabled).Select(x=>x.Bucket).ToHashSet(StringComparer.Ordinal);var haircutsGoverned=input.LiquidityHaircuts.Where(x=>x.Enabled).All(x=>!string.IsNullOrWhiteSpace(x.Rationale)&&!x.Rationale.Contains("Illustrative",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(x.ApprovalReference));Add("Liquidity Projection",liquidityBuckets.All(configuredBuckets.Contains)&&result.LiquidityProjection.Count>0&&haircutsGoverned,$"{result.LiquidityProjection.Count} base/fast/slow horizon rows plus {result.LiquiditySources.Count} liquidity-source rows; each enabled haircut needs a rationale and an approval reference.");
  // Every enabled input step must give an output row with a balance and method, and each pool
  // needs at least one row that reconciles.
  var bridgeRows=input.AnalysisOfChange.Where(x=>x.Enabled).ToArray();Add("SBA Analysis of Change",bridgeRows.Length>0&&result.AnalysisOfChange.Count==bridgeRows.Length&&result.AnalysisOfChange.All(x=>x.BelAfterStep.HasValue&&!string.IsNullOrWhiteSpace(x.Method))&&result.Pools.All(pool=>result.AnalysisOfChange.Any(x=>x.Pool==pool.Pool&&x.ReconcilesToCalculatedClosingBel)),$"{result.AnalysisOfChange.Count} bridge rows; every row needs a value/method and each pool's closing BEL must reconcile to the calculated biting result.");
  // Approved requires an exact area record with status "Approved", every named field filled, a BMA
  // reference when one is required, and attestation "Complete". Areas such as "SBA methodology"
  // are covered only here.
  string[] governed={"SBA methodology","Default and downgrade costs","Structured assets and optionality","Derivatives","Multi-currency","Lapse Profile","Liquidity Projection","SBA Analysis of Change","BRATEDOR and reinvestment"};var governance=input.GovernanceEvidence.ToDictionary(x=>x.Area,StringComparer.OrdinalIgnoreCase);bool Approved(string area){if(!governance.TryGetValue(area,out var evidence))return false;return evidence.ApprovalStatus.Equals("Approved",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(evidence.Owner)&&!string.IsNullOrWhiteSpace(evidence.ControlFunctionReviewer)&&!string.IsNullOrWhiteSpace(evidence.ApprovalDate)&&!string.IsNullOrWhiteSpace(evidence.BoardOrCommittee)&&!string.IsNullOrWhiteSpace(evidence.EvidenceReference)&&(!evidence.BmaApprovalRequired||!string.IsNullOrWhiteSpace(evidence.BmaApprovalReference))&&evidence.AttestationStatus.Equals("Complete",StringComparison.OrdinalIgnoreCase);}
  Add("Governance and approval evidence",governed.All(Approved),$"{input.GovernanceEvidence.Count} evidence records. Each area needs an approved record with its owner, reviewer, approval date, board or committee, evidence reference and completed attestation, and a BMA approval reference where one is required.");return checks;}
}
