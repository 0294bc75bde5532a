using System.Globalization;
using System.IO;
using System.Text.Json;
using MimeNo.Automation;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Reloads every regime's curve data workbook (one workbook may hold curves for several regimes)
    /// and builds each regime whose data loaded. The report tells whether any data was loaded and
    /// carries the lines shown in the status.
    /// </summary>
    public CurveDataLoadReport ReloadAndBuildAllCurves(string mainWorkbookPath)
    {
        var lines = new List<string>();
        var regimes = new List<CurveBuildRegime>();
        var engineChanged = false;

        // Every workbook that could hold a regime's curves.
        var named = CurveBuildInputs.Regimes
            .Select(regime => (regime, CurveDataWorkbookPath(regime)))
            .Where(nr => nr.Item2.Length > 0)
            .Select(nr => (nr.regime, Path.GetFileName(nr.Item2.Trim().Trim('"')), SafeResolve(nr.Item2, mainWorkbookPath)))
            .ToList();
        // With no workbook named for any regime there is nothing to read, so the status explains
        // the next step and no recalculation is requested.
        if (named.Count == 0)
        {
            lines.Add("No curve data workbook is loaded yet. Create one (step 1) or use Load curve data… (step 3) first.");
            return FinishCurveBuildBatch(lines, anyLoaded: false, recalculate: false);
        }

        // Loads land in a scratch run first; the live run's settings are touched only on the UI
        // thread below, after each regime is known to have loaded.
        var scratch = new RunModel();
        // Reading the workbook(s) is the slow part — off the UI thread.
        var loads = RunLongWork("curve-data-load", "Reading the curve data workbooks…", () =>
        {
            var loaded = new List<(string, List<CurveBuildRegime>, CurveDataLoadResult, Dictionary<CurveBuildRegime, List<string>>)>();
            // Regimes that resolve to the same workbook, compared case-insensitively as Windows
            // paths are, share one load instead of reading the file once per regime.
            foreach (var workbook in named.GroupBy(n => n.Item3, StringComparer.OrdinalIgnoreCase))
            {
                // One load serves every regime whose curve this workbook holds.
                var regimesInWorkbook = workbook.Select(n => n.regime).ToList();
                var gap = new Dictionary<CurveBuildRegime, List<string>>();
                var held = ExcelWorkbookService.LoadCurveData(scratch, regimesInWorkbook, workbook.Key, mainWorkbookPath, gap);
                foreach (var regime in regimesInWorkbook)
                {
                    gap.TryGetValue(regime, out var note);
                    // A regime with no notes gets an empty list, so the failure line later can
                    // join it without a null check.
                    gap[regime] = note ?? [];
                }
                loaded.Add((workbook.Key, regimesInWorkbook, held, gap));
            }
            return loaded;
        });

        foreach (var (path, regimesInWorkbook, load, gaps) in loads)
        {
            var name = Path.GetFileName(path.Trim().Trim('"'));
            var skipped = new List<string>();
            foreach (var regime in regimesInWorkbook)
            {
                if (!load.Loaded.Contains(regime))
                {
                    // A regime counts as merely absent only if this workbook lacks its sheets and
                    // it held no data before; a regime that had data and now fails to load falls
                    // through to the failure line below, which keeps its previous data and build.
                    if (load.Absent.Contains(regime) && !_run.CurveBuild.Get(regime).HasData)
                    {
                        // The regime has no data yet, so missing sheets are not a failure; a regime
                        // that is on in this run is named in the summary.
                        if (CurveBuildWorkflow.IsRegimeOn(_run, regime))
                            skipped.Add(CurveSources.RegimeLabel(regime));
                        continue;
                    }
                    // Notes are joined into one sentence and the trailing full stop is dropped
                    // because the text sits inside parentheses. With no notes the parentheses are
                    // empty.
                    var why = string.Join(" ", gaps.TryGetValue(regime, out var note) ? note : []).TrimEnd('.');
                    lines.Add($"{CurveSources.RegimeLabel(regime)}: {name} could not be reloaded ({why}); its last data and build are kept.");
                    continue;
                }

                var inputs = _run.CurveBuild.Get(regime);
                var previous = inputs.DataWorkbookPath;
                // Read before the copy: a regime already valuing with built curves changes the
                // engine as soon as its data is replaced, even if the rebuild below then fails.
                if (inputs.UsesBuiltCurves)
                    engineChanged = true;

                // Adopt the loaded data behind the live settings.
                CopyLoadedCurveData(scratch.CurveBuild.Get(regime), inputs);
                // Checked against the path held before the copy, since CopyLoadedCurveData may
                // have set a path from the load. A regime that had none and was served by a
                // data-only workbook is left without one, so a later reload does not treat that
                // workbook as its own.
                if (previous.Length == 0 && load.Kind == CurveDataWorkbookKind.Combined)
                    // A regime that had no workbook path of its own keeps none after a data-only load.
                    inputs.DataWorkbookPath = string.Empty;

                var taken = CurveDataTaken(regime);
                if (taken.Length > 0)
                    lines.Add($"{inputs.Label}:{taken}");
                // The first load note is skipped because it is reported by CurveDataTaken above;
                // only further notes are added.
                if (inputs.LoadNotes.Count > 1)
                    lines.Add($"{inputs.Label}: {string.Join(" ", inputs.LoadNotes.Skip(1))}");
                regimes.Add(regime);
            }

            if (skipped.Count > 0)
                lines.Add(
                    $"{name} has no sheets for {string.Join(", ", skipped)} (on in this run): the supplied curves are used; a curve data workbook that includes " +
                    $"{(skipped.Count == 1 ? "it (step 1) builds its" : "them (step 1) builds their")} curves.");
        }

        // Any successful build that uses non-supplied curves also forces a recalculation; the two
        // flags are combined so one recalculation covers both causes.
        engineChanged |= BuildQuietly(regimes, lines);
        return FinishCurveBuildBatch(lines, anyLoaded: regimes.Count > 0, recalculate: engineChanged);
    }

    private static string SafeResolve(string path, string mainWorkbookPath)
        => CurveBuildOperations.ResolveOrKeep(path, mainWorkbookPath);

    /// <summary>
    /// Builds each listed regime's curves without prompting and adds one summary line per regime.
    /// Returns whether any successfully built regime uses curves other than the supplied ones, so the
    /// caller knows whether the results need recalculating.
    /// </summary>
    private bool BuildQuietly(IReadOnlyList<CurveBuildRegime> regimes, List<string> lines)
    {
        var engineChanged = false;
        foreach (var regime in regimes)
        {
            var inputs = _run.CurveBuild.Get(regime);
            var built = BuildCurvesQuietly(regime, out var reason, out var cannotBuild);
            // Only a successful build counts; a regime on supplied curves values the same whatever
            // its build, so it needs no recalculation.
            if (built && inputs.Source != CurveSource.Supplied)
                engineChanged = true;
            lines.Add(CurveBuildOperations.BuildLine(regime, inputs, built, cannotBuild, reason));
        }
        return engineChanged;
    }

    /// <summary>
    /// Publishes a curve action's outcome to the status line. Recalculates only when the action changed
    /// the curves the run values with; otherwise just refreshes the curve build views.
    /// </summary>
    private CurveDataLoadReport FinishCurveBuildBatch(List<string> lines, bool anyLoaded, bool recalculate)
    {
        Status = string.Join(" ", lines);
        if (recalculate)
            CurveSourceChanged();
        else
            RaiseCurveBuildProperties();
        return new CurveDataLoadReport(anyLoaded, lines);
    }

    /// <summary>
    /// Switches every regime with a successful build to its built curves and recalculates; switching
    /// Solvency II also links the volatility adjustment from its build.
    /// </summary>
    public string UseBuiltCurvesForAll()
    {
        var change = CurveBuildOperations.UseBuiltForAll(_run);
        var switched = change.Switched;
        var text = change.Text;
        // Nothing switched means the curves used for valuation are unchanged, so the views are
        // refreshed without recalculating.
        if (switched.Count == 0)
        {
            Status = text;
            RaiseCurveBuildProperties();
            return text;
        }

        var follow = new List<string>();
        // Only a switched Solvency II regime links the volatility adjustment; the follow-up notes
        // are appended to the status while the returned text stays the bare switch summary.
        if (switched.Contains(AlvirioBuild.Label))
            LinkVolatilityAdjustmentFromBuild(follow);
        Status = follow.Count > 0 ? text + " " + string.Join(" ", follow) : text;
        CurveSourceChanged();
        return text;
    }

    /// <summary>
    /// Switches every regime back to the curve that was supplied with the input file,
    /// and recalculates when that changes anything.
    /// </summary>
    public string UseSuppliedCurvesForAll()
    {
        var change = CurveBuildOperations.UseSuppliedForAll(_run);
        var text = change.Text;
        Status = text;
        if (change.NeedsRecalculation)
            CurveSourceChanged();
        else
            RaiseCurveBuildProperties();
        return text;
    }

    /// <summary>
    /// The absolute path to a regime's curve data workbook: the resolved path the regime already holds,
    /// otherwise its path as given resolved against the main workbook; empty when there is none.
    /// </summary>
    public string CurveDataWorkbookFullPath(CurveBuildRegime regime, string mainWorkbookPath)
    {
        var inputs = _run.CurveBuild.Get(regime);
        // A path already resolved at load time wins over resolving the given path again against
        // the main workbook.
        if (inputs.DataWorkbookResolvedPath.Length > 0)
            return inputs.DataWorkbookResolvedPath;
        var given = CurveDataWorkbookPathAsGiven(regime);
        return given.Length == 0 ? string.Empty : CurveDataWorkbooks.ResolvePath(given, mainWorkbookPath);
    }

    /// <summary>True once the input workbook holds something to value — curves alone cannot be recalculated against.</summary>
    public bool HasPositionsToValue => Assets.Count + Liabilities.Count + Derivatives.Count
        + SecuritiesFinancingTransactions.Count + OtherLiabilities.Count > 0;

    private void CurveSourceChanged()
    {
        RaiseCurveBuildProperties();

        if (!HasPositionsToValue)
        {
            // Nothing to value yet: say so once instead of recalculating.
            Status = string.IsNullOrWhiteSpace(Status) || Status.Contains(NoPositionsCurveNote, StringComparison.Ordinal)
                ? NoPositionsCurveNote
                : Status.TrimEnd()
                  + " No input workbook is open, so nothing was recalculated. The curve data belongs to the run: open the input workbook first, then load the curve data into it (or name the curve data workbook in its Settings, CurveDataWorkbook).";
            return;
        }

        Recalculate();
    }

    /// <summary>
    /// Refreshes every control that reads a curve build or its choice — the sidebar steps, the regime
    /// sections and the curve comparison.
    /// </summary>
    private void RaiseCurveBuildProperties()
    {
        // One snapshot serves both refreshes below rather than a copy apiece.
        var snapshot = Snapshot();

        // The provenance and issue lists follow each regime's latest build.
        ReplaceCollection(SolvencyIiBuildProvenance, AlvirioBuild.Result?.Provenance ?? []);
        ReplaceCollection(IcsBuildProvenance, IcsBuild.Result?.Provenance ?? []);
        ReplaceCollection(SolvencyIiBuildIssues, AlvirioBuild.Result?.Issues ?? []);
        ReplaceCollection(IcsBuildIssues, IcsBuild.Result?.Issues ?? []);

        foreach (var name in new[]
        {
            nameof(SolvencyIiCurveSource), nameof(SolvencyIiCurveDataWorkbookPath), nameof(HasSolvencyIiCurveData),
            nameof(HasSolvencyIiBuild), nameof(SolvencyIiCurveDataSummary), nameof(SolvencyIiCurveDataRuns), nameof(SolvencyIiCurveDataRun),
            nameof(SolvencyIiMarketCurvesFrom), nameof(SolvencyIiUsesRunMarketCurve), nameof(SolvencyIiMarketCurveCraBps), nameof(SolvencyIiLinkVolatilityAdjustment), nameof(SolvencyIiBuildSummary),
            nameof(IcsCurveSource), nameof(IcsCurveDataWorkbookPath), nameof(HasIcsCurveData),
            nameof(HasIcsBuild), nameof(IcsCurveDataSummary), nameof(IcsMarketQuotesFrom), nameof(IcsBuildSummary),
            nameof(HasAnyCurveBuild),
            nameof(CurveBuildStatus), nameof(CurveBuildChecksText),
            nameof(CanAdoptSolvencyIiCurves), nameof(CanAdoptIcsCurves),
        })
            RaisePropertyChanged(name);

        foreach (var section in RegulatoryCurveBuilds)
            section.Refresh();

        RefreshCurveBuildComparison(snapshot);
        RefreshCurveBuildOverview(snapshot);
    }

    /// <summary>
    /// Rebuilds the curve comparison from the run's builds and keeps the selected curve if it survived
    /// the rebuild. Without any build the comparison stays empty.
    /// </summary>
    private void RefreshCurveBuildComparison(RunModel? snapshot = null)
    {
        var selected = _selectedCurveBuildCurve;
        // Only the regime and curve name are kept, because the rebuild creates new comparison
        // objects and the old reference would never match.
        var selectedKey = selected == null ? default((string Regime, string Curve)) : (selected.Regime, selected.Curve);
        IReadOnlyList<CurveBuildCurveComparison> comparisons = Array.Empty<CurveBuildCurveComparison>();
        if (HasAnyCurveBuild)
        {
            try
            {
                comparisons = CurveBuildComparison.Curves(snapshot ?? Snapshot());
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                // A comparison that cannot be built leaves the page empty and names the reason.
                Status =
                    $"The curve comparison could not be built: {exception.Message}";
            }
        }
        ReplaceCollection(CurveBuildCurveComparisons, comparisons);

        foreach (var section in RegulatoryCurveBuilds)
            section.RaiseCalculationNote();

        // Keep the selected curve if the rebuild still carries it; otherwise land on the first curve
        // of the comparison rather than a blank chart.
        SelectedCurveBuildCurve = comparisons.FirstOrDefault(c =>
            c.Regime == selectedKey.Regime && c.Curve == selectedKey.Curve)
            ?? (comparisons.Count > 0 ? comparisons[0] : null);
        RaisePropertyChanged(nameof(SelectedCurveBuildChartSeries));
        RaisePropertyChanged(nameof(CurveBuildChecksText));
    }

    internal static string DescribeBuild(CurveBuildRegimeInputs inputs)
    {
        var build = inputs.Result;
        if (build == null)
            return inputs.HasData ? "Not built yet. Press Build." : "No build.";

        var parts = new List<string> { $"{build.Label}: {build.Status}" };
        if (build.ValuationDate is { } valuation)
            parts.Add("dated " + valuation.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (build.Mode.Length > 0)
            parts.Add($"{build.Mode} mode");
        var keys = string.Join(", ", build.CurveKeys);
        if (keys.Length > 0)
            parts.Add(keys);
        if (build.Regime == CurveBuildRegime.SolvencyII && build.SolvencyIi?.Va is { } va)
        {
            // The currency is named only when the build also covered other currencies.
            parts.Add(string.Create(CultureInfo.InvariantCulture,
                $"{(build.SolvencyIiOtherCurrencies.Count > 0 ? build.SolvencyIi.Settings?.Currency + " " : string.Empty)}VA {va.AppliedVaBps:0.##} bp, CSSR {va.Cssr:0.###}"));
        }
        if (build.Regime == CurveBuildRegime.Ics && build.Ics is { } ics && ics.Table("BucketAssessment").Count > 0)
            // Each portfolio's effective dating from the bucket assessment.
            parts.Add(string.Join("; ", ics.Table("BucketAssessment").Select(a =>
                $"{a.S("portfolioId")} → {a.S("effective")}")));
        parts.Add($"built {build.BuiltAtUtc:yyyy-MM-dd HH:mm} UTC");
        var errors = build.Issues.Count(i => i.IsError);
        var warnings = build.Issues.Count(i => i.Severity == CurveBuildSeverity.Warning);
        if (errors > 0 || warnings > 0)
            parts.Add($"{errors} error(s), {warnings} warning(s)");
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Releases the in-progress flags left behind by a calculation, regime activation or import that
    /// ended in an unexpected error, so the window can be used again. Any calculation still in flight
    /// is invalidated. Does nothing while the model is busy; returns whether anything was released.
    /// </summary>
    public bool ReleaseStaleInteractionLocks()
    {
        // While busy the flags may belong to work still running, so nothing is released.
        if (IsBusy)
            return false;

        var released = false;
        if (IsRecalculationInProgress)
        {
            // Raising the version makes any calculation still running see a stale version and drop
            // its result when it completes, instead of publishing over the unlocked window.
            Interlocked.Increment(ref _recalculationVersion);
            IsRecalculationInProgress = false;
            released = true;
        }
        if (IsScenarioCalculationInProgress)
        {
            Interlocked.Increment(ref _scenarioCalculationVersion);
            ScenarioProgressText = string.Empty;
            IsScenarioCalculationInProgress = false;
            released = true;
        }
        if (IsRegimeActivationInProgress)
        {
            InvalidateRegimeActivation();
            released = true;
        }
        if (IsImportInProgress)
        {
            SetImportInProgress(false);
            released = true;
        }

        if (released)
        {
            Status = "The window was unlocked after an unexpected error. Recalculate to bring the results up to date.";
        }
        return released;
    }

    /// <summary>
    /// Saves a recovery copy of the current inputs for <see cref="MimeNo.Services.CrashRecovery">startup
    /// recovery</see>, without switching runs or calculating anything.
    ///
    /// The copy is a round trip of the run through its JSON form, so it shares no lists with the run
    /// being edited. Returns <c>null</c> when there is nothing worth recovering yet.
    /// </summary>
    public string? SaveRecoveryCopy(DateTime time, RunRepository? repository = null)
    {
        // A run with neither inputs nor unsaved changes has nothing worth recovering, so no file
        // is written.
        if (!HasCalculationInputs && !HasUnsavedChanges)
            return null;

        // A JSON round trip gives a deep copy, so later edits to the run cannot change the saved
        // copy; a null result is treated as a failure rather than saving nothing.
        var snapshot = JsonSerializer.Deserialize<RunModel>(JsonSerializer.Serialize(Snapshot()))
                       ?? throw new InvalidOperationException("The inputs could not be copied.");
        var name = CrashRecovery.RecoveredRunName(RunName, time);
        var path = (repository ?? _repository).Save(snapshot, name);
        // The saved-runs list is refreshed only when saving to the view model's own repository; a
        // repository passed in is not the one that list shows.
        if (repository == null)
        {
            RefreshSavedRuns();
        }

        return path;
    }

    /// <summary>Whether the Hong Kong risk-based capital regime (Cap. 41R and GL36) is calculated with the shared valuation; off when not set.</summary>
    public bool HkRbcEnabled
    {
        get => _run.RegulatoryCalculations?.HongKongRbc ?? false;
        set
        {
            // Settings are created on first write so the getter can still report off when they
            // were never set.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.HongKongRbc == value)
                return;

            // During a deferred batch the activation is not invalidated here and nothing is
            // recalculated or cleared; the caller handles that after the batch.
            if (!_deferRegimeRecalculation)
                InvalidateRegimeActivation();

            _run.RegulatoryCalculations.HongKongRbc = value;
            // Sensitivity and projection results were produced with the old regime set, so they
            // are cleared before the change is published.
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged(nameof(HkRbcEnabled));
            RaisePropertyChanged(nameof(HkRbcSectionStatus));
            if (!_deferRegimeRecalculation)
            {
                if (value)
                    RecalculateHkRbcOnly();
                else
                    ClearHkRbcResults();
            }
        }
    }

    public string HkRbcSectionStatus => HkRbcEnabled
        ? "Hong Kong RBC enabled — calculated from the shared valuation, the HKRBC_ columns on the Assets " +
          "list and its derivative and financing details and on the Liabilities list, the HKRBC tab " +
          "(settings, items, catastrophe exposures, factor overrides) and the built-in factors of the " +
          "Insurance (Valuation and Capital) Rules, Cap. 41R, and Guideline GL36. Blank values use " +
          "documented defaults, each listed under HK RBC checks."
        : "Hong Kong RBC is switched off on the Overview page — shared valuation remains active and HK RBC calculations are skipped.";

    public string HkRbcScenarioNote => ResultsScenarioNote(IsScenarioResult
        ? "The prescribed capital amount and the capital base are recalculated on the scenario balance sheet. Amounts entered on the HKRBC tab (capital instruments, deductions, catastrophe exposures and other items) stay as entered." : string.Empty);

    public string HkRbcFactorNote =>
        "The built-in factors are the values of the Insurance (Valuation and Capital) Rules (Cap. 41R, " +
        "with the 2025 and L.N. 58 of 2026 amendments) and GL36. A few rest on a reading of the rules " +
        "(flagged Model assumption in their citation under Factors used); replace any factor on the " +
        "HKRBC tab (Factor Overrides) or on the Regulatory parameters page.";

    public HkRbcSummary HkRbcSummary
    {
        get => _hkRbcSummary;
        private set
        {
            _hkRbcSummary = value;
            RaisePropertyChanged(nameof(HkRbcSummary));
            RaisePropertyChanged(nameof(HkRbcHasLongTermBusiness));
            RaisePropertyChanged(nameof(HkRbcHasGeneralBusiness));
            RaisePropertyChanged(nameof(HkRbcIsAmendedRules));
            RaisePropertyChanged(nameof(HkRbcRulesBasisText));
        }
    }

    /// <summary>
    /// Long-term business shows when the company type says so or when any life risk was calculated,
    /// so a type left blank still shows the section when life results exist.
    /// </summary>
    public bool HkRbcHasLongTermBusiness => _hkRbcSummary.Calculated
        && (string.Equals(_hkRbcSummary.CompanyType, "Long-term", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_hkRbcSummary.CompanyType, "Composite", StringComparison.OrdinalIgnoreCase)
            || _hkRbcSummary.LifeRisk > 0 || HkRbcLifeRisks.Count > 0);

    public bool HkRbcHasGeneralBusiness => _hkRbcSummary.Calculated
        && (string.Equals(_hkRbcSummary.CompanyType, "General", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_hkRbcSummary.CompanyType, "Composite", StringComparison.OrdinalIgnoreCase)
            || _hkRbcSummary.GeneralInsuranceRisk > 0 || HkRbcLines.Count > 0 || HkRbcCatastrophes.Count > 0);

    /// <summary>
    /// The rules basis is compared as the exact string "2026"; any other value, including blank,
    /// reads as the rules as made.
    /// </summary>
    public bool HkRbcIsAmendedRules => _hkRbcSummary.Calculated && _hkRbcSummary.RulesBasis == "2026";

    public string HkRbcRulesBasisText => _hkRbcSummary.Calculated
        ? (_hkRbcSummary.RulesBasis == "2026"
            ? "Cap. 41R as amended by L.N. 58 of 2026 (from 31 December 2026)"
            : "Cap. 41R as made (L.N. 62 of 2024, in force 1 July 2024)")
          + (string.IsNullOrWhiteSpace(_hkRbcSummary.RulesBasisSource) ? string.Empty : " — " + _hkRbcSummary.RulesBasisSource)
        : string.Empty;

    public string HkRbcFactorFlagSummary
    {
        get
        {
            if (HkRbcFactors.Count == 0)
                return "The factors used appear after a Hong Kong RBC calculation.";
            // Overridden factors are not counted as model assumptions even when their citation
            // carries a flag, since the built-in value was not used.
            var modelAssumptions = HkRbcFactors.Count(x => !x.Overridden
                && MimeNo.Engine.HongKong.HkRbcFactors.FlagKind(x.Citation).Length > 0);
            var overridden = HkRbcFactors.Count(x => x.Overridden);
            return $"{HkRbcFactors.Count:N0} factors used; {modelAssumptions:N0} built-in value(s) rest on a reading of the rules (model assumption)"
                + (overridden > 0 ? $"; {overridden:N0} replaced by a factor override." : ".");
        }
    }

    public bool HkRbcHasLifeRisks => HkRbcLifeRisks.Count > 0;
    public bool HkRbcHasLines => HkRbcLines.Count > 0;
    public bool HkRbcHasCatastrophes => HkRbcCatastrophes.Count > 0;

    public IReadOnlyList<RegimeParameterSection> HkRbcParameterSections
    {
        get => _hkRbcParameterSections;
        private set
        {
            _hkRbcParameterSections = value;
            RaisePropertyChanged(nameof(HkRbcParameterSections));
        }
    }

    private void PublishHkRbc(HkRbcCalculationPackage hkRbc)
    {
        // Each part missing from the package publishes as empty, so stale results from an earlier
        // calculation never remain on screen.
        HkRbcSummary = hkRbc.Summary ?? new HkRbcSummary();
        ReplaceCollection(HkRbcFactors, hkRbc.Factors ?? []);
        ReplaceCollection(HkRbcAssets, hkRbc.Assets ?? []);
        ReplaceCollection(HkRbcLiabilities, hkRbc.Liabilities ?? []);
        ReplaceCollection(HkRbcDerivatives, hkRbc.Derivatives ?? []);
        ReplaceCollection(HkRbcSfts, hkRbc.SecuritiesFinancingTransactions ?? []);
        ReplaceCollection(HkRbcParts, hkRbc.Parts ?? []);
        ReplaceCollection(HkRbcMarketRisks, hkRbc.MarketRisks ?? []);
        ReplaceCollection(HkRbcLifeRisks, hkRbc.LifeRisks ?? []);
        ReplaceCollection(HkRbcLines, hkRbc.Lines ?? []);
        ReplaceCollection(HkRbcCatastrophes, hkRbc.Catastrophes ?? []);
        ReplaceCollection(HkRbcCurrencyPositions, hkRbc.CurrencyPositions ?? []);
        ReplaceCollection(HkRbcComponents, hkRbc.Components ?? []);
        ReplaceCollection(HkRbcCapitalLines, hkRbc.CapitalLines ?? []);
        ReplaceCollection(HkRbcCoverageIssues, hkRbc.CoverageIssues ?? []);
        // These flags read the collections just replaced, so they are raised only after every
        // collection is updated.
        RaisePropertyChanged(nameof(HkRbcHasLifeRisks));
        RaisePropertyChanged(nameof(HkRbcHasLines));
        RaisePropertyChanged(nameof(HkRbcHasCatastrophes));
        RaisePropertyChanged(nameof(HkRbcHasLongTermBusiness));
        RaisePropertyChanged(nameof(HkRbcHasGeneralBusiness));
        RaisePropertyChanged(nameof(HkRbcFactorFlagSummary));
    }

    private void ApplyHkRbcResults(CalculationPackage package)
    {
        PublishHkRbc(package.HkRbc ?? new HkRbcCalculationPackage());
    }

    private void ClearHkRbcOutputs()
    {
        // An empty package clears every Hong Kong RBC list and resets the summary to its default.
        PublishHkRbc(new HkRbcCalculationPackage());
    }
}
