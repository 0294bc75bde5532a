using System.Windows;
using System.Windows.Controls;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Engine.Explanations;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The explanation tabs of the investigation windows: an item's calculation explained regime by
/// regime, in the context of the results on screen, one tab per regime section.
/// </summary>
internal static class InvestigationExplanations
{
    /// <summary>
    /// The investigation's explanation, built on the item's own calculation with the SBA result and
    /// ICS basis shown in the main window (found through the owners of <paramref name="owner"/>).
    /// </summary>
    public static ItemExplanation Build(object investigation, Window owner, SolvencyCalculationEngine? engine = null)
        => ItemReports.Explain(investigation, ShownContext(owner), engine)
           ?? throw new InvalidOperationException("There is no calculation to explain for this item: recalculate and investigate it again.");

    /// <summary>One tab per regime section; the tab of <paramref name="regime"/> is selected when there is one, else the first.</summary>
    public static void ShowSections(TabControl tabs, ItemExplanation explanation, string? regime)
    {
        tabs.Items.Clear();
        foreach (var section in explanation.Sections)
            tabs.Items.Add(new TabItem { Header = section.Title, Tag = section, Content = TextPage(ExplanationText.Section(section)) });
        tabs.SelectedItem = tabs.Items.OfType<TabItem>()
            .FirstOrDefault(x => x.Tag is ExplanationSection s && string.Equals(s.RegimeKey, regime, StringComparison.OrdinalIgnoreCase))
            ?? tabs.Items.OfType<TabItem>().FirstOrDefault();
    }

    /// <summary>A single tab saying why the explanation could not be built.</summary>
    public static void ShowFailure(TabControl tabs, Exception error)
    {
        tabs.Items.Clear();
        tabs.Items.Add(new TabItem
        {
            Header = "Explanation",
            Content = TextPage("The explanation could not be prepared: " + error.Message
                + Environment.NewLine + "The figures of the investigation are unaffected; the Excel report can still be downloaded."),
            IsSelected = true,
        });
    }

    /// <summary>The whole explanation as plain text, for the clipboard; empty when there is none.</summary>
    public static string Text(ItemExplanation? explanation) => ItemReports.Text(explanation);

    private static TextBox TextPage(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(8),
    };

    /// <summary>The explanation context of the results shown in the main window, or null before any calculation.</summary>
    private static ExplanationContext? ShownContext(Window? window)
    {
        for (; window is not null; window = window.Owner)
            if (window.DataContext is IExplanationContextSource source)
                return source.ExplanationContext;
        return null;
    }
}
