/*
 * Computes the health risk-based capital workpaper and wraps the entry point that works from line
 * items. CalculateHealthCapital first checks the sourced capital lines, the formula inputs and the
 * reconciliation control. It then turns the H0–H4 components into covariance RBC, operational
 * risk, authorized control level RBC, total adjusted capital, ratios, a trend test and action
 * levels. It copies them to the package summary only after the finite-output and reconciliation
 * checks pass. CalculateLineItems derives a working run from a snapshot and calculates every
 * workpaper on it, and Annotate then rewrites summary fields, asset notes and the status text.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns true only after every check passes and the summary has been written. Each false
    /// return adds a package issue or leaves the HealthCapital workpaper Partial with a message.
    /// Every input line is appended to HealthCapitalLines before validation, so rejected lines
    /// still appear in the package. The components dictionary must hold all five H keys, or the
    /// indexers further down throw KeyNotFoundException.
    /// </summary>
    private static bool CalculateHealthCapital(
        RunModel run,
        NaicRbcCalculationPackage package,
        HealthConstants constants,
        Dictionary<NaicHealthRiskComponent, double> components)
    {
        // A null list is treated as empty, which then reports every required capital line as not
        // supplied.
        var inputs = (run.NaicHealthCapitalLines ?? [])
            .ToList();
        // Collects LineIds that occur more than once after trimming, compared ignoring case, so
        // "A1" and " a1 " collide. Every line that shares such an id is rejected, not only the
        // later one. Blank ids are skipped here and rejected by the line check instead.
        var ambiguous = inputs
            .Where(x => !string.IsNullOrWhiteSpace(x.LineId))
            .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A line type given twice fails on both lines, so neither amount enters amounts and the
        // type is then also reported as a missing required line. The lookup below always finds the
        // key because byType is built from the same inputs.
        var byType = inputs.GroupBy(x => x.LineType).ToDictionary(x => x.Key, x => x.ToList());
        var amounts = new Dictionary<NaicHealthCapitalLineType, double>();
        // Stays true only while every check passes. The loop and the checks after it keep running
        // after a failure, so one run reports all problems together.
        var ok = true;
        foreach (var input in inputs)
        {
            var line = new NaicHealthCapitalLineResult
            {
                LineId = input.LineId,
                LineType = input.LineType,
                StatementReference = input.StatementReference,
                Amount = input.Amount,
                Source = input.Source
            };
            package.HealthCapitalLines.Add(line);
            // Capital and surplus is the only capital line allowed to be negative. Every other
            // amount must be finite and zero or more.
            var amountValid = input.LineType == NaicHealthCapitalLineType.CapitalAndSurplus
                ? Finite(input.Amount)
                : FiniteNonNegative(input.Amount);
            // Each condition maps to a part of the single coverage note below, which does not say
            // which condition failed.
            var lineValid = !string.IsNullOrWhiteSpace(input.LineId)
                && !ambiguous.Contains(input.LineId.Trim())
                && byType[input.LineType].Count == 1
                && !string.IsNullOrWhiteSpace(input.StatementReference)
                && amountValid
                && !string.IsNullOrWhiteSpace(input.Source);
            // An invalid line is marked Partial and kept out of amounts. The loop continues, so
            // every bad line gets its own issue.
            if (!lineValid)
            {
                line.Status = NaicCalculationStatus.Partial;
                line.CoverageNote = "LineId, unique LineType, statement reference, permitted amount and source are required.";
                AddIssue(package, input.LineId, "Health capital line", line.CoverageNote);
                ok = false;
                continue;
            }
            line.Status = NaicCalculationStatus.Complete;
            line.CoverageNote = "Sourced XR026 capital line accepted.";
            // Keyed by type. Because the type was checked as unique, no earlier amount is ever
            // overwritten.
            amounts[input.LineType] = input.Amount!.Value;
        }
        // Any required type that did not reach amounts is reported here, whether it was absent or
        // rejected above.
        foreach (var required in RequiredHealthCapitalLines.Where(x => !amounts.ContainsKey(x)))
        {
            AddGlobalIssue(package, "Health capital line", $"Required XR026 capital line '{required}' was not supplied.");
            ok = false;
        }

        var formula = run.NaicHealthFormula ?? new NaicHealthFormulaInput();
        // TotalRevenue must be strictly positive because it is the divisor of the combined ratio
        // further down.
        var formulaValid = FiniteNonNegative(formula.SubsidiaryC4aOffset)
            && FinitePositive(formula.TotalRevenue)
            && FiniteNonNegative(formula.UnderwritingDeductions)
            && !string.IsNullOrWhiteSpace(formula.Source);
        if (!formulaValid)
        {
            AddGlobalIssue(package, "Health formula inputs", "XR025 subsidiary C-4a, positive annual-statement revenue, non-negative underwriting deductions and source are required.");
            ok = false;
        }

        var control = run.NaicHealthCapitalControl ?? new NaicHealthCapitalControlInput();
        bool nothingCaptured;
        // Outside line-item mode, nothingCaptured is false, so the expected values, tolerance and
        // source are always required.
        if (IsLineItemPackage(package))
        {
            // In line-item mode, when neither target nor a source is captured there is nothing
            // independent to reconcile. A partial fill still runs the reconciliation.
            nothingCaptured = control.ExpectedAuthorizedControlLevelRbc is null
                && control.ExpectedTotalAdjustedCapital is null
                && string.IsNullOrWhiteSpace(control.Source);
        }
        else
        {
            nothingCaptured = false;
        }

        // When nothing was captured, none of the control fields are checked, and the zero default
        // tolerance is never used in a comparison.
        var controlValid = nothingCaptured
            || (FiniteNonNegative(control.ExpectedAuthorizedControlLevelRbc)
                && Finite(control.ExpectedTotalAdjustedCapital)
                && double.IsFinite(control.Tolerance)
                && control.Tolerance >= 0
                && !string.IsNullOrWhiteSpace(control.Source));
        if (!controlValid)
        {
            AddGlobalIssue(package, "Health capital control", "Expected XR025 ACL RBC, XR026 TAC, non-negative tolerance and source are required.");
            ok = false;
        }
        // amounts must hold exactly as many types as RequiredHealthCapitalLines before any figure
        // is computed. On this path the workpaper figures are left unset.
        if (!ok || amounts.Count != RequiredHealthCapitalLines.Length || !formulaValid || !controlValid)
        {
            package.HealthCapital.Status = NaicCalculationStatus.Partial;
            package.HealthCapital.Message = "Health capital or trend-test inputs are incomplete.";
            return false;
        }

        var result = package.HealthCapital;
        result.H0 = components[NaicHealthRiskComponent.H0];
        result.H1 = components[NaicHealthRiskComponent.H1];
        result.H2 = components[NaicHealthRiskComponent.H2];
        result.H3 = components[NaicHealthRiskComponent.H3];
        result.H4 = components[NaicHealthRiskComponent.H4];
        // Only H0 is added in full, and H1–H4 are combined as a square root of squares. For
        // example, H0 = 10, H1 = 3, H2 = 4 and H3 = H4 = 0 give 10 + 5 = 15.
        result.RbcAfterCovarianceBeforeOperationalRisk = R(result.H0 + Math.Sqrt(result.H1 * result.H1 + result.H2 * result.H2 + result.H3 * result.H3 + result.H4 * result.H4));
        result.GrossOperationalRisk = R(result.RbcAfterCovarianceBeforeOperationalRisk * constants.OperationalRisk);
        result.SubsidiaryC4aOffset = formula.SubsidiaryC4aOffset!.Value;
        // The subsidiary offset can only reduce operational risk to zero. A gross of 0.45 with an
        // offset of 1 gives 0, so the total after covariance stays 15 in the example.
        result.NetOperationalRisk = R(Math.Max(0, result.GrossOperationalRisk - result.SubsidiaryC4aOffset));
        result.TotalRbcAfterCovariance = R(result.RbcAfterCovarianceBeforeOperationalRisk + result.NetOperationalRisk);
        result.AuthorizedControlLevelRbc = R(result.TotalRbcAfterCovariance * constants.AclMultiplier);
        // Amount returns zero for any type absent from amounts. The dividend liability counts only
        // at the DividendCredit fraction.
        result.TotalAdjustedCapital = R(
            Amount(NaicHealthCapitalLineType.CapitalAndSurplus) +
            Amount(NaicHealthCapitalLineType.LifeSubsidiaryAssetValuationReserve) +
            constants.DividendCredit * Amount(NaicHealthCapitalLineType.LifeSubsidiaryDividendLiability) -
            Amount(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryTabularDiscounts) -
            Amount(NaicHealthCapitalLineType.PropertyCasualtySubsidiaryNonTabularDiscounts) +
            Amount(NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue));
        // The tax-sensitivity TAC removes deferred tax assets and adds back deferred tax
        // liabilities, for both the company and its subsidiaries.
        result.SensitivityTotalAdjustedCapital = R(result.TotalAdjustedCapital
            - Amount(NaicHealthCapitalLineType.DeferredTaxAssetCompany)
            + Amount(NaicHealthCapitalLineType.DeferredTaxLiabilityCompany)
            - Amount(NaicHealthCapitalLineType.DeferredTaxAssetSubsidiary)
            + Amount(NaicHealthCapitalLineType.DeferredTaxLiabilitySubsidiary));
        result.TotalAdjustedCapitalExcludingDeferredTaxAssets = R(result.TotalAdjustedCapital - Amount(NaicHealthCapitalLineType.DeferredTaxAssetCompany));
        // The three ratios are null when ACL RBC is zero, instead of dividing by zero, and they
        // are not rounded. For example, TAC 300 over ACL 100 gives 3.0.
        result.TotalAdjustedCapitalRatio = result.AuthorizedControlLevelRbc == 0 ? null : result.TotalAdjustedCapital / result.AuthorizedControlLevelRbc;
        result.SensitivityCapitalRatio = result.AuthorizedControlLevelRbc == 0 ? null : result.SensitivityTotalAdjustedCapital / result.AuthorizedControlLevelRbc;
        result.ExDtaCapitalRatio = result.AuthorizedControlLevelRbc == 0 ? null : result.TotalAdjustedCapitalExcludingDeferredTaxAssets / result.AuthorizedControlLevelRbc;
        // Deductions of 90 on revenue of 100 give 0.9. Revenue was checked as positive, so this
        // division cannot be by zero.
        result.CombinedRatio = Round5(formula.UnderwritingDeductions!.Value / formula.TotalRevenue!.Value);
        // The band is half-open, with the lower bound included and the upper bound excluded, and
        // the combined ratio must be strictly above the trigger. A null ratio never triggers the
        // test.
        result.TrendTestTriggered = result.TotalAdjustedCapitalRatio is { } ratio
            && ratio >= constants.TrendRatioLower
            && ratio < constants.TrendRatioUpper
            && result.CombinedRatio > constants.CombinedRatioTrigger;
        // The ladder works on the amounts, not the ratio, so it still returns a level when ACL RBC
        // is zero.
        result.ActionLevelExcludingTrend = HealthActionLevel(result.TotalAdjustedCapital, result.AuthorizedControlLevelRbc, constants);
        result.ActionLevelIncludingTrend = result.TrendTestTriggered ? "Company Action Level - Trend Test" : result.ActionLevelExcludingTrend;
        // The three level-RBC products are checked here as well as the workpaper fields, so the
        // rounded values later written to the summary are finite. Null ratios pass this check.
        if (new[]
            {
                result.H0, result.H1, result.H2, result.H3, result.H4,
                result.RbcAfterCovarianceBeforeOperationalRisk,
                result.GrossOperationalRisk, result.SubsidiaryC4aOffset,
                result.NetOperationalRisk, result.TotalRbcAfterCovariance,
                result.AuthorizedControlLevelRbc, result.TotalAdjustedCapital,
                result.SensitivityTotalAdjustedCapital,
                result.TotalAdjustedCapitalExcludingDeferredTaxAssets,
                result.CombinedRatio, result.AuthorizedControlLevelRbc * constants.MclMultiplier,
                result.AuthorizedControlLevelRbc * constants.RalMultiplier,
                result.AuthorizedControlLevelRbc * constants.CalMultiplier
            }.Any(x => !double.IsFinite(x)) ||
            new[]
            {
                result.TotalAdjustedCapitalRatio,
                result.SensitivityCapitalRatio,
                result.ExDtaCapitalRatio
            }.Any(x => x.HasValue && !double.IsFinite(x.Value)))
        {
            // The figures stay on the workpaper for inspection, but the summary is not written on
            // this path.
            result.ControlPassed = false;
            result.Status = NaicCalculationStatus.Partial;
            result.Message = "A finite annual input produced a non-finite XR025-XR027 capital, sensitivity, ratio or trend output.";
            AddGlobalIssue(package, "Health capital finite-output control", result.Message);
            return false;
        }

        // The expected values are copied even when nothing was captured, in which case they are
        // null and no differences are computed.
        result.ExpectedAuthorizedControlLevelRbc = control.ExpectedAuthorizedControlLevelRbc;
        result.ExpectedTotalAdjustedCapital = control.ExpectedTotalAdjustedCapital;
        result.Tolerance = control.Tolerance;
        if (nothingCaptured)
        {
            // No target was supplied, so there is no independent filer number to reconcile
            // against: the figures are calculated and stand on their own.
            result.ControlPassed = true;
            result.Status = NaicCalculationStatus.Complete;
            result.Message = "Calculated from line items; no filed-RBC reconciliation targets were supplied (optional).";
        }
        else
        {
            // Differences are signed, computed minus expected, and both must be within the
            // tolerance, inclusive. For example, ACL 100.4 against 100 with tolerance 0.5 passes,
            // but 100.6 fails.
            result.AuthorizedControlLevelDifference = result.AuthorizedControlLevelRbc - control.ExpectedAuthorizedControlLevelRbc!.Value;
            result.TotalAdjustedCapitalDifference = result.TotalAdjustedCapital - control.ExpectedTotalAdjustedCapital!.Value;
            result.ControlPassed = Math.Abs(result.AuthorizedControlLevelDifference) <= control.Tolerance
                && Math.Abs(result.TotalAdjustedCapitalDifference) <= control.Tolerance;
            result.Status = result.ControlPassed ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
            result.Message = result.ControlPassed
                ? "XR025 ACL RBC and XR026 TAC reconcile to the independent controls."
                : "XR025 ACL RBC or XR026 TAC does not reconcile to the independent controls.";
        }
        // A failed reconciliation keeps every computed figure on the workpaper but leaves the
        // summary untouched.
        if (!result.ControlPassed)
        {
            AddGlobalIssue(package, "Health capital control", result.Message);
            return false;
        }

        // Only reached after all checks pass, so the summary never mixes values from a failed run.
        var summary = package.Summary;
        summary.HealthH0 = result.H0;
        summary.HealthH1 = result.H1;
        summary.HealthH2 = result.H2;
        summary.HealthH3 = result.H3;
        summary.HealthH4 = result.H4;
        summary.HealthCombinedRatio = result.CombinedRatio;
        summary.HealthTrendTestTriggered = result.TrendTestTriggered;
        summary.RbcAfterCovarianceBeforeOperationalRisk = result.RbcAfterCovarianceBeforeOperationalRisk;
        summary.GrossOperationalRisk = result.GrossOperationalRisk;
        summary.NetOperationalRisk = result.NetOperationalRisk;
        summary.TotalRbcAfterCovariance = result.TotalRbcAfterCovariance;
        summary.AuthorizedControlLevelRbc = result.AuthorizedControlLevelRbc;
        summary.TotalAdjustedCapital = result.TotalAdjustedCapital;
        summary.TotalAdjustedCapitalRatio = result.TotalAdjustedCapitalRatio;
        summary.ActionLevel = result.ActionLevelIncludingTrend;
        // These are the same products that were checked as finite above, now rounded by R.
        summary.MandatoryControlLevelRbc = R(result.AuthorizedControlLevelRbc * constants.MclMultiplier);
        summary.RegulatoryActionLevelRbc = R(result.AuthorizedControlLevelRbc * constants.RalMultiplier);
        summary.CompanyActionLevelRbc = R(result.AuthorizedControlLevelRbc * constants.CalMultiplier);
        summary.MandatoryControlLevelMultiple = constants.MclMultiplier;
        summary.RegulatoryActionLevelMultiple = constants.RalMultiplier;
        summary.CompanyActionLevelMultiple = constants.CalMultiplier;
        // Null when CAL RBC is zero or below, so the ratio is never divided by zero and never has
        // a negative denominator.
        summary.CompanyActionLevelRatio = summary.CompanyActionLevelRbc <= 0 ? null : result.TotalAdjustedCapital / summary.CompanyActionLevelRbc;
        summary.TrendTestUpperMultiple = constants.TrendRatioUpper;
        // The sensitivity case reuses the unchanged ACL RBC, and only TAC varies.
        summary.TaxSensitivityAuthorizedControlLevelRbc = result.AuthorizedControlLevelRbc;
        summary.TaxSensitivityTotalAdjustedCapital = result.SensitivityTotalAdjustedCapital;
        summary.TaxSensitivityTotalAdjustedCapitalRatio = result.SensitivityCapitalRatio;
        summary.TaxSensitivityActionLevel = HealthActionLevel(result.SensitivityTotalAdjustedCapital, result.AuthorizedControlLevelRbc, constants);
        summary.TotalAdjustedCapitalExcludingDeferredTaxAssets = result.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        summary.ExDtaAuthorizedControlLevelRatio = result.ExDtaCapitalRatio;
        return true;

        // This local function reads the amounts dictionary and gives zero for any type not
        // present.
        double Amount(NaicHealthCapitalLineType type) => amounts.GetValueOrDefault(type);
    }

    /// <summary>
    /// Maps by the numeric value of the enum member, so the result depends on the declared values.
    /// Values up to 8 map to H0, 9–21 to H1, 22–27 to H2, 28–30 to H3, and everything above to H4.
    /// For example, 25 maps to H2.
    /// </summary>
    private static NaicHealthRiskComponent HealthComponent(NaicHealthComponentLineType line) => (int)line switch
    {
        <= 8 => NaicHealthRiskComponent.H0,
        <= 21 => NaicHealthRiskComponent.H1,
        <= 27 => NaicHealthRiskComponent.H2,
        <= 30 => NaicHealthRiskComponent.H3,
        _ => NaicHealthRiskComponent.H4
    };

    /// <summary>
    /// Tests the thresholds from highest to lowest and returns the first level TAC reaches. The
    /// CAL, RAL and MCL thresholds are rounded, while ACL itself is compared unrounded. With ACL
    /// 100 and multipliers of 2, 1.5 and 0.7, a TAC of 160 gives "Company Action Level" and a TAC
    /// of 80 gives "Authorized Control Level".
    /// </summary>
    private static string HealthActionLevel(double tac, double acl, HealthConstants constants)
    {
        var cal = R(acl * constants.CalMultiplier);
        var ral = R(acl * constants.RalMultiplier);
        var mcl = R(acl * constants.MclMultiplier);
        if (tac >= cal) return "No action level";
        if (tac >= ral) return "Company Action Level";
        if (tac >= acl) return "Regulatory Action Level";
        if (tac >= mcl) return "Authorized Control Level";
        return "Mandatory Control Level";
    }

    /// <summary>
    /// The key must match exactly one row whose factor is valid, non-negative and has a source. On
    /// any failure, factor stays 0 and message names the key. On success, message is empty.
    /// </summary>
    private static bool TryHealthFactor(IReadOnlyDictionary<string, List<NaicHealthFactorInput>> factors, string key, out double factor, out string message)
    {
        factor = 0;
        if (!factors.TryGetValue(key, out var rows) || rows.Count == 0)
        {
            message = "No enabled Health factor matches key '" + key + "'.";
            return false;
        }
        if (rows.Count != 1)
        {
            message = "Health factor key '" + key + "' is duplicated.";
            return false;
        }
        var row = rows[0];
        if (!ValidNonNegative(row.Factor) || string.IsNullOrWhiteSpace(row.Source))
        {
            message = "Health factor key '" + key + "' has an invalid value or missing source.";
            return false;
        }
        factor = row.Factor;
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Copies every component line and capital line into the results unchanged, each marked Partial
    /// with the same message. It then marks the health workpaper and the whole formula Partial.
    /// Nothing is calculated on this path.
    /// </summary>
    private static void MarkHealthInputsIncomplete(RunModel run, NaicRbcCalculationPackage package, string message)
    {
        foreach (var x in run.NaicHealthComponentLines ?? [])
            package.HealthComponentLines.Add(new NaicHealthComponentLineResult
            {
                LineId = x.LineId,
                LineType = x.LineType,
                RiskComponent = HealthComponent(x.LineType),
                ScheduleCode = x.ScheduleCode,
                StatementLine = x.StatementLine,
                Amount = x.Amount,
                Source = x.Source,
                Status = NaicCalculationStatus.Partial,
                CoverageNote = message
            });
        foreach (var x in run.NaicHealthCapitalLines ?? [])
            package.HealthCapitalLines.Add(new NaicHealthCapitalLineResult
            {
                LineId = x.LineId,
                LineType = x.LineType,
                StatementReference = x.StatementReference,
                Amount = x.Amount,
                Source = x.Source,
                Status = NaicCalculationStatus.Partial,
                CoverageNote = message
            });
        package.HealthCapital.Status = NaicCalculationStatus.Partial;
        package.HealthCapital.Message = message;
        package.Summary.WholeFormulaStatus = NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus = message;
    }

    /// <summary>
    /// Same calculation as the overload below, with the derived working run discarded.
    /// </summary>
    internal NaicRbcCalculationPackage CalculateLineItems(RunModel run, NaicLineItemSnapshot snapshot)
        => CalculateLineItems(run, snapshot, out _);

    /// <summary>Calculates every workpaper from the line-item snapshot and also returns the
    /// derived run it worked from.</summary>
    internal NaicRbcCalculationPackage CalculateLineItems(
        RunModel run, NaicLineItemSnapshot snapshot, out RunModel workingRun)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The run the caller passes is not calculated on directly. Every workpaper is computed on
        // the derived run built from the snapshot.
        var derived = NaicLineItemDerivation.Build(run, snapshot);
        var package = CalculateWorkpapers(derived.Run, derived.Shared);
        // Annotation must follow the calculation because it rewrites summary fields and the asset
        // list that the calculation produced.
        Annotate(package, derived);
        workingRun = derived.Run;
        return package;
    }

    private static void Annotate(NaicRbcCalculationPackage package, NaicDerivedRun derived)
    {
        var summary = package.Summary;
        var snapshot = derived.Snapshot;
        summary.InputMode = NaicInputMode.LineItems;
        summary.DefaultedValueCount = snapshot.DefaultedValueCount;
        summary.StatutoryValuationDate = snapshot.StatutoryDate;
        // Invariant culture keeps the N0 thousands separators the same whatever the machine locale
        // is.
        summary.InputBasis = string.Create(CultureInfo.InvariantCulture,
            $"Line items: {snapshot.Assets.Count:N0} asset and {snapshot.Liabilities.Count:N0} liability rows " +
            $"from the shared tables (NAIC_ columns), entity amounts from the NAIC tab and the built-in " +
            $"{summary.FormulaYear} {NaicRbcFormulaTypes.Display(summary.FormulaType)} factors. " +
            $"{snapshot.DefaultedValueCount:N0} value(s) used documented defaults.");

        // Life/fraternal keeps its calculated asset charges and only appends derivation notes.
        // Every other formula type has its asset list replaced.
        if (summary.FormulaType == NaicRbcFormulaType.LifeFraternal)
        {
            // Attach any factor-assumption note the derivation produced.
            foreach (var charge in package.Assets)
            {
                // A note is joined to an existing coverage note with a single space, and is used
                // alone when there is no existing note.
                if (derived.AssetNotes.TryGetValue(charge.AssetId, out var note) && !string.IsNullOrWhiteSpace(note))
                {
                    charge.CoverageNote = string.IsNullOrWhiteSpace(charge.CoverageNote)
                        ? note
                        : charge.CoverageNote + " " + note;
                }
            }
        }
        else
        {
            // Health: the derived classified rows replace the ledger's asset listing.
            package.Assets.Clear();
            package.Assets.AddRange(derived.DerivedAssetCharges);
            // The counts and totals are recomputed from the replacement rows, and null carrying
            // values or charges count as zero.
            summary.AssetCount = package.Assets.Count;
            summary.CompleteAssetCount = package.Assets.Count(x => x.Status == NaicCalculationStatus.Complete);
            summary.SupportedStatutoryExposure = package.Assets.Sum(x => x.StatutoryCarryingValue ?? 0);
            summary.SupportedAssetCharge = package.Assets.Sum(x => x.Charge ?? 0);
            summary.BaseAssetRiskCharge = summary.SupportedAssetCharge;
        }

        package.CoverageIssues.AddRange(derived.Notes);
        // The derived notes are added before actionable issues are counted, so derivation problems
        // affect the status text below.
        PublishLineage(package, derived);

        // With no actionable issue, the status is rebuilt from the action level. Otherwise, the
        // count of actionable issues is appended to the status text that already exists.
        var actionable = package.CoverageIssues.Count(x => !x.IsInformational);
        summary.CapitalRatioStatus = actionable == 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"{ActionLevelText(summary.ActionLevel)}. Calculated from the Assets and Liabilities NAIC_ columns and the NAIC tab; " +
                $"{summary.DefaultedValueCount:N0} blank value(s) used a documented default " +
                $"(listed under NAIC coverage checks).")
            : string.Create(CultureInfo.InvariantCulture,
                $"{summary.CapitalRatioStatus} {actionable:N0} item(s) under NAIC coverage checks need attention.");
    }
}
