/*
 * Holds one editable named number for a regime, with the text of its source. Every setter stores
 * its value through the inherited SetProperty.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class ScalarParameter : ObservableObject
{
    private Regime _regime;
    private string _name = string.Empty;
    private double _value;
    private string _source = string.Empty;

    public Regime Regime
    {
        get => _regime;
        set => SetProperty(ref _regime, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public double Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Source
    {
        get => _source;
        // Null is stored as an empty string.
        set => SetProperty(ref _source, value ?? string.Empty);
    }
}
