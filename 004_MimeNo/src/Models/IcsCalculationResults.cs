/*
 * Holds the result records that an ICS capital calculation fills in, one record type each for
 * assets, liabilities, derivatives, securities financing transactions, concentration groups,
 * modules and their components. It also holds coverage issues and the settings for SFT credit.
 * Most values are plain settable properties, and the calculation reports each risk's progress
 * through IcsCalculationStatus fields and audit rows. The computed Display* properties return null
 * instead of the stored number when the matching availability check fails. A grid or report can
 * then show a blank cell rather than a misleading zero.
 */
namespace MimeNo.Models;

/// <summary>
/// Per-asset result: a mutable bag of undiversified charges for each risk module, together with the
/// classification, rating and audit data that explain how the charges were reached.
/// </summary>
public sealed class IcsAssetChargeResult
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string EconomicTreatment { get; set; } = "Auto";
    public double InterestMeanReversionLoss { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestRateCharge { get; set; }
    public double EquityExposure { get; set; }
    public double EquityNeutralAdjustedDampener { get; set; }
    public double EquityLevelStress { get; set; }
    public double EquityLevelCharge { get; set; }
    public double EquityVolatilityStress { get; set; }
    public double EquityVolatilityCharge { get; set; }
    public double EquityCharge { get; set; }
    public double RealEstateCharge { get; set; }
    public double CurrencyCharge { get; set; }
    public double CreditCharge { get; set; }
    /// <summary>
    /// Nullable, so a missing exposure stays apart from a zero one; together with CreditFactor and
    /// LookThroughCharges it decides CreditAvailable.
    /// </summary>
    public double? CreditExposure { get; set; }
    public double? CreditFactor { get; set; }
    public double? CreditEffectiveMaturityYears { get; set; }
    public IcsCalculationStatus CreditCalculationStatus { get; set; }
    public double ConcentrationNetExposure { get; set; }
    public double ConcentrationGroupExposure { get; set; }
    public double ConcentrationGroupEquityCharge { get; set; }
    public double ConcentrationGroupCreditCharge { get; set; }
    public double ConcentrationCharge { get; set; }
    public double TotalUndiversifiedCharge { get; set; }
    public IcsCalculationStatus CoverageStatus { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
    /// <summary>
    /// When this list holds any row, RatingCategoryDisplay shows "Look-through" and CreditAvailable
    /// can be true without a CreditFactor.
    /// </summary>
    public List<IcsLookThroughChargeRow> LookThroughCharges { get; set; } = new();
    public IcsCalculationStatus InterestCalculationStatus { get; set; } = IcsCalculationStatus.Complete;
    public IcsCalculationStatus EquityCalculationStatus { get; set; } = IcsCalculationStatus.Complete;
    public IcsCalculationStatus RealEstateCalculationStatus { get; set; } = IcsCalculationStatus.Complete;
    public IcsCalculationStatus CurrencyCalculationStatus { get; set; } = IcsCalculationStatus.Complete;
    public string CreditExposureClass { get; set; } = "Not applicable";
    public string EquityCategory { get; set; } = "None";
    public string EquityListingMarket { get; set; } = string.Empty;
    public string EquityMarketClass { get; set; } = string.Empty;
    public string EquitySegment { get; set; } = "None";
    public double BaseValue { get; set; }
    public int? IcsRatingCategory { get; set; }
    /// <summary>
    /// Checks run in order: look-through first, then the non-credit case, then the stored category.
    /// For example, no look-through rows, CreditExposureClass "Not applicable" and EquitySegment
    /// "None" give "Not applicable". The same class with EquitySegment "Hybrid debt / preference
    /// shares" falls through and gives "RC3" when IcsRatingCategory is 3, or "Unrated" when it is
    /// null. The string comparisons are exact and case-sensitive, so they depend on the default
    /// literals used at the declarations of CreditExposureClass and EquitySegment.
    /// </summary>
    public string RatingCategoryDisplay => LookThroughCharges.Count > 0
        ? "Look-through"
        : CreditExposureClass == "Not applicable" && EquitySegment != "Hybrid debt / preference shares"
            ? "Not applicable"
            : IcsRatingCategory is { } value ? $"RC{value}" : "Unrated";
    /// <summary>
    /// Reads only RatingResolution.Category and ignores IcsRatingCategory, so it shows the
    /// automatically resolved category even when the selected category differs.
    /// </summary>
    public string AutomaticRatingCategoryDisplay => RatingResolution.Category is { } value ? $"RC{value}" : "Unrated";
    public IcsRatingResolution RatingResolution { get; set; } = new();
    public string RatingSelectionBasis { get; set; } = string.Empty;
    public bool NoLookThroughEquityApplied { get; set; }
    public string CreditMaturityBand { get; set; } = string.Empty;
    public string CreditRatingBasis { get; set; } = string.Empty;
    public string CreditFactorReference { get; set; } = string.Empty;
    public string CreditInputSource { get; set; } = string.Empty;
    public string CreditCalculationNote { get; set; } = string.Empty;
    public string ConcentrationConnectedGroup { get; set; } = string.Empty;
    public IcsCalculationStatus ConcentrationCalculationStatus { get; set; }
    public string ConcentrationPropertyGroup { get; set; } = string.Empty;
    public IcsCalculationStatus MarketCalculationStatus { get; set; }
    public IcsAssetInterestAuditRow InterestAudit { get; set; } = new();
    public IcsMortgageAuditRow MortgageAudit { get; set; } = new();
    public IcsNdsrAuditRow NdsrAudit { get; set; } = new();
    /// <summary>
    /// Signed counterparts of the interest losses above, kept alongside the non-negative figures
    /// that the Display* properties expose.
    /// </summary>
    public double InterestMeanReversionSignedLoss { get; set; }
    public double InterestUpSignedLoss { get; set; }
    public double InterestDownSignedLoss { get; set; }
    /// <summary>
    /// The four interest display values depend only on InterestAudit.Available, not on
    /// InterestCalculationStatus.
    /// </summary>
    public double? DisplayInterestMeanLoss => InterestAudit.Available ? InterestMeanReversionLoss : null;
    public double? DisplayInterestUpLoss => InterestAudit.Available ? InterestUpLoss : null;
    public double? DisplayInterestDownLoss => InterestAudit.Available ? InterestDownLoss : null;
    public double? DisplayInterestCharge => InterestAudit.Available ? InterestRateCharge : null;
    public double NdsrUpLoss { get; set; }
    public double NdsrDownLoss { get; set; }
    public double NdsrCharge { get; set; }
    public double? DisplayNdsrUpLoss => NdsrAudit.Available ? NdsrUpLoss : null;
    public double? DisplayNdsrDownLoss => NdsrAudit.Available ? NdsrDownLoss : null;
    public double? DisplayNdsrCharge => NdsrAudit.Available ? NdsrCharge : null;
    /// <summary>
    /// True when the credit status is Complete, or when an exposure exists and either a factor or
    /// look-through rows are present. For example, a status that is not Complete, CreditExposure
    /// 1000, no CreditFactor and one look-through row still gives true.
    /// </summary>
    public bool CreditAvailable => CreditCalculationStatus == IcsCalculationStatus.Complete || (CreditExposure.HasValue && (CreditFactor.HasValue || LookThroughCharges.Count > 0));
    public double? DisplayCreditCharge => CreditAvailable ? CreditCharge : null;
    /// <summary>
    /// Shows the total only when the interest, NDSR and credit checks all pass; the equity, real
    /// estate and currency statuses are not consulted here.
    /// </summary>
    public double? DisplayTotal => InterestAudit.Available && NdsrAudit.Available && CreditAvailable ? TotalUndiversifiedCharge : null;
}

/// <summary>
/// Per-liability result: curve assignment details, the current estimate and its projection audit,
/// the stressed values and the charges derived from them.
/// </summary>
public sealed class IcsLiabilityChargeResult
{
    public string LiabilityId { get; set; } = string.Empty;
    public string LiabilityName { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string CurveSetId { get; set; } = string.Empty;
    public string AssignmentKey { get; set; } = string.Empty;
    public string AssignmentEvidence { get; set; } = string.Empty;
    public IcsCalculationStatus AssignmentStatus { get; set; }
    public bool AssignmentConfirmed { get; set; }
    public string AssignmentSource { get; set; } = string.Empty;
    public string AssignmentNote { get; set; } = string.Empty;
    public string ValuationMethod { get; set; } = string.Empty;
    public string ProjectionAssumptions { get; set; } = string.Empty;
    /// <summary>
    /// One point per projection time step; see IcsLiabilityProjectionPoint.
    /// </summary>
    public List<IcsLiabilityProjectionPoint> ProjectionAudit { get; set; } = new();
    public IcsCalculationStatus CurrentEstimateStatus { get; set; }
    public IcsCalculationStatus InterestCalculationStatus { get; set; }
    public IcsCalculationStatus NdsrCalculationStatus { get; set; }
    public double InputBaseBel { get; set; }
    /// <summary>
    /// Current estimate minus the input BEL, for example 1050 − 1000 = 50; null while no current
    /// estimate is available.
    /// </summary>
    public double? CurrentEstimateDifference => CurrentEstimateAvailable ? CurrentEstimate - InputBaseBel : null;
    public bool UsesBelCalibration { get; set; }
    public double? CashflowScale { get; set; }
    public double? UnscaledCurrentEstimate { get; set; }
    public double? ClosingPolicies { get; set; }
    public double? DisplayCurrentEstimate => CurrentEstimateAvailable ? CurrentEstimate : null;
    public double? DisplayCurrencyCharge => CurrentEstimateAvailable ? CurrencyCharge : null;
    public bool InsuranceRiskAllocated { get; set; }
    /// <summary>
    /// Depends only on InsuranceRiskAllocated, not on CurrentEstimateAvailable, unlike the other
    /// display values of this record.
    /// </summary>
    public double? DisplayInsuranceRiskCharge => InsuranceRiskAllocated ? InsuranceRiskCharge : null;
    /// <summary>
    /// Unlike the asset record, availability here comes from whether all three stressed values are
    /// present rather than from an audit row's flag.
    /// </summary>
    public bool InterestAvailable => CurrentEstimateAvailable && MeanReversionValue.HasValue && InterestUpValue.HasValue && InterestDownValue.HasValue;
    /// <summary>
    /// Needs both NDSR stressed values as well as the current estimate; NdsrAudit.Available is not
    /// consulted.
    /// </summary>
    public bool NdsrAvailable => CurrentEstimateAvailable && NdsrUpValue.HasValue && NdsrDownValue.HasValue;
    public double? DisplayInterestMeanLoss => InterestAvailable ? InterestMeanReversionLoss : null;
    public double? DisplayInterestUpLoss => InterestAvailable ? InterestUpLoss : null;
    public double? DisplayInterestDownLoss => InterestAvailable ? InterestDownLoss : null;
    public double? DisplayInterestCharge => InterestAvailable ? InterestRateCharge : null;
    public double? DisplayNdsrUpLoss => NdsrAvailable ? NdsrUpLoss : null;
    public double? DisplayNdsrDownLoss => NdsrAvailable ? NdsrDownLoss : null;
    public double? DisplayNdsrCharge => NdsrAvailable ? NdsrCharge : null;
    /// <summary>
    /// Gate for every current-estimate, currency, interest and NDSR display value on this record.
    /// </summary>
    public bool CurrentEstimateAvailable { get; set; }
    /// <summary>
    /// The stressed liability values; a null in any of the three interest values makes
    /// InterestAvailable false.
    /// </summary>
    public double? MeanReversionValue { get; set; }
    public double? InterestUpValue { get; set; }
    public double? InterestDownValue { get; set; }
    public double? NdsrUpValue { get; set; }
    public double? NdsrDownValue { get; set; }
    public double? SignedInterestMeanReversionLoss { get; set; }
    public double? SignedInterestUpLoss { get; set; }
    public double? SignedInterestDownLoss { get; set; }
    public double CurrentEstimate { get; set; }
    public double ReinsuranceShare { get; set; }
    public double ReinsuranceRecoverable { get; set; }
    public IcsLiabilityBucket Bucket { get; set; }
    public double InterestMeanReversionLoss { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestRateCharge { get; set; }
    public double NdsrUpLoss { get; set; }
    public double NdsrDownLoss { get; set; }
    public double NdsrCharge { get; set; }
    public double CurrencyCharge { get; set; }
    public double InsuranceRiskCharge { get; set; }
    public IcsCalculationStatus CoverageStatus { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
    public IcsNdsrAuditRow NdsrAudit { get; set; } = new();
}

/// <summary>
/// One time step of a liability cash-flow projection; the properties are init-only, so a point
/// cannot be changed after it is built.
/// </summary>
public sealed class IcsLiabilityProjectionPoint
{
    public string LiabilityId { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    public double TimeYears { get; init; }
    public double OpeningPolicies { get; init; }
    public double ClosingPolicies { get; init; }
    public double Deaths { get; init; }
    public double Lapses { get; init; }
    public double SurvivalBenefits { get; init; }
    public double DeathBenefits { get; init; }
    public double Expenses { get; init; }
    public double Premiums { get; init; }
    public double Surrenders { get; init; }
    public double OptionProxy { get; init; }
    public double Claims { get; init; }
    public double OpeningClaimsBudget { get; init; }
    public double ClosingClaimsBudget { get; init; }
    public double LinkedAdjustment { get; init; }
    public double AccountValuePerPolicy { get; init; }
    public double ForwardRate { get; init; }
    public double CreditedRate { get; init; }
    public double IndexationRate { get; init; }
    public double Charges { get; init; }
    public double GuaranteeAndParticipation { get; init; }
    public double TerminalBonusPerPolicy { get; init; }
    /// <summary>
    /// Benefits, expenses, surrenders, option proxy, claims and the linked adjustment, less
    /// premiums. For example, survival benefits 10, death benefits 5, expenses 2 and premiums 20,
    /// with everything else 0, give −3, which is a net inflow. The claims budget fields, the rates
    /// and the per-policy values are not part of the sum.
    /// </summary>
    public double GrossOutflow => SurvivalBenefits + DeathBenefits + Expenses + Surrenders + OptionProxy + Claims - Premiums + LinkedAdjustment;
}

/// <summary>
/// Per-derivative result, with separate audit rows for interest, credit and NDSR.
/// </summary>
public sealed class IcsDerivativeChargeResult
{
    public string DerivativeId { get; set; } = string.Empty;
    public string DerivativeName { get; set; } = string.Empty;
    public double NdsrUpLoss { get; set; }
    public double NdsrDownLoss { get; set; }
    public double NdsrCharge { get; set; }
    public double? DisplayNdsrUpLoss => NdsrAudit.Available ? NdsrUpLoss : null;
    public double? DisplayNdsrDownLoss => NdsrAudit.Available ? NdsrDownLoss : null;
    public double? DisplayNdsrCharge => NdsrAudit.Available ? NdsrCharge : null;
    public double BaseValue { get; set; }
    public double InterestMeanReversionLoss { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestRateCharge { get; set; }
    public double? DisplayInterestMeanLoss => InterestAudit.Available ? InterestMeanReversionLoss : null;
    public double? DisplayInterestUpLoss => InterestAudit.Available ? InterestUpLoss : null;
    public double? DisplayInterestDownLoss => InterestAudit.Available ? InterestDownLoss : null;
    public double? DisplayInterestCharge => InterestAudit.Available ? InterestRateCharge : null;
    public string EquitySegment { get; set; } = "None";
    public double EquityLevelCharge { get; set; }
    public double EquityVolatilityCharge { get; set; }
    public double EquityCharge { get; set; }
    public double CurrencyCharge { get; set; }
    public double CreditCharge { get; set; }
    /// <summary>
    /// Taken directly from CreditAudit.Charge, so setting CreditCharge alone does not change what
    /// is displayed.
    /// </summary>
    public double? DisplayCreditCharge => CreditAudit.Charge;
    public double ConcentrationCharge { get; set; }
    public double TotalUndiversifiedCharge { get; set; }
    /// <summary>
    /// Needs the interest, credit and NDSR audit rows all to report availability.
    /// </summary>
    public double? DisplayTotal => InterestAudit.Available && CreditAudit.Available && NdsrAudit.Available ? TotalUndiversifiedCharge : null;
    public IcsCalculationStatus CoverageStatus { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
    public IcsDerivativeInterestAuditRow InterestAudit { get; set; } = new();
    public IcsDerivativeCreditAuditRow CreditAudit { get; set; } = new();
    public IcsNdsrAuditRow NdsrAudit { get; set; } = new();
}

/// <summary>
/// Per-SFT result: rate deltas and signed losses for interest, and the build-up of credit exposure
/// through collateral and haircut to the factor.
/// </summary>
public sealed class IcsSftChargeResult
{
    public string TransactionId { get; set; } = string.Empty;
    public string TransactionName { get; set; } = string.Empty;
    public double BaseValue { get; set; }

    /// <summary>
    /// Set directly rather than derived, unlike the liability record's computed flag.
    /// </summary>
    public bool InterestAvailable { get; set; }
    public double? InterestDurationYears { get; set; }
    public double? MeanRateDelta { get; set; }
    public double? UpRateDelta { get; set; }
    public double? DownRateDelta { get; set; }
    public double? SignedMeanLoss { get; set; }
    public double? SignedUpLoss { get; set; }
    public double? SignedDownLoss { get; set; }
    public double InterestMeanReversionLoss { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestRateCharge { get; set; }
    public double CurrencyCharge { get; set; }

    public bool CreditAvailable { get; set; }
    /// <summary>
    /// Needs both the CreditAvailable flag and a Complete credit status; either one alone gives
    /// null.
    /// </summary>
    public double? DisplayCreditCharge => CreditAvailable && CreditCalculationStatus == IcsCalculationStatus.Complete
        ? CreditCharge
        : null;
    public IcsCalculationStatus CreditCalculationStatus { get; set; }
    public int? CreditRatingCategory { get; set; }
    public string CreditExposureClass { get; set; } = string.Empty;
    public double? CreditGrossExposure { get; set; }
    public double? CreditCollateralValue { get; set; }
    public double? CreditCollateralHaircut { get; set; }
    public double? CreditRecognisedCollateral { get; set; }
    /// <summary>
    /// Exposure after recognised collateral, alongside the gross, collateral, haircut and
    /// recognised amounts that lead to it.
    /// </summary>
    public double? CreditNetExposure { get; set; }
    public double? CreditEffectiveMaturityYears { get; set; }
    public string CreditMaturityBand { get; set; } = string.Empty;
    public double? CreditFactor { get; set; }
    public string CreditFactorReference { get; set; } = string.Empty;
    public string CreditNote { get; set; } = string.Empty;
    public double CreditCharge { get; set; }
    public double ConcentrationCharge { get; set; }
    public double TotalUndiversifiedCharge { get; set; }
    public double? DisplayTotal => null;
    public IcsCalculationStatus CoverageStatus { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// One row per counterparty concentration group, with the net and excess exposure, the equity and
/// credit charges before diversification, and the charge allocated to the group.
/// </summary>
public sealed class IcsConcentrationCounterpartyResult
{
    public string Group { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public double NetExposure { get; set; }
    public double EquityChargeBeforeDiversification { get; set; }
    public double CreditChargeBeforeDiversification { get; set; }
    public double ExcessExposure { get; set; }
    public double RiskWeightNumerator { get; set; }
    public double AllocatedCharge { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row per property concentration group, comparing the net exposure with a threshold amount to
/// get the excess and the charge.
/// </summary>
public sealed class IcsConcentrationPropertyResult
{
    public string PropertyGroup { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public double NetExposure { get; set; }
    public double ThresholdAmount { get; set; }
    public double ExcessExposure { get; set; }
    public double Charge { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Total for one risk module, with its method, status and component breakdown; UsesSuppliedTotal
/// records whether Amount came from a supplied figure.
/// </summary>
public sealed class IcsModuleResult
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public double Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public IcsCalculationStatus Status { get; set; }
    public string Note { get; set; } = string.Empty;
    public bool UsesSuppliedTotal { get; set; }
    public List<IcsChargeComponentResult> Components { get; set; } = new();
}

/// <summary>
/// One line of a module's breakdown: exposure, stress and resulting amount.
/// </summary>
public sealed class IcsChargeComponentResult
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public IcsCalculationStatus Status { get; set; }
    public double Exposure { get; set; }
    public double Stress { get; set; }
    public double Amount { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Coverage issue raised against a record; Severity defaults to "Warning" when not set.
/// </summary>
public sealed class IcsCoverageIssue
{
    public IcsIssuePurpose Purpose { get; set; }
    public string Code { get; set; } = string.Empty;
    public string ShortMessage { get; set; } = string.Empty;
    public string[] NativeScopes { get; set; } = Array.Empty<string>();
    public string Severity { get; set; } = "Warning";
    public string Area { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Credit inputs for an SFT. Every nullable field and both flags start unset, and ExposureClass
/// starts as "Corporate".
/// </summary>
public sealed class IcsSftCreditSettings
{
    public int? RatingCategory { get; set; }
    public string ExposureClass { get; set; } = "Corporate";
    public bool InDefault { get; set; }
    public double? ExposureAmountBase { get; set; }
    public double? CollateralValueBase { get; set; }
    public double? CollateralHaircut { get; set; }
    public bool CollateralEligible { get; set; }
    public double? EffectiveMaturityYears { get; set; }
    public DateTime? AsOfDate { get; set; }
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// True as soon as any field differs from its default. ExposureClass is compared without regard
    /// to case, so "corporate" still counts as not supplied, and a Source of only whitespace also
    /// counts as not supplied. JsonIgnore keeps this derived flag out of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSupplied => RatingCategory.HasValue
        || InDefault
        || ExposureAmountBase.HasValue
        || CollateralValueBase.HasValue
        || CollateralHaircut.HasValue
        || CollateralEligible
        || EffectiveMaturityYears.HasValue
        || AsOfDate.HasValue
        || !string.Equals(ExposureClass, "Corporate", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(Source);

    /// <summary>
    /// Shallow clone; every field is a value type, a nullable value type or an immutable string, so
    /// editing the copy's properties leaves the original unchanged.
    /// </summary>
    public IcsSftCreditSettings Copy() => (IcsSftCreditSettings)MemberwiseClone();
}
