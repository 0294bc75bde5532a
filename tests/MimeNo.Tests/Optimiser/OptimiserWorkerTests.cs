using System.Text.Json;
using ClosedXML.Excel;
using MimeNo.Optimiser;
using Xunit;

namespace MimeNo.Tests.Optimiser;

/// <summary>
/// The worker's jobs, run through OptimiserWorkerProgram.RunAsync as the worker runs them, on
/// workbooks that InputWorkbookWriter writes in a temporary folder.
/// </summary>
public sealed class OptimiserWorkerTests : IDisposable
{
    /// <summary>
    /// A fixed as-of date keeps schedules, counts and hashes independent of the day the tests run.
    /// </summary>
    static readonly DateTime AsOf = new(2026, 6, 30);
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, removed recursively
    /// in Dispose.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("mimeno-optimiser-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// This member hides System.IO.Path inside the class, so framework calls here need the full
    /// name.
    /// </summary>
    string Path(string name) => System.IO.Path.Combine(_folder, name);

    string Workbook(PortfolioInput input, string name = "input.xlsx")
    {
        var path = Path(name);
        InputWorkbookWriter.Write(input, path, ExampleInputs.TemplateDescription);
        return path;
    }

    string Template(Action<PortfolioInput>? change = null)
    {
        var input = ExampleInputs.Template(AsOf);
        change?.Invoke(input);
        return Workbook(input);
    }

    sealed record Run(int Code, List<(string Type, JsonElement Payload)> Events, string Error)
    {
        /// <summary>
        /// Single throws when the event is missing or repeated, so each call also asserts exactly
        /// one event of that type.
        /// </summary>
        public JsonElement Event(string type) => Events.Single(e => e.Type == type).Payload;
        public IEnumerable<string> Log => Events.Where(e => e.Type == "log").Select(e => e.Payload.GetProperty("line").GetString()!);
    }

    static async Task<Run> Worker(string stdin, string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        int code = await OptimiserWorkerProgram.RunAsync(args, new StringReader(stdin), stdout, stderr);
        // Only stdout lines prefixed "@@EVENT " are events; log text and blank lines are skipped.
        // A trailing '\r' is JSON whitespace, so it does not break parsing. Clone keeps each
        // payload usable after its document goes out of scope.
        var events = stdout.ToString().Split('\n')
            .Where(l => l.StartsWith("@@EVENT ", StringComparison.Ordinal))
            .Select(l => JsonDocument.Parse(l["@@EVENT ".Length..]).RootElement)
            .Select(e => (e.GetProperty("type").GetString()!, e.GetProperty("payload").Clone()))
            .ToList();
        return new Run(code, events, stderr.ToString());
    }

    /// <summary>
    /// Jobs other than --session read nothing from standard input, so they get an empty reader.
    /// </summary>
    static Task<Run> Worker(params string[] args) => Worker("", args);

    [Fact]
    public async Task Import_reports_the_workbook_input()
    {
        var run = await Worker("--import", "--input", Template());
        Assert.Equal(0, run.Code);
        // The template workbook holds five bonds, and both the imported input and the validation
        // count must agree on that.
        Assert.Equal(5, run.Event("imported").GetProperty("Input").GetProperty("Bonds").GetArrayLength());
        Assert.Equal(5, run.Event("validated").GetProperty("bonds").GetInt32());
    }

    [Fact]
    public async Task Validate_reports_the_workbook_valid()
    {
        var run = await Worker("--validate", "--input", Template());
        Assert.Equal(0, run.Code);
        Assert.DoesNotContain(run.Event("validation").GetProperty("Issues").EnumerateArray(), i => i.GetProperty("Severity").GetString() == "ERROR");
        Assert.Equal("MAX_MARKET_YIELD", run.Event("validated").GetProperty("objective").GetString());
    }

    [Fact]
    public async Task A_month_end_coupon_schedule_is_regular_and_redeems_at_maturity()
    {
        var input = ExampleInputs.Template(AsOf);
        var bond = input.Bonds[0];
        // Both the next coupon and maturity fall on a month end. Quarterly from 31 Aug 2026 to 31
        // Aug 2030 is 4 × 4 + 1 = 17 dates. The principal of 100 per 100 is paid only across those
        // flows.
        bond.Dates["NXT_CPN_DT"] = new DateTime(2026, 8, 31);
        bond.Dates["MATURITY"] = new DateTime(2030, 8, 31);
        bond.Numbers["CPN_FREQ"] = 4;
        var run = await Worker("--validate", "--input", Workbook(input));
        Assert.Equal(0, run.Code);
        Assert.DoesNotContain(run.Event("validation").GetProperty("Issues").EnumerateArray(), i => i.GetProperty("Severity").GetString() == "ERROR");
        var flows = Analytics.Schedule(input, bond);
        Assert.Equal(17, flows.Count);
        Assert.Equal(100, flows.Sum(f => f.PrincipalPer100));
    }

    [Fact]
    public async Task Solve_writes_the_output_workbook()
    {
        var output = Path("new.xlsx");
        // The output path must not exist yet; an existing file makes the worker exit 3, as a later
        // test shows.
        var run = await Worker("--solve", "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        var result = run.Event("result").GetProperty("result");
        Assert.True(result.GetProperty("ProvenOptimal").GetBoolean());
        Assert.Equal("HiGHS", result.GetProperty("Solver").GetString());
        using var wb = new XLWorkbook(output);
        Assert.True(wb.Worksheets.Contains("Holdings"));
    }

    [Fact]
    public async Task Solve_with_diagnostics_writes_the_json_and_solver_log_beside_the_workbook()
    {
        var output = Path("new.xlsx");
        // With --diagnostics, the extra files take the output's stem: new.xlsx gives new.json and
        // new.solver.log.
        var run = await Worker("--solve", "--diagnostics", "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        Assert.True(File.Exists(output));
        using var json = JsonDocument.Parse(File.ReadAllText(Path("new.json")));
        Assert.Equal(run.Event("result").GetProperty("Status").GetString(), json.RootElement.GetProperty("Status").GetString());
        Assert.True(File.Exists(Path("new.solver.log")));
    }

    [Theory]
    [InlineData("MIN_VARIANCE")]
    [InlineData("MIN_TRACKING_ERROR")]
    [InlineData("MAX_MEAN_VARIANCE")]
    public async Task Quadratic_objectives_solve_with_HiGHS(string objective)
    {
        var output = Path("new.xlsx");
        var run = await Worker("--solve", "--objective", objective, "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        Assert.Equal("Optimal", run.Event("result").GetProperty("Status").GetString());
        // The "Convex QP" log line shows each quadratic objective went down the QP route rather
        // than another solver path.
        Assert.Contains(run.Log, l => l.Contains("Convex QP", StringComparison.Ordinal));
        Assert.True(File.Exists(output));
    }

    [Fact]
    public async Task Return_to_risk_solves_with_NLopt()
    {
        var output = Path("new.xlsx");
        var run = await Worker("--solve", "--objective", "MAX_RETURN_TO_RISK", "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        var result = run.Event("result").GetProperty("result");
        Assert.Equal("NLopt SLSQP", result.GetProperty("Solver").GetString());
        // The status must not contain FeasibleLPStartRetained for this objective.
        Assert.DoesNotContain("FeasibleLPStartRetained", result.GetProperty("Status").GetString());
        Assert.True(File.Exists(output));
    }

    [Fact]
    public async Task Export_model_writes_the_model_json()
    {
        var output = Path("model.json");
        var run = await Worker("--export-model", "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        var model = run.Event("model");
        using var json = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal(model.GetProperty("variables").GetInt32(), json.RootElement.GetProperty("Variables").GetArrayLength());
        Assert.Equal(model.GetProperty("rows").GetInt32(), json.RootElement.GetProperty("Rows").GetArrayLength());
    }

    [Fact]
    public async Task Calendar_writes_a_copy_with_the_new_calendar()
    {
        var output = Path("new.xlsx");
        // A 36-month horizon at ANNUAL frequency gives 3 calendar entries.
        var run = await Worker("--calendar", "--months", "36", "--frequency", "ANNUAL", "--input", Template(), "--output", output);
        Assert.Equal(0, run.Code);
        Assert.Equal(System.IO.Path.GetFullPath(output), run.Event("calendar").GetProperty("output").GetString());
        var read = WorkbookReader.Read(output, null, false);
        Assert.Equal(3, read.Input!.Calendar.Count);
    }

    [Fact]
    public async Task Ladders_write_the_generated_swap_contracts()
    {
        var input = Template();
        // The using block saves and closes the workbook before the worker opens it.
        using (var wb = new XLWorkbook(input))
        {
            var ws = wb.AddWorksheet("SwapLadders");
            // Headers go in row 6 and the single ladder in row 7. Periods 1 to 3 make two adjacent
            // contracts, P001_P002 and P002_P003, with two legs each (4 in all). With
            // INCLUDE_REVERSE false, only PAY contracts are produced.
            string[] headers = ["LADDER_ID", "ENABLED", "SWAP_TYPE", "FIRST_PERIOD", "LAST_PERIOD", "INCLUDE_REVERSE", "ANCHOR_CRNCY", "OTHER_CRNCY", "ANCHOR_CURVE_ID", "OTHER_CURVE_ID", "INFLATION_CURVE_ID", "INDEX_LAG_MONTHS", "FIXED_RATE", "ANCHOR_SPREAD_BP", "OTHER_SPREAD_BP", "MAX_NOTIONAL", "FEE_BP", "UPFRONT_MODE", "DESCRIPTION"];
            object[] values = ["GBPIRS", true, "FIXED_FLOAT", 1, 3, false, "GBP", "GBP", "", "", "", 0, "", 0, 0, 1_000_000, 0, "MODEL_PV", "Ladder"];
            for (int c = 0; c < headers.Length; c++)
            {
                ws.Cell(6, c + 1).Value = headers[c];
                ws.Cell(7, c + 1).Value = XLCellValue.FromObject(values[c]);
            }
            wb.Save();
        }
        var output = Path("new.xlsx");
        var run = await Worker("--ladders", "--input", input, "--output", output);
        Assert.Equal(0, run.Code);
        Assert.Contains("Swap ladders refreshed: 2 contracts, 4 paired legs. Unmanaged contracts retained.", run.Log);
        var read = WorkbookReader.Read(output, null, false);
        Assert.Equal(new[] { "GBPIRS_P001_P002_PAY", "GBPIRS_P002_P003_PAY" }, read.Input!.Swaps.Select(s => s.Id));
    }

    [Fact]
    public async Task Session_validates_the_cached_request_from_standard_input()
    {
        var input = Template();
        var imported = (await Worker("--import", "--input", input)).Event("imported");
        // The request carries the imported input and import issues, as the desktop caches them. It
        // goes to the worker on standard input.
        var request = JsonSerializer.Serialize(new { Input = imported.GetProperty("Input"), ImportIssues = imported.GetProperty("Issues") });
        var run = await Worker(request, ["--session", "--validate"]);
        Assert.Equal(0, run.Code);
        var direct = await Worker("--validate", "--input", input);
        // The same scenario hash from session and direct validation shows the cached request
        // rebuilds the same scenario.
        Assert.Equal(direct.Event("validated").GetProperty("scenarioHash").GetString(), run.Event("validated").GetProperty("scenarioHash").GetString());
    }

    [Fact]
    public async Task Missing_input_prints_the_usage_and_exits_2()
    {
        // Without --input, the worker exits 2 with the usage text on stderr and emits no events.
        var run = await Worker("--validate");
        Assert.Equal(2, run.Code);
        Assert.StartsWith("Usage: SCRCalculator.OptimiserWorker", run.Error);
        Assert.Empty(run.Events);
    }

    [Fact]
    public async Task A_bad_workbook_is_reported_and_not_solved()
    {
        // A HOLDINGS_COUNT upper bound of 1.5 is not a whole count. Validation reports an error,
        // the worker exits 2, and no workbook is written.
        var input = Template(p => p.Constraints.Add(new ConstraintRule { Id = "BAD", Enabled = true, Type = "HOLDINGS_COUNT", Upper = 1.5, Description = "Not a whole count" }));
        var output = Path("new.xlsx");
        var run = await Worker("--solve", "--input", input, "--output", output);
        Assert.Equal(2, run.Code);
        Assert.Contains(run.Event("validation").GetProperty("Issues").EnumerateArray(), i => i.GetProperty("Severity").GetString() == "ERROR");
        Assert.Equal("ValidationFailed", run.Event("failure").GetProperty("status").GetString());
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task An_output_that_exists_is_refused_and_kept()
    {
        var output = Path("new.xlsx");
        // An existing output makes the worker exit 3 and leaves the file's content untouched.
        File.WriteAllText(output, "earlier result");
        var run = await Worker("--solve", "--input", Template(), "--output", output);
        Assert.Equal(3, run.Code);
        Assert.StartsWith("Output already exists.", run.Event("failure").GetProperty("message").GetString());
        Assert.Equal("earlier result", File.ReadAllText(output));
    }

    [Fact]
    public void A_portfolio_held_all_in_cash_reports_zero_weights()
    {
        var input = ExampleInputs.Template(AsOf);
        var model = ModelBuilder.Build(input, Analytics.Prepare(input));
        // An all-zero solution holds nothing, so the market value is 0. The weights are ratios to
        // it, and the assertions require 0 rather than NaN.
        var cash = new double[model.Model.Variables.Count];
        var result = Reporting.Create(model, new SolverOutcome("Optimal", true, true, cash, 0, 0, null, "HiGHS", ""));
        Assert.Equal(0, result.MarketValue);
        Assert.Equal(0, result.WeightedDuration);
        Assert.Equal(0, result.WeightedBookYield);
        Assert.All(result.Holdings, h => Assert.Equal(0, h.Weight));
    }

    [Fact]
    public async Task Holdings_count_limit_is_honoured()
    {
        var input = Template(p => p.Constraints.Add(new ConstraintRule { Id = "COUNT", Enabled = true, Type = "HOLDINGS_COUNT", Upper = 2, Description = "At most two lots" }));
        var run = await Worker("--solve", "--input", input, "--output", Path("new.xlsx"));
        Assert.Equal(0, run.Code);
        var result = run.Event("result").GetProperty("result");
        Assert.InRange(result.GetProperty("HoldingCount").GetInt32(), 1, 2);
        // A lot counts as held above 0.5 nominal, so a solver residue near zero is not counted as
        // a holding.
        Assert.InRange(result.GetProperty("Holdings").EnumerateArray().Count(h => h.GetProperty("FinalNominal").GetDouble() > 0.5), 1, 2);
    }
}
