/*
 * Turns a weight vector over the study's asset universe into per-asset and per-group allocation
 * rows, then into two tabular sheets for the study's default policy. Build checks the weights,
 * picks the grouping column, sums the positive weights as the funded total and derives each
 * asset's funded share and bound check from it. SelectedSheets feeds the default policy's weights
 * through Build and flattens the rows beneath a header row.
 */
using System.Text.RegularExpressions;

namespace MimeNo.Bratedor;

public sealed record AllocationSnapshot(
    AssetAllocationRow[] Assets, GroupAllocationRow[] Groups, double NetWeight,
    double GrossFundedWeight, double BorrowingWeight, string GroupingColumn);

public static class AllocationPresentation
{
    // Positive weights are normalized by the funded total; negative weights
    // are reported as borrowing. The grouping column defaults to "asset_group"
    // when the asset catalog declares it, otherwise "kind", and can be
    // overridden per call.
    public static AllocationSnapshot Build(StudyInput input, double[] weights, string? groupingColumn = null)
    {
        // Weights are positional, so index i must describe input.Assets[i]; any NaN or infinity is
        // rejected here rather than spreading into every share below.
        if (weights.Length != input.Assets.Length || weights.Any(weight => !double.IsFinite(weight))) throw new ArgumentException("Allocation weights must match the asset universe and be finite.", nameof(weights));
        var catalog = AssetCatalog.For(input);
        var column = groupingColumn ?? (catalog.GroupingColumns.Contains("asset_group") ? "asset_group" : "kind");
        var buckets = catalog.Buckets(column);
        // Example: weights 0.6, 0.5, -0.1 give funded 1.1, shares 0.545, 0.455 and 0, borrowing
        // 0.1 and net 1.0.
        double funded = weights.Sum(w => Math.Max(0, w));
        double Normalized(int index) => funded > 0 ? Math.Max(0, weights[index]) / funded : 0d;
        // Single throws unless exactly one bucket holds the index, so the catalog's buckets must
        // split the assets without overlap or gaps.
        string Bucket(int index) => buckets.Single(b => b.Indices.Contains(index)).Label;
        // The bound check widens each asset's minimum and maximum by the study tolerance before
        // comparing the raw weight.
        var assets = input.Assets.Select((a, i) => new AssetAllocationRow(a.Id, a.Label, Bucket(i), weights[i], a.Reference, a.Minimum, a.Maximum, Normalized(i), weights[i] >= a.Minimum - input.Settings.Tolerance && weights[i] <= a.Maximum + input.Settings.Tolerance)).ToArray();
        var groups = buckets.Select(b => new GroupAllocationRow(b.Label, b.Indices.Sum(i => weights[i]), b.Indices.Sum(i => input.Assets[i].Reference), b.Indices.Sum(Normalized), b.Indices.Length)).ToArray();
        return new AllocationSnapshot(assets, groups, weights.Sum(), funded, weights.Sum(w => Math.Max(0, -w)), column);
    }

    public static SheetData[] SelectedSheets(StudyResult result)
    {
        var policy = result.Policies[result.DefaultPolicy];
        var snapshot = Build(result.Input, policy.Policy.Weights);
        // A policy with a controller reports only its base action here, and this text says so on
        // every row.
        var basis = policy.Policy.Controller == null ? "Static target" : "Base action only; see GlidepathPlan / DecisionWeights / GroupAllocations for dated or mean targets";
        // The header row's column order must match the rows added below for each asset.
        var assets = new List<object?[]> { new object?[] { "policy", "asset_id", "asset_label", "asset_group", "weight", "reference_weight", "active_weight", "min_weight", "max_weight", "positive_funded_share", "bound_check", "weight_basis" } };
        foreach (var a in snapshot.Assets) assets.Add([policy.Policy.Name, a.Id, a.Label, a.Group, a.NavWeight, a.Reference, a.NavWeight - a.Reference, a.Lower, a.Upper, a.FundedShare, a.BoundsPass ? "PASS" : "FAIL", basis]);
        var groups = new List<object?[]> { new object?[] { "policy", "grouping_column", "group", "weight", "reference_weight", "active_weight", "positive_funded_share", "asset_count", "weight_basis" } };
        foreach (var g in snapshot.Groups) groups.Add([policy.Policy.Name, snapshot.GroupingColumn, g.Group, g.NavWeight, g.Reference, g.NavWeight - g.Reference, g.FundedShare, g.AssetCount, basis]);
        return [new SheetData("SelectedWeights", assets), new SheetData("SelectedGroups", groups)];
    }
}

public sealed record AllocationRule(
    string Name, bool Enabled, string Type, AssetSelection Left, string Metric = "", string Aggregation = "nav",
    double? Minimum = null, double? Maximum = null, string Relation = ">=", double Multiplier = 1,
    AssetSelection? Right = null, double Offset = 0, double MinimumSelectedWeight = 0.01);

public sealed record RuleObservation(
    double Actual, double? LeftWeight, double? RightWeight, double? SelectedWeight);
