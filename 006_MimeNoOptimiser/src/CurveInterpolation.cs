/*
 * Interpolates curves between pillars with per-curve method and extrapolation settings. Rate works
 * on zero rates against tenor, and Positive works on strictly positive values against days from
 * the first date. Both pass through Value, which checks the pillars and then applies linear,
 * natural cubic or monotone Hermite interpolation.
 */
using System;
using System.Linq;

namespace MimeNo.Optimiser;

public sealed record CurveInterpolationSpec(string CurveId,string Method,string Extrapolation);

public static class CurveInterpolation
{
    public static readonly string[] RateMethods=["LINEAR","NATURAL_CUBIC","PCHIP","LOG_DF"];
    public static readonly string[] PositiveMethods=["LINEAR","NATURAL_CUBIC","PCHIP","LOG_LINEAR"];
    /// <summary>
    /// Matches curve ids ignoring case. Rate curves default to LINEAR with FLAT extrapolation, and
    /// positive curves default to LOG_LINEAR with ERROR.
    /// </summary>
    public static CurveInterpolationSpec Options(PortfolioInput p,string id,bool positive=false)
        =>p.CurveOptions.FirstOrDefault(o=>o.CurveId.Equals(id,StringComparison.OrdinalIgnoreCase))??new(id,positive?"LOG_LINEAR":"LINEAR",positive?"ERROR":"FLAT");
    public static double Rate(PortfolioInput p,CurvePoint[] curve,double tenor)
    {
        var spec=Options(p,curve[0].CurveId);
        var xs=curve.Select(static c=>c.TenorYears).ToArray();var ys=curve.Select(static c=>c.ZeroRate).ToArray();
        // Flat extrapolation is handled before the method, so LOG_DF outside the pillars returns
        // the end rates.
        if((tenor<xs[0]||tenor>xs[^1])&&spec.Extrapolation=="FLAT")return tenor<xs[0]?ys[0]:ys[^1];
        // Interpolates −t·r linearly. For example, 1y at 2% and 2y at 3% give −0.02 and −0.06, so
        // at 1.5y −0.04 gives about 2.667%.
        if(spec.Method=="LOG_DF"){if(tenor==0)return ys[0];return -Value(xs,xs.Select((t,i)=>-t*ys[i]).ToArray(),tenor,"LINEAR",spec.Extrapolation)/tenor;}
        return Value(xs,ys,tenor,spec.Method,spec.Extrapolation);
    }
    public static double Positive(PortfolioInput p,string id,DateTime[] dates,double[] values,DateTime date)
    {
        var spec=Options(p,id,true);var xs=dates.Select(d=>(d-dates[0]).TotalDays).ToArray();var t=(date-dates[0]).TotalDays;
        // The log of a zero or negative pillar is −infinity or NaN, which Value rejects.
        double value=spec.Method=="LOG_LINEAR"?Math.Exp(Value(xs,values.Select(v=>Math.Log(v)).ToArray(),t,"LINEAR",spec.Extrapolation)):Value(xs,values,t,spec.Method,spec.Extrapolation);
        if(!double.IsFinite(value)||value<=0)throw new InvalidDataException($"Curve {id} interpolation gives a nonpositive value at {date:yyyy-MM-dd}. Choose LOG_LINEAR/PCHIP or change the pillars.");
        return value;
    }
    public static double Value(double[] x,double[] y,double t,string method,string extrapolation="ERROR")
    {
        if(x.Length!=y.Length||x.Length<2||x.Where((v,i)=>!double.IsFinite(v)||(i>0&&v<=x[i-1])).Any()||y.Any(v=>!double.IsFinite(v)))
            throw new InvalidDataException("Interpolation needs at least two finite values and strictly increasing pillars.");
        // Three-point end slope, set to zero if its sign differs from the first secant, and capped
        // at three times that secant when the secants change sign.
        static double End(double h0,double h1,double s0,double s1)
        {double d=((2*h0+h1)*s0-h0*s1)/(h0+h1);if(Math.Sign(d)!=Math.Sign(s0))return 0;return Math.Sign(s0)!=Math.Sign(s1)&&Math.Abs(d)>3*Math.Abs(s0)?3*s0:d;}
        if(t<x[0]||t>x[^1])
        {
            // Any value other than FLAT, including the default ERROR, refuses points outside the
            // pillars.
            if(extrapolation!="FLAT")throw new InvalidDataException($"Curve does not cover point {t:G12}; extrapolation is disabled.");
            return t<x[0]?y[0]:y[^1];
        }
        int index=Array.BinarySearch(x,t);if(index>=0)return y[index];
        // For x=[1,2,5] and t=3, ~index is 2, so left=1, h=3 and a=2/3.
        int left=~index-1;double h=x[left+1]-x[left],a=(t-x[left])/h;
        if(method=="LINEAR")return y[left]*(1-a)+y[left+1]*a;
        int n=x.Length;var d=new double[n-1];var s=new double[n-1];for(int i=0;i<n-1;i++){d[i]=x[i+1]-x[i];s[i]=(y[i+1]-y[i])/d[i];}
        if(method=="NATURAL_CUBIC")
        {
            // Solves for second derivatives with both ends fixed at zero. Row 0 has no coupling,
            // so its term is skipped at i==1.
            var m=new double[n];var rhs=new double[n];var q=new double[n];m[0]=m[^1]=1;
            for(int i=1;i<n-1;i++){m[i]=2*(d[i-1]+d[i]);rhs[i]=6*(s[i]-s[i-1]);}
            for(int i=1;i<n-1;i++){double k=d[i-1]/m[i-1];m[i]-=k*(i==1?0:d[i-1]);rhs[i]-=k*rhs[i-1];}
            for(int i=n-2;i>=1;i--)q[i]=(rhs[i]-d[i]*q[i+1])/m[i];
            double b=1-a;return b*y[left]+a*y[left+1]+h*h/6*((b*b*b-b)*q[left]+(a*a*a-a)*q[left+1]);
        }
        if(method!="PCHIP")throw new InvalidDataException("Unknown interpolation method "+method+".");
        var slope=new double[n];
        // Two pillars use the secant at both ends, which makes the result linear. Inner slopes are
        // zero where the secants change sign and otherwise a weighted harmonic mean of them.
        if(n==2)slope[0]=slope[1]=s[0];
        else
        {
            slope[0]=End(d[0],d[1],s[0],s[1]);slope[^1]=End(d[^1],d[^2],s[^1],s[^2]);
            for(int i=1;i<n-1;i++)
            {
                if(s[i-1]*s[i]<=0)slope[i]=0;
                else
                {
                    double w1=2*d[i]+d[i-1],w2=d[i]+2*d[i-1];slope[i]=(w1+w2)/(w1/s[i-1]+w2/s[i]);
                }
            }
        }
        // Cubic Hermite basis on a in [0,1], scaled by interval width h.
        return (2*a*a*a-3*a*a+1)*y[left]
            +(a*a*a-2*a*a+a)*h*slope[left]
            +(-2*a*a*a+3*a*a)*y[left+1]
            +(a*a*a-a*a)*h*slope[left+1];
    }
}
