/*
 * Defines the input shapes for an NAIC RBC calculation. Settings choose a formula type, year and
 * factor pack. Factor-pack metadata and two factor tables supply the factors. Per-exposure rows
 * cover asset classifications, mortgages, real estate, other assets and affiliates, and structured
 * lines cover non-asset formula items. Schedule and component control totals are included, along
 * with a separate line-item form grouped under NaicLineItemInputs. Apart from the label lookup in
 * NaicRbcFormulaTypes and the computed HasAnyInput flag, the members declared here only hold data.
 * Many amounts are nullable doubles, so a missing value stays distinct from an entered zero, and
 * strings default to empty or to a fixed code rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public static class NaicRbcFormulaTypes
{
    /// <summary>
    /// Maps the three listed formula types to display labels. Any other value falls back to
    /// Enum.ToString, which returns the member name, or the bare number for an undefined value:
    /// (NaicRbcFormulaType)99 displays as "99".
    /// </summary>
    public static string Display(NaicRbcFormulaType value) => value switch
    {
        NaicRbcFormulaType.LifeFraternal => "Life / Fraternal",
        NaicRbcFormulaType.PropertyCasualty => "Property / Casualty",
        NaicRbcFormulaType.Health => "Health",
        _ => value.ToString(),
    };
}

public sealed partial class NaicRbcSettingsInput
{
    public NaicRbcFormulaType FormulaType { get; set; }
    /// <summary>
    /// Defaults to 2025, as FormulaYear does on NaicFactorPackInput, NaicAssetFactorInput and
    /// NaicFormulaFactorInput, so rows that omit a year all carry the same year as default
    /// settings.
    /// </summary>
    public int FormulaYear { get; set; } = 2025;
    /// <summary>
    /// Empty by default; the same identifier field appears on factor-pack, asset-factor and
    /// formula-factor rows.
    /// </summary>
    public string FactorPackId { get; set; } = string.Empty;
    public DateTime? StatutoryValuationDate { get; set; }
    /// <summary>
    /// Nullable, so leaving the mode unset is distinguishable from choosing any enum member,
    /// including the one with value zero.
    /// </summary>
    public NaicInputMode? InputMode { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string EntityNaicCode { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "US SAP" rather than empty, so the basis is populated even when a caller never
    /// sets it.
    /// </summary>
    public string StatutoryBasis { get; set; } = "US SAP";
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Metadata for one factor pack: identity, formula type and year, status, validity window, source
/// publication and approval details.
/// </summary>
public sealed class NaicFactorPackInput
{
    public string FactorPackId { get; set; } = string.Empty;
    public NaicRbcFormulaType FormulaType { get; set; }
    public int FormulaYear { get; set; } = 2025;
    public string Version { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public NaicFactorPackStatus Status { get; set; }
    /// <summary>
    /// The two effective bounds are independent nullables, so either end of the window can be left
    /// open.
    /// </summary>
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public DateTime? SourcePublicationDate { get; set; }
    public string SourceTitle { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string ApprovedBy { get; set; } = string.Empty;
    public DateTime? ApprovedOn { get; set; }
    /// <summary>
    /// Held as a plain string, empty by default; this type neither computes nor compares the hash.
    /// </summary>
    public string ExpectedFactorTableSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default, so a pack does not need to name a predecessor.
    /// </summary>
    public string PriorFactorPackId { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Classifies one asset row by schedule, line, category, designation and issuer, and can carry a
/// direct factor override.
/// </summary>
public sealed class NaicAssetClassificationInput
{
    public string AssetId { get; set; } = string.Empty;
    public string StatementSchedule { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    /// <summary>
    /// All four eligibility and affiliate flags default to false, so an asset counts as eligible
    /// only when a flag is set explicitly.
    /// </summary>
    public bool IsAffiliate { get; set; }
    public bool BondSizeFactorEligible { get; set; }
    public bool AssetConcentrationEligible { get; set; }
    public bool CommonStockConcentrationEligible { get; set; }
    /// <summary>
    /// Defaults to C1o, as on NaicOtherAssetExposureInput, while formula factors and formula lines
    /// default to C2.
    /// </summary>
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    public string WorkpaperExposureId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a classification row can exist before its carrying value is known.
    /// </summary>
    public double? StatutoryCarryingValue { get; set; }
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>
    /// An optional factor value, paired with FactorOverrideSource so the override can carry its own
    /// provenance separate from the row's Source.
    /// </summary>
    public double? FactorOverride { get; set; }
    public string FactorOverrideSource { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One asset factor row keyed by pack, formula type, year and FactorKey, with schedule, line,
/// category and designation attributes.
/// </summary>
public sealed class NaicAssetFactorInput
{
    public string FactorPackId { get; set; } = string.Empty;
    public NaicRbcFormulaType FormulaType { get; set; }
    public int FormulaYear { get; set; } = 2025;
    public string FactorKey { get; set; } = string.Empty;
    public string ScheduleCode { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable, so a row that omits the factor holds 0.
    /// </summary>
    public double Factor { get; set; }
    /// <summary>
    /// Rows are enabled by default; a row has to be switched off explicitly.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Expected totals for one schedule, used for comparison against computed values.
/// </summary>
public sealed class NaicScheduleControlInput
{
    public string ScheduleCode { get; set; } = string.Empty;
    /// <summary>
    /// Both expected figures are nullable, so a control can specify the exposure, the charge, both
    /// or neither.
    /// </summary>
    public double? ExpectedStatutoryExposure { get; set; }
    public double? ExpectedCharge { get; set; }
    /// <summary>
    /// Defaults to 0.01, as on NaicComponentControlInput. NaicEntityInput.ReconciliationTolerance
    /// defaults to 1.0 instead.
    /// </summary>
    public double Tolerance { get; set; } = 0.01;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class NaicMortgageExposureInput
{
    public string ExposureId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the schedule code "LR004", so mortgage rows need not repeat it.
    /// </summary>
    public string StatementSchedule { get; set; } = "LR004";
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public double? NetStatutoryCarryingValue { get; set; }
    /// <summary>
    /// Not nullable, unlike NetStatutoryCarryingValue, so an omitted write-down amount is 0 rather
    /// than unknown.
    /// </summary>
    public double CumulativeWriteDowns { get; set; }
    /// <summary>
    /// Three separate factor keys (general, distress and in-good-standing) let one mortgage row
    /// reference more than one factor.
    /// </summary>
    public string FactorKey { get; set; } = string.Empty;
    public string DistressFactorKey { get; set; } = string.Empty;
    public string InGoodStandingFactorKey { get; set; } = string.Empty;
    public bool AssetConcentrationEligible { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class NaicRealEstateExposureInput
{
    public string ExposureId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the schedule code "LR007".
    /// </summary>
    public string StatementSchedule { get; set; } = "LR007";
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public double? NetStatutoryCarryingValue { get; set; }
    /// <summary>
    /// Not nullable and defaults to 0, so an unencumbered property needs no value here.
    /// </summary>
    public double Encumbrance { get; set; }
    /// <summary>
    /// Base, encumbrance, minimum and maximum factor keys are stored separately, letting one
    /// property row reference four factors.
    /// </summary>
    public string BaseFactorKey { get; set; } = string.Empty;
    public string EncumbranceFactorKey { get; set; } = string.Empty;
    public string MinimumFactorKey { get; set; } = string.Empty;
    public string MaximumFactorKey { get; set; } = string.Empty;
    public bool AssetConcentrationEligible { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A generic exposure row for assets not covered by the mortgage, real estate or affiliate shapes,
/// with its own risk component and a single factor key.
/// </summary>
public sealed class NaicOtherAssetExposureInput
{
    public string ExposureId { get; set; } = string.Empty;
    public string StatementSchedule { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string AssetCategory { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C1o;
    public string FactorKey { get; set; } = string.Empty;
    public double? StatutoryExposure { get; set; }
    /// <summary>
    /// This is the only flag on this type that defaults to true, so a row is included in schedule
    /// exposure unless it is excluded explicitly.
    /// </summary>
    public bool IncludeInScheduleExposure { get; set; } = true;
    public bool AssetConcentrationEligible { get; set; }
    public bool CommonStockConcentrationEligible { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class NaicAffiliateExposureInput
{
    public string ExposureId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the schedule code "LR042".
    /// </summary>
    public string StatementSchedule { get; set; } = "LR042";
    public string StatementLine { get; set; } = string.Empty;
    public string AffiliateName { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, unlike the other risk-component properties, so it starts at the enum's
    /// zero value.
    /// </summary>
    public NaicRiskComponent RiskComponent { get; set; }
    /// <summary>
    /// Defaults to FactorBased; the alternative calculation inputs (affiliate RBC, ownership,
    /// look-through) sit alongside the factor key on the same row.
    /// </summary>
    public NaicAffiliateCalculationType CalculationType { get; set; } =
        NaicAffiliateCalculationType.FactorBased;
    public double? StatutoryCarryingValue { get; set; }
    public double? AffiliateRbcAfterCovariance { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public double OwnershipPercent { get; set; } = 1;
    public double? LookThroughRbc { get; set; }
    public string FactorKey { get; set; } = string.Empty;
    public double ExcessMarketOverBook { get; set; }
    /// <summary>
    /// Defaults to true, so capping at carrying value applies unless it is switched off.
    /// </summary>
    public bool CapAtStatutoryCarryingValue { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One non-asset factor row keyed by pack, formula type, year and FactorKey, grouped by FactorGroup
/// and optionally bounded.
/// </summary>
public sealed class NaicFormulaFactorInput
{
    public string FactorPackId { get; set; } = string.Empty;
    public NaicRbcFormulaType FormulaType { get; set; }
    public int FormulaYear { get; set; } = 2025;
    public string FactorKey { get; set; } = string.Empty;
    public string FactorGroup { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to C2, matching NaicFormulaLineInput.RiskComponent.
    /// </summary>
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C2;
    public string ScheduleCode { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public double Factor { get; set; }
    /// <summary>
    /// Both bounds are optional, so a factor can have a lower bound, an upper bound, both or
    /// neither.
    /// </summary>
    public double? LowerBound { get; set; }
    public double? UpperBound { get; set; }
    public bool Enabled { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Structured non-asset RBC formula line.
/// </summary>
public sealed class NaicFormulaLineInput
{
    public string LineId { get; set; } = string.Empty;
    public string ScheduleCode { get; set; } = string.Empty;
    public string StatementLine { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NaicFormulaLineCategory Category { get; set; }
    public NaicRiskComponent RiskComponent { get; set; } = NaicRiskComponent.C2;
    /// <summary>
    /// Defaults to DirectCharge, so a line that gives only a DirectCharge amount needs no method
    /// set.
    /// </summary>
    public NaicFormulaCalculationMethod CalculationMethod {
        get; set;
    } = NaicFormulaCalculationMethod.DirectCharge;
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>
    /// Exposure and DirectCharge are both nullable, so a line can carry whichever amount its
    /// calculation method uses and leave the other unset.
    /// </summary>
    public double? Exposure { get; set; }
    public double? DirectCharge { get; set; }
    public string FactorGroup { get; set; } = string.Empty;
    public string TierPoolId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a line with no tax factor is distinguishable from one with a factor of 0;
    /// TaxGroupId groups lines for tax.
    /// </summary>
    public double? TaxFactor { get; set; }
    public string TaxGroupId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Expected pre-tax amount and tax effect for one risk component, with a tolerance.
/// </summary>
public sealed class NaicComponentControlInput
{
    /// <summary>
    /// Has no initializer, so an unset control refers to the enum's zero value.
    /// </summary>
    public NaicRiskComponent RiskComponent { get; set; }
    public double? ExpectedPreTaxAmount { get; set; }
    public double? ExpectedTaxEffect { get; set; }
    public double Tolerance { get; set; } = 0.01;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>Whole-company formula facts.</summary>
public sealed class NaicWholeFormulaInput
{
    /// <summary>
    /// Every amount is nullable here. NaicEntityInput also carries PrimarySecurityShortfall and the
    /// four prior-year figures; there the prior-year values are nullable too, but
    /// PrimarySecurityShortfall is a plain double.
    /// </summary>
    public double? SubsidiaryC4aOffset { get; set; }
    public double? PrimarySecurityShortfall { get; set; }
    public double? FirstPriorYearTotalAdjustedCapital { get; set; }
    public double? FirstPriorYearAuthorizedControlLevelRbc { get; set; }
    public double? ThirdPriorYearTotalAdjustedCapital { get; set; }
    public double? ThirdPriorYearAuthorizedControlLevelRbc { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
/// <summary>
/// Groups the line-item form: asset and liability rows, one entity record, factor overrides and
/// P&amp;C line experience.
/// </summary>
public sealed class NaicLineItemInputs
{
    /// <summary>
    /// Each list starts as an empty collection, so Count can be read on a new instance without a
    /// null check.
    /// </summary>
    public List<NaicAssetLineInput> Assets { get; set; } = [];
    public List<NaicLiabilityLineInput> Liabilities { get; set; } = [];
    /// <summary>
    /// Always starts as a new instance, so its presence alone cannot show whether entity data was
    /// given; EntitySupplied records that separately.
    /// </summary>
    public NaicEntityInput Entity { get; set; } = new();
    public List<NaicFactorOverrideInput> FactorOverrides { get; set; } = [];
    public List<NaicPcLineExperienceInput> PcLineExperience { get; set; } = [];
    /// <summary>
    /// JsonIgnore keeps this derived flag out of System.Text.Json serialization and
    /// deserialization. It is true when EntitySupplied is set or any of the four lists is
    /// non-empty; for example, a single factor override with nothing else supplied still yields
    /// true.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyInput => EntitySupplied || Assets.Count > 0 ||
        Liabilities.Count > 0 || FactorOverrides.Count > 0 ||
        PcLineExperience.Count > 0;
    public bool EntitySupplied { get; set; }
}

public sealed class NaicAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a row with no asset type is distinguishable from any enum member.
    /// </summary>
    public NaicAssetType? AssetType { get; set; }
    public double? StatutoryValue { get; set; }
    public double? NonAdmittedValue { get; set; }
    public string Designation { get; set; } = string.Empty;
}

public sealed class NaicLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    /// <summary>
    /// Product and InterestRateRisk are nullable enums, so either can be left unset.
    /// </summary>
    public NaicProduct? Product { get; set; }
    public double? StatutoryReserve { get; set; }
    public double? NetAmountAtRisk { get; set; }
    public double? AnnualPremium { get; set; }
    public NaicInterestRateRisk? InterestRateRisk { get; set; }
}

public sealed class NaicEntityInput
{
    /// <summary>
    /// Most amounts are plain doubles defaulting to 0, so an omitted item contributes 0 rather than
    /// being unknown.
    /// </summary>
    public double ReserveMarginOverBel { get; set; }
    public double AssetValuationReserve { get; set; }
    public double AvrUsedInAssetAdequacy { get; set; }
    public double InterestMaintenanceReserve { get; set; }
    public double AdmittedDeferredTaxAsset { get; set; }
    public double DeferredTaxLiability { get; set; }
    public double OtherAdmittedAssets { get; set; }
    public double OtherStatutoryLiabilities { get; set; }
    public double PolicyholderDividendLiability { get; set; }
    public double SurplusNotes { get; set; }
    public double CapitalNotes { get; set; }
    public double HedgingFairValueAdjustment { get; set; }
    public double ReinsuranceRbcShortfall { get; set; }
    /// <summary>
    /// These rates and ratios have non-zero defaults (0.21, 0.3, 0.8, 0.3), so they hold those
    /// values unless a caller overrides them.
    /// </summary>
    public double FederalTaxRate { get; set; } = 0.21;
    /// <summary>
    /// AssetAdequacyOpinion and ProjectNaic both default to true.
    /// </summary>
    public bool AssetAdequacyOpinion { get; set; } = true;
    public double PublicCommonStockFactor { get; set; } = 0.3;
    public double HealthLossRatio { get; set; } = 0.8;
    public double PcExpenseRatio { get; set; } = 0.3;
    public bool ProjectNaic { get; set; } = true;
    public double NonTabularDiscount { get; set; }
    public double MedicalTabularDiscount { get; set; }
    /// <summary>
    /// Defaults to 1.0, unlike the 0.01 tolerance on schedule and component controls.
    /// </summary>
    public double ReconciliationTolerance { get; set; } = 1.0;

    // Whole-company facts that are not formula factors, component
    // charges, or asset/liability rows.
    public double SubsidiaryAssetValuationReserve { get; set; }
    public double SubsidiaryDividendLiability { get; set; }
    public double SubsidiaryDeferredTaxAsset { get; set; }
    public double SubsidiaryDeferredTaxLiability { get; set; }
    public double MarketRiskC3c { get; set; }
    public double CatastropheRisk { get; set; }
    public double ReinsuranceRecoverables { get; set; }
    public double OtherReceivables { get; set; }
    public double PrimarySecurityShortfall { get; set; }
    public double SubsidiaryOperationalRiskOffset { get; set; }
    /// <summary>
    /// The four prior-year figures are nullable, so missing history stays distinct from 0, while
    /// the surrounding whole-company amounts default to 0.
    /// </summary>
    public double? FirstPriorYearTotalAdjustedCapital { get; set; }
    public double? FirstPriorYearAuthorizedControlLevelRbc { get; set; }
    public double? ThirdPriorYearTotalAdjustedCapital { get; set; }
    public double? ThirdPriorYearAuthorizedControlLevelRbc { get; set; }

    public NaicEntityItemProjection EntityItemProjection { get; set; }

    /// <summary>
    /// Expected ACL RBC and TAC are optional. They are nullable so that leaving them unset is
    /// distinguishable from an expected value of 0.
    /// </summary>
    public double? ExpectedAuthorizedControlLevelRbc { get; set; }
    public double? ExpectedTotalAdjustedCapital { get; set; }
}

public sealed class NaicFactorOverrideInput
{
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an override row can name a key and a reason without giving a value.
    /// </summary>
    public double? Factor { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class NaicPcLineExperienceInput
{
    /// <summary>
    /// Uses the same NaicProduct enum as NaicLiabilityLineInput.Product, and is nullable.
    /// </summary>
    public NaicProduct? Line { get; set; }
    public double? CompanyDevelopmentFactor { get; set; }
    public double? CompanyLossAndExpenseRatio { get; set; }
    public double? CompanyExpenseRatio { get; set; }
    public double? LossSensitivePercent { get; set; }
    public string Note { get; set; } = string.Empty;
}
