/*
 * Handles three jobs for the main window: saving S&P list edits back into the run and rebuilding
 * their parameter sections; running sensitivity scenarios on a worker thread with progress,
 * cancellation and a check for stale results; and switching, publishing and editing the Singapore
 * RBC 2 overlay. A sensitivity run serializes Snapshot() to JSON. It deserializes that JSON on the
 * worker and hands the copy to the engine, then replaces the bound collections on the UI thread.
 * The shared counter _sensitivityCalculationVersion lets each step ignore work from a run that a
 * newer run or a stop has superseded. SG RBC results are stored into _lastCalculationPackage and
 * then copied into the bound collections by PublishSgRbc.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MimeNo.Automation;
using MimeNo.Core;
using MimeNo.Engine;
using MimeNo.Optimiser;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
    {
        /// <summary>
        /// Copies the bound S&amp;P editing collections into the run's S&amp;P inputs. Non-life
        /// lines are saved only when they have a line name or a non-zero premium or reserve: a row
        /// with a blank name and both amounts 0 is dropped, while a blank-named row with NetPremium
        /// 5 is kept. Economic risk groups without a country are dropped. The other lists are
        /// copied whole.
        /// </summary>
        private void WriteSandPParameterLists()
        {
            var run = _run;
            // The assignment inside ?? both creates the inputs and stores them on the run, so the
            // writes below are not lost when SandP was null.
            var sandP = run.SandP ?? (run.SandP = new SandPInputs());
            sandP.FactorOverrides = _sandPFactorOverrides.ToList();
            sandP.Assets = _sandPAssetLines.ToList();
            sandP.Liabilities = _sandPLiabilityLines.ToList();
            sandP.Trades = _sandPTradeLines.ToList();
            sandP.NonLifeLines = _sandPNonLifeLines
                .Where(x => !string.IsNullOrWhiteSpace(x.Line) || x.NetPremium != 0 || x.NetReserves != 0)
                .ToList();
            sandP.EconomicRiskGroups = _sandPEconomicRiskGroups
                .Where(x => !string.IsNullOrWhiteSpace(x.Country))
                .ToList();
        }

        /// <summary>
        /// Each previous section is detached before the catalog builds new sections over the same
        /// live S&amp;P collections and the SandPFactors list.
        /// </summary>
        private void RefreshSandPParameters(RunModel run)
        {
            foreach (var section in _sandPParameterSections)
                section.Detach();
            SandPParameterSections = RegimeParameterCatalog.SandP(run,
                new SandPParameterLists(_sandPFactorOverrides, _sandPAssetLines,
                    _sandPLiabilityLines, _sandPTradeLines, _sandPNonLifeLines,
                    _sandPEconomicRiskGroups),
                SandPFactors);
        }

        public double SensitivityProgressValue
        {
            get => _sensitivityProgressValue;
            private set => SetProperty(ref _sensitivityProgressValue, value);
        }

        public double SensitivityProgressMaximum
        {
            get => _sensitivityProgressMaximum;
            // The maximum is kept at 1 or more, so a run with no scenarios or a report with Total
            // 0 stores 1 rather than 0.
            private set => SetProperty(ref _sensitivityProgressMaximum, Math.Max(1, value));
        }

        public bool SensitivityProgressIsIndeterminate
        {
            get => _sensitivityProgressIsIndeterminate;
            private set => SetProperty(ref _sensitivityProgressIsIndeterminate, value);
        }

        public bool IsSensitivityResultStale
        {
            get => _isSensitivityResultStale;
            private set
            {
                // SetProperty returns false when the value is unchanged, so the two dependent
                // notes are raised only on a real change.
                if (!SetProperty(ref _isSensitivityResultStale, value)) return;
                RaisePropertyChanged(nameof(SensitivityResultsNote));
                RaisePropertyChanged(nameof(HasSensitivityResultsNote));
            }
        }

        /// <summary>
        /// Joins the stale warning and the error summary with a space. With neither present it is
        /// empty, which makes HasSensitivityResultsNote false.
        /// </summary>
        public string SensitivityResultsNote
        {
            get
            {
                var notes = new List<string>();
                if (IsSensitivityResultStale) notes.Add("The inputs have changed since these sensitivities were calculated. Recalculate them before using or downloading the results.");
                if (_sensitivityErrorsText.Length > 0) notes.Add(_sensitivityErrorsText);
                return string.Join(" ", notes);
            }
        }
        public bool HasSensitivityResultsNote => SensitivityResultsNote.Length > 0;
        internal string SensitivityInputsJson => _sensitivitySnapshotJson;
        internal IReadOnlyList<string> SensitivityErrors => _sensitivityErrors;

        public void CancelSensitivity() => _sensitivityCancellation?.Cancel();

        /// <summary>
        /// Refuses to start while a run is in progress, or while the previous worker task has not
        /// completed; a cancelled worker can still be finishing a scenario. Errors from building
        /// the options are shown in Status and then rethrown to the caller.
        /// </summary>
        public async Task RefreshSensitivityAsync()
        {
            if (IsSensitivityCalculationInProgress) return;
            var previousSensitivityCalculation = _sensitivityWorker;
            if (previousSensitivityCalculation is not null && !previousSensitivityCalculation.IsCompleted)
            {
                Status = "The previous sensitivity run is still finishing its current scenario; start the new run when it has stopped.";
                return;
            }
            SensitivityRunOptions options;
            try { options = CreateSensitivityRunOptions(); }
            catch (Exception ex) { Status = "Sensitivity selection error: " + ex.Message; throw; }
            // Each run takes a new version number. Progress reports, the result and the status
            // messages of an older run compare against it and are ignored once a newer run or
            // StopSensitivity has incremented it.
            var requestVersion = Interlocked.Increment(ref _sensitivityCalculationVersion);
            _sensitivityCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _sensitivityCancellation = cancellation;
            IsSensitivityCalculationInProgress = true;
            SensitivityProgressIsIndeterminate = true;
            SensitivityProgressValue = 0;
            // The maximum starts at the scenario count, and the bar stays indeterminate until the
            // first progress report arrives.
            SensitivityProgressMaximum = options.Scenarios.Count;
            SensitivityProgressText = $"Calculating the Base scenario, then {options.Scenarios.Count} selected scenario(s)…";
            Status = $"Recalculating {options.Scenarios.Count} selected sensitivity scenario(s)…";
            // Progress<T> posts reports to the synchronization context captured here on the UI
            // thread, so the callback can set bound properties directly.
            var progress = new Progress<SensitivityProgress>(report =>
            {
                if (requestVersion != _sensitivityCalculationVersion) return;
                SensitivityProgressIsIndeterminate = false;
                SensitivityProgressMaximum = report.Total;
                SensitivityProgressValue = report.Completed;
                // With Completed 2 and Total 5 the text reads "Scenario 3 of 5: …"; once Completed
                // reaches 5 it reads "Finishing…".
                SensitivityProgressText = report.Completed >= report.Total
                    ? "Finishing…"
                    : $"Scenario {report.Completed + 1} of {report.Total}: {report.Scenario}";
            });
            try
            {
                // Lets pending dispatcher work of higher priority, such as rendering the
                // in-progress state, run before the snapshot is serialized on the UI thread.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // A detached RunModel copy and options copy are safe to project on a worker thread; bound WPF
                // objects are never passed to the engine. The deep copy is also the current result fingerprint.
                var snapshotJson = JsonSerializer.Serialize(Snapshot());
                var optionsJson = JsonSerializer.Serialize(options);
                var token = cancellation.Token;
                var task = Task.Run(() =>
                {
                    // Deserializing on the worker gives the engine objects built from the JSON
                    // text and not the bound instances.
                    var detachedRun = JsonSerializer.Deserialize<RunModel>(snapshotJson)
                        ?? throw new InvalidDataException("Could not create a detached sensitivity-calculation snapshot.");
                    var sensitivityOptions = JsonSerializer.Deserialize<SensitivityRunOptions>(optionsJson)
                        ?? throw new InvalidDataException("Could not create a detached sensitivity-selection snapshot.");
                    return new SolvencyCalculationEngine().CalculateSensitivity(detachedRun, sensitivityOptions, progress, token);
                }, token);
                // Stored so that a later refresh can see that this task is still running after a
                // cancellation.
                _sensitivityWorker = task;
                var result = await task;
                // A newer run or a stop has taken over, so this result is discarded and the
                // displayed collections are left as they are.
                if (requestVersion != _sensitivityCalculationVersion) return;
                ReplaceCollection(SensitivityScenarios, result.Scenarios);
                ReplaceCollection(SensitivityLines, result.Lines);
                _sensitivitySnapshotJson = snapshotJson;
                // Records the fingerprint of the snapshot this run actually used, not of the
                // inputs as they are now.
                _sensitivityInputFingerprint = SensitivityFingerprint(snapshotJson);
                _sensitivityErrors = result.Errors.ToList();
                // With 7 errors the note lists the first five joined by "; " and ends " (+2
                // more)."; with 1 to 5 errors it lists all of them and ends with ".".
                _sensitivityErrorsText = result.Errors.Count == 0 ? string.Empty
                    : $"{result.Errors.Count} scenario(s) could not be calculated and are not shown: {string.Join("; ", result.Errors.Take(5))}{(result.Errors.Count > 5 ? $" (+{result.Errors.Count - 5} more)." : ".")}";
                // The inputs may have been edited while the worker ran. Comparing the current
                // fingerprint with the one used marks the new results stale at once if they
                // differ.
                IsSensitivityResultStale = SensitivityFingerprint(JsonSerializer.Serialize(Snapshot())) != _sensitivityInputFingerprint;
                RaisePropertyChanged(nameof(SensitivityResultsNote));
                RaisePropertyChanged(nameof(HasSensitivityResultsNote));
                Status = result.Errors.Count == 0
                    ? $"{result.Scenarios.Count} sensitivity scenario(s) refreshed at {DateTime.Now:T}."
                    : $"{result.Scenarios.Count} sensitivity scenario(s) refreshed at {DateTime.Now:T}; {result.Errors.Count} could not be calculated (see the note on the Sensitivity page).";
            }
            catch (OperationCanceledException)
            {
                // Collections are replaced only after a successful await, so a cancelled run
                // leaves the previous results on screen.
                if (requestVersion == _sensitivityCalculationVersion) Status = "Sensitivity calculation cancelled; the results shown are from the previous run.";
            }
            catch (Exception ex)
            {
                if (requestVersion == _sensitivityCalculationVersion) Status = "Sensitivity calculation error: " + ex.Message;
            }
            finally
            {
                // Progress is reset only by the current run, so a superseded run cannot clear the
                // progress of the run that replaced it.
                if (requestVersion == _sensitivityCalculationVersion) ResetSensitivityProgress();
                // The field is cleared only if it still holds this run's source. A newer run may
                // already have stored its own, which must stay cancellable. This run's source is
                // disposed in every case.
                if (ReferenceEquals(_sensitivityCancellation, cancellation)) _sensitivityCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Incrementing the version first makes the running worker's progress reports and eventual
        /// result be ignored. Progress is then reset without waiting for the worker to stop.
        /// </summary>
        private void StopSensitivity()
        {
            Interlocked.Increment(ref _sensitivityCalculationVersion);
            _sensitivityCancellation?.Cancel();
            ResetSensitivityProgress();
        }

        private void ResetSensitivityProgress()
        {
            SensitivityProgressText = string.Empty;
            SensitivityProgressIsIndeterminate = true;
            SensitivityProgressValue = 0;
            SensitivityProgressMaximum = 1;
            IsSensitivityCalculationInProgress = false;
        }

        /// <summary>
        /// An empty fingerprint also makes CheckSensitivityInputs skip its comparison until a new
        /// run records one.
        /// </summary>
        private void ClearSensitivityResults()
        {
            SensitivityScenarios.Clear();
            SensitivityLines.Clear();
            _sensitivitySnapshotJson = null;
            _sensitivityInputFingerprint = string.Empty;
            _sensitivityErrorsText = string.Empty;
            _sensitivityErrors = Array.Empty<string>();
            IsSensitivityResultStale = false;
            RaisePropertyChanged(nameof(SensitivityResultsNote));
            RaisePropertyChanged(nameof(HasSensitivityResultsNote));
        }

        private void CheckSensitivityInputs()
        {
            // The check runs only when results exist, are not already stale and have a recorded
            // fingerprint. Once set, the stale flag is cleared only by a new run or by
            // ClearSensitivityResults.
            if (SensitivityScenarios.Count == 0 || IsSensitivityResultStale || _sensitivityInputFingerprint.Length == 0) return;
            if (SensitivityFingerprint(JsonSerializer.Serialize(Snapshot())) != _sensitivityInputFingerprint)
            {
                IsSensitivityResultStale = true;
            }
        }

        /// <summary>
        /// Parses the snapshot and removes the top-level properties that IsOutsideSensitivity
        /// rejects. It hashes the remaining JSON's UTF-8 bytes with SHA-256 and returns uppercase
        /// hex. Editing only the run name, the active scenario or a property starting with
        /// "Projection" therefore does not change the fingerprint. If the root is not a JSON
        /// object, the raw string is hashed unchanged.
        /// </summary>
        internal static string SensitivityFingerprint(string snapshotJson)
        {
            var json = snapshotJson;
            if (JsonNode.Parse(snapshotJson) is JsonObject root)
            {
                // The keys are materialized with ToList before removal, because removing from the
                // JsonObject while enumerating it would modify the collection during iteration.
                foreach (var key in root.Select(x => x.Key).Where(IsOutsideSensitivity).ToList()) root.Remove(key);
                json = root.ToJsonString();
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Names are matched exactly and ordinally, so the "Projection" prefix test is
        /// case-sensitive.
        /// </summary>
        internal static bool IsOutsideSensitivity(string inputName) =>
            inputName is nameof(RunModel.ActiveScenario) or nameof(RunModel.ActiveKeyRateBucket) or nameof(RunModel.RunName)
                or nameof(RunModel.IsDemoInput) or nameof(RunModel.DemoInputBasis)
            || inputName.StartsWith("Projection", StringComparison.Ordinal);

        /// <summary>
        /// Reads false when no regulatory settings exist. Setting the same value does nothing. A
        /// change drops the sensitivity selection and results and invalidates projection results.
        /// Unless regime recalculation is deferred, it also invalidates regime activation and then
        /// recalculates or clears the SG RBC overlay.
        /// </summary>
        public bool SgRbcEnabled
        {
            get => _run.RegulatoryCalculations?.SingaporeRbc ?? false;
            set
            {
                _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
                if (_run.RegulatoryCalculations.SingaporeRbc == value) return;
                if (!_deferRegimeRecalculation) InvalidateRegimeActivation();
                _run.RegulatoryCalculations.SingaporeRbc = value;
                // A cached sensitivity run holds rows for a regime set that no longer matches; drop it wholly.
                ResetSensitivityRunSelection();
                ClearSensitivityResults();
                InvalidateProjectionResults(false);
                RaisePropertyChanged(nameof(SgRbcEnabled));
                RaisePropertyChanged(nameof(SgRbcSectionStatus));
                if (!_deferRegimeRecalculation)
                {
                    if (value) RecalculateSgRbcOnly();
                    else ClearSgRbcResults();
                }
            }
        }

        public string SgRbcSectionStatus => !SgRbcEnabled
            ? "Singapore RBC 2 is switched off on the Overview page — shared valuation remains active and SG RBC 2 calculations are skipped."
            : "Singapore RBC 2 enabled — calculated from the shared valuation, the SGRBC_ columns on the Assets list and its derivative and financing details and on the Liabilities and Other Liabilities tables, the SGRBC tab (settings, items, factor overrides) and the built-in factors of MAS Notice 133 and the Insurance (Valuation and Capital) Regulations 2004. Blank values use documented defaults, each listed under SG RBC 2 checks.";

        public string SgRbcScenarioNote => ResultsScenarioNote(IsScenarioResult
            ? "The total risk requirement and the financial resources are recalculated on the scenario balance sheet. Amounts entered on the SGRBC tab (capital instruments, adjustments and other items) stay as entered."
            : string.Empty);

        public string SgRbcFactorNote => "The built-in factors are the values of MAS Notice 133 (revised 16 March 2026) and the Insurance (Valuation and Capital) Regulations 2004. A few rest on a reading of the Notice (flagged Model assumption in their citation under Factors used); replace any factor on the SGRBC tab (Factor Overrides) or on the Regulatory parameters page.";

        public SgRbcSummary SgRbcSummary
        {
            get => _sgRbcSummary;
            private set
            {
                _sgRbcSummary = value;
                RaisePropertyChanged(nameof(SgRbcSummary));
                RaisePropertyChanged(nameof(SgRbcHasLifeBusiness));
                RaisePropertyChanged(nameof(SgRbcHasGeneralBusiness));
                RaisePropertyChanged(nameof(SgRbcEntityBasisText));
            }
        }

        /// <summary>
        /// True once calculated if the company type is Life or Composite (ignoring case), the
        /// undiversified life risk is positive, or any life-risk row exists. A "General" company
        /// with one life-risk row therefore still shows the life section.
        /// </summary>
        public bool SgRbcHasLifeBusiness => _sgRbcSummary.Calculated && (
            string.Equals(_sgRbcSummary.CompanyType, "Life", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_sgRbcSummary.CompanyType, "Composite", StringComparison.OrdinalIgnoreCase)
            || _sgRbcSummary.LifeRiskUndiversified > 0 || SgRbcLifeRisks.Count > 0);

        public bool SgRbcHasGeneralBusiness => _sgRbcSummary.Calculated && (
            string.Equals(_sgRbcSummary.CompanyType, "General", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_sgRbcSummary.CompanyType, "Composite", StringComparison.OrdinalIgnoreCase)
            || _sgRbcSummary.GeneralInsuranceRisk > 0 || SgRbcGeneralRisks.Count > 0);

        /// <summary>
        /// Empty before a calculation. Otherwise it describes the entity basis and appends the
        /// policy-liability valuation basis only when that basis is not blank.
        /// </summary>
        public string SgRbcEntityBasisText => _sgRbcSummary.Calculated
            ? (_sgRbcSummary.IncorporatedInSingapore
                  ? "Insurer incorporated in Singapore: the assets and liabilities outside the insurance funds are in the TRR, Tier 2 counts and the CET1 ratio applies"
                  : "Branch of an insurer incorporated outside Singapore: the TRR covers the insurance funds only, no Tier 2 and no CET1 ratio")
              + (string.IsNullOrWhiteSpace(_sgRbcSummary.ValuationBasis) ? string.Empty : " — policy liabilities: " + _sgRbcSummary.ValuationBasis)
            : string.Empty;

        public string SgRbcFactorFlagSummary
        {
            get
            {
                if (SgRbcFactors.Count == 0) return "The factors used appear after a Singapore RBC 2 calculation.";
                // Only factors that are not overridden and have a non-empty flag kind count as
                // model assumptions, so an overridden flagged factor is counted once, as
                // overridden. With 40 factors, 3 flagged and 2 overridden the text reads "40
                // factors used; 3 built-in value(s) … ; 2 replaced by a factor override."
                var modelAssumptions = SgRbcFactors.Count(x => !x.Overridden && MimeNo.Engine.Singapore.SgRbcFactors.FlagKind(x.Citation).Length > 0);
                var overridden = SgRbcFactors.Count(x => x.Overridden);
                return $"{SgRbcFactors.Count:N0} factors used; {modelAssumptions:N0} built-in value(s) rest on a reading of the Notice (model assumption)"
                    + (overridden > 0 ? $"; {overridden:N0} replaced by a factor override." : ".");
            }
        }

        public bool SgRbcHasLifeRisks => SgRbcLifeRisks.Count > 0;
        public bool SgRbcHasGeneralRisks => SgRbcGeneralRisks.Count > 0;
        public bool SgRbcHasConcentrations => SgRbcConcentrations.Count > 0;

        public IReadOnlyList<RegimeParameterSection> SgRbcParameterSections
        {
            get => _sgRbcParameterSections;
            private set
            {
                _sgRbcParameterSections = value;
                RaisePropertyChanged(nameof(SgRbcParameterSections));
            }
        }

        /// <summary>
        /// Replaces every SG RBC collection and uses empty lists for null parts, so a package
        /// without a given table clears that table on screen.
        /// </summary>
        private void PublishSgRbc(SgRbcCalculationPackage sgRbc)
        {
            SgRbcSummary = sgRbc.Summary ?? new SgRbcSummary();
            ReplaceCollection(SgRbcFactors, sgRbc.Factors ?? new List<CanadaFactorUsed>());
            ReplaceCollection(SgRbcAssets, sgRbc.Assets ?? new List<SgRbcAssetChargeResult>());
            ReplaceCollection(SgRbcLiabilities, sgRbc.Liabilities ?? new List<SgRbcLiabilityChargeResult>());
            ReplaceCollection(SgRbcDerivatives, sgRbc.Derivatives ?? new List<SgRbcDerivativeChargeResult>());
            ReplaceCollection(SgRbcSfts, sgRbc.SecuritiesFinancingTransactions ?? new List<SgRbcSftChargeResult>());
            ReplaceCollection(SgRbcFunds, sgRbc.Funds ?? new List<SgRbcFundResult>());
            ReplaceCollection(SgRbcPortfolios, sgRbc.Portfolios ?? new List<SgRbcPortfolioResult>());
            ReplaceCollection(SgRbcMarketRisks, sgRbc.MarketRisks ?? new List<SgRbcMarketRiskResult>());
            ReplaceCollection(SgRbcLifeRisks, sgRbc.LifeRisks ?? new List<SgRbcLifeRiskResult>());
            ReplaceCollection(SgRbcGeneralRisks, sgRbc.GeneralRisks ?? new List<SgRbcGeneralRiskResult>());
            ReplaceCollection(SgRbcCurrencyPositions, sgRbc.CurrencyPositions ?? new List<SgRbcCurrencyPositionResult>());
            ReplaceCollection(SgRbcConcentrations, sgRbc.Concentrations ?? new List<SgRbcConcentrationResult>());
            ReplaceCollection(SgRbcComponents, sgRbc.Components ?? new List<CanadaComponentResult>());
            ReplaceCollection(SgRbcCapitalLines, sgRbc.CapitalLines ?? new List<CanadaCapitalLineResult>());
            ReplaceCollection(SgRbcCoverageIssues, sgRbc.CoverageIssues ?? new List<CanadaCoverageIssue>());
            RaisePropertyChanged(nameof(SgRbcHasLifeRisks));
            RaisePropertyChanged(nameof(SgRbcHasGeneralRisks));
            RaisePropertyChanged(nameof(SgRbcHasConcentrations));
            // Raised again here because the SgRbcSummary setter raised these before the life and
            // general risk collections, on which they also depend, were replaced.
            RaisePropertyChanged(nameof(SgRbcHasLifeBusiness));
            RaisePropertyChanged(nameof(SgRbcHasGeneralBusiness));
            RaisePropertyChanged(nameof(SgRbcFactorFlagSummary));
        }

        /// <summary>
        /// Publishes a full package's overlay, or an empty overlay when the package has none.
        /// </summary>
        private void ApplySgRbcResults(CalculationPackage package) => PublishSgRbc(package.SgRbc ?? new SgRbcCalculationPackage());
        /// <summary>
        /// Clears only what is displayed; the overlay stored in _lastCalculationPackage is left as
        /// it is.
        /// </summary>
        private void ClearSgRbcOutputs() => PublishSgRbc(new SgRbcCalculationPackage());

        /// <summary>
        /// Needs a prior shared calculation. The new overlay is stored into that package and
        /// explanations are invalidated before the collections are republished.
        /// </summary>
        private void ApplySgRbcPackage(SgRbcCalculationPackage sgRbc)
        {
            if (_lastCalculationPackage is null) throw new InvalidOperationException("No shared balance sheet is available.");
            _lastCalculationPackage.SgRbc = sgRbc;
            InvalidateExplanations();
            PublishSgRbc(sgRbc);
        }

        /// <summary>
        /// Unlike ClearSgRbcOutputs, this also replaces the overlay stored in the last package,
        /// when one exists, and reports the switch-off in Status.
        /// </summary>
        private void ClearSgRbcResults()
        {
            InvalidateExplanations();
            var emptyResult = new SgRbcCalculationPackage();
            if (_lastCalculationPackage is not null) _lastCalculationPackage.SgRbc = emptyResult;
            PublishSgRbc(emptyResult);
            Status = "Singapore RBC 2 overlay disabled.";
        }

        /// <summary>
        /// Recomputes only the SG RBC 2 overlay on the shared balance sheet already calculated
        /// (switching Singapore RBC 2 on). Valuation, factor sets and the other intermediates
        /// come from the last package. Without a package, or with a displayed scenario package,
        /// the run is recalculated in full instead.
        /// </summary>
        private void RecalculateSgRbcOnly()
        {
            if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null) { Recalculate(); return; }
            try
            {
                // The engine gets a fresh snapshot together with the last package. If it throws,
                // ApplySgRbcPackage is not reached, so the stored and displayed overlay stay as
                // they were and only Status shows the error.
                ApplySgRbcPackage(_engine.CalculateSgRbc(Snapshot(), _lastCalculationPackage));
                Status = WithProjectionNotice($"Singapore RBC 2 calculated at {DateTime.Now:T}.");
            }
            catch (Exception ex) { Status = "Singapore RBC 2 calculation error: " + ex.Message; }
        }

        /// <summary>
        /// Rebuilds the SG RBC editing collections from the run's inputs, using empty lists for
        /// null ones. The factors from any earlier calculation are cleared, so the flag summary
        /// falls back to its "appear after a calculation" text.
        /// </summary>
        private void LoadSgRbcParameterLists()
        {
            var sgRbc = (_run.SgRbc ??= new SgRbcInputs());
            _sgRbcFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(sgRbc.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
            _sgRbcAssetLines = new ObservableCollection<SgRbcAssetLineInput>(sgRbc.Assets ?? new List<SgRbcAssetLineInput>());
            _sgRbcLiabilityLines = new ObservableCollection<SgRbcLiabilityLineInput>(sgRbc.Liabilities ?? new List<SgRbcLiabilityLineInput>());
            _sgRbcOtherLiabilityLines = new ObservableCollection<SgRbcOtherLiabilityLineInput>(sgRbc.OtherLiabilities ?? new List<SgRbcOtherLiabilityLineInput>());
            _sgRbcTradeLines = new ObservableCollection<SgRbcTradeLineInput>(sgRbc.Trades ?? new List<SgRbcTradeLineInput>());
            SgRbcFactors.Clear();
            RaisePropertyChanged(nameof(SgRbcFactorFlagSummary));
        }

        /// <summary>
        /// Saves the SG RBC editing collections into the run's inputs, creating them if absent.
        /// Other-liability rows are filtered, and all other lists are copied whole.
        /// </summary>
        private void WriteSgRbcParameterLists()
        {
            var sgRbc = (_run.SgRbc ??= new SgRbcInputs());
            sgRbc.FactorOverrides = _sgRbcFactorOverrides.ToList();
            sgRbc.Assets = _sgRbcAssetLines.ToList();
            sgRbc.Liabilities = _sgRbcLiabilityLines.ToList();
            // Untouched (blank) standing rows are the loaded shape, not content — left out to keep the file tidy.
            sgRbc.OtherLiabilities = _sgRbcOtherLiabilityLines.Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId) || !string.IsNullOrWhiteSpace(x.Fund)).ToList();
            sgRbc.Trades = _sgRbcTradeLines.ToList();
        }

        /// <summary>
        /// Same pattern as the S&amp;P refresh. The previous sections are detached, then new ones
        /// are built over the live SG RBC collections in the order CanadaParameterLists takes them,
        /// together with SgRbcFactors.
        /// </summary>
        private void RefreshSgRbcParameters(RunModel run)
        {
            foreach (var section in _sgRbcParameterSections) section.Detach();
            SgRbcParameterSections = RegimeParameterCatalog.SgRbc(run, new CanadaParameterLists(_sgRbcOtherLiabilityLines, _sgRbcFactorOverrides, _sgRbcAssetLines, _sgRbcLiabilityLines, _sgRbcTradeLines), SgRbcFactors);
        }
    }
}
