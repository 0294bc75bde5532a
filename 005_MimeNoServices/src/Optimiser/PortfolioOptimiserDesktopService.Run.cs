using MimeNo.Optimiser;
using MimeNo.Services.BermudaSba;

namespace MimeNo.Services.Optimiser;

/// <summary>The rest of the desktop's optimiser service: what it does with a run, a proposal and an SBA workbook.</summary>
public partial interface IPortfolioOptimiserDesktopService
{
    /// <summary>The optimiser's inputs built from <paramref name="run"/> (see <see cref="OptimiserRunWorkbookBuilder"/>).</summary>
    OptimiserRunWorkbook BuildFromRun(MimeNo.Models.RunModel run, OptimiserBuildOptions options, Action<string> progress, CancellationToken token);

    /// <summary>The proposal a saved optimiser output workbook carries.</summary>
    OptimiserSavedProposal ReadProposal(string path);

    /// <summary>Every switched-on regime of <paramref name="run"/> calculated before and after the proposal.</summary>
    OptimiserWhatIfResult WhatIf(MimeNo.Models.RunModel run, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, Action<string> progress, CancellationToken token);

    /// <summary>Writes the what-if comparison workbook.</summary>
    void WriteWhatIf(string path, OptimiserWhatIfResult result);

    /// <summary>The Bermuda SBA module run on the SBA workbook's assets as they are and with the proposal applied.</summary>
    OptimiserSbaCheckResult SbaCheck(string sbaWorkbook, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, Action<string> progress, CancellationToken token);
}

public sealed partial class PortfolioOptimiserDesktopService
{
    public OptimiserRunWorkbook BuildFromRun(MimeNo.Models.RunModel run, OptimiserBuildOptions options, Action<string> progress, CancellationToken token) =>
        OptimiserRunWorkbookBuilder.Build(run, options, Observe(progress, token));

    public OptimiserSavedProposal ReadProposal(string path) => OptimiserWhatIf.ReadProposal(path);

    public OptimiserWhatIfResult WhatIf(MimeNo.Models.RunModel run, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, Action<string> progress, CancellationToken token) =>
        OptimiserWhatIf.Evaluate(run, input, proposal, Observe(progress, token));

    public void WriteWhatIf(string path, OptimiserWhatIfResult result) => OptimiserWhatIf.WriteComparison(path, result);

    public OptimiserSbaCheckResult SbaCheck(string sbaWorkbook, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, Action<string> progress, CancellationToken token) =>
        OptimiserSbaCheck.Evaluate(new BermudaSbaWorkbookReader().Read(sbaWorkbook, token).Input, input, proposal, token, progress);

    /// <summary>
    /// The run workbook builder and the what-if take no token: the token is observed each time they report a new
    /// stage.
    /// </summary>
    private static Action<string> Observe(Action<string> progress, CancellationToken token) => message =>
    {
        token.ThrowIfCancellationRequested();
        progress(message);
    };
}
