/*
 * Revalues a run's interest-sensitive assets, liabilities, derivatives, financing trades and other
 * liabilities under caller-built base, up and down risk-free curves, one currency at a time. A
 * currency is revalued only if the run holds at least two positive-tenor base RFR points for it in
 * the run's regime, or the ownCurve callback accepts it; the rest are reported as uncovered. The
 * run is copied and set to the base scenario, with asset spreads fixed from the shared package and
 * VA switched on only when a liability spread function is given. The RFR and RFRVA points of
 * covered currencies are rebuilt on a merged tenor grid, and each item is then priced against the
 * rebuilt curves. Items that throw are recorded as failures and left out of the results.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

internal static class CanadaMath
{
    /// <summary>
    /// Linear interpolation with flat extrapolation at both ends, for ascending xs and a ys at
    /// least as long as xs. For xs {1, 2}, ys {0.02, 0.03} and x 1.5, the weight a is 0.5 and the
    /// result is 0.025. An empty xs gives 0. Equal neighbouring xs never divide by zero, because
    /// any x at or below the first of them has already returned.
    /// </summary>
    public static double Interpolate(IReadOnlyList<double> xs, IReadOnlyList<double> ys, double x)
    {
        if (xs.Count == 0)
            return 0.0;
        if (x <= xs[0])
            return ys[0];
        for (var i = 1; i < xs.Count; i++)
        {
            if (x <= xs[i])
            {
                var a = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
                return ys[i - 1] + a * (ys[i] - ys[i - 1]);
            }
        }
        return ys[^1];
    }

    /// <summary>
    /// Annually compounded factor (1 + rate)^-t: rate 0.05 and t 2 give 1 / 1.1025, about 0.907.
    /// The base is floored at 1e-8 so rates at or below -100% still give a positive result, and a
    /// negative t counts as 0, giving 1.
    /// </summary>
    public static double DiscountFactor(double rate, double t)
    {
        return Math.Pow(Math.Max(1e-8, 1.0 + rate), -Math.Max(0.0, t));
    }

    public static double Finite(double value)
    {
        return double.IsFinite(value) ? value : 0.0;
    }

    /// <summary>
    /// Returns sqrt(x' rho x), with the sum floored at zero before the root. rho must be at least
    /// x.Count square. For x {3, 4} with unit diagonal and 0.5 off the diagonal, this gives sqrt(9
    /// + 16 + 12) = sqrt(37).
    /// </summary>
    public static double Quadratic(IReadOnlyList<double> x, double[,] rho)
    {
        var v = 0.0;
        for (var i = 0; i < x.Count; i++)
            for (var j = 0; j < x.Count; j++)
                v += rho[i, j] * x[i] * x[j];
        return Math.Sqrt(Math.Max(0.0, v));
    }
}

public readonly record struct CanadaRevaluedValue(double Base, double Up, double Down);

/// <summary>
/// Results keyed by item Id, case-insensitively, so a later item with the same Id replaces an
/// earlier one.
/// </summary>
public sealed class CanadaRevaluation
{
    public Dictionary<string, CanadaRevaluedValue> Assets { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CanadaRevaluedValue> Liabilities { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CanadaRevaluedValue> OtherLiabilities { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CanadaRevaluedValue> Derivatives { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CanadaRevaluedValue> Sfts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> UncoveredCurrencies { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Failures { get; } = new();
}

public static class CanadaInterestRevaluation
{
    /// <summary>
    /// Fixed tenors in years, merged with the market tenors so that every covered currency gets
    /// points at least at these terms.
    /// </summary>
    private static readonly double[] Grid =
    {
        .25, .5, .75, 1, 1.5, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20,
        22.5, 25, 27.5, 30, 35, 40, 45, 50, 55, 60, 65, 70, 80, 90, 100, 120, 150
    };

    /// <summary>
    /// Returns the base, up and down rate at a term. The function argument gives the market base
    /// RFR rate at any tenor.
    /// </summary>
    public delegate (double Base, double Up, double Down) CurveBuilder(
        string currency,
        double term,
        Func<double, double> marketRiskFree);

    /// <summary>
    /// The returned bumps are added to each base inflation rate for the InterestUp and InterestDown
    /// scenarios.
    /// </summary>
    public delegate (double Up, double Down) InflationShift(string currency, double term);

    /// <summary>
    /// If liabilitySpread is null, VA is switched off on the copy and its liabilities, and RFRVA
    /// points get no spread added.
    /// </summary>
    public static CanadaRevaluation Revalue(
        RunModel run,
        CalculationPackage shared,
        CurveBuilder curve,
        Func<string, double, double> liabilitySpread,
        Func<string, bool>? ownCurve = null,
        bool spreadForOtherLiabilities = true,
        InflationShift? inflation = null)
    {
        var result = new CanadaRevaluation();
        // Built from the unmodified run curves so the curve builder always reads the original
        // market base RFR rates.
        var market = new CurveSet(run.Curves, false);
        var required = RequiredCurrencies(run);
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ccy in required)
        {
            if (run.Curves.Count(x => x.Regime == run.Regime && x.CurveType == CurveType.RFR
                && x.Scenario == CurveScenario.Base && x.Currency.Equals(ccy, StringComparison.OrdinalIgnoreCase)
                && x.TenorYears > 0) >= 2 || ownCurve?.Invoke(ccy) == true)
                covered.Add(ccy);
            else
                result.UncoveredCurrencies.Add(ccy);
        }

        // Every later change is made on this copy, not on run.
        var clone = Clone(run);
        clone.ActiveScenario = "Base";
        clone.ActiveKeyRateBucket = string.Empty;
        var spread = liabilitySpread is not null;
        clone.UseVa = spread;
        clone.RegulatoryCalculations = new RegulatoryCalculationSettings { SolvencyII = true };
        // Supplied interest shock cashflows are dropped, so up and down values come only from the
        // curves rebuilt below.
        clone.Cashflows = clone.Cashflows.Where(x =>
            !x.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
            && !x.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase)).ToList();

        // Keeps the first entry per Id, so duplicate Ids in the shared package do not make
        // ToDictionary throw.
        var sharedAssets = shared.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var asset in clone.Assets)
            if (sharedAssets.TryGetValue(asset.Id, out var r))
            {
                // Fixes the spread at the solved value and turns calibration off, so the new
                // curves are not absorbed into a re-solved spread.
                asset.ValuationSpread = r.SolvedValuationSpread;
                asset.AutoCalibrateSpread = false;
            }

        foreach (var l in clone.Liabilities)
        {
            l.UseVa = spread;
            l.MatchingAdjustmentBp = null;
        }

        // Keeps every point except RFR and RFRVA points of covered currencies, in any regime; the
        // loop below replaces those.
        var points = run.Curves.Where(x => !covered.Contains(x.Currency)
            || x.CurveType is not (CurveType.RFR or CurveType.RFRVA)).ToList();
        foreach (var ccy in covered)
        {
            // Market tenors merged with Grid, without duplicates, in ascending order. Market
            // tenors {1, 2.5} give 0.25, 0.5, 0.75, 1, 1.5, 2, 2.5, 3 and onward.
            foreach (var term in run.Curves.Where(x => x.Regime == run.Regime && x.CurveType == CurveType.RFR
                && x.Scenario == CurveScenario.Base && x.Currency.Equals(ccy, StringComparison.OrdinalIgnoreCase)
                && x.TenorYears > 0).Select(x => x.TenorYears).Concat(Grid).Distinct().OrderBy(x => x).ToList())
            {
                var (baseRate, upRate, downRate) = curve(ccy, term, t =>
                    market.Rate(run.Regime, ccy, CurveType.RFR, CurveScenario.Base, t));
                var vaSpread = liabilitySpread?.Invoke(ccy, term) ?? 0.0;
                points.Add(Point(run.Regime, ccy, CurveType.RFR, CurveScenario.Base, term, baseRate));
                points.Add(Point(run.Regime, ccy, CurveType.RFR, CurveScenario.Up, term, upRate));
                points.Add(Point(run.Regime, ccy, CurveType.RFR, CurveScenario.Down, term, downRate));
                // The same spread is added to each scenario: base 0.03 with spread 0.002 gives an
                // RFRVA rate of 0.032.
                points.Add(Point(run.Regime, ccy, CurveType.RFRVA, CurveScenario.Base, term, baseRate + vaSpread));
                points.Add(Point(run.Regime, ccy, CurveType.RFRVA, CurveScenario.Up, term, upRate + vaSpread));
                points.Add(Point(run.Regime, ccy, CurveType.RFRVA, CurveScenario.Down, term, downRate + vaSpread));
            }
        }

        clone.Curves = points;
        clone.InflationCurves = PassInflationCurves(run, inflation);
        var curves = new CurveSet(clone.Curves, true);
        var spreadRisk = new SpreadRiskCalculator(clone.SpreadParameters);

        // Look-through-only assets and assets in uncovered currencies get no result.
        foreach (var asset in clone.Assets.Where(x => !x.LookThroughOnly && AssetIsInterestSensitive(x)))
        {
            if (!covered.Contains(asset.Currency))
                continue;
            try
            {
                var value = SolvencyCalculationEngine.CalculateAsset(clone, asset, curves, spreadRisk, true, true);
                result.Assets[asset.Id] = new CanadaRevaluedValue(value.BaseValue, value.InterestUpValue, value.InterestDownValue);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result.Failures.Add($"Asset {asset.Id}: {ex.Message}");
            }
        }

        foreach (var liability in clone.Liabilities)
        {
            if (!covered.Contains(liability.Currency))
                continue;
            try
            {
                var value = SolvencyCalculationEngine.CalculateLiabilityForRegulatoryRevaluation(clone, liability, curves);
                result.Liabilities[liability.Id] = new CanadaRevaluedValue(value.BaseBel, value.InterestUpBel, value.InterestDownBel);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result.Failures.Add($"Liability {liability.Id}: {ex.Message}");
            }
        }

        foreach (var derivative in clone.Derivatives.Where(DerivativeIsInterestSensitive))
        {
            var currencies = DerivativeCurrencies(derivative).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // A derivative is valued only if it has at least one non-blank currency and all of
            // them are covered.
            if (currencies.Count == 0 || currencies.Any(x => !covered.Contains(x)))
                continue;
            try
            {
                var value = DerivativeValuation.Calculate(clone, derivative, curves);
                result.Derivatives[derivative.Id] = new CanadaRevaluedValue(value.BaseValue, value.InterestUpValue, value.InterestDownValue);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result.Failures.Add($"Derivative {derivative.Id}: {ex.Message}");
            }
        }

        foreach (var sft in clone.SecuritiesFinancingTransactions)
        {
            if (!covered.Contains(sft.Currency))
                continue;
            try
            {
                var value = SecuritiesFinancingTransactionEngine.Calculate(clone, sft, curves);
                result.Sfts[sft.Id] = new CanadaRevaluedValue(value.BaseValue, value.InterestUpValue, value.InterestDownValue);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result.Failures.Add($"Financing trade {sft.Id}: {ex.Message}");
            }
        }

        foreach (var other in clone.OtherLiabilities.Where(MimeNo.Engine.Bermuda.BermudaBscrEngine.OtherLiabilityLikelyInterestSensitive))
        {
            if (!covered.Contains(other.Currency))
                continue;
            // Flows are (time, amount) pairs and are discounted here directly rather than through
            // an engine call.
            var flows = MimeNo.Engine.Bermuda.BermudaBscrEngine.OtherLiabilityCashflows(clone, other);
            if (flows.Count == 0)
                continue;
            // Uses the VA curve only when a spread function was given and
            // spreadForOtherLiabilities is true.
            var type = spread && spreadForOtherLiabilities ? CurveType.RFRVA : CurveType.RFR;
            double Price(CurveScenario s) => flows.Sum(x =>
                x.Item2 * CanadaMath.DiscountFactor(curves.Rate(clone.Regime, other.Currency, type, s, x.Item1), x.Item1));
            var basePrice = Price(CurveScenario.Base);
            // A non-finite or near-zero base price would make the scale below meaningless, so the
            // item is skipped.
            if (!double.IsFinite(basePrice) || Math.Abs(basePrice) <= 1e-12)
                continue;
            var fx = FxConverter.Rate(clone, other.Currency, clone.ReportingCurrency);
            // The booked Amount becomes the base value, and the shocked prices are scaled by the
            // same ratio. Amount 100, base price 80 and fx 1.2 give a scale of 1.5, a base of 120,
            // and 114 for an up price of 76.
            var scale = other.Amount / basePrice * fx;
            result.OtherLiabilities[other.Id] = new CanadaRevaluedValue(
                other.Amount * fx,
                Price(CurveScenario.Up) * scale,
                Price(CurveScenario.Down) * scale);
        }
        return result;
    }

    public static bool AssetIsInterestSensitive(AssetInput a)
        => a.InterestRateSensitive || SolvencyCalculationEngine.IsFixedIncomeModelAsset(a)
           || FundLookThroughValuation.IsFund(a);

    /// <summary>
    /// Only Base-scenario input points are kept, and each one becomes Base, InterestUp and
    /// InterestDown points. The tenor passed to the callback is floored at 1e-6. A null callback
    /// gives zero bumps, so the shocked points copy the base rate.
    /// </summary>
    private static List<InflationCurvePoint> PassInflationCurves(RunModel run, InflationShift? inflation)
    {
        var result = new List<InflationCurvePoint>();
        foreach (var source in run.InflationCurves.Where(x => x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)))
        {
            var (up, down) = inflation?.Invoke(source.Currency, Math.Max(1e-6, source.TenorYears)) ?? (0.0, 0.0);
            foreach (var (scenario, bump) in new[]
            {
                ("Base", 0.0), ("InterestUp", up), ("InterestDown", down)
            })
            {
                result.Add(new InflationCurvePoint
                {
                    Regime = source.Regime,
                    Currency = source.Currency,
                    IndexType = source.IndexType,
                    Scenario = scenario,
                    TenorYears = source.TenorYears,
                    Rate = source.Rate + bump,
                    Source = source.Source,
                    Note = source.Note
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Case-insensitive substring tests on the type text and the underlying risk type, combined
    /// with the catalog and credit flags.
    /// </summary>
    public static bool DerivativeIsInterestSensitive(DerivativeInput d)
        => DerivativeCatalog.UsesLegacyTwoLegModel(d.DerivativeType) || d.IsCreditDerivative
            || d.DerivativeType.Contains("Interest", StringComparison.OrdinalIgnoreCase)
            || d.DerivativeType.Contains("Swap", StringComparison.OrdinalIgnoreCase)
            || d.DerivativeType.Contains("Bond Future", StringComparison.OrdinalIgnoreCase)
            || d.DerivativeType.Contains("FRA", StringComparison.OrdinalIgnoreCase)
            || d.DerivativeType.Contains("Swaption", StringComparison.OrdinalIgnoreCase)
            || d.BroaderTerms.UnderlyingRiskType.Contains("Interest", StringComparison.OrdinalIgnoreCase)
            || d.BroaderTerms.UnderlyingRiskType.Contains("Bond", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Credit derivatives use the CDS currency, broader derivatives their underlying and settlement
    /// currencies, and all others their two leg currencies. Blank entries are filtered by the
    /// callers.
    /// </summary>
    public static IEnumerable<string> DerivativeCurrencies(DerivativeInput d)
        => d.IsCreditDerivative ? new[] { d.CdsCurrency }
           : d.IsBroaderDerivative ? new[] { d.BroaderTerms.UnderlyingCurrency, d.BroaderTerms.SettlementCurrency }
           : new[] { d.Leg1.Currency, d.Leg2.Currency };

    public static IReadOnlyCollection<string> Currencies(RunModel run)
        => RequiredCurrencies(run);

    /// <summary>
    /// Includes look-through-only assets and all other liabilities, although Revalue prices only
    /// non-look-through interest-sensitive assets and interest-sensitive other liabilities. Any
    /// currency here that fails the coverage test is reported as uncovered.
    /// </summary>
    private static HashSet<string> RequiredCurrencies(RunModel run)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in run.Assets.Where(x => !x.LookThroughOnly && AssetIsInterestSensitive(x)))
            values.Add(a.Currency);
        foreach (var l in run.Liabilities)
            values.Add(l.Currency);
        foreach (var o in run.OtherLiabilities)
            values.Add(o.Currency);
        foreach (var s in run.SecuritiesFinancingTransactions)
            values.Add(s.Currency);
        foreach (var d in run.Derivatives.Where(DerivativeIsInterestSensitive))
            foreach (var c in DerivativeCurrencies(d).Where(x => !string.IsNullOrWhiteSpace(x)))
                values.Add(c);
        foreach (var a in run.Assets.Where(x => x.LookThroughOnly))
            values.Add(a.Currency);
        return values;
    }
    private static CurvePoint Point(Regime regime, string ccy, CurveType type, CurveScenario scenario, double t, double rate)
        => new() { Regime = regime, Currency = ccy, CurveType = type, Scenario = scenario, TenorYears = t, Rate = rate };
    /// <summary>
    /// The message is passed to RunModelCloning for use when the run cannot be copied.
    /// </summary>
    private static RunModel Clone(RunModel run)
        => RunModelCloning.Clone(run, "The Canadian interest rate revaluation could not copy the run.");
}
