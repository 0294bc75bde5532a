namespace MimeNo.Bratedor;

/// <summary>Progress percentage and stage message.</summary>
public sealed record RunProgress(int Percent, string Message);
