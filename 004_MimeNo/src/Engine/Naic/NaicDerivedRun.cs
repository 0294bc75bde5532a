/*
 * Holds the working state of one NAIC derivation pass: the run, the shared calculation package,
 * the line-item snapshot and the factor pack, plus notes, derived asset charges and settable
 * balance-sheet totals. AddLineage turns each snapshot asset and liability into a derivation row.
 * It keeps those rows in order in the public lists and also indexes them by id in private
 * case-insensitive dictionaries. AssetLineage and Contribute read only those dictionaries, so
 * AddLineage must run first; before it runs, lookups return null and Contribute records nothing.
 */
using System.Collections;
using MimeNo.Models;

namespace MimeNo.Engine.Naic
{
internal sealed class NaicDerivedRun
{
    public required RunModel Run { get; init; }

    public required CalculationPackage Shared { get; init; }

    public required NaicLineItemSnapshot Snapshot { get; init; }

    public required NaicBuiltInFactorPack Pack { get; init; }

    public List<NaicCoverageIssue> Notes { get; } = new();

    public Dictionary<string, string> AssetNotes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<NaicAssetChargeResult> DerivedAssetCharges { get; } = new();

    public double AdmittedAssets { get; set; }
    public double TotalLiabilities { get; set; }
    public double CapitalAndSurplus { get; set; }
    public double AdmittedDeferredTaxAsset { get; set; }
    public double DeferredTaxLiability { get; set; }
    public double TacEligibleAssetValuationReserve { get; set; }
    public double NonAdmittedInsuranceAffiliates { get; set; }

    public List<NaicAssetDerivationRow> AssetDerivations { get; } = new();
    public List<NaicLiabilityDerivationRow> LiabilityDerivations { get; } = new();
    /// <summary>
    /// Id indexes over the public derivation lists; ids compare case-insensitively, so "A1" and
    /// "a1" resolve to the same row.
    /// </summary>
    readonly Dictionary<string, NaicAssetDerivationRow> _assetLineage = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, NaicLiabilityDerivationRow> _liabilityLineage = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null id is looked up as the empty string instead of throwing; an unknown id gives null.
    /// </summary>
    public NaicAssetDerivationRow? AssetLineage(string id) => _assetLineage.TryGetValue(id ?? string.Empty, out var row) ? row : null;

    /// <summary>
    /// Each call appends new rows to both lists and repoints the indexes at the newest rows.
    /// </summary>
    public void AddLineage()
    {
        // A NaN or infinite entity margin is stored as 0, and this single value is copied onto
        // every liability row.
        var reserveMargin = double.IsFinite(Snapshot.Entity.ReserveMarginOverBel) ? Snapshot.Entity.ReserveMarginOverBel : 0;
        foreach (var asset in Snapshot.Assets)
        {
            // DesignationUnrated is true only when the designation was defaulted and Basis
            // contains the exact, case-sensitive text "(no rating)".
            var row = new NaicAssetDerivationRow
            {
                AssetId = asset.Id,
                AssetName = asset.Name,
                AssetType = asset.Type,
                Designation = asset.Designation,
                IssuerId = asset.IssuerId,
                MarketValue = asset.MarketValue,
                StatutoryValue = asset.StatutoryValue,
                NonAdmittedValue = asset.NonAdmittedValue,
                AdmittedValue = asset.AdmittedValue,
                StatutoryValueDefaulted = asset.StatutoryDefaulted,
                AssetTypeDefaulted = asset.TypeDefaulted,
                DesignationDefaulted = asset.DesignationDefaulted,
                DesignationUnrated = asset.DesignationDefaulted && asset.Basis.Contains("(no rating)", StringComparison.Ordinal),
                Basis = asset.Basis,
            };
            AssetDerivations.Add(row);
            // With duplicate asset ids the list keeps every row, but the index keeps only the last
            // one.
            _assetLineage[asset.Id] = row;
        }

        foreach (var liability in Snapshot.Liabilities)
        {
            var row = new NaicLiabilityDerivationRow
            {
                LiabilityId = liability.Id,
                LiabilityName = liability.Name,
                Product = liability.Product,
                ProductDefaulted = liability.ProductDefaulted,
                BestEstimateLiability = liability.Bel,
                StatutoryReserve = liability.StatutoryReserve,
                ReserveDefaulted = liability.ReserveDefaulted,
                ReserveMarginOverBel = reserveMargin,
                StatutoryCurveValue = liability.StatutoryCurveValue,
                NetAmountAtRisk = liability.NetAmountAtRisk,
                NetAmountAtRiskBasis = liability.NarBasis,
                AnnualPremium = liability.AnnualPremium,
                PremiumBasis = liability.PremiumBasis,
                AnnualExpense = liability.AnnualExpense,
                InterestRateRisk = liability.InterestRateRisk,
                InterestRateRiskDefaulted = liability.InterestRateRiskDefaulted,
                ClaimsReserveShare = liability.ClaimsReserveShare,
            };
            LiabilityDerivations.Add(row);
            _liabilityLineage[liability.Id] = row;
        }
    }

    /// <summary>
    /// Appends one line contribution to the derivation row of each liability whose amount is
    /// usable; repeated calls for different lines accumulate on the same row.
    /// </summary>
    public void Contribute(IEnumerable<NaicSnapshotLiability> rows,
        Func<NaicSnapshotLiability, double> amount, string lineId,
        string schedule, string component, string description, string measure)
    {
        foreach (var row in rows)
        {
            var value = amount(row);
            // Rows are skipped silently when the amount is NaN, infinite, zero or negative, or
            // when the id has no lineage row. For example, an amount of 1200 for a known id is
            // recorded, while -5 is dropped.
            if (!double.IsFinite(value) || value <= 0
                || !_liabilityLineage.TryGetValue(row.Id, out var target)) continue;
            target.Lines.Add(new NaicLiabilityLineContribution
            {
                LineId = lineId,
                ScheduleCode = schedule,
                Component = component,
                Description = description,
                Measure = measure,
                ExposureContribution = value,
            });
        }
    }
}

}
