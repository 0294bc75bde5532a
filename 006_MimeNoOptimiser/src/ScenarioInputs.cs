/*
 * Copies, fingerprints and compares portfolio scenario inputs, and expands per-group constraint
 * settings. Clone makes a deep copy by a JSON round trip with the shared options, then rebuilds
 * the case-insensitive maps that deserialization does not carry over. Hash and ForGroup work on
 * such copies so the caller's object is left untouched. Groups supplies the valid group names that
 * ValidateGroupOverrides checks against. Changes diffs an imported scenario against the edited
 * one, turning every value into text through Value.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace MimeNo.Optimiser;

public static class ScenarioInputs
{
    public static T Clone<T>(T value)
    {
        // A null deserialization result, for example when the value itself serializes to JSON
        // null, becomes an InvalidDataException.
        var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonDefaults.Options), JsonDefaults.Options)
            ?? throw new InvalidDataException("Could not copy scenario inputs.");
        // Only a whole PortfolioInput has its comparers rebuilt; a cloned ConstraintRule keeps
        // whatever the deserializer produced.
        if (copy is PortfolioInput model) RestoreComparers(model);
        return copy;
    }

    public static void RestoreComparers(PortfolioInput input)
    {
        // Each map is rebuilt with an ordinal case-insensitive comparer, so later lookups such as
        // Remove("_LogFile") match any casing.
        input.Settings = new(input.Settings, StringComparer.OrdinalIgnoreCase);
        foreach (var bond in input.Bonds)
        {
            bond.Text = new(bond.Text, StringComparer.OrdinalIgnoreCase);
            bond.Numbers = new(bond.Numbers, StringComparer.OrdinalIgnoreCase);
            bond.Dates = new(bond.Dates, StringComparer.OrdinalIgnoreCase);
        }
        input.CouponMatrixLots = new(input.CouponMatrixLots, StringComparer.OrdinalIgnoreCase);
        input.PrincipalMatrixLots = new(input.PrincipalMatrixLots, StringComparer.OrdinalIgnoreCase);
        input.TotalMatrixLots = new(input.TotalMatrixLots, StringComparer.OrdinalIgnoreCase);
        input.SwapMatrixLegs = new(input.SwapMatrixLegs, StringComparer.OrdinalIgnoreCase);
    }

    public static string Hash(PortfolioInput input)
    {
        var copy = Clone(input);
        // The stored hash and the log file setting are cleared so the fingerprint ignores them;
        // two scenarios that differ only there hash the same.
        copy.ScenarioHash = "";
        copy.Settings.Remove("_LogFile");
        // Uppercase hex of the SHA-256 of the copy's UTF-8 JSON, so the result depends on the
        // serializer's property and entry order.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(copy, JsonDefaults.Options)));
    }

    public static ConstraintRule? ForGroup(ConstraintRule rule, string group)
    {
        var choice = rule.GroupOverrides.FirstOrDefault(g => g.Group.Equals(group, StringComparison.OrdinalIgnoreCase));
        // With no matching override the same rule instance is returned, not a copy, and a disabled
        // override returns null so the rule does not apply to that group.
        if (choice is null) return rule;
        if (!choice.Enabled) return null;
        // The clone keeps the shared rule unchanged, and both bounds are replaced even when null:
        // an override of Lower=0.1, Upper=null yields a rule with no upper bound.
        var effective = Clone(rule);
        effective.Lower = choice.Lower;
        effective.Upper = choice.Upper;
        return effective;
    }

    public static IEnumerable<string> Groups(PortfolioInput input, ConstraintRule rule)
    {
        // An empty GROUP_BY means a single pseudo group named "ALL".
        if (rule.GroupBy == "") return new[] { "ALL" };
        var filter = BondFilter.Parse(rule.Filter, input);
        // Groups come from every bond that passes the filter, whatever its include flags; names
        // are de-duplicated and sorted without regard to case.
        return input.Bonds.Where(filter).Select(b => b.T(rule.GroupBy)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);
    }

    public static List<Issue> ValidateGroupOverrides(PortfolioInput input)
    {
        var issues = new List<Issue>();
        // Every problem is reported as an ERROR on the Constraints sheet at the rule's Excel row.
        void Error(ConstraintRule rule, string text) => issues.Add(new("ERROR", "Constraints", rule.ExcelRow, "Group settings", $"{rule.Id}: {text}"));
        foreach (var rule in input.Constraints.Where(r => r.Enabled && r.GroupOverrides.Count > 0))
        {
            // Without GROUP_BY no group names can be derived, so the rule's other checks are
            // skipped.
            if (rule.GroupBy == "") { Error(rule, "Individual group settings require GROUP_BY."); continue; }
            if (rule.GroupOverrides.GroupBy(g => g.Group, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) Error(rule, "Duplicate group setting.");
            HashSet<string> groups;
            // A filter that fails to parse is reported against the rule instead of stopping
            // validation.
            try { groups = Groups(input, rule).ToHashSet(StringComparer.OrdinalIgnoreCase); }
            catch (Exception exception) { Error(rule, exception.Message); continue; }
            foreach (var choice in rule.GroupOverrides)
            {
                if (!groups.Contains(choice.Group)) Error(rule, $"Unknown group {choice.Group}.");
                // A disabled override needs no bounds, so the bound checks apply only to enabled
                // ones.
                if (!choice.Enabled) continue;
                if (!choice.Lower.HasValue && !choice.Upper.HasValue) Error(rule, $"{choice.Group} needs a lower or upper bound.");
                if (new[] { choice.Lower, choice.Upper }.Any(v => v.HasValue && !double.IsFinite(v.Value))) Error(rule, $"{choice.Group} bounds must be finite.");
                // The lifted comparison is false when either bound is null, so this fires only
                // when both are set.
                if (choice.Lower > choice.Upper) Error(rule, $"{choice.Group} lower bound exceeds upper bound.");
                var filter = BondFilter.Parse(rule.Filter, input);
                // A positive minimum needs at least one bond flagged INCLUDE and ELIGIBLE that
                // passes the filter and falls in this group.
                if (choice.Lower > 0 && !input.Bonds.Any(b => b.B("INCLUDE") && b.B("ELIGIBLE") && filter(b) && b.T(rule.GroupBy).Equals(choice.Group, StringComparison.OrdinalIgnoreCase))) Error(rule, $"{choice.Group} has a positive minimum but no selected bonds.");
                // Concentration bounds are fractions, so 0.25 means 25%.
                if (rule.Type == "CONCENTRATION" && new[] { choice.Lower, choice.Upper }.Any(v => v.HasValue && (v.Value < 0 || v.Value > 1))) Error(rule, $"{choice.Group} concentration must lie between 0% and 100%.");
                // Count bounds such as 2.5 or -1 are rejected.
                if (rule.Type is "HOLDINGS_COUNT" or "TRADE_COUNT" && new[] { choice.Lower, choice.Upper }.Any(v => v.HasValue && (v.Value < 0 || v.Value != Math.Floor(v.Value)))) Error(rule, $"{choice.Group} counts must be nonnegative integers.");
            }
        }
        return issues;
    }

    public static List<ScenarioChange> Changes(PortfolioInput imported, PortfolioInput current)
    {
        var changes = new List<ScenarioChange>();
        void Compare(string area, string id, string field, object? before, object? after)
        {
            // Relative tolerance: for a=1e6 the threshold is 1e-12*1e6=1e-6, so a difference of
            // 1e-7 is not reported.
            if (before is double a && after is double b && Math.Abs(a - b) <= 1e-12 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b))))
                return;
            // Other values are compared as rendered text, so a null and an empty string count as
            // equal.
            if (Value(before) != Value(after)) changes.Add(new(area, id, field, Value(before), Value(after)));
        }
        void Fields<T>(string area, string id, T before, T after, params string[] fields)
        {
            foreach (var field in fields)
            {
                // Fields are read by reflection, so a property name that does not exist on T
                // throws here.
                var property = typeof(T).GetProperty(field)!;
                Compare(area, id, field, property.GetValue(before), property.GetValue(after));
            }
        }

        // Keys from either side are compared, skipping those starting with an underscore; a key
        // missing on one side renders as "".
        foreach (var key in imported.Settings.Keys.Union(current.Settings.Keys, StringComparer.OrdinalIgnoreCase).Where(k => !k.StartsWith('_')))
            Compare("Settings", key, "Value", imported.Settings.GetValueOrDefault(key), current.Settings.GetValueOrDefault(key));
        foreach (var bond in current.Bonds)
        {
            // Single throws unless the bond appears exactly once in the import; bonds present only
            // in the import are not compared.
            var old = imported.Bonds.Single(b => b.Id == bond.Id);
            foreach (var field in new[] { "INCLUDE", "ELIGIBLE", "LOCKED", "ALLOW_BUY", "ALLOW_SELL", "MIN_NOMINAL", "MAX_NOMINAL", "BUY_CAP_NOMINAL", "SELL_CAP_NOMINAL" })
                Compare("Positions", bond.Id, field, old.N(field), bond.N(field));
        }
        foreach (var rule in current.Constraints)
        {
            var before = imported.Constraints.FirstOrDefault(c => c.Id.Equals(rule.Id, StringComparison.OrdinalIgnoreCase));
            // A new rule is logged together with each of its group settings.
            if (before is null) { changes.Add(new("Constraints", rule.Id, "Rule added", "", DescribeRule(rule))); foreach (var choice in rule.GroupOverrides) changes.Add(new("Constraint groups", $"{rule.Id} / {choice.Group}", "Group added", "", $"Enabled={Value(choice.Enabled)}; lower={Value(choice.Lower)}; upper={Value(choice.Upper)}")); continue; }
            Fields("Constraints", rule.Id, before, rule, "Enabled", "Type", "Metric", "Filter", "GroupBy", "Basis", "Lower", "Upper", "HardSoft", "Penalty", "Start", "End", "Scenario", "CheckFrequency", "Currency", "BoundSchedule", "Description");
            foreach (var choice in rule.GroupOverrides)
            {
                // For a newly added group setting the baseline is the rule's earlier enabled flag
                // and bounds, so only real differences are listed.
                var old = before.GroupOverrides.FirstOrDefault(g => g.Group.Equals(choice.Group, StringComparison.OrdinalIgnoreCase)) ?? new ConstraintGroupOverride(choice.Group, before.Enabled, before.Lower, before.Upper);
                Fields("Constraint groups", $"{rule.Id} / {choice.Group}", old, choice, "Enabled", "Lower", "Upper");
            }
        }
        foreach (var rule in imported.Constraints.Where(r => !current.Constraints.Any(c => c.Id.Equals(r.Id, StringComparison.OrdinalIgnoreCase))))
            changes.Add(new("Constraints", rule.Id, "Rule removed", DescribeRule(rule), ""));
        // Each current item must occur exactly once in the import, matched by Id, or Single
        // throws.
        foreach (var before in current.SectorRiskLimits) Fields("Sector risk", before.Id, imported.SectorRiskLimits.Single(b => b.Id == before.Id), before, "Enabled", "Metric", "Alpha", "HorizonDays", "UpperBase");
        foreach (var before in current.Swaps) Fields("Swaps", before.Id, imported.Swaps.Single(b => b.Id == before.Id), before, "Enabled", "MinimumNotional", "MaximumNotional");
        foreach (var before in current.FutureRules) Fields("Future rules", before.Id, imported.FutureRules.Single(b => b.Id == before.Id), before, "Enabled", "MaxNotional", "MaxTotalNotional");
        foreach (var before in current.FxHedges) Fields("FX hedges", before.Id, imported.FxHedges.Single(b => b.Id == before.Id), before, "Enabled", "MinimumNotional", "MaximumNotional");
        foreach (var before in current.CashAccounts) Fields("Cash accounts", before.Currency, imported.CashAccounts.Single(b => b.Currency == before.Currency), before, "MinimumCash", "OpeningCash", "MarginBp");
        // Schedule rows are paired by index, so the import needs at least as many rows, in the
        // same order.
        for (var i = 0; i < current.BoundSchedules.Count; i++) Fields("Bound schedules", $"{current.BoundSchedules[i].ScheduleId} / {Value(current.BoundSchedules[i].Date)}", imported.BoundSchedules[i], current.BoundSchedules[i], "Lower", "Upper");
        return changes;
    }

    /// <summary>
    /// One-line summary used as the before or after text for added and removed rules.
    /// </summary>
    private static string DescribeRule(ConstraintRule r) => $"{r.Type}; metric={r.Metric}; basis={r.Basis}; filter={r.Filter}; group={r.GroupBy}; enabled={Value(r.Enabled)}; lower={Value(r.Lower)}; upper={Value(r.Upper)}; {r.HardSoft}; penalty={Value(r.Penalty)}; start={Value(r.Start)}; end={Value(r.End)}; frequency={r.CheckFrequency}; currency={r.Currency}; scenario={r.Scenario}; schedule={r.BoundSchedule}; {r.Description}";

    /// <summary>
    /// Dates render as yyyy-MM-dd, doubles with round-trip "R" in the invariant culture (0.1 gives
    /// "0.1"), and booleans as TRUE or FALSE.
    /// </summary>
    public static string Value(object? value) => value switch { null => "", DateTime d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture), bool b => b ? "TRUE" : "FALSE", _ => value.ToString() ?? "" };
}
