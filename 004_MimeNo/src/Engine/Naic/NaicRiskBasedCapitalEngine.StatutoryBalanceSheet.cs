/*
 * Validates the statutory balance-sheet rows supplied on a run and records a result line for each
 * row in the calculation package. It then totals the rows that passed into summary figures and
 * reconciles those figures. Reconciliation uses the surplus equation alone, or also independent
 * expected control values when the control supplies any. Every row gets a result line whether or
 * not it is valid, but only rows marked Complete feed the totals. The method sets the overall
 * status and message last, then refreshes the package summary.
 */
namespace MimeNo.Engine.Naic;

using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
///     NAIC RBC engine.
/// </summary>
public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns true only when every row, every structural rule, the chosen reconciliation and the
    /// finite-output check all pass. On any failure it adds issues to the package and marks the
    /// result Partial rather than throwing.
    /// </summary>
    internal static bool CalculateStatutoryBalanceSheet(RunModel run, NaicRbcCalculationPackage package)
    {
        // A null row list is treated as empty; materialising it lets the rows be counted and
        // enumerated more than once.
        var rows = (run.NaicStatutoryBalanceSheetLines ?? []).ToList();
        // A missing control is replaced by a fresh input object so later property reads need no
        // null checks.
        var control = run.NaicStatutoryBalanceSheetControl ?? new NaicStatutoryBalanceSheetControlInput();
        var result = package.StatutoryBalanceSheet;
        // A tolerance that fails the finite non-negative check falls back to 0.01; for example, a
        // supplied -1 becomes 0.01. The same absolute tolerance is used for every comparison
        // below.
        double tolerance = BsFiniteNonNegative(control.Tolerance) ? control.Tolerance : 0.01d;
        result.Tolerance = tolerance;
        // With no rows the method stops early and skips the structural and reconciliation checks.
        // It still refreshes the summary so the Partial status and message are visible.
        if (rows.Count == 0)
        {
            result.Status = NaicCalculationStatus.Partial;
            result.Message = "No statutory balance-sheet rows were supplied.";
            AddGlobalIssue(package, "Statutory balance sheet", result.Message);
            PopulateStatutoryBalanceSheetSummary(package);
            return false;
        }
        // Duplicates are matched on the trimmed, case-insensitive id, so "A1" and " a1 " collide.
        // Every occurrence of a duplicated id is flagged, not just the later ones. Blank ids are
        // excluded here because they fail the required-id check instead.
        var duplicateIds = rows
            .Where(x => !string.IsNullOrWhiteSpace(x.LineId))
            .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool valid = true;
        foreach (var row in rows)
        {
            // The result line is added before validation, so rows that fail still appear in the
            // package with their own status and message.
            var line = new NaicStatutoryBalanceSheetLineResult
            {
                LineId = row.LineId,
                LineType = row.LineType,
                StatementReference = row.StatementReference,
                Description = row.Description,
                AdmissionTreatment = row.AdmissionTreatment,
                StatementAmount = row.StatementAmount,
                NonAdmittedAmount = row.NonAdmittedAmount,
                ReportedAdmittedAmount = row.ReportedAdmittedAmount,
                TacEligibleAmount = row.TacEligibleAmount,
                AdmissionAuthority = row.AdmissionAuthority,
                Source = row.Source
            };
            package.StatutoryBalanceSheetLines.Add(line);
            // This is the shared rule for all row types. The StatementAmount dereference is
            // reached only after BsFinite on it has returned true in the short-circuit chain. Only
            // InterestMaintenanceReserve and CapitalAndSurplus rows may carry a negative statement
            // amount.
            bool lineValid = !string.IsNullOrWhiteSpace(row.LineId) && !duplicateIds.Contains(row.LineId.Trim())
                && !string.IsNullOrWhiteSpace(row.Description) && !string.IsNullOrWhiteSpace(row.StatementReference)
                && !string.IsNullOrWhiteSpace(row.Source) && BsFinite(row.StatementAmount)
                && (row.LineType is NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve or NaicStatutoryBalanceSheetLineType.CapitalAndSurplus || row.StatementAmount!.Value >= 0d);
            if (!lineValid)
            {
                line.Status = NaicCalculationStatus.Partial;
                // Only the first failing cause gets a specific message: missing id, then duplicate
                // id. Any other failure gets the combined generic message.
                line.Message = string.IsNullOrWhiteSpace(row.LineId) ? "LineId is required." : duplicateIds.Contains(row.LineId.Trim()) ? "LineId is duplicated." : "Description, statement reference, finite amount and source provenance are required; only capital and surplus or IMR may be negative.";
                AddIssue(package, row.LineId, "Statutory balance sheet", line.Message);
                valid = false;
            }
            else if (IsStatutoryAsset(row.LineType))
            {
                // These are asset preconditions checked before any arithmetic. The non-admitted
                // amount may exceed the statement amount by at most the tolerance.
                bool assetValid = row.AdmissionTreatment != NaicAdmissionTreatment.NotApplicable && BsFiniteNonNegative(row.NonAdmittedAmount)
                    && BsFiniteNonNegative(row.ReportedAdmittedAmount) && !string.IsNullOrWhiteSpace(row.AdmissionAuthority)
                    && row.NonAdmittedAmount!.Value <= row.StatementAmount!.Value + tolerance;
                if (assetValid)
                {
                    // The admitted value is derived rather than trusted; for example, a statement
                    // of 1000 less 250 non-admitted gives 750.
                    line.CalculatedAdmittedAmount = BsRound(row.StatementAmount!.Value - row.NonAdmittedAmount!.Value);
                    // A reported admitted amount of 750.004 against a calculated 750 gives -0.004,
                    // which is within the default 0.01 tolerance.
                    line.AdmittedDifference = BsRound(line.CalculatedAdmittedAmount.Value - row.ReportedAdmittedAmount!.Value);
                    // Assets must leave TacEligibleAmount blank, and the treatment must match the
                    // amounts. FullyAdmitted needs a non-admitted amount within tolerance of zero.
                    // PartiallyAdmitted needs one strictly between zero and the statement amount,
                    // with no tolerance. NonAdmitted needs non-admitted equal to statement within
                    // tolerance and a reported admitted amount near zero.
                    assetValid = Math.Abs(line.AdmittedDifference) <= tolerance && !row.TacEligibleAmount.HasValue && row.AdmissionTreatment switch
                    {
                        NaicAdmissionTreatment.FullyAdmitted => row.NonAdmittedAmount!.Value <= tolerance,
                        NaicAdmissionTreatment.PartiallyAdmitted => row.NonAdmittedAmount!.Value > 0d && row.NonAdmittedAmount!.Value < row.StatementAmount!.Value,
                        NaicAdmissionTreatment.NonAdmitted => Math.Abs(row.NonAdmittedAmount!.Value - row.StatementAmount!.Value) <= tolerance && row.ReportedAdmittedAmount!.Value <= tolerance,
                        _ => false
                    };
                }
                // One message covers both the precondition failure and the reconciliation failure.
                // A line that fails reconciliation may keep its calculated amounts, but its
                // Partial status keeps it out of the totals.
                if (!assetValid)
                {
                    line.Status = NaicCalculationStatus.Partial;
                    line.Message = "Asset admission requires a valid treatment, non-admitted amount, reported admitted amount, authority and StatementAmount - NonAdmittedAmount reconciliation.";
                    AddIssue(package, row.LineId, "Statutory asset admission", line.Message);
                    valid = false;
                }
                else
                {
                    line.Status = NaicCalculationStatus.Complete;
                    line.Message = "Asset admission treatment and reported admitted value reconciled.";
                }
            }
            else
            {
                // Every non-asset row lands here, including reserves and capital and surplus. Only
                // AssetValuationReserve rows may carry a TAC-eligible amount, and it must be
                // non-negative and no more than the reserve plus tolerance.
                bool specializedAmountValid = row.LineType != NaicStatutoryBalanceSheetLineType.AssetValuationReserve
                    ? !row.TacEligibleAmount.HasValue
                    : BsFiniteNonNegative(row.TacEligibleAmount) && row.TacEligibleAmount!.Value <= row.StatementAmount!.Value + tolerance;
                // Setting any admission field on a non-asset row fails it, even when the field's
                // value is zero.
                if (row.AdmissionTreatment != NaicAdmissionTreatment.NotApplicable || row.NonAdmittedAmount.HasValue || row.ReportedAdmittedAmount.HasValue || !specializedAmountValid)
                {
                    line.Status = NaicCalculationStatus.Partial;
                    line.Message = "Liability and capital-and-surplus rows must use NotApplicable and leave asset admission amounts blank; AVR also requires a non-negative TAC-eligible amount no greater than the reported reserve.";
                    AddIssue(package, row.LineId, "Statutory balance sheet", line.Message);
                    valid = false;
                }
                else
                {
                    line.Status = NaicCalculationStatus.Complete;
                    line.Message = "Reported statutory amount accepted.";
                }
            }
        }
        // Counts rows of any status, so an invalid CapitalAndSurplus row still counts. Two rows
        // fail the rule even when each is valid on its own.
        var surplusRows = package.StatutoryBalanceSheetLines.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.CapitalAndSurplus).ToList();
        if (surplusRows.Count != 1) { AddGlobalIssue(package, "Statutory balance sheet", "Exactly one reporting-entity CapitalAndSurplus row is required."); valid = false; }
        // Like the surplus-row count, the asset and liability presence checks look at all rows,
        // not just complete ones.
        if (!package.StatutoryBalanceSheetLines.Any(x => IsStatutoryAsset(x.LineType))) { AddGlobalIssue(package, "Statutory balance sheet", "At least one statutory asset row is required."); valid = false; }
        if (!package.StatutoryBalanceSheetLines.Any(x => IsStatutoryLiability(x.LineType))) { AddGlobalIssue(package, "Statutory balance sheet", "At least one statutory liability or reserve row is required."); valid = false; }
        // Totals come only from Complete rows, so when rows fail, the totals understate the
        // submitted balance sheet.
        var completeRows = package.StatutoryBalanceSheetLines.Where(x => x.Status == NaicCalculationStatus.Complete).ToList();
        var completeAssets = completeRows.Where(x => IsStatutoryAsset(x.LineType)).ToList();
        // A missing amount on a complete row contributes zero through GetValueOrDefault.
        result.GrossAssets = BsRound(completeAssets.Sum(x => x.StatementAmount.GetValueOrDefault()));
        result.NonAdmittedAssets = BsRound(completeAssets.Sum(x => x.NonAdmittedAmount.GetValueOrDefault()));
        result.AdmittedAssets = BsRound(completeAssets.Sum(x => x.CalculatedAdmittedAmount.GetValueOrDefault()));
        result.ReserveLiabilities = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.ReserveLiability).Sum(x => x.StatementAmount.GetValueOrDefault()));
        // Other liabilities, the deferred tax liability, the AVR and the IMR count as other
        // liabilities; the AVR and IMR are also reported on their own below.
        result.OtherLiabilities = BsRound(completeRows.Where(x => x.LineType is NaicStatutoryBalanceSheetLineType.OtherLiability or NaicStatutoryBalanceSheetLineType.DeferredTaxLiability or NaicStatutoryBalanceSheetLineType.AssetValuationReserve or NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve).Sum(x => x.StatementAmount.GetValueOrDefault()));
        // For example, reserve liabilities of 400 and other liabilities of 200 give total
        // liabilities of 600.
        result.TotalLiabilities = BsRound(result.ReserveLiabilities + result.OtherLiabilities);
        // Continuing the example, admitted assets of 750 less 600 of liabilities give a calculated
        // capital and surplus of 150.
        result.CalculatedCapitalAndSurplus = BsRound(result.AdmittedAssets - result.TotalLiabilities);
        result.ReportedCapitalAndSurplus = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.CapitalAndSurplus).Sum(x => x.StatementAmount.GetValueOrDefault()));
        result.AssetValuationReserve = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.AssetValuationReserve).Sum(x => x.StatementAmount.GetValueOrDefault()));
        result.InterestMaintenanceReserve = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve).Sum(x => x.StatementAmount.GetValueOrDefault()));
        result.TacEligibleAssetValuationReserve = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.AssetValuationReserve).Sum(x => x.TacEligibleAmount.GetValueOrDefault()));
        // Admitted DTA sums the calculated admitted amount, not the gross statement amount.
        result.AdmittedDeferredTaxAsset = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.DeferredTaxAsset).Sum(x => x.CalculatedAdmittedAmount.GetValueOrDefault()));
        result.DeferredTaxLiability = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.DeferredTaxLiability).Sum(x => x.StatementAmount.GetValueOrDefault()));
        // Only the non-admitted portion of insurance-affiliate asset rows is summed here.
        result.NonAdmittedInsuranceAffiliateCarryingValue = BsRound(completeRows.Where(x => x.LineType == NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset).Sum(x => x.NonAdmittedAmount.GetValueOrDefault()));
        // Expected values are copied onto the result as supplied, whether or not they later pass
        // validation.
        result.ExpectedAdmittedAssets = control.ExpectedAdmittedAssets;
        result.ExpectedTotalLiabilities = control.ExpectedTotalLiabilities;
        result.ExpectedCapitalAndSurplus = control.ExpectedCapitalAndSurplus;
        result.ExpectedAssetValuationReserve = control.ExpectedAssetValuationReserve;
        result.ExpectedInterestMaintenanceReserve = control.ExpectedInterestMaintenanceReserve;
        result.ExpectedTacEligibleAssetValuationReserve = control.ExpectedTacEligibleAssetValuationReserve;
        result.ExpectedAdmittedDeferredTaxAsset = control.ExpectedAdmittedDeferredTaxAsset;
        result.ExpectedDeferredTaxLiability = control.ExpectedDeferredTaxLiability;
        // Any single expected value or a non-blank source counts as supplying a control. A
        // partially filled control then fails validation rather than being ignored.
        bool providedExpected = control.ExpectedAdmittedAssets.HasValue || control.ExpectedTotalLiabilities.HasValue || control.ExpectedCapitalAndSurplus.HasValue
            || control.ExpectedAssetValuationReserve.HasValue || control.ExpectedInterestMaintenanceReserve.HasValue
            || control.ExpectedTacEligibleAssetValuationReserve.HasValue || control.ExpectedAdmittedDeferredTaxAsset.HasValue || control.ExpectedDeferredTaxLiability.HasValue || !string.IsNullOrWhiteSpace(control.Source);
        // Every expected value must pass its check, and the source must be present. Only capital
        // and surplus and IMR may be negative, mirroring the row rule. The raw control tolerance
        // is rechecked here, so a tolerance that fell back to 0.01 still fails this path.
        var expectedValid = BsFiniteNonNegative(control.ExpectedAdmittedAssets) && BsFiniteNonNegative(control.ExpectedTotalLiabilities)
            && BsFinite(control.ExpectedCapitalAndSurplus) && BsFiniteNonNegative(control.ExpectedAssetValuationReserve)
            && BsFinite(control.ExpectedInterestMaintenanceReserve) && BsFiniteNonNegative(control.ExpectedTacEligibleAssetValuationReserve)
            && BsFiniteNonNegative(control.ExpectedAdmittedDeferredTaxAsset) && BsFiniteNonNegative(control.ExpectedDeferredTaxLiability)
            && BsFiniteNonNegative(control.Tolerance) && !string.IsNullOrWhiteSpace(control.Source);
        // Without supplied controls, a line-item package is checked only by the surplus equation.
        // A package that is not line-item with no controls has a blank source, so it fails the
        // expectedValid check below.
        if (!providedExpected && IsLineItemPackage(package))
        {
            // Continuing the example, calculated 150 against reported 150.02 gives a difference of
            // -0.02, which exceeds 0.01 and fails.
            result.BalanceSheetEquationDifference = BsRound(result.CalculatedCapitalAndSurplus - result.ReportedCapitalAndSurplus);
            result.ControlPassed = Math.Abs(result.BalanceSheetEquationDifference) <= tolerance;
            if (!result.ControlPassed) { AddGlobalIssue(package, "Statutory balance sheet", "Admitted assets less total liabilities does not equal capital and surplus."); valid = false; }
        }
        else if (!expectedValid)
        {
            AddGlobalIssue(package, "Statutory balance-sheet control", "Expected admitted assets, liabilities, surplus, AVR, IMR, TAC-eligible AVR, admitted DTA, DTL, non-negative tolerance and source are required. Use a sourced zero when not applicable.");
            valid = false;
        }
        else
        {
            // Each difference is computed minus expected. The capital-and-surplus difference uses
            // the reported figure, while the equation difference covers calculated versus
            // reported.
            result.AdmittedAssetsDifference = BsRound(result.AdmittedAssets - control.ExpectedAdmittedAssets!.Value);
            result.TotalLiabilitiesDifference = BsRound(result.TotalLiabilities - control.ExpectedTotalLiabilities!.Value);
            result.CapitalAndSurplusDifference = BsRound(result.ReportedCapitalAndSurplus - control.ExpectedCapitalAndSurplus!.Value);
            result.BalanceSheetEquationDifference = BsRound(result.CalculatedCapitalAndSurplus - result.ReportedCapitalAndSurplus);
            result.AssetValuationReserveDifference = BsRound(result.AssetValuationReserve - control.ExpectedAssetValuationReserve!.Value);
            result.InterestMaintenanceReserveDifference = BsRound(result.InterestMaintenanceReserve - control.ExpectedInterestMaintenanceReserve!.Value);
            result.TacEligibleAssetValuationReserveDifference = BsRound(result.TacEligibleAssetValuationReserve - control.ExpectedTacEligibleAssetValuationReserve!.Value);
            result.AdmittedDeferredTaxAssetDifference = BsRound(result.AdmittedDeferredTaxAsset - control.ExpectedAdmittedDeferredTaxAsset!.Value);
            result.DeferredTaxLiabilityDifference = BsRound(result.DeferredTaxLiability - control.ExpectedDeferredTaxLiability!.Value);
            // The control passes only if all nine differences fall within tolerance.
            result.ControlPassed = new[] { result.AdmittedAssetsDifference, result.TotalLiabilitiesDifference, result.CapitalAndSurplusDifference, result.BalanceSheetEquationDifference, result.AssetValuationReserveDifference, result.InterestMaintenanceReserveDifference, result.TacEligibleAssetValuationReserveDifference, result.AdmittedDeferredTaxAssetDifference, result.DeferredTaxLiabilityDifference }.All(x => Math.Abs(x) <= tolerance);
            if (!result.ControlPassed) { AddGlobalIssue(package, "Statutory balance-sheet control", "The statutory balance sheet, surplus equation or key source lines do not reconcile within tolerance."); valid = false; }
        }
        // Finite inputs can still overflow when summed; two amounts near double.MaxValue add to
        // infinity. This check can therefore override an earlier pass.
        if (!new[] { result.GrossAssets, result.NonAdmittedAssets, result.AdmittedAssets, result.ReserveLiabilities, result.OtherLiabilities, result.TotalLiabilities, result.CalculatedCapitalAndSurplus, result.ReportedCapitalAndSurplus, result.AssetValuationReserve, result.InterestMaintenanceReserve, result.TacEligibleAssetValuationReserve, result.AdmittedDeferredTaxAsset, result.DeferredTaxLiability, result.NonAdmittedInsuranceAffiliateCarryingValue, result.AdmittedAssetsDifference, result.TotalLiabilitiesDifference, result.CapitalAndSurplusDifference, result.BalanceSheetEquationDifference, result.AssetValuationReserveDifference, result.InterestMaintenanceReserveDifference, result.TacEligibleAssetValuationReserveDifference, result.AdmittedDeferredTaxAssetDifference, result.DeferredTaxLiabilityDifference }.All(double.IsFinite))
        {
            result.ControlPassed = false;
            AddGlobalIssue(package, "Statutory balance-sheet finite-output control", "Finite source rows produced a non-finite statutory balance-sheet total or reconciliation difference.");
            valid = false;
        }
        result.Status = valid ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
        // Of the two success messages, the equation-only one applies just when no control was
        // supplied and the package is line-item.
        result.Message = valid ? providedExpected || !IsLineItemPackage(package)
            ? "Admitted assets, liabilities, surplus, AVR, IMR, DTA and DTL reconciled to independent controls."
            : "Derived from line items and NAIC tab amounts; admitted assets less liabilities equals capital and surplus."
            : "Statutory balance-sheet rows or controls are incomplete or unreconciled.";
        // The summary is refreshed after the status and message are final, so it reflects both the
        // success and failure outcomes.
        PopulateStatutoryBalanceSheetSummary(package);
        return valid;
    }
}
