namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Solvency II curve math: annual rates are converted to continuously compounded
/// rates for interpolation and discounting; piecewise linear interpolation and
/// constant extrapolation.
/// </summary>
public static class CurveMath
{
    /// <summary>Annual discrete rate to continuously compounded rate.</summary>
    public static double ToContinuous(double discrete)
    {
        // ln(1 + r) is undefined at r = -100% and below, so such rates are rejected before calling
        // Log.
        if (discrete <= -1)
        {
            throw new ArgumentOutOfRangeException(nameof(discrete), "A discrete rate must be greater than -100%.");
        }

        return System.Math.Log(1d + discrete);
    }

    /// <summary>Continuously compounded rate to annual discrete rate.</summary>
    public static double ToDiscrete(double continuous) => System.Math.Exp(continuous) - 1d;

    /// <summary>
    /// Piecewise linear interpolation over (x, y) knots; constant extrapolation
    /// outside range and for zero or negative maturities.
    /// </summary>
    public static double Interpolate(IReadOnlyList<(double X, double Y)> points, double x)
    {
        if (points.Count == 0)
        {
            throw new InvalidOperationException("Cannot interpolate an empty curve.");
        }

        // Knots may come in any order; sorting a copy leaves the caller's list unchanged.
        var ordered = points.OrderBy(p => p.X).ToArray();

        // Maturities at or beyond the ends take the end value, so a single knot gives a flat
        // curve.
        if (x <= ordered[0].X)
        {
            return ordered[0].Y;
        }

        if (x >= ordered[^1].X)
        {
            return ordered[^1].Y;
        }

        for (var i = 0; i < ordered.Length - 1; i++)
        {
            var (a, b) = (ordered[i], ordered[i + 1]);
            if (x >= a.X && x <= b.X)
            {
                // span cannot be zero here: x lies strictly inside the range, so the first bracket
                // that matches has distinct ends even with duplicate maturities.
                var span = b.X - a.X;
                var weight = (x - a.X) / span;
                return a.Y + (weight * (b.Y - a.Y));
            }
        }

        throw new InvalidOperationException("Interpolation interval not found.");
    }

    /// <summary>
    /// Constant-forward interpolation over (maturity, continuously compounded rate) knots:
    /// R(t) · t interpolates linearly between knots, where
    /// R(t) = (R1·t1 + (R2·t2 − R1·t1)/(t2 − t1)·(t − t1)) / t. At and outside the first
    /// and last knots the rate of that knot is returned.
    /// </summary>
    public static double InterpolateConstantForward(IReadOnlyList<(double Maturity, double Rate)> points, double t)
    {
        // Returning the end rates outside the knots keeps t away from zero in the division below.
        if (points.Count == 0)
        {
            throw new InvalidOperationException("Cannot interpolate an empty curve.");
        }

        var ordered = points.OrderBy(p => p.Maturity).ToArray();

        if (t <= ordered[0].Maturity)
        {
            return ordered[0].Rate;
        }

        if (t >= ordered[^1].Maturity)
        {
            return ordered[^1].Rate;
        }

        for (var i = 1; i < ordered.Length; i++)
        {
            var (t1, r1) = (ordered[i - 1].Maturity, ordered[i - 1].Rate);
            var (t2, r2) = (ordered[i].Maturity, ordered[i].Rate);

            // The knots are ascending and t lies strictly above the first one, so the first knot
            // at or above t closes the bracket. Example: (1, 2%), (2, 3%) at t = 1.5 gives (0.02 +
            // 0.04 × 0.5) / 1.5, about 2.67%.
            if (t <= t2)
            {
                var forwardProduct = (r1 * t1) + ((r2 * t2) - (r1 * t1)) * (t - t1) / (t2 - t1);
                return forwardProduct / t;
            }
        }

        throw new InvalidOperationException("Interpolation interval not found.");
    }

    /// <summary>Zero (spot) rate at the specified maturity of a curve, interpolated over the annual discrete zero rates.</summary>
    public static double InterpolateZero(IReadOnlyList<AlvirioCurvePoint> curve, double maturity) =>
        Interpolate(curve.Select(x => ((double)x.MaturityYears, x.ZeroRateDiscrete)).ToArray(), maturity);

    /// <summary>
    /// Builds annual curve points (1..n years) from continuously compounded zero
    /// rates y_t: the discrete rate is exp(y_t) - 1, the one-year forward rate is
    /// t·y_t - (t-1)·y_(t-1) and DF_t = exp(-t·y_t).
    /// </summary>
    public static IReadOnlyList<AlvirioCurvePoint> FromContinuousZeros(IReadOnlyList<double> zeros, string? source)
    {
        var points = new List<AlvirioCurvePoint>(zeros.Count);
        // The product t·y_t at maturity 0 is zero, so the first forward equals the first zero
        // rate.
        var previousProduct = 0d;
        for (var i = 0; i < zeros.Count; i++)
        {
            var maturity = i + 1;
            var zeroContinuous = zeros[i];
            var product = maturity * zeroContinuous;
            // The forward is the difference of successive products; for example y1 = 1% and y2 =
            // 2% give 0.04 - 0.01 = 3%.
            var forward = product - previousProduct;
            previousProduct = product;
            points.Add(new AlvirioCurvePoint(maturity, ToDiscrete(zeroContinuous), zeroContinuous, forward, System.Math.Exp(-product), source));
        }

        return points;
    }

    /// <summary>
    /// Interpolates annual-compounded rate quotes (DLT/LLFR node tables) at 1..maxMaturity
    /// integer years, converts to continuous rates and builds the annual curve points.
    /// </summary>
    public static IReadOnlyList<AlvirioCurvePoint> FromAnnualRates(IReadOnlyList<(double Maturity, double Rate)> nodes, int maxMaturityYears, string? source)
    {
        // Maturities are whole years starting at 1; a zero or negative maximum yields an empty
        // curve.
        var continuousZeros = new double[maxMaturityYears];
        for (var maturity = 1; maturity <= maxMaturityYears; maturity++)
        {
            var rate = Interpolate(nodes.Select(n => (n.Maturity, n.Rate)).ToArray(), maturity);
            // Interpolation is done on the annual rates and only each result is converted, so
            // every point goes through the -100% check.
            continuousZeros[maturity - 1] = ToContinuous(rate);
        }

        return FromContinuousZeros(continuousZeros, source);
    }
}
