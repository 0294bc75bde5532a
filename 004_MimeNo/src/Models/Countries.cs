/*
 * Resolves free-text country input to one entry of a fixed ISO 3166-1 catalogue. At type
 * initialisation, every official name and every alias spelling is reduced by Key to a canonical
 * form, and every non-empty two- and three-letter code is taken as written. All of them go into a
 * single ordinal dictionary, where the first entry to claim a key keeps it. Find reduces its input
 * with the same Key and looks it up, while Normalize and IsKnown are thin wrappers over Find.
 * Because the index is built from All and Aliases inside the static initialiser, a duplicated code
 * or an alias pointing at a missing code stops the whole class from loading.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace MimeNo.Models;

// ISO 3166-1 country reference: official names with their two- and
// three-letter codes, plus common alternative spellings accepted on lookup.
public static class Countries
{
    // The catalogue. Lookups ignore case, accents and punctuation, so spaces in
    // a name can also be spelled as underscores.
    public static IReadOnlyList<Country> All { get; } =
    [
        new Country("United States of America",                 "US", "USA"),
        new Country("Bermuda",                                  "BM", "BMU"),
        new Country("United Kingdom of Great Britain and Northern Ireland", "GB", "GBR"),
        new Country("Canada",                                   "CA", "CAN"),
        new Country("Afghanistan",                              "AF", "AFG"),
        new Country("Aland Islands",                            "AX", "ALA"),
        new Country("Albania",                                  "AL", "ALB"),
        new Country("Algeria",                                  "DZ", "DZA"),
        new Country("American Samoa",                           "AS", "ASM"),
        new Country("Andorra",                                  "AD", "AND"),
        new Country("Angola",                                   "AO", "AGO"),
        new Country("Anguilla",                                 "AI", "AIA"),
        new Country("Antigua and Barbuda",                      "AG", "ATG"),
        new Country("Argentina",                                "AR", "ARG"),
        new Country("Armenia",                                  "AM", "ARM"),
        new Country("Aruba",                                    "AW", "ABW"),
        new Country("Australia",                                "AU", "AUS"),
        new Country("Austria",                                  "AT", "AUT"),
        new Country("Azerbaijan",                               "AZ", "AZE"),
        new Country("Bahamas",                                  "BS", "BHS"),
        new Country("Bahrain",                                  "BH", "BHR"),
        new Country("Bangladesh",                               "BD", "BGD"),
        new Country("Barbados",                                 "BB", "BRB"),
        new Country("Belarus",                                  "BY", "BLR"),
        new Country("Belgium",                                  "BE", "BEL"),
        new Country("Belize",                                   "BZ", "BLZ"),
        new Country("Benin",                                    "BJ", "BEN"),
        new Country("Bhutan",                                   "BT", "BTN"),
        new Country("Bolivia Plurinational State of",           "BO", "BOL"),
        new Country("Bonaire, Sint Eustatius and Saba",         "BQ", "BES"),
        new Country("Bosnia and Herzegovina",                   "BA", "BIH"),
        new Country("Botswana",                                 "BW", "BWA"),
        new Country("Brazil",                                   "BR", "BRA"),
        new Country("British Virgin Islands",                   "VG", "VGB"),
        new Country("Brunei Darussalam",                        "BN", "BRN"),
        new Country("Bulgaria",                                 "BG", "BGR"),
        new Country("Burkina Faso",                             "BF", "BFA"),
        new Country("Burundi",                                  "BI", "BDI"),
        new Country("Cabo Verde Cape Verde",                    "CV", "CPV"),
        new Country("Cambodia",                                 "KH", "KHM"),
        new Country("Cameroon",                                 "CM", "CMR"),
        new Country("Cayman Islands",                           "KY", "CYM"),
        new Country("Central African Republic",                "CF", "CAF"),
        new Country("Chad",                                     "TD", "TCD"),
        new Country("Chile",                                    "CL", "CHL"),
        new Country("China",                                    "CN", "CHN"),
        new Country("China, Hong Kong SAR",                    "HK", "HKG"),
        new Country("China, Macao SAR",                        "MO", "MAC"),
        new Country("Colombia",                                 "CO", "COL"),
        new Country("Comoros",                                  "KM", "COM"),
        new Country("Congo",                                    "CG", "COG"),
        new Country("Cook Islands",                             "CK", "COK"),
        new Country("Costa Rica",                               "CR", "CRI"),
        new Country("Cote d Ivoire",                            "CI", "CIV"),
        new Country("Croatia",                                  "HR", "HRV"),
        new Country("Cuba",                                     "CU", "CUB"),
        new Country("Curacao",                                  "CW", "CUW"),
        new Country("Cyprus",                                   "CY", "CYP"),
        new Country("Czech Republic",                           "CZ", "CZE"),
        new Country("Democratic Peoples Republic of Korea North Korea", "KP", "PRK"),
        new Country("Democratic Republic of the Congo",         "CD", "COD"),
        new Country("Denmark",                                  "DK", "DNK"),
        new Country("Djibouti",                                 "DJ", "DJI"),
        new Country("Dominica",                                 "DM", "DMA"),
        new Country("Dominican Republic",                       "DO", "DOM"),
        new Country("Ecuador",                                  "EC", "ECU"),
        new Country("Egypt",                                    "EG", "EGY"),
        new Country("El Salvador",                              "SV", "SLV"),
        new Country("Equatorial Guinea",                        "GQ", "GNQ"),
        new Country("Eritrea",                                  "ER", "ERI"),
        new Country("Estonia",                                  "EE", "EST"),
        new Country("Eswatini Kingdom of Swaziland",            "SZ", "SWZ"),
        new Country("Ethiopia",                                 "ET", "ETH"),
        new Country("Falkland Islands",                         "FK", "FLK"),
        new Country("Faroe Islands",                            "FO", "FRO"),
        new Country("Fiji",                                     "FJ", "FJI"),
        new Country("Finland",                                  "FI", "FIN"),
        new Country("France",                                   "FR", "FRA"),
        new Country("French Guiana",                            "GF", "GUF"),
        new Country("French Polynesia",                         "PF", "PYF"),
        new Country("Gabon",                                    "GA", "GAB"),
        new Country("Gambia Republic of The",                   "GM", "GMB"),
        new Country("Georgia",                                  "GE", "GEO"),
        new Country("Germany",                                  "DE", "DEU"),
        new Country("Ghana",                                    "GH", "GHA"),
        new Country("Gibraltar",                                "GI", "GIB"),
        new Country("Greece",                                   "GR", "GRC"),
        new Country("Greenland",                                "GL", "GRL"),
        new Country("Grenada",                                  "GD", "GRD"),
        new Country("Guadeloupe",                               "GP", "GLP"),
        new Country("Guam",                                     "GU", "GUM"),
        new Country("Guatemala",                                "GT", "GTM"),
        new Country("Guernsey",                                 "GG", "GGY"),
        new Country("Guinea",                                   "GN", "GIN"),
        new Country("Guinea-Bissau",                            "GW", "GNB"),
        new Country("Guyana",                                   "GY", "GUY"),
        new Country("Haiti",                                    "HT", "HTI"),
        new Country("Holy See",                                 "VA", "VAT"),
        new Country("Honduras",                                 "HN", "HND"),
        new Country("Hungary",                                  "HU", "HUN"),
        new Country("Iceland",                                  "IS", "ISL"),
        new Country("India",                                    "IN", "IND"),
        new Country("Indonesia",                                "ID", "IDN"),
        new Country("Iran Islamic Republic of",                 "IR", "IRN"),
        new Country("Iraq",                                     "IQ", "IRQ"),
        new Country("Ireland",                                  "IE", "IRL"),
        new Country("Isle of Man",                              "IM", "IMN"),
        new Country("Israel",                                   "IL", "ISR"),
        new Country("Italy",                                    "IT", "ITA"),
        new Country("Jamaica",                                  "JM", "JAM"),
        new Country("Japan",                                    "JP", "JPN"),
        new Country("Jersey",                                   "JE", "JEY"),
        new Country("Jordan",                                   "JO", "JOR"),
        new Country("Kazakhstan",                               "KZ", "KAZ"),
        new Country("Kenya",                                    "KE", "KEN"),
        new Country("Kiribati",                                 "KI", "KIR"),
        new Country("Kuwait",                                   "KW", "KWT"),
        new Country("Kyrgyzstan",                               "KG", "KGZ"),
        new Country("Lao Peoples Democratic Republic",          "LA", "LAO"),
        new Country("Latvia",                                   "LV", "LVA"),
        new Country("Lebanon",                                  "LB", "LBN"),
        new Country("Lesotho",                                  "LS", "LSO"),
        new Country("Liberia",                                  "LR", "LBR"),
        new Country("Libya",                                    "LY", "LBY"),
        new Country("Liechtenstein",                            "LI", "LIE"),
        new Country("Lithuania",                                "LT", "LTU"),
        new Country("Luxembourg",                               "LU", "LUX"),
        new Country("Madagascar",                               "MG", "MDG"),
        new Country("Malawi",                                   "MW", "MWI"),
        new Country("Malaysia",                                 "MY", "MYS"),
        new Country("Maldives",                                 "MV", "MDV"),
        new Country("Mali",                                     "ML", "MLI"),
        new Country("Malta",                                    "MT", "MLT"),
        new Country("Marshall Islands",                         "MH", "MHL"),
        new Country("Martinique",                               "MQ", "MTQ"),
        new Country("Mauritania",                               "MR", "MRT"),
        new Country("Mauritius",                                "MU", "MUS"),
        new Country("Mayotte",                                  "YT", "MYT"),
        new Country("Mexico",                                   "MX", "MEX"),
        new Country("Micronesia Federated States of",           "FM", "FSM"),
        new Country("Monaco",                                   "MC", "MCO"),
        new Country("Mongolia",                                 "MN", "MNG"),
        new Country("Montenegro",                               "ME", "MNE"),
        new Country("Montserrat",                               "MS", "MSR"),
        new Country("Morocco",                                  "MA", "MAR"),
        new Country("Mozambique",                               "MZ", "MOZ"),
        new Country("Myanmar",                                  "MM", "MMR"),
        new Country("Namibia",                                  "NA", "NAM"),
        new Country("Nauru",                                    "NR", "NRU"),
        new Country("Nepal",                                    "NP", "NPL"),
        new Country("Netherlands",                              "NL", "NLD"),
        new Country("New Caledonia",                            "NC", "NCL"),
        new Country("New Zealand",                              "NZ", "NZL"),
        new Country("Nicaragua",                                "NI", "NIC"),
        new Country("Niger",                                    "NE", "NER"),
        new Country("Nigeria",                                  "NG", "NGA"),
        new Country("Niue",                                     "NU", "NIU"),
        new Country("Norfolk Island",                           "NF", "NFK"),
        new Country("North Macedonia",                          "MK", "MKD"),
        new Country("Northern Mariana Islands",                 "MP", "MNP"),
        new Country("Norway",                                   "NO", "NOR"),
        new Country("Oman",                                     "OM", "OMN"),
        new Country("Pakistan",                                 "PK", "PAK"),
        new Country("Palau",                                    "PW", "PLW"),
        new Country("Panama",                                   "PA", "PAN"),
        new Country("Papua New Guinea",                         "PG", "PNG"),
        new Country("Paraguay",                                 "PY", "PRY"),
        new Country("Peru",                                     "PE", "PER"),
        new Country("Philippines",                              "PH", "PHL"),
        new Country("Pitcairn",                                 "PN", "PCN"),
        new Country("Poland",                                   "PL", "POL"),
        new Country("Portugal",                                 "PT", "PRT"),
        new Country("Puerto Rico",                              "PR", "PRI"),
        new Country("Qatar",                                    "QA", "QAT"),
        new Country("Republic of Korea South Korea",            "KR", "KOR"),
        new Country("Republic of Moldova",                      "MD", "MDA"),
        new Country("Reunion",                                  "RE", "REU"),
        new Country("Romania",                                  "RO", "ROU"),
        new Country("Russian Federation",                       "RU", "RUS"),
        new Country("Rwanda",                                   "RW", "RWA"),
        new Country("Saint Barthelemy St. Barts",               "BL", "BLM"),
        new Country("Saint Helena",                             "SH", "SHN"),
        new Country("Saint Kitts and Nevis",                    "KN", "KNA"),
        new Country("Saint Lucia",                              "LC", "LCA"),
        new Country("Saint Martin",                             "MF", "MAF"),
        new Country("Saint Pierre and Miquelon",                "PM", "SPM"),
        new Country("Saint Vincent and The Grenadines",         "VC", "VCT"),
        new Country("Samoa",                                    "WS", "WSM"),
        new Country("San Marino",                               "SM", "SMR"),
        new Country("Sao Tome and Principe",                    "ST", "STP"),
        new Country("Sark",                                     "",   ""),
        new Country("Saudi Arabia",                             "SA", "SAU"),
        new Country("Senegal",                                  "SN", "SEN"),
        new Country("Serbia",                                   "RS", "SRB"),
        new Country("Seychelles",                               "SC", "SYC"),
        new Country("Sierra Leone",                             "SL", "SLE"),
        new Country("Singapore",                                "SG", "SGP"),
        new Country("Sint Maarten",                             "SX", "SXM"),
        new Country("Slovakia",                                 "SK", "SVK"),
        new Country("Slovenia",                                 "SI", "SVN"),
        new Country("Solomon Islands",                          "SB", "SLB"),
        new Country("Somalia",                                  "SO", "SOM"),
        new Country("South Africa",                             "ZA", "ZAF"),
        new Country("South Sudan",                              "SS", "SSD"),
        new Country("Spain",                                    "ES", "ESP"),
        new Country("Sri Lanka",                                "LK", "LKA"),
        new Country("State of Palestine",                       "PS", "PSE"),
        new Country("Sudan",                                    "SD", "SDN"),
        new Country("Suriname",                                 "SR", "SUR"),
        new Country("Svalbard, Jan Mayen",                      "SJ", "SJM"),
        new Country("Sweden",                                   "SE", "SWE"),
        new Country("Switzerland",                              "CH", "CHE"),
        new Country("Syrian Arab Republic",                     "SY", "SYR"),
        new Country("Taiwan",                                   "TW", "TWN"),
        new Country("Tajikistan",                               "TJ", "TJK"),
        new Country("Thailand",                                 "TH", "THA"),
        new Country("Timor-Leste",                              "TL", "TLS"),
        new Country("Togo",                                     "TG", "TGO"),
        new Country("Tokelau",                                  "TK", "TKL"),
        new Country("Tonga",                                    "TO", "TON"),
        new Country("Trinidad and Tobago",                      "TT", "TTO"),
        new Country("Tunisia",                                  "TN", "TUN"),
        new Country("Turkey",                                   "TR", "TUR"),
        new Country("Turkmenistan",                             "TM", "TKM"),
        new Country("Turks & Caicos Islands",                   "TC", "TCA"),
        new Country("Tuvalu",                                   "TV", "TUV"),
        new Country("Uganda",                                   "UG", "UGA"),
        new Country("Ukraine",                                  "UA", "UKR"),
        new Country("United Arab Emirates",                     "AE", "ARE"),
        new Country("United Republic of Tanzania",              "TZ", "TZA"),
        new Country("Uruguay",                                  "UY", "URY"),
        new Country("US Virgin Islands",                        "VI", "VIR"),
        new Country("Uzbekistan",                               "UZ", "UZB"),
        new Country("Vanuatu",                                  "VU", "VUT"),
        new Country("Venezuela, Bolivarian Republic of",        "VE", "VEN"),
        new Country("Vietnam",                                  "VN", "VNM"),
        new Country("Wallis & Futuna Islands",                  "WF", "WLF"),
        new Country("Western Sahara",                           "EH", "ESH"),
        new Country("Yemen",                                    "YE", "YEM"),
        new Country("Zambia",                                   "ZM", "ZMB"),
        new Country("Zimbabwe",                                 "ZW", "ZWE"),
    ];

    // The official names, in catalogue order.
    public static IReadOnlyList<string> Names { get; } =
        All.Select(x => x.Name).ToList();

    // Common spellings accepted on input, mapped to their canonical country
    // by its two-letter code.
    private static readonly (string, string[])[] Aliases =
    [
        ("US", ["United States", "USA", "U.S.", "U.S.A.", "America"]),
        ("GB", ["United Kingdom", "UK", "U.K.", "Great Britain", "Britain"]),
        ("AX", ["Åland Islands"]),
        ("BO", ["Bolivia", "Bolivia (Plurinational State of)"]),
        ("BQ", ["Bonaire", "Caribbean Netherlands"]),
        ("VG", ["Virgin Islands, British", "Virgin Islands (British)"]),
        ("BN", ["Brunei"]),
        ("CV", ["Cabo Verde", "Cape Verde"]),
        ("HK", ["Hong Kong", "Hong Kong SAR", "Hong Kong, China"]),
        ("MO", ["Macao", "Macau", "Macao SAR", "Macau SAR"]),
        ("CG", ["Republic of the Congo", "Congo-Brazzaville",
            "Congo, Republic of the"]),
        ("CI", ["Côte d'Ivoire", "Cote d'Ivoire", "Ivory Coast"]),
        ("CW", ["Curaçao"]),
        ("CZ", ["Czechia"]),
        ("KP", ["North Korea", "Korea, Democratic People's Republic of",
            "Democratic People's Republic of Korea", "DPRK"]),
        ("CD", ["DR Congo", "DRC", "Congo-Kinshasa",
            "Congo, Democratic Republic of the"]),
        ("SZ", ["Eswatini", "Swaziland"]),
        ("FK", ["Falkland Islands (Malvinas)"]),
        ("GM", ["Gambia", "The Gambia"]),
        ("VA", ["Vatican", "Vatican City", "Vatican City State"]),
        ("IR", ["Iran", "Iran (Islamic Republic of)"]),
        ("LA", ["Laos", "Lao PDR", "Lao People's Democratic Republic"]),
        ("FM", ["Micronesia", "Micronesia (Federated States of)"]),
        ("NL", ["The Netherlands", "Holland"]),
        ("MK", ["Macedonia", "Republic of North Macedonia"]),
        ("KR", ["South Korea", "Korea", "Korea, Republic of",
            "Republic of Korea"]),
        ("MD", ["Moldova"]),
        ("RE", ["Réunion"]),
        ("RU", ["Russia"]),
        ("BL", ["Saint Barthélemy", "St. Barts", "St Barts",
            "Saint Barthelemy"]),
        ("SH", ["Saint Helena, Ascension and Tristan da Cunha", "St Helena"]),
        ("KN", ["St Kitts and Nevis", "St. Kitts and Nevis"]),
        ("LC", ["St Lucia", "St. Lucia"]),
        ("MF", ["Saint Martin (French part)", "St Martin"]),
        ("PM", ["St Pierre and Miquelon"]),
        ("VC", ["St Vincent and the Grenadines", "St. Vincent and the Grenadines"]),
        ("ST", ["São Tomé and Príncipe"]),
        ("SX", ["Sint Maarten (Dutch part)"]),
        ("PS", ["Palestine", "Palestine, State of"]),
        ("SJ", ["Svalbard and Jan Mayen"]),
        ("SY", ["Syria"]),
        ("TW", ["Taiwan, Province of China", "Chinese Taipei"]),
        ("TL", ["East Timor"]),
        ("TR", ["Türkiye", "Turkiye"]),
        ("TC", ["Turks and Caicos Islands"]),
        ("TZ", ["Tanzania", "Tanzania, United Republic of"]),
        ("VI", ["Virgin Islands, U.S.", "Virgin Islands (U.S.)",
            "United States Virgin Islands"]),
        ("VE", ["Venezuela", "Venezuela (Bolivarian Republic of)"]),
        ("VN", ["Viet Nam"]),
        ("WF", ["Wallis and Futuna", "Wallis and Futuna Islands"]),
        ("AE", ["UAE"]),
    ];

    /// <summary>
    /// Built once when the type initialises. Static initialisers run in declaration order, so this
    /// field must stay below All and Aliases, which BuildIndex reads; if it were moved above them,
    /// BuildIndex would see null. Any exception thrown while building surfaces as a
    /// TypeInitializationException on every later use of Countries.
    /// </summary>
    private static readonly Dictionary<string, Country> ByKey = BuildIndex();

    /// <summary>
    /// Adds keys in priority order: for each catalogue country in turn, its name key, then its
    /// two-letter code, then its three-letter code, and only after the whole catalogue, every
    /// alias. TryAdd never overwrites, so on a collision the earliest entry keeps the key and a
    /// catalogue name or code beats any alias. For example, the alias "Bolivia (Plurinational State
    /// of)" reduces to BOLIVIA PLURINATIONAL STATE OF, which the official name already holds, so it
    /// is skipped.
    /// </summary>
    private static Dictionary<string, Country> BuildIndex()
    {
        // Ordinal comparison is enough because Key output is already upper case with single
        // spaces, and the catalogue's codes are written in upper case.
        var dictionary = new Dictionary<string, Country>(StringComparer.Ordinal);
        // Catalogue order decides collisions between countries: an earlier country's name or code
        // takes a key before any later country can.
        foreach (Country country in All)
        {
            // Names go through Key so that input differing in case, accents or punctuation still
            // meets them; "Turks & Caicos Islands" is stored as TURKS CAICOS ISLANDS.
            dictionary.TryAdd(Key(country.Name), country);
            // Codes are stored as written, not through Key. An entry with no codes, such as Sark,
            // has empty strings here and is skipped, so no empty key is ever added.
            if (country.Iso2.Length > 0)
            {
                // Typed input such as "gb" still matches the stored GB, because Find uppercases
                // the input through Key before the lookup.
                dictionary.TryAdd(country.Iso2, country);
            }

            // The three-letter code is added after the two-letter one for the same country, so
            // "USA" and "us" both reach the United States entry.
            if (country.Iso3.Length > 0)
            {
                dictionary.TryAdd(country.Iso3, country);
            }
        }

        // Lets each alias name its target country by two-letter code. ToDictionary throws on a
        // repeated key, so all non-empty Iso2 values in All must be distinct; Sark is left out by
        // the length filter.
        var byIso2 = All
            .Where(x => x.Iso2.Length > 0)
            .ToDictionary(x => x.Iso2, StringComparer.Ordinal);
        // Aliases are added last, so they can only fill keys not already taken by a catalogue name
        // or code.
        foreach ((string iso2, string[] spellings) in Aliases)
        {
            foreach (string spelling in spellings)
            {
                // The indexer throws KeyNotFoundException when an alias names a code absent from
                // All, which stops the type from initialising, so a new alias needs its code
                // present in the catalogue. Both "Côte d'Ivoire" and "Cote d'Ivoire" reduce to
                // COTE D IVOIRE, already held by the official "Cote d Ivoire", so they add
                // nothing; "Ivory Coast" adds IVORY COAST.
                dictionary.TryAdd(Key(spelling), byIso2[iso2]);
            }
        }

        // Only Find reads the result, and nothing in this class changes it after initialisation.
        return dictionary;
    }

    // Canonical comparison key: accents folded, punctuation treated as
    // whitespace, case ignored, and the words "and" and "the" dropped.
    private static string Key(string text)
    {
        // FormD decomposition splits an accented letter into its base letter followed by combining
        // marks, for example "é" into "e" plus a combining acute accent, so the loop below can
        // drop the marks. Trim removes only outer whitespace; inner punctuation is handled in the
        // loop.
        string decomposed = text.Trim().Normalize(NormalizationForm.FormD);
        // Each input char yields at most one output char, so the decomposed length is an upper
        // bound for the builder.
        var builder = new StringBuilder(decomposed.Length);
        // Iterates UTF-16 code units. A surrogate pair is neither a mark nor a letter or digit
        // char by char, so each half becomes a space.
        foreach (char character in decomposed)
        {
            // Combining marks are dropped outright rather than turned into spaces, so "Curaçao"
            // stays one word, CURACAO, and matches the official "Curacao".
            if (CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
            {
                // Every other character that is not a letter or digit becomes a space, including
                // apostrophes, periods, commas, hyphens, ampersands and underscores, which later
                // separates words. "U.S.A." becomes "U S A ", so the alias key is U S A, distinct
                // from the code USA.
                builder.Append(char.IsLetterOrDigit(character)
                    ? char.ToUpperInvariant(character) : ' ');
            }
        }

        // RemoveEmptyEntries collapses runs of spaces. The whole words AND and THE are then
        // discarded after uppercasing, so "Antigua & Barbuda" and "Antigua and Barbuda" both give
        // ANTIGUA BARBUDA, and "The Netherlands" gives NETHERLANDS, while words merely containing
        // those letters are kept.
        string[] words = builder.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w != "AND" && w != "THE")
            .ToArray();
        // Words are rejoined with single spaces. If every word was dropped, as for "The", "&" or
        // "...", the result is the empty string.
        return string.Join(' ', words);
    }

    /// <summary>
    /// Returns the catalogue entry whose name, code or alias reduces to the same key as the input,
    /// or null. Matching is exact on the whole reduced key, so partial names do not match; "  ivory
    /// coast " works only because IVORY COAST is an alias key.
    /// </summary>
    public static Country? Find(string? text)
    {
        // Key calls Trim on its argument, so null must be stopped here; whitespace-only input is
        // rejected along with it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Uses the same reduction as the index, so "São Tomé & Príncipe" becomes SAO TOME
        // PRINCIPE, the key of the official "Sao Tome and Principe".
        string key = Key(text);
        // Input that reduces to nothing, such as "The" or "--", returns null instead of being
        // looked up.
        return key.Length == 0 ? null : ByKey.GetValueOrDefault(key);
    }

    // Normalizes any accepted spelling to its official name; anything else is
    // returned unchanged (trimmed) for comparison and display.
    public static string Normalize(string? text) =>
        Find(text)?.Name ?? (text ?? string.Empty).Trim();

    /// <summary>
    /// Normalize passes unknown text through unchanged, so this is the way to tell a recognised
    /// country from arbitrary text.
    /// </summary>
    public static bool IsKnown(string? text) => Find(text) is not null;
}
