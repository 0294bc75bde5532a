/*
 * Drives an optional SBA screen through three background operations (load, run and export), each
 * wrapped by Begin and End around a call on the injected desktop service. Begin cancels anything
 * in flight, bumps a revision counter and returns that revision with a fresh cancellation source.
 * Each continuation checks both against the fields before writing state, so a completion from a
 * superseded or disposed operation is dropped. Loading fills the snapshot, running builds the
 * result and scenario rows from it, and export needs both. Most display properties are computed on
 * demand, so NotifyState raises change events for all of them after any bulk state change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Services.BermudaSba;

namespace MimeNo.ViewModels
{
    /// <summary>
    /// Owns the optional Bermuda SBA desktop workflow: loading a saved workbook, running the
    /// SBA calculation and exporting validation detail through the desktop service.
    /// </summary>
    public sealed class BermudaSbaViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly IBermudaSbaDesktopService _service;
        /// <summary>
        /// Cancellation source of the single operation in flight, or null when idle. Begin replaces
        /// it, and End clears it only when that operation is still current.
        /// </summary>
        private CancellationTokenSource? _operation;
        /// <summary>
        /// Generation counter bumped by CancelAndInvalidate. An operation remembers the value
        /// current when it began and writes nothing back once this has moved on.
        /// </summary>
        private long _revision;
        private bool _enabled;
        private bool _busy;
        private bool _disposed;
        private double _progress;
        private SbaWorkbookSnapshot? _snapshot;
        private BermudaSbaResultPackage? _result;
        private SbaScenarioDisplayRow? _selectedScenario;
        /// <summary>
        /// Flattened pool-by-scenario rows built after a successful run. It is reset to an empty
        /// array, never null, whenever the result is cleared.
        /// </summary>
        public IReadOnlyList<SbaScenarioDisplayRow> ScenarioRows { get; private set; } = Array.Empty<SbaScenarioDisplayRow>();

        public BermudaSbaViewModel() : this(new BermudaSbaDesktopService()) { }

        /// <summary>
        /// Rejects a null service; the parameterless constructor above supplies the concrete
        /// desktop service.
        /// </summary>
        public BermudaSbaViewModel(IBermudaSbaDesktopService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void NotifyState()
        {
            // Many of these are computed from the snapshot, result or flags, so after a bulk
            // change each name is raised individually. A new derived property that is not listed
            // here will not refresh its bindings on these changes.
            foreach (string name in new[]
            {
                nameof(Enabled), nameof(IsBusy), nameof(CanBrowse), nameof(CanLoad), nameof(CanRun), nameof(CanExport),
                nameof(Status), nameof(Error), nameof(HasError), nameof(Progress), nameof(WorkbookPath),
                nameof(HasInput), nameof(HasResult), nameof(InputSummary), nameof(SnapshotLabel),
                nameof(ResultSummary), nameof(Result), nameof(BaseValue), nameof(WorstValue), nameof(ResultStatus), nameof(FilingReadiness),
                nameof(Assets), nameof(Liabilities), nameof(Hedges), nameof(Policy), nameof(Notes),
                nameof(Pools), nameof(ScenarioRows), nameof(ComplianceChecks), nameof(SelectedScenario),
                nameof(Ledger), nameof(Sales), nameof(LedgerDescription), nameof(LiquidityProjection), nameof(LiquiditySources),
                nameof(ShockSensitivities), nameof(HasShockSensitivity)
            })
            {
                Changed(name);
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the same value, or any value after disposal, does nothing. Toggling
                // cancels any running operation and discards the result and selection. It keeps
                // the loaded snapshot and workbook path, so re-enabling can run again without
                // reloading.
                if (_disposed || _enabled == value) return;
                CancelAndInvalidate();
                _enabled = value;
                _result = null;
                _selectedScenario = null;
                ScenarioRows = Array.Empty<SbaScenarioDisplayRow>();
                _error = "";
                _status = value
                    ? (_snapshot == null
                        ? "Enabled. Load an SBA workbook, then choose Run SBA."
                        : "Enabled. The loaded workbook is ready; choose Run SBA.")
                    : "Disabled. No SBA calculation will run; main application and BSCR results are unchanged.";
                NotifyState();
            }
        }

        public bool IsBusy => _busy;
        /// <summary>
        /// Browsing needs only an idle, undisposed view model. Loading also needs the module
        /// enabled and a non-blank path, running needs a snapshot, and export needs both a snapshot
        /// and a result.
        /// </summary>
        public bool CanBrowse => !_busy && !_disposed;
        public bool CanLoad => _enabled && !_busy && !_disposed && !string.IsNullOrWhiteSpace(_workbookPath);
        public bool CanRun => _enabled && !_busy && !_disposed && _snapshot != null;
        public bool CanExport => _enabled && !_busy && !_disposed && _snapshot != null && _result != null;
        public bool HasInput => _snapshot != null;
        public bool HasResult => _result != null;

        private string _workbookPath = "";
        public string WorkbookPath => _workbookPath;
        private string _status = "Disabled. Enable this optional module to load and run the SBA calculation.";
        public string Status => _status;
        private string _error = "";
        public string Error => _error;
        public bool HasError => _error.Length > 0;
        public double Progress => _progress;
        public SbaWorkbookSnapshot? Snapshot => _snapshot;
        public BermudaSbaResultPackage? Result => _result;

        /// <summary>
        /// Contrasts selected counts with workbook row totals, for example 40 of 120 assets. The
        /// dated-event count sums cashflows over selected liabilities only, while
        /// DatedLiabilityEvents covers every workbook row.
        /// </summary>
        public string InputSummary => _snapshot is null
            ? "No SBA workbook loaded."
            : $"Valuation {_snapshot.Input.ValuationDate}  |  reporting currency {_snapshot.Input.Settings.ReportingCurrency}  |  " +
              $"{_snapshot.Input.Pools.Count} pool(s) / {_snapshot.Input.Scenarios.Count} scenario(s)  |  {_snapshot.Input.FxRates.Count:N0} FX nodes\n" +
              $"Selected: {_snapshot.Input.Assets.Count:N0} of {_snapshot.AssetRows:N0} assets; {_snapshot.Input.Liabilities.Count:N0} of {_snapshot.LiabilityRows:N0} liabilities; {_snapshot.Input.Hedges.Count:N0} derivative projection events; {_snapshot.Input.CreditCostRates.Count:N0} D&D rate cells. " +
              $"BRATEDOR: {_snapshot.Input.Settings.Reinvestment}; {_snapshot.Input.AllocationTargets.Count:N0} enabled glidepath row(s). " +
              $"The solver uses {_snapshot.Input.Liabilities.Sum(l => l.Cashflows.Count):N0} selected dated liability events. " +
              $"All {_snapshot.DatedLiabilityEvents:N0} workbook liability events are checked at load only; unselected rows are NOT simulated.";

        /// <summary>
        /// The load time is held in UTC and shown in local time, next to the SHA-256 fingerprint
        /// the snapshot carries.
        /// </summary>
        public string SnapshotLabel => _snapshot is null
            ? "Save changes in Excel before loading. Edits in other app screens do not change SBA inputs."
            : $"Loaded {_snapshot.LoadedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}; file fingerprint (SHA-256) {_snapshot.Sha256}. Uses this saved copy of the workbook, not edits made elsewhere in the app.";

        public string ResultStatus => _result?.Status ?? "Not run";

        public string FilingReadiness => _result?.FilingReadiness ?? "Not assessed";

        /// <summary>
        /// Base uses BaseRequiredAssets and worst uses SbaRequiredAssets. Both show Not available
        /// when there is no result or the value is null.
        /// </summary>
        public string BaseValue => Amount(_result?.BaseRequiredAssets);
        public string WorstValue => Amount(_result?.SbaRequiredAssets);

        /// <summary>
        /// Prefixes the reporting currency and formats to two decimals with the current culture's
        /// grouping. For example, 1234.5 in USD shows as USD 1,234.50 under an en-US culture.
        /// </summary>
        private string Amount(double? value) => value is null
            ? "Not available"
            : $"{_result?.ReportingCurrency} {value.Value:N2}";

        /// <summary>
        /// Only a Status of exactly Converged gets the summed-total wording; any other status text
        /// falls to the failure message.
        /// </summary>
        public string ResultSummary => _result is null
            ? "No SBA result. Loading inputs does not run a calculation."
            : (_result.Status == "Converged"
                ? $"SBA result: each restricted pool's worst scenario is converted to {_result.ReportingCurrency} and summed. Filing readiness is {_result.FilingReadiness.ToLowerInvariant()}; no BSCR offset is applied."
                : "No complete SBA valuation: at least one solver failed. Missing requirements are not zero. Inspect scenario status and bounds.");

        /// <summary>
        /// Each access builds a new array from the snapshot. First and last cashflow dates become
        /// empty strings when an asset has no cashflows.
        /// </summary>
        public IReadOnlyList<SbaDisplayItem> Assets => _snapshot?.Input.Assets.Select(a => new SbaDisplayItem(
            a.Id, a.Pool, a.Currency, a.Kind, a.AllocationBucket, a.MarketValue, a.Cashflows.Count,
            a.Cashflows.FirstOrDefault()?.Date ?? "", a.Cashflows.LastOrDefault()?.Date ?? "")).ToArray()
            ?? Array.Empty<SbaDisplayItem>();
        /// <summary>
        /// Liabilities reuse the asset row shape, with a fixed kind label and the value column
        /// holding the sum of NetOutgo over that liability's cashflows.
        /// </summary>
        public IReadOnlyList<SbaDisplayItem> Liabilities => _snapshot?.Input.Liabilities.Select(l => new SbaDisplayItem(
            l.Id, l.Pool, l.Currency, "Signed cashflows", "", l.Cashflows.Sum(c => c.NetOutgo), l.Cashflows.Count,
            l.Cashflows.FirstOrDefault()?.Date ?? "", l.Cashflows.LastOrDefault()?.Date ?? "")).ToArray()
            ?? Array.Empty<SbaDisplayItem>();
        public IReadOnlyList<SbaHedgeEvent> Hedges => _snapshot?.Input.Hedges ?? [];
        public IReadOnlyList<SbaPolicyRow> Policy
        {
            get
            {
                // With no snapshot the grid is empty. Otherwise the rows quote the loaded
                // settings, and three rows switch wording on the Reinvestment and CreditCostMode
                // strings.
                if (_snapshot == null) return Array.Empty<SbaPolicyRow>();
                var s = _snapshot.Input.Settings;
                return new[]
                {
                    new SbaPolicyRow("Scope", $"{_snapshot.Input.Pools.Count} restricted pool(s), multi-currency asset and derivative flows, full selected liability schedules, and explicit scenario FX paths. Results aggregate in {s.ReportingCurrency}."),
                    new SbaPolicyRow("Opening portfolio", s.Reinvestment == "BRATEDOR glidepath"
                        ? "Each trial scales the selected portfolio at its actual market-value weights; the glidepath is reached by trading on the rebalance dates, not assumed at the valuation date. Nonnegative required assets; no borrowing or dividends."
                        : "Each trial scales the selected market-value weights. Nonnegative required assets; no borrowing or dividends."),
                    new SbaPolicyRow("Curves", $"Forward-rolled Base curves with scenario shocks. Constant endpoint extension; missing interest-rate currency uses {s.FallbackRate:P4}; missing shock path uses zero and is reported."),
                    new SbaPolicyRow("Default / downgrade", s.CreditCostMode == "Explicit tables"
                        ? $"{_snapshot.Input.CreditCostRates.Count:N0} enabled official/user rate cells. Each mapped cashflow and sale value receives the configured cumulative tenor haircut; user additions, floors, phase-in and approvals remain visible per asset. An exemption applies only with a supported reason (government bond, or BMA approved with an approval reference)."
                        : $"Flat credit-loss proxy of {s.AnnualCreditLossBp:G} bp, set explicitly. It is kept for comparison and is not the filing default."),
                    new SbaPolicyRow("Asset behaviour", "Bonds and loans use visible contractual terms and prepayment/call/PIK assumptions. Floating-rate coupons are the index at each scenario's forward rates plus the margin (the first period uses the entered current fixing). Structured assets require entered scenario cashflows; the engine does not invent a waterfall."),
                    new SbaPolicyRow("Asset sales", $"Sell shortest maturity first, fractionally, when cash is needed; only assets marked sellable (SBA_Sellable TRUE) are sold, a blank means held to maturity. Sale cost {s.SaleCostBp:G} bp; same-day settlement."),
                    new SbaPolicyRow("BRATEDOR / reinvestment", s.Reinvestment == "BRATEDOR glidepath"
                        ? $"Rebalance every {s.RebalanceFrequencyMonths} month(s) to the workbook BRATEDOR glidepath, linearly interpolated between target years, with a {s.RebalanceToleranceBp:G} bp no-trade tolerance. Year 0 defaults to the selected opening portfolio but remains editable."
                        : "Keep surplus in cash; cash earns the scenario rate. No new bonds are purchased."),
                    new SbaPolicyRow("Regulatory schedules", "The validation download includes D&D tables/mappings/haircuts, FX paths, derivative projections, Lapse Profile, Liquidity Projection and sources, SBA Analysis of Change, governance evidence and a readiness matrix."),
                    new SbaPolicyRow("Performance scope", "SBA projects the selected asset/liability subset through eight cashflow scenarios. It does not rerun the full BSCR classification, look-through, concentration, insurance-risk and capital-aggregation steps, so an SBA run can finish faster than the Bermuda BSCR."),
                    new SbaPolicyRow("Liability signs", "Benefits + expenses + reinsurance out − premiums − reinsurance in. Negative amounts are retained; blank components are zero."),
                    new SbaPolicyRow("Derivatives / collateral", "Entered scenario settlements, fees and counterparty-default losses affect cash. Variation and initial margin restrict cash; explicit final release to zero is required."),
                    new SbaPolicyRow("Runoff / pools", "Run all entered payment dates and asset/hedge tails. Maximise each non-fungible pool separately, then sum."),
                    new SbaPolicyRow("Solver", $"Absolute tolerance {s.AbsoluteTolerance:G}; relative tolerance {s.RelativeTolerance:G}; asset cap {s.MaxInitialAssets:G}; {s.MaxIterations} iterations, {s.MaxBracketIterations} bracket steps."),
                    new SbaPolicyRow("Change assumptions", "Edit the SBA control sections, asset mapping/option columns, the Liability cash flows by date section, and BMA curves in Excel. Recalculate, save, and reload here. No changes are written by this screen.")
                };
            }
        }
        public IReadOnlyList<SbaNoteRow> Notes
        {
            get
            {
                // Rows appear in this order: input notes, curve warnings, limitations, compliance
                // checks not marked Ready, then the current error. The note list therefore also
                // shows failures.
                var rows = new List<SbaNoteRow>();
                rows.AddRange((_snapshot?.Notes ?? new List<string>()).Select(n => new SbaNoteRow("Input basis", n)));
                rows.AddRange((_result?.CurveWarnings ?? new List<string>()).Select(n => new SbaNoteRow("Curve assumption", n)));
                rows.AddRange((_result?.Limitations ?? []).Select(n => new SbaNoteRow("Limitation", n)));
                rows.AddRange((_result?.ComplianceChecks ?? []).Where(x => x.Status != "Ready")
                    .Select(n => new SbaNoteRow($"Evidence incomplete — {n.Area}", n.Evidence)));
                if (_error.Length > 0) rows.Add(new SbaNoteRow("Error", _error));
                return rows;
            }
        }
        public IReadOnlyList<SbaPoolResult> Pools => _result?.Pools ?? [];
        public IReadOnlyList<SbaLiquidityProjectionResult> LiquidityProjection => _result?.LiquidityProjection ?? [];
        public IReadOnlyList<SbaLiquiditySourceResult> LiquiditySources => _result?.LiquiditySources ?? [];
        public IReadOnlyList<SbaShockSensitivityResult> ShockSensitivities => _result?.BscrShockSensitivities ?? [];
        public bool HasShockSensitivity => ShockSensitivities.Count > 0;
        public IReadOnlyList<SbaComplianceCheck> ComplianceChecks => _result?.ComplianceChecks ?? [];
        public SbaScenarioDisplayRow? SelectedScenario
        {
            get => _selectedScenario;
            set
            {
                // The reference comparison avoids raising events when the same row instance is
                // reselected. Ledger, Sales and LedgerDescription derive from the selection, so
                // their change events are raised here as well.
                if (ReferenceEquals(value, _selectedScenario)) return;
                _selectedScenario = value;
                Changed(nameof(SelectedScenario));
                Changed(nameof(Ledger));
                Changed(nameof(Sales));
                Changed(nameof(LedgerDescription));
            }
        }
        /// <summary>
        /// Empty when nothing is selected or the selected scenario has no trial.
        /// </summary>
        public IReadOnlyList<SbaLedgerRow> Ledger => _selectedScenario?.Result.Trial?.Ledger ?? [];
        /// <summary>
        /// Flattens each ledger row's sales into one list, stamping every sale with its row's date.
        /// </summary>
        public IReadOnlyList<SbaSaleDisplayRow> Sales => Ledger.SelectMany(r => r.Sales.Select(s =>
            new SbaSaleDisplayRow(r.Date, s.AssetId, s.Purpose, s.Units, s.GrossProceeds))).ToArray();
        /// <summary>
        /// Separates a converged scenario's ledger from an investigation ledger at a trial bound,
        /// and both from a scenario with no trial.
        /// </summary>
        public string LedgerDescription => _selectedScenario is null
            ? "Choose a result after running SBA."
            : _selectedScenario.Label + " — " + _selectedScenario.Result.Status + ". "
                + (_selectedScenario.Result.Trial is null
                    ? "No feasible-bound ledger is available."
                    : _selectedScenario.Result.Status == "Converged"
                        ? "Ledger at the converged feasible upper bound; amounts in full currency units."
                        : "Investigation ledger at a trial bound, NOT a converged reserve.");

        /// <summary>
        /// Changing the path cancels any operation and drops the snapshot and result, since they
        /// belonged to the previous file. With disable set, the flag is cleared directly rather
        /// than through Enabled, so no second invalidation or enable message occurs.
        /// </summary>
        public void SetWorkbook(string path, bool disable = false)
        {
            if (_disposed) return;
            CancelAndInvalidate();
            _workbookPath = path ?? ""; _snapshot = null; _result = null; ScenarioRows = Array.Empty<SbaScenarioDisplayRow>(); _selectedScenario = null; _error = "";
            if (disable) _enabled = false;
            _status = _enabled ? "Workbook changed. Load the saved workbook before running SBA." : "Disabled. Enable this optional module to load and run the SBA calculation.";
            NotifyState();
        }

        public async Task LoadAsync()
        {
            // A load while busy, disabled or disposed is ignored rather than queued.
            if (!CanLoad) return;
            // clearInput drops the old snapshot up front, so a failed or cancelled load leaves no
            // input and CanRun false.
            var (version, operation) = Begin("Reading and checking the SBA workbook…", clearInput: true);
            // The path is copied before the background call, so a later SetWorkbook cannot change
            // which file this load reads.
            string path = _workbookPath;
            try
            {
                var snap = await Task.Run(() => _service.Load(path, operation.Token), operation.Token);
                // A stale or cancelled load returns here without touching state, and the finally
                // block still runs End.
                if (!Current(version, operation)) return;
                _snapshot = snap;
                _status = "Inputs loaded. Review the selections and policy, then choose Run SBA.";
                _progress = 100;
                return;
            }
            catch (OperationCanceledException)
            {
                // Only the revision is checked. A user Cancel leaves it unchanged, so this message
                // applies; a superseding Begin or disposal has bumped it, so the message is
                // skipped.
                if (CurrentVersion(version))
                    _status = "Load cancelled. No SBA result was produced.";
                return;
            }
            catch (Exception ex)
            {
                if (CurrentVersion(version))
                {
                    // The exception message goes to Error, which also appears as the last Notes
                    // row and sets HasError.
                    _error = ex.Message; _status = "SBA input could not be loaded. Correct the issue below, then reload.";
                }
                return;
            }
            finally
            {
                // End runs after the catch block. When cancellation was requested, it replaces the
                // status with its own message, chosen by whether a result is held.
                End(version, operation);
            }
        }

        public async Task RunAsync()
        {
            if (!CanRun) return;
            // The snapshot is captured before the background call, so SetWorkbook clearing the
            // field mid-run does not change what Calculate receives.
            SbaWorkbookSnapshot? snap = _snapshot;
            var (version, operation) = Begin("Starting the SBA valuation…", clearInput: false);
            // Progress<T> posts reports to the synchronization context captured here. Reports
            // arriving after this run was superseded, cancelled or finished are dropped by the
            // Current and busy checks.
            var progress = new Progress<SbaProgress>(p =>
            {
                if (!Current(version, operation) || !_busy) return;
                _status = p.Message; _progress = p.Percent;
                Changed(nameof(Status)); Changed(nameof(Progress));
            });
            try
            {
                // Passing the token to Task.Run also cancels the task before it starts if
                // cancellation is already requested, which surfaces as OperationCanceledException.
                var pack = await Task.Run(() => _service.Calculate(snap!, operation.Token, progress), operation.Token);
                if (!Current(version, operation)) return;
                _result = pack;
                // Rows follow pool order, then each pool's scenario order, with each row tagged
                // with its pool and currency.
                ScenarioRows = pack.Pools.SelectMany(p => p.Scenarios.Select(s => new SbaScenarioDisplayRow(p.Pool, p.Currency, s))).ToArray();
                var firstPool = pack.Pools.FirstOrDefault();
                // Selects the first pool's binding scenario, falling back to the first row, or
                // null when there are no pools. For example, pools A (binding Up) and B select A's
                // Up row.
                _selectedScenario = ScenarioRows.FirstOrDefault(r => r.Pool == firstPool?.Pool && r.Result.Scenario == firstPool?.BindingScenario) ?? ScenarioRows.FirstOrDefault();
                _status = pack.Status == "Converged"
                    ? "SBA run complete. Review Scenario results and Funding ledger; use Download validation detail to save line-item trajectories and reconciliations."
                    : "SBA run did not fully converge. No complete required-assets total is available; review each scenario.";
                _progress = 100;
                return;
            }
            catch (OperationCanceledException)
            {
                if (CurrentVersion(version))
                    _status = "SBA run cancelled. No partial result has been accepted.";
                return;
            }
            catch (Exception ex)
            {
                if (CurrentVersion(version))
                {
                    _error = ex.Message; _status = "SBA run failed. No result has been accepted.";
                }
                return;
            }
            finally
            {
                End(version, operation);
            }
        }

        public async Task ExportAsync(string path)
        {
            if (!CanExport) return;
            // Both values are captured so that a state change during export cannot null them under
            // the background call.
            SbaWorkbookSnapshot? snap = _snapshot; BermudaSbaResultPackage? result = _result;
            // clearResult is false, so the result stays shown during and after export, including
            // when the export is cancelled or fails.
            var (version, operation) = Begin("Building SBA validation-detail archive…", clearInput: false, clearResult: false);
            try
            {
                await Task.Run(() => _service.Export(path, snap!, result!, operation.Token), operation.Token);
                // The success message is written only for the current, uncancelled operation.
                if (Current(version, operation)) { _status = "SBA export saved: " + path; _progress = 100; }
                return;
            }
            catch (OperationCanceledException)
            {
                if (CurrentVersion(version))
                    _status = "Export cancelled; the calculated result remains available.";
                return;
            }
            catch (Exception ex)
            {
                if (CurrentVersion(version))
                {
                    _error = ex.Message; _status = "Export failed; the calculated result remains available.";
                }
                return;
            }
            finally
            {
                End(version, operation);
            }
        }

        /// <summary>
        /// Only signals the running operation's token. Busy stays true and the revision unchanged
        /// until End runs, and End then applies the cancellation status.
        /// </summary>
        public void Cancel()
        {
            if (_operation == null) return;
            _operation.Cancel();
            _status = "Cancellation requested…";
            Changed(nameof(Status));
        }

        /// <summary>
        /// Returns the revision as incremented by CancelAndInvalidate, together with the new
        /// source. Callers keep both so they can later tell whether they are still current.
        /// </summary>
        private (long Version, CancellationTokenSource Operation) Begin(
            string message, bool clearInput, bool clearResult = true)
        {
            CancelAndInvalidate();
            _operation = new CancellationTokenSource();
            _busy = true; _error = ""; _progress = 0; _status = message;
            // Load clears the snapshot. Load and run clear the result, scenario rows and
            // selection, while export keeps them.
            if (clearInput) _snapshot = null;
            if (clearResult)
            {
                _result = null;
                ScenarioRows = Array.Empty<SbaScenarioDisplayRow>();
                _selectedScenario = null;
            }
            NotifyState();
            return (_revision, _operation);
        }

        /// <summary>
        /// A revision-only check, used in catch blocks and End so that a user-requested
        /// cancellation still updates the status.
        /// </summary>
        private bool CurrentVersion(long version) => !_disposed && version == _revision;

        /// <summary>
        /// A stricter check before accepting a result: same revision, same source object and no
        /// cancellation requested. A result completing just after Cancel is therefore discarded.
        /// </summary>
        private bool Current(long version, CancellationTokenSource operation) =>
            CurrentVersion(version) && ReferenceEquals(_operation, operation) && !operation.IsCancellationRequested;

        private void End(long version, CancellationTokenSource operation)
        {
            // Only the current operation resets busy and clears _operation; a superseded one was
            // already replaced by CancelAndInvalidate.
            if (CurrentVersion(version))
            {
                if (operation.IsCancellationRequested)
                    _status = _result == null
                        ? "Cancelled. No new SBA result has been accepted."
                        : "Export cancelled; the calculated result remains available.";
                _busy = false; _operation = null; NotifyState();
            }
            // Ensure a late completion never disposes a newer operation.
            operation.Dispose();
        }

        private void CancelAndInvalidate()
        {
            // Bumping the revision first invalidates whatever is pending. Its token is cancelled,
            // but the source is left for that operation's own End to dispose.
            _revision++;
            _operation?.Cancel();
            _operation = null;
            _busy = false;
            _progress = 0;
        }

        public void Dispose()
        {
            // Raises no change events. Setting _disposed makes CurrentVersion false, so pending
            // operations finish without writing state and only dispose their own sources.
            if (_disposed) return;
            CancelAndInvalidate();
            _disposed = true; _enabled = false; _snapshot = null; _result = null;
            ScenarioRows = Array.Empty<SbaScenarioDisplayRow>(); _selectedScenario = null;
        }
    }
}
