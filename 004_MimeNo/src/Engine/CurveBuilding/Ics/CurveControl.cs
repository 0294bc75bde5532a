namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>Curve-level resolved controls, including the governing Lot and complexity smoother C_p.</summary>
public sealed record CurveControl(string Currency, string ReferenceType, int Lot, double Ltfr, int Area, double CraBps, string SpreadBucket, double LongTermSpreadBps, ModelRow Input)
{
    /// <summary>
    /// C_p is Lot plus 30 but never below 60; for example Lot 20 gives 60 and Lot 40 gives 70.
    /// </summary>
    public int Cp => Math.Max(Lot + 30, 60);
    public bool AllQuotesToLot { get; init; }
    /// <summary>The ICS rate and target when the curve is built on another basis; the fingerprint uses them.</summary>
    public (double Ltfr, double Target)? IcsEquivalent { get; init; }
    /// <summary>
    /// Long-term spread is in basis points, so 15 bps adds 0.0015 to Ltfr.
    /// </summary>
    public double Target => Ltfr + LongTermSpreadBps * 0.0001;
    /// <summary>
    /// Only "LU" and "LD" shift the target, up or down by the same shock; any other scenario gets
    /// the unshocked target.
    /// </summary>
    public double TargetFor(string scenario) => Target + (scenario == "LU" ? IcsStress.LtfrShock(Ltfr) : scenario == "LD" ? -IcsStress.LtfrShock(Ltfr) : 0.0);
}
