namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// The discount, spot and forward-rate contract of a yield curve.
/// </summary>
public interface IYieldCurve
{
    /// <summary>
    /// Time is in years; with a continuously compounded spot r, the discount factor is exp(-r·t).
    /// </summary>
    double Discount(double time);
    double Spot(double time);
    double Forward(double time);
}
