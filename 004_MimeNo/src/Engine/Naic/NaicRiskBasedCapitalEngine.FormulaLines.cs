/*
 * Computes the formula-line charges (insurance, interest-rate and business risk) and the LR030
 * asset tax effects, writing one result row per input into the package. CalculateFormulaLines
 * validates each line, prices it by its calculation method and sets a provisional tax effect. It
 * then hands every complete row to ApplyGroupedFormulaTaxEffects, which replaces those tax effects
 * with group-level figures. CalculateAssetTaxEffects bases schedule-linked rows on the package's
 * AssetRiskCharges and Adjustments, so those must already be filled for such rows to complete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Builds one NaicFormulaLineResult per supplied line. Factors come from factorKeys for simple
    /// lines and tier tables come from factorGroups for tiered lines. Tax effects are finalised by
    /// ApplyGroupedFormulaTaxEffects at the end.
    /// </summary>
    private static void CalculateFormulaLines(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factorKeys,
        IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factorGroups)
    {
        // A null collection is treated as empty, and ToList takes a snapshot so later edits to the
        // run's collection do not affect the loop.
        var lines = (run.NaicFormulaLines ?? new ObservableCollection<NaicFormulaLineInput>()).ToList();
        if (lines.Count == 0)
        {
            // Returning here adds no rows and skips the grouped tax pass.
            AddGlobalIssue(package, "Formula lines", "No LR019-LR029 formula lines (insurance, interest-rate and business risk) were supplied.");
            return;
        }

        // Ids are trimmed and compared case-insensitively, so "A1" and " a1 " collide, and every
        // copy of a duplicated id is rejected, not just the later ones.
        var duplicateIds = lines
            .Where(x => !string.IsNullOrWhiteSpace(x.LineId))
            .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Per-pool exposure totals, taken before any per-line validation. Only pro-rata lines with
        // a pool id and a valid exposure count; for example, lines of 300 and 700 in pool "P" give
        // a pool total of 1000. A line that later fails another check still counts toward its
        // pool.
        var tierPoolExposures = lines
            .Where(x => x.CalculationMethod == NaicFormulaCalculationMethod.ProRataTierFactor
                        && !string.IsNullOrWhiteSpace(x.TierPoolId)
                        && ValidNonNegative(x.Exposure))
            .GroupBy(x => x.TierPoolId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Exposure!.Value), StringComparer.OrdinalIgnoreCase);

        foreach (var input in lines)
        {
            // The result is created and added before validation, so every input appears in the
            // output even when it is left incomplete.
            var result = new NaicFormulaLineResult
            {
                LineId = input.LineId,
                ScheduleCode = input.ScheduleCode,
                StatementLine = input.StatementLine,
                Description = input.Description,
                RiskComponent = input.RiskComponent,
                Category = input.Category,
                CalculationMethod = input.CalculationMethod,
                Exposure = input.Exposure,
                FactorKey = input.FactorKey,
                FactorGroup = input.FactorGroup,
                TaxGroupId = input.TaxGroupId,
                TaxFactor = input.TaxFactor,
                Source = input.Source
            };
            package.FormulaLines.Add(result);

            // The checks run in a fixed order, and only the first failing check is reported for a
            // line.
            if (string.IsNullOrWhiteSpace(input.LineId) || duplicateIds.Contains(input.LineId.Trim()))
            {
                FormulaIncomplete(package, result, "Formula line", string.IsNullOrWhiteSpace(input.LineId) ? "LineId is required." : $"LineId '{input.LineId}' is duplicated.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(input.ScheduleCode) || string.IsNullOrWhiteSpace(input.Source))
            {
                FormulaIncomplete(package, result, "Formula line", "ScheduleCode and source provenance are required.");
                continue;
            }

            if (!CategoryMatchesComponent(input.Category, input.RiskComponent))
            {
                FormulaIncomplete(package, result, "Formula line", $"Category {input.Category} is not valid for component {input.RiskComponent}.");
                continue;
            }

            // The tax factor is checked for all methods because the tax effect is computed after
            // the switch for every complete line.
            if (!input.TaxFactor.HasValue || !ValidPercent(input.TaxFactor.Value))
            {
                FormulaIncomplete(package, result, "Tax effect", "TaxFactor must be finite and between zero and one.");
                continue;
            }

            // Every branch that does not continue assigns charge, which is what lets the code
            // after the switch read it.
            double charge;
            switch (input.CalculationMethod)
            {
                case NaicFormulaCalculationMethod.SimpleFactor:
                    if (!ValidNonNegative(input.Exposure))
                    {
                        FormulaIncomplete(package, result, "Formula line", "Exposure must be finite and non-negative.");
                        continue;
                    }
                    // The factor is looked up by FactorKey within the line's risk component; a
                    // failed lookup supplies its own error text.
                    if (!TryFormulaFactor(factorKeys, input.FactorKey, input.RiskComponent, out var factor, out var factorSource, out var factorError))
                    {
                        FormulaIncomplete(package, result, "Formula factor", factorError);
                        continue;
                    }
                    // For example, an exposure of 1,000,000 at a factor of 0.02 gives a charge of
                    // 20,000.
                    charge = input.Exposure!.Value * factor;
                    result.AppliedFactor = factor;
                    result.FactorSource = factorSource;
                    break;
                case NaicFormulaCalculationMethod.ProgressiveTierFactor:
                    if (!ValidNonNegative(input.Exposure))
                    {
                        FormulaIncomplete(package, result, "Tier factor", "Exposure must be finite and non-negative.");
                        continue;
                    }
                    if (!TryTierTable(factorGroups, input.FactorGroup, input.RiskComponent, out var tiers, out var tierError))
                    {
                        FormulaIncomplete(package, result, "Tier factor", tierError);
                        continue;
                    }
                    charge = ProgressiveCharge(input.Exposure!.Value, tiers);
                    // The effective factor is charge divided by exposure. Zero exposure reports 0
                    // rather than dividing by zero.
                    result.AppliedFactor = input.Exposure.Value != 0 ? charge / input.Exposure.Value : 0;
                    // Distinct tier sources are compared case-insensitively and joined with "; ".
                    result.FactorSource = string.Join("; ", tiers.Select(x => x.Source).Distinct(StringComparer.OrdinalIgnoreCase));
                    break;
                case NaicFormulaCalculationMethod.ProRataTierFactor:
                    // Initialised because short-circuiting can skip TryGetValue, leaving the out
                    // value unassigned.
                    double poolExposure = 0;
                    // A pool whose valid exposures sum to zero counts as missing, so the pro-rata
                    // charge never divides by a zero pool.
                    var poolExists = !string.IsNullOrWhiteSpace(input.TierPoolId)
                                     && tierPoolExposures.TryGetValue(input.TierPoolId.Trim(), out poolExposure)
                                     && poolExposure > 0;
                    if (!ValidNonNegative(input.Exposure))
                    {
                        FormulaIncomplete(package, result, "Pro-rata tier factor", "Exposure must be finite and non-negative.");
                        continue;
                    }
                    if (!poolExists)
                    {
                        FormulaIncomplete(package, result, "Pro-rata tier factor", "TierPoolId must identify a positive shared exposure pool.");
                        continue;
                    }
                    if (!TryTierTable(factorGroups, input.FactorGroup, input.RiskComponent, out var prorataTiers, out var prorataError))
                    {
                        FormulaIncomplete(package, result, "Pro-rata tier factor", prorataError);
                        continue;
                    }
                    // Receives both the line's own exposure and the shared pool total computed
                    // before the loop.
                    charge = ProRataTierCharge(input.Exposure!.Value, poolExposure, prorataTiers);
                    result.AppliedFactor = input.Exposure.Value != 0 ? charge / input.Exposure.Value : 0;
                    result.FactorSource = string.Join("; ", prorataTiers.Select(x => x.Source).Distinct(StringComparer.OrdinalIgnoreCase));
                    break;
                case NaicFormulaCalculationMethod.DirectCharge:
                    // A direct charge must be present and finite. Only the
                    // InsurancePremiumStabilization category may carry a negative amount, which
                    // acts as a credit.
                    if (!input.DirectCharge.HasValue || !double.IsFinite(input.DirectCharge.Value)
                        || (input.DirectCharge.Value < 0 && input.Category != NaicFormulaLineCategory.InsurancePremiumStabilization))
                    {
                        FormulaIncomplete(package, result, "Direct charge", "DirectCharge must be finite; only premium-stabilization credits may be negative.");
                        continue;
                    }
                    charge = input.DirectCharge.Value;
                    // Null marks that no factor was applied, unlike the tiered branches where zero
                    // exposure gives 0.
                    result.AppliedFactor = null;
                    result.FactorSource = input.Source;
                    break;
                default:
                    FormulaIncomplete(package, result, "Formula line", $"Unsupported calculation method '{input.CalculationMethod}'.");
                    continue;
            }

            // The tax effect is computed from the rounded charge, e.g. R(20,000 × 0.21).
            // ApplyGroupedFormulaTaxEffects later overwrites this value.
            result.PreTaxCharge = R(charge);
            result.TaxEffect = R(result.PreTaxCharge.Value * input.TaxFactor.Value);
            result.Status = NaicCalculationStatus.Complete;
            result.CoverageNote = "Calculated from the formula line inputs and the NAIC factor table.";
        }

        // This must follow the loop because it regroups only rows already marked Complete.
        ApplyGroupedFormulaTaxEffects(package);
    }

    /// <summary>
    /// Recomputes tax effects for complete formula rows by tax group, so each group's row effects
    /// add up exactly to the rounded subtotal effect.
    /// </summary>
    private static void ApplyGroupedFormulaTaxEffects(NaicRbcCalculationPackage package)
    {
        var completeLines = package.FormulaLines
            .Where(x => x.Status == NaicCalculationStatus.Complete)
            .ToList();

        // Rows without a TaxGroupId get a private key from their LineId, so each becomes a group
        // of one. Explicit ids are trimmed and matched case-insensitively.
        foreach (var group in completeLines.GroupBy(x => string.IsNullOrWhiteSpace(x.TaxGroupId) ? "__LINE__" + x.LineId : x.TaxGroupId.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToList();
            var component = members[0].RiskComponent;
            var factor = members[0].TaxFactor!.Value;
            // A group must share one risk component and one tax factor, within a 1e-12 tolerance.
            // C-2 groups must also share a category. Any mismatch fails every member, including
            // rows that were complete.
            if (members.Any(x => x.RiskComponent != component || !x.TaxFactor.HasValue || Math.Abs(x.TaxFactor.Value - factor) > 1e-12)
                || (component == NaicRiskComponent.C2 && members.Any(x => x.Category != members[0].Category)))
            {
                foreach (var member in members)
                {
                    FormulaIncomplete(package, member, "LR030 tax group", $"TaxGroupId '{group.Key}' must contain one component and tax factor; C-2 groups must also contain one category.");
                }

                continue;
            }

            // The group effect is computed from the sum of the rounded pre-tax charges, not from
            // the sum of the row effects.
            var subtotalTaxEffect = R(members.Sum(x => x.PreTaxCharge!.Value) * factor);

            // The source tax formula multiplies each stored component subtotal,
            // then adds those rounded effects. Put any total-level tax dust in
            // the largest absolute row (deterministically by LineId) so the
            // expandable total exactly equals that reported subtotal effect.
            var balancingRow = members
                .OrderByDescending(x => Math.Abs(x.PreTaxCharge!.Value))
                .ThenBy(x => x.LineId, StringComparer.OrdinalIgnoreCase)
                .First();
            // For example, with rows of 100 and 300 at a factor of 0.21, the 100 row gets R(21)
            // and the 300 row gets R(84) minus that, so the two rows sum to the subtotal effect.
            var rowTaxEffects = 0d;
            foreach (var member in members.Where(x => x != balancingRow))
            {
                member.TaxEffect = R(member.PreTaxCharge!.Value * factor);
                rowTaxEffects += member.TaxEffect.Value;
            }

            // In a group of one, this reduces to R(R(charge × factor)), the row's own rounded
            // effect.
            balancingRow.TaxEffect = R(subtotalTaxEffect - rowTaxEffects);
            // The note is appended only for explicit groups with more than one member; private
            // single-line groups keep their note unchanged.
            if (!group.Key.StartsWith("__LINE__", StringComparison.Ordinal) && members.Count > 1)
            {
                foreach (var member in members)
                {
                    member.CoverageNote += $" LR030 tax effect rounded at subtotal group '{group.Key}'.";
                }
            }
        }
    }

    /// <summary>
    /// Builds one LR030 tax-effect row per input. Each row is based either on an explicit amount or
    /// on the named schedule's asset charges plus adjustments.
    /// </summary>
    private static void CalculateAssetTaxEffects(RunModel run, NaicRbcCalculationPackage package)
    {
        // A null collection is treated as empty; with no inputs, only a global issue is recorded.
        var inputs = (run.NaicAssetTaxEffects ?? new ObservableCollection<NaicAssetTaxEffectInput>()).ToList();
        if (inputs.Count == 0)
        {
            AddGlobalIssue(package, "LR030 asset tax effects", "No C-0, C-1o or C-1cs tax-effect rows were supplied.");
            return;
        }

        // Duplicate detection uses the same trimmed, case-insensitive rule as formula lines, so
        // every copy of a repeated TaxLineId is rejected.
        var duplicates = inputs
            .Where(x => !string.IsNullOrWhiteSpace(x.TaxLineId))
            .GroupBy(x => x.TaxLineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var input in inputs)
        {
            // The row is added before validation, so rejected inputs still appear in
            // AssetTaxEffects.
            var result = new NaicAssetTaxEffectResult
            {
                TaxLineId = input.TaxLineId,
                RiskComponent = input.RiskComponent,
                SourceScheduleCode = input.SourceScheduleCode,
                TaxFactor = input.TaxFactor,
                Source = input.Source
            };
            package.AssetTaxEffects.Add(result);

            if (string.IsNullOrWhiteSpace(input.TaxLineId) || duplicates.Contains(input.TaxLineId.Trim()))
            {
                AssetTaxIncomplete(package, result, string.IsNullOrWhiteSpace(input.TaxLineId) ? "TaxLineId is required." : $"TaxLineId '{input.TaxLineId}' is duplicated.");
                continue;
            }

            // Only C-0, C-1o and C-1cs are accepted here; other components are priced through the
            // formula lines.
            if (input.RiskComponent is not (NaicRiskComponent.C0 or NaicRiskComponent.C1o or NaicRiskComponent.C1cs)
                || string.IsNullOrWhiteSpace(input.Source)
                || !input.TaxFactor.HasValue || !ValidPercent(input.TaxFactor.Value))
            {
                AssetTaxIncomplete(package, result, "Asset tax rows require C0/C1o/C1cs, a 0%-100% tax factor and source provenance.");
                continue;
            }

            // Equality of the two flags rejects both cases: both base sources supplied, or
            // neither.
            if (!string.IsNullOrWhiteSpace(input.SourceScheduleCode) == input.ExplicitBaseAmount.HasValue)
            {
                AssetTaxIncomplete(package, result, "Supply exactly one of SourceScheduleCode or ExplicitBaseAmount.");
                continue;
            }

            double baseAmount;
            if (input.ExplicitBaseAmount.HasValue)
            {
                if (!ValidNonNegative(input.ExplicitBaseAmount))
                {
                    AssetTaxIncomplete(package, result, "ExplicitBaseAmount must be finite and non-negative.");
                    continue;
                }

                baseAmount = input.ExplicitBaseAmount.Value;
            }
            else
            {
                // Matching is on the trimmed schedule code, case-insensitive, within the same risk
                // component.
                var rows = package.AssetRiskCharges
                    .Where(x => string.Equals(x.StatementSchedule.Trim(), input.SourceScheduleCode.Trim(), StringComparison.OrdinalIgnoreCase)
                                && x.RiskComponent == input.RiskComponent)
                    .ToList();
                // A single incomplete matching row blocks the whole tax line, so the base is never
                // built from partial charges.
                if (rows.Count == 0 || rows.Any(x => x.Status != NaicCalculationStatus.Complete))
                {
                    AssetTaxIncomplete(package, result, "SourceScheduleCode must match at least one complete asset-risk row in the selected component.");
                    continue;
                }

                // A null BaseCharge adds 0. Adjustments for the same schedule and component are
                // added on top, with no further sign check on the total.
                baseAmount = rows.Sum(x => x.BaseCharge ?? 0)
                             + package.Adjustments
                                 .Where(x => string.Equals(x.StatementSchedule.Trim(), input.SourceScheduleCode.Trim(), StringComparison.OrdinalIgnoreCase)
                                             && x.RiskComponent == input.RiskComponent)
                                 .Sum(x => x.Amount);
            }

            // The tax effect uses the rounded base, e.g. R(R(base) × factor).
            result.BaseAmount = R(baseAmount);
            result.TaxEffect = R(result.BaseAmount.Value * input.TaxFactor.Value);
            result.Status = NaicCalculationStatus.Complete;
            result.CoverageNote = "LR030 tax effect on the schedule's asset charges for this risk component.";
        }
    }
}
