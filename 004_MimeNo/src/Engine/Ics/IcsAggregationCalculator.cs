namespace MimeNo.Engine.Ics;

/// <summary>The ICS aggregations of the adopted 2024 standard: the interest rate risk across currencies
/// and the top level (Table 34) across life, non-life, catastrophe, market and credit.</summary>
public static class IcsAggregationCalculator
{
    /// <summary>Interest rate risk: the sum of the mean-reversion losses plus the level losses (the worse of
    /// up and down in each currency, floored at 0) with the currencies correlated at 75%, not below 0.</summary>
    public static double InterestRate(IReadOnlyList<double> meanReversion, IReadOnlyList<double> levelUp, IReadOnlyList<double> levelDown)
    {
        if (meanReversion.Concat(levelUp).Concat(levelDown).Any(x => !double.IsFinite(x)))
            throw new InvalidOperationException("ICS interest rate risk: a currency loss is non-finite; review the exposure sizes and pricing inputs.");
        // For example, level losses of 30 and 40 in two currencies give √(30² + 40² + 2 × 0.75 × 30 × 40) ≈ 63.7.
        var level = levelUp.Zip(levelDown, (up, down) => Math.Max(0, Math.Max(up, down))).ToArray();
        double sum = 0;
        for (int i = 0; i < level.Length; i++)
            for (int j = 0; j < level.Length; j++)
                sum += level[i] * level[j] * (i == j ? 1 : IcsCalibration2024.InterestCurrencyCorrelation);
        return Math.Max(0, meanReversion.Sum() + Math.Sqrt(sum));
    }

    /// <summary>The Table 34 aggregation of life, non-life, catastrophe, market and credit risk.</summary>
    public static double TopLevel(double life, double nonLife, double catastrophe, double market, double credit)
        => IcsCalculationMath.Aggregate(new[] { life, nonLife, catastrophe, market, credit }, IcsCalibration2024.TopLevelCorrelation);
}
