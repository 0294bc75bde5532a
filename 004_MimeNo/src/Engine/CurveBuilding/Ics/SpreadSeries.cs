/*
 * Turns one set of spread observations into a spread term structure, given in basis points and
 * returned as a decimal rate. The constructor sorts rows by time and checks that the series is
 * consistent, and for method NS it fits a least-squares curve in the shared lambda. RawAt reads
 * either that fit or a linear interpolation. At applies the scenario stress and takes away
 * credit-related adjustments.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed class SpreadSeries
{
    private readonly ModelRow[] rows;
    private readonly CurveControl control;
    private readonly string scenario;
    private readonly IcsNumerics.LeastSquaresResult? fit;

    public string Key { get; }
    public ModelRow Diagnostic { get; }

    public SpreadSeries(ModelRow[] observations, CurveControl control, string scenario)
    {
        // Observations must be non-empty; the first row after sorting supplies the key and every
        // series-wide setting.
        rows = observations.OrderBy(r=>r.N("time",double.NegativeInfinity,double.PositiveInfinity)).ToArray();
        this.control=control; this.scenario=scenario;var first=rows[0];Key=SpreadLibrary.Key(first.S("currency",""),first.S("context",""),first.S("group",""),first.S("jurisdiction",""));
        // Times must be positive and distinct.
        Guard.Unique(rows.Select(r=>r.N("time",double.Epsilon,double.PositiveInfinity)),"Spread "+Key);
        first.Choice("method","NS","TermStructure");first.Choice("mode","Components","ApprovedNet");first.Choice("context","General","Middle");
        first.Choice("group","GOV","RC1","RC2","RC3","RC4");
        Guard.Require(rows.All(r=>r.S("method","")==first.S("method","")&&r.S("mode","")==first.S("mode","")),"SPREAD_MIX","Do not mix spread methods/correction modes in a series.","");
        Guard.Require(!scenario.StartsWith("NDSR",StringComparison.Ordinal)||first.S("mode","")=="Components","NDSR_RAW_REQUIRED",Key+": NDSR requires raw spread components; net-only values cannot be reverse-stressed.","");
        // Only checks that each row carries the value field for its mode; the result is discarded.
        foreach(var r in rows)r.N(first.S("mode","")=="ApprovedNet"?"netBps":"rawBps",double.NegativeInfinity,double.PositiveInfinity);
        if(first.S("method","")=="NS")
        {
            var lambda=first.N("lambda",double.Epsilon,double.PositiveInfinity);
            Guard.Require(rows.All(r=>r.N("lambda",double.NegativeInfinity,double.PositiveInfinity)==lambda),"SPREAD_LAMBDA_MIX","All observations in a spread series must use the same lambda.","");
            fit=IcsNumerics.LeastSquares(rows.Select(r=>IcsStress.Basis(r.N("time",double.NegativeInfinity,double.PositiveInfinity),lambda)).ToArray(),
                rows.Select(r=>r.N(first.S("mode","")=="ApprovedNet"?"netBps":"rawBps",double.NegativeInfinity,double.PositiveInfinity)).ToArray());
            // Diagnostic is assigned only for NS series.
            Diagnostic=ModelRow.Of(("key",Key),("scenario",scenario),("method",first.S("method","")),("mode",first.S("mode","")),("lambda",lambda),("beta1",fit.Beta[0]),("beta2",fit.Beta[1]),("beta3",fit.Beta[2]),("rmseBps",fit.Rmse),("source",first.S("source","")));
        }
    }

    /// <summary>
    /// Interpolates a named field linearly over time; the first row's tail setting decides whether
    /// it stays flat beyond the data.
    /// </summary>
    private double Field(string name,double time)=>IcsNumerics.Linear(rows.Select(r=>(r.N("time",double.NegativeInfinity,double.PositiveInfinity),r.N(name,double.NegativeInfinity,double.PositiveInfinity))).ToArray(),time,Key+"."+name,rows[0].S("tail","")=="Flat");
    public double RawAt(double time)=> fit is null ? Field(rows[0].S("mode","")=="ApprovedNet"?"netBps":"rawBps",time) : IcsNumerics.Dot(IcsStress.Basis(time,rows[0].N("lambda",double.NegativeInfinity,double.PositiveInfinity)),fit.Beta);

    public double At(double time)
    {
        if(time==0)return 0;
        var r=rows[0];
        // A GOV series against a government reference curve contributes no spread.
        if(r.S("group","")=="GOV"&&control.ReferenceType=="Government")return 0;
        if(r.S("mode","")=="ApprovedNet")return RawAt(time)*1e-4;
        var stressed=IcsStress.NdsrSpreadBps(RawAt(time),scenario);
        // GOV Middle deducts 30% of the gap from the 10-year average: stressed 50, average 40
        // gives 3, so 47 bp. Other GOV contexts deduct 30% of the average (12, so 38 bp). Non-GOV
        // rows deduct expected loss, credit premium and other risk: 120 − (20 + 30 + 10) gives 60
        // bp, returned as 0.006.
        var adjustment=r.S("group","")=="GOV"?(r.S("context","")=="Middle"?.3*(stressed-Field("average10yBps",time)):.3*Field("average10yBps",time)):Field("expectedLossBps",time)+Field("creditPremiumBps",time)+Field("otherRiskBps",time);
        return(stressed-adjustment)*1e-4;
    }
}
