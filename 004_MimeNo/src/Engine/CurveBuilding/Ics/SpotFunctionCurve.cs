/*
 * Turns a spot-rate function into an IYieldCurve with discount factor (1+s)^(−t) and forwards
 * taken as the slope of −ln D.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed class SpotFunctionCurve(Func<double, double> spotFunction,
    double maximumTime = double.PositiveInfinity) : IYieldCurve
{
    public double Spot(double time) =>
        Guard.Number(spotFunction(time), "Spot rate", -0.999999, double.PositiveInfinity);

    public double Discount(double time)
    {
        Guard.Number(time, "Discount tenor", 0.0, double.PositiveInfinity);
        // Time zero returns 1 without calling the spot function.
        if (time == 0) return 1;
        return Guard.Number(Math.Exp(-time * IcsNumerics.Log1p(Spot(time))),
            "Discount factor", double.Epsilon, double.PositiveInfinity);
    }

    public double Forward(double time)
    {
        const double h = 1e-4;
        // A central difference over [t−h, t+h], clipped to [0, maximumTime]; it becomes one-sided
        // near either limit.
        var left = Math.Max(0.0, time - h);
        var right = Math.Min(maximumTime, time + h);
        return -(Math.Log(Discount(right)) - Math.Log(Discount(left))) / (right - left);
    }
}
