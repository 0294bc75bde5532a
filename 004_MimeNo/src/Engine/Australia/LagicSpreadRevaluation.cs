/*
 * Revalues fixed income and securitisation assets twice on a cloned copy of the run: once at the
 * spread solved in the shared package, and once at that spread plus a scenario shift. Both base
 * values are returned per asset id. Funds, look-through-only assets, unknown ids and non-finite
 * spreads are skipped without a message. Calculation errors for an asset are appended to the
 * caller's failure list instead of stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

/// <summary>
/// Base is the value at the solved spread; Stressed is the value after the scenario spread is
/// added.
/// </summary>
public readonly record struct LagicSpreadValue(
    double Base,
    double Stressed);

public static class LagicSpreadRevaluation
{
    public static bool CanRevalue(AssetInput asset)
    {
        return !FundLookThroughValuation.IsFund(asset)
            && !asset.LookThroughOnly
            && (SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset) || SecuritisationValuation.IsSecuritisation(asset));
    }

    /// <summary>
    /// Keys of spreads are asset ids, matched case-insensitively. The result holds only assets that
    /// gave two finite values.
    /// </summary>
    public static Dictionary<string, LagicSpreadValue> Revalue(RunModel run, CalculationPackage shared, IReadOnlyDictionary<string, double> spreads, List<string> failures)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(spreads);
        ArgumentNullException.ThrowIfNull(failures);
        var output = new Dictionary<string, LagicSpreadValue>(StringComparer.OrdinalIgnoreCase);
        if (spreads.Count == 0)
        {
            return output;
        }

        // The scenario, bucket and settings changes below are made to this copy rather than to
        // run.
        var model = RunModelCloning.Clone(run, "The LAGIC credit spread revaluation could not copy the run.");
        model.ActiveScenario = "Base";
        model.ActiveKeyRateBucket = string.Empty;
        model.RegulatoryCalculations = new RegulatoryCalculationSettings { SolvencyII = false };
        // If an id appears more than once, the first asset's solved spread is kept.
        var solvedSpreads = shared.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().SolvedValuationSpread, StringComparer.OrdinalIgnoreCase);
        var curves = new CurveSet(model.Curves, true);
        var spread = new SpreadRiskCalculator(model.SpreadParameters);
        var assets = model.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var (id, scenarioSpread) in spreads)
        {
            if (!assets.TryGetValue(id, out var asset) || !CanRevalue(asset) || !solvedSpreads.TryGetValue(id, out var solvedSpread) || !double.IsFinite(solvedSpread) || !double.IsFinite(scenarioSpread))
            {
                continue;
            }

            try
            {
                // Auto-calibration is off, so the two calls differ only in ValuationSpread. For
                // example, a solved spread of 0.012 plus a scenario spread of 0.005 is stressed at
                // 0.017.
                asset.AutoCalibrateSpread = false;
                asset.ValuationSpread = solvedSpread;
                var baseValue = SolvencyCalculationEngine.CalculateAsset(model, asset, curves, spread, true, true).BaseValue;
                asset.ValuationSpread = solvedSpread + scenarioSpread;
                var stressed = SolvencyCalculationEngine.CalculateAsset(model, asset, curves, spread, true, true).BaseValue;
                if (double.IsFinite(baseValue) && double.IsFinite(stressed))
                {
                    output[id] = new(baseValue, stressed);
                }
                else
                {
                    failures.Add($"Asset {id}: the revaluation gave no finite value.");
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                failures.Add($"Asset {id}: {exception.Message}");
            }
        }

        return output;
    }
}
