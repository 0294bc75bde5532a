using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Reinsurance recoverables on liabilities, held on the asset side: the ceded share per
/// liability and the recoverable at base and under the interest-rate up and down stresses.
/// </summary>
public static class ReinsuranceAsset
{
    /// <summary>
    /// The treaty's ceded share as treated by the model, or 0 when the terms enter
    /// nothing asset-side (null, NaN, unknown treaty type, or negative input). Zero
    /// shares are not stored in the lookup, which is the "not asset-held" answer.
    /// </summary>
    public static double Share(InsuranceLiabilityTermsInput? terms)
    {
        // NaN or infinity means no recoverable, so no share is produced.
        if (terms is null || !double.IsFinite(terms.CededShare))
        {
            return 0.0;
        }

        // Only these three treaty types are held asset-side. Longevity swaps are handled
        // separately by IsLongevitySwap and get share 0 here.
        var type = (terms.ReinsuranceTreatyType ?? string.Empty).Trim();
        var isRecognised = type.Equals("Quota share", StringComparison.OrdinalIgnoreCase)
                           || type.Equals("Surplus", StringComparison.OrdinalIgnoreCase)
                           || type.Equals("Facultative / other", StringComparison.OrdinalIgnoreCase);
        if (!isRecognised)
        {
            return 0.0;
        }

        // A share above 1 is capped at full cession, and a negative share becomes 0.
        return Math.Clamp(terms.CededShare, 0.0, 1.0);
    }

    /// <summary>True when the treaty is a longevity reinsurance / swap with a positive
    /// ceded share.</summary>
    public static bool IsLongevitySwap(InsuranceLiabilityTermsInput? terms)
    {
        if (terms is null || !double.IsFinite(terms.CededShare) || terms.CededShare <= 0.0)
        {
            return false;
        }

        return (terms.ReinsuranceTreatyType ?? string.Empty).Trim()
            .Equals("Longevity reinsurance / swap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Liability-id -> treaty share for all asset-treated treaties, first treaty per
    /// liability id (ids are not enforced unique). Case-insensitive; positive shares
    /// only, so a miss means "not reinsured".
    /// </summary>
    public static Dictionary<string, double> Shares(RunModel run)
    {
        var shares = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in run.Liabilities)
        {
            // Blank ids are skipped. A later duplicate id is skipped even when the first treaty
            // had a zero share, since zero shares are never stored.
            if (string.IsNullOrWhiteSpace(liability.Id) || shares.ContainsKey(liability.Id))
            {
                continue;
            }

            var share = Share(liability.InsuranceTerms);
            if (share > 0.0)
            {
                shares[liability.Id] = share;
            }
        }

        return shares;
    }

    public static double ShareOf(IReadOnlyDictionary<string, double> shares, string? liabilityId)
    {
        // A null id or an id that is not found gives 0, so the recoverables below come out as 0.
        return liabilityId is not null && shares.TryGetValue(liabilityId, out var share) ? share : 0.0;
    }

    /// <summary>Fills each valued liability's asset-side outputs (best estimate plus the
    /// two interest-stress recoverables).</summary>
    public static void Apply(RunModel run, IEnumerable<LiabilityResult> liabilities)
    {
        var shares = Shares(run);
        foreach (var liability in liabilities)
        {
            var share = ShareOf(shares, liability.Id);
            liability.ReinsuranceShare = share;
            // Each recoverable is the share times the matching BEL. For example, share 0.3 on a
            // base BEL of 100 gives 30.
            liability.ReinsuranceRecoverable = share * liability.BaseBel;
            liability.ReinsuranceRecoverableUp = share * liability.InterestUpBel;
            liability.ReinsuranceRecoverableDown = share * liability.InterestDownBel;
        }
    }
}
