using System.Diagnostics;
using System.Windows;
using MimeNo.Licensing;

namespace MimeNo;

public partial class MainWindow
{
    /// <summary>Puts the licence in force in the title bar, and what the licence check had to say on the status line.</summary>
    private void ShowLicence()
    {
        var licence = LicenceContext.Current;
        Title = $"{Title} — {licence.StampText ?? $"{licence.PlanName} licence"}";
        if (App.LicenceCheck?.Notice is { } notice)
            _vm.Status = notice;
    }

    /// <summary>Null when the licence in force allows the feature; otherwise why it is blocked.</summary>
    private static string? LicenceTooltip(LicenceFeature feature) =>
        LicenceContext.Current.Allows(feature)
            ? null
            : $"{AccountSummary.FeatureName(feature)} is not included in the {LicenceContext.Current.PlanName} licence.";

    /// <summary>Whether the licence in force allows the feature; when it does not, the person is told why.</summary>
    private bool LicenceAllows(LicenceFeature feature)
    {
        if (LicenceTooltip(feature) is not { } blocked) return true;
        MessageBox.Show(this, blocked + " The Account window shows what your licence includes.", "SCR Calculator",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Opens the Account window. After a sign-out there, SCR Calculator closes and starts again at the sign-in.</summary>
    private void Account_Click(object sender, RoutedEventArgs e)
    {
        var window = new AccountWindow(App.SignedIn,
            App.LicenceCheck ?? new LicenceResolution(LicenceContext.Current, LicenceSource.None, null, null))
        {
            Owner = this
        };
        if (window.ShowDialog() != true || !window.SignedOut) return;
        // The new start waits until this window has really closed (its unsaved-changes prompt answered).
        Closed += (_, _) => Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        Close();
    }
}
