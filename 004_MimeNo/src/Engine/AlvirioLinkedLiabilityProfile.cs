using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

// The resolved linked-liability context: the pass-through share of the portfolio that backs its linked liabilities,
// and the offsets that share takes from the asset losses.
//
// When Uniform is true (the default) the offsets scale the summed loss by PassThrough, and the per-asset weight maps
// below (CoveredEquity/CoveredOther) are not read; they apply only to a non-uniform profile.
public sealed class AlvirioLinkedLiabilityProfile
{
    /// <summary>
    /// Shared default with PassThrough 0, so Active is false and every offset method returns 0
    /// without reading assets or loss.
    /// </summary>
    public static readonly AlvirioLinkedLiabilityProfile None = new();

    public double AssetBase { get; init; }

    public double LinkedAmount { get; init; }

    public double PassThrough { get; init; }
    /// <summary>
    /// Any negative or zero pass-through counts as inactive, so offsets are then always 0.
    /// </summary>
    public bool Active => PassThrough > 0;

    // True when the pass-through is backed by the portfolio as a whole, in proportion to every asset.
    public bool Uniform { get; init; } = true;

    /// <summary>
    /// Searched with FirstOrDefault, so with duplicate ids only the first entry is used.
    /// </summary>
    public IReadOnlyList<AlvirioLinkedLiability> Liabilities { get; init; } = Array.Empty<AlvirioLinkedLiability>();

    /// <summary>
    /// Non-uniform assets missing from CoveredEquity contribute 0; e.g. weight 0.4 on a loss of 100
    /// adds 40.
    /// </summary>
    public double EquityOffset(IEnumerable<AssetResult> assets, Func<AssetResult, double> loss) =>
        !Active ? 0.0 : Uniform
            ? PassThrough * assets.Sum(loss)
            : assets.Sum(a => CoveredEquity.TryGetValue(a.Id, out var weight) ? weight * loss(a) : 0.0);

    /// <summary>
    /// Same rule as EquityOffset but read from CoveredOther, so the two maps can weight one asset
    /// differently.
    /// </summary>
    public double OtherOffset(IEnumerable<AssetResult> assets, Func<AssetResult, double> loss) =>
        !Active ? 0.0 : Uniform
            ? PassThrough * assets.Sum(loss)
            : assets.Sum(a => CoveredOther.TryGetValue(a.Id, out var weight) ? weight * loss(a) : 0.0);

    // Per-liability offset.
    //
    //   Uniform:  share(L) * PassThrough * sum_a loss(a).
    //   Non-uniform:  Weights[L][a] * loss(a), summed over the assets; 0 when the liability is not in the profile.
    public double EquityOffsetOf(string liabilityId, IEnumerable<AssetResult> assets, Func<AssetResult, double> loss) =>
        !Active ? 0.0 : Uniform
            ? AlvirioLinkedLiabilities.Share(this, liabilityId) * PassThrough * assets.Sum(loss)
            : this.Liabilities.FirstOrDefault(x => x.Id.Equals(liabilityId, StringComparison.OrdinalIgnoreCase)) is { } liability
                ? assets.Sum(a => liability.Weights.TryGetValue(a.Id, out var w) ? w.OwnEquity * loss(a) : 0.0)
                : 0.0;

    /// <summary>
    /// Non-uniform liability lookup ignores case, but its Weights map uses the default comparer, so
    /// asset ids there must match exactly.
    /// </summary>
    public double OtherOffsetOf(string liabilityId, IEnumerable<AssetResult> assets, Func<AssetResult, double> loss) =>
        !Active ? 0.0 : Uniform
            ? AlvirioLinkedLiabilities.Share(this, liabilityId) * PassThrough * assets.Sum(loss)
            : this.Liabilities.FirstOrDefault(x => x.Id.Equals(liabilityId, StringComparison.OrdinalIgnoreCase)) is { } liability
                ? assets.Sum(a => liability.Weights.TryGetValue(a.Id, out var w) ? w.OtherEquity * loss(a) : 0.0)
                : 0.0;

    /// <summary>
    /// Keys compare ignoring case, so asset ids differing only by case share one weight.
    /// </summary>
    public IReadOnlyDictionary<string, double> CoveredEquity { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, double> CoveredOther { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
}
