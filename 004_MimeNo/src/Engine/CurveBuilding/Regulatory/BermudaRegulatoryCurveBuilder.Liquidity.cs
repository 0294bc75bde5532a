/*
 * Checks a currency's spread, default cost, margin, maximum-maturity and weight inputs, then
 * returns the liquidity adjustment as a function of maturity with a text note. It also writes one
 * audit row per audit maturity to the build. All checks run before any value is computed.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

public static partial class BermudaRegulatoryCurveBuilder
{
    /// <summary>
    /// The standard approach's liquidity adjustment (decimal) by maturity: (1 − UncertaintyMargin)
    /// × Σ weight × (benchmark spread − default and downgrade cost) over the ratings of the weight
    /// set, from the spreading and default cost tables, calculated to LaMaxYears and held level
    /// beyond. The audit rows at <see cref="LiquidityAuditMaturities"/> go to
    /// <see cref="TableLiquidity"/>.
    /// </summary>
    private static (Func<double, double>? Fit, string Note) LiquidityAdjustment(
        RegulatoryCurveData data, BermudaCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        var spreads = data.Table(spec.SpreadTableId);
        Guard.Require(spreads.Count > 0, "SPREAD_TABLE",
            $"{currency}: there is no spread table '{spec.SpreadTableId}' on the SpreadTables sheet.", "SpreadTables");
        // A blank DefaultCostTableId means no deduction: costs stays empty and every rating's cost
        // reads as 0 in At. A table that is named must have rows.
        var costs = string.IsNullOrWhiteSpace(spec.DefaultCostTableId) ? new List<RegTableValue>() : data.Table(spec.DefaultCostTableId);
        Guard.Require(string.IsNullOrWhiteSpace(spec.DefaultCostTableId) || costs.Count > 0, "DEFAULT_COSTS",
            $"{currency}: there is no default cost table '{spec.DefaultCostTableId}' on the SpreadTables sheet.", "SpreadTables");
        var margin = spec.UncertaintyMargin;
        Guard.Require(double.IsFinite(margin) && margin is >= 0 and <= 1, "UNCERTAINTY_MARGIN",
            $"{currency}: UncertaintyMargin must be a share from 0 to 1.", "Bermuda");
        var laMax = spec.LaMaxYears;
        Guard.Require(double.IsFinite(laMax) && laMax is > 0 and <= 100, "LA_MAX",
            $"{currency}: LaMaxYears must be above 0 and at most 100.", "Bermuda");
        var weights = RegulatoryCurveMath.Weights(data.WeightSet(spec.WeightSetId), spec.WeightSetId, "Bermuda");
        // Each rating in the weight set must have a 1-year spread. The null-forgiving read in At
        // relies on this check.
        foreach (var (rating, _) in weights)
            Guard.Require(RegulatoryCurveMath.TableValue(spreads, rating, 1) is not null, "TABLE_RATING",
                $"{currency}: spread table '{spec.SpreadTableId}' has no {rating} rows.", "SpreadTables");

        // In basis points at a maturity, the maturity held at LaMaxYears beyond it.
        (double Spread, double Cost, double Adjustment) At(double t)
        {
            // Maturities past LaMaxYears are read at LaMaxYears, which holds the adjustment level
            // beyond it; with laMax 20, t = 30 reads the 20-year values.
            var m = Math.Min(t, laMax);
            double spread = 0, cost = 0;
            foreach (var (rating, weight) in weights)
            {
                spread += weight * RegulatoryCurveMath.TableValue(spreads, rating, m)!.Value;
                cost += weight * (RegulatoryCurveMath.TableValue(costs, rating, m) ?? 0);
            }
            // Example: a weighted spread of 100 bp, a cost of 40 bp and a margin of 0.2 give 0.8 ×
            // 60 = 48 bp.
            return (spread, cost, (1 - margin) * (spread - cost));
        }

        foreach (var t in LiquidityAuditMaturities)
        {
            var (spread, cost, adjustment) = At(t);
            build.Row(TableLiquidity, ModelRow.Of(
                ("currency", currency), ("maturity", t), ("weightedSpreadBps", spread), ("defaultCostBps", cost),
                ("uncertaintyMargin", margin), ("liquidityAdjustmentBps", adjustment)));
        }
        // The note quotes the 10-year adjustment in basis points and names the cost table only
        // when that table has rows.
        var note = string.Create(CultureInfo.InvariantCulture,
            $"liquidity adjustment (1 − {margin:0.##}) × Σ weight × (spread − default/downgrade cost) on '{spec.WeightSetId}' from '{spec.SpreadTableId}'{(costs.Count == 0 ? string.Empty : $" less '{spec.DefaultCostTableId}'")}, to {laMax:0.#}Y and level beyond; 10Y {At(10).Adjustment:0.#} bp");
        // The returned fit converts basis points to a decimal, so 48 bp becomes 0.0048.
        return (t => At(t).Adjustment * 0.0001, note);
    }
}
