/*
 * Builds a local stability study around each anchor policy and flattens study results into
 * header-led sheets of rows. Compare picks anchors that have a risk aversion and no controller. It
 * blends each anchor toward other weight vectors, then adds seeded random perturbations, and
 * projects every candidate onto the training mandate. It keeps the points that are
 * training-feasible and near the anchor's objective, scores only those on validation, and records
 * the observed allocation ranges. Sheets turns search runs, traces, constraint slacks and those
 * studies into row lists. AddConstraints and Add produce the slack rows under one shared pass/fail
 * rule.
 */
namespace MimeNo.Bratedor;

public static class PortfolioReview
{
    public static StabilityStudy[] Compare(
        Policy[] policies,
        PortfolioEvaluator training,
        PortfolioEvaluator validation,
        IProgress<RunProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        var input = training.Input;
        var settings = input.Settings;
        // Zero disables the study and returns an empty array. Otherwise up to this many points are
        // generated besides the anchor, so the default of 24 yields at most 25 points.
        int candidates = settings.Integer("stability_candidates", 24);

        if (candidates == 0)
        {
            return [];
        }

        double tolerance = settings.Number("stability_objective_tolerance", 0.01);
        double radius = settings.Number("stability_weight_radius", 0.04);
        // The training problem both projects candidates and judges training feasibility. The
        // validation problem only judges feasibility for points that pass the training screen.
        var trainingProblem = new PolicyProblem(training, cancellation: cancellation);
        var validationProblem = new PolicyProblem(validation, cancellation: cancellation);
        // Only policies with a risk aversion and no controller become anchors. The seeds below
        // still draw weights from every policy, including the ones excluded here.
        var frontier = policies
            .Where(p => p.RiskAversion.HasValue && p.Controller is null)
            .ToArray();
        var studies = new List<StabilityStudy>();

        for (int poolIndex = 0; poolIndex < frontier.Length; poolIndex++)
        {
            var anchor = frontier[poolIndex];
            // Every candidate is scored with the anchor's own risk aversion and objective modes,
            // so objective deltas compare like with like.
            double abstinenceRisk = anchor.RiskAversion!.Value;
            var anchorTraining = training.Evaluate(anchor.Weights, cancellation: cancellation);
            double anchorObjective = training.Objective(
                anchor.Weights,
                anchorTraining,
                abstinenceRisk,
                anchor.ObjectiveMode,
                anchor.UncertaintyMode);
            // Index 0 is always the anchor copy. The evaluation loop reuses anchorTraining for it
            // and labels it "Anchor", and Sheets treats Candidates[0] as the distance reference.
            var points = new List<double[]> { (double[])anchor.Weights.Clone() };
            // Seeds are every policy's weights, including the anchor's own, followed by the
            // anchor's search-run endpoints. Searches may be null and then contributes nothing.
            var seeds = policies
                .Select(p => p.Weights)
                .Concat((anchor.Searches ?? []).Select(r => r.Weights))
                .ToArray();
            // Offsetting the configured training seed by the pool index gives each anchor its own
            // reproducible random sequence.
            var random = new StableRandom((ulong)settings.Integer("training_seed")
                + 0x57AB1Eu + (ulong)poolIndex);

            // Use all endpoints and interior points as bracketing anchors, then
            // add small seeded perturbations near the selected portfolio. This
            // samples both across and within the optimizer pool.
            for (int attempt = 0; attempt < candidates * 8 && points.Count <= candidates; attempt++)
            {
                // The loop ends once the point count exceeds candidates, or after candidates × 8
                // attempts. With the default of 24 that is at most 192 attempts, so repeated
                // duplicate projections cannot loop forever.
                cancellation.ThrowIfCancellationRequested();
                var candidate = (double[])anchor.Weights.Clone();

                // The first three attempts for each seed blend toward that seed at t = 0.25, 0.5
                // and 0.75. For example, attempt 7 uses seeds[2] at t = 0.5. Seeds beyond the
                // attempt budget are never reached.
                if (attempt < seeds.Length * 3)
                {
                    double t = new[] { 0.25, 0.5, 0.75 }[attempt % 3];
                    var seed = seeds[attempt / 3];
                    for (int asset = 0; asset < candidate.Length; asset++)
                    {
                        // With an anchor weight of 0.4, a seed weight of 0.8 and t = 0.25, this
                        // gives 0.75 × 0.4 + 0.25 × 0.8 = 0.5.
                        candidate[asset] = (1 - t) * candidate[asset] + t * seed[asset];
                    }
                }
                else
                {
                    for (int asset = 0; asset < candidate.Length; asset++)
                    {
                        // Each asset is shifted by (2u − 1) × radius. With the default radius of
                        // 0.04, a draw of u = 0.75 moves the weight by +0.02. The projection below
                        // restores the mandate afterwards.
                        candidate[asset] += (2 * random.Uniform() - 1) * radius;
                    }
                }

                // Different raw candidates can project onto the same point, which is why the
                // duplicate check follows.
                var projected = trainingProblem.Project(candidate);

                // A projected point is dropped when its largest per-asset difference from any kept
                // point is below 1e-7. Dropped points do not count toward the target.
                if (!points.Any(w => w.Zip(projected).Max(x => Math.Abs(x.First - x.Second)) < 0.0000001))
                {
                    points.Add(projected);
                }
            }

            var evaluated = new List<NearbyPortfolio>();
            for (int i = 0; i < points.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var weights = points[i];
                // Point 0 is the anchor, whose training evaluation already exists from above, so
                // it is not evaluated again.
                var trainingEvaluation = i == 0
                    ? anchorTraining
                    : training.Evaluate(weights, cancellation: cancellation);
                double objective = training.Objective(
                    weights,
                    trainingEvaluation,
                    abstinenceRisk,
                    anchor.ObjectiveMode,
                    anchor.UncertaintyMode);
                // The reported violation is the larger of the linear and risk violations.
                // Feasibility is decided separately by Feasible.
                double trainingViolation = Math.Max(
                    trainingProblem.LinearViolation(weights),
                    training.RiskViolation(trainingEvaluation));
                bool trainingFeasible = trainingProblem.Feasible(weights, trainingEvaluation);
                // Lower objectives are better. With an anchor objective of 1.20 and the default
                // tolerance of 0.01, a feasible 1.209 counts as near and 1.215 does not. The 1e-9
                // absorbs rounding. The anchor itself is near only if it is training-feasible.
                bool near = trainingFeasible && objective <= anchorObjective + tolerance + 1e-9;
                Evaluation? validationEvaluation = null;
                double? validationObjective = null;
                double? validationViolation = null;
                bool? validationFeasibility = null;

                // Only near-optimal points are evaluated on validation. All other points keep null
                // validation fields, which Sheets reports as NOT ASSESSED.
                if (near)
                {
                    validationEvaluation = validation.Evaluate(
                        weights,
                        cancellation: cancellation);
                    validationObjective = validation.Objective(
                        weights,
                        validationEvaluation,
                        abstinenceRisk,
                        anchor.ObjectiveMode,
                        anchor.UncertaintyMode);
                    validationViolation = Math.Max(
                        validationProblem.LinearViolation(weights),
                        validation.RiskViolation(validationEvaluation));
                    validationFeasibility = validationProblem.Feasible(
                        weights,
                        validationEvaluation);
                }

                evaluated.Add(new NearbyPortfolio(
                    i == 0 ? "Anchor" : $"Candidate {i:00}",
                    weights,
                    objective,
                    objective - anchorObjective,
                    trainingViolation,
                    trainingFeasible,
                    near,
                    validationEvaluation,
                    validationObjective,
                    validationViolation,
                    validationFeasibility));
                // Progress is pinned at 92 while the message counts points for the current anchor.
                progress?.Report(new RunProgress(
                    92,
                    $"Comparing nearby portfolios: {anchor.Name}, {i + 1}/{points.Count}"));
            }

            // Accepted points are the near-optimal ones. Passed points are the accepted ones whose
            // validation feasibility is true, so passed is always a subset of accepted.
            var accepted = evaluated.Where(p => p.NearOptimal).ToArray();
            var passed = accepted.Where(p => p.ValidationFeasible == true).ToArray();
            // For each asset, the range is the min and max weight over accepted points, and over
            // passed points when any exist, else null. Weight index k must follow input.Assets
            // order. With no accepted points the ranges stay empty, and Sheets writes a
            // placeholder row instead.
            var ranges = accepted.Length == 0 ? Array.Empty<AllocationRange>() : input.Assets.Select(
                (asset, k) => new AllocationRange(
                    asset.Id,
                    anchor.Weights[k],
                    accepted.Min(p => p.Weights[k]),
                    accepted.Max(p => p.Weights[k]),
                    passed.Length == 0 ? null : passed.Min(p => p.Weights[k]),
                    passed.Length == 0 ? null : passed.Max(p => p.Weights[k]))).ToArray();
            studies.Add(new StabilityStudy(
                anchor.Name,
                evaluated.ToArray(),
                ranges,
                accepted.Length,
                passed.Length,
                tolerance,
                radius));
        }

        return studies.ToArray();
    }

    /// <summary>
    /// Builds five sheets. Each is a list of object rows whose first row is the header, and null
    /// cells stand for blanks.
    /// </summary>
    public static SheetData[] Sheets(StudyResult result)
    {
        var input = result.Input;
        var runs = new List<object[]>
        {
            new object[]
            {
                "policy", "objective_scope", "start", "termination", "passes", "final_step", "evaluations",
                "final_objective", "search_violation", "selected_endpoint", "asset_id", "start_weight",
                "end_weight", "converged", "improvement_last_3_passes"
            }
        };
        var trace = new List<object[]>
        {
            new object[]
            {
                "policy", "start", "pass", "poll_step", "next_step", "objective", "search_violation", "evaluations",
                "improved", "trace_stride", "required_improvement"
            }
        };
        var checks = new List<object[]>
        {
            new object[]
            {
                "policy", "sample", "model", "constraint", "unit", "actual", "lower", "upper", "lower_slack",
                "upper_slack", "point_status", "cvar_ci95_lower", "cvar_ci95_upper", "interval_evidence"
            }
        };

        foreach (var p in result.Policies)
        {
            var sampleRuns = p.Policy.Searches ?? [];
            foreach (var run in sampleRuns)
            {
                // A run is the selected endpoint when every one of its weights is within 1e-9 of
                // the policy's final weights.
                double anchorDistance = run.Weights.Zip(p.Policy.Weights)
                    .Max(x => Math.Abs(x.First - x.Second));
                bool selectedPoint = anchorDistance < 1e-9;
                // The run's own objective basis wins. Otherwise the label comes from the method
                // and, failing that, from whether the policy has a risk aversion.
                string objectiveScope = run.ObjectiveBasis ?? p.Policy.Method switch
                {
                    "minimum_variance" or "maximum_diversification" => "Historical covariance benchmark",
                    _ => p.Policy.RiskAversion is null ? "One-year benchmark proxy" : "Complete policy ledger"
                };
                // Exact solutions show EXACT instead of a convergence flag and leave the
                // recent-improvement cell null.
                bool exact = run.Termination is "Exact solution" or
                    "Exact solution, adjusted by the mandate projection";

                // Each run writes one row per asset, repeating the run-level fields on every row.
                for (int i = 0; i < input.Assets.Length; i++)
                {
                    runs.Add(new object[]
                    {
                        p.Policy.Name, objectiveScope, run.StartIndex, run.Termination, run.Passes, run.FinalStep,
                        run.Evaluations, run.Value, run.Violation, selectedPoint ? "YES" : "NO",
                        input.Assets[i].Id, run.StartWeights[i], run.Weights[i],
                        exact ? "EXACT" : run.Converged ? "YES" : "NO",
                        exact ? null : (object)run.RecentImprovement
                    });
                }

                // Traces are thinned to about 50 passes. With 120 passes the stride is ceil(2.4) =
                // 3, so pass 0, the final pass and every multiple of 3 are kept.
                int stride = Math.Max(1, (int)Math.Ceiling(run.Passes / 50.0));
                foreach (var pass in run.Trace.Where(
                    p => p.Pass == 0 || p.Pass == run.Passes || p.Pass % stride == 0))
                {
                    trace.Add(new object[]
                    {
                        p.Policy.Name, run.StartIndex, pass.Pass, pass.PollStep, pass.NextStep,
                        pass.Objective, pass.Violation, pass.Evaluations, pass.Improved ? "YES" : "NO",
                        stride, pass.Pass == 0 ? null : (object)pass.RequiredImprovement
                    });
                }
            }

            // Training slack rows appear only when a training evaluation exists. Validation rows
            // are always written.
            if (p.Training is not null)
            {
                AddConstraints(checks, p.Policy.Name, "Training", p.Policy.Weights, p.Training,
                    input, result.Liabilities);
            }
            AddConstraints(checks, p.Policy.Name, "Validation", p.Policy.Weights, p.Validation,
                input, result.Liabilities);

            // Controller policies get an extra row: the largest decision violation checked against
            // an upper bound of the settings tolerance, with slack equal to tolerance minus
            // violation.
            if (p.Policy.Controller is not null)
            {
                checks.Add(new object?[]
                {
                    p.Policy.Name, "Validation", "All", "Maximum target-decision constraint violation",
                    "normalized", p.Validation.DecisionViolation, null, input.Settings.Tolerance,
                    null, input.Settings.Tolerance - p.Validation.DecisionViolation,
                    p.Validation.DecisionViolation <= input.Settings.Tolerance ? "PASS" : "FAIL", null, null,
                    "Base allocation rows do not represent every adaptive action; all decisions are checked"
                }!);
            }

            if (p.Policy.Controller is not null && p.Training is not null)
            {
                checks.Add(new object?[]
                {
                    p.Policy.Name, "Training", "All", "Maximum target-decision constraint violation",
                    "normalized", p.Training.DecisionViolation, null, input.Settings.Tolerance,
                    null, input.Settings.Tolerance - p.Training.DecisionViolation,
                    p.Training.DecisionViolation <= input.Settings.Tolerance ? "PASS" : "FAIL",
                    null, null,
                    "All training decisions checked; base allocation rows are only the static action template"
                }!);
            }
        }

        var stability = new List<object[]>
        {
            new object[]
            {
                "policy", "asset_id", "anchor_weight", "training_min_weight", "training_max_weight",
                "validation_pass_min_weight", "validation_pass_max_weight", "generated_including_anchor",
                "training_near_optimal_count", "validation_pass_count", "objective_tolerance", "random_radius",
                "range_basis"
            }
        };

        var nearPortfolios = new List<object[]>
        {
            new object[]
            {
                "anchor_policy", "candidate", "training_objective", "objective_delta", "training_violation",
                "training_constraints", "near_optimal_training", "validation_objective", "validation_violation",
                "validation_constraints", "model", "mean_real_surplus", "peak_deficit_cvar",
                "expected_peak_buffer_gap_normalized", "mean_missed_payments", "maximum_weight_move"
            }
                .Concat(input.Assets.Select(a => "weight_" + a.Id)).ToArray()
        };

        // A missing stability result yields header-only Stability and NearbyPortfolios sheets.
        var studies = result.Stability ?? [];
        for (int s = 0; s < studies.Length; s++)
        {
            var study = studies[s];
            // A study without ranges had no accepted point. It gets one placeholder row with zero
            // counts, and the loop below adds nothing for it.
            if (study.Ranges.Length == 0)
            {
                stability.Add(new object?[]
                {
                    study.Policy, "No training-feasible near-optimal candidate", null,
                    null, null, null, null, study.Candidates.Length,
                    0, 0, study.ObjectiveTolerance, study.PerturbationRadius,
                    "No ranges available"
                }!);
            }
            foreach (var range in study.Ranges)
            {
                stability.Add(new object[]
                {
                    study.Policy, range.AssetId, range.AnchorWeight, range.TrainingMinimum,
                    range.TrainingMaximum, range.ValidationMinimum, range.ValidationMaximum,
                    study.Candidates.Length, study.TrainingAccepted, study.ValidationAccepted,
                    study.ObjectiveTolerance, study.PerturbationRadius,
                    "Observed sampled ranges; not confidence bounds or global extrema"
                });
            }

            // Compare always stores the anchor first, so maximum_weight_move measures each
            // candidate's largest per-asset distance from the anchor.
            double[] anchorPoint = study.Candidates[0].Weights;
            foreach (var candidate in study.Candidates)
            {
                // A validated candidate writes one row per validation model. An unassessed
                // candidate writes a single row with null metric cells.
                foreach (var metric in candidate.Validation is null
                    ? new ModelMetric?[] { null }
                    : candidate.Validation.Metrics.Cast<ModelMetric>().ToArray())
                {
                    var row = new object?[]
                    {
                        study.Policy, candidate.Id, candidate.TrainingObjective,
                        candidate.ObjectiveDelta, candidate.TrainingViolation,
                        candidate.TrainingFeasible ? "PASS" : "FAIL",
                        candidate.NearOptimal ? "YES" : "NO",
                        candidate.ValidationObjective,
                        candidate.ValidationViolation,
                        !candidate.ValidationFeasible.HasValue ? "NOT ASSESSED" :
                        candidate.ValidationFeasible.Value ? "PASS" : "FAIL",
                        metric?.Model, metric?.MeanRealSurplus,
                        metric?.PeakDeficitCvar,
                        metric?.ExpectedPeakBufferGap,
                        metric?.MeanMissedPayments,
                        candidate.Weights.Zip(anchorPoint).Max(x => Math.Abs(x.First - x.Second))
                    };
                    // Weights are appended in asset order to line up with the weight_ header
                    // columns.
                    nearPortfolios.Add(row.Concat(candidate.Weights.Cast<object>()).ToArray()!);
                }
            }
        }

        return
        [
            new SheetData("SearchRuns", runs),
            new SheetData("SearchTrace", trace),
            new SheetData("ConstraintSlacks", checks),
            new SheetData("Stability", stability),
            new SheetData("NearbyPortfolios", nearPortfolios)
        ];
    }

    /// <summary>
    /// Writes slack rows for the weight sum, per-asset bounds, the mandate's linear limits and each
    /// model's risk metrics against optional limits from the settings.
    /// </summary>
    private static void AddConstraints(
        List<object[]> rows,
        string policy,
        string sample,
        double[] weights,
        Evaluation evaluation,
        StudyInput input,
        LiabilityEngine liabilities)
    {
        Add(rows, policy, sample, input, "All", "Sum of weights", "weight", weights.Sum(), 1.0, 1.0);

        for (int i = 0; i < weights.Length; i++)
        {
            Add(rows, policy, sample, input, "All", "Weight: " + input.Assets[i].Id, "weight",
                weights[i], input.Assets[i].Minimum, input.Assets[i].Maximum);
        }

        // Only LinearLimits is read from this problem, so it is built over an empty scenario set.
        var problem = new PolicyProblem(new PortfolioEvaluator(input,
            new ScenarioSet([], [], 0, 0), liabilities));
        foreach (var limit in problem.LinearLimits)
        {
            // Group limits are in weight units, and so are limits named "Cash borrowing…". Limits
            // tied to an allocation rule by name are in linear row units. Any other limit is
            // labelled in duration years.
            bool grouped = input.GroupLimits.Contains(limit);
            bool multiRow = input.AllocationRules.Any(r => limit.Name == r.Name ||
                limit.Name.StartsWith(r.Name + " / ", StringComparison.Ordinal));
            string unit = multiRow ? "linear row units; see RuleChecks" :
                grouped || limit.Name.StartsWith("Cash borrowing", StringComparison.Ordinal)
                ? "weight" : "duration years";
            Add(rows, policy, sample, input, "All", grouped ? "Allocation rule: " + limit.Name : limit.Name,
                unit, Maths.Dot(limit.Coefficients, weights), limit.Minimum, limit.Maximum);
        }

        foreach (var metric in evaluation.Metrics)
        {
            double? peakRiskLimit = input.Settings.Optional("max_peak_deficit_cvar");
            double? bufferLimit = input.Settings.Optional("max_expected_cash_buffer_gap");
            double? unpaidLimit = input.Settings.Optional("max_expected_unpaid");
            Add(rows, policy, sample, input, metric.Model, "Peak deficit CVaR", "initial PV/capital fraction",
                metric.PeakDeficitCvar, null, peakRiskLimit, metric.CvarLower, metric.CvarUpper);
            Add(rows, policy, sample, input, metric.Model, "Expected peak cash-buffer gap", "initial PV/capital fraction",
                metric.ExpectedPeakBufferGap, null, bufferLimit);
            // Missed payments are divided by the liability normalizer so the value matches the
            // fraction unit and the unpaid limit.
            Add(rows, policy, sample, input, metric.Model, "Expected missed payments", "initial PV/capital fraction",
                metric.MeanMissedPayments / liabilities.Normalizer, null, unpaidLimit);
        }
    }

    /// <summary>
    /// Non-finite bounds are treated as absent. A row with no bound is DISABLED. Otherwise it
    /// passes when the actual value lies within the bounds widened by the settings tolerance. Slack
    /// uses the unwidened bounds, so with an upper bound of 0.10, a tolerance of 0.001 and an
    /// actual of 0.1005, the row passes with an upper slack of −0.0005.
    /// </summary>
    private static void Add(List<object[]> rows, string policy, string sample, StudyInput input, string model,
        string name, string unit, double actual, double? lower, double? upper,
        double? ciLower = null, double? ciUpper = null)
    {
        if (lower is { } lowerBound && !double.IsFinite(lowerBound)) lower = null;
        if (upper is { } upperBound && !double.IsFinite(upperBound)) upper = null;
        // Each present bound is an enforced requirement.
        double tolerance = input.Settings.Tolerance;
        string status = lower is null && upper is null ? "DISABLED" :
            (lower is null || actual >= lower.Value - tolerance) &&
            (upper is null || actual <= upper.Value + tolerance) ? "PASS" : "FAIL";
        // Interval evidence uses only the upper bound. An upper CI at or below the budget is
        // "within". A lower CI above it "exceeds". Anything else "crosses".
        string evidence = ciUpper is null || upper is null ? "n.a." :
            ciUpper.Value <= upper.Value ? "Interval upper within budget" :
            ciLower is { } low && low > upper.Value ? "Interval lower exceeds budget" : "Interval crosses budget";
        rows.Add(new object?[]
        {
            policy, sample, model, name, unit, actual, lower, upper, lower is null ? null : actual - lower,
            upper is null ? null : upper - actual,
            status, ciLower, ciUpper, evidence
        }!);
    }
}
