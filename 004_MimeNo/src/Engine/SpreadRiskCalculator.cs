/*
 * Computes a spread-risk stress fraction and a rule description for one asset under one regime,
 * from parameter rows keyed by regime, normalised treatment and CQS. Calculate floors the duration
 * at one year and returns zero for out-of-scope cases. It handles the collateralised and insurer
 * cases separately, reroutes the remaining treatments by CQS, and then calls Lookup. Lookup finds
 * the duration band and evaluates A + B × (duration − anchor), capped above and floored at zero.
 * When a workpaper is passed, Outputs["Lookup"] and Outputs["Stress"] carry node ids between
 * methods, so each caller reads Outputs["Lookup"] straight after its own Lookup call, before
 * another call overwrites it.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Encodes the candidate Article 178 and Annex I.3 spread function. The function defines the regulatory curve by explicit bands: below an interval it has no value.
/// </summary>
public sealed class SpreadRiskCalculator
{
    /// <summary>
    /// Each array is sorted by DurationFrom and then DurationTo, and Lookup's early exit depends on
    /// that order.
    /// </summary>
    private readonly Dictionary<SpreadKey, SpreadParameter[]> _index;

    public SpreadRiskCalculator(IReadOnlyList<SpreadParameter> parameters)
    {
        // Rows sharing the same regime, trimmed upper-case treatment and CQS are grouped into one
        // array, so duplicate keys cannot make ToDictionary throw and treatment text matches
        // regardless of case.
        _index = parameters
            .GroupBy(p => new SpreadKey(p.Regime, NormalizeTreatment(p.Treatment), p.Cqs))
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.DurationFrom).ThenBy(p => p.DurationTo).ToArray());
    }

    /// <summary>
    /// The stress is a fraction and Rule is text for display. A durationOverride takes the place of
    /// MaturityYears. Workpaper nodes are written only when evidence is non-null.
    /// </summary>
    public (double Stress, string Rule) Calculate(AssetInput asset, Regime regime, double? durationOverride = null, CalculationWorkpaper? evidence = null)
    {
        string treatment = asset.SpreadTreatment?.Trim() ?? string.Empty;
        // An input of 0.4 years becomes 1, so every table is read at a duration of at least one
        // year.
        double duration = Math.Max(1, durationOverride ?? asset.MaturityYears);
        // With a null workpaper the ?. call skips its arguments, so durationSource and
        // durationText stay null, and the null-forgiving uses on the next line are never reached.
        string? durationSource = evidence?.Input("Supplied spread-risk duration (may already be floored)", durationOverride ?? asset.MaturityYears, "years", "Modified duration from the valuation (maturity for assets not valued as fixed income); overrides and analytics are applied before this step.");
        string? durationText = evidence?.Step("Regulatory duration", duration, "MAX(1,{0})", [durationSource!], "years", "Calculation step");

        // A blank or whitespace treatment is treated the same as an explicit "No spread
        // treatment".
        if (string.IsNullOrWhiteSpace(treatment) || treatment.Equals("No spread treatment", StringComparison.OrdinalIgnoreCase))
        {
            Evidence(0, null, "No spread treatment: factor zero.");
            return (0, "Not applicable");
        }
        // This test runs before the treatment-specific branches, so any cash-at-bank asset with a
        // non-blank treatment gets zero.
        if (CashAndDeposits.IsCashAtBank(asset))
        {
            Evidence(0, null, "Cash at bank or deposit to a cedant: a counterparty default type 1 exposure, factor zero.");
            return (0, "Cash at bank: counterparty default type 1 (Art 189(2)), not spread risk");
        }
        if (treatment.Equals("Qualifying residential mortgage", StringComparison.OrdinalIgnoreCase) ||
            treatment.Equals("Zero-rated sovereign/public-sector exposure", StringComparison.OrdinalIgnoreCase))
        {
            Evidence(0, null, "Qualifying mortgage / sovereign exemption: factor zero.");
            // FindRule is used here only for the rule text. The stress stays zero even if the CQS
            // 0 row would give a non-zero value.
            return (0, FindRule(regime, treatment, 0, duration));
        }
        if (treatment.Equals("Unrated collateralised", StringComparison.OrdinalIgnoreCase))
        {
            // The unrated uncollateralised CQS 9 table supplies the base stress that the
            // collateral adjustment reduces.
            var uncollateralised = Lookup(regime, "Unrated uncollateralised", 9, duration, evidence, durationText);
            // This must be read now, because any later Lookup overwrites Outputs["Lookup"].
            string? uncollateralisedText = evidence?.Outputs["Lookup"];
            double collateralRatio = Math.Clamp(asset.RiskAdjustedCollateralRatio, 0, 5);
            // Worked example with a base of 0.20. A ratio of 1.2 gives 0.10. A ratio of 0.9 gives
            // (0.20 + 0.10) / 2 = 0.15, because 0.8 < 0.9. A ratio of 0.5 keeps 0.20. The pieces
            // meet at a ratio of 1 (s/2) and at a ratio of 1 − s (s).
            double stress = collateralRatio >= 1 ? uncollateralised.Stress / 2 :
                (1 - uncollateralised.Stress) < collateralRatio ? (uncollateralised.Stress + (1 - collateralRatio)) / 2 : uncollateralised.Stress;
            if (evidence is not null)
            {
                string collateralInput = evidence.Input("Risk-adjusted collateral ratio", asset.RiskAdjustedCollateralRatio, "multiplier", "Collateral input.");
                string? collateralBounded = evidence.Step("Collateral ratio after bounds", collateralRatio, "MIN(5,MAX(0,{0}))", [collateralInput], "multiplier", "Calculation step");
                string collateralised = evidence.Step("Collateral-adjusted stress before bounds", stress, "IF({1}>=1,{0}/2,IF(1-{0}<{1},({0}+1-{1})/2,{0}))", [uncollateralisedText!, collateralBounded!], "fraction", "Calculation step");
                // The clamped stress node id is passed to Evidence, so Outputs["Stress"] points at
                // this step instead of at a new input.
                Evidence(Math.Clamp(stress, 0, 1), evidence.Step("Final collateralised spread stress", Math.Clamp(stress, 0, 1), "MIN(1,MAX(0,{0}))", [collateralised], "fraction", "Calculation step"));
            }
            // The rule text comes from the collateralised treatment's own CQS 9 row, not from the
            // uncollateralised table.
            return (Math.Clamp(stress, 0, 1), FindRule(regime, treatment, 9, duration));
        }
        if (treatment.Equals("Unrated insurer - MCR met", StringComparison.OrdinalIgnoreCase))
            return (InsurerMappedStress(asset, regime, duration, asset.CounterpartySolvencyRatio, evidence, durationText), "Solvency-ratio interpolation");
        if (treatment.Equals("Equivalent third-country insurer / compliant unrated bank", StringComparison.OrdinalIgnoreCase))
            return (InsurerMappedStress(asset, regime, duration, 1, evidence, durationText), "100% solvency-ratio mapping");

        // A CLO-like asset does not take STS relief; route an STS treatment to the matching non-STS table.
        if (SecuritisationCatalog.IsCloLike(asset.SecuritisationSubCategory) &&
            treatment.Contains("STS", StringComparison.Ordinal) &&
            !treatment.Contains("non-STS", StringComparison.OrdinalIgnoreCase))
            treatment = treatment.StartsWith("Senior", StringComparison.OrdinalIgnoreCase) && !treatment.EndsWith("unrated", StringComparison.OrdinalIgnoreCase)
                ? "Senior non-STS securitisation"
                : treatment.EndsWith("unrated", StringComparison.OrdinalIgnoreCase)
                    ? "Other securitisation unrated"
                    : "Non-senior non-STS securitisation";

        int cqs = asset.EffectiveCqsValue;
        // routeIgnored is true whenever RoutedTreatment changed the treatment. Example: a covered
        // bond at CQS 3 routes to "Regular rated bond/loan" with mapped CQS min(3, 5) = 3.
        string routed = RoutedTreatment(treatment, cqs);
        int mappedCqs = MappedCqs(routed, cqs);
        bool routeIgnored = !routed.Equals(treatment, StringComparison.OrdinalIgnoreCase);
        if (routeIgnored)
        {
            // Only the presence of the key is checked here. A routed table whose duration bands do
            // not cover the duration still goes to Lookup and yields zero.
            bool routedExists = _index.ContainsKey(new SpreadKey(regime, NormalizeTreatment(routed), mappedCqs));
            if (!routedExists)
            {
                // The fallback uses the original treatment with its own mapped CQS and records why
                // in the rule text.
                var fallback = Lookup(regime, treatment, MappedCqs(treatment, cqs), duration, evidence, durationText);
                Evidence(fallback.Stress, evidence?.Outputs["Lookup"]);
                return (fallback.Stress, $"{fallback.Rule} — {routed} table missing from SpreadParameters; {treatment} table used");
            }
        }

        var result = Lookup(regime, routed, mappedCqs, duration, evidence, durationText);
        if (routeIgnored)
            result = (result.Stress, $"{result.Rule} — {treatment} relief does not apply at CQS {cqs}; {routed} table used");
        Evidence(result.Stress, evidence?.Outputs["Lookup"]);
        return result;

        // Records the selected spread stress in the workpaper.
        void Evidence(double value, string? id = null, string source = "Scope / mapping decision")
        {
            if (evidence is not null)
                evidence.Outputs["Stress"] = id ?? evidence.Input("Selected spread stress", value, "fraction", source);
        }
    }

    /// <summary>
    /// Routes a treatment to the table that applies at the given CQS: covered-bond relief stops above CQS 1,
    /// infrastructure relief stops above CQS 3, and unrated exposures take the unrated tables.
    /// </summary>
    internal static string RoutedTreatment(string treatment, int cqs)
    {
        // Only CQS 0 to 6 counts as rated. Values such as 9 or negatives are unrated.
        bool rated = cqs is >= 0 and <= 6;
        // A covered bond at CQS 0 or 1 keeps its own table.
        if (treatment.Equals("Covered bond", StringComparison.OrdinalIgnoreCase) && cqs > 1)
            return rated ? "Regular rated bond/loan" : "Unrated uncollateralised";
        // The unrated test must come before the cqs > 3 test, or an unrated CQS such as 9 would
        // route to the regular rated table.
        if ((treatment.Equals("Qualifying infrastructure project", StringComparison.OrdinalIgnoreCase) ||
             treatment.Equals("Qualifying infrastructure corporate", StringComparison.OrdinalIgnoreCase)) && !rated)
            return treatment + " unrated";
        if ((treatment.Equals("Qualifying infrastructure project", StringComparison.OrdinalIgnoreCase) ||
             treatment.Equals("Qualifying infrastructure corporate", StringComparison.OrdinalIgnoreCase)) && cqs > 3)
            return "Regular rated bond/loan";
        if (treatment.Equals("Regular rated bond/loan", StringComparison.OrdinalIgnoreCase) && !rated)
            return "Unrated uncollateralised";
        if (!rated && treatment.Equals("Senior STS securitisation", StringComparison.OrdinalIgnoreCase))
            return "Senior STS securitisation unrated";
        if (!rated && treatment.Equals("Non-senior STS securitisation", StringComparison.OrdinalIgnoreCase))
            return "Non-senior STS securitisation unrated";
        if (!rated && (treatment.Equals("Senior non-STS securitisation", StringComparison.OrdinalIgnoreCase) ||
                       treatment.Equals("Non-senior non-STS securitisation", StringComparison.OrdinalIgnoreCase) ||
                       treatment.Equals("Resecuritisation rated", StringComparison.OrdinalIgnoreCase)))
            return "Other securitisation unrated";
        // Any treatment not matched above is returned unchanged, including unrecognised text.
        return treatment;
    }

    /// <summary>
    /// Returns zero with a "No matching regulatory row" rule when the key is absent or no band
    /// covers the duration.
    /// </summary>
    private (double Stress, string Rule) Lookup(Regime regime, string treatment, int cqs, double duration, CalculationWorkpaper? evidence = null, string? durationNode = null)
    {
        if (!_index.TryGetValue(new SpreadKey(regime, NormalizeTreatment(treatment), cqs), out SpreadParameter[]? rows))
        {
            MissingRow(evidence, treatment, cqs);
            return (0, "No matching regulatory row");
        }
        foreach (SpreadParameter row in rows)
        {
            // Bands are sorted by lower bound, so once the duration is below a band's start, no
            // later band can match. The 1e-9 keeps the comparison from failing on rounding.
            if (duration + 1e-9 < row.DurationFrom) break;
            // Both ends of a band are inclusive, with tolerance on the upper end, so at a shared
            // boundary the earlier band in sort order wins.
            if (duration >= row.DurationFrom && duration <= row.DurationTo + 1e-9)
            {
                // Example row 5–10 with A = 0.075, B = 0.005, anchor 5 and cap 1. At 7 years it
                // gives 0.075 + 0.005 × 2 = 0.085. The floor at zero is applied on return.
                double capped = Math.Min(row.Cap, row.A + row.B * (duration - row.Anchor));
                if (evidence is not null)
                {
                    string prefix = $"{regime} / {treatment} / CQS {cqs}";
                    string source = row.Source + "; " + row.Rule + "; table row selected in the calculation";
                    evidence.Input(prefix + " selected CQS", cqs, "category", source);
                    string fromNode = evidence.Input(prefix + " band from", row.DurationFrom, "years", source);
                    // An infinite DurationTo marks an open-ended band. It gets a flag node instead
                    // of a "band to" node.
                    bool unboundedBand = double.IsPositiveInfinity(row.DurationTo);
                    string? toNode = unboundedBand ? null : evidence.Input(prefix + " band to", row.DurationTo, "years", source);
                    if (unboundedBand)
                        evidence.Input(prefix + " upper band is unbounded", 1, "flag", source);
                    string aNode = evidence.Input(prefix + " A", row.A, "fraction", source);
                    string bNode = evidence.Input(prefix + " B", row.B, "fraction per year", source);
                    string anchorNode = evidence.Input(prefix + " anchor", row.Anchor, "years", source);
                    string capNode = evidence.Input(prefix + " cap", row.Cap, "fraction", source);
                    string rawNode = evidence.Step(prefix + " A + B × (duration - anchor)", row.A + row.B * (duration - row.Anchor), "{0}+{1}*({2}-{3})", [aNode, bNode, durationNode!, anchorNode], "fraction", "Calculation step");
                    // The spreadsheet formulas repeat the band test and the cap and floor, so the
                    // workpaper shows "n/a" if the duration falls outside the recorded band.
                    evidence.Outputs["Lookup"] = unboundedBand
                        ? evidence.Step(prefix + " bounded stress", Math.Max(0, capped), "IF({0}>={1},MAX(0,MIN({2},{3})),\"n/a\")", [durationNode!, fromNode, capNode, rawNode], "fraction", "The band has no upper limit. The table row selection is fixed.")
                        : evidence.Step(prefix + " bounded stress", Math.Max(0, capped), "IF(AND({0}>={1},{0}<={2}+0.000000001),MAX(0,MIN({3},{4})),\"n/a\")", [durationNode!, fromNode, toNode!, capNode, rawNode], "fraction", "The duration band is fixed. A duration outside it needs a different table row.");
                }
                return (Math.Max(0, capped), row.Rule);
            }
        }
        // This is reached when the duration falls in a gap between bands or beyond the last band.
        MissingRow(evidence, treatment, cqs);
        return (0, "No matching regulatory row");
    }

    /// <summary>Show when a treatment and CQS produced no usable table row, instead of silently using zero.</summary>
    private static void MissingRow(CalculationWorkpaper? evidence, string treatment, int cqs)
    {
        // The zero is recorded as a visible input so the workpaper shows the missing row.
        if (evidence is not null)
            evidence.Outputs["Lookup"] = evidence.Input("No matching regulatory row — factor zero", 0, "fraction", $"No table row for {treatment} / CQS {cqs}, so the factor is zero. This is a missing row, not an exemption.");
    }

    /// <summary>
    /// No workpaper is passed, so nothing is recorded, and the computed stress is discarded.
    /// </summary>
    private string FindRule(Regime regime, string treatment, int cqs, double duration) => Lookup(regime, treatment, cqs, duration).Rule;

    /// <summary>
    /// Picks the table CQS for a treatment. Unrated tables use 9, and rated tables cap the CQS. For
    /// example, a Senior STS securitisation at CQS 6 reads the CQS 5 table, and unmatched
    /// treatments also cap at 5.
    /// </summary>
    private static int MappedCqs(string treatment, int cqs) => NormalizeTreatment(treatment) switch
    {
        "UNRATED UNCOLLATERALISED" or "UNRATED COLLATERALISED" or "UNRATED INSURER - MCR FAILED" or
        "SENIOR STS SECURITISATION UNRATED" or "NON-SENIOR STS SECURITISATION UNRATED" or "OTHER SECURITISATION UNRATED" => 9,
        "REGIONAL/LOCAL AUTHORITY (CQS2 TABLE)" => 2,
        "QUALIFYING INFRASTRUCTURE PROJECT UNRATED" or "QUALIFYING INFRASTRUCTURE CORPORATE UNRATED" => 3,
        "ZERO-RATED SOVEREIGN/PUBLIC-SECTOR EXPOSURE" or "QUALIFYING RESIDENTIAL MORTGAGE" => 0,
        "COVERED BOND" => Math.Min(cqs, 1),
        "QUALIFYING INFRASTRUCTURE PROJECT" or "QUALIFYING INFRASTRUCTURE CORPORATE" => Math.Min(cqs, 3),
        "SENIOR STS SECURITISATION" or "NON-SENIOR STS SECURITISATION" => Math.Min(cqs, 5),
        "RESECURITISATION RATED" or "NON-SENIOR NON-STS SECURITISATION" or "SENIOR NON-STS SECURITISATION" => Math.Min(cqs, 6),
        _ => Math.Min(cqs, 5)
    };

    /// <summary>
    /// Reads the regular rated CQS 1 to 5 stresses at the same duration and interpolates between
    /// them by solvency ratio.
    /// </summary>
    private double InsurerMappedStress(AssetInput asset, Regime regime, double duration, double solvencyRatio,
        CalculationWorkpaper? evidence = null, string? durationNode = null)
    {
        // Each Outputs["Lookup"] id is copied immediately, because the next Lookup replaces it.
        double cqs1 = Lookup(regime, "Regular rated bond/loan", 1, duration, evidence, durationNode).Stress;
        string? cqs1Text = evidence?.Outputs["Lookup"];
        double cqs2 = Lookup(regime, "Regular rated bond/loan", 2, duration, evidence, durationNode).Stress;
        string? cqs2Text = evidence?.Outputs["Lookup"];
        double cqs3 = Lookup(regime, "Regular rated bond/loan", 3, duration, evidence, durationNode).Stress;
        string? cqs3Text = evidence?.Outputs["Lookup"];
        double cqs4 = Lookup(regime, "Regular rated bond/loan", 4, duration, evidence, durationNode).Stress;
        string? cqs4Text = evidence?.Outputs["Lookup"];
        double cqs5 = Lookup(regime, "Regular rated bond/loan", 5, duration, evidence, durationNode).Stress;
        string? cqs5Text = evidence?.Outputs["Lookup"];
        double ratio = solvencyRatio;
        if (evidence is not null)
        {
            string ratioInput = evidence.Input("Counterparty solvency ratio used", ratio, "multiplier", "Solvency-ratio mapping; an equivalent third-country insurer uses 1.0.");
            // This value exists only for the workpaper. It repeats the return logic below, so the
            // two must be changed together.
            double mapped = ratio >= 1.96 ? cqs1 : ratio >= 1.75 ? Lerp(1.75, cqs2, 1.96, cqs1, ratio) :
                ratio >= 1.22 ? Lerp(1.22, cqs3, 1.75, cqs2, ratio) : ratio >= 0.95 ? Lerp(0.95, cqs4, 1.22, cqs3, ratio) :
                ratio >= 0.75 ? Lerp(0.75, cqs5, 0.95, cqs4, ratio) : cqs5;
            evidence.Outputs["Stress"] = evidence.Step("Solvency-ratio interpolation stress", mapped, "IF({0}>=1.96,{1},IF({0}>=1.75,{2}+({1}-{2})*({0}-1.75)/(1.96-1.75),IF({0}>=1.22,{3}+({2}-{3})*({0}-1.22)/(1.75-1.22),IF({0}>=0.95,{4}+({3}-{4})*({0}-0.95)/(1.22-0.95),IF({0}>=0.75,{5}+({4}-{5})*({0}-0.75)/(0.95-0.75),{5})))))", [ratioInput, cqs1Text!, cqs2Text!, cqs3Text!, cqs4Text!, cqs5Text!], "fraction", "Calculation step");
        }
        // Breakpoints 1.96, 1.75, 1.22, 0.95 and 0.75 map to CQS 1 through 5. For example, a ratio
        // of 1.5 gives Lerp(1.22, cqs3, 1.75, cqs2, 1.5), and anything below 0.75 takes the CQS 5
        // stress.
        if (ratio >= 1.96) return cqs1;
        if (ratio >= 1.75) return Lerp(1.75, cqs2, 1.96, cqs1, ratio);
        if (ratio >= 1.22) return Lerp(1.22, cqs3, 1.75, cqs2, ratio);
        if (ratio >= 0.95) return Lerp(0.95, cqs4, 1.22, cqs3, ratio);
        if (ratio >= 0.75) return Lerp(0.75, cqs5, 0.95, cqs4, ratio);
        return cqs5;
    }

    /// <summary>
    /// Every caller passes distinct x0 and x1, so the division is never by zero.
    /// </summary>
    private static double Lerp(double x0, double y0, double x1, double y1, double x) => y0 + (y1 - y0) * (x - x0) / (x1 - x0);

    /// <summary>
    /// A null treatment normalises to an empty string instead of throwing.
    /// </summary>
    private static string NormalizeTreatment(string treatment) => (treatment ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// The record struct's value equality lets equal regime, normalised treatment and CQS
    /// combinations hit the same dictionary entry.
    /// </summary>
    private readonly record struct SpreadKey(Regime Regime, string Treatment, int Cqs);
}
