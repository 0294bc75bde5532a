/*
 * Holds the dense numerical routines the study relies on. These are an annualised, shrunk sample
 * covariance of the input log returns, a linear solver by Gaussian elimination with partial
 * pivoting, a Cholesky factor with a small diagonal ridge, and the quadratic form wᵀΣw. The solver
 * and factorisation throw InputException instead of returning unusable numbers.
 */
namespace MimeNo.Bratedor;

public static class LinearAlgebra
{
    /// <summary>
    /// Rows of LogReturns are observations and columns are assets. The ×12 scaling treats rows as
    /// months.
    /// </summary>
    public static double[,] AnnualCovariance(StudyInput input)
    {
        var n = input.LogReturns.GetLength(0); var k = input.Assets.Length;
        var mean = new double[k]; var matrix = new double[k, k];
        for (var j = 0; j < k; j++) for (var i = 0; i < n; i++) mean[j] += input.LogReturns[i, j] / n;
        var shrink = input.Settings.Number("covariance_shrinkage", .2);
        for (var a = 0; a < k; a++) for (var b = 0; b < k; b++)
        {
            double sum = 0;
            for (var i = 0; i < n; i++) sum += (input.LogReturns[i, a] - mean[a]) * (input.LogReturns[i, b] - mean[b]);
            // The sample covariance uses the n − 1 divisor. Off-diagonal terms shrink toward zero
            // by the covariance_shrinkage setting (default 0.2). A monthly covariance of 0.001
            // becomes 0.012 annually and then 0.0096.
            matrix[a, b] = sum * 12 / (n - 1) * (a == b ? 1 : 1 - shrink);
        }
        // A floor on each variance keeps the diagonal strictly positive.
        for (var i = 0; i < k; i++) matrix[i, i] = Math.Max(matrix[i, i], 1e-10);
        return matrix;
    }

    public static double[] Solve(double[,] matrix, double[] rhs)
    {
        // Works on copies, so the caller's matrix and right-hand side are left unchanged.
        var n = rhs.Length; var a = (double[,])matrix.Clone(); var b = (double[])rhs.Clone();
        for (var p = 0; p < n; p++)
        {
            // Partial pivoting picks the largest remaining entry in column p, to limit rounding
            // growth.
            var best = p; for (var q = p + 1; q < n; q++) if (Math.Abs(a[q, p]) > Math.Abs(a[best, p])) best = q;
            if (Math.Abs(a[best, p]) < 1e-15) throw new InputException("Singular numerical system; review covariance and view uncertainty.");
            if (best != p)
            {
                for (var j = p; j < n; j++) (a[p, j], a[best, j]) = (a[best, j], a[p, j]);
                (b[p], b[best]) = (b[best], b[p]);
            }
            for (var r = p + 1; r < n; r++)
            {
                var f = a[r, p] / a[p, p];
                for (var j = p; j < n; j++) a[r, j] -= f * a[p, j];
                b[r] -= f * b[p];
            }
        }
        var x = new double[n];
        for (var r = n - 1; r >= 0; r--)
        {
            var sum = b[r]; for (var j = r + 1; j < n; j++) sum -= a[r, j] * x[j]; x[r] = sum / a[r, r];
        }
        // Back substitution can still overflow when pivots are tiny, so non-finite results are
        // rejected.
        if (x.Any(v=>!double.IsFinite(v))) throw new InputException("Nonfinite matrix solution.");
        return x;
    }

    /// <summary>
    /// Returns lower-triangular L with L·Lᵀ = covariance + ridge·I, reading only the lower triangle
    /// of the input.
    /// </summary>
    public static double[,] Cholesky(double[,] covariance, double ridge = 1e-10)
    {
        var n = covariance.GetLength(0); var L = new double[n, n];
        for (var i = 0; i < n; i++) for (var j = 0; j <= i; j++)
        {
            var value = covariance[i, j] + (i == j ? ridge : 0);
            for (var k = 0; k < j; k++) value -= L[i, k] * L[j, k];
            if (i == j) { if (value <= 0) throw new InputException("Covariance is not positive definite after the declared numerical ridge."); L[i, j] = Math.Sqrt(value); }
            else L[i, j] = value / L[j, j];
        }
        return L;
    }

    /// <summary>
    /// wᵀ·cov·w; with a covariance matrix this is the portfolio variance of weights w.
    /// </summary>
    public static double Quadratic(double[] w, double[,] cov)
    {
        double sum = 0;
        for (var i = 0; i < w.Length; i++) for (var j = 0; j < w.Length; j++) sum += w[i] * cov[i, j] * w[j];
        return sum;
    }
}
