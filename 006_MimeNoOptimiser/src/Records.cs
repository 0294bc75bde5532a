using System;

namespace MimeNo.Optimiser;

/// <summary>One issue located by sheet, row and field.</summary>
public sealed record Issue(string Severity, string Sheet, int Row, string Field, string Message);

/// <summary>A single rate from a named zero curve.</summary>
public sealed record CurvePoint(string CurveId, string Currency, double TenorYears, double ZeroRate, DateTime AsOfDate);

/// <summary>An FX rate for a currency at an as-of date.</summary>
public sealed record FxRate(string Currency, double Rate, DateTime AsOfDate);
