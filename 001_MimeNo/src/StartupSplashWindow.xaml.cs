/*
 * Shows startup progress while the app signs in to a Microsoft account and checks the licence,
 * moving the progress bar between indeterminate, full and empty. Callers pass
 * SignInCancellationToken to the sign-in so that closing the window can abandon it. After a failed
 * sign-in they can await WaitForRetryAsync, which shows the Retry and Close buttons. That wait
 * completes true when Retry is clicked and false when the window closes. Once the window is
 * closed, a new wait returns false at once.
 */
using System.Diagnostics;
using MimeNo.Licensing;
using MimeNo.Services;
using System.Windows;
using System.Windows.Navigation;

namespace MimeNo;

public partial class StartupSplashWindow : Window
{
    /// <summary>
    /// This is cancelled only in OnClosed, so a sign-in holding this token stops when the user
    /// closes the splash.
    /// </summary>
    private readonly CancellationTokenSource _signInCancellation = new();
    /// <summary>
    /// A new source is created on each WaitForRetryAsync call. A Retry click completes it with true
    /// and OnClosed completes it with false, whichever comes first.
    /// </summary>
    private TaskCompletionSource<bool>? _retryCompletion;
    /// <summary>
    /// This keeps WaitForRetryAsync from showing buttons on a closed window and returning a task
    /// that nothing would ever complete.
    /// </summary>
    private bool _closed;

    public StartupSplashWindow()
    {
        InitializeComponent();
    }

    public CancellationToken SignInCancellationToken => _signInCancellation.Token;

    public void SetStatus(string status)
    {
        StatusTextBlock.Text = status;
    }

    public void SetSignInInProgress(string status)
    {
        ShowRetryChoice(false);
        StartupProgressBar.IsIndeterminate = true;
        MicrosoftIdentityTextBlock.Text = "Waiting for Microsoft sign-in…";
        AccountTypeTextBlock.Text = "Work/School or Personal will be identified after sign-in";
        DetectionNoteTextBlock.Text =
            "SCR Calculator uses your selected Microsoft account identity and whether it is a Work/School or Personal account to sign you in.";
        SetStatus(status);
    }

    /// <summary>
    /// Shows the identity and the account type as separate values so users can
    /// tell a Work/School Entra tenant account from a Personal Microsoft account
    /// at a glance, and announces a successful sign-in before the app opens.
    /// </summary>
    public void SetAuthentication(MicrosoftAuthenticationSnapshot authentication)
    {
        MicrosoftIdentityTextBlock.Text = authentication.MicrosoftIdentity;
        // Only the account type of a signed-in user is mapped to a friendly label. On failure the
        // raw text is shown unchanged.
        AccountTypeTextBlock.Text = authentication.IsAuthenticated
            ? UserFacingAccountType(authentication.AccountType)
            : authentication.AccountType;

        if (authentication.IsAuthenticated)
        {
            StartupProgressBar.IsIndeterminate = false;
            StartupProgressBar.Value = 100;
            ShowRetryChoice(false);
            DetectionNoteTextBlock.Text =
                "This Microsoft account identity and account type will be used to sign you in to SCR Calculator.";
            SetStatus("Microsoft account recognised. Opening SCR Calculator…");
            return;
        }

        // On failure the identity value doubles as the status line and the bar drops to zero. The
        // retry buttons appear only when the caller awaits WaitForRetryAsync.
        StartupProgressBar.IsIndeterminate = false;
        StartupProgressBar.Value = 0;
        DetectionNoteTextBlock.Text = authentication.Note;
        SetStatus(authentication.MicrosoftIdentity);
    }

    /// <summary>Shows indeterminate progress while the licence is checked.</summary>
    public void SetLicenceCheck()
    {
        StartupProgressBar.IsIndeterminate = true;
        SetStatus("Checking your licence…");
    }

    /// <summary>
    /// Reports the resolved licence plan, and any notice that came with it,
    /// before the application opens.
    /// </summary>
    public void SetLicence(LicenceResolution licence)
    {
        StartupProgressBar.IsIndeterminate = false;
        StartupProgressBar.Value = 100;
        // With no notice, the note left by the sign-in step stays on screen.
        if (licence.Notice is { } notice)
        {
            DetectionNoteTextBlock.Text = notice;
        }
        SetStatus($"{licence.Licence.PlanName} licence. Opening SCR Calculator…");
    }

    public Task<bool> WaitForRetryAsync()
    {
        if (_closed)
        {
            return Task.FromResult(false);
        }

        // RunContinuationsAsynchronously makes the awaiting caller resume separately, not inline
        // inside TrySetResult in the click handler or OnClosed.
        _retryCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ShowRetryChoice(true);
        RetrySignInButton.Focus();
        return _retryCompletion.Task;
    }

    private void ShowRetryChoice(bool show)
    {
        foreach (var button in new[] { RetrySignInButton, CloseAppButton })
        {
            button.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = show;
        }
    }

    /// <summary>
    /// The prefix match ignores case, so "personal account" becomes "Personal Microsoft account".
    /// Any value that matches neither prefix passes through unchanged.
    /// </summary>
    private static string UserFacingAccountType(string accountType) => accountType switch
    {
        var value when value.StartsWith("Personal", StringComparison.OrdinalIgnoreCase) => "Personal Microsoft account",
        var value when value.StartsWith("Work or school", StringComparison.OrdinalIgnoreCase) => "Work or school (Microsoft Entra ID)",
        var value => value
    };

    private void RetrySignInButton_Click(object sender, RoutedEventArgs e)
    {
        ShowRetryChoice(false);
        _retryCompletion?.TrySetResult(true);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing runs OnClosed, which cancels sign-in and ends any pending retry wait with false.
        Close();
    }

    private void ExternalLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler rather than treating
            // it as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Could not open the link.\n\n{exception.Message}", "SCR Calculator", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // This is set in finally so the hyperlink is marked handled even when opening the link
            // fails.
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before the pending wait is released, so a caller that retries again
        // after false gets an immediate false.
        _closed = true;
        _signInCancellation.Cancel();
        _retryCompletion?.TrySetResult(false);
        base.OnClosed(e);
    }
}
