using System.Security.Cryptography;
using System.Text;

namespace MimeNo.Licensing;

/// <summary>Verifies the licences handed to this computer, against the keys compiled into the program.</summary>
public sealed class LicenceResolver
{
    private readonly LicenceVerifier _verifier;

    private LicenceResolver(LicenceVerifier verifier, string deviceId)
    {
        _verifier = verifier;
        DeviceId = deviceId;
    }

    /// <summary>The resolver of this computer, with <see cref="LicenceVerifier.Default"/>.</summary>
    public static LicenceResolver ForThisComputer() => new(LicenceVerifier.Default, ThisComputer());

    /// <summary>The id a licence is bound to on this computer: a hash of its name.</summary>
    public string DeviceId { get; }

    /// <summary>
    /// The licence handed over in the environment (SCRCALC_LICENCE), verified like any other.
    /// Throws <see cref="LicenceException"/> when it is refused.
    /// </summary>
    public Licence FromEnvironment(string token) => _verifier.Verify(token, DeviceId, DateTimeOffset.UtcNow);

    private static string ThisComputer() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..32];
}
