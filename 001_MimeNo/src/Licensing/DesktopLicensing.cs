using System.IO;

namespace MimeNo.Licensing;

/// <summary>
/// The desktop's licence check at start-up: the licence saved on this computer, verified as every
/// licence is; the licence server, asked with the signed-in person's ID token when nothing valid is
/// saved or the saved licence is due for refreshing; and the built-in Learning licence whenever
/// no licence is valid. Also the sign-out, which forgets the saved licence.
/// </summary>
public static class DesktopLicensing
{
    /// <summary>The product a licence request names.</summary>
    public const string Product = "SCR Calculator";

    /// <summary>The mark a sign-out leaves beside the saved licence, for the next start to take.</summary>
    private static string SignedOutMarker =>
        Path.Combine(Path.GetDirectoryName(LicenceCache.DefaultPath)!, "signed-out");

    /// <summary>True once after a sign-out, so that start asks for the account instead of signing in silently.</summary>
    public static bool TakeSignedOut()
    {
        if (!File.Exists(SignedOutMarker)) return false;
        try { File.Delete(SignedOutMarker); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return true;
    }

    /// <summary>Forgets the licence saved on this computer and marks the sign-out for the next start.</summary>
    public static void SignOut(LicenceCache? licenceCache)
    {
        (licenceCache ?? LicenceCache.Default).Clear();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SignedOutMarker)!);
            File.WriteAllText(SignedOutMarker, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The licence to run under. A saved licence that verifies and is not yet due for refreshing
    /// is used as it is. Otherwise the licence server is asked (the default client when none is
    /// given): the licence it grants is verified and saved; a refusal clears the saved licence; a
    /// server that cannot answer leaves a valid saved licence in use. Anything else is Learning.
    /// </summary>
    public static async Task<LicenceResolution> ResolveAsync(
        Func<CancellationToken, Task<string?>> getIdToken,
        string appVersion,
        LicenceClient? licenceClient = null,
        LicenceCache? licenceCache = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(getIdToken);
        var cache = licenceCache ?? LicenceCache.Default;
        var deviceId = LicenceResolver.ForThisComputer().DeviceId;
        LicenceException? problem = null;
        var saved = cache.Read() is { } savedToken
            ? LicenceVerifier.Default.TryVerify(savedToken, deviceId, DateTimeOffset.UtcNow, out problem)
            : null;
        if (saved is not null && !(saved.RefreshAfterUtc <= DateTimeOffset.UtcNow))
            return new(saved, LicenceSource.Saved, saved.Message, null);

        var idToken = await getIdToken(cancellationToken);
        if (idToken is null)
            return saved is not null
                ? Offline(saved, "Your Microsoft sign-in gave no ID token to show the licence server.")
                : Learning(problem?.Message ?? "Your Microsoft sign-in gave no ID token to show the licence server.", problem);

        LicenceGrant grant;
        try
        {
            grant = await (licenceClient ?? new LicenceClient()).RequestAsync(
                new LicenceRequest(idToken, deviceId, Environment.MachineName, Product, appVersion), cancellationToken);
        }
        catch (LicenceServerException refused) when (refused.IsRefusal)
        {
            cache.Clear();
            return Learning(refused.Message, null);
        }
        catch (LicenceServerException failed)
        {
            return saved is not null ? Offline(saved, failed.Message) : Learning(failed.Message, problem);
        }

        if (grant.Token is null)
            return Learning(grant.Message ?? "The licence server gave no licence.", problem);
        var granted = LicenceVerifier.Default.TryVerify(grant.Token, deviceId, DateTimeOffset.UtcNow, out var rejected);
        if (granted is null)
            return Learning(rejected!.Message, rejected);
        cache.Write(grant.Token);
        return new(granted, LicenceSource.Website, grant.Message ?? granted.Message, null);
    }

    private static LicenceResolution Offline(Licence saved, string reason) =>
        new(saved, LicenceSource.SavedOffline, $"{reason} The licence saved on this computer is used meanwhile.", null);

    private static LicenceResolution Learning(string notice, LicenceException? problem) =>
        new(Licence.Learning, LicenceSource.None, notice, problem?.Problem);
}
