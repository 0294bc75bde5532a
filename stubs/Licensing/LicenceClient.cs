// Stand-in for the client of the licence server, the issuer's web service, which is outside code and
// not part of this repository. It never reaches a server and always refuses: no licence is granted
// here, and the program runs under the built-in Learning licence.
namespace MimeNo.Licensing;

/// <summary>Asks the licence server for a licence: a <see cref="LicenceRequest"/> goes out and a <see cref="LicenceGrant"/> comes back.</summary>
public sealed class LicenceClient
{
    /// <summary>Always fails with a refusal (<see cref="LicenceServerException.IsRefusal"/>).</summary>
    public Task<LicenceGrant> RequestAsync(LicenceRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromException<LicenceGrant>(new LicenceServerException(
            LicenceServerFailure.RefusedLicence,
            "No licence server is part of this build: the licence was refused, and SCR Calculator runs under the Learning licence."));
    }
}
