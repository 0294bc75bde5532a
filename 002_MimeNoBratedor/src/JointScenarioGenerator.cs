using MathNet.Numerics.Distributions;

namespace MimeNo.Bratedor;

/// <summary>
/// Draws one joint month of the history's columns (the seven state innovations, the equity shock
/// and the asset residuals) by the scenario_generator setting: regime_bootstrap resamples months
/// within a two-state regime chain; gaussian_copula and student_copula keep each column's empirical
/// distribution and join them by the normal-score correlation, the Student copula with a shared
/// chi-square scale of copula_tail_df degrees of freedom; neural_vae draws from the NeuralVae.
/// </summary>
public sealed class JointScenarioGenerator
{
    private readonly string kind;
    private readonly double[,] history;
    private readonly int months, columns;
    private readonly int[][] regimeMonths = [];
    private readonly double[] stay = [];
    private readonly double[][] sorted = [];
    private readonly double[,] cholesky = new double[0, 0];
    private readonly double tailDf;
    private readonly NeuralVae? vae;

    public List<MethodDiagnostic> Diagnostics { get; } = [];

    public JointScenarioGenerator(double[,] joint, Settings settings, CancellationToken cancellation = default)
    {
        history = joint; months = joint.GetLength(0); columns = joint.GetLength(1);
        kind = settings.Text("scenario_generator", "block_bootstrap");
        if (kind == "regime_bootstrap")
        {
            // Regime 0 holds the months whose equity innovation (column 7) is negative, regime 1 the
            // rest, as the engine's starting regime does.
            int Regime(int t) => history[t, 7] < 0 ? 0 : 1;
            regimeMonths = [.. Enumerable.Range(0, 2).Select(r => Enumerable.Range(0, months).Where(t => Regime(t) == r).ToArray())];
            // Transition counts of consecutive months with one added to every cell (Laplace
            // smoothing), so neither regime is absorbing or unreachable.
            var counts = new double[2, 2];
            for (int t = 1; t < months; t++) counts[Regime(t - 1), Regime(t)]++;
            stay = [.. Enumerable.Range(0, 2).Select(r => (counts[r, r] + 1) / (counts[r, 0] + counts[r, 1] + 2))];
            for (int r = 0; r < 2; r++)
            {
                Diagnostics.Add(new("Scenarios", kind, "All", $"Months in regime {r}", regimeMonths[r].Length, r == 0 ? "Negative equity innovation" : "Nonnegative equity innovation"));
                Diagnostics.Add(new("Scenarios", kind, "All", $"Stay probability of regime {r}", stay[r], "Smoothed transition counts of consecutive historical months"));
            }
        }
        else if (kind is "gaussian_copula" or "student_copula")
        {
            sorted = [.. Enumerable.Range(0, columns).Select(k => Enumerable.Range(0, months).Select(t => history[t, k]).Order().ToArray())];
            // Normal scores of the mid-ranks, so tied values (a cash column of zeros) share one
            // score and carry no spurious correlation.
            var scores = new double[months, columns];
            for (int k = 0; k < columns; k++)
                for (int t = 0; t < months; t++)
                {
                    double below = CountBelow(sorted[k], history[t, k], false), upTo = CountBelow(sorted[k], history[t, k], true);
                    scores[t, k] = Normal.InvCDF(0, 1, ((below + upTo) / 2 + .5) / (months + 1));
                }
            var correlation = new double[columns, columns];
            var spread = Enumerable.Range(0, columns).Select(k => Math.Sqrt(Enumerable.Range(0, months).Sum(t => scores[t, k] * scores[t, k]))).ToArray();
            for (int i = 0; i < columns; i++)
                for (int j = 0; j <= i; j++)
                {
                    double s = 0; for (int t = 0; t < months; t++) s += scores[t, i] * scores[t, j];
                    correlation[i, j] = correlation[j, i] = i == j ? 1 : spread[i] < 1e-12 || spread[j] < 1e-12 ? 0 : s / (spread[i] * spread[j]);
                }
            cholesky = LinearAlgebra.Cholesky(correlation, 1e-8);
            tailDf = settings.Number("copula_tail_df", 5);
            var pairs = Enumerable.Range(0, columns).SelectMany(i => Enumerable.Range(0, i).Select(j => Math.Abs(correlation[i, j]))).DefaultIfEmpty(0);
            Diagnostics.Add(new("Scenarios", kind, "All", "Mean absolute normal-score correlation", pairs.Average(), "Rank dependence of the historical months that the copula keeps; generated months are independent"));
            if (kind == "student_copula")
                Diagnostics.Add(new("Scenarios", kind, "All", "Tail degrees of freedom", tailDf, "copula_tail_df: one chi-square scale per month shared by every column"));
        }
        else if (kind == "neural_vae")
        {
            // The first eight columns are the economic factors the VAE's kurtosis band is judged on.
            vae = new NeuralVae(joint, settings, 8, cancellation);
            Diagnostics.AddRange(vae.Diagnostics);
        }
        else throw new InputException($"scenario_generator: unknown generator {kind}.");
    }

    /// <summary>One generated month in the history's columns; the regime is carried across a path's months.</summary>
    public double[] Draw(StableRandom random, ref int regime)
    {
        if (vae is not null) return vae.Draw(random);
        var row = new double[columns];
        if (kind == "regime_bootstrap")
        {
            if (random.Uniform() > stay[regime]) regime = 1 - regime;
            // A regime without historical months draws from the other one.
            var pool = regimeMonths[regime].Length > 0 ? regimeMonths[regime] : regimeMonths[1 - regime];
            int month = pool[random.Next(pool.Length)];
            for (int k = 0; k < columns; k++) row[k] = history[month, k];
            return row;
        }
        var z = Enumerable.Range(0, columns).Select(_ => random.Normal()).ToArray();
        double scale = kind == "student_copula" ? Math.Sqrt(ChiSquare(random, tailDf) / tailDf) : 1;
        for (int k = 0; k < columns; k++)
        {
            double x = 0; for (int j = 0; j <= k; j++) x += cholesky[k, j] * z[j];
            double u = kind == "student_copula" ? StudentT.CDF(0, 1, tailDf, x / scale) : Normal.CDF(0, 1, x);
            row[k] = Quantile(sorted[k], u);
        }
        return row;
    }

    private static int CountBelow(double[] ascending, double value, bool inclusive)
    {
        int count = 0; while (count < ascending.Length && (ascending[count] < value || inclusive && ascending[count] == value)) count++;
        return count;
    }

    /// <summary>
    /// The empirical quantile at the plotting position u·(n+1), interpolated between order
    /// statistics and held at the historical extremes, so no tail is extrapolated.
    /// </summary>
    private static double Quantile(double[] ascending, double u)
    {
        double h = Math.Clamp(u * (ascending.Length + 1) - 1, 0, ascending.Length - 1);
        int i = (int)h; return i + 1 < ascending.Length ? ascending[i] + (h - i) * (ascending[i + 1] - ascending[i]) : ascending[i];
    }

    /// <summary>A chi-square draw as twice a Marsaglia–Tsang gamma draw of shape df/2 (at least 1.5 here).</summary>
    private static double ChiSquare(StableRandom random, double df)
    {
        double d = df / 2 - 1.0 / 3, c = 1 / Math.Sqrt(9 * d);
        while (true)
        {
            double x = random.Normal(), v = 1 + c * x;
            if (v <= 0) continue;
            v = v * v * v;
            if (Math.Log(random.Uniform()) < .5 * x * x + d - d * v + d * Math.Log(v)) return 2 * d * v;
        }
    }
}
