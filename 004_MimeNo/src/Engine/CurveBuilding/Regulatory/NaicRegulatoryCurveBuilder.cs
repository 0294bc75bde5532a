/*
 * Builds a NAIC valuation curve for each NAIC row. Rows with no currency or a repeated one are
 * reported, and every other currency runs in a guarded step whose contained failures become errors
 * without stopping the loop. Per currency, the Treasury quotes become annual discount factors,
 * extended past the curve's last whole year by holding its last one-year forward. A weighted net
 * spread, graded from current to long-term spreads less default costs, is then added to each
 * year's forward, and the yearly zeros, audit rows and a provenance line are recorded.
 */
namespace MimeNo.Engine.CurveBuilding.Regulatory;

using System.Globalization;

using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

/// <summary>
/// The NAIC valuation curve: the Treasury spot curve, with its last forward held beyond its end, plus the
/// weighted average net spread of the rating categories. The benchmark spreads and default costs are read
/// from the <c>SpreadTables</c> sheet and grade from the current to the long-term spreads.
/// </summary>
public static class NaicRegulatoryCurveBuilder
{
    /// <summary>
    /// Names of the workbook tables this builder fills: per-rating grading rows, yearly curve rows,
    /// and the bootstrap rows that Zeros writes.
    /// </summary>
    public const string TableSpreads = "NaicNetSpread";
    public const string TableCurves = "NaicCurves";
    public const string TableBootstrap = "NaicBootstrap";

    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        RegulatoryCurveBuild build = new();
        // Currencies are trimmed and upper-cased first, so 'usd ' and 'USD' are the same row, and
        // only the first of them is built.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (NaicCurveSpec spec in data.Naic)
        {
            string currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "A NAIC row has no Currency.", "NAIC", string.Empty);
            }
            else if (!seen.Add(currency))
            {
                build.Error("DUPLICATE", $"The NAIC sheet has {currency} more than once.", "NAIC", currency);
            }
            else
            {
                // Guarded turns a ModelException or one of the listed calculation exceptions into
                // an Error for this currency, and the remaining rows still build.
                build.Guarded(currency, "NAIC", () => BuildCurrency(data, spec, currency, build));
            }
        }
        return build;
    }

    private static void BuildCurrency(RegulatoryCurveData data, NaicCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        data.RequireDeclared(spec.TreasuryCurveId, "TreasuryCurveId", currency, "NAIC");
        // With no Treasury id the lookup is skipped and the list stays empty, which the next check
        // turns into a warning and an early return with no curve points.
        List<RegMarketQuote> treasury = string.IsNullOrWhiteSpace(spec.TreasuryCurveId) ? [] : data.Curve(spec.TreasuryCurveId);
        if (treasury.Count == 0)
        {
            build.Warning("NO_MARKET_DATA",
                string.IsNullOrWhiteSpace(spec.TreasuryCurveId)
                    ? $"{currency} is not built: its NAIC row names no Treasury curve."
                    : $"{currency} is not built: there are no rates for Treasury curve '{spec.TreasuryCurveId}' on the MarketCurves sheet.",
                "MarketCurves", currency);
            return;
        }
        // Zeros yields (tenor, zero) pairs; the last pair's tenor later decides where the held
        // forward begins.
        List<(double T, double Z)> curve = RegulatoryCurveMath.Zeros(treasury, spec.TreasuryCurveId, build.Table(TableBootstrap), currency);
        // A mismatched source-currency tag is a warning, not an error.
        string curveCurrency = RegulatoryCurveMath.CurrencyOf(treasury);
        if (curveCurrency.Length > 0 && curveCurrency != currency)
        {
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses Treasury curve '{spec.TreasuryCurveId}', which is in {curveCurrency}.", "NAIC", currency);
        }
        int maximum = (int)Math.Round(spec.MaxMaturityYears);
        Guard.Require(maximum is >= 1 and <= 200, "MAX_MATURITY", $"{currency}: MaxMaturityYears must be between 1 and 200.", "NAIC");
        double wal = spec.ReinvestmentWalYears;
        Guard.Require(double.IsFinite(wal) && wal is > 0 and <= 50, "WAL", $"{currency}: ReinvestmentWalYears must be between 0 and 50.", "NAIC");
        double grade = spec.GradeYears;
        Guard.Require(double.IsFinite(grade) && grade is > 0 and <= 30, "GRADE_YEARS", $"{currency}: GradeYears must be between 0 and 30 (VM-20: 3).", "NAIC");
        double factor = spec.SpreadRelatedFactor;
        Guard.Require(double.IsFinite(factor) && factor is >= 0 and <= 1, "SPREAD_RELATED_FACTOR", $"{currency}: SpreadRelatedFactor must be a share such as 0.25.", "NAIC");
        List<RegTableValue> currentSpreads = data.Table(spec.CurrentSpreadTableId);
        List<RegTableValue> longTermSpreads = data.Table(spec.LongTermSpreadTableId);
        List<RegTableValue> defaultCosts = data.Table(spec.DefaultCostTableId);
        Guard.Require(currentSpreads.Count > 0,
            "CURRENT_SPREADS", $"{currency}: there is no current benchmark spread table '{spec.CurrentSpreadTableId}' on the SpreadTables sheet.", "SpreadTables");
        Guard.Require(longTermSpreads.Count > 0, "LONG_TERM_SPREADS", $"{currency}: there is no long-term benchmark spread table '{spec.LongTermSpreadTableId}' on the SpreadTables sheet.", "SpreadTables");
        Guard.Require(defaultCosts.Count > 0, "DEFAULT_COSTS", $"{currency}: there is no baseline default cost table '{spec.DefaultCostTableId}' on the SpreadTables sheet.", "SpreadTables");

        // Each rating major category with a usable benchmark spread and default cost.
        List<RatingSpread> ratingSpreads = [];
        foreach ((string rating, double weight) in RegulatoryCurveMath.Weights(data.WeightSet(spec.WeightSetId), spec.WeightSetId, "NAIC"))
        {
            // Value reads this rating's entry at the reinvestment WAL; a rating missing from any
            // of the three tables fails the whole currency rather than leaving the mix.
            double Value(List<RegTableValue> table, string header)
                => RegulatoryCurveMath.TableValue(table, rating, wal)
                   ?? throw new ModelException("TABLE_RATING", $"{currency}: table '{header}' has no {rating} rows.", "SpreadTables");
            double current = Value(currentSpreads, spec.CurrentSpreadTableId);
            double longTerm = Value(longTermSpreads, spec.LongTermSpreadTableId);
            double baseline = Value(defaultCosts, spec.DefaultCostTableId);
            // With factor 0.25, a current spread of 150 and a long-term spread of 100 give 12.5,
            // capped to 10 when the baseline is 5; a current spread of 80 with a long-term spread
            // of 100 gives −5, floored to −3 when the baseline is 3.
            double related = factor * (current - longTerm);
            // Keep the related cost's sign: at most twice the baseline cost above, and no lower than minus the baseline.
            related = related > 0 ? Math.Min(related, 2 * baseline) : Math.Max(related, -baseline);
            ratingSpreads.Add(new RatingSpread(rating, weight, current, longTerm, baseline, related));
        }

        double lastTreasury = curve[^1].T;
        // The hold starts at the last whole year of the Treasury curve, never below 1; the 1e-9
        // keeps 29.9999999999 from flooring to 29, and a curve ending at 0.5Y gives 1.
        int firstForward = Math.Max(1, (int)Math.Floor(lastTreasury + 1e-9));
        double[] spot = new double[maximum + 1];
        spot[0] = 1;
        // Up to that year, each factor comes from the interpolated zero read as annually
        // compounded: a 4% zero at 2 years gives 1.04^−2 ≈ 0.9246.
        for (int t = 1; t <= Math.Min(maximum, firstForward); t++)
        {
            spot[t] = Math.Pow(1 + RegulatoryCurveMath.Interpolate(curve, t), -t);
        }
        if (maximum > firstForward)
        {
            // Beyond it, the forward between the last two whole years is held: factors 0.30 at
            // year 29 and 0.29 at year 30 give 0.30/0.29 − 1 ≈ 3.45%, and each later year divides
            // by 1.0345.
            double atEnd = Math.Pow(1 + RegulatoryCurveMath.Interpolate(curve, firstForward), -firstForward);
            double before = firstForward > 1 ? Math.Pow(1 + RegulatoryCurveMath.Interpolate(curve, firstForward - 1), -(firstForward - 1)) : 1;
            double rate = (before / atEnd) - 1;
            for (int year = firstForward + 1; year <= maximum; year++)
            {
                spot[year] = spot[year - 1] / (1 + rate);
            }
        }

        string source = "Curve builder — NAIC (Treasury plus the VM-20 prescribed net spread) 1.0";
        double valuation = 1;
        double firstNet = 0, lastNet = 0;
        for (int year = 1; year <= maximum; year++)
        {
            // With GradeYears 3, graded is 0, 1/3, 2/3, 1 over years 1–4, so the gross spread
            // reaches its long-term value in year 4, while the spread-related cost falls from full
            // to nothing over the same years.
            double graded = Math.Min(1, (year - 1) / grade);
            double related = Math.Max(0, 1 - ((year - 1) / grade));
            double netSpread = 0;
            foreach (RatingSpread r in ratingSpreads)
            {
                double gross = r.Current + ((r.LongTerm - r.Current) * graded);
                double defaultCost = r.Baseline + (r.SpreadRelated * related);
                netSpread += r.Weight * (gross - defaultCost);
                // The per-rating rows of the grading years.
                if (year <= Math.Ceiling(grade) + 1)
                {
                    // Rows are written while year ≤ ceil(grade) + 1, which for GradeYears 3 means
                    // years 1 to 4: the grading years plus the first fully graded one.
                    build.Row(TableSpreads, ModelRow.Of(("currency", currency), ("projectionYear", year), ("rating", r.Rating), ("weight", r.Weight),
                        ("grossSpreadBps", gross), ("baselineDefaultBps", r.Baseline), ("spreadRelatedBps", r.SpreadRelated * related), ("defaultCostBps", defaultCost), ("netSpreadBps", gross - defaultCost)));
                }
            }
            if (year == 1)
            {
                firstNet = netSpread;
            }
            lastNet = netSpread;
            // The valuation forward adds the net spread for the year to the Treasury forward.
            double treasuryForward = (spot[year - 1] / spot[year]) - 1;
            // The net spread is in basis points, so 85 bp adds 0.0085; the check requires 1 +
            // forward to be positive before valuation is divided by it.
            double forward = treasuryForward + (netSpread * 0.0001);
            Guard.Require(forward > -1, "FORWARD", $"{currency}: the valuation forward rate of year {year} is not above −100%.", "NAIC");
            valuation /= 1 + forward;
            // Both zeros come back from discount factors as annual rates: a factor of 0.9246 in
            // year 2 gives 0.9246^−1/2 − 1 ≈ 4%.
            double treasuryZero = Math.Pow(spot[year], -1.0 / year) - 1;
            double valuationZero = Math.Pow(valuation, -1.0 / year) - 1;
            build.RegimeCurves.Add(Point(currency, "Treasury", year, treasuryZero, source + "; Treasury spot from '" + spec.TreasuryCurveId + "'" + (year > firstForward ? ", last forward held" : string.Empty)));
            build.RegimeCurves.Add(Point(currency, "Valuation", year, valuationZero, $"{source}; Treasury forward + VM-20 net spread on '{spec.WeightSetId}' at WAL {wal:0.#}Y"));
            build.Row(TableCurves, ModelRow.Of(("currency", currency), ("year", year), ("treasuryZero", treasuryZero), ("treasuryForward", treasuryForward), ("netSpreadBps", netSpread), ("valuationForward", forward), ("valuationZero", valuationZero)));
        }
        // A curve shorter than 10 years still builds, but it is flagged because every year past
        // its end rests on the held forward.
        if (lastTreasury < 10)
        {
            build.Warning("TREASURY_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the Treasury curve ends at {lastTreasury:0.##}Y; the forward rates beyond it are held."), "MarketCurves", currency);
        }
        // firstNet and lastNet are the net spreads of year 1 and of the final year.
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture,
            $"Treasury '{spec.TreasuryCurveId}' to {lastTreasury:0.##}Y; mix {string.Join(" / ", ratingSpreads.Select(r => $"{r.Weight:0%} {r.Rating}"))} at WAL {wal:0.#}Y; net spread {firstNet:0.#} bp in year 1 grading to {lastNet:0.#} bp from year {grade + 1:0.#} (spread related factor {factor:0.##})")));
    }

    /// <summary>One rating category's weight, benchmark spreads and default costs, the spreads and costs in bp.</summary>
    private sealed record RatingSpread(string Rating, double Weight, double Current, double LongTerm, double Baseline, double SpreadRelated);

    private static RegimeCurvePoint Point(string currency, string type, double t, double rate, string source)
        => new() { Regime = "NAIC", Key = currency, CurveType = type, TenorYears = t, Rate = RegulatoryCurveMath.Round(rate), Source = source };
}
