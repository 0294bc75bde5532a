namespace MimeNo.Licensing;

/// <summary>
/// The licence the program runs under, where it came from, what the user should be told about
/// it, and the problem that put it there when a licence was refused.
/// </summary>
public sealed record LicenceResolution(Licence Licence, LicenceSource Source, string? Notice, LicenceProblem? Problem);
