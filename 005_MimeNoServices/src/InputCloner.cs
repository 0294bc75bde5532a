/*
 * Makes copies of asset, derivative, securities financing transaction and liability input models,
 * so a model can be duplicated or edited without changing the source. Each public method takes a
 * source and an optional newIdentity flag. Without the flag the copy keeps the source's Id and
 * Name. With it, the copy gets a short random Id and a "Copy of" name. Nested parts are copied in
 * different ways: derivative legs, broader terms and Cds constituents through private helpers,
 * ratings and Ics blocks through their own Copy methods, and liability insurance terms through a
 * JSON round trip. All other members are assigned straight from the source.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using MimeNo.Models;
namespace MimeNo.Services;

/// <summary>
/// Holds no state. Each method reads only its source argument and returns a newly constructed
/// object, so the methods can be called in any order and independently of one another.
/// </summary>
public static class InputCloner
{
    /// <summary>
    /// With newIdentity true, Id becomes the first eight characters of a new GUID in "N" format (32
    /// lowercase hex digits with no hyphens), for example "3f9a1c07". Name becomes "Copy of Bond A"
    /// for a source named "Bond A". With newIdentity false, both values are copied unchanged, so
    /// the clone can stand in for the source under the same key.
    /// </summary>
    public static AssetInput CloneAsset(AssetInput source, bool newIdentity = false)
    {
        // The initializer copies the source's properties one by one, with one exception: the
        // clone's CicCode is set from the source's EffectiveCicCode, not from its CicCode, so the
        // copy stores whatever effective code the source had when it was cloned. Ratings is a new
        // ObservableCollection filled with each rating's Copy() result in the source's order.
        // Adding or removing ratings on the clone therefore leaves the source's collection
        // unchanged.
        var clone = new AssetInput
        {
            Id = newIdentity ? Guid.NewGuid().ToString("N").Substring(0, 8) : source.Id,
            Name = newIdentity ? $"Copy of {source.Name}" : source.Name,
            Issuer = source.Issuer,
            IssuerGroup = source.IssuerGroup,
            IssuerCountry = source.IssuerCountry,
            IssuerType = source.IssuerType,
            EquityReleaseBorrowerAge = source.EquityReleaseBorrowerAge,
            EquityReleaseJointLife = source.EquityReleaseJointLife,
            EquityReleaseDefermentRate = source.EquityReleaseDefermentRate,
            EquityReleasePropertyVolatility = source.EquityReleasePropertyVolatility,
            PropertyType = source.PropertyType,
            PropertyUse = source.PropertyUse,
            MortgageBorrower = source.MortgageBorrower,
            MortgageOccupancy = source.MortgageOccupancy,
            MortgageInsurance = source.MortgageInsurance,
            SecuritisationGuarantee = source.SecuritisationGuarantee,
            AssetClass = source.AssetClass,
            CicCode = source.EffectiveCicCode,
            ConcentrationTreatment = source.ConcentrationTreatment,
            ConcentrationNotes = source.ConcentrationNotes,
            UseLongTermEquityTreatment = source.UseLongTermEquityTreatment,
            LongTermEquityEligibleFraction = source.LongTermEquityEligibleFraction,
            LongTermEquityPortfolioId = source.LongTermEquityPortfolioId,
            LongTermEquityEvidence = source.LongTermEquityEvidence,
            AlvirioEquityType = source.AlvirioEquityType,
            AlvirioMortgagePropertyValue = source.AlvirioMortgagePropertyValue,
            MaPortfolio = source.MaPortfolio,
            MaSector = source.MaSector,
            MaRating = source.MaRating,
            MaHighlyPredictable = source.MaHighlyPredictable,
            MaHpcfAdditionBp = source.MaHpcfAdditionBp,
            Currency = source.Currency,
            MarketValue = source.MarketValue,
            InterestRateSensitive = source.InterestRateSensitive,
            Notional = source.Notional,
            DirtyPricePer100 = source.DirtyPricePer100,
            CleanPricePer100 = source.CleanPricePer100,
            AccruedInterestPer100 = source.AccruedInterestPer100,
            PriceQuoteBasis = source.PriceQuoteBasis,
            DayCountConvention = source.DayCountConvention,
            BusinessDayConvention = source.BusinessDayConvention,
            SettlementDays = source.SettlementDays,
            FinancialCentre = source.FinancialCentre,
            AdditionalHolidayDates = source.AdditionalHolidayDates,
            AdditionalBusinessDates = source.AdditionalBusinessDates,
            ExCouponConvention = source.ExCouponConvention,
            ExCouponBusinessDays = source.ExCouponBusinessDays,
            EndOfMonthRule = source.EndOfMonthRule,
            AccrualStartDate = source.AccrualStartDate,
            NextCouponDate = source.NextCouponDate,
            MaturityYears = source.MaturityYears,
            CouponRate = source.CouponRate,
            CouponFrequency = source.CouponFrequency,
            AnnualPrepayment = source.AnnualPrepayment,
            AnnualAmortisation = source.AnnualAmortisation,
            IsFloating = source.IsFloating,
            FloatingMargin = source.FloatingMargin,
            CouponRampUp = source.CouponRampUp,
            ValuationSpread = source.ValuationSpread,
            AutoCalibrateSpread = source.AutoCalibrateSpread,
            Cqs = source.Cqs,
            AlvirioRatingOverride = source.AlvirioRatingOverride,
            AlvirioCqsOverride = source.AlvirioCqsOverride,
            YieldToMaturityOverride = source.YieldToMaturityOverride,
            MacaulayDurationOverride = source.MacaulayDurationOverride,
            ModifiedDurationOverride = source.ModifiedDurationOverride,
            SecuritisationResidual = source.SecuritisationResidual,
            SecuritisationDueDiligenceBreach = source.SecuritisationDueDiligenceBreach,
            SpreadDurationOverride = source.SpreadDurationOverride,
            EffectiveDurationOverride = source.EffectiveDurationOverride,
            ConvexityOverride = source.ConvexityOverride,
            PrepaymentRateSensitivity = source.PrepaymentRateSensitivity,
            CurrentIndexFixing = source.CurrentIndexFixing,
            FloatingProjectionCurve = source.FloatingProjectionCurve,
            RateOptionVolatility = source.RateOptionVolatility,
            InflationOptionVolatility = source.InflationOptionVolatility,
            StructuredOptionVolatility = source.StructuredOptionVolatility,
            PrepaymentRamp = source.PrepaymentRamp,
            PrepaymentSeasoningMonths = source.PrepaymentSeasoningMonths,
            Ratings = new ObservableCollection<AssetRatingInput>(source.Ratings.Select(x => x.Copy())),
            SpreadTreatment = source.SpreadTreatment,
            RiskAdjustedCollateralRatio = source.RiskAdjustedCollateralRatio,
            CounterpartySolvencyRatio = source.CounterpartySolvencyRatio,
            ValuationCashflowSource = source.ValuationCashflowSource,
            FirstIssueDate = source.FirstIssueDate,
            MaturityDate = source.MaturityDate,
            InflationIndexType = source.InflationIndexType,
            IndexationLagMonths = source.IndexationLagMonths,
            BaseReferenceIndex = source.BaseReferenceIndex,
            IndexRatioRoundingDecimals = source.IndexRatioRoundingDecimals,
            CashflowRoundingDecimals = source.CashflowRoundingDecimals,
            CashflowRoundingMode = source.CashflowRoundingMode,
            SecuritisationStructureId = source.SecuritisationStructureId,
            InvestedTrancheId = source.InvestedTrancheId,
            SecuritisationSubCategory = source.SecuritisationSubCategory,
            FundId = source.FundId,
            LinkedLiabilityId = source.LinkedLiabilityId,
            LookThroughOnly = source.LookThroughOnly,
            LoanSubtype = source.LoanSubtype,
            LoanCicCode = source.LoanCicCode,
            LoanRepaymentType = source.LoanRepaymentType,
            LoanInterestOnlyMonths = source.LoanInterestOnlyMonths,
            LoanAnnualDefaultRate = source.LoanAnnualDefaultRate,
            LoanRecoveryRate = source.LoanRecoveryRate,
            LoanRecoveryLagMonths = source.LoanRecoveryLagMonths,
            LoanServicingFeeRate = source.LoanServicingFeeRate,
            LoanPikRate = source.LoanPikRate,
            LoanRateFloor = source.LoanRateFloor,
            LoanRateCap = source.LoanRateCap,
            LoanCollateralType = source.LoanCollateralType,
            LoanCollateralValue = source.LoanCollateralValue,
            LoanSeniority = source.LoanSeniority,
            LoanPriorRankingDebt = source.LoanPriorRankingDebt,
            LoanDebtServiceCoverage = source.LoanDebtServiceCoverage,
            LoanUndrawnCommitment = source.LoanUndrawnCommitment,
            LoanCommitmentFeeRate = source.LoanCommitmentFeeRate,
            LoanAvailabilityEndDate = source.LoanAvailabilityEndDate,
            LoanCommitmentCancellable = source.LoanCommitmentCancellable,
            LoanAdvanceRate = source.LoanAdvanceRate,
            LoanEligibleCollateral = source.LoanEligibleCollateral,
            LoanCallProtectionEndDate = source.LoanCallProtectionEndDate,
            LoanPrepaymentPenalty = source.LoanPrepaymentPenalty,
            LoanPikToggleShare = source.LoanPikToggleShare,
            LoanRecourse = source.LoanRecourse,
            LinkedLoanId = source.LinkedLoanId,
            LoanRecoveryRateFromSeniority = source.LoanRecoveryRateFromSeniority,
            StructuredSubtype = source.StructuredSubtype,
            StructuredCicCode = source.StructuredCicCode,
            StructuredSeniority = source.StructuredSeniority,
            StructuredOptionType = source.StructuredOptionType,
            StructuredFirstOptionDate = source.StructuredFirstOptionDate,
            StructuredOptionFrequencyMonths = source.StructuredOptionFrequencyMonths,
            StructuredOptionPricePer100 = source.StructuredOptionPricePer100,
            StructuredStepUpDate = source.StructuredStepUpDate,
            StructuredStepUpRate = source.StructuredStepUpRate,
            StructuredPikRate = source.StructuredPikRate,
            StructuredIsPerpetual = source.StructuredIsPerpetual,
            StructuredProjectionHorizonYears = source.StructuredProjectionHorizonYears,
            StructuredUnderlyingRiskType = source.StructuredUnderlyingRiskType,
            StructuredUnderlyingCurrency = source.StructuredUnderlyingCurrency,
            StructuredUnderlyingSpot = source.StructuredUnderlyingSpot,
            StructuredUnderlyingInitialLevel = source.StructuredUnderlyingInitialLevel,
            StructuredUnderlyingVolatility = source.StructuredUnderlyingVolatility,
            StructuredUnderlyingDividendYield = source.StructuredUnderlyingDividendYield,
            StructuredConversionRatio = source.StructuredConversionRatio,
            StructuredParticipationRate = source.StructuredParticipationRate,
            StructuredPayoffCapRate = source.StructuredPayoffCapRate,
            StructuredReferenceAnnualDefaultRate = source.StructuredReferenceAnnualDefaultRate,
            StructuredReferenceRecoveryRate = source.StructuredReferenceRecoveryRate,
            StructuredReferenceLossParticipation = source.StructuredReferenceLossParticipation,
            StructuredUnderlyingDeltaExposureOverride = source.StructuredUnderlyingDeltaExposureOverride,
            AlternativeSubtype = source.AlternativeSubtype,
            AlternativeCicCode = source.AlternativeCicCode,
            AlternativeWrapperType = source.AlternativeWrapperType,
            AlternativeLookThroughAvailable = source.AlternativeLookThroughAvailable,
            AlternativeLiquidityTier = source.AlternativeLiquidityTier,
            AlternativeNoticeDays = source.AlternativeNoticeDays,
            AlternativeLockUpMonths = source.AlternativeLockUpMonths,
            AlternativeValuationFrequency = source.AlternativeValuationFrequency,
            AlternativeLeverageRatio = source.AlternativeLeverageRatio,
            AlternativeNavAsOfDate = source.AlternativeNavAsOfDate,
            AlternativeTriggerType = source.AlternativeTriggerType,
            AlternativePeril = source.AlternativePeril,
            AlternativeRegion = source.AlternativeRegion,
            AlternativeCatastropheModule = source.AlternativeCatastropheModule,
            AlternativeAnnualTriggerProbability = source.AlternativeAnnualTriggerProbability,
            AlternativePrincipalLossGivenTrigger = source.AlternativePrincipalLossGivenTrigger,
            AlternativeRegulatoryStressLossFraction = source.AlternativeRegulatoryStressLossFraction,
            AlternativeType2EquityStressOverride = source.AlternativeType2EquityStressOverride,
            AlternativeUnderlyingRiskDescription = source.AlternativeUnderlyingRiskDescription
        };
        // Only for a new identity, each rating in the clone's collection has IcsRatingUseConfirmed
        // and IcsInvestmentGradeTransferConfirmed set to false. A duplicated asset therefore
        // starts with both confirmations unset, while a same-identity clone keeps the source's
        // values. This step must follow the initializer, because the clone's Ratings collection
        // exists only once the initializer has run.
        if (newIdentity)
            foreach (var rating in clone.Ratings)
            {
                rating.IcsRatingUseConfirmed = false;
                rating.IcsInvestmentGradeTransferConfirmed = false;
            }
        // The calculated credit-quality results (rating, rating source, CQS, derivation rule and
        // mapped band) are passed to SetDerivedCreditQuality instead of being set in the
        // initializer. They are taken as already computed on the source and are not recomputed
        // here. They are carried over even when newIdentity has just cleared the rating
        // confirmations.
        clone.SetDerivedCreditQuality(
            source.CalculatedAlvirioRating,
            source.CalculatedAlvirioRatingSource,
            source.CalculatedCqs,
            source.RatingDerivationRule,
            source.MappedRatingBand);
        // The calculated yield to maturity, Macaulay, modified and effective durations, and
        // convexity are passed through SetDerivedAnalytics unchanged. The clone therefore reports
        // the same analytics the source held at the moment of cloning.
        clone.SetDerivedAnalytics(
            source.CalculatedYieldToMaturity,
            source.CalculatedMacaulayDuration,
            source.CalculatedModifiedDuration,
            source.CalculatedEffectiveDuration,
            source.CalculatedConvexity);
        return clone;
    }

    /// <summary>
    /// Copies a derivative input using the same Id and Name rule as CloneAsset. Leg1 and Leg2 go
    /// through CloneDerivativeLeg, BroaderTerms through CloneBroaderDerivativeTerms, and each
    /// constituent through CloneCdsConstituent into a new collection. IcsNdsr and IcsCredit use
    /// their Copy methods. None of these sources is null-checked. Leg1, Leg2, BroaderTerms, IcsNdsr
    /// and IcsCredit must be non-null or a NullReferenceException follows. A null Constituents
    /// makes Select throw ArgumentNullException. HedgedExposureIds is assigned directly, not
    /// through a copying helper.
    /// </summary>
    public static DerivativeInput CloneDerivative(DerivativeInput source, bool newIdentity = false) => new DerivativeInput
    {
        Id = newIdentity ? Guid.NewGuid().ToString("N").Substring(0, 8) : source.Id,
        Name = newIdentity ? $"Copy of {source.Name}" : source.Name,
        DerivativeType = source.DerivativeType,
        Counterparty = source.Counterparty,
        CurrentMtmBase = source.CurrentMtmBase,
        MaturityYears = source.MaturityYears,
        MaturityDate = source.MaturityDate,
        StartDate = source.StartDate,
        Notes = source.Notes,
        Leg1 = CloneDerivativeLeg(source.Leg1),
        Leg2 = CloneDerivativeLeg(source.Leg2),
        ProtectionDirection = source.ProtectionDirection,
        CdsCurrency = source.CdsCurrency,
        CdsNotional = source.CdsNotional,
        ContractCouponBps = source.ContractCouponBps,
        MarketSpreadBps = source.MarketSpreadBps,
        HazardRate = source.HazardRate,
        RecoveryRate = source.RecoveryRate,
        CdsPaymentFrequency = source.CdsPaymentFrequency,
        AccrualOnDefault = source.AccrualOnDefault,
        ReferenceEntity = source.ReferenceEntity,
        Defaulted = source.Defaulted,
        DefaultDate = source.DefaultDate,
        RealizedRecovery = source.RealizedRecovery,
        IndexFamily = source.IndexFamily,
        IndexSeries = source.IndexSeries,
        IndexVersion = source.IndexVersion,
        UnderlyingCreditQualityStep = source.UnderlyingCreditQualityStep,
        Article180ExemptUnderlying = source.Article180ExemptUnderlying,
        IsRiskMitigationPolicy = source.IsRiskMitigationPolicy,
        BasisRiskImmaterial = source.BasisRiskImmaterial,
        HedgedExposureIds = source.HedgedExposureIds,
        IcsNdsr = source.IcsNdsr.Copy(),
        IcsCredit = source.IcsCredit.Copy(),
        Constituents = new ObservableCollection<CdsConstituentInput>(
            source.Constituents.Select(CloneCdsConstituent)),
        BroaderTerms = CloneBroaderDerivativeTerms(source.BroaderTerms),
        InflationSwapStructure = source.InflationSwapStructure,
        CsaDiscountSpreadBp = source.CsaDiscountSpreadBp,
        CvaCounterpartyAnnualPd = source.CvaCounterpartyAnnualPd,
        CvaLossGivenDefault = source.CvaLossGivenDefault,
        SolvencyIiCounterpartyCqs = source.SolvencyIiCounterpartyCqs,
        SolvencyIiCollateralValue = source.SolvencyIiCollateralValue,
        SolvencyIiLgdTreatment = source.SolvencyIiLgdTreatment,
        SolvencyIiCollateralFullCredit = source.SolvencyIiCollateralFullCredit,
        SolvencyIiNettingSet = source.SolvencyIiNettingSet,
        NaicCounterpartyDesignation = source.NaicCounterpartyDesignation
    };

    /// <summary>
    /// Copies a securities financing transaction input using the same Id and Name rule. IcsCredit
    /// is the only member copied through a method, Copy(), so it must be non-null on the source.
    /// Every other member is assigned directly. UnderlyingAssetId, CollateralAssetId,
    /// CashCollateralReinvestmentAssetId and NettingSetId are kept even when newIdentity is true,
    /// so a duplicated transaction still points at the same asset and netting-set ids.
    /// </summary>
    public static SecuritiesFinancingTransactionInput CloneSecuritiesFinancingTransaction(
        SecuritiesFinancingTransactionInput source, bool newIdentity = false) => new()
    {
        Id = newIdentity ? Guid.NewGuid().ToString("N").Substring(0, 8) : source.Id,
        Name = newIdentity ? $"Copy of {source.Name}" : source.Name,
        TransactionType = source.TransactionType,
        Counterparty = source.Counterparty,
        CounterpartyCqs = source.CounterpartyCqs,
        Currency = source.Currency,
        StartDate = source.StartDate,
        MaturityDate = source.MaturityDate,
        OpenTerm = source.OpenTerm,
        NoticePeriodDays = source.NoticePeriodDays,
        Principal = source.Principal,
        UseCurrentCarryingValue = source.UseCurrentCarryingValue,
        CurrentCarryingValueLocal = source.CurrentCarryingValueLocal,
        RateType = source.RateType,
        FixedRate = source.FixedRate,
        FloatingMargin = source.FloatingMargin,
        RateFloor = source.RateFloor,
        RateCap = source.RateCap,
        PaymentFrequency = source.PaymentFrequency,
        DayCountConvention = source.DayCountConvention,
        AnnualLendingFeeRate = source.AnnualLendingFeeRate,
        CashCollateralAmount = source.CashCollateralAmount,
        CashCollateralRebateRate = source.CashCollateralRebateRate,
        UnderlyingAssetId = source.UnderlyingAssetId,
        CollateralAssetId = source.CollateralAssetId,
        CashCollateralReinvestmentAssetId = source.CashCollateralReinvestmentAssetId,
        UnderlyingRemainsRecognised = source.UnderlyingRemainsRecognised,
        ReceivedCollateralRecognised = source.ReceivedCollateralRecognised,
        UnderlyingSecurityMarketValue = source.UnderlyingSecurityMarketValue,
        CollateralType = source.CollateralType,
        CollateralHeldByInsurer = source.CollateralHeldByInsurer,
        CollateralMarketValue = source.CollateralMarketValue,
        Haircut = source.Haircut,
        CollateralVolatilityAdjustment = source.CollateralVolatilityAdjustment,
        EligibleCollateralForAlvirio = source.EligibleCollateralForAlvirio,
        GenerateMarginCashflows = source.GenerateMarginCashflows,
        MarginFrequencyDays = source.MarginFrequencyDays,
        MarginThreshold = source.MarginThreshold,
        MinimumTransferAmount = source.MinimumTransferAmount,
        TargetCollateralisationRatio = source.TargetCollateralisationRatio,
        CollateralAnnualGrowthRate = source.CollateralAnnualGrowthRate,
        LegalAgreement = source.LegalAgreement,
        NettingSetId = source.NettingSetId,
        EligibleNetting = source.EligibleNetting,
        NettableLiabilityValue = source.NettableLiabilityValue,
        CounterpartyTreatment = source.CounterpartyTreatment,
        PastDueOver3Months = source.PastDueOver3Months,
        GrossCounterpartyExposureOverride = source.GrossCounterpartyExposureOverride,
        Notes = source.Notes,
        IcsCredit = source.IcsCredit.Copy()
    };

    /// <summary>
    /// Rebuilds a derivative's broader terms field by field as a new object. Within this class it
    /// is called only from CloneDerivative, for the source's BroaderTerms. That value must be
    /// non-null, because the first property read would throw.
    /// </summary>
    private static BroaderDerivativeTermsInput CloneBroaderDerivativeTerms(
        BroaderDerivativeTermsInput source) => new()
        {
            Position = source.Position,
            FraDirection = source.FraDirection,
            TotalReturnDirection = source.TotalReturnDirection,
            UnderlyingRiskType = source.UnderlyingRiskType,
            UnderlyingName = source.UnderlyingName,
            UnderlyingCurrency = source.UnderlyingCurrency,
            SettlementCurrency = source.SettlementCurrency,
            Notional = source.Notional,
            Quantity = source.Quantity,
            ContractMultiplier = source.ContractMultiplier,
            ContractPrice = source.ContractPrice,
            UnderlyingSpot = source.UnderlyingSpot,
            UnderlyingInitialPrice = source.UnderlyingInitialPrice,
            StrikePrice = source.StrikePrice,
            Volatility = source.Volatility,
            IncomeYield = source.IncomeYield,
            ExpectedPriceReturn = source.ExpectedPriceReturn,
            ForwardStartYears = source.ForwardStartYears,
            ReferencePeriodYears = source.ReferencePeriodYears,
            UnderlyingTenorYears = source.UnderlyingTenorYears,
            UnderlyingPaymentFrequency = source.UnderlyingPaymentFrequency,
            ContractRate = source.ContractRate,
            FinancingRateType = source.FinancingRateType,
            FinancingRate = source.FinancingRate,
            FinancingMargin = source.FinancingMargin,
            FinancingPaymentFrequency = source.FinancingPaymentFrequency,
            UnderlyingModifiedDuration = source.UnderlyingModifiedDuration,
            UnderlyingConvexity = source.UnderlyingConvexity,
            UnderlyingSpreadDuration = source.UnderlyingSpreadDuration,
            UnderlyingSpreadStress = source.UnderlyingSpreadStress,
            SettlementType = source.SettlementType,
            ExchangeTraded = source.ExchangeTraded,
            CentrallyCleared = source.CentrallyCleared,
            DailyMargined = source.DailyMargined,
            InitialMarginBase = source.InitialMarginBase,
            VariationMarginBase = source.VariationMarginBase,
            VolatilityType = source.VolatilityType,
            VolatilityShift = source.VolatilityShift
        };

    /// <summary>
    /// Copies one derivative leg field by field, including its inflation cap, floor, volatility and
    /// correlation inputs. CloneDerivative calls it once for Leg1 and once for Leg2, so the clone's
    /// legs are new objects. Changing a property on a cloned leg does not touch the source's leg.
    /// </summary>
    private static DerivativeLegInput CloneDerivativeLeg(DerivativeLegInput source) => new()
    {
        Direction = source.Direction,
        Currency = source.Currency,
        Notional = source.Notional,
        RateType = source.RateType,
        FixedRate = source.FixedRate,
        FloatingMargin = source.FloatingMargin,
        InflationIndexType = source.InflationIndexType,
        PaymentFrequency = source.PaymentFrequency,
        ExchangeNotionalAtMaturity = source.ExchangeNotionalAtMaturity,
        CurrentFixing = source.CurrentFixing,
        InflationBaseIndex = source.InflationBaseIndex,
        IndexationLagMonths = source.IndexationLagMonths,
        CrossCurrencyBasisBps = source.CrossCurrencyBasisBps,
        NotionalResets = source.NotionalResets,
        InflationCap = source.InflationCap,
        InflationFloor = source.InflationFloor,
        InflationVolatility = source.InflationVolatility,
        NominalRateVolatility = source.NominalRateVolatility,
        InflationRateCorrelation = source.InflationRateCorrelation
    };

    /// <summary>
    /// Copies one Cds constituent. It takes no identity flag, so a constituent keeps its Name and
    /// Weight whether or not CloneDerivative is asked for a new identity. It is used as a method
    /// group in the Select that fills the clone's new Constituents collection. The source's
    /// constituent order is preserved.
    /// </summary>
    private static CdsConstituentInput CloneCdsConstituent(CdsConstituentInput source) => new()
    {
        Name = source.Name,
        Weight = source.Weight,
        HazardRate = source.HazardRate,
        MarketSpreadBps = source.MarketSpreadBps,
        RecoveryRate = source.RecoveryRate,
        Defaulted = source.Defaulted,
        DefaultDate = source.DefaultDate,
        RealizedRecovery = source.RealizedRecovery,
        CreditQualityStep = source.CreditQualityStep,
        Article180ExemptUnderlying = source.Article180ExemptUnderlying
    };

    /// <summary>
    /// Copies a liability input using the same Id and Name rule as the other public methods. The
    /// JSON round trip uses default JsonSerializer options. Only members that System.Text.Json
    /// writes and can set back by default, such as public properties with public getters and
    /// settable or init-only setters, reach the copy. Anything else takes the new instance's
    /// defaults. A null InsuranceTerms on the source becomes a default-constructed object, and the
    /// ?? fallback covers a null deserialisation result, so the clone's InsuranceTerms is never
    /// null.
    /// </summary>
    public static LiabilityInput CloneLiability(LiabilityInput source, bool newIdentity = false)
    {
        // Deep-copy the insurance terms via a serialise round-trip.
        var insurance = JsonSerializer.Deserialize<InsuranceLiabilityTermsInput>(
            JsonSerializer.Serialize(source.InsuranceTerms ?? new InsuranceLiabilityTermsInput()))
            ?? new InsuranceLiabilityTermsInput();

        // Every other liability field is assigned directly from the source, including
        // MatchingAdjustmentBp, MaPortfolio and ValuationCashflowSource. Only InsuranceTerms
        // receives the separately built copy.
        return new LiabilityInput
        {
            Id = newIdentity ? Guid.NewGuid().ToString("N").Substring(0, 8) : source.Id,
            Name = newIdentity ? $"Copy of {source.Name}" : source.Name,
            LiabilityClass = source.LiabilityClass,
            Currency = source.Currency,
            BaseBel = source.BaseBel,
            ProjectionTermYears = source.ProjectionTermYears,
            PaymentFrequency = source.PaymentFrequency,
            InitialAnnualCashflow = source.InitialAnnualCashflow,
            AnnualEscalation = source.AnnualEscalation,
            AnnualRunoff = source.AnnualRunoff,
            AdditionalCashflowRamp = source.AdditionalCashflowRamp,
            UseVa = source.UseVa,
            ValuationCashflowSource = source.ValuationCashflowSource,
            AlvirioMarketSensitivity = source.AlvirioMarketSensitivity,
            MatchingAdjustmentBp = source.MatchingAdjustmentBp,
            MaPortfolio = source.MaPortfolio,
            DynamicLapseSensitivity = source.DynamicLapseSensitivity,
            TvogAddOn = source.TvogAddOn,
            InsuranceTerms = insurance
        };
    }
}
