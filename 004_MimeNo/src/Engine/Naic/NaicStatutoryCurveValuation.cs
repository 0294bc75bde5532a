/*
 * Revalues liabilities on the NAIC valuation curve by passing them through the shared solvency
 * engine. The method first keeps only liabilities that have an id and a NAIC valuation curve for
 * their currency. It then rebuilds that curve per currency as base-scenario RFR and RFRVA points,
 * and values each liability in a working view with every regulatory calculation switched off.
 * Values are returned keyed by trimmed id, case-insensitively. Non-finite results and regime
 * calculation failures are appended to the caller's failures list instead of being thrown.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Insurance liabilities are sensitive to all curve tenors and therefore use the single
/// NAIC valuation curve directly. A point-mass key-rate Jacobian would be singular for a
/// scalar liability target and is not appropriate for statutory reserve movements.
/// </summary>
internal static class NaicStatutoryCurveValuation
{
    /// <summary>
    /// Fills the caller's failures list as a side effect. The returned dictionary holds only
    /// liabilities that produced a finite value.
    /// </summary>
    public static Dictionary<string, double> Values(RunModel run, IEnumerable<LiabilityInput> liabilities, List<string> failures)
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var regimeCurves = new RegimeCurveSet(run.RegimeCurves);
        // The availability check uses the raw currency, while curve points below are keyed by the
        // trimmed, upper-cased currency.
        var source = liabilities.Where(l => !string.IsNullOrWhiteSpace(l.Id) && regimeCurves.Has("NAIC", l.Currency, "Valuation")).ToList();
        // With nothing eligible, an empty dictionary is returned and no curves or working view are
        // built.
        if (source.Count == 0) return values;

        var currencies = source.Select(l => l.Currency.Trim().ToUpperInvariant()).Distinct().ToList();
        var curvePoints = new List<CurvePoint>();
        foreach (string currency in currencies)
        {
            // Points with a non-finite or non-positive tenor, or a non-finite rate, are dropped.
            // Grouping by tenor and taking Last keeps the later of duplicate tenors. For example,
            // two 5-year points at 0.03 then 0.04 leave 0.04.
            foreach (var point in (run.RegimeCurves ?? [])
                         .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == "NAIC" && RegimeCurveSet.NormalizeKey(p.Regime, p.Key) == currency && RegimeCurveTypes.Normalize(p.Regime, p.CurveType) == "Valuation" && double.IsFinite(p.TenorYears) && p.TenorYears > 0.0 && double.IsFinite(p.Rate))
                         .GroupBy(p => p.TenorYears)
                         .Select(g => g.Last()))
            {
                // The same rate is written under both RFR and RFRVA, so the two curve types carry
                // identical values for this revaluation.
                curvePoints.Add(new CurvePoint { Regime = run.Regime, Currency = currency, CurveType = CurveType.RFR, Scenario = CurveScenario.Base, TenorYears = point.TenorYears, Rate = point.Rate });
                curvePoints.Add(new CurvePoint { Regime = run.Regime, Currency = currency, CurveType = CurveType.RFRVA, Scenario = CurveScenario.Base, TenorYears = point.TenorYears, Rate = point.Rate });
            }
        }

        var curves = new CurveSet(curvePoints, false);
        var working = run.NaicWorkingView();
        // Setting every regime flag to false keeps the revaluation from running any regime's
        // capital calculation. Only the liability's base value is read.
        working.RegulatoryCalculations = new RegulatoryCalculationSettings { SolvencyII = false, InsuranceCapitalStandard = false, BermudaSolvencyCapitalRequirement = false, NaicRiskBasedCapital = false, CanadaLicat = false, CanadaMct = false, ChinaCross = false, AustraliaLagic = false, JapanEsr = false, KoreaKics = false, TaiwanIcs = false, HongKongRbc = false, SingaporeRbc = false, SwissSst = false, SouthAfricaSam = false, SandPCapital = false };
        working.ActiveScenario = "Base";
        // The base scenario with an empty key-rate bucket requests an unshocked valuation.
        working.ActiveKeyRateBucket = string.Empty;
        foreach (var liability in source)
        {
            // Only exceptions that the engine classifies as regime calculation failures are
            // recorded and skipped. Any other exception leaves the method.
            try
            {
                var result = SolvencyCalculationEngine.CalculateLiabilityForRegulatoryRevaluation(working, liability, curves);
                // Keys are trimmed and case-insensitive, so ids such as "a" and " A" collide, and
                // the later liability overwrites the earlier one.
                if (double.IsFinite(result.BaseBel)) values[liability.Id.Trim()] = result.BaseBel;
                else failures.Add($"{liability.Id}: the value on the NAIC valuation curve is not finite.");
            }
            catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex)) { failures.Add($"{liability.Id}: {ex.Message}"); }
        }
        return values;
    }
}
