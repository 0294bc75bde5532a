/*
 * Handles the regulatory-regime state of the main view model: it saves the on-screen regime
 * switches as defaults, tracks default regimes a large book left uncalculated, mirrors the Canada
 * and SandP input lists into collections the grids bind to, and publishes SandP results into bound
 * collections. The Load methods copy lists from `_run` into fresh observable collections.
 * `RefreshRegimeParameters` then builds the tab sections from one snapshot plus those collections,
 * and `WriteCanadaParameterLists` copies the edits back onto `_run`. Calculation output comes in
 * through `PublishCanadaFactors` and `PublishSandP`. `_run`, `_lastCalculationPackage`,
 * `_waitingRegimes` and `_regimeDefaults` are shared by all of these paths.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using MimeNo.Automation;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Persists the regime switches on screen as the new default for this Windows account, so the
    /// next workbook that does not switch a regime on or off itself is calculated with them.
    /// </summary>
    public void SaveCurrentRegimesAsDefaults()
    {
        // A new defaults object replaces the old one, and `LargeBookPositions` is carried over
        // unchanged, so saving alters only the regime selection.
        _regimeDefaults = new RegimeDefaults
        {
            Regimes = SelectionWithWaitingRegimes(),
            LargeBookPositions = _regimeDefaults.LargeBookPositions
        };

        // Collects the overlays that are on in the new defaults, in the order of
        // `RegimeDefaultPolicy.Switches`; the list only feeds the status label.
        var active = RegimeDefaultPolicy.Switches
            .Where(x => RegimeDefaultPolicy.Get(_regimeDefaults.Regimes, x.Overlay))
            .Select(x => x.Overlay)
            .ToList();

        // `saved` stays empty when persistence is off, so the status ends after the general
        // sentence; `_regimeDefaults` was already assigned above and applies in either case.
        string saved = string.Empty;
        if (_persistRegimeDefaults)
        {
            // `Save` reports failure through its return value and the `error` text, which goes
            // into the message; the in-memory defaults stay in force whether or not the file was
            // written.
            saved = RegimeDefaultsStore.Save(_regimeDefaults, out string? error)
                ? " Saved for your Windows account on this PC."
                : " They apply until the application closes: the settings file could not be written (" + error + ").";
        }

        Status = "Default regimes: " + RegimeDefaultPolicy.Labels(active)
            + ". A workbook that does not switch a regime on or off itself calculates these from now on." + saved;
        // The default-related texts and flags read `_regimeDefaults`, so they must be re-raised
        // after it changes.
        RaiseRegimeDefaultProperties();
    }

    /// <summary>
    /// Regimes in the defaults that a large book did not calculate this time. A regime drops out
    /// of this list once it is switched on for the current workbook.
    /// </summary>
    public IReadOnlyList<RegimeOverlay> WaitingRegimes
    {
        get
        {
            // A run with no `RegulatoryCalculations` is checked against a freshly constructed
            // settings object.
            var current = _run.RegulatoryCalculations ?? new RegulatoryCalculationSettings();
            // The getter prunes the stored list for good: a waiting regime that is on in the
            // current run is removed, and it does not come back if it is switched off again.
            _waitingRegimes.RemoveAll(overlay => RegimeDefaultPolicy.Get(current, overlay));
            // Returns a copy, so a caller can iterate the result while later reads of this
            // property prune `_waitingRegimes`.
            return _waitingRegimes.ToList();
        }
    }

    /// <summary>
    /// Each read runs the pruning getter above.
    /// </summary>
    public bool HasWaitingRegimes => WaitingRegimes.Count > 0;

    public string WaitingRegimesText
    {
        get
        {
            // Read once, so the count and the labels in the sentence come from the same list.
            var waiting = WaitingRegimes;
            if (waiting.Count == 0)
            {
                return string.Empty;
            }

            // Prefers the position count recorded by the last default outcome and otherwise
            // computes it from the current run; N0 formats 125000 as "125,000" with the current
            // culture's separators.
            int positions = _lastRegimeDefaultOutcome?.Positions
                ?? RegimeDefaultPolicy.Positions(_run);

            // Each verb and pronoun is chosen by count; with one waiting regime the text reads "…
            // is in your default regimes but was not calculated … Calculate it now".
            return $"{RegimeDefaultPolicy.Labels(waiting)} {(waiting.Count == 1 ? "is" : "are")} in your default regimes but "
                + $"{(waiting.Count == 1 ? "was" : "were")} not calculated when this workbook opened, because it is large "
                + $"({positions:N0} positions). Calculate {(waiting.Count == 1 ? "it" : "them")} now, or tick the boxes above.";
        }
    }

    public async Task CalculateWaitingRegimesAsync()
    {
        // Switches the waiting regimes on one at a time, in order; each one that is switched on
        // drops out of the list on its next read.
        foreach (RegimeOverlay overlay in WaitingRegimes)
        {
            // When `SetRegimeEnabledAsync` reports false, the loop stops, so the remaining regimes
            // stay waiting.
            if (!await SetRegimeEnabledAsync(overlay, true))
            {
                break;
            }
        }

        // Raised even after a break, so the banner shows whatever is still waiting.
        RaiseRegimeDefaultProperties();
    }

    /// <summary>
    /// Replaces the list instead of merging into it; a null outcome leaves nothing waiting.
    /// </summary>
    private void RememberWaitingRegimes(RegimeDefaultOutcome? outcome)
    {
        _waitingRegimes.Clear();
        if (outcome is not null)
        {
            _waitingRegimes.AddRange(outcome.Waiting);
        }

        RaiseRegimeDefaultProperties();
    }

    /// <summary>
    /// `HasWaitingRegimes` and `WaitingRegimesText` both re-run the pruning getter when a binding
    /// reads them.
    /// </summary>
    private void RaiseRegimeDefaultProperties()
    {
        RaisePropertyChanged(nameof(RegimeDefaultsText));
        RaisePropertyChanged(nameof(RegimeSelectionDiffersFromDefaults));
        RaisePropertyChanged(nameof(WaitingRegimes));
        RaisePropertyChanged(nameof(HasWaitingRegimes));
        RaisePropertyChanged(nameof(WaitingRegimesText));
    }

    /// <summary>
    /// Regulatory parameters that apply to a whole regime rather than to one workbook's figures.
    /// </summary>
    public IReadOnlyList<RegimeParameterSection> BermudaParameterSections
    {
        get => _bermudaParameterSections;
        // The setter is private and raises the change, so a bound tab swaps to the new section
        // list as a whole; the three section properties below work the same way.
        private set { _bermudaParameterSections = value; RaisePropertyChanged(nameof(BermudaParameterSections)); }
    }

    public IReadOnlyList<RegimeParameterSection> NaicParameterSections
    {
        get => _naicParameterSections;
        private set { _naicParameterSections = value; RaisePropertyChanged(nameof(NaicParameterSections)); }
    }

    public IReadOnlyList<RegimeParameterSection> LicatParameterSections
    {
        get => _licatParameterSections;
        private set { _licatParameterSections = value; RaisePropertyChanged(nameof(LicatParameterSections)); }
    }

    public IReadOnlyList<RegimeParameterSection> MctParameterSections
    {
        get => _mctParameterSections;
        private set { _mctParameterSections = value; RaisePropertyChanged(nameof(MctParameterSections)); }
    }

    /// <summary>
    /// The Canada parameter lists live on the regime input objects, which the workbook replaces
    /// between runs. The grids bind to these collections instead: fed from the workbook when it
    /// loads and written back before a calculation.
    /// </summary>
    private void LoadCanadaParameterLists()
    {
        // `??=` creates empty inputs when the workbook has none, so the copy below and later
        // write-backs always have a target.
        RunModel run = _run;
        LicatInputs licat = run.Licat ??= new LicatInputs();
        MctInputs mct = run.Mct ??= new MctInputs();
        // Each load creates new collections and turns null lists into empty ones; sections built
        // from the old collections no longer see edits, so `RefreshRegimeParameters` has to run
        // after a load.
        _licatRegions = new ObservableCollection<LicatRegionInput>(licat.Regions ?? new List<LicatRegionInput>());
        _licatFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(licat.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
        _licatAssetLines = new ObservableCollection<CanadaAssetLineInput>(licat.Assets ?? new List<CanadaAssetLineInput>());
        _licatLiabilityLines = new ObservableCollection<LicatLiabilityLineInput>(licat.Liabilities ?? new List<LicatLiabilityLineInput>());
        _licatTradeLines = new ObservableCollection<CanadaTradeLineInput>(licat.Trades ?? new List<CanadaTradeLineInput>());
        _mctFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(mct.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
        _mctAssetLines = new ObservableCollection<CanadaAssetLineInput>(mct.Assets ?? new List<CanadaAssetLineInput>());
        _mctLiabilityLines = new ObservableCollection<MctLiabilityLineInput>(mct.Liabilities ?? new List<MctLiabilityLineInput>());
        _mctTradeLines = new ObservableCollection<CanadaTradeLineInput>(mct.Trades ?? new List<CanadaTradeLineInput>());
        // The factors-used lists belong to the previous calculation; `PublishCanadaFactors` fills
        // them again after the next one.
        _licatFactorsUsed.Clear();
        _mctFactorsUsed.Clear();
    }

    /// <summary>
    /// Copies the bound collections back onto the inputs, so a line added, removed or edited after
    /// the last load is what the calculation reads. Regions without a name are dropped.
    /// </summary>
    private void WriteCanadaParameterLists()
    {
        RunModel run = _run;
        LicatInputs licat = run.Licat ??= new LicatInputs();
        MctInputs mct = run.Mct ??= new MctInputs();
        // Drops regions whose name is null, empty or whitespace, so a blank grid row never reaches
        // the calculation; the bound collection still keeps that row.
        licat.Regions = _licatRegions.Where(x => !string.IsNullOrWhiteSpace(x.Region)).ToList();
        // `ToList` gives the inputs their own lists, so grid edits made after this point reach the
        // run only on the next write-back.
        licat.FactorOverrides = _licatFactorOverrides.ToList();
        licat.Assets = _licatAssetLines.ToList();
        licat.Liabilities = _licatLiabilityLines.ToList();
        licat.Trades = _licatTradeLines.ToList();
        mct.FactorOverrides = _mctFactorOverrides.ToList();
        mct.Assets = _mctAssetLines.ToList();
        mct.Liabilities = _mctLiabilityLines.ToList();
        mct.Trades = _mctTradeLines.ToList();
    }

    /// <summary>
    /// Builds the regime tabs from the currently loaded run, so the grids show the numbers the run
    /// is using.
    /// </summary>
    public void RefreshRegimeParameters()
    {
        // Every section on the four Bermuda, NAIC, LICAT and MCT tabs is detached before its list
        // is replaced.
        foreach (RegimeParameterSection old in BermudaParameterSections.Concat(NaicParameterSections)
                     .Concat(LicatParameterSections).Concat(MctParameterSections))
        {
            old.Detach();
        }

        // One snapshot is taken and passed to every builder below, so all tabs read the same run
        // state.
        RunModel snapshot = Snapshot();
        BermudaParameterSections = RegimeParameterCatalog.Bermuda(snapshot);
        NaicParameterSections = RegimeParameterCatalog.Naic(snapshot);

        // LICAT sections get the live bound collections, so grid edits land where
        // `WriteCanadaParameterLists` later copies them back.
        LicatParameterSections = RegimeParameterCatalog.Licat(
            snapshot,
            new CanadaParameterLists(_licatRegions, _licatFactorOverrides, _licatAssetLines,
                _licatLiabilityLines, _licatTradeLines),
            _licatFactorsUsed);

        // MCT has no region list; a fresh empty list is passed, and nothing keeps edits made to
        // it.
        MctParameterSections = RegimeParameterCatalog.Mct(
            snapshot,
            new CanadaParameterLists(new List<LicatRegionInput>(), _mctFactorOverrides, _mctAssetLines,
                _mctLiabilityLines, _mctTradeLines),
            _mctFactorsUsed);

        // The remaining regime tabs are refreshed from the same snapshot.
        RefreshCrossParameters(snapshot);
        RefreshLagicParameters(snapshot);
        RefreshHkRbcParameters(snapshot);
        RefreshSgRbcParameters(snapshot);
        RefreshSstParameters(snapshot);
        RefreshSamParameters(snapshot);
        RefreshSandPParameters(snapshot);
    }

    /// <summary>
    /// A null package leaves its factor list unchanged; a present package with null `Factors`
    /// empties it.
    /// </summary>
    private void PublishCanadaFactors(LicatCalculationPackage? licat, MctCalculationPackage? mct)
    {
        if (licat is not null)
        {
            ReplaceCollection(_licatFactorsUsed, licat.Factors ?? new List<CanadaFactorUsed>());
        }

        if (mct is not null)
        {
            ReplaceCollection(_mctFactorsUsed, mct.Factors ?? new List<CanadaFactorUsed>());
        }
    }

    /// <summary>
    /// A regime-parameter row was typed. Changing a regime's proxy method or proxy factor must
    /// show its effect straight away, so the calculation runs on the edit rather than waiting for
    /// the input tab to be left.
    /// </summary>
    public void RegimeParametersEdited()
    {
        // The proxy and status properties below are recomputed from the edited rows, so bindings
        // are told to re-read them before the recalculation.
        RaisePropertyChanged(nameof(BermudaBscrProxyFactor));
        RaisePropertyChanged(nameof(BermudaProxyMethod));
        RaisePropertyChanged(nameof(BermudaProxyHistory));

        foreach (string viewName in new[] {
            nameof(BermudaProxyPreview), nameof(BermudaProxyOverrideSource),
            nameof(BermudaFirstSubmissionEcr), nameof(BermudaFirstSubmissionLiabilities),
            nameof(BermudaFirstSubmissionSource), nameof(BermudaEligibleCapital),
            nameof(BermudaFullEcr), nameof(BermudaCapitalRatioSource),
            nameof(NaicRbcSectionStatus), nameof(NaicLineItemMode), nameof(NaicWorkpaperProjectionInputsVisible),
            nameof(NaicLifeFraternalSelected), nameof(NaicPropertyCasualtySelected), nameof(NaicHealthSelected),
            nameof(NaicAdditionalFormulaSelected), nameof(NaicDashboardIntroText),
            nameof(LicatSectionStatus), nameof(MctSectionStatus), nameof(CrossSectionStatus), nameof(LagicSectionStatus),
            nameof(HkRbcSectionStatus), nameof(SgRbcSectionStatus), nameof(SstSectionStatus), nameof(SamSectionStatus),
            nameof(SandPSectionStatus)})
        {
            RaisePropertyChanged(viewName);
        }

        // Runs on every edit, after the notifications.
        Recalculate();
    }

    public bool SandPEnabled
    {
        // Missing settings read as off.
        get => _run.RegulatoryCalculations?.SandPCapital ?? false;
        set
        {
            // The settings object is created before the comparison, so the code below never works
            // on null.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // Setting the current value does nothing: there is no invalidation, reset or
            // recalculation.
            if (_run.RegulatoryCalculations.SandPCapital == value)
            {
                return;
            }

            // `InvalidateRegimeActivation` runs before the flag changes below. While
            // `_deferRegimeRecalculation` is set, it is skipped, and so is the recalculation at
            // the end.
            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }

            _run.RegulatoryCalculations.SandPCapital = value;
            // The sensitivity and projection results were produced with the previous switch value
            // and are cleared whether or not recalculation is deferred.
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged(nameof(SandPEnabled));
            RaisePropertyChanged(nameof(SandPSectionStatus));

            if (!_deferRegimeRecalculation)
            {
                // Switching on recalculates only the SandP package on the existing balance sheet;
                // switching off empties the SandP results.
                if (value)
                {
                    RecalculateSandPOnly();
                }
                else
                {
                    ClearSandPResults();
                }
            }
        }
    }

    public string SandPSectionStatus
    {
        get
        {
            if (!SandPEnabled)
            {
                return "The S&P capital model is switched off on the Overview page — shared valuation remains active and S&P calculations are skipped.";
            }

            return "S&P capital model enabled — calculated from the shared valuation "
                + "(the best estimate on the risk-free curve), the SP_ columns on the Assets list and its "
                + "derivative and financing details and on the Liabilities table, the S&P tab "
                + "(settings, items, non-life lines, economic risk groups, factor overrides) and the "
                + "built-in tables of the criteria. Blank values use documented defaults, each listed "
                + "under S&P checks.";
        }
    }

    /// <summary>
    /// Outside scenario results, `ResultsScenarioNote` receives an empty string.
    /// </summary>
    public string SandPScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "Total adjusted capital and the requirement are recalculated on the scenario balance sheet. "
          + "Amounts entered on the S&P tab (items and factor overrides) stay as entered."
        : string.Empty);

    public string SandPFactorNote
        => "The built-in charges and correlations are the tables of S&P Global Ratings' criteria "
         + "\"Insurer Risk-Based Capital Adequacy—Methodology And Assumptions\" (15 November 2023, "
         + "Tables 1-42), and the capital and earnings category follows Table 8 of the Insurers "
         + "Rating Methodology on current figures. S&P's analysts assess prospective capital and "
         + "earnings and may adjust both, so the results are an indication, not S&P's assessment. "
         + "Replace any factor on the S&P tab (Factor Overrides) or on the Regulatory parameters page.";

    public SandPSummary SandPSummary
    {
        get => _sandPSummary;
        private set { _sandPSummary = value; RaisePropertyChanged(nameof(SandPSummary)); RaisePropertyChanged(nameof(SandPEntityText)); }
    }

    /// <summary>The resolved entity facts in one readable sentence.</summary>
    public string SandPEntityText
    {
        get
        {
            // Empty until a calculated summary is published, so the sentence stays hidden before
            // the first calculation.
            if (!_sandPSummary.Calculated)
            {
                return string.Empty;
            }

            // With a blank insurer type, domicile "BM" sourced from "workbook" and currency "USD",
            // this yields "Insurer; domicile BM (workbook); reporting currency USD".
            return (string.IsNullOrWhiteSpace(_sandPSummary.InsurerType) ? "Insurer" : _sandPSummary.InsurerType)
                + (string.IsNullOrWhiteSpace(_sandPSummary.InsurerTypeSource) ? string.Empty : " (" + _sandPSummary.InsurerTypeSource + ")")
                + "; domicile " + (string.IsNullOrWhiteSpace(_sandPSummary.Domicile) ? "not known" : _sandPSummary.Domicile)
                + (string.IsNullOrWhiteSpace(_sandPSummary.DomicileSource) ? string.Empty : " (" + _sandPSummary.DomicileSource + ")")
                + "; reporting currency " + _sandPSummary.ReportingCurrency;
        }
    }

    public string SandPFactorFlagSummary
    {
        get
        {
            // An empty list means no calculation has been published since the last load or clear.
            if (SandPFactors.Count == 0)
            {
                return "The factors used appear after an S&P calculation.";
            }

            // With 40 factors, 3 of them overridden: "40 factors used; 3 replaced by a factor
            // override." The invariant culture fixes the separators whatever the UI culture.
            int overrides = SandPFactors.Count(x => x.Overridden);
            return SandPFactors.Count.ToString("N0", CultureInfo.InvariantCulture) + " factors used" +
                (overrides > 0 ? "; " + overrides.ToString("N0", CultureInfo.InvariantCulture) + " replaced by a factor override." : ".");
        }
    }

    public bool SandPHasInsuranceRisks => SandPInsuranceRisks.Count > 0;

    public IReadOnlyList<RegimeParameterSection> SandPParameterSections
    {
        get => _sandPParameterSections;
        private set { _sandPParameterSections = value; RaisePropertyChanged(nameof(SandPParameterSections)); }
    }

    private void PublishSandP(SandPCalculationPackage sandP)
    {
        // A null list in the package becomes empty, so publishing an empty package clears every
        // bound SandP collection.
        ReplaceCollection(SandPFactors, sandP.Factors ?? new List<CanadaFactorUsed>());
        ReplaceCollection(SandPRisks, sandP.Risks ?? new List<SandPRiskResult>());
        ReplaceCollection(SandPCharges, sandP.Charges ?? new List<SandPChargeResult>());
        ReplaceCollection(SandPInterestRate, sandP.InterestRate ?? new List<SandPInterestRateResult>());
        ReplaceCollection(SandPInsuranceRisks, sandP.InsuranceRisks ?? new List<SandPInsuranceResult>());
        ReplaceCollection(SandPCapitalLines, sandP.CapitalLines ?? new List<CanadaCapitalLineResult>());
        ReplaceCollection(SandPCoverageIssues, sandP.CoverageIssues ?? new List<CanadaCoverageIssue>());

        // The per-instrument charges split by where they came from.
        IReadOnlyList<SandPChargeResult> all = sandP.Charges ?? new List<SandPChargeResult>();
        // The three filters match `Kind` exactly and case-sensitively; a charge whose kind matches
        // none of them appears only in `SandPCharges`.
        ReplaceCollection(SandPAssetCharges, all.Where(x => x.Kind is "Holding" or "Look-through line").ToList());
        ReplaceCollection(SandPDerivativeCharges, all.Where(x => x.Kind == "Derivative counterparty").ToList());
        ReplaceCollection(SandPSftCharges, all.Where(x => x.Kind == "Financing trade").ToList());
        // Matches insurance risks to liabilities in the current run by Id, ignoring case; a null
        // risk Id counts as empty and matches only a liability whose Id is empty.
        var liabilityIds = _run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        ReplaceCollection(SandPLiabilityRisks, (sandP.InsuranceRisks ?? new List<SandPInsuranceResult>())
            .Where(x => liabilityIds.Contains(x.Id ?? string.Empty)).ToList());

        SandPSummary summary = sandP.Summary ?? new SandPSummary();
        // Level rows exist only for a calculated summary.
        ReplaceCollection(SandPLevels, summary.Calculated ? SandPLevelRow.From(summary) : Array.Empty<SandPLevelRow>());
        // Set after the collections; its setter also raises `SandPEntityText`.
        SandPSummary = summary;
        RaisePropertyChanged(nameof(SandPHasInsuranceRisks));
        RaisePropertyChanged(nameof(SandPFactorFlagSummary));
    }

    private void ApplySandPResults(CalculationPackage package)
    {
        PublishSandP(package.SandP ?? new SandPCalculationPackage());
    }

    private void ClearSandPOutputs()
    {
        PublishSandP(new SandPCalculationPackage());
    }

    /// <summary>Publishes a calculated S&P package in place of the one on the current balance sheet.</summary>
    private void ApplySandPPackage(SandPCalculationPackage sandP)
    {
        // Both shown callers check for a package first, so this throws only when the method is
        // reached some other way.
        if (_lastCalculationPackage is null)
        {
            throw new InvalidOperationException("No shared balance sheet is available.");
        }

        // The result is stored on the shared package, so later reads of `_lastCalculationPackage`
        // see it; explanations built from the old result are invalidated.
        _lastCalculationPackage.SandP = sandP;
        InvalidateExplanations();
        PublishSandP(sandP);
    }

    private void ClearSandPResults()
    {
        InvalidateExplanations();
        // The empty package is stored on the last package too, so earlier SandP results cannot be
        // published from it again.
        var empty = new SandPCalculationPackage();
        if (_lastCalculationPackage is not null)
        {
            _lastCalculationPackage.SandP = empty;
        }

        PublishSandP(empty);
        Status = "S&P capital model disabled.";
    }

    private void RecalculateSandPOnly()
    {
        // Without a base package, or on a scenario run, the whole calculation runs instead.
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            Recalculate();
            return;
        }

        try
        {
            // If the engine throws, `ApplySandPPackage` is never reached and the previously
            // published results stay on screen.
            ApplySandPPackage(_engine.CalculateSandP(Snapshot(), _lastCalculationPackage));
            Status = WithProjectionNotice($"S&P capital model calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            Status = "S&P capital model calculation error: " + ex.Message;
        }
    }

    /// <summary>
    /// S&P's SCR-denominator variant depends on the SCR, which a workbook regime switch can move,
    /// so the S&P package is recalculated on the current balance sheet.
    /// </summary>
    private void RefreshSandPAfterRegimeSwitch(RegimeOverlay switched)
    {
        // Returns without work when `SingaporeRbc` is the overlay switched, when SandP is off,
        // when there is no package, or on a scenario run. Unlike `RecalculateSandPOnly`, it never
        // falls back to a full recalculation and sets no success status.
        if (switched == RegimeOverlay.SingaporeRbc
            || !SandPEnabled || _lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            return;
        }

        try
        {
            ApplySandPPackage(_engine.CalculateSandP(Snapshot(), _lastCalculationPackage));
        }
        catch (Exception ex)
        {
            Status = "S&P capital model calculation error: " + ex.Message;
        }
    }

    private void LoadSandPParameterLists()
    {
        RunModel run = _run;
        // Follows the Canada load: missing inputs are created, null lists become empty, and the
        // factors of the previous calculation are cleared along with their summary text.
        SandPInputs sandP = run.SandP ??= new SandPInputs();
        _sandPFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(sandP.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
        _sandPAssetLines = new ObservableCollection<SandPAssetLineInput>(sandP.Assets ?? new List<SandPAssetLineInput>());
        _sandPLiabilityLines = new ObservableCollection<SandPLiabilityLineInput>(sandP.Liabilities ?? new List<SandPLiabilityLineInput>());
        _sandPTradeLines = new ObservableCollection<SandPTradeLineInput>(sandP.Trades ?? new List<SandPTradeLineInput>());
        _sandPNonLifeLines = new ObservableCollection<SandPNonLifeVolumeInput>(sandP.NonLifeLines ?? new List<SandPNonLifeVolumeInput>());
        _sandPEconomicRiskGroups = new ObservableCollection<SandPEconomicRiskGroupInput>(sandP.EconomicRiskGroups ?? new List<SandPEconomicRiskGroupInput>());
        SandPFactors.Clear();
        RaisePropertyChanged(nameof(SandPFactorFlagSummary));
    }
}
