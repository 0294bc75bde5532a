/*
 * Projects stressed liability cash flows for LICAT capital runs. Kind maps a liability's product
 * label to a model kind. Project then steps a shrinking in-force population forward at the payment
 * frequency, applies the LicatShock factors for each projection year, builds the cash flows for
 * that kind and discounts them with CanadaMath.DiscountFactor. CededShare supplies the retained
 * share used to scale the results, and LicatProjection gathers the totals and first-year figures.
 * LicatShock.None leaves every factor at one and every addition at zero, which gives the
 * unstressed base.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

/// <summary>LICAT stresses: multiplicative factors by projection year on the supplied bases, plus additive stresses.</summary>
public sealed class LicatShock
{
  /// <summary>
  /// Each factor function receives the completed projection year (0 in the first year) and
  /// multiplies the base rate; the defaults return 1, so an unset stress changes nothing.
  /// </summary>
  public Func<int, double> Mortality { get; init; } = _ => 1;
  /// <summary>
  /// Added to q after the multiplicative factor, and only while the completed year is 0.
  /// </summary>
  public double FirstYearMortalityAddition { get; init; }
  public Func<int, double> Improvement { get; init; } = _ => 1;
  /// <summary>
  /// Added to the shocked improvement rate inside the survivor loop, and the sum is clamped to
  /// 0..0.99.
  /// </summary>
  public double ImprovementAddition { get; init; }
  public Func<int, double> Lapse { get; init; } = _ => 1;
  public double FirstYearLapseAddition { get; init; }
  public Func<int, double> Expense { get; init; } = _ => 1;
  public double ExpenseInflationAddition { get; init; }
  public Func<int, double> Incidence { get; init; } = _ => 1;
  public Func<int, double> Recovery { get; init; } = _ => 1;
  /// <summary>
  /// Read only by the Morbidity branch, where it escalates the disability benefit.
  /// </summary>
  public double EscalationAddition { get; init; }
  /// <summary>
  /// Shared default instance; its init-only properties cannot change after construction.
  /// </summary>
  public static readonly LicatShock None = new();
}

/// <summary>Present values, first-year claims and premiums, and mortality exposure of one stressed projection.</summary>
public sealed class LicatProjection
{
  /// <summary>
  /// Retained value, equal to GrossPresentValue × (1 − ceded share).
  /// </summary>
  public double PresentValue { get; set; }
  public double GrossPresentValue { get; set; }
  /// <summary>
  /// Present value of outflows only, with premiums and separate charges left out and no ceded
  /// reduction.
  /// </summary>
  public double OutflowPresentValue { get; set; }
  public double DividendsPresentValue { get; set; }
  public double FirstYearExpectedClaims { get; set; }
  /// <summary>Mortality V factor: first-year in-force·q(1-q)·(net amount)².</summary>
  public double MortalityVarianceExposure { get; set; }
  public double FaceAmount { get; set; }
  public double FirstYearPremiums { get; set; }
  public double FirstYearMortalityRate { get; set; }
  public double InForce { get; set; }
  public int Years { get; set; }
}

/// <summary>Liability-model engines: model-kind routing, reinsurance ceded share and present values under a stress.</summary>
public static class LicatLiabilityModel
{
  /// <summary>Model-kind routing for an insurance-component projection. Without such a projection only P&amp;C business is routed.</summary>
  public static LicatModelKind Kind(LiabilityInput liability, string product)
  {
    // The mode is trimmed and compared case-insensitively. A policy count that is zero, negative
    // or NaN also takes the fallback, because !(x>0) is true for NaN.
    var term=liability.InsuranceTerms;
    if(term is null||!string.Equals(term.ProjectionMode?.Trim(),"Insurance component projection",StringComparison.OrdinalIgnoreCase)||!(term.PolicyCount>0))return product=="Property and casualty business"?LicatModelKind.PropertyCasualty:LicatModelKind.None;
    // Any unlisted label maps to None, and Project turns None into zero cash flow.
    var kind=product switch
    {
      "Payout annuity — non-registered" or "Deferred / accumulation annuity" or "Payout annuity — registered" => LicatModelKind.Annuity,
      "Individual life insurance" or "Group life insurance" => LicatModelKind.Protection,
      "Participating life insurance" => LicatModelKind.Participating,
      "Universal life / segregated fund" => LicatModelKind.UniversalLife,
      "Other accident and sickness" or "Disability income" or "Critical illness" or "Long-term care" => LicatModelKind.Morbidity,
      "Property and casualty business" => LicatModelKind.PropertyCasualty,
      _ => LicatModelKind.None
    };
    return kind;
  }
  /// <summary>Ceded share of the mortality/claim load under the treaty type (only proportional treaties reduce
  /// gross claims pro rata; for other treaties the share is nil).</summary>
  public static double CededShare(InsuranceLiabilityTermsInput t)
  {
    // A null treaty type becomes empty, so it never counts as proportional.
    var treaty=(t.ReinsuranceTreatyType??string.Empty).Trim();
    var proportional=treaty.Equals("Quota share",StringComparison.OrdinalIgnoreCase)||treaty.Equals("Surplus",StringComparison.OrdinalIgnoreCase)
      ||treaty.Equals("Longevity reinsurance / swap",StringComparison.OrdinalIgnoreCase)||treaty.Equals("Facultative / other",StringComparison.OrdinalIgnoreCase);
    // A NaN or infinite share gives 0. A share of 1.3 clamps to 1, and −0.2 clamps to 0.
    return proportional&&double.IsFinite(t.CededShare)?Math.Clamp(t.CededShare,0,1):0;
  }
  /// <summary>Whether the treaty is non-proportional (excess of loss / stop loss / catastrophe XL).</summary>
  public static bool NonProportionalTreaty(InsuranceLiabilityTermsInput t)
  {
    var treaty=(t.ReinsuranceTreatyType??string.Empty).Trim();
    return treaty.Equals("Excess of loss",StringComparison.OrdinalIgnoreCase)||treaty.Equals("Stop loss",StringComparison.OrdinalIgnoreCase)||treaty.Equals("Catastrophe XL",StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>Present value of the reserve under one stress; net recognises only the cedant's retention.</summary>
  public static LicatProjection Project(RunModel run,LiabilityInput l,LicatModelKind kind,LicatShock shock,double discountRate,bool net=true)
  {
    // InsuranceTerms must be non-null; the null-forgiving operator skips the check.
    var t=l.InsuranceTerms!;var out_=new LicatProjection();
    // When net is false, ceded is 0, so PresentValue equals GrossPresentValue.
    var ceded=net?CededShare(t):0d;var gross=1d-ceded;
    // d is the number of steps per year; any frequency other than 1, 2, 4 or 12 falls back to
    // annual.
    var freq=l.PaymentFrequency;var d=freq is 1 or 2 or 4 or 12?l.PaymentFrequency:1;
    // Years from the valuation date to the boundary, or NaN when there is no boundary date; 730.5
    // days gives 2.0.
    var boundaryYear=t.ContractBoundaryDate.HasValue?Math.Max(0,(t.ContractBoundaryDate.Value.Date-run.ValuationDate.Date).TotalDays/365.25):double.NaN;
    bool term=t.ProductArchetype.Equals("Term protection",StringComparison.OrdinalIgnoreCase);
    bool deferred=t.ProductArchetype.Equals("Deferred annuity",StringComparison.OrdinalIgnoreCase);
    double years=Math.Max(1,Math.Min(200,t.ProjectionYears));
    // Term protection is cut at the boundary: a 20-year projection with a boundary at 7.5 runs 7.5
    // years.
    if(term&&double.IsFinite(boundaryYear)&&boundaryYear>0)years=Math.Min(years,boundaryYear);
    // At 7.5 years annual, n = 8 and tAfter caps the last step at half a year. The epsilon stops
    // float error from adding a step.
    var n=(int)Math.Ceiling(years*d-1e-9);
    double inForce=t.PolicyCount,disabled=kind==LicatModelKind.Morbidity&&double.IsFinite(t.InitiallyDisabled)?Math.Max(0,t.InitiallyDisabled):0;
    double survivor=1d;int survivorAge=0;
    double improvement=Math.Clamp(t.AnnualMortalityImprovement+t.LongevityImprovement,0d,0.99);
    double pv=0,grossPv=0,divPv=0;out_.Years=(int)Math.Ceiling(years);
    var paths=LiabilityProductModel.RegimePaths.Of(run,l);
    // Regime paths apply only when both the model kind and the path flag match; otherwise they are
    // null and the benefit falls back.
    var participating=kind==LicatModelKind.Participating&&paths is {Participating:true}?paths:null;
    var unitLinked=kind==LicatModelKind.UniversalLife&&paths is {UnitLinked:true}?paths:null;
    var indexed=kind==LicatModelKind.Annuity&&paths is {Indexed:true}?paths:null;
    for(var k=1;k<=n;k++)
    {
      // With d=4 and k=3, tBefore=0.5, tAfter=0.75 and dt=0.25.
      var tBefore=(double)(k-1)/d;var tAfter=Math.Min(years,(double)k/d);var dt=tAfter-tBefore;
      if(dt<=1e-12)break;
      // The epsilon keeps a year start such as 2.9999999 from flooring into the previous year.
      var completedYear=(int)Math.Floor(tBefore+1e-10);
      // survivorAge persists across steps, so each completed year compounds exactly one
      // improvement factor.
      for(;survivorAge<completedYear;survivorAge++)survivor*=1-Math.Clamp(improvement*shock.Improvement(survivorAge)+shock.ImprovementAddition,0,0.99);
      var age=t.InitialAverageAge+completedYear;
      // Mortality rises 6% a year above age 60: a base of 0.001 at age 65 becomes about 0.00134.
      var rate=t.MortalityRate*survivor*Math.Pow(1.06,Math.Max(0,age-60));
      // q is forced to 1 at the maximum age.
      var q=LiabilityProductModel.AtMaximumAge(age)?1d:Math.Clamp(rate*shock.Mortality(completedYear)+(completedYear==0?shock.FirstYearMortalityAddition:0),0,1);
      var withdraw=Math.Clamp(t.LapseRate*shock.Lapse(completedYear)+(completedYear==0?shock.FirstYearLapseAddition:0),0,1);
      var expenseShock=shock.Expense(completedYear);
      // Annual rates become step probabilities: q=0.12 over dt=0.25 gives 1−0.88^0.25 ≈ 0.0315.
      // Surrenders act only on the lives left after deaths.
      var start=inForce;var deaths=start*(1-Math.Pow(1-q,dt));var surrenders=(start-deaths)*(1-Math.Pow(1-withdraw,dt));
      // The benefit is chosen in this order: indexed pension, participating account, flat
      // unit-linked guarantee, then the escalated guarantee.
      var benefit=indexed?.Pension(t.GuaranteedBenefitPerPolicy,tBefore,0)
        ?? participating?.Account(tAfter)
        ?? (unitLinked!=null?t.GuaranteedBenefitPerPolicy
          :t.GuaranteedBenefitPerPolicy*Math.Pow(1+l.AnnualEscalation,tBefore));
      // deferralYears is the part of the step before the boundary, and premiums are earned only
      // there; with no boundary date it is 0, so no premium is earned.
      var deferralYears=double.IsFinite(boundaryYear)?Math.Max(0,Math.Min(tAfter,boundaryYear)-tBefore):0d;double cashFlow;var claimsCashFlow=0d;double dividends=0;
      switch(kind)
      {
        case LicatModelKind.Annuity:
          inForce=Math.Max(0,start-deaths-surrenders);
          // Annuity payments start only after the deferral period, and a deferred premium window
          // ends at the earlier of the boundary and the deferral end.
          var atRisk=Math.Max(0,tAfter-Math.Max(tBefore,(double)(deferred?t.DeferralYears:0)));if(deferred&&double.IsFinite(boundaryYear))deferralYears=Math.Max(0,Math.Min(Math.Min(tAfter,boundaryYear),t.DeferralYears)-tBefore);
          // Exposure is the average of in-force at the start and end of the step.
          var exposure=(start+inForce)*0.5;
          var annuityClaims=inForce*benefit*atRisk;
          var surrenderOutgo=surrenders*benefit*t.SurrenderValuePercent;
          var premiumIncome=exposure*t.PremiumPerPolicy*deferralYears;
          var expenses=exposure*t.ExpensePerPolicy*Math.Pow(1+t.ExpenseInflationRate+shock.ExpenseInflationAddition,tBefore)*dt*expenseShock;
          cashFlow=annuityClaims+surrenderOutgo+expenses-premiumIncome;
          claimsCashFlow=annuityClaims+surrenderOutgo+expenses;
          // Steps k ≤ d make up the first projection year.
          if(k<=d)out_.FirstYearPremiums+=premiumIncome;
          break;
        case LicatModelKind.Protection:
        case LicatModelKind.Participating:
          inForce=Math.Max(0,start-deaths-surrenders);
          exposure=(start+inForce)*0.5;
          // Participating business without regime paths grows its benefit by the non-negative
          // discretionary rate.
          var blendedBenefit=participating!=null?benefit:kind==LicatModelKind.Participating?benefit*Math.Pow(1+Math.Max(0,t.DiscretionaryBenefitRate),tBefore):benefit;
          var guaranteedBenefit=participating?.Guaranteed(tAfter)??benefit;
          var death=deaths*blendedBenefit;var surrender=surrenders*blendedBenefit*t.SurrenderValuePercent;
          premiumIncome=exposure*t.PremiumPerPolicy*deferralYears;
          expenses=exposure*t.ExpensePerPolicy*Math.Pow(1+t.ExpenseInflationRate+shock.ExpenseInflationAddition,tBefore)*dt*expenseShock;
          // The final step pays maturity on every policy still in force.
          var maturity=kind==LicatModelKind.Participating&&k==n?inForce*blendedBenefit:0;
          cashFlow=death+surrender+expenses+maturity-premiumIncome;
          claimsCashFlow=death+surrender+expenses+maturity;
          // Dividends are the non-guaranteed share of payouts: with blended 110 and guaranteed
          // 100, 10/110 of death, surrender and maturity.
          if(kind==LicatModelKind.Participating)dividends=Math.Max(0,blendedBenefit-guaranteedBenefit)/Math.Max(1e-12,blendedBenefit)*(death+surrender+maturity);
          if(k<=d){out_.FirstYearPremiums+=premiumIncome;out_.FirstYearExpectedClaims+=deaths*blendedBenefit*gross;}
          break;
        case LicatModelKind.UniversalLife:
          inForce=Math.Max(0,start-deaths-surrenders);
          exposure=(start+inForce)*0.5;
          var fund=unitLinked?.Account(tAfter)??t.UnitLinkedFundValuePerPolicy;
          var separateCharge=exposure*(unitLinked?.Account(tBefore)??fund)*t.UnitLinkedAnnualChargeRate*dt;
          expenses=exposure*t.ExpensePerPolicy*Math.Pow(1+t.ExpenseInflationRate+shock.ExpenseInflationAddition,tBefore)*dt*expenseShock;
          // Death pays only the amount by which the benefit exceeds the fund.
          var netDeathPayable=deaths*Math.Max(0,benefit-fund);
          cashFlow=expenses+netDeathPayable-separateCharge;
          // Fund payouts go into the outflow present value only, not into cashFlow.
          var claims=deaths*fund+surrenders*fund*Math.Clamp(t.SurrenderValuePercent,0,1)+(k==n?inForce*fund:0);
          claimsCashFlow=expenses+netDeathPayable+claims;
          if(k<=d)out_.FirstYearExpectedClaims+=netDeathPayable*gross;
          break;
        case LicatModelKind.Morbidity:
          var incidence=Math.Clamp(t.MorbidityIncidenceRate*shock.Incidence(completedYear),0,1);
          var recovery=Math.Clamp(t.MorbidityRecoveryRate*shock.Recovery(completedYear),0,1);
          var watch=Math.Max(0,start-deaths-surrenders);
          // Healthy survivors move into disability at the incidence rate. Disabled lives leave
          // through recovery and mortality, and new cases are added at the end of the step.
          var fallIll=watch*(1-Math.Pow(1-incidence,dt));inForce=Math.Max(0,watch-fallIll);
          var entrants=disabled;
          disabled=disabled*Math.Pow(1-recovery,dt)*Math.Pow(1-q,dt)+fallIll;
          exposure=(start+inForce)*0.5;
          // The benefit is paid on the average disabled count at the start and end of the step.
          var paid=(entrants+disabled)*0.5*(t.DisabilityBenefitPerPolicy*Math.Pow(1+l.AnnualEscalation+shock.EscalationAddition,tBefore))*dt;
          premiumIncome=exposure*t.PremiumPerPolicy*deferralYears;
          expenses=(exposure+(entrants+disabled)*0.5)*t.ExpensePerPolicy*Math.Pow(1+t.ExpenseInflationRate+shock.ExpenseInflationAddition,tBefore)*dt*expenseShock;
          var lapseOutgo=surrenders*benefit*t.SurrenderValuePercent;
          cashFlow=paid+expenses+lapseOutgo+deaths*benefit-premiumIncome;
          claimsCashFlow=paid+expenses+lapseOutgo+deaths*benefit;
          if(k<=d){out_.FirstYearPremiums+=premiumIncome;out_.FirstYearExpectedClaims+=paid*gross;}
          break;
        default:cashFlow=0d;break;
      }
      if(k==1){
        out_.FirstYearMortalityRate=q;
        // Net amount at risk per policy after cession; for universal life it is the excess over
        // the fund.
        var netPartExposure=Math.Max(0d,kind==LicatModelKind.UniversalLife?Math.Max(0,benefit-t.UnitLinkedFundValuePerPolicy):benefit)*gross;
        // First-year in-force×q(1-q) of the net amount at risk, no billing-frequency split.
        if(kind is LicatModelKind.Protection or LicatModelKind.Participating or LicatModelKind.UniversalLife){out_.MortalityVarianceExposure=start*q*(1-q)*netPartExposure*netPartExposure;out_.FaceAmount=start*netPartExposure;}
        // Morbidity in-force also counts the initially disabled lives.
        out_.InForce=start+(kind==LicatModelKind.Morbidity?Math.Max(0,t.InitiallyDisabled):0);
      }
      // Each step's flows are discounted from its end time.
      var df=CanadaMath.DiscountFactor(discountRate,tAfter);
      pv+=cashFlow*df;grossPv+=claimsCashFlow*df;divPv+=dividends*df;
    }
    out_.GrossPresentValue=pv;out_.PresentValue=pv*(1-ceded);
    out_.OutflowPresentValue=grossPv;out_.DividendsPresentValue=divPv*(1-ceded);
    return out_;
  }
}
