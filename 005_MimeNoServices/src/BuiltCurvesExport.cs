namespace MimeNo.Services;

/// <summary>
/// What an export of the built curves wrote: the number of curves, each regime's count as a line,
/// and the curves not written in full, each with its reason.
/// </summary>
public sealed record BuiltCurvesExport(int Curves, IReadOnlyList<string> ByRegime, IReadOnlyList<string> Skipped);
