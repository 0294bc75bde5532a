/*
 * Writes the chosen example workbooks, or one tailored workbook built from the ticked asset
 * groups, liability kinds and regimes, into a folder, and adds each written path to a list. The
 * tailored options' change notifications re-raise TailoredProblems, so the bound problem list
 * follows every tick. Open takes the path selected in the written list, stores it in
 * WorkbookToOpen and ends the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// Writes the example workbooks that come with the calculator, or a tailored one built from the
/// options ticked, into a folder, and can open one of those written. The folder is handed back so
/// the main window offers it again next time.
/// </summary>
public partial class ExampleWorkbooksWindow : Window, INotifyPropertyChanged
{
    private string _folder;
    private string _status = string.Empty;

    public ExampleWorkbooksWindow(string? folder)
    {
        InitializeComponent();
        // An empty or whitespace folder falls back to a folder under My Documents.
        _folder = string.IsNullOrWhiteSpace(folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SCR Calculator examples")
            : folder;
        Examples = ExampleWorkbooks.All.Select(w => new ExampleWorkbookChoice(w)).ToList();
        // Every option starts ticked, so the first tailored workbook holds a bit of everything.
        AssetGroups = TailoredWorkbooks.AssetGroups.Select(o => new TailoredOptionChoice(o, true)).ToList();
        LiabilityKinds = TailoredWorkbooks.LiabilityKinds.Select(o => new TailoredOptionChoice(o, true)).ToList();
        Regimes = TailoredWorkbooks.Regimes.Select(o => new TailoredOptionChoice(o, true)).ToList();
        // TailoredProblems is computed from the ticks each time it is read and never stored, so
        // every option change must announce it again for the bound list to refresh.
        foreach (var option in AssetGroups.Concat(LiabilityKinds).Concat(Regimes))
            option.PropertyChanged += (_, _) => Raise(nameof(TailoredProblems));
        // DataContext is set last because the option lists have no change notification; bindings
        // must first read them after they are filled.
        DataContext = this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The folder the workbooks are written to.</summary>
    public string? Folder
    {
        get => _folder;
        // Null is stored as an empty string.
        set { _folder = value ?? string.Empty; Raise(nameof(Folder)); }
    }

    /// <summary>The written workbook chosen to open, when the window closes with Open.</summary>
    public string? WorkbookToOpen { get; private set; }

    public IReadOnlyList<ExampleWorkbookChoice> Examples { get; }
    public IReadOnlyList<TailoredOptionChoice> AssetGroups { get; }
    public IReadOnlyList<TailoredOptionChoice> LiabilityKinds { get; }
    public IReadOnlyList<TailoredOptionChoice> Regimes { get; }
    public ObservableCollection<string> Written { get; } = new();

    /// <summary>Why the ticked options cannot make a workbook; empty when they can.</summary>
    public IReadOnlyList<string> TailoredProblems => TailoredWorkbooks.Problems(TailoredChoice());

    public string Status
    {
        get => _status;
        private set { _status = value; Raise(nameof(Status)); }
    }

    private TailoredWorkbookChoice TailoredChoice() => new(
        AssetGroups.Where(o => o.Selected).Select(o => o.Id).ToList(),
        LiabilityKinds.Where(o => o.Selected).Select(o => o.Id).ToList(),
        Regimes.Where(o => o.Selected).Select(o => o.Id).ToList());

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is used as the starting directory only when it exists; otherwise the dialog
        // picks its own.
        var dialog = new OpenFolderDialog { Title = "Choose the folder for the example workbooks", InitialDirectory = Directory.Exists(_folder) ? _folder : null };
        if (dialog.ShowDialog(this) == true) Folder = dialog.FolderName;
    }

    private void WriteExamples_Click(object sender, RoutedEventArgs e)
    {
        // Only workbooks that are both ticked and available are written.
        var chosen = Examples.Where(x => x.Selected && x.Available).ToList();
        if (chosen.Count == 0)
        {
            Status = "Tick the workbooks to write.";
            return;
        }
        try
        {
            // Paths are added one at a time, so if a later workbook fails, the ones already
            // written stay listed while the status shows the error.
            foreach (var example in chosen) Written.Add(ExampleWorkbooks.Write(example.Workbook, _folder, overwrite: false));
            Status = $"{chosen.Count} workbook(s) written to {_folder}.";
            // Selects the first path of this batch. With 3 paths listed and 2 new ones written,
            // Count is 5, so index 3 is chosen.
            WrittenList.SelectedIndex = Written.Count - chosen.Count;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Status = "The workbooks could not be written: " + error.Message;
        }
    }

    private void BuildTailored_Click(object sender, RoutedEventArgs e)
    {
        var choice = TailoredChoice();
        // Any problem blocks writing, and all of them are joined into the status line.
        if (TailoredWorkbooks.Problems(choice).Count > 0)
        {
            Status = string.Join(" ", TailoredWorkbooks.Problems(choice));
            return;
        }
        try
        {
            var result = TailoredWorkbooks.Write(choice, _folder, overwrite: false);
            Written.Add(result.Path);
            WrittenList.SelectedItem = result.Path;
            // The status line then describes what the tailored workbook holds.
            Status = result.Contents;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Status = "The tailored workbook could not be written: " + error.Message;
        }
    }

    private void OpenWorkbook_Click(object sender, RoutedEventArgs e)
    {
        // Only a path the person has selected in the written list can be opened.
        if (WrittenList.SelectedItem is not string path)
        {
            Status = "Write a workbook first, then select it to open it.";
            return;
        }
        WorkbookToOpen = path;
        // Setting DialogResult closes the modal window with a true result, which tells the caller
        // to read WorkbookToOpen.
        DialogResult = true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
