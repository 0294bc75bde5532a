/*
 * Decides which workbook columns may be left out of a sheet and maps known alternative header
 * names to the names the rest of the import uses. Headers that are not listed pass through
 * trimmed.
 */
namespace MimeNo.Services;

internal static class WorkbookInputContract
{
    /// <summary>
    /// Note-style columns are optional on every sheet. Source is optional everywhere except
    /// ICSRiskChargeInputs, where it falls to the switch and is not optional. Matching is exact and
    /// case-sensitive.
    /// </summary>
    internal static bool IsOptional(string sheet, string header)
        => header is "Note" or "Notes" or "Source / note"
           || (header is "Source" && !string.Equals(sheet, "ICSRiskChargeInputs", StringComparison.Ordinal))
           || (sheet, header) switch
           {
               ("Assets", "AnnualAmortisation"
                or "AnnualPrepayment" or "MaturityDate"
                or "CounterpartySolvencyRatio" or "CouponRampUp"
                or "CashflowRoundingDecimals" or "FirstIssueDate" or "IndexationLagMonths"
                or "IndexRatioRoundingDecimals"
                or "FloatingMargin") => true,
               ("Liabilities", "AdditionalCashflowRamp") => true,
               ("ICSRiskChargeInputs", "Portfolio" or "SubModule") => true,
               ("Cashflows", "KeyRateBucket") => true,
               ("Derivatives", "MaturityDate") => true,
               _ => false
           };

    /// <summary>
    /// Normalise known header variants after import.
    /// </summary>
    internal static string CanonicalHeader(string header)
        => header.Trim() switch
        {
            "ProjectionBasis" => "LiabilityModellingNotes",
            "ICS_MortgageDataBasis" => "ICS_MortgageDataAvailabilityNote",
            var value => value
        };
}
