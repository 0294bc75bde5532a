namespace MimeNo.Optimiser;

/// <summary>One row of the Calendar sheet.</summary>
public sealed record CalendarPeriod(int PeriodId, DateTime StartDate, DateTime EndDate, string Label);

/// <summary>One row of a Flows matrix: a per-notional-100 series amount attached to a lot on a date.</summary>
public sealed record MatrixFlow(string LotId, DateTime Date, string Series, double Per100, int ExcelRow);

/// <summary>One row of the FX sheet: a currency's base value on a date.</summary>
public sealed record FxPoint(string Currency, DateTime Date, double BasePerUnit);

/// <summary>One currency's cash account defaults.</summary>
public sealed record CashAccountSpec(
    string Currency,
    string CurveId,
    double MarginBp,
    double MinimumCash,
    double OpeningCash = 0);

/// <summary>
/// One row of the Futures generation rules.
/// </summary>
public sealed record FutureRule(
    string Id,
    string Kind,
    bool Enabled,
    string Currency,
    string? CurveId,
    string PairMode,
    string? TenorPeriods,
    int FirstPeriod,
    int LastPeriod,
    bool IncludeAsOf,
    string Direction,
    double MarginBp,
    double SpreadBp,
    double MaxNotional,
    double MaxTotalNotional,
    double FeeBp,
    int ExcelRow);
