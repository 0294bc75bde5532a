/*
 * Reports problems in the matching adjustment inputs of the imported Assets and Liabilities rows
 * and the fundamental spread table, reading the run model alone. It first checks each asset's
 * sector, rating and highly predictable cash flow addition. Next it compares the MA portfolio
 * names used on each side. Last, when the run brings its own fundamental spread table, it looks
 * for currencies of MA assets that the table lacks. All findings go to the shared diagnostics
 * collection, located by sheet and by row Id and field.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Checks of the matching adjustment inputs of an imported workbook that need no run.
/// </summary>
internal static class MatchingAdjustmentImportChecks
{
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (AssetInput asset in run.Assets)
        {
            // A blank sector is allowed; a non-blank one for which Normalize returns null is
            // reported.
            if (!string.IsNullOrWhiteSpace(asset.MaSector) && MatchingAdjustmentSectors.Normalize(asset.MaSector) is null)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id + " · MA_Sector",
                    "MA_Sector '" + asset.MaSector + "' is not Government, Financial or NonFinancial; the asset class decides the sector.",
                    "Enter Government, Financial or NonFinancial, or leave it blank.");
            if (!string.IsNullOrWhiteSpace(asset.MaRating))
            {
                // The rating is first reduced to a canonical notch; NR is exempt, and any other
                // notch must map in GenericMap.
                string notch = RatingScale.CanonicalNotch(asset.MaRating);
                if (notch != "NR" && RatingCreditQualityEngine.GenericMap(notch) is null)
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id + " · MA_Rating",
                        "MA_Rating '" + asset.MaRating + "' is not a recognised rating; the Solvency II rating is used for the fundamental spread.",
                        "Enter a rating such as A-, BBB+ or Baa1, or leave it blank.");
            }
            // Only a missing addition is noted; an entered zero counts as an answer.
            if (asset.MaHighlyPredictable && asset.MaHpcfAdditionBp is null)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id + " · MA_HpcfAdditionBp",
                    "The asset has highly predictable cash flows but no addition to its fundamental spread; the UK analysis adds nothing for the cash-flow uncertainty.",
                    "Enter the firm's addition in basis points (MA_HpcfAdditionBp) if it has one.");
        }

        // Blank portfolio names are dropped and names compare without case, so MA1 and ma1 pair
        // up.
        var assetPortfolios = run.Assets.Select(a => a.MaPortfolio).Where(p => p.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityPortfolios = run.Liabilities.Select(l => l.MaPortfolio).Where(p => p.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each unmatched name is reported once, in case-insensitive order, so the findings come
        // out in a stable order.
        foreach (string portfolio in liabilityPortfolios.Where(p => !assetPortfolios.Contains(p)).Order(StringComparer.OrdinalIgnoreCase))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", "MA_Portfolio " + portfolio,
                "MA portfolio '" + portfolio + "' has liabilities but no assets, so it has no matching adjustment.",
                "Enter the same MA_Portfolio on the Assets tab for the bonds that back these liabilities.");

        foreach (string portfolio in assetPortfolios.Where(p => !liabilityPortfolios.Contains(p)).Order(StringComparer.OrdinalIgnoreCase))
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", "MA_Portfolio " + portfolio,
                "MA portfolio '" + portfolio + "' has assets but no liabilities: the Matching adjustment page shows its MA, but no best estimate uses it.",
                "Enter the same MA_Portfolio on the Liabilities tab for the liabilities these assets back.");

        MatchingAdjustmentSettings? settings = run.MatchingAdjustment;
        // The currency check runs only when the run supplies its own table.
        if (settings is not null && settings.HasOwnTable)
        {
            var currencies = settings.FundamentalSpreads.Select(r => r.Currency).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only assets in an MA portfolio count, and each missing currency appears once in the
            // message.
            var missing = run.Assets
                .Where(a => a.MaPortfolio.Length > 0 && !currencies.Contains(a.Currency))
                .Select(a => a.Currency)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (missing.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "MA Fundamental Spreads", "Currency",
                    "The fundamental spreads have no rows for " + string.Join(", ", missing) + ", which assets in MA portfolios use; those assets get no matching adjustment.",
                    "Add the published fundamental spreads for those currencies.");
        }
    }
}
