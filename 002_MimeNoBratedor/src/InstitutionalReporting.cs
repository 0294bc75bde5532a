/*
 * Turns a study result into header-led report sheets covering risk profiles, tail estimates,
 * financing metrics, risk budget checks, a training frontier and a comparison with the first
 * policy. Sheets walks each policy's training and validation evaluations and appends one row per
 * profile, tail level, budget rule or metric. It then calls Frontier for every risk month,
 * perspective and measure. Frontier pairs each validation profile with the training profile of the
 * same model and marks rows that are not dominated within their model. The sheets are returned in
 * a fixed order, ending with a static definitions sheet.
 */
namespace MimeNo.Bratedor;

public static class InstitutionalReporting
{
    /// <summary>
    /// Builds one row per policy and validation profile at this month and perspective that also has
    /// a training profile for the same model. Both risks are computed by RiskAnalytics.Risk with
    /// the given measure and confidence. TrainingEfficient is filled in only after every row
    /// exists, because the dominance test needs the whole set.
    /// </summary>
    public static FrontierRow[] Frontier(StudyResult study, int month, string perspective, string measure, double confidence)
    {
        var rows = new List<FrontierRow>();
        for (var p = 0; p < study.Policies.Length; p++)
        {
            var policy = study.Policies[p];
            // A null RiskProfiles counts as empty. Validation itself is dereferenced without a
            // check, so every policy needs a validation evaluation, while Training may be null.
            foreach (var validation in (policy.Validation.RiskProfiles ?? []).Where(r =>
                r.Month == month && r.Perspective == perspective))
            {
                // SingleOrDefault throws if a training evaluation holds two profiles for the same
                // model, month and perspective, so those keys must be unique.
                var t = (policy.Training?.RiskProfiles ?? []).SingleOrDefault(r =>
                    r.Month == month && r.Perspective == perspective && r.Model == validation.Model);
                // Validation profiles without a training counterpart produce no row.
                if (t is null) { continue; }
                // Only a policy's own frontier perspective, risk measure and horizon are marked as
                // targeted. A null FrontierHorizon falls back to the study horizon, so with
                // Horizon 12, month 12 qualifies.
                var targeted = policy.Policy.FrontierPerspective == perspective &&
                               policy.Policy.FrontierRisk == measure &&
                               month == (policy.Policy.FrontierHorizon ?? study.Input.Settings.Horizon);
                // Untargeted rows get no target, which makes both TargetReached results and the
                // endpoint column null.
                var target = targeted ? policy.Policy.FrontierTarget : null;
                // Compares the worst model's mean gain at this month and perspective with the
                // target minus tolerance. For example, floor 0.04, tolerance 0.001 and a minimum
                // of 0.0395 gives true. Min never sees an empty sequence here, because t and
                // validation themselves pass the filter.
                bool? TargetReached(Evaluation? e)
                {
                    if (target is not { } floor || e is null) { return null; }
                    return (e.RiskProfiles ?? []).Where(r => r.Month == month && r.Perspective == perspective)
                        .Min(r => r.MeanGain) >= floor - study.Input.Settings.Tolerance;
                }
                // TrainingEfficient starts false and is replaced in the projection below.
                rows.Add(new FrontierRow(p, policy.Policy.Name, validation.Model, month, perspective, measure,
                    confidence, t.MeanGain, RiskAnalytics.Risk(t, measure, confidence), validation.MeanGain,
                    RiskAnalytics.Risk(validation, measure, confidence), false, policy.Policy.TrainingFeasible,
                    policy.ValidationFeasible, target, TargetReached(policy.Training), TargetReached(policy.Validation),
                    policy.Policy.Method, targeted ? policy.Policy.FrontierEndpoint : null));
            }
        }
        // A row is efficient when it is training-feasible and no feasible row of the same model
        // has risk no higher and mean no lower, strictly better in at least one, with a 1e-12
        // slack. For example, risk 0.08 with mean 0.05 dominates risk 0.10 with mean 0.05. Exact
        // ties dominate neither row, and a row cannot strictly beat itself.
        return rows.Select(row => row with
        {
            TrainingEfficient = row.TrainingFeasible && !rows.Any(other =>
                other.Model == row.Model && other.TrainingFeasible &&
                other.TrainingRisk <= row.TrainingRisk + 1e-12 &&
                other.TrainingMean >= row.TrainingMean - 1e-12 &&
                (other.TrainingRisk < row.TrainingRisk - 1e-12 || other.TrainingMean > row.TrainingMean + 1e-12))
        }).ToArray();
    }

    public static SheetData[] Sheets(StudyResult study)
    {
        var s = study.Input.Settings;
        // 0.95 is passed as the default, and the value is shared by every frontier row.
        var frontierConfidence = s.Number("frontier_confidence", 0.95);
        // Each list starts with its header row, so the values in every row added later must keep
        // this column order.
        var risk = new List<object?[]> { new object?[] { "policy", "sample", "model", "horizon_months", "perspective",
            "money_normalizer", "mean_gain_normalized", "gain_standard_deviation", "downside_deviation_zero_target",
            "omega_zero_target", "mean_gain_to_downside", "mean_real_wealth", "real_wealth_p05", "real_wealth_p005",
            "loss_probability", "mean_path_max_drawdown", "mean_peak_checkpoint_deficit",
            "funding_ratio_available_probability", "funding_ratio_p05_conditional",
            "funding_ratio_p005_conditional", "paths", "effective_paths" } };
        var tails = new List<object?[]> { new object?[] { "policy", "sample", "model", "horizon_months", "perspective",
            "surface", "confidence", "one_in_n_horizon_outcomes", "money_normalizer", "var_normalized",
            "cvar_normalized", "var_money", "cvar_money", "cvar_sampling_ci95_lower", "cvar_sampling_ci95_upper",
            "expected_tail_paths", "approx_effective_tail_paths", "actual_tail_effective_paths",
            "tail_support_paths", "support_status", "strict_exceedance_probability", "worst_observed_normalized" } };
        var debt = new List<object?[]> { new object?[] { "policy", "sample", "model",
            "initial_positive_funded_holdings_per_nav", "initial_total_gross_including_cash_per_nav",
            "maximum_observed_funded_leverage", "margin_call_probability", "financing_default_probability",
            "mean_borrowing_costs", "mean_financing_arrears", "mean_costs_including_borrowing", "mean_total_turnover" } };
        var budget = new List<object?[]> { new object?[] { "policy", "sample", "model", "budget", "horizon_months",
            "perspective", "limit", "actual", "slack", "status" } };
        var frontier = new List<object?[]> { new object?[] { "policy", "model", "horizon_months", "perspective",
            "risk_measure", "confidence", "training_mean_gain", "training_risk", "validation_mean_gain",
            "validation_risk", "training_candidate_nondominated", "training_mandate", "validation_mandate",
            "training_return_target_minimum_model_mean", "target_reached_all_training_models",
            "target_reached_all_validation_models", "method", "scope", "endpoint_role" } };
        var compare = new List<object?[]> { new object?[] { "policy", "reference_policy", "model", "horizon_months",
            "perspective", "delta_mean_gain", "delta_sd", "delta_loss_var95", "delta_loss_cvar95",
            "delta_loss_var995", "delta_loss_cvar995", "delta_drawdown_cvar95", "training_mandate",
            "validation_mandate", "scope" } };
        foreach (var policy in study.Policies)
        foreach (var sample in new[] { ("Training", policy.Training), ("Validation", policy.Validation) })
        {
            // A missing training evaluation is skipped here, so such a policy still reports its
            // validation sample.
            if (sample.Item2 is null) { continue; }
            foreach (var p in sample.Item2.RiskProfiles ?? [])
            {
                risk.Add(new object?[] { policy.Policy.Name, sample.Item1, p.Model, p.Month, p.Perspective,
                    p.Normalizer, p.MeanGain, p.StandardDeviation, p.DownsideDeviation, p.Omega, p.MeanToDownside,
                    p.MeanRealWealth, p.WealthP05, p.WealthP005, p.LossProbability, p.MeanDrawdown,
                    p.MeanPeakDeficit, p.FundingAvailableProbability, p.FundingP05, p.FundingP005,
                    p.Paths, p.EffectivePaths });
                // Each profile contributes one row per confidence level on each of the three tail
                // surfaces.
                foreach (var surface in new[] { ("Investment or surplus loss", p.LossTails),
                             ("Path maximum drawdown", p.DrawdownTails), ("Peak checkpoint deficit", p.DeficitTails) })
                foreach (var q in surface.Item2)
                {
                    // Path drawdown is a path-persistence statistic; asset perspective would double count the
                    // already negative asset-gain tail under a “path max drawdown” heading.
                    var include = surface.Item1 != "Path maximum drawdown" || p.Perspective == "surplus";
                    // one_in_n is 1/(1-confidence), so 0.95 gives 20 and 0.995 gives 200. Excluded
                    // asset-drawdown rows keep their normalized values but leave both money
                    // columns null.
                    tails.Add(new object?[] { policy.Policy.Name, sample.Item1, p.Model, p.Month, p.Perspective,
                        surface.Item1, q.Confidence, 1 / (1 - q.Confidence), p.Normalizer, q.Var, q.Cvar,
                        include ? q.Var * p.Normalizer : null, include ? q.Cvar * p.Normalizer : null, q.CvarLower,
                        q.CvarUpper, q.ExpectedTailPaths, q.ApproximateEffectiveTailPaths, q.TailEffectivePaths,
                        q.TailSupportPaths, q.Adequate ? "Sampling support passes heuristic" : "INSUFFICIENT TAIL SUPPORT",
                        q.StrictExceedanceProbability, q.WorstObserved });
                }
                // A rule is reported only when its setting exists, the profile's month equals
                // risk_budget_horizon_months (12 is passed as the default) and the perspectives
                // match.
                foreach (var rule in RiskBudgets.Rules)
                {
                    if (s.Optional(rule.Key) is not { } limit) { continue; }
                    if (p.Month != s.Integer("risk_budget_horizon_months", 12) || p.Perspective != rule.Perspective) { continue; }
                    // Slack is limit minus actual, and PASS allows the tolerance. For example,
                    // limit 0.10, actual 0.1005 and tolerance 0.001 gives slack -0.0005 yet PASS.
                    var actual = RiskBudgets.Value(p, rule);
                    budget.Add(new object?[] { policy.Policy.Name, sample.Item1, p.Model, rule.Key, p.Month,
                        p.Perspective, limit, actual, limit - actual, actual <= limit + s.Tolerance ? "PASS" : "FAIL" });
                }
            }
            // The two initial leverage columns come from the policy weights, not the metric, so
            // they repeat for every model and sample. For example, weights 1.2 and -0.2 give 1.2
            // and 1.4.
            foreach (var m in sample.Item2.Metrics)
            {
                debt.Add(new object?[] { policy.Policy.Name, sample.Item1, m.Model,
                    policy.Policy.Weights.Sum(w => Math.Max(w, 0)), policy.Policy.Weights.Sum(Math.Abs),
                    m.MaximumObservedLeverage, m.MarginCallProbability, m.FinancingDefaultProbability,
                    m.MeanBorrowingCosts, m.MeanFinancingArrears, m.MeanCosts, m.MeanTurnover });
                // Financing guards are checked per metric row and reported at the study horizon
                // under the fixed perspective Financing, with the same tolerance rule as the risk
                // budgets.
                foreach (var guard in new[] { ("max_margin_call_probability", m.MarginCallProbability),
                             ("max_financing_default_probability", m.FinancingDefaultProbability) })
                    if (s.Optional(guard.Item1) is { } limit)
                        budget.Add(new object?[] { policy.Policy.Name, sample.Item1, m.Model, guard.Item1, s.Horizon,
                            "Financing", limit, guard.Item2, limit - guard.Item2,
                            guard.Item2 <= limit + s.Tolerance ? "PASS" : "FAIL" });
            }
        }
        // The loop covers every risk month against two perspectives and four measures, so Frontier
        // runs eight times per month, each over all policies.
        foreach (var month in InstitutionalOptions.RiskMonths(study.Input))
        foreach (var perspective in new[] { "asset", "surplus" })
        foreach (var measure in new[] { "volatility", "cvar", "drawdown_cvar", "peak_deficit" })
        foreach (var point in Frontier(study, month, perspective, measure, frontierConfidence))
            frontier.Add(new object?[] { point.Policy, point.Model, point.Month, point.Perspective, point.RiskMeasure,
                point.Confidence, point.TrainingMean, point.TrainingRisk, point.ValidationMean, point.ValidationRisk,
                point.TrainingEfficient ? "YES" : "NO", point.TrainingFeasible ? "PASS" : "FAIL",
                point.ValidationFeasible ? "PASS" : "FAIL", point.ReturnTarget, point.TrainingTargetReached,
                point.ValidationTargetReached, point.Method,
                "Candidate-set training Pareto envelope; local searches; validation never selects the training frontier",
                point.Endpoint });
        // The first policy is the reference, and it is compared with itself, giving zero deltas.
        // With no policies the sheet keeps only its header.
        if (study.Policies.FirstOrDefault() is { } basePolicy)
            foreach (var p in study.Policies)
            {
                // Only validation profiles are compared, and a profile with no reference match on
                // model, month and perspective is skipped.
                var basis = p.Validation.RiskProfiles ?? [];
                foreach (var row in basis)
                {
                    var b = (basePolicy.Validation.RiskProfiles ?? []).SingleOrDefault(r =>
                        r.Model == row.Model && r.Month == row.Month && r.Perspective == row.Perspective);
                    if (b is null) { continue; }
                    compare.Add(new object?[] { p.Policy.Name, basePolicy.Policy.Name, row.Model, row.Month,
                        row.Perspective, row.MeanGain - b.MeanGain, row.StandardDeviation - b.StandardDeviation,
                        Delta(row.LossTails, b.LossTails, 0.95, true), Delta(row.LossTails, b.LossTails, 0.95, false),
                        Delta(row.LossTails, b.LossTails, 0.995, true), Delta(row.LossTails, b.LossTails, 0.995, false),
                        Delta(row.DrawdownTails, b.DrawdownTails, 0.95, false), p.Policy.TrainingFeasible ? "PASS" : "FAIL",
                        p.ValidationFeasible ? "PASS" : "FAIL",
                        "Same validation scenarios and mandate; point differences only, not paired significance or historical performance" });
                }
            }
        // quantileMode picks the VaR difference, otherwise the CVaR difference, at one confidence
        // level taken from each side through RiskAnalytics.At. A positive result means this
        // policy's value exceeds the reference's.
        static double Delta(TailEstimate[] values, TailEstimate[] basis, double level, bool quantileMode)
            => quantileMode ? RiskAnalytics.At(values, level).Var - RiskAnalytics.At(basis, level).Var
                : RiskAnalytics.At(values, level).Cvar - RiskAnalytics.At(basis, level).Cvar;
        // The sheet order and names are fixed here, and the definitions sheet is static text
        // independent of the study.
        return [new("RiskMetrics", risk), new("TailRisk", tails), new("Financing", debt),
            new("RiskBudgetChecks", budget), new("Frontier", frontier), new("BenchmarkComparison", compare),
            new("RiskDefinitions", new List<object?[]> { new object?[] { "item", "definition" },
                new object?[] { "Asset gain", "(Net real assets + realised benefit payments deflated at payment dates - contributions deflated at contribution dates - initial real capital) / initial assets. Economic cash-flow-adjusted P&L, not a time-weighted investment return." },
                new object?[] { "Surplus gain", "(Net real assets - real remaining claims including benefit arrears - real contributions - initial real surplus) / initial liability PV (initial capital in asset-only mode). Benefit payments reduce both assets and liabilities; they are not added back here." },
                new object?[] { "VaR / 1-in-20 / 1-in-200", "Upper loss quantiles at 95% / 99.5% using a weighted inverse empirical CDF. Frequency refers to the stated horizon outcome; only a 12-month horizon gives a one-year tail. This is not a regulatory capital calibration." },
                new object?[] { "CVaR / ES", "Average of the worst 1-confidence probability mass, including a fractional boundary observation. Signed gain losses can be negative when every relevant outcome gains." },
                new object?[] { "Asset drawdown", "Maximum relative decline from running peak of real economic wealth adjusted for benefit payments and contributions. Financing recourse can make drawdown exceed 100%. No fixed-capital currency equivalent is assigned." },
                new object?[] { "Surplus drawdown", "Running peak minus real surplus adjusted for contributions, divided by initial liability PV/capital. It is not divided by potentially negative initial surplus." },
                new object?[] { "Deficit", "Largest positive deficit at configured checkpoints up to the stated horizon; asset perspective protects initial real economic wealth, surplus perspective targets the configured funding ratio." },
                new object?[] { "Sampling support", "Expected count, approximate Kish ESS times tail probability, fractional-tail Kish ESS and observed tail support are disclosed. The minimum is a heuristic, not proof of an accurate extreme model. Bootstrap CIs quantify conditional Monte Carlo error only." },
                new object?[] { "Frontier", "Target-return searches use the full ledger and all training models: minimise worst-model risk subject to minimum-model mean gain. Charts show a candidate-set envelope per displayed model; local-search and sampling limitations remain." },
                new object?[] { "Leverage", "Positive funded holdings / positive NAV differs from total gross including the negative cash leg. Only cash borrowing is allowed; loan rates use the cash proxy plus borrowing spread. Maintenance breaches close the loan; unpaid financing survives as recourse debt." },
                new object?[] { "Wealth / funding", "Wealth is net of financing, including unpaid recourse. Funding ratios condition on remaining benefit liabilities plus benefit arrears being positive; zero-denominator paths are excluded and their probability is disclosed." },
                new object?[] { "Scale", "Gain, volatility and tails are horizon statistics; no square-root-of-time extrapolation to unobserved horizons or fitted EVT tail is supplied. Mean-to-downside is a zero-target horizon ratio, not an annualised Sharpe ratio." } })];
    }
}
