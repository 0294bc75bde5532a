/*
 * Carries one calculation's currency and country RCS totals together with its portfolio, bond and
 * issuer-curve results.
 */
using System.Collections.Generic;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Record equality compares the three lists with their own Equals, which for most list types means
/// by reference.
/// </summary>
public sealed record RcsCalculationResult(
    double CurrencyRcs,
    double CountryRcs,
    IReadOnlyList<RcsPortfolioResult> Portfolios,
    IReadOnlyList<ResolvedModelBondResult> Bonds,
    IReadOnlyList<CurrencyCurveResult> IssuerCurves);
