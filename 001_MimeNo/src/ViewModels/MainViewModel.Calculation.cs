/*
 * Runs the view model's recalculations: switching a single capital regime on or off, recalculating
 * after a scenario selection, and small helpers that hand off to the run calculator. Each async
 * path records a version number, yields so the UI can show progress, runs the engine on a pool
 * thread, and then commits only if no newer request has bumped that version and the run has not
 * been replaced. Regime activation and scenario recalculation cancel each other by bumping one
 * another's counters. On failure, regime activation writes the previous flags back into the run,
 * and scenario recalculation puts the selector back on the scenario of the last results.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MimeNo.Automation;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Enables or disables one regime. Cheap changes are applied on the existing balance sheet;
    /// anything else recalculates the balance sheet and every enabled regime. On error the
    /// previous regime selection and scenario are restored.
    /// </summary>
    public async Task<bool> SetRegimeEnabledAsync(RegimeOverlay overlay, bool enabled)
    {
        // The current flag is read before the interaction check. An overlay outside the listed
        // values throws even when interaction is disabled.
        var current = overlay switch
        {
            RegimeOverlay.SolvencyII => SolvencyIiEnabled,
            RegimeOverlay.InsuranceCapitalStandard => InsuranceCapitalStandardEnabled,
            RegimeOverlay.BermudaBscr => BermudaBscrEnabled,
            RegimeOverlay.NaicRbc => NaicRbcEnabled,
            RegimeOverlay.CanadaLicat => LicatEnabled,
            RegimeOverlay.CanadaMct => MctEnabled,
            RegimeOverlay.ChinaCross => CrossEnabled,
            RegimeOverlay.AustraliaLagic => LagicEnabled,
            RegimeOverlay.JapanEsr => JapanEsrEnabled,
            RegimeOverlay.KoreaKics => KoreaKicsEnabled,
            RegimeOverlay.TaiwanIcs => TaiwanIcsEnabled,
            RegimeOverlay.HongKongRbc => HkRbcEnabled,
            RegimeOverlay.SingaporeRbc => SgRbcEnabled,
            RegimeOverlay.SwissSst => SstEnabled,
            RegimeOverlay.SouthAfricaSam => SamEnabled,
            RegimeOverlay.SandPCapital => SandPEnabled,
            _ => throw new ArgumentOutOfRangeException(nameof(overlay))
        };
        // Returns false when interaction is disabled. Returns true without any work when the flag
        // already has the requested value, so repeating a click costs nothing.
        if (!IsInteractionEnabled)
            return false;
        if (current == enabled)
            return true;

        // Each activation gets a new version number. A later activation or
        // InvalidateRegimeActivation bumps the counter, and every check below then sees a mismatch
        // and abandons this one.
        var version = Interlocked.Increment(ref _regimeActivationVersion);
        // The run reference, every regime flag, the scenario and the key-rate bucket are captured
        // here. The catch block writes them back if the calculation fails.
        var originalRun = _run;
        var oldAlvirio = SolvencyIiEnabled;
        var oldIcs = InsuranceCapitalStandardEnabled;
        var oldBermuda = BermudaBscrEnabled;
        var oldNaic = NaicRbcEnabled;
        var oldLicat = LicatEnabled;
        var oldMct = MctEnabled;
        var oldCross = CrossEnabled;
        var oldLagic = LagicEnabled;
        var oldEsr = JapanEsrEnabled;
        var oldKics = KoreaKicsEnabled;
        var oldTwIcs = TaiwanIcsEnabled;
        var oldHkRbc = HkRbcEnabled;
        var oldSgRbc = SgRbcEnabled;
        var oldSst = SstEnabled;
        var oldSam = SamEnabled;
        var oldSandP = SandPEnabled;
        var oldScenario = _run.ActiveScenario;
        var oldBucket = _run.ActiveKeyRateBucket;
        // The cached package is captured before any await, so the fast path and the clear path
        // both use the balance sheet that existed when the switch was requested.
        var cachedPackage = _lastCalculationPackage;
        // NaicRbc has no arm of its own and falls through to the default label.
        var label = overlay switch
        {
            RegimeOverlay.SolvencyII => "Solvency II",
            RegimeOverlay.InsuranceCapitalStandard => "ICS",
            RegimeOverlay.BermudaBscr => "Bermuda BSCR",
            RegimeOverlay.CanadaLicat => "Canada LICAT",
            RegimeOverlay.CanadaMct => "Canada MCT",
            RegimeOverlay.ChinaCross => "China C-ROSS",
            RegimeOverlay.AustraliaLagic => "Australia LAGIC",
            RegimeOverlay.JapanEsr => "Japan ESR",
            RegimeOverlay.KoreaKics => "Korea K-ICS",
            RegimeOverlay.TaiwanIcs => "Taiwan TW-ICS",
            RegimeOverlay.HongKongRbc => "Hong Kong RBC",
            RegimeOverlay.SingaporeRbc => "Singapore RBC 2",
            RegimeOverlay.SwissSst => "Swiss SST",
            RegimeOverlay.SouthAfricaSam => "South Africa SAM",
            RegimeOverlay.SandPCapital => "S&P capital model",
            _ => "US NAIC RBC"
        };
        var action = enabled ? "Enabling" : "Disabling";
        RegimeActivationText = $"{action} {label} — preparing inputs…";
        RegimeActivationDetailText = string.Empty;
        IsRegimeActivationInProgress = true;
        Status = RegimeActivationText;
        // The busy scope lasts until the method returns. Complete is called on it only on the two
        // successful paths.
        using var busy = BeginBusy("regime", RegimeActivationText);
        // Bumping the scenario counter makes any scenario recalculation still in flight fail its
        // version check, so it cannot overwrite the results this activation produces.
        Interlocked.Increment(ref _scenarioCalculationVersion);
        StopSensitivity();
        try
        {
            // The flag is set only around the single property assignment. The inner finally clears
            // it even if a setter throws.
            _deferRegimeRecalculation = true;
            try
            {
                switch (overlay)
                {
                    case RegimeOverlay.SolvencyII: SolvencyIiEnabled = enabled; break;
                    case RegimeOverlay.InsuranceCapitalStandard: InsuranceCapitalStandardEnabled = enabled; break;
                    case RegimeOverlay.BermudaBscr: BermudaBscrEnabled = enabled; break;
                    case RegimeOverlay.NaicRbc: NaicRbcEnabled = enabled; break;
                    case RegimeOverlay.CanadaLicat: LicatEnabled = enabled; break;
                    case RegimeOverlay.CanadaMct: MctEnabled = enabled; break;
                    case RegimeOverlay.ChinaCross: CrossEnabled = enabled; break;
                    case RegimeOverlay.AustraliaLagic: LagicEnabled = enabled; break;
                    case RegimeOverlay.JapanEsr: JapanEsrEnabled = enabled; break;
                    case RegimeOverlay.KoreaKics: KoreaKicsEnabled = enabled; break;
                    case RegimeOverlay.TaiwanIcs: TaiwanIcsEnabled = enabled; break;
                    case RegimeOverlay.HongKongRbc: HkRbcEnabled = enabled; break;
                    case RegimeOverlay.SingaporeRbc: SgRbcEnabled = enabled; break;
                    case RegimeOverlay.SwissSst: SstEnabled = enabled; break;
                    case RegimeOverlay.SouthAfricaSam: SamEnabled = enabled; break;
                    case RegimeOverlay.SandPCapital: SandPEnabled = enabled; break;
                }
            }
            finally
            {
                _deferRegimeRecalculation = false;
            }

            // Yielding at background priority lets the dispatcher render the progress text before
            // the calculation starts. Afterwards the stale check runs, because another request may
            // have started during the yield.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (version != _regimeActivationVersion || !ReferenceEquals(_run, originalRun))
                return false;

            // Disabling a regime that RegimeSwitch marks as clearable, with a cached package
            // available, needs no engine run. Only that regime's results are cleared, and the S&P
            // view and curve overview are refreshed against the remaining results.
            if (!enabled && cachedPackage is not null && RegimeSwitch.ClearsWithoutCalculation(overlay))
            {
                switch (overlay)
                {
                    case RegimeOverlay.BermudaBscr: ClearBermudaResults(); break;
                    case RegimeOverlay.CanadaLicat: ClearLicatResults(); break;
                    case RegimeOverlay.CanadaMct: ClearMctResults(); break;
                    case RegimeOverlay.ChinaCross: ClearCrossResults(); break;
                    case RegimeOverlay.AustraliaLagic: ClearLagicResults(); break;
                    case RegimeOverlay.HongKongRbc: ClearHkRbcResults(); break;
                    case RegimeOverlay.SingaporeRbc: ClearSgRbcResults(); break;
                    case RegimeOverlay.SwissSst: ClearSstResults(); break;
                    case RegimeOverlay.SouthAfricaSam: ClearSamResults(); break;
                    case RegimeOverlay.SandPCapital: ClearSandPResults(); break;
                }
                RefreshSandPAfterRegimeSwitch(overlay);
                RefreshCurveBuildOverview();
                return true;
            }

            // On the fast path the cached package goes into the request, so the service works from
            // the existing balance sheet. Passing null asks for a full recalculation of the
            // balance sheet and every enabled regime.
            var fastPath = RegimeSwitch.UsesFastPath(overlay, enabled, cachedPackage);
            var bermudaOnly = fastPath && overlay == RegimeOverlay.BermudaBscr;
            var request = RegimeActivationService.CreateRequest(Snapshot(), fastPath ? cachedPackage : null, overlay);
            // The progress wording depends on the path: the Bermuda fast path, the SST fast path,
            // other fast paths, or a full recalculation.
            RegimeActivationText = bermudaOnly
                ? "Enabling Bermuda BSCR — calculating market risk from the existing balance sheet…"
                : fastPath
                    ? overlay == RegimeOverlay.SwissSst
                        ? $"Enabling {label} — simulating the target capital on the existing balance sheet…"
                        : $"Enabling {label} — calculating the requirement from the existing balance sheet…"
                    : $"{action} {label} — recalculating the balance sheet and enabled regimes…";
            Status = RegimeActivationText;
            busy.Update(RegimeActivationText, null);

            // The calculation runs on a pool thread so the UI stays responsive. The request was
            // built on the UI thread from a snapshot, before the hand-off.
            var result = await Task.Run(() => _regimeActivationService.Calculate(request));
            // This second stale check prevents a superseded activation from committing results
            // over newer state.
            if (version != _regimeActivationVersion || !ReferenceEquals(_run, originalRun))
                return false;

            RegimeActivationText = $"{action} {label} — updating results…";
            busy.Update(RegimeActivationText, null);
            // Each fast-path overlay must come back with its own partial result. A missing part
            // throws InvalidDataException, which the catch below treats like any other failure and
            // rolls back. All other cases, including every full recalculation, apply the full
            // package.
            if (bermudaOnly)
                ApplyBermudaPackage(result.BermudaOnly ?? throw new InvalidDataException("Missing Bermuda activation result."));
            else if (fastPath && overlay == RegimeOverlay.CanadaLicat)
                ApplyLicatPackage(result.LicatOnly ?? throw new InvalidDataException("Missing LICAT activation result."));
            else if (fastPath && overlay == RegimeOverlay.CanadaMct)
                ApplyMctPackage(result.MctOnly ?? throw new InvalidDataException("Missing MCT activation result."));
            else if (fastPath && overlay == RegimeOverlay.ChinaCross)
                ApplyCrossPackage(result.CrossOnly ?? throw new InvalidDataException("Missing C-ROSS activation result."));
            else if (fastPath && overlay == RegimeOverlay.AustraliaLagic)
                ApplyLagicPackage(result.LagicOnly ?? throw new InvalidDataException("Missing LAGIC activation result."));
            else if (fastPath && overlay == RegimeOverlay.HongKongRbc)
                ApplyHkRbcPackage(result.HkRbcOnly ?? throw new InvalidDataException("Missing HK RBC activation result."));
            else if (fastPath && overlay == RegimeOverlay.SingaporeRbc)
                ApplySgRbcPackage(result.SgRbcOnly ?? throw new InvalidDataException("Missing SG RBC 2 activation result."));
            else if (fastPath && overlay == RegimeOverlay.SwissSst)
                ApplySstPackage(result.SstOnly ?? throw new InvalidDataException("Missing SST activation result."));
            else if (fastPath && overlay == RegimeOverlay.SouthAfricaSam)
                ApplySamPackage(result.SamOnly ?? throw new InvalidDataException("Missing SAM activation result."));
            else if (fastPath && overlay == RegimeOverlay.SandPCapital)
                ApplySandPPackage(result.SandPOnly ?? throw new InvalidDataException("Missing S&P activation result."));
            else
                ApplyCalculationPackage(result.FullPackage ?? throw new InvalidDataException("Missing regime activation result."));

            // Only the fast paths refresh the S&P view and the curve overview here. The
            // full-package branch leaves those to ApplyCalculationPackage.
            if (fastPath)
            {
                RefreshSandPAfterRegimeSwitch(overlay);
                RefreshCurveBuildOverview();
            }
            Status = WithProjectionNotice($"{label} {(enabled ? "enabled" : "disabled")} — calculation completed at {DateTime.Now:T}.");
            busy.Complete();
            return true;
        }
        catch (Exception ex)
        {
            // A superseded activation returns false without rolling back, so the settings chosen
            // by the newer request are kept.
            if (version != _regimeActivationVersion || !ReferenceEquals(_run, originalRun))
                return false;

            // The old flags are written straight into the run's settings object rather than
            // through the properties, so no regime work is triggered. The settings object is
            // created first if it is null.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            _run.RegulatoryCalculations.SolvencyII = oldAlvirio;
            _run.RegulatoryCalculations.InsuranceCapitalStandard = oldIcs;
            _run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = oldBermuda;
            _run.RegulatoryCalculations.NaicRiskBasedCapital = oldNaic;
            _run.RegulatoryCalculations.CanadaLicat = oldLicat;
            _run.RegulatoryCalculations.CanadaMct = oldMct;
            _run.RegulatoryCalculations.ChinaCross = oldCross;
            _run.RegulatoryCalculations.AustraliaLagic = oldLagic;
            _run.RegulatoryCalculations.JapanEsr = oldEsr;
            _run.RegulatoryCalculations.KoreaKics = oldKics;
            _run.RegulatoryCalculations.TaiwanIcs = oldTwIcs;
            _run.RegulatoryCalculations.HongKongRbc = oldHkRbc;
            _run.RegulatoryCalculations.SingaporeRbc = oldSgRbc;
            _run.RegulatoryCalculations.SwissSst = oldSst;
            _run.RegulatoryCalculations.SouthAfricaSam = oldSam;
            _run.RegulatoryCalculations.SandPCapital = oldSandP;
            _run.ActiveScenario = oldScenario;
            _run.ActiveKeyRateBucket = oldBucket;
            // Because the properties were bypassed, change notifications are raised by hand for
            // every enabled flag, section status, scenario and key-rate binding, so the UI
            // re-reads the restored values.
            foreach (var property in new[]
            {
                nameof(SolvencyIiEnabled), nameof(InsuranceCapitalStandardEnabled), nameof(BermudaBscrEnabled),
                nameof(NaicRbcEnabled), nameof(LicatEnabled), nameof(MctEnabled), nameof(LicatSectionStatus),
                nameof(MctSectionStatus), nameof(CrossEnabled), nameof(CrossSectionStatus), nameof(LagicEnabled),
                nameof(LagicSectionStatus), nameof(JapanEsrEnabled), nameof(JapanEsrSectionStatus),
                nameof(KoreaKicsEnabled), nameof(KoreaKicsSectionStatus), nameof(TaiwanIcsEnabled),
                nameof(TaiwanIcsSectionStatus), nameof(IcsFamilyEnabled), nameof(HkRbcEnabled),
                nameof(HkRbcSectionStatus), nameof(SgRbcEnabled), nameof(SgRbcSectionStatus), nameof(SstEnabled),
                nameof(SstSectionStatus), nameof(SamEnabled), nameof(SamSectionStatus), nameof(SandPEnabled),
                nameof(SandPSectionStatus), nameof(SolvencyIiSectionStatus),
                nameof(InsuranceCapitalStandardSectionStatus), nameof(NaicRbcSectionStatus),
                nameof(ActiveScenario), nameof(ActiveKeyRateBucket), nameof(IsKeyRateScenario),
                nameof(ActiveScenarioDisplay), nameof(ScenarioChoices), nameof(ScenarioValues)
            })
            {
                RaisePropertyChanged(property);
            }
            Status = $"{label} activation error: {ex.Message}. Previous regime selection retained; retry after correcting the inputs.";
            return false;
        }
        finally
        {
            // Only the latest activation clears the progress text and flag, so an older one
            // finishing late cannot hide a newer one's progress. Default-property notifications
            // are raised in every case.
            if (version == _regimeActivationVersion)
            {
                RegimeActivationText = string.Empty;
                RegimeActivationDetailText = string.Empty;
                IsRegimeActivationInProgress = false;
            }
            RaiseRegimeDefaultProperties();
        }
    }

    /// <summary>
    /// Bumping the counter makes any in-flight SetRegimeEnabledAsync fail its next version check,
    /// so it neither commits results nor rolls back. The progress UI is cleared at once.
    /// </summary>
    private void InvalidateRegimeActivation()
    {
        Interlocked.Increment(ref _regimeActivationVersion);
        RegimeActivationText = string.Empty;
        RegimeActivationDetailText = string.Empty;
        IsRegimeActivationInProgress = false;
    }

    /// <summary>
    /// A thin pass-through to RunCalculator that takes the run as serialized JSON.
    /// </summary>
    private static RunCalculation CalculateDetached(string snapshotJson)
    {
        return RunCalculator.CalculateDetached(snapshotJson);
    }

    /// <summary>
    /// Each curve-build input set keeps only the notes prefixed with its own regime label and a
    /// colon, compared ordinally. For a label "X", the notes "X: a" and "Y: b" keep just "X: a" for
    /// that input set.
    /// </summary>
    private void MergeCurveBuildNotes(IReadOnlyList<string> notes)
    {
        _run.CurveBuild ??= new CurveBuildInputs();
        var changed = false;
        foreach (var inputs in _run.CurveBuild.All())
        {
            var prefix = CurveSources.RegimeLabel(inputs.Regime) + ":";
            var latest = notes.Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            // The notes list is locked while it is compared and replaced. A list that already
            // matches is left alone, and one notification is raised only if some list changed.
            lock (inputs.CalculationNotes)
            {
                if (inputs.CalculationNotes.SequenceEqual(latest, StringComparer.Ordinal))
                    continue;
                inputs.CalculationNotes.Clear();
                inputs.CalculationNotes.AddRange(latest);
                changed = true;
            }
        }
        if (changed)
            RaisePropertyChanged(nameof(CurveBuildChecksText));
    }

    /// <summary>
    /// Forwards to RunCalculator, which copies state the calculation derived from the calculated
    /// assets onto the live ones. The changes map is keyed by an integer and holds sets of strings.
    /// </summary>
    internal static void CopyDerivedAssetState(
        IReadOnlyList<AssetInput> live,
        IReadOnlyList<AssetInput> calculated,
        IReadOnlyDictionary<int, HashSet<string>> changes)
    {
        RunCalculator.CopyDerivedAssetState(live, calculated, changes);
    }

    private async Task RecalculateScenarioAsync()
    {
        // A selector change supersedes any regime Enable/Disable: the activation's committed
        // settings are discarded and its balance-sheet recalculation, if still queued or
        // running, will neither commit results nor restore a rollback afterwards.
        InvalidateRegimeActivation();
        // Each scenario recalculation takes a new generation number. Only the latest one commits
        // its results and clears the progress state.
        var generationVersion = Interlocked.Increment(ref _scenarioCalculationVersion);
        IsScenarioCalculationInProgress = true;
        ScenarioProgressText = $"Calculating {ActiveScenarioDisplay}…";
        Status = $"Recalculating scenario {ActiveScenarioDisplay}…";
        using var busy = BeginBusy(
            "scenario",
            $"Calculating the scenario {ActiveScenarioDisplay}…");
        try
        {
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The snapshot is serialized on the UI thread and deserialized on the pool thread. The
            // engine therefore calculates on a detached copy that later edits to the live run
            // cannot touch.
            var snapshotJson = JsonSerializer.Serialize(Snapshot());

            var package = await Task.Run(() =>
            {
                var detached = JsonSerializer.Deserialize<RunModel>(snapshotJson)
                    ?? throw new InvalidDataException("Could not create a detached scenario-calculation snapshot.");
                return new MimeNo.Engine.SolvencyCalculationEngine()
                    .Calculate(detached);
            });
            // A regime activation or a newer scenario selection bumps the counter. When that has
            // happened, these results are dropped without being applied.
            if (generationVersion != _scenarioCalculationVersion)
            {
                return; // a newer selection or full calculation committed later
            }

            ApplyCalculationPackage(package);
            Status = WithProjectionNotice(CalculatedStatusText());
            busy.Complete();
        }
        catch (Exception ex)
        {
            if (generationVersion == _scenarioCalculationVersion)
            {
                // A scenario that carries no risk of its own (or a shock the selected
                // regime rejects, such as a level trigger for NAIC) may fail with its
                // capital — yet the balance sheet projects for it, and the selector must
                // say so. The calculated results stay, re-titled for the scenario that
                // produced them; the shown figures goes Not Applicable in the regimes
                // that carry no capital of their own. The full-width warning line says
                // what could not be calculated and for which scenario.
                var rejected = ActiveScenarioDisplay;
                // RestoreResultsScenario returns false when no results exist yet. In that case
                // only the raw error is shown, because there is no earlier scenario to fall back
                // to.
                var restored = RestoreResultsScenario();
                Status = restored
                    ? $"Scenario calculation error: {ex.Message.TrimEnd('.')}. " +
                      $"{rejected} could not be calculated; the results and the selector stay on {ResultsScenarioDisplay}."
                    : "Scenario calculation error: " + ex.Message;
            }
        }
        finally
        {
            // The progress flag is cleared only by the latest generation, so a newer calculation's
            // indicator stays visible.
            if (generationVersion == _scenarioCalculationVersion)
            {
                ScenarioProgressText = string.Empty;
                IsScenarioCalculationInProgress = false;
            }
        }
    }

    /// <summary>
    /// A scenario with no numbers of its own stays in the selector — it is a real selection
    /// the user made — but with the inputs it carries, the results, the terminal regime
    /// flows and the Cash Flows dialog keep showing the scenario that produced them. Their
    /// titles and the shown figures go Not Applicable the way the regimes whose results
    /// could not be calculated go. A key-rate scenario takes the bucket of its results (or
    /// none); anything else keeps the current bucket.
    /// </summary>
    private bool RestoreResultsScenario()
    {
        // Without a previous calculation package there is nothing to fall back to, and the
        // selection is left as it is.
        var package = _lastCalculationPackage;
        if (package is null)
        {
            return false;
        }

        // A blank scenario in the results summary is treated as "Base". For a key-rate scenario
        // the bucket comes from the results, or is empty if the results have none. For example, a
        // summary scenario of "" becomes "Base", which is not key-rate, so the current bucket is
        // kept.
        var scenario = string.IsNullOrWhiteSpace(package.Summary.ActiveScenario)
            ? "Base"
            : package.Summary.ActiveScenario;
        var bucket = CashflowScenarios.IsKeyRate(scenario)
            ? package.Summary.ActiveKeyRateBucket ?? string.Empty
            : _run.ActiveKeyRateBucket;
        // The values are written straight into the run, bypassing the property setters, so the
        // scenario selection's own recalculation path is not started. Notifications are then
        // raised by hand so the bound selector and results titles update.
        _run.ActiveScenario = scenario;
        _run.ActiveKeyRateBucket = bucket;
        foreach (var property in new[]
        {
            nameof(ActiveScenario), nameof(ActiveKeyRateBucket), nameof(IsKeyRateScenario),
            nameof(ActiveScenarioDisplay), nameof(IsKeyRateScenarioSelectionEnabled)
        })
        {
            RaisePropertyChanged(property);
        }
        RaiseResultsScenarioChanged();
        return true;
    }
}
