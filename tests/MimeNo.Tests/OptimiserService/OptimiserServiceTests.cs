using System.Diagnostics;
using ClosedXML.Excel;
using MimeNo.Optimiser;
using MimeNo.Services.Optimiser;
using Xunit;

namespace MimeNo.Tests.OptimiserService;

/// <summary>
/// The desktop's optimiser service as the Portfolio Optimiser page drives it: the real worker program
/// (SCRCalculator.OptimiserWorker, built beside the tests) runs each job on the example workbook, written in a
/// temporary folder, and its lines are read as the page reads them.
/// </summary>
public sealed partial class OptimiserServiceTests : IDisposable
{
    static readonly DateTime AsOf = new(2026, 6, 30);
    readonly string _folder = Directory.CreateTempSubdirectory("mimeno-optimiser-service-").FullName;
    /// <summary>
    /// The worker is the built program in the test output folder, launched as the desktop launches
    /// it.
    /// </summary>
    readonly OptimiserWorkerLaunch _launch = OptimiserWorkerLaunch.Worker(AppContext.BaseDirectory);
    readonly PortfolioOptimiserDesktopService _service;

    public OptimiserServiceTests() => _service = new PortfolioOptimiserDesktopService(_launch);

    public void Dispose() => Directory.Delete(_folder, true);

    string Path(string name) => System.IO.Path.Combine(_folder, name);

    sealed record Run(int Code, List<OptimiserWorkerEvent> Events)
    {
        public OptimiserWorkerEvent Event(string type) => Events.Single(e => e.Type == type);
    }

    async Task<Run> Worker(IReadOnlyList<string> arguments, SessionRequest? request = null)
    {
        var events = new List<OptimiserWorkerEvent>();
        int code = await _service.RunWorkerAsync(arguments, request, line =>
        {
            // The callback may run on another thread, and the list is not thread-safe. Lines that
            // are not events are skipped.
            lock (events)
                if (OptimiserWorkerEvent.TryParse(line) is { } item) events.Add(item);
            return Task.CompletedTask;
        }, CancellationToken.None);
        return new Run(code, events);
    }

    /// <summary>The example workbook written and imported; the session the page then sends with its scenario.</summary>
    async Task<(SessionRequest Request, Run Import)> Session()
    {
        string input = Path("example.xlsx");
        _service.WriteExample(input, AsOf);
        Run import = await Worker(OptimiserSessionCommands.Import(input));
        PortfolioInput imported = import.Event("imported").ImportedInput()!;
        // The scenario uses the workbook's own objective, so validation reports the hash of the
        // workbook settings as imported.
        PortfolioInput scenario = new ScenarioWorkspace(imported, () => { }).Build(imported.S("Objective"), "Workbook settings");
        return (new SessionRequest(scenario, import.Event("imported").Read<List<Issue>>("issues")!), import);
    }

    async Task<string> ValidatedHash(SessionRequest request) =>
        (await Worker(OptimiserSessionCommands.Validate(), request)).Event("validated").Text("scenarioHash");

    [Fact]
    public async Task The_example_is_imported_and_validated_with_its_scenario_hash()
    {
        var (request, import) = await Session();
        Assert.Equal(0, import.Code);
        Assert.NotEmpty(request.Input.Bonds);
        Assert.Equal(request.Input.Bonds.Count, import.Event("validated").Int("bonds"));
        Assert.DoesNotContain(request.ImportIssues, i => i.Severity == "ERROR");

        Run validate = await Worker(OptimiserSessionCommands.Validate(), request);
        Assert.Equal(0, validate.Code);
        Assert.DoesNotContain(validate.Event("validation").Read<List<Issue>>("issues")!, i => i.Severity == "ERROR");
        // The scenario hash is 64 hex digits, which is 256 bits.
        Assert.Matches("^[0-9A-Fa-f]{64}$", validate.Event("validated").Text("scenarioHash"));
        Assert.Equal(request.Input.SourceHash, validate.Event("validated").Text("inputHash"));
        Assert.Contains(validate.Events, e => e.Type == "phase" && e.Text("phase").Length > 0);
    }

    /// <summary>The example solved, under the hash its validation reported, to a new workbook.</summary>
    async Task<(string Output, SessionRequest Request, RunResult Result)> Solve()
    {
        var (request, _) = await Session();
        string output = Path("proposal.xlsx");
        // The solve carries the hash reported by validation. The worker refuses a solve whose
        // scenario no longer hashes to it.
        Run solve = await Worker(OptimiserSessionCommands.Solve(output, false, await ValidatedHash(request)), request);
        Assert.Equal(0, solve.Code);
        return (output, request, solve.Event("result").Read<RunResult>("result")!);
    }

    [Fact]
    public async Task A_solve_writes_the_proposal_to_a_new_workbook()
    {
        var (output, _, result) = await Solve();
        Assert.Equal(System.IO.Path.GetFullPath(output), result.OutputPath);
        Assert.NotEmpty(result.Holdings);
        using var workbook = new XLWorkbook(output);
        Assert.True(workbook.Worksheets.Contains("Holdings"));
    }

    [Fact]
    public async Task A_solve_under_another_scenarios_hash_is_refused()
    {
        var (request, _) = await Session();
        string output = Path("proposal.xlsx");
        // A hash that is not this scenario's gets exit 3, a "Scenario settings changed" failure
        // and no output file.
        Run solve = await Worker(OptimiserSessionCommands.Solve(output, false, new string('0', 64)), request);
        Assert.Equal(3, solve.Code);
        Assert.Contains("Scenario settings changed", solve.Event("failure").Text("message"));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Cancelling_a_solve_stops_the_worker_process()
    {
        var (request, _) = await Session();
        string output = Path("proposal.xlsx");
        using var cancel = new CancellationTokenSource();
        Process? worker = null;
        // The hash is empty here because this test only checks cancellation.
        Task<int> solve = _service.RunWorkerAsync(OptimiserSessionCommands.Solve(output, false, ""), request, line =>
        {
            // The worker's first line: find its process, then cancel.
            worker ??= Process.GetProcesses().Single(IsWorker);
            cancel.Cancel();
            return Task.CompletedTask;
        }, cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => solve);
        Assert.NotNull(worker);
        // The task ending is not enough: the worker process itself must exit within 10 seconds,
        // and no partial output may remain.
        Assert.True(worker.WaitForExit(10_000));
        Assert.False(File.Exists(output));
    }

    bool IsWorker(Process process)
    {
        // MainModule throws for processes that have exited or cannot be inspected; none of those
        // is the worker.
        try { return process.MainModule?.FileName == _launch.FileName; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return false; }
    }
}
