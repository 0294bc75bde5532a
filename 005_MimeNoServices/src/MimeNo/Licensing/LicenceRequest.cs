namespace MimeNo.Licensing;

/// <summary>What a build says about itself: the ID token the logged-in
/// user brought, plus this machine's identity and the build's product and version.</summary>
public sealed record LicenceRequest(
    string IdToken,
    string? DeviceId,
    string? DeviceName,
    string Product,
    string Version);
