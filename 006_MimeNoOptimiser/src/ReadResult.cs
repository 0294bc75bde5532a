namespace MimeNo.Optimiser;

/// <summary>Immutable reader result shared by preflight, solver, and test mutations.</summary>
public sealed record ReadResult(PortfolioInput? Input, List<Issue> Issues);
