/*
 * Checks the imported Insurance Capital Standard inputs on a run and records findings as
 * information, warning or error entries on the diagnostics object. It first reports whether ICS
 * rows exist while no ICS-style regime is switched on. It then runs the liability assignment
 * resolver over every liability and HRG to summarise coverage and blocked mappings. Finally it
 * cross-checks asset classifications, the single concentration settings row and the concentration
 * exposure rows against the run's assets, derivatives and securities financing transactions. Most
 * per-item lists are capped so that a bad workbook cannot flood the output.
 */
using MimeNo.Core;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder {
    /// <summary>
    /// Adds entries to diagnostics and also sets its AssignmentInputSummary when a regime is on; it
    /// returns nothing, and the run is only read.
    /// </summary>
    private static void CheckIcsImportedInputs(WorkbookImportDiagnostics diagnostics, RunModel run) {
        // A missing RegulatoryCalculations block counts as every regime off, so the later
        // regime-gated checks are skipped.
        var regimeOn = (run.RegulatoryCalculations?.InsuranceCapitalStandard ?? false)
                       || (run.RegulatoryCalculations?.JapanEsr ?? false)
                       || (run.RegulatoryCalculations?.KoreaKics ?? false)
                       || (run.RegulatoryCalculations?.TaiwanIcs ?? false);
        // The sum covers ten ICS input collections; for example, 3 curve rows plus 2 assignment
        // rows with everything else empty gives 5, reported as "5 ICS input row(s)".
        var icsRows = run.IcsLiabilityAssignments.Count + run.IcsCurves.Count + run.IcsAssetClassifications.Count +
                      run.IcsRiskChargeInputs.Count + run.IcsOperationalRiskInputs.Count + run.IcsCapitalResources.Count +
                      run.IcsBalanceSheetInputs.Count + run.IcsCurrencyStresses.Count +
                      run.IcsConcentrationSettings.Count + run.IcsConcentrationExposures.Count;
        // This is information only, because the rows are still imported and merely go unused while
        // no regime is selected.
        if (!regimeOn && icsRows > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Insurance Capital Standard", "Selection",
                $"{icsRows:N0} ICS input row(s) were imported, but none of the ICS, Japan ESR, Korea K-ICS and Taiwan TW-ICS is switched on.",
                "Enable CalculateInsuranceCapitalStandard (or CalculateJapanESR, CalculateKICS, CalculateTWICS) on Settings, or tick the regime on the Overview page, when you want to calculate its results.");

        // The resolver is built once from the whole run and used both for its import issues and
        // for resolving each liability and HRG below.
        var resolver = new IcsLiabilityAssignmentResolver(run);
        // Only the first 20 resolver issues become error entries; any further ones are not
        // reported here.
        foreach (var issue in resolver.Issues.Take(20))
            diagnostics.Add(WorkbookIssueSeverity.Error, "ICSLiabilityAssignments", "Target", issue,
                "Correct target IDs/duplicates; each row must identify exactly one liability or HRG.");

        if (regimeOn) {
            // Each target is labelled "Liability:" or "HRG:" plus its id, so the blocked-reason
            // examples can show which kind of row failed.
            var resolvedTargets =
                run.Liabilities.Select(x => ("Liability:" + x.Id, resolver.Resolve(x)))
                    .Concat(run.IcsLifeGroups.Select(x => ("HRG:" + x.GroupId, resolver.Resolve(x))))
                    .ToArray();
            var resolutions = resolvedTargets.Select(x => x.Item2).ToArray();
            // Blank dates are shown as "<blank>", and the rest are trimmed, de-duplicated and
            // sorted ordinally; for instance, "A ", "A" and " " become "<blank>", "A", because '<'
            // sorts before 'A'.
            var assignmentDates = run.IcsLiabilityAssignments.Select(x => string.IsNullOrWhiteSpace(x.AsOfDate) ? "<blank>" : x.AsOfDate.Trim())
                .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // The summary is stored on diagnostics even when there are no assignment rows, but it
            // is added as an entry only when rows exist; at most five distinct dates are listed,
            // with a suffix when there are more.
            diagnostics.AssignmentInputSummary =
                $"Run ValuationDate: {run.ValuationDate:yyyy-MM-dd} | Assignment rows: {run.IcsLiabilityAssignments.Count} | " +
                $"IsConfirmed TRUE: {run.IcsLiabilityAssignments.Count(x => x.IsConfirmed)} | " +
                $"Assignment AsOfDate(s): {string.Join(", ", assignmentDates.Take(5))}" + (assignmentDates.Length > 5 ? " (first five shown)" : "");
            if (run.IcsLiabilityAssignments.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "ICSLiabilityAssignments", "Imported state",
                    diagnostics.AssignmentInputSummary,
                    "These are the imported inputs. IsConfirmed records that the assignment was reviewed. Assignment dates must match the run reporting date. General mappings need no calculation-mode flag.");
            // Legacy and blocked are counted independently over all liabilities and HRGs, so a
            // selection that is both appears in both counts.
            var legacyCount = resolutions.Count(x => x.IsLegacy);
            var unresolvedCount = resolutions.Count(x => !x.CanValue);
            if (legacyCount > 0 || unresolvedCount > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSLiabilityAssignments", "Coverage",
                    $"{legacyCount} liability/HRG selections have only an older bucket input and no confirmed ICS assignment; {unresolvedCount} are blocked by invalid or conflicting mappings.",
                    "Populate ICS_Bucket, ICS_CurveSetId, ICS_Source, ICS_EvidenceReference and ICS_AsOfDate on the shared liability/HRG rows, reusing their Id and Currency. ICS_AsOfDate must match the run ValuationDate. Middle/Top also require reviewed eligibility and IsConfirmed TRUE. No eligibility or name-based HRG links are inferred.");
            // Blocked selections are grouped by the exact text of their note, so selections with
            // the same rejection reason produce one entry carrying the group size.
            var blockedGroups = resolvedTargets.Where(x => !x.Item2.CanValue)
                .GroupBy(x => x.Item2.Note, StringComparer.Ordinal).ToArray();
            // At most eight reason groups are expanded, each with up to three examples shown as
            // the target label plus its assignment key.
            foreach (var group in blockedGroups.Take(8)) {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSLiabilityAssignments",
                    $"Blocked reason ({group.Count()} selections)", group.Key +
                    $" Run ValuationDate: {run.ValuationDate:yyyy-MM-dd}. Examples: " +
                    string.Join("; ", group.Take(3).Select(x => $"{x.Item1} [{x.Item2.AssignmentKey}]")),
                    "Correct the stated reason at the referenced target(s) and check the imported dates. Set IsConfirmed only after the assignment has been reviewed.");
            }
            // For example, 11 distinct reasons give eight expanded entries plus this one reporting
            // 3 more.
            if (blockedGroups.Length > 8)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSLiabilityAssignments",
                    "Additional blocked reasons", $"{blockedGroups.Length - 8} additional distinct rejection reasons are not expanded in this preview; the Coverage count includes all blocked selections.",
                    "Review the per-target assignment notes in the liability and detailed Life audits.");
            // Only selections that can be valued and are not legacy count as explicitly mapped;
            // the confirmed figure in the message is a subset of this count.
            var mappedCount = resolutions.Count(x => x.CanValue && !x.IsLegacy);
            if (mappedCount > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "ICSLiabilityAssignments", "Mapping",
                    $"{mappedCount} liability/HRG selections have valid explicit mappings; {resolutions.Count(x => x.CanValue && !x.IsLegacy && x.IsConfirmed)} are confirmed (IsConfirmed TRUE).",
                    "No action is needed: these mappings are used in the calculation.");
        }

        // Asset ids are matched case-insensitively here and again below for the look-through
        // wrapper check.
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rows with a blank AssetId are skipped, and each missing id is reported once,
        // case-insensitively, up to 20 ids.
        foreach (var orphan in run.IcsAssetClassifications
                     .Where(x => !string.IsNullOrWhiteSpace(x.AssetId) && !assetIds.Contains(x.AssetId))
                     .Select(x => x.AssetId).Distinct(StringComparer.OrdinalIgnoreCase).Take(20))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSAssetClassifications", orphan,
                "The ICS classification refers to an AssetId that is not present on Assets.",
                "Correct AssetId or add the missing asset; the orphan classification is not used.");
        // When no regime is on, a count of zero or more than one produces nothing; a single row is
        // validated whether or not a regime is on.
        if (regimeOn && run.IcsConcentrationSettings.Count != 1)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationSettings", "Row count",
                $"ICS concentration requires exactly one settings row; {run.IcsConcentrationSettings.Count} row(s) were imported.",
                "Provide one complete sourced row. T is required when non-real-estate exposures exist; TotalNetInvestmentAssets is required when property exposures exist.");
        else if (run.IcsConcentrationSettings.Count == 1) {
            // This is the only settings row, because the branch is reached only when the count is
            // exactly one.
            var settings = run.IcsConcentrationSettings[0];
            // A row fails this check when it is not marked complete or when its source is blank,
            // so either gap alone raises it.
            if (!settings.IsComplete || string.IsNullOrWhiteSpace(settings.Source))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationSettings", "Completeness",
                    "The concentration settings row is not marked complete or has no source provenance.",
                    "Set IsComplete to TRUE once T, the total net investment assets and any K totals are checked, and enter their Source.");
            // The property pattern matches only when the optional value is present, so an empty
            // threshold passes, while NaN or infinity fails the finiteness test.
            if (settings.ExposureThreshold is { } t && (!double.IsFinite(t) || t < 0))
                diagnostics.Add(WorkbookIssueSeverity.Error, "ICSConcentrationSettings", "ExposureThreshold",
                    "ExposureThreshold T must be a finite non-negative amount.", "Correct T and ensure 10–100 connected groups have E_i > T.");
            if (settings.TotalNetInvestmentAssets is { } total && (!double.IsFinite(total) || total < 0))
                diagnostics.Add(WorkbookIssueSeverity.Error, "ICSConcentrationSettings", "TotalNetInvestmentAssets",
                    "TotalNetInvestmentAssets must be a finite non-negative amount.", "Enter the insurance-activity net investment assets used by L2-244.");
            if (settings.EquityChargeBeforeDiversification is { } equity && (!double.IsFinite(equity) || equity < 0))
                diagnostics.Add(WorkbookIssueSeverity.Error, "ICSConcentrationSettings", "EquityChargeBeforeDiversification",
                    "K^eq before diversification/management actions must be finite and non-negative.", "Correct or clear the optional total.");
            if (settings.CreditChargeBeforeDiversification is { } credit && (!double.IsFinite(credit) || credit < 0))
                diagnostics.Add(WorkbookIssueSeverity.Error, "ICSConcentrationSettings", "CreditChargeBeforeDiversification",
                    "K^cr before diversification/management actions must be finite and non-negative.", "Correct or clear the optional total.");
        }

        // Derivative and SFT ids are gathered into case-insensitive sets so that duplicates
        // collapse and the lookups match the exposure RecordIds regardless of case.
        var derivativeIds = run.Derivatives.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sftIds = run.SecuritiesFinancingTransactions.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Exposure rows are split by type, so a derivative id is covered only by a row typed
        // "Derivative", not by an SFT row with the same RecordId.
        var concentrationDerivativeIds = run.IcsConcentrationExposures
            .Where(x => x.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.RecordId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var concentrationSftIds = run.IcsConcentrationExposures
            .Where(x => x.ExposureType.Equals("SFT", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.RecordId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Missing-exposure coverage is checked only when a regime is on, while the row-level
        // checks below always run.
        if (regimeOn) {
            // Each direction is capped at 20 ids.
            foreach (var missingDerivative in derivativeIds.Where(x => !concentrationDerivativeIds.Contains(x)).Take(20))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationExposures", missingDerivative,
                    "Derivative has no concentration exposure or CCP exclusion row.",
                    "Add a Derivative row using the L2-241(b) credit-equivalent exposure, or explicitly mark a qualifying central-counterparty exclusion.");
            foreach (var missingSft in sftIds.Where(x => !concentrationSftIds.Contains(x)).Take(20))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationExposures", missingSft,
                    "SFT has no concentration exposure row.",
                    "Add an SFT row after applicable L2-241/L2-242 netting/collateral treatment.");
        }
        // The exposure rows are materialised once because they are scanned three times below.
        var concentrationRows = run.IcsConcentrationExposures.ToArray();
        // The type is matched case-insensitively against the known list, and every unsupported row
        // is reported without any cap.
        foreach (var unsupported in concentrationRows.Where(x => !IcsConcentrationExposureTypes.All.Contains(x.ExposureType, StringComparer.OrdinalIgnoreCase)))
            diagnostics.Add(WorkbookIssueSeverity.Error, "ICSConcentrationExposures", unsupported.RecordId,
                $"Unsupported concentration ExposureType '{unsupported.ExposureType}'.",
                "Choose one of: " + string.Join(", ", IcsConcentrationExposureTypes.All) + ".");
        // Look-through rows must name an existing asset as their wrapper, so blank RecordIds are
        // rejected together with unknown ones.
        var lookThroughWithoutWrapper = concentrationRows
            .Where(x => x.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(x.RecordId) || !assetIds.Contains(x.RecordId)))
            .ToArray();
        // Look-through problems are reported as a single summarised warning with up to five
        // examples instead of one entry per row.
        if (lookThroughWithoutWrapper.Length > 0) {
            var examples = string.Join(", ", lookThroughWithoutWrapper.Take(5)
                .Select(x => string.IsNullOrWhiteSpace(x.RecordId) ? "(blank RecordId)" : x.RecordId));
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationExposures",
                $"Fund / structured look-through rows ({lookThroughWithoutWrapper.Length:N0})",
                $"{lookThroughWithoutWrapper.Length:N0} fund / structured look-through concentration row(s) do not reference an existing wrapper AssetId. Examples: {examples}.",
                "Set RecordId to the fund/structured-product AssetId; multiple underlying rows may share that RecordId.");
        }
        // A row is counted once even if several conditions fail; it fails if it is incomplete, has
        // a blank source, or has any of the three amounts negative or non-finite.
        var invalidConcentrationAmounts = concentrationRows.Where(x => !x.IsComplete || string.IsNullOrWhiteSpace(x.Source) ||
            !double.IsFinite(x.NetExposureAmount) || x.NetExposureAmount < 0 ||
            !double.IsFinite(x.EquityChargeBeforeDiversification) || x.EquityChargeBeforeDiversification < 0 ||
            !double.IsFinite(x.CreditChargeBeforeDiversification) || x.CreditChargeBeforeDiversification < 0).ToArray();
        // As with the look-through check, incomplete rows produce one summarised warning carrying
        // the row count and up to five example RecordIds.
        if (invalidConcentrationAmounts.Length > 0) {
            var examples = string.Join(", ", invalidConcentrationAmounts.Take(5)
                .Select(x => string.IsNullOrWhiteSpace(x.RecordId) ? "(blank RecordId)" : x.RecordId));
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSConcentrationExposures",
                $"Incomplete rows ({invalidConcentrationAmounts.Length:N0})",
                $"{invalidConcentrationAmounts.Length:N0} concentration exposure row(s) are incomplete, unsourced, or contain an invalid negative/non-finite amount. Examples: {examples}.",
                "Enter non-negative E_i, K_i^eq and K_i^cr values with their Source, or mark an applicable exclusion.");
        }
    }
}
