/*
 * Computes South African SAM solvency figures. A record carries seven market-risk charges, and the
 * engine runs a full calculation and exposes pure formulas for market, default, operational-risk,
 * MCR and own-funds eligibility steps. Calculate passes the run and shared package to
 * SamCalculation. When the exception is classed as a regime failure, Calculate returns a failed
 * package rather than throwing. The static helpers keep no state, so they can be called in any
 * order.
 */
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

/// <summary>Market-risk module members.</summary>
public sealed record SamMarketParts(
    double Interest,
    double Equity,
    double Property,
    double SpreadDefault,
    double Currency,
    double Concentration,
    double Illiquidity);

public sealed class SamEngine
{
    /// <summary>Run the full SAM calculation for a solvency run.</summary>
    public SamCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        // Exceptions that IsRegimeCalculationFailure does not match propagate unchanged.
        try { return new SamCalculation(run, shared).Run(); }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            // The failure message appears twice: prefixed in the status text and bare in a single
            // Error coverage issue.
            return new SamCalculationPackage
            {
                Summary = { Calculated = false, Status = CanadaCalculationStatus.Failed,
                            StatusText = "South Africa SAM could not be calculated: " + ex.Message },
                CoverageIssues = { new CanadaCoverageIssue { Severity = "Error", Area = "Calculation",
                            Message = ex.Message } }
            };
        }
    }

    /// <summary>Aggregate the seven market components.</summary>
    public static double AggregateMarket(SamMarketParts p, double[,] correlation)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(correlation);
        // Array order fixes the correlation row and column for each component: index 0 is interest
        // and index 6 is illiquidity.
        return SamFactors.Aggregate([
            p.Interest, p.Equity, p.Property, p.SpreadDefault, p.Currency,
            p.Concentration, p.Illiquidity], correlation);
    }

    /// <summary>Type 1 + type 2 paired with their shared rho,
    /// plus the type 3 term (no diversification with the rest).</summary>
    public static double AggregateDefault(double type1, double type2, double type3, double rho) =>
        SamFactors.Pair(type1, type2, rho) + Math.Max(0.0, type3);

    /// <summary>Standardised type 1 requirement MIN(D,C).</summary>
    public static double Type1Requirement(double sumLgd, double variance, double multiplier) =>
        Math.Min(Math.Max(0.0, sumLgd), multiplier * Math.Sqrt(Math.Max(0.0, variance)));

    /// <summary>Operational-risk charge given its cap share of
    /// the BSCR and the OpRisk-Investment addition; returns the cap flag.</summary>
    public static (double Requirement, bool CapBinds) OperationalRisk(
        double opPremiums, double opProvisions, double bscr, double capShare, double opInvestment)
    {
        // For example, premiums 30 and provisions 45 give a basis of 45.
        var basis = Math.Max(0.0, Math.Max(opPremiums, opProvisions));
        var cap = Math.Max(0.0, capShare) * Math.Max(0.0, bscr);
        // Continuing the example, capShare 0.3 and bscr 100 give a cap of 30, so the charge is 30
        // plus the investment addition and the flag is true. The 1e-9 tolerance keeps a basis
        // equal to the cap, up to rounding, from reporting a binding cap.
        return (Math.Min(basis, cap) + Math.Max(0.0, opInvestment), basis > cap + 1e-9);
    }

    /// <summary>Operational-risk premiums total.</summary>
    public static double OperationalPremiums(double earnLife, double? priorLife, double earnNonLife, double? priorNonLife,
        double lifeFactor, double nonLifeFactor, double growth)
    {
        var current = lifeFactor * Math.Max(0.0, earnLife) + nonLifeFactor * Math.Max(0.0, earnNonLife);
        // Prior-year terms only apply where a prior-year figure is given.
        var lifeTerm = priorLife == null ? 0.0
            : Math.Max(0.0, lifeFactor * (earnLife - growth * priorLife.Value));
        // Each prior term charges only growth beyond growth × prior, floored at zero. For example,
        // factor 0.04, earned 120, growth 1.2 and prior 90 give 0.04 × (120 − 108) = 0.48.
        var nonLifeTerm = priorNonLife == null ? 0.0
            : Math.Max(0.0, nonLifeFactor * (earnNonLife - growth * priorNonLife.Value));
        return current + lifeTerm + nonLifeTerm;
    }

    /// <summary>MCR = MIN(MAX(linear, floor×SCR), cap×SCR),
    /// MAX(·, absolute minimum).</summary>
    public static double Mcr(double linear, double scr, double floorShare, double capShare, double absoluteMinimum) =>
        Math.Max(Math.Min(Math.Max(linear, floorShare * scr), capShare * scr), absoluteMinimum);

    /// <summary>Eligible own funds against Tier 2/3 limits.</summary>
    public static (double Restricted, double T2, double T3, double Total) EligibleForScr(
        double tier1, double tier1Restricted, double tier2, double tier3, double scr,
        double restrictedShare, double tier3Share, double tier23Share)
    {
        tier1 = Math.Max(0.0, tier1);
        // The ceiling limits restricted Tier 1 to restrictedShare of all Tier 1 counted. A share
        // of 1 or more removes the limit and avoids dividing by zero. For example, share 0.2 and
        // tier1 80 give a ceiling of 20.
        var restrictedCeiling = restrictedShare >= 1.0 ? double.PositiveInfinity
            : restrictedShare / (1.0 - restrictedShare) * tier1;
        var restricted = Math.Min(Math.Max(0.0, tier1Restricted), restrictedCeiling);
        // Restricted Tier 1 above the ceiling moves into the Tier 2 pool rather than being
        // dropped.
        var t2Elig = Math.Max(0.0, tier2) + Math.Max(0.0, tier1Restricted) - restricted;
        scr = Math.Max(0.0, scr);
        var t2 = Math.Min(t2Elig, tier23Share * scr);
        // Tier 3 only gets the room Tier 2 leaves under tier23Share. For example, SCR 100,
        // tier23Share 0.5, tier3Share 0.15 and t2 40 cap Tier 3 at min(15, 10) = 10.
        var t3 = Math.Min(Math.Max(0.0, tier3), Math.Min(tier3Share * scr, Math.Max(0.0, tier23Share * scr - t2)));
        // The clamped tier1 counts in full, with no limit tied to SCR.
        return (restricted, t2, t3, tier1 + restricted + t2 + t3);
    }
}
