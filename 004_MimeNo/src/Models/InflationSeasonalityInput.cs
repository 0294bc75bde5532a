/*
 * Holds one monthly seasonality factor for an inflation index and currency as an observable
 * object. Each setter normalises its value before handing it to SetProperty.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class InflationSeasonalityInput : ObservableObject
{
    private string _indexType = "RPI";
    private string _currency = string.Empty;
    private int _month = 1;
    private double _factor;
    private string _source = string.Empty;
    private string _note = string.Empty;

    /// <summary>
    /// Blank input falls back to RPI; other text is trimmed and upper-cased, so " rpi " is stored
    /// as "RPI".
    /// </summary>
    public string IndexType { get => _indexType; set => SetProperty(ref _indexType, string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant()); }
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant()); }
    /// <summary>
    /// Out-of-range months are clamped rather than rejected: 0 becomes 1 and 13 becomes 12.
    /// </summary>
    public int Month { get => _month; set => SetProperty(ref _month, Math.Clamp(value, 1, 12)); }
    /// <summary>
    /// NaN or infinity is stored as zero.
    /// </summary>
    public double Factor { get => _factor; set => SetProperty(ref _factor, double.IsFinite(value) ? value : 0d); }
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Note { get => _note; set => SetProperty(ref _note, value ?? string.Empty); }
}
