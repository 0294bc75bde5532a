/*
 * Holds one editable target row for a scenario: an identifier set (scenario, bucket, pool, asset
 * class, currency), a weight with optional tolerances, and optional fixed-income and return
 * settings. Every setter normalizes its input before passing it to SetProperty from
 * ObservableObject, so the fields only ever hold trimmed, upper-cased or clamped values, and the
 * getters return them as stored.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class ProjectionBratedorTargetInput : ObservableObject
{
    /// <summary>
    /// Identifier strings start empty, and their setters turn null into empty and trim it, so they
    /// are never null; an empty value is kept as is and is not replaced with a default.
    /// </summary>
    private string _scenarioId = string.Empty;
    private string _bucket = string.Empty;
    private string _projectionPool = string.Empty;
    private string _assetClass = string.Empty;
    private string _currency = string.Empty;
    private bool _enabled = true;
    private double _targetWeight;
    private double? _lowerTolerance;
    private double? _upperTolerance;
    private int? _targetCqs;
    private double? _targetDurationYears;
    private double? _targetSpreadBp;
    private int? _couponFrequency;
    private string _nonFixedIncomeReturnMode = string.Empty;
    private double? _returnPremiumBp;
    private double? _fixedAnnualReturn;
    private string _notes = string.Empty;

    public string ScenarioId { get => _scenarioId; set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim()); }
    public string Bucket { get => _bucket; set => SetProperty(ref _bucket, (value ?? string.Empty).Trim()); }
    public string ProjectionPool { get => _projectionPool; set => SetProperty(ref _projectionPool, (value ?? string.Empty).Trim()); }
    public string AssetClass { get => _assetClass; set => SetProperty(ref _assetClass, (value ?? string.Empty).Trim()); }
    /// <summary>
    /// Currency is also upper-cased, so " gbp " is stored as "GBP"; unlike the yield-curve row,
    /// empty input stays empty here.
    /// </summary>
    public string Currency { get => _currency; set => SetProperty(ref _currency, (value ?? string.Empty).Trim().ToUpperInvariant()); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    /// <summary>
    /// The weight and both tolerances are clamped to 0..1 each on its own, and nothing checks that
    /// the tolerances fit around the weight; null tolerances stay null. A weight of 1.3 is stored
    /// as 1.0.
    /// </summary>
    public double TargetWeight { get => _targetWeight; set => SetProperty(ref _targetWeight, Math.Clamp(value, 0.0, 1.0)); }
    public double? LowerTolerance { get => _lowerTolerance; set => SetProperty(ref _lowerTolerance, value.HasValue ? Math.Clamp(value.Value, 0.0, 1.0) : null); }
    public double? UpperTolerance { get => _upperTolerance; set => SetProperty(ref _upperTolerance, value.HasValue ? Math.Clamp(value.Value, 0.0, 1.0) : null); }
    /// <summary>
    /// Null stays null in these three; otherwise a CQS of 12 becomes 9, a duration of 0.1 becomes
    /// 0.25 and a coupon frequency of 0 becomes 1.
    /// </summary>
    public int? TargetCqs { get => _targetCqs; set => SetProperty(ref _targetCqs, value.HasValue ? Math.Clamp(value.Value, 0, 9) : null); }
    public double? TargetDurationYears { get => _targetDurationYears; set => SetProperty(ref _targetDurationYears, value.HasValue ? Math.Max(0.25, value.Value) : null); }
    /// <summary>
    /// TargetSpreadBp and ReturnPremiumBp are stored unclamped, so negative values pass through.
    /// </summary>
    public double? TargetSpreadBp { get => _targetSpreadBp; set => SetProperty(ref _targetSpreadBp, value); }
    public int? CouponFrequency { get => _couponFrequency; set => SetProperty(ref _couponFrequency, value.HasValue ? Math.Clamp(value.Value, 1, 12) : null); }
    public string NonFixedIncomeReturnMode { get => _nonFixedIncomeReturnMode; set => SetProperty(ref _nonFixedIncomeReturnMode, (value ?? string.Empty).Trim()); }
    public double? ReturnPremiumBp { get => _returnPremiumBp; set => SetProperty(ref _returnPremiumBp, value); }
    /// <summary>
    /// A fixed return of -1.2 is stored as -0.95, and anything above 5.0 becomes 5.0.
    /// </summary>
    public double? FixedAnnualReturn { get => _fixedAnnualReturn; set => SetProperty(ref _fixedAnnualReturn, value.HasValue ? Math.Clamp(value.Value, -0.95, 5.0) : null); }
    /// <summary>
    /// Notes keeps its whitespace; only null is turned into empty.
    /// </summary>
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
}
