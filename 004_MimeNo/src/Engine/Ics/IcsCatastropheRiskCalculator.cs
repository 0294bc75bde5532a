/*
 * Computes a gross and net catastrophe risk charge for a run, either by handing off to a simpler
 * module calculation or, in detailed mode, from per-row catastrophe inputs. In detailed mode each
 * row is checked and turned into an exposure, gross loss and net loss according to its component
 * and method. Those amounts are multiplied by the row's currency rate and written to the audit. A
 * row that fails any check becomes an action-required problem and is left out of the totals. The
 * accepted losses are then checked for component coverage and natural-catastrophe safeguards,
 * reduced to four components by concentration and principal selection, and aggregated. Recoveries
 * are applied before the result is finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;
namespace MimeNo.Engine.Ics;
public static class IcsCatastropheRiskCalculator
{
    /// <summary>
    /// Components a row may carry, matched case-sensitively; each must appear at least once,
    /// possibly as a single NoExposure row, or a problem is raised.
    /// </summary>
    public static readonly string[] InputComponents=["Natural","TerrorProperty","TerrorPeople","Pandemic","Mortgage","TradeCredit","Surety"];
    /// <summary>
    /// Reported component keys; their order must match the order of the tuples built in comps
    /// below, since both are read by the same index.
    /// </summary>
    public static readonly string[] Components=["Natural","Terrorism","Pandemic","CreditSurety"];
    /// <summary>
    /// Indexed by safeguard number minus one, so safeguard 1 is at index 0; the seven entries line
    /// up with the 1 to 7 loop below.
    /// </summary>
    public static readonly string[] SafeguardNames=["Scope of application","Validation","Senior-management sign-off","Statistical quality","Use test and governance","Documentation","Non-modelled risk sources"];
    /// <summary>
    /// One accepted row, with amounts already multiplied by that row's currency rate.
    /// </summary>
    private sealed record Loss(IcsCatastropheInput Input,double Exposure,double Gross,double Net);
    /// <summary>
    /// Outside detailed mode the module charge comes straight from
    /// IcsInsuranceRiskCalculator.Catastrophe, and no row checks run.
    /// </summary>
    public static IcsInsuranceDetailResult Calculate(RunModel run)
    {var result=IcsInsuranceSupport.Start(run,"Catastrophe","Catastrophe risk");
        if(!result.Detailed){result.Module=IcsInsuranceRiskCalculator.Catastrophe(run);return result;}
        // Ids are trimmed and compared case-insensitively, so "A1" and " a1 " are duplicates; the
        // first is kept and later ones are rejected.
        IcsInsuranceSupport.SuppliedTotalsIgnored(run,result); var losses=new List<Loss>(); var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any ArgumentException raised while handling a row, whether thrown here or by a called
        // helper, is caught at the end of the body; that row is reported and never reaches losses.
        foreach(var x in run.IcsCatastropheInputs){try{
            if(string.IsNullOrWhiteSpace(x.Id)||!ids.Add((x.Id.Trim()))) throw new ArgumentException("Catastrophe IDs must be non-empty and unique.");
            IcsInsuranceSupport.Evidence(x.IsComplete,x.Source); if(!InputComponents.Contains(x.Component,StringComparer.Ordinal)) throw new ArgumentException("Unknown catastrophe component.");
            double fx=IcsInsuranceSupport.Fx(run,x.Currency);
            // These stay zero for a NoExposure row, which is accepted only when every amount field
            // is null or zero.
            double exposure=0,gross=0,net=0;
            // For natural AnnualStatistics the charge is the 99.5th percentile less the mean, so
            // quantile 120 and mean 20 give gross 100. Pandemic takes 0.1% of the sum at risk, so
            // 5,000,000 gives 5,000. PropertyBands scales exposure by 1 up to 200 m, 0.25 up to
            // 400 m and 0.1 up to 500 m, so 1,000 at 300 m gives 250. ScenarioLoss uses the
            // supplied losses, but its stress factors are compared exactly: 0.25 for Mortgage, and
            // 0.80 or 2.0 for TradeCredit depending on grade.
            if(x.Method=="NoExposure"){if(new[]{x.GrossLoss,x.NetLoss,x.Exposure,x.NetExposure,x.GrossMean,x.NetMean,x.GrossQuantile995,x.NetQuantile995}.Any(y=>y.HasValue&&y!=0)) throw new ArgumentException("NoExposure row conflicts with nonzero amounts.");}
            else if(x.Component=="Natural"&&x.Method=="AnnualStatistics"){double q=IcsInsuranceSupport.Amount(x.GrossQuantile995,"GrossQuantile995"),nq=IcsInsuranceSupport.Amount(x.NetQuantile995,"NetQuantile995"),m=IcsInsuranceSupport.Amount(x.GrossMean,"GrossMean"),nm=IcsInsuranceSupport.Amount(x.NetMean,"NetMean"); if(nq>q||nm>m) throw new ArgumentException("Net annual statistics must not exceed the corresponding gross statistic for qualifying protections."); if(q<m||nq<nm) throw new ArgumentException("Annual 99.5th percentiles must not be below their supplied means."); gross=q-m; net=nq-nm;}
            else if(x.Component=="Pandemic"&&x.Method=="PandemicExposure"){exposure=IcsInsuranceSupport.Amount(x.Exposure,"Gross sum at risk");gross=.001*exposure;net=.001*IcsInsuranceSupport.Amount(x.NetExposure,"Net sum at risk");}
            else if(x.Component=="TerrorProperty"&&x.Method=="PropertyBands"){double d=IcsInsuranceSupport.Amount(x.DistanceMetres,"DistanceMetres");if(d>500)throw new ArgumentException("PropertyBands must be within the prescribed 500m candidate concentration.");exposure=IcsInsuranceSupport.Amount(x.Exposure,"Exposure");double f=d<=200?1:d<=400?.25:.1;gross=exposure*f;net=IcsInsuranceSupport.Amount(x.NetExposure,"NetExposure")*f;}
            else if(x.Method=="ScenarioLoss"&&x.Component!="Natural"){gross=IcsInsuranceSupport.Amount(x.GrossLoss,"GrossLoss");net=IcsInsuranceSupport.Amount(x.NetLoss,"NetLoss");if(x.Component=="Mortgage"&&x.AppliedStress!=.25) throw new ArgumentException("Mortgage insurance requires evidence of a 25% home-price decline over the entire year, including frequency AND severity.");if(x.Component=="TradeCredit"){double expected=x.InvestmentGrade?.80:2.0;if(x.AppliedStress!=expected)throw new ArgumentException("Trade-credit scenario must record the Table 15 factor: 80% investment grade / 200% non-investment grade. Supply evaluated losses, not factor times sum insured.");}if(x.Component=="TerrorPeople"&&string.IsNullOrWhiteSpace(x.Note))throw new ArgumentException("TerrorPeople requires a model-method note addressing fatalities/disabilities and the literal L2-193 outer-band 'fatality' wording; no silent correction is made.");if(x.Component=="Surety"){exposure=IcsInsuranceSupport.Amount(x.Exposure,"Penal-sum exposure"); if(gross>exposure)throw new ArgumentException("Surety gross net-potential-loss amount cannot exceed the penal sum.");}
            }
            else throw new ArgumentException("Unsupported component/method. Natural uses one global AnnualStatistics row; unsupported scenario physics stay externally valued and identified.");
            // The 0.01 allowance only absorbs rounding: with gross 100, a net of 100.005 passes
            // and a net of 100.02 fails.
            if(net>gross+.01)throw new ArgumentException("Net catastrophe charge exceeds gross; review mitigation/model output rather than infer a negative recoverable.");
            // These components are grouped by GroupId later, so the id is required here for every
            // row that is not NoExposure.
            if((x.Component=="Surety"||x.Component=="TerrorProperty"||x.Component=="TerrorPeople")&&x.Method!="NoExposure"&&string.IsNullOrWhiteSpace(x.GroupId))throw new ArgumentException("A candidate concentration / principal GroupId is required.");
            // Amounts are converted once here, and everything later works on the converted values;
            // WithoutActions and WithAllActions both receive the same net figure.
            losses.Add(new Loss(x,exposure*fx,gross*fx,net*fx)); result.Audit.Add(new(){Area="Catastrophe inputs",RecordId=x.Id,Component=x.Component,Scenario=x.GroupId,Method=x.Method,Exposure=exposure*fx,GrossCharge=gross*fx,WithoutActions=net*fx,WithAllActions=net*fx,Status=IcsCalculationStatus.Complete,Source=x.Source,Note=x.Note+" All values are before management actions; life-like business is restricted to pandemic/terrorism. Market/economy contagion is not included."});
        }catch(ArgumentException e){IcsInsuranceSupport.Problem(result,x.Id,e.Message,IcsIssuePurpose.ActionRequired,"","");}}
        // Only accepted rows are counted, so a component whose rows all failed is also reported as
        // missing.
        foreach(string component in InputComponents){var rows=losses.Where(x=>x.Input.Component==component).ToArray();
            if(rows.Length==0)IcsInsuranceSupport.Problem(result,component,"Required catastrophe component is missing; supply explicit documented NoExposure when appropriate.",IcsIssuePurpose.ActionRequired,"","");
            // A NoExposure row next to other rows is flagged, but all of those rows stay in
            // losses.
            if(rows.Any(x=>x.Input.Method=="NoExposure")&&rows.Length!=1)IcsInsuranceSupport.Problem(result,component,"NoExposure must be the only row for that component.",IcsIssuePurpose.ActionRequired,"","");
        }
        var natural=losses.Where(x=>x.Input.Component=="Natural").ToArray();
        // Zero or several natural rows leave the natural component at zero below.
        if(natural.Length!=1)IcsInsuranceSupport.Problem(result,"Natural","Natural catastrophe needs one GLOBAL annual aggregate distribution across all regions/perils; standalone regional/peril VaRs may not be summed.",IcsIssuePurpose.ActionRequired,"","");
        // Safeguards are demanded only when at least one natural row uses a method other than
        // NoExposure.
        if(natural.Any(x=>x.Input.Method!="NoExposure")){
            // Each number needs exactly one record, so a duplicate confirmed record fails just
            // like a missing one.
            for(int s=1;s<=7;s++){var r=run.IcsCatSafeguards.Where(x=>x.Safeguard==s).ToArray();if(r.Length!=1||!r[0].Confirmed||string.IsNullOrWhiteSpace(r[0].Evidence))IcsInsuranceSupport.Problem(result,$"Safeguard {s}","L2-202 "+SafeguardNames[s-1]+": one confirmed evidence record is required.",IcsIssuePurpose.ActionRequired,"","");}
        }
        // Out-of-range numbers are never matched by the loop above, so they are reported here
        // instead.
        if(run.IcsCatSafeguards.Any(x=>x.Safeguard<1||x.Safeguard>7))IcsInsuranceSupport.Problem(result,"Safeguards","Safeguard number must be 1–7.",IcsIssuePurpose.ActionRequired,"","");
        // Each terrorism part takes its single heaviest concentration. Rows sharing a trimmed,
        // case-insensitive GroupId are summed, the group with the largest gross wins (ties go to
        // the lower ordinal id), and that same group's net is used. Surety keeps the ten
        // principals with the largest penal-sum exposure. It then adds the two largest gross
        // amounts and, separately, the two largest net amounts, which may come from different
        // principals.
        var property=Concentration("TerrorProperty");var people=Concentration("TerrorPeople");var surety=losses.Where(x=>x.Input.Component=="Surety").GroupBy(x=>(x.Input.GroupId??"").Trim(),StringComparer.OrdinalIgnoreCase).Select(g=>new{Id=g.Key,Exposure=g.Sum(x=>x.Exposure),Gross=g.Sum(x=>x.Gross),Net=g.Sum(x=>x.Net)}).OrderByDescending(g=>g.Exposure).ThenBy(g=>g.Id,StringComparer.Ordinal).Take(10).ToArray();var suretyGross=surety.OrderByDescending(x=>x.Gross).Take(2).Sum(x=>x.Gross);var suretyNet=surety.OrderByDescending(x=>x.Net).Take(2).Sum(x=>x.Net);foreach(var s in surety)result.Audit.Add(new(){Area="Surety selection",RecordId=s.Id,Component="Surety",Exposure=s.Exposure,GrossCharge=s.Gross,WithAllActions=s.Net,Method="Top 10 principals by penal sum; take top 2 losses separately for gross/net basis",Status=IcsCalculationStatus.Complete,Source="L2-198"});
        // Only a single natural row counts; otherwise (0,0) is used, and the problem raised
        // earlier stands.
        var natDistribution=natural.Length==1?(natural[0].Gross,natural[0].Net):(0d,0d);
        // These sum every accepted row of the component, with no group selection.
        var pandemic=Component("Pandemic");var mortgage=Component("Mortgage");var trade=Component("TradeCredit");
        // Terrorism adds the property and people selections, which are chosen independently;
        // credit and surety adds mortgage, trade credit and the two surety top-two sums.
        var comps=new (double gross,double net)[]{natDistribution,(property.gross+people.gross,property.net+people.net),pandemic,(mortgage.gross+trade.gross+suretyGross,mortgage.net+trade.net+suretyNet)};
        for(int i=0;i<Components.Length;i++){result.GrossComponents[Components[i]]=comps[i].gross;result.NetComponents[Components[i]]=comps[i].net;result.Module.Components.Add(new IcsChargeComponentResult{Key=Components[i],Label=Components[i],Amount=comps[i].net,Source="L2-186–199"});result.Audit.Add(new(){Area="Catastrophe components",Component=Components[i],GrossCharge=comps[i].gross,WithoutActions=comps[i].net,WithAllActions=comps[i].net,Status=IcsCalculationStatus.Complete,Method="Component prior to independent-component aggregation",Source="L2-186–199"});}
        // Gross and net are each combined with a correlation argument of 0, matching the
        // independent-component aggregation named in the audit; WithoutActions copies the net
        // result.
        result.Gross=IcsInsuranceSupport.Equicorrelation(comps.Select(v=>v.gross),0);result.AfterNonFdbActions=result.WithAllActions=IcsInsuranceSupport.Equicorrelation(comps.Select(v=>v.net),0);result.WithoutActions=result.WithAllActions;
        // Called only after Gross and the action figures have been set on the result.
        IcsInsuranceRecoveries.Calculate(run,result);
        IcsInsuranceSupport.Finish(result,"L2-186 statistics / exposure calculations / scenario outputs / top-principal selection / L2-199 aggregation");
        return result;
        (double gross, double net) Component(string key)
        {var rows=losses.Where(x=>x.Input.Component==key); return (rows.Sum(x=>x.Gross),rows.Sum(x=>x.Net));}
        (double gross, double net) Concentration(string key)
        {var grouped=losses.Where(x=>x.Input.Component==key).GroupBy(x=>(x.Input.GroupId??"").Trim(),StringComparer.OrdinalIgnoreCase).Select(g=>new{Id=g.Key,Gross=g.Sum(x=>x.Gross),Net=g.Sum(x=>x.Net)}).OrderByDescending(g=>g.Gross).ThenBy(g=>g.Id,StringComparer.Ordinal).FirstOrDefault(); if(grouped==null) return(0,0); result.Audit.Add(new IcsInsuranceAuditRow{Area="Catastrophe selection",Component=key,RecordId=grouped.Id,GrossCharge=grouped.Gross,WithAllActions=grouped.Net,Method="Largest gross stressed-loss geographical concentration; same event before/after protection",Status=IcsCalculationStatus.Complete,Source="L2-189–193",Note="Property and people selected separately; no geographic search is inferred from incomplete position data."}); return(grouped.Gross,grouped.Net);}
    }
}
