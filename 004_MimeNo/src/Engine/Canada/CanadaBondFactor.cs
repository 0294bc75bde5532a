/*
 * Holds one bond factor lookup: rating row, maturities, bracketing factors, weight and value.
 */
namespace MimeNo.Engine.Canada;
public sealed record CanadaBondFactor(string RatingRow,double Maturity,double ClampedMaturity,double LowerMaturity,double UpperMaturity,CanadaFactor Lower,CanadaFactor Upper,double Weight,double Value);
