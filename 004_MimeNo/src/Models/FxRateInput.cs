/*
 * Holds one editable exchange rate for the settings workbook, with its currency pair, an optional
 * as-of date, a source and a note. Each setter stores its value through the inherited SetProperty.
 */
using MimeNo.Infrastructure;
using System;

namespace MimeNo.Models;

/// <summary>
/// A foreign-exchange rate entered for the settings workbook.
/// </summary>
public sealed class FxRateInput : ObservableObject
{
    private string _fromCurrency = "USD";
    private string _toCurrency = "GBP";
    /// <summary>
    /// Starts at 1, so a new row is a one-to-one rate until it is edited.
    /// </summary>
    private double _rate = 1;
    /// <summary>
    /// Null means no as-of date has been given.
    /// </summary>
    private DateTime? _asOfDate;
    private string _source = string.Empty;
    private string _note = string.Empty;

    public string FromCurrency
    {
        get => _fromCurrency;
        // Null becomes empty before trimming and upper-casing, and there is no fallback code, so a
        // blank entry is stored as an empty string.
        set => SetProperty(ref _fromCurrency, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    public string ToCurrency
    {
        get => _toCurrency;
        set => SetProperty(ref _toCurrency, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>Units of ToCurrency per one of FromCurrency.</summary>
    public double Rate
    {
        get => _rate;
        set => SetProperty(ref _rate, value);
    }

    public DateTime? AsOfDate
    {
        get => _asOfDate;
        set => SetProperty(ref _asOfDate, value);
    }

    public string Source
    {
        get => _source;
        // Null is stored as empty, so the setter never leaves Source null.
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value ?? string.Empty);
    }
}
