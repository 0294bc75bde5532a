/*
 * Observable rows of inflation reference data: monthly index levels and inflation curve rates by
 * tenor. Each setter normalizes its input before calling SetProperty, so values coming from
 * bindings or imports are stored in one canonical form.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class InflationIndexPoint : ObservableObject
{
    private string _indexType = "RPI";
    private string _currency = string.Empty;
    /// <summary>
    /// Computed when the instance is created: the first day of the current month.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private double _value = 100d;
    private string _source = string.Empty;
    private string _note = string.Empty;

    /// <summary>
    /// Blank input falls back to "RPI"; other input is trimmed and upper-cased, so " cpi " becomes
    /// "CPI".
    /// </summary>
    public string IndexType { get => _indexType; set => SetProperty(ref _indexType, string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant()); }
    /// <summary>
    /// Blank input becomes an empty string here, whereas InflationCurvePoint falls back to "GBP".
    /// </summary>
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant()); }
    /// <summary>
    /// Truncated to the first day of the month at midnight, so two points set on different days of
    /// the same month get the same Month.
    /// </summary>
    public DateTime Month { get => _month; set => SetProperty(ref _month, new DateTime(value.Year, value.Month, 1)); }
    public double Value { get => _value; set => SetProperty(ref _value, value); }
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Note { get => _note; set => SetProperty(ref _note, value ?? string.Empty); }
}

public sealed class InflationCurvePoint : ObservableObject
{
    private Regime _regime;
    private string _currency = "GBP";
    private string _indexType = "RPI";
    private string _scenario = "Base";
    private double _tenorYears = 1d;
    private double _rate;
    private string _source = string.Empty;
    private string _note = string.Empty;

    public Regime Regime { get => _regime; set => SetProperty(ref _regime, value); }
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }
    public string IndexType { get => _indexType; set => SetProperty(ref _indexType, string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant()); }
    /// <summary>
    /// Trimmed, with case kept, unlike Currency and IndexType; blank input falls back to "Base".
    /// </summary>
    public string Scenario { get => _scenario; set => SetProperty(ref _scenario, string.IsNullOrWhiteSpace(value) ? "Base" : value.Trim()); }
    public double TenorYears { get => _tenorYears; set => SetProperty(ref _tenorYears, value); }
    public double Rate { get => _rate; set => SetProperty(ref _rate, value); }
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Note { get => _note; set => SetProperty(ref _note, value ?? string.Empty); }
}
