using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Bootstraps zero rates from a market curve that is quoted as coupon pars.
/// </summary>
/// <remarks>
/// <para>
/// A par rate is the coupon at which an instrument of the given maturity,
/// paying that coupon 1, 2, 4 or 12 times a year, is worth par.
/// </para>
/// <para>
/// The discount factors are recovered period by period. Between two grid nodes
/// the forward rate per period is held flat; for the first node it equals the
/// coupon per period, for later nodes it is found by bisection so that the par
/// instrument prices at 1.
/// </para>
/// <para>
/// The result is the zero grid at whole-year nodes, with annual compounding.
/// </para>
/// </remarks>
public static class EiopaBootstrap
{
    /// <summary>
    /// Converts a coupon-par grid into zero rates at whole-year nodes. Par rates
    /// must lie on the coupon grid of the given frequency.
    /// </summary>
    public static List<(double Maturity, double Rate)> FromPar(
        IReadOnlyList<(double Maturity, double Rate)> par,
        int frequency,
        string curveId = "")
    {
        if (frequency is not (1 or 2 or 4 or 12))
            throw new ArgumentOutOfRangeException(nameof(frequency),
                "The coupon frequency must be 1, 2, 4 or 12 a year.");

        // Par nodes may arrive in any order; sorting first makes each later node extend the
        // discount grid from the last one, and the grid check below still rejects a repeated
        // maturity.
        var grid = par.OrderBy(n => n.Maturity).ToList();
        if (grid.Count == 0)
            return new List<(double, double)>();

        // The discount array spans every coupon period up to the longest par node, so a 30Y curve
        // paid twice a year holds 61 factors, slot 0 being the value today.
        int ySpan = (int)Math.Round(grid[^1].Maturity * frequency);
        double[] discount = new double[ySpan + 1];
        discount[0] = 1.0;
        int y = 0;
        double annuity = 0.0; // sum of discount factors, nodes 1..y

        foreach (var (maturity, rate) in grid)
        {
            int ny = (int)Math.Round(maturity * frequency);
            // Each node must fall on a whole coupon period and come strictly after the previous
            // node; a 1.3Y node at frequency 2 gives 2.6 periods and is rejected.
            Guard.Require(Math.Abs(ny - maturity * frequency) < 1e-6 && ny > y,
                "MATURITY_GRID",
                $"Market curve '{curveId}': the par rate at {maturity.ToString("0.##", CultureInfo.InvariantCulture)}Y is not on the coupon grid of {frequency} coupons a year.",
                "MarketCurves");

            double forward;
            if (y == 0)
            {
                // The first grid node: the flat forward equals the coupon per period.
                forward = rate / frequency;
            }
            else
            {
                double coupon = rate / frequency;
                int periods = ny - y;
                double start = discount[y];

                // Price of the par instrument less 1 for a flat forward f over the new periods.
                double Price(double f)
                {
                    double discStep = Math.Pow(1.0 / (1.0 + f), periods);
                    // As f nears zero, (1 - discStep) / f tends to the number of periods, so that
                    // limit is used instead of dividing by a near-zero forward.
                    double stepAnnuity = Math.Abs(f) < 1e-14 ? periods : (1.0 - discStep) / f;
                    // The coupon is paid on every period so far, the ones already fixed (annuity)
                    // and the new ones (start times stepAnnuity), while the redemption is paid
                    // only at the new node.
                    return coupon * (annuity + start * stepAnnuity) + start * discStep - 1.0;
                }

                double lo = -0.5, hi = 1.0;
                // The bracket -50% to 100% per period must enclose a sign change of the price,
                // because bisection only converges when one end is above par and the other below.
                Guard.Require(Price(lo) > 0.0 && Price(hi) < 0.0, "BOOTSTRAP",
                    $"Market curve '{curveId}': no forward rate prices the {maturity.ToString("0.##", CultureInfo.InvariantCulture)}Y par rate; check the rates.",
                    "MarketCurves");
                // With a width of 1.5, 200 halvings reach double precision long before the loop
                // ends, so the 1e-17 width is the bound that usually stops it.
                for (int it = 0; it < 200 && hi - lo > 1e-17; it++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (Price(mid) > 0.0) lo = mid; else hi = mid;
                }
                forward = 0.5 * (lo + hi);
            }

            for (int t = y + 1; t <= ny; t++)
            {
                discount[t] = discount[t - 1] / (1.0 + forward);
                annuity += discount[t];
            }
            y = ny;
        }

        var zeros = new List<(double, double)>();
        // Only whole years are read back; at frequency 4 the factor for year t sits at slot 4t,
        // and a last node at 2.5Y yields zeros for 1Y and 2Y only.
        for (int t = 1; t * frequency <= ySpan; t++)
        {
            double d = discount[t * frequency];
            Guard.Require(double.IsFinite(d) && d > 0.0, "BOOTSTRAP",
                $"Market curve '{curveId}': the bootstrap gives a non-positive discount factor at {t}Y; check the par rates.",
                "MarketCurves");
            // Annual compounding: a 2Y discount factor of 0.96 gives 0.96^(-1/2) - 1, about 2.06%.
            zeros.Add((t, Math.Pow(d, -1.0 / t) - 1.0));
        }
        return zeros;
    }

    /// <summary>Interpolates a curve linearly in maturity times the log of 1 plus the rate, with the end values held flat.</summary>
    public static double ZeroAt(IReadOnlyList<(double Maturity, double Rate)> zeros, double t)
    {
        if (zeros.Count == 0) throw new InvalidOperationException("Cannot interpolate an empty curve.");
        // A List is used as it is and any other list is copied once; the nodes must already be in
        // ascending maturity, since no sort is done here.
        var list = zeros as List<(double Maturity, double Rate)> ?? zeros.ToList();
        if (t <= list[0].Maturity) return list[0].Rate;
        if (t >= list[^1].Maturity) return list[^1].Rate;
        for (int i = 1; i < list.Count; i++)
        {
            if (t <= list[i].Maturity)
            {
                var (x0, r0) = list[i - 1];
                var (x1, r1) = list[i];
                // Interpolating t*ln(1+r) keeps the forward rate flat between nodes; from 1Y at 1%
                // to 2Y at 2% the 1.5Y rate is exp((0.00995+0.5*0.02965)/1.5)-1, about 1.67%.
                double l0 = x0 * Math.Log(1.0 + r0);
                double l1 = x1 * Math.Log(1.0 + r1);
                return Math.Exp((l0 + (l1 - l0) * (t - x0) / (x1 - x0)) / t) - 1.0;
            }
        }
        return list[^1].Rate;
    }
}
