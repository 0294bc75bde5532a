/*
 * Solves linear or convex-quadratic programmes through the native HiGHS library. Solve makes up to
 * two timed attempts through SolveOnce. SolveOnce creates a native instance, packs the dense rows
 * and the lower triangle of Q into compressed sparse arrays, runs the solver, maps its status code
 * to text, and destroys the instance in a finally block. For an optimal quadratic result, Polish
 * re-solves the KKT equations of the constraints that look active at HiGHS's point, and uses that
 * point only if it passes sign, feasibility and objective checks. The static constructor installs
 * Resolve so the library is looked for in application and runtimes folders first.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace MimeNo.Bratedor;

/// <summary>
/// Exact continuous quadratic programming using the native HiGHS QP solver.
/// Inequality rows and finite bounds are represented directly by HiGHS, so they are not added to the objective.
/// </summary>
public static class HighsQuadratic
{
    /// <summary>
    /// Every binding names the library highs, which Resolve maps to a platform file. The int
    /// parameters assume a 32-bit HighsInt, which SolveOnce checks.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Highs_create();

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern void Highs_destroy(nint h);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Highs_getSizeofHighsInt(nint h);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int Highs_setDoubleOptionValue(nint h, string option, double value);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int Highs_setBoolOptionValue(nint h, string option, int value);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Highs_passModel(
        nint h, int n, int r, int nz, int qnz, int aformat, int qformat, int sense, double offset,
        double[] cost, double[] lower, double[] upper, double[] rowLower, double[] rowUpper,
        int[] start, int[] index, double[] value, int[] qStart, int[] qIndex, double[] qValue,
        int[] integrality);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Highs_run(nint h);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Highs_getModelStatus(nint h);

    /// <summary>
    /// The native side fills these four arrays, so each must already have column or row length.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Highs_getSolution(nint h,
        [Out] double[] x, [Out] double[] colDual, [Out] double[] rowValue, [Out] double[] rowDual);

    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)]
    private static extern double Highs_getObjectiveValue(nint h);

    /// <summary>
    /// A static constructor runs before any native call from this class, so the resolver is in
    /// place when Highs_create is first bound.
    /// </summary>
    static HighsQuadratic() =>
        NativeLibrary.SetDllImportResolver(typeof(HighsQuadratic).Assembly, Resolve);

    /// <summary>
    /// Tries each platform file name in the application folder, then runtimes/&lt;rid&gt;/native,
    /// then runtimes/&lt;os&gt;-&lt;arch&gt;/native, then by bare name through the system search
    /// path; the first load that succeeds wins.
    /// </summary>
    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero, here or when nothing loads, hands the lookup back to the runtime's
        // default probing.
        if (name != "highs") return nint.Zero;
        string[] files = OperatingSystem.IsWindows() ? new[] { "highs.dll", "libhighs.dll" } :
            OperatingSystem.IsMacOS() ? new[] { "libhighs.dylib", "highs.dylib" } :
            new[] { "libhighs.so", "libhighs.so.1", "highs.so" };
        string rid = RuntimeInformation.RuntimeIdentifier;
        // Built from OS and process architecture, e.g. Linux on X64 gives linux-x64, for when the
        // runtime identifier differs from that folder name.
        string fallback = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        foreach (string directory in new[] {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native"),
            Path.Combine(AppContext.BaseDirectory, "runtimes", fallback, "native") })
        {
            foreach (string candidate in files)
            {
                if (NativeLibrary.TryLoad(Path.Combine(directory, candidate), out var handle)) return handle;
            }
        }
        foreach (string candidate in files)
        {
            if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
        }
        return nint.Zero;
    }

    /// <summary>Minimize 0.5*x'Qx+c'x subject to rows and bounds.</summary>
    public static ExactSolution Solve(double[,]? q, double[] c, IReadOnlyList<double[]> rows,
        double[] rowLower, double[] rowUpper, double[] lower, double[] upper, double seconds = 20.0)
    {
        // The time budget is split: seconds = 20 gives each attempt a 10-second limit. A quadratic
        // problem is first tried with regularisation forced to 0. A linear problem gets one
        // attempt with null, so the option keeps its default, and it still uses only half the
        // budget.
        ExactSolution first = SolveOnce(q, c, rows, rowLower, rowUpper, lower, upper, seconds / 2, q is null ? null : 0);
        if (first.Optimal || q is null) return first;

        // The retry leaves qp_regularization_value at the solver's default.
        return SolveOnce(q, c, rows, rowLower, rowUpper, lower, upper, seconds / 2, null);
    }

    private static ExactSolution SolveOnce(double[,]? q, double[] c, IReadOnlyList<double[]> rows,
        double[] rowLower, double[] rowUpper, double[] lower, double[] upper, double seconds, double? regularisation)
    {
        int n = c.Length, m = rows.Count;
        // Each row and both column-bound arrays need length n, the row-bound arrays length m, and
        // Q must be n×n; otherwise nothing reaches the native side.
        if (lower.Length != n || upper.Length != n || rowLower.Length != m || rowUpper.Length != m ||
            rows.Any(row => row.Length != n) || q is not null && (q.GetLength(0) != n || q.GetLength(1) != n))
            throw new ArgumentException("Inconsistent programme dimensions.");

        // Infinite bounds are sent as ±1e30 so the native arrays hold only finite numbers; finite
        // values pass unchanged.
        static double Bound(double value) =>
            double.IsPositiveInfinity(value) ? 1e30 : double.IsNegativeInfinity(value) ? -1e30 : value;

        nint h;
        // A load or binding failure first shows up at this call and is rewrapped with its message.
        try
        {
            h = Highs_create();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            throw new InvalidOperationException("The HiGHS solver is not available: " + ex.Message, ex);
        }
        if (h == nint.Zero) throw new InvalidOperationException("HiGHS could not create a solver instance.");
        try
        {
            // The P/Invoke signatures marshal counts and index arrays as 32-bit, so a 64-bit
            // HighsInt build would misread them.
            if (Highs_getSizeofHighsInt(h) != 4) throw new InvalidOperationException("This binding requires a HiGHS build with 32-bit HighsInt.");
            Check(Highs_setBoolOptionValue(h, "output_flag", 0), "output_flag");
            Check(Highs_setDoubleOptionValue(h, "time_limit", seconds), "time_limit");
            if (regularisation is { } value) Check(Highs_setDoubleOptionValue(h, "qp_regularization_value", value), "qp_regularization_value");

            // Compressed row storage: row k's entries start at start[k], and a final entry closes
            // the last row. Example: rows {1,0,2} and {0,0,3} give start {0,2,3}, index {0,2,2},
            // values {1,2,3}; exact zeros are skipped.
            var start = new List<int> { 0 };
            var index = new List<int>();
            var aValue = new List<double>();
            foreach (double[] row in rows)
            {
                for (int j = 0; j < n; j++)
                {
                    if (row[j] == 0) continue;
                    index.Add(j); aValue.Add(row[j]);
                }
                start.Add(index.Count);
            }
            // Q goes column by column, and only entries on or below the diagonal are read. With q
            // null every column is empty and qStart is all zeros.
            var qStart = new List<int> { 0 };
            var qIndex = new List<int>();
            var qValue = new List<double>();
            for (int col = 0; col < n; col++)
            {
                if (q is not null)
                {
                    for (int row = col; row < n; row++)
                    {
                        if (q[row, col] == 0) continue;
                        qIndex.Add(row); qValue.Add(q[row, col]);
                    }
                }
                qStart.Add(qIndex.Count);
            }

            // The format arguments must match the row-wise A and lower-triangular Q built above;
            // the all-zero integrality array keeps every variable continuous.
            Check(Highs_passModel(h, n, m, index.Count, qValue.Count, 2, 1, 1, 0,
                c, lower.Select(Bound).ToArray(), upper.Select(Bound).ToArray(),
                rowLower.Select(Bound).ToArray(), rowUpper.Select(Bound).ToArray(),
                start.ToArray(), index.ToArray(), aValue.ToArray(),
                qStart.ToArray(), qIndex.ToArray(), qValue.ToArray(), new int[n]), "passModel");
            int runCode = Highs_run(h);
            // A failed run on a regularised attempt becomes a non-optimal result rather than an
            // exception, so Solve can retry. Other attempts throw through Check.
            if (runCode < 0 && regularisation is not null) return new ExactSolution($"Run error ({runCode})", false, new double[n], double.NaN);
            Check(runCode, "run");

            int modelStatus = Highs_getModelStatus(h);
            var x = new double[n];
            // The point is read whatever the status, so X may hold a time-limited point; the duals
            // go into arrays that are then discarded.
            Check(Highs_getSolution(h, x, new double[n], new double[m], new double[m]), "getSolution");
            string status = modelStatus switch
            {
                7 => "Optimal", 8 => "Infeasible", 9 => "UnboundedOrInfeasible",
                10 => "Unbounded", 13 => "TimeLimit", 14 => "IterationLimit", 17 => "Interrupted", _ => $"Status {modelStatus}"
            };
            // Optimality also needs every coordinate finite; otherwise the objective is NaN.
            bool optimal = modelStatus == 7 && x.All(double.IsFinite);
            // A null from Polish keeps HiGHS's point.
            if (optimal && q is not null && Polish(q, c, rows, rowLower, rowUpper, lower, upper, x) is { } exact) x = exact;
            return new ExactSolution(status, optimal, x, optimal ? Objective(q, c, x) : double.NaN);
        }
        finally { Highs_destroy(h); }
    }

    /// <summary>
    /// Returns c'x + 0.5 x'Qx summed over every entry of Q, or just c'x when q is null. Example: Q
    /// = [[2]], c = [-4], x = [2] gives -8 + 4 = -4.
    /// </summary>
    private static double Objective(double[,]? q, double[] c, double[] x)
    {
        double value = 0;
        for (int i = 0; i < x.Length; i++)
        {
            value += c[i] * x[i];
            if (q is not null)
            {
                for (int j = 0; j < x.Length; j++) value += 0.5 * x[i] * q[i, j] * x[j];
            }
        }
        return value;
    }

    /// <summary>
    /// Refines the positive HiGHS termination by solving the KKT system of an active-set estimate.
    /// The returned point is accepted only when its multipliers have the expected signs, it satisfies all rows and bounds,
    /// and it does not increase the original objective.
    /// </summary>
    private static double[]? Polish(double[,] q, double[] c, IReadOnlyList<double[]> rows, double[] rowLower,
        double[] rowUpper, double[] lower, double[] upper, double[] x)
    {
        int n = x.Length;
        var active = new List<(double[] A, double B, int Sign)>();
        for (int i = 0; i < rows.Count; i++)
        {
            // A row is active when its value lies within 1e-6 times its largest absolute
            // coefficient (at least 1) of a finite bound. Sign 0 marks equal finite bounds,
            // whatever x is; 1 marks the lower side and -1 the upper side.
            double value = Maths.Dot(rows[i], x), scale = Math.Max(1.0, rows[i].Select(Math.Abs).Max());
            if (double.IsFinite(rowLower[i]) && rowLower[i] == rowUpper[i]) active.Add((rows[i], rowLower[i], 0));
            else if (double.IsFinite(rowLower[i]) && Math.Abs(value - rowLower[i]) <= 1e-6 * scale) active.Add((rows[i], rowLower[i], 1));
            else if (double.IsFinite(rowUpper[i]) && Math.Abs(value - rowUpper[i]) <= 1e-6 * scale) active.Add((rows[i], rowUpper[i], -1));
        }
        for (int j = 0; j < n; j++)
        {
            // Variable bounds join as unit-vector rows with the same signs and an absolute 1e-6
            // tolerance.
            var e = new double[n]; e[j] = 1;
            if (double.IsFinite(lower[j]) && lower[j] == upper[j]) active.Add((e, lower[j], 0));
            else if (double.IsFinite(lower[j]) && Math.Abs(x[j] - lower[j]) <= 1e-6) active.Add((e, lower[j], 1));
            else if (double.IsFinite(upper[j]) && Math.Abs(x[j] - upper[j]) <= 1e-6) active.Add((e, upper[j], -1));
        }

        // Equalities come first; each constraint is kept only when it is linearly independent of those already kept.
        var constraints = new List<(double[] A, double B, int Sign)>();
        var directions = new List<double[]>();
        // OrderBy is stable and sorts false first, so sign-0 constraints are tried before
        // inequalities.
        foreach (var constraint in active.OrderBy(value => value.Sign != 0))
        {
            var candidate = (double[])constraint.A.Clone();
            double originalNorm = Math.Sqrt(Maths.Dot(candidate, candidate));
            // Two projection passes remove the rounding that a single Gram–Schmidt pass leaves
            // behind.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (double[] basis in directions)
                {
                    double projection = Maths.Dot(candidate, basis);
                    for (int i = 0; i < n; i++) candidate[i] -= projection * basis[i];
                }
            }

            double residual = Math.Sqrt(Maths.Dot(candidate, candidate));
            // A remainder at most 1e-10 of the candidate's own norm marks it dependent, so it is
            // dropped. The 1e-300 floor makes an all-zero row's threshold 1e-310, so zero rows are
            // dropped too.
            if (residual <= 1e-10 * Math.Max(originalNorm, 1e-300))
                continue;

            for (int i = 0; i < n; i++) candidate[i] /= residual;
            directions.Add(candidate);
            constraints.Add(constraint);
        }

        // Builds [Q A'; A 0][x; λ] = [-c; b] for the kept constraints, each treated as an
        // equality.
        int m = constraints.Count;
        var kkt = new double[n + m, n + m];
        var right = new double[n + m];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++) kkt[i, j] = q[i, j];
            right[i] = -c[i];
        }
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++) { kkt[n + i, j] = constraints[i].A[j]; kkt[j, n + i] = constraints[i].A[j]; }
            right[n + i] = constraints[i].B;
        }
        double[] solution;
        // If the linear solve raises InputException, polishing is abandoned.
        try { solution = LinearAlgebra.Solve(kkt, right); }
        catch (InputException) { return null; }
        var refined = solution.Take(n).ToArray();
        // Since Qx + c = -A'λ, an active lower side needs λ ≤ 0 and an active upper side λ ≥ 0. A
        // multiplier of the wrong sign beyond 1e-9 times cScale rejects the point; e.g. a
        // lower-side λ of 0.5 with cScale 1 is rejected.
        double cScale = Math.Max(1.0, c.Select(Math.Abs).Max());
        for (int i = 0; i < m; i++)
            if (constraints[i].Sign * solution[n + i] > 1e-9 * cScale) return null;
        // The refined point must meet every row and bound within 1e-12, much tighter than the 1e-6
        // used to choose the active set.
        for (int i = 0; i < rows.Count; i++)
        {
            double value = Maths.Dot(rows[i], refined), tolerance = 1e-12 * Math.Max(1.0, rows[i].Select(Math.Abs).Max());
            if (double.IsFinite(rowLower[i]) && value < rowLower[i] - tolerance ||
                double.IsFinite(rowUpper[i]) && value > rowUpper[i] + tolerance) return null;
        }
        for (int j = 0; j < n; j++)
            if (double.IsFinite(lower[j]) && refined[j] < lower[j] - 1e-12 || double.IsFinite(upper[j]) && refined[j] > upper[j] + 1e-12) return null;
        double objective = Objective(q, c, x);
        // Ties and small gains within a relative 1e-12 go to the refined point.
        return Objective(q, c, refined) <= objective + 1e-12 * Math.Max(1.0, Math.Abs(objective)) ? refined : null;
    }

    private static void Check(int code, string operation)
    {
        // Only negative return codes throw; zero and positive codes pass.
        if (code < 0) throw new InvalidOperationException($"HiGHS {operation} failed ({code}).");
    }
}
