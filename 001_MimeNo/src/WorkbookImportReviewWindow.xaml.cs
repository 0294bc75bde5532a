/*
 * Shows the findings from a workbook import, bound through DataContext, and adapts the buttons and
 * guidance to them. In review-only mode, or when any error is present, Continue is hidden and
 * Cancel reads Close. Otherwise Continue sets DialogResult to true so the code showing the dialog
 * can go on with the import.
 */
using MimeNo.Services;
using System.Windows;

namespace MimeNo;

public partial class WorkbookImportReviewWindow : Window
{
    public WorkbookImportReviewWindow(WorkbookImportDiagnostics diagnostics, bool reviewOnly = false)
    {
        InitializeComponent();
        Title = "Review workbook checks — " +
            RuntimeBuildIdentity.ReleaseOf(typeof(WorkbookImportReviewWindow).Assembly);
        DataContext = diagnostics;
        // This check comes before the error and warning checks, so review-only wording wins even
        // when errors exist.
        if (reviewOnly)
        {
            Title = "Workbook checks — " +
                RuntimeBuildIdentity.ReleaseOf(typeof(WorkbookImportReviewWindow).Assembly);
            ContinueButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
            GuidanceText.Text = diagnostics.HasErrors
                ? "Resolve the error-level findings in the workbook before importing it again."
                : "These checks are retained for the currently loaded workbook.";
            return;
        }

        if (diagnostics.HasErrors)
        {
            ContinueButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
            GuidanceText.Text = "Import is blocked because one or more error-level checks failed. Correct the workbook and try again.";
        }
        else if (diagnostics.HasWarnings)
        {
            GuidanceText.Text = "Review the listed input issues before continuing. Routine import notes are shown separately.";
        }
        else
        {
            GuidanceText.Text = "Ready to import.";
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window, and ShowDialog returns true.
        DialogResult = true;
    }
}
