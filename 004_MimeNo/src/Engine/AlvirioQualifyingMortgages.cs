/*
 * Computes capital charges for qualifying residential mortgages. Each directly held qualifying
 * loan, and each qualifying look-through row of a held fund, has its value taken in reporting
 * currency. The uncovered part is the loan value less 80% of a risk-adjusted property value,
 * floored at zero, and the charge is 15% of that part. Direct loans are added first. Fund rows are
 * added only when asset results are passed in. Both paths take their property value from
 * RiskAdjustedProperty.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// One exposure row. For fund rows, FxRate is 1 and PropertyValueLocal equals PropertyValue,
/// because the values are already in reporting currency.
/// </summary>
public sealed record AlvirioQualifyingMortgageExposure(
    string AssetId,
    string Name,
    string Currency,
    double FxRate,
    double LoanValue,
    double PropertyValueLocal,
    double PropertyValue,
    string PropertySource,
    double Lgd,
    double Factor,
    double Charge);

/// <summary>Qualifying residential mortgage treatment helpers for Art 125(2)(d): market value of eligible real estate collateral, plus direct fund loans tagged as qualifying residential mortgages.</summary>
public static class AlvirioQualifyingMortgages
{
    public const string Treatment = "Qualifying residential mortgage";
    public const string Category = "Type 2 — qualifying residential mortgage";
    public const double CollateralShare = 0.8;
    public const double Type2Factor = 0.15;

    /// <summary>
    /// Funds and look-through-only assets are left out here, so a fund itself is never charged as a
    /// mortgage; its loans are reached through its look-through rows.
    /// </summary>
    public static bool IsQualifying(AssetInput asset) =>
        !asset.IsFund && !asset.LookThroughOnly && IsQualifyingTreatment(asset.SpreadTreatment);

    /// <summary>
    /// A null treatment counts as empty, so it never matches. Surrounding spaces and letter case
    /// are ignored.
    /// </summary>
    public static bool IsQualifyingTreatment(string? spreadTreatment) =>
        string.Equals((spreadTreatment ?? string.Empty).Trim(), Treatment, StringComparison.OrdinalIgnoreCase);

    public static List<AlvirioQualifyingMortgageExposure> Exposures(RunModel run,
        IReadOnlyList<AssetResult>? assetResults = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        var exposures = new List<AlvirioQualifyingMortgageExposure>();
        // Duplicate IDs, matched without regard to case, keep the first result.
        var resultsById = assetResults is null
            ? null
            : assetResults.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var asset in run.Assets.Where(IsQualifying))
        {
            var fx = FxConverter.Rate(run, asset.Currency, run.ReportingCurrency);
            double loanValue;
            // A matching asset result supplies the loan value. Without one, the effective market
            // value is converted with the FX rate.
            if (resultsById is not null && resultsById.TryGetValue(asset.Id, out var result))
                loanValue = result.BaseValue;
            else
                loanValue = SolvencyCalculationEngine.EffectiveMarketValue(asset) * fx;
            // NaN or infinite values become 0, and negative values are floored at 0.
            loanValue = double.IsFinite(loanValue) ? Math.Max(0, loanValue) : 0;

            var (propertyLocal, source) = RiskAdjustedProperty(run, asset);
            var propertyValue = propertyLocal * fx;
            // Example: loan 100 and property 90 give 100 − 72 = 28 uncovered, so the charge is
            // 4.2.
            var lgd = Math.Max(0, loanValue - CollateralShare * propertyValue);
            exposures.Add(new AlvirioQualifyingMortgageExposure(
                asset.Id, asset.Name, asset.Currency, fx, loanValue, propertyLocal, propertyValue, source,
                lgd, Type2Factor, lgd * Type2Factor));
        }

        // Funds as the held asset: the look-through also carries the qualifying residential loans and their collateral,
        // so they are re-read at the fund's share.
        if (assetResults is null) return exposures;
        var assetsById = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The property shock is clamped to the range 0 to 1, with 0.25 passed as the fallback to
        // Scalar.
        var propertyStress = Math.Clamp(SolvencyCalculationEngine.Scalar(run, "PropertyStress", 0.25), 0, 1);
        // Only parents with a positive base value and at least one look-through row are read.
        foreach (var parent in assetResults.Where(r => r.LookThroughExposures.Count > 0 && r.BaseValue > 0))
        {
            // A parent is skipped when it has no matching asset, is not a fund, or is
            // look-through-only.
            if (!assetsById.TryGetValue(parent.Id, out var parentAsset) || !parentAsset.IsFund || parentAsset.LookThroughOnly) continue;
            foreach (var row in parent.LookThroughExposures.Where(e => e.BaseValue > 0 && IsQualifyingTreatment(e.SpreadTreatment)))
            {
                double propertyPortion;
                string basis;
                if (row.IsActualAsset && assetsById.TryGetValue(row.ReferenceId, out var security))
                {
                    var securityFx = FxConverter.Rate(run, security.Currency, run.ReportingCurrency);
                    var securityMarket = SolvencyCalculationEngine.EffectiveMarketValue(security) * securityFx;
                    var (securityRisk, securitySource) = RiskAdjustedProperty(run, security);
                    // The security's risk-adjusted property is scaled to the fund's share of it.
                    // Example: property 75, FX 1, security market value 200 and row value 50 give
                    // 18.75. A near-zero market value gives 0 instead of a division.
                    propertyPortion = securityMarket > 1e-12 ? securityRisk * securityFx * row.BaseValue / securityMarket : 0d;
                    basis = $"held through fund {parentAsset.Id}: {securitySource}";
                }
                else if (row.LoanToValue is > 0 and var loanToValue)
                {
                    // The property is implied from the loan to value and then shocked. Example:
                    // row 60, LTV 0.6 and shock 0.25 give 100 × 0.75 = 75.
                    propertyPortion = row.BaseValue / loanToValue * (1 - propertyStress);
                    basis = string.Create(CultureInfo.InvariantCulture, $"fund {parentAsset.Id} allocation: loan to value {loanToValue:0.0%}, less the market risk adjustment ({propertyStress:0%} property shock, Art 198(3))");
                }
                else
                {
                    propertyPortion = 0;
                    basis = $"fund {parentAsset.Id} allocation without a loan to value: no property recognised";
                }

                var lgd = Math.Max(0, row.BaseValue - CollateralShare * propertyPortion);
                var name = string.IsNullOrWhiteSpace(row.ReferenceName) ? row.ReferenceId : row.ReferenceName;
                // Joining the parent ID and reference ID keeps the same loan held through
                // different funds as separate rows.
                exposures.Add(new AlvirioQualifyingMortgageExposure(parentAsset.Id + "/" + row.ReferenceId,
                    parentAsset.Name + ": " + name, run.ReportingCurrency, 1, row.BaseValue, propertyPortion,
                    propertyPortion, basis, lgd, Type2Factor, lgd * Type2Factor));
            }
        }
        return exposures;
    }

    // The ALVIRIO mortgage property value when given; otherwise the collateral value less prior-ranking debts and the
    // market risk adjustment (Art 198/199).
    internal static (double PropertyValue, string Source) RiskAdjustedProperty(RunModel run, AssetInput asset)
    {
        var reported = asset.AlvirioMortgagePropertyValue;
        double property;
        string source;
        if (reported.HasValue)
        {
            // A reported value is used as given, even when it is zero or negative.
            property = reported.Value;
            source = "Assets tab: ALVIRIO mortgage property value";
        }
        else
        {
            // Negative collateral is floored at zero.
            property = Math.Max(0, asset.LoanCollateralValue);
            source = "Assets tab: loan collateral value";
            // Only a positive prior-ranking debt is deducted, and the result is floored at zero.
            if (asset.LoanPriorRankingDebt is > 0 and var priorRanking)
            {
                property = Math.Max(0, property - priorRanking);
                source += string.Create(CultureInfo.InvariantCulture, $", less the debt ranking ahead ({priorRanking:N0})");
            }
        }

        // A reported ALVIRIO property value is taken as already adjusted, so the shock is not applied
        // again. A property at zero or below stays as it is and gets no shock note.
        if (reported.HasValue || property <= 0) return (property, source);
        // Art 198(3): the market risk adjustment reduces the immovable property collateral by the property shock.
        var propertyStress = Math.Clamp(SolvencyCalculationEngine.Scalar(run, "PropertyStress", 0.25), 0, 1);
        // Example: collateral 200, prior debt 50 and shock 0.25 give 150 × 0.75 = 112.5.
        property *= 1 - propertyStress;
        source += string.Create(CultureInfo.InvariantCulture, $", less the market risk adjustment ({propertyStress:0%} property shock, Art 198(3))");
        return (property, source);
    }
}
