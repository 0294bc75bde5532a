using System;

namespace MimeNo.Optimiser;

/// <summary>
/// One row of the <c>Swap_Specs</c> sheet: full contractual
/// specification of one interest-rate swap leg.
/// <para>
/// Columns (positional, case-insensitive headers):
/// SwapId, LegId, Direction, Currency, NotionalRatio, LegType, StartDate,
/// EndDate, Frequency, DayCount, FixedRate, FloatIndex, ProjectionCurveId,
/// DiscountCurveId, SpreadBp, CurrentFixing, FloorRate, CapRate,
/// InflationCurveId, BaseIndex, IndexLagMonths, ExchangeInitial, ExchangeFinal,
/// PrincipalFloor.
/// </para>
/// <para>
/// Convention: a <b>receive</b> leg is cash IN for
/// the bank and carries a <b>positive</b> NotionalRatio (a fraction of total
/// assets at the valuation date); a <b>pay</b> leg is cash OUT and carries a
/// <b>negative</b> NotionalRatio. The coded cashflow direction is
/// <c>sign(NotionalRatio) × sign(Direction)</c> — see
/// <see cref="SwapDirection.CashflowSign"/>.
/// </para>
/// </summary>
public sealed record SwapLegSpec(
    string SwapId,
    string LegId,
    string Direction,
    string Currency,
    double NotionalRatio,
    string LegType,
    DateTime StartDate,
    DateTime EndDate,
    int Frequency,
    string DayCount,
    double FixedRate,
    string FloatIndex,
    string ProjectionCurveId,
    string DiscountCurveId,
    double SpreadBp,
    double? CurrentFixing,
    double? FloorRate,
    double? CapRate,
    string InflationCurveId,
    double BaseIndex,
    int IndexLagMonths,
    bool ExchangeInitial,
    bool ExchangeFinal,
    double PrincipalFloor,
    int ExcelRow);
