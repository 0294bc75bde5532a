/*
 * Maximises a portfolio's excess-return-to-risk ratio with the NLopt SLSQP library loaded at run
 * time. Solve first shrinks the built model through ContinuousReduction. It then hands NLopt
 * callbacks that expand the reduced point to the full model, evaluate the negated ratio from
 * ReturnToRisk, turn linear rows into constraints and add each sector cap as a nonlinear
 * constraint. Native entry points are bound by name to delegates, and the callback delegates are
 * kept in a list until the optimiser is destroyed. A result that fails the feasibility recheck is
 * replaced by the starting point.
 */
using System.Runtime.InteropServices;

namespace MimeNo.Optimiser;

public static class NonlinearSolver {
    /// <summary>
    /// Created on first use, so at most one temp folder per process holds extracted libraries; the
    /// Lazy instance also serves as the lock object below.
    /// </summary>
    private static readonly Lazy<string> ExtractDirectory =
        new(() => Directory.CreateTempSubdirectory("SCRCalculatorOptimiser-nlopt-").FullName);
    private static nint LoadNative() {
        // Bare names come first so the platform's normal library search can resolve them, followed
        // by files found below the application folder.
        var candidates = new List<string> { "nlopt", "nlopt.dll", "libnlopt.dll", "libnlopt-0.dll",
            "libnlopt.so", "NLopt.x64.dll", "NLopt64.dll" };
        // Files match when the name contains nlopt and the path ends in .dll or contains .so
        // anywhere, which also admits versioned names such as libnlopt.so.0.
        candidates.AddRange(Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).Contains("nlopt", StringComparison.OrdinalIgnoreCase) &&
                (f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.Contains(".so"))));
        // Also extract any NLopt library embedded as a resource in the NLoptNet assembly.
        var assembly = typeof(NLoptNet.NLoptSolver).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains("nlopt", StringComparison.OrdinalIgnoreCase) &&
                (n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".so", StringComparison.Ordinal)))) {
            // Embedded libraries are written once per process to its own private temp folder, so
            // no other user or process can swap them and a loaded copy is never rewritten.
            var path = Path.Combine(ExtractDirectory.Value, name.Replace('/', '_'));
            // The existence check and the write happen under one lock, so two threads cannot both
            // create the same file.
            lock (ExtractDirectory) {
                if (!File.Exists(path)) {
                    using var stream = assembly.GetManifestResourceStream(name);
                    // A resource that yields no stream is skipped and its path is not added as a
                    // candidate.
                    if (stream == null) continue;
                    using var output = File.Create(path);
                    stream.CopyTo(output);
                }
            }
            candidates.Add(path);
        }
        // Each distinct candidate is loaded in turn; a library is accepted only if it exports
        // nlopt_create, and any other library that loaded is freed before moving on.
        foreach (var candidate in candidates.Distinct())
            try {
                if (!NativeLibrary.TryLoad(candidate, out var handle)) continue;
                if (NativeLibrary.TryGetExport(handle, "nlopt_create", out _)) return handle;
                NativeLibrary.Free(handle);
            } catch (BadImageFormatException) {
                // A library built for another architecture is skipped.
            }
        throw new DllNotFoundException("The NLopt solver library (x64) was not found beside the optimiser worker.");
    }

    /// <summary>
    /// These delegates mirror NLopt's C entry points with the Cdecl convention, with native handles
    /// passed as nint.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate double Callback(uint n, nint x, nint gradient, nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Create(int algorithm, uint n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Destroy(nint opt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetObjective(nint opt, Callback callback, nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AddConstraint(nint opt, Callback callback, nint data, double tolerance);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetBounds(nint opt, [In] double[] bounds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetDouble(nint opt, double value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetInt(nint opt, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Optimize(nint opt, [In, Out] double[] x, out double value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Version(out int major, out int minor, out int patch);

    /// <summary>
    /// Binds a native export by name to a delegate type; NativeLibrary.GetExport throws when the
    /// name is absent.
    /// </summary>
    private static T Export<T>(nint lib, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));
    /// <summary>
    /// NLopt reports failures as negative result codes, so only those raise an exception.
    /// </summary>
    private static void Check(int code, string operation) {
        if (code < 0) throw new InvalidOperationException($"NLopt {operation} failed ({code}).");
    }

    /// <summary>
    /// Returns the negated ratio of excess expected return to portfolio standard deviation, so
    /// NLopt's minimiser maximises the ratio. Expected return is the sum over holdings of units
    /// times market value per unit over Scale times one-year expected return, less RiskFreeRate.
    /// Variance is the sum of squared exposures to each risk component. An empty gradient span
    /// skips all derivative work.
    /// </summary>
    public static double ReturnToRisk(BuiltModel b, ReadOnlySpan<double> x, Span<double> gradient) {
        int n = b.Assets.Count;
        double expectedReturn = -b.Input.N("RiskFreeRate");
        // The tiny starting variance keeps sigma above zero, so a zero-risk portfolio does not
        // divide by zero.
        double variance = 1e-16; var derivative = gradient.IsEmpty ? [] : new double[n];
        for (int i = 0; i < n; i++)
            expectedReturn += x[b.Holdings[i]] * b.Assets[i].MarketPerUnit / b.Input.Scale * b.Assets[i].Bond.N("EXPECTED_RETURN_1Y");
        foreach (var component in b.RiskComponents) {
            double exposure = 0;
            for (int i = 0; i < n; i++) exposure += component.Coefficients[i] * x[b.Holdings[i]];
            variance += exposure * exposure;
            if (!gradient.IsEmpty) for (int i = 0; i < n; i++) derivative[i] += 2 * exposure * component.Coefficients[i];
        }
        double sigma = Math.Sqrt(variance);
        if (!gradient.IsEmpty) {
            gradient.Clear();
            // Quotient rule on -E/sigma, using dsigma = derivative/(2 sigma). For example, E =
            // 0.02 and variance 0.0004 give sigma 0.02 and a returned value of -1. Entries for
            // variables that are not holdings stay zero.
            for (int i = 0; i < n; i++) gradient[b.Holdings[i]] = -(b.Assets[i].MarketPerUnit / b.Input.Scale *
                b.Assets[i].Bond.N("EXPECTED_RETURN_1Y") / sigma - expectedReturn * derivative[i] / (2 * sigma * variance));
        }
        return -expectedReturn / sigma;
    }

    /// <summary>
    /// Runs SLSQP from initial within the given seconds and reports progress through log; the
    /// returned objective value is the negated ratio, as from ReturnToRisk.
    /// </summary>
    public static unsafe SolverOutcome Solve(BuiltModel b, double[] initial, double seconds, Action<string> log) {
        var reduction = new ContinuousReduction(b);
        var model = reduction.Model;
        log($"Eliminated deterministic trades and cash balances. NLopt has {model.Variables.Count:N0} variables and {model.Rows.Count:N0} linear rows.");
        // When the reduction fixes every variable, the starting portfolio is returned as is and
        // NLopt is never loaded.
        if (model.Variables.Count == 0)
            return new SolverOutcome("FixedFeasiblePortfolio", true, false, initial, ReturnToRisk(b, initial, []), 0, null,
                "NLopt SLSQP", "Not invoked: all variables fixed");
        var lib = LoadNative();
        var createPtr = Export<Create>(lib, "nlopt_create");
        var destroyPtr = Export<Destroy>(lib, "nlopt_destroy");
        // NLOPT_LD_SLSQP (40): local gradient-based SQP with linear and bound constraints.
        var opt = createPtr(40, (uint)model.Variables.Count);
        if (opt == nint.Zero) {
            // The library is freed here because the finally block below only covers a created
            // optimiser.
            NativeLibrary.Free(lib);
            throw new InvalidOperationException("NLopt could not allocate SLSQP.");
        }
        // Holds every delegate passed to NLopt, so the garbage collector cannot reclaim one while
        // native code still calls its function pointer.
        var callbacks = new List<Callback>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double lastProgress = -1; int evals = 0; Exception? callbackError = null;
        try {
            int n = model.Variables.Count;
            Callback objective = (uint dim, nint xp, nint gp, nint data) => {
                try {
                    evals++;
                    // NLopt works on the reduced vector; it is expanded to the full model so
                    // ReturnToRisk can index holdings directly.
                    var full = reduction.Expand(new ReadOnlySpan<double>((void*)xp, n));
                    var fullGradient = gp == nint.Zero ? [] : new double[b.Model.Variables.Count];
                    double value = ReturnToRisk(b, full, fullGradient);
                    if (gp != nint.Zero) {
                        var output = new Span<double>((void*)gp, n); output.Clear();
                        // Full-model gradient entries are copied back to reduced positions;
                        // holdings with a negative reduced index were eliminated and are dropped.
                        for (int i = 0; i < b.Holdings.Length; i++)
                            if (reduction.HoldingIndices[i] >= 0) output[reduction.HoldingIndices[i]] = fullGradient[b.Holdings[i]];
                    }
                    // Progress is logged at most about twice per second, and the ratio is shown
                    // with its sign restored.
                    if (clock.Elapsed.TotalSeconds - lastProgress >= .5) { log($"NLopt SLSQP: evaluation {evals}, ratio {-value:F6}, {clock.Elapsed.TotalSeconds:F1}s."); lastProgress = clock.Elapsed.TotalSeconds; }
                    return value;
                } catch (Exception ex) {
                    // Never let an exception unwind through NLopt's C call stack.
                    // Return a large finite penalty and rethrow after Optimize.
                    callbackError = ex;
                    if (gp != nint.Zero) new Span<double>((void*)gp, n).Clear();
                    return 1e20;
                }
            };
            callbacks.Add(objective);
            Check(Export<SetObjective>(lib, "nlopt_set_min_objective")(opt, objective, nint.Zero), "objective");
            // Bounds at or beyond ±1e29 are passed as infinities, which NLopt treats as unbounded.
            Check(Export<SetBounds>(lib, "nlopt_set_lower_bounds")(opt, model.Variables.Select(v => v.Lower <= -1e29 ? double.NegativeInfinity : v.Lower).ToArray()), "lower_bounds");
            Check(Export<SetBounds>(lib, "nlopt_set_upper_bounds")(opt, model.Variables.Select(v => v.Upper >= 1e29 ? double.PositiveInfinity : v.Upper).ToArray()), "upper_bounds");
            Check(Export<SetDouble>(lib, "nlopt_set_maxtime")(opt, seconds), "maxtime");
            // The same NlpRelativeTolerance drives both the step and the objective stopping tests.
            Check(Export<SetDouble>(lib, "nlopt_set_xtol_rel")(opt, b.Input.N("NlpRelativeTolerance")), "xtol");
            Check(Export<SetDouble>(lib, "nlopt_set_ftol_rel")(opt, b.Input.N("NlpRelativeTolerance")), "ftol");
            Check(Export<SetInt>(lib, "nlopt_set_maxeval")(opt, (int)b.Input.N("NlpMaxEvaluations")), "maxeval");
            foreach (var row in model.Rows) {
                // NLopt inequality constraints require a value of at most zero.
                // Express a finite row as up to two opposite one-sided
                // constraints and an equality row as one equality constraint.
                void addRow(double bound, double sign, bool equality) {
                    Callback f = (uint dim, nint xp, nint gp, nint data) => {
                        var x = new ReadOnlySpan<double>((void*)xp, n);
                        // Each constraint returns sign × (row value − bound), with the constant
                        // gradient sign × coefficient. An upper bound of 10 gives a·x − 10 ≤ 0,
                        // and a lower bound of 2 gives 2 − a·x ≤ 0.
                        double value = -sign * bound; if (gp != nint.Zero) new Span<double>((void*)gp, n).Clear();
                        foreach (var kvp in row.Coefficients) {
                            value += sign * kvp.Value * x[kvp.Key];
                            if (gp != nint.Zero) ((double*)gp)[kvp.Key] = sign * kvp.Value;
                        }
                        return value;
                    };
                    callbacks.Add(f);
                    Check(Export<AddConstraint>(lib, equality ? "nlopt_add_equality_constraint" : "nlopt_add_inequality_constraint")
                        (opt, f, nint.Zero, b.Input.N("FeasibilityTolerance")), "constraint");
                }
                // Equal bounds take only the equality path; a side at ±1e29 marks a missing bound
                // and adds no constraint.
                if (row.Lower == row.Upper) addRow(row.Lower, 1, true);
                else {
                    if (row.Upper < 1e29) addRow(row.Upper, 1, false);
                    if (row.Lower > -1e29) addRow(row.Lower, -1, false);
                }
            }
            foreach (var cap in b.SectorCaps) {
                Callback f = (uint dim, nint xp, nint gp, nint data) => {
                    var reducedX = new ReadOnlySpan<double>((void*)xp, n);
                    var fullX = reduction.Expand(reducedX);
                    // The cap bounds the Euclidean norm of the sector's component exposures
                    // through Multiplier × (sigma − SigmaCap) ≤ 0.
                    var y = cap.Exposures(b, fullX);
                    double sigma = Math.Sqrt(y.Sum(v => v * v));
                    if (gp != nint.Zero) {
                        new Span<double>((void*)gp, n).Clear();
                        // At zero exposure the norm has no gradient, so the entries are left at
                        // zero rather than dividing by zero.
                        if (sigma > 0)
                            for (int i = 0; i < b.Holdings.Length; i++) if (reduction.HoldingIndices[i] >= 0) {
                                ((double*)gp)[reduction.HoldingIndices[i]] =
                                    cap.Multiplier * cap.Components.Select((c, k) => c[i] * y[k] / sigma).Sum();
                            }
                    }
                    return cap.Multiplier * (sigma - cap.SigmaCap);
                };
                callbacks.Add(f);
                Check(Export<AddConstraint>(lib, "nlopt_add_inequality_constraint")(opt, f, nint.Zero, b.Input.N("FeasibilityTolerance")), "sector risk constraint");
            }
            // The start is projected into reduced space, and nlopt_optimize overwrites that array
            // with the best point found.
            double[] reducedInitial = reduction.Project(initial);
            int status = Export<Optimize>(lib, "nlopt_optimize")(opt, reducedInitial, out double value);
            double[] x = reduction.Expand(reducedInitial);
            GC.KeepAlive(callbacks);
            // An exception captured inside the objective is rethrown only here, after control has
            // left native code.
            if (callbackError != null) throw new InvalidOperationException("NLopt callback failed.", callbackError);
            Export<Version>(lib, "nlopt_version")(out int major, out int minor, out int patch);
            string statusName = status switch {
                1 => "LocalSolverSuccess", 2 => "LocalStopValue", 3 => "LocalFunctionTolerance", 4 => "LocalParameterTolerance",
                5 => "LocalEvaluationLimit", 6 => "LocalTimeLimit", -4 => "LocalRoundoffLimit", _ => $"NLoptStatus{status}"
            };
            // The expanded point counts as feasible when every entry is finite, the largest linear
            // row residual is within five times FeasibilityTolerance and the sector caps are
            // exceeded by at most FeasibilityTolerance.
            bool feasible = x.All(double.IsFinite) && Reporting.MaximumResidual(b.Model, x) <= b.Input.N("FeasibilityTolerance") * 5
                && SectorRisk.MaximumViolation(b, x) <= b.Input.N("FeasibilityTolerance");
            // An infeasible result is replaced by the starting portfolio, and the objective is
            // recomputed for it.
            if (!feasible) { x = initial; value = ReturnToRisk(b, x, []); }
            statusName += feasible ? "" : "_FeasibleLPStartRetained";
            log($"NLopt finished: {statusName}. The nonlinear solver may stop at a local optimum.");
            return new SolverOutcome(statusName, true, false, x, value, clock.Elapsed.TotalSeconds, null, "NLopt SLSQP", $"{major}.{minor}.{patch}");
        } finally {
            // The optimiser is destroyed before the library is unloaded, and the callbacks stay
            // reachable until destruction is complete.
            destroyPtr(opt); GC.KeepAlive(callbacks); NativeLibrary.Free(lib);
        }
    }
}
