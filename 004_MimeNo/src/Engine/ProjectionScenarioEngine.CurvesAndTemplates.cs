/*
 * Supports a scenario projection of a regulatory run by supplying projected interest, market swap
 * and inflation curves, along with helpers for building each projected run. ProjectionCurveSurface
 * either reads a direct projected curve surface or takes the rolled base risk-free rate plus a
 * basis-point shock, and derives swap, forward and inflation figures from that rate.
 * ProjectedRunTemplate serializes an emptied copy of the source run once, so each projected period
 * can deserialize a fresh shell and deep-copy source objects into it. The other types track
 * market-shock entry registration, which regulatory overlays are switched on, and each liability's
 * Solvency II discount spread.
 */
using System.Text.Json;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Engine.Naic;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    internal sealed partial class ProjectionCurveSurface
    {
        /// <summary>
        /// Direct curves are used only in the "Direct projected curve" mode and only when rows
        /// exist for the currency, which also sets directOverride. In every other case the result
        /// is the rolled base rate plus the shock converted from basis points, so a 50 bp shock on
        /// a 3% rate gives 0.035.
        /// </summary>
        public double ProjectedRfr(string currency, double projectionYear, double tenorYears, out bool directOverride)
        {
            directOverride = false;
            if (_scenario.CurveConstructionMode.Equals("Direct projected curve", StringComparison.OrdinalIgnoreCase))
            {
                var direct = InterpolatedSurface(
                    _directCurves.Where(x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)).ToList(),
                    projectionYear, tenorYears, x => x.ProjectionYear, x => x.TenorYears, x => x.SpotRate, false);
                if (direct.HasValue)
                {
                    directOverride = true;
                    return direct.Value;
                }
            }

            return RolledBaseRfr(currency, projectionYear, tenorYears) + ShockBp(projectionYear, tenorYears) / 10000d;
        }

        public double InflationShare => _scenario.InflationShockShare;

        public double InflationShift(string currency, double projectionYear, double tenorYears)
        {
            // A share of zero switches inflation off, and the shift then stays at zero.
            if (Math.Abs(InflationShare) <= 1e-12) return 0d;
            // The tenor is floored at one month, which matches the monthly steps used to build the
            // realised index.
            var tenor = Math.Max(1.0 / 12.0, tenorYears);
            return InflationShare * (ProjectedRfr(currency, projectionYear, tenor, out _) - RolledBaseRfr(currency, projectionYear, tenor));
        }

        /// <summary>
        /// Returns a cumulative monthly inflation index, cached per currency, that starts at 1 for
        /// month 0 and is interpolated geometrically between whole months.
        /// </summary>
        private double RealisedInflationFactor(string currency, double years)
        {
            if (Math.Abs(InflationShare) <= 1e-12 || years <= 1e-9) return 1d;
            // Subtracting 1e-9 before the ceiling keeps an exact month from needing one extra
            // entry: 1.5 years gives index 18.
            var index = (int)Math.Ceiling(years * 12d - 1e-9);
            var values = _realisedInflation.GetOrAdd(currency, _ => [1d]);
            if (values.Length <= index)
            {
                // The length is checked again under the lock, so only one thread extends the array
                // and a longer array published by another thread is kept.
                lock (_realisedInflation)
                {
                    values = _realisedInflation[currency];
                    if (values.Length <= index)
                    {
                        // The array grows by at least 120 months so that nearby later requests do
                        // not each trigger a rebuild.
                        var expanded = new double[Math.Max(index + 1, values.Length + 120)];
                        Array.Copy(values, expanded, values.Length);
                        for (var i = values.Length; i < expanded.Length; i++)
                            expanded[i] = expanded[i - 1] * Math.Pow(Math.Max(1e-9, 1d + InflationShift(currency, (i - 1) / 12d, 1d / 12d)), 1d / 12d);
                        _realisedInflation[currency] = values = expanded;
                    }
                }
            }
            var lower = (int)Math.Floor(years * 12d);
            var fraction = years * 12d - lower;
            // When no later month is available, the last value that exists is returned flat.
            if (lower + 1 >= values.Length) return values[Math.Min(lower, values.Length - 1)];
            return values[lower] * Math.Pow(values[lower + 1] / values[lower], fraction);
        }

        /// <summary>
        /// Inflation up to the projection year comes from the realised monthly index, and later
        /// inflation is compounded at the forward shift. For projectionYear 2 and years 5, the
        /// result is realised(2) × (1 + shift at year 2 for a 3-year tenor)^3.
        /// </summary>
        public double InflationFactor(string currency, double projectionYear, double years)
        {
            if (Math.Abs(InflationShare) <= 1e-12 || years <= 1e-9) return 1d;
            var start = Math.Max(0d, projectionYear);
            if (years <= start) return RealisedInflationFactor(currency, years);
            var forecastYears = years - start;
            return RealisedInflationFactor(currency, start) * Math.Pow(
                Math.Max(1e-9, 1d + InflationShift(currency, start, forecastYears)),
                forecastYears);
        }

        public double ProjectedMarketSwap(string currency, double projectionYear, double tenorYears)
        {
            var tenor = Math.Max(1.0 / 365.25, tenorYears);
            var projected = ProjectedRfr(currency, projectionYear, tenor, out _);
            var baseRfr = _baseCurves.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, tenor);
            // The base market-swap rate moves by the same amount as the projected risk-free rate
            // moves away from the base risk-free rate, so the swap-minus-RFR spread stays at its
            // opening value.
            return _baseCurves.Rate(_run.Regime, currency, CurveType.MarketSwap, CurveScenario.Base, tenor) + projected - baseRfr;
        }

        public CurveSet CurvesAt(double projectionYear)
        {
            // Years are clamped at zero and rounded to 8 decimals, so nearly equal years share one
            // cached CurveSet. The cached set swaps in projected delegates for the base risk-free
            // and projection curves.
            var key = Math.Round(Math.Max(0d, projectionYear), 8);
            return _curvesAt.GetOrAdd(key, y => _baseCurves
                .WithBaseRiskFreeCurve((c, t) => ProjectedRfr(c, y, t, out _))
                .WithBaseProjectionCurve((c, t) => ProjectedMarketSwap(c, y, t)));
        }

        public double ForwardMarketSwap(string currency, double projectionYear, double startYears, double endYears)
        {
            var start = Math.Max(0d, startYears);
            // End is kept at least one day after start, so the division below never uses a zero
            // length.
            var end = Math.Max(start + 1.0 / 365.25, endYears);
            var forwardYears = end - start;
            var zeroStart = start <= 1e-10 ? 0d : ProjectedMarketSwap(currency, projectionYear, start);
            var zeroEnd = ProjectedMarketSwap(currency, projectionYear, end);
            var discountStart = start <= 1e-10 ? 1d : DiscountFactor(zeroStart, start);
            var discountEnd = DiscountFactor(zeroEnd, end);
            // Simple forward rate taken from the ratio of discount factors: 0.98 at start and 0.94
            // at end over one year gives about 0.0426.
            return (discountStart / Math.Max(1e-12, discountEnd) - 1d) / forwardYears;
        }

        /// <summary>
        /// Returns null when there are no rows. Otherwise each projection year is first
        /// interpolated across tenor, and the results are then interpolated linearly across years,
        /// held flat outside the year range.
        /// </summary>
        private static double? InterpolatedSurface<T>(
            IReadOnlyList<T> rows,
            double projectionYear,
            double tenorYears,
            Func<T, double> year,
            Func<T, double> tenor,
            Func<T, double> value,
            bool zeroAtOrigin)
        {
            if (rows.Count == 0) return null;
            var years = rows.GroupBy(year)
                .OrderBy(g => g.Key)
                .Select(g => (Year: g.Key, Value: InterpolateTenor(g.OrderBy(tenor).ToList(), tenorYears, tenor, value)))
                .ToList();
            var y = Math.Max(0d, projectionYear);
            if (y <= years[0].Year)
                return zeroAtOrigin && years[0].Year > 1e-10 ? years[0].Value * y / years[0].Year : years[0].Value;
            if (y >= years[^1].Year) return years[^1].Value;
            for (var i = 1; i < years.Count; i++)
            {
                if (y > years[i].Year) continue;
                var a = years[i - 1];
                var b = years[i];
                // Years 1 and 3 holding 0.02 and 0.03 give 0.025 at year 2. The 1e-12 floor guards
                // against rows for equal years.
                var fraction = (y - a.Year) / Math.Max(1e-12, b.Year - a.Year);
                return a.Value + fraction * (b.Value - a.Value);
            }
            return years[^1].Value;
        }

        /// <summary>
        /// Linear interpolation over rows sorted by tenor, held flat beyond the first and last
        /// tenor, returning 0 when there are no rows. The tenor is floored at one day.
        /// </summary>
        private static double InterpolateTenor<T>(List<T> rows, double tenorYears, Func<T, double> tenor, Func<T, double> value)
        {
            if (rows.Count == 0) return 0;
            var t = Math.Max(1.0 / 365.25, tenorYears);
            var first = tenor(rows[0]);
            if (t <= first) return value(rows[0]);
            var last = tenor(rows[^1]);
            if (t >= last) return value(rows[^1]);
            for (var i = 1; i < rows.Count; i++)
            {
                var later = tenor(rows[i]);
                if (t > later) continue;
                var earlier = tenor(rows[i - 1]);
                var fraction = (t - earlier) / Math.Max(1e-12, later - earlier);
                return value(rows[i - 1]) + fraction * (value(rows[i]) - value(rows[i - 1]));
            }
            return value(rows[^1]);
        }
    }

    /// <summary>
    /// The shell JSON is built once at construction, so every call to NewShell returns an
    /// independent run that carries settings but no positions.
    /// </summary>
    internal sealed class ProjectedRunTemplate
    {
        private readonly string _shellJson;
        private readonly AlvirioCurveData? _alvirioCurveData;
        private readonly Dictionary<object, string> _json = new(ReferenceEqualityComparer.Instance);
        private readonly object _residualLock = new();
        private Dictionary<string, double>? _derivativeResiduals;
        private CurveSet? _openingCurves;

        public ProjectedRunTemplate(RunModel source)
        {
            ArgumentNullException.ThrowIfNull(source);
            Source = source;
            var shell = source.NaicWorkingView();
            // The position, cashflow, curve and derivative lists are cleared before serializing,
            // so they are left out of every shell.
            shell.Assets = [];
            shell.Liabilities = [];
            shell.Cashflows = [];
            shell.Curves = [];
            shell.Derivatives = [];
            shell.SecuritiesFinancingTransactions = [];
            shell.CurveBuild = CurveBuildSelection.ForProjection(source.CurveBuild);
            _alvirioCurveData = source.CurveBuild?.SolvencyII.Data;
            _shellJson = JsonSerializer.Serialize(shell);
        }

        public RunModel Source { get; }
        public RunModel NewShell()
        {
            var result = JsonSerializer.Deserialize<RunModel>(_shellJson)
                ?? throw new InvalidOperationException("Unable to prepare the projected regulatory run.");
            // Each shell is given the source's own SolvencyII.Data instance by reference, and a
            // CurveBuild is created first if the deserialized shell lacks one.
            if (_alvirioCurveData != null) (result.CurveBuild ??= new()).SolvencyII.Data = _alvirioCurveData;
            return result;
        }

        public CurveSet OpeningCurves
        {
            get
            {
                // Built lazily from the source curves under the same lock that guards the
                // residuals, so both share one CurveSet.
                lock (_residualLock) return _openingCurves ??= new CurveSet(Source.Curves);
            }
        }
        /// <summary>
        /// On first use this values every source derivative against the opening curves and stores
        /// its calibration adjustment by case-insensitive Id, where a later duplicate Id overwrites
        /// an earlier one. Ids with no stored value get 0.
        /// </summary>
        public double DerivativeResidual(DerivativeInput source)
        {
            lock (_residualLock)
            {
                if (_derivativeResiduals == null)
                {
                    var curves = _openingCurves ?? (_openingCurves = new CurveSet(Source.Curves));
                    _derivativeResiduals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var derivative in Source.Derivatives)
                        _derivativeResiduals[derivative.Id] = DerivativeValuation.Calculate(Source, derivative, curves).CalibrationAdjustmentBase;
                }
                return _derivativeResiduals.TryGetValue(source.Id, out var residual) ? residual : 0d;
            }
        }

        /// <summary>
        /// JSON is cached per source instance by reference identity, so repeated copies serialize
        /// once, while every call still deserializes a new deep copy.
        /// </summary>
        public T Copy<T>(T source) where T : class
        {
            ArgumentNullException.ThrowIfNull(source);
            if (!_json.TryGetValue(source, out var json)) _json[source] = json = JsonSerializer.Serialize(source);
            return JsonSerializer.Deserialize<T>(json) ?? throw new InvalidOperationException($"Unable to copy a {typeof(T).Name} for the projected regulatory run.");
        }
    }

    internal sealed class MarketEntryContext(RunModel run, ProjectionScenarioInput scenario)
    {
        public RunModel Run { get; } = run;
        public ProjectionScenarioInput Scenario { get; } = scenario;
        /// <summary>
        /// Active is true when an enabled spread or equity shock carries this scenario's id,
        /// compared after trimming and ignoring case. When it is false, entry evaluation and
        /// registration are skipped.
        /// </summary>
        public bool Active { get; } = (run.ProjectionSpreadShocks ?? []).Any(x => x.Enabled && string.Equals(x.ScenarioId?.Trim(), scenario.ScenarioId, StringComparison.OrdinalIgnoreCase))
                                     || (run.ProjectionEquityShocks ?? []).Any(x => x.Enabled && string.Equals(x.ScenarioId?.Trim(), scenario.ScenarioId, StringComparison.OrdinalIgnoreCase));

        public ProjectionMarketScenarioEngine.EvaluatedPath AtEntry(ProjectedAssetPosition position, DateTime date)
            => Active ? ProjectionMarketScenarioEngine.EvaluateAtEntry(Run, Scenario, position, date)
                : new ProjectionMarketScenarioEngine.EvaluatedPath();

        public void Register(ProjectedAssetPosition position, DateTime date, ProjectionMarketScenarioEngine.EvaluatedPath? path = null)
        {
            // The entry date is set to the calendar date even when the context is inactive.
            position.EntryDate = date.Date;
            if (Active) ProjectionMarketScenarioEngine.RegisterEntry(Run, Scenario, position, date, path);
        }
    }
    /// <summary>
    /// Flags for each regulatory overlay. Only the first three must be given, and Any reports
    /// whether at least one flag is set.
    /// </summary>
    internal readonly record struct RegulatoryOverlays(
        bool SolvencyIi,
        bool Ics,
        bool Bermuda,
        bool Licat = false,
        bool Mct = false,
        bool Cross = false,
        bool Lagic = false,
        bool HkRbc = false,
        bool SgRbc = false,
        bool Sst = false,
        bool Sam = false,
        bool SandP = false)
    {
        public bool Any => SolvencyIi || Ics || Bermuda || Licat || Mct || Cross || Lagic || HkRbc || SgRbc || Sst || Sam || SandP;
    }
    /// <summary>
    /// Resolves, per liability, the extra discount spread used on top of the risk-free rate.
    /// Liabilities are keyed by trimmed Id, and a later duplicate Id overwrites an earlier one.
    /// </summary>
    internal sealed class SolvencyIiDiscountBasis
    {
        private readonly RunModel _run;
        private readonly CurveSet _curves;
        private readonly Dictionary<string, (bool UseVa, double Spread)> _byLiability = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string Currency, double Tenor), double> _openingVa = [];
        private readonly Dictionary<string, double> _tvogReporting = new(StringComparer.OrdinalIgnoreCase);

        public SolvencyIiDiscountBasis(RunModel run)
        {
            _run = run;
            _curves = new CurveSet(run.Curves);
            var alvirio = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
            foreach (var liability in run.Liabilities)
            {
                if (string.IsNullOrWhiteSpace(liability.Id)) continue;
                var spread = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability);
                // A volatility adjustment applies only when the liability has no
                // matching-adjustment spread and Solvency II is enabled. The liability's own UseVa
                // setting wins over the run default.
                var useVa = spread == 0 && alvirio && (liability.UseVa ?? run.UseVa);
                _byLiability[liability.Id.Trim()] = (useVa, spread);
                var tvog = LiabilityCashflowBasis.TvogAddOn(liability);
                if (alvirio && Math.Abs(tvog) > 1e-12)
                    _tvogReporting[liability.Id.Trim()] = tvog * FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
            }
            HasAdjustment = _byLiability.Values.Any(x => x.UseVa || x.Spread != 0) || _tvogReporting.Count > 0;
        }

        public bool HasAdjustment { get; }
        public IReadOnlyDictionary<string, double> TvogReporting => _tvogReporting;

        /// <summary>
        /// Unknown or blank ids get 0, and a non-zero matching-adjustment spread takes precedence.
        /// Otherwise a VA liability gets the opening VA plus the dynamic shift for the spread
        /// shock.
        /// </summary>
        public double Spread(string liabilityId, string currency, double tenorYears, double dynamicVaSpreadShockBp)
        {
            if (!_byLiability.TryGetValue(liabilityId?.Trim() ?? string.Empty, out var liability)) return 0d;
            if (liability.Spread != 0) return liability.Spread;
            if (!liability.UseVa) return 0d;
            return OpeningVa(currency, tenorYears) + DynamicVaDelta(currency, dynamicVaSpreadShockBp);
        }

        public double OpeningVa(string currency, double tenorYears)
        {
            // The currency is normalized to upper case, and the tenor is floored at one day and
            // rounded to 4 decimals, so nearby tenors share one cache entry.
            var key = ((currency ?? string.Empty).Trim().ToUpperInvariant(), Math.Round(Math.Max(1.0 / 365.25, tenorYears), 4));
            if (_openingVa.TryGetValue(key, out var value)) return value;
            // Opening VA is the RFRVA rate minus the RFR rate, so 3.2% against 3.0% gives 0.002. A
            // missing curve caches 0.
            try { value = _curves.Rate(_run.Regime, key.Item1, CurveType.RFRVA, CurveScenario.Base, key.Item2) - _curves.Rate(_run.Regime, key.Item1, CurveType.RFR, CurveScenario.Base, key.Item2); }
            catch (InvalidOperationException) { value = 0d; }
            _openingVa[key] = value;
            return value;
        }

        public double DynamicVaDelta(string currency, double spreadShockBp)
        {
            // Only a finite, non-zero shock can change the VA, and only a currency whose VA setup
            // uses the DynamicT0Market scenario mode. The delta comes back in basis points and is
            // converted to a rate, and invalid data gives 0.
            if (Math.Abs(spreadShockBp) <= 1e-12 || !double.IsFinite(spreadShockBp)) return 0d;
            var va = VolatilityAdjustmentEngine.ForCurrency(_run, currency);
            if (va == null || !va.ScenarioMode.Equals("DynamicT0Market", StringComparison.OrdinalIgnoreCase))
                return 0d;
            try { return VolatilityAdjustmentEngine.ScenarioDeltaVaBp(_run, va, SpreadShockVector.All(spreadShockBp)) / 10000d; }
            catch (InvalidDataException) { return 0d; }
        }
    }
    internal sealed partial class StatutoryReserveLedger
    {
        /// <summary>
        /// Read-only references to the NAIC line-item projection and the curve surface, kept next
        /// to a current date and four running totals that stay mutable.
        /// </summary>
        private readonly NaicLineItemProjection _naic;
        private readonly ProjectionCurveSurface _surface;
        private DateTime _date;
        private double _interestGains; private double _creditLosses;
        private double _soldValue; private double _soldLifeWeighted;
    }
}
