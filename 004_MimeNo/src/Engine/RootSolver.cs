/*
 * Finds a root of a function by bisection on an interval whose endpoint values differ in sign or
 * include a zero. SolveBisection wraps TrySolveBisection and turns its false result into an
 * exception, while TrySolveBisection reports failure through its return value and leaves the
 * solution as NaN.
 */
namespace MimeNo.Engine;

public static class RootSolver
{
    public static double SolveBisection(Func<double, double> f, double lower, double upper, double tolerance = 1e-10, int maxIterations = 200)
    {
        if (TrySolveBisection(f, lower, upper, out var solution, tolerance, maxIterations))
        {
            return solution;
        }

        throw new InvalidOperationException("Unable to bracket or converge to a finite valuation-spread solution.");
    }

    public static bool TrySolveBisection(
        Func<double, double> f,
        double lower,
        double upper,
        out double solution,
        double tolerance = 1e-10,
        int maxIterations = 200)
    {
        solution = double.NaN;
        // Bad arguments are rejected before f is ever called, so an empty, reversed or infinite
        // interval returns false instead of looping.
        if (f is null || !double.IsFinite(lower) || !double.IsFinite(upper) || lower >= upper ||
            !double.IsFinite(tolerance) || tolerance <= 0.0 || maxIterations <= 0)
        {
            return false;
        }

        var fLower = f(lower);
        var fUpper = f(upper);
        // Matching nonzero signs at both ends means there is no bracketed sign change, but a zero
        // at either end still counts as bracketed.
        if (!double.IsFinite(fLower) || !double.IsFinite(fUpper) ||
            (Math.Sign(fLower) == Math.Sign(fUpper) && fLower != 0.0 && fUpper != 0.0))
        {
            solution = double.NaN;
            return false;
        }

        if (Math.Abs(fLower) < tolerance)
        {
            solution = lower;
            return true;
        }

        if (Math.Abs(fUpper) < tolerance)
        {
            solution = upper;
            return true;
        }

        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            var mid = (lower + upper) * 0.5;
            var fMid = f(mid);
            if (!double.IsFinite(fMid))
            {
                solution = double.NaN;
                return false;
            }

            // The loop stops when f is near zero or the interval is narrower than tolerance, so
            // one tolerance bounds both the residual and the width.
            if (Math.Abs(fMid) < tolerance || Math.Abs(upper - lower) < tolerance)
            {
                solution = mid;
                return true;
            }

            // The half holding the sign change is kept. For f(x)=x-1 on [0,4], mid 2 gives fMid 1
            // and fLower -1, so the product is negative and upper becomes 2.
            if ((fLower * fMid) <= 0.0)
            {
                upper = mid;
                fUpper = fMid;
            }
            else
            {
                lower = mid;
                fLower = fMid;
            }
        }

        // Running out of iterations counts as failure, not as a best guess.
        solution = double.NaN;
        return false;
    }
}
