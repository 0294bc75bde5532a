using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Result of deriving a Credit Quality Step from an asset's external ratings: the selected
/// rating, its source, the CQS (0-6, or 9 when unrated), the number of usable ratings and the
/// rule that was applied.
/// </summary>
public sealed record RatingDerivation(string Rating, string Source, int Cqs, int AvailableRatings, string Rule)
{
    /// <summary>
    /// Null unless the selected rating has a supplied band in the rating mappings; the unrated and
    /// tranche paths never set it.
    /// </summary>
    public string? MappedBand { get; init; }
}

public static class RatingCreditQualityEngine
{
    /// <summary>
    /// Reverse of the CQS scale, used to label a CQS taken from a tranche; any value outside 0-6,
    /// including 9, gives "NR".
    /// </summary>
    public static string RepresentativeRating(int cqs) => cqs switch
    {
        0 => "AAA",
        1 => "AA",
        2 => "A",
        3 => "BBB",
        4 => "BB",
        5 => "B",
        6 => "CCC",
        _ => "NR"
    };

    /// <summary>
    /// Only ratings mapping to CQS 0-6 count as usable. A mapping to 9 (possible after clamping) is
    /// dropped just like NR.
    /// </summary>
    public static RatingDerivation Derive(RunModel run, AssetInput asset)
    {
        // Every usable external rating with its source, entered text, canonical notch, CQS and score.
        var usable = new List<(string Source, string Input, string Rating, int Cqs, double Score)>();
        foreach (var entry in asset.Ratings)
        {
            // A blank rating field is read as NR, so it is skipped but still counts toward
            // asset.Ratings.Count below.
            var input = string.IsNullOrWhiteSpace(entry.Rating) ? "NR" : entry.Rating.Trim();
            var normalized = Normalize(input);
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "NR")
            {
                continue;
            }

            var mapped = Map(run, entry.Source, normalized);
            if (mapped is >= 0 and <= 6)
            {
                // The CQS comes from the source mapping, while the stored rating and score come
                // from the raw input through RatingScale.
                usable.Add((entry.Source, input, RatingScale.CanonicalNotch(input), mapped.Value, RatingScale.Score(input)));
            }
        }

        if (usable.Count == 0)
        {
            // A securitisation exposure without a usable rating of its own may take the
            // external assessment of its invested tranche.
            if (asset.IsSecuritisation)
            {
                // Both ids are matched ignoring case. If none matches, or the tranche has no
                // external rating, control falls through to the unrated rules.
                var tranche = run.SecuritisationTranches.FirstOrDefault(x =>
                    x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase) &&
                    x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
                if (tranche is { ExternalRatingAvailable: true } and { Cqs: >= 0 and <= 6 })
                {
                    return new RatingDerivation(
                        RepresentativeRating(tranche.Cqs),
                        $"Tranche {tranche.TrancheId}",
                        tranche.Cqs,
                        0,
                        $"No usable rating on the asset row: the external assessment of tranche {tranche.TrancheId} (ExternalRatingAvailable, CQS {tranche.Cqs}) is used.");
                }
            }

            // Rating rows that exist but are all unusable give CQS 9, and the entered asset CQS is
            // ignored in that case.
            if (asset.Ratings.Count > 0)
            {
                return new RatingDerivation("NR", string.Empty, 9, 0,
                    "External rating fields are present but all are NR/unmapped; treat as unrated unless the ALVIRIO rating/CQS is manually overridden.");
            }

            // No rating information at all: the entered CQS is used when it lies within 0-6,
            // otherwise the asset is treated as unrated (CQS 9).
            return new RatingDerivation("NR", string.Empty,
                asset.Cqs is >= 0 and <= 6 ? asset.Cqs : 9, 0,
                "No rating-source fields: the entered CQS is used unless overridden.");
        }

        // Article 4(4): rank the usable assessments by CQS, then score, then source name.
        var ordered = usable
            .OrderBy(x => x.Cqs)
            .ThenBy(x => x.Score)
            .ThenBy(x => x.Source, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A single assessment is used as it stands; otherwise the second entry in the ranking is
        // taken. Different notches can share a CQS (for example Aa1 and Aa3 both give CQS 1),
        // so the score breaks ties within a CQS.
        var selected = ordered.Count == 1 ? ordered[0] : ordered[1];

        // The rule text depends only on the number of usable assessments; the selection above
        // always takes index 1 once there are two or more.
        var rule = ordered.Count switch
        {
            1 => "Article 4(4)(d): single usable external assessment.",
            2 => "Article 4(4)(e): two assessments; use the one generating the higher capital requirement.",
            _ => "Article 4(4)(f): second-best methodology (worse of the two lowest-capital assessments)."
        };

        return new RatingDerivation(selected.Rating, selected.Source, selected.Cqs, usable.Count, rule)
        {
            MappedBand = MappedRatingBand(run, selected.Source, selected.Input)
        };
    }

    /// <summary>
    /// The supplied rating band for a source/rating mapping (the exact source first, then the
    /// generic "*"/"Generic" mapping), or null when no mapping band is supplied.
    /// </summary>
    public static string? MappedRatingBand(RunModel run, string source, string rating)
    {
        // An empty or whitespace rating has no band.
        var normalized = Normalize(rating);
        if (normalized.Length == 0)
        {
            return null;
        }

        var exact = run.RatingMappings.FirstOrDefault(x =>
            x.Source.Equals(source ?? string.Empty, StringComparison.OrdinalIgnoreCase) && Normalize(x.Rating) == normalized);
        // The exact source mapping wins. Only then is the "*" or "Generic" row tried, and the
        // first matching row of each kind is used.
        var mapping = exact ?? run.RatingMappings.FirstOrDefault(x =>
            (x.Source == "*" || x.Source.Equals("Generic", StringComparison.OrdinalIgnoreCase)) && Normalize(x.Rating) == normalized);
        return mapping is { SuppliedRatingBand: { } band } && !string.IsNullOrWhiteSpace(band)
            ? band
            : null;
    }

    /// <summary>Source -> CQS mapping. NR maps to no CQS; D/default maps to 6.</summary>
    public static int? Map(RunModel run, string source, string rating)
    {
        // This ordering is relied on: NR and default are fixed before any mapping, so a supplied
        // mapping row cannot change them.
        var normalized = Normalize(rating);
        if (normalized == "NR")
        {
            return null;
        }

        if (normalized is "D" or "DEFAULT")
        {
            return 6;
        }

        var exact = run.RatingMappings.FirstOrDefault(x =>
            x.Source.Equals(source ?? string.Empty, StringComparison.OrdinalIgnoreCase) && Normalize(x.Rating) == normalized);
        if (exact is not null)
        {
            // Supplied CQS values are clamped to 0-9. For example, 12 becomes 9, which Derive then
            // treats as unusable.
            return Math.Clamp(exact.Cqs, 0, 9);
        }

        var fallback = run.RatingMappings.FirstOrDefault(x =>
            (x.Source == "*" || x.Source.Equals("Generic", StringComparison.OrdinalIgnoreCase)) && Normalize(x.Rating) == normalized);
        if (fallback is not null)
        {
            return Math.Clamp(fallback.Cqs, 0, 9);
        }

        // Without a supplied mapping the built-in table is used, and an unknown rating gives null.
        return GenericMap(normalized);
    }

    public static int? GenericMap(string rating)
    {
        var normalized = Normalize(rating);
        if (normalized == "NR")
        {
            return null;
        }

        if (normalized is "D" or "DEFAULT")
        {
            return 6;
        }

        return normalized switch
        {
            "AAA" or "AAA(SF)" or "AAA(HIGH)" or "AAA(LOW)" => 0,
            "AA+" or "AA-" or "AA1" or "AA2" or "AA3" or "AA(LOW)" or "AA(HIGH)" or "AA" => 1,
            "A(HIGH)" or "A+" or "A-" or "A1" or "A2" or "A3" or "A(LOW)" or "A" => 2,
            "BBB" or "BBB(HIGH)" or "BBB(LOW)" or "BBB+" or "BBB-" or "BAA1" or "BAA2" or "BAA3" => 3,
            "BB+" or "BB-" or "BA1" or "BA2" or "BA3" or "BB(LOW)" or "BB(HIGH)" or "BB" => 4,
            "B(HIGH)" or "B+" or "B-" or "B1" or "B2" or "B3" or "B(LOW)" or "B" => 5,
            "CCC" or "CA" or "CC" or "CCC+" or "CCC-" or "CAA1" or "CAA2" or "CAA3" or "C" => 6,
            _ => null
        };
    }

    private static string Normalize(string rating)
    {
        // Spaces are removed everywhere, so "AA (low)" and "AA(LOW)" compare equal; a null rating
        // becomes an empty string.
        return (rating ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
    }
}
