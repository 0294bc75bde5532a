namespace MimeNo.Licensing;

/// <summary>The backend's answer: a compact proof, its plan, and any words
/// it wants the user to see.</summary>
public sealed record LicenceGrant(string? Token, string? Plan, string? Message);
