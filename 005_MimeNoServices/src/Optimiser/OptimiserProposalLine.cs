namespace MimeNo.Services.Optimiser;

/// <summary>One lot of an optimiser proposal: its nominal at the start and the nominal the optimiser proposes.</summary>
public sealed record OptimiserProposalLine(string LotId, double InitialNominal, double FinalNominal);

/// <summary>
/// The proposal a saved optimiser output workbook carries, with the hash of the input it was built
/// from, its objective and its status (each empty when the Summary sheet does not give it).
/// </summary>
public sealed record OptimiserSavedProposal(IReadOnlyList<OptimiserProposalLine> Lines, string InputHash, string Objective, string Status);
