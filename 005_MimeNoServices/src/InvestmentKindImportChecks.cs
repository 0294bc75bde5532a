/*
 * Adds information and warning diagnostics to an imported run wherever an optional input left
 * blank lets an engine fall back to a default. Check walks the qualifying assets, routing each one
 * to the fund, equity release and insurance-linked checks, and one asset can meet all three. It
 * then reports fund types that lie outside InputCatalog.FundTypes and that normalisation rewrites.
 * Last, it checks each fund allocation with positive weight. Each diagnostic names the sheet, the
 * row key, the default that will apply and the input that would replace it.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Checks on an imported run that the workbook omission cannot satisfy: the inputs stay
/// optional, so the engines fall back to a default that no rule named. Each names what
/// the fallback will become and how to make it an input, so the choice is the
/// company's.
/// </summary>
internal static class InvestmentKindImportChecks
{
    private const string Assets = "Assets";
    private const string Allocations = "Fund Allocations";

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Look-through-only lines are skipped unless they are direct loan mortgages or
        // insurance-linked alternatives, which still need their own checks. The three tests below
        // are independent, not exclusive.
        foreach (AssetInput line in run.Assets.Where(a => !a.LookThroughOnly || a.IsDirectLoanMortgage || a.IsAlternativeIls))
        {
            if (line.IsFund)
                CheckFund(diagnostics, run, line);
            if (EquityReleaseMortgageEngine.IsEquityRelease(line))
                CheckEquityRelease(diagnostics, line);
            if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(line))
                CheckInsuranceLinked(diagnostics, line);
        }

        foreach (FundInput fund in run.Funds)
        {
            // Only an unlisted type that normalisation changes is reported. A listed type, or an
            // unlisted one returned unchanged, passes silently.
            bool common = InputCatalog.FundTypes.Contains(fund.FundType, StringComparer.OrdinalIgnoreCase);
            string normalized = InvestmentKinds.NormalizeFundType(fund.FundType);
            if (!common && normalized != fund.FundType)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Funds", fund.FundId,
                    $"FundType '{fund.FundType}' is read as {normalized}.",
                    "Choose the fund type from the list.");
        }

        foreach (FundAllocationInput allocation in run.FundAllocations)
            CheckAllocation(diagnostics, run, allocation);
    }

    // A money market fund or a declared property fund needs no look-through, so it is not reported.
    private static void CheckFund(WorkbookImportDiagnostics diagnostics, RunModel run, AssetInput asset)
    {
        // Funds are matched by id ignoring case; an asset whose fund is missing, or a fund that
        // already has look-through, raises nothing.
        FundInput? fund = run.Funds.FirstOrDefault(f => f.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
        if (fund is null || FundLookThroughValuation.HasLookThrough(run, fund)) return;
        if (CashAndDeposits.IsMoneyMarketFund(run, asset) || FundLookThroughValuation.IsDeclaredPropertyFund(run, asset)) return;

        // Only a mode of exactly "Full Holdings" (case-sensitive) points to Fund Holdings; any
        // other mode points to Fund Allocations.
        string sheet = fund.LookThroughMode == "Full Holdings" ? "Fund Holdings" : "Fund Allocations";
        diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
            $"Fund {fund.FundId} has no rows on {sheet}: it is not looked through. Solvency II charges it as type 2 equity (49% and the symmetric adjustment), the ICS as Other equity, and each regime with its row for a fund without look-through.",
            "Enter the fund's holdings or allocation on " + sheet + " to look through it.");
    }

    private static void CheckEquityRelease(WorkbookImportDiagnostics diagnostics, AssetInput asset)
    {
        // Zero or negative collateral is a warning, since the loan is then valued at nothing; a
        // missing age is only information because a default age applies.
        if (asset.LoanCollateralValue <= 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                "The equity release mortgage has no LoanCollateralValue: without the value of the home, the no-negative-equity guarantee takes the whole balance and the loan is worth nothing.",
                "Enter the value of the home today in LoanCollateralValue.");

        if (asset.EquityReleaseBorrowerAge is null)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                "No EquityReleaseBorrowerAge: the loan ends on the exits of a borrower aged 75.",
                "Enter the age of the youngest borrower.");

        // Any treatment that IsQualifyingTreatment accepts triggers this warning for an equity
        // release line.
        if (AlvirioQualifyingMortgages.IsQualifyingTreatment(asset.SpreadTreatment))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                "An equity release mortgage is repaid from the sale of the home, not from the borrower's income, so it does not meet Art 191(7): Solvency II charges it in the spread risk, not as a type 2 exposure.",
                "Choose a spread treatment for a loan (Regular rated bond/loan; an unrated loan takes the unrated table).");
    }

    private static void CheckInsuranceLinked(WorkbookImportDiagnostics diagnostics, AssetInput asset)
    {
        // Other / manual gives information, and None gives a warning unless the trigger type is
        // Longevity. A null trigger counts as empty, so it still warns; any other module raises
        // nothing.
        string module = AlternativeInvestmentEngine.CatastropheModuleOf(asset);
        if (module.Equals("Other / manual", StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                "The catastrophe module is Other / manual: the note's catastrophe loss is not added to an underwriting catastrophe module.",
                "Choose the non-life, health or life catastrophe module for the risk the note transfers.");
        else if (module.Equals("None", StringComparison.OrdinalIgnoreCase)
              && !(asset.AlternativeTriggerType ?? string.Empty).Equals("Longevity", StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                "The insurance-linked note names no catastrophe module, peril or mortality trigger: Solvency II charges its credit spread only, not the catastrophe risk it transfers (EIOPA look-through guideline 6).",
                "Enter AlternativeCatastropheModule, or the AlternativePeril and AlternativeTriggerType.");
    }

    private static void CheckAllocation(WorkbookImportDiagnostics diagnostics, RunModel run, FundAllocationInput allocation)
    {
        // A zero weight charges nothing, so whatever is guessed about its class has no effect.
        if (allocation.Weight <= 0) return;
        // fundType is null when no fund matches, and is still passed to OfAllocation.
        string? fundType = run.Funds.FirstOrDefault(f => f.FundId.Equals(allocation.FundId, StringComparison.OrdinalIgnoreCase))?.FundType;
        string kind = InvestmentKinds.OfAllocation(allocation.AssetClass, fundType);
        // The row key joins fund and allocation ids, e.g. "F1/A3", because an allocation id alone
        // does not identify the line.
        string row = allocation.FundId + "/" + allocation.AllocationId;

        // A blank treatment and "No spread treatment" both count as unset. The message then names
        // the default: the securitisation wording for Securitisation, otherwise bond or loan.
        bool unset = string.IsNullOrWhiteSpace(allocation.SpreadTreatment)
            || allocation.SpreadTreatment.Equals("No spread treatment", StringComparison.OrdinalIgnoreCase);
        if (unset && (InvestmentKinds.IsLoan(kind) || InvestmentKinds.IsInsuranceLinked(kind)
                      || kind == "Infrastructure debt" || kind == "Securitisation"))
            diagnostics.Add(WorkbookIssueSeverity.Information, "Fund Allocations", row,
                $"The line '{allocation.AssetClass}' is read as {kind.ToLowerInvariant()} without a spread treatment: Solvency II charges it with the treatment of its kind ({(kind == "Securitisation" ? "a securitisation position not senior and not STS" : "a rated or unrated bond or loan")}).",
                "Enter the line's SpreadTreatment.");

        // The two warnings are exclusive. A kind other than exactly "Residential mortgage" is
        // reported first, and a missing LoanToValue is checked only when the kind matches.
        if (AlvirioQualifyingMortgages.IsQualifyingTreatment(allocation.SpreadTreatment))
        {
            if (kind != "Residential mortgage")
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Fund Allocations", row,
                    $"The line '{allocation.AssetClass}' is not read as residential mortgages, but its treatment is Qualifying residential mortgage.",
                    "Name the line Residential mortgages, or choose another treatment.");
            else if (allocation.LoanToValue is null)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Fund Allocations", row,
                    "Qualifying residential mortgages without a LoanToValue: no property is recognised, so the loss given default of the type 2 exposure is the whole line.",
                    "Enter the line's average loan to value (0.65 for 65%).");
        }
    }
}
