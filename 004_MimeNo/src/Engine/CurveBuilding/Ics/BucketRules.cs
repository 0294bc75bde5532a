/*
 * Classifies investment assets for spread adjustment and decides whether a portfolio qualifies for
 * the bucket it requests. Eligibility looks each asset up in the fixed Types table. Matching runs
 * a year-by-year cash-flow test, and its MatchingResult feeds Assess, which records each rule as a
 * Pass, Fail or Unknown row and can grant retention from prior-year history. FxMatching,
 * Modulation and MiddleAdjustment are standalone calculations that validate their inputs through
 * Guard. All members are static and share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// Assess sets Requested and Effective to the same value; Grandfathered is true only when
/// eligibility comes from three-year retention and not from the tests.
/// </summary>
public sealed record BucketAssessment(string PortfolioId, string Requested, string Effective,
    bool Eligible, bool Grandfathered, List<ModelRow> Tests);

public static class BucketRules
{
    /// <summary>
    /// The boolean is the Table2Eligible flag. Eligibility finds types by Code with
    /// SingleOrDefault, so a duplicated code would make that lookup throw.
    /// </summary>
    public static readonly InvestmentType[] Types =
    [
        new("Cash","Cash and other liquid assets not for investment purposes",false),
        new("InvestmentIncome","Investment income receivable/accrued",false),new("FixedGovernment","Fixed Interest Government Bonds",true),
        new("FixedCorporate","Fixed interest Corporate Bonds",true),new("FixedMunicipal","Fixed Interest Municipal Bonds",true),
        new("VariableGovernment","Variable Interest Government Bonds",true),new("VariableCorporate","Variable interest Corporate Bonds",true),
        new("VariableMunicipal","Variable Interest Municipal Bonds",true),new("Convertible","Convertible notes",false),
        new("ResidentialMortgage","Residential Mortgage Loans",true),new("NonResidentialMortgage","Non-residential Mortgage Loans",true),
        new("OtherLoan","Other (non-mortgage) Loans",true),new("PolicyholderLoan","Loans to policyholders",true),
        new("RMBS","Residential Mortgage Backed Securities",true),new("CMBS","Commercial Mortgage Backed Securities",true),
        new("Structured","Other structured securities",true),new("ILS","Insurance Linked Securities",false),
        new("Equity","Equities",false),new("HedgeFund","Hedge Funds",false),new("PrivateEquity","Private equity",false),
        new("RealEstate","Real estate (for investment purposes)",false),new("InfrastructureDebt","Infrastructure debt",true),
        new("InfrastructureEquity","Infrastructure equity",false),new("Other","Other investment assets",false)
    ];
    public static bool IsGovernment(ModelRow asset) => asset.S("type") is "FixedGovernment" or "VariableGovernment";
    public static bool BelowRc4(ModelRow asset)
    {
        var rating = asset.S("rating");
        bool unrated = rating is "Unrated" or "Default";
        if (!unrated)
        {
            var numericRating = asset.OptionalNumber("rating");
            // Unrated or Default counts as below RC4; otherwise a rating must exceed 4, and a null
            // number fails the pattern and gives false.
            return numericRating is > 4;
        }
        return true;
    }
    public static string RatingGroup(ModelRow asset)
    {
        // Government assets are grouped before their rating is read, so a rated sovereign still
        // gets GOV.
        if (IsGovernment(asset)) return "GOV";
        var rating = asset.S("rating");
        bool unrated = rating is "Unrated" or "Default";
        if (unrated) return "RC4";
        int r = asset.I("rating", 1, 7);
        // Ratings above 4 collapse to RC4, e.g. rating 6 gives "RC4" and rating 2 gives "RC2".
        return "RC" + Math.Min(4, r);
    }
    public static AssetEligibility Eligibility(ModelRow asset, CurveControl control, string liabilitySpreadBucket)
    {
        var t = Types.SingleOrDefault(t => t.Code == asset.S("type"));
        Guard.Require(t != null, "INVESTMENT_TYPE", asset.S("id")+": unknown investment type "+asset.S("type")+".");
        if (IsGovernment(asset)) Guard.Require(asset.B("centralGovernment"), "SOVEREIGN_CLASS", "Government classification requires central-government issuer/guarantee; municipal debt has its own class.");
        bool liability = asset.S("side") == "Liability";
        bool replication = asset.B("replicationBacking");
        // A non-callable asset passes; a callable one needs callSafe and a callEvidence field.
        bool call = !asset.B("callable") || (asset.B("callSafe") && asset.Has("callEvidence"));
        bool inner = !liability && !replication && t!.Table2Eligible && call;
        // The outer test also requires the control's spread bucket to equal the liability bucket,
        // and admits government assets only when the reference type is Swap.
        bool outer = !liability && !replication && asset.B("spreadSensitive") && control.SpreadBucket==liabilitySpreadBucket &&
                     (!IsGovernment(asset)||control.ReferenceType=="Swap");
        // The reason names the first failing condition in the order liability, replication, Table
        // 2, call; the outer-bucket conditions never change the text.
        string why = liability?"Financial liability; not a backing investment.":replication?"Replication backing excluded from adjustment.":!t!.Table2Eligible?"Excluded by L2-72 / Table 2.":!call?"Callable: no-loss/matching evidence absent; pre-first-call flows only for Middle matching.":"Eligible for spread adjustment.";
        // The fourth flag also admits Cash even though it is not Table 2 eligible; the rating
        // group is filled only for inner-eligible assets.
        return new(asset.S("id"), t.Table2Eligible, inner, !liability && !replication && (t.Table2Eligible || t.Code == "Cash"),
            !liability, outer, asset.B("irSensitive") && !asset.B("capitalExcluded"), inner && !IsGovernment(asset), inner?RatingGroup(asset):"", why);
    }
    public static MatchingResult Matching(double[] assets, double[] liabilities, double[] premiums, int lot, int lifetime, string policy, int? testEnd = null)
    {
        int horizon = testEnd ?? lifetime;
        // Index 0 is time zero, so arrays need more entries than the horizon value, which defaults
        // to lifetime.
        Guard.Require(assets.Length==liabilities.Length && assets.Length==premiums.Length && assets.Length>horizon,"MATCH_DIMENSION","Matching arrays must include time zero through the test horizon.");
        Guard.Require(policy is "TotalToLOT" or "CumulativeLiabilities","MATCH_POLICY","Select TotalToLOT or CumulativeLiabilities.");
        // The denominator sums outflows from time zero through min(lot, lifetime) inclusive, e.g.
        // lot 10 and lifetime 8 sum the first 9 entries.
        double total=liabilities.Take(Math.Min(lot,lifetime)+1).Sum(); Guard.Require(total>0,"MATCH_DENOMINATOR","Positive liability outflows through LOT are required.");
        double rem=0,carry=0,cumL=0; int? failure=null; var rows=new List<ModelRow>();
        for(int t=0;t<assets.Length;t++)
        {
            Guard.Number(assets[t],"Matching inflow",double.NegativeInfinity,double.PositiveInfinity);
            Guard.Number(liabilities[t],"Liability outflow",0,double.PositiveInfinity);
            Guard.Number(premiums[t],"Premium inflow",0,double.PositiveInfinity);
            // rem is the running net cash position; carry adds shortfalls from year 1 onward only.
            var net=assets[t]+premiums[t]-liabilities[t]; rem+=net; if(t>0)carry+=Math.Max(0,-net); cumL+=liabilities[t];
            // With no cumulative liabilities yet, a positive carry gives an infinite ratio, which
            // the row stores as null.
            double ratioT=carry/total, ratioC=cumL>0?carry/cumL:(carry>0?double.PositiveInfinity:0),
                   metric=policy=="TotalToLOT"?ratioT:ratioC;
            // Only the first failure inside the horizon is recorded; rows are still produced for
            // every year.
            bool pass=rem>=-1e-8 && metric<=.1+1e-12; if(t<=horizon && !pass && failure==null) failure=t;
            rows.Add(ModelRow.Of(("year",t),("assetInflow",assets[t]),("premium",premiums[t]),("liabilityOutflow",liabilities[t]),("netFlow",net),
                ("remainingCash",rem),("carryUsed",carry),("ratioTotal",ratioT),("ratioCumulative",double.IsFinite(ratioC)?ratioC:null),("passed",pass)));
        }
        // Eligible years stop one before the first failure, e.g. a failure in year 5 gives 4. The
        // ratio is capped at 1, so 8 of 10 gives 0.8.
        int eligible=failure==null?horizon:Math.Max(0,failure.Value-1);
        return new(eligible,Math.Min(eligible/(double)Math.Min(lot,lifetime),1),failure,total,policy,lifetime,rows,[]);
    }
    public static (double hedged, double unhedged) FxMatching(double amount, double cost, string mode, double stress, double? interval, bool approved, string bucket)
    {
        Guard.Number(amount,"Asset cash flow",double.NegativeInfinity,double.PositiveInfinity); Guard.Number(cost,"Hedge cost",0,double.PositiveInfinity); Guard.Number(stress,"Currency stress",0,1);
        // A same-currency or fully hedged flow counts entirely as hedged, net of cost.
        if(mode is "SameCurrency"or"Full") return(amount-cost,0);
        if(bucket=="Top")return(0,amount);
        if(mode=="Rolling"){
            Guard.Require(interval>=1,"HEDGE_INTERVAL","The selected literal interval convention requires at least one month between rolling hedge replacements.");
            // The unhedged share is half the stress, capped at 0.2, e.g. stress 0.3 gives 0.15. A
            // null interval makes the comparison false, so the Require fails.
            double w=Math.Min(.5*stress,.2);return((amount-cost)*(1-w),(amount-cost)*w);}
        // The stress share is applied to the gross amount with no hedge cost deducted.
        if(mode=="GwsException"){Guard.Require(approved,"HEDGE_APPROVAL","GWS exception evidence is required for unhedged matching.");return(amount*(1-stress),amount*stress);}
        return(0,amount);
    }
    public static ModulationResult Modulation(double asset,double liability,double generalWeight,double tom=0,double middleWeight=0)
    {
        Guard.Number(asset,"Asset PVBPU");Guard.Number(liability,"Liability PVBPU");Guard.Number(generalWeight,"General weight",0,1);Guard.Number(tom,"TOM",0,1);Guard.Number(middleWeight,"Middle weight",0,1);
        // With liability 100, general weight 1, TOM 0.5 and middle weight 1: dg = 80 and dm =
        // 100·(0.45 + 0.4) = 85.
        double dg=liability*.8*generalWeight,dm=liability*(tom*.9*middleWeight+.8*generalWeight*(1-tom));
        // A negative liability sensitivity or zero weights make a denominator non-positive and
        // throw.
        Guard.Require(dg>0&&dm>0,"MODULATION_DENOMINATOR","Non-positive modulation denominator. No automatic zero/one is substituted; review sensitivities and weights.");
        // Raw ratios are returned alongside their versions clamped to [0,1].
        return new(asset,liability,generalWeight,middleWeight,tom,dg,dm,asset/dg,asset/dm,Math.Clamp(asset/dg,0,1),Math.Clamp(asset/dm,0,1));
    }
    public static double MiddleAdjustment(double gross,double wamp,double tom,double omegaG,double omegaM)
        => Math.Max(.8*omegaG*gross,omegaM*(.8*gross*(1-tom)+.9*wamp*tom));
    public static BucketAssessment Assess(ModelRow p,MatchingResult matching,double ceRf,double ceGb,double assetValue,double premiumSum,List<ModelRow> history,int year)
    {
        string requested=p.S("bucket"); var tests=new List<ModelRow>();
        void add(string rule,bool? pass,string detail)=>tests.Add(ModelRow.Of(("rule",rule),("status",pass==null?"Unknown":pass.Value?"Pass":"Fail"),("detail",detail)));
        // A General request is eligible at once, with no further tests.
        if(requested=="General"){add("L2-71",true,"General Bucket requested.");return new(p.S("id"),requested,requested,true,false,tests);}
        // Any value other than "Pass" or "Fail" gives Unknown, which blocks eligibility because
        // only Pass counts.
        bool? Bool(string field)=>p.S(field)=="Pass"?true:p.S(field)=="Fail"?false:null;
        add("Separate management",Bool("separateManaged"),"L2-66(b)/L2-68(a). No legal ring-fencing is inferred.");
        add("Surrender at reporting date",Bool("surrenderCurrent"),"Surrender value does not exceed identified assets, or no surrender option.");
        add("No prohibited unbundling",Bool("noUnbundling"),"L2-67/L2-69; optional premiums must be split upstream when permitted.");
        // Top gets its own four tests; any other requested bucket falls into the else branch.
        if(requested=="Top")
        {
            add("Annuities in payment",Bool("topAnnuity"),"L2-66(a).");
            add("Surrender at all future dates",Bool("surrenderFuture"),"L2-66(e).");
            add("No future premiums",p.S("premiumMode")=="None"&&premiumSum==0,"L2-66(d): contractual terms and actual cash flows.");
            add("Cash-flow matching through LOT",matching.Failure==null,"L2-66(c): remaining cash and 10% carry-forward test.");
        }else
        {
            // Unknown when lapseCharge is missing or the risk-free CE is not positive.
            add("Lapse charge at most 5% of RF CE",p.Has("lapseCharge")&&ceRf>0?p.N("lapseCharge")/ceRf<=.05+1e-12:null,$"Lapse={p.S("lapseCharge")}; risk-free CE={ceRf}.");
            add("Asset value strictly exceeds General CE",assetValue>ceGb,$"All identified assets={assetValue}; General CE={ceGb}. Equality fails.");
            add("Permitted future premiums",p.S("premiumMode")=="None"?premiumSum==0:p.S("premiumMode")is"Fixed"or"Discretionary",
                "L2-68(e).");
        }
        // Retention needs Middle, substantialChange stored as boolean false, noUnbundling Pass,
        // and an eligible history row for each of the three preceding years.
        bool retained=requested=="Middle"&&p.TryGetValue("substantialChange",out var sc)&&sc is false&&p.S("noUnbundling")=="Pass"&&Enumerable.Range(1,3).All(y=>history.Any(h=>h.S("portfolioId")==p.S("id")&&h.N("year")==year-y&&h.B("eligible")));
        // Computed before the retention row is added, so that row never affects this result.
        bool eligible=tests.All(t=>t.S("status")=="Pass");
        if(retained&&!eligible) add("Three-year retention",true,"L2-70: all three preceding years; no substantial change. Current breaches remain visible.");
        return new(p.S("id"),requested,requested,eligible||retained,retained&&!eligible,tests);
    }
}
