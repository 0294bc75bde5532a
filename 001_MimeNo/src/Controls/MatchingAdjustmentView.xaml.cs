/*
 * Code-behind for a WPF control that creates its own MatchingAdjustmentViewModel, binds the view
 * to it and turns each button click into one view-model call. Handlers that read or write a
 * workbook first ask for a path through an open or save dialog and return without calling the view
 * model when the user declines. The private _folder field is shared by both dialogs, so the folder
 * chosen last is where the next dialog opens.
 */
using Microsoft.Win32;
using MimeNo.Services;
using MimeNo.ViewModels;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Controls;

public partial class MatchingAdjustmentView : UserControl
{
    /// <summary>
    /// Both dialogs use this filter, so only .xlsx workbooks are offered.
    /// </summary>
    private const string WorkbookFilter = "Excel workbooks (*.xlsx)|*.xlsx";

    public MatchingAdjustmentView()
    {
        InitializeComponent();
        // The ViewModel initializer runs before this body, so the DataContext is the same non-null
        // instance that the handlers call.
        DataContext = ViewModel;
    }

    public MatchingAdjustmentViewModel ViewModel { get; } = new();

    /// <summary>
    /// Stays null until a dialog succeeds; Directory.Exists returns false for null, so the first
    /// dialog opens in its default folder.
    /// </summary>
    private string? _folder;

    /// <summary>
    /// Asks for a save path. Returns null if the user declines.
    /// </summary>
    private string? SaveAs(string title, string suggested)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = WorkbookFilter,
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = suggested,
        };
        if (Directory.Exists(_folder)) dialog.InitialDirectory = _folder;
        // ShowDialog returns a nullable bool, and anything but true counts as declining, leaving
        // _folder unchanged.
        if (DialogText.Localized(dialog).ShowDialog(Window.GetWindow(this)) != true) return null;
        _folder = Path.GetDirectoryName(dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// Asks for a workbook to read. Returns null if the user declines.
    /// </summary>
    private string? OpenFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = WorkbookFilter,
            CheckFileExists = true,
            Multiselect = false,
        };
        if (Directory.Exists(_folder)) dialog.InitialDirectory = _folder;
        if (DialogText.Localized(dialog).ShowDialog(Window.GetWindow(this)) != true) return null;
        _folder = Path.GetDirectoryName(dialog.FileName);
        return dialog.FileName;
    }

    private async void Analyse_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.AnalyseAsync();
        // The bonds tab is selected only when the analysis produced a report, so a failed or
        // cancelled run keeps the current tab.
        if (ViewModel.HasReport) MaTabs.SelectedItem = MaBondsTab;
    }

    private async void LoadSpreads_Click(object sender, RoutedEventArgs e)
    {
        var path = OpenFile("Open a fundamental spread workbook");
        if (path is not null) await ViewModel.LoadSpreadsAsync(path);
    }

    private async void SaveSpreads_Click(object sender, RoutedEventArgs e)
    {
        var path = SaveAs("Save the fundamental spreads",
            MatchingAdjustmentViewModel.SuggestedName("FundamentalSpreads"));
        if (path is not null) await ViewModel.SaveSpreadsAsync(path);
    }

    private async void IllustrativeSpreads_Click(object sender, RoutedEventArgs e)
    {
        // Worth a confirmation: it throws away the fundamental spreads shown.
        var answer = MessageBox.Show(Window.GetWindow(this),
            "Remove the run's fundamental spreads and use the figures built into SCR Calculator (not the PRA's or EIOPA's)?",
            "Matching adjustment", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // No is the default button, so pressing Enter keeps the shown spreads.
        if (answer == MessageBoxResult.Yes) await ViewModel.UseIllustrativeTableAsync();
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var path = SaveAs("Save the matching adjustment results",
            MatchingAdjustmentViewModel.SuggestedName("Results"));
        if (path is not null) await ViewModel.ExportAsync(path);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();
    /// <summary>
    /// The regime is passed as a plain string code, "UK" here and "EU" below, which UseMa must
    /// recognise.
    /// </summary>
    private void UseUkMa_Click(object sender, RoutedEventArgs e) => ViewModel.UseMa("UK");
    private void UseEuMa_Click(object sender, RoutedEventArgs e) => ViewModel.UseMa("EU");
}
