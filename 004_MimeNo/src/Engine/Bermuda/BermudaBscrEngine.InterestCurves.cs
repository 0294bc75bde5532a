/*
 * Builds the per-currency interest curve points and the interest, equity and credit-spread charges
 * for the Bermuda BSCR engine. Coverage from BuildCurveCoverage (Base, InterestUp and InterestDown
 * rows per currency) decides which currencies have their RFR, RFRVA and MarketSwap curves rebuilt
 * from run.BermudaCurves. StandardApproachCurrencies further decides whether a currency's RFRVA
 * curve carries the StandardApproach add-on, and DescribeLiabilityDiscount reports that same split
 * as text. The Apply methods turn valuation results into charges: the larger of the two scenario
 * losses, floored at zero, and a tooltip.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Bermuda;
public sealed partial class BermudaBscrEngine {
    /// <summary>
    /// Returns run.Curves with the interest curve types of covered currencies swapped for points
    /// derived from the Bermuda rows; currencies without coverage keep their original points
    /// unchanged.
    /// </summary>
    private static List<CurvePoint> BuildBermudaInterestCurvePoints(RunModel run, IReadOnlyDictionary<string,bool> curveCoverage) {
        // Only currencies whose coverage flag is true count as covered; a currency that is present
        // with false is treated as absent.
        var covered = curveCoverage.Where(x=>x.Value).Select(x=>Norm(x.Key)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For a covered currency this drops its RFR, RFRVA and MarketSwap points but keeps its
        // other curve types; the loop below adds the replacement points.
        var points = run.Curves.Where(x=>!covered.Contains(Norm(x.Currency)) || (x.CurveType!=CurveType.RFR && x.CurveType!=CurveType.RFRVA && x.CurveType!=CurveType.MarketSwap)).ToList();
        // Standard approach liability discounting: the discount curve AND its spread add-on
        // differ by currency. SA currencies get the full stack as CurveType.RFRVA; all other
        // currencies keep the plain risk-free curve as RFRVA. The SA RFRVA up/down rows are the
        // interest-up/down curves shifted by the per-tenor (SA − Base) add-on.
        HashSet<string> standardApproachCurrencies = StandardApproachCurrencies(run, curveCoverage);
        // Rows with a non-positive tenor, a non-finite rate or an uncovered currency are skipped
        // before grouping, so each group holds usable rows for one normalized currency.
        foreach (var g in (run.BermudaCurves??[]).Where(x=>x.TenorYears>0 && double.IsFinite(x.Rate) && curveCoverage.GetValueOrDefault(Norm(x.Currency))).GroupBy(x=>Norm(x.Currency),StringComparer.OrdinalIgnoreCase)) {
            var ccy=g.Key; bool standard=standardApproachCurrencies.Contains(ccy);
            // Each Base row becomes an RFR Base point and a MarketSwap Base point. It becomes an
            // RFRVA Base point only for non-standard currencies, because standard currencies take
            // RFRVA Base from their StandardApproach rows further down.
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="Base")){
                points.Add(ToCurvePoint(run.Regime,ccy,CurveType.RFR,CurveScenario.Base,p));
                if(!standard) points.Add(ToCurvePoint(run.Regime,ccy,CurveType.RFRVA,CurveScenario.Base,p));
                points.Add(ToCurvePoint(run.Regime,ccy,CurveType.MarketSwap,CurveScenario.Base,p));
            }
            // InterestUp and InterestDown rows become RFR Up and Down points for every covered
            // currency, standard or not.
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="InterestUp")) points.Add(ToCurvePoint(run.Regime,ccy,CurveType.RFR,CurveScenario.Up,p));
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="InterestDown")) points.Add(ToCurvePoint(run.Regime,ccy,CurveType.RFR,CurveScenario.Down,p));
            // Non-standard currencies end here, so no RFRVA Up or Down points are built for them
            // in this method.
            if(!standard) continue;
            // The context holds only Base and StandardApproach rows, which are the two curves that
            // Adjustment subtracts.
            var context=new BermudaCurveContext(g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario) is "Base" or "StandardApproach"),100000);
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="StandardApproach")) points.Add(ToCurvePoint(run.Regime,ccy,CurveType.RFRVA,CurveScenario.Base,p));
            // Example: an InterestUp row at 10y with a rate of 0.035, where the context gives
            // 0.042 for StandardApproach and 0.038 for Base at 10y, yields an RFRVA Up point of
            // 0.035 + 0.004 = 0.039.
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="InterestUp")) points.Add(new CurvePoint{Regime=run.Regime,Currency=ccy,CurveType=CurveType.RFRVA,Scenario=CurveScenario.Up,TenorYears=p.TenorYears,Rate=p.Rate+Adjustment(p.TenorYears)});
            foreach(var p in g.Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="InterestDown")) points.Add(new CurvePoint{Regime=run.Regime,Currency=ccy,CurveType=CurveType.RFRVA,Scenario=CurveScenario.Down,TenorYears=p.TenorYears,Rate=p.Rate+Adjustment(p.TenorYears)});
            // Local function that captures this group's context and currency. It is evaluated once
            // for each shifted Up or Down row.
            double Adjustment(double t)=>context.Rate(ccy,"StandardApproach",t)-context.Rate(ccy,"Base",t);
        }
        return points;
    }
    // Currencies with a complete StandardApproach stack: the base/up/down stack plus the SA spread
    // add-on. A sparse SA add-on (a single tenor) cannot interpolate across
    // the liability tenors, so such currencies keep the plain risk-free curve.
    internal static HashSet<string> StandardApproachCurrencies(RunModel run,IReadOnlyDictionary<string,bool> curveCoverage) {
        // Any liability discount setting other than StandardApproach, after normalization, yields
        // an empty set, so every currency is discounted on its plain curve.
        if(BermudaLiabilityDiscountCurves.Normalize(run.BermudaBscrSettings?.LiabilityDiscountCurve)!="StandardApproach") return [];
        // A currency qualifies only if its StandardApproach rows with a positive tenor and a
        // finite rate cover at least two distinct tenors and its coverage flag is true. Two rows
        // at the same 5y tenor count once and do not qualify.
        return (run.BermudaCurves??[]).Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="StandardApproach" && x.TenorYears>0 && double.IsFinite(x.Rate))
            .GroupBy(x=>Norm(x.Currency),StringComparer.OrdinalIgnoreCase).Where(g=>g.Select(x=>x.TenorYears).Distinct().Count()>=2 && curveCoverage.GetValueOrDefault(g.Key)).Select(g=>g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    // Human-readable discounting description: which currencies use the standard approach, which
    // fall back to the risk-free curve, and why.
    private static string DescribeLiabilityDiscount(RunModel run,IReadOnlyDictionary<string,bool> curveCoverage) {
        // Blank currencies are dropped and duplicates are merged case-insensitively. Ordinal
        // sorting keeps the listed order stable from run to run.
        var liabilityCurrencies=run.Liabilities.Select(l=>Norm(l.Currency)).Where(c=>c.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c=>c,StringComparer.Ordinal).ToList();
        if(BermudaLiabilityDiscountCurves.Normalize(run.BermudaBscrSettings?.LiabilityDiscountCurve)!="StandardApproach") return "Risk-free (Base) curve";
        var standard=StandardApproachCurrencies(run,curveCoverage);
        var sa=liabilityCurrencies.Where(standard.Contains).ToList();
        var rf=liabilityCurrencies.Where(c=>!standard.Contains(c)).ToList();
        // Example: sa = [EUR, USD] and rf = [GBP] give "Standard approach curve (EUR, USD);
        // risk-free curve for GBP (no StandardApproach curve)". With an empty sa list, only the
        // parenthesised part is omitted.
        return "Standard approach curve"+(sa.Count>0?" ("+string.Join(", ",sa)+")":string.Empty)
            +(rf.Count>0?"; risk-free curve for "+string.Join(", ",rf)+" (no StandardApproach curve)":string.Empty);
    }
    /// <summary>
    /// Unlike the main builder, this uses every Base row with a positive tenor, with no coverage or
    /// finite-rate check. Each row becomes both an RFR and a MarketSwap Base point.
    /// </summary>
    private static CurveSet BuildBermudaBaseCurveSet(RunModel run) {var points=new List<CurvePoint>(); foreach(var p in (run.BermudaCurves??[]).Where(x=>BermudaCurveScenarios.Normalize(x.Scenario)=="Base" && x.TenorYears>0)){points.Add(ToCurvePoint(run.Regime,Norm(p.Currency),CurveType.RFR,CurveScenario.Base,p)); points.Add(ToCurvePoint(run.Regime,Norm(p.Currency),CurveType.MarketSwap,CurveScenario.Base,p));} return new CurveSet(points,true);}    
    private static CurvePoint ToCurvePoint(Regime regime,string currency,CurveType type,CurveScenario scenario,BermudaCurvePoint p)=>new(){Regime=regime,Currency=currency,CurveType=type,Scenario=scenario,TenorYears=p.TenorYears,Rate=p.Rate};
    /// <summary>
    /// A currency is covered only if each of Base, InterestDown and InterestUp has at least one row
    /// with a positive tenor and a finite rate. StandardApproach rows are not required, and a
    /// repeated input currency simply rewrites the same key.
    /// </summary>
    private static Dictionary<string,bool> BuildCurveCoverage(RunModel run,IEnumerable<string> currencies) { var points=run.BermudaCurves??[]; var result=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase); foreach(var ccy in currencies.Select(Norm)) { var c=points.Where(x=>Norm(x.Currency)==ccy).ToList(); result[ccy]=new[]{"Base","InterestDown","InterestUp"}.All(s=>c.Any(x=>BermudaCurveScenarios.Normalize(x.Scenario)==s && x.TenorYears>0 && double.IsFinite(x.Rate))); } return result; }
    /// <summary>
    /// Union of the normalized currencies of interest-sensitive assets, all liabilities, filtered
    /// other liabilities, all financing transactions and the non-blank currencies of
    /// interest-bearing derivatives.
    /// </summary>
    private static HashSet<string> RequiredInterestCurrencies(RunModel run) { var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var a in run.Assets.Where(AssetRequiresInterest)) result.Add(Norm(a.Currency)); foreach(var l in run.Liabilities) result.Add(Norm(l.Currency)); foreach(var o in run.OtherLiabilities.Where(OtherLiabilityLikelyInterestSensitive)) result.Add(Norm(o.Currency)); foreach(var t in run.SecuritiesFinancingTransactions) result.Add(Norm(t.Currency)); foreach(var d in run.Derivatives.Where(DerivativeRequiresInterest)) foreach(var c in DerivativeCurrencies(d).Where(x=>!string.IsNullOrWhiteSpace(x))) result.Add(Norm(c)); return result; }
    private static bool AssetRequiresInterest(AssetInput a)=>a.InterestRateSensitive||SolvencyCalculationEngine.IsFixedIncomeModelAsset(a);
    /// <summary>
    /// Matching is by case-insensitive substring, so any type containing "Swap" or "FRA", or any
    /// underlying risk containing "Bond", counts as interest-sensitive.
    /// </summary>
    private static bool DerivativeRequiresInterest(DerivativeInput d)=>d.IsCreditDerivative||d.DerivativeType.Contains("Interest",StringComparison.OrdinalIgnoreCase)||d.DerivativeType.Contains("Swap",StringComparison.OrdinalIgnoreCase)||d.DerivativeType.Contains("Bond Future",StringComparison.OrdinalIgnoreCase)||d.DerivativeType.Contains("FRA",StringComparison.OrdinalIgnoreCase)||d.BroaderTerms.UnderlyingRiskType.Contains("Interest",StringComparison.OrdinalIgnoreCase)||d.BroaderTerms.UnderlyingRiskType.Contains("Bond",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Credit derivatives contribute their CDS currency, broader derivatives their underlying and
    /// settlement currencies, and all others both leg currencies.
    /// </summary>
    private static IEnumerable<string> DerivativeCurrencies(DerivativeInput d)=>d.IsCreditDerivative?[d.CdsCurrency]:d.IsBroaderDerivative?[d.BroaderTerms.UnderlyingCurrency,d.BroaderTerms.SettlementCurrency]:[d.Leg1.Currency,d.Leg2.Currency];
    /// <summary>
    /// Asset loss is the fall in value. Example: base 100, down 104 and up 97 give losses of -4 and
    /// 3, so the charge is 3.
    /// </summary>
    private static void ApplyAssetInterest(BermudaAssetChargeResult r,AssetResult v) { r.InterestBaseValue=v.BaseValue; r.InterestDownValue=v.InterestDownValue; r.InterestUpValue=v.InterestUpValue; r.InterestDownLoss=v.BaseValue-v.InterestDownValue; r.InterestUpLoss=v.BaseValue-v.InterestUpValue; r.InterestRateCharge=Math.Max(0,Math.Max(r.InterestDownLoss.GetValueOrDefault(),r.InterestUpLoss.GetValueOrDefault())); r.InterestTooltip=$"Full curve: down {r.InterestDownLoss:N0}; up {r.InterestUpLoss:N0}."; }
    /// <summary>
    /// Liability loss is the rise in BEL, after scaling by the retained share. Example: retained
    /// 0.5 with BEL base 200, down 212 and up 190 gives 100, 106 and 95, losses of 6 and -5, and a
    /// charge of 6.
    /// </summary>
    private static void ApplyLiabilityInterest(BermudaLiabilityChargeResult r,LiabilityResult v,double retained=1) { r.InterestBaseValue=v.BaseBel*retained;r.InterestDownValue=v.InterestDownBel*retained;r.InterestUpValue=v.InterestUpBel*retained; r.InterestDownLoss=r.InterestDownValue-r.InterestBaseValue;r.InterestUpLoss=r.InterestUpValue-r.InterestBaseValue; r.InterestRateCharge=Math.Max(0,Math.Max(r.InterestDownLoss.GetValueOrDefault(),r.InterestUpLoss.GetValueOrDefault())); r.InterestTooltip=$"Full curve: down {r.InterestDownLoss:N0}; up {r.InterestUpLoss:N0}.";}
    /// <summary>
    /// Uses the same sign convention as assets: loss is base value minus stressed value, and the
    /// charge is the larger loss floored at zero.
    /// </summary>
    private static void ApplyDerivativeInterest(BermudaDerivativeChargeResult r,DerivativeResult v) { r.InterestBaseValue=v.BaseValue;r.InterestDownValue=v.InterestDownValue;r.InterestUpValue=v.InterestUpValue; r.InterestDownLoss=v.BaseValue-v.InterestDownValue;r.InterestUpLoss=v.BaseValue-v.InterestUpValue; r.InterestRateCharge=Math.Max(0,Math.Max(r.InterestDownLoss.GetValueOrDefault(),r.InterestUpLoss.GetValueOrDefault())); r.InterestTooltip=$"Full curve: down {r.InterestDownLoss:N0}; up {r.InterestUpLoss:N0}.";}
    /// <summary>
    /// Near-zero delta exposure sets the charge to 0 without classifying. Otherwise the stress is
    /// delta × factor, except for broader derivatives with a positive spot, which are revalued at
    /// spot and at spot × (1 − factor clamped to [0, 0.99]). Example: spot 50 and factor 0.35 give
    /// a down spot of 32.5. Shared curves are tried first and base curves are used on the listed
    /// exceptions. Any other failure, or a non-finite result, marks the item Partial with a null
    /// charge. Risk-mitigating items keep a signed charge.
    /// </summary>
    private static void ApplyDerivativeEquity(RunModel run,DerivativeInput d,DerivativeResult v,BermudaDerivativeChargeResult r,BermudaItemOverrideInput? ov,CurveSet sharedCurves,CurveSet bmaBaseCurves) { if(!IsEquityLike(d)) return; if(Math.Abs(v.UnderlyingDeltaExposureBase)<=1e-12) {r.EquityCharge=0;return;} try { var cls=ClassifyDerivativeEquity(d,ov); r.EquityFactor=cls.Factor; double stressed=v.UnderlyingDeltaExposureBase*cls.Factor; if(d.IsBroaderDerivative && d.BroaderTerms.UnderlyingSpot>0) { double upSpot=d.BroaderTerms.UnderlyingSpot,downSpot=upSpot*(1-Math.Clamp(cls.Factor,0,.99)); double downValue; try{downValue=BroaderDerivativeValuation.RevalueWithUnderlyingPrice(run,d,sharedCurves,upSpot)-BroaderDerivativeValuation.RevalueWithUnderlyingPrice(run,d,sharedCurves,downSpot);}catch(Exception ex) when(ex is InvalidOperationException or ArgumentException or ArithmeticException or System.Collections.Generic.KeyNotFoundException){downValue=BroaderDerivativeValuation.RevalueWithUnderlyingPrice(run,d,bmaBaseCurves,upSpot)-BroaderDerivativeValuation.RevalueWithUnderlyingPrice(run,d,bmaBaseCurves,downSpot);} if(!double.IsFinite(downValue)) throw new ArithmeticException("Equity revaluation is not finite."); r.EquityStressedValue=v.BaseValue-downValue;r.EquityUsesContractRevaluation=true;stressed=downValue;} double charge=r.RiskMitigating?stressed:Math.Max(0,stressed);r.EquityCategory=cls.EquityCategory;r.UnderlyingExposure=v.UnderlyingDeltaExposureBase;r.EquityCharge=charge;AddEquityType(r,cls.EquityType,charge);r.EquityTooltip=Math.Abs(charge)<=1e-12?string.Empty:$"{cls.EquityCategory}: contract revaluation under {cls.Factor:P0} shock.";} catch { r.Status=BermudaCalculationStatus.Partial;r.EquityCharge=null;r.EquityTooltip=string.Empty;} }
    /// <summary>
    /// Rating is the override, else the value from the credit quality step, else 8, clamped to
    /// 0..8. Spread up adds the table's basis points for that rating / 10000 to each spread, for
    /// example 150 bps gives +0.015. Spread down quarters each spread except at rating 0. Sellers
    /// of protection keep signed losses while buyers' losses are floored at zero. A tie binds to
    /// "Spread up", and any exception marks the item Partial.
    /// </summary>
    private static void ApplyDerivativeCreditSpread(RunModel run,DerivativeInput d,BermudaDerivativeChargeResult r,BermudaItemOverrideInput? ov,CurveSet curves) { if(!d.IsCreditDerivative) return; try { int? rating=ov?.BscrRating??RatingFromCreditQualityStep(d.UnderlyingCreditQualityStep);rating = Math.Clamp(rating??8,0,8); double basePv=CdsValuation.NdsrCashflows(run,d,curves).Sum(x=>x.BasePv)+d.CalibrationAdjustmentBase; var upCurves=CdsValuation.NdsrCashflows(run,d,curves,(_,current)=>current+CreditDerivativeSpreadUpBps[rating.Value]/10000.0);var downCurves=CdsValuation.NdsrCashflows(run,d,curves,(_,current)=>rating==0?current:current*.25); double up=upCurves.Sum(x=>x.BasePv)+d.CalibrationAdjustmentBase,down=downCurves.Sum(x=>x.BasePv)+d.CalibrationAdjustmentBase; bool sell=d.ProtectionDirection.Equals("Sell Protection",StringComparison.OrdinalIgnoreCase); double upLoss=sell?(basePv-up):Math.Max(0,basePv-up),downLoss=sell?(basePv-down):Math.Max(0,basePv-down);r.BscrRating=rating;r.CreditSpreadUpValue=up;r.CreditSpreadDownValue=down;r.CreditSpreadUpContribution=upLoss;r.CreditSpreadDownContribution=downLoss;r.FixedIncomeCharge=Math.Max(0,Math.Max(upLoss,downLoss));r.CreditSpreadBindingDirection=upLoss>=downLoss?"Spread up":"Spread down";r.FixedIncomeTooltip=$"Bermuda rating {rating}: loss {upLoss:N0} under spread widening, {downLoss:N0} under spread narrowing; the larger loss applies.";}catch{r.Status=BermudaCalculationStatus.Partial;r.FixedIncomeCharge=null;r.FixedIncomeTooltip=string.Empty;} }
    /// <summary>
    /// A non-blank override category wins. Otherwise keywords are checked in order, so text
    /// matching both PROPERTY and PRIVATE is classed as Type 4. Text that matches none falls to
    /// Type 1 with a 0.35 factor.
    /// </summary>
    private static BmaClassification ClassifyDerivativeEquity(DerivativeInput d,BermudaItemOverrideInput? ov) { var pinned=ov?.EquityCategory; if(!string.IsNullOrWhiteSpace(pinned)) return EquityClassFromOverride(pinned); string t=Norm(string.Join(" ",d.DerivativeType,d.BroaderTerms.UnderlyingRiskType,d.BroaderTerms.UnderlyingName,d.RegulatoryCicCategory,d.RegulatoryCicLabel)); if(t.Contains("PROPERTY")||t.Contains("REAL ESTATE")) return Equity("Type 4 — real estate 2",4,.20,null); if(t.Contains("INFRASTRUCTURE")) return Equity("Type 3 — infrastructure",3,.25,null); if(t.Contains("PRIVATE")||t.Contains("UNLIST")||t.Contains("COMMOD")||t.Contains("ALTERNATIVE")) return Equity("Type 2 — other equities",2,.45,null); return Equity("Type 1 — listed/developed",1,.35,null);}
}
