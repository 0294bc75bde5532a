using System.Windows;

namespace MimeNo.Controls;

/// <summary>Attached header chrome shared by the main window header card.</summary>
public static class HeaderChrome {
    /// <summary>Shared radius of the header card's corners.</summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius),
            typeof(HeaderChrome), new FrameworkPropertyMetadata(new CornerRadius(4)));

    /// <summary>
    /// If this property is never set, the value defaults to a uniform 4-unit radius on every
    /// corner.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);
}
