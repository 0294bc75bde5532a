/*
 * Runs a C-ROSS calculation for a run and shared package, and computes the minimum capital
 * aggregation from component risks. Calculate hands the work to a new CrossCalculation. Failures
 * that the shared engine classifies as regime failures become a failed package with one error
 * issue; other exceptions propagate. AggregateMinimumCapital floors the inputs at zero,
 * diversifies them, and deducts loss absorption. It then scales by size and adds control risk and
 * additional capital.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.China;

public sealed class CrossEngine
{
    public CrossCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);

        try
        {
            return new CrossCalculation(run, shared).Run();
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            return new CrossCalculationPackage
            {
                Summary =
                {
                    Calculated = false,
                    Status = CanadaCalculationStatus.Failed,
                    StatusText = $"C-ROSS could not be calculated: {ex.Message}"
                },
                CoverageIssues =
                {
                    new CanadaCoverageIssue
                    {
                        Severity = "Error",
                        Area = "Calculation",
                        Message = ex.Message
                    }
                }
            };
        }
    }

    public static CrossAggregation AggregateMinimumCapital(CanadaFactorBook book, string companyType, double lifeRisk,
        double nonLifeRisk, double marketRisk, double creditRisk, double lossAbsorption, double sizeFactor,
        double? sarmraScore, double baseScore, double additionalCapital)
    {
        ArgumentNullException.ThrowIfNull(book);

        var risks = new[] { Math.Max(0, lifeRisk), Math.Max(0, nonLifeRisk), Math.Max(0, marketRisk), Math.Max(0, creditRisk) };
        var undiversified = risks.Sum();
        var diversified = CrossFactors.Aggregate(risks, CrossFactors.TopCorrelation(book, companyType));
        var beforeSize = Math.Max(0, diversified - Math.Max(0, lossAbsorption));
        var afterSize = beforeSize * (1 + sizeFactor);
        // With score 80 and baseScore 100 the factor is 20% of the book maximum; no score, or a
        // non-positive base, gives zero control risk.
        var controlFactor = sarmraScore is { } score && baseScore > 0
            ? CrossFactors.ControlMaximum(book).Value * (1 - score / baseScore)
            : 0;
        var controlRisk = controlFactor * afterSize;
        var additional = Math.Max(0, additionalCapital);
        return new CrossAggregation(undiversified, diversified, beforeSize, sizeFactor, afterSize, controlFactor,
            controlRisk, additional, afterSize + controlRisk + additional);
    }
}
