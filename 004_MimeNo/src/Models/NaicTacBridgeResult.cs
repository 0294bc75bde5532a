/*
 * Holds the outcome of one reconciliation of total adjusted capital: component amounts, a
 * calculated and a formula figure with their difference, per-source differences, a tolerance, and
 * a pass flag with message and status. Every member is a plain settable value, and none computes
 * or checks another, so whoever fills it must keep them consistent.
 */
namespace MimeNo.Models;

public sealed class NaicTacBridgeResult
{
    public NaicRbcFormulaType FormulaType { get; set; }

    public double StatutoryCapitalAndSurplus { get; set; }

    public double TotalAdditions { get; set; }

    public double TotalDeductions { get; set; }

    public double CapitalNoteCredit { get; set; }

    public double ReinsuranceRbcShortfall { get; set; }

    public double CalculatedTotalAdjustedCapital { get; set; }

    public double FormulaTotalAdjustedCapital { get; set; }

    public double TotalAdjustedCapitalDifference { get; set; }

    public double SensitivityTotalAdjustedCapital { get; set; }

    public double TotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }

    public double CapitalAndSurplusSourceDifference { get; set; }

    public double AssetValuationReserveSourceDifference { get; set; }

    public double AdmittedDeferredTaxAssetSourceDifference { get; set; }

    public double DeferredTaxLiabilitySourceDifference { get; set; }

    public double NonAdmittedAffiliateSourceDifference { get; set; }

    public double Tolerance { get; set; }

    public bool ControlPassed { get; set; }

    /// <summary>
    /// Starts empty rather than null, so readers get a usable string when no message was set.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    public NaicCalculationStatus Status { get; set; }
}
