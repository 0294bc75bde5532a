/*
 * Turns an agency name and rating symbol into an ICS rating category from 1 (best) to 7 (worst),
 * or null when the rating is blank, marked unrated, from an unrecognised agency or not on that
 * agency's scale. Agency names are normalised by Agency and symbols by trimming, upper-casing and
 * removing spaces. ShortTerm is tried before the long-term scales, so a short-term symbol can be
 * limited by remaining maturity. Asset-based mapping is delegated to IcsCdrRatingMapper, and a
 * second type turns the real-estate liability scope inputs into a coverage row.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using MimeNo.Models;
namespace MimeNo.Engine.Ics;

public static class IcsRatingCategoryMapper
{
    public static int? Map(AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // A negative MaturityYears is clamped to zero before the asset is resolved, so it counts
        // as no remaining years.
        return Map(asset, Math.Max(0d, asset.MaturityYears));
    }

    public static int? Map(AssetInput asset, double remainingMaturityYears)
    {
        ArgumentNullException.ThrowIfNull(asset);
        return IcsCdrRatingMapper.Resolve(asset, remainingMaturityYears).Category;
    }

    /// <summary>
    /// Drops values outside 1 to 7 and orders the rest worst first. It takes the worst when one or
    /// two remain and the second worst otherwise: {2, 5, 3} orders to 5, 3, 2 and yields 3, while
    /// {2, 4} yields 4. Duplicates count, so {3, 3, 2} yields 3, and an empty or fully out-of-range
    /// input gives null.
    /// </summary>
    public static int? Select(IEnumerable<int> ratingCategories)
    {
        var available = ratingCategories.Where(x => x is >= 1 and <= 7)
            .OrderByDescending(x => x).ToList();
        if (available.Count == 0) return null;
        return available.Count <= 2 ? available[0] : available[1];
    }

    public static int? Map(string? source, string? rating)
    {
        // The default of one year is within the short-term limit, so short-term symbols still map
        // when no maturity is given.
        return Map(source, rating, 1d);
    }

    public static int? Map(string? source, string? rating, double remainingMaturityYears)
    {
        if (string.IsNullOrWhiteSpace(rating)) return null;
        // Removing inner spaces and upper-casing lets "aa -" and "AA-" hit the same prefix checks.
        var value = rating.Trim().ToUpperInvariant().Replace(" ", "");
        if (value is "NR" or "N/R" or "UNRATED" or "NA" or "N/A") return null;
        var agency = Agency(source);
        if (agency == RatingAgency.Unknown) return null;

        var shortTerm = ShortTerm(agency, value);
        // A short-term symbol only counts when at most one year remains; the tiny excess over 1
        // absorbs floating-point rounding. A longer maturity yields null rather than falling
        // through to the long-term scale.
        if (shortTerm != null) return remainingMaturityYears <= 1.000000000001 ? shortTerm : null;
        // Moody's needs its own scale because its mixed-case symbols upper-case into other
        // agencies' letters: "Baa2" becomes "BAA2", which maps to 4 there but to 6 under the
        // generic scale.
        return agency == RatingAgency.Moodys ? MoodysLongTerm(value) : GenericLongTerm(value);
    }

    /// <summary>
    /// An unknown agency has no short-term scale, so it returns false.
    /// </summary>
    public static bool IsShortTermSymbol(string? source, string? rating)
    {
        if (string.IsNullOrWhiteSpace(rating)) return false;
        var value = rating.Trim().ToUpperInvariant().Replace(" ", "");
        return ShortTerm(Agency(source), value) != null;
    }

    public static bool IsTable1Agency(string? source) => Agency(source) != RatingAgency.Unknown;
    public static string AgencyKey(string? source) {
        var agency = Agency(source);
        // Recognised agencies collapse to their enum name, so "S&P" and "Standard & Poor's" share
        // one key. Other sources keep their trimmed, upper-cased text, and null gives an empty
        // key.
        return agency == RatingAgency.Unknown ? source?.Trim().ToUpperInvariant() ?? string.Empty : agency.ToString();
    }

    public static int? MapFinancialStrength(string? source, string? rating)
    {
        if (IcsCdrRatingMapper.IsUnrated(rating)) return null;
        var agency = Agency(source); var value = rating!.Trim().ToUpperInvariant().Replace(" ", "");
        if (agency == RatingAgency.AmBest) return value switch {
            "A+" => 2, "A" => 3, "B+" => 4, "B" => 5, "C+" => 6, "C-" or "C" or "D" => 7, _ => null };
        if (agency is RatingAgency.StandardAndPoors or RatingAgency.Moodys or RatingAgency.Fitch or RatingAgency.Dbrs)
        {
            if (ShortTerm(agency, value) != null) return null;
            return agency == RatingAgency.Moodys ? MoodysLongTerm(value) : GenericLongTerm(value);
        }
        return null;
    }
    /// <summary>
    /// Prefix tests accept suffixed symbols, so "A-1+" and "F1+" both map to 2. Each agency's first
    /// three grades map to 2, 3 and 4. Moody's NP and JCR NJ must match exactly and map to 6, as
    /// does DBRS R-4; DBRS R-5 maps to 7 and AMB-4 to 5.
    /// </summary>
    private static int? ShortTerm(RatingAgency agency, string value) => agency switch {
        RatingAgency.StandardAndPoors => value.StartsWith("A-1", StringComparison.Ordinal) ? 2 : value.StartsWith("A-2", StringComparison.Ordinal) ? 3 : value.StartsWith("A-3", StringComparison.Ordinal) ? 4 : null,
        RatingAgency.Moodys => value.StartsWith("P-1", StringComparison.Ordinal) ? 2 : value.StartsWith("P-2", StringComparison.Ordinal) ? 3 : value.StartsWith("P-3", StringComparison.Ordinal) ? 4 : value == "NP" ? 6 : null,
        RatingAgency.Fitch => value.StartsWith("F1", StringComparison.Ordinal) ? 2 : value.StartsWith("F2", StringComparison.Ordinal) ? 3 : value.StartsWith("F3", StringComparison.Ordinal) ? 4 : null,
        RatingAgency.Jcr => value.StartsWith("J-1", StringComparison.Ordinal) ? 2 : value.StartsWith("J-2", StringComparison.Ordinal) ? 3 : value.StartsWith("J-3", StringComparison.Ordinal) ? 4 : value == "NJ" ? 6 : null,
        RatingAgency.RatingAndInvestment => value.StartsWith("A-1", StringComparison.Ordinal) ? 2 : value.StartsWith("A-2", StringComparison.Ordinal) ? 3 : value.StartsWith("A-3", StringComparison.Ordinal) ? 4 : null,
        RatingAgency.Dbrs => value.StartsWith("R-1", StringComparison.Ordinal) ? 2 : value.StartsWith("R-2", StringComparison.Ordinal) ? 3 : value.StartsWith("R-3", StringComparison.Ordinal) ? 4 : value.StartsWith("R-4", StringComparison.Ordinal) ? 6 : value.StartsWith("R-5", StringComparison.Ordinal) ? 7 : null,
        RatingAgency.AmBest => value.StartsWith("AMB-1+", StringComparison.Ordinal) ? 2 : value.StartsWith("AMB-1-", StringComparison.Ordinal) ? 3 : value.StartsWith("AMB-2", StringComparison.Ordinal) || value.StartsWith("AMB-3", StringComparison.Ordinal) ? 4 : value.StartsWith("AMB-4", StringComparison.Ordinal) ? 5 : null, _ => null };
    /// <summary>
    /// Longer prefixes must be tested first: "AAA" gives 1 before "AA" gives 2 and a bare 'A' falls
    /// to 3, and "BAA" (4) and "BA" (5) come before 'B' (6). CAA, CA and a lone C all give 7.
    /// </summary>
    private static int? MoodysLongTerm(string value) => value.StartsWith("AAA", StringComparison.Ordinal) ? 1 : value.StartsWith("AA", StringComparison.Ordinal) ? 2 : value.StartsWith("BAA", StringComparison.Ordinal) ? 4 : value.StartsWith("BA", StringComparison.Ordinal) ? 5 : value.StartsWith("CAA", StringComparison.Ordinal) || value.StartsWith("CA", StringComparison.Ordinal) || value == "C" ? 7 : value.StartsWith('A') ? 3 : value.StartsWith('B') ? 6 : null;
    /// <summary>
    /// Uses the same prefix ladder for letter scales: "BBB-" gives 4, "BB+" 5, "B" 6 and "A-" 3,
    /// while CCC, CC, C, D, SD and RD give 7.
    /// </summary>
    private static int? GenericLongTerm(string value) => value.StartsWith("AAA", StringComparison.Ordinal) ? 1 : value.StartsWith("AA", StringComparison.Ordinal) ? 2 : value.StartsWith("BBB", StringComparison.Ordinal) ? 4 : value.StartsWith("BB", StringComparison.Ordinal) ? 5 : value.StartsWith("CCC", StringComparison.Ordinal) || value.StartsWith("CC", StringComparison.Ordinal) || value is "C" or "D" or "SD" or "RD" ? 7 : value.StartsWith('A') ? 3 : value.StartsWith('B') ? 6 : null;
    private enum RatingAgency { Unknown, StandardAndPoors, Moodys, Fitch, Jcr, RatingAndInvestment, Dbrs, AmBest }
    private static RatingAgency Agency(string? source) {
        // Only letters and digits are kept before matching, so "S&P", "Moody's" and "A.M. Best"
        // reduce to SP, MOODYS and AMBEST.
        var normalized = new string((source ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return normalized switch { "SP" or "STANDARDPOORS" or "STANDARDANDPOORS" or "SPGLOBALRATINGS" => RatingAgency.StandardAndPoors,
            "MOODYSRATINGS" or "MOODYS" or "MOODYSINVESTORSSERVICE" => RatingAgency.Moodys,
            "FITCH" or "FITCHRATINGS" => RatingAgency.Fitch,
            "JCR" or "JAPANCREDITRATING" or "JAPANCREDITRATINGAGENCY" => RatingAgency.Jcr,
            "RI" or "RATINGANDINVESTMENT" or "RATINGANDINVESTMENTINFORMATION" => RatingAgency.RatingAndInvestment,
            "DBRSMORNINGSTAR" or "MORNINGSTARDBRS" or "DBRS" or "MORNINGSTAR" => RatingAgency.Dbrs,
            "AMBESTCOMPANY" or "AMBEST" or "AMB" => RatingAgency.AmBest,
            _ => RatingAgency.Unknown };
    }
}

public static class IcsRealEstateScopeAssessment
{
    /// <summary>
    /// Complete in only two cases. One is no scope assessments and no liability inputs on the
    /// package or the run. The other is exactly one assessment that is complete, confirms no
    /// property-sensitive liabilities, is dated on the valuation date in yyyy-MM-dd form and has
    /// both a source and a note. Anything else is Partial, including two valid assessments.
    /// </summary>
    public static IcsMarketCoverageRow Assess(RunModel run, CalculationPackage valuation)
    {
        var row = new IcsMarketCoverageRow { Component = "RealEstateLiabilityScope", Scope = "Portfolio liability scope / L2-229(e)" };
        var assessments = run.IcsRealEstateScope.ToArray();
        var hasLiabilityInputs = valuation.Liabilities.Count > 0 || run.Liabilities.Count > 0 || run.OtherLiabilities.Count > 0;
        if (assessments.Length == 0 && !hasLiabilityInputs)
        {
            row.NativeStatus = IcsCalculationStatus.Complete;
            row.Note = "No insurance or other liability inputs in this calculation. Direct asset real-estate stress is assessed independently.";
            return row;
        }
        if (assessments.Length == 1 && assessments[0].IsComplete && assessments[0].NoPropertySensitiveLiabilitiesConfirmed
            && DateTime.TryParseExact(assessments[0].AsOfDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var asOf)
            && asOf.Date == run.ValuationDate.Date && !string.IsNullOrWhiteSpace(assessments[0].Source)
            && !string.IsNullOrWhiteSpace(assessments[0].Note)) {
            row.NativeStatus = IcsCalculationStatus.Complete; row.Note = "Sourced no-property-sensitive-liabilities assessment; no liability benefit or management action is inferred. " + assessments[0].Source + ": " + assessments[0].Note; return row;
        }
        row.NativeStatus = IcsCalculationStatus.Partial;
        row.Note = "Portfolio real-estate liability scope is unassessed or its assessment is invalid. The asset-side 25% stresses remain calculated. Supply exactly one dated, sourced ICSRealEstateScope no-sensitivity assessment, or use full RealEstate ScenarioValues on the three Market action bases for sensitive liabilities. A no-action assertion alone is not a liability-scope assessment.";
        return row;
    }
}
