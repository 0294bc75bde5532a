/*
 * These checks read an imported run, or the workbook itself, and add Information, Warning or Error
 * entries to the shared WorkbookImportDiagnostics. Each entry carries a category, a location, a
 * message and a suggested remedy, and none of these methods changes the run. The securitisation
 * check first walks each structure, comparing its pool buckets with their SubCategory and each
 * tranche's flags with each other and with its pool, and then walks every asset against the
 * tranche it invests in. The Solvency II range check looks only at rows of the run's regime, and
 * the capital model and underwriting checks return at once when they have no rows. The
 * required-sheet check uses SolvencyIiSwitchedOff to decide whether a missing Solvency II sheet is
 * an Error or only Information.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using MimeNo.Core;
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Optimiser;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    // Securitisation cross-sheet checks: the inputs of each pool bucket against its SubCategory, the flags of
    // each tranche against each other and against its pool, and each position against the tranche it invests in.
    private static void CheckSecuritisationStructures(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Formats with at most four decimals and the invariant culture, so 0.123456 prints as
        // 0.1235 and 1.25 as 1.25 whatever the machine's locale.
        static string F(double x) => x.ToString("0.####", CultureInfo.InvariantCulture);
        // Structure IDs come from both tranches and pools, so a structure with only pools or only
        // tranches is still visited; blank IDs are dropped and "ABC" and "abc" count as one
        // structure.
        foreach (var structure in run.SecuritisationTranches.Select(x => x.StructureId)
                     .Concat(run.SecuritisationPools.Select(x => x.StructureId))
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var pools = run.SecuritisationPools.Where(x => x.StructureId.Equals(structure, StringComparison.OrdinalIgnoreCase)).ToList();
            // Set once per structure: if any one bucket holds fund interests, every tranche of the
            // structure is treated as fund-backed in the STS check below.
            var holdsFunds = pools.Any(x => SecuritisationCatalog.IsFundInterests(x.SubCategory));
            foreach (var bucket in pools)
            {
                var memberLocation = structure + "/" + bucket.BucketId;
                var isFundBucket = SecuritisationCatalog.IsFundInterests(bucket.SubCategory);
                // NavGrowthRate is tested with != 0 because a negative growth is still an input,
                // while the other three count only when positive; a negative DistributionRate is
                // therefore not reported.
                if (!isFundBucket && (bucket.DistributionRate > 0 || bucket.NavGrowthRate != 0d || bucket.UnfundedCommitment > 0 || bucket.CapitalCallRate > 0))
                {
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Securitisation", memberLocation,
                        $"Pool bucket {memberLocation} ({bucket.SubCategory}) has fund-interest inputs " +
                        $"(DistributionRate, NavGrowthRate, UnfundedCommitment or CapitalCallRate); they apply only to a bucket " +
                        "of SubCategory CFO or Rated note feeder and are ignored.",
                        "Set the SubCategory to CFO or Rated note feeder when the bucket holds interests in funds, or clear the fund-interest columns.");
                }

                // The reverse case: a fund bucket carrying loan-style prepayment or default rates.
                if (isFundBucket && (bucket.AnnualCpr > 0 || bucket.AnnualDefaultRate > 0))
                {
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Securitisation", memberLocation,
                        $"Pool bucket {memberLocation} holds fund interests ({bucket.SubCategory}): AnnualCPR and AnnualDefaultRate are not used. " +
                        "Its value follows NavGrowthRate, DistributionRate and the capital calls, and RecoveryRate is the share of the value realised at the end of its term.",
                        "Express the expected losses of the funds through NavGrowthRate and RecoveryRate.");
                }

                // A commitment of zero or below counts as none, so a positive call rate has
                // nothing to draw on.
                if (isFundBucket && bucket.CapitalCallRate > 0 && bucket.UnfundedCommitment <= 0)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Securitisation", memberLocation,
                        "Pool bucket " + memberLocation + " has a CapitalCallRate but no UnfundedCommitment: nothing is called.",
                        "Enter the commitments not yet called in UnfundedCommitment.");
                }
            }

            // Tranches with a blank StructureId are never reached here, because blank IDs were
            // removed from the structure set.
            foreach (var tranche in run.SecuritisationTranches.Where(x => x.StructureId.Equals(structure, StringComparison.OrdinalIgnoreCase)))
            {
                var location = structure + "/" + tranche.TrancheId;
                if (tranche.IsSts && holdsFunds)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation", location,
                        "Tranche " + location + " is flagged STS but its pool holds interests in funds (CFO): the STS criteria admit homogeneous " +
                        "pools of loans and receivables, so the tranche is treated as non-STS.",
                        "Clear IsSTS.");
                }

                if (tranche.IsSts && tranche.IsResecuritisation)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation", location,
                        "Tranche " + location + " is flagged both STS and resecuritisation: a resecuritisation cannot be STS " +
                        "(Regulation (EU) 2017/2402 Art 8), and the resecuritisation treatment is used.",
                        "Clear IsSTS or IsResecuritisation.");
                }

                if (tranche.IsResidual && tranche.IsSenior)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation", location,
                        "Tranche " + location + " is flagged both residual and senior: a residual (equity) tranche is the most junior position and is treated as non-senior.",
                        "Clear IsSenior.");
                }

                // The CQS is range-checked only when a rating is claimed; 7, -1 and also 9 are
                // reported here, although the Solvency II parameter check accepts 9.
                if (tranche.ExternalRatingAvailable && (tranche.Cqs < 0 || tranche.Cqs > 6))
                {
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation", location,
                        $"Tranche {location} says an external rating is available but its CQS is {tranche.Cqs}: without a credit quality step 0-6 the tranche is unrated.",
                        "Enter the CQS of its rating, or clear ExternalRatingAvailable.");
                }

                // Coverage triggers are ratios of collateral (or interest) to the notes, normally above 1;
                // a positive trigger below 1 is reported.
                foreach (var (column, value) in new[] { ("OcTrigger", tranche.OcTrigger), ("IcTrigger", tranche.IcTrigger) })
                {
                    // Zero or negative means no trigger and exactly 1 is accepted; 0.8 is
                    // reported, and 125 entered as a percentage is not caught by this test.
                    if (value > 0.0 && value < 1.0)
                    {
                        diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation", location,
                            $"{column} {F(value)} of tranche {location} is below 1: a coverage test is a ratio of collateral " +
                            "(or interest) to the notes, usually above 100% (1.25 for 125%), and a trigger below 1 rarely fails.",
                            "Enter the trigger as a ratio, for example 1.25 for 125%.");
                    }
                }
            }
        }

        // Runs once over all assets, after the structure loop, not once per structure.
        foreach (var asset in run.Assets)
        {
            // A null profile is the case treated as not a securitisation position; the checks
            // below branch on null and on Modelled.
            var profile = SecuritisationProfiles.Of(run, asset);
            if (asset.SecuritisationDueDiligenceBreach && !SecuritisationProfiles.IsSecuritisationTreatment(asset.SpreadTreatment))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                    "ALVIRIO_DueDiligenceBreach is TRUE but the Solvency II spread treatment '" + asset.SpreadTreatment +
                    "' is not a securitisation treatment: the increase of Art 257(3) does not apply.",
                    "Give the position its securitisation treatment, or clear ALVIRIO_DueDiligenceBreach.");
            }

            // Only a modelled profile is compared, so a position whose tranche is not modelled
            // keeps its own residual flag without a warning.
            if (asset.SecuritisationResidual && profile != null && profile.Modelled && !profile.IsResidual)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                    "SecuritisationResidual is TRUE but the invested tranche (" + profile.Source + ") is not residual: the tranche decides.",
                    "Set IsResidual on the tranche, or clear SecuritisationResidual.");
            }

            // A position in a modelled structure whose securitisation SpreadTreatment differs from the
            // classification of its invested tranche is reported. The generic 'Securitisation tranche'
            // treatment is not compared, nor is a position whose structure has no pools in the workbook.
            var spreadTreatment = (asset.SpreadTreatment ?? string.Empty).Trim();
            // All three conditions must hold: a modelled profile, a specific securitisation
            // treatment other than the generic one, and at least one pool with the asset's
            // structure ID.
            if (profile != null && profile.Modelled && SecuritisationProfiles.IsSecuritisationTreatment(spreadTreatment)
                && !spreadTreatment.Equals("Securitisation tranche", StringComparison.OrdinalIgnoreCase)
                && run.SecuritisationPools.Any(x => x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)))
            {
                // The expected classification comes from the valuation code, and the message
                // reports that it replaces the entered treatment; the comparison is
                // case-insensitive on the trimmed text.
                var expected = SecuritisationValuation.RegulatoryClassification(run, asset).Classification;
                if (!expected.Equals(spreadTreatment, StringComparison.OrdinalIgnoreCase))
                {
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                        $"SpreadTreatment '{spreadTreatment}' is replaced by '{expected}': the treatment of a position " +
                        $"linked to a structure follows its invested tranche ({profile.Source}: IsSenior, IsSTS, IsResecuritisation, IsResidual, ExternalRatingAvailable and CQS).",
                        "Change the flags of the tranche to change the treatment.");
                }
            }

            // Only a set flag with no profile at all is reported here; a non-null profile that is
            // not modelled produces no message.
            if (asset.SecuritisationResidual && profile == null)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                    "SecuritisationResidual is TRUE but the asset is not a securitisation position " +
                    "(no structure, no CIC category 6, no securitisation treatment): the flag has no effect.",
                    "Enter its CIC code (6x) or link it to a structure.");
            }
        }
    }

    // Values on the Solvency II tab (OtherScrInputs) of the run's regime that cannot be legitimate parameters:
    // correlations outside -1 to 1, volatilities and PDs outside 0 to 1, and CQS values that are not a
    // credit quality step.
    private static void CheckOtherScrParameterRanges(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        static string F(double x) => x.ToString("0.####", CultureInfo.InvariantCulture);
        // Rows of other regimes are skipped entirely, so their values are never range-checked.
        foreach (var input in run.OtherScrInputs.Where(x => x.Regime == run.Regime))
        {
            var field = input.Field ?? string.Empty;
            var value = input.Value;
            var location = $"{input.Module} / {input.Group} / {input.Item} / {field}";
            // The branches below are an else-if chain, so each row reports at most one problem.
            string? problem = null;
            // The 1e-12 margin lets rounding noise such as 1.0000000000001 pass, while 1.01 or
            // -1.5 is reported.
            if (field.Equals("Correlation", StringComparison.OrdinalIgnoreCase) && (value < -1d - 1e-12 || value > 1d + 1e-12))
            {
                problem = "correlation " + F(value) + " is outside −1 to 1";
            }
            else if ((field.EndsWith("Sigma", StringComparison.OrdinalIgnoreCase) || field.Equals("PD", StringComparison.OrdinalIgnoreCase))
                     && (value < 0d || value > 1d + 1e-12))
            {
                problem = field + " " + F(value) + " is outside 0 to 1 (enter 8.5% as 0.085)";
            }
            else if (field.Equals("CQS", StringComparison.OrdinalIgnoreCase))
            {
                // && binds tighter than ||, so any non-integer is reported, and an integer is
                // reported only when it is outside 0 to 6 and not 9; for example 2.5, 7 and -1 are
                // reported, while 3 and 9 pass.
                if (Math.Abs(value - Math.Round(value)) > 1e-9 || (value is not (>= 0d and <= 6d)) && !(Math.Abs(value - 9d) < 1e-9))
                {
                    problem = "CQS " + F(value) + " is not a credit quality step 0-6 (or 9 for unrated)";
                }
            }

            if (problem is not null)
            {
                // The location string built from module, group, item and field serves both as the
                // entry's location and inside its message.
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Solvency II", location,
                    $"Solvency II parameter {location}: {problem}.",
                    "Correct the value on the Solvency II tab (OtherScrInputs). Out-of-range parameters are used as entered and distort the underwriting or counterparty SCR.");
            }
        }
    }

    private static void CheckCapitalModelInputs(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // With no rows there is nothing to report, not even the mode note below.
        if (run.CapitalModelInputs.Count == 0)
        {
            return;
        }

        // The mode note does not stop the checks that follow; keys are still validated in Standard
        // Formula mode.
        if (run.CapitalModelMode == CapitalModelMode.StandardFormula)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Capital Model", "Mode", $"{run.CapitalModelInputs.Count} capital calibration/override row(s) are present but Standard Formula mode is selected, so they are not used.", "Leave the rows for future use or remove them; they are not capital add-ons.");
        }

        // Each unrecognised key is reported once, whatever its letter case or how many rows repeat
        // it.
        foreach (var unknown in run.CapitalModelInputs.Where(x => !CapitalAggregationKeys.IsSupported(x.Key)).Select(x => x.Key).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Capital Model", unknown, "The capital component is not recognised and will not affect the calculation.", "Choose one of: " + string.Join(", ", CapitalAggregationKeys.All) + ".");
        }

        // Rows are grouped by their normalised key, so different spellings that normalise to the
        // same component count as duplicates; the group's count goes into the message.
        foreach (var duplicate in run.CapitalModelInputs.Where(x => CapitalAggregationKeys.IsSupported(x.Key)).GroupBy(x => CapitalAggregationKeys.Normalize(x.Key), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Capital Model", CapitalAggregationKeys.DisplayName(duplicate.Key), $"The capital component appears {duplicate.Count()} times; only the last row is used.", "Keep one row for each capital component.");
        }

        // Reported per row and not deduplicated, and unsupported keys are included, so two rows of
        // one component with no amount give two warnings.
        foreach (var missing in run.CapitalModelInputs.Where(x => x.UsesExternalCapital && !x.ExternalCapital.HasValue).Select(x => CapitalAggregationKeys.DisplayName(x.Key)).ToList())
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Capital Model", missing, "External capital amount is selected but no amount has been supplied.", "Enter the capital amount or change InputMethod to Calibration factor.");
        }
    }

    private static void CheckUnderwritingStressInputs(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        if (run.UnderwritingStressInputs.Count == 0)
        {
            return;
        }

        // Unsupported modules are reported once each, ignoring letter case.
        foreach (var unknown in run.UnderwritingStressInputs.Where(x => !UnderwritingStressModules.IsSupported(x.Module)).Select(x => x.Module).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "UnderwritingStressInputs", unknown, "The underwriting module is not recognised and the row will not be used by Life, Health or Non-life SCR.", "Choose Life, Health or NonLife.");
        }

        // Blank portfolio names are reported for every row, supported module or not, located by
        // the module's display name.
        foreach (var missing in run.UnderwritingStressInputs.Where(x => string.IsNullOrWhiteSpace(x.Portfolio)).ToList())
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "UnderwritingStressInputs", UnderwritingStressModules.DisplayName(missing.Module), "A portfolio-level underwriting row has no portfolio/segment name.", "Enter a meaningful portfolio or segment name.");
        }

        // Display names are deduplicated and sorted case-insensitively, so the listed modules
        // appear in a stable order in the message.
        var activeModules = run.UnderwritingStressInputs.Where(x => UnderwritingStressModules.IsSupported(x.Module)).Select(x => UnderwritingStressModules.DisplayName(x.Module)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        if (activeModules.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "UnderwritingStressInputs", "Calculation route", "Solvency II: portfolio-level rows replace the detailed underwriting inputs for " + string.Join(", ", activeModules) + "; they are not added on top. The ICS insurance inputs are selected separately in ICSInsuranceSettings.", "Keep these rows when portfolio-level Solvency II stress losses are intended, and check their net/gross basis and source.");
        }
    }

    private static void CheckRequiredSheets(XLWorkbook workbook, WorkbookImportDiagnostics diagnostics)
    {
        // Read once before the loop; it depends only on the Settings sheet.
        bool solvencyIiOff = SolvencyIiSwitchedOff(workbook);
        foreach (var name in RequiredSheets)
        {
            if (workbook.TryGetWorksheet(name, out _))
            {
                continue;
            }

            // A missing sheet is downgraded to Information only when Solvency II is switched off
            // and the sheet is one of the Solvency II-only sheets; every other missing required
            // sheet is an Error.
            if (solvencyIiOff && SolvencyIiOnlySheets.Contains(name))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, name, string.Empty,
                    "Solvency II is switched off (CalculateSolvencyII = FALSE) and the workbook has no Solvency II module inputs; the built-in parameters apply.",
                    "Add the Solvency II tab from a current template before switching Solvency II on.");
            }
            else
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, name, string.Empty, "Required worksheet is missing.", "Restore the worksheet from a current input template; do not rename required tabs.");
            }
        }
    }

    // Solvency II counts as switched off only when the first CalculateSolvencyII row of the Settings sheet
    // holds a value that reads as false; a missing sheet, row or unreadable value counts as switched on.
    internal static bool SolvencyIiSwitchedOff(XLWorkbook workbook)
    {
        // Without a Settings sheet the result is "switched on", so missing Solvency II sheets stay
        // Errors.
        if (!workbook.TryGetWorksheet("Settings", out var sheet))
        {
            return false;
        }

        // The first used row is skipped as a header; the setting name in column 1 is trimmed and
        // matched in any letter case.
        foreach (var row in sheet.RowsUsed().Skip(1))
        {
            if (!row.Cell(1).GetString().Trim().Equals("CalculateSolvencyII", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first matching row decides and later rows are ignored; a value that does
            // not parse makes the whole expression false, so only a value read as false returns
            // true.
            return TryParseWorkbookBoolean(row.Cell(2).GetString(), out var on) && !on;
        }

        return false;
    }

}
