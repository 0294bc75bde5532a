/*
 * Hosts a single view model, created with the control and set as its DataContext, and forwards
 * each button to it. Windows file dialogs stay here: Browse picks the input workbook, and Export
 * picks the target .zip before the view model writes to it. After a run that produces a result,
 * the view moves to the scenario results tab.
 */
using Microsoft.Win32;
using MimeNo.Services;
using MimeNo.ViewModels;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Controls;

/// <summary>
/// Code-behind of the Bermuda SBA panel.
/// Keeps only Windows file dialogues in the view; workbook parsing and execution remain behind the view model.
/// </summary>
public partial class BermudaSbaView : UserControl {
    /// <summary>
    /// Created once per control and exposed read-only so that bindings and the click handlers all
    /// work on the same instance.
    /// </summary>
    public BermudaSbaViewModel ViewModel { get; } = new();

    public BermudaSbaView() {
        InitializeComponent();
        DataContext = ViewModel;
    }

    private void Browse_Click(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "Choose the SBA input workbook",
            Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm",
            CheckFileExists = true,
            Multiselect = false
        };
        // The dialog starts in the current workbook's folder only when a path is set and that
        // folder still exists; otherwise the dialog's own default applies.
        if (!string.IsNullOrWhiteSpace(ViewModel.WorkbookPath)) {
            var directory = Path.GetDirectoryName(ViewModel.WorkbookPath);
            if (Directory.Exists(directory)) dialog.InitialDirectory = directory;
        }

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the workbook
        // path unchanged.
        if (DialogText.Localized(dialog).ShowDialog(Window.GetWindow(this)) == true)
            ViewModel.SetWorkbook(dialog.FileName, false);
    }

    private async void Load_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private async void Run_Click(object sender, RoutedEventArgs e) {
        await ViewModel.RunAsync();
        // The tab switch waits for RunAsync to finish, so a run that ends without a result keeps
        // the tab that is already selected.
        if (ViewModel.HasResult) SbaDetailTabs.SelectedItem = SbaScenarioResultsTab;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private async void Export_Click(object sender, RoutedEventArgs e) {
        // Checked before the dialog opens, so no save prompt appears when there is nothing to
        // export.
        if (!ViewModel.CanExport) return;
        // The suggested name stamps local time as yyyyMMdd_HHmmss with the invariant culture, so
        // the digits do not depend on the user's locale.
        var dialog = new SaveFileDialog {
            Title = "Download SBA validation detail",
            Filter = "SBA validation archive (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"Bermuda_SBA_Validation_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.zip"
        };
        if (DialogText.Localized(dialog).ShowDialog(Window.GetWindow(this)) == true)
            await ViewModel.ExportAsync(dialog.FileName);
    }
}
