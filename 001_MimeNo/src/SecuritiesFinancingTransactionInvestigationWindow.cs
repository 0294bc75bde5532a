using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// Explanation of how a single securities financing transaction is valued and its SCR calculated,
/// with a tab per enabled capital framework.
/// </summary>
public partial class SecuritiesFinancingTransactionInvestigationWindow : Window
{
    private readonly RunModel _run;
    private readonly SecuritiesFinancingTransactionInput _transaction;
    private readonly SecuritiesFinancingTransactionInvestigation _detail;
    private readonly ExcelWorkbookService _excel;
    private ItemExplanation _explanation;

    public string OriginRegime { get; init; }
    public SecuritiesFinancingTransactionInvestigationWindow(RunModel run, SecuritiesFinancingTransactionInput transaction,
        SecuritiesFinancingTransactionInvestigation detail, ExcelWorkbookService excel)
    {
        InitializeComponent();
        // The explanation is built on Loaded rather than in the constructor, because building it
        // needs the window as owner and the tab control in place.
        Loaded += (_, _) => ShowExplanation();
        _run = run; _transaction = transaction; _detail = detail; _excel = excel;
        DataContext = detail;
        Title = "SCR Calculator — Securities-financing investigation — " + transaction.Name;
    }

    /// <summary>
    /// Builds the explanation. A failure is caught and the tabs show the reason
    /// rather than closing the window, which would also lose the Excel action.
    /// </summary>
    private void ShowExplanation()
    {
        try
        {
            _explanation = InvestigationExplanations.Build(_detail, owner: this);
            InvestigationExplanations.ShowSections(RegimeTabs, _explanation, OriginRegime);
        }
        catch (Exception error)
        {
            _explanation = null;
            InvestigationExplanations.ShowFailure(RegimeTabs, error);
        }
        finally
        {
            // Copy is enabled only when an explanation exists. Download stays available after a
            // failure and then passes a null explanation.
            CopyExplanationButton.IsEnabled = _explanation != null;
        }
    }

    private void CopyExplanation_Click(object sender, RoutedEventArgs e)
    {
        string text = InvestigationExplanations.Text(_explanation);
        // A blank text returns without touching the clipboard.
        if (string.IsNullOrWhiteSpace(text)) return;
        // Clipboard access can throw when another process holds the clipboard. That is reported as
        // a warning instead of crashing.
        try { Clipboard.SetText(text); }
        catch (Exception error)
        {
            MessageBox.Show(this, "The explanation could not be copied to the clipboard: " + error.Message,
                "Copy explanation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = SafeFileName(_transaction.Name) + "-securities-financing-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        }.Localized();
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            _excel.ExportSecuritiesFinancingTransactionInvestigation(dialog.FileName, _run, _transaction, _detail, _explanation);
            MessageBox.Show(this, "Calculation report exported. Start on its Overview: each regime has one sheet that opens on a summary of its charges, each linked to the workings that calculate it.",
                "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Securities-financing detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each invalid file-name character becomes '_', so a transaction name like "A/B" gives "A_B" as
    /// the suggested file name.
    /// </summary>
    private static string SafeFileName(string value)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        return string.Concat(value.Select(ch => invalid.Contains(ch) ? '_' : ch));
    }
}
