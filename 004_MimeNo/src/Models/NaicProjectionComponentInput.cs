/*
 * Holds one supplied risk-component value for a scenario and projection year: its pre-tax amount,
 * tax effect, source and notes. Setters pass through the base class's SetProperty, trimming the
 * scenario id, clamping the year at zero and mapping null text to empty.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// A risk-component value supplied for one scenario and projection year, with
/// its pre-tax amount, tax effect, source and notes.
/// </summary>
public sealed class NaicProjectionComponentInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicRiskComponent _riskComponent;
    private NaicProjectionMethod _method;
    /// <summary>
    /// Both amounts are nullable, so a component can carry a pre-tax figure without a tax effect,
    /// or neither.
    /// </summary>
    private double? _preTaxValue;
    private double? _taxEffectValue;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        // Null becomes empty and whitespace is trimmed.
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        // A negative year such as -1 is stored as 0.
        set => SetProperty(ref _projectionYear, Math.Max(0, value));
    }

    public NaicRiskComponent RiskComponent
    {
        get => _riskComponent;
        set => SetProperty(ref _riskComponent, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? PreTaxValue
    {
        get => _preTaxValue;
        set => SetProperty(ref _preTaxValue, value);
    }

    public double? TaxEffectValue
    {
        get => _taxEffectValue;
        set => SetProperty(ref _taxEffectValue, value);
    }

    public string Source
    {
        get => _source;
        // Null becomes an empty string, but the text is not trimmed.
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}
