using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MimeNo.Licensing;

/// <summary>
/// Reads a licence and decides, without any help from a server, whether it is the
/// kind of licence this copy of the calculator will accept.
///
/// <para>
/// The licence is a JSON Web Token (RFC 7519): three dot-separated segments of
/// base64url text holding a header, the claims and an RS256 signature. The
/// signature is made over the first two segments. Because only the issuer has the
/// matching <i>private</i> key and this copy holds only the <i>public</i> half,
/// adding time to a licence means issuing another one; nothing in this process can
/// do it. The signature check is the entire protection of the product — the rest
/// is bookkeeping around it.
/// </para>
///
/// <para>
/// JWT header segments are normally base64url <b>without</b> padding; this verifier
/// accepts both, which is the lenient reading and breaks nothing that we issue.
/// </para>
/// </summary>
public sealed class LicenceVerifier
{
    public const string Issuer = "https://www.licence-issuer.example";
    public const string Audience = "cyraria-app";
    public const int FormatVersion = 1;

    /// <summary>
    /// The verifier this calculator uses, with the keys compiled into it.
    ///
    /// <para>
    /// It must be built from <see cref="LicenceKeys.Trusted"/>, and not from the
    /// keys a licence happens to carry: that one fact is what lets a licence
    /// configured with a public key the verifier does not hold be rejected.
    /// </para>
    /// </summary>
    public static LicenceVerifier Default { get; } = new(LicenceKeys.Trusted);

    private readonly IReadOnlyList<string> _keys;

    public LicenceVerifier(IEnumerable<string> trustedPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedPublicKeys);
        // Placeholder keys are dropped here, so an empty list makes every signature check fail and
        // every licence be rejected.
        _keys = trustedPublicKeys.Where(k => !LicenceKeys.IsPlaceholder(k)).ToList();
    }

    /// <summary>Reads and checks a licence, naming the first thing that is wrong with it.</summary>
    public Licence Verify(string token, string deviceId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        // A null token is read as empty and so reported as unreadable rather than throwing; an
        // empty segment such as "a..b" is rejected too.
        string[] parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length is 0))
            throw new LicenceException(LicenceProblem.Unreadable,
                "This is not an SCR Calculator licence: it cannot be read.");

        JsonElement header, claims;
        byte[] signature;
        try
        {
            header = Json(parts[0]);
            claims = Json(parts[1]);
            signature = Base64Url(parts[2]);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or ArgumentException)
        {
            throw new LicenceException(LicenceProblem.Unreadable,
                "This is not an SCR Calculator licence: it cannot be read.");
        }

        // A segment such as "[]" or "5" parses as JSON but is not an object, and claim lookups
        // need an object.
        if (header.ValueKind is not JsonValueKind.Object || claims.ValueKind is not JsonValueKind.Object)
            throw new LicenceException(LicenceProblem.Unreadable,
                "This is not an SCR Calculator licence: it cannot be read.");

        // The signature is checked before anything in the body is believed. A body
        // that fails to verify tells us nothing true about itself, so reading the
        // plan out of it first would only ever be reading what an editor wrote.
        if (Text(header, "alg") != "RS256"
            || !SignedByTrustedKey(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature))
            throw new LicenceException(LicenceProblem.Signature,
                "The licence was not issued by licence-issuer.example or was changed after it was issued.");

        if (Text(claims, "iss") != Issuer)
            throw new LicenceException(LicenceProblem.Issuer,
                "The licence was not issued by licence-issuer.example.");
        if (!Audiences(claims).Contains(Audience, StringComparer.Ordinal))
            throw new LicenceException(LicenceProblem.Audience,
                "The licence is not a licence of SCR Calculator.");
        // A missing or non-numeric "ver" fails this check just as a wrong number does; "1.9"
        // floors to 1 and passes.
        if (Number(claims, "ver") is not { } version || version != FormatVersion)
            throw new LicenceException(LicenceProblem.Version,
                "The licence is of a kind this version of SCR Calculator cannot read: install the latest version.");

        DateTimeOffset? notBefore = Time(claims, "nbf");
        // A licence with no usable expiry is refused outright, because "exp" is what bounds its
        // life.
        DateTimeOffset expires = Time(claims, "exp")
            ?? throw new LicenceException(LicenceProblem.Unreadable,
                "This is not an SCR Calculator licence: it has no end.");
        // Leeway widens both edges: with nbf at 12:00, a clock reading 11:56 is still accepted.
        if (notBefore is { } start && now + Leeway < start)
            throw new LicenceException(LicenceProblem.NotYetValid,
                $"The licence is valid from {Show(start)}: check the date and time of this computer.");
        if (now - Leeway > expires)
            throw new LicenceException(LicenceProblem.Expired,
                $"The licence expired on {Show(expires)}.");

        string? device = Text(claims, "device");
        // "*" binds to any computer; otherwise the ids compare ignoring case. A missing device
        // claim is always refused.
        if (device is null || (device != "*" && !device.Equals(deviceId, StringComparison.OrdinalIgnoreCase)))
            throw new LicenceException(LicenceProblem.OtherDevice,
                "The licence was issued for another computer.");

        // A missing or non-object section becomes a default element, which Flag and Number read as
        // absent.
        JsonElement features = Object(claims, "features"), limits = Object(claims, "limits");
        return new Licence
        {
            Plan = (Text(claims, "plan") ?? "learning").Trim().ToLowerInvariant(),
            Organisation = Text(claims, "org"),
            OrganisationId = Text(claims, "org_id"),
            Features = new LicenceFeatures(
                Flag(features, "automation"), Flag(features, "tpt"), Flag(features, "batch")),
            MaxPositions = Number(limits, "max_positions") is { } max && max >= 0
                ? (int)Math.Min(max, int.MaxValue) : null,
            Stamp = Text(claims, "stamp"),
            LicenceEnd = DateOnly.TryParseExact(
                Text(claims, "licence_end"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly licenceEnd) ? licenceEnd : null,
            IssuedUtc = Time(claims, "iat"),
            NotBeforeUtc = notBefore,
            ExpiresUtc = expires,
            RefreshAfterUtc = Time(claims, "refresh_after"),
            Message = Text(claims, "msg"),
            Subject = Text(claims, "sub"),
            TenantId = Text(claims, "tid"),
            ObjectId = Text(claims, "oid"),
            Email = Text(claims, "email"),
            Name = Text(claims, "name"),
            Device = device,
            Token = token!.Trim(),
        };
    }

    /// <summary>Reads the licence, or explains the problem without throwing.</summary>
    public Licence? TryVerify(string token, string deviceId, DateTimeOffset now, out LicenceException? problem)
    {
        // Only LicenceException is turned into a result; a null deviceId still throws
        // ArgumentNullException.
        try { problem = null; return Verify(token, deviceId, now); }
        catch (LicenceException ex) { problem = ex; return null; }
    }

    /// <summary>Accepts a licence made with <i>any</i> of the keys this copy trusts.</summary>
    private bool SignedByTrustedKey(byte[] data, byte[] signature)
    {
        // Each key is loaded again on every call, and the first key that verifies ends the search.
        foreach (string pem in _keys)
        {
            try
            {
                using RSA rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                // This is PKCS#1 v1.5 with SHA-256, which is what RS256 names; a signature from
                // any other scheme never verifies.
                if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // A key this copy cannot load simply fails to vouch for anything.
            }
        }
        // Reached when no key verifies, including when the list is empty.
        return false;
    }

    /// <summary>Formats a time in UTC, to the minute, for messages.</summary>
    internal static string Show(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>Allowance for clock differences between a computer and the server that issued the licence.</summary>
    public static readonly TimeSpan Leeway = TimeSpan.FromMinutes(5);

    private static JsonElement Json(string part)
    {
        using JsonDocument document = JsonDocument.Parse(Base64Url(part));
        // The clone outlives the disposed document; without it the returned element would refer to
        // freed memory.
        return document.RootElement.Clone();
    }

    internal static byte[] Base64Url(string text)
    {
        string base64 = text.Replace('-', '+').Replace('_', '/');
        // Pads up to a multiple of four, so "abcdef" gains "==". Input already padded is left
        // unchanged.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }

    private static string? Text(JsonElement element, string name)
    {
        if (element.ValueKind is not JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        // Blank strings count as absent, so a claim of "   " behaves like a missing one.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static long? Number(JsonElement element, string name)
    {
        if (element.ValueKind is not JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind is JsonValueKind.Number)
        {
            if (value.TryGetInt64(out long whole)) return whole;
            // Fractional numbers are floored, so 2.7 reads as 2 and -0.5 as -1; NaN and infinity
            // read as absent.
            return value.TryGetDouble(out double floating) && double.IsFinite(floating) ? (long)Math.Floor(floating) : null;
        }
        return value.ValueKind is JsonValueKind.String
            && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long text)
                ? text : null;
    }

    private static DateTimeOffset? Time(JsonElement element, string name)
        => Number(element, name) is { } seconds && seconds > 0 && seconds < 253_402_300_800
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    private static bool Flag(JsonElement element, string name)
        => element.ValueKind is JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && value.ValueKind is JsonValueKind.True;

    private static JsonElement Object(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Object
            ? value : default;

    private static IEnumerable<string> Audiences(JsonElement claims)
    {
        // A missing "aud" yields nothing, so the audience check fails.
        if (!claims.TryGetProperty("aud", out var value)) yield break;
        if (value.ValueKind is JsonValueKind.String)
        {
            yield return value.GetString()!;
            yield break;
        }
        // Non-string entries in an "aud" array are skipped rather than rejected.
        if (value.ValueKind is JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                if (item.ValueKind is JsonValueKind.String) yield return item.GetString()!;
    }
}
