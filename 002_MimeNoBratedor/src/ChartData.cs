/*
 * Builds chart specifications from a finished study result for one chosen policy, economic model
 * and view. Build checks the indices and, for the frontier, tail and lifecycle views, the
 * perspective, risk horizon, confidence and risk measure, then switches on the view. The Objective
 * view maps the policy's objective mode onto another view and calls Build again, replacing the
 * title with a `with` expression. AllocationFrontier, FanChart, LifecycleObjective and
 * LifecycleAllocation are separate builders that read the same study input and settings. Every
 * path returns a ChartSpec made of points, bars, series or stacks, each with hover detail text,
 * and feasibility always means passing both the training and validation mandates.
 */
using System.Globalization;

namespace MimeNo.Bratedor;

public static class ChartData
{
    /// <summary>
    /// Not every optional parameter affects every view. measure is used by FundingPaths. assetId
    /// picks the asset for AdaptiveTargets and Forecasts. perspective, frontierMeasure, riskHorizon
    /// and riskConfidence apply to the frontier, tail and lifecycle views, and groupingColumn to
    /// the allocation views. trainingSample switches between training and validation results only
    /// where a view reads both.
    /// </summary>
    public static ChartSpec Build(StudyResult study, int policyIndex, int modelIndex, ChartView view,
        bool feasibleOnly = false, string? assetId = null, PathMeasure measure = PathMeasure.FundingRatio,
        string perspective = "surplus", string frontierMeasure = "volatility", int? riskHorizon = null,
        double? riskConfidence = null, bool trainingSample = true, string? groupingColumn = null)
    {
        // Both indices are checked before Policies or Models are indexed below, so a bad choice
        // becomes an argument error rather than an index error.
        if (policyIndex < 0 || policyIndex >= study.Policies.Length || modelIndex < 0 || modelIndex >= study.Input.Models.Length)
            throw new ArgumentOutOfRangeException(nameof(policyIndex), "Choose a policy and economic model from this study.");
        var c = study.Input.Settings;
        var selected = study.Policies[policyIndex];
        string model = study.Input.Models[modelIndex].Name;
        // The horizon is stored in months and shown in years with G4 formatting, so 120 months
        // prints as "10 years" and 30 months as "2.5 years".
        string common = $"Independent validation · {model} · {c.Horizon / 12.0:G4} years";
        // Each policy keeps its original index i so that points can still refer back to
        // policyIndex after filtering. With feasibleOnly false, every policy is kept.
        var rows = study.Policies.Select((p, i) => (p, i)).Where(x => !feasibleOnly || ChartData.Feasible(x.p)).ToArray();
        var assets = study.Input.Assets;
        // A null assetId selects the first asset. An unknown id makes FindIndex return -1, which
        // the next line rejects.
        int assetIndex = assetId == null ? 0 : Array.FindIndex(assets, a => a.Id == assetId);
        if (assetIndex < 0) throw new ArgumentException("Unknown asset identifier.", nameof(assetId));
        // Only these four views take perspective and risk options, so other views ignore those
        // arguments unchecked. The Objective view is not in this list, but the perspective and
        // measure it derives are checked when its recursive call reaches AllocationFrontier.
        if (view is ChartView.EfficientFrontier or ChartView.TailProfile || view == ChartView.AllocationFrontier || view == ChartView.LifecycleAllocation)
        {
            if (perspective is not ("asset" or "surplus")) throw new ArgumentException("Choose asset or surplus perspective.", nameof(perspective));
            // A riskHorizon, when given, must be one of the months that
            // InstitutionalOptions.RiskMonths reports for this input. Null skips the check, and
            // each view then supplies its own default horizon.
            if (riskHorizon is int riskMonth && !InstitutionalOptions.RiskMonths(study.Input).Contains(riskMonth))
                throw new ArgumentException("Choose a captured risk horizon.", nameof(riskHorizon));
            // The confidence is compared within 1e-12 rather than exactly, so a level read back
            // from text still matches its configured value. NaN and infinities are rejected before
            // the comparison.
            if (riskConfidence is double level && (!double.IsFinite(level) || !InstitutionalOptions.Levels(c).Any(x => Math.Abs(x - level) < 1e-12)))
                throw new ArgumentException("Choose a configured confidence level.", nameof(riskConfidence));

            // These four strings are the only risk surfaces accepted. They are passed on unchanged
            // to the frontier, tail selection and RiskAnalytics.Risk.
            if (frontierMeasure is not ("volatility" or "cvar" or "drawdown_cvar" or "peak_deficit"))
                throw new ArgumentException("Unknown risk surface.", nameof(frontierMeasure));
        }
        switch (view)
        {
            case ChartView.Objective:
                // A mode set on the policy wins over the settings text, and the settings text
                // falls back to "surplus_cvar".
                var objectiveMode = selected.Policy.ObjectiveMode ?? c.Text("objective_mode", "surplus_cvar");
                if (objectiveMode == "lifecycle_schedule")
                    return LifecycleObjective(study, policyIndex, model, trainingSample);
                // Only trainingSample is forwarded to this call. The Goals view reads validation
                // goal metrics in either case.
                if (objectiveMode == "goals")
                    return Build(study, policyIndex, modelIndex, ChartView.Goals, trainingSample: trainingSample) with
                    { Title = "Objective: dated goal achievement" };
                // Plots one point per row, with peak deficit CVaR on x and expected utility on y.
                // Each lookup uses Single on the metrics for the model, so a policy with zero or
                // several metrics for that model throws.
                if (objectiveMode == "expected_utility")
                    return new ChartSpec("Objective: expected CRRA utility", common + " · utility includes the configured floor; risk/penalties remain separate", "Peak deficit CVaR / initial PV or capital", "Expected utility", ChartScale.Percent, ChartScale.Number)
                    { Points = rows.Select(x => new ChartPoint(x.p.Policy.Name, x.p.Validation.Metrics.Single(m => m.Model == model).PeakDeficitCvar,
                        x.p.Validation.Metrics.Single(m => m.Model == model).ExpectedUtility,
                        Detail(x.p, x.p.Validation.Metrics.Single(m => m.Model == model)) + $"\nExpected utility: {x.p.Validation.Metrics.Single(m => m.Model == model).ExpectedUtility:G8}\nUtility-floor probability: {x.p.Validation.Metrics.Single(m => m.Model == model).UtilityFloorProbability:P3}", x.i, Feasible(x.p), x.i == policyIndex)).ToArray() };
                // Maps the objective mode to a perspective and a risk surface. "asset_variance"
                // becomes asset with volatility, and "surplus_max_drawdown_cvar" becomes surplus
                // with drawdown_cvar. "surplus_cvar" becomes surplus with peak_deficit, and any
                // other mode such as "asset_cvar" falls to cvar. The suffix checks run before the
                // exact surplus_cvar match.
                var surface = objectiveMode.StartsWith("asset_", StringComparison.Ordinal) ? "asset" : "surplus";
                var objectiveRisk = objectiveMode.EndsWith("variance", StringComparison.Ordinal) ? "volatility"
                    : objectiveMode.EndsWith("max_drawdown_cvar", StringComparison.Ordinal) ? "drawdown_cvar"
                    : objectiveMode == "surplus_cvar" ? "peak_deficit" : "cvar";
                // The confidence comes from cvar_confidence rather than the caller's
                // riskConfidence, so this value must also be a configured level to pass
                // validation. Underscores become spaces in the title, so "surplus_cvar" shows as
                // "Objective: surplus cvar".
                return Build(study, policyIndex, modelIndex, ChartView.AllocationFrontier, feasibleOnly: feasibleOnly, assetId: assetId,
                    measure: measure, perspective: surface, frontierMeasure: objectiveRisk, riskHorizon: riskHorizon,
                    riskConfidence: c.Number("cvar_confidence"), trainingSample: trainingSample) with
                {
                    Title = $"Objective: {objectiveMode.Replace('_', ' ')}"
                };
            // If the caller gives no horizon, the full study horizon is used, and the confidence
            // defaults to frontier_confidence or 0.95.
            case ChartView.AllocationFrontier:
                return AllocationFrontier(study, modelIndex, perspective, frontierMeasure,
                    riskHorizon ?? c.Horizon, riskConfidence ?? c.Number("frontier_confidence", 0.95),
                    trainingSample, feasibleOnly, groupingColumn);
            // No horizon is passed here, because the lifecycle chart reads risk at each stage's
            // end month instead.
            case ChartView.LifecycleAllocation:
                return LifecycleAllocation(study, policyIndex, model, perspective, frontierMeasure,
                    riskConfidence ?? c.Number("frontier_confidence", 0.95), trainingSample, groupingColumn);
            case ChartView.EfficientFrontier:
                // The default horizon here is frontier_horizon_months, or 12 when that is unset,
                // which differs from the full-horizon default of AllocationFrontier.
                int frontierHorizon = riskHorizon ?? c.Integer("frontier_horizon_months", 12);
                double confidence = riskConfidence ?? c.Number("frontier_confidence", 0.95);
                // The frontier rows are not filtered for feasibility here. This lets the training
                // envelope and the minimum-risk label come from all candidates even when only
                // feasible points are displayed.
                var pointsAtHorizon = InstitutionalReporting.Frontier(study, frontierHorizon,
                    perspective, frontierMeasure, confidence).Where(r => r.Model == model).ToArray();
                var displayed = pointsAtHorizon
                    .Where(r => !feasibleOnly || (r.TrainingFeasible && r.ValidationFeasible)).ToArray();
                // The confidence is printed as a percent with one decimal, so 0.95 shows as
                // "95.0%".
                string measureLabel = frontierMeasure switch
                {
                    "volatility" => $"Risk · standard deviation ({frontierHorizon} months)",
                    "cvar" => $"Loss CVaR ({confidence:P1})",
                    "drawdown_cvar" => $"Path-max drawdown CVaR ({confidence:P1})",
                    "peak_deficit" => $"Peak checkpoint deficit CVaR ({confidence:P1})",
                    _ => throw new ArgumentException("Unknown frontier measure.")
                };
                // The envelope takes training-efficient rows sorted by risk and then by mean. Rows
                // with identical risk and mean are collapsed to the first one, so efficient[0]
                // holds the lowest training risk.
                var efficient = pointsAtHorizon.Where(r => r.TrainingEfficient).OrderBy(r => r.TrainingRisk)
                    .ThenBy(r => r.TrainingMean).DistinctBy(r => (r.TrainingRisk, r.TrainingMean)).ToArray();
                var trainingLine = efficient.Select(r => new ChartSample(r.TrainingRisk, r.TrainingMean, Detail: r.Policy, PolicyIndex: r.PolicyIndex)).ToArray();
                int? minimumIndex = efficient.Length == 0 ? null : efficient[0].PolicyIndex;
                // This is true when some policy came from a simulation_frontier search matching
                // this perspective, measure and horizon. A policy without its own horizon counts
                // as using the study horizon. The flag only changes the subtitle note.
                bool localSearch = study.Policies.Any(p => p.Policy.Method == "simulation_frontier"
                    && p.Policy.FrontierPerspective == perspective && p.Policy.FrontierRisk == frontierMeasure
                    && (p.Policy.FrontierHorizon ?? c.Horizon) == frontierHorizon);
                // The notes are chosen in priority order: validation mode, then an empty envelope,
                // then the feasibility filter, then a missing local search.
                string note = !trainingSample ? "frozen allocations; validation points only"
                    : efficient.Length == 0 ? "no training-feasible portfolio found; inspect mandate failures"
                    : feasibleOnly ? "frozen candidates passing both mandates; envelope hidden"
                    : !localSearch ? "candidate envelope; run the desktop study to add frontier searches at this horizon"
                    : "training estimates; minimum-risk point labelled; local search";
                return new ChartSpec(trainingSample ? "Efficient frontier" : "Efficient frontier · independent validation", $"{model} · {perspective} · {frontierHorizon} months · {note}", measureLabel,
                    perspective == "asset"
                        ? $"Expected real asset return ({frontierHorizon} months)"
                        : $"Expected real surplus change / initial liability PV ({frontierHorizon} months)", ChartScale.Percent, ChartScale.Percent)
                {
                    Points = displayed.Select(r =>
                    {
                        // In validation mode the same frozen candidates are plotted at their
                        // validation coordinates.
                        double risk = trainingSample ? r.TrainingRisk : r.ValidationRisk;
                        double gain = trainingSample ? r.TrainingMean : r.ValidationMean;
                        // The feasibility flag follows the sample being plotted. The next argument
                        // is 0 for simulation_frontier points and 2 for all others. The
                        // minimum-risk label is set only in unfiltered training mode, on the
                        // envelope's lowest-risk policy.
                        return new ChartPoint(r.Policy, risk, gain,
                            $"{r.Policy}\nMethod: {r.Method}\n{model} · {frontierHorizon} months · {perspective}\n" +
                            $"Training expected return/gain: {r.TrainingMean:P3}; risk: {r.TrainingRisk:P3}\n" +
                            $"Validation expected return/gain: {r.ValidationMean:P3}; risk: {r.ValidationRisk:P3}\n" +
                            $"Training candidate nondominated: {r.TrainingEfficient}\nTraining mandate: {r.TrainingFeasible}; validation mandate: {r.ValidationFeasible}\n" +
                            $"Return target: {(r.ReturnTarget?.ToString("P3") ?? "Not assigned")}\nEndpoint role: {r.Endpoint ?? "Target or comparison candidate"}\n" +
                            $"Model-ensemble target reached in validation: {r.ValidationTargetReached}\n" +
                            "Asset return is real economic cash-flow-adjusted P&L / initial assets; it is not CAGR or a time-weighted return. Surplus is normalised by initial liability PV/capital. Both axes use the same horizon. Segments guide the eye; intervening allocations have not been optimised. Minimum risk means the lowest training risk found among the feasible candidates shown.",
                            r.PolicyIndex, trainingSample ? r.TrainingFeasible : r.ValidationFeasible,
                            r.PolicyIndex == policyIndex, r.Method == "simulation_frontier" ? 0 : 2,
                            r.TrainingEfficient, false, trainingSample && !feasibleOnly && r.PolicyIndex == minimumIndex);
                    }).Concat(AssetPoints(study, model, frontierHorizon, perspective, frontierMeasure, confidence, trainingSample)).ToArray(),
                    Series = trainingSample && !feasibleOnly && trainingLine.Length != 0 ? new[] { new ChartSeries("Training frontier", trainingLine, 0, false, false) } : Array.Empty<ChartSeries>(),
                    FixedMinimum = frontierMeasure == "volatility" ? 0 : null,
                    EmptyMessage = "No captured risk profiles at this horizon. Run the study to calculate the frontier."
                };
            case ChartView.TailProfile:
                // Without a riskHorizon the tail chart uses the full study horizon.
                int tailHorizon = riskHorizon ?? c.Horizon;
                // A missing training or validation result gives an empty profile list, so the
                // chart shows its EmptyMessage.
                var profiles = (trainingSample ? selected.Training : selected.Validation)?.RiskProfiles ?? Array.Empty<RiskProfile>();
                // Returns null when no profile matches the model, month and perspective, and
                // throws if more than one matches.
                var chosenProfile = profiles.SingleOrDefault(p => p.Model == model && p.Month == tailHorizon && p.Perspective == perspective);
                string tailSurfaceName = frontierMeasure == "drawdown_cvar" ? "Path-max drawdown" : frontierMeasure == "peak_deficit" ? "Peak checkpoint deficit" : "Investment/surplus loss";
                // Drawdown and peak-deficit surfaces use their own tail tables. "volatility" and
                // "cvar" both fall to the loss tails.
                var tails = chosenProfile == null ? Array.Empty<TailEstimate>()
                    : frontierMeasure == "drawdown_cvar" ? chosenProfile.DrawdownTails
                    : frontierMeasure == "peak_deficit" ? chosenProfile.DeficitTails : chosenProfile.LossTails;
                return new ChartSpec($"{tailSurfaceName} quantiles and expected shortfall", $"{selected.Policy.Name} · {model} · {tailHorizon} months · {perspective} · {(trainingSample ? "Training" : "Independent validation")}", "Normalised loss / drawdown", "Confidence and horizon-tail frequency", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = tails.SelectMany(t =>
                    {
                        // The return period is 1/(1-confidence), so 0.99 reads "1-in-100" and 0.95
                        // reads "1-in-20".
                        string tag = $"{t.Confidence:P1} · 1-in-{1 / (1 - t.Confidence):G5} at {tailHorizon} months";
                        string detail = $"{tailSurfaceName} · {perspective} · {tailHorizon} months\n{selected.Policy.Name} · {model}\nVaR: {t.Var:P3}; CVaR: {t.Cvar:P3}\nExpected tail paths: {t.ExpectedTailPaths:N2}\nApprox. effective tail paths: {t.ApproximateEffectiveTailPaths:N2}\nFractional-tail effective paths: {t.TailEffectivePaths:N2}; observed support: {t.TailSupportPaths}\n{(t.Adequate ? "Sampling heuristic passed; model calibration still matters" : "INSUFFICIENT TAIL SUPPORT: estimate is diagnostic")}\nWorst observed loss: {t.WorstObserved:P3}\nFrequency refers to this horizon, not automatically to years. CVaR is an average tail severity, not the same as the event quantile. Whiskers, when present, are conditional Monte Carlo CVaR intervals.";
                        // Each confidence level produces a VaR bar and a CVaR bar. Their ids
                        // combine "var" or "es" with the confidence so they stay distinct. Only
                        // the CVaR bar carries the sampling interval bounds.
                        return new[] {
                            new ChartBar("var" + t.Confidence, tag + " · VaR", t.Var, detail, 2),
                            new ChartBar("es" + t.Confidence, tag + " · CVaR", t.Cvar, detail, 0, Lower: t.CvarLower, Upper: t.CvarUpper)
                        };
                    }).ToArray(),
                    EmptyMessage = "No risk profile is available for this horizon. Configure it in risk_horizons_months and rerun."
                };
            case ChartView.PortfolioComparison:
                return new ChartSpec("Compare candidate portfolios", common + " · circle: passes both mandates; square: at least one fails", "Peak deficit CVaR / initial PV or capital", $"Expected terminal real surplus ({c.Currency})", ChartScale.Percent, ChartScale.Money)
                {
                    Points = rows.Select(x =>
                    {
                        // The metric is taken from the validation results for this model, and
                        // Single throws unless exactly one exists.
                        var m = x.p.Validation.Metrics.Single(m => m.Model == model);
                        string detail = Detail(x.p, m);
                        // Peak deficit CVaR goes on x and expected terminal real surplus on y.
                        return new ChartPoint(x.p.Policy.Name, m.PeakDeficitCvar, m.MeanRealSurplus, detail, x.i, Feasible(x.p), x.i == policyIndex);
                    }).ToArray(),
                    FixedMinimum = 0,
                    Reference = c.Optional("max_peak_deficit_cvar"),
                    ReferenceLabel = "CVaR budget",
                    EmptyMessage = "No candidates pass both training and validation mandates. Clear the filter to inspect failures."
                };
            case ChartView.FundingPaths:
                // When validation stored multi-level fan bands, the fan chart is drawn. Otherwise
                // the path falls back to the 5th, 50th and 95th percentile bands.
                if (selected.Validation.FanBands is { Length: > 0 })
                    return FanChart(study, policyIndex, model, measure);
                var fan = selected.Validation.Bands.Where(b => b.Model == model).OrderBy(b => b.Month).Select(b =>
                {
                    // Picks the median, low and high percentiles for the chosen measure. Nullable
                    // values let a month without a funding ratio show as unavailable.
                    double? middle = measure == PathMeasure.FundingRatio ? b.Funding50 : measure == PathMeasure.NominalAssets ? b.Asset50 : b.Surplus50, low = measure == PathMeasure.FundingRatio ? b.Funding05 : measure == PathMeasure.NominalAssets ? b.Asset05 : b.Surplus05, high = measure == PathMeasure.FundingRatio ? b.Funding95 : measure == PathMeasure.NominalAssets ? b.Asset95 : b.Surplus95;
                    return new ChartSample(b.Month, middle, low, high, $"{selected.Policy.Name}\n{model} · month {b.Month}\n5th percentile: {V(low)}\nMedian: {V(middle)}\n95th percentile: {V(high)}\nScenario percentiles, not confidence limits. Funding is unavailable after all claims/arrears are extinguished.");
                    // This local function is declared after the return statement, which C# allows.
                    // It prints funding ratios as "1.23x" and other measures as money, and null as
                    // "Unavailable".
                    string V(double? value) => value is { } x ? measure == PathMeasure.FundingRatio ? $"{x:0.00}x" : Money(x) : "Unavailable";
                }).ToArray();
                bool funding = measure == PathMeasure.FundingRatio;
                string measureName = funding ? "Funding ratio" : measure == PathMeasure.NominalAssets ? "Net nominal assets" : "Real surplus";
                return new ChartSpec($"{measureName} through time", $"{common} · {selected.Policy.Name} · shaded 5th–95th scenario percentiles", "Months after as-of date", funding ? "Assets / (remaining liability + arrears)" : $"{measureName} ({c.Currency})", ChartScale.Months, funding ? ChartScale.Number : ChartScale.Money)
                {
                    Series = new[] { new ChartSeries("Median · shaded 5th–95th", fan, 0, false, true) },
                    Reference = funding ? c.Number("target_funding_ratio") : null,
                    ReferenceLabel = "Funding target", SharedHover = true, Horizon = c.Horizon,
                    EmptyMessage = funding ? "No funding ratio is available. Choose nominal assets or real surplus for an asset-only or extinguished-liability study." : "No path data is available."
                };
            case ChartView.Allocation:
                // A non-empty grouping column switches to one bar per bucket that AssetCatalog
                // forms from that column.
                if (!string.IsNullOrEmpty(groupingColumn))
                {
                    var groups = AssetCatalog.For(study.Input).Buckets(groupingColumn);
                    return new ChartSpec("Grouped allocation versus reference", $"{selected.Policy.Name} · {groupingColumn}{(selected.Policy.Controller == null ? " · static targets" : " · BASE ACTION ONLY")}", "NAV target weight · negative cash is borrowing", "Groups", ChartScale.Percent, ChartScale.Number)
                    {
                        Bars = groups.Select((bucket, i) =>
                        {
                            // A bucket's value is the sum of its members' NAV weights, so members
                            // at 0.3 and 0.2 give a bar of 0.5.
                            double value = bucket.Indices.Sum(k => selected.Policy.Weights[k]);
                            string detail = groupingColumn + ": " + bucket.Label + "\nTarget NAV weight: " + bucket.Indices.Sum(k => selected.Policy.Weights[k]).ToString("P2") +
                                "\nReference: " + bucket.Indices.Sum(k => assets[k].Reference).ToString("P2") + "\nMembers:\n" +
                                string.Join("\n", bucket.Indices.Select(k => assets[k].Label + ": " + selected.Policy.Weights[k].ToString("P2")));
                            // The last argument is the bucket's summed reference weight, drawn for
                            // comparison.
                            return new ChartBar(bucket.Label, bucket.Label, value, detail, i, bucket.Indices.Sum(k => assets[k].Reference));
                        }).ToArray(),
                        FixedMinimum = Math.Min(0, groups.Min(b => b.Indices.Sum(k => selected.Policy.Weights[k]))),
                        FixedMaximum = Math.Max(1, groups.Max(b => b.Indices.Sum(k => selected.Policy.Weights[k])))
                    };
                }
                // Weights are indexed by asset position, so the policy's Weights must line up with
                // study.Input.Assets.
                return new ChartSpec("Allocation versus reference", $"{selected.Policy.Name}{(selected.Policy.Controller == null ? " · static targets" : " · BASE ACTION ONLY; see adaptive targets for realised decisions")}", "NAV target weight · negative cash is borrowing", "Assets", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = assets.Select((a, i) => new ChartBar(a.Id, a.Label, selected.Policy.Weights[i], $"{a.Label}\nTarget: {selected.Policy.Weights[i]:P2}\nReference: {a.Reference:P2}\nMandate bounds: {a.Minimum:P2} to {a.Maximum:P2}\n" +
                        (selected.Policy.Controller == null ? "Static target allocation" : "Adaptive base action; not a constant realised allocation"), i, a.Reference)).ToArray(),
                    FixedMinimum = Math.Min(0, selected.Policy.Weights.Concat(study.Input.Reference).Min()),
                    FixedMaximum = Math.Max(1, selected.Policy.Weights.Concat(study.Input.Reference).Max())
                };
            case ChartView.TailRisk:
                return new ChartSpec("Tail risk and mandate budget", common + " · whiskers: 95% CVaR sampling interval; solid bar: point estimate", "Peak deficit CVaR / initial PV or capital", "Candidates", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = rows.Select(x =>
                    {
                        var m = x.p.Validation.Metrics.Single(m => m.Model == model);
                        // The interval is printed only when both bounds exist, and "Not
                        // calculated" otherwise.
                        string detail = Detail(x.p, m) + "\nCVaR sampling interval: " + (m.CvarLower is double lo && m.CvarUpper is double hi ? $"{lo:P2} to {hi:P2}" : "Not calculated") + "\nPoint estimates determine budget PASS/FAIL.";
                        // Bars are sorted by their point estimate after they are built, so their
                        // order no longer follows policy order. PolicyIndex keeps the link to each
                        // policy.
                        return new ChartBar(x.p.Policy.Name, x.p.Policy.Name, m.PeakDeficitCvar, detail, 0, Lower: m.CvarLower, Upper: m.CvarUpper, PolicyIndex: x.i, Feasible: Feasible(x.p), Selected: x.i == policyIndex);
                    }).OrderBy(b => b.Value).ToArray(),
                    Reference = c.Optional("max_peak_deficit_cvar"),
                    ReferenceLabel = "CVaR budget", FixedMinimum = 0,
                    EmptyMessage = "No candidates pass both mandates. Clear the filter to inspect the other candidates."
                };
            case ChartView.Goals:
                // Goal metrics come from validation only and are sorted by month, then by goal
                // name. A null goal list shows the empty message.
                return new ChartSpec("Likelihood of meeting each goal", common + " · " + selected.Policy.Name,
                    "Scenario-weighted achievement probability", "Dated goals", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = (selected.Validation.Goals ?? Array.Empty<GoalMetric>())
                        .Where(g => g.Model == model).OrderBy(g => g.Month).ThenBy(g => g.Goal)
                        .Select(g => new ChartBar(g.Goal, $"Month {g.Month} · {g.Goal}", g.Probability,
                            $"{g.Goal}\nMonth {g.Month} · {model}\nBasis: {g.Basis}\nTarget: {(g.Basis == "funding_ratio" ? $"{g.Target:0.00}x" : Money(g.Target))}\n" +
                            $"Achievement probability: {g.Probability:P2}\n" +
                            "Real monetary targets use as-of purchasing power. Funding goals include arrears.", 0)).ToArray(),
                    FixedMinimum = 0, FixedMaximum = 1,
                    EmptyMessage = "No goals were supplied. Add dated targets to the input workbook's Goals tab and rerun."
                };
            case ChartView.AdaptiveTargets:
                // Static policies have no controller, so they get no series and the chart shows
                // its EmptyMessage.
                return new ChartSpec("Adaptive target allocation", common + " · " + selected.Policy.Name + " · " + assets[assetIndex].Label,
                    "Months after as-of date", "Target weight · sampled dates only", ChartScale.Months, ChartScale.Percent)
                {
                    Series = selected.Policy.Controller == null ? Array.Empty<ChartSeries>() : new[] { new ChartSeries("Mean point · min/max at sampled dates", (selected.Validation.Decisions ?? Array.Empty<DecisionBand>())
                        .Where(d => d.Model == model && d.Asset == assets[assetIndex].Id).OrderBy(d => d.Month).Select(d => new ChartSample(d.Month, d.Mean, d.Minimum, d.Maximum,
                            $"{assets[assetIndex].Label}\n{selected.Policy.Name}\n{model} · rebalance month {d.Month}\nMinimum target: {d.Minimum:P2}\nProbability-weighted mean target: {d.Mean:P2}\nMaximum target: {d.Maximum:P2}\nSampled decision dates; range bars are min/max, not percentiles. No final-date extrapolation or inference about holdings between rebalances.")).ToArray(), assetIndex, false, true, true) },
                    FixedMinimum = 1 - InstitutionalOptions.MaximumLeverage(c), FixedMaximum = InstitutionalOptions.MaximumLeverage(c), Horizon = c.Horizon,
                    EmptyMessage = "Choose a multistage, MPC or RL policy to see its adaptive target decisions."
                };
            case ChartView.RiskContributions:
                // The contributions are computed even for adaptive policies, but bars are produced
                // only when the policy has no controller.
                var covariance = LinearAlgebra.AnnualCovariance(study.Input);
                var contributions = Diversification.RiskContributions(selected.Policy.Weights, covariance);
                return new ChartSpec("Variance risk contributions", $"{selected.Policy.Name} · historical annual covariance; cash included · negative values are hedging contributions", "Share of portfolio variance", "Assets", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = selected.Policy.Controller != null ? Array.Empty<ChartBar>() : assets.Select((a, i) => new ChartBar(a.Id, a.Label, contributions[i],
                        $"{a.Label}\nFunded target weight: {selected.Policy.Weights[i]:P2}\nVariance risk contribution: {contributions[i]:P2}\nShrunk annual historical return covariance; not a surplus or tail-risk attribution.", i)).ToArray(),
                    EmptyMessage = "Risk contributions are shown for static targets. Select a static policy; adaptive targets vary through time."
                };
            case ChartView.Stress:
                // Draws one bar per stress metric, valued by its PeakDeficitCvar field.
                return new ChartSpec("Deterministic stress diagnostics", $"{selected.Policy.Name} · stress paths have no event probabilities; these are diagnostics",
                    "Peak checkpoint deficit / initial PV or capital", "Stress paths", ChartScale.Percent, ChartScale.Number)
                {
                    Bars = selected.Stress.Select(m => new ChartBar(m.Model, m.Model, m.PeakDeficitCvar,
                        $"{m.Model}\n{selected.Policy.Name}\nPeak checkpoint deficit: {m.PeakDeficitCvar:P2}\nTerminal real surplus: {Money(m.MeanRealSurplus)}\nMissed payments: {Money(m.MeanMissedPayments)}\nTerminal arrears: {Money(m.MeanArrears)}\nOne deterministic path; no statistical probability or CVaR sampling interval.", 5)).ToArray(),
                    FixedMinimum = 0
                };
            case ChartView.Forecasts:
                // Forecast rows for the chosen asset are sorted by view horizon. A null forecast
                // list behaves as empty.
                var forecasts = (study.Forecasts ?? Array.Empty<ForecastRow>()).Where(f => f.Asset == assets[assetIndex].Id).OrderBy(f => f.Month).ToArray();
                // The same rows feed both lines, and the flag picks the prior or the processed
                // mean as y.
                ChartSample[] Samples(bool posterior) => forecasts.Select(f => new ChartSample(f.Month, posterior ? f.Posterior : f.Prior,
                    null, null, $"{assets[assetIndex].Label}\nView horizon: {f.Month} months\nPrior: {f.Prior:P2}\nProcessed mean: {f.Posterior:P2}\nReported annual mean uncertainty: {f.MeanUncertainty:P2}\nMethod: {f.Method}\n{f.Basis}\nExpected annual average log return; not expected CAGR or arithmetic return.")).ToArray();
                return new ChartSpec("Prior and processed return views", $"{assets[assetIndex].Label} · shared forecast layer; economic model return shifts are separate", "View horizon (months)", "Expected annual average log return", ChartScale.Months, ChartScale.Percent)
                {
                    Series = forecasts.Length == 0 ? Array.Empty<ChartSeries>() : new[] {
                        new ChartSeries("Prior", Samples(false), 2), new ChartSeries("Processed mean", Samples(true)) },
                    EmptyMessage = "No forecast rows are available for this asset."
                };
            // Any view not handled above is rejected.
            default:
                throw new ArgumentOutOfRangeException(nameof(view));
        }

        // Builds the shared hover text for the scatter and bar views. The confidence is printed as
        // P0, so 0.95 shows as "95%", and a null funding probability prints "Unavailable".
        string Detail(PolicyResult p, ModelMetric m) => $"{p.Policy.Name}\n{model}\nExpected terminal real surplus: {Money(m.MeanRealSurplus)}\nPeak deficit CVaR ({c.Number("cvar_confidence"):P0} confidence): {m.PeakDeficitCvar:P2} of initial liability PV/capital\nFunding success: {m.FundingProbability?.ToString("P1", CultureInfo.CurrentCulture) ?? "Unavailable"}\n{Status(p)}\nMethod: {p.Policy.Method}";
        // Money is rounded to whole units with group separators, so 1234567.8 prints as
        // "1,234,568" followed by the currency code in an en-US culture.
        string Money(double value) => $"{value:N0} {c.Currency}";
    }

    /// <summary>
    /// Adds one diagnostic point per asset class result that has a risk profile for this model,
    /// month and perspective. Each point plots its mean gain against the chosen risk measure.
    /// </summary>
    private static ChartPoint[] AssetPoints(StudyResult study, string model, int month, string perspective,
        string risk, double confidence, bool training)
    {
        var points = new List<ChartPoint>();
        // A null AssetClasses array is treated as empty, so the loop runs zero times.
        for (int i = 0; i < (study.AssetClasses ?? Array.Empty<AssetClassResult>()).Length; i++)
        {
            var result = study.AssetClasses![i];
            // Null RiskProfiles yields a null profile through the null-conditional call, and that
            // asset class is skipped. More than one matching profile makes SingleOrDefault throw.
            var profile = (training ? result.Training : result.Validation).RiskProfiles
                ?.SingleOrDefault(profile => profile.Model == model && profile.Month == month && profile.Perspective == perspective);
            if (profile == null) continue;
            // The asset is found by id so its label and position can be put on the point.
            int assetIndex = Array.FindIndex(study.Input.Assets, a => a.Id == result.AssetId);
            var asset = study.Input.Assets[assetIndex];
            // The point is scored with the same RiskAnalytics.Risk measure and confidence that the
            // frontier uses.
            double value = RiskAnalytics.Risk(profile, risk, confidence);
            points.Add(new ChartPoint("Asset class: " + asset.Label, value, profile.MeanGain,
                $"{asset.Label} · 100% standalone allocation\n{model} · {month} months · {perspective} · {(training ? "Training" : "Validation")}\n" +
                $"Mean gain: {profile.MeanGain:P3}; {risk}: {value:P3}\n" +
                "Same scenario probabilities, fees, cashflows and liability ledger as portfolios. Outside asset/group/KRD/risk bounds; diagnostic only. " +
                "This point may lie outside the frontier envelope.\n" +
                $"Loss-tail sampling support at {confidence:P1}: " + (profile.LossTails.Single(t => Math.Abs(t.Confidence - confidence) < 1e-12).Adequate ? "Heuristic passed" : "THIN"),
                -1, true, false, assetIndex, false, true, false));
        }
        // Points appear in the order of study.AssetClasses.
        return points.ToArray();
    }

    /// <summary>
    /// Draws a stacked chart of funded allocation shares across frontier candidates, ordered by
    /// expected gain. Risk is drawn as a separate right-hand series over the same gain axis.
    /// </summary>
    public static ChartSpec AllocationFrontier(StudyResult study, int modelIndex, string perspective, string measure,
        int month, double confidence, bool training, bool feasibleOnly = false, string? groupingColumn = null)
    {
        string model = study.Input.Models[modelIndex].Name;
        var candidates = InstitutionalReporting.Frontier(study, month, perspective, measure, confidence)
            .Where(r => r.Model == model && (!feasibleOnly || (r.TrainingFeasible && r.ValidationFeasible))).ToArray();
        // If any candidate is training-efficient, only the efficient ones are shown. Otherwise
        // every candidate is shown as a diagnostic, and the subtitle says so.
        bool trainingClosed = candidates.Any(r => r.TrainingEfficient);
        // Candidates are ordered by mean on the chosen sample, with ties broken by policy index.
        // DistinctBy on the mean's invariant G12 string merges means that agree to 12 significant
        // digits and keeps the lowest index. For example, 0.0523 and 0.052300000000001 both format
        // as "0.0523".
        var displayed = candidates.Where(r => !trainingClosed || r.TrainingEfficient)
            .OrderBy(r => training ? r.TrainingMean : r.ValidationMean).ThenBy(r => r.PolicyIndex)
            .DistinctBy(r => (training ? r.TrainingMean : r.ValidationMean)
                .ToString("G12", CultureInfo.InvariantCulture)).ToArray();
        // Weights come from LifecycleReporting.DisplayWeights for this model and month, taken on
        // the same sample as the gain axis.
        var weights = displayed.Select(r => LifecycleReporting.DisplayWeights(study.Policies[r.PolicyIndex],
            training, model, month)).ToArray();
        // shares[i] is parallel to weights[i], with one entry per asset in study.Input.Assets
        // order.
        var shares = weights.Select(LifecycleReporting.FundedShares).ToArray();
        // Builds one stack per bucket, using the bucket position as its style index. Each sample
        // puts a candidate's gain on x and the summed funded share of the bucket's assets on y.
        var stacks = AssetCatalog.For(study.Input).Buckets(groupingColumn).Select((bucket, a) => new ChartStack(bucket.Label,
            displayed.Select((r, i) => new ChartSample(training ? r.TrainingMean : r.ValidationMean,
                bucket.Indices.Sum(k => shares[i][k]),
                Detail: Detail(i) + "\n" + (groupingColumn ?? "asset") + ": " + bucket.Label + "; grouped NAV " +
                    bucket.Indices.Sum(k => weights[i][k]).ToString("P2"),
                PolicyIndex: r.PolicyIndex)).ToArray(), a)).ToArray();
        // Funded leverage is the sum of the positive weights only, so weights 1.3, 0.2 and -0.5
        // give "1.500x".
        string Detail(int i) => $"{displayed[i].Policy}\n{model} · {month} months · {perspective}\n" +
            $"Expected gain: {(training ? displayed[i].TrainingMean : displayed[i].ValidationMean):P3}\n" +
            $"{measure}: {(training ? displayed[i].TrainingRisk : displayed[i].ValidationRisk):P3}\n" +
            $"Funded leverage: {weights[i].Sum(w => Math.Max(w, 0)):0.000}x\n" +
            string.Join("\n", study.Input.Assets.Select((a, k) => $"{a.Label}: NAV {weights[i][k]:P2}; funded mix {shares[i][k]:P2}")) +
            "\nLong-only: shares equal NAV weights. Borrowing: positive holdings normalize to 100%; negative cash remains in the NAV details. " +
            "Adaptive policies use time- and probability-weighted mean targets for this model and horizon. " +
            "Interpolation is visual; intermediate portfolios were not optimised.";
        // Each risk sample shares its x value with the stacks, so the right-hand line sits over
        // the same candidates.
        var points = new ChartSample[displayed.Length];
        for (int i = 0; i < displayed.Length; i++)
            points[i] = new ChartSample(training ? displayed[i].TrainingMean : displayed[i].ValidationMean,
                new double?(training ? displayed[i].TrainingRisk : displayed[i].ValidationRisk),
                Detail: Detail(i), PolicyIndex: displayed[i].PolicyIndex);
        return new ChartSpec("Allocation composition and risk", $"{model} · {perspective} · {month} months · " +
            $"{(training ? "Training" : "Frozen training candidates in validation")} · {(trainingClosed ? "training nondominated candidates" : "no feasible envelope; diagnostic candidates")}",
            "Expected cumulative gain at the selected horizon", "Positive funded allocation · 100%", ChartScale.Percent, ChartScale.Percent)
        {
            Stacks = stacks,
            RightSeries = new[] { new ChartSeries("Risk · " + measure, points, Envelope: false) },
            RightLabel = measure + (measure == "volatility" ? "" : $" ({confidence:P1})"),
            FixedMinimum = 0, FixedMaximum = 1,
            EmptyMessage = "No comparable candidates. Rerun with captured risk profiles or clear the feasibility filter."
        };
    }

    /// <summary>
    /// Draws one line per fan percentile level from the validation fan bands. Build calls this only
    /// after checking that FanBands is non-empty, which the null-forgiving access below depends on.
    /// </summary>
    static ChartSpec FanChart(StudyResult study, int policyIndex, string model, PathMeasure measure)
    {
        var c = study.Input.Settings;
        var policy = study.Policies[policyIndex];
        // Rows are limited to the selected model and sorted by month.
        var rows = policy.Validation.FanBands!.Where(b => b.Model == model).OrderBy(b => b.Month).ToArray();
        string name = measure == PathMeasure.FundingRatio ? "Funding ratio"
            : measure == PathMeasure.NominalAssets ? "Net nominal assets" : "Real surplus";
        // level indexes the measure's per-row arrays in parallel with
        // LifecycleReporting.FanLevels.
        double? Value(FanBandRow row, int level) => measure == PathMeasure.FundingRatio ? row.Funding[level]
            : measure == PathMeasure.NominalAssets ? row.Assets[level] : row.Surplus[level];
        string Detail(FanBandRow row)
        {
            // Funding ratios are printed with four decimals and other measures as whole currency
            // units. Null or non-finite values read "Unavailable".
            string Money(double? value) => value is { } x && double.IsFinite(x) ? measure == PathMeasure.FundingRatio ? x.ToString("0.0000", CultureInfo.CurrentCulture)
                : x.ToString("N0", CultureInfo.CurrentCulture) : "Unavailable";
            // Each fan level appears as p plus its percent, so 0.05 reads "p5".
            string quantiles = string.Join("\n", LifecycleReporting.FanLevels.Select((p, i) => $"p{100 * p:0}: {Money(Value(row, i))}"));
            return $"{policy.Policy.Name} · {model} · month {row.Month}\n{name}{(measure == PathMeasure.FundingRatio ? "" : " (" + c.Currency + ")")}\n{quantiles}" +
                $"\nFunding availability mass: {row.FundingAvailableProbability:P2}\nScenario percentiles, not confidence intervals for a mean.\nFunding ratios are conditional on outstanding claims; unavailable after claims end.\nNearest saved month; no interpolation.";
        }
        // Index 3 is the median. It alone carries envelope bounds, taken from levels 0 and 6, and
        // gets its own flags. The outer pairs get style values 5, 2 and 3, and the median gets 0,
        // matching the subtitle's 1/99, 5/95 and 20/80 pairs.
        ChartSeries S(double p, int i) => new($"p{100d * p:0}", rows.Select(row => new ChartSample(row.Month,
            Value(row, i), i == 3 ? Value(row, 0) : null, i == 3 ? Value(row, 6) : null, Detail(row))).ToArray(),
            i is 0 or 6 ? 5 : i is 1 or 5 ? 2 : i is 2 or 4 ? 3 : 0, false, i == 3, false, i != 3);
        var series = LifecycleReporting.FanLevels.Select(S).ToList();
        // The dated target line is added only for funding ratios outside asset_only mode. At least
        // one month must have funding available, and lifecycle options must be active.
        if (measure == PathMeasure.FundingRatio && c.Mode != "asset_only" &&
            rows.Any(row => row.FundingAvailableProbability > 0) && LifecycleOptions.Active(study.Input))
            series.Add(new ChartSeries("Dated funding target", rows.Select(row => new ChartSample(row.Month,
                LifecycleOptions.FundingTarget(study.Input, row.Month), null, null, "")).ToArray(), 1, true, false, false, true));
        return new ChartSpec(name + " fan chart", $"{policy.Policy.Name} · {model} · independent validation · percentile pairs 1/99, 5/95, 20/80; median 50",
            "Months after as-of date", measure == PathMeasure.FundingRatio ? "Net assets / remaining claims" : $"{name} ({c.Currency})",
            ChartScale.Months, measure == PathMeasure.FundingRatio ? ChartScale.Number : ChartScale.Money)
        {
            Series = series.ToArray(), SharedHover = true, Horizon = c.Horizon,
            Reference = measure == PathMeasure.FundingRatio && !LifecycleOptions.Active(study.Input) ? c.Number("target_funding_ratio") : null,
            ReferenceLabel = "Funding target",
            EmptyMessage = "Funding ratios are unavailable when there are no remaining claims. Choose net assets or real surplus."
        };
    }

    /// <summary>
    /// Plots each glidepath stage's weighted reward and weighted risk at its end month, read from
    /// the training or validation lifecycle metrics.
    /// </summary>
    static ChartSpec LifecycleObjective(StudyResult study, int policyIndex, string model, bool training)
    {
        var policy = study.Policies[policyIndex];
        var rows = ((training ? policy.Training : policy.Validation)?.LifecycleMetrics ?? Array.Empty<LifecycleMetric>())
            .Where(m => m.Model == model).OrderBy(m => m.EndMonth).ToArray();
        // Stage weights are normalised by this total, so weights 1, 1 and 2 become 0.25, 0.25 and
        // 0.5. A zero total makes the double division give NaN or infinity.
        double total = study.Input.Glidepath!.Sum(s => s.ObjectiveWeight);
        ChartSample[] Samples(bool risk) => rows.Select(m =>
        {
            // Each metric is matched to its stage by start month, and Single throws unless exactly
            // one stage starts there.
            var stage = study.Input.Glidepath!.Single(s => s.StartMonth == m.StartMonth);
            double weight = stage.ObjectiveWeight / total;
            // Policies with the kl_dro uncertainty mode plot the robust reward. All others plot
            // the mean reward.
            double raw = policy.Policy.UncertaintyMode == "kl_dro" ? m.RobustReward : m.MeanReward;
            string detail =
                $"Stage [{m.StartMonth}, {m.EndMonth}) · {m.ObjectiveMode}\n" +
                $"Mean reward: {m.MeanReward:G8}; risk: {m.Risk:G8}\n" +
                $"Mean gain since as-of: {m.MeanGain:P3}; loss CVaR: {m.LossCvar:P3}\n" +
                $"Risk multiplier: {stage.RiskMultiplier:G4}; objective weight: {weight:P2}\n" +
                $"Return floor: {stage.MinimumExpectedGain}; CVaR ceiling: {stage.MaximumLossCvar}\n" +
                "These are dated, cumulative objective components with user-chosen scaling. Subtract reward from risk and sum dates for the model's stage loss; global penalties are additional.";
            // Risk is scaled as weight × risk aversion (1 when unset) × stage multiplier × risk.
            // For example, 0.25 × 2 × 1.5 × 0.04 gives 0.03.
            return new ChartSample(m.EndMonth, weight * (risk ? (policy.Policy.RiskAversion ?? 1) * stage.RiskMultiplier * m.Risk : raw), Detail: detail);
        }).ToArray();
        return new ChartSpec("Objective: lifecycle stage components", $"{policy.Policy.Name} · {model} · {(training ? "Training" : "Independent validation")} · user-weighted stage contributions", "Stage end month", "Weighted objective contribution", ChartScale.Months, ChartScale.Number)
        {
            Series = new[] { new ChartSeries("Reward contribution", Samples(false)), new ChartSeries("Risk contribution", Samples(true), 1) },
            Horizon = study.Input.Settings.Horizon,
            EmptyMessage = "Enable lifecycle_enabled and supply Glidepath stages to view dated objectives."
        };
    }

    /// <summary>
    /// Draws the funded mix of a lifecycle controller's precommitted stage targets through time,
    /// with cumulative risk at each stage end on a right-hand axis.
    /// </summary>
    static ChartSpec LifecycleAllocation(StudyResult study, int policyIndex, string model, string perspective,
        string measure, double confidence, bool training, string? groupingColumn = null)
    {
        var policy = study.Policies[policyIndex];
        var stages = study.Input.Glidepath!;
        // Any policy whose controller is not a LifecycleController gets an empty chart with
        // guidance.
        if (policy.Policy.Controller is not LifecycleController controller)
            return new ChartSpec("Lifecycle allocation", policy.Policy.Name, "Months", "Positive funded mix",
                ChartScale.Months, ChartScale.Percent)
            {
                EmptyMessage = "Select Lifecycle / glidepath to see the precommitted allocation through time."
            };
        // controller.Target is called with each stage index from 0 upward, giving one NAV weight
        // vector per stage.
        double[][] targets = Enumerable.Range(0, stages.Length).Select(controller.Target).ToArray();
        double[][] shares = targets.Select(LifecycleReporting.FundedShares).ToArray();
        // There is one more date than there are stages, because the horizon is appended. Starts of
        // 0, 60 and 120 with a 240-month horizon give dates 0, 60, 120 and 240.
        double[] dates = stages.Select(s => (double)s.StartMonth).Append(study.Input.Settings.Horizon).ToArray();
        var profiles = ((training ? policy.Training : policy.Validation)?.RiskProfiles ?? Array.Empty<RiskProfile>())
            .Where(p => p.Model == model && p.Perspective == perspective).ToArray();

        string Detail(int index)
        {
            // The final date is clamped to the last stage, so the horizon point repeats that
            // stage's targets and draws the last stage flat to the end.
            int i = Math.Min(index, stages.Length - 1);
            return $"Stage [{stages[i].StartMonth}, {LifecycleOptions.EndMonth(study.Input, i)}) · {stages[i].ObjectiveMode}\n" +
                string.Join("\n", study.Input.Assets.Select((a, k) => $"{a.Label}: NAV {targets[i][k]:P2}; funded mix {shares[i][k]:P2}")) +
                "\nPrecommitted targets, not drifted holdings. Risk line is cumulative risk at each stage end, shown on a separate axis.";
        }
        return new ChartSpec("Precommitted lifecycle allocation",
            $"{policy.Policy.Name} · {model} · {perspective} · {(training ? "Training" : "Validation")} · NAV weights in details",
            "Months after as-of date", "Positive funded mix · 100%", ChartScale.Months, ChartScale.Percent)
        {
            Stacks = AssetCatalog.For(study.Input).Buckets(groupingColumn).Select((bucket, k) => new ChartStack(bucket.Label,
                dates.Select((month, j) => new ChartSample(month, bucket.Indices.Sum(a => shares[Math.Min(j, stages.Length - 1)][a]), Detail: Detail(j))).ToArray(), k, true)).ToArray(),
            RightSeries = new[] { new ChartSeries("Stage-end " + measure, Enumerable.Range(0, stages.Length).Select(i =>
            {
                // The risk is read at each stage's end month. Exactly one profile must exist for
                // that month in this model and perspective, otherwise Single throws.
                int end = LifecycleOptions.EndMonth(study.Input, i);
                var profile = profiles.Single(profile => profile.Month == end);
                return new ChartSample(end, RiskAnalytics.Risk(profile, measure, confidence), Detail: Detail(i));
            }).ToArray(), 0, false) },
            RightLabel = "Cumulative " + measure, FixedMinimum = 0, FixedMaximum = 1
        };
    }

    /// <summary>
    /// A policy counts as feasible only when it passes both the training mandate and the validation
    /// mandate.
    /// </summary>
    static bool Feasible(PolicyResult p) => p.Policy.TrainingFeasible && p.ValidationFeasible;

    static string Status(PolicyResult p) => $"Training mandate: {(p.Policy.TrainingFeasible ? "PASS" : "FAIL")}\nValidation mandate across all models: {(p.ValidationFeasible ? "PASS" : "FAIL")}";
}
