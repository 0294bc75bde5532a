using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Checks specific to the Canadian LICAT and MCT workbooks: the regulatory switches, the LICAT_ and
/// MCT_ columns that name no position, and the categorical values the engines do not recognise
/// (they fall back to an inferred value, so an entry that reads wrong would otherwise go unseen).
/// </summary>
internal static class CanadaImportChecks
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Pairing checks run even when an overlay is off; checks on the categorical columns run only
    /// when it is on.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivatives and financing trades share the Trades columns, so their Ids are pooled.
        var tradeIds = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        LicatInputs licat = run.Licat ?? new LicatInputs();
        var licatOn = run.RegulatoryCalculations?.CanadaLicat ?? false;
        SwitchedOff(diagnostics, "LICAT", "Canada LICAT", licat.Items.Count + licat.FactorOverrides.Count + licat.Regions.Count, licatOn);
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, "LICAT", licat.FactorOverrides);
        Orphans(diagnostics, "LICAT", "asset", licat.Assets.Select(x => x.AssetId), assetIds, "Assets");
        Orphans(diagnostics, "LICAT", "liability", licat.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities");
        Orphans(diagnostics, "LICAT", "trade", licat.Trades.Select(x => x.TradeId), tradeIds, "Trades");
        if (licatOn)
        {
            Unknown(diagnostics, "Assets", "LICAT_Category", "LICAT asset category", "the category is inferred from the asset",
                licat.Assets.Select(x => (x.AssetId, x.Category)), x => CanadaItemCatalog.NormalizeCategory(x, CanadaItemCatalog.LicatAssetCategories));
            Unknown(diagnostics, "Assets", "LICAT_Region", "LICAT region", "the main region is used",
                licat.Assets.Select(x => (x.AssetId, x.Region)), CanadaItemCatalog.NormalizeRegion);
            Unknown(diagnostics, "Liabilities", "LICAT_Product", "LICAT product", "the product is inferred from the block",
                licat.Liabilities.Select(x => (x.LiabilityId, x.Product)), x => CanadaItemCatalog.NormalizeCategory(x, CanadaItemCatalog.LicatProducts));
            Unknown(diagnostics, "Liabilities", "LICAT_Region", "LICAT region", "the region of the block's currency is used",
                licat.Liabilities.Select(x => (x.LiabilityId, x.Region)), CanadaItemCatalog.NormalizeRegion);
            Unknown(diagnostics, "LICAT", "Regions", "LICAT region", "its row is not used",
                licat.Regions.Select(x => (x.Region, x.Region)), CanadaItemCatalog.NormalizeRegion);
            Unknown(diagnostics, "LICAT", "MainRegion", "LICAT region", "the main region is the one with the largest best estimate",
                [("Settings", licat.Settings?.MainRegion ?? string.Empty)], CanadaItemCatalog.NormalizeRegion);
        }

        MctInputs mct = run.Mct ?? new MctInputs();
        var mctOn = run.RegulatoryCalculations?.CanadaMct ?? false;
        SwitchedOff(diagnostics, "MCT", "Canada MCT", mct.Items.Count + mct.FactorOverrides.Count, mctOn);
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, "MCT", mct.FactorOverrides);
        Orphans(diagnostics, "MCT", "asset", mct.Assets.Select(x => x.AssetId), assetIds, "Assets");
        Orphans(diagnostics, "MCT", "liability", mct.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities");
        Orphans(diagnostics, "MCT", "trade", mct.Trades.Select(x => x.TradeId), tradeIds, "Trades");
        if (mctOn)
        {
            Unknown(diagnostics, "Assets", "MCT_Category", "MCT asset category", "the category is inferred from the asset",
                mct.Assets.Select(x => (x.AssetId, x.Category)), x => CanadaItemCatalog.NormalizeCategory(x, CanadaItemCatalog.MctAssetCategories));
            Unknown(diagnostics, "Liabilities", "MCT_Class", "MCT class of insurance", "the class is inferred from the block",
                mct.Liabilities.Select(x => (x.LiabilityId, x.Class)), x => CanadaItemCatalog.NormalizeCategory(x, CanadaItemCatalog.MctClasses));
        }
    }

    /// <summary>Inputs on a regime's tab are imported but its overlay is off.</summary>
    private static void SwitchedOff(WorkbookImportDiagnostics diagnostics, string tab, string regime, int inputs, bool calculated)
    {
        if (calculated || inputs == 0)
        {
            return;
        }

        diagnostics.Add(WorkbookIssueSeverity.Information, tab, "Selection",
            inputs.ToString("N0", Inv) + $" {tab} tab input(s) were imported, but the {regime} overlay is switched off.",
            $"Set Calculate{tab} to TRUE on the {tab} tab or tick {regime} on the Overview page to calculate it.");
    }

    /// <summary>
    /// Reports each unmatched Id once, case-insensitively, naming at most ten of them.
    /// </summary>
    private static void Orphans(WorkbookImportDiagnostics diagnostics, string prefix, string what, IEnumerable<string> ids, HashSet<string> known, string table)
    {
        var bad = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (bad.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, prefix + "_ columns",
                $"{prefix}_ values on {bad.Count.ToString("N0", Inv)} row(s) do not match a {what} Id and are not used: " +
                string.Join(", ", bad.Take(10)) + (bad.Count > 10 ? ", …" : string.Empty) + ".",
                "Check the Id of the row; the values apply to the position with the same Id.");
        }
    }

    /// <summary>
    /// Entered values the catalogue does not recognise; blank cells are not reported, since a blank
    /// asks for the default.
    /// </summary>
    private static void Unknown(WorkbookImportDiagnostics diagnostics, string table, string column, string what, string fallback,
        IEnumerable<(string Id, string Value)> rows, Func<string, string> normalise)
    {
        var bad = rows.Where(x => !string.IsNullOrWhiteSpace(x.Value) && normalise(x.Value).Length == 0)
            .Select(x => $"{x.Id} ('{x.Value.Trim()}')").ToList();
        if (bad.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, column,
                $"{bad.Count.ToString("N0", Inv)} {column} value(s) are not a {what}, so {fallback}: " +
                string.Join(", ", bad.Take(10)) + (bad.Count > 10 ? ", …" : string.Empty) + ".",
                "Choose a value from the column's drop-down list.");
        }
    }
}
