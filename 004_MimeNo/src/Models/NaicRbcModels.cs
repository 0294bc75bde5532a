
/*
 * Output of a capital calculation, plus derivation rows recording the values and flags used for
 * each asset and liability. The package bundles a summary, a factor-pack audit, per-item result
 * lists, and capital results for several formula families, along with balance-sheet,
 * adjusted-capital bridge and coverage-issue results. Every list and nested object is created at
 * construction. A consumer can therefore read or enumerate any section without null checks, even
 * one that was never populated. Each liability derivation row owns its own list of per-line
 * contributions.
 */
namespace MimeNo.Models;

public sealed class NaicRbcCalculationPackage
{
    public NaicRbcSummary Summary { get; set; } = new();

    public NaicFactorPackAudit FactorPackAudit { get; set; } = new();

    public List<NaicAssetChargeResult> Assets { get; set; } = new();

    public List<NaicAssetRiskChargeResult> AssetRiskCharges { get; set; } = new();

    public List<NaicAssetRiskAdjustmentResult> Adjustments { get; set; } = new();

    public List<NaicScheduleReconciliationResult> ScheduleReconciliations { get; set; } = new();

    public List<NaicFormulaLineResult> FormulaLines { get; set; } = new();

    public List<NaicAssetTaxEffectResult> AssetTaxEffects { get; set; } = new();

    public List<NaicComponentResult> Components { get; set; } = new();

    public List<NaicCapitalLineResult> CapitalLines { get; set; } = new();

    public NaicCapitalResult Capital { get; set; } = new();

    public NaicActionLevelResult ActionLevel { get; set; } = new();

    public List<NaicPcUnderwritingLineResult> PropertyCasualtyUnderwritingLines { get; set; } = new();

    public List<NaicPcComponentLineResult> PropertyCasualtyComponentLines { get; set; } = new();

    public List<NaicPcComponentResult> PropertyCasualtyComponents { get; set; } = new();

    public List<NaicPcCapitalLineResult> PropertyCasualtyCapitalLines { get; set; } = new();

    public NaicPcCapitalResult PropertyCasualtyCapital { get; set; } = new();

    public List<NaicHealthComponentLineResult> HealthComponentLines { get; set; } = new();

    public List<NaicHealthComponentResult> HealthComponents { get; set; } = new();

    public List<NaicHealthCapitalLineResult> HealthCapitalLines { get; set; } = new();

    public NaicHealthCapitalResult HealthCapital { get; set; } = new();

    public List<NaicStatutoryBalanceSheetLineResult> StatutoryBalanceSheetLines { get; set; } = new();

    public NaicStatutoryBalanceSheetResult StatutoryBalanceSheet { get; set; } = new();

    public List<NaicTacBridgeLineResult> TacBridgeLines { get; set; } = new();

    public NaicTacBridgeResult TacBridge { get; set; } = new();

    public List<NaicCoverageIssue> CoverageIssues { get; set; } = new();

    /// <summary>
    /// The derivation lists sit beside the result lists and start empty like them.
    /// </summary>
    public List<NaicAssetDerivationRow> AssetDerivations { get; set; } = new();
    public List<NaicLiabilityDerivationRow> LiabilityDerivations { get; set; } = new();
}

/// <summary>
/// One asset's derivation record. It holds the market, statutory, non-admitted and admitted values,
/// the boolean flags set beside them, and the Basis text. BaseCharge and ConcentrationCharge are
/// nullable, so an unset charge stays distinct from a charge of 0.
/// </summary>
public sealed class NaicAssetDerivationRow
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public NaicAssetType AssetType { get; set; }
    public string Designation { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public double StatutoryValue { get; set; }
    public double NonAdmittedValue { get; set; }
    public double AdmittedValue { get; set; }
    /// <summary>
    /// The four booleans start false. They are independent of the value fields, so setting a value
    /// does not change any flag.
    /// </summary>
    public bool StatutoryValueDefaulted { get; set; }
    public bool AssetTypeDefaulted { get; set; }
    public bool DesignationDefaulted { get; set; }
    public bool DesignationUnrated { get; set; }

    public string Basis { get; set; } = string.Empty;

    public double? BaseCharge { get; set; }
    public double? ConcentrationCharge { get; set; }
}

/// <summary>
/// One liability's derivation record, with its reserve and exposure figures, the basis texts, an
/// interest-rate risk value with its own flag, and the line contributions it spreads into.
/// </summary>
public sealed class NaicLiabilityDerivationRow
{
    public string LiabilityId { get; set; } = string.Empty;
    public string LiabilityName { get; set; } = string.Empty;
    public NaicProduct Product { get; set; }
    public bool ProductDefaulted { get; set; }
    public double BestEstimateLiability { get; set; }
    public double StatutoryReserve { get; set; }
    public bool ReserveDefaulted { get; set; }
    public double ReserveMarginOverBel { get; set; }
    /// <summary>
    /// This is the only field in the type that starts at 1 rather than 0, so a row that never sets
    /// it carries a full share.
    /// </summary>
    public double ClaimsReserveShare { get; set; } = 1;
    /// <summary>
    /// Nullable, unlike the other amounts in this row, so an unset value stays null.
    /// </summary>
    public double? StatutoryCurveValue { get; set; }
    public double NetAmountAtRisk { get; set; }
    public double AnnualPremium { get; set; }
    public double AnnualExpense { get; set; }

    public string NetAmountAtRiskBasis { get; set; } = string.Empty;
    public string PremiumBasis { get; set; } = string.Empty;
    public NaicInterestRateRisk InterestRateRisk { get; set; }
    public bool InterestRateRiskDefaulted { get; set; }
    /// <summary>
    /// Created empty with the row, so a liability with no contributions enumerates as zero lines
    /// rather than null.
    /// </summary>
    public List<NaicLiabilityLineContribution> Lines { get; set; } = new();
}

/// <summary>
/// One liability's part in one formula line. ExposureContribution and LineExposureTotal are plain
/// doubles that read as 0 until set. AppliedFactor, LineMethod, LineExposure, LineCharge and
/// ChargeShare are nullable and stay null until assigned.
/// </summary>
public sealed class NaicLiabilityLineContribution
{
    public string LineId { get; set; } = string.Empty;
    public string ScheduleCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Measure { get; set; } = string.Empty;
    public double ExposureContribution { get; set; }

    public double LineExposureTotal { get; set; }
    public double? AppliedFactor { get; set; }
    public NaicFormulaCalculationMethod? LineMethod { get; set; }
    public string Component { get; set; } = string.Empty;

    public double? LineExposure { get; set; }
    public double? LineCharge { get; set; }
    public double? ChargeShare { get; set; }

    /// <summary>
    /// Starts false. It is set independently of the nullable share and factor fields above.
    /// </summary>
    public bool ShareByFactor { get; set; }
}
