/*
 * Keeps the current run model in step with the view model's editable collections, and handles new,
 * imported, loaded, saved and deleted runs. Snapshot writes every collection back into the single
 * `_run` instance. SaveRun and HasUnsavedChanges hash that snapshot to tell whether inputs have
 * changed since the last capture. Most position edits follow the same pattern: change a
 * collection, subscribe the item, then call Recalculate. Securitisation edits instead only flag
 * that a recalculation is needed and refresh the linked-asset view. Shared state includes `_run`,
 * `_savedInputFingerprint`, `_watchedPositionCollections` and
 * `_selectedSecuritisationStructureId`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Writes the current editable state into the same `_run` object and returns that object, not a
    /// new one. Observable collections are copied with ToList, so the run holds its own lists. The
    /// ICS, NAIC, Bermuda and regime-curve properties are assigned as they stand. Every caller
    /// mutates `_run`, and that includes InputFingerprint, which runs whenever HasUnsavedChanges is
    /// read.
    /// </summary>
    public RunModel Snapshot()
    {
        _run.Assets = Assets.ToList();
        _run.Liabilities = Liabilities.ToList();
        _run.OtherLiabilities = OtherLiabilities.ToList();
        _run.UnderwritingStressInputs = UnderwritingStressInputs.ToList();
        _run.CapitalModelInputs = CapitalModelInputs.ToList();
        _run.Derivatives = Derivatives.ToList();
        _run.SecuritiesFinancingTransactions = SecuritiesFinancingTransactions.ToList();
        _run.SecuritisationPools = SecuritisationPools.ToList();
        _run.SecuritisationTranches = SecuritisationTranches.ToList();
        _run.SecuritisationDeals = SecuritisationDeals.ToList();
        _run.Funds = Funds.ToList();
        _run.FundHoldings = FundHoldings.ToList();
        _run.FundAllocations = FundAllocations.ToList();
        _run.Curves = Curves.ToList();
        _run.FxRates = FxRates.ToList();
        _run.SpreadParameters = SpreadParameters.ToList();
        _run.ScalarParameters = ScalarParameters.ToList();
        _run.OtherScrInputs = OtherScrInputs.ToList();
        _run.TailoredMarketStresses = TailoredMarketStresses.ToList();
        _run.TailoredMarketStressComponents = TailoredMarketStressComponents.ToList();
        _run.Cashflows = Cashflows.ToList();
        _run.KeyRateBuckets = KeyRateBuckets.ToList();
        _run.InflationIndexData = InflationIndexData.ToList();
        _run.InflationCurves = InflationCurves.ToList();
        _run.InflationSeasonality = InflationSeasonality.ToList();
        _run.RatingMappings = RatingMappings.ToList();
        _run.IcsInsuranceSettings = IcsInsuranceSettings;
        _run.IcsLifeGroups = IcsLifeGroups;
        _run.IcsLifeProjection = IcsLifeProjection;
        _run.IcsLifeScenarios = IcsLifeScenarios;
        _run.IcsNonLifeExposures = IcsNonLifeExposures;
        _run.IcsCatastropheInputs = IcsCatastropheInputs;
        _run.IcsCatSafeguards = IcsCatSafeguards;
        _run.IcsInsuranceRecoveries = IcsInsuranceRecoveries;
        _run.IcsMarketBases = IcsMarketBases;
        _run.IcsRealEstateScope = IcsRealEstateScope;
        _run.IcsCurves = IcsCurves;
        _run.IcsLiabilityAssignments = IcsLiabilityAssignments;
        _run.IcsAssetClassifications = IcsAssetClassifications;
        _run.IcsRiskChargeInputs = IcsRiskChargeInputs;
        _run.IcsOperationalRiskInputs = IcsOperationalRiskInputs;
        _run.IcsCapitalResources = IcsCapitalResources;
        _run.IcsBalanceSheetInputs = IcsBalanceSheetInputs;
        _run.IcsCurrencyStresses = IcsCurrencyStresses;
        _run.IcsConcentrationExposures = IcsConcentrationExposures;
        _run.IcsConcentrationSettings = IcsConcentrationSettings;
        _run.NaicFactorPacks = NaicFactorPacks;
        _run.NaicFactorPackChanges = NaicFactorPackChanges;
        _run.NaicAssetClassifications = NaicAssetClassifications;
        _run.NaicAssetFactors = NaicAssetFactors;
        _run.NaicFormulaFactors = NaicFormulaFactors;
        _run.NaicFormulaLines = NaicFormulaLines;
        _run.NaicAssetTaxEffects = NaicAssetTaxEffects;
        _run.NaicComponentControls = NaicComponentControls;
        _run.NaicCapitalLines = NaicCapitalLines;
        _run.NaicStatutoryBalanceSheetLines = NaicStatutoryBalanceSheetLines;
        _run.NaicPcFactors = NaicPcFactors;
        _run.NaicPcUnderwritingLines = NaicPcUnderwritingLines;
        _run.NaicPcComponentLines = NaicPcComponentLines;
        _run.NaicPcComponentControls = NaicPcComponentControls;
        _run.NaicPcCapitalLines = NaicPcCapitalLines;
        _run.NaicHealthFactors = NaicHealthFactors;
        _run.NaicHealthComponentLines = NaicHealthComponentLines;
        _run.NaicHealthComponentControls = NaicHealthComponentControls;
        _run.NaicHealthCapitalLines = NaicHealthCapitalLines;
        _run.NaicProjectionComponents = NaicProjectionComponents;
        _run.NaicProjectionCapital = NaicProjectionCapital;
        _run.NaicProjectionStatutoryLines = NaicProjectionStatutoryLines;
        _run.NaicProjectionStatutoryControls = NaicProjectionStatutoryControls;
        _run.NaicLifeProjectionCapitalLines = NaicLifeProjectionCapitalLines;
        _run.NaicPcProjectionComponents = NaicPcProjectionComponents;
        _run.NaicPcProjectionCapital = NaicPcProjectionCapital;
        _run.NaicPcProjectionCapitalLines = NaicPcProjectionCapitalLines;
        _run.NaicPcProjectionFormula = NaicPcProjectionFormula;
        _run.NaicHealthProjectionComponents = NaicHealthProjectionComponents;
        _run.NaicHealthProjectionCapital = NaicHealthProjectionCapital;
        _run.NaicHealthProjectionCapitalLines = NaicHealthProjectionCapitalLines;
        _run.NaicHealthProjectionFormula = NaicHealthProjectionFormula;
        _run.BermudaCurves = BermudaCurves;
        _run.RegimeCurves = RegimeCurves;
        _run.BermudaItemOverrides = BermudaItemOverrides;
        _run.VolatilityAdjustments = VolatilityAdjustments.ToList();
        _run.ProjectionScenarios = ProjectionScenarios.ToList();
        _run.ProjectionCurveShocks = ProjectionCurveShocks.ToList();
        _run.ProjectionYieldCurves = ProjectionYieldCurves.ToList();
        _run.ProjectionBratedorTargets = ProjectionBratedorTargets.ToList();
        // These helpers run after the plain list copies and before the curve-build step, so
        // everything they write is already in `_run` when CurveBuildSelection.Apply receives it.
        WriteCanadaParameterLists();
        WriteCrossParameterLists();
        WriteLagicParameterLists();
        WriteHkRbcParameterLists();
        WriteSgRbcParameterLists();
        WriteSstParameterLists();
        WriteSamParameterLists();
        WriteSandPParameterLists();
        // Guarantees CurveBuild is non-null by the time the run is passed to
        // CurveBuildSelection.Apply and returned.
        _run.CurveBuild ??= new MimeNo.Models.CurveBuildInputs();
        CurveBuildSelection.Apply(_run);
        return _run;
    }

    public void NewRun()
    {
        // Seeds the blank run's regime settings from the session's current switches, so creating a
        // new run keeps whichever regimes are switched on.
        var settings = new RegulatoryCalculationSettings
        {
            SolvencyII            = SolvencyIiEnabled,
            InsuranceCapitalStandard = InsuranceCapitalStandardEnabled,
            BermudaSolvencyCapitalRequirement = BermudaBscrEnabled,
            NaicRiskBasedCapital = NaicRbcEnabled,
            CanadaLicat           = LicatEnabled,
            CanadaMct             = MctEnabled,
            ChinaCross            = CrossEnabled,
            AustraliaLagic        = LagicEnabled,
            JapanEsr              = JapanEsrEnabled,
            KoreaKics             = KoreaKicsEnabled,
            TaiwanIcs             = TaiwanIcsEnabled,
            HongKongRbc           = HkRbcEnabled,
            SingaporeRbc          = SgRbcEnabled,
            SwissSst              = SstEnabled,
            SouthAfricaSam        = SamEnabled,
            SandPCapital          = SandPEnabled
        };
        // The name uses local time to the minute, for example "Run " followed by yyyyMMdd-HHmm.
        // Two runs created within the same minute therefore get the same name.
        var run = new RunModel { RunName = $"Run {DateTime.Now:yyyyMMdd-HHmm}", RegulatoryCalculations = settings };
        // No calculation package is passed, and the third argument is false. The uncalculated-load
        // path uses the same pair, while imports, optimiser runs and saved-run loads pass true.
        ReplaceRun(run, null, false);
        Status = "New blank run created. Import an input workbook or add inputs before calculating.";
    }

    /// <summary>
    /// Calculates before replacing anything. If the engine throws, the error is rethrown as
    /// InvalidDataException with the engine message appended, and ReplaceRun is never reached, so
    /// the current run stays on screen.
    /// </summary>
    public void LoadImportedRun(RunModel run, string source)
    {
        CalculationPackage package;
        try { package = _engine.Calculate(run, null); }
        catch (Exception ex)
        { throw new System.IO.InvalidDataException("The workbook was read successfully, but its model calculation failed.\n\n" + ex.Message, ex); }
        LoadImportedRun(run, package, source);
    }

    /// <summary>
    /// The status text picks the first matching case. Regime defaults win; otherwise a
    /// workbook-driven regime message is shown; otherwise a read-only-copy message. A run with null
    /// RegulatoryCalculations is described against default settings.
    /// </summary>
    public void LoadImportedRun(RunModel run, CalculationPackage package, string source,
        bool regimesFromWorkbook = false, RegimeDefaultOutcome? regimeDefaults = null)
    {
        ReplaceRun(run, package, true);
        // Set after ReplaceRun, so the stored outcome belongs to the run that has just been
        // installed.
        _lastRegimeDefaultOutcome = regimeDefaults;
        RememberWaitingRegimes(regimeDefaults);
        Status = regimeDefaults != null
            ? "Imported and calculated " + source + ". " + regimeDefaults.Describe(run.RegulatoryCalculations ?? new RegulatoryCalculationSettings())
            : regimesFromWorkbook
            ? $"Imported and calculated {source}. Regimes switched on by the workbook: {ActiveRegimesText}. Use the regime switches on the Overview page to change them for this session."
            : "Imported and calculated " + source + " using a read-only copy; the workbook may remain open in Excel.";
    }

    /// <summary>
    /// Opens a run without calculating it; the status line gives the reason.
    /// </summary>
    public void LoadUncalculatedRun(RunModel run, string source, string reason)
    {
        // The caller supplies the reason, which is appended to the status line as given.
        ReplaceRun(run, null, false);
        Status = "Opened " + source + " without calculating it. " + reason;
    }

    /// <summary>
    /// Opens an already calculated portfolio-optimiser what-if run as the current run.
    /// </summary>
    public void LoadOptimiserWhatIf(RunModel run, CalculationPackage package)
    {
        ReplaceRun(run, package, true);
        // Clears any regime-default outcome kept from an earlier import, so it is not attributed
        // to the optimiser's run.
        _lastRegimeDefaultOutcome = null;
        RememberWaitingRegimes(null);
        Status = "Opened the portfolio optimiser's what-if \"" + run.RunName +
                 "\" as the current run. It is not saved: save it as a run to keep it.";
    }

    /// <summary>
    /// True when the current run holds demo input.
    /// </summary>
    public bool IsDemoInput => _run.IsDemoInput;

    /// <summary>
    /// Lists the enabled regimes in a fixed order, joined with commas. For example, Solvency II and
    /// NAIC RBC on gives "Solvency II, US NAIC RBC". With every switch off it gives "none". The
    /// order here differs from the order used to build the settings in NewRun.
    /// </summary>
    public string ActiveRegimesText
    {
        get
        {
            var active = new List<string>();
            if (SolvencyIiEnabled) active.Add("Solvency II");
            if (BermudaBscrEnabled) active.Add("Bermuda BSCR");
            if (InsuranceCapitalStandardEnabled) active.Add("ICS");
            if (JapanEsrEnabled) active.Add("Japan ESR");
            if (KoreaKicsEnabled) active.Add("Korea K-ICS");
            if (TaiwanIcsEnabled) active.Add("Taiwan TW-ICS");
            if (NaicRbcEnabled) active.Add("US NAIC RBC");
            if (LicatEnabled) active.Add("Canada LICAT");
            if (MctEnabled) active.Add("Canada MCT");
            if (CrossEnabled) active.Add("China C-ROSS");
            if (LagicEnabled) active.Add("Australia LAGIC");
            if (HkRbcEnabled) active.Add("Hong Kong RBC");
            if (SgRbcEnabled) active.Add("Singapore RBC 2");
            if (SstEnabled) active.Add("Swiss SST");
            if (SamEnabled) active.Add("South Africa SAM");
            if (SandPEnabled) active.Add("S&P capital model");
            return active.Count == 0 ? "none" : string.Join(", ", active);
        }
    }

    /// <summary>
    /// A default name of null is passed straight to the repository. The repository's return value
    /// is what the status line reports as the saved name.
    /// </summary>
    public void SaveRun(string name = null!)
    {
        var saved = _repository.Save(Snapshot(), name);
        RaisePropertyChanged(nameof(RunName));
        // Captured after the save succeeds, so the fingerprint matches exactly what was written
        // and HasUnsavedChanges reads false until the next edit.
        CaptureSavedInputs();
        RefreshSavedRuns();
        Status = "Run saved: " + saved;
    }

    /// <summary>
    /// Counts only the eight position collections, the same eight that WatchPositionCollections
    /// observes. A run that has only curves, funds or parameters therefore reports no calculation
    /// inputs.
    /// </summary>
    public bool HasCalculationInputs =>
        Assets.Count + Liabilities.Count + OtherLiabilities.Count + Derivatives.Count
        + SecuritiesFinancingTransactions.Count + UnderwritingStressInputs.Count
        + CapitalModelInputs.Count + OtherScrInputs.Count > 0;

    public bool HasAssets => Assets.Count > 0;

    /// <summary>
    /// Detaches from the previously watched instances before attaching to the current ones.
    /// Repeated calls therefore do not stack handlers, and replaced collections stop driving state.
    /// Keep this array in step with the collections summed in HasCalculationInputs and HasAssets.
    /// </summary>
    private void WatchPositionCollections()
    {
        foreach (var c in _watchedPositionCollections) c.CollectionChanged -= PositionCollection_CollectionChanged;
        _watchedPositionCollections.Clear();
        _watchedPositionCollections.AddRange(new INotifyCollectionChanged[]
        {
            Assets, Liabilities, OtherLiabilities, Derivatives, SecuritiesFinancingTransactions,
            UnderwritingStressInputs, CapitalModelInputs, OtherScrInputs
        });
        foreach (var c in _watchedPositionCollections) c.CollectionChanged += PositionCollection_CollectionChanged;
        // Raised once straight away so bindings reflect the counts of the newly watched
        // collections without waiting for an edit.
        RaisePositionState();
    }

    /// <summary>
    /// Every change kind, including add, remove, replace and reset, re-announces both count-based
    /// properties.
    /// </summary>
    private void PositionCollection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RaisePositionState();

    private void RaisePositionState()
    {
        RaisePropertyChanged(nameof(HasCalculationInputs));
        RaisePropertyChanged(nameof(HasAssets));
    }

    /// <summary>True once the inputs differ from when they were last captured.
    /// False while no fingerprint has been captured.</summary>
    public bool HasUnsavedChanges
    {
        // Each read rebuilds the snapshot, serialises the whole run to JSON and hashes it, so its
        // cost grows with the run's size.
        get
        {
            // No fingerprint means either nothing has been captured yet or the last capture
            // failed. In both cases no change is reported.
            if (_savedInputFingerprint == null) return false;
            // A warning, not a crash: this check is advisory, so a failure to
            // fingerprint the inputs is logged and reported as no change.
            try { return !string.Equals(_savedInputFingerprint, InputFingerprint(), StringComparison.Ordinal); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.TraceWarning("Unsaved-change check skipped: {0}", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Keeps the fingerprint that HasUnsavedChanges compares against, so this must run after the
    /// inputs reach the state that counts as saved.
    /// </summary>
    private void CaptureSavedInputs()
    {
        try
        {
            _savedInputFingerprint = InputFingerprint();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A fingerprint failure must not turn a successful save into a
            // reported failure: change tracking is switched off instead.
            _savedInputFingerprint = null;
            System.Diagnostics.Trace.TraceWarning("Unsaved-change tracking is off for this run: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The 32-byte SHA-256 digest becomes a 64-character hex string. Any difference in the
    /// serialised JSON changes it, including a reorder of items within a collection.
    /// </summary>
    private string InputFingerprint() =>
        // SHA-256, not string.GetHashCode(): that hash is randomised per process.
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Snapshot(), InputFingerprintOptions)));

    public void LoadSavedRun(MimeNo.Models.SavedRunInfo info)
    {
        // The file is read before the busy indicator starts. The indicator's size is the combined
        // count of assets, liabilities, derivatives and financing transactions in the loaded run.
        var run = _repository.Load(info.FilePath);
        using var busy = BeginBusy("load-run", $"Loading the saved run {info.Name}…", null,
            run.Assets.Count + run.Liabilities.Count + run.Derivatives.Count + run.SecuritiesFinancingTransactions.Count);
        ReplaceRun(run, null, true);
        // Reached only if ReplaceRun returns normally. The using declaration still disposes the
        // busy scope when it throws.
        busy.Complete();
        Status = "Loaded saved run: " + info.Name;
    }

    public void DeleteSavedRun(MimeNo.Models.SavedRunInfo info)
    {
        // The saved-run list is refreshed after the delete so the removed entry disappears from
        // it.
        _repository.Delete(info.FilePath);
        RefreshSavedRuns();
        Status = "Deleted saved run: " + info.Name;
    }

    /// <summary>
    /// The item is subscribed before Recalculate, so later edits to its properties are observed as
    /// well.
    /// </summary>
    public void AddAsset(AssetInput asset) { Assets.Add(asset); Subscribe(asset); Recalculate(); }

    /// <summary>
    /// Adds the asset and stores its cashflows under owner type "Asset" and the asset's id, then
    /// recalculates once for both changes.
    /// </summary>
    public void AddAssetWithCashflows(AssetInput asset, IEnumerable<ExplicitCashflowInput> cashflows)
    {
        Assets.Add(asset); Subscribe(asset);
        ReplaceCashflowsCore("Asset", asset.Id, cashflows); Recalculate();
    }

    /// <summary>
    /// Does nothing when `existing` is not in Assets. An id change that differs only in case, such
    /// as "abc" to "ABC", counts as the same id and leaves cashflows untouched.
    /// </summary>
    public void ReplaceAsset(AssetInput existing, AssetInput replacement)
    {
        int index = Assets.IndexOf(existing);
        if (index < 0) return;
        if (!existing.Id.Equals(replacement.Id, StringComparison.OrdinalIgnoreCase))
        {
            // Keep the structured cashflows with the same asset under its new identity.
            foreach (var cashflow in Cashflows.Where(x =>
                x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) &&
                x.OwnerId.Equals(existing.Id, StringComparison.OrdinalIgnoreCase)))
                cashflow.OwnerId = replacement.Id;
        }
        // The replacement takes the same slot, so the asset keeps its position in the list.
        Assets[index] = replacement;
        Subscribe(replacement);
        Recalculate();
    }

    /// <summary>
    /// Unlike ReplaceAsset, cashflows are not carried over. When the id changes, the old id's
    /// cashflows are cleared, and the supplied set is then stored under the replacement's id.
    /// </summary>
    public void ReplaceAssetWithCashflows(AssetInput existing, AssetInput replacement,
        string? valuationCashflowSource, IEnumerable<ExplicitCashflowInput> cashflows)
    {
        int index = Assets.IndexOf(existing);
        if (index < 0) return;
        string previousId = existing.Id;
        // Set on the replacement before it enters the collection, so the subsequent recalculation
        // sees the chosen cashflow source.
        replacement.ValuationCashflowSource = valuationCashflowSource;
        Assets[index] = replacement;
        Subscribe(replacement);
        if (!previousId.Equals(replacement.Id, StringComparison.OrdinalIgnoreCase))
            ReplaceCashflowsCore("Asset", previousId, Array.Empty<ExplicitCashflowInput>());
        ReplaceCashflowsCore("Asset", replacement.Id, cashflows);
        Recalculate();
    }

    /// <summary>
    /// Null is ignored. Cashflows are matched to the asset by owner type and id, ignoring case.
    /// </summary>
    public void RemoveAsset(AssetInput? asset)
    {
        if (asset == null) return;
        Assets.Remove(asset);
        // The asset's structured cashflows go with it — otherwise they would linger
        // in the run for an asset the run no longer holds.
        foreach (var cashflow in Cashflows.Where(x =>
            x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) &&
            x.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase)).ToList())
            Cashflows.Remove(cashflow);
        Recalculate();
    }

    /// <summary>
    /// Derivatives use SubscribeDerivative rather than the general Subscribe overloads.
    /// </summary>
    public void AddDerivative(DerivativeInput derivative)
    { Derivatives.Add(derivative); SubscribeDerivative(derivative); Recalculate(); }

    public void ReplaceDerivative(DerivativeInput existing, DerivativeInput replacement)
    {
        int index = Derivatives.IndexOf(existing);
        if (index < 0) return;
        Derivatives[index] = replacement; SubscribeDerivative(replacement); Recalculate();
    }

    public void RemoveDerivative(DerivativeInput? derivative)
    {
        if (derivative == null) return;
        // Removing a derivative removes nothing else from the run before recalculating.
        Derivatives.Remove(derivative); Recalculate();
    }

    public void AddSecuritiesFinancingTransaction(SecuritiesFinancingTransactionInput transaction)
    { SecuritiesFinancingTransactions.Add(transaction); Subscribe(transaction); Recalculate(); }

    public void ReplaceSecuritiesFinancingTransaction(SecuritiesFinancingTransactionInput existing, SecuritiesFinancingTransactionInput replacement)
    {
        int index = SecuritiesFinancingTransactions.IndexOf(existing);
        if (index < 0) return;
        // Does nothing when `existing` is not found; otherwise the replacement takes the same slot
        // and is subscribed before recalculating.
        SecuritiesFinancingTransactions[index] = replacement; Subscribe(replacement); Recalculate();
    }

    public void RemoveSecuritiesFinancingTransaction(SecuritiesFinancingTransactionInput? transaction)
    {
        if (transaction == null) return;
        SecuritiesFinancingTransactions.Remove(transaction); Recalculate();
    }

    /// <summary>
    /// Securitisation edits do not recalculate. They mark the inputs changed and select the item's
    /// structure so that its linked assets are shown.
    /// </summary>
    public void AddSecuritisationPool(SecuritisationPoolInput item)
    {
        SecuritisationPools.Add(item);
        Subscribe(item);
        MarkSecuritisationInputsChanged(item.StructureId);
    }

    public void RemoveSecuritisationPool(SecuritisationPoolInput? item)
    {
        if (item == null) return;
        // The structure id is read before removal and passed on, so the removed item's structure
        // becomes the selected one.
        string structureId = item.StructureId;
        SecuritisationPools.Remove(item);
        MarkSecuritisationInputsChanged(structureId);
    }

    public void AddSecuritisationTranche(SecuritisationTrancheInput item)
    {
        SecuritisationTranches.Add(item);
        Subscribe(item);
        MarkSecuritisationInputsChanged(item.StructureId);
    }

    public void RemoveSecuritisationTranche(SecuritisationTrancheInput? item)
    {
        if (item == null) return;
        string structureId = item.StructureId;
        SecuritisationTranches.Remove(item);
        MarkSecuritisationInputsChanged(structureId);
    }

    public void AddSecuritisationDeal(SecuritisationDealInput item)
    {
        SecuritisationDeals.Add(item);
        Subscribe(item);
        MarkSecuritisationInputsChanged(item.StructureId);
    }

    public void RemoveSecuritisationDeal(SecuritisationDealInput? item)
    {
        if (item == null) return;
        string structureId = item.StructureId;
        SecuritisationDeals.Remove(item);
        MarkSecuritisationInputsChanged(structureId);
    }

    /// <summary>
    /// Sets the recalculation-required flag. With a non-blank id it selects that structure, which
    /// also refreshes the linked assets. With a blank id it refreshes the links under the current
    /// selection. The status prompt is set in both cases.
    /// </summary>
    public void MarkSecuritisationInputsChanged(string? structureId = null)
    {
        IsSecuritisationRecalculationRequired = true;
        if (!string.IsNullOrWhiteSpace(structureId))
        {
            // Select the changed structure so its linked assets are shown; valuations
            // wait for an explicit recalculation.
            SelectSecuritisationStructure(structureId);
        }
        else
        {
            RefreshSecuritisationLinkedAssets();
        }
        Status = "Securitisation inputs changed. Click Recalculate when you are ready to update valuations and SCR.";
    }

    /// <summary>
    /// The id is trimmed, and null becomes empty. The property-changed event fires only on a
    /// case-insensitive difference, so " deal1 " after "DEAL1" raises nothing. The linked-asset
    /// list is refreshed regardless.
    /// </summary>
    public void SelectSecuritisationStructure(string? structureId)
    {
        string id = (structureId ?? string.Empty).Trim();
        if (!_selectedSecuritisationStructureId.Equals(id, StringComparison.OrdinalIgnoreCase))
        {
            _selectedSecuritisationStructureId = id;
            RaisePropertyChanged(nameof(SelectedSecuritisationStructureId));
        }

        RefreshSecuritisationLinkedAssets();
    }

    /// <summary>
    /// An empty selection removes the structure filter in RefreshSecuritisationLinkedAssets.
    /// </summary>
    public void ShowAllSecuritisationLinks() => SelectSecuritisationStructure(string.Empty);

    /// <summary>
    /// Starts from the assets that have a non-blank structure id. When a structure is selected, it
    /// narrows them to that id, ignoring case.
    /// </summary>
    private void RefreshSecuritisationLinkedAssets()
    {
        IEnumerable<AssetInput> linked = Assets.Where(x => !string.IsNullOrWhiteSpace(x.SecuritisationStructureId));
        if (!string.IsNullOrWhiteSpace(_selectedSecuritisationStructureId))
        {
            linked = linked.Where(x =>
                x.SecuritisationStructureId.Equals(_selectedSecuritisationStructureId, StringComparison.OrdinalIgnoreCase));
        }

        ReplaceCollection(SecuritisationLinkedAssets, linked);
        // The summary is re-announced after the list is rebuilt, so it reflects the new contents.
        RaisePropertyChanged(nameof(SecuritisationStructureSummary));
    }

    public void AddFund(FundInput item) { Funds.Add(item); Subscribe(item); Recalculate(); }

    /// <summary>
    /// Null is ignored. The removal is silently skipped, with no status message, while any asset's
    /// FundId matches this fund's id, ignoring case.
    /// </summary>
    public void RemoveFund(FundInput? item)
    {
        if (item == null) return;
        // A fund that assets still reference cannot be removed.
        if (Assets.Any(x => x.FundId.Equals(item.FundId, StringComparison.OrdinalIgnoreCase))) return;
        Funds.Remove(item);
        // Its look-through holdings and base allocations go with it — the fund is
        // gone, so rows still pointing at its id would be an orphaned input set.
        foreach (var row in FundHoldings.Where(x => x.FundId.Equals(item.FundId, StringComparison.OrdinalIgnoreCase)).ToList())
            FundHoldings.Remove(row);
        // Each removal query is copied with ToList before items are removed from the collection it
        // reads.
        foreach (var row in FundAllocations.Where(x => x.FundId.Equals(item.FundId, StringComparison.OrdinalIgnoreCase)).ToList())
            FundAllocations.Remove(row);
        Recalculate();
    }

    public void AddFundHolding(FundHoldingInput item) { FundHoldings.Add(item); Subscribe(item); Recalculate(); }

    /// <summary>
    /// Removing a single holding leaves its fund and allocations in place.
    /// </summary>
    public void RemoveFundHolding(FundHoldingInput? item)
    {
        if (item == null) return;
        FundHoldings.Remove(item);
        Recalculate();
    }

    public void AddFundAllocation(FundAllocationInput item) { FundAllocations.Add(item); Subscribe(item); Recalculate(); }

    /// <summary>
    /// Removing an allocation affects only that row before recalculating.
    /// </summary>
    public void RemoveFundAllocation(FundAllocationInput? item)
    {
        if (item == null) return;
        FundAllocations.Remove(item);
        Recalculate();
    }

    public void AddRatingMapping(RatingMappingInput item) { RatingMappings.Add(item); Subscribe(item); Recalculate(); }

    /// <summary>
    /// Rating mappings follow the same add and remove pattern as positions, with no related rows
    /// removed.
    /// </summary>
    public void RemoveRatingMapping(RatingMappingInput? item)
    {
        if (item == null) return;
        RatingMappings.Remove(item);
        Recalculate();
    }
}
