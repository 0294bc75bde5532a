/*
 * Runs one optimiser operation as a worker process driven by command-line switches. Progress goes
 * to stdout as lines made of "@@EVENT " followed by a JSON object with type and payload.
 * RunWithStandardStreamsAsync wraps the console streams and hands them to RunAsync. RunAsync runs
 * a single operation, chosen in a fixed precedence: ladders, calendar, validate or import,
 * export-model, then solve. Input comes either from a workbook path or, with --session, from a
 * SessionRequest JSON read from stdin. Exit codes are 0 for success, 2 for usage or validation
 * failures and 3 for any exception caught during the run.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace MimeNo.Optimiser;

public static class OptimiserWorkerProgram
{
    public const string WorkerSwitch = "--optimiser-worker";

    public static async Task<int> RunWithStandardStreamsAsync(string[] args)
    {
        // UTF-8 without a byte-order mark, so the first line a host reads starts with the text
        // itself. AutoFlush pushes each line out as soon as it is written.
        var utf8 = new System.Text.UTF8Encoding(false);
        using var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
        using var stdout = new StreamWriter(
            Console.OpenStandardOutput(), utf8)
        { AutoFlush = true };
        using var stderr = new StreamWriter(
            Console.OpenStandardError(), utf8)
        { AutoFlush = true };
        return await RunAsync(args, stdin, stdout, stderr)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// FileMode.CreateNew makes the open throw an IOException when the file already exists, so a
    /// JSON output is never overwritten, even if the file appeared after the earlier existence
    /// checks.
    /// </summary>
    internal static void WriteNewJson(string path, object value)
    {
        using var stream = new FileStream(
            path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, value, JsonDefaults.Options);
    }

    public static async Task<int> RunAsync(
        string[] args,
        TextReader stdin,
        TextWriter stdout,
        TextWriter stderr)
    {
        // Every line passed to Line is kept here so that a diagnostic failure report can include
        // the run's log.
        var log = new List<string>();
        // ArgumentValue returns the token that follows a switch, so "--output" given as the last
        // argument yields null. inputPath may later be replaced by the session's source path.
        string? inputPath = ArgumentValue("--input");
        string? output = ArgumentValue("--output");
        string? stamp = ArgumentValue("--stamp");
        bool diagnostics = args.Contains("--diagnostics");
        bool session = args.Contains("--session");
        bool importScenario = args.Contains("--import");
        // A workbook path is required unless --session is given, and at least one operation switch
        // must be present. Otherwise usage goes to stderr and exit code 2 is returned before any
        // event is written.
        if ((!session && inputPath is null)
            || !args.Any(a => a == "--import" || a == "--validate"
                              || a == "--solve" || a == "--export-model"
                              || a == "--calendar" || a == "--ladders"))
        {
            stderr.WriteLine(
                "Usage: SCRCalculator.OptimiserWorker --import|--validate|--solve|--export-model|--calendar|--ladders --input workbook.xlsx [--output new.xlsx|model.json] [--diagnostics] [--objective MAX_BOOK_YIELD] [--expected-hash SHA256] [--stamp \"licence stamp\"]. Desktop --session reads cached SessionRequest from stdin; --expected-session-hash checks its effective settings.");
            return 2;
        }

        // Each event is a single stdout line carrying the "@@EVENT " prefix and a JSON object
        // {type, payload} serialized with the shared options. Flushing after each line keeps the
        // host's view current.
        void Event(string type, object payload)
        {
            stdout.WriteLine("@@EVENT " + JsonSerializer.Serialize(
                new { type, payload }, JsonDefaults.Options));
            stdout.Flush();
        }

        void Line(string line)
        {
            log.Add(line);
            Event("log", new { line });
        }

        // Rejects an output whose full path matches the input's, compared ignoring case, and any
        // path that already exists. It is called before work begins, so a clash fails fast rather
        // than after solving.
        void EnsureDestinationAbsent(string path)
        {
            if (!string.IsNullOrWhiteSpace(inputPath) &&
                Path.GetFullPath(path).Equals(
                    Path.GetFullPath(inputPath),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Output must differ from input.");
            if (File.Exists(path))
                throw new IOException("Output already exists. Choose a new filename: " + path);
        }

        // Writes a failure workbook only for --solve runs that also have --diagnostics and an
        // --output. Any error while writing it is logged and reported as a null path, so it never
        // replaces the original failure.
        string? WriteDiagnosticFailure(
            string status, List<Issue> issues)
        {
            if (!diagnostics || !args.Contains("--solve") || output is null)
                return null;
            try
            {
                EnsureDestinationAbsent(output);
                Directory.CreateDirectory(
                    Path.GetDirectoryName(Path.GetFullPath(output))!);
                OutputWriter.WriteFailure(output, status, issues, log, stamp);
                return Path.GetFullPath(output);
            }
            catch (Exception failureError)
            {
                Line("Failure report could not be written: " + failureError.Message);
                return null;
            }
        }

        void Phase(string phase) => Event("phase", new { phase });
        string? ArgumentValue(string name)
        {
            // Only the first occurrence of a switch is considered.
            int index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length) return null;
            return args[index + 1];
        }

        try
        {
            SessionRequest? request = null;
            // A session skips the workbook: the request supplies the parsed input and the import
            // issues captured earlier. Its source path becomes inputPath for the same-file check.
            if (session)
            {
                if (importScenario || args.Contains("--calendar") || args.Contains("--ladders"))
                    throw new InvalidDataException("This operation requires a workbook, not a cached session.");
                Phase("Receiving cached inputs and scenario settings");
                request = JsonSerializer.Deserialize<SessionRequest>(
                              await stdin.ReadToEndAsync(),
                              JsonDefaults.Options)
                          ?? throw new InvalidDataException("No cached input session was supplied.");
                inputPath = request.Input.SourcePath;
                ScenarioInputs.RestoreComparers(request.Input);
            }

            // Destinations are checked up front so a clash is reported before any long solve. With
            // diagnostics, the sibling .json and .solver.log files that the solve writes must be
            // absent too.
            if (args.Contains("--solve") || args.Contains("--export-model"))
            {
                if (output is null)
                    throw new InvalidDataException("Specify --output.");
                EnsureDestinationAbsent(output);
                if (args.Contains("--solve") && diagnostics)
                {
                    EnsureDestinationAbsent(Path.ChangeExtension(output, ".json"));
                    EnsureDestinationAbsent(Path.ChangeExtension(output, ".solver.log"));
                }
            }
            // Ladders is checked before calendar, so if both switches are present only ladders
            // runs. Neither operation reaches import or validation.
            if (args.Contains("--ladders"))
            {
                if (output is null) throw new InvalidDataException("Specify a new --output workbook.");
                Phase("Generating paired swap ladders and linked cashflow matrices");
                SwapLadders.GenerateCopy(inputPath!, output, Line);
                // The ladders result is reported with the same "calendar" event type that the
                // calendar operation uses.
                Event("calendar", new { output = Path.GetFullPath(output) });
                return 0;
            }
            if (args.Contains("--calendar"))
            {
                if (output is null) throw new InvalidDataException("Specify a new --output workbook.");
                Phase("Generating calendar and preserving matrix values");
                // --months defaults to 600 and --frequency to ANNUAL. A non-numeric month count
                // makes int.Parse throw, which ends in the catch with exit code 3.
                WorkbookTemplate.ExtendCalendar(
                    inputPath!, output,
                    int.Parse(ArgumentValue("--months") ?? "600", CultureInfo.InvariantCulture),
                    ArgumentValue("--frequency") ?? "ANNUAL",
                    args.Contains("--fill-matrices"), Line);
                Event("calendar", new { output = Path.GetFullPath(output) });
                return 0;
            }
            Phase(session ? "Validating current scenario" : "Importing workbook inputs");
            // Session input reuses the stored issues in a new list, so adding validator issues
            // below leaves the request's own list unchanged. Workbook import passes validate:
            // !importScenario, so --import reads without the reader's own validation.
            ReadResult read = request is not null
                ? new ReadResult(request.Input, new List<Issue>(request.ImportIssues))
                : WorkbookReader.Read(inputPath!, ArgumentValue("--objective"),
                    validate: !importScenario);
            if (importScenario && read.Input is not null) Event("imported", new { read.Input, read.Issues });
            // For session and import runs the validator runs here instead, but only when no ERROR
            // issue already exists.
            if ((session || importScenario) && read.Input is not null
                && !read.Issues.Any(i => i.Severity == "ERROR"))
                read.Issues.AddRange(InputValidator.Validate(read.Input));
            Event("validation", new
            {
                read.Issues,
                sourceHash = read.Input?.SourceHash,
                bonds = read.Input?.Bonds.Count ?? 0,
                objective = read.Input?.Settings.GetValueOrDefault("Objective")
            });
            // A missing input or any issue with severity ERROR stops here with exit code 2. A
            // failure report is written only under the conditions checked in
            // WriteDiagnosticFailure.
            if (read.Input is null || read.Issues.Any(i => i.Severity == "ERROR"))
            {
                string? report = WriteDiagnosticFailure(
                    "ValidationFailed", read.Issues);
                Event("failure", new
                {
                    status = "ValidationFailed",
                    message = "Correct the workbook errors before optimising.",
                    reportPath = report
                });
                return 2;
            }

            var input = read.Input;
            // The scenario hash is computed for every run. The source-hash check applies only to
            // workbook runs, while --expected-session-hash is checked in both modes. A mismatch
            // throws, giving exit code 3.
            input.ScenarioHash = ScenarioInputs.Hash(input);
            if (!session)
            {
                string? expected = ArgumentValue("--expected-hash");
                if (expected is not null && !input.SourceHash.Equals(
                        expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Input changed after validation. Validate the saved workbook again.");
            }
            string? expectedSession = ArgumentValue("--expected-session-hash");
            if (expectedSession is not null && !input.ScenarioHash.Equals(
                    expectedSession, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Scenario settings changed after validation. Check the current settings again.");

            // Validate and import build the model without solving, so build errors surface now.
            // This branch takes precedence over --export-model and --solve when several are given.
            if (args.Contains("--validate") || importScenario)
            {
                ModelBuilder.Build(input, Analytics.Prepare(input));
                Event("validated", new
                {
                    scenarioHash = input.ScenarioHash,
                    inputHash = input.SourceHash,
                    bonds = input.Bonds.Count,
                    objective = input.S("Objective")
                });
                return 0;
            }

            if (output is null)
                throw new InvalidDataException("Specify --output.");
            if (args.Contains("--export-model"))
            {
                BuiltModel exported = ModelBuilder.Build(
                    input, Analytics.Prepare(input));
                ModelBuilder.SetObjective(exported, 0.0);
                // The sector file is checked before the main model is written, so a clash stops
                // the export before either file exists.
                if (exported.SectorCaps.Count > 0)
                    EnsureDestinationAbsent(output + ".sector-risk.json");
                Directory.CreateDirectory(
                    Path.GetDirectoryName(Path.GetFullPath(output))!);
                WriteNewJson(output, exported.Model);
                if (exported.SectorCaps.Count > 0)
                {
                    string path = output + ".sector-risk.json";
                    // Per sector cap, the side file carries the components, multiplier and cap,
                    // plus the holding order that the components' columns follow.
                    WriteNewJson(path, new
                    {
                        holdingOrder = exported.Holdings,
                        mainModelStatus =
                            "The main file contains the linear outer relaxation. " +
                            "Each complete sector constraint is " +
                            "||Components * x_holdings||_2 <= SigmaCap; supporting cuts alone are not the complete model.",
                        assets = exported.SectorCaps.Select(c => new
                        {
                            Spec = c.Spec,
                            Components = c.Components,
                            Multiplier = c.Multiplier,
                            SigmaCap = c.SigmaCap
                        })
                    });
                    Line("Full sector norm constraints exported to " + path);
                }
                Event("model", new
                {
                    output,
                    variables = exported.Model.Variables.Count,
                    rows = exported.Model.Rows.Count
                });
                return 0;
            }

            Directory.CreateDirectory(
                Path.GetDirectoryName(Path.GetFullPath(output))!);
            // Any _LogFile setting carried in with the input is dropped. The solver log path is
            // therefore set only when --diagnostics asks for it, beside the output with a
            // .solver.log extension.
            input.Settings.Remove("_LogFile");
            if (diagnostics)
                input.Settings["_LogFile"] = Path.ChangeExtension(
                    Path.GetFullPath(output), ".solver.log");
            // Optimizer.Run receives Line and Phase, so its progress reaches the host as log and
            // phase events.
            RunResult solution = Optimizer.Run(input, Line, Phase);
            Phase("Writing output workbook");
            solution.OutputPath = Path.GetFullPath(output);
            PortfolioOutput.Write(solution, input, output, stamp);
            if (diagnostics)
            {
                // By this point the workbook has been saved, so a JSON write error is only logged
                // and the run still returns 0.
                try { WriteNewJson(Path.ChangeExtension(output, ".json"), solution); }
                catch (Exception jsonError)
                {
                    Line("Portfolio workbook saved; diagnostic JSON could not be written: "
                         + jsonError.Message);
                }
            }
            Event("result", new
            {
                solution.Status,
                solution.OutputPath,
                result = solution,
                scenarioName = input.ScenarioName,
                scenarioHash = input.ScenarioHash
            });
            return 0;
        }
        catch (Exception error)
        {
            // An OptimizationFailure carries its own status into the failure event and report; any
            // other exception is reported as "Error". The message is logged first, so a diagnostic
            // report includes it.
            string status = error is OptimizationFailure failure
                ? failure.Status : "Error";
            Line(error.Message);
            string? report = WriteDiagnosticFailure(status,
                new List<Issue> { new("ERROR", "Run", 0, "", error.Message) });
            Event("failure", new { status, message = error.Message, reportPath = report });
            return 3;
        }
    }
}

/// <summary>
/// An exception carrying a status string, which RunAsync's catch reports in place of the generic
/// "Error".
/// </summary>
public sealed class OptimizationFailure(string message, string status)
    : Exception(message)
{
    public string Status { get; } = status;
}
