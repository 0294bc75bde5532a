/*
 * Builds per-simulation result columns for the life, health, non-life and constant parts of the
 * model. Each column is returned as an SstModuleSimulation that wraps an SstSimulationTable whose
 * "all" column holds the module total. Life and Health scale columns of a shared factor table by
 * exposure or sensitivity, so that table must hold a column under each vector key. Health and
 * Nonlife add a discrete scenario effect to a per-simulation base: CompleteScenarios checks the
 * scenario table and adds a leftover "none" row, and ScenarioSamples draws one effect per
 * simulation. Constants collects fixed amounts that are the same in every simulation.
 */
using MimeNo.Engine.Switzerland.Toolkit;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>Life, health and non-life modules.</summary>
public static class SstInsurance
{
    /// <summary>Complete effect vectors and probabilities.</summary>
    public static SstScenario[] CompleteScenarios(List<SstRow> table, string key)
    {
        // Each row supplies a label, an effect and a probability; the probabilities are summed
        // next to decide what is left for the implicit "none" scenario.
        var scenarios = table.Select(r => new SstScenario(r.Text("label"), r.Num("effect"), r.Num("probability"))).ToArray();
        double probability = scenarios.Sum(s => s.Probability);
        // A NaN or infinite value fails the finiteness test, and a sum of exactly 1 is rejected,
        // so the appended row never gets zero probability; an empty table gives a sum of 0.
        if (probability >= 1 || probability < 0 || scenarios.Any(s => !double.IsFinite(s.Effect) || !double.IsFinite(s.Probability) || s.Probability < 0))
        {
            throw new InvalidDataException($"{key}: the scenario probabilities must be non-negative and their sum strictly below 100%.");
        }
        // The "none" row has effect 0 and takes the remainder, e.g. probabilities 0.02 and 0.03
        // leave 0.95, so the returned probabilities always total 1.
        return [.. scenarios, new("none", 0, 1 - probability)];
    }

    /// <summary>An independent scenario draw for each simulation.</summary>
    public static double[] ScenarioSamples(SstScenario[] scenarios, int n, SstRandom rng, CancellationToken ct)
    {
        // The probabilities are copied once in scenario order, so an index drawn from them maps
        // straight back to the matching scenario.
        var p = scenarios.Select(s => s.Probability).ToArray();
        var y = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Cancellation is polled only when i is a multiple of 8192, including the first draw,
            // which keeps the check off most iterations.
            if ((i & 8191) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            y[i] = scenarios[rng.Category(p)].Effect;
        }

        return y;
    }

    /// <summary>Life module.</summary>
    public static SstModuleSimulation Life(SstModelInput input, SstSimulationTable factors)
    {
        // The correlation matrix is used here only to check names against the exposure vector
        // through SstMarketModel.EnsureNames; it is not used further.
        var m = input.Matrix("correlationLife"); var exposure = input.Vector("exposureLife"); SstMarketModel.EnsureNames(m, exposure, "exposureLife", input);
        var table = new SstSimulationTable(factors.Count); double q = SstNumerics.Quantile(0.995);
        foreach (var e in exposure)
        {
            // Dividing by the 0.995 quantile means a factor sample equal to q yields exactly the
            // exposure, e.g. exposure 10 maps a sample of q to 10.
            double b = e.Value / q;
            // A zero exposure becomes a constant zero column and never reads factors[e.Key], so a
            // factor column is needed only for non-zero exposures.
            if (b == 0)
            {
                table.Constant(e.Key, 0);
            }
            else
            {
                double[] source = factors[e.Key];
                double[] y = new double[factors.Count];
                for (int i = 0; i < y.Length; i++)
                {
                    y[i] = b * source[i];
                }

                table[e.Key] = y;
            }
        }

        // "all" is built from every exposure key, including zero ones, so it is the per-simulation
        // life total.
        table.Sum("all", [.. exposure.Keys]);
        return new(table, factors);
    }

    /// <summary>Health module.</summary>
    public static SstModuleSimulation Health(SstModelInput input, SstSimulationTable factors, int seed, CancellationToken ct)
    {
        var m = input.Matrix("correlationHealth"); var sensitivity = input.Vector("sensitivityHealth"); SstMarketModel.EnsureNames(m, sensitivity, "sensitivityHealth", input);
        var table = new SstSimulationTable(factors.Count);
        foreach (var item in sensitivity)
        {
            // Unlike Life, there is no zero shortcut, so every sensitivity key needs a factor
            // column of factors.Count entries.
            double[] source = factors[item.Key];
            double[] scaled = new double[factors.Count];
            for (int i = 0; i < scaled.Length; i++)
            {
                scaled[i] = item.Value * source[i];
            }

            table[item.Key] = scaled;
        }

        table.Sum("all_beforeScenario", [.. sensitivity.Keys]);
        // The scenario draws use their own random stream, labelled "HealthScenario" with offset 0,
        // so they are independent of the factor samples and of the non-life scenario stream.
        double[] y = ScenarioSamples(CompleteScenarios(input.Table("scenarioHealth"), "scenarioHealth"), factors.Count, new(seed, "HealthScenario", 0), ct);
        for (int i = 0; i < y.Length; i++)
        {
            // The array returned by ScenarioSamples is reused in place, and each scenario effect
            // is added to that simulation's pre-scenario total.
            y[i] += table["all_beforeScenario", i];
        }

        table["all"] = y;
        return new(table, factors);
    }

    /// <summary>Non-life/disaster module.</summary>
    public static SstModuleSimulation Nonlife(SstModelInput input, int n, int seed, CancellationToken ct)
    {
        string mode = input.Text("nonlifeType");
        // A missing add-on reads as NaN and becomes 0; any other value is truncated to an int and
        // shifts both non-life random streams.
        int seedAddon = double.IsNaN(input.Num("nonLifeSeedAddon")) ? 0 : (int)input.Num("nonLifeSeedAddon");
        var random = new SstRandom(seed, "NonLife", seedAddon);
        var table = new SstSimulationTable(n); var y = new double[n];
        // The CY and PY risks are stored negated as constant columns, with a missing value giving
        // 0; they are not added into "all" below.
        table.Constant("CY", -NumOrZero(input, "CYrisk"));
        table.Constant("PY", -NumOrZero(input, "PYrisk"));
        switch (mode)
        {
            case "simulations":
                // A raw double array stored under "nonlifeSimulation" takes precedence; otherwise
                // the "simulation" column of a table of that name is read.
                double[] sample = (input.Objects.TryGetValue("nonlifeSimulation", out object? o) && o is double[] d ? d : input.Table("nonlifeSimulation").Select(r => r.Num("simulation")).ToArray());
                if (sample.Length == 0)
                {
                    throw new InvalidDataException("The non-life simulation vector is empty.");
                }

                // With more simulations than samples, entries are drawn with replacement;
                // otherwise the first n entries of a random permutation are taken, so no entry
                // repeats (e.g. 1000 samples and n = 500 give 500 distinct entries).
                if (n > sample.Length)
                {
                    for (int i = 0; i < n; i++)
                    {
                        y[i] = sample[random.NextInteger(sample.Length)];
                    }
                }
                else
                {
                    var order = random.Permutation(sample.Length);
                    for (int i = 0; i < n; i++)
                    {
                        y[i] = sample[order[i]];
                    }
                }

                break;

            case "lognormal parameters":
                double mu = input.Num("nonlifeMu"), sigma = input.Num("nonlifeSigma");
                if (!double.IsFinite(mu) || !double.IsFinite(sigma) || sigma < 0)
                {
                    throw new InvalidDataException("The non-life lognormal μ and σ are required; σ must be non-negative.");
                }

                // This is the mean of a lognormal with these parameters, e.g. μ = 0 and σ = 0 give
                // mean 1.
                double mean = Math.Exp(mu + (sigma * sigma / 2));
                for (int i = 0; i < n; i++)
                {
                    if ((i & 8191) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    // Each draw is centred on that mean and negated, so a loss larger than
                    // expected becomes a negative result; with σ = 0 every value is 0.
                    y[i] = -(Math.Exp(mu + (sigma * random.Normal())) - mean);
                }

                break;

            case "cumulative distribution function":
                var distribution = input.Table("nonlifeCDF");
                if (distribution.Count == 0)
                {
                    throw new InvalidDataException("The non-life distribution function is empty.");
                }
                var mass = new double[distribution.Count];
                double last = 0;
                for (int i = 0; i < distribution.Count; i++)
                {
                    double value = distribution[i].Num("cdf");
                    // The probability of each row is its step up from the previous cdf value, e.g.
                    // cdf 0.2, 0.7, 1.0 give masses 0.2, 0.5, 0.3; the first row's mass is its own
                    // cdf value.
                    mass[i] = value - last;
                    if (value < last || value < 0 || value > 1)
                    {
                        throw new InvalidDataException("The non-life distribution function must increase from zero to one.");
                    }

                    last = value;
                }

                // The comparison with 1 is exact, so a final cdf that differs from 1 only by
                // rounding is rejected.
                if (last != 1)
                {
                    throw new InvalidDataException("The non-life distribution function must end at one.");
                }

                for (int i = 0; i < n; i++)
                {
                    // Each simulation takes the "x" value of the row drawn by mass.
                    y[i] = distribution[random.Category(mass)].Num("x");
                }

                break;
            case "no nonlife risk":
                // In this mode y stays all zeros, so only the scenario effects reach "all".
                break;
            default:
                throw new InvalidDataException($"Unknown non-life mode {mode}.");
        }

        table["all_beforeScenario"] = y;
        var scenario = CompleteScenarios(input.Table("scenarioNL"), "scenarioNL");
        // The non-life scenario stream shares the seed add-on but uses its own label, so it
        // differs from the stream that drew the base values.
        double[] total = ScenarioSamples(scenario, n, new(seed, "NonLifeScenario", seedAddon), ct);
        for (int i = 0; i < n; i++)
        {
            total[i] += y[i];
        }

        table["all"] = total;
        // No factor table is returned, since this module does not draw on the shared factors.
        return new(table, null);
    }

    /// <summary>Expected results and constant effects.</summary>
    public static SstModuleSimulation Constants(SstModelInput input, int n)
    {
        var table = new SstSimulationTable(n);
        // Each row's return times its exposure is summed, and the total is scaled by
        // expectedFinancialResultFactor.
        table.Constant("expectedFinancialResult", input.Table("expectedFinancialResultTable").Sum(r => r.Num("return") * r.Num("exposure")) * input.Num("expectedFinancialResultFactor"));
        table.Constant("expectedInsuranceResult", input.Num("expectedInsuranceResult"));
        // The column holds the negation of going-concern minus run-off plus the additional
        // effects; e.g. 100, 80 and 5 give -25.
        table.Constant("additionalEffects", -(input.Num("RTK_goingConcern") - input.Num("RTK_runOff") + input.Num("additionalEffectsOnTC")));
        // Only the cost-of-capital value falls back to 0 when it is missing; NaN in the other
        // inputs carries through into "all".
        table.Constant("effectCoC", double.IsNaN(input.Num("value_CoC")) ? 0 : input.Num("value_CoC"));
        table.Constant("effectRAK", -input.Num("value_RAK"));
        // Every column here is constant, so its first entry stands for all simulations; "all" does
        // not exist yet when the sum is taken, so it does not count itself.
        table.Constant("all", table.Columns.Values.Sum(v => v[0]));
        return new(table, null);
    }

    /// <summary>
    /// Input.Num yields NaN for a missing value, and this helper turns that into 0.
    /// </summary>
    private static double NumOrZero(SstModelInput input, string key)
    {
        double value = input.Num(key);
        return double.IsNaN(value) ? 0 : value;
    }
}
