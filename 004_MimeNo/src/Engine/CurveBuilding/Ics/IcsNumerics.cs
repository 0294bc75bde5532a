/*
 * Supplies the stateless numeric routines used in curve building: series forms of e^x−1 and
 * ln(1+x) for small arguments, dense jagged-array matrix helpers, a pivoted linear solver, least
 * squares, a Jacobi symmetric eigensolver, knot interpolation, empirical quantiles and an inverse
 * normal. LeastSquares orthogonalises the columns into an upper-triangular R and passes it to
 * Solve, so the rank test and the pivot test both apply to a fit. Preconditions are checked
 * through Guard.Require with a code and a message. Solve, EigenSymmetric and Quantile work on
 * copies, so the caller's arrays are left unchanged.
 */
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.Ics;

public static class IcsNumerics
{
    public const double Bp = 0.0001;
    public const double Z995 = 2.5758293035489004;

    /// <summary>
    /// Numerically stable e^x - 1. Uses the Taylor series up to the 14th power
    /// for |x| < 1e-5 and Exp(x) - 1 above.
    /// </summary>
    public static double Expm1(double x)
    {
        // Below 1e-5 the series replaces Exp(x) − 1, which would subtract two nearly equal values.
        if (Math.Abs(x) >= 1e-5) return Math.Exp(x) - 1.0;
        double sum = x, term = x;
        for (int i = 2; i <= 14; i++)
        {
            // term holds x^i/i!, built from the previous term; for x = 1e-6 the i = 2 term is
            // 5e-13.
            term *= x / i;
            sum += term;
        }
        return sum;
    }

    public static double Log1p(double x)
    {
        // x ≤ −1 is rejected before either branch, since ln(1+x) is undefined there.
        Guard.Require(x > -1.0, "LOG_DOMAIN",
            "Annual-effective rates must exceed -100%.");
        // For |x| below Bp the 16-term alternating series x − x²/2 + x³/3 − … is used, because
        // forming 1 + x would drop x's low digits.
        if (Math.Abs(x) >= Bp) return Math.Log(1.0 + x);
        double sum = 0, term = x;
        for (int i = 1; i <= 16; i++)
        {
            // term is x^i at step i and odd powers are added, so x = 1e-5 gives 1e-5 − 5e-11 + ….
            sum += (i % 2 == 1 ? 1 : -1) * term / i;
            term *= x;
        }
        return sum;
    }

    public static double Dot(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // Lengths must match exactly; a shorter vector is not padded or truncated.
        Guard.Require(a.Count == b.Count, "DIMENSION", "Vector dimensions do not match.");
        double sum = 0;
        for (int i = 0; i < a.Count; i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>
    /// Each row is a separate array, so writing to one row never changes another.
    /// </summary>
    public static double[][] Zeros(int n, int m)
        => [.. Enumerable.Range(0, n).Select(_ => new double[m])];

    public static double[][] Identity(int n)
    {
        var ids = Zeros(n, n);
        for (int i = 0; i < n; i++)
            ids[i][i] = 1d;
        return ids;
    }

    /// <summary>
    /// The column count comes from a[0], so a must be non-empty and rectangular.
    /// </summary>
    public static double[][] Transpose(double[][] a)
        => [.. Enumerable
            .Range(0, a[0].Length)
            .Select(j => a.Select(r => r[j]).ToArray())];

    /// <summary>
    /// Transposing b lets each entry be a Dot of a row of a with a column of b, and Dot's check
    /// makes a's column count equal b's row count.
    /// </summary>
    public static double[][] Multiply(double[][] a, double[][] b)
    {
        var bt = Transpose(b);
        return [.. a
            .Select(r => bt
            .Select(c => Dot(r, c))
            .ToArray())];
    }

    public static double[] Multiply(double[][] a, double[] b)
        => [.. a.Select(r => Dot(r, b))];

    /// <summary>
    /// Residual is the largest |(A·x − b)_i| over all rows; PivotRatio is the largest over the
    /// smallest scaled pivot, which is 1 for a diagonal matrix.
    /// </summary>
    public sealed record SolveResult(double[] X, double Residual, double PivotRatio);

    /// <summary>
    /// Partial-pivot Gaussian elimination with a scale-relative pivot test.
    /// Returns the maximum residual and the pivot-magnitude ratio as a
    /// condition proxy.
    /// </summary>
    public static SolveResult Solve(double[][] a, double[] b)
    {
        var n = a.Length;
        Guard.Require(n > 0 && a.All(r => r.Length == n) && b.Length == n,
            "DIMENSION", "A square linear system is required.");
        // The augmented rows are new arrays, so elimination leaves a and b untouched.
        var aug = a.Select((r, i) => r.Append(b[i]).ToArray()).ToArray();
        // A row's scale is its largest absolute entry, fixed before elimination. An all-zero row
        // keeps ratio 0 at every step and triggers SINGULAR_SYSTEM by the last step at the latest.
        var scale = a.Select(r => r.Max(v => Math.Abs(v))).ToArray();
        double minPivot = double.PositiveInfinity, maxPivot = 0;
        for (int k = 0; k < n; k++)
        {
            int best = k;
            double bestRatio = -1.0;
            for (int row = k; row < n; row++)
            {
                // Rows are compared by |entry| / row scale rather than raw size: rows [2, 1000]
                // and [1, 1] give ratios 0.002 and 1 in column 0, so the second row is chosen.
                double ratio = scale[row] == 0.0 ? 0.0 : Math.Abs(aug[row][k]) / scale[row];
                if (ratio > bestRatio) { bestRatio = ratio; best = row; }
            }

            // Because the test is relative to row scale, multiplying a row by a constant does not
            // change whether it passes.
            Guard.Require(bestRatio > 1e-14, "SINGULAR_SYSTEM",
                "Singular/rank-deficient calibration system. Check duplicate instruments and cash flows.");
            (aug[k], aug[best]) = (aug[best], aug[k]);
            (scale[k], scale[best]) = (scale[best], scale[k]);
            double pivot = aug[k][k];
            // The ratio divides the pivot left after earlier eliminations by the row's original
            // scale.
            minPivot = Math.Min(minPivot, Math.Abs(pivot) / scale[k]);
            maxPivot = Math.Max(maxPivot, Math.Abs(pivot) / scale[k]);
            for (int row = k + 1; row < n; row++)
            {
                double factor = aug[row][k] / pivot;
                // The eliminated entry is set to exactly zero rather than left with rounding
                // residue. Columns k+1 through n include the augmented right-hand side.
                aug[row][k] = 0;
                for (int c = k + 1; c <= n; c++)
                    aug[row][c] -= factor * aug[k][c];
            }
        }
        var x = new double[n];
        // Back substitution on the upper triangle; every diagonal entry passed the pivot test.
        for (int row = n - 1; row >= 0; row--)
        {
            double value = aug[row][n];
            for (int c = row + 1; c < n; c++) value -= aug[row][c] * x[c];
            x[row] = value / aug[row][row];
        }

        Guard.Require(x.All(double.IsFinite), "NUMERIC_FAILURE",
            "Non-finite linear-system solution.");
        // The residual uses the original a and b, not the reduced system.
        return new SolveResult(x, a.Select((r, i) => Math.Abs(Dot(r, x) - b[i])).Max(),
            maxPivot / minPivot);
    }

    public sealed record LeastSquaresResult(double[] Beta, double Rmse);

    /// <summary>
    /// Least squares by modified Gram-Schmidt over all columns. Rank defect
    /// maps to NS_RANK.
    /// </summary>
    public static LeastSquaresResult LeastSquares(double[][] a, double[] b)
    {
        // a[0] sets the column count, and there must be at least as many rows as columns.
        Guard.Require(a.Length != 0 && a.Length == b.Length && a.Length >= a[0].Length,
            "NS_UNDERDETERMINED",
            "At least three distinct observations are required for Nelson-Siegel fitting.");
        var k = a[0].Length;
        var q = new List<double[]>();
        var r = Zeros(k, k);
        for (int j = 0; j < k; j++)
        {
            // Column j is copied, then the part along each earlier q is removed from the updated
            // v, with the coefficients stored in r[i][j].
            var v = a.Select(row => row[j]).ToArray();
            for (int i = 0; i < j; i++)
            {
                r[i][j] = Dot(q[i], v);
                for (int row = 0; row < v.Length; row++) v[row] -= r[i][j] * q[i][row];
            }
            // What remains has near-zero norm when column j is nearly a combination of earlier
            // columns; a duplicated column gives 0 and fails NS_RANK.
            r[j][j] = Math.Sqrt(Dot(v, v));
            Guard.Require(r[j][j] > 1e-12, "NS_RANK",
                "Nelson-Siegel fit is rank deficient.");
            q.Add([.. v.Select(x => x / r[j][j])]);
        }
        // With A = QR and orthonormal q, the least-squares equations reduce to R·beta = Qᵀb, which
        // Solve handles.
        var beta = Solve(r, [.. q.Select(v => Dot(v, b))]).X;
        var residuals = a.Select((row, i) => Dot(row, beta) - b[i]).ToArray();
        // Rmse divides by the number of rows, not by rows minus parameters.
        return new LeastSquaresResult(beta, Math.Sqrt(Dot(residuals, residuals) / a.Length));
    }

    /// <summary>
    /// Symmetric eigendecomposition by Jacobi rotations that zero the largest
    /// off-diagonal element, at most 100·n² rotations; eigenvalues sorted ascending.
    /// </summary>
    public sealed record EigenResult(double[] Values, double[][] Vectors);

    public static EigenResult EigenSymmetric(double[][] input)
    {
        var n = input.Length;
        // Only the shape is checked. The pivot search reads only the upper triangle, and each
        // rotation writes both halves.
        Guard.Require(n >= 2 && input.All(r => r.Length == n),
            "EIGEN_DIMENSION", "A symmetric square matrix is required.");
        var a = input.Select(r => r.ToArray()).ToArray();
        // v gathers every rotation; its columns end as the eigenvectors.
        var v = Identity(n);
        bool converged = false;
        for (int iteration = 0; iteration < 100 * n * n; iteration++)
        {
            int p = 0, q = 1;
            double maximum = 0;
            for (int r = 0; r < n; r++)
                for (int c = r + 1; c < n; c++)
                    if (Math.Abs(a[r][c]) > maximum) { maximum = Math.Abs(a[r][c]); p = r; q = c; }
            // Converged when the largest off-diagonal entry is below 1e-16 × max(1, largest
            // |diagonal|).
            if (maximum < 1e-16 * Math.Max(1, a.Select((row, i) => Math.Abs(row[i])).Max())) { converged = true; break; }
            // θ is chosen so the rotated a[p][q] becomes zero; Atan2 still works when a[p][p]
            // equals a[q][q], giving θ = ±π/4.
            double theta = 0.5 * Math.Atan2(2 * a[p][q], a[q][q] - a[p][p]);
            double cosine = Math.Cos(theta), sine = Math.Sin(theta);
            // The old values are saved because the updates below overwrite them.
            double app = a[p][p], aqq = a[q][q], apq = a[p][q];
            for (int r = 0; r < n; r++)
            {
                if (r != p && r != q)
                {
                    double arp = a[r][p], arq = a[r][q];
                    a[r][p] = a[p][r] = cosine * arp - sine * arq;
                    a[r][q] = a[q][r] = sine * arp + cosine * arq;
                }
            }
            a[p][p] = cosine * cosine * app - 2 * sine * cosine * apq + sine * sine * aqq;
            a[q][q] = sine * sine * app + 2 * sine * cosine * apq + cosine * cosine * aqq;
            // a[p][q] is set to zero directly, since the rotation is built to eliminate it.
            a[p][q] = a[q][p] = 0;
            // Right-multiplying v by the rotation changes only columns p and q.
            for (int r = 0; r < n; r++)
            {
                double vrp = v[r][p], vrq = v[r][q];
                v[r][p] = cosine * vrp - sine * vrq;
                v[r][q] = sine * vrp + cosine * vrq;
            }
        }
        Guard.Require(converged, "EIGEN_CONVERGENCE", "Symmetric eigensolver did not converge.");
        // Sorting by eigenvalue reorders v's columns too, so column i of Vectors pairs with
        // Values[i].
        var order = Enumerable.Range(0, n).OrderBy(i => a[i][i]).ToArray();
        return new EigenResult([.. order.Select(i => a[i][i])],
            [.. v.Select(r => order.Select(i => r[i]).ToArray())]);
    }

    /// <summary>
    /// Linear interpolation between knots. Outside the knot range a typed
    /// TERM_COVERAGE failure is raised unless flat extrapolation is requested.
    /// </summary>
    public static double Linear(IReadOnlyList<(double T, double Y)> points, double t,
        string label, bool flat = false)
    {
        Guard.Require(points.Count > 0, "TERM_STRUCTURE",
            label + ": missing term structure.");
        // Each end allows a tolerance of 1e-10 years; with flat set, any t passes.
        Guard.Require(flat || (t >= points[0].T - 1e-10 && t <= points[^1].T + 1e-10),
            "TERM_COVERAGE", $"{label}: no coverage at {t} years.");
        // Endpoint values are returned at the ends and, when flat, beyond them.
        if (t <= points[0].T) return points[0].Y;
        if (t >= points[^1].T) return points[^1].Y;
        // The binary search keeps points[lo].T ≤ t < points[hi].T and relies on T ascending.
        int lo = 0, hi = points.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (points[mid].T <= t) lo = mid; else hi = mid;
        }
        // For knots (1, 0.02) and (2, 0.03) at t = 1.5, w = 0.5 and the result is 0.025.
        double w = (t - points[lo].T) / (points[hi].T - points[lo].T);
        return (1 - w) * points[lo].Y + w * points[hi].Y;
    }

    public static double Quantile(double[] values, double p)
    {
        Guard.Require(values.Length != 0 && p >= 0 && p <= 1, "QUANTILE",
            "Quantile needs observations and a probability.");
        // The copy keeps the caller's array order.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // For values 1 to 5 and p = 0.9, index is 3.6, giving 4 + (5 − 4)·0.6 = 4.6.
        double index = (sorted.Length - 1) * p;
        int low = (int)Math.Floor(index), high = (int)Math.Ceiling(index);
        return sorted[low] + (sorted[high] - sorted[low]) * (index - low);
    }

    /// <summary>
    /// Acklam's inverse normal distribution function. Relative error < 1.15e-9 on (0,1).
    /// </summary>
    public static double InvNormal(double p)
    {
        Guard.Require(p > 0 && p < 1, "NORMAL_P",
            "Normal probability must lie strictly between zero and one.");
        double[] coeff_a = [ -39.6968302866538, 220.946098424521, -275.928510446969, 138.357751867269, -30.6647980661472, 2.50662827745924 ];
        double[] coeff_b = [ -54.4760987982241, 161.585836858041, -155.698979859887, 66.8013118877197, -13.2806815528857 ];
        double[] coeff_c = [ -0.00778489400243029, -0.322396458041136, -2.40075827716184, -2.54973253934373, 4.37466414146497, 2.93816398269878 ];
        double[] coeff_d = [ 0.00778469570904146, 0.32246712907004, 2.445134137143, 3.75440866190742 ];
        // The tail formula uses q = √(−2 ln p_tail) and returns the opposite sign in the upper
        // tail.
        if (p < 0.02425 || p > 0.97575)
        {
            double q = Math.Sqrt(-2 * Math.Log(p < .5 ? p : 1 - p));
            double x = ((((coeff_c[0] * q + coeff_c[1]) * q + coeff_c[2]) * q + coeff_c[3]) * q + coeff_c[4]) * q
                     + coeff_c[5];
            x /= (((coeff_d[0] * q + coeff_d[1]) * q + coeff_d[2]) * q + coeff_d[3]) * q + 1;
            return p < .5 ? x : -x;
        }
        // The central region uses a rational function in r = (p − 0.5)², scaled by z.
        double z = p - .5, r = z * z;
        return (((((coeff_a[0] * r + coeff_a[1]) * r + coeff_a[2]) * r + coeff_a[3]) * r + coeff_a[4]) * r + coeff_a[5]) * z
             / (((((coeff_b[0] * r + coeff_b[1]) * r + coeff_b[2]) * r + coeff_b[3]) * r + coeff_b[4]) * r + 1);
    }
}
