namespace MimeNo.Engine.SandP;

/// <summary>
/// The country tables of the S&amp;P criteria the capital model reads by country: the BICRA economic risk
/// group (1 to 10; the rating inputs of unrated holdings), the equity market group (Table 39), the real
/// estate group (Table 40), the yield stress category (Table 41), the duration-mismatch group of life
/// liabilities (Table 17), whether the life market is highly developed (Tables 21 to 24), and the
/// infrastructure category (Table 14). Countries are held by ISO 3166 alpha-2 code. A group entered on the
/// S&amp;P tab (economic risk groups, SP_EquityGroup, SP_RealEstateGroup, SP_Market) replaces the table.
/// </summary>
public static class SandPCountries
{
    /// <summary>One country: its code, alpha-3 code and names, then its groups. EconomicRiskEstimate marks a
    /// group estimated where no BICRA is published.</summary>
    private sealed record Country(string Code, string Alpha3, string[] Names, int EconomicRisk, bool EconomicRiskEstimate,
        int EquityGroup, int RealEstateGroup, int YieldCategory, char MismatchGroup, bool HighlyDevelopedLife);

    private static Country C(string code, string alpha3, string names, int economicRisk, int equityGroup, int realEstateGroup,
        int yieldCategory, char mismatchGroup, bool highlyDevelopedLife, bool estimate = false) =>
        new(code, alpha3, names.Split('|'), economicRisk, estimate, equityGroup, realEstateGroup, yieldCategory, mismatchGroup, highlyDevelopedLife);

    private static readonly Country[] Table =
    [
        // Americas
        C("US", "USA", "United States|United States of America|USA|U.S.|U.S.A.|America", 3, 1, 1, 2, 'A', true),
        C("CA", "CAN", "Canada", 2, 1, 1, 2, 'A', true),
        C("BM", "BMU", "Bermuda", 3, 2, 2, 3, 'C', true, estimate: true),
        C("MX", "MEX", "Mexico", 6, 3, 3, 4, 'D', false),
        C("BR", "BRA", "Brazil", 6, 3, 3, 4, 'D', false),
        C("CL", "CHL", "Chile", 4, 2, 2, 3, 'C', false),
        C("CO", "COL", "Colombia", 7, 3, 3, 4, 'D', false),
        C("PE", "PER", "Peru", 6, 3, 3, 4, 'D', false),
        C("AR", "ARG", "Argentina", 10, 4, 4, 5, 'F', false),
        // Europe: the euro area
        C("DE", "DEU", "Germany|Deutschland", 1, 1, 1, 2, 'A', true),
        C("FR", "FRA", "France", 3, 1, 1, 2, 'A', true),
        C("NL", "NLD", "Netherlands|The Netherlands|Holland", 2, 1, 1, 2, 'A', true),
        C("BE", "BEL", "Belgium", 2, 1, 1, 2, 'A', true),
        C("LU", "LUX", "Luxembourg", 1, 1, 1, 2, 'A', true),
        C("AT", "AUT", "Austria", 2, 1, 1, 2, 'A', true),
        C("FI", "FIN", "Finland", 2, 1, 1, 2, 'A', true),
        C("IE", "IRL", "Ireland", 3, 1, 1, 2, 'A', true),
        C("IT", "ITA", "Italy", 4, 1, 1, 2, 'A', true),
        C("ES", "ESP", "Spain", 4, 1, 1, 2, 'A', true),
        C("PT", "PRT", "Portugal", 4, 1, 1, 2, 'B', true),
        C("GR", "GRC", "Greece", 6, 2, 2, 2, 'C', false),
        C("SI", "SVN", "Slovenia", 4, 2, 2, 2, 'C', false),
        C("SK", "SVK", "Slovakia|Slovak Republic", 4, 2, 2, 2, 'C', false),
        C("EE", "EST", "Estonia", 4, 2, 2, 2, 'C', false),
        C("LV", "LVA", "Latvia", 5, 2, 2, 2, 'C', false),
        C("LT", "LTU", "Lithuania", 4, 2, 2, 2, 'C', false),
        C("MT", "MLT", "Malta", 5, 2, 2, 2, 'C', false),
        C("CY", "CYP", "Cyprus", 6, 2, 2, 2, 'C', false),
        C("HR", "HRV", "Croatia", 6, 3, 3, 2, 'D', false),
        C("BG", "BGR", "Bulgaria", 6, 3, 3, 2, 'D', false),
        // Europe: outside the euro area
        C("GB", "GBR", "United Kingdom|UK|U.K.|Great Britain|Britain|England", 3, 1, 1, 2, 'A', true),
        C("CH", "CHE", "Switzerland", 1, 1, 1, 1, 'A', true),
        C("SE", "SWE", "Sweden", 2, 1, 1, 2, 'A', true),
        C("DK", "DNK", "Denmark", 2, 1, 1, 2, 'A', true),
        C("NO", "NOR", "Norway", 1, 1, 1, 2, 'B', true),
        C("IS", "ISL", "Iceland", 3, 2, 2, 3, 'C', true),
        C("PL", "POL", "Poland", 5, 2, 2, 3, 'C', false),
        C("CZ", "CZE", "Czech Republic|Czechia", 3, 2, 2, 3, 'C', false),
        C("HU", "HUN", "Hungary", 6, 3, 3, 4, 'D', false),
        C("RO", "ROU", "Romania", 7, 3, 3, 4, 'D', false),
        C("RS", "SRB", "Serbia", 8, 3, 3, 4, 'E', false),
        C("TR", "TUR", "Turkey|Turkiye|Türkiye", 9, 3, 3, 5, 'E', false),
        C("RU", "RUS", "Russia|Russian Federation", 9, 4, 4, 5, 'F', false),
        C("UA", "UKR", "Ukraine", 10, 4, 4, 5, 'F', false),
        C("KZ", "KAZ", "Kazakhstan", 8, 3, 3, 4, 'E', false),
        // Middle East and Africa
        C("IL", "ISR", "Israel", 4, 1, 1, 3, 'B', true),
        C("AE", "ARE", "United Arab Emirates|UAE", 4, 2, 2, 3, 'D', false),
        C("SA", "SAU", "Saudi Arabia", 4, 2, 2, 3, 'D', false),
        C("QA", "QAT", "Qatar", 4, 2, 2, 3, 'D', false),
        C("KW", "KWT", "Kuwait", 4, 2, 2, 3, 'D', false),
        C("BH", "BHR", "Bahrain", 7, 3, 3, 3, 'D', false),
        C("OM", "OMN", "Oman", 6, 3, 3, 3, 'D', false),
        C("EG", "EGY", "Egypt", 9, 3, 3, 5, 'E', false),
        C("MA", "MAR", "Morocco", 7, 3, 3, 4, 'E', false),
        C("ZA", "ZAF", "South Africa", 7, 3, 3, 4, 'C', false),
        C("NG", "NGA", "Nigeria", 10, 4, 4, 5, 'E', false),
        C("KE", "KEN", "Kenya", 9, 4, 4, 4, 'E', false),
        // Asia-Pacific
        C("JP", "JPN", "Japan", 2, 1, 1, 1, 'A', true),
        C("AU", "AUS", "Australia", 3, 1, 1, 3, 'B', true),
        C("NZ", "NZL", "New Zealand", 3, 1, 1, 3, 'B', true),
        C("HK", "HKG", "Hong Kong|Hong Kong SAR", 3, 1, 2, 2, 'B', true),
        C("SG", "SGP", "Singapore", 2, 1, 1, 2, 'B', true),
        C("KR", "KOR", "South Korea|Korea|Republic of Korea", 2, 2, 2, 3, 'B', true),
        C("TW", "TWN", "Taiwan", 2, 2, 2, 2, 'B', true),
        C("MO", "MAC", "Macau|Macao", 4, 2, 2, 3, 'C', false, estimate: true),
        C("CN", "CHN", "China|People's Republic of China|PRC|Mainland China", 6, 3, 3, 3, 'C', false),
        C("MY", "MYS", "Malaysia", 5, 2, 2, 3, 'C', false),
        C("TH", "THA", "Thailand", 6, 3, 3, 3, 'C', false),
        C("ID", "IDN", "Indonesia", 6, 3, 3, 4, 'D', false),
        C("PH", "PHL", "Philippines", 6, 3, 3, 4, 'D', false),
        C("VN", "VNM", "Vietnam|Viet Nam", 8, 4, 4, 4, 'E', false),
        C("IN", "IND", "India", 7, 3, 3, 4, 'D', false),
    ];

    private static readonly Dictionary<string, Country> ByKey = BuildKeys();

    private static Dictionary<string, Country> BuildKeys()
    {
        var keys = new Dictionary<string, Country>(StringComparer.Ordinal);
        foreach (var c in Table)
            foreach (var key in c.Names.Append(c.Code).Append(c.Alpha3))
                keys.TryAdd(Key(key), c);
        return keys;
    }

    // Case, spaces, dots and hyphens are ignored, so "u.s.", "United-Kingdom" and "gb" all match.
    private static string Key(string? text) =>
        new((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static Country? Find(string? country) => ByKey.GetValueOrDefault(Key(country));

    /// <summary>The euro area countries (their yield stress category is the euro's).</summary>
    public static IReadOnlySet<string> Eurozone { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "AT", "BE", "BG", "CY", "DE", "EE", "ES", "FI", "FR", "GR", "HR", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PT", "SI", "SK" };

    /// <summary>The member states of the European Union.</summary>
    public static IReadOnlySet<string> EuropeanUnion { get; } = new HashSet<string>(Eurozone, StringComparer.Ordinal)
        { "CZ", "DK", "HU", "PL", "RO", "SE" };

    /// <summary>The ISO alpha-2 code of a country given by code, alpha-3 code or name; empty when not known.</summary>
    public static string Code(string? country) => Find(country)?.Code ?? string.Empty;

    /// <summary>The BICRA economic risk group (1 to 10), or null for a country without one.</summary>
    public static int? EconomicRiskGroup(string country) => Find(country)?.EconomicRisk;

    /// <summary>Whether the economic risk group of the country is an estimate (no BICRA is published).</summary>
    public static bool IsEconomicRiskEstimate(string country) => Find(country)?.EconomicRiskEstimate ?? false;

    /// <summary>The Table 39 equity market group (1 to 4); a country not in the table takes group 4.</summary>
    public static int EquityMarketGroup(string country) => Find(country)?.EquityGroup ?? 4;

    /// <summary>The Table 40 real estate group (1 to 4); a country not in the table takes group 4.</summary>
    public static int RealEstateGroup(string country) => Find(country)?.RealEstateGroup ?? 4;

    /// <summary>The Table 14 category of eligible infrastructure: 1 in the equity markets of group 1, else 2.</summary>
    public static int InfrastructureCategory(string country) => EquityMarketGroup(country) == 1 ? 1 : 2;

    /// <summary>Whether the life market of the country is highly developed (Tables 21 and 23), else less developed.</summary>
    public static bool IsHighlyDevelopedLifeMarket(string country) => Find(country)?.HighlyDevelopedLife ?? false;

    /// <summary>The Table 17 duration-mismatch group (A to F) of life liabilities; a country not in the table takes F.</summary>
    public static char DurationMismatchGroup(string country) => Find(country)?.MismatchGroup ?? 'F';

    /// <summary>The Table 41 yield stress category (1 to 5), or null for a country not in the table.</summary>
    public static int? YieldStressCategory(string country) => Find(country)?.YieldCategory;

    /// <summary>The yield stress category of a country not in Table 41, from its sovereign rating (the notes to
    /// the table): AA or higher 2, A and BBB 3, BB 4, B or lower, or not known, 5.</summary>
    public static int YieldStressCategoryFromRating(SandPRating? sovereignRating) => sovereignRating switch
    {
        SandPRating.AAA or SandPRating.AA => 2,
        SandPRating.A or SandPRating.BBB => 3,
        SandPRating.BB => 4,
        _ => 5,
    };
}
