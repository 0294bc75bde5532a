/*
 * Holds the solvency regimes and curve types that regime curves use, and the point type for one
 * curve rate. Both catalogues fold free text to uppercase letters and digits before matching, so
 * spacing, punctuation and case do not matter. A curve type is accepted only if it appears in the
 * list that `For` returns for the point's regime. As a result, an unknown regime makes every curve
 * type empty.
 */
namespace MimeNo.Models;

public static class RegimeCurveRegimes
{
    public const string Licat = "LICAT";
    public const string Mct = "MCT";
    public const string Naic = "NAIC";
    public const string Cross = "CROSS";
    public const string Lagic = "LAGIC";
    public const string HkRbc = "HKRBC";
    public const string SgRbc = "SGRBC";
    public const string Sst = "SST";
    public const string Sam = "SAM";

    public static IReadOnlyList<string> All { get; } =
        [Licat, Mct, Naic, Cross, Lagic, HkRbc, SgRbc, Sst, Sam];

    /// <summary>
    /// Returns the canonical regime code, or an empty string when the text is null or unrecognised.
    /// For example, "Canada LICAT" compacts to "CANADALICAT" and maps to LICAT. Bare "RBC" maps to
    /// NAIC, while "RBC2" maps to SGRBC.
    /// </summary>
    public static string Normalize(string? text)
    {
        var compact = new string((text ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant();
        return compact switch
        {
            Licat or "CANADALICAT" => Licat,
            Mct or "CANADAMCT" => Mct,
            Naic or "NAICRBC" or "USNAIC" or "RBC" => Naic,
            Cross or "CROSSII" or "CROSS2" or "CHINACROSS" or "CHINA" => Cross,
            Lagic or "AUSTRALIALAGIC" or "AUSTRALIA" or "APRA" => Lagic,
            HkRbc or "HONGKONGRBC" or "HONGKONG" or "HK" or "CAP41R" => HkRbc,
            SgRbc or "SGRBC2" or "RBC2" or "SINGAPORERBC" or "SINGAPORERBC2"
                or "SINGAPORE" or "SG" or "NOTICE133" or "MASNOTICE133" => SgRbc,
            Sst or "SWISSSST" or "FINMASST" or "SWITZERLAND" or "CH"
                or "SWISSSOLVENCYTEST" or "FINMA" => Sst,
            Sam or "SOUTHAFRICASAM" or "SOUTHAFRICA" or "ZA" or "PA"
                or "PRUDENTIALAUTHORITY" or "SOLVENCYASSESSMENTANDMANAGEMENT" => Sam,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Gives the display name of a recognised regime in any tolerated spelling. Any other argument
    /// is returned exactly as it was passed.
    /// </summary>
    public static string Label(string? regime) => Normalize(regime) switch
    {
        Licat => "Canada LICAT",
        Mct => "Canada MCT",
        Naic => "US NAIC",
        Cross => "China C-ROSS",
        Lagic => "Australia LAGIC",
        HkRbc => "Hong Kong RBC",
        SgRbc => "Singapore RBC 2",
        Sst => "Swiss SST",
        Sam => "South Africa SAM",
        _ => regime!
    };

    /// <summary>
    /// Only LICAT keys its points by region. Every other regime, including an unrecognised one,
    /// keys its points by currency.
    /// </summary>
    public static string KeyLabel(string? regime) => Normalize(regime) == Licat ? "Region" : "Currency";
}

public static class RegimeCurveTypes
{
    public const string RiskFree = "RiskFree";
    public const string Spread = "Spread";
    public const string Discount = "Discount";
    public const string Treasury = "Treasury";
    public const string Valuation = "Valuation";
    public const string AdverseUp = "AdverseUp";
    public const string AdverseDown = "AdverseDown";
    public const string Real = "Real";

    public static IReadOnlyList<string> All { get; } =
        [RiskFree, Spread, Discount, Treasury, Valuation, AdverseUp, AdverseDown, Real];

    /// <summary>
    /// Lists the curve types each regime allows, and the point type's curve-type normalisation
    /// checks against it. An unrecognised regime gets an empty list.
    /// </summary>
    public static IReadOnlyList<string> For(string? regime) => RegimeCurveRegimes.Normalize(regime) switch
    {
        RegimeCurveRegimes.Licat => [RiskFree, Spread],
        RegimeCurveRegimes.Mct => [RiskFree, Discount],
        RegimeCurveRegimes.Naic => [Valuation, Treasury],
        RegimeCurveRegimes.Cross => [RiskFree, Discount, AdverseUp, AdverseDown, Valuation],
        RegimeCurveRegimes.Lagic => [RiskFree, Discount],
        RegimeCurveRegimes.HkRbc => [RiskFree, AdverseUp, AdverseDown],
        RegimeCurveRegimes.SgRbc => [RiskFree, AdverseUp, AdverseDown],
        RegimeCurveRegimes.Sst => [RiskFree],
        RegimeCurveRegimes.Sam => [RiskFree, Real],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Maps a spelling to a curve type, then keeps it only if the regime allows it. For example,
    /// "IFRS 17" becomes "IFRS17" and then Discount. Under MCT the result is Discount, but under
    /// NAIC it is empty, since NAIC lists only Valuation and Treasury.
    /// </summary>
    public static string Normalize(string? regime, string? text)
    {
        var compact = new string((text ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant();
        string value = compact switch
        {
            "RISKFREE" or "RISKFREESPOT" or "RFR" or "GOVERNMENT" => RiskFree,
            "SPREAD" or "INDEXSPREAD" or "MARKETAVERAGESPREAD" => Spread,
            "DISCOUNT" or "DISCOUNTCURVE" or "LIABILITYDISCOUNT" or "IFRS17" or "IFRS17DISCOUNT" => Discount,
            "TREASURY" or "UST" => Treasury,
            "VALUATION" or "NAICVALUATION" or "STATUTORY" or "STATUTORYVALUATION" => Valuation,
            "ADVERSEUP" or "ADVERSERISING" or "RISING" or "UP" => AdverseUp,
            "ADVERSEDOWN" or "ADVERSEFALLING" or "FALLING" or "DOWN" => AdverseDown,
            "REAL" or "REALYIELD" or "REALCURVE" or "CPILINKED" or "INFLATIONLINKED" => Real,
            _ => string.Empty
        };
        return value.Length > 0 && For(regime).Contains(value) ? value : string.Empty;
    }

    /// <summary>
    /// This is an exact, case-sensitive comparison, so only the canonical "Spread" returns true.
    /// Pass in a value that has already been normalised.
    /// </summary>
    public static bool IsSpread(string? curveType) => curveType == Spread;
}

/// <summary>
/// Holds one rate at a tenor for a regime, a key and a curve type. The key is a region or a
/// currency, as KeyLabel decides. A new point defaults to LICAT with a risk-free curve.
/// </summary>
public sealed class RegimeCurvePoint
{
    public string Regime { get; set; } = RegimeCurveRegimes.Licat;
    public string Key { get; set; } = string.Empty;
    public string CurveType { get; set; } = RegimeCurveTypes.RiskFree;
    public double TenorYears { get; set; }
    public double Rate { get; set; }
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Copies each property into a new instance. Every property is a string or a double, so the
    /// copy and the original share no mutable state.
    /// </summary>
    public RegimeCurvePoint Clone() => new()
    {
        Regime = Regime,
        Key = Key,
        CurveType = CurveType,
        TenorYears = TenorYears,
        Rate = Rate,
        Source = Source
    };
}
