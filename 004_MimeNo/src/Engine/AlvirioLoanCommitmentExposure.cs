namespace MimeNo.Engine;

/// <summary>
/// One borrower's undrawn loan commitment exposure for counterparty default risk.
/// </summary>
public sealed record AlvirioLoanCommitmentExposure(
    string Borrower,
    IReadOnlyList<string> AssetIds,
    double Undrawn,
    int Cqs,
    double ProbabilityOfDefault,
    string Note);
