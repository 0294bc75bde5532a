using MimeNo.Licensing;
using MimeNo.Optimiser;
using MimeNo.Services.Optimiser;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Services;

/// <summary>
/// The optimiser workbook built from a run, checked by the real worker program (built beside the
/// tests) as the Portfolio Optimiser page imports it, and a proposal on it evaluated on the run.
/// </summary>
public sealed class OptimiserRunWorkbookTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mimeno-optimiser-run-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task TheRunsWorkbookIsValidatedByTheWorkerAndAProposalOnItIsEvaluatedOnTheRun()
    {
        LicenceContext.Set(Licence.Learning);
        var run = SolvencyIiTests.SolvencyIiRun();
        var workbook = OptimiserRunWorkbookBuilder.Build(run);
        var path = Path.Combine(_folder, "optimiser.xlsx");
        workbook.Write(path);

        var service = new PortfolioOptimiserDesktopService(OptimiserWorkerLaunch.Worker(AppContext.BaseDirectory));
        var events = new List<OptimiserWorkerEvent>();
        var code = await service.RunWorkerAsync(OptimiserSessionCommands.Import(path), null, line =>
        {
            lock (events)
                if (OptimiserWorkerEvent.TryParse(line) is { } item) events.Add(item);
            return Task.CompletedTask;
        }, CancellationToken.None);

        Assert.Equal(0, code);
        var imported = events.Single(x => x.Type == "imported");
        Assert.DoesNotContain(imported.Read<List<Issue>>("issues")!, x => x.Severity == "ERROR");
        var input = imported.ImportedInput()!;
        Assert.Equal(input.Bonds.Count, events.Single(x => x.Type == "validated").Int("bonds"));

        // The proposal sells half of each lot of the corporate bond the run holds.
        var lots = input.Bonds.Where(x => x.T("SCR_ASSET_ID") == "B1" && x.N("EXISTING_NOMINAL") > 0).ToList();
        Assert.NotEmpty(lots);
        var result = OptimiserWhatIf.Evaluate(run, input,
            lots.Select(x => new OptimiserProposalLine(x.Id, x.N("EXISTING_NOMINAL"), x.N("EXISTING_NOMINAL") / 2)).ToList());

        var change = Assert.Single(result.Positions);
        Assert.Equal(("B1", "Sell part"), (change.AssetId, change.Action));
        Assert.Equal(500, result.Rebalanced.Run.Assets.Single(x => x.Id == "B1").Notional, 6);
        Assert.Equal(1000, run.Assets.Single(x => x.Id == "B1").Notional);
        Assert.True(result.After.Assets.Single(x => x.Id == "B1").BaseValue < result.Before.Assets.Single(x => x.Id == "B1").BaseValue);
        Assert.NotEmpty(result.Rows);
    }
}
