/*
 * Builds four report sheets from a finished study: asset membership per grouping bucket,
 * per-policy group allocations, the configured allocation rules with their compiled rows, and a
 * rule-check table. The local Check helper evaluates every rule against one weight vector, taking
 * the largest bound breach across the rule's compiled linear rows and marking it DISABLED, PASS or
 * FAIL against the input tolerance. Allocations are reported for each sample present, each model
 * and each risk month, summing display weights, funded shares and reference weights over each
 * bucket.
 */
namespace MimeNo.Bratedor;

public static class GroupingReporting
{
    public static SheetData[] Sheets(StudyResult study)
    {
        var catalog=AssetCatalog.For(study.Input);
        // Each list starts with its header row, so later data rows must keep the same column
        // order.
        var groups=new List<object[]>{new object[]{"grouping_column","group","asset_id","asset_label"}};
        var allocations=new List<object[]>{new object[]{"policy","sample","model","horizon_months","grouping_column","group","nav_weight","positive_funded_share","reference_weight","asset_count","weight_basis"}};
        var checks=new List<object[]>{new object[]{"policy","sample","target","rule","enabled","type","metric","aggregation","actual","left_weight","right_weight","selected_weight","minimum","maximum","relation","offset","minimum_selected_weight","max_linear_violation","target_check","scope"}};
        foreach(var column in catalog.GroupingColumns)
            foreach(var bucket in catalog.Buckets(column))
                foreach(var index in bucket.Indices)groups.Add(new object[]{column,bucket.Label,study.Input.Assets[index].Id,study.Input.Assets[index].Label});
        var policyRules=new List<object[]>{new object[]{"rule","enabled","type","left_selection","metric","aggregation","minimum","maximum","relation","multiplier","right_selection","offset","minimum_selected_weight","compiled_rows"}};
        foreach(var rule in study.Input.AllocationRules)
        {
            // compiled_rows joins the names of the linear rows this single rule compiles to.
            policyRules.Add(new object[]{rule.Name,rule.Enabled!=false?1:0,rule.Type,catalog.Describe(rule.Left),rule.Metric,rule.Aggregation,
                    rule.Minimum,rule.Maximum,rule.Relation,rule.Multiplier,rule.Right==null?null:catalog.Describe(rule.Right),rule.Offset,
                    rule.MinimumSelectedWeight,string.Join("; ",AllocationRules.Compile(new[]{rule},catalog).Select(l=>l.Name))});
        }
        void Check(PolicyResult policy,string sample,string target,double[] weights)
        {
            foreach(var rule in study.Input.AllocationRules)
            {
                var observation=AllocationRules.Observe(rule,catalog,weights);
                // Per compiled row, the distance outside [Minimum, Maximum]: bounds 0.2 to 0.5 and
                // value 0.55 give 0.05; a rule with no rows yields 0.
                var maximumLinearViolation=AllocationRules.Compile(new[]{rule},catalog)
                        .Select(limit=>{var value=Maths.Dot(limit.Coefficients,weights);return Math.Max(0,Math.Max(limit.Minimum-value,value-limit.Maximum));}).DefaultIfEmpty().Max();
                // Offset is filled only for relationship rules and the minimum selected weight
                // only for selected_average rules; otherwise the cells are null.
                checks.Add(new object[]{policy.Policy.Name,sample,target,rule.Name,rule.Enabled!=false?1:0,rule.Type,rule.Metric,rule.Aggregation,
                        observation.Actual,observation.LeftWeight,observation.RightWeight,observation.SelectedWeight,
                        rule.Minimum,rule.Maximum,rule.Relation,rule.Type=="relationship"?(object)rule.Offset:null,
                        rule.Aggregation=="selected_average"?(object)rule.MinimumSelectedWeight:null,maximumLinearViolation,
                        !rule.Enabled?"DISABLED":maximumLinearViolation<=study.Input.Settings.Tolerance?"PASS":"FAIL",
                        "Fixed input metrics; target allocation only. For feedback/MPC/RL this is the base action; every actual decision is checked by the ledger's aggregate decision violation. Drifted holdings are not continuously constrained."});
            }
        }
        foreach(var policy in study.Policies)
        {
            Check(policy,"Both","Base action",policy.Policy.Weights);
            // Lifecycle controllers also get one check per glidepath stage, using that stage's
            // target weights.
            if(policy.Policy.Controller is LifecycleController controller)
                for(var stage=0;stage<study.Input.Glidepath.Length;stage++)
                    Check(policy,"Both","Stage start month "+study.Input.Glidepath[stage].StartMonth,controller.Target(stage));
            foreach(var sample in new[]{("Training",policy.Training),("Validation",policy.Validation)})
            {
                // A sample whose result is null is skipped, so its allocation rows are absent.
                if(sample.Item2==null)continue;
                foreach(var model in study.Input.Models.Select(m=>m.Name))
                    foreach(var horizonMonth in InstitutionalOptions.RiskMonths(study.Input))
                    {
                        var weights=LifecycleReporting.DisplayWeights(policy,sample.Item1=="Training",model,horizonMonth);
                        // Funded shares are derived from the same display weights, so both columns
                        // describe one allocation.
                        var shares=LifecycleReporting.FundedShares(weights);
                        foreach(var column in catalog.GroupingColumns)
                            foreach(var bucket in catalog.Buckets(column))
                                allocations.Add(new object[]{policy.Policy.Name,sample.Item1,model,horizonMonth,column,bucket.Label,
                                        bucket.Indices.Sum(i=>weights[i]),bucket.Indices.Sum(i=>shares[i]),bucket.Indices.Sum(i=>study.Input.Assets[i].Reference),bucket.Indices.Length,
                                        policy.Policy.Controller==null?"Static target":"Time- and probability-weighted mean targets for model/horizon; not drifted holdings"});
                    }
            }
        }
        // Sheet order and names fix the output layout: AssetGroups, GroupAllocations,
        // ConstraintRules, RuleChecks.
        return new[]{new SheetData("AssetGroups",groups),new SheetData("GroupAllocations",allocations),new SheetData("ConstraintRules",policyRules),new SheetData("RuleChecks",checks)};
    }
}
