using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MimeNo.Help;

/// <summary>
/// The user guide: a search box with the contents (or the search results) on the left and the
/// topic on the right, with its links, the previous and next topics, and a button that shows the
/// main window's page the topic is about. One guide window is kept: opening the guide again turns
/// the open window to the topic asked for.
/// </summary>
public sealed class UserGuideWindow : Window
{
    private static readonly List<UserGuideWindow> OpenWindows = [];

    private readonly UserGuide _guide = UserGuide.Load();
    private readonly TextBox _search = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TreeView _contents = new();
    private readonly ListBox _results = new() { Visibility = Visibility.Collapsed };
    private readonly FlowDocumentScrollViewer _page = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button _showPage = new() { Content = "Show this page", Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Stack<GuideTopic> _history = new();
    private IUserGuideHost? _host;
    private string? _heading;
    private GuideTopic _topic;

    private UserGuideWindow()
    {
        Title = "SCR Calculator user guide";
        SetResourceReference(StyleProperty, "AppWindowStyle");
        Width = 1100;
        Height = 780;
        MinWidth = 640;
        MinHeight = 420;
        _topic = _guide.StartTopic;

        foreach (var chapter in _guide.Chapters)
        {
            var node = new TreeViewItem { Header = chapter.Heading, IsExpanded = true };
            foreach (var topic in chapter.Topics)
                node.Items.Add(new TreeViewItem { Header = topic.ToString(), Tag = topic });
            _contents.Items.Add(node);
        }
        _contents.SelectedItemChanged += (_, e) =>
        {
            if (e.NewValue is TreeViewItem { Tag: GuideTopic topic } && topic != _topic) Show(topic);
        };
        _results.DisplayMemberPath = nameof(GuideSearchResult.Title);
        _results.SelectionChanged += (_, _) =>
        {
            if (_results.SelectedItem is GuideSearchResult result) Show(result.Topic, SearchWords());
        };
        _search.TextChanged += (_, _) => ShowSearch();
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _results.Items.Count > 0) _results.SelectedIndex = 0;
        };
        _showPage.Click += (_, _) => ShowPage();

        var back = Command("Back", () => { if (_history.Count > 0) Show(_history.Pop(), remember: false); });
        var previous = Command("Previous", () => { if (_guide.Previous(_topic) is { } topic) Show(topic); });
        var next = Command("Next", () => { if (_guide.Next(_topic) is { } topic) Show(topic); });
        var commands = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(back);
        buttons.Children.Add(previous);
        buttons.Children.Add(next);
        buttons.Children.Add(_showPage);
        DockPanel.SetDock(buttons, Dock.Left);
        commands.Children.Add(buttons);
        commands.Children.Add(_note);

        var left = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
        var searchCaption = new TextBlock { Text = "Search the guide", Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(searchCaption, Dock.Top);
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(searchCaption);
        left.Children.Add(_search);
        var lists = new Grid();
        lists.Children.Add(_contents);
        lists.Children.Add(_results);
        left.Children.Add(lists);

        var right = new DockPanel();
        DockPanel.SetDock(commands, Dock.Top);
        right.Children.Add(commands);
        right.Children.Add(_page);

        var root = new Grid { Margin = new Thickness(12) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        root.Children.Add(left);
        root.Children.Add(right);
        Content = root;
        Closed += (_, _) => OpenWindows.Remove(this);
    }

    /// <summary>
    /// Opens the guide at a topic (the first topic when the id is unknown or null). The host shows
    /// the main window's pages; the heading is the page of that window the guide was opened from,
    /// tried first when the topic's page is shown.
    /// </summary>
    public static void Open(Window? owner, string? topicId, IUserGuideHost? host, string? heading = null)
    {
        var window = OpenWindows.FirstOrDefault();
        if (window is null)
        {
            window = new UserGuideWindow();
            // An owner keeps the guide above the window it explains; the guide stays usable beside it.
            if (owner is { IsVisible: true } && owner is not UserGuideWindow) window.Owner = owner;
            window.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            OpenWindows.Add(window);
            window.Show();
        }
        window._host = host;
        window._heading = heading;
        window.Show(window._guide.Find(topicId) ?? window._guide.StartTopic);
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Closes every guide window, as the main window does when it closes.</summary>
    public static void CloseAll()
    {
        foreach (var window in OpenWindows.ToArray()) window.Close();
    }

    /// <summary>Puts the keyboard in the search box (F1 in the guide).</summary>
    public void FocusSearch()
    {
        _search.Focus();
        _search.SelectAll();
    }

    private Button Command(string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
        button.Click += (_, _) => action();
        return button;
    }

    private IReadOnlyList<string> SearchWords() => UserGuide.SearchWords(_search.Text);

    private void ShowSearch()
    {
        var searching = !string.IsNullOrWhiteSpace(_search.Text);
        _results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        _contents.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        _results.ItemsSource = searching ? _guide.Search(_search.Text) : null;
    }

    private void Show(GuideTopic topic, IReadOnlyList<string>? highlight = null, bool remember = true)
    {
        if (remember && topic != _topic) _history.Push(_topic);
        _topic = topic;
        _page.Document = UserGuideDocument.Build(_guide, topic, highlight ?? Array.Empty<string>(), false, Navigate);
        _showPage.Visibility = _host is not null && topic.Pages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _note.Text = string.Empty;
    }

    /// <summary>A link in a topic names the topic it leads to.</summary>
    private void Navigate(string topicId)
    {
        if (_guide.Find(topicId) is { } topic) Show(topic);
    }

    private void ShowPage()
    {
        if (_host is null) return;
        // The host answers null when the page is on screen, and otherwise why it is not shown.
        _note.Text = _host.ShowPage(_topic.Pages, _heading!) ?? string.Empty;
    }
}
