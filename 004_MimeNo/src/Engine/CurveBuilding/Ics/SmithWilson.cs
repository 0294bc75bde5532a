/*
 * Fits a Smith-Wilson discount curve to a set of instruments and searches for its alpha parameter.
 * The curve is the ultimate-forward discount e^(-f t) plus Wilson-kernel terms, one weight per
 * cash-flow time. The constructor solves for those weights so that every instrument reprices, and
 * Discount, Forward, Spot and Error read the fitted curve. IcsSmithWilsonBuilder turns market
 * quotes or zero rates into an InstrumentSet. Fit then tries alphas from 0.05 upward until one
 * meets the convergence and positive-discount checks, and bisects down to the boundary. Rebuild,
 * Shift, Pv and CalibrateSpread reuse a fitted curve to refit it with added spreads or to price
 * cash flows.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed class SmithWilson : IYieldCurve
{
    private readonly double[] times;
    private readonly double[] coefficients;
    /// <summary>
    /// Continuously compounded ultimate forward rate, ln(1 + target); a target of 3.45% gives f ≈
    /// 0.033918.
    /// </summary>
    private readonly double f;

    public double Alpha { get; }
    public double Target { get; }
    public double RepricingError { get; }
    public double PivotRatio { get; }
    public int SearchTrials { get; internal set; }
    public int ConvergencePoint { get; internal set; }
    /// <summary>
    /// The distance, in basis points, of the instantaneous forward from f at the point set by Fit.
    /// </summary>
    public double ConvergenceErrorBps => Error(ConvergencePoint);

    public SmithWilson(InstrumentSet instruments, double target, double alpha)
    {
        times = instruments.Times;
        var c = instruments.Cashflows;
        var prices = instruments.Prices;
        Guard.Require(times.Length > 0 && times.Select((t, i) => double.IsFinite(t) && t > 0 && (i == 0 || t > times[i - 1])).All(x => x),
            "SW_TIMES", "Payment times must be strictly increasing and positive.", "");
        Guard.Require(c.Length > 0 && c.Length == prices.Length && c.All(r => r.Length == times.Length && r.All(double.IsFinite)),
            "SW_DIMENSION", "Cash-flow matrix dimensions are inconsistent.", "");
        foreach (var price in prices) Guard.Number(price, "Instrument price", double.Epsilon, double.PositiveInfinity);
        Target = Guard.Number(target, "Long-term target", -0.99, double.PositiveInfinity);
        Alpha = Guard.Number(alpha, "Alpha", 0.05, 20);
        f = IcsNumerics.Log1p(target);

        // Solves (C W Cᵀ) x = p − C·e^(−f t) and sets the weights to Cᵀ x, so that C·P(t) equals
        // the quoted prices on P(t) = e^(−f t) + Σ W(t, t_j)·weight_j.
        var b = times.Select(t => times.Select(u => Kernel(t, u).P).ToArray()).ToArray();
        var a = IcsNumerics.Transpose(c);
        var m = IcsNumerics.Multiply(IcsNumerics.Multiply(c, b), a);
        var baseDf = times.Select(t => Math.Exp(-f * t)).ToArray();
        var d = prices.Select((p, i) => p - IcsNumerics.Dot(c[i], baseDf)).ToArray();
        var solved = IcsNumerics.Solve(m, d);
        coefficients = IcsNumerics.Multiply(a, solved.X);
        PivotRatio = solved.PivotRatio;
        var fitted = times.Select(Discount).ToArray();
        // The tolerance is 1e-8 in absolute terms while no price exceeds 1, and it scales with the
        // largest price above that.
        RepricingError = c.Select((r, i) => Math.Abs(IcsNumerics.Dot(r, fitted) - prices[i])).Max();
        Guard.Require(RepricingError <= 1e-8 * Math.Max(1, prices.Max()), "SW_REPRICE", "Smith-Wilson failed the instrument repricing check.", "");
    }

    /// <summary>
    /// P is the Wilson kernel; Q is its derivative in t, with separate branches for t ≥ u and t
    /// &lt; u that agree at t = u.
    /// </summary>
    public (double P, double Q) Kernel(double t, double u)
    {
        var m = Math.Min(t, u);
        var M = Math.Max(t, u);
        var c = Math.Exp(-Alpha * (M - m));
        var d = Math.Exp(-Alpha * (M + m));
        var p = Alpha * m - 0.5 * (c - d);
        var q = t >= u ? 0.5 * Alpha * (c - d) : Alpha - 0.5 * Alpha * (c + d);
        var g = Math.Exp(-f * (t + u));
        return (g * p, g * (q - f * p));
    }

    public double Discount(double time)
    {
        Guard.Number(time, "Discount tenor", 0, double.PositiveInfinity);
        // The kernel is zero at t = 0, so this matches the general formula and skips the loop.
        if (time == 0) return 1;
        var zeta = Math.Exp(-f * time);
        for (var j=0;j<times.Length;++j) zeta += Kernel(time,times[j]).P*coefficients[j];
        Guard.Require(double.IsFinite(zeta) && zeta>0,"SW_DISCOUNT",$"Non-positive/non-finite discount factor at {time} years.","");
        return zeta;
    }

    public double Forward(double time)
    {
        // Builds the t-derivative of the discount function from the Q parts, then returns −P'/P,
        // the instantaneous continuously compounded forward; the Discount call also validates
        // time.
        var w = -f * Math.Exp(-f * time);
        for (var j=0;j<times.Length;++j) w += Kernel(time,times[j]).Q*coefficients[j];
        return -w/Discount(time);
    }

    /// <summary>
    /// Annually compounded spot rate; at zero it uses the forward, because −ln P / t is 0/0 there.
    /// </summary>
    public double Spot(double time) => time==0 ? IcsNumerics.Expm1(Forward(0)) : IcsNumerics.Expm1(-Math.Log(Discount(time))/time);
    public double Error(double time) => Math.Abs(Forward(time)-f)/1e-4;
}

public static class IcsSmithWilsonBuilder
{
    public static SmithWilson Fit(InstrumentSet instruments, double target, int lot, int horizon,
        CancellationToken cancellation = default)
    {
        // Convergence point in years, at least 60 and at least 30 past lot: lot 20 gives 60, lot
        // 40 gives 70.
        var cp = Math.Max(lot + 30, 60);
        var trials = 0;
        SmithWilson? Try(double alpha)
        {
            cancellation.ThrowIfCancellationRequested();
            ++trials;
            // An alpha is rejected when construction or a discount check ends in ModelException,
            // when the forward at cp lies more than 0.1 bp from f, or when a quarter-year discount
            // up to the larger of horizon and cp is not positive.
            try
            {
                var c = new SmithWilson(instruments, target, alpha);
                if (c.Error(cp) > .1) return null;
                for (var t=.25;t<=Math.Max(horizon,cp);t+=.25) c.Discount(t);
                return c;
            }
            catch (ModelException) { return null; }
        }
        var bad = .05;
        // 0.05 is the lowest alpha the constructor accepts, so it wins outright when admissible.
        var best = Try(.05);
        if (best is null)
        {
            // Scans in steps of 0.001, then 0.01 beyond 2, and bad keeps the last failing alpha;
            // the bound 2.0005 keeps the step near 2.0 despite accumulated rounding.
            for (var a=.051;a<=2.0005;a+=.001) { best = Try(a); if(best is not null) break; bad=a; }
            if (best is null) for (var a=2.01;a<=20;a+=.01) { best = Try(a); if(best is not null) break; bad=a; }
            Guard.Require(best is not null,"SW_NO_ALPHA","No admissible converged Smith-Wilson curve found up to alpha=20. Review market instruments and long-term target.","");
            var lo = bad; var hi = best!.Alpha;
            // Bisects between the last failure and the first success, keeping each admissible
            // curve. A gap of 0.001 needs 17 halvings to fall below 1e-8.
            while (hi-lo>1e-8)
            {
                var mid=(lo+hi)/2; var s=Try(mid); if(s is null) lo=mid; else {hi=mid;best=s;}
            }
        }
        best.SearchTrials=trials; best.ConvergencePoint=cp;
        return best;
    }

    public static InstrumentSet Zeros(double[] times, double[] annualRates, double craBps = 0)
    {
        Guard.Require(times.Length==annualRates.Length && times.Length>0,"DIMENSION","Rate/tenor lengths differ or are empty.","");
        // Sorts tenors so that the times are increasing, and pairs each with an identity row. For
        // example, t = 2, r = 3% and craBps = 10 give price 1.029^-2 ≈ 0.94443.
        var o = Enumerable.Range(0,times.Length).OrderBy(i=>times[i]).ToArray();
        return new(o.Select(i=>times[i]).ToArray(), IcsNumerics.Identity(times.Length),
            o.Select(i=>Math.Exp(-times[i]*IcsNumerics.Log1p(Guard.Number(annualRates[i]-craBps*1e-4,"Corrected rate",-.999999,double.PositiveInfinity)))).ToArray());
    }

    public static ModelRow[] LotQuotes(IcsCurveData input, CurveControl control)
    {
        var all = input.Rows("market").Where(q=>q.S("currency","")==control.Currency).ToArray();
        // Without AllQuotesToLot, every DLT-flagged quote is used whatever its tenor.
        if (!control.AllQuotesToLot) return all.Where(q=>q.B("dlt")).ToArray();
        // Keeps all DLT quotes up to lot. A non-DLT quote fills in only where no DLT quote has the
        // same tenor, and only the first quote per tenor, rounded to 9 decimals, is taken.
        var eligible = all.Where(q=>q.N("tenor",double.NegativeInfinity,double.PositiveInfinity)<=control.Lot+1e-9).ToArray();
        var dlt = eligible.Where(q=>q.B("dlt")).ToArray();
        return dlt.Concat(eligible.Where(q=>!q.B("dlt")&&!dlt.Any(d=>Math.Abs(d.N("tenor",double.NegativeInfinity,double.PositiveInfinity)-q.N("tenor",double.NegativeInfinity,double.PositiveInfinity))<1e-9))
            .GroupBy(q=>Math.Round(q.N("tenor",double.NegativeInfinity,double.PositiveInfinity),9)).Select(g=>g.First())).ToArray();
    }

    public static InstrumentSet Instruments(IcsCurveData input, CurveControl control)
    {
        var quotes = LotQuotes(input, control);
        Guard.Require(quotes.Length>=2,"MARKET_MISSING",control.Currency+": at least two DLT instruments are required.","MarketQuotes");
        Guard.Require(Math.Abs(quotes.Max(q=>q.N("tenor",double.NegativeInfinity,double.PositiveInfinity))-control.Lot)<1e-9,"LOT_MISMATCH",control.Currency+": the longest DLT tenor must equal LOT.","");
        var flows=new List<CashFlow[]>(); var prices=new List<double>();
        foreach (var q in quotes)
        {
            var tenor=q.N("tenor",double.Epsilon,control.Lot); var cra=control.CraBps*1e-4; var id=q.Text("id");
            switch(q.S("quoteType",""))
            {
                case "ZeroAnnual":
                case "ZeroContinuous":
                // Continuous rates become annual with e^r − 1 before CRA is subtracted.
                var zero = q.S("quoteType","")=="ZeroContinuous" ? IcsNumerics.Expm1(q.N("rate",double.NegativeInfinity,double.PositiveInfinity)) : q.N("rate",double.NegativeInfinity,double.PositiveInfinity);
                var y=zero-cra;
                flows.Add(new[]{new CashFlow(tenor,1)});
                prices.Add(Math.Exp(-tenor*IcsNumerics.Log1p(Guard.Number(y,id+".Rate",-.999999,double.PositiveInfinity))));
                continue;
                case "ParSwap":
                case "ParBond":
                // Tenor × frequency must be a whole number of payments: 2.5 years at 2 per year
                // gives 5 coupons of (rate − CRA)/2, with the principal added to the last.
                var frequency=q.I("frequency",1,12); var n=checked((int)Math.Round(tenor*frequency));
                Guard.Require(Math.Abs(tenor*frequency-n)<1e-8,"IRREGULAR_SCHEDULE",id+": use CashflowPrice and explicit payments for irregular schedules.","");
                var coupon=(q.N("rate",double.NegativeInfinity,double.PositiveInfinity)-cra)/frequency;
                flows.Add(Enumerable.Range(1,n).Select(i=>new CashFlow(i/(double)frequency,coupon+(i==n?1:0))).ToArray());
                prices.Add(1);
                continue;
                case "CashflowPrice":
                // With CRA nonzero, the quoted price must already include it, because these flows
                // are not adjusted here.
                Guard.Require(control.CraBps==0||q.B("priceCraAdjusted"),"PRICE_CRA",id+": provide a CRA-adjusted price and PriceCraAdjusted=TRUE.","");
                var fs=input.Rows("marketCashflows").Where(r=>r.S("instrumentId","")==id).Select(r=>new CashFlow(r.N("time",double.Epsilon,tenor),r.N("amount",double.NegativeInfinity,double.PositiveInfinity))).ToArray();
                Guard.Require(fs.Length>0&&Math.Abs(fs.Max(f=>f.Time)-tenor)<1e-8,"MARKET_CF",id+": explicit cash flows must end at quoted maturity.","");
                flows.Add(fs);
                break;
                default: throw new ModelException("QUOTE_TYPE",id+": unsupported quote type "+q.S("quoteType","")+".","");
            }
            // Only CashflowPrice reaches this point, because the other cases continue after adding
            // their own price.
            prices.Add(q.N("price",double.Epsilon,double.PositiveInfinity));
        }
        // Merges all payment dates into one sorted grid, matching times by exact double equality.
        // Amounts an instrument pays at the same time are summed into one column.
        var times=flows.SelectMany(f=>f).Select(f=>f.Time).Distinct().Order().ToArray();
        var index=times.Select((t,i)=>(t,i)).ToDictionary(p=>p.t,p=>p.i);
        var matrix=flows.Select(fs=>{var row=new double[times.Length];foreach(var f in fs)row[index[f.Time]]+=f.Amount;return row;}).ToArray();
        return new(times,matrix,prices.ToArray());
    }

    public static SmithWilson Rebuild(IYieldCurve curve, Func<double,double> adjustment, CurveControl control,double target,int horizon,CancellationToken cancellation=default)
    {
        // Samples the curve's annual spot plus the adjustment at whole years 1..lot, and refits
        // these as zero rates.
        var points=Enumerable.Range(1,control.Lot).Select(x=>(double)x).ToArray();
        return Fit(Zeros(points,points.Select(t=>curve.Spot(t)+adjustment(t)).ToArray()),target,control.Lot,horizon,cancellation);
    }

    public static IYieldCurve Shift(IYieldCurve curve,Func<double,double> adjustment)
        => new SpotFunctionCurve(t=>curve.Spot(t)+(t==0?0:adjustment(t)),double.PositiveInfinity);

    public static double Pv(IEnumerable<CashFlow> cashflows,IYieldCurve curve)
        => cashflows.Sum(f=>Guard.Number(f.Amount,"Cash flow",double.NegativeInfinity,double.PositiveInfinity)*curve.Discount(Guard.Number(f.Time,"Cash-flow time",0,double.PositiveInfinity)));

    public static (double Spread, double Error) CalibrateSpread(CashFlow[] flows,IYieldCurve curve,double marketValue)
    {
        Guard.Number(marketValue,"Market value",double.Epsilon,double.PositiveInfinity);
        // With non-negative flows, PV falls as the spread rises, which is what the bisection below
        // relies on.
        Guard.Require(flows.Length>0&&flows.Any(f=>f.Time>0)&&flows.All(f=>f.Amount>=0),"ASSET_CFS","Spread calibration needs non-negative cash flows and a positive maturity. Use external pricing for signed flows.","");
        double err(double spread)=>Pv(flows,Shift(curve,_=>spread))-marketValue;
        // lo keeps 1 + spot + spread positive at every flow time, floored at −0.5 unless PV there
        // is still below market. hi grows 0.5, 1.1, 2.3, … while PV stays above market and hi is
        // below 100.
        var lo=Math.Max(flows.Max(f=>-1-curve.Spot(f.Time))+1e-6,-.5);var hi=.5;if(err(lo)<0)lo=flows.Max(f=>-1-curve.Spot(f.Time))+1e-6;
        while(err(hi)>0&&hi<100)hi=2*hi+.1;
        Guard.Require(err(lo)>=0&&err(hi)<=0,"SPREAD_BRACKET","Cannot bracket an asset spread reproducing market value.","");
        // 100 halvings; the returned Error is the remaining PV mismatch at the midpoint.
        for(var i=0;i<100;++i){var mid=(lo+hi)/2;if(err(mid)>0)lo=mid;else hi=mid;}
        var s=(lo+hi)/2;return(s,err(s));
    }
}
