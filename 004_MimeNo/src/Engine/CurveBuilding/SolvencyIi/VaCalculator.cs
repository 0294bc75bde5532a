/*
 * Computes the volatility adjustment as a currency part plus an optional macro part for euro-area
 * countries, then rounds it and gates it. The country row is looked up by name within the curve
 * data set.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class VaCalculator
{
    public static CountryParameterInput? Country(AlvirioCurveData package, AlvirioCurveSettings settings)
        => DataSelection.ByDataSet(package.CountryParameters, settings.CurveDataSetId, x => x.DataSetId,
                x => x.Country.Equals(settings.Country, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();

    public VaResult Calculate(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        double currencyRcs,
        double countryRcs,
        double cssr)
    {
        var usRatio = 1.0;
        var effectiveCurrencyRcs = currencyRcs;
        if (settings.UseUSA)
        {
            // The ratio is own-portfolio RCS over currency RCS, floored at 0 and capped at
            // `UsaCap`. A zero currency RCS gives 1. For example, 0.008 / 0.01 gives 0.8.
            usRatio = currencyRcs == 0.0 ? 1.0 : Math.Min(settings.UsaCap, Math.Max(0.0, settings.OwnPortfolioRcs / currencyRcs));
            effectiveCurrencyRcs *= usRatio;
        }

        var currencyAdjustment = settings.GeneralApplicationRatio * cssr * effectiveCurrencyRcs;
        var macroCalculated = 0.0;
        var macroAdjustment = 0.0;
        var country = Country(package, settings);
        // The macro part is excluded whenever UseUSA is on, for non-EUR currencies, and for
        // countries that are missing, outside the euro area or using a peer.
        var macroEligible = settings.UseMacroVA
                            && !settings.UseUSA
                            && settings.Currency.Equals("EUR", StringComparison.OrdinalIgnoreCase)
                            && country?.IsEuroArea == true
                            && country.UsesPeer == false;

        if (macroEligible)
        {
            // The trigger factor is clamped to 0..1. The country excess over the currency RCS uses
            // the unadjusted `currencyRcs`.
            macroCalculated = Math.Clamp((countryRcs * settings.Dtar - settings.MacroTrigger) / settings.MacroScale, 0.0, 1.0);
            macroAdjustment = settings.GeneralApplicationRatio * cssr
                              * Math.Max(countryRcs - settings.MacroCountryMultiple * currencyRcs, 0.0) * macroCalculated;
        }

        var requested = currencyAdjustment + macroAdjustment;
        var bps = settings.RoundingMode == VaRoundingMode.IntegerBasisPoints
            ? Math.Round(requested * 10000.0, 0, MidpointRounding.AwayFromZero)
            : requested * 10000.0;
        // With ApplyVA off, the requested values are still reported, but the applied VA is zero.
        var applied = settings.ApplyVA ? bps : 0.0;

        return new VaResult(currencyRcs, countryRcs, effectiveCurrencyRcs, usRatio, cssr,
            currencyAdjustment, macroCalculated, macroAdjustment, requested, applied / 10000.0, applied);
    }
}
