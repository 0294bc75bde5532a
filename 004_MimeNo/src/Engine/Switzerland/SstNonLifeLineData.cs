namespace MimeNo.Engine.Switzerland;

using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>One line of business's claim triangles, premium and expenses, as the input file carries them; null where the file does not state the data.</summary>
public sealed class SstNonLifeLineData
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>P&C1 of the previous reference period — the payment run off at the valuation.</summary>
    public double PyReserves { get; set; }
    /// <summary>The previous period's random cost of unpaid claims (p_γ, a fraction of the expectation), when stated.</summary>
    public double? PyRandomCov { get; set; }
    /// <summary>The previous period's parameter cost of unpaid claims (p_γ, a fraction), when stated.</summary>
    public double? PyParameterCovOwn { get; set; }
    /// <summary>Y_LoB^CURRENT — the current period's reported losses, the triangle's accumulated diagonal.</summary>
    public double CyLosses { get; set; }
    /// <summary>N_LoB, the current period's number of claims, when stated.</summary>
    public double? ClaimCount { get; set; }
    /// <summary>The current period's own parameter cost of the driver (p_R, a fraction), when the file states one.</summary>
    public double? CyParameterCovOwn { get; set; }
    /// <summary>The current period's single-claim cost of the driver (p_SCm, a fraction), when stated.</summary>
    public double? SingleClaimCovOwn { get; set; }
    /// <summary>Y_LoB^URR — the ultimate run-off of the current period's claims, the shock's target.</summary>
    public double UrrLosses { get; set; }
    /// <summary>The large-loss Pareto frequency (p_LLC), when individual large claims are modelled.</summary>
    public double? LargeFrequencyOwn { get; set; }
    public double? LargeAlphaOwn { get; set; }
    public double? LargeCap { get; set; }
    /// <summary>The excess-of-loss retention above which the reinsurer pays (Large9 LargeClaimsExcessShare).</summary>
    public double LargeCededShare { get; set; }
    public double? WrittenPremium { get; set; }
    public double? EarnedPremium { get; set; }
    public double? Expenses { get; set; }
    public double? OtherResult { get; set; }
    /// <summary>The run-off of the current losses and the previous triangle's payment patterns (fractions to 1), ending 50 years out; all ones past the filled ages.</summary>
    public double[] PyPattern { get; set; } = new double[50];
    /// <summary>
    /// This defaults to 1 and is held separately from LargeCap.
    /// </summary>
    public double Threshold { get; set; } = 1d;
    public double[] CyPattern { get; set; } = new double[50];
    public double[] UrrPattern { get; set; } = new double[50];
    public string Source { get; set; } = string.Empty;
}

/// <summary>The reserve and result risk apply to outcome.</summary>
public sealed class SstNonLifeLineOutcome
{
    public double PyExpected { get; set; }
    public double PyCov { get; set; }
    public double PySd { get; set; }
    public double PyPvf { get; set; }
    public double CyExpected { get; set; }
    public double CyCov { get; set; }
    public double CySd { get; set; }
    public double CyPvf { get; set; }
    public double UrrExpected { get; set; }
    public double UrrCov { get; set; }
    public double UrrSd { get; set; }
    public double UrrPvf { get; set; }
    public double LargeFrequency { get; set; }
    /// <summary>
    /// This is null when no Pareto alpha applies, and in that case the large-loss size is not
    /// modelled.
    /// </summary>
    public double? LargeAlpha { get; set; }
    public double LargeThreshold { get; set; }
    public double LargeMeanDiscounted { get; set; }
    /// <summary>True when the excess-of-loss retention divides the Pareto claim size above the chosen threshold (Large7/8) rather than carrying the discounted mean claim unchanged.</summary>
    public bool LargeModelled { get; set; }
    public double ExpectedResult { get; set; }
    public double CovarianceShare { get; set; }
    public SstNonLifeLineData Data { get; init; } = new();
    /// <summary>
    /// This defaults to 1, which is the neutral factor when no inflation adjustment applies.
    /// </summary>
    public double PyInflation { get; set; } = 1d;
    /// <summary>Data deviations that required an assumption (sign flips, fractions read as percentages, a diagonal not touching the committed reserves).</summary>
    public List<string> Notes { get; } = [];
}
