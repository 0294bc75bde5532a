using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using MimeNo.Licensing;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// The signed-in person's account page: who is signed in, the Microsoft sign-out, and the
/// licence we hold - signed-in identity, plan, organisation, licence end, next refetch.
/// </summary>
public partial class AccountWindow : Window
{
    public AccountWindow(MicrosoftAuthenticationSnapshot? identity, LicenceResolution licence)
    {
        // Identity may be null, which shows a dash, but a licence is always required.
        ArgumentNullException.ThrowIfNull(licence);
        InitializeComponent();
        var view = AccountSummary.Of(licence);
        IdentityText.Text = identity is { IsAuthenticated: true } signedIn
            ? $"{signedIn.DisplayName} ({signedIn.MicrosoftIdentity})"
            : "—";
        PlanText.Text = view.Plan;
        OrganisationText.Text = view.Organisation ?? "—";
        LicenceEndText.Text = view.LicenceEnd ?? "—";
        ValidUntilText.Text = view.ValidUntil ?? "—";
        StampText.Text = view.Stamp ?? "None";
        NoticeText.Text = view.Notice ?? string.Empty;
        NoticeBar.Visibility = view.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        IncludesList.ItemsSource = view.Includes;
        // A ?capture session keeps the button enabled, but its click does nothing.
        SignOutButton.IsEnabled = App.Authentication is not null || App.IsCaptureSession;
    }

    /// <summary>True when the person signed out - the window closed with that intent, and the
    /// caller relaunches the app so launch starts again at sign-in.</summary>
    public bool SignedOut { get; private set; }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // No identity behind a ?capture session - sign-out is inert.
        if (App.IsCaptureSession)
        {
            return;
        }

        // Cancel is the default result, so Enter or closing the box leaves the person signed in.
        var confirmed = MessageBox.Show(
            this,
            "Sign out of SCR Calculator? Your Microsoft sign-in and the licence saved on this computer are removed, and SCR Calculator closes. The next start asks for your Microsoft account.",
            "Sign out",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Cancel) == MessageBoxResult.OK;
        if (!confirmed)
        {
            return;
        }

        try
        {
            // Disabled before the await so a second click cannot start another sign-out while the
            // first is in flight.
            SignOutButton.IsEnabled = false;
            var authentication = App.Authentication;
            if (authentication is not null)
            {
                // Clear our Microsoft sign-in session state before the local licence is dropped.
                await authentication.SignOutAsync();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppErrorLog.Write("Signing out of the Microsoft account", ex);
        }

        // Runs whether or not the Microsoft sign-out succeeded, so a failed or thrown sign-out
        // still drops the saved licence and the window still closes as signed out.
        DesktopLicensing.SignOut(licenceCache: null);
        SignedOut = true;
        DialogResult = true;
    }

    private void AccountPage_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the default browser; without it Process.Start
            // treats the URL as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(this, "Could not open the link.\n\n" + ex.Message, "SCR Calculator",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Set in finally so WPF never tries its own navigation, even when the launch fails.
            e.Handled = true;
        }
    }
}
