/*
 * Turns one or more TPT report files into a native workbook built on an SCR Calculator template,
 * and holds the classification rules the conversion applies to report lines. Convert checks every
 * path, opens the template, expands a Layout 2 template to the classic layout and reads the
 * template's reporting currency, valuation date and FX rates. It then parses each report with
 * those defaults, picks the portfolio report and its fund reports, plans the funds and hands
 * everything to WriteNativeWorkbook. The helpers settle a line's treatment from its CIC code,
 * issuer country, currency and credit quality step under the UK or EU basis.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Converts Tripartite Template (TPT) reports into a native MimeNo workbook.
/// </summary>
public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Treatment labels returned by GovernmentSpreadTreatment and passed on as
    /// AssetInput.SpreadTreatment in UnderlyingSpreadShock, so their exact wording is what the
    /// spread calculation receives.
    /// </summary>
    internal const string ZeroRatedTreatment = "Zero-rated sovereign/public-sector exposure";
    internal const string DomesticSovereignTreatment = "Sovereign domestic-currency rated";
    /// <summary>
    /// AssessType1PrivateEquity compares a portfolio's value-weighted beta with this limit; its
    /// warning and note texts spell out the same figure, so the two must change together.
    /// </summary>
    internal const double Type1PrivateEquityBetaLimit = 0.796;   // Art 168a(1)(a)
    internal const string CompleteScrHeader = "11_Complete_SCR_delivery";

    public const string Version = "1.2.0";
    private const int MaxFundDepth = 3;

    /// <summary>
    /// Looks up the normalised two-letter code first, then the raw text, and falls back to the raw
    /// text unchanged, so an unrecognised country is passed through rather than dropped.
    /// </summary>
    internal static string CountryName(object? value)
    {
        var raw = Text(value);
        return Countries.Find(CountryCode(value))?.Name ?? Countries.Find(raw)?.Name ?? raw;
    }

    internal static string CountryCode(object? value)
    {
        // Upper-cases the text and strips every non-letter, so "u.k." becomes "UK" and then "GB",
        // and "United States" becomes "UNITEDSTATES" and then "US". Any other two-letter result is
        // returned as it stands without checking; longer unmapped names such as "DEUTSCHLAND" give
        // an empty string.
        var code = Regex.Replace(Text(value).ToUpperInvariant(), "[^A-Z]", string.Empty);
        return code switch
        {
            "UK" or "UNITEDKINGDOM" or "GREATBRITAIN" => "GB",
            "EL" => "GR",
            "UNITEDSTATES" or "USA" or "UNITEDSTATESOFAMERICA" => "US",
            "GERMANY" => "DE",
            "FRANCE" => "FR",
            "ITALY" => "IT",
            "SPAIN" => "ES",
            "NETHERLANDS" => "NL",
            "BELGIUM" => "BE",
            "AUSTRIA" => "AT",
            "IRELAND" => "IE",
            "PORTUGAL" => "PT",
            "FINLAND" => "FI",
            "GREECE" => "GR",
            "LUXEMBOURG" => "LU",
            "SWEDEN" => "SE",
            "DENMARK" => "DK",
            "NORWAY" => "NO",
            "POLAND" => "PL",
            "SWITZERLAND" => "CH",
            "JAPAN" => "JP",
            "CANADA" => "CA",
            "AUSTRALIA" => "AU",
            _ => code.Length == 2 ? code : string.Empty,
        };
    }

    /// <summary>
    /// EEA membership is defined by the keys of EeaDomesticCurrencies, so editing that table
    /// changes both the EEA tests and the domestic-currency test.
    /// </summary>
    internal static bool IsEea(string country) => EeaDomesticCurrencies.ContainsKey(country);

    /// <summary>Is the currency the domestic currency of the issuer's country (Art 180(2))?</summary>
    internal static bool IsDomesticCurrency(string country, string currency)
    {
        // An EEA country may list several domestic currencies, while any other country has exactly
        // one; currency comparison ignores case, and a country in neither table is never domestic.
        if (EeaDomesticCurrencies.TryGetValue(country, out var currencies))
            return currencies.Contains(currency, StringComparer.OrdinalIgnoreCase);
        return OtherDomesticCurrencies.TryGetValue(country, out var one)
               && one.Equals(currency, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The spread-risk treatment of government and public-sector exposure, settled on the CIC
    /// category, the issuer's country and the exposure's own currency: the home sovereign's
    /// domestic currency is zero-rated under Art 180(2), another government's domestic currency
    /// uses the Art 180(3) table, and anything else the regular table. CIC 12 supranationals are
    /// zero-rated outright under Art 180(2) — the Art 117(2) / 118 criterion stays the user's to
    /// confirm.
    /// </summary>
    internal static (string Treatment, string Rule) GovernmentSpreadTreatment(
        string category, string country, string currency, int cqs, Regime regime)
    {
        // CQS 9 marks an unrated exposure; this label is the fallback for every path that is
        // neither zero-rated, covered nor domestic-sovereign.
        var unratedStep = cqs == 9 ? "Unrated uncollateralised" : "Regular rated bond/loan";
        var basis = regime == Regime.UK ? "UK basis" : "EU basis";
        // Categories 12, 16, 13 and 14 return at once, and any category other than 11, 15 or 17
        // takes the regular table; only those three central-government categories reach the
        // country and currency tests below.
        switch (category)
        {
            case "12":
                return (ZeroRatedTreatment, "CIC 12 supranational: zero-rated as a multilateral development bank or international organisation (Art 180(2)); use the regular treatment if the issuer is not on the lists of Art 117(2) / 118 CRR.");
            case "16":
                return ("Covered bond", "CIC 16 covered bond: covered-bond table (Art 180(1)).");
            case "13" or "14":
                return (unratedStep, $"CIC {category} regional / local government: regular table (Art 176); zero-rated only when listed in Implementing Regulation (EU) 2015/2011.");
            case not ("11" or "15" or "17"):
                return (unratedStep, $"CIC {category}: regular table (Art 176).");
        }

        // Without an issuer country neither the home-sovereign nor the domestic-currency test can
        // run, so Art 180 is not applied.
        if (country.Length == 0)
            return (unratedStep, $"CIC {category} central government with unknown issuer country: regular table (Art 176); enter the issuer country to apply Art 180.");
        // The home-sovereign test must come first: a domestic-currency exposure of the home
        // sovereign is zero-rated, while the same test for any other country lands in the Art
        // 180(3) branch. On the UK basis only GB is home, so a DE bond in a currency DE's table
        // lists is domestic-sovereign there but zero-rated on the EU basis.
        if (IsHomeSovereign(country, regime) && IsDomesticCurrency(country, currency))
            return (
                ZeroRatedTreatment,
                regime == Regime.UK
                    ? $"CIC {category} UK central government in {currency}, {basis}: zero-rated (Art 180(2)), 0 % concentration factor (Art 187(3))."
                    : $"CIC {category} {country} (EEA) central government in its domestic currency {currency}, {basis}: zero-rated (Art 180(2)), 0 % concentration factor (Art 187(3)).");
        if (IsDomesticCurrency(country, currency))
            return (
                DomesticSovereignTreatment,
                $"CIC {category} {country} central government in its domestic currency {currency}, {basis}: third-country sovereign, Art 180(3) table (no spread charge at CQS 0–1); concentration factor by credit quality (Art 187(3) covers only the {(regime == Regime.UK ? "UK" : "EEA")} sovereign).");
        // Reached for a known country whose exposure is not in that country's domestic currency.
        return (unratedStep, $"CIC {category} {country} central government in foreign currency {currency}: regular table (Art 176).");
    }

    /// <summary>Is the country the national home sovereign of the basis in force (the UK on the
    /// UK basis, an EEA member on the EU basis)?</summary>
    internal static bool IsHomeSovereign(string country, Regime regime) =>
        regime == Regime.UK ? country.Equals("GB", StringComparison.OrdinalIgnoreCase) : IsEea(country);

    /// <summary>The regime the template setting names.</summary>
    internal static Regime RegimeSetting(object? value)
    {
        // Only "EUPostReform" or "EU", in any case and with surrounding spaces trimmed, select the
        // EU basis; every other value, including an empty or missing setting, gives the UK basis.
        var text = Text(value).Trim();
        return text.Equals("EUPostReform", StringComparison.OrdinalIgnoreCase)
            || text.Equals("EU", StringComparison.OrdinalIgnoreCase)
                ? Regime.EUPostReform
                : Regime.UK;
    }

    /// <summary>
    /// The Art 168 listing class of an equity record, settled on its CIC prefix: an equity listed
    /// in the EEA or an OECD member is type 1 (Art 168(2)), anything else type 2 (Art 168(3)).
    /// </summary>
    internal static (string EqType, string Rule) EquityListingType(string? cicPrefix, Regime regime = Regime.EUPostReform)
    {
        // A null prefix becomes empty, which falls through to the final type 2 branch on either
        // basis.
        var prefix = (cicPrefix ?? string.Empty).Trim().ToUpperInvariant();
        if (prefix is "XL" or "XT")
            return ("Type 2", $"CIC prefix {prefix} (not listed / not exchange tradable): type 2 (Art 168(3)).");
        // OECD membership is either listed directly for non-EEA countries, or inferred for an EEA
        // country unless it appears in EeaOutsideOecd.
        var oecd = OecdOutsideEea.Contains(prefix) || (IsEea(prefix) && !EeaOutsideOecd.Contains(prefix));
        // On the UK basis (PRA 3D7.2) the EEA is not listed as a qualifying market: a listing
        // country counts only where it is an OECD member.
        if (prefix.Length == 2 && regime == Regime.UK)
            return oecd
                ? ("Type 1", $"Listed in {prefix} (OECD): type 1 (Art 168(2); UK basis, PRA 3D7.2).")
                : ("Type 2", $"Listed in {prefix}, outside the OECD: type 2 on the UK basis (PRA 3D7.2 omits the EEA; Art 168(3)).");

        // On the EU basis any two-letter prefix in the EEA or the OECD is type 1. A prefix whose
        // length is not two, on either basis since the UK branch above needs two letters, always
        // ends in the last branch with a prompt to correct the equity type.
        return prefix.Length == 2 && (IsEea(prefix) || oecd)
            ? ("Type 1", $"Listed in {prefix} (EEA / OECD): type 1 (Art 168(2)).")
            : prefix.Length == 2
                ? ("Type 2", $"Listed in {prefix}, outside the EEA and OECD: type 2 (Art 168(3)).")
                : ("Type 2", "No listing country in the CIC: type 2 (Art 168(3)); correct ALVIRIO_EquityType if the equity is listed in the EEA or OECD.");
    }

    /// <summary>The structured notes' underlying risk types, settled by the CIC category:
    /// 51 equity, 52 interest rate, 53 FX, 54 credit, 55 real estate, other otherwise.</summary>
    internal static string StructuredUnderlyingRisk(string category) => category switch
    {
        "51" => "Equity",
        "52" => "Interest rate",
        "53" => "FX",
        "54" => "Credit",
        "55" => "Real estate",
        _ => "Other",
    };

    /// <summary>The infrastructure code a TPT record's Field 132 reports (a single digit 0–5),
    /// or empty when there is none.</summary>
    internal static string InfrastructureCode(object? value)
    {
        // Matches optional leading whitespace and one digit 0–5 not followed by another digit: "2"
        // and " 4 corporate" give "2" and "4", "2.0" gives "2", while "12", "6" and empty text
        // give an empty string.
        var match = Regex.Match(Text(value), @"^\s*([0-5])(?![0-9])");
        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// Reads Field 132 through the record key "infrastructure_investment".
    /// </summary>
    private static string InfrastructureCode(TptLine line) => InfrastructureCode(line.Get("infrastructure_investment"));

    /// <summary>The equity type of a qualifying infrastructure project (Art 164a, code 2) or
    /// a qualifying infrastructure corporate (Art 164b, code 4); the undertaking must confirm
    /// the criteria.</summary>
    internal static (string EqType, string Rule)? InfrastructureEquityType(string code) => code switch
    {
        "2" => ("Qualifying infrastructure", "Field 132 = 2: equity of a qualifying infrastructure project (Art 164a; 30 % + 77 % of the symmetric adjustment, Art 169), indicative in TPT; the undertaking must confirm the criteria."),
        "4" => ("Infrastructure corporate", "Field 132 = 4: equity of a qualifying infrastructure corporate (Art 164b; 36 % + 92 % of the symmetric adjustment, Art 169), indicative in TPT; the undertaking must confirm the criteria."),
        _ => null,
    };

    /// <summary>
    /// Yields a type only for codes 2 and 4; any other code, including 0, 1, 3, 5 or empty, gives
    /// null.
    /// </summary>
    private static (string EqType, string Rule)? InfrastructureEquityType(TptLine line) =>
        InfrastructureEquityType(InfrastructureCode(line));

    // Art 168a: eligible equity lines of a portfolio qualify as type 1 private equity when the
    // value-weighted average of their issuer betas (field 135, type1_pe_beta) is not above the
    // limit. A missing beta or a beta above the limit leaves the listing class of the line.
    // The other conditions of Art 168a are the undertaking's to confirm.
    private static void AssessType1PrivateEquity(TptReport report)
    {
        // Lines are changed in place: each eligible line ends with either a warning or a
        // Type1PrivateEquity note, never both from this method.
        foreach (var portfolio in report.Lines
                     .Where(l => l.Action == "Asset" && l.Family == '3' && IsBusinessSpecific(l))
                     .GroupBy(l => l.FundId, StringComparer.OrdinalIgnoreCase))
        {
            var eligible = portfolio.ToList();
            // Art 168a is tested per portfolio: lines are grouped by FundId, case-insensitively,
            // so an empty FundId forms a group of its own. Only asset lines of CIC family 3 that
            // field 134 marks eligible are counted.
            var rates = eligible.Where(l => !TryNumber(l.Get("type1_pe_beta"), out _)).ToList();
            if (rates.Count > 0)
            {
                foreach (var line in eligible)
                    line.Warnings.Add($"Field 134 = 1 (eligible as type 1 private equity), but {rates.Count:N0} of the {eligible.Count:N0} eligible line(s) report no issuer beta (field 135), so the portfolio beta of Art 168a cannot be checked: the listing class applies.");
                continue;
            }

            // Weights each beta by the absolute reporting market value, with an unreadable value
            // counted as zero. Lines of 100 and 300 with betas 0.6 and 0.9 give (60 + 270) / 400 =
            // 0.825, above the limit.
            var value = eligible.Sum(l => Math.Abs(Number(l.Get("market_value_reporting"), 0d)));
            // When the total value is effectively zero the weights are meaningless, so a plain
            // average of the betas is tested instead.
            var beta = value > 1e-12
                ? eligible.Sum(l => Math.Abs(Number(l.Get("market_value_reporting"), 0d)) * Number(l.Get("type1_pe_beta"), 0d)) / value
                : eligible.Average(l => Number(l.Get("type1_pe_beta"), 0d));
            var label = portfolio.Key.Length == 0 ? "the portfolio's" : $"fund {portfolio.Key}'s";
            // The small tolerance lets a beta of exactly 0.796 qualify despite floating-point
            // rounding.
            if (beta > Type1PrivateEquityBetaLimit + 1e-12)
            {
                foreach (var line in eligible)
                    line.Warnings.Add($"Field 134 = 1, but {label} {eligible.Count:N0} eligible line(s) have a value-weighted issuer beta of {beta:0.###} (field 135), above the 0.796 of Art 168a(1)(a): the listing class applies.");
                continue;
            }

            foreach (var line in eligible)
                line.Type1PrivateEquity = $"Field 134 = 1: type 1 private equity (Art 168a); {label} {eligible.Count:N0} eligible line(s) have a value-weighted issuer beta of {beta:0.###} (field 135), not above 0.796. The other conditions of Art 168a are the undertaking's to confirm.";
        }
    }

    private static void WriteStructuredNote(NativeHeader header, int row, TptLine line, double localMarketValue)
    {
        // CIC category 22 is treated as a convertible bond, whose underlying is always equity
        // whatever StructuredUnderlyingRisk would return.
        var convertible = line.Category == "22";
        var underlying = convertible ? "Equity" : StructuredUnderlyingRisk(line.Category);
        // Columns are ensured before any Set, so the header holds them even when only some rows
        // are structured notes.
        header.Ensure("StructuredCicCode");
        header.Ensure("StructuredSubtype");
        header.Ensure("StructuredUnderlyingRiskType");
        header.Set(row, line.Category, "StructuredCicCode");
        header.Set(row, convertible ? "Convertible bond" : "Other structured note", "StructuredSubtype");
        header.Set(row, underlying, "StructuredUnderlyingRiskType");

        // Only equity, FX and real-estate underlyings get a delta exposure column; interest-rate,
        // credit and other notes stop after the three descriptive columns.
        if (underlying is "Equity" or "FX" or "Real estate")
        {
            header.Ensure("StructuredUnderlyingDeltaExposureOverride");
            var factor = underlying switch { "Equity" => "equity", "FX" => "currency", _ => "real estate" };
            // A delta counts only when it parses and its magnitude lies above 1e-9 and at most
            // 1.5; zero or a larger figure is handled as missing. A delta of -0.4 on a value of
            // 250,000 gives an exposure of 100,000, since both signs are dropped.
            if (TryNumber(line.Get("delta"), out var delta)
                && Math.Abs(delta) > 1e-9 && Math.Abs(delta) <= 1.5)
            {
                var exposure = Math.Abs(delta) * Math.Abs(localMarketValue);
                header.Set(row, exposure, "StructuredUnderlyingDeltaExposureOverride");
                line.Notes.Add($"CIC {line.Category}: {factor} exposure |delta| {Math.Abs(delta):0.####} (field 93) × market value = {exposure:N0} in the quotation currency; the debt carries interest rate and spread risk.");
            }
            else if (convertible)
            {
                // a convertible's equity leg needs its delta; without it only the debt is
                // charged and the gap is flagged
                header.Set(row, 0d, "StructuredUnderlyingDeltaExposureOverride");
                line.Warnings.Add("Convertible bond without its delta (field 93): modelled as debt only, with no equity charge. Enter StructuredUnderlyingDeltaExposureOverride, or the conversion terms, for its equity risk.");
            }
            else
            {
                // without a delta the whole value is taken as the underlying's exposure, and
                // the approximation is flagged
                header.Set(row, Math.Abs(localMarketValue), "StructuredUnderlyingDeltaExposureOverride");
                line.Warnings.Add($"CIC {line.Category} structured note without its delta (field 93): its whole value is taken as exposed to the {factor} underlying.");
            }
        }
    }

    /// <summary>
    /// Only CIC categories 71, 72 and 75 return true; other family-7 categories do not.
    /// </summary>
    internal static bool IsCounterpartyDefaultCash(string category) =>
        category is "71" or "72" or "75";

    /// <summary>
    /// The category is upper-cased first, so "a1" maps to equity; any category not listed, such as
    /// "A2", returns empty.
    /// </summary>
    internal static string DerivativeUnderlyingByCategory(string category) => category.ToUpperInvariant() switch
    {
        "A1" => "Equity / equity index",
        "A5" or "B5" or "C5" => "Commodity / alternative",
        "A7" or "B7" or "C7" or "D7" or "E7" or "A8" or "B8" or "C8" or "D8" or "E8"
            or "A9" or "B9" or "C9" or "D9" or "E9" => "Other",
        _ => string.Empty,
    };

    internal static string UnderlyingByCic(string underlyingCic, string underlyingCategory)
    {
        // The underlying's own CIC family decides first; the reported underlying category is
        // consulted only when the CIC gives no result.
        var fromCic = CicFamily(underlyingCic) switch
        {
            '1' or '2' or '5' or '6' or '8' => "Bond / loan",
            '3' or '4' => "Equity / equity index",
            '9' => "Property",
            '7' => "Interest rate",
            _ => string.Empty,
        };
        if (fromCic.Length > 0) return fromCic;
        return UnderlyingCategoryCode(underlyingCategory) switch
        {
            "1" or "2" or "5" or "6" or "8" => "Bond / loan",
            "3L" or "3X" or "3" or "4" => "Equity / equity index",
            "9" => "Property",
            "7" => "Interest rate",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Takes the first non-empty underlying CIC and the first non-empty category across the group's
    /// lines independently, so the two may come from different lines.
    /// </summary>
    private static string UnderlyingByCic(TptDerivativeGroup group) =>
        UnderlyingByCic(group.Lines.Select(x => Text(x.Get("underlying_cic"))).FirstOrDefault(x => x.Length > 0)
            ?? string.Empty,
            group.Lines.Select(x => Text(x.Get("underlying_asset_category"))).FirstOrDefault(x => x.Length > 0)
            ?? string.Empty);

    /// <summary>The spread widening applied to a derivative's bond or loan underlying (its
    /// Art 180 spread charge over the spread duration), together with the reporting sentence.</summary>
    internal static (double SpreadShock, string Note) UnderlyingSpreadShock(
        string underlyingCic, string? issuerCountry, string currency, int cqs, double spreadDuration, Regime regime)
    {
        // The issuer country comes from field 86; for a government underlying with none, a
        // two-letter listing prefix of the CIC stands in, except XL and XT, which carry no
        // country.
        var category = CicCategory(underlyingCic);
        var family = CicFamily(underlyingCic);
        var country = CountryCode(issuerCountry);
        var countrySource = "field 86";
        if (country.Length == 0 && family == '1')
        {
            var prefix = CicPrefix(underlyingCic);
            if (prefix is { Length: 2 } && prefix is not ("XL" or "XT"))
            {
                country = CountryCode(prefix);
                countrySource = "the listing country of its CIC";
            }
        }

        // Government underlyings use the full sovereign rules, categories 26 and 27 of family 2
        // are covered bonds, and everything else is regular or unrated by its CQS.
        var treatment = family switch
        {
            '1' => GovernmentSpreadTreatment(category, country, currency, cqs, regime).Treatment,
            '2' when category is "26" or "27" => "Covered bond",
            _ => cqs == 9 ? "Unrated uncollateralised" : "Regular rated bond/loan",
        };
        // The spread duration is floored at one year and used both as the probe's maturity and as
        // the divisor: a 4.5 % charge over 3 years becomes a 1.5 % widening, and at a 0.5-year
        // duration the widening equals the charge.
        var duration = Math.Max(1d, spreadDuration);
        // The probe is an ad hoc corporate-bond asset carrying the chosen treatment and CQS, so
        // the built-in spread calculation prices the underlying as if it were held directly.
        var probe = new AssetInput
        {
            Id = "TPT-UNDERLYING", AssetClass = "Corporate bond",
            SpreadTreatment = treatment, MaturityYears = duration, AlvirioCqsOverride = cqs,
        };
        var spread = BuiltInSpreadRisk.Value.Calculate(probe, regime, duration, null).Item1;
        // A negative charge is clamped to zero before it is turned into a widening.
        var spreadShock = Math.Max(0d, spread) / duration;
        var kind = family == '1'
            ? $"government bond of {(country.Length == 0 ? "an unknown country" : $"{country} ({countrySource})")} in {currency}"
            : "bond or loan";
        var note = spread <= 0
            ? $"Underlying {kind}: {treatment}, no spread charge (Art 180)."
            : $"Underlying {kind}: {treatment} at {(cqs == 9 ? "no credit quality step" : $"CQS {cqs}")} (field 89), {spread:P2} over a {duration:0.##}-year spread duration, applied as a {spreadShock:P3} spread widening.";
        return (spreadShock, note);
    }

    /// <summary>
    /// Wraps a single report path into the list overload.
    /// </summary>
    public static TptImportSummary Convert(string tptPath, string templatePath, string outputPath, TptImportOptions? options = null)
        => Convert([tptPath], templatePath, outputPath, options);

    public static TptImportSummary Convert(IReadOnlyList<string> tptPaths, string templatePath, string outputPath, TptImportOptions? options = null)
    {
        // Options are defaulted before validation, so a null argument behaves like default
        // options.
        options ??= new TptImportOptions();
        ArgumentNullException.ThrowIfNull(tptPaths);
        if (tptPaths.Count == 0)
            throw new ArgumentException("Select a TPT report.", nameof(tptPaths));
        // Every report path and extension is checked before the template is opened, so a bad file
        // fails before any work is done.
        foreach (var path in tptPaths)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("TPT report not found.", path);
            var reportExtension = Path.GetExtension(path);
            if (!WorkbookExtensions.Contains(reportExtension, StringComparer.OrdinalIgnoreCase)
                && !CsvExtensions.Contains(reportExtension, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"The TPT report must be an .xlsx workbook or a .csv file ({Path.GetFileName(path)}).");
        }

        if (!File.Exists(templatePath))
            throw new FileNotFoundException("SCR Calculator template not found.", templatePath);

        // The template workbook is disposed when Convert returns, after WriteNativeWorkbook has
        // used it.
        using var workbook = new XLWorkbook(templatePath);
        var templateWasExpanded = CompactWorkbookLayout.ExpandToClassic(workbook);
        var defaults = TemplateDefaults(workbook);
        // Each report is parsed with the template defaults. With several reports, a parse error is
        // re-thrown prefixed with the file name; a single report's error passes through unchanged.
        var (report, fundReports) = SelectPortfolioReport([
            .. tptPaths.Select(path =>
            {
                TptReport parsed;
                try { parsed = ReadReport(path, options, defaults); }
                catch (InvalidDataException ex) when (tptPaths.Count > 1)
                    { throw new InvalidDataException($"{Path.GetFileName(path)}: {ex.Message}", ex); }
                parsed.SourcePath = path;
                return parsed;
            }),
        ]);
        // Template FX rates are attached after selection, so they go onto the report that is
        // actually written.
        report.TemplateFxRates = defaults.FxRates;
        PlanFunds(report, fundReports);
        if (templateWasExpanded)
            report.Notes.Add("The Layout 2 template was expanded into one table per sheet (formulas replaced by their values); the converted workbook uses the classic layout.");
        return WriteNativeWorkbook(workbook, report, outputPath, options);
    }

    /// <summary>
    /// Reads the reporting currency and valuation date from the Settings sheet and FX rates from
    /// the FX rates sheet, returning empty or null values where a sheet or row is absent.
    /// </summary>
    private static TemplateSettings TemplateDefaults(XLWorkbook workbook)
    {
        // A missing or malformed template setting falls back to the same defaults as a
        // template without it.
        var reportingCurrency = string.Empty;
        DateTime? valuationDate = null;
        // An InvalidDataException anywhere in the block abandons the remaining rows but keeps
        // whatever was already read.
        var settings = FindSheet(workbook, "Settings");
        if (settings is not null)
            try
            {
                var header = NativeHeader.Detect(settings, "Setting", "Value");
                var settingColumn = header.Find("Setting")!.Value;
                var valueColumn = header.Find("Value")!.Value;
                var lastRow = settings.LastRowUsed()?.RowNumber() ?? header.Row;
                for (var row = header.Row + 1; row <= lastRow; row++)
                {
                    var key = Text(settings.Cell(row, settingColumn).Value);
                    var cell = settings.Cell(row, valueColumn);
                    // Keys match case-insensitively, and a repeated key overwrites the earlier
                    // row.
                    if (key.Equals("ReportingCurrency", StringComparison.OrdinalIgnoreCase))
                        reportingCurrency = Currency(Text(cell.Value), string.Empty);
                    else if (key.Equals("ValuationDate", StringComparison.OrdinalIgnoreCase))
                        valuationDate = cell.DataType == XLDataType.DateTime
                            ? cell.GetDateTime().Date
                            : Date(cell.DataType == XLDataType.Number ? cell.GetDouble() : Text(cell.Value));
                }
            }
            catch (InvalidDataException) { }

        var rates = new List<(string, string, double)>();
        // Either sheet name is accepted.
        var sheet = FindSheet(workbook, "FXRates", "FX Rates");
        if (sheet is not null)
            try
            {
                var header = NativeHeader.Detect(sheet, "FromCurrency", "ToCurrency", "Rate");
                var from = header.Find("FromCurrency")!.Value;
                var to = header.Find("ToCurrency")!.Value;
                var rate = header.Find("Rate")!.Value;
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? header.Row;
                for (var row = header.Row + 1; row <= lastRow; row++)
                {
                    var fromCode = Currency(Text(sheet.Cell(row, from).Value), string.Empty);
                    var toCode = Currency(Text(sheet.Cell(row, to).Value), string.Empty);
                    var rateCell = sheet.Cell(row, rate);
                    // A rate may be a number cell or parseable text; unreadable text becomes zero
                    // and is then dropped.
                    var value = rateCell.DataType == XLDataType.Number ? rateCell.GetDouble() : Number(Text(rateCell.Value), 0);
                    // Rows need two three-letter codes and a positive finite rate; any other row,
                    // such as EUR to GBP at 0, is skipped silently.
                    if (fromCode.Length == 3 && toCode.Length == 3 && value > 0 && double.IsFinite(value))
                        rates.Add((fromCode, toCode, value));
                }
            }
            catch (InvalidDataException) { }

        return new(reportingCurrency, valuationDate, rates);
    }
}
