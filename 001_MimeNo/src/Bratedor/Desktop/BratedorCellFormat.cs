using System.Globalization;
using System.Windows.Data;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// Shows a workbook cell in its column's display format ("N2", "P3", "0.######"...): numbers
    /// take the format, dates their short form, and anything else its plain text; empty cells show
    /// nothing. Display only.
    /// </summary>
    public sealed class BratedorCellFormat : IValueConverter
    {
        private readonly string _format;

        public BratedorCellFormat(string format) => _format = format;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            null or DBNull => string.Empty,
            DateTime date => date.ToString("d", culture),
            double or float or decimal or int or long or short or byte => ((IFormattable)value).ToString(_format, culture),
            _ => System.Convert.ToString(value, culture) ?? string.Empty,
        };

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
