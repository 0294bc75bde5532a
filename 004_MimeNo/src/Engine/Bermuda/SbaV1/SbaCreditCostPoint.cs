/*
 * Immutable record holding default and downgrade cost percentages, cumulative haircut and survival
 * factor.
 */
namespace MimeNo.Engine.Bermuda.SbaV1;
public sealed record SbaCreditCostPoint(double BaseDefaultCostPct,double BaseDowngradeCostPct,
double AdditionalDefaultCostPct,double AdditionalDowngradeCostPct,double EffectiveAnnualCostPct,
double CumulativeHaircutPct,double SurvivalFactor);
