/*
 * Holds one spot-rate point of a scenario's curve, keyed by currency, projection year and tenor,
 * with each setter normalizing its input before SetProperty stores it.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class ProjectionYieldCurveInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private string _currency = "GBP";
    private double _projectionYear;
    private double _tenorYears = 1.0;
    private double _spotRate;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId { get => _scenarioId; set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim()); }
    /// <summary>
    /// A null or whitespace currency falls back to "GBP" rather than empty; other values are
    /// trimmed and upper-cased, so " eur " becomes "EUR".
    /// </summary>
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }
    public double ProjectionYear { get => _projectionYear; set => SetProperty(ref _projectionYear, Math.Max(0, value)); }
    /// <summary>
    /// The tenor uses the same small positive floor as the shock row, and SpotRate is stored
    /// unclamped.
    /// </summary>
    public double TenorYears { get => _tenorYears; set => SetProperty(ref _tenorYears, Math.Max(0.0027378507871321013, value)); }
    public double SpotRate { get => _spotRate; set => SetProperty(ref _spotRate, value); }
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
}
