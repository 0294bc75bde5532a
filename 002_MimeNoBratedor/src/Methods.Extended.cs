/*
 * Reweights each scenario model's path probabilities so that expected view statistics fall inside
 * confidence-blended bounds, staying as close as possible to the prior in relative entropy. Apply
 * builds the view list and computes one feature per view and path through Features. On training it
 * fits per-view multipliers with Fit, then tilts probabilities with Weights and writes them back
 * to each model. The multipliers, centers and scales are kept in frozen, so a training call must
 * come before any validation call. Validation reuses them unchanged and only reports how well the
 * views hold.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// Entropy pooling: tilts scenario probabilities with the smallest relative
/// entropy so that the active views hold. Multipliers are fitted on training
/// scenarios and reused unchanged on validation scenarios.
/// </summary>
public sealed class EntropyPooling
{
    /// <summary>
    /// Supplies settings, views and assets; read on every call and never replaced after
    /// construction.
    /// </summary>
    private StudyInput study;
    /// <summary>
    /// One fit per model index, written only by a training call; validation indexes it by model
    /// position, so scenario sets must list models in the same order and the same views.
    /// </summary>
    private EntropyFit[] frozen;

    public EntropyPooling(StudyInput input)
    {
        study = input;
        Diagnostics = [];
    }

    /// <summary>
    /// Accumulates across calls and is never cleared, so training and validation rows end up side
    /// by side.
    /// </summary>
    public List<MethodDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Overwrites model.Probabilities in place for each model that passes the support and ESS
    /// checks; when entropy pooling is disabled or no view is active, the set is left untouched.
    /// </summary>
    public void Apply(
        ScenarioSet scenarios,
        bool training,
        CancellationToken cancellation = default)
    {
        if (!MethodOptions.EntropyEnabled(study.Settings)) { return; }
        // Views with zero or negative confidence are dropped here, so they never reach fitting or
        // diagnostics.
        var views = study.ScenarioViews.Where(
            v => v.Confidence > 0).ToList();
        // In entropy_pooling forecast mode, each active return view becomes an equality
        // constraint: lower and upper are both the confidence-shrunk return, and its confidence of
        // 1 stops Fit from shrinking it again.
        if (study.Settings.Text("forecast_mode", "prior_blend")
            == "entropy_pooling")
        {
            foreach (View v in study.Views.Where(
                v => v.Confidence > 0))
            {
                // Blends the asset prior with the view by confidence; with prior 0.04, view 0.10
                // and confidence 0.5 this gives 0.07.
                double shrunk = (1 - v.Confidence) * study.Assets.First(
                    a => a.Id == v.AssetId).Prior
                    + v.Confidence * v.AnnualLogReturn;
                views.Add(new(
                    "Return view: " + v.AssetId + " / " + v.Month,
                    "annual_log_return", v.AssetId, "", -1, v.Month, 0,
                    shrunk, shrunk, 1));
            }
        }

        // Features only sum returns over simulated months, so a view beyond the horizon has no
        // path data to measure.
        if (views.Any(v => v.Month > study.Settings.Horizon))
        {
            throw new InputException(
                "Entropy views must lie within the allocation horizon; "
                + "drift processing can extrapolate longer views, "
                + "probability pooling cannot.");
        }

        // Returns before frozen is touched, so a later validation call with views present still
        // needs a training fit.
        if (views.Count == 0)
        {
            Diagnostics.Add(new(
                "Views",
                "entropy_pooling",
                "All",
                "No active views",
                0,
                "Uniform probabilities retained"));
            return;
        }
        // Starting a training pass discards any earlier fits.
        if (training)
        {
            frozen = new EntropyFit[scenarios.Models.Length];
        }
        else if (frozen == null)
        {
            throw new InvalidOperationException(
                "Fit entropy multipliers on training scenarios first.");
        }

        for (int model_index = 0;
            model_index < scenarios.Models.Length;
            model_index++)
        {
            cancellation.ThrowIfCancellationRequested();
            ModelPaths model = scenarios.Models[model_index];
            // Rows follow the order of views and columns follow paths; Fit and the normalization
            // below rely on that layout.
            double[,] features = Features(model, [.. views]);
            if (training)
            {
                frozen[model_index] = Fit(
                    features,
                    model.Probabilities,
                    [.. views],
                    study.Settings,
                    cancellation);
            }

            // On validation this fit comes from training, including its centers and scales.
            EntropyFit fit = frozen[model_index];
            // Multipliers act on features standardized by the training centers and scales, so
            // validation features must be rescaled with those same values, not with their own
            // prior moments.
            double[,] normalized = new double[
                views.Count,
                model.Paths];
            for (int view_index = 0;
                view_index < views.Count;
                view_index++)
            {
                for (int path = 0; path < model.Paths; path++)
                {
                    normalized[view_index, path] = (
                        features[view_index, path]
                        - fit.Centers[view_index])
                        / fit.Scales[view_index];
                }
            }

            double[] weights = Weights(
                normalized,
                model.Probabilities,
                fit.Multipliers);
            // A zero prior probability or an exponent underflow yields a zero weight, and Math.Log
            // in the KL sum below would then be undefined.
            if (weights.Any(value => value <= 0))
            {
                throw new InputException(
                    "Entropy tilting lost numerical support. Loosen the "
                    + "views or increase scenario coverage.");
            }

            // Kish effective sample size of the tilted weights.
            double ess = ProbabilityMath.EffectiveSize(weights);
            // KL divergence of the tilted weights from the prior, summed as w·log(w/p).
            double divergence = 0;
            for (int path = 0; path < model.Paths; path++)
            {
                divergence += weights[path] * Math.Log(
                    weights[path] / model.Probabilities[path]);
            }

            // With the default ratio of 0.05, a model with 1,000 paths needs an ESS of at least
            // 50.
            if (ess / model.Paths <
                study.Settings.Number("entropy_min_ess_ratio", 0.05))
            {
                throw new InputException(
                    $"Entropy pooling retained only {ess:F1} effective "
                    + $"paths in {scenarios.Names[model_index]}; the "
                    + "configured minimum ESS ratio was not met. Loosen "
                    + "views or increase coverage.");
            }
            // Written only after every check has passed for this model.
            model.Probabilities = weights;
            string phase_label = training
                ? "Training"
                : "Validation / frozen multipliers";
            Diagnostics.Add(new(
                "Views",
                "entropy_pooling",
                scenarios.Names[model_index],
                phase_label + " effective paths",
                ess,
                "Kish ESS; not the number of observed market histories"));
            Diagnostics.Add(new(
                "Views",
                "entropy_pooling",
                scenarios.Names[model_index],
                phase_label + " KL divergence",
                divergence,
                $"{fit.Iterations} fitting sweeps; no validation refit"));

            // For each view, reports the expectation reached under the new weights, which on
            // validation can fall outside the training bounds.
            for (int view_index = 0;
                view_index < views.Count;
                view_index++)
            {
                double achieved = 0;
                for (int path = 0; path < model.Paths; path++)
                {
                    achieved += weights[path]
                        * features[view_index, path];
                }

                Diagnostics.Add(new(
                    "Views",
                    "entropy_pooling",
                    scenarios.Names[model_index],
                    phase_label + ": " + views[view_index].Id,
                    achieved,
                    $"Effective bounds [{fit.Lower[view_index]}, "
                    + $"{fit.Upper[view_index]}]; multiplier "
                    + $"{fit.Multipliers[view_index]:G6}; validation "
                    + "residuals are reported, not re-calibrated"));
            }
        }
    }

    /// <summary>
    /// Fits one Lagrange multiplier per view by cyclic coordinate updates, working on
    /// prior-standardized features so that a multiplier means the same thing regardless of the
    /// feature's units. Returns once every bound holds and every nonzero multiplier sits on its
    /// active bound, all within tolerance.
    /// </summary>
    public static EntropyFit Fit(
        double[,] features,
        double[] prior,
        ScenarioView[] views,
        Settings controls,
        CancellationToken cancellation = default)
    {
        var view_count = views.Length;
        var path_count = prior.Length;
        double[] center = new double[view_count];
        double[] scale = new double[view_count];
        double[] lower = new double[view_count];
        double[] upper = new double[view_count];
        double[,] normalized = new double[view_count, path_count];
        double[] lambda = new double[view_count];
        for (int view_index = 0;
            view_index < view_count;
            view_index++)
        {
            for (int path = 0; path < path_count; path++)
            {
                // The center is the prior expectation of the feature, and the scale is its prior
                // standard deviation.
                center[view_index] += prior[path]
                    * features[view_index, path];
            }

            double variance = 0;
            for (int path = 0; path < path_count; path++)
            {
                variance += prior[path] * Math.Pow(
                    features[view_index, path]
                    - center[view_index], 2);
            }

            // The floor keeps a feature that is constant under the prior from causing division by
            // zero.
            scale[view_index] = Math.Max(
                Math.Sqrt(variance),
                1e-8);
            // Bounds are pulled toward the prior mean by confidence: with center 0.04, raw lower
            // 0.06 and confidence 0.5, the effective lower bound is 0.05; a missing bound becomes
            // infinite.
            lower[view_index] = views[view_index].Lower
                is double raw_lower
                ? (1 - views[view_index].Confidence)
                    * center[view_index]
                    + views[view_index].Confidence * raw_lower
                : double.NegativeInfinity;
            upper[view_index] = views[view_index].Upper
                is double raw_upper
                ? (1 - views[view_index].Confidence)
                    * center[view_index]
                    + views[view_index].Confidence * raw_upper
                : double.PositiveInfinity;
            double observed_lower = double.PositiveInfinity;
            double observed_upper = double.NegativeInfinity;
            for (int path = 0; path < path_count; path++)
            {
                normalized[view_index, path] = (
                    features[view_index, path] - center[view_index])
                    / scale[view_index];
                observed_lower = Math.Min(
                    observed_lower,
                    features[view_index, path]);
                observed_upper = Math.Max(
                    observed_upper,
                    features[view_index, path]);
            }
            // Reweighting can only move the mean between the smallest and largest feature values,
            // so a bound beyond that range can never be met.
            if (lower[view_index] > observed_upper + 1e-10
                || upper[view_index] < observed_lower - 1e-10)
            {
                throw new InputException(
                    "Entropy view outside scenario support: "
                    + views[view_index].Id);
            }
        }

        // Tolerance is measured in prior standard deviations of each feature.
        double tolerance = controls.Number("entropy_tolerance", 1e-6);
        int max_iterations = controls.Integer(
            "entropy_max_iterations",
            200);
        for (int iteration = 0;
            iteration < max_iterations;
            iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int view_index = 0;
                view_index < view_count;
                view_index++)
            {
                // Clearing this view's multiplier first means base_probability carries only the
                // other views' tilts, and this view is then solved from scratch.
                lambda[view_index] = 0;
                double[] base_probability = Weights(
                    normalized,
                    prior,
                    lambda);
                // Expected feature, in original units, after adding value times this view's
                // standardized feature to the base logits; it rises as value rises, which is what
                // makes the bracketing and bisection below valid.
                double MeanAt(double value)
                {
                    double[] logits = new double[path_count];
                    double logMax = double.NegativeInfinity;
                    for (int path = 0; path < path_count; path++)
                    {
                        logits[path] = Math.Log(
                            base_probability[path])
                            + value * normalized[view_index, path];
                        logMax = Math.Max(logMax, logits[path]);
                    }

                    double total = 0;
                    double weighted = 0;
                    for (int path = 0; path < path_count; path++)
                    {
                        double w = Math.Exp(logits[path] - logMax);
                        total += w;
                        weighted += w * normalized[view_index, path];
                    }
                    return center[view_index]
                        + scale[view_index] * weighted / total;
                }

                // If the untilted mean is already within bounds, the multiplier stays zero and the
                // view is inactive; the negated comparisons also treat a NaN mean as a violation.
                double at_zero = MeanAt(0);
                if (!(at_zero >= lower[view_index])
                    || !(at_zero <= upper[view_index]))
                {
                    // The target is whichever bound is violated, so the solved view ends up
                    // exactly on that bound.
                    double target = at_zero < lower[view_index]
                        ? lower[view_index]
                        : upper[view_index];
                    // The bracket starts on the side of zero that moves the mean toward the
                    // target, and its outer end doubles up to 30 times, giving at most 2^30 in
                    // magnitude.
                    double low = at_zero < target ? 0 : -1;
                    double high = at_zero < target ? 1 : 0;
                    int expand;
                    for (expand = 0;
                        expand < 30 && MeanAt(low) > target;
                        expand++)
                    {
                        low *= 2;
                    }

                    for (expand = 0;
                        expand < 30 && MeanAt(high) < target;
                        expand++)
                    {
                        high *= 2;
                    }

                    // Seventy halvings shrink the bracket far below double precision for any
                    // bracket produced above.
                    for (int bisection = 0;
                        bisection < 70;
                        bisection++)
                    {
                        double middle = (low + high) / 2;
                        if (MeanAt(middle) < target)
                        {
                            low = middle;
                        }
                        else
                        {
                            high = middle;
                        }
                    }
                    // A positive result means the lower bound binds, and a negative result means
                    // the upper bound binds.
                    lambda[view_index] = (low + high) / 2;
                }
            }

            // Checks all views together, because updating later views can undo earlier ones.
            double[] weights = Weights(
                normalized,
                prior,
                lambda);
            double worst = 0;
            for (int view_index = 0;
                view_index < view_count;
                view_index++)
            {
                double achieved = 0;
                for (int path = 0; path < path_count; path++)
                {
                    achieved += weights[path]
                        * features[view_index, path];
                }

                // Bound violation in standardized units; a negative value means the bound is
                // satisfied.
                worst = Math.Max(
                    worst,
                    Math.Max(
                        lower[view_index] - achieved,
                        achieved - upper[view_index]) / scale[view_index]);
                // Complementary slackness: a positive multiplier is only valid while its lower
                // bound is tight, and the next check does the same for a negative multiplier and
                // the upper bound.
                if (lambda[view_index] > 1e-10)
                {
                    worst = Math.Max(
                        worst,
                        Math.Abs(
                            achieved - lower[view_index])
                            / scale[view_index]);
                }

                if (lambda[view_index] < -1e-10)
                {
                    worst = Math.Max(
                        worst,
                        Math.Abs(
                            achieved - upper[view_index])
                            / scale[view_index]);
                }
            }

            // The returned fit keeps the lambda array itself, and the iteration count is reported
            // as 1-based.
            if (worst <= tolerance)
            {
                return new(
                    views,
                    center,
                    scale,
                    lower,
                    upper,
                    lambda,
                    iteration + 1);
            }
        }

        // Reached when max_iterations sweeps pass without convergence; views are not relaxed.
        throw new InputException(
            "Entropy pooling did not satisfy all views within its "
            + "iteration limit. Conflicting/unsupported views were not "
            + "relaxed.");
    }

    /// <summary>
    /// Exponential tilt of the prior: each weight is proportional to prior·exp(Σ λ·feature),
    /// normalized to sum to 1.
    /// </summary>
    public static double[] Weights(
        double[,] features,
        double[] prior,
        double[] lambda)
    {
        double[] logits = new double[prior.Length];
        double max = double.NegativeInfinity;
        for (int path = 0; path < prior.Length; path++)
        {
            // A zero prior gives a logit of negative infinity and so a weight of exactly zero.
            logits[path] = Math.Log(prior[path]);
            for (int view_index = 0;
                view_index < lambda.Length;
                view_index++)
            {
                logits[path] += lambda[view_index]
                    * features[view_index, path];
            }

            // Subtracting the largest logit before exponentiating keeps the largest term at exp(0)
            // = 1 and avoids overflow.
            max = Math.Max(max, logits[path]);
        }
        return ProbabilityMath.Normalize(
            logits.Select(value => Math.Exp(value - max)).ToArray());
    }

    /// <summary>
    /// Computes each view's statistic per path: factor views read the simulated state, and asset
    /// views are built from cumulative log returns over the first view.Month months.
    /// </summary>
    private double[,] Features(ModelPaths model, ScenarioView[] views)
    {
        double[,] values = new double[views.Length, model.Paths];
        for (int view_index = 0; view_index < views.Length; view_index++)
        {
            for (int path = 0; path < model.Paths; path++)
            {
                ScenarioView view = views[view_index];
                double value;
                // A nonnegative factor index selects a state view, and return views use -1.
                if (view.Factor >= 0)
                {
                    value = model.States[
                        model.S(path, view.Month, view.Factor)];
                    // The indicator turns the view into a probability bound; any other statistic
                    // uses the raw state value.
                    if (view.Statistic == "factor_probability")
                    {
                        value = value > view.Threshold ? 1 : 0;
                    }
                }
                else
                {
                    int asset = Array.FindIndex(
                        study.Assets,
                        x => x.Id == view.AssetId);
                    // When RelativeId matches no asset, the index is -1, relativeTotal stays 0,
                    // and relative statistics reduce to the asset's own annualized return.
                    int relative = Array.FindIndex(
                        study.Assets,
                        x => x.Id == view.RelativeId);
                    double total = 0;
                    double relativeTotal = 0;
                    // Starting the running peak at zero counts initial wealth as a peak, so an
                    // early loss already registers as drawdown.
                    double logMax = 0;
                    double drawdown = 0;
                    for (int month = 0; month < view.Month; month++)
                    {
                        total += model.LogReturns[
                            model.R(path, month, asset)];
                        if (relative >= 0)
                        {
                            relativeTotal += model.LogReturns[
                                model.R(path, month, relative)];
                        }
                        // Drawdown is measured from the running peak in wealth terms: if total
                        // reaches 0.1 and later falls to -0.1, the drawdown is 1 - exp(-0.2),
                        // about 0.181.
                        logMax = Math.Max(logMax, total);
                        drawdown = Math.Max(
                            drawdown,
                            1 - Math.Exp(total - logMax));
                    }
                    // Annualizes by 12 / Month, so a total of 0.03 over 6 months gives 0.06.
                    double annualLog = total * 12.0 / view.Month;
                    // The probability statistics are 0/1 indicators, whose weighted mean is the
                    // tilted probability; second_moment squares the annualized return.
                    value = view.Statistic switch
                    {
                        "annual_log_return" => annualLog,
                        "relative_log_return" => (
                            total - relativeTotal) * 12.0 / view.Month,
                        "second_moment_log_return" =>
                            Math.Pow(total * 12.0 / view.Month, 2),
                        "outperformance_probability" => ((
                            total - relativeTotal) * 12.0 / view.Month)
                            > view.Threshold ? 1 : 0,
                        "drawdown_probability" =>
                            drawdown >= view.Threshold ? 1 : 0,
                        _ => throw new InputException(
                            "Unsupported entropy statistic")
                    };
                }
                values[view_index, path] = value;
            }
        }
        return values;
    }
}
