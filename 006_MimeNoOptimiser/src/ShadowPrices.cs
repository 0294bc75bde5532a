/*
 * Turns LP duals into shadow prices stated in the objective's reported units. Available decides
 * whether shadow prices are offered at all. FixedIntegerDuals can get duals for a mixed-integer
 * model by re-solving it with its non-lot integer variables fixed. Compute takes the solution x
 * and the row and column duals, and uses ObjectiveScale to convert each dual into those units. It
 * reports the active rule rows and the active bounds on the holding, buy and sell variables. It
 * returns a sorted list of results and a lookup of the best value for each rule and group.
 */
namespace MimeNo.Optimiser;

public static class ShadowPrices
{
    const double Zero = 1e-9;

    /// <summary>
    /// Shadow prices are offered only for a model that is not quadratic and whose objective is not
    /// MAX_RETURN_TO_RISK.
    /// </summary>
    public static bool Available(PortfolioInput p, BuiltModel b)
        => p.S("Objective") != "MAX_RETURN_TO_RISK" && !b.Model.IsQp;

    /// <summary>(label, ¤ per 1 unit of the objective as reported).</summary>
    public static (string Label, double Factor) ObjectiveScale(BuiltModel b, double[] x)
    {
        var p = b.Input;
        var obj = p.S("Objective");
        if (obj is "MAX_BOOK_YIELD" or "MAX_MARKET_YIELD" or "MAX_SPREAD")
        {
            // Sums each asset's book or market value per unit times its held units, divided by
            // Scale. MAX_SPREAD also uses market value.
            var acc = b.Assets.Select((_, i) => (obj == "MAX_BOOK_YIELD" ? b.Assets[i].BookPerUnit : b.Assets[i].MarketPerUnit) * x[b.Holdings[i]] / p.Scale).Sum();
            // The factor is 10000 / acc, so acc = 2 gives 5000. When acc is at most 1e-12 the
            // factor is 0, which makes every shadow price computed from it 0.
            return (obj == "MAX_BOOK_YIELD" ? "bp of book yield" : obj == "MAX_SPREAD" ? "bp of spread" : "bp of yield to worst", acc <= 1e-12 ? 0 : 10000.0 / acc);
        }
        if (obj == "MIN_BENCHMARK_L1") return ("absolute weight difference", 1);
        // Any other objective is reported in the base currency, with p.Scale as the factor.
        return (p.BaseCurrency, p.Scale);
    }

    /// <summary>Re-solve the problem as a continuous model: every integer variable other than a lot
    /// count is fixed at its rounded optimal value, lot counts keep their bounds, and the marginals
    /// of that LP are returned. Returns null unless the re-solve is proven optimal with row duals.</summary>
    public static SolverOutcome? FixedIntegerDuals(BuiltModel b, double[] x,
        System.Func<LinearModel, SolverOutcome> solve)
    {
        var m = b.Model;
        var fixedLP = new LinearModel { Rows = m.Rows, OffDiagonalHessian = m.OffDiagonalHessian, ObjectiveOffset = m.ObjectiveOffset };
        for (var i = 0; i < m.Variables.Count; i++)
        {
            var v = m.Variables[i];
            // Integer variables whose names start with LOTS_ keep their original bounds. Every
            // other integer variable is pinned to its rounded value, and the Integer flag is not
            // copied into the new variable.
            var pinned = v.Integer != 0 && v.Name.StartsWith("LOTS_", System.StringComparison.Ordinal);
            var intLot = v.Integer != 0 && !pinned;
            fixedLP.Variables.Add(new ModelVariable
            {
                Name = v.Name,
                Lower = intLot ? System.Math.Round(x[i]) : v.Lower,
                Upper = intLot ? System.Math.Round(x[i]) : v.Upper,
                Cost = v.Cost,
                QDiagonal = v.QDiagonal
            });
        }
        var outcome = solve(fixedLP);
        // A solve that has no solution, is not proven optimal or has no row duals gives null.
        if (!outcome.HasSolution || !outcome.ProvenOptimal || outcome.RowDuals == null) return null;
        return outcome;
    }

    public static (List<ShadowPriceResult> Rows, Dictionary<(string, string), (string, double)> Lookup) Compute(
        BuiltModel b, double[] x, double[] rowDuals, double[] columnDuals)
    {
        var p = b.Input;
        var (scaleLabel, perUnit) = ObjectiveScale(b, x);
        var results = new List<ShadowPriceResult>();
        var lookup = new Dictionary<(string, string), (string, double)>();

        // (1) every rule/target row the solution actually turned on
        foreach (var rl in b.RowLinks.Where(l => l.Row < rowDuals.Length))
        {
            var dual = rowDuals[rl.Row];
            // A two-sided row is assigned to the side its dual points to: a positive dual means
            // LOWER, and a zero or negative dual means UPPER.
            var side = rl.Side == "BOTH" ? (dual > 0 ? "LOWER" : "UPPER") : rl.Side;
            // Only the part of the dual with the sign that fits the side counts. For example,
            // UPPER with a dual of -0.002, PerUnit 1 and a factor of 1e6 gives 2000.
            var magnitude = side == "LOWER" ? System.Math.Max(0, dual) : System.Math.Max(0, -dual);
            var value = magnitude < Zero ? 0 : magnitude * rl.PerUnit(x) * perUnit;
            var key = (rl.Rule.Id, rl.Group);
            // Keeps the largest value for each (rule id, group) pair. An entry of zero is stored
            // with an empty side.
            if (!lookup.TryGetValue(key, out var best) || value > best.Item2)
                lookup[key] = (value > 0 ? side : "", value);
            if (value <= 0) continue;

            var bound = side == "LOWER" ? rl.Rule.Lower : rl.Rule.Upper;
            // The value per one percent is the value times |bound| / 100, so 2000 with a bound of
            // 0.1 gives 2. It is null when the bound is missing or zero.
            results.Add(new ShadowPriceResult(
                rl.Rule.Id, rl.Group, rl.Rule.Type == "LIQUIDITY" ? "Liquidity limit" : "Constraint",
                rl.Rule.Type, side, bound, BoundUnits(p, rl.Rule), value, scaleLabel,
                bound is { } nb && nb != 0 ? value * System.Math.Abs(nb) / 100.0 : null,
                Describe(rl.Rule)));
        }

        // (2) position / trade caps
        for (var s = 0; s < b.Assets.Count; ++s)
        {
            var a = b.Assets[s];
            foreach (var (v, group, side) in new[]
            {
                (b.Holdings[s], "MAX_NOMINAL", "UPPER"), (b.Holdings[s], "MIN_NOMINAL", "LOWER"),
                (b.Buys[s], "BUY_CAP_NOMINAL", "UPPER"), (b.Sells[s], "SELL_CAP_NOMINAL", "UPPER")
            })
            {
                // Skips any variable index that has no column dual.
                if (v >= columnDuals.Length) continue;
                var model = b.Model.Variables[v];
                var cd = columnDuals[v];
                var bound = side == "UPPER" ? model.Upper : model.Lower;
                // The tolerance grows with the bound, so a bound of 1000 allows a gap of 1e-6.
                var at = System.Math.Abs(x[v] - bound) <= Zero * System.Math.Max(1, bound);
                // An upper cap counts only when the variable is at that cap and its reduced cost
                // is below -1e-9. A lower floor counts only when it is positive, the variable has
                // reached it and its reduced cost is above 1e-9.
                if (!(side == "UPPER" ? at && cd < -Zero : model.Lower > 0 && System.Math.Abs(x[v] - model.Lower) <= Zero * System.Math.Max(1, model.Lower) && cd > Zero))
                    continue;
                var capNominal = (side == "UPPER" ? model.Upper : model.Lower) * a.UnitNominal;
                // The reduced cost is per model unit, so dividing it by UnitNominal gives its
                // worth per unit of nominal.
                var worth = System.Math.Abs(cd) / a.UnitNominal * perUnit;
                results.Add(new ShadowPriceResult(group, a.Bond.Id, "Position limit", "POSITION", side, capNominal,
                    a.Bond.T("CRNCY") + " nominal", worth, scaleLabel,
                    capNominal is 0 ? null : worth * System.Math.Abs(capNominal) / 100.0,
                    a.Bond.T("SECURITY_NAME") + ": " + group + " on the Bonds sheet (or set by a liquidity screen)."));
            }
        }

        // Sorts by value per one percent, with null treated as 0, and then by shadow price, both
        // descending.
        return (results.OrderByDescending(r => r.PerOnePercent ?? 0).ThenByDescending(r => r.ShadowPrice).ToList(), lookup);
    }

    private static string BoundUnits(PortfolioInput p, ConstraintRule r) => r.Type switch
    {
        "CONCENTRATION" => "fraction",
        "AVERAGE" => r.Metric,
        "HOLDINGS_COUNT" or "TRADE_COUNT" => "count",
        "LIQUIDITY" => "nominal",
        "FUTURE_NOTIONAL" when r.Basis == "LIABILITY_SHARE" => "share of liability outgo",
        "COEFFICIENT_SUM" => "measure units",
        _ => r.Currency == "" ? p.BaseCurrency : r.Currency
    };

    private static string Describe(ConstraintRule r)
        => r.Description.Length > 0 ? r.Description : r.Type + (r.Metric.Length > 0 ? " " + r.Metric : "");
}
