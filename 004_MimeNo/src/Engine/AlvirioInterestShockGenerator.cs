/*
 * Derives Up and Down scenario curves from a run's Base RFR and RFRVA curve points, writes them
 * back into run.Curves and records each generated series in the run's shock settings. Apply groups
 * the base points by regime, currency and curve type and first removes the series it generated
 * before. For each scenario that is missing, or supplied when GenerateAlways is set, it calls
 * Build. Build uses relative factors (Factor, ShockUp, ShockDown) taken from scalar parameters or
 * the built-in tables, unless the post-reform method is selected and PostReformContext yields
 * shocks from the curve data, in which case it calls BuildPostReform. PostReformContext caches
 * resolved currency settings and shock results for one Apply call.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Generates missing Up and Down curves from interest-rate risk shock parameters.</summary>
public static class AlvirioInterestShockGenerator
{
    /// <summary>
    /// Table reads scalar parameters whose trimmed name starts with one of these prefixes, ignoring
    /// case, and parses the rest of the name as the tenor.
    /// </summary>
    public const string UpTablePrefix = "AlvirioInterestShock.Up.";
    public const string DownTablePrefix = "AlvirioInterestShock.Down.";
    /// <summary>
    /// UpMinimum matches this name after trimming, ignoring case.
    /// </summary>
    public const string UpMinimumScalar = "AlvirioInterestShockUpMinimum";
    /// <summary>
    /// BuiltInTable and ScalarTable are the Source values Table returns, and BuildPostReform
    /// records CurveDataTable; they end up in each series' TableSource.
    /// </summary>
    public const string BuiltInTable = "Built-in table";
    public const string ScalarTable = "Scalar parameters";
    public const string CurveDataTable = "Curve data shock parameters";

    /// <summary>
    /// Applies when no scalar sets a minimum. With rate 0.005 and factor 0.42 the Up rate is 0.005
    /// + max(0.0021, 0.01) = 0.015.
    /// </summary>
    public const double DefaultUpMinimum = 0.01;

    /// <summary>
    /// Built-in relative shock factors by tenor, used when no scalar parameters define them.
    /// </summary>
    public static readonly IReadOnlyList<(double Tenor, double Factor)> UpTable =
    [
        (1, 0.70), (2, 0.70), (3, 0.64), (4, 0.59), (5, 0.55),
        (6, 0.52), (7, 0.49), (8, 0.47), (9, 0.44), (10, 0.42),
        (11, 0.39), (12, 0.37), (13, 0.35), (14, 0.34), (15, 0.33),
        (16, 0.31), (17, 0.30), (18, 0.29), (19, 0.27), (20, 0.26),
        (90.0, 0.20)
    ];

    /// <summary>
    /// Has the same layout as UpTable and is used for Down. Tenors must ascend, as Factor relies on
    /// it. Between 20 and 90 the factor is interpolated: at tenor 55 it is 0.29 + (0.20 − 0.29) ×
    /// 35/70 = 0.245.
    /// </summary>
    public static readonly IReadOnlyList<(double Tenor, double Factor)> DownTable =
    [
        (1, 0.75), (2, 0.65), (3, 0.56), (4, 0.50), (5, 0.46),
        (6, 0.42), (7, 0.39), (8, 0.36), (9, 0.33), (10, 0.31),
        (11, 0.30), (12, 0.29), (13, 0.28), (14, 0.28), (15, 0.27),
        (16, 0.28), (17, 0.28), (18, 0.28), (19, 0.29), (20, 0.29),
        (90.0, 0.20)
    ];

    /// <summary>
    /// Interpolates linearly between neighbouring tenors and holds the end factors flat outside the
    /// table. For example, tenor 2.5 in UpTable gives 0.70 + (0.64 − 0.70) × 0.5 = 0.67, and tenor
    /// 0.5 gives 0.70.
    /// </summary>
    public static double Factor(IReadOnlyList<(double Tenor, double Factor)> table, double tenor)
    {
        ArgumentNullException.ThrowIfNull(table);
        // An empty table gives factor 0. ShockDown then leaves the rate unchanged and ShockUp adds
        // only the minimum increase.
        if (table.Count == 0) return 0.0;
        if (tenor <= table[0].Tenor) return table[0].Factor;
        if (tenor >= table[table.Count - 1].Tenor) return table[table.Count - 1].Factor;
        for (var i = 1; i < table.Count; i++)
        {
            // The first entry whose tenor is at least the requested one closes the bracket [i−1,
            // i].
            if (tenor > table[i].Tenor) continue;
            var (x0, y0) = table[i - 1];
            var (x1, y1) = table[i];
            // Two tenors less than 1e-12 apart take the later factor instead of dividing by a zero
            // gap.
            return x1 - x0 <= 1e-12 ? y1 : y0 + (y1 - y0) * (tenor - x0) / (x1 - x0);
        }
        return table[table.Count - 1].Factor;
    }

    /// <summary>
    /// The increase is the relative shock but never less than minimumIncrease. For negative rates
    /// the relative part is negative, so the minimum applies: rate −0.002 with factor 0.5 gives
    /// −0.002 + max(−0.001, 0.01) = 0.008.
    /// </summary>
    public static double ShockUp(double rate, double factor, double minimumIncrease) =>
        rate + Math.Max(rate * factor, minimumIncrease);

    /// <summary>
    /// Zero and negative rates are left unchanged. Positive rates are scaled down, for example 0.03
    /// with factor 0.31 gives 0.0207.
    /// </summary>
    public static double ShockDown(double rate, double factor) =>
        rate <= 0.0 ? rate : rate * (1.0 - factor);

    public static (IReadOnlyList<(double Tenor, double Factor)> Factors, string Source) UpFactors(
        RunModel run, Regime regime) => Table(run, regime, UpTablePrefix, UpTable);

    public static (IReadOnlyList<(double Tenor, double Factor)> Factors, string Source) DownFactors(
        RunModel run, Regime regime) => Table(run, regime, DownTablePrefix, DownTable);

    /// <summary>
    /// If several scalars match the name for this regime, the last one in the list wins. Without a
    /// match, DefaultUpMinimum is used.
    /// </summary>
    public static double UpMinimum(RunModel run, Regime regime)
    {
        var configured = run.ScalarParameters.LastOrDefault(p => p.Regime == regime &&
            string.Equals(p.Name.Trim(), UpMinimumScalar, StringComparison.OrdinalIgnoreCase));
        return configured?.Value ?? DefaultUpMinimum;
    }

    /// <summary>
    /// Why the Solvency II 2026/269 shock method cannot be used, or <c>null</c> when its curve
    /// data and run are loaded: the shock parameters are the curve data workbook's.
    /// </summary>
    public static string? PostReformUnavailable(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var inputs = run.CurveBuild?.SolvencyII;
        // A missing curve-build input and an empty workbook both give this first reason.
        if (inputs?.Data is not { IsEmpty: false })
        {
            return "no Solvency II curve data workbook is loaded (Settings \"CurveDataWorkbook\", or \"AlvirioCurveDataWorkbook\"), which supplies its shock parameters";
        }
        if (inputs.Data.FindRun(inputs.RunId) is null)
        {
            return $"the Solvency II curve data has no run '{inputs.RunId}' (Settings \"AlvirioCurveDataRun\")";
        }
        return null;
    }

    /// <summary>
    /// Passing no filter lets every regime, currency, curve type and scenario through.
    /// </summary>
    public static int Apply(RunModel run) => Apply(run, null);

    /// <summary>
    /// Generates the missing Up/Down series (also supplied ones when GenerateAlways is set),
    /// replacing series generated before, and returns the number of series generated.
    /// </summary>
    public static int Apply(
        RunModel run,
        Func<Regime, string, CurveType, CurveScenario, bool>? only)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Missing settings and a missing GeneratedSeries list are created here, so later steps can
        // write to both.
        run.AlvirioInterestShocks ??= new AlvirioInterestShockSettings();
        var settings = run.AlvirioInterestShocks;
        settings.GeneratedSeries ??= [];
        var method = AlvirioInterestShockMethods.Normalize(settings.Method);
        // An unrecognised method name is remembered, the first time only, in UnrecognisedMethod,
        // and the run falls back to the 2015/35 factor method.
        if (method.Length == 0)
        {
            if (string.IsNullOrWhiteSpace(settings.UnrecognisedMethod))
                settings.UnrecognisedMethod = settings.Method ?? string.Empty;
            method = "Delegated Regulation 2015/35 Art 166-167";
        }
        settings.Method = method;
        // Keys of earlier generated series that pass the filter. Keys that curve building produces
        // are excluded, so their points stay in run.Curves.
        var previous = settings.GeneratedSeries
            .Select(x => (x.Regime, Normalize(x.Currency), x.CurveType, x.Scenario))
            .Where(x => only is null || only(x.Regime, x.Item2, x.CurveType, x.Scenario))
            .Where(x => !CurveBuildSelection.IsBuiltSeries(run, x.Regime, x.Item2, x.CurveType, x.Scenario))
            .ToHashSet();
        if (previous.Count > 0)
        {
            // Points of earlier generated series are removed so they are regenerated rather than
            // counted as supplied below.
            run.Curves.RemoveAll(p => previous.Contains(
                (p.Regime, Normalize(p.Currency), p.CurveType, p.Scenario)));
        }
        // Every record that passes the filter is dropped, including those for built series whose
        // points were kept.
        settings.GeneratedSeries.RemoveAll(x => only is null ||
            only(x.Regime, Normalize(x.Currency), x.CurveType, x.Scenario));
        // Base RFR and RFRVA points with finite rates, keyed by normalised currency. There is one
        // point per tenor, the last in list order winning, and tenors are sorted ascending as
        // Interpolate and Factor require.
        var byCurve = run.Curves
            .Where(p => p.Scenario == CurveScenario.Base &&
                p.CurveType is CurveType.RFR or CurveType.RFRVA &&
                double.IsFinite(p.Rate))
            .GroupBy(p => (p.Regime, Currency: Normalize(p.Currency), p.CurveType))
            .ToDictionary(g => g.Key, g => g.GroupBy(p => p.TenorYears)
                .Select(x => x.Last())
                .OrderBy(p => p.TenorYears)
                .ToList());
        // By this point earlier generated series have already been removed even though nothing new
        // is built.
        if (byCurve.Count == 0) return 0;
        // Taken after the removal above, so only series the user supplied count as existing.
        var existing = run.Curves
            .Select(p => (p.Regime, Normalize(p.Currency), p.CurveType, p.Scenario))
            .ToHashSet();
        // Created once per Apply, so its caches last only for this call.
        PostReformContext? postReform = method == "Delegated Regulation 2026/269 (EU post-reform)"
            ? new PostReformContext(run)
            : null;
        var generated = new List<AlvirioGeneratedShockSeries>();
        // Sorting fixes the order of generated series and of the points appended to run.Curves.
        foreach (var ((regime, currency, curveType), points) in byCurve
            .OrderBy(k => k.Key.Regime)
            .ThenBy(k => k.Key.Currency, StringComparer.Ordinal)
            .ThenBy(k => k.Key.CurveType))
        {
            if (points.Count == 0) continue;
            foreach (var scenario in new[] { CurveScenario.Up, CurveScenario.Down })
            {
                if (only is not null && !only(regime, currency, curveType, scenario)) continue;
                // Series produced by curve building are never generated over.
                if (CurveBuildSelection.IsBuiltSeries(run, regime, currency, curveType, scenario)) continue;
                var supplied = existing.Contains((regime, currency, curveType, scenario));
                // A supplied series is kept unless GenerateAlways is set; in that case it is
                // rebuilt with ReplacedSupplied true.
                if (supplied && !settings.GenerateAlways) continue;
                generated.Add(Build(run, regime, currency, curveType, scenario, points, byCurve,
                    supplied, postReform));
            }
        }
        if (generated.Count == 0) return 0;
        // Supplied points of replaced series are removed before the generated points are added, so
        // each key ends with one set of points.
        var replaced = generated.Where(x => x.ReplacedSupplied)
            .Select(x => (x.Regime, Normalize(x.Currency), x.CurveType, x.Scenario))
            .ToHashSet();
        if (replaced.Count > 0)
        {
            run.Curves.RemoveAll(p => replaced.Contains((p.Regime, Normalize(p.Currency), p.CurveType, p.Scenario)));
        }
        foreach (var series in generated)
        {
            foreach (var point in series.Points)
            {
                // The currency written is the normalised key, upper-cased and trimmed, and not the
                // spelling of the base points.
                run.Curves.Add(new CurvePoint
                {
                    Regime = series.Regime,
                    Currency = series.Currency,
                    CurveType = series.CurveType,
                    Scenario = series.Scenario,
                    TenorYears = point.TenorYears,
                    Rate = point.ShockedRate
                });
            }
        }
        // These records are what the next call removes before regenerating.
        settings.GeneratedSeries.AddRange(generated);
        return generated.Count;
    }

    private static AlvirioGeneratedShockSeries Build(
        RunModel run,
        Regime regime,
        string currency,
        CurveType curveType,
        CurveScenario scenario,
        List<CurvePoint> points,
        Dictionary<(Regime, string, CurveType), List<CurvePoint>> bases,
        bool supplied,
        PostReformContext? postReform)
    {
        // An RFRVA curve with an RFR curve of the same regime and currency is shocked through that
        // basic curve, and its spread over it is held constant.
        List<CurvePoint>? basic = null;
        if (curveType == CurveType.RFRVA &&
            bases.TryGetValue((regime, currency, CurveType.RFR), out var basicCandidate) &&
            basicCandidate.Count > 0)
        {
            basic = basicCandidate;
        }
        var note = string.Empty;
        if (postReform is not null)
        {
            // Shocks the basic curve as RFR when there is one, otherwise the curve itself with its
            // own type. When no shocks result, note explains why and the factor method below runs
            // with that note.
            var shocks = postReform.Shocks(regime, currency, basic ?? points,
                basic is null ? curveType : CurveType.RFR, out note);
            if (shocks is not null)
            {
                return BuildPostReform(regime, currency, curveType, scenario, points, basic, supplied,
                    shocks);
            }
        }
        var (factorsList, source) = scenario == CurveScenario.Up
            ? UpFactors(run, regime)
            : DownFactors(run, regime);
        // Read for both scenarios, but recorded and used only for Up.
        var minimum = UpMinimum(run, regime);
        var generatedSeries = new AlvirioGeneratedShockSeries
        {
            Regime = regime,
            Currency = currency,
            CurveType = curveType,
            Scenario = scenario,
            Method = "Delegated Regulation 2015/35 Art 166-167",
            TableSource = source,
            ReplacedSupplied = supplied,
            MinimumUpIncrease = scenario == CurveScenario.Up ? minimum : 0.0,
            VolatilityAdjustmentHeldConstant = basic is not null,
            Note = note
        };
        foreach (var point in points)
        {
            var tenor = point.TenorYears;
            // For example, an RFRVA rate of 0.032 at 10Y over an interpolated RFR rate of 0.030
            // gives spread 0.002. With Up factor 0.42 the basic rate becomes 0.030 + max(0.0126,
            // 0.01) = 0.0426, and the stored rate is 0.0446.
            var rate = basic is null ? point.Rate : Interpolate(basic, tenor);
            var spread = basic is null ? 0.0 : point.Rate - rate;
            var factor = Factor(factorsList, tenor);
            var shocked = scenario == CurveScenario.Up
                ? ShockUp(rate, factor, minimum)
                : ShockDown(rate, factor);
            generatedSeries.Points.Add(new AlvirioGeneratedShockPoint
            {
                TenorYears = tenor,
                BaseRate = rate,
                Factor = factor,
                ShockedBasicRate = shocked,
                VolatilityAdjustment = spread,
                ShockedRate = shocked + spread
            });
        }
        return generatedSeries;
    }

    /// <summary>
    /// Builds one series by Delegated Regulation (EU) 2026/269: up to the first smoothing point
    /// each rate is transformed by its shock row, beyond it the shocked base curve is interpolated.
    /// </summary>
    private static AlvirioGeneratedShockSeries BuildPostReform(
        Regime regime,
        string currency,
        CurveType curveType,
        CurveScenario scenario,
        List<CurvePoint> points,
        List<CurvePoint>? basic,
        bool supplied,
        PostReformShocks shocks)
    {
        var up = scenario == CurveScenario.Up;
        // Maturity and discrete zero-rate pairs of the shocked base curve; tenors beyond the first
        // smoothing point are read from it.
        var baseCurve = (up ? shocks.Result.UpBaseCurve : shocks.Result.DownBaseCurve)
            .Select(p => ((double, double))(p.MaturityYears, p.ZeroRateDiscrete)).ToArray();
        // The curve parameters of the chosen scenario, recorded on the series and used for the FSP
        // cut-off.
        var used = up ? shocks.Result.UpParameters : shocks.Result.DownParameters;
        var generatedSeries = new AlvirioGeneratedShockSeries
        {
            Regime = regime,
            Currency = currency,
            CurveType = curveType,
            Scenario = scenario,
            Method = "Delegated Regulation 2026/269 (EU post-reform)",
            TableSource = CurveDataTable,
            ReplacedSupplied = supplied,
            MinimumUpIncrease = 0.0,
            VolatilityAdjustmentHeldConstant = basic is not null,
            FspYears = used.FspYears,
            StressedUfr = used.UfrDiscrete,
            UfrStressBps = shocks.Settings.UfrStressBps,
            StressedLlfr = used.LlfrContinuous,
            Alpha = used.Alpha,
            LlfrInputSource = shocks.LlfrInputSource
        };
        foreach (var point in points)
        {
            var tenor = point.TenorYears;
            // As in Build, an RFRVA curve is shocked on its interpolated RFR rate and the spread
            // is added back at the end.
            var rate = basic is null ? point.Rate : Interpolate(basic, tenor);
            var spread = basic is null ? 0.0 : point.Rate - rate;
            var generatedPoint = new AlvirioGeneratedShockPoint
            {
                TenorYears = tenor,
                BaseRate = rate,
                VolatilityAdjustment = spread
            };
            // The 1e-9 tolerance keeps a tenor equal to the FSP, up to rounding, on the shock-row
            // branch.
            if (tenor <= used.FspYears + 1e-9)
            {
                var row = InterestRateShockCalculator.ShockAt(
                    shocks.Rows, shocks.Settings.IrShockDataSetId, tenor);
                generatedPoint.Factor = up ? row.UpRelative : row.DownRelative;
                generatedPoint.AbsoluteShock = up ? row.UpAbsolute : row.DownAbsolute;
                // Only the Down scenario carries a floor.
                generatedPoint.Floor = up ? null : row.DownFloor;
                generatedPoint.ShockedBasicRate =
                    InterestRateShockCalculator.Transform(row, rate, up);
            }
            else
            {
                generatedPoint.Extrapolated = true;
                // The point is flagged Extrapolated, and its rate comes from the shocked base
                // curve instead of from a shock row.
                generatedPoint.ShockedBasicRate = CurveMath.Interpolate(baseCurve, tenor);
            }
            generatedPoint.ShockedRate = generatedPoint.ShockedBasicRate + spread;
            generatedSeries.Points.Add(generatedPoint);
        }
        return generatedSeries;
    }

    /// <summary>
    /// Builds the factor table from this regime's scalar parameters, or returns the fallback table
    /// when none parse.
    /// </summary>
    private static (IReadOnlyList<(double Tenor, double Factor)> Factors,
        string Source) Table(RunModel run, Regime regime, string prefix,
        IReadOnlyList<(double Tenor, double Factor)> fallback)
    {
        // Last definition wins per tenor, whatever the sheet order.
        var configured = new SortedDictionary<double, double>();
        foreach (var p in run.ScalarParameters)
        {
            if (p.Regime != regime) continue;
            var name = (p.Name ?? string.Empty).Trim();
            // The prefix match ignores case, so "alvirioInterestShock.up.5" also counts.
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Names such as "AlvirioInterestShock.Up.10Y" or "...Up. 2.5y" parse to tenor 10 or 2.5.
            // Negative or non-finite tenors and values are skipped.
            var text = name[prefix.Length..].Trim().TrimEnd('Y', 'y');
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var tenor) &&
                double.IsFinite(tenor) && tenor >= 0.0 && double.IsFinite(p.Value))
            {
                configured[tenor] = p.Value;
            }
        }
        // A single valid entry replaces the whole built-in table. For example, only "Up.10Y" = 0.5
        // makes Factor return 0.5 at every tenor.
        if (configured.Count == 0) return (fallback, BuiltInTable);
        var values = new List<(double Tenor, double Factor)>(configured.Count);
        // SortedDictionary yields tenors in ascending order, as Factor requires.
        foreach (var pair in configured) values.Add((pair.Key, pair.Value));
        return (values, ScalarTable);
    }

    /// <summary>
    /// Does the same linear interpolation as Factor on curve points. The list must be non-empty and
    /// ascending, which the byCurve groups are. For example, 0.02 at 5Y and 0.03 at 10Y give 0.024
    /// at 7Y.
    /// </summary>
    private static double Interpolate(List<CurvePoint> points, double tenor)
    {
        if (tenor <= points[0].TenorYears) return points[0].Rate;
        if (tenor >= points[points.Count - 1].TenorYears) return points[points.Count - 1].Rate;
        for (var i = 1; i < points.Count; i++)
        {
            if (tenor > points[i].TenorYears) continue;
            var a = points[i - 1];
            var b = points[i];
            var d = b.TenorYears - a.TenorYears;
            return Math.Abs(d) < 1e-12 ? b.Rate : a.Rate + (tenor - a.TenorYears) / d * (b.Rate - a.Rate);
        }
        return points[points.Count - 1].Rate;
    }

    /// <summary>
    /// Null becomes empty, and " eur" and "EUR" become the same key.
    /// </summary>
    private static string Normalize(string currency)
        => (currency ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Shocks computed for one currency and basic curve, with the settings and shock rows used
    /// and a description of the LLFR inputs.
    /// </summary>
    private sealed record PostReformShocks(
        InterestRateShockResult Result,
        AlvirioCurveSettings Settings,
        InterestRateShockInput[] Rows,
        string LlfrInputSource);

    /// <summary>
    /// Resolves curve data, settings and shocks for the post-reform method and caches them per
    /// currency and key.
    /// </summary>
    private sealed class PostReformContext
    {
        private readonly AlvirioCurveData? _data;
        private readonly RunModel _run;
        private readonly AlvirioCurveSettings? _runSettings;
        /// <summary>
        /// When set, the fields below keep their defaults and Shocks always returns null with this
        /// reason in its note.
        /// </summary>
        private readonly string? _unavailable;
        private readonly DateTime _runDate;
        private readonly AlvirioCurveBuilder _builder = new();
        /// <summary>
        /// Failures are cached with their note too, so a failing key is not retried within one
        /// Apply.
        /// </summary>
        private readonly Dictionary<(Regime, string, CurveType), (PostReformShocks? Shocks, string Note)> _cache = [];
        private readonly Dictionary<string, (AlvirioCurveSettings Settings, AlvirioCurveData Data, bool Package)> _currencies =
            new(StringComparer.OrdinalIgnoreCase);

        public PostReformContext(RunModel run)
        {
            _run = run;
            _unavailable = AlvirioInterestShockGenerator.PostReformUnavailable(run);
            if (_unavailable is not null) return;
            // The null-forgiving access holds because PostReformUnavailable returned null.
            var inputs = run.CurveBuild!.SolvencyII;
            _data = inputs.Data;
            _runSettings = _data!.FindRun(inputs.RunId);
            // Only the date part is kept; MarketLlfrInputs compares it with the curve data's
            // valuation date.
            _runDate = run.ValuationDate.Date;
        }

        /// <summary>
        /// The currency's settings and curve data: the run's settings when a run id is given,
        /// otherwise the first run of that currency, falling back to the run's settings. The
        /// curve package is assembled only when the settings are of that currency.
        /// </summary>
        private (AlvirioCurveSettings Settings, AlvirioCurveData Data, bool Package) ForCurrency(string currency)
        {
            if (_currencies.TryGetValue(currency, out var resolved)) return resolved;
            var inputs = _run.CurveBuild!.SolvencyII;
            // When a run id is given, its settings serve every currency. Otherwise the first run
            // of the currency is used, falling back to the run's settings.
            var selected = AlvirioCurveBuildInputs.NormalizeRunId(inputs.RunId).Length > 0
                ? _runSettings!
                : _data!.Runs.FirstOrDefault(r => r.Currency.Trim().Equals(
                      currency, StringComparison.OrdinalIgnoreCase)) ??
                  _runSettings!;
            var data = _data!;
            var package = false;
            // The package is assembled only for settings of this currency. Package is true only
            // when the assembler returned a different object from the loaded data.
            if (selected.Currency.Trim().Equals(currency, StringComparison.OrdinalIgnoreCase))
            {
                var issues = new List<CurveBuildIssue>();
                var assembled = CurveBuildService.SolvencyIiPackage(_run, _data, selected, inputs,
                    issues, out _, out _);
                if (assembled is not null)
                {
                    data = assembled;
                    package = !ReferenceEquals(assembled, _data);
                }
            }
            return _currencies[currency] = (selected, data, package);
        }

        /// <summary>
        /// Returns the market swap inputs for the LLFR, or an empty array with the reason they were
        /// not used.
        /// </summary>
        private LlfrMarketPoint[] MarketLlfrInputs(AlvirioCurveSettings settings, AlvirioCurveData package,
            string currency, CurveType basicType, out string? reasonNotUsed)
        {
            reasonNotUsed = null;

            // A volatility-adjusted curve shocked as its own basic curve takes no market inputs.
            if (basicType != CurveType.RFR)
            {
                reasonNotUsed = "a volatility-adjusted curve shocked as its own basic curve keeps its adjustment in the LLFR";
                return [];
            }

            // Market swap rates are used only when the curve data is dated at the run's date.
            if (settings.ValuationDate.Date != _runDate)
            {
                reasonNotUsed = string.Create(CultureInfo.InvariantCulture,
                    $"the curve data is dated {settings.ValuationDate:yyyy-MM-dd} and the curves {_runDate:yyyy-MM-dd}");
                return [];
            }
            // Selects from the assembled package when there is one, otherwise from the loaded
            // curve data.
            return RfrCurveFactory.SelectLlfrMarket(package, settings.CurveDataSetId, currency);
        }

        public PostReformShocks? Shocks(Regime regime, string currency, List<CurvePoint> basic,
            CurveType basicType, out string note)
        {
            // Other regimes quietly use the factor method with an empty note.
            if (regime != Regime.EUPostReform)
            {
                note = string.Empty;
                return null;
            }
            if (_unavailable is not null || _data is null || _runSettings is null)
            {
                note = $"Delegated Regulation 2026/269 (EU post-reform) could not be used: {_unavailable ?? "no curve data"}; the Delegated Regulation 2015/35 Art 166-167 method was used.";
                return null;
            }
            // The key includes the basic curve type, so RFR and self-shocked RFRVA curves of a
            // currency get separate results.
            var key = (regime, currency, basicType);
            if (_cache.TryGetValue(key, out var cached))
            {
                note = cached.Note;
                return cached.Shocks;
            }
            var (resolved, package, fromPackage) = ForCurrency(currency);
            // Currency, maturity and mode are changed on the result of Clone, not on the cached
            // resolved settings.
            var settings = resolved.Clone();
            settings.Currency = currency;
            // The maturity range must reach the last basic tenor, for example 60.5Y raises it to
            // 61.
            settings.MaxMaturityYears = Math.Max(settings.MaxMaturityYears,
                (int)Math.Ceiling(basic[basic.Count - 1].TenorYears));

            // Settings of another currency take derived curve parameters rather than the
            // run's parameter mode.
            if (!currency.Equals(resolved.Currency.Trim(), StringComparison.OrdinalIgnoreCase))
                settings.CurveParameterMode = CurveParameterMode.Derived;

            PostReformShocks? result = null;
            note = string.Empty;
            try
            {
                var rows = InterestRateShockCalculator.ShockRows(_data, settings);
                // Thrown here so the catch below turns it into a fallback note.
                if (rows.Length == 0)
                {
                    throw new InvalidOperationException(
                        $"no regulatory interest-rate shock rows in data set '{settings.IrShockDataSetId}' or GLOBAL");
                }
                var basicPoints = basic.Select(p => (p.TenorYears, p.Rate)).ToList();
                var llfrInputs = MarketLlfrInputs(settings, package, currency, basicType, out var why);
                string source;
                if (llfrInputs.Length > 0)
                {
                    source = fromPackage
                        ? $"the run's {currency} market swap curve less the credit risk adjustment at the LLFR component maturities"
                        : $"the curve data's LLFR market inputs for {currency} (data set {llfrInputs[0].DataSetId}, {llfrInputs.Length} maturities)";
                }
                else
                {
                    var components = DataSelection.ByDataSet(_data.LlfrComponents,
                        settings.CurveDataSetId, x => x.DataSetId, x => x.Currency
                            .Equals(currency, StringComparison.OrdinalIgnoreCase));
                    // Component maturities beyond the last basic tenor are listed in the source
                    // text, since the last rate is held flat there.
                    var last = basicPoints[basicPoints.Count - 1].Item1;
                    var beyond = components.Where(c => c.MaturityYears > last + 1e-9)
                        .Select(c => c.MaturityYears).OrderBy(x => x).ToArray();
                    source = $"the {currency} curve's own rates at the LLFR component maturities" +
                        (why is null ? " (the curve data has no LLFR market inputs for the currency)" : $" ({why})") +
                        (beyond.Length == 0 ? string.Empty :
                         $"; the curve ends at {last.ToString("0.##", CultureInfo.InvariantCulture)}Y and its last rate is used flat at {string.Join(", ", beyond.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture) + "Y"))}");
                }
                // The extra argument 0.0 is passed as it stands, and null is passed when there are
                // no market LLFR inputs.
                result = new PostReformShocks(
                    _builder.ShockSuppliedCurves(_data, settings, basicPoints, 0.0,
                        llfrInputs.Length == 0 ? null : llfrInputs),
                    settings,
                    rows,
                    source);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException or IndexOutOfRangeException)
            {
                // Only the listed exception types become a note with fallback; any other exception
                // propagates out of Apply.
                note = $"Delegated Regulation 2026/269 (EU post-reform) could not be used for {currency}: {ex.Message.TrimEnd('.')}; the Delegated Regulation 2015/35 Art 166-167 method was used.";
            }
            // Both successes and failures are stored, with their note.
            _cache[key] = (result, note);
            return result;
        }
    }
}
