/*
 * Resolves the factor pack named in the settings from the run's inputs, copies its metadata into
 * the package's audit and summary, and validates the pack and every factor row that belongs to it.
 * ResolveFactorPack first needs exactly one pack row whose trimmed id matches, ignoring case.
 * Failures before that point go through InvalidPack, which returns no pack and empty factor lists.
 * After a pack is found, each check adds to one issue list instead of returning early, so one run
 * reports every problem; each issue becomes a global issue and the first becomes the resolution's
 * message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns a resolution carrying a pass flag, the pack, the enabled rows of the asset, formula,
    /// P/C and Health tables, and a message. It fills package.FactorPackAudit and package.Summary
    /// as a side effect.
    /// </summary>
    private static FactorPackResolution ResolveFactorPack(RunModel run, NaicRbcSettingsInput settings, NaicRbcCalculationPackage package)
    {
        // A blank id is rejected outright, so a run never silently falls back to some other pack.
        if (string.IsNullOrWhiteSpace(settings.FactorPackId))
        {
            return InvalidPack(package, "Select a FactorPackId. NAIC RBC does not calculate against an unpinned factor table.");
        }

        // A null collection is treated as empty. Ids are compared trimmed and case-insensitively,
        // so " rbc-2024 " matches "RBC-2024".
        var packRows = (run.NaicFactorPacks ?? new ObservableCollection<NaicFactorPackInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), settings.FactorPackId.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (packRows.Count == 0)
        {
            return InvalidPack(package, $"Factor pack '{settings.FactorPackId}' was not supplied.");
        }
        // Duplicate ids are rejected rather than resolved by taking the first match.
        if (packRows.Count > 1)
        {
            return InvalidPack(package, $"Factor pack id '{settings.FactorPackId}' is duplicated.");
        }

        // Metadata is copied before any validation, so the audit describes the chosen pack even
        // when it later fails. Dates are cut to their Date part.
        var pack = packRows[0];
        package.FactorPackAudit.ResolvedFactorPackId = pack.FactorPackId;
        package.FactorPackAudit.Version = pack.Version;
        package.FactorPackAudit.Status = pack.Status;
        package.FactorPackAudit.EffectiveFrom = pack.EffectiveFrom?.Date;
        package.FactorPackAudit.EffectiveTo = pack.EffectiveTo?.Date;
        package.FactorPackAudit.Scope = pack.Scope;
        package.FactorPackAudit.SourceTitle = pack.SourceTitle;
        package.FactorPackAudit.SourceUrl = pack.SourceUrl;
        package.FactorPackAudit.ApprovedBy = pack.ApprovedBy;
        package.FactorPackAudit.ApprovedOn = pack.ApprovedOn?.Date;
        package.FactorPackAudit.ExpectedFactorTableSha256 = NaicFactorPackIntegrity.NormalizeSha256(pack.ExpectedFactorTableSha256);
        package.Summary.FactorPackId = pack.FactorPackId;
        package.Summary.FactorPackVersion = pack.Version;
        package.Summary.FactorPackStatus = pack.Status.ToString();

        // Every check from here adds to this list, so later checks still run after an earlier one
        // fails.
        var issues = new List<string>();
        if (pack.FormulaType != settings.FormulaType || pack.FormulaYear != settings.FormulaYear)
        {
            issues.Add($"The selected pack is for {NaicRbcFormulaTypes.Display(pack.FormulaType)} {pack.FormulaYear}, not {NaicRbcFormulaTypes.Display(settings.FormulaType)} {settings.FormulaYear}.");
        }
        // The settings date overrides the run's valuation date, and any time of day is dropped.
        var valuationDate = (settings.StatutoryValuationDate ?? run.ValuationDate).Date;
        package.Summary.StatutoryValuationDate = valuationDate;
        if (valuationDate.Year != settings.FormulaYear)
        {
            // When IsLineItemPackage holds, a year mismatch only adds an information note.
            // Otherwise it is an issue that fails the pack.
            if (IsLineItemPackage(package))
            {
                AddInformation(package, "Formula year", $"The built-in {settings.FormulaYear} formula (latest adopted basis) is applied at the {valuationDate:yyyy-MM-dd} statutory date.");
            }
            else
            {
                issues.Add($"Statutory valuation year {valuationDate.Year} does not match selected formula year {settings.FormulaYear}.");
            }
        }
        if (string.IsNullOrWhiteSpace(pack.Version))
        {
            issues.Add("The selected factor pack has no version.");
        }
        if (string.IsNullOrWhiteSpace(pack.Scope))
        {
            issues.Add("The selected factor pack has no scope statement.");
        }
        // A blank title or URL is reported here, and the URL format check below runs only when
        // both are present.
        if (string.IsNullOrWhiteSpace(pack.SourceTitle) || string.IsNullOrWhiteSpace(pack.SourceUrl))
        {
            issues.Add("The selected factor pack requires a source title and source URL.");
        }
        else if (!Uri.TryCreate(pack.SourceUrl.Trim(), UriKind.Absolute, out var sourceUri)
            || (sourceUri.Scheme != Uri.UriSchemeHttps && sourceUri.Scheme != Uri.UriSchemeHttp))
        {
            // The URL must parse as absolute with an http or https scheme, so a relative path or
            // an ftp URL fails.
            issues.Add("The selected factor pack source URL must be an absolute HTTP or HTTPS URL.");
        }
        if (!pack.SourcePublicationDate.HasValue)
        {
            issues.Add("The selected factor pack requires a source publication date.");
        }
        // An inverted range is flagged. When either date is missing this check is skipped, and the
        // effective-date check below handles it.
        if (pack.EffectiveFrom.HasValue && pack.EffectiveTo.HasValue && pack.EffectiveFrom.Value.Date > pack.EffectiveTo.Value.Date)
        {
            issues.Add("The factor pack EffectiveFrom date is after EffectiveTo.");
        }
        package.FactorPackAudit.ApprovalPassed = pack.Status == NaicFactorPackStatus.Approved
            && !string.IsNullOrWhiteSpace(pack.ApprovedBy)
            && pack.ApprovedOn.HasValue;
        // ApprovalPassed needs all three: Status Approved, a non-blank ApprovedBy, and an
        // ApprovedOn date.
        if (!package.FactorPackAudit.ApprovalPassed)
        {
            issues.Add("The selected factor pack needs Status Approved, ApprovedBy and ApprovedOn.");
        }
        // The approval must exist on or before the statutory valuation date.
        if (pack.ApprovedOn.HasValue && pack.ApprovedOn.Value.Date > valuationDate)
        {
            issues.Add("The factor-pack approval date is after the statutory valuation date.");
        }
        // This check runs only when both dates are present.
        if (pack.SourcePublicationDate.HasValue
            && pack.ApprovedOn.HasValue
            && pack.ApprovedOn.Value.Date < pack.SourcePublicationDate.Value.Date)
        {
            issues.Add("The factor-pack approval date is before its source publication date.");
        }
        package.FactorPackAudit.EffectiveDatePassed = pack.EffectiveFrom.HasValue
            && pack.EffectiveFrom.Value.Date <= valuationDate
            && (!pack.EffectiveTo.HasValue || valuationDate <= pack.EffectiveTo.Value.Date);
        // EffectiveDatePassed needs EffectiveFrom. A missing EffectiveTo means the period is
        // open-ended, and both bounds are inclusive. For example, from 2024-01-01 with no end
        // passes at valuation 2024-12-31, while a pack with no EffectiveFrom always fails.
        if (!package.FactorPackAudit.EffectiveDatePassed)
        {
            issues.Add($"Statutory valuation date {valuationDate:yyyy-MM-dd} is outside the factor pack's effective period.");
        }

        // Each table is filtered by pack id, with Enabled ignored, into an "All" list, plus an
        // enabled subset. Type, year and row-validity checks and the counts use all rows.
        // Duplicate checks and the returned lists use enabled rows only.
        var assetAll = (run.NaicAssetFactors ?? new ObservableCollection<NaicAssetFactorInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var assetFactors = assetAll.Where(x => x.Enabled).ToList();
        var formulaAll = (run.NaicFormulaFactors ?? new ObservableCollection<NaicFormulaFactorInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var formulaFactors = formulaAll.Where(x => x.Enabled).ToList();
        var pcAll = (run.NaicPcFactors ?? new ObservableCollection<NaicPcFactorInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var pcFactors = pcAll.Where(x => x.Enabled).ToList();
        var healthAll = (run.NaicHealthFactors ?? new ObservableCollection<NaicHealthFactorInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var healthFactors = healthAll.Where(x => x.Enabled).ToList();
        package.FactorPackAudit.FactorRowCount = assetAll.Count + formulaAll.Count + pcAll.Count + healthAll.Count;
        package.FactorPackAudit.EnabledFactorCount = assetFactors.Count + formulaFactors.Count + pcFactors.Count + healthFactors.Count;
        package.Summary.ActiveFactorCount = package.FactorPackAudit.EnabledFactorCount;
        // FactorRowCount includes disabled rows, so a pack whose rows are all disabled does not
        // trigger this issue.
        if (package.FactorPackAudit.FactorRowCount == 0)
        {
            issues.Add("The selected factor pack contains no factor rows.");
        }

        // Rows must carry the pack's own formula type and year, not the year from the settings.
        var mismatchedAssets = assetAll.Count(x => x.FormulaType != pack.FormulaType || x.FormulaYear != pack.FormulaYear);
        if (mismatchedAssets > 0)
        {
            issues.Add($"{mismatchedAssets:N0} factor row(s) do not match the pack's formula type and year.");
        }
        // A row counts as invalid if its key is blank, its Source is blank, or ValidNonNegative
        // rejects its Factor.
        var invalidAssetRows = assetAll.Count(x => string.IsNullOrWhiteSpace(x.FactorKey)
            || !ValidNonNegative(x.Factor)
            || string.IsNullOrWhiteSpace(x.Source));
        if (invalidAssetRows > 0)
        {
            issues.Add($"{invalidAssetRows:N0} factor row(s) have a blank key, invalid factor or missing source.");
        }
        // Duplicates are counted per key, not per row. Three enabled rows sharing the trimmed key
        // "A" in any case add one to the count.
        var duplicateAssets = assetFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Count(x => x.Count() > 1);
        if (duplicateAssets > 0)
        {
            issues.Add($"{duplicateAssets:N0} enabled factor key(s) are duplicated within the selected pack.");
        }

        var mismatchedFormulaFactors = formulaAll.Count(x => x.FormulaType != pack.FormulaType || x.FormulaYear != pack.FormulaYear);
        if (mismatchedFormulaFactors > 0)
        {
            issues.Add($"{mismatchedFormulaFactors:N0} formula-factor row(s) do not match the pack's formula type and year.");
        }
        // Unlike the other tables, a formula factor only has to be finite, so a negative value
        // passes. The bounds are optional, but when both are present the upper must be strictly
        // greater, so 10 and 10 is invalid.
        var invalidFormulaFactors = formulaAll.Count(x => string.IsNullOrWhiteSpace(x.FactorKey)
            || !double.IsFinite(x.Factor)
            || string.IsNullOrWhiteSpace(x.Source)
            || (x.LowerBound.HasValue && !ValidNonNegative(x.LowerBound))
            || (x.UpperBound.HasValue && !ValidNonNegative(x.UpperBound))
            || (x.LowerBound.HasValue && x.UpperBound.HasValue && x.UpperBound.Value <= x.LowerBound.Value));
        if (invalidFormulaFactors > 0)
        {
            issues.Add($"{invalidFormulaFactors:N0} formula-factor row(s) have an invalid key, value, tier bounds or source.");
        }
        var duplicateFormulaFactors = formulaFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Count(x => x.Count() > 1);
        if (duplicateFormulaFactors > 0)
        {
            issues.Add($"{duplicateFormulaFactors:N0} enabled formula-factor key(s) are duplicated within the selected pack.");
        }

        // The P/C table gets the same three checks as the asset table: type and year, row
        // validity, and enabled-key duplicates.
        var mismatchedPc = pcAll.Count(x => x.FormulaType != pack.FormulaType || x.FormulaYear != pack.FormulaYear);
        if (mismatchedPc > 0)
        {
            issues.Add($"{mismatchedPc:N0} P/C factor row(s) do not match the pack's formula type and year.");
        }
        var invalidPc = pcAll.Count(x => string.IsNullOrWhiteSpace(x.FactorKey)
            || !ValidNonNegative(x.Factor)
            || string.IsNullOrWhiteSpace(x.Source));
        if (invalidPc > 0)
        {
            issues.Add($"{invalidPc:N0} P/C factor row(s) have a blank key, invalid factor or missing source.");
        }
        var duplicatePc = pcFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Count(x => x.Count() > 1);
        if (duplicatePc > 0)
        {
            issues.Add($"{duplicatePc:N0} enabled P/C factor key(s) are duplicated within the selected pack.");
        }

        // The Health table gets the same three checks.
        var mismatchedHealth = healthAll.Count(x => x.FormulaType != pack.FormulaType || x.FormulaYear != pack.FormulaYear);
        if (mismatchedHealth > 0)
        {
            issues.Add($"{mismatchedHealth:N0} Health factor row(s) do not match the pack's formula type and year.");
        }
        var invalidHealth = healthAll.Count(x => string.IsNullOrWhiteSpace(x.FactorKey)
            || !ValidNonNegative(x.Factor)
            || string.IsNullOrWhiteSpace(x.Source));
        if (invalidHealth > 0)
        {
            issues.Add($"{invalidHealth:N0} Health factor row(s) have a blank key, invalid factor or missing source.");
        }
        var duplicateHealth = healthFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Count(x => x.Count() > 1);
        if (duplicateHealth > 0)
        {
            issues.Add($"{duplicateHealth:N0} enabled Health factor key(s) are duplicated within the selected pack.");
        }

        package.FactorPackAudit.ActualFactorTableSha256 = NaicFactorPackIntegrity.ComputeSha256(assetAll, formulaAll, pcAll, healthAll);
        package.FactorPackAudit.IntegrityPassed = package.FactorPackAudit.ExpectedFactorTableSha256.Length == 64
            && string.Equals(package.FactorPackAudit.ExpectedFactorTableSha256, package.FactorPackAudit.ActualFactorTableSha256, StringComparison.OrdinalIgnoreCase);
        package.Summary.FactorPackIntegrityStatus = package.FactorPackAudit.IntegrityPassed ? "Passed" : "Failed";
        // The actual hash is computed from all four "All" lists, disabled rows included. Integrity
        // passes only when the normalized expected value has 64 characters and equals the actual
        // value, ignoring case, so a missing or short expected value always fails.
        if (!package.FactorPackAudit.IntegrityPassed)
        {
            issues.Add("The selected factor table does not match its approved SHA-256 fingerprint.");
        }

        // Change-log rows are matched to the pack with the same trimmed, case-insensitive id rule.
        var changes = (run.NaicFactorPackChanges ?? new ObservableCollection<NaicFactorPackChangeInput>())
            .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        package.FactorPackAudit.ChangeLogEntryCount = changes.Count;
        package.Summary.FactorPackChangeCount = changes.Count;
        // At least one entry is required, and the row checks below run only when entries exist.
        if (changes.Count == 0)
        {
            issues.Add("The selected factor pack has no baseline/change-log entry.");
        }
        else
        {
            // A single incomplete row raises this issue once, whatever the number of bad rows.
            if (changes.Any(x => string.IsNullOrWhiteSpace(x.ChangeId)
                || string.IsNullOrWhiteSpace(x.ChangeType)
                || string.IsNullOrWhiteSpace(x.Source)
                || !x.EffectiveDate.HasValue))
            {
                issues.Add("Every factor-pack change row requires ChangeId, ChangeType, EffectiveDate and Source.");
            }
            // ChangeIds are grouped trimmed and case-insensitively, and blank ids are skipped here
            // because the check above already reports them.
            if (changes.Where(x => !string.IsNullOrWhiteSpace(x.ChangeId)).GroupBy(x => x.ChangeId!.Trim(), StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            {
                issues.Add("Factor-pack ChangeId values must be unique within the selected pack.");
            }
            // Previous and new factors are optional, but any value supplied must pass
            // ValidNonNegative.
            if (changes.Any(x => (x.PreviousFactor.HasValue && !ValidNonNegative(x.PreviousFactor))
                || (x.NewFactor.HasValue && !ValidNonNegative(x.NewFactor))))
            {
                issues.Add("Factor-pack change values must be finite and non-negative when supplied.");
            }
        }

        // Each issue is published on its own, and the audit message joins all of them with spaces.
        if (issues.Count > 0)
        {
            foreach (var issue in issues)
            {
                AddGlobalIssue(package, "Factor pack", issue);
            }
            package.FactorPackAudit.ReconciliationMessage = string.Join(" ", issues);
            // The pack and the enabled rows are still returned on failure. Only the false flag
            // marks them as unusable.
            return new FactorPackResolution(false, pack, assetFactors, formulaFactors, pcFactors, healthFactors, issues[0]);
        }

        package.FactorPackAudit.ReconciliationMessage = "Approved pack, effective-date controls, row provenance, change log and SHA-256 factor-table reconciliation all passed.";
        // The success message is fixed text. Any information note added for a year mismatch is
        // kept in the package, not in this message.
        return new FactorPackResolution(true, pack, assetFactors, formulaFactors, pcFactors, healthFactors, package.FactorPackAudit.ReconciliationMessage);
    }

    /// <summary>
    /// Used only before a unique pack is found. It returns a null pack and empty lists, and it sets
    /// integrity to "Failed" even though no hash was computed. The other audit fields are left
    /// untouched.
    /// </summary>
    private static FactorPackResolution InvalidPack(NaicRbcCalculationPackage package, string message)
    {
        AddGlobalIssue(package, "Factor pack", message);
        package.FactorPackAudit.ReconciliationMessage = message;
        package.Summary.FactorPackIntegrityStatus = "Failed";
        return new FactorPackResolution(false, null, new List<NaicAssetFactorInput>(), new List<NaicFormulaFactorInput>(), new List<NaicPcFactorInput>(), new List<NaicHealthFactorInput>(), message);
    }
}
