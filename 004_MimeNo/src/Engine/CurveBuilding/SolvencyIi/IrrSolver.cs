/*
 * Finds by bisection the rate at which the sum of Amount/(1+rate)^Time equals target, and returns
 * that rate with the remaining residual. An empty list returns rate 0 and residual −target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record IrrSolution(double Rate, double Residual);

public sealed class IrrSolver
{
    public IrrSolution Solve(IReadOnlyList<(double Amount, double Time)> cashflows, double target, double tolerance = 1e-13)
    {
        double F(double rate) => cashflows.Sum(x => x.Amount / Math.Pow(1 + rate, x.Time)) - target;
        if (cashflows.Count == 0) return new(0, -target);
        double lo = -0.999999, hi = 1;
        while (F(hi) > 0 && hi < 1000) hi = hi * 2 + 0.1;
        // The search needs F(lo) ≥ 0 ≥ F(hi). This assumes F falls as the rate rises.
        if (F(lo) < 0 || F(hi) > 0) throw new InvalidOperationException("IRR root could not be bracketed.");
        double mid = 0;
        for (int i = 0; i < 250; i++)
        {
            mid = (lo + hi) / 2;
            double value = F(mid);
            if (Math.Abs(value) <= tolerance) return new(mid, value);
            if (value > 0) lo = mid; else hi = mid;
        }
        return new(mid, F(mid));
    }
}
