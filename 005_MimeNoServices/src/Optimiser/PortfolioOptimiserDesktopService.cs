using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// The desktop's optimiser service. Each optimiser job runs in its own worker process, started as
/// <paramref name="launch"/> says (by default the running application with <c>--optimiser-worker</c>), so a long
/// solve can be stopped by ending the process.
/// </summary>
public sealed partial class PortfolioOptimiserDesktopService(OptimiserWorkerLaunch? launch = null) : IPortfolioOptimiserDesktopService
{
    // The worker reads and writes UTF-8 without a byte-order mark.
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly OptimiserWorkerLaunch _launch = launch ?? OptimiserWorkerLaunch.CurrentExecutable();

    public void WriteTemplate(string path, DateTime asOf) =>
        InputWorkbookWriter.Write(ExampleInputs.Template(asOf), path, ExampleInputs.TemplateDescription);

    public void WriteExample(string path, DateTime asOf) =>
        InputWorkbookWriter.Write(ExampleInputs.Example(asOf), path, ExampleInputs.ExampleDescription);

    public async Task<int> RunWorkerAsync(IReadOnlyList<string> arguments, SessionRequest? request, Func<string, Task> onLine, CancellationToken token)
    {
        var start = new ProcessStartInfo(_launch.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        foreach (string argument in _launch.PrefixArguments.Concat(arguments)) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("The optimiser worker could not be started.");
        // Ending the process closes its output, which ends both readers below.
        using (token.Register(() => Stop(process)))
        {
            // Both streams are read from the start, so the worker never blocks on a full pipe.
            Task output = Forward(process.StandardOutput, onLine);
            Task errors = Forward(process.StandardError, onLine);
            try
            {
                if (request is not null) await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request, JsonDefaults.Options));
                process.StandardInput.Close();
            }
            catch (IOException) when (token.IsCancellationRequested)
            {
            }
            await Task.WhenAll(output, errors);
            await process.WaitForExitAsync(CancellationToken.None);
        }
        token.ThrowIfCancellationRequested();
        return process.ExitCode;
    }

    private static async Task Forward(StreamReader reader, Func<string, Task> onLine)
    {
        while (await reader.ReadLineAsync() is { } line) await onLine(line);
    }

    private static void Stop(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // it has already exited
    }
}
