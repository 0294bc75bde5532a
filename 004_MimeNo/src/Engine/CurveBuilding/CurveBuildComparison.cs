/*
 * Compares each regime's built yield curves with the curves the user supplied and the curves the
 * run actually uses, and gathers the messages a reader needs about those builds. Curves walks
 * Solvency II, ICS, Bermuda and then the other regulatory builds; each per-regime method groups
 * three point sets (supplied, run-effective, built) by the same normalized key so lookups line up,
 * then passes each built group to Build. Build samples the three curves on the fixed Tenors grid
 * with linear interpolation and flat ends. Checks assembles build status, rejected supplied
 * points, applied notes and the calculation notes copied under lock by CalculationNotes.
 */
using System.Globalization;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding;

public static class CurveBuildComparison
{
    /// <summary>
    /// Regimes are appended in a fixed order (Solvency II, ICS, Bermuda, then the remaining
    /// regulatory builds), and a regime whose build has no result contributes nothing; a run with
    /// no CurveBuild gives an empty list.
    /// </summary>
    public static IReadOnlyList<CurveBuildCurveComparison> Curves(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var all = new List<CurveBuildCurveComparison>();
        CurveBuildOutcome? solvency = run.CurveBuild?.SolvencyII.Result;
        if (solvency is not null)
            all.AddRange(SolvencyIiCurves(run, solvency));
        CurveBuildOutcome? ics = run.CurveBuild?.Ics.Result;
        if (ics is not null)
            all.AddRange(IcsCurves(run, ics));
        CurveBuildOutcome? sg = run.CurveBuild?.Bermuda.Result;
        if (sg is not null)
            all.AddRange(BermudaCurves(run, sg));
        // Bermuda is filtered out here because BermudaCurves has already produced its rows with
        // its own (currency, scenario) key; without the filter every Bermuda curve would appear
        // twice.
        foreach (RegulatoryCurveBuildInputs input in run.CurveBuild?.AllRegulatory()
            .Where(i => i.Regime != CurveBuildRegime.Bermuda)
            ?? Array.Empty<RegulatoryCurveBuildInputs>())
        {
            CurveBuildOutcome? result = input.Result;
            if (result is not null)
                all.AddRange(RegimeCurves(run, input.Regime, result));
        }
        return all;
    }

    // The Bermuda curves, compared per (currency, scenario).
    private static IEnumerable<CurveBuildCurveComparison> BermudaCurves(RunModel run, CurveBuildOutcome result)
    {
        // All three dictionaries and the loop use the same key, uppercased trimmed currency plus
        // normalized scenario, so a supplied "usd" point matches a built "USD" curve.
        IReadOnlyList<BermudaCurvePoint> ownPoints = CurveBuildSelection.OwnBermudaCurves(run);
        Dictionary<(string Currency, string Scenario), List<(double Tenor, double Rate)>> own = ownPoints
            .GroupBy(p => (N(p.Currency), BermudaCurveScenarios.Normalize(p.Scenario)))
            .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        // A null BermudaCurves collection is treated as empty, which leaves every used curve null
        // rather than throwing.
        Dictionary<(string Currency, string Scenario), List<(double Tenor, double Rate)>> effective = (run.BermudaCurves
            ?? new System.Collections.ObjectModel.ObservableCollection<BermudaCurvePoint>())
            .GroupBy(p => (N(p.Currency), BermudaCurveScenarios.Normalize(p.Scenario)))
            .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        // The covered set holds the keys the applied build replaced; membership alone decides
        // whether a row says "Built" or "Supplied".
        HashSet<(string Currency, string Scenario)> covered = run.CurveBuild?.Applied?.BermudaCovered?
            .Select(k => (N(k.Currency), BermudaCurveScenarios.Normalize(k.Scenario))).ToHashSet()
            ?? [];

        // Rows sort by currency, then by the scenario's position in BermudaCurveScenarios.All; a
        // scenario missing from that list gets index -1 and sorts first within its currency.
        foreach (var group in result.BermudaCurves.GroupBy(p => (N(p.Currency), BermudaCurveScenarios.Normalize(p.Scenario)))
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
            .ThenBy(g => Array.IndexOf(BermudaCurveScenarios.All.ToArray(), g.Key.Item2)))
        {
            // A missing key leaves supplied null, which Build reports as having no supplied curve.
            own.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? supplied);
            effective.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? used);
            string origin = covered.Contains(group.Key) ? "Built" : "Supplied";
            // The note is written only when nothing was supplied, and its ending depends on
            // whether the built curve replaced it.
            string note = supplied is null
                ? $"No supplied BMA curve of this key" + (origin == "Supplied" ? "." : "; the built curve is used.")
                : string.Empty;
            yield return Build("Bermuda", $"{group.Key.Item1} {group.Key.Item2}", origin, supplied,
                Nodes(group.Select(p => (p.TenorYears, p.Rate))), used, note);
        }
    }

    // One set of per-type, per-regime selectable curves.
    private static IEnumerable<CurveBuildCurveComparison> RegimeCurves(RunModel run, CurveBuildRegime regime,
        CurveBuildOutcome result)
    {
        // Points are filtered to this regime before grouping, and the regime name is also part of
        // each key, so curves of another regime never match.
        string name = CurveBuildSelection.RegimeName(regime);
        IEnumerable<RegimeCurvePoint> ownPoints = CurveBuildSelection.OwnRegimeCurves(run)
            .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == name);
        Dictionary<(string Regime, string Key, string Type), List<(double Tenor, double Rate)>> own = ownPoints
            .GroupBy(p => (RegimeCurveRegimes.Normalize(p.Regime), RegimeCurveSet.NormalizeKey(p.Regime, p.Key),
                RegimeCurveTypes.Normalize(p.Regime, p.CurveType)))
            .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        Dictionary<(string Regime, string Key, string Type), List<(double Tenor, double Rate)>> effective = (run.RegimeCurves
            ?? new System.Collections.ObjectModel.ObservableCollection<RegimeCurvePoint>())
            .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == name)
            .GroupBy(p => (RegimeCurveRegimes.Normalize(p.Regime), RegimeCurveSet.NormalizeKey(p.Regime, p.Key),
                RegimeCurveTypes.Normalize(p.Regime, p.CurveType)))
            .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        HashSet<(string Regime, string Key, string Type)> covered = run.CurveBuild?.Applied?.RegimeCovered?
            .Select(k => (RegimeCurveRegimes.Normalize(k.Regime), RegimeCurveSet.NormalizeKey(k.Regime, k.Key),
                RegimeCurveTypes.Normalize(k.Regime, k.CurveType))).ToHashSet()
            ?? [];

        // Rows sort ordinally by key and then by curve type.
        foreach (var group in result.RegimeCurves
            .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == name)
            .GroupBy(p => (RegimeCurveRegimes.Normalize(p.Regime), RegimeCurveSet.NormalizeKey(p.Regime, p.Key),
                RegimeCurveTypes.Normalize(p.Regime, p.CurveType)))
            .OrderBy(g => g.Key.Item2, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item3, StringComparer.Ordinal))
        {
            own.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? supplied);
            effective.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? used);
            string origin = covered.Contains(group.Key) ? "Built" : "Supplied";
            // The text names what the calculation falls back to and appears only in a note for a
            // supplied-origin key with no supplied curve. Arms are tried in order, so each
            // type-specific arm must precede its regime-wide arm; for example, a LICAT "Spread"
            // curve matches the first arm, any other LICAT type the second. The discard arm covers
            // every regime not listed.
            string calculation = regime switch
            {
                CurveBuildRegime.Licat when group.Key.Item3 == "Spread" => "the Regions IndexSpreadBp",
                CurveBuildRegime.Licat or CurveBuildRegime.Mct => "the run's risk-free curve",
                CurveBuildRegime.Cross when group.Key.Item3 is "AdverseUp" or "AdverseDown" =>
                    "the base curve × (1 + the Annex 3 stresses) plus the premium",
                CurveBuildRegime.Cross when group.Key.Item3 == "Valuation" =>
                    "the C-ROSS discount curve (else the run's risk-free curve)",
                CurveBuildRegime.Cross => "the run's risk-free curve",
                CurveBuildRegime.Lagic when group.Key.Item3 == "Discount" =>
                    "the risk-free curve plus the IlliquidityPremium item (else no premium)",
                CurveBuildRegime.Lagic => "the run's risk-free curve",
                CurveBuildRegime.HkRbc when group.Key.Item3 is "AdverseUp" or "AdverseDown" =>
                    "the r.47 relative shocks on the risk-free curve (at most 200 bp, none on rates at or below zero)",
                CurveBuildRegime.HkRbc => "the run's risk-free curve",
                CurveBuildRegime.SgRbc when group.Key.Item3 is "AdverseUp" or "AdverseDown" =>
                    "the Table 4E adjustments on the risk-free curve (at most 200 bp, none on rates at or below zero)",
                CurveBuildRegime.SgRbc => "the run's risk-free curve",
                CurveBuildRegime.Sst => "FINMA's built-in curve at 31 December 2025 (JPY: the USD curve)",
                CurveBuildRegime.Sam when group.Key.Item3 == "Real" => "the nominal curve less the ExpectedInflation item",
                CurveBuildRegime.Sam => "the run's risk-free curve",
                _ => "the best estimate × (1 + ReserveMarginOverBel)",
            };
            string note = supplied is null
                ? $"No supplied {CurveSources.RegimeLabel(regime)} curve of this key" +
                  (origin == "Supplied" ? $"; the calculation uses {calculation}." : "; the built curve is used.")
                : string.Empty;
            yield return Build(CurveSources.RegimeLabel(regime), $"{group.Key.Item2} {group.Key.Item3}", origin,
                supplied, Nodes(group.Select(p => (p.TenorYears, p.Rate))), used, note);
        }
    }

    private static IEnumerable<CurveBuildCurveComparison> SolvencyIiCurves(RunModel run, CurveBuildOutcome result)
    {
        // Solvency II keys carry the Regime enum value as the curve basis and have no covered set;
        // the origin comes from the build's source and the run's basis instead.
        var ownPoints = CurveBuildSelection.OwnCurves(run);
        Dictionary<(Regime Regime, string Currency, CurveType Type, CurveScenario Scenario), List<(double Tenor, double Rate)>> ownByKey =
            ownPoints.GroupBy(p => (p.Regime, N(p.Currency), p.CurveType, p.Scenario))
                .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        Dictionary<(Regime Regime, string Currency, CurveType Type, CurveScenario Scenario), List<(double Tenor, double Rate)>> effectiveByKey =
            run.Curves.GroupBy(p => (p.Regime, N(p.Currency), p.CurveType, p.Scenario))
                .ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));

        // CurveBuild is known to be non-null here because Curves calls this method only after
        // reading a non-null SolvencyII result.
        CurveSource source = run.CurveBuild!.SolvencyII.Source;
        foreach (var group in result.SolvencyIiCurves
            .GroupBy(p => (p.Regime, N(p.Currency), p.CurveType, p.Scenario))
            .OrderBy(g => g.Key.Item2, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item3)
            .ThenBy(g => g.Key.Item4))
        {
            var built = Nodes(group.Select(p => (p.TenorYears, p.Rate)));
            ownByKey.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? supplied);
            effectiveByKey.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? used);
            // Three cases: a build whose source is Supplied shows "Supplied"; a built curve of a
            // basis other than the run's is "Not used"; otherwise CurveBuildSelection decides for
            // the key.
            string origin = source == CurveSource.Supplied
                ? "Supplied"
                : group.Key.Item1 != run.Regime
                    ? $"Not used (curve basis {group.Key.Item1})"
                    : CurveBuildSelection.SolvencyIiOrigin(run, group.Key.Item1, group.Key.Item2, group.Key.Item3, group.Key.Item4);
            string note = source != CurveSource.Supplied && group.Key.Item1 != run.Regime
                ? $"The run uses the {run.Regime} curve basis."
                : supplied is null ? "No supplied curve of this key." : string.Empty;
            // The effective column takes the run's curves only for a built curve of the run's
            // basis; in every other case the supplied curve is shown as what the run uses.
            yield return Build("Solvency II", $"{group.Key.Item2} {group.Key.Item3} {group.Key.Item4}", origin, supplied, built,
                source != CurveSource.Supplied && group.Key.Item1 == run.Regime ? used : supplied, note);
        }
    }

    private static IEnumerable<CurveBuildCurveComparison> IcsCurves(RunModel run, CurveBuildOutcome result)
    {
        var ownPoints = CurveBuildSelection.OwnIcsCurves(run);
        // Supplied, effective and built ICS points all go through IcsKey, so the five-part keys
        // compare equal after normalization.
        Dictionary<(string Currency, IcsCurveType Type, IcsLiabilityBucket Bucket, string Set, string Basis), List<(double Tenor, double Rate)>> own =
            ownPoints.GroupBy(IcsKey).ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));
        Dictionary<(string Currency, IcsCurveType Type, IcsLiabilityBucket Bucket, string Set, string Basis), List<(double Tenor, double Rate)>> effective =
            (run.IcsCurves ?? new System.Collections.ObjectModel.ObservableCollection<IcsCurvePoint>())
            .GroupBy(IcsKey).ToDictionary(g => g.Key, g => Nodes(g.Select(p => (p.TenorYears, p.Rate))));
        // The covered keys are normalized inline exactly as IcsKey does, otherwise Contains would
        // miss keys that differ only in case or spelling of the basis.
        HashSet<(string Currency, IcsCurveType Type, IcsLiabilityBucket Bucket, string Set, string Basis)> covered =
            run.CurveBuild?.Applied?.IcsCovered?.Select(k => (N(k.Currency), k.CurveType, k.Bucket, IcsCurveSet.NormalizeId(k.CurveSetId), Basis(k.Basis))).ToHashSet() ?? [];
        // Order is currency, curve set, bucket, then curve type.
        foreach (var group in result.IcsCurves
            .GroupBy(IcsKey)
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item4, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item3).ThenBy(g => g.Key.Item2))
        {
            var built = Nodes(group.Select(p => (p.TenorYears, p.Rate)));
            own.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? supplied);
            effective.TryGetValue(group.Key, out List<(double Tenor, double Rate)>? used);
            string origin = covered.Contains(group.Key) ? "Built" : "Supplied";
            // An empty set id adds no label; any other set appears in brackets after the curve
            // name.
            string setLabel = group.Key.Item4.Length == 0 ? string.Empty : $" [{group.Key.Item4}]";
            // A basis that is the ICS curve itself gets no measure and the row is labelled "ICS";
            // any other basis is looked up so the row carries that measure's name.
            IcsBasis? measure = IcsBasis.IsIcsCurve(group.Key.Item5) ? null : IcsBasis.Find(group.Key.Item5);
            // Three endings: built keys just end the sentence, supplied keys under the ICS basis
            // say the calculation omits the curve, and other measures fall back to the ICS curve
            // of the same key.
            string note = supplied is null
                ? $"No supplied curve of this key{(origin != "Supplied" ? "." : measure is null ? "; the calculation omits it as before." : $"; {measure.Name} uses the ICS curve of this key.")}"
                : string.Empty;
            yield return Build(measure?.Name ?? "ICS", $"{group.Key.Item1} {group.Key.Item2} {group.Key.Item3}{setLabel}",
                origin, supplied, built, used, note);
        }
    }

    private static CurveBuildCurveComparison Build(string regime, string curve, string used,
        IReadOnlyList<(double Tenor, double Rate)>? own, List<(double Tenor, double Rate)> built,
        IReadOnlyList<(double Tenor, double Rate)>? effective, string note)
    {
        // The grid stops at the last built tenor, but never below one year; for a last tenor of 30
        // the rows are 1 through 30 (ten tenors), and an empty build gives only the one-year row.
        // The 1e-9 tolerance keeps a tenor just under a grid point, such as 29.9999999999, from
        // dropping that point.
        double lastBuilt = built.Count == 0 ? 0 : built[^1].Tenor;
        var tenors = Tenors.Where(t => t <= Math.Max(lastBuilt, 1) + 1e-9)
            .Select(t => new CurveBuildTenorComparison
            {
                TenorYears = t,
                Supplied = own is null ? null : Rate(own, t),
                Built = Rate(built, t),
                Used = effective is null ? null : Rate(effective, t),
            })
            .ToList();
        // The row with the largest absolute difference is kept; OrderByDescending is stable, so on
        // a tie the shortest tenor wins, and with no differences at all the result is null.
        var largest = tenors.Where(x => x.DifferenceBp is not null).OrderByDescending(x => Math.Abs(x.DifferenceBp!.Value)).FirstOrDefault();
        return new CurveBuildCurveComparison
        {
            Regime = regime,
            Curve = curve,
            Used = used,
            HasSuppliedCurve = own is not null,
            LargestDifferenceBp = largest?.DifferenceBp,
            LargestDifferenceTenor = largest?.TenorYears,
            SuppliedRate10Y = own is null ? null : Rate(own, 10),
            BuiltRate10Y = Rate(built, 10),
            Note = note,
            Tenors = tenors,
        };
    }

    public static IReadOnlyList<string> Checks(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);

        // Every build of the run is checked on its own: a build that is set to be used but has not run,
        // a build that found errors, a build of another date or in Illustrative mode, and its warnings.
        var checks = new List<string>();
        foreach (CurveBuildRegimeInputs input in run.CurveBuild?.All() ?? Array.Empty<CurveBuildRegimeInputs>())
        {
            // The label prefixes the build's own label where a result exists, so each message
            // names the regime and the build.
            string label = input.Label + ": " + (input.Result?.Label ?? "curve builder");

            // This covers a build selected for use that has not produced a result, and says
            // whether a data workbook is missing as well.
            if (input.Source != CurveSource.Supplied && input.Result is null)
                checks.Add(input.Label + ": the curves are set to be built, but there is no build yet" +
                           (input.HasData ? string.Empty : " and no curve data workbook is loaded") + "; the supplied curves are used.");

            if (input.Result is not null)
            {
                if (input.Result.HasErrors)
                    checks.Add(label + $": the build did not complete ({input.Result.Issues.Count(i => i.IsError)} error(s)); the supplied curves are used.");
                // The run's valuation date is compared by its Date part, so a time of day on the
                // run does not raise a false mismatch.
                if (input.Result.ValuationDate is { } date && date != run.ValuationDate.Date)
                    checks.Add(label + $" is dated {date:yyyy-MM-dd}; the run's valuation date is {run.ValuationDate:yyyy-MM-dd}.");
                if (input.Result.Mode.Equals("Illustrative", StringComparison.OrdinalIgnoreCase))
                    checks.Add(label + " was built from curve data in Illustrative mode.");

                // At most twelve warnings per build are listed, keeping one noisy build from
                // flooding the list.
                foreach (CurveBuildIssue issue in input.Result.Issues.Where(i => i.Severity == CurveBuildSeverity.Warning).Take(12))
                    checks.Add(label + ": " + issue.Message);
            }
        }

        // Supplied points the run does not use are reported once per group of curves, with at most
        // five distinct reasons.
        var rejected = CurveBuildSelection.OwnRegimeCurves(run)
            .Select(p => (Point: p, Problem: RegimeCurveSet.Problem(p)))
            .Where(x => x.Problem.Length > 0).ToList();
        // The count covers every rejected point, while the listed reasons are deduplicated after
        // formatting and cut to five.
        if (rejected.Count > 0)
            checks.Add($"LICAT, MCT and NAIC curves: {rejected.Count} supplied point(s) are not used and are not exported — " +
                       string.Join("; ", rejected.Select(x => $"{x.Point.Regime} {x.Point.Key} {x.Point.CurveType}: {x.Problem}").Distinct().Take(5)) + ".");
        // Bermuda points fail on a missing currency, a tenor not above zero or a missing rate, and
        // are reported only as a count.
        int unusableBermuda = CurveBuildSelection.OwnBermudaCurves(run).Count(p => !CurveBuildSelection.IsUsableBermudaPoint(p));
        if (unusableBermuda > 0)
            checks.Add($"Bermuda curves: {unusableBermuda} supplied point(s) without a currency, a tenor above zero or a rate are not used and are not exported.");

        // Applied notes come before calculation notes, after the build and rejection messages.
        checks.AddRange(run.CurveBuild?.Applied?.Notes ?? new List<string>());
        checks.AddRange(CalculationNotes(run));
        return checks;
    }

    /// <summary>
    /// The notes recorded on each build's inputs while values were calculated.
    /// </summary>
    public static IReadOnlyList<string> CalculationNotes(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var notes = new List<string>();
        foreach (CurveBuildRegimeInputs input in run.CurveBuild?.All() ?? Array.Empty<CurveBuildRegimeInputs>())
        {
            // The same list object is used as the lock, so the copy is not taken while another
            // holder of that lock is adding notes.
            lock (input.CalculationNotes)
                notes.AddRange(input.CalculationNotes);
        }
        return notes;
    }

    /// <summary>
    /// One key function serves the supplied, effective and built ICS sets so their groups line up.
    /// </summary>
    private static (string Currency, IcsCurveType Type, IcsLiabilityBucket Bucket, string Set, string Basis) IcsKey(IcsCurvePoint p) =>
        (N(p.Currency), p.CurveType, p.Bucket, IcsCurveSet.NormalizeId(p.CurveSetId), Basis(p.Basis));

    /// <summary>
    /// A basis the ICS basis table recognizes becomes its normalized key; anything else falls back
    /// to trimmed uppercase text.
    /// </summary>
    private static string Basis(string? basis) =>
        IcsBasis.NormalizeKey(basis) ?? N(basis);

    /// <summary>
    /// Null becomes an empty string, and " usd " becomes "USD".
    /// </summary>
    private static string N(string? currency) => (currency ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Non-finite tenors or rates are dropped, and for a repeated tenor the last point wins; for
    /// example (5, 0.02), (5, 0.025), (1, 0.01) becomes [(1, 0.01), (5, 0.025)].
    /// </summary>
    private static List<(double Tenor, double Rate)> Nodes(IEnumerable<(double Tenor, double Rate)> points) =>
        points.Where(p => double.IsFinite(p.Tenor) && double.IsFinite(p.Rate)).GroupBy(p => p.Tenor)
            .Select(g => g.Last()).OrderBy(p => p.Tenor).ToList();

    /// <summary>
    /// Expects nodes sorted by tenor, as Nodes returns them. With nodes (5, 2%) and (10, 3%), tenor
    /// 7 gives 2% + 1% × 2 / 5 = 2.4%, tenor 1 gives 2% and tenor 30 gives 3%; an empty list gives
    /// null.
    /// </summary>
    private static double? Rate(IReadOnlyList<(double Tenor, double Rate)> nodes, double tenor)
    {
        if (nodes.Count == 0) return null;
        if (tenor <= nodes[0].Tenor) return nodes[0].Rate;
        if (tenor >= nodes[^1].Tenor) return nodes[^1].Rate;
        for (int i = 1; i < nodes.Count; i++)
            if (tenor <= nodes[i].Tenor)
            {
                var (x0, r0) = nodes[i - 1];
                var (x1, r1) = nodes[i];
                // Two tenors closer than 1e-12 would divide by almost zero, so the right-hand rate
                // is taken instead.
                return x1 - x0 < 1e-12 ? r1 : r0 + (r1 - r0) * (tenor - x0) / (x1 - x0);
            }
        // Reached only when no bracket is found, for example with a NaN tenor, since every
        // comparison with NaN is false.
        return nodes[^1].Rate;
    }

    /// <summary>
    /// The comparison grid for every row; Build keeps only the tenors up to the last built tenor.
    /// </summary>
    public static readonly double[] Tenors = [1, 2, 3, 5, 7, 10, 15, 20, 25, 30, 40, 50, 60, 80, 100, 120, 150];

    /// <summary>
    /// Invariant culture with four decimals, so 0.0123 prints as "1.2300%"; a missing rate prints
    /// as a dash.
    /// </summary>
    internal static string Percent(double? rate) =>
        rate is { } value ? (value).ToString("0.0000%", CultureInfo.InvariantCulture) : "—";
}
