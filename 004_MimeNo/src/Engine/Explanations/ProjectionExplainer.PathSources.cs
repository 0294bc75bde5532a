/*
 * Builds the shared pieces that the other parts of ProjectionExplainer draw on. It writes the
 * source text for the own-funds bridge and for non-fixed-income returns, and it checks whether a
 * run carries enabled spread or equity shocks for a scenario. It also holds, per result row type,
 * the cell names that can be explained. Cells is the public map from row type to keys, and
 * CellLookup is derived from it once for case-insensitive membership tests. Weak-keyed tables
 * (Owners, SectionCache) attach extra objects to rows by reference without keeping those rows
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the cells of projection steps, asset allocations, FX-overlay steps, projected curves and
/// sensitivity results. The owning package is remembered per row object.
/// </summary>
public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Shared invariant culture, so any number formatted with it reads the same whatever the
    /// machine's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Chooses one of three descriptions of how the opening own-funds bridge moves through the
    /// projection. A null scenario gets a generic sentence that covers both options. Otherwise
    /// ScaleRegulatoryOwnFundsBridgeWithBalanceSheet picks the scaled or held wording, and the
    /// subordinated-debt clause is appended only when the link flag is set. For example, scale on
    /// and link off gives "Opening own-funds bridge × projected Solvency II assets ÷ opening assets
    /// (between 0 and 5 times)" with nothing after it.
    /// </summary>
    private static string BridgeSource(ProjectionScenarioInput scenario)
    {
        if (scenario == null) return "Opening own-funds bridge, held or scaled with the projected balance sheet as set for the scenario";
        // Empty when the link flag is off, so appending it to either branch below adds nothing.
        var links = scenario.LinkQualifyingSubDebtToProjectedSubDebt
            ? "; qualifying subordinated debt follows the projected subordinated liabilities" : string.Empty;
        return scenario.ScaleRegulatoryOwnFundsBridgeWithBalanceSheet
            ? "Opening own-funds bridge × projected Solvency II assets ÷ opening assets (between 0 and 5 times)" + links
            : "Opening own-funds bridge held at its opening amount" + links;
    }

    /// <summary>
    /// Returns the RFR-only formula only when a scenario is given and
    /// ForceRfrOnlyNonFixedIncomeReturns is set. A null scenario, or the flag off, gets the general
    /// text, which names both the premium-over-RFR and the fixed-return routes plus the cash
    /// treatment.
    /// </summary>
    private static string ReturnSource(ProjectionScenarioInput scenario)
    {
        if (scenario != null && scenario.ForceRfrOnlyNonFixedIncomeReturns)
            return "Shareholder growth, fund, participation and other pools: value × ((1 + projected 1-year risk-free rate at mid-step)^years − 1); setting 'Force RFR-only non-FI' is on";
        return "Shareholder growth, fund, participation and other pools: value × ((1 + annual return)^years − 1), where the annual return is the projected 1-year risk-free rate at mid-step plus the pool premium, or the pool's fixed return (Projection BRATEDOR 'Non-FI return' or the scenario's pool defaults); cash holdings earn the projected risk-free rate of this date for the length of the step";
    }

    /// <summary>
    /// True when the run has at least one enabled spread shock whose scenario id matches according
    /// to Same. A null shock list, an empty list or only disabled entries all give false.
    /// </summary>
    private static bool HasSpreadPath(ExplanationContext ctx, string scenarioId)
    {
        var list = ctx.Run.ProjectionSpreadShocks;
        return list != null && list.Any(x => x.Enabled && Same(x.ScenarioId, scenarioId));
    }

    /// <summary>
    /// Same test as HasSpreadPath, applied to the run's equity shock list, with the same false
    /// result for a null or empty list.
    /// </summary>
    private static bool HasEquityPath(ExplanationContext ctx, string scenarioId)
    {
        var list = ctx.Run.ProjectionEquityShocks;
        return list != null && list.Any(x => x.Enabled && Same(x.ScenarioId, scenarioId));
    }

    /// <summary>
    /// Holds no instance state; every table and cache root below is static.
    /// </summary>
    public ProjectionExplainer()
    {
    }

    /// <summary>
    /// Cell names that can be explained on a ProjectionScenarioYearResult row. Field initializers
    /// run in the order they are written, so this array and the ones after it must stay above
    /// Cells, or Cells would capture null lists.
    /// </summary>
    private static readonly string[] YearKeys = { "TotalAssets", "BestEstimateLiabilities", "PolicyholderLinkedAssets", "PolicyholderLinkedBel", "OtherLiabilities", "DerivativeLiabilities", "FinancingLiabilities", "TotalLiabilities", "PhysicalAssets", "DerivativeAssets", "FinancingAssets", "NetAssets", "AppliedSpreadShockBp", "AppliedEquityLevelShock", "AppliedCreditDefaultLossFraction", "ProjectedCreditRecoveryCash", "AppliedCreditDowngradeShare", "AppliedCreditRebalancedShare", "SolvencyIiRiskMargin", "SolvencyIiEligibleOwnFunds", "SolvencyIiOwnFundsBridge", "SolvencyIiScr", "SolvencyIiSolvencyRatio", "IcsMavAssets", "IcsCurrentEstimate", "IcsMoce", "IcsMavLiabilities", "IcsEligibleCapitalResources", "IcsPrescribedCapitalRequirement", "IcsCapitalRatioDisplay", "IcsCapitalRatio", "AssetCashflow", "PolicyholderLinkedAssetCashflow", "LiabilityOutgo", "PolicyholderLinkedOutgo", "OtherLiabilityOutgo", "OtherLiabilityRefinancingProceeds", "DerivativeCashflow", "FinancingCashflow", "ShareholderNonFixedIncomeReturn", "PolicyholderLinkedReturn", "NonFixedIncomeReturn", "OperatingAssetScaleChange", "FixedIncomeCreditLoss", "CapitalDistribution", "OpeningBankBalance", "MoneyMarketRate", "MoneyMarketInterest", "NetCashBeforeRebalancing", "Purchases", "Sales", "EndingCash", "FixedIncomeWeightedSpreadBp", "FixedIncomeWeightedRemainingMaturity", "SolvencyIiDiscountBasisAdjustment", "SolvencyIiTransitionalDeduction", "ProjectedProfitBeforeTax", "TaxOnProjectedProfit", "TaxLossCarriedForward", "NewBusinessPremium", "NewBusinessBel", "UnhedgedFxAssetTranslation", "UnhedgedFxLiabilityTranslation", "UnhedgedFxTranslation", "BermudaProjectedMarketRisk", "BermudaProjectedCapitalRequirement", "BermudaProjectedEligibleCapital", "BermudaProjectedSolvencyRatio", "LicatProjectedBaseSolvencyBuffer", "LicatProjectedCapitalResources", "LicatProjectedTotalRatio", "LicatProjectedCoreRatio", "MctProjectedMinimumCapitalRequired", "MctProjectedCapitalAvailable", "MctProjectedRatio", "CrossProjectedMinimumCapital", "CrossProjectedActualCapital", "CrossProjectedCoreRatio", "CrossProjectedComprehensiveRatio", "LagicProjectedPca", "LagicProjectedCapitalBase", "LagicProjectedCet1", "LagicProjectedCoverage", "HkRbcProjectedPca", "HkRbcProjectedMca", "HkRbcProjectedCapitalBase", "HkRbcProjectedSolvencyRatio", "SgRbcProjectedTrr", "SgRbcProjectedMcr", "SgRbcProjectedFinancialResources", "SgRbcProjectedCar", "SstProjectedTargetCapital", "SstProjectedRtk", "SstProjectedRatio", "SstProjectedMvm", "SamProjectedScr", "SamProjectedMcr", "SamProjectedEligibleOwnFunds", "SamProjectedScrCover", "SandPProjectedRequirement", "SandPProjectedSubstantialRequirement", "SandPProjectedSevereRequirement", "SandPProjectedExtremeRequirement", "SandPProjectedTotalAdjustedCapital", "SandPProjectedRatio", "SandPProjectedExtremeRatio", "SandPProjectedCategory" };
    /// <summary>
    /// Every entry here also appears in YearKeys, and OpeningBankBalance is the cash-flow item it
    /// leaves out. This array is not registered in Cells.
    /// </summary>
    private static readonly string[] NextStepKeys = { "AssetCashflow", "PolicyholderLinkedAssetCashflow", "LiabilityOutgo", "PolicyholderLinkedOutgo", "OtherLiabilityOutgo", "OtherLiabilityRefinancingProceeds", "DerivativeCashflow", "FinancingCashflow", "ShareholderNonFixedIncomeReturn", "PolicyholderLinkedReturn", "NonFixedIncomeReturn", "OperatingAssetScaleChange", "FixedIncomeCreditLoss", "CapitalDistribution", "MoneyMarketRate", "MoneyMarketInterest", "NetCashBeforeRebalancing", "Purchases", "Sales", "EndingCash", "NewBusinessPremium", "NewBusinessBel" };
    /// <summary>
    /// Cell names for FxOverlayProjectionStepResult rows; most carry the Base suffix.
    /// </summary>
    private static readonly string[] FxKeys = { "FxMultiplier", "TargetHedgeBase", "AllocatedActualHedgeBase", "SyntheticHedgeBase", "RebalanceAmountBase", "PhysicalFxTranslationBase", "HedgePnlBase", "TransactionAndRollCostBase", "BasisCarryCostBase", "CollateralFundingCostBase", "NetOverlayResultBase", "CumulativeOverlayResultBase", "TotalProjectionAdjustmentBase", "ResidualExposureBase" };
    /// <summary>
    /// Cell names for ProjectionAllocationResult rows. Purchases and Sales also appear in YearKeys,
    /// which causes no clash because each list is keyed by a different row type.
    /// </summary>
    private static readonly string[] AllocationKeys = { "TargetWeight", "LowerBand", "UpperBand", "PreTradeValue", "PreTradeWeight", "Purchases", "Sales", "EndValue", "EndWeight", "TargetCqs", "TargetDurationYears", "TargetSpreadBp" };
    /// <summary>
    /// Cell names for ProjectionCurveResult rows.
    /// </summary>
    private static readonly string[] CurveKeys = { "RolledBaseRfr", "ShockBp", "ProjectedRfr", "ProjectedMarketSwap" };
    /// <summary>
    /// Cell names for SensitivityScenarioResult rows, covering valuation, Solvency II, the other
    /// capital regimes and liquidity. Many regimes follow a scenario, base and change pattern for
    /// the same measure.
    /// </summary>
    private static readonly string[] SensitivityKeys = { "TotalAssets", "BestEstimateLiabilities", "OtherLiabilities", "DerivativeLiabilities", "FinancingLiabilities", "ValuationLiabilities", "ValuationNetAssets", "ValuationNetAssetsChange", "FxOverlayTargetHedgeBase", "FxOverlayActualHedgeBase", "FxOverlaySyntheticTopUpBase", "FxOverlayResidualExposureBase", "VolatilityAdjustmentBp", "VolatilityAdjustmentChangeBp", "RiskMargin", "TotalLiabilities", "OwnFunds", "OwnFundsChange", "ScenarioMarketScr", "ScenarioBasicScr", "ScenarioOperationalRisk", "ScenarioLacTp", "ScenarioLacDt", "ScenarioTotalScr", "ScenarioScrMethod", "BaseScr", "ScenarioScrChange", "FreeSurplus", "DashboardSolvencyRatioDisplay", "DashboardSolvencyRatio", "SolvencyRatioAtBaseScrDisplay", "SolvencyRatioAtBaseScr", "IcsStatus", "IcsPrescribedCapitalRequirement", "IcsBasePrescribedCapitalRequirement", "IcsPcrChange", "IcsCapitalResources", "IcsBaseCapitalResources", "IcsCapitalResourcesChange", "IcsCapitalRatio", "IcsBaseCapitalRatio", "BermudaStatus", "BermudaMarketRisk", "BermudaBaseMarketRisk", "BermudaMarketRiskChange", "BermudaCapitalRequirement", "BermudaBaseCapitalRequirement", "BermudaEligibleCapital", "BermudaBaseEligibleCapital", "BermudaSolvencyRatio", "BermudaBaseSolvencyRatio", "NaicAuthorizedControlLevelRbc", "NaicBaseAuthorizedControlLevelRbc", "NaicAuthorizedControlLevelRbcChange", "NaicTotalAdjustedCapital", "NaicBaseTotalAdjustedCapital", "NaicTotalAdjustedCapitalChange", "NaicRbcRatio", "NaicBaseRbcRatio", "NaicActionLevel", "LicatStatus", "LicatBaseSolvencyBuffer", "LicatBaseBaseSolvencyBuffer", "LicatBaseSolvencyBufferChange", "LicatCapitalResources", "LicatBaseCapitalResources", "LicatCapitalResourcesChange", "LicatTotalRatio", "LicatBaseTotalRatio", "LicatCoreRatio", "LicatBaseCoreRatio", "MctStatus", "MctMinimumCapitalRequired", "MctBaseMinimumCapitalRequired", "MctMinimumCapitalRequiredChange", "MctCapitalAvailable", "MctBaseCapitalAvailable", "MctCapitalAvailableChange", "MctRatio", "MctBaseRatio", "CrossStatus", "CrossMinimumCapital", "CrossBaseMinimumCapital", "CrossMinimumCapitalChange", "CrossActualCapital", "CrossBaseActualCapital", "CrossActualCapitalChange", "CrossCoreCapital", "CrossBaseCoreCapital", "CrossCoreRatio", "CrossBaseCoreRatio", "CrossComprehensiveRatio", "CrossBaseComprehensiveRatio", "LagicStatus", "LagicPca", "LagicBasePca", "LagicPcaChange", "LagicCapitalBase", "LagicBaseCapitalBase", "LagicCapitalBaseChange", "LagicCet1", "LagicBaseCet1", "LagicCoverage", "LagicBaseCoverage", "LagicCet1Coverage", "LagicBaseCet1Coverage", "EsrStatus", "EsrPrescribedCapitalRequirement", "EsrBasePrescribedCapitalRequirement", "EsrPcrChange", "EsrCapitalResources", "EsrBaseCapitalResources", "EsrCapitalResourcesChange", "EsrCapitalRatio", "EsrBaseCapitalRatio", "KicsStatus", "KicsPrescribedCapitalRequirement", "KicsBasePrescribedCapitalRequirement", "KicsPcrChange", "KicsCapitalResources", "KicsBaseCapitalResources", "KicsCapitalResourcesChange", "KicsCapitalRatio", "KicsBaseCapitalRatio", "CollateralCallDerivatives", "CollateralCallFinancing", "CollateralCallFunds", "CollateralCalls", "LiquidAssets", "LiquidityHeadroom", "RateRiseCoveredBp", "TwIcsStatus", "TwIcsPrescribedCapitalRequirement", "TwIcsBasePrescribedCapitalRequirement", "TwIcsPcrChange", "TwIcsCapitalResources", "TwIcsBaseCapitalResources", "TwIcsCapitalResourcesChange", "TwIcsCapitalRatio", "TwIcsBaseCapitalRatio", "HkRbcStatus", "HkRbcPca", "HkRbcBasePca", "HkRbcPcaChange", "HkRbcCapitalBase", "HkRbcBaseCapitalBase", "HkRbcCapitalBaseChange", "HkRbcMca", "HkRbcBaseMca", "HkRbcSolvencyRatio", "HkRbcBaseSolvencyRatio", "SgRbcStatus", "SgRbcTrr", "SgRbcBaseTrr", "SgRbcTrrChange", "SgRbcFinancialResources", "SgRbcBaseFinancialResources", "SgRbcFinancialResourcesChange", "SgRbcMcr", "SgRbcBaseMcr", "SgRbcCar", "SgRbcBaseCar", "SstStatus", "SstSimulations", "SstTargetCapital", "SstBaseTargetCapital", "SstTargetCapitalChange", "SstRtk", "SstBaseRtk", "SstRtkChange", "SstRatio", "SstBaseRatio", "SamStatus", "SamScr", "SamBaseScr", "SamScrChange", "SamEligibleOwnFunds", "SamBaseEligibleOwnFunds", "SamEligibleOwnFundsChange", "SamMcr", "SamBaseMcr", "SamScrCover", "SamBaseScrCover", "SandPStatus", "SandPRequirement", "SandPBaseRequirement", "SandPRequirementChange", "SandPTotalAdjustedCapital", "SandPBaseTotalAdjustedCapital", "SandPTotalAdjustedCapitalChange", "SandPExtremeRequirement", "SandPBaseExtremeRequirement", "SandPRatio", "SandPBaseRatio", "SandPExtremeRatio", "SandPBaseExtremeRatio", "SandPCategory", "SandPBaseCategory" };
    /// <summary>
    /// Cell names for SensitivityLineResult rows.
    /// </summary>
    private static readonly string[] SensitivityLineKeys = { "BaseValue", "ScenarioValue", "Change" };

    /// <summary>
    /// Public registry from row type to its explainable cell names, with each array exposed as a
    /// read-only list. A new row type needs an entry here, and CellLookup picks it up without
    /// further changes.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(ProjectionScenarioYearResult)] = YearKeys,
        [typeof(FxOverlayProjectionStepResult)] = FxKeys,
        [typeof(ProjectionAllocationResult)] = AllocationKeys,
        [typeof(ProjectionCurveResult)] = CurveKeys,
        [typeof(SensitivityScenarioResult)] = SensitivityKeys,
        [typeof(SensitivityLineResult)] = SensitivityLineKeys
    };

    /// <summary>
    /// Built from Cells while the type initializes, so it must stay below Cells. Each list becomes
    /// a case-insensitive set, so "endingcash" matches "EndingCash".
    /// </summary>
    private static readonly Dictionary<Type, HashSet<string>> CellLookup = Cells.ToDictionary(
        x => x.Key,
        x => new HashSet<string>(x.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Remembers the owning package per row, keyed by reference identity. An entry lives only as
    /// long as its row is reachable, so a remembered package never keeps a discarded row alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, ProjectionScenarioPackage> Owners
        = new System.Runtime.CompilerServices.ConditionalWeakTable<object, ProjectionScenarioPackage>();

    /// <summary>
    /// Produces the explanation line for one S&amp;P requirement level. When the value is missing
    /// it returns a not-applicable entry that shows the blank text instead. Otherwise the
    /// description opens with "Opening" at step 0 and "Recalculated at this date:" at later steps.
    /// For example, step 0 with level "substantial" reads "Opening the diversified requirement at
    /// substantial". The cell name is passed as a single-element list.
    /// </summary>
    private static string SandPRequirementInput(ExplanationBuilder builder, ProjectionScenarioYearResult row, string blank,
        string key, string label, double? value, string level, string cell)
    {
        if (!value.HasValue) return builder.NotApplicable(key, label, blank, ExplanationFormat.Amount, null, [cell]);
        return builder.Input(key, label, value.Value, ExplanationFormat.Amount,
            (row.Step == 0 ? "Opening" : "Recalculated at this date:") + " the diversified requirement at " + level,
            Regulation.SandP.Requirement, null, "", null, [cell]);
    }

    /// <summary>
    /// Immutable pair of a built explanation section and the object it was built for.
    /// </summary>
    private sealed class SectionEntry
    {
        public SectionEntry(ExplanationSection section, object owner)
        {
            Section = section;
            Owner = owner;
        }

        public ExplanationSection Section { get; }
        public object Owner { get; }
    }

    /// <summary>
    /// One weak table of section entries per cache instance. Rows are keyed by reference, and
    /// entries drop out once their row becomes unreachable.
    /// </summary>
    private sealed class SectionCache
    {
        public System.Runtime.CompilerServices.ConditionalWeakTable<object, SectionEntry> Rows { get; }
            = new System.Runtime.CompilerServices.ConditionalWeakTable<object, SectionEntry>();
    }

    /// <summary>
    /// Immutable reference holder for a single CurveSet.
    /// </summary>
    private sealed class CurveHolder
    {
        public CurveHolder(CurveSet curves)
        {
            Curves = curves;
        }

        public CurveSet Curves { get; }
    }
}
