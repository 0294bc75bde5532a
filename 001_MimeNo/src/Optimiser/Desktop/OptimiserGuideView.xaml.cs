/*
 * Shows a searchable list of help topics beside a reading pane. Typing in the search box narrows
 * the list and keeps the current topic selected while it still matches. The selected topic's XML
 * content is rendered into a FlowDocument, with each hit of the search text highlighted. The
 * topics come from the optimiser view model at construction and can be swapped with UseTopics.
 */
using System.Windows.Controls;
using MimeNo.Help;

namespace MimeNo.Optimiser.Desktop;

public partial class OptimiserGuideView : UserControl
{
    private IReadOnlyList<HelpTopic> _topics;
    /// <summary>
    /// Shown in the count line when the search leaves no topic; UseTopics replaces it.
    /// </summary>
    private string _noMatches = "No matching topics. Try duration, constraint, cashflow or solver.";

    public OptimiserGuideView()
    {
        InitializeComponent();
        _topics = MimeNo.ViewModels.PortfolioOptimiserViewModel.GuideTopics;
        // With no topics the list is left without a source and nothing is filtered.
        if (_topics.Count == 0) { TopicCount.Text = "The guide could not be loaded."; return; }
        FilterTopics();
    }

    public void UseTopics(IReadOnlyList<HelpTopic> topics, string noMatches)
    {
        // _topics is set before the search box is cleared, because clearing can raise TextChanged,
        // which filters whatever list is current.
        _topics = topics ?? [];
        _noMatches = noMatches;
        GuideSearch.Clear();
        // Dropping the old selection makes FilterTopics fall back to the first topic of the new
        // list.
        TopicList.SelectedItem = null;
        if (_topics.Count == 0)
        {
            TopicList.ItemsSource = null;
            TopicCount.Text = "The guide could not be loaded.";
            return;
        }
        FilterTopics();
    }

    /// <summary>
    /// Queued on the dispatcher at Input priority rather than run at once, so focus and select-all
    /// happen after the work already pending on the UI thread.
    /// </summary>
    public void FocusSearch() => Dispatcher.BeginInvoke(() =>
    {
        GuideSearch.Focus();
        GuideSearch.SelectAll();
    }, System.Windows.Threading.DispatcherPriority.Input);

    public void ShowTopic(string id)
    {
        // The search is cleared first so the full list is shown; if no topic has this id, the
        // selection is null and the pane keeps what FilterTopics last rendered.
        GuideSearch.Clear();
        TopicList.SelectedItem = _topics.FirstOrDefault(t => t.Id == id);
        if (TopicList.SelectedItem is not null) TopicList.ScrollIntoView(TopicList.SelectedItem);
    }

    private void GuideSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the event firing before the named controls or the topic list exist, such
        // as while InitializeComponent runs.
        if (TopicList is not null && _topics is not null) FilterTopics();
    }

    private void FilterTopics()
    {
        // Read before ItemsSource is replaced, since replacing it resets the selection.
        var selected = TopicList.SelectedItem as HelpTopic;
        var matches = HelpContent.Search(_topics, GuideSearch.Text).ToArray();
        TopicList.ItemsSource = matches;
        TopicCount.Text = matches.Length == 0 ? _noMatches :
            $"{matches.Length} topic(s) — the search matches the full content";
        // Keeps the earlier topic if it is still among the matches, otherwise takes the first
        // match, or null when there are none.
        TopicList.SelectedItem = selected is not null && matches.Contains(selected) ? selected : matches.FirstOrDefault();
        if (matches.Length == 0)
        {
            var empty = NewDocument();
            empty.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                Localization.Localizer.Translate("No matching topics. Clear or change the search to browse the guide."))));
            GuideBody.Document = empty;
            return;
        }
        // Rendered here as well because a selection that did not change raises no
        // SelectionChanged.
        if (TopicList.SelectedItem is HelpTopic shown) Render(shown);
    }

    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TopicList.SelectedItem is HelpTopic topic) Render(topic);
    }

    private static System.Windows.Documents.FlowDocument NewDocument()
    {
        // The very wide column width keeps the document in one column across the pane.
        var document = new System.Windows.Documents.FlowDocument
        {
            LineHeight = 22,
            PagePadding = new System.Windows.Thickness(20, 16, 20, 16),
            ColumnWidth = 10000,
            Background = System.Windows.Media.Brushes.Transparent
        };
        // Resource references rather than fixed values, so the text follows the app's font and
        // theme resources when they change.
        document.SetResourceReference(System.Windows.Documents.FlowDocument.FontFamilyProperty, "AppFontFamily");
        document.SetResourceReference(System.Windows.Documents.FlowDocument.FontSizeProperty, "AppFontSize");
        document.SetResourceReference(System.Windows.Documents.FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");
        return document;
    }

    private void Render(HelpTopic topic)
    {
        var document = NewDocument();
        var heading = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(topic.Title))
        { FontSize = 24, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 16) };
        document.Blocks.Add(heading);
        // Numbers consecutive "step" paragraphs; any other kind or a table restarts the count, so
        // step, step, p, step reads 1, 2, then 1.
        var step = 0;
        foreach (var source in topic.Content.Elements())
        {
            if (source.Name == "table")
            {
                document.Blocks.Add(RenderTable(source));
                step = 0;
                continue;
            }
            var paragraph = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            // An element without a kind attribute renders as a plain paragraph.
            var kind = (string?)source.Attribute("kind") ?? "p";
            var text = source.Value;
            if (kind == "step") text = $"{++step}. {text}"; else step = 0;
            if (kind == "bullet") text = $"• {text}";
            if (kind == "h2")
            {
                paragraph.FontSize = 18;
                paragraph.FontWeight = System.Windows.FontWeights.SemiBold;
                paragraph.Margin = new System.Windows.Thickness(0, 16, 0, 10);
            }
            if (kind == "math" || kind == "code")
            {
                paragraph.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                paragraph.FontSize = 13;
            }
            AddText(paragraph, text); document.Blocks.Add(paragraph);
        }
        GuideBody.Document = document;
        // Each newly shown topic starts at the top rather than at the old scroll position.
        GuideBody.ScrollToHome();
    }
    private System.Windows.Documents.Table RenderTable(System.Xml.Linq.XElement source)
    {
        // The column count is the largest number of cells in any row, so rows of 2 and 3 cells
        // give 3 columns; a table with no rows gets 0.
        int columns = source.Elements("row").Select(r => r.Elements("cell").Count()).DefaultIfEmpty(0).Max();
        var table = new System.Windows.Documents.Table { CellSpacing = 0, FontSize = 13, Margin = new System.Windows.Thickness(0, 2, 0, 16) };
        for (var i = 0; i < columns; i++) table.Columns.Add(new System.Windows.Documents.TableColumn());
        var group = new System.Windows.Documents.TableRowGroup();
        table.RowGroups.Add(group);
        foreach (var rowSource in source.Elements("row"))
        {
            // Only the exact value "true" marks a header row.
            bool header = (string?)rowSource.Attribute("header") == "true";
            var row = new System.Windows.Documents.TableRow();
            if (header) row.SetResourceReference(System.Windows.Documents.TextElement.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
            foreach (var cell in rowSource.Elements("cell"))
            {
                var paragraph = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(0) };
                AddText(paragraph, cell.Value);
                var tableCell = new System.Windows.Documents.TableCell(paragraph)
                {
                    Padding = new System.Windows.Thickness(9, 7, 9, 7),
                    BorderThickness = new System.Windows.Thickness(1),
                    FontWeight = header ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
                };
                tableCell.SetResourceReference(System.Windows.Documents.TableCell.BorderBrushProperty, "CardStrokeColorDefaultBrush");
                row.Cells.Add(tableCell);
            }
            group.Rows.Add(row);
        }
        return table;
    }

    private void AddText(System.Windows.Documents.Paragraph paragraph, string text)
    {
        // Splits the text into runs and highlights each match of the trimmed search, ignoring
        // case. For "Duration and duration" with search "dur" this gives a highlighted "Dur", then
        // "ation and ", a highlighted "dur", then "ation".
        var search = GuideSearch.Text.Trim();
        if (search.Length == 0) { paragraph.Inlines.Add(new System.Windows.Documents.Run(text)); return; }
        int start = 0;
        while (start < text.Length)
        {
            int match = text.IndexOf(search, start, StringComparison.OrdinalIgnoreCase);
            if (match < 0) { paragraph.Inlines.Add(new System.Windows.Documents.Run(text[start..])); return; }
            if (match > start) paragraph.Inlines.Add(new System.Windows.Documents.Run(text[start..match]));
            // The highlighted piece is cut from the text itself, so it keeps the text's own case.
            var highlighted = new System.Windows.Documents.Run(text.Substring(match, search.Length));
            highlighted.SetResourceReference(System.Windows.Documents.TextElement.BackgroundProperty, "SystemFillColorCautionBackgroundBrush");
            paragraph.Inlines.Add(highlighted);
            // The scan resumes after the match, so matches never overlap.
            start = match + search.Length;
        }
    }
}
