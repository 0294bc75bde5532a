/*
 * Builds six report tables for a study result, each a list of rows whose first row holds the
 * column names and whose later rows are filled by walking the study's policies, forecasts,
 * asset-class results and frontier points. DisplayWeights picks which weight vector a policy
 * reports, and FundedShares turns any weight vector into long-only shares. Sheets uses both for
 * the glidepath and frontier tables, so those columns stay consistent. The data rows must match
 * their header's column count and order, because nothing checks this when rows are appended.
 */
using System.Text.Json;

namespace MimeNo.Bratedor;

public static class LifecycleReporting
{
    /// <summary>
    /// Percentile levels for the fan table; each measure below gets one column per level, in this
    /// order.
    /// </summary>
    public static readonly double[] FanLevels = [.01, .05, .20, .50, .80, .95, .99];
    /// <summary>
    /// Measure prefixes for fan columns; their order must match the order in which each fan row
    /// appends Assets, Funding and Surplus values.
    /// </summary>
    static readonly string[] FanMeasures =
    [
        "nominal_net_assets", "funding_ratio_conditional", "real_surplus"
    ];

    /// <summary>
    /// Static policies (no controller) always report their fixed weights. Controlled policies
    /// prefer the mean allocation for the exact model and month, then the sample's overall mean
    /// weights, then the policy weights. With model and month left null, only an entry whose Model
    /// and Month are both null matches. SingleOrDefault throws if two entries match. The result is
    /// a copy, so callers can change it without touching the policy.
    /// </summary>
    public static double[] DisplayWeights(PolicyResult result, bool training, string? model = null, int? month = null)
    {
        var ev = training ? result.Training : result.Validation;
        var slice = (ev?.MeanAllocations ?? Array.Empty<AllocationMean>()).SingleOrDefault(a => a.Model == model && a.Month == month);
        return result.Policy.Controller == null
            ? (double[])result.Policy.Weights.Clone()
            : (double[])(slice?.Weights ?? ev?.MeanWeights ?? result.Policy.Weights).Clone();
    }
    /// <summary>
    /// Negative weights count as zero, and the positive parts are rescaled to sum to one. For
    /// example, [0.6, 0.6, -0.2] has positive sum 1.2 and gives [0.5, 0.5, 0]. If no weight is
    /// positive, every share is 0/0, which is NaN.
    /// </summary>
    public static double[] FundedShares(double[] weights)
    {
        var positive = weights.Sum(w => Math.Max(w, 0));
        return weights.Select(w => Math.Max(w, 0) / positive).ToArray();
    }

    public static SheetData[] Sheets(StudyResult study)
    {
        var input = study.Input; var s = input.Settings;
        // Four fixed columns, then 3 measures × 7 levels = 21 percentile columns such as
        // "real_surplus_p05". The "00" format pads the rounded 1 to "01".
        var fanCols = new object?[] { "policy", "model", "month", "funding_ratio_available_probability" }
            .Concat(FanMeasures.SelectMany(b => FanLevels.Select(p => (object?)$"{b}_p{Math.Round(100 * p):00}"))).ToArray();
        var fan = new List<object?[]> { fanCols };
        var plan = new List<object?[]>
        ([
            ["policy", "start_month", "end_month", "objective_mode", "risk_multiplier", "objective_weight",
             "min_expected_gain", "max_loss_cvar", "target_funding_ratio", "asset_id", "nav_target_weight",
             "positive_funded_share", "funded_leverage", "weight_basis"]
        ]);
        var obj = new List<object?[]>
        ([
            ["policy", "sample", "model", "start_month", "end_month", "objective_mode", "mean_reward", "kl_lower_reward",
             "risk", "risk_multiplier", "objective_weight_normalized", "stage_objective_contribution", "mean_gain_since_asof",
             "loss_cvar", "min_expected_gain", "gain_slack", "max_loss_cvar", "cvar_slack", "dated_budgets", "funding_target",
             "scope"]
        ]);
        var macro = new List<object?[]>
        ([
            ["asset_id", "horizon_months", "input_annual_log_return", "input_confidence", "prior_annual_log_return",
             "processed_average_annual_log_return", "previous_horizon_months",
             "implied_forward_annual_log_return", "forecast_mode", "horizon_basis"]
        ]);
        var overlay = new List<object?[]>
        ([
            ["asset_id", "sample", "model", "horizon_months", "perspective", "mean_gain", "gain_standard_deviation",
             "loss_var95", "loss_cvar95", "loss_var995", "loss_cvar995", "mean_path_max_drawdown", "scope"]
        ]);
        var frontier = new List<object?[]>
        ([
            ["policy", "sample", "model", "horizon_months", "perspective", "risk_measure", "confidence", "expected_gain",
             "risk", "training_candidate_nondominated", "training_mandate", "validation_mandate",
             "funded_leverage", "weight_basis",
             .. input.Assets.Select(a => "nav_weight_" + a.Id), .. input.Assets.Select(a => "funded_share_" + a.Id)]
        ]);

        foreach (var pr in study.Policies)
        {
            // Fan rows come only from the validation sample.
            foreach (var row in pr.Validation.FanBands ?? Array.Empty<FanBandRow>())
                fan.Add([pr.Policy.Name, row.Model, row.Month, row.FundingAvailableProbability,
                         .. row.Assets.Select(x => (object?)x), .. row.Funding.Select(x => (object?)x), .. row.Surplus.Select(x => (object?)x)]);
            // Glidepath rows exist only for lifecycle controllers: one row per stage per asset.
            if (pr.Policy.Controller is LifecycleController life)
                for (var i = 0; i < input.Glidepath.Length; i++)
                {
                    var stage = input.Glidepath[i]; var target = life.Target(i);
                    // The funded leverage column is the sum of the target's positive weights,
                    // which is the divisor FundedShares uses.
                    var funded = FundedShares(target);
                    for (var j = 0; j < input.Assets.Length; j++)
                        plan.Add([pr.Policy.Name, stage.StartMonth, LifecycleOptions.EndMonth(input, i), stage.ObjectiveMode,
                            stage.RiskMultiplier, stage.ObjectiveWeight, stage.MinimumExpectedGain, stage.MaximumLossCvar,
                            stage.FundingTarget, input.Assets[j].Id, target[j], funded[j], target.Sum(w => Math.Max(w, 0)),
                            "Precommitted target for [start,end); rebalanced on mandate dates"]);
                }
            foreach (var (sample, ev) in new[] { ("Training", pr.Training), ("Validation", pr.Validation) })
                foreach (var m in ev?.LifecycleMetrics ?? [])
                {
                    // Single throws unless exactly one glidepath stage starts at the metric's
                    // start month.
                    var stage = input.Glidepath.Single(s => s.StartMonth == m.StartMonth);
                    // Stage weight normalised over all stages. Weights 1, 1 and 2 give the last
                    // stage 0.5.
                    var weight = stage.ObjectiveWeight / input.Glidepath.Sum(s => s.ObjectiveWeight);
                    // Without a policy risk aversion, the first value of the risk_aversion_grid
                    // setting is used.
                    var averaging = pr.Policy.RiskAversion ?? s.List("risk_aversion_grid")[0];
                    // The slacks are positive when the constraint holds with room to spare, and
                    // null when the stage sets no bound.
                    var gainSlack = stage.MinimumExpectedGain is { } gainFloor
                        ? m.MeanGain - gainFloor : (double?)null;
                    var lossSlack = stage.MaximumLossCvar is { } lossCeiling
                        ? lossCeiling - m.LossCvar : (double?)null;
                    // Feasibility allows the settings tolerance on both bounds, and an absent
                    // bound always passes.
                    var feasible = (stage.MinimumExpectedGain == null || m.MeanGain >= stage.MinimumExpectedGain - s.Tolerance)
                        && (stage.MaximumLossCvar == null || m.LossCvar <= stage.MaximumLossCvar + s.Tolerance);
                    // The contribution is weight × (−reward + aversion × multiplier × risk), using
                    // the robust reward when the policy's own uncertainty mode is kl_dro. For
                    // example, 0.5 × (−0.04 + 2 × 1.5 × 0.1) = 0.13. The kl_lower_reward column is
                    // instead shown or blanked by the settings-level mode.
                    obj.Add([pr.Policy.Name, sample, m.Model, m.StartMonth, m.EndMonth, m.ObjectiveMode, m.MeanReward,
                        s.Text("uncertainty_mode", "model_set") == "kl_dro" ? m.RobustReward : null, m.Risk, stage.RiskMultiplier,
                        weight,
                        weight * (-(pr.Policy.UncertaintyMode == "kl_dro" ? m.RobustReward : m.MeanReward)
                            + averaging * stage.RiskMultiplier * m.Risk),
                        m.MeanGain, m.LossCvar, stage.MinimumExpectedGain, gainSlack, stage.MaximumLossCvar, lossSlack,
                        feasible ? "PASS" : "FAIL", m.FundingTarget,
                        "Stage objectives combine cumulative outcomes at each end. Contributions shown for comparison; lifecycle policy alone optimises their sum plus global penalties."]);
                }
        }

        foreach (var asset in input.Assets)
        {
            // These running values carry the previous knot's month and cumulative return between
            // iterations. They start at month 0 with zero return.
            double cumulative = 0; int previous = 0;
            var rows = (study.Forecasts ?? Array.Empty<ForecastRow>()).Where(f => f.Asset == asset.Id).ToArray();
            // Knots are the union of forecast months and view months for this asset, each taken
            // once, in ascending order.
            foreach (var month in rows.Select(f => f.Month).Concat(input.Views.Where(v => v.AssetId == asset.Id).Select(v => v.Month)).Distinct().Order())
            {
                // A view month without a forecast row falls back to the asset prior as both prior
                // and posterior. SingleOrDefault throws on duplicate rows for a month.
                var f = rows.SingleOrDefault(x => x.Month == month)
                    ?? new ForecastRow(s.Text("forecast_mode", "prior_blend"), asset.Id, month, asset.Prior, asset.Prior, asset.ForecastError, "Physical prior; entropy views adjust probabilities");
                var view = input.Views.SingleOrDefault(v => v.AssetId == asset.Id && v.Month == month);
                var thisCumulative = f.Posterior * f.Month / 12; // cumulative processed log return since as-of
                // The forward rate is the change in cumulative return per year between knots. If
                // month 12 has posterior 0.05 (cumulative 0.05) and month 24 has 0.06 (cumulative
                // 0.12), the forward is 0.07 × 12 / 12 = 0.07. At the first knot it equals the
                // posterior.
                macro.Add([asset.Id, f.Month, view?.AnnualLogReturn, view?.Confidence, f.Prior, f.Posterior,
                           previous, (thisCumulative - cumulative) * 12 / (f.Month - previous), f.Method,
                           "E[cumulative log return since as-of]/years; linear cumulative interpolation. Beyond the last knot, the last forward slope continues. Cash follows rate states."]);
                previous = f.Month; cumulative = thisCumulative;
            }
        }

        foreach (var ac in study.AssetClasses ?? Array.Empty<AssetClassResult>())
            foreach (var (sample, ev) in new[] { ("Training", ac.Training), ("Validation", ac.Validation) })
                foreach (var r in ev.RiskProfiles ?? Array.Empty<RiskProfile>())
                {
                    // Each profile must hold exactly one loss tail at 95% and one at 99.5%,
                    // matched within 1e-12, or Single throws.
                    var var95 = r.LossTails.Single(t => Math.Abs(t.Confidence - .95) < 1e-12);
                    var var995 = r.LossTails.Single(t => Math.Abs(t.Confidence - .995) < 1e-12);
                    overlay.Add([ac.AssetId, sample, r.Model, r.Month, r.Perspective, r.MeanGain, r.StandardDeviation,
                        var95.Var, var95.Cvar, var995.Var, var995.Cvar, r.MeanDrawdown,
                        "Unconstrained 100% standalone asset allocation; same cashflows, fees and model; diagnostic outside mandate bounds"]);
                }

        // Every frontier point yields two rows, training then validation. The efficiency flag
        // always comes from training, while mean, risk and weights follow the row's sample.
        foreach (var month in InstitutionalOptions.RiskMonths(input))
            foreach (var perspective in new[] { "asset", "surplus" })
                foreach (var measure in new[] { "volatility", "cvar", "drawdown_cvar", "peak_deficit" })
                    foreach (var point in InstitutionalReporting.Frontier(study, month, perspective, measure, s.Number("frontier_confidence", .95)))
                        foreach (var training in new[] { true, false })
                        {
                            var p = study.Policies[point.PolicyIndex];
                            // Weights are looked up for this point's model and month, so
                            // controlled policies show that slice's mean allocation when one
                            // exists.
                            var weights = DisplayWeights(p, training, point.Model, month);
                            // The trailing weight and funded-share values follow input.Assets
                            // order, matching the nav_weight_ and funded_share_ headers.
                            frontier.Add([point.Policy, training ? "Training" : "Validation", point.Model, month, perspective,
                                measure, s.Number("frontier_confidence", .95),
                                training ? point.TrainingMean : point.ValidationMean, training ? point.TrainingRisk : point.ValidationRisk,
                                point.TrainingEfficient ? "YES" : "NO", point.TrainingFeasible ? "PASS" : "FAIL",
                                point.ValidationFeasible ? "PASS" : "FAIL",
                                weights.Sum(w => Math.Max(w, 0)),
                                p.Policy.Controller == null ? "Static NAV target; positive-funded shares normalize long holdings" : "Model/horizon time- and probability-weighted mean target; positive-funded shares normalize long holdings",
                                .. weights.Select(w => (object?)w), .. FundedShares(weights).Select(w => (object?)w)]);
                        }
        // The names and order of the returned tables are fixed here.
        return [new SheetData("FanPercentiles", fan), new("GlidepathPlan", plan), new("LifecycleMetrics", obj),
            new("LTCMATermStructure", macro), new("AssetClassRisk", overlay), new("AllocationFrontier", frontier)];
    }
}
