/*
 * A bindable entry for one input, keyed by regime, module, group, item and field, carrying a
 * number, a text value, a source and a note. Each setter passes its backing field by reference to
 * the base class's SetProperty, so all changes go through one path.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class OtherScrInput : ObservableObject
{
    private Regime _regime;
    /// <summary>
    /// String fields start empty rather than null, so bound text shows blank until set.
    /// </summary>
    private string _module = string.Empty;
    private string _group = string.Empty;
    private string _item = string.Empty;
    private string _field = string.Empty;
    private double _value;
    private string _textValue = string.Empty;
    private string _source = string.Empty;
    private string _note = string.Empty;

    public Regime Regime
    {
        get => _regime;
        set => SetProperty(ref _regime, value);
    }

    public string Module
    {
        get => _module;
        set => SetProperty(ref _module, value);
    }

    public string Group
    {
        get => _group;
        set => SetProperty(ref _group, value);
    }

    public string Item
    {
        get => _item;
        set => SetProperty(ref _item, value);
    }

    public string Field
    {
        get => _field;
        set => SetProperty(ref _field, value);
    }

    /// <summary>
    /// Value and TextValue are stored independently, and nothing here requires only one of them to
    /// be filled.
    /// </summary>
    public double Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string TextValue
    {
        get => _textValue;
        set => SetProperty(ref _textValue, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }
}
