using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MimeNo.Controls;

/// <summary>
/// The calculated regime's colour, carried by its results-window tab and shown as a
/// swatch beside the tab's header.
/// </summary>
public static class RegimeTheme
{
    public static readonly DependencyProperty BrushProperty =
        DependencyProperty.RegisterAttached(
            "Brush", typeof(Brush), typeof(RegimeTheme),
            new FrameworkPropertyMetadata(null, OnBrushChanged));

    public static Brush? GetBrush(DependencyObject element) => (Brush?)element.GetValue(BrushProperty);

    public static void SetBrush(DependencyObject element, Brush? value) => element.SetValue(BrushProperty, value);

    private static void OnBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The swatch header is applied only when the tab has neither a template nor a selector of
        // its own, so a custom header is never replaced.
        if (d is TabItem item && e.NewValue is not null &&
            item.HeaderTemplate is null && item.HeaderTemplateSelector is null)
        {
            item.HeaderTemplate = SwatchHeader.Value;
        }
    }

    /// <summary>
    /// The default tab header: the regime's colour as a swatch beside the tab's own
    /// content. Built once and sealed; every <see cref="TabItem"/> given a colour
    /// without a header template of its own shares it.
    /// </summary>
    private static readonly Lazy<DataTemplate> SwatchHeader = new(BuildSwatchHeader);

    private static DataTemplate BuildSwatchHeader()
    {
        var swatch = new FrameworkElementFactory(typeof(Border));
        swatch.SetValue(FrameworkElement.WidthProperty, 10.0);
        swatch.SetValue(FrameworkElement.HeightProperty, 10.0);
        swatch.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        swatch.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        swatch.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // The swatch binds to the ancestor tab's brush, not the data context, so one shared
        // template shows each tab's own colour.
        swatch.SetBinding(Border.BackgroundProperty, new Binding
        {
            Path = new PropertyPath(BrushProperty),
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TabItem), 1),
        });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // An empty binding passes the header content through unchanged.
        content.SetBinding(ContentPresenter.ContentProperty, new Binding());
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(swatch);
        panel.AppendChild(content);

        var template = new DataTemplate { VisualTree = panel };
        // Sealed because a single instance is shared by every tab.
        template.Seal();
        return template;
    }
}
