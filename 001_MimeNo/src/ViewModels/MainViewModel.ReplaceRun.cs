/*
 * Switches the view model to a new RunModel and rebuilds the bound input collections from it.
 * ReplaceRun first bumps the scenario, projection and recalculation version counters, cancels any
 * projection token and resets progress and selection state. It then fills missing settings objects
 * on the run, copies each run list into a fresh ObservableCollection and hooks change handlers
 * onto the copied items. Next it raises change notifications for the affected properties and
 * clears old result collections. It ends by applying a supplied package, recalculating or clearing
 * outputs, then refreshing regime parameters and curve-build properties and capturing the saved
 * inputs.
 */
using Microsoft.Win32;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
    {
        /// <summary>
        /// Replaces the active run and resets all state tied to the previous one.
        /// precomputedPackage takes priority over calculate: when a package is given, it is applied
        /// and calculate is not consulted. When no package is given, calculate chooses between a
        /// full Recalculate and clearing the outputs. The method writes defaults into the run it
        /// receives, through the ??= assignments, the ProxyHistory rows and the ActiveScenario
        /// reset, so the caller's object is changed as well as displayed.
        /// </summary>
        private void ReplaceRun(RunModel run, CalculationPackage? precomputedPackage = null, bool calculate = true)
        {
            // Regime activation is invalidated before anything else changes, while _run still
            // points at the previous run.
            InvalidateRegimeActivation();
            // Interlocked.Increment changes the counter atomically, so any copy of it captured
            // before this call no longer equals the current value.
            Interlocked.Increment(ref _scenarioCalculationVersion);
            // Sensitivity work is stopped here, and its results are cleared later by
            // ClearSensitivityResults once the new collections are in place.
            StopSensitivity();
            // Bumping the projection version comes before the cancel below, so the counter has
            // already moved by the time the cancellation is signalled.
            Interlocked.Increment(ref _projectionCalculationVersion);
            // The null-conditional makes this a no-op when no projection cancellation source
            // exists. Otherwise Cancel signals the token that was handed to the running
            // projection.
            _projectionCancellation?.Cancel();
            // The recalculation counter is bumped and the in-progress flag is cleared right after
            // it, so the UI shows idle at once rather than waiting for an older recalculation to
            // finish.
            Interlocked.Increment(ref _recalculationVersion);
            IsRecalculationInProgress = false;
            _pendingProjectionNotice = string.Empty;
            ScenarioProgressText = string.Empty;
            IsScenarioCalculationInProgress = false;
            ProjectionProgressText = string.Empty;
            // Progress resets to 0 of a maximum of 1 rather than 0 of 0.
            ProjectionProgressValue = 0;
            ProjectionProgressMaximum = 1;
            // Packages from the previous run's projection are discarded, so none of them can be
            // shown against the new run's inputs.
            _projectionPackages.Clear();
            IsProjectionCalculationInProgress = false;
            IsSecuritisationRecalculationRequired = false;
            // The securitisation selection is reset to empty here and announced later through
            // SelectedSecuritisationStructureId.
            _selectedSecuritisationStructureId = string.Empty;
            // ??= writes a new settings object back into run only when the property is null. An
            // existing object is kept unchanged, including its values.
            run.MarketStressSettings ??= new MarketStressSettings();
            run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // With no last package left, nothing from the old run survives unless the branch at
            // the end applies a package or recalculates.
            _lastCalculationPackage = null;
            InvalidateExplanations();
            // _run is assigned only after the resets above and before every Load*ParameterLists
            // call. The loaders and property getters that run after this point therefore see the
            // new run.
            _run = run;
            LoadCanadaParameterLists();
            LoadCrossParameterLists();
            LoadLagicParameterLists();
            LoadHkRbcParameterLists();
            LoadSgRbcParameterLists();
            LoadSstParameterLists();
            LoadSamParameterLists();
            LoadSandPParameterLists();
            // IsDemoInput is announced straight after _run changes, ahead of the bulk
            // notifications further down.
            RaisePropertyChanged(nameof(IsDemoInput));
            // The remembered default outcome and the waiting regimes are cleared, so regime state
            // from the previous run is not carried over.
            _lastRegimeDefaultOutcome = null;
            RememberWaitingRegimes(null);
            _run.BermudaBscrSettings ??= new BermudaBscrSettingsInput();
            // The collection expression [] gives an empty list that is stored on the run, so the
            // loop below can always add to it.
            _run.BermudaBscrSettings.ProxyHistory ??= [];
            // Makes sure ProxyHistory has an entry for YearsPrior 1, 2 and 3. Existing entries are
            // kept as they are, and entries with other YearsPrior values are left in place. For a
            // history holding only YearsPrior 2, the loop appends 1 and then 3, which leaves the
            // order as 2, 1, 3.
            for (var year = 1; year <= 3; year++)
            {
                // Any matches on YearsPrior, so a year that already has one or more entries gets
                // no new row.
                if (!_run.BermudaBscrSettings.ProxyHistory.Any(x => x.YearsPrior == year))
                {
                    _run.BermudaBscrSettings.ProxyHistory.Add(new BermudaBscrProxyHistoryInput { YearsPrior = year });
                }
            }
            // The ObservableCollection constructor copies the elements into a new list and raises
            // no CollectionChanged events. Adding or removing rows in these collections does not
            // add or remove rows in the run's own lists.
            Assets = new ObservableCollection<AssetInput>(run.Assets);
            Liabilities = new ObservableCollection<LiabilityInput>(run.Liabilities);
            OtherLiabilities = new ObservableCollection<OtherLiabilityInput>(run.OtherLiabilities);
            UnderwritingStressInputs = new ObservableCollection<UnderwritingStressInput>(run.UnderwritingStressInputs);
            CapitalModelInputs = new ObservableCollection<CapitalModelInput>(run.CapitalModelInputs);
            Derivatives = new ObservableCollection<DerivativeInput>(run.Derivatives);
            SecuritiesFinancingTransactions = new ObservableCollection<SecuritiesFinancingTransactionInput>(run.SecuritiesFinancingTransactions);
            SecuritisationPools = new ObservableCollection<SecuritisationPoolInput>(run.SecuritisationPools);
            SecuritisationTranches = new ObservableCollection<SecuritisationTrancheInput>(run.SecuritisationTranches);
            SecuritisationDeals = new ObservableCollection<SecuritisationDealInput>(run.SecuritisationDeals);
            Funds = new ObservableCollection<FundInput>(run.Funds);
            FundHoldings = new ObservableCollection<FundHoldingInput>(run.FundHoldings);
            FundAllocations = new ObservableCollection<FundAllocationInput>(run.FundAllocations);
            // Curves are taken from CurveBuildSelection.OwnCurves(run) rather than straight from a
            // run list. The ICS, Bermuda and regime curves below are built the same way.
            Curves = new ObservableCollection<CurvePoint>(CurveBuildSelection.OwnCurves(run));
            FxRates = new ObservableCollection<FxRateInput>(run.FxRates);
            SpreadParameters = new ObservableCollection<SpreadParameter>(run.SpreadParameters);
            ScalarParameters = new ObservableCollection<ScalarParameter>(run.ScalarParameters);
            OtherScrInputs = new ObservableCollection<OtherScrInput>(run.OtherScrInputs);
            // ?? [] only supplies an empty view collection. A null list on the run stays null,
            // unlike the ??= settings assignments above, which write back.
            TailoredMarketStresses = new ObservableCollection<TailoredMarketStressInput>(run.TailoredMarketStresses ?? []);
            TailoredMarketStressComponents = new ObservableCollection<TailoredMarketStressComponentInput>(run.TailoredMarketStressComponents ?? []);
            Cashflows = new ObservableCollection<ExplicitCashflowInput>(run.Cashflows);
            // With zero buckets on the run, the collection is filled from
            // RunModel.DefaultKeyRateBuckets(). Those defaults are not written back into
            // run.KeyRateBuckets here.
            KeyRateBuckets = new ObservableCollection<KeyRateBucketInput>(
                run.KeyRateBuckets.Count == 0 ? RunModel.DefaultKeyRateBuckets() : run.KeyRateBuckets);
            // This check has to come after TailoredMarketStresses is built, because it searches
            // that collection for the stress named by the active scenario.
            if (CashflowScenarios.IsTailored(run.ActiveScenario))
            {
                var activeTailoredId = CashflowScenarios.TailoredId(run.ActiveScenario);
                // The match ignores case and needs the stress to be enabled. For example, an
                // active tailored id of "abc" matches a definition with Id "ABC" only when Enabled
                // is true. A disabled or missing definition sends the run back to "Base".
                if (!TailoredMarketStresses.Any(x =>
                    x.Enabled && x.Id.Equals(activeTailoredId, StringComparison.OrdinalIgnoreCase)))
                {
                    // The reset writes the run field directly, so no setter logic runs. The change
                    // is announced later through the ActiveScenario notification in the bulk
                    // block.
                    run.ActiveScenario = "Base";
                }
            }
            // FirstOrDefault gives null when the run has no tailored stresses, which leaves
            // nothing selected.
            SelectedTailoredMarketStress = TailoredMarketStresses.FirstOrDefault();
            ResetSensitivityRunSelection();
            // The handler is attached after the collection is filled. The constructor's initial
            // items therefore never reach KeyRateBuckets_CollectionChanged, and only later adds
            // and removes do.
            KeyRateBuckets.CollectionChanged += KeyRateBuckets_CollectionChanged;
            InflationIndexData = new ObservableCollection<InflationIndexPoint>(run.InflationIndexData);
            InflationCurves = new ObservableCollection<InflationCurvePoint>(run.InflationCurves);
            InflationSeasonality = new ObservableCollection<InflationSeasonalityInput>(run.InflationSeasonality ?? []);
            RatingMappings = new ObservableCollection<RatingMappingInput>(run.RatingMappings);
            // Each ICS and NAIC list falls back to an empty collection when the run holds null. As
            // with ?? [], the run's own property stays null.
            IcsInsuranceSettings = new ObservableCollection<IcsInsuranceSettingsInput>(run.IcsInsuranceSettings ?? new ObservableCollection<IcsInsuranceSettingsInput>());
            IcsLifeGroups = new ObservableCollection<IcsLifeGroupInput>(run.IcsLifeGroups ?? new ObservableCollection<IcsLifeGroupInput>());
            IcsLifeProjection = new ObservableCollection<IcsLifeProjectionInput>(run.IcsLifeProjection ?? new ObservableCollection<IcsLifeProjectionInput>());
            IcsLifeScenarios = new ObservableCollection<IcsLifeScenarioInput>(run.IcsLifeScenarios ?? new ObservableCollection<IcsLifeScenarioInput>());
            IcsNonLifeExposures = new ObservableCollection<IcsNonLifeExposureInput>(run.IcsNonLifeExposures ?? new ObservableCollection<IcsNonLifeExposureInput>());
            IcsCatastropheInputs = new ObservableCollection<IcsCatastropheInput>(run.IcsCatastropheInputs ?? new ObservableCollection<IcsCatastropheInput>());
            IcsCatSafeguards = new ObservableCollection<IcsCatSafeguardInput>(run.IcsCatSafeguards ?? new ObservableCollection<IcsCatSafeguardInput>());
            IcsInsuranceRecoveries = new ObservableCollection<IcsInsuranceRecoveryInput>(run.IcsInsuranceRecoveries ?? new ObservableCollection<IcsInsuranceRecoveryInput>());
            IcsMarketBases = new ObservableCollection<IcsMarketBasisInput>(run.IcsMarketBases ?? new ObservableCollection<IcsMarketBasisInput>());
            IcsRealEstateScope = new ObservableCollection<IcsRealEstateScopeInput>(run.IcsRealEstateScope ?? new ObservableCollection<IcsRealEstateScopeInput>());
            IcsCurves = new ObservableCollection<IcsCurvePoint>(CurveBuildSelection.OwnIcsCurves(run));
            IcsLiabilityAssignments = new ObservableCollection<IcsLiabilityAssignmentInput>(run.IcsLiabilityAssignments ?? new ObservableCollection<IcsLiabilityAssignmentInput>());
            IcsAssetClassifications = new ObservableCollection<IcsAssetClassificationInput>(run.IcsAssetClassifications ?? new ObservableCollection<IcsAssetClassificationInput>());
            IcsRiskChargeInputs = new ObservableCollection<IcsRiskChargeInput>(run.IcsRiskChargeInputs ?? new ObservableCollection<IcsRiskChargeInput>());
            IcsOperationalRiskInputs = new ObservableCollection<IcsOperationalRiskInput>(run.IcsOperationalRiskInputs ?? new ObservableCollection<IcsOperationalRiskInput>());
            IcsCapitalResources = new ObservableCollection<IcsCapitalResourceInput>(run.IcsCapitalResources ?? new ObservableCollection<IcsCapitalResourceInput>());
            IcsBalanceSheetInputs = new ObservableCollection<IcsBalanceSheetInput>(run.IcsBalanceSheetInputs ?? new ObservableCollection<IcsBalanceSheetInput>());
            IcsCurrencyStresses = new ObservableCollection<IcsCurrencyStressInput>(run.IcsCurrencyStresses ?? new ObservableCollection<IcsCurrencyStressInput>());
            IcsConcentrationExposures = new ObservableCollection<IcsConcentrationExposureInput>(run.IcsConcentrationExposures ?? new ObservableCollection<IcsConcentrationExposureInput>());
            IcsConcentrationSettings = new ObservableCollection<IcsConcentrationSettingsInput>(run.IcsConcentrationSettings ?? new ObservableCollection<IcsConcentrationSettingsInput>());
            // NaicRbcSettings is written back into run, unlike the NAIC lists that follow, which
            // only get an empty view collection.
            run.NaicRbcSettings ??= new NaicRbcSettingsInput();
            NaicFactorPacks = new ObservableCollection<NaicFactorPackInput>(run.NaicFactorPacks ?? new ObservableCollection<NaicFactorPackInput>());
            NaicFactorPackChanges = new ObservableCollection<NaicFactorPackChangeInput>(run.NaicFactorPackChanges ?? new ObservableCollection<NaicFactorPackChangeInput>());
            NaicAssetClassifications = new ObservableCollection<NaicAssetClassificationInput>(run.NaicAssetClassifications ?? new ObservableCollection<NaicAssetClassificationInput>());
            NaicAssetFactors = new ObservableCollection<NaicAssetFactorInput>(run.NaicAssetFactors ?? new ObservableCollection<NaicAssetFactorInput>());
            NaicFormulaFactors = new ObservableCollection<NaicFormulaFactorInput>(run.NaicFormulaFactors ?? new ObservableCollection<NaicFormulaFactorInput>());
            NaicFormulaLines = new ObservableCollection<NaicFormulaLineInput>(run.NaicFormulaLines ?? new ObservableCollection<NaicFormulaLineInput>());
            NaicAssetTaxEffects = new ObservableCollection<NaicAssetTaxEffectInput>(run.NaicAssetTaxEffects ?? new ObservableCollection<NaicAssetTaxEffectInput>());
            NaicComponentControls = new ObservableCollection<NaicComponentControlInput>(run.NaicComponentControls ?? new ObservableCollection<NaicComponentControlInput>());
            NaicCapitalLines = new ObservableCollection<NaicCapitalLineInput>(run.NaicCapitalLines ?? new ObservableCollection<NaicCapitalLineInput>());
            NaicStatutoryBalanceSheetLines = new ObservableCollection<NaicStatutoryBalanceSheetLineInput>(run.NaicStatutoryBalanceSheetLines ?? new ObservableCollection<NaicStatutoryBalanceSheetLineInput>());
            NaicPcFactors = new ObservableCollection<NaicPcFactorInput>(run.NaicPcFactors ?? new ObservableCollection<NaicPcFactorInput>());
            NaicPcUnderwritingLines = new ObservableCollection<NaicPcUnderwritingLineInput>(run.NaicPcUnderwritingLines ?? new ObservableCollection<NaicPcUnderwritingLineInput>());
            NaicPcComponentLines = new ObservableCollection<NaicPcComponentLineInput>(run.NaicPcComponentLines ?? new ObservableCollection<NaicPcComponentLineInput>());
            NaicPcComponentControls = new ObservableCollection<NaicPcComponentControlInput>(run.NaicPcComponentControls ?? new ObservableCollection<NaicPcComponentControlInput>());
            NaicPcCapitalLines = new ObservableCollection<NaicPcCapitalLineInput>(run.NaicPcCapitalLines ?? new ObservableCollection<NaicPcCapitalLineInput>());
            NaicHealthFactors = new ObservableCollection<NaicHealthFactorInput>(run.NaicHealthFactors ?? new ObservableCollection<NaicHealthFactorInput>());
            NaicHealthComponentLines = new ObservableCollection<NaicHealthComponentLineInput>(run.NaicHealthComponentLines ?? new ObservableCollection<NaicHealthComponentLineInput>());
            NaicHealthComponentControls = new ObservableCollection<NaicHealthComponentControlInput>(run.NaicHealthComponentControls ?? new ObservableCollection<NaicHealthComponentControlInput>());
            NaicHealthCapitalLines = new ObservableCollection<NaicHealthCapitalLineInput>(run.NaicHealthCapitalLines ?? new ObservableCollection<NaicHealthCapitalLineInput>());
            NaicProjectionComponents = new ObservableCollection<NaicProjectionComponentInput>(run.NaicProjectionComponents ?? new ObservableCollection<NaicProjectionComponentInput>());
            NaicProjectionCapital = new ObservableCollection<NaicProjectionCapitalInput>(run.NaicProjectionCapital ?? new ObservableCollection<NaicProjectionCapitalInput>());
            NaicProjectionStatutoryLines = new ObservableCollection<NaicProjectionStatutoryLineInput>(run.NaicProjectionStatutoryLines ?? new ObservableCollection<NaicProjectionStatutoryLineInput>());
            NaicProjectionStatutoryControls = new ObservableCollection<NaicProjectionStatutoryControlInput>(run.NaicProjectionStatutoryControls ?? new ObservableCollection<NaicProjectionStatutoryControlInput>());
            NaicLifeProjectionCapitalLines = new ObservableCollection<NaicLifeProjectionCapitalLineInput>(run.NaicLifeProjectionCapitalLines ?? new ObservableCollection<NaicLifeProjectionCapitalLineInput>());
            NaicPcProjectionComponents = new ObservableCollection<NaicPcProjectionComponentInput>(run.NaicPcProjectionComponents ?? new ObservableCollection<NaicPcProjectionComponentInput>());
            NaicPcProjectionCapital = new ObservableCollection<NaicPcProjectionCapitalInput>(run.NaicPcProjectionCapital ?? new ObservableCollection<NaicPcProjectionCapitalInput>());
            NaicPcProjectionCapitalLines = new ObservableCollection<NaicPcProjectionCapitalLineInput>(run.NaicPcProjectionCapitalLines ?? new ObservableCollection<NaicPcProjectionCapitalLineInput>());
            NaicPcProjectionFormula = new ObservableCollection<NaicPcProjectionFormulaInput>(run.NaicPcProjectionFormula ?? new ObservableCollection<NaicPcProjectionFormulaInput>());
            NaicHealthProjectionComponents = new ObservableCollection<NaicHealthProjectionComponentInput>(run.NaicHealthProjectionComponents ?? new ObservableCollection<NaicHealthProjectionComponentInput>());
            NaicHealthProjectionCapital = new ObservableCollection<NaicHealthProjectionCapitalInput>(run.NaicHealthProjectionCapital ?? new ObservableCollection<NaicHealthProjectionCapitalInput>());
            NaicHealthProjectionCapitalLines = new ObservableCollection<NaicHealthProjectionCapitalLineInput>(run.NaicHealthProjectionCapitalLines ?? new ObservableCollection<NaicHealthProjectionCapitalLineInput>());
            NaicHealthProjectionFormula = new ObservableCollection<NaicHealthProjectionFormulaInput>(run.NaicHealthProjectionFormula ?? new ObservableCollection<NaicHealthProjectionFormulaInput>());
            // Bermuda and regime curves also come from CurveBuildSelection rather than directly
            // from run properties.
            BermudaCurves = new ObservableCollection<BermudaCurvePoint>(CurveBuildSelection.OwnBermudaCurves(run));
            RegimeCurves = new ObservableCollection<RegimeCurvePoint>(CurveBuildSelection.OwnRegimeCurves(run));
            BermudaItemOverrides = new ObservableCollection<BermudaItemOverrideInput>(run.BermudaItemOverrides ?? new ObservableCollection<BermudaItemOverrideInput>());
            // These run properties are List-typed, so the fallback is a new List rather than an
            // ObservableCollection. Either way, the view gets a fresh copy.
            VolatilityAdjustments = new ObservableCollection<VolatilityAdjustmentInput>(
                run.VolatilityAdjustments ?? new List<VolatilityAdjustmentInput>());
            ProjectionScenarios = new ObservableCollection<ProjectionScenarioInput>(
                run.ProjectionScenarios ?? new List<ProjectionScenarioInput>());
            ProjectionCurveShocks = new ObservableCollection<ProjectionCurveShockInput>(
                run.ProjectionCurveShocks ?? new List<ProjectionCurveShockInput>());
            ProjectionYieldCurves = new ObservableCollection<ProjectionYieldCurveInput>(
                run.ProjectionYieldCurves ?? new List<ProjectionYieldCurveInput>());
            ProjectionBratedorTargets = new ObservableCollection<ProjectionBratedorTargetInput>(
                run.ProjectionBratedorTargets ?? new List<ProjectionBratedorTargetInput>());
            // The choice goes to the backing field, so no setter side effects run; the
            // notification comes later. The first enabled scenario wins, then the first scenario
            // of any kind, then an empty string. For [A disabled, B enabled] the result is B, for
            // [A disabled] it is A, and for no scenarios it is "". An enabled scenario with a null
            // ScenarioId also falls through to the next choice.
            _selectedProjectionScenarioId = ProjectionScenarios.FirstOrDefault(x => x.Enabled)?.ScenarioId
                ?? ProjectionScenarios.FirstOrDefault()?.ScenarioId
                ?? string.Empty;
            // Concat<INotifyPropertyChanged> fixes the element type, so collections of different
            // input types can be chained into one sequence. The ICS collections, the
            // non-projection NAIC collections and the Bermuda overrides are not part of this
            // chain.
            foreach (var item in Assets
                         .Concat<INotifyPropertyChanged>(Liabilities)
                         .Concat(OtherLiabilities)
                         .Concat(UnderwritingStressInputs)
                         .Concat(CapitalModelInputs)
                         .Concat(Derivatives)
                         .Concat(SecuritiesFinancingTransactions)
                         .Concat(SecuritisationPools)
                         .Concat(SecuritisationTranches)
                         .Concat(SecuritisationDeals)
                         .Concat(Funds)
                         .Concat(FundHoldings)
                         .Concat(FundAllocations)
                         .Concat(Curves)
                         .Concat(FxRates)
                         .Concat(SpreadParameters)
                         .Concat(ScalarParameters)
                         .Concat(OtherScrInputs)
                         .Concat(TailoredMarketStresses)
                         .Concat(TailoredMarketStressComponents)
                         .Concat(Cashflows)
                         .Concat(KeyRateBuckets)
                         .Concat(InflationIndexData)
                         .Concat(InflationCurves)
                         .Concat(InflationSeasonality)
                         .Concat(RatingMappings)
)
            {
                // Subscribe runs once for each item in the chained sequence, in the order the
                // collections are listed.
                Subscribe(item);
            }
            foreach (var derivative in Derivatives)
            {
                // Derivatives were already passed to Subscribe above. This is a second,
                // derivative-specific subscription on the same objects.
                SubscribeDerivative(derivative);
            }
            foreach (var item in TailoredMarketStresses)
            {
                // Tailored stress definitions likewise get SubscribeTailoredDefinition in addition
                // to the general Subscribe above.
                SubscribeTailoredDefinition(item);
            }
            // Projection scenarios, curve inputs and every NAIC projection collection go through
            // SubscribeProjectionInput instead of the general Subscribe.
            foreach (var item in ProjectionScenarios
                         .Concat<INotifyPropertyChanged>(ProjectionCurveShocks)
                         .Concat(ProjectionYieldCurves)
                         .Concat(ProjectionBratedorTargets)
                         .Concat(NaicProjectionComponents)
                         .Concat(NaicProjectionCapital)
                         .Concat(NaicProjectionStatutoryLines)
                         .Concat(NaicProjectionStatutoryControls)
                         .Concat(NaicLifeProjectionCapitalLines)
                         .Concat(NaicPcProjectionComponents)
                         .Concat(NaicPcProjectionCapital)
                         .Concat(NaicPcProjectionCapitalLines)
                         .Concat(NaicPcProjectionFormula)
                         .Concat(NaicHealthProjectionComponents)
                         .Concat(NaicHealthProjectionCapital)
                         .Concat(NaicHealthProjectionCapitalLines)
                         .Concat(NaicHealthProjectionFormula))
            {
                SubscribeProjectionInput(item);
            }
            // The notifications start only after _run, every collection and the selected ids are
            // set, so each binding that re-reads a property sees the new run's values.
            RaisePropertyChanged(nameof(RunName));
            RaisePropertyChanged(nameof(ValuationDate));
            RaisePropertyChanged(nameof(ReportingCurrency));
            RaisePropertyChanged(nameof(BaseCurrency));
            RaisePropertyChanged(nameof(Regime));
            RaisePropertyChanged(nameof(UseVa));
            RaisePropertyChanged(nameof(TargetSolvencyRatioText));
            RaisePropertyChanged(nameof(SolvencyIiEnabled));
            RaisePropertyChanged(nameof(SolvencyIiSectionStatus));
            RaisePropertyChanged(nameof(InsuranceCapitalStandardEnabled));
            RaisePropertyChanged(nameof(InsuranceCapitalStandardSectionStatus));
            // The ICS family properties are raised through a helper rather than listed here one by
            // one.
            RaiseIcsFamilyProperties();
            RaisePropertyChanged(nameof(BermudaBscrEnabled));
            RaisePropertyChanged(nameof(NaicRbcEnabled));
            RaisePropertyChanged(nameof(NaicRbcSectionStatus));
            RaisePropertyChanged(nameof(LicatEnabled));
            RaisePropertyChanged(nameof(LicatSectionStatus));
            RaisePropertyChanged(nameof(MctEnabled));
            RaisePropertyChanged(nameof(MctSectionStatus));
            RaisePropertyChanged(nameof(CrossEnabled));
            RaisePropertyChanged(nameof(CrossSectionStatus));
            RaisePropertyChanged(nameof(LagicEnabled));
            RaisePropertyChanged(nameof(LagicSectionStatus));
            RaisePropertyChanged(nameof(HkRbcEnabled));
            RaisePropertyChanged(nameof(HkRbcSectionStatus));
            RaisePropertyChanged(nameof(SgRbcEnabled));
            RaisePropertyChanged(nameof(SgRbcSectionStatus));
            RaisePropertyChanged(nameof(SstEnabled));
            RaisePropertyChanged(nameof(SstSectionStatus));
            RaisePropertyChanged(nameof(SamEnabled));
            RaisePropertyChanged(nameof(SamSectionStatus));
            RaisePropertyChanged(nameof(SandPEnabled));
            RaisePropertyChanged(nameof(SandPSectionStatus));
            RaisePropertyChanged(nameof(BermudaBscrProxyFactor));
            RaisePropertyChanged(nameof(BermudaProxyMethod));
            RaisePropertyChanged(nameof(BermudaProxyHistory));
            RaisePropertyChanged(nameof(BermudaProxyPreview));
            RaisePropertyChanged(nameof(BermudaProxyOverrideSource));
            RaisePropertyChanged(nameof(BermudaFirstSubmissionEcr));
            RaisePropertyChanged(nameof(BermudaFirstSubmissionLiabilities));
            RaisePropertyChanged(nameof(BermudaFirstSubmissionSource));
            RaisePropertyChanged(nameof(BermudaEligibleCapital));
            RaisePropertyChanged(nameof(BermudaFullEcr));
            RaisePropertyChanged(nameof(BermudaCapitalRatioSource));
            RaisePropertyChanged(nameof(CapitalModelMode));
            RaisePropertyChanged(nameof(CapitalModelModes));
            RaisePropertyChanged(nameof(SelectedCapitalModelModeChoice));
            RaisePropertyChanged(nameof(CapitalModelModeHelpText));
            RaisePropertyChanged(nameof(CapitalOverrideInputsEnabled));
            RaisePropertyChanged(nameof(CapitalModelInputStatus));
            RaisePropertyChanged(nameof(UnderwritingStressInputStatus));
            // This announces any reset of ActiveScenario to "Base" made above, along with the
            // key-rate properties that depend on it.
            RaisePropertyChanged(nameof(ActiveScenario));
            RaisePropertyChanged(nameof(ActiveKeyRateBucket));
            RaisePropertyChanged(nameof(IsKeyRateScenario));
            RaisePropertyChanged(nameof(ActiveScenarioDisplay));
            RaiseResultsScenarioChanged();
            RaisePropertyChanged(nameof(IsScenarioSelectionEnabled));
            RaisePropertyChanged(nameof(IsKeyRateScenarioSelectionEnabled));
            RaisePropertyChanged(nameof(KeyRateBucketNames));
            // WatchPositionCollections is called before the collection names are announced, so it
            // works with the same new instances that the bindings are about to pick up.
            WatchPositionCollections();
            RaisePropertyChanged(nameof(Assets));
            RaisePropertyChanged(nameof(Liabilities));
            RaisePropertyChanged(nameof(OtherLiabilities));
            RaisePropertyChanged(nameof(UnderwritingStressInputs));
            RaisePropertyChanged(nameof(CapitalModelInputs));
            RaisePropertyChanged(nameof(Derivatives));
            RaisePropertyChanged(nameof(SecuritiesFinancingTransactions));
            RaisePropertyChanged(nameof(SecuritisationPools));
            RaisePropertyChanged(nameof(SecuritisationTranches));
            RaisePropertyChanged(nameof(SecuritisationDeals));
            RaisePropertyChanged(nameof(Funds));
            RaisePropertyChanged(nameof(FundHoldings));
            RaisePropertyChanged(nameof(FundAllocations));
            RaisePropertyChanged(nameof(Curves));
            RaisePropertyChanged(nameof(FxRates));
            RaisePropertyChanged(nameof(SpreadParameters));
            RaisePropertyChanged(nameof(ScalarParameters));
            RaisePropertyChanged(nameof(OtherScrInputs));
            RaisePropertyChanged(nameof(TailoredMarketStresses));
            RaisePropertyChanged(nameof(TailoredMarketStressComponents));
            // Properties derived from the selected tailored stress are raised alongside the
            // collections, because SelectedTailoredMarketStress was set directly above.
            RaisePropertyChanged(nameof(SelectedTailoredMarketStressComponents));
            RaisePropertyChanged(nameof(SelectedTailoredMarketStress));
            RaisePropertyChanged(nameof(SelectedTailoredMarketStressSummary));
            RaisePropertyChanged(nameof(TailoredStressTypes));
            RaisePropertyChanged(nameof(ScenarioValues));
            RaisePropertyChanged(nameof(ScenarioChoices));
            RaisePropertyChanged(nameof(Cashflows));
            RaisePropertyChanged(nameof(KeyRateBuckets));
            RaisePropertyChanged(nameof(SensitivityScenarioOptions));
            RaisePropertyChanged(nameof(MarketStressScenarioOptions));
            RaisePropertyChanged(nameof(SensitivityKeyRateOptions));
            RaisePropertyChanged(nameof(InflationIndexData));
            RaisePropertyChanged(nameof(InflationCurves));
            RaisePropertyChanged(nameof(InflationSeasonality));
            RaisePropertyChanged(nameof(RatingMappings));
            RaisePropertyChanged(nameof(IcsInsuranceSettings));
            RaisePropertyChanged(nameof(IcsLifeGroups));
            RaisePropertyChanged(nameof(IcsLifeProjection));
            RaisePropertyChanged(nameof(IcsLifeScenarios));
            RaisePropertyChanged(nameof(IcsNonLifeExposures));
            RaisePropertyChanged(nameof(IcsCatastropheInputs));
            RaisePropertyChanged(nameof(IcsCatSafeguards));
            RaisePropertyChanged(nameof(IcsInsuranceRecoveries));
            RaisePropertyChanged(nameof(IcsMarketBases));
            RaisePropertyChanged(nameof(IcsRealEstateScope));
            RaisePropertyChanged(nameof(IcsCurves));
            RaisePropertyChanged(nameof(IcsLiabilityAssignments));
            // IcsLiabilityAssignmentTargets is raised with the assignments it is listed next to,
            // although no collection of that name was rebuilt here.
            RaisePropertyChanged(nameof(IcsLiabilityAssignmentTargets));
            RaisePropertyChanged(nameof(IcsAssetClassifications));
            RaisePropertyChanged(nameof(IcsRiskChargeInputs));
            RaisePropertyChanged(nameof(IcsOperationalRiskInputs));
            RaisePropertyChanged(nameof(IcsCapitalResources));
            RaisePropertyChanged(nameof(IcsBalanceSheetInputs));
            RaisePropertyChanged(nameof(IcsCurrencyStresses));
            RaisePropertyChanged(nameof(IcsConcentrationExposures));
            RaisePropertyChanged(nameof(IcsConcentrationSettings));
            RaisePropertyChanged(nameof(NaicFactorPacks));
            RaisePropertyChanged(nameof(NaicFactorPackChanges));
            RaisePropertyChanged(nameof(NaicAssetClassifications));
            RaisePropertyChanged(nameof(NaicAssetFactors));
            RaisePropertyChanged(nameof(NaicFormulaFactors));
            RaisePropertyChanged(nameof(NaicFormulaLines));
            RaisePropertyChanged(nameof(NaicAssetTaxEffects));
            RaisePropertyChanged(nameof(NaicComponentControls));
            RaisePropertyChanged(nameof(NaicCapitalLines));
            RaisePropertyChanged(nameof(NaicStatutoryBalanceSheetLines));
            RaisePropertyChanged(nameof(NaicPcFactors));
            RaisePropertyChanged(nameof(NaicPcUnderwritingLines));
            RaisePropertyChanged(nameof(NaicPcComponentLines));
            RaisePropertyChanged(nameof(NaicPcComponentControls));
            RaisePropertyChanged(nameof(NaicPcCapitalLines));
            RaisePropertyChanged(nameof(NaicHealthFactors));
            RaisePropertyChanged(nameof(NaicHealthComponentLines));
            RaisePropertyChanged(nameof(NaicHealthComponentControls));
            RaisePropertyChanged(nameof(NaicHealthCapitalLines));
            RaisePropertyChanged(nameof(NaicLifeFraternalSelected));
            RaisePropertyChanged(nameof(NaicLineItemMode));
            RaisePropertyChanged(nameof(NaicWorkpaperProjectionInputsVisible));
            RaisePropertyChanged(nameof(NaicDashboardIntroText));
            RaisePropertyChanged(nameof(NaicProjectionNoticeText));
            RaisePropertyChanged(nameof(NaicProjectionNoticeFootnote));
            RaisePropertyChanged(nameof(NaicPropertyCasualtySelected));
            RaisePropertyChanged(nameof(NaicHealthSelected));
            RaisePropertyChanged(nameof(NaicAdditionalFormulaSelected));
            RaisePropertyChanged(nameof(BermudaCurves));
            RaisePropertyChanged(nameof(RegimeCurves));
            RaisePropertyChanged(nameof(BermudaItemOverrides));
            RaisePropertyChanged(nameof(IcsCurveTypes));
            RaisePropertyChanged(nameof(IcsLiabilityBuckets));
            RaisePropertyChanged(nameof(IcsCreditExposureClassValues));
            RaisePropertyChanged(nameof(IcsEquityCategoryValues));
            RaisePropertyChanged(nameof(IcsConcentrationExposureTypeValues));
            RaisePropertyChanged(nameof(IcsEquitySegmentValues));
            RaisePropertyChanged(nameof(VolatilityAdjustments));
            RaisePropertyChanged(nameof(ProjectionScenarios));
            RaisePropertyChanged(nameof(ProjectionCurveShocks));
            RaisePropertyChanged(nameof(ProjectionYieldCurves));
            RaisePropertyChanged(nameof(ProjectionBratedorTargets));
            RaisePropertyChanged(nameof(NaicProjectionComponents));
            RaisePropertyChanged(nameof(NaicProjectionCapital));
            RaisePropertyChanged(nameof(NaicProjectionStatutoryLines));
            RaisePropertyChanged(nameof(NaicProjectionStatutoryControls));
            RaisePropertyChanged(nameof(NaicLifeProjectionCapitalLines));
            RaisePropertyChanged(nameof(NaicPcProjectionComponents));
            RaisePropertyChanged(nameof(NaicPcProjectionCapital));
            RaisePropertyChanged(nameof(NaicPcProjectionCapitalLines));
            RaisePropertyChanged(nameof(NaicPcProjectionFormula));
            RaisePropertyChanged(nameof(NaicHealthProjectionComponents));
            RaisePropertyChanged(nameof(NaicHealthProjectionCapital));
            RaisePropertyChanged(nameof(NaicHealthProjectionCapitalLines));
            RaisePropertyChanged(nameof(NaicHealthProjectionFormula));
            // This announces the id chosen into _selectedProjectionScenarioId earlier, together
            // with the scenario object that depends on it.
            RaisePropertyChanged(nameof(SelectedProjectionScenarioId));
            RaisePropertyChanged(nameof(SelectedProjectionScenario));
            RaisePropertyChanged(nameof(ProjectionCurveConstructionModeValues));
            RaisePropertyChanged(nameof(ProjectionSpreadModeValues));
            // The projection flags and counters set at the top of the method are re-announced
            // here, together with the work-progress and timing properties that depend on them.
            RaisePropertyChanged(nameof(IsProjectionCalculationInProgress));
            RaisePropertyChanged(nameof(IsProjectionCalculationIdle));
            RaisePropertyChanged(nameof(ProjectionProgressText));
            RaisePropertyChanged(nameof(ProjectionProgressValue));
            RaisePropertyChanged(nameof(ProjectionProgressMaximum));
            RaisePropertyChanged(nameof(ProjectionWorkProgressValue));
            RaisePropertyChanged(nameof(ProjectionWorkProgressMaximum));
            RaisePropertyChanged(nameof(ProjectionWorkProgressIsIndeterminate));
            RaisePropertyChanged(nameof(ProjectionTimingText));
            RaisePropertyChanged(nameof(VolatilityAdjustmentFormulaModes));
            RaisePropertyChanged(nameof(VolatilityAdjustmentScenarioModes));
            RaisePropertyChanged(nameof(IsSensitivityCalculationInProgress));
            RaisePropertyChanged(nameof(IsSensitivityCalculationIdle));
            RaisePropertyChanged(nameof(SensitivityProgressText));
            // IsSecuritisationRecalculationRequired was set to false near the top, and the pending
            // text and selected structure are raised along with it.
            RaisePropertyChanged(nameof(IsSecuritisationRecalculationRequired));
            RaisePropertyChanged(nameof(SecuritisationPendingText));
            RaisePropertyChanged(nameof(SelectedSecuritisationStructureId));
            // Linked assets are refreshed after the securitisation collections and the cleared
            // structure id are in place.
            RefreshSecuritisationLinkedAssets();
            // Sensitivity results are cleared here, after StopSensitivity ran at the start of the
            // method.
            ClearSensitivityResults();
            // The projection result collections are emptied in place rather than replaced, so
            // bindings keep their existing instances. These steps match the cleared
            // _projectionPackages.
            ProjectionScenarioYears.Clear();
            ProjectionAllocations.Clear();
            ProjectionCurveResults.Clear();
            ProjectionFxOverlayResults.Clear();
            NaicProjectionComponentResults.Clear();
            NaicProjectionFormulaComponentResults.Clear();
            NaicProjectionStatutoryLineResults.Clear();
            NaicProjectionCapitalChangeResults.Clear();
            ProjectionWarnings.Clear();
            ProjectionNotes.Clear();
            // A supplied package is applied instead of calculating, whatever the value of
            // calculate.
            if (precomputedPackage != null)
            {
                ApplyCalculationPackage(precomputedPackage);
            }
            else if (calculate)
            {
                // With no package and calculate left at true, a fresh calculation runs on the new
                // inputs.
                Recalculate();
            }
            else
            {
                // With calculate false, the outputs are cleared rather than left showing the
                // previous run's results.
                ClearCalculationOutputs();
            }
            // Regime parameters and curve-build properties are refreshed after the output branch,
            // whichever of the three branches ran.
            RefreshRegimeParameters();
            RaiseCurveBuildProperties();
            // The saved inputs are captured last, after every default written into run above. That
            // includes the settings objects, the ProxyHistory rows and any ActiveScenario reset.
            CaptureSavedInputs();
        }
    }
}
