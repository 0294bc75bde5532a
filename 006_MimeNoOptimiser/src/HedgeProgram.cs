using System;

namespace MimeNo.Optimiser;

/// <summary>Currency hedge at a given date, converting from FromCurrency to ToCurrency.</summary>
public sealed record FxHedgeSpec(
    string Id, bool Enabled, DateTime Date, string FromCurrency, string ToCurrency,
    double ToPerFrom, double MinimumNotional, double MaximumNotional, double FeeBp, int ExcelRow);

/// <summary>One explicit date/bound pair.</summary>
public sealed record BoundPoint(string ScheduleId, DateTime Date, double? Lower, double? Upper);

/// <summary>
/// Coefficient records are joined by Measure: a definition gives the units and text for a measure,
/// and each CoefficientValue gives that measure's value for one lot.
/// </summary>
public sealed record CoefficientDefinition(string Measure, string Units, string Description);
/// <summary>
/// One value per measure and lot pair.
/// </summary>
public sealed record CoefficientValue(string Measure, string LotId, double Value);

/// <summary>Cash movement on a given date and currency.</summary>
public sealed record CashLeg(DateTime Date, string Currency, int Variable, double Coefficient, string Category);
