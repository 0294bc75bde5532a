// Stand-in for Microsoft's sign-in service (Microsoft Entra ID through MSAL), which SCR Calculator
// reaches only under an application registration of its own; none belongs to this repository. When
// no ClientId is set in appsettings.json, MicrosoftAuthenticationService signs in through this class:
// the account signed in to Windows, with no ID token, so the licence server is not asked and the
// program runs under the built-in Learning licence. It grants nothing.
namespace MimeNo.Services;

/// <summary>Signs the person in as the account signed in to Windows, without Microsoft's sign-in service.</summary>
public static class WindowsAccountSignIn
{
    /// <summary>The Windows account, signed in: its user name, and its domain (or the computer) in place of the tenant.</summary>
    public static MicrosoftAuthenticationSnapshot SignIn() => new(
        true,
        Environment.UserName,
        Environment.UserName,
        "Windows account",
        "Not applicable (Windows account)",
        Environment.UserDomainName,
        $"Stand-in sign-in: no Microsoft sign-in settings are set in {MicrosoftSignInSettings.FileName}",
        string.Empty);
}
