/*
 * Declares the NAIC capital vocabulary: formula types, products, risk and capital line kinds,
 * asset classes and treatments, entity items, factor pack states and projection choices. No enum
 * sets explicit values, so each is numbered from zero in declaration order and an unset field
 * holds its first member. Types that share member names are still separate numbered lists and must
 * be mapped to one another by name.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// NotCalculated is zero, so a status that was never assigned reads as not calculated rather than
/// partial.
/// </summary>
public enum NaicCalculationStatus { NotCalculated, Partial, Complete }

public enum NaicRbcFormulaType
{
    LifeFraternal,
    PropertyCasualty,
    Health
}

/// <summary>
/// Thirty-three products grouped by name prefix: Life and Annuity entries are 0 to 6,
/// SeparateAccount 7, Health 8 to 13, and Pc 14 to 32.
/// </summary>
public enum NaicProduct
{
    LifeIndividualTerm,
    LifeIndividualPermanent,
    LifeIndividualUniversal,
    LifeGroupTerm,
    LifeGroupPermanent,
    AnnuityPayout,
    AnnuityDeferred,
    SeparateAccount,
    HealthComprehensiveMedical,
    HealthMedicareSupplement,
    HealthDentalVision,
    HealthDisabilityIncome,
    HealthLongTermCare,
    HealthOther,
    PcHomeowners,
    PcPrivatePassengerAuto,
    PcCommercialAuto,
    PcWorkersCompensation,
    PcCommercialMultiPeril,
    PcMedicalProfessionalOccurrence,
    PcMedicalProfessionalClaimsMade,
    PcSpecialLiability,
    PcOtherLiability,
    PcFidelitySurety,
    PcSpecialProperty,
    PcAutoPhysicalDamage,
    PcOther,
    PcFinancialMortgageGuaranty,
    PcInternational,
    PcReinsuranceProperty,
    PcReinsuranceLiability,
    PcProductsLiability,
    PcWarranty
}

/// <summary>
/// NotApplicable is 3, above High at 2, so an ordering test such as risk &gt;= High also picks up
/// NotApplicable.
/// </summary>
public enum NaicInterestRateRisk { Low, Medium, High, NotApplicable }

/// <summary>
/// Nine components numbered 0 to 8; NaicPcRiskComponent has seven and NaicHealthRiskComponent five,
/// and as distinct types none converts to another without a cast.
/// </summary>
public enum NaicRiskComponent
{
    C0,
    C1o,
    C1cs,
    C2,
    C3a,
    C3b,
    C3c,
    C4a,
    C4b
}

public enum NaicPcRiskComponent
{
    R0,
    R1,
    R2,
    R3,
    R4,
    R5,
    Rcat
}

public enum NaicHealthRiskComponent
{
    H0,
    H1,
    H2,
    H3,
    H4
}

/// <summary>
/// DeferredTaxAssetCompany is 12 here, 14 in NaicPcCapitalLineType and 6 in
/// NaicHealthCapitalLineType, so moving a line between these types by integer cast selects a
/// different line; match on the member name instead.
/// </summary>
public enum NaicCapitalLineType
{
    CapitalAndSurplus,
    AssetValuationReserve,
    DividendsApportioned,
    DividendsNotYetApportioned,
    HedgingFairValueAdjustment,
    SubsidiaryAssetValuationReserve,
    SubsidiaryDividendLiability,
    NonAdmittedInsuranceAffiliateCarryingValue,
    NonTabularDiscountAndAlienInsuranceSubsidiary,
    SurplusNotes,
    CapitalNotesBeforeLimitation,
    ReinsuranceRbcShortfall,
    DeferredTaxAssetCompany,
    DeferredTaxLiabilityCompany,
    DeferredTaxAssetSubsidiary,
    DeferredTaxLiabilitySubsidiary
}

public enum NaicPcCapitalLineType
{
    CapitalAndSurplus,
    NonTabularDiscountLosses,
    NonTabularDiscountExpenses,
    MedicalLossTabularDiscount,
    MedicalExpenseTabularDiscount,
    SubsidiaryNonTabularDiscountLosses,
    SubsidiaryNonTabularDiscountExpenses,
    SubsidiaryMedicalLossTabularDiscount,
    SubsidiaryMedicalExpenseTabularDiscount,
    SubsidiaryAssetValuationReserve,
    SubsidiaryDividendLiability,
    NonAdmittedInsuranceAffiliateCarryingValue,
    SurplusNotes,
    CapitalNotesBeforeLimitation,
    DeferredTaxAssetCompany,
    DeferredTaxLiabilityCompany,
    DeferredTaxAssetSubsidiary,
    DeferredTaxLiabilitySubsidiary
}

/// <summary>
/// NotApplicable is the zero value, so an unset treatment means not applicable rather than fully
/// admitted.
/// </summary>
public enum NaicAdmissionTreatment
{
    NotApplicable,
    FullyAdmitted,
    PartiallyAdmitted,
    NonAdmitted
}

public enum NaicAffiliateCalculationType
{
    RbcFiler,
    PubliclyTradedRbcFiler,
    InvestmentSubsidiaryLookThrough,
    FactorBased
}

/// <summary>
/// SimpleFactor is zero here and in NaicFormulaCalculationMethod, but the later members differ, so
/// values of the two types don't line up past zero.
/// </summary>
public enum NaicAssetCalculationMethod
{
    SimpleFactor,
    Mortgage,
    RealEstate,
    Affiliate,
    PortfolioAdjustment,
    Concentration,
    HedgeCredit
}

/// <summary>
/// Twenty-six asset types numbered 0 to 25; the mortgage kinds are 5 to 7 and 25, and real estate 8
/// and 22, so group them by member rather than by numeric range.
/// </summary>
public enum NaicAssetType
{
    Bond,
    BondUsGovernmentExempt,
    PreferredStock,
    CommonStockPublic,
    CommonStockPrivate,
    MortgageCommercial,
    MortgageResidential,
    MortgageInsured,
    RealEstate,
    OtherInvestedFixedIncome,
    OtherInvestedEquity,
    CashAndShortTerm,
    ContractLoan,
    AffiliateNonInsurance,
    AffiliateInsurance,
    SeparateAccount,
    ReinsuranceRecoverable,
    OtherReceivable,
    DeferredTaxAsset,
    NonAdmittedAsset,
    OtherAdmittedAsset,
    ResidualTranche,
    RealEstateScheduleBa,
    CollateralLoan,
    MoneyMarketFund,
    MortgageScheduleBa
}

/// <summary>
/// Boolean is 4, the last value; Amount, the zero value, is the default kind.
/// </summary>
public enum NaicEntityItemKind
{
    Amount,
    SignedAmount,
    OptionalAmount,
    Rate,
    Boolean
}

/// <summary>
/// ScaleWithAdmittedAssets is the default for an unset projection.
/// </summary>
public enum NaicEntityItemProjection
{
    ScaleWithAdmittedAssets,
    HoldOpeningAmount
}

/// <summary>
/// Draft is zero, so an unset pack status reads as Draft.
/// </summary>
public enum NaicFactorPackStatus { Draft, Approved, Retired }

public enum NaicFormulaCalculationMethod
{
    SimpleFactor,
    ProgressiveTierFactor,
    ProRataTierFactor,
    DirectCharge
}

public enum NaicFormulaLineCategory
{
    InsuranceMortality,
    InsuranceLongevity,
    InsuranceHealth,
    InsurancePremiumStabilization,
    InterestRate,
    HealthCredit,
    Market,
    BusinessPremium,
    BusinessLiability,
    HealthAdministrative
}

public enum NaicHealthCapitalLineType
{
    CapitalAndSurplus,
    LifeSubsidiaryAssetValuationReserve,
    LifeSubsidiaryDividendLiability,
    PropertyCasualtySubsidiaryTabularDiscounts,
    PropertyCasualtySubsidiaryNonTabularDiscounts,
    NonAdmittedInsuranceAffiliateCarryingValue,
    DeferredTaxAssetCompany,
    DeferredTaxLiabilityCompany,
    DeferredTaxAssetSubsidiary,
    DeferredTaxLiabilitySubsidiary
}

public enum NaicHealthComponentLineType
{
    OffBalanceSheetItems,
    DirectlyOwnedHealthCompanies,
    DirectlyOwnedPropertyCasualtyAffiliates,
    DirectlyOwnedLifeAffiliates,
    IndirectlyOwnedHealthCompanies,
    IndirectlyOwnedPropertyCasualtyAffiliates,
    IndirectlyOwnedLifeAffiliates,
    DirectAffiliatedAlienInsurers,
    IndirectAffiliatedAlienInsurers,
    HoldingCompanyExcess,
    InvestmentSubsidiary,
    UpstreamAffiliate,
    DirectHealthAffiliateNotSubjectToRbc,
    DirectPropertyCasualtyAffiliateNotSubjectToRbc,
    DirectLifeAffiliateNotSubjectToRbc,
    AffiliatedNonInsurer,
    FixedIncomeAssets,
    ReplicationAndMandatoryConvertibleSecurities,
    UnaffiliatedPreferredStock,
    UnaffiliatedCommonStockAndAffiliateMarketValueExcess,
    PropertyAndEquipment,
    AssetConcentration,
    NetUnderwritingRisk,
    OtherUnderwritingRisk,
    DisabilityIncome,
    LongTermCare,
    LimitedBenefitPlans,
    PremiumStabilizationReserve,
    TotalReinsuranceRbc,
    IntermediariesCreditRiskRbc,
    TotalOtherReceivablesRbc,
    AdministrativeExpenseRbc,
    NonUnderwrittenAndLimitedRiskBusinessRbc,
    PremiumsSubjectToGuarantyFundAssessments,
    ExcessiveGrowthRbc
}

/// <summary>
/// LineItems is the zero value and the default input mode.
/// </summary>
public enum NaicInputMode { LineItems, Workpapers }

public enum NaicPcComponentLineType
{
    R0Total,
    R1Total,
    R2Total,
    OtherCreditRbc,
    ReinsuranceRecoverableRbc,
    HealthCreditRisk,
    ExcessivePremiumGrowthReserve,
    AccidentHealthClaimsReserve,
    ExcessivePremiumGrowthWrittenPremium,
    NetHealthPremiumRbc,
    HealthStabilizationReserve,
    CatastropheRisk
}

/// <summary>
/// ScaleOpening is the default projection method.
/// </summary>
public enum NaicProjectionMethod { ScaleOpening, DirectAmount }

public enum NaicStatutoryBalanceSheetLineType
{
    Asset,
    DeferredTaxAsset,
    InsuranceAffiliateAsset,
    ReserveLiability,
    OtherLiability,
    AssetValuationReserve,
    InterestMaintenanceReserve,
    DeferredTaxLiability,
    CapitalAndSurplus
}
