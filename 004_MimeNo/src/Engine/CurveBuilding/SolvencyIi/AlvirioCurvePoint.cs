/*
 * Immutable value for one curve maturity: zero rates, forward, discount factor and source label.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record AlvirioCurvePoint(
    int MaturityYears,
    double ZeroRateDiscrete,
    double ZeroRateContinuous,
    double ForwardContinuous,
    double DiscountFactor,
    string Source);
