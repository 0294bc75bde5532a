/*
 * Declares four immutable positional records, compared by value, that hold result rows for
 * constraints, per-period cash, exposure buckets and stress scenarios.
 */
using System;

namespace MimeNo.Optimiser;

/// <summary>
/// Actual, Lower and Upper are nullable, so an absent value stays null instead of becoming zero,
/// while Violation is always present.
/// </summary>
public sealed record ConstraintResult(
    string Id, string Group, string Type, string Metric, string Units, double? Actual,
    double? Lower, double? Upper, double Violation, string HardSoft, string Status,
    string BindingSide = "", double? ShadowPrice = null, string ObjectiveUnits = "");

/// <summary>
/// Unsplit, FutureNet and FxRevaluation default to 0.0, so callers may omit them.
/// </summary>
public sealed record CashResult(
    DateTime PeriodEnd, double OpeningCash, double Interest, double Coupon, double Principal,
    double Liability, double ClosingCash, double Unsplit = 0.0, double FutureNet = 0.0,
    double FxRevaluation = 0.0);

public sealed record ExposureResult(string Dimension, string Bucket, double MarketValue, double Weight);

public sealed record StressResult(string Scenario, double Probability, double Loss, double LossPct);
