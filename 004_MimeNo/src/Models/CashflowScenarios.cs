/*
 * Holds the scenario names used to tag cashflow runs as string constants, groups them into
 * interest-rate, market-stress and combined lists, and handles free-form "Tailored:" scenarios
 * built from a stress id. All matching against these names is ordinal and case-insensitive, so
 * callers may pass any casing. Display turns a market-stress name into a label that includes its
 * shock size, read from a MarketStressSettings instance. Any other name, including tailored and
 * interest-rate ones, is passed through unchanged.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public static class CashflowScenarios
{
    public const string Base = "Base";
    public const string InterestUp = "InterestUp";
    public const string InterestDown = "InterestDown";
    public const string ParallelUp1Bp = "Parallel+1bp";
    public const string ParallelDown1Bp = "Parallel-1bp";
    public const string ParallelUp100Bp = "Parallel+100bp";
    public const string ParallelDown100Bp = "Parallel-100bp";
    public const string KeyRateUp1Bp = "KeyRate+1bp";
    public const string KeyRateDown1Bp = "KeyRate-1bp";
    public const string CreditSpreadWidening = "Credit spread widening";
    public const string CreditSpreadGovernmentAaaWidening = "Credit spread widening — AAA government";
    public const string CreditSpreadGovernmentOtherWidening = "Credit spread widening — AA and lower government";
    public const string CreditSpreadCorporateWidening = "Credit spread widening — corporates";
    public const string CreditSpreadMortgageWidening = "Credit spread widening — mortgages";
    public const string CreditSpreadNarrowing = "Credit spread narrowing";
    public const string EquityDown = "Equity down";
    public const string EquityVolatilityUp = "Equity volatility up";
    public const string InterestRateVolatilityUp = "Interest-rate volatility up";
    public const string FxUp = "FX up";
    public const string FxDown = "FX down";

    /// <summary>
    /// Nine interest-rate names, with Base first; IsKeyRate recognises only the two KeyRate entries
    /// of this list.
    /// </summary>
    public static readonly string[] InterestRate =
    [
        Base,
        InterestUp,
        InterestDown,
        ParallelUp1Bp,
        ParallelDown1Bp,
        ParallelUp100Bp,
        ParallelDown100Bp,
        KeyRateUp1Bp,
        KeyRateDown1Bp
    ];

    public static readonly string[] MarketStress =
    [
        CreditSpreadWidening,
        CreditSpreadGovernmentAaaWidening,
        CreditSpreadGovernmentOtherWidening,
        CreditSpreadCorporateWidening,
        CreditSpreadMortgageWidening,
        CreditSpreadNarrowing,
        EquityDown,
        EquityVolatilityUp,
        InterestRateVolatilityUp,
        FxUp,
        FxDown
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below InterestRate and
    /// MarketStress, or spreading a still-null array would throw. The result is a new 20-entry
    /// array: the 9 rate names followed by the 11 stress names.
    /// </summary>
    public static readonly string[] Standard = [.. InterestRate, .. MarketStress];

    public const string TailoredPrefix = "Tailored:";

    /// <summary>
    /// This is the same array instance as InterestRate rather than a copy, so a change to an
    /// element of one is seen through the other.
    /// </summary>
    public static readonly string[] ExplicitCashflow = InterestRate;

    /// <summary>
    /// The id is trimmed and null becomes empty, so Tailored(" S1 ") gives "Tailored:S1" and
    /// Tailored(null) gives just the prefix.
    /// </summary>
    public static string Tailored(string stressId)
    {
        return TailoredPrefix + (stressId ?? string.Empty).Trim();
    }

    public static bool IsTailored(string scenario)
    {
        return !string.IsNullOrWhiteSpace(scenario)
            && scenario.Trim().StartsWith(TailoredPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns empty for anything that is not tailored, so callers need not call IsTailored first.
    /// </summary>
    public static string TailoredId(string scenario)
    {
        if (!IsTailored(scenario))
        {
            return string.Empty;
        }

        var value = (scenario ?? string.Empty).Trim();
        // The case-insensitive ordinal match guarantees the prefix length, so the slice is exact:
        // "  tailored: X1 " trims to "tailored: X1", the slice leaves " X1", and the result is
        // "X1".
        return value[TailoredPrefix.Length..].Trim();
    }

    /// <summary>
    /// Null is treated as empty, so it returns false rather than throwing.
    /// </summary>
    public static bool IsKeyRate(string scenario) =>
        (scenario ?? string.Empty).Equals(KeyRateUp1Bp, StringComparison.OrdinalIgnoreCase)
        || (scenario ?? string.Empty).Equals(KeyRateDown1Bp, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the MarketStress list is searched, so Base and the interest-rate names return false, as
    /// do tailored names.
    /// </summary>
    public static bool IsMarketStress(string scenario) =>
        MarketStress.Any(x => x.Equals(scenario ?? string.Empty, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null scenario is labelled as Base. The settings argument is dereferenced only when a
    /// stress name matches, so it may be null for other names.
    /// </summary>
    public static string Display(string scenario, MarketStressSettings settings)
    {
        var value = scenario ?? Base;
        if (value.Equals(CreditSpreadWidening, StringComparison.OrdinalIgnoreCase))
        {
            // The sign comes from the literal and the magnitude from Math.Abs, so a setting of -50
            // or 50 both show "+50bp". The format keeps at most four decimals, so 12.34567 shows
            // as 12.3457.
            return $"{CreditSpreadWidening} — all fixed income (+{System.Math.Abs(settings.CreditSpreadWideningBp):0.####}bp)";
        }

        if (value.Equals(CreditSpreadGovernmentAaaWidening, StringComparison.OrdinalIgnoreCase))
        {
            return $"{CreditSpreadGovernmentAaaWidening} (+{System.Math.Abs(settings.GovernmentAaaSpreadWideningBp):0.####}bp)";
        }

        if (value.Equals(CreditSpreadGovernmentOtherWidening, StringComparison.OrdinalIgnoreCase))
        {
            return $"{CreditSpreadGovernmentOtherWidening} (+{System.Math.Abs(settings.GovernmentOtherSpreadWideningBp):0.####}bp)";
        }

        if (value.Equals(CreditSpreadCorporateWidening, StringComparison.OrdinalIgnoreCase))
        {
            return $"{CreditSpreadCorporateWidening} (+{System.Math.Abs(settings.CorporateSpreadWideningBp):0.####}bp)";
        }

        if (value.Equals(CreditSpreadMortgageWidening, StringComparison.OrdinalIgnoreCase))
        {
            return $"{CreditSpreadMortgageWidening} (+{System.Math.Abs(settings.MortgageSpreadWideningBp):0.####}bp)";
        }

        if (value.Equals(CreditSpreadNarrowing, StringComparison.OrdinalIgnoreCase))
        {
            return $"{CreditSpreadNarrowing} — all fixed income (-{System.Math.Abs(settings.CreditSpreadNarrowingBp):0.####}bp)";
        }

        if (value.Equals(EquityDown, StringComparison.OrdinalIgnoreCase))
        {
            return $"{EquityDown} (-{System.Math.Abs(settings.EquityDownPercent):0.####}%)";
        }

        if (value.Equals(EquityVolatilityUp, StringComparison.OrdinalIgnoreCase))
        {
            return $"{EquityVolatilityUp} (+{System.Math.Abs(settings.EquityVolatilityUpPoints):0.####} vol pts)";
        }

        if (value.Equals(InterestRateVolatilityUp, StringComparison.OrdinalIgnoreCase))
        {
            return $"{InterestRateVolatilityUp} (+{System.Math.Abs(settings.InterestRateVolatilityUpPoints):0.####} vol pts)";
        }

        if (value.Equals(FxUp, StringComparison.OrdinalIgnoreCase))
        {
            return $"Foreign currencies strengthen (+{System.Math.Abs(settings.FxUpPercent):0.####}% vs reporting currency)";
        }

        if (value.Equals(FxDown, StringComparison.OrdinalIgnoreCase))
        {
            return $"Foreign currencies weaken (-{System.Math.Abs(settings.FxDownPercent):0.####}% vs reporting currency)";
        }

        // Names not matched above come back exactly as given, with no trimming or case change.
        return value;
    }
}
