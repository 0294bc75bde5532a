/*
 * Raises warnings and information notes on Assets tab rows that are direct loans or mortgages, and
 * on rows linked to such a loan, reading the imported run model alone. Check first builds a lookup
 * of the loan rows by Id, then walks every asset. Each row goes through the link check, and loan
 * rows also go through the seniority, commitment, borrowing base, prepayment and other checks, in
 * that order. Every check adds its findings to the shared diagnostics collection with a severity,
 * the Assets sheet, the row Id, a message and a suggested action. An early return ends only the
 * check it sits in.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Checks of the direct loan and mortgage rows of the Assets tab, and of the rows linked to them,
/// that need no run.
/// </summary>
internal static class LoanImportChecks
{
    /// <summary>
    /// Every finding here is filed against this tab name.
    /// </summary>
    private const string Sheet = "Assets";

    /// <summary>
    /// Invariant culture keeps the numbers in the messages the same whatever the machine's locale
    /// is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Loan rows that share an Id, compared without case, collapse to the first of them, so
        // ToDictionary never meets a duplicate key, and a link to that Id resolves to that first
        // row.
        var loans = run.Assets.Where(a => a.IsDirectLoanMortgage)
            .GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (AssetInput asset in run.Assets)
        {
            // The link check runs on every row, loan or not, because the link is entered on the
            // equity row and points at a loan.
            CheckLink(diagnostics, asset, loans);
            if (asset.IsDirectLoanMortgage)
            {
                CheckRanking(diagnostics, asset);
                CheckCommitment(diagnostics, run, asset);
                CheckBorrowingBase(diagnostics, asset);
                CheckPrepayment(diagnostics, run, asset);
                CheckOther(diagnostics, asset);
            }
        }
    }

    /// <summary>
    /// N0 rounds to whole units with group separators: 1234567.8 shows as 1,234,568.
    /// </summary>
    private static string Money(double x) => x.ToString("N0", Inv);

    /// <summary>
    /// Fractions show as percentages with up to two decimals: 0.0525 shows as 5.25%, and 0.5 shows
    /// as 50%.
    /// </summary>
    private static string Percent(double x) => x.ToString("0.##%", Inv);

    private static void CheckRanking(WorkbookImportDiagnostics diagnostics, AssetInput a)
    {
        string seniority = a.LoanSeniority;
        // A non-blank seniority that Normalize turns into an empty string is not in the catalog,
        // and the message names the resolved seniority used in its place.
        if (seniority.Length > 0 && DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.Seniorities, seniority).Length == 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                $"LoanSeniority '{seniority}' is not a ranking: {a.LoanSeniorityResolved} is used.",
                "Choose " + string.Join(", ", DirectLoanMortgageCatalog.Seniorities) + ".");
        // The flag marks a recovery rate taken from the seniority default rather than entered on
        // the row.
        if (a.LoanRecoveryRateFromSeniority)
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                $"LoanRecoveryRate is blank: {Percent(a.LoanRecoveryRate)}, the default recovery of a {a.LoanSeniorityResolved.ToLowerInvariant()} loan, is used.",
                "Enter the recovery rate of the loan to replace the default.");

        // Prior ranking debt only enters the loan-to-value, so without collateral it is noted as
        // having no effect; with collateral, it contradicts a senior secured or unitranche
        // ranking.
        if (a.LoanPriorRankingDebt is double priorDebt)
        {
            if (a.LoanCollateralValue <= 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                    "LoanPriorRankingDebt " + Money(priorDebt) + " has no effect without LoanCollateralValue: it enters the loan-to-value.",
                    "Enter the value of the collateral the debt ranks against.");
            else if (a.LoanSeniorityResolved is "Senior secured" or "Unitranche")
                diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                    $"LoanPriorRankingDebt {Money(priorDebt)} is entered on a {a.LoanSeniorityResolved.ToLowerInvariant()} loan, which has no secured debt ranking ahead of it.",
                    "Set LoanSeniority to Second lien or Mezzanine / subordinated, or clear LoanPriorRankingDebt.");
        }

        // SpreadTreatment may be null, and it is compared trimmed and without case.
        if ((a.SpreadTreatment ?? string.Empty).Trim().Equals("Internally assessed bond/loan", StringComparison.OrdinalIgnoreCase))
        {
            bool subordinated = a.LoanSeniorityResolved is "Second lien" or "Mezzanine / subordinated";
            // This is a lifted comparison: a null LoanPriorRankingDebt compares false, so only an
            // entered debt above zero triggers it.
            if (subordinated || a.LoanPriorRankingDebt > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                    "Spread treatment Internally assessed bond/loan needs that no claim on the issuer ranks ahead of the loan (Art 176a(3)(d)); "
                    + (subordinated ? "a " + a.LoanSeniorityResolved.ToLowerInvariant() + " loan" : "a loan with debt ranking ahead of it")
                    + " does not meet it.",
                    "Choose Unrated uncollateralised or Unrated collateralised, or correct LoanSeniority and LoanPriorRankingDebt.");
            if (a.LoanSubtype is "Subscription line" or "NAV facility")
                diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                    "Spread treatment Internally assessed bond/loan excludes loans to funds and other financial undertakings (Art 176a(3)(c)); a " + a.LoanSubtype.ToLowerInvariant() + " lends to a fund.",
                    "Choose Unrated uncollateralised or Unrated collateralised.");
        }

        // A coverage above 20 is taken as a percentage typed as a plain number, such as 140 where
        // 1.4 times was meant.
        if (a.LoanDebtServiceCoverage is double coverage && coverage > 20)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                $"LoanDebtServiceCoverage {coverage.ToString("0.##", Inv)} reads as a coverage of {coverage.ToString("0.##", Inv)} times.",
                "Enter the ratio as a multiple: 1.4 for 140%.");
    }

    private static void CheckCommitment(WorkbookImportDiagnostics diagnostics, RunModel run, AssetInput a)
    {
        // A negative entry is held apart from LoanUndrawnCommitment so that it can be reported
        // here.
        if (a.RejectedLoanUndrawnCommitment is double rejected)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                "LoanUndrawnCommitment " + Money(rejected) + " is negative: no undrawn commitment is used.",
                "Enter the amount committed and not drawn, 0 or more; the drawn balance is Notional.");

        double undrawn = a.LoanUndrawnCommitment;
        // With no undrawn amount, the remaining commitment checks have nothing to test, so only a
        // stray fee is reported before returning.
        if (undrawn <= 0)
        {
            if (a.LoanCommitmentFeeRate != 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                    "LoanCommitmentFeeRate " + Percent(a.LoanCommitmentFeeRate) + " has no effect without LoanUndrawnCommitment.",
                    "Enter the undrawn commitment, or clear the fee.");
            return;
        }

        // A fee above 0.2 in either sign is read as a percent typed as a whole number: 0.5 shows
        // as 50% a year.
        if (Math.Abs(a.LoanCommitmentFeeRate) > 0.2)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                $"LoanCommitmentFeeRate {a.LoanCommitmentFeeRate.ToString("0.####", Inv)} reads as {Percent(a.LoanCommitmentFeeRate)} a year.",
                "Enter the fee as a decimal: 0.005 for 0.5%.");

        if (a.LoanAvailabilityEndDate is DateTime availabilityEnd)
        {
            // The dates are compared by day only, so an availability end on the valuation date
            // itself counts as passed.
            if (availabilityEnd.Date <= run.ValuationDate.Date)
                diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                    $"LoanAvailabilityEndDate {availabilityEnd:yyyy-MM-dd} is not after the valuation date: the undrawn commitment {Money(undrawn)} can no longer be drawn and is not used.",
                    "Clear LoanUndrawnCommitment, or correct the date.");
            else if (a.MaturityDate is DateTime maturity && availabilityEnd.Date > maturity.Date)
                diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                    $"LoanAvailabilityEndDate {availabilityEnd:yyyy-MM-dd} is after the maturity {maturity:yyyy-MM-dd}: the commitment ends at maturity.",
                    "Correct the date if it was entered by mistake.");
        }

        // The note on how each regime charges the commitment is added only when
        // LoanCommitments.Undrawn still finds an amount for this run and row.
        if (LoanCommitments.Undrawn(run, a) > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                $"Undrawn commitment {Money(undrawn)}: LICAT charges it at its credit conversion factor (50%, 20% within a year, 0% if cancellable) and the SST at 40% (10% if cancellable), at the loan's own factor; Solvency II counts it as a type 1 exposure only with the scalar parameter LoanCommitmentsCounterpartyRisk = 1 (Art 189(2)(e)); the other regimes do not charge it.",
                "For the ICS, the credit exposure of the row is ICS_CreditExposureAmount (blank: its value): add the credit equivalent of the commitment to it.");

        // The 1e-6 tolerance keeps rounding noise from flagging a balance that fills the base
        // exactly. For example, a notional of 800,000 with 300,000 undrawn against a base of
        // 1,000,000 totals 1,100,000 and leaves 200,000 drawable now; a notional above the base
        // shows 0.
        if (a.LoanBorrowingBase is double borrowingBase && a.Notional + undrawn > borrowingBase + 1e-6)
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                $"The drawn balance and the undrawn commitment ({Money(a.Notional + undrawn)}) exceed the borrowing base {Money(borrowingBase)}: only {Money(Math.Max(0, borrowingBase - a.Notional))} can be drawn now.",
                "The commitment is charged as entered; check the eligible collateral and the advance rate.");
    }

    private static void CheckBorrowingBase(WorkbookImportDiagnostics diagnostics, AssetInput a)
    {
        // Eligible collateral only counts together with an advance rate, so without one it is
        // noted as unused.
        if (a.LoanAdvanceRate is double advanceRate)
        {
            // A rate above 1 is read as a percent typed as a whole number: 85 shows as 8,500%.
            if (advanceRate > 1)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                    $"LoanAdvanceRate {advanceRate.ToString("0.##", Inv)} reads as an advance of {Percent(advanceRate)} of the eligible collateral.",
                    "Enter the advance rate as a decimal: 0.85 for 85%.");
            // When no eligible collateral is entered, the message shows LoanCollateralValue in its
            // place.
            if (a.LoanBorrowingBase is double borrowingBase && a.Notional > borrowingBase + 1e-6)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                    $"The drawn balance {Money(a.Notional)} exceeds the borrowing base {Money(borrowingBase)} (advance rate {Percent(advanceRate)} × eligible collateral {Money(a.LoanEligibleCollateral ?? a.LoanCollateralValue)}).",
                    "Check the eligible collateral, the advance rate and the drawn balance.");
        }
        else if (a.LoanEligibleCollateral is double eligible)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                "LoanEligibleCollateral " + Money(eligible) + " is used only with LoanAdvanceRate (the borrowing base).",
                "Enter the advance rate, or clear the cell.");
        }
    }

    private static void CheckPrepayment(WorkbookImportDiagnostics diagnostics, RunModel run, AssetInput a)
    {
        // An unreadable entry is reported; otherwise the second item of each parsed entry, the
        // rate, is tested against 20%.
        if (!LoanPrepaymentPenalties.TryParse(a.LoanPrepaymentPenalty, out var penalties))
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                "LoanPrepaymentPenalty '" + a.LoanPrepaymentPenalty + "' cannot be read: no prepayment penalty is used.",
                "Enter one rate (0.01 for 1%) or years and rates: 1:0.02; 2:0.01.");
        else if (penalties.Any(p => p.Item2 > 0.2))
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                "LoanPrepaymentPenalty '" + a.LoanPrepaymentPenalty + "' reads as a penalty above 20% of the amount prepaid.",
                "Enter the penalty as a decimal: 0.02 for 2%.");

        // As above, the dates are compared by day, so an end on the valuation date counts as
        // passed.
        if (a.LoanCallProtectionEndDate is DateTime callProtectionEnd && callProtectionEnd.Date <= run.ValuationDate.Date)
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                $"LoanCallProtectionEndDate {callProtectionEnd:yyyy-MM-dd} is not after the valuation date: it has no effect.",
                "Clear the cell if the call protection has ended.");

        // Call protection and penalties act only on voluntary prepayments, so with
        // AnnualPrepayment at 0 or below they change nothing.
        if ((a.LoanCallProtectionEndDate.HasValue || penalties.Count > 0) && a.AnnualPrepayment <= 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                "The call protection and prepayment penalty apply to voluntary prepayments, and AnnualPrepayment is 0: they have no effect.",
                "Enter the expected annual prepayment rate (CPR) in AnnualPrepayment.");
    }

    private static void CheckOther(WorkbookImportDiagnostics diagnostics, AssetInput a)
    {
        // The rejected share is reported next to the share actually used in its place.
        if (a.RejectedLoanPikToggleShare is double rejectedShare)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                $"LoanPikToggleShare {rejectedShare.ToString("0.##", Inv)} is outside 0 to 1: {Percent(a.LoanPikToggleShare)} of the coupon is paid in kind.",
                "Enter the expected share of the coupon paid in kind: 0.5 for half.");

        string recourse = a.LoanRecourse;
        // An unrecognised recourse type ends the check, so it can never also receive the
        // without-recourse note.
        if (recourse.Length > 0 && DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.RecourseTypes, recourse).Length == 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                "LoanRecourse '" + recourse + "' is not recognised: the loan is treated as an obligation of its issuer.",
                "Choose " + string.Join(" or ", DirectLoanMortgageCatalog.RecourseTypes) + ".");
            return;
        }
        if (DirectLoanMortgageCatalog.Normalize(DirectLoanMortgageCatalog.RecourseTypes, recourse) == "Without recourse")
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                "Receivables financed without recourse: the debtors bear the credit risk, so the issuer, rating and concentration of the row should be those of the debtors (a pool of many debtors is better entered as a securitisation pool).",
                "Check Issuer, IssuerGroup and the ratings of the row.");
    }

    private static void CheckLink(WorkbookImportDiagnostics diagnostics, AssetInput a, Dictionary<string, AssetInput> loans)
    {
        // Rows without a link are skipped; each later case that matches adds one finding and ends
        // the check.
        if (a.LinkedLoanId.Length == 0) return;
        // The lookup uses the case-insensitive loan dictionary built in Check.
        if (!loans.TryGetValue(a.LinkedLoanId, out var loan))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, a.Id,
                "LinkedLoanId '" + a.LinkedLoanId + "' is not a Direct loan / mortgage row of the Assets list.",
                "Enter the Id of the loan the warrants or equity kicker came with.");
            return;
        }
        // The class test is a case-insensitive substring match, so any class name containing
        // equity or alternative passes.
        if (!a.AssetClass.Contains("equity", StringComparison.OrdinalIgnoreCase) && !a.AssetClass.Contains("alternative", StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                "LinkedLoanId is entered on a " + a.AssetClass + " row; it is meant for the warrants or equity kicker of a loan, held as equity.",
                "Set the asset class of the warrants to Equity, or clear LinkedLoanId.");
            return;
        }
        // A shared issuer, compared without case, is the expected case and is only noted; a
        // different issuer falls through to the last note.
        if (string.Equals(a.Issuer, loan.Issuer, StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
                $"The warrants or equity kicker of loan {loan.Id}: issuer {loan.Issuer}, one name with the loan in the concentration risk.",
                "The equity is charged as equity; the loan keeps its own treatment.");
            return;
        }
        diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, a.Id,
            $"Linked to loan {loan.Id}, whose issuer is {loan.Issuer}, but the row's Issuer is {a.Issuer}: they are separate names in the concentration risk.",
            "Clear the Issuer to take the loan's, or keep it if the warrants are on another entity.");
    }
}
