using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

/// <summary>
/// Hong Kong Risk-Based Capital regime: the calculation entry point and the part-level
/// aggregation, LAC cap and tax adjustment helpers.
/// </summary>
public sealed class HkRbcEngine
{
    public HkRbcCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        // Only failures classified as regime calculation failures are caught; any other exception
        // still propagates to the caller.
        try
        {
            return new HkRbcCalculation(run, shared).Run();
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            // Record the failure instead of failing the whole run.
            return new HkRbcCalculationPackage
            {
                Summary = { Calculated = false, Status = CanadaCalculationStatus.Failed,
                    StatusText = $"Hong Kong RBC could not be calculated: {exception.Message}" },
                CoverageIssues = { new CanadaCoverageIssue
                {
                    Severity = "Error", Area = "Calculation",
                    Message = exception.Message
                } }
            };
        }
    }

    /// <summary>
    /// Risk-class aggregation of one insurer part: market, life underwriting, general
    /// underwriting and the counterparty/other residual, correlated by the top-level
    /// matrix, with and without LAC. The market modules are scaled by
    /// <paramref name="marketScale"/> (clamped to [0, 1]) and the operational charge is
    /// capped at a share of the diversified sum.
    /// </summary>
    public static HkRbcPartPca AggregatePart(
        HkRbcPartModules m, double[,] topCorrelation, double operationalCapShare,
        double marketScale = 1.0)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(topCorrelation);
        // A non-finite scale is treated as 1, then clamped, so 1.4 becomes 1 and -0.2 becomes 0.
        double scaleApplied = Math.Clamp(double.IsFinite(marketScale) ? marketScale : 1, 0, 1);
        // Negative counterparty or other-risk amounts are floored at zero so they cannot offset
        // the other modules.
        double residual = Math.Max(0, m.Counterparty) + Math.Max(0, m.OtherRisk);
        // General and residual appear in both vectors; only the market and life modules differ
        // with and without LAC.
        double[] larger =
        {
            m.MarketWithLac * scaleApplied, m.LifeWithLac, m.General, residual
        };
        double[] smaller =
        {
            m.MarketWithoutLac * scaleApplied, m.LifeWithoutLac, m.General, residual
        };
        double undiversifiedLarger = HkRbcFactors.Aggregate(larger, topCorrelation);
        double undiversifiedSmaller = HkRbcFactors.Aggregate(smaller, topCorrelation);

        double operational = Math.Max(0, m.OperationalRaw);
        // The operational cap is a share of each diversified sum, so it differs with and without
        // LAC. For example, a share of 0.3 on 200 caps operational risk at 60.
        double capLarger = Math.Max(0, operationalCapShare) * undiversifiedLarger;
        double capSmaller = Math.Max(0, operationalCapShare) * undiversifiedSmaller;
        double opLarger = Math.Min(operational, capLarger);
        double opSmaller = Math.Min(operational, capSmaller);

        // The undiversified total floors each module at zero and uses only the with-LAC amounts.
        double undiv = Math.Max(0, m.MarketWithLac) * scaleApplied
                       + Math.Max(0, m.LifeWithLac) + Math.Max(0, m.General) + residual;
        double pcaLarger = undiversifiedLarger + opLarger;
        double pcaSmaller = undiversifiedSmaller + opSmaller;
        return new HkRbcPartPca(undiv, undiversifiedLarger, opLarger,
            operational > capLarger + 1e-9, pcaLarger, undiversifiedSmaller, pcaSmaller);
    }

    /// <summary>
    /// The amount by which the LAC benefit (PCA without LAC less PCA with LAC) exceeds the
    /// cap; zero when there is no cap.
    /// </summary>
    public static double LacCapAdjustment(double pcaWithoutLac, double pcaWithLac, double? cap)
    {
        // A null cap means no cap, not a zero cap.
        if (cap is null) return 0;
        // For example, a PCA of 120 without LAC and 100 with LAC gives a benefit of 20, and a cap
        // of 15 gives an adjustment of 5. A negative benefit or cap is floored at zero.
        return Math.Max(0, Math.Max(0, pcaWithoutLac - pcaWithLac) - Math.Max(0, cap.Value));
    }

    /// <summary>
    /// Tax adjustment: the effective tax rate, capped at the rate cap and clamped to [0, 1],
    /// applied to the positive PCA and limited by the optional limit.
    /// </summary>
    public static double TaxAdjustment(double pcaBeforeTax, double effectiveTaxRate,
        double rateCap, double? limit)
    {
        // For example, a rate of 0.25 capped at 0.165 applied to a PCA of 100 gives 16.5. A
        // negative PCA gives zero.
        double raw = Math.Clamp(Math.Min(effectiveTaxRate, rateCap), 0, 1) * Math.Max(0, pcaBeforeTax);
        // A negative limit is floored at zero and then removes the whole adjustment; a null limit
        // leaves the amount unlimited.
        return limit is null ? raw : Math.Min(raw, Math.Max(0, limit.Value));
    }
}

/// <summary>
/// One insurer part's risk-module amounts, with and without LAC, used by the part-level
/// aggregation.
/// </summary>
public sealed record HkRbcPartModules(double MarketWithLac, double MarketWithoutLac,
    double LifeWithLac, double LifeWithoutLac, double General, double Counterparty,
    double OtherRisk, double OperationalRaw);

/// <summary>One insurer part's PCA decomposition: the undiversified sum, the correlated
/// diversified sum, the capped operational charge, whether that cap bound, and the PCA
/// with and without LAC.</summary>
public sealed record HkRbcPartPca(double Undiversified, double Diversified, double Operational,
    bool OperationalCapped, double Pca, double DiversifiedWithoutLac, double PcaWithoutLac);
