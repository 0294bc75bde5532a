/*
 * Validates study input, runs the full asset-liability study and turns the result into workbook
 * sheets. Run draws training scenarios, projects liabilities onto them, applies entropy views and
 * optimises policies on that set. It then re-evaluates every frozen policy on separately seeded
 * validation paths and on deterministic stresses. Before returning, it assembles per-asset drift
 * calibration checks, conditional warnings and phase timings. OutputSheets flattens a StudyResult
 * into ordered sheets, and Save writes them atomically to a file other than the input. The same
 * ScenarioEngine and LiabilityEngine instances are reused across the training, validation and
 * stress sets within one run.
 */
namespace MimeNo.Bratedor;
using System.Diagnostics;
using System.Globalization;

/// <summary>
/// Stateless entry points: callers validate input, pass the StudyInput to Run, and hand the
/// StudyResult to Save or OutputSheets.
/// </summary>
public static class StudyService
{
    /// <summary>
    /// Reads the workbook at the given path and runs the same validation as the snapshot overload.
    /// </summary>
    public static StudyInput Validate(string file, CancellationToken cancellation = default)
    {
        return ValidateInput(InputReader.Read(file), cancellation);
    }

    /// <summary>
    /// Byte-array counterpart of Validate, for input held in memory rather than read from disk.
    /// </summary>
    public static StudyInput ValidateSnapshot(byte[] snapshot, CancellationToken cancellation = default)
    {
        return ValidateInput(InputReader.ReadSnapshot(snapshot), cancellation);
    }

    /// <summary>
    /// Validation works by constructing the engines and projecting the reference allocation, so any
    /// exception those steps raise surfaces here before a full run is attempted.
    /// </summary>
    private static StudyInput ValidateInput(StudyInput input, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var liabilities = new LiabilityEngine(input);
        // An empty scenario set lets the evaluator be built without simulating any paths, because
        // only the reference projection below is exercised.
        var empty = new ScenarioSet([], [], 0, 0);
        var evaluator = new PortfolioEvaluator(input, empty, liabilities);
        // The projected weights are discarded; the call only has to complete without throwing.
        _ = new PolicyProblem(evaluator, null, cancellation).Project(input.Reference);
        return input;
    }

    /// <summary>
    /// Each step depends on the previous one: liabilities must be projected onto a scenario set
    /// before an evaluator for that set is built, and policies are fixed before any validation
    /// paths are drawn.
    /// </summary>
    public static StudyResult Run(
        StudyInput input, IProgress<RunProgress>? progress = null, CancellationToken cancellation = default)
    {
        var clock = Stopwatch.StartNew();
        var timings = new List<RunTiming>();
        double phaseStart = 0;
        // Records the seconds since the previous phase boundary and moves the boundary, so timings
        // sum to the total elapsed time; phases ending at 2.0 s and 5.5 s record 2.0 and 3.5.
        void Phase(string name) { double t = clock.Elapsed.TotalSeconds; timings.Add(new(name, t - phaseStart)); phaseStart = t; }
        progress?.Report(new(5, "Preparing joint scenarios"));
        var generator = new ScenarioEngine(input, cancellation);
        var settings = input.Settings;
        // Path count and seed both come from settings, so the same input reproduces the same
        // training set; the true flag marks the training draw, and the validation draw below
        // passes false.
        var training = generator.Sample(settings.Integer("training_paths"), settings.Integer("training_seed"), true, cancellation);
        var liabilities = new LiabilityEngine(input);
        progress?.Report(new(20, "Projecting liabilities and cash requirements"));
        // Projection runs on the training set before the training evaluator is constructed from
        // it.
        liabilities.Project(training, cancellation);
        var trainingEvaluator = new PortfolioEvaluator(input, training, liabilities);
        var optimisation = new PolicyProblem(trainingEvaluator, progress, cancellation);
        var entropy = new EntropyPooling(input);
        // Entropy views are applied to the training set after the evaluator is built but before
        // Solve, so the optimisation runs on the adjusted set.
        entropy.Apply(training, true, cancellation);
        Phase("Training scenarios, liabilities and view processing");
        progress?.Report(new(30, RunOptions.Single(settings) ? $"Optimising selected method: {RunOptions.Selected(settings)}" : "Searching configured comparison methods"));
        // Solve runs the static optimisation; its progress reporting uses the progress sink passed
        // to this PolicyProblem.
        var policies = optimisation.Solve();
        Phase("Static optimisation and optional frontiers");
        // Lifecycle and adaptive policies are built from the static policies already found and
        // appended after them, so static policies keep the first indices.
        policies = policies.Concat(LifecycleTraining.Build(input, trainingEvaluator, policies, progress, cancellation)).ToArray();
        var adaptiveResult = AdaptiveTraining.Build(input, generator, trainingEvaluator, policies, progress, cancellation);
        policies = policies.Concat(adaptiveResult.Policies).ToArray();
        Phase("Selected lifecycle/adaptive policy training");
        progress?.Report(new(65, "Generating independent validation paths with frozen calibration"));
        // Validation paths use their own count and seed, so policy selection never sees them.
        var validation = generator.Sample(settings.Integer("validation_paths"), settings.Integer("validation_seed"), false, cancellation);
        // The same liability engine and entropy instance used for training are reapplied, this
        // time with the validation flag false.
        liabilities.Project(validation, cancellation);
        entropy.Apply(validation, false, cancellation);
        var evaluator = new PortfolioEvaluator(input, validation, liabilities);
        var validationProblem = new PolicyProblem(evaluator, null, cancellation);
        // Stress scenarios get liabilities projected but no entropy step, and they have their own
        // evaluator.
        var stress = generator.Stress(cancellation);
        liabilities.Project(stress, cancellation);
        var stressEvaluator = new PortfolioEvaluator(input, stress, liabilities);
        Phase("Independent validation and stress scenarios");

        var results = new List<PolicyResult>();
        for (int policyIndex = 0; policyIndex < policies.Length; policyIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Progress moves from 72 toward 92 with integer division; with 4 policies, indices 0
            // to 3 report 72, 77, 82 and 87.
            progress?.Report(new(72 + 20 * policyIndex / policies.Length,
                $"Validating {policies[policyIndex].Name}"));
            // Validation outcomes receive CVaR intervals from StatisticalInference; stress
            // outcomes below are used as evaluated.
            var validationEvaluation = StatisticalInference.WithCvarIntervals(
                evaluator.Evaluate(policies[policyIndex].Weights, true, policies[policyIndex].Controller, false, cancellation),
                settings, cancellation);
            var stressEvaluation = stressEvaluator.Evaluate(
                policies[policyIndex].Weights, true, policies[policyIndex].Controller, false, cancellation);
            // The reported validation violation is the larger of the linear-constraint breach and
            // the risk-budget breach on validation paths.
            double validationViolation = Math.Max(
                validationProblem.LinearViolation(policies[policyIndex].Weights),
                evaluator.RiskViolation(validationEvaluation));
            // Each result also carries a training-set evaluation of the same weights and
            // controller, made with different Evaluate flags from the validation call.
            results.Add(new PolicyResult(policies[policyIndex], validationEvaluation,
                validationProblem.Feasible(policies[policyIndex].Weights, validationEvaluation),
                validationViolation, stressEvaluation.Metrics, stressEvaluation.Bands,
                trainingEvaluator.Evaluate(policies[policyIndex].Weights, false, policies[policyIndex].Controller, true, cancellation)));
        }
        Phase("Portfolio validation, stress and tail metrics");

        // When the stability option is off, the empty array also suppresses the nearby-portfolio
        // warnings below.
        var stability = RunOptions.Stability(settings)
            ? PortfolioReview.Compare(policies, trainingEvaluator, evaluator, progress, cancellation) : [];
        Phase("Optional nearby-portfolio stability review");

        var assetDiagnostics = new List<AssetClassResult>();
        // The option check sits in the loop condition, so a disabled option gives zero iterations
        // and an empty diagnostics list.
        for (int i = 0; RunOptions.AssetDiagnostics(settings) && i < input.Assets.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(new(94, $"Assessing standalone asset class {input.Assets[i].Label}"));
            // A one-hot weight vector puts 100% in asset i with no controller, so each asset is
            // assessed standalone on both the training and validation sets.
            var weights = new double[input.Assets.Length];
            weights[i] = 1;
            assetDiagnostics.Add(new(input.Assets[i].Id,
                Compact(trainingEvaluator.Evaluate(weights, false, null, true, cancellation)),
                Compact(evaluator.Evaluate(weights, false, null, true, cancellation))));
        }
        Phase("Optional standalone asset diagnostics");

        // One calibration row per model, asset and checkpoint compares the target drift and its
        // offset with the realised mean log returns on both path sets.
        var calibration = new List<CalibrationRow>();
        for (int model = 0; model < input.Models.Length; model++)
            for (int asset = 0; asset < input.Assets.Length; asset++)
                foreach (var checkpoint in settings.List("checkpoints_months").Select(x => (int)x).Distinct().OrderBy(x => x))
                {
                    double trainingLog = 0, validationLog = 0, target = 0, offset = 0;
                    // Each checkpoint re-sums from month 0. Training and validation log returns
                    // are averaged across their own path counts month by month.
                    for (int month = 0; month < checkpoint; month++)
                    {
                        target += generator.Target(month, asset); offset += generator.Offsets[model, month, asset];
                        for (int path = 0; path < training.Models[model].Paths; path++)
                            trainingLog += training.Models[model].LogReturns[training.Models[model].R(path, month, asset)] / training.Models[model].Paths;
                        for (int path = 0; path < validation.Models[model].Paths; path++)
                            validationLog += validation.Models[model].LogReturns[validation.Models[model].R(path, month, asset)] / validation.Models[model].Paths;
                    }
                    // Sums are annualised by 12/checkpoint; for a 24-month checkpoint, a summed
                    // mean log return of 0.10 gives 0.10 × 12 / 24 = 0.05.
                    calibration.Add(new(input.Models[model].Name, input.Assets[asset].Id, checkpoint,
                        target * 12 / checkpoint, offset * 12 / checkpoint,
                        trainingLog * 12 / checkpoint, validationLog * 12 / checkpoint));
                }

        // Warnings collected while reading the input come first, and fixed disclosures and
        // threshold-based notices follow in a set order.
        var warnings = new List<string>(input.Warnings);
        warnings.Add("Indexed liabilities are valued with the expected simulated inflation of each economic model. This is a best-estimate proxy, not a traded inflation-curve valuation.");
        warnings.Add("Funding intervals quantify Monte Carlo sampling uncertainty under the specified models; they do not measure forecast accuracy.");
        warnings.Add("CVaR percentile bootstrap intervals resample complete validation paths and measure simulation sampling error only. Point estimates determine budget PASS/FAIL; intervals are additional evidence, not a changed mandate.");
        if (stability.Length > 0)
            warnings.Add("Nearby portfolios are exploratory comparisons selected on training objective and constraints. Observed allocation ranges are not confidence bounds or global extrema; validation-filtered ranges reuse the review sample and are not a fresh out-of-sample test.");
        warnings.Add("Deterministic stresses have no assigned probabilities and are diagnostic, not hard optimisation constraints.");
        warnings.Add("Optional capabilities have bounded implementations: feedback search uses a finite rule class, MPC uses short fresh conditional rollouts, KL DRO protects expected reward while CVaR budgets retain their stated scenario distribution, and RL/VAE are experimental.");
        if (MethodOptions.EntropyEnabled(settings)) warnings.Add("Scenario probabilities are entropy-adjusted. Funding intervals use approximate Kish-effective-size Wilson intervals; CVaR bootstrap resamples original path IDs and re-normalizes frozen importance weights. These are sampling diagnostics, not calibrated economic confidence intervals.");
        if (MethodOptions.Enabled(settings).Contains("mpc") && MethodOptions.EntropyEnabled(settings)) warnings.Add("MPC forecasts use the physical conditional generator with frozen drift. Global entropy weights affect evaluation and the static action pool but are not a conditional entropy-posterior model.");
        if (results.Any(p => p.Validation.Metrics.Any(m => m.UtilityFloorProbability > 0.01)))
            warnings.Add("More than 1% probability reaches the CRRA utility floor in at least one portfolio/model. Review residual-wealth utility versus liability runoff; goals or surplus may be more appropriate.");
        // Flags government or credit assets whose training drift adjustment exceeds 0.03 per year
        // in absolute terms; the asset lookup always matches, because row ids come from
        // input.Assets.
        if (calibration.Any(row => Math.Abs(row.TrainingAdjustmentAnnual) > 0.03 && input.Assets.First(a => a.Id == row.AssetId).Kind is "government" or "credit"))
            warnings.Add("Some annual bond drift adjustments exceed 3 percentage points. Review forward views against carry and the rate scenarios.");
        // The threshold is 0.1% of state updates on either the training or the validation set.
        if (training.ClipFraction > .001 || validation.ClipFraction > .001)
            warnings.Add($"Economic state bounds clipped {training.ClipFraction:P2} of training and {validation.ClipFraction:P2} of validation state updates.");
        // Fires when no requested candidate is both training-feasible and validation-feasible,
        // including the case of no results at all.
        if (!results.Any(r => RunOptions.RequestedCandidate(settings, r.Policy) && r.Policy.TrainingFeasible && r.ValidationFeasible))
            warnings.Add("No requested optimisation candidate passed both training and validation budgets. Review the constraints and diagnostics.");
        // Only robust policies with at least one search run count, and all of their runs must have
        // missed the step criterion.
        if (policies.Any(p => p.RiskAversion is not null && p.Searches is { Length: > 0 } && p.Searches.All(r => !r.StepReached)))
            warnings.Add("At least one robust search reached the iteration limit at every start. Inspect SearchRuns and SearchTrace, then increase the search passes or starts.");
        // Tail mass is effective paths times (1 − CVaR confidence); 2000 effective paths at 0.99
        // confidence gives 20, below 30, so the warning fires.
        if (MethodOptions.EntropyEnabled(settings) && results.Any(p => p.Validation.Metrics.Any(m => m.EffectivePaths * (1 - settings.Number("cvar_confidence")) < 30)))
            warnings.Add("Entropy-adjusted effective tail mass is below 30 in at least one validation model. Inspect ESS and scenario support; additional nominal paths alone may not resolve concentrated views.");
        if (NeuralVae.Departure(generator.GeneratorDiagnostics) is { } vaeStatus) warnings.Add(vaeStatus);
        // Each stability study with fewer than 3 training-accepted candidates gets its own
        // warning.
        foreach (var study in stability)
            if (study.TrainingAccepted < 3)
                warnings.Add($"{study.Policy}: only {study.TrainingAccepted} training-feasible near-optimal portfolios were sampled; allocation ranges give little evidence about stability.");
        // A near-optimal comparison that beats the display candidate's training objective by more
        // than 1e-4 is only reported; the displayed candidate is left unchanged.
        foreach (var stabilityStudy in stability)
            if (stabilityStudy.Candidates.Any(x => x.NearOptimal && x.ObjectiveDelta < -1e-4))
                warnings.Add($"{stabilityStudy.Policy}: a sampled comparison improves the training objective by more than 0.0001. Review the search limits; the display candidate was not automatically replaced.");
        // The comparison with true treats a policy without risk profiles as having no inadequate
        // tails.
        if (results.Any(r => r.Validation.RiskProfiles?.Any(p => p.LossTails.Any(t => !t.Adequate)) == true))
            warnings.Add("At least one requested VaR/CVaR tail lacks the configured minimum sampling support. TailRisk discloses nominal counts, global and tail ESS, support and worst observed losses. A 1-in-200 horizon estimate is not a calibrated 200-year capital loss; more paths cannot correct missing economic tail structure.");
        // Copies an evaluation with its bulky per-path, goal, decision, lifecycle and
        // mean-allocation detail set to null, keeping the asset diagnostics small.
        static Evaluation Compact(Evaluation m) => m with
        {
            Outcomes = null, Goals = null, Decisions = null, LifecycleMetrics = null,
            MeanAllocations = null
        };
        // The frontier note is added unless frontier_enabled is set to something other than its
        // default of 1.
        if (settings.Integer("frontier_enabled", 1) == 1)
            warnings.Add("Frontiers are estimated from target-return local searches and training-feasible candidate envelopes. Validation evaluates the frozen allocations and never selects the training frontier.");
        if (InstitutionalOptions.Leverage(settings))
            warnings.Add("Financing costs, margin deleveraging and surviving lender recourse are included. Leverage is cash borrowing against long funded securities; derivatives, security shorts and instrument-level collateral are not modelled.");
        if (assetDiagnostics.Count != 0)
            warnings.Add("Asset-class frontier diamonds are 100% standalone funded allocations on the same model/horizon/ledger, outside mandate bounds. They are diagnostics, not feasible recommended portfolios; placement inside the frontier envelope is not guaranteed.");
        warnings.Add("Fan-chart lines are scenario percentiles 1/5/20/50/80/95/99, not confidence intervals for an estimated mean. Funding percentiles condition on outstanding claims; availability mass is reported.");
        if (RunOptions.LifecycleSearch(input)) warnings.Add("Lifecycle targets are precommitted, piecewise constant allocations found by alternating local searches. Stage returns and tail budgets use cumulative outcomes since as-of at each stage end; dated funding targets apply to every assessed policy. Stagewise KL reward bounds use separate conservative ambiguity evaluations; parameter uncertainty uses mean-target exposure approximations.");
        Phase("Calibration and reporting preparation");
        progress?.Report(new(96, "Preparing the single results workbook"));
        // Generator, entropy and adaptive diagnostics are concatenated in that order into a single
        // list.
        return new StudyResult(input, liabilities, results.ToArray(), calibration.ToArray(), warnings,
            DateTime.UtcNow, clock.Elapsed.TotalSeconds, training.ClipFraction, validation.ClipFraction,
            stability, generator.Forecast.Rows,
            [.. generator.GeneratorDiagnostics, .. entropy.Diagnostics, .. adaptiveResult.Diagnostics],
            [.. assetDiagnostics], [.. timings]);
    }

    /// <summary>
    /// Reads the assembly's informational version and keeps only the text before the first '+'; it
    /// is empty when the attribute is absent.
    /// </summary>
    private static string AppVersion => (typeof(StudyService).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "")
        .Split('+')[0];

    /// <summary>
    /// Sheet order is Summary, selected-allocation sheets, per-policy tables, the extra reporting
    /// sheets, Calibration, Audit, Warnings, then echoed input sheets.
    /// </summary>
    public static SheetData[] OutputSheets(StudyResult result)
    {
        var input = result.Input;
        var settings = input.Settings;
        // Summary figures describe the display policy, using the first model's validation metrics.
        var defaultPolicy = result.Policies[result.DefaultPolicy];
        var defaultMetric = defaultPolicy.Validation.Metrics[0];
        var sheets = new List<SheetData>();
        // The funding-ratio formula points to B7/B8, the Initial assets and Initial liability PV
        // rows counted from the header in row 1, so inserting or reordering rows above breaks it;
        // a present value of zero or below shows n.a.
        sheets.Add(new("Summary", new List<object[]>
        {
            new object[] { "metric", "value" }, new object[] { "Study", settings.Text("title") },
            new object[] { "Data", settings.Text("data_label") },
            new object[] { "Base currency", settings.Currency }, new object[] { "As of", input.Dates[^1] },
            new object[] { "Allocation horizon (months)", settings.Horizon }, new object[] { "Initial assets", settings.Initial },
            new object[] { "Initial liability PV", result.Liabilities.InitialPv },
            new object[] { "Initial funding ratio", result.Liabilities.InitialPv > 0 ? new FormulaCell("B7/B8", settings.Initial / result.Liabilities.InitialPv) : "n.a." },
            new object[] { "Display policy", defaultPolicy.Policy.Name },
            new object[] { "Search status", defaultPolicy.Policy.Status },
            new object[] { "Training constraints", defaultPolicy.Policy.TrainingFeasible ? "PASS" : "FAIL" },
            new object[] { "Independent validation constraints", defaultPolicy.ValidationFeasible ? "PASS" : "FAIL" },
            new object[] { "Display model", defaultMetric.Model }, new object[] { "Expected terminal real surplus", defaultMetric.MeanRealSurplus },
            new object[] { "Peak deficit CVaR / initial PV or capital", defaultMetric.PeakDeficitCvar }, new object[] { "Funding success probability", defaultMetric.FundingProbability },
            new object[] { "Training paths per model", settings.Integer("training_paths") }, new object[] { "Validation paths per model", settings.Integer("validation_paths") },
            new object[] { "Peak deficit CVaR CI95 lower", defaultMetric.CvarLower }, new object[] { "Peak deficit CVaR CI95 upper", defaultMetric.CvarUpper },
            new object[] { "Approximate effective training tail mass", (defaultPolicy.Training?.Metrics[0].EffectivePaths ?? settings.Integer("training_paths")) * (1 - settings.Number("cvar_confidence")) },
            new object[] { "Approximate effective validation tail mass", defaultMetric.EffectivePaths * (1 - settings.Number("cvar_confidence")) },
            new object[] { "Allocation weight basis", defaultPolicy.Policy.Controller == null ? "Static target" : "Base action only; inspect DecisionWeights for adaptive targets" },
            new object[] { "Results", "Static results of the C# run. Change the input workbook and rerun the app to recalculate." },
            new object[] { "Policy selection", "The display policy is for comparison; review all allocations and model-specific results." },
            new object[] { "Liability basis", settings.Text("valuation_basis") },
            new object[] { "Valuation capability", settings.Mode }, new object[] { "Completed (UTC)", result.CompletedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
        }));
        sheets.AddRange(AllocationPresentation.SelectedSheets(result));

        // Each list starts with its header row and is filled inside the single pass over policies
        // below.
        var allocation = new List<object[]> { new object[] { "policy", "status", "training_constraints", "validation_constraints", "risk_aversion", "asset_id", "asset_label", "weight", "reference_weight", "min_weight", "max_weight" } };
        var metrics = new List<object[]> { new object[] { "policy", "model", "mean_real_surplus", "p05_real_surplus", "median_real_assets", "funding_success_probability", "funding_probability_ci95_lower", "funding_probability_ci95_upper", "median_funding_ratio", "peak_deficit_cvar", "payment_failure_probability", "mean_terminal_arrears", "mean_missed_payments", "buffer_breach_probability", "expected_peak_buffer_gap_normalized", "mean_turnover", "mean_costs", "peak_deficit_cvar_ci95_lower", "peak_deficit_cvar_ci95_upper" } };
        var bands = new List<object[]> { new object[] { "policy", "model", "month", "nominal_assets_p05", "nominal_assets_median", "nominal_assets_p95", "nominal_liability_median", "funding_ratio_p05", "funding_ratio_median", "funding_ratio_p95", "real_surplus_p05", "real_surplus_median", "real_surplus_p95" } };
        var krdGaps = new List<object[]> { new object[] { "policy", "tenor_years", "asset_krd_on_liability_scale", "liability_krd", "gap_years" } };
        var stressRows = new List<object[]> { new object[] { "policy", "stress", "minimum_funding_ratio", "terminal_real_surplus", "peak_deficit_normalized", "missed_payments", "terminal_arrears", "cash_buffer_breach" } };
        var diagnostics = new List<object[]> { new object[] { "policy", "search_status", "training_objective", "search_evaluations", "training_violation", "training_constraints", "validation_violation", "validation_constraints" } };
        // Per policy, the loop adds one allocation row per asset, one metrics row per validation
        // model, all funding bands, five KRD rows, one row per stress metric and one diagnostics
        // row.
        foreach (var policy in result.Policies)
        {
            for (int i = 0; i < input.Assets.Length; i++)
            {
                var asset = input.Assets[i];
                allocation.Add(new object[] { policy.Policy.Name, policy.Policy.Status, policy.Policy.TrainingFeasible ? "PASS" : "FAIL", policy.ValidationFeasible ? "PASS" : "FAIL", policy.Policy.RiskAversion, asset.Id, asset.Label, policy.Policy.Weights[i], asset.Reference, asset.Minimum, asset.Maximum });
            }

            foreach (var metric in policy.Validation.Metrics)
                metrics.Add(new object[] { policy.Policy.Name, metric.Model, metric.MeanRealSurplus, metric.P05RealSurplus, metric.MedianRealAssets, metric.FundingProbability, metric.FundingLower, metric.FundingUpper, metric.MedianFunding, metric.PeakDeficitCvar, metric.PaymentFailureProbability, metric.MeanArrears, metric.MeanMissedPayments, metric.BufferBreachProbability, metric.ExpectedPeakBufferGap, metric.MeanTurnover, metric.MeanCosts, metric.CvarLower, metric.CvarUpper });

            foreach (var band in policy.Validation.Bands)
                bands.Add(new object[] { policy.Policy.Name, band.Model, band.Month, band.Asset05, band.Asset50, band.Asset95, band.Liability50, band.Funding05, band.Funding50, band.Funding95, band.Surplus05, band.Surplus50, band.Surplus95 });

            for (int k = 0; k < 5; k++)
            {
                // Weighted asset KRDs are rescaled by initial assets over the liability
                // normalizer; a weighted KRD of 4.0 with initial 100 and normalizer 200 gives 2.0,
                // and a liability KRD of 2.5 makes the gap −0.5.
                var assetPv = input.Assets.Select((asset, i) => asset.Krd[k] * policy.Policy.Weights[i]).Sum() * settings.Initial / result.Liabilities.Normalizer;
                krdGaps.Add(new object[] { policy.Policy.Name, Maths.Tenors[k], assetPv, result.Liabilities.Krd[k], assetPv - result.Liabilities.Krd[k] });
            }

            foreach (var stress in policy.Stress)
            {
                // The minimum funding ratio is the lowest median funding across that stress
                // model's bands; bands without a median are skipped, and the cell is null when
                // none remain.
                double[] fundings = [.. policy.StressBands.Where(b => b.Model == stress.Model && b.Funding50 != null).Select(b => b.Funding50!.Value)];
                stressRows.Add(new object[] { policy.Policy.Name, stress.Model, fundings.Length == 0 ? null! : fundings.Min(), stress.MeanRealSurplus, stress.PeakDeficitCvar, stress.MeanMissedPayments, stress.MeanArrears, stress.BufferBreachProbability });
            }

            diagnostics.Add(new object[] { policy.Policy.Name, policy.Policy.Status, policy.Policy.TrainingObjective, policy.Policy.Evaluations, policy.Policy.TrainingViolation, policy.Policy.TrainingFeasible ? "PASS" : "FAIL", policy.ValidationViolation, policy.ValidationFeasible ? "PASS" : "FAIL" });
        }

        sheets.AddRange(new[] { new SheetData("Allocations", allocation), new SheetData("Metrics", metrics), new SheetData("FundingPaths", bands), new SheetData("KRDGaps", krdGaps),
            new SheetData("Stress", stressRows), new SheetData("Diagnostics", diagnostics) });
        // These reporting classes each add their own sheets from the finished result, in the order
        // listed.
        sheets.AddRange(PortfolioReview.Sheets(result)); sheets.AddRange(MethodReporting.Sheets(result)); sheets.AddRange(InstitutionalReporting.Sheets(result)); sheets.AddRange(LifecycleReporting.Sheets(result)); sheets.AddRange(GroupingReporting.Sheets(result));
        // Calibration rows are written in the order Run built them, with a fixed note that these
        // drifts are unweighted by the entropy step.
        sheets.Add(new("Calibration", new object[][] { new object[] { "model", "asset_id", "month", "target_annual_log_return",
            "training_adjustment_annual", "training_annual_log_return", "validation_annual_log_return", "probability_basis" } }
            .Concat(result.Calibration.Select(r => new object[] { r.Model, r.AssetId, r.Month, r.TargetAnnualLog,
                r.TrainingAdjustmentAnnual, r.TrainingAnnualLog, r.ValidationAnnualLog,
                "Unweighted physical drift calibration; entropy-weighted moments are in MethodDiagnostics" })).ToList()));
        // The audit sheet records the seeds, input hash, runtime, operating system and configured
        // option values, with fallback defaults matching those shown, so a run can be identified
        // and reproduced.
        sheets.Add(new("Audit", new object[][]
        {
            new object[] { "key", "value" }, new object[] { "SCR Calculator version", AppVersion },
            new object[] { "Input SHA-256", input.Hash }, new object[] { "Training seed", settings.Integer("training_seed") },
            new object[] { "Validation seed", settings.Integer("validation_seed") }, new object[] { "PRNG", "SplitMix64 / Box-Muller" },
            new object[] { "Runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription },
            new object[] { "Operating system", System.Runtime.InteropServices.RuntimeInformation.OSDescription }, new object[] { "Elapsed seconds", result.ElapsedSeconds },
            new object[] { "Training clipped fraction", result.TrainingClipFraction }, new object[] { "Validation clipped fraction", result.ValidationClipFraction },
            new object[] { "Solver", "Multistart projected compass search with sufficient decrease; HiGHS for the methods with an exact formulation; feasibility checked separately" },
            new object[] { "Benchmarks", "One-year buy-and-hold proxies and historical covariance benchmarks solved exactly with HiGHS under the mandate's linear rules, then validated through the complete ledger" }, new object[] { "Arrears", "Claims retained until repaid; no additional arrears interest" },
            new object[] { "Tail loss", "Largest positive shortfall at configured checkpoints divided by initial liability PV (or initial capital)" },
            new object[] { "Cash buffer", "Conditional projected claims over the next buffer months; no future realized information" },
            new object[] { "Input snapshot", "Input_ tabs reproduce source values; EffectiveSettings also records optional defaults. Input formulas are rejected" },
            new object[] { "KRD convention", "Percentage price sensitivity per unit zero-curve shift; five tenors; funded assets only" }, new object[] { "Input snapshot origin", "Imported workbook or in-app edited draft. Input SHA-256 identifies the exact bytes validated and run; they may differ from the current disk file." },
            new object[] { "Constraint projection", "Feasible-start active-set Euclidean projection; bounded Dykstra fallback; original-row residuals checked" },
            new object[] { "Lifecycle dated checkpoints", LifecycleOptions.Active(input) ? string.Join(",", LifecycleOptions.EndMonths(input)) : "Inactive" },
            new object[] { "CVaR bootstrap resamples", settings.Integer("cvar_bootstrap_resamples", 200) },
            new object[] { "Bootstrap convention", "95% percentile interval; complete independent validation paths; fractional empirical tail; paired deterministic draws across policies per model" },
            new object[] { "Nearby portfolios requested", settings.Integer("stability_candidates", 24) }, new object[] { "Nearby objective tolerance", settings.Number("stability_objective_tolerance", 0.01) }, new object[] { "Nearby random radius", settings.Number("stability_weight_radius", 0.04) },
            new object[] { "Nearby candidate seed convention", "training_seed + 0x57AB1E + risk-grid index; training-frozen projected blends and perturbations; anchor is additional" },
            new object[] { "Search trace", "Every start and endpoint retained; trace thinned to roughly 50 passes per run, including initial and final; stride disclosed" },
        }.ToList()));
        // One row per warning, in the order Run added them.
        sheets.Add(new("Warnings", new object[][] { new object[] { "message" } }.Concat(result.Warnings.Select(w => new object[] { w })).ToList()));
        // Every source input sheet except Guide is echoed under an Input_ prefix with its original
        // rows.
        foreach (var sheet in input.SourceSheets.Values)
            if (sheet.Name != "Guide")
                sheets.Add(new("Input_" + sheet.Name, sheet.Rows));
        return [.. sheets];
    }

    public static void Save(StudyResult result, string outputPath, string inputPath, string? stamp = null)
    {
        // Full paths are compared without regard to case, so relative forms such as in.xlsx and
        // ./in.xlsx still count as the same file.
        if (Path.GetFullPath(outputPath).Equals(Path.GetFullPath(inputPath), StringComparison.OrdinalIgnoreCase))
            throw new InputException("The results workbook must be a different file from the input workbook.");
        // The sheets are built only after the path check passes and are then handed to the atomic
        // workbook writer.
        ExcelWorkbook.WriteAtomic(outputPath, OutputSheets(result), stamp);
    }
}
