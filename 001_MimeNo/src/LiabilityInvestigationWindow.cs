/*
 * Shows one liability's investigation, builds a regime explanation once the window has loaded, and
 * offers clipboard copy and Excel export. The explanation field is the shared state.
 * ShowExplanation sets it, or clears it when building fails. The copy button is enabled only while
 * it is set, and export passes it on even when it is null. Failures in building, copying and
 * exporting are caught and shown, not rethrown.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MimeNo.Models;
using MimeNo.Services;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo;

public partial class LiabilityInvestigationWindow : Window
{
    private readonly RunModel _run;
    private readonly LiabilityInput _liability;
    private readonly LiabilityInvestigation _investigation;
    private readonly ExcelWorkbookService _excel;
    private ItemExplanation? _explanation;

    public LiabilityInvestigationWindow(RunModel run, LiabilityInput liability, LiabilityInvestigation investigation, ExcelWorkbookService excel)
    {
        InitializeComponent();
        // Deferred to Loaded because OriginRegime is an init property set after the constructor
        // returns, and RegimeTabs must be ready.
        Loaded += (_, _) => ShowExplanation();
        _run = run;
        _liability = liability;
        _investigation = investigation;
        _excel = excel;
        DataContext = investigation;
        Title = "SCR Calculator — Liability investigation — " + liability.Name;
    }

    // Regimes order their sections differently, but each explains the same
    // single-run investigation evidence; origin only suggests a starting tab.
    public string? OriginRegime { get; init; }

    private void ShowExplanation()
    {
        try
        {
            _explanation = InvestigationExplanations.Build(_investigation, this);
            InvestigationExplanations.ShowSections(RegimeTabs, _explanation, OriginRegime);
        }
        catch (Exception ex)
        {
            // Clearing it disables copying and makes any later export receive null.
            _explanation = null;
            InvestigationExplanations.ShowFailure(RegimeTabs, ex);
        }
        finally { CopyExplanationButton.IsEnabled = _explanation is not null; }
    }

    private void CopyExplanation_Click(object sender, RoutedEventArgs e)
    {
        var text = InvestigationExplanations.Text(_explanation);
        // Empty or whitespace text leaves the clipboard untouched.
        if (string.IsNullOrWhiteSpace(text)) return;
        // Clipboard.SetText can throw while another process holds the clipboard, so the failure
        // becomes a warning.
        try { Clipboard.SetText(text); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The explanation could not be copied to the clipboard: " + ex.Message,
                "Copy explanation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var dialog = DialogText.Localized(new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = SafeFileName(_liability.Name) + "-liability-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        });
        // ShowDialog returns false or null when cancelled, and both skip the export.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // _explanation is null here if building it failed on load.
            _excel.ExportLiabilityInvestigation(dialog.FileName, _run, _liability, _investigation, _explanation);
            MessageBox.Show(this, "Calculation report exported. Start on its Overview: each regime has one sheet that opens on a summary of its charges, each linked to the workings that calculate it.",
                "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message,
                "Liability detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_' one for one, so "A/B" gives "A_B" and the length is
        // unchanged.
        return string.Concat(value.Select(ch => invalid.Contains(ch) ? '_' : ch));
    }
}
