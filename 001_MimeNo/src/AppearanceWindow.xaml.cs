/*
 * Lets the user preview and commit appearance settings. The constructor fills the pickers from the
 * settings already applied, or else from loaded ones. Each later selection change applies a
 * preview at once. Apply saves the choice (except in capture sessions) and applies it. Closing
 * without Apply restores the snapshot taken at construction, so previews do not persist.
 */
using System.Windows;
using System.Linq;
using MimeNo.Controls;
using MimeNo.Localization;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class AppearanceWindow : Window
{
    private readonly AppearanceService _service = new();
    /// <summary>
    /// Snapshot that is restored on close when Apply was not pressed.
    /// </summary>
    private readonly AppearanceSettings _before;
    private bool _applied;
    /// <summary>
    /// Stays true during construction so that setting the initial selections does not fire preview
    /// applies.
    /// </summary>
    private bool _loading = true;

    public AppearanceWindow()
    {
        InitializeComponent();
        _before = AppearanceService.Applied ?? _service.Load();
        FontFamilyCombo.ItemsSource = AppearanceService.FontFamilies;
        FontSizeCombo.ItemsSource = AppearanceService.FontSizes;
        ThemeCombo.ItemsSource = AppearanceService.Themes;
        AccentCombo.ItemsSource = AppearanceService.Accents;
        LanguageCombo.ItemsSource = Localizer.Languages;
        FontFamilyCombo.SelectedItem = AppearanceService.FontFamilies.Contains(_before.FontFamily) ? _before.FontFamily : "Segoe UI";
        FontSizeCombo.SelectedItem = AppearanceService.FontSizes.Contains(_before.FontSize) ? _before.FontSize : 14;
        ThemeCombo.SelectedValue = _before.Theme;
        AccentCombo.SelectedValue = _before.Accent;
        LanguageCombo.SelectedValue = Localizer.Normalise(_before.Language);
        // Falls back to the first entry when a stored value matches no item, such as a theme
        // missing from the list.
        if (LanguageCombo.SelectedIndex < 0) LanguageCombo.SelectedIndex = 0;
        if (ThemeCombo.SelectedIndex < 0) ThemeCombo.SelectedIndex = 0;
        if (AccentCombo.SelectedIndex < 0) AccentCombo.SelectedIndex = 0;
        _loading = false;
    }

    /// <summary>
    /// Builds settings from the current picks. A combo with no selection gets a default, and a size
    /// that is not a double becomes 14.
    /// </summary>
    private AppearanceSettings Selected() => new()
    {
        FontFamily = FontFamilyCombo.SelectedItem?.ToString() ?? "Segoe UI",
        FontSize = FontSizeCombo.SelectedItem is double size ? size : 14,
        Theme = ThemeCombo.SelectedValue as string ?? "System",
        Accent = AccentCombo.SelectedValue as string ?? "Windows",
        Language = LanguageCombo.SelectedValue as string ?? "en"
    };

    private void Preview_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _service.Apply(Selected());
    }

    private void ResetTableHeights_Click(object sender, RoutedEventArgs e) => ResizableTableHost.ResetAllHeights();

    private void ResetPageHeights_Click(object sender, RoutedEventArgs e) => ScrollableWorkspace.ResetAllPageHeights();

    private void ResetColumnWidths_Click(object sender, RoutedEventArgs e)
    {
        DataGridColumnResizeService.ResetAllWidths();
        GridColumnResizeService.ResetAllWidths();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var settings = Selected();
        // In a capture session the choice is applied but not written to storage.
        if (!App.IsCaptureSession) _service.Save(settings);
        _service.Apply(settings);
        _applied = true;
        DialogResult = true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Skipped if another handler cancelled the close, so the window stays open with the
        // preview still in place.
        if (!e.Cancel && !_applied) _service.Apply(_before);
    }
}
