/*
 * Converts the curve-source, market-curve-origin and build-regime enums to and from persisted keys
 * and display labels. Each parser first reduces its input with Compact to upper-case letters and
 * digits, so spacing, punctuation and case do not matter. It then matches the result against a
 * fixed list of spellings. The keys and labels written here for the named members all compact to
 * one of those spellings, so they parse back to the same member. Unrecognised text yields false
 * with a fallback member.
 */
namespace MimeNo.Models;

/// <summary>
/// The single vocabulary for the three swap-curve providers. The parsers accept
/// older spellings such as "Workbook" as well as the current keys, and the writers
/// emit <see cref="Supplied"/>, so old and new runs round-trip.
/// </summary>
public static class CurveSources
{
    /// <summary>
    /// nameof ties this key to the enum member name. Renaming the member changes the persisted
    /// string, so TryParse then needs a case for the new compacted spelling alongside the old one.
    /// </summary>
    public const string Supplied = nameof(CurveSource.Supplied);

    public const string Built = nameof(CurveSource.Built);

    /// <summary>
    /// Compacts to BUILTBASEGENERATEDSTRESSES, which TryParse maps back to
    /// BuiltBaseGeneratedStresses.
    /// </summary>
    public const string BuiltBase = nameof(CurveSource.BuiltBaseGeneratedStresses);

    /// <summary>
    /// Compacts to SUPPLIEDCURVES, so a display label read back as a key still parses to Supplied.
    /// </summary>
    public const string DisplaySupplied = "Supplied curves";

    /// <summary>
    /// Compacts to BUILTFROMMARKETCURVES, one of TryParse's Built spellings.
    /// </summary>
    public const string DisplayBuilt = "Built from market curves";

    public const string DisplayBuiltBase = "Built base, generated stresses";

    /// <summary>
    /// Compacts to CURVEDATA and OriginRun to RUN, both accepted by TryParseOrigin.
    /// </summary>
    public const string OriginCurveData = nameof(MarketCurveOrigin.CurveData);

    public const string OriginRun = nameof(MarketCurveOrigin.Run);

    /// <summary>The terse, stable key used when persisting a curve source.</summary>
    public static string Key(CurveSource source) => source switch
    {
        CurveSource.Built => Built,
        CurveSource.BuiltBaseGeneratedStresses => BuiltBase,
        _ => Supplied,
    };

    /// <summary>The display label for a curve source.</summary>
    public static string Display(CurveSource source) => source switch
    {
        CurveSource.Built => DisplayBuilt,
        CurveSource.BuiltBaseGeneratedStresses => DisplayBuiltBase,
        _ => DisplaySupplied,
    };

    /// <summary>
    /// Any origin other than Run, including an undefined enum value, is written as CurveData.
    /// </summary>
    public static string Key(MarketCurveOrigin origin) => origin == MarketCurveOrigin.Run
        ? OriginRun
        : OriginCurveData;

    // Old and new persisted spellings both map here.
    public static bool TryParse(string? text, out CurveSource source)
    {
        // Null, blank or punctuation-only text compacts to "", which parses as Supplied with a
        // true result, so a missing field counts as valid.
        switch (Compact(text))
        {
            case "SUPPLIED":
            // TryParseOrigin also accepts WORKBOOK and SCRCALCULATOR but maps them to CurveData
            // and Run, so each field must be read with its own parser.
            case "WORKBOOK":
            case "SUPPLIEDCURVES":
            case "SCRCALCULATOR":
            case "":
                source = CurveSource.Supplied;
                return true;
            case "BUILT":
            case "BUILD":
            case "BUILDER":
            case "CURVEBUILDER":
            case "MARKETCURVES":
            case "BUILTFROMMARKETCURVES":
            // To TryParseOrigin, MARKET means Run instead.
            case "MARKET":
                source = CurveSource.Built;
                return true;
            case "BUILTBASE":
            case "BUILTBASEGENERATEDSTRESSES":
            case "BUILTBASEGENERATEDSHOCKS":
            // A stored spelling naming supplied stresses still maps to BuiltBaseGeneratedStresses;
            // this parser has no separate member for it.
            case "BUILTBASESUPPLIEDSTRESSES":
                source = CurveSource.BuiltBaseGeneratedStresses;
                return true;
            default:
                // An unrecognised value is still reported, never silently kept.
                source = CurveSource.Supplied;
                // Supplied is still assigned, so only the return value tells an unknown spelling
                // from a real Supplied.
                return false;
        }
    }

    public static bool TryParseOrigin(string? text, out MarketCurveOrigin origin)
    {
        // Blank input is valid here too and defaults to CurveData.
        switch (Compact(text))
        {
            case "CURVEDATA":
            case "DATA":
            case "WORKBOOK":
            case "CURVEDATAWORKBOOK":
            case "":
                origin = MarketCurveOrigin.CurveData;
                return true;
            case "MARKETTAB":
            case "RUN":
            case "MARKET":
            case "MARKETSWAP":
            case "SCRCALCULATOR":
                origin = MarketCurveOrigin.Run;
                return true;
            default:
                origin = MarketCurveOrigin.CurveData;
                // As with curve sources, the fallback is assigned even on failure.
                return false;
        }
    }

    /// <summary>The display label for a curve build regime.</summary>
    public static string RegimeLabel(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => "Solvency II",
        CurveBuildRegime.Ics => "ICS",
        CurveBuildRegime.Bermuda => "Bermuda",
        CurveBuildRegime.Licat => "LICAT",
        CurveBuildRegime.Mct => "MCT",
        CurveBuildRegime.Naic => "NAIC",
        CurveBuildRegime.Cross => "C-ROSS",
        CurveBuildRegime.Lagic => "LAGIC",
        CurveBuildRegime.HkRbc => "HKRBC",
        CurveBuildRegime.SgRbc => "SGRBC",
        CurveBuildRegime.Sst => "SST",
        CurveBuildRegime.Sam => "SAM",
        _ => regime.ToString(),
    };

    public static bool TryParseRegime(string? text, out CurveBuildRegime regime)
    {
        // No case matches "", so unlike the other two parsers, blank input returns false with
        // SolvencyII. Digits survive Compact, so "MAS Notice 133" reaches the Singapore cases.
        switch (Compact(text))
        {
            case "SOLVENCYII":
            case "ALVIRIO":
            case "S2":
                regime = CurveBuildRegime.SolvencyII;
                return true;
            case "ICS":
                regime = CurveBuildRegime.Ics;
                return true;
            case "BMA":
            case "BERMUDA":
            case "BSCR":
                regime = CurveBuildRegime.Bermuda;
                return true;
            case "LICAT":
                regime = CurveBuildRegime.Licat;
                return true;
            case "MCT":
                regime = CurveBuildRegime.Mct;
                return true;
            // Plain RBC maps to Naic, while RBC2 maps to SgRbc; the digit kept by Compact tells
            // them apart.
            case "RBC":
            case "NAIC":
                regime = CurveBuildRegime.Naic;
                return true;
            case "CHINACROSS":
            case "CROSSII":
            // RegimeLabel's "C-ROSS" compacts to CROSS here.
            case "CROSS":
            case "CHINA":
                regime = CurveBuildRegime.Cross;
                return true;
            case "APRA":
            case "LAGIC":
            case "AUSTRALIALAGIC":
            case "AUSTRALIA":
                regime = CurveBuildRegime.Lagic;
                return true;
            case "HK":
            case "HKRBC":
            case "HONGKONGRBC":
            case "HONGKONG":
            case "CAP41R":
                regime = CurveBuildRegime.HkRbc;
                return true;
            case "SG":
            case "RBC2":
            case "SGRBC":
            case "SINGAPORE":
            case "NOTICE133":
            case "SGRBC2":
            case "SINGAPORERBC":
            case "MASNOTICE133":
            case "SINGAPORERBC2":
                regime = CurveBuildRegime.SgRbc;
                return true;
            case "SST":
            // The two-letter codes CH and ZA select Sst and Sam, like HK and SG above.
            case "CH":
            case "FINMA":
            case "SWITZERLAND":
            case "SWISSSST":
            case "FINMASST":
            case "SWISSSOLVENCYTEST":
                regime = CurveBuildRegime.Sst;
                return true;
            case "SAM":
            case "ZA":
            case "PA":
            case "PACURVE":
            case "SOUTHAFRICASAM":
            case "SOUTHAFRICA":
            case "PRUDENTIALAUTHORITY":
            case "SOLVENCYASSESSMENTANDMANAGEMENT":
            case "PAGOVERNMENTBONDCURVE":
                regime = CurveBuildRegime.Sam;
                return true;
            default:
                regime = CurveBuildRegime.SolvencyII;
                return false;
        }
    }

    /// <summary>
    /// Keeps only Unicode letters and digits and uppercases with the invariant culture, so results
    /// do not depend on the current culture; "Built base, generated stresses" becomes
    /// BUILTBASEGENERATEDSTRESSES, and null becomes "".
    /// </summary>
    private static string Compact(string? text) =>
        new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
