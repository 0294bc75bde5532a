/*
 * Defines the canonical securitisation sub-category labels, the rate and amortisation types, and
 * predicates that classify a sub-category. NormalizeSubCategory first matches input against the
 * canonical list by letters and digits alone, then tries a synonym table keyed the same way. The
 * CLO, CDO and non-debt-pool predicates compare its output with the constants, whereas IsCfo and
 * IsRatedNoteFeeder compare only trimmed text, ignoring case.
 */
namespace MimeNo.Models;

/// <summary>
/// Shared securitisation vocabulary: sub-categories, rate types and amortisation types, with
/// normalisation of sub-category labels and their synonyms.
/// </summary>
public static class SecuritisationCatalog
{
    public const string Clo = "CLO";
    public const string Cfo = "CFO";
    public const string RatedNoteFeeder = "Rated note feeder";
    public const string MiddleMarketClo = "Middle-market CLO";
    public const string Cdo = "CDO";
    public const string Heloc = "HELOC ABS";
    public const string Aircraft = "Aircraft ABS";
    public const string TradeReceivables = "Trade Receivables ABS";
    public const string RealEstateLease = "Real Estate Lease ABS";
    public const string Royalty = "Royalty ABS";
    public const string Energy = "Energy ABS";
    public const string OtherAbs = "Other ABS";

    /// <summary>
    /// Canonical labels in display form. Several literals here equal the constants above, so the
    /// predicates' equality checks succeed on them.
    /// </summary>
    public static readonly string[] SubCategories =
    [
        "RMBS", "CMBS", "Auto ABS", "Consumer ABS", "Credit Card ABS", "Student Loan ABS", "HELOC ABS", "Equipment ABS",
        "Aircraft ABS", "Trade Receivables ABS", "Real Estate Lease ABS", "Royalty ABS", "Energy ABS",
        "CLO", "Middle-market CLO", "CDO", "CFO", "Rated note feeder", OtherAbs
    ];

    /// <summary>
    /// Keys are already stripped to letters and digits and uppercased, and the comparer is ordinal,
    /// so a lookup only works with the compacted form built in NormalizeSubCategory. The canonical
    /// list is checked first, so an entry here is reached only when no canonical label compacts to
    /// the same key.
    /// </summary>
    private static readonly Dictionary<string, string> SubCategorySynonyms = new(StringComparer.Ordinal)
    {
        ["BSLCLO"] = Clo,
        ["CLOBROADLYSYNDICATED"] = Clo,
        ["BROADLYSYNDICATEDCLO"] = Clo,
        ["CLOBSL"] = Clo,
        ["MMCLO"] = MiddleMarketClo,
        ["CLOMIDDLEMARKET"] = MiddleMarketClo,
        ["MIDDLEMARKETCLO"] = MiddleMarketClo,
        ["CLOMM"] = MiddleMarketClo,
        ["PRIVATECREDITCLO"] = MiddleMarketClo,
        ["DIRECTLENDINGCLO"] = MiddleMarketClo,
        ["CBO"] = Cdo,
        ["CDOOFABS"] = Cdo,
        ["ABSCDO"] = Cdo,
        ["COLLATERALISEDDEBTOBLIGATION"] = Cdo,
        ["COLLATERALIZEDDEBTOBLIGATION"] = Cdo,
        ["HELOC"] = "HELOC ABS",
        ["ABSHELOC"] = "HELOC ABS",
        ["HOMEEQUITY"] = "HELOC ABS",
        ["HOMEEQUITYABS"] = "HELOC ABS",
        ["AIRCRAFT"] = "Aircraft ABS",
        ["ABSAIRCRAFT"] = "Aircraft ABS",
        ["AIRCRAFTLEASE"] = "Aircraft ABS",
        ["AIRCRAFTLEASEABS"] = "Aircraft ABS",
        ["TRADERECEIVABLES"] = "Trade Receivables ABS",
        ["ABSTRADERECEIVABLES"] = "Trade Receivables ABS",
        ["TRADERECEIVABLE"] = "Trade Receivables ABS",
        ["REALESTATELEASES"] = "Real Estate Lease ABS",
        ["ABSREALESTATELEASES"] = "Real Estate Lease ABS",
        ["REALESTATELEASE"] = "Real Estate Lease ABS",
        ["GROUNDLEASE"] = "Real Estate Lease ABS",
        ["NETLEASE"] = "Real Estate Lease ABS",
        ["ROYALTIES"] = "Royalty ABS",
        ["ABSROYALTIES"] = "Royalty ABS",
        ["ROYALTY"] = "Royalty ABS",
        ["MUSICROYALTIES"] = "Royalty ABS",
        ["ENERGY"] = "Energy ABS",
        ["ABSENERGY"] = "Energy ABS",
        ["SOLAR"] = "Energy ABS",
        ["SOLARABS"] = "Energy ABS",
        ["RENEWABLEENERGY"] = "Energy ABS",
        ["AUTOLOANS"] = "Auto ABS",
        ["ABSAUTOLOANS"] = "Auto ABS",
        ["STUDENTLOANS"] = "Student Loan ABS",
        ["ABSSTUDENTLOANS"] = "Student Loan ABS",
        ["CREDITCARDS"] = "Credit Card ABS",
        ["ABSCREDITCARDS"] = "Credit Card ABS",
        ["EQUIPMENTLEASES"] = "Equipment ABS",
        ["ABSEQUIPMENTLEASES"] = "Equipment ABS",
        ["ABSOTHER"] = OtherAbs
    };

    public static readonly string[] RateTypes = ["Fixed", "Floating"];
    public static readonly string[] AmortisationTypes =
    [
        "Mortgage-style",
        "Straight-line",
        "Bullet",
        "Interest-only then mortgage-style"
    ];

    /// <summary>
    /// Worked cases: "middle market clo" compacts to "MIDDLEMARKETCLO", which matches
    /// "Middle-market CLO" ignoring case. "BSL CLO" compacts to "BSLCLO" and maps through the
    /// synonyms to CLO. "Whole loan" matches nothing and is returned trimmed but otherwise
    /// unchanged. Only blank input yields an empty string.
    /// </summary>
    public static string NormalizeSubCategory(string? text)
    {
        var raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0)
            return string.Empty;

        var compact = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var canonical = SubCategories.FirstOrDefault(v =>
            new string(v.Where(char.IsLetterOrDigit).ToArray()).Equals(compact, StringComparison.OrdinalIgnoreCase));
        if (canonical is not null)
            return canonical;

        return SubCategorySynonyms.TryGetValue(compact, out var synonym) ? synonym : raw;
    }

    /// <summary>
    /// True for either fund-interest kind. Neither check normalises, so a variant such as "C.F.O."
    /// is not recognised.
    /// </summary>
    public static bool IsFundInterests(string? subCategory) => IsCfo(subCategory) || IsRatedNoteFeeder(subCategory);

    public static bool IsCfo(string? subCategory)
        => (subCategory ?? string.Empty).Trim().Equals(Cfo, StringComparison.OrdinalIgnoreCase);

    public static bool IsRatedNoteFeeder(string? subCategory)
    {
        var x = (subCategory ?? string.Empty).Trim();
        // Besides the canonical label, accepts the aliases "RNF" and "Rated feeder", which the
        // synonym table does not contain.
        return x.Equals(RatedNoteFeeder, StringComparison.OrdinalIgnoreCase)
               || x.Equals("RNF", StringComparison.OrdinalIgnoreCase)
               || x.Equals("Rated feeder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts middle-market CLOs as CLOs, including synonyms such as "Direct lending CLO".
    /// </summary>
    public static bool IsClo(string? subCategory)
    {
        var normalized = NormalizeSubCategory(subCategory);
        return normalized == Clo || normalized == MiddleMarketClo;
    }

    /// <summary>
    /// Only the broadly syndicated label, which the BSL synonyms also reach, qualifies.
    /// Middle-market CLOs do not.
    /// </summary>
    public static bool IsBroadlySyndicatedClo(string? subCategory)
        => NormalizeSubCategory(subCategory) == Clo;

    /// <summary>
    /// Widens IsClo to CDOs, which also covers synonyms such as CBO and ABS CDO.
    /// </summary>
    public static bool IsCloLike(string? subCategory)
    {
        var normalized = NormalizeSubCategory(subCategory);
        return normalized == Clo || normalized == MiddleMarketClo || normalized == Cdo;
    }

    /// <summary>
    /// Synonyms resolve first, so "Solar" or "Ground lease" also count as non-debt pools.
    /// </summary>
    public static bool IsNonDebtPool(string? subCategory)
    {
        var normalized = NormalizeSubCategory(subCategory);
        return normalized == Aircraft
               || normalized == RealEstateLease
               || normalized == Royalty
               || normalized == Energy;
    }
}
