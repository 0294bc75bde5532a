using MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// How the optimiser worker is started: the prefix arguments go in front of the request's own.
/// </summary>
public sealed record OptimiserWorkerLaunch(string FileName, IReadOnlyList<string> PrefixArguments)
{
    /// <summary>The running executable: SCR Calculator starts its worker from itself.</summary>
    public static OptimiserWorkerLaunch CurrentExecutable()
    {
        var path = Environment.ProcessPath
            ?? throw new InvalidOperationException("The application's executable path is unknown.");
        // The flag goes ahead of the request's arguments so the started copy of the application
        // runs as the worker.
        return new OptimiserWorkerLaunch(path, ["--optimiser-worker"]);
    }

    /// <summary>The worker from its own folder: the native executable, else its dll run through dotnet.</summary>
    public static OptimiserWorkerLaunch Worker(string directory)
    {
        var native = Path.Combine(directory, OperatingSystem.IsWindows()
            ? "SCRCalculator.OptimiserWorker.exe"
            : "SCRCalculator.OptimiserWorker");
        // The native executable wins whenever both files are present; the dll is only the
        // fallback.
        if (File.Exists(native))
            return new OptimiserWorkerLaunch(native, Array.Empty<string>());

        var dll = Path.Combine(directory, "SCRCalculator.OptimiserWorker.dll");
        if (!File.Exists(dll))
            throw new FileNotFoundException("The optimiser worker is not in the folder.", dll);
        // The dll runs through a dotnet host resolved from PATH, so the prefix carries the dll
        // ahead of the request's arguments.
        return new OptimiserWorkerLaunch("dotnet", [dll]);
    }
}

/// <summary>One outcome of validating a workbook.</summary>
public sealed record OptimiserValidation(
    bool Valid, IReadOnlyList<Issue> Issues, string SourceHash, int BondCount, string Objective, string Message);

/// <summary>One outcome of solving.</summary>
public sealed record OptimiserSolve(
    bool Succeeded, string Status, string Message, string? OutputPath, RunResult? Result, IReadOnlyList<Issue> Issues);
