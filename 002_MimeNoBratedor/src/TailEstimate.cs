namespace MimeNo.Bratedor;

/// <summary>Tail-risk statistics of a loss distribution at one confidence level.</summary>
public sealed record TailEstimate(
    double Confidence, double Var, double Cvar, double ExpectedTailPaths,
    double ApproximateEffectiveTailPaths,
    /// <summary>
    /// A <em>standardized</em> effective sample size for the mean excess loss over
    /// the VaR threshold (Kish's <c>1/Σw²</c> with weights normalized to the eligible
    /// set): a real number in <c>[1, eligible paths]</c>, present on every estimated
    /// distribution. One eligible path gives <c>1.00</c> (a point mass); equal weights
    /// over <c>n</c> give <c>n.00</c>. It is precisely interpretable as the number of
    /// equally weighted excess observations carrying the same information. It is
    /// <em>not</em> the uniform-population effective number of <em>tail-defining</em>
    /// paths (that is <c>N·P(X₍K₎ ≤ L ≤ X₍K+1₎)</c>, a distribution-free, data-dependent
    /// interval mass), so the value can exceed the tail count by well more than two and
    /// must not be read against <c>TailSupportPaths</c> or a fixed missing-mass bound.
    /// </summary>
    double TailEffectivePaths,
    /// <summary>The integer number of strict path losses above the VaR threshold.</summary>
    int TailSupportPaths,
    /// <summary>
    /// True only when the tail contains at least two strictly positive losses at
    /// least five <em>eligible</em> paths and its standardized effective sample size
    /// (<c>TailEffectivePaths</c>, Kish) is at least 2. It does <em>not</em> claim a
    /// missing-tail-mass bound: that
    /// bound needs a <em>reference</em> distribution and a material probability-mass
    /// defect below the smallest tail atom. A reference-free goodness-of-fit
    /// "adequacy" is a separate question that this record does not answer;
    /// the library's reference-free output is descriptive.
    /// </summary>
    bool Adequate,
    /// <summary>
    /// <c>P(X &gt; VaR)</c> — the probability of a terminal loss strictly above the
    /// VaR threshold (ties excluded), a descriptive statistic of the convex payoff,
    /// <em>not</em> the confidence level and not a tail-contribution ratio.
    /// </summary>
    double StrictExceedanceProbability,
    double WorstObserved, double? CvarLower = null, double? CvarUpper = null);
