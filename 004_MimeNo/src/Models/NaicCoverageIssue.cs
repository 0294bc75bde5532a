/*
 * Result models for the NAIC capital calculation: coverage issues, per-line formula charges, asset
 * tax effects, component checks, capital roll-forward lines, the capital result and the
 * action-level result. They are property bags with mutable setters, and only two members compute
 * anything: Severity derives a label from IsInformational, and PostTaxCharge derives a net amount
 * from PreTaxCharge and TaxEffect. No method here orders calls or shares state across these types.
 */
namespace MimeNo.Models;

public sealed class NaicCoverageIssue
{
    public string AssetId { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Informational items document valid deterministic calculations, such as
    /// a zero-factor STG row. Unresolved mappings and missing data remain
    /// action-required defaults.
    /// </summary>
    public bool IsInformational { get; set; }
    /// <summary>
    /// A new issue has IsInformational false, so it reads "Action required" until a caller
    /// explicitly marks it informational.
    /// </summary>
    public string Severity => IsInformational ? "Information" : "Action required";
}

public sealed class NaicFormulaLineResult
{
    public string LineId { get; set; } = string.Empty;
    public string ScheduleCode { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NaicFormulaLineCategory Category { get; set; }
    /// <summary>
    /// Defaults to C2, unlike the asset tax-effect result below, which defaults to C1o, so a caller
    /// building a line for another component must set this explicitly.
    /// </summary>
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C2;
    public NaicFormulaCalculationMethod CalculationMethod { get; set; }
    public double? Exposure { get; set; }
    public string FactorKey { get; set; } = string.Empty;
    public string FactorGroup { get; set; } = string.Empty;
    public double? AppliedFactor { get; set; }
    public double? PreTaxCharge { get; set; }
    public double? TaxFactor { get; set; }
    public double? TaxEffect { get; set; }
    /// <summary>
    /// Null when either input is null, so a missing tax effect never silently yields the full
    /// pre-tax charge; for example, PreTaxCharge 100 and TaxEffect 21 give 79, while PreTaxCharge
    /// 100 with TaxEffect null gives null.
    /// </summary>
    public double? PostTaxCharge => PreTaxCharge is null || TaxEffect is null
        ? null
        : PreTaxCharge.Value - TaxEffect.Value;
    /// <summary>Shared tax-line identity. Blank lines receive a singleton group;
    /// the engine rejects repeated identities whose source or factor differs.</summary>
    public string TaxGroupId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>Basis for the applied factor, for example a fixed official P&amp;C
    /// table value or a supplied manual investment-income factor.</summary>
    public string FactorSource { get; set; } = string.Empty;
    /// <summary>
    /// Status is stored independently of the nullable amounts, so a Complete status and a null
    /// charge are not reconciled by this class.
    /// </summary>
    public NaicCalculationStatus Status { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// Tax effect of one charge allocated to a final RBC asset-hierarchy pool.
/// </summary>
public sealed class NaicAssetTaxEffectResult
{
    public string TaxLineId { get; set; } = string.Empty;
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    public string SourceScheduleCode { get; set; } = string.Empty;
    public NaicCalculationStatus Status { get; set; }
    /// <summary>
    /// BaseAmount, TaxFactor and TaxEffect are all stored values; nothing here checks that
    /// TaxEffect equals BaseAmount times TaxFactor.
    /// </summary>
    public double? BaseAmount { get; set; }
    public double? TaxFactor { get; set; }
    public double? TaxEffect { get; set; }
    public string Source { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;
}

public sealed class NaicComponentResult
{
    public NaicRiskComponent RiskComponent { get; set; }
    public double PreTaxAmount { get; set; }
    public double TaxEffect { get; set; }
    public double PostTaxAmount { get; set; }
    /// <summary>
    /// The expected amounts are nullable, but the differences and Passed below are plain values, so
    /// when no expectation is supplied they hold whatever the producer assigned, zero and false by
    /// default.
    /// </summary>
    public double? ExpectedPreTaxAmount { get; set; }
    public double? ExpectedTaxEffect { get; set; }
    public double PreTaxDifference { get; set; }
    public double TaxEffectDifference { get; set; }
    public double Tolerance { get; set; }
    /// <summary>
    /// Only the outcome is kept; the comparison of the differences against Tolerance that decides
    /// Passed is not performed in this class.
    /// </summary>
    public bool Passed { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>Direct NAIC capital-and-surplus roll-forward before RBC covariance.</summary>
public sealed class NaicCapitalLineResult
{
    public string LineId { get; set; } = string.Empty;
    public NaicCapitalLineType LineType { get; set; }
    public string StatementReference { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so an unknown line amount stays distinct from a reported zero; Status and
    /// CoverageNote describe why it is absent.
    /// </summary>
    public double? Amount { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Source { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;
}

public sealed class NaicCapitalResult
{
    /// <summary>
    /// Every amount in this result is a non-nullable double that defaults to zero, so a zero here
    /// cannot by itself show a missing calculation; Status and Message carry that distinction.
    /// </summary>
    public double RbcAfterCovarianceBeforeOperationalRisk { get; set; }
    public double GrossOperationalRisk { get; set; }
    public double SubsidiaryC4aOffset { get; set; }
    public double NetOperationalRisk { get; set; }
    public double PrimarySecurityShortfall { get; set; }
    public double PrimarySecurityShortfallAdjustment { get; set; }
    public double TotalRbcAfterCovariance { get; set; }
    public double AuthorizedControlLevelRbc { get; set; }
    public double TaxSensitivityAuthorizedControlLevelRbc { get; set; }
    public double CapitalAndSurplusBeforeNotes { get; set; }
    public double SurplusNotes { get; set; }
    public double CapitalNoteLimitation { get; set; }
    public double CapitalNotesBeforeLimitation { get; set; }
    public double CapitalNoteCredit { get; set; }
    public double ReinsuranceRbcShortfall { get; set; }
    public double TotalAdjustedCapital { get; set; }
    public double TaxSensitivityTotalAdjustedCapital { get; set; }
    public double TotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }
    /// <summary>
    /// User-entered TAC ex-DTA as a share of ACL RBC. This is diagnostic only:
    /// it must never be passed through the action-level ladder.
    /// </summary>
    public double? TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio { get; set; }
    /// <summary>
    /// Expected values are nullable because a control figure may not be supplied, while the two
    /// differences beside them stay non-nullable.
    /// </summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    public double? ExpectedTotalAdjustedCapital { get; set; }
    public double AuthorizedControlLevelDifference { get; set; }
    public double TotalAdjustedCapitalDifference { get; set; }
    public double Tolerance { get; set; }
    /// <summary>
    /// ControlPassed and Status are separate flags, so a consumer must read both rather than infer
    /// one from the other.
    /// </summary>
    public bool ControlPassed { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class NaicActionLevelResult
{
    public double MandatoryControlLevelRbc { get; set; }
    public double AuthorizedControlLevelRbc { get; set; }
    public double RegulatoryActionLevelRbc { get; set; }
    public double CompanyActionLevelRbc { get; set; }
    public double TotalAdjustedCapital { get; set; }
    /// <summary>
    /// Nullable so that a ratio with no usable denominator can be left unset instead of reported as
    /// a number.
    /// </summary>
    public double? TotalAdjustedCapitalRatio { get; set; }
    public double TaxSensitivityMandatoryControlLevelRbc { get; set; }
    public double TaxSensitivityAuthorizedControlLevelRbc { get; set; }
    public double TaxSensitivityRegulatoryActionLevelRbc { get; set; }
    public double TaxSensitivityCompanyActionLevelRbc { get; set; }
    public double TaxSensitivityTotalAdjustedCapital { get; set; }
    public double? TaxSensitivityTotalAdjustedCapitalRatio { get; set; }
    /// <summary>
    /// Both action-level labels default to "Not calculated", so an unpopulated result reads as not
    /// calculated rather than as a blank or a nominal level.
    /// </summary>
    public string TaxSensitivityActionLevel { get; set; } = "Not calculated";
    public bool TrendTestApplicable { get; set; }
    public bool TrendTestAvailable { get; set; }
    /// <summary>
    /// The trend-test inputs and outputs are nullable so a result can record that the test was
    /// applicable but unavailable, alongside the two booleans above.
    /// </summary>
    public double? FirstPriorYearMargin { get; set; }
    public double? ThirdPriorYearMargin { get; set; }
    public double? MarginalDecrease { get; set; }
    public double? TrendAdjustedTotalAdjustedCapital { get; set; }
    /// <summary>
    /// Defaults to false, so a result that never ran the trend test does not report it as
    /// triggered.
    /// </summary>
    public bool TrendTestTriggered { get; set; }
    public string ActionLevel { get; set; } = "Not calculated";
    public NaicCalculationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}
