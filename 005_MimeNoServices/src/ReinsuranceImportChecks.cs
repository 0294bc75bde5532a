/*
 * Warns when reinsurance recoverables sit on the Assets tab while liability blocks already cede a
 * share of their best estimate. Check gathers the ceding liability ids, then gathers asset ids
 * that the SAM, SG RBC or S&P category marks as a reinsurers' share and that also exist among the
 * run's assets. It adds one warning naming both sets. The helpers choose singular or plural
 * wording and shorten long id lists.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal static class ReinsuranceImportChecks
{
    public static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A block counts as ceding only when its reinsurance share is positive; with no ceding
        // blocks nothing can be counted twice, so the check stops.
        List<string> cessions = run.Liabilities.Where(x => ReinsuranceAsset.Share(x.InsuranceTerms) > 0).Select(x => x.Id).ToList();
        if (cessions.Count == 0)
        {
            return;
        }

        // Ids are compared ignoring case, and an asset tagged under several regimes is listed only
        // once.
        HashSet<string> existing = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> duplicated = run.Sam.Assets.Where(x => SamItemCatalog.NormalizeAssetCategory(x.Category) == "Reinsurance asset").Select(x => x.AssetId)
            .Concat(run.SgRbc.Assets.Where(x => SgRbcItemCatalog.NormalizeAssetCategory(x.Category) == "Reinsurers' share of policy liabilities").Select(x => x.AssetId))
            .Concat(run.SandP.Assets.Where(x => SandPItemCatalog.NormalizeAssetClass(x.Class) == "Reinsurance recoverable").Select(x => x.AssetId))
            .Where(existing.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (duplicated.Count == 0)
        {
            return;
        }

        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            "Assets",
            "SAM_Category / SGRBC_Category / SP_Class",
            $"{Rows(duplicated.Count)} classified as the reinsurers' share of the technical provisions ({List(duplicated)}), while {Blocks(cessions.Count)} cede a share of " +
            $"the best estimate under a quota share, surplus or facultative treaty ({List(cessions)}). The valuation holds that share as an asset, " +
            "so these rows count it again in the total assets and in every regime that starts from them; SAM and SG RBC 2 replace the rows by the share, and the S&P capital model charges them besides the share.",
            "Remove the rows, or keep them only for a recoverable that the treaties on the Liabilities tab do not describe.");
    }

    private static string Rows(int n) => n == 1 ? "1 Assets row is" : $"{n:N0} Assets rows are";
    private static string Blocks(int n) => n == 1 ? "1 liability block" : $"{n:N0} liability blocks";
    /// <summary>
    /// With 10 ids this shows the first eight followed by "and 2 more".
    /// </summary>
    private static string List(List<string> ids) => ids.Count > 8 ? $"{string.Join(", ", ids.Take(8))} and {ids.Count - 8:N0} more" : string.Join(", ", ids);
}
