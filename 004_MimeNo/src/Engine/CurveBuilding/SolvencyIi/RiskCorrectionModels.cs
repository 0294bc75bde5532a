/*
 * Declares two immutable positional records with value equality that carry computed results:
 * CssrResult holds Cssr with its base and notional values, and VaResult holds intermediate figures
 * and the applied Va.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record CssrResult(
    double Cssr,
    double FixedIncomeBaseValue,
    double FixedIncomeNotionalValue,
    double BelBaseValue,
    double BelNotionalValue,
    double NotionalVa,
    double NotionalVaBps);

public sealed record VaResult(
    double CurrencyRcs,
    double CountryRcs,
    double ApplicableCurrencyRcs,
    double UsaRatio,
    double Cssr,
    double CurrencyVa,
    double CountryFactor,
    double MacroVa,
    double RawTotalVa,
    double AppliedVa,
    double AppliedVaBps);
