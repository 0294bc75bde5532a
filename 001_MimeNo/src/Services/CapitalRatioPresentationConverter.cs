/*
 * A WPF value converter that turns a capital summary into the ratio to display. With parameter
 * "Tooltip", it instead returns text explaining which ratio that is. An absent or non-finite ratio
 * yields null, and converting back does nothing.
 */
using System.Globalization;
using System.Windows.Data;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed class CapitalRatioPresentationConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Precedence for ICS summaries runs effective ratio, then indicative, then resources over
        // PCR. An SCR summary without an effective ratio, or any other value, gives null.
        var ratio = value switch
        {
            CalculationSummary { HasEffectiveSolvencyRatio: true } scr => scr.EffectiveSolvencyRatio,
            IcsCalculationSummary ics when ics.HasEffectiveCapitalRatio => ics.EffectiveCapitalRatio,
            IcsCalculationSummary { HasIndicativeCapitalRatio: true } ics => ics.IndicativeCapitalRatio,
            IcsCalculationSummary ics => ics.ResourcesToPcr,
            _ => null
        };
        if (ratio is null || !double.IsFinite(ratio.Value)) { return null; }
        // The tooltip text follows the same precedence as the ratio choice above, appending the
        // ICS status where the ratio is not effective.
        if (parameter as string == "Tooltip")
        {
            return value is not IcsCalculationSummary ics ? "Own funds (before tiering limits) ÷ total SCR." :
                ics.HasEffectiveCapitalRatio ? "Eligible capital resources ÷ prescribed capital requirement." :
                ics.HasIndicativeCapitalRatio ? "Indicative: eligible capital resources ÷ prescribed capital requirement from the calculated module amounts. " + ics.CapitalRatioStatus :
                "Not effective — shown for information: eligible capital resources ÷ prescribed capital requirement. Exports, comparisons and the intervention level leave it blank. " + ics.CapitalRatioStatus;
        }
        return ratio.Value;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
