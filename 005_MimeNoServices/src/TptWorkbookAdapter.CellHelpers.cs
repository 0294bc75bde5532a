/*
 * Helpers that turn raw cells from a TPT workbook into typed values, classify holdings by their
 * CIC code, and locate and rewrite sheet areas with ClosedXML. Text is the base conversion that
 * almost every other helper goes through, and TryNumber sits under Number, Cqs, HasNumeric,
 * RateFraction and SpreadFraction. CicFamily, CicCategory and CicPrefix read the same cleaned CIC
 * string, so the family and category tested in SpreadTreatment and AddSovereignRoutingWarning
 * follow the same letter-skipping rule. DetectHeader, FindSheet and FindLikelyHeaderRow locate
 * sheets and header rows, and ClearBelowHeader, CopyTemplateStyle and SetCell write data beneath a
 * header.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Runs only for family '1' lines. A likely inflation-linked bond adds a warning and stops.
    /// Otherwise, lines whose asset class is already Nominal gilt or US Treasury, or whose CIC
    /// prefix is neither GB nor US, get nothing. The rest are checked against five conventions:
    /// currency, issuer country, Fixed rate, coupon frequency 2 and Bullet redemption. Each failed
    /// convention becomes one clause of a single note, and no note is added when all five pass.
    /// </summary>
    private static void AddSovereignRoutingWarning(TptLine line, string assetClass, string currency, int couponFrequency, string rateType)
    {
        if (line.Family != '1')
            return;

        // The country comes from the CIC's two-letter prefix. The issuer_country field is only
        // compared against it later. A CIC without a letter prefix yields an empty string, so the
        // line returns at the GB/US check below.
        var issuerCountry = CicPrefix(line.Cic);
        var sourceCountry = Text(line.Get("issuer_country"));
        var sourceRedemptionType = Text(line.Get("redemption_type"));
        // Any single signal is enough: the normalised rate type, the raw interest_rate_type text,
        // or one of three substrings in the instrument name, all matched case-insensitively.
        var likelyInflationLinked = rateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase)
            || Text(line.Get("interest_rate_type")).Contains("inflation", StringComparison.OrdinalIgnoreCase)
            || Text(line.Get("instrument_name")).Contains("tips", StringComparison.OrdinalIgnoreCase)
            || Text(line.Get("instrument_name")).Contains("index-linked", StringComparison.OrdinalIgnoreCase)
            || Text(line.Get("instrument_name")).Contains("index linked", StringComparison.OrdinalIgnoreCase);

        if (likelyInflationLinked)
        {
            line.Warnings.Add($"Inflation-linked sovereign {line.Cic} was imported as generic Sovereign bond because TPT does not disclose the issue-date base reference index that the inflation-linked gilt and TIPS models need. The disclosed market value and duration/sensitivity fields remain available; enrich the converted row before selecting Inflation-linked gilt or US TIPS.");
            return;
        }

        if (assetClass.Equals("Nominal gilt", StringComparison.OrdinalIgnoreCase)
            || assetClass.Equals("US Treasury", StringComparison.OrdinalIgnoreCase))
            return;

        if (!issuerCountry.Equals("GB", StringComparison.OrdinalIgnoreCase)
            && !issuerCountry.Equals("US", StringComparison.OrdinalIgnoreCase))
            return;

        // Only GB or US can reach this point, so every non-GB prefix expects USD.
        var expectedCurrency = issuerCountry == "GB" ? "GBP" : "USD";
        var expectedIssuer = issuerCountry;
        var deviations = new List<string>();

        if (!currency.Equals(expectedCurrency, StringComparison.OrdinalIgnoreCase))
            deviations.Add($"currency is {Display(currency)} rather than {expectedCurrency}");

        if (!IsIssuerCountry(line.Get("issuer_country"), expectedIssuer))
            deviations.Add($"issuer country is {Display(sourceCountry)} rather than {expectedIssuer}");

        if (!rateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase))
            deviations.Add($"rate type is {Display(rateType)} rather than Fixed");

        // For example, a quarterly bond arrives with couponFrequency 4 and adds "coupon frequency
        // is 4 rather than 2".
        if (couponFrequency != 2)
            deviations.Add($"coupon frequency is {couponFrequency} rather than 2");

        if (!IsBulletRedemption(line.Get("redemption_type")))
            deviations.Add($"redemption type is {Display(sourceRedemptionType)} rather than Bullet");

        if (deviations.Count == 0)
            return;

        line.Notes.Add(
            $"CIC {line.Cic} was not routed to the dedicated {(issuerCountry == "GB" ? "UK gilt" : "US Treasury")} engine because {string.Join(", ", deviations)}. " +
            "It was imported as generic Sovereign bond so the disclosed coupon schedule can be calculated without changing its frequency or rate type.");
    }

    private static bool IsBulletRedemption(object? value)
    {
        // Accepts the word Bullet in any case, or the code "1", after trimming.
        var text = Text(value).Trim();
        return text.Equals("Bullet", StringComparison.OrdinalIgnoreCase)
            || text.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIssuerCountry(object? value, string expectedCountry)
    {
        // Uppercasing and then dropping every non-letter turns "United Kingdom" into UNITEDKINGDOM
        // and "U.S.A." into USA, so each spelling variant below compares as one token.
        var country = Regex.Replace(Text(value).ToUpperInvariant(), "[^A-Z]", string.Empty);
        return expectedCountry.ToUpperInvariant() switch
        {
            "GB" => country is "GB" or "UK" or "UNITEDKINGDOM" or "GREATBRITAIN",
            "US" => country is "US" or "USA" or "UNITEDSTATES" or "UNITEDSTATESOFAMERICA",
            _ => country.Equals(expectedCountry, StringComparison.OrdinalIgnoreCase)
        };
    }

    private static string Display(string value)
        => string.IsNullOrWhiteSpace(value) ? "blank" : $"'{value.Trim()}'";

    /// <summary>
    /// The checks are ordered and the first match wins. For example, a family '2' CIC in category
    /// 26 returns Covered bond before the infrastructure test is reached. Unrated is signalled by
    /// cqs 9, the value Cqs returns for missing or out-of-range input.
    /// </summary>
    private static string SpreadTreatment(TptLine line, int cqs, string currency, Regime regime)
    {
        if (line.Family == '6' && line.Category is not ("66" or "67" or "68"))
        {
            var senior = Text(line.Get("tranche_nature")).Contains("senior", StringComparison.OrdinalIgnoreCase);
            if (Text(line.Get("securitisation")).Contains("sts", StringComparison.OrdinalIgnoreCase))
                return senior ? "Senior STS securitisation" : "Non-senior STS securitisation";

            // Example: a tranche without "senior" in its nature, no STS flag and cqs 9 gives
            // "Other securitisation unrated"; with cqs 3 it gives "Non-senior non-STS
            // securitisation".
            return senior ? "Senior non-STS securitisation" : cqs == 9 ? "Other securitisation unrated" : "Non-senior non-STS securitisation";
        }

        // Government debt takes a treatment that depends on the issuer country, the
        // holding's currency and the regime.
        if (line.Family == '1')
        {
            var countryCode = CountryCode(line.Get("issuer_country"));
            var (governmentTreatment, governmentNote) = GovernmentSpreadTreatment(line.Category, countryCode, currency, cqs, regime);
            // The government note is added every time this branch runs, whatever treatment is
            // returned.
            line.Notes.Add(governmentNote);
            return governmentTreatment;
        }

        if (line.Family == '2' && (line.Category is "26" or "27" || IsTrue(line.Get("covered"))))
            return "Covered bond";

        if (line.Category is "56" or "66")
            return "No spread treatment";

        // Art 164a / Art 164b: TPT field 132 flags debt of a qualifying infrastructure
        // project (1) or corporate (3). The flag is an indicative import default.
        var infrastructureCode = InfrastructureCode(line);
        // Only families 2, 5 and 8 are eligible, and covered bonds have already returned above.
        if (line.Family is '2' or '5' or '8'
            && infrastructureCode is "1" or "3")
        {
            line.Notes.Add($"Field 132 = {infrastructureCode}: debt of a qualifying infrastructure {(infrastructureCode == "1" ? "project" : "corporate")} (Art 164a / 164b, indicative in TPT); the undertaking must confirm the criteria.");
            return infrastructureCode == "1" ? "Qualifying infrastructure project" : "Qualifying infrastructure corporate";
        }

        if (line.Family is '1' or '2' or '5' or '8' ||
            line.Category is "67" or "68" or "73" or "74")
            return cqs == 9 ? "Unrated uncollateralised" : "Regular rated bond/loan";

        return "No spread treatment";
    }

    private static bool IsInterestRateSensitive(TptLine line)
    {
        // Families 1, 2, 5, 6 and 8 count unless the category is 56 or 66; family 7 counts only
        // for categories 73 and 74.
        return (line.Family is '1' or '2' or '5' or '6' or '8' && line.Category is not ("56" or "66")) ||
               (line.Family == '7' && line.Category is "73" or "74");
    }

    private static string NormaliseRateType(string raw)
    {
        // The order matters: inflation is tested before index, so "inflation index" maps to
        // Inflation. Blank or unrecognised text falls through to Fixed.
        var value = raw.Trim().ToLowerInvariant();
        if (value.Contains("inflation")) return "Inflation";
        if (value.Contains("float") || value.Contains("variable") || value.Contains("index")) return "Floating";
        if (value.Contains("principal")) return "Principal";
        return "Fixed";
    }

    private static string CqsText(object? value)
    {
        var number = Cqs(value);
        // The sentinel 9 is shown as Unrated; 0 to 6 are shown as digits.
        return number == 9 ? "Unrated" : number.ToString(CultureInfo.InvariantCulture);
    }

    private static int Cqs(object? value)
    {
        // Non-numeric input and any rounded value outside 0 to 6 become 9. Math.Round rounds
        // halves to even, so 2.6 gives 3 but 2.5 gives 2.
        if (!TryNumber(value, out var n)) return 9;
        var rounded = (int)Math.Round(n);
        return rounded is >= 0 and <= 6 ? rounded : 9;
    }

    private static int Frequency(object? value, int fallback)
    {
        // Words are tested before numbers and in this order. "Semi-annual" contains both semi and
        // annual, and because semi is tested first it yields 2. A numeric 1, 2, 4 or 12 is
        // accepted next, then the fallback, and finally 1.
        var text = Text(value).ToLowerInvariant();
        if (text.Contains("month")) return 12;
        if (text.Contains("quarter")) return 4;
        if (text.Contains("semi") || text.Contains("half")) return 2;
        if (text.Contains("annual") || text.Contains("year")) return 1;
        if (TryNumber(value, out var n) && (int)Math.Round(n) is 1 or 2 or 4 or 12) return (int)Math.Round(n);
        return fallback is 1 or 2 or 4 or 12 ? fallback : 1;
    }

    private static double RateFraction(object? value)
    {
        var n = Number(value);
        // A magnitude above 1 and up to 100 is read as a percentage: 4.5 becomes 0.045, while
        // 0.045 and 150 pass through unchanged. Text such as "4.5%" is already divided by 100 in
        // TryNumber.
        return Math.Abs(n) > 1 && Math.Abs(n) <= 100 ? n / 100.0 : n;
    }

    private static double SpreadFraction(object? value)
    {
        var n = Number(value);
        // A magnitude above 1 is read as basis points: 120 becomes 0.012. Values of 1 or less are
        // taken as fractions already.
        return Math.Abs(n) > 1 ? n / 10000.0 : n;
    }

    private static bool IsTrue(object? value)
    {
        if (value is bool b) return b;
        var s = Text(value).Trim().ToLowerInvariant();
        // Besides the usual true words, the literals covered and sts also count, so a field
        // holding just that label sets the flag.
        return s is "true" or "yes" or "y" or "1" or "covered" or "sts";
    }

    private static bool IsLiabilityFlag(object? value)
    {
        var text = Text(value).Trim();
        // Matches L, anything beginning with Liab, Pay or Short, ignoring case.
        return text.Equals("L", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith("Liab", StringComparison.OrdinalIgnoreCase)
               || text.Equals("Pay", StringComparison.OrdinalIgnoreCase)
               || text.Equals("Short", StringComparison.OrdinalIgnoreCase);
    }

    private static string UniqueId(string baseId, int row, HashSet<string> used)
    {
        // Every returned id is recorded in used. Example: if "ABC" is taken on row 14, the result
        // is "ABC-14"; if that is also taken, the result is "ABC-14-2", then "ABC-14-3" and so on.
        var candidate = baseId.Trim();
        if (used.Add(candidate)) return candidate;
        candidate = $"{candidate}-{row}";
        var suffix = 2;
        while (!used.Add(candidate)) candidate = $"{baseId.Trim()}-{row}-{suffix++}";
        return candidate;
    }

    private static double FirstNonZero(params double[] values)
        => values.FirstOrDefault(x => Math.Abs(x) > 1e-12);

    /// <summary>
    /// Scores the first 60 rows and 300 columns of every worksheet. Each cell that looks like a
    /// numbered field scores 30 and each cell containing a known keyword scores 5, plus the count
    /// of non-empty cells capped at 250. Example: 40 coded, 3 known and 45 non-empty cells score
    /// 1200 + 15 + 45 = 1260. A tie goes to the row with more non-empty cells; a full tie keeps the
    /// earlier row.
    /// </summary>
    private static (IXLWorksheet Sheet, int HeaderRow) DetectHeader(XLWorkbook workbook)
    {
        (long Score, int Count, IXLWorksheet Sheet, int Row)? best = null;
        foreach (var sheet in workbook.Worksheets)
        {
            var maxRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 1, 60);
            var maxColumn = Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? 1, 300);
            for (var row = 1; row <= maxRow; row++)
            {
                var values = Enumerable.Range(1, maxColumn).Select(c => Text(sheet.Cell(row, c).Value)).ToList();
                var nonEmpty = values.Count(x => !string.IsNullOrWhiteSpace(x));
                // Matches cells that begin with one to four digits and an optional letter,
                // followed by punctuation or whitespace and then a letter, such as "12_CIC code"
                // or "5 Market value".
                var coded = values.Count(x => Regex.IsMatch(x, @"^\s*\d{1,4}[a-z]?(?:\s*[_\-.):]+|\s+)\s*[a-z]", RegexOptions.IgnoreCase));
                var known = values.Count(x =>
                {
                    var n = Normalise(x);
                    return n.Contains("portfolio") || n.Contains("instrument") || n.Contains("cic") || n.Contains("market valuation") || n.Contains("market value");
                });
                var score = coded * 30L + known * 5L + Math.Min(nonEmpty, 250);
                if (best is null || score > best.Value.Score || (score == best.Value.Score && nonEmpty > best.Value.Count))
                    best = (score, nonEmpty, sheet, row);
            }
        }
        // A winning row with fewer than 5 non-empty cells is rejected, so a sparse sheet cannot
        // pass as a header.
        if (best is null || best.Value.Count < 5)
            throw new InvalidDataException("No horizontal TPT header row could be detected.");
        return (best.Value.Sheet, best.Value.Row);
    }

    private static IXLWorksheet? FindSheet(XLWorkbook workbook, params string[] names)
    {
        // An exact match on normalised names is tried across all sheets before the looser pass,
        // which accepts containment in either direction.
        var wanted = names.Select(Normalise).ToList();
        foreach (var sheet in workbook.Worksheets)
            if (wanted.Contains(Normalise(sheet.Name))) return sheet;
        foreach (var sheet in workbook.Worksheets)
        {
            var normalized = Normalise(sheet.Name);
            if (wanted.Any(x => normalized.Contains(x) || x.Contains(normalized))) return sheet;
        }
        return null;
    }

    private static void ClearBelowHeader(IXLWorksheet sheet, int headerRow)
    {
        var last = sheet.LastRowUsed()?.RowNumber() ?? headerRow;
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        // Only contents are cleared, so formatting below the header survives for reuse. Nothing
        // happens when there are no rows after the header.
        if (last > headerRow)
            sheet.Range(headerRow + 1, 1, last, lastColumn).Clear(XLClearOptions.Contents);
    }

    private static int FindLikelyHeaderRow(IXLWorksheet sheet)
    {
        // Picks the row with the most non-blank cells within the first 12 rows. Because the
        // comparison is strict, the earliest row wins ties, and an empty sheet gives row 1.
        var max = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 1, 12);
        var best = 1;
        var bestCount = -1;
        for (var row = 1; row <= max; row++)
        {
            var count = sheet.Row(row).CellsUsed().Count(c => !string.IsNullOrWhiteSpace(Text(c.Value)));
            if (count > bestCount) { best = row; bestCount = count; }
        }
        return best;
    }

    private static void CopyTemplateStyle(IXLWorksheet sheet, int sourceRow, int targetRow)
    {
        if (targetRow == sourceRow) return;
        var columns = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        // Styles are copied cell by cell up to the sheet's last used column, not the whole row.
        for (var c = 1; c <= columns; c++)
            sheet.Cell(targetRow, c).Style = sheet.Cell(sourceRow, c).Style;
    }

    private static void SetCell(IXLCell cell, object? value)
    {
        switch (value)
        {
            // Null clears the contents but keeps the style. Recognised primitives are stored
            // typed, and anything else is stored as its Text form.
            case null: cell.Clear(XLClearOptions.Contents); break;
            case string s: cell.Value = s; break;
            case DateTime d: cell.Value = d; break;
            case bool b: cell.Value = b; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case float f: cell.Value = f; break;
            case double d2: cell.Value = d2; break;
            case decimal m: cell.Value = m; break;
            default: cell.Value = Text(value); break;
        }
    }

    private static bool HasNumeric(object? value) => TryNumber(value, out _);

    private static bool TryNumber(object? value, out double result)
    {
        switch (value)
        {
            case null: result = 0; return false;
            // Infinite and NaN doubles or floats report failure even though result is set.
            case double d: result = d; return double.IsFinite(d);
            case float f: result = f; return float.IsFinite(f);
            case decimal m: result = (double)m; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
        }
        // Non-breaking spaces, commas and £ € $ signs are stripped before parsing, so "£1,250.00"
        // reads as 1250.
        var raw = Text(value).Replace("\u00A0", "").Replace(",", "").Replace("£", "").Replace("€", "").Replace("$", "");
        // A trailing percent sign divides by 100, so "4.5%" gives 0.045.
        if (raw.EndsWith('%'))
        {
            var body = raw[..^1];
            if (double.TryParse(body, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                result /= 100.0;
                return true;
            }
        }
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
    }

    private static double Number(object? value, double fallback = 0)
        => TryNumber(value, out var n) ? n : fallback;

    private static DateTime? Date(object? value)
    {
        switch (value)
        {
            case null: return null;
            case DateTime d: return d.Date;
            case DateTimeOffset d: return d.Date;
            // Doubles are treated as OLE Automation serial dates, as Excel stores them. Results
            // outside the years 1900 to 2200 are dropped, and serials the conversion rejects are
            // caught and return null.
            case double n:
                try
                {
                    var date = DateTime.FromOADate(n).Date;
                    return date.Year is >= 1900 and <= 2200 ? date : null;
                }
                catch { return null; }
        }
        var text = Text(value);
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] iso = ["yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "d/M/yyyy", "d-M-yyyy", "yyyyMMdd", "MM/dd/yyyy"];
        // Only the first ten characters are tried against the exact formats, so a timestamp's time
        // part is ignored. Day-first patterns come before MM/dd/yyyy, so an ambiguous 03/04 reads
        // as day 3. Only if no exact format fits is the full text parsed loosely.
        var datePart = text.Length >= 10 ? text[..10] : text;
        if (DateTime.TryParseExact(datePart, iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
            return exact.Date;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.Date : null;
    }

    private static string Text(object? value)
        => value switch
        {
            null => string.Empty,
            DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => System.Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
        };

    private static string Currency(string value, string fallback)
    {
        // Trims and uppercases the code; blank input falls back to the uppercased fallback, so "
        // gbp " gives GBP.
        var c = (value ?? string.Empty).Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(c) ? fallback.Trim().ToUpperInvariant() : c;
    }

    private static string Normalise(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // "&" is expanded first, then a leading field number with its separator is removed, then
        // each run of non-alphanumerics becomes one space. Example: "12_Market Valuation" gives
        // "market valuation". Unlike the DetectHeader pattern, this one requires a punctuation
        // separator after the number.
        var text = value.Trim().ToLowerInvariant().Replace("&", " and ");
        text = Regex.Replace(text, @"^\s*\d{1,4}[a-z]?\s*[_\-.):]+\s*", string.Empty, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"[^a-z0-9]+", " ");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    private static string CicText(object? value)
        => Regex.Replace(Text(value).ToUpperInvariant(), "[^A-Z0-9]", string.Empty);

    private static char CicFamily(object? value)
    {
        // When the first two characters are letters they form a country prefix, and the family is
        // the third character; otherwise the family is the first character. Examples: "GB12" gives
        // '1', "31" gives '3', and empty input gives '\0'.
        var cic = CicText(value);
        return cic.Length >= 3 && char.IsLetter(cic[0]) && char.IsLetter(cic[1]) ? cic[2]
            : cic.Length > 0 ? cic[0] : '\0';
    }

    private static string CicCategory(object? value)
    {
        // With a letter prefix, up to two characters after it are taken: "GB12" gives "12" and
        // "GB1" gives "1". Without a prefix the first two characters are used, and an empty CIC
        // gives an empty string.
        var cic = CicText(value);
        return cic.Length >= 3 && char.IsLetter(cic[0]) && char.IsLetter(cic[1]) ? cic[2..Math.Min(4, cic.Length)]
            : cic[..Math.Min(2, cic.Length)];
    }

    private static string CicPrefix(object? value)
    {
        var cic = CicText(value);
        // "GB12" gives GB; a CIC without two leading letters gives an empty string.
        return cic.Length >= 2 && char.IsLetter(cic[0]) && char.IsLetter(cic[1]) ? cic[..2] : string.Empty;
    }
}
