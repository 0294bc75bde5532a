namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// Calibration instrument set: cash flow times, per-instrument cash flow
/// schedules and prices.
/// </summary>
public sealed record InstrumentSet(double[] Times, double[][] Cashflows, double[] Prices);
