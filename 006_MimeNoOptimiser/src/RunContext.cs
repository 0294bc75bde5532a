/*
 * Declares immutable positional records for optimiser inputs: shocked scenarios with
 * probabilities, dated liabilities, per-lot flow overrides, bond field definitions, per-lot
 * constraint coefficients and risk factors. They hold data only, with value-based equality and no
 * validation.
 */
namespace MimeNo.Optimiser;

public sealed record Scenario(
    string Id,
    double Probability,
    double RateShockBp,
    double ShortShockBp,
    double LongShockBp,
    double SpreadShockBp,
    double FxShockPct,
    double DefaultLossPct
);

public sealed record Liability(
    DateTime Date,
    string Currency,
    double Amount,
    string Description
);

/// <summary>
/// ExcelRow and PrincipalExcelRow default to 0 when omitted, so callers need pass only the first
/// four values.
/// </summary>
public sealed record FlowOverride(
    string LotId,
    DateTime Date,
    double CouponPer100,
    double PrincipalPer100,
    int ExcelRow = 0,
    int PrincipalExcelRow = 0
);

public sealed record BondFieldDefinition(
    string Name,
    string DataType,
    string Description = "",
    int ExcelRow = 0
);

public sealed record CustomTerm(
    string ConstraintId,
    string LotId,
    double CoefficientPerNominal
);

public sealed record RiskFactor(
    string Id,
    string Type,
    string Key,
    double AnnualVolatility
);
