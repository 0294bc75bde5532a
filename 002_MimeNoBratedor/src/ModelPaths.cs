namespace MimeNo.Bratedor;

/// <summary>
/// The simulated paths of one economic model, held in flat path-major arrays: monthly log returns
/// by path, month and asset; the seven economic states, CPI, liability value and cash-buffer need
/// by path and month 0..Horizon; and the payments due by path and month.
/// </summary>
public sealed class ModelPaths
{
    public const int StateCount = 7;

    public ModelPaths(int paths, int horizon, int assets)
    {
        Paths = paths; Horizon = horizon; Assets = assets;
        LogReturns = new double[paths * horizon * assets];
        States = new double[paths * (horizon + 1) * StateCount];
        Cpi = new double[paths * (horizon + 1)]; Liability = new double[paths * (horizon + 1)]; Buffer = new double[paths * (horizon + 1)];
        Payments = new double[paths * horizon];
        // Paths start equally likely; entropy pooling replaces the weights.
        Probabilities = [.. Enumerable.Repeat(paths == 0 ? 0 : 1.0 / paths, paths)];
    }

    public int Paths { get; }
    public int Horizon { get; }
    public int Assets { get; }
    /// <summary>The model's long-run inflation level for liability indexation; null uses the study's.</summary>
    public double? InflationLevel { get; init; }
    public double[] LogReturns { get; }
    public double[] States { get; }
    public double[] Cpi { get; }
    public double[] Liability { get; }
    public double[] Buffer { get; }
    /// <summary>Payments due in month t+1 of path p, at index p*Horizon+t.</summary>
    public double[] Payments { get; }
    public double[] Probabilities { get; set; }
    /// <summary>Summed log returns of each rebalance period, by path, period and asset; set by PrepareCumulative.</summary>
    public double[] PeriodLogReturns { get; private set; } = [];
    public int Periods { get; private set; }

    public int R(int path, int month, int asset) => (path * Horizon + month) * Assets + asset;
    public int S(int path, int month, int state) => (path * (Horizon + 1) + month) * StateCount + state;
    public int V(int path, int month) => path * (Horizon + 1) + month;
    public int P(int path, int period, int asset) => (path * Periods + period) * Assets + asset;

    /// <summary>
    /// Sums the monthly log returns over each rebalance period (the last one cut at the horizon),
    /// once the returns are final.
    /// </summary>
    public void PrepareCumulative(int rebalanceMonths)
    {
        Periods = (Horizon + rebalanceMonths - 1) / rebalanceMonths;
        PeriodLogReturns = new double[Paths * Periods * Assets];
        for (int p = 0; p < Paths; p++)
            for (int month = 0; month < Horizon; month++)
                for (int a = 0; a < Assets; a++) PeriodLogReturns[P(p, month / rebalanceMonths, a)] += LogReturns[R(p, month, a)];
    }
}
