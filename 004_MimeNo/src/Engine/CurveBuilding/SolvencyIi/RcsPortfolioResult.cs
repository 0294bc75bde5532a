/*
 * Immutable result for one portfolio scope, holding three IRRs with a residual each, plus spread,
 * risk correction and Rcs; BondType may be null.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record RcsPortfolioResult(
    ScopeType Scope,
    BondType? BondType,
    double MarketIrr,
    double RfrIrr,
    double RcIrr,
    double Spread,
    double RiskCorrection,
    double Rcs,
    double MarketResidual,
    double RfrResidual,
    double RcResidual);
