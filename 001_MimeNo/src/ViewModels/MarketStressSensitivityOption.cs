using MimeNo.Infrastructure;
using MimeNo.Models;

namespace MimeNo.ViewModels;

/// <summary>
/// One market-stress scenario as a selectable, editable run option: a checkbox to include it and its magnitude,
/// expressed in its <see cref="Unit"/>.
/// </summary>
public sealed class MarketStressSensitivityOption : ObservableObject
{
    private double _magnitude;
    private bool _isSelected = true;
    public MarketStressSensitivityOption(string scenario, string label, string description, double magnitude, string unit, bool isSelected = true)
    {
        Scenario = scenario;
        Label = label;
        Description = description;
        // The fields are set directly in the constructor, so no change notification fires while
        // the option is being built.
        _magnitude = magnitude;
        _isSelected = isSelected;
        Unit = unit;
    }

    public string Scenario { get; }
    public string Label { get; }
    public string Description { get; }
    /// <summary>
    /// The unit is fixed for the option's lifetime, while Magnitude stays editable and is read in
    /// this unit.
    /// </summary>
    public string Unit { get; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public double Magnitude { get => _magnitude; set => SetProperty(ref _magnitude, value) ; }
}
