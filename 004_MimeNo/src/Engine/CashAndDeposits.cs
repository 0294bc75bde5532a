using System.Text.RegularExpressions;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>A cash/deposit counterparty exposure with its credit quality step and probability of default.</summary>
/// <param name="Counterparty">Issuer group, else issuer, else the asset itself.</param>
/// <param name="AssetIds">The positions that netted into this exposure.</param>
/// <param name="Value">Loss-given-default of the netted positions: the sum of Max(0, BaseValue).</param>
/// <param name="Cqs">Credit quality step of the position with the highest probability of default.</param>
/// <param name="ProbabilityOfDefault">PD of that position. 0.5% for an unrated credit institution.</param>
/// <param name="Note">Human-readable note including the regulatory citation.</param>
public sealed record AlvirioCashExposure(
    string Counterparty,
    IReadOnlyList<string> AssetIds,
    double Value,
    int Cqs,
    double ProbabilityOfDefault,
    string Note);

/// <summary>
/// Classification of cash, deposits and money market funds, and the cash/deposit counterparty
/// exposures used by the Solvency II calculation.
/// </summary>
public static class CashAndDeposits
{
    /// <summary>
    /// Art 199(7): probability of default for an unrated credit institution.
    /// </summary>
    public const double UnratedCreditInstitutionPd = 0.005;

    /// <summary>
    /// Two-character CIC suffix of the effective CIC code (Trim + UpperInvariant, trailing two chars).
    /// Codes shorter than two characters are returned as they are.
    /// </summary>
    private static string Cic(AssetInput asset)
    {
        var code = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // For example, " xt72 " gives "72". A one-character code such as "7" is kept as it is, so
        // it matches none of the two-character suffixes.
        return code.Length >= 2 ? code[^2..] : code;
    }

    /// <summary>
    /// Asset class is "cash / deposit", "cash" or "other asset", compared ignoring case.
    /// </summary>
    private static bool CashClass(AssetInput asset)
    {
        var cls = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // This is an exact match after trimming and lowercasing, so "cash/deposit" without the
        // spaces is not a cash class.
        return cls is "cash / deposit" or "cash" or "other asset";
    }

    /// <summary>Art 492(1)(f): CIC 72 or 75 with asset class cash/deposit, "cash" or "other asset".</summary>
    public static bool IsCashAtBank(AssetInput asset) =>
        CashClass(asset) && Cic(asset) is "72" or "75";

    /// <summary>Art 492(1)(a): CIC 71 with asset class cash/deposit, "cash" or "other asset".</summary>
    public static bool IsCashInHand(AssetInput asset) =>
        CashClass(asset) && Cic(asset) == "71";

    /// <summary>
    /// Cash at bank or cash in hand.
    /// </summary>
    public static bool OutsideConcentration(AssetInput asset) =>
        IsCashAtBank(asset) || IsCashInHand(asset);

    /// <summary>
    /// True for a Money Market Fund. The asset must be a fund; then any of: CIC suffix 43, the
    /// fund type of its AssetInput.FundId being "Money Market Fund", or its name/issuer mentioning
    /// "money market" or the whole word "mmf".
    /// </summary>
    public static bool IsMoneyMarketFund(RunModel run, AssetInput asset)
    {
        var classIsFund = asset.IsFund
            || string.Equals((asset.AssetClass ?? string.Empty).Trim(), "Fund / CIU", StringComparison.OrdinalIgnoreCase);
        if (!classIsFund)
            return false;

        if (Cic(asset) == "43")
            return true;

        // The run may be null. Then the fund type is empty and only the CIC and name tests can
        // succeed. If fund ids repeat (ignoring case), the first match decides.
        var fundType = run?.Funds.FirstOrDefault(f => f.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase))?.FundType
            ?? string.Empty;
        if (fundType.Equals("Money Market Fund", StringComparison.OrdinalIgnoreCase))
            return true;

        // Whole-word "mmf" only: "commmferce"/"immf" must not match. The lookarounds reject
        // letter and digit neighbours.
        var text = $" {asset.Name} {asset.Issuer} ".ToLowerInvariant();
        return text.Contains("money market", StringComparison.Ordinal)
            || Regex.IsMatch(text, @"(?<![a-z0-9])mmf(?![a-z0-9])", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// True for a USD money market fund whose name or issuer mentions "government" or "treasury".
    /// </summary>
    public static bool IsUsGovernmentMoneyMarketFund(RunModel run, AssetInput asset)
    {
        if (!IsMoneyMarketFund(run, asset) ||
            !(asset.Currency ?? string.Empty).Equals("USD", StringComparison.OrdinalIgnoreCase))
            return false;

        // Unlike the "mmf" test, this is a plain substring test, so any word containing
        // "government" or "treasury" counts.
        var text = (asset.Name + " " + asset.Issuer).ToLowerInvariant();
        return text.Contains("government", StringComparison.Ordinal) || text.Contains("treasury", StringComparison.Ordinal);
    }

    /// <summary>Art 492(1)(f) cash at bank and deposits to cedants, grouped by counterparty.</summary>
    public static List<AlvirioCashExposure> AlvirioExposures(
        RunModel run,
        IReadOnlyList<AssetResult> assets,
        Func<int, double> probabilityOfDefault)
    {
        var exposures = new List<AlvirioCashExposure>();
        // A null or empty result list returns an empty list before the run is touched.
        if (assets is null || assets.Count == 0)
            return exposures;

        // Results are looked up by id ignoring case. When ids repeat, the first result wins.
        var byId = assets
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Look-through-only positions are skipped, and so is cash at bank that has no result. The
        // counterparty key falls back from issuer group to issuer to the asset id, and blank names
        // are skipped.
        var eligible = run.Assets
            .Where(a => !a.LookThroughOnly && IsCashAtBank(a) && byId.ContainsKey(a.Id))
            .Select(a => (Asset: a, Value: Math.Max(0.0, byId[a.Id].BaseValue),
                Cqs: byId[a.Id].Cqs,
                Key: !string.IsNullOrWhiteSpace(a.IssuerGroup) ? a.IssuerGroup.Trim()
                    : !string.IsNullOrWhiteSpace(a.Issuer) ? a.Issuer.Trim() : a.Id));

        // Non-positive values are dropped before grouping, so a counterparty holding only
        // overdrawn accounts gets no exposure. Keys compare ignoring case, and the group key keeps
        // the spelling of its first member.
        foreach (var group in eligible.Where(x => x.Value > 0.0).GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The highest PD in the group sets the PD and CQS for the whole exposure.
            // OrderByDescending is stable, so on a tie the earliest position in run order is used.
            var reference = group
                .OrderByDescending(x => ResolvedPd(x.Asset, x.Cqs))
                .First();

            var total = group.Sum(x => x.Value);
            var pd = ResolvedPd(reference.Asset, reference.Cqs);
            // Any CQS outside 0 to 6 is reported as unrated.
            var stepText = reference.Cqs is >= 0 and <= 6
                ? $"CQS {reference.Cqs}"
                : Cic(reference.Asset) == "72" ? "an unrated credit institution, Art 199(7)" : "unrated";
            var classText = group.Any(x => Cic(x.Asset) == "75")
                ? (group.All(x => Cic(x.Asset) == "75") ? "Deposits to cedants" : "Cash at bank and deposits to cedants")
                : "Cash at bank";
            exposures.Add(new AlvirioCashExposure(
                group.Key,
                group.Select(x => x.Asset.Id).ToList(),
                total,
                reference.Cqs,
                pd,
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{classText} {string.Join(", ", group.Select(x => x.Asset.Id))}: loss-given-default {total:N2}, the Solvency II value without collateral (Art 189(2), Art 192); PD {pd:0.###%} ({stepText}).")));
        }

        return exposures;

        // An unrated CIC 72 position gets the fixed 0.5% PD. Any other unrated position asks the
        // supplied function for step 9, so that function must accept 9.
        double ResolvedPd(AssetInput asset, int cqs)
        {
            if (cqs is >= 0 and <= 6)
                return probabilityOfDefault(cqs);
            return Cic(asset) == "72" ? UnratedCreditInstitutionPd : probabilityOfDefault(9);
        }
    }
}
