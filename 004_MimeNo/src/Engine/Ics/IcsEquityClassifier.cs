/*
 * Decides the effective Table 23 equity segment of an asset from its equity category, its listing
 * market and any older explicit segment value. Resolve first settles the category, mapping a lone
 * explicit segment to its category. It then sends hybrid and other categories to
 * ResolveNonMarketSegment, and listed or infrastructure categories to the listing-market test in
 * IsDevelopedListingMarket. That test matches normalized market text against a fixed
 * developed-market set, then falls back to a country lookup's two-letter code. Each outcome is a
 * Resolution whose IsComplete flag and Note record fallbacks and conflicts.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Derivation of Table 23 segments from a listing market, retaining any
/// explicit equity-segment input.
/// </summary>
public static class IcsEquityClassifier
{
    /// <summary>
    /// Holds country names plus two- and three-letter codes, compared without regard to case.
    /// Lookups use the text produced by NormalizeMarket, so multi-word entries only match when
    /// their words are separated by single spaces.
    /// </summary>
    private static readonly HashSet<string> DevelopedMarkets = new(StringComparer.OrdinalIgnoreCase)
    {
        "AUSTRALIA", "AU", "AUS", "AUSTRIA", "AT", "AUT", "BELGIUM", "BE", "BEL",
        "CANADA", "CA", "CAN", "DENMARK", "DK", "DNK", "FINLAND", "FI", "FIN",
        "FRANCE", "FR", "FRA", "GERMANY", "DE", "DEU", "HONG KONG",
        "HONG KONG SAR", "HK", "HKG", "IRELAND", "IE", "IRL", "ISRAEL", "IL", "ISR",
        "ITALY", "IT", "ITA", "JAPAN", "JP", "JPN", "LUXEMBOURG", "LU", "LUX",
        "NETHERLANDS", "NL", "NLD", "NEW ZEALAND", "NZ", "NZL", "NORWAY", "NO", "NOR",
        "POLAND", "PL", "POL", "PORTUGAL", "PT", "PRT", "SINGAPORE", "SG", "SGP",
        "SOUTH KOREA", "KOREA", "REPUBLIC OF KOREA", "KR", "KOR",
        "SPAIN", "ES", "ESP", "SWEDEN", "SE", "SWE", "SWITZERLAND", "CH", "CHE",
        "UNITED KINGDOM", "UK", "GB", "GBR", "UNITED STATES",
        "UNITED STATES OF AMERICA", "US", "USA"
    };
    /// <summary>
    /// Only the two-letter entries, used to match the Iso2 code of a country found by name in
    /// IsDevelopedListingMarket.
    /// </summary>
    private static readonly HashSet<string> DevelopedCodes =
        DevelopedMarkets.Where(x => x.Length == 2).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or punctuation-only input returns false. Example: " hong-kong " normalizes to "HONG
    /// KONG" and matches directly, with no country lookup.
    /// </summary>
    public static bool IsDevelopedListingMarket(string listingMarket)
    {
        var key = NormalizeMarket(listingMarket);
        if (key.Length == 0)
            return false;
        if (DevelopedMarkets.Contains(key))
            return true;

        // Accept any ISO country or Appendix 1 Part C name and classify using
        // its Table 5 ISO alpha-2 code. This keeps every supported listing
        // market in scope without hand-maintaining duplicate lists.
        var country = Countries.Find(listingMarket);
        // The lookup receives the raw input, not the normalized key. A market that neither matches
        // the set nor resolves to a country with a two-letter code counts as not developed, which
        // MarketClass reports as Emerging.
        return country?.Iso2 is { Length: 2 } iso2
            && DevelopedCodes.Contains(country.Iso2);
    }

    /// <summary>Market class used in policy IDs; blank when no listing market was supplied.</summary>
    public static string MarketClass(string listingMarket)
    {
        // Blank input gives an empty class rather than Emerging, so a missing market stays
        // distinguishable from an emerging one.
        if (string.IsNullOrWhiteSpace(listingMarket))
            return string.Empty;
        return IsDevelopedListingMarket(listingMarket) ? "Developed" : "Emerging";
    }

    /// <summary>
    /// Resolve the effective Table 23 segment. Listing market is authoritative
    /// whenever supplied; an explicit segment is used only as a compatibility
    /// fallback or to document a mismatch.
    /// </summary>
    public static Resolution Resolve(IcsAssetClassificationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // legacy is None when the explicit segment is blank or not in IcsEquitySegments.All.
        // Otherwise it is the list's canonical entry, so later comparisons with the segment
        // constants work whatever the input casing.
        var legacy = NormalizeLegacySegment(input.EquitySegment);
        // ViewModel still uses the old three-state segment list. A supplied
        // explicit segment with no category is therefore a legacy/API payload,
        // not an instruction to drop it; map that segment to the equivalent
        // equity category before resolving listed-equity hierarchies.
        var category = IcsEquityCategories.Normalize(input.EquityCategory);
        // Example: a blank category with explicit segment DevelopedListed becomes category Listed,
        // so the asset still reaches the listing-market branch, where a supplied market can
        // override the segment.
        if (category == IcsEquityCategories.None && legacy != IcsEquitySegments.None)
            category = CategoryFromSegment(legacy);

        // Hybrid and Other segments are fixed by category; the listing market is never consulted
        // and the market class is empty.
        if (category == IcsEquityCategories.HybridDebtPreference)
            return ResolveNonMarketSegment(legacy, IcsEquitySegments.HybridDebtPreference, category);
        if (category == IcsEquityCategories.Other)
            return ResolveNonMarketSegment(legacy, IcsEquitySegments.Other, category);
        if (category == IcsEquityCategories.None)
        {
            // With neither a category nor an explicit segment, the result is an empty
            // classification marked complete.
            return legacy == IcsEquitySegments.None
                ? new Resolution(IcsEquitySegments.None, category, string.Empty,
                    UsedListingMarket: false, IsComplete: true, Note: string.Empty)
                : new Resolution(legacy, CategoryFromSegment(legacy),
                    MarketClassFromSegment(legacy),
                    UsedListingMarket: false, IsComplete: true,
                    Note: "The explicit EquitySegment is used because EquityCategory is blank.");
        }
        // Any other normalized category falls back to Other with IsComplete false, quoting the raw
        // input in the note.
        if (category is not (IcsEquityCategories.Listed or IcsEquityCategories.Infrastructure))
        {
            return new Resolution(IcsEquitySegments.Other, IcsEquityCategories.Other, string.Empty,
                UsedListingMarket: false, IsComplete: false,
                Note: $"Unknown EquityCategory '{input.EquityCategory}' is treated as Other indicatively.");
        }

        var infrastructure = category == IcsEquityCategories.Infrastructure;
        if (string.IsNullOrWhiteSpace(input.EquityListingMarket))
        {
            // Preserve existing calculations only when the explicit segment is
            // merely the old way of communicating a category it can support.
            var segment = CategoryFromSegment(legacy);
            // Example: category Infrastructure with segment DevelopedInfrastructure stays
            // DevelopedInfrastructure and complete. With segment DevelopedListed instead, it falls
            // through to EmergingInfrastructure marked incomplete.
            if (legacy != IcsEquitySegments.None && segment == category)
            {
                return new Resolution(legacy, category, MarketClassFromSegment(legacy),
                    UsedListingMarket: false, IsComplete: true,
                    Note: "The explicit EquitySegment is used because EquityListingMarket is blank; supply the listing market for automatic L2-221/L2-222 classification.");
            }
            return new Resolution(infrastructure ? IcsEquitySegments.EmergingInfrastructure : IcsEquitySegments.EmergingListed,
                category, IcsEquityMarketClasses.Emerging, UsedListingMarket: false,
                IsComplete: false,
                Note: "Listed/infrastructure equity requires EquityListingMarket for automatic developed/emerging classification; Emerging is used indicatively.");
        }

        // Example: category Listed and market "Japan" give DevelopedListed with class Developed.
        var developed = IsDevelopedListingMarket(input.EquityListingMarket);
        var derived = developed
            ? infrastructure ? IcsEquitySegments.DevelopedInfrastructure : IcsEquitySegments.DevelopedListed
            : infrastructure ? IcsEquitySegments.EmergingInfrastructure : IcsEquitySegments.EmergingListed;
        var marketClass = developed ? IcsEquityMarketClasses.Developed : IcsEquityMarketClasses.Emerging;
        // A differing explicit segment never wins: the derived segment is returned with IsComplete
        // false and a note naming both. A matching explicit segment, or none, gives a complete
        // result.
        if (legacy != IcsEquitySegments.None && !legacy.Equals(derived, StringComparison.OrdinalIgnoreCase))
        {
            return new Resolution(derived, category, marketClass,
                UsedListingMarket: true, IsComplete: false,
                Note: $"EquitySegment '{input.EquitySegment}' conflicts with the listing-market-derived segment '{derived}'; the derived segment is used.");
        }
        return new Resolution(derived, category, marketClass,
            UsedListingMarket: true, IsComplete: true,
            Note: marketClass + " classification derived from listing market '" + input.EquityListingMarket + "'.");
    }

    /// <summary>
    /// Constant patterns in this switch compare exactly, so the input is first reduced to the
    /// canonical spelling. Blank or unrecognized text gives None.
    /// </summary>
    public static string CategoryFromSegment(string segment)
        => NormalizeLegacySegment(segment) switch
        {
            IcsEquitySegments.DevelopedListed or IcsEquitySegments.EmergingListed => IcsEquityCategories.Listed,
            IcsEquitySegments.DevelopedInfrastructure or IcsEquitySegments.EmergingInfrastructure => IcsEquityCategories.Infrastructure,
            IcsEquitySegments.HybridDebtPreference => IcsEquityCategories.HybridDebtPreference,
            IcsEquitySegments.Other => IcsEquityCategories.Other,
            _ => IcsEquityCategories.None
        };

    /// <summary>
    /// Developed or Emerging for the four market-based segments; empty for everything else,
    /// including hybrid, other and unrecognized text.
    /// </summary>
    public static string MarketClassFromSegment(string segment)
        => NormalizeLegacySegment(segment) switch
        {
            IcsEquitySegments.DevelopedListed or IcsEquitySegments.DevelopedInfrastructure
                => IcsEquityMarketClasses.Developed,
            IcsEquitySegments.EmergingListed or IcsEquitySegments.EmergingInfrastructure
                => IcsEquityMarketClasses.Emerging,
            _ => string.Empty
        };

    /// <summary>
    /// The category-determined segment always wins. A differing non-blank explicit segment only
    /// marks the result incomplete and is named in the note.
    /// </summary>
    private static Resolution ResolveNonMarketSegment(string legacy, string segment, string category)
        => legacy != IcsEquitySegments.None && !legacy.Equals(segment, StringComparison.OrdinalIgnoreCase)
            ? new Resolution(segment, category, string.Empty, UsedListingMarket: false, IsComplete: false,
                Note: $"EquitySegment '{legacy}' conflicts with EquityCategory '{category}'; '{segment}' is used.")
            : new Resolution(segment, category, string.Empty, UsedListingMarket: false,
                IsComplete: true, Note: string.Empty);

    /// <summary>
    /// Trims and compares without case against IcsEquitySegments.All, returning the list's own
    /// spelling; null, blank or unmatched text gives None.
    /// </summary>
    private static string NormalizeLegacySegment(string segment)
        => IcsEquitySegments.All.FirstOrDefault(x =>
            x.Equals(segment?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase))
           ?? IcsEquitySegments.None;

    /// <summary>
    /// Upper-cases the text, turns each non-letter, non-digit character into a space and collapses
    /// runs of spaces. Example: "United  Kingdom." becomes "UNITED KINGDOM".
    /// </summary>
    private static string NormalizeMarket(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var chars = value.Trim().ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray();
        return string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Result of resolving the effective equity classification for an ICS asset.
    /// </summary>
    public sealed record Resolution(string Segment, string Category, string MarketClass,
        bool UsedListingMarket, bool IsComplete, string Note);
}
