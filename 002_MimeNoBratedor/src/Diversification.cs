/*
 * Builds long-only diversification benchmark weights from an annual covariance matrix, either by
 * equal-risk-contribution iteration or by hierarchical clustering followed by recursive
 * variance-based splitting. FundedTarget is the entry point: it drops cash assets, solves the
 * chosen method on the remaining covariance block, then scales those weights and shares a
 * configured cash weight across the cash assets. RiskContributions measures each weight's share of
 * portfolio variance, for example to check a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MimeNo.Bratedor;

/// <summary>Funded-asset diversification benchmark allocators.</summary>
public static class Diversification
{
    /// <summary>Solves an equal-risk-contribution long-only target via cyclical Spinu iteration.</summary>
    public static double[] RiskParity(double[,] covariance, CancellationToken cancellation = default)
    {
        int count = covariance.GetLength(0);
        // Starting guess is inverse volatility, which is already the answer when assets are
        // uncorrelated.
        double[] weights = Enumerable.Range(0, count).Select(i => 1.0 / Math.Sqrt(covariance[i, i])).ToArray();
        // Sweeps stop after 5000 or once the largest single-weight change falls below 1e-10.
        for (int iteration = 0; iteration < 5000; iteration++)
        {
            cancellation.ThrowIfCancellationRequested();
            double movement = 0;
            for (int row = 0; row < count; row++)
            {
                double off = 0.0;
                for (int column = 0; column < count; column++)
                {
                    if (column != row) off += covariance[row, column] * weights[column];
                }
                // Positive root of var*w² + off*w - 1/n = 0, using weights already updated this
                // sweep. Example with no correlation: variances 0.04 and 0.01 with n = 2 give
                // 3.536 and 7.071, a 1:2 ratio that is inverse to the volatilities 0.2 and 0.1.
                double next = (-off + Math.Sqrt(off * off + (4.0 * covariance[row, row] / count))) / (2.0 * covariance[row, row]);
                movement = Math.Max(movement, Math.Abs(next - weights[row]));
                weights[row] = next;
            }
            if (movement < 1e-10) break;
        }
        return ProbabilityMath.Normalize(weights);
    }

    /// <summary>Solves a recursive-bisection HRP target over a correlation-distance cluster ordering.</summary>
    public static double[] HierarchicalRiskParity(double[,] covariance)
    {
        int count = covariance.GetLength(0);
        var clusters = Enumerable.Range(0, count).Select(i => new List<int> { i }).ToList();
        double Distance(int left, int right)
        {
            double correlation = Math.Clamp(covariance[left, right] / Math.Sqrt(covariance[left, left] * covariance[right, right]), -1.0, 1.0);
            // Maps correlation to a distance in [0, 1]: +1 gives 0 and -1 gives 1. The clamp and
            // the zero floor absorb rounding.
            return Math.Sqrt(Math.Max(0.0, (1.0 - correlation) / 2.0));
        }
        while (clusters.Count > 1)
        {
            int first = 0, second = 1;
            double best = double.PositiveInfinity;
            for (int a = 0; a < clusters.Count; a++)
            {
                for (int b = a + 1; b < clusters.Count; b++)
                {
                    // Single linkage: closest pair of members between the two clusters.
                    double value = clusters[a].Min(x => clusters[b].Min(y => Distance(x, y)));
                    // A later pair wins only if it is closer by more than 1e-14, so near-ties keep
                    // the earliest pair.
                    if (value < best - 1e-14) { best = value; first = a; second = b; }
                }
            }
            var merged = clusters[first].Concat(clusters[second]).ToList();
            // The higher index is removed first so that index first still points at the right
            // cluster for the insert.
            clusters.RemoveAt(second);
            clusters.RemoveAt(first);
            // Merging concatenates member lists, so clusters[0] ends with closely linked assets
            // next to each other. Split relies on that ordering.
            clusters.Insert(first, merged);
        }
        double ClusterVariance(int[] ids)
        {
            double inverseSum = ids.Sum(i => 1.0 / covariance[i, i]);
            double[] risk = ids.Select(i => 1.0 / covariance[i, i] / inverseSum).ToArray();
            double variance = 0.0;
            for (int i = 0; i < ids.Length; i++)
            {
                for (int j = 0; j < ids.Length; j++) variance += risk[i] * covariance[ids[i], ids[j]] * risk[j];
            }
            // Inverse-variance weights within the cluster give the cluster's variance. The floor
            // keeps the split ratio defined.
            return Math.Max(variance, 1e-14);
        }
        double[] weights = new double[count];
        foreach (int id in clusters[0]) weights[id] = 1.0;
        void Split(int[] ids)
        {
            if (ids.Length <= 1) return;
            // Split cuts the ordered list at its midpoint rather than at a merge boundary: five
            // ids split 2 and 3.
            int half = ids.Length / 2;
            int[] left = ids.Take(half).ToArray();
            int[] right = ids.Skip(half).ToArray();
            double leftVariance = ClusterVariance(left), rightVariance = ClusterVariance(right);
            // The lower-variance half gets the larger share. Variances 0.01 and 0.03 give the left
            // half 0.75.
            double leftWeight = rightVariance / (leftVariance + rightVariance);
            foreach (int id in left) weights[id] *= leftWeight;
            foreach (int id in right) weights[id] *= 1.0 - leftWeight;
            Split(left);
            Split(right);
        }
        Split(clusters[0].ToArray());
        return ProbabilityMath.Normalize(weights);
    }

    /// <summary>Computes fractional total-variance contributions for a long-only weight vector.</summary>
    public static double[] RiskContributions(double[] weights, double[,] covariance)
    {
        double total = LinearAlgebra.Quadratic(weights, covariance);
        var output = new double[weights.Length];
        // A near-zero total variance returns all zeros instead of dividing by it.
        if (total <= 1e-14) return output;
        for (int i = 0; i < weights.Length; i++)
        {
            for (int j = 0; j < weights.Length; j++) output[i] += weights[i] * covariance[i, j] * weights[j] / total;
        }
        return output;
    }

    /// <summary>Expands funded RP/HRP to all horizon assets; cash sleeves share the configured cash weight.</summary>
    public static double[] FundedTarget(StudyInput input, bool hierarchical, CancellationToken cancellation = default)
    {
        // Any asset whose Kind is not exactly "cash" is funded.
        int[] funded = Enumerable.Range(0, input.Assets.Length).Where(i => input.Assets[i].Kind != "cash").ToArray();
        if (funded.Length == 0) throw new InputException("Diversification benchmarks require a non-cash asset.");
        double[,] covariance = LinearAlgebra.AnnualCovariance(input);
        var block = new double[funded.Length, funded.Length];
        for (int i = 0; i < funded.Length; i++)
        {
            for (int j = 0; j < funded.Length; j++) block[i, j] = covariance[funded[i], funded[j]];
        }
        double[] solved = hierarchical ? HierarchicalRiskParity(block) : RiskParity(block, cancellation);
        var output = new double[input.Assets.Length];
        // Example: a cash weight of 0.05 with two cash assets gives each 0.025, and funded weights
        // are scaled by 0.95. With no cash assets, the cash share goes to no asset.
        double cash = input.Settings.Number("benchmark_cash_weight", 0.05);
        int[] cashAssets = Enumerable.Range(0, output.Length).Where(i => input.Assets[i].Kind == "cash").ToArray();
        foreach (int i in cashAssets) output[i] = cash / cashAssets.Length;
        for (int i = 0; i < funded.Length; i++) output[funded[i]] = (1.0 - cash) * solved[i];
        return output;
    }
}
