/*
 * Builds and solves one portfolio problem for its configured objective, then checks the result and
 * reports it. Run validates the input, builds the model and obtains a first outcome in the branch
 * for its objective. That outcome may then be replaced by a cheaper-to-trade portfolio from
 * ReduceTradingCost, ReduceIntegerTradingCost or the stage that reduces future trades. All these
 * steps share and change the one BuiltModel: they add SYSTEM rows, overwrite variable costs and
 * fix bounds for a time, and they put the bounds back in finally blocks. A last residual check
 * against five times FeasibilityTolerance rejects any portfolio that breaks a row, bound, integer
 * rule or sector-risk limit.
 */
using System.Diagnostics;
using System.Linq;

namespace MimeNo.Optimiser;

public static class Optimizer
{
    /// <summary>
    /// Multiplies FeasibilityTolerance to give the band within which each risk exposure may move
    /// during the cost reduction; with a tolerance of 1e-6 the band is 1e-5.
    /// </summary>
    public const double TradingCostExposureBand = 10d;

    /// <summary>
    /// The status the user is shown when no portfolio could be built. A numerical failure of the
    /// solver — distinct from every deliberately reported outcome — is said to be what it is, not
    /// styled as a verdict about the model; anything else carries the solver's own status.
    /// </summary>
    public static OptimizationFailure NoPortfolio(SolverOutcome outcome, string message)
        => outcome.Status == "SolveError"
            ? new OptimizationFailure(
                "The solver stopped with a numerical error and found no portfolio. This is a failure "
                + "of the solver, not a sign that the rules cannot be met; the run log has the "
                + "solver's messages.",
                outcome.Status)
            : new OptimizationFailure(message, outcome.Status);

    /// <summary>
    /// Among portfolios no worse on the objective (linearised at the solution) and with every risk
    /// exposure within <see cref="TradingCostExposureBand"/> feasibility tolerances of the
    /// solution's, looks for one with a lower trading cost.
    /// </summary>
    private static SolverOutcome ReduceTradingCost(BuiltModel b, SolverOutcome outcome, string objective,
                                                   Func<SolverOutcome> linearSolve, Action<string> log)
    {
        var p = b.Input;
        var m = b.Model;
        var x = outcome.Values;
        int n = b.Assets.Count;
        // Rows from this index onward are the ones added here, so they can be removed again if the
        // solution is kept.
        int rowCount = m.Rows.Count;
        // For return-to-risk the objective is nonlinear, so its own coefficients are not used: the
        // linearised objective is built only from risk gradients, and a separate row keeps the
        // expected return from falling.
        bool returnOfRisk = objective == "MAX_RETURN_TO_RISK";
        // Only mean-variance weights the risk term by RiskAversion; the pure risk objectives use a
        // weight of 1.
        double aversion = objective == "MAX_MEAN_VARIANCE" ? p.N("RiskAversion") : 1d;
        double band = TradingCostExposureBand * p.N("FeasibilityTolerance");
        // The objective's coefficient on each holding, to which the risk terms' gradients at the
        // solution are added.
        var tradingCost = returnOfRisk ? new double[n] : b.Holdings.Select(v => m.Variables[v].Cost).ToArray();
        // Held at no worse than the level already achieved on the given measure.
        void Preserve(string name, double[] coefficients, bool atMost)
        {
            // A measure with no holding coefficient gives an empty row and nothing to preserve.
            // Otherwise the row is bounded by its value at the solution: above when atMost, below
            // otherwise.
            var row = ModelBuilder.HoldingsCoefficients(b, coefficients);
            if (row.Count == 0)
            {
                return;
            }
            double level = row.Sum(kv => kv.Value * x[kv.Key]);
            m.AddRow(name, row, atMost ? -LinearModel.Infinity : level, atMost ? level : LinearModel.Infinity, "SYSTEM");
        }
        // Each risk exposure is pinned to within the band of its value at the solution. Its
        // gradient, the derivative of aversion × (exposure − toward)², is added to the linear
        // objective. For example, an exposure of 0.03, a benchmark of 0.01, an aversion of 2 and a
        // coefficient of 0.5 add 2 × 2 × 0.02 × 0.5 = 0.04.
        foreach (var c in b.RiskComponents)
        {
            var row = ModelBuilder.HoldingsCoefficients(b, c.Coefficients);
            if (row.Count == 0)
            {
                continue;
            }
            double level = row.Sum(kv => kv.Value * x[kv.Key]);
            m.AddRow("TRADING_COST_EXPOSURE_" + c.Id, row, level - band, level + band, "SYSTEM");
            // Tracking error is measured from the benchmark.
            double toward = objective == "MIN_TRACKING_ERROR" ? c.BenchmarkExposure : 0d;
            for (int i = 0; i < n; i++)
            {
                tradingCost[i] += 2d * aversion * (level - toward) * c.Coefficients[i];
            }
        }
        // The linearised objective may not rise above its value at the solution, so the new
        // portfolio is no worse to first order.
        Preserve("TRADING_COST_OBJECTIVE", tradingCost, atMost: true);
        if (returnOfRisk)
        {
            // Expected return is weighted by market value per unit over Scale and held at least at
            // the solution's level, so cost cannot be saved by giving up return.
            Preserve("TRADING_COST_RETURN", b.Assets.Select(a => a.MarketPerUnit / p.Scale * a.Bond.N("EXPECTED_RETURN_1Y")).ToArray(), atMost: false);
        }
        // The objective becomes pure trading cost, with the same per-unit cost on the buy and the
        // sell of each asset.
        m.ClearObjective();
        for (int i = 0; i < n; i++)
        {
            double c = ModelBuilder.TradingCostPerUnit(b, i);
            m.Variables[b.Sells[i]].Cost = c;
            m.Variables[b.Buys[i]].Cost = c;
        }
        // The original bounds of future and swap variables are captured before they are fixed, so
        // the finally block can restore them whatever the solve does.
        var commitments = b.FutureInstruments.Select(f => f.Variable)
            .Concat(b.Swaps.Select(w => w.Variable)).Distinct()
            .Select(j => ((int Variable, double Lower, double Upper))(j, m.Variables[j].Lower, m.Variables[j].Upper))
            .ToList();
        // Futures and swaps are fixed at the solution's values while the cost is reduced.
        foreach (var (j, _, _) in commitments)
        {
            m.Variables[j].Upper = m.Variables[j].Lower = x[j];
        }
        log($"Looking for the portfolio as good as the solution with the least trading cost.");
        SolverOutcome leveled;
        try
        {
            // The solve runs on the changed model, with its new rows, trading-cost objective and
            // fixed commitments.
            leveled = linearSolve();
        }
        catch (OptimizationFailure e) when (e.Status == "SectorRiskSeparationIncomplete")
        {
            // An incomplete sector-risk separation counts as no cheaper portfolio, and the
            // solution is kept. Other failures propagate once the bounds have been restored.
            leveled = outcome with { HasSolution = false };
        }
        finally
        {
            foreach (var (j, lower, upper) in commitments)
            {
                m.Variables[j].Lower = lower;
                m.Variables[j].Upper = upper;
            }
        }
        // Trading-cost coefficients are cleared so no later stage inherits them as its objective.
        m.ClearObjective();
        double cost = TradingCost(b, x);
        // A new portfolio is accepted only if it satisfies the model's rows within five
        // tolerances, sector risk within one tolerance, and costs strictly less, by more than
        // 1e-12.
        if (leveled.HasSolution
            && Reporting.MaximumResidual(m, leveled.Values) <= p.N("FeasibilityTolerance") * 5d
            && SectorRisk.MaximumViolation(b, leveled.Values) <= p.N("FeasibilityTolerance")
            && TradingCost(b, leveled.Values) < cost - 1e-12)
        {
            log($"Trading cost reduced from {cost * p.Scale:N2} to {TradingCost(b, leveled.Values) * p.Scale:N2} {p.BaseCurrency}.");
            // On success the added rows stay in the model, so Run's final residual check also
            // tests the new portfolio against them. The return-to-risk ratio is recomputed because
            // the holdings changed; for the other objectives the solution's objective value is
            // reported.
            return outcome with
            {
                Values = leveled.Values,
                Objective = returnOfRisk ? NonlinearSolver.ReturnToRisk(b, leveled.Values, Span<double>.Empty) : outcome.Objective,
                Seconds = outcome.Seconds + leveled.Seconds
            };
        }
        // The rows added for the cost reduction are removed again, except in an integer model,
        // where they hold the risk measures for the integer cost reduction that follows.
        if (!m.IsMip)
        {
            // In a continuous model the rows are trimmed back to the count recorded on entry,
            // leaving the model as it was.
            m.Rows.RemoveRange(rowCount, m.Rows.Count - rowCount);
        }
        log("No portfolio as good as the solution costs less to reach; the solution is kept.");
        return outcome;
    }

    /// <summary>
    /// With the integer decisions taken, lowers the trading cost among portfolios no worse on the
    /// trader's objective and on every risk measure (within tolerance).
    /// </summary>
    private static SolverOutcome ReduceIntegerTradingCost(BuiltModel b, SolverOutcome outcome, string objective,
                                                          Func<double> remaining, Action<string> log)
    {
        var p = b.Input;
        var m = b.Model;
        var x = outcome.Values;
        int n = b.Assets.Count;
        // Marks where this method's rows begin, so they can be trimmed if nothing cheaper is
        // found.
        int rowCount = m.Rows.Count;
        // The same five-tolerance residual limit that Run's final check applies.
        double tolerance = p.N("FeasibilityTolerance") * 5d;
        // For the ratio objectives, the linear objective at the ratio reached.
        if (objective is "MAX_BOOK_YIELD" or "MAX_MARKET_YIELD" or "MAX_SPREAD")
        {
            // This resets the model's objective coefficients, which the cap row below then reads.
            ModelBuilder.SetObjective(b, outcome.Objective);
        }
        // The objective currently in the model, as nonzero costs by variable. After
        // ReduceTradingCost the objective has been cleared, so for risk objectives this is empty,
        // no cap is added, and the exposure rows left by that stage preserve the risk instead.
        var objectiveTerms = m.Variables.Select((v, j) => (j, v.Cost))
            .Where(k => k.Cost != 0d).ToDictionary(k => k.j, k => k.Cost);
        if (objectiveTerms.Count > 0)
        {
            // The objective may not exceed its value at the solution by more than a small slack:
            // the smaller of FeasibilityTolerance × 0.01 and FractionalTolerance. With 1e-6 and
            // 1e-8 the slack is 1e-8.
            m.AddRow("PRIMARY_OBJECTIVE_CAP",
                objectiveTerms, -LinearModel.Infinity,
                objectiveTerms.Sum(kv => kv.Value * x[kv.Key])
                + Math.Min(p.N("FeasibilityTolerance") * 0.01, p.N("FractionalTolerance")),
                "SYSTEM");
        }
        // Only trading cost is minimised from here on.
        m.ClearObjective();
        for (int i = 0; i < n; i++)
        {
            double c = ModelBuilder.TradingCostPerUnit(b, i);
            m.Variables[b.Sells[i]].Cost = c;
            m.Variables[b.Buys[i]].Cost = c;
        }
        var commitments = b.FutureInstruments.Select(f => f.Variable)
            .Concat(b.Swaps.Select(w => w.Variable)).Distinct()
            .Select(j => ((int Variable, double Lower, double Upper))(j, m.Variables[j].Lower, m.Variables[j].Upper))
            .ToList();
        // Futures and swaps are fixed at the solution's values while the cost is reduced.
        foreach (var (j, _, _) in commitments)
        {
            // Futures and swaps stay at the solution's values for the netting and the integer
            // solve; the finally block restores them.
            m.Variables[j].Upper = m.Variables[j].Lower = x[j];
        }
        double cost = TradingCost(b, x);
        log($"Looking for the portfolio as good as the solution with the least trading cost (the solution's: {cost * p.Scale:N2} {p.BaseCurrency}), with every integer rule.");
        // The best portfolio starts as the solution itself, and each later step must beat its cost
        // by more than 1e-12.
        var best = x;
        double bestCost = cost;
        // The acceptance test for every candidate: model residual within five tolerances, and
        // sector-risk violation within one.
        bool Within(double[] y) => Reporting.MaximumResidual(m, y) <= tolerance
                                   && SectorRisk.MaximumViolation(b, y) <= p.N("FeasibilityTolerance");
        try
        {
            // Sales of holdings bought back through another asset of the same issue are netted first.
            var net = NetRoundTrips(b, x, Within, remaining, log);
            // Netting is kept only when it actually lowers the cost, not merely when a netted
            // portfolio exists.
            if (net is not null && TradingCost(b, net) < bestCost - 1e-12)
            {
                log($"Sales of holdings bought back through their purchase candidates netted: trading cost {bestCost * p.Scale:N2} to {TradingCost(b, net) * p.Scale:N2} {p.BaseCurrency}.");
                best = net;
                bestCost = TradingCost(b, net);
            }
            // The integer programme of least trading cost, started from the best portfolio so far.
            if (remaining() > 0)
            {
                // HiGHS solves the integer model with the trading-cost objective, warm-started
                // from the best portfolio so far, with progress output off.
                SolverOutcome HoldRows()
                {
                    return HighsSolver.Solve(m, p, remaining(), log, warmStart: best, progress: false);
                }
                SolverOutcome cheaper;
                try
                {
                    // Both the time budget and the sector-risk handling are shared with the rest
                    // of the run through remaining.
                    cheaper = SectorRisk.Solve(b, HoldRows, remaining, log);
                }
                catch (OptimizationFailure e) when (e.Status == "SectorRiskSeparationIncomplete")
                {
                    // A failed separation counts as no solution, so the best portfolio so far
                    // stands.
                    cheaper = outcome with { HasSolution = false };
                }
                // Solver output has to pass the acceptance test itself before it is used.
                if (cheaper.HasSolution && Within(cheaper.Values) && TradingCost(b, cheaper.Values) < bestCost - 1e-12)
                {
                    log($"The integer programme of least trading cost: {bestCost * p.Scale:N2} to {TradingCost(b, cheaper.Values) * p.Scale:N2} {p.BaseCurrency}{(cheaper.ProvenOptimal ? "" : " (the least found in the time left)")}.");
                    best = cheaper.Values;
                    bestCost = TradingCost(b, cheaper.Values);
                }
                else if (!cheaper.HasSolution)
                {
                    log($"The integer programme of least trading cost found no portfolio in the time left ({cheaper.Status}).");
                }
                // Compares references: netting is tried again only when best has been replaced by
                // a portfolio other than the solution.
                if (best != x)
                {
                    var net2 = NetRoundTrips(b, best, Within, remaining, log);
                    if (net2 is not null && TradingCost(b, net2) < bestCost - 1e-12)
                    {
                        log($"Netted again: trading cost {bestCost * p.Scale:N2} to {TradingCost(b, net2) * p.Scale:N2} {p.BaseCurrency}.");
                        best = net2;
                        bestCost = TradingCost(b, net2);
                    }
                }
            }
        }
        finally
        {
            // Restores the future and swap bounds even if a solve throws.
            foreach (var (j, lower, upper) in commitments)
            {
                m.Variables[j].Lower = lower;
                m.Variables[j].Upper = upper;
            }
        }
        m.ClearObjective();
        // On success the added rows remain, so the final check in Run also covers them. Objective
        // and Seconds are carried over from the solution unchanged.
        if (bestCost < cost - 1e-12)
        {
            log($"Trading cost reduced from {cost * p.Scale:N2} to {bestCost * p.Scale:N2} {p.BaseCurrency}.");
            return outcome with { Values = best };
        }
        // The rows added for the cost reduction are removed again.
        m.Rows.RemoveRange(rowCount, m.Rows.Count - rowCount);
        // Reached only after the rows added here have been trimmed.
        log("No portfolio as good as the solution costs less to reach; the solution is kept.");
        return outcome;
    }

    /// <summary>
    /// Where a holding is sold while another asset of the same issue, with the same market price
    /// per unit and lot size, is bought, reduces both trades by their common amount, fixes the
    /// quantities and integer variables and solves again. Returns the last netted portfolio that
    /// passes the check, or null when none does.
    /// </summary>
    private static double[]? NetRoundTrips(BuiltModel b, double[] x, Func<double[], bool> passes,
                                           Func<double> remaining, Action<string> log)
    {
        var p = b.Input;
        var m = b.Model;
        int n = b.Assets.Count;
        // Maps each variable name to the first index that carries it, compared ordinally, so lot
        // and buy-side variables can be found by name.
        var index = m.Variables.Select((v, j) => (v.Name, j)).GroupBy(t => t.Name)
                     .ToDictionary(g => g.Key, g => g.First().j, StringComparer.Ordinal);
        // Returns -1 when the model has no variable of that name.
        int Ix(string name) => index.GetValueOrDefault(name, -1);
        // The lot size in holding units, MIN_INCREMENT over UnitNominal, used only when the asset
        // has a lot-count variable; 0 means no lot rounding. A MIN_INCREMENT of 1000 with a
        // UnitNominal of 100 gives 10 units per lot.
        double Lots(int i) => Ix("LOTS_" + b.Assets[i].Bond.Id) < 0
            ? 0d
            : b.Assets[i].Bond.N("MIN_INCREMENT") / b.Assets[i].UnitNominal;
        // Pairs of a sold holding and a bought asset of the same issue.
        string Issue(int i) => b.Assets[i].Bond.T("ID_ISIN");
        // Assets are grouped by ISIN, ignoring case. Each asset being sold is paired with every
        // other asset in the group that is being bought, if the two have equal market price per
        // unit (relative 1e-12) and equal lot size. One sale can appear in several pairs.
        var pairs = new List<(int Held, int Settled)>();
        foreach (var group in Enumerable.Range(0, n).GroupBy(Issue, StringComparer.OrdinalIgnoreCase))
        {
            foreach (int h in group.Where(i => x[b.Sells[i]] > 1e-9))
            {
                foreach (int pi in group.Where(i => i != h && x[b.Buys[i]] > 1e-9))
                {
                    if (Math.Abs(b.Assets[h].MarketPerUnit - b.Assets[pi].MarketPerUnit) <= 1e-12 * Math.Abs(b.Assets[h].MarketPerUnit)
                        && Math.Abs(Lots(h) - Lots(pi)) <= 1e-15)
                    {
                        pairs.Add((h, pi));
                    }
                }
            }
        }
        if (pairs.Count == 0)
        {
            // With nothing to net, null tells the caller that no netted portfolio exists.
            return null;
        }
        // Each pair is netted in turn while time remains; a netting is kept only if the solved
        // portfolio passes the check.
        double[]? net = null;
        // Accepted nettings carry forward, so each pair is tried on the last accepted portfolio,
        // not on the original.
        var candidate = (double[])x.Clone();
        int done = 0;
        foreach (var (h, pi) in pairs)
        {
            if (remaining() <= 0)
            {
                break;
            }
            var trial = (double[])candidate.Clone();
            // The common amount is the smaller of the sale and the purchase. If an earlier netting
            // has used one of them up, the amount is about zero and the pair is skipped.
            double amount = Math.Min(trial[b.Sells[h]], trial[b.Buys[pi]]);
            // In lots of the holding's issue.
            if (Lots(h) > 0)
            {
                // Rounds down to whole lots, with 1e-9 absorbing rounding error. An amount of
                // 29.99999999999 with a lot of 10 gives floor(3.000000001) × 10 = 30; an amount of
                // 25 gives 20.
                amount = Math.Floor(amount / Lots(h) + 1e-9) * Lots(h);
            }
            if (amount <= 1e-12) continue;
            // The holding keeps the amount it would have sold, and the bought asset ends that much
            // lower. The issue's total holding therefore stays the same while both trades shrink.
            trial[b.Holdings[h]] += amount;
            trial[b.Sells[h]] -= amount;
            trial[b.Holdings[pi]] -= amount;
            trial[b.Buys[pi]] -= amount;
            foreach (int j in new[] { b.Sells[h], b.Buys[pi] })
            {
                // Residue below 1e-12 is snapped to zero so the trade switches and buy side set
                // below read it as no trade.
                if (Math.Abs(trial[j]) < 1e-12)
                {
                    trial[j] = 0d;
                }
            }
            // The integer variables are set to agree with the netted quantities: lot counts,
            // holding and trade switches and the buy side.
            for (int k = 0; k < n; k++)
            {
                string bondId = b.Assets[k].Bond.Id;
                double transacting = trial[b.Buys[k]] + trial[b.Sells[k]];
                int lots = Ix("LOTS_" + bondId);
                if (lots >= 0)
                {
                    // The lot count is recomputed from the netted holding. The divisor is non-zero
                    // here, because Lots returns 0 only when this variable is missing.
                    trial[lots] = Math.Round(trial[b.Holdings[k]] / Lots(k));
                }
                // A holding switch whose bounds are already equal is left at its fixed value.
                if (b.HoldingFlags.Length > k && b.HoldingFlags[k] >= 0
                    && m.Variables[b.HoldingFlags[k]].Lower != m.Variables[b.HoldingFlags[k]].Upper)
                {
                    trial[b.HoldingFlags[k]] = trial[b.Holdings[k]] > 1e-9 ? 1 : 0;
                }
                if (b.TradeFlags.Length > k && b.TradeFlags[k] >= 0)
                {
                    trial[b.TradeFlags[k]] = transacting > 1e-9 ? 1 : 0;
                }
                int side = Ix("BUY_SIDE_" + bondId);
                if (side >= 0)
                {
                    // The buy side is 1 when buying and 0 when selling; with no trade it keeps its
                    // previous value.
                    trial[side] = trial[b.Buys[k]] > 1e-9 ? 1 : trial[b.Sells[k]] > 1e-9 ? 0 : trial[side];
                }
            }
            // The quantities and every integer variable are fixed while the rest is solved again.
            var bounds = new List<(int j, double lower, double upper)>();
            // Saves a variable's bounds before fixing it to the trial value, so the finally block
            // can restore it.
            void Hold(int j)
            {
                bounds.Add((j, m.Variables[j].Lower, m.Variables[j].Upper));
                m.Variables[j].Lower = m.Variables[j].Upper = trial[j];
            }
            // Every quantity and integer variable is fixed, so the solve only settles the
            // remaining continuous variables, such as the fixed futures and swaps and other
            // auxiliaries.
            for (int k = 0; k < n; k++)
            {
                Hold(b.Holdings[k]);
                Hold(b.Buys[k]);
                Hold(b.Sells[k]);
            }
            for (int j = 0; j < m.Variables.Count; j++)
            {
                if (m.Variables[j].Integer != 0)
                {
                    Hold(j);
                }
            }
            double[]? settled;
            try
            {
                // Gets at least 0.001 seconds even when time is out, and its log lines are
                // discarded.
                var solved = HighsSolver.Solve(m, p, Math.Max(0.001, remaining()), _ => { }, progress: false);
                settled = solved.HasSolution ? solved.Values : null;
            }
            finally
            {
                // Bounds are restored whether or not the solve succeeds.
                foreach (var (j, lower, upper) in bounds)
                {
                    m.Variables[j].Lower = lower;
                    m.Variables[j].Upper = upper;
                }
            }
            // A netting that fails the caller's check is dropped, and the candidate stays as it
            // was.
            if (settled is not null && passes(settled))
            {
                candidate = settled;
                net = settled;
                done++;
            }
        }
        if (done > 0)
        {
            log($"Netted {done} of {pairs.Count} holding(s) sold and bought back through their purchase candidates.");
        }
        // The portfolio after the last accepted netting, or null if none passed.
        return net;
    }

    /// <summary>
    /// Per-unit cost times the bought plus sold quantity, summed over assets. The value is in model
    /// units; logs multiply it by Scale to show it in the base currency.
    /// </summary>
    private static double TradingCost(BuiltModel b, double[] x)
        => Enumerable.Range(0, b.Assets.Count).Sum(i => ModelBuilder.TradingCostPerUnit(b, i) * (x[b.Buys[i]] + x[b.Sells[i]]));

    /// <summary>Builds, optimises, checks and reports one configured portfolio problem.</summary>
    public static RunResult Run(PortfolioInput p, Action<string> log, Action<string>? phase = null)
    {
        // Collects every message for the result's log while still passing each one to the caller's
        // log.
        var lines = new List<string>();
        void L(string message)
        {
            lines.Add(message);
            log(message);
        }
        var clock = Stopwatch.StartNew();
        // One time budget, counted from the start of Run and never below zero, is shared by every
        // stage.
        double Remaining() => Math.Max(0, p.N("TimeLimitSeconds") - clock.Elapsed.TotalSeconds);

        phase?.Invoke("Preparing cashflows and sensitivities");
        var validationIssues = InputValidator.Validate(p);
        // Any ERROR aborts the run before a model is built; other severities let it continue.
        if (validationIssues.Any(i => i.Severity == "ERROR"))
        {
            throw new InvalidDataException(string.Join(Environment.NewLine, validationIssues.Where(i => i.Severity == "ERROR").Select(i => i.Message)));
        }
        var bonds = Analytics.Prepare(p);
        var b = ModelBuilder.Build(p, bonds);
        phase?.Invoke("Solving");

        SolverOutcome Linear()
        {
            // Every linear solve in Run goes through sector-risk handling around a HiGHS solve of
            // the full model, with the remaining time.
            return SectorRisk.Solve(b, () => HighsSolver.Solve(b.Model, p, Remaining(), L), Remaining, L);
        }

        // With soft limits, stage 1 minimises the soft-violation costs alone, and only a proven
        // optimum is accepted. A cap row then keeps the soft score within SoftTolerance of that
        // minimum, and the objective is cleared before the main objective is set.
        if (b.SoftCosts.Count > 0)
        {
            foreach (var kv in b.SoftCosts)
            {
                b.Model.Variables[kv.Key].Cost = kv.Value;
            }
            L("Stage 1: minimise the weighted normalised soft-limit violations.");
            var stageOne = Linear();
            if (!stageOne.HasSolution || !stageOne.ProvenOptimal)
            {
                throw NoPortfolio(stageOne, "Soft-limit stage did not reach an optimum. Increase the time limit or simplify the model.");
            }
            b.Model.AddRow("SOFT_PRIORITY_CAP", new Dictionary<int, double>(b.SoftCosts), -LinearModel.Infinity, stageOne.Objective + p.N("SoftTolerance"), "SYSTEM");
            b.Model.ClearObjective();
            L($"Stage 1 minimum soft score = {stageOne.Objective:G12}. Stage 2 preserves this within SoftTolerance.");
        }

        string objective = p.S("Objective");
        SolverOutcome outcome;
        List<ShadowPriceResult> shadows = new();
        Dictionary<(string Id, string Group), (string Side, double Value)> byLimit = new();
        string objectiveUnits = "";
        string shadowNote;
        // The ratio objectives are solved by repeated linear solves: each one uses the current
        // ratio, then the ratio is recomputed from the holdings found. For example, starting at 0,
        // a solution with numerator 4 and denominator 100 gives a residual of 4 and a new ratio of
        // 0.04.
        if (objective is "MAX_BOOK_YIELD" or "MAX_MARKET_YIELD" or "MAX_SPREAD")
        {
            double ratio = 0d;
            SolverOutcome? best = null;
            bool converged = false;
            int maxIterations = (int)p.N("FractionalMaxIterations");
            double tolerance = p.N("FractionalTolerance");
            for (int iteration = 1; iteration <= maxIterations; iteration++)
            {
                ModelBuilder.SetObjective(b, ratio);
                var candidate = Linear();
                if (!candidate.HasSolution)
                {
                    if (best is not null)
                    {
                        // Once a subproblem has been solved, a later failure ends the search with
                        // that portfolio, not with an error.
                        break;
                    }
                    throw NoPortfolio(candidate, "No feasible portfolio was found.");
                }
                best = candidate;
                double denominator = 0d, numerator = 0d;
                for (int i = 0; i < b.Assets.Count; i++)
                {
                    var asset = b.Assets[i];
                    double basis = objective == "MAX_BOOK_YIELD" ? asset.BookPerUnit : asset.MarketPerUnit;
                    // The denominator is book value for book yield and market value otherwise. The
                    // numerator weights each yield or spread, net of the management fee, by the
                    // same value. An OAS of 150 bp with a fee of 20 bp gives 0.015 − 0.002 =
                    // 0.013.
                    denominator += basis * candidate.Values[b.Holdings[i]] / p.Scale;
                    double yieldOrSpread = objective == "MAX_SPREAD" ? asset.Bond.N("OAS_SPREAD_BP") / 10000d
                                  : asset.Bond.N(objective == "MAX_BOOK_YIELD" ? "BOOK_YIELD" : "YLD_YTW");
                    numerator += basis * candidate.Values[b.Holdings[i]] / p.Scale * (yieldOrSpread - asset.Bond.N("MGMT_FEE_BP") / 10000d);
                }
                if (denominator <= 0)
                {
                    // Without a positive denominator no ratio can be formed, so the run stops.
                    throw new OptimizationFailure("Weighted yield denominator is not positive.", "InvalidDenominator");
                }
                // Measured against the ratio used for this solve, before it is updated; it reaches
                // zero once the ratio stops changing.
                double fractionalResidual = numerator - ratio * denominator;
                ratio = numerator / denominator;
                string unit = objective == "MAX_SPREAD" ? $"OAS {ratio * 10000d:F6} bp" : $"yield {ratio:P8}";
                L($"Fractional iteration {iteration}: {unit}, residual {fractionalResidual:G10}.");
                // Convergence needs both a proven optimum and a residual within
                // FractionalTolerance.
                if (candidate.ProvenOptimal && Math.Abs(fractionalResidual) <= tolerance)
                {
                    converged = true;
                    break;
                }
                // An unproven solve or an exhausted time budget ends the search early, and the
                // status then reports it as incomplete.
                if (!candidate.ProvenOptimal || Remaining() <= 0)
                {
                    break;
                }
            }
            if (best is null)
            {
                throw new OptimizationFailure("No fractional subproblem was solved.", "NoSolution");
            }
            // The objective reported is the ratio itself, not the linear subproblem's value.
            outcome = best with { Status = converged ? "OptimalFractional" : "FeasibleFractionalSearchIncomplete", ProvenOptimal = converged, Objective = ratio };
        }
        else if (objective == "MAX_RETURN_TO_RISK")
        {
            // With the objective cleared, the linear solve only finds a feasible starting point
            // for the nonlinear solver.
            b.Model.ClearObjective();
            L("Finding a feasible LP starting portfolio for the nonlinear solve.");
            var lp = Linear();
            if (!lp.HasSolution)
            {
                throw NoPortfolio(lp, "No feasible starting point exists for the nonlinear model.");
            }
            // With no time left, the LP start is returned unproven under its own status; otherwise
            // the nonlinear solver starts from it.
            outcome = Remaining() <= 0 ? lp with { Status = "NonlinearTimeLimit_FeasibleLPStartRetained", ProvenOptimal = false } : NonlinearSolver.Solve(b, lp.Values, Remaining(), L);
        }
        else
        {
            // The objective is set with a ratio of 0 for the remaining objectives.
            ModelBuilder.SetObjective(b, 0);
            // A QP is solved on a reduced continuous model and expanded back to full values. Its
            // objective is divided by the conditioning scale to return to model units. With no
            // solution, Values is empty and the check below throws.
            outcome = b.Model.IsQp
                ? SectorRisk.Solve(b, () =>
                {
                    var reduced = new ContinuousReduction(b, true);
                    L($"Reduced convex QP: {reduced.Model.Variables.Count:N0} free variables. Risk objective scaled by {ContinuousReduction.QuadraticObjectiveScale:N0} for numerical conditioning.");
                    var o = HighsSolver.Solve(reduced.Model, p, Remaining(), L);
                    return o with { Values = o.HasSolution ? reduced.Expand(o.Values) : [], Objective = o.Objective / ContinuousReduction.QuadraticObjectiveScale };
                }, Remaining, L)
                : Linear();
            if (!outcome.HasSolution)
            {
                throw NoPortfolio(outcome, "No feasible portfolio was found. Review hard bounds and the solver log.");
            }
        }

        // Its label is also attached to every limit in the result.
        var objectiveScale = ShadowPrices.ObjectiveScale(b, outcome.Values);
        objectiveUnits = objectiveScale.Label;
        if (ShadowPrices.Available(p, b))
        {
            // Dual values come only from a proven optimum.
            if (!outcome.ProvenOptimal)
            {
                shadowNote = "Shadow prices need a proven optimum; this result is not one.";
            }
            else
            {
                var dualSolution = outcome;
                // An integer model has no duals, so the integer choices are fixed and the model
                // solved again, with at least one second. If that gives nothing, the row duals are
                // nulled and the note says so.
                if (b.Model.IsMip)
                {
                    phase?.Invoke("Pricing the limits");
                    L("Shadow prices: the on/off choices are fixed, lot counts made continuous and the model solved again for its dual values.");
                    dualSolution = ShadowPrices.FixedIntegerDuals(b, outcome.Values,
                        m => HighsSolver.Solve(m, p, Math.Max(1, Remaining()), L))
                        ?? outcome with { RowDuals = null };
                }
                var shadowDuals = dualSolution.RowDuals;
                var shadowColumn = dualSolution.ColumnDuals;
                if (shadowDuals is not null && shadowColumn is not null)
                {
                    (shadows, byLimit) = ShadowPrices.Compute(b, outcome.Values, shadowDuals, shadowColumn);
                    shadowNote = $"Improvement of the objective, in {objectiveUnits}, per unit of each limit relaxed (from the solver's dual values at the optimum{(b.Model.IsMip ? ", with the integer choices fixed and lot counts continuous" : "")}). Limits that do not bind have none.";
                    L($"Shadow prices: {shadows.Count:N0} binding limit(s).");
                }
                else
                {
                    shadowNote = "The solver returned no dual values for this model.";
                }
            }
        }
        else
        {
            shadowNote = "Shadow prices are not available for the quadratic and nonlinear objectives.";
        }

        // The objectives that have risk terms; together with return-to-risk, these get the
        // continuous trading-cost reduction.
        bool risk = objective is "MIN_VARIANCE" or "MIN_TRACKING_ERROR" or "MAX_MEAN_VARIANCE";
        if ((risk || objective == "MAX_RETURN_TO_RISK") && outcome.HasSolution && Remaining() > 0)
        {
            phase?.Invoke("Reducing trading costs");
            // May replace the outcome's values with a cheaper portfolio of equal objective.
            outcome = ReduceTradingCost(b, outcome, objective, Linear, L);
        }
        if (b.Model.IsMip && outcome.HasSolution && Remaining() > 0)
        {
            phase?.Invoke("Reducing trading costs");
            // Runs after the continuous reduction for integer models, including risk objectives,
            // whose exposure rows were kept for it.
            outcome = ReduceIntegerTradingCost(b, outcome, objective, Remaining, L);
        }

        // Stage 3 runs only for proven, continuous, linear objectives with planning on. A cap
        // holds the primary objective. The new objective charges 1 per unit of each future and
        // swap, and 0.0001 times market value per unit over Scale for each bond trade, so future
        // notional dominates and turnover only breaks ties.
        if (p.PlanningEnabled && outcome.ProvenOptimal && !b.Model.IsMip && !risk && objective != "MAX_RETURN_TO_RISK" && Remaining() > 0)
        {
            phase?.Invoke("Reducing unnecessary future trades");
            // For the ratio objectives, the linear objective at the ratio reached.
            if (objective is "MAX_BOOK_YIELD" or "MAX_MARKET_YIELD" or "MAX_SPREAD")
            {
                ModelBuilder.SetObjective(b, outcome.Objective);
            }
            var objectiveTerms = b.Model.Variables.Select((v, i) => (i, v.Cost))
                .Where(k => k.Cost != 0d).ToDictionary(k => k.i, k => k.Cost);
            double currentObjective = objectiveTerms.Sum(k => k.Value * outcome.Values[k.Key]);
            b.Model.AddRow("PRIMARY_OBJECTIVE_CAP", objectiveTerms, -LinearModel.Infinity,
                currentObjective + Math.Min(p.N("FeasibilityTolerance") * 0.01, p.N("FractionalTolerance")),
                "SYSTEM");
            b.Model.ClearObjective();
            foreach (var f in b.FutureInstruments)
            {
                b.Model.Variables[f.Variable].Cost = 1d;
            }
            foreach (var sw in b.Swaps)
            {
                b.Model.Variables[sw.Variable].Cost = 1d;
            }
            for (int i = 0; i < b.Assets.Count; i++)
            {
                foreach (int j in new[] { b.Buys[i], b.Sells[i] })
                {
                    b.Model.Variables[j].Cost = 0.0001 * b.Assets[i].MarketPerUnit / p.Scale;
                }
            }
            L("Stage 3: minimise gross future notional and a small bond-turnover score while retaining the primary optimum within tolerance.");
            SolverOutcome reduced;
            try
            {
                reduced = Linear();
            }
            catch (OptimizationFailure e) when (e.Status == "SectorRiskSeparationIncomplete")
            {
                L("Future trade reduction incomplete. Retaining the verified primary portfolio.");
                reduced = outcome with { HasSolution = false };
            }
            if (reduced.HasSolution && Reporting.MaximumResidual(b.Model, reduced.Values) <= p.N("FeasibilityTolerance") * 5d)
            {
                // Only the values change; objective and status stay from the verified primary
                // solution.
                outcome = outcome with { Values = reduced.Values, Seconds = outcome.Seconds + reduced.Seconds };
            }
        }

        phase?.Invoke("Checking the portfolio");
        // Covers every row now in the model, including the soft, objective and trading-cost caps
        // added by earlier stages, plus sector risk.
        double residual = Math.Max(Reporting.MaximumResidual(b.Model, outcome.Values), SectorRisk.MaximumViolation(b, outcome.Values));
        if (residual > p.N("FeasibilityTolerance") * 5)
        {
            throw new OptimizationFailure($"Candidate failed the independent row/bound/integer check: {residual:G10}.", "ResidualCheckFailed");
        }
        // Run time is measured by the clock started at entry, so it includes validation and
        // preparation.
        var result = Reporting.Create(b, outcome);
        result.Seconds = clock.Elapsed.TotalSeconds;
        result.Log = lines;
        result.ShadowPrices = shadows;
        result.ShadowPriceNote = shadowNote;
        // Binding limits carry their side and shadow price; every limit carries the objective's units.
        result.Constraints = result.Constraints.Select(c => byLimit.TryGetValue((c.Id, c.Group), out var hit)
            ? c with { BindingSide = hit.Side, ShadowPrice = hit.Value, ObjectiveUnits = objectiveUnits }
            : c with { ObjectiveUnits = objectiveUnits }).ToList();
        // Because this message is added to the same list the result already holds, it appears in
        // the returned log.
        L($"Checked all rows, variable bounds and integer values. Maximum normalised residual {residual:G8}.");
        result.Log = lines;
        return result;
    }
}
