using Microsoft.Identity.Client;

namespace MimeNo.Services;

/// <summary>
/// Signs the person in with their Microsoft account, work or school or personal, through the
/// Microsoft Authentication Library as a public client, which shows the account choice over the
/// window whose handle the service is given. The client id and the
/// authority come from <see cref="MicrosoftSignInSettings"/>.
/// </summary>
public sealed class MicrosoftAuthenticationService
{
    /// <summary>The tenant every personal Microsoft account signs in from.</summary>
    private const string PersonalAccountsTenant = "9188040d-6c67-4c5b-b112-36a304b66dad";
    private static readonly string[] Scopes = ["User.Read"];

    /// <summary>Null when the sign-in settings are not set: then the Windows account signs in through <see cref="WindowsAccountSignIn"/>.</summary>
    private readonly IPublicClientApplication? _client;
    /// <summary>The account of the last sign-in, whose ID token the licence check asks for.</summary>
    private IAccount? _account;

    public MicrosoftAuthenticationService(Func<IntPtr> parentWindow)
    {
        ArgumentNullException.ThrowIfNull(parentWindow);
        var settings = MicrosoftSignInSettings.Load();
        if (!settings.IsSet) return;
        _client = PublicClientApplicationBuilder.Create(settings.ClientId)
            .WithAuthority(settings.Authority)
            .WithDefaultRedirectUri()
            .WithParentActivityOrWindow(parentWindow)
            .Build();
    }

    /// <summary>
    /// Signs in without asking: the account that last signed in to SCR Calculator, or else the one
    /// signed in to Windows. Null when the person has to choose the account.
    /// </summary>
    public async Task<MicrosoftAuthenticationSnapshot?> TrySignInSilentlyAsync(CancellationToken cancellationToken)
    {
        if (_client is null) return WindowsAccountSignIn.SignIn();
        try
        {
            var account = (await _client.GetAccountsAsync()).FirstOrDefault() ?? PublicClientApplication.OperatingSystemAccount;
            return Remember(await _client.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken), "Single sign-on");
        }
        catch (MsalException)
        {
            // The account needs the person (consent, a password, a choice): the interactive sign-in follows.
            return null;
        }
    }

    /// <summary>Asks the person to choose their Microsoft account and sign in.</summary>
    public async Task<MicrosoftAuthenticationSnapshot?> SignInInteractiveAsync(CancellationToken cancellationToken)
    {
        if (_client is null) return WindowsAccountSignIn.SignIn();
        try
        {
            var result = await _client.AcquireTokenInteractive(Scopes)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync(cancellationToken);
            return Remember(result, "Microsoft sign-in");
        }
        catch (MsalClientException cancelled) when (cancelled.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            return MicrosoftAuthenticationSnapshot.SignedOut("Microsoft sign-in was cancelled",
                "Choose Retry to pick your Microsoft account, or close SCR Calculator.");
        }
        catch (MsalException failed)
        {
            return MicrosoftAuthenticationSnapshot.SignedOut("Microsoft sign-in did not complete", failed.Message);
        }
    }

    /// <summary>The ID token of the signed-in account, which the licence server is shown; null when there is none.</summary>
    public async Task<string?> GetIdTokenAsync(CancellationToken cancellationToken)
    {
        if (_client is null || _account is null) return null;
        try
        {
            return (await _client.AcquireTokenSilent(Scopes, _account).ExecuteAsync(cancellationToken)).IdToken;
        }
        catch (MsalException)
        {
            return null;
        }
    }

    /// <summary>Signs every account out of SCR Calculator, so the next start asks for the account again.</summary>
    public async Task SignOutAsync()
    {
        _account = null;
        if (_client is null) return;
        foreach (var account in await _client.GetAccountsAsync())
            await _client.RemoveAsync(account);
    }

    private MicrosoftAuthenticationSnapshot Remember(AuthenticationResult result, string method)
    {
        _account = result.Account;
        var personal = string.Equals(result.TenantId, PersonalAccountsTenant, StringComparison.OrdinalIgnoreCase);
        return new MicrosoftAuthenticationSnapshot(
            true,
            result.Account.Username,
            result.ClaimsPrincipal?.FindFirst("name")?.Value ?? result.Account.Username,
            personal ? "Personal Microsoft account (MSA)" : "Work or school (Microsoft Entra ID)",
            result.UniqueId,
            personal ? "Not applicable (personal account)" : result.TenantId,
            method,
            string.Empty);
    }
}
