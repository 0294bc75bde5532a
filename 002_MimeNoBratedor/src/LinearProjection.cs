/*
 * Turns a sum-to-one row, per-asset bounds and linear limits into unit-length constraint rows
 * once, then finds the point of that set nearest a target using an active-set method started from
 * a supplied feasible point. Each call to TryProject keeps its own active set. It steps toward the
 * target inside the active faces, adds the first inequality it hits and drops inequalities whose
 * multipliers turn negative. It returns null for an infeasible start, a singular system, a
 * dependent blocking row or 500 iterations without convergence.
 */
namespace MimeNo.Bratedor;

/// <summary>Orthogonal projection onto the polytope defined by the weight simplex, weight bounds and linear limits.</summary>
public sealed class LinearProjection
{
    private readonly Row[] rows;
    private readonly int dimension;

    /// <summary>Creates a projection for simplex, bounds, and exact/minimum/maximum linear limits.</summary>
    public LinearProjection(Asset[] assets, LinearLimit[] limits)
    {
        dimension = assets.Length;
        var constraints = new List<Row>();
        // Weights must sum to exactly one, so this is the only row added as an equality before the
        // bounds.
        Add(Enumerable.Repeat(1.0, dimension).ToArray(), 1.0, true);
        for (var index = 0; index < dimension; index++)
        {
            var coefficient = new double[dimension];
            coefficient[index] = 1.0;
            Add(coefficient, assets[index].Maximum);
            // A lower bound is stored as -x_i <= -Minimum so that every inequality row has the
            // same A·x <= B form.
            Add(coefficient.Select(value => -value).ToArray(), -assets[index].Minimum);
        }

        foreach (var limit in limits)
        {
            // When Minimum equals Maximum, one equality row is added instead of two opposing
            // inequalities, which would be degenerate for the active set.
            if (limit.Minimum == limit.Maximum) Add(limit.Coefficients, limit.Maximum, true);
            else
            {
                Add(limit.Coefficients, limit.Maximum);
                Add(limit.Coefficients.Select(value => -value).ToArray(), -limit.Minimum);
            }
        }

        rows = constraints.ToArray();

        void Add(double[] a, double b, bool equality = false)
        {
            // An infinite bound, such as a Maximum of +infinity, imposes nothing, so no row is
            // added.
            if (!double.IsFinite(b)) return;
            var norm = Math.Sqrt(a.Sum(v => v * v));
            if (!double.IsFinite(norm)) throw new InputException("Constraint coefficients are too large for a stable projection; rescale the supplied metric.");
            if (norm == 0)
            {
                // A zero row reads 0 = b or 0 <= b; it is dropped when that holds and rejected
                // when it cannot.
                if (equality ? Math.Abs(b) > 1e-12 : b < 0)
                    throw new InputException("A zero-coefficient constraint has an impossible bound.");
                return;
            }
            // Dividing by the norm makes each normal unit length, so later tolerances measure
            // distance; a = [3,4], b = 10 becomes [0.6,0.8], 2.
            constraints.Add(new(a.Select(v => v / norm).ToArray(), b / norm, equality));
        }
    }

    /// <summary>Projects a target vector onto the constraint set in its L2 norm, returning null when infeasible or not converged.</summary>
    public double[]? TryProject(
        double[] target,
        double[] feasibleStart,
        CancellationToken cancellation = default)
    {
        if (target.Length != dimension || feasibleStart.Length != dimension ||
            target.Concat(feasibleStart).Any(value => !double.IsFinite(value)))
            throw new InputException("Projection vectors must match the finite asset universe.");
        // The start must satisfy every row within 1e-9, or the active-set walk would begin outside
        // the set.
        if (rows.Any(r => r.Equality ? Math.Abs(Maths.Dot(r.A, feasibleStart) - r.B) > 1e-9 :
            Maths.Dot(r.A, feasibleStart) > r.B + 1e-9)) return null;

        var x = (double[])feasibleStart.Clone();
        var active = new List<int>();
        for (var index = 0; index < rows.Length; index++)
            if (rows[index].Equality && Independent(index)) active.Add(index);
        for (var iteration = 0; iteration < 500; iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            var size = active.Count;
            var residual = target.Zip(x, (t, v) => t - v).ToArray();
            // Solving G·λ = h with the Gram matrix of active normals gives the multipliers, and
            // residual minus Σλ·a is the residual projected onto the active faces.
            var g = new double[size, size];
            var h = new double[size];
            for (var i = 0; i < size; i++)
            {
                h[i] = Maths.Dot(rows[active[i]].A, residual);
                for (var j = 0; j < size; j++) g[i, j] = Maths.Dot(rows[active[i]].A, rows[active[j]].A);
            }

            double[] multipliers;
            try { multipliers = LinearAlgebra.Solve(g, h); }
            catch (InputException) { return null; }

            var direction = (double[])residual.Clone();
            for (var i = 0; i < size; i++)
                for (var d = 0; d < dimension; d++) direction[d] -= multipliers[i] * rows[active[i]].A[d];
            // A vanishing direction means x is the nearest point on the current face, so the
            // multiplier signs decide whether it is optimal.
            if (direction.Max(v => Math.Abs(v)) < 1e-10)
            {
                // Release the active inequality with the most negative multiplier, if any.
                var releaseIndex = -1;
                // Starting at -1e-10 keeps multipliers that are negative only by rounding from
                // releasing a row.
                var worst = -1e-10;
                for (var i = 0; i < size; i++)
                {
                    if (!rows[active[i]].Equality && multipliers[i] < worst)
                    {
                        worst = multipliers[i];
                        releaseIndex = i;
                    }
                }
                // With no negative inequality multiplier the optimality conditions hold, so x is
                // the result.
                if (releaseIndex < 0) return x;
                active.RemoveAt(releaseIndex);
                continue;
            }

            // A full step of 1 reaches the face optimum; the ratio test shortens it at the first
            // inequality crossed.
            var alpha = 1.0;
            var blocking = -1;
            for (var index = 0; index < rows.Length; index++)
            {
                if (rows[index].Equality || active.Contains(index)) continue;
                var denominator = Maths.Dot(rows[index].A, direction);
                if (denominator <= 1e-12) continue;
                // The step is clamped at zero for rows already slightly violated; slack 0.2 over
                // a·d = 0.5 gives 0.4.
                var ratio = Math.Max(0, (rows[index].B - Maths.Dot(rows[index].A, x)) / denominator);
                if (ratio < alpha) { alpha = ratio; blocking = index; }
            }

            for (var d = 0; d < dimension; d++) x[d] += alpha * direction[d];
            if (blocking >= 0)
            {
                // A blocking row dependent on the active set would make G singular, so the
                // projection gives up.
                if (!Independent(blocking)) return null;
                active.Add(blocking);
            }
        }
        return null;

        // Gram–Schmidt orthonormalizes the active normals, then removes their components from the
        // candidate in two passes for accuracy; it counts as independent when what remains has a
        // norm above 1e-9.
        bool Independent(int index)
        {
            var vector = (double[])rows[index].A.Clone();
            var basis = new List<double[]>();
            foreach (var activeIndex in active)
            {
                var b = (double[])rows[activeIndex].A.Clone();
                foreach (var existing in basis)
                {
                    var scale = Maths.Dot(b, existing);
                    for (var d = 0; d < dimension; d++) b[d] -= scale * existing[d];
                }

                var norm = Math.Sqrt(b.Sum(v => v * v));
                if (norm < 1e-10) return false;
                for (var d = 0; d < dimension; d++) b[d] /= norm;
                basis.Add(b);
            }

            for (var pass = 0; pass < 2; pass++)
                foreach (var existing in basis)
                {
                    var scale = Maths.Dot(vector, existing);
                    for (var d = 0; d < dimension; d++) vector[d] -= scale * existing[d];
                }
            return vector.Sum(v => v * v) > 1e-18;
        }
    }

    /// <summary>
    /// A holds a unit normal and B its offset; Equality selects A·x = B rather than A·x &lt;= B.
    /// </summary>
    private sealed record Row(double[] A, double B, bool Equality);
}

/// <summary>A supported absolute or relative metric forecast level view.</summary>
public sealed record ScenarioView(
    string Id,
    string Statistic,
    string AssetId,
    string? RelativeId,
    int Factor,
    int Month,
    double Threshold,
    double? Lower,
    double? Upper,
    double Confidence);

/// <summary>An allocation objective for a given month and basis.</summary>
public sealed record AllocationGoal(
    string Id,
    int Month,
    string Basis,
    double Target,
    double Weight);

/// <summary>A method selection or fallback diagnostic.</summary>
public sealed record MethodDiagnostic(
    string Layer,
    string Method,
    string? Model,
    string Item,
    double? Value,
    string Detail);
