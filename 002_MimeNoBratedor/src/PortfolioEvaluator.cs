/*
 * Simulates a portfolio month by month on every path of every scenario model and turns the path
 * results into probability-weighted metrics, risk profiles, goal hit rates, fan bands and
 * lifecycle stage figures. It can hold fixed weights rebalanced on a month schedule, or ask a
 * controller for new weights at each rebalance. Evaluate builds an Evaluation from that
 * simulation. Objective then reduces the Evaluation to a scalar cost for a given risk aversion,
 * and RiskViolation reduces it to the largest breach of any configured limit. Some objective modes
 * require Evaluate to have captured risk profiles or retained outcome samples first.
 */
namespace MimeNo.Bratedor;

// Evaluates one strategic weight vector, or a rebalancing policy, over all scenario paths.
public sealed class PortfolioEvaluator
{
    /// <summary>
    /// Only stores its three collaborators; all simulation work happens in Evaluate.
    /// </summary>
    public PortfolioEvaluator(StudyInput input, ScenarioSet scenarios, LiabilityEngine liabilities)
    {
        Input = input;
        Scenarios = scenarios;
        Liabilities = liabilities;
    }

    public StudyInput Input { get; }
    public ScenarioSet Scenarios { get; }
    public LiabilityEngine Liabilities { get; }

    /// <summary>
    /// Runs one ledger per path and model and accumulates per-path arrays, then summarises them per
    /// model using that model's normalized path probabilities. With detailed set it also keeps
    /// state samples for fan bands and deficit paths. With a controller it records decision bands
    /// and the policy's linear violation.
    /// </summary>
    public Evaluation Evaluate(
        double[] weights,
        bool detailed = false,
        IAllocationController? controller = null,
        bool captureRisk = false,
        CancellationToken cancellation = default)
    {
        // Rejects bad input before any path runs; controller output is checked the same way at
        // each rebalance.
        ValidateWeights(weights);
        var c = Input.Settings;
        int horizon = c.Horizon;
        int n = weights.Length;
        // Used as both a modulus and a divisor below, so it must be a positive month count.
        int rebalance = c.Integer("rebalance_months");
        // Shortfall and peak-deficit tests run only at these months: the configured checkpoints
        // plus lifecycle stage end months when a glidepath is active. The set removes duplicate
        // months.
        var checkpoints = c.List("checkpoints_months").Select(x => (int)x)
            .Concat(LifecycleOptions.Active(Input) ? LifecycleOptions.EndMonths(Input) : []).ToHashSet();
        var reference = Input.Reference;
        double initial = c.Initial;
        double normalizer = Liabilities.Normalizer;
        // The annual contribution is spread evenly, so 1200 a year becomes 100 each month.
        double monthlyContribution = c.Number("annual_contribution", 0.0) / 12.0;
        // Per-month risk observations are gathered only when some consumer needs them; otherwise
        // the list is empty and the capture steps below do nothing.
        var riskMonths = detailed || captureRisk || InstitutionalOptions.NeedsRiskCapture(c) || LifecycleOptions.Active(Input) ? InstitutionalOptions.RiskMonths(Input) : [];
        var metrics = new List<ModelMetric>();
        var bands = new List<BandRow>();
        var deficitPaths = new List<double[]>();
        var outcomes = new List<ObjectiveSamples>();
        var goals = new List<GoalMetric>();
        var decision = new List<DecisionBand>();
        var risks = new List<RiskProfile>();
        var lifecycle = new List<LifecycleMetric>();
        var fan = new List<FanBandRow>();
        var allocation = new List<AllocationMean>();
        // Liquidity gap and unpaid amounts are reduced to their worst model, and linearity
        // violation to its worst decision.
        double maxGap = 0, maxUnpaid = 0, linearityViolation = 0;
        // Accumulates time- and probability-weighted weights across all models; each model
        // contributes one equal share.
        double[] averageWeights = new double[n];
        // Created only when a controller is present, solely to measure how far each decision
        // departs from the linear policy constraints.
        var policyProblem = controller is null ? null : new PolicyProblem(this, null, cancellation);
        // Ceiling division gives the number of rebalance dates. For example, horizon 125 with
        // rebalance 12 gives (125+11)/12 = 11 dates, at months 0, 12, …, 120.
        int rebalances = (horizon + rebalance - 1) / rebalance;
        // Thins the reported decision bands to about 36 slots. With 120 rebalances the stride is
        // ceil(120/36) = 4, so slots 0, 4, …, 116 are reported, plus the last slot 119.
        int decisionStride = Math.Max(1, (int)Math.Ceiling(rebalances / 36.0));

        for (int m = 0; m < Scenarios.Models.Length; m++)
        {
            var model = Scenarios.Models[m];
            int paths = model.Paths;
            // Path probabilities are renormalized per model, so every mean and quantile below is
            // weighted within that model alone.
            var probability = ProbabilityMath.Normalize(model.Probabilities);
            double Mean(double[] x) => ProbabilityMath.Mean(x, probability);
            double Quantile(double[] x, double level) => RiskAnalytics.Quantile(x, probability, level);
            var net = new double[paths]; var realAssets = new double[paths]; var funding = new double[paths];
            var shortfall = new double[paths]; var missed = new double[paths]; var buffer = new double[paths];
            var arrears = new double[paths]; var costs = new double[paths]; var turnover = new double[paths];
            var utility = new double[paths]; var goalScore = new double[paths]; var fundedAtTarget = new double[paths];
            var retention = new double[paths];
            var margin = new double[paths]; var financing = new double[paths]; var borrowing = new double[paths];
            var financingArrears = new double[paths]; var leverage = new double[paths];
            var assetGain = new double[paths]; var surplusGain = new double[paths];
            var riskByMonth = riskMonths.ToDictionary(month => month, _ => new RiskObservation[paths]);
            var allocationSums = riskMonths.ToDictionary(month => month, _ => new double[n]);
            var goalHits = Input.Goals.Select(_ => new double[paths]).ToArray();
            double goalWeight = Input.Goals.Sum(g => g.Weight);
            // These sample arrays exist only in detailed mode and are indexed by the values
            // model.V returns, for months 0 through horizon.
            var riskSamples = detailed ? new double[paths * (horizon + 1)] : null;
            var bufferSamples = detailed ? new double[paths * (horizon + 1)] : null;
            var z = detailed ? new double[paths * (horizon + 1)] : null;
            var decisionMin = new double[rebalances, n]; var decisionMax = new double[rebalances, n]; var decisionSum = new double[rebalances, n];
            // Minima start at positive infinity so that the first recorded weight always replaces
            // them.
            for (int j = 0; j < rebalances; j++) for (int a = 0; a < n; a++) decisionMin[j, a] = double.PositiveInfinity;

            for (int p = 0; p < paths; p++)
            {
                // Cancellation is polled once per path, not once per month.
                cancellation.ThrowIfCancellationRequested();
                // Each path starts from a fresh ledger holding the initial amount, so no state
                // carries across paths.
                var ledger = new FinancedLedger(Input, initial, reference, 0, 0);
                // Starts from a copy, so the array handed to the ledger and to the controller is
                // not the caller's weights array.
                var active = (double[])weights.Clone();
                var equityLog = new double[n];
                var returns = new double[n];
                double cumulative = 0;
                // Starting points are deflated by month-0 CPI. Surplus uses the engine's initial
                // present value, while excess uses this path's month-0 liability.
                double initialWealth = initial / model.Cpi[model.V(p, 0)];
                double initialSurplus = (initial - Liabilities.InitialPv) / model.Cpi[model.V(p, 0)];
                double initialExcess = (initial - model.Liability[model.V(p, 0)]) / model.Cpi[model.V(p, 0)];
                // Peaks start at the initial real values, so drawdowns are measured from the start
                // as well as from later highs.
                double paidReal = 0, contributedReal = 0, peakWealth = initialWealth, peakSurplus = initialSurplus,
                       assetDrawdown = 0, surplusDrawdown = 0, assetShortfall = 0, peakDeficit = 0;
                if (detailed) { riskSamples![model.V(p, 0)] = initial; bufferSamples![model.V(p, 0)] = model.Liability[model.V(p, 0)]; z![model.V(p, 0)] = initialExcess; }
                for (int t = 0; t < horizon; t++)
                {
                    // Rebalancing happens at month 0 and every rebalance_months after it.
                    if (t % rebalance == 0)
                    {
                        // Weights after market drift, not the target weights; the controller sees
                        // these.
                        double[] observedWeights = ledger.CurrentWeights(active);
                        if (controller is not null)
                        {
                            // The observation carries seven state values read from model.States,
                            // plus a copy of the running per-asset log returns so the controller
                            // cannot alter the path's accumulator.
                            var observation = new RebalanceObservation(
                                t, ledger.Assets, ledger.Arrears, model.Liability[model.V(p, t)], model.Cpi[model.V(p, t)],
                                Enumerable.Range(0, 7).Select(k => model.States[model.S(p, t, k)]).ToArray(), observedWeights,
                                cumulative, (double[])equityLog.Clone(), ledger.FinancingArrears);
                            active = controller.Decide(observation, cancellation);
                            ValidateWeights(active);
                            // Keeps the worst linear-constraint breach seen across every decision,
                            // path and model.
                            linearityViolation = Math.Max(linearityViolation, policyProblem!.LinearViolation(active));
                        }
                        for (int a = 0; a < n; a++)
                        {
                            // Because t is a multiple of rebalance here, this gives the exact
                            // decision index: t = 24 with rebalance 12 is slot 2.
                            int slot = t / rebalance;
                            decisionMin[slot, a] = Math.Min(decisionMin[slot, a], active[a]);
                            decisionMax[slot, a] = Math.Max(decisionMax[slot, a], active[a]);
                            decisionSum[slot, a] += probability[p] * active[a];
                            // Each decision is weighted by the months it is held, capped by the
                            // months remaining. With horizon 120, rebalance 12 and two models, a
                            // weight counts probability·w·12/240.
                            averageWeights[a] += probability[p] * active[a] * Math.Min(rebalance, horizon - t) / ((double)horizon * Scenarios.Models.Length);
                            foreach (int riskMonth in riskMonths)
                                if (riskMonth > t) allocationSums[riskMonth][a] += probability[p] * active[a] * Math.Min(rebalance, riskMonth - t) / riskMonth;
                        }
                        // At month 0 the buffer gap is measured against the cash share of the
                        // chosen weights, before the ledger rebalances into them.
                        if (t == 0)
                        {
                            double cashWealth = Math.Max(0,
                                Input.Assets.Select((asset, a) => asset.Kind == "cash" ? active[a] * ledger.Assets : 0).Sum());
                            buffer[p] = Math.Max(model.Buffer[model.V(p, 0)] - cashWealth, 0);
                        }
                        ledger.Rebalance(active);
                    }
                    // equityLog keeps a running sum of each asset's log returns for later
                    // controller observations.
                    for (int a = 0; a < n; a++) { returns[a] = model.LogReturns[model.R(p, t, a)]; equityLog[a] += returns[a]; }
                    // Remembers payments made so far, so that this month's paid amount can be
                    // taken as the difference after Advance.
                    double paidBefore = ledger.PaidPayments;
                    ledger.Advance(returns, model.Payments[p * horizon + t], monthlyContribution, active);
                    // Values after Advance belong to the end of the month, so they are looked up
                    // at month t+1.
                    int month = t + 1; int state = model.V(p, month);
                    double targetRatio = LifecycleOptions.FundingTarget(Input, month);
                    double surplus = ledger.NetAssets, obligationWithArrears = model.Liability[state] + ledger.Arrears;
                    // In asset_only mode the target is the initial amount grown with CPI.
                    // Otherwise it is the funding target ratio times the liability plus arrears.
                    double targetNominal = c.Mode == "asset_only" ? initial * model.Cpi[state] : targetRatio * obligationWithArrears;
                    // Shortfall keeps the worst normalized gap to target across checkpoint months
                    // only.
                    if (checkpoints.Contains(month)) shortfall[p] = Math.Max(shortfall[p], Math.Max(targetNominal - surplus, 0) / normalizer);
                    // Unlike shortfall, the cash buffer gap is tracked in every month.
                    buffer[p] = Math.Max(buffer[p], Math.Max(model.Buffer[state] - ledger.Cash, 0));
                    paidReal += (ledger.PaidPayments - paidBefore) / model.Cpi[state];
                    contributedReal += monthlyContribution / model.Cpi[state];
                    double wealthGain = surplus / model.Cpi[state];
                    double excess = (surplus - obligationWithArrears) / model.Cpi[state];
                    // Adds back cumulative real payments and removes cumulative real
                    // contributions, so paying obligations or receiving contributions does not by
                    // itself move the drawdown timelines.
                    double wealthTimeline = wealthGain + paidReal - contributedReal;
                    double excessTimeline = excess - contributedReal;
                    peakWealth = Math.Max(peakWealth, wealthTimeline); peakSurplus = Math.Max(peakSurplus, excessTimeline);
                    // Asset drawdown is relative to its peak, with a 1e-12 floor to avoid dividing
                    // by zero. Surplus drawdown is divided by the normalizer instead, because the
                    // surplus peak can be zero or negative.
                    assetDrawdown = Math.Max(assetDrawdown, (peakWealth - wealthTimeline) / Math.Max(peakWealth, 1e-12));
                    surplusDrawdown = Math.Max(surplusDrawdown, (peakSurplus - excessTimeline) / normalizer);
                    // Asset shortfall is measured against starting real wealth and scaled by the
                    // nominal initial amount. Peak deficit uses the same target as shortfall but
                    // ignores asset_only mode.
                    if (checkpoints.Contains(month)) { assetShortfall = Math.Max(assetShortfall, Math.Max(initialWealth - wealthTimeline, 0) / initial); peakDeficit = Math.Max(peakDeficit, Math.Max(targetRatio * obligationWithArrears - surplus, 0) / normalizer); }
                    // The funding ratio is NaN when the obligation is at most 1e-8, so it never
                    // divides by a near-zero amount.
                    if (riskByMonth.TryGetValue(month, out var captured)) captured[p] = new RiskObservation((wealthTimeline - initialWealth) / initial, (excessTimeline - initialSurplus) / normalizer, assetDrawdown, surplusDrawdown, assetShortfall, peakDeficit, wealthGain, excess, obligationWithArrears > 1e-8 ? surplus / obligationWithArrears : double.NaN);
                    // Each goal is scored only in its own month. An unrecognised basis counts as a
                    // miss, and goalScore accumulates each goal's share of the total goal weight.
                    for (int goalIndex = 0; goalIndex < Input.Goals.Length; goalIndex++)
                        if (Input.Goals[goalIndex].Month == month)
                        {
                            var goal = Input.Goals[goalIndex];
                            bool hit = goal.Basis switch
                            {
                                "real_assets" => wealthGain >= goal.Target,
                                "real_surplus" => excess >= goal.Target,
                                "funding_ratio" => surplus >= goal.Target * obligationWithArrears,
                                _ => false
                            };
                            goalHits[goalIndex][p] = hit ? 1 : 0;
                            goalScore[p] += goal.Weight / goalWeight * goalHits[goalIndex][p];
                        }
                    if (detailed) { riskSamples![state] = surplus; bufferSamples![state] = obligationWithArrears; z![state] = (surplus - obligationWithArrears) / model.Cpi[state]; }
                    // Holds the sum of this month's log returns over equity-kind assets; the next
                    // rebalance observation receives it.
                    cumulative = equityLog.Select((_, a) => Input.Assets[a].Kind == "equity" ? returns[a] : 0).Sum();
                    // Horizon gains use the same scaling as the risk observations, so they line up
                    // with the horizon risk profiles.
                    if (month == horizon)
                    {
                        assetGain[p] = (wealthTimeline - initialWealth) / initial;
                        surplusGain[p] = (excessTimeline - initialSurplus) / normalizer;
                    }
                }
                int terminal = model.V(p, horizon);
                double terminalObligation = model.Liability[terminal] + ledger.Arrears;
                // Terminal figures are deflated by CPI at the final state, and the obligation
                // includes unpaid arrears.
                net[p] = (ledger.NetAssets - terminalObligation) / model.Cpi[terminal];
                realAssets[p] = ledger.NetAssets / model.Cpi[terminal];
                // Near-zero terminal obligations give NaN. The median step below leaves those
                // paths out.
                funding[p] = terminalObligation > 1e-8 ? ledger.NetAssets / terminalObligation : double.NaN;
                arrears[p] = ledger.Arrears; missed[p] = ledger.MissedPayments; turnover[p] = ledger.Turnover; costs[p] = ledger.Costs;
                fundedAtTarget[p] = ledger.NetAssets >= LifecycleOptions.FundingTarget(Input, horizon) * terminalObligation ? 1 : 0;
                margin[p] = ledger.MarginCalled ? 1 : 0; financing[p] = ledger.FinancingDefaulted ? 1 : 0;
                borrowing[p] = ledger.BorrowingCosts; financingArrears[p] = ledger.FinancingArrears; leverage[p] = ledger.PeakLeverage;
                // Retention flags paths whose real terminal assets fall below utility_floor
                // (default 1e-4) times the initial amount.
                utility[p] = ProbabilityMath.Utility(realAssets[p] / initial, c); retention[p] = realAssets[p] / initial < c.Number("utility_floor", 1e-4) ? 1 : 0;
            }

            foreach (int riskMonth in riskMonths) allocation.Add(new AllocationMean(Scenarios.Names[m], riskMonth, allocationSums[riskMonth]));

            // The effective sample size of the probability weights, not the raw path count, sets
            // the Wilson interval width.
            double cov = ProbabilityMath.EffectiveSize(probability);
            double fundingMean = Mean(fundedAtTarget);
            var fundingTrial = ProbabilityMath.Wilson(fundingMean, cov);
            // Both liquidity measures are normalized model means. Only the worst model reaches
            // WorstGap and WorstUnpaid.
            double cashGap = Mean(buffer) / normalizer; double unpaidMean = Mean(missed) / normalizer;
            maxGap = Math.Max(maxGap, cashGap); maxUnpaid = Math.Max(maxUnpaid, unpaidMean);
            if (detailed) deficitPaths.Add(shortfall);
            // The median is taken over finite funding ratios with their probabilities
            // renormalized, and is null when no path has one.
            var finite = Enumerable.Range(0, paths).Where(p => double.IsFinite(funding[p])).ToArray();
            double? fundingMedian = finite.Length == 0 ? null : RiskAnalytics.Quantile(
                [.. finite.Select(p => funding[p])],
                ProbabilityMath.Normalize([.. finite.Select(p => probability[p])]), 0.5);
            // In asset_only mode the funding probability and its interval are left null. The
            // missed-payment probability counts paths above 1e-8, and the buffer-breach
            // probability counts gaps above 1.
            metrics.Add(new ModelMetric(Scenarios.Names[m], Mean(net), Quantile(net, .05), Quantile(realAssets, .5),
                c.Mode == "asset_only" ? null : fundingMean, c.Mode == "asset_only" ? null : fundingTrial.Lower,
                c.Mode == "asset_only" ? null : fundingTrial.Upper, fundingMedian,
                ProbabilityMath.Cvar(shortfall, probability, c.Number("cvar_confidence")),
                Mean(missed.Select(x => x > 1e-8 ? 1.0 : 0.0).ToArray()), Mean(arrears), Mean(missed),
                Mean(buffer.Select(x => x > 1 ? 1.0 : 0.0).ToArray()), cashGap, Mean(turnover), Mean(costs),
                null, null, Mean(utility), Mean(goalScore), cov, paths, Mean(retention), Mean(margin), Mean(financing),
                Mean(borrowing), Mean(financingArrears), leverage.Max()));
            // Per-path samples are kept only when the method needs them, for example for the KL
            // DRO cost in Objective.
            if (MethodOptions.NeedsOutcomes(c)) outcomes.Add(new ObjectiveSamples(
                [.. net.Select(v => v / normalizer)], shortfall, utility, goalScore, probability,
                assetGain, surplusGain));
            foreach (int riskMonth in riskMonths)
            {
                // A deterministic seed that is different for each model and risk month, so
                // validation draws can be repeated.
                ulong seed = (ulong)c.Integer("validation_seed") + 7_999_913UL + (ulong)m * 1009 + (ulong)riskMonth * 31;
                // Asset profiles are scaled by the initial amount and surplus profiles by the
                // liability normalizer.
                risks.Add(RiskAnalytics.Profile(Scenarios.Names[m], riskMonth, "asset", riskByMonth[riskMonth], probability, c, initial, detailed, seed, cancellation));
                risks.Add(RiskAnalytics.Profile(Scenarios.Names[m], riskMonth, "surplus", riskByMonth[riskMonth], probability, c, normalizer, detailed, seed, cancellation));
            }
            if (LifecycleOptions.Active(Input))
            {
                for (int stageIndex = 0; stageIndex < Input.Glidepath.Length; stageIndex++)
                {
                    var stage = Input.Glidepath[stageIndex];
                    int end = LifecycleOptions.EndMonth(Input, stageIndex);
                    string perspective = LifecycleOptions.Perspective(stage.ObjectiveMode);
                    // Single requires exactly one captured profile for this model, the stage's end
                    // month and its perspective, and throws otherwise.
                    var profile = risks.Single(v => v.Model == Scenarios.Names[m] && v.Month == end && v.Perspective == perspective);
                    var observed = riskByMonth[end];
                    // A stage owns the goals whose month lies after its start month and no later
                    // than its end month.
                    var stageGoals = Input.Goals.Select((g, i) => (g, i)).Where(x => x.g.Month > stage.StartMonth && x.g.Month <= end).ToArray();
                    double stageGoalWeight = stageGoals.Sum(x => x.g.Weight);
                    // Each path gets a per-path value chosen by the stage's objective mode:
                    // utility, stage goal score, normalized real surplus, or gain from the stage's
                    // perspective.
                    double[] terminal = Enumerable.Range(0, paths).Select(p => stage.ObjectiveMode switch
                    {
                        "expected_utility" => ProbabilityMath.Utility(observed[p].RealAssets / initial, c),
                        "goals" => stageGoalWeight > 0
                            ? stageGoals.Sum(x => x.g.Weight * goalHits[x.i][p]) / stageGoalWeight : 0,
                        "surplus_cvar" => observed[p].RealSurplus / normalizer,
                        _ => perspective == "asset" ? observed[p].AssetGain : observed[p].SurplusGain
                    }).ToArray();
                    double terminalRisk = Mean(terminal);
                    // Under kl_dro the values are negated, passed to the worst-mean search and
                    // negated back, which gives the lowest mean within the KL radius (default
                    // 0.02).
                    double worst = c.Text("uncertainty_mode", "model_set") == "kl_dro"
                        ? -DistributionalRobustness.WorstMean(
                            [.. terminal.Select(v => -v)], probability,
                            c.Number("kl_radius", 0.02)).WorstMean
                        : terminalRisk;
                    // Utility, goals and surplus CVaR stages measure risk as peak deficit.
                    // Drawdown modes use drawdown CVaR, and every other mode uses plain CVaR.
                    string type = stage.ObjectiveMode is "surplus_cvar" or "expected_utility" or "goals"
                        ? "peak_deficit"
                        : stage.ObjectiveMode.EndsWith("max_drawdown_cvar", StringComparison.Ordinal) ? "drawdown_cvar"
                        : "cvar";
                    double risk = stage.ObjectiveMode.EndsWith("variance", StringComparison.Ordinal)
                        ? profile.StandardDeviation * profile.StandardDeviation : RiskAnalytics.Risk(profile, type, c.Number("cvar_confidence"));
                    lifecycle.Add(new LifecycleMetric(Scenarios.Names[m], stage.StartMonth, end, stage.ObjectiveMode,
                        terminalRisk, worst, risk, profile.MeanGain, RiskAnalytics.Risk(profile, "cvar", c.Number("cvar_confidence")),
                        LifecycleOptions.FundingTarget(Input, end)));
                }
            }
            for (int g = 0; g < Input.Goals.Length; g++) goals.Add(new GoalMetric(Scenarios.Names[m], Input.Goals[g].Id,
                Input.Goals[g].Month, Input.Goals[g].Basis, Input.Goals[g].Target, Mean(goalHits[g])));
            // Decision bands are produced only in detailed mode with a controller. The last slot
            // is always kept, and the reported month is slot times rebalance. Because
            // probabilities are normalized, the summed column is already a mean.
            if (detailed && controller is not null)
                for (int rebalanceSlot = 0; rebalanceSlot < rebalances; rebalanceSlot++)
                    if (rebalanceSlot % decisionStride == 0 || rebalanceSlot == rebalances - 1)
                        for (int a = 0; a < n; a++) decision.Add(new DecisionBand(Scenarios.Names[m],
                            rebalanceSlot * rebalance, Input.Assets[a].Id, decisionMin[rebalanceSlot, a],
                            decisionSum[rebalanceSlot, a], decisionMax[rebalanceSlot, a]));
            if (detailed)
            {
                // Fan rows cover months 0 through horizon. Indices 1, 3 and 5 of the seven levels
                // are the 5%, 50% and 95% quantiles used for band rows.
                for (int t = 0; t <= horizon; t++)
                {
                    var av = new double[paths]; var lv = new double[paths]; var zv = new double[paths];
                    var funded = new List<int>();
                    for (int p = 0; p < paths; p++)
                    {
                        int i = model.V(p, t); av[p] = riskSamples![i]; lv[p] = bufferSamples![i]; zv[p] = z![i];
                        if (lv[p] > 1e-8) funded.Add(p);
                    }
                    var q = new[] { .01, .05, .2, .5, .8, .95, .99 };
                    var a = RiskAnalytics.Quantiles(av, probability, q);
                    var zq = RiskAnalytics.Quantiles(zv, probability, q);
                    // Ratio quantiles use only paths whose obligation exceeds 1e-8. When there are
                    // none, all seven entries are null.
                    double?[] fundedQuantiles = funded.Count == 0 ? new double?[q.Length] :
                        [.. RiskAnalytics.Quantiles([.. funded.Select(p => av[p] / lv[p])],
                            ProbabilityMath.Normalize([.. funded.Select(p => probability[p])]), q).Select(v => (double?)v)];
                    // The last field is the probability mass of paths that have a meaningful
                    // funding ratio.
                    fan.Add(new FanBandRow(Scenarios.Names[m], t, a, fundedQuantiles, zq, funded.Sum(p => probability[p])));
                    bands.Add(new BandRow(Scenarios.Names[m], t, a[1], a[3], a[5], RiskAnalytics.Quantile(lv, probability, .5),
                        fundedQuantiles[1], fundedQuantiles[3], fundedQuantiles[5], zq[1], zq[3], zq[5]));
                }
            }
        }

        // Deficit paths and copies of the raw model probabilities are returned only in detailed
        // mode, and outcomes only when some were retained.
        return new Evaluation(metrics.ToArray(), bands.ToArray(), maxGap, maxUnpaid, detailed ? deficitPaths.ToArray() : null,
            outcomes.Count > 0 ? outcomes.ToArray() : null, goals.ToArray(), decision.ToArray(), linearityViolation,
            averageWeights, detailed ? Scenarios.Models.Select(m => (double[])m.Probabilities.Clone()).ToArray() : null,
            risks.ToArray(), lifecycle.ToArray(), fan.ToArray(), allocation.ToArray());
    }

    /// <summary>
    /// Requires one finite weight per asset, with weights summing to one within 1e-7. A weight may
    /// be negative beyond -1e-10 only for a cash asset under leverage, so [1.2, -0.2] with cash
    /// second passes only when leverage is on.
    /// </summary>
    private void ValidateWeights(double[] weights)
    {
        if (weights.Length != Input.Assets.Length || weights.Where((w, a) => !double.IsFinite(w) || (w < -1e-10 &&
                (!InstitutionalOptions.Leverage(Input.Settings) || Input.Assets[a].Kind != "cash"))).Any() ||
            Math.Abs(weights.Sum() - 1) > 1e-7)
            throw new InputException("Weights must be finite and sum to one; only the cash asset can be negative when leverage is enabled.");
    }

    /// <summary>
    /// The cost is minus the objective value plus risk times the model's risk measure, taken for
    /// the worst model unless uncertainty is none. It then adds robustness, reference-deviation,
    /// liquidity-gap and unpaid penalties.
    /// </summary>
    public double Objective(double[] weights, Evaluation evaluation, double risk,
        string? objectiveMode = null, string? uncertaintyMode = null)
    {
        var c = Input.Settings;
        string mode = objectiveMode ?? c.Text("objective_mode", "surplus_cvar");
        string uncertainty = uncertaintyMode ?? c.Text("uncertainty_mode", "model_set");
        if (mode == "lifecycle_schedule")
        {
            // For policies this uses the evaluation's time-averaged weights, and for fixed
            // portfolios the weights themselves.
            var scheduleWeights = evaluation.MeanWeights ?? weights;
            double total = LifecycleOptions.Objective(Input, evaluation, risk, uncertainty);
            if (uncertainty == "parameter_robust")
            {
                double correlation = c.Number("forecast_error_correlation");
                double sum = 0, common = 0;
                // Forecast errors combine as sqrt((1-ρ)Σe² + ρ(Σe)²). With e = 0.1 and 0.1 and ρ =
                // 0.5 that is sqrt(0.01 + 0.02) ≈ 0.173.
                for (int i = 0; i < scheduleWeights.Length; i++) { double e = scheduleWeights[i] * Input.Assets[i].ForecastError; sum += e; common += (1 - correlation) * e * e; }
                double errorNorm = c.Number("parameter_radius", 1) * Math.Sqrt(common + correlation * sum * sum);
                double stageTotalWeight = Input.Glidepath.Sum(s => s.ObjectiveWeight);
                // Each stage's share of the error cost is its objective-weight share times its end
                // month in years. Surplus-perspective stages are rescaled by initial over
                // normalizer.
                total += Input.Glidepath.Select((s, i) => s.ObjectiveWeight / stageTotalWeight * errorNorm
                    * LifecycleOptions.EndMonth(Input, i) / 12 * (LifecycleOptions.Perspective(s.ObjectiveMode) == "asset" ? 1 : c.Initial / Liabilities.Normalizer)).Sum();
            }
            // The unpaid term carries a fixed weight of 100, far above the default liquidity
            // weight of 5.
            return total + c.Number("reference_penalty", .01) * scheduleWeights.Select((w, a) => Math.Pow(w - Input.Assets[a].Reference, 2)).Sum()
                + c.Number("liquidity_penalty", 5) * evaluation.WorstGap + 100 * evaluation.WorstUnpaid;
        }
        // Extended modes read gain and risk from the horizon risk profiles, so the evaluation must
        // have captured them.
        bool assetObjective = mode.StartsWith("asset_", StringComparison.Ordinal);
        bool extended = mode is "asset_cvar" or "terminal_surplus_cvar" or "asset_variance" or "surplus_variance"
            or "asset_max_drawdown_cvar" or "surplus_max_drawdown_cvar";
        RiskProfile Profile(ModelMetric m) =>
            (evaluation.RiskProfiles ?? throw new InputException("This objective requires captured risk profiles."))
            .Single(p => p.Model == m.Model && p.Month == c.Horizon && p.Perspective == (assetObjective ? "asset" : "surplus"));
        double Value(ModelMetric m) => mode switch
        {
            "expected_utility" => m.ExpectedUtility,
            "goals" => m.GoalScore,
            _ when !extended => m.MeanRealSurplus / Liabilities.Normalizer,
            _ => Profile(m).MeanGain
        };
        double Risk(ModelMetric m)
        {
            if (!extended) return m.PeakDeficitCvar;
            if (mode.EndsWith("variance", StringComparison.Ordinal)) return Math.Pow(Profile(m).StandardDeviation, 2);
            return RiskAnalytics.Risk(Profile(m), mode.EndsWith("max_drawdown_cvar", StringComparison.Ordinal) ? "drawdown_cvar" : "cvar", c.Number("cvar_confidence"));
        }
        double modelCost(ModelMetric m) => -Value(m) + risk * Risk(m);
        // Uncertainty mode none scores only the first model; every other mode takes the worst
        // model cost.
        double cost = uncertainty == "none" ? modelCost(evaluation.Metrics[0]) : evaluation.Metrics.Max(modelCost);
        if (uncertainty == "kl_dro")
        {
            // The KL DRO cost replaces the model cost. Each model's worst mean of the negated
            // per-path values is added to that model's risk term, and the largest result is kept.
            // o.Peak is used here only for its path count.
            if (evaluation.Outcomes is null) throw new InputException("KL DRO needs retained objective samples.");
            cost = evaluation.Outcomes.Select((o, m) => DistributionalRobustness.WorstMean(o.Peak.Select((_, p) =>
                -(mode == "expected_utility" ? o.Utility[p] : mode == "goals" ? o.GoalScore[p]
                    : extended ? (assetObjective ? o.AssetGain[p] : o.SurplusChange[p]) : o.Surplus[p])).ToArray(),
                o.Probabilities, c.Number("kl_radius", .02)).WorstMean + risk * Risk(evaluation.Metrics[m])).Max();
        }
        var objectiveWeights = evaluation.MeanWeights ?? weights;
        if (uncertainty == "parameter_robust")
        {
            double correlation = c.Number("forecast_error_correlation");
            double sum = 0, common = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                double e = objectiveWeights[i] * Input.Assets[i].ForecastError;
                common += (1 - correlation) * e * e; sum += e;
            }
            common += correlation * sum * sum;
            // Robustness cost grows linearly with the horizon in years, and surplus objectives are
            // rescaled by initial over normalizer.
            cost += c.Number("parameter_radius", 1) * Math.Sqrt(common) * c.Horizon / 12
                * (assetObjective ? 1 : c.Initial / Liabilities.Normalizer);
        }
        return cost + objectiveWeights.Select((w, a) => Math.Pow(w - Input.Assets[a].Reference, 2)).Sum()
            * c.Number("reference_penalty", .01) + c.Number("liquidity_penalty", 5) * evaluation.WorstGap
            + 100 * evaluation.WorstUnpaid;
    }

    /// <summary>
    /// Returns the largest excess over any active limit, clamped at zero. Each optional limit
    /// applies only when its setting is present, and probability limits compare against the worst
    /// model.
    /// </summary>
    public double RiskViolation(Evaluation evaluation)
    {
        var c = Input.Settings;
        double violation = Math.Max(evaluation.DecisionViolation, Math.Max(RiskBudgets.Violation(evaluation, c),
            LifecycleOptions.Violation(Input, evaluation)));
        if (c.Optional("max_margin_call_probability") is double call)
            violation = Math.Max(violation, evaluation.Metrics.Max(m => m.MarginCallProbability) - call);
        if (c.Optional("max_financing_default_probability") is double financing)
            violation = Math.Max(violation, evaluation.Metrics.Max(m => m.FinancingDefaultProbability) - financing);
        if (c.Optional("max_peak_deficit_cvar") is double peak)
            violation = Math.Max(violation, evaluation.Metrics.Max(m => m.PeakDeficitCvar) - peak);
        if (c.Optional("max_expected_cash_buffer_gap") is double gap) violation = Math.Max(violation, evaluation.WorstGap - gap);
        if (c.Optional("max_expected_unpaid") is double unpaid) violation = Math.Max(violation, evaluation.WorstUnpaid - unpaid);
        return Math.Max(0, violation);
    }
}
