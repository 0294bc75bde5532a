/*
 * Computes weighted statistics over scenario values x and probabilities p, which are indexed
 * together: normalization, mean, effective size, upper-tail CVaR, quantile, a Wilson interval and
 * power utility. Only Normalize rescales p.
 */
namespace MimeNo.Bratedor;

public static class ProbabilityMath
{
    public static double[] Normalize(double[] weights)
    {
        double total = weights.Sum();
        // A non-finite or non-positive total, or any negative or non-finite entry, is rejected.
        // Weights [1, 3] become [0.25, 0.75].
        if (!double.IsFinite(total) || total <= 0 || weights.Any(x => !double.IsFinite(x) || x < 0))
        {
            throw new InputException("Invalid scenario probabilities.");
        }

        return weights.Select(x => x / total).ToArray();
    }

    public static double Mean(double[] x, double[] p)
    {
        double total = 0;
        for (int i = 0; i < x.Length; i++)
        {
            total += x[i] * p[i];
        }
        return total;
    }

    public static double EffectiveSize(double[] p)
    {
        // Equal probabilities over n scenarios give exactly n. Concentrated weights give less.
        return 1.0 / p.Sum(x => x * x);
    }

    public static double Cvar(double[] x, double[] p, double confidence)
    {
        double tail = 1 - confidence;
        double total = 0;

        // Mass is taken from the largest values down until 1 − confidence is used. At confidence
        // 0.9, a value of 10 with p 0.05 and a value of 8 with p 0.1 give (0.5 + 0.4) / 0.1 = 9.
        foreach (int index in Enumerable.Range(0, x.Length).OrderByDescending(i => x[i]))
        {
            double share = Math.Min(tail, p[index]);
            total += share * x[index];
            tail -= share;
            if (tail <= 1e-14) break;
        }

        return total / (1 - confidence);
    }

    public static double Quantile(double[] x, double[] p, double level)
    {
        // Equal weights defer to Maths.Quantile. Otherwise the result is the first ascending value
        // whose cumulative probability reaches the level, and the maximum if rounding leaves the
        // sum short.
        bool equal = p.All(v => Math.Abs(v - 1.0 / p.Length) < 1e-13);

        if (equal)
        {
            return Maths.Quantile(x, level);
        }

        double cumulative = 0;
        foreach (int index in Enumerable.Range(0, x.Length).OrderBy(i => x[i]))
        {
            cumulative += p[index];
            if (cumulative >= level) return x[index];
        }

        return x.Max();
    }

    public static (double Lower, double Upper) Wilson(double probability, double effectiveSize)
    {
        probability = Math.Clamp(probability, 0, 1);
        // z is the two-sided 95% normal quantile, and the effective size stands in for n.
        const double z = 1.959963984540054;
        double denominator = 1 + z * z / effectiveSize;
        double center = (probability + z * z / (2 * effectiveSize)) / denominator;
        double half = z * Math.Sqrt(probability * (1 - probability) / effectiveSize + z * z /
            (4 * effectiveSize * effectiveSize)) / denominator;
        return (Math.Max(0, center - half), Math.Min(1, center + half));
    }

    public static double Utility(double wealthRatio, Settings controls)
    {
        double floor = controls.Number("utility_floor", 0.0001);
        double gamma = controls.Number("utility_gamma", 3);
        // Wealth is floored so low ratios stay finite. Gamma 1 uses the log limit. With gamma 3
        // and wealth 2 the result is (0.25 − 1) / −2 = 0.375.
        double wealth = Math.Max(wealthRatio, floor);

        if (Math.Abs(gamma - 1) < 1e-10)
        {
            return Math.Log(wealth);
        }

        return (Math.Pow(wealth, 1 - gamma) - 1) / (1 - gamma);
    }
}
