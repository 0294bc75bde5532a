namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>Final output-record point.</summary>
public sealed record IcsBuiltCurvePoint(string CurveId, string Currency, string PortfolioId, string Bucket, string Scenario, double Time, int Segment, double SpotAnnual, double SpotContinuous, double DiscountFactor, double ForwardContinuous, double ForwardAnnual, double AdjustmentBps, int Lot, int Cp, double LongTermTarget, double? Alpha);
