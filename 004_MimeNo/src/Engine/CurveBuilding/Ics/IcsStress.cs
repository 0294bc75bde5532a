/*
 * Builds interest-rate stress shifts on a three-factor Nelson-Siegel basis. Derive checks the
 * process parameters and turns them into a one-year mean-reversion shock (Delta) and a signed
 * level direction (Level). Shift then evaluates either of these at a tenor for the MR, LU or LD
 * scenario. Base and the two NDSR scenarios move rates by zero; the NDSR scenarios act only
 * through NdsrSpreadBps. The other helpers bound LTFR moves, convert nominal to real rates and
 * bucket inflation targets.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed record ShockParameters(double Lambda, double[] Delta, double[] Level, double Orientation, bool QuantileIncluded, double[] V0, double? FitRmse=null);

public static class IcsStress
{
    public static readonly string[] InterestRateScenarios = {"Base","MR","LU","LD"};

    public static double[] Basis(double time,double lambda)
    {
        Guard.Number(time,"NS tenor",0,double.PositiveInfinity);Guard.Number(lambda,"NS lambda",double.Epsilon,double.PositiveInfinity);
        double z=time*lambda;
        // Evaluate beta2 by a convergent Taylor series near z = T * lambda = 0.
        // The direct quotient (1-exp(-z))/z has catastrophic cancellation at in-scope tiny lambda.
        double hump=Math.Abs(z)<1e-8?1-z/2+z*z/6:-IcsNumerics.Expm1(-z)/z;
        // The factors are level 1, slope hump and curvature hump - exp(-z); at time 0 the series
        // gives {1, 1, 0}.
        return new[]{1,hump,hump-Math.Exp(-z)};
    }

    public static ShockParameters Derive(double lambda,int lot,double[] k,double[] mu,double[] v0,double[][] sigma)
    {
        Guard.Require(k.Length==3&&mu.Length==3&&v0.Length==3&&sigma.Length==3&&sigma.All(r=>r.Length==3),"DIMENSION","The Nelson-Siegel process has three factors.");
        for(int i=0;i<3;i++)
        {
            Guard.Number(k[i],"K",0,double.PositiveInfinity);Guard.Number(mu[i],"Mu");Guard.Number(v0[i],"V0");
            for(int j=0;j<3;j++){Guard.Number(sigma[i][j],"Sigma",0,double.PositiveInfinity);Guard.Require(j<=i||sigma[i][j]==0,"SIGMA_TRIANGULAR","Sigma must be lower triangular with non-negative entries.");}
        }
        // One-year mean reversion uses the exact OU decay (1-exp(-k)) rather than the linear approximation k.
        var delta=k.Select((x,i)=>-IcsNumerics.Expm1(-x)*(mu[i]-v0[i])).ToArray();
        // The covariance of the factors averaged over one year is Sigma·Sigmaᵀ scaled per entry by
        // (1-exp(-(ki+kj)))/(ki+kj), which tends to 1 as ki+kj goes to 0, so that value is used
        // when both speeds are zero.
        var covariance=IcsNumerics.Multiply(sigma,IcsNumerics.Transpose(sigma)).Select((r,i)=>r.Select((x,j)=>{double s=k[i]+k[j];return x*(s==0?1:-IcsNumerics.Expm1(-s)/s);}).ToArray()).ToArray();
        var eig=IcsNumerics.EigenSymmetric(covariance);
        // Values[0] is checked as the smallest eigenvalue, with a small negative tolerance that
        // absorbs rounding.
        Guard.Require(eig.Values[0]>-1e-13,"PSD","Process covariance is not positive semidefinite.");
        // Symmetric square root V·diag(sqrt(λ))·Vᵀ; eigenvalues inside the tolerance are clipped
        // to zero first.
        var q=IcsNumerics.Multiply(eig.Vectors.Select(r=>r.Select((x,j)=>x*Math.Sqrt(Math.Max(0,eig.Values[j]))).ToArray()).ToArray(),IcsNumerics.Transpose(eig.Vectors));
        // Sums each basis factor over the whole-year tenors 1..lot; lot 0 leaves all sums at zero.
        double[] sums=new double[3];for(int m=1;m<=lot;m++){var b=Basis(m,lambda);for(int i=0;i<3;i++)sums[i]+=b[i];}
        // Row i of q is weighted by the summed factor i, so unit maps a shock to its total effect
        // on the summed curve.
        var unit=q.Select((r,i)=>r.Select(x=>x*sums[i]).ToArray()).ToArray();
        var aggregate=IcsNumerics.EigenSymmetric(IcsNumerics.Multiply(IcsNumerics.Transpose(unit),unit));
        // Column 2 of the eigenvectors is taken as the direction of largest aggregate variance and
        // is mapped back through q to factor space.
        var u=IcsNumerics.Multiply(q,aggregate.Vectors.Select(r=>r[2]).ToArray());
        // Orientation is chosen so that the level shift at tenor lot is non-negative. With
        // QuantileIncluded false, Shift applies its fixed multiplier to Level.
        return new ShockParameters(lambda,delta,u,IcsNumerics.Dot(Basis(lot,lambda),u)>=0?1:-1,false,v0);
    }

    public static double Shift(double time,ShockParameters p,string scenario)
    {
        if(scenario=="Base" || scenario=="NDSRUp" || scenario=="NDSRDown")return 0;
        var b=Basis(time,p.Lambda);
        if(scenario=="MR")return IcsNumerics.Dot(b,p.Delta);
        Guard.Require(scenario=="LU"||scenario=="LD","SCENARIO","Unknown rate scenario "+scenario+".");
        // LU adds and LD subtracts the same oriented level shift.
        return (scenario=="LU"?1:-1)*p.Orientation*(p.QuantileIncluded?1:2.5758293035489004)*IcsNumerics.Dot(b,p.Level);
    }

    /// <summary>
    /// Ten percent of the LTFR, capped at 15bp: 0.01 gives 0.001, and 0.036 gives 0.0036, which is
    /// capped to 0.0015.
    /// </summary>
    public static double LtfrShock(double ltfr)=>Math.Min(.1*Guard.Number(ltfr,"LTFR",0,double.PositiveInfinity),.0015);
    /// <summary>
    /// Fisher relation: nominal 0.05 and inflation 0.02 give 0.03/1.02 ≈ 0.0294.
    /// </summary>
    public static double AnnualRealRate(double nominal,double inflation)=>(Guard.Number(nominal,"Nominal")-Guard.Number(inflation,"Inflation",-.999999))/(1+inflation);
    /// <summary>
    /// Announced targets fall into steps of 1%, 2%, 3% and 4%; for example, 0.025 maps to 0.02.
    /// Unannounced targets always give 2%.
    /// </summary>
    public static double InflationComponent(double target,bool announced)=>announced?target<=.01?.01:target<.03?.02:target<.04?.03:.04:.02;
    /// <summary>
    /// Holds the LTFR within 15bp of the previous value.
    /// </summary>
    public static double CapLtfr(double raw,double previous)=>Math.Clamp(raw,previous-0.0015,previous+0.0015);

    /// <summary>Supervisory spread scenario. The upward shock adds 75% of the absolute spread, with a
    /// 40bp minimum and a 150bp cap; the downward shock removes 75% of the absolute spread.</summary>
    public static double NdsrSpreadBps(double spread,string scenario)
    {
        Guard.Number(spread,"Spread");
        // Spread 100 gives 75, which stays inside [40,150], so the result is 175. Spread 20 gives
        // 15, which is floored to 40, so the result is 60. Spread -100 gives -25.
        if(scenario=="NDSRUp")return spread+Math.Max(40,Math.Min(150,0.75*Math.Abs(spread)));
        // Spread 100 gives 25, and spread -100 gives -175.
        if(scenario=="NDSRDown")return spread-0.75*Math.Abs(spread);
        return spread;
    }
}
