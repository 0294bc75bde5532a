/*
 * Builds a linear optimisation model of a bond portfolio from the input and per-lot analytics,
 * without solving it. Build first creates hold, buy and sell variables per lot and ties them to
 * existing positions and to settlement cash, then adds liquidity, cash-ledger, count-flag, CVaR,
 * risk and sector structures. Only after that does it turn each enabled constraint rule into rows
 * through AddRule and AddBound. AddBound records a RowLink and AddRule a report for each row, so
 * results can be traced back to the rule that produced them. SetObjective is called separately on
 * the built model and may add its own helper variables and rows.
 */
using System.Globalization;

namespace MimeNo.Optimiser;

/// <summary>Translates portfolio input to model variables, rows, and traceable limits. No solving here.</summary>
public static class ModelBuilder
{
    /// <summary>
    /// Used as an effectively infinite bound for unbounded variables and one-sided rows.
    /// </summary>
    const double Inf = 1e30;

    /// <summary>
    /// Quantities are in units of each lot's UnitNominal, and money is divided by p.Scale so
    /// coefficients stay in a moderate range. The order of steps matters: BuildLiquidity can set
    /// buy upper bounds to zero before BuildTradeFlags reads them. The flag, CVaR and cash
    /// structures must exist before AddRule runs, because count, CVAR and CASH_BALANCE rules refer
    /// to them.
    /// </summary>
    public static BuiltModel Build(PortfolioInput p, List<BondAnalytics> assets)
    {
        var b = new BuiltModel { Input = p, Assets = assets };
        var m = b.Model;
        int n = assets.Count;
        b.Holdings = new int[n]; b.Buys = new int[n]; b.Sells = new int[n];

        for (int i = 0; i < n; i++)
        {
            var a = assets[i]; var bond = a.Bond; double u = a.UnitNominal;
            // Existing nominal of 5,000,000 with a UnitNominal of 1,000,000 gives hold = 5 units.
            double hold = bond.N("EXISTING_NOMINAL") / u;
            // A lot that is not ELIGIBLE has its holding bounded to zero, unless LOCKED pins it
            // below.
            double low = bond.B("ELIGIBLE") ? bond.N("MIN_NOMINAL") / u : 0;
            double high = bond.B("ELIGIBLE") ? bond.N("MAX_NOMINAL") / u : 0;
            // A locked lot is pinned to its current holding, and its buy and sell caps below
            // become zero.
            if (bond.B("LOCKED")) low = high = hold;
            b.Holdings[i] = m.AddVariable("HOLD_" + bond.Id, low, high, 0);
            b.Buys[i] = m.AddVariable("BUY_" + bond.Id, 0, bond.B("ALLOW_BUY") && !bond.B("LOCKED") && bond.B("ELIGIBLE") ? bond.N("BUY_CAP_NOMINAL") / u : 0, 0);
            // A lot can never be sold below zero because the sell cap is at most the existing
            // holding.
            b.Sells[i] = m.AddVariable("SELL_" + bond.Id, 0, bond.B("ALLOW_SELL") && !bond.B("LOCKED") ? Math.Min(hold, bond.N("SELL_CAP_NOMINAL") / u) : 0, 0);
            // Holding − buy + sell = existing, so the final holding is existing + buy − sell.
            m.AddRow("POSITION_" + bond.Id, new Dictionary<int, double> { [b.Holdings[i]] = 1, [b.Buys[i]] = -1, [b.Sells[i]] = 1 }, hold, hold, "SYSTEM");
        }

        // Cash left after day-one trading; its lower bound of zero keeps purchases from costing
        // more than the money available.
        b.Cash0 = m.AddVariable("SETTLEMENT_CASH", 0, Inf, 0);
        var selfFinance = new Dictionary<int, double> { [b.Cash0] = 1 };
        for (int i = 0; i < n; i++)
        {
            var a = assets[i]; double price = a.MarketPerUnit / p.Scale; double half = a.Bond.N("HALF_SPREAD_BP") / 10000.0;
            // Buys cost the price plus half the spread and sells return the price minus it. With
            // price 1.0 and 5 bp, a buy costs 1.0005 per unit and a sale returns 0.9995.
            selfFinance[b.Buys[i]] = price * (1 + half);
            selfFinance[b.Sells[i]] = -price * (1 - half);
        }
        // For funding objectives the funding amount is itself a variable, capped by
        // MaximumInitialFunding or else FundingCash. The row then reads cash + purchases − sales −
        // funding = 0.
        if (FundsDayOne(p.S("Objective")))
        {
            b.FundingVariable = m.AddVariable("INITIAL_FUNDING", 0, p.OptionalN("MaximumInitialFunding", p.N("FundingCash")) / p.Scale, 0);
            selfFinance[b.FundingVariable] = -1;
            m.AddRow("SELF_FINANCING", selfFinance, 0, 0, "SYSTEM");
        }
        else
        {
            // Otherwise funding is fixed, so cash + purchase cost − sale proceeds equals
            // FundingCash.
            m.AddRow("SELF_FINANCING", selfFinance, p.N("FundingCash") / p.Scale, p.N("FundingCash") / p.Scale, "SYSTEM");
        }
        // Market value of the final holdings must be at least MinimumPortfolioValue.
        m.AddRow("POSITIVE_PORTFOLIO", HoldingsCoefficients(b, assets.Select(a => a.MarketPerUnit / p.Scale).ToArray()), p.N("MinimumPortfolioValue") / p.Scale, Inf, "SYSTEM");
        BuildLiquidity(b);
        // The planning ledger and the simple monthly cash roll are alternatives, and only one of
        // them is built.
        if (p.PlanningEnabled) PlanningLedger.Build(b);
        else BuildCash(b);

        var countHoldings = CountScope(b, "HOLDINGS_COUNT");
        // Holding flags are needed for round lots or when any lot falls under an enabled
        // HOLDINGS_COUNT rule.
        if (p.B("RoundLots") || countHoldings.Count > 0) BuildHoldingFlags(b, countHoldings);
        var countTrades = CountScope(b, "TRADE_COUNT");
        if (countTrades.Count > 0) BuildTradeFlags(b, countTrades);
        // CVaR variables are built only when the objective or an enabled CVAR rule needs them.
        if (p.S("Objective") == "MIN_CVAR" || p.Constraints.Any(c => c.Enabled && c.Type == "CVAR")) BuildCvar(b);
        BuildRiskComponents(b);
        SectorRisk.Build(b);

        // Rules come last so they can refer to every variable created above.
        foreach (var rule in p.Constraints.Where(c => c.Enabled))
            AddRule(b, rule);
        return b;
    }

    /// <summary>
    /// Coefficients are matched to assets by position, so the array must have one entry per asset.
    /// Entries with magnitude 1e-16 or less are dropped to keep rows sparse.
    /// </summary>
    public static Dictionary<int, double> HoldingsCoefficients(BuiltModel b, double[] coefficients) =>
        b.Holdings.Select((v, i) => (v, coefficients[i])).Where(x => Math.Abs(x.Item2) > 1e-16).ToDictionary(x => x.v, x => x.Item2);
    /// <summary>
    /// These objectives treat initial funding as a decision variable rather than a fixed amount.
    /// </summary>
    public static bool FundsDayOne(string objective) => objective is "MIN_INITIAL_FUNDING" or "MIN_FUNDING_AND_CAPITAL_COST";

    /// <summary>
    /// Adds per-issue caps on purchases based on amount outstanding and average daily volume, and
    /// can block buying of small issues entirely.
    /// </summary>
    static void BuildLiquidity(BuiltModel b)
    {
        var p = b.Input;
        double upperRatio = p.OptionalN("LiquidityMaxShareOfOutstanding", 0);
        double adv = p.OptionalN("LiquidityAdvMultiple", 0);
        double minimum = p.OptionalN("LiquidityMinimumOutstanding", 0);
        // With all three settings at zero or below, no liquidity limit applies.
        if (upperRatio <= 0 && adv <= 0 && minimum <= 0) return;
        // Only lots that can still be bought are grouped, by ISIN and ignoring case, so several
        // lots of one issue share a single limit.
        var issues = Enumerable.Range(0, b.Assets.Count).Where(i => b.Model.Variables[b.Buys[i]].Upper > 0)
            .GroupBy(i => b.Assets[i].Bond.T("ID_ISIN"), StringComparer.OrdinalIgnoreCase);
        foreach (var issue in issues)
        {
            // Outstanding amount, volume, currency and FX are taken from the first lot of the
            // issue.
            var first = b.Assets[issue.First()]; var bond = first.Bond;
            double outstanding = bond.N("AMT_OUTSTANDING"); double daily = bond.N("AVG_DAILY_VOLUME");
            // An issue whose outstanding amount converted by FX is below the minimum cannot be
            // bought at all; its buy caps are zeroed and no limit rows are added.
            if (minimum > 0 && outstanding * first.Fx < minimum) { foreach (int i in issue) b.Model.Variables[b.Buys[i]].Upper = 0; continue; }
            var limits = new List<(string Id, double Value, string Units)>();
            // For example, a ratio of 0.05 on 500,000,000 outstanding allows 25,000,000 nominal to
            // be bought.
            if (upperRatio > 0) limits.Add(("LIQUIDITY_SHARE", upperRatio * outstanding, $"Purchases of an issue at most {upperRatio:P2} of its amount outstanding"));
            if (adv > 0 && daily > 0) limits.Add(("LIQUIDITY_ADV", adv * daily, $"Purchases of an issue at most {adv:0.##} × its average daily volume"));
            foreach (var limit in limits)
            {
                var rule = new ConstraintRule { Id = limit.Id, Enabled = true, Type = "LIQUIDITY", Basis = "PAR", Upper = limit.Value, HardSoft = "HARD", Description = limit.Units };
                // Both the nominal bought and the limit are multiplied by Fx / Scale, which keeps
                // the row consistent with other money rows. The same factor is recorded on the row
                // link.
                double scale = first.Fx / p.Scale;
                var coefficients = issue.ToDictionary(i => b.Buys[i], i => b.Assets[i].UnitNominal * scale);
                b.Model.AddRow($"{limit.Id}_{issue.Key}", coefficients, -Inf, limit.Value * scale, limit.Id);
                b.RowLinks.Add(new RowLink(b.Model.Rows.Count - 1, rule, issue.Key, "UPPER", _ => scale));
                var buys = issue.ToArray();
                // The report gives the nominal bought in the issue's own currency, unscaled.
                b.Reports.Add(new() { Rule = rule, Group = issue.Key, Units = $"{bond.T("CRNCY")} nominal bought", Actual = x => buys.Sum(i => x[b.Buys[i]] * b.Assets[i].UnitNominal) });
            }
        }
    }

    /// <summary>
    /// Builds a chain of cash variables, one per date node, where each node's cash is the previous
    /// cash grown at the base-currency curve, plus coupons and principal from holdings, minus
    /// liabilities due.
    /// </summary>
    static void BuildCash(BuiltModel b)
    {
        var p = b.Input;
        var startMonth = new DateTime(p.AsOf.Year, p.AsOf.Month, 1);
        // Month ends are the last day of each month from the as-of month onward; an as-of date of
        // 15 March gives 31 March first. Months must be at least one, otherwise monthEnds[^1]
        // throws.
        var monthEnds = Enumerable.Range(1, p.Months).Select(t => startMonth.AddMonths(t).AddDays(-1)).ToList();
        var horizon = monthEnds[^1];
        // Nodes are every flow date, liability date and month end after the as-of date and up to
        // the horizon, without duplicates and in ascending order.
        var nodes = b.Assets.SelectMany(a => a.LedgerFlows.Select(f => f.Date)).Concat(p.Liabilities.Select(l => l.Date)).Concat(monthEnds)
            .Where(d => d > p.AsOf && d <= horizon).Distinct().OrderBy(d => d).ToArray();
        var curve = p.Curves.Where(c => c.Currency == p.BaseCurrency).OrderBy(c => c.TenorYears).ToArray();
        DateTime prev = p.AsOf; int cash = b.Cash0;
        foreach (var date in nodes)
        {
            var coupon = b.Assets.Select(a => a.Flow(date, date, "COUPON") / p.Scale).ToArray();
            var principal = b.Assets.Select(a => a.Flow(date, date, "PRINCIPAL") / p.Scale).ToArray();
            // Liabilities due on this exact date, converted to base currency and scaled.
            double rhs = p.Liabilities.Where(l => l.Date == date).Sum(l => l.Amount * p.FxFor(l.Currency)) / p.Scale;
            double t0 = (prev - p.AsOf).TotalDays / 365.0, t1 = (date - p.AsOf).TotalDays / 365.0;
            // The growth factor between the previous node and this one, from interpolated zero
            // rates with continuous compounding: exp(r1·t1 − r0·t0).
            double rolled = Math.Exp(Analytics.Interpolate(curve, t1) * t1 - Analytics.Interpolate(curve, t0) * t0);
            int next = b.Model.AddVariable("CASH_" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), 0, Inf, 0);
            // The row gives next − rolled·previous − (coupon + principal)·holdings = −liabilities.
            // Since cash cannot go negative, every liability must be covered.
            var row = HoldingsCoefficients(b, coupon.Zip(principal, (c, q) => -c - q).ToArray());
            row[next] = 1; row[cash] = -rolled;
            b.Model.AddRow("CASH_ROLL_" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), row, -rhs, -rhs, "SYSTEM");
            b.CashNodes.Add(new CashNode(date, next, rolled, rhs, coupon, principal));
            // Each node's cash becomes the starting balance for the next node.
            cash = next; prev = date;
        }
    }

    /// <summary>Lines covered by an enabled count rule of the given type.</summary>
    public static HashSet<int> CountScope(BuiltModel b, string type)
    {
        // A lot counts only if it falls in a group for which ScenarioInputs.ForGroup returns a
        // rule, which is the same test AddRule applies later.
        var scope = new HashSet<int>();
        foreach (var rule in b.Input.Constraints.Where(c => c.Enabled && c.Type == type))
            foreach (var (group, indices) in Groups(b, rule))
                if (ScenarioInputs.ForGroup(rule, group) is not null) scope.UnionWith(indices);
        return scope;
    }

    /// <summary>
    /// Adds a held/not-held flag per lot where counting or a minimum size needs one, and a lot grid
    /// when round lots are on. HoldingFlags stays −1 for lots without a flag.
    /// </summary>
    static void BuildHoldingFlags(BuiltModel b, HashSet<int> counted)
    {
        var p = b.Input;
        bool lots = p.B("RoundLots");
        b.HoldingFlags = Enumerable.Repeat(-1, b.Assets.Count).ToArray();
        for (int i = 0; i < b.Assets.Count; i++)
        {
            var asset = b.Assets[i]; int holding = b.Holdings[i];
            var value = b.Model.Variables[holding];
            double high = value.Upper;
            // The minimum size is the larger of the count rule's minimum and the lot's minimum
            // piece, both converted to units.
            double minimum = Math.Max(counted.Contains(i) ? p.N("MinimumHoldingBasePar") / 1e6 : 0,
                lots ? asset.Bond.N("MIN_PIECE") / asset.UnitNominal : 0);
            // A fixed holding needs no linking rows. Its flag, added only for counted lots, is
            // pinned to 1 when the fixed level is positive and meets the minimum, otherwise to 0.
            if (value.Lower == value.Upper)
            {
                int forced = value.Lower > 0 && value.Lower >= minimum ? 1 : 0;
                if (counted.Contains(i)) b.HoldingFlags[i] = b.Model.AddVariable("HELD_" + asset.Bond.Id, forced, forced, 1);
                continue;
            }
            if (counted.Contains(i) || minimum > 0)
            {
                // The flag's upper bound is 0 when the lot cannot be held at all.
                int flag = b.Model.AddVariable("HELD_" + asset.Bond.Id, 0, high > 0 ? 1 : 0, 1);
                b.HoldingFlags[i] = flag;
                // Together these rows force the holding to be zero when the flag is 0, and between
                // the minimum and the cap when it is 1. With a minimum of 2 and a cap of 10, the
                // holding is 0 or in [2, 10].
                b.Model.AddRow("HOLD_MAX_" + asset.Bond.Id, new() { [holding] = 1, [flag] = -high }, -Inf, 0, "SYSTEM");
                b.Model.AddRow("HOLD_MIN_" + asset.Bond.Id, new() { [holding] = 1, [flag] = -minimum }, 0, Inf, "SYSTEM");
            }
            if (lots)
            {
                double increment = asset.Bond.N("MIN_INCREMENT") / asset.UnitNominal;
                // Adding 1e-9 stops a ratio such as 39.9999999 from dropping a full lot. A cap of
                // 10 with an increment of 0.25 gives 40 lots.
                int lotVariable = b.Model.AddVariable("LOTS_" + asset.Bond.Id, 0, Math.Floor(high / increment + 1e-9), 1);
                // The holding must equal a whole number of increments.
                b.Model.AddRow("LOT_GRID_" + asset.Bond.Id, new() { [holding] = 1, [lotVariable] = -increment }, 0, 0, "SYSTEM");
            }
        }
    }

    /// <summary>
    /// Adds a traded flag per counted lot, a minimum trade size, and a side flag that permits
    /// either buying or selling a lot but not both.
    /// </summary>
    static void BuildTradeFlags(BuiltModel b, HashSet<int> counted)
    {
        b.TradeFlags = Enumerable.Repeat(-1, b.Assets.Count).ToArray();
        // Lots are visited in ascending index order, so rows are added in a stable order.
        foreach (int i in counted.Order())
        {
            int buy = b.Buys[i], sell = b.Sells[i];
            double high = b.Model.Variables[buy].Upper + b.Model.Variables[sell].Upper;
            int traded = b.Model.AddVariable("TRADED_" + b.Assets[i].Bond.Id, 0, high > 0 ? 1 : 0, 1);
            b.TradeFlags[i] = traded;
            int side = b.Model.AddVariable("BUY_SIDE_" + b.Assets[i].Bond.Id, 0, 1, 1);
            // Buy + sell is capped by the larger single-side cap times the flag, so no trade is
            // possible when the flag is 0.
            b.Model.AddRow("TRADE_MAX_" + i, new() { [buy] = 1, [sell] = 1, [traded] = -Math.Max(b.Model.Variables[buy].Upper, b.Model.Variables[sell].Upper) }, -Inf, 0, "SYSTEM");
            // When the flag is 1, buy + sell must reach MinimumTradeBasePar / 1e6.
            b.Model.AddRow("TRADE_MIN_" + i, new() { [buy] = 1, [sell] = 1, [traded] = -b.Input.N("MinimumTradeBasePar") / 1e6 }, 0, Inf, "SYSTEM");
            b.Model.AddRow("BUY_DIRECTION_" + i, new() { [buy] = 1, [side] = -b.Model.Variables[buy].Upper }, -Inf, 0, "SYSTEM");
            // This gives sell ≤ sellCap·(1 − side), so side = 1 allows only buying and side = 0
            // only selling.
            b.Model.AddRow("SELL_DIRECTION_" + i, new() { [sell] = 1, [side] = b.Model.Variables[sell].Upper }, -Inf, b.Model.Variables[sell].Upper, "SYSTEM");
        }
    }

    /// <summary>
    /// Adds the VaR level eta and one excess variable per scenario, with excess ≥ loss − eta.
    /// CvarExpression combines these terms.
    /// </summary>
    static void BuildCvar(BuiltModel b)
    {
        b.CvarEta = b.Model.AddVariable("CVAR_ETA", -Inf, Inf, 0);
        foreach (var s in b.Input.Scenarios)
        {
            int e = b.Model.AddVariable("CVAR_EXCESS_" + s.Id, 0, Inf, 0);
            b.CvarExcess[s.Id] = e;
            // Each row is scenario loss of the holdings − eta − excess ≤ 0, and excess is
            // non-negative, so excess is the part of the loss above eta.
            var row = HoldingsCoefficients(b, b.Assets.Select(a => a.ScenarioLossPerUnit[s.Id] / b.Input.Scale).ToArray());
            row[b.CvarEta] = -1; row[e] = -1;
            b.Model.AddRow("CVAR_TAIL_" + s.Id, row, -Inf, 0, "SYSTEM");
        }
    }

    /// <summary>
    /// Builds the exposure vectors used by the variance and tracking-error objectives: one per risk
    /// factor, and one idiosyncratic component per ISIN.
    /// </summary>
    static void BuildRiskComponents(BuiltModel b)
    {
        // A factor's coefficient per lot is market value per unit / Scale × beta × annual
        // volatility. The benchmark side sums BENCHMARK_WEIGHT × beta × volatility.
        foreach (var f in b.Input.RiskFactors)
            b.RiskComponents.Add(new(f.Id, b.Assets.Select(a => a.MarketPerUnit / b.Input.Scale * Analytics.FactorBeta(f, a.Bond) * f.AnnualVolatility).ToArray(),
                b.Assets.Sum(a => a.Bond.N("BENCHMARK_WEIGHT") * Analytics.FactorBeta(f, a.Bond) * f.AnnualVolatility)));
        // Each ISIN gets its own component, built only from lots of that ISIN and their one-year
        // idiosyncratic volatility.
        foreach (var security in b.Assets.Select(a => a.Bond.T("ID_ISIN")).Distinct())
            b.RiskComponents.Add(new("IDIO_" + security,
                b.Assets.Select(a => a.Bond.T("ID_ISIN") == security ? a.MarketPerUnit / b.Input.Scale * a.Bond.N("IDIO_VOL_1Y") : 0).ToArray(),
                b.Assets.Where(a => a.Bond.T("ID_ISIN") == security).Sum(a => a.Bond.N("BENCHMARK_WEIGHT") * a.Bond.N("IDIO_VOL_1Y"))));
    }

    /// <summary>
    /// Applies the rule's filter, then either returns all matching lots as one group named ALL or
    /// splits them by the GroupBy field, ignoring case. The ALL group can be empty.
    /// </summary>
    static IEnumerable<(string Group, int[] Indices)> Groups(BuiltModel b, ConstraintRule rule)
    {
        var filter = BondFilter.Parse(rule.Filter, b.Input);
        int[] scope = Enumerable.Range(0, b.Assets.Count).Where(i => filter(b.Assets[i].Bond)).ToArray();
        return rule.GroupBy == "" ? new[] { ("ALL", scope) } :
            scope.GroupBy(i => b.Assets[i].Bond.T(rule.GroupBy), StringComparer.OrdinalIgnoreCase).Select(g => (g.Key, g.ToArray()));
    }

    /// <summary>
    /// Scales a bound to model units while keeping null, which means the side is unbounded.
    /// </summary>
    static double? Bound(double? value, double scale) => value.HasValue ? value.Value / scale : null;

    /// <summary>
    /// Turns one enabled rule into rows and reports. Planning rules, cash balances and CVaR are
    /// handled first, and the remaining types go group by group.
    /// </summary>
    static void AddRule(BuiltModel b, ConstraintRule sourceRule)
    {
        var p = b.Input;
        // When PlanningConstraints accepts the rule, nothing else here runs.
        if (PlanningConstraints.Add(b, sourceRule, AddBound)) return;
        if (sourceRule.Type == "CASH_BALANCE")
        {
            // Checks the settlement cash at the as-of date and every cash node within the rule's
            // period. Start and End must both be set.
            var nodes = new[] { (p.AsOf, b.Cash0) }.Concat(b.CashNodes.Select(c => (c.Date, c.Variable))).Where(c => c.Item1 >= sourceRule.Start!.Value && c.Item1 <= sourceRule.End!.Value).ToList();
            if (nodes.Count == 0) throw new InvalidDataException(sourceRule.Id + ": no cash dates lie in this period.");
            foreach (var node in nodes)
            {
                // Each date becomes its own bound, named by the date.
                AddBound(b, sourceRule, node.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), new() { [node.Item2] = 1 }, Bound(sourceRule.Lower, p.Scale), Bound(sourceRule.Upper, p.Scale));
                b.Reports.Add(new() { Rule = sourceRule, Group = node.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Units = p.BaseCurrency, Actual = x => x[node.Item2] * p.Scale });
            }
            return;
        }
        if (sourceRule.Type == "CVAR")
        {
            // CVaR takes only an upper bound, applied to the expression built by BuildCvar.
            AddBound(b, sourceRule, "ALL", b.CvarExpression(), null, Bound(sourceRule.Upper, p.Scale));
            b.Reports.Add(new() { Rule = sourceRule, Units = p.BaseCurrency, Actual = x => Reporting.Cvar(b, x) * p.Scale });
            return;
        }
        foreach (var (group, indices) in Groups(b, sourceRule))
        {
            // A null result from ForGroup skips the group.
            var rule = ScenarioInputs.ForGroup(sourceRule, group); if (rule is null) continue;
            Dictionary<int, double> coefficients = new();
            double? lower = rule.Lower, upper = rule.Upper;
            Func<double[], double?> actual; string units = p.BaseCurrency;
            // A runoff basis makes the weights depend on the check date, so these rules are
            // expanded per date elsewhere.
            if (rule.Type is "CONCENTRATION" or "AVERAGE" && Schema.IsRunoff(rule.Basis))
            { AddRunoffRule(b, rule, group, indices); continue; }
            switch (rule.Type)
            {
                case "CONCENTRATION":
                {
                    var share = new double[b.Assets.Count];
                    // Denominator holds the basis of each lot per unit; share keeps it only for
                    // lots in the group and zero for the rest.
                    var denominator = b.Assets.Select(a => a.Basis(rule.Basis) / p.Scale).ToArray();
                    foreach (int i in indices) share[i] = denominator[i];
                    // A hard TOTAL rule on the same basis, over the whole portfolio, with equal
                    // lower and upper bounds fixes the denominator. The ratio bound can then use
                    // the group total directly.
                    var fixedDenominator = p.Constraints.FirstOrDefault(c => c.Enabled && c.HardSoft == "HARD" && c.Type == "TOTAL" && c.Metric == rule.Basis
                        && c.Filter == "" && c.GroupBy == "" && c.Lower.HasValue && c.Lower == c.Upper);
                    Func<double[], double> whole = x => b.Assets.Select((a, i) => x[b.Holdings[i]] * denominator[i]).Sum();
                    if (fixedDenominator is not null)
                        AddBound(b, rule, group, HoldingsCoefficients(b, share), lower * fixedDenominator.Lower / p.Scale, upper * fixedDenominator.Lower / p.Scale, _ => fixedDenominator.Lower!.Value / p.Scale);
                    else
                    {
                        // Group ≥ low × whole becomes Σ(share − low·denominator)·x ≥ 0. With low
                        // 0.1, group 30 and whole 200, this gives 30 − 20 = 10 ≥ 0, which passes.
                        if (lower is not null) { double low = lower.Value; AddBound(b, rule, group + "_MIN", HoldingsCoefficients(b, share.Zip(denominator, (v, d) => v - low * d).ToArray()), 0, null, whole); }
                        if (upper is not null) { double high = upper.Value; AddBound(b, rule, group + "_MAX", HoldingsCoefficients(b, share.Zip(denominator, (v, d) => v - high * d).ToArray()), null, 0, whole); }
                    }
                    actual = x =>
                    {
                        double total = b.Assets.Select((a, i) => x[b.Holdings[i]] * a.Basis(rule.Basis)).Sum();
                        // The reported fraction is null when the whole portfolio's basis is
                        // essentially zero.
                        return total <= 1e-12 ? null : indices.Sum(i => x[b.Holdings[i]] * b.Assets[i].Basis(rule.Basis)) / total;
                    };
                    b.Reports.Add(new() { Rule = rule, Group = group, Units = "fraction", Actual = actual });
                    continue;
                }
                case "AVERAGE":
                {
                    Func<double[], double> weight = x => indices.Sum(i => x[b.Holdings[i]] * (b.Assets[i].Basis(rule.Basis) / p.Scale));
                    // Average ≥ low becomes Σ w·(metric − low)·x ≥ 0. Two equal weights with
                    // metrics 3 and 5 and a low of 4 give −1 + 1 = 0, which passes.
                    if (lower is not null) { double low = lower.Value; AddBound(b, rule, group + "_MIN", indices.ToDictionary(i => b.Holdings[i], i => b.Assets[i].Basis(rule.Basis) / p.Scale * (b.Assets[i].Bond.N(rule.Metric) - low)), 0, null, weight); }
                    if (upper is not null) { double high = upper.Value; AddBound(b, rule, group + "_MAX", indices.ToDictionary(i => b.Holdings[i], i => b.Assets[i].Basis(rule.Basis) / p.Scale * (b.Assets[i].Bond.N(rule.Metric) - high)), null, 0, weight); }
                    actual = x =>
                    {
                        double total = indices.Sum(i => x[b.Holdings[i]] * b.Assets[i].Basis(rule.Basis));
                        return total <= 1e-12 ? null : indices.Sum(i => x[b.Holdings[i]] * b.Assets[i].Basis(rule.Basis) * b.Assets[i].Bond.N(rule.Metric)) / total;
                    };
                    b.Reports.Add(new() { Rule = rule, Group = group, Units = rule.Metric, Actual = actual });
                    continue;
                }
                case "COLLATERAL":
                    AddCollateralRule(b, rule, indices);
                    continue;
                // The remaining types are plain linear sums over holdings. Their bounds are scaled
                // by Scale, while the actual values are reported unscaled.
                case "TOTAL": foreach (int i in indices) coefficients[b.Holdings[i]] = Analytics.TotalCoefficient(b.Assets[i], rule.Metric) / p.Scale;
                    actual = x => indices.Sum(i => Analytics.TotalCoefficient(b.Assets[i], rule.Metric) * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale); break;
                case "FIELD_SUM": foreach (int i in indices) coefficients[b.Holdings[i]] = b.Assets[i].Basis(rule.Basis) * b.Assets[i].Bond.N(rule.Metric) / p.Scale;
                    // Units read as the basis name and metric name joined by an asterisk.
                    actual = x => indices.Sum(i => b.Assets[i].Basis(rule.Basis) * b.Assets[i].Bond.N(rule.Metric) * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale); units = rule.Basis + " * " + rule.Metric; break;
                case "CASHFLOW":
                    // Start and End must be set, since the flow window comes from them.
                    foreach (int i in indices) coefficients[b.Holdings[i]] = b.Assets[i].Flow(rule.Start!.Value, rule.End!.Value, rule.Metric) / p.Scale;
                    actual = x => indices.Sum(i => b.Assets[i].Flow(rule.Start!.Value, rule.End!.Value, rule.Metric) * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale); break;
                case "SCENARIO_LOSS":
                    foreach (int i in indices) coefficients[b.Holdings[i]] = b.Assets[i].ScenarioLossPerUnit[rule.Scenario] / p.Scale;
                    actual = x => indices.Sum(i => b.Assets[i].ScenarioLossPerUnit[rule.Scenario] * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale); break;
                case "KEY_RATE_DV01":
                    foreach (int i in indices) coefficients[b.Holdings[i]] = b.Assets[i].KeyRateDv01PerUnit[rule.Metric] / p.Scale;
                    actual = x => indices.Sum(i => b.Assets[i].KeyRateDv01PerUnit[rule.Metric] * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale);
                    units += "/bp"; break;
                // Turnover is the market value of buys plus sells, and only an upper bound
                // applies.
                case "TURNOVER": foreach (int i in indices)
                    { coefficients[b.Buys[i]] = b.Assets[i].MarketPerUnit / p.Scale; coefficients[b.Sells[i]] = b.Assets[i].MarketPerUnit / p.Scale; }
                    actual = x => indices.Sum(i => (x[b.Buys[i]] + x[b.Sells[i]]) * b.Assets[i].MarketPerUnit);
                    lower = null; upper = Bound(upper, p.Scale); break;
                case "CUSTOM":
                    // ToDictionary throws if the same lot id appears twice for this constraint.
                    // Lots without a term get a coefficient of zero.
                    var terms = p.CustomTerms.Where(t => t.ConstraintId == rule.Id).ToDictionary(t => t.LotId, t => t.CoefficientPerNominal);
                    foreach (int i in indices) coefficients[b.Holdings[i]] = terms.GetValueOrDefault(b.Assets[i].Bond.Id) * b.Assets[i].UnitNominal / p.Scale;
                    actual = x => indices.Sum(i => terms.GetValueOrDefault(b.Assets[i].Bond.Id) * b.Assets[i].UnitNominal * x[b.Holdings[i]]);
                    lower = Bound(lower, p.Scale); upper = Bound(upper, p.Scale); units = "custom units"; break;
                // Sums the flags created by BuildHoldingFlags. Flags exist for exactly these
                // indices, because CountScope used the same groups.
                case "HOLDINGS_COUNT": foreach (int i in indices) coefficients[b.HoldingFlags[i]] = 1;
                    // Flag values are rounded because the solution may carry small non-integer
                    // noise.
                    actual = x => indices.Sum(i => Math.Round(x[b.HoldingFlags[i]])); units = "lots"; break;
                // The flags are those from BuildTradeFlags, which runs whenever a TRADE_COUNT rule
                // covers any lot.
                case "TRADE_COUNT": foreach (int i in indices) coefficients[b.TradeFlags[i]] = 1;
                    actual = x => indices.Sum(i => Math.Round(x[b.TradeFlags[i]])); units = "traded lots"; break;
                // An unknown rule type stops the whole build.
                default: throw new InvalidDataException("Unsupported type " + rule.Type + ".");
            }
            AddBound(b, rule, group, coefficients, lower, upper);
            b.Reports.Add(new() { Rule = rule, Group = group, Units = units, Actual = actual });
        }
    }

    // Planned runoffs change every asset's stock on every check date, so each date is its own bound.
    static void AddRunoffRule(BuiltModel b, ConstraintRule rule, string group, int[] indices)
    {
        var p = b.Input;
        // Dates come from PlanningMath.CheckDates; after adding the start date, duplicates are
        // removed and dates sorted.
        var checks = PlanningMath.CheckDates(b, rule).ToList();
        // The rule's own start date is also checked.
        if (rule.Start is DateTime start && start >= p.AsOf && start <= p.Horizon && !checks.Contains(start)) checks.Insert(0, start);
        foreach (var date in checks.Distinct().Order())
        {
            // The basis each lot would have after runoff at this date, per unit and scaled.
            var weights = b.Assets.Select(a => a.Runoff(date, rule.Basis) / p.Scale).ToArray();
            string key = group + "@" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var levels = new[] { rule.Lower, rule.Upper };
            // A bound schedule replaces the rule's fixed levels with levels for this date.
            if (rule.BoundSchedule != "")
            {
                var (low, high) = PlanningMath.Bounds(p, rule, date);
                levels = new[] { low, high };
            }
            // A cloned rule lets each date's row link and report carry its own bounds.
            var r = ScenarioInputs.Clone(rule);
            r.Lower = levels[0]; r.Upper = levels[1];
            if (rule.Type == "CONCENTRATION")
            {
                var denominator = new double[b.Assets.Count];
                foreach (int i in indices) denominator[i] = weights[i];
                Func<double[], double> whole = x => weights.Select((w, i) => w * x[b.Holdings[i]]).Sum();
                if (r.Lower is { } low)
                    AddBound(b, r, key + "_MIN", HoldingsCoefficients(b, denominator.Zip(weights, (v, d) => v - low * d).ToArray()), 0, null, whole);
                if (r.Upper is { } high)
                    AddBound(b, r, key + "_MAX", HoldingsCoefficients(b, denominator.Zip(weights, (v, d) => v - high * d).ToArray()), null, 0, whole);
                b.Reports.Add(new()
                {
                    Rule = r, Group = key, Units = "fraction",
                    Actual = x => whole(x) <= 1e-12 ? null : indices.Sum(i => weights[i] * x[b.Holdings[i]]) / whole(x),
                    Tolerance = x => Tolerance(p, whole(x))
                });
            }
            else
            {
                Func<double[], double> weight = x => indices.Sum(i => weights[i] * x[b.Holdings[i]]);
                if (r.Lower is { } low)
                    AddBound(b, r, key + "_MIN", indices.ToDictionary(i => b.Holdings[i], i => weights[i] * (b.Assets[i].Bond.N(rule.Metric) - low)), 0, null, weight);
                if (r.Upper is { } high)
                    AddBound(b, r, key + "_MAX", indices.ToDictionary(i => b.Holdings[i], i => weights[i] * (b.Assets[i].Bond.N(rule.Metric) - high)), null, 0, weight);
                b.Reports.Add(new()
                {
                    Rule = r, Group = key, Units = rule.Metric,
                    Actual = x => weight(x) <= 1e-12 ? null : indices.Sum(i => weights[i] * x[b.Holdings[i]] * b.Assets[i].Bond.N(rule.Metric)) / weight(x),
                    Tolerance = x => Tolerance(p, weight(x))
                });
            }
        }
    }

    /// <summary>A ratio of small positive weights can exceed the bound when the solver satisfies the linearised row.</summary>
    public static double Tolerance(PortfolioInput p, double weight) => weight <= 1e-12 ? 0 : p.N("FeasibilityTolerance") * 5 / weight;

    /// <summary>Haircut value minus derivative scenario loss.</summary>
    static void AddCollateralRule(BuiltModel b, ConstraintRule rule, int[] indices)
    {
        var p = b.Input;
        // The haircut column defaults to COLLATERAL_HAIRCUT. Single throws unless exactly one
        // scenario has the given id.
        string column = rule.Metric == "" ? "COLLATERAL_HAIRCUT" : rule.Metric;
        var scenario = rule.Scenario == "" ? null : p.Scenarios.Single(s => s.Id == rule.Scenario);
        var value = new double[b.Assets.Count];
        foreach (int i in indices)
        {
            var a = b.Assets[i];
            // The haircut is limited to [0, 1]. A market value of 100, a scenario loss of 4 and a
            // haircut of 0.1 give (100 − 4) × 0.9 = 86.4.
            value[i] = (a.MarketPerUnit - (scenario is null ? 0 : a.ScenarioLossPerUnit[scenario.Id])) * (1 - Math.Clamp(a.Bond.N(column), 0, 1));
        }
        var coefficients = HoldingsCoefficients(b, value.Select(v => v / p.Scale).ToArray());
        var swapLoss = new Dictionary<int, double>();
        if (scenario is not null)
        {
            foreach (var swap in b.Swaps)
            {
                // Each swap's scenario loss is computed per 100 base and converted by LocalPerUnit
                // / 100. Swaps with zero loss are skipped.
                double loss = DerivativeAnalytics.ScenarioLossPer100Base(p, swap.Spec, scenario) * swap.LocalPerUnit / 100;
                if (loss == 0) continue;
                swapLoss[swap.Variable] = loss;
                // Swap losses reduce collateral value without any haircut and are added to any
                // coefficient the swap variable already has.
                coefficients[swap.Variable] = coefficients.GetValueOrDefault(swap.Variable) - loss / p.Scale;
            }
        }
        string id = rule.Scenario == "" ? "TODAY" : rule.Scenario;
        // Division keeps a null bound null, so a missing side stays unbounded.
        AddBound(b, rule, id, coefficients, rule.Lower / p.Scale, rule.Upper / p.Scale);
        // Reported in base currency, unscaled, as haircut value less swap loss.
        b.Reports.Add(new() { Rule = rule, Group = id, Units = p.BaseCurrency, Actual = x => indices.Sum(i => value[i] * x[b.Holdings[i]]) - swapLoss.Sum(kv => kv.Value * x[kv.Key]) });
    }

    /// <summary>
    /// Adds the rows for one bound. A hard rule gives one row. A soft rule gives a separate row per
    /// side, each with a slack priced at the rule's penalty. Every row is linked back to the rule.
    /// </summary>
    public static void AddBound(BuiltModel b, ConstraintRule rule, string suffix,
        Dictionary<int, double> coefficients, double? lower, double? upper, Func<double[], double>? perUnit = null)
    {
        double scale = b.Input.Scale;
        // Count rules are in plain counts, so their default per-unit factor is 1. Other rules
        // default to 1 / Scale.
        perUnit ??= rule.Type is "HOLDINGS_COUNT" or "TRADE_COUNT" ? _ => 1 : _ => 1 / scale;
        // Links for _MIN and _MAX rows share the group label without the suffix.
        string label = suffix.EndsWith("_MIN", StringComparison.Ordinal) || suffix.EndsWith("_MAX", StringComparison.Ordinal) ? suffix[..^4] : suffix;
        if (rule.HardSoft == "HARD")
        {
            // A missing bound becomes ±Inf, which leaves that side open.
            b.Model.AddRow(rule.Id + "_" + suffix, coefficients, lower ?? -Inf, upper ?? Inf, rule.Id);
            // The link records which sides the row enforces.
            b.RowLinks.Add(new(b.Model.Rows.Count - 1, rule, label,
                lower is not null && upper is not null ? "BOTH" : lower is not null ? "LOWER" : "UPPER", perUnit));
            return;
        }
        if (lower is not null)
        {
            int slack = b.Model.AddVariable("SOFT_LOW_" + rule.Id + "_" + suffix, 0, Inf, 0);
            b.SoftCosts[slack] = rule.Penalty;
            // Adding the slack lets the row fall below the lower bound, with the shortfall charged
            // at the penalty.
            var row = new Dictionary<int, double>(coefficients) { [slack] = 1 };
            b.Model.AddRow(rule.Id + "_" + suffix + "_LOW", row, lower.Value, Inf, rule.Id);
            b.RowLinks.Add(new(b.Model.Rows.Count - 1, rule, label, "LOWER", perUnit));
        }
        if (upper is not null)
        {
            int slack = b.Model.AddVariable("SOFT_HIGH_" + rule.Id + "_" + suffix, 0, Inf, 0);
            b.SoftCosts[slack] = rule.Penalty;
            // Subtracting the slack lets the row exceed the upper bound, with the excess charged
            // at the penalty.
            var row = new Dictionary<int, double>(coefficients) { [slack] = -1 };
            b.Model.AddRow(rule.Id + "_" + suffix + "_HIGH", row, -Inf, upper.Value, rule.Id);
            b.RowLinks.Add(new(b.Model.Rows.Count - 1, rule, label, "UPPER", perUnit));
        }
    }

    /// <summary>
    /// Clears earlier costs and sets new ones for the chosen objective. Maximising objectives use
    /// negated costs, and some objectives add their own rows and variables.
    /// </summary>
    public static void SetObjective(BuiltModel b, double fractionalYield = 0)
    {
        var m = b.Model; var p = b.Input;
        m.ClearObjective();
        string obj = p.S("Objective");
        // The funding variable exists only for these objectives, as created in Build.
        if (FundsDayOne(obj)) m.Variables[b.FundingVariable].Cost = 1;
        for (int i = 0; i < b.Assets.Count; i++)
        {
            var a = b.Assets[i];
            // Both the management fee and fractionalYield are subtracted from the yield before it
            // is weighted by value.
            double fee = a.Bond.N("MGMT_FEE_BP") / 10000.0;
            double value = obj switch
            {
                "MAX_BOOK_YIELD" => -a.BookPerUnit * (a.Bond.N("BOOK_YIELD") - fee - fractionalYield),
                "MAX_MARKET_YIELD" => -a.MarketPerUnit * (a.Bond.N("YLD_YTW") - fee - fractionalYield),
                "MAX_SPREAD" => -a.MarketPerUnit * (a.Bond.N("OAS_SPREAD_BP") / 10000.0 - fee - fractionalYield),
                "MAX_BOOK_INCOME" => -(Analytics.TotalCoefficient(a, "ANNUAL_BOOK_INCOME") - fee * a.MarketPerUnit),
                "MAX_COUPON_INCOME" => -(Analytics.TotalCoefficient(a, "COUPON_RUN_RATE") - fee * a.MarketPerUnit),
                "MAX_MEAN_VARIANCE" or "MAX_EXPECTED_RETURN" => -(Analytics.TotalCoefficient(a, "EXPECTED_RETURN") - fee * a.MarketPerUnit),
                "MIN_MARKET_VALUE" => a.MarketPerUnit,
                "MIN_EXPECTED_LOSS" => Analytics.TotalCoefficient(a, "EXPECTED_LOSS"),
                "MIN_CAPITAL" => Analytics.TotalCoefficient(a, "CAPITAL"),
                "MIN_FUNDING_AND_CAPITAL_COST" => Analytics.CapitalCostPerUnit(p, a),
                _ => 0.0
            };
            m.Variables[b.Holdings[i]].Cost = value / p.Scale;
            if (obj is "MIN_TURNOVER" or "MIN_PURCHASE_COST")
            {
                // Purchase cost includes half the spread; turnover prices buys and sells at market
                // only.
                m.Variables[b.Buys[i]].Cost = a.MarketPerUnit / p.Scale * (obj == "MIN_PURCHASE_COST" ? 1 + a.Bond.N("HALF_SPREAD_BP") / 10000.0 : 1);
                if (obj == "MIN_TURNOVER") m.Variables[b.Sells[i]].Cost = a.MarketPerUnit / p.Scale;
            }
        }
        if (obj == "MAX_TERMINAL_WEALTH")
            foreach (var (variable, value) in PlanningLedger.TerminalExpression(b)) m.Variables[variable].Cost = -value;
        if (obj == "MIN_CVAR")
            foreach (var (v, c) in b.CvarExpression()) m.Variables[v].Cost = c;
        if (obj == "MIN_WORST_LOSS")
        {
            // Worst is free and must be at least each scenario's loss, so minimising it minimises
            // the largest loss.
            int worst = m.AddVariable("WORST_LOSS", -Inf, Inf, 0);
            m.Variables[worst].Cost = 1;
            foreach (var s in p.Scenarios)
            {
                var row = HoldingsCoefficients(b, b.Assets.Select(a => a.ScenarioLossPerUnit[s.Id] / p.Scale).ToArray());
                row[worst] = -1; m.AddRow("WORST_" + s.Id, row, -Inf, 0, "SYSTEM");
            }
        }
        if (obj == "MIN_BENCHMARK_L1")
            for (int i = 0; i < b.Assets.Count; i++)
            {
                int deviation = m.AddVariable("BENCH_ABS_" + i, 0, Inf, 0); m.Variables[deviation].Cost = 1;
                double d = b.Assets[i].MarketPerUnit / p.Scale; double w = b.Assets[i].Bond.N("BENCHMARK_WEIGHT");
                // The two rows give deviation ≥ |d·x − w|. With d·x = 0.30 and w = 0.25, the
                // deviation is at least 0.05.
                m.AddRow("BENCH_UP_" + i, new() { [b.Holdings[i]] = d, [deviation] = -1 }, -Inf, w, "SYSTEM");
                m.AddRow("BENCH_DOWN_" + i, new() { [b.Holdings[i]] = -d, [deviation] = -1 }, -Inf, -w, "SYSTEM");
            }
        if (obj is "MIN_VARIANCE" or "MIN_TRACKING_ERROR" or "MAX_MEAN_VARIANCE")
            foreach (var f in b.RiskComponents)
            {
                int e = m.AddVariable("RISK_" + f.Id, -Inf, Inf, 0);
                var row = HoldingsCoefficients(b, f.Coefficients); row[e] = -1;
                // For tracking error, the risk variable equals the portfolio exposure minus the
                // benchmark exposure; otherwise it is the portfolio exposure itself.
                double rhs = obj == "MIN_TRACKING_ERROR" ? f.BenchmarkExposure : 0;
                m.AddRow("RISK_EXPOSURE_" + f.Id, row, rhs, rhs, "SYSTEM");
                // A quadratic cost on each risk variable, weighted by RiskAversion for
                // mean-variance.
                m.Variables[e].QDiagonal = 2 * (obj == "MAX_MEAN_VARIANCE" ? p.N("RiskAversion") : 1);
            }
    }

    /// <summary>
    /// Half-spread cost of trading one unit, scaled. A market value per unit of 1.0 with 5 bp gives
    /// 0.0005 / Scale.
    /// </summary>
    public static double TradingCostPerUnit(BuiltModel b, int i) => b.Assets[i].MarketPerUnit / b.Input.Scale * b.Assets[i].Bond.N("HALF_SPREAD_BP") / 10000.0;
}
