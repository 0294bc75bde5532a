/*
 * Holds one editable curve node: a rate at a tenor in years, tagged with a regime, currency, curve
 * type and scenario. Every setter stores its value through the inherited SetProperty.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class CurvePoint : ObservableObject
{
    private Regime _regime;
    private string _currency = "GBP";
    private CurveType _curveType;
    private CurveScenario _scenario;
    /// <summary>
    /// A new point starts at a one-year tenor.
    /// </summary>
    private double _tenorYears = 1;
    private double _rate;

    public Regime Regime
    {
        get => _regime;
        set => SetProperty(ref _regime, value);
    }

    public string Currency
    {
        get => _currency;
        // Null, empty or blank input falls back to GBP. Anything else is trimmed and upper-cased,
        // so " usd " is stored as USD.
        set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant());
    }

    public CurveType CurveType
    {
        get => _curveType;
        set => SetProperty(ref _curveType, value);
    }

    public CurveScenario Scenario
    {
        get => _scenario;
        set => SetProperty(ref _scenario, value);
    }

    public double TenorYears
    {
        get => _tenorYears;
        set => SetProperty(ref _tenorYears, value);
    }

    public double Rate
    {
        get => _rate;
        set => SetProperty(ref _rate, value);
    }
}
