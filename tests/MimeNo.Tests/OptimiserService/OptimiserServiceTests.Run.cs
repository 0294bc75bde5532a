using MimeNo.Services.Optimiser;
using Xunit;

namespace MimeNo.Tests.OptimiserService;

/// <summary>The service's members that read a proposal back: they wait for the core (OptimiserWhatIf).</summary>
public sealed partial class OptimiserServiceTests
{
    [Fact]
    public async Task A_solved_proposal_is_read_back_from_its_workbook()
    {
        var (output, request, result) = await Solve();
        OptimiserSavedProposal saved = _service.ReadProposal(output);
        Assert.Equal(result.Holdings.Select(h => h.LotId).Order(), saved.Lines.Select(l => l.LotId).Order());
        foreach (var holding in result.Holdings)
            Assert.Equal(holding.FinalNominal, saved.Lines.Single(l => l.LotId == holding.LotId).FinalNominal, 6);
        // The hashes are hex text, and the casing may differ between the request and the workbook.
        Assert.Equal(request.Input.SourceHash, saved.InputHash, ignoreCase: true);
        Assert.Equal(result.Objective, saved.Objective);
    }
}
