namespace MimeNo.Models;

/// <summary>Direct statutory admitted-asset and liability input.</summary>
public sealed class NaicStatutoryBalanceSheetLineInput
{
    public string LineId { get; set; } = string.Empty;
    public NaicStatutoryBalanceSheetLineType LineType { get; set; }
    public string StatementReference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NaicAdmissionTreatment AdmissionTreatment { get; set; }
    /// <summary>
    /// The statement, non-admitted and reported amounts are nullable so that blank inputs stay
    /// distinct from zero.
    /// </summary>
    public double? StatementAmount { get; set; }
    public double? NonAdmittedAmount { get; set; }
    /// <summary>
    /// Amount reported separately by an admission source or filed value.
    /// A total admitted gap is never assigned a synthetic temporary-difference name.
    /// </summary>
    public double? ReportedAdmittedAmount { get; set; }
    /// <summary>
    /// Reporting-unit review input for the NAIC's TAC deferred-tax amount. It is
    /// deliberately not derived from the combined admitted-asset gap.
    /// </summary>
    public double? TacEligibleAmount { get; set; }
    public string AdmissionAuthority { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A user-entered PDF/XBRL reconciliation target. Optional so a direct line
/// detail can be entered before every statutory total has been checked.
/// </summary>
public sealed class NaicStatutoryBalanceSheetControlInput
{
    /// <summary>
    /// Each expected total is optional, so a null target skips only that one comparison.
    /// </summary>
    public double? ExpectedAdmittedAssets { get; set; }
    public double? ExpectedTotalLiabilities { get; set; }
    public double? ExpectedCapitalAndSurplus { get; set; }
    public double? ExpectedAssetValuationReserve { get; set; }
    public double? ExpectedInterestMaintenanceReserve { get; set; }
    public double? ExpectedTacEligibleAssetValuationReserve { get; set; }
    public double? ExpectedAdmittedDeferredTaxAsset { get; set; }
    public double? ExpectedDeferredTaxLiability { get; set; }
    /// <summary>One dollar by default: filing-format rounding is not model error.</summary>
    public double Tolerance { get; set; } = 1.0;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>Calculated admitted detail or a reported/non-admitted summary row.</summary>
public sealed class NaicStatutoryBalanceSheetLineResult
{
    public string LineId { get; set; } = string.Empty;
    public NaicStatutoryBalanceSheetLineType LineType { get; set; }
    public string StatementReference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NaicAdmissionTreatment AdmissionTreatment { get; set; }
    public double? StatementAmount { get; set; }
    public double? NonAdmittedAmount { get; set; }
    /// <summary>
    /// Calculated and reported admitted amounts are kept side by side, and AdmittedDifference
    /// records the gap between them.
    /// </summary>
    public double? CalculatedAdmittedAmount { get; set; }
    public double? ReportedAdmittedAmount { get; set; }
    public double? TacEligibleAmount { get; set; }
    public double AdmittedDifference { get; set; }
    public string AdmissionAuthority { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public NaicCalculationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Detailed annual statutory-basis recognition and control result.</summary>
public sealed class NaicStatutoryBalanceSheetResult
{
    public double GrossAssets { get; set; }
    public double NonAdmittedAssets { get; set; }
    public double AdmittedAssets { get; set; }
    public double ReserveLiabilities { get; set; }
    public double OtherLiabilities { get; set; }
    public double TotalLiabilities { get; set; }
    public double CalculatedCapitalAndSurplus { get; set; }
    /// <summary>Balance check only; this is never the downstream TAC/CSO source.</summary>
    public double ReportedCapitalAndSurplus { get; set; }
    public double AssetValuationReserve { get; set; }
    public double InterestMaintenanceReserve { get; set; }
    public double TacEligibleAssetValuationReserve { get; set; }
    public double AdmittedDeferredTaxAsset { get; set; }
    public double DeferredTaxLiability { get; set; }
    public double NonAdmittedInsuranceAffiliateCarryingValue { get; set; }

    public double? ExpectedAdmittedAssets { get; set; }
    public double? ExpectedTotalLiabilities { get; set; }
    public double? ExpectedCapitalAndSurplus { get; set; }
    public double? ExpectedAssetValuationReserve { get; set; }
    public double? ExpectedInterestMaintenanceReserve { get; set; }
    public double? ExpectedTacEligibleAssetValuationReserve { get; set; }
    public double? ExpectedAdmittedDeferredTaxAsset { get; set; }
    public double? ExpectedDeferredTaxLiability { get; set; }
    public double AdmittedAssetsDifference { get; set; }
    public double TotalLiabilitiesDifference { get; set; }
    public double CapitalAndSurplusDifference { get; set; }
    /// <summary>
    /// This records the balance-sheet equation gap separately from the individual line differences
    /// against expected totals.
    /// </summary>
    public double BalanceSheetEquationDifference { get; set; }
    public double AssetValuationReserveDifference { get; set; }
    public double InterestMaintenanceReserveDifference { get; set; }
    public double TacEligibleAssetValuationReserveDifference { get; set; }
    public double AdmittedDeferredTaxAssetDifference { get; set; }
    public double DeferredTaxLiabilityDifference { get; set; }
    /// <summary>
    /// The tolerance carried here is the one applied when ControlPassed was set.
    /// </summary>
    public double Tolerance { get; set; }
    public bool ControlPassed { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}
