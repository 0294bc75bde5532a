using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>
/// Rebuilds the built Solvency II curves of a computation for the interest rate shock stress
/// scenarios. Instead of shifting the rebuilt risk-free zero curve by the shock (which holds the
/// volatility adjustment un-shocked) and then applying the level-dependent risk-margin term
/// structure - the forward proxy a type-1 entity used to receive - every risk-free rate and VA
/// scenario (up, down) is rebuilt through Curve Building itself, shifted triangle by triangle:
/// the observed curve plus the shock first, the extrapolation anchors re-derived, everything
/// rebuilt. Specification: `docs/engine/03 - Calculation.md` "The risk-free rate and VA curve
/// scenarios of Curve Building".
/// </summary>
public static class CurveBuildScenarios
{
    /// <summary>The rebuilt curves of one currency block, keyed by kind and scenario.</summary>
    public sealed class Rebuilt
    {
        public string Currency { get; init; } = string.Empty;
        public Regime Regime { get; init; }
        private readonly Dictionary<(CurveType Type, CurveScenario Scenario), IReadOnlyList<(double Tenor, double Delta)>> _deltas = new();

        internal void Add(CurveType type, CurveScenario scenario, IReadOnlyList<AlvirioCurvePoint> shocked, IReadOnlyList<AlvirioCurvePoint> unshocked)
        {
            // Points are paired by index, not by maturity, so both curves must list the same
            // tenors in the same order; any surplus points on the longer curve are dropped.
            var deltas = new List<(double, double)>(Math.Min(shocked.Count, unshocked.Count));
            for (var i = 0; i < shocked.Count && i < unshocked.Count; i++)
                deltas.Add(((double)shocked[i].MaturityYears, shocked[i].ZeroRateDiscrete - unshocked[i].ZeroRateDiscrete));
            // A second Add for the same kind and scenario replaces the earlier series.
            _deltas[(type, scenario)] = deltas;
        }

        /// <summary>Is this kind and scenario part of the rebuild (rather than shifted instead)?</summary>
        public bool Covers(CurveType type, CurveScenario scenario) => _deltas.ContainsKey((type, scenario));

        /// <summary>
        /// The scenario's zero-rate shift (decimal) at a tenor - the shock plus the difference
        /// of the rebuilt curves, with the base curve's own flat, level-dependent or anchored
        /// extension past its last tenor. Zero for a kind or scenario that was not rebuilt.
        /// </summary>
        public double Delta(CurveType type, CurveScenario scenario, double tenor)
        {
            // A kind or scenario with no stored series, or an empty one, shifts nothing.
            if (!_deltas.TryGetValue((type, scenario), out var series) || series.Count == 0) return 0;
            // Below the first tenor and above the last the shift is held flat at the end values
            // rather than extrapolated.
            if (tenor <= series[0].Tenor) return series[0].Delta;
            if (tenor >= series[^1].Tenor) return series[^1].Delta;
            for (var i = 1; i < series.Count; i++)
            {
                if (tenor > series[i].Tenor) continue;
                var (a, da) = series[i - 1];
                var (b, db) = series[i];
                // Tenors closer than 1e-12 count as one point, so the later delta is taken and no
                // division by a near-zero width happens. Otherwise the shift is linear, e.g.
                // deltas 0.001 at 5y and 0.003 at 10y give 0.002 at 7.5y.
                return b - a < 1e-12 ? db : da + (db - da) * (tenor - a) / (b - a);
            }
            return series[^1].Delta;
        }
    }

    /// <summary>
    /// Rebuilds every built Solvency II curve the calculation uses (one per currency block,
    /// per the built currency selection) for the named stress scenario and shock. An empty
    /// result (no block is built) makes callers fall back to the effective curves.
    /// </summary>
    public static IReadOnlyList<Rebuilt> ForScenario(RunModel run, string scenarioName, KeyRateBucketInput bucket, double shockDecimal)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A non-finite or effectively zero shock has nothing to rebuild, so callers fall back to
        // the effective curves.
        if (!double.IsFinite(shockDecimal) || Math.Abs(shockDecimal) < 1e-15) return Array.Empty<Rebuilt>();
        var inputs = run.CurveBuild?.SolvencyII;
        // Only a non-prescribed source with data and an error-free base result can be rebuilt;
        // anything else yields an empty list.
        if (inputs is not { Source: not CurveSource.Supplied, Data: not null } || inputs.Result is not { HasErrors: false })
            return Array.Empty<Rebuilt>();

        var built = CurveBuildSelection.BuiltSolvencyIiCurrencies(run);
        // The position filter only applies when several currency blocks exist; a single block is
        // always rebuilt if it is built.
        var positions = inputs.Result.SolvencyIiSummaries.Count > 1 ? PositionCurrencies(run) : null;
        var rebuilds = new List<Rebuilt>();
        foreach (var block in inputs.Result.SolvencyIiSummaries)
        {
            // Currencies are normalised to trimmed upper case so they match the keys produced by
            // PositionCurrencies.
            var currency = block.Settings.Currency.Trim().ToUpperInvariant();
            if (!built.Contains(currency, StringComparer.OrdinalIgnoreCase)) continue;
            if (positions is not null && !positions.Contains(currency)) continue;
            var rebuilt = Rebuild(run, inputs, currency, scenarioName, bucket, shockDecimal);
            // A block whose rebuild failed is left out and its note has already been recorded.
            if (rebuilt is not null) rebuilds.Add(rebuilt);
        }
        return rebuilds;
    }

    /// <summary>
    /// The currencies the run's positions declare (asset, liability, other liability,
    /// securities financing, fund, derivative); when no position declares any, the curve
    /// fixture's own currencies. The reporting currency is always included.
    /// </summary>
    internal static HashSet<string> PositionCurrencies(RunModel run)
    {
        var currencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string? currency)
        {
            if (!string.IsNullOrWhiteSpace(currency)) currencies.Add(currency.Trim().ToUpperInvariant());
        }
        foreach (var asset in run.Assets) add(asset.Currency);
        foreach (var liability in run.Liabilities) add(liability.Currency);
        foreach (var other in run.OtherLiabilities) add(other.Currency);
        foreach (var sftx in run.SecuritiesFinancingTransactions) add(sftx.Currency);
        foreach (var fund in run.FundAllocations) add(fund.Currency);
        foreach (var derivative in run.Derivatives)
        {
            add(derivative.Leg1?.Currency);
            add(derivative.Leg2?.Currency);
            add(derivative.CdsCurrency);
            add(derivative.BroaderTerms?.UnderlyingCurrency);
            add(derivative.BroaderTerms?.SettlementCurrency);
        }
        // The curve fixture's currencies are consulted only when no position names a currency.
        if (currencies.Count == 0) foreach (var point in run.Curves) add(point.Currency);
        // Added last so the reporting currency is present even when the fixture fallback was used.
        add(run.ReportingCurrency);
        return currencies;
    }

    private static Rebuilt? Rebuild(RunModel run, AlvirioCurveBuildInputs inputs, string currency,
        string scenarioName, KeyRateBucketInput bucket, double shockDecimal)
    {
        AlvirioScenarioRebuild scenario;
        try
        {
            // The shock is passed in basis points, converted from the decimal shock.
            scenario = CurveBuildService.SolvencyIiScenario(run, scenarioName, bucket, shockDecimal * 10000.0, currency);
        }
        catch (Exception failure) when (CurveBuildService.IsBuildFailure(failure))
        {
            NoteFallback(run, currency, scenarioName, failure.Message);
            return null;
        }
        // A null scenario signals that the unshocked rebuild itself has errors.
        if (scenario is null)
        {
            NoteFallback(run, currency, scenarioName, "the unshocked rebuild has errors (see the checks of the build)");
            return null;
        }
        var rebuilt = new Rebuilt { Currency = currency, Regime = run.Regime };
        // The base scenario entries are always recorded, even when the up and down curves below
        // are not.
        rebuilt.Add(CurveType.RFR, CurveScenario.Base, scenario.Scenario.BaseRfr, scenario.Base.BaseRfr);
        rebuilt.Add(CurveType.RFRVA, CurveScenario.Base, scenario.Scenario.FinalVaCurve, scenario.Base.FinalVaCurve);

        // the rebuilt up scenario is the rebuild under an upward shock, down under a downward
        // one, whatever the sign of the stress method. Kinds that were not rebuilt - a
        // prescribed block's risk-free curve, and when built up-down is off the curve a value
        // derivation left as it was - keep the legacy scenario shift.
        var scenarios = scenario.Scenario.InterestRateShocks;
        var baseScenarios = scenario.Base.InterestRateShocks;
        // Up and down series are only taken for a fully built source; other sources keep just the
        // base entries.
        if (scenarios is not null && baseScenarios is not null && inputs.Source == CurveSource.Built)
        {
            foreach (var (type, sc) in new[]
                     {
                         (CurveType.RFR, CurveScenario.Up), (CurveType.RFR, CurveScenario.Down),
                         (CurveType.RFRVA, CurveScenario.Up), (CurveType.RFRVA, CurveScenario.Down),
                     })
            {
                // Series not selected as built are not added, so Covers reports them as shifted
                // instead.
                if (!CurveBuildSelection.IsBuiltSeries(run, run.Regime, currency, type, sc)) continue;
                var (shocked, unshocked) = (type, sc) switch
                {
                    (CurveType.RFR, CurveScenario.Up) => (scenarios.UpBaseCurve, baseScenarios.UpBaseCurve),
                    (CurveType.RFR, CurveScenario.Down) => (scenarios.DownBaseCurve, baseScenarios.DownBaseCurve),
                    (CurveType.RFRVA, CurveScenario.Up) => (scenarios.UpVaCurve, baseScenarios.UpVaCurve),
                    _ => (scenarios.DownVaCurve, baseScenarios.DownVaCurve),
                };
                rebuilt.Add(type, sc, shocked, unshocked);
            }
        }
        return rebuilt;
    }

    /// <summary>
    /// Records that a stress scenario could not be rebuilt through Curve Building, and that
    /// its built curves are shifted instead (legacy shift) - once per scenario and currency.
    /// </summary>
    private static void NoteFallback(RunModel run, string currency, string scenarioName, string reason)
    {
        var inputs = run.CurveBuild?.SolvencyII;
        if (inputs is null) return;
        var note = $"Solvency II: the {scenarioName} scenario of the built {currency} curves could not be rebuilt through the Curve builder " +
                   $"({reason.TrimEnd('.')}); the scenario shifts the effective curves instead.";
        // The notes list is shared, so additions are serialised; the Contains check keeps one note
        // per scenario and currency.
        lock (inputs.CalculationNotes)
        {
            // Ordinal comparison means notes that differ only in reason text are both kept.
            if (!inputs.CalculationNotes.Contains(note, StringComparer.Ordinal)) inputs.CalculationNotes.Add(note);
        }
    }

    /// <summary>
    /// Does this point belong to a shifted or rebuilt block's risk-free term structures (the
    /// regime's risk-free rate and RFRVA)? A block is identified by regime and currency alone.
    /// </summary>
    public static bool Applies(Rebuilt rebuilt, CurvePoint point)
        => point.Regime == rebuilt.Regime
           && point.CurveType is CurveType.RFR or CurveType.RFRVA
           && string.Equals((point.Currency ?? string.Empty).Trim(), rebuilt.Currency, StringComparison.OrdinalIgnoreCase);
}
