/*
 * Gathers Excel workbook paths from file and folder dialogs, drag and drop, or a caller through
 * AddFiles, and then tests them one at a time when Run is clicked. Each run shows one result row
 * per workbook. Run_Click stays on the dispatcher thread and awaits WorkbookBatchImportTest.Test
 * on a pool thread for each workbook, so progress and results are updated between awaits. The
 * _running flag, set through SetRunning, blocks every input path. UpdateButtons derives each
 * control's enabled state from _running, _files, _report and _savedReport. Closing the window
 * during a run becomes a cancellation, and the window closes itself once Run_Click's finally block
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Microsoft.Win32;
using MimeNo.Engine;
using MimeNo.Services;

namespace MimeNo;

public partial class BatchImportTestWindow : Window
{
    /// <summary>
    /// May be null; LastFolder falls back to it only while no workbook has been added.
    /// </summary>
    private readonly string _initialDirectory;
    private readonly ObservableCollection<string> _files = [];
    private readonly ObservableCollection<WorkbookBatchImportResult> _results = [];
    /// <summary>
    /// Non-null only while a batch runs; Run_Click creates and disposes it, so Cancel_Click and
    /// Window_Closing call it null-conditionally.
    /// </summary>
    private CancellationTokenSource _cancellation;
    /// <summary>
    /// An empty string means no report yet; Copy, Save and UpdateButtons test its Length rather
    /// than null.
    /// </summary>
    private string _report = string.Empty;
    /// <summary>
    /// Path of the last successful save; Run_Click clears it so Open report cannot show a report
    /// from an earlier batch.
    /// </summary>
    private string _savedReport;
    private bool _running;
    /// <summary>
    /// Set by Window_Closing when the user closes during a run; Run_Click's finally block then
    /// closes the window.
    /// </summary>
    private bool _closeWhenDone;

    public BatchImportTestWindow(string initialDirectory = null)
    {
        InitializeComponent();
        _initialDirectory = initialDirectory;
        FilesList.ItemsSource = _files;
        ResultsGrid.ItemsSource = _results;
        // Keeps the count label in step with every add, remove and clear, including additions a
        // caller makes through AddFiles.
        _files.CollectionChanged += (_, _) => UpdateFileCount();
        UpdateButtons();
    }

    /// <summary>
    /// Returns the live collection typed as read-only, so it reflects later additions and removals.
    /// </summary>
    public IReadOnlyCollection<string> Files => _files;
    public string Report => _report;

    // Workbooks may come from a dialog, drag and drop, a folder, or a caller. Every path is normalised to a
    // full path so adding the same file twice is harmless. Non-Excel files never enter the collection, because a
    // mistaken extension must not reach the import service as a damaged workbook.
    public void AddFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths
            .Where(IsWorkbook)
            .Select(Path.GetFullPath))
        {
            // The comparison ignores case, so C:\A.xlsx and c:\a.XLSX count as one entry, and the
            // first spelling added is kept.
            if (!_files.Contains(path, StringComparer.OrdinalIgnoreCase))
                _files.Add(path);
        }

        // Needed because Run is enabled only when the list holds at least one file.
        UpdateButtons();
    }

    /// <summary>
    /// For example, book.xlsx passes, while ~$book.xlsx (the lock file Excel keeps beside an open
    /// workbook) is rejected. Old.xls is also rejected, as is a correctly named path that no longer
    /// exists.
    /// </summary>
    private static bool IsWorkbook(string path) =>
        File.Exists(path)
        && (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
        && !Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal);

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Workbooks to test",
            Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true
        }.Localized();
        // Opens in the folder of the most recently added workbook, or in the initial directory
        // when the list is empty.
        if (LastFolder() is { } directory)
            dialog.InitialDirectory = directory;
        if (dialog.ShowDialog(this) == true)
            AddFiles(dialog.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Folder of workbooks to test" }.Localized();
        if (LastFolder() is { } directory)
            dialog.InitialDirectory = directory;
        if (dialog.ShowDialog(this) != true)
            return;

        // IgnoreInaccessible skips unreadable subfolders instead of throwing partway through the
        // search; recursion follows the check box as it is at click time.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = SubfoldersCheckBox.IsChecked == true,
            IgnoreInaccessible = true
        };
        try
        {
            // The pattern is deliberately broad: IsWorkbook rejects everything that is not .xlsx or .xlsm. Limiting the
            // search to .xls would silently exclude such a workbook.
            var found = Directory.EnumerateFiles(dialog.FolderName, "*.xls*", options)
                .Where(IsWorkbook)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            AddFiles(found);
            // Counts the workbooks found, which can exceed the number newly added when some were
            // already listed.
            StatusText.Text = found.Count == 0
                ? $"No .xlsx or .xlsm workbook in {dialog.FolderName}."
                : $"{found.Count} workbook(s) found in {dialog.FolderName}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "The folder could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns null rather than a blank or vanished directory so callers keep the dialog's default.
    /// For example, a last file of C:\Data\a.xlsx gives C:\Data if that folder still exists.
    /// </summary>
    private string LastFolder()
    {
        var last = _files.LastOrDefault();
        var directory = last is null ? _initialDirectory : Path.GetDirectoryName(last);
        return string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ? null : directory;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing from _files changes SelectedItems while
        // it would be enumerated.
        foreach (var path in FilesList.SelectedItems.OfType<string>().ToList())
            _files.Remove(path);
        UpdateButtons();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        UpdateButtons();
    }

    private void FilesList_KeyDown(object sender, KeyEventArgs e)
    {
        // Ignored during a run, so the list keeps matching the batch under way.
        if (e.Key != Key.Delete || _running)
            return;
        Remove_Click(sender, e);
        e.Handled = true;
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Any file drop shows the copy cursor; non-workbooks are filtered later by AddFiles, so
        // dropping them is accepted and quietly ignored.
        e.Effects = !_running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_running || e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return;
        var paths = new List<string>();
        foreach (var item in dropped)
        {
            if (Directory.Exists(item))
            {
                try
                {
                    // Dropped folders are searched at their top level only, unlike Add folder,
                    // which can recurse.
                    paths.AddRange(Directory.EnumerateFiles(item, "*.xls*", new EnumerationOptions { IgnoreInaccessible = true }));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A dragged folder that disappeared between the event and the enumeration must not abort the
                    // whole drop, so the rest of the items are still offered.
                    StatusText.Text = "A folder could not be read: " + ex.Message;
                }
                continue;
            }
            // Plain files are not checked here; IsWorkbook inside AddFiles filters them.
            paths.Add(item);
        }
        AddFiles(paths);
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
            return;
        if (_files.Count == 0)
        {
            MessageBox.Show(this, "Add at least one workbook.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Captured here, because the window's controls belong to the dispatcher thread while the work below runs in
        // Task.Run on a pool thread, which must not touch them.
        var calculate = CalculateCheckBox.IsChecked == true;
        var information = InformationCheckBox.IsChecked == true;
        // A copy of the list, so the run works on the paths as they were when Run was clicked.
        var paths = _files.ToList();
        var started = DateTime.Now;
        _results.Clear();
        _report = string.Empty;
        _savedReport = null;
        // A fresh source for each run, because a cancelled source cannot be reset.
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        // Inputs are disabled before the first await, so neither a second run nor a list edit can
        // start meanwhile.
        SetRunning(true, paths.Count);
        var cancelled = false;
        try
        {
            // One workbook service and one engine serve the whole batch; each workbook is still tested on its own.
            var excel = new ExcelWorkbookService();
            var engine = new SolvencyCalculationEngine();
            for (var i = 0; i < paths.Count; i++)
            {
                // Checked before each workbook, so a cancel stops the batch between workbooks; the
                // token is also passed into the test itself.
                if (token.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                var path = paths[i];
                // For example: "3 of 10: opening and calculating book.xlsx…".
                ProgressText.Text = $"{i + 1} of {paths.Count}: {(calculate ? "opening and calculating" : "opening")} {Path.GetFileName(path)}…";
                // The value counts finished workbooks: before the third workbook it is 2.
                Progress.Value = i;

                try
                {
                    // Each test is awaited before the next starts, so only one workbook is tested
                    // at a time. The continuation resumes on the dispatcher thread, which keeps
                    // the grid-bound collection on the UI thread.
                    _results.Add(await Task.Run(() => WorkbookBatchImportTest.Test(path, calculate, excel, engine, token), token));
                }
                catch (OperationCanceledException)
                {
                    // A workbook cancelled mid-test leaves no row; results hold only completed
                    // tests.
                    cancelled = true;
                    break;
                }
            }
            // After a cancel this shows the completed count, for example 4 on a maximum of 10.
            Progress.Value = _results.Count;

            // Built from whatever results exist, so a cancelled batch still produces a partial
            // report.
            _report = WorkbookBatchImportTest.Report(_results.ToList(), started, information);
            // Outcomes are matched as strings; an outcome other than Ready, Warnings, Blocked or
            // Unreadable falls into none of these figures.
            var bad = _results.Count(x => x.Outcome is "Blocked" or "Unreadable");
            var warning = _results.Count(x => x.Outcome == "Warnings");
            // A non-empty CalculationFailure marks a workbook that did not calculate; the figure
            // is printed only when calculation was requested.
            var notCalculated = _results.Count(x => x.CalculationFailure.Length > 0);
            // For example: "Cancelled after 4 of 10 workbooks. 3 ready, 1 with warnings, 0 blocked
            // or unreadable, 0 did not calculate." Elapsed time is rounded to whole seconds.
            ProgressText.Text =
                $"{(cancelled ? $"Cancelled after {_results.Count} of {paths.Count} workbooks. " : $"{_results.Count} workbooks tested in {(DateTime.Now - started).TotalSeconds:0} s. ")}" +
                $"{_results.Count(x => x.Outcome == "Ready")} ready, {warning} with warnings, {bad} blocked or unreadable" +
                (calculate ? $", {notCalculated} did not calculate." : ".");
            StatusText.Text = _results.Count == 0
                ? string.Empty
                : "Save the report or copy it; double-click a row to see that workbook's part of the report.";
        }
        finally
        {
            // This also runs if a test throws something other than a cancellation. Nulling the
            // field turns later Cancel calls into no-ops, and the deferred close comes after the
            // controls are re-enabled.
            _cancellation.Dispose();
            _cancellation = null;
            SetRunning(false, paths.Count);
            if (_closeWhenDone)
                Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancellation?.Cancel();
        // Only the message is shown here; Run_Click reports the final state once the current
        // workbook returns.
        ProgressText.Text = "Cancelling after the workbook being read…";
    }

    // Copying and saving are deliberately separate: a report is useful either in the clipboard (to paste into a
    // ticket) or on disk (to compare two builds), and one control each keeps both one click away.
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_report.Length == 0)
            return;
        try
        {
            Clipboard.SetText(_report);
            StatusText.Text = "The report is on the clipboard.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // ExternalException is thrown when another program holds the clipboard open.
            StatusText.Text = "The clipboard is in use by another program; try again or save the report.";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_report.Length == 0)
            return;
        var dialog = new SaveFileDialog
        {
            Title = "Save the batch import report",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"SCR_batch_import_test_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        }.Localized();
        if (LastFolder() is { } directory)
            dialog.InitialDirectory = directory;
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Written as UTF-8 with a byte-order mark, so editors that guess the encoding read
            // non-ASCII text correctly; an existing file is replaced after the dialog's overwrite
            // prompt.
            File.WriteAllText(dialog.FileName, _report, new UTF8Encoding(true));
            _savedReport = dialog.FileName;
            StatusText.Text = "Report saved to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "The report could not be saved: " + ex.Message;
        }
        // Runs after both success and failure; Open report becomes available only once
        // _savedReport is set.
        UpdateButtons();
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        // The saved file may have been moved or deleted since; the click then does nothing.
        if (_savedReport is null || !File.Exists(_savedReport))
            return;
        try
        {
            // UseShellExecute opens the file with the program associated with its extension
            // instead of trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_savedReport) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusText.Text = "The report could not be opened: " + ex.Message;
        }
    }

    // Double-clicking a workbook shows only its part of the report, in a plain window.
    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultsGrid.SelectedItem is not WorkbookBatchImportResult result)
            return;
        // Uses the current check box state and the current time, so the text may differ from the
        // full report built at the end of the run.
        var text = WorkbookBatchImportTest.Report([result], DateTime.Now, InformationCheckBox.IsChecked == true);
        var window = new Window
        {
            Title = result.FileName,
            Owner = this,
            Width = 900,
            Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(8)
            }
        };
        // The style is looked up by resource key and follows later changes to that resource.
        window.SetResourceReference(FrameworkElement.StyleProperty, "AppWindowStyle");
        // Show rather than ShowDialog, so several workbook windows can stay open; being owned,
        // they stay above this window and close with it.
        window.Show();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!_running)
            return;
        // The close is refused and cancellation is requested. When Run_Click later calls Close,
        // _running is false and this handler lets it through.
        e.Cancel = true;
        _closeWhenDone = true;
        _cancellation?.Cancel();
    }

    private void SetRunning(bool running, int count)
    {
        _running = running;
        // OverrideCursor applies to the whole application until it is reset to null.
        Mouse.OverrideCursor = running ? Cursors.AppStarting : null;
        // Math.Max keeps the maximum at least 1, so an empty count never gives a zero range.
        Progress.Maximum = Math.Max(1, count);
        Progress.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        foreach (var control in new UIElement[]
        {
            AddFilesButton, AddFolderButton, SubfoldersCheckBox, RemoveButton, ClearButton,
            CalculateCheckBox, InformationCheckBox, FilesList
        })
            control.IsEnabled = !_running;
        RunButton.IsEnabled = !_running && _files.Count > 0;
        CancelButton.IsEnabled = _running;
        CopyButton.IsEnabled = !_running && _report.Length > 0;
        SaveButton.IsEnabled = !_running && _report.Length > 0;
        OpenReportButton.IsEnabled = !_running && _savedReport is not null;
    }

    /// <summary>
    /// For example, 1 gives "1 workbook to test:" and 3 gives "3 workbooks to test:".
    /// </summary>
    private void UpdateFileCount() =>
        FileCountText.Text = _files.Count == 0
            ? "No workbooks added."
            : $"{_files.Count} workbook{(_files.Count == 1 ? "" : "s")} to test:";
}
