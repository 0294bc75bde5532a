/*
 * Holds the proxy data and the FX workpaper data. For the proxy, it pairs a mutable per-year
 * history input with an immutable ratio row, and a result that lists those ratios beside a derived
 * and an applied factor. For FX, it pairs an immutable per-line contribution with a mutable
 * per-currency summary, each using nullable amounts to tell missing from zero.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MimeNo.Models;

/// <summary>
/// One prior-year history entry; YearsPrior defaults to 1, and both amounts are nullable.
/// </summary>
public sealed class BermudaBscrProxyHistoryInput
{
    public int YearsPrior { get; set; } = 1;
    public double? Ecr { get; set; }
    public double? TotalEbsLiabilities { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Positional record, so its values are set once at construction and two rows with equal values
/// compare equal; Ratio is nullable apart from Status.
/// </summary>
public sealed record BermudaBscrProxyRatio(
    int YearsPrior,
    double? Ecr,
    double? TotalEbsLiabilities,
    double? Ratio,
    string Status,
    string Source);

public sealed class BermudaBscrProxyResult
{
    public BermudaBscrProxyMethod Method { get; set; }
    public List<BermudaBscrProxyRatio> Ratios { get; set; } =
        new List<BermudaBscrProxyRatio>();
    public double? PriorYearRatio { get; set; }
    public double? AverageRatio { get; set; }
    /// <summary>
    /// The derived and applied factors are separate fields, so the applied one can differ from the
    /// derived one, and UsesFallbackFactor records when it does.
    /// </summary>
    public double? DerivedFactor { get; set; }
    public double? AppliedFactor { get; set; }
    public bool UsesFallbackFactor { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Immutable per-line record keeping both the raw signed loss and the recognised loss, together
/// with the text basis that links them.
/// </summary>
public sealed record BermudaFxLineContribution(
    string ItemKind,
    string ItemId,
    string Currency,
    double? Assets,
    double? Liabilities,
    double? DerivativeExposure,
    double Shock,
    bool RiskMitigating,
    double? RawSignedLoss,
    double? RecognisedLoss,
    string Basis);

/// <summary>
/// Mutable per-currency summary. It holds nullable amounts before and after the proxy and capital
/// allocation, with LineCount as a plain int.
/// </summary>
public sealed class BermudaFxCurrencyWorkpaper
{
    public string Currency { get; set; } = string.Empty;
    public double Shock { get; set; }
    public int LineCount { get; set; }
    public double? Assets { get; set; }
    public double? Liabilities { get; set; }
    public double? DerivativeLoss { get; set; }
    public double? SignedLossBeforeProxy { get; set; }
    public double? NetStressBeforeProxy { get; set; }
    public double? AllocatedCapital { get; set; }
    public double? AllocatedCapitalStress { get; set; }
    public double? SignedLossIncludingProxy { get; set; }
    public double? FinalCapital { get; set; }
    public double? CapitalAllocationAdjustment { get; set; }
    public string Note { get; set; } = string.Empty;
}
