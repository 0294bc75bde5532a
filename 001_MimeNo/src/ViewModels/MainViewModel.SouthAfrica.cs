using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using MimeNo.Models;
using MimeNo.Services;
using SamFactorTable = MimeNo.Engine.SouthAfrica.SamFactors;
using SstFactorTable = MimeNo.Engine.Switzerland.SstFactors;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel
{
    // ==================================================================
    // South Africa SAM — the Solvency Assessment and Management
    // Standard.
    // ==================================================================

    // ==================== Settings ====================

    public bool SamEnabled
    {
        // A missing settings object reads as switched off, because comparing a null `bool?` with
        // true gives false.
        get => _run.RegulatoryCalculations?.SouthAfricaSam == true;
        set
        {
            // The settings object is created on first write, so the flag can be set on a run that
            // never had regulatory settings.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // Setting the current value again returns here, so sensitivity, projection and SAM
            // results are not thrown away when nothing changed.
            if (_run.RegulatoryCalculations.SouthAfricaSam == value)
                return;
            // The regime activation is invalidated before the flag is stored, and only when
            // recalculation is not being deferred.
            if (!_deferRegimeRecalculation)
                InvalidateRegimeActivation();
            _run.RegulatoryCalculations.SouthAfricaSam = value;
            // Any change to the set of active regimes drops the sensitivity run selection, the
            // sensitivity results and the projection results. None of them is recomputed here.
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged(nameof(SamEnabled));
            // SamSectionStatus is computed from SamEnabled, so its text must be refreshed whenever
            // the flag changes.
            RaisePropertyChanged(nameof(SamSectionStatus));
            // With deferral on, the setter stops after storing the flag and clearing the dependent
            // results. No SAM calculation or clearing happens here, so the displayed SAM tables
            // keep whatever they held before.
            if (_deferRegimeRecalculation)
                return;
            // Switching on calculates SAM alone, or does a full run when no package exists or a
            // scenario is shown. Switching off publishes an empty SAM package and sets the status
            // message.
            if (value)
                RecalculateSamOnly();
            else
                ClearSamResults();
        }
    }

    public string SamSectionStatus => SamEnabled
        ? "South Africa SAM enabled — calculated from the shared valuation, "
          + "the SAM_ columns on the Assets list and its derivative and "
          + "financing details and on the Liabilities and Other "
          + "Liabilities tables, the SAM tab (settings, items, factor "
          + "overrides) and the built-in factors of the Prudential "
          + "Standards FSI 2.2–4.4. Blank values use documented defaults, "
          + "each listed under SAM checks."
        : "South Africa SAM is switched off on the Overview page — shared "
          + "valuation remains active and SAM calculations are skipped.";

    /// <summary>
    /// Outside a scenario result, ResultsScenarioNote receives an empty string rather than the
    /// scenario sentence.
    /// </summary>
    public string SamScenarioNote => ResultsScenarioNote(
        IsScenarioResult
            ? "The SCR, the MCR and the eligible own funds are recalculated "
              + "on the scenario balance sheet. Amounts entered on the SAM "
              + "tab (items, own funds and factor overrides) stay as "
              + "entered."
            : string.Empty);

    public string SamFactorNote =>
        "The built-in factors are the values of the Prudential Standards "
        + "FSI 2.2, 2.3, 3 and 4.1–4.4 (version 1, commencing 1 July "
        + "2018), with the attachments of FSI 4.1 (the interest rate "
        + "shocks, the spread factors and LGD_adj, the concentration "
        + "adjustments) and FSI 4.3 (the sub-lines of business, their "
        + "standard deviations and correlations). A few rest on a reading "
        + "of a standard or a choice it leaves to the insurer (flagged "
        + "Model assumption under Factors used). Replace any factor on "
        + "the SAM tab (Factor Overrides) or on the Regulatory parameters "
        + "page.";

    // ==================== Published results ====================

    public SamSummary SamSummary
    {
        get => _samSummary;
        // Every property raised below is computed from _samSummary, so each must be refreshed
        // whenever the summary is replaced.
        private set
        {
            _samSummary = value;
            RaisePropertyChanged(nameof(SamSummary));
            RaisePropertyChanged(nameof(SamHasLifeBusiness));
            RaisePropertyChanged(nameof(SamHasNonLifeBusiness));
            RaisePropertyChanged(nameof(SamEntityText));
        }
    }

    /// <summary>
    /// Life tables show only after a calculation, and then if any one of three things holds: the
    /// insurer type is one of the three life-bearing kinds, LifeRisk is positive, or life rows
    /// exist. A "Composite reinsurer" passes this check and the non-life one below. A "Non-life"
    /// insurer with LifeRisk 0 and no life rows fails it.
    /// </summary>
    public bool SamHasLifeBusiness => _samSummary.Calculated
        && (_samSummary.InsurerType == "Life"
            || _samSummary.InsurerType == "Life reinsurer"
            || _samSummary.InsurerType == "Composite reinsurer"
            || _samSummary.LifeRisk > 0
            || SamLifeRisks.Count > 0);

    /// <summary>
    /// This mirrors SamHasLifeBusiness for non-life. It also checks the published SamNonLifeLines,
    /// which PublishSam fills before it sets the summary.
    /// </summary>
    public bool SamHasNonLifeBusiness => _samSummary.Calculated
        && (_samSummary.InsurerType == "Non-life"
            || _samSummary.InsurerType == "Non-life reinsurer"
            || _samSummary.InsurerType == "Composite reinsurer"
            || _samSummary.NonLifeRisk > 0
            || SamNonLifeLines.Count > 0);

    /// <summary>
    /// Each blank part falls back or drops out. A summary with every text field blank gives
    /// "Insurer; home currency ZAR". With type "Life", source S, currency ZAR and basis B it gives
    /// "Life (S); home currency ZAR — best estimate: B".
    /// </summary>
    public string SamEntityText => _samSummary.Calculated
        ? (string.IsNullOrWhiteSpace(_samSummary.InsurerType) ? "Insurer" : _samSummary.InsurerType)
            + (string.IsNullOrWhiteSpace(_samSummary.InsurerTypeSource) ? string.Empty : $" ({_samSummary.InsurerTypeSource})")
            + $"; home currency {(string.IsNullOrWhiteSpace(_samSummary.HomeCurrency) ? "ZAR" : _samSummary.HomeCurrency)}"
            + (string.IsNullOrWhiteSpace(_samSummary.ValuationBasis) ? string.Empty : $" — best estimate: {_samSummary.ValuationBasis}")
        : string.Empty;

    public string SamFactorFlagSummary
    {
        get
        {
            if (SamFactors.Count == 0)
                return "The factors used appear after a South Africa SAM calculation.";
            // Only factors that still carry their built-in value are counted as model assumptions.
            // An overridden factor no longer rests on the reading of the standard. Example: 40
            // factors, 3 flagged, 1 of those overridden, 5 overridden in all gives "40 factors
            // used; 2 built-in value(s) … ; 5 replaced by a factor override."
            int modelAssumptions = SamFactors.Count(x => !x.Overridden
                && SamFactorTable.FlagKind(x.Citation) == "model assumption");
            int overridden = SamFactors.Count(x => x.Overridden);
            // The invariant culture keeps the N0 grouping fixed (1,234) whatever the user's
            // culture is.
            return string.Create(CultureInfo.InvariantCulture, $"{SamFactors.Count:N0} factors used; {modelAssumptions:N0} built-in value(s) rest on a reading of a standard (model assumption)")
                + (overridden > 0 ? string.Create(CultureInfo.InvariantCulture, $"; {overridden:N0} replaced by a factor override.") : ".");
        }
    }

    /// <summary>
    /// These flags read the result collections that PublishSam refills, so PublishSam raises them
    /// by hand once the collections are updated.
    /// </summary>
    public bool SamHasLifeRisks => SamLifeRisks.Count > 0;
    public bool SamHasNonLifeLines => SamNonLifeLines.Count > 0;
    public bool SamHasCatastropheEvents => SamCatastropheEvents.Count > 0;
    /// <summary>
    /// A concentration row counts only when its requirement is positive, so rows with a zero
    /// requirement alone keep the section hidden.
    /// </summary>
    public bool SamHasConcentrationRequirement => SamConcentrations.Any(x => x.Requirement > 0);

    public IReadOnlyList<RegimeParameterSection> SamParameterSections
    {
        get => _samParameterSections;
        // The old sections are not detached here; RefreshSamParameters detaches them before it
        // assigns the new list.
        private set { _samParameterSections = value; RaisePropertyChanged(nameof(SamParameterSections)); }
    }

    private void PublishSam(SamCalculationPackage sam)
    {
        // Each list the package lacks is replaced by an empty list, so every SAM collection is
        // refilled, or emptied, on each publish and no rows from an earlier run survive.
        ReplaceCollection(SamFactors, sam.Factors ?? new List<CanadaFactorUsed>());
        ReplaceCollection(SamAssets, sam.Assets ?? new List<SamAssetChargeResult>());
        ReplaceCollection(SamLiabilities, sam.Liabilities ?? new List<SamLiabilityChargeResult>());
        ReplaceCollection(SamDerivatives, sam.Derivatives ?? new List<SamDerivativeChargeResult>());
        ReplaceCollection(SamSfts, sam.SecuritiesFinancingTransactions ?? new List<SamSftChargeResult>());
        ReplaceCollection(SamMarketRisks, sam.MarketRisks ?? new List<SamMarketRiskResult>());
        ReplaceCollection(SamLifeRisks, sam.LifeRisks ?? new List<SamLifeRiskResult>());
        ReplaceCollection(SamNonLifeLines, sam.NonLifeLines ?? new List<SamNonLifeLineResult>());
        ReplaceCollection(SamCatastropheEvents, sam.CatastropheEvents ?? new List<SamCatastropheEventResult>());
        ReplaceCollection(SamCurrencyPositions, sam.CurrencyPositions ?? new List<SamCurrencyPositionResult>());
        ReplaceCollection(SamConcentrations, sam.Concentrations ?? new List<SamConcentrationResult>());
        ReplaceCollection(SamComponents, sam.Components ?? new List<CanadaComponentResult>());
        ReplaceCollection(SamCapitalLines, sam.CapitalLines ?? new List<CanadaCapitalLineResult>());
        ReplaceCollection(SamCoverageIssues, sam.CoverageIssues ?? new List<CanadaCoverageIssue>());
        // The summary is set after the collections because its setter raises SamHasLifeBusiness
        // and SamHasNonLifeBusiness. Those read SamLifeRisks and SamNonLifeLines, which must
        // already hold the new rows.
        SamSummary = sam.Summary ?? new SamSummary();
        // The SamSummary setter does not raise these properties, and they depend on the
        // collections just replaced.
        RaisePropertyChanged(nameof(SamHasLifeRisks));
        RaisePropertyChanged(nameof(SamHasNonLifeLines));
        RaisePropertyChanged(nameof(SamHasCatastropheEvents));
        RaisePropertyChanged(nameof(SamHasConcentrationRequirement));
        RaisePropertyChanged(nameof(SamFactorFlagSummary));
    }

    /// <summary>
    /// This is used after a full run. A package without a SAM part publishes empty results instead
    /// of leaving old ones on screen.
    /// </summary>
    private void ApplySamResults(CalculationPackage package)
        => PublishSam(package.Sam ?? new SamCalculationPackage());

    /// <summary>
    /// This only empties the display. Unlike ClearSamResults, it neither touches
    /// _lastCalculationPackage nor changes the status.
    /// </summary>
    private void ClearSamOutputs() => PublishSam(new SamCalculationPackage());

    /// <summary>
    /// The SAM part is stored into the last full package so that package matches what is displayed.
    /// Without a package there is no shared balance sheet to attach it to, so this throws.
    /// RecalculateSamOnly catches that and shows it as a status error.
    /// </summary>
    private void ApplySamPackage(SamCalculationPackage sam)
    {
        if (_lastCalculationPackage is null)
            throw new InvalidOperationException("No shared balance sheet is available.");
        _lastCalculationPackage.Sam = sam;
        // Explanations built from the previous SAM results are invalidated before the new ones are
        // published.
        InvalidateExplanations();
        PublishSam(sam);
    }

    /// <summary>
    /// This works with or without a previous package. The empty SAM part is written into the
    /// package only when one exists, but the display is emptied either way.
    /// </summary>
    private void ClearSamResults()
    {
        InvalidateExplanations();
        var sam = new SamCalculationPackage();
        if (_lastCalculationPackage is not null)
            _lastCalculationPackage.Sam = sam;
        PublishSam(sam);
        Status = "South Africa SAM overlay disabled.";
    }

    private void RecalculateSamOnly()
    {
        // In a scenario the balance sheet changes too — do a full run
        // instead, so the SAM matches the scenario.
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            // A missing package also leads here, because the SAM-only calculation needs the shared
            // balance sheet from a previous full run.
            Recalculate();
            return;
        }
        try
        {
            // The engine receives a snapshot of the current inputs together with the last full
            // package. If it throws, nothing is stored or published, and the previous SAM results
            // stay as they were.
            ApplySamPackage(_engine.CalculateSam(Snapshot(), _lastCalculationPackage));
            Status = WithProjectionNotice($"South Africa SAM calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            // Failures are reported only through Status; no exception leaves the setter that
            // triggered the calculation.
            Status = $"South Africa SAM calculation error: {ex.Message}";
        }
    }

    // ==================== Parameter lists ====================

    private void LoadSamParameterLists()
    {
        // Each stored input list is copied into a new observable collection, and missing lists
        // become empty ones. From here on the editors work on these collections, and _run.Sam
        // changes only when WriteSamParameterLists copies them back.
        var inputs = _run.Sam ??= new SamInputs();
        _samFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(inputs.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
        _samAssetLines = new ObservableCollection<SamAssetLineInput>(inputs.Assets ?? new List<SamAssetLineInput>());
        _samLiabilityLines = new ObservableCollection<SamLiabilityLineInput>(inputs.Liabilities ?? new List<SamLiabilityLineInput>());
        _samOtherLiabilityLines = new ObservableCollection<SamOtherLiabilityLineInput>(inputs.OtherLiabilities ?? new List<SamOtherLiabilityLineInput>());
        _samTradeLines = new ObservableCollection<SamTradeLineInput>(inputs.Trades ?? new List<SamTradeLineInput>());
        // Factors from an earlier calculation are cleared so they are not shown against newly
        // loaded inputs. The flag summary then falls back to its placeholder text.
        SamFactors.Clear();
        RaisePropertyChanged(nameof(SamFactorFlagSummary));
    }

    private void WriteSamParameterLists()
    {
        var inputs = _run.Sam ??= new SamInputs();
        // Each list is written back as a fresh copy, so later edits to the observable collections
        // do not reach _run.Sam until the next write.
        inputs.FactorOverrides = _samFactorOverrides.ToList();
        inputs.Assets = _samAssetLines.ToList();
        inputs.Liabilities = _samLiabilityLines.ToList();
        // Other-liability rows with both LiabilityId and OwnFundsTier blank are dropped. A row
        // with only a tier filled in is kept.
        inputs.OtherLiabilities = _samOtherLiabilityLines.Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId) || !string.IsNullOrWhiteSpace(x.OwnFundsTier)).ToList();
        inputs.Trades = _samTradeLines.ToList();
    }

    private void RefreshSamParameters(RunModel run)
    {
        // Each old section is detached before the list is replaced.
        foreach (var stale in _samParameterSections)
            stale.Detach();
        // The sections are handed the current collection instances. If LoadSamParameterLists later
        // swaps those instances, a fresh refresh is needed for the sections to see them.
        SamParameterSections = RegimeParameterCatalog.Sam(
            run,
            new CanadaParameterLists(_samOtherLiabilityLines, _samFactorOverrides, _samAssetLines, _samLiabilityLines, _samTradeLines),
            SamFactors);
    }

    // ==================================================================
    // Swiss SST — the FINMA Swiss Solvency Test.
    // ==================================================================

    public bool SstEnabled
    {
        // The Swiss flag follows the same rules as SamEnabled: missing settings read as off.
        get => _run.RegulatoryCalculations?.SwissSst == true;
        set
        {
            // The steps from here on, and their order, match the SAM setter: lazy settings, early
            // return on no change, invalidation, clearing sensitivity and projection results, then
            // notifications.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.SwissSst == value)
                return;
            if (!_deferRegimeRecalculation)
                InvalidateRegimeActivation();
            _run.RegulatoryCalculations.SwissSst = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged(nameof(SstEnabled));
            RaisePropertyChanged(nameof(SstSectionStatus));
            // With deferral on, the SST simulation is neither run nor cleared here.
            if (_deferRegimeRecalculation)
                return;
            // Switching on simulates the SST alone, or does a full run when there is no package or
            // a scenario is shown. Switching off publishes an empty SST package.
            if (value)
                RecalculateSstOnly();
            else
                ClearSstResults();
        }
    }

    public string SstSectionStatus => SstEnabled
        ? "Swiss SST enabled — simulated from the shared valuation, the "
          + "SST_ columns on the Assets, Liabilities, Other Liabilities, "
          + "Derivatives and Securities Financing tables, the SST tab "
          + "(settings, items, factor overrides, non-life lines, "
          + "scenarios, Basel exposures) and the FINMA SST 2026 standard "
          + "model calibration. Blank values use documented defaults, each "
          + "listed under SST checks."
        : "The Swiss SST is switched off on the Overview page — shared "
          + "valuation remains active and the SST simulation is skipped.";

    public string SstScenarioNote => ResultsScenarioNote(
        IsScenarioResult
            ? "The SST is simulated again on the scenario balance sheet "
              + "with the SST tab's Simulations and seed. Amounts entered "
              + "on the SST tab (items, scenarios, non-life volumes and "
              + "Basel exposures) stay as entered."
            : string.Empty);

    public string SstFactorNote =>
        "The built-in parameters are FINMA's SST 2026 standard model "
        + "(calibration at 31 December 2025: risk-free curves, "
        + "volatilities, correlations, the life, health and non-life "
        + "parameters and the FINMA scenarios). A few rest on a reading "
        + "of the standard model or a choice it leaves to the insurer "
        + "(flagged Model assumption in their citation under Factors "
        + "used); replace any parameter on the SST tab (Factor "
        + "Overrides) or on the Regulatory parameters page.";

    // ==================== Published results ====================

    public SstSummary SstSummary
    {
        get => _sstSummary;
        // Every property raised here reads _sstSummary, so each must be refreshed with it.
        private set
        {
            _sstSummary = value;
            RaisePropertyChanged(nameof(SstSummary));
            RaisePropertyChanged(nameof(SstBranchText));
            RaisePropertyChanged(nameof(SstSimulationText));
            RaisePropertyChanged(nameof(SstCurrencyText));
            RaisePropertyChanged(nameof(SstHasLifeBusiness));
            RaisePropertyChanged(nameof(SstHasNonLifeBusiness));
            RaisePropertyChanged(nameof(SstHasHealthBusiness));
        }
    }

    /// <summary>
    /// The branch line stays empty until a calculation has produced a non-blank branch. The source
    /// is appended only when present.
    /// </summary>
    public string SstBranchText => _sstSummary.Calculated && !string.IsNullOrWhiteSpace(_sstSummary.Branch)
        ? $"Branch: {_sstSummary.Branch}"
            + (string.IsNullOrWhiteSpace(_sstSummary.BranchSource) ? string.Empty : $" — {_sstSummary.BranchSource}")
        : string.Empty;

    /// <summary>
    /// The invariant culture keeps the number formats fixed. For example, 50000 simulations display
    /// as "50,000", and RunSeconds 12.345 displays as "12.3".
    /// </summary>
    public string SstSimulationText => _sstSummary.Calculated
        ? string.Create(CultureInfo.InvariantCulture, $"{_sstSummary.Simulations:N0} simulations, seed {_sstSummary.Seed}; the 1% tail is the {_sstSummary.TailCount:N0} worst outcomes of the change in the risk-bearing capital; calculated in {_sstSummary.RunSeconds:N1} s. The same inputs, simulations and seed give the same result.")
        : string.Empty;

    /// <summary>
    /// A single-currency sentence is used when the two currencies match ignoring case, or when no
    /// reporting currency is given. Otherwise the rate is shown with up to six decimals and
    /// trailing zeros dropped, so 0.0512300 reads "0.05123".
    /// </summary>
    public string SstCurrencyText => _sstSummary.Calculated
        ? (string.Equals(_sstSummary.SstCurrency, _sstSummary.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_sstSummary.ReportingCurrency)
                ? $"Calculated in {_sstSummary.SstCurrency}, the reporting currency."
                : $"Calculated in {_sstSummary.SstCurrency}; amounts shown in {_sstSummary.ReportingCurrency} at {_sstSummary.FxSstToReporting.ToString("0.######", CultureInfo.InvariantCulture)} {_sstSummary.ReportingCurrency} per {_sstSummary.SstCurrency} ({_sstSummary.FxSource}).")
        : string.Empty;

    /// <summary>
    /// Branch names are compared ignoring case, so "life" also enables the life tables.
    /// </summary>
    public bool SstHasLifeBusiness => _sstSummary.Calculated
        && (string.Equals(_sstSummary.Branch, "Life", StringComparison.OrdinalIgnoreCase)
            || _sstSummary.LifeRisk > 0
            || SstLifeFactors.Count > 0);

    public bool SstHasNonLifeBusiness => _sstSummary.Calculated
        && (string.Equals(_sstSummary.Branch, "Non-life", StringComparison.OrdinalIgnoreCase)
            || _sstSummary.NonLifeRisk > 0
            || SstNonLifeLines.Count > 0);

    /// <summary>
    /// Health has no row collection to check, so only the branch or a positive HealthRisk turns it
    /// on.
    /// </summary>
    public bool SstHasHealthBusiness => _sstSummary.Calculated
        && (string.Equals(_sstSummary.Branch, "Health", StringComparison.OrdinalIgnoreCase)
            || _sstSummary.HealthRisk > 0);

    public string SstFactorFlagSummary
    {
        get
        {
            if (SstFactors.Count == 0)
                return "The parameters used appear after a Swiss SST calculation.";
            // Any non-empty flag kind counts as a model assumption here, whereas the SAM summary
            // requires the exact kind "model assumption". Overridden parameters are again left
            // out.
            int modelAssumptions = SstFactors.Count(x => !x.Overridden && SstFactorTable.FlagKind(x.Citation).Length > 0);
            int overridden = SstFactors.Count(x => x.Overridden);
            // This interpolated string is formatted with the current culture, so the N0 group
            // separator follows the user's settings.
            return $"{SstFactors.Count:N0} parameters used; {modelAssumptions:N0} built-in value(s) rest on a reading of the standard model (model assumption)"
                + (overridden > 0 ? $"; {overridden:N0} replaced by a factor override." : ".");
        }
    }

    public bool SstHasLifeFactors => SstLifeFactors.Count > 0;
    public bool SstHasNonLifeLines => SstNonLifeLines.Count > 0;
    public bool SstHasCounterparties => SstCounterparties.Count > 0;

    public IReadOnlyList<RegimeParameterSection> SstParameterSections
    {
        get => _sstParameterSections;
        private set { _sstParameterSections = value; RaisePropertyChanged(nameof(SstParameterSections)); }
    }

    private void PublishSst(SstCalculationPackage sst)
    {
        ReplaceCollection(SstFactors, sst.Factors ?? new List<CanadaFactorUsed>());
        ReplaceCollection(SstAssets, sst.Assets ?? new List<SstAssetResult>());
        ReplaceCollection(SstLiabilities, sst.Liabilities ?? new List<SstLiabilityResult>());
        // Derivatives and SFTs come off the Trades table.
        var trades = sst.Trades ?? new List<SstTradeResult>();
        // Trades are split on TradeKind, ignoring case. "Derivative" goes to the derivatives
        // table, and every other kind goes to SFTs, including a blank or null kind.
        ReplaceCollection(SstDerivatives, trades.Where(x => string.Equals(x.TradeKind, "Derivative", StringComparison.OrdinalIgnoreCase)));
        ReplaceCollection(SstSfts, trades.Where(x => !string.Equals(x.TradeKind, "Derivative", StringComparison.OrdinalIgnoreCase)));
        ReplaceCollection(SstModules, sst.Modules ?? new List<SstModuleResult>());
        ReplaceCollection(SstAttribution, sst.Attribution ?? new List<SstAttributionResult>());
        ReplaceCollection(SstMarketRows, sst.MarketRows ?? new List<SstMarketRowResult>());
        ReplaceCollection(SstDeltaTerms, sst.DeltaTerms ?? new List<SstDeltaTermResult>());
        ReplaceCollection(SstLifeFactors, sst.LifeFactors ?? new List<SstLifeFactorResult>());
        ReplaceCollection(SstLifeBlocks, sst.LifeBlocks ?? new List<SstLifeBlockResult>());
        ReplaceCollection(SstNonLifeLines, sst.NonLifeLines ?? new List<SstNonLifeLineResult>());
        ReplaceCollection(SstCounterparties, sst.Counterparties ?? new List<SstCounterpartyResult>());
        ReplaceCollection(SstScenarios, sst.Scenarios ?? new List<SstScenarioResult>());
        ReplaceCollection(SstMvmProfile, sst.MvmProfile ?? new List<SstMvmYearResult>());
        ReplaceCollection(SstComponents, sst.Components ?? new List<CanadaComponentResult>());
        ReplaceCollection(SstCoverageIssues, sst.CoverageIssues ?? new List<CanadaCoverageIssue>());
        // The summary is set last so SstHasLifeBusiness and SstHasNonLifeBusiness, which it
        // raises, read the refilled SstLifeFactors and SstNonLifeLines.
        SstSummary = sst.Summary ?? new SstSummary();
        // The SstSummary setter does not raise these properties, and they depend on the
        // collections replaced above.
        RaisePropertyChanged(nameof(SstHasLifeFactors));
        RaisePropertyChanged(nameof(SstHasNonLifeLines));
        RaisePropertyChanged(nameof(SstHasCounterparties));
        RaisePropertyChanged(nameof(SstFactorFlagSummary));
    }

    /// <summary>
    /// This is used after a full run. A package without an SST part empties the SST display.
    /// </summary>
    private void ApplySstResults(CalculationPackage package)
        => PublishSst(package.Sst ?? new SstCalculationPackage());

    /// <summary>
    /// This only empties the display; _lastCalculationPackage and Status are left alone.
    /// </summary>
    private void ClearSstOutputs() => PublishSst(new SstCalculationPackage());

    /// <summary>
    /// The SST part is stored into the last full package so the package matches the display. The
    /// throw is caught by RecalculateSstOnly.
    /// </summary>
    private void ApplySstPackage(SstCalculationPackage sst)
    {
        if (_lastCalculationPackage is null)
            throw new InvalidOperationException("No shared balance sheet is available.");
        _lastCalculationPackage.Sst = sst;
        InvalidateExplanations();
        PublishSst(sst);
    }

    /// <summary>
    /// The empty SST part is written into the package only when one exists, but the display is
    /// always emptied.
    /// </summary>
    private void ClearSstResults()
    {
        InvalidateExplanations();
        var sst = new SstCalculationPackage();
        if (_lastCalculationPackage is not null)
            _lastCalculationPackage.Sst = sst;
        PublishSst(sst);
        Status = "Swiss SST overlay disabled.";
    }

    private void RecalculateSstOnly()
    {
        // In a scenario the balance sheet changes too — do a full run
        // instead, so the SST matches the scenario.
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            // A missing package also falls back to the full run, since the SST-only simulation
            // needs the shared balance sheet.
            Recalculate();
            return;
        }
        try
        {
            // If the engine throws, nothing is stored or published and the previous SST results
            // remain.
            ApplySstPackage(_engine.CalculateSst(Snapshot(), _lastCalculationPackage));
            Status = WithProjectionNotice($"Swiss SST calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            // Errors surface only in Status, as with the SAM calculation.
            Status = $"Swiss SST calculation error: {ex.Message}";
        }
    }

}
