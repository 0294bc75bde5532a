using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MimeNo.Controls;

/// <summary>
/// Shows a share stored as a decimal as a percentage and stores a typed percentage as a decimal:
/// 0.2 is shown as 20, and 20 (or "20 %") is stored as 0.2.
/// </summary>
public sealed class PercentShareConverter : IValueConverter
{
    public static PercentShareConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        double share => (share * 100).ToString("0.######", culture),
        null => string.Empty,
        _ => value,
    };

    /// <summary>
    /// Text that is not a number is refused (the cell keeps its error and the stored share is
    /// unchanged); an empty cell stores zero.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = (value as string ?? string.Empty).Trim().TrimEnd('%').Trim();
        if (text.Length == 0) return 0.0;
        return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var percent)
               && double.IsFinite(percent)
            ? percent / 100
            : DependencyProperty.UnsetValue;
    }
}
