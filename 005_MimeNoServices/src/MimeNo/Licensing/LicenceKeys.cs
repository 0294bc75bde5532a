namespace MimeNo.Licensing;

/// <summary>
/// The licence issuer's public keys this program trusts, as PEM text. The issuer's key is not part
/// of this repository: the list holds only a placeholder, which <see cref="LicenceVerifier"/>
/// drops, so every licence is refused and the program runs under <see cref="Licence.Learning"/>.
/// </summary>
public static class LicenceKeys
{
    /// <summary>Stands where the issuer's public key would be.</summary>
    public const string Placeholder = "The licence issuer's public key is not part of this repository.";

    /// <summary>The keys a licence's signature is checked against.</summary>
    public static IReadOnlyList<string> Trusted { get; } = [Placeholder];

    /// <summary>Whether a key is the placeholder, or blank: no key at all.</summary>
    public static bool IsPlaceholder(string? key) =>
        string.IsNullOrWhiteSpace(key) || key.Contains(Placeholder, StringComparison.Ordinal);

    /// <summary>A production build is one that carries the issuer's key.</summary>
    public static bool IsProductionBuild => Trusted.Any(key => !IsPlaceholder(key));
}
