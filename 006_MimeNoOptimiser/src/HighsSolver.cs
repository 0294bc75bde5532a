/*
 * Solves a LinearModel as an LP, convex QP or MILP by calling the HiGHS C library directly through
 * P/Invoke, and wraps the result in a SolverOutcome. Solve builds the constraint matrix with Rows
 * and the Hessian column by column, passes both to one native instance, and reads the result
 * through Run. For a QP, StartingPoint first solves the same constraints with zero cost on a
 * separate instance, and that point and basis seed the quadratic solve. Each instance is destroyed
 * in a finally block, and one Stopwatch per method tracks the time budget. Check turns negative
 * native return codes into exceptions.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace MimeNo.Optimiser;
/// <summary>Dependency-free direct HiGHS bindings. It does not load the HiGHS .NET API.</summary>
public static class HighsSolver
{
    /// <summary>
    /// Status text used when a run fails without a definite model status. It is public so callers
    /// can compare an outcome's status against it.
    /// </summary>
    public const string SolveError = "SolveError";
    /// <summary>
    /// The static constructor runs before any member is used, so the resolver is installed before
    /// the first DllImport call binds to "highs".
    /// </summary>
    static HighsSolver() => NativeLibrary.SetDllImportResolver(typeof(HighsSolver).Assembly, Resolve);
    private static IntPtr Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero hands any other library name back to the runtime's default
        // probing.
        if (name != "highs") return IntPtr.Zero;
        // Windows tries two file names; macOS and every other system each try a single name.
        var names = OperatingSystem.IsWindows() ? new[] { "highs.dll", "libhighs.dll" } : OperatingSystem.IsMacOS() ? new[] { "libhighs.dylib" } : new[] { "libhighs.so" };
        // Each folder is searched for every candidate name before moving to the next folder: the
        // application base directory first, then runtimes/win-x64/native, then
        // runtimes/linux-x64/native.
        foreach (var folder in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"), Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-x64", "native") })
            foreach (var library in names)
                if (NativeLibrary.TryLoad(Path.Combine(folder, library), out var candidate)) return candidate;
        // A bare file name lets the operating system loader search its standard library paths.
        foreach (var library in names) if (NativeLibrary.TryLoad(library, out var fallback)) return fallback;
        // With no match, the runtime falls back to its own probing, and a DllNotFoundException
        // surfaces at the first native call if that also fails.
        return IntPtr.Zero;
    }
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr Highs_create();
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern void Highs_destroy(IntPtr h);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr Highs_version();
    /// <summary>
    /// The bindings marshal every HighsInt as a 32-bit int, so a build with 64-bit HighsInt would
    /// misread sizes and indices.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_getSizeofHighsInt(IntPtr h);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_setDoubleOptionValue(IntPtr h, string option, double value);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_setIntOptionValue(IntPtr h, string option, int value);
    /// <summary>
    /// Boolean options cross the boundary as int, with 0 for false and 1 for true.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_setBoolOptionValue(IntPtr h, string option, int value);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_setStringOptionValue(IntPtr h, string option, string value);
    /// <summary>
    /// The caller supplies the counts n, r, nz and qnz, and each array must match them. Solve
    /// passes a-format 2 to match the row-wise arrays from Rows, and a null integrality array when
    /// the model has no integer columns.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_passModel(IntPtr h, int n, int r, int nz, int qnz, int aformat, int qformat, int sense, double offset, double[] cost, double[] lower, double[] upper, double[] rowLower, double[] rowUpper, int[] start, int[] index, double[] value, int[] qStart, int[] qIndex, double[] qValue, int[] integrality);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_run(IntPtr h);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_clearSolver(IntPtr h);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_setSolution(IntPtr h, double[] colValue, double[] rowValue, double[] colDual, double[] rowDual);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_setBasis(IntPtr h, int[] colStatus, int[] rowStatus);
    /// <summary>
    /// [Out] copies the statuses written by the native side back into the managed arrays, which the
    /// caller sizes to n and r.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_getBasis(IntPtr h, [Out] int[] colStatus, [Out] int[] rowStatus);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_getModelStatus(IntPtr h);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_getIntInfoValue(IntPtr h, string name, out int value);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] private static extern int Highs_getDoubleInfoValue(IntPtr h, string name, out double value);
    /// <summary>
    /// The four arrays must be sized n, n, r and r. Callers pass throwaway arrays for the parts
    /// they ignore.
    /// </summary>
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern int Highs_getSolution(IntPtr h, [Out] double[] x, [Out] double[] colDual, [Out] double[] rowValue, [Out] double[] rowDual);
    [DllImport("highs", CallingConvention = CallingConvention.Cdecl)] private static extern double Highs_getObjectiveValue(IntPtr h);
    /// <summary>
    /// The seconds parameter is the whole budget, including any QP starting-point solve. warmStart
    /// is used only for integer models of exactly n columns. primaryObjective changes the gap
    /// settings, and progress false silences solver output.
    /// </summary>
    public static SolverOutcome Solve(LinearModel model, PortfolioInput p, double seconds, Action<string> log, double[]? warmStart = null, bool primaryObjective = true, bool progress = true)
    {
        // Integer models with a quadratic objective are rejected before any native instance is
        // created.
        if (model.IsQp && model.IsMip) throw new InvalidDataException("HiGHS does not support MIQP in this application.");
        // A zero or negative budget returns a TimeLimit outcome with no solution, without loading
        // the library; the version string is empty.
        if (seconds <= 0) return new SolverOutcome("TimeLimit", false, false, Array.Empty<double>(), 0, 0, null, "HiGHS", "");
        var clock = Stopwatch.StartNew();
        // A solver presumes nothing about the matrix: the rules of the quadratic
        // model are first solved as a feasibility program, as a certified LP,
        // whose vertex seeds the quadratic solve. All time left over goes to the
        // quadratic solve.
        var hot = model.IsQp ? StartingPoint(model, p, seconds, log) : null;
        // When the constraints alone are infeasible, the outcome StartingPoint built is returned,
        // with its time replaced by the total elapsed here.
        if (hot is { Feasible: false }) return hot.Outcome with { Seconds = clock.Elapsed.TotalSeconds };
        var highs = Highs_create();
        if (highs == IntPtr.Zero) throw new InvalidOperationException("HiGHS could not create a solver instance.");
        try
        {
            if (Highs_getSizeofHighsInt(highs) != 4) throw new InvalidOperationException("This binding requires a HiGHS build with 32-bit HighsInt.");
            var version = Marshal.PtrToStringAnsi(Highs_version()) ?? "unknown";
            // The remaining budget is floored at one millisecond. For example, with 10 s given and
            // 9.9995 s spent on the starting point, 0.001 s is passed rather than 0.0005 s or a
            // negative value.
            SetOptions(highs, p, Math.Max(.001, seconds - clock.Elapsed.TotalSeconds), primaryObjective);
            // This runs after SetOptions has switched output on, so it overrides that setting.
            if (!progress) Check(Highs_setBoolOptionValue(highs, "output_flag", 0), "output_flag");
            int n = model.Variables.Count, rows = model.Rows.Count;
            var (start, index, value) = Rows(model);
            // hStart receives one entry per column after its leading 0, so its final length is
            // n+1, and each value marks where that column ends in hIndex.
            var hStart = new List<int> { 0 }; var hIndex = new List<int>(); var hValue = new List<double>();
            // A lookup returns an empty sequence for a column with no couplings, so every column
            // can be queried.
            var couplings = model.OffDiagonalHessian.ToLookup(v => v.Column);
            for (int j = 0; j < n; j++)
            {
                // A zero diagonal is left out, so an LP ends with qnz equal to 0.
                if (model.Variables[j].QDiagonal != 0) { hIndex.Add(j); hValue.Add(model.Variables[j].QDiagonal); }
                // Each column lists its diagonal first, then its couplings in ascending row order.
                // For example, a diagonal of 2 on column 0 with a coupling (row 1, 0.5) gives
                // hIndex [0,1], hValue [2,0.5] and hStart [0,2].
                foreach (var v in couplings[j].OrderBy(v => v.Row)) { hIndex.Add(v.Row); hValue.Add(v.Value); }
                hStart.Add(hIndex.Count);
            }
            // The objective is always passed as minimisation, and the model's constant offset is
            // added natively.
            Check(Highs_passModel(highs, n, rows, index.Length, hValue.Count, 2, 1,
                (int)ObjectiveSense.Minimize, model.ObjectiveOffset,
                model.Variables.Select(v => v.Cost).ToArray(), model.Variables.Select(v => v.Lower).ToArray(),
                model.Variables.Select(v => v.Upper).ToArray(), model.Rows.Select(v => v.Lower).ToArray(),
                model.Rows.Select(v => v.Upper).ToArray(), start, index, value, hStart.ToArray(), hIndex.ToArray(), hValue.ToArray(),
                model.IsMip ? model.Variables.Select(v => v.Integer).ToArray() : null), "passModel");
            // A seed exists only for a QP whose constraint LP ended Optimal.
            if (hot is { } seed)
            {
                // The point of the rules of the quadratic model, certified
                // feasible and optimal by the LP, and its basis. Whatever
                // time the LP did not use belongs to the quadratic solve.
                Check(Highs_setDoubleOptionValue(highs, "qp_regularization_value", 0), "qp_regularization_value");
                // HiGHS builds without this option (1.12 among them) refuse it; the quadratic
                // solve then starts from the point and basis below alone.
                Highs_setBoolOptionValue(highs, "qp_allow_hot_start", 1);
                // Row values are supplied along with column values, so the solver receives a
                // complete primal point. Duals are left null.
                Check(Highs_setSolution(highs, seed.Columns, seed.RowValues, null, null), "setSolution");
                // This reuses the LP's column and row statuses, which share the QP's layout
                // because both came from the same rows and bounds.
                Check(Highs_setBasis(highs, seed.ColumnStatus, seed.RowStatus), "setBasis");
            }
            // A warm start of the wrong length, or one given for a non-integer model, is silently
            // ignored.
            double[]? startingPoint = model.IsMip && warmStart is { Length: var startLength } && startLength == n ? warmStart : null;
            if (startingPoint != null)
                Check(Highs_setSolution(highs, startingPoint, null, null, null), "setSolution");
            log($"HiGHS {version}: {n:N0} variables, {rows:N0} rows, {index.Length:N0} nonzero coefficients. {(model.IsMip ? "MILP" : model.IsQp ? "Convex QP" : "LP")}.");
            // The first solve uses presolve with whatever settings SetOptions applied.
            var outcome = Run(highs, model, n, rows, clock, version, log);
            // An integer model that HiGHS calls infeasible deserves a second
            // solve without presolve: a contradiction stemming from a defect
            // of the presolver cannot be ruled out, and an uncertain
            // infeasibility is not a proof.
            if (model.IsMip && outcome.Status is "Infeasible" or "UnboundedOrInfeasible" && seconds - clock.Elapsed.TotalSeconds > 0)
            {
                // The retry runs only when some budget remains after the first solve.
                log("HiGHS found the integer model infeasible; solving it again without presolve to confirm.");
                // The time limit is reset to what is left of the original budget, with the same
                // one-millisecond floor.
                Check(Highs_setDoubleOptionValue(highs, "time_limit", Math.Max(.001, seconds - clock.Elapsed.TotalSeconds)), "time_limit");
                // Presolve stays off on this instance for the rest of its life.
                Check(Highs_setStringOptionValue(highs, "presolve", "off"), "presolve");
                // Clearing the solver drops the first run's solution state, so the warm start has
                // to be supplied again on the next line.
                Check(Highs_clearSolver(highs), "clearSolver");
                if (startingPoint != null) Check(Highs_setSolution(highs, startingPoint, null, null, null), "setSolution");
                outcome = Run(highs, model, n, rows, clock, version, log);
            }
            // After a retry, the retry's outcome replaces the first one entirely.
            return outcome;
        }
        finally { Highs_destroy(highs); }
    }
    /// <summary>
    /// p.N supplies numeric settings and p.S string settings. The thread count is truncated to int.
    /// </summary>
    private static void SetOptions(IntPtr h, PortfolioInput p, double seconds, bool primaryObjective = true)
    {
        Check(Highs_setDoubleOptionValue(h, "time_limit", seconds), "time_limit");
        Check(Highs_setIntOptionValue(h, "threads", (int)p.N("Threads")), "threads");
        // A ratio objective must close its gap before the optimum means anything;
        // relative tolerance follows the objective value, so it is set to zero here.
        bool ratio = primaryObjective && p.S("Objective") is "MAX_BOOK_YIELD" or "MAX_MARKET_YIELD" or "MAX_SPREAD";
        // Outside the ratio objectives, the user's MipRelativeGap setting applies.
        Check(Highs_setDoubleOptionValue(h, "mip_rel_gap", ratio ? 0 : p.N("MipRelativeGap")), "mip_rel_gap");
        // The absolute gap closes the same way in the Yield Evaluator's first
        // stage, whose optimum is a threshold compared for its sign.
        if (ratio || !primaryObjective) Check(Highs_setDoubleOptionValue(h, "mip_abs_gap", 0), "mip_abs_gap");
        // One tolerance drives both the primal and the integer feasibility checks.
        Check(Highs_setDoubleOptionValue(h, "primal_feasibility_tolerance", p.N("FeasibilityTolerance")), "primal_feasibility_tolerance");
        Check(Highs_setDoubleOptionValue(h, "mip_feasibility_tolerance", p.N("FeasibilityTolerance")), "mip_feasibility_tolerance");
        // Output is switched on here, and Solve or StartingPoint may switch it off afterwards.
        Check(Highs_setBoolOptionValue(h, "output_flag", 1), "output_flag");
        Check(Highs_setBoolOptionValue(h, "log_to_console", 1), "log_to_console");
        // A log file is set only when the hidden "_LogFile" setting is present.
        if (p.Settings.TryGetValue("_LogFile", out var log)) Check(Highs_setStringOptionValue(h, "log_file", log), "log_file");
    }
    /// <summary>
    /// Builds row-wise sparse arrays, with column indices sorted within each row. For example, a
    /// row {3:1.0, 1:2.0, 5:1e-20} adds index [1,3] and value [2,1], and start gains 2 more than
    /// its previous entry.
    /// </summary>
    private static (int[] Start, int[] Index, double[] Value) Rows(LinearModel model)
    {
        var start = new List<int> { 0 }; var index = new List<int>(); var value = new List<double>();
        foreach (var row in model.Rows)
        {
            // Coefficients at or below 1e-16 in magnitude are dropped, so nz counts only the
            // entries that were kept.
            foreach (var entry in row.Coefficients.OrderBy(kv => kv.Key).Where(kv => Math.Abs(kv.Value) > 1e-16))
            { index.Add(entry.Key); value.Add(entry.Value); }
            start.Add(index.Count);
        }
        return (start.ToArray(), index.ToArray(), value.ToArray());
    }
    /// <summary>
    /// Unlisted codes map to "HiGHSStatus" followed by the number, and Interrupt maps to
    /// "Interrupted".
    /// </summary>
    private static string StatusName(int status) => status switch
    {
        (int)HighsModelStatus.SolveError => SolveError,
        (int)HighsModelStatus.Optimal => "Optimal",
        (int)HighsModelStatus.Infeasible => "Infeasible",
        (int)HighsModelStatus.UnboundedOrInfeasible => "UnboundedOrInfeasible",
        (int)HighsModelStatus.Unbounded => "Unbounded",
        (int)HighsModelStatus.TimeLimit => "TimeLimit",
        (int)HighsModelStatus.IterationLimit => "IterationLimit",
        (int)HighsModelStatus.Interrupt => "Interrupted",
        _ => $"HiGHSStatus{status}"
    };
    /// <summary>
    /// Runs the already loaded model, classifies the result and reads the solution, the MIP gap
    /// and, for a certified continuous optimum, the duals and reduced costs.
    /// </summary>
    private static SolverOutcome Run(IntPtr h, LinearModel model, int n, int r, Stopwatch clock, string version, Action<string> log)
    {
        int runStatus = Highs_run(h), modelStatus = Highs_getModelStatus(h);
        // A negative run status with a definite model status other than Optimal is treated as OK,
        // so the usual solution and status path still runs.
        if (runStatus < 0 && modelStatus is (int)HighsModelStatus.Infeasible or (int)HighsModelStatus.UnboundedOrInfeasible or (int)HighsModelStatus.Unbounded or (int)HighsModelStatus.TimeLimit or (int)HighsModelStatus.IterationLimit or (int)HighsModelStatus.Interrupt)
            runStatus = (int)HighsStatus.OK;
        // Here the run failed with Notset, Optimal or an unlisted model status.
        if (runStatus < 0) {
            // An Optimal status paired with a failed run is logged as SolveError.
            log($"HiGHS finished: {StatusName(modelStatus == (int)HighsModelStatus.Optimal ? (int)HighsModelStatus.SolveError : modelStatus)}. Feasible solution: False. Elapsed {clock.Elapsed.TotalSeconds:F2}s.");
            // Notset and Optimal both become SolveError; any other status keeps its own name.
            return new(modelStatus == (int)HighsModelStatus.Notset || modelStatus == (int)HighsModelStatus.Optimal ? SolveError : StatusName(modelStatus), false, false, Array.Empty<double>(), 0, clock.Elapsed.TotalSeconds, null, "HiGHS", version);
        }
        // The point is read only when the primal status reports a feasible solution; otherwise x
        // stays all zeros.
        Check(Highs_getIntInfoValue(h, "primal_solution_status", out var primal), "primal_solution_status");
        bool feasible = primal == (int)HighsSolutionStatus.Feasible;
        var x = new double[n]; var rc = new double[n]; var dual = new double[r];
        // Row activities are read into a discarded array, since the outcome carries no row values.
        if (feasible) Check(Highs_getSolution(h, x, rc, new double[r], dual), "getSolution");
        bool proof = false;
        // A dual certificate is sought only for LP and QP. If the info query fails, proof stays
        // false.
        if (feasible && !model.IsMip && Highs_getIntInfoValue(h, "dual_solution_status", out var dualStatus) >= 0) proof = dualStatus == (int)HighsSolutionStatus.Feasible;
        // A feasible point containing NaN or infinity stops the solve with an exception rather
        // than returning an outcome.
        if (feasible && (x.Any(v => !double.IsFinite(v)) || !double.IsFinite(Highs_getObjectiveValue(h))))
            throw new InvalidOperationException("HiGHS returned a non-finite candidate; no portfolio will be exported.");
        // The gap stays null for continuous models and when HiGHS reports a non-finite value.
        double? gap = null; if (model.IsMip && Highs_getDoubleInfoValue(h, "mip_gap", out var g) >= 0 && double.IsFinite(g)) gap = g;
        var status = StatusName(modelStatus);
        log($"HiGHS finished: {status}. Feasible solution: {feasible}. Elapsed {clock.Elapsed.TotalSeconds:F2}s.");
        // Duals and reduced costs are returned only for a certified, optimal and entirely finite
        // solution; otherwise both are null.
        bool usableBasis = proof && modelStatus == (int)HighsModelStatus.Optimal && dual.All(double.IsFinite) && rc.All(double.IsFinite);
        // An infeasible result reports an objective of 0.
        return new(status, feasible, modelStatus == (int)HighsModelStatus.Optimal, x, feasible ? Highs_getObjectiveValue(h) : 0, clock.Elapsed.TotalSeconds, gap, "HiGHS", version, usableBasis ? dual : null, usableBasis ? rc : null);
    }
    /// <summary>
    /// The quadratic model's rules, cost-free: a feasibility program whose optimal
    /// solution is by definition feasible and certified so by the LP. The HiGHS of
    /// this build presolves and restarts quadratic models unsafely before solving,
    /// and may fail or lose its point, so the quadratic solve starts from this one
    /// and its basis.
    /// </summary>
    private static HotStart StartingPoint(LinearModel model, PortfolioInput p, double seconds, Action<string> log)
    {
        // This clock is separate from Solve's, and Solve subtracts the time spent here through its
        // own clock.
        var clock = Stopwatch.StartNew();
        var highs = Highs_create();
        if (highs == IntPtr.Zero) throw new InvalidOperationException("HiGHS could not create a solver instance.");
        try
        {
            if (Highs_getSizeofHighsInt(highs) != 4) throw new InvalidOperationException("This binding requires a HiGHS build with 32-bit HighsInt.");
            var version = Marshal.PtrToStringAnsi(Highs_version()) ?? "unknown";
            // The full budget is given here, since this is the first solve of the two.
            SetOptions(highs, p, seconds, true);
            Check(Highs_setBoolOptionValue(highs, "output_flag", 0), "output_flag");
            int n = model.Variables.Count, rows = model.Rows.Count;
            var (start, index, value) = Rows(model);
            // Zero costs, a zero offset, no Hessian and null integrality make this a pure LP over
            // the same bounds and rows.
            Check(Highs_passModel(highs, n, rows, index.Length, 0, 2, 1, (int)ObjectiveSense.Minimize, 0,
                new double[n], model.Variables.Select(v => v.Lower).ToArray(), model.Variables.Select(v => v.Upper).ToArray(),
                model.Rows.Select(v => v.Lower).ToArray(), model.Rows.Select(v => v.Upper).ToArray(),
                start, index, value, null, null, null, null), "passModel");
            int status = Highs_run(highs), modelStatus = Highs_getModelStatus(highs);
            // Any status other than Optimal, including a time limit, is returned as Feasible
            // false, and Solve then stops.
            if (status < 0 || modelStatus != (int)HighsModelStatus.Optimal)
            {
                // The status is named with the same rule as in Run: a failed run with Notset or
                // Optimal reports SolveError.
                string reported = status < 0 && modelStatus is (int)HighsModelStatus.Notset or (int)HighsModelStatus.Optimal ? SolveError : StatusName(modelStatus);
                log($"HiGHS: the rules of the quadratic model have no feasible point ({reported}).");
                return new(false, new(reported, false, false, Array.Empty<double>(), 0,
                    clock.Elapsed.TotalSeconds, null, "HiGHS", version), Array.Empty<double>(), Array.Empty<double>(), Array.Empty<int>(), Array.Empty<int>());
            }
            var x = new double[n]; var rowValue = new double[rows];
            // Only the column and row values are kept. Duals go to throwaway arrays.
            Check(Highs_getSolution(highs, x, new double[n], rowValue, new double[rows]), "getSolution");
            var columnStatus = new int[n]; var rowStatus = new int[rows];
            // The basis is read after the solution, from the same solved instance, for setBasis in
            // Solve.
            Check(Highs_getBasis(highs, columnStatus, rowStatus), "getBasis");
            log($"HiGHS: a feasible point of the quadratic model's rules found in {clock.Elapsed.TotalSeconds:F2}s; the quadratic solve starts from it.");
            return new(true, null, x, rowValue, columnStatus, rowStatus);
        }
        finally { Highs_destroy(highs); }
    }
    /// <summary>A point of the rules of the quadratic model, certified feasible and optimal by the LP, and its basis.</summary>
    private sealed record HotStart(bool Feasible, SolverOutcome? Outcome, double[] Columns, double[] RowValues, int[] ColumnStatus, int[] RowStatus);
    /// <summary>
    /// Native HiGHS calls return negative codes on error. Warnings and OK pass through unchanged.
    /// </summary>
    private static void Check(int code, string operation) { if (code < 0) throw new InvalidOperationException($"HiGHS {operation} failed ({code})."); }
}
