namespace MimeNo.Services;

/// <summary>
/// The sign-in at start-up, which the splash window drives: the account already known is taken
/// when there is one; otherwise the person signs in, and after a sign-in that failed or was
/// cancelled is offered another try, until they sign in or close the window.
/// </summary>
public static class StartupSignInFlow
{
    /// <summary>The signed-in identity, or null when the person closed the window rather than try again.</summary>
    public static async Task<MicrosoftAuthenticationSnapshot?> RunAsync(
        Func<CancellationToken, Task<MicrosoftAuthenticationSnapshot?>> existing,
        Func<CancellationToken, Task<MicrosoftAuthenticationSnapshot?>> signInInteractive,
        Func<Task<bool>> waitForRetry,
        Action<string> setInProgress,
        Action<MicrosoftAuthenticationSnapshot> setAuthentication,
        CancellationToken cancellationToken)
    {
        setInProgress("Looking for your Microsoft account…");
        var snapshot = await existing(cancellationToken);
        // A signed-out identity (the one a sign-out leaves) says why the account has to be chosen;
        // it stays on show while the person chooses.
        if (snapshot is { IsAuthenticated: false })
            setAuthentication(snapshot);
        while (snapshot is not { IsAuthenticated: true })
        {
            if (snapshot is null)
                setInProgress("Waiting for Microsoft sign-in…");
            snapshot = await signInInteractive(cancellationToken)
                ?? MicrosoftAuthenticationSnapshot.SignedOut("Microsoft sign-in did not complete",
                    "Choose Retry to sign in again, or close SCR Calculator.");
            if (snapshot.IsAuthenticated) break;
            setAuthentication(snapshot);
            if (!await waitForRetry()) return null;
            snapshot = null;
        }
        setAuthentication(snapshot);
        return snapshot;
    }
}
