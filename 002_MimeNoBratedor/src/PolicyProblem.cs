/*
 * Turns a study's mandate into linear limits and produces the candidate allocation policies for
 * it: baselines, exact quadratic or linear solutions for several textbook benchmarks, and
 * coordinate searches for simulation-based objectives. Every candidate weight vector goes through
 * Project. Project first tries a LinearProjection from a remembered anchor and falls back to
 * cyclic projections with correction increments. It then rescales the result, checks it and stores
 * it as the next anchor, so the order of Project calls can change later results. Exact solutions
 * pass through the same projection and are flagged when it moved them. Evaluate and the frontier's
 * Measure keep small caches of ledger evaluations, keyed by weight text.
 */
using System.Globalization;

namespace MimeNo.Bratedor;

/// <summary>
/// Builds the allocation problem under the mandate's linear limits and solves it into ranked candidate policies.
/// </summary>
public sealed class PolicyProblem
{
    /// <summary>
    /// Termination text for the single SearchRun that ExactPolicy builds when the projection left
    /// the solver's weights within MovedTolerance.
    /// </summary>
    public const string ExactTermination = "Exact solution";
    /// <summary>
    /// Used instead of ExactTermination when projecting the solver's weights changed some weight by
    /// more than MovedTolerance.
    /// </summary>
    public const string ExactAdjustedTermination = "Exact solution, adjusted by the mandate projection";

    /// <summary>
    /// Serves two roles: the largest per-asset change from projection still reported as unadjusted,
    /// and the largest linear violation Project accepts in its final checks.
    /// </summary>
    private const double MovedTolerance = 1e-7;

    private readonly PortfolioEvaluator evaluator;
    private readonly StudyInput input;
    private readonly LinearLimit[] limits;
    private readonly LinearProjection projection;
    /// <summary>
    /// Last weights Project returned. It is passed to LinearProjection.TryProject as the starting
    /// point, so it carries state from one Project call to the next.
    /// </summary>
    private double[]? projectionAnchor;
    /// <summary>
    /// Keyed by the round-trip text of every weight, so only bit-identical vectors share an entry;
    /// Evaluate clears the whole dictionary once it holds 32 entries.
    /// </summary>
    private readonly Dictionary<string, Evaluation> cache = new(StringComparer.Ordinal);
    private readonly CancellationToken cancellation;
    private readonly IProgress<RunProgress>? progress;

    public PolicyProblem(
        PortfolioEvaluator evaluator,
        IProgress<RunProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // The evaluator supplies the study input, the liability data used for the KRD bands and
        // the risk-violation measure used in every feasibility check.
        this.evaluator = evaluator;
        input = evaluator.Input;
        this.cancellation = cancellation;
        this.progress = progress;
        // Mandate limits start from the user's group limits; the leverage and KRD rows are
        // appended after them, so their names must not repeat a user limit's name.
        var generated = input.GroupLimits.ToList();
        if (InstitutionalOptions.Leverage(input.Settings))
        {
            // The coefficient is 1 on every cash-kind asset, so the total cash weight must lie
            // between 1 minus the maximum leverage and 1. For example, a maximum leverage of 1.3
            // allows total cash down to -0.3, meaning borrowing of 30% of the fund.
            generated.Add(
                new LinearLimit(
                    "Cash borrowing / funded leverage",
                    input.Assets.Select(a => a.Kind == "cash" ? 1.0 : 0.0).ToArray(),
                    1 - InstitutionalOptions.MaximumLeverage(input.Settings),
                    1));
        }

        // KRD bands are added only when the setting exists and is non-empty; the loop reads
        // indices 0 to 4, so the list needs at least five entries.
        if (input.Settings.Values.TryGetValue("max_key_rate_gap_years", out var gapText)
            && gapText != "")
        {
            var gap = input.Settings.List("max_key_rate_gap_years");
            for (var k = 0; k < 5; k++)
            {
                // Each asset's exposure is its key-rate duration at tenor k scaled by initial
                // assets over the liability normaliser. This puts the portfolio KRD on the
                // liability's scale, and the band becomes liability KRD plus or minus the gap. For
                // example, a liability KRD of 3.0 with gap 0.5 gives the range [2.5, 3.5].
                var exposure = input.Assets.Select(
                        a => input.Settings.Initial / evaluator.Liabilities.Normalizer * a.Krd[k])
                    .ToArray();
                generated.Add(
                    new LinearLimit(
                        $"KRD {Maths.Tenors[k]}y",
                        exposure,
                        evaluator.Liabilities.Krd[k] - gap[k],
                        evaluator.Liabilities.Krd[k] + gap[k]));
            }
        }

        // Names are compared ordinally; a duplicate would make limits indistinguishable in
        // reports, so construction fails instead.
        if (generated.Select(r => r.Name).Distinct(StringComparer.Ordinal).Count() != generated.Count)
        {
            throw new InputException(
                "Constraint names collide with generated KRD or financing limits; rename the rule.");
        }

        limits = generated.ToArray();
        // The projection is built once from the final limit set; later changes to limits would not
        // reach it.
        projection = new LinearProjection(input.Assets, limits);
    }

    public IReadOnlyList<LinearLimit> LinearLimits => limits;

    /// <summary>
    /// Returns constraint rows for an external solver. Row 0 is the budget, sum of weights equal to
    /// 1, and each mandate limit follows as a ranged row. Every row is padded with `extra` zeros so
    /// that models with auxiliary variables, such as the CVaR model's threshold and per-path
    /// excesses, can share the same rows.
    /// </summary>
    private (List<double[]> Rows, List<double> Lower, List<double> Upper) MandateRows(int extra = 0)
    {
        var n = input.Assets.Length;
        List<double[]> rows = [Enumerable.Repeat(1.0, n).Concat(new double[extra]).ToArray()];
        List<double> lower = [1];
        List<double> upper = [1];
        foreach (var limit in limits)
        {
            rows.Add(limit.Coefficients.Concat(new double[extra]).ToArray());
            lower.Add(limit.Minimum);
            upper.Add(limit.Maximum);
        }

        return (rows, lower, upper);
    }

    /// <summary>
    /// Common tail of the exact methods. It runs the solver, maps its solution vector to asset
    /// weights, rejects non-finite weights and projects them onto the mandate. Any failure yields
    /// null and a text reason; on success failure stays empty.
    /// </summary>
    private ExactResult? Finish(Func<ExactSolution> solve, Func<double[], double[]> weights, out string failure)
    {
        failure = "";
        ExactSolution solution;
        try
        {
            // Solver exceptions of type InvalidOperationException are turned into a failure
            // message rather than aborting the whole Solve run.
            solution = solve();
        }
        catch (InvalidOperationException ex)
        {
            failure = ex.Message;
            return null;
        }

        if (!solution.Optimal)
        {
            failure = solution.Status;
            return null;
        }

        // The mapping lets each model choose its own conversion: identity for plain weights,
        // normalisation for the homogenised diversification model, truncation for the CVaR model's
        // extra variables.
        var solver = weights(solution.X);
        if (solver.Any(v => !double.IsFinite(v)))
        {
            failure = "non-finite solution";
            return null;
        }

        double[] projected;
        try
        {
            // Project throws InputException when it cannot reach the mandate; that is reported as
            // the failure so the caller can fall back to search.
            projected = Project(solver);
        }
        catch (InputException ex)
        {
            failure = ex.Message;
            return null;
        }

        // Moved is the largest absolute change made by projection. For example, a solver result
        // [0.5, 0.5] projected to [0.49, 0.51] gives 0.01, above MovedTolerance, so ExactPolicy
        // marks the policy as adjusted.
        return new ExactResult(
            solver,
            projected,
            solver.Zip(projected).Max(pair => Math.Abs(pair.First - pair.Second)),
            solution.Status);
    }

    /// <summary>
    /// Per-asset weight bounds for the solvers. Only the first cash-kind asset found can have its
    /// bounds replaced. With no cash asset the overrides are ignored, and a null override keeps
    /// that asset's own bound.
    /// </summary>
    private (double[] Lower, double[] Upper) Bounds(double? cashLower = null, double? cashUpper = null)
    {
        var lower = input.Assets.Select(a => a.Minimum).ToArray();
        var upper = input.Assets.Select(a => a.Maximum).ToArray();
        var cash = Array.FindIndex(input.Assets, a => a.Kind == "cash");
        if (cash >= 0)
        {
            if (cashLower is { } low)
            {
                lower[cash] = low;
            }

            if (cashUpper is { } high)
            {
                upper[cash] = high;
            }
        }

        return (lower, upper);
    }

    /// <summary>
    /// Minimises portfolio variance w'Σw under the budget, asset bounds and mandate limits.
    /// </summary>
    internal ExactResult? ExactMinimumVariance(double[,] covariance, out string failure)
    {
        var n = input.Assets.Length;
        // Dividing by the largest variance rescales the objective by a positive constant, which
        // leaves the minimiser unchanged while keeping the matrix entries near unit size.
        var scale = Enumerable.Range(0, n).Max(a => covariance[a, a]);
        // The negated test also catches NaN: any maximum that is not strictly positive leaves the
        // matrix unscaled.
        if (!(scale > 0))
        {
            scale = 1;
        }

        var q = new double[n, n];
        for (var a = 0; a < n; a++)
        {
            for (var b = 0; b < n; b++)
            {
                q[a, b] = 2 * covariance[a, b] / scale;
            }
        }

        var (rows, lower, upper) = MandateRows();
        var (lb, ub) = Bounds();
        return Finish(
            () => HighsQuadratic.Solve(q, new double[n], rows, lower.ToArray(), upper.ToArray(), lb, ub, 20),
            x => x,
            out failure);
    }

    /// <summary>
    /// Maximises the diversification ratio σ'w / sqrt(w'Σw) through the standard homogenisation. It
    /// minimises y'Σy subject to σ'y = 1, then recovers w = y / sum(y). Every ratio constraint on w
    /// becomes a linear constraint on y, so the problem stays quadratic.
    /// </summary>
    internal ExactResult? ExactMaximumDiversification(double[,] covariance, double[] sigma, out string failure)
    {
        var n = input.Assets.Length;
        var scale = Enumerable.Range(0, n).Max(a => covariance[a, a]);
        if (!(scale > 0))
        {
            scale = 1;
        }

        var q = new double[n, n];
        for (var a = 0; a < n; a++)
        {
            for (var b = 0; b < n; b++)
            {
                q[a, b] = 2 * covariance[a, b] / scale;
            }
        }

        // First row fixes σ'y at 1, which removes the scale freedom of y. Second row keeps sum(y)
        // non-negative so that dividing by it later keeps each inequality's direction.
        List<double[]> rows = [(double[])sigma.Clone(), Enumerable.Repeat(1.0, n).ToArray()];
        List<double> lower = [1, 0];
        List<double> upper = [1, double.PositiveInfinity];

        // Rewrites a·w ≥ m as a·y − m·sum(y) ≥ 0, and likewise for the upper side, which is
        // equivalent once y is divided by a positive sum. Infinite sides are left out instead of
        // producing rows of infinities.
        void Homogeneous(double[] coefficients, double minimum, double maximum)
        {
            if (double.IsFinite(minimum))
            {
                rows.Add(coefficients.Select(v => v - minimum).ToArray());
                lower.Add(0);
                upper.Add(double.PositiveInfinity);
            }

            if (double.IsFinite(maximum))
            {
                rows.Add(coefficients.Select(v => v - maximum).ToArray());
                lower.Add(double.NegativeInfinity);
                upper.Add(0);
            }
        }

        // Asset bounds are expressed as homogenised rows as well, because the variables themselves
        // must stay free here.
        for (var a = 0; a < n; a++)
        {
            var unit = new double[n];
            unit[a] = 1;
            Homogeneous(unit, input.Assets[a].Minimum, input.Assets[a].Maximum);
        }

        // The budget row is not added: w = y / sum(y) sums to 1 by construction.
        foreach (var limit in limits)
        {
            Homogeneous(limit.Coefficients, limit.Minimum, limit.Maximum);
        }

        var free = Enumerable.Repeat(double.NegativeInfinity, n).ToArray();
        var open = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        return Finish(
            () => HighsQuadratic.Solve(q, new double[n], rows, lower.ToArray(), upper.ToArray(), free, open, 20),
            y =>
            {
                // Example: y = [2, 1, 1] gives weights [0.5, 0.25, 0.25]. A non-positive total
                // maps to NaN weights, which Finish rejects as non-finite.
                var total = y.Sum();
                return total > 0
                    ? y.Select(v => v / total).ToArray()
                    : Enumerable.Repeat(double.NaN, n).ToArray();
            },
            out failure);
    }

    /// <summary>
    /// Builds the regularised mean-variance quadratic program from probability-weighted path
    /// returns. The objective is risk·variance − mean + β·‖w − reference‖², with the surplus
    /// variant subtracting twice the covariance with the liability change.
    /// </summary>
    internal ExactResult? ExactMeanVariance(
        double[,] returns,
        double[] liability,
        double[] probability,
        double risk,
        bool surplus,
        double shrink,
        double beta,
        double? cashLower,
        double? cashUpper,
        out string failure)
    {
        var paths = returns.GetLength(0);
        var n = returns.GetLength(1);
        // Unbiasing factor for probability-weighted covariance. With four equal paths it is 1 −
        // 4·(1/16) = 0.75. The floor avoids dividing by zero when one path carries all the
        // probability.
        var correction = Math.Max(1 - probability.Sum(p => p * p), 1e-12);
        var mean = Enumerable.Range(0, n)
            .Select(a => Enumerable.Range(0, paths).Sum(p => probability[p] * returns[p, a]))
            .ToArray();
        var meanLiability = ProbabilityMath.Mean(liability, probability);
        var q = new double[n, n];
        var c = new double[n];
        for (var a = 0; a < n; a++)
        {
            // Covariance of each asset's return with the liability change, shrunk by (1 − shrink)
            // like the off-diagonal covariance terms.
            var cross = Enumerable.Range(0, paths)
                .Sum(p => probability[p] * (returns[p, a] - mean[a]) * (liability[p] - meanLiability))
                / correction * (1 - shrink);
            // The linear term holds the negated mean, the cross term for surplus mode, and
            // −2β·reference from expanding β‖w − reference‖². The matching 2β on the diagonal of q
            // completes that square.
            c[a] = -(surplus ? 2 * risk * cross : 0) - mean[a] - 2 * beta * input.Assets[a].Reference;
            for (var b = 0; b < n; b++)
            {
                // Diagonal variances are kept in full and off-diagonal covariances are multiplied
                // by (1 − shrink), a shrinkage toward a diagonal matrix.
                q[a, b] = 2 * risk * Enumerable.Range(0, paths)
                        .Sum(p => probability[p] * (returns[p, a] - mean[a]) * (returns[p, b] - mean[b]))
                    / correction * (a == b ? 1 : 1 - shrink)
                    + (a == b ? 2 * beta : 0);
            }
        }

        var (rows, lower, upper) = MandateRows();
        var (lb, ub) = Bounds(cashLower, cashUpper);
        // A cash override can make a lower bound exceed its upper bound. That case returns "empty
        // region", which BestRegion drops without reporting it as a failure.
        if (lb.Zip(ub).Any(pair => pair.First > pair.Second))
        {
            failure = "empty region";
            return null;
        }

        return Finish(
            () => HighsQuadratic.Solve(q, c, rows, lower.ToArray(), upper.ToArray(), lb, ub, 20),
            x => x,
            out failure);
    }

    /// <summary>
    /// Linear CVaR model with one variable per asset, a free threshold t and a non-negative excess
    /// z_p per path. The objective is −mean return − 2β·reference·w + risk·(t + Σ p_p·z_p / (1 −
    /// confidence)), plus β‖w‖² when β is positive. At an optimum, t + z_p equals the larger of the
    /// shortfall need_p − payoff_p and zero, for each path.
    /// </summary>
    internal ExactResult? ExactMeanCvar(
        double[,] returns,
        double[] need,
        double[] probability,
        double risk,
        double confidence,
        double beta,
        double? cashLower,
        double? cashUpper,
        out string failure)
    {
        var paths = returns.GetLength(0);
        var n = returns.GetLength(1);
        var size = n + 1 + paths;
        var c = new double[size];
        // With a zero or negative β there is no quadratic term and a null matrix is passed, so the
        // model is linear.
        var q = beta > 0 ? new double[size, size] : null;
        for (var a = 0; a < n; a++)
        {
            c[a] = -Enumerable.Range(0, paths).Sum(p => probability[p] * returns[p, a])
                - 2 * beta * input.Assets[a].Reference;
            if (q is not null)
            {
                q[a, a] = 2 * beta;
            }
        }

        c[n] = risk;
        for (var p = 0; p < paths; p++)
        {
            c[n + 1 + p] = risk * probability[p] / (1 - confidence);
        }

        // The budget and mandate rows are padded with 1 + paths zero columns so they ignore the
        // threshold and excess variables.
        var (rows, lower, upper) = MandateRows(1 + paths);
        for (var p = 0; p < paths; p++)
        {
            // This row encodes payoff_p + t + z_p ≥ need_p, that is z_p ≥ shortfall_p − t.
            var row = new double[size];
            for (var a = 0; a < n; a++)
            {
                row[a] = returns[p, a];
            }

            row[n] = 1;
            row[n + 1 + p] = 1;
            rows.Add(row);
            lower.Add(need[p]);
            upper.Add(double.PositiveInfinity);

            // This row encodes t + z_p ≥ 0, the zero branch of max(shortfall, 0), because a path
            // with surplus still has loss zero, not a negative loss.
            var excess = new double[size];
            excess[n] = 1;
            excess[n + 1 + p] = 1;
            rows.Add(excess);
            lower.Add(0);
            upper.Add(double.PositiveInfinity);
        }

        var (lb, ub) = Bounds(cashLower, cashUpper);
        if (lb.Zip(ub).Any(pair => pair.First > pair.Second))
        {
            failure = "empty region";
            return null;
        }

        // The threshold is unbounded below; the zeros appended for the excess variables make each
        // z_p non-negative.
        var lbAll = lb.Append(double.NegativeInfinity).Concat(new double[paths]).ToArray();
        var ubAll = ub.Concat(Enumerable.Repeat(double.PositiveInfinity, 1 + paths)).ToArray();
        // Only the first n entries are weights; the threshold and excesses are dropped before
        // projection.
        return Finish(
            () => HighsQuadratic.Solve(q, c, rows, lower.ToArray(), upper.ToArray(), lbAll, ubAll, 20),
            x => x.Take(n).ToArray(),
            out failure);
    }

    /// <summary>
    /// Wraps an exact result into a Policy whose single SearchRun records the raw solver vector as
    /// the start and the projected weights as the result. The score is recomputed on the projected
    /// weights, and feasibility uses the full linear and risk check.
    /// </summary>
    private Policy ExactPolicy(
        string name,
        ExactResult exact,
        Func<double[], double> score,
        string status,
        string method)
    {
        var weights = exact.Weights;
        var evaluation = Evaluate(weights);
        var value = score(weights);
        var violation = LinearViolation(weights);
        // A move above MovedTolerance changes both the run's termination text and the policy
        // status, so readers can see that the projection altered the solver's answer.
        var adjusted = exact.Moved > MovedTolerance;
        var run = new SearchRun(
            1,
            exact.Solver,
            weights,
            value,
            violation,
            1,
            0,
            0,
            adjusted ? ExactAdjustedTermination : ExactTermination,
            [new SearchPass(0, 0, 0, value, violation, 1, false, 0)]);
        return new Policy(
            name,
            weights,
            adjusted ? status + "; adjusted by the mandate projection" : status,
            null,
            value,
            1,
            Math.Max(violation, evaluator.RiskViolation(evaluation)),
            Feasible(weights, evaluation),
            [run],
            null,
            null,
            method);
    }

    /// <summary>
    /// Returns the worst single breach across the budget, the per-asset bounds and every mandate
    /// limit, never below zero. For example, weights [0.6, 0.5] within their bounds give 0.1, from
    /// the budget alone.
    /// </summary>
    public double LinearViolation(double[] w)
    {
        var violation = Math.Abs(w.Sum() - 1);
        for (var i = 0; i < w.Length; i++)
        {
            violation = Math.Max(
                violation,
                Math.Max(input.Assets[i].Minimum - w[i], w[i] - input.Assets[i].Maximum));
        }

        foreach (var limit in limits)
        {
            var value = Maths.Dot(limit.Coefficients, w);
            violation = Math.Max(violation, Math.Max(limit.Minimum - value, value - limit.Maximum));
        }

        return Math.Max(0, violation);
    }

    /// <summary>
    /// A point is feasible only when both the linear mandate and the evaluator's risk limits are
    /// met within the settings tolerance.
    /// </summary>
    public bool Feasible(double[] w, Evaluation evaluation) =>
        LinearViolation(w) <= input.Settings.Tolerance
            && evaluator.RiskViolation(evaluation) <= input.Settings.Tolerance;

    /// <summary>
    /// Maps any finite target onto the mandate. A feasible target is kept as it is. Otherwise an
    /// exact projection from the remembered anchor is tried, then up to 2000 sweeps of cyclic
    /// projection with correction increments.
    /// </summary>
    public double[] Project(double[] target)
    {
        if (target.Length != input.Assets.Length || target.Any(v => !double.IsFinite(v)))
        {
            throw new InputException("Projection requires one finite target weight per asset.");
        }

        // Every successful return goes through here: tiny weights are zeroed, the vector is
        // rescaled to sum to 1, checked once more, and a copy becomes the anchor for the next
        // call.
        double[] Remember(double[] weights)
        {
            var w = Clean(weights);
            if (LinearViolation(w) > MovedTolerance)
            {
                throw new InputException("Projected weights failed the final unrelaxed constraint check.");
            }

            projectionAnchor = (double[])w.Clone();
            return w;
        }

        if (LinearViolation(target) < 1e-9)
        {
            // The clone matters because Clean rewrites its argument in place.
            return Remember((double[])target.Clone());
        }

        // The reference weights seed the anchor only when no anchor exists yet and the reference
        // already meets the mandate.
        if (projectionAnchor is null && LinearViolation(input.Reference) < 1e-9)
        {
            projectionAnchor = input.Reference;
        }

        if (projectionAnchor is not null)
        {
            var exactProjection = projection.TryProject(target, projectionAnchor, cancellation);
            // The exact projection is accepted only at a violation under 1e-9; otherwise the
            // iterative method below runs from the original target.
            if (exactProjection is not null && LinearViolation(exactProjection) < 1e-9)
            {
                return Remember(exactProjection);
            }
        }

        // Fallback: each sweep projects in turn onto the asset box (row 0), the budget hyperplane
        // (row 1) and each limit's slab (rows 2 and up). Before each projection it adds back the
        // increment that set removed last sweep. That correction pushes the sequence toward the
        // nearest point of the intersection, not just some point in it.
        var n = target.Length;
        var rows = limits.Length + 2;
        var c = (double[])target.Clone();
        var increments = new double[rows, n];
        for (var iteration = 0; iteration < 2000; iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            var previous = (double[])c.Clone();
            for (var row = 0; row < rows; row++)
            {
                var y = new double[n];
                for (var a = 0; a < n; a++)
                {
                    y[a] = c[a] + increments[row, a];
                }

                var projected = (double[])y.Clone();
                if (row == 0)
                {
                    for (var a = 0; a < n; a++)
                    {
                        // Box projection clamps each weight to its asset's bounds.
                        projected[a] = Math.Clamp(y[a], input.Assets[a].Minimum, input.Assets[a].Maximum);
                    }
                }
                else if (row == 1)
                {
                    // Projection onto sum = 1 moves every weight by the same amount. For example,
                    // three weights summing to 0.9 each gain 0.0333.
                    var shift = (1 - y.Sum()) / n;
                    for (var a = 0; a < n; a++)
                    {
                        projected[a] += shift;
                    }
                }
                else
                {
                    var limit = limits[row - 2];
                    // A slab is projected along its coefficient vector by (clamped − value) /
                    // ‖a‖². For example, a = [1, 1, 0] with value 0.8 and maximum 0.6 moves the
                    // first two weights down 0.1 each.
                    var denominator = limit.Coefficients.Sum(v => v * v);
                    var value = Maths.Dot(limit.Coefficients, y);
                    var boundedValue = Math.Clamp(value, limit.Minimum, limit.Maximum);
                    // An all-zero row whose value of zero lies outside its range can never be met,
                    // so projection stops with an error naming the limit.
                    if (denominator == 0 && boundedValue != value)
                    {
                        throw new InputException($"Impossible linear constraint {limit.Name}.");
                    }

                    if (denominator > 0)
                    {
                        for (var a = 0; a < n; a++)
                        {
                            projected[a] += (boundedValue - value) / denominator * limit.Coefficients[a];
                        }
                    }
                }

                for (var a = 0; a < n; a++)
                {
                    // Stores what this set's projection removed, to be added back before the same
                    // projection in the next sweep.
                    increments[row, a] = y[a] - projected[a];
                }

                c = projected;
            }

            // Stops once a whole sweep changes no weight by 1e-11 or more and the point meets the
            // mandate within 1e-9.
            if (c.Zip(previous).Select(pair => Math.Abs(pair.First - pair.Second)).Max() < 1e-11
                && LinearViolation(c) < 1e-9)
            {
                return Remember(c);
            }
        }

        // After the sweep limit, a point within MovedTolerance is still accepted; anything worse
        // is an error and no limit is relaxed.
        if (LinearViolation(c) > MovedTolerance)
        {
            throw new InputException(
                "No feasible projection found for allocation, group, metric, relationship or KRD constraints. Review the constraints; none were relaxed. This projection failure is not a proof of mathematical infeasibility.");
        }

        return Remember(c);
    }

    /// <summary>
    /// Mutates and returns the same array. Entries below 1e-12 in magnitude become exactly zero
    /// before the weights are rescaled to sum to 1.
    /// </summary>
    private static double[] Clean(double[] w)
    {
        for (var i = 0; i < w.Length; i++)
        {
            if (Math.Abs(w[i]) < 1e-12) w[i] = 0;
        }

        var total = w.Sum();
        for (var i = 0; i < w.Length; i++)
        {
            w[i] /= total;
        }

        return w;
    }

    /// <summary>
    /// Full ledger evaluation with a small cache. The key text uses round-trip formatting, so a
    /// weight that differs in the last bit is evaluated again. The call differs from the frontier's
    /// Measure only in its fourth argument.
    /// </summary>
    private Evaluation Evaluate(double[] w)
    {
        var key = string.Join(";", w.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        if (!cache.TryGetValue(key, out var evaluation))
        {
            evaluation = evaluator.Evaluate(w, false, null, false, cancellation);
            if (cache.Count >= 32) cache.Clear();
            cache[key] = evaluation;
        }

        return evaluation;
    }

    /// <summary>
    /// First coordinate step, in weight units, for every Search call.
    /// </summary>
    public const double InitialStep = 0.12;

    /// <summary>
    /// Fraction of the first feasible descent per squared step that later passes must achieve
    /// before the step size is kept.
    /// </summary>
    public const double SufficientDecrease = 0.1;

    /// <summary>
    /// Coordinate pattern search over projected points. Each pass tries plus and minus `step` on
    /// every asset, projects each trial and moves to the best one under Better. The step halves
    /// whenever a pass is not a sufficient improvement. The run ends at maxIterations passes or
    /// when the step falls below min_search_step.
    /// </summary>
    internal SearchRun Search(
        double[] start,
        Func<double[], (double Value, double Violation)> assess,
        string name,
        int maxIterations,
        int startIndex = 1)
    {
        // The caller's violation is combined with the linear violation, so a search objective that
        // reports zero violation still honours the mandate.
        double[] Assess(double[] w)
        {
            var (value, violation) = assess(w);
            return [value, Math.Max(violation, LinearViolation(w))];
        }

        // Ordering: a feasible point beats an infeasible one. Between feasible points the lower
        // value wins by more than 1e-9. Between infeasible points the smaller violation wins, with
        // value breaking near-ties.
        bool Better(double[] a, double[] b)
        {
            var aFeasible = a[1] <= input.Settings.Tolerance;
            var bFeasible = b[1] <= input.Settings.Tolerance;
            if (aFeasible != bFeasible)
            {
                return aFeasible;
            }

            return aFeasible
                ? a[0] < b[0] - 1e-9
                : a[1] < b[1] - 1e-10 || (Math.Abs(a[1] - b[1]) < 1e-10 && a[0] < b[0] - 1e-9);
        }

        // The start is projected first, which also updates the projection anchor.
        var weights = Project(start);
        var initial = (double[])weights.Clone();
        var assessment = Assess(weights);
        var evaluations = 1;
        var step = InitialStep;
        var minimumStep = input.Settings.Number("min_search_step");
        double? sufficientSlope = null;
        var passes = new List<SearchPass> { new(0, step, step, assessment[0], assessment[1], evaluations, false, 0) };
        for (var iteration = 0; iteration < maxIterations && step >= minimumStep; iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            var passStep = step;
            var moved = false;
            var bestPoint = weights;
            var bestAssessment = assessment;
            for (var asset = 0; asset < weights.Length; asset++)
            {
                foreach (var sign in new[] { -1.0, 1.0 })
                {
                    var changed = (double[])weights.Clone();
                    changed[asset] += sign * step;
                    changed = Project(changed);
                    // Trials that projection maps back onto the current point are skipped and cost
                    // no evaluation.
                    if (changed.Zip(weights)
                            .Select(pair => Math.Abs(pair.First - pair.Second))
                            .Max()
                        < 1e-9)
                    {
                        continue;
                    }

                    var candidateAssessment = Assess(changed);
                    evaluations++;
                    if (Better(candidateAssessment, bestAssessment))
                    {
                        bestPoint = changed;
                        bestAssessment = candidateAssessment;
                        moved = true;
                    }
                }
            }

            // The sufficient-decrease test applies only when both the current point and the best
            // trial are feasible. A move that reduces violation always counts as sufficient.
            var sufficientAssetDescent = assessment[1] <= input.Settings.Tolerance
                && bestAssessment[1] <= input.Settings.Tolerance;
            var descent = assessment[0] - bestAssessment[0];
            // The required descent scales with the square of the step. For example, a first
            // feasible descent of 0.02 at step 0.12 gives a slope of 0.1·0.02/0.0144 ≈ 0.139, so a
            // later pass at step 0.06 must gain about 0.0005.
            var slope = sufficientSlope is { } s ? s * passStep * passStep : 0;
            var sufficient = moved && (!sufficientAssetDescent || descent >= slope);
            // The slope is calibrated once, from the first feasible improving pass, and kept for
            // the rest of the run.
            if (moved && sufficientAssetDescent && sufficientSlope is null)
            {
                sufficientSlope = SufficientDecrease * descent / (passStep * passStep);
            }

            // An improving move is taken even when it is insufficient; in that case the step is
            // also halved.
            if (moved)
            {
                weights = bestPoint;
                assessment = bestAssessment;
            }

            if (!sufficient) step *= 0.5;
            passes.Add(
                new SearchPass(
                    iteration + 1,
                    passStep,
                    step,
                    assessment[0],
                    assessment[1],
                    evaluations,
                    moved,
                    slope));
            progress?.Report(
                new RunProgress(
                    45,
                    $"{name}, start {startIndex}: pass {iteration + 1}, step {step:G3}, {evaluations} evaluations, violation {assessment[1]:G3}"));
        }

        // passes holds the initial entry plus one per pass, so Count − 1 is the number of passes
        // completed.
        return new SearchRun(
            startIndex,
            initial,
            weights,
            assessment[0],
            assessment[1],
            evaluations,
            passes.Count - 1,
            step,
            step < minimumStep ? "Step tolerance reached" : "Iteration limit",
            [.. passes]);
    }

    /// <summary>
    /// Builds every candidate in a fixed order: reference, projected equal weight, proxy
    /// benchmarks, robust searches per risk level, the method-specific objectives, diversification
    /// targets, covariance benchmarks and frontiers. Projections along the way move the shared
    /// anchor, so reordering can change later results.
    /// </summary>
    public Policy[] Solve()
    {
        var policies = new List<Policy>();
        var reference = input.Reference;
        var refEval = Evaluate(reference);
        // The reference is reported as given, not projected, so its violation can be non-zero.
        policies.Add(
            new(
                "Reference policy",
                reference,
                "Reference",
                null,
                null,
                1,
                Math.Max(LinearViolation(reference), evaluator.RiskViolation(refEval)),
                Feasible(reference, refEval),
                null,
                null,
                null,
                "baseline"));

        var uniform = Project(
            Enumerable.Repeat(1.0 / reference.Length, reference.Length).ToArray());
        var uniformEval = Evaluate(uniform);
        policies.Add(
            new(
                "Equal weight (projected)",
                uniform,
                "Benchmark",
                null,
                null,
                1,
                Math.Max(LinearViolation(uniform), evaluator.RiskViolation(uniformEval)),
                Feasible(uniform, uniformEval),
                null,
                null,
                null,
                "baseline"));
        // Benchmarks is lazy; AddRange runs the whole proxy solve at this point.
        policies.AddRange(Benchmarks());
        // Seeds are the projected reference, the last policy added so far and the equal-weight
        // point, with near-duplicates dropped. Random projected points fill the list when more
        // starts are requested; without static search only three are asked for.
        var starts = DistinctStarts(
            [Project(reference), policies.Last().Weights, uniform],
            RunOptions.StaticSearch(input.Settings)
                ? input.Settings.Integer("multi_starts")
                : 3,
            (ulong)input.Settings.Integer("training_seed"));

        foreach (var risk in RunOptions.RiskLevels(input.Settings))
        {
            var name = $"Robust policy / risk {risk:G4}";
            var runs = new List<SearchRun>();
            foreach (var start in starts.Take(input.Settings.Integer("multi_starts")))
            {
                runs.Add(
                    Search(
                        start,
                        w =>
                        {
                            var evaluation = Evaluate(w);
                            return (evaluator.Objective(w, evaluation, risk), evaluator.RiskViolation(evaluation));
                        },
                        name,
                        input.Settings.Integer("max_iterations"),
                        runs.Count + 1));
            }

            // Runs are judged feasible on their recorded violation and, again, on the linear
            // violation of their final weights.
            var feasible = runs
                .Where(r => r.Violation <= input.Settings.Tolerance
                    && LinearViolation(r.Weights) <= input.Settings.Tolerance)
                .OrderBy(r => r.Value)
                .ToArray();
            // With no feasible run, the least-violating run is reported instead, with value as the
            // tie-break.
            var best = feasible.Length > 0
                ? feasible[0]
                : runs.OrderBy(r => r.Violation).ThenBy(r => r.Value).First();
            var pointStatus = feasible.Length == 0
                ? "No feasible candidate found"
                : best.StepReached
                    ? "Feasible search candidate / step tolerance reached"
                    : "Feasible search candidate / iteration limit";
            policies.Add(
                new Policy(
                    name,
                    best.Weights,
                    pointStatus,
                    risk,
                    best.Value,
                    runs.Sum(r => r.Evaluations),
                    best.Violation,
                    feasible.Length > 0,
                    runs.ToArray(),
                    input.Settings.Text("objective_mode", "surplus_cvar"),
                    input.Settings.Text("uncertainty_mode", "model_set"),
                    "static_policy_search"));
            // A feasible best replaces the first start, so each later risk level begins from the
            // previous level's answer.
            if (feasible.Length != 0)
            {
                starts[0] = best.Weights;
            }
        }

        var enabled = MethodOptions.Enabled(input.Settings);
        var preference = RunOptions.Preference(input.Settings);
        // Each tuple holds the method key, the policy label, the objective mode and the
        // uncertainty mode. The KL variant takes its objective mode from settings. All of them use
        // the single preference risk level.
        foreach (var spec in new[]
        {
            ("utility", "Expected CRRA utility", "expected_utility", "model_set"),
            ("goals", "Goals-based allocation", "goals", "model_set"),
            ("parameter_robust", "Ellipsoidal mean-uncertainty allocation", "surplus_cvar", "parameter_robust"),
            ("kl_dro", "KL distributionally robust allocation", input.Settings.Text("objective_mode", "surplus_cvar"), "kl_dro")
        })
        {
            if (enabled.Contains(spec.Item1))
            {
                policies.Add(SolveSpecific(spec.Item2, spec.Item3, spec.Item4, spec.Item1, preference));
            }
        }

        // false selects equal risk contribution and true selects hierarchical risk parity; each
        // runs only when its method key is enabled.
        foreach (var harrp in new[] { false, true })
        {
            if (!enabled.Contains(harrp ? "hrp" : "risk_parity"))
            {
                continue;
            }

            var target = Project(Diversification.FundedTarget(input, harrp, cancellation));
            var evaluation = Evaluate(target);
            policies.Add(
                new(
                    harrp ? "Hierarchical risk parity" : "Equal risk contribution",
                    target,
                    "Projected diversification benchmark; inspect risk-contribution residuals",
                    null,
                    null,
                    1,
                    Math.Max(LinearViolation(target), evaluator.RiskViolation(evaluation)),
                    Feasible(target, evaluation),
                    null,
                    null,
                    null,
                    harrp ? "hrp" : "risk_parity"));
        }

        foreach (var method in new[] { "minimum_variance", "maximum_diversification" })
        {
            if (!enabled.Contains(method))
            {
                continue;
            }

            // Covariance is recomputed for each enabled method; sigma floors negative diagonal
            // entries at zero before the square root.
            var covariance = LinearAlgebra.AnnualCovariance(input);
            var sigma = Enumerable.Range(0, input.Assets.Length)
                .Select(a => Math.Sqrt(Math.Max(covariance[a, a], 0)))
                .ToArray();
            // Scores on the historical covariance: plain variance for minimum variance, or the
            // negated diversification ratio with the variance floored at 1e-14, so that lower is
            // better for both.
            double Score(double[] w)
            {
                var variance = 0.0;
                for (var a = 0; a < w.Length; a++)
                {
                    for (var b = 0; b < w.Length; b++)
                    {
                        variance += w[a] * covariance[a, b] * w[b];
                    }
                }

                return method == "minimum_variance"
                    ? variance
                    : -Maths.Dot(w, sigma) / Math.Sqrt(Math.Max(variance, 1e-14));
            }

            var label = method == "minimum_variance"
                ? "Historical minimum variance"
                : "Historical maximum diversification";
            string failure;
            var exact = method == "minimum_variance"
                ? ExactMinimumVariance(covariance, out failure)
                : ExactMaximumDiversification(covariance, sigma, out failure);
            if (exact is not null)
            {
                policies.Add(
                    ExactPolicy(
                        label,
                        exact,
                        Score,
                        "Historical covariance benchmark / exact solution; assessed with the full ledger",
                        method));
            }
            else
            {
                // When the exact solver fails, a search from the reference uses the same score
                // with zero extra violation, so only the mandate constrains it; the ledger check
                // afterward decides feasibility.
                var run = Search(input.Reference, w => (Score(w), 0), method, input.Settings.Integer("max_iterations"));
                var evaluation = Evaluate(run.Weights);
                policies.Add(
                    new(
                        label,
                        run.Weights,
                        $"Historical covariance benchmark / projected policy search (the exact solver did not solve it: {failure}); assessed with the full ledger",
                        null,
                        run.Value,
                        run.Evaluations,
                        Math.Max(LinearViolation(run.Weights), evaluator.RiskViolation(evaluation)),
                        Feasible(run.Weights, evaluation),
                        [run],
                        null,
                        null,
                        method));
            }
        }

        // Frontiers are on unless frontier_enabled is set to something other than 1.
        if (input.Settings.Integer("frontier_enabled", 1) == 1)
        {
            policies.AddRange(SolveFrontiers(policies));
        }

        return [.. policies];
    }

    /// <summary>
    /// Projected gradient descent on w'Σw. Each iteration subtracts Σw divided by the largest
    /// absolute row sum of Σ. That sum bounds the largest eigenvalue, so the step never exceeds the
    /// inverse of the gradient's Lipschitz constant. The loop stops after 100 iterations or when no
    /// weight moves by 1e-9.
    /// </summary>
    private double[] MinimumVarianceSeed(double[] start)
    {
        var covariance = LinearAlgebra.AnnualCovariance(input);
        var n = start.Length;
        var scale = Enumerable.Range(0, n)
            .Select(a => Enumerable.Range(0, n).Sum(b => Math.Abs(covariance[a, b])))
            .Max();
        // A near-zero covariance gives no usable gradient, so the start is only projected.
        if (scale < 1e-14)
        {
            return Project(start);
        }

        var weights = Project(start);
        for (var iteration = 0; iteration < 100; iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            var target = (double[])weights.Clone();
            for (var a = 0; a < n; a++)
            {
                target[a] -= Enumerable.Range(0, n)
                    .Sum(b => covariance[a, b] * weights[b]) / scale;
            }

            var projected = Project(target);
            var movement = projected.Zip(weights)
                .Select(pair => Math.Abs(pair.First - pair.Second))
                .Max();
            weights = projected;
            if (movement < 1e-9)
            {
                break;
            }
        }

        return weights;
    }

    /// <summary>
    /// For each perspective and risk measure, searches a minimum-risk endpoint and a maximum-mean
    /// endpoint, then searches for the least risk at a series of target mean gains between them.
    /// The method is an iterator, so nothing runs until the caller enumerates it.
    /// </summary>
    private IEnumerable<Policy> SolveFrontiers(List<Policy> existing)
    {
        var settings = input.Settings;
        var points = settings.Integer("frontier_points", 9);
        var iterations = settings.Integer("frontier_iterations", 4);
        var horizon = settings.Integer("frontier_horizon_months", 12);
        var confidence = settings.Number("frontier_confidence", 0.95);
        var riskCache = new Dictionary<string, Evaluation>(StringComparer.Ordinal);
        // Separate cache from Evaluate because the ledger call here passes true in its fourth
        // argument; the key rule and the 32-entry clearing are the same.
        Evaluation Measure(double[] w)
        {
            var key = string.Join(";", w.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            if (!riskCache.TryGetValue(key, out var evaluation))
            {
                evaluation = evaluator.Evaluate(w, false, null, true, cancellation);
                if (riskCache.Count >= 32)
                {
                    riskCache.Clear();
                }

                riskCache[key] = evaluation;
            }

            return evaluation;
        }

        // Asset-only studies get only the asset perspective; otherwise both asset and surplus
        // frontiers are built.
        string[] perspectives = settings.Mode == "asset_only" ? ["asset"] : ["asset", "surplus"];
        foreach (var perspective in perspectives)
        {
            // Only profiles at the chosen horizon month and perspective count. Mean gain takes the
            // lowest across them and risk takes the highest.
            RiskProfile[] Profiles(Evaluation evaluation) =>
                evaluation.RiskProfiles.Where(p => p.Month == horizon && p.Perspective == perspective).ToArray();

            double MeanGain(Evaluation evaluation) => Profiles(evaluation).Min(p => p.MeanGain);

            // Measures come from a comma-separated setting, trimmed, with volatility as the
            // default.
            foreach (var measure in settings.Text("frontier_risks", "volatility").Split(',').Select(v => v.Trim()))
            {
                double Risk(Evaluation evaluation) =>
                    Profiles(evaluation).Max(p => RiskAnalytics.Risk(p, measure, confidence));

                var label = $"{perspective} frontier / {measure} / {horizon} months";

                // Runs Search from each initial point, tags every run with its objective basis,
                // and returns the lowest-value feasible run or else the least-violating one.
                SearchRun Best(
                    Func<double[], (double Value, double Violation)> assess,
                    double[][] initial,
                    string basis,
                    out SearchRun[] runs)
                {
                    runs = initial
                        .Select((w, i) => Search(w, assess, label, iterations, i + 1) with { ObjectiveBasis = basis })
                        .ToArray();
                    var feasible = runs
                        .Where(r => r.Violation <= settings.Tolerance)
                        .OrderBy(r => r.Value)
                        .ToArray();
                    return feasible.Length == 0
                        ? runs.OrderBy(r => r.Violation).ThenBy(r => r.Value).First()
                        : feasible[0];
                }

                Policy Endpoint(SearchRun run, SearchRun[] audit, string role) =>
                    new(
                        $"{label} / {role}",
                        run.Weights,
                        run.Violation <= settings.Tolerance
                            ? "Training-feasible endpoint found by local search"
                            : "No mandate-feasible endpoint found",
                        null,
                        run.Value,
                        audit.Sum(r => r.Evaluations),
                        run.Violation,
                        run.Violation <= settings.Tolerance,
                        audit,
                        null,
                        null,
                        "simulation_frontier",
                        null,
                        perspective,
                        measure,
                        MeanGain(Measure(run.Weights)),
                        horizon,
                        role);

                // Starts are the projected reference followed by the projected weights of policies
                // without a controller, deduplicated on 12-significant-digit text and capped at
                // frontier_multi_starts, which defaults to 1.
                var starts = existing.Where(p => p.Controller is null)
                    .Select(p => Project(p.Weights))
                    .Prepend(Project(input.Reference))
                    .DistinctBy(w => string.Join(";", w.Select(v => v.ToString("G12", CultureInfo.InvariantCulture))))
                    .Take(settings.Integer("frontier_multi_starts", 1))
                    .ToArray();
                var initialStarts = starts;
                // For the asset volatility frontier, a minimum-variance descent seed replaces the
                // first start, but only if it meets the risk limits and has lower measured risk.
                if (perspective == "asset" && measure == "volatility")
                {
                    var seed = MinimumVarianceSeed(starts[0]);
                    var seedEvaluation = Measure(seed);
                    var startEvaluation = Measure(starts[0]);
                    if (evaluator.RiskViolation(seedEvaluation) <= settings.Tolerance
                        && Risk(seedEvaluation) < Risk(startEvaluation))
                    {
                        initialStarts = [seed, .. starts.Skip(1)];
                    }
                }

                var low = Best(
                    w =>
                    {
                        var evaluation = Measure(w);
                        return (Risk(evaluation), evaluator.RiskViolation(evaluation));
                    },
                    initialStarts,
                    "Full ledger / frontier minimum-risk seed",
                    out var lowRuns);
                var high = Best(
                    w =>
                    {
                        var evaluation = Measure(w);
                        return (-MeanGain(evaluation), evaluator.RiskViolation(evaluation));
                    },
                    starts,
                    "Full ledger / frontier maximum-mean seed",
                    out var highRuns);
                var lowGain = MeanGain(Measure(low.Weights));
                // highGain is never below lowGain, so target gains rise from the minimum-risk
                // endpoint.
                var highGain = Math.Max(lowGain, MeanGain(Measure(high.Weights)));
                var carried = low.Weights;
                yield return Endpoint(low, lowRuns, "minimum risk found");
                yield return Endpoint(high, highRuns, "maximum mean found");

                for (var point = 0; point < points; point++)
                {
                    // Squared spacing packs targets toward the low-risk end. With 9 points the
                    // fractions are 0.01, 0.04, 0.09, up to 0.81.
                    var fraction = Math.Pow((point + 1.0) / (points + 1.0), 2);
                    var target = lowGain + (highGain - lowGain) * fraction;
                    // The blend of two weight vectors that each sum to 1 also sums to 1.
                    var blend = low.Weights.Zip(high.Weights)
                        .Select(pair => (1 - fraction) * pair.First + fraction * pair.Second)
                        .ToArray();

                    (double, double) Assess(double[] candidate)
                    {
                        var evaluation = Measure(candidate);
                        return (
                            Risk(evaluation),
                            Math.Max(evaluator.RiskViolation(evaluation), Math.Max(0, target - MeanGain(evaluation))));
                    }

                    // Candidates are the carried point, the blend, the high endpoint and the
                    // shared starts, deduplicated. They are ranked feasible first, then by
                    // violation, then by risk, and only the best few are searched.
                    var candidates = new[] { carried, blend, high.Weights }
                        .Concat(starts)
                        .DistinctBy(w => string.Join(";", w.Select(v => v.ToString("G12", CultureInfo.InvariantCulture))))
                        .Select(w => (Weights: w, Assessment: Assess(w)))
                        .OrderBy(item => item.Assessment.Item2 > settings.Tolerance)
                        .ThenBy(item => item.Assessment.Item2 > settings.Tolerance ? item.Assessment.Item2 : 0)
                        .ThenBy(item => item.Assessment.Item1)
                        .Take(settings.Integer("frontier_multi_starts", 1))
                        .Select(item => item.Weights)
                        .ToArray();
                    var run = Best(Assess, candidates, "Full ledger / frontier risk at a target mean gain", out var runs);
                    var reached = run.Violation <= settings.Tolerance;
                    // A target that is reached becomes the carried warm start for the next, higher
                    // target.
                    if (reached)
                    {
                        carried = run.Weights;
                    }

                    yield return new Policy(
                        $"{label} / target {point + 1}",
                        run.Weights,
                        reached
                            ? "Training-feasible target-return candidate; local search"
                            : "Return target or mandate not reached by local search",
                        null,
                        run.Value,
                        runs.Sum(r => r.Evaluations),
                        run.Violation,
                        reached,
                        runs,
                        null,
                        null,
                        "simulation_frontier",
                        null,
                        perspective,
                        measure,
                        target,
                        horizon,
                        null);
                }
            }
        }
    }

    /// <summary>
    /// Multi-start search for one objective mode and uncertainty mode at a fixed risk level,
    /// returning the best feasible run or else the least-violating one.
    /// </summary>
    private Policy SolveSpecific(string name, string mode, string uncertainty, string method, double risk)
    {
        // The seed is offset from the one used for the robust policies, so the random starts here
        // come from a different seed value.
        var starts = DistinctStarts(
            [
                Project(input.Reference),
                Project(Enumerable.Repeat(1.0 / input.Assets.Length, input.Assets.Length).ToArray())
            ],
            input.Settings.Integer("multi_starts"),
            (ulong)input.Settings.Integer("training_seed") + 805393UL);
        var runs = new List<SearchRun>();
        foreach (var start in starts.Take(input.Settings.Integer("multi_starts")))
        {
            runs.Add(
                Search(
                    start,
                    w =>
                    {
                        var evaluation = Evaluate(w);
                        return (
                            evaluator.Objective(w, evaluation, risk, mode, uncertainty),
                            evaluator.RiskViolation(evaluation));
                    },
                    name,
                    input.Settings.Integer("max_iterations"),
                    runs.Count + 1));
        }

        // Search already folds the linear violation into each run's violation, so one threshold
        // covers both the mandate and the risk limits.
        var feasible = runs
            .Where(r => r.Violation <= input.Settings.Tolerance)
            .OrderBy(r => r.Value)
            .ToArray();
        var best = feasible.Length != 0
            ? feasible[0]
            : runs.OrderBy(r => r.Violation).ThenBy(r => r.Value).First();
        return new Policy(
            name,
            best.Weights,
            feasible.Length == 0
                ? "No feasible candidate found"
                : best.StepReached
                    ? "Feasible candidate / step tolerance reached"
                    : "Feasible candidate / iteration limit",
            risk,
            best.Value,
            runs.Sum(r => r.Evaluations),
            best.Violation,
            feasible.Length != 0,
            runs.ToArray(),
            mode,
            uncertainty,
            method);
    }

    /// <summary>
    /// Keeps the given starts that differ from every earlier one by at least 1e-9 in some weight,
    /// then adds projected random points until `count` starts exist or 100 attempts have been made.
    /// </summary>
    private List<double[]> DistinctStarts(IEnumerable<double[]> given, int count, ulong seed)
    {
        var starts = new List<double[]>();
        bool Repeats(double[] w) =>
            starts.Any(s => s.Zip(w).Max(pair => Math.Abs(pair.First - pair.Second)) < 1e-9);

        foreach (var start in given)
        {
            if (!Repeats(start))
            {
                starts.Add(start);
            }
        }

        for (var attempt = 0; starts.Count < count && attempt < 100; attempt++)
        {
            // Each attempt seeds a new generator from the base seed, the current number of starts
            // and the attempt number.
            var random = new StableRandom(seed + (ulong)starts.Count + 40503UL * (ulong)attempt);
            var candidate = Project(input.Assets.Select(_ => random.Uniform()).ToArray());
            if (!Repeats(candidate))
            {
                starts.Add(candidate);
            }
        }

        return starts;
    }

    /// <summary>
    /// Builds a one-year proxy from the first scenario model and yields the mean-variance and
    /// mean-CVaR benchmarks, solved exactly where possible and by search otherwise. The iterator
    /// stops early when neither benchmark is enabled.
    /// </summary>
    private IEnumerable<Policy> Benchmarks()
    {
        var enabled = MethodOptions.Enabled(input.Settings);
        if (!enabled.Overlaps(["mean_variance", "mean_cvar"]))
        {
            yield break;
        }

        var model = evaluator.Scenarios.Models[0];
        var paths = model.Paths;
        var n = input.Assets.Length;
        // The horizon is at most twelve months and shorter when the model's horizon is shorter.
        var horizon = Math.Min(12, model.Horizon);
        var returns = new double[paths, n];
        var liability = new double[paths];
        var requiredCapital = new double[paths];
        // Returns are multiplied by initial assets over the liability normaliser, putting them on
        // the same scale as the normalised liability and capital figures.
        var scale = input.Settings.Initial / evaluator.Liabilities.Normalizer;
        for (var p = 0; p < paths; p++)
        {
            var payments = 0.0;
            for (var m = 0; m < horizon; m++)
            {
                payments += model.Payments[p * model.Horizon + m];
            }

            // The liability change over the horizon is the present value at the horizon minus the
            // initial present value plus the payments made, divided by the normaliser.
            liability[p] = (model.Liability[model.V(p, horizon)] - evaluator.Liabilities.InitialPv + payments)
                / evaluator.Liabilities.Normalizer;
            // Capital needed by the horizon: in asset-only mode, initial assets grown by the
            // path's Cpi; otherwise the target funding ratio times the liability. Payments are
            // added, then initial assets and the prorated annual contribution are subtracted.
            requiredCapital[p] = ((input.Settings.Mode == "asset_only"
                        ? input.Settings.Initial * model.Cpi[model.V(p, horizon)]
                        : input.Settings.Number("target_funding_ratio") * model.Liability[model.V(p, horizon)])
                    + payments
                    - input.Settings.Initial
                    - input.Settings.Number("annual_contribution", 0) * horizon / 12)
                / evaluator.Liabilities.Normalizer;
            for (var a = 0; a < n; a++)
            {
                var logReturn = 0.0;
                for (var m = 0; m < horizon; m++)
                {
                    logReturn += model.LogReturns[model.R(p, m, a)];
                }

                // Monthly log returns are summed and compounded. For example, a sum of 0.05 gives
                // exp(0.05) − 1 ≈ 0.0513 before scaling.
                returns[p, a] = scale * (Math.Exp(logReturn) - 1);
            }
        }

        var probability = model.Probabilities;
        var mean = Enumerable.Range(0, n)
            .Select(a => Enumerable.Range(0, paths).Sum(p => probability[p] * returns[p, a]))
            .ToArray();
        var meanLiability = ProbabilityMath.Mean(liability, probability);
        var cross = new double[n];
        var covariance = new double[n, n];
        var shrink = input.Settings.Number("covariance_shrinkage");
        // A single-run study uses its preference as risk aversion; otherwise a separate benchmark
        // setting is read.
        var risk = RunOptions.Single(input.Settings)
            ? RunOptions.Preference(input.Settings)
            : input.Settings.Number("benchmark_risk_aversion");
        var correction = 1 - probability.Sum(p => p * p);
        for (var a = 0; a < n; a++)
        {
            cross[a] = Enumerable.Range(0, paths)
                    .Sum(p => probability[p] * (returns[p, a] - mean[a]) * (liability[p] - meanLiability))
                / Math.Max(correction, 1e-12) * (1 - shrink);
            for (var b = 0; b < n; b++)
            {
                covariance[a, b] = Enumerable.Range(0, paths)
                        .Sum(p => probability[p] * (returns[p, a] - mean[a]) * (returns[p, b] - mean[b]))
                    / Math.Max(correction, 1e-12) * (a == b ? 1 : 1 - shrink);
            }
        }

        // In leverage mode the code indexes this asset directly, so such studies need a cash-kind
        // asset.
        var cash = Array.FindIndex(input.Assets, asset => asset.Kind == "cash");
        var loanExtra = new double[paths];
        if (InstitutionalOptions.Leverage(input.Settings))
        {
            for (var p = 0; p < paths; p++)
            {
                var cashLog = 0.0;
                for (var m = 0; m < horizon; m++)
                {
                    cashLog += model.LogReturns[model.R(p, m, cash)];
                }

                // Extra cost of borrowing over the horizon: cash growth with the annual spread
                // prorated by months, minus cash growth without it. With a 0.015 spread over 12
                // months it is about 1.5% of cash growth.
                loanExtra[p] = scale * (Math.Exp(cashLog + input.Settings.Number("borrowing_spread_annual", 0.015) * horizon / 12)
                    - Math.Exp(cashLog));
            }
        }

        var iterations = RunOptions.Single(input.Settings) ? input.Settings.Integer("max_iterations") : 100;
        var beta = input.Settings.Number("benchmark_regularization", 0.01);
        // The borrowing cost applies only to negative cash, which makes the payoff piecewise
        // linear. Splitting on the sign of cash leaves a convex problem in each region. Each
        // region is solved on its own and BestRegion keeps the better result.
        var regions = new List<(double[,] Returns, double? CashLower, double? CashUpper)>();
        if (!InstitutionalOptions.Leverage(input.Settings))
        {
            regions.Add((returns, null, null));
        }
        else
        {
            // The non-negative-cash region is used only when cash can be zero or positive; its
            // lower bound is raised to zero.
            if (input.Assets[cash].Maximum >= 0)
            {
                regions.Add((returns, Math.Max(input.Assets[cash].Minimum, 0), input.Assets[cash].Maximum));
            }

            if (input.Assets[cash].Minimum < 0)
            {
                // In the borrowing region the cash column carries the loan cost, and cash is
                // capped at zero.
                var borrowed = (double[,])returns.Clone();
                for (var p = 0; p < paths; p++)
                {
                    borrowed[p, cash] += loanExtra[p];
                }

                regions.Add((borrowed, input.Assets[cash].Minimum, Math.Min(input.Assets[cash].Maximum, 0)));
            }
        }

        // Per-path portfolio gain, where a negative cash weight times the loan cost lowers the
        // payoff.
        double[] Payoff(double[] w) =>
            Enumerable.Range(0, paths)
                .Select(p => Enumerable.Range(0, n).Sum(a => returns[p, a] * w[a])
                    + (cash >= 0 ? Math.Min(w[cash], 0) * loanExtra[p] : 0))
                .ToArray();

        // Without leverage this is the same quadratic the exact solver uses, with the constant
        // liability variance left out. With leverage it is recomputed from payoffs so the loan
        // cost is included: the full variance is blended with per-asset variances by the shrinkage
        // weight.
        double MeanVarianceScore(double[] w, bool surplus)
        {
            if (!InstitutionalOptions.Leverage(input.Settings))
            {
                var variance = 0.0;
                for (var a = 0; a < n; a++)
                {
                    for (var b = 0; b < n; b++)
                    {
                        variance += w[a] * covariance[a, b] * w[b];
                    }

                    if (surplus)
                    {
                        variance -= 2 * w[a] * cross[a];
                    }
                }

                return risk * variance - Maths.Dot(mean, w);
            }

            var assetPayoff = Payoff(w);
            // Surplus mode takes the variance of payoff minus liability change, but the reward
            // term below still uses the asset payoff's mean.
            var payoff = assetPayoff.Select((v, p) => v - (surplus ? liability[p] : 0)).ToArray();
            var average = ProbabilityMath.Mean(payoff, probability);
            var full = Enumerable.Range(0, paths).Sum(p => probability[p] * Math.Pow(payoff[p] - average, 2))
                / Math.Max(correction, 1e-12);
            var diagonal = 0.0;
            for (var a = 0; a < n; a++)
            {
                var column = Enumerable.Range(0, paths)
                    .Select(p => returns[p, a] + (a == cash && w[cash] < 0 ? loanExtra[p] : 0))
                    .ToArray();
                var columnMean = ProbabilityMath.Mean(column, probability);
                diagonal += w[a] * w[a]
                    * Enumerable.Range(0, paths).Sum(p => probability[p] * Math.Pow(column[p] - columnMean, 2))
                    / Math.Max(correction, 1e-12);
            }

            return risk * ((1 - shrink) * full + shrink * diagonal) - ProbabilityMath.Mean(assetPayoff, probability);
        }

        // The same β‖w − reference‖² term that the exact models build into q and c.
        double Regularization(double[] w) =>
            input.Settings.Number("benchmark_regularization", 0.01)
                * w.Select((v, a) => Math.Pow(v - input.Assets[a].Reference, 2)).Sum();

        // Solves every region and keeps the lowest score. Empty regions are skipped silently. If
        // nothing solves, the failure joins the other reasons or reads "no feasible region".
        ExactResult? BestRegion(
            Func<(double[,] Returns, double? CashLower, double? CashUpper), (ExactResult? Result, string Failure)> solve,
            Func<double[], double> score,
            out string failure)
        {
            ExactResult? best = null;
            var failures = new List<string>();
            foreach (var region in regions)
            {
                var (result, reason) = solve(region);
                if (result is null)
                {
                    if (reason != "empty region")
                    {
                        failures.Add(reason);
                    }
                }
                else if (best is null || score(result.Weights) < score(best.Weights))
                {
                    best = result;
                }
            }

            failure = best is null ? string.Join("; ", failures.DefaultIfEmpty("no feasible region")) : "";
            return best;
        }

        // A single-run study gets only the variant that matches its mode; otherwise both the asset
        // and surplus variants are produced.
        bool[] surplusModes = RunOptions.Single(input.Settings)
            ? [input.Settings.Mode != "asset_only"]
            : [false, true];
        foreach (var surplus in surplusModes)
        {
            if (!enabled.Contains("mean_variance"))
            {
                continue;
            }

            double Score(double[] w) => MeanVarianceScore(w, surplus) + Regularization(w);

            var name = surplus ? "Surplus mean-variance" : "Asset mean-variance";
            var exact = BestRegion(
                region =>
                {
                    var result = ExactMeanVariance(
                        region.Returns,
                        liability,
                        probability,
                        risk,
                        surplus,
                        shrink,
                        beta,
                        region.CashLower,
                        region.CashUpper,
                        out var reason);
                    return (result, reason);
                },
                Score,
                out var failure);
            if (exact is not null)
            {
                yield return ExactPolicy(name, exact, Score, "Regularised one-year proxy / exact solution", "mean_variance");
                continue;
            }

            // Fallback search from the reference with zero risk violation, so only the mandate
            // applies; feasibility is judged afterward with the full ledger.
            var run = Search(input.Reference, w => (Score(w), 0), name, iterations);
            var evaluation = Evaluate(run.Weights);
            yield return new Policy(
                name,
                run.Weights,
                $"Regularised one-year proxy / projected policy search (the exact solver did not solve it: {failure})",
                null,
                run.Value,
                run.Evaluations,
                Math.Max(LinearViolation(run.Weights), evaluator.RiskViolation(evaluation)),
                Feasible(run.Weights, evaluation),
                [run],
                null,
                null,
                "mean_variance");
        }

        if (!enabled.Contains("mean_cvar"))
        {
            yield break;
        }

        var cvarName = input.Settings.Mode == "asset_only" ? "Asset mean-CVaR" : "Surplus mean-CVaR";
        var confidence = input.Settings.Number("cvar_confidence");

        // Search fallback score: risk times the CVaR of the capital shortfall, minus mean payoff,
        // plus regularisation. This is the quantity the exact linear model optimises, evaluated
        // directly.
        double MeanCvarScore(double[] w)
        {
            var assetPayoff = Payoff(w);
            var shortfall = Enumerable.Range(0, paths)
                .Select(p => Math.Max(requiredCapital[p] - assetPayoff[p], 0))
                .ToArray();
            return risk * ProbabilityMath.Cvar(shortfall, probability, confidence)
                - ProbabilityMath.Mean(assetPayoff, probability)
                + Regularization(w);
        }

        var cvarExact = BestRegion(
            region =>
            {
                var result = ExactMeanCvar(
                    region.Returns,
                    requiredCapital,
                    probability,
                    risk,
                    confidence,
                    beta,
                    region.CashLower,
                    region.CashUpper,
                    out var reason);
                return (result, reason);
            },
            MeanCvarScore,
            out var cvarFailure);
        // Only one CVaR policy is produced, named for the study's mode; after the exact result the
        // iterator ends.
        if (cvarExact is not null)
        {
            yield return ExactPolicy(cvarName, cvarExact, MeanCvarScore, "Regularised one-year proxy / exact solution", "mean_cvar");
            yield break;
        }

        var cvarRun = Search(input.Reference, w => (MeanCvarScore(w), 0), cvarName, iterations);
        var cvarEvaluation = Evaluate(cvarRun.Weights);
        yield return new Policy(
            cvarName,
            cvarRun.Weights,
            $"Regularised one-year proxy / projected policy search (the exact solver did not solve it: {cvarFailure})",
            null,
            cvarRun.Value,
            cvarRun.Evaluations,
            Math.Max(LinearViolation(cvarRun.Weights), evaluator.RiskViolation(cvarEvaluation)),
            Feasible(cvarRun.Weights, cvarEvaluation),
            [cvarRun],
            null,
            null,
            "mean_cvar");
    }

    /// <summary>
    /// Solver holds the raw solver weights, Weights their projection onto the mandate, Moved the
    /// largest absolute difference between the two and Status the solver's status text.
    /// </summary>
    internal sealed record ExactResult(double[] Solver, double[] Weights, double Moved, string Status);
}
