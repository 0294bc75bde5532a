/*
 * Plain data types that carry the results of a balance-sheet projection, run for one or more
 * scenarios over a sequence of projection steps. ProjectionScenarioPackage is the container for
 * one scenario: it holds one ProjectionScenarioYearResult per step plus flat lists of per-line
 * detail rows (allocations, assets, liabilities, derivatives, dated cashflows, curves, NAIC and FX
 * overlay components) and free-text warnings and notes. Apart from two computed display strings,
 * nothing here calculates or validates anything; every value is assigned by whatever code runs the
 * projection. Detail rows repeat the scenario id and, where present, the step, projection year and
 * date, so each row can be matched to its year result without walking the package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace MimeNo.Models
{
    /// <summary>
    /// Summary row for one scenario at one projection step: balance-sheet totals, optional
    /// regulatory capital overlays, tax, cash movements and the market shocks applied. Overlay
    /// metrics are nullable so that "not calculated" (null, the default) stays distinct from a
    /// calculated zero. Each overlay also has status and note strings whose defaults describe it as
    /// disabled, so a freshly built instance reads as "nothing switched on" until the projection
    /// overwrites them.
    /// </summary>
    public sealed class ProjectionScenarioYearResult
    {
        public int Step { get; set; }
        public double ProjectionYear { get; set; }
        public DateTime ProjectionDate { get; set; }
        public double PhysicalAssets { get; set; }
        public double DerivativeAssets { get; set; }
        public double FinancingAssets { get; set; }
        public double ReinsuranceRecoverables { get; set; }
        /// <summary>
        /// Stored exactly as assigned; nothing in this class checks it against the four asset
        /// components above, so any change to how components are filled must keep the caller's
        /// total consistent.
        /// </summary>
        public double TotalAssets { get; set; }
        public double BestEstimateLiabilities { get; set; }
        public double OtherLiabilities { get; set; }
        public double DerivativeLiabilities { get; set; }
        public double FinancingLiabilities { get; set; }
        /// <summary>
        /// Like TotalAssets, this total is not derived from the liability components here.
        /// </summary>
        public double TotalLiabilities { get; set; }
        /// <summary>
        /// Assigned by the caller; no arithmetic link to TotalAssets or TotalLiabilities is
        /// enforced in this type.
        /// </summary>
        public double NetAssets { get; set; }
        public double PolicyholderLinkedAssets { get; set; }
        public double PolicyholderLinkedBel { get; set; }
        /// <summary>
        /// The Solvency II block is entirely nullable; a null means the figure was never set for
        /// this step, which consumers should treat differently from 0.
        /// </summary>
        public double? SolvencyIiRiskMargin { get; set; }
        public double? SolvencyIiScr { get; set; }
        public double? SolvencyIiSolvencyRatio { get; set; }
        public double? SolvencyIiEligibleOwnFunds { get; set; }
        public double? SolvencyIiOwnFundsBridge { get; set; }
        public double? SolvencyIiDiscountBasisAdjustment { get; set; }
        public double? SolvencyIiTransitionalDeduction { get; set; }
        /// <summary>
        /// ICS figures follow the same nullable convention; IcsCapitalRatio feeds the display
        /// string below.
        /// </summary>
        public double? IcsMavAssets { get; set; }
        public double? IcsCurrentEstimate { get; set; }
        public double? IcsMoce { get; set; }
        public double? IcsMavLiabilities { get; set; }
        public double? IcsEligibleCapitalResources { get; set; }
        public double? IcsPrescribedCapitalRequirement { get; set; }
        public double? IcsCapitalRatio { get; set; }
        /// <summary>
        /// Formats the ratio with the "P1" percent pattern in the current culture, so 1.234 becomes
        /// "123.4%" under en-US (spacing and symbol vary by culture). The " (indicative)" suffix is
        /// added only when IcsCapitalRatioBasis is exactly "Indicative", compared case-sensitively.
        /// A null ratio yields "N/A" whatever the basis says. Being a public getter,
        /// System.Text.Json writes it out too, using the culture in force at serialization time.
        /// </summary>
        public string IcsCapitalRatioDisplay =>
            IcsCapitalRatio is { } ratio
                ? ratio.ToString("P1", CultureInfo.CurrentCulture) +
                  (IcsCapitalRatioBasis == "Indicative" ? " (indicative)" : string.Empty)
                : "N/A";
        /// <summary>
        /// Empty by default, which leaves the display string without a suffix.
        /// </summary>
        public string IcsCapitalRatioBasis { get; set; } = string.Empty;
        /// <summary>
        /// Defaults describe a switched-off overlay; the projection must overwrite both strings
        /// when it fills the ICS figures, or reports will still say disabled.
        /// </summary>
        public string IcsProjectionCoverageStatus { get; set; } = "Disabled";
        public string IcsProjectionCoverageNote { get; set; } = "ICS overlay is disabled";
        public double? NaicC0PostTax { get; set; }
        public double? NaicC1oPostTax { get; set; }
        public double? NaicC1csPostTax { get; set; }
        public double? NaicC2PostTax { get; set; }
        public double? NaicC3aPostTax { get; set; }
        public double? NaicC3bPostTax { get; set; }
        public double? NaicC3cPostTax { get; set; }
        public double? NaicC4aPostTax { get; set; }
        public double? NaicC4bPostTax { get; set; }
        public double? NaicRbcAfterCovarianceBeforeOperationalRisk { get; set; }
        public double? NaicGrossOperationalRisk { get; set; }
        public double? NaicNetOperationalRisk { get; set; }
        public double? NaicPrimarySecurityShortfallAdjustment { get; set; }
        public double? NaicSubsidiaryOperationalRiskOffset { get; set; }
        public double? NaicAuthorizedControlLevelRbc { get; set; }
        public double? NaicTotalAdjustedCapital { get; set; }
        public double? NaicCapitalRatio { get; set; }
        /// <summary>
        /// The null-conditional call produces a null string when the ratio is null, the pattern
        /// match then fails, and "N/A" is returned; 2.5 shows as "250.0%" under en-US. Unlike the
        /// ICS display there is no basis suffix.
        /// </summary>
        public string NaicCapitalRatioDisplay =>
            NaicCapitalRatio?.ToString("P1", CultureInfo.CurrentCulture) is { } ratio
                ? ratio
                : "N/A";
        /// <summary>
        /// Default text shown when no action level has been assigned.
        /// </summary>
        public string NaicActionLevel { get; set; } = "Not calculated";
        public double? NaicTaxSensitivityCapitalRatio { get; set; }
        public double? NaicExDtaCapitalRatio { get; set; }
        public double? NaicTaxSensitivityAuthorizedControlLevelRbc { get; set; }
        public double? NaicTaxSensitivityTotalAdjustedCapital { get; set; }
        public double? NaicTotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }
        public double? NaicTacAclHeadroom { get; set; }
        public double? NaicTacCapitalAndSurplusContribution { get; set; }
        public double? NaicTacOtherAdjustmentsContribution { get; set; }
        public double? NaicTacRoundingContribution { get; set; }
        /// <summary>
        /// Coverage status and note for the NAIC overlay as a whole; the statutory projection
        /// further down has its own separate status pair.
        /// </summary>
        public string NaicProjectionCoverageStatus { get; set; } = "Disabled";
        public string NaicProjectionCoverageNote { get; set; } = "US NAIC RBC overlay is disabled";

        /// <summary>
        /// Empty by default. The two component families below are independent nullable fields, and
        /// nothing in this class ties which family is populated to the value of this string.
        /// </summary>
        public string NaicFormulaType { get; set; } = string.Empty;
        public double? NaicPcR0 { get; set; }
        public double? NaicPcR1 { get; set; }
        public double? NaicPcR2 { get; set; }
        public double? NaicPcR3 { get; set; }
        public double? NaicPcR4 { get; set; }
        public double? NaicPcR5 { get; set; }
        public double? NaicPcRcat { get; set; }
        public double? NaicHealthH0 { get; set; }
        public double? NaicHealthH1 { get; set; }
        public double? NaicHealthH2 { get; set; }
        public double? NaicHealthH3 { get; set; }
        public double? NaicHealthH4 { get; set; }
        public double? NaicCombinedRatio { get; set; }
        /// <summary>
        /// Three-state: null means the trend test was not evaluated, distinct from false.
        /// </summary>
        public bool? NaicTrendTestTriggered { get; set; }
        /// <summary>
        /// Separate status pair for the statutory balance-sheet projection, defaulting to the same
        /// disabled text as the coverage pair.
        /// </summary>
        public string NaicStatutoryProjectionStatus { get; set; } = "Disabled";
        public string NaicStatutoryProjectionNote { get; set; } = "US NAIC RBC overlay is disabled";
        public double? NaicStatutoryGrossAssets { get; set; }
        public double? NaicStatutoryNonAdmittedAssets { get; set; }
        public double? NaicStatutoryAdmittedAssets { get; set; }
        public double? NaicStatutoryReserveLiabilities { get; set; }
        public double? NaicStatutoryOtherLiabilities { get; set; }
        public double? NaicStatutoryTotalLiabilities { get; set; }
        public double? NaicStatutoryCapitalAndSurplus { get; set; }
        public double? NaicStatutoryAssetValuationReserve { get; set; }
        public double? NaicStatutoryInterestMaintenanceReserve { get; set; }
        public double? NaicStatutoryTacEligibleAssetValuationReserve { get; set; }
        public double? NaicStatutoryAdmittedDeferredTaxAsset { get; set; }
        public double? NaicStatutoryDeferredTaxLiability { get; set; }
        public double? NaicStatutoryNonAdmittedInsuranceAffiliate { get; set; }
        public double? NaicStatutoryControlTolerance { get; set; }
        /// <summary>
        /// IMR and AVR roll-forward inputs and outputs, all nullable; the class does not relate
        /// opening balances, contributions and amortisation to one another.
        /// </summary>
        public double? NaicImrOpeningBalance { get; set; }
        public double? NaicImrDeferredGains { get; set; }
        public double? NaicImrAmortisation { get; set; }
        public double? NaicImrAmortisationYears { get; set; }
        public double? NaicAvrOpeningBalance { get; set; }
        public double? NaicAvrContribution { get; set; }
        public double? NaicAvrCreditLosses { get; set; }
        public double? NaicAvrMaximumReserve { get; set; }
        public double? NaicRealisedInterestGains { get; set; }
        public double? NaicRealisedCreditLosses { get; set; }
        public double? NaicReserveTaxRate { get; set; }
        public double? BermudaProjectedMarketRisk { get; set; }
        /// <summary>
        /// Not nullable, unlike the Bermuda fields around it, so it reads 0 rather than null
        /// whenever nothing assigns it.
        /// </summary>
        public double ProjectedFundCurveRevaluation { get; set; }
        public double? BermudaProjectedCapitalRequirement { get; set; }
        public double? BermudaProjectedEligibleCapital { get; set; }
        public double? BermudaProjectedSolvencyRatio { get; set; }
        /// <summary>
        /// Empty until the projection assigns a label.
        /// </summary>
        public string BermudaProjectedRatioLabel { get; set; } = string.Empty;
        public string BermudaProjectionStatus { get; set; } = "Disabled";
        public string BermudaProjectionNote { get; set; } = "Bermuda BSCR is switched off for this run.";
        /// <summary>
        /// From here each regime follows the same pattern: nullable projected metrics, a status
        /// defaulting to "Disabled" and a note saying the regime is switched off for the run.
        /// </summary>
        public double? LicatProjectedBaseSolvencyBuffer { get; set; }
        public double? LicatProjectedCapitalResources { get; set; }
        public double? LicatProjectedTotalRatio { get; set; }
        public double? LicatProjectedCoreRatio { get; set; }
        public string LicatProjectionStatus { get; set; } = "Disabled";
        public string LicatProjectionNote { get; set; } = "Canada LICAT is switched off for this run.";
        public double? MctProjectedMinimumCapitalRequired { get; set; }
        public double? MctProjectedCapitalAvailable { get; set; }
        public double? MctProjectedRatio { get; set; }
        public string MctProjectionStatus { get; set; } = "Disabled";
        public string MctProjectionNote { get; set; } = "Canada MCT is switched off for this run.";
        public double? CrossProjectedMinimumCapital { get; set; }
        public double? CrossProjectedActualCapital { get; set; }
        public double? CrossProjectedCoreRatio { get; set; }
        public double? CrossProjectedComprehensiveRatio { get; set; }
        public string CrossProjectionStatus { get; set; } = "Disabled";
        public string CrossProjectionNote { get; set; } = "China C-ROSS is switched off for this run.";
        public double? LagicProjectedPca { get; set; }
        public double? LagicProjectedCapitalBase { get; set; }
        public double? LagicProjectedCet1 { get; set; }
        public double? LagicProjectedCoverage { get; set; }
        public string LagicProjectionStatus { get; set; } = "Disabled";
        public string LagicProjectionNote { get; set; } = "Australia LAGIC is switched off for this run.";
        public double? HkRbcProjectedPca { get; set; }
        public double? HkRbcProjectedMca { get; set; }
        public double? HkRbcProjectedCapitalBase { get; set; }
        public double? HkRbcProjectedSolvencyRatio { get; set; }
        public string HkRbcProjectionStatus { get; set; } = "Disabled";
        public string HkRbcProjectionNote { get; set; } = "Hong Kong RBC is switched off for this run.";
        public double? SgRbcProjectedTrr { get; set; }
        public double? SgRbcProjectedMcr { get; set; }
        public double? SgRbcProjectedFinancialResources { get; set; }
        public double? SgRbcProjectedCar { get; set; }
        public string SgRbcProjectionStatus { get; set; } = "Disabled";
        /// <summary>
        /// Default note text is split across two lines only for length; it is a single string.
        /// </summary>
        public string SgRbcProjectionNote { get; set; } =
            "Singapore RBC 2 is switched off for this run.";
        public double? SstProjectedTargetCapital { get; set; }
        public double? SstProjectedRtk { get; set; }
        public double? SstProjectedRatio { get; set; }
        public double? SstProjectedMvm { get; set; }
        public string SstProjectionStatus { get; set; } = "Disabled";
        public string SstProjectionNote { get; set; } =
            "The Swiss SST is switched off for this run.";
        public double? SamProjectedScr { get; set; }
        public double? SamProjectedMcr { get; set; }
        public double? SamProjectedEligibleOwnFunds { get; set; }
        public double? SamProjectedScrCover { get; set; }
        public string SamProjectionStatus { get; set; } = "Disabled";
        public string SamProjectionNote { get; set; } =
            "South Africa SAM is switched off for this run.";
        public double? SandPProjectedRequirement { get; set; }
        public double? SandPProjectedSubstantialRequirement { get; set; }
        public double? SandPProjectedSevereRequirement { get; set; }
        public double? SandPProjectedExtremeRequirement { get; set; }
        public double? SandPProjectedTotalAdjustedCapital { get; set; }
        public double? SandPProjectedRatio { get; set; }
        public double? SandPProjectedExtremeRatio { get; set; }
        /// <summary>
        /// Excluded from JSON output and internal, so it exists only for code inside this assembly;
        /// the whole tuple is nullable, so null means no category basis was recorded.
        /// </summary>
        [JsonIgnore]
        internal (double Fair, double Marginal, bool RegulatoryBreachRisk)? SandPCategoryBasis { get; set; }
        /// <summary>
        /// Empty by default; no value is derived here from the category basis tuple above.
        /// </summary>
        public string SandPProjectedCategory { get; set; } = string.Empty;
        public string SandPProjectionStatus { get; set; } = "Disabled";
        public string SandPProjectionNote { get; set; } =
            "The S&P capital model is switched off for this run.";
        /// <summary>
        /// A single string per step, whereas the package keeps a list of notes.
        /// </summary>
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Initialised empty so it can be appended to without a null check, unless a caller
        /// replaces it with null through the public setter.
        /// </summary>
        public List<FxOverlayProjectionStepResult> FxOverlayProjection { get; set; } = new();
        /// <summary>
        /// Tax and profit fields are non-nullable and read 0 when unset.
        /// </summary>
        public double ProjectedProfitBeforeTax { get; set; }
        public double TaxOnProjectedProfit { get; set; }
        public double TaxLossCarriedForward { get; set; }
        public double NewBusinessPremium { get; set; }
        public double NewBusinessBel { get; set; }
        public double UnhedgedFxAssetTranslation { get; set; }
        public double UnhedgedFxLiabilityTranslation { get; set; }
        public double UnhedgedFxDerivativeTranslation { get; set; }
        public double UnhedgedFxTranslation { get; set; }
        /// <summary>
        /// Cash and flow fields are stored independently; nothing here enforces a bridge from
        /// opening bank balance through flows, purchases and sales to EndingCash.
        /// </summary>
        public double AssetCashflow { get; set; }
        public double PolicyholderLinkedAssetCashflow { get; set; }
        public double LiabilityOutgo { get; set; }
        public double OtherLiabilityOutgo { get; set; }
        public double OtherLiabilityRefinancingProceeds { get; set; }
        public double NonFixedIncomeReturn { get; set; }
        public double ShareholderNonFixedIncomeReturn { get; set; }
        public double PolicyholderLinkedReturn { get; set; }
        public double PolicyholderLinkedOutgo { get; set; }
        public double ReinsuranceRecovery { get; set; }
        public double OperatingAssetScaleChange { get; set; }
        public double FixedIncomeCreditLoss { get; set; }
        public double CapitalDistribution { get; set; }
        public double DerivativeCashflow { get; set; }
        public double FinancingCashflow { get; set; }
        public double OpeningBankBalance { get; set; }
        public double MoneyMarketRate { get; set; }
        public double MoneyMarketInterest { get; set; }
        /// <summary>
        /// Held separately from EndingCash, so a consumer can compare the position before and after
        /// Purchases and Sales.
        /// </summary>
        public double NetCashBeforeRebalancing { get; set; }
        public double Purchases { get; set; }
        public double Sales { get; set; }
        public double EndingCash { get; set; }
        public double FixedIncomeMarketValue { get; set; }
        /// <summary>
        /// Values suffixed Bp are in basis points, where 1 bp equals 0.0001 as a decimal rate.
        /// </summary>
        public double FixedIncomeWeightedSpreadBp { get; set; }
        public double FixedIncomeWeightedRemainingMaturity { get; set; }
        public double AppliedSpreadShockBp { get; set; }
        public double AppliedEquityLevelShock { get; set; }
        public double AppliedEquityReturnAdjustmentBp { get; set; }
        /// <summary>
        /// Stored as given; this class does not restrict it to any range.
        /// </summary>
        public double AppliedCreditDefaultLossFraction { get; set; }
        public double ProjectedCreditRecoveryCash { get; set; }
        public double AppliedCreditDowngradeShare { get; set; }
        public double AppliedCreditRebalancedShare { get; set; }
        public double ProjectedMarketScenarioAssetImpact { get; set; }
        public double ProjectedMarketScenarioLinkedAssetImpact { get; set; }
        /// <summary>
        /// Scenario keys sit at the end of this class, but they match the ScenarioId and
        /// ScenarioName on the detail rows and on the package.
        /// </summary>
        public string ScenarioId { get; set; } = string.Empty;
        public string ScenarioName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Detail row for one asset position at one projection step, with its own scenario and step
    /// keys so it can be joined back to the year result.
    /// </summary>
    public sealed class ProjectionAssetLineResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string ScenarioName { get; set; } = string.Empty;
        public int Step { get; set; }
        public double ProjectionYear { get; set; }
        public DateTime ProjectionDate { get; set; }
        public string AssetId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TemplateAssetId { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string ValuationAssetClass { get; set; } = string.Empty;
        public string ProjectionPool { get; set; } = string.Empty;
        public string Bucket { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string PositionStatus { get; set; } = string.Empty;
        public bool IsFixedIncome { get; set; }
        public bool IsFloating { get; set; }
        public bool IsPolicyholderLinked { get; set; }
        /// <summary>
        /// Flag only; the class does not link reinvestment rows to TemplateAssetId or any other
        /// field.
        /// </summary>
        public bool IsReinvestment { get; set; }
        public double MarketValue { get; set; }
        public double PositionScale { get; set; }
        public double RemainingMaturityYears { get; set; }
        public double SpreadBp { get; set; }
        public int Cqs { get; set; }
        public double ProjectedModifiedDuration { get; set; }
        public double NextCashflow { get; set; }
        public double NextExpectedCreditLoss { get; set; }
        public double NextNonFixedIncomeReturn { get; set; }
        /// <summary>
        /// The SCR fields below are plain doubles that default to 0, so this flag is the only way
        /// to tell a calculated zero from a value that was never computed.
        /// </summary>
        public bool SolvencyIiCalculated { get; set; }
        public double InterestUpValue { get; set; }
        public double InterestDownValue { get; set; }
        public double InterestScr { get; set; }
        public double SpreadScr { get; set; }
        public double EquityScr { get; set; }
        public double PropertyScr { get; set; }
        public double FxScrGross { get; set; }
        public double ConcentrationScr { get; set; }
        /// <summary>
        /// Stored separately from the individual risk charges; no aggregation happens here.
        /// </summary>
        public double StandaloneMarketScr { get; set; }
    }

    /// <summary>
    /// Detail row for one liability at one projection step, keyed like the asset rows.
    /// </summary>
    public sealed class ProjectionLiabilityLineResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string ScenarioName { get; set; } = string.Empty;
        public int Step { get; set; }
        public double ProjectionYear { get; set; }
        public DateTime ProjectionDate { get; set; }
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsPolicyholderLinked { get; set; }
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string ProjectionPool { get; set; } = string.Empty;
        public string BindingDirection { get; set; } = string.Empty;
        public double BaseBel { get; set; }
        /// <summary>
        /// Count of cashflows still to come; an int that defaults to 0.
        /// </summary>
        public int RemainingCashflowCount { get; set; }
        public double RemainingTermYears { get; set; }
        public double NextOutgo { get; set; }
        /// <summary>
        /// As on asset lines, this flag distinguishes computed zeros in the non-nullable interest
        /// fields from fields left at their default.
        /// </summary>
        public bool SolvencyIiCalculated { get; set; }
        /// <summary>
        /// Nullable, unlike the interest-shocked BEL fields below, so the base Solvency II BEL can
        /// be absent while those read 0.
        /// </summary>
        public double? SolvencyIiBel { get; set; }
        public double InterestUpBel { get; set; }
        public double InterestDownBel { get; set; }
        public double InterestScr { get; set; }
        public double PvWeightedDuration { get; set; }
    }

    /// <summary>
    /// One row per rebalancing group at a projection step, recording the target weight, tolerance
    /// band, pre-trade position, trades and resulting position. There is no ScenarioName here, only
    /// ScenarioId.
    /// </summary>
    public sealed class ProjectionAllocationResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public int Step { get; set; }
        public double ProjectionYear { get; set; }
        public DateTime ProjectionDate { get; set; }
        public string Bucket { get; set; } = string.Empty;
        public string ProjectionPool { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string ReinvestmentRule { get; set; } = string.Empty;
        public double TargetWeight { get; set; }
        public double LowerBand { get; set; }
        public double UpperBand { get; set; }
        public double PreTradeValue { get; set; }
        public double PreTradeWeight { get; set; }
        public double Purchases { get; set; }
        public double Sales { get; set; }
        public double EndValue { get; set; }
        public double EndWeight { get; set; }
        /// <summary>
        /// Stored as assigned; it is not recomputed from PreTradeWeight and the bands, so it
        /// reflects whatever test the projection applied.
        /// </summary>
        public bool OutsideToleranceBeforeTrade { get; set; }
        public int TargetCqs { get; set; }
        public double TargetDurationYears { get; set; }
        public double TargetSpreadBp { get; set; }
    }

    /// <summary>
    /// Curve point keyed by scenario, currency, projection year and tenor; unlike most rows it
    /// carries no Step or ProjectionDate.
    /// </summary>
    public sealed class ProjectionCurveResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public double ProjectionYear { get; set; }
        public double TenorYears { get; set; }
        public double RolledBaseRfr { get; set; }
        public double ShockBp { get; set; }
        /// <summary>
        /// Assigned directly; no relation to RolledBaseRfr and ShockBp is computed here.
        /// </summary>
        public double ProjectedRfr { get; set; }
        public double ProjectedMarketSwap { get; set; }
        /// <summary>
        /// Flag recorded with each curve point; the class itself does not alter any rate when it is
        /// set.
        /// </summary>
        public bool DirectCurveOverride { get; set; }
    }

    /// <summary>
    /// Progress snapshot for one scenario, reporting both step position and a separate work counter
    /// measured in WorkUnit. No check keeps WorkCompleted at or below WorkTotal, and because both
    /// are ints that default to 0, an integer division WorkCompleted / WorkTotal throws
    /// DivideByZeroException until WorkTotal is set.
    /// </summary>
    public sealed class ProjectionScenarioProgress
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string ScenarioName { get; set; } = string.Empty;
        public string Stage { get; set; } = string.Empty;
        public double ProjectionYear { get; set; }
        public int ProjectionYears { get; set; }
        public int Step { get; set; }
        public int TotalSteps { get; set; }
        public int WorkCompleted { get; set; }
        public int WorkTotal { get; set; }
        public string WorkUnit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Generic dated cashflow row that can belong to any kind of line, identified by OwnerType and
    /// OwnerId; it is keyed by date rather than by step.
    /// </summary>
    public sealed class ProjectionLineCashflowResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string OwnerType { get; set; } = string.Empty;
        public string OwnerId { get; set; } = string.Empty;
        public DateTime CashflowDate { get; set; }
        public double Amount { get; set; }
    }

    /// <summary>
    /// Value of one derivative at one projection step; FxOverlayId is a plain string stored
    /// alongside the value, so it is empty for a derivative that has not been assigned an overlay
    /// id.
    /// </summary>
    public sealed class ProjectionDerivativeLineResult
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string DerivativeId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FxOverlayId { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public int Step { get; set; }
        public double ProjectionYear { get; set; }
        public DateTime ProjectionDate { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// Everything produced for one scenario. The valuation date and reporting currency live only
    /// here, not on the rows. Every list starts empty, so consumers can enumerate without null
    /// checks unless a caller assigns null through a public setter.
    /// </summary>
    public sealed class ProjectionScenarioPackage
    {
        public string ScenarioId { get; set; } = string.Empty;
        public string ScenarioName { get; set; } = string.Empty;
        public DateTime ValuationDate { get; set; }
        public string ReportingCurrency { get; set; } = string.Empty;
        /// <summary>
        /// Holds the per-step summary rows; the type does not enforce any ordering or uniqueness of
        /// Step values.
        /// </summary>
        public List<ProjectionScenarioYearResult> Years { get; set; } = new();
        public List<ProjectionAllocationResult> Allocations { get; set; } = new();
        public List<ProjectionAssetLineResult> AssetLines { get; set; } = new();
        public List<ProjectionLiabilityLineResult> LiabilityLines { get; set; } = new();
        public List<ProjectionDerivativeLineResult> DerivativeLines { get; set; } = new();
        public List<ProjectionLineCashflowResult> LineCashflows { get; set; } = new();
        public List<ProjectionCurveResult> Curves { get; set; } = new();
        public List<NaicProjectionComponentResult> NaicProjectionComponents { get; set; } = new();
        public List<NaicProjectionFormulaComponentResult> NaicProjectionFormulaComponents { get; set; } = new();
        public List<NaicProjectionStatutoryLineResult> NaicProjectionStatutoryLines { get; set; } = new();
        public List<NaicProjectionCapitalChangeResult> NaicProjectionCapitalChanges { get; set; } = new();
        /// <summary>
        /// Package-level FX overlay list, separate from the per-year lists on each year result;
        /// nothing here keeps the two in step.
        /// </summary>
        public List<FxOverlayProjectionStepResult> FxOverlayProjection { get; set; } = new();
        /// <summary>
        /// Warnings and notes are separate free-text lists; neither is deduplicated or ordered by
        /// this class.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
        public List<string> Notes { get; set; } = new();
    }
}
