using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// The per-asset shares of the holding backing a linked policy liability (AMSG App. 3 §I.2):
/// for Art 123 unit-linked policies, the units held; for insurance-underwriting liabilities
/// where the asset return flows into the contractual benefit, the bonus rate.
/// </summary>
internal sealed class LinkedHoldingShares
{
    /// <summary>
    /// Keys are asset ids compared case-insensitively, so ids differing only in case share one
    /// entry and the last write wins.
    /// </summary>
    private readonly Dictionary<string, double> _units = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _bonus = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _blocks = new(StringComparer.OrdinalIgnoreCase);

    public static LinkedHoldingShares Of(RunModel run)
    {
        var result = new LinkedHoldingShares();
        // Duplicate liability ids collapse to the first row, so an asset links to the first
        // liability carrying that id.
        var liabilitiesById = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Assets linked to an id with no matching liability are skipped and get no share.
        foreach (var group in run.Assets.Where(a => !a.LookThroughOnly && a.LinkedLiabilityId.Length > 0)
                     .GroupBy(a => a.LinkedLiabilityId, StringComparer.OrdinalIgnoreCase))
        {
            if (!liabilitiesById.TryGetValue(group.Key, out var linked))
            {
                continue;
            }
            try
            {
                if (LiabilityProductModel.ValuedOnUnits(linked))
                {
                    var holdings = LiabilityProductModel.HoldingsOf(run, linked);
                    var linkedUnits = LiabilityProductModel.LinkedUnits(run, linked);
                    // The negated comparisons also reject NaN holdings or units, and a holding at
                    // or below 1e-12 would make the division blow up.
                    if (holdings is null || !(holdings.Value > 1e-12) || !(linkedUnits > 0))
                    {
                        continue;
                    }
                    // Units linked beyond the holding cap at one, so 150 linked units over 100
                    // held give a share of 1, not 1.5.
                    var share = Math.Clamp(linkedUnits / holdings.Value, 0, 1);
                    foreach (var asset in group)
                    {
                        result._units[asset.Id] = share;
                        result._blocks[asset.Id] = linked.Id;
                    }
                    // A unit-valued liability never also yields a bonus rate for the same assets.
                    continue;
                }
                if (LiabilityProductModel.HasAssetShare(linked) && linked.InsuranceTerms.FundFromHoldings)
                {
                    // Clamping keeps a participation rate outside 0 to 1 from scaling the asset
                    // return up or turning it negative.
                    var participation = Math.Clamp(LiabilityProductModel.ParticipationRate(linked.InsuranceTerms), 0, 1);
                    foreach (var asset in group)
                    {
                        result._bonus[asset.Id] = participation;
                        result._blocks[asset.Id] = linked.Id;
                    }
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or OverflowException)
            {
                // An invalid linked-liability configuration is reported by validation and the
                // gross liability engine; the asset still runs on its own cash flows.
            }
        }
        return result;
    }

    /// <summary>The asset's unit share when a unit-linked policy's fund includes it.</summary>
    public double? Units(string assetId) => _units.TryGetValue(assetId, out var v) ? v : null;

    /// <summary>The bonus participation rate when the asset is backing underwriting liabilities.</summary>
    public double? Bonus(string assetId) => _bonus.TryGetValue(assetId, out var v) ? v : null;

    /// <summary>
    /// An empty string means the asset backs no linked block.
    /// </summary>
    public string Block(string assetId) => _blocks.GetValueOrDefault(assetId, string.Empty);
}
