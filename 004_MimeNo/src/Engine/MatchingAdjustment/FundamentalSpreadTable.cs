namespace MimeNo.Engine.MatchingAdjustment;

using MimeNo.Models;

/// <summary>
/// One point on a fundamental-spread curve: a term and the fundamental spread there, with the long-term
/// average spread, probability of default and cost of downgrade it is built from. The components are
/// nullable because a co-operator's table may carry only the fundamental spread itself.
/// </summary>
public sealed record FundamentalSpreadPoint(
    double? ProbabilityOfDefaultBp,
    double? CostOfDowngradeBp,
    double? LongTermAverageSpreadBp,
    double? FloorBp,
    double FundamentalSpreadBp,
    bool FloorBinds)
{

    /// <summary>
    /// The point a fraction of the way from one to another; the result's components are interpolated
    /// separately where both points carry them, and whether the floor binds is taken from the nearer point.
    /// </summary>
    public static FundamentalSpreadPoint Between(FundamentalSpreadPoint a, FundamentalSpreadPoint b, double weight)
    {
        // A component survives only where both ends carry it; if either side lacks it, the result
        // lacks it too.
        double? L(double? x, double? y) => x is { } valueX && y is { } valueY ? valueX + (valueY - valueX) * weight : null;

        // The fundamental spread is always present, so it is interpolated directly, not rebuilt
        // from the interpolated components.
        double fundamental = a.FundamentalSpreadBp + (b.FundamentalSpreadBp - a.FundamentalSpreadBp) * weight;
        return new FundamentalSpreadPoint(
            L(a.ProbabilityOfDefaultBp, b.ProbabilityOfDefaultBp),
            L(a.CostOfDowngradeBp, b.CostOfDowngradeBp),
            L(a.LongTermAverageSpreadBp, b.LongTermAverageSpreadBp),
            L(a.FloorBp, b.FloorBp),
            fundamental,
            weight < 0.5 ? a.FloorBinds : b.FloorBinds);
    }
}

/// <summary>
/// The fundamental spread by Rule Set, currency, sector, credit quality step and term.
///
/// Terms are interpolated linearly and clamped at the gridded terms. A notch score between the middle
/// scores of two CQS is answered by weighting the neighbouring CQS curve by how far the score sits from
/// the middle score of its own CQS (see <see cref="NotchedLookup"/>).
/// </summary>
public sealed class FundamentalSpreadTable
{
    // Keyed by (basis, currency, sector, cqs), each holding (term, point) pairs by ascending term.
    private readonly Dictionary<(string Basis, string Currency, string Sector, int Cqs), List<(double Term, FundamentalSpreadPoint Point)>> _curves = [];

    public FundamentalSpreadTable(IEnumerable<FundamentalSpreadRow> rows, bool illustrative, string source)
    {
        ArgumentNullException.ThrowIfNull(rows);
        IsIllustrative = illustrative;
        Source = source;
        var issues = new List<string>();

        foreach (FundamentalSpreadRow row in rows)
        {
            var basis = MatchingAdjustmentBases.Normalize(row.Basis);
            var sector = MatchingAdjustmentSectors.Normalize(row.Sector);
            // Currency is trimmed and upper-cased, and Lookup upper-cases too, so both sides meet
            // on the same key.
            var currency = (row.Currency ?? string.Empty).Trim().ToUpperInvariant();
            // Rows failing any of these checks are reported and skipped, never thrown, so one bad
            // row does not reject the table.
            if (basis is null || sector is null || currency.Length != 3 || row.Cqs is < 0 or > 6 || !double.IsFinite(row.TermYears) || row.TermYears < 0)
            {
                issues.Add($"A row ({row.Basis} {row.Currency} {row.Sector} CQS {row.Cqs} term {row.TermYears}) has an unknown rule set, currency, sector, CQS or term and is not used.");
                continue;
            }

            FundamentalSpreadPoint? point = Point(row, sector);
            if (point is null)
            {
                issues.Add($"{basis} {currency} {sector} CQS {row.Cqs} term {row.TermYears:0.##}: no fundamental spread and no components to work it out from; the row is not used.");
                continue;
            }

            var key = (basis, currency, sector, row.Cqs);
            if (!_curves.TryGetValue(key, out var curve))
                _curves[key] = curve = [];
            // Terms within 1e-9 years count as the same grid point; the later row replaces the
            // earlier one.
            int existing = curve.FindIndex(p => Math.Abs(p.Term - row.TermYears) < 1e-9);
            if (existing >= 0)
            {
                issues.Add($"{basis} {currency} {sector} CQS {row.Cqs} term {row.TermYears:0.##} appears more than once; the last row is used.");
                curve[existing] = (row.TermYears, point);
            }
            else
                curve.Add((row.TermYears, point));
        }

        // Lookup's clamping and bracketing assume each curve is in ascending term, so sorting
        // happens once after every row is in.
        foreach (List<(double Term, FundamentalSpreadPoint Point)> curve in _curves.Values)
            curve.Sort((x, y) => x.Term.CompareTo(y.Term));

        Issues = issues;
    }

    public bool IsIllustrative { get; }

    public string Source { get; }

    /// <summary>
    /// What was dropped or could not be read, as sentences; empty when the table was taken whole.
    /// </summary>
    public IReadOnlyList<string> Issues { get; }

    /// <summary>
    /// The number of entries in the table.
    /// </summary>
    public int Count => _curves.Values.Sum(c => c.Count);

    public IReadOnlyList<string> Currencies(string basis) =>
        _curves.Keys.Where(k => k.Basis == basis).Select(k => k.Currency).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();

    public IEnumerable<(string Basis, string Currency, string Sector, int Cqs, double TermYears, FundamentalSpreadPoint Point)> Rows() =>
        _curves.OrderBy(kv => kv.Key.Basis).ThenBy(kv => kv.Key.Currency).ThenBy(kv => kv.Key.Sector).ThenBy(kv => kv.Key.Cqs)
            .SelectMany(kv => kv.Value.Select(p => (kv.Key.Basis, kv.Key.Currency, kv.Key.Sector, kv.Key.Cqs, p.Term, p.Point)));

    private static FundamentalSpreadPoint? Point(FundamentalSpreadRow row, string sector)
    {
        // A non-finite figure would poison the interpolation into NaN, which then survives both clamps
        // (NaN comparisons are false); a non-finite long-term average contributes no floor.
        double? Finite(double? v) => v is { } x && double.IsFinite(x) ? x : null;

        double? probability = Finite(row.ProbabilityOfDefaultBp);
        double? downgrade = Finite(row.CostOfDowngradeBp);
        double? longTerm = Finite(row.LongTermAverageSpreadBp);
        double? given = Finite(row.FundamentalSpreadBp);
        // The floor exists only when a long-term average is given; its share of that average
        // depends on the sector.
        double? floor = longTerm is { } spread ? MatchingAdjustmentSectors.FloorShare(sector) * spread : null;

        if (given is { } stated)
        {
            // Missing components count as zero when testing whether the floor was what set the
            // stated figure.
            double withoutFloor = (probability ?? 0) + (downgrade ?? 0);
            // A stated spread is marked as floor-bound only when it matches the floor and the
            // floor exceeds default plus downgrade; a floor merely equal to that sum does not
            // count as binding.
            bool binds = floor is { } f && Math.Abs(stated - f) < 1e-6 && f > withoutFloor;
            return new FundamentalSpreadPoint(probability, downgrade, longTerm, floor, stated, binds);
        }

        // With no stated spread there must be at least one component, or there is nothing to build
        // a figure from.
        if (probability is null && downgrade is null && longTerm is null)
            return null;
        return new FundamentalSpreadPoint(
            probability,
            downgrade,
            longTerm,
            floor,
            Math.Max((probability ?? 0) + (downgrade ?? 0), floor ?? 0),
            (floor ?? 0) > (probability ?? 0) + (downgrade ?? 0));
    }

    /// <summary>
    /// The fundamental spread at a CQS and a term, interpolating the term linearly and clamping at the
    /// gridded terms; <see langword="null"/> if there is no curve for that combination.
    /// </summary>
    public FundamentalSpreadPoint? Lookup(string basis, string currency, string sector, int cqs, double termYears)
    {
        // Basis and sector must be passed in normalised form, because only currency is normalised
        // here.
        if (!_curves.TryGetValue((basis, currency.ToUpperInvariant(), sector, cqs), out List<(double Term, FundamentalSpreadPoint Point)>? curve) || curve.Count == 0)
            return null;
        if (termYears <= curve[0].Term)
            return curve[0].Point;
        if (termYears >= curve[^1].Term)
            return curve[^1].Point;

        // The clamps above guarantee termYears lies strictly inside the grid, so upper is at least
        // 1 and curve[upper - 1] exists.
        int upper = curve.FindIndex(point => point.Term >= termYears);
        (double lowerTerm, FundamentalSpreadPoint lower) = curve[upper - 1];
        (double upperTerm, FundamentalSpreadPoint upperPoint) = curve[upper];
        // Example: terms 5 and 10 with spreads 20 and 30 bp give 25 bp at 7.5 years (weight 0.5).
        return FundamentalSpreadPoint.Between(lower, upperPoint, (termYears - lowerTerm) / (upperTerm - lowerTerm));
    }

    /// <summary>
    /// The middle notch score of each CQS 0–6 on the 0–17 notch scale.
    /// </summary>
    public static readonly double[] MiddleNotchScore = [0, 2, 5, 8, 11, 14, 17];

    /// <summary>
    /// The CQS of a score on the 0–17 notch scale: below 0.5 is CQS 0, below 3.5 CQS 1, below 6.5 CQS 2,
    /// below 9.5 CQS 3, below 12.5 CQS 4, below 15.5 CQS 5, and anything higher CQS 6.
    /// </summary>
    public static int CqsOfScore(double score) =>
        score < 0.5 ? 0
        : score < 3.5 ? 1
        : score < 6.5 ? 2
        : score < 9.5 ? 3
        : score < 12.5 ? 4
        : score < 15.5 ? 5
        : 6;

    /// <summary>
    /// The fundamental spread at a CQS and a term for a company's notch score. Where the score sits either
    /// side of the CQS's middle score, the neighbouring curve is weighted by the distance from that middle;
    /// a score on the middle, or no score, is looked up without a notch.
    /// </summary>
    public (FundamentalSpreadPoint? Point, string Note) NotchedLookup(string basis, string currency, string sector, int cqs, double? notchScore, double termYears)
    {
        FundamentalSpreadPoint? unnotched = Lookup(basis, currency, sector, cqs, termYears);
        // Only CQS 1–5 are notched, since CQS 0 and 6 have a neighbour on one side only. A score
        // whose own CQS differs from the one given is ignored rather than pulled across steps.
        if (unnotched is null || notchScore is not { } score || cqs is < 1 or > 5 || CqsOfScore(score) != cqs)
            return (unnotched, string.Empty);

        double middle = MiddleNotchScore[cqs];
        // A score on the middle would give a weight of zero; it is answered unnotched and without
        // a note.
        if (Math.Abs(score - middle) < 1e-9)
            return (unnotched, string.Empty);

        // Below the middle score of its CQS lies toward the better step (a lower CQS number); above it,
        // toward the worse step (a higher CQS number). The neighbouring curve is weighted by how far along
        // the way the score sits; if that neighbouring curve carries no figures, the CQS's own curve is used.
        int neighbour = score < middle ? cqs - 1 : cqs + 1;
        FundamentalSpreadPoint? other = Lookup(basis, currency, sector, neighbour, termYears);
        if (other is null)
            return (unnotched, $"No CQS {neighbour} figures to interpolate the notch; the CQS {cqs} figure is used.");

        // Example: CQS 2 (middle 5) at score 6 leans toward CQS 3 (middle 8), so the weight is 1 /
        // 3.
        double weight = Math.Abs(score - middle) / Math.Abs(MiddleNotchScore[neighbour] - middle);
        string note = $"Notch: {weight:0.##} of the way from CQS {cqs} ({RatingScale.RatingFromScore(middle)}) to CQS {neighbour} ({RatingScale.RatingFromScore(MiddleNotchScore[neighbour])}).";
        return (FundamentalSpreadPoint.Between(unnotched, other, weight), note);
    }
}
