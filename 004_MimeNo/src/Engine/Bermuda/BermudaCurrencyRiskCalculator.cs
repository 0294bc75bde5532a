/*
 * Computes a per-currency FX stress and currency capital, with a line-level audit trail, from a
 * package of assets, liabilities, securities financing transactions and derivatives. Each line is
 * routed into a bucket for its normalized currency, which accumulates book totals and a validity
 * flag. Buckets are then visited in ordinal currency order, and each fills one workpaper row:
 * signed loss is shock × (liabilities − assets) plus derivative contributions, floored at zero,
 * and adjusted by shock × proxy-allocated capital where needed.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Bermuda;
public static class BermudaCurrencyRiskCalculator
{
    public static BermudaCurrencyRiskResult Calculate(RunModel run,BermudaBscrCalculationPackage package)
    {
        ArgumentNullException.ThrowIfNull(run);ArgumentNullException.ThrowIfNull(package);
        var result=new BermudaCurrencyRiskResult{Proxy=BermudaBscrProxyCalculator.Calculate(run.BermudaBscrSettings)};
        var buckets=new Dictionary<string,Bucket>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and upper-cased, so " usd" and "USD" share a bucket and a null currency
        // lands under the empty key. An empty key or blank reporting currency invalidates the
        // bucket on every lookup, not only on creation.
        Bucket Get(string currency){string key=(currency??"").Trim().ToUpperInvariant();if(!buckets.TryGetValue(key,out var b))buckets[key]=b=new(key,BermudaBscrEngine.CurrencyShock(run.ReportingCurrency,key));if(key.Length==0||string.IsNullOrWhiteSpace(run.ReportingCurrency))b.Valid=false;return b;}
        void Physical(string kind,string cp,string currency,double value,double?diagnostic,bool applicable,bool liability)
        {
            // Liabilities record shock × amount and assets its negative: shock 0.25 on an asset of
            // 100 gives −25. A non-finite adjustment invalidates the bucket but leaves the amount
            // counted.
            var b=Get(currency);b.Row.LineCount++;bool valid=double.IsFinite(value)&&(!applicable||Finite(diagnostic));b.Valid&=valid;double? amount=valid?Math.Max(0,value):null;double? stress=amount==null?null:amount.Value*b.Row.Shock;double? adjustment=liability?stress:amount==null?null:-stress;if(adjustment is not null&&!double.IsFinite(adjustment.Value)){adjustment=null;b.Valid=false;}
            if(valid){if(liability)b.Liabilities+=amount!.Value;else b.Assets+=amount!.Value;}
            result.Lines.Add(new(kind,cp,b.Row.Currency,liability?0:amount,liability?amount:0,0,b.Row.Shock,true,adjustment,adjustment,valid?"Physical translation: shock × "+(liability?"liability":"negative asset")+"; negative book amounts are floored at zero.":"Missing or non-finite line valuation or FX sensitivity."));
        }
        foreach(var a in package.Assets)Physical("Asset",a.AssetId,a.Currency,a.BaseValue,a.CurrencyCharge,a.CurrencyApplicable,false);
        foreach(var l in package.Liabilities)Physical(l.IsOtherLiability?"OtherLiability":"Liability",l.LiabilityId,l.Currency,l.BaseValue,l.CurrencyCharge,l.CurrencyApplicable,true);
        // Positive SFT values count as assets, negative ones as liabilities of their absolute
        // size.
        foreach(var s in package.SecuritiesFinancingTransactions)Physical("SFT",s.TransactionId,s.Currency,Math.Abs(s.BaseValue),s.CurrencyCharge,s.CurrencyApplicable,s.BaseValue<0);
        bool missingDerivativeExposure=false;
        foreach(var derivative in package.Derivatives){
            // An applicable derivative with no exposures reaches no bucket, so it is flagged here
            // and later nulls every run total.
            if(derivative.CurrencyApplicable&&derivative.CurrencyExposures.Count==0)missingDerivativeExposure=true;
            foreach(var group in derivative.CurrencyExposures.GroupBy(x=>(x.Currency??"").Trim().ToUpperInvariant())){
                // A trade's exposures are netted per currency before any floor, so offsetting legs
                // in one currency cancel first.
                var b=Get(group.Key);b.Row.LineCount++;bool valid=group.All(x=>double.IsFinite(x.BaseCurrencyExposure))&&(!derivative.CurrencyApplicable||Finite(derivative.CurrencyCharge));double? exposure=valid?group.Sum(x=>x.BaseCurrencyExposure):null;if(exposure is not null&&!double.IsFinite(exposure.Value)){exposure=null;valid=false;}
                // With shock 0.25, exposure 100 gives raw −25, kept as a benefit only when
                // risk-mitigating and floored to 0 otherwise; exposure −100 gives +25 either way.
                double change=-b.Row.Shock;double? raw=exposure is null?null:change*exposure.Value;double? signed=raw is null?null:(derivative.RiskMitigating?raw.Value:Math.Max(0,raw.Value));if(!Finite(signed)){signed=null;valid=false;}b.Valid&=valid;if(valid)b.Derivatives+=signed!.Value;
                result.Lines.Add(new("Derivative",derivative.DerivativeId,b.Row.Currency,0,0,exposure,b.Row.Shock,derivative.RiskMitigating,Finite(raw)?raw:null,signed,derivative.RiskMitigating?"Signed linear currency exposure (not nonlinear contract revaluation); qualifying signed hedge benefit retained.":"Signed linear currency exposure (not nonlinear contract revaluation); non-qualifying gains excluded per trade/currency."));
            }
        }
        foreach(var b in buckets.Values.OrderBy(x=>x.Row.Currency,StringComparer.Ordinal)){
            var row=b.Row;result.Currencies.Add(row);b.Valid&=double.IsFinite(b.Assets)&&double.IsFinite(b.Liabilities)&&double.IsFinite(b.Derivatives);
            if(!b.Valid){row.Note="Missing/non-finite line valuations or currency exposures; no complete currency total inferred.";continue;}
            // Example: shock 0.25, assets 100, liabilities 200, no derivatives give signed 25.
            row.Assets=b.Assets;row.Liabilities=b.Liabilities;row.DerivativeLoss=b.Derivatives;var signed=row.Shock*(b.Liabilities-b.Assets)+b.Derivatives;if(!double.IsFinite(signed)){row.Note="Signed net stress is non-finite.";continue;}
            row.SignedLossBeforeProxy=signed;row.NetStressBeforeProxy=Math.Max(0,signed);
            // Without a proxy factor, a row that needs one stops here with no final capital.
            bool needsAdjustment=row.Shock>0&&b.Liabilities>0;if(needsAdjustment&&result.Proxy.AppliedFactor is null){row.Note=result.Proxy.Note;continue;}
            // Continuing with factor 0.1: allocated 20, stress 5, including proxy 30.
            double allocated=needsAdjustment?b.Liabilities*result.Proxy.AppliedFactor!.Value:0;double allocatedStress=row.Shock*allocated;double includingProxy=signed+allocatedStress;
            if(!double.IsFinite(allocated)||!double.IsFinite(allocatedStress)||!double.IsFinite(includingProxy)){row.Note="Allocated-capital calculation is non-finite; review magnitudes.";continue;}
            // The adjustment is taken after both floors: with assets 100 and liabilities 80,
            // signed −5 and including −3 both floor to 0, so it is 0.
            row.AllocatedCapital=allocated;row.AllocatedCapitalStress=allocatedStress;row.SignedLossIncludingProxy=includingProxy;row.FinalCapital=Math.Max(0,includingProxy);row.CapitalAllocationAdjustment=row.FinalCapital!.Value-row.NetStressBeforeProxy!.Value;row.Note=needsAdjustment?"Final = MAX(0, signed net stress + shock × allocated capital). Adjustment is the difference after currency floors.":"No proxy needed: zero currency shock or no applicable liabilities.";
        }
        // One incomplete currency blanks the matching run total; no currencies give zero.
        result.NetStressBeforeProxy=Total(result.Currencies.Select(x=>x.NetStressBeforeProxy));result.AllocatedCapitalStress=Total(result.Currencies.Select(x=>x.AllocatedCapitalStress));result.CapitalAllocationAdjustment=Total(result.Currencies.Select(x=>x.CapitalAllocationAdjustment));result.FinalCapital=Total(result.Currencies.Select(x=>x.FinalCapital));
        if(missingDerivativeExposure){result.NetStressBeforeProxy=null;result.FinalCapital=null;result.CapitalAllocationAdjustment=null;result.AllocatedCapitalStress=null;}
        result.NetStressNote=result.NetStressBeforeProxy is null?"Net FX stress unavailable: missing line valuations / currency mapping or non-finite aggregation.":"Before proxy: signed asset/liability movements and eligible derivative offsets, floored per currency; not final BSCR and no cross-currency surplus offset.";
        if(result.FinalCapital is null)result.UnavailableReason=result.NetStressBeforeProxy is not null?(result.Proxy.AppliedFactor is null?"Final FX capital unavailable. "+result.Proxy.Note:"Final FX capital unavailable: non-finite currency or capital aggregation."):result.NetStressNote;
        return result;
    }
    private static bool Finite(double? value)=>value.HasValue&&double.IsFinite(value.Value);
    private static double? Total(IEnumerable<double?> amounts){double total=0;foreach(var amount in amounts){if(!Finite(amount))return null;total+=amount!.Value;if(!double.IsFinite(total))return null;}return total;}
    /// <summary>
    /// Valid starts true and is only ever cleared.
    /// </summary>
    private sealed class Bucket{public double Assets,Liabilities,Derivatives;public bool Valid;public Bucket(string currency,double shock){Row=new(){Currency=currency,Shock=shock};Valid=true;}public BermudaFxCurrencyWorkpaper Row{get;}}
}
