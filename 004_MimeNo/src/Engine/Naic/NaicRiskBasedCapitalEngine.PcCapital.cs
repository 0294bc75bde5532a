/*
 * Validates the property/casualty capital lines, formula inputs and reconciliation controls of a
 * run. It then derives covariance-adjusted RBC, operational risk, authorized control level, total
 * adjusted capital with its capital-note limit, two deferred-tax variants, the combined ratio and
 * the trend test, and writes them to the package's capital record and summary. CalculatePcCapital
 * adds a result row for every input line before it judges anything, and reports problems through
 * AddIssue and AddGlobalIssue. It returns false when inputs are incomplete, an output is
 * non-finite or reconciliation misses tolerance, and in each of those cases it leaves the summary
 * unwritten. PcActionLevel, the factor lookup, the whole-input failure marker and the
 * finite/rounding helpers support this and other P/C steps.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Capital line types that must each be supplied exactly once with an accepted amount.
    /// CalculatePcCapital reads every one of them by indexer when it builds TAC, so the count check
    /// against this array must pass before any arithmetic.
    /// </summary>
    private static readonly NaicPcCapitalLineType[] RequiredPcCapitalLines =
    {
        NaicPcCapitalLineType.CapitalAndSurplus, NaicPcCapitalLineType.NonTabularDiscountLosses,
        NaicPcCapitalLineType.NonTabularDiscountExpenses, NaicPcCapitalLineType.MedicalLossTabularDiscount,
        NaicPcCapitalLineType.MedicalExpenseTabularDiscount, NaicPcCapitalLineType.SubsidiaryNonTabularDiscountLosses,
        NaicPcCapitalLineType.SubsidiaryNonTabularDiscountExpenses, NaicPcCapitalLineType.SubsidiaryMedicalLossTabularDiscount,
        NaicPcCapitalLineType.SubsidiaryMedicalExpenseTabularDiscount, NaicPcCapitalLineType.SurplusNotes,
        NaicPcCapitalLineType.SubsidiaryDividendLiability, NaicPcCapitalLineType.CapitalNotesBeforeLimitation,
        NaicPcCapitalLineType.SubsidiaryAssetValuationReserve, NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue,
        NaicPcCapitalLineType.DeferredTaxAssetCompany, NaicPcCapitalLineType.DeferredTaxLiabilityCompany,
        NaicPcCapitalLineType.DeferredTaxAssetSubsidiary, NaicPcCapitalLineType.DeferredTaxLiabilitySubsidiary
    };

    /// <summary>
    /// Requires components to hold R0 through R5 and Rcat, or the indexers throw.
    /// reserveConcentration and premiumConcentration are only recorded, not used in arithmetic.
    /// Returns true only after the inputs validate, every output is finite and the control
    /// reconciles (or is legitimately omitted); only then is package.Summary written.
    /// </summary>
    private static bool CalculatePcCapital(RunModel run, NaicRbcCalculationPackage package, PcConstants constants, Dictionary<NaicPcRiskComponent, double> components, double reserveConcentration, double premiumConcentration)
    {
        // A null list becomes empty, so every required line is then reported missing further down.
        var lines = (run.NaicPcCapitalLines ?? []).ToList();
        // IDs are trimmed and compared case-insensitively, so "A1" and " a1 " count as duplicates
        // and both lines are rejected; blank IDs are left out here and rejected separately.
        var duplicateLineIds = lines.Where(x => !string.IsNullOrWhiteSpace(x.LineId)).GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Grouping by type lets the check below reject every line of a type supplied twice, not
        // just the later one.
        var byType = lines.GroupBy(x => x.LineType).ToDictionary(x => x.Key, x => x.ToList());
        var amounts = new Dictionary<NaicPcCapitalLineType, double>();
        var ok = true;
        foreach (var line in lines)
        {
            // The result row is added before validation so each input line shows up in the package
            // with its own status, accepted or not.
            var result = new NaicPcCapitalLineResult
            {
                LineId = line.LineId,
                LineType = line.LineType,
                StatementReference = line.StatementReference,
                Amount = line.Amount,
                Source = line.Source
            };
            package.PropertyCasualtyCapitalLines.Add(result);
            // Only capital and surplus may be negative; every other line must be finite and at
            // least zero because the TAC formula applies its own sign to each.
            var amountOk = line.LineType == NaicPcCapitalLineType.CapitalAndSurplus ? Finite(line.Amount) : FiniteNonNegative(line.Amount);
            // A line fails on a blank ID, a duplicated ID, a duplicated type, a missing statement
            // reference, a rejected amount or a missing source; failed lines never reach amounts.
            if (string.IsNullOrWhiteSpace(line.LineId) || duplicateLineIds.Contains(line.LineId.Trim()) || byType[line.LineType].Count != 1 || string.IsNullOrWhiteSpace(line.StatementReference) || !amountOk || string.IsNullOrWhiteSpace(line.Source))
            {
                result.Status = NaicCalculationStatus.Partial;
                result.CoverageNote = "LineId, unique LineType, statement reference, permitted amount and source are required.";
                AddIssue(package, line.LineId, "P/C capital line", result.CoverageNote);
                ok = false;
                continue;
            }
            result.Status = NaicCalculationStatus.Complete;
            result.CoverageNote = "Sourced PR029 capital line accepted.";
            // Types are unique among accepted lines, so this assignment never overwrites an
            // earlier amount.
            amounts[line.LineType] = line.Amount!.Value;
        }

        // Each required type absent from amounts gets its own issue, including types whose only
        // line was rejected above.
        foreach (var required in RequiredPcCapitalLines.Where(x => !amounts.ContainsKey(x)))
        {
            AddGlobalIssue(package, "P/C capital line", $"Required PR029 capital line '{required}' was not supplied.");
            ok = false;
        }

        // A null formula object is replaced by a fresh instance, which then goes through the same
        // validation.
        var formula = run.NaicPcFormula ?? new NaicPcFormulaInput();
        // The && chain stops at All when any value is null, so the sums below never see null.
        // Since values are non-negative, "<= 0" means zero: earned premium 0 passes only if
        // losses, loss expenses and dividends also total 0, e.g. dividends 5 with earned 0 fails.
        // The same rule applies to net written premium against the other underwriting expenses and
        // write-ins.
        var formulaOk = new[] { formula.SubsidiaryC4aOffset, formula.PremiumsEarned, formula.LossesIncurred, formula.LossExpensesIncurred, formula.OtherUnderwritingExpensesIncurred, formula.AggregateWriteInsUnderwritingDeductions, formula.DividendsToPolicyholders, formula.NetWrittenPremiums }
            .All(FiniteNonNegative) && !string.IsNullOrWhiteSpace(formula.Source)
            && !(formula.PremiumsEarned <= 0 && formula.LossesIncurred + formula.LossExpensesIncurred + formula.DividendsToPolicyholders != 0)
            && !(formula.NetWrittenPremiums <= 0 && formula.OtherUnderwritingExpensesIncurred + formula.AggregateWriteInsUnderwritingDeductions != 0);
        if (!formulaOk)
        {
            AddGlobalIssue(package, "P/C formula inputs", "PR032 subsidiary C-4a and all PR033 combined-ratio values must be finite, non-negative and sourced; a zero denominator is permitted only when its numerator is also zero.");
            ok = false;
        }

        // A null control object is replaced by a fresh instance and validated like a supplied one.
        var cc = run.NaicPcCapitalControl ?? new NaicPcCapitalControlInput();
        // For line-item packages, a control with no expected ACL, no expected TAC and no source
        // counts as deliberately omitted; tolerance is not checked in that case.
        var omittedAnnualControl = IsLineItemPackage(package) && !cc.ExpectedAuthorizedControlLevelRbc.HasValue && !cc.ExpectedTotalAdjustedCapital.HasValue && string.IsNullOrWhiteSpace(cc.Source);
        // Otherwise expected ACL must be finite and non-negative, expected TAC only finite (it may
        // be negative), tolerance finite and at least zero, and a source present.
        var controlOk = omittedAnnualControl || FiniteNonNegative(cc.ExpectedAuthorizedControlLevelRbc) && Finite(cc.ExpectedTotalAdjustedCapital) && double.IsFinite(cc.Tolerance) && cc.Tolerance >= 0 && !string.IsNullOrWhiteSpace(cc.Source);
        if (!controlOk)
        {
            AddGlobalIssue(package, "P/C capital control", "Expected PR032 ACL RBC, PR029 TAC, non-negative tolerance and source are required.");
            ok = false;
        }

        // Every gate is checked after all issues are recorded, so one run reports every input
        // problem at once instead of stopping at the first.
        if (!ok || amounts.Count != RequiredPcCapitalLines.Length || !formulaOk || !controlOk)
        {
            package.PropertyCasualtyCapital.Status = NaicCalculationStatus.Partial;
            package.PropertyCasualtyCapital.Message = "P/C capital or trend-test inputs are incomplete.";
            return false;
        }

        var capital = package.PropertyCasualtyCapital;
        capital.ReserveConcentrationFactor = reserveConcentration;
        capital.PremiumConcentrationFactor = premiumConcentration;
        capital.R0 = components[NaicPcRiskComponent.R0];
        capital.R1 = components[NaicPcRiskComponent.R1];
        capital.R2 = components[NaicPcRiskComponent.R2];
        capital.R3 = components[NaicPcRiskComponent.R3];
        capital.R4 = components[NaicPcRiskComponent.R4];
        capital.R5 = components[NaicPcRiskComponent.R5];
        capital.Rcat = components[NaicPcRiskComponent.Rcat];
        // R0 is added outside the square root while the other six charges combine as a root of
        // squares; e.g. R0 10, R1 3, R2 4 and the rest 0 give 10 + 5 = 15 before R is applied.
        capital.RbcAfterCovarianceBeforeOperationalRisk = R(capital.R0 + Math.Sqrt(capital.R1 * capital.R1 + capital.R2 * capital.R2 + capital.R3 * capital.R3 + capital.R4 * capital.R4 + capital.R5 * capital.R5 + capital.Rcat * capital.Rcat));
        capital.GrossOperationalRisk = R(capital.RbcAfterCovarianceBeforeOperationalRisk * constants.OperationalRisk);
        capital.SubsidiaryC4aOffset = formula.SubsidiaryC4aOffset!.Value;
        // The subsidiary C-4a offset reduces operational risk but never below zero; e.g. gross
        // 0.45 with offset 1 gives net 0.
        capital.NetOperationalRisk = R(Math.Max(0, capital.GrossOperationalRisk - capital.SubsidiaryC4aOffset));
        capital.TotalRbcAfterCovariance = R(capital.RbcAfterCovarianceBeforeOperationalRisk + capital.NetOperationalRisk);
        capital.AuthorizedControlLevelRbc = R(capital.TotalRbcAfterCovariance * constants.AclMultiplier);
        // Starts from capital and surplus, subtracts the eight discount lines, then adds
        // subsidiary AVR, the DividendCredit share of the subsidiary dividend liability and the
        // non-admitted affiliate carrying value. Surplus notes and the deferred-tax lines are not
        // part of this figure.
        capital.TotalAdjustedCapitalBeforeCapitalNotes = R(amounts[NaicPcCapitalLineType.CapitalAndSurplus] - amounts[NaicPcCapitalLineType.NonTabularDiscountLosses] - amounts[NaicPcCapitalLineType.NonTabularDiscountExpenses] - amounts[NaicPcCapitalLineType.MedicalLossTabularDiscount] - amounts[NaicPcCapitalLineType.MedicalExpenseTabularDiscount] - amounts[NaicPcCapitalLineType.SubsidiaryNonTabularDiscountLosses] - amounts[NaicPcCapitalLineType.SubsidiaryNonTabularDiscountExpenses] - amounts[NaicPcCapitalLineType.SubsidiaryMedicalLossTabularDiscount] - amounts[NaicPcCapitalLineType.SubsidiaryMedicalExpenseTabularDiscount] + amounts[NaicPcCapitalLineType.SubsidiaryAssetValuationReserve] + constants.DividendCredit * amounts[NaicPcCapitalLineType.SubsidiaryDividendLiability] + amounts[NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue]);
        var surplusNotes = amounts[NaicPcCapitalLineType.SurplusNotes];
        // With an example limit of 0.5, TAC before notes of 100 and surplus notes of 20, the
        // limitation is 0.5 × 80 − 20 = 20; a negative result is floored at 0.
        capital.CapitalNoteLimitation = R(Math.Max(0, constants.CapitalNoteLimit * (capital.TotalAdjustedCapitalBeforeCapitalNotes - surplusNotes) - surplusNotes));
        // The credit is the smaller of the limitation and the supplied notes; continuing the
        // example, notes of 30 are credited at 20, giving TAC 120.
        capital.CapitalNoteCredit = Math.Min(capital.CapitalNoteLimitation, amounts[NaicPcCapitalLineType.CapitalNotesBeforeLimitation]);
        capital.TotalAdjustedCapital = R(capital.TotalAdjustedCapitalBeforeCapitalNotes + capital.CapitalNoteCredit);
        // The sensitivity figure removes company and subsidiary deferred tax assets and adds back
        // the matching liabilities.
        capital.SensitivityTotalAdjustedCapital = R(capital.TotalAdjustedCapital - amounts[NaicPcCapitalLineType.DeferredTaxAssetCompany] + amounts[NaicPcCapitalLineType.DeferredTaxLiabilityCompany] - amounts[NaicPcCapitalLineType.DeferredTaxAssetSubsidiary] + amounts[NaicPcCapitalLineType.DeferredTaxLiabilitySubsidiary]);
        capital.TotalAdjustedCapitalExcludingDeferredTaxAssets = R(capital.TotalAdjustedCapital - amounts[NaicPcCapitalLineType.DeferredTaxAssetCompany]);
        // The three ratios are null rather than infinite when ACL is zero, and a null ratio later
        // blocks the trend test.
        capital.TotalAdjustedCapitalRatio = capital.AuthorizedControlLevelRbc == 0 ? null : capital.TotalAdjustedCapital / capital.AuthorizedControlLevelRbc;
        capital.SensitivityCapitalRatio = capital.AuthorizedControlLevelRbc == 0 ? null : capital.SensitivityTotalAdjustedCapital / capital.AuthorizedControlLevelRbc;
        capital.ExDtaCapitalRatio = capital.AuthorizedControlLevelRbc == 0 ? null : capital.TotalAdjustedCapitalExcludingDeferredTaxAssets / capital.AuthorizedControlLevelRbc;
        // A zero denominator yields a zero component; validation has already forced its numerator
        // to zero too.
        var combinedRatioLossRatio = formula.PremiumsEarned!.Value == 0 ? 0 : (formula.LossesIncurred!.Value + formula.LossExpensesIncurred!.Value) / formula.PremiumsEarned.Value;
        var combinedRatioDividendRatio = formula.PremiumsEarned!.Value == 0 ? 0 : formula.DividendsToPolicyholders!.Value / formula.PremiumsEarned.Value;
        var combinedRatioUnderwritingRatio = formula.NetWrittenPremiums!.Value == 0 ? 0 : (formula.OtherUnderwritingExpensesIncurred!.Value + formula.AggregateWriteInsUnderwritingDeductions!.Value) / formula.NetWrittenPremiums.Value;
        // Example: losses plus LAE 70 on earned 100 is 0.7, dividends 2 is 0.02, other
        // underwriting 30 on written 100 is 0.3, so the combined ratio is 1.02.
        capital.CombinedRatio = Round5(combinedRatioLossRatio + combinedRatioDividendRatio + combinedRatioUnderwritingRatio);
        // Triggers only when the TAC ratio lies within the lower and upper bounds inclusive and
        // the combined ratio strictly exceeds the trigger.
        capital.TrendTestTriggered = capital.TotalAdjustedCapitalRatio is { } tacRatio && tacRatio >= constants.TrendRatioLower && tacRatio <= constants.TrendRatioUpper && capital.CombinedRatio > constants.CombinedRatioTrigger;
        capital.ActionLevelExcludingTrend = PcActionLevel(capital.TotalAdjustedCapital, capital.AuthorizedControlLevelRbc, constants);
        // A triggered trend test replaces the band label from PcActionLevel.
        capital.ActionLevelIncludingTrend = capital.TrendTestTriggered ? "Company Action Level - Trend Test" : capital.ActionLevelExcludingTrend;
        // The MCL, RAL and CAL products are included so an overflow there is caught here, before
        // the summary stores them.
        var finalCapitalOutputs = new[] { capital.ReserveConcentrationFactor, capital.PremiumConcentrationFactor, capital.R0, capital.R1, capital.R2, capital.R3, capital.R4, capital.R5, capital.Rcat, capital.ReinsuranceRbcAllocatedToR3, capital.ReinsuranceRbcAllocatedToR4, capital.RbcAfterCovarianceBeforeOperationalRisk, capital.GrossOperationalRisk, capital.SubsidiaryC4aOffset, capital.NetOperationalRisk, capital.TotalRbcAfterCovariance, capital.AuthorizedControlLevelRbc, capital.TotalAdjustedCapitalBeforeCapitalNotes, capital.CapitalNoteLimitation, capital.CapitalNoteCredit, capital.TotalAdjustedCapital, capital.SensitivityTotalAdjustedCapital, capital.TotalAdjustedCapitalExcludingDeferredTaxAssets, capital.CombinedRatio, capital.AuthorizedControlLevelRbc * constants.MclMultiplier, capital.AuthorizedControlLevelRbc * constants.RalMultiplier, capital.AuthorizedControlLevelRbc * constants.CalMultiplier };
        var finalFactorOk = finalCapitalOutputs.All(double.IsFinite)
            && new[] { capital.TotalAdjustedCapitalRatio, capital.SensitivityCapitalRatio, capital.ExDtaCapitalRatio }.All(x => !x.HasValue || double.IsFinite(x.Value));
        // A non-finite output stops the run before the control's expected values are copied or any
        // reconciliation differences are set.
        if (!finalFactorOk)
        {
            capital.ControlPassed = false;
            capital.Status = NaicCalculationStatus.Partial;
            capital.Message = "A finite annual input produced a non-finite PR029-PR034 capital, sensitivity, ratio or trend output.";
            AddGlobalIssue(package, "P/C capital finite-output control", capital.Message);
            return false;
        }
        // Expected values and tolerance are copied even when the control was omitted, in which
        // case the expected values may be null.
        capital.ExpectedAuthorizedControlLevelRbc = cc.ExpectedAuthorizedControlLevelRbc;
        capital.ExpectedTotalAdjustedCapital = cc.ExpectedTotalAdjustedCapital;
        capital.Tolerance = cc.Tolerance;
        // With an omitted control no differences are computed and the result counts as passed.
        if (omittedAnnualControl)
        {
            capital.ControlPassed = true;
            capital.Status = NaicCalculationStatus.Complete;
            capital.Message = "Calculated from line items; no filed-RBC reconciliation targets were supplied (optional).";
        }
        else
        {
            // The null-forgiving reads are sound here because controlOk demanded both expected
            // values whenever the control was not omitted.
            capital.AuthorizedControlLevelDifference = capital.AuthorizedControlLevelRbc - cc.ExpectedAuthorizedControlLevelRbc!.Value;
            capital.TotalAdjustedCapitalDifference = capital.TotalAdjustedCapital - cc.ExpectedTotalAdjustedCapital!.Value;
            // Both differences must be within tolerance inclusive; e.g. computed ACL 100.4 against
            // expected 100 with tolerance 0.5 passes.
            capital.ControlPassed = Math.Abs(capital.AuthorizedControlLevelDifference) <= cc.Tolerance && Math.Abs(capital.TotalAdjustedCapitalDifference) <= cc.Tolerance;
            capital.Status = capital.ControlPassed ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
            capital.Message = capital.ControlPassed ? "PR032 ACL RBC and PR029 TAC reconcile to the independent controls." : "PR032 ACL RBC or PR029 TAC does not reconcile to the independent controls.";
        }
        // A failed reconciliation leaves the summary untouched and returns false.
        if (!capital.ControlPassed)
        {
            AddGlobalIssue(package, "P/C capital control", capital.Message);
            return false;
        }

        var summary = package.Summary;
        summary.PcR0 = capital.R0;
        summary.PcR1 = capital.R1;
        summary.PcR2 = capital.R2;
        summary.PcR3 = capital.R3;
        summary.PcR4 = capital.R4;
        summary.PcR5 = capital.R5;
        summary.PcRcat = capital.Rcat;
        summary.PcReserveConcentrationFactor = reserveConcentration;
        summary.PcPremiumConcentrationFactor = premiumConcentration;
        summary.PcCombinedRatio = capital.CombinedRatio;
        summary.PcTrendTestTriggered = capital.TrendTestTriggered;
        summary.RbcAfterCovarianceBeforeOperationalRisk = capital.RbcAfterCovarianceBeforeOperationalRisk;
        summary.GrossOperationalRisk = capital.GrossOperationalRisk;
        summary.NetOperationalRisk = capital.NetOperationalRisk;
        summary.TotalRbcAfterCovariance = capital.TotalRbcAfterCovariance;
        summary.AuthorizedControlLevelRbc = capital.AuthorizedControlLevelRbc;
        summary.TotalAdjustedCapital = capital.TotalAdjustedCapital;
        summary.TotalAdjustedCapitalRatio = capital.TotalAdjustedCapitalRatio;
        summary.ActionLevel = capital.ActionLevelIncludingTrend;
        // Threshold amounts are ACL times each multiplier; the raw multiples are stored beside
        // them.
        summary.MandatoryControlLevelRbc = R(capital.AuthorizedControlLevelRbc * constants.MclMultiplier);
        summary.RegulatoryActionLevelRbc = R(capital.AuthorizedControlLevelRbc * constants.RalMultiplier);
        summary.CompanyActionLevelRbc = R(capital.AuthorizedControlLevelRbc * constants.CalMultiplier);
        summary.MandatoryControlLevelMultiple = constants.MclMultiplier;
        summary.RegulatoryActionLevelMultiple = constants.RalMultiplier;
        summary.CompanyActionLevelMultiple = constants.CalMultiplier;
        summary.TrendTestUpperMultiple = constants.TrendRatioUpper;
        // Null unless the company action level RBC is positive, so a zero ACL never divides by
        // zero.
        summary.CompanyActionLevelRatio = summary.CompanyActionLevelRbc > 0 ? capital.TotalAdjustedCapital / summary.CompanyActionLevelRbc : null;
        summary.TaxSensitivityAuthorizedControlLevelRbc = capital.AuthorizedControlLevelRbc;
        summary.TaxSensitivityTotalAdjustedCapital = capital.SensitivityTotalAdjustedCapital;
        summary.TaxSensitivityTotalAdjustedCapitalRatio = capital.SensitivityCapitalRatio;
        // The tax-sensitivity action level reuses the same ACL with the sensitivity TAC and never
        // applies the trend override.
        summary.TaxSensitivityActionLevel = PcActionLevel(capital.SensitivityTotalAdjustedCapital, capital.AuthorizedControlLevelRbc, constants);
        summary.TotalAdjustedCapitalExcludingDeferredTaxAssets = capital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        summary.ExDtaAuthorizedControlLevelRatio = capital.ExDtaCapitalRatio;
        return true;
    }

    /// <summary>
    /// Checks run from the company threshold downward and the first one met wins; the third
    /// compares TAC against ACL itself. With example multipliers 2, 1.5 and 0.7 and ACL 100, TAC
    /// 160 gives "Company Action Level" and TAC 80 gives "Authorized Control Level".
    /// </summary>
    private static string PcActionLevel(double tac, double acl, PcConstants constants)
    {
        var company = R(acl * constants.CalMultiplier);
        var regulatory = R(acl * constants.RalMultiplier);
        var mandatory = R(acl * constants.MclMultiplier);
        return tac >= company ? "No action level"
            : tac >= regulatory ? "Company Action Level"
            : tac >= acl ? "Regulatory Action Level"
            : tac >= mandatory ? "Authorized Control Level"
            : "Mandatory Control Level";
    }

    /// <summary>
    /// Finds the single factor registered under key. On failure, factor is 0, source is empty and
    /// message explains why; on success, message is empty.
    /// </summary>
    private static bool TryPcFactor(IReadOnlyDictionary<string, List<NaicPcFactorInput>> factors, string key, out double factor, out string source, out string message)
    {
        factor = 0;
        source = string.Empty;
        if (!factors.TryGetValue(key, out var matches) || matches.Count == 0)
        {
            message = $"No enabled P/C factor matches key '{key}'.";
            return false;
        }
        // Several entries under one key are rejected instead of choosing one.
        if (matches.Count != 1)
        {
            message = $"P/C factor key '{key}' is duplicated.";
            return false;
        }
        var factorInput = matches[0];
        // A factor that fails ValidNonNegative or has no source is rejected even when it is the
        // only match.
        if (!ValidNonNegative(factorInput.Factor) || string.IsNullOrWhiteSpace(factorInput.Source))
        {
            message = $"P/C factor key '{key}' has an invalid value or missing source.";
            return false;
        }
        factor = factorInput.Factor;
        source = factorInput.Source;
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Marks one underwriting result partial and records an issue under its line code with the same
    /// message.
    /// </summary>
    private static void PcUnderwritingIncomplete(NaicRbcCalculationPackage package, NaicPcUnderwritingLineResult result, string message)
    {
        result.Status = NaicCalculationStatus.Partial;
        result.CoverageNote = message;
        AddIssue(package, result.LineCode, "P/C underwriting", message);
    }

    /// <summary>
    /// Copies every underwriting, component and capital input into a partial result carrying one
    /// shared message, then marks the capital record and the whole-formula summary partial. Null
    /// input lists are skipped.
    /// </summary>
    private static void MarkPropertyCasualtyInputsIncomplete(RunModel run, NaicRbcCalculationPackage package, string message)
    {
        foreach (var input in run.NaicPcUnderwritingLines ?? [])
        {
            package.PropertyCasualtyUnderwritingLines.Add(new NaicPcUnderwritingLineResult
            {
                LineCode = input.LineCode,
                LineName = input.LineName,
                Source = input.Source,
                Status = NaicCalculationStatus.Partial,
                CoverageNote = message
            });
        }

        foreach (var input in run.NaicPcComponentLines ?? [])
        {
            package.PropertyCasualtyComponentLines.Add(new NaicPcComponentLineResult
            {
                LineId = input.LineId,
                LineType = input.LineType,
                ScheduleCode = input.ScheduleCode,
                StatementLine = input.StatementLine,
                Amount = input.Amount,
                Source = input.Source,
                Status = NaicCalculationStatus.Partial,
                CoverageNote = message
            });
        }

        foreach (var input in run.NaicPcCapitalLines ?? [])
        {
            package.PropertyCasualtyCapitalLines.Add(new NaicPcCapitalLineResult
            {
                LineId = input.LineId,
                LineType = input.LineType,
                StatementReference = input.StatementReference,
                Amount = input.Amount,
                Source = input.Source,
                Status = NaicCalculationStatus.Partial,
                CoverageNote = message
            });
        }

        package.PropertyCasualtyCapital.Status = NaicCalculationStatus.Partial;
        package.PropertyCasualtyCapital.Message = message;
        package.Summary.WholeFormulaStatus = NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus = message;
    }

    /// <summary>
    /// Null, NaN and both infinities all fail; the checks below build on this one.
    /// </summary>
    private static bool Finite(double? value) => value is not null && double.IsFinite(value.Value);
    private static bool FinitePositive(double? value) => Finite(value) && value!.Value > 0;
    private static bool FiniteNonNegative(double? value) => Finite(value) && value!.Value >= 0;
    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static bool FiniteRange(double? value, double minimum, double maximum) => Finite(value) && value!.Value >= minimum && value.Value <= maximum;
    /// <summary>
    /// Accepts fractions from 0 to 1 inclusive, so 0.25 passes and 25 fails.
    /// </summary>
    private static bool PcPercent(double? value) => FiniteRange(value, 0, 1);
    /// <summary>
    /// Midpoints round away from zero rather than to even, for both three and five places.
    /// </summary>
    private static double Round3(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
    private static double Round5(double value) => Math.Round(value, 5, MidpointRounding.AwayFromZero);
}
