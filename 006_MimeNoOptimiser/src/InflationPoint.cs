using System;

namespace MimeNo.Optimiser
{
    // Represents a single point on an inflation curve
    public sealed record InflationPoint(string CurveId, string Currency, DateTime Date, double IndexLevel);
}
