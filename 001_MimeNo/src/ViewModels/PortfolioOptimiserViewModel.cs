/*
 * Drives the portfolio optimiser screen: importing an input workbook, editing a scenario, checking
 * and solving it, and testing the resulting proposal in what-if and SBA checks. There are two
 * execution paths. RunWorkerAsync runs a worker process through the service and feeds each output
 * line to HandleLine, which turns typed events into state. RunAppStepAsync runs in-process service
 * calls on the thread pool. Both set _busy, so only one job runs at a time, and both refresh the
 * view by raising PropertyChanged for every name in StateProperties. Scenario edits reach
 * MarkDirty, which drops results and the validated hash; a solve's holdings become the proposal
 * that the what-if and SBA actions use.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using MimeNo.Localization;
using MimeNo.Services.Optimiser;
using M = MimeNo.Optimiser;
using Result = MimeNo.Models.RunModel;
using S = MimeNo.Services.Optimiser.IPortfolioOptimiserDesktopService;
using W = MimeNo.Services.Optimiser.OptimiserWorkerEvent;
namespace MimeNo.ViewModels;
public sealed class PortfolioOptimiserViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Restored as the scenario name on import, reset and session clear.
    /// </summary>
    const string DefaultScenarioName = "Workbook settings";
    /// <summary>
    /// Read once when the type initialises; used to format summary numbers and to parse the
    /// calendar horizon.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Shared by all instances and filled on the first GuideTopics read.
    /// </summary>
    static IReadOnlyList<M.HelpTopic>? _guideTopics;
    readonly S _service;
    /// <summary>
    /// Context of the constructing thread. When it is present, worker lines and progress messages
    /// are posted to it; when it is null they are handled on the calling thread.
    /// </summary>
    readonly SynchronizationContext? _context;
    /// <summary>
    /// Serialises HandleLine when there is no synchronization context to post to.
    /// </summary>
    readonly object _lineLock = new();
    readonly Stopwatch _clock = new();
    readonly StringBuilder _log = new();
    /// <summary>
    /// Cancellation for worker-process jobs; CancelRun and CanCancel look at this before
    /// _operation.
    /// </summary>
    CancellationTokenSource? _run;
    /// <summary>
    /// Cancellation for in-process steps run by RunAppStepAsync.
    /// </summary>
    CancellationTokenSource? _operation;
    /// <summary>
    /// _loading suppresses MarkDirty while the workspace is being filled. _cancelled marks a
    /// cancellation as coming from CancelRun or Dispose, so the worker catch reports it as a
    /// cancel. _receivedResult stops a non-zero exit code from overriding a run that already
    /// produced output.
    /// </summary>
    bool _busy, _solving, _cancelled, _receivedResult, _loading, _disposed, _fillMatrices, _saveDiagnostics;
    /// <summary>
    /// _generatedInput is the calendar copy reported by the worker, imported after the job ends.
    /// _validatedHash is the scenario hash from the last check, passed to the next solve and
    /// cleared on any change. _outputPath is the result workbook.
    /// </summary>
    string? _generatedInput, _validatedHash, _outputPath;
    /// <summary>
    /// _imported is the workbook as read, _runInput the scenario captured for the last check or
    /// solve, and _proposalInput the input whose bonds price the proposal's lots.
    /// </summary>
    M.PortfolioInput? _imported, _runInput, _proposalInput;
    M.ScenarioWorkspace? _workspace;
    OptimiserObjectiveChoice? _objective;
    M.RunResult? _result, _lastSuccessfulResult;
    IReadOnlyList<OptimiserProposalLine>? _proposal;
    OptimiserWhatIfResult? _whatIf;
    OptimiserSbaCheckResult? _sbaCheck;
    Func<Result>? _runProvider;
    string _inputPath = "";
    string _outputFolder = "";
    /// <summary>
    /// Issues reported by the import. Any ERROR here disables CanOptimise, and the list is sent
    /// with every check and solve request.
    /// </summary>
    List<M.Issue> _importIssues = new();
    string _scenarioName = DefaultScenarioName;
    string _headline = "";
    string _proposalSource = "";
    string _status = "Import an optimiser input workbook, or build one from the current run (or write the example or the template), to begin.";
    string _scenarioStatus = "";
    string _importSummary = "";
    string _error = "";
    string _buildNotes = "";
    string _activity = "";
    /// <summary>
    /// Kept as text for free entry. It is parsed and range-checked only in GenerateCalendarAsync,
    /// and reset from the workbook's CashflowHorizonMonths setting on import.
    /// </summary>
    string _calendarMonths = "600";
    string _calendarFrequency = "ANNUAL";
    public IReadOnlyList<M.InputDataset> Datasets { get; private set; } = Array.Empty<M.InputDataset>();
    public IReadOnlyList<M.Issue> ValidationIssues { get; private set; } = Array.Empty<M.Issue>();
    public IReadOnlyList<M.Issue> Assumptions { get; private set; } = Array.Empty<M.Issue>();
    public IReadOnlyList<M.ScenarioChange> Changes { get; private set; } = Array.Empty<M.ScenarioChange>();
    public IReadOnlyList<M.HoldingResult> Holdings { get; private set; } = Array.Empty<M.HoldingResult>();
    public IReadOnlyList<OptimiserTradeRow> Trades { get; private set; } = Array.Empty<OptimiserTradeRow>();

    /// <summary>
    /// Uses the default desktop service.
    /// </summary>
    public PortfolioOptimiserViewModel() : this(new PortfolioOptimiserDesktopService()) { }

    public PortfolioOptimiserViewModel(S service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // Captured here, so the thread that constructs the view model decides where worker output
        // is later handled.
        _context = SynchronizationContext.Current;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<OptimiserWhatIfResult>? OpenWhatIfRunRequested;
    public event EventHandler<OptimiserSection>? SectionRequested;
    public event EventHandler<OptimiserLogEventArgs>? LogChanged;

    /// <summary>
    /// Supplies the current run for build-from-run and the what-if. Setting it refreshes the flags
    /// that depend on it, such as CanBuildFromRun.
    /// </summary>
    public Func<Result>? RunProvider
    {
        get => _runProvider;
        set { _runProvider = value; if (!_disposed) NotifyState(); }
    }

    /// <summary>
    /// Called by CaptureScenario before the scenario is built; returning false aborts the capture
    /// with a message.
    /// </summary>
    public Func<bool>? CommitEdits { get; set; }

    public IReadOnlyList<OptimiserObjectiveChoice> ObjectiveChoices => Objectives;

    /// <summary>
    /// Loads once per process. A failed load caches an empty list, so it is not retried.
    /// </summary>
    public static IReadOnlyList<M.HelpTopic> GuideTopics => _guideTopics ??= LoadGuide();

    static List<M.HelpTopic> LoadGuide()
    {
        // Only data, XML and IO errors are swallowed; any other exception reaches the caller.
        try { return M.HelpContent.Load(Localizer.Current).ToList(); }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException or IOException) { return new List<M.HelpTopic>(); }
    }

    /// <summary>
    /// Matches the code against Objectives ignoring case and returns unknown codes unchanged, e.g.
    /// "max_spread" gives "Maximise weighted OAS spread" and "CUSTOM" gives "CUSTOM".
    /// </summary>
    public static string Label(string code) =>
        Objectives.FirstOrDefault(o => o.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Label ?? code;

    /// <summary>
    /// Produces a name of the form Optimiser_&lt;kind&gt;_&lt;yyyyMMdd&gt;_&lt;HHmm&gt;.xlsx from
    /// the local clock.
    /// </summary>
    public static string SuggestedName(string kind) => $"Optimiser_{kind}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

    /// <summary>
    /// The property name defaults to the calling member, so property setters can call Changed()
    /// with no argument.
    /// </summary>
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Broad refresh used after any state change that touches several derived flags or result
    /// lists; single-property updates call Changed directly.
    /// </summary>
    void NotifyState()
    {
        foreach (string name in StateProperties) Changed(name);
    }

    public bool IsBusy => _busy;
    public bool IsSolving => _busy && _solving;
    public string Status => _status;
    public string ScenarioStatus => _scenarioStatus;
    public bool HasScenarioStatus => _scenarioStatus.Length > 0;
    public string Error => _error;
    public bool HasError => _error.Length > 0;
    public string Activity => _activity;
    public string ImportSummary => _importSummary;
    public string InputPath => _inputPath;
    public bool HasInputPath => _inputPath.Length > 0;

    /// <summary>
    /// Trimmed, and ignored while busy or when unchanged. The folder is not checked here;
    /// NextResultPath falls back when it does not exist.
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            string folder = value?.Trim() ?? "";
            if (folder == _outputFolder || _busy) return;
            _outputFolder = folder;
            SetStatus("Output folder: " + folder);
            Changed(nameof(OutputFolder));
        }
    }

    public bool HasScenario => _workspace is not null;
    public string BuildNotes => _buildNotes;
    public bool HasBuildNotes => _buildNotes.Length > 0;
    /// <summary>
    /// Gates almost every action, so nothing starts while a job runs or after disposal.
    /// </summary>
    bool Idle => !_busy && !_disposed;
    public bool CanImport => Idle;
    public bool CanCreate => Idle;
    public bool CanBuildFromRun => Idle && RunProvider != null;
    public bool CanReload => Idle && _inputPath.Length > 0;
    public bool CanChooseOutputFolder => Idle;
    public bool CanEditScenario => Idle && _workspace is not null;
    public bool CanCheck => Idle && _workspace is not null;
    /// <summary>
    /// Only import issues are counted here; errors from a later check do not disable this flag.
    /// </summary>
    public bool CanOptimise => Idle && _workspace is not null && !_importIssues.Any(i => i.Severity == "ERROR");
    public bool CanCancel => _busy && !_disposed && (_run != null || _operation != null);
    /// <summary>
    /// Checks the file on disk on every read, so a deleted result disables Open output.
    /// </summary>
    public bool CanOpenOutput => Idle && _outputPath != null && File.Exists(_outputPath);
    public bool CanUseCalendarTools => Idle && _inputPath.Length > 0;
    public bool CanChangeRunOptions => Idle;

    /// <summary>
    /// A different objective invalidates the current result and validation through MarkDirty.
    /// </summary>
    public OptimiserObjectiveChoice? SelectedObjective
    {
        get => _objective;
        set
        {
            if (Equals(_objective, value)) return;
            _objective = value;
            Changed(nameof(SelectedObjective));
            MarkDirty();
        }
    }

    /// <summary>
    /// Renaming the scenario also counts as an edit and clears results.
    /// </summary>
    public string ScenarioName
    {
        get => _scenarioName;
        set
        {
            string name = value ?? "";
            if (_scenarioName == name) return;
            _scenarioName = name;
            Changed(nameof(ScenarioName));
            MarkDirty();
        }
    }

    /// <summary>
    /// Only affects the next solve, which then writes its run log next to the result workbook.
    /// </summary>
    public bool SaveDiagnostics
    {
        get => _saveDiagnostics;
        set
        {
            if (_saveDiagnostics == value) return;
            _saveDiagnostics = value;
            Changed(nameof(SaveDiagnostics));
        }
    }

    public string CalendarMonths
    {
        get => _calendarMonths;
        set
        {
            string months = value ?? "";
            if (_calendarMonths == months) return;
            _calendarMonths = months;
            Changed(nameof(CalendarMonths));
        }
    }

    public string CalendarFrequency
    {
        get => _calendarFrequency;
        set
        {
            string frequency = value ?? "ANNUAL";
            if (_calendarFrequency == frequency) return;
            _calendarFrequency = frequency;
            Changed(nameof(CalendarFrequency));
        }
    }

    public bool FillMatrices
    {
        get => _fillMatrices;
        set
        {
            if (_fillMatrices == value) return;
            _fillMatrices = value;
            Changed(nameof(FillMatrices));
        }
    }

    /// <summary>
    /// Empty until the stopwatch has run. For example, 75 seconds shows "Elapsed 00:01:15". Tick
    /// only raises the change, so the view has to call it for the text to move.
    /// </summary>
    public string ElapsedText => _clock.Elapsed > TimeSpan.Zero ? $"Elapsed {_clock.Elapsed:hh\\:mm\\:ss}" : "";

    public void Tick() => Changed(nameof(ElapsedText));

    /// <summary>
    /// Has no intermediate values: 0 while busy or with no result, 1 once a result is shown.
    /// </summary>
    public double ProgressValue => _result is null || _busy ? 0 : 1;

    public M.PortfolioInput? Imported => _imported;
    public M.ScenarioWorkspace? Workspace => _workspace;
    public IReadOnlyList<M.EditorPage> EditorPages => _workspace?.Pages ?? [];
    public bool HasResult => _result is not null;
    public M.RunResult? Result => _result;
    public M.RunResult? LastSuccessfulResult => _lastSuccessfulResult;
    public string Headline => _result is not null ? _headline : "No result yet: optimise the current scenario.";
    public string OutputPath => _outputPath ?? "";
    /// <summary>
    /// Each result list falls back to a new empty list, so bindings never see null when there is no
    /// result.
    /// </summary>
    public IReadOnlyList<M.ConstraintResult> ConstraintResults => _result?.Constraints ?? new List<M.ConstraintResult>();
    public IReadOnlyList<M.SectorRiskResult> SectorRisk => _result?.SectorRisk ?? new List<M.SectorRiskResult>();
    public IReadOnlyList<M.CashResult> Cashflows => _result?.Cashflows ?? new List<M.CashResult>();
    public IReadOnlyList<M.FutureTradeResult> FutureTrades => _result?.FutureTrades ?? new List<M.FutureTradeResult>();
    public IReadOnlyList<M.CurrencyCashResult> CurrencyCashflows => _result?.CurrencyCashflows ?? new List<M.CurrencyCashResult>();
    public IReadOnlyList<M.SwapHoldingResult> Swaps => _result?.SwapHoldings ?? new List<M.SwapHoldingResult>();
    public IReadOnlyList<M.SwapCashflowResult> SwapCashflows => _result?.SwapCashflows ?? new List<M.SwapCashflowResult>();
    public IReadOnlyList<M.ExposureResult> Exposures => _result?.Exposures ?? new List<M.ExposureResult>();
    public IReadOnlyList<M.StressResult> Stress => _result?.Stress ?? new List<M.StressResult>();
    public IReadOnlyList<M.ShadowPriceResult> ShadowPrices => _result?.ShadowPrices ?? new List<M.ShadowPriceResult>();
    public string ShadowPriceNote => _result is not null ? _result.ShadowPriceNote : "No result yet.";
    public bool HasLiabilityMatching => _result?.LiabilityMatching is not null;

    /// <summary>
    /// Rebuilt on every read from the current result, using its base currency.
    /// </summary>
    public IReadOnlyList<OptimiserMetricRow> LiabilityMatching
    {
        get
        {
            M.LiabilityMatchingResult? matching = _result?.LiabilityMatching;
            if (matching is null) return Array.Empty<OptimiserMetricRow>();
            return MatchingRows(matching, _result!.BaseCurrency);
        }
    }

    public IReadOnlyList<M.MatchingPeriodResult> MatchingProfile => _result?.MatchingProfile ?? new List<M.MatchingPeriodResult>();

    /// <summary>
    /// Money prefixes the currency code to an N0 figure, e.g. 1234567.6 in GBP gives "GBP
    /// 1,234,568" under an English culture. The spread row shows "n/a" when the spread is null, and
    /// the haircut row gives both amounts only when credit costs were applied.
    /// </summary>
    static IReadOnlyList<OptimiserMetricRow> MatchingRows(M.LiabilityMatchingResult m, string currency)
    {
        string Money(double v) => currency + " " + v.ToString("N0", Culture);
        return
        [
            new OptimiserMetricRow("Liability payments", Money(m.LiabilityPayments), "The payments of the Liabilities sheet in base currency."),
            new OptimiserMetricRow("Liability value at the risk-free curve", Money(m.LiabilityPvRiskFree), "Discounted on the base currency curve."),
            new OptimiserMetricRow("Bond market value", Money(m.BondMarketValue), "The optimised holdings."),
            new OptimiserMetricRow("Day-one cash", Money(m.DayOneCash), "Cash left after the trades on day one."),
            new OptimiserMetricRow("Surplus at the horizon (present value)", Money(m.SurplusPv), "Terminal wealth discounted to today."),
            new OptimiserMetricRow("Assets for the liabilities", Money(m.AssetsForLiabilities), "Bonds plus day-one cash less the surplus: the assets the payments use (the SBA best estimate in the base scenario)."),
            new OptimiserMetricRow("Implied liability spread", m.ImpliedSpreadBp is double spread ? spread.ToString("N1", Culture) + " bp" : "n/a", "Over the base risk-free curve, at which the payments are worth the assets they use."),
            new OptimiserMetricRow("Default-and-downgrade haircuts",
                m.CreditCostsApplied ? Money(m.CreditCostHaircuts) + " (" + Money(m.CreditCostHaircutPv) + " today)" : "Not applied",
                m.CreditCostsApplied ? $"Taken from the contractual receipts of {m.HaircutLots:N0} holding(s) by their cost tables." : "No CREDIT_COST_TABLE applied (or CreditCostHaircuts OFF)."),
        ];
    }

    public bool HasProposal => _proposal != null;

    /// <summary>
    /// Trades counts only lines whose nominal changes, while the lot count covers every proposal
    /// line.
    /// </summary>
    public string ProposalSummary => _proposal != null
        ? string.Create(Culture, $"Proposal: {_proposalSource} — {Trades.Count:N0} trade(s) on {_proposal.Count:N0} lots.")
        : "No proposal yet: optimise the current scenario, or load a proposal saved earlier.";

    public bool CanLoadProposal => Idle && _imported is not null;
    /// <summary>
    /// The what-if needs a run from RunProvider; the SBA check below needs only the proposal and
    /// its input.
    /// </summary>
    public bool CanWhatIf => Idle && _proposal != null && _proposalInput is not null && RunProvider != null;
    public bool CanSaveWhatIf => Idle && _whatIf is not null;
    public bool CanOpenWhatIfRun => Idle && _whatIf is not null;
    public bool HasWhatIf => _whatIf is not null;
    public string WhatIfSummary => _whatIf is not null ? _whatIf.Summary + " Proposal: " + _proposalSource + "." : "";
    public IReadOnlyList<MimeNo.Engine.RegimeComparisonRow> Comparison => _whatIf?.Rows ?? Array.Empty<MimeNo.Engine.RegimeComparisonRow>();
    public IReadOnlyList<WhatIfPositionRow> Positions => _whatIf?.Positions ?? Array.Empty<WhatIfPositionRow>();
    public string WhatIfNotes => _whatIf is not null ? string.Join(Environment.NewLine, _whatIf.Notes.Select(n => "• " + n)) : "";
    public OptimiserWhatIfResult? WhatIfResult => _whatIf;
    public bool CanSbaCheck => Idle && _proposal != null && _proposalInput is not null;
    public bool HasSbaCheck => _sbaCheck is not null;
    public string SbaCheckSummary => _sbaCheck is not null ? _sbaCheck.Summary + " Proposal: " + _proposalSource + "." : "";
    public IReadOnlyList<SbaCheckRow> SbaRows => _sbaCheck?.Rows ?? Array.Empty<SbaCheckRow>();
    public IReadOnlyList<SbaCheckPosition> SbaPositions => _sbaCheck?.Positions ?? Array.Empty<SbaCheckPosition>();
    public string SbaNotes => _sbaCheck is not null ? string.Join(Environment.NewLine, _sbaCheck.Notes.Select(n => "• " + n)) : "";
    public OptimiserSbaCheckResult? SbaCheckResult => _sbaCheck;

    /// <summary>
    /// Copies the proposal and its input into locals, so the background step never reads the
    /// fields. A failed, cancelled or null-returning step leaves the previous SBA check in place.
    /// </summary>
    public async Task SbaCheckAsync(string sbaWorkbook)
    {
        if (!CanSbaCheck) return;
        M.PortfolioInput input = _proposalInput!;
        IReadOnlyList<OptimiserProposalLine> proposal = _proposal!;
        OptimiserSbaCheckResult? result = null;
        // RunAppStepAsync returns false on cancellation, error, disposal or when not idle; the
        // null test also covers a step that returned nothing.
        if (!await RunAppStepAsync("Running the Bermuda SBA module on today's assets and on the proposal's…",
                token => result = _service.SbaCheck(sbaWorkbook, input, proposal, Report, token),
                "The SBA check could not be calculated.") || result is null) return;
        _sbaCheck = result;
        SetStatus("SBA check ready: the SBA module's required assets with today's assets and with the proposal's.");
        NotifyState();
        SectionRequested?.Invoke(this, OptimiserSection.SbaCheck);
    }

    public string LogText => _log.ToString();

    /// <summary>
    /// Clears the whole session, points the output folder at the workbook's folder and runs the
    /// import job. The parsed input arrives later as an "imported" event in HandleLine.
    /// </summary>
    public async Task ImportAsync(string path)
    {
        if (!Idle || string.IsNullOrWhiteSpace(path)) return;
        ClearSession();
        _inputPath = Path.GetFullPath(path);
        _outputFolder = Path.GetDirectoryName(_inputPath) ?? "";
        NotifyState();
        await RunWorkerAsync(WorkerJob.Import);
    }

    /// <summary>
    /// Keeps the path and the output folder, but discards edits, results and the proposal before
    /// rereading the file.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (!CanReload) return;
        string path = _inputPath;
        ClearSession();
        _inputPath = path;
        NotifyState();
        await RunWorkerAsync(WorkerJob.Import);
    }

    public Task CreateTemplateAsync(string path) => CreateAsync(path, "template", () => _service.WriteTemplate(path, DateTime.Today));

    public Task CreateExampleAsync(string path) => CreateAsync(path, "example", () => _service.WriteExample(path, DateTime.Today));

    /// <summary>
    /// Writes the workbook in a background step, then imports it. The build notes are cleared
    /// because the workbook was not built from a run.
    /// </summary>
    async Task CreateAsync(string path, string kind, Action write)
    {
        if (!CanCreate) return;
        if (!await RunAppStepAsync("Writing the " + kind + " workbook…", _ => write(), "The " + kind + " workbook could not be written.")) return;
        _buildNotes = "";
        // Safe to call here because RunAppStepAsync has already cleared the busy state.
        await ImportAsync(path);
        // The success message is shown only if the import produced a workspace; otherwise the
        // import's own status stays.
        if (_workspace is not null)
            SetStatus($"The {kind} workbook was saved to {path} and imported. Edit the scenario here (or the workbook in Excel, then Reload workbook) and optimise.");
    }

    /// <summary>
    /// Takes the run on the calling thread, then builds and writes the workbook in the background
    /// step before importing it.
    /// </summary>
    public async Task BuildFromRunAsync(string path, OptimiserBuildOptions? options = null)
    {
        if (!CanBuildFromRun) return;
        var run = RunProvider?.Invoke();
        if (run is null)
        {
            SetError("There is no run to build from. Open an input workbook or a saved run first.");
            return;
        }
        OptimiserRunWorkbook? built = null;
        if (!await RunAppStepAsync("Building the optimiser inputs from the current run…", token =>
            {
                built = _service.BuildFromRun(run, options ?? new OptimiserBuildOptions(), Report, token);
                built.Write(path);
            }, "The optimiser inputs could not be built from the run.") || built is null) return;
        await ImportAsync(path);
        // Each line gets a bullet, summary first; a summary "S" with notes "a" and "b" gives three
        // lines: "• S", "• a", "• b".
        _buildNotes = string.Join(Environment.NewLine, new[] { built.Summary }.Concat(built.Notes).Select(n => "• " + n));
        if (_workspace is not null)
            SetStatus($"Built from the run \"{built.RunName}\", saved to {path} and imported. Review the notes and the scenario, then optimise.");
        NotifyState();
    }

    /// <summary>
    /// Routes the open dialog: an input workbook is imported, while a proposal needs an imported
    /// workbook to price its lots against.
    /// </summary>
    public async Task OpenWorkbookAsync(string path, bool proposal)
    {
        if (!proposal)
        {
            await ImportAsync(path);
            return;
        }
        if (!CanLoadProposal)
        {
            SetError("Import the optimiser input workbook this proposal was solved from first (Import workbook), then load the proposal.");
            return;
        }
        await LoadSavedProposalAsync(path);
    }

    /// <summary>
    /// Resets everything about the previous workbook in one go and notifies once. It leaves the
    /// input path, output folder, build notes, status line and the calendar and diagnostic options
    /// untouched; callers set the path afterwards.
    /// </summary>
    void ClearSession()
    {
        _loading = true;
        _workspace = null;
        _imported = null;
        _validatedHash = null;
        _runInput = null;
        _lastSuccessfulResult = null;
        _importIssues = new List<M.Issue>();
        Datasets = Array.Empty<M.InputDataset>();
        ValidationIssues = Array.Empty<M.Issue>();
        Assumptions = Array.Empty<M.Issue>();
        Changes = Array.Empty<M.ScenarioChange>();
        _importSummary = "";
        _scenarioStatus = "";
        _error = "";
        _objective = null;
        _scenarioName = DefaultScenarioName;
        _proposal = null;
        _proposalInput = null;
        _proposalSource = "";
        Trades = Array.Empty<OptimiserTradeRow>();
        _whatIf = null;
        _sbaCheck = null;
        ClearResults();
        _loading = false;
        NotifyState();
    }

    /// <summary>
    /// Clears only the displayed result. The proposal and the last successful result survive, so a
    /// scenario edit does not lose the proposal.
    /// </summary>
    void ClearResults()
    {
        _result = null;
        _outputPath = null;
        _headline = "";
        Holdings = Array.Empty<M.HoldingResult>();
    }

    /// <summary>
    /// The workspace receives MarkDirty as its change callback; _loading blocks it while the
    /// workspace and its fields are set up here.
    /// </summary>
    void LoadWorkspace(M.PortfolioInput input)
    {
        _loading = true;
        try
        {
            _imported = input;
            _workspace = new M.ScenarioWorkspace(input, MarkDirty);
            string code = input.Settings.GetValueOrDefault("Objective") ?? "";
            // A known objective code selects its listed choice, an unknown non-empty code becomes
            // an ad hoc choice labelled with the code, and an empty code leaves no objective, so
            // CaptureScenario will ask for one.
            _objective = Objectives.FirstOrDefault(o => o.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
                ?? (code.Length > 0 ? new OptimiserObjectiveChoice(code, code) : null);
            _scenarioName = DefaultScenarioName;
            Datasets = M.InputCatalogue.Create(input);
            // The curve count adds curves and finance curves, and the hash is cut to at most 12
            // characters.
            _importSummary = string.Create(Culture,
                $"Imported {input.Bonds.Count:N0} bonds, {input.Swaps.Count:N0} swaps, {input.Constraints.Count:N0} rules, {input.Curves.Count + input.FinanceCurves.Count:N0} curve points and {input.Liabilities.Count:N0} liability payments. Workbook SHA256: {input.SourceHash.Substring(0, Math.Min(12, input.SourceHash.Length))}.");
            _calendarMonths = input.Settings.GetValueOrDefault("CashflowHorizonMonths", "600");
            Changes = Array.Empty<M.ScenarioChange>();
        }
        finally
        {
            // Resets the flag even if building the catalogue throws; in that case the notification
            // below is skipped and the exception reaches HandleLine's catch.
            _loading = false;
        }
        NotifyState();
    }

    /// <summary>
    /// Ignored while loading, without a workspace, or after disposal. Dropping the hash means the
    /// next solve is not sent a hash from an earlier version of the scenario.
    /// </summary>
    void MarkDirty()
    {
        if (_loading || _workspace is null || _disposed) return;
        _validatedHash = null;
        ClearResults();
        _scenarioStatus = "Settings changed. The next optimisation checks the current scenario before solving.";
        ValidationIssues = Array.Empty<M.Issue>();
        Assumptions = Array.Empty<M.Issue>();
        NotifyState();
    }

    /// <summary>
    /// Rebuilds the workspace from the input it was created with, without reading the file, and
    /// also forgets the last successful result.
    /// </summary>
    public void ResetScenario()
    {
        if (!CanEditScenario || _imported is null) return;
        LoadWorkspace(_workspace!.Imported);
        ClearResults();
        _validatedHash = null;
        _lastSuccessfulResult = null;
        _scenarioStatus = "Restored the imported objective, settings, selections and limits. No workbook was reread.";
        NotifyState();
    }

    /// <summary>
    /// Checks in order: a workspace, committed editor values, a chosen objective. Each failure
    /// throws InvalidDataException carrying a message for the user, which callers show as status.
    /// As a side effect, Changes is updated from the built input.
    /// </summary>
    public M.PortfolioInput CaptureScenario()
    {
        if (_workspace is null) throw new InvalidDataException("Import a workbook first.");
        if (CommitEdits is { } commit && !commit()) throw new InvalidDataException("Correct the highlighted setting before continuing.");
        string code = _objective?.Code ?? throw new InvalidDataException("Select an objective.");
        M.PortfolioInput input = _workspace.Build(code, _scenarioName);
        Changes = input.ScenarioChanges;
        Changed(nameof(Changes));
        return input;
    }

    /// <summary>
    /// Previews the scenario changes without running anything; capture problems become the status
    /// line.
    /// </summary>
    public void RefreshChanges()
    {
        if (_workspace is null || _busy) return;
        try { CaptureScenario(); }
        catch (InvalidDataException ex) { SetStatus(ex.Message); }
    }

    public void ReportStatus(string message) => SetStatus(message);

    public Task CheckAsync() => !CanCheck ? Task.CompletedTask : RunWorkerAsync(WorkerJob.Check);

    public Task OptimiseAsync() => !CanOptimise ? Task.CompletedTask : RunWorkerAsync(WorkerJob.Solve);

    /// <summary>
    /// Parsed with the current culture and limited to 1–1200, so "600" runs while "0" or "1500"
    /// only sets a message.
    /// </summary>
    public Task GenerateCalendarAsync(string outputPath)
    {
        if (!CanUseCalendarTools) return Task.CompletedTask;
        if (!int.TryParse(_calendarMonths, NumberStyles.Integer, Culture, out int months) || months < 1 || months > 1200)
        {
            SetStatus("Enter 1 to 1200 horizon months.");
            return Task.CompletedTask;
        }
        // A failed copy check leaves its own message and starts no job.
        if (!NewCopy(outputPath)) return Task.CompletedTask;
        return RunWorkerAsync(WorkerJob.Calendar, outputPath, months);
    }

    public Task RefreshLaddersAsync(string outputPath)
    {
        if (!CanUseCalendarTools || !NewCopy(outputPath)) return Task.CompletedTask;
        return RunWorkerAsync(WorkerJob.Ladders, outputPath);
    }

    /// <summary>
    /// Compares full paths ignoring case, so a relative path that names the source is still caught.
    /// An existing target is deleted before the worker runs; if the delete fails, the error becomes
    /// the status and the job is not started.
    /// </summary>
    bool NewCopy(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (Path.GetFullPath(path).Equals(Path.GetFullPath(_inputPath), StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("Choose a new file: the source workbook is never overwritten.");
            return false;
        }
        if (!File.Exists(path)) return true;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The worker job takes priority. _cancelled marks the coming OperationCanceledException as
    /// requested and the validated hash is dropped. An in-process step only stops if it observes
    /// its token.
    /// </summary>
    public void CancelRun()
    {
        if (_run != null)
        {
            _cancelled = true;
            _validatedHash = null;
            SetStatus("Cancelling worker…");
            _run.Cancel();
            return;
        }
        if (_operation != null)
        {
            _operation.Cancel();
            SetStatus("Cancelling…");
        }
    }

    /// <summary>
    /// Runs one worker job end to end. For check and solve, the scenario is captured first; a
    /// capture failure shows the scenario settings and starts nothing. Per-run flags are then
    /// reset, a cancellation source owned by this call is published in _run, the log is cleared and
    /// the clock restarted. A solve also clears the previous result and shows the run log.
    /// </summary>
    async Task RunWorkerAsync(WorkerJob job, string? copyPath = null, int months = 600)
    {
        if (!Idle) return;
        M.SessionRequest? request = null;
        if (job is WorkerJob.Check or WorkerJob.Solve)
        {
            try
            {
                // Kept in _runInput, so later "validated" and "result" events refer to the
                // scenario that was sent.
                _runInput = CaptureScenario();
                request = new M.SessionRequest(_runInput, _importIssues);
            }
            catch (InvalidDataException ex)
            {
                SetStatus(ex.Message);
                SectionRequested?.Invoke(this, OptimiserSection.ScenarioSettings);
                return;
            }
        }
        bool solve = job == WorkerJob.Solve;
        bool diagnostics = solve && _saveDiagnostics;
        _cancelled = false;
        _receivedResult = false;
        _generatedInput = null;
        _solving = solve;
        _error = "";
        _activity = "";
        using var run = new CancellationTokenSource();
        _run = run;
        _busy = true;
        ClearLog();
        _clock.Restart();
        if (solve)
        {
            ClearResults();
            SectionRequested?.Invoke(this, OptimiserSection.RunLog);
            _status = "Starting optimisation of the current scenario…";
            // S is the input's own accessor, read here for the objective code.
            AppendLog("Starting optimisation: " + _runInput!.ScenarioName + " / " + _runInput.S("Objective"));
        }
        else
        {
            _status = job switch
            {
                WorkerJob.Import => "Importing the workbook…",
                WorkerJob.Check => "Checking the current scenario…",
                WorkerJob.Calendar => "Generating the calendar copy…",
                _ => "Refreshing the swap ladders…",
            };
        }
        NotifyState();
        try
        {
            // For a solve, the result path is chosen and stored in _outputPath before the worker
            // starts, so the diagnostics log can be named after it.
            IReadOnlyList<string> arguments = job switch
            {
                WorkerJob.Import => OptimiserSessionCommands.Import(_inputPath),
                WorkerJob.Check => OptimiserSessionCommands.Validate(),
                WorkerJob.Calendar => OptimiserSessionCommands.Calendar(_inputPath, copyPath, months, _calendarFrequency, _fillMatrices),
                WorkerJob.Ladders => OptimiserSessionCommands.Ladders(_inputPath, copyPath),
                _ => OptimiserSessionCommands.Solve(_outputPath = NextResultPath(), diagnostics, _validatedHash),
            };
            // Each output line goes to OnLine while the worker runs; the call completes with the
            // worker's exit code.
            int exitCode = await _service.RunWorkerAsync(arguments, request, OnLine, run.Token);
            // A non-zero exit is reported only if no result or calendar event arrived; otherwise
            // the worker's own messages stand.
            if (exitCode != 0 && !_receivedResult)
            {
                _validatedHash = null;
                _status += " Review Validation and Run log.";
                AppendLog("Worker exited with code " + exitCode.ToString(CultureInfo.InvariantCulture) + ". " + _status);
            }
            // Replaces the workbook extension, so X.xlsx gets X.run.log beside it.
            if (diagnostics && _outputPath != null) SaveRunLog(Path.ChangeExtension(_outputPath, ".run.log"));
        }
        catch (OperationCanceledException) when (_cancelled || _disposed)
        {
            _validatedHash = null;
            _status = "Run cancelled. No new portfolio is produced.";
            AppendLog(_status);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _status = ex.Message;
            _error = ex.Message;
            AppendLog("Error: " + ex.Message);
        }
        finally
        {
            // Always releases the busy state and the cancellation source; notifications are
            // skipped after disposal.
            _run = null;
            _clock.Stop();
            if (solve) AppendLog($"Run ended after {_clock.Elapsed:hh\\:mm\\:ss}.");
            _solving = false;
            _busy = false;
            if (!_disposed) NotifyState();
        }
        // The calendar copy is imported only after the busy state ends, because ImportAsync
        // requires Idle.
        if (_generatedInput != null && !_cancelled && !_disposed) await ImportAsync(_generatedInput);
    }

    /// <summary>
    /// Falls back to the input's folder, or Documents, when the output folder is missing, and
    /// stores that fallback in _outputFolder. The name combines a second-level timestamp with six
    /// hex characters of a new GUID, so two runs in the same second get different files.
    /// </summary>
    string NextResultPath()
    {
        if (!Directory.Exists(_outputFolder))
            _outputFolder = Path.GetDirectoryName(Path.GetFullPath(_inputPath)) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(_outputFolder, "Optimiser_Result_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx");
    }

    /// <summary>
    /// CreateNew never replaces an existing file. A write failure is logged instead of thrown, so
    /// the run still ends normally.
    /// </summary>
    void SaveRunLog(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream);
            writer.Write(_log.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog("Diagnostic log could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Without a context, the line is handled at once under the lock. With one, the line is posted
    /// and the returned task completes only after HandleLine ran there.
    /// RunContinuationsAsynchronously stops the awaiting code from continuing inline on the
    /// context's thread.
    /// </summary>
    Task OnLine(string line)
    {
        if (_context is null)
        {
            lock (_lineLock) HandleLine(line);
            return Task.CompletedTask;
        }
        var handled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _context.Post(_ =>
        {
            try { HandleLine(line); }
            finally { handled.SetResult(); }
        }, null);
        return handled.Task;
    }

    /// <summary>
    /// Lines that do not parse as events go to the log verbatim, and event types not listed below
    /// are ignored. An exception while handling an event is logged and swallowed, so one bad
    /// message does not end the run.
    /// </summary>
    internal void HandleLine(string line)
    {
        if (_disposed) return;
        W? item = W.TryParse(line);
        if (item is null)
        {
            AppendLog(line);
            return;
        }
        try
        {
            switch (item.Type)
            {
                case "phase":
                    _status = item.Text("phase");
                    _activity = _status;
                    AppendLog("Phase: " + _status);
                    Changed(nameof(Status));
                    Changed(nameof(Activity));
                    break;
                case "log":
                    AppendLog(item.Text("line"));
                    break;
                // Replaces the import issues and builds a fresh workspace from the sent input.
                case "imported":
                    M.PortfolioInput input = item.ImportedInput() ?? throw new InvalidDataException("Empty import.");
                    _importIssues = item.Read<List<M.Issue>>("issues") ?? new List<M.Issue>();
                    LoadWorkspace(input);
                    SectionRequested?.Invoke(this, OptimiserSection.ImportedInputs);
                    break;
                // INFO items become Assumptions and all others ValidationIssues. For 2 errors, 1
                // warning and 3 infos, the log reads "2 errors, 1 warnings, 3 assumptions". The
                // view jumps to Validation only for a check, not during a solve.
                case "validation":
                    List<M.Issue> issues = item.Read<List<M.Issue>>("issues") ?? new List<M.Issue>();
                    ValidationIssues = issues.Where(i => i.Severity != "INFO").ToList();
                    Assumptions = issues.Where(i => i.Severity == "INFO").ToList();
                    AppendLog($"Validation: {issues.Count(i => i.Severity == "ERROR")} errors, {issues.Count(i => i.Severity == "WARNING")} warnings, {issues.Count(i => i.Severity == "INFO")} assumptions.");
                    foreach (M.Issue issue in issues.Where(i => i.Severity == "ERROR"))
                        AppendLog("Validation error: " + issue.Sheet + " / " + issue.Field + " / " + issue.Message);
                    Changed(nameof(ValidationIssues));
                    Changed(nameof(Assumptions));
                    if (!_solving && issues.Any(i => i.Severity == "ERROR")) SectionRequested?.Invoke(this, OptimiserSection.Validation);
                    break;
                // The hash is kept only when a scenario was captured for this run; after a session
                // clear, _runInput is null and no hash is stored.
                case "validated":
                    _validatedHash = _runInput is null ? null : item.Text("scenarioHash");
                    _status = string.Create(Culture, $"Inputs checked for {item.Int("bonds"):N0} bonds. Ready to optimise.");
                    _scenarioStatus = "The imported workbook remains unchanged. Current scenario settings are used for the next run.";
                    Changed(nameof(Status));
                    Changed(nameof(ScenarioStatus));
                    Changed(nameof(HasScenarioStatus));
                    break;
                // The path is imported after the worker ends; marking a result keeps a non-zero
                // exit from being reported.
                case "calendar":
                    _generatedInput = item.Text("output");
                    _receivedResult = true;
                    break;
                // A failure drops the hash, so the next solve does not reuse a check that may no
                // longer hold.
                case "failure":
                    _validatedHash = null;
                    _status = item.Text("status") + ": " + item.Text("message");
                    AppendLog(_status);
                    Changed(nameof(Status));
                    break;
                case "result":
                    M.RunResult result = item.Read<M.RunResult>("result") ?? throw new InvalidDataException("Empty worker result.");
                    _receivedResult = true;
                    _outputPath = result.OutputPath;
                    _result = result;
                    _lastSuccessfulResult = result;
                    // The holdings list hides lots worth 0.01 or less and sorts the rest largest
                    // first; the proposal below uses every holding.
                    Holdings = result.Holdings.Where(h => h.MarketValue > 0.01).OrderByDescending(h => h.MarketValue).ToList();
                    string summary = string.Create(Culture,
                        $"{item.Text("scenarioName")}  |  {Label(result.Objective)}  |  {result.Status}\n{result.BaseCurrency} {result.MarketValue:N0} market value  |  Book yield {result.WeightedBookYield:P3}  |  Market yield {result.WeightedMarketYield:P3}  |  OAS {result.WeightedSpreadBp:F2} bp  |  Duration {result.WeightedDuration:F2}  |  {result.HoldingCount:N0} lots\nInitial funding {result.InitialFunding:N0}  |  Terminal cash {result.TerminalCash:N0}  |  Swap gross {result.GrossSwapNotionalBase:N0} {result.BaseCurrency}  |  Solved in {result.Seconds:N1} s ({result.Solver})");
                    // A null implied spread means there were no liability payments to price, so
                    // the headline says so instead of a number.
                    string spread = result.LiabilityMatching?.ImpliedSpreadBp is double bp
                        ? string.Create(Culture, $"\nImplied liability spread {bp:N1} bp")
                        : "\nNo liability spread (no liability payments)";
                    _headline = summary + spread + string.Create(Culture,
                        $"  |  {result.ShadowPrices.Count:N0} binding limit(s) priced  |  Fees {result.AnnualManagementFee:N0} a year  |  Cost of capital {result.CapitalCost:N0}");
                    _status = result.Status + ". Output saved to " + result.OutputPath;
                    _scenarioStatus = "Saved scenario SHA256: " + item.Text("scenarioHash");
                    AppendLog(result.Status + ". Output saved to " + result.OutputPath + ". Select View portfolio to inspect the result.");
                    // The proposal is priced against the scenario that was solved, or the imported
                    // input when none was captured; setting it discards any earlier what-if and
                    // SBA check.
                    SetProposal(result.Holdings.Select(h => new OptimiserProposalLine(h.LotId, h.InitialNominal, h.FinalNominal)).ToList(),
                        _runInput ?? _imported,
                        "this session's optimisation (" + Path.GetFileName(result.OutputPath) + ")");
                    NotifyState();
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppendLog("Could not read worker message: " + ex.Message);
        }
    }

    /// <summary>
    /// A null line tells listeners the log was cleared rather than appended to.
    /// </summary>
    void ClearLog()
    {
        _log.Clear();
        LogChanged?.Invoke(this, new OptimiserLogEventArgs(null));
    }

    /// <summary>
    /// Each entry gets a local HH:mm:ss prefix and is passed to listeners as it is added.
    /// </summary>
    void AppendLog(string message)
    {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + message;
        _log.AppendLine(line);
        LogChanged?.Invoke(this, new OptimiserLogEventArgs(line));
    }

    /// <summary>
    /// The what-if and SBA check belong to the old proposal, so both are cleared. Without an input
    /// there are no bond prices, so Trades is empty. Callers raise the notifications.
    /// </summary>
    void SetProposal(IReadOnlyList<OptimiserProposalLine> lines, M.PortfolioInput? input, string source)
    {
        _proposal = lines;
        _proposalInput = input;
        _proposalSource = source;
        _whatIf = null;
        _sbaCheck = null;
        Trades = input is null ? new List<OptimiserTradeRow>() : TradeRows(lines, input);
    }

    /// <summary>
    /// The saved lots are priced against the workbook imported now. A non-empty hash that differs
    /// sets an error but still loads the proposal; an empty hash skips the comparison.
    /// </summary>
    public async Task LoadSavedProposalAsync(string outputPath)
    {
        if (!CanLoadProposal) return;
        M.PortfolioInput input = _imported!;
        OptimiserSavedProposal? saved = null;
        if (!await RunAppStepAsync("Reading the saved proposal…", _ => saved = _service.ReadProposal(outputPath), "The proposal could not be read.") || saved is null) return;
        // The source reads, for example, "file.xlsx (Maximise weighted OAS spread)" when the saved
        // file records an objective.
        SetProposal(saved.Lines, input, Path.GetFileName(outputPath) + (saved.Objective.Length > 0 ? " (" + Label(saved.Objective) + ")" : ""));
        if (saved.InputHash.Length > 0 && !saved.InputHash.Equals(input.SourceHash, StringComparison.OrdinalIgnoreCase))
            _error = "This proposal was solved from a different version of the input workbook (its SHA-256 differs). Lots are matched by LOT_ID; check the what-if carefully.";
        SetStatus("Proposal loaded. Check it against the regimes to recalculate them with the proposed holdings.");
        NotifyState();
        SectionRequested?.Invoke(this, OptimiserSection.ProposedTrades);
    }

    /// <summary>
    /// The run is fetched on the calling thread; the proposal and its input are copied to locals
    /// for the background step, which works on a copy of the run.
    /// </summary>
    public async Task WhatIfAsync()
    {
        if (!CanWhatIf) return;
        var run = RunProvider?.Invoke();
        if (run is null)
        {
            SetError("There is no current run to apply the proposal to.");
            return;
        }
        M.PortfolioInput input = _proposalInput!;
        IReadOnlyList<OptimiserProposalLine> proposal = _proposal!;
        OptimiserWhatIfResult? result = null;
        if (!await RunAppStepAsync("Applying the proposal to a copy of the run and recalculating every switched-on regime…",
                token => result = _service.WhatIf(run, input, proposal, Report, token),
                "The what-if could not be calculated.") || result is null) return;
        _whatIf = result;
        SetStatus("What-if ready: the regimes recalculated with the proposed holdings, everything else unchanged. Save the comparison or open the what-if as the current run.");
        NotifyState();
        SectionRequested?.Invoke(this, OptimiserSection.RegimeComparison);
    }

    /// <summary>
    /// The what-if is copied to a local, so the background write is not affected by later field
    /// changes.
    /// </summary>
    public async Task SaveWhatIfAsync(string path)
    {
        if (!CanSaveWhatIf) return;
        OptimiserWhatIfResult result = _whatIf!;
        if (await RunAppStepAsync("Saving the what-if comparison…", _ => _service.WriteWhatIf(path, result), "The comparison could not be saved."))
            SetStatus("What-if comparison saved to " + path);
    }

    /// <summary>
    /// Hands the what-if to the listener; this class does not change its own run.
    /// </summary>
    public void OpenWhatIfAsRun()
    {
        if (!CanOpenWhatIfRun) return;
        OpenWhatIfRunRequested?.Invoke(this, _whatIf!);
    }

    /// <summary>
    /// A what-if compares against the previous run, so it is discarded; the SBA check does not use
    /// the run and is kept.
    /// </summary>
    public void RunChanged()
    {
        if (_disposed) return;
        if (_whatIf is not null)
        {
            _whatIf = null;
            SetStatus("The current run changed. Check the proposal against the regimes again to compare it with this run.");
        }
        NotifyState();
    }

    /// <summary>
    /// Bonds are indexed by id ignoring case, and the first bond wins when ids repeat. Lines
    /// changing by 0.5 nominal or less are dropped. A change of 1,000,000 at PX_DIRTY 98.5 and FX
    /// 1.25 is worth 1,231,250. An unknown lot gets value 0 and blank names. Buys sort before
    /// sells, then by value, largest first.
    /// </summary>
    static List<OptimiserTradeRow> TradeRows(IReadOnlyList<OptimiserProposalLine> lines, M.PortfolioInput input)
    {
        var bonds = input.Bonds.GroupBy(b => b.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return lines.Where(l => Math.Abs(l.FinalNominal - l.InitialNominal) > 0.5)
            .Select(l =>
            {
                bonds.TryGetValue(l.LotId, out M.Bond? bond);
                double change = l.FinalNominal - l.InitialNominal;
                double value = bond is null ? 0 : change * bond.N("PX_DIRTY") / 100 * Fx(input, bond.T("CRNCY"));
                return new OptimiserTradeRow(l.LotId, bond?.T("SECURITY_NAME") ?? "", bond?.T("CRNCY") ?? "", change > 0 ? "Buy" : "Sell", Math.Abs(change), Math.Abs(value));
            })
            .OrderBy(t => t.Side)
            .ThenByDescending(t => t.MarketValue)
            .ToList();
    }

    /// <summary>
    /// A currency missing from the FX table counts at rate 1.
    /// </summary>
    static double Fx(M.PortfolioInput p, string currency) =>
        p.Fx.FirstOrDefault(f => f.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))?.Rate ?? 1;

    /// <summary>
    /// Shared runner for in-process steps; it refuses to start unless idle. The token is passed
    /// both to the step and to Task.Run, so a cancel before start skips the step. Success requires
    /// no cancellation request and no disposal, so a step cancelled late still returns false. An
    /// error puts its message in Error and the fixed failure text in Status.
    /// </summary>
    async Task<bool> RunAppStepAsync(string message, Action<CancellationToken> step, string failure)
    {
        if (!Idle) return false;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        _busy = true;
        _error = "";
        _activity = "";
        _status = message;
        NotifyState();
        bool ok = false;
        try
        {
            await Task.Run(() => step(operation.Token), operation.Token);
            ok = !operation.IsCancellationRequested && !_disposed;
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) _status = "Cancelled.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_disposed)
            {
                _error = ex.Message;
                _status = failure;
            }
        }
        finally
        {
            _operation = null;
            _busy = false;
            _activity = "";
            if (!_disposed) NotifyState();
        }
        return ok;
    }

    /// <summary>
    /// Progress callback for background steps. Blank messages are ignored and long ones are cut to
    /// 200 characters plus an ellipsis. The update is posted to the context when there is one,
    /// because the caller runs off that thread.
    /// </summary>
    void Report(string message)
    {
        if (string.IsNullOrWhiteSpace(message) || _disposed) return;
        void Show()
        {
            _activity = message.Length > 200 ? message.Substring(0, 200) + "…" : message;
            Changed(nameof(Activity));
        }
        if (_context is null)
        {
            Show();
            return;
        }
        _context.Post(_ => Show(), null);
    }

    /// <summary>
    /// Updates only the status line; broader changes call NotifyState.
    /// </summary>
    void SetStatus(string message)
    {
        _status = message;
        Changed(nameof(Status));
    }

    /// <summary>
    /// Raises both properties, so the error banner shows and hides with the text.
    /// </summary>
    void SetError(string message)
    {
        _error = message;
        Changed(nameof(Error));
        Changed(nameof(HasError));
    }

    /// <summary>
    /// Cancels whichever job is running and drops the large references. Running awaits then see
    /// _disposed and skip their notifications and follow-up imports. The cancellation sources are
    /// disposed by the methods that created them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancelled = true;
        _run?.Cancel();
        _operation?.Cancel();
        _busy = false;
        _workspace = null;
        _imported = null;
        _proposal = null;
        _whatIf = null;
        _result = null;
    }

    /// <summary>
    /// The codes are written into the scenario by ScenarioWorkspace.Build, and the labels are what
    /// the view shows; Label resolves codes through this list.
    /// </summary>
    public static IReadOnlyList<OptimiserObjectiveChoice> Objectives { get; } =
    [
        new OptimiserObjectiveChoice("MAX_BOOK_YIELD", "Maximise weighted book yield"),
        new OptimiserObjectiveChoice("MAX_MARKET_YIELD", "Maximise weighted market yield (YTW)"),
        new OptimiserObjectiveChoice("MAX_SPREAD", "Maximise weighted OAS spread"),
        new OptimiserObjectiveChoice("MAX_BOOK_INCOME", "Maximise annual book income"),
        new OptimiserObjectiveChoice("MAX_COUPON_INCOME", "Maximise coupon income"),
        new OptimiserObjectiveChoice("MAX_EXPECTED_RETURN", "Maximise expected return"),
        new OptimiserObjectiveChoice("MIN_MARKET_VALUE", "Minimise total market value"),
        new OptimiserObjectiveChoice("MIN_PURCHASE_COST", "Minimise purchase cost"),
        new OptimiserObjectiveChoice("MIN_EXPECTED_LOSS", "Minimise expected loss"),
        new OptimiserObjectiveChoice("MIN_CAPITAL", "Minimise capital charge (CAPITAL_FACTOR)"),
        new OptimiserObjectiveChoice("MIN_TURNOVER", "Minimise turnover"),
        new OptimiserObjectiveChoice("MIN_WORST_LOSS", "Minimise worst scenario loss"),
        new OptimiserObjectiveChoice("MIN_CVAR", "Minimise scenario CVaR"),
        new OptimiserObjectiveChoice("MIN_BENCHMARK_L1", "Minimise absolute benchmark deviation"),
        new OptimiserObjectiveChoice("MIN_VARIANCE", "Minimise variance"),
        new OptimiserObjectiveChoice("MIN_TRACKING_ERROR", "Minimise tracking error"),
        new OptimiserObjectiveChoice("MAX_MEAN_VARIANCE", "Maximise return less variance penalty"),
        new OptimiserObjectiveChoice("MAX_RETURN_TO_RISK", "Maximise return / risk (local NLP)"),
        new OptimiserObjectiveChoice("MIN_INITIAL_FUNDING", "Minimise initial funding"),
        new OptimiserObjectiveChoice("MAX_TERMINAL_WEALTH", "Maximise terminal wealth"),
        new OptimiserObjectiveChoice("MIN_FUNDING_AND_CAPITAL_COST", "Minimise day-one funding plus the cost of capital"),
    ];

    /// <summary>
    /// Choices for the kind of nominal limit shown in the scenario editor.
    /// </summary>
    public static IReadOnlyList<OptimiserCapChoice> CapChoices { get; } =
    [
        new OptimiserCapChoice("Max", "Maximum nominal"),
        new OptimiserCapChoice("Min", "Minimum nominal"),
        new OptimiserCapChoice("BuyCap", "Buy cap nominal"),
        new OptimiserCapChoice("SellCap", "Sell cap nominal"),
    ];

    /// <summary>
    /// CalendarFrequency defaults to the first entry, ANNUAL, and is passed to the calendar command
    /// as text.
    /// </summary>
    public static IReadOnlyList<string> CalendarFrequencies { get; } = ["ANNUAL", "QUARTERLY", "MONTHLY"];

    /// <summary>
    /// NotifyState raises exactly these names, so a property missing from this list is not
    /// refreshed by a broad update and needs its own Changed call.
    /// </summary>
    static readonly string[] StateProperties =
    {
        "IsBusy", "IsSolving", "Status", "ScenarioStatus", "HasScenarioStatus", "Error", "HasError", "Activity", "ImportSummary", "InputPath",
        "OutputFolder", "HasInputPath", "HasScenario", "CanImport", "CanCreate", "CanBuildFromRun", "CanReload", "CanChooseOutputFolder",
        "CanEditScenario", "CanCheck", "CanOptimise", "CanCancel", "CanOpenOutput", "CanUseCalendarTools", "CanChangeRunOptions",
        "CanLoadProposal", "CanWhatIf", "CanSaveWhatIf", "CanOpenWhatIfRun", "SelectedObjective", "ScenarioName", "Datasets", "EditorPages",
        "ValidationIssues", "Assumptions", "Changes", "HasResult", "Headline", "OutputPath", "Holdings", "ConstraintResults", "SectorRisk",
        "Cashflows", "FutureTrades", "CurrencyCashflows", "Swaps", "SwapCashflows", "Exposures", "Stress", "ProgressValue", "HasProposal",
        "ProposalSummary", "Trades", "HasWhatIf", "WhatIfSummary", "Comparison", "Positions", "WhatIfNotes", "BuildNotes", "HasBuildNotes",
        "ElapsedText", "CalendarMonths", "CalendarFrequency", "FillMatrices", "SaveDiagnostics", "LastSuccessfulResult", "ShadowPrices",
        "ShadowPriceNote", "LiabilityMatching", "MatchingProfile", "HasLiabilityMatching", "CanSbaCheck", "HasSbaCheck", "SbaCheckSummary",
        "SbaRows", "SbaPositions", "SbaNotes"
    };

    /// <summary>
    /// Selects the worker command built in RunWorkerAsync; only Check and Solve send a captured
    /// scenario with the request.
    /// </summary>
    enum WorkerJob
    {
        Import,
        Check,
        Solve,
        Calendar,
        Ladders,
    }
}
