/*
 * Runs one SST calculation on a copy of the model input. It draws correlated normal factors,
 * simulates each module's change columns, and adds a discrete scenario draw and constant effects.
 * Modules are then joined by reordering their sorted scenarios against the ranks of new correlated
 * factors, in the order market, credit, then risks. Each Reorder call removes the groups it
 * consumes from the shared dictionary and stores the merged group under a new name. Adjust renames
 * and derives columns; CalculateValues turns their expected shortfalls into capital figures and
 * the ratio.
 */
using System.Diagnostics;

namespace MimeNo.Engine.Switzerland.Toolkit;

public sealed class SstToolkitEngine
{
    /// <summary>
    /// Calculate builds one group per name from sims, so every name here must have a simulation by
    /// then or the dictionary lookup throws.
    /// </summary>
    public static readonly string[] ModuleNames =
        ["life", "nonlife", "health", "marketInstruments", "marketParticipation", "creditBasel", "creditMerton", "scenario", "constant"];

    public SstRunResult Calculate(SstModelInput original, SstRunOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(original); ArgumentNullException.ThrowIfNull(options); options.Validate();
        // Prepare returns a clone, so the warnings and diagnostics collected later belong to the
        // copy that ends up in the result.
        Stopwatch timer = Stopwatch.StartNew(); SstModelInput input = Prepare(original); int n = options.Simulations; int seed = options.Seed;
        SstFxRates fx = new(input); SstMarketModel market = new(input,fx); SstLifeMvm mvm = SstMvm.Life(input); var macro = market.MacroScenarios();
        // Each factor table gets its own stream name with the shared seed, so a fixed options.Seed
        // gives repeatable draws per module.
        SstSimulationTable marketTable = SstNumerics.NormalFactors(market.Covariance,n,new SstRandom(seed,"marketInstruments"),ct);
        SstSimulationTable lifeTable = SstNumerics.NormalFactors(input.Matrix("correlationLife"),n,new SstRandom(seed,"Life"),ct);
        SstSimulationTable healthTable = SstNumerics.NormalFactors(input.Matrix("correlationHealth"),n,new SstRandom(seed,"Health"),ct);
        // deltaTable is simulated before any MVM cash flows are added, which is why MarketSim
        // simulates again when those flows are enabled.
        SstSimulationTable deltaTable = market.Simulate(marketTable,ct); double? deltaOnly=null,gammaCase=null;
        // delta may hold one value or n values; a single value is used for every scenario. With
        // gammaTerms set, the simulated values already include gamma, so gamma is removed for the
        // delta-only case; otherwise it is added. Both 1% shortfalls are diagnostics only.
        if (market.GammaInstruments.Count>0) { double[] gamma=market.SimulateGamma(marketTable,ct); double[] delta=deltaTable["all"]; bool terms=input.Bool("gammaTerms"); double[] gammaScenario=new double[n], deltaScenario=new double[n]; for(int i=0;i<n;i++){ double d=delta.Length==n?delta[i]:delta[0]; gammaScenario[i]=terms?d:d+gamma[i]; deltaScenario[i]=terms?d-gamma[i]:d; } deltaOnly=SstNumerics.ExpectedShortfall(deltaScenario,n,0.01); gammaCase=SstNumerics.ExpectedShortfall(gammaScenario,n,0.01); }
        // The first flow gets no charge; each later flow is charged -costOfCapital times its value
        // plus the scaled NHMR share. Example: costOfCapital 0.06, value 100, nhmrFactor 0 gives
        // -6. The zero check keeps risk/factor from dividing by zero. flows stays null when this
        // branch is skipped.
        SstMvmFlow[] flows=null!; if(input.Bool("computeMVMCashflows")) { flows=SstMvm.FullCashFlows(input,mvm); double factor=SstMvm.TcFactor(input,flows); double nhmrFactor=input.Num("param_nhmrFactor"); double costOfCapital=input.Num("param_costOfCapital"); if(nhmrFactor>0&&factor==0) throw new InvalidDataException("The target-capital factor for the NHMR is zero."); double risk=SstNumerics.ExpectedShortfall(deltaTable["all"],n,0.01); var rows=flows.Select((f,i)=>(f.Time,i==0?0:-costOfCapital*(f.Value+(nhmrFactor>0?nhmrFactor*risk/factor*f.Delta:0)))).ToArray(); market.AddMvmCashFlows(rows); }
        SstModuleSimulation Life()=>SstInsurance.Life(input,lifeTable); SstModuleSimulation Health()=>SstInsurance.Health(input,healthTable,seed,ct); SstModuleSimulation Nonlife()=>SstInsurance.Nonlife(input,n,seed,ct);
        // The market table is simulated again here so that the MVM cash flows added above are
        // included; otherwise the earlier deltaTable is reused.
        SstModuleSimulation MarketSim() { SstSimulationTable table=input.Bool("computeMVMCashflows")? market.Simulate(marketTable,ct):deltaTable; return new SstModuleSimulation(table,marketTable);} 
        // Each change is value·(exp(σz−σ²/2)−1), whose multiplier has mean zero for normal z.
        // Example: σ=0 gives zero in every scenario. A missing value counts as 0.
        SstModuleSimulation Part() { double value=input.Num("participationValue"), sigma=input.Num("param_participationVolatility"); if(double.IsNaN(value))value=0; var table=new SstSimulationTable(n); var changes=new double[n]; var rnd=new SstRandom(seed,"marketParticipation"); for(int i=0;i<n;i++)changes[i]=value*SstNumerics.Expm1(sigma*rnd.Normal()-.5*sigma*sigma); table["all"]=changes; return new SstModuleSimulation(table); }
        Dictionary<string,SstModuleSimulation> sims=new(StringComparer.Ordinal){{"life",Life()},{"health",Health()},{"nonlife",Nonlife()},{"marketInstruments",MarketSim()},{"marketParticipation",Part()},{"creditBasel",SstCredit.Basel(input,n,seed,ct)},{"creditMerton",SstCredit.Merton(input,fx,n,seed,ct)}};
        var scenarios=SstInsurance.CompleteScenarios(input.Table("scenarioSST"),"scenarioSST");
        // Macro effects and table scenario effects are summed by label for reporting; the "none"
        // label is left out.
        var effects=new Dictionary<string,double>(StringComparer.Ordinal); foreach(var(key,val) in macro) effects[key]=effects.GetValueOrDefault(key)+val;
        foreach(var s in scenarios.Where(s=>s.Label!="none")) effects[s.Label]=effects.GetValueOrDefault(s.Label)+s.Effect;
        // Each table scenario gains the macro effect with the same label. Macro labels missing
        // from the table are appended with probability 0, so they are reported but given no
        // probability.
        var combined = scenarios.Select(s=>s with{Effect=s.Effect+macro.GetValueOrDefault(s.Label)}).Concat(macro.Where(m=>!scenarios.Any(s=>s.Label==m.Key)).Select(m=>new SstScenario(m.Key,m.Value,0))).ToArray();
        // scenarioId is the 1-based index into combined; scenarioConst holds that scenario's
        // effect.
        var scenarioId=new double[n]; var scenarioConst=new double[n]; var probabilities=combined.Select(s=>s.Probability).ToArray(); var scenRnd=new SstRandom(seed,"Scenario"); for(int i=0;i<n;i++){int k=scenRnd.Category(probabilities); scenarioId[i]=k+1; scenarioConst[i]=combined[k].Effect;}
        var scenSim=new SstSimulationTable(n){["all"]=scenarioConst}; var scenFactors=new SstSimulationTable(n){["scenarioId"]=scenarioId}; sims["scenario"]=new SstModuleSimulation(scenSim,scenFactors);
        sims["constant"]=SstInsurance.Constants(input,n);
        // With MVM cash flows on, the shortfall uses deltaTable, which excludes them. The
        // participation shortfall is added separately, not taken from a summed table.
        double partShortfall=SstNumerics.ExpectedShortfall(sims["marketParticipation"].Sim["all"],n,0.01); double preCoCShortfall=SstNumerics.ExpectedShortfall(input.Bool("computeMVMCashflows")?deltaTable["all"]:sims["marketInstruments"].Sim["all"],n,0.01)+partShortfall;
        // The constant "all" column swaps its old CoC effect for the new one. Example: all 50, old
        // 10, new 12 gives 52.
        SstMvm.CoCParts? coc=null; if(double.IsNaN(input.Num("value_CoC"))||input.Bool("computeCoC")) { coc=SstMvm.CoC(input,mvm,sims,preCoCShortfall,ct); var c=sims["constant"].Sim; c.Constant("all",c["all",0]-c["effectCoC",0]+coc.Value); c.Constant("effectCoC",coc.Value); }
        // Each group starts with an identity map for its own module, so later permutations can
        // trace every module's original scenario index.
        Dictionary<string,Group> groups=new(StringComparer.Ordinal); foreach(string name in ModuleNames){var m=sims[name]; groups[name]=MakeGroup(m.Sim,m.Factors,new(StringComparer.Ordinal){[name]=Enumerable.Range(0,n).ToArray()});}
        sims.Clear();
        // A correlation of one between the two market parts is used for this merge.
        Reorder(groups,"market",new SstMatrix(new[]{"marketInstruments","marketParticipation"},new double[,]{{1,1},{1,1}}),[],"dependencyMarket",n,seed,ct);
        double corr=input.Num("corr"); if(Math.Abs(corr)>1)throw new InvalidDataException("The credit dependence correlation must be between -1 and 1."); Reorder(groups,"credit",new SstMatrix(new[]{"creditBasel","creditMerton"},new[,]{{1,corr},{corr,1}}),[],"dependencyCredit",n,seed,ct);
        // scenario and constant are drawn with independent uniform ranks rather than through the
        // correlation matrix. Every matrix name must still be an unmerged group, or Reorder
        // throws.
        Reorder(groups,"risks",input.Matrix("correlationRiskAggregation"),["scenario","constant"],"dependencyRisks",n,seed,ct);
        var risks=groups["risks"]; var adjusted=Adjust(risks.Table); var es=SstNumerics.Shortfalls(adjusted,ct);
        // Missing health and non-life MVM count as zero; preCoCShortfall is the market risk that
        // the NHMR factor scales.
        var values=CalculateValues(es,input,mvm.Value+NumOrZero(input,"MVM_Health")+NumOrZero(input,"MVM_NonLife"),preCoCShortfall,fx.Convert(input.Text("referenceCurrency"),"CHF"));
        foreach(var(key,val) in effects) values["scenario."+key]=val; if(deltaOnly is double deltaValue&&gammaCase is double g) {values["diagnostic.marketInstrumentsDeltaOnly"]=deltaValue; values["diagnostic.marketInstrumentsWithGamma"]=g;}
        // CalculateValues exempts SSTRatio from its finiteness check, so a zero target capital
        // only produces a warning here.
        if(!double.IsFinite(values["SSTRatio"]))input.Warn("SSTRatio","The SST ratio is undefined because the target capital is zero.");
        var factors=risks.Factors??new SstSimulationTable(n);
        // Factor columns lose the marketInstruments level, in line with the renaming Adjust
        // applies to the simulation columns.
        foreach(var key in factors.Columns.Keys.ToArray())
            if(key.Contains(".marketInstruments.",StringComparison.Ordinal)) { var values2=factors[key]; factors.Columns.Remove(key); factors[key.Replace(".marketInstruments.",".",StringComparison.Ordinal)]=values2; }
        timer.Stop(); return new SstRunResult(values,adjusted,factors,risks.Maps,input.Diagnostics.ToArray(),input.Text("referenceCurrency"),options,market,combined,macro,mvm,preCoCShortfall,coc,flows,input,timer.Elapsed);
    }

    /// <summary>
    /// ThrowIfErrors stops the run before any simulation if the input check recorded an error.
    /// </summary>
    private static SstModelInput Prepare(SstModelInput source)
    { SstModelInput input=source.CloneInput(); input.Require(!double.IsNaN(input.Num("daughterValue"))||!double.IsNaN(input.Num("daughterScaling"))||input.Bool("daughterApplyLLPO")||input.Bool("riskAsParticipation"),"daughterValue","The participation fields must be empty for a single legal entity."); input.ThrowIfErrors(); input.Objects["nonLifeSeedAddon"]=0.0; return input; }
    /// <summary>
    /// Only the "all" column decides the scenario order that Reorder indexes by rank.
    /// </summary>
    private static Group MakeGroup(SstSimulationTable table,SstSimulationTable? factors,Dictionary<string,int[]> maps)
    { int n=table.Count; double[] total=new double[n]; for(int i=0;i<n;i++) total[i]+=table["all",i]; return new Group(table,factors,SstNumerics.Order(total),maps); }
    /// <summary>
    /// The uniform columns for independent modules are drawn from the same stream right after the
    /// normal factors.
    /// </summary>
    private static void Reorder(Dictionary<string,Group> groups,string name,SstMatrix correlation,string[] independent,string stream,int n,int seed,CancellationToken ct)
    { var rnd=new SstRandom(seed,stream); var factors=SstNumerics.NormalFactors(correlation,n,rnd,ct); foreach(string module in independent){double[] values=new double[n]; for(int i=0;i<n;i++)values[i]=rnd.Uniform(); factors[module]=values;}
      Dictionary<string,SstSimulationTable> tables=new(StringComparer.Ordinal),mvm=new(StringComparer.Ordinal); Dictionary<string,int[]> maps=new(StringComparer.Ordinal);
      // Row i of the merged table takes the group's scenario at Order[rank[i]], so the group
      // scenario at position r in the order is paired with the factor of rank r. Composing
      // map[indexes[i]] keeps each inner module's original row index. A module that is missing or
      // already merged throws.
      foreach(string module in factors.Columns.Keys) { if(!groups.TryGetValue(module,out var g))throw new InvalidDataException("The risk aggregation contains an unknown module: "+module+"."); int[] rank=SstNumerics.Ranks(factors[module]); int[] indexes=new int[n]; for(int i=0;i<n;i++)indexes[i]=g.Order[rank[i]]; tables[module]=g.Table.Permute(indexes); if(g.Factors!=null)mvm[module]=g.Factors.Permute(indexes); foreach(var(m,map) in g.Maps){ var values=new int[n]; for(int i=0;i<n;i++)values[i]=map[indexes[i]]; maps[m]=values;} groups.Remove(module); }
      // Factor columns are prefixed with the module name, so nested merges build keys such as
      // market.marketInstruments.x.
      var table=SstSimulationTable.Combine(tables); SstSimulationTable? f=null; if(mvm.Count>0){f=new SstSimulationTable(n); foreach(var(module,t) in mvm)foreach(var column in t.Columns)f[module+"."+column.Key]=column.Value;} groups[name]=MakeGroup(table,f,maps);
    }
    /// <summary>
    /// Drops market.marketInstruments.all and renames columns. LLPO and scenario subtotals come
    /// from the total minus constant, then minus scenario. Example: total 100, constant 20,
    /// scenario 5 gives 80 and 75.
    /// </summary>
    public static SstSimulationTable Adjust(SstSimulationTable original)
    { SstSimulationTable t=new(original.Count); foreach(var column in original.Columns) { if(column.Key=="market.marketInstruments.all")continue; string key=column.Key.Replace(".marketInstruments.",".",StringComparison.Ordinal).Replace("credit.credit","credit.",StringComparison.Ordinal); if(key=="market.marketParticipation.all")key="market.participation"; if(key=="all")key="deltaRBC_beforeLLPO"; t[key]=column.Value;}
      int n=t.Count; double[] rbc=new double[n],rbcl=new double[n]; for(int i=0;i<n;i++){rbc[i]=Math.Max(t["deltaRBC_beforeLLPO",i],double.NegativeInfinity); rbcl[i]=rbc[i]-t["constant.all",i];} t["deltaRBC"]=rbc;t["insurance_market_credit_scenario_LLPO.all"]=rbcl; t.Sum("insurance.all",["life.all","nonlife.all","health.all"]); double[] imc=new double[n],imcs=new double[n]; for(int i=0;i<n;i++){imcs[i]=t["deltaRBC_beforeLLPO",i]-t["constant.all",i];imc[i]=imcs[i]-t["scenario.all",i];} t["insurance_market_credit.all"]=imc;t["insurance_market_credit_scenario.all"]=imcs; return t; }
    /// <summary>
    /// The result starts as a copy of every shortfall; V throws if a required key is absent.
    /// </summary>
    public static Dictionary<string,double> CalculateValues(Dictionary<string,double> es,SstModelInput input,double mvmBefore,double marketRiskNhmr,double fxToChf)
    { double V(string key){ if(!es.TryGetValue(key,out var v))throw new InvalidDataException("Missing required expected shortfall "+key+"."); return v;} var r=new Dictionary<string,double>(es,StringComparer.Ordinal);
      r["diversificationMarketInsuranceCredit"]=V("insurance_market_credit.all")-V("market.all")-V("insurance.all")-V("credit.all");
      r["market.diversification"]=V("market.all")-SstMarketModel.DiversificationTypes.Sum(s=>V("market."+s));
      r["scenarioImpact"]=V("insurance_market_credit_scenario.all")-V("insurance_market_credit.all");
      r["LLPOImpact"]=V("insurance_market_credit_scenario_LLPO.all")-V("insurance_market_credit_scenario.all");
      r["targetCapital"]=V("deltaRBC");
      r["additionalEffectOnTC"]=V("constant.additionalEffects");
      r["expectedInsuranceResult"]=-V("constant.expectedInsuranceResult");
      r["expectedFinancialResult"]=-V("constant.expectedFinancialResult");
      r["effectRAK"]=V("constant.effectRAK");
      r["effectCoC"]=V("constant.effectCoC");
      // MVM adds the NHMR-scaled market risk and subtracts the CoC effect.
      r["MVM"]=mvmBefore+input.Num("param_nhmrFactor")*marketRiskNhmr-r["effectCoC"];
      string[] rbcPart={"liability_provisions","liability_unit_linked","liability_non_technical_provisions","liability_bonds","liability_derivatives","liability_deposits_ceded_reinsurance","liability_insurance_business","liability_other","liability_accrued","liability_subordinated"};
      // Missing liability fields are read as given; a NaN surfaces in the finiteness check below.
      r["liability_total_noMVM"]=rbcPart.Sum(input.Num); r["liability_total"]=r["liability_total_noMVM"]+r["MVM"];
      r["RTK_market_consistent"]=input.Num("assets_total")-r["liability_total"]; r["RTK_deductions"]=input.Num("RBC_total_deductions"); r["RTK_net_assets"]=r["RTK_market_consistent"]+r["RTK_deductions"];
      r["RTK_RAC_core"]=input.Num("RBC_tier1_rac_core"); r["RTK_core"]=r["RTK_net_assets"]+r["RTK_RAC_core"]; r["RTK_RAC_sup"]=input.Num("RBC_total_supplementary_capital"); r["RTK"]=r["RTK_core"]+r["RTK_RAC_sup"];
      r["SSTRatio"]=r["RTK"]/r["targetCapital"]; r["FX_to_CHF"]=fxToChf;
      // Any other non-finite value stops the run instead of being reported.
      foreach(var item in r) if(item.Key!="SSTRatio"&&!double.IsFinite(item.Value))throw new InvalidDataException("The calculated value "+item.Key+" is not finite; check the SST inputs.");
      return r;
    }
    private static double NumOrZero(SstModelInput input,string key){double v=input.Num(key);return double.IsNaN(v)?0:v;}
    private sealed record Group(SstSimulationTable Table,SstSimulationTable? Factors,int[] Order,Dictionary<string,int[]> Maps);
}

/// <summary>
/// Probability 0 marks macro-only scenarios appended in Calculate.
/// </summary>
public sealed record SstScenario(string Label,double Effect,double Probability);
