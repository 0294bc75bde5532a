/*
 * Computes the asset-risk adjustments for an NAIC risk-based-capital package, then reconciles each
 * statement schedule against independent controls. The bond, concentration and hedge-credit
 * methods read rows in package.AssetRiskCharges (and, for bonds, package.Assets) whose status is
 * Complete. They append NaicAssetRiskAdjustmentResult entries to package.Adjustments and report
 * bad input through AddIssue instead of throwing. ReconcileSchedules adds to each schedule's base
 * charges whatever adjustments are already in package.Adjustments, so its charge totals include
 * them only if it runs after the adjustment methods. Identifiers are compared without regard to
 * case, and issuer and schedule codes are also trimmed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Scales the base charge of each eligible bond by one size factor derived from the count of
    /// distinct eligible issuers across the whole portfolio.
    /// </summary>
    private static void CalculateBondPortfolioAdjustment(NaicRbcCalculationPackage package)
    {
        var bonds = package.Assets.Where(x => x.Status == NaicCalculationStatus.Complete && x.BondSizeFactorEligible).ToList();
        if (bonds.Count == 0)
        {
            return;
        }

        // Bonds without an issuer are reported here and then left out of both the issuer count and
        // the adjustments.
        foreach (var missingIssuer in bonds.Where(x => string.IsNullOrWhiteSpace(x.IssuerId)))
        {
            AddIssue(package, missingIssuer.AssetId, "Bond portfolio adjustment", "An asset eligible for the bond size factor needs an issuer.");
        }

        var issuerBonds = bonds.Where(x => !string.IsNullOrWhiteSpace(x.IssuerId)).ToList();
        // Counts issuers after trimming and ignoring case, so "ABC" and " abc " count as one
        // issuer.
        var issuerCount = issuerBonds.Select(x => x.IssuerId.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        package.Summary.BondIssuerCount = issuerCount;
        if (issuerCount == 0)
        {
            return;
        }

        // BondSizeFactor returns the factor; each adjustment below is the extra charge base ×
        // (factor − 1), which is negative when the factor is below 1.
        var factor = BondSizeFactor(issuerCount);
        package.Summary.BondPortfolioSizeFactor = factor;
        foreach (var asset in issuerBonds)
        {
            // The asset is linked to its charge row through the workpaper exposure id when one is
            // given, otherwise through its own asset id.
            var exposureId = string.IsNullOrWhiteSpace(asset.WorkpaperExposureId) ? asset.AssetId : asset.WorkpaperExposureId.Trim();
            var row = package.AssetRiskCharges.FirstOrDefault(x => string.Equals(x.ExposureId, exposureId, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete);
            // Assets with no complete matching row, or whose row has no base charge, get no
            // adjustment and no issue.
            if (row?.BaseCharge is null)
            {
                continue;
            }

            package.Adjustments.Add(new NaicAssetRiskAdjustmentResult
            {
                AdjustmentId = "PAF:" + asset.AssetId,
                ExposureId = exposureId,
                IssuerId = asset.IssuerId,
                StatementSchedule = asset.StatementSchedule,
                RiskComponent = asset.RiskComponent,
                CalculationMethod = NaicAssetCalculationMethod.PortfolioAdjustment,
                Amount = row.BaseCharge.Value * (factor - 1d),
                Basis = $"LR002 bond portfolio size factor {factor:0.000000} from {issuerCount:N0} distinct eligible issuer(s).",
                Source = "NAIC Life RBC LR002 bond size-factor table"
            });
        }
    }

    /// <summary>
    /// Returns the issuer-weighted average of a tiered factor table, rounded to three decimals. For
    /// example, 75 issuers give (50×2.40 + 25×1.53) / 75 = 158.25 / 75 = 2.11.
    /// </summary>
    private static double BondSizeFactor(int issuerCount)
    {
        if (issuerCount <= 0)
        {
            return 1d;
        }

        int remaining = issuerCount;
        double tieredCharge = 0d;
        // The tiers cover the first 500 issuers in order. For example, 500 issuers give 120 + 76.5
        // + 85 + 255 = 536.5, and 536.5 / 500 = 1.073.
        var tiers = new (int Size, double Factor)[]
        {
            (50, 2.40d),
            (50, 1.53d),
            (100, 0.85d),
            (300, 0.85d)
        };
        foreach (var tier in tiers)
        {
            int size = Math.Min(remaining, tier.Size);
            tieredCharge += size * tier.Factor;
            remaining -= size;
            if (remaining == 0)
            {
                break;
            }
        }

        // Issuers beyond the 500 covered by the tiers are each charged 0.82.
        if (remaining > 0)
        {
            tieredCharge += remaining * 0.82d;
        }

        // Rounding happens here, so the six-decimal factor in the adjustment basis text always
        // ends in zeros past the third place.
        return Math.Round(tieredCharge / issuerCount, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Adds LR010 asset-concentration charges for the ten largest issuers and LR011 common-stock
    /// charges for the five largest, ranking issuers by their summed statutory exposure.
    /// </summary>
    private static void CalculateConcentrations(NaicRbcCalculationPackage package)
    {
        var assetEligible = EligibleWithIssuer(package, x => x.AssetConcentrationEligible, "Asset concentration");
        // Ties in exposure are broken by issuer name ignoring case, so the top-ten set does not
        // depend on input order.
        var assetIssuers = assetEligible
            .GroupBy(x => x.IssuerId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(x => new { Issuer = x.Key, Exposure = x.Sum(y => y.StatutoryExposure ?? 0d) })
            .OrderByDescending(x => x.Exposure).ThenBy(x => x.Issuer, StringComparer.OrdinalIgnoreCase)
            .Take(10).Select(x => x.Issuer).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in assetEligible.Where(x => assetIssuers.Contains(x.IssuerId.Trim())))
        {
            double exposure = row.StatutoryExposure ?? 0d;
            double charge = row.BaseCharge ?? 0d;
            // Real-estate rows use a 100% cap and all other rows use GeneralConcentrationCap.
            double cap = row.CalculationMethod == NaicAssetCalculationMethod.RealEstate ? 1.00d : GeneralConcentrationCap;
            // Repeats the base charge but keeps base plus addition within cap × exposure. For
            // example, a real-estate row with exposure 100 and charge 60 gets min(60, 100 − 60) =
            // 40. The result is floored at zero when the charge already exceeds the cap.
            double amount = Math.Max(0d, Math.Min(charge, cap * exposure - charge));
            package.Adjustments.Add(new NaicAssetRiskAdjustmentResult
            {
                AdjustmentId = "LR010:" + row.ExposureId,
                ExposureId = row.ExposureId,
                IssuerId = row.IssuerId,
                StatementSchedule = row.StatementSchedule,
                RiskComponent = row.RiskComponent,
                CalculationMethod = NaicAssetCalculationMethod.Concentration,
                Amount = amount,
                Basis = $"Top-ten eligible consolidated issuer; additional base charge subject to {cap:P0} combined cap.",
                Source = "NAIC Life RBC LR010 asset concentration"
            });
        }

        var commonStockEligible = EligibleWithIssuer(package, x => x.CommonStockConcentrationEligible, "Common-stock concentration");
        var csIssuers = commonStockEligible
            .GroupBy(x => x.IssuerId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(x => new { Issuer = x.Key, Exposure = x.Sum(y => y.StatutoryExposure ?? 0d) })
            .OrderByDescending(x => x.Exposure).ThenBy(x => x.Issuer, StringComparer.OrdinalIgnoreCase)
            .Take(5).Select(x => x.Issuer).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in commonStockEligible.Where(x => csIssuers.Contains(x.IssuerId.Trim())))
        {
            double exposure = row.StatutoryExposure ?? 0d;
            // An explicit BaseFactor wins. Otherwise the factor is charge ÷ exposure, taken as 0
            // when exposure is zero to avoid dividing by zero.
            double factor = row.BaseFactor ?? (exposure == 0d ? 0d : (row.BaseCharge ?? 0d) / exposure);
            // Halves the factor and bounds the result. For example, 0.30 gives 0.15, 0.60 gives
            // 0.225, and 0.20 gives 0.10, which is raised to 0.1125.
            double effectiveFactor = Math.Clamp(factor * 0.50d, 0.1125d, 0.2250d);
            package.Adjustments.Add(new NaicAssetRiskAdjustmentResult
            {
                AdjustmentId = "LR011:" + row.ExposureId,
                ExposureId = row.ExposureId,
                IssuerId = row.IssuerId,
                StatementSchedule = row.StatementSchedule,
                RiskComponent = NaicRiskComponent.C1cs,
                CalculationMethod = NaicAssetCalculationMethod.Concentration,
                Amount = exposure * effectiveFactor,
                Basis = $"Top-five eligible common-stock issuer; 50% of base factor bounded to 11.25%-22.50% ({effectiveFactor:P5}).",
                Source = "NAIC Life RBC LR011 common-stock concentration"
            });
        }
    }

    /// <summary>
    /// Returns complete rows that pass the predicate and carry an issuer; rows that pass the
    /// predicate but lack an issuer are reported under the given area name.
    /// </summary>
    private static List<NaicAssetRiskChargeResult> EligibleWithIssuer(NaicRbcCalculationPackage package, Func<NaicAssetRiskChargeResult, bool> predicate, string area)
    {
        var eligible = package.AssetRiskCharges.Where(x => x.Status == NaicCalculationStatus.Complete && predicate(x)).ToList();
        foreach (var missingIssuer in eligible.Where(x => string.IsNullOrWhiteSpace(x.IssuerId)))
        {
            AddIssue(package, missingIssuer.ExposureId, area, area + ": each eligible exposure needs an issuer.");
        }

        return eligible.Where(x => !string.IsNullOrWhiteSpace(x.IssuerId)).ToList();
    }

    /// <summary>
    /// Turns each hedge-credit input into a negative adjustment on one C1o exposure, capping the
    /// running total per exposure at HedgeCreditCap × that exposure's base charge.
    /// </summary>
    private static void CalculateHedgeCredits(RunModel run, NaicRbcCalculationPackage package)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var accumulatedByExposure = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in run.NaicHedgeCredits ?? new System.Collections.ObjectModel.ObservableCollection<NaicHedgeCreditInput>())
        {
            string id = (input.CreditId ?? string.Empty).Trim();
            // The first input with a given trimmed id is kept and later ones are rejected, so
            // input order decides which duplicate survives.
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
            {
                AddIssue(package, input.ExposureId, "Hedge credit", string.IsNullOrWhiteSpace(id) ? "CreditId is required." : "Hedge-credit id '" + id + "' is duplicated.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(input.Source) || !ValidNonNegative(input.CreditAmount))
            {
                AddIssue(package, input.ExposureId, "Hedge credit", "CreditAmount must be finite and non-negative and Source is required.");
                continue;
            }

            var rows = package.AssetRiskCharges
                .Where(x => string.Equals(x.ExposureId, input.ExposureId, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete)
                .ToList();
            // The link is rejected both when nothing matches and when several complete rows share
            // the exposure id.
            if (rows.Count != 1 || rows[0].BaseCharge is null)
            {
                AddIssue(package, input.ExposureId, "Hedge credit", "ExposureId must match exactly one complete asset-risk row.");
                continue;
            }

            var row = rows[0];
            if (row.RiskComponent != NaicRiskComponent.C1o)
            {
                AddIssue(package, input.ExposureId, "Hedge credit", "LR014 hedge credits may be linked only to a complete C1o fixed-income exposure.");
                continue;
            }

            double existing = accumulatedByExposure.GetValueOrDefault(row.ExposureId);
            // Room left under the cap after earlier credits on the same exposure. For example, if
            // the cap allows 50 and an earlier credit took 30, a request of 30 is cut to 20.
            double maximum = Math.Max(0d, HedgeCreditCap * row.BaseCharge.Value - existing);
            double effective = Math.Min(input.CreditAmount.Value, maximum);
            accumulatedByExposure[row.ExposureId] = existing + effective;
            // The small tolerance keeps floating-point noise from flagging a request that exactly
            // equals the remaining room.
            if (input.CreditAmount.Value > maximum + 1e-12)
            {
                AddIssue(package, input.ExposureId, "Hedge credit", $"Requested credit was capped at {HedgeCreditCap:P0} of the linked base charge.");
            }

            package.Adjustments.Add(new NaicAssetRiskAdjustmentResult
            {
                AdjustmentId = id,
                ExposureId = row.ExposureId,
                IssuerId = row.IssuerId,
                StatementSchedule = row.StatementSchedule,
                RiskComponent = row.RiskComponent,
                CalculationMethod = NaicAssetCalculationMethod.HedgeCredit,
                Amount = -effective,
                Basis = $"Explicit LR014 credit; aggregate credits capped at {HedgeCreditCap:P0} of linked base charge.",
                Source = input.Source
            });
        }
    }

    /// <summary>
    /// Produces one reconciliation result per schedule. The schedules are the union of those named
    /// on charge rows and those whose controls carry any data, processed in case-insensitive
    /// alphabetical order.
    /// </summary>
    private static void ReconcileSchedules(RunModel run, NaicRbcCalculationPackage package)
    {
        var controls = (run.NaicScheduleControls ?? new System.Collections.ObjectModel.ObservableCollection<NaicScheduleControlInput>())
                .Where(x => !string.IsNullOrWhiteSpace(x.ScheduleCode))
                .GroupBy(x => x.ScheduleCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        // Controls that give only a schedule code add no schedule of their own, but they still
        // count as candidates when a charge row names that schedule.
        var controlledSchedules = controls.Where(x => x.Value.Any(y => y.ExpectedStatutoryExposure.HasValue || y.ExpectedCharge.HasValue || !string.IsNullOrWhiteSpace(y.Source))).Select(x => x.Key);
        // Schedule names are taken from charge rows of any status, so a schedule whose rows are
        // all incomplete still gets a result with zero totals.
        foreach (var schedule in package.AssetRiskCharges
            .Where(x => !string.IsNullOrWhiteSpace(x.StatementSchedule))
            .Select(x => x.StatementSchedule.Trim())
            .Concat(controlledSchedules)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var rows = package.AssetRiskCharges.Where(x => string.Equals(x.StatementSchedule?.Trim(), schedule, StringComparison.OrdinalIgnoreCase) && x.Status == NaicCalculationStatus.Complete).ToList();
            // Only rows flagged IncludeInScheduleExposure count toward exposure, but every
            // complete row's base charge counts toward the charge.
            double calculatedExposure = rows.Where(x => x.IncludeInScheduleExposure).Sum(x => x.StatutoryExposure ?? 0d);
            // Every adjustment tagged with this schedule is added, including negative hedge
            // credits.
            double calculatedCharge = rows.Sum(x => x.BaseCharge ?? 0d) + package.Adjustments.Where(x => string.Equals(x.StatementSchedule?.Trim(), schedule, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
            // The result is added before validation, so a failing schedule still appears in
            // ScheduleReconciliations with its calculated totals.
            var result = new NaicScheduleReconciliationResult { ScheduleCode = schedule, CalculatedExposure = calculatedExposure, CalculatedCharge = calculatedCharge };
            package.ScheduleReconciliations.Add(result);

            // With no control, a line-item package passes outright; any other package falls
            // through to the missing-control issue below.
            if (!controls.TryGetValue(schedule, out var candidates) || candidates.Count == 0)
            {
                if (IsLineItemPackage(package))
                {
                    result.Passed = true;
                    result.Message = "Calculated from line items; independent schedule controls are optional for line-item input.";
                    continue;
                }
            }

            if (candidates is null || candidates.Count == 0)
            {
                result.Message = "Missing independent statutory schedule control.";
                AddIssue(package, string.Empty, "Schedule reconciliation", schedule + ": " + result.Message);
                continue;
            }
            // More than one control for the same trimmed code is treated as ambiguous and fails
            // instead of picking one.
            if (candidates.Count != 1)
            {
                result.Message = "Schedule control is duplicated.";
                AddIssue(package, string.Empty, "Schedule reconciliation", schedule + ": " + result.Message);
                continue;
            }

            var control = candidates[0];
            result.ExpectedExposure = control.ExpectedStatutoryExposure;
            result.ExpectedCharge = control.ExpectedCharge;
            result.Tolerance = control.Tolerance;
            result.Source = control.Source;
            if (!ValidNonNegative(control.ExpectedStatutoryExposure) || !ValidNonNegative(control.ExpectedCharge) || !ValidNonNegative(control.Tolerance) || string.IsNullOrWhiteSpace(control.Source))
            {
                result.Message = "Control requires finite non-negative exposure, charge and tolerance plus source provenance.";
                AddIssue(package, string.Empty, "Schedule reconciliation", schedule + ": " + result.Message);
                continue;
            }

            result.ExposureDifference = calculatedExposure - control.ExpectedStatutoryExposure.Value;
            result.ChargeDifference = calculatedCharge - control.ExpectedCharge.Value;
            // One tolerance applies to both differences. For example, tolerance 1 with calculated
            // exposure 1000.5 against 1000 passes on exposure, but the charge must also be within
            // 1.
            result.Passed = Math.Abs(result.ExposureDifference) <= control.Tolerance && Math.Abs(result.ChargeDifference) <= control.Tolerance;
            result.Message = result.Passed ? "Passed independent exposure and charge reconciliation." : "Calculated exposure and/or charge does not reconcile within tolerance.";
            if (!result.Passed)
            {
                AddIssue(package, string.Empty, "Schedule reconciliation", schedule + ": " + result.Message);
            }
        }
    }
}
