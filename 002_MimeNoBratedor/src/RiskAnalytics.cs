/*
 * Computes weighted empirical risk statistics over simulated scenarios. Every entry point first
 * passes the scenario weights through ProbabilityMath.Normalize. Quantiles and Quantile find value
 * thresholds. Tails builds loss-tail estimates. Profile combines them with weighted moments into a
 * RiskProfile for either the asset or the surplus perspective. At and Risk then read single
 * figures back out of a profile by confidence level and measure name.
 */
namespace MimeNo.Bratedor;

public static class RiskAnalytics
{
    /// <summary>
    /// Uses lower-bound binary search, so each level does not rescan the data. Example: values
    /// [3,1,2] with weights [.2,.5,.3] sort to 1,2,3 with cumulative .5,.8,1.0, and level .6
    /// returns 2.
    /// </summary>
    public static double[] Quantiles(double[] values, double[] probabilities, double[] levels)
    {
        if (values.Length == 0 || values.Length != probabilities.Length ||
            values.Any(v => !double.IsFinite(v)) || levels.Any(l => !double.IsFinite(l) || l < 0.0 || l > 1.0)) throw new ArgumentException("Invalid empirical quantiles.");
        double[] p = ProbabilityMath.Normalize(probabilities);
        // Zero-weight scenarios are dropped before sorting, so they can never be returned as a
        // quantile.
        int[] indices = Enumerable.Range(0, values.Length).Where(i => p[i] > 0.0).OrderBy(i => values[i]).ToArray();
        double[] cumulative = new double[indices.Length]; double total = 0.0;
        for (int i = 0; i < indices.Length; i++) cumulative[i] = total += p[indices[i]];
        return levels.Select(level => {
            int lo = 0, hi = indices.Length - 1;
            // Finds the first cumulative weight at or above the level. The 1e-14 slack stops
            // rounding in the running sum from skipping past the intended value.
            while (lo < hi) { int mid = (lo + hi) / 2; if (cumulative[mid] >= level - 1e-14) hi = mid; else lo = mid + 1; }
            return values[indices[lo]];
        }).ToArray();
    }

    /// <summary>
    /// Single-level variant that scans values in ascending order and stops at the first one whose
    /// running weight reaches the level. Level 0 returns the smallest positive-weight value.
    /// </summary>
    public static double Quantile(double[] values, double[] probabilities, double level)
    {
        if (values.Length == 0 || values.Length != probabilities.Length || !double.IsFinite(level) || level < 0.0 || level > 1.0 || values.Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid empirical quantile.");
        double[] p = ProbabilityMath.Normalize(probabilities);
        double total = 0.0;
        foreach (int i in Enumerable.Range(0, values.Length).OrderBy(i => values[i])) {
            if (p[i] <= 0.0) continue;
            total += p[i];
            if (total >= level - 1e-14) return values[i];
        }
        // Reached only when rounding leaves the total just below the level; it then returns the
        // largest positive-weight value.
        return Enumerable.Range(0, values.Length).Where(i => p[i] > 0.0).Max(i => values[i]);
    }

    /// <summary>
    /// Treats larger values as worse. Levels must lie strictly between 0 and 1, because the tail
    /// mass 1 - alpha is used as a divisor.
    /// </summary>
    public static TailEstimate[] Tails(double[] losses, double[] probabilities, double[] levels, int minimum, int resamples = 0, ulong seed = 0, System.Threading.CancellationToken cancellation = default)
    {
        if (losses.Length == 0 || losses.Length != probabilities.Length || losses.Any(v => !double.IsFinite(v)) || levels.Any(a => !double.IsFinite(a) || a <= 0.0 || a >= 1.0))
            throw new ArgumentException("Invalid tail sample.");
        double[] p = ProbabilityMath.Normalize(probabilities);
        int[] order = Enumerable.Range(0, losses.Length).OrderByDescending(i => losses[i]).ToArray();
        double ess = ProbabilityMath.EffectiveSize(p);

        return levels.Select(alpha => {
            // Takes weight from the largest losses downward until the tail mass is used up, taking
            // only part of the last weight. Example: alpha .95 and four weights of .25 take .05
            // from the top loss alone, so the tail average equals that loss and count is 1.
            double tailMass = 1.0 - alpha, value = 0.0, variance = 0.0; int count = 0;
            foreach (int i in order) {
                double w = Math.Min(tailMass, p[i]);
                if (w > 0.0) { value += w * losses[i]; variance += Math.Pow(w / (1.0 - alpha), 2.0); count++; }
                tailMass -= w;
                if (tailMass <= 1e-14) break;
            }
            // Effective count of the tail: the inverse of the sum of squared tail weight shares.
            // One scenario gives 1.
            double tailEss = variance > 0.0 ? 1.0 / variance : 0.0;
            // Both values scale a sample size by the tail fraction 1 - alpha, one from the
            // effective size and one from the raw scenario count.
            double lowerEss = ess * (1.0 - alpha), expectedExceedances = losses.Length * (1.0 - alpha);
            double threshold = Quantile(losses, p, alpha);
            // Counts only weight strictly above the alpha quantile, so ties at the threshold are
            // excluded.
            double exceedance = Enumerable.Range(0, losses.Length).Where(i => losses[i] > threshold).Sum(i => p[i]);
            (double lower, double upper)? ci = resamples <= 0 || losses.Length < 2 ? null : StatisticalInference.CvarInterval(losses, alpha, resamples, seed, p, cancellation);
            // The flag is true only when the expected exceedances, the scaled effective size and
            // the tail effective size each reach the minimum.
            return new TailEstimate(alpha, threshold, value / (1.0 - alpha), expectedExceedances, lowerEss, tailEss, count, expectedExceedances + 1e-10 >= minimum && lowerEss + 1e-10 >= minimum && tailEss + 1e-10 >= minimum, exceedance,
                order.Where(i => p[i] > 0.0).Select(i => losses[i]).First(), ci?.lower, ci?.upper);
        }).ToArray();
    }

    /// <summary>
    /// Perspective selects asset or surplus fields from each observation. Gains are negated, so
    /// losses form the upper tail for Tails.
    /// </summary>
    public static RiskProfile Profile(string model, int month, string perspective, RiskObservation[] sample, double[] probabilities, Settings configuration, double normalizer, bool inference = false, ulong seed = 0, System.Threading.CancellationToken cancellation = default)
    {
        bool asset = perspective == "asset"; if (!asset && perspective != "surplus") throw new ArgumentException("Unknown risk perspective.");
        double[] p = ProbabilityMath.Normalize(probabilities);
        double[] gain = sample.Select(x => asset ? x.AssetGain : x.SurplusGain).ToArray();
        double[] real = sample.Select(x => asset ? x.RealAssets : x.RealSurplus).ToArray();
        double[] drawdown = sample.Select(x => asset ? x.AssetDrawdown : x.SurplusDrawdown).ToArray();
        double[] deficit = sample.Select(x => asset ? x.AssetPeakDeficit : x.SurplusPeakDeficit).ToArray();
        double mean = ProbabilityMath.Mean(gain, p);
        double variance = Enumerable.Range(0, gain.Length).Sum(i => p[i] * Math.Pow(gain[i] - mean, 2.0));
        // Downside deviation uses only negative gains, so a sample with no losses gives 0.
        double downside = Math.Sqrt(Enumerable.Range(0, gain.Length).Sum(i => p[i] * Math.Pow(Math.Min(gain[i], 0.0), 2.0)));
        double gains = Enumerable.Range(0, gain.Length).Sum(i => p[i] * Math.Max(gain[i], 0.0));
        double losses = Enumerable.Range(0, gain.Length).Sum(i => p[i] * Math.Max(-gain[i], 0.0));
        // Funding-ratio statistics use only finite, positive-weight ratios. Quantile reweights
        // that subset, and fundingTail keeps its total weight.
        int[] funded = Enumerable.Range(0, sample.Length).Where(i => double.IsFinite(sample[i].FundingRatio) && p[i] > 0.0).ToArray();
        double fundingTail = funded.Sum(i => p[i]);
        var levels = InstitutionalOptions.Levels(configuration);
        int tailMinimum = configuration.Integer("tail_min_observations", 30);
        // Bootstrap runs only when inference is requested; the setting defaults to 0 even then.
        int resamples = inference ? configuration.Integer("tail_bootstrap_resamples", 0) : 0;
        // Ratios become null when their denominator is within 1e-14 of zero.
        return new RiskProfile(model, month, perspective, normalizer, mean, Math.Sqrt(Math.Max(0.0, variance)), downside,
            losses > 1e-14 ? gains / losses : null, downside > 1e-14 ? mean / downside : null, ProbabilityMath.Mean(real, p), Quantile(real, p, .05),
            Quantile(real, p, .005), Enumerable.Range(0, gain.Length).Where(i => gain[i] < 0.0).Sum(i => p[i]), ProbabilityMath.Mean(drawdown, p),
            ProbabilityMath.Mean(deficit, p), fundingTail,
            funded.Length == 0 ? null : Quantile(funded.Select(i => sample[i].FundingRatio).ToArray(), funded.Select(i => p[i]).ToArray(), 0.05),
            funded.Length == 0 ? null : Quantile(funded.Select(i => sample[i].FundingRatio).ToArray(), funded.Select(i => p[i]).ToArray(), 0.005),
            ProbabilityMath.EffectiveSize(p), sample.Length, Tails(gain.Select(v => -v).ToArray(), p, levels, tailMinimum, resamples, seed, cancellation),
            Tails(drawdown, p, levels, tailMinimum, resamples, seed, cancellation), Tails(deficit, p, levels, tailMinimum, resamples, seed, cancellation));
    }

    /// <summary>
    /// Matches confidence within 1e-12. Single throws when no estimate or more than one estimate
    /// matches.
    /// </summary>
    public static TailEstimate At(TailEstimate[] estimates, double confidence) => estimates.Single(e => Math.Abs(e.Confidence - confidence) < 1e-12);

    /// <summary>
    /// Maps a frontier measure name to volatility or to one tail average at the given confidence.
    /// </summary>
    public static double Risk(RiskProfile profile, string measure, double confidence) => measure switch
    {
        "volatility" => profile.StandardDeviation,
        "cvar" => At(profile.LossTails, confidence).Cvar,
        "drawdown_cvar" => At(profile.DrawdownTails, confidence).Cvar,
        "peak_deficit" => At(profile.DeficitTails, confidence).Cvar,
        _ => throw new ArgumentException("Unknown frontier risk measure.")
    };
}
