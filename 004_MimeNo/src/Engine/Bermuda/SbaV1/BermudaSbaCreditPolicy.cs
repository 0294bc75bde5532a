/*
 * Works out the annual credit cost and the cumulative survival for an asset at a given age. It
 * uses either a flat basis-point setting or default and downgrade tables indexed by table,
 * component, rating and whole tenor year. Table rows are loaded once in the constructor, and each
 * Point call reads them.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;

public sealed class BermudaSbaCreditPolicy
{
    private readonly SbaInput _input;
    private readonly Dictionary<(string table,string component,int rating,int tenor),double> _rates = new();
    public BermudaSbaCreditPolicy(SbaInput input)
    {
        _input=input;
        // Only enabled rows are indexed. Two enabled rows with the same key stop construction,
        // while disabled duplicates are ignored.
        foreach(var r in input.CreditCostRates.Where(x=>x.Enabled)) if(!_rates.TryAdd((r.TableId,r.Component,r.Rating,r.TenorYear),r.AnnualCostPct)) throw new ArgumentException($"Duplicate default/downgrade row: {r.TableId} / {r.Component} / rating {r.Rating} / year {r.TenorYear}.");
    }
    public SbaCreditCostPoint Point(SbaAsset asset,double ageYears)
    {
        // Exempt assets get zero cost and a survival of 1.
        if(SbaCreditCostExemption.Applies(asset)) return new(0,0,0,0,0,0,1);
        double age=Math.Max(0,ageYears);
        // The basis-point setting is turned into percent, so 50 bp gives 0.5% and survival
        // (1-0.005)^age.
        if(_input.Settings.CreditCostMode=="Legacy flat bp") { double b=_input.Settings.AnnualCreditLossBp/100d; double s=Math.Pow(1-b/100,age); return new(b,0,0,0,b,100*(1-s),s); }
        // Age rounds up to a whole year within 1 to 20. Ages 0 and 0.3 map to year 1, 2.3 maps to
        // 3, and 25 maps to 20.
        int tenor=Math.Clamp((int)Math.Ceiling(Math.Max(age,1e-12)),1,20);
        double d=Rate(asset.CreditCostTable,"Default",asset.CreditRating,tenor), g=Rate(asset.CreditCostTable,"Downgrade",asset.CreditRating,tenor);
        // A floor table raises each component separately to at least its floor value.
        if(!string.IsNullOrWhiteSpace(asset.CreditCostFloorTable)) { d=Math.Max(d,Rate(asset.CreditCostFloorTable,"Default",asset.CreditRating,tenor)); g=Math.Max(g,Rate(asset.CreditCostFloorTable,"Downgrade",asset.CreditRating,tenor)); }
        // Phase-in scales only the downgrade parts, which are then rounded to a whole basis point.
        // For example, 0.237% at 50% gives 0.1185, rounded to 0.12. The additional default cost is
        // neither scaled nor rounded.
        double ph=asset.DowngradePhaseInPct/100; g=WholeBasisPoint(g*ph); double dad=asset.AdditionalDefaultCostPct; double dag=WholeBasisPoint(asset.AdditionalDowngradeCostPct*ph);
        // The total is an annual percentage, compounded over the actual (unrounded) age.
        double total=d+g+dad+dag; double survival=Math.Pow(1-total/100,age);
        return new(d,g,dad,dag,total,100*(1-survival),survival);
    }
    private double Rate(string table,string component,int rating,int tenor)
    {
        if(string.IsNullOrWhiteSpace(table)) throw new ArgumentException("A selected credit asset has no default-and-downgrade table mapping.");
        if(!_rates.TryGetValue((table,component,rating,tenor),out double value)) throw new ArgumentException($"Missing default-and-downgrade row: {table} / {component} / rating {rating} / year {tenor}.");
        return value;
    }
    private static double WholeBasisPoint(double percentagePoints)=>Math.Round(percentagePoints*100,MidpointRounding.AwayFromZero)/100;
}
