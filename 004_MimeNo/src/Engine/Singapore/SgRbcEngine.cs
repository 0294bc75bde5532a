/*
 * Computes Singapore RBC 2 charges. Calculate hands the run and shared package to SgRbcCalculation
 * and turns regime failures into a failed package carrying one Error issue. The static helpers
 * combine component charges: AggregateC2 diversifies five market charges and pairs the result with
 * counterparty, CombineC1 adds or diversifies the insurance charges, and OperationalRisk caps the
 * OperationalFormula figure at a share of diversified C1+C2. The helpers keep no shared state.
 */
namespace MimeNo.Engine.Singapore;
using MimeNo.Models;

public sealed record SgRbcC2Parts(double Equity, double InterestRate, double CreditSpread, double Property,
    double Currency, double Counterparty, double Miscellaneous);
public sealed record SgRbcC2Result(double MarketUndiversified, double Market, double C2);

/// <summary>Singapore RBC 2.</summary>
public sealed class SgRbcEngine
{
    public SgRbcCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(shared);
        try { return new SgRbcCalculation(run, shared).Run(); }
        // A regime calculation failure is reported as a failure, never as an estimated figure.
        catch (Exception e) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(e))
        {
            return new SgRbcCalculationPackage
            {
                Summary = { Calculated = false, Status = CanadaCalculationStatus.Failed, StatusText = "Singapore RBC 2 could not be calculated: " + e.Message },
                CoverageIssues = { new CanadaCoverageIssue { Severity = "Error", Area = "Calculation", Message = e.Message } }
            };
        }
    }

    /// <summary>§3.5.2 ordering. <paramref name="marketCorrelation"/> is 5x5 in §3.4.1 order
    /// (Equity, Interest Rate, Credit Spread, Property, Currency).</summary>
    public static SgRbcC2Result AggregateC2(SgRbcC2Parts p, double[,] marketCorrelation, double marketDefaultCorrelation)
    {
        ArgumentNullException.ThrowIfNull(p); ArgumentNullException.ThrowIfNull(marketCorrelation);
        double[] x = [p.Equity, p.InterestRate, p.CreditSpread, p.Property, p.Currency];
        // Each charge is floored at zero before summing, so 30, -10 and 40 give 70.
        var undiversified = x.Sum(v => Math.Max(0, v));
        var market = SgRbcFactors.Aggregate(x, marketCorrelation);
        // Miscellaneous stays outside any diversification and is floored at zero.
        var c2 = Math.Max(0, p.Miscellaneous) + SgRbcFactors.Pair(market, p.Counterparty, marketDefaultCorrelation);
        return new SgRbcC2Result(undiversified, market, c2);
    }

    public static double CombineC1(double life, double generalExcludingAh, double generalAh, bool diversify)
    {
        life = Math.Max(0, life); generalExcludingAh = Math.Max(0, generalExcludingAh); generalAh = Math.Max(0, generalAh);
        if (!diversify) return life + generalExcludingAh + generalAh;
        // Life and generalExcludingAh combine as a root sum of squares, and generalAh is added in
        // full: 30, 40 and 10 give 50 + 10 = 60.
        return Math.Sqrt(life * life + generalExcludingAh * generalExcludingAh) + generalAh;
    }

    /// <returns>Final OR charge and whether the C1+C2 cap bound it.</returns>
    public static (double Charge, bool CapBound) OperationalRisk(double formula, double diversifiedC1C2, double capShare)
    {
        var uncapped = Math.Max(0, formula);
        var cap = Math.Max(0, capShare) * Math.Max(0, diversifiedC1C2);
        // The 1e-9 tolerance keeps a charge that equals the cap up to rounding from counting as
        // bound. For example, formula 50, share 0.3 and C1C2 100 give a cap of 30, a charge of 30,
        // and bound true.
        return (Math.Min(uncapped, cap), uncapped > cap + 1e-9);
    }

    /// <summary>§B.7: max{PF*GP_1 + GF*max{0, GP_1-GP_0-GT*GP_0}, LF*GPL_1}. An absent GP_0 gives
    /// no growth term.</summary>
    public static double OperationalFormula(double gp1, double? gp0, double grossPolicyLiability,
        double premiumFactor, double growthFactor, double growthThreshold, double liabilityFactor)
    {
        gp1 = Math.Max(0, gp1);
        // Growth is only what exceeds gp0 by more than the threshold share: gp1 120, gp0 100,
        // threshold 0.1 and factor 0.5 give 0.5 × (120 − 100 − 10) = 5, and a shortfall gives 0.
        var growth = gp0 is { } g0
            ? Math.Max(0, growthFactor * (gp1 - Math.Max(0, g0) - growthThreshold * Math.Max(0, g0))) : 0d;
        return Math.Max(premiumFactor * gp1 + growth, liabilityFactor * Math.Max(0, grossPolicyLiability));
    }
}
