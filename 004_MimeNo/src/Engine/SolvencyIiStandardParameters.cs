/*
 * Holds fixed Solvency II standard-formula constants, correlation matrices and segment name lists,
 * and maps free-text segment and scenario names onto positions in those lists. The three segment
 * lookups pass their input through Normalise, try an exact match against the canonical names, then
 * fall back to ordered keyword tests, returning -1 when nothing fits. McrSegmentIndex builds on
 * NonLifeSegmentIndex by shifting its results into McrNonLifeSegments positions.
 * CombineNonLifeCatastrophe relies on ClassifyNonLifeCatastrophe to bucket scenario losses before
 * aggregating them.
 */
namespace MimeNo.Engine;

/// <summary>
/// Prescribed Solvency II standard-formula parameters.
/// </summary>
public static class SolvencyIiStandardParameters
{
    /// <summary>
    /// Off-diagonal value for every pair of distinct segments in NsltHealthCorrelation.
    /// </summary>
    public const double NsltHealthSegmentCorrelation = 0.50;
    public const double NonProportionalHealthPremiumSigma = 0.17;
    public const double NonProportionalHealthReserveSigma = 0.20;
    public const double UnmatchedSegmentCorrelation = 0.50;
    /// <summary>
    /// Under ClassifyNonLifeCatastrophe this label normalises to words containing none of the
    /// keywords, so it falls into the Other group.
    /// </summary>
    public const string CommonCatastropheScenario =
        "Common catastrophe scenario (no scenario named)";

    /// <summary>Article 129a MCR corridor floor.</summary>
    public const double McrCorridorFloor = 0.25;
    /// <summary>Article 129a MCR corridor cap.</summary>
    public const double McrCorridorCap = 0.45;

    /// <summary>Life MCR calibrations, in prescribed factor order.</summary>
    public const double McrLifeGuaranteedBenefitsFactor = 0.037;
    public const double McrLifeFutureDiscretionaryBenefitsFactor = -0.052;
    public const double McrLifeIndexAndUnitLinkedFactor = 0.007;
    public const double McrLifeOtherFactor = 0.021;
    public const double McrLifeCapitalAtRiskFactor = 0.0007;

    /// <summary>Prescribed AMCR amounts.</summary>
    public const double AmcrNonLifeEur = 2_700_000;
    public const double AmcrNonLifeLiabilityClassesEur = 4_000_000;
    public const double AmcrLifeEur = 4_000_000;

    /// <summary>Own-funds eligibility limits. SCR tiers are 50/15/50 per cent;
    /// MCR tiers are 80 per cent Tier 1 and 20 per cent Tier 2.</summary>
    public const double ScrTier1Minimum = 0.50;
    public const double ScrTier3Limit = 0.15;
    public const double ScrTier2And3Limit = 0.50;
    public const double McrTier1Minimum = 0.80;
    public const double McrTier2Limit = 0.20;
    public const double RestrictedTier1Share = 0.20;

    /// <summary>
    /// SLT Health sub-module correlation.
    /// Order: Mortality, Longevity, Disability-morbidity, Expense, Revision, Lapse.
    /// </summary>
    public static double[,] SltHealthCorrelation() => new double[,]
    {
        { 1.00, -0.25, McrCorridorFloor, McrCorridorFloor, 0.00, 0.00 },
        { -0.25, 1.00, 0.00, McrCorridorFloor, McrCorridorFloor, McrCorridorFloor },
        { McrCorridorFloor, 0.00, 1.00, 0.50, 0.00, 0.00 },
        { McrCorridorFloor, McrCorridorFloor, 0.50, 1.00, 0.50, 0.50 },
        { 0.00, McrCorridorFloor, 0.00, 0.50, 1.00, 0.00 },
        { 0.00, McrCorridorFloor, 0.00, 0.50, 0.00, 1.00 }
    };

    /// <summary>
    /// Builds a new n×n matrix sized from NsltHealthSegments (4×4 for the four listed names), with
    /// 1.0 on the diagonal and NsltHealthSegmentCorrelation elsewhere; rows and columns follow that
    /// list's order.
    /// </summary>
    public static double[,] NsltHealthCorrelation()
    {
        var n = NsltHealthSegments.Count;
        var matrix = new double[n, n];
        for (var row = 0; row < n; row++)
            for (var col = 0; col < n; col++)
                matrix[row, col] = row == col ? 1.0 : NsltHealthSegmentCorrelation;
        return matrix;
    }

    /// <summary>
    /// Names in the row and column order of SltHealthCorrelation.
    /// </summary>
    public static IReadOnlyList<string> SltHealthSubModules { get; } = new[]
    {
        "Mortality", "Longevity", "Disability-morbidity", "Expense", "Revision", "Lapse"
    };

    /// <summary>
    /// This order defines the NsltHealthSegmentIndex results and the NsltHealthCorrelation axes;
    /// index 3 is the non-proportional entry.
    /// </summary>
    public static IReadOnlyList<string> NsltHealthSegments { get; } = new[]
    {
        "Medical expense", "Income protection", "Workers' compensation", "Non-proportional health reinsurance"
    };

    /// <summary>
    /// Positions 0–11 are the values NonLifeSegmentIndex returns and the axes of
    /// NonLifeSegmentCorrelation; 9–11 are the non-proportional reinsurance lines.
    /// </summary>
    public static IReadOnlyList<string> NonLifeSegments { get; } = new[]
    {
        "Motor vehicle liability", "Other motor", "Marine, aviation and transport", "Fire and other property damage",
        "General liability", "Credit and suretyship", "Legal expenses", "Assistance", "Miscellaneous financial loss",
        "Non-proportional casualty reinsurance", "Non-proportional MAT reinsurance", "Non-proportional property reinsurance"
    };

    /// <summary>
    /// Premium and reserve sigmas for the NSLT-Health and non-life MCR segments.
    /// </summary>
    public static IReadOnlyList<(string Segment, double PremiumSigma, double ReserveSigma)> McrNonLifeSegments { get; } = new[]
    {
        ("Medical expense", 0.047, 0.047), ("Income protection", 0.131, 0.085), ("Workers' compensation", 0.107, 0.075),
        ("Motor vehicle liability", 0.085, 0.094), ("Other motor", 0.075, 0.075), ("Marine, aviation and transport", 0.103, 0.140),
        ("Fire and other property damage", 0.094, 0.075), ("General liability", 0.103, 0.131), ("Credit and suretyship", 0.177, 0.113),
        ("Legal expenses", 0.113, 0.066), ("Assistance", 0.186, 0.085), ("Miscellaneous financial loss", 0.186, 0.122),
        ("Non-proportional health reinsurance", 0.186, 0.159), ("Non-proportional casualty reinsurance", 0.186, 0.159),
        ("Non-proportional MAT reinsurance", 0.186, 0.159), ("Non-proportional property reinsurance", 0.186, 0.159)
    };

    /// <summary>
    /// Matched case-insensitively on the raw string without Normalise, so "general liability" is
    /// found but "General-liability" or doubled spaces are not.
    /// </summary>
    public static IReadOnlySet<string> McrLiabilityClassSegments { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Motor vehicle liability", "Marine, aviation and transport", "General liability",
        "Credit and suretyship", "Non-proportional casualty reinsurance", "Non-proportional MAT reinsurance"
    };

    /// <summary>
    /// Buckets assigned by ClassifyNonLifeCatastrophe; CombineNonLifeCatastrophe squares losses in
    /// Natural, ManMade and Other but adds NonProportionalProperty losses as they are.
    /// </summary>
    public enum NonLifeCatastropheGroup { Natural, NonProportionalProperty, ManMade, Other }

    public static int NonLifeSegmentIndex(string name)
    {
        var n = Normalise(name);
        // Empty or whitespace-only input, and null via Normalise, returns -1 before any match is
        // tried.
        if (n.Length == 0) return -1;
        // An exact match on the normalised canonical name wins before any keyword rule.
        for (var i = 0; i < NonLifeSegments.Count; i++) if (n == Normalise(NonLifeSegments[i])) return i;
        if (n.Contains("non proportional") || n.Contains("nonproportional") || n.StartsWith("np ", StringComparison.Ordinal) || n.Contains(" np ") || n.Contains("excess of loss"))
        {
            // Non-proportional health is rejected here rather than mapped to a non-life line.
            if (n.Contains("health")) return -1;
            if (n.Contains("marine") || n.Contains("aviation") || n.Contains("transport") || n.Contains(" mat")) return 10;
            if (n.Contains("property") || n.Contains("fire")) return 11;
            if (n.Contains("casualty") || n.Contains("liability")) return 9;
            return -1;
        }
        // Motor text gives 0 only with "liability" and without "other motor"; "motor third party
        // liability" gives 0, "other motor liability" gives 1.
        if (n.Contains("motor")) return n.Contains("liability") && !n.Contains("other motor") ? 0 : 1;
        if (n.Contains("marine") || n.Contains("aviation") || n.Contains("transport")) return 2;
        if (n.Contains("fire") || n.Contains("property") || n.Contains("damage")) return 3;
        if (n.Contains("credit") || n.Contains("surety")) return 5;
        if (n.Contains("legal")) return 6;
        if (n.Contains("assistance")) return 7;
        if (n.Contains("miscellaneous") || n.Contains("financial loss")) return 8;
        // Tested last so more specific keywords win: "marine liability" gives 2 and "credit
        // liability" gives 5 before reaching here.
        if (n.Contains("liability") || n.Contains("casualty")) return 4;
        return -1;
    }

    public static int NsltHealthSegmentIndex(string name)
    {
        var n = Normalise(name);
        if (n.Length == 0) return -1;
        for (var i = 0; i < NsltHealthSegments.Count; i++) if (n == Normalise(NsltHealthSegments[i])) return i;
        // Any non-proportional wording maps to 3 before the direct-line keywords, so "non
        // proportional medical" gives 3, not 0.
        if (n.Contains("non proportional") || n.Contains("nonproportional")) return 3;
        if (n.Contains("medical")) return 0;
        if (n.Contains("income protection") || n.Contains("disability income")) return 1;
        if (n.Contains("workers")) return 2;
        return -1;
    }

    public static NonLifeCatastropheGroup ClassifyNonLifeCatastrophe(string scenario)
    {
        var n = Normalise(scenario);
        // Checks run in priority order of non-proportional property, natural perils, then
        // man-made, so "fire following earthquake" is Natural although it mentions fire.
        if (n.Contains("non proportional property") || n.Contains("nonproportional property"))
            return NonLifeCatastropheGroup.NonProportionalProperty;
        if (n.Contains("natural") || n.Contains("windstorm") || n.Contains("storm") || n.Contains("flood") ||
            n.Contains("earthquake") || n.Contains("hail") || n.Contains("subsidence"))
            return NonLifeCatastropheGroup.Natural;
        if (n.Contains("man made") || n.Contains("manmade") || n.Contains("motor") || n.Contains("marine") ||
            n.Contains("aviation") || n.Contains("fire") || n.Contains("liability") || n.Contains("credit") ||
            n.Contains("surety") || n.Contains("terror"))
            return NonLifeCatastropheGroup.ManMade;
        // Text with no keyword, including empty or null text, lands in Other.
        return NonLifeCatastropheGroup.Other;
    }

    public static (double NaturalPositiveSum, double NonProportionalProperty, double ManMadeRootSumSquare,
        double OtherRootSumSquare, double CommonCatastrophe) CombineNonLifeCatastrophe(
        IEnumerable<(string Scenario, double Loss)> scenarioLosses)
    {
        // Natural, ManMade and Other accumulate squared losses, while property accumulates signed
        // losses, so a negative loss lowers property but adds to the other groups as a square.
        double natural = 0, property = 0, manMade = 0, other = 0;
        foreach (var (scenario, loss) in scenarioLosses)
        {
            switch (ClassifyNonLifeCatastrophe(scenario))
            {
                case NonLifeCatastropheGroup.Natural: natural += loss * loss; break;
                case NonLifeCatastropheGroup.NonProportionalProperty: property += loss; break;
                case NonLifeCatastropheGroup.ManMade: manMade += loss * loss; break;
                default: other += loss * loss; break;
            }
        }

        // The first returned value is the root-sum-square of natural losses alone; property is
        // added to it only inside the common total.
        var naturalPlusProperty = Math.Sqrt(Math.Max(0, natural));
        var manMadeRss = Math.Sqrt(Math.Max(0, manMade));
        var otherRss = Math.Sqrt(Math.Max(0, other));
        // Example: natural losses 3 and 4 give 5, property 2, man-made 24, so common = sqrt((5+2)²
        // + 24²) = sqrt(49 + 576) = 25; empty input gives all zeros.
        var common = Math.Sqrt(Math.Max(0, (naturalPlusProperty + property) * (naturalPlusProperty + property) +
            manMadeRss * manMadeRss + otherRss * otherRss));
        return (naturalPlusProperty, property, manMadeRss, otherRss, common);
    }

    /// <summary>
    /// Rows and columns follow NonLifeSegments order, from 0 motor vehicle liability to 11
    /// non-proportional property; a new array is returned on each call.
    /// </summary>
    public static double[,] NonLifeSegmentCorrelation() => new double[,]
    {
        { 1.00, 0.50, 0.50, 0.25, 0.50, 0.25, 0.50, 0.25, 0.50, 0.25, 0.25, 0.25 },
        { 0.50, 1.00, 0.25, 0.25, 0.25, 0.25, 0.50, 0.50, 0.50, 0.25, 0.25, 0.25 },
        { 0.50, 0.25, 1.00, 0.25, 0.25, 0.25, 0.25, 0.50, 0.50, 0.25, 0.50, 0.25 },
        { 0.25, 0.25, 0.25, 1.00, 0.25, 0.25, 0.25, 0.50, 0.50, 0.25, 0.50, 0.50 },
        { 0.50, 0.25, 0.25, 0.25, 1.00, 0.50, 0.50, 0.25, 0.50, 0.50, 0.25, 0.25 },
        { 0.25, 0.25, 0.25, 0.25, 0.50, 1.00, 0.50, 0.25, 0.50, 0.50, 0.25, 0.25 },
        { 0.50, 0.50, 0.25, 0.25, 0.50, 0.50, 1.00, 0.25, 0.50, 0.50, 0.25, 0.25 },
        { 0.25, 0.50, 0.50, 0.50, 0.25, 0.25, 0.25, 1.00, 0.50, 0.25, 0.25, 0.50 },
        { 0.50, 0.50, 0.50, 0.50, 0.50, 0.50, 0.50, 0.50, 1.00, 0.25, 0.50, 0.25 },
        { 0.25, 0.25, 0.25, 0.25, 0.50, 0.50, 0.50, 0.25, 0.25, 1.00, 0.25, 0.25 },
        { 0.25, 0.25, 0.50, 0.50, 0.25, 0.25, 0.25, 0.25, 0.50, 0.25, 1.00, 0.25 },
        { 0.25, 0.25, 0.25, 0.50, 0.25, 0.25, 0.25, 0.50, 0.25, 0.25, 0.25, 1.00 }
    };

    /// <summary>Geographical volume factor 0.75 + clamped diversification index × 0.25.</summary>
    public static double GeographicalVolumeFactor(double diversificationIndex)
        => 0.75 + 0.25 * Math.Clamp(double.IsFinite(diversificationIndex) ? diversificationIndex : 1, 0, 1);

    /// <summary>Index of a segment in <see cref="McrNonLifeSegments"/>, or -1 when unknown.</summary>
    public static int McrSegmentIndex(string name)
    {
        var direct = Normalise(name);
        if (direct.Length == 0) return -1;
        // Canonical MCR names are matched exactly first, so the health entries at 0–2 and 12
        // resolve before any non-life rule.
        for (var i = 0; i < McrNonLifeSegments.Count; i++) if (direct == Normalise(McrNonLifeSegments[i].Segment)) return i;
        // True when the text has non-proportional wording; combined with "health" it selects 12,
        // the non-proportional health entry.
        var proportionalReinsurance = direct.Contains("non proportional") || direct.Contains("nonproportional");
        if (direct.Contains("health") && proportionalReinsurance) return 12;
        if (direct.Contains("medical")) return 0;
        if (direct.Contains("income protection")) return 1;
        if (direct.Contains("workers")) return 2;
        // The raw name is passed on, since NonLifeSegmentIndex normalises it itself.
        var segment = NonLifeSegmentIndex(name);
        // NonLifeSegments 0–8 sit three places later in McrNonLifeSegments, after the three health
        // lines; general liability 4 becomes 7. The non-proportional 9–11 map to 13–15 because 12
        // holds non-proportional health.
        if (segment is >= 0 and <= 8) return segment + 3;
        return segment switch { 9 => 13, 10 => 14, 11 => 15, _ => -1 };
    }

    internal static string Normalise(string text)
    {
        // Null becomes empty, lower-casing uses the invariant culture, and every character that is
        // not a letter or digit becomes a space.
        var chars = (text ?? string.Empty).Trim().ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray();
        // Splitting and rejoining collapses runs of spaces, so "Workers' compensation" becomes
        // "workers compensation" and "Non-Proportional" becomes "non proportional".
        return string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
