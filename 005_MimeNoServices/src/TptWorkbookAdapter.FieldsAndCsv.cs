/*
 * Reads EIOPA TPT reports from workbooks or CSV files and derives swaption and FRA terms from
 * their raw field values. BuildFields maps each canonical key to a field number and the line
 * labels that identify it. For a CSV file, OpenReport chains ReadText, DetectDelimiter, ParseCsv,
 * DetectDecimalSeparator and CsvNumber to build an in-memory workbook, so later reading does not
 * depend on the source format. The settings it detects are returned in a TptSourceLayout, and
 * CsvRecord writes fields with the quoting rules that ParseCsv reads. SwaptionTermsFrom and
 * FraTermsFrom share QuotedRate, DisclosedFrequency and the tenor parsers, and each returns its
 * assumptions as a note string plus a flag that is set when a default value was used.
 */
using ClosedXML.Excel;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MimeNo.Services;

/// <summary>
/// Reads an EIOPA TPT portfolio report from a workbook or a CSV file. Every field is
/// located by its line label rather than by a fixed column number.
/// </summary>
public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Keys compare ordinal and ignore case, so a lookup of "CIC" finds "cic". Because the
    /// initializer uses the indexer, a repeated key would silently replace the earlier entry
    /// instead of throwing. Each call builds a new dictionary.
    /// </summary>
    static Dictionary<string, FieldDefinition> BuildFields() => new(StringComparer.OrdinalIgnoreCase)
    {
        // Portfolio block.
        ["portfolio_id"] = Field("1", new[] { "portfolio identifying data", "portfolio code", "portfolio id" }),
        ["portfolio_name"] = Field("3", new[] { "portfolio name" }),
        ["portfolio_currency"] = Field("4", new[] { "portfolio currency", "reporting currency" }),
        ["portfolio_nav"] = Field("5", new[] { "net asset valuation of the portfolio", "portfolio nav", "net asset value" }),
        ["complete_scr_delivery"] = Field("11", new[] { "complete scr delivery" }),
        ["valuation_date"] = Field("6", new[] { "valuation date" }),
        ["reporting_date"] = Field("7", new[] { "reporting date" }),

        // Instrument identification.
        ["cic"] = Field("12", new[] { "cic code of the instrument", "complementary identification code", "cic" }),
        ["instrument_id"] = Field("14", new[] { "identification code of the instrument", "instrument identifying code", "instrument id", "isin" }),
        ["transaction_id"] = Field("16", new[] { "grouping code for multiple leg instruments", "transaction id", "trade id", "derivative id" }),
        ["instrument_name"] = Field("17", new[] { "instrument name", "asset name", "security name" }),
        ["asset_liability"] = Field("17b", new[] { "asset liability" }),
        ["quantity"] = Field("18", new[] { "quantity", "number of units" }),
        ["nominal"] = Field("19", new[] { "nominal amount", "notional amount", "total nominal" }),
        ["contract_size"] = Field("20", new[] { "contract size for derivatives", "contract size", "conversion ratio" }),

        // Currency and market values.
        ["position_currency"] = Field("21", new[] { "quotation currency", "currency of quotation", "instrument currency" }),
        ["market_value_local"] = Field("22", new[] { "market valuation in quotation currency", "market value in quotation currency", "local market value" }),
        ["clean_market_value_local"] = Field("23", new[] { "clean market valuation in quotation currency", "clean market value in quotation currency" }),
        ["market_value_reporting"] = Field("24", new[] { "market valuation in portfolio currency", "market value in portfolio currency", "reporting market value" }),
        ["clean_market_value_reporting"] = Field("25", new[] { "clean market valuation in portfolio currency", "clean market value in portfolio currency" }),
        ["market_exposure_local"] = Field("27", new[] { "market exposure amount in quotation currency" }),
        ["market_exposure_reporting"] = Field("28", new[] { "market exposure amount in portfolio currency" }),

        // Interest rate terms.
        ["interest_rate_type"] = Field("32", new[] { "interest rate type" }),
        ["coupon_rate"] = Field("33", new[] { "coupon rate", "interest rate" }),
        ["interest_index_id"] = Field("34", new[] { "interest rate reference identification" }),
        ["interest_index_name"] = Field("36", new[] { "interest rate index name", "interest rate reference" }),
        ["floating_margin"] = Field("37", new[] { "interest rate margin", "floating margin" }),
        ["coupon_frequency"] = Field("38", new[] { "coupon payment frequency", "interest payment frequency" }),
        ["maturity_date"] = Field("39", new[] { "maturity date", "legal maturity" }),
        ["redemption_type"] = Field("40", new[] { "redemption type" }),
        ["callable_putable"] = Field("42", new[] { "callable putable" }),
        ["call_put_date"] = Field("43", new[] { "call put date" }),

        // Issuer / buckets.
        ["issuer"] = Field("46", new[] { "issuer name", "issuer" }),
        ["issuer_group"] = Field("49", new[] { "name of the group of the issuer", "issuer group" }),
        ["issuer_country"] = Field("52", new[] { "issuer country" }),
        ["issuer_sector"] = Field("54", new[] { "economic sector", "issuer sector" }),
        ["covered"] = Field("55", new[] { "covered not covered", "covered bond" }),
        ["securitisation"] = Field("56", new[] { "securitisation" }),
        ["subordinated"] = Field("58", new[] { "subordinated debt" }),
        ["tranche_nature"] = Field("58b", new[] { "nature of the tranche" }),
        ["cqs"] = Field("59", new[] { "credit quality step", "cqs" }),

        // Derivatives.
        ["strike"] = Field("61,45", new[] { "strike price" }),
        ["conversion_factor"] = Field("62", new[] { "conversion factor convertibles concordance factor parity options", "conversion factor" }),
        ["effective_date"] = Field("63", new[] { "effective date of instrument" }),
        ["exercise_type"] = Field("64", new[] { "exercise type" }),

        // Underlying asset.
        ["underlying_cic"] = Field("67", new[] { "cic of the underlying asset", "underlying cic" }),
        ["underlying_id"] = Field("68", new[] { "identification code of the underlying asset", "underlying instrument identifying code" }),
        ["underlying_name"] = Field("70", new[] { "name of the underlying asset", "underlying instrument name" }),
        ["underlying_currency"] = Field("71", new[] { "quotation currency of the underlying asset", "underlying currency" }),
        ["underlying_price"] = Field("72", new[] { "last valuation price of the underlying asset", "underlying price" }),
        ["underlying_coupon_rate"] = Field("75", new[] { "coupon rate of the underlying asset" }),
        ["underlying_issuer_country"] = Field("86", new[] { "issuer country of the underlying asset" }),
        ["underlying_coupon_frequency"] = Field("76", new[] { "coupon payment frequency of the underlying asset" }),
        ["underlying_maturity"] = Field("77", new[] { "maturity date of the underlying asset" }),
        ["underlying_cqs"] = Field("89", new[] { "credit quality step of the underlying asset", "underlying cqs" }),

        // Sensitivities.
        ["modified_duration"] = Field("90", new[] { "modified duration to maturity date", "modified duration" }),
        ["credit_sensitivity"] = Field("92", new[] { "credit sensitivity" }),
        ["delta"] = Field("93", new[] { "sensitivity to underlying asset price", "delta" }),
        ["gamma"] = Field("94", new[] { "convexity gamma", "gamma" }),
        ["vega"] = Field("94b", new[] { "vega" }),
        ["embedded_fund_id"] = Field("95", new[] { "identification of the original portfolio for positions embedded in a fund" }),

        // Further classification.
        ["rating"] = Field("112", new[] { "credit rating", "instrument rating", "rating" }),
        ["accrued_interest_local"] = Field("125", new[] { "accrued income security denominated currency", "accrued income quotation currency", "accrued interest local" }),
        ["accrued_interest_reporting"] = Field("126", new[] { "accrued income portfolio denominated currency", "accrued interest reporting" }),
        ["z_spread"] = Field("130", new[] { "valuation z spread", "z spread" }),
        ["underlying_asset_category"] = Field("131", new[] { "underlying asset category" }),
        ["infrastructure_investment"] = Field("132", new[] { "infrastructure investment" }),
        ["type1_pe_eligibility"] = Field("134", new[] { "type1 private equity portfolio eligibility", "type 1 private equity portfolio eligibility" }),
        ["type1_pe_beta"] = Field("135", new[] { "type1 private equity issuer beta", "type 1 private equity issuer beta" }),

        // Custodian / collateral / further flags.
        ["custodian"] = Field("133", new[] { "custodian name", "custodian" }),
        ["custodian_country"] = Field("123a", new[] { "fund custodian country", "custodian country" }),
        ["collateral_value"] = Field("139", new[] { "collateral market valuation in portfolio currency", "collateral market value", "collateral value" }),
        ["custodian_id"] = Field("140", new[] { "custodian identification code" }),
        ["custodian_id_type"] = Field("141", new[] { "type of custodian identification code" }),
        ["bail_in"] = Field("142", new[] { "bail in rule", "bail in eligibility", "bail in eligible" }),

        // Expected (as opposed to contractual) cashflow profile.
        ["expected_maturity"] = Field("143", new[] { "maturity date expected", "expected maturity" }),
        ["expected_duration"] = Field("144", new[] { "modified duration to maturity date expected", "expected modified duration", "expected duration" }),
        ["expected_credit_sensitivity"] = Field("145", new[] { "credit sensitivity expected", "expected credit sensitivity" }),
        ["pik"] = Field("146", new[] { "pik", "pik classification", "payment in kind" }),

        // Infrastructure treatment.
        ["infrastructure_additional_qrt"] = Field("147", new[] { "infrastructure investment additional qrt" }),

        // Sector detail.
        ["nace21"] = Field("148", new[] { "economic sector nace2 1", "nace 2 1" }),

        // Counterparty and position direction.
        ["counterparty"] = Field("", new[] { "counterparty name", "counterparty identification code", "counterparty lei" }),
        ["direction"] = Field("", new[] { "protection bought sold", "pay receive", "position direction", "direction" }),

        // Template version and the TPT SCR contributions.
        ["tpt_version"] = Field("1000", new[] { "tpt version", "template version" }),
        ["scr_ir_up"] = Field("97", new[] { "scr mrkt ir up weight over nav" }),
        ["scr_ir_down"] = Field("98", new[] { "scr mrkt ir down weight over nav" }),
        ["scr_eq_type1"] = Field("99", new[] { "scr mrkt eq type1 weight over nav" }),
        ["scr_eq_type2"] = Field("100", new[] { "scr mrkt eq type2 weight over nav" }),
        ["scr_property"] = Field("101", new[] { "scr mrkt prop weight over nav" }),
        ["scr_spread_bonds"] = Field("102", new[] { "scr mrkt spread bonds weight over nav" }),
        ["scr_spread_structured"] = Field("103", new[] { "scr mrkt spread structured weight over nav" }),
        ["scr_spread_derivatives_up"] = Field("104", new[] { "scr mrkt spread derivatives up weight over nav" }),
        ["scr_spread_derivatives_down"] = Field("105", new[] { "scr mrkt spread derivatives down weight over nav" }),
        ["scr_fx_up"] = Field("105a", new[] { "scr mrkt fx up weight over nav" }),
        ["scr_fx_down"] = Field("105b", new[] { "scr mrkt fx down weight over nav" }),
    };

    /// <summary>
    /// The comparison ignores case, so ".CSV" and ".csv" behave alike. Path.GetExtension returns
    /// the extension with its leading dot, so each entry in CsvExtensions is matched in that form.
    /// </summary>
    internal static bool IsCsvPath(string path) => CsvExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any path that is not a CSV path is opened directly as a workbook. A CSV file is converted
    /// into a new single-sheet workbook. Either way the caller receives an XLWorkbook, which is
    /// disposable and is not disposed here.
    /// </summary>
    static XLWorkbook OpenReport(string path, out TptSourceLayout layout)
    {
        if (!IsCsvPath(path))
        {
            // The workbook branch has no delimiter, decimal or encoding to detect, so those layout
            // values take fixed defaults and the sheet name is left empty.
            layout = new TptSourceLayout(path, "xlsx", string.Empty, 0, ',', '.', "utf-8", false);
            return new XLWorkbook(path);
        }
        // The order matters: the delimiter is scored on the raw text before the full parse, and
        // the decimal separator can only be judged from records that are already split on that
        // delimiter.
        string text = ReadText(path, out var encoding, out var bom);
        char delimiter = DetectDelimiter(text);
        var records = ParseCsv(text, delimiter);
        char decimalSeparator = DetectDecimalSeparator(records, delimiter);
        var workbook = new XLWorkbook();
        // The sheet is named "TPT", and that name is recorded in the layout below.
        var sheet = workbook.AddWorksheet("TPT");
        for (int r = 0; r < records.Count; r++)
        {
            var record = records[r];
            for (int c = 0; c < record.Count; c++)
            {
                var value = record[c];
                // An empty field leaves its cell blank instead of storing an empty string.
                if (value.Length == 0) continue;
                // ClosedXML addresses cells from 1, so record 0, field 0 lands in A1. Rows of
                // different widths keep their positions.
                IXLCell target = sheet.Cell(r + 1, c + 1);
                // CsvNumber returns null for anything that is not a well-formed number, so codes
                // such as "007" or ISINs stay text. For example, "1.234,5" with a decimal comma is
                // stored as 1234.5.
                if (CsvNumber(value, decimalSeparator) is double number) target.Value = number;
                else target.Value = value;
            }
        }
        // The layout records the detected delimiter, decimal separator, encoding web name and BOM
        // flag alongside the path and sheet name.
        layout = new TptSourceLayout(path, "csv", sheet.Name, 0, delimiter, decimalSeparator, encoding.WebName, bom);
        return workbook;
    }

    /// <summary>
    /// A UTF-8 byte order mark is checked first, then a UTF-16 mark. A detected mark is stripped
    /// from the returned text and reported through bom. Without a mark, strict UTF-8 is tried, and
    /// on invalid bytes the text is re-read as Latin-1.
    /// </summary>
    internal static string ReadText(string path, out Encoding encoding, out bool bom)
    {
        byte[] raw = File.ReadAllBytes(path);
        bom = false;
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
        {
            bom = true;
            // The encoding object is created without a preamble. The mark's presence is carried
            // only by the bom flag.
            encoding = new UTF8Encoding(false);
            return encoding.GetString(raw, 3, raw.Length - 3);
        }
        // FF FE selects little-endian UTF-16 (Encoding.Unicode), and FE FF selects big-endian
        // UTF-16.
        if (raw.Length >= 2 && (raw[0] == 0xFF && raw[1] == 0xFE || raw[0] == 0xFE && raw[1] == 0xFF))
        {
            bom = true;
            encoding = raw[0] == 0xFF ? Encoding.Unicode : Encoding.BigEndianUnicode;
            return encoding.GetString(raw, 2, raw.Length - 2);
        }
        try
        {
            // throwOnInvalidBytes is true, so invalid bytes raise DecoderFallbackException instead
            // of becoming U+FFFD silently. That exception is what makes the Latin-1 fallback
            // reachable.
            encoding = new UTF8Encoding(false, true);
            return encoding.GetString(raw);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback decodes any input without
            // throwing.
            encoding = Encoding.Latin1;
            return encoding.GetString(raw);
        }
    }

    internal static char DetectDelimiter(string text)
    {
        // Take runs before Where, so blank lines count toward the 40-line sample. With no
        // non-blank lines, every candidate is skipped below and ',' is returned.
        var lines = text.Split('\n').Take(40).Where(x => x.Trim().Length > 0).ToList();
        char best = ',';
        int bestScore = -1;
        foreach (char candidate in new[] { ';', ',', '\t', '|' })
        {
            // Each line is parsed on its own, and the width is the field count of its first
            // record. For example, "Name;Value;1,5" gives width 3 for ';' and width 2 for ','.
            var widths = lines.Select(line => ParseCsv(line, candidate).FirstOrDefault()?.Count ?? 0).ToList();
            if (widths.Count == 0) continue;
            // The widest line dominates the score (width times 10), and the count of lines with
            // more than one field breaks near ties. For example, 5 lines of 20 semicolon fields
            // score 205. Because the comparison is strict, an exact tie keeps the candidate tried
            // first, in the order ; , tab |.
            int score = widths.Max() * 10 + widths.Count(x => x > 1);
            if (score > bestScore) { bestScore = score; best = candidate; }
        }
        return best;
    }

    /// <summary>
    /// A comma-delimited file writes the decimal point. Otherwise the data rows decide:
    /// the decimal comma wins only when it occurs more often than the decimal point.
    /// </summary>
    internal static char DetectDecimalSeparator(IReadOnlyList<IReadOnlyList<string>> records, char delimiter)
    {
        // A comma delimiter forces the decimal point without scanning.
        if (delimiter == ',') return '.';
        int comma = 0, dot = 0;
        // Skip(1) leaves out the first record, and Take(2000) caps the sample at that many
        // following records.
        foreach (var value in records.Skip(1).Take(2000).SelectMany(x => x))
        {
            // The first pattern counts decimal-comma values such as "4,75" or "1.234,5". Only
            // values that fail it are tried against the decimal-point pattern. A value like
            // "1.234" fails the first pattern and counts as a dot, and plain integers count for
            // neither.
            if (Regex.IsMatch(value, @"^\s*[-+]?\d{1,3}(\.\d{3})*,\d+\s*$|^\s*[-+]?\d+,\d+\s*$")) comma++;
            else if (Regex.IsMatch(value, @"^\s*[-+]?\d+\.\d+([eE][-+]?\d+)?\s*$")) dot++;
        }
        // A tie, including no evidence at all, yields '.'. For example, "4,75", "100,00" and "0.5"
        // give comma 2 and dot 1, so ',' is chosen.
        return comma > dot ? ',' : '.';
    }

    /// <summary>
    /// Parses a CSV cell as a number in the given decimal convention, allowing thousands
    /// separators and a trailing percent sign. Anything else returns null.
    /// </summary>
    internal static double? CsvNumber(string value, char decimalSeparator)
    {
        // Both no-break and ordinary spaces are removed, so "1 234,5" becomes "1234,5" before
        // matching.
        string text = value.Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
        if (text.Length == 0) return null;
        bool percent = text.EndsWith('%');
        if (percent) text = text[..^1];
        // The integer part is either plain digits or a 1 to 3 digit lead followed by exact groups
        // of three. With '.' as the decimal separator, "1,234.5" passes but "1,23" does not, and
        // it stays text.
        string pattern = decimalSeparator == ','
            ? @"^[-+]?(\d+|\d{1,3}(\.\d{3})+)(,\d+)?([eE][-+]?\d+)?$"
            : @"^[-+]?(\d+|\d{1,3}(,\d{3})+)(\.\d+)?([eE][-+]?\d+)?$";
        if (!Regex.IsMatch(text, pattern)) return null;
        // Reject strings with a leading zero digit (ID-like). A decimal
        // fraction such as -0.5 contains its decimal point/comma and is allowed;
        // a bare "007" is not converted to number 7.
        if (Regex.IsMatch(text, @"^[-+]?0\d") && !text.Contains(decimalSeparator)) return null;
        // Grouping marks are removed and the decimal mark is normalised to '.' for invariant
        // parsing. For example, "1.234,5" becomes "1234.5".
        text = decimalSeparator == ','
            ? text.Replace(".", string.Empty).Replace(',', '.')
            : text.Replace(",", string.Empty);
        // A non-finite value must never reach the formulas downstream.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !double.IsFinite(number)) return null;
        // A trailing percent scales the value, so "4,75%" with a decimal comma returns 0.0475.
        return percent ? number / 100.0 : number;
    }

    /// <summary>
    /// Minimal RFC 4180-style parser: quoted fields, escaped quotes, embedded delimiters and
    /// line breaks. It keeps every record positionally intact.
    /// </summary>
    internal static List<IReadOnlyList<string>> ParseCsv(string text, char delimiter)
    {
        // The parser is a single-pass state machine. quoted tracks whether the scan is inside a
        // quoted section, and anyField tracks whether the current field has begun, which decides
        // whether a quote opens a quoted section.
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, anyField = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote yields one literal quote, and a single quote ends
                // the quoted section. Any characters after the closing quote are appended unquoted
                // until the next delimiter.
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(ch);
            }
            else if (ch == '"' && !anyField)
            {
                quoted = true;
                anyField = true;
            }
            else if (ch == delimiter)
            {
                row.Add(field.ToString());
                field.Clear();
                anyField = false;
            }
            else if (ch == '\r') continue;
            else if (ch == '\n')
            {
                row.Add(field.ToString());
                field.Clear();
                anyField = false;
                rows.Add(row);
                row = new List<string>();
            }
            else
            {
                field.Append(ch);
                anyField = true;
            }
        }
        // A final record is added only if something is pending, so text ending in a newline gets
        // no extra empty record. The anyField test keeps a trailing "" as a record with one empty
        // field. An unclosed quote runs to the end of the text and is emitted here.
        if (field.Length > 0 || row.Count > 0 || anyField)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A field is quoted only if it contains the delimiter, a quote, CR or LF, and inner quotes are
    /// doubled, matching what ParseCsv reads back. For example, say "hi" with ';' becomes "say
    /// ""hi""" in quotes.
    /// </summary>
    internal static string CsvRecord(IEnumerable<string> fields, char delimiter) =>
        string.Join(delimiter, fields.Select(f => f.IndexOfAny(new[] { delimiter, '"', '\n', '\r' }) >= 0
            ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));
    /// <summary>
    /// A <c>percent</c> TPT field may disclose either 4.75 (4.75%) or 0.0475 (4.75% as a
    /// fraction); both are interpreted by magnitude. Formulas, display and validation still
    /// receive the decimal fraction.
    /// </summary>
    internal static double? QuotedRate(object? value)
    {
        // The threshold is 0.2. 4.75 becomes 0.0475, 0.0475 is returned unchanged, 0.2 stays 0.2,
        // and 0.25 becomes 0.0025.
        if (!TryNumber(value, out var number) || !double.IsFinite(number)) return null;
        return Math.Abs(number) > 0.2 ? number / 100 : number;
    }

    /// <summary>
    /// An EIOPA frequency field holds the payment period, while CFI and this model use the
    /// payments per year. Every non-empty disclosed value must therefore be canonical.
    /// </summary>
    internal static int? DisclosedFrequency(object? value)
    {
        // Empty or whitespace text returns null. A numeric value is accepted only when, rounded,
        // it already equals the count that Frequency produces; otherwise the disclosure is
        // rejected as null rather than reinterpreted. A value that is not a number is accepted as
        // whatever Frequency returns.
        if (string.IsNullOrWhiteSpace(Text(value))) return null;
        int periodsPerYear = Frequency(value, 0);
        return !TryNumber(value, out var number) || (int)Math.Round(number) == periodsPerYear
            ? periodsPerYear
            : null;
    }

    /// <summary>The tenor, in years, of an index named in a TPT field: "EURIBOR 6M" is
    /// a half-year index, "SOFR 1Y" a one-year index. Null when no tenor is disclosed.</summary>
    internal static double? IndexTenorYears(string? text)
    {
        // Months are tried first, then weeks, then years, using the first match of each unit. The
        // lookbehind stops a digit run from being split, and the lookahead stops a unit from
        // matching the start of a word, so "6MAR" is not read as six months.
        string upper = (text ?? string.Empty).ToUpperInvariant();
        var months = Regex.Match(upper, @"(?<!\d)(\d{1,3})\s*(M|MO|MTH|MONTH|MONTHS)(?![A-Z])");
        // Only 1 to 24 months count, so "EURIBOR 6M" gives 0.5. A month figure such as 36 fails
        // this range and falls through to weeks and years.
        if (months.Success && int.TryParse(months.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m is > 0 and <= 24) return m / 12.0;
        var weeks = Regex.Match(upper, @"(?<!\d)(\d{1,2})\s*(W|WK|WEEK|WEEKS)(?![A-Z])");
        // "1W" gives 7/365.25, about 0.0192 years.
        if (weeks.Success && int.TryParse(weeks.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wk) && wk > 0) return wk * 7.0 / 365.25;
        var years = Regex.Match(upper, @"(?<!\d)(\d{1,2})\s*(Y|YR|YEAR|YEARS)(?![A-Z])");
        // Only 1 or 2 years are accepted, so "SOFR 1Y" gives 1 and "5Y" gives null.
        return years.Success && int.TryParse(years.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) && y is > 0 and <= 2 ? y : null;
    }

    /// <summary>
    /// The swap rate named in a vanilla swaption field ("2Yx10Y", "1Yx5Y", "EUR
    /// Swaption 1Yx10Y"): the swap starts at option expiry and runs for the swap
    /// rate's own tenor. Null when the name carries no disclosed tenor.
    /// </summary>
    internal static double? SwapTenorFromName(string? name)
    {
        string upper = (name ?? string.Empty).ToUpperInvariant();
        // Input is upper-cased first, so "x" matches as "X". The second number of an
        // expiry-by-tenor pair is the swap tenor: "2YX10Y" gives 10 and "6MX5Y" gives 5. Slash,
        // dash and a space also work as separators.
        var pair = Regex.Match(upper, @"(?<!\d)(\d{1,2})\s*[YM]\s*[X×/\- ]\s*(\d{1,2})\s*Y(?![A-Z])");
        if (pair.Success && int.TryParse(pair.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var swap) && swap > 0) return swap;
        // Without a pair, the last standalone year figure is used, so "EUR SWAPTION 10Y" gives 10.
        var trailing = Regex.Matches(upper, @"(?<!\d)(\d{1,2})\s*Y(?![A-Z])");
        return trailing.Count > 0 && int.TryParse(trailing[^1].Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var last) && last > 0 ? last : null;
    }

    /// <summary>
    /// Joint derivation of expiry and the underlying swap tenor. TPT discloses the
    /// exercise date in field 43 and the underlying swap's end in field 77, so expiry
    /// is call/put-minus-valuation and the tenor is underlying-maturity less expiry.
    /// When field 77 is blank and the maturity lies more than 180 days after the
    /// exercise date, the maturity is taken as the swap's end; otherwise an
    /// undisclosed underlying tenor falls back to the name or to 10 years.
    /// </summary>
    internal static SwaptionTerms SwaptionTermsFrom(DateTime valuationDate,
        DateTime? firstExercise, DateTime? maturity, DateTime? underlyingMaturity,
        object? strike, object? underlyingCoupon, object? underlyingFrequency,
        object? couponFrequency, string currency, string? name, string? exerciseType)
    {
        // Years is floored at one day, so dates in the past or on the valuation date give a small
        // positive figure and never zero or a negative one.
        double Years(DateTime from, DateTime to) => Math.Max(1.0 / 365.25, (to - from).TotalDays / 365.25);
        var notes = new List<string>();
        bool used = false;
        var swapEnd = underlyingMaturity;
        // Expiry prefers the exercise date and falls back to the maturity date.
        var expiry = firstExercise ?? maturity;
        // If the exercise date is 1 year out and the maturity 11 years out, with field 77 blank,
        // the maturity is taken as the swap end and the tenor is about 10 years. With a gap of
        // only 90 days, swapEnd stays null and the tenor comes from the name or the default.
        if (swapEnd == null && firstExercise != null && maturity != null
            && (maturity.Value - firstExercise.Value).TotalDays > 180)
        {
            swapEnd = maturity;
            notes.Add("expiry from field 43 and underlying swap end from field 39 (field 77 blank)");
        }
        else notes.Add(firstExercise != null ? "expiry from field 43" : maturity != null ? "expiry from field 39" : "no expiry date");
        double expiryYears;
        // With no expiry date at all, half a year is assumed and the default flag is set.
        if (expiry == null) { expiryYears = 0.5; used = true; notes.Add("6 months used"); }
        else expiryYears = Years(valuationDate, expiry.Value);
        double underlyingYears;
        // Dates give the tenor only when the swap end lies more than 15 days past the expiry, or
        // past the valuation date when there is no expiry. Otherwise the name is tried, and
        // failing that 10 years is used with the flag set.
        if (swapEnd != null && swapEnd.Value > (expiry ?? valuationDate).AddDays(15))
        { underlyingYears = Years(expiry ?? valuationDate, swapEnd.Value); notes.Add($"underlying swap tenor {underlyingYears:0.##} years to {swapEnd.Value:yyyy-MM-dd}"); }
        else if (SwapTenorFromName(name) is double named) { underlyingYears = named; notes.Add($"underlying swap tenor {named:0.##} years from the instrument name"); }
        else { underlyingYears = 10; used = true; notes.Add("underlying swap tenor not disclosed: 10 years used"); }
        // A null strike after both attempts is passed on as is, and the note records it as at the
        // money.
        var strikeRate = QuotedRate(strike);
        if (strikeRate != null) notes.Add($"strike {strikeRate:P3} from field 61");
        else if (QuotedRate(underlyingCoupon) is double coupon) { strikeRate = coupon; notes.Add($"strike {coupon:P3} from the underlying coupon (field 75)"); }
        else notes.Add("strike not disclosed: at the money");
        // The underlying frequency is tried first, then the coupon frequency. Failing both, the
        // currency decides: 1 payment a year for the listed currencies and 2 for any other.
        int frequency = DisclosedFrequency(underlyingFrequency) ?? DisclosedFrequency(couponFrequency)
            ?? (new[] { "EUR", "CHF", "SEK", "DKK", "NOK" }.Contains(currency.ToUpperInvariant()) ? 1 : 2);
        string normalisedExercise = (exerciseType ?? string.Empty).Trim().ToUpperInvariant();
        // American and Bermudan exercise only add a note; the returned terms are computed the same
        // way as for European exercise.
        if (normalisedExercise is "AM" or "BE") notes.Add((normalisedExercise == "AM" ? "American" : "Bermudan") + " exercise valued as European at the first exercise date");
        return new SwaptionTerms(expiryYears, underlyingYears, strikeRate, frequency, used,
            "Swaption: " + string.Join("; ", notes) + ".");
    }

    /// <summary>
    /// A forward rate agreement's reference period comes from its own dated fields
    /// (63 effective, 77 underlying maturity, 39 maturity) and field 33 or 61 states
    /// the contract rate; the index tenor in field 34/36 or the name supplies the period
    /// length when a date is missing, and a period that has already started settles
    /// now rather than in the past (expiry must be strictly positive).
    /// </summary>
    internal static FraTerms FraTermsFrom(DateTime valuationDate, DateTime? effective,
        DateTime? maturity, DateTime? underlyingMaturity, object? coupon, object? strike,
        string? indexId, string? indexName, string? name)
    {
        double Years(DateTime from, DateTime to) => Math.Max(1.0 / 365.25, (to - from).TotalDays / 365.25);
        var notes = new List<string>();
        // The index identifier is tried before the index name for the period length.
        double? horizon = IndexTenorYears(indexId) ?? IndexTenorYears(indexName);
        if (horizon == null)
        {
            // A name such as "3x9" gives (9 - 3)/12 = 0.5 years. The pair is used only when the
            // second number is larger, so "9x3" is ignored.
            var gap = Regex.Match((name ?? string.Empty).ToUpperInvariant(), @"(?<!\d)(\d{1,2})\s*[X×]\s*(\d{1,2})(?!\d)");
            if (gap.Success && int.Parse(gap.Groups[2].Value, CultureInfo.InvariantCulture) > int.Parse(gap.Groups[1].Value, CultureInfo.InvariantCulture))
                horizon = (int.Parse(gap.Groups[2].Value, CultureInfo.InvariantCulture) - int.Parse(gap.Groups[1].Value, CultureInfo.InvariantCulture)) / 12.0;
        }
        // The underlying maturity is preferred to the contract maturity as the end of the period.
        DateTime? end = underlyingMaturity ?? maturity;
        // An end date on or before the effective date is discarded, so the horizon can rebuild the
        // end.
        if (effective != null && end is DateTime duplicate && duplicate <= effective.Value) end = null;
        // A missing date is filled from the horizon at 365.25 days a year. For example, a known
        // end and a 0.5-year horizon put the effective date about 182.6 days earlier.
        if (effective == null && end != null && horizon != null) effective = end.Value.AddDays(-horizon.Value * 365.25);
        if (effective != null && end == null && horizon != null) end = effective.Value.AddDays(horizon.Value * 365.25);
        bool used = false;
        double expiry;
        double horizonYears;
        if (effective != null && end != null)
        {
            horizonYears = Years(effective.Value, end.Value);
            // A period that has already started gets one day of expiry, which keeps expiry
            // strictly positive.
            if (effective.Value <= valuationDate)
            {
                expiry = 1.0 / 365.25;
                notes.Add($"reference period {effective.Value:yyyy-MM-dd} to {end.Value:yyyy-MM-dd} has started: treated as settling now");
            }
            else
            {
                expiry = Years(valuationDate, effective.Value);
                notes.Add($"reference period {effective.Value:yyyy-MM-dd} to {end.Value:yyyy-MM-dd}");
            }
        }
        else
        {
            // Without both dates, expiry is the time to maturity capped at half a year, or half a
            // year when there is no maturity, and the period defaults to 0.25 years unless a
            // horizon was found. The default flag is set.
            expiry = maturity == null ? 0.5 : Math.Min(Years(valuationDate, maturity.Value), 0.5);
            horizonYears = horizon ?? 0.25;
            used = true;
            notes.Add($"reference period not disclosed (fields 63, 77, 39 and the index tenor): starts in {expiry:0.##} years for {horizonYears:0.##} years");
        }
        // Field 33 is tried before field 61. A null rate after both attempts is recorded as
        // implied from the market value.
        var rate = QuotedRate(coupon);
        if (rate != null) notes.Add($"contract rate {rate:P3} from field 33");
        else if (QuotedRate(strike) is double strikeRate) { rate = strikeRate; notes.Add($"contract rate {strikeRate:P3} from field 61"); }
        else notes.Add("contract rate not disclosed: implied from the market value");
        return new FraTerms(expiry, horizonYears, rate, used, "FRA: " + string.Join("; ", notes) + ".");
    }
}
