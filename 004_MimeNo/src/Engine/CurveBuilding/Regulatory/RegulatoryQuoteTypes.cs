namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>Normalisation for the quote-type column the bootstraps read.</summary>
public static class RegulatoryQuoteTypes
{
    public const string ParSemiAnnual = "ParSemiAnnual";
    public const string ParAnnual = "ParAnnual";
    public const string ParQuarterly = "ParQuarterly";
    public const string ZeroAnnual = "ZeroAnnual";
    public const string ZeroSemiAnnual = "ZeroSemiAnnual";
    public const string ZeroContinuous = "ZeroContinuous";
    public const string Spread = "Spread";
    /// <summary>The audit label of a simple money-market rate below a par curve's first coupon;
    /// not a quote type of its own.</summary>
    public const string MoneyMarket = "MoneyMarket";

    public static IReadOnlyList<string> All { get; } = [ParSemiAnnual, ParAnnual, ParQuarterly, ZeroAnnual, ZeroSemiAnnual, ZeroContinuous, Spread];

    /// <summary>Any reasonable spelling, or the empty string when it is not one.</summary>
    public static string Normalize(string text)
    {
        string key = new(string.IsNullOrWhiteSpace(text) ? string.Empty : text.Where(char.IsLetterOrDigit).ToArray());
        return key.ToUpperInvariant() switch
        {
            "PARSEMIANNUAL" or "PARSEMI" or "PARBOND" or "PAR" or "CMT" or "BONDEQUIVALENT" => ParSemiAnnual,
            "PARSWAP" or "SWAPPAR" or "PARANNUAL" => ParAnnual,
            "PARQUARTERLY" or "PARQUARTER" => ParQuarterly,
            "ZEROANNUAL" or "SPOTANNUAL" or "ZERO" or "SPOT" or "ANNUALEFFECTIVE" => ZeroAnnual,
            "ZEROSEMIANNUAL" or "SPOTSEMIANNUAL" => ZeroSemiAnnual,
            "ZEROCONTINUOUS" or "SPOTCONTINUOUS" or "CONTINUOUS" => ZeroContinuous,
            "SPREADS" or "SPREAD" => Spread,
            _ => string.Empty,
        };
    }
}
