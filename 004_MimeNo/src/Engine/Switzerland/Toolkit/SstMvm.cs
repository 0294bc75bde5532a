/*
 * Computes the life market value margin (MVM) and the company's cost of capital from tables,
 * vectors and matrices read out of an SstModelInput. Life turns each active life risk factor's
 * cash flows into a discounted run-off profile. It combines those profiles through the correlation
 * matrix and the sensitivities into a capital amount per year, then discounts and sums them.
 * FullCashFlows merges the non-life, health, reinsurance and one-year-shifted life capital
 * profiles into 49 yearly amounts, and TcFactor discounts their run-off ratios. CoC uses that
 * factor for the NHMR term when it applies; inconsistent input raises InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>The life MVM cash flows.</summary>
public static class SstMvm
{
    public static SstLifeMvm Life(SstModelInput input)
    {
        var correlation = input.Matrix("correlationLife");
        var exposure = input.Vector("exposureLife");
        var rows = input.Table("MVM_CashFlowsLife");
        var full = new SortedDictionary<int, double>();
        for (var t = 1; t <= 50; t++) full[t] = 0;
        // Each distinct cash-flow name must match an exposure key, compared in ordinal order, so
        // every row has a sensitivity and every sensitivity has rows.
        if (!rows.Select(r => r.Text("name")).Distinct().Order(StringComparer.Ordinal)
            .SequenceEqual(exposure.Keys.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("The life MVM cash-flow names and the life sensitivity names must match.");
        var q = SstNumerics.Quantile(0.995);
        // Each exposure is divided by the value SstNumerics.Quantile returns for 0.995, giving the
        // per-factor sensitivity used in the variance sum.
        var sensitivity = exposure.ToDictionary(p => p.Key, p => p.Value / q, StringComparer.Ordinal);
        // Names with exactly zero sensitivity are inactive.
        var active = sensitivity.Where(p => p.Value != 0).Select(p => p.Key).ToArray();
        if (active.Length == 0)
        {
            if (rows.Any(r => r.Num("value") != 0))
                throw new InvalidDataException("The life MVM cash flows must be zero when all life sensitivities are zero.");
            // With no active factor the result is a zero MVM with a zero profile keyed 1 to 50.
            return new SstLifeMvm(0, full);
        }
        // Cash flows all zero while sensitivities are non-zero: warn and return zero.
        if (rows.All(r => r.Num("value") == 0))
        {
            input.Warn("MVM_CashFlowsLife", "Life risk is modelled but no MVM cash flows are provided; the life MVM is zero.");
            return new SstLifeMvm(0, full);
        }
        // A name group must have a non-zero flow exactly when its sensitivity is non-zero, so an
        // inactive factor with flows or an active one with only zero flows is rejected.
        foreach (var group in rows.GroupBy(r => r.Text("name")))
            if (group.Any(r => r.Num("value") != 0) != active.Contains(group.Key))
                throw new InvalidDataException(
                    $"Life MVM: provide non-zero cash flows exactly for the active life risk factor {group.Key}.");
        var currency = input.Text("referenceCurrency");
        var rates = input.Table("initialInterestRate").Where(r => r.Text("currency") == currency)
            .ToDictionary(r => (int)r.Num("time"), r => r.Num("value"));
        // Discounts continuously as exp(-time*rate) using the reference-currency rates; year 0
        // needs no rate, and any other missing year stops the run.
        double Discount(int time)
        {
            if (time == 0) return 1;
            if (!rates.TryGetValue(time, out var rate)) throw new InvalidDataException($"Life MVM: missing interest rate at year {time}.");
            return Math.Exp(-time * rate);
        }
        // The discounted profile of each active risk factor.
        var profile = new Dictionary<(string, int), double>();
        // These are the distinct flow times of the active factors in ascending order, and each one
        // becomes one step of the capital profile.
        var risk = rows.Where(r => active.Contains(r.Text("name"))).Select(r => (int)r.Num("time")).Distinct().Order().ToArray();
        foreach (var name in active)
        {
            // Flows are walked latest first, so cumulated holds the discounted sum of all flows at
            // or after each time.
            var flows = rows.Where(r => r.Text("name") == name).OrderByDescending(r => r.Num("time")).ToArray();
            var discountedTotal = flows.Sum(r => r.Num("value") * Discount((int)r.Num("time")));
            if (discountedTotal == 0 || !double.IsFinite(discountedTotal))
                throw new InvalidDataException($"Life MVM {name}: the discounted total cash flow is zero or not finite.");
            var cumulated = 0.0;
            foreach (var row in flows)
            {
                var time = (int)row.Num("time");
                cumulated += row.Num("value") * Discount(time);
                // The entry is that remaining value restated at time, as a share of the total
                // present value; at zero rates, flows of 100 at years 1 and 2 give 100/200 = 0.5
                // at year 2 and 200/200 = 1 at year 1.
                profile[(name, time)] = cumulated / (discountedTotal * Discount(time));
            }
        }
        var by = new SortedDictionary<int, double>();
        var total = 0.0;
        var t05 = SstNumerics.NormalEsScale(0.01);
        for (var t = 0; t < risk.Length; t++)
        {
            var isky = risk[t];
            var variance = 0.0;
            foreach (var i in active) foreach (var j in active)
            {
                // Every active factor needs an entry at every risk time, so all active factors
                // must share the same set of flow times.
                if (!profile.TryGetValue((i, isky), out var pi) || !profile.TryGetValue((j, isky), out var pj))
                    throw new InvalidDataException("The life MVM risk factors must have matching cash-flow times.");
                // Each active name must be found in correlation.Names, whose position indexes the
                // correlation matrix.
                variance += pi * sensitivity[i] * correlation.Values[Array.IndexOf(correlation.Names, i), Array.IndexOf(correlation.Names, j)] * pj * sensitivity[j];
            }
            // Negative variance from rounding is clamped to zero before the root, and the result
            // is scaled by SstNumerics.NormalEsScale(0.01).
            var scr = Math.Sqrt(Math.Max(0, variance)) * t05;
            by[isky + 1] = scr;
            // The last deltaTime is the end of the modelled horizon.
            var nextTime = t + 1 < risk.Length ? risk[t + 1] : rates.Keys.Max();
            // Each capital amount is discounted at the following risk time; with risk times 1 and
            // 2 and rates up to year 50, year 1 uses Discount(2) and year 2 uses Discount(50).
            total += Discount(nextTime) * scr;
        }
        // The MVM is the cost-of-capital parameter times the discounted sum, and the profile is
        // keyed one year after each risk time.
        return new SstLifeMvm(input.Num("param_costOfCapital") * total, by);
    }

    /// <summary>The full MVM cash-flow profile of the company (deltaTime 1..49) with the MVM capital profiles.</summary>
    public static SstMvmFlow[] FullCashFlows(SstModelInput input, SstLifeMvm life)
    {
        // Rows are summed per time; reinsurance sums are also scaled by 1e-6.
        var nonLife = Profile(input, "MVM_CashFlowsNonLife", 1);
        var health = Profile(input, "MVM_CashFlowsHealth", 1);
        var reinsurance = Profile(input, "MVM_CashFlowsReinsurance", 1e-6);
        // The branch is matched in upper case in German, French or English, and a selected branch
        // whose profile sums to zero cannot set the run-off pattern; other branch names skip this
        // check.
        var needed = input.Text("selectedBranch").ToUpperInvariant() switch
        {
            "SCHADEN" or "DOMMAGES" or "NON LIFE" => nonLife.Values.Sum() == 0,
            "KRANKEN" or "MALADIE" or "HEALTH" => health.Values.Sum() == 0,
            "RÜCK" or "RÉASSURANCE" or "REINSURANCE" => reinsurance.Values.Sum() == 0,
            "LIFE" or "LEBEN" or "VIE" => life.RegulatoryCapital.Values.Sum() == 0,
            _ => false
        };
        if (needed) throw new InvalidDataException("The MVM and CoC calculation needs at least the first three years of the MVM capital profile of the selected branch.");
        // The life profile is shifted by one year.
        var lifeProfile = life.RegulatoryCapital.ToArray();
        var shifted = new Dictionary<int, double>();
        if (lifeProfile.Length > 0)
        {
            // The first life amount stays at its own year and is also copied one year later, so
            // life {1: a, 2: b} becomes {1: a, 2: a, 3: b}.
            shifted[lifeProfile[0].Key] = lifeProfile[0].Value;
            // At most 49 life amounts are shifted, and none past year 49, keeping the merged profile within years 1 to 49.
            foreach (var p in lifeProfile.Take(49)) if (p.Key + 1 <= 49) shifted[p.Key + 1] = p.Value;
        }
        // Only years present in all four profiles count, and together they must be exactly years 1
        // to 49.
        var period = nonLife.Keys.Intersect(health.Keys).Intersect(reinsurance.Keys).Intersect(shifted.Keys).Order().ToArray();
        if (period.Length < 49 || !period.SequenceEqual(Enumerable.Range(1, 49)))
            throw new InvalidDataException("The MVM capital profiles must cover the 49 merged years (1 to 49).");
        var values = period.Select(t => nonLife[t] + health[t] + reinsurance[t] + shifted[t]).ToArray();
        if (values[0] == 0) throw new InvalidDataException("The first merged MVM capital amount is zero; the run-off pattern is undefined.");
        // Delta is each merged amount relative to year 1, so the first flow always has Delta 1.
        var flows = period.Select((t, i) => new SstMvmFlow(t, values[i], values[i] / values[0])).ToArray();
        // The later deltas are exactly what TcFactor sums, and CoC divides by that factor, so
        // their sum must not be zero.
        if (flows.Skip(1).Sum(f => f.Delta) == 0)
            throw new InvalidDataException("The MVM capital profile is too short to compute the NHMR and the CoC.");
        return flows;
    }

    /// <summary>
    /// Values are grouped by integer time and summed, so duplicate times add up before scaling.
    /// </summary>
    private static Dictionary<int, double> Profile(SstModelInput input, string key, double scale) =>
        input.Table(key).GroupBy(r => (int)r.Num("time")).ToDictionary(g => g.Key, g => g.Sum(r => r.Num("value")) * scale);

    public static double TcFactor(SstModelInput input, SstMvmFlow[] flows)
    {
        var currency = input.Text("referenceCurrency");
        var rates = input.Table("initialInterestRate").Where(r => r.Text("currency") == currency)
            .ToDictionary(r => (int)r.Num("time"), r => r.Num("value"));
        // Sums Delta for years 2 to 49, each discounted continuously at its own year's rate, then
        // scales by the cost of capital; a year absent from the rate table makes the dictionary
        // indexer throw KeyNotFoundException.
        return input.Num("param_costOfCapital") * flows.Skip(1).Sum(f => f.Delta * Math.Exp(-f.Time * rates[f.Time]));
    }

    /// <summary>
    /// Holds the terms of the CoC sum, the first-year discount factor and the resulting value.
    /// </summary>
    public sealed record CoCParts(double Life, double NonLife, double Health, double InsuranceResult, double Credit, double Nhmr, double Discount, double Value);

    /// <summary>The cost of capital of the company.</summary>
    public static CoCParts CoC(SstModelInput input, SstLifeMvm life, IReadOnlyDictionary<string, SstModuleSimulation> modules,
        double marketRisk, CancellationToken ct)
    {
        // Every expected shortfall below uses the life module's simulation count at level 0.01.
        var simulations = modules["life"].Sim.Count;
        double Es(SstSimulationTable t, string key) => SstNumerics.ExpectedShortfall(t[key], simulations, 0.01);
        var life99 = Es(modules["life"].Sim, "all");
        var nonLife99 = Es(modules["nonlife"].Sim, "all");
        var health99 = Es(modules["health"].Sim, "all");
        var insurance99 = Es(modules["constant"].Sim, "expectedInsuranceResult");
        // Reinsurance credit risk is scaled by 1e-6 before the non-life credit risk is added.
        var credit = (input.Table("MVM_creditRiskReinsurance").Sum(r => r.Num("value")) * 1e-6
            + input.Table("MVM_creditRiskNonlife").Sum(r => r.Num("value")));
        var coc = input.Num("param_costOfCapital");
        var nhmrFactor = input.Num("param_nhmrFactor");
        var nhmr = 0.0;
        // The NHMR applies only to non-captive branches with a positive NHMR factor and cost of
        // capital; otherwise it stays 0 and FullCashFlows is never called.
        if (!string.Equals(input.Text("selectedBranch"), "captive", StringComparison.OrdinalIgnoreCase)
            && nhmrFactor > 0 && coc > 0)
        {
            var flows = FullCashFlows(input, life);
            var factor = TcFactor(input, flows);
            if (factor == 0) throw new InvalidDataException("The NHMR target-capital factor is zero.");
            nhmr = nhmrFactor * marketRisk / factor;
        }
        // SingleOrDefault also throws when several year-1 rows exist for the reference currency.
        var first = input.Table("initialInterestRate").SingleOrDefault(r => r.Text("currency") == input.Text("referenceCurrency") && r.Num("time") == 1)
            ?? throw new InvalidDataException("The first-year interest rate for the CoC is missing.");
        ct.ThrowIfCancellationRequested();
        var df = Math.Exp(-first.Num("value"));
        // All terms are discounted one year at the year-1 rate and multiplied by the cost of
        // capital.
        var value = coc * df * (life99 + nonLife99 + health99 + insurance99 + credit + nhmr);
        return new CoCParts(life99, nonLife99, health99, insurance99, credit, nhmr, df, value);
    }
}
