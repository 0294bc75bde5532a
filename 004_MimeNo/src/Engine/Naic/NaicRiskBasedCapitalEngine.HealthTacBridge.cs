/*
 * Builds the Health formula's Total Adjusted Capital (TAC) bridge, reconciles each LR031 risk
 * component to its control, resolves and range-checks the Life capital constants, and drives the
 * whole Life formula run. Bridge lines go through AddHealthBridgeLine, AddCapitalBridgeLine and
 * AddDerivedBridgeLine, which share a sequence counter and a running balance by ref, so lines must
 * be added in display order. FinalizeTacBridge then compares the bridge totals with the statutory
 * balance sheet and the formula's capital result and sets the bridge status and issues.
 * CalculateWholeFormula calls these steps in a fixed sequence and marks the run Partial, stopping
 * early, when the C-2 constants are missing or out of range. Every bridge amount is rounded to
 * cents, with halves rounded away from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns false through IncompleteTacBridge when the Health capital lines are not a full set
    /// of one line per type; otherwise it writes ten bridge lines and the bridge totals, then
    /// returns FinalizeTacBridge's result.
    /// </summary>
    private static bool BuildHealthTacBridge(
        NaicRbcCalculationPackage package,
        HealthConstants constants)
    {
        // Only Complete lines that carry an amount take part, so a line with a missing amount
        // counts as absent in the check below.
        List<IGrouping<NaicHealthCapitalLineType, NaicHealthCapitalLineResult>> groups = package.HealthCapitalLines
            .Where(x => x.Status == NaicCalculationStatus.Complete && x.Amount.HasValue)
            .GroupBy(x => x.LineType)
            .ToList();

        // Every NaicHealthCapitalLineType value must appear exactly once; a duplicate or a missing
        // type stops the bridge before any line is written.
        if (groups.Any(x => x.Count() != 1)
            || groups.Count != Enum.GetValues<NaicHealthCapitalLineType>().Length)
        {
            return IncompleteTacBridge(
                package,
                "The XR026 Health capital lines are incomplete or duplicated.");
        }

        // Single cannot throw here, because each group was just checked to hold exactly one line.
        Dictionary<NaicHealthCapitalLineType, NaicHealthCapitalLineResult> amounts = groups.ToDictionary(
            x => x.Key,
            x => x.Single());

        // The counter is pre-incremented per line, so sequences start at 1; the running balance
        // starts at zero and ends as the calculated TAC.
        int sequence = 0;
        double running = 0;

        // The order of these calls fixes Sequence and RunningPrimaryTac, and TotalAdditions below
        // skips the first line, so capital and surplus must stay first.
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.CapitalAndSurplus,
            "Capital and surplus",
            1d,
            1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.LifeSubsidiaryAssetValuationReserve,
            "Life subsidiary AVR",
            1d,
            1d,
            ref sequence,
            ref running);
        // Only the DividendCredit share of the dividend liability enters TAC, in both the primary
        // and the sensitivity view; for example a liability of 200 with a credit of 0.5 adds 100.
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.LifeSubsidiaryDividendLiability,
            "Life subsidiary dividend liability",
            constants.DividendCredit,
            constants.DividendCredit,
            ref sequence,
            ref running);
        // A factor of -1 subtracts the discount; an amount of 30 gives a contribution of -30.
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.PropertyCasualtySubsidiaryTabularDiscounts,
            "P/C subsidiary tabular discounts",
            -1d,
            -1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.PropertyCasualtySubsidiaryNonTabularDiscounts,
            "P/C subsidiary non-tabular discounts",
            -1d,
            -1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue,
            "Non-admitted insurance affiliates",
            1d,
            1d,
            ref sequence,
            ref running);
        // The deferred tax lines have a primary factor of 0, so they leave the calculated TAC
        // unchanged and only move the sensitivity TAC, which removes the asset and adds back the
        // liability.
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.DeferredTaxAssetCompany,
            "Company admitted deferred tax asset",
            0d,
            -1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.DeferredTaxLiabilityCompany,
            "Company deferred tax liability",
            0d,
            1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.DeferredTaxAssetSubsidiary,
            "Subsidiary deferred tax asset",
            0d,
            -1d,
            ref sequence,
            ref running);
        AddHealthBridgeLine(
            package,
            amounts,
            NaicHealthCapitalLineType.DeferredTaxLiabilitySubsidiary,
            "Subsidiary deferred tax liability",
            0d,
            1d,
            ref sequence,
            ref running);

        NaicStatutoryBalanceSheetResult statutory = package.StatutoryBalanceSheet;
        NaicHealthCapitalResult health = package.HealthCapital;
        NaicTacBridgeResult bridge = package.TacBridge;

        bridge.FormulaType = NaicRbcFormulaType.Health;
        bridge.StatutoryCapitalAndSurplus = statutory.ReportedCapitalAndSurplus;
        // Additions skip the first line, which is the starting capital and surplus. For example,
        // with lines of 1000, 50 and 20 and one of -10, additions are 70, deductions 10 and the
        // calculated TAC 1060.
        bridge.TotalAdditions = BsRound(
            package.TacBridgeLines.Skip(1).Where(x => x.PrimaryTacContribution > 0)
                .Sum(x => x.PrimaryTacContribution));
        // Negative contributions are summed and negated, so deductions are reported as a positive
        // amount.
        bridge.TotalDeductions = BsRound(
            -package.TacBridgeLines.Where(x => x.PrimaryTacContribution < 0)
                .Sum(x => x.PrimaryTacContribution));
        bridge.CalculatedTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.PrimaryTacContribution));
        bridge.FormulaTotalAdjustedCapital = health.TotalAdjustedCapital;
        // Positive when the bridge exceeds the Health formula's own TAC; FinalizeTacBridge checks
        // it against the tolerance.
        bridge.TotalAdjustedCapitalDifference = BsRound(
            bridge.CalculatedTotalAdjustedCapital - bridge.FormulaTotalAdjustedCapital);
        // Sums the sensitivity contributions of every line, so the deferred tax lines take effect
        // here with their factors of -1 and +1.
        bridge.SensitivityTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.SensitivityContribution));
        bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets =
            health.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        bridge.Tolerance = statutory.Tolerance;
        // Source differences compare the capital lines with the statutory balance sheet. A capital
        // and surplus line of 1000.00 against a reported 999.99 gives 0.01, which passes only if
        // the tolerance is at least 0.01.
        bridge.CapitalAndSurplusSourceDifference = BsRound(
            amounts[NaicHealthCapitalLineType.CapitalAndSurplus].Amount!.Value
            - statutory.ReportedCapitalAndSurplus);
        // The Health bridge has no AVR source to compare, so this difference is fixed at zero and
        // always passes the tolerance test.
        bridge.AssetValuationReserveSourceDifference = 0;
        bridge.AdmittedDeferredTaxAssetSourceDifference = BsRound(
            amounts[NaicHealthCapitalLineType.DeferredTaxAssetCompany].Amount!.Value
            - statutory.AdmittedDeferredTaxAsset);
        bridge.DeferredTaxLiabilitySourceDifference = BsRound(
            amounts[NaicHealthCapitalLineType.DeferredTaxLiabilityCompany].Amount!.Value
            - statutory.DeferredTaxLiability);
        bridge.NonAdmittedAffiliateSourceDifference = BsRound(
            amounts[NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue]
                .Amount!.Value
            - statutory.NonAdmittedInsuranceAffiliateCarryingValue);

        // The bridge can pass only when the Health capital calculation itself is Complete.
        return FinalizeTacBridge(
            package,
            health.Status == NaicCalculationStatus.Complete);
    }

    /// <summary>
    /// The nine LR031 components before and after tax. The asset components (C-0, C-1o, C-1cs)
    /// are the complete schedule charges with their adjustments, less the LR030 asset tax effects;
    /// C-2 combines mortality and longevity with the correlation and guardrail, on the pre-tax
    /// charges and on the tax effects alike; the other components sum their formula lines. Each is
    /// reconciled to its independent control, which a line-item package may leave out.
    /// </summary>
    private static bool CalculateComponents(RunModel run, NaicRbcCalculationPackage package, double guardrail, double correlation)
    {
        // Formula lines in any other status are left out of every total below.
        var complete = package.FormulaLines.Where(x => x.Status == NaicCalculationStatus.Complete).ToList();
        // A null control list counts as empty; grouping by component lets the checks below tell a
        // missing control from a duplicated one.
        var controls = (run.NaicComponentControls ?? new()).GroupBy(x => x.RiskComponent).ToDictionary(x => x.Key, x => x.ToList());
        bool passed = true;
        // Each component in the enum gets a result row, even when its control fails, so the
        // package always lists every component.
        foreach (var component in Enum.GetValues<NaicRiskComponent>())
        {
            double pre, tax;
            // The asset components take their pre-tax amount from the schedule totals rather than
            // from formula lines, and their tax from the Complete LR030 asset tax effects; a
            // missing TaxEffect counts as zero.
            if (component is NaicRiskComponent.C0 or NaicRiskComponent.C1o or NaicRiskComponent.C1cs)
            {
                pre = R(ComponentTotal(package, component));
                tax = R(package.AssetTaxEffects.Where(x => x.Status == NaicCalculationStatus.Complete && x.RiskComponent == component).Sum(x => x.TaxEffect ?? 0));
            }
            else if (component == NaicRiskComponent.C2)
            {
                // C-2 is not a plain sum: the same lines go through C2Aggregate twice, once for
                // pre-tax charges and once for tax effects, with the same guardrail and
                // correlation.
                var lines = complete.Where(x => x.RiskComponent == component).ToList();
                pre = C2Aggregate(lines, x => x.PreTaxCharge ?? 0, guardrail, correlation);
                tax = C2Aggregate(lines, x => x.TaxEffect ?? 0, guardrail, correlation);
            }
            else
            {
                var lines = complete.Where(x => x.RiskComponent == component).ToList();
                pre = R(lines.Sum(x => x.PreTaxCharge ?? 0));
                tax = R(lines.Sum(x => x.TaxEffect ?? 0));
            }

            // A control is used only when exactly one row exists; with two or more, input stays
            // null and the duplicate message is chosen below.
            controls.TryGetValue(component, out var rows);
            var input = rows?.Count == 1 ? rows[0] : null;
            var result = new NaicComponentResult
            {
                RiskComponent = component,
                PreTaxAmount = pre,
                TaxEffect = tax,
                PostTaxAmount = R(pre - tax),
                ExpectedPreTaxAmount = input?.ExpectedPreTaxAmount,
                ExpectedTaxEffect = input?.ExpectedTaxEffect,
                Tolerance = input?.Tolerance ?? 0,
                Source = input?.Source ?? string.Empty
            };
            // A usable control needs finite expected amounts, a finite non-negative tolerance and
            // a non-blank source; a tolerance of zero is allowed and then requires an exact match.
            bool controlReady = input is not null && Finite(input.ExpectedPreTaxAmount) && Finite(input.ExpectedTaxEffect)
                && double.IsFinite(input.Tolerance) && input.Tolerance >= 0 && !string.IsNullOrWhiteSpace(input.Source);
            // Only a line-item package may skip the control; the row passes with a derived source.
            // If any control rows exist, they are still checked.
            if (rows is not { Count: > 0 } && IsLineItemPackage(package))
            {
                result.Passed = true;
                result.Source = "Derived from Assets/Liabilities NAIC_ columns";
                result.Message = "Calculated from line items; no independent component control supplied (optional).";
            }
            else if (controlReady)
            {
                // Both differences must lie within the same tolerance; with a tolerance of 1, a
                // difference of 0.5 passes and 1.5 fails.
                result.PreTaxDifference = R(pre - input!.ExpectedPreTaxAmount!.Value);
                result.TaxEffectDifference = R(tax - input.ExpectedTaxEffect!.Value);
                result.Passed = Math.Abs(result.PreTaxDifference) <= input.Tolerance && Math.Abs(result.TaxEffectDifference) <= input.Tolerance;
                result.Message = result.Passed ? "Calculated component reconciles to the independent LR031 control." : "Calculated component does not reconcile to the independent LR031 control.";
            }
            else
            {
                // The message names the first reason found: no control, then a duplicate, then a
                // missing or invalid field.
                result.Message = rows is not { Count: > 0 } ? "Exactly one sourced component control is required." : rows.Count != 1 ? "The component control is duplicated." : "ExpectedPreTaxAmount, ExpectedTaxEffect, non-negative tolerance and source are required.";
            }

            package.Components.Add(result);
            // A failing component records an issue and clears the overall result, but the loop
            // goes on so every component is reported.
            if (!result.Passed) { AddIssue(package, component.ToString(), "LR031 component control", result.Message); passed = false; }
        }

        // Runs after every component is added, whether or not the controls passed.
        PopulateComponentSummary(package);
        return passed;
    }

    /// <summary>
    /// Returns false when a constant is missing or any constant is out of range; constants then
    /// holds either defaults or the out-of-range values.
    /// </summary>
    private static bool TryCapitalConstants(
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factors,
        out CapitalConstants constants)
    {
        // The out parameter is assigned first so that it is set on every return path.
        constants = new CapitalConstants();
        string[] keys =
        {
            OperationalRiskKey, PrimarySecurityMultiplierKey, AuthorizedControlLevelKey, MandatoryControlLevelKey,
            RegulatoryActionLevelKey, CompanyActionLevelKey, TrendApplicabilityKey, TrendTriggerKey,
            DividendCreditKey, CapitalNoteLimitKey
        };
        // Keys are matched without regard to case, in line with the factor dictionary built in
        // CalculateWholeFormula.
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Every key is tried, so all missing constants are reported together.
        foreach (var key in keys)
        {
            if (TryFormulaConstant(package, factors, key, out double value)) values[key] = value;
        }
        // One missing key is enough to return false; no range check runs and no range issue is
        // added.
        if (values.Count != keys.Length) return false;
        constants = new CapitalConstants(
            values[OperationalRiskKey], values[PrimarySecurityMultiplierKey], values[AuthorizedControlLevelKey],
            values[MandatoryControlLevelKey], values[RegulatoryActionLevelKey], values[CompanyActionLevelKey],
            values[TrendApplicabilityKey], values[TrendTriggerKey], values[DividendCreditKey], values[CapitalNoteLimitKey]);
        // The shares lie in 0..1; the action levels run MCL ≤ 1 ≤ RAL ≤ CAL ≤ trend applicability,
        // with the trend trigger at most the applicability (for example 0.7, 1.5, 2.0, 3.0 and 1.9).
        bool valid = new[] { constants.OperationalRisk, constants.AuthorizedControlLevel, constants.DividendCredit, constants.CapitalNoteLimit, constants.MandatoryControlLevel }.All(x => x is >= 0 and <= 1)
            && constants.PrimarySecurityMultiplier >= 0
            && constants.RegulatoryActionLevel >= 1 && constants.CompanyActionLevel >= constants.RegulatoryActionLevel
            && constants.TrendApplicability >= constants.CompanyActionLevel
            && constants.TrendTrigger >= 0 && constants.TrendTrigger <= constants.TrendApplicability;
        // Failing values are reported once, as a single global issue, not one issue per constant.
        if (!valid) AddGlobalIssue(package, "Life constants", "The LR031, LR033 and LR035 constants are outside their permitted ranges.");
        return valid;
    }

    /// <summary>
    /// Looks up one Health capital line and adds it to the bridge; the caller has already checked
    /// that the type is present and has an amount, so the indexer and Amount!.Value find a value.
    /// </summary>
    private static void AddHealthBridgeLine(
        NaicRbcCalculationPackage package,
        IReadOnlyDictionary<NaicHealthCapitalLineType, NaicHealthCapitalLineResult> amounts,
        NaicHealthCapitalLineType lineType,
        string label,
        double primaryFactor,
        double sensitivityFactor,
        ref int sequence,
        ref double running)
    {
        var line = amounts[lineType];
        // The line's own identifier, statement reference and source carry through to the bridge
        // line.
        AddCapitalBridgeLine(package, ref sequence, ref running, line.LineId, label, line.StatementReference,
            line.Amount!.Value, primaryFactor, sensitivityFactor, line.Source);
    }

    /// <summary>
    /// One reported capital line on the TAC bridge: added as <see cref="AddDerivedBridgeLine"/>
    /// adds a line, with the capital line's own source.
    /// </summary>
    private static void AddCapitalBridgeLine(
        NaicRbcCalculationPackage package,
        ref int sequence,
        ref double running,
        string lineId,
        string label,
        string reference,
        double amount,
        double primaryFactor,
        double sensitivityFactor,
        string source)
    {
        AddDerivedBridgeLine(package, ref sequence, ref running, lineId, label, amount, primaryFactor, sensitivityFactor, reference);
        // The line just added is the last in the list; its default source and message are replaced
        // with the capital line's own.
        var line = package.TacBridgeLines[^1];
        line.Source = source;
        line.Message = "Reported capital line.";
    }

    /// <summary>
    /// Appends one bridge line and advances the shared counter and running balance; callers must
    /// pass the same variables to every call so that sequences and balances follow on.
    /// </summary>
    private static void AddDerivedBridgeLine(
        NaicRbcCalculationPackage package,
        ref int sequence,
        ref double running,
        string lineId,
        string label,
        double amount,
        double primaryFactor,
        double sensitivityFactor,
        string reference)
    {
        // The contribution is rounded before it is added, and the balance is rounded again. For
        // example, an amount of 250.125 with a factor of -1 gives -250.13, and a running 1000.00
        // becomes 749.87.
        double contribution = BsRound(amount * primaryFactor);
        running = BsRound(running + contribution);

        package.TacBridgeLines.Add(new NaicTacBridgeLineResult
        {
            Sequence = ++sequence,
            LineId = lineId,
            Label = label,
            StatementReference = reference,
            Amount = amount,
            PrimaryTacFactor = primaryFactor,
            PrimaryTacContribution = contribution,
            SensitivityContribution = BsRound(amount * sensitivityFactor),
            RunningPrimaryTac = running,
            Source = "Calculated from the capital-note limitation",
            Message = "Derived TAC contribution."
        });
    }

    /// <summary>
    /// Reconciles the finished bridge and sets its status, message and summary status; it is shared
    /// by the formula types and picks the sensitivity comparison from FormulaType.
    /// </summary>
    private static bool FinalizeTacBridge(
        NaicRbcCalculationPackage package,
        bool capitalComplete)
    {
        NaicTacBridgeResult bridge = package.TacBridge;

        // Every value here must be within the tolerance in absolute terms; the last entry compares
        // the bridge's sensitivity TAC with the capital result of the matching formula, using Life
        // capital for any type other than property and casualty or Health.
        double[] differences =
        [
            bridge.CapitalAndSurplusSourceDifference,
            bridge.AssetValuationReserveSourceDifference,
            bridge.AdmittedDeferredTaxAssetSourceDifference,
            bridge.DeferredTaxLiabilitySourceDifference,
            bridge.NonAdmittedAffiliateSourceDifference,
            bridge.TotalAdjustedCapitalDifference,
            bridge.SensitivityTotalAdjustedCapital -
                (bridge.FormulaType == NaicRbcFormulaType.PropertyCasualty
                    ? package.PropertyCasualtyCapital.SensitivityTotalAdjustedCapital
                    : bridge.FormulaType == NaicRbcFormulaType.Health
                        ? package.HealthCapital.SensitivityTotalAdjustedCapital
                        : package.Capital.TaxSensitivityTotalAdjustedCapital)
        ];

        // Every line field and every bridge total must be finite; one NaN or infinity fails the
        // control even when the differences look small.
        bool calculationsFinite = package.TacBridgeLines.All(x => new[]
            {
                x.Amount,
                x.PrimaryTacFactor,
                x.PrimaryTacContribution,
                x.SensitivityContribution,
                x.RunningPrimaryTac
            }.All(double.IsFinite))
            && new[]
            {
                bridge.StatutoryCapitalAndSurplus,
                bridge.TotalAdditions,
                bridge.TotalDeductions,
                bridge.CapitalNoteCredit,
                bridge.ReinsuranceRbcShortfall,
                bridge.CalculatedTotalAdjustedCapital,
                bridge.FormulaTotalAdjustedCapital,
                bridge.TotalAdjustedCapitalDifference,
                bridge.SensitivityTotalAdjustedCapital,
                bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets,
                bridge.CapitalAndSurplusSourceDifference,
                bridge.AssetValuationReserveSourceDifference,
                bridge.AdmittedDeferredTaxAssetSourceDifference,
                bridge.DeferredTaxLiabilitySourceDifference,
                bridge.NonAdmittedAffiliateSourceDifference,
                bridge.Tolerance
            }.All(double.IsFinite)
            && differences.All(double.IsFinite);

        // Passing needs a Complete statutory balance sheet, a complete capital result, finite
        // values and every difference within tolerance; with a tolerance of 0.01, a difference of
        // 0.02 fails.
        bridge.ControlPassed = package.StatutoryBalanceSheet.Status
                == NaicCalculationStatus.Complete
            && capitalComplete
            && calculationsFinite
            && differences.All(x => Math.Abs(x) <= bridge.Tolerance);
        bridge.Status = bridge.ControlPassed
            ? NaicCalculationStatus.Complete
            : NaicCalculationStatus.Partial;
        // A non-finite value takes the first message, ahead of the general incomplete message.
        bridge.Message = !calculationsFinite
            ? "Finite TAC source rows produced a non-finite contribution, running balance, subtotal or reconciliation difference."
            : bridge.ControlPassed
                ? "Statutory surplus and key source amounts reconcile to the formula-specific TAC bridge."
                : "The statutory balance sheet, formula capital result or TAC source reconciliation is incomplete.";
        package.Summary.TacBridgeStatus = bridge.Status;

        if (!bridge.ControlPassed)
        {
            // A failure is also recorded as a global issue carrying the same message as the
            // bridge.
            AddGlobalIssue(package, "TAC bridge", bridge.Message);
        }

        return bridge.ControlPassed;
    }

    /// <summary>
    /// Marks the bridge and summary Partial and records the reason; no bridge lines or totals are
    /// written, and it always returns false.
    /// </summary>
    private static bool IncompleteTacBridge(NaicRbcCalculationPackage package, string message)
    {
        package.TacBridge.Status = NaicCalculationStatus.Partial;
        package.TacBridge.Message = message;
        package.Summary.TacBridgeStatus = NaicCalculationStatus.Partial;
        AddGlobalIssue(package, "TAC bridge", message);

        return false;
    }

    /// <summary>
    /// Copies the statutory balance sheet totals and status into the summary unchanged.
    /// </summary>
    private static void PopulateStatutoryBalanceSheetSummary(
        NaicRbcCalculationPackage package)
    {
        NaicStatutoryBalanceSheetResult result = package.StatutoryBalanceSheet;

        package.Summary.StatutoryGrossAssets = result.GrossAssets;
        package.Summary.StatutoryNonAdmittedAssets = result.NonAdmittedAssets;
        package.Summary.StatutoryAdmittedAssets = result.AdmittedAssets;
        package.Summary.StatutoryTotalLiabilities = result.TotalLiabilities;
        package.Summary.StatutoryCapitalAndSurplus = result.ReportedCapitalAndSurplus;
        package.Summary.StatutoryAssetValuationReserve = result.AssetValuationReserve;
        package.Summary.StatutoryInterestMaintenanceReserve = result.InterestMaintenanceReserve;
        package.Summary.StatutoryBalanceSheetStatus = result.Status;
    }

    /// <summary>
    /// Assets, the deferred tax asset and insurance-affiliate holdings carry an admission treatment.
    /// Reserves, other liabilities, the AVR, the IMR and the deferred tax liability count as
    /// liabilities in the check below.
    /// </summary>
    private static bool IsStatutoryAsset(NaicStatutoryBalanceSheetLineType type) =>
        type is NaicStatutoryBalanceSheetLineType.Asset
            or NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
            or NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset;

    /// <summary>
    /// A type in neither this set nor IsStatutoryAsset returns false from both.
    /// </summary>
    private static bool IsStatutoryLiability(NaicStatutoryBalanceSheetLineType type) =>
        type is NaicStatutoryBalanceSheetLineType.ReserveLiability
            or NaicStatutoryBalanceSheetLineType.OtherLiability
            or NaicStatutoryBalanceSheetLineType.AssetValuationReserve
            or NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve
            or NaicStatutoryBalanceSheetLineType.DeferredTaxLiability;

    /// <summary>
    /// Null counts as not finite.
    /// </summary>
    private static bool BsFinite(double? value) =>
        value.HasValue && double.IsFinite(value.Value);

    /// <summary>
    /// Zero is accepted; null, negative, NaN and infinite values are rejected.
    /// </summary>
    private static bool BsFiniteNonNegative(double? value) =>
        BsFinite(value) && value!.Value >= 0;

    private static bool BsFiniteNonNegative(double value) =>
        double.IsFinite(value) && value >= 0;

    /// <summary>
    /// Rounds to cents with halves away from zero: 0.125 becomes 0.13 and -0.125 becomes -0.13,
    /// where banker's rounding would give 0.12.
    /// </summary>
    private static double BsRound(double value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Runs the whole Life formula in order and sets the whole-formula and capital-ratio summary
    /// statuses; each later step relies on the package rows written by the earlier ones.
    /// </summary>
    private static void CalculateWholeFormula(
        RunModel run,
        NaicRbcCalculationPackage package,
        List<NaicFormulaFactorInput> enabledFactors)
    {
        // With no factors and no formula, tax effect, control, capital or whole-formula input at
        // all, the method returns without touching the package or its summary.
        if (enabledFactors.Count == 0
            && (run.NaicFormulaLines?.Count ?? 0) == 0
            && (run.NaicAssetTaxEffects?.Count ?? 0) == 0
            && (run.NaicComponentControls?.Count ?? 0) == 0
            && (run.NaicCapitalLines?.Count ?? 0) == 0
            && !HasWholeFormulaInput(run.NaicWholeFormula)
            && !HasCapitalControlInput(run.NaicCapitalControl))
        {
            return;
        }

        // The result is kept for the final status; the steps below run even when the balance sheet
        // is incomplete.
        bool balanceSheetComplete = CalculateStatutoryBalanceSheet(run, package);

        // Blank keys and groups are dropped; the rest are trimmed and grouped without regard to
        // case, so duplicate keys stay together in one list.
        var factorsByKey = enabledFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        var factorsByGroup = enabledFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorGroup))
            .GroupBy(x => x.FactorGroup.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);

        CalculateFormulaLines(run, package, factorsByKey, factorsByGroup);
        CalculateAssetTaxEffects(run, package);

        // Without both C-2 constants, no components can be aggregated, so the run stops as Partial
        // with no capital or bridge results.
        if (!TryFormulaConstant(package, factorsByKey, C2GuardrailKey, out double guardrail)
            || !TryFormulaConstant(package, factorsByKey, C2CorrelationKey, out double correlation))
        {
            package.Summary.WholeFormulaStatus = NaicCalculationStatus.Partial;
            package.Summary.CapitalRatioStatus =
                "The C-2 aggregation constants are incomplete.";
            return;
        }

        // The guardrail must lie in 0..1 and the correlation in -1..1; a correlation of 1.2, for
        // example, stops the run.
        if (guardrail is < 0 or > 1 || correlation is < -1 or > 1)
        {
            AddGlobalIssue(
                package,
                "C-2 aggregation",
                "The guardrail must be between zero and one and correlation between minus one and one.");
            package.Summary.WholeFormulaStatus = NaicCalculationStatus.Partial;
            package.Summary.CapitalRatioStatus = "The C-2 aggregation constants are invalid.";
            return;
        }

        // Components are calculated and recorded even when the formula rows below are incomplete.
        bool componentsCalculated = CalculateComponents(
            run,
            package,
            guardrail,
            correlation);
        bool rowsComplete = package.FormulaLines.Count > 0
            && package.FormulaLines.All(
                x => x.Status == NaicCalculationStatus.Complete);
        bool assetComplete = package.AssetTaxEffects.Count > 0
            && package.AssetTaxEffects.All(
                x => x.Status == NaicCalculationStatus.Complete);
        // The asset step needs at least one charge row and at least one schedule reconciliation,
        // with every charge Complete and every reconciliation passed.
        bool assetScheduleComplete = package.AssetRiskCharges.Count > 0
            && package.AssetRiskCharges.All(
                x => x.Status == NaicCalculationStatus.Complete)
            && package.ScheduleReconciliations.Count > 0
            && package.ScheduleReconciliations.All(x => x.Passed);

        if (!assetScheduleComplete)
        {
            AddGlobalIssue(
                package,
                "Whole formula",
                "The asset-risk rows and schedule controls must be complete before LR031 aggregation is complete.");
        }

        bool rowsReady = rowsComplete && assetComplete && assetScheduleComplete;
        bool inputsComplete = rowsReady && componentsCalculated;
        // The capital constants are resolved even when inputs are incomplete, so missing or
        // out-of-range constants are still reported.
        bool capitalInputsResolved = TryCapitalConstants(
            package,
            factorsByKey,
            out CapitalConstants capitalConstants);
        // The && skips the capital calculation when constants did not resolve; when it runs,
        // inputsComplete tells it whether the inputs are complete.
        bool tacComplete = capitalInputsResolved
            && CalculateCapitalAndActions(
                run,
                package,
                capitalConstants,
                inputsComplete);
        // The Life bridge is built whenever the constants resolved, even if the capital and action
        // calculation was not complete.
        bool bridgeCalculated = capitalInputsResolved && BuildLifeTacBridge(package, capitalConstants);

        // Complete only when every step succeeded; otherwise the capital-ratio text directs the
        // reader to the coverage checks.
        bool wholeComplete = inputsComplete
            && balanceSheetComplete
            && tacComplete
            && bridgeCalculated;
        package.Summary.WholeFormulaStatus = wholeComplete
            ? NaicCalculationStatus.Complete
            : NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus = wholeComplete
            ? $"{ActionLevelText(package.ActionLevel.ActionLevel)}: Total Adjusted Capital compared with multiples of Authorized Control Level RBC. All inputs and checks of the {package.Summary.FormulaYear} Life RBC calculation are complete."
            : "Not complete: the statutory balance sheet, a formula input, the Total Adjusted Capital calculation or a reconciliation check is missing or does not agree. See NAIC coverage checks.";
    }
}
