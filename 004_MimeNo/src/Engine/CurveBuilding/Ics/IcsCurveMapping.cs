using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// Maps a <see cref="IcsCurveBuild"/> onto the existing typed curve model:
/// <list type="bullet">
///   <item><description>
///     <b>Built curve sets</b> (<see cref="Series"/>): the general RFR curves per currency (Base, MR, LU,
///     LD), each portfolio's <see cref="IcsCurveType.Relevant"/> /
///     <see cref="IcsCurveType.RelevantPlus1Bp"/> curves from the sensitivity rows, and its bucket's
///     valuation, mean-reversion, up/down and NDSR up/down curves. A (currency, bucket) family whose
///     portfolios all agree on every rate is also emitted once as a portfolio-less set per curve type.
///   </description></item>
///   <item><description>
///     <b>Curve data rows</b> (<see cref="ToCurvePoints"/>) of those sets on the annual grid, and the
///     curve data preparations that blend in the run's market curve (<see cref="WithMarketQuotes"/>) or
///     drop currencies without market quotes (<see cref="WithoutUnquotedCurrencies"/>).
///   </description></item>
/// </list>
/// </summary>
public static class IcsCurveMapping
{
    /// <summary>
    /// The built series in a canonical order (currencies by code for the general sets, then the
    /// portfolio sets in portfolio order, then the collapsed per-type sets), so the same inputs
    /// materialize the same sets. Rows with an empty <c>CurveSetId</c> are the run's
    /// <b>shared general curves</b>. Empty when the build has errors or no curves.
    /// </summary>
    public static IReadOnlyList<IcsBuiltSeries> Series(IcsCurveBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        if (build.HasErrors || build.Curves.Count == 0)
            return [];
        // The hash is cut to 12 characters only to keep the source text short.
        var hash = build.CurveHash.Length > 12 ? build.CurveHash[..12] : build.CurveHash;
        var source = $"Curve builder (ICS {build.Version}); run {build.Run.S("id")}; hash {hash}";
        var result = new List<IcsBuiltSeries>();

        // The run's general RFR curve per currency: Base plus the mean-reversion, up and down
        // variants. General curve sets carry an empty CurveSetId (shared).
        foreach (var currency in build.Curves
            .Where(c => c.Bucket == "RFR" && c.Scenario == "Base")
            .Select(c => c.Currency).Distinct().OrderBy(x => x, StringComparer.Ordinal))
        {
            // The scenario order fixes the emission order Base, MR, LU, LD, which keeps the output
            // canonical for identical inputs.
            foreach (var (scenario, type) in new[]
            {
                ("Base", IcsCurveType.RFR),
                ("MR", IcsCurveType.RfrInterestMeanReversion),
                ("LU", IcsCurveType.RfrInterestUp),
                ("LD", IcsCurveType.RfrInterestDown),
            })
            {
                var points = build.Curves
                    .Where(c => c.Currency == currency && c.Bucket == "RFR" && c.Scenario == scenario)
                    .OrderBy(c => c.Time).ToArray();
                if (points.Length == 0)
                    continue;

                result.Add(FromCurve(string.Empty, currency, IcsLiabilityBucket.General,
                    type, points, source));
            }
        }

        if (build.Tables.TryGetValue("BucketAssessment", out var assessments) && assessments.Count > 0)
        {
            build.Tables.TryGetValue("SensitivityCurves", out var runSensitivity);
            foreach (var assessment in assessments.OrderBy(r => r.S("portfolioId"), StringComparer.Ordinal))
            {
                var portfolioId = assessment.S("portfolioId");
                var bucketText = assessment.S("effective");
                // Rows whose effective bucket does not parse are skipped silently, so that
                // portfolio gets no sets at all.
                if (!Enum.TryParse<IcsLiabilityBucket>(bucketText, true, out var bucket))
                    continue;

                var points = build.Curves.Where(c => c.PortfolioId == portfolioId).ToArray();
                if (points.Length == 0)
                    continue;

                // The portfolio's currency is taken from its first curve point; the code assumes
                // all of a portfolio's points share one currency.
                var currency = points[0].Currency;
                // Without a SensitivityCurves table no Relevant curves are emitted, but the
                // bucket's scenario curves still are.
                var runRows = (runSensitivity ?? [])
                    .Where(r => r.S("portfolioId") == portfolioId && r.S("scenario") == "Base")
                    .OrderBy(r => r.N("time")).ToArray();
                if (runRows.Length > 0)
                {
                    result.Add(FromRows(portfolioId, currency, bucket, IcsCurveType.Relevant,
                        runRows, "baseSpot", source));
                    result.Add(FromRows(portfolioId, currency, bucket, IcsCurveType.RelevantPlus1Bp,
                        runRows, "upSpot", source));
                }

                // The scenario curves of the portfolio's effective bucket.
                foreach (var (scenario, type) in new[]
                {
                    ("Base", IcsCurveType.Valuation),
                    ("MR", IcsCurveType.InterestMeanReversion),
                    ("LU", IcsCurveType.InterestUp),
                    ("LD", IcsCurveType.InterestDown),
                    ("NDSRUp", IcsCurveType.NdsrUp),
                    ("NDSRDown", IcsCurveType.NdsrDown),
                })
                {
                    // The bucket text from the assessment row is matched with case-sensitive ==,
                    // even though the enum parse above ignores case. A row saying "lr" parses but
                    // matches no curve whose Bucket is "LR".
                    var curve = points.Where(c => c.Bucket == bucketText && c.Scenario == scenario)
                        .OrderBy(c => c.Time).ToArray();
                    if (curve.Length == 0)
                        continue;

                    result.Add(FromCurve(portfolioId, currency, bucket, type, curve, source));
                }
            }
        }

        // When every curve type of a (currency, bucket) family has exactly one set per portfolio
        // and all of them carry the same rates, each type is also emitted once as a portfolio-less
        // set. The horizon is the run's maxTenor: curves agree exactly when they agree at every
        // tenor up to it.
        var horizon = build.Run.I("maxTenor", 1, int.MaxValue);
        // Only portfolio sets take part; the shared general sets have an empty CurveSetId and
        // would otherwise group with the portfolio sets of the same currency and bucket.
        foreach (var family in result.Where(s => s.CurveSetId.Length > 0)
            .GroupBy(s => (s.Currency, s.Bucket)).ToList())
        {
            var portfolios = family.Select(s => s.CurveSetId).Distinct(StringComparer.Ordinal).ToList();
            var byType = family.GroupBy(s => s.CurveType).ToList();
            // A family collapses only when every curve type has exactly one set per portfolio and
            // all match the first set up to the horizon. One missing type for one portfolio makes
            // the counts differ and keeps the whole family per-portfolio.
            if (byType.All(type =>
                {
                    var members = type.ToList();
                    return members.Count == portfolios.Count &&
                        members.Select(m => m.CurveSetId).Distinct(StringComparer.Ordinal).Count() ==
                        portfolios.Count &&
                        members.Skip(1).All(m => SameRates(members[0], m, horizon));
                }))
            {
                foreach (var type in byType)
                {
                    var cf = type.ToList();
                    // Each type is added at most once per (currency, bucket), so a set is never
                    // duplicated when the family is visited again.
                    if (!result.Any(r => r.CurveSetId.Length == 0 && r.Currency == family.Key.Currency &&
                        r.Bucket == family.Key.Bucket && r.CurveType == type.Key))
                        result.Add(new IcsBuiltSeries(string.Empty, family.Key.Currency, family.Key.Bucket,
                            type.Key, cf[0].Rates, cf[0].ApplicableThrough,
                            cf[0].Source + "; the same curve for portfolio(s) " +
                            string.Join(", ", cf.Select(m => m.CurveSetId))));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The built series rendered as curve data rows (<see cref="IcsCurvePoint"/> – one per integer
    /// tenor, in tenor order), dated at the run's valuation date when it parses.
    /// </summary>
    public static List<IcsCurvePoint> ToCurvePoints(IcsCurveBuild build)
    {
        // An unparseable or missing valuation date leaves AsOfDate null instead of failing.
        DateTime? asOf = DateTime.TryParseExact(build.Run.S("valuationDate"), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var valuation)
            ? valuation
            : null;
        var points = new List<IcsCurvePoint>();
        foreach (var series in Series(build))
        foreach (var (term, rate) in series.Rates.OrderBy(x => x.Key))
            points.Add(new IcsCurvePoint
            {
                Currency = series.Currency,
                CurveType = series.CurveType,
                Bucket = series.Bucket,
                CurveSetId = series.CurveSetId,
                TenorYears = term,
                Rate = rate,
                Source = series.Source,
                AsOfDate = asOf
            });
        return points;
    }

    /// <summary>True when two built curve sets carry the same rates at every integer tenor from 1 up
    /// to the horizon (a tenor missing on one side counts as different).</summary>
    public static bool SameRates(IcsBuiltSeries a, IcsBuiltSeries b, int horizon)
    {
        for (var t = 1; t <= horizon; t++)
        {
            var hasA = a.Rates.TryGetValue(t, out var ra);
            var hasB = b.Rates.TryGetValue(t, out var rb);
            // A tenor present on one side only makes the sets differ, even if every shared tenor
            // matches.
            if (hasA != hasB)
                return false;

            // A tolerance of 1e-12 treats rates as equal when they differ only by floating-point
            // noise. Anything larger, such as a 1bp shift of 1e-4, counts as a difference.
            if (hasA && Math.Abs(ra - rb) > 1e-12)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Collapses a built curve onto integer terms (annual grid). Points whose time is not
    /// essentially an integer are skipped.
    /// </summary>
    private static IcsBuiltSeries FromCurve(string portfolioId, string currency, IcsLiabilityBucket bucket,
        IcsCurveType type, IcsBuiltCurvePoint[] points, string source)
    {
        var rates = new SortedDictionary<int, double>();
        foreach (var p in points)
        {
            // Only times within 1e-9 of an integer land on the annual grid. For example,
            // 5.0000000001 becomes term 5, while 0.5 is dropped.
            var term = (int)Math.Round(p.Time);
            if (Math.Abs(p.Time - term) <= 1e-9)
                rates[term] = p.SpotAnnual;
        }

        // ApplicableThrough is the largest raw time, including off-grid points. A curve ending at
        // 50.5 reports 50.5 even though its last rate term is 50. points is never empty here,
        // because callers skip empty arrays before Max would throw.
        return new IcsBuiltSeries(portfolioId, currency, bucket, type, rates, points.Max(p => p.Time), source);
    }

    private static IcsBuiltSeries FromRows(string portfolioId, string currency, IcsLiabilityBucket bucket,
        IcsCurveType type, ModelRow[] points, string field, string source)
    {
        var rates = new SortedDictionary<int, double>();
        // The value starts at 0, so a row set whose times are all negative would report 0.
        var through = 0d;
        foreach (var p in points)
        {
            var time = p.N("time");
            through = Math.Max(through, time);
            var term = (int)Math.Round(time);
            if (Math.Abs(time - term) <= 1e-9)
                rates[term] = p.N(field);
        }

        return new IcsBuiltSeries(portfolioId, currency, bucket, type, rates, through, source);
    }

    /// <summary>
    /// A copy of the curve data in which each currency of the run's market curve that has a
    /// Currencies row gets its market quotes replaced by the run's curve as zero annual rates:
    /// the tenors up to the currency's lot (the lot itself interpolated when missing), flagged
    /// <c>dlt</c>, and – when a scheduled last liquid point for the valuation year lies beyond the
    /// lot – the tenors up to that point (interpolated there when missing), not flagged. Currencies
    /// without a Currencies row, or whose run curve does not reach the lot with at least two
    /// points, keep the data's own quotes; each such case is noted.
    /// </summary>
    public static IcsCurveData WithMarketQuotes(IcsCurveData data,
        IEnumerable<(string Currency, double Tenor, double Rate)> runMarketCurve, List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(data);
        var result = data.Copy();
        // Currency keys are trimmed and upper-cased so they match the normalized group keys of the
        // run curve. Two rows for the same currency would make ToDictionary throw.
        var lots = result.Rows("currencies").Where(x => !string.IsNullOrWhiteSpace(x.S("currency")))
            .ToDictionary(x => x.S("currency").Trim().ToUpperInvariant(), x => x, StringComparer.OrdinalIgnoreCase);

        var market = result.Rows("market");
        // Rows returns a list that is attached here when the table is absent, so the added quotes
        // end up in the result.
        if (!result.Tables.ContainsKey("market"))
            result.Tables["market"] = market;

        var applied = 0;
        var valuationYear = DateTime.TryParseExact(result.Run.S("valuationDate"), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out var valuationDate)
            ? (int?)valuationDate.Year
            : null;
        foreach (var group in runMarketCurve.GroupBy(x => x.Currency.Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            if (!lots.TryGetValue(group.Key, out var set))
            {
                notes.Add($"{group.Key}: the run's market curve is not used because the curve data has no Currencies row for it.");
                continue;
            }

            var lot = set.I("lot", 1, 100);
            // Non-positive tenors are dropped. For duplicate tenors the last quote in input order
            // wins.
            var curve = group.Where(x => x.Tenor > 0).GroupBy(x => x.Tenor).Select(g => g.Last())
                .OrderBy(x => x.Tenor).ToArray();

            var run = curve.Where(x => x.Tenor <= lot + 1e-10).ToList();
            // When the lot itself is not quoted, it is interpolated linearly between the last
            // tenor below it and the first above it. For example, lot 20 between 15Y at 2% and 25Y
            // at 3% gives 2.5%. This needs at least one point at or below the lot and one beyond
            // it.
            if (!run.Any(x => Math.Abs(x.Tenor - lot) <= 1e-9) && run.Count > 0 &&
                curve[^1].Tenor > lot)
            {
                var before = run[^1];
                var after = curve.First(x => x.Tenor > lot);
                run.Add((group.Key, lot,
                    before.Rate + (after.Rate - before.Rate) * (lot - before.Tenor) / (after.Tenor - before.Tenor)));
            }

            // The run curve replaces the market quotes only when the lot is present after
            // interpolation and there are at least two points; otherwise the data's own quotes
            // stay untouched.
            if (run.Count < 2 || !run.Any(x => Math.Abs(x.Tenor - lot) <= 1e-9))
            {
                notes.Add($"{group.Key}: the run's market curve does not reach the last observed term {lot}Y (or has fewer than two points); the curve data's own quotes are used.");
                continue;
            }

            // Tenors beyond the lot up to the highest scheduled last liquid point of the valuation year.
            var tail = new List<(string Currency, double Tenor, double Rate)>();
            if (valuationYear != null)
            {
                var year = valuationYear.Value;
                // The highest scheduled last liquid point across all local bases for this currency
                // and year is used. A null result (no schedule) means no tail is added.
                var llp = IcsCurveRules.LocalBases.Select(r => IcsCurveRules.Scheduled<int>(
                    r.ScheduledLastLiquidPoints, group.Key, year, out _)).Max();
                if (llp != null && llp.Value > lot)
                {
                    var last = llp.Value;
                    tail.AddRange(curve.Where(x => x.Tenor > lot + 1e-10 &&
                        x.Tenor <= last + 1e-10));
                    if (!tail.Any(x => Math.Abs(x.Tenor - last) <= 1e-9) &&
                        curve[^1].Tenor > last)
                    {
                        // There is always a tenor below the last liquid point here, because the
                        // lot is below it and was confirmed present above.
                        var below = curve.Last(x => x.Tenor < last);
                        var next = curve.First(x => x.Tenor > last);
                        tail.Add((group.Key, last,
                            below.Rate + (next.Rate - below.Rate) * (last - below.Tenor) /
                                (next.Tenor - below.Tenor)));
                    }
                }
            }

            // Every existing quote of the currency is removed before the run points are added, so
            // old and run quotes never mix.
            market.RemoveAll(x => x.S("currency").Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            foreach (var (p, fromRun) in run.Select(p => (p, true)).Concat(tail.Select(p => (p, false))))
            {
                market.Add(ModelRow.Of(
                    ("id", $"RUN-{group.Key}-{p.Tenor.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)}Y"),
                    ("currency", group.Key),
                    ("tenor", p.Tenor),
                    ("quoteType", "ZeroAnnual"),
                    ("rate", p.Rate),
                    ("price", null),
                    ("frequency", 1d),
                    ("dlt", fromRun),
                    ("priceCraAdjusted", false),
                    ("source", "SCR Calculator market swap curve (Base)")));
            }

            applied++;
        }

        // The note is raised only when at least one currency actually took the run curve.
        if (applied > 0 && result.Rows("process").Any(x => x.S("mode") == "Derived"))
            notes.Add("An IRProcess row uses Derived mode: the run's market curve changes the market fingerprint, so the derived coefficients must be reapproved.");

        return result;
    }

    /// <summary>
    /// Drops from a copy of the data set the currencies that have no market quotes and are not used
    /// by a portfolio, an asset or (transitively) a non-zero general weight of a kept currency, and
    /// records a warning per dropped currency. The currencies, process, spreads and topCaps rows of
    /// the dropped currencies and the general weights referencing them are removed. Returns the data
    /// unchanged when every currency is kept.
    /// </summary>
    public static IcsCurveData WithoutUnquotedCurrencies(IcsCurveData data,
        List<CurveBuildIssue> issues, List<string> skipped)
    {
        ArgumentNullException.ThrowIfNull(data);
        var quoted = data.Rows("market").Select(q => Norm(q.S("currency"))).ToHashSet(StringComparer.Ordinal);
        var kept = quoted
            .Concat(data.Rows("portfolios").Select(p => Norm(p.S("currency")))).ToHashSet(StringComparer.Ordinal);
        kept.UnionWith(data.Rows("assets").Select(a => Norm(a.S("currency"))));
        // Weights are followed to a fixed point: a kept currency with a non-zero weight on a
        // source currency keeps that source too, and the source's own weights are followed in
        // turn. The loop ends because kept only grows and the set of currencies is finite.
        while (true)
        {
            var referenced = data.Rows("generalWeights").Where(w => kept.Contains(Norm(w.S("currency"))) &&
                    w.NumberOr("weight", 0d) != 0d)
                .Select(w => Norm(w.S("sourceCurrency"))).Where(c => c.Length > 0 && !kept.Contains(c)).ToList();
            if (referenced.Count == 0)
                break;

            kept.UnionWith(referenced);
        }

        var dropped = data.Rows("currencies").Where(c => !kept.Contains(Norm(c.S("currency")))).ToList();
        // When nothing is dropped, the original instance is returned rather than a copy, so
        // callers must not assume they got a fresh object.
        if (dropped.Count == 0)
            return data;

        var result = data.Copy();
        // Names are collected from the original data's rows, while removal runs on the copy; both
        // use Norm so the keys line up.
        var names = dropped.Select(c => Norm(c.S("currency"))).ToHashSet(StringComparer.Ordinal);
        foreach (var c in dropped)
        {
            var currency = Norm(c.S("currency"));
            skipped.Add(currency);
            issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, "NO_MARKET_DATA",
                $"{currency} is not built: the curve data has no market quotes for {currency} and the run has no {currency} market swap curve reaching its last observed term ({c.S("lot")}Y) (Market tab).",
                "MarketQuotes", currency));
        }

        foreach (var table in new[] { "currencies", "process", "spreads", "topCaps" })
            if (result.Tables.TryGetValue(table, out var rows))
                rows.RemoveAll(r => names.Contains(Norm(r.S("currency"))));

        if (result.Tables.TryGetValue("generalWeights", out var weights))
            weights.RemoveAll(r => names.Contains(Norm(r.S("currency"))) || names.Contains(Norm(r.S("sourceCurrency"))));

        return result;
    }

    internal static string Norm(string? x) => (x ?? string.Empty).Trim().ToUpperInvariant();
}
