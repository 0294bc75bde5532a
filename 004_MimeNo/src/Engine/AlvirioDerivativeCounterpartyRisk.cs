using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// One row of the Art 192 default-risk module: a counterparty aggregate and its loss-given-default.
/// </summary>
public sealed class AlvirioDerivativeCounterpartyExposure
{
    public string Counterparty { get; set; } = "";
    /// <summary>Derivative IDs in the netting set, for the audit trail.</summary>
    public List<string> DerivativeIds { get; set; } = new();
    public double ProbabilityOfDefault { get; set; }
    public double DerivativeValue { get; set; }
    public double RiskMitigatingEffect { get; set; }
    public double CollateralValue { get; set; }
    public double LossGivenDefault { get; set; }
    /// <summary>Semicolon-joined distinct netting sets.</summary>
    public string NettingSets { get; set; } = "";
    /// <summary>CQS 0..CQS 6, "Unrated institution" or "Unrated" — the counterparty credit quality actually used.</summary>
    public string CreditQuality { get; set; } = "";
    /// <summary>Where that credit quality came from: ALVIRIO_CounterpartyCqs, an ICS credit rating category, or none.</summary>
    public string CreditQualitySource { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// The counterparty default-risk module for derivative positions — Art 192.
///
/// RM_fin is max(SCR_Mkt without the set's derivatives − SCR_Mkt, 0), computed per
/// (netting set, treatment) group of each counterparty.
/// </summary>
public static class AlvirioDerivativeCounterpartyRisk
{
    public const string ClearedClient = "Cleared client, Art 192a(1)";
    public const string ClearedClientJoint = "Cleared client, Art 192a(2)";
    public const string BilateralEmir = "Bilateral, EMIR Art 11";
    public const string Bilateral = "Bilateral";
    public const string UnratedInstitution = "Unrated institution";
    public const string Unrated = "Unrated";

    public static bool Enabled(RunModel run) =>
        (run.ScalarParameters.FirstOrDefault(
             p => p.Regime == run.Regime && p.Name.Equals("DerivativeCounterpartyFromTrades",
                 StringComparison.OrdinalIgnoreCase))?.Value ?? 1.0) >= .5;

    /// <summary>
    /// Module fires iff enabled AND at least one derivative trade exists that is not a
    /// synthetic FX overlay.
    /// </summary>
    public static bool Applies(RunModel run) =>
        Enabled(run) && run.Derivatives.Any(d => !d.Id.StartsWith("FXOVL_SYNTH_", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Art 192(3) paragraph applicable to a trade. Explicit settable value wins; otherwise
    /// central-clearing and exchange-traded flags drive the paragraph. The default for a
    /// bilateral trade is 192(3b) — EMIR Art 11 risk-mitigation techniques.
    /// </summary>
    public static string Treatment(DerivativeInput d)
    {
        if (TryNormalizeTreatment(d.SolvencyIiLgdTreatment, out var explicitTreatment))
            return explicitTreatment;
        // Without an explicit label, exchange-traded trades are treated as centrally cleared under
        // 192a(1).
        return d.BroaderTerms.CentrallyCleared || d.BroaderTerms.ExchangeTraded ? ClearedClient : BilateralEmir;
    }

    /// <summary>Lenient parse of an explicit treatment label (display name or paragraph token).</summary>
    public static bool TryNormalizeTreatment(string? text, out string treatment)
    {
        var t = (text ?? "").Trim();
        treatment = "";
        if (t.Length == 0) return false;
        // Spaces are removed before matching, so "Art 192a (2)" and "art192a(2)" both normalise to
        // the joint cleared treatment.
        var n = t.ToLowerInvariant().Replace(" ", "");
        // Order matters: "192a(2)" contains "192a", so the joint test must run before the general
        // cleared test; "(3a)" likewise precedes "(3)".
        if (n.Contains("192a(2)") || n.Contains("(3a)")) treatment = ClearedClientJoint;
        else if (n.Contains("192a") || n.Contains("cleared") || n == "(3)") treatment = ClearedClient;
        else if (n.Contains("emir") || n.Contains("(3b)")) treatment = BilateralEmir;
        else if (n.StartsWith("bilateral", StringComparison.Ordinal) || n.Contains("(3c)")) treatment = Bilateral;
        return treatment.Length > 0;
    }

    /// <summary>Every valid treatment label, in display order.</summary>
    public static IReadOnlyList<string> Treatments { get; } =
        [BilateralEmir, Bilateral, ClearedClient, ClearedClientJoint];

    /// <summary>The Art 192 paragraph a treatment falls under.</summary>
    public static string Paragraph(string treatment) => treatment switch
    {
        ClearedClient => "Art 192(3)",
        ClearedClientJoint => "Art 192(3a)",
        BilateralEmir => "Art 192(3b)",
        _ => "Art 192(3c)"
    };

    /// <summary>
    /// The "full credit" election: collateral credit at a factor of 1.0 instead of the
    /// treatment's own factor.
    /// </summary>
    public static bool FullCollateralCredit(DerivativeInput d) => d.SolvencyIiCollateralFullCredit ?? false;

    /// <summary>
    /// The collateral factor: Art 192(3) 0.18; Art 192(3a) 0.16; otherwise 0.90; 1.0 under a
    /// full-credit election.
    /// </summary>
    public static double CollateralFactor(string treatment, bool fullCredit) => fullCredit ? 1.0 :
        treatment == ClearedClient ? 0.18 : treatment == ClearedClientJoint ? 0.16 : 0.90;

    /// <summary>Art 192(3)/(3a)/(3b)/(3c) loss-given-default, floored at zero.</summary>
    public static double LossGivenDefault(string treatment, double derivative, double riskMitigating,
        double collateralValue, double riskAdjustedCollateral, double factor) => treatment switch
        {
            // 192(3): max(0.18 × (derivative exposure + 0.5 × RM_fin) − 0.5 × factor × collateral, 0)
            ClearedClient => Math.Max((0.18 * (derivative + 0.5 * riskMitigating)) - (0.5 * factor * collateralValue), 0),
            // 192(3a): 0.16, otherwise identical
            ClearedClientJoint => Math.Max((0.16 * (derivative + 0.5 * riskMitigating)) - (0.5 * factor * collateralValue), 0),
            // 192(3b): max(0.9 × (derivative exposure + 0.5 × RM_fin) − 0.5 × factor × collateral, 0)
            BilateralEmir => Math.Max((0.9 * (derivative + 0.5 * riskMitigating)) - (0.5 * factor * collateralValue), 0),
            // 192(3c): max(0.9 × (derivative exposure + RM_fin) − factor × risk-adjusted collateral, 0)
            _ => Math.Max((0.9 * (derivative + riskMitigating)) - (factor * riskAdjustedCollateral), 0)
        };

    /// <summary>
    /// Counterparty credit quality: ALVIRIO_CounterpartyCqs wins; otherwise derived from the
    /// derivative's ICS credit rating category (1..7 → CQS 0..CQS 6). No rating at all is
    /// treated as an unrated credit institution (Art 199(7)).
    /// </summary>
    public static (string Quality, int? Cqs, string Source) CreditQuality(DerivativeInput d)
    {
        // The explicit CQS text is trimmed here without a null check, unlike the parse below,
        // which tolerates null.
        if (TryNormalizeCreditQuality(d.SolvencyIiCounterpartyCqs.Trim(), out var label, out var cqs))
            return (label, cqs, "ALVIRIO_CounterpartyCqs");
        if (d.IcsCredit?.RatingCategory is { } r && r is >= 1 and <= 7)
        {
            // ICS categories are one-based: category 1 gives CQS 0 and category 7 gives CQS 6.
            // Anything outside 1..7 falls through to unrated.
            int c = r - 1;
            return ($"CQS {c}", c, $"ICS rating category {r}");
        }
        return (UnratedInstitution, null, "No counterparty rating: an unrated credit institution (Art 199(7))");
    }

    /// <summary>
    /// Parse "CQS 0".."CQS 6", a bare 0..6, an institution/bank label, or "unrated"/"nr".
    /// The stored label always says which branch applied, so an unrated institution
    /// is distinguishable — on screen, in exports and in validation.
    /// </summary>
    public static bool TryNormalizeCreditQuality(string? text, out string label, out int? cqs)
    {
        var t = (text ?? "").Trim();
        label = ""; cqs = null;
        if (t.Length == 0) return false;
        // "CQS" is stripped before parsing, so "cqs 3", "CQS3" and "3" all give CQS 3; numbers
        // outside 0..6 fall through to the label checks.
        if (int.TryParse(t.ToUpperInvariant().Replace("CQS", "").Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n is >= 0 and <= 6)
        {
            cqs = n; label = $"CQS {n}"; return true;
        }
        var lower = t.ToLowerInvariant();
        // Any text mentioning institution or bank, including "unrated bank", maps to the
        // unrated-institution label, checked before plain "unrated".
        if (lower.Contains("institution") || lower.Contains("bank"))
        {
            label = UnratedInstitution; return true;
        }
        if (lower.StartsWith("unrated", StringComparison.Ordinal) || lower == "nr")
        {
            label = Unrated; return true;
        }
        return false;
    }

    /// <summary>
    /// Lower is more authoritative: 0 for explicit CQS, 1 for an ICS rating, 2 for no rating.
    /// </summary>
    static int SourceOrder(string source) =>
        source == "ALVIRIO_CounterpartyCqs" ? 0 : source.StartsWith("ICS", StringComparison.Ordinal) ? 1 : 2;

    /// <summary>
    /// Aggregate by counterparty. Within a counterparty, derivatives are grouped by their
    /// (netting set, treatment) pair, and each group gets its own RM_fin, collateral and LGD.
    /// </summary>
    public static List<AlvirioDerivativeCounterpartyExposure> Exposures(RunModel run, IReadOnlyList<DerivativeResult> results,
        double marketScr, Func<IReadOnlySet<string>, double> marketScrWithout, Func<int, double> probabilityOfDefault)
    {
        // PD lookup: a numeric CQS goes to the supplied curve; with no CQS, an unrated institution
        // gets 0.005 and any other unrated counterparty 0.042.
        double Pd((string Quality, int? Cqs, string Source) q) =>
            q.Cqs is { } c ? probabilityOfDefault(c) : q.Quality == UnratedInstitution ? 0.005 : 0.042;

        // Results are keyed case-insensitively and the first of any duplicate IDs wins, so
        // duplicates cannot throw here.
        var resultById = results.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Synthetic FX overlay trades and trades without a result are left out; Applies uses the
        // same prefix test.
        var cp = run.Derivatives.Where(d => resultById.ContainsKey(d.Id) && !d.Id.StartsWith("FXOVL_SYNTH_", StringComparison.OrdinalIgnoreCase)).ToList();
        var rows = new List<AlvirioDerivativeCounterpartyExposure>();
        // A blank counterparty falls back to the trade ID, so unnamed trades never net with each
        // other; names match ignoring case after trimming.
        foreach (var g in cp.GroupBy(d => string.IsNullOrWhiteSpace(d.Counterparty) ? d.Id : d.Counterparty.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var e = new AlvirioDerivativeCounterpartyExposure { Counterparty = g.Key };
            var sets = new List<string>();
            // Per (netting set, treatment) within this counterparty — the same set
            // names mean different things at different counterparties.
            foreach (var ns in g.GroupBy(d => (set: string.IsNullOrWhiteSpace(d.SolvencyIiNettingSet) ? "" : d.SolvencyIiNettingSet.Trim().ToUpperInvariant(), treatment: Treatment(d))))
            {
                // RM_fin: the set's modulus-of-change in SCR_Mkt, counted once per (netting set, treatment).
                var ids = ns.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                double derivativeValue = ns.Sum(d => resultById[d.Id].BaseValue);
                // Each group is charged its own RM_fin: SCR_Mkt recomputed without only this
                // group's trades, minus the full SCR_Mkt, floored at zero so a set that raises
                // market risk gives no negative relief.
                double rmFin = Math.Max(0, marketScrWithout(ids) - marketScr);
                // An explicit ALVIRIO collateral value takes precedence over the ICS base collateral;
                // with neither, the trade contributes zero.
                double collateral = ns.Sum(d => d.SolvencyIiCollateralValue ?? d.IcsCredit?.CollateralValueBase ?? 0);
                // Haircuts are clamped to 0..1, so a haircut of 1.3 zeroes that trade's collateral
                // rather than making it negative. Only the 192(3c) branch uses this sum.
                double riskAdjustedCollateral = ns.Sum(d => (d.SolvencyIiCollateralValue ?? d.IcsCredit?.CollateralValueBase ?? 0)
                                                            * (1 - Math.Clamp(d.IcsCredit?.CollateralHaircut ?? 0, 0, 1)));
                // The full-credit factor of 1.0 applies only if every trade in the group elects
                // it; one trade without the election drops the whole group to the treatment's
                // factor.
                bool fullCredit = ns.All(FullCollateralCredit);
                double factor = CollateralFactor(ns.Key.treatment, fullCredit);
                double lgd = LossGivenDefault(ns.Key.treatment, derivativeValue, rmFin, collateral, riskAdjustedCollateral, factor);
                e.DerivativeIds.AddRange(ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                // Counterparty totals are plain sums over groups, so the counterparty LGD is the
                // sum of per-group LGDs, each already floored at zero.
                e.DerivativeValue += derivativeValue; e.RiskMitigatingEffect += rmFin;
                e.CollateralValue += collateral; e.LossGivenDefault += lgd;
                // Invariant culture keeps thousands separators and the percent format identical
                // across machines in the audit note.
                sets.Add(string.Create(CultureInfo.InvariantCulture, $"{string.Join(", ", ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))} ({Paragraph(ns.Key.treatment)}, {ns.Key.treatment}): value {derivativeValue:N0}, RM_fin {rmFin:N0}, collateral {collateral:N0} at {factor:P0}, LGD {lgd:N0}"));
            }
            // Counterparty quality: the most authoritative source wins (explicit CQS, then ICS
            // rating, then none); among those, the quality with the highest default probability.
            var qualities = g.Select(CreditQuality).ToList();
            // Source rank is fixed first, so a single explicit ALVIRIO_CounterpartyCqs on any trade
            // overrides ICS ratings on the counterparty's other trades, even if those imply a
            // higher PD.
            int best = qualities.Min(q => SourceOrder(q.Source));
            // Within the winning source, the worst quality is kept: e.g. CQS 2 and CQS 4 from the
            // same source resolve to whichever the curve gives the higher PD.
            var chosen = qualities.Where(q => SourceOrder(q.Source) == best).OrderByDescending(Pd).First();
            var (quality, _, source) = chosen;
            e.CreditQuality = quality; e.CreditQualitySource = source;
            e.ProbabilityOfDefault = Pd(chosen);
            e.NettingSets = string.Join("; ", sets);
            e.Note = $"{e.NettingSets}. PD {e.ProbabilityOfDefault.ToString("0.###%", CultureInfo.InvariantCulture)} ({quality}; {source}).";
            rows.Add(e);
        }
        return rows;
    }
}
