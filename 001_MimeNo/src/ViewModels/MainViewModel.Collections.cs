/*
 * Holds the state the main window binds to, for one run at a time, across many capital regimes.
 * Editable input tables use collection properties with private setters, so this class can put in
 * whole new instances. Result tables are get-only collections, so bindings keep one instance for
 * the view model's life. Each regime's summary, parameter sections and line inputs live in private
 * fields. Choice lists are fixed when the object is built. The constructor needs a regime
 * activation service, wires a one-second timer to the projection timing text, then calls
 * ReplaceRun and RefreshSavedRuns, in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// One engine instance is created with the view model. The field is readonly, so every use in
    /// this class goes through this same object.
    /// </summary>
    private readonly SolvencyCalculationEngine _engine = new();
    /// <summary>
    /// Both regime activation texts start empty, so a bound text block shows nothing until
    /// something assigns them.
    /// </summary>
    private string _regimeActivationText = string.Empty;
    private string _regimeActivationDetailText = string.Empty;

/// <summary>
/// A single repository instance, readonly like the engine, so it is never swapped after
/// construction.
/// </summary>
private readonly RunRepository _repository = new();
    /// <summary>
    /// Starts as an empty RunModel. Field initializers run before the constructor body, so the
    /// field holds an object before ReplaceRun is called at the end of the constructor.
    /// </summary>
    private RunModel _run = new();
    /// <summary>
    /// This and the summaries below start as default instances rather than null. Bindings to the
    /// summary properties therefore have an object to read before any calculation has run.
    /// </summary>
    private CalculationSummary _summary = new();
    private IcsCalculationSummary _icsSummary = new();
    private BermudaCalculationSummary _bermudaBscrSummary = new();
    private NaicRbcSummary _naicRbcSummary = new();
    private AssetPortfolioMetrics _assetMetrics = new();
    private LiabilityPortfolioMetrics _liabilityMetrics = new();
    /// <summary>
    /// The first text the status line shows. The Status setter stores a null as an empty string.
    /// </summary>
    private string _status = "Create a run or import an Excel input file.";
    /// <summary>
    /// Default sort for the curve table: Regime, then Currency, CurveType, Scenario and Tenor. The
    /// CurveSort1 to CurveSort5 properties expose these five fields.
    /// </summary>
    private string _curveSort1 = "Regime";
    private string _curveSort2 = "Currency";
    private string _curveSort3 = "CurveType";
    private string _curveSort4 = "Scenario";
    private string _curveSort5 = "Tenor";
    /// <summary>
    /// The three progress texts start empty and stay empty until a running job writes them.
    /// </summary>
    private string _scenarioProgressText = string.Empty;
    private string _sensitivityProgressText = string.Empty;
    private string _projectionProgressText = string.Empty;
    /// <summary>
    /// Both maximums start at 1.0 rather than 0, so a bound progress range is not empty before a
    /// job sets its own maximum.
    /// </summary>
    private double _projectionProgressMaximum = 1.0;
    private double _projectionWorkProgressMaximum = 1.0;
    /// <summary>
    /// Starts true, so work progress shows as indeterminate until code sets it to false.
    /// </summary>
    private bool _projectionWorkProgressIsIndeterminate = true;
    /// <summary>
    /// Refreshed by UpdateProjectionTimingText. The constructor wires that method to every tick of
    /// the one-second projection timer.
    /// </summary>
    private string _projectionTimingText = string.Empty;
    /// <summary>
    /// Starts empty. No projection notice is waiting at construction.
    /// </summary>
    private string _pendingProjectionNotice = string.Empty;
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Base" and "BASE" find the same package. Adding both
    /// with Dictionary.Add throws for a duplicate key, while the indexer setter overwrites the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<string, ProjectionScenarioPackage> _projectionPackages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty, before any projection scenario is chosen.
    /// </summary>
    private string _selectedProjectionScenarioId = string.Empty;
    /// <summary>
    /// A value that is empty or only whitespace makes SecuritisationStructureSummary use its
    /// "linked to a securitisation structure" wording. Any other value is quoted in the "Sec
    /// structure =" wording.
    /// </summary>
    private string _selectedSecuritisationStructureId = string.Empty;
    /// <summary>
    /// Three fixed pairs of a CapitalModelMode value and its display label, built once in the
    /// initializer and exposed read-only.
    /// </summary>
    public IReadOnlyList<CapitalModelModeChoice> CapitalModelModeChoices { get; } =
    [
        new CapitalModelModeChoice(CapitalModelMode.StandardFormula, "Standard Formula"),
        new CapitalModelModeChoice(CapitalModelMode.PimProxy, "PIM proxy / calibrated model"),
        new CapitalModelModeChoice(CapitalModelMode.ExternalCapital, "External capital result")
    ];
    /// <summary>
    /// The scenario label for results starts as "Base".
    /// </summary>
    private string _resultsScenarioLabel = "Base";

    /// <summary>
    /// Input tables have a private setter, so this class can assign a new collection instance
    /// instead of only editing the contents. These auto-property setters raise no property change
    /// notification of their own.
    /// </summary>
    public ObservableCollection<AssetInput> Assets { get; private set; } = [];
    public ObservableCollection<LiabilityInput> Liabilities { get; private set; } = [];
    public ObservableCollection<OtherLiabilityInput> OtherLiabilities { get; private set; } = [];
    public ObservableCollection<UnderwritingStressInput> UnderwritingStressInputs { get; private set; } = [];
    public ObservableCollection<CapitalModelInput> CapitalModelInputs { get; private set; } = [];
    public ObservableCollection<DerivativeInput> Derivatives { get; private set; } = [];
    public ObservableCollection<SecuritiesFinancingTransactionInput> SecuritiesFinancingTransactions { get; private set; } = [];
    public ObservableCollection<SecuritisationPoolInput> SecuritisationPools { get; private set; } = [];
    public ObservableCollection<SecuritisationTrancheInput> SecuritisationTranches { get; private set; } = [];
    public ObservableCollection<SecuritisationDealInput> SecuritisationDeals { get; private set; } = [];
    public ObservableCollection<FundInput> Funds { get; private set; } = [];
    public ObservableCollection<FundHoldingInput> FundHoldings { get; private set; } = [];
    public ObservableCollection<FundAllocationInput> FundAllocations { get; private set; } = [];
    /// <summary>
    /// Curve points are the rows that CurveSort1 to CurveSort5 order.
    /// </summary>
    public ObservableCollection<CurvePoint> Curves { get; private set; } = [];
    public ObservableCollection<FxRateInput> FxRates { get; private set; } = [];
    public ObservableCollection<SpreadParameter> SpreadParameters { get; private set; } = [];
    public ObservableCollection<ScalarParameter> ScalarParameters { get; private set; } = [];
    public ObservableCollection<OtherScrInput> OtherScrInputs { get; private set; } = [];
    public ObservableCollection<ExplicitCashflowInput> Cashflows { get; private set; } = [];
    public ObservableCollection<KeyRateBucketInput> KeyRateBuckets { get; private set; } = [];
    /// <summary>
    /// Option and result collections have no setter. Code refills them in place, and a binding to
    /// the property keeps the same instance throughout.
    /// </summary>
    public ObservableCollection<SensitivityScenarioOption> SensitivityScenarioOptions { get; } = [];
    public ObservableCollection<MarketStressSensitivityOption> MarketStressScenarioOptions { get; } = [];
    /// <summary>
    /// Tailored market stresses and their components are two separate input tables, each
    /// replaceable through its private setter.
    /// </summary>
    public ObservableCollection<TailoredMarketStressInput> TailoredMarketStresses { get; private set; } = [];
    public ObservableCollection<TailoredMarketStressComponentInput> TailoredMarketStressComponents { get; private set; } = [];
    /// <summary>
    /// Has the same element type as TailoredMarketStressComponents but is a separate, get-only
    /// collection. Adding rows to it or removing rows from it leaves the membership of the full
    /// component table unchanged.
    /// </summary>
    public ObservableCollection<TailoredMarketStressComponentInput> SelectedTailoredMarketStressComponents { get; } = [];
    public ObservableCollection<KeyRateSensitivityOption> SensitivityKeyRateOptions { get; } = [];
    public ObservableCollection<InflationIndexPoint> InflationIndexData { get; private set; } = [];
    public ObservableCollection<InflationCurvePoint> InflationCurves { get; private set; } = [];
    public ObservableCollection<InflationSeasonalityInput> InflationSeasonality { get; private set; } = [];
    public ObservableCollection<RatingMappingInput> RatingMappings { get; private set; } = [];
    /// <summary>
    /// From here to IcsConcentrationSettings these are replaceable input tables. The get-only rows
    /// between them, such as coverage and audit rows, are output collections filled in place.
    /// </summary>
    public ObservableCollection<IcsInsuranceSettingsInput> IcsInsuranceSettings { get; private set; } = [];
    public ObservableCollection<IcsLifeGroupInput> IcsLifeGroups { get; private set; } = [];
    public ObservableCollection<IcsLifeProjectionInput> IcsLifeProjection { get; private set; } = [];
    public ObservableCollection<IcsLifeScenarioInput> IcsLifeScenarios { get; private set; } = [];
    public ObservableCollection<IcsNonLifeExposureInput> IcsNonLifeExposures { get; private set; } = [];
    public ObservableCollection<IcsCatastropheInput> IcsCatastropheInputs { get; private set; } = [];
    public ObservableCollection<IcsCatSafeguardInput> IcsCatSafeguards { get; private set; } = [];
    public ObservableCollection<IcsInsuranceRecoveryInput> IcsInsuranceRecoveries { get; private set; } = [];
    public ObservableCollection<IcsMarketBasisInput> IcsMarketBases { get; private set; } = [];
    public ObservableCollection<IcsRealEstateScopeInput> IcsRealEstateScope { get; private set; } = [];
    /// <summary>
    /// Coverage and audit rows have no setter, unlike the input tables around them, so they are
    /// emptied and refilled rather than replaced.
    /// </summary>
    public ObservableCollection<IcsMarketCoverageRow> IcsMarketCoverageRows { get; } = [];
    public ObservableCollection<IcsLookThroughChargeRow> IcsLookThroughAuditRows { get; } = [];
    public ObservableCollection<IcsInsuranceAuditRow> IcsInsuranceAuditRows { get; } = [];
    public ObservableCollection<IcsCurvePoint> IcsCurves { get; private set; } = [];
    public ObservableCollection<IcsLiabilityAssignmentInput> IcsLiabilityAssignments { get; private set; } = [];
    public ObservableCollection<IcsAssetClassificationInput> IcsAssetClassifications { get; private set; } = [];
    public ObservableCollection<IcsRiskChargeInput> IcsRiskChargeInputs { get; private set; } = [];
    public ObservableCollection<IcsOperationalRiskInput> IcsOperationalRiskInputs { get; private set; } = [];
    public ObservableCollection<IcsCapitalResourceInput> IcsCapitalResources { get; private set; } = [];
    public ObservableCollection<IcsBalanceSheetInput> IcsBalanceSheetInputs { get; private set; } = [];
    public ObservableCollection<IcsCurrencyStressInput> IcsCurrencyStresses { get; private set; } = [];
    public ObservableCollection<IcsConcentrationExposureInput> IcsConcentrationExposures { get; private set; } = [];
    public ObservableCollection<IcsConcentrationSettingsInput> IcsConcentrationSettings { get; private set; } = [];
    /// <summary>
    /// The NAIC input tables, from factor packs through the health projection formula rows, all use
    /// the private-setter pattern and can be replaced as a group.
    /// </summary>
    public ObservableCollection<NaicFactorPackInput> NaicFactorPacks { get; private set; } = [];
    public ObservableCollection<NaicFactorPackChangeInput> NaicFactorPackChanges { get; private set; } = [];
    public ObservableCollection<NaicAssetClassificationInput> NaicAssetClassifications { get; private set; } = [];
    public ObservableCollection<NaicAssetFactorInput> NaicAssetFactors { get; private set; } = [];
    public ObservableCollection<NaicFormulaFactorInput> NaicFormulaFactors { get; private set; } = [];
    public ObservableCollection<NaicFormulaLineInput> NaicFormulaLines { get; private set; } = [];
    public ObservableCollection<NaicAssetTaxEffectInput> NaicAssetTaxEffects { get; private set; } = [];
    public ObservableCollection<NaicComponentControlInput> NaicComponentControls { get; private set; } = [];
    public ObservableCollection<NaicCapitalLineInput> NaicCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicStatutoryBalanceSheetLineInput> NaicStatutoryBalanceSheetLines { get; private set; } = [];
    public ObservableCollection<NaicPcFactorInput> NaicPcFactors { get; private set; } = [];
    public ObservableCollection<NaicPcUnderwritingLineInput> NaicPcUnderwritingLines { get; private set; } = [];
    public ObservableCollection<NaicPcComponentLineInput> NaicPcComponentLines { get; private set; } = [];
    public ObservableCollection<NaicPcComponentControlInput> NaicPcComponentControls { get; private set; } = [];
    public ObservableCollection<NaicPcCapitalLineInput> NaicPcCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicHealthFactorInput> NaicHealthFactors { get; private set; } = [];
    public ObservableCollection<NaicHealthComponentLineInput> NaicHealthComponentLines { get; private set; } = [];
    public ObservableCollection<NaicHealthComponentControlInput> NaicHealthComponentControls { get; private set; } = [];
    public ObservableCollection<NaicHealthCapitalLineInput> NaicHealthCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicProjectionComponentInput> NaicProjectionComponents { get; private set; } = [];
    public ObservableCollection<NaicProjectionCapitalInput> NaicProjectionCapital { get; private set; } = [];
    public ObservableCollection<NaicProjectionStatutoryLineInput> NaicProjectionStatutoryLines { get; private set; } = [];
    public ObservableCollection<NaicProjectionStatutoryControlInput> NaicProjectionStatutoryControls { get; private set; } = [];
    public ObservableCollection<NaicLifeProjectionCapitalLineInput> NaicLifeProjectionCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicPcProjectionComponentInput> NaicPcProjectionComponents { get; private set; } = [];
    public ObservableCollection<NaicPcProjectionCapitalInput> NaicPcProjectionCapital { get; private set; } = [];
    public ObservableCollection<NaicPcProjectionCapitalLineInput> NaicPcProjectionCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicPcProjectionFormulaInput> NaicPcProjectionFormula { get; private set; } = [];
    public ObservableCollection<NaicHealthProjectionComponentInput> NaicHealthProjectionComponents { get; private set; } = [];
    public ObservableCollection<NaicHealthProjectionCapitalInput> NaicHealthProjectionCapital { get; private set; } = [];
    public ObservableCollection<NaicHealthProjectionCapitalLineInput> NaicHealthProjectionCapitalLines { get; private set; } = [];
    public ObservableCollection<NaicHealthProjectionFormulaInput> NaicHealthProjectionFormula { get; private set; } = [];
    /// <summary>
    /// Bermuda curve points and generic regime curve points are two separate input tables.
    /// </summary>
    public ObservableCollection<BermudaCurvePoint> BermudaCurves { get; private set; } = [];
    public ObservableCollection<RegimeCurvePoint> RegimeCurves { get; private set; } = [];
    /// <summary>
    /// These three choice lists are read once, from the static All lists of RegimeCurveRegimes,
    /// RegimeCurveTypes and BermudaCurveScenarios, when the view model is built.
    /// </summary>
    public IReadOnlyList<string> RegimeCurveRegimeChoices { get; } = RegimeCurveRegimes.All;
    public IReadOnlyList<string> RegimeCurveTypeChoices { get; } = RegimeCurveTypes.All;
    public IReadOnlyList<string> BermudaCurveScenarioChoices { get; } = BermudaCurveScenarios.All;
    /// <summary>
    /// Bermuda item overrides and volatility adjustments are replaceable input tables, like those
    /// above.
    /// </summary>
    public ObservableCollection<BermudaItemOverrideInput> BermudaItemOverrides { get; private set; } = [];
    public ObservableCollection<VolatilityAdjustmentInput> VolatilityAdjustments { get; private set; } = [];
    /// <summary>
    /// The four projection input tables are replaceable. The projection result collections that
    /// follow are get-only.
    /// </summary>
    public ObservableCollection<ProjectionScenarioInput> ProjectionScenarios { get; private set; } = [];
    public ObservableCollection<ProjectionCurveShockInput> ProjectionCurveShocks { get; private set; } = [];
    public ObservableCollection<ProjectionYieldCurveInput> ProjectionYieldCurves { get; private set; } = [];
    public ObservableCollection<ProjectionBratedorTargetInput> ProjectionBratedorTargets { get; private set; } = [];
    /// <summary>
    /// Projection results start empty and are filled in place, so bindings keep one instance across
    /// projection runs.
    /// </summary>
    public ObservableCollection<ProjectionScenarioYearResult> ProjectionScenarioYears { get; } = [];
    public ObservableCollection<ProjectionAllocationResult> ProjectionAllocations { get; } = [];
    public ObservableCollection<ProjectionCurveResult> ProjectionCurveResults { get; } = [];
    public ObservableCollection<FxOverlayProjectionStepResult> ProjectionFxOverlayResults { get; } = [];
    public ObservableCollection<NaicProjectionComponentResult> NaicProjectionComponentResults { get; } = [];
    public ObservableCollection<NaicProjectionFormulaComponentResult> NaicProjectionFormulaComponentResults { get; } = [];
    public ObservableCollection<NaicProjectionStatutoryLineResult> NaicProjectionStatutoryLineResults { get; } = [];
    public ObservableCollection<NaicProjectionCapitalChangeResult> NaicProjectionCapitalChangeResults { get; } = [];
    /// <summary>
    /// Projection warnings and notes are plain strings, not structured notices.
    /// </summary>
    public ObservableCollection<string> ProjectionWarnings { get; } = [];
    public ObservableCollection<string> ProjectionNotes { get; } = [];
    /// <summary>
    /// Sensitivity scenario and line results are get-only collections.
    /// </summary>
    public ObservableCollection<SensitivityScenarioResult> SensitivityScenarios { get; } = [];
    /// <summary>
    /// The Count of this collection is the number shown in both wordings of
    /// SecuritisationStructureSummary. That text is computed when read, so it reflects the current
    /// contents.
    /// </summary>
    public ObservableCollection<AssetInput> SecuritisationLinkedAssets { get; } = [];
    public ObservableCollection<SensitivityLineResult> SensitivityLines { get; } = [];
    /// <summary>
    /// The base valuation results for assets, liabilities, derivatives and securities financing
    /// transactions.
    /// </summary>
    public ObservableCollection<AssetResult> AssetResults { get; } = [];
    public ObservableCollection<LiabilityResult> LiabilityResults { get; } = [];
    public ObservableCollection<DerivativeResult> DerivativeResults { get; } = [];
    public ObservableCollection<SecuritiesFinancingTransactionResult> SecuritiesFinancingTransactionResults { get; } = [];
    /// <summary>
    /// ICS result and audit collections. Several of them share a result type.
    /// </summary>
    public ObservableCollection<IcsNdsrAuditRow> IcsNdsrAuditRows { get; } = [];
    public ObservableCollection<IcsAssetChargeResult> IcsAssetCharges { get; } = [];
    public ObservableCollection<IcsRatingAuditRow> IcsRatingAuditRows { get; } = [];
    /// <summary>
    /// Uses the same IcsAssetChargeResult type as IcsAssetCharges, but is its own collection.
    /// </summary>
    public ObservableCollection<IcsAssetChargeResult> IcsMortgageCharges { get; } = [];
    public ObservableCollection<IcsLiabilityChargeResult> IcsLiabilityCharges { get; } = [];
    public ObservableCollection<IcsDerivativeChargeResult> IcsDerivativeCharges { get; } = [];
    public ObservableCollection<IcsSftChargeResult> IcsSecuritiesFinancingTransactionCharges { get; } = [];
    public ObservableCollection<IcsModuleResult> IcsModules { get; } = [];
    public ObservableCollection<IcsChargeComponentResult> IcsChargeComponents { get; } = [];
    /// <summary>
    /// Coverage issues and coverage notes are held as two separate BusinessNotice collections.
    /// </summary>
    public ObservableCollection<BusinessNotice> IcsCoverageIssues { get; } = [];
    public ObservableCollection<BusinessNotice> IcsCoverageNotes { get; } = [];
    /// <summary>
    /// NAIC result collections. The input tables above have matching names, but these have no
    /// setter.
    /// </summary>
    public ObservableCollection<NaicAssetChargeResult> NaicAssetCharges { get; } = [];
    public ObservableCollection<NaicAssetRiskChargeResult> NaicAssetRiskCharges { get; } = [];
    public ObservableCollection<NaicScheduleReconciliationResult> NaicScheduleReconciliations { get; } = [];
    public ObservableCollection<NaicFormulaLineResult> NaicFormulaLineResults { get; } = [];
    public ObservableCollection<NaicAssetTaxEffectResult> NaicAssetTaxEffectResults { get; } = [];
    public ObservableCollection<NaicComponentResult> NaicComponentResults { get; } = [];
    public ObservableCollection<NaicCapitalLineResult> NaicCapitalLineResults { get; } = [];
    public ObservableCollection<NaicStatutoryBalanceSheetLineResult> NaicStatutoryBalanceSheetLineResults { get; } = [];
    public ObservableCollection<NaicTacBridgeLineResult> NaicTacBridgeLineResults { get; } = [];
    public ObservableCollection<NaicPcUnderwritingLineResult> NaicPcUnderwritingLineResults { get; } = [];
    public ObservableCollection<NaicPcComponentResult> NaicPcComponentResults { get; } = [];
    public ObservableCollection<NaicPcCapitalLineResult> NaicPcCapitalLineResults { get; } = [];
    public ObservableCollection<NaicHealthComponentLineResult> NaicHealthComponentLineResults { get; } = [];
    public ObservableCollection<NaicHealthComponentResult> NaicHealthComponentResults { get; } = [];
    public ObservableCollection<NaicHealthCapitalLineResult> NaicHealthCapitalLineResults { get; } = [];
    /// <summary>
    /// NAIC coverage issues use their own NaicCoverageIssue type, not the BusinessNotice type used
    /// for ICS.
    /// </summary>
    public ObservableCollection<NaicCoverageIssue> NaicCoverageIssues { get; } = [];
    /// <summary>
    /// Three fixed pairs of a BermudaBscrProxyMethod value and the label shown for it, built once
    /// and exposed read-only.
    /// </summary>
    public IReadOnlyList<BermudaProxyMethodChoice> BermudaProxyMethods { get; } =
    [
        new BermudaProxyMethodChoice(BermudaBscrProxyMethod.Automatic, "Automatic (history, then factor, else 10% fallback)"),
        new BermudaProxyMethodChoice(BermudaBscrProxyMethod.FirstSubmission, "First submission"),
        new BermudaProxyMethodChoice(BermudaBscrProxyMethod.ManualOverride, "Manual override")
    ];
    /// <summary>
    /// Bermuda charge results for assets, liabilities, derivatives and securities financing
    /// transactions.
    /// </summary>
    public ObservableCollection<BermudaAssetChargeResult> BermudaAssetCharges { get; } = [];
    public ObservableCollection<BermudaLiabilityChargeResult> BermudaLiabilityCharges { get; } = [];
    public ObservableCollection<BermudaDerivativeChargeResult> BermudaDerivativeCharges { get; } = [];
    public ObservableCollection<BermudaSftChargeResult> BermudaSecuritiesFinancingTransactionCharges { get; } = [];
    /// <summary>
    /// Fund and securitisation look-through charges reuse the asset charge types:
    /// IcsAssetChargeResult for ICS and BermudaAssetChargeResult for Bermuda.
    /// </summary>
    public ObservableCollection<IcsAssetChargeResult> IcsFundAssetCharges { get; } = [];
    public ObservableCollection<BermudaAssetChargeResult> BermudaFundAssetCharges { get; } = [];
    public ObservableCollection<IcsAssetChargeResult> IcsSecuritisationAssetCharges { get; } = [];
    public ObservableCollection<BermudaAssetChargeResult> BermudaSecuritisationAssetCharges { get; } = [];
    /// <summary>
    /// Fund constituent rows and currency hedge profile rows are get-only result collections.
    /// </summary>
    public ObservableCollection<FundConstituentScrRow> FundConstituentScrRows { get; } = [];
    public ObservableCollection<CurrencyHedgeProfileRow> CurrencyHedgeProfile { get; } = [];
    /// <summary>
    /// Asset and liability profiles share the BalanceSheetSlice type.
    /// </summary>
    public ObservableCollection<BalanceSheetSlice> AssetProfile { get; } = [];
    public ObservableCollection<BalanceSheetSlice> LiabilityProfile { get; } = [];
    /// <summary>
    /// Dashboard metrics and own-funds bridge rows are filled in place.
    /// </summary>
    public ObservableCollection<DashboardMetric> BalanceSheetMetrics { get; } = [];
    public ObservableCollection<OwnFundsBridgeRow> OwnFundsBridgeMetrics { get; } = [];
    /// <summary>
    /// SCR components are a get-only result collection.
    /// </summary>
    public ObservableCollection<ScrComponentResult> ScrComponents { get; } = [];
    /// <summary>
    /// The constructor calls RefreshSavedRuns as its last step.
    /// </summary>
    public ObservableCollection<SavedRunInfo> SavedRuns { get; } = [];
    /// <summary>
    /// Each key in CapitalAggregationKeys.All is projected to a SelectionChoice that pairs it with
    /// its DisplayName. ToArray materialises the list once, so binding to it does not rerun the
    /// Select.
    /// </summary>
    public IReadOnlyList<SelectionChoice> CapitalAggregationKeyChoices { get; } = CapitalAggregationKeys.All.Select(x => new SelectionChoice(x, CapitalAggregationKeys.DisplayName(x))).ToArray();
    /// <summary>
    /// Built the same way as the aggregation key choices, from UnderwritingStressModules.All and
    /// its DisplayName.
    /// </summary>
    public IReadOnlyList<SelectionChoice> UnderwritingModuleChoices { get; } = UnderwritingStressModules.All.Select(x => new SelectionChoice(x, UnderwritingStressModules.DisplayName(x))).ToArray();
    /// <summary>
    /// A readonly list of collections typed only as INotifyCollectionChanged. The list reference
    /// never changes, but its contents can.
    /// </summary>
    private readonly List<INotifyCollectionChanged> _watchedPositionCollections = [];
    /// <summary>
    /// Three fixed texts for the Solvency II curve source.
    /// </summary>
    public IReadOnlyList<string> SolvencyIiCurveSourceChoices { get; } =
        ["Supplied curves", "Built from market curves", "Built base, generated stresses"];
    /// <summary>
    /// The ICS curve source list has two of the three Solvency II texts. It has no "Built base,
    /// generated stresses" entry.
    /// </summary>
    public IReadOnlyList<string> IcsCurveSourceChoices { get; } =
        ["Supplied curves", "Built from market curves"];
    /// <summary>
    /// Two fixed texts for where market curves come from.
    /// </summary>
    public IReadOnlyList<string> MarketCurveOriginChoices { get; } =
        ["Curve data workbook", "This run's market swap curves"];
    /// <summary>
    /// Provenance and issue lists are kept per regime, one pair for Solvency II and one for ICS.
    /// </summary>
    public ObservableCollection<CurveBuildProvenanceItem> SolvencyIiBuildProvenance { get; } = [];
    public ObservableCollection<CurveBuildProvenanceItem> IcsBuildProvenance { get; } = [];
    /// <summary>
    /// These types are written with their full namespace because MimeNo.Engine.CurveBuilding is not
    /// among this file's using directives.
    /// </summary>
    public ObservableCollection<MimeNo.Engine.CurveBuilding.CurveBuildIssue> SolvencyIiBuildIssues { get; } = [];
    public ObservableCollection<MimeNo.Engine.CurveBuilding.CurveBuildIssue> IcsBuildIssues { get; } = [];
    /// <summary>
    /// Curve comparisons and overview rows are not split by regime.
    /// </summary>
    public ObservableCollection<MimeNo.Engine.CurveBuilding.CurveBuildCurveComparison> CurveBuildCurveComparisons { get; } = [];
    public ObservableCollection<MimeNo.Engine.CurveBuilding.CurveBuildOverviewRow> CurveBuildOverview { get; } = [];
    /// <summary>
    /// HK RBC state. The summary starts as a default instance, and its parameter sections start as
    /// an empty array.
    /// </summary>
    private HkRbcSummary _hkRbcSummary = new();
    private IReadOnlyList<RegimeParameterSection> _hkRbcParameterSections = Array.Empty<RegimeParameterSection>();
    /// <summary>
    /// HK RBC input tables are held only in private fields declared here, with no public property
    /// in this file.
    /// </summary>
    private ObservableCollection<HkRbcCatastropheExposureInput> _hkRbcCatastropheExposures = [];
    /// <summary>
    /// HK RBC factor overrides reuse the CanadaFactorOverrideInput type.
    /// </summary>
    private ObservableCollection<CanadaFactorOverrideInput> _hkRbcFactorOverrides = [];
    private ObservableCollection<HkRbcAssetLineInput> _hkRbcAssetLines = [];
    private ObservableCollection<HkRbcLiabilityLineInput> _hkRbcLiabilityLines = [];
    private ObservableCollection<HkRbcTradeLineInput> _hkRbcTradeLines = [];
    /// <summary>
    /// HK RBC result collections. The component, capital line, coverage and factor lists reuse the
    /// Canada result types.
    /// </summary>
    public ObservableCollection<HkRbcAssetChargeResult> HkRbcAssets { get; } = [];
    public ObservableCollection<HkRbcLiabilityChargeResult> HkRbcLiabilities { get; } = [];
    public ObservableCollection<HkRbcDerivativeChargeResult> HkRbcDerivatives { get; } = [];
    public ObservableCollection<HkRbcSftChargeResult> HkRbcSfts { get; } = [];
    public ObservableCollection<HkRbcPartResult> HkRbcParts { get; } = [];
    public ObservableCollection<HkRbcMarketRiskResult> HkRbcMarketRisks { get; } = [];
    public ObservableCollection<HkRbcLifeRiskResult> HkRbcLifeRisks { get; } = [];
    public ObservableCollection<HkRbcLineResult> HkRbcLines { get; } = [];
    public ObservableCollection<HkRbcCatastropheResult> HkRbcCatastrophes { get; } = [];
    public ObservableCollection<HkRbcCurrencyPositionResult> HkRbcCurrencyPositions { get; } = [];
    public ObservableCollection<CanadaComponentResult> HkRbcComponents { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> HkRbcCapitalLines { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> HkRbcCoverageIssues { get; } = [];
    public ObservableCollection<CanadaFactorUsed> HkRbcFactors { get; } = [];
    /// <summary>
    /// The ICS overview, ESR, K-ICS and TW-ICS figures are four separate IcsCalculationSummary
    /// instances, each starting as a default object.
    /// </summary>
    private IcsCalculationSummary _icsOverviewSummary = new();
    private IcsCalculationSummary _esrSummary = new();
    private IcsCalculationSummary _kicsSummary = new();
    /// <summary>
    /// Text for the K-ICS basic capital, starting empty.
    /// </summary>
    private string _kicsBasicCapitalText = string.Empty;
    private IcsCalculationSummary _twIcsSummary = new();
    /// <summary>
    /// Text for the TW-ICS capital level, starting empty.
    /// </summary>
    private string _twIcsCapitalLevelText = string.Empty;
    /// <summary>
    /// The selected family basis starts at IcsBasis.Ics.Name.
    /// </summary>
    private string _selectedIcsFamilyBasis = IcsBasis.Ics.Name;
    /// <summary>
    /// Family choices and comparison and difference rows are created with new() instead of []. Both
    /// give an empty collection.
    /// </summary>
    public ObservableCollection<string> IcsFamilyChoices { get; } = new();
    public ObservableCollection<IcsFamilyComparisonRow> IcsFamilyComparisonRows { get; } = new();
    public ObservableCollection<IcsFamilyDifferenceRow> IcsFamilyDifferenceRows { get; } = new();
    /// <summary>
    /// Starts from RegimeDefaults.BuiltIn(). The field is not readonly, so it can be replaced
    /// later.
    /// </summary>
    private RegimeDefaults _regimeDefaults = RegimeDefaults.BuiltIn();
    /// <summary>
    /// The list reference is readonly, but RegimeOverlay entries can be added and removed.
    /// </summary>
    private readonly List<RegimeOverlay> _waitingRegimes = [];
    /// <summary>
    /// Parameter sections for Bermuda, NAIC, LICAT and MCT start as empty arrays rather than null.
    /// </summary>
    private IReadOnlyList<RegimeParameterSection> _bermudaParameterSections = Array.Empty<RegimeParameterSection>();
    private IReadOnlyList<RegimeParameterSection> _naicParameterSections = Array.Empty<RegimeParameterSection>();
    private IReadOnlyList<RegimeParameterSection> _licatParameterSections = Array.Empty<RegimeParameterSection>();
    private IReadOnlyList<RegimeParameterSection> _mctParameterSections = Array.Empty<RegimeParameterSection>();
    /// <summary>
    /// LICAT input tables. The asset and trade lines use the shared CanadaAssetLineInput and
    /// CanadaTradeLineInput types.
    /// </summary>
    private ObservableCollection<LicatRegionInput> _licatRegions = [];
    private ObservableCollection<CanadaFactorOverrideInput> _licatFactorOverrides = [];
    private ObservableCollection<CanadaAssetLineInput> _licatAssetLines = [];
    private ObservableCollection<LicatLiabilityLineInput> _licatLiabilityLines = [];
    private ObservableCollection<CanadaTradeLineInput> _licatTradeLines = [];
    /// <summary>
    /// MCT input tables. They use the same Canada asset, trade and override types as LICAT, but
    /// liabilities use MctLiabilityLineInput.
    /// </summary>
    private ObservableCollection<CanadaFactorOverrideInput> _mctFactorOverrides = [];
    private ObservableCollection<CanadaAssetLineInput> _mctAssetLines = [];
    private ObservableCollection<MctLiabilityLineInput> _mctLiabilityLines = [];
    private ObservableCollection<CanadaTradeLineInput> _mctTradeLines = [];
    /// <summary>
    /// LICAT result collections. Derivative, SFT, currency, component, capital, operational risk
    /// and coverage rows use the shared Canada types.
    /// </summary>
    public ObservableCollection<LicatAssetChargeResult> LicatAssetCharges { get; } = [];
    public ObservableCollection<LicatLiabilityChargeResult> LicatLiabilityCharges { get; } = [];
    public ObservableCollection<CanadaDerivativeChargeResult> LicatDerivativeCharges { get; } = [];
    public ObservableCollection<CanadaSftChargeResult> LicatSftCharges { get; } = [];
    public ObservableCollection<LicatRegionResult> LicatRegionResults { get; } = [];
    public ObservableCollection<LicatInterestScenarioResult> LicatInterestScenarioResults { get; } = [];
    public ObservableCollection<CanadaCurrencyPositionResult> LicatCurrencyPositions { get; } = [];
    public ObservableCollection<CanadaComponentResult> LicatComponentResults { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> LicatCapitalLineResults { get; } = [];
    public ObservableCollection<CanadaOperationalRiskLineResult> LicatOperationalRiskLineResults { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> LicatCoverageIssues { get; } = [];
    /// <summary>
    /// MCT result collections. They use the same shared Canada types as LICAT, except for the MCT
    /// asset and liability charge types.
    /// </summary>
    public ObservableCollection<MctAssetChargeResult> MctAssetCharges { get; } = [];
    public ObservableCollection<MctLiabilityChargeResult> MctLiabilityCharges { get; } = [];
    public ObservableCollection<CanadaDerivativeChargeResult> MctDerivativeCharges { get; } = [];
    public ObservableCollection<CanadaSftChargeResult> MctSftCharges { get; } = [];
    public ObservableCollection<CanadaCurrencyPositionResult> MctCurrencyPositions { get; } = [];
    public ObservableCollection<CanadaComponentResult> MctComponentResults { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> MctCapitalLineResults { get; } = [];
    public ObservableCollection<CanadaOperationalRiskLineResult> MctOperationalRiskLineResults { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> MctCoverageIssues { get; } = [];
    /// <summary>
    /// The factor-used lists for LICAT and MCT are readonly private collections. HK RBC exposes its
    /// factors as the public HkRbcFactors instead.
    /// </summary>
    private readonly ObservableCollection<CanadaFactorUsed> _licatFactorsUsed = [];
    private readonly ObservableCollection<CanadaFactorUsed> _mctFactorsUsed = [];
    /// <summary>
    /// LAGIC state follows the same layout as the other regimes: a summary, parameter sections,
    /// private input tables and a private factor-used list.
    /// </summary>
    private LagicSummary _lagicSummary = new();
    private IReadOnlyList<RegimeParameterSection> _lagicParameterSections = Array.Empty<RegimeParameterSection>();
    /// <summary>
    /// LAGIC factor overrides reuse CanadaFactorOverrideInput.
    /// </summary>
    private ObservableCollection<CanadaFactorOverrideInput> _lagicFactorOverrides = [];
    private ObservableCollection<LagicAssetLineInput> _lagicAssetLines = [];
    private ObservableCollection<LagicLiabilityLineInput> _lagicLiabilityLines = [];
    private ObservableCollection<LagicTradeLineInput> _lagicTradeLines = [];
    private readonly ObservableCollection<CanadaFactorUsed> _lagicFactorsUsed = [];
    /// <summary>
    /// LAGIC result collections. Component, capital line and coverage rows use the shared Canada
    /// types.
    /// </summary>
    public ObservableCollection<LagicAssetChargeResult> LagicAssetCharges { get; } = [];
    public ObservableCollection<LagicLiabilityChargeResult> LagicLiabilityCharges { get; } = [];
    public ObservableCollection<LagicDerivativeChargeResult> LagicDerivativeCharges { get; } = [];
    public ObservableCollection<LagicSftChargeResult> LagicSftCharges { get; } = [];
    public ObservableCollection<LagicFundResult> LagicFundResults { get; } = [];
    public ObservableCollection<LagicStressResult> LagicStressResults { get; } = [];
    public ObservableCollection<LagicClassResult> LagicClassResults { get; } = [];
    public ObservableCollection<LagicCurrencyPositionResult> LagicCurrencyPositions { get; } = [];
    public ObservableCollection<LagicConcentrationResult> LagicConcentrationResults { get; } = [];
    public ObservableCollection<CanadaComponentResult> LagicComponentResults { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> LagicCapitalLineResults { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> LagicCoverageIssues { get; } = [];
    /// <summary>
    /// A readonly list of BusyScope entries. Only its contents change.
    /// </summary>
    private readonly List<BusyScope> _busyScopes = new();
    /// <summary>
    /// Text about busy timing, starting empty.
    /// </summary>
    private string _busyTimingText = string.Empty;
    /// <summary>
    /// The LICAT and MCT summaries start as default instances, like the other regime summaries.
    /// </summary>
    private LicatSummary _licatSummary = new();
    private MctSummary _mctSummary = new();
    /// <summary>
    /// Cross state follows the same layout: a summary, parameter sections, private input tables and
    /// a private factor-used list.
    /// </summary>
    private CrossSummary _crossSummary = new();
    private IReadOnlyList<RegimeParameterSection> _crossParameterSections = Array.Empty<RegimeParameterSection>();
    private ObservableCollection<CanadaFactorOverrideInput> _crossFactorOverrides = [];
    private ObservableCollection<CrossAssetLineInput> _crossAssetLines = [];
    private ObservableCollection<CrossLiabilityLineInput> _crossLiabilityLines = [];
    private ObservableCollection<CrossTradeLineInput> _crossTradeLines = [];
    /// <summary>
    /// Cross result collections. Component, capital line and coverage rows use the shared Canada
    /// types.
    /// </summary>
    public ObservableCollection<CrossAssetChargeResult> CrossAssetCharges { get; } = [];
    public ObservableCollection<CrossLiabilityChargeResult> CrossLiabilityCharges { get; } = [];
    public ObservableCollection<CrossDerivativeChargeResult> CrossDerivativeCharges { get; } = [];
    public ObservableCollection<CrossSftChargeResult> CrossSftCharges { get; } = [];
    public ObservableCollection<CrossLineResult> CrossLineResults { get; } = [];
    public ObservableCollection<CrossCurrencyPositionResult> CrossCurrencyPositions { get; } = [];
    public ObservableCollection<CrossConcentrationResult> CrossConcentrationResults { get; } = [];
    public ObservableCollection<CanadaComponentResult> CrossComponentResults { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> CrossCapitalLineResults { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> CrossCoverageIssues { get; } = [];
    private readonly ObservableCollection<CanadaFactorUsed> _crossFactorsUsed = [];
    /// <summary>
    /// SandP state. Along with asset, liability and trade lines, it has input tables for non-life
    /// volumes and economic risk groups.
    /// </summary>
    private SandPSummary _sandPSummary = new();
    private IReadOnlyList<RegimeParameterSection> _sandPParameterSections = Array.Empty<RegimeParameterSection>();
    private ObservableCollection<CanadaFactorOverrideInput> _sandPFactorOverrides = [];
    private ObservableCollection<SandPAssetLineInput> _sandPAssetLines = [];
    private ObservableCollection<SandPLiabilityLineInput> _sandPLiabilityLines = [];
    private ObservableCollection<SandPTradeLineInput> _sandPTradeLines = [];
    private ObservableCollection<SandPNonLifeVolumeInput> _sandPNonLifeLines = [];
    private ObservableCollection<SandPEconomicRiskGroupInput> _sandPEconomicRiskGroups = [];
    /// <summary>
    /// SandP result collections. Capital lines, coverage issues and factors use the shared Canada
    /// types.
    /// </summary>
    public ObservableCollection<SandPLevelRow> SandPLevels { get; } = [];
    public ObservableCollection<SandPRiskResult> SandPRisks { get; } = [];
    public ObservableCollection<SandPChargeResult> SandPCharges { get; } = [];
    public ObservableCollection<SandPInterestRateResult> SandPInterestRate { get; } = [];
    public ObservableCollection<SandPInsuranceResult> SandPInsuranceRisks { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> SandPCapitalLines { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> SandPCoverageIssues { get; } = [];
    public ObservableCollection<CanadaFactorUsed> SandPFactors { get; } = [];
    /// <summary>
    /// These four lists are separate collections. SandPAssetCharges, SandPDerivativeCharges and
    /// SandPSftCharges share the SandPChargeResult type with SandPCharges, and SandPLiabilityRisks
    /// shares SandPInsuranceResult with SandPInsuranceRisks.
    /// </summary>
    public ObservableCollection<SandPChargeResult> SandPAssetCharges { get; } = [];
    public ObservableCollection<SandPInsuranceResult> SandPLiabilityRisks { get; } = [];
    public ObservableCollection<SandPChargeResult> SandPDerivativeCharges { get; } = [];
    public ObservableCollection<SandPChargeResult> SandPSftCharges { get; } = [];
    /// <summary>
    /// The sensitivity progress maximum starts at 1.0 and is indeterminate at first, the same
    /// starting state as projection work progress.
    /// </summary>
    private double _sensitivityProgressMaximum = 1.0;
    private bool _sensitivityProgressIsIndeterminate = true;
    /// <summary>
    /// The sensitivity input fingerprint starts empty.
    /// </summary>
    private string _sensitivityInputFingerprint = string.Empty;
    /// <summary>
    /// Sensitivity errors are held twice: once as a single text and once as a list that starts as
    /// an empty array.
    /// </summary>
    private string _sensitivityErrorsText = string.Empty;
    private IReadOnlyList<string> _sensitivityErrors = Array.Empty<string>();
    /// <summary>
    /// SG RBC state. Along with asset, liability and trade lines, it has a separate input table for
    /// other liabilities.
    /// </summary>
    private SgRbcSummary _sgRbcSummary = new();
    private IReadOnlyList<RegimeParameterSection> _sgRbcParameterSections = Array.Empty<RegimeParameterSection>();
    private ObservableCollection<CanadaFactorOverrideInput> _sgRbcFactorOverrides = [];
    private ObservableCollection<SgRbcAssetLineInput> _sgRbcAssetLines = [];
    private ObservableCollection<SgRbcLiabilityLineInput> _sgRbcLiabilityLines = [];
    private ObservableCollection<SgRbcOtherLiabilityLineInput> _sgRbcOtherLiabilityLines = [];
    private ObservableCollection<SgRbcTradeLineInput> _sgRbcTradeLines = [];
    /// <summary>
    /// SG RBC result collections, covering funds, portfolios, market, life and general risks,
    /// currency positions and concentrations. Component, capital line, coverage and factor rows use
    /// the shared Canada types.
    /// </summary>
    public ObservableCollection<SgRbcAssetChargeResult> SgRbcAssets { get; } = [];
    public ObservableCollection<SgRbcLiabilityChargeResult> SgRbcLiabilities { get; } = [];
    public ObservableCollection<SgRbcDerivativeChargeResult> SgRbcDerivatives { get; } = [];
    public ObservableCollection<SgRbcSftChargeResult> SgRbcSfts { get; } = [];
    public ObservableCollection<SgRbcFundResult> SgRbcFunds { get; } = [];
    public ObservableCollection<SgRbcPortfolioResult> SgRbcPortfolios { get; } = [];
    public ObservableCollection<SgRbcMarketRiskResult> SgRbcMarketRisks { get; } = [];
    public ObservableCollection<SgRbcLifeRiskResult> SgRbcLifeRisks { get; } = [];
    public ObservableCollection<SgRbcGeneralRiskResult> SgRbcGeneralRisks { get; } = [];
    public ObservableCollection<SgRbcCurrencyPositionResult> SgRbcCurrencyPositions { get; } = [];
    public ObservableCollection<SgRbcConcentrationResult> SgRbcConcentrations { get; } = [];
    public ObservableCollection<CanadaComponentResult> SgRbcComponents { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> SgRbcCapitalLines { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> SgRbcCoverageIssues { get; } = [];
    public ObservableCollection<CanadaFactorUsed> SgRbcFactors { get; } = [];
    /// <summary>
    /// SAM state follows the SG RBC layout, with other-liability lines kept apart from liability
    /// lines.
    /// </summary>
    private SamSummary _samSummary = new();
    private IReadOnlyList<RegimeParameterSection> _samParameterSections = Array.Empty<RegimeParameterSection>();
    private ObservableCollection<CanadaFactorOverrideInput> _samFactorOverrides = [];
    private ObservableCollection<SamAssetLineInput> _samAssetLines = [];
    private ObservableCollection<SamLiabilityLineInput> _samLiabilityLines = [];
    private ObservableCollection<SamOtherLiabilityLineInput> _samOtherLiabilityLines = [];
    private ObservableCollection<SamTradeLineInput> _samTradeLines = [];
    /// <summary>
    /// SAM result collections, including non-life lines and catastrophe events. Component, capital
    /// line, coverage and factor rows use the shared Canada types.
    /// </summary>
    public ObservableCollection<SamAssetChargeResult> SamAssets { get; } = [];
    public ObservableCollection<SamLiabilityChargeResult> SamLiabilities { get; } = [];
    public ObservableCollection<SamDerivativeChargeResult> SamDerivatives { get; } = [];
    public ObservableCollection<SamSftChargeResult> SamSfts { get; } = [];
    public ObservableCollection<SamMarketRiskResult> SamMarketRisks { get; } = [];
    public ObservableCollection<SamLifeRiskResult> SamLifeRisks { get; } = [];
    public ObservableCollection<SamNonLifeLineResult> SamNonLifeLines { get; } = [];
    public ObservableCollection<SamCatastropheEventResult> SamCatastropheEvents { get; } = [];
    public ObservableCollection<SamCurrencyPositionResult> SamCurrencyPositions { get; } = [];
    public ObservableCollection<SamConcentrationResult> SamConcentrations { get; } = [];
    public ObservableCollection<CanadaComponentResult> SamComponents { get; } = [];
    public ObservableCollection<CanadaCapitalLineResult> SamCapitalLines { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> SamCoverageIssues { get; } = [];
    public ObservableCollection<CanadaFactorUsed> SamFactors { get; } = [];
    /// <summary>
    /// SST state has the widest input set here: non-life lines, scenarios, Basel exposures and
    /// distribution points, along with the usual asset, liability, other-liability and trade lines.
    /// </summary>
    private SstSummary _sstSummary = new();
    private IReadOnlyList<RegimeParameterSection> _sstParameterSections = Array.Empty<RegimeParameterSection>();
    private ObservableCollection<CanadaFactorOverrideInput> _sstFactorOverrides = [];
    private ObservableCollection<SstAssetLineInput> _sstAssetLines = [];
    private ObservableCollection<SstLiabilityLineInput> _sstLiabilityLines = [];
    private ObservableCollection<SstOtherLiabilityLineInput> _sstOtherLiabilityLines = [];
    private ObservableCollection<SstTradeLineInput> _sstTradeLines = [];
    private ObservableCollection<SstNonLifeLineInput> _sstNonLifeLines = [];
    private ObservableCollection<SstScenarioInput> _sstScenarioLines = [];
    private ObservableCollection<SstBaselExposureInput> _sstBaselExposures = [];
    private ObservableCollection<SstDistributionPointInput> _sstDistributionPoints = [];
    /// <summary>
    /// SST result collections, covering modules, attribution, market rows, delta terms, life
    /// factors and blocks, non-life lines, counterparties, scenarios and the MVM profile.
    /// </summary>
    public ObservableCollection<SstAssetResult> SstAssets { get; } = [];
    public ObservableCollection<SstLiabilityResult> SstLiabilities { get; } = [];
    /// <summary>
    /// SstDerivatives and SstSfts are separate collections that share the SstTradeResult type.
    /// </summary>
    public ObservableCollection<SstTradeResult> SstDerivatives { get; } = [];
    public ObservableCollection<SstTradeResult> SstSfts { get; } = [];
    public ObservableCollection<SstModuleResult> SstModules { get; } = [];
    public ObservableCollection<SstAttributionResult> SstAttribution { get; } = [];
    public ObservableCollection<SstMarketRowResult> SstMarketRows { get; } = [];
    public ObservableCollection<SstDeltaTermResult> SstDeltaTerms { get; } = [];
    public ObservableCollection<SstLifeFactorResult> SstLifeFactors { get; } = [];
    public ObservableCollection<SstLifeBlockResult> SstLifeBlocks { get; } = [];
    public ObservableCollection<SstNonLifeLineResult> SstNonLifeLines { get; } = [];
    public ObservableCollection<SstCounterpartyResult> SstCounterparties { get; } = [];
    public ObservableCollection<SstScenarioResult> SstScenarios { get; } = [];
    public ObservableCollection<SstMvmYearResult> SstMvmProfile { get; } = [];
    /// <summary>
    /// SST components, coverage issues and factors use the shared Canada types.
    /// </summary>
    public ObservableCollection<CanadaComponentResult> SstComponents { get; } = [];
    public ObservableCollection<CanadaCoverageIssue> SstCoverageIssues { get; } = [];
    public ObservableCollection<CanadaFactorUsed> SstFactors { get; } = [];

    /// <summary>The status line: what was done last, or what to do next.</summary>
    public string Status
    {
        get => _status;
        // A null assignment is stored as an empty string, so the bound status line always gets a
        // string. SetProperty decides whether a notification is raised.
        set => SetProperty(ref _status, value ?? string.Empty);
    }

    /// <summary>
    /// This and the five summary properties below use the same pattern: a public getter and a
    /// private setter.
    /// </summary>
    public CalculationSummary Summary
    {
        get => _summary;
        // The setter assigns the value and raises the notification every time, with no equality
        // check. Assigning the same object again still refreshes the bindings that read from it.
        private set
        {
            _summary = value;
            RaisePropertyChanged(nameof(Summary));
        }
    }

    /// <summary>
    /// The ICS summary setter assigns the value and raises the notification every time, like
    /// Summary.
    /// </summary>
    public IcsCalculationSummary IcsSummary
    {
        get => _icsSummary;
        private set
        {
            _icsSummary = value;
            RaisePropertyChanged(nameof(IcsSummary));
        }
    }

    /// <summary>
    /// The Bermuda summary setter follows the same assign-and-notify pattern.
    /// </summary>
    public BermudaCalculationSummary BermudaBscrSummary
    {
        get => _bermudaBscrSummary;
        private set
        {
            _bermudaBscrSummary = value;
            RaisePropertyChanged(nameof(BermudaBscrSummary));
        }
    }

    /// <summary>
    /// The NAIC summary setter follows the same assign-and-notify pattern.
    /// </summary>
    public NaicRbcSummary NaicRbcSummary
    {
        get => _naicRbcSummary;
        private set
        {
            _naicRbcSummary = value;
            RaisePropertyChanged(nameof(NaicRbcSummary));
        }
    }

    /// <summary>
    /// The asset metrics setter raises the notification on every assignment.
    /// </summary>
    public AssetPortfolioMetrics AssetMetrics
    {
        get => _assetMetrics;
        private set
        {
            _assetMetrics = value;
            RaisePropertyChanged(nameof(AssetMetrics));
        }
    }

    /// <summary>
    /// The liability metrics setter raises the notification on every assignment.
    /// </summary>
    public LiabilityPortfolioMetrics LiabilityMetrics
    {
        get => _liabilityMetrics;
        private set
        {
            _liabilityMetrics = value;
            RaisePropertyChanged(nameof(LiabilityMetrics));
        }
    }

    /// <summary>The five keys of the curve table's sort, highest priority first.</summary>
    public string CurveSort1 { get => _curveSort1; set => SetProperty(ref _curveSort1, value); }
    /// <summary>
    /// Each sort key setter goes through SetProperty, like CurveSort1.
    /// </summary>
    public string CurveSort2 { get => _curveSort2; set => SetProperty(ref _curveSort2, value); }
    public string CurveSort3 { get => _curveSort3; set => SetProperty(ref _curveSort3, value); }
    public string CurveSort4 { get => _curveSort4; set => SetProperty(ref _curveSort4, value); }
    public string CurveSort5 { get => _curveSort5; set => SetProperty(ref _curveSort5, value); }

    /// <summary>The structure whose linked holdings are listed; empty lists the holdings linked to any structure.</summary>
    public string SelectedSecuritisationStructureId => _selectedSecuritisationStructureId;

    /// <summary>What the list of linked holdings shows.</summary>
    public string SecuritisationStructureSummary => string.IsNullOrWhiteSpace(_selectedSecuritisationStructureId)
        ? $"{SecuritisationLinkedAssets.Count} Assets holding(s) linked to a securitisation structure."
        : $"{SecuritisationLinkedAssets.Count} Assets holding(s) with Sec structure = '{_selectedSecuritisationStructureId}'.";

    /// <summary>
    /// Set when securitisation inputs change, cleared by the next recalculation: valuations wait for
    /// the user's Recalculate.
    /// </summary>
    public bool IsSecuritisationRecalculationRequired
    {
        // The getter reads the backing field directly.
        get => _isSecuritisationRecalculationRequired;
        private set
        {
            // SetProperty reports whether the value changed. Only then is
            // SecuritisationPendingText announced too, because that text is computed from the same
            // field and has no setter that could raise its own notification. Setting true twice in
            // a row raises both notices once.
            if (SetProperty(ref _isSecuritisationRecalculationRequired, value))
                RaisePropertyChanged(nameof(SecuritisationPendingText));
        }
    }

    /// <summary>
    /// Shows the prompt while a recalculation is required, and an empty string otherwise.
    /// </summary>
    public string SecuritisationPendingText => _isSecuritisationRecalculationRequired
        ? "Securitisation inputs changed. Click Recalculate to update valuations and SCR."
        : string.Empty;

    /// <summary>Whether the last projection failed in the engine, rather than on its inputs.</summary>
    public bool ProjectionEngineFailed => _projectionEngineFailed;

    /// <summary>The inputs the last projection batch ran from, as JSON; null before a batch.</summary>
    public string? ProjectionBatchInputsJson => _projectionBatchInputsJson;

    /// <summary>
    /// The constructor needs a non-null regime activation service.
    /// </summary>
    public MainViewModel(IRegimeActivationService regimeActivationService)
    {
        // A null service throws ArgumentNullException before the timer, the run or the saved runs
        // are set up.
        _regimeActivationService = regimeActivationService ?? throw new ArgumentNullException(nameof(regimeActivationService));
        // The timer is created with a one-second interval. As a DispatcherTimer, it ticks on the
        // dispatcher of the thread that creates it. This constructor does not start it.
        _projectionElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick calls UpdateProjectionTimingText. The handler ignores the sender and event
        // arguments.
        _projectionElapsedTimer.Tick += (_, _) => UpdateProjectionTimingText();
        // Puts a fresh RunModel in place of the initial one. The field initializers have already
        // run at this point, so every collection and summary above already exists.
        ReplaceRun(new RunModel(), null, false);
        // Runs last, after the run has been replaced.
        RefreshSavedRuns();
    }
}
