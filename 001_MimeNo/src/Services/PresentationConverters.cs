using System.Globalization;
using System.Windows.Data;

namespace MimeNo.Services;

/// <summary>Accessible row-bound view over the governed ICS display mask.</summary>
public sealed class IcsResultValueConverter : IValueConverter
{
    /// <summary>
    /// Null, an unset value or a metric parameter that is not a string all give null instead of a
    /// masked value.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && value != System.Windows.DependencyProperty.UnsetValue
           && parameter is string metric ? IcsValueDetails.Value(value, metric) : null;

    /// <summary>
    /// Values shown in the table cannot be edited back into the row.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

internal static class IcsValueDetails
{
    /// <summary>Use the same non-leaking mask as the masked grid/export surface.</summary>
    internal static object Value(object row, string metric)
        => MimeNo.Engine.Explanations.IcsDisplayMask.Value(row, metric);
}
