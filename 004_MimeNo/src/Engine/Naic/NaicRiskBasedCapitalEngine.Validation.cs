/*
 * Flags NAIC RBC calculation rows that cannot be trusted and lets the rest move on. Exposure rows
 * whose trimmed IDs match without regard to case lose their charge and are marked Partial. Shared
 * assets that link to a detailed exposure either take that row's values or are marked Partial with
 * a reason. Rows and factor keys are checked one rule at a time, and the check stops at the first
 * failure. Every rejection adds an issue to the package and changes the row in place.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Calculates public, factor-based NAIC RBC values. Public factor files supply the
/// annual risk charges.
/// </summary>
public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// IDs are trimmed and compared without regard to case, so "AB1" and " ab1 " collide. Every row
    /// in a colliding group is rejected, not just the later ones.
    /// </summary>
    private static void RejectDuplicateExposureIds(NaicRbcCalculationPackage package)
    {
        // Blank IDs are skipped here because ValidateCommon reports them as incomplete.
        foreach (var group in package.AssetRiskCharges
            .Where(x => !string.IsNullOrWhiteSpace(x.ExposureId))
            .GroupBy(x => x.ExposureId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .ToList())
        {
            foreach (var row in group)
            {
                row.Status = NaicCalculationStatus.Partial;
                row.BaseCharge = null;
                row.CoverageNote = "This exposure ID is duplicated across the NAIC exposure rows.";
            }
            // Only one issue is raised per group, under the first trimmed ID seen.
            AddIssue(package, group.Key, "Exposure identifier", "This exposure ID is duplicated across the NAIC exposure rows.");
        }
    }

    /// <summary>
    /// A shared asset with a workpaper link takes its values from exactly one complete detailed
    /// exposure row, or it is marked Partial with a note saying why.
    /// </summary>
    private static void ValidateSharedWorkpaperLinks(NaicRbcCalculationPackage package)
    {
        var detailedAssets = package.Assets.Where(x => !string.IsNullOrWhiteSpace(x.WorkpaperExposureId)).ToList();
        // Links are trimmed and compared without regard to case. Any link used by two or more
        // assets goes into this set.
        var duplicateLinks = detailedAssets.GroupBy(x => x.WorkpaperExposureId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in detailedAssets)
        {
            var linkId = asset.WorkpaperExposureId.Trim();
            // Every asset that shares a duplicated link is rejected, so none of them gets the
            // detailed charge.
            if (duplicateLinks.Contains(linkId))
            {
                asset.Status = NaicCalculationStatus.Partial;
                asset.Charge = null;
                asset.CoverageNote = $"Detailed NAIC exposure '{linkId}' is linked from more than one shared asset.";
                AddIssue(package, asset.AssetId, "Detailed NAIC exposure link", asset.CoverageNote);
                continue;
            }

            // Linked assets with no classification source are left unchanged by this method.
            if (string.IsNullOrWhiteSpace(asset.ClassificationSource)) continue;

            var charge = package.AssetRiskCharges.Where(x =>
                string.Equals(x.ExposureId, linkId, StringComparison.OrdinalIgnoreCase)).ToList();
            // There are three ways to fail: no matching row, more than one, or one row that is not
            // Complete. For example, two rows with ID "X9" give the "is duplicated" note.
            if (charge.Count != 1 || charge[0].Status != NaicCalculationStatus.Complete)
            {
                asset.Status = NaicCalculationStatus.Partial;
                asset.Charge = null;
                asset.CoverageNote = charge.Count == 0
                    ? $"Detailed NAIC exposure '{linkId}' was not supplied."
                    : charge.Count > 1
                        ? $"Detailed NAIC exposure '{linkId}' is duplicated."
                        : $"Detailed NAIC exposure '{linkId}' is incomplete.";
                AddIssue(package, asset.AssetId, "Detailed NAIC exposure link", asset.CoverageNote);
                continue;
            }

            // The detailed row is the single calculation source for the linked
            // asset: copy its paired exposure–factor–charge onto the shared
            // workpaper row instead of calculating the charge a second time.
            var source = charge[0];
            asset.StatementSchedule = source.StatementSchedule;
            asset.StatementLine = source.StatementLine;
            asset.AssetCategory = source.AssetCategory;
            asset.Designation = source.Designation;
            asset.IssuerId = source.IssuerId;
            asset.RiskComponent = source.RiskComponent;
            // The carrying value is replaced by the detailed row's statutory exposure, so the
            // asset and the exposure report the same base.
            asset.StatutoryCarryingValue = source.StatutoryExposure;
            asset.FactorKey = source.FactorKey;
            asset.Factor = source.BaseFactor;
            asset.Charge = source.BaseCharge;
            asset.FactorSource = source.FactorSource;
            asset.Status = NaicCalculationStatus.Complete;
            asset.CoverageNote = $"Calculated once, on the detailed NAIC exposure '{source.ExposureId}'.";
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so each row gets at most one
    /// message, recorded under its Module.
    /// </summary>
    private static bool ValidateCommon(NaicAssetRiskChargeResult row, NaicRbcCalculationPackage package)
    {
        if (string.IsNullOrWhiteSpace(row.ExposureId)) { RiskIncomplete(package,row,row.Module,"ExposureId is required."); return false; }
        if (string.IsNullOrWhiteSpace(row.StatementSchedule)) { RiskIncomplete(package,row,row.Module,"StatementSchedule is required."); return false; }
        if (!ValidNonNegative(row.StatutoryExposure)) { RiskIncomplete(package,row,row.Module,"Statutory exposure must be finite and non-negative."); return false; }
        if (string.IsNullOrWhiteSpace(row.Source)) { RiskIncomplete(package,row,row.Module,"Source provenance is required."); return false; }
        return true;
    }

    /// <summary>
    /// On failure, factor stays 0 and source stays empty. The message explains the cause: missing
    /// key, no enabled match, duplicate key, or a factor that is invalid or has no source.
    /// </summary>
    private static bool TryFactor(IReadOnlyDictionary<string,List<NaicAssetFactorInput>> factors, string? factorKey, out double factor, out string source, out string message)
    {
        factor=0; source=string.Empty;
        if (string.IsNullOrWhiteSpace(factorKey)) { message="Enter a factor key from the NAIC factor table."; return false; }
        // The lookup uses the trimmed key, but the message shows the key exactly as it was
        // entered.
        if (!factors.TryGetValue(factorKey.Trim(),out var matches)||matches.Count==0) { message=$"No enabled factor matches key '{factorKey}'."; return false; }
        if (matches.Count!=1) { message=$"Factor key '{factorKey}' is duplicated in the selected pack."; return false; }
        var item=matches[0]; if (!ValidNonNegative(item.Factor)||string.IsNullOrWhiteSpace(item.Source)) { message=$"Factor key '{factorKey}' has an invalid factor or missing source."; return false; }
        factor=item.Factor; source=item.Source; message=string.Empty; return true;
    }

    /// <summary>
    /// The summary starts with Calculated set to true. InputMode falls back to Workpapers when the
    /// settings leave it null. The audit starts out recording only the requested factor pack ID.
    /// </summary>
    private static NaicRbcCalculationPackage NewPackage(NaicRbcSettingsInput settings) => new()
    {
        Summary=new NaicRbcSummary{Calculated=true,FormulaType=settings.FormulaType,FormulaYear=settings.FormulaYear,FactorPackId=settings.FactorPackId,InputMode=settings.InputMode??NaicInputMode.Workpapers,StatutoryValuationDate=settings.StatutoryValuationDate,StandardVersion=$"NAIC {NaicRbcFormulaTypes.Display(settings.FormulaType)} RBC {settings.FormulaYear} — complete annual formula",EntityName=settings.EntityName,EntityNaicCode=settings.EntityNaicCode,StatutoryBasis=settings.StatutoryBasis},
        FactorPackAudit=new NaicFactorPackAudit{RequestedFactorPackId=settings.FactorPackId}
    };
}
