using System;
using System.Linq;

namespace MimeNo.Bratedor;

/// <summary>
/// Worst-case mean for a finite-support estimated scenario law, together with the
/// dual multiplier, the KL divergence of the worst-case law from the estimated law
/// and the effective number of paths carrying the worst-case law.
/// </summary>
public sealed record DroResult(double WorstMean, double Multiplier, double Divergence, double EffectivePaths);

/// <summary>
/// Finite-support distributionally robust loss (§9). The primal objective
/// is a Kullback-Leibler-constrained supremum; its dual is the smooth, deterministic
/// one-dimensional minimization solved here -- there is no data-driven inner loop.
/// </summary>
public static class DistributionalRobustness
{
    /// <summary>
    /// Largest expected loss over distributions with finite support and KL divergence at most
    /// the supplied radius from the estimated law. Scenarios with zero prior probability are
    /// dropped before the search.
    /// </summary>
    public static DroResult WorstMean(double[] loss, double[] prior, double radius)
    {
        if (prior.Any(p => p == 0))
        {
            var keep = Enumerable.Range(0, prior.Length).Where(i => prior[i] > 0).ToArray();
            loss = keep.Select(i => loss[i]).ToArray();
            // Renormalized so the kept probabilities still sum to one.
            prior = ProbabilityMath.Normalize(keep.Select(i => prior[i]).ToArray());
        }
        double baseline = ProbabilityMath.Mean(loss, prior);
        double low = loss.Min(), high = loss.Max(), scale = high - low;
        // A zero radius or constant losses leave only the estimated law, so the multiplier is
        // reported as infinite.
        if (radius == 0 || scale < 1e-12) return new DroResult(baseline, double.PositiveInfinity, 0, ProbabilityMath.EffectiveSize(prior));
        // Losses within a relative 1e-12 of the maximum count as tied with it.
        double maxMass = Enumerable.Range(0, loss.Length).Where(i => loss[i] >= high - 1e-12 * scale).Sum(i => prior[i]);
        // When the radius reaches -log of the prior mass on the maximal losses, putting all weight
        // there is feasible, so the supremum is the maximum loss itself and the multiplier is
        // zero.
        if (radius >= -Math.Log(maxMass))
        {
            double[] extreme = Enumerable.Range(0, loss.Length).Select(i => loss[i] >= high - 1e-12 * scale ? prior[i] / maxMass : 0).ToArray();
            return new DroResult(high, 0, -Math.Log(maxMass), ProbabilityMath.EffectiveSize(extreme));
        }
        double[] normalized = loss.Select(x => (x - low) / scale).ToArray();
        (double dual, double[] probabilities) Solve(double logEta)
        {
            double eta = Math.Exp(logEta), inverseEta = 1 / eta;
            var terms = new double[loss.Length];
            double total = 0;
            // Shifting each exponent by -1/eta keeps them at or below zero because normalized
            // losses lie in [0,1], so Exp cannot overflow even when eta is tiny.
            for (int j = 0; j < terms.Length; j++) { terms[j] = prior[j] * Math.Exp(normalized[j] / eta - inverseEta); total += terms[j]; }
            for (int j = 0; j < terms.Length; j++) terms[j] /= total;
            // Dual value in normalized units, eta*radius + eta*log E[exp((U-1)/eta)]; the caller
            // maps it back to the loss scale as low + scale*dual.
            double dual = eta * radius + eta * (Math.Log(total) + inverseEta);
            return (dual, terms);
        }

        // The dual eta*rho+eta*log E exp(U/eta-1/eta) is convex in log eta, so a
        // deterministic golden-section search over a compact range solves it.
        double left = -18, right = 18;
        // Golden-section step: each iteration shrinks the bracket by about 0.618 and reuses one of
        // the two interior evaluations, so 120 steps reduce the width of 36 far below double
        // resolution.
        double c = right - 0.6180339887498949 * (right - left);
        double d = left + 0.6180339887498949 * (right - left);
        var fc = Solve(c); var fd = Solve(d);
        for (int k = 0; k < 120; k++)
            if (fc.dual < fd.dual) { right = d; d = c; fd = fc; c = right - 0.6180339887498949 * (right - left); fc = Solve(c); }
            else { left = c; c = d; fc = fd; d = left + 0.6180339887498949 * (right - left); fd = Solve(d); }

        double logOptimal = (left + right) / 2;
        var solved = Solve(logOptimal);
        double divergence = 0;
        for (int j = 0; j < prior.Length; j++) if (solved.probabilities[j] > 0) divergence += solved.probabilities[j] * Math.Log(solved.probabilities[j] / prior[j]);
        // Capped at the maximum loss, which no reweighting can exceed.
        return new DroResult(Math.Min(high, low + scale * solved.dual), Math.Exp(logOptimal) * scale, divergence, ProbabilityMath.EffectiveSize(solved.probabilities));
    }
}
