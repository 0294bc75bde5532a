/*
 * Declares immutable result records for policy evaluation, calibration rows, per-asset training
 * and validation results, and stage timings, with value equality from the record type.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MimeNo.Bratedor;

/// <summary>
/// Training is optional and defaults to null, so callers can build a result from validation and
/// stress figures alone.
/// </summary>
public sealed record PolicyResult(
    Policy Policy,
    Evaluation Validation,
    bool ValidationFeasible,
    double ValidationViolation,
    ModelMetric[] Stress,
    BandRow[] StressBands,
    Evaluation? Training = null
);

public sealed record CalibrationRow(
    string Model,
    string AssetId,
    int Month,
    double TargetAnnualLog,
    double TrainingAdjustmentAnnual,
    double TrainingAnnualLog,
    double ValidationAnnualLog
);

public sealed record AssetClassResult(
    string AssetId,
    Evaluation Training,
    Evaluation Validation
);

public sealed record RunTiming(string Stage, double Seconds);
