namespace MimeNo.Models;

/// <summary>
/// The S&amp;P-style rating scale. Tolerated spellings (S&amp;P notches, Moody's-style notches,
/// and descriptors such as <c>AAA(sf)</c> or <c>BBB(High)</c>) fold to one canonical notch,
/// which maps to a score and to a band.
///
/// Scale index runs 0..21, with <c>NR</c> at 9.5 and <c>D</c> (in default) at 21.
///
/// <c>Band</c> maps to the <b>eleven-band</b> scale
/// (AAA, AA, A, BBB, BB, B, CCC, CC, C, D, NR); the
/// distinct categories all roll up to one of them:
/// <list type="bullet">
/// <item><c>AAA(sf)</c>, <c>AAA(High)</c>, <c>AAA(Low)</c>, <c>AAA1</c> → AAA</item>
/// <item><c>AA1</c>, <c>AA2</c>, <c>AA3</c>, <c>AA+</c>, <c>AA</c>, <c>AA-</c>,
///   <c>AA(High)</c>, <c>AA(Low)</c> → AA</item>
/// <item><c>A1</c>, <c>A2</c>, <c>A3</c>, <c>A+</c>, <c>A</c>, <c>A-</c>,
///   <c>A(High)</c>, <c>A(Low)</c> → A</item>
/// <item><c>BAA1</c>, <c>BAA2</c>, <c>BAA3</c>,
///   <c>BBB+</c>, <c>BBB</c>, <c>BBB-</c>, <c>BBB(High)</c>, <c>BBB(Low)</c> → BBB</item>
/// <item><c>BA1</c>, <c>BA2</c>, <c>BA3</c>, <c>BB+</c>, <c>BB</c>, <c>BB-</c>,
///   <c>BB(High)</c>, <c>BB(Low)</c> → BB; likewise <c>B</c> (<c>B1</c>–<c>B3</c>) and
///   <c>CCC</c> (<c>CAA1</c>–<c>CAA3</c>)</item>
/// <item><c>CA</c> → CC; <c>D</c>, <c>RD</c>, <c>SD</c>, <c>Default</c> → D; <c>NR</c> → NR</item>
/// </list>
/// Anything unrecognised bands as NR.
/// </summary>
public static class RatingScale
{
    /// <summary>The canonical S&amp;P scale as (notch, score), best → worst.</summary>
    private static readonly (string Rating, double Score)[] Scale =
    [
        ("AAA", 0), ("AA+", 1), ("AA", 2), ("AA-", 3),
        ("A+", 4), ("A", 5), ("A-", 6),
        ("BBB+", 7), ("BBB", 8), ("BBB-", 9),
        ("NR", 9.5),
        ("BB+", 10), ("BB", 11), ("BB-", 12),
        ("B+", 13), ("B", 14), ("B-", 15),
        ("CCC+", 16), ("CCC", 17), ("CCC-", 18),
        ("CC", 19), ("C", 20), ("D", 21)
    ];

    /// <summary>
    /// The canonical S&amp;P notch for the tolerated spellings — long descriptors, blank, and the
    /// Moody's-style numeric notches (A1, A2, A3) — or the normalised token itself when it isn't
    /// one of them.
    /// </summary>
    public static string CanonicalNotch(string rating)
    {
        // Spaces are stripped as well as trimmed, so "AAA (sf)" and "bbb (low)" reach the switch
        // as "AAA(SF)" and "BBB(LOW)".
        var r = Normalize(rating);
        if (string.IsNullOrWhiteSpace(r) || r == "NR")
            return "NR";
        if (r is "D" or "DEFAULT" or "RD" or "SD")
            return "D";
        // A token matching no arm comes back as it stands; Score and Band then treat it as NR.
        return r switch
        {
            "AAA" or "AAA(SF)" or "AAA(HIGH)" or "AAA(LOW)" or "AAA1" => "AAA",
            "AA+" or "AA1" or "AA(HIGH)" => "AA+",
            "AA2" or "AA" => "AA",
            "AA-" or "AA3" or "AA(LOW)" => "AA-",
            "A(HIGH)" or "A+" or "A1" => "A+",
            "A2" or "A" => "A",
            "A-" or "A3" or "A(LOW)" => "A-",
            "BBB(HIGH)" or "BBB+" or "BAA1" => "BBB+",
            "BBB" or "BAA2" => "BBB",
            "BBB(LOW)" or "BBB-" or "BAA3" => "BBB-",
            "BB+" or "BA1" or "BB(HIGH)" => "BB+",
            "BA2" or "BB" => "BB",
            "BB-" or "BA3" or "BB(LOW)" => "BB-",
            "B(HIGH)" or "B+" or "B1" => "B+",
            "B2" or "B" => "B",
            "B-" or "B3" or "B(LOW)" => "B-",
            "CCC(HIGH)" or "CCC+" or "CAA1" => "CCC+",
            "CCC" or "CAA2" => "CCC",
            "CCC(LOW)" or "CCC-" or "CAA3" => "CCC-",
            "CA" or "CC" => "CC",
            "C" => "C",
            _ => r
        };
    }

    /// <summary>Score for any recognised spelling; unknown / blank → NR's slot (9.5).</summary>
    public static double Score(string rating)
    {
        var canonical = CanonicalNotch(rating);
        var hit = Scale.FirstOrDefault(x => x.Rating.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        // A miss yields the default tuple, whose Rating is null, so the NR score 9.5 is used.
        return string.IsNullOrEmpty(hit.Rating) ? 9.5 : hit.Score;
    }

    /// <summary>Eleven-band category for any recognised spelling; unknown / blank → NR.</summary>
    public static string Band(string rating)
    {
        // The prefix tests depend on their order: "AA+" also starts with "A", and "BBB-" with "BB"
        // and "B", so the longer prefixes must be tried first.
        var r = CanonicalNotch(rating);
        if (r == "NR") return "NR";
        if (r == "AAA") return "AAA";
        if (r.StartsWith("AA", StringComparison.Ordinal)) return "AA";
        if (r.StartsWith("A", StringComparison.Ordinal)) return "A";
        if (r.StartsWith("BBB", StringComparison.Ordinal)) return "BBB";
        if (r.StartsWith("BB", StringComparison.Ordinal)) return "BB";
        if (r.StartsWith("B", StringComparison.Ordinal)) return "B";
        // "CCC" notches cannot reach the "B" test above because they start with "C".
        if (r.StartsWith("CCC", StringComparison.Ordinal)) return "CCC";
        if (r == "CC") return "CC";
        if (r == "C") return "C";
        if (r == "D") return "D";
        return "NR";
    }

    /// <summary>
    /// The canonical S&amp;P notch whose score is nearest a (weighted-average) score.
    /// </summary>
    public static string RatingFromScore(double score)
    {
        // NaN would make every distance NaN and leave the nearest notch undefined, so such scores
        // band as NR.
        if (double.IsNaN(score) || double.IsInfinity(score)) return "NR";
        // Ties go to the worse notch. 9.75 is equally far from NR (9.5) and BB+ (10) and gives
        // BB+; 0.5 gives AA+ rather than AAA.
        return Scale.OrderBy(x => Math.Abs(x.Score - score)).ThenByDescending(x => x.Score).First().Rating;
    }

    /// <summary>
    /// A weighted score of 8.6 is nearest BBB (8) and bands as BBB.
    /// </summary>
    public static string BandFromScore(double score) => Band(RatingFromScore(score));

    /// <summary>
    /// A null rating becomes empty, which CanonicalNotch maps to NR.
    /// </summary>
    private static string Normalize(string rating) =>
        (rating ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
}
