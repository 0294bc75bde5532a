/*
 * Holds one editable spread-parameter row for a regime. The row has a treatment, a Cqs value, a
 * duration band from DurationFrom to DurationTo, values A and B, an anchor, a cap, rule text and a
 * source. Every setter stores its value through the inherited SetProperty.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class SpreadParameter : ObservableObject
{
    private Regime _regime;
    /// <summary>
    /// New rows start with the "Regular rated bond/loan" treatment.
    /// </summary>
    private string _treatment = "Regular rated bond/loan";
    private int _cqs;
    /// <summary>
    /// A new row covers durations from 0 to 5 until it is edited.
    /// </summary>
    private double _durationFrom;
    private double _durationTo = 5;
    private double _a;
    private double _b;
    private double _anchor;
    /// <summary>
    /// Cap starts at 1, while A, B and Anchor start at 0.
    /// </summary>
    private double _cap = 1;
    private string _rule = string.Empty;
    private string _source = string.Empty;

    public Regime Regime
    {
        get => _regime;
        set => SetProperty(ref _regime, value);
    }

    public string Treatment
    {
        get => _treatment;
        set => SetProperty(ref _treatment, value);
    }

    public int Cqs
    {
        get => _cqs;
        set => SetProperty(ref _cqs, value);
    }

    public double DurationFrom
    {
        get => _durationFrom;
        set => SetProperty(ref _durationFrom, value);
    }

    public double DurationTo
    {
        get => _durationTo;
        set => SetProperty(ref _durationTo, value);
    }

    public double A
    {
        get => _a;
        set => SetProperty(ref _a, value);
    }

    public double B
    {
        get => _b;
        set => SetProperty(ref _b, value);
    }

    public double Anchor
    {
        get => _anchor;
        set => SetProperty(ref _anchor, value);
    }

    public double Cap
    {
        get => _cap;
        set => SetProperty(ref _cap, value);
    }

    public string Rule
    {
        get => _rule;
        set => SetProperty(ref _rule, value);
    }

    public string Source
    {
        get => _source;
        // The value is stored as given, so this setter can store null.
        set => SetProperty(ref _source, value);
    }
}
