/*
 * Plain models for sensitivity results: one row of balance-sheet, capital and liquidity figures
 * per scenario, one row per valued item, and a package that holds both lists plus error messages.
 * Stored inputs are plain settable properties. Derived figures (liabilities, own funds, surplus,
 * ratios, collateral and changes) are worked out again on each read from whatever was last set, so
 * setters can run in any order. Each regime block pairs a scenario value with a base value, and
 * its change properties give null unless both are present.
 */
using System.Collections.Generic;
using System.Globalization;
namespace MimeNo.Models
{
    /// <summary>
    /// One scenario's results. Expression-bodied members hold no state; they read the settable
    /// properties below each time they are accessed.
    /// </summary>
    public sealed class SensitivityScenarioResult
    {
        /// <summary>
        /// Scenario and KeyRateBucket default to empty strings rather than null, and
        /// SensitivityLineResult carries the same two keys.
        /// </summary>
        public string Scenario { get; set; } = string.Empty;
        public string KeyRateBucket { get; set; } = string.Empty;
        public double PhysicalAssets { get; set; }
        public double DerivativeAssets { get; set; }
        public double DerivativeLiabilities { get; set; }
        public double FinancingAssets { get; set; }
        public double FinancingLiabilities { get; set; }
        public double ReinsuranceRecoverables { get; set; }
        public double TotalAssets { get; set; }
        public double BestEstimateLiabilities { get; set; }
        public double RiskMargin { get; set; }
        public double OtherLiabilities { get; set; }
        /// <summary>
        /// Only best-estimate, other, derivative and financing liabilities are summed here. Risk
        /// margin and the transitional deduction enter later, in TotalLiabilities.
        /// </summary>
        public double ValuationLiabilities
            => BestEstimateLiabilities + OtherLiabilities + DerivativeLiabilities + FinancingLiabilities;
        /// <summary>
        /// Example: TotalAssets 1000 with BEL 700, other 50, derivative 30 and financing 20 gives
        /// ValuationLiabilities 800 and net assets 200.
        /// </summary>
        public double ValuationNetAssets => TotalAssets - ValuationLiabilities;
        /// <summary>
        /// Stored rather than derived, so nothing here ties it to ValuationNetAssets; whoever fills
        /// the row sets it.
        /// </summary>
        public double ValuationNetAssetsChange { get; set; }
        public bool SolvencyIiCalculated { get; set; }
        public double TransitionalTechnicalProvisionsDeduction { get; set; }
        /// <summary>
        /// Continuing the example, risk margin 40 less a transitional deduction of 15 gives 800 +
        /// 40 - 15 = 825. A larger deduction lowers liabilities and raises OwnFunds.
        /// </summary>
        public double TotalLiabilities => ValuationLiabilities + RiskMargin - TransitionalTechnicalProvisionsDeduction;
        public double OtherOwnFundsAdjustment { get; set; }
        /// <summary>
        /// With the figures above and an adjustment of 5, own funds are 1000 - 825 + 5 = 180.
        /// SolvencyIiCalculated is not consulted here.
        /// </summary>
        public double OwnFunds => TotalAssets - TotalLiabilities + OtherOwnFundsAdjustment;
        /// <summary>
        /// OwnFundsChange, like the other stored changes, is set from outside and is not computed
        /// from OwnFunds.
        /// </summary>
        public double OwnFundsChange { get; set; }
        public double BaseScr { get; set; }
        public double ScenarioTotalScr { get; set; }
        public double ScenarioBasicScr { get; set; }
        public double ScenarioMarketScr { get; set; }
        public double ScenarioOperationalRisk { get; set; }
        public double ScenarioLacTp { get; set; }
        public double ScenarioLacDt { get; set; }
        public string ScenarioScrMethod { get; set; } = string.Empty;
        /// <summary>
        /// Positive when the scenario requirement is above the base: base 100 and scenario 120 give
        /// +20.
        /// </summary>
        public double ScenarioScrChange => ScenarioTotalScr - BaseScr;
        public double VolatilityAdjustmentBp { get; set; }
        public double VolatilityAdjustmentChangeBp { get; set; }
        public double MatchingAdjustmentChangeBp { get; set; }
        public double MatchingAdjustmentSpreadOffset { get; set; }
        public double CollateralCallDerivatives { get; set; }
        public double CollateralCallFinancing { get; set; }
        public double CollateralCallFunds { get; set; }
        /// <summary>
        /// Total collateral demand is the sum of the three call components.
        /// </summary>
        public double CollateralCalls => CollateralCallDerivatives + CollateralCallFinancing + CollateralCallFunds;
        public double LiquidAssets { get; set; }
        /// <summary>
        /// Goes negative when calls exceed liquid assets. Example: liquid 300, calls 120 + 50 + 30
        /// = 200, headroom 100.
        /// </summary>
        public double LiquidityHeadroom => LiquidAssets - CollateralCalls;
        /// <summary>
        /// Nullable, so "no value" stays apart from a real 0 bp.
        /// </summary>
        public double? RateRiseCoveredBp { get; set; }
        public bool CollateralStressApplies { get; set; }
        public double FxOverlayTargetHedgeBase { get; set; }
        public double FxOverlayActualHedgeBase { get; set; }
        public double FxOverlaySyntheticTopUpBase { get; set; }
        public double FxOverlayResidualExposureBase { get; set; }
        public double FxOverlayInitialTransactionCostBase { get; set; }
        /// <summary>
        /// Both surplus figures use the same OwnFunds. With own funds 180, scenario SCR 120 and
        /// base SCR 100, FreeSurplus is 60 and BaseScrFreeSurplus is 80.
        /// </summary>
        public double FreeSurplus => OwnFunds - ScenarioTotalScr;
        public double BaseScrFreeSurplus => OwnFunds - BaseScr;
        /// <summary>
        /// This flag gates only the Effective* ratios and the two display strings. The plain ratio
        /// properties ignore it.
        /// </summary>
        public bool HasEffectiveSolvencyRatio { get; set; }
        /// <summary>
        /// A denominator at or below 1e-12, zero or negative included, returns 0 instead of
        /// dividing. Example: 180 / 100 = 1.8.
        /// </summary>
        public double SolvencyRatioAtBaseScr
            => BaseScr > 1e-12 ? OwnFunds / BaseScr : 0d;
        /// <summary>
        /// Same guard as above, but measured against the scenario SCR: 180 / 120 = 1.5.
        /// </summary>
        public double DashboardSolvencyRatio
            => ScenarioTotalScr > 1e-12 ? OwnFunds / ScenarioTotalScr : 0d;
        /// <summary>
        /// Null, not 0, when the flag is false or the denominator fails the 1e-12 guard, so a
        /// missing ratio stays apart from a zero one.
        /// </summary>
        public double? EffectiveSolvencyRatioAtBaseScr
            => HasEffectiveSolvencyRatio && BaseScr > 1e-12 ? OwnFunds / BaseScr : null;
        public double? EffectiveDashboardSolvencyRatio
            => HasEffectiveSolvencyRatio && ScenarioTotalScr > 1e-12 ? OwnFunds / ScenarioTotalScr : null;
        /// <summary>
        /// "P1" multiplies by 100 and keeps one decimal in the current culture, so 1.8 shows as
        /// about 180.0%; null shows as "N/A".
        /// </summary>
        public string SolvencyRatioAtBaseScrDisplay
            => EffectiveSolvencyRatioAtBaseScr?.ToString("P1", CultureInfo.CurrentCulture) ?? "N/A";
        public string DashboardSolvencyRatioDisplay
            => EffectiveDashboardSolvencyRatio?.ToString("P1", CultureInfo.CurrentCulture) ?? "N/A";
        /// <summary>
        /// PostStressSolvencyRatio and IndicativeSolvencyRatio return exactly
        /// DashboardSolvencyRatio and SolvencyRatioAtBaseScr, with the zero fallback and without
        /// the effectiveness flag.
        /// </summary>
        public double PostStressSolvencyRatio => DashboardSolvencyRatio;
        public double IndicativeSolvencyRatio => SolvencyRatioAtBaseScr;
        /// <summary>
        /// Each regime block follows this pattern: a Calculated flag, nullable scenario and base
        /// values, and change properties that use `is { }` to bind both values. Either one null
        /// gives a null change. The Calculated flag is not read by those properties.
        /// </summary>
        public bool IcsCalculated { get; set; }
        public double? IcsPrescribedCapitalRequirement { get; set; }
        public double? IcsBasePrescribedCapitalRequirement { get; set; }
        public double? IcsPcrChange
            => IcsPrescribedCapitalRequirement is { } scenario && IcsBasePrescribedCapitalRequirement is { } baseValue
                ? scenario - baseValue
                : null;
        public double? IcsCapitalResources { get; set; }
        public double? IcsBaseCapitalResources { get; set; }
        public double? IcsCapitalResourcesChange
            => IcsCapitalResources is { } scenario && IcsBaseCapitalResources is { } baseValue
                ? scenario - baseValue
                : null;
        /// <summary>
        /// Ratios are stored, not divided from capital resources and PCR here, so they can differ
        /// from a quotient of the stored amounts.
        /// </summary>
        public double? IcsCapitalRatio { get; set; }
        public double? IcsBaseCapitalRatio { get; set; }
        /// <summary>
        /// Status and basis default to empty strings rather than null.
        /// </summary>
        public string IcsStatus { get; set; } = string.Empty;
        public string IcsRatioBasis { get; set; } = string.Empty;
        /// <summary>
        /// Same scenario/base/change pattern as the ICS block. Example: base PCR 400 and scenario
        /// PCR 430 give EsrPcrChange 30.
        /// </summary>
        public bool EsrCalculated { get; set; }
        public double? EsrPrescribedCapitalRequirement { get; set; }
        public double? EsrBasePrescribedCapitalRequirement { get; set; }
        public double? EsrPcrChange
            => EsrPrescribedCapitalRequirement is { } scenario && EsrBasePrescribedCapitalRequirement is { } baseValue
                ? scenario - baseValue
                : null;
        public double? EsrCapitalResources { get; set; }
        public double? EsrBaseCapitalResources { get; set; }
        public double? EsrCapitalResourcesChange
            => EsrCapitalResources is { } scenario && EsrBaseCapitalResources is { } baseValue
                ? scenario - baseValue
                : null;
        public double? EsrCapitalRatio { get; set; }
        public double? EsrBaseCapitalRatio { get; set; }
        public string EsrStatus { get; set; } = string.Empty;
        public string EsrRatioBasis { get; set; } = string.Empty;
        /// <summary>
        /// Same pattern again; ratios, status and basis are stored as set.
        /// </summary>
        public bool KicsCalculated { get; set; }
        public double? KicsPrescribedCapitalRequirement { get; set; }
        public double? KicsBasePrescribedCapitalRequirement { get; set; }
        public double? KicsPcrChange
            => KicsPrescribedCapitalRequirement is { } scenario && KicsBasePrescribedCapitalRequirement is { } baseValue
                ? scenario - baseValue
                : null;
        public double? KicsCapitalResources { get; set; }
        public double? KicsBaseCapitalResources { get; set; }
        public double? KicsCapitalResourcesChange
            => KicsCapitalResources is { } scenario && KicsBaseCapitalResources is { } baseValue
                ? scenario - baseValue
                : null;
        public double? KicsCapitalRatio { get; set; }
        public double? KicsBaseCapitalRatio { get; set; }
        public string KicsStatus { get; set; } = string.Empty;
        public string KicsRatioBasis { get; set; } = string.Empty;
        /// <summary>
        /// Same pattern as the blocks above, for the TwIcs figures.
        /// </summary>
        public bool TwIcsCalculated { get; set; }
        public double? TwIcsPrescribedCapitalRequirement { get; set; }
        public double? TwIcsBasePrescribedCapitalRequirement { get; set; }
        public double? TwIcsPcrChange
            => TwIcsPrescribedCapitalRequirement is { } scenario && TwIcsBasePrescribedCapitalRequirement is { } baseValue
                ? scenario - baseValue
                : null;
        public double? TwIcsCapitalResources { get; set; }
        public double? TwIcsBaseCapitalResources { get; set; }
        public double? TwIcsCapitalResourcesChange
            => TwIcsCapitalResources is { } scenario && TwIcsBaseCapitalResources is { } baseValue
                ? scenario - baseValue
                : null;
        public double? TwIcsCapitalRatio { get; set; }
        public double? TwIcsBaseCapitalRatio { get; set; }
        public string TwIcsStatus { get; set; } = string.Empty;
        public string TwIcsRatioBasis { get; set; } = string.Empty;

        /// <summary>
        /// Only market risk gets a derived change. The capital requirement, eligible capital and
        /// solvency ratio hold scenario and base values with no change property.
        /// </summary>
        public bool BermudaCalculated { get; set; }
        public double? BermudaMarketRisk { get; set; }
        public double? BermudaBaseMarketRisk { get; set; }
        public double? BermudaMarketRiskChange
            => BermudaMarketRisk is { } scenario && BermudaBaseMarketRisk is { } baseValue
                ? scenario - baseValue
                : null;
        public double? BermudaCapitalRequirement { get; set; }
        public double? BermudaBaseCapitalRequirement { get; set; }
        public double? BermudaEligibleCapital { get; set; }
        public double? BermudaBaseEligibleCapital { get; set; }
        public double? BermudaSolvencyRatio { get; set; }
        public double? BermudaBaseSolvencyRatio { get; set; }
        public string BermudaStatus { get; set; } = string.Empty;
        public string BermudaRatioLabel { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for authorized control level RBC and total adjusted capital only.
        /// The RBC ratio and action level are stored.
        /// </summary>
        public bool NaicCalculated { get; set; }
        public double? NaicAuthorizedControlLevelRbc { get; set; }
        public double? NaicBaseAuthorizedControlLevelRbc { get; set; }
        public double? NaicAuthorizedControlLevelRbcChange
            => NaicAuthorizedControlLevelRbc is { } scenario && NaicBaseAuthorizedControlLevelRbc is { } baseValue
                ? scenario - baseValue
                : null;
        public double? NaicTotalAdjustedCapital { get; set; }
        public double? NaicBaseTotalAdjustedCapital { get; set; }
        public double? NaicTotalAdjustedCapitalChange
            => NaicTotalAdjustedCapital is { } scenario && NaicBaseTotalAdjustedCapital is { } baseValue
                ? scenario - baseValue
                : null;
        public double? NaicRbcRatio { get; set; }
        public double? NaicBaseRbcRatio { get; set; }
        public string NaicActionLevel { get; set; } = string.Empty;

        /// <summary>
        /// LicatBaseSolvencyBuffer holds the scenario value and LicatBaseBaseSolvencyBuffer the
        /// base value. The change subtracts the latter from the former.
        /// </summary>
        public bool LicatCalculated { get; set; }
        public double? LicatBaseSolvencyBuffer { get; set; }
        public double? LicatBaseBaseSolvencyBuffer { get; set; }
        /// <summary>
        /// Example: scenario buffer 250 and base buffer 230 give +20. Null if either is missing.
        /// </summary>
        public double? LicatBaseSolvencyBufferChange
            => LicatBaseSolvencyBuffer is { } scenario && LicatBaseBaseSolvencyBuffer is { } baseValue
                ? scenario - baseValue
                : null;
        public double? LicatCapitalResources { get; set; }
        public double? LicatBaseCapitalResources { get; set; }
        public double? LicatCapitalResourcesChange
            => LicatCapitalResources is { } scenario && LicatBaseCapitalResources is { } baseValue
                ? scenario - baseValue
                : null;
        /// <summary>
        /// Total and core ratios are stored for scenario and base, with no derived changes.
        /// </summary>
        public double? LicatTotalRatio { get; set; }
        public double? LicatBaseTotalRatio { get; set; }
        public double? LicatCoreRatio { get; set; }
        public double? LicatBaseCoreRatio { get; set; }
        public string LicatStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for minimum capital required and capital available only; MctRatio
        /// and MctBaseRatio are stored.
        /// </summary>
        public bool MctCalculated { get; set; }
        public double? MctMinimumCapitalRequired { get; set; }
        public double? MctBaseMinimumCapitalRequired { get; set; }
        public double? MctMinimumCapitalRequiredChange
            => MctMinimumCapitalRequired is { } scenario && MctBaseMinimumCapitalRequired is { } baseValue
                ? scenario - baseValue
                : null;
        public double? MctCapitalAvailable { get; set; }
        public double? MctBaseCapitalAvailable { get; set; }
        public double? MctCapitalAvailableChange
            => MctCapitalAvailable is { } scenario && MctBaseCapitalAvailable is { } baseValue
                ? scenario - baseValue
                : null;
        public double? MctRatio { get; set; }
        public double? MctBaseRatio { get; set; }
        public string MctStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for minimum and actual capital. Core capital and the core and
        /// comprehensive ratios are stored without change properties.
        /// </summary>
        public bool CrossCalculated { get; set; }
        public double? CrossMinimumCapital { get; set; }
        public double? CrossBaseMinimumCapital { get; set; }
        public double? CrossMinimumCapitalChange
            => CrossMinimumCapital is { } scenario && CrossBaseMinimumCapital is { } baseValue
                ? scenario - baseValue
                : null;
        public double? CrossActualCapital { get; set; }
        public double? CrossBaseActualCapital { get; set; }
        public double? CrossActualCapitalChange
            => CrossActualCapital is { } scenario && CrossBaseActualCapital is { } baseValue
                ? scenario - baseValue
                : null;
        public double? CrossCoreCapital { get; set; }
        public double? CrossBaseCoreCapital { get; set; }
        public double? CrossCoreRatio { get; set; }
        public double? CrossBaseCoreRatio { get; set; }
        public double? CrossComprehensiveRatio { get; set; }
        public double? CrossBaseComprehensiveRatio { get; set; }
        public string CrossStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for PCA and capital base. CET1 amounts and both coverage ratios are
        /// stored scenario/base pairs.
        /// </summary>
        public bool LagicCalculated { get; set; }
        public double? LagicPca { get; set; }
        public double? LagicBasePca { get; set; }
        public double? LagicPcaChange
            => LagicPca is { } scenario && LagicBasePca is { } baseValue
                ? scenario - baseValue
                : null;
        public double? LagicCapitalBase { get; set; }
        public double? LagicBaseCapitalBase { get; set; }
        public double? LagicCapitalBaseChange
            => LagicCapitalBase is { } scenario && LagicBaseCapitalBase is { } baseValue
                ? scenario - baseValue
                : null;
        public double? LagicCet1 { get; set; }
        public double? LagicBaseCet1 { get; set; }
        public double? LagicCoverage { get; set; }
        public double? LagicBaseCoverage { get; set; }
        public double? LagicCet1Coverage { get; set; }
        public double? LagicBaseCet1Coverage { get; set; }
        public string LagicStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for PCA and capital base. MCA and the solvency ratio are stored as
        /// scenario/base pairs.
        /// </summary>
        public bool HkRbcCalculated { get; set; }
        public double? HkRbcPca { get; set; }
        public double? HkRbcBasePca { get; set; }
        public double? HkRbcPcaChange
            => HkRbcPca is { } scenario && HkRbcBasePca is { } baseValue
                ? scenario - baseValue
                : null;
        public double? HkRbcCapitalBase { get; set; }
        public double? HkRbcBaseCapitalBase { get; set; }
        public double? HkRbcCapitalBaseChange
            => HkRbcCapitalBase is { } scenario && HkRbcBaseCapitalBase is { } baseValue
                ? scenario - baseValue
                : null;
        public double? HkRbcMca { get; set; }
        public double? HkRbcBaseMca { get; set; }
        public double? HkRbcSolvencyRatio { get; set; }
        public double? HkRbcBaseSolvencyRatio { get; set; }
        public string HkRbcStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for TRR and financial resources. MCR and CAR are stored as
        /// scenario/base pairs.
        /// </summary>
        public bool SgRbcCalculated { get; set; }
        public double? SgRbcTrr { get; set; }
        public double? SgRbcBaseTrr { get; set; }
        public double? SgRbcTrrChange
            => SgRbcTrr is { } scenario && SgRbcBaseTrr is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SgRbcFinancialResources { get; set; }
        public double? SgRbcBaseFinancialResources { get; set; }
        public double? SgRbcFinancialResourcesChange
            => SgRbcFinancialResources is { } scenario && SgRbcBaseFinancialResources is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SgRbcMcr { get; set; }
        public double? SgRbcBaseMcr { get; set; }
        public double? SgRbcCar { get; set; }
        public double? SgRbcBaseCar { get; set; }
        public string SgRbcStatus { get; set; } = string.Empty;

        /// <summary>
        /// SstSimulations is a nullable whole-number count, kept apart from the double-valued
        /// figures that follow.
        /// </summary>
        public bool SstCalculated { get; set; }
        public int? SstSimulations { get; set; }
        public double? SstTargetCapital { get; set; }
        public double? SstBaseTargetCapital { get; set; }
        /// <summary>
        /// Example: base target capital 500 and scenario 540 give a change of 40.
        /// </summary>
        public double? SstTargetCapitalChange
            => SstTargetCapital is { } scenario && SstBaseTargetCapital is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SstRtk { get; set; }
        public double? SstBaseRtk { get; set; }
        public double? SstRtkChange
            => SstRtk is { } scenario && SstBaseRtk is { } baseValue
                ? scenario - baseValue
                : null;
        /// <summary>
        /// The SST ratio is stored, not worked out from RTK and target capital.
        /// </summary>
        public double? SstRatio { get; set; }
        public double? SstBaseRatio { get; set; }
        public string SstStatus { get; set; } = string.Empty;

        /// <summary>
        /// Changes are derived for SCR and eligible own funds. MCR and SCR cover are stored pairs,
        /// separate from the main BaseScr and ScenarioTotalScr figures above.
        /// </summary>
        public bool SamCalculated { get; set; }
        public double? SamScr { get; set; }
        public double? SamBaseScr { get; set; }
        public double? SamScrChange
            => SamScr is { } scenario && SamBaseScr is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SamEligibleOwnFunds { get; set; }
        public double? SamBaseEligibleOwnFunds { get; set; }
        public double? SamEligibleOwnFundsChange
            => SamEligibleOwnFunds is { } scenario && SamBaseEligibleOwnFunds is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SamMcr { get; set; }
        public double? SamBaseMcr { get; set; }
        public double? SamScrCover { get; set; }
        public double? SamBaseScrCover { get; set; }
        public string SamStatus { get; set; } = string.Empty;

        /// <summary>
        /// Both a requirement and an extreme requirement are held, but only the requirement and
        /// total adjusted capital get change properties.
        /// </summary>
        public bool SandPCalculated { get; set; }
        public double? SandPRequirement { get; set; }
        public double? SandPBaseRequirement { get; set; }
        public double? SandPRequirementChange
            => SandPRequirement is { } scenario && SandPBaseRequirement is { } baseValue
                ? scenario - baseValue
                : null;
        public double? SandPExtremeRequirement { get; set; }
        public double? SandPBaseExtremeRequirement { get; set; }
        public double? SandPTotalAdjustedCapital { get; set; }
        public double? SandPBaseTotalAdjustedCapital { get; set; }
        public double? SandPTotalAdjustedCapitalChange
            => SandPTotalAdjustedCapital is { } scenario && SandPBaseTotalAdjustedCapital is { } baseValue
                ? scenario - baseValue
                : null;
        /// <summary>
        /// Both ratios and both categories are stored for scenario and base separately, so a
        /// category move can be read by comparing SandPCategory with SandPBaseCategory.
        /// </summary>
        public double? SandPRatio { get; set; }
        public double? SandPBaseRatio { get; set; }
        public double? SandPExtremeRatio { get; set; }
        public double? SandPBaseExtremeRatio { get; set; }
        public string SandPCategory { get; set; } = string.Empty;
        public string SandPBaseCategory { get; set; } = string.Empty;
        public string SandPStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// One valued item under one scenario, identified by owner type, owner id, name and category.
    /// </summary>
    public sealed class SensitivityLineResult
    {
        public string Scenario { get; set; } = string.Empty;
        public string KeyRateBucket { get; set; } = string.Empty;
        public string OwnerType { get; set; } = string.Empty;
        public string OwnerId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public double BaseValue { get; set; }
        public double ScenarioValue { get; set; }
        /// <summary>
        /// Derived on each read: base 50 and scenario 47 give -3.
        /// </summary>
        public double Change => ScenarioValue - BaseValue;
    }

    /// <summary>
    /// Results of one run. The lists start empty, so items can be added without creating them
    /// first.
    /// </summary>
    public sealed class SensitivityPackage
    {
        public List<SensitivityScenarioResult> Scenarios { get; set; } = new();
        public List<SensitivityLineResult> Lines { get; set; } = new();
        /// <summary>
        /// Error messages are collected as plain strings next to the results rather than thrown.
        /// </summary>
        public List<string> Errors { get; set; } = new();
    }
}
