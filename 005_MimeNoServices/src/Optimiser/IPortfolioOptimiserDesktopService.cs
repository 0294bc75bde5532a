using MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// What the desktop's Portfolio Optimiser page does outside its view model: the optimiser's own workbooks and the
/// worker process that runs each optimiser job. The members that need a run are in
/// <c>PortfolioOptimiserDesktopService.Run.cs</c>.
/// </summary>
public partial interface IPortfolioOptimiserDesktopService
{
    /// <summary>Writes the optimiser's input template (the smallest complete input set) to <paramref name="path"/>.</summary>
    void WriteTemplate(string path, DateTime asOf);

    /// <summary>Writes the optimiser's example input workbook to <paramref name="path"/>.</summary>
    void WriteExample(string path, DateTime asOf);

    /// <summary>
    /// Runs the worker with <paramref name="arguments"/> (see <see cref="OptimiserSessionCommands"/>), writes
    /// <paramref name="request"/> to its standard input, hands each line it prints on to <paramref name="onLine"/>
    /// (awaited, in order) and returns its exit code. Cancellation stops the worker process and throws.
    /// </summary>
    Task<int> RunWorkerAsync(IReadOnlyList<string> arguments, SessionRequest? request, Func<string, Task> onLine, CancellationToken token);
}
