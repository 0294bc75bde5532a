/*
 * Checks imported NAIC risk-based capital inputs on a run and records Information, Warning and
 * Error entries on the diagnostics object, without changing the run. It first sums every NAIC row
 * collection so it can flag inputs that were imported while the overlay is off, then always runs
 * the projection checks. It then branches on the resolved input mode. Line-item mode hands off to
 * the line-item checker and stops. Otherwise it checks, in turn, factor-pack selection and hash
 * reconciliation, orphan classifications, the statutory balance sheet and its controls,
 * formula-specific completeness for P&C and Health, and finally unmapped assets for
 * Life/Fraternal. Each check only adds entries, so one failure never stops a later check, except
 * at the two early returns.
 */
using System.Diagnostics.CodeAnalysis;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Engine.Naic;
using MimeNo.Models;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    /// <summary>
    /// Entry point for the NAIC part of the workbook diagnostics. It reads `run` and appends issues
    /// to `diagnostics`; a blocking problem becomes an Error entry rather than an exception.
    /// </summary>
    private static void CheckNaicImportedInputs(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A missing RegulatoryCalculations block counts as disabled, so every "enabled" branch
        // below is skipped.
        var enabled = run.RegulatoryCalculations?.NaicRiskBasedCapital ?? false;
        // Totals the rows across all NAIC input collections plus line-item assets and liabilities.
        // Only NaicLineItems is null-guarded, where null counts as zero; the other collections are
        // read directly, so each must be non-null or `.Count` throws.
        var supplied = run.NaicFactorPacks.Count + run.NaicFactorPackChanges.Count
                       + run.NaicAssetClassifications.Count + run.NaicAssetFactors.Count
                       + run.NaicScheduleControls.Count
                       + run.NaicMortgageExposures.Count + run.NaicRealEstateExposures.Count
                       + run.NaicOtherAssetExposures.Count + run.NaicAffiliateExposures.Count
                       + run.NaicHedgeCredits.Count + run.NaicFormulaFactors.Count
                       + run.NaicFormulaLines.Count + run.NaicAssetTaxEffects.Count
                       + run.NaicComponentControls.Count + run.NaicCapitalLines.Count
                       + run.NaicStatutoryBalanceSheetLines.Count
                       + run.NaicPcFactors.Count + run.NaicPcUnderwritingLines.Count
                       + run.NaicPcComponentLines.Count + run.NaicPcComponentControls.Count
                       + run.NaicPcCapitalLines.Count
                       + run.NaicHealthFactors.Count + run.NaicHealthComponentLines.Count
                       + run.NaicHealthComponentControls.Count + run.NaicHealthCapitalLines.Count
                       + run.NaicProjectionComponents.Count + run.NaicProjectionCapital.Count
                       + run.NaicProjectionStatutoryLines.Count
                       + run.NaicProjectionStatutoryControls.Count
                       + run.NaicLifeProjectionCapitalLines.Count
                       + run.NaicPcProjectionComponents.Count + run.NaicPcProjectionCapital.Count
                       + run.NaicPcProjectionCapitalLines.Count + run.NaicPcProjectionFormula.Count
                       + run.NaicHealthProjectionComponents.Count + run.NaicHealthProjectionCapital.Count
                       + run.NaicHealthProjectionCapitalLines.Count + run.NaicHealthProjectionFormula.Count
                       + (run.NaicLineItems?.Assets.Count ?? 0)
                       + (run.NaicLineItems?.Liabilities.Count ?? 0);
        // Only informational and only when the overlay is off. For example, 3 factor-pack rows
        // plus 12 asset-factor rows produce "15 NAIC input row(s)"; the N0 format adds group
        // separators for large counts.
        if (!enabled && supplied > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "US NAIC RBC",
                "Selection",
                $"{supplied:N0} NAIC input row(s) were imported, but the NAIC RBC overlay is disabled.",
                "Enable CalculateNAICRBC on the NAIC sheet or tick Calculate US NAIC RBC on the Overview page when you want to calculate the annual formula.");
        }

        // Projection inputs are checked before the mode split, so they are validated in both
        // line-item and factor modes and whether or not the overlay is enabled.
        CheckNaicProjectionImportedInputs(diagnostics, run);

        // In line-item mode, none of the factor-pack, statutory, P&C, Health or Life checks below
        // run; the line-item checker gets the enabled flag so it can decide severity itself.
        if (NaicInputModes.Resolve(run) == NaicInputMode.LineItems)
        {
            CheckNaicLineItemInputs(diagnostics, run, enabled);
            return;
        }

        // A blank or whitespace-only FactorPackId counts as no selection; the error is raised only
        // when the overlay is enabled.
        if (enabled && string.IsNullOrWhiteSpace(run.NaicRbcSettings.FactorPackId))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "NAIC",
                "FactorPackId",
                "No factor pack is selected, so the NAIC RBC is not calculated.",
                "Enter one FactorPackId in Settings and supply the matching metadata, change log, asset factors and formula factors.");
        }

        if (enabled && !string.IsNullOrWhiteSpace(run.NaicRbcSettings.FactorPackId))
        {
            // Matching trims both sides and ignores case, so a metadata row " life2025 " selects
            // setting "LIFE2025". A null row id is compared as empty.
            var packs = run.NaicFactorPacks
                .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), run.NaicRbcSettings.FactorPackId.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Zero or several metadata rows give one error, and the approval and hash checks are
            // skipped because no single pack can be trusted.
            if (packs.Count != 1)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC",
                    "Factor Packs",
                    packs.Count == 0
                        ? "Selected factor pack '" + run.NaicRbcSettings.FactorPackId + "' is missing."
                        : "Selected factor pack '" + run.NaicRbcSettings.FactorPackId + "' is duplicated.",
                    "Supply exactly one metadata row for the selected pack.");
            }
            else
            {
                var pack = packs[0];
                // The factor rows of all four families (asset, formula, P&C, Health) are filtered
                // with the same trimmed, case-insensitive id match and hashed together, whatever
                // formula type is selected.
                var assets = run.NaicAssetFactors
                    .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var formula = run.NaicFormulaFactors
                    .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var pc = run.NaicPcFactors
                    .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var health = run.NaicHealthFactors
                    .Where(x => string.Equals((x.FactorPackId ?? string.Empty).Trim(), (pack.FactorPackId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var actual = NaicFactorPackIntegrity.ComputeSha256(
                    assets, formula, pc, health);
                // The expected hash is normalised before comparison, so its formatting in the
                // sheet should not matter as long as it normalises to the same digest.
                var expected = NaicFactorPackIntegrity.NormalizeSha256(pack.ExpectedFactorTableSha256);
                // A missing approval is only a warning, and the hash check below still runs
                // whether or not the pack is approved.
                if (pack.Status != NaicFactorPackStatus.Approved
                    || string.IsNullOrWhiteSpace(pack.ApprovedBy)
                    || !pack.ApprovedOn.HasValue)
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Warning,
                        "NAIC",
                        pack.FactorPackId,
                        "The selected factor pack does not have Status Approved with ApprovedBy and ApprovedOn filled in.",
                        "Once the factor rows are checked and reconcile to ExpectedFactorTableSha256, set Status to Approved and fill in ApprovedBy and ApprovedOn.");
                }

                // A SHA-256 hex digest is 64 characters, so any other length, including a blank
                // cell, fails without comparison. The message carries the computed hash so a
                // checked table can be sealed by pasting it in.
                if (expected.Length != 64
                    || !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Error,
                        "NAIC",
                        pack.FactorPackId,
                        "The factor rows do not reconcile to ExpectedFactorTableSha256.",
                        "Check the factor rows, then enter this hash in ExpectedFactorTableSha256: " + actual);
                }
            }
        }

        // This orphan check runs even when the overlay is disabled. Asset ids are matched
        // case-insensitively, blank classification ids are ignored, repeated orphans are reported
        // once, and at most 20 warnings are added.
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var orphanIds = run.NaicAssetClassifications
            .Where(x => !string.IsNullOrWhiteSpace(x.AssetId) && !assetIds.Contains(x.AssetId))
            .Select(x => x.AssetId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        foreach (var id in orphanIds)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "NAIC",
                id,
                "The NAIC statutory classification refers to an AssetId that is not present on Assets.",
                "Correct AssetId or add the missing asset; the orphan statutory classification is not used.");
        }

        // The statutory balance-sheet checks apply only when the overlay is enabled, for every
        // formula type.
        if (enabled)
        {
            if (run.NaicStatutoryBalanceSheetLines.Count == 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Statutory BS", "Balance sheet lines",
                    "No statutory balance-sheet rows were imported.",
                    "Supply sourced US SAP asset, liability/reserve and capital-and-surplus rows with explicit asset admission treatment.");
            }
            else
            {
                // Exactly one CapitalAndSurplus row is required: both none and two or more produce
                // the error, with the actual count in the message.
                var capitalLines = run.NaicStatutoryBalanceSheetLines.Count(x =>
                    x.LineType == NaicStatutoryBalanceSheetLineType.CapitalAndSurplus);
                if (capitalLines != 1)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Statutory BS", "CapitalAndSurplus",
                        $"Exactly one capital-and-surplus row is required; {capitalLines:N0} were imported.",
                        "Keep one reporting-entity annual-statement capital-and-surplus row.");
                }

                // The `is ... or ... or ...` pattern binds tighter than `&&`, so a row counts only
                // if it is one of the three asset types and at least one admission field is
                // missing. Liability and capital rows are never counted here.
                var incompleteAssets = run.NaicStatutoryBalanceSheetLines.Count(x =>
                    x.LineType is NaicStatutoryBalanceSheetLineType.Asset
                        or NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
                        or NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset
                    && (x.AdmissionTreatment == NaicAdmissionTreatment.NotApplicable
                        || !x.StatementAmount.HasValue
                        || !x.NonAdmittedAmount.HasValue
                        || !x.ReportedAdmittedAmount.HasValue
                        || string.IsNullOrWhiteSpace(x.AdmissionAuthority)));
                if (incompleteAssets > 0)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Statutory BS", "Asset admission",
                        $"{incompleteAssets:N0} statutory asset row(s) have incomplete admission fields.",
                        "Provide treatment, pre-admission amount, non-admitted amount, reported admitted amount and authority for every asset row.");
                }
            }

            // A missing control block is replaced by a new default instance, so the completeness
            // test below reports it instead of throwing.
            var controls = run.NaicStatutoryBalanceSheetControl
                ?? new NaicStatutoryBalanceSheetControlInput();
            // All eight expected totals must be present and finite, which rejects NaN and
            // infinity. The tolerance must be finite and not negative, and the source must be
            // non-blank; an explicit zero passes, which is why the hint asks for a sourced zero.
            var controlsComplete = new[]
            {
                controls.ExpectedAdmittedAssets,
                controls.ExpectedTotalLiabilities,
                controls.ExpectedCapitalAndSurplus,
                controls.ExpectedAssetValuationReserve,
                controls.ExpectedInterestMaintenanceReserve,
                controls.ExpectedTacEligibleAssetValuationReserve,
                controls.ExpectedAdmittedDeferredTaxAsset,
                controls.ExpectedDeferredTaxLiability
            }.All(x => x.HasValue && double.IsFinite(x.Value))
                && double.IsFinite(controls.Tolerance)
                && controls.Tolerance >= 0d
                && !string.IsNullOrWhiteSpace(controls.Source);
            if (!controlsComplete)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Statutory BS", "Controls",
                    "The statutory balance-sheet controls are incomplete.",
                    "Supply admitted assets, liabilities, capital and surplus, AVR, IMR, TAC-eligible AVR, admitted DTA, DTL, tolerance and source; use a sourced zero when not applicable.");
            }
        }

        // P&C-only completeness checks, gated on both the overlay being enabled and the P&C
        // formula being selected.
        if (enabled && run.NaicRbcSettings.FormulaType == NaicRbcFormulaType.PropertyCasualty)
        {
            if (run.NaicPcFactors.Count == 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC P&C Workpapers",
                    "P&C Factors",
                    "The selected P/C formula has no factor rows.",
                    "Enter the 2025 P/C factor pack; Life, ICS and Bermuda factors are not substituted.");
            }

            // The fixed set of nineteen combined lines of business that the underwriting rows must
            // cover, compared case-insensitively.
            var requiredLinesOfBusiness = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "HF", "PPA", "CA", "WC", "CMP", "MPL_OCC", "MPL_CM", "SL",
                "OL", "FID_SURETY", "SPECIAL_PROPERTY_PET", "AUTO_PHYSICAL",
                "OTHER", "FIN_MORT_GUAR", "INTERNATIONAL", "REIN_PROP_FIN",
                "REIN_LIAB", "PRODUCTS_LIAB", "WARRANTY"
            };
            // Codes are trimmed and grouped case-insensitively, and blank codes are dropped. For
            // example, "ppa" and " PPA " group to a count of 2 and are reported as duplicated.
            // Codes outside the required set are never reported as extra, but are still listed if
            // duplicated.
            var suppliedLines = run.NaicPcUnderwritingLines
                .Where(x => !string.IsNullOrWhiteSpace(x.LineCode))
                .GroupBy(x => x.LineCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
            var missingLines = requiredLinesOfBusiness.Where(x => !suppliedLines.ContainsKey(x)).ToArray();
            var duplicatedLines = suppliedLines.Where(x => x.Value != 1).Select(x => x.Key).ToArray();
            // One combined error covers both problems; DefaultIfEmpty makes an empty list print as
            // "none".
            if (missingLines.Length > 0 || duplicatedLines.Length > 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC P&C Underwriting",
                    "PR017 / PR018 lines",
                    $"The nineteen-line underwriting contract is incomplete. Missing: {string.Join(", ", missingLines.DefaultIfEmpty("none"))}; duplicated: {string.Join(", ", duplicatedLines.DefaultIfEmpty("none"))}.",
                    "Supply exactly one sourced row for every P/C combined line of business.");
            }

            // Every value of the component line-type enum must appear exactly once. Because the
            // required set comes from Enum.GetValues, adding an enum member makes it required here
            // automatically.
            var componentTypes = run.NaicPcComponentLines.GroupBy(x => x.LineType)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicPcComponentLineType>().Where(x => !componentTypes.ContainsKey(x)).ToArray().Length > 0
                || componentTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC P&C Workpapers",
                    "Component Lines",
                    "PR030-PR032 component-line inputs are missing or duplicated.",
                    "Supply exactly one sourced amount for every P/C Component LineType.");
            }

            // The risk-component controls follow the same exactly-once-per-enum-value rule as the
            // component lines.
            var controlTypes = run.NaicPcComponentControls.GroupBy(x => x.RiskComponent)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicPcRiskComponent>().Any(x => !controlTypes.ContainsKey(x))
                || controlTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC P&C Workpapers",
                    "Component Controls",
                    "The R0-Rcat component controls are missing or duplicated.",
                    "Supply exactly one sourced control for R0, R1, R2, R3, R4, R5 and Rcat.");
            }

            // Capital lines follow the same rule. A value missing and a value repeated give the
            // same single error, without saying which one.
            var capitalTypes = run.NaicPcCapitalLines.GroupBy(x => x.LineType)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicPcCapitalLineType>().Any(x => !capitalTypes.ContainsKey(x))
                || capitalTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC P&C Capital",
                    "Capital Lines",
                    "PR029 capital-line inputs are missing or duplicated.",
                    "Supply exactly one sourced row for every P/C Capital LineType.");
            }
        }

        // Health-only completeness checks, mirroring the P&C structure: factor rows present, then
        // exactly one row per enum value for component lines, controls and capital lines.
        if (enabled && run.NaicRbcSettings.FormulaType == NaicRbcFormulaType.Health)
        {
            if (run.NaicHealthFactors.Count == 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "NAIC Health Workpapers",
                    "Health Factors",
                    "The selected Health formula has no factor rows.",
                    "Enter the 2025 Health XR025-XR027 constants; Life, P/C, ICS and Bermuda factors are not substituted.");
            }

            // Component lines are grouped by LineType; each Health component line type must be
            // present once and only once.
            var componentTypes = run.NaicHealthComponentLines.GroupBy(x => x.LineType)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicHealthComponentLineType>().Any(x => !componentTypes.ContainsKey(x))
                || componentTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Health Workpapers", "Component Lines",
                    "The 35 XR024/XR025 component-line inputs are missing or duplicated.",
                    "Supply exactly one sourced amount for every Health Component LineType.");
            }

            // Controls are keyed by RiskComponent, so each Health risk component needs exactly one
            // row.
            var controlTypes = run.NaicHealthComponentControls.GroupBy(x => x.RiskComponent)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicHealthRiskComponent>().Any(x => !controlTypes.ContainsKey(x))
                || controlTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Health Workpapers", "Component Controls",
                    "The H0-H4 component controls are missing or duplicated.",
                    "Supply exactly one sourced control for H0, H1, H2, H3 and H4.");
            }

            // Every Health capital line type must appear exactly once, or one error covers all
            // gaps and repeats.
            var capitalTypes = run.NaicHealthCapitalLines.GroupBy(x => x.LineType)
                .ToDictionary(x => x.Key, x => x.Count());
            if (Enum.GetValues<NaicHealthCapitalLineType>().Any(x => !capitalTypes.ContainsKey(x))
                || capitalTypes.Any(x => x.Value != 1))
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "NAIC Health Capital", "Capital Lines",
                    "XR026 capital-line inputs are missing or duplicated.",
                    "Supply exactly one sourced row for every Health Capital LineType.");
            }
        }

        // The unmapped-asset check below applies only to an enabled Life/Fraternal run; every
        // other case ends here.
        if (!enabled || run.NaicRbcSettings.FormulaType != NaicRbcFormulaType.LifeFraternal)
        {
            return;
        }

        // Assets whose Id has no classification row are collected case-insensitively. Only the
        // first 20 are taken, so the reported count is at most 20 even when more assets are
        // unmapped.
        var mappedIds = run.NaicAssetClassifications.Select(x => x.AssetId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmappedIds = run.Assets
            .Where(x => !mappedIds.Contains(x.Id))
            .Select(x => x.Id)
            .Take(20)
            .ToArray();
        if (unmappedIds.Length > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "NAIC",
                "Asset Classifications",
                $"{unmappedIds.Length:N0} asset(s) in the preview have no NAIC statutory mapping. Examples: {string.Join(", ", unmappedIds)}.",
                "Add one Asset Classifications row per shared AssetId with statutory carrying value, factor key and source.");
        }
    }
}
