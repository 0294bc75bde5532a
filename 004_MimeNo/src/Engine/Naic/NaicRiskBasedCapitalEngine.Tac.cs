/*
 * Builds the total adjusted capital (TAC) bridge for the life/fraternal formula and for the
 * property-casualty formula, each from its own set of capital lines. Each builder first requires
 * exactly one complete line with an amount for every capital line type; otherwise it hands off to
 * IncompleteTacBridge. It then appends bridge lines in a fixed order. A local helper passes a
 * shared sequence counter and running total by ref into AddCapitalBridgeLine, and a derived
 * capital-note credit line is added along the way. Finally it fills the bridge totals and the
 * differences against the statutory balance sheet, then returns FinalizeTacBridge's result.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Returns the result of IncompleteTacBridge or FinalizeTacBridge; the package's TacBridge and
    /// TacBridgeLines are filled as a side effect.
    /// </summary>
    private static bool BuildLifeTacBridge(
        NaicRbcCalculationPackage package,
        CapitalConstants constants)
    {
        // Only complete lines with a non-null Amount are kept, so a line with status other than
        // Complete counts as missing, not as zero.
        var grouped = package.CapitalLines
            .Where(x => x.Status == NaicCalculationStatus.Complete && x.Amount is not null)
            .GroupBy(x => x.LineType)
            .ToList();
        // Fails on duplicates (a group with two lines) or gaps (fewer groups than enum values).
        // For example, if one enum value has no complete line, grouped.Count is one short and the
        // bridge is reported incomplete.
        if (grouped.Any(x => x.Count() != 1) ||
            grouped.Count != Enum.GetValues<NaicCapitalLineType>().Length)
        {
            return IncompleteTacBridge(
                package,
                "The LR033 capital lines are incomplete or duplicated.");
        }

        // Single cannot throw here because the check above guarantees one line per group.
        var amounts = grouped.ToDictionary(x => x.Key, x => x.Single());
        // Shared with both bridge-line helpers by ref, so values they update carry from one call
        // to the next; the order of the calls below is the order of the bridge.
        var sequence = 0;
        var running = 0d;
        AddBridgeLine(NaicCapitalLineType.CapitalAndSurplus, "Capital and surplus", 1, 1);
        AddBridgeLine(NaicCapitalLineType.AssetValuationReserve, "Asset valuation reserve", 1, 1);
        AddBridgeLine(NaicCapitalLineType.DividendsApportioned, "Dividends apportioned", constants.DividendCredit, constants.DividendCredit);
        AddBridgeLine(NaicCapitalLineType.DividendsNotYetApportioned, "Dividends not yet apportioned", constants.DividendCredit, constants.DividendCredit);
        AddBridgeLine(NaicCapitalLineType.HedgingFairValueAdjustment, "Hedging fair-value adjustment", -1, -1);
        AddBridgeLine(NaicCapitalLineType.SubsidiaryAssetValuationReserve, "Subsidiary AVR", 1, 1);
        AddBridgeLine(NaicCapitalLineType.SubsidiaryDividendLiability, "Subsidiary dividend liability", constants.DividendCredit, constants.DividendCredit);
        AddBridgeLine(NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue, "Non-admitted insurance affiliates", 1, 1);
        AddBridgeLine(NaicCapitalLineType.NonTabularDiscountAndAlienInsuranceSubsidiary, "Non-tabular discount / alien insurance subsidiary", -1, -1);
        // Surplus notes and capital notes carry factor 0 in both columns; the capital-note effect
        // enters only through the derived credit line below.
        AddBridgeLine(NaicCapitalLineType.SurplusNotes, "Surplus notes used in capital-note limitation", 0, 0);
        AddBridgeLine(NaicCapitalLineType.CapitalNotesBeforeLimitation, "Capital notes before limitation", 0, 0);
        // Synthetic line with no LR033 source row, carrying the limited credit already computed on
        // package.Capital with factor 1.
        AddDerivedBridgeLine(package, ref sequence, ref running, "CAPITAL-NOTE-CREDIT",
            "Limited credit for capital notes", package.Capital.CapitalNoteCredit,
            1, 1, "LR033 line 11.4");
        AddBridgeLine(NaicCapitalLineType.ReinsuranceRbcShortfall, "XXX / AXXX reinsurance RBC shortfall", -1, -1);
        // Deferred tax lines have primary factor 0 and sensitivity factor -1 for assets, 1 for
        // liabilities.
        AddBridgeLine(NaicCapitalLineType.DeferredTaxAssetCompany, "Company admitted deferred tax asset", 0, -1);
        AddBridgeLine(NaicCapitalLineType.DeferredTaxLiabilityCompany, "Company deferred tax liability", 0, 1);
        AddBridgeLine(NaicCapitalLineType.DeferredTaxAssetSubsidiary, "Subsidiary deferred tax asset", 0, -1);
        AddBridgeLine(NaicCapitalLineType.DeferredTaxLiabilitySubsidiary, "Subsidiary deferred tax liability", 0, 1);

        var s = package.StatutoryBalanceSheet;
        var bridge = package.TacBridge;
        bridge.FormulaType = NaicRbcFormulaType.LifeFraternal;
        bridge.StatutoryCapitalAndSurplus = s.ReportedCapitalAndSurplus;
        // Skip(1) leaves out the first bridge line, capital and surplus when the line list starts
        // empty, so the opening balance is not counted as an addition.
        bridge.TotalAdditions = BsRound(package.TacBridgeLines
            .Skip(1).Where(x => x.PrimaryTacContribution > 0d)
            .Sum(x => x.PrimaryTacContribution));
        // Deductions are negated into a positive figure and, unlike additions, do not skip the
        // first line. Example: contributions 100, 5, -3 give additions 5, deductions 3 and
        // calculated TAC 102.
        bridge.TotalDeductions = BsRound(-package.TacBridgeLines
            .Where(x => x.PrimaryTacContribution < 0d)
            .Sum(x => x.PrimaryTacContribution));
        bridge.CapitalNoteCredit = package.Capital.CapitalNoteCredit;
        bridge.ReinsuranceRbcShortfall = package.Capital.ReinsuranceRbcShortfall;
        // Sum of every primary contribution, to be compared with the TAC from the capital formula
        // on the next lines.
        bridge.CalculatedTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.PrimaryTacContribution));
        bridge.FormulaTotalAdjustedCapital = package.Capital.TotalAdjustedCapital;
        bridge.TotalAdjustedCapitalDifference = BsRound(
            bridge.CalculatedTotalAdjustedCapital - bridge.FormulaTotalAdjustedCapital);
        // Uses the sensitivity column, where deferred tax lines carry non-zero factors.
        bridge.SensitivityTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.SensitivityContribution));
        bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets =
            package.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        bridge.Tolerance = s.Tolerance;
        // Each source difference is the reported line amount minus the matching balance-sheet
        // figure; the Amount! dereferences hold because null amounts were filtered out above.
        bridge.CapitalAndSurplusSourceDifference = BsRound(
            amounts[NaicCapitalLineType.CapitalAndSurplus].Amount!.Value -
            s.ReportedCapitalAndSurplus);
        bridge.AssetValuationReserveSourceDifference = BsRound(
            amounts[NaicCapitalLineType.AssetValuationReserve].Amount!.Value -
            s.TacEligibleAssetValuationReserve);
        bridge.AdmittedDeferredTaxAssetSourceDifference = BsRound(
            amounts[NaicCapitalLineType.DeferredTaxAssetCompany].Amount!.Value -
            s.AdmittedDeferredTaxAsset);
        bridge.DeferredTaxLiabilitySourceDifference = BsRound(
            amounts[NaicCapitalLineType.DeferredTaxLiabilityCompany].Amount!.Value -
            s.DeferredTaxLiability);
        bridge.NonAdmittedAffiliateSourceDifference = BsRound(
            amounts[NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue]
                .Amount!.Value -
            s.NonAdmittedInsuranceAffiliateCarryingValue);
        // Passes whether the life capital calculation is itself complete, so the bridge outcome
        // also depends on that status.
        return FinalizeTacBridge(package,
            package.Capital.Status == NaicCalculationStatus.Complete);

        // Local function capturing amounts, package, sequence and running, so each call only names
        // the line type, label and two factors.
        void AddBridgeLine(NaicCapitalLineType lineType, string label, double primaryFactor, double sensitivityFactor)
        {
            var line = amounts[lineType];
            AddCapitalBridgeLine(package, ref sequence, ref running, line.LineId, label, line.StatementReference,
                line.Amount!.Value, primaryFactor, sensitivityFactor, line.Source);
        }
    }

    /// <summary>
    /// Same flow as the life bridge but over the PR029 lines, with no reinsurance shortfall line
    /// and no AVR comparison.
    /// </summary>
    private static bool BuildPcTacBridge(
        NaicRbcCalculationPackage package,
        PcConstants constants)
    {
        var grouped = package.PropertyCasualtyCapitalLines
            .Where(x => x.Status == NaicCalculationStatus.Complete && x.Amount is not null)
            .GroupBy(x => x.LineType)
            .ToList();
        // Same completeness rule as the life bridge: one complete line with an amount for each
        // NaicPcCapitalLineType value.
        if (grouped.Any(x => x.Count() != 1) ||
            grouped.Count != Enum.GetValues<NaicPcCapitalLineType>().Length)
        {
            return IncompleteTacBridge(
                package,
                "The PR029 capital lines are incomplete or duplicated.");
        }

        var amounts = grouped.ToDictionary(x => x.Key, x => x.Single());
        var sequence = 0;
        var running = 0d;
        AddBridgeLine(NaicPcCapitalLineType.CapitalAndSurplus, "Capital and surplus", 1, 1);
        // Non-tabular and medical tabular discounts, for the company and its subsidiaries, all
        // carry factor -1 in both columns.
        AddBridgeLine(NaicPcCapitalLineType.NonTabularDiscountLosses, "Non-tabular discount — losses", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.NonTabularDiscountExpenses, "Non-tabular discount — expenses", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.MedicalLossTabularDiscount, "Medical loss tabular discount", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.MedicalExpenseTabularDiscount, "Medical expense tabular discount", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountLosses, "Subsidiary non-tabular discount — losses", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryNonTabularDiscountExpenses, "Subsidiary non-tabular discount — expenses", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryMedicalLossTabularDiscount, "Subsidiary medical loss tabular discount", -1, -1);
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryMedicalExpenseTabularDiscount, "Subsidiary medical expense tabular discount", -1, -1);
        // Life subsidiary AVR is added; its dividend liability uses the property-casualty
        // DividendCredit constant.
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryAssetValuationReserve, "Life subsidiary AVR", 1, 1);
        AddBridgeLine(NaicPcCapitalLineType.SubsidiaryDividendLiability, "Life subsidiary dividend liability", constants.DividendCredit, constants.DividendCredit);
        AddBridgeLine(NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue, "Non-admitted insurance affiliates", 1, 1);
        AddBridgeLine(NaicPcCapitalLineType.SurplusNotes, "Surplus notes used in capital-note limitation", 0, 0);
        AddBridgeLine(NaicPcCapitalLineType.CapitalNotesBeforeLimitation, "Capital notes before limitation", 0, 0);
        // The capital-note credit comes from PropertyCasualtyCapital rather than package.Capital.
        AddDerivedBridgeLine(package, ref sequence, ref running, "CAPITAL-NOTE-CREDIT",
            "Limited credit for capital notes", package.PropertyCasualtyCapital.CapitalNoteCredit,
            1, 1, "PR029 line 14.4");
        AddBridgeLine(NaicPcCapitalLineType.DeferredTaxAssetCompany, "Company admitted deferred tax asset", 0, -1);
        AddBridgeLine(NaicPcCapitalLineType.DeferredTaxLiabilityCompany, "Company deferred tax liability", 0, 1);
        AddBridgeLine(NaicPcCapitalLineType.DeferredTaxAssetSubsidiary, "Subsidiary deferred tax asset", 0, -1);
        AddBridgeLine(NaicPcCapitalLineType.DeferredTaxLiabilitySubsidiary, "Subsidiary deferred tax liability", 0, 1);

        var s = package.StatutoryBalanceSheet;
        // Short alias for the property-casualty capital results used for the totals and final
        // status.
        var p = package.PropertyCasualtyCapital;
        var bridge = package.TacBridge;
        bridge.FormulaType = NaicRbcFormulaType.PropertyCasualty;
        bridge.StatutoryCapitalAndSurplus = s.ReportedCapitalAndSurplus;
        // Additions and deductions follow the same sign split and first-line skip as the life
        // bridge.
        bridge.TotalAdditions = BsRound(package.TacBridgeLines
            .Skip(1).Where(x => x.PrimaryTacContribution > 0d)
            .Sum(x => x.PrimaryTacContribution));
        bridge.TotalDeductions = BsRound(-package.TacBridgeLines
            .Where(x => x.PrimaryTacContribution < 0d)
            .Sum(x => x.PrimaryTacContribution));
        bridge.CapitalNoteCredit = p.CapitalNoteCredit;
        bridge.CalculatedTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.PrimaryTacContribution));
        bridge.FormulaTotalAdjustedCapital = p.TotalAdjustedCapital;
        bridge.TotalAdjustedCapitalDifference = BsRound(
            bridge.CalculatedTotalAdjustedCapital - bridge.FormulaTotalAdjustedCapital);
        bridge.SensitivityTotalAdjustedCapital = BsRound(
            package.TacBridgeLines.Sum(x => x.SensitivityContribution));
        bridge.TotalAdjustedCapitalExcludingDeferredTaxAssets =
            p.TotalAdjustedCapitalExcludingDeferredTaxAssets;
        bridge.Tolerance = s.Tolerance;
        bridge.CapitalAndSurplusSourceDifference = BsRound(
            amounts[NaicPcCapitalLineType.CapitalAndSurplus].Amount!.Value -
            s.ReportedCapitalAndSurplus);
        // Fixed at zero because this formula has no company AVR line to compare with the balance
        // sheet.
        bridge.AssetValuationReserveSourceDifference = 0d;
        bridge.AdmittedDeferredTaxAssetSourceDifference = BsRound(
            amounts[NaicPcCapitalLineType.DeferredTaxAssetCompany].Amount!.Value -
            s.AdmittedDeferredTaxAsset);
        bridge.DeferredTaxLiabilitySourceDifference = BsRound(
            amounts[NaicPcCapitalLineType.DeferredTaxLiabilityCompany].Amount!.Value -
            s.DeferredTaxLiability);
        bridge.NonAdmittedAffiliateSourceDifference = BsRound(
            amounts[NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue]
                .Amount!.Value -
            s.NonAdmittedInsuranceAffiliateCarryingValue);
        // The final status depends on the property-casualty capital calculation, not on
        // package.Capital.
        return FinalizeTacBridge(package,
            p.Status == NaicCalculationStatus.Complete);

        // Mirrors the life helper but is keyed by NaicPcCapitalLineType.
        void AddBridgeLine(NaicPcCapitalLineType lineType, string label, double primaryFactor, double sensitivityFactor)
        {
            var line = amounts[lineType];
            AddCapitalBridgeLine(package, ref sequence, ref running, line.LineId, label, line.StatementReference,
                line.Amount!.Value, primaryFactor, sensitivityFactor, line.Source);
        }
    }
}
