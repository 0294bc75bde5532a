/*
 * Numerical helpers for a risk simulation: normal density, distribution and quantile, expected
 * shortfall over simulated columns, ranking, Cholesky factoring, correlated normal draws, and a
 * Newton solve for a bond spread. NormalFactors factors a covariance matrix, then fills one table
 * column per name, and Shortfalls averages the worst alpha share of each column. Quantile relies
 * on Cdf and Density for its refinement step. Order underlies Ranks and TailRows, so both share
 * one tie rule. ImpliedSpread drives PriceError, which returns the price error and its slope
 * together.
 */
namespace MimeNo.Engine.Switzerland.Toolkit;
using System.Threading;

/// <summary>
/// Bundles the solver inputs so PriceError can take them by in reference; ImpliedSpread's
/// with-expression replaces a null risk-free curve.
/// </summary>
sealed record SpreadInputs(double marketValue, double[] coupons, double[] riskFree, double[] times);

public static class SstNumerics {
    /// <summary>
    /// Default tail level, so 1% of simulations form the shortfall tail.
    /// </summary>
    public const double Alpha = 0.01;
    // Standard normal density.
    public static double Density(double x) => Math.Exp(-0.5 * x * x) / Math.Sqrt(2 * Math.PI);

    // Rational approximation of the inverse normal distribution.
    public static double Quantile(double p) {
        // The bounds map to infinities before the range check; NaN fails every comparison, so it
        // falls through to the central branch and comes back NaN.
        if (p == 0) { return double.NegativeInfinity; }
        if (p == 1) { return double.PositiveInfinity; }
        if (p is < 0 or > 1) { throw new ArgumentOutOfRangeException(nameof(p)); }
        // The upper tail starts at 1 - 0.02425, mirroring the lower cutoff, so both tails share
        // the c and d coefficients.
        const double splitHigh = 0.97575;

        double[] a = [
            -3.969683028665376e+01,
            2.209460984245205e+02,
            -2.759285104469687e+02,
            1.383577518672690e+02,
            -3.066479806614716e+01,
            2.506628277459239
        ];
        double[] b = [
            -5.447609879822406e+01,
            1.615858368580409e+02,
            -1.556989798598866e+02,
            6.680131188771972e+01,
            -1.328068155288572e+01
        ];
        double[] c = [
            -7.784894002430293e-03,
            -3.223964580411365e-01,
            -2.400758277161838,
            -2.549732539343734,
            4.374664141464968,
            2.938163982698783
        ];
        double[] d = [
            7.784695709041462e-03,
            3.224671290700398e-01,
            2.445134137142996,
            3.754408661907416
        ];

        double estimate;
        // Lower tail: q = sqrt(-2 ln p) grows as p shrinks, and the c/d rational in q gives a
        // negative estimate.
        if (p < 0.02425) {
            var q = Math.Sqrt(-2 * Math.Log(p));
            estimate = (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        } else if (p > splitHigh) {
            // Upper tail uses 1 - p and negates the result, by the symmetry of the normal
            // distribution.
            var q = Math.Sqrt(-2 * Math.Log(1 - p));
            estimate = -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        } else {
            // Central region: an odd rational in q = p - 0.5, so p = 0.5 gives exactly 0 before
            // refinement.
            var q = p - 0.5;
            double r = q * q;
            estimate = (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q /
                (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1);
        }

        // One Halley correction step using the normal cumulative distribution.
        var error = (Cdf(estimate) - p) / Density(estimate);
        // Halley update x - e/(1 + x·e/2), where e is the Cdf error divided by the density; p of 0
        // or 1 never reaches here.
        return estimate - error / (1 + estimate * error / 2);
    }

    public static double Cdf(double x) {
        if (double.IsNaN(x)) { return double.NaN; }
        if (double.IsNegativeInfinity(x)) { return 0; }
        if (double.IsPositiveInfinity(x)) { return 1; }
        // Computes the upper tail P(Z > |x|) once and mirrors it by sign; at x = 0 the rational
        // gives 220.206867912376 / 440.413735824752 = 0.5.
        var absolute = Math.Abs(x);
        double tail;
        // Beyond 37 the Gaussian factor underflows, so the tail is 0 and Cdf returns exactly 0 or
        // 1.
        if (absolute > 37) {
            tail = 0;
        } else if (absolute < 7.071_067_811_865_47) {
            double numerator = 0.0352624965998911 * absolute + 0.700383064443688;
            numerator = numerator * absolute + 6.37396220353165;
            numerator = numerator * absolute + 33.912866078383;
            numerator = numerator * absolute + 112.079291497871;
            numerator = numerator * absolute + 221.213596169931;
            numerator = numerator * absolute + 220.206867912376;
            double denominator = 0.0883883476483184 * absolute + 1.75566716318264;
            denominator = denominator * absolute + 16.064177579207;
            denominator = denominator * absolute + 86.7807322029461;
            denominator = denominator * absolute + 296.564248779674;
            denominator = denominator * absolute + 637.333633378831;
            denominator = denominator * absolute + 793.826512519948;
            denominator = denominator * absolute + 440.413735824752;
            tail = Math.Exp(-absolute * absolute / 2) * numerator / denominator;
        } else {
            // Far tail: a continued fraction evaluated from the innermost term outward, then
            // divided into the density.
            var z = absolute + 0.65;
            z = absolute + 4 / z;
            z = absolute + 3 / z;
            z = absolute + 2 / z;
            z = absolute + 1 / z;
            tail = Math.Exp(-absolute * absolute / 2) / (z * Math.Sqrt(2 * Math.PI));
        }
        // Negative x returns the tail directly instead of computing 1 minus a value near 1, which
        // would lose digits.
        return x < 0 ? tail : 1 - tail;
    }

    /// <summary>
    /// Expected shortfall of a standard normal loss at level alpha, in units of sigma: at 0.01 the
    /// quantile is about -2.326, giving about 2.665.
    /// </summary>
    public static double NormalEsScale(double alpha = Alpha) => Density(Quantile(alpha)) / alpha;
    public static double Expm1(double x) {
        // Near zero, exp(x) - 1 loses digits to cancellation, so small arguments sum the Taylor
        // series x + x²/2! + ... + x¹²/12! instead; 1e-6 gives about 1.0000005e-6.
        if (Math.Abs(x) > 1e-5) { return Math.Exp(x) - 1; }
        double term = x;
        var sum = x;
        for (var i = 2; i <= 12; i++) {
            term *= x / i;
            sum += term;
        }
        return sum;
    }
    /// <summary>
    /// Truncates toward zero: 1000 simulations at 0.01 give 10 tail rows, 250 give 2, and fewer
    /// than 100 give 0.
    /// </summary>
    public static int TailCount(int count, double alpha = Alpha) => (int)(count * alpha);

    // The sample is sorted before the Kahan summation.
    public static double ExpectedShortfall(double[] values, int count, double alpha = Alpha) {
        // A single value is a constant simulation: the count check is skipped and the loss is the
        // negated value.
        if (values.Length == 1) {
            if (!double.IsFinite(values[0])) { throw new InvalidDataException("A constant simulation produced NaN or infinity. Check the model parameters."); }
            return -values[0];
        }
        if (values.Length != count) { throw new ArgumentException("Wrong simulation count."); }
        var tail = TailCount(count, alpha);
        // A zero-row tail would divide by zero below, so callers need at least 1/alpha
        // simulations.
        if (tail < 1) { throw new ArgumentException("Too few simulations for the expected shortfall."); }
        // Sorting a copy leaves the caller's column, still held by the simulation table, in its
        // row order.
        var sorted = (double[])values.Clone();
        if (sorted.Any(x => !double.IsFinite(x))) { throw new InvalidDataException("A simulation produced NaN or infinity. Check the model parameters."); }
        // Ascending order puts the worst outcomes first; the loop averages the first tail of them
        // and negates, so tail values -5 and -3 give 4.
        Array.Sort(sorted);
        double sum = 0, compensation = 0;
        for (var i = 0; i < tail; i++) {
            // Kahan step: compensation carries the rounding lost in the previous addition into the
            // next term.
            var adjusted = sorted[i] - compensation;
            var newSum = sum + adjusted;
            compensation = (newSum - sum) - adjusted;
            sum = newSum;
        }
        return -sum / tail;
    }

    public static Dictionary<string, double> Shortfalls(SstSimulationTable t, CancellationToken ct = default) {
        Dictionary<string, double> r = new(StringComparer.Ordinal);
        // Every column is checked against the table's shared Count, so a column of a different
        // length throws.
        foreach ((string col, var value) in t.Columns) {
            // Cancellation is checked between columns; one column's sort and sum run to
            // completion.
            ct.ThrowIfCancellationRequested();
            r[col] = ExpectedShortfall(value, t.Count);
        }
        return r;
    }

    // Ties are broken by row number.
    public static int[] Order(double[] values) {
        var idx = Enumerable.Range(0, values.Length).ToArray();
        // Array.Sort is not stable; falling back to the row index puts equal values in row order,
        // so the result is reproducible.
        Array.Sort(idx, (a, b) => {
            var c = values[a].CompareTo(values[b]);
            return c != 0 ? c : a.CompareTo(b);
        });
        return idx;
    }
    public static int[] Ranks(double[] values) {
        int[] idx = Order(values), r = new int[values.Length];
        // Inverts the permutation, so rank 0 is the smallest value: for [3, 1, 3], Order gives [1,
        // 0, 2] and the ranks are also [1, 0, 2].
        for (var i = 0; i < idx.Length; i++) { r[idx[i]] = i; }
        return r;
    }
    /// <summary>
    /// Row indices of the TailCount smallest values, the rows whose values ExpectedShortfall
    /// averages.
    /// </summary>
    public static int[] TailRows(double[] values, double alpha = Alpha) => Order(values).Take(TailCount(values.Length, alpha)).ToArray();

    // The symmetric matrix is checked numerically before simulation.
    public static double[,] Cholesky(double[,] a, double tolerance = 1e-10) {
        var n = a.GetLength(0);
        if (n != a.GetLength(1)) { throw new InvalidDataException("A covariance matrix must be square."); }
        double[,] l = new double[n, n];
        for (var i = 0; i < n; i++) {
            // Only entries with j <= i are read, so the upper triangle of a is ignored; l is lower
            // triangular with L·Lᵀ = a.
            for (var j = 0; j <= i; j++) {
                var sum = 0.0;
                for (var k = 0; k < j; k++) { sum += l[i, k] * l[j, k]; }
                var value = a[i, j] - sum;
                // On a zero pivot the entries below it must also be near zero; they then stay 0
                // instead of being divided.
                if (i == j) {
                    if (value < -tolerance) { throw new InvalidDataException("A correlation or covariance matrix has negative eigenvalues."); }
                    // Small negative pivots within tolerance are clamped to 0, so a semidefinite
                    // matrix still factors; [[1, 0.5], [0.5, 1]] gives l00 = 1, l10 = 0.5, l11 =
                    // sqrt(0.75) ≈ 0.866.
                    l[i, j] = Math.Sqrt(Math.Max(value, 0));
                } else if (l[j, j] > 1e-14) { l[i, j] = value / l[j, j]; } else if (Math.Abs(value) > tolerance) { throw new InvalidDataException("A correlation or covariance matrix is not positive semidefinite."); }
            }
        }
        return l;
    }

    // Samples are drawn row by row so that the result does not depend on thread count.
    public static SstSimulationTable NormalFactors(SstMatrix covariance, int n, SstRandom rng, CancellationToken ct = default) {
        var size = covariance.Size;
        // Factoring runs before any draw, so a bad matrix throws without consuming the generator.
        var lower = Cholesky(covariance.Values);
        SstSimulationTable o = new(n);
        var outputs = new double[size][];
        // Each column array is registered in the table under its covariance name and filled in
        // place below.
        for (var j = 0; j < size; j++) { outputs[j] = new double[n]; o[covariance.Names[j]] = outputs[j]; }
        var e = new double[size];
        for (var row = 0; row < n; row++) {
            // Cancellation is polled every 8192 rows, since row & 8191 is zero only on multiples
            // of 8192.
            if ((row & 8191) == 0) { ct.ThrowIfCancellationRequested(); }
            // Exactly size draws per row, in column order, so the stream consumed depends only on
            // n and size.
            for (var j = 0; j < size; j++) { e[j] = rng.Normal(); }
            for (var i = 0; i < size; i++) {
                var sum = 0.0;
                // L times the independent draws gives a vector whose covariance is L·Lᵀ, the input
                // matrix.
                for (var j = 0; j <= i; j++) { sum += lower[i, j] * e[j]; }
                outputs[i][row] = sum;
            }
        }
        return o;
    }

    // Newton-Raphson on the spread. Times in years.
    public static double ImpliedSpread(double marketValue, double[] times, double[] coupons, double[] riskFree = null) {
        var t = new SpreadInputs(marketValue, coupons, riskFree, times);
        // A missing risk-free curve becomes zeros of the times' length, so the spread is then the
        // whole discount rate.
        t = t with { riskFree = (t.riskFree == null) ? new double[t.times.Length] : t.riskFree };
        // The price tolerance is relative: 0.01% of the market value, so 0.01 on a price of 100.
        double tol = 0.0001 * t.marketValue, convergence = 1e-6;
        // Newton iteration stopped when the relative improvement stops exceeding 1e-6.
        double s = 0, f = PriceError(s, in t).Item1;
        if (Math.Abs(f) <= tol) { return s; } // Convergence is reached immediately.
        for (var j = 0; j < 10_000; j++) {
            var s0 = s;
            (f, var fs) = PriceError(s0, in t); s -= f / fs;
            if (!double.IsFinite(s)) { return double.NaN; }
            // Iteration continues while the step exceeds 1e-6 of the new spread's magnitude.
            if (Math.Abs(s0 - s) > convergence * Math.Abs(s)) {
                continue;
            }
            // f was measured at s0, so s0 is the spread the tolerance check covers; a stalled step
            // with a large error yields NaN.
            if (Math.Abs(f) <= tol) { return s0; }
            return double.NaN;
        }
        return double.NaN;
    }

    // Present value of coupons and maturity.
    public static double BondPrice(double spread, double[] coupons, double[] yields) {
        var b = 0.0;
        for (var i = 0; i < coupons.Length; i++) {
            if (double.IsNaN(coupons[i])) { continue; }
            // Cash flow i is discounted over i + 1 periods at yield plus spread, skipping NaN
            // coupons; coupons [5, 105] with zero yields and spread give 110.
            b += coupons[i] * Math.Exp(-(yields[i] + spread) * (i + 1));
        }
        return b;
    }
    // [Price error, price error derivative with respect to the spread]
    static (double, double) PriceError(double s, in SpreadInputs t) {
        // Starting at minus the market value makes f the model price minus the target; the loop
        // runs over times, so coupons and riskFree need at least that many entries.
        var f = -t.marketValue;
        var fs = 0.0;
        for (var i = 0; i < t.times.Length; i++) {
            if (double.IsNaN(t.coupons[i])) { continue; }
            var c = t.coupons[i] * Math.Exp(-(t.riskFree[i] + s) * t.times[i]);
            // The derivative of c·exp(-(r+s)t) with respect to s is -t·c, accumulated alongside
            // the price.
            f += c; fs -= t.times[i] * c;
        }
        return (f, fs);
    }
}
