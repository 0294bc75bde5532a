/*
 * Holds one basis-point shock for a scenario at a given projection year and tenor, with each
 * setter normalizing its input before SetProperty stores it.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class ProjectionCurveShockInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private double _tenorYears = 1.0;
    private double _shockBp;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId { get => _scenarioId; set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim()); }
    /// <summary>
    /// The year is floored at 0 and the tenor at a small positive minimum, so a tenor of 0 or -1 is
    /// stored as that minimum and never as zero.
    /// </summary>
    public double ProjectionYear { get => _projectionYear; set => SetProperty(ref _projectionYear, Math.Max(0, value)); }
    public double TenorYears { get => _tenorYears; set => SetProperty(ref _tenorYears, Math.Max(0.0027378507871321013, value)); }
    /// <summary>
    /// The shock has no bounds and may be negative.
    /// </summary>
    public double ShockBp { get => _shockBp; set => SetProperty(ref _shockBp, value); }
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
}
