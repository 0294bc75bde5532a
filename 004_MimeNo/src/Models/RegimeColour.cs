using System;
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>
/// One regime's colours:
///
/// <list type="bullet">
/// <item><b>Primary</b> - the regime's hue in full strength.</item>
/// <item><b>Tint</b> - a light tint of the primary, for shading behind rows of one regime.</item>
/// <item><b>OnDark</b> - for a foreground that sits on a dark background.</item>
/// </list>
/// </summary>
public sealed record RegimeColour(string Key, string Name, string Primary, string Tint, string OnDark)
{
    /// <summary>The primary as a fully opaque AARRGGBB hex string.</summary>
    public string PrimaryArgb => "FF" + Primary.TrimStart('#');
    /// <summary>
    /// Both forms assume a #RRGGBB value; a leading # is optional, but any other shape passes
    /// through unchecked.
    /// </summary>
    public string TintArgb => "FF" + Tint.TrimStart('#');
}

/// <summary>
/// The colours for each regime, written once as <see cref="RegimeColour"/> values in <c>#RRGGBB</c>
/// form, with the AARRGGBB forms derived from them.
/// </summary>
public static class RegimePalette
{
    // ---- One primary each --------------------------------------------------------------
    //
    // Tints are the primary blended ~85% toward white and OnDark a light lift of the primary.

    public const string SolvencyIiPrimary = "#1F4E78";
    /// <summary>
    /// Each primary feeds its regime's Primary below, and its Tint and OnDark are written out by
    /// hand, so a changed primary needs both of those redone.
    /// </summary>
    public const string IcsPrimary = "#4B2A6E";
    public const string JapanEsrPrimary = "#6E4796";
    public const string KoreaKicsPrimary = "#8E72B4";
    public const string TaiwanIcsPrimary = "#5B5BA6";
    public const string BermudaPrimary = "#235E4A";
    public const string NaicPrimary = "#15626E";
    public const string LicatPrimary = "#9E3A2C";
    public const string MctPrimary = "#A8612A";
    public const string CrossPrimary = "#8C6D1F";
    public const string LagicPrimary = "#4F7A32";
    public const string HkRbcPrimary = "#7C2C70";
    public const string SgRbcPrimary = "#AD3D52";
    public const string SstPrimary = "#4A5059";
    public const string SamPrimary = "#6B4A2E";
    /// <summary>
    /// S&amp;P is not a regime with its own calculation settings flag under that name, but it is
    /// coloured like one.
    /// </summary>
    public const string SandPPrimary = "#B5132B";

    /// <summary>The shared header band colour.</summary>
    public const string SharedHeader = "#404040";

    // ---- The regimes -------------------------------------------------------------------

    /// <summary>By a regime's key or one of its aliases; null for anything else.</summary>
    public static RegimeColour? Find(string? key) => (key ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "ALVIRIO" or "S2" or "SOLVENCYII" or "SOLVENCY II" => SolvencyIi,
        "ICS" => Ics,
        "ESR" or "JAPANESR" => JapanEsr,
        "KICS" or "K-ICS" or "KOREAKICS" => KoreaKics,
        "TWICS" or "TAIWANICS" or "TW-ICS" or "TAIWAN" => TaiwanIcs,
        "BMA" or "SBA" or "BSCR" or "BERMUDA" => Bermuda,
        "RBC" or "NAIC" => Naic,
        "LICAT" => Licat,
        "MCT" => Mct,
        "CROSS" or "C-ROSS" => Cross,
        "LAGIC" => Lagic,
        "HKRBC" => HkRbc,
        "SGRBC" => SgRbc,
        "SST" => Sst,
        "SAM" => Sam,
        "S&P" or "SP" or "SANDP" => SandP,
        _ => null,
    };

    /// <summary>The curve sheets are named by their regime's prefix, so one lookup colours a sheet too.</summary>
    private static readonly string[] SheetPrefixes =
    [
        // Longest first, so a longer prefix is tried before a shorter one.
        "Solvency II", "Bermuda", "C-ROSS", "TW-ICS", "TWICS", "K-ICS", "HKRBC", "SGRBC", "LAGIC", "LICAT", "CROSS", "BSCR", "KICS", "NAIC", "BMA", "ESR", "ICS", "MCT", "SAM", "SBA", "ALVIRIO", "SST", "S&P", "S2",
    ];

    /// <summary>
    /// The regime a calculation sheet is for: the first prefix it opens with that is not followed
    /// by a lowercase letter, so "ESRa-bc" cannot read as ESR. Null for a sheet of anything else.
    /// </summary>
    public static RegimeColour? ForSheet(string? sheetName)
    {
        // A null sheet name is treated as empty and yields null.
        string name = (sheetName ?? string.Empty).Trim();
        // Order matters: "ALVIRIO" must not run before "Solvency II", and "SBA" before "S2" only
        // because neither is a prefix of the other. A new prefix that starts another one must go
        // before it.
        foreach (string prefix in SheetPrefixes)
        {
            // The match is case-sensitive, so "licat rates" finds nothing. A following digit,
            // space or capital still counts as a match.
            if (name.StartsWith(prefix, StringComparison.Ordinal)
                && (name.Length == prefix.Length || !char.IsLower(name[prefix.Length])))
                return prefix == "Solvency II" ? SolvencyIi : Find(prefix);
        }
        return null;
    }

    // ---- The regimes, by their key -----------------------------------------------------

    public static RegimeColour SolvencyIi { get; } = new("ALVIRIO", "Solvency II", SolvencyIiPrimary, "#D9EAF7", "#7FB2E5");
    /// <summary>
    /// Each key here must appear among Find's aliases so that Find(colour.Key) returns the same
    /// colour.
    /// </summary>
    public static RegimeColour Ics { get; } = new("ICS", "Insurance Capital Standard", IcsPrimary, "#E6E0EE", "#B49AD6");
    public static RegimeColour JapanEsr { get; } = new("ESR", "Japan ESR", JapanEsrPrimary, "#ECE5F3", "#CBB4E8");
    public static RegimeColour KoreaKics { get; } = new("KICS", "Korea K-ICS", KoreaKicsPrimary, "#F1ECF6", "#E2D6F3");
    public static RegimeColour TaiwanIcs { get; } = new("TWICS", "Taiwan TW-ICS", TaiwanIcsPrimary, "#E6E6F3", "#B0B0EA");
    public static RegimeColour Bermuda { get; } = new("BMA", "Bermuda BSCR and SBA", BermudaPrimary, "#DCEBE5", "#74C3A6");
    public static RegimeColour Naic { get; } = new("NAIC", "US NAIC RBC", NaicPrimary, "#D9EBEE", "#66BCCB");
    public static RegimeColour Licat { get; } = new("LICAT", "Canada LICAT", LicatPrimary, "#F4E2DF", "#E8968A");
    public static RegimeColour Mct { get; } = new("MCT", "Canada MCT", MctPrimary, "#F5E8DC", "#E6AE7E");
    public static RegimeColour Cross { get; } = new("CROSS", "China C-ROSS", CrossPrimary, "#F3ECD9", "#D9BC6E");
    public static RegimeColour Lagic { get; } = new("LAGIC", "Australia LAGIC", LagicPrimary, "#E5EFDD", "#A6D08A");
    public static RegimeColour HkRbc { get; } = new("HKRBC", "Hong Kong RBC", HkRbcPrimary, "#F0E0EE", "#DA92CE");
    public static RegimeColour SgRbc { get; } = new("SGRBC", "Singapore RBC 2", SgRbcPrimary, "#F6E1E5", "#EF97A5");
    public static RegimeColour Sst { get; } = new("SST", "Swiss SST", SstPrimary, "#E6E8EB", "#B3B9C2");
    public static RegimeColour Sam { get; } = new("SAM", "South Africa SAM", SamPrimary, "#EFE6DD", "#D3BCA8");
    /// <summary>
    /// The key "S&amp;P" holds an ampersand, so any XML or HTML export must escape it.
    /// </summary>
    public static RegimeColour SandP { get; } = new("S&P", "S&P capital model", SandPPrimary, "#F6E1E4", "#F28B82");

    /// <summary>Every regime's colours.</summary>
    public static IReadOnlyList<RegimeColour> All { get; } =
    [
        SolvencyIi,
        Ics,
        JapanEsr,
        KoreaKics,
        TaiwanIcs,
        Bermuda,
        Naic,
        Licat,
        Mct,
        Cross,
        Lagic,
        HkRbc,
        SgRbc,
        Sst,
        Sam,
        SandP,
    ];
}
