/*
 * Adds import diagnostics for a RunModel to a WorkbookImportDiagnostics, covering NAIC RBC
 * line-item inputs, imported NAIC projection rows, the Solvency II regime against the valuation
 * date, Solvency II parameters that differ from listed values, and securitisation holdings
 * measured against their tranche. Each check reads the run and only calls diagnostics.Add, so the
 * checks share no state beyond that collection and can run in any order. Several lists of
 * offending Ids are capped with Take(10), so a large workbook yields at most ten messages per
 * check.
 */
using MimeNo.Models;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    /// <summary>
    /// Returns at once when the check is disabled. Otherwise it matches NAIC_ line items to asset
    /// and liability Ids without regard to case, warns about lines that match nothing, and adds one
    /// coverage summary. It then checks product fit, factor overrides and the paired entity inputs.
    /// </summary>
    private static void CheckNaicLineItemInputs(WorkbookImportDiagnostics diagnostics, RunModel run, bool enabled)
    {
        if (!enabled)
        {
            return;
        }

        // A missing NaicLineItems is replaced with a fresh default instance, so the code below
        // never dereferences null on the inputs themselves.
        var inputs = run.NaicLineItems ?? new NaicLineItemInputs();
        // The formula falls back to LifeFraternal when no formula type is available, and every
        // formula-specific check below follows that value.
        var formula = run.NaicRbcSettings?.FormulaType ?? NaicRbcFormulaType.LifeFraternal;
        // Look-through-only assets are left out of the Id set, so NAIC_ values on their rows fall
        // into the warning loop below. OrdinalIgnoreCase makes "A1" and "a1" the same Id.
        var assetIds = run.Assets
            .Where(x => x.LookThroughOnly == false)
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityIds = run.Liabilities
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only line items whose Id is in these sets feed the coverage counts below.
        var assetLines = inputs.Assets.Where(x => assetIds.Contains(x.AssetId)).ToList();
        var liabilityLines = inputs.Liabilities.Where(x => liabilityIds.Contains(x.LiabilityId)).ToList();

        // Values typed onto rows the engine will never read (blank Id or a
        // look-through-only fund constituent) are worth a warning.
        foreach (var assetId in inputs.Assets
            .Where(x => !assetIds.Contains(x.AssetId))
            .Select(x => x.AssetId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10))
        {
            // Blank Ids are grouped by Distinct and reported under "NAIC_ columns". For example,
            // orphan lines with Ids "X1", "x1" and "" give two warnings: one for "X1" and one for
            // "NAIC_ columns".
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Assets",
                string.IsNullOrWhiteSpace(assetId) ? "NAIC_ columns" : assetId,
                "NAIC_ values are on a row without a usable asset Id (blank Id or a look-through-only fund constituent).",
                "Enter the NAIC_ values on the balance-sheet asset row; they are ignored here.");
        }

        foreach (var liabilityId in inputs.Liabilities
            .Where(x => !liabilityIds.Contains(x.LiabilityId))
            .Select(x => x.LiabilityId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10))
        {
            // Same rule as for assets: distinct Ids ignoring case, at most ten warnings, with
            // blank Ids labelled "NAIC_ columns".
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Liabilities",
                string.IsNullOrWhiteSpace(liabilityId) ? "NAIC_ columns" : liabilityId,
                "NAIC_ values are on a row without a usable liability Id.",
                "Enter an Id for the liability row; the NAIC_ values are ignored here.");
        }

        // The denominator counts distinct usable asset Ids rather than asset rows, because
        // duplicate Ids collapse in the hash set.
        var assetCount = assetIds.Count;
        var assetTypeCount = assetLines.Count(x => x.AssetType.HasValue);
        var statutoryValueCount = assetLines.Count(x => x.StatutoryValue.HasValue);
        var productCount = liabilityLines.Count(x => x.Product.HasValue);
        var reserveCount = liabilityLines.Count(x => x.StatutoryReserve.HasValue);

        // Always added once the check is enabled. With 8 usable assets of which 5 carry an asset
        // type, the message reads "5 of 8 asset(s) have NAIC_AssetType".
        diagnostics.Add(
            WorkbookIssueSeverity.Information,
            "US NAIC RBC",
            "Inputs",
            $"{NaicRbcFormulaTypes.Display(formula)} RBC will be calculated from the shared tables with the built-in 2025 factors: {assetTypeCount:N0} of {assetCount:N0} asset(s) have NAIC_AssetType, {statutoryValueCount:N0} have NAIC_StatutoryValue; {productCount:N0} of {liabilityIds.Count:N0} liability row(s) have NAIC_Product, {reserveCount:N0} have NAIC_StatutoryReserve.",
            "Blank NAIC_ cells use the documented defaults (asset type from AssetClass, designation from ratings/CQS, statutory value = market value, reserve = BEL). Each default is listed in the NAIC coverage notes.");

        // Without the entity section, the entity-level amounts count as zero, so this is a warning
        // rather than an error.
        if (!inputs.EntitySupplied)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "NAIC",
                "Statutory Items",
                "The NAIC tab has no Statutory Items section, so AVR, IMR, DTA/DTL, surplus notes and other entity amounts are taken as zero.",
                "Add the Statutory Items section from the template and enter the entity's annual-statement amounts; leave items blank when they do not apply.");
        }

        // Each formula flags the products it cannot charge. Property/Casualty flags Life products,
        // Health flags Life or P&C products, and any other formula, including the LifeFraternal
        // default, flags P&C products. Because of Take(10), the count shown in the message never
        // exceeds ten.
        var productsOutsideFormula = liabilityLines
            .Where(x => x.Product is { } product && formula switch
            {
                NaicRbcFormulaType.PropertyCasualty => NaicLineItemCatalog.IsLife(product),
                NaicRbcFormulaType.Health => NaicLineItemCatalog.IsLife(product)
                    || NaicLineItemCatalog.IsPropertyCasualty(product),
                _ => NaicLineItemCatalog.IsPropertyCasualty(product)
            })
            .Select(x => x.LiabilityId)
            .Take(10)
            .ToArray();
        if (productsOutsideFormula.Length > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                "NAIC_Product",
                $"{productsOutsideFormula.Length:N0} liability row(s) have a NAIC_Product outside the {NaicRbcFormulaTypes.Display(formula)} formula (e.g. {string.Join(", ", productsOutsideFormula)}). Their reserves stay on the statutory balance sheet but carry no underwriting charge in this formula.",
                "Check FormulaType on the NAIC tab, or correct NAIC_Product.");
        }

        // Applies only when P&C line experience rows exist and the formula is not
        // Property/Casualty. A null list counts as empty.
        if ((inputs.PcLineExperience?.Count ?? 0) > 0 && formula != NaicRbcFormulaType.PropertyCasualty)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "NAIC",
                "P&C Line Experience",
                "P&C line experience is only used by the Property / Casualty formula and is ignored for the selected formula.",
                "No action is needed unless FormulaType should be Property / Casualty.");
        }

        // Factor overrides: an unknown key would silently change nothing, and a
        // negative factor is a data error worth failing on.
        var knownKeys = MimeNo.Engine.Naic.NaicBuiltInFactorPack.AllKeys().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed before lookup, so " Key " matches a built-in "key". The message shows
        // the key as typed.
        foreach (var unknown in (inputs.FactorOverrides ?? new List<NaicFactorOverrideInput>())
                     .Where(x => !knownKeys.Contains(x.FactorKey.Trim()))
                     .Select(x => x.FactorKey)
                     .Take(10))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "NAIC",
                unknown,
                "The factor override key is not a built-in NAIC factor.",
                "Pick FactorKey from the drop-down (Options tab, NAIC factor key) or remove the row.");
        }

        // A blank Factor is null and does not match the pattern "is < 0", so only entered
        // negatives are reported. A row with both an unknown key and a negative factor gets two
        // errors.
        foreach (var negative in (inputs.FactorOverrides ?? new List<NaicFactorOverrideInput>())
                     .Where(x => x.Factor is < 0)
                     .Select(x => x.FactorKey)
                     .Take(10))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "NAIC",
                negative,
                "A factor override cannot be negative.",
                "Enter the replacement factor as a non-negative decimal (for example 0.3 or 30%).");
        }

        // Trend test history: all four prior-period amounts or none.
        var priorYearCount = new double?[]
        {
            inputs.Entity.FirstPriorYearTotalAdjustedCapital,
            inputs.Entity.FirstPriorYearAuthorizedControlLevelRbc,
            inputs.Entity.ThirdPriorYearTotalAdjustedCapital,
            inputs.Entity.ThirdPriorYearAuthorizedControlLevelRbc
        }.Count(x => x.HasValue);
        // Only the LifeFraternal formula takes part. Zero or four amounts pass, while 1 to 3 warn;
        // for example, entering only the two first-prior-year values produces "Only 2 of the 4".
        if (formula == NaicRbcFormulaType.LifeFraternal && priorYearCount > 0 && priorYearCount < 4)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "NAIC",
                "Trend test history",
                $"Only {priorYearCount:N0} of the 4 prior-year TAC / ACL RBC amounts are entered, so the LR035 trend test cannot be applied.",
                "Enter all four prior-year amounts, or leave all four blank.");
        }

        // Expected reported control level: both, or none.
        var entity = inputs.Entity;
        // The inequality of the two HasValue flags acts as an exclusive or. It warns only when
        // exactly one filed amount is present.
        if (entity.ExpectedAuthorizedControlLevelRbc.HasValue
            != entity.ExpectedTotalAdjustedCapital.HasValue)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "NAIC",
                "Reconciliation",
                "Only one of ExpectedAuthorizedControlLevelRbc and ExpectedTotalAdjustedCapital is entered, so no reconciliation is performed.",
                "Enter both filed amounts to reconcile the calculated result, or leave both blank.");
        }
    }

    /// <summary>
    /// Walks the Life, P&amp;C and Health projection formula tables for control-source problems and
    /// then every projected capital line for a blank Source. The Life capital table also gets the
    /// partial prior-period check.
    /// </summary>
    private static void CheckNaicProjectionImportedInputs(
        WorkbookImportDiagnostics diagnostics,
        RunModel run)
    {
        foreach (var row in run.NaicProjectionCapital)
        {
            // The format drops trailing zeros, so scenario "Base" at year 3 gives "Base / year 3"
            // and year 2.5 gives "Base / year 2.5".
            var key = $"{row.ScenarioId} / year {row.ProjectionYear:0.#########}";
            // The blank control source check comes first. The else-if means a row that has
            // expected values but no control source is not also tested for equal sources.
            if ((row.ExpectedAuthorizedControlLevelRbcValue.HasValue
                || row.ExpectedTotalAdjustedCapitalValue.HasValue)
                && string.IsNullOrWhiteSpace(row.ControlSource))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC Projection Capital",
                    key,
                    "The ACL RBC / TAC control source is blank.",
                    "Enter ControlSource for the expected ACL RBC and TAC values; the projected results stay incomplete until it is entered.");
            }
            else if (!string.IsNullOrWhiteSpace(row.Source)
                && row.Source.Trim().Equals(row.ControlSource?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC Projection Capital",
                    key,
                    "The assumption source and the control source are the same.",
                    "Enter different Source and ControlSource values for the projected formula inputs and the ACL RBC / TAC controls.");
            }

            // This check runs for every row, whatever the source checks found, and unlike the
            // line-item version it is not limited to one formula.
            var priorCount = new double?[]
            {
                row.FirstPriorYearTotalAdjustedCapital,
                row.FirstPriorYearAuthorizedControlLevelRbc,
                row.ThirdPriorYearTotalAdjustedCapital,
                row.ThirdPriorYearAuthorizedControlLevelRbc
            }.Count(x => x.HasValue);
            if (priorCount > 0 && priorCount < 4)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC Projection Capital",
                    key,
                    $"The LR035 prior-period input set is partial ({priorCount:N0} of 4 amounts supplied).",
                    "Supply all four direct first-/third-prior-year TAC and ACL RBC amounts, or clear all four only when the trend test is not applicable.");
            }
        }

        foreach (var row in run.NaicPcProjectionFormula)
        {
            var key = $"{row.ScenarioId} / year {row.ProjectionYear:0.#########}";
            if ((row.ExpectedAuthorizedControlLevelRbc.HasValue || row.ExpectedTotalAdjustedCapital.HasValue)
                && string.IsNullOrWhiteSpace(row.ControlSource))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC P&C Projection Formula",
                    key,
                    "The ACL RBC / TAC control source is blank.",
                    "Enter ControlSource for the expected ACL RBC and TAC values of the projected P&C results.");
                // Skips the equal-source test for this row, giving the same outcome as the else-if
                // in the Life loop.
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.Source)
                && row.Source.Trim().Equals(row.ControlSource?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC P&C Projection Formula",
                    key,
                    "The assumption source and the control source are the same.",
                    "Enter different Source and ControlSource values for the projected P&C results.");
            }
        }

        foreach (var row in run.NaicHealthProjectionFormula)
        {
            var key = $"{row.ScenarioId} / year {row.ProjectionYear:0.#########}";
            if ((row.ExpectedAuthorizedControlLevelRbc.HasValue || row.ExpectedTotalAdjustedCapital.HasValue)
                && string.IsNullOrWhiteSpace(row.ControlSource))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC Health Proj Formula",
                    key,
                    "The ACL RBC / TAC control source is blank.",
                    "Enter ControlSource for the expected ACL RBC and TAC values of the projected Health results.");
                // Same skip as in the P&C loop: a row is reported at most once for its sources.
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.Source)
                && row.Source.Trim().Equals(row.ControlSource?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "NAIC Health Proj Formula",
                    key,
                    "The assumption source and the control source are the same.",
                    "Enter different Source and ControlSource values for the projected Health results.");
            }
        }

        // Merges the three capital-line tables into one sequence of tuples that carry their own
        // sheet label. LineType.ToString() supplies the enum name used in the key. Only rows with
        // a blank Source survive the filter.
        var lineSources = run.NaicLifeProjectionCapitalLines
            .Select(x => (
                Sheet: "NAIC Projection Life Capital",
                x.ScenarioId,
                x.ProjectionYear,
                Key: x.LineType.ToString(),
                x.Source))
            .Concat(run.NaicPcProjectionCapitalLines.Select(x => (
                Sheet: "NAIC P&C Proj Capital Lines",
                x.ScenarioId,
                x.ProjectionYear,
                Key: x.LineType.ToString(),
                x.Source)))
            .Concat(run.NaicHealthProjectionCapitalLines.Select(x => (
                Sheet: "NAIC Health Proj Cap Lines",
                x.ScenarioId,
                x.ProjectionYear,
                Key: x.LineType.ToString(),
                x.Source)))
            .Where(x => string.IsNullOrWhiteSpace(x.Source));
        // The deferred query is evaluated here. There is no Take cap, so every blank-source
        // capital line gets its own warning.
        foreach (var row in lineSources)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                row.Sheet,
                $"{row.ScenarioId} / year {row.ProjectionYear:0.#########} / {row.Key}",
                "The projected capital-line source is blank.",
                "Enter the formula-specific statutory source for this capital line.");
        }
    }

    /// <summary>
    /// Checks only whether an EUPostReform run is valued before EuReformEffectiveDate, and skips
    /// everything when the Solvency II module is switched off.
    /// </summary>
    private static void CheckSolvencyIiRuleSet(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A missing RegulatoryCalculations object counts as Solvency II switched on, because of
        // the "?? true".
        if (!(run.RegulatoryCalculations?.SolvencyII ?? true))
        {
            // The module is switched off and reports NotRun, so the regime
            // selection and every Solvency II caveat below would describe a
            // number that was never produced.
            return;
        }

        // The valuation date's time of day is dropped with .Date, so any time on the effective
        // date itself does not trigger the note.
        if (run.Regime == Regime.EUPostReform
            && run.ValuationDate.Date < EuReformEffectiveDate)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Solvency II",
                "Regime",
                $"Regime EUPostReform applies the reformed EU rules (risk margin 4.75% with the 0.96 taper, 25% interest-down/spread correlation), which take effect on {EuReformEffectiveDate:yyyy-MM-dd}. The valuation date {run.ValuationDate:yyyy-MM-dd} is earlier, so the result mixes the reformed calibration with pre-reform market data.",
                "Use this result as a forward-looking EU view only, or run the valuation at or after 30 January 2027.");
        }
    }

    /// <summary>
    /// Compares each entry of RegulatoryParameterValues with the workbook's OtherScrInputs row for
    /// the run's regime. A missing row or a value within 1e-9 produces nothing.
    /// </summary>
    private static void CheckRegulatoryParameterValues(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (var expected in RegulatoryParameterValues)
        {
            // Module, Group, Item and Field are matched without regard to case. When several rows
            // match, LastOrDefault makes the last one the row compared.
            var row = run.OtherScrInputs.LastOrDefault(x =>
                x.Regime == run.Regime
                && string.Equals(x.Module, expected.Module, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Group, expected.Group, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Item, expected.Item, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Field, expected.Field, StringComparison.OrdinalIgnoreCase));
            if (row is null || Math.Abs(row.Value - expected.Value) <= 1e-9)
            {
                continue;
            }

            var key = $"{expected.Module} / {expected.Group} / {expected.Item} / {expected.Field}";
            // Both values are printed with up to five decimals in invariant culture, so 0.25 shows
            // as "0.25" on every machine.
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Solvency II",
                key,
                $"Solvency II parameter {key} is {row.Value.ToString("0.#####", CultureInfo.InvariantCulture)}; the standard formula value is {expected.Value.ToString("0.#####", CultureInfo.InvariantCulture)} ({expected.Source}). The workbook value is used.",
                "Change the value on the Solvency II tab (OtherScrInputs) unless the difference is intended.");
        }
    }

    /// <summary>
    /// Compares securitisation holdings that have a structure Id with the current balance of the
    /// tranche they name.
    /// </summary>
    private static void CheckSecuritisationHoldings(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A tranche's current balance is the largest amount the whole structure
        // can require, so a holding carrying more than that is impossible and
        // would have been capped during the run without any record of it.
        foreach (var asset in run.Assets.Where(x => x.IsSecuritisation && !string.IsNullOrWhiteSpace(x.SecuritisationStructureId)))
        {
            // The tranche must match both the structure Id and the invested tranche Id, ignoring
            // case. A null InvestedTrancheId matches nothing, so the asset is skipped.
            var tranche = run.SecuritisationTranches.FirstOrDefault(x =>
                x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)
                && x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
            // A missing tranche, or a non-positive Notional or CurrentBalance, gives nothing to
            // compare.
            if (tranche is null || asset.Notional <= 0 || tranche.CurrentBalance <= 0)
            {
                continue;
            }

            // The tolerance is relative. With a balance of 1,000,000, a Notional up to
            // 1,000,000.001 passes and anything above it warns.
            if (asset.Notional > tranche.CurrentBalance * (1d + 1e-9))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Assets",
                    asset.Id,
                    $"Securitisation asset '{asset.Id}' holds Notional {asset.Notional.ToString("N0", CultureInfo.InvariantCulture)}, more than the current balance {tranche.CurrentBalance.ToString("N0", CultureInfo.InvariantCulture)} of tranche '{tranche.StructureId}/{tranche.TrancheId}'. The valuation caps the holding at the whole tranche.",
                    "Enter the current face amount held in Notional (leave it blank to hold the whole tranche), or correct the tranche CurrentBalance.");
            }
            else if (Math.Abs(asset.Notional - 100d) < 1e-9 && tranche.CurrentBalance > 1_000_000)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    $"Securitisation asset '{asset.Id}' has Notional 100, which values a {(100d / tranche.CurrentBalance).ToString("P6", CultureInfo.InvariantCulture)} share of tranche '{tranche.StructureId}/{tranche.TrancheId}'.",
                    "Enter the current face amount held in Notional, or leave it blank to hold the whole tranche.");
            }
        }
    }
}
