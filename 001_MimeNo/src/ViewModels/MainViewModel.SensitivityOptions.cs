/*
 * Holds the view-model state for sensitivity runs, t=0 market stresses, user-built tailored
 * stresses and cached projection results. Projection results are kept in `_projectionPackages`,
 * keyed by scenario id, and copied into bound collections for display.
 * `InvalidateProjectionResults` drops that cache, cancels any running projection and resets the
 * progress readouts. `CreateSensitivityRunOptions` turns the user's selections into run requests,
 * and writes each market-stress magnitude into `_run.MarketStressSettings` on the way. Tailored
 * stresses are two linked lists, definitions and components, joined by a stress id compared
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Automation;
using MimeNo.Services;
using MimeNo.Optimiser;
using MimeNo.Engine.Explanations;
using ClosedXML.Excel;

namespace MimeNo.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
    {
        /// <summary>
        /// Returns the cached package for the selected scenario when there is one, and otherwise
        /// builds a new package from copies of the bound display collections. The copies come from
        /// `ToList`, so later edits to those collections do not change the lists in the returned
        /// package.
        /// </summary>
        public ProjectionScenarioPackage CurrentProjectionPackage()
        {
            var selected = SelectedProjectionScenario;
            // Uses the selected scenario object's id and falls back to
            // `SelectedProjectionScenarioId` when no scenario object is selected.
            var id = selected?.ScenarioId ?? SelectedProjectionScenarioId;
            // A blank or whitespace id never looks in the cache and goes straight to the fallback
            // package.
            if (!string.IsNullOrWhiteSpace(id) && _projectionPackages.TryGetValue(id, out var package)) return package;
            // In the fallback, `ScenarioName` takes the bare id when no scenario object is
            // selected; for example, selected null and id "S1" give both `ScenarioId` and
            // `ScenarioName` of "S1".
            return new ProjectionScenarioPackage
            {
                ScenarioId = selected?.ScenarioId ?? SelectedProjectionScenarioId,
                ScenarioName = selected?.Name ?? SelectedProjectionScenarioId,
                ReportingCurrency = ReportingCurrency,
                ValuationDate = ValuationDate,
                Years = ProjectionScenarioYears.ToList(),
                Allocations = ProjectionAllocations.ToList(),
                Curves = ProjectionCurveResults.ToList(),
                NaicProjectionComponents = NaicProjectionComponentResults.ToList(),
                NaicProjectionFormulaComponents = NaicProjectionFormulaComponentResults.ToList(),
                NaicProjectionStatutoryLines = NaicProjectionStatutoryLineResults.ToList(),
                NaicProjectionCapitalChanges = NaicProjectionCapitalChangeResults.ToList(),
                FxOverlayProjection = ProjectionFxOverlayResults.ToList(),
                Warnings = ProjectionWarnings.ToList(),
                Notes = ProjectionNotes.ToList()
            };
        }
        /// <summary>
        /// The package is registered with `ProjectionExplainer` first, and then each of the ten
        /// bound result collections is refilled from the matching list in the package.
        /// </summary>
        private void ApplyProjectionPackage(ProjectionScenarioPackage projection)
        {
            ProjectionExplainer.Register(projection);
            ReplaceCollection(ProjectionScenarioYears, projection.Years);
            ReplaceCollection(ProjectionAllocations, projection.Allocations);
            ReplaceCollection(ProjectionCurveResults, projection.Curves);
            ReplaceCollection(ProjectionFxOverlayResults, projection.FxOverlayProjection);
            ReplaceCollection(NaicProjectionComponentResults, projection.NaicProjectionComponents);
            ReplaceCollection(NaicProjectionFormulaComponentResults, projection.NaicProjectionFormulaComponents);
            ReplaceCollection(NaicProjectionStatutoryLineResults, projection.NaicProjectionStatutoryLines);
            ReplaceCollection(NaicProjectionCapitalChangeResults, projection.NaicProjectionCapitalChanges);
            ReplaceCollection(ProjectionWarnings, projection.Warnings);
            ReplaceCollection(ProjectionNotes, projection.Notes);
        }

        /// <summary>
        /// Shows the cached package for the scenario if one exists; otherwise it empties the same
        /// ten collections that `ApplyProjectionPackage` fills, so no results from an earlier
        /// scenario stay on screen.
        /// </summary>
        private void ShowCachedProjectionOrClear(string scenarioId)
        {
            if (_projectionPackages.TryGetValue(scenarioId, out var projection)) { ApplyProjectionPackage(projection); return; }
            ProjectionScenarioYears.Clear(); ProjectionAllocations.Clear(); ProjectionCurveResults.Clear(); ProjectionFxOverlayResults.Clear();
            NaicProjectionComponentResults.Clear(); NaicProjectionFormulaComponentResults.Clear(); NaicProjectionStatutoryLineResults.Clear(); NaicProjectionCapitalChangeResults.Clear();
            ProjectionWarnings.Clear(); ProjectionNotes.Clear();
        }
        /// <summary>
        /// Adds the pending projection notice to a status only once and then clears it. For
        /// example, status "Ready" with notice "N" returns "Ready N", and the next call returns
        /// just "Ready".
        /// </summary>
        private string WithProjectionNotice(string status)
        {
            if (string.IsNullOrEmpty(_pendingProjectionNotice)) return status;
            var notice = _pendingProjectionNotice; _pendingProjectionNotice = string.Empty; return status + " " + notice;
        }
        /// <summary>
        /// Discards every cached and displayed projection result and stops any run in progress. A
        /// notice is set only when there was something to lose, meaning a run in progress or
        /// existing results.
        /// </summary>
        private void InvalidateProjectionResults(bool recalculated = false)
        {
            var wasRunning = IsProjectionCalculationInProgress;
            var hadResults = _projectionPackages.Count > 0 || ProjectionScenarioYears.Count > 0;
            if (wasRunning || hadResults)
            {
                // A running projection always gets the stopped notice; otherwise the
                // `recalculated` flag decides. For example, not running, two cached packages and
                // `recalculated` true give `ProjectionRecalculatedNotice`. The notice is shown at
                // once and also kept for `WithProjectionNotice` to add to the next status.
                _pendingProjectionNotice = wasRunning ? ProjectionStoppedNotice : recalculated ? ProjectionRecalculatedNotice : ProjectionClearedNotice;
                Status = _pendingProjectionNotice;
            }
            // The projection version counter is advanced with `Interlocked`, so the increment is
            // atomic even if other threads read or advance the counter. This happens before the
            // token is cancelled.
            Interlocked.Increment(ref _projectionCalculationVersion);
            _projectionCancellation?.Cancel();
            // Clears the per-scenario cache, so `CurrentProjectionPackage` and
            // `ShowCachedProjectionOrClear` find nothing until new packages are stored.
            _projectionPackages.Clear();
            // Stop the projection stopwatch and timing readout so a
            // stopped/recalculated projection never leaves a stale
            // "Elapsed …" figure behind alongside the fresh
            // "Projection results cleared …" notice.
            _projectionElapsedTimer.Stop();
            ProjectionTimingText = string.Empty;
            // The same clean slate applies to the progress figure: like
            // timing, a fresh run should never begin from (or display) a
            // leftover "Scenario computed …/…" reading.
            ProjectionProgressText = string.Empty;
            // Both progress bars return to 0 of 1, and the work bar to indeterminate, before the
            // next run sets real totals.
            ProjectionProgressValue = 0;
            ProjectionProgressMaximum = 1;
            ProjectionWorkProgressValue = 0;
            ProjectionWorkProgressMaximum = 1;
            ProjectionWorkProgressIsIndeterminate = true;
            // The in-progress flag is lowered before the display collections are emptied.
            IsProjectionCalculationInProgress = false;
            ProjectionScenarioYears.Clear(); ProjectionAllocations.Clear(); ProjectionCurveResults.Clear(); ProjectionFxOverlayResults.Clear();
            NaicProjectionComponentResults.Clear(); NaicProjectionFormulaComponentResults.Clear(); NaicProjectionStatutoryLineResults.Clear(); NaicProjectionCapitalChangeResults.Clear();
            ProjectionWarnings.Clear(); ProjectionNotes.Clear();
        }

        /// <summary>
        /// Brings the ViewModel to a deterministic, quiescent state for application shutdown.
        /// Every in-flight background unit (sensitivity recalculation, outer recalculation, projection)
        /// is cancelled and its completion invalidated, so late continuations cannot mutate collections
        /// while DI disposal is underway.
        /// </summary>
        public void PrepareForShutdown()
        {
            // Invalidate the regime monitor first so a late continuation cannot
            // write its state onto a MainViewModel that is about to be disposed.
            InvalidateRegimeActivation();
            // Advances the version counter of each background stream in turn (scenario, then
            // projection, then recalculation), in the same way `InvalidateProjectionResults` does
            // for projections.
            Interlocked.Increment(ref _scenarioCalculationVersion);
            StopSensitivity();
            Interlocked.Increment(ref _projectionCalculationVersion);
            _projectionCancellation?.Cancel();
            Interlocked.Increment(ref _recalculationVersion);
            IsRecalculationInProgress = false;
            // Unlike `InvalidateProjectionResults`, shutdown resets only timers, texts and flags.
            // It leaves the projection cache and result collections as they are.
            _projectionElapsedTimer.Stop();
            ScenarioProgressText = string.Empty;
            ProjectionProgressText = string.Empty;
            ProjectionTimingText = string.Empty;
            IsScenarioCalculationInProgress = false;
            IsProjectionCalculationInProgress = false;
            // The import flag is cleared through `SetImportInProgress` rather than set directly,
            // so whatever that method updates alongside it also resets.
            SetImportInProgress(false);
        }

        /// <summary>
        /// Builds the request list in a fixed order: plain interest-rate scenarios, then selected
        /// market stresses, then tailored stresses, then key-rate shocks. Invalid input throws
        /// `InvalidDataException`. Magnitudes of market stresses checked before a later failure
        /// have already been written into `_run.MarketStressSettings`.
        /// </summary>
        public SensitivityRunOptions CreateSensitivityRunOptions()
        {
            var options = new SensitivityRunOptions();
            foreach (var item in SensitivityScenarioOptions.Where(x => x.IsSelected))
                options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = item.Scenario });

            foreach (var item in MarketStressScenarioOptions.Where(x => x.IsSelected))
            {
                // NaN, infinities and negative values are rejected; zero is allowed here, unlike
                // the key-rate check below.
                if (!double.IsFinite(item.Magnitude) || item.Magnitude < 0)
                    throw new InvalidDataException($"Market-stress magnitude for '{item.Label}' must be a finite non-negative number.");
                // Copies the option's magnitude into the run settings so the run uses the size
                // shown in the list.
                ApplyMarketStressMagnitude(item);
                options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = item.Scenario });
            }

            // Include each enabled tailored scenario that is flagged RunInSensitivity, so it appears in the bulk run and can be exported.
            foreach (var stress in TailoredMarketStresses.Where(x => x.Enabled && x.RunInSensitivity))
                options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = CashflowScenarios.Tailored(stress.Id) });

            // Each key-rate row can add zero, one or two requests, one for each direction that is
            // ticked.
            foreach (var item in SensitivityKeyRateOptions)
            {
                // Rows with neither direction ticked are skipped before validation, so a bad
                // magnitude on an unticked row never raises.
                if (!item.RunUp && !item.RunDown)
                    continue;
                // Zero is rejected here, unlike market-stress magnitudes.
                if (!double.IsFinite(item.ShockMagnitudeBp) || item.ShockMagnitudeBp <= 0)
                    throw new InvalidDataException($"Key-rate shock magnitude for bucket '{item.Bucket.Name}' must be a positive finite number of basis points.");
                var magnitude = Math.Abs(item.ShockMagnitudeBp);
                // The scenario name stays "KeyRate+1bp" or "KeyRate-1bp" whatever the size; the
                // real size travels in `KeyRateShockBp`. For example, bucket "10Y" at 25 bp with
                // both directions ticked gives two requests, each carrying 25.
                if (item.RunUp)
                    options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = "KeyRate+1bp", KeyRateBucket = item.Bucket.Name, KeyRateShockBp = magnitude });
                if (item.RunDown)
                    options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = "KeyRate-1bp", KeyRateBucket = item.Bucket.Name, KeyRateShockBp = magnitude });
            }

            // Throws only when no source above added a request; an empty selection therefore never
            // reaches the engine.
            if (options.Scenarios.Count == 0)
                throw new InvalidDataException("Select at least one interest-rate scenario, t=0 market stress or key-rate shock before recalculating.");

            return options;
        }

        /// <summary>
        /// Sets the ticked state of every plain interest-rate scenario at once.
        /// </summary>
        public void SetAllSensitivityScenarioSelections(bool selected)
        {
            foreach (var item in SensitivityScenarioOptions) item.IsSelected = selected;
        }

        /// <summary>
        /// Sets the ticked state of every market-stress option at once; magnitudes are not touched.
        /// </summary>
        public void SetAllMarketStressSelections(bool selected)
        {
            foreach (var item in MarketStressScenarioOptions) item.IsSelected = selected;
        }

        /// <summary>
        /// For key-rate rows, "selected" means both direction flags; shock sizes stay as they are.
        /// </summary>
        public void SetAllKeyRateSensitivitySelections(bool selected)
        {
            foreach (var item in SensitivityKeyRateOptions)
            {
                item.RunUp = selected;
                item.RunDown = selected;
            }
        }

        /// <summary>
        /// Rebuilds all three option lists from scratch. There are five fixed interest-rate
        /// scenarios and eleven market stresses, whose starting magnitudes are read from the
        /// current `_run.MarketStressSettings`. There is one key-rate row per bucket, ordered by
        /// `FromYears`, with both directions ticked at 1 bp.
        /// </summary>
        private void ResetSensitivityRunSelection()
        {
            SensitivityScenarioOptions.Clear();
            SensitivityScenarioOptions.Add(new SensitivityScenarioOption("Base", "Base", "Unstressed balance sheet used as the comparison for sensitivities."));
            SensitivityScenarioOptions.Add(new SensitivityScenarioOption("Parallel+1bp", "Parallel +1bp", "Parallel +1 basis-point shift to the relevant Base curves."));
            SensitivityScenarioOptions.Add(new SensitivityScenarioOption("Parallel-1bp", "Parallel -1bp", "Parallel -1 basis-point shift to the relevant Base curves."));
            SensitivityScenarioOptions.Add(new SensitivityScenarioOption("Parallel+100bp", "Parallel +100bp", "Parallel +100 basis-point shift to the relevant Base curves."));
            SensitivityScenarioOptions.Add(new SensitivityScenarioOption("Parallel-100bp", "Parallel -100bp", "Parallel -100 basis-point shift to the relevant Base curves."));
            MarketStressScenarioOptions.Clear();
            // Every market stress is added through `AddMarketStressOption` so that its magnitude
            // edits are watched. The two severe all-credit stresses start unticked; the other nine
            // start ticked.
            AddMarketStressOption("Credit spread widening", "Severe all-credit widening", "Simultaneous parallel widening across government bonds, corporates/loans, mortgages and spread-linked derivatives. This is deliberately more severe than the published separate spread sensitivities and is not directly comparable with any one disclosure row.", _run.MarketStressSettings.CreditSpreadWideningBp, "bp", isSelected: false);
            AddMarketStressOption("Credit spread widening — AAA government", "AAA government + spread", "Disclosure-style t=0 spread widening for AAA government/public-sector assets only. Only the government component of the dynamic VA reference portfolio moves; corporate credit hedges and mortgage hedges do not move.", _run.MarketStressSettings.GovernmentAaaSpreadWideningBp, "bp", isSelected: true);
            AddMarketStressOption("Credit spread widening — AA and lower government", "AA & lower government + spread", "Disclosure-style t=0 spread widening for AA-and-lower government/public-sector assets only. Only the government component of the dynamic VA reference portfolio moves.", _run.MarketStressSettings.GovernmentOtherSpreadWideningBp, "bp", isSelected: true);
            AddMarketStressOption("Credit spread widening — corporates", "Corporate + spread", "Disclosure-style t=0 spread widening for corporate bonds, covered/subordinated bonds, ABS and non-mortgage loans. Corporate CDS hedges move with the exposure and only the corporate VA reference component is translated.", _run.MarketStressSettings.CorporateSpreadWideningBp, "bp", isSelected: true);
            AddMarketStressOption("Credit spread widening — mortgages", "Mortgage + spread", "Disclosure-style t=0 spread widening for mortgage assets. Mortgage-linked spread hedges move, but the VA does not: mortgages are outside the reference portfolio used for the published VA offset.", _run.MarketStressSettings.MortgageSpreadWideningBp, "bp", isSelected: true);
            AddMarketStressOption("Credit spread narrowing", "Severe all-credit narrowing", "Simultaneous t=0 narrowing across all fixed-income spread buckets. Retained for economic stress testing rather than disclosure comparison.", _run.MarketStressSettings.CreditSpreadNarrowingBp, "bp", isSelected: false);
            AddMarketStressOption("Equity down", "Equity level down", "Relative t=0 fall in direct equity/private-equity values, equity portions of look-through funds, equity-linked structured-note spots and equity derivative underlyings.", _run.MarketStressSettings.EquityDownPercent, "%", isSelected: true);
            AddMarketStressOption("Equity volatility up", "Equity volatility up", "Absolute increase in implied volatility for directly modelled equity options and equity-linked structured notes. Enter volatility points: 10 means 20% becomes 30%.", _run.MarketStressSettings.EquityVolatilityUpPoints, "vol pts", isSelected: true);
            AddMarketStressOption("Interest-rate volatility up", "Interest-rate volatility up", "Absolute increase in implied volatility for swaptions (and any vanilla option explicitly tagged with Interest rate underlying risk). Enter volatility points: 10 means 20% becomes 30%; a normal swaption volatility rises by the points × its forward swap rate.", _run.MarketStressSettings.InterestRateVolatilityUpPoints, "vol pts", isSelected: true);
            AddMarketStressOption("FX up", "FX — foreign currencies strengthen", "Relative t=0 strengthening of every non-reporting currency versus the reporting currency. Existing linked FX forwards/XCCY swaps and synthetic overlay top-ups remain at their pre-stress hedge notionals, so this is a direct test of hedge effectiveness rather than an after-the-fact rebalance.", _run.MarketStressSettings.FxUpPercent, "%", isSelected: true);
            AddMarketStressOption("FX down", "FX — foreign currencies weaken", "Relative t=0 weakening of every non-reporting currency versus the reporting currency. Existing linked FX forwards/XCCY swaps and synthetic overlay top-ups remain at their pre-stress hedge notionals.", _run.MarketStressSettings.FxDownPercent, "%", isSelected: true);
            SensitivityKeyRateOptions.Clear();
            foreach (var item in KeyRateBuckets.OrderBy(x => x.FromYears))
                SensitivityKeyRateOptions.Add(new KeyRateSensitivityOption(item) { RunUp = true, RunDown = true, ShockMagnitudeBp = 1 });
            // The three collection properties are announced as changed after all are rebuilt.
            RaisePropertyChanged(nameof(SensitivityScenarioOptions)); RaisePropertyChanged(nameof(MarketStressScenarioOptions)); RaisePropertyChanged(nameof(SensitivityKeyRateOptions));
        }

        /// <summary>
        /// Wires the change handler before the option joins the list, so an edit made through the
        /// list is always handled.
        /// </summary>
        private void AddMarketStressOption(string scenario, string label, string description, double magnitude, string unit, bool isSelected = true)
        {
            var item = new MarketStressSensitivityOption(scenario, label, description, magnitude, unit, isSelected);
            item.PropertyChanged += MarketStressOption_PropertyChanged;
            MarketStressScenarioOptions.Add(item);
        }

        /// <summary>
        /// Reacts only to `Magnitude` changes on a market-stress option. A non-finite or negative
        /// value is ignored and leaves the settings unchanged; `CreateSensitivityRunOptions` will
        /// still reject it later.
        /// </summary>
        private void MarketStressOption_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not MarketStressSensitivityOption item || e.PropertyName != nameof(MarketStressSensitivityOption.Magnitude)) return;
            if (!double.IsFinite(item.Magnitude) || item.Magnitude < 0) return;
            ApplyMarketStressMagnitude(item);
            // The active scenario display is refreshed. The scenario is recalculated only when
            // this option is the active scenario (compared without regard to case); other
            // scenarios wait for the next run.
            RaisePropertyChanged(nameof(ActiveScenarioDisplay));
            // Keep Base/Shock/Tailored prices aligned with the configured t=0 instrument valuations.
            // Active named scenarios retain their cached batch disclosure until the next deliberate run.
            if (ActiveScenario.Equals(item.Scenario, StringComparison.OrdinalIgnoreCase)) RecalculateScenarioAsync();
        }

        /// <summary>
        /// Maps an option's scenario key to the matching field in `_run.MarketStressSettings`. Keys
        /// must match the strings used in `ResetSensitivityRunSelection`, including the dash,
        /// though case is ignored. An unknown key changes nothing. For example, "equity down" at 30
        /// sets `EquityDownPercent` to 30.
        /// </summary>
        private void ApplyMarketStressMagnitude(MarketStressSensitivityOption item)
        {
            var magnitude = Math.Abs(item.Magnitude);
            if (item.Scenario.Equals("Credit spread widening", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.CreditSpreadWideningBp = magnitude;
            else if (item.Scenario.Equals("Credit spread widening — AAA government", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.GovernmentAaaSpreadWideningBp = magnitude;
            else if (item.Scenario.Equals("Credit spread widening — AA and lower government", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.GovernmentOtherSpreadWideningBp = magnitude;
            else if (item.Scenario.Equals("Credit spread widening — corporates", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.CorporateSpreadWideningBp = magnitude;
            else if (item.Scenario.Equals("Credit spread widening — mortgages", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.MortgageSpreadWideningBp = magnitude;
            else if (item.Scenario.Equals("Credit spread narrowing", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.CreditSpreadNarrowingBp = magnitude;
            else if (item.Scenario.Equals("Equity down", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.EquityDownPercent = magnitude;
            else if (item.Scenario.Equals("Equity volatility up", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.EquityVolatilityUpPoints = magnitude;
            else if (item.Scenario.Equals("Interest-rate volatility up", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.InterestRateVolatilityUpPoints = magnitude;
            else if (item.Scenario.Equals("FX up", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.FxUpPercent = magnitude;
            else if (item.Scenario.Equals("FX down", StringComparison.OrdinalIgnoreCase)) _run.MarketStressSettings.FxDownPercent = magnitude;
        }

        // ---------- Tailored market stresses -------------------------------------------------
        public void SetAllTailoredMarketStressSelections(bool selected)
        { foreach (var item in TailoredMarketStresses.Where(x => x.Enabled)) item.RunInSensitivity = selected; }

        /// <summary>
        /// Creates a tailored stress that is enabled and included in sensitivity runs, with one
        /// default component: credit spread widening of 100 at sequence 1. The name uses the
        /// current count, so with two stresses present it becomes "Tailored stress 3".
        /// </summary>
        public void AddTailoredMarketStress()
        {
            var id = NextTailoredStressId();
            var definition = new TailoredMarketStressInput { Id = id, Name = $"Tailored stress {TailoredMarketStresses.Count + 1}", Enabled = true, RunInSensitivity = true, Description = "User-defined combined t=0 market stress." };
            // The definition gets both the general subscription and the tailored-definition
            // handler. The handler is what clears sensitivity results and refreshes the scenario
            // lists when the definition changes.
            TailoredMarketStresses.Add(definition); Subscribe(definition); SubscribeTailoredDefinition(definition);
            var component = new TailoredMarketStressComponentInput { StressId = id, Sequence = 1, StressType = "Credit spread widening", Magnitude = 100 };
            TailoredMarketStressComponents.Add(component); Subscribe(component);
            // Selecting the new stress refreshes the component list shown beside it, through the
            // property setter.
            SelectedTailoredMarketStress = definition;
            NotifyTailoredStressStructureChanged();
        }

        /// <summary>
        /// Copies the selected stress under a new id and copies its components with the same
        /// sequence numbers, types, magnitudes, buckets and notes. Does nothing when no stress is
        /// selected.
        /// </summary>
        public void CopySelectedTailoredMarketStress()
        {
            if (SelectedTailoredMarketStress == null) return;
            var source = SelectedTailoredMarketStress; var id = NextTailoredStressId();
            var copy = new TailoredMarketStressInput { Id = id, Name = source.Name + " copy", Enabled = source.Enabled, RunInSensitivity = source.RunInSensitivity, Description = source.Description, Notes = source.Notes };
            TailoredMarketStresses.Add(copy); Subscribe(copy); SubscribeTailoredDefinition(copy);
            // The source components are copied to a list with `ToList` before the loop, because
            // the loop adds to the same collection it reads from.
            foreach (var item in TailoredMarketStressComponents.Where(x => x.StressId.Equals(source.Id, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Sequence).ToList())
            {
                var component = new TailoredMarketStressComponentInput { StressId = id, Sequence = item.Sequence, StressType = item.StressType, Magnitude = item.Magnitude, KeyRateBucket = item.KeyRateBucket, Notes = item.Notes };
                TailoredMarketStressComponents.Add(component); Subscribe(component);
            }
            SelectedTailoredMarketStress = copy;
            NotifyTailoredStressStructureChanged();
        }

        /// <summary>
        /// Removes the selected stress together with every component that has its id. If the active
        /// valuation scenario was that tailored stress, it falls back to "Base". Selection then
        /// moves to the first remaining stress, or null when none is left.
        /// </summary>
        public void RemoveSelectedTailoredMarketStress()
        {
            if (SelectedTailoredMarketStress == null) return;
            var removed = SelectedTailoredMarketStress;
            // The matching components are copied to a list before removal, so the loop does not
            // enumerate the collection it removes from.
            foreach (var item in TailoredMarketStressComponents.Where(x => x.StressId.Equals(removed.Id, StringComparison.OrdinalIgnoreCase)).ToList()) TailoredMarketStressComponents.Remove(item);
            TailoredMarketStresses.Remove(removed);
            if (CashflowScenarios.IsTailored(ActiveScenario) && CashflowScenarios.TailoredId(ActiveScenario).Equals(removed.Id, StringComparison.OrdinalIgnoreCase))
                ActiveScenario = "Base";
            SelectedTailoredMarketStress = TailoredMarketStresses.FirstOrDefault();
            NotifyTailoredStressStructureChanged();
        }

        /// <summary>
        /// Adds a default component to the selected stress, numbered one past the highest existing
        /// sequence. Gaps are kept: sequences 1 and 3 give 4, and no components give 1.
        /// </summary>
        public void AddTailoredMarketStressComponent()
        {
            if (SelectedTailoredMarketStress == null) return;
            var existing = TailoredMarketStressComponents.Where(x => x.StressId.Equals(SelectedTailoredMarketStress.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            var component = new TailoredMarketStressComponentInput { StressId = SelectedTailoredMarketStress.Id, Sequence = existing.Count == 0 ? 1 : existing.Max(x => x.Sequence) + 1, StressType = "Credit spread widening", Magnitude = 100 };
            TailoredMarketStressComponents.Add(component); Subscribe(component); RefreshSelectedTailoredMarketStressComponents();
            NotifyTailoredStressStructureChanged();
        }

        /// <summary>
        /// A null argument is ignored. Removal leaves the other components' sequence numbers
        /// unchanged, so gaps may remain.
        /// </summary>
        public void RemoveTailoredMarketStressComponent(TailoredMarketStressComponentInput? component)
        {
            if (component == null) return;
            TailoredMarketStressComponents.Remove(component); RefreshSelectedTailoredMarketStressComponents();
            NotifyTailoredStressStructureChanged();
        }

        /// <summary>
        /// Called after edits are committed, this refreshes the listed components and summary. Any
        /// active tailored scenario is recalculated, not only the one being edited.
        /// </summary>
        public void TailoredMarketStressInputsCommitted()
        {
            RefreshSelectedTailoredMarketStressComponents();
            NotifyTailoredStressStructureChanged();
            // If the Tailored valuation scenario is active, a rate/OAS/FX component edit changes the
            // standalone cash flows and must therefore refresh immediately, just like a direct stress magnitude.
            if (CashflowScenarios.IsTailored(ActiveScenario)) RecalculateScenarioAsync();
        }

        /// <summary>The tailored stress being edited; its components are listed beside it.</summary>
        public TailoredMarketStressInput? SelectedTailoredMarketStress
        {
            // Returns the stress whose components `RefreshSelectedTailoredMarketStressComponents`
            // lists.
            get => _selectedTailoredMarketStress;
            set
            {
                // Compares by reference, so choosing the same object again raises nothing and
                // skips the refresh.
                if (ReferenceEquals(_selectedTailoredMarketStress, value)) return;
                _selectedTailoredMarketStress = value!;
                RaisePropertyChanged(nameof(SelectedTailoredMarketStress));
                RefreshSelectedTailoredMarketStressComponents();
            }
        }

        /// <summary>The kinds of market stress a tailored stress can combine.</summary>
        public IReadOnlyList<string> TailoredStressTypes => TailoredMarketStressTypes.All;

        /// <summary>The selected stress in one line: its name, whether it is on, and its components in order.</summary>
        public string SelectedTailoredMarketStressSummary => SelectedTailoredMarketStress is not { } stress
            ? "Select or add a tailored stress."
            : $"{stress.Name} ({stress.Id}, {(stress.Enabled ? "enabled" : "disabled")}): "
              + (SelectedTailoredMarketStressComponents.Count == 0
                  ? "no components."
                  : string.Join("; ", SelectedTailoredMarketStressComponents.Select(c => $"{c.Sequence}. {c.StressType} {c.Magnitude:G6} {c.Unit}".TrimEnd())) + ".");

        /// <summary>
        /// Refills the displayed component list with the selected stress's components, ordered by
        /// `Sequence`. It also raises the summary because the summary text is built from this list.
        /// With no selection the list stays empty.
        /// </summary>
        private void RefreshSelectedTailoredMarketStressComponents()
        {
            SelectedTailoredMarketStressComponents.Clear();
            if (SelectedTailoredMarketStress != null)
                foreach (var item in TailoredMarketStressComponents.Where(x => x.StressId.Equals(SelectedTailoredMarketStress.Id, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Sequence))
                    SelectedTailoredMarketStressComponents.Add(item);
            RaisePropertyChanged(nameof(SelectedTailoredMarketStressComponents));
            RaisePropertyChanged(nameof(SelectedTailoredMarketStressSummary));
        }

        /// <summary>
        /// Returns the first free id from TMS001 upward, comparing without regard to case. The
        /// format gives three digits up to 999, then more, so i = 1000 gives "TMS1000". For
        /// example, with TMS001 and TMS003 taken, the result is TMS002. A GUID-based id is used
        /// only if every number from 1 to 9999 is taken.
        /// </summary>
        private string NextTailoredStressId()
        {
            var ids = TailoredMarketStresses.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < 10000; i++) { var candidate = $"TMS{i:000}"; if (!ids.Contains(candidate)) return candidate; }
            return "TMS" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription, even when this is
        /// called more than once for the same definition.
        /// </summary>
        private void SubscribeTailoredDefinition(TailoredMarketStressInput definition)
        {
            definition.PropertyChanged -= TailoredDefinition_PropertyChanged;
            definition.PropertyChanged += TailoredDefinition_PropertyChanged;
        }

        /// <summary>
        /// Any property change on a tailored definition refreshes the scenario lists, the active
        /// scenario display and the summary, and clears sensitivity results. Disabling the tailored
        /// stress that is the active scenario switches the active scenario back to "Base".
        /// </summary>
        private void TailoredDefinition_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not TailoredMarketStressInput definition) return;
            RaisePropertyChanged(nameof(ScenarioValues)); RaisePropertyChanged(nameof(ScenarioChoices));
            RaisePropertyChanged(nameof(ActiveScenarioDisplay)); RaisePropertyChanged(nameof(SelectedTailoredMarketStressSummary));
            ClearSensitivityResults();
            if (e.PropertyName == nameof(TailoredMarketStressInput.Enabled) && !definition.Enabled &&
                CashflowScenarios.IsTailored(ActiveScenario) && CashflowScenarios.TailoredId(ActiveScenario).Equals(definition.Id, StringComparison.OrdinalIgnoreCase))
                ActiveScenario = "Base";
        }
    }
}
