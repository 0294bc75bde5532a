/*
 * Shows an error report in a WPF dialog: the constructor fills the text fields from an ErrorReport
 * and hides parts that have nothing to show, and the static Show method creates, places and opens
 * the dialog modally. If building or showing the dialog throws, Show falls back to ShowPlain, a
 * message box with the report's plain text, whose own failures are only traced. The button
 * handlers copy the details with retries, open the log folder, or call the optional backup
 * callback. Each handler turns its failures into text in the window instead of throwing. A timer
 * restores the copy button's label and is stopped when the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// The calm window shown when something goes wrong in the app: what happened, what the app (or the
/// user) does next, and the details collapsed for support.
/// </summary>
public partial class ErrorReportWindow : Window
{
    private readonly ErrorReport _report;
    private readonly Func<string>? _saveBackup;
    private DispatcherTimer? _copiedTimer;

    public ErrorReportWindow(ErrorReport report, Func<string>? saveBackup = null)
    {
        _report = report ?? throw new ArgumentNullException(nameof(report));
        // The backup callback is dropped when the app must close, and the button visibility below
        // checks this field rather than the argument, so the backup button is hidden in that case.
        _saveBackup = report.AppMustClose ? null : saveBackup;

        InitializeComponent();

        Title = report.AppMustClose ? "SCR Calculator has to close" : "SCR Calculator";
        HeadingText.Text = report.Heading;
        // A period is added unless the message already ends with an ellipsis, so "Could not read
        // the file" gets a period while "Retrying…" is kept as is.
        MessageText.Text = report.Message.EndsWith('…') ? report.Message : report.Message + ".";

        if (string.IsNullOrWhiteSpace(report.Activity))
        {
            ActivityLabel.Visibility = Visibility.Collapsed;
            ActivityText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ActivityText.Text = report.Activity + ".";
        }

        WorkStatusText.Text = report.WorkStatus;
        AdviceText.Text = report.Advice;

        KindText.Text = "Kind of error: " + report.Kind;
        LocationText.Text = "Where: " + (string.IsNullOrWhiteSpace(report.Location) ? "not known" : report.Location);
        LogText.Text = string.IsNullOrWhiteSpace(report.LogPath)
            ? "The log file could not be written; Copy details holds everything support needs."
            : "Log file: " + report.LogPath;
        DetailsBox.Text = report.Details;

        if (report.AppMustClose)
        {
            // TryFindResource gives null when the brush is not found, and the icon then keeps its
            // current colour.
            HeadingIcon.Foreground = TryFindResource("SystemFillColorCriticalBrush") as System.Windows.Media.Brush ?? HeadingIcon.Foreground;
            CloseButton.Content = "Close SCR Calculator";
        }

        BackupButton.Visibility = _saveBackup is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows the window, centred over the owner when there is one that is actually showing
    /// (otherwise centred on the screen). If creating or showing the window itself fails it
    /// degrades to a plain message box, and even that cannot take the app down.
    /// </summary>
    public static void Show(ErrorReport report, Window? owner, Func<string>? saveBackup = null)
    {
        try
        {
            var window = new ErrorReportWindow(report, saveBackup);
            // Only a visible owner is used; with no owner or a hidden one the dialog is centred on
            // the screen.
            if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, window))
            {
                window.Owner = owner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            window.ShowDialog();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("The error window could not be shown: {0}", ex.Message);
            ShowPlain(report, owner);
        }
    }

    /// <summary>The same report as a plain message box — for when WPF itself is what failed.</summary>
    public static void ShowPlain(ErrorReport report, Window? owner)
    {
        try
        {
            var icon = report.AppMustClose ? MessageBoxImage.Error : MessageBoxImage.Warning;
            if (owner is not null && owner.IsVisible)
            {
                MessageBox.Show(owner, report.PlainText, "SCR Calculator", MessageBoxButton.OK, icon);
            }
            else
            {
                MessageBox.Show(report.PlainText, "SCR Calculator", MessageBoxButton.OK, icon);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceError("The error message could not be shown: {0}", ex.Message);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard is shared across the whole machine and can be momentarily unavailable
            // (for instance while a screen-sharing or clipboard tool has it open): try a few times.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Clipboard.SetText(_report.Details);
                    break;
                }
                catch (ExternalException) when (attempt < 4)
                {
                    Thread.Sleep(60);
                }
            }

            CopyButton.Content = "Copied";
            // The timer is created once and reused. Removing the handler before adding it keeps a
            // single subscription, so repeated clicks do not stack handlers.
            _copiedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _copiedTimer.Tick -= CopiedTimer_Tick;
            _copiedTimer.Tick += CopiedTimer_Tick;
            _copiedTimer.Start();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Select the text instead, so the user can still copy it by hand.
            DetailsExpander.IsExpanded = true;
            DetailsBox.Focus();
            DetailsBox.SelectAll();
            CopyButton.Content = "Press Ctrl+C to copy";
            Trace.TraceWarning("The error details could not be copied: {0}", ex.Message);
        }
    }

    private void CopiedTimer_Tick(object? sender, EventArgs e)
    {
        _copiedTimer?.Stop();
        CopyButton.Content = "Copy details";
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the log file's own directory when a path is known. Otherwise, or when
        // GetDirectoryName returns null, it uses the app's log folder.
        var folder = string.IsNullOrWhiteSpace(_report.LogPath)
            ? AppErrorLog.Folder
            : Path.GetDirectoryName(_report.LogPath) ?? AppErrorLog.Folder;
        try
        {
            // Creating the folder first gives the shell an existing folder to open;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the button is disabled and the folder path is written out, so the user
            // can find the folder by hand.
            LogFolderButton.IsEnabled = false;
            LogText.Text = $"The folder could not be opened ({AppErrorLog.ShortMessage(ex)}). It is {folder}.";
            DetailsExpander.IsExpanded = true;
        }
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (_saveBackup is null)
        {
            return;
        }

        BackupText.Visibility = Visibility.Visible;
        try
        {
            // The callback returns the saved file's path, or null when there were no inputs to
            // save. After it returns, the button is disabled, so further clicks cannot save
            // another copy.
            var path = _saveBackup();
            BackupText.Text = path is null
                ? "There are no inputs to save."
                : "Saved as the run “" + Path.GetFileNameWithoutExtension(path) + "” (on the Runs page). The run you are working on is unchanged.";
            BackupButton.IsEnabled = false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Write returns where the details went, or null if they could not be written, in which
            // case that sentence is left out.
            var foundAgain = AppErrorLog.Write("Saving a backup copy after an error", ex);
            BackupText.Text = "The backup copy could not be saved: " + AppErrorLog.ShortMessage(ex) + "."
                + (foundAgain is null ? string.Empty : " The details were saved to " + foundAgain + ".");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer keeps a pending tick from changing the button after the window has
        // closed.
        _copiedTimer?.Stop();
        base.OnClosed(e);
    }
}
