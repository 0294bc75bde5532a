namespace MimeNo.Models;

/// <summary>
/// One asset's charge row. Only rows with Complete status expose a charge for display.
/// </summary>
public sealed class NaicAssetChargeResult
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string SharedAssetClass { get; set; } = string.Empty;
    public string StatementSchedule { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public bool IsAffiliate { get; set; }
    public bool BondSizeFactorEligible { get; set; }
    public string IssuerId { get; set; } = string.Empty;
    public bool AssetConcentrationEligible { get; set; }
    public bool CommonStockConcentrationEligible { get; set; }
    /// <summary>
    /// Nullable so that a missing carrying value is distinguishable from a genuine zero.
    /// </summary>
    public double? StatutoryCarryingValue { get; set; }
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    /// <summary>
    /// Identifier of the imported C-1 source row that produced a Workpaper result.
    /// Direct mode leaves this empty.
    /// </summary>
    public string WorkpaperExposureId { get; set; } = string.Empty;
    public string FactorKey { get; set; } = string.Empty;
    public string FactorPackId { get; set; } = string.Empty;
    public double? Factor { get; set; }
    public double? Charge { get; set; }

    /// <summary>
    /// Charge suitable for statutory-schedule comparisons. Mixed-column rows retain
    /// an exact category transfer amount for auditability but are not complete C-1
    /// schedule detail, so they are omitted from the NAIC ledger's schedule totals.
    /// </summary>
    public double? DisplayCharge => Status == NaicCalculationStatus.Complete ? Charge : null;
    /// <summary>Basis for the asset provider or statement classification, for example
    /// a portable ALVIRIO category or an attached bond NAIC designation.</summary>
    public string ClassificationSource { get; set; } = string.Empty;
    public bool UsesFactorOverride { get; set; }
    public string FactorSource { get; set; } = string.Empty;
    public NaicCalculationStatus Status { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}
