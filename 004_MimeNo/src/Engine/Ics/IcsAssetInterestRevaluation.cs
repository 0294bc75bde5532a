/*
 * Revalues one asset under interest-rate stress by repricing its own cashflows on four ICS curves:
 * a base curve plus mean-reversion, up and down scenarios. Asset checks the inputs, picks a
 * complete curve family, reprices on the base curve and requires it to match the shared valuation.
 * Each stressed value is then shifted by that same small reconciliation gap. Missing provenance,
 * curve extension or model limits mark the row Partial but keep values. Failures of the caught
 * exception types clear the stressed values. The run, market curves and ICS curves are shared
 * through the fields set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeNo.Models;
namespace MimeNo.Engine.Ics;
/// <summary>Fair-value interest revaluation for assets.
/// <para>Uses each asset’s own cashflow schedule or supported pricing model. MR/LU/LD moves the published
/// spot RFR; asset credit/FX assumptions remain unchanged.
/// The solved Base spread is fixed. No modified duration is
/// used anywhere. A result is Complete only when the pure RFR-family curves are complete and sourced.</para></summary>
internal sealed class IcsAssetInterestRevaluation
{
    /// <summary>
    /// The run and both curve sets are fixed per instance, so one instance serves every asset of
    /// the same run.
    /// </summary>
    private RunModel dmo; private readonly CurveSet _market; private readonly IcsCurveSet _ics;
    public IcsAssetInterestRevaluation(RunModel run) { dmo = run; _market = new CurveSet(dmo.Curves, false); _ics = IcsCurveSet.ForRun(dmo, true); }
    /// <summary>
    /// The returned row starts as Complete and is downgraded by Partial or the catch block. When
    /// trace is given, every discounted flow of every scenario, base included, is appended to it.
    /// </summary>
    internal IcsAssetInterestAuditRow Asset(AssetInput asset, AssetResult valued, List<ItemDiscountedCashflow>? trace=null)
    {
        var audit=new IcsAssetInterestAuditRow{AssetId=asset.Id,AssetName=asset.Name,Currency=asset.Currency,BaseValue=valued.BaseValue,Status=IcsCalculationStatus.Complete,PricingMethod="Full cashflow/model revaluation (no duration)",Source="Asset pricing terms and fixed Base spread calibration"};
        try
        {
            // A non-finite Base value or solved spread stops the asset before any curve work.
            RequireFinite(valued.BaseValue,"Asset Base value"); RequireFinite(valued.SolvedValuationSpread,"Solved pricing spread");
            // The FX rate multiplies every scenario PV, so a zero, negative or non-finite rate is
            // rejected.
            double fx=FxConverter.Rate(dmo,asset.Currency,dmo.ReportingCurrency); if(!double.IsFinite(fx)||fx<=0) throw new InvalidOperationException("A positive finite asset FX conversion rate is required.");
            bool explicitFlows=CashflowSpecificationTypes.IsExplicit(asset.ValuationCashflowSource);
            // Funds, and assets with neither an explicit schedule nor a fixed-income model, end
            // here with no stressed values.
            if(asset.IsFund || (!explicitFlows && !SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset))) throw IcsBusinessDiagnostics.CoverageGap("No supported direct-asset pricing model or explicit cashflow schedule. No duration fallback is applied.","IR_MODEL_UNSUPPORTED","Interest revaluation is not supported for this instrument without a cashflow schedule.");
            ValidateTerms(asset,explicitFlows);
            // Each family curve's points are checked up front, so a bad stress curve fails before
            // any pricing.
            var family=SelectFamily(asset.Currency,audit); var nodes=family.ToDictionary(t=>t,t=>ValidateCurve(asset.Currency,t));
            // Carry the supplied curve sources into the row.
            audit.Source+=" | "+string.Join(" | ",nodes.Values.SelectMany(x=>x).Select(x=>x.Source).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct());
            // Provenance gaps only downgrade the row to Partial; pricing still goes ahead. A point
            // counts only if its as-of date equals the valuation date to the day.
            if(family.Any(t=>!_ics.HasGovernedCurve(asset.Currency,t,IcsLiabilityBucket.General,"")||nodes[t].Any(x=>!x.AsOfDate.HasValue||x.AsOfDate.Value.Date!=dmo.ValuationDate.Date))) Partial(audit,"Interest-curve source/as-of-date provenance is missing or does not match the valuation date.","IR_CURVE_EVIDENCE","Supply interest curves with a source and the valuation date.");
            var market=dmo.Curves.Where(x=>x.Regime==dmo.Regime&&x.Currency.Equals(asset.Currency,StringComparison.OrdinalIgnoreCase)&&x.CurveType==CurveType.MarketSwap&&x.Scenario==CurveScenario.Base).ToArray();
            // The Base MarketSwap points for this regime and currency must be non-empty, finite,
            // above -100% and unique in tenor. Otherwise the whole asset fails.
            if(market.Length==0||market.Any(x=>!double.IsFinite(x.TenorYears)||x.TenorYears<0||!double.IsFinite(x.Rate)||x.Rate<=-1)||market.Select(x=>x.TenorYears).Distinct().Count()!=market.Length) throw new InvalidOperationException("Base MarketSwap curve is missing, invalid or has duplicate tenors.");
            // The Base spread is reused unchanged in every scenario, so only the RFR displacement
            // moves the yield.
            double spread=valued.SolvedValuationSpread; audit.PricingSpread=spread;
            var pricingCurves=_market.WithAssetDiscountAdjustment((_,_)=>0.0); var rateCache=new Dictionary<(IcsCurveType,double),double>();
            double PricingRate(IcsCurveType type,double t)
            {
                // The cache key is the exact (curve, tenor) pair, so each tenor is looked up and
                // domain-checked once per curve.
                if(rateCache.TryGetValue((type,t),out var cached)) return cached;
                // The domain runs from the first to the last point tenor, with 1e-10 of slack
                // either side. A tenor outside it marks an approximation but still returns a rate.
                var x=nodes[type]; if(t<x[0].TenorYears-1e-10||t>x[^1].TenorYears+1e-10) { audit.UsesApproximation=true; Partial(audit,"Payment/exercise tenor exceeds the supplied curve domain; endpoint-flat continuation is an explicit approximation. Supply the full curve horizon or a materiality assessment.","IR_CURVE_EXTENSION","Curve endpoint rates are held flat outside the supplied tenor range.",true); }
                double value=_ics.Rate(asset.Currency,type,t,IcsLiabilityBucket.General,""); rateCache[(type,t)]=value; return value;
            }
            // The displacement is the scenario rate minus the family base rate at t, so the base
            // curve itself always gives zero. The projection and discount rates built from it are
            // only checked here; the function returns the plain delta.
            double DeltaRate(IcsCurveType type,double t) { double delta=PricingRate(type,t)-PricingRate(family[0],t); double projected=pricingCurves.MarketSwapRate(dmo.Regime,asset.Currency,CurveScenario.Base,t)+delta; if(!double.IsFinite(projected)||projected<=-1) throw new InvalidOperationException("Base/stressed projection rates must be finite and greater than -100%."); double discount=pricingCurves.AssetDiscountRate(dmo.Regime,asset.Currency,CurveScenario.Base,t,spread)+delta; if(!double.IsFinite(discount)||discount<=-1) throw new InvalidOperationException("Base/stressed asset discount rates must be finite and greater than -100%, including exercise dates."); return delta; }
            double Present(IcsCurveType type,bool stressed,out int count)
            {
                // The base call passes no delta function, so flows are generated unstressed.
                // Stressed calls let the pricing model regenerate flows with the displacement
                // applied.
                Func<double,double> delta=t=>DeltaRate(type,t); var flows=SolvencyCalculationEngine.AssetCashflowsForRevaluation(dmo,asset,pricingCurves,spread,stressed?delta:null); if(flows.Count==0) throw new InvalidOperationException("No pricing cashflows are available; no duration fallback is applied."); count=flows.Count; double sum=0;
                foreach(var cf in flows)
                {
                    // Any flow outside 0 to 500 years, or with a non-finite value, fails the whole
                    // asset.
                    if(!double.IsFinite(cf.TimeYears)||cf.TimeYears<0||cf.TimeYears>500||!double.IsFinite(cf.Amount)) throw new InvalidOperationException("Pricing cashflows require finite amounts and finite times in [0, 500] years.");
                    // Flows at time zero are taken at face value with discount factor 1.
                    if(cf.TimeYears==0) { sum+=cf.Amount; trace?.Add(new ItemDiscountedCashflow(type.ToString(),asset.Currency,0,cf.Amount,0,1,cf.Amount)); }
                    else { double rate=pricingCurves.AssetDiscountRate(dmo.Regime,asset.Currency,CurveScenario.Base,cf.TimeYears,spread)+delta(cf.TimeYears); double value=cf.Amount/Math.Pow(1+rate,cf.TimeYears); sum+=value; trace?.Add(new ItemDiscountedCashflow(type.ToString(),asset.Currency,cf.TimeYears,cf.Amount,rate,1/Math.Pow(1+rate,cf.TimeYears),value)); }
                }
                // The sum is in asset currency until multiplied by fx, which gives the
                // reporting-currency PV.
                sum*=fx; RequireFinite(sum,"Revalued asset PV"); return sum;
            }
            // The base PV is recorded before the tolerance check, so the difference shows in the
            // row even when reconciliation fails.
            double baseModel=Present(family[0],false,out int baseCount); audit.ModelBaseValue=baseModel; audit.BaseCashflowCount=baseCount; audit.BaseReconciliationDifference=baseModel-valued.BaseValue;
            // The tolerance is the larger of 0.01 and 1e-8 of the Base value. For 5,000,000 that
            // is 0.05; for 100,000 it stays 0.01.
            if(Math.Abs(baseModel-valued.BaseValue)>Math.Max(0.01,Math.Abs(valued.BaseValue)*1e-8)) throw new InvalidOperationException("Interest Base price does not reconcile to shared valuation. Refresh the Base pricing inputs/calibration; stressed spreads are never recalibrated to MtM.");
            // The family order is base, mean reversion, up, down, matching both arrays built in
            // SelectFamily.
            double meanReversionModel=Present(family[1],true,out int meanReversionCount);
            double upModel=Present(family[2],true,out int upCount);
            double downModel=Present(family[3],true,out int downCount);
            // Example: Base value 100.00 and model 99.995 give +0.005, which is added to each
            // stressed value.
            double reconciliationAdjustment=valued.BaseValue-baseModel;
            double meanReversion=meanReversionModel+reconciliationAdjustment,up=upModel+reconciliationAdjustment,down=downModel+reconciliationAdjustment;
            // Losses are taken as Base value minus each stressed value, and these are checked too.
            // Signed gains are kept.
            if(new[] {meanReversion,up,down,valued.BaseValue-meanReversion,valued.BaseValue-up,valued.BaseValue-down}.Any(x=>!double.IsFinite(x))) throw new InvalidOperationException("Reconciled interest values/losses are non-finite.");
            audit.MeanReversionValue=meanReversion; audit.UpValue=up; audit.DownValue=down; audit.MeanReversionCashflowCount=meanReversionCount; audit.UpCashflowCount=upCount; audit.DownCashflowCount=downCount;
            audit.Note=Append(audit.Note,"Discount yield = Base MarketSwap(t) + fixed solved spread + [ICS scenario RFR(t) - ICS Base RFR(t)]. Each payment/exercise tenor is used; signed gains are retained. Base FX, credit/default assumptions, inflation and volatility are unchanged. "+(explicitFlows?"Explicit Base cashflows are held fixed; ALVIRIO InterestUp/Down schedules are not substituted.":"Floating coupons, prepayments and optional exercise cashflows are regenerated by the pricing model with the ICS displacement applied once."));
            // Optionality counts only for structured optional fixed income with an option type
            // other than "None", an equity underlying or a perpetual term.
            bool structuredOptionality=asset.IsStructuredOptionalFixedIncome && (!asset.StructuredOptionType.Equals("None",StringComparison.OrdinalIgnoreCase)||asset.StructuredUnderlyingRiskType.Equals("Equity",StringComparison.OrdinalIgnoreCase)||asset.StructuredIsPerpetual);
            // Prepayment needs both a positive annual rate and a positive rate sensitivity.
            bool prepayment=asset.AnnualPrepayment>0 && asset.PrepaymentRateSensitivity>0;
            // Only the first matching branch applies. Explicit schedules are checked first because
            // they cannot respond to stress at all.
            if(explicitFlows && (asset.IsFloating||structuredOptionality||prepayment||asset.IsSecuritisation))
            {
                audit.UsesApproximation=true; Partial(audit,"Fixed explicit schedule is an approximation for this floating/optional/prepaying/structured exposure. Supply a scenario-responsive model or an explicit L1-4/L1-5 materiality assessment; a sourced curve is not evidence of accuracy.","IR_FIXED_CASHFLOWS","The fixed cashflow schedule does not model coupon or exercise responses to stress.");
            }
            else if(!explicitFlows && asset.IsFloating && (NominalGiltEngine.IsNominalGovernmentBond(asset)||InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset)))
            {
                audit.UsesApproximation=true; Partial(audit,"This government-bond generator supplies a fixed coupon schedule and cannot establish floating-coupon reprojection. Supply the appropriate model or a materiality assessment.","IR_FLOATING_MODEL","The selected model does not reproject floating coupons.");
            }
            else if(!explicitFlows && (structuredOptionality||prepayment||asset.LoanRateFloor.HasValue||asset.LoanRateCap.HasValue)) { audit.UsesApproximation=true; Partial(audit,"Full revaluation uses the deterministic option/prepayment model, not a stochastic model. Model appropriateness/materiality under L1-4/L1-5 is not established automatically.","IR_DETERMINISTIC_MODEL","Option and prepayment responses use the existing deterministic model, not a stochastic model.",true); }
        }
        catch(Exception ex) when(ex is InvalidOperationException or ArgumentException or ArithmeticException or InvalidDataException)
        {
            // Every stressed value is nulled, but the base figures already set stay on the row.
            // Exceptions of other types pass on to the caller.
            audit.Status=IcsCalculationStatus.Partial; audit.MeanReversionValue=audit.UpValue=audit.DownValue=null; audit.PricingMethod="Unavailable - no duration fallback"; audit.Note=Append(audit.Note,ex.Message); audit.BusinessIssues.Add(IcsBusinessDiagnostics.Failure(ex,"Interest rate risk",asset.Id,"IR_UNAVAILABLE:"));
        }
        return audit;
    }
    /// <summary>
    /// Returns the four curves in base, mean-reversion, up, down order. Any fallback or mix is
    /// either rejected or marked.
    /// </summary>
    private IcsCurveType[] SelectFamily(string currency,IcsAssetInterestAuditRow audit)
    {
        var pure=new[]{IcsCurveType.RFR,IcsCurveType.RfrInterestMeanReversion,IcsCurveType.RfrInterestUp,IcsCurveType.RfrInterestDown };
        // RFR alone does not select the pure family. One of the three pure stress curves must be
        // present.
        if(pure.Skip(1).Any(t=>_ics.HasCurve(currency,t,IcsLiabilityBucket.General,"")))
        {
            // Once any pure stress curve exists, all four pure curves are required; adjusted
            // curves are never used to fill gaps.
            if(!pure.All(t=>_ics.HasCurve(currency,t,IcsLiabilityBucket.General,""))) throw new InvalidOperationException("Incomplete ICS RFR/pure-RFR MR/LU/LD family; do not mix pure-RFR and adjusted curves.");
            audit.CurveFamily="Pure RFR: RFR / RfrInterestMeanReversion / RfrInterestUp / RfrInterestDown"; return pure;
        }
        // The adjusted family is based on the Valuation curve when present, otherwise on RFR.
        var baseCurve=_ics.HasCurve(currency,IcsCurveType.Valuation,IcsLiabilityBucket.General,"")?IcsCurveType.Valuation:IcsCurveType.RFR;
        var adjusted=new[]{baseCurve,IcsCurveType.InterestMeanReversion,IcsCurveType.InterestUp,IcsCurveType.InterestDown};
        if(!adjusted.All(t=>_ics.HasCurve(currency,t,IcsLiabilityBucket.General,""))) throw new InvalidOperationException("Missing ICS RFR/pure-RFR interest stress curves (or a complete set of adjusted Interest* curves).");
        // An adjusted family always leaves the row Partial and flagged as an approximation.
        audit.CurveFamily="Adjusted curves / "+baseCurve+" and adjusted Interest*"; audit.UsesApproximation=true;
        Partial(audit,"Approximation with the adjusted Interest* curves. Re-export pure-RFR MR/LU/LD curves; the result stays Partial whatever the curve source.","IR_LEGACY_CURVES","Interest stress uses adjusted curves rather than the pure risk-free curve family."); return adjusted;
    }
    /// <summary>
    /// Returns the points as supplied. They must be non-empty, finite, above -100% and unique in
    /// tenor.
    /// </summary>
    private IcsCurvePoint[] ValidateCurve(string currency,IcsCurveType type){var points=_ics.Points(currency,type,IcsLiabilityBucket.General,"").ToArray();if(points.Length==0||points.Any(x=>!double.IsFinite(x.TenorYears)||x.TenorYears<0||!double.IsFinite(x.Rate)||x.Rate<=-1)||points.Select(x=>x.TenorYears).Distinct().Count()!=points.Length)throw new InvalidOperationException($"ICS {type} curve has invalid rates/tenors or duplicate tenors.");return points;}
    private void ValidateTerms(AssetInput asset,bool explicitFlows)
    {
        if(explicitFlows)
        {
            // Only Base scenario rows owned by this asset are checked. A zero-time flow fails only
            // when its payment date is before the valuation date; with no date it passes.
            if(dmo.Cashflows.Where(x=>x.OwnerType.Equals("Asset",StringComparison.OrdinalIgnoreCase)&&x.OwnerId.Equals(asset.Id,StringComparison.OrdinalIgnoreCase)&&x.Scenario.Equals("Base",StringComparison.OrdinalIgnoreCase)).ToArray().Any(x=>!double.IsFinite(x.TimeYears)||x.TimeYears<0||!double.IsFinite(x.Amount)||x.TimeYears==0&&x.PaymentDate?.Date<dmo.ValuationDate.Date)) throw new InvalidOperationException("Explicit Base cashflows have invalid times/amounts or an already-paid date; correct the schedule before revaluation.");
            // Explicit schedules skip the generated-term checks below.
            return;
        }
        // The horizon comes from the projection horizon for perpetuals, else from the maturity
        // date in 365.25-day years, else from MaturityYears. For example, 730.5 days gives 2.0.
        double years=asset.StructuredIsPerpetual?asset.StructuredProjectionHorizonYears:asset.MaturityDate.HasValue?(asset.MaturityDate.Value.Date-dmo.ValuationDate.Date).TotalDays/365.25:asset.MaturityYears;
        // All generated-pricing inputs must be finite, with positive notional, a horizon of up to
        // 500 years and 1 to 12 coupons a year.
        if(!double.IsFinite(years)||years<=0||years>500||asset.CouponFrequency<1||asset.CouponFrequency>12||!double.IsFinite(asset.Notional)||asset.Notional<=0||!double.IsFinite(asset.CouponRate)||!double.IsFinite(asset.FloatingMargin)||!double.IsFinite(asset.CouponRampUp)||!double.IsFinite(asset.AnnualAmortisation)||!double.IsFinite(asset.AnnualPrepayment)||!double.IsFinite(asset.PrepaymentRateSensitivity)) throw new InvalidOperationException("Generated pricing requires finite terms, positive notional, a 0-500 year horizon and coupon frequency 1-12.");
        // A maturity on or before the valuation date is rejected even if the horizon check passed.
        if(asset.MaturityDate.HasValue && !asset.StructuredIsPerpetual && asset.MaturityDate.Value.Date<=dmo.ValuationDate.Date) throw new InvalidOperationException("Matured asset has no future generated interest exposure; supply any remaining settlement cashflows explicitly.");
        // A securitisation whose pool holds any currency other than the asset's is rejected, since
        // one shock cannot serve all of them.
        if(asset.IsSecuritisation && SecuritisationValuation.Pool(dmo,asset).Any(x=>!x.Currency.Equals(asset.Currency,StringComparison.OrdinalIgnoreCase))) throw IcsBusinessDiagnostics.CoverageGap("Cross-currency securitisation pool needs a currency-specific repricing model; the asset-currency shock cannot be applied to all pool currencies.","IR_POOL_CURRENCY_COVERAGE","The selected model does not revalue a multi-currency securitisation pool.");
    }
    private static void RequireFinite(double value,string name){if(!double.IsFinite(value))throw new InvalidOperationException(name+" must be finite.");}
    /// <summary>
    /// Sets the row to Partial. The note is appended only if its exact text is not already there,
    /// and an issue is added only once per code, so repeated calls such as per-tenor curve
    /// extension do not duplicate entries.
    /// </summary>
    private static void Partial(IcsAssetInterestAuditRow row,string note,string code,string message,bool advisory=false){row.Status=IcsCalculationStatus.Partial;if(!row.Note.Contains(note,StringComparison.Ordinal))row.Note=Append(row.Note,note);if(!row.BusinessIssues.Any(x=>x.Code==code))row.BusinessIssues.Add(new IcsCoverageIssue{Code=code,Area="Interest rate risk",RecordId=row.AssetId,Message=note,ShortMessage=message,NativeScopes=IcsBusinessDiagnostics.Scopes("Interest rate risk"),Purpose=IcsBusinessDiagnostics.InterestPurpose(code,advisory)});}
    /// <summary>
    /// Joins with a single space and ignores a null or blank existing note.
    /// </summary>
    private static string Append(string? existing,string text)=>string.IsNullOrWhiteSpace(existing)?text:existing+" "+text;
}
