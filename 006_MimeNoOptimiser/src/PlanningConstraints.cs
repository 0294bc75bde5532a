/*
 * Turns constraint rules into linear bounds over model variables. For each rule it builds a map
 * from variable index to coefficient, passes that map to the supplied addBound callback, and
 * registers a report that recomputes the achieved value from a solution vector. Coefficient-sum
 * rules are always handled; planning rules are handled only when planning is enabled. Coefficients
 * and bounds are divided by the input's Scale, and each report multiplies back by Scale so figures
 * return to original units. Cash-balance and cumulative-cashflow rules expand into one bound per
 * currency and check date, each carrying a rule copy with that date's bounds.
 */
using System.Globalization;
using System.IO;

namespace MimeNo.Optimiser;

/// <summary>
/// PlanningConstraints.Add(b, rule, addBound) adds coefficient-sum limits and, when planning is enabled,
/// the planning limits (future notional, liability share, cash balance, cumulative net cashflow).
/// Returns true when the rule matched a planning type, false when it is some other rule.
/// </summary>
public static class PlanningConstraints
{
    public static bool Add(BuiltModel b, ConstraintRule rule, BoundAdder addBound)
    {
        var p = b.Input;

        if (rule.Type == "COEFFICIENT_SUM")
        {
            // Single throws unless exactly one definition matches the metric, and ToDictionary
            // throws on duplicate lot ids, which are compared case-insensitively.
            var cd = p.CoefficientDefinitions.Single(d => d.Measure == rule.Metric);
            Dictionary<string, double> values = p.Coefficients
                .Where(c => c.Measure == rule.Metric)
                .ToDictionary(c => c.LotId, c => c.Value, StringComparer.OrdinalIgnoreCase);
            var filter = BondFilter.Parse(rule.Filter, p);
            var coefficients = new Dictionary<int, double>();
            foreach (var (ba, i) in b.Assets.Select((a, i) => (a, i)))
            {
                if (!filter(ba.Bond))
                    continue;
                // A bond with no coefficient entry gets 0, so it stays in the constraint with zero
                // weight.
                double value = values.GetValueOrDefault(ba.Bond.Id);
                // Converts the coefficient to a per-holding-unit value. For example, a value of 2
                // under PER_100_NOMINAL with UnitNominal 1000 gives unit 10, so the coefficient is
                // 20 before scaling.
                double unit = cd.Units switch
                {
                    "PER_NOMINAL" => ba.UnitNominal,
                    "PER_100_NOMINAL" => ba.UnitNominal / 100.0,
                    "MV_RATE" => ba.MarketPerUnit,
                    "BV_RATE" => ba.BookPerUnit,
                    "PAR_RATE" => ba.ParPerUnit,
                    _ => throw new InvalidDataException("Unknown coefficient unit."),
                };
                // Keyed by the holding variable at the same position, so Assets and Holdings must
                // stay index-aligned.
                coefficients[b.Holdings[i]] = value * unit / p.Scale;
            }
            // Everything goes into a single group "ALL"; a null lower or upper stays null, leaving
            // that side unbounded.
            addBound(b, rule, "ALL", coefficients,
                rule.Lower is null ? null : rule.Lower / p.Scale,
                rule.Upper is null ? null : rule.Upper / p.Scale, null);
            b.Reports.Add(new ReportDefinition
            {
                Rule = rule, Units = cd.Units,
                Actual = x => coefficients.Sum(kv => kv.Value * x[kv.Key]) * p.Scale,
            });
            return true;
        }

        // Returning false lets the caller treat a planning rule as an unhandled rule when planning
        // is off.
        if (!p.PlanningEnabled)
            return false;

        // Checked before the general FUTURE_NOTIONAL branch, because both share the same Type.
        if (rule.Type == "FUTURE_NOTIONAL" && rule.Basis == "LIABILITY_SHARE")
        {
            AddLiabilityShare(b, rule, addBound);
            return true;
        }

        if (rule.Type == "FUTURE_NOTIONAL")
        {
            // An empty metric or ALL matches every instrument, and TRANSFER matches any kind
            // starting with TRANSFER_. Without a currency, the coefficient is the dated
            // PlanningMath.Fx rate divided by p.FxFor. With a currency, it is just the reciprocal
            // of p.FxFor. ToDictionary throws if two instruments share a variable.
            var c = b.FutureInstruments
                .Where(i => (rule.Metric is "" or "ALL" || i.Kind == rule.Metric
                             || rule.Metric == "TRANSFER" && i.Kind.StartsWith("TRANSFER_", StringComparison.Ordinal))
                            && (rule.Currency == "" || i.Currency == rule.Currency)
                            && (rule.Start is null || i.StartDate >= rule.Start)
                            && (rule.End is null || i.StartDate <= rule.End))
                .ToDictionary(i => i.Variable,
                    i => rule.Currency == ""
                        ? PlanningMath.Fx(p, i.Currency, i.StartDate) / p.FxFor(i.Currency)
                        : 1.0 / p.FxFor(i.Currency));
            foreach (var swap in b.Swaps.Where(s => (rule.Metric is "" or "ALL" or "SWAP" || rule.Metric == "SWAP_" + s.Spec.Type)
                                                    && (rule.Currency == "" || s.Spec.NotionalCurrency == rule.Currency)))
            {
                // A swap's transaction date is its earliest leg start; Min throws if the swap has
                // no legs.
                DateTime transaction = p.SwapLegs.Where(l => l.SwapId.Equals(swap.Spec.Id, StringComparison.OrdinalIgnoreCase)).Min(l => l.StartDate);
                if (rule.Start is { } st && transaction < st) continue;
                if (rule.End is { } en && transaction > en) continue;
                c[swap.Variable] = rule.Currency == ""
                    ? PlanningMath.Fx(p, swap.Spec.NotionalCurrency, transaction) / p.FxFor(swap.Spec.NotionalCurrency)
                    : 1.0 / p.FxFor(swap.Spec.NotionalCurrency);
            }
            addBound(b, rule, "ALL", c, rule.Lower / p.Scale, rule.Upper / p.Scale, null);
            b.Reports.Add(new ReportDefinition
            {
                Rule = rule,
                Units = rule.Currency == "" ? p.BaseCurrency + " gross notional" : rule.Currency + " gross notional",
                Actual = x => c.Sum(kv => kv.Value * x[kv.Key]) * p.Scale,
            });
            return true;
        }

        if (rule.Type is not ("CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW"))
            return false;

        // An explicit currency gives one pass. MATCH_CURRENCY gives one pass per Fx currency.
        // Otherwise a single empty currency means all flows are converted with PlanningMath.Fx.
        string[] currencies = rule.Currency != ""
            ? [rule.Currency]
            : p.LiabilityCurrencyMode == "MATCH_CURRENCY"
                ? [.. p.Fx.Select(f => f.Currency)]
                : [""];
        foreach (string currency in currencies)
        {
            foreach (var date in PlanningMath.CheckDates(b, rule))
            {
                var (lower, upper) = PlanningMath.Bounds(p, rule, date);
                // Each date gets its own copy, so per-date bounds and the currency never overwrite
                // the shared rule.
                var ruleCopy = Copy(rule, lower, upper);
                ruleCopy.Currency = currency;
                Dictionary<int, double> captured;
                // Stays 0 for CASH_BALANCE, so the bounds and the report are unshifted there.
                double outgo = 0;
                if (rule.Type == "CASH_BALANCE")
                {
                    captured = PlanningLedger.CashExpression(b, date, currency);
                }
                else
                {
                    // CUMULATIVE_NET_CASHFLOW: net coupon + principal minus liability outgo in the period.
                    DateTime start = rule.Start!.Value;
                    captured = [];
                    Func<Bond, bool> filter = BondFilter.Parse(rule.Filter, p);
                    for (int n = 0; n < b.Assets.Count; n++)
                    {
                        var a = b.Assets[n];
                        string assetCurrency = a.Bond.T("CRNCY");
                        if (!filter(a.Bond) || (currency != "" && assetCurrency != currency))
                            continue;
                        // Per-100 flows times UnitNominal/100 give amounts per holding unit. For
                        // example, coupon 3 per 100 on UnitNominal 1000 adds 30. The window from
                        // start to date is inclusive at both ends.
                        captured[b.Holdings[n]] = a.LedgerFlows
                            .Where(f => f.Date >= start && f.Date <= date)
                            .Sum(f => (f.CouponPer100 + f.PrincipalPer100 + f.UnsplitPer100)
                                      * a.UnitNominal / 100.0 * (currency == "" ? PlanningMath.Fx(p, assetCurrency, f.Date) : 1.0))
                            / p.Scale;
                    }
                    outgo = p.Liabilities
                        .Where(l => l.Date >= start && l.Date <= date && (currency == "" || l.Currency == currency))
                        .Sum(l => l.Amount * (currency == "" ? PlanningMath.Fx(p, l.Currency, l.Date) : 1.0)) / p.Scale;
                }
                // The group key combines date and currency, so each date/currency pair yields a
                // distinct constraint.
                string group = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (currency == "" ? "" : " " + currency);
                // Adding outgo to both bounds constrains inflow minus outgo. For example, lower
                // 500, Scale 1000 and outgo 2 require scaled inflow of at least 2.5.
                addBound(b, ruleCopy, group, captured,
                    lower is null ? null : lower / p.Scale + outgo,
                    upper is null ? null : upper / p.Scale + outgo, null);
                b.Reports.Add(new ReportDefinition
                {
                    Rule = ruleCopy, Group = group, Units = currency == "" ? p.BaseCurrency : currency,
                    Actual = x => (captured.Sum(kv => kv.Value * x[kv.Key]) - outgo) * p.Scale,
                });
            }
        }
        return true;
    }

    /// <summary>Bounds the future instrument starts between consecutive check dates as a share of the
    /// liability outgo falling due in that period.</summary>
    private static void AddLiabilityShare(BuiltModel b, ConstraintRule rule, BoundAdder addBound)
    {
        var p = b.Input;
        // Starting one day before AsOf makes the first exclusive period start still include items
        // dated AsOf.
        DateTime previous = p.AsOf.AddDays(-1);
        foreach (var date in PlanningMath.CheckDates(b, rule))
        {
            DateTime from = previous;
            previous = date;
            // The liability outgo for the half-open period (from, date] is converted with the
            // dated PlanningMath.Fx rate.
            double liability = p.Liabilities.Where(l => l.Date > from && l.Date <= date).Sum(l => l.Amount * PlanningMath.Fx(p, l.Currency, l.Date));
            var captured = new Dictionary<int, double>();
            foreach (var i in b.FutureInstruments.Where(i => (rule.Metric is "" or "ALL" || i.Kind == rule.Metric
                                                              || rule.Metric == "TRANSFER" && i.Kind.StartsWith("TRANSFER_", StringComparison.Ordinal))
                                                             && (rule.Currency == "" || i.Currency == rule.Currency)
                                                             && i.StartDate > from && i.StartDate <= date))
                captured[i.Variable] = captured.GetValueOrDefault(i.Variable) + PlanningMath.Fx(p, i.Currency, i.StartDate) / p.FxFor(i.Currency);
            var (lower, upper) = PlanningMath.Bounds(p, rule, date);
            var ruleCopy = Copy(rule, lower, upper);
            string group = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Periods with no matching instruments add neither a bound nor a report.
            if (captured.Count != 0)
            {
                double perUnit = liability / p.Scale;
                // The share bounds are multiplied by the scaled liability. For example, lower 0.5
                // with liability 2,000,000 and Scale 1000 gives perUnit 2000 and a lower bound of
                // 1000.
                addBound(b, ruleCopy, group, captured, lower * perUnit, upper * perUnit, _ => perUnit);
                b.Reports.Add(new ReportDefinition
                {
                    Rule = ruleCopy, Group = group, Units = "share of the period's liability outgo",
                    Actual = x => liability <= 0 ? null : captured.Sum(kv => kv.Value * x[kv.Key]) * p.Scale / liability,
                    Tolerance = _ => ModelBuilder.Tolerance(p, perUnit),
                });
            }
        }
    }

    /// <summary>
    /// Copies every field unchanged except Lower and Upper, which take the supplied per-date
    /// values.
    /// </summary>
    private static ConstraintRule Copy(ConstraintRule r, double? lower, double? upper) => new()
    {
        Id = r.Id, Enabled = r.Enabled, Type = r.Type, Filter = r.Filter, GroupBy = r.GroupBy,
        Basis = r.Basis, Metric = r.Metric, Start = r.Start, End = r.End, Scenario = r.Scenario,
        Lower = lower, Upper = upper, HardSoft = r.HardSoft, Penalty = r.Penalty,
        Description = r.Description, ExcelRow = r.ExcelRow, CheckFrequency = r.CheckFrequency,
        Currency = r.Currency, BoundSchedule = r.BoundSchedule,
    };
}
