/*
 * Computes LAGIC capital results. Calculate runs a LagicCalculation for a run and its shared
 * package, and turns regime calculation failures into a failed package instead of throwing.
 * AggregatePca floors its inputs at zero and subtracts a diversification benefit.
 * AggregateAssetStresses tries all eight up/down combinations of three stress directions and keeps
 * the combination with the largest aggregate.
 */
using MimeNo.Models;
using System;
using System.Linq;

namespace MimeNo.Engine.Australia
{
    public sealed class LagicEngine
    {
        public LagicCalculationPackage Calculate(RunModel run, CalculationPackage shared)
        {
            ArgumentNullException.ThrowIfNull(run);
            ArgumentNullException.ThrowIfNull(shared);
            try
            {
                return new LagicCalculation(run, shared).Run();
            }
            catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
            {
                // Only exceptions the filter classifies as regime failures are caught; any other
                // exception propagates. The message goes into both the status text and an Error
                // coverage issue.
                var failed = new LagicCalculationPackage();
                failed.Summary.Calculated = false;
                failed.Summary.Status = CanadaCalculationStatus.Failed;
                failed.Summary.StatusText = $"LAGIC could not be calculated: {ex.Message}";
                failed.CoverageIssues.Add(new CanadaCoverageIssue { Severity = "Error", Area = "Calculation", Message = ex.Message });
                return failed;
            }
        }

        public static LagicPcaAggregation AggregatePca(double irc, double icrc, double arc, double acrc, double orc, double rho, double cssa = 0)
        {
            var insurance = Math.Max(0, irc) + Math.Max(0, icrc);
            var asset = Math.Max(0, arc);
            var benefit = LagicFactors.AggregationBenefit(asset, insurance, rho);
            // Only insurance and asset risk get the diversification benefit, and the other charges
            // are added in full. Example: irc 10, icrc 5, arc 8, acrc 2, orc 3 and benefit 4 give
            // 15+8+2+3−4 = 24.
            var total = insurance + asset + Math.Max(0, acrc) + Math.Max(0, orc) - benefit + Math.Max(0, cssa);
            return new LagicPcaAggregation(insurance, asset, rho, benefit, total);
        }

        public static LagicAssetAggregation AggregateAssetStresses(double realUp, double realDown, double inflationUp, double inflationDown, double appreciation, double depreciation, double equity, double property, double creditSpread, double defaultCharge, double[,] correlation)
        {
            ArgumentNullException.ThrowIfNull(correlation);
            LagicAssetAggregation? best = null;
            bool[] directions = [false, true];
            foreach (var real in directions)
            foreach (var inf in directions)
            foreach (var fx in directions)
            {
                var values = new[] { real ? realUp : realDown, inf ? inflationUp : inflationDown, fx ? appreciation : depreciation, equity, property, creditSpread };
                var signs = new[] { 0, 0, 0, 1, 1, 1 };
                // An up choice gets sign −1 and a down choice +1.
                signs[0] = real ? -1 : 1; signs[1] = inf ? -1 : 1; signs[2] = fx ? -1 : 1;
                var aggregate = LagicFactors.AggregateAssetRisk(values, signs, defaultCharge, correlation);
                // The 1e-9 margin keeps the earlier combination on near ties. StressesSum adds the
                // positive stresses without diversification.
                if (best == null || aggregate > best.Aggregate + 1e-9)
                    best = new LagicAssetAggregation(aggregate, real, inf, fx, values.Sum(value => Math.Max(0.0, value)) + Math.Max(0.0, defaultCharge));
            }
            return best!;
        }
    }
}
