/*
 * Supplies shared numerics: tenor interpolation weights, a dot product, a tail mean (CVaR), a
 * quantile, a Wilson interval, and a seeded generator whose sequence depends only on its seed.
 * Everything is stateless except the generator, whose state advances on every draw.
 */
namespace MimeNo.Bratedor;

/// <summary>Deterministic numerics and an explicitly reproducible pseudorandom source.</summary>
public static class Maths
{
    public static readonly double[] Tenors = [2, 5, 10, 20, 30];

    /// <summary>Linear weights on the standard tenors, clamped at the two-to-30 year range.</summary>
    public static double[] Interpolation(double years)
    {
        var weights = new double[5];
        if (years <= 2) weights[0] = 1;
        else if (years >= 30) weights[4] = 1;
        else for (int i = 0; i < 4; i++) if (years <= Tenors[i + 1])
            { weights[i + 1] = (years - Tenors[i]) / (Tenors[i + 1] - Tenors[i]); weights[i] = 1 - weights[i + 1]; break; }
        return weights;
    }
    public static double Dot(double[] x, double[] y) { double s = 0; for (int i = 0; i < x.Length; i++) s += x[i] * y[i]; return s; }

    /// <summary>CVaR as the exact equal-probability mean of the loss tail.</summary>
    public static double Cvar(double[] values, double confidence)
    {
        if (values.Length == 0 || confidence <= 0 || confidence >= 1) throw new ArgumentException("Invalid CVaR arguments.");
        // Losses are sorted largest first; with 10 values at 0.95 confidence, expected is 0.5 and
        // whole is 0, so the result is half the largest value divided by 0.5, which is the largest
        // loss.
        double[] sorted = [.. values.OrderDescending()]; double expected = (1 - confidence) * values.Length;
        int whole = (int)Math.Floor(expected); double sum = 0;
        for (int i = 0; i < whole; i++) sum += sorted[i];
        if (expected - whole > 1e-12) sum += (expected - whole) * sorted[whole];
        return sum / expected;
    }

    /// <summary>Linearly interpolated quantile and Wilson score interval.</summary>
    public static double Quantile(double[] x, double probability)
    {
        if (x.Length == 0) return double.NaN; double[] s = [.. x.Order()];
        // With 5 sorted values and probability 0.5, h is 2 and the middle value is returned; the
        // probability must lie in 0 to 1 for the index to stay in range.
        double h = probability * (s.Length - 1); int i = (int)h; return s[i] + (h - i) * (s[Math.Min(i + 1, s.Length - 1)] - s[i]);
    }
    public static (double Lower, double Upper) Wilson(int successes, int n)
    {
        const double z = 1.959963984540054; double p = (double)successes / n; double denominator = 1 + z * z / n;
        double center = (p + z * z / (2 * n)) / denominator; double half = z * Math.Sqrt(p * (1 - p) / n + z * z / (4 * n * n)) / denominator;
        return (Math.Max(0, center - half), Math.Min(1, center + half));
    }
}

/// <summary>Small SplitMix64 generator used instead of non-portable language defaults when an explicit seed is supplied.</summary>
public sealed class StableRandom(ulong seed)
{
    /// <summary>
    /// Adding a half and dividing by 2^53 keeps every draw strictly between 0 and 1, so the
    /// logarithm in Normal stays finite.
    /// </summary>
    ulong state = seed; public double Uniform() { state += 0x9E3779B97F4A7C15UL; ulong z = state; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return (((z ^ (z >> 31)) >> 11) + 0.5) / (1UL << 53); }
    public int Next(int max) { return Math.Min(max - 1, (int)(Uniform() * max)); }
    public double Normal() { return Math.Sqrt(-2 * Math.Log(Uniform())) * Math.Cos(2 * Math.PI * Uniform()); }
}
