/*
 * Turns a run's per-component RBC results and sourced capital lines into authorized control level
 * RBC, total adjusted capital, the regulatory action level and the trend test, and records each
 * input problem as an issue on the package. CalculateCapitalAndActions checks the inputs and
 * writes the capital figures into package.Capital. It then calls CalculateActionLevel, which reads
 * those figures and fills package.ActionLevel, using ClassifyActionLevel for both the base and
 * tax-sensitivity views. One valid flag is passed by reference through both methods, and the
 * package summary is filled only if it stays true to the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns whether every check passed. It starts from upstreamComplete, so a failed upstream
    /// check already makes the result false even when every check here passes. The amounts are
    /// still computed from what is usable, so callers get indicative figures either way.
    /// </summary>
    private static bool CalculateCapitalAndActions(RunModel run, NaicRbcCalculationPackage package, CapitalConstants constants, bool upstreamComplete)
    {
        // Missing whole-formula or control inputs become empty objects, so the checks below report
        // them as issues instead of throwing.
        var whole = run.NaicWholeFormula ?? new(); var control = run.NaicCapitalControl ?? new();
        var capital = package.Capital; var valid = upstreamComplete;
        if(!ValidNonNegative(whole.SubsidiaryC4aOffset)||!ValidNonNegative(whole.PrimarySecurityShortfall)||string.IsNullOrWhiteSpace(whole.Source)) { AddGlobalIssue(package, "LR031 company records", "SubsidiaryC4aOffset, PrimarySecurityShortfall and source provenance are required."); valid=false; }
        var lines = (run.NaicCapitalLines ?? new()).ToList();
        // LineIds are compared trimmed and case-insensitively, so " L1" and "l1" count as the same
        // duplicate.
        var duplicateLines = lines.Where(x=>!string.IsNullOrWhiteSpace(x.LineId)).GroupBy(x=>x.LineId.Trim(),StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1).Select(x=>x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var duplicateTypes = lines.GroupBy(x=>x.LineType).Where(x=>x.Count()>1).Select(x=>x.Key).ToHashSet();
        foreach (var input in lines)
        {
            // A result row is added for every input line, rejected or not, so the output keeps the
            // input order and shows why each line was refused.
            var r = new NaicCapitalLineResult { LineId=input.LineId, LineType=input.LineType, StatementReference=input.StatementReference, Amount=input.Amount, Source=input.Source };
            package.CapitalLines.Add(r);
            if (string.IsNullOrWhiteSpace(input.LineId) || duplicateLines.Contains(input.LineId.Trim()) || duplicateTypes.Contains(input.LineType) || !ValidCapitalLineAmount(input.LineType, input.Amount) || string.IsNullOrWhiteSpace(input.StatementReference) || string.IsNullOrWhiteSpace(input.Source))
            {
                // The note gives only the first failing reason, in this order: blank LineId,
                // duplicate LineId, duplicate LineType, then amount, reference or source.
                r.Status=NaicCalculationStatus.Partial; r.CoverageNote=string.IsNullOrWhiteSpace(input.LineId)?"LineId is required.":duplicateLines.Contains(input.LineId.Trim())?"LineId is duplicated.":duplicateTypes.Contains(input.LineType)?$"LineType {input.LineType} is duplicated.":"Amount is invalid for this capital line; statement reference and source are required."; AddIssue(package, input.LineId, "LR033 capital line", r.CoverageNote); valid=false;
            }
            else { r.Status=NaicCalculationStatus.Complete; r.CoverageNote="Sourced LR033 capital line accepted."; }
        }
        // Each capital line type must appear exactly once across all input lines. This includes
        // lines rejected above, so a duplicate type is reported both per line and here.
        foreach(var type in Enum.GetValues<NaicCapitalLineType>()) { int count=lines.Count(x=>x.LineType==type); if(count!=1) { AddGlobalIssue(package, "LR033 capital line", count==0?$"Missing required {type} line (use a sourced zero when not applicable).": $"Required {type} line is duplicated; exactly one sourced line is allowed."); valid=false; } }
        // An empty line list is marked invalid here whatever the enum loop finds.
        if(lines.Count==0) { valid=false; }
        var components = package.Components.ToDictionary(x=>x.RiskComponent,x=>x);
        // Components are keyed by RiskComponent, and a missing component fails the run. It still
        // defaults to zero for C4a via GetValueOrDefault below.
        if(components.Count!=Enum.GetValues<NaicRiskComponent>().Length) { AddGlobalIssue(package, "LR031 covariance", "All nine RBC components are required."); valid=false; }
        var post = components.ToDictionary(x=>x.Key,x=>x.Value.PostTaxAmount);
        var pre = components.ToDictionary(x=>x.Key,x=>x.Value.PreTaxAmount);
        // Only lines accepted as Complete with a finite amount count. A duplicated type therefore
        // adds zero, because all its copies were marked Partial.
        double Amount(NaicCapitalLineType type) => package.CapitalLines.Where(x=>x.LineType==type && x.Status==NaicCalculationStatus.Complete && ValidFinite(x.Amount)).Sum(x=>x.Amount!.Value);
        var rbcAfter = Covariance(post);
        var operational = R(rbcAfter * constants.OperationalRisk);
        // Invalid offsets and shortfalls fall back to zero so the arithmetic can continue while
        // valid is already false.
        var subsidiaryOffset = !ValidNonNegative(whole.SubsidiaryC4aOffset)?0:whole.SubsidiaryC4aOffset!.Value;
        // Net operational risk is floored at zero. For example, with rbcAfter 1000 and an
        // operational factor of 0.03, operational is 30. With post-tax C4a of 20 and an offset of
        // 5, net is 30 − 25 = 5. If C4a were 40, net would be 0, not −15.
        var net = R(Math.Max(0,operational-(post.GetValueOrDefault(NaicRiskComponent.C4a)+subsidiaryOffset)));
        var shortfall = !ValidNonNegative(whole.PrimarySecurityShortfall)?0:whole.PrimarySecurityShortfall!.Value;
        var shortfallAdj = R(shortfall*constants.PrimarySecurityMultiplier);
        var total = R(rbcAfter+net+shortfallAdj);
        var acl = R(total*constants.AuthorizedControlLevel);
        // The tax-sensitivity ACL runs the pre-tax component amounts through the same Covariance
        // and ACL factor as the after-tax total. It does not include the operational-risk or
        // shortfall add-ons.
        var aclTax = R(Covariance(pre)*constants.AuthorizedControlLevel);
        capital.RbcAfterCovarianceBeforeOperationalRisk=rbcAfter; capital.GrossOperationalRisk=operational; capital.SubsidiaryC4aOffset=subsidiaryOffset; capital.NetOperationalRisk=net; capital.PrimarySecurityShortfall=shortfall; capital.PrimarySecurityShortfallAdjustment=shortfallAdj; capital.TotalRbcAfterCovariance=total; capital.AuthorizedControlLevelRbc=acl; capital.TaxSensitivityAuthorizedControlLevelRbc=aclTax;
        // Dividend items count only at the DividendCredit share. Hedging fair value and the
        // non-tabular or alien subsidiary amount are subtracted, and the other sourced lines are
        // added.
        var cs = Amount(NaicCapitalLineType.CapitalAndSurplus)+Amount(NaicCapitalLineType.AssetValuationReserve)+constants.DividendCredit*Amount(NaicCapitalLineType.DividendsApportioned)+constants.DividendCredit*Amount(NaicCapitalLineType.DividendsNotYetApportioned)-Amount(NaicCapitalLineType.HedgingFairValueAdjustment)+Amount(NaicCapitalLineType.SubsidiaryAssetValuationReserve)+constants.DividendCredit*Amount(NaicCapitalLineType.SubsidiaryDividendLiability)+Amount(NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue)-Amount(NaicCapitalLineType.NonTabularDiscountAndAlienInsuranceSubsidiary);
        var notes = Amount(NaicCapitalLineType.SurplusNotes); var capitalNotes = Amount(NaicCapitalLineType.CapitalNotesBeforeLimitation);
        // Capital notes are credited only up to a limit based on capital net of surplus notes. For
        // example, with cs 1000, notes 100 and a limit factor of 0.5, the limit is 0.5 × 900 − 100
        // = 350. Capital notes of 400 then earn a credit of 350. The limit is floored at zero.
        var limit = Math.Max(0,constants.CapitalNoteLimit*(cs-notes)-notes); var noteCredit=Math.Min(limit,capitalNotes);
        var tax = Amount(NaicCapitalLineType.ReinsuranceRbcShortfall);
        // Surplus notes feed only the limitation, not this total. TAC is capital and surplus plus
        // the note credit, less the reinsurance RBC shortfall held in tax.
        var tac = R(cs+noteCredit-tax);
        var dtaCompany=Amount(NaicCapitalLineType.DeferredTaxAssetCompany); var dtlCompany=Amount(NaicCapitalLineType.DeferredTaxLiabilityCompany); var dtaSub=Amount(NaicCapitalLineType.DeferredTaxAssetSubsidiary); var dtlSub=Amount(NaicCapitalLineType.DeferredTaxLiabilitySubsidiary);
        // Tax-sensitivity TAC removes company and subsidiary deferred tax assets and adds back the
        // matching liabilities. The ex-DTA ratio is null when acl is not positive, which avoids
        // dividing by zero.
        capital.CapitalAndSurplusBeforeNotes=R(cs); capital.SurplusNotes=R(notes); capital.CapitalNoteLimitation=R(limit); capital.CapitalNotesBeforeLimitation=R(capitalNotes); capital.CapitalNoteCredit=R(noteCredit); capital.ReinsuranceRbcShortfall=R(tax); capital.TotalAdjustedCapital=tac; capital.TaxSensitivityTotalAdjustedCapital=R(tac-dtaCompany+dtlCompany-dtaSub+dtlSub); capital.TotalAdjustedCapitalExcludingDeferredTaxAssets=R(tac-dtaCompany); capital.TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio=acl>0?capital.TotalAdjustedCapitalExcludingDeferredTaxAssets/acl:null;
        // The expected values are copied onto the result whichever control branch runs below, so
        // they show up even when reconciliation is skipped or fails.
        capital.ExpectedAuthorizedControlLevelRbc=control.ExpectedAuthorizedControlLevelRbc; capital.ExpectedTotalAdjustedCapital=control.ExpectedTotalAdjustedCapital; capital.Tolerance=control.Tolerance;
        // A line-item package with no control input passes automatically. Otherwise, every control
        // field and a source are required, and both the ACL and the TAC difference must be within
        // tolerance. For example, with tolerance 1, an ACL difference of 0.8 and a TAC difference
        // of −1.2 fail.
        if(IsLineItemPackage(package) && !HasCapitalControlInput(control)) { capital.ControlPassed=true; capital.Message="Calculated from line items; no filed-RBC reconciliation targets were supplied (optional)."; }
        else if(!ValidNonNegative(control.ExpectedAuthorizedControlLevelRbc)||!ValidFinite(control.ExpectedTotalAdjustedCapital)||!ValidNonNegative(control.Tolerance)||string.IsNullOrWhiteSpace(control.Source)) { capital.Message="Capital control requires expected ACL RBC, expected TAC, non-negative tolerance and source."; AddGlobalIssue(package, "LR031/LR033 capital control", capital.Message); valid=false; }
        else { capital.AuthorizedControlLevelDifference=R(acl-control.ExpectedAuthorizedControlLevelRbc!.Value); capital.TotalAdjustedCapitalDifference=R(tac-control.ExpectedTotalAdjustedCapital!.Value); capital.ControlPassed=Math.Abs(capital.AuthorizedControlLevelDifference)<=control.Tolerance && Math.Abs(capital.TotalAdjustedCapitalDifference)<=control.Tolerance; capital.Message=capital.ControlPassed?"Passed independent ACL RBC and TAC controls.":"ACL RBC and/or TAC does not reconcile within tolerance."; if(!capital.ControlPassed) { AddGlobalIssue(package, "LR031/LR033 capital control", capital.Message); valid=false; } }
        // This must follow the capital assignments above, because CalculateActionLevel reads the
        // tax-sensitivity ACL and TAC from package.Capital. Its failures flow back through the
        // shared valid flag.
        CalculateActionLevel(package,whole,constants,acl,tac,ref valid);
        var action = package.ActionLevel;
        // Every stored capital and action output is checked for NaN or infinity. The nullable
        // ratios and trend values are checked only when they hold a value, so a null ratio from a
        // zero ACL does not fail here.
        if(new[]{capital.RbcAfterCovarianceBeforeOperationalRisk,capital.GrossOperationalRisk,capital.SubsidiaryC4aOffset,capital.NetOperationalRisk,capital.PrimarySecurityShortfall,capital.PrimarySecurityShortfallAdjustment,capital.TotalRbcAfterCovariance,capital.AuthorizedControlLevelRbc,capital.TaxSensitivityAuthorizedControlLevelRbc,capital.CapitalAndSurplusBeforeNotes,capital.SurplusNotes,capital.CapitalNoteLimitation,capital.CapitalNotesBeforeLimitation,capital.CapitalNoteCredit,capital.ReinsuranceRbcShortfall,capital.TotalAdjustedCapital,capital.TaxSensitivityTotalAdjustedCapital,capital.TotalAdjustedCapitalExcludingDeferredTaxAssets,action.MandatoryControlLevelRbc,action.AuthorizedControlLevelRbc,action.RegulatoryActionLevelRbc,action.CompanyActionLevelRbc,action.TotalAdjustedCapital,action.TaxSensitivityMandatoryControlLevelRbc,action.TaxSensitivityAuthorizedControlLevelRbc,action.TaxSensitivityRegulatoryActionLevelRbc,action.TaxSensitivityCompanyActionLevelRbc,action.TaxSensitivityTotalAdjustedCapital}.Any(x=>!double.IsFinite(x))||new[]{capital.TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio,action.TotalAdjustedCapitalRatio,action.TaxSensitivityTotalAdjustedCapitalRatio,action.FirstPriorYearMargin,action.ThirdPriorYearMargin,action.MarginalDecrease,action.TrendAdjustedTotalAdjustedCapital}.Any(x=>x.HasValue && !double.IsFinite(x.Value)))
        {
            AddGlobalIssue(package,"Life capital finite-output control","A finite annual input produced a non-finite LR031/LR033/LR035 capital, sensitivity, ratio or trend output.");
            capital.Message="A finite annual input produced a non-finite LR031/LR033/LR035 capital, sensitivity, ratio or trend output.";
            action.Message="A finite annual input produced a non-finite LR031/LR033/LR035 capital, sensitivity, ratio or trend output.";
            // The action status is set to Partial here as well, because CalculateActionLevel
            // already set its status before this check ran.
            action.Status=NaicCalculationStatus.Partial;
            valid=false;
        }
        // This runs after the finite-output check and overwrites those messages. Once upstream
        // checks are incomplete, the withheld-result wording takes precedence.
        if(!upstreamComplete)
        {
            capital.Message="The capital amounts were calculated, but the statutory result is withheld until every input and component check is complete.";
            package.ActionLevel.Message="The action level is indicative only while an input or component check is incomplete.";
        }
        capital.Status=valid?NaicCalculationStatus.Complete:NaicCalculationStatus.Partial;
        // The summary is written only on full success, so a partial run leaves the earlier summary
        // values untouched. Ratios stay null when their denominator is not positive.
        if(valid)
        {
            package.Summary.RbcAfterCovarianceBeforeOperationalRisk=rbcAfter;package.Summary.GrossOperationalRisk=operational;package.Summary.NetOperationalRisk=net;package.Summary.PrimarySecurityShortfallAdjustment=shortfallAdj;package.Summary.TotalRbcAfterCovariance=total;package.Summary.AuthorizedControlLevelRbc=acl;package.Summary.TotalAdjustedCapital=tac;package.Summary.TotalAdjustedCapitalRatio=acl>0?tac/acl:null;package.Summary.ActionLevel=package.ActionLevel.ActionLevel;package.Summary.MandatoryControlLevelRbc=package.ActionLevel.MandatoryControlLevelRbc;package.Summary.RegulatoryActionLevelRbc=package.ActionLevel.RegulatoryActionLevelRbc;package.Summary.CompanyActionLevelRbc=package.ActionLevel.CompanyActionLevelRbc;package.Summary.MandatoryControlLevelMultiple=constants.MandatoryControlLevel;package.Summary.RegulatoryActionLevelMultiple=constants.RegulatoryActionLevel;package.Summary.CompanyActionLevelMultiple=constants.CompanyActionLevel;package.Summary.TrendTestUpperMultiple=constants.TrendApplicability;
            package.Summary.CompanyActionLevelRatio=package.ActionLevel.CompanyActionLevelRbc>0?tac/package.ActionLevel.CompanyActionLevelRbc:null;package.Summary.TaxSensitivityAuthorizedControlLevelRbc=aclTax;package.Summary.TaxSensitivityTotalAdjustedCapital=capital.TaxSensitivityTotalAdjustedCapital;package.Summary.TaxSensitivityTotalAdjustedCapitalRatio=package.ActionLevel.TaxSensitivityTotalAdjustedCapitalRatio;package.Summary.TaxSensitivityActionLevel=package.ActionLevel.TaxSensitivityActionLevel;package.Summary.TotalAdjustedCapitalExcludingDeferredTaxAssets=capital.TotalAdjustedCapitalExcludingDeferredTaxAssets;package.Summary.ExDtaAuthorizedControlLevelRatio=capital.TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio;
        }
        return valid;
    }
    /// <summary>
    /// Fills package.ActionLevel from the given ACL and TAC and from the tax-sensitivity values
    /// already stored on package.Capital. It may clear valid but never sets it back to true.
    /// </summary>
    private static void CalculateActionLevel(NaicRbcCalculationPackage package, NaicWholeFormulaInput whole, CapitalConstants constants, double acl, double tac, ref bool valid)
    {
        var a=package.ActionLevel; a.AuthorizedControlLevelRbc=acl;
        // Control-level amounts are the ACL scaled by each configured multiple. The TAC ratio is
        // null when acl is 0 or negative, and the label comes from ClassifyActionLevel.
        a.MandatoryControlLevelRbc=R(acl*constants.MandatoryControlLevel); a.RegulatoryActionLevelRbc=R(acl*constants.RegulatoryActionLevel); a.CompanyActionLevelRbc=R(acl*constants.CompanyActionLevel); a.TotalAdjustedCapital=tac; a.TotalAdjustedCapitalRatio=acl>0?tac/acl:null; a.ActionLevel=ClassifyActionLevel(tac,acl,constants);
        var aclTax=package.Capital.TaxSensitivityAuthorizedControlLevelRbc; var tacTax=package.Capital.TaxSensitivityTotalAdjustedCapital;
        a.TaxSensitivityAuthorizedControlLevelRbc=aclTax; a.TaxSensitivityMandatoryControlLevelRbc=R(aclTax*constants.MandatoryControlLevel); a.TaxSensitivityRegulatoryActionLevelRbc=R(aclTax*constants.RegulatoryActionLevel); a.TaxSensitivityCompanyActionLevelRbc=R(aclTax*constants.CompanyActionLevel); a.TaxSensitivityTotalAdjustedCapital=tacTax; a.TaxSensitivityTotalAdjustedCapitalRatio=aclTax>0?tacTax/aclTax:null; a.TaxSensitivityActionLevel=ClassifyActionLevel(tacTax,aclTax,constants);
        var trendUpper = acl * constants.TrendApplicability;
        var trendTrigger = acl * constants.TrendTrigger;
        // Finite thresholds are required before the applicability test. Otherwise the trend test
        // is marked not applicable and an issue is raised.
        if(!(double.IsFinite(trendUpper) && double.IsFinite(trendTrigger))) { a.TrendTestApplicable=false; a.Message="Finite LR035 inputs produced a non-finite trend applicability or trigger threshold."; AddGlobalIssue(package, "LR035 finite-output control", a.Message); valid=false; }
        else { a.TrendTestApplicable=acl>0 && tac>=a.CompanyActionLevelRbc && tac<trendUpper;
        if(a.TrendTestApplicable)
        {
            var history = new[]{whole.FirstPriorYearAuthorizedControlLevelRbc,whole.ThirdPriorYearAuthorizedControlLevelRbc};
            // Missing prior-year history only produces information for line-item packages. For
            // other packages, the next branch makes it a blocking issue.
            if((history.Any(x=>!ValidNonNegative(x)) || !ValidFinite(whole.FirstPriorYearTotalAdjustedCapital) || !ValidFinite(whole.ThirdPriorYearTotalAdjustedCapital)) && IsLineItemPackage(package))
            {
                a.Message="Trend test applies but prior-year TAC/ACL history was not supplied on the NAIC tab; the trend test was not evaluated."; AddInformation(package,"LR035 trend test",a.Message);
            }
            else if(history.Any(x=>!ValidNonNegative(x)) || !ValidFinite(whole.FirstPriorYearTotalAdjustedCapital) || !ValidFinite(whole.ThirdPriorYearTotalAdjustedCapital))
            { a.Message="Trend test applies; all first- and third-prior-year TAC and ACL values are required."; AddGlobalIssue(package,"LR035 trend test",a.Message); valid=false; }
            else
            {
                // aclDifference is the current margin, TAC minus ACL.
                a.TrendTestAvailable=true; var aclDifference=tac-acl;
                a.FirstPriorYearMargin=R(whole.FirstPriorYearTotalAdjustedCapital!.Value-whole.FirstPriorYearAuthorizedControlLevelRbc!.Value); a.ThirdPriorYearMargin=R(whole.ThirdPriorYearTotalAdjustedCapital!.Value-whole.ThirdPriorYearAuthorizedControlLevelRbc!.Value);
                // The decrease is the larger of two figures: the one-year margin drop, and one
                // third of the drop from the third prior year. Both are floored at zero. For
                // example, with tac 1100 and acl 500, the margin is 600. A first-prior margin of
                // 750 gives 150, and a third-prior margin of 900 gives 300 / 3 = 100, so the
                // decrease is 150.
                var twoYearDecrease=Math.Max(0,a.FirstPriorYearMargin.Value-aclDifference); var threeYearAverageDecrease=Math.Max(0,(a.ThirdPriorYearMargin.Value-aclDifference)/3.0); a.MarginalDecrease=R(Math.Max(twoYearDecrease,threeYearAverageDecrease));
                // Continuing the example, trend-adjusted TAC is 1100 − 150 = 950. The test
                // triggers when this falls below acl times TrendTrigger.
                a.TrendAdjustedTotalAdjustedCapital=R(tac-a.MarginalDecrease.Value); a.TrendTestTriggered=a.TrendAdjustedTotalAdjustedCapital.GetValueOrDefault()<trendTrigger && a.TrendAdjustedTotalAdjustedCapital.HasValue;
                // A triggered trend test replaces the label from ClassifyActionLevel. The
                // tax-sensitivity label is left as it was.
                if(a.TrendTestTriggered) a.ActionLevel="Company Action Level (trend test)";
                a.Message=a.TrendTestTriggered?"LR035 trend test triggered the company action level.":"LR035 trend test did not trigger an action level.";
            }
        }
        else a.Message="LR035 trend test is not applicable at the current TAC/ACL level."; }
        // The status reflects every failure so far, including checks made by the caller before
        // this method ran, not just the action-level checks.
        a.Status=valid?NaicCalculationStatus.Complete:NaicCalculationStatus.Partial;
    }
    /// <summary>
    /// Returns the first level whose threshold TAC falls below, so the checks must stay in this
    /// order. The mandatory, regulatory and company thresholds are computed the same way as the
    /// stored action-level amounts. For example, with ACL 100, TAC 95 and a mandatory threshold
    /// below 95, the result is "Authorized Control Level". A non-positive ACL returns "Not
    /// calculated" before any comparison.
    /// </summary>
    private static string ClassifyActionLevel(double totalAdjustedCapital, double authorizedControlLevel, CapitalConstants constants)
    {
        if(authorizedControlLevel<=0) return "Not calculated";
        if(totalAdjustedCapital<R(authorizedControlLevel*constants.MandatoryControlLevel)) return "Mandatory Control Level";
        if(totalAdjustedCapital<authorizedControlLevel) return "Authorized Control Level";
        if(totalAdjustedCapital<R(authorizedControlLevel*constants.RegulatoryActionLevel)) return "Regulatory Action Level";
        if(totalAdjustedCapital<R(authorizedControlLevel*constants.CompanyActionLevel)) return "Company Action Level";
        return "No action level";
    }
}
