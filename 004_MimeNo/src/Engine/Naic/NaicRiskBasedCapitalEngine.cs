/*
 * Computes NAIC risk-based capital charges for one run and returns them in a single package.
 * Calculate either derives the result from line items, turning recoverable failures into a Partial
 * package, or works from the workpaper inputs. Workpaper mode first resolves a factor pack.
 * Property/casualty and health formulas then get their own calculators. Any other formula type
 * runs the shared-asset, mortgage, real estate, other-asset and affiliate calculators in order,
 * then portfolio-level steps that read the rows those calculators added. Every path ends in
 * FinalizeSummary. Each calculator adds its row to the package before validating it, so rejected
 * inputs stay visible as incomplete rows.
 */
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Fixed caps held as constants rather than factor-pack entries, so changing them needs a code
    /// change and not a new pack.
    /// </summary>
    private const double HedgeCreditCap = 0.94;
    private const double GeneralConcentrationCap = 0.45;
    private const double RealEstateConcentrationCap = 1.0;
    /// <summary>
    /// Factor keys for formula-level settings, grouped by prefix per formula; the strings must
    /// match the FactorKey values supplied in the factor pack.
    /// </summary>
    private const string HealthOperationalRiskKey = "H-XR025-OPERATIONAL-RISK";
    private const string HealthAclMultiplierKey = "H-XR025-ACL-MULTIPLIER";
    private const string HealthDividendCreditKey = "H-XR026-DIVIDEND-CREDIT";
    private const string HealthMclMultiplierKey = "H-XR027-MCL-MULTIPLIER";
    private const string HealthRalMultiplierKey = "H-XR027-RAL-MULTIPLIER";
    private const string HealthCalMultiplierKey = "H-XR027-CAL-MULTIPLIER";
    private const string HealthTrendLowerKey = "H-XR027-TREND-RATIO-LOWER";
    private const string HealthTrendUpperKey = "H-XR027-TREND-RATIO-UPPER";
    private const string HealthCombinedRatioTriggerKey = "H-XR027-COMBINED-RATIO-TRIGGER";
    private const string PcCredibilityWeightKey = "P-UW-CREDIBILITY-WEIGHT";
    private const string PcDirectLossSensitiveKey = "P-UW-DIRECT-LOSS-SENSITIVE-DISCOUNT";
    private const string PcAssumedLossSensitiveKey = "P-UW-ASSUMED-LOSS-SENSITIVE-DISCOUNT";
    private const string PcConcentrationBaseKey = "P-UW-CONCENTRATION-BASE";
    private const string PcConcentrationLargestKey = "P-UW-CONCENTRATION-LARGEST-WEIGHT";
    private const string PcReinsuranceAllocationKey = "P-PR032-REINSURANCE-ALLOCATION";
    private const string PcOperationalRiskKey = "P-PR032-OPERATIONAL-RISK";
    private const string PcAclMultiplierKey = "P-PR032-ACL-MULTIPLIER";
    private const string PcDividendCreditKey = "P-PR029-DIVIDEND-CREDIT";
    private const string PcCapitalNoteLimitKey = "P-PR029-CAPITAL-NOTE-LIMIT";
    private const string PcMclMultiplierKey = "P-PR034-MCL-MULTIPLIER";
    private const string PcRalMultiplierKey = "P-PR034-RAL-MULTIPLIER";
    private const string PcCalMultiplierKey = "P-PR034-CAL-MULTIPLIER";
    private const string PcTrendLowerKey = "P-PR033-TREND-RATIO-LOWER";
    private const string PcTrendUpperKey = "P-PR033-TREND-RATIO-UPPER";
    private const string PcCombinedRatioTriggerKey = "P-PR033-COMBINED-RATIO-TRIGGER";
    private const string C2GuardrailKey = "L-LR031-C2-GUARDRAIL";
    private const string C2CorrelationKey = "L-LR031-C2-CORRELATION";
    private const string OperationalRiskKey = "L-LR031-OPERATIONAL-RISK";
    private const string PrimarySecurityMultiplierKey = "L-LR031-PRIMARY-SECURITY-MULTIPLIER";
    private const string AuthorizedControlLevelKey = "L-LR031-ACL-MULTIPLIER";
    private const string MandatoryControlLevelKey = "L-LR035-MCL-MULTIPLIER";
    private const string RegulatoryActionLevelKey = "L-LR035-RAL-MULTIPLIER";
    private const string CompanyActionLevelKey = "L-LR035-CAL-MULTIPLIER";
    private const string TrendApplicabilityKey = "L-LR035-TREND-APPLICABILITY";
    private const string TrendTriggerKey = "L-LR035-TREND-TRIGGER";
    private const string DividendCreditKey = "L-LR033-DIVIDEND-CREDIT";
    private const string CapitalNoteLimitKey = "L-LR033-CAPITAL-NOTE-LIMIT";


    /// <summary>
    /// Entry point. Both arguments are required. The input mode decides whether the package comes
    /// from line-item snapshots or from workpaper inputs.
    /// </summary>
    public NaicRbcCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);

        if (NaicInputModes.Resolve(run) == NaicInputMode.LineItems)
        {
            try
            {
                // The opening snapshot is built from both the run and the shared calculation, so a
                // failure inside BuildOpening is also caught by the filter below.
                return CalculateLineItems(run, NaicLineItemSnapshots.BuildOpening(run, shared));
            }
            catch (Exception ex) when (NaicLineItemProjection.IsRecoverable(ex))
            {
                // A recoverable line-item failure becomes a Partial NAIC result with a structural
                // message instead of aborting the calculation.
                return LineItemFailure(run, ex.Message);
            }
        }

        return CalculateWorkpapers(run, shared);
    }

    /// <summary>
    /// Builds a package that carries no charges, only Partial statuses and one global issue holding
    /// the failure message, so callers still receive a package.
    /// </summary>
    private static NaicRbcCalculationPackage LineItemFailure(RunModel run, string reason)
    {
        // A run without NAIC settings falls back to default settings, so NewPackage always gets a
        // settings object.
        var settings = run.NaicRbcSettings ?? new NaicRbcSettingsInput();
        NaicRbcCalculationPackage package = NewPackage(settings);
        package.Summary.InputMode = NaicInputMode.LineItems;
        package.Summary.Status = NaicCalculationStatus.Partial;
        package.Summary.WholeFormulaStatus = NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus =
            "Not calculated: the NAIC line items could not be processed. See NAIC coverage checks for the reason.";
        AddGlobalIssue(
            package,
            "Line-item derivation",
            "The NAIC result could not be derived from the line items: " + reason +
            " Check the NAIC_ columns and the NAIC tab, then recalculate.");
        return package;
    }

    /// <summary>
    /// Returns early for an invalid factor pack or for the property/casualty and health formulas.
    /// Only the remaining formula type reaches the asset calculators and the portfolio steps below.
    /// </summary>
    private static NaicRbcCalculationPackage CalculateWorkpapers(RunModel run, CalculationPackage shared)
    {
        var settings = run.NaicRbcSettings ?? new NaicRbcSettingsInput();
        var package = NewPackage(settings);
        FactorPackResolution selectedPack = ResolveFactorPack(run, settings, package);
        if (!selectedPack.IsValid)
        {
            // A blank message from the pack resolver is replaced by a generic reason, so every
            // incomplete input still explains why.
            string reason = string.IsNullOrWhiteSpace(selectedPack.Message)
                ? "No approved and reconciled factor pack is available for the selected formula, year and valuation date."
                : selectedPack.Message!;

            // Each formula marks its own inputs incomplete when no valid factor pack is available.
            if (settings.FormulaType == NaicRbcFormulaType.PropertyCasualty)
            {
                MarkPropertyCasualtyInputsIncomplete(run, package, reason);
            }
            else if (settings.FormulaType == NaicRbcFormulaType.Health)
            {
                MarkHealthInputsIncomplete(run, package, reason);
            }
            else
            {
                // This branch also receives the shared calculation, so shared assets can be marked
                // incomplete as well as the run's own exposures.
                MarkAllInputsIncomplete(package, run, shared, reason);
            }
            // The summary is still finalized here, so overall statuses reflect the incomplete
            // inputs instead of defaults.
            FinalizeSummary(package);
            return package;
        }

        if (settings.FormulaType == NaicRbcFormulaType.PropertyCasualty)
        {
            CalculatePropertyCasualty(
                run, package, selectedPack.EnabledPropertyCasualtyFactors);
            FinalizeSummary(package);
            return package;
        }

        if (settings.FormulaType == NaicRbcFormulaType.Health)
        {
            CalculateHealth(
                run, package, selectedPack.EnabledHealthFactors);
            FinalizeSummary(package);
            return package;
        }

        // Blank keys are dropped and keys are trimmed and grouped case-insensitively. For example,
        // "C1-Bond" and " c1-bond " land in one list. Duplicate entries are kept together in that
        // list instead of one silently replacing another.
        var factors = selectedPack.EnabledFactors
            .Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        // The calculators only add rows to the package, and each one adds its own kind of row.
        // They must all run before the portfolio-level steps below, which work on the full set of
        // rows.
        CalculateSharedAssets(run, shared, package, selectedPack.Pack, factors);
        CalculateMortgages(run, package, factors);
        CalculateRealEstate(run, package, factors);
        CalculateOtherAssets(run, package, factors);
        CalculateAffiliates(run, package, factors);

        // These steps take only the package, so they read the charge rows built above; moving them
        // before the calculators would leave them with no rows to act on.
        ValidateSharedWorkpaperLinks(package);
        RejectDuplicateExposureIds(package);
        CalculateBondPortfolioAdjustment(package);
        CalculateConcentrations(package);
        CalculateHedgeCredits(run, package);
        ReconcileSchedules(run, package);
        CalculateWholeFormula(
            run, package, selectedPack.EnabledFormulaFactors);
        FinalizeSummary(package);
        return package;
    }

    /// <summary>
    /// Maps each shared asset to exactly one NAIC classification row. The asset is charged either
    /// as carrying value × factor or by deferring to a linked detailed exposure row.
    /// </summary>
    private static void CalculateSharedAssets(
        RunModel run,
        CalculationPackage shared,
        NaicRbcCalculationPackage package,
        NaicFactorPackInput pack,
        IReadOnlyDictionary<string, List<NaicAssetFactorInput>> factors)
    {
        // Classifications are grouped by trimmed AssetId, ignoring case, and duplicates are kept
        // so the count check below can reject an ambiguous mapping. A null list is treated as
        // empty.
        var classifications = (run.NaicAssetClassifications ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.AssetId))
            .GroupBy(x => x.AssetId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (AssetResult asset in shared.Assets)
        {
            // The charge row is added before any check, so every shared asset gets exactly one row
            // in package.Assets whatever the outcome.
            var charge = NewAsset(asset, pack.FactorPackId);
            package.Assets.Add(charge);

            // The lookup uses the asset's Id as given, matched case-insensitively against the
            // trimmed classification keys.
            if (!classifications.TryGetValue(asset.Id, out List<NaicAssetClassificationInput>? rows) ||
                rows.Count == 0)
            {
                Incomplete(package, charge, "Asset mapping", "No NAIC statutory classification row was supplied for this asset.");
                AddRiskRow(package, charge, asset.Id, "Shared asset mapping");
                continue;
            }

            if (rows.Count != 1)
            {
                Incomplete(package, charge, "Asset mapping", "More than one NAIC statutory classification row uses this AssetId.");
                AddRiskRow(package, charge, asset.Id, "Shared asset mapping");
                continue;
            }

            // Classification fields are copied before the component check, so even a rejected row
            // shows how the asset was mapped.
            NaicAssetClassificationInput classification = rows[0];
            charge.StatementSchedule = classification.StatementSchedule;
            charge.StatementLine = classification.StatementLine;
            charge.AssetCategory = classification.AssetCategory;
            charge.Designation = classification.Designation;
            charge.IsAffiliate = classification.IsAffiliate;
            charge.IssuerId = classification.IssuerId;
            charge.RiskComponent = classification.RiskComponent;
            charge.BondSizeFactorEligible = classification.BondSizeFactorEligible;
            charge.AssetConcentrationEligible = classification.AssetConcentrationEligible;
            charge.CommonStockConcentrationEligible = classification.CommonStockConcentrationEligible;
            charge.WorkpaperExposureId = classification.WorkpaperExposureId;
            charge.FactorKey = classification.FactorKey;
            charge.StatutoryCarryingValue = classification.StatutoryCarryingValue;
            charge.ClassificationSource = classification.Source;

            // Only asset components are accepted here. Any other component marks the row
            // incomplete without charging it.
            if (!IsAssetComponent(classification.RiskComponent))
            {
                Incomplete(package, charge, "Asset mapping", "Shared asset classifications may use only C0, C1o or C1cs.");
                AddRiskRow(package, charge, asset.Id, "Shared asset mapping");
                continue;
            }

            // A linked asset is not charged here and gets no risk row, so its charge comes only
            // from the detailed exposure row. This prevents the same holding from being charged
            // twice.
            if (!string.IsNullOrWhiteSpace(classification.WorkpaperExposureId))
            {
                if (string.IsNullOrWhiteSpace(classification.Source))
                {
                    Incomplete(package, charge, "Asset mapping", "A link to a detailed NAIC exposure row needs the classification's source provenance.");
                    // Without provenance the link is refused and the asset is left incomplete; it
                    // still gets no risk row.
                    continue;
                }
                charge.Status = NaicCalculationStatus.Complete;
                charge.CoverageNote =
                    $"Charged on the detailed NAIC exposure row '{classification.WorkpaperExposureId}'.";
                continue;
            }
            // The checks below are ordered, so only the first failure is reported. A valid factor
            // override takes precedence over the factor pack.
            if (string.IsNullOrWhiteSpace(classification.Source))
            {
                Incomplete(package, charge, "Asset mapping", "The statutory classification source is blank.");
            }
            else if (!ValidNonNegative(classification.StatutoryCarryingValue))
            {
                Incomplete(package, charge, "Statutory exposure", "Supply a finite, non-negative statutory carrying value. Shared market value is not substituted.");
            }
            else if (classification.FactorOverride.HasValue)
            {
                if (!ValidNonNegative(classification.FactorOverride))
                {
                    Incomplete(package, charge, "Factor", "The supplied factor override must be finite and non-negative.");
                }
                else if (string.IsNullOrWhiteSpace(classification.FactorOverrideSource))
                {
                    Incomplete(package, charge, "Factor", "A factor override requires an override source.");
                }
                else
                {
                    // The override path: a carrying value of 1,000,000 with an override of 0.02
                    // gives a charge of 20,000, and the override source is recorded as the factor
                    // source.
                    charge.Factor = classification.FactorOverride.Value;
                    charge.FactorSource = classification.FactorOverrideSource!;
                    charge.UsesFactorOverride = true;
                    Complete(charge,
                        classification.StatutoryCarryingValue!.Value * classification.FactorOverride.Value,
                        "Statutory carrying value × factor override from the NAIC classification row.");
                }
            }
            else if (!TryFactor(
                factors,
                classification.FactorKey,
                out double factor,
                out string factorSource,
                out string factorError))
            {
                Incomplete(package, charge, "Factor", factorError);
            }
            else
            {
                charge.Factor = factor;
                charge.FactorSource = factorSource;
                Complete(
                    charge,
                    classification.StatutoryCarryingValue!.Value * factor,
                    "Statutory carrying value × NAIC factor for factor key " + classification.FactorKey + ".");
            }

            // Reached after every branch of the chain above, complete or incomplete, so each
            // unlinked, correctly mapped asset also gets a risk row.
            AddRiskRow(package, charge, asset.Id, "Shared asset mapping");
        }
    }

    /// <summary>
    /// Charges mortgage exposures in C1o. A mortgage without a distress key is charged as
    /// performing; one with a distress key is charged as distressed, never below an
    /// in-good-standing floor.
    /// </summary>
    private static void CalculateMortgages(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicAssetFactorInput>> factors)
    {
        foreach (NaicMortgageExposureInput exposure in run.NaicMortgageExposures ?? [])
        {
            // Mortgages always enter C1o and schedule exposure, and are never eligible for
            // common-stock concentration.
            var charge = NewRiskRow(
                exposure.ExposureId,
                "Mortgages",
                exposure.StatementSchedule,
                exposure.StatementLine,
                exposure.AssetCategory,
                exposure.Designation,
                exposure.IssuerId,
                NaicRiskComponent.C1o,
                NaicAssetCalculationMethod.Mortgage,
                exposure.NetStatutoryCarryingValue,
                exposure.Source,
                exposure.AssetConcentrationEligible,
                commonConcentration: false,
                includeInScheduleExposure: true);
            package.AssetRiskCharges.Add(charge);
            // When the common checks fail, the row stays in the package and the loop moves to the
            // next exposure.
            if (!ValidateCommon(charge, package))
            {
                continue;
            }

            if (!ValidNonNegative(exposure.CumulativeWriteDowns))
            {
                RiskIncomplete(package, charge, "Mortgage", "CumulativeWriteDowns must be finite and non-negative.");
                continue;
            }

            // A blank DistressFactorKey is what selects the performing path; no other field
            // decides it.
            if (string.IsNullOrWhiteSpace(exposure.DistressFactorKey))
            {
                if (!TryFactor(
                    factors,
                    exposure.FactorKey,
                    out double factor,
                    out string source,
                    out string error))
                {
                    RiskIncomplete(package, charge, "Mortgage factor", error);
                    continue;
                }

                charge.FactorKey = exposure.FactorKey;
                charge.BaseFactor = factor;
                charge.FactorSource = source;
                RiskComplete(charge, charge.StatutoryExposure!.Value * factor,
                    "Performing mortgage: net statutory carrying value × LR004/LR009 factor.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(exposure.InGoodStandingFactorKey))
            {
                RiskIncomplete(package, charge, "Mortgage factor", "A distressed mortgage requires InGoodStandingFactorKey for the statutory floor.");
                continue;
            }

            // Both factors are resolved before either result is checked. If both fail, the
            // distress error is the one reported.
            bool hasDistress = TryFactor(
                factors,
                exposure.DistressFactorKey,
                out double distressFactor,
                out string distressSource,
                out string distressError);
            bool hasFloor = TryFactor(
                factors,
                exposure.InGoodStandingFactorKey,
                out double floorFactor,
                out string floorSource,
                out string floorError);
            if (!hasDistress || !hasFloor)
            {
                RiskIncomplete(package, charge, "Mortgage factor", !hasDistress ? distressError : floorError);
                continue;
            }

            double statutory = charge.StatutoryExposure!.Value;
            // Write-downs are added back, factored, then subtracted. For example, a statutory
            // value of 900 with 100 of write-downs and a distress factor of 0.2 gives 1,000 × 0.2
            // − 100 = 100. A floor factor of 0.05 gives a floor of 45, so 100 is charged.
            double postWriteDownDistressPart =
                (statutory + exposure.CumulativeWriteDowns) * distressFactor - exposure.CumulativeWriteDowns;
            double floor = statutory * floorFactor;
            // With 800 statutory, 200 of write-downs and the same factors, the distress part is 0
            // and the floor is 40, so the floor wins and 40 is charged.
            double charged = Math.Max(0d, Math.Max(postWriteDownDistressPart, floor));
            charge.FactorKey = exposure.DistressFactorKey + " / floor " + exposure.InGoodStandingFactorKey;
            // The implied factor is the charge divided by the statutory value; a zero statutory
            // value yields 0 instead of a division by zero.
            charge.BaseFactor = statutory == 0 ? 0d : charged / statutory;
            charge.FactorSource = distressSource + "; " + floorSource;
            RiskComplete(charge, charged,
                "Distressed mortgage: greater of the post-writedown distress charge, the in-good-standing floor and zero.");
        }
    }

    /// <summary>
    /// Charges real estate in C1o from four factors: base, encumbrance credit, minimum and maximum.
    /// The result is kept between the minimum and maximum shares of the net carrying value.
    /// </summary>
    private static void CalculateRealEstate(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicAssetFactorInput>> factors)
    {
        foreach (NaicRealEstateExposureInput exposure in run.NaicRealEstateExposures ?? [])
        {
            // Real estate carries no designation, so an empty string is passed.
            var charge = NewRiskRow(
                exposure.ExposureId,
                "Real estate",
                exposure.StatementSchedule,
                exposure.StatementLine,
                exposure.AssetCategory,
                string.Empty,
                exposure.IssuerId,
                NaicRiskComponent.C1o,
                NaicAssetCalculationMethod.RealEstate,
                exposure.NetStatutoryCarryingValue,
                exposure.Source,
                exposure.AssetConcentrationEligible,
                commonConcentration: false,
                includeInScheduleExposure: true);
            package.AssetRiskCharges.Add(charge);
            if (!ValidateCommon(charge, package))
            {
                continue;
            }
            if (!ValidNonNegative(exposure.Encumbrance))
            {
                RiskIncomplete(package, charge, "Real estate", "Encumbrance must be finite and non-negative.");
                continue;
            }

            // The order is fixed: index 0 is the base factor, 1 the encumbrance factor, 2 the
            // minimum and 3 the maximum. The arithmetic below relies on these positions.
            string[] keys =
            [
                exposure.BaseFactorKey, exposure.EncumbranceFactorKey,
                exposure.MinimumFactorKey, exposure.MaximumFactorKey
            ];
            var resolved = new double[4];
            var sources = new string[4];
            bool factorMissing = false;
            for (int i = 0; i < keys.Length; i++)
            {
                // Resolution stops at the first key that fails, so only that key's error is
                // reported.
                if (!TryFactor(factors, keys[i], out resolved[i], out sources[i], out string error))
                {
                    RiskIncomplete(package, charge, "Real estate factor", error);
                    factorMissing = true;
                    break;
                }
            }
            if (factorMissing)
            {
                continue;
            }
            // Math.Clamp throws when its maximum is below its minimum, so inverted bounds are
            // turned into an incomplete row first.
            if (resolved[3] < resolved[2])
            {
                RiskIncomplete(package, charge,
                    "Real estate factor", "MaximumFactorKey resolves below MinimumFactorKey.");
                continue;
            }

            double statutory = charge.StatutoryExposure!.Value;
            // For example, statutory 1,000, encumbrance 500, base 0.1 and encumbrance factor 0.05
            // give 1,500 × 0.1 − 25 = 125, which lies within the bounds 20 to 150 for minimum 0.02
            // and maximum 0.15. With an encumbrance of 2,000 the formula gives 200, which is cut
            // to 150.
            double result = Math.Clamp(
                (statutory + exposure.Encumbrance) * resolved[0] - exposure.Encumbrance * resolved[1],
                statutory * resolved[2],
                statutory * resolved[3]);
            charge.FactorKey = string.Join(" / ", keys);
            charge.BaseFactor = statutory == 0 ? 0d : result / statutory;
            // When several keys come from the same source, that source is listed only once,
            // compared without regard to case.
            charge.FactorSource = string.Join("; ", sources.Distinct(StringComparer.OrdinalIgnoreCase));
            // The implied factor above uses the clamped value, while the recorded charge is
            // additionally floored at zero.
            RiskComplete(charge, Math.Max(0d, result),
                "LR007: gross property charge less the encumbrance credit, kept between the minimum and maximum factors of the net carrying value.");
        }
    }

    /// <summary>
    /// Charges other assets and off-balance-sheet exposures as statutory exposure × factor. The
    /// risk component, both concentration flags and schedule inclusion all come from the input row.
    /// </summary>
    private static void CalculateOtherAssets(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicAssetFactorInput>> factors)
    {
        foreach (NaicOtherAssetExposureInput exposure in run.NaicOtherAssetExposures ?? [])
        {
            var charge = NewRiskRow(
                exposure.ExposureId,
                "Other asset / off-balance",
                exposure.StatementSchedule,
                exposure.StatementLine,
                exposure.AssetCategory,
                exposure.Designation,
                exposure.IssuerId,
                exposure.RiskComponent,
                NaicAssetCalculationMethod.SimpleFactor,
                exposure.StatutoryExposure,
                exposure.Source,
                exposure.AssetConcentrationEligible,
                exposure.CommonStockConcentrationEligible,
                exposure.IncludeInScheduleExposure);
            package.AssetRiskCharges.Add(charge);
            if (!ValidateCommon(charge, package))
            {
                continue;
            }
            // The component is checked after the common checks, so a row failing both reports the
            // common failure.
            if (!IsAssetComponent(exposure.RiskComponent))
            {
                RiskIncomplete(
                    package,
                    charge,
                    "Other asset",
                    "Other asset and off-balance-sheet exposures can only enter C-0, C-1o or C-1cs.");
                continue;
            }
            if (!TryFactor(
                factors,
                exposure.FactorKey,
                out double factor,
                out string source,
                out string error))
            {
                RiskIncomplete(package, charge, "Other asset factor", error);
                continue;
            }
            charge.FactorKey = exposure.FactorKey;
            charge.BaseFactor = factor;
            charge.FactorSource = source;
            RiskComplete(charge, charge.StatutoryExposure!.Value * factor, "Statutory exposure × NAIC factor.");
        }
    }

    /// <summary>
    /// Charges affiliates by one of four methods selected by CalculationType. The charge may be
    /// capped at the statutory carrying value, and an implied factor is derived from the final
    /// charge.
    /// </summary>
    private static void CalculateAffiliates(
        RunModel run,
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicAssetFactorInput>> factors)
    {
        foreach (NaicAffiliateExposureInput exposure in run.NaicAffiliateExposures ?? [])
        {
            // The affiliate name fills both the category and issuer slots, the calculation type's
            // text fills the designation slot, and both concentration-eligibility flags are passed
            // as false.
            var charge = NewRiskRow(
                exposure.ExposureId,
                "Affiliates",
                exposure.StatementSchedule,
                exposure.StatementLine,
                exposure.AffiliateName,
                exposure.CalculationType.ToString(),
                exposure.AffiliateName,
                exposure.RiskComponent,
                NaicAssetCalculationMethod.Affiliate,
                exposure.StatutoryCarryingValue,
                exposure.Source,
                false,
                false,
                includeInScheduleExposure: true);
            package.AssetRiskCharges.Add(charge);
            if (!ValidateCommon(charge, package))
            {
                continue;
            }
            if (!IsAssetComponent(exposure.RiskComponent))
            {
                RiskIncomplete(package, charge, "Affiliate", "Affiliate exposures can only enter C-0, C-1o or C-1cs.");
                continue;
            }
            // Ownership is a fraction, so 60% must be entered as 0.6, not 60.
            if (!ValidPercent(exposure.OwnershipPercent))
            {
                RiskIncomplete(package, charge, "Affiliate", "OwnershipPercent must be finite and between zero and one.");
                continue;
            }
            // ExcessMarketOverBook is validated for every method, although only the publicly
            // traded method uses it.
            if (!ValidNonNegative(exposure.ExcessMarketOverBook))
            {
                RiskIncomplete(package, charge, "Affiliate", "ExcessMarketOverBook must be finite and non-negative.");
                continue;
            }

            double preCap;
            double factorUsed;
            switch (exposure.CalculationType)
            {
                case NaicAffiliateCalculationType.RbcFiler:
                    if (!ValidNonNegative(exposure.AffiliateRbcAfterCovariance))
                    {
                        RiskIncomplete(package, charge, "Affiliate", "RbcFiler requires finite non-negative AffiliateRbcAfterCovariance.");
                        continue;
                    }
                    // The owned share of the affiliate's RBC: 0.6 ownership × 10,000 gives 6,000.
                    // No factor key is set on this path.
                    preCap = exposure.OwnershipPercent * exposure.AffiliateRbcAfterCovariance!.Value;
                    charge.FactorSource = exposure.Source;
                    break;
                case NaicAffiliateCalculationType.PubliclyTradedRbcFiler:
                    if (!ValidNonNegative(exposure.AffiliateRbcAfterCovariance))
                    {
                        RiskIncomplete(package, charge, "Affiliate", "PubliclyTradedRbcFiler requires finite non-negative AffiliateRbcAfterCovariance.");
                        continue;
                    }
                    if (!TryFactor(
                        factors,
                        exposure.FactorKey,
                        out double shareFactor,
                        out string shareSource,
                        out string shareError))
                    {
                        RiskIncomplete(package, charge, "Affiliate factor", shareError);
                        continue;
                    }
                    // The owned RBC share plus a pack factor on the excess of market over book.
                    // For example, 0.6 × 10,000 + 0.1 × 5,000 = 6,500.
                    preCap = exposure.OwnershipPercent * exposure.AffiliateRbcAfterCovariance!.Value +
                             shareFactor * exposure.ExcessMarketOverBook;
                    charge.FactorKey = exposure.FactorKey;
                    charge.FactorSource = shareSource;
                    break;
                case NaicAffiliateCalculationType.InvestmentSubsidiaryLookThrough:
                    if (!ValidNonNegative(exposure.LookThroughRbc))
                    {
                        RiskIncomplete(package, charge, "Affiliate", "InvestmentSubsidiaryLookThrough requires finite non-negative LookThroughRbc.");
                        continue;
                    }
                    preCap = exposure.OwnershipPercent * exposure.LookThroughRbc!.Value;
                    charge.FactorSource = exposure.Source;
                    break;
                // Only this method sets BaseFactor from the pack factor; every other method
                // receives the implied factor further down.
                case NaicAffiliateCalculationType.FactorBased:
                    if (!TryFactor(
                        factors,
                        exposure.FactorKey,
                        out double factor,
                        out string source,
                        out string error))
                    {
                        RiskIncomplete(package, charge, "Affiliate factor", error);
                        continue;
                    }
                    preCap = charge.StatutoryExposure!.Value * factor;
                    charge.FactorKey = exposure.FactorKey;
                    charge.BaseFactor = factor;
                    charge.FactorSource = source;
                    break;
                // An enum value without a case here is left incomplete instead of being charged.
                default:
                    RiskIncomplete(
                        package,
                        charge,
                        "Affiliate",
                        $"Unsupported affiliate calculation type '{exposure.CalculationType}'.");
                    continue;
            }

            double charged = preCap;
            // With the cap, the 6,500 example on a carrying value of 5,000 is charged 5,000, an
            // implied factor of 1.0.
            if (exposure.CapAtStatutoryCarryingValue)
            {
                charged = Math.Min(charged, charge.StatutoryExposure!.Value);
            }
            // A zero carrying value gives an implied factor of 0 rather than dividing by zero.
            factorUsed = charge.StatutoryExposure!.Value == 0
                ? 0d
                : charged / charge.StatutoryExposure.Value;
            // Finite, valid inputs can still overflow, for example very large products, so the
            // result is checked again before it is recorded.
            if (!double.IsFinite(charged) || !double.IsFinite(factorUsed))
            {
                RiskIncomplete(package, charge, "Affiliate", "Finite affiliate inputs produced a non-finite charge or implied factor.");
                continue;
            }
            // The ??= keeps the FactorBased pack factor and fills the implied factor only where no
            // factor was set.
            charge.BaseFactor ??= factorUsed;
            RiskComplete(
                charge,
                Math.Max(0d, charged),
                "Affiliate charge: " +
                AffiliateMethodText(exposure.CalculationType) +
                (exposure.CapAtStatutoryCarryingValue ? ", capped at the carrying value" : string.Empty) + ".");
        }
    }
}
